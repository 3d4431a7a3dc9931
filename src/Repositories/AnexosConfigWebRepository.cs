/*
 * Reads one setting from dbo.OFF_AnexosConfig: the ChaveEnvio value of the active row with Id 1,
 * trimmed. If no such row exists or the column is NULL, the conversion yields an empty string, so
 * callers get "" rather than null.
 */
using System;
using System.Threading.Tasks;

using OFF.Data;

namespace OFF.Repositories;

public sealed class AnexosConfigWebRepository
{
    private readonly SqlConnectionFactory _connectionFactory;

    public AnexosConfigWebRepository(
        SqlConnectionFactory factory)
    {
        _connectionFactory = factory;
    }

    public async Task<string> ObterChaveAsync()
    {
        await using var connection =
            _connectionFactory.CriarConexao();

        await connection.OpenAsync();

        await using var command =
            connection.CreateCommand();

        command.CommandText =
            "SELECT ChaveEnvio FROM dbo.OFF_AnexosConfig WHERE Id = 1 AND Ativo = 1";

        var valor =
            Convert.ToString(
                await command.ExecuteScalarAsync());

        return valor?.Trim() ?? string.Empty;
    }
}
