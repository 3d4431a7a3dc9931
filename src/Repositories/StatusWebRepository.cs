/*
 * Reads one control row from the web SQL Server database and turns it into a StatusWeb. The result
 * holds an active flag, the last sync time, and whether that sync fell on the server's current
 * date.
 */
using Microsoft.Data.SqlClient;
using OFF.Data;
using OFF.Models;

namespace OFF.Repositories;

public sealed class StatusWebRepository
{
    private readonly SqlConnectionFactory _connectionFactory;

    public StatusWebRepository(SqlConnectionFactory connectionFactory) => _connectionFactory = connectionFactory;

    /// <summary>
    /// Lê a tabela do servidor que o sistema Web usa para habilitar/desabilitar
    /// o OFF e saber ao certo se a primeira atualização do dia já ocorreu.
    /// </summary>
    public async Task<StatusWeb> ObterAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);

        await using var command = connection.CreateCommand();
        // "Today" is decided by the server's GETDATE, not the local clock. A NULL
        // ultima_sincronizacao makes the comparison unknown, so sincronizado_hoje falls to 0.
        command.CommandText = """
SELECT TOP (1)
       LTRIM(RTRIM(ISNULL(ativo, ''))) AS ativo,
       ultima_sincronizacao,
       CASE
           WHEN CONVERT(date, ultima_sincronizacao) = CONVERT(date, GETDATE())
           THEN 1
           ELSE 0
       END AS sincronizado_hoje
  FROM dbo.Web_Versao;
""";
        // The command fails after 15 seconds rather than the provider default.
        command.CommandTimeout = 15;

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // An empty table throws instead of returning a default status.
        if (!await reader.ReadAsync(cancellationToken))
        {
            throw new InvalidOperationException("O controle do servidor Web não foi encontrado. Entre em contato com o suporte.");
        }

        // ISNULL in the query keeps GetString from ever reading null. Active is true only when the
        // trimmed value equals "S", ignoring case.
        return new StatusWeb(
            string.Equals(reader.GetString(0), "S", StringComparison.OrdinalIgnoreCase),
            reader.IsDBNull(1) ? null : reader.GetDateTime(1),
            reader.GetInt32(2) == 1);
    }
}
