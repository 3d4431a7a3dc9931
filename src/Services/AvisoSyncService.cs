/*
 * Replaces the locally stored notices with the web notices for the given representative code and
 * returns how many were loaded.
 */
using OFF.Repositories;

namespace OFF.Services;

public sealed class AvisoSyncService(AvisoWebRepository webRepository, AvisoLocalRepository localRepository)
{
    public async Task<int> SincronizarAsync(string? codRepr, CancellationToken cancellationToken = default)
    {
        var avisos = await webRepository.ListarAsync(codRepr, cancellationToken);
        await localRepository.SubstituirAsync(avisos, cancellationToken);
        return avisos.Count;
    }
}
