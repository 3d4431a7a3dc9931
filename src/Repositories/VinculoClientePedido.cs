using Microsoft.Data.Sqlite;
using OFF.Models;

namespace OFF.Repositories;

public static class VinculoClientePedido
{
    public static Task AtualizarNaoTransmitidosAsync(SqliteConnection connection, SqliteTransaction transaction, long? clienteIdLocal = null, long? idPedido = null, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public static Task ValidarTransmissaoAsync(SqliteConnection connection, Pedido pedido, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
