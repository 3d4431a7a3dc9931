/*
 * Finalizes a draft order inside one SQLite transaction, and splits its lines across several
 * orders when one order would exceed the row limits of the ItemPed or ListaPV tables.
 * FinalizarAsync checks access and input, turns the items into line groups (MontarGrupos) and
 * packs those groups in order into blocks (Dividir). It then marks the original header as
 * finalized, clears its child rows and clones the header once for each extra block. Each block is
 * written to its own order through the Inserir helpers, totals are recalculated, and an alert row
 * is added per order when there are overdue installments with a chosen handling. Nothing is
 * committed unless every step succeeds, because disposing the uncommitted transaction rolls it
 * back.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using OFF.Configuration;
using OFF.Data;
using OFF.Models;
using OFF.Repositories;

namespace OFF.Services;

public sealed class PedidoFinalizacaoService
{
    /// <summary>
    /// Creates the connection that FinalizarAsync opens and wraps in the single transaction used by
    /// every write.
    /// </summary>
    private readonly SqliteConnectionFactory connectionFactory;
    /// <summary>
    /// Splits each PedidoItem into commercial lines; MontarGrupos keeps only lines and variations
    /// with a positive quantity.
    /// </summary>
    private readonly PedidoLinhaComercialService linhaService;
    /// <summary>
    /// Prices each line when a block is written; its result fills the monetary columns of the
    /// ItemPed row.
    /// </summary>
    private readonly PedidoCalculoService calculoService;
    /// <summary>
    /// Supplies a new identity (uids, host, local sequence and number) for each cloned header.
    /// </summary>
    private readonly InstalacaoConfigService instalacaoConfigService;

    /// <summary>
    /// Most ItemPed rows one generated order may hold, and Dividir starts a new order before a
    /// block would pass it. Each group yields exactly one ItemPed row, so this is also the most
    /// groups per block, which keeps the ItemPed codes from GerarCodigoAlfa within range.
    /// </summary>
    public const int LimiteItemPed = 300;
    /// <summary>
    /// Most ListaPV rows one generated order may hold. A group needs one row plus one per active
    /// variation; a single group above this aborts in MontarGrupos because no split could fit it.
    /// </summary>
    public const int LimiteListaPv = 900;

    public PedidoFinalizacaoService(
        SqliteConnectionFactory connectionFactory,
        PedidoLinhaComercialService linhaService,
        PedidoCalculoService calculoService,
        InstalacaoConfigService instalacaoConfigService)
    {
        this.connectionFactory = connectionFactory;
        this.linhaService = linhaService;
        this.calculoService = calculoService;
        this.instalacaoConfigService = instalacaoConfigService;
    }

    /// <summary>
    /// Returns the finalization group key and the ids of every order written, with the original
    /// first. All rows share one timestamp and one group key, so the split orders can be tied back
    /// together.
    /// </summary>
    public async Task<ResultadoFinalizacaoPedido> FinalizarAsync(
        Pedido pedido,
        IReadOnlyList<PedidoItem> itens,
        bool baixoTeor,
        string? observacaoFinal,
        ResumoFinanceiroCliente? financeiro,
        TratativaFinanceiraPedido? tratativaFinanceira,
        ContextoAcesso contextoAcesso,
        CancellationToken cancellationToken = default)
    {
        if (!contextoAcesso.Autenticado.PodeGerenciarPedidos)
        {
            throw new UnauthorizedAccessException("Seu perfil não permite finalizar pedidos.");
        }

        ValidarEntrada(pedido, itens, financeiro, tratativaFinanceira, contextoAcesso);

        // Administrators skip the overdue-installment flow entirely: with both values cleared, no
        // snapshot is stored on the header and no alert rows are written.
        if (contextoAcesso.Autenticado.PerfilAdministrador)
        {
            financeiro = null;
            tratativaFinanceira = null;
        }

        // Sale type "05" never uses the low-content variant, whatever the caller asked; the
        // adjusted flag then drives references, prices and the header column.
        baixoTeor = pedido.TipoVendaCodigo != "05" && baixoTeor;
        var itensDefinidos = MontarGrupos(itens, baixoTeor);
        // Example: groups needing 500, 300 and 200 ListaPV rows give two blocks, [500, 300] and
        // [200], so two orders are written.
        var blocosDefinidos = Dividir(itensDefinidos);
        var agora = DateTime.Now;
        // 32 uppercase hex digits with no dashes; it is written to the original header and reaches
        // each clone through the header copy.
        var grupoFinalizacao = Guid.NewGuid().ToString("N").ToUpperInvariant();
        // The snapshot is stored on the header only when there are overdue installments; otherwise
        // the column becomes NULL.
        var snapshot = financeiro?.PossuiVencidas == true ? financeiro.CriarSnapshot() : null;

        using var connection = this.connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();

        // Must run before cloning, because the clones copy Observacao, Baixo_Teor,
        // Grupo_Finalizacao and the financial columns from this updated row. It also throws when
        // the order is no longer a draft, which aborts everything.
        await FinalizarCabecalhoOriginalAsync(
                connection, transaction, pedido.IdLocal, baixoTeor, observacaoFinal,
                grupoFinalizacao, tratativaFinanceira, snapshot, contextoAcesso, agora, cancellationToken);

        // The original's old rows are dropped here and rebuilt from the in-memory items, so
        // afterwards it holds only the first block.
        await ExcluirItensEProjecoesAsync(connection, transaction, pedido.IdLocal, cancellationToken);

        // Index i of this list is the order that receives block i; index 0 is the original, and
        // one clone is added per extra block.
        var pedidosGerados = new List<long> { pedido.IdLocal };
        for (var indice = 1; indice < blocosDefinidos.Count; indice++)
        {
            var identidade = this.instalacaoConfigService.GerarIdentidade(contextoAcesso.Autenticado.CodRepr, agora);
            var pedidoClone = await ClonarCabecalhoAsync(
                    connection, transaction, pedido.IdLocal, identidade, agora, cancellationToken);
            pedidosGerados.Add(pedidoClone);
        }

        for (var indice = 0; indice < blocosDefinidos.Count; indice++)
        {
            var pedidoId = pedidosGerados[indice];
            await GravarBlocoAsync(
                    connection, transaction, pedidoId, blocosDefinidos[indice],
                    pedido.TabelaPercentual, pedido.DescontoPercentual, baixoTeor,
                    PedidoCalculoService.ObterPercentualIpi(pedido.TipoVendaCodigo), agora, cancellationToken);
            // Clones start with zero totals and the original's rows were replaced, so the totals
            // are rebuilt from the rows just written.
            await PedidoTotaisLocalHelper.RecalcularAsync(connection, transaction, pedidoId, cancellationToken);

            // One alert row is written per generated order, so each split order carries its own
            // record.
            if (financeiro?.PossuiVencidas == true && tratativaFinanceira.HasValue)
            {
                await RegistrarAlertaFinanceiroAsync(
                        connection, transaction, pedidoId, financeiro, tratativaFinanceira.Value,
                        contextoAcesso, agora, cancellationToken);
            }
        }

        // Only here do the header update, deletions and inserts become visible; any exception
        // earlier leaves the transaction uncommitted.
        await transaction.CommitAsync(cancellationToken);
        return new ResultadoFinalizacaoPedido(grupoFinalizacao, pedidosGerados);
    }

    /// <summary>
    /// Builds one GrupoPedido per commercial line with a positive total quantity, walking items by
    /// Ordem so the ItemPed codes follow that order. Throws when a single group needs more ListaPV
    /// rows than one order allows, or when no group remains.
    /// </summary>
    private List<GrupoPedido> MontarGrupos(IReadOnlyList<PedidoItem> itens, bool baixoTeor)
    {
        var grupos = new List<GrupoPedido>();

        foreach (var item in itens.OrderBy(static i => i.Ordem))
        {
            var linhasAgrupadas = this.linhaService.Agrupar(item)
                .Where(static l => l.QuantidadeTotal > 0);

            foreach (var linha in linhasAgrupadas)
            {
                // Variations with zero quantity get neither a variation row nor a ListaPV row.
                var variacoesAtivas = linha.Variacoes.Where(static v => v.Quantidade > 0).ToList();
                var referencia = linha.ObterReferencia(baixoTeor);
                var precoBase = linha.ObterPrecoBase(baixoTeor);
                var grupo = new GrupoPedido(item, linha, variacoesAtivas);

                if (grupo.QuantidadeListaPv > LimiteListaPv)
                {
                    throw new InvalidOperationException(
                        $"A referência {linha.ReferenciaNormal} gera {grupo.QuantidadeListaPv:N0} linhas na ListaPV e " +
                        $"ultrapassa sozinha o limite de {LimiteListaPv:N0}.");
                }

                grupos.Add(grupo);
            }
        }

        // Items whose lines all have zero quantity contribute nothing, so a non-empty input list
        // can still end here.
        if (grupos.Count == 0)
        {
            throw new InvalidOperationException("Inclua pelo menos um item com quantidade antes de finalizar.");
        }

        return grupos;
    }

    /// <summary>
    /// Packs groups in input order: a group joins the current block unless adding it would pass
    /// either limit, and in that case the block is closed and a new one started. Groups are never
    /// reordered or split. Example: groups needing 400, 400 and 150 rows give [400, 400] and [150],
    /// since 950 would exceed 900.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<GrupoPedido>> Dividir(IReadOnlyList<GrupoPedido> grupos)
    {
        var blocosDefinidos = new List<IReadOnlyList<GrupoPedido>>();
        var atual = new List<GrupoPedido>();
        var itensItemPed = 0;
        var linhasListaPv = 0;

        foreach (var grupo in grupos)
        {
            var excedeItem = itensItemPed + 1 > LimiteItemPed;
            var excedeLista = linhasListaPv + grupo.QuantidadeListaPv > LimiteListaPv;

            // The count check keeps an empty block from being closed; since MontarGrupos caps each
            // group at the limit, a lone group in a fresh block always fits.
            if (atual.Count > 0 && (excedeItem || excedeLista))
            {
                blocosDefinidos.Add(atual);
                atual = [];
                itensItemPed = 0;
                linhasListaPv = 0;
            }

            atual.Add(grupo);
            itensItemPed++;
            linhasListaPv += grupo.QuantidadeListaPv;
        }

        // Adds the last open block; MontarGrupos never returns an empty list, so at least one
        // block comes back.
        if (atual.Count > 0)
        {
            blocosDefinidos.Add(atual);
        }

        return blocosDefinidos;
    }

    /// <summary>
    /// Moves the original header from status N to D and stores the finalization data. The status
    /// test in the WHERE clause makes the update a guard: a row already finalized, or a missing
    /// one, updates zero rows and the method throws.
    /// </summary>
    private static async Task FinalizarCabecalhoOriginalAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long pedidoId,
        bool baixoTeor,
        string? observacao,
        string grupoFinalizacao,
        TratativaFinanceiraPedido? tratativa,
        string? snapshot,
        ContextoAcesso contextoAcesso,
        DateTime agora,
        CancellationToken cancellationToken)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            UPDATE Pedidos
               SET Baixo_Teor = $baixoTeor,
                   Observacao = $observacao,
                   Grupo_Finalizacao = $grupo,
                   Financeiro_Tratativa = $tratativa,
                   Financeiro_Snapshot = $snapshot,
                   Status = 'D',
                   Data_Finalizacao_Local = $agora,
                   Data_Alteracao_Local = $agora,
                   Usuario_Ultima_Alteracao = $usuario
             WHERE Id_Local = $pedidoId
               AND Status = 'N';
            """;
        command.Parameters.AddWithValue("$pedidoId", pedidoId);
        command.Parameters.AddWithValue("$baixoTeor", baixoTeor ? 1 : 0);
        AdicionarTexto(command, "$observacao", observacao);
        command.Parameters.AddWithValue("$grupo", grupoFinalizacao);
        AdicionarTexto(command, "$tratativa", tratativa?.ObterCodigo());
        AdicionarTexto(command, "$snapshot", snapshot);
        command.Parameters.AddWithValue("$agora", FormatarData(agora));
        // The last-change user is the operating user; alert rows record the operating and the
        // authenticated user separately.
        command.Parameters.AddWithValue("$usuario", contextoAcesso.EmOperacao.Usuario);

        if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
        {
            throw new InvalidOperationException("O pedido não foi encontrado ou não está mais em rascunho.");
        }
    }

    /// <summary>
    /// Removes the original order's ItemPed, ListaPV and item rows in one batch, so
    /// GravarBlocoAsync can rebuild them for the first block.
    /// </summary>
    private static async Task ExcluirItensEProjecoesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long pedidoId,
        CancellationToken cancellationToken)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            DELETE FROM Pedido_ItemPed WHERE Pedido_Id_Local = $pedidoId;
            DELETE FROM Pedido_ListaPV WHERE Pedido_Id_Local = $pedidoId;
            DELETE FROM Pedido_Itens WHERE Pedido_Id_Local = $pedidoId;
            """;
        command.Parameters.AddWithValue("$pedidoId", pedidoId);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Inserts a copy of the original header and returns its new Id_Local through
    /// last_insert_rowid. External numbers and the transmission date are NULL, the status is D, the
    /// monetary totals start at zero and the new identity comes from the parameters, while
    /// Pedido_Origem_Uid points at the original's Pedido_Uid.
    /// </summary>
    private static async Task<long> ClonarCabecalhoAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long pedidoOrigemId,
        PedidoIdentidade identidade,
        DateTime agora,
        CancellationToken cancellationToken)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO Pedidos (
                NumPed_Web, NumPed_Asix, NumLancto_Asix,
                Cliente_Id_Local, Codigo_Cliente, Razao_Social_Cliente,
                Nome_Fantasia_Cliente, Contato_Cliente, Tipo_Pessoa_Cliente,
                Municipio_Codigo, Cidade_Cliente, Estado_Cliente,
                Codigo_Representante, Usuario_Autenticado, Usuario_Operacao,
                Tipo_Venda_Codigo, Tipo_Venda_Descricao, Modelo_Pedido,
                Tabela_Codigo, Tabela_Percentual,
                Forma_Pagamento_Codigo, Forma_Pagamento_Descricao,
                CondPag_Codigo, CondPag_Descricao, Desconto_Percentual,
                Observacao, Baixo_Teor, Pedido_Especial, Brinde, Inclusao, Pedido_Copiado,
                Status, Data_Criacao_Local, Data_Alteracao_Local,
                Data_Finalizacao_Local, Data_Transmissao_Local,
                Usuario_Ultima_Alteracao,
                Valor_Bruto, Valor_Desconto, Valor_Ipi,
                Valor_Total_Sem_Ipi, Valor_Total_Com_Ipi,
                Grupo_Finalizacao, Financeiro_Tratativa, Financeiro_Snapshot,
                Comprador,
                Pedido_Uid, Instalacao_Uid, Host_Computador,
                Sequencia_Local, Numero_Local, Pedido_Origem_Uid
            )
            SELECT NULL, NULL, NULL,
                   Cliente_Id_Local, Codigo_Cliente, Razao_Social_Cliente,
                   Nome_Fantasia_Cliente, Contato_Cliente, Tipo_Pessoa_Cliente,
                   Municipio_Codigo, Cidade_Cliente, Estado_Cliente,
                   Codigo_Representante, Usuario_Autenticado, Usuario_Operacao,
                   Tipo_Venda_Codigo, Tipo_Venda_Descricao, Modelo_Pedido,
                   Tabela_Codigo, Tabela_Percentual,
                   Forma_Pagamento_Codigo, Forma_Pagamento_Descricao,
                   CondPag_Codigo, CondPag_Descricao, Desconto_Percentual,
                   Observacao, Baixo_Teor, Pedido_Especial, Brinde, Inclusao, Pedido_Copiado,
                   'D', $agora, $agora, $agora, NULL,
                   Usuario_Ultima_Alteracao,
                   0, 0, 0, 0, 0,
                   Grupo_Finalizacao, Financeiro_Tratativa, Financeiro_Snapshot,
                   Comprador,
                   $pedidoUid, $instalacaoUid, $host,
                   $sequenciaLocal, $numeroLocal, Pedido_Uid
              FROM Pedidos
             WHERE Id_Local = $pedidoOrigemId;
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$pedidoOrigemId", pedidoOrigemId);
        command.Parameters.AddWithValue("$agora", FormatarData(agora));
        command.Parameters.AddWithValue("$pedidoUid", identidade.PedidoUid.ToString("D"));
        command.Parameters.AddWithValue("$instalacaoUid", identidade.InstalacaoUid.ToString("D"));
        command.Parameters.AddWithValue("$host", identidade.HostComputador);
        command.Parameters.AddWithValue("$sequenciaLocal", identidade.SequenciaLocal);
        command.Parameters.AddWithValue("$numeroLocal", identidade.NumeroLocal);

        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken));
    }

    /// <summary>
    /// Writes one block's rows for one order: a Pedido_Itens row per distinct item and collection,
    /// its variations, one ItemPed row per group and the group's ListaPV rows. ItemPed codes follow
    /// each group's position in the block, so they restart at 01 in every order.
    /// </summary>
    private async Task GravarBlocoAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long pedidoId,
        IReadOnlyList<GrupoPedido> grupos,
        int percentualTabela,
        int percentualDesconto,
        bool baixoTeor,
        decimal percentualIpi,
        DateTime agora,
        CancellationToken cancellationToken)
    {
        // Several groups can come from the same PedidoItem; keying by item and collection,
        // ignoring case, makes them share one Pedido_Itens row, and ordemItem advances only when a
        // new row is inserted.
        var itensInseridos = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        var ordemItem = 0;
        // Kit code counter for variation rows; it runs across the whole block, not per group.
        // Example: a first group with two variations gets 01 and 02, and the next group's single
        // variation gets 03.
        var itemKitFisico = 0;

        for (var indice = 0; indice < grupos.Count; indice++)
        {
            var grupo = grupos[indice];
            var chaveItem = grupo.Item.Item + ":" + grupo.Item.Colecao;
            
            if (!itensInseridos.TryGetValue(chaveItem, out var itemId))
            {
                itemId = await InserirItemAsync(
                        connection, transaction, pedidoId, grupo.Item, ++ordemItem, agora, cancellationToken);
                itensInseridos.Add(chaveItem, itemId);
            }

            foreach (var variacao in grupo.Variacoes)
            {
                await InserirVariacaoAsync(connection, transaction, itemId, variacao, agora, cancellationToken);
            }

            var itemPed = GerarCodigoAlfa(indice + 1);
            var valores = this.calculoService.CalcularLinha(
                grupo.Linha, percentualTabela, percentualDesconto, baixoTeor, percentualIpi);
            var referencia = grupo.Linha.ObterReferencia(baixoTeor);

            // Outlet lines record a 0% discount on the ItemPed row; the line values come from
            // CalcularLinha in either case.
            await InserirItemPedAsync(
                    connection, transaction, pedidoId, itemPed, referencia, grupo.Linha.QuantidadeTotal, valores,
                    grupo.Linha.Outlet ? 0 : percentualDesconto, percentualIpi, grupo.Linha.Marca, cancellationToken);

            // Each group's first ListaPV row uses kit code 00 and carries the group reference with
            // the total quantity; the variation rows follow it.
            await InserirListaPvAsync(
                    connection, transaction, pedidoId, "00", itemPed, referencia,
                    grupo.Linha.QuantidadeTotal, grupo.Linha.Marca, cancellationToken);

            foreach (var variacao in grupo.Variacoes)
            {
                await InserirListaPvAsync(
                        connection, transaction, pedidoId, GerarCodigoAlfa(++itemKitFisico), itemPed,
                        variacao.Produto, variacao.Quantidade, variacao.Marca, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Inserts the item row and returns its new Id_Local so the variations can point at it.
    /// </summary>
    private static async Task<long> InserirItemAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long pedidoId,
        PedidoItem item,
        int ordem,
        DateTime agora,
        CancellationToken cancellationToken)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO Pedido_Itens (
                Pedido_Id_Local, Ordem, Item, Familia, Colecao,
                Data_Criacao_Local, Data_Alteracao_Local
            ) VALUES (
                $pedidoId, $ordem, $item, $familia, $colecao, $agora, $agora
            );
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$pedidoId", pedidoId);
        command.Parameters.AddWithValue("$ordem", ordem);
        command.Parameters.AddWithValue("$item", item.Item);
        command.Parameters.AddWithValue("$familia", item.Familia);
        command.Parameters.AddWithValue("$colecao", item.Colecao);
        command.Parameters.AddWithValue("$agora", FormatarData(agora));

        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken));
    }

    /// <summary>
    /// Stores the full variation data; blank optional text, a missing weight and a missing
    /// low-content price are stored as NULL.
    /// </summary>
    private static async Task InserirVariacaoAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long itemId,
        PedidoItemVariacao variacao,
        DateTime agora,
        CancellationToken cancellationToken)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO Pedido_Item_Variacoes (
                Pedido_Item_Id_Local, Produto, Referencia_Normal,
                Referencia_Baixo_Teor, Banho, Tamanho, Acabamento,
                CodBanho, Marca, Promocao, Outlet, Peso,
                Preco_Base_Normal, Preco_Base_Baixo_Teor,
                Quantidade, Data_Alteracao_Local, CodTer
            ) VALUES (
                $itemId, $produto, $referenciaNormal, $referenciaBaixo,
                $banho, $tamanho, $acabamento, $codBanho, $marca,
                $promocao, $outlet, $peso, $precoNormal, $precoBaixo,
                $quantidade, $agora, $codTer
            );
            """;
        command.Parameters.AddWithValue("$itemId", itemId);
        command.Parameters.AddWithValue("$produto", variacao.Produto);
        command.Parameters.AddWithValue("$referenciaNormal", variacao.ReferenciaNormal);
        AdicionarTexto(command, "$referenciaBaixo", variacao.ReferenciaBaixoTeor);
        AdicionarTexto(command, "$banho", variacao.Banho);
        AdicionarTexto(command, "$tamanho", variacao.Tamanho);
        AdicionarTexto(command, "$acabamento", variacao.Acabamento);
        AdicionarTexto(command, "$codBanho", variacao.CodBanho);
        AdicionarTexto(command, "$marca", variacao.Marca);
        command.Parameters.AddWithValue("$promocao", variacao.Promocao ? 1 : 0);
        command.Parameters.AddWithValue("$outlet", variacao.Outlet ? 1 : 0);
        command.Parameters.AddWithValue("$peso", variacao.Peso ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$precoNormal", variacao.PrecoBaseNormal);
        command.Parameters.AddWithValue("$precoBaixo", variacao.PrecoBaseBaixoTeor ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$quantidade", variacao.Quantidade);
        command.Parameters.AddWithValue("$agora", FormatarData(agora));
        command.Parameters.AddWithValue("$codTer", variacao.CodTer);

        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Inserts the priced ItemPed row; the price list code is fixed and the surcharge fields are
    /// zero.
    /// </summary>
    private static async Task InserirItemPedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long pedidoId,
        string itemPed,
        string codigoProduto,
        int quantidade,
        PedidoLinhaValores valores,
        int percentualDesconto,
        decimal percentualIpi,
        string? marca,
        CancellationToken cancellationToken)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO Pedido_ItemPed (
                Pedido_Id_Local, ItemPed, CodigoProduto, Qtde,
                PrVenda_Unitario, PrVenda_Unitario_Liq,
                Porcent_Desconto, Valor_Item, Valor_Desconto,
                Valor_Item_Liq, ListaPreco,
                Porcent_Acrescimo, Valor_Acrescimo,
                Porcent_Ipi, Valor_Ipi, Marca
            ) VALUES (
                $pedidoId, $itemPed, $produto, $quantidade,
                $preco, $precoLiquido, $percentualDesconto,
                $valorItem, $valorDesconto, $valorLiquido, '000001',
                0, 0, $percentualIpi, $valorIpi, $marca
            );
            """;
        command.Parameters.AddWithValue("$pedidoId", pedidoId);
        command.Parameters.AddWithValue("$itemPed", itemPed);
        command.Parameters.AddWithValue("$produto", codigoProduto);
        command.Parameters.AddWithValue("$quantidade", quantidade);
        command.Parameters.AddWithValue("$preco", valores.PrecoUnitario);
        // Net unit price is the line total with IPI divided by quantity, rounded to cents.
        // Example: 100.00 over 3 units gives 33.33. Quantity is positive because MontarGrupos
        // drops lines with no quantity.
        command.Parameters.AddWithValue("$precoLiquido", Arredondar(valores.TotalComIpi / quantidade));
        command.Parameters.AddWithValue("$percentualDesconto", percentualDesconto);
        command.Parameters.AddWithValue("$valorItem", valores.ValorBruto);
        command.Parameters.AddWithValue("$valorDesconto", valores.ValorDesconto);
        command.Parameters.AddWithValue("$valorLiquido", valores.TotalComIpi);
        command.Parameters.AddWithValue("$valorIpi", valores.ValorIpi);
        command.Parameters.AddWithValue("$percentualIpi", percentualIpi);
        AdicionarTexto(command, "$marca", marca);

        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// One ListaPV row links a kit code to its ItemPed code, with the product and the quantity.
    /// </summary>
    private static async Task InserirListaPvAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long pedidoId,
        string itemKit,
        string itemPed,
        string produto,
        int quantidade,
        string? marca,
        CancellationToken cancellationToken)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO Pedido_ListaPV (
                Pedido_Id_Local, ItemKit, ItemPed, CodProd, Qtd, Marca
            ) VALUES (
                $pedidoId, $itemKit, $itemPed, $produto, $quantidade, $marca
            );
            """;
        command.Parameters.AddWithValue("$pedidoId", pedidoId);
        command.Parameters.AddWithValue("$itemKit", itemKit);
        command.Parameters.AddWithValue("$itemPed", itemPed);
        command.Parameters.AddWithValue("$produto", produto);
        command.Parameters.AddWithValue("$quantidade", quantidade);
        AdicionarTexto(command, "$marca", marca);

        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Records the overdue situation confirmed for one order: the count, total and oldest due date
    /// of overdue installments, the chosen handling and both users. VencimentoMaisAntigo is read as
    /// present; FinalizarAsync calls this only when PossuiVencidas is true.
    /// </summary>
    private static async Task RegistrarAlertaFinanceiroAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long pedidoId,
        ResumoFinanceiroCliente financeiro,
        TratativaFinanceiraPedido tratativa,
        ContextoAcesso contextoAcesso,
        DateTime agora,
        CancellationToken cancellationToken)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO Pedido_Alertas_Financeiros (
                Pedido_Id_Local, Snapshot, Quantidade_Vencida,
                Valor_Vencido, Vencimento_Mais_Antigo, Tratativa,
                Usuario_Operacao, Usuario_Autenticado, Data_Confirmacao
            ) VALUES (
                $pedidoId, $snapshot, $quantidade, $valor, $vencimento,
                $tratativa, $usuarioOperacao, $usuarioAutenticado, $agora
            );
            """;
        command.Parameters.AddWithValue("$pedidoId", pedidoId);
        command.Parameters.AddWithValue("$snapshot", financeiro.CriarSnapshot());
        command.Parameters.AddWithValue("$quantidade", financeiro.Vencidas.Count);
        command.Parameters.AddWithValue("$valor", financeiro.TotalVencido);
        command.Parameters.AddWithValue("$vencimento", FormatarData(financeiro.VencimentoMaisAntigo!.Value));
        command.Parameters.AddWithValue("$tratativa", tratativa.ObterCodigo());
        command.Parameters.AddWithValue("$usuarioOperacao", contextoAcesso.EmOperacao.Usuario);
        command.Parameters.AddWithValue("$usuarioAutenticado", contextoAcesso.Autenticado.Usuario);
        command.Parameters.AddWithValue("$agora", FormatarData(agora));

        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Maps a 1-based position to a two-character code: 1 to 99 become 01 to 99, and from 100 on
    /// the code is a letter plus a base-36 digit (0-9 then A-Z). Examples: 100 gives A0, 135 gives
    /// AZ, 136 gives B0, and 1035, the maximum, gives ZZ.
    /// </summary>
    private static string GerarCodigoAlfa(int posicao)
    {
        if (posicao < 1 || posicao > 1035)
        {
            throw new ArgumentOutOfRangeException(nameof(posicao));
        }

        if (posicao <= 99)
        {
            return posicao.ToString("D2", CultureInfo.InvariantCulture);
        }

        // Example: 140 gives zeroBase 40, a first letter of 'A' + 1 = B and a remainder of 4, so
        // the code is B4.
        var zeroBase = posicao - 100;
        var primeiro = (char)('A' + zeroBase / 36);
        var resto = zeroBase % 36;
        var segundo = (char)(resto < 10 ? '0' + resto : 'A' + resto - 10);
        return string.Concat(primeiro, segundo);
    }

    /// <summary>
    /// Input checks run before anything is written: non-null arguments, buyer data, a persisted
    /// draft order, the 20% discount only for sale type 02, and a chosen handling for overdue
    /// installments unless the user is an administrator.
    /// </summary>
    private static void ValidarEntrada(
        Pedido? pedido,
        IReadOnlyList<PedidoItem>? itens,
        ResumoFinanceiroCliente? financeiro,
        TratativaFinanceiraPedido? tratativa,
        ContextoAcesso? contextoAcesso)
    {
        ArgumentNullException.ThrowIfNull(pedido);
        ArgumentNullException.ThrowIfNull(itens);
        ArgumentNullException.ThrowIfNull(contextoAcesso);

        CompradorPedidoValidacao.Validar(pedido.Comprador, pedido.NumeroLocal);

        if (pedido.IdLocal <= 0 || pedido.Status != StatusPedido.Rascunho)
        {
            throw new InvalidOperationException("Somente um pedido em rascunho pode ser finalizado.");
        }

        if (pedido.DescontoPercentual == 20 && pedido.TipoVendaCodigo != "02")
        {
            throw new InvalidOperationException("O desconto de 20% está disponível somente para Atacado.");
        }

        if (!contextoAcesso.Autenticado.PerfilAdministrador && financeiro?.PossuiVencidas == true && !tratativa.HasValue)
        {
            throw new InvalidOperationException("Informe a tratativa das parcelas vencidas antes de finalizar.");
        }
    }

    /// <summary>
    /// Blank or whitespace-only text is stored as NULL; any other text is trimmed first.
    /// </summary>
    private static void AdicionarTexto(SqliteCommand command, string nome, string? valor)
    {
        command.Parameters.AddWithValue(
            nome,
            string.IsNullOrWhiteSpace(valor) ? DBNull.Value : valor.Trim());
    }

    /// <summary>
    /// Two decimals, with halves rounded away from zero: 0.125 gives 0.13 and -0.125 gives -0.13.
    /// </summary>
    private static decimal Arredondar(decimal valor)
    {
        return decimal.Round(valor, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Local time as invariant text with milliseconds; the fixed-width, year-first layout sorts as
    /// text in the same order as the times.
    /// </summary>
    private static string FormatarData(DateTime data)
    {
        return data.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// One commercial line of an item with its active variations; each group becomes one ItemPed
    /// row in GravarBlocoAsync.
    /// </summary>
    private sealed record GrupoPedido(
        PedidoItem Item,
        PedidoLinhaComercial Linha,
        IReadOnlyList<PedidoItemVariacao> Variacoes)
    {
        /// <summary>
        /// One kit-00 row for the line plus one row per active variation, matching the rows that
        /// GravarBlocoAsync writes.
        /// </summary>
        public int QuantidadeListaPv => 1 + Variacoes.Count;
    }
}
