/*
 * Tracks each synchronization run as one row in Historico_Sincronizacao and reads back the latest
 * successful update. A run begins with IniciarAsync, which inserts an EM_ANDAMENTO row and returns
 * its Id. Callers pass that Id to DefinirCorteWebAsync and then to either ConcluirAsync or
 * RegistrarErroAsync. Every update also requires Resultado = 'EM_ANDAMENTO', so once a row is
 * marked SUCESSO or ERRO, later updates leave it unchanged. Each method opens and disposes its own
 * connection, and every date is stored as invariant-culture text in FormatoData so the read
 * methods can parse it back exactly.
 */
using System.Globalization;

using Microsoft.Data.Sqlite;

using OFF.Data;
using OFF.Models;

namespace OFF.Repositories;

public sealed class HistoricoSincronizacaoRepository
{
    /// <summary>
    /// No offset or DateTimeKind is written, so a Utc or Local value is stored by its clock reading
    /// alone and is parsed back as Unspecified.
    /// </summary>
    private const string FormatoData = "yyyy-MM-dd HH:mm:ss.fff";
    private readonly SqliteConnectionFactory _connectionFactory;

    public HistoricoSincronizacaoRepository(
        SqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// RETURNING Id makes ExecuteScalarAsync yield the key of the inserted row. The key comes back
    /// as an object, hence Convert.ToInt64.
    /// </summary>
    public async Task<long> IniciarAsync(
        OperacaoSincronizacao operacao,
        DateTime inicioLocal,
        CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);
        using var command = connection.CreateCommand();
        command.CommandText = @"INSERT INTO Historico_Sincronizacao (
    Operacao,
    Inicio_Local,
    Resultado
)
VALUES (
    $operacao,
    $inicioLocal,
    'EM_ANDAMENTO'
)
RETURNING Id;";
        // ObterOperacao throws for an unknown enum value here, before the command runs, so no row
        // is inserted in that case.
        command.Parameters.AddWithValue(
            "$operacao",
            ObterOperacao(operacao));
        command.Parameters.AddWithValue(
            "$inicioLocal",
            FormatarData(inicioLocal));
        var id = await command.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt64(id);
    }

    /// <summary>
    /// If the id does not exist or the run has already finished, no row matches and nothing
    /// changes. The affected-row count is ignored, so this case raises no error.
    /// </summary>
    public async Task DefinirCorteWebAsync(
        long id,
        DateTime corteWeb,
        CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);
        using var command = connection.CreateCommand();
        command.CommandText = @"UPDATE Historico_Sincronizacao
   SET Corte_Web = $corteWeb
 WHERE Id = $id
   AND Resultado = 'EM_ANDAMENTO';";
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue(
            "$corteWeb",
            FormatarData(corteWeb));
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Besides storing the counters, this clears Mensagem. The EM_ANDAMENTO guard means a run
    /// already marked ERRO is not turned into SUCESSO.
    /// </summary>
    public async Task ConcluirAsync(
        long id,
        DateTime fimLocal,
        long duracaoMs,
        ContadoresSincronizacao contadores,
        CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);
        using var command = connection.CreateCommand();
        command.CommandText = @"UPDATE Historico_Sincronizacao
   SET Fim_Local = $fimLocal,
       Duracao_Ms = $duracaoMs,
       Resultado = 'SUCESSO',
       Usuarios_Carregados = $usuarios,
       Representantes_Carregados = $representantes,
       Clientes_Incluidos = $clientesIncluidos,
       Clientes_Atualizados = $clientesAtualizados,
       Mensagem = NULL
 WHERE Id = $id
   AND Resultado = 'EM_ANDAMENTO';";
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue(
            "$fimLocal",
            FormatarData(fimLocal));
        command.Parameters.AddWithValue("$duracaoMs", duracaoMs);
        command.Parameters.AddWithValue(
            "$usuarios",
            contadores.UsuariosCarregados);
        command.Parameters.AddWithValue(
            "$representantes",
            contadores.RepresentantesCarregados);
        command.Parameters.AddWithValue(
            "$clientesIncluidos",
            contadores.ClientesIncluidos);
        command.Parameters.AddWithValue(
            "$clientesAtualizados",
            contadores.ClientesAtualizados);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Mirrors ConcluirAsync but leaves the counter columns as they were and keeps the given
    /// message.
    /// </summary>
    public async Task RegistrarErroAsync(
        long id,
        DateTime fimLocal,
        long duracaoMs,
        string mensagem,
        CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);
        using var command = connection.CreateCommand();
        command.CommandText = @"UPDATE Historico_Sincronizacao
   SET Fim_Local = $fimLocal,
       Duracao_Ms = $duracaoMs,
       Resultado = 'ERRO',
       Mensagem = $mensagem
 WHERE Id = $id
   AND Resultado = 'EM_ANDAMENTO';";
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue(
            "$fimLocal",
            FormatarData(fimLocal));
        command.Parameters.AddWithValue("$duracaoMs", duracaoMs);
        command.Parameters.AddWithValue("$mensagem", mensagem);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Returns null when there is no qualifying row. The newest row is chosen by highest Id, not by
    /// the stored dates. The IS NOT NULL filters ensure that GetString and GetInt64 below never see
    /// NULL.
    /// </summary>
    public async Task<UltimaAtualizacao?> ObterUltimaAtualizacaoAsync(
        CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);
        using var command = connection.CreateCommand();
        command.CommandText = @"SELECT Corte_Web,
       Fim_Local,
       Duracao_Ms
  FROM Historico_Sincronizacao
 WHERE Operacao = 'ATUALIZAR'
   AND Resultado = 'SUCESSO'
   AND Corte_Web IS NOT NULL
   AND Fim_Local IS NOT NULL
   AND Duracao_Ms IS NOT NULL
 ORDER BY Id DESC
 LIMIT 1;";
        using var reader = await command.ExecuteReaderAsync(
            cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        // Text that is present but does not match FormatoData is treated as corrupt history and
        // throws, rather than being reported as no update.
        var corte = ConverterData(reader.GetString(0));
        var fim = ConverterData(reader.GetString(1));
        if (corte is null || fim is null)
        {
            throw new InvalidDataException(
                "O histórico da última atualização é inválido.");
        }

        return new UltimaAtualizacao(
            corte.Value,
            fim.Value,
            reader.GetInt64(2));
    }

    /// <summary>
    /// Uses the same filter but only needs Corte_Web, so a successful row whose Fim_Local or
    /// Duracao_Ms is NULL still counts here.
    /// </summary>
    public async Task<DateTime?> ObterUltimoCorteWebAsync(
        CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);
        using var command = connection.CreateCommand();
        command.CommandText = @"SELECT Corte_Web
  FROM Historico_Sincronizacao
 WHERE Operacao = 'ATUALIZAR'
   AND Resultado = 'SUCESSO'
   AND Corte_Web IS NOT NULL
 ORDER BY Id DESC
 LIMIT 1;";

        var valor = await command.ExecuteScalarAsync(cancellationToken);
        // ExecuteScalarAsync gives null when no row matches. That case, a non-text value and an
        // unparsable string all produce null here instead of an exception.
        return valor is string texto && DateTime.TryParseExact(
            texto,
            FormatoData,
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var corteWeb)
            ? corteWeb
            : null;
    }

    /// <summary>
    /// Returns null on any mismatch, including a missing or extra millisecond digit, and leaves the
    /// caller to decide whether that is an error.
    /// </summary>
    private static DateTime? ConverterData(string texto)
    {
        return DateTime.TryParseExact(
            texto,
            FormatoData,
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var data)
            ? data
            : null;
    }

    /// <summary>
    /// These literals must match the 'ATUALIZAR' filter in the read queries. Otherwise runs would
    /// be stored but never found as the last update.
    /// </summary>
    private static string ObterOperacao(OperacaoSincronizacao operacao)
    {
        return operacao switch
        {
            OperacaoSincronizacao.Atualizar => "ATUALIZAR",
            OperacaoSincronizacao.Descarregar => "DESCARREGAR",
            _ => throw new ArgumentOutOfRangeException(nameof(operacao))
        };
    }

    /// <summary>
    /// InvariantCulture keeps the digits and separators fixed whatever the current culture, so
    /// stored text always parses with FormatoData.
    /// </summary>
    private static string FormatarData(DateTime data)
    {
        return data.ToString(
            FormatoData,
            CultureInfo.InvariantCulture);
    }
}
