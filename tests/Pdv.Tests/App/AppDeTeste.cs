using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Pdv.Tests.App.AppDeTeste))]

namespace Pdv.Tests.App;

/// <summary>O App do PDV sob Avalonia.Headless, desenhado pelo Skia como na tela.</summary>
public static class AppDeTeste
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<Pdv.App.App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    /// <summary>Roda a fila da interface até a condição valer (ou o prazo acabar).</summary>
    public static async Task EsperarAsync(Func<bool> condicao, int segundos = 30)
    {
        var limite = DateTime.UtcNow.AddSeconds(segundos);
        while (!condicao())
        {
            Assert.True(DateTime.UtcNow < limite, "A tela não chegou ao estado esperado a tempo.");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }
}
