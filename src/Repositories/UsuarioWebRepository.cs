using Microsoft.Data.SqlClient;
using OFF.Data;
using OFF.Models;

namespace OFF.Repositories;

public sealed class UsuarioWebRepository
{
    private readonly SqlConnectionFactory _connectionFactory;

    public UsuarioWebRepository(SqlConnectionFactory connectionFactory) => _connectionFactory = connectionFactory;

    public Task<IReadOnlyList<UsuarioAcesso>> ListarAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<bool> AlterarSenhaAsync(string usuario, string hashAtual, string hashNovo, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
