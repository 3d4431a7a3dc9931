/*
 * Product reference data with optional pricing, finish and brand attributes, plus a derived active
 * flag.
 */
namespace OFF.Models;

public sealed class ProdutoReferencia
{
    public string Item { get; init; } = "";
    public string Produto { get; init; } = "";
    public string Referencia { get; init; } = "";
    public string? Banho { get; init; }
    public string? Tamanho { get; init; }
    public string? Acabamento { get; init; }
    public string? CodTer { get; init; }
    public decimal? Preco { get; init; }
    public string? CodBanho { get; init; }
    public string? Agrupador { get; init; }
    public string Colecao { get; init; } = "";
    /// <summary>
    /// Defaults to true, so a reference counts as last-collection unless set otherwise.
    /// </summary>
    public bool UltimaColecao { get; init; } = true;
    public decimal? Peso { get; init; }
    public string? Marca { get; init; }
    public bool Promocao { get; init; }
    public bool Outlet { get; init; }
    public bool? Obsoleto { get; init; }
    /// <summary>
    /// Only an explicit true marks the product inactive; both false and null (unknown) count as
    /// active.
    /// </summary>
    public bool Ativo => Obsoleto != true;
}
