using Microsoft.Data.Sqlite;
using OFF.Data;
using OFF.Models;

namespace OFF.Repositories;

public sealed class DadosAuxiliaresLocalRepository
{
    private readonly SqliteConnectionFactory _connectionFactory;

    public DadosAuxiliaresLocalRepository(SqliteConnectionFactory connectionFactory) => _connectionFactory = connectionFactory;

    public Task<DadosAuxiliares> CarregarAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<bool> ExisteCargaAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task SubstituirTodosAsync(DadosAuxiliares dados, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task SubstituirRepresentantesAsync(IReadOnlyList<RepresentanteCadastro> representantes, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task SubstituirOrigensClienteAsync(IReadOnlyList<OpcaoCadastro> origens, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
