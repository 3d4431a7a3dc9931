/*
 * Generated order ids for a finalization group, with zero-padded local numbers.
 */
namespace OFF.Models;

public sealed record ResultadoFinalizacaoPedido(
    string GrupoFinalizacao,
    IReadOnlyList<long> PedidosGerados)
{
    /// <summary>
    /// Rebuilt on every read; id 42 gives "000000000042".
    /// </summary>
    public IReadOnlyList<string> NumerosLocais =>
        PedidosGerados.Select(id => id.ToString("D12")).ToList();
}
