namespace AzureDevOpsCockpit.UI.Controls;

/// <summary>Sprint-scoped vs quarter-scoped report mode.</summary>
public enum ReportMode
{
    /// <summary>
    /// Sprint is the enum's default (zero) value.
    /// </summary>
    Sprint,
    Quarter,
}
