/*
 * Refreshes the local product data from the web repository. It lists every product remotely, hands
 * the whole list to the local repository to replace what is stored, and returns how many products
 * were received.
 */
using OFF.Models;
using OFF.Repositories;

namespace OFF.Services;

public sealed class ProdutoSyncService
{
    ProdutoWebRepository _webRepository;
    ProdutoLocalRepository _localRepository;

    public ProdutoSyncService(ProdutoWebRepository webRepository, ProdutoLocalRepository localRepository)
    {
        _webRepository = webRepository;
        _localRepository = localRepository;
    }

    public async Task<int> SincronizarAsync(bool ignorarProdutosObsoletos = false, CancellationToken cancellationToken = default)
    {
        var produtos = await _webRepository.ListarTodosAsync(cancellationToken);
        // An empty remote list throws before the replace, so the local data stays untouched.
        if (produtos.Count == 0)
            throw new InvalidDataException("A Web não retornou produtos. A carga local foi preservada.");

        await _localRepository.SubstituirTodosAsync(produtos, ignorarProdutosObsoletos, cancellationToken);
        return produtos.Count;
    }
}
