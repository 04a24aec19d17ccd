// Stand-in server: builds the web application and maps every route set of the stand-ins.
namespace Pdv.Stubs;

public static class Servidor
{
    /// <summary>Builds the application with every route set mapped; the caller picks the address.</summary>
    public static WebApplication Montar(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        RotasErp.Mapear(app);
        RotasSefaz.Mapear(app);
        RotasTef.Mapear(app);
        return app;
    }

    /// <summary>Starts the stand-in on a free loopback port (for tests) and returns it with its base address.</summary>
    public static async Task<(WebApplication App, string Endereco)> IniciarAsync()
    {
        var app = Montar(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        var endereco = app.Urls.First();
        return (app, endereco);
    }
}
