// Stand-in state of the ERP back end (see RotasErp): the seed data of SementeErp.json and everything
// the program sent, kept in memory for the life of one server.
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace Pdv.Stubs;

public sealed class EstadoErp
{
    private static readonly ConditionalWeakTable<WebApplication, EstadoErp> PorServidor = new();

    /// <summary>The state of one running stand-in (tests reach their own server's data here).</summary>
    public static EstadoErp De(WebApplication app) => PorServidor.GetValue(app, _ => new EstadoErp());

    /// <summary>The billing answer is always "unpaid"; only a test's own call may set this.</summary>
    public bool Adimplente { get; set; }

    public object Trava { get; } = new();
    public JsonObject Semente { get; }
    public Dictionary<string, JsonObject> Sessoes { get; } = new();
    public Dictionary<string, (byte[] Bytes, string Tipo)> Arquivos { get; } = new();
    private readonly Dictionary<string, List<JsonObject>> _colecoes = new();
    private long _ultimoId = 1000;

    public EstadoErp()
    {
        Semente = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "SementeErp.json")))!.AsObject();
        foreach (var (nome, valor) in Semente)
            if (valor is JsonArray lista)
                _colecoes[nome] = lista.Select(n => n!.DeepClone().AsObject()).ToList();
        Arquivos["logo.png"] = (Convert.FromBase64String((string)Semente["logo"]!), "image/png");
        foreach (var img in Colecao("imagens"))
            Arquivos[$"imagem-{img["codImagem"]}.png"] = (Convert.FromBase64String((string)img["png"]!), "image/png");
    }

    public List<JsonObject> Colecao(string nome)
    {
        lock (Trava) return _colecoes.TryGetValue(nome, out var l) ? l : _colecoes[nome] = new();
    }

    public List<JsonObject> Copia(string nome)
    {
        lock (Trava) return Colecao(nome).ToList();
    }

    public long NovoId() => Interlocked.Increment(ref _ultimoId);

    public static string Agora() => DateTime.Now.ToString("dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture);

    /// <summary>Changes the records of a list as the ERP's own back office would, stamping the change time.</summary>
    public int Alterar(string colecao, Func<JsonObject, bool> filtro, Action<JsonObject> mudanca)
    {
        lock (Trava)
        {
            var alvos = Colecao(colecao).Where(filtro).ToList();
            foreach (var o in alvos)
            {
                mudanca(o);
                o["dtaAlteracao"] = Agora();
            }
            return alvos.Count;
        }
    }
}
