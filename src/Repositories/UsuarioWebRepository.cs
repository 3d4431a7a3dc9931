/*
 * Reads and updates dbo.Usuarios on SQL Server through connections from SqlConnectionFactory.
 * ListarAsync returns trimmed UsuarioAcesso records of the same shape that
 * UsuarioLocalRepository.SubstituirTodosAsync writes locally. AlterarSenhaAsync changes a password
 * only when the caller proves the current hash.
 */
using Microsoft.Data.SqlClient;
using OFF.Data;
using OFF.Models;

namespace OFF.Repositories;

/// <summary>Users of the web database (dbo.Usuarios); passwords are uppercase MD5 hex.</summary>
public sealed class UsuarioWebRepository
{
    private readonly SqlConnectionFactory _connectionFactory;

    public UsuarioWebRepository(SqlConnectionFactory connectionFactory) => _connectionFactory = connectionFactory;

    /// <summary>Every user, inactive ones included, so the local copy also learns who was deactivated.</summary>
    public async Task<IReadOnlyList<UsuarioAcesso>> ListarAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT Usuario, Nome, Senha, Email, Perfil, Ativo, CodRepr FROM dbo.Usuarios ORDER BY Usuario;";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var usuarios = new List<UsuarioAcesso>();
        while (await reader.ReadAsync(cancellationToken))
        {
            usuarios.Add(new UsuarioAcesso
            {
                Usuario = reader.GetString(0).Trim(),
                Nome = Texto(reader, 1),
                Senha = Texto(reader, 2),
                Email = Texto(reader, 3),
                Perfil = reader.IsDBNull(4) ? null : reader.GetInt32(4),
                Ativo = !reader.IsDBNull(5) && reader.GetBoolean(5),
                CodRepr = Texto(reader, 6)
            });
        }
        return usuarios;
    }

    /// <summary>False when the current hash does not match the server's or the user is inactive.</summary>
    public async Task<bool> AlterarSenhaAsync(string usuario, string hashAtual, string hashNovo, CancellationToken cancellationToken = default)
    {
        await using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // The stored hash is trimmed and uppercased on the server, and hashAtual is uppercased in
        // C#. Padding or letter case in the stored value therefore cannot make a correct hash
        // fail. The new hash is stored exactly as given.
        command.CommandText = """
            UPDATE dbo.Usuarios
               SET Senha = @hashNovo
             WHERE Usuario = @usuario
               AND UPPER(LTRIM(RTRIM(Senha))) = @hashAtual
               AND Ativo = 1;
            """;
        command.Parameters.AddWithValue("@hashNovo", hashNovo);
        command.Parameters.AddWithValue("@usuario", usuario.Trim());
        command.Parameters.AddWithValue("@hashAtual", hashAtual.ToUpperInvariant());
        // True only when exactly one row changed. An unknown name, a wrong hash and an inactive
        // user all give 0 rows and return false.
        return await command.ExecuteNonQueryAsync(cancellationToken) == 1;
    }

    private static string? Texto(SqlDataReader reader, int indice) => reader.IsDBNull(indice) ? null : reader.GetString(indice).Trim();
}
