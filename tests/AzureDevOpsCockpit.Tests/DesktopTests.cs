using Avalonia.Headless.XUnit;
using AzureDevOpsCockpit.Configuration;
using AzureDevOpsCockpit.UI.Theme;
using Xunit;

namespace AzureDevOpsCockpit.Tests;

public sealed class DesktopTests
{
    [AvaloniaFact]
    public void A_zoom_change_is_saved_to_the_config()
    {
        Zoom.In();
        try { Assert.Equal(Zoom.Level, AppConfig.Load().ZoomLevel); }
        finally { Zoom.Reset(); }
    }
}
