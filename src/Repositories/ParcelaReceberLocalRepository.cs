using Microsoft.Data.Sqlite;
using OFF.Data;
using OFF.Models;

namespace OFF.Repositories;

public sealed class ParcelaReceberLocalRepository
{
    private readonly SqliteConnectionFactory _connectionFactory;

    public ParcelaReceberLocalRepository(SqliteConnectionFactory connectionFactory) => _connectionFactory = connectionFactory;

    public Task<IReadOnlyList<ParcelaReceber>> ListarPorClienteAsync(SessaoUsuario sessao, string codigoCliente, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<IReadOnlyList<ParcelaReceber>> ListarVisiveisAsync(SessaoUsuario sessao, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task SubstituirTodosAsync(IReadOnlyList<ParcelaReceber> parcelas, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
