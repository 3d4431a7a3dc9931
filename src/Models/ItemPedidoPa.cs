/*
 * Mutable order line with quantity, unit price and derived total.
 */
namespace OFF.Models;

public sealed class ItemPedidoPa
{
    public string Codigo { get; set; } = "";
    public string Descricao { get; set; } = "";
    public decimal Quantidade { get; set; }
    public string Unidade { get; set; } = "UN";
    public decimal Preco { get; set; }
    /// <summary>
    /// Rounds to cents with halves away from zero, e.g. 3 × 0.125 = 0.375 becomes 0.38.
    /// </summary>
    public decimal Total => decimal.Round(Quantidade * Preco, 2, MidpointRounding.AwayFromZero);
}
