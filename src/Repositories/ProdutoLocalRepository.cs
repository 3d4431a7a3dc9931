using Microsoft.Data.Sqlite;
using OFF.Data;
using OFF.Models;
using OFF.Services;

namespace OFF.Repositories;

public sealed class ProdutoLocalRepository
{
    private readonly SqliteConnectionFactory _connectionFactory;

    public ProdutoLocalRepository(SqliteConnectionFactory connectionFactory) => _connectionFactory = connectionFactory;

    public Task<IReadOnlyList<ProdutoReferencia>> ListarPorItemAsync(string item, bool incluirObsoletos, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<IReadOnlyList<ProdutoReferencia>> ListarOportunidadesAsync(string chave, CategoriaOportunidade categoria, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task<IReadOnlyDictionary<string, string>> MapearItensPorProdutosAsync(string[] produtos, CancellationToken cancellationToken = default) => throw new NotImplementedException();
    public Task SubstituirTodosAsync(IReadOnlyList<ProdutoReferencia> produtos, bool ignorarObsoletos, CancellationToken cancellationToken = default) => throw new NotImplementedException();
}
