/*
 * Holds one user's access data in init-only properties. Usuario defaults to an empty string, while
 * the other text fields may be null.
 */
namespace OFF.Models;

public sealed class UsuarioAcesso
{
    public string Usuario { get; init; } = "";
    public string? Nome { get; init; }
    public string? Senha { get; init; }
    public string? Email { get; init; }
    public int? Perfil { get; init; }
    public bool Ativo { get; init; }
    public string? CodRepr { get; init; }
    public bool SomenteClientesLocal { get; init; }
}
