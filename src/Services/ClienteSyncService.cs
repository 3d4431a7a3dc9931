/*
 * Performs the one-time initial load of every customer from the web repository into the local
 * repository, refusing to run once local customers exist.
 */
namespace OFF.Services;

using OFF.Repositories;

public sealed class ClienteSyncService
{
    private readonly ClienteWebRepository _webRepository;
    private readonly ClienteLocalRepository _localRepository;

    public ClienteSyncService(ClienteWebRepository webRepository, ClienteLocalRepository localRepository)
    {
        _webRepository = webRepository;
        _localRepository = localRepository;
    }

    public async Task<int> ExecutarCargaInicialAsync(CancellationToken cancellationToken = default)
    {
        if (await _localRepository.ExisteAlgumAsync(cancellationToken)) throw new InvalidOperationException("A carga inicial de clientes já foi realizada.");
        // The server date is read before the listing and stored with the customers by
        // SubstituirTodosAsync.
        var dataCorteWeb = await _webRepository.ObterDataServidorAsync(cancellationToken);
        var clientes = await _webRepository.ListarTodosAsync(cancellationToken);
        // An empty result aborts before writing, so the local store stays empty and the load can
        // be retried.
        if (clientes.Count == 0) throw new InvalidDataException("O banco web não retornou clientes.");
        await _localRepository.SubstituirTodosAsync(clientes, dataCorteWeb, cancellationToken);
        return clientes.Count;
    }
}
