/*
 * Computes the money values of one order line: the base price gets the table markup, then
 * quantity, discount and IPI tax are applied, each step rounded to two decimals so that later
 * steps work on the rounded figures. ObterPercentualIpi supplies the IPI rate that CalcularLinha
 * accepts.
 */
using OFF.Models;

namespace OFF.Services;

public sealed class PedidoCalculoService
{
    public static readonly decimal PercentualIpiPadrao = 7.8m;

    public PedidoLinhaValores CalcularLinha(
        PedidoLinhaComercial linha,
        int percentualTabela,
        int percentualDesconto,
        bool baixoTeor = false,
        decimal percentualIpi = 7.8m)
    {
        ArgumentNullException.ThrowIfNull(linha);
        if (percentualTabela is < 0 or > 100)
            throw new ArgumentOutOfRangeException(nameof(percentualTabela), "O percentual da tabela é inválido.");
        if (percentualDesconto is < 0 or > 100)
            throw new ArgumentOutOfRangeException(nameof(percentualDesconto), "O percentual de desconto é inválido.");
        if (percentualIpi < 0 || percentualIpi > 100)
            throw new ArgumentOutOfRangeException(nameof(percentualIpi), "O percentual de IPI é inválido.");

        var precoBase = linha.ObterPrecoBase(baixoTeor);
        // Promotion and outlet lines ignore the table markup, and outlet lines also drop any
        // discount.
        var aplicaPercentual = linha.Promocao || linha.Outlet ? 0 : percentualTabela;
        if (linha.Outlet)
            percentualDesconto = 0;

        // With a base of 10.00, table 5, quantity 3, discount 10 and IPI 7.8, the unit value is
        // 10.50, the subtotal 31.50, the discount 3.15, the IPI 2.457 rounded to 2.46, the net
        // 28.35 and the total 30.81. IPI is taken on the subtotal, not on the discounted value.
        var valorUnitario = Arredondar(precoBase * (1 + (aplicaPercentual / 100m)));
        var subtotal = Arredondar(linha.QuantidadeTotal * valorUnitario);
        var valorDesconto = Arredondar(subtotal * percentualDesconto / 100m);
        var valorIpi = Arredondar(subtotal * percentualIpi / 100m);
        var valorLiquido = Arredondar(subtotal - valorDesconto);
        var valorTotal = Arredondar(valorLiquido + valorIpi);

        return new PedidoLinhaValores(
            valorUnitario,
            subtotal,
            valorDesconto,
            valorLiquido,
            valorIpi,
            valorTotal);
    }

    public static decimal ObterPercentualIpi(string tipoVendaCodigo)
    {
        // Code "05", in any letter case, gets zero IPI; any other code, null included, gets the
        // default rate.
        return string.Equals(tipoVendaCodigo, "05", StringComparison.OrdinalIgnoreCase)
            ? 0m
            : PercentualIpiPadrao;
    }

    /// <summary>
    /// Midpoints round away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal Arredondar(decimal valor) =>
        decimal.Round(valor, 2, MidpointRounding.AwayFromZero);
}
