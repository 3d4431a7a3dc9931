/*
 * Checks the web server's reported status before transmission or update operations. It throws
 * InvalidOperationException with a user-facing message whenever the operation should not go ahead,
 * and simply returns otherwise.
 */
using OFF.Repositories;

namespace OFF.Services;

public sealed class ProtecaoSincronizacaoWebService
{
    readonly StatusWebRepository _statusWebRepository;

    public ProtecaoSincronizacaoWebService(StatusWebRepository statusWebRepository) =>
        _statusWebRepository = statusWebRepository;

    public async Task ValidarTransmissaoAsync(CancellationToken cancellationToken = default)
    {
        var status = await _statusWebRepository.ObterAsync(cancellationToken);
        ValidarAtivo(status.Ativo);
    }

    /// <summary>
    /// Updates also require the server to report it was synchronized today, while transmission only
    /// requires it to be active.
    /// </summary>
    public async Task ValidarAtualizacaoAsync(CancellationToken cancellationToken = default)
    {
        var status = await _statusWebRepository.ObterAsync(cancellationToken);
        ValidarAtivo(status.Ativo);
        if (!status.SincronizadoHoje)
            throw new InvalidOperationException("Banco de dados Web desatualizado. Entre em contato com o suporte.");
    }

    static void ValidarAtivo(bool ativo)
    {
        if (!ativo)
            throw new InvalidOperationException("O servidor Web está desligado. Entre em contato com o suporte.");
    }
}
