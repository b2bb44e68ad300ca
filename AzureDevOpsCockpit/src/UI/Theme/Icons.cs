using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Platform;

namespace AzureDevOpsCockpit.UI.Theme;

/// <summary>
/// Loads bundled icon assets embedded as AvaloniaResource. URIs use the avares scheme
/// so they resolve from the running assembly.
/// </summary>
public static class Icons
{
    /// <summary>
    /// Null both before the first load and after a failed one.
    /// </summary>
    private static WindowIcon? _app;

    /// <summary>
    /// Window/dock icon. Cached once it has been loaded successfully.
    /// </summary>
    public static WindowIcon? App
    {
        get
        {
            // Only a successful load is cached; after a failure each get tries to open the asset
            // again.
            if (_app is not null)
            {
                return _app;
            }

            try
            {
                using Stream stream = AssetLoader.Open(new Uri("avares://AzureDevOpsCockpit/Assets/appicon.png"));
                // The icon is built while the stream is still open; the using disposes it at the
                // end of the try.
                _app = new WindowIcon(stream);
            }
            catch
            {
                // Asset missing or AssetLoader unavailable (e.g. headless tests) → no icon,
                // without crashing startup.
                _app = null;
            }

            return _app;
        }
    }
}
