using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(AzureDevOpsCockpit.Tests.TestApp))]

namespace AzureDevOpsCockpit.Tests;

/// <summary>
/// The real App (Fluent and DataGrid themes, Github.* keys, zoom) on Avalonia's headless platform,
/// so [AvaloniaFact] tests build views as the program shows them.
/// </summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
