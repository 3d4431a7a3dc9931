/*
 * Matches catalogue products to an opportunity showcase by an eight-digit key and a category rule.
 * A key comes either from a caption of six digits, whitespace and two digits, or from the first
 * eight characters of a product reference when all eight are digits. Selecionar keeps the products
 * whose reference key equals the given key and that pass Elegivel, sorted by product code.
 */
using System.Text.RegularExpressions;

namespace OFF.Services;

public static partial class OportunidadeProdutoService
{
    public const string MensagemIndisponivel = "Estoque indisponível para este produto.";

    private static readonly Regex Legenda = new(@"^\s*([0-9]{6})\s+([0-9]{2})\s*$", RegexOptions.CultureInvariant);
    private static Regex LegendaRegex() => Legenda;

    public static string? ChaveDaLegenda(string? legenda)
    {
        var match = LegendaRegex().Match(legenda ?? "");
        // The two digit groups are joined without the space: " 123456  78 " gives "12345678"; any
        // other text, null included, gives null.
        return match.Success ? match.Groups[1].Value + match.Groups[2].Value : null;
    }

    public static string? ChaveDaReferencia(string? referencia)
    {
        var valor = referencia?.Trim();
        // The reference is trimmed and only its first eight characters count: "12345678-A" gives
        // "12345678", while "1234567X9" or a shorter value gives null.
        return valor is { Length: >= 8 } && valor[..8].AsSpan().IndexOfAnyExceptInRange('0', '9') < 0
            ? valor[..8]
            : null;
    }

    public static bool Elegivel(
        OFF.Models.ProdutoReferencia produto,
        CategoriaOportunidade categoria)
    {
        // Promotion needs Obsoleto false and Outlet needs Obsoleto true, so no product qualifies
        // for both categories.
        return categoria switch
        {
            CategoriaOportunidade.Promocao => produto.Promocao == true && produto.Obsoleto == false,
            CategoriaOportunidade.Outlet => produto.Outlet && produto.Obsoleto == true,
            _ => false
        };
    }

    /// <summary>Critério único de seleção e ordenação da variante da vitrine.</summary>
    public static IReadOnlyList<OFF.Models.ProdutoReferencia> Selecionar(
        IEnumerable<OFF.Models.ProdutoReferencia> produtos,
        string chave,
        CategoriaOportunidade categoria)
    {
        // A key that is not exactly eight ASCII digits matches nothing and returns an empty list.
        if (chave.Length != 8 || chave.Any(c => !char.IsAsciiDigit(c)))
            return [];
        return produtos
            .Where(p => ChaveDaReferencia(p.Referencia) == chave
                                                && Elegivel(p, categoria))
            .OrderBy(p => p.Produto, StringComparer.Ordinal)
            .ToArray();
    }
}
