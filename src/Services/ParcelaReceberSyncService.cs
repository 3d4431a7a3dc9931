/*
 * Replaces the local receivable installments with the full list read from the web repository and
 * returns how many were stored.
 */
using OFF.Repositories;

namespace OFF.Services;

public sealed class ParcelaReceberSyncService
{
    private readonly ParcelaReceberWebRepository _webRepository;
    private readonly ParcelaReceberLocalRepository _localRepository;

    public ParcelaReceberSyncService(
        ParcelaReceberWebRepository webRepository,
        ParcelaReceberLocalRepository localRepository)
    {
        _webRepository = webRepository;
        _localRepository = localRepository;
    }

    public async Task<int> SincronizarAsync(CancellationToken cancellationToken = default)
    {
        var parcelas = await _webRepository.ListarTodosAsync(cancellationToken);
        // An empty web answer counts as an error, so the local table is never replaced with
        // nothing.
        if (parcelas.Count == 0)
            throw new InvalidDataException("A Web não retornou nenhuma parcela a receber. A base local anterior foi preservada.");

        await _localRepository.SubstituirTodosAsync(parcelas, cancellationToken);
        return parcelas.Count;
    }
}
