using System;
using Avalonia.Controls;
using Avalonia.Media;

namespace AzureDevOpsCockpit.UI.Theme;

/// <summary>
/// Image-editor-style global zoom: one persisted level scales the whole UI. The root view
/// is wrapped in <see cref="LayoutTransformControl"/>, which scales and re-lays out the
/// whole tree.
/// </summary>
public static class Zoom
{
    /// <summary>
    /// Range 0.7 to 2.5 in 0.1 steps. Clamp rounds to two decimals first, so three In() calls from
    /// 1.0 give exactly 1.3 instead of an accumulated float error.
    /// </summary>
    public const double Min = 0.7;
    public const double Max = 2.5;
    public const double Step = 0.1;

    public static double Level { get; private set; } = 1.0;

    public static event Action? Changed;

    /// <summary>Restore the persisted level at startup (no event).</summary>
    public static void Initialize(double level) => Level = Clamp(level);

    public static void Set(double level)
    {
        double next = Clamp(level);
        // Tolerance check: at Max, In() clamps back to 2.5, so Changed is not raised.
        if (Math.Abs(next - Level) < 0.0001)
        {
            return;
        }

        Level = next;
        Changed?.Invoke();
    }

    public static void In() => Set(Level + Step);
    public static void Out() => Set(Level - Step);
    public static void Reset() => Set(1.0);

    private static double Clamp(double v) => Math.Clamp(Math.Round(v, 2), Min, Max);

    /// <summary>
    /// Wrap the app content in a layout-transforming scaler bound to the global level.
    /// The transform instance stays stable; only its ScaleX/ScaleY change, which re-lays
    /// the whole subtree out.
    /// </summary>
    public static Control Wrap(Control content)
    {
        // Starts at the current level so the first layout is already scaled.
        ScaleTransform scale = new(Level, Level);
        LayoutTransformControl host = new()
        {
            LayoutTransform = scale,
            Child = content,
        };

        void Apply()
        {
            scale.ScaleX = Level;
            scale.ScaleY = Level;
        }

        Changed += Apply;
        // The static event would otherwise keep the scale and host reachable after the view is
        // gone.
        host.DetachedFromVisualTree += (_, _) => Changed -= Apply;
        return host;
    }
}
