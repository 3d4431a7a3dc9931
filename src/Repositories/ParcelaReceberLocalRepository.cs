/*
 * Stores and reads the receivable instalments in local SQLite. SubstituirTodosAsync deletes and
 * reinserts every row in one transaction, writing dates as invariant text in FormatoData and
 * amounts as doubles. ListarAsync converts them back the same way and joins the local client and
 * municipality to add city and state. Both public listing methods go through ListarAsync. It
 * limits the rows to the session's representative unless the session may see all representatives,
 * and optionally to one client.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using OFF.Data;
using OFF.Models;

namespace OFF.Repositories;

/// <summary>
/// Local copy of the receivable instalments. Cliente holds the client's web code, so city and
/// state come from the local client and its municipality.
/// </summary>
public sealed class ParcelaReceberLocalRepository
{
    /// <summary>
    /// Dates are written and parsed with exactly this invariant pattern: four-digit year, month and
    /// day, then time down to milliseconds. Stored text in any other shape makes LerData throw.
    /// </summary>
    private const string FormatoData = "yyyy-MM-dd HH:mm:ss.fff";
    private readonly SqliteConnectionFactory _connectionFactory;

    public ParcelaReceberLocalRepository(SqliteConnectionFactory connectionFactory) => _connectionFactory = connectionFactory;

    /// <summary>
    /// The client code is trimmed before it is compared for equality with P.Cliente.
    /// </summary>
    public Task<IReadOnlyList<ParcelaReceber>> ListarPorClienteAsync(SessaoUsuario sessao, string codigoCliente, CancellationToken cancellationToken = default) =>
        ListarAsync(sessao, codigoCliente.Trim(), cancellationToken);

    /// <summary>
    /// Passes a null client, which turns the client test off and returns every instalment the
    /// session may see.
    /// </summary>
    public Task<IReadOnlyList<ParcelaReceber>> ListarVisiveisAsync(SessaoUsuario sessao, CancellationToken cancellationToken = default) =>
        ListarAsync(sessao, null, cancellationToken);

    /// <summary>Users who may not see every representative get only their own instalments.</summary>
    private async Task<IReadOnlyList<ParcelaReceber>> ListarAsync(SessaoUsuario sessao, string? cliente, CancellationToken cancellationToken)
    {
        using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);
        using var command = connection.CreateCommand();
        // The LEFT JOINs keep instalments whose client or municipality is missing locally. When
        // the client exists but its municipality is not found, the city falls back to C.Municipio,
        // the stored code. When the client is missing, both city and state are NULL.
        command.CommandText = """
            SELECT P.Cliente, P.Cliente_Origem, P.Origem_Base, P.Razao, P.Repres, P.Banco, P.Documento, P.Parcela,
                   P.Vencimento, P.Situacao, P.Valor_Parcela, P.Valor_Pago, P.Valor_Em_Aberto, P.Data_Atualizacao,
                   COALESCE(M.Descricao, C.Municipio), C.Estado
              FROM Parcelas_Receber P
              LEFT JOIN Clientes C ON C.CodCli_Web = P.Cliente
              LEFT JOIN Municipios M ON M.Codigo = C.Municipio
             WHERE ($todos = 1 OR TRIM(P.Repres) = $repres)
               AND ($cliente IS NULL OR P.Cliente = $cliente)
             ORDER BY P.Vencimento, P.Documento, P.Parcela;
            """;
        command.Parameters.AddWithValue("$todos", sessao.PodeConsultarTodosRepresentantes ? 1 : 0);
        command.Parameters.AddWithValue("$repres", sessao.CodRepr.Trim());
        // A NULL $cliente makes "$cliente IS NULL" true, so rows for every client pass.
        command.Parameters.AddWithValue("$cliente", (object?)cliente ?? DBNull.Value);
        using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var parcelas = new List<ParcelaReceber>();
        while (await reader.ReadAsync(cancellationToken))
        {
            // ClienteOrigem and OrigemBase come back as empty text when NULL, matching the model
            // default, while Banco, city and state stay null. Stored doubles become decimals
            // through Convert.ToDecimal.
            parcelas.Add(new ParcelaReceber
            {
                Cliente = reader.GetString(0),
                ClienteOrigem = reader.IsDBNull(1) ? "" : reader.GetString(1),
                OrigemBase = reader.IsDBNull(2) ? "" : reader.GetString(2),
                Razao = reader.GetString(3),
                Repres = reader.GetString(4),
                Banco = Texto(reader, 5),
                Documento = reader.GetString(6),
                Parcela = reader.GetString(7),
                Vencimento = LerData(reader.GetString(8)),
                Situacao = reader.GetString(9),
                ValorParcela = reader.IsDBNull(10) ? null : Convert.ToDecimal(reader.GetDouble(10)),
                ValorPago = reader.IsDBNull(11) ? null : Convert.ToDecimal(reader.GetDouble(11)),
                ValorEmAberto = Convert.ToDecimal(reader.GetDouble(12)),
                DataAtualizacao = reader.IsDBNull(13) ? null : LerData(reader.GetString(13)),
                Cidade = Texto(reader, 14),
                Estado = Texto(reader, 15)
            });
        }
        return parcelas;
    }

    /// <summary>Replaces every instalment in one transaction; a failed insert keeps the old rows.</summary>
    public async Task SubstituirTodosAsync(IReadOnlyList<ParcelaReceber> parcelas, CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        // Every statement runs on this one command bound to the transaction. The INSERT text is
        // set once, and only the parameters change from row to row.
        command.Transaction = transaction;
        command.CommandText = "DELETE FROM Parcelas_Receber;";
        await command.ExecuteNonQueryAsync(cancellationToken);
        command.CommandText = """
            INSERT INTO Parcelas_Receber (Cliente, Cliente_Origem, Origem_Base, Razao, Repres, Banco, Documento, Parcela,
                Vencimento, Situacao, Valor_Parcela, Valor_Pago, Valor_Em_Aberto, Data_Atualizacao)
            VALUES ($cliente, $clienteOrigem, $origemBase, $razao, $repres, $banco, $documento, $parcela,
                $vencimento, $situacao, $valorParcela, $valorPago, $valorEmAberto, $dataAtualizacao);
            """;
        foreach (var p in parcelas)
        {
            // Cleared for each row, so every insert binds a fresh set of fourteen values.
            command.Parameters.Clear();
            command.Parameters.AddWithValue("$cliente", p.Cliente);
            // The model's default is an empty text; the table keeps NULL for "no value" (and
            // Origem_Base's CHECK accepts only NULL or a brand name).
            command.Parameters.AddWithValue("$clienteOrigem", string.IsNullOrEmpty(p.ClienteOrigem) ? DBNull.Value : p.ClienteOrigem);
            command.Parameters.AddWithValue("$origemBase", string.IsNullOrEmpty(p.OrigemBase) ? DBNull.Value : p.OrigemBase);
            command.Parameters.AddWithValue("$razao", p.Razao);
            command.Parameters.AddWithValue("$repres", p.Repres);
            // Banco is written as NULL only when it is null; an empty text is stored as empty,
            // unlike the two origin columns above.
            command.Parameters.AddWithValue("$banco", (object?)p.Banco ?? DBNull.Value);
            command.Parameters.AddWithValue("$documento", p.Documento);
            command.Parameters.AddWithValue("$parcela", p.Parcela);
            // The due date is stored as invariant text to the millisecond, the exact shape LerData
            // expects when reading it back.
            command.Parameters.AddWithValue("$vencimento", p.Vencimento.ToString(FormatoData, CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$situacao", p.Situacao);
            // Amounts are stored as REAL: each decimal is cast to double here and converted back
            // to decimal when read. A null amount goes in as NULL.
            command.Parameters.AddWithValue("$valorParcela", p.ValorParcela.HasValue ? (double)p.ValorParcela.Value : DBNull.Value);
            command.Parameters.AddWithValue("$valorPago", p.ValorPago.HasValue ? (double)p.ValorPago.Value : DBNull.Value);
            command.Parameters.AddWithValue("$valorEmAberto", (double)p.ValorEmAberto);
            command.Parameters.AddWithValue("$dataAtualizacao",
                p.DataAtualizacao.HasValue ? p.DataAtualizacao.Value.ToString(FormatoData, CultureInfo.InvariantCulture) : DBNull.Value);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        transaction.Commit();
    }

    /// <summary>
    /// Parses with the same invariant pattern used for writing; any other shape throws
    /// FormatException.
    /// </summary>
    private static DateTime LerData(string texto) => DateTime.ParseExact(texto, FormatoData, CultureInfo.InvariantCulture);

    /// <summary>
    /// Unlike the auxiliary repository's Texto, this one keeps NULL as null.
    /// </summary>
    private static string? Texto(SqliteDataReader reader, int indice) => reader.IsDBNull(indice) ? null : reader.GetString(indice);
}
