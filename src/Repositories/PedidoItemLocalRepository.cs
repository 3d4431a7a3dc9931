/*
 * Keeps the items of a local draft order, and each item's variation rows with their quantities, in
 * SQLite. The write methods each open their own connection and transaction. They check that the
 * order still has Status 'N' and change Pedido_Itens and Pedido_Item_Variacoes. Before committing
 * they call PedidoTotaisLocalHelper.RecalcularAsync and AtualizarAuditoriaPedidoAsync, so the
 * rows, the totals and the audit stamp all change together or not at all. ListarAsync only reads,
 * with no transaction and no status filter. RemoverObsoletosAsync also prices each removed
 * variation that had a quantity and logs it in Pedido_Itens_Removidos. Every date is written by
 * FormatarData and read back by LerData in one fixed text format.
 */
using System.Data;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using OFF.Data;
using OFF.Models;

namespace OFF.Repositories;

/// <summary>
/// Operações locais dos itens e quantidades de um pedido em rascunho.
/// </summary>
public sealed class PedidoItemLocalRepository
{
    /// <summary>
    /// Every public method that reaches the database creates a new connection from this factory, so
    /// no connection or transaction outlives a single call.
    /// </summary>
    private readonly SqliteConnectionFactory _connectionFactory;

    public PedidoItemLocalRepository(SqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Inclui o item no pedido com todas as suas variações, inclusive as de quantidade 0.
    /// </summary>
    public async Task<long> AdicionarAsync(
        PedidoItem item,
        string usuario,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before any connection is opened, so malformed input fails without
        // touching the database. ValidarItem also trims item.Item in place.
        ValidarItem(item);
        // The trimmed user name is the value later stored in Usuario_Ultima_Alteracao.
        usuario = ValidarUsuario(usuario);

        using SqliteConnection connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);

        using SqliteTransaction transaction = connection.BeginTransaction();

        // Runs inside the transaction and also acts as the draft check: it throws if the order is
        // missing or not in status 'N'. Existing orders 1, 2 and 3 give 4, and an order with no
        // items gives 1. Ordem is assigned to the item before the duplicate check, so the object
        // keeps this value even if that check then throws.
        item.Ordem = await ObterProximaOrdemAsync(
            connection,
            transaction,
            item.PedidoIdLocal,
            cancellationToken);

        // An item counts as a duplicate when the same Item code and trimmed Colecao already exist
        // in this order. The same code in a different collection is allowed.
        if (await ItemJaExisteAsync(
                connection,
                transaction,
                item.PedidoIdLocal,
                item.Item,
                item.Colecao,
                cancellationToken))
        {
            throw new InvalidOperationException(
                $"O item {item.Item} já foi incluído neste pedido.");
        }

        // One timestamp is shared by the item row, its variations and the order audit, so the
        // whole insertion carries the same moment.
        DateTime agora = DateTime.Now;
        // The family is the first two characters of the code, so "123456" gives "12". This slice
        // cannot fail because ValidarItem has already required exactly six digits.
        item.Familia = item.Item[..2];
        item.DataCriacaoLocal = agora;
        item.DataAlteracaoLocal = agora;

        using SqliteCommand inserirItem = connection.CreateCommand();
        inserirItem.Transaction = transaction;
        // last_insert_rowid() in the same command text returns the new row's key, which
        // ExecuteScalarAsync reads as the item id.
        inserirItem.CommandText =
            """
            INSERT INTO Pedido_Itens (
                Pedido_Id_Local,
                Ordem,
                Item,
                Familia,
                Colecao,
                Data_Criacao_Local,
                Data_Alteracao_Local
            )
            VALUES (
                $pedidoId,
                $ordem,
                $item,
                $familia,
                $colecao,
                $dataCriacao,
                $dataAlteracao
            );
            SELECT last_insert_rowid();
            """;
        inserirItem.Parameters.AddWithValue("$pedidoId", item.PedidoIdLocal);
        inserirItem.Parameters.AddWithValue("$ordem", item.Ordem);
        inserirItem.Parameters.AddWithValue("$item", item.Item);
        inserirItem.Parameters.AddWithValue("$familia", item.Familia);
        // The collection is trimmed here just as in ItemJaExisteAsync, so the duplicate check
        // compares values stored in the same form.
        inserirItem.Parameters.AddWithValue("$colecao", item.Colecao.Trim());
        inserirItem.Parameters.AddWithValue("$dataCriacao", FormatarData(agora));
        inserirItem.Parameters.AddWithValue("$dataAlteracao", FormatarData(agora));

        item.IdLocal = Convert.ToInt64(
            await inserirItem.ExecuteScalarAsync(cancellationToken));

        // InserirVariacoesAsync needs item.IdLocal, which was set just above. It writes every
        // variation, including those with quantity 0, and fills in each one's new id.
        await InserirVariacoesAsync(connection, transaction, item, agora, cancellationToken);
        // Totals are recalculated only after the item and all its variations exist inside this
        // transaction.
        await PedidoTotaisLocalHelper.RecalcularAsync(
            connection,
            transaction,
            item.PedidoIdLocal,
            cancellationToken);
        // This update matches only a draft order and throws otherwise. An exception here or in any
        // earlier step leaves the transaction uncommitted, so disposing it rolls back the item and
        // its variations.
        await AtualizarAuditoriaPedidoAsync(
            connection,
            transaction,
            item.PedidoIdLocal,
            usuario,
            agora,
            cancellationToken);

        await transaction.CommitAsync(cancellationToken);
        return item.IdLocal;
    }

    /// <summary>
    /// Returns the order's items sorted by Ordem, each with its variations, using two queries on
    /// one connection. A non-positive id returns an empty list without opening a connection.
    /// </summary>
    public async Task<IReadOnlyList<PedidoItem>> ListarAsync(
        long pedidoIdLocal,
        CancellationToken cancellationToken = default)
    {
        if (pedidoIdLocal <= 0)
        {
            return [];
        }

        using SqliteConnection connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);

        var itens = new List<PedidoItem>();

        // First pass: reads the item rows alone. The column positions match the reader calls
        // below.
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText =
                """
                SELECT Id_Local,
                       Pedido_Id_Local,
                       Ordem,
                       Item,
                       Familia,
                       Colecao,
                       Data_Criacao_Local,
                       Data_Alteracao_Local
                  FROM Pedido_Itens
                 WHERE Pedido_Id_Local = $pedidoId
                 ORDER BY Ordem;
                """;
            command.Parameters.AddWithValue("$pedidoId", pedidoIdLocal);

            using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // LerData throws InvalidDataException when a stored date is NULL or not in the
                // expected format, so one bad row makes the whole listing fail.
                itens.Add(new PedidoItem
                {
                    IdLocal = reader.GetInt64(0),
                    PedidoIdLocal = reader.GetInt64(1),
                    Ordem = reader.GetInt32(2),
                    Item = reader.GetString(3),
                    Familia = reader.GetString(4),
                    Colecao = reader.GetString(5),
                    DataCriacaoLocal = LerData(reader, 6),
                    DataAlteracaoLocal = LerData(reader, 7)
                });
            }
        }

        // With no items there is nothing to attach, so the variation query is skipped.
        if (itens.Count == 0)
        {
            return itens;
        }

        // Every item gets an empty list up front, so an item with no variation rows still ends
        // with a non-null, empty Variacoes.
        var variacoesPorItem = itens.ToDictionary(
            item => item.IdLocal,
            _ => new List<PedidoItemVariacao>());

        using (SqliteCommand command = connection.CreateCommand())
        {
            // All variations of the order come back in one query. Rows are appended in read order,
            // so each item's list follows CodBanho, Banho, Tamanho, Produto. SQLite sorts NULLs
            // first in ascending order, so rows with those columns empty come first. The column
            // order must match the indexes used by LerVariacao.
            command.CommandText =
                """
                SELECT v.Id_Local,
                       v.Pedido_Item_Id_Local,
                       v.Produto,
                       v.Referencia_Normal,
                       v.Referencia_Baixo_Teor,
                       v.Banho,
                       v.Tamanho,
                       v.Acabamento,
                       v.CodTer,
                       v.CodBanho,
                       v.Marca,
                       v.Promocao,
                       v.Peso,
                       v.Preco_Base_Normal,
                       v.Preco_Base_Baixo_Teor,
                       v.Quantidade,
                       v.Data_Alteracao_Local,
                       v.Outlet
                  FROM Pedido_Item_Variacoes v
                  JOIN Pedido_Itens i
                    ON i.Id_Local = v.Pedido_Item_Id_Local
                 WHERE i.Pedido_Id_Local = $pedidoId
                 ORDER BY i.Ordem,
                          v.CodBanho,
                          v.Banho,
                          v.Tamanho,
                          v.Produto;
                """;
            command.Parameters.AddWithValue("$pedidoId", pedidoIdLocal);

            using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var variacao = LerVariacao(reader);
                // A variation whose item was not read by the first query has no entry in the
                // dictionary and is skipped.
                if (variacoesPorItem.TryGetValue(variacao.PedidoItemIdLocal, out List<PedidoItemVariacao>? lista))
                {
                    lista.Add(variacao);
                }
            }
        }

        foreach (PedidoItem item in itens)
        {
            // The indexer cannot miss here because the dictionary was built from this same list of
            // items.
            item.Variacoes = variacoesPorItem[item.IdLocal];
        }

        return itens;
    }

    /// <summary>
    /// Saves quantities for a set of variations in one transaction. Entries with IdLocal 0 are
    /// first inserted as new rows under their item, then every entry's quantity is written by an
    /// update that checks the order and its draft status.
    /// </summary>
    public async Task SalvarQuantidadesAsync(
        long pedidoIdLocal,
        IReadOnlyCollection<PedidoItemVariacao> variacoes,
        string usuario,
        CancellationToken cancellationToken = default)
    {
        // The order id is checked before the empty-collection shortcut, so a non-positive id
        // throws even when there is nothing to save.
        if (pedidoIdLocal <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pedidoIdLocal), "O pedido informado é inválido.");
        }

        if (variacoes.Count == 0)
        {
            // An empty collection returns before the user is validated or a connection is opened.
            return;
        }

        usuario = ValidarUsuario(usuario);
        // This check still accepts IdLocal 0, which marks a variation that must first be inserted.
        ValidarVariacoesParaSalvar(variacoes);
        using SqliteConnection connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);

        using SqliteTransaction transaction = connection.BeginTransaction();
        DateTime agora = DateTime.Now;

        // New variations are grouped by their item id. Each group is passed to
        // InserirVariacoesAsync in a temporary PedidoItem that carries only that id, and the
        // insert writes the new ids back into these same objects. The insert does not itself check
        // that the item belongs to this order; the update below checks that for every variation.
        foreach (IGrouping<long, PedidoItemVariacao> novas in variacoes
            .Where(variacao => variacao.IdLocal == 0)
            .GroupBy(variacao => variacao.PedidoItemIdLocal))
        {
            await InserirVariacoesAsync(connection, transaction, new PedidoItem
            {
                IdLocal = novas.Key,
                Variacoes = [.. novas]
            }, agora, cancellationToken);
        }

        // Runs after the inserts because every variation must now have a positive id. It rejects
        // the same id appearing twice, which the earlier item-plus-product check cannot catch.
        ValidarQuantidades(variacoes);

        using var atualizar = connection.CreateCommand();
        atualizar.Transaction = transaction;
        // The EXISTS clause makes the update match only a variation whose item belongs to
        // $pedidoId while that order is still 'N'.
        atualizar.CommandText =
            """
            UPDATE Pedido_Item_Variacoes
               SET Quantidade = $quantidade,
                   Data_Alteracao_Local = $dataAlteracao
             WHERE Id_Local = $variacaoId
               AND EXISTS (
                   SELECT 1
                     FROM Pedido_Itens i
                     JOIN Pedidos p
                       ON p.Id_Local = i.Pedido_Id_Local
                    WHERE i.Id_Local =
                          Pedido_Item_Variacoes.Pedido_Item_Id_Local
                      AND i.Pedido_Id_Local = $pedidoId
                      AND p.Status = 'N'
               );
            """;
        // The parameters are created once with placeholder values. The loop overwrites $quantidade
        // and $variacaoId before each execution, while the date and order id stay fixed.
        atualizar.Parameters.AddWithValue("$quantidade", 0);
        atualizar.Parameters.AddWithValue("$dataAlteracao", FormatarData(agora));
        atualizar.Parameters.AddWithValue("$variacaoId", 0L);
        atualizar.Parameters.AddWithValue("$pedidoId", pedidoIdLocal);

        foreach (PedidoItemVariacao variacao in variacoes)
        {
            atualizar.Parameters["$quantidade"].Value = variacao.Quantidade;
            atualizar.Parameters["$variacaoId"].Value = variacao.IdLocal;

            // Exactly one row must change per variation. Zero rows means a foreign or missing
            // variation or a non-draft order, and the exception rolls back everything, including
            // the inserts above.
            if (await atualizar.ExecuteNonQueryAsync(cancellationToken) != 1)
            {
                throw new InvalidOperationException(
                    "Uma variação não foi encontrada ou o pedido não está mais em rascunho.");
            }

            // Keeps the in-memory object in step with the date just stored for that row.
            variacao.DataAlteracaoLocal = agora;
        }

        // Each distinct item touched gets the same change date. AtualizarDatasItensAsync throws if
        // any of those items is not part of this order.
        await AtualizarDatasItensAsync(
            connection,
            transaction,
            pedidoIdLocal,
            variacoes.Select(variacao => variacao.PedidoItemIdLocal).Distinct(),
            agora,
            cancellationToken);

        // Totals are recomputed only after every quantity has been written.
        await PedidoTotaisLocalHelper.RecalcularAsync(
            connection,
            transaction,
            pedidoIdLocal,
            cancellationToken);
        await AtualizarAuditoriaPedidoAsync(
            connection,
            transaction,
            pedidoIdLocal,
            usuario,
            agora,
            cancellationToken);

        // Nothing is visible to other connections until this commit.
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Deletes one item from a draft order. If either id is non-positive it throws, and
    /// nameof(itemIdLocal) is reported for both cases.
    /// </summary>
    public async Task ExcluirAsync(
        long pedidoIdLocal,
        long itemIdLocal,
        string usuario,
        CancellationToken cancellationToken = default)
    {
        if (pedidoIdLocal <= 0 || itemIdLocal <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(itemIdLocal),
                "O pedido ou o item informado é inválido.");
        }

        usuario = ValidarUsuario(usuario);
        using SqliteConnection connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);

        using SqliteTransaction transaction = connection.BeginTransaction();

        using var excluir = connection.CreateCommand();
        excluir.Transaction = transaction;
        // The row is deleted only when the item belongs to the given order and that order is 'N'.
        // This statement removes only the Pedido_Itens row.
        excluir.CommandText =
            """
            DELETE FROM Pedido_Itens
             WHERE Id_Local = $itemId
               AND Pedido_Id_Local = $pedidoId
               AND EXISTS (
                   SELECT 1
                     FROM Pedidos p
                    WHERE p.Id_Local = Pedido_Itens.Pedido_Id_Local
                      AND p.Status = 'N'
               );
            """;
        excluir.Parameters.AddWithValue("$itemId", itemIdLocal);
        excluir.Parameters.AddWithValue("$pedidoId", pedidoIdLocal);

        // Zero rows deleted means the item is missing, belongs to another order, or the order has
        // left draft. Throwing leaves the transaction uncommitted.
        if (await excluir.ExecuteNonQueryAsync(cancellationToken) != 1)
        {
            throw new InvalidOperationException(
                "O item não foi encontrado ou o pedido não está mais em rascunho.");
        }

        await PedidoTotaisLocalHelper.RecalcularAsync(
            connection,
            transaction,
            pedidoIdLocal,
            cancellationToken);
        // The audit stamp comes from its own DateTime.Now call because this method takes no shared
        // timestamp.
        await AtualizarAuditoriaPedidoAsync(
            connection,
            transaction,
            pedidoIdLocal,
            usuario,
            DateTime.Now,
            cancellationToken);

        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Zera em transação as quantidades do grupo selecionado na grade e exclui os itens que ficarem sem
    /// quantidade. Qualquer quantidade alterada após o carregamento impede a operação.
    /// </summary>
    public async Task ExcluirVariacoesAsync(
        long pedidoIdLocal,
        IReadOnlyDictionary<long, int> quantidadesEsperadas,
        string usuario,
        CancellationToken cancellationToken = default)
    {
        // Each key is a variation id and each value is the quantity the caller last saw. An empty
        // map, or any key or quantity that is zero or negative, rejects the whole request.
        if (pedidoIdLocal <= 0 || quantidadesEsperadas.Count == 0 ||
            quantidadesEsperadas.Any(x => x.Key <= 0 || x.Value <= 0))
        {
            throw new ArgumentException("Selecione um grupo com quantidades para excluir.");
        }

        usuario = ValidarUsuario(usuario);
        using SqliteConnection connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);
        using SqliteTransaction transaction = connection.BeginTransaction();

        using var comando = connection.CreateCommand();
        comando.Transaction = transaction;
        // This is an optimistic check: the row is zeroed only if its quantity still equals the
        // expected one. The order must be this one, in status 'N', with a NumPed_Web that is NULL
        // or blank after TRIM, and with no Data_Transmissao_Local.
        comando.CommandText =
            """
            UPDATE Pedido_Item_Variacoes SET Quantidade = 0, Data_Alteracao_Local = $agora
             WHERE Id_Local = $id AND Quantidade = $quantidade
               AND EXISTS (
                   SELECT 1 FROM Pedido_Itens i JOIN Pedidos p ON p.Id_Local = i.Pedido_Id_Local
                    WHERE i.Id_Local = Pedido_Item_Variacoes.Pedido_Item_Id_Local
                      AND p.Id_Local = $pedido AND p.Status = 'N'
                      AND NULLIF(TRIM(p.NumPed_Web), '') IS NULL
                      AND p.Data_Transmissao_Local IS NULL);
            """;
        comando.Parameters.AddWithValue("$pedido", pedidoIdLocal);
        // Reused by both statements of this command, but the audit below takes a separate
        // DateTime.Now.
        comando.Parameters.AddWithValue("$agora", FormatarData(DateTime.Now));
        // Typed parameters without values; the loop assigns both before each execution.
        comando.Parameters.Add("$id", SqliteType.Integer);
        comando.Parameters.Add("$quantidade", SqliteType.Integer);
        // Given {10: 3, 11: 2}, row 10 must still hold 3 and row 11 must hold 2. If row 11 now
        // holds 4, its update changes 0 rows and the exception discards the change to row 10 as
        // well.
        foreach ((long id, int quantidade) in quantidadesEsperadas)
        {
            comando.Parameters["$id"].Value = id;
            comando.Parameters["$quantidade"].Value = quantidade;
            if (await comando.ExecuteNonQueryAsync(cancellationToken) != 1)
            {
                throw new InvalidOperationException("O pedido ou suas quantidades mudaram. Reabra o resumo antes de excluir. Somente rascunhos podem ser alterados.");
            }
        }
        // The same command is reused. $ids becomes a JSON array of the keys, for example [10,11],
        // which json_each expands inside SQLite into one row per id.
        comando.Parameters.AddWithValue("$ids", System.Text.Json.JsonSerializer.Serialize(quantidadesEsperadas.Keys));
        // Two statements run in order. The first stamps every item that owns one of the zeroed
        // variations. The second deletes those items when no variation of theirs still has
        // Quantidade above 0. Items that keep some quantity remain, with the new date.
        comando.CommandText =
            """
            UPDATE Pedido_Itens SET Data_Alteracao_Local = $agora
             WHERE Pedido_Id_Local = $pedido
               AND Id_Local IN (SELECT Pedido_Item_Id_Local FROM Pedido_Item_Variacoes
                     WHERE Id_Local IN (SELECT value FROM json_each($ids)));
            DELETE FROM Pedido_Itens WHERE Pedido_Id_Local = $pedido
               AND Id_Local IN (SELECT Pedido_Item_Id_Local FROM Pedido_Item_Variacoes
                   WHERE Id_Local IN (SELECT value FROM json_each($ids)))
               AND NOT EXISTS (SELECT 1 FROM Pedido_Item_Variacoes v
                  WHERE v.Pedido_Item_Id_Local = Pedido_Itens.Id_Local AND v.Quantidade > 0);
            """;
        // The row count is not checked because deleting no item is valid when every affected item
        // still has other quantities.
        await comando.ExecuteNonQueryAsync(cancellationToken);
        await PedidoTotaisLocalHelper.RecalcularAsync(connection, transaction, pedidoIdLocal, cancellationToken);
        await AtualizarAuditoriaPedidoAsync(connection, transaction, pedidoIdLocal, usuario, DateTime.Now, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// One candidate row flattened with the order's Baixo_Teor, Tabela_Percentual and
    /// Desconto_Percentual, so CalcularRemocao can price it without further reads.
    /// </summary>
    private sealed record VariacaoObsoleta(
        long IdLocal,
        long PedidoItemIdLocal,
        string Item,
        string Colecao,
        string Produto,
        string Referencia,
        string? Banho,
        string? Tamanho,
        string? Acabamento,
        int Quantidade,
        decimal PrecoBaseNormal,
        decimal? PrecoBaseBaixoTeor,
        bool Promocao,
        bool BaixoTeor,
        int TabelaPercentual,
        int DescontoPercentual,
        bool Outlet);

    /// <summary>
    /// Remove as variações cujo produto está obsoleto e os itens que ficarem sem
    /// quantidade. As variações removidas que tinham quantidade são registradas
    /// no histórico de remoção.
    /// </summary>
    public async Task<ResultadoRemocaoObsoletos> RemoverObsoletosAsync(
        long pedidoIdLocal,
        ContextoAcesso contextoAcesso,
        CancellationToken cancellationToken = default)
    {
        // A non-positive id returns an empty result before contextoAcesso is checked, so a null
        // context does not throw in that case.
        if (pedidoIdLocal <= 0)
        {
            return new ResultadoRemocaoObsoletos(Array.Empty<ItemObsoletoRemovido>());
        }

        ArgumentNullException.ThrowIfNull(contextoAcesso);
        // When the authenticated user's flag is set, nothing is read or removed.
        if (contextoAcesso.Autenticado.IgnorarProdutosObsoletos)
        {
            return new ResultadoRemocaoObsoletos(Array.Empty<ItemObsoletoRemovido>());
        }

        using SqliteConnection connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);
        using SqliteTransaction transaction = connection.BeginTransaction();

        var candidatos = new List<VariacaoObsoleta>();
        using (var selecionar = connection.CreateCommand())
        {
            selecionar.Transaction = transaction;
            // Case by case, a non-outlet variation is a candidate when an obsolete product row
            // matches its Produto and Referencia. An outlet variation is a candidate when a
            // matching obsolete row exists whose Outlet is not 1, or when no obsolete outlet row
            // matches it. So an outlet variation stays only while an obsolete outlet row matches
            // it and no obsolete non-outlet row does. Only orders in status 'N' produce rows.
            selecionar.CommandText =
                """
                SELECT v.Id_Local,
                       i.Id_Local,
                       i.Item,
                       i.Colecao,
                       v.Produto,
                       v.Referencia_Normal,
                       v.Banho,
                       v.Tamanho,
                       v.Acabamento,
                       v.Quantidade,
                       v.Preco_Base_Normal,
                       v.Preco_Base_Baixo_Teor,
                       v.Promocao,
                       p.Baixo_Teor,
                       p.Tabela_Percentual,
                       p.Desconto_Percentual,
                       v.Outlet
                  FROM Pedido_Item_Variacoes v
                  JOIN Pedido_Itens i
                    ON i.Id_Local = v.Pedido_Item_Id_Local
                  JOIN Pedidos p
                    ON p.Id_Local = i.Pedido_Id_Local
                 WHERE i.Pedido_Id_Local = $pedidoId
                   AND p.Status = 'N'
                   AND (EXISTS (
                       SELECT 1
                         FROM Produtos produto
                        WHERE produto.Produto = v.Produto
                          AND produto.Referencia = v.Referencia_Normal
                          AND produto.Obsoleto = 1
                          AND NOT (v.Outlet = 1 AND produto.Outlet = 1)
                   ) OR (v.Outlet = 1 AND NOT EXISTS (
                       SELECT 1 FROM Produtos produto
                       WHERE produto.Produto = v.Produto AND produto.Referencia = v.Referencia_Normal
                         AND produto.Outlet = 1 AND produto.Obsoleto = 1
                   )))
                 ORDER BY i.Ordem, v.Produto;
                """;
            selecionar.Parameters.AddWithValue("$pedidoId", pedidoIdLocal);

            using SqliteDataReader reader = await selecionar.ExecuteReaderAsync(
                cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // Prices are read as REAL and converted to decimal. A NULL Baixo_Teor counts as
                // false, and only the value 1 marks promotion or outlet.
                candidatos.Add(new(
                    reader.GetInt64(0),
                    reader.GetInt64(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetString(5),
                    LerTexto(reader, 6),
                    LerTexto(reader, 7),
                    LerTexto(reader, 8),
                    reader.GetInt32(9),
                    Convert.ToDecimal(reader.GetDouble(10)),
                    reader.IsDBNull(11) ? null : Convert.ToDecimal(reader.GetDouble(11)),
                    reader.GetInt64(12) == 1,
                    !reader.IsDBNull(13) && reader.GetInt64(13) == 1,
                    reader.GetInt32(14),
                    reader.GetInt32(15),
                    reader.GetInt64(16) == 1));
            }
        }

        if (candidatos.Count == 0)
        {
            // The read-only transaction is committed and nothing is changed. A non-draft order
            // also ends here, because the query returns no rows for it.
            await transaction.CommitAsync(cancellationToken);
            return new ResultadoRemocaoObsoletos(Array.Empty<ItemObsoletoRemovido>());
        }

        // Only candidates with a positive quantity are priced and logged. Zero-quantity candidates
        // are deleted below without a history row.
        List<ItemObsoletoRemovido> removidos = candidatos
            .Where(candidato => candidato.Quantidade > 0)
            .Select(CalcularRemocao)
            .ToList();
        DateTime agora = DateTime.Now;

        // History rows are written before the deletes and all share one timestamp.
        foreach (ItemObsoletoRemovido removido in removidos)
        {
            await InserirHistoricoRemocaoAsync(
                connection,
                transaction,
                pedidoIdLocal,
                removido,
                contextoAcesso,
                agora,
                cancellationToken);
        }

        using (var removerVariacao = connection.CreateCommand())
        {
            removerVariacao.Transaction = transaction;
            removerVariacao.CommandText = "DELETE FROM Pedido_Item_Variacoes WHERE Id_Local = $id;";
            removerVariacao.Parameters.AddWithValue("$id", 0L);
            // Deletes every candidate, whether or not it had a quantity, one statement per row.
            foreach (VariacaoObsoleta candidato in candidatos)
            {
                removerVariacao.Parameters["$id"].Value = candidato.IdLocal;
                await removerVariacao.ExecuteNonQueryAsync(cancellationToken);
            }
        }

        using (var removerItem = connection.CreateCommand())
        {
            removerItem.Transaction = transaction;
            // This deletes any item of the order left with no positive quantity, not only the
            // items that held candidates. That includes items with no variations at all.
            removerItem.CommandText =
                """
                DELETE FROM Pedido_Itens
                 WHERE Pedido_Id_Local = $pedidoId
                   AND NOT EXISTS (
                       SELECT 1
                         FROM Pedido_Item_Variacoes v
                        WHERE v.Pedido_Item_Id_Local = Pedido_Itens.Id_Local
                          AND v.Quantidade > 0
                   );
                """;
            removerItem.Parameters.AddWithValue("$pedidoId", pedidoIdLocal);
            await removerItem.ExecuteNonQueryAsync(cancellationToken);
        }

        await PedidoTotaisLocalHelper.RecalcularAsync(
            connection,
            transaction,
            pedidoIdLocal,
            cancellationToken);
        // The audit records the operating user. It throws if the order is no longer in status 'N',
        // which discards the history rows and deletes above.
        await AtualizarAuditoriaPedidoAsync(
            connection,
            transaction,
            pedidoIdLocal,
            contextoAcesso.EmOperacao.Usuario,
            agora,
            cancellationToken);

        await transaction.CommitAsync(cancellationToken);
        return new ResultadoRemocaoObsoletos(removidos);
    }

    /// <summary>
    /// Each step is rounded to two places. For example, a normal price of 10.00, TabelaPercentual
    /// 5, no promotion and quantity 3 give a unit price of 10.50 and a gross of 31.50. With
    /// DescontoPercentual 10 the discount is 3.15. IPI is gross times
    /// PedidoCalculoService.PercentualIpiPadrao over 100. Outlet items get neither the table
    /// percentage nor the discount, and promotion items skip only the table percentage.
    /// </summary>
    private static ItemObsoletoRemovido CalcularRemocao(VariacaoObsoleta variacao)
    {
        // A low-content order uses the low-content base price, falling back to the normal price
        // when that is null.
        decimal tabela = variacao.BaixoTeor
            ? variacao.PrecoBaseBaixoTeor ?? variacao.PrecoBaseNormal
            : variacao.PrecoBaseNormal;

        int tabelaPercentual = variacao.Promocao || variacao.Outlet
            ? 0
            : variacao.TabelaPercentual;
        decimal precoUnitario = Arredondar(
            tabela * (1m + tabelaPercentual / 100m));
        decimal bruto = Arredondar(precoUnitario * variacao.Quantidade);
        decimal desconto = Arredondar(
            bruto * (variacao.Outlet ? 0 : variacao.DescontoPercentual) / 100m);
        decimal ipi = Arredondar(bruto * Services.PedidoCalculoService.PercentualIpiPadrao / 100m);

        // The total is gross minus discount plus IPI, built from the already rounded parts and
        // rounded again.
        return new ItemObsoletoRemovido(
            variacao.PedidoItemIdLocal,
            variacao.Item,
            variacao.Colecao,
            variacao.Produto,
            variacao.Referencia,
            variacao.Banho,
            variacao.Tamanho,
            variacao.Acabamento,
            variacao.Quantidade,
            precoUnitario,
            bruto,
            desconto,
            ipi,
            Arredondar(bruto - desconto + ipi));
    }

    /// <summary>
    /// Writes one history row for a removed variation, with Motivo 'OBSOLETO' and both the
    /// operating and the authenticated user. It must run on the caller's transaction so it rolls
    /// back together with the deletes.
    /// </summary>
    private static async Task InserirHistoricoRemocaoAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long pedidoIdLocal,
        ItemObsoletoRemovido removido,
        ContextoAcesso contextoAcesso,
        DateTime agora,
        CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            INSERT INTO Pedido_Itens_Removidos (
                Pedido_Id_Local,
                Pedido_Item_Id_Local,
                Item,
                Colecao,
                Produto,
                Referencia,
                Banho,
                Tamanho,
                Acabamento,
                Quantidade,
                Preco_Unitario,
                Valor_Bruto,
                Valor_Desconto,
                Valor_Ipi,
                Valor_Total_Com_Ipi,
                Usuario_Operacao,
                Usuario_Autenticado,
                Data_Remocao,
                Motivo
            ) VALUES (
                $pedidoId, $itemId, $item, $colecao, $produto,
                $referencia, $banho, $tamanho, $acabamento, $quantidade,
                $preco, $bruto, $desconto, $ipi, $total,
                $usuarioOperacao, $usuarioAutenticado, $data, 'OBSOLETO'
            );
            """;
        command.Parameters.AddWithValue("$pedidoId", pedidoIdLocal);
        command.Parameters.AddWithValue("$itemId", removido.PedidoItemIdLocal);
        command.Parameters.AddWithValue("$item", removido.Item);
        // DefinirTexto stores a blank value as NULL and otherwise the trimmed text.
        DefinirTexto(command.Parameters.Add("$colecao", SqliteType.Text), removido.Colecao);
        command.Parameters.AddWithValue("$produto", removido.Produto);
        command.Parameters.AddWithValue("$referencia", removido.Referencia);
        DefinirTexto(command.Parameters.Add("$banho", SqliteType.Text), removido.Banho);
        DefinirTexto(command.Parameters.Add("$tamanho", SqliteType.Text), removido.Tamanho);
        DefinirTexto(command.Parameters.Add("$acabamento", SqliteType.Text), removido.Acabamento);
        command.Parameters.AddWithValue("$quantidade", removido.Quantidade);
        command.Parameters.AddWithValue("$preco", removido.PrecoUnitario);
        command.Parameters.AddWithValue("$bruto", removido.ValorBruto);
        command.Parameters.AddWithValue("$desconto", removido.ValorDesconto);
        command.Parameters.AddWithValue("$ipi", removido.ValorIpi);
        command.Parameters.AddWithValue("$total", removido.ValorTotalComIpi);
        command.Parameters.AddWithValue("$usuarioOperacao", contextoAcesso.EmOperacao.Usuario);
        command.Parameters.AddWithValue("$usuarioAutenticado", contextoAcesso.Autenticado.Usuario);
        command.Parameters.AddWithValue("$data", FormatarData(agora));
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Midpoint values move away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35, where the
    /// default decimal.Round would give 2.34.
    /// </summary>
    private static decimal Arredondar(decimal valor) =>
        decimal.Round(valor, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Inserts every variation of the item through one reused command. It writes back each
    /// variation's new IdLocal, its PedidoItemIdLocal and its date, and the caller must already
    /// have set item.IdLocal. It does not check the order's status; its callers do that.
    /// </summary>
    private static async Task InserirVariacoesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        PedidoItem item,
        DateTime agora,
        CancellationToken cancellationToken)
    {
        using SqliteCommand inserir = connection.CreateCommand();
        inserir.Transaction = transaction;
        inserir.CommandText =
            """
            INSERT INTO Pedido_Item_Variacoes (
                Pedido_Item_Id_Local,
                Produto,
                Referencia_Normal,
                Referencia_Baixo_Teor,
                Banho,
                Tamanho,
                Acabamento,
                CodTer,
                CodBanho,
                Marca,
                Promocao, Outlet,
                Peso,
                Preco_Base_Normal,
                Preco_Base_Baixo_Teor,
                Quantidade,
                Data_Alteracao_Local
            )
            VALUES (
                $itemId,
                $produto,
                $referenciaNormal,
                $referenciaBaixoTeor,
                $banho,
                $tamanho,
                $acabamento,
                $codTer,
                $codBanho,
                $marca,
                $promocao, $outlet,
                $peso,
                $precoNormal,
                $precoBaixoTeor,
                $quantidade,
                $dataAlteracao
            );
            SELECT last_insert_rowid();
            """;
        // Placeholder values only create the parameters. Every one except $itemId and
        // $dataAlteracao is overwritten for each variation before execution.
        inserir.Parameters.AddWithValue("$itemId", item.IdLocal);
        inserir.Parameters.AddWithValue("$produto", "");
        inserir.Parameters.AddWithValue("$referenciaNormal", "");
        inserir.Parameters.AddWithValue("$referenciaBaixoTeor", DBNull.Value);
        inserir.Parameters.AddWithValue("$banho", DBNull.Value);
        inserir.Parameters.AddWithValue("$tamanho", DBNull.Value);
        inserir.Parameters.AddWithValue("$acabamento", DBNull.Value);
        inserir.Parameters.AddWithValue("$codTer", "");
        inserir.Parameters.AddWithValue("$codBanho", DBNull.Value);
        inserir.Parameters.AddWithValue("$marca", DBNull.Value);
        inserir.Parameters.AddWithValue("$promocao", 0);
        inserir.Parameters.AddWithValue("$outlet", 0);
        inserir.Parameters.AddWithValue("$peso", DBNull.Value);
        inserir.Parameters.AddWithValue("$precoNormal", decimal.Zero);
        inserir.Parameters.AddWithValue("$precoBaixoTeor", DBNull.Value);
        inserir.Parameters.AddWithValue("$quantidade", 0);
        inserir.Parameters.AddWithValue("$dataAlteracao", FormatarData(agora));

        foreach (PedidoItemVariacao variacao in item.Variacoes)
        {
            // Produto, ReferenciaNormal and CodTer are stored trimmed. The optional text columns
            // go through DefinirTexto and become NULL when blank.
            inserir.Parameters["$produto"].Value = variacao.Produto.Trim();
            inserir.Parameters["$referenciaNormal"].Value = variacao.ReferenciaNormal.Trim();
            DefinirTexto(inserir.Parameters["$referenciaBaixoTeor"], variacao.ReferenciaBaixoTeor);
            DefinirTexto(inserir.Parameters["$banho"], variacao.Banho);
            DefinirTexto(inserir.Parameters["$tamanho"], variacao.Tamanho);
            DefinirTexto(inserir.Parameters["$acabamento"], variacao.Acabamento);
            inserir.Parameters["$codTer"].Value = variacao.CodTer.Trim();
            DefinirTexto(inserir.Parameters["$codBanho"], variacao.CodBanho);
            DefinirTexto(inserir.Parameters["$marca"], variacao.Marca);
            // Flags are stored as 1 or 0, matching the readers that treat only 1 as true.
            inserir.Parameters["$promocao"].Value = variacao.Promocao ? 1 : 0;
            inserir.Parameters["$outlet"].Value = variacao.Outlet ? 1 : 0;
            // A null weight or low-content price becomes a database NULL, which LerVariacao maps
            // back to null.
            inserir.Parameters["$peso"].Value = variacao.Peso ?? (object)DBNull.Value;
            inserir.Parameters["$precoNormal"].Value = variacao.PrecoBaseNormal;
            inserir.Parameters["$precoBaixoTeor"].Value = variacao.PrecoBaseBaixoTeor ?? (object)DBNull.Value;
            inserir.Parameters["$quantidade"].Value = variacao.Quantidade;

            // The scalar is the last_insert_rowid() selected after each insert.
            variacao.IdLocal = Convert.ToInt64(
                await inserir.ExecuteScalarAsync(cancellationToken));
            variacao.PedidoItemIdLocal = item.IdLocal;
            variacao.DataAlteracaoLocal = agora;
        }
    }

    /// <summary>
    /// Returns one more than the order's highest Ordem. The LEFT JOIN makes an order with no items
    /// give COALESCE(NULL, 0) + 1 = 1. The GROUP BY makes a missing or non-draft order return no
    /// row at all, instead of an aggregate row with 1, and that is caught below.
    /// </summary>
    private static async Task<int> ObterProximaOrdemAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long pedidoIdLocal,
        CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            SELECT COALESCE(MAX(i.Ordem), 0) + 1
              FROM Pedidos p
              LEFT JOIN Pedido_Itens i
                ON i.Pedido_Id_Local = p.Id_Local
             WHERE p.Id_Local = $pedidoId
               AND p.Status = 'N'
             GROUP BY p.Id_Local;
            """;
        command.Parameters.AddWithValue("$pedidoId", pedidoIdLocal);

        object? resultado = await command.ExecuteScalarAsync(cancellationToken);
        // No row reaches here as null, and that means the draft precondition failed.
        if (resultado is null || resultado == DBNull.Value)
        {
            throw new InvalidOperationException(
                "O pedido não foi encontrado ou não está mais em rascunho.");
        }

        return Convert.ToInt32(resultado, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// SELECT EXISTS always returns exactly one row holding 0 or 1, so the scalar is never null.
    /// </summary>
    private static async Task<bool> ItemJaExisteAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long pedidoIdLocal,
        string item,
        string colecao,
        CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            SELECT EXISTS (
                SELECT 1
                  FROM Pedido_Itens
                 WHERE Pedido_Id_Local = $pedidoId
                   AND Item = $item
                   AND Colecao = $colecao
            );
            """;
        command.Parameters.AddWithValue("$pedidoId", pedidoIdLocal);
        command.Parameters.AddWithValue("$item", item);
        // Trimmed to match the form AdicionarAsync stores.
        command.Parameters.AddWithValue("$colecao", colecao.Trim());

        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken)) == 1;
    }

    /// <summary>
    /// Sets one change date on each listed item. Each id must match exactly one item of this order,
    /// or the method throws and the caller's transaction is not committed.
    /// </summary>
    private static async Task AtualizarDatasItensAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long pedidoIdLocal,
        IEnumerable<long> itensId,
        DateTime agora,
        CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            UPDATE Pedido_Itens
               SET Data_Alteracao_Local = $dataAlteracao
             WHERE Id_Local = $itemId
               AND Pedido_Id_Local = $pedidoId;
            """;
        command.Parameters.AddWithValue("$dataAlteracao", FormatarData(agora));
        command.Parameters.AddWithValue("$itemId", 0L);
        command.Parameters.AddWithValue("$pedidoId", pedidoIdLocal);

        foreach (long itemId in itensId)
        {
            command.Parameters["$itemId"].Value = itemId;
            if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
            {
                throw new InvalidOperationException("Um item do pedido não foi encontrado.");
            }
        }
    }

    /// <summary>
    /// Stamps the order's change date and user. It doubles as the final draft check: if it updates
    /// no row, the caller's transaction is discarded.
    /// </summary>
    private static async Task AtualizarAuditoriaPedidoAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long pedidoIdLocal,
        string usuario,
        DateTime agora,
        CancellationToken cancellationToken)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            UPDATE Pedidos
               SET Data_Alteracao_Local = $dataAlteracao,
                   Usuario_Ultima_Alteracao = $usuario
             WHERE Id_Local = $pedidoId
               AND Status = 'N';
            """;
        command.Parameters.AddWithValue("$dataAlteracao", FormatarData(agora));
        command.Parameters.AddWithValue("$usuario", usuario);
        command.Parameters.AddWithValue("$pedidoId", pedidoIdLocal);

        if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
        {
            throw new InvalidOperationException(
                "O pedido não foi encontrado ou não está mais em rascunho.");
        }
    }

    /// <summary>
    /// Column indexes follow the variation query in ListarAsync, with Outlet last at index 17.
    /// </summary>
    private static PedidoItemVariacao LerVariacao(SqliteDataReader reader)
    {
        return new PedidoItemVariacao
        {
            IdLocal = reader.GetInt64(0),
            PedidoItemIdLocal = reader.GetInt64(1),
            Produto = reader.GetString(2),
            ReferenciaNormal = reader.GetString(3),
            ReferenciaBaixoTeor = LerTexto(reader, 4),
            Banho = LerTexto(reader, 5),
            Tamanho = LerTexto(reader, 6),
            Acabamento = LerTexto(reader, 7),
            CodTer = reader.GetString(8),
            CodBanho = LerTexto(reader, 9),
            Marca = LerTexto(reader, 10),
            Promocao = reader.GetInt64(11) == 1,
            Peso = reader.IsDBNull(12) ? null : Convert.ToDecimal(reader.GetDouble(12)),
            PrecoBaseNormal = Convert.ToDecimal(reader.GetDouble(13)),
            PrecoBaseBaixoTeor = reader.IsDBNull(14)
                ? null
                : Convert.ToDecimal(reader.GetDouble(14)),
            Quantidade = reader.GetInt32(15),
            DataAlteracaoLocal = LerData(reader, 16),
            Outlet = reader.GetInt64(17) == 1
        };
    }

    /// <summary>
    /// Rejects an item before insertion and trims Item in place. " 123456 " passes as "123456",
    /// while "12345a" or a five-digit code fails.
    /// </summary>
    private static void ValidarItem(PedidoItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        if (item.PedidoIdLocal <= 0)
        {
            throw new InvalidOperationException(
                "Salve o cabeçalho do pedido antes de incluir itens.");
        }

        item.Item = item.Item.Trim();
        // char.IsAsciiDigit accepts only '0' to '9', so digits from other scripts are rejected.
        if (item.Item.Length != 6 || item.Item.Any(c => !char.IsAsciiDigit(c)))
        {
            throw new InvalidDataException(
                "O item deve possuir exatamente seis números.");
        }

        if (string.IsNullOrWhiteSpace(item.Colecao))
        {
            throw new InvalidDataException("A coleção do item não foi informada.");
        }

        if (item.Variacoes.Count == 0)
        {
            throw new InvalidDataException(
                $"Nenhuma variação disponível foi encontrada para o item {item.Item}.");
        }

        // Products must be unique within the item after trimming and ignoring case, so "ab1" and "
        // AB1" count as a duplicate.
        var produtos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (PedidoItemVariacao variacao in item.Variacoes)
        {
            if (string.IsNullOrWhiteSpace(variacao.Produto) ||
                !produtos.Add(variacao.Produto.Trim()))
            {
                throw new InvalidDataException(
                    $"O item {item.Item} possui uma variação inválida ou duplicada.");
            }

            if (string.IsNullOrWhiteSpace(variacao.ReferenciaNormal))
            {
                throw new InvalidDataException(
                    $"A variação {variacao.Produto} não possui referência normal.");
            }

            if (string.IsNullOrWhiteSpace(variacao.CodTer))
            {
                throw new InvalidDataException(
                    $"A variação {variacao.Produto} não possui CodTer.");
            }

            // Zero is allowed for both price and quantity; only negative values fail.
            if (variacao.PrecoBaseNormal < decimal.Zero || variacao.Quantidade < 0)
            {
                throw new InvalidDataException(
                    $"A variação {variacao.Produto} possui preço ou quantidade inválida.");
            }

            // A low-content reference and a low-content price must be present together or absent
            // together. A reference with a null price fails, and so does a negative low-content
            // price.
            if (string.IsNullOrWhiteSpace(variacao.ReferenciaBaixoTeor) !=
                    (variacao.PrecoBaseBaixoTeor is null) ||
                variacao.PrecoBaseBaixoTeor < decimal.Zero)
            {
                throw new InvalidDataException(
                    $"Os dados de baixo teor da variação {variacao.Produto} estão incompletos.");
            }
        }
    }

    private static void ValidarVariacoesParaSalvar(
        IReadOnlyCollection<PedidoItemVariacao> variacoes)
    {
        var chaves = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (PedidoItemVariacao variacao in variacoes)
        {
            string produto = variacao.Produto.Trim();
            string chave = $"{variacao.PedidoItemIdLocal}\u001F{produto}";
            if (variacao.IdLocal < 0 ||
                variacao.PedidoItemIdLocal <= 0 ||
                variacao.Quantidade < 0 ||
                produto.Length == 0 ||
                !chaves.Add(chave))
            {
                throw new InvalidDataException("Existem variações repetidas ou com quantidades inválidas.");
            }
        }
    }

    /// <summary>
    /// Called after the new variations are inserted, so every id must now be positive and may
    /// appear only once in the batch.
    /// </summary>
    private static void ValidarQuantidades(
        IReadOnlyCollection<PedidoItemVariacao> variacoes)
    {
        var ids = new HashSet<long>();
        foreach (PedidoItemVariacao variacao in variacoes)
        {
            if (variacao.IdLocal <= 0 ||
                variacao.PedidoItemIdLocal <= 0 ||
                variacao.Quantidade < 0 ||
                !ids.Add(variacao.IdLocal))
            {
                throw new InvalidDataException(
                    "Existem variações repetidas ou com quantidades inválidas.");
            }
        }
    }

    private static string ValidarUsuario(string usuario)
    {
        if (string.IsNullOrWhiteSpace(usuario))
        {
            throw new InvalidDataException(
                "O usuário da alteração não foi informado.");
        }

        // The value returned is trimmed, and callers use this returned value.
        return usuario.Trim();
    }

    private static void DefinirTexto(SqliteParameter parametro, string? valor)
    {
        // Null, empty and whitespace-only values all become NULL, so an optional column never
        // holds a blank string.
        parametro.Value = string.IsNullOrWhiteSpace(valor)
            ? DBNull.Value
            : valor.Trim();
    }

    private static string? LerTexto(SqliteDataReader reader, int indice)
    {
        return reader.IsDBNull(indice) ? null : reader.GetString(indice);
    }

    /// <summary>
    /// A NULL, or text that differs in any way from the format, for example a value without the
    /// millisecond part, throws instead of returning a default date.
    /// </summary>
    private static DateTime LerData(SqliteDataReader reader, int indice)
    {
        if (reader.IsDBNull(indice) ||
            !DateTime.TryParseExact(
                reader.GetString(indice),
                "yyyy-MM-dd HH:mm:ss.fff",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateTime data))
        {
            throw new InvalidDataException(
                "Uma data local do item do pedido é inválida.");
        }

        return data;
    }

    private static string FormatarData(DateTime data)
    {
        // Invariant culture keeps the separators fixed whatever the machine's settings. This
        // fixed-width format also sorts as text in time order. The value is local time with no
        // offset.
        return data.ToString(
            "yyyy-MM-dd HH:mm:ss.fff",
            CultureInfo.InvariantCulture);
    }
}
