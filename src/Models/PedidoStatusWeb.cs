namespace OFF.Models;

/// <summary>
/// Representa o status atual de um pedido na web.
/// </summary>
/// <param name="NumPedWeb">Número do pedido na web.</param>
/// <param name="Status">Status informado pela web.</param>
public sealed record PedidoStatusWeb(string NumPedWeb, string Status);
