using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Pdv.Sync.Carga;

namespace Pdv.App.ViewModels;

/// <summary>
/// O lado de tela da carga: o que a overlay mostra.
///
/// A carga roda noutro lugar e reporta pelo <see cref="ProgressoCarga"/>. Aqui fica o jeito de
/// virar isso em linhas da lista — que entrou e como terminou cada uma —, o texto do título e
/// o que acontece quando a carga acaba.
/// </summary>
public partial class CargaViewModel : ViewModelBase
{
    /// <summary>As linhas da lista, na ordem em que entraram.</summary>
    public ObservableCollection<EtapaChecklist> Checklist { get; } = new();

    /// <summary>O título da overlay; começa como "CARGA".</summary>
    [ObservableProperty]
    private string _titulo = "CARGA";

    /// <summary>A situação — muda tudo o que está na tela.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Executando))]
    [NotifyPropertyChangedFor(nameof(Finalizada))]
    [NotifyPropertyChangedFor(nameof(Concluida))]
    [NotifyPropertyChangedFor(nameof(Falhou))]
    [NotifyPropertyChangedFor(nameof(Cancelada))]
    [NotifyPropertyChangedFor(nameof(PodeCancelar))]
    [NotifyPropertyChangedFor(nameof(TituloSituacao))]
    [NotifyPropertyChangedFor(nameof(TextoSituacao))]
    private SituacaoCarga _situacao;

    /// <summary>O texto do progresso corrente.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TextoSituacao))]
    private string _progressoTexto = "";

    /// <summary>O resultado, em letras — a conta e a soma, ou o que falhou.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TextoSituacao))]
    private string _mensagem = "";

    /// <summary>Verdadeiro enquanto a interrupção pedida não termina.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PodeCancelar))]
    [NotifyPropertyChangedFor(nameof(TextoCancelar))]
    [NotifyPropertyChangedFor(nameof(TituloSituacao))]
    private bool _cancelando;

    public bool Executando => Situacao == SituacaoCarga.EmAndamento;

    public bool Finalizada => !Executando;

    public bool Concluida => Situacao == SituacaoCarga.Concluida;

    public bool Falhou => Situacao == SituacaoCarga.Falhou;

    public bool Cancelada => Situacao == SituacaoCarga.Cancelada;

    public bool PodeCancelar => Executando && !Cancelando;

    public string TextoCancelar => Cancelando ? "Cancelando…" : "Cancelar carga";

    public string TituloSituacao => Situacao switch
    {
        SituacaoCarga.Concluida => "CARGA CONCLUÍDA",
        SituacaoCarga.Falhou => "CARGA NÃO CONCLUÍDA",
        SituacaoCarga.Cancelada => "CARGA CANCELADA",
        _ => Cancelando ? "CANCELANDO A CARGA…" : "CARGA EM ANDAMENTO"
    };

    public string TextoSituacao
    {
        get
        {
            if (!Executando)
            {
                return Mensagem;
            }

            // Before the first progress text arrives, a fixed starting text is shown instead of a
            // blank line.
            return ProgressoTexto.Length > 0 ? ProgressoTexto : "Iniciando a carga…";
        }
    }

    [ObservableProperty] private bool _temChecklist;

    /// <summary>
    /// The count is recomputed from the rows on every read. It has no backing field, so the rows
    /// never raise its change notice themselves.
    /// </summary>
    public int EtapasConcluidas => Checklist.Count(e => e.Concluida);

    public int TotalEtapas => Checklist.Count;

    public string ContagemEtapas => $"{EtapasConcluidas} de {TotalEtapas} concluídas";

    /// <summary>Monta a lista inteira de uma carga, uma linha por etapa, todas em espera.</summary>
    public void MontarChecklist(System.Collections.Generic.IReadOnlyList<string> nomes)
    {
        Checklist.Clear();
        foreach (var nome in nomes)
        {
            Checklist.Add(new EtapaChecklist(nome));
        }

        TemChecklist = Checklist.Count > 0;
        AvisarContagem();
    }

    /// <summary>Aplica um progresso do motor à linha da lista: a etapa corrente fica em execução;
    /// uma etapa que termina vira concluída; uma que a versão local já tinha vira "já na versão atual".</summary>
    public void AtualizarEtapa(ProgressoCarga p)
    {
        // Once the run has finished, late progress reports are ignored, so a row that was already
        // failed or completed cannot switch back to running.
        if (Finalizada)
        {
            return;
        }

        // Rows are matched by exact name. If two steps share a name, only the first row is ever
        // updated.
        var linha = Checklist.FirstOrDefault(e => e.Nome == p.Etapa);
        if (linha is null)
        {
            // Por garantia, se uma etapa chegar sem ter sido montada na lista
            linha = new EtapaChecklist(p.Etapa);
            Checklist.Add(linha);
            TemChecklist = true;
        }

        // Started and updated reports both keep the row running and overwrite its count with the
        // latest one.
        if (p.Fase is FaseEtapa.Iniciada or FaseEtapa.Atualizada)
        {
            linha.Estado = EstadoEtapa.Executando;
            linha.Registros = p.Registros;
        }
        else if (p.Fase == FaseEtapa.Concluida)
        {
            linha.Estado = EstadoEtapa.Concluida;
            linha.Registros = p.Registros;
        }
        else if (p.Fase == FaseEtapa.Pulada)
        {
            // A skipped step keeps whatever count it had before, because only the detail text is
            // set here.
            linha.Estado = EstadoEtapa.Pulada;
            linha.Detalhe = "já na versão atual";
        }

        AvisarContagem();
    }

    /// <summary>
    /// Marca a linha em execução como falhada — chamado quando a carga aborta.
    /// </summary>
    public void FalharEtapaAtual()
    {
        // Every running row is marked failed, not just the last one, so no row is left spinning
        // after an abort.
        foreach (var etapa in Checklist)
        {
            if (etapa.Estado == EstadoEtapa.Executando)
            {
                etapa.Estado = EstadoEtapa.Falhou;
            }
        }

        AvisarContagem();
    }

    /// <summary>
    /// O fim: sai do estado de execução, e o <paramref name="situacao"/> entra com a
    /// <paramref name="mensagem"/> — a conta, a falha ou o cancelamento.
    /// </summary>
    public void Concluir(SituacaoCarga situacao, string mensagem)
    {
        // The running state is not a valid end state. Allowing it here would leave the overlay
        // stuck in execution with no final message.
        if (situacao == SituacaoCarga.EmAndamento)
        {
            throw new ArgumentOutOfRangeException(nameof(situacao), "A carga só conclui com um resultado.");
        }

        // A linha que estava em execução não terminou — entra como falhada
        if (situacao != SituacaoCarga.Concluida)
        {
            // A successful end leaves the rows as the progress reports left them. Any other end
            // turns the row that was still running into a failure.
            FalharEtapaAtual();
        }

        // The message and progress text are set before the state changes. When the state-change
        // notification makes the screen reread its text, it then gets the final message and not
        // the old progress.
        Mensagem = mensagem ?? "";
        ProgressoTexto = "";
        // This clears a pending cancel, so the cancel title and button text do not outlive the
        // run.
        Cancelando = false;
        Situacao = situacao;
    }

    /// <summary>A tela pede que a carga pare.</summary>
    public event Action? CancelamentoPedido;

    public void PedirCancelamento()
    {
        // This blocks a second request while one is already pending, and any request after the
        // end, so the event fires at most once per cancel.
        if (!PodeCancelar)
        {
            return;
        }

        Cancelando = true;
        // Cancelando stays true until Concluir clears it. Until then the button shows
        // "Cancelando…" and cannot be pressed.
        CancelamentoPedido?.Invoke();
    }

    /// <summary>
    /// Any type not listed here, including a new one, gets the scale title.
    /// </summary>
    public static string TituloDe(TipoCarga tipo) => tipo switch
    {
        TipoCarga.ProdutoParcial => "CARGA DE PRODUTOS · PARCIAL",
        TipoCarga.ProdutoCompleta => "CARGA DE PRODUTOS · COMPLETA",
        TipoCarga.ClienteParcial => "CARGA DE CLIENTES · PARCIAL",
        TipoCarga.ClienteCompleta => "CARGA DE CLIENTES · COMPLETA",
        TipoCarga.Configuracao => "CARGA DE CONFIGURAÇÕES",
        _ => "CARGA DA BALANÇA"
    };

    /// <summary>
    /// The three counters are computed from the rows, so every method that changes the rows must
    /// call this, or the screen keeps the old counts.
    /// </summary>
    private void AvisarContagem()
    {
        OnPropertyChanged(nameof(EtapasConcluidas));
        OnPropertyChanged(nameof(TotalEtapas));
        OnPropertyChanged(nameof(ContagemEtapas));
    }
}
