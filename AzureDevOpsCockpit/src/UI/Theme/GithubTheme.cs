using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using AzureDevOpsCockpit.Configuration;

namespace AzureDevOpsCockpit.UI.Theme;

/// <summary>
/// Applies the GitHub-style light/dark theme as theme-variant resources under the
/// Github.* keys (Canvas, Surface, …, Accent, …). Views reference the keys via
/// DynamicResource so they re-color when the variant changes.
/// </summary>
public static class GithubTheme
{
    // Resource key constants — kept stable for the DynamicResource references.
    public const string Canvas = "Github.Canvas";
    public const string Surface = "Github.Surface";
    public const string SurfaceAlt = "Github.SurfaceAlt";
    public const string Border = "Github.Border";
    public const string Fg = "Github.Fg";
    public const string MutedFg = "Github.MutedFg";
    public const string Accent = "Github.Accent";
    public const string AccentFg = "Github.AccentFg";
    public const string Success = "Github.Success";
    public const string Danger = "Github.Danger";

    /// <summary>
    /// Light palette as hex strings; Brush and BuildVariant parse each with Color.Parse when
    /// Install runs.
    /// </summary>
    private const string Light_Canvas = "#FFFFFF";
    private const string Light_Surface = "#F6F8FA";
    private const string Light_SurfaceAlt = "#EAEEF2";
    private const string Light_Border = "#D0D7DE";
    private const string Light_Fg = "#1F2328";
    private const string Light_MutedFg = "#656D76";
    private const string Light_Accent = "#0969DA";
    private const string Light_AccentFg = "#FFFFFF";
    private const string Light_Success = "#1A7F37";
    private const string Light_Danger = "#CF222E";

    /// <summary>
    /// Dark palette. AccentFg equals the dark Canvas color, so text on accent buttons takes the
    /// page background color.
    /// </summary>
    private const string Dark_Canvas = "#0D1117";
    private const string Dark_Surface = "#161B22";
    private const string Dark_SurfaceAlt = "#21262D";
    private const string Dark_Border = "#30363D";
    private const string Dark_Fg = "#C9D1D9";
    private const string Dark_MutedFg = "#8B949E";
    private const string Dark_Accent = "#58A6FF";
    private const string Dark_AccentFg = "#0D1117";
    private const string Dark_Success = "#3FB950";
    private const string Dark_Danger = "#F85149";

    /// <summary>
    /// Positional record: the arguments at Light and Dark must follow this field order, or colors
    /// land on the wrong keys with no error.
    /// </summary>
    private sealed record Palette(
        string Canvas,
        string Surface,
        string SurfaceAlt,
        string Border,
        string Fg,
        string MutedFg,
        string Accent,
        string AccentFg,
        string Success,
        string Danger);

    private static readonly Palette Light = new(
        Light_Canvas, Light_Surface, Light_SurfaceAlt, Light_Border,
        Light_Fg, Light_MutedFg, Light_Accent, Light_AccentFg,
        Light_Success, Light_Danger);

    private static readonly Palette Dark = new(
        Dark_Canvas, Dark_Surface, Dark_SurfaceAlt, Dark_Border,
        Dark_Fg, Dark_MutedFg, Dark_Accent, Dark_AccentFg,
        Dark_Success, Dark_Danger);

    /// <summary>
    /// Process-wide flag, so only the first Install adds dictionaries, even if a different
    /// Application is passed later.
    /// </summary>
    private static bool _installed;

    /// <summary>
    /// Installs both GitHub theme dictionaries into the given Application's resources
    /// (one merged dictionary carries both palettes as theme dictionaries). Safe to call
    /// more than once.
    /// </summary>
    public static void Install(Application app)
    {
        // Without this guard every Apply would merge another copy of both palettes into the
        // resources.
        if (_installed)
        {
            return;
        }

        _installed = true;

        var themeDict = new ResourceDictionary();
        themeDict.ThemeDictionaries[ThemeVariant.Light] = BuildVariant(Light);
        themeDict.ThemeDictionaries[ThemeVariant.Dark] = BuildVariant(Dark);

        app.Resources.MergedDictionaries.Add(themeDict);
    }

    /// <summary>
    /// Switches variant at runtime via Application.RequestedThemeVariant. DynamicResource
    /// bindings (Theme/Ui.cs) re-resolve the Github.* keys against the new variant.
    /// </summary>
    public static void Apply(Application app, string themeName)
    {
        // Installs first, so switching works even if the caller never called Install.
        Install(app);
        // Any other name, including null or an unknown theme, selects Light.
        app.RequestedThemeVariant = IsDark(themeName) ? ThemeVariant.Dark : ThemeVariant.Light;
    }

    public static bool IsDark(string themeName)
        => string.Equals(themeName, AppConfig.ThemeDark, StringComparison.OrdinalIgnoreCase);

    private static ResourceDictionary BuildVariant(Palette p)
    {
        // Both variants carry the same key set, so every Github.* lookup resolves under either
        // theme.
        return new ResourceDictionary
        {
            [Canvas] = Brush(p.Canvas),
            [Surface] = Brush(p.Surface),
            [SurfaceAlt] = Brush(p.SurfaceAlt),
            [Border] = Brush(p.Border),
            [Fg] = Brush(p.Fg),
            [MutedFg] = Brush(p.MutedFg),
            [Accent] = Brush(p.Accent),
            [AccentFg] = Brush(p.AccentFg),
            [Success] = Brush(p.Success),
            [Danger] = Brush(p.Danger),

            // The system accent colors follow the palette's accent per variant.
            ["SystemAccentColor"] = Color.Parse(p.Accent),
            ["SystemAccentColorLight1"] = Color.Parse(p.Accent),
            ["SystemAccentColorDark1"] = Color.Parse(p.Accent),
        };
    }

    /// <summary>
    /// Each call creates a separate brush instance.
    /// </summary>
    private static ISolidColorBrush Brush(string hex) => new SolidColorBrush(Color.Parse(hex));
}
