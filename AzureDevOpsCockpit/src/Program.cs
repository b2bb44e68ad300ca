using AzureDevOpsCockpit.Platform;
using Velopack;

namespace AzureDevOpsCockpit;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // First, before any window: an install/update/uninstall run ends inside Run. The logger is
        // cached by Velopack for the whole process, which is how UpdateService sees a feed's errors.
        VelopackApp.Build().SetLogger(VelopackLog.Instance).Run();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
