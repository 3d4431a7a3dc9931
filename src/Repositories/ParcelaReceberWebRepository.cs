/*
 * Loads every receivable installment from the VW_OFF_PARC_REC_VENC view into memory, ordered by
 * client, due date, document and installment. The single public method opens a connection from the
 * factory, runs one query and maps each row by column position. Text is trimmed, and nullable
 * columns go through two helpers that turn database NULL into C# null.
 */
using Microsoft.Data.SqlClient;
using OFF.Data;
using OFF.Models;

namespace OFF.Repositories;

public sealed class ParcelaReceberWebRepository
{
    private readonly SqlConnectionFactory _connectionFactory;

    public ParcelaReceberWebRepository(SqlConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async Task<IReadOnlyList<ParcelaReceber>> ListarTodosAsync(
        CancellationToken cancellationToken = default)
    {
        var parcelas = new List<ParcelaReceber>();

        await using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);

        await using var command = connection.CreateCommand();
        // Timeout is in seconds, so this allows two minutes for the view instead of the 30-second
        // default.
        command.CommandTimeout = 120;
        // The money columns are cast to decimal(18,2) so that GetDecimal reads them as decimal,
        // rounded to two places.
        command.CommandText = """
                              SELECT Cliente,
                                     Cliente_Origem,
                                     Origem_Base,
                                     Razao,
                                     Repres,
                                     Banco,
                                     Documento,
                                     Parcela,
                                     Vencimento,
                                     Situacao,
                                     CAST(Valor_Parcela AS decimal(18, 2)),
                                     CAST(Valor_Pago AS decimal(18, 2)),
                                     CAST(Valor_Em_Aberto AS decimal(18, 2)),
                                     Data_Atualizacao
                              FROM dbo.VW_OFF_PARC_REC_VENC
                              ORDER BY Cliente, Vencimento, Documento, Parcela;
                              """;

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);

        while (await reader.ReadAsync(cancellationToken))
        {
            // Columns are read by ordinal, so these indexes must follow the SELECT order. Direct
            // GetString, GetDateTime or GetDecimal calls on 0, 3, 4, 6–9 and 12 throw on NULL,
            // while 1, 2, 5, 10, 11 and 13 map NULL to null.
            parcelas.Add(new ParcelaReceber
            {
                Cliente = reader.GetString(0).Trim(),
                ClienteOrigem = LerTexto(reader, 1),
                OrigemBase = LerTexto(reader, 2),
                Razao = reader.GetString(3).Trim(),
                Repres = reader.GetString(4).Trim(),
                Banco = LerTexto(reader, 5),
                Documento = reader.GetString(6).Trim(),
                Parcela = reader.GetString(7).Trim(),
                Vencimento = reader.GetDateTime(8),
                Situacao = reader.GetString(9).Trim(),
                ValorParcela = LerDecimal(reader, 10),
                ValorPago = LerDecimal(reader, 11),
                ValorEmAberto = reader.GetDecimal(12),
                DataAtualizacao = reader.IsDBNull(13) ? null : reader.GetDateTime(13)
            });
        }

        return parcelas;
    }

    /// <summary>
    /// A NULL column gives null, and any other value is trimmed: "  ABC " becomes "ABC", and
    /// whitespace-only text becomes an empty string rather than null.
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
