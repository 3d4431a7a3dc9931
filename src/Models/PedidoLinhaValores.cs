/*
 * Immutable set of computed monetary values for one order line.
 */
namespace OFF.Models;

public sealed record PedidoLinhaValores(
    decimal PrecoUnitario,
    decimal ValorBruto,
    decimal ValorDesconto,
    decimal TotalSemIpi,
    decimal ValorIpi,
    decimal TotalComIpi);
