/*
 * Copies the negotiation data of a normal order into a linked auxiliary order that is still status
 * "N". It records the link, copies client, payment and flag fields, derives a local number for the
 * auxiliary when it has none, and copies the normal order's web number once it is available.
 */
using OFF.Models;
namespace OFF.Services;
public static class PedidoPaVinculoService
{
    public static void CopiarNegociacao(Pedido normal, Cliente cliente, PedidoPa auxiliar)
    {
        if (auxiliar.Status != "N")
            throw new InvalidOperationException("A negociação do auxiliar finalizado não pode ser alterada.");
        if (normal.PedidoUid == null) throw new InvalidOperationException("Pedido normal sem identificação. Salve o cabeçalho.");
        // Linking again to the same normal order is allowed. Only a different order is rejected.
        if (auxiliar.PedidoNormalUid is Guid vinculo && vinculo != normal.PedidoUid.Value)
            throw new InvalidOperationException("Auxiliar já vinculado a outro pedido.");
        auxiliar.PedidoNormalUid = normal.PedidoUid;
        auxiliar.PedidoNormalNumeroLocal = normal.NumeroLocal;
        auxiliar.ClienteId = cliente.IdLocal; auxiliar.Cliente = cliente;
        auxiliar.Cidade = normal.CidadeCliente ?? ""; auxiliar.Representante = normal.CodigoRepresentante; auxiliar.Comprador = normal.Comprador;
        auxiliar.TipoVendaCodigo = normal.TipoVendaCodigo; auxiliar.TipoVendaDescricao = normal.TipoVendaDescricao;
        auxiliar.FormaPagamentoCodigo = normal.FormaPagamentoCodigo; auxiliar.FormaPagamentoDescricao = normal.FormaPagamentoDescricao;
        auxiliar.CondPagCodigo = normal.CondPagCodigo; auxiliar.CondPagDescricao = normal.CondPagDescricao;
        auxiliar.PedidoEspecial = normal.PedidoEspecial; auxiliar.Brinde = normal.Brinde; auxiliar.Inclusao = normal.Inclusao;
        // Replaces the last 8 characters of the normal number with "PA" and a six-digit sequence.
        // For example, "12345600000042" becomes "123456PA000042". An auxiliary that already has a
        // number keeps it.
        if (auxiliar.NumeroLocal == null && normal.NumeroLocal.Length >= 14)
        {
            if (!long.TryParse(normal.NumeroLocal[^8..], out var seq) || seq > 999999) throw new InvalidOperationException("Sequência do pedido excede o formato do auxiliar vinculado.");
            auxiliar.NumeroLocal = normal.NumeroLocal[..^8] + "PA" + seq.ToString("D6");
        }
        // Copied only after the normal order has a local transmission date and a web number.
        // Otherwise the previous value is left unchanged.
        if (normal.DataTransmissaoLocal != null && !string.IsNullOrWhiteSpace(normal.NumPedWeb))
            auxiliar.PedidoNormalNumeroWeb = normal.NumPedWeb;
    }
}
