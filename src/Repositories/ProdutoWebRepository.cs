using Microsoft.Data.SqlClient;
using OFF.Data;
using OFF.Models;

namespace OFF.Repositories;

public sealed class ProdutoWebRepository
{
    private readonly SqlConnectionFactory _connectionFactory;

    public ProdutoWebRepository(SqlConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Opens its own connection, checks whether the view dbo.VW_OFF_PRODUTOS_OPORTUNIDADES exists,
    /// then reads every row from that view or from dbo.VW_OFF_PRODUTOS, sorted by Item, Produto and
    /// Referencia. If there are no rows, it returns an empty list.
    /// </summary>
    public async Task<IReadOnlyList<ProdutoReferencia>> ListarTodosAsync(CancellationToken cancellationToken = default)
    {
        var produtos = new List<ProdutoReferencia>();

        await using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);

        await using var command = connection.CreateCommand();
        // The same command object runs both queries, so this 120-second timeout applies to the
        // existence check and to the row read.
        command.CommandTimeout = 120;

        command.CommandText =
            """
            SELECT CASE WHEN OBJECT_ID('dbo.VW_OFF_PRODUTOS_OPORTUNIDADES', 'V') IS NULL THEN 0 ELSE 1 END;
            """;

        // The CASE always yields 0 or 1, so the scalar is never null. The flag is true only when
        // the view exists.
        var incluirOutlet = Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken)) == 1;

        // When the view is missing, the query returns a constant false for Outlet and a constant
        // true for UltimaColecao, so columns 15 and 16 keep the same positions and types in both
        // cases.
        command.CommandText =
            $"""
            SELECT Item,
                   Produto,
                   Referencia,
                   Colecao,
                   Obsoleto,
                   Banho,
                   Tamanho,
                   Acabamento,
                   CodTer,
                   Preco,
                   CodBanho,
                   Agrupador,
                   Peso,
                   Marca,
                   Promocao,
                   {(incluirOutlet ? "Outlet, UltimaColecao" : "CAST(0 AS bit) AS Outlet, CAST(1 AS bit) AS UltimaColecao")}
              FROM dbo.{(incluirOutlet ? "VW_OFF_PRODUTOS_OPORTUNIDADES" : "VW_OFF_PRODUTOS")}
             ORDER BY Item,
                      Produto,
                      Referencia;
            """;

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);

        while (await reader.ReadAsync(cancellationToken))
        {
            // Values are read by ordinal, so this order must match the SELECT list. Columns 0 to 3
            // have no null check and throw on a database null. A null Promocao becomes false,
            // while a null Obsoleto stays null.
            produtos.Add(new ProdutoReferencia
            {
                Item = reader.GetString(0).Trim(),
                Produto = reader.GetString(1).Trim(),
                Referencia = reader.GetString(2).Trim(),
                Colecao = reader.GetString(3).Trim(),
                Obsoleto = reader.IsDBNull(4) ? null : reader.GetBoolean(4),
                Banho = LerTexto(reader, 5),
                Tamanho = LerTexto(reader, 6),
                Acabamento = LerTexto(reader, 7),
                CodTer = LerTexto(reader, 8),
                Preco = LerDecimal(reader, 9),
                CodBanho = LerTexto(reader, 10),
                Agrupador = LerTexto(reader, 11),
                Peso = LerDecimal(reader, 12),
                Marca = LerTexto(reader, 13),
                Promocao = !reader.IsDBNull(14) && reader.GetBoolean(14),
                Outlet = reader.GetBoolean(15),
                UltimaColecao = reader.GetBoolean(16)
            });
        }

        return produtos;
    }

    /// <summary>
    /// Returns null for a database null and the trimmed string otherwise.
    /// </summary>
    private static string? LerTexto(SqlDataReader reader, int indice)
    {
        return reader.IsDBNull(indice) ? null : reader.GetString(indice).Trim();
    }

    private static decimal? LerDecimal(SqlDataReader reader, int indice)
    {
        return reader.IsDBNull(indice) ? null : reader.GetDecimal(indice);
    }
}
