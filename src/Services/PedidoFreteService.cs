/*
 * Returns true only when the state code is MG and the city is Juiz de Fora, both compared ignoring
 * case.
 */
using OFF.Models;

namespace OFF.Services;

public static class PedidoFreteService
{
    public static bool IsentoMinimoPorMunicipio(string? cidade, string? uf)
    {
        return string.Equals(uf?.Trim(), "MG", StringComparison.OrdinalIgnoreCase)
            && string.Equals(
                string.Join(' ', (cidade ?? "").Split(
                    (char[]?)null, StringSplitOptions.RemoveEmptyEntries)),
                "Juiz de Fora",
                StringComparison.OrdinalIgnoreCase);
    }
}
