/*
 * Stores users in the local SQLite database in two tables: Usuarios mirrors the web users and is
 * refilled as a whole by SubstituirTodosAsync, while UsuariosExclusivosLocais holds names created
 * here by an administrator. ObterAsync searches both tables at once and reports which one
 * answered. CriarExclusivoLocalAsync calls ObterAsync to make sure no user in either table already
 * has the name. Each method opens its own connection from the factory and disposes it before
 * returning, and only SubstituirTodosAsync groups its writes in a transaction. Methods that take a
 * SessaoUsuario check PerfilAdministrador before any database access.
 */
using Microsoft.Data.Sqlite;
using OFF.Data;
using OFF.Models;
using OFF.Services;

namespace OFF.Repositories;

/// <summary>
/// Users copied from the web database (Usuarios) and the users kept only on this machine
/// (UsuariosExclusivosLocais), who may only register clients.
/// </summary>
public sealed class UsuarioLocalRepository
{
    private readonly SqliteConnectionFactory _connectionFactory;

    public UsuarioLocalRepository(SqliteConnectionFactory connectionFactory) => _connectionFactory = connectionFactory;

    /// <summary>A web user wins over a local-only user of the same name.</summary>
    public async Task<UsuarioAcesso?> ObterAsync(string usuario, CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);
        using var command = connection.CreateCommand();
        // Both halves return the same eight columns. A local-only row uses its name as Nome, is
        // always active, has no e-mail, profile or representative code, and carries 1 in the last
        // column, where web rows carry 0. LIMIT 1 keeps a single row when both tables hold the
        // name.
        command.CommandText = """
            SELECT Usuario, Nome, Senha, Email, Perfil, Ativo, CodRepr, 0 FROM Usuarios WHERE Usuario = $usuario
            UNION ALL
            SELECT Usuario, Usuario, SenhaHash, NULL, NULL, 1, NULL, 1 FROM UsuariosExclusivosLocais WHERE Usuario = $usuario
            LIMIT 1;
            """;
        // The name is trimmed here, but AtualizarSenhaAsync matches it untrimmed.
        command.Parameters.AddWithValue("$usuario", usuario.Trim());
        using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // Null means neither table has the name.
        if (!await reader.ReadAsync(cancellationToken)) return null;
        return new UsuarioAcesso
        {
            Usuario = reader.GetString(0),
            Nome = reader.IsDBNull(1) ? null : reader.GetString(1),
            Senha = reader.IsDBNull(2) ? null : reader.GetString(2),
            Email = reader.IsDBNull(3) ? null : reader.GetString(3),
            Perfil = reader.IsDBNull(4) ? null : reader.GetInt32(4),
            Ativo = reader.GetInt64(5) == 1,
            CodRepr = reader.IsDBNull(6) ? null : reader.GetString(6),
            SomenteClientesLocal = reader.GetInt64(7) == 1
        };
    }

    /// <summary>Active representatives (web users with a representative code, neither query nor administrator), for OPERAR COMO.</summary>
    public async Task<IReadOnlyList<UsuarioAcesso>> ListarRepresentantesAsync(CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);
        using var command = connection.CreateCommand();
        // A NULL Perfil fails NOT IN, and a blank or NULL CodRepr fails the TRIM test. Both
        // columns are therefore never NULL in the result, which lets GetInt32(2) and GetString(3)
        // below skip the IsDBNull check.
        command.CommandText = """
            SELECT Usuario, Nome, Perfil, CodRepr FROM Usuarios
             WHERE Ativo = 1 AND Perfil NOT IN (1, 5) AND TRIM(IFNULL(CodRepr, '')) <> ''
             ORDER BY CodRepr, Usuario;
            """;
        using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var usuarios = new List<UsuarioAcesso>();
        while (await reader.ReadAsync(cancellationToken))
            usuarios.Add(new UsuarioAcesso
            {
                Usuario = reader.GetString(0),
                Nome = reader.IsDBNull(1) ? null : reader.GetString(1),
                Perfil = reader.GetInt32(2),
                Ativo = true,
                CodRepr = reader.GetString(3)
            });
        return usuarios;
    }

    public async Task AtualizarSenhaAsync(string usuario, string novaSenhaHash, CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);
        using var command = connection.CreateCommand();
        // Only Usuarios is updated, so a local-only user's password cannot change here.
        command.CommandText = "UPDATE Usuarios SET Senha = $senha WHERE Usuario = $usuario;";
        command.Parameters.AddWithValue("$senha", novaSenhaHash);
        command.Parameters.AddWithValue("$usuario", usuario);
        // No matching web user gives 0 rows, and 0 rows throws.
        if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
            throw new InvalidDataException("O usuário não foi encontrado na base local.");
    }

    /// <summary>Only the administrator creates local-only users; the name may not be a web user's.</summary>
    public async Task CriarExclusivoLocalAsync(SessaoUsuario admin, string usuario, string senha, CancellationToken cancellationToken = default)
    {
        // The permission check comes first, so a non-administrator learns nothing about names or
        // passwords. After trimming, the name must be non-empty and the password at least 8
        // characters long: "1234567" is rejected, "12345678" passes.
        if (!admin.PerfilAdministrador) throw new UnauthorizedAccessException("Somente o administrador pode criar usuários locais.");
        usuario = usuario.Trim();
        if (usuario.Length == 0) throw new InvalidDataException("Informe o usuário.");
        if (senha.Length < 8) throw new InvalidDataException("A senha deve ter no mínimo 8 caracteres.");
        // A name already used by a web user or a local-only user is rejected.
        if (await ObterAsync(usuario, cancellationToken) is not null) throw new InvalidDataException("Já existe um usuário com este nome.");
        using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);
        using var command = connection.CreateCommand();
        command.CommandText = "INSERT INTO UsuariosExclusivosLocais (Usuario, SenhaHash, CriadoPor, CriadoEm) VALUES ($usuario, $senha, $admin, $agora);";
        command.Parameters.AddWithValue("$usuario", usuario);
        command.Parameters.AddWithValue("$senha", SenhaLocalService.Criar(senha));
        command.Parameters.AddWithValue("$admin", admin.Usuario);
        // The local clock is written as text with milliseconds, in a form that sorts in time
        // order.
        command.Parameters.AddWithValue("$agora", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>Replaces the web users in one transaction; local-only users are kept.</summary>
    public async Task SubstituirTodosAsync(IReadOnlyList<UsuarioAcesso> usuarios, CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);
        // The delete and every insert share this transaction. If an insert throws, the transaction
        // is disposed without Commit and rolls back, so the previous users remain. An empty list
        // empties Usuarios, and UsuariosExclusivosLocais is never touched.
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "DELETE FROM Usuarios;";
        await command.ExecuteNonQueryAsync(cancellationToken);
        command.CommandText = """
            INSERT INTO Usuarios (Usuario, Nome, Senha, Email, Perfil, Ativo, CodRepr)
            VALUES ($usuario, $nome, $senha, $email, $perfil, $ativo, $codRepr);
            """;
        foreach (var usuario in usuarios)
        {
            // One command is reused for every row, so the previous row's parameters must be
            // cleared first.
            command.Parameters.Clear();
            command.Parameters.AddWithValue("$usuario", usuario.Usuario);
            command.Parameters.AddWithValue("$nome", (object?)usuario.Nome ?? DBNull.Value);
            command.Parameters.AddWithValue("$senha", (object?)usuario.Senha ?? DBNull.Value);
            command.Parameters.AddWithValue("$email", (object?)usuario.Email ?? DBNull.Value);
            command.Parameters.AddWithValue("$perfil", (object?)usuario.Perfil ?? DBNull.Value);
            // Stored as 1 or 0, which matches the "== 1" test in ObterAsync.
            command.Parameters.AddWithValue("$ativo", usuario.Ativo ? 1 : 0);
            command.Parameters.AddWithValue("$codRepr", (object?)usuario.CodRepr ?? DBNull.Value);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        transaction.Commit();
    }

    /// <summary>Names of the local-only users, for the administrator's delete dialog.</summary>
    public async Task<IReadOnlyList<string>> ListarExclusivosLocaisAsync(SessaoUsuario admin, CancellationToken cancellationToken = default)
    {
        // Listing is restricted to administrators like creation and deletion; the names come back
        // sorted.
        if (!admin.PerfilAdministrador) throw new UnauthorizedAccessException("Somente o administrador pode consultar usuários locais.");
        using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Usuario FROM UsuariosExclusivosLocais ORDER BY Usuario;";
        using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var usuarios = new List<string>();
        while (await reader.ReadAsync(cancellationToken)) usuarios.Add(reader.GetString(0));
        return usuarios;
    }

    /// <summary>Only the administrator deletes local-only users; web users are not touched.</summary>
    public async Task ExcluirExclusivoLocalAsync(SessaoUsuario admin, string usuario, CancellationToken cancellationToken = default)
    {
        if (!admin.PerfilAdministrador) throw new UnauthorizedAccessException("Somente o administrador pode excluir usuários locais.");
        using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM UsuariosExclusivosLocais WHERE Usuario = $usuario;";
        // The name is trimmed as in creation. Zero deleted rows means the name is unknown and
        // throws; Usuarios is not affected.
        command.Parameters.AddWithValue("$usuario", usuario.Trim());
        if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
            throw new InvalidDataException("O usuário local não foi encontrado.");
    }
}
