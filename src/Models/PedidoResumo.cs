/*
 * Summary row for an order listing that covers both normal and auxiliary orders: setting Auxiliar
 * makes Tipo "Auxiliar", otherwise it is "Normal".
 */
namespace OFF.Models;

public sealed class PedidoResumo
{
    public PedidoPa? Auxiliar { get; init; }
    public string Tipo => Auxiliar is null ? "Normal" : "Auxiliar";
    public long IdLocal { get; init; }
    public string? NumeroLocalArmazenado { get; init; }
    /// <summary>
    /// Uses the stored number when it is not blank; otherwise pads IdLocal to twelve digits, so 57
    /// becomes "000000000057".
    /// </summary>
    public string NumeroLocal => string.IsNullOrWhiteSpace(NumeroLocalArmazenado)
        ? IdLocal.ToString("D12")
        : NumeroLocalArmazenado;
    public string NumeroWeb { get; init; }
    public string CodigoCliente { get; init; } = "";
    public string RazaoSocial { get; init; } = "";
    public string CodigoRepresentante { get; init; } = "";
    public string Cidade { get; init; }
    public string Estado { get; init; }
    public DateTime DataPedido { get; init; }
    public decimal TotalSemIpi { get; init; }
    public decimal ValorDesconto { get; init; }
    public decimal ValorIpi { get; init; }
    public decimal TotalComIpi { get; init; }
    public StatusPedido Status { get; init; }
}
