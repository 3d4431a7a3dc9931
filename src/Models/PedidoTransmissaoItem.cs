/*
 * Plain init-only data holders for an order being transmitted. A line item carries its quantities,
 * prices and amounts, plus a read-only list of detail rows that repeat the item's reference,
 * brand, flag and base-price fields per product. A third type is a flat row of kit item, order
 * item, product code, quantity and brand. None of the types compute or check anything, so every
 * value is only what the creator sets.
 */
namespace OFF.Models;

public sealed class PedidoTransmissaoItem
{
    public int Sequencia { get; init; }
    public string ItemPedLegado { get; init; } = "";
    /// <summary>
    /// Unlike the other non-nullable strings, which default to empty, this one falls back to
    /// "000001" when an initializer omits it.
    /// </summary>
    public string ListaPrecoLegada { get; init; } = "000001";
    /// <summary>
    /// Nullable, whereas ReferenciaNormal and ReferenciaUtilizada are never null unless explicitly
    /// set so.
    /// </summary>
    public string? ReferenciaBaixoTeor { get; init; }
    public string ItemDigitado { get; init; } = "";
    public string ReferenciaNormal { get; init; } = "";
    public string ReferenciaUtilizada { get; init; } = "";
    public string CodTer { get; init; } = "";
    public string? Colecao { get; init; }
    public string? Marca { get; init; }
    public bool Promocao { get; init; }
    public bool Outlet { get; init; }
    public int Quantidade { get; init; }
    public decimal PrecoBaseNormal { get; init; }
    /// <summary>
    /// Null here means no such base price was supplied; PrecoBaseUtilizado is non-nullable and
    /// reads 0 when unset.
    /// </summary>
    public decimal? PrecoBaseBaixoTeor { get; init; }
    public decimal PrecoBaseUtilizado { get; init; }
    public decimal TabelaPercentual { get; init; }
    public decimal ValorAcrescimo { get; init; }
    public decimal PrecoUnitario { get; init; }
    public decimal ValorBruto { get; init; }
    public decimal DescontoPercentual { get; init; }
    public decimal ValorDesconto { get; init; }
    public decimal ValorSemIpi { get; init; }
    public decimal PercentualIpi { get; init; }
    public decimal ValorIpi { get; init; }
    public decimal ValorTotal { get; init; }
    /// <summary>
    /// Defaults to an empty collection, so enumerating it needs no null check unless null is
    /// assigned explicitly.
    /// </summary>
    public IReadOnlyList<PedidoTransmissaoItemDetalhe> Detalhes { get; init; } = [];
}

public sealed class PedidoTransmissaoItemDetalhe
{
    public int Sequencia { get; init; }
    public string Produto { get; init; } = "";
    public string? ReferenciaBaixoTeor { get; init; }
    public string ReferenciaNormal { get; init; } = "";
    public string ReferenciaUtilizada { get; init; } = "";
    public string CodTer { get; init; } = "";
    public string? Banho { get; init; }
    public string? CodBanho { get; init; }
    public string? Tamanho { get; init; }
    public string? Acabamento { get; init; }
    public string? Marca { get; init; }
    public bool Promocao { get; init; }
    public bool Outlet { get; init; }
    public decimal? Peso { get; init; }
    public int Quantidade { get; init; }
    public decimal PrecoBaseNormal { get; init; }
    public decimal? PrecoBaseBaixoTeor { get; init; }
    public decimal PrecoBaseUtilizado { get; init; }
}

/// <summary>
/// Carries no prices or amounts, only identifiers, a quantity and an optional brand.
/// </summary>
public sealed class PedidoTransmissaoListaPv
{
    public string ItemKit { get; init; } = "";
    public string ItemPed { get; init; } = "";
    public string CodigoProduto { get; init; } = "";
    public int Quantidade { get; init; }
    public string? Marca { get; init; }
}
