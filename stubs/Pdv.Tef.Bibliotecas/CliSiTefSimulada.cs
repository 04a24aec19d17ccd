// Stand-in for the CliSiTef library (CliSiTef64I.dll, Windows only): implements ICliSiTef as the PDV calls it.
// A payment walks a menu (à vista / parcelado) and a typed field (the card's last 4 digits), then is decided by
// the amount: cents ending in 99 are refused (return 5), any other is approved and stays pending in its document
// until Finaliza confirms or undoes it. Functions 130/131 list what is pending; ObtemQuantidadeTransacoesPendentes counts it.
using System.Globalization;
using Pdv.Tef;
using Pdv.Tef.SiTef;

namespace Pdv.Tef.Bibliotecas;

/// <summary>
/// Everything runs in process, with no SiTef server or pin pad behind it. Configura only checks
/// that the address, store and terminal are non-empty strings, whereas CliSiTef also contacts the
/// server.
/// </summary>
public sealed class CliSiTefSimulada : ICliSiTef
{
    /// <summary>Um pagamento aprovado que espera o Finaliza.</summary>
    public sealed record Pendente(string Cupom, string Data, string Hora, string Numero, int Funcao, long Centavos);

    private sealed record Passo(int Comando, int TipoCampo, string Texto, short Minimo = 0, short Maximo = 0);

    private readonly List<Pendente> _pendentes = [];
    private readonly List<Passo> _passos = [];
    private readonly Dictionary<int, string> _respostas = [];
    private int _passo;
    private bool _configurada;
    private bool _concluido;
    private int _funcao;
    private long _centavos;
    private string _cupom = "", _data = "", _hora = "";
    private long _sequencia;

    public string Caminho => "CliSiTef simulada";

    public IReadOnlyList<Pendente> Pendentes { get { lock (_pendentes) return [.. _pendentes]; } }

    public string Conferir(bool aceitaSimulada) => null!;

    public void Carregar(bool aceitaSimulada) { }

    public int Configura(string ipSiTef, string idLoja, string idTerminal, string parametrosAdicionais)
    {
        _configurada = ipSiTef.Length > 0 && idLoja.Length > 0 && idTerminal.Length > 0;
        return _configurada ? 0 : -20;
    }

    public int Inicia(int funcao, string valor, string cupomFiscal, string dataFiscal, string horaFiscal, string operador, string paramAdic)
    {
        if (!_configurada) return -1;
        (_funcao, _cupom, _data, _hora) = (funcao, cupomFiscal, dataFiscal, horaFiscal);
        _centavos = ValorSiTef.LerCentavos(valor) ?? 0;
        _passos.Clear();
        _respostas.Clear();
        _passo = 0;
        _concluido = false;
        switch (funcao)
        {
            case 0 or 2 or 3 or 5 or 122:
                if (_centavos <= 0) return -20;
                _passos.Add(new Passo(21, 0, "1:A vista;2:Parcelado"));
                _passos.Add(new Passo(30, 512, "Ultimos 4 digitos do cartao", 4, 4));
                break;
            case 110:
                _passos.Add(new Passo(21, 0, "1:Teste de comunicacao"));
                break;
            case 130 or 131:
                break;
            default:
                return -3;
        }

        return 10000;
    }

    public int Continua(ref int comando, ref int tipoCampo, ref short tamanhoMinimo, ref short tamanhoMaximo, byte[] buffer, int continua)
    {
        if (continua == -1)
        {
            _passos.Clear();
            return -2;
        }

        if (_passo > 0 && _passo <= _passos.Count && _passos[_passo - 1].Comando != 0)
        {
            if (continua == 1)
                _passo = Math.Max(_passo - 2, 0);
            else
            {
                var anterior = _passos[_passo - 1];
                var resposta = TextoTef.DeAnsi(buffer).Trim();
                if (!Aceita(anterior, resposta))
                    _passo--;
                else
                    _respostas[anterior.TipoCampo] = resposta;
            }
        }

        if (!_concluido && _passo == _passos.Count)
        {
            _concluido = true;
            if (!Concluir())
                return 5;
        }

        if (_passo >= _passos.Count)
            return 0;

        var passo = _passos[_passo++];
        (comando, tipoCampo, tamanhoMinimo, tamanhoMaximo) = (passo.Comando, passo.TipoCampo, passo.Minimo, passo.Maximo);
        Array.Clear(buffer);
        var bytes = TextoTef.ParaAnsi(passo.Texto);
        bytes.AsSpan(0, Math.Min(bytes.Length, buffer.Length - 1)).CopyTo(buffer);
        return 10000;
    }

    private static bool Aceita(Passo passo, string resposta) => passo.Comando switch
    {
        21 => passo.Texto.Split(';').Any(o => o.StartsWith(resposta + ":", StringComparison.Ordinal)),
        30 => resposta.Length >= passo.Minimo && (passo.Maximo == 0 || resposta.Length <= passo.Maximo),
        _ => true,
    };

    /// <summary>Fim dos passos: acrescenta os campos guardados (comando 0) do desfecho; false quando a cobrança foi recusada.</summary>
    private bool Concluir()
    {
        void Guardar(int tipo, string valor) => _passos.Add(new Passo(0, tipo, valor));
        if (_funcao is 130 or 131)
        {
            var lista = Pendentes.Where(p => _funcao == 130 || (p.Cupom == _cupom && p.Data == _data)).ToList();
            Guardar(210, lista.Count.ToString(CultureInfo.InvariantCulture));
            foreach (var p in lista)
            {
                Guardar(160, p.Cupom);
                Guardar(161, p.Numero);
                Guardar(163, p.Data);
                Guardar(164, p.Hora);
                Guardar(211, p.Funcao.ToString(CultureInfo.InvariantCulture));
                Guardar(1319, ValorSiTef.FormatarCentavos(p.Centavos));
            }

            return true;
        }

        if (_funcao == 110)
            return true;
        if (_centavos % 100 == 99)
            return false;

        var numero = Interlocked.Increment(ref _sequencia).ToString("D6", CultureInfo.InvariantCulture);
        var parcelas = _respostas.GetValueOrDefault(0) == "2" ? "3" : "1";
        var valor = (_centavos / 100m).ToString("0.00", CultureInfo.GetCultureInfo("pt-BR"));
        lock (_pendentes) _pendentes.Add(new Pendente(_cupom, _data, _hora, numero, _funcao, _centavos));
        Guardar(161, numero);
        Guardar(133, "S" + numero);
        Guardar(134, "H" + numero);
        Guardar(135, "A" + numero);
        Guardar(156, "REDE SIMULADA");
        Guardar(951, _funcao == 122 ? "PIX" : "01");
        Guardar(950, "01.234.567/0001-89");
        Guardar(505, parcelas);
        Guardar(121, $"VIA DO CLIENTE\nVALOR R$ {valor}\nCARTAO ****{_respostas.GetValueOrDefault(512)}\n");
        Guardar(122, $"VIA DO ESTABELECIMENTO\nVALOR R$ {valor}\nNSU H{numero}\n");
        return true;
    }

    /// <summary>
    /// The confirma argument is ignored. Confirming and undoing both just drop the matching
    /// payments from the list, whereas CliSiTef sends one or the other to the host.
    /// </summary>
    public void Finaliza(short confirma, string cupomFiscal, string dataFiscal, string horaFiscal, string paramAdic)
    {
        var numero = paramAdic.StartsWith("{NumeroPagamentoCupom=", StringComparison.Ordinal) ? paramAdic[22..].TrimEnd('}') : null;
        lock (_pendentes)
            _pendentes.RemoveAll(p => p.Cupom == cupomFiscal && p.Data == dataFiscal && (numero is null || p.Numero == numero));
    }

    public int ObtemQuantidadeTransacoesPendentes(string dataFiscal, string cupomFiscal) =>
        Pendentes.Count(p => p.Cupom == cupomFiscal && p.Data == dataFiscal);

    public int EscreveMensagemPermanentePinPad(string mensagem) => 0;

    /// <summary>
    /// This always reports a pin pad as present, whereas CliSiTef actually checks the device.
    /// </summary>
    public int VerificaPresencaPinPad() => 1;

    public int KeepAlivePinPad() => 0;

    public int ObtemVersao(byte[] versaoCliSiTef, byte[] versaoCliSiTefI)
    {
        // A fixed version text is returned, not that of any installed CliSiTef.
        TextoTef.ParaAnsiZ("7.0.117.112").CopyTo(versaoCliSiTef, 0);
        TextoTef.ParaAnsiZ("7.0.117.112").CopyTo(versaoCliSiTefI, 0);
        return 0;
    }

    public int DescarregaMensagens() => 0;
}
