/*
 * Order item that groups its variations, with its quantity summed from them.
 */
namespace OFF.Models;

public sealed class PedidoItem
{
    public long IdLocal { get; set; }
    public long PedidoIdLocal { get; set; }
    public int Ordem { get; set; }
    public string Item { get; set; } = "";
    public string Familia { get; set; } = "";
    public string Colecao { get; set; } = "";
    /// <summary>
    /// Defaults to an empty list, which gives a total of zero.
    /// </summary>
    public IReadOnlyList<PedidoItemVariacao> Variacoes { get; set; } = [];
    public int QuantidadeTotal => Variacoes.Sum(variacao => variacao.Quantidade);
    /// <summary>
    /// Counts only when the variations total more than zero, so an all-zero item is excluded.
    /// </summary>
    public bool ContaComoModelo => QuantidadeTotal > 0;
    public DateTime DataCriacaoLocal { get; set; }
    public DateTime DataAlteracaoLocal { get; set; }
}
