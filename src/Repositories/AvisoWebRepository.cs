/*
 * Reads and writes notices in the SQL Server table dbo.OFF_Aviso. The list methods go through
 * ConsultarAsync, which checks on each call whether the MensagemRtf column exists; when it does
 * not, it substitutes a NULL column so older databases can still be read. InserirAsync and
 * AtualizarAsync instead call ValidarEstruturaAsync and refuse to write until the column exists,
 * and both fill their values through AdicionarParametros. DefinirAtivoAsync only toggles Ativo and
 * skips the check. Each method opens and disposes its own connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Data.SqlClient;

using OFF.Data;
using OFF.Models;

namespace OFF.Repositories;

public sealed class AvisoWebRepository
{
    private readonly SqlConnectionFactory _connectionFactory;

    public AvisoWebRepository(SqlConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Returns notices meant for everyone (CodRepr NULL or blank) plus those whose CodRepr equals
    /// the given code. When codRepr is null or blank, the parameter is NULL, and since CodRepr =
    /// NULL is never true in SQL, only the general notices come back. Unlike the local query, this
    /// one does not filter on Ativo or dates.
    /// </summary>
    public Task<IReadOnlyList<Aviso>> ListarAsync(
        string? codRepr,
        CancellationToken cancellationToken = default)
    {
        return ConsultarAsync(
            """
            SELECT Id, Titulo, Mensagem, CodRepr, Prioridade,
                   DataInicio, DataFim, Ativo, DataAlteracao, MensagemRtf
              FROM dbo.OFF_Aviso
             WHERE CodRepr IS NULL
                OR LTRIM(RTRIM(CodRepr)) = ''
                OR CodRepr = @codRepr
             ORDER BY Prioridade DESC, DataInicio DESC, Id DESC;
            """,
            command =>
            {
                command.Parameters.Add(
                    "@codRepr",
                    SqlDbType.VarChar,
                    3).Value = string.IsNullOrWhiteSpace(codRepr)
                        ? DBNull.Value
                        : codRepr.Trim();
            },
            cancellationToken);
    }

    /// <summary>
    /// Returns every notice without filtering, with active ones first, then newest start, then
    /// highest Id.
    /// </summary>
    public Task<IReadOnlyList<Aviso>> ListarTodosAsync(
        CancellationToken cancellationToken = default)
    {
        return ConsultarAsync(
            """
            SELECT Id, Titulo, Mensagem, CodRepr, Prioridade,
                   DataInicio, DataFim, Ativo, DataAlteracao, MensagemRtf
              FROM dbo.OFF_Aviso
             ORDER BY Ativo DESC, DataInicio DESC, Id DESC;
            """,
            null,
            cancellationToken);
    }

    /// <summary>
    /// Inserts the notice and returns the Id generated by the table, read back through OUTPUT
    /// INSERTED.Id. The notice's own IdWeb is not sent, and DataAlteracao comes from the server
    /// clock via GETDATE() rather than from the Aviso.
    /// </summary>
    public async Task<long> InserirAsync(
        Aviso aviso,
        CancellationToken cancellationToken = default)
    {
        await using var connection =
            _connectionFactory.CriarConexao();

        await connection.OpenAsync(
            cancellationToken);

        // Throws before any write when MensagemRtf is missing, so a formatted body can never be
        // silently dropped on save.
        await ValidarEstruturaAsync(
            connection,
            cancellationToken);

        await using var command =
            connection.CreateCommand();

        command.CommandText =
            """
            INSERT INTO dbo.OFF_Aviso (
                Titulo, Mensagem, CodRepr, Prioridade,
                DataInicio, DataFim, Ativo, DataAlteracao, MensagemRtf
            )
            OUTPUT INSERTED.Id
            VALUES (
                @titulo, @mensagem, @codRepr, @prioridade,
                @dataInicio, @dataFim, @ativo, GETDATE(), @mensagemRtf
            );
            """;

        AdicionarParametros(
            command,
            aviso);

        var resultado =
            await command.ExecuteScalarAsync(
                cancellationToken);

        return Convert.ToInt64(resultado);
    }

    /// <summary>
    /// Overwrites every editable column of the row whose Id equals aviso.IdWeb and stamps
    /// DataAlteracao with the server time.
    /// </summary>
    public async Task AtualizarAsync(
        Aviso aviso,
        CancellationToken cancellationToken = default)
    {
        await using var connection =
            _connectionFactory.CriarConexao();

        await connection.OpenAsync(
            cancellationToken);

        await ValidarEstruturaAsync(
            connection,
            cancellationToken);

        await using var command =
            connection.CreateCommand();

        command.CommandText =
            """
            UPDATE dbo.OFF_Aviso
               SET Titulo = @titulo,
                   Mensagem = @mensagem,
                   MensagemRtf = @mensagemRtf,
                   CodRepr = @codRepr,
                   Prioridade = @prioridade,
                   DataInicio = @dataInicio,
                   DataFim = @dataFim,
                   Ativo = @ativo,
                   DataAlteracao = GETDATE()
             WHERE Id = @id;
            """;

        AdicionarParametros(
            command,
            aviso);

        command.Parameters.Add(
            "@id",
            SqlDbType.BigInt).Value = aviso.IdWeb;

        var linhas =
            await command.ExecuteNonQueryAsync(
                cancellationToken);

        // Any affected-row count other than one, including zero when no notice has that Id, raises
        // the same not-found exception.
        if (linhas != 1)
            throw new InvalidOperationException(
                "Aviso não encontrado.");
    }

    /// <summary>
    /// Changes only Ativo and DataAlteracao, so it works whether or not the MensagemRtf column
    /// exists.
    /// </summary>
    public async Task DefinirAtivoAsync(
        long id,
        bool ativo,
        CancellationToken cancellationToken = default)
    {
        await using var connection =
            _connectionFactory.CriarConexao();

        await connection.OpenAsync(
            cancellationToken);

        await using var command =
            connection.CreateCommand();

        command.CommandText =
            """
            UPDATE dbo.OFF_Aviso
               SET Ativo = @ativo,
                   DataAlteracao = GETDATE()
             WHERE Id = @id;
            """;

        command.Parameters.Add(
            "@ativo",
            SqlDbType.Bit).Value = ativo;

        command.Parameters.Add(
            "@id",
            SqlDbType.BigInt).Value = id;

        var linhas =
            await command.ExecuteNonQueryAsync(
                cancellationToken);

        if (linhas != 1)
            throw new InvalidOperationException(
                "Aviso não encontrado.");
    }

    /// <summary>
    /// Runs a query whose SELECT lists ten notice columns in a fixed order, with MensagemRtf last,
    /// and maps each row to an Aviso. The optional configurar callback adds parameters after the
    /// command text is final.
    /// </summary>
    private async Task<IReadOnlyList<Aviso>> ConsultarAsync(
        string sql,
        Action<SqlCommand>? configurar,
        CancellationToken cancellationToken)
    {
        await using var connection =
            _connectionFactory.CriarConexao();

        await connection.OpenAsync(
            cancellationToken);

        await using var command =
            connection.CreateCommand();

        command.CommandText =
            sql;

        if (!await PossuiFormatacaoAsync(
                connection,
                cancellationToken))
        {
            // The replacement matches the literal text ", MensagemRtf", so each query must write
            // that column with exactly that comma and space. For example, "DataAlteracao,
            // MensagemRtf" becomes "DataAlteracao, CAST(NULL AS nvarchar(max)) AS MensagemRtf",
            // which keeps column index 9 present for the reader.
            command.CommandText =
                sql.Replace(
                    ", MensagemRtf",
                    ", CAST(NULL AS nvarchar(max)) AS MensagemRtf");
        }

        configurar?.Invoke(command);

        var avisos =
            new List<Aviso>();

        await using var reader =
            await command.ExecuteReaderAsync(
                cancellationToken);

        while (await reader.ReadAsync(
                   cancellationToken))
        {
            // CodRepr is trimmed on read. Prioridade is read as a byte, matching a tinyint column,
            // and widened to int. The read flag is always false, because the web table holds no
            // per-user read state.
            avisos.Add(
                new Aviso(
                    reader.GetInt64(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.IsDBNull(3)
                        ? null
                        : reader.GetString(3).Trim(),
                    Convert.ToInt32(
                        reader.GetByte(4)),
                    reader.GetDateTime(5),
                    reader.IsDBNull(6)
                        ? null
                        : reader.GetDateTime(6),
                    reader.GetBoolean(7),
                    reader.GetDateTime(8),
                    false,
                    reader.IsDBNull(9)
                        ? null
                        : reader.GetString(9)));
        }

        return avisos;
    }

    /// <summary>
    /// COL_LENGTH returns NULL when either the table or the column is absent, and both cases map to
    /// false.
    /// </summary>
    private static async Task<bool> PossuiFormatacaoAsync(
        SqlConnection connection,
        CancellationToken cancellationToken)
    {
        await using var command =
            connection.CreateCommand();

        command.CommandText =
            """
            SELECT CASE WHEN COL_LENGTH('dbo.OFF_Aviso', 'MensagemRtf') IS NULL THEN 0 ELSE 1 END;
            """;

        var resultado =
            await command.ExecuteScalarAsync(
                cancellationToken);

        return Convert.ToInt32(resultado)
            == 1;
    }

    private static async Task ValidarEstruturaAsync(
        SqlConnection connection,
        CancellationToken cancellationToken)
    {
        if (await PossuiFormatacaoAsync(
                connection,
                cancellationToken))
        {
            return;
        }

        throw new InvalidOperationException(
            "O banco web ainda precisa do ajuste de avisos desta versão. " +
            "Execute o script Avisos_MensagemRtf.sql antes de salvar avisos.");
    }

    private static void AdicionarParametros(
        SqlCommand command,
        Aviso aviso)
    {
        command.Parameters.Add(
            "@titulo",
            SqlDbType.NVarChar,
            150).Value = aviso.Titulo.Trim();

        command.Parameters.Add(
            "@mensagem",
            SqlDbType.NVarChar,
            -1).Value = aviso.Mensagem.Trim();

        command.Parameters.Add(
            "@mensagemRtf",
            SqlDbType.NVarChar,
            -1).Value = aviso.MensagemRtf
                ?? (object)DBNull.Value;

        command.Parameters.Add(
            "@codRepr",
            SqlDbType.VarChar,
            3).Value = string.IsNullOrWhiteSpace(aviso.CodRepr)
                ? DBNull.Value
                : aviso.CodRepr.Trim();

        command.Parameters.Add(
            "@prioridade",
            SqlDbType.TinyInt).Value = aviso.Prioridade;

        command.Parameters.Add(
            "@dataInicio",
            SqlDbType.DateTime).Value = aviso.DataInicio;

        command.Parameters.Add(
            "@dataFim",
            SqlDbType.DateTime).Value = aviso.DataFim.HasValue
                ? aviso.DataFim.Value
                : DBNull.Value;

        command.Parameters.Add(
            "@ativo",
            SqlDbType.Bit).Value = aviso.Ativo;
    }
}
