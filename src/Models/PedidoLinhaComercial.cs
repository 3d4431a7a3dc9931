/*
 * Read-only commercial view of one order item that holds its reference, pricing and variations,
 * with quantities broken out by Banho code. Per-code totals filter the variation list. The
 * reference and price accessors apply the same baixo teor rule as PedidoItemVariacao, but their
 * errors name the normal reference.
 */
namespace OFF.Models;

public sealed class PedidoLinhaComercial
{
    public long PedidoItemIdLocal { get; init; }
    public string ItemDigitado { get; init; } = "";
    public string Colecao { get; init; } = "";
    public string ReferenciaNormal { get; init; } = "";
    public string? ReferenciaBaixoTeor { get; init; }
    public string CodTer { get; init; } = "";
    public decimal PrecoBaseNormal { get; init; }
    public decimal? PrecoBaseBaixoTeor { get; init; }
    public string? Marca { get; init; }
    public bool Promocao { get; init; }
    public bool Outlet { get; init; }
    public IReadOnlyList<PedidoItemVariacao> Variacoes { get; init; } = [];

    /// <summary>
    /// Each code property rescans the variation list. A variation whose Banho is null or outside
    /// these seven codes counts only in QuantidadeTotal.
    /// </summary>
    public int QuantidadeAu => QuantidadePorBanho("AU");
    public int QuantidadeAg => QuantidadePorBanho("AG");
    public int QuantidadeGr => QuantidadePorBanho("GR");
    public int QuantidadeOv => QuantidadePorBanho("OV");
    public int QuantidadeMe => QuantidadePorBanho("ME");
    public int QuantidadeRo => QuantidadePorBanho("RO");
    public int QuantidadeRd => QuantidadePorBanho("RD");
    public int QuantidadeTotal => Variacoes.Sum(v => v.Quantidade);

    public string ObterReferencia(bool baixoTeor) =>
        baixoTeor
            ? ReferenciaBaixoTeor ?? throw new InvalidOperationException($"A referência {ReferenciaNormal} não possui baixo teor.")
            : ReferenciaNormal;

    public decimal ObterPrecoBase(bool baixoTeor) =>
        baixoTeor
            ? PrecoBaseBaixoTeor ?? throw new InvalidOperationException($"A referência {ReferenciaNormal} não possui preço de baixo teor.")
            : PrecoBaseNormal;

    /// <summary>
    /// Matches ignoring case, so "au" and "AU" count together. For example, variations AU×3, au×2
    /// and AG×1 give a QuantidadeAu of 5.
    /// </summary>
    private int QuantidadePorBanho(string banho) =>
        Variacoes
            .Where(v => string.Equals(v.Banho, banho, StringComparison.OrdinalIgnoreCase))
            .Sum(v => v.Quantidade);
}
