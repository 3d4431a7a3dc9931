using System;

namespace OFF.Models
{
    /// <summary>
    /// Aviso de um pedido RECEM-RECEBIDO do SAPP, pronto pra virar toast.
    /// Puro aviso: so carrega os dados do pedido, nada e gravado a partir daqui.
    /// </summary>
    public sealed record AvisoPedidoRecebido(
        string Numero,
        string Cliente,
        string Representante,
        long Recebido,
        bool Visto = false,
        DateTime? DataPedido = null
    );
}
