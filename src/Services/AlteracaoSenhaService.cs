using OFF.Repositories;

namespace OFF.Services;

/// <summary>
/// Coordena a troca segura de senha em SQLite e SQL Server.
/// </summary>
public sealed class AlteracaoSenhaService
{
    private readonly UsuarioLocalRepository _localRepository;
    private readonly UsuarioWebRepository _webRepository;

    /// <summary>
    /// Inicializa a coordenação das bases local e externa.
    /// </summary>
    /// <param name="localRepository">Repositório de usuários em SQLite.</param>
    /// <param name="webRepository">Repositório de usuários em SQL Server.</param>
    public AlteracaoSenhaService(
        UsuarioLocalRepository localRepository,
        UsuarioWebRepository webRepository)
    {
        _localRepository = localRepository;
        _webRepository = webRepository;
    }

    /// <summary>
    /// Valida e grava a nova senha nas duas bases.
    /// </summary>
    /// <param name="usuario">Usuário autenticado.</param>
    /// <param name="senhaAtual">Senha atual informada pelo usuário.</param>
    /// <param name="novaSenha">Nova senha em texto informado.</param>
    /// <param name="confirmacao">Confirmação da nova senha.</param>
    /// <param name="cancellationToken">Token de cancelamento da operação.</param>
    public async Task AlterarAsync(
        string usuario,
        string senhaAtual,
        string novaSenha,
        string confirmacao,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(senhaAtual))
            throw new InvalidDataException("Informe a senha atual.");
        if (novaSenha.Length < 4)
            throw new InvalidDataException("A nova senha deve possuir pelo menos 4 caracteres.");
        if (novaSenha.Length > 100)
            throw new InvalidDataException("A nova senha deve possuir no máximo 100 caracteres.");
        if (!string.Equals(novaSenha, confirmacao, StringComparison.Ordinal))
            throw new InvalidDataException("A confirmação da nova senha não confere.");

        // The local record is checked first, so a wrong current password is rejected without
        // contacting the server.
        var usuarioLocal = await _localRepository.ObterAsync(usuario, cancellationToken)
            ?? throw new InvalidDataException("O usuário autenticado não foi encontrado.");
        if (!LoginService.SenhaConfere(senhaAtual, usuarioLocal.Senha))
            throw new InvalidDataException("A senha atual está incorreta.");

        var senhaAtualHash = LoginService.CalcularHashSenha(senhaAtual);
        var novaSenhaHash = LoginService.CalcularHashSenha(novaSenha);
        // Compared by hash, since the stored value is a hash; equal hashes mean the same password.
        if (senhaAtualHash == novaSenhaHash)
            throw new InvalidDataException("A nova senha deve ser diferente da senha atual.");

        // The server is updated first and only then the local base. If the server refuses, the
        // local password stays unchanged and both remain consistent; the server also checks the
        // old hash, so a stale local copy is caught here.
        var alterado = await _webRepository.AlterarSenhaAsync(
            usuario,
            senhaAtualHash,
            novaSenhaHash,
            cancellationToken
        );
        if (!alterado)
        {
            throw new InvalidOperationException(
                "A senha atual não confere com o servidor ou o usuário está inativo. Execute ATUALIZAR e tente novamente.");
        }

        // If this local write fails after the server succeeded, the two bases diverge until the
        // next synchronisation.
        await _localRepository.AtualizarSenhaAsync(usuario, novaSenhaHash, cancellationToken);
    }
}
