/*
 * Mutable order header that carries identity, client data, commercial terms, financial handling,
 * totals and local timestamps. Identity combines a local numeric id with optional GUIDs and an
 * optional stored display number. Status controls which edits and cancellations the order allows.
 */
namespace OFF.Models;

public sealed class Pedido
{
    public long IdLocal { get; set; }
    public Guid? PedidoUid { get; set; }
    public Guid? InstalacaoUid { get; set; }
    public string? HostComputador { get; set; }
    public int? SequenciaLocal { get; set; }
    public string? NumeroLocalArmazenado { get; set; }
    public Guid? PedidoOrigemUid { get; set; }
    /// <summary>
    /// An id of 0 means the order is unsaved and shows "NOVO". Otherwise a non-blank stored number
    /// wins; if there is none, the id is zero-padded to twelve digits, e.g. 42 becomes
    /// "000000000042".
    /// </summary>
    public string NumeroLocal => IdLocal == 0 ? "NOVO" : (string.IsNullOrWhiteSpace(NumeroLocalArmazenado) ? IdLocal.ToString("D12") : NumeroLocalArmazenado);
    public string? NumPedWeb { get; set; }
    public string? NumPedAsix { get; set; }
    public string? NumLanctoAsix { get; set; }

    public string CodigoCliente { get; set; } = "";
    public string RazaoSocialCliente { get; set; } = "";
    public string? TipoPessoaCliente { get; set; } = "";
    public long ClienteIdLocal { get; set; }
    public string? NomeFantasiaCliente { get; set; }
    public string? ContatoCliente { get; set; }
    public string? Comprador { get; set; }
    public string? MunicipioCodigo { get; set; }
    public string? CidadeCliente { get; set; }
    public string? EstadoCliente { get; set; }

    public string CodigoRepresentante { get; set; } = "";
    public string? ModeloPedido { get; set; }
    public string UsuarioAutenticado { get; set; } = "";
    public string UsuarioOperacao { get; set; } = "";

    public string TipoVendaCodigo { get; set; } = "";
    public string? TipoVendaDescricao { get; set; } = "";
    public string TabelaCodigo { get; set; } = "";
    /// <summary>
    /// Percentages are held as whole numbers, so fractional rates cannot be stored here.
    /// </summary>
    public int TabelaPercentual { get; set; } = 0;
    public int DescontoPercentual { get; set; } = 0;
    public string FormaPagamentoCodigo { get; set; } = "";
    public string? FormaPagamentoDescricao { get; set; } = "";
    public string CondPagCodigo { get; set; } = "";
    public string? CondPagDescricao { get; set; } = "";

    public string? Observacao { get; set; }
    public bool? BaixoTeor { get; set; }
    public bool PedidoEspecial { get; set; } = false;
    public bool Brinde { get; set; } = false;
    public bool Inclusao { get; set; } = false;
    public bool PedidoCopiado { get; set; } = false;

    public string? GrupoFinalizacao { get; set; }
    /// <summary>
    /// Null when no financial handling has been chosen. TratativaFinanceiraPedidoExtensions
    /// converts it to and from its text code.
    /// </summary>
    public TratativaFinanceiraPedido? TratativaFinanceira { get; set; }
    public string? FinanceiroSnapshot { get; set; }
    public string? UsuarioUltimaAlteracao { get; set; } = "";

    public decimal ValorBruto { get; set; }
    public decimal ValorDesconto { get; set; }
    public decimal ValorIpi { get; set; }
    public decimal ValorTotalSemIpi { get; set; }
    public decimal ValorTotalComIpi { get; set; }
    /// <summary>
    /// New instances start as drafts, which makes them editable and cancellable.
    /// </summary>
    public StatusPedido Status { get; set; } = StatusPedido.Rascunho;

    public DateTime DataCriacaoLocal { get; set; }
    public DateTime DataAlteracaoLocal { get; set; }
    public DateTime? DataFinalizacaoLocal { get; set; }
    public DateTime? DataTransmissaoLocal { get; set; }

    /// <summary>
    /// Only drafts can be edited, and every other status locks the order.
    /// </summary>
    public bool Editavel => Status == StatusPedido.Rascunho;
    /// <summary>
    /// Local cancellation is limited to drafts and pending orders; no later status can be cancelled
    /// on this device.
    /// </summary>
    public bool PodeCancelarLocalmente => Status is StatusPedido.Rascunho or StatusPedido.Pendente;
}
