/*
 * Carries an init-only snapshot of an order for transmission with no behaviour of its own. It
 * holds the installation, local sequence and host that identify where the order came from, and the
 * authenticated profile and user next to the operating user. It also holds the commercial terms
 * and price table, the copy origin, the monetary totals, and the items and ListaPv lines. Every
 * value is fixed when the object is built.
 */
namespace OFF.Models;

/// <summary>
/// Pedido da área restrita, montado dentro do executável a partir da base autenticada.
/// </summary>
public sealed class PedidoTransmissao
{
    public int PerfilAutenticado { get; init; }
    public long IdLocal { get; init; }
    public Guid PedidoUid { get; init; }
    public Guid InstalacaoUid { get; init; }
    public int SequenciaLocal { get; init; }
    public string HostComputador { get; init; } = "";
    public string GrupoFinalizacao { get; init; }
    public string NumeroLocal { get; init; } = "";
    public string CodigoCliente { get; init; } = "";
    public string CodigoRepresentante { get; init; } = "";
    /// <summary>
    /// Kept apart from CodigoRepresentante, so the order's representative and the authenticated one
    /// are both recorded.
    /// </summary>
    public string CodigoRepresentanteAutenticado { get; init; } = "";
    public string UsuarioAutenticado { get; init; } = "";
    public string UsuarioOperacao { get; init; } = "";
    public string ModeloPedido { get; init; } = "";
    public string TabelaCodigo { get; init; } = "";
    public decimal TabelaPercentual { get; init; }
    public decimal DescontoPercentual { get; init; }
    public string FormaPagamento { get; init; } = "";
    public string CondPag { get; init; } = "";
    public string Observacao { get; init; }
    public bool BaixoTeor { get; init; }
    public bool PedidoEspecial { get; init; }
    public bool Brinde { get; init; }
    public bool Inclusao { get; init; }
    public bool PedidoCopiado { get; init; }
    /// <summary>
    /// Nullable, so an order with no origin can leave it unset.
    /// </summary>
    public Guid? PedidoOrigemUid { get; init; }
    public string Comprador { get; init; }
    public string TratativaFinanceira { get; init; }
    public string FinanceiroSnapshot { get; init; }
    /// <summary>
    /// The totals are stored as given and are not recomputed from Itens here.
    /// </summary>
    public decimal ValorBruto { get; init; }
    public decimal ValorDesconto { get; init; }
    public decimal ValorTotalSemIpi { get; init; }
    public decimal ValorIpi { get; init; }
    public decimal ValorTotalComIpi { get; init; }
    public DateTime DataCriacaoLocal { get; init; }
    public DateTime? DataFinalizacaoLocal { get; init; }
    /// <summary>
    /// Both lists default to empty arrays, so an initializer that omits them leaves them empty
    /// rather than null.
    /// </summary>
    public IReadOnlyList<PedidoTransmissaoItem> Itens { get; init; } = Array.Empty<PedidoTransmissaoItem>();
    public IReadOnlyList<PedidoTransmissaoListaPv> ListaPv { get; init; } = Array.Empty<PedidoTransmissaoListaPv>();
}
