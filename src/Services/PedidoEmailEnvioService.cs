using OFF.Models;

namespace OFF.Services;

public sealed class PedidoEmailEnvioService
{
    public Task ProcessarAsync(PedidoTransmissao pedido, string numeroWeb, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<bool> ReenviarAsync(PedidoTransmissao pedido, string numeroWeb, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<PedidoEmailDestinatarios> ObterDestinatariosAsync(PedidoTransmissao pedido, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
