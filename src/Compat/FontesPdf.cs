using System.Runtime.CompilerServices;
using PdfSharp.Fonts;

namespace OFF.Compat;

/// <summary>
/// PDFsharp finds no system font outside Windows. Under Mono the reports ask for "Arial", so every
/// family is served from Liberation Sans (metric-compatible with Arial, Debian fonts-liberation),
/// or DejaVu Sans when it is missing. Registered once when the assembly loads.
/// </summary>
internal sealed class FontesPdf : IFontResolver
{
    static readonly string[] Pastas = ["/usr/share/fonts/truetype/liberation", "/usr/share/fonts/truetype/dejavu"];

    [ModuleInitializer]
    internal static void Registrar()
    {
        if (Environment.OSVersion.Platform == PlatformID.Unix && GlobalFontSettings.FontResolver is null)
            GlobalFontSettings.FontResolver = new FontesPdf();
    }

    public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) =>
        new((bold, italic) switch
        {
            (true, true) => "BoldItalic",
            (true, false) => "Bold",
            (false, true) => "Italic",
            _ => "Regular"
        });

    public byte[] GetFont(string faceName)
    {
        string[] nomes = faceName switch
        {
            "BoldItalic" => ["LiberationSans-BoldItalic.ttf", "DejaVuSans-BoldOblique.ttf", "DejaVuSans-Bold.ttf"],
            "Bold" => ["LiberationSans-Bold.ttf", "DejaVuSans-Bold.ttf"],
            "Italic" => ["LiberationSans-Italic.ttf", "DejaVuSans-Oblique.ttf"],
            _ => ["LiberationSans-Regular.ttf", "DejaVuSans.ttf"]
        };
        foreach (var caminho in nomes.SelectMany(n => Pastas.Select(p => Path.Combine(p, n))))
            if (File.Exists(caminho)) return File.ReadAllBytes(caminho);
        if (faceName != "Regular") return GetFont("Regular");
        throw new FileNotFoundException("Nenhuma fonte para PDF foi encontrada (instale fonts-liberation ou fonts-dejavu-core).");
    }
}
