using PdfSharp.Fonts;

namespace OFF.Services;

/// <summary>
/// PDFsharp 6 finds no font by itself outside Windows. Every family the PDFs ask for (Arial) is
/// served from Liberation Sans (Arial's metrics) or, without it, DejaVu Sans; where neither file
/// exists, PDFsharp's own platform resolver answers as before.
/// </summary>
public sealed class FonteSistemaResolver : IFontResolver
{
    // Regular, bold, italic, bold italic.
    private static readonly string[][] Faces =
    [
        ["liberation/LiberationSans-Regular.ttf", "liberation/LiberationSans-Bold.ttf", "liberation/LiberationSans-Italic.ttf", "liberation/LiberationSans-BoldItalic.ttf"],
        ["dejavu/DejaVuSans.ttf", "dejavu/DejaVuSans-Bold.ttf", "dejavu/DejaVuSans-Oblique.ttf", "dejavu/DejaVuSans-BoldOblique.ttf"]
    ];

    public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
    {
        var arquivo = Faces
            .Select(f => Path.Combine("/usr/share/fonts/truetype", f[(bold ? 1 : 0) + (italic ? 2 : 0)]))
            .FirstOrDefault(File.Exists);
        return arquivo is null ? PlatformFontResolver.ResolveTypeface(familyName, bold, italic) : new FontResolverInfo(arquivo);
    }

    public byte[] GetFont(string faceName) => File.ReadAllBytes(faceName);
}
