// Stand-in for QuestPDF: the members PdfReportExporter calls, handed on to MigraDocCore.
using PdfSharpCore.Fonts;

namespace QuestPDF.Fluent;

/// <summary>
/// PdfSharpCore finds no fonts by itself on Linux, so every family the document asks for maps to
/// the first sans family found on disk (regular, bold, italic, bold italic files).
/// On Debian the DejaVu files come from the fonts-dejavu-core package.
/// </summary>
internal sealed class FontResolver : IFontResolver
{
    internal const string FamilyName = "Sans";

    private static readonly string[][] Families =
    [
        ["DejaVuSans.ttf", "DejaVuSans-Bold.ttf", "DejaVuSans-Oblique.ttf", "DejaVuSans-BoldOblique.ttf"],
        ["LiberationSans-Regular.ttf", "LiberationSans-Bold.ttf", "LiberationSans-Italic.ttf", "LiberationSans-BoldItalic.ttf"],
        ["arial.ttf", "arialbd.ttf", "ariali.ttf", "arialbi.ttf"],
    ];

    private static readonly Lazy<bool> Installed = new(() =>
    {
        GlobalFontSettings.FontResolver = new FontResolver(FindFaces());
        return true;
    });

    // Indexed by (bold ? 1 : 0) + (italic ? 2 : 0).
    private readonly string[] _faces;

    private FontResolver(string[] faces) => _faces = faces;

    /// <summary>Idempotent because PdfSharpCore's resolver is process-wide.</summary>
    internal static void Install() => _ = Installed.Value;

    public string DefaultFontName => FamilyName;

    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        => new(_faces[(isBold ? 1 : 0) + (isItalic ? 2 : 0)]);

    // The face name is the file path handed out by ResolveTypeface.
    public byte[] GetFont(string faceName) => File.ReadAllBytes(faceName);

    private static string[] FindFaces()
    {
        string[] roots = [Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "/usr/share/fonts",
            "/usr/local/share/fonts", "/Library/Fonts", "/System/Library/Fonts/Supplemental"];
        var options = new EnumerationOptions { RecurseSubdirectories = true, MatchCasing = MatchCasing.CaseInsensitive,
            IgnoreInaccessible = true };
        foreach (var files in Families)
            foreach (var root in roots.Where(r => r.Length > 0 && Directory.Exists(r)))
            {
                var regular = Directory.EnumerateFiles(root, files[0], options).FirstOrDefault();
                if (regular == null) continue;
                var dir = Path.GetDirectoryName(regular)!;
                // A missing style falls back to the regular face rather than failing the export.
                return files.Select(f => Path.Combine(dir, f)).Select(p => File.Exists(p) ? p : regular).ToArray();
            }
        throw new InvalidOperationException(
            "No font for PDF export found: install DejaVu Sans (Debian: fonts-dejavu-core) or Liberation Sans.");
    }
}
