using System.Collections.Generic;

namespace OFF.Models
{
    /// <summary>Um pedido com PDF gerado no SAPP e o instante em que foi recebido.</summary>
    public sealed record PdfPedidoRecebido(string Numero, long Recebido);

    /// <summary>
    /// Resultado da consulta de PDFs recebidos: o Agora da consulta junto com os
    /// pedidos encontrados.
    /// </summary>
    public sealed record ConsultaPdfsRecebidos(
        long Agora,
        IReadOnlyList<PdfPedidoRecebido> Pedidos
    );
}
