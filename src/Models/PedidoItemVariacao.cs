/*
 * Single variation of an order item with normal and optional baixo teor references and base
 * prices. The two accessors choose one by flag and throw when the baixo teor value is absent.
 */
namespace OFF.Models;

public sealed class PedidoItemVariacao
{
    public long IdLocal { get; set; }
    public long PedidoItemIdLocal { get; set; }
    public string Produto { get; set; } = "";
    public string ReferenciaNormal { get; set; } = "";
    public string? ReferenciaBaixoTeor { get; set; }
    public string? Banho { get; set; }
    public string? Tamanho { get; set; }
    public string? Acabamento { get; set; }
    public string? CodBanho { get; set; }
    public string? CodTer { get; set; } = "";
    public string? Marca { get; set; }
    public bool Promocao { get; set; }
    public bool Outlet { get; set; }
    public decimal? Peso { get; set; }
    public decimal PrecoBaseNormal { get; set; }
    public decimal? PrecoBaseBaixoTeor { get; set; }
    /// <summary>
    /// PedidoItem and PedidoLinhaComercial both sum this value for their totals.
    /// </summary>
    public int Quantidade { get; set; }
    public DateTime DataAlteracaoLocal { get; set; }

    /// <summary>
    /// With the flag set, a null ReferenciaBaixoTeor throws InvalidOperationException naming the
    /// product instead of falling back to the normal reference.
    /// </summary>
    public string ObterReferencia(bool baixoTeor) =>
        baixoTeor
            ? ReferenciaBaixoTeor ?? throw new InvalidOperationException($"A variação {Produto} não possui referência de baixo teor.")
            : ReferenciaNormal;

    /// <summary>
    /// Follows the same rule for price: a missing baixo teor price throws rather than using
    /// PrecoBaseNormal, so callers must know the variant exists.
    /// </summary>
    public decimal ObterPrecoBase(bool baixoTeor) =>
        baixoTeor
            ? PrecoBaseBaixoTeor ?? throw new InvalidOperationException($"A variação {Produto} não possui preço de baixo teor.")
            : PrecoBaseNormal;
}
