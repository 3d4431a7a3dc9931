using Microsoft.Data.SqlClient;
using OFF.Data;
using OFF.Models;

namespace OFF.Repositories;

public sealed class DadosAuxiliaresWebRepository
{
    private readonly SqlConnectionFactory _connectionFactory;

    public DadosAuxiliaresWebRepository(SqlConnectionFactory connectionFactory) => _connectionFactory = connectionFactory;

    public Task<DadosAuxiliares> CarregarAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<IReadOnlyList<RepresentanteCadastro>> ListarRepresentantesAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<IReadOnlyList<OpcaoCadastro>> ListarOrigensClienteAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
