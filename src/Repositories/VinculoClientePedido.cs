using Microsoft.Data.Sqlite;
using OFF.Models;

namespace OFF.Repositories;

/// <summary>
/// Keeps the client data copied into orders that have not left this machine (N, D) in step with
/// the local client they point to (Cliente_Id_Local), e.g. after a new client receives its web
/// code on transmission.
/// </summary>
public static class VinculoClientePedido
{
    /// <summary>
    /// Runs inside the caller's transaction; no filter means every untransmitted order, otherwise
    /// only those of the given client and/or order.
    /// </summary>
    public static async Task AtualizarNaoTransmitidosAsync(SqliteConnection connection, SqliteTransaction transaction, long? clienteIdLocal = null,
        long? idPedido = null, CancellationToken cancellationToken = default)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            UPDATE Pedidos
               SET Codigo_Cliente = C.CodCli_Web,
                   Razao_Social_Cliente = COALESCE(C.Razao_Social, Pedidos.Razao_Social_Cliente),
                   Nome_Fantasia_Cliente = C.Nome_Fantasia,
                   Contato_Cliente = C.Contato,
                   Tipo_Pessoa_Cliente = COALESCE(C.Tipo_Pessoa, Pedidos.Tipo_Pessoa_Cliente),
                   Municipio_Codigo = C.Municipio,
                   Cidade_Cliente = COALESCE(M.Descricao, C.Municipio),
                   Estado_Cliente = C.Estado
              FROM Clientes C
              LEFT JOIN Municipios M ON M.Codigo = C.Municipio
             WHERE C.Id_Local = Pedidos.Cliente_Id_Local
               AND Pedidos.Status IN ('N', 'D')
               AND ($cliente IS NULL OR Pedidos.Cliente_Id_Local = $cliente)
               AND ($pedido IS NULL OR Pedidos.Id_Local = $pedido);
            """;
        command.Parameters.AddWithValue("$cliente", (object?)clienteIdLocal ?? DBNull.Value);
        command.Parameters.AddWithValue("$pedido", (object?)idPedido ?? DBNull.Value);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// The order may go to the web only when its client exists locally, is already on the web (not
    /// a new client awaiting transmission) and the order carries that client's web code.
    /// </summary>
    public static async Task ValidarTransmissaoAsync(SqliteConnection connection, Pedido pedido, CancellationToken cancellationToken = default)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT CodCli_Web, Situacao_Sincronizacao FROM Clientes WHERE Id_Local = $id;";
        command.Parameters.AddWithValue("$id", pedido.ClienteIdLocal);
        using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            throw new InvalidOperationException($"O cliente do pedido {pedido.NumeroLocal} não foi encontrado na base local.");
        var codigo = reader.GetString(0);
        if ((SituacaoSincronizacao)reader.GetInt32(1) == SituacaoSincronizacao.Novo)
            throw new InvalidOperationException($"O cliente {codigo} do pedido {pedido.NumeroLocal} ainda não foi transmitido. Transmita os clientes pendentes antes do pedido.");
        if (!string.Equals(codigo, pedido.CodigoCliente?.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"O cliente do pedido {pedido.NumeroLocal} não confere com o cadastro local ({codigo}).");
    }
}
