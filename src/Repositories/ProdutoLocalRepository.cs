/*
 * Keeps the product catalogue in local SQLite and answers lookups on it. SubstituirTodosAsync
 * rewrites the whole Produtos table in one transaction. ListarPorItemAsync and
 * ListarOportunidadesAsync share ListarAsync, which selects the Colunas list under a fixed
 * condition and maps each row to a ProdutoReferencia; the opportunities result is then narrowed by
 * OportunidadeProdutoService. MapearItensPorProdutosAsync resolves product codes to items with one
 * query that receives the codes as a JSON array. Colunas fixes the column order, so the reader
 * indices and the INSERT's VALUES list must follow it.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using OFF.Data;
using OFF.Models;
using OFF.Services;

namespace OFF.Repositories;

/// <summary>
/// Local copy of the product catalogue. A product counts as active unless Obsoleto is 1, as in
/// ProdutoReferencia.Ativo.
/// </summary>
public sealed class ProdutoLocalRepository
{
    /// <summary>
    /// Shared by the SELECT and the INSERT. The reader indices 0 to 16 in ListarAsync follow this
    /// order, so a column moved here must move there too.
    /// </summary>
    private const string Colunas = """
        Item, Produto, Referencia, Colecao, Obsoleto, Banho, Tamanho, Acabamento, CodTer, Preco,
        CodBanho, Agrupador, Peso, Marca, Promocao, Outlet, UltimaColecao
        """;
    private readonly SqliteConnectionFactory _connectionFactory;

    public ProdutoLocalRepository(SqliteConnectionFactory connectionFactory) => _connectionFactory = connectionFactory;

    /// <summary>
    /// Matches the trimmed item exactly; incluirObsoletos decides whether rows with Obsoleto = 1
    /// come back.
    /// </summary>
    public Task<IReadOnlyList<ProdutoReferencia>> ListarPorItemAsync(string item, bool incluirObsoletos, CancellationToken cancellationToken = default) =>
        ListarAsync("Item = $valor", item.Trim(), incluirObsoletos, cancellationToken);

    /// <summary>
    /// The key is the item and collection as the first eight digits of the reference; which of
    /// those rows qualify for the category is decided by OportunidadeProdutoService.Selecionar
    /// (outlet products are obsolete ones, so obsolete rows are read too).
    /// </summary>
    public async Task<IReadOnlyList<ProdutoReferencia>> ListarOportunidadesAsync(string chave, CategoriaOportunidade categoria, CancellationToken cancellationToken = default)
    {
        // substr(Referencia, 1, 8) yields at most eight characters, so a trimmed chave longer than
        // eight characters matches nothing.
        var produtos = await ListarAsync("substr(Referencia, 1, 8) = $valor", chave.Trim(), true, cancellationToken);
        return OportunidadeProdutoService.Selecionar(produtos, chave, categoria);
    }

    /// <summary>Maps each active product code to its item; codes with no active product are left out.</summary>
    public async Task<IReadOnlyDictionary<string, string>> MapearItensPorProdutosAsync(string[] produtos, CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);
        using var command = connection.CreateCommand();
        // The codes arrive as one JSON array parameter that json_each expands into rows, so any
        // number of codes needs a single parameter. Obsolete rows are excluded, and NULL counts as
        // active.
        command.CommandText = """
            SELECT DISTINCT Produto, Item FROM Produtos
             WHERE Produto IN (SELECT value FROM json_each($produtos)) AND COALESCE(Obsoleto, 0) = 0
             ORDER BY Produto, Colecao DESC;
            """;
        // Codes are trimmed before they are serialised. An empty array matches nothing and yields
        // an empty map.
        command.Parameters.AddWithValue("$produtos", JsonSerializer.Serialize(produtos.Select(p => p.Trim())));
        using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var mapa = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        while (await reader.ReadAsync(cancellationToken))
        {
            // One product can map to several items across collections. Rows arrive ordered by
            // Colecao descending, so the first row per product, from the highest collection value,
            // is kept. Because the map ignores case, codes that differ only in case also keep
            // their first item.
            if (!mapa.ContainsKey(reader.GetString(0))) mapa[reader.GetString(0)] = reader.GetString(1);
        }
        return mapa;
    }

    /// <summary>
    /// Replaces the catalogue in one transaction. With ignorarObsoletos (profile 7, see
    /// SessaoUsuario.IgnorarProdutosObsoletos) the obsolete flag is disregarded: those products are
    /// stored as active.
    /// </summary>
    public async Task SubstituirTodosAsync(IReadOnlyList<ProdutoReferencia> produtos, bool ignorarObsoletos, CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "DELETE FROM Produtos;";
        await command.ExecuteNonQueryAsync(cancellationToken);
        // The interpolation inserts only Colunas; the seventeen placeholders are listed by hand
        // and must stay in the same order.
        command.CommandText = $"""
            INSERT INTO Produtos ({Colunas})
            VALUES ($item, $produto, $referencia, $colecao, $obsoleto, $banho, $tamanho, $acabamento, $codTer, $preco,
                    $codBanho, $agrupador, $peso, $marca, $promocao, $outlet, $ultimaColecao);
            """;
        foreach (var p in produtos)
        {
            command.Parameters.Clear();
            command.Parameters.AddWithValue("$item", p.Item);
            command.Parameters.AddWithValue("$produto", p.Produto);
            command.Parameters.AddWithValue("$referencia", p.Referencia);
            command.Parameters.AddWithValue("$colecao", p.Colecao);
            // Null stays NULL. True is stored as 1 only when ignorarObsoletos is false; for
            // example, Obsoleto = true with ignorarObsoletos = true is stored as 0.
            command.Parameters.AddWithValue("$obsoleto", p.Obsoleto is null ? DBNull.Value : p.Obsoleto.Value && !ignorarObsoletos ? 1 : 0);
            command.Parameters.AddWithValue("$banho", (object?)p.Banho ?? DBNull.Value);
            command.Parameters.AddWithValue("$tamanho", (object?)p.Tamanho ?? DBNull.Value);
            command.Parameters.AddWithValue("$acabamento", (object?)p.Acabamento ?? DBNull.Value);
            command.Parameters.AddWithValue("$codTer", (object?)p.CodTer ?? DBNull.Value);
            // Price and weight are stored as REAL through double and come back through
            // Convert.ToDecimal in ListarAsync.
            command.Parameters.AddWithValue("$preco", p.Preco.HasValue ? (double)p.Preco.Value : DBNull.Value);
            command.Parameters.AddWithValue("$codBanho", (object?)p.CodBanho ?? DBNull.Value);
            command.Parameters.AddWithValue("$agrupador", (object?)p.Agrupador ?? DBNull.Value);
            command.Parameters.AddWithValue("$peso", p.Peso.HasValue ? (double)p.Peso.Value : DBNull.Value);
            command.Parameters.AddWithValue("$marca", (object?)p.Marca ?? DBNull.Value);
            // The three flags are always written as 0 or 1, which ListarAsync reads with GetInt64
            // and compares with 1.
            command.Parameters.AddWithValue("$promocao", p.Promocao ? 1 : 0);
            command.Parameters.AddWithValue("$outlet", p.Outlet ? 1 : 0);
            command.Parameters.AddWithValue("$ultimaColecao", p.UltimaColecao ? 1 : 0);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        transaction.Commit();
    }

    /// <summary>The condition is one of the fixed texts above; its value goes in as $valor.</summary>
    private async Task<IReadOnlyList<ProdutoReferencia>> ListarAsync(string condicao, string valor, bool incluirObsoletos, CancellationToken cancellationToken)
    {
        using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);
        using var command = connection.CreateCommand();
        // Only condicao is spliced into the SQL. With $obsoletos = 0, rows whose Obsoleto is 1 are
        // dropped, and NULL counts as active. Rows are ordered by product, then reference.
        command.CommandText = $"SELECT {Colunas} FROM Produtos WHERE {condicao} AND ($obsoletos = 1 OR COALESCE(Obsoleto, 0) = 0) ORDER BY Produto, Referencia;";
        command.Parameters.AddWithValue("$valor", valor);
        command.Parameters.AddWithValue("$obsoletos", incluirObsoletos ? 1 : 0);
        using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var produtos = new List<ProdutoReferencia>();
        while (await reader.ReadAsync(cancellationToken))
        {
            // Obsoleto keeps NULL as null, distinct from false; the optional texts, price and
            // weight also stay null when NULL.
            produtos.Add(new ProdutoReferencia
            {
                Item = reader.GetString(0),
                Produto = reader.GetString(1),
                Referencia = reader.GetString(2),
                Colecao = reader.GetString(3),
                Obsoleto = reader.IsDBNull(4) ? null : reader.GetInt64(4) == 1,
                Banho = Texto(reader, 5),
                Tamanho = Texto(reader, 6),
                Acabamento = Texto(reader, 7),
                CodTer = Texto(reader, 8),
                Preco = reader.IsDBNull(9) ? null : Convert.ToDecimal(reader.GetDouble(9)),
                CodBanho = Texto(reader, 10),
                Agrupador = Texto(reader, 11),
                Peso = reader.IsDBNull(12) ? null : Convert.ToDecimal(reader.GetDouble(12)),
                Marca = Texto(reader, 13),
                Promocao = reader.GetInt64(14) == 1,
                Outlet = reader.GetInt64(15) == 1,
                UltimaColecao = reader.GetInt64(16) == 1
            });
        }
        return produtos;
    }

    /// <summary>
    /// NULL text reads as null, matching the nullable properties that SubstituirTodosAsync writes
    /// as DBNull.
    /// </summary>
    private static string? Texto(SqliteDataReader reader, int indice) => reader.IsDBNull(indice) ? null : reader.GetString(indice);
}
