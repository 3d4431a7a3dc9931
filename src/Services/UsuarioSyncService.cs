/*
 * Copies the user list from the web repository into the local repository, replacing all local
 * users, and returns how many users were copied.
 */
using OFF.Models;
using OFF.Repositories;

namespace OFF.Services;

public sealed class UsuarioSyncService(UsuarioWebRepository webRepository, UsuarioLocalRepository localRepository)
{
    public async Task<int> SincronizarAsync(CancellationToken cancellationToken = default)
    {
        var usuarios = await webRepository.ListarAsync(cancellationToken);
        // Checked before replacing, so an empty list, or one with only inactive users, throws and
        // leaves local users untouched.
        if (!usuarios.Any(usuario => usuario.Ativo))
            throw new InvalidDataException("O banco web não retornou nenhum usuário ativo.");

        await localRepository.SubstituirTodosAsync(usuarios, cancellationToken);
        return usuarios.Count;
    }
}
