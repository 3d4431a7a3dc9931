using System.Diagnostics;

namespace OFF;

/// <summary>
/// Opens a file or link in the desktop's program. Mono 6.8 no longer runs the opener for
/// UseShellExecute (mono/mono#19836, "Access denied"), so under Mono xdg-open is run directly.
/// </summary>
internal static class ArquivoExterno
{
    public static ProcessStartInfo Abrir(string caminho) => Type.GetType("Mono.Runtime") is null
        ? new ProcessStartInfo(caminho) { UseShellExecute = true }
        : new ProcessStartInfo("xdg-open", "\"" + caminho.Replace("\"", "\\\"") + "\"") { UseShellExecute = false };
}
