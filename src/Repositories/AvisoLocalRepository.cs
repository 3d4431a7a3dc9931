/*
 * Keeps a local SQLite copy of the notices (Avisos) and each user's read marks (Avisos_Leitura).
 * SubstituirAsync overwrites the whole copy, while ListarVigentesAsync and ContarNaoLidosAsync
 * filter it by the current local time and a user name. MarcarComoLidoAsync records one read mark.
 * Every method opens its own connection, so the calls share no state beyond the database file. All
 * dates go through FormatarData as fixed-width invariant text, which lets the SQL compare them as
 * strings and lets the readers parse them back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Data.Sqlite;

using OFF.Data;
using OFF.Models;

namespace OFF.Repositories;

public sealed class AvisoLocalRepository
{
    private readonly SqliteConnectionFactory _connectionFactory;

    public AvisoLocalRepository(
        SqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Replaces the full table contents with the given collection, so an empty collection leaves
    /// the table empty. Read marks in Avisos_Leitura are not touched, so they stay linked by Id_Web
    /// to reinserted notices that keep the same id.
    /// </summary>
    public async Task SubstituirAsync(
        IReadOnlyCollection<Aviso> avisos,
        CancellationToken cancellationToken = default)
    {
        using var connection =
            _connectionFactory.CriarConexao();

        await connection.OpenAsync(
            cancellationToken);

        // The delete and all inserts run in one transaction. If any insert fails or the token is
        // cancelled, the transaction is disposed without a commit and the previous rows remain.
        using var transaction =
            await connection.BeginTransactionAsync(
                cancellationToken);

        using var command =
            connection.CreateCommand();

        command.Transaction =
            (SqliteTransaction)transaction;

        command.CommandText =
            "DELETE FROM Avisos;";

        await command.ExecuteNonQueryAsync(
            cancellationToken);

        // The same command object is reused for every row; only its parameters change per notice.
        command.CommandText =
            """
            INSERT INTO Avisos (
                Id_Web,
                Titulo,
                Mensagem,
                CodRepr,
                Prioridade,
                Data_Inicio,
                Data_Fim,
                Ativo,
                Data_Alteracao, MensagemRtf
            )
            VALUES (
                $id,
                $titulo,
                $mensagem,
                $codRepr,
                $prioridade,
                $dataInicio,
                $dataFim,
                $ativo,
                $dataAlteracao, $mensagemRtf
            );
            """;

        foreach (var aviso in avisos)
        {
            // Parameters are cleared for each row because AddWithValue appends, so a second "$id"
            // would be added alongside the first instead of replacing it.
            command.Parameters.Clear();

            command.Parameters.AddWithValue(
                "$id",
                aviso.IdWeb);

            command.Parameters.AddWithValue(
                "$titulo",
                aviso.Titulo);

            command.Parameters.AddWithValue(
                "$mensagem",
                aviso.Mensagem);

            // A null RTF body and a blank or whitespace representative code are both stored as
            // NULL rather than as text.
            command.Parameters.AddWithValue(
                "$mensagemRtf",
                aviso.MensagemRtf
                    ?? (object)DBNull.Value);

            command.Parameters.AddWithValue(
                "$codRepr",
                string.IsNullOrWhiteSpace(aviso.CodRepr)
                    ? DBNull.Value
                    : aviso.CodRepr.Trim());

            command.Parameters.AddWithValue(
                "$prioridade",
                aviso.Prioridade);

            command.Parameters.AddWithValue(
                "$dataInicio",
                FormatarData(aviso.DataInicio));

            // An open-ended notice gets a NULL Data_Fim, which the read queries treat as never
            // expiring.
            command.Parameters.AddWithValue(
                "$dataFim",
                aviso.DataFim.HasValue
                    ? FormatarData(aviso.DataFim.Value)
                    : DBNull.Value);

            command.Parameters.AddWithValue(
                "$ativo",
                aviso.Ativo ? 1 : 0);

            command.Parameters.AddWithValue(
                "$dataAlteracao",
                FormatarData(aviso.DataAlteracao));

            await command.ExecuteNonQueryAsync(
                cancellationToken);
        }

        await transaction.CommitAsync(
            cancellationToken);
    }

    /// <summary>
    /// Returns the notices in force for the given user, each with a read flag. A notice qualifies
    /// when it is active, its start is at or before now, and its end is NULL or at or after now;
    /// both bounds are inclusive. The LEFT JOIN with that user's read marks makes column 9 equal to
    /// 1 when a mark exists and 0 otherwise, without dropping unread notices. Results are ordered
    /// by highest priority, then newest start, then highest Id_Web.
    /// </summary>
    public async Task<IReadOnlyList<Aviso>>
        ListarVigentesAsync(
            string usuario,
            CancellationToken cancellationToken = default)
    {
        using var connection =
            _connectionFactory.CriarConexao();

        await connection.OpenAsync(
            cancellationToken);

        using var command =
            connection.CreateCommand();

        command.CommandText =
            """
            SELECT a.Id_Web,
                   a.Titulo,
                   a.Mensagem,
                   a.CodRepr,
                   a.Prioridade,
                   a.Data_Inicio,
                   a.Data_Fim,
                   a.Ativo,
                   a.Data_Alteracao,
                   CASE WHEN l.Aviso_Id_Web IS NULL THEN 0 ELSE 1 END,
                   a.MensagemRtf
              FROM Avisos a
              LEFT JOIN Avisos_Leitura l
                ON l.Aviso_Id_Web = a.Id_Web
               AND l.Usuario = $usuario
             WHERE a.Ativo = 1
               AND a.Data_Inicio <= $agora
               AND (a.Data_Fim IS NULL OR a.Data_Fim >= $agora)
             ORDER BY a.Prioridade DESC,
                      a.Data_Inicio DESC,
                      a.Id_Web DESC;
            """;

        command.Parameters.AddWithValue(
            "$usuario",
            usuario);

        // Now is local time formatted like the stored dates, so the text comparison is only
        // correct while both sides use FormatarData's layout.
        command.Parameters.AddWithValue(
            "$agora",
            FormatarData(DateTime.Now));

        var avisos =
            new List<Aviso>();

        using var reader =
            await command.ExecuteReaderAsync(
                cancellationToken);

        while (await reader.ReadAsync(
                   cancellationToken))
        {
            // Constructor arguments follow the SELECT column order. Ativo and the read flag are
            // integers compared with 1, and MensagemRtf sits last at index 10, after the read
            // flag.
            avisos.Add(
                new Aviso(
                    reader.GetInt64(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.IsDBNull(3)
                        ? null
                        : reader.GetString(3),
                    reader.GetInt32(4),
                    DateTime.Parse(
                        reader.GetString(5),
                        CultureInfo.InvariantCulture),
                    reader.IsDBNull(6)
                        ? null
                        : DateTime.Parse(
                            reader.GetString(6),
                            CultureInfo.InvariantCulture),
                    reader.GetInt32(7)
                        == 1,
                    DateTime.Parse(
                        reader.GetString(8),
                        CultureInfo.InvariantCulture),
                    reader.GetInt32(9)
                        == 1,
                    reader.IsDBNull(10)
                        ? null
                        : reader.GetString(10)));
        }

        return avisos;
    }

    /// <summary>
    /// Counts the same in-force notices as ListarVigentesAsync but keeps only those with no read
    /// mark for the user. Both queries must keep identical Ativo and date filters for the count to
    /// match the list's unread entries.
    /// </summary>
    public async Task<int> ContarNaoLidosAsync(
        string usuario,
        CancellationToken cancellationToken = default)
    {
        using var connection =
            _connectionFactory.CriarConexao();

        await connection.OpenAsync(
            cancellationToken);

        using var command =
            connection.CreateCommand();

        command.CommandText =
            """
            SELECT COUNT(*)
              FROM Avisos a
             WHERE a.Ativo = 1
               AND a.Data_Inicio <= $agora
               AND (a.Data_Fim IS NULL OR a.Data_Fim >= $agora)
               AND NOT EXISTS (
                   SELECT 1
                     FROM Avisos_Leitura l
                    WHERE l.Aviso_Id_Web = a.Id_Web
                      AND l.Usuario = $usuario
               );
            """;

        command.Parameters.AddWithValue(
            "$usuario",
            usuario);

        command.Parameters.AddWithValue(
            "$agora",
            FormatarData(DateTime.Now));

        var resultado =
            await command.ExecuteScalarAsync(
                cancellationToken);

        // COUNT(*) always returns exactly one row, so the scalar is a number even when nothing
        // matches.
        return Convert.ToInt32(resultado);
    }

    public async Task MarcarComoLidoAsync(
        long avisoIdWeb,
        string usuario,
        CancellationToken cancellationToken = default)
    {
        using var connection =
            _connectionFactory.CriarConexao();

        await connection.OpenAsync(
            cancellationToken);

        using var command =
            connection.CreateCommand();

        // INSERT OR IGNORE skips the row instead of failing when it would violate a constraint on
        // Avisos_Leitura. Marking the same notice twice is therefore harmless only when such a
        // constraint covers notice and user.
        command.CommandText =
            """
            INSERT OR IGNORE INTO Avisos_Leitura (
                Aviso_Id_Web,
                Usuario,
                Data_Leitura
            )
            VALUES (
                $avisoId,
                $usuario,
                $dataLeitura
            );
            """;

        command.Parameters.AddWithValue(
            "$avisoId",
            avisoIdWeb);

        command.Parameters.AddWithValue(
            "$usuario",
            usuario);

        command.Parameters.AddWithValue(
            "$dataLeitura",
            FormatarData(DateTime.Now));

        await command.ExecuteNonQueryAsync(
            cancellationToken);
    }

    /// <summary>
    /// Produces zero-padded, fixed-width text with the largest unit first (for example, hour 09
    /// sorts before hour 10). This makes lexicographic order of the strings equal chronological
    /// order. Milliseconds are kept and any finer fraction is dropped, and DateTime.Parse with
    /// InvariantCulture reads the text back.
    /// </summary>
    private static string FormatarData(
        DateTime data)
    {
        return data.ToString(
            "yyyy-MM-dd HH:mm:ss.fff",
            CultureInfo.InvariantCulture);
    }
}
