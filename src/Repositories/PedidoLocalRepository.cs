/*
 * Stores sales orders ("Pedidos") in a local SQLite database. The repository reads, lists, saves,
 * copies, cancels and advances orders through single-letter status codes. Orders start as 'N'
 * (draft) and are saved only while editable. They move to 'D', are picked up for transmission,
 * become 'T' once a web number is assigned, and later follow web status updates to 'I', 'C' or
 * 'F'. Dates are stored as fixed-format text ("yyyy-MM-dd HH:mm:ss.fff"), so text comparisons in
 * SQL follow time order. Writes that touch several tables run in one transaction with total
 * recalculation and client-link refresh before commit.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using OFF.Configuration;
using OFF.Data;
using OFF.Models;
using OFF.Services;

namespace OFF.Repositories;

/// <summary>
/// Each data method opens its own connection from the factory and disposes it before returning, so
/// an instance keeps no connection open between calls. Only the copy, insert and update paths use a
/// transaction; cancel and transmission updates run as single autocommitted statements.
/// </summary>
public sealed class PedidoLocalRepository
{
    /// <summary>
    /// Source of new SQLite connections; every query in this class gets a fresh connection from it.
    /// </summary>
    private SqliteConnectionFactory _connectionFactory;
    /// <summary>
    /// Generates the per-order identity (order UID, installation UID, host name, local sequence and
    /// local number) used when inserting or copying an order.
    /// </summary>
    private InstalacaoConfigService _instalacaoConfigService;

    /// <summary>
    /// Full-row select for one order. The column order is fixed because LerPedido reads by position
    /// (0 to 52), so adding or moving a column here requires the same change in LerPedido.
    /// </summary>
    private const string SqlSelecionar = @"SELECT Id_Local,
       NumPed_Web,
       NumPed_Asix,
       NumLancto_Asix,
       Cliente_Id_Local,
       Codigo_Cliente,
       Razao_Social_Cliente,
       Nome_Fantasia_Cliente,
       Contato_Cliente,
       Tipo_Pessoa_Cliente,
       Municipio_Codigo,
       Cidade_Cliente,
       Estado_Cliente,
       Codigo_Representante,
       Usuario_Autenticado,
       Usuario_Operacao,
       Tipo_Venda_Codigo,
       Tipo_Venda_Descricao,
       Modelo_Pedido,
       Tabela_Codigo,
       Tabela_Percentual,
       Forma_Pagamento_Codigo,
       Forma_Pagamento_Descricao,
       CondPag_Codigo,
       CondPag_Descricao,
       Desconto_Percentual,
       Observacao,
       Baixo_Teor,
       Pedido_Especial,
       Brinde,
       Inclusao,
       Pedido_Copiado,
       Grupo_Finalizacao,
       Financeiro_Tratativa,
       Financeiro_Snapshot,
       Valor_Bruto,
       Valor_Desconto,
       Valor_Ipi,
       Valor_Total_Sem_Ipi,
       Valor_Total_Com_Ipi,
       Status,
       Data_Criacao_Local,
       Data_Alteracao_Local,
       Data_Finalizacao_Local,
       Data_Transmissao_Local,
       Usuario_Ultima_Alteracao,
       Comprador,
       Pedido_Uid,
       Instalacao_Uid,
       Host_Computador,
       Sequencia_Local,
       Numero_Local,
       Pedido_Origem_Uid
  FROM Pedidos";

    public PedidoLocalRepository(
        SqliteConnectionFactory connectionFactory,
        InstalacaoConfigService instalacaoConfigService)
    {
        _connectionFactory = connectionFactory;
        _instalacaoConfigService = instalacaoConfigService;
    }

    /// <summary>
    /// Saves only the header fields of an order and returns its local id. An IdLocal of zero means
    /// a new order, which is inserted; any other value updates the existing row. The passed object
    /// is mutated in place: dates, status and, on insert, IdLocal and identity fields are written
    /// back to it.
    /// </summary>
    public async Task<long> SalvarCabecalhoAsync(
        Pedido pedido,
        CancellationToken cancellationToken = default)
    {
        // The buyer check runs first, so an invalid buyer is rejected even for orders that are not
        // editable.
        CompradorPedidoValidacao.Validar(
            pedido.Comprador,
            pedido.NumeroLocal);

        // Rejects anything the model does not consider editable before any database access;
        // AtualizarAsync also guards on Status = 'N' in SQL in case the row changed meanwhile.
        if (!pedido.Editavel)
        {
            throw new InvalidOperationException(
                "Somente pedidos em rascunho podem ser alterados.");
        }

        var agora = DateTime.Now;

        // New order: creation and alteration share the same timestamp and the status is forced to
        // draft regardless of what the caller set.
        if (pedido.IdLocal == 0)
        {
            pedido.DataCriacaoLocal = agora;
            pedido.DataAlteracaoLocal = agora;
            // The status must be set before InserirAsync because DefinirParametros writes it into
            // the insert.
            pedido.Status = StatusPedido.Rascunho;

            pedido.IdLocal = await InserirAsync(
                pedido,
                cancellationToken);
        }
        else
        {
            // Existing order: only the alteration time moves; the creation date and status are not
            // rewritten by AtualizarAsync.
            pedido.DataAlteracaoLocal = agora;

            await AtualizarAsync(
                pedido,
                cancellationToken);
        }

        return pedido.IdLocal;
    }

    /// <summary>
    /// Lists order summaries for a date window, optionally narrowed by status and a free-text
    /// search, newest id first. Drafts and typed orders ('N', 'D') are always returned whatever
    /// their creation date, so unfinished work is never hidden by the date filter.
    /// Non-administrators see only orders of their own representative code.
    /// </summary>
    public async Task<IReadOnlyList<PedidoResumo>> ListarResumosAsync(
        SessaoUsuario sessao,
        DateTime dataInicial,
        DateTime dataFinal,
        string? pesquisa = null,
        StatusPedido? status = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sessao);

        // Only the date parts are compared, so the same day for both bounds is valid and returns
        // that whole day.
        if (dataFinal.Date < dataInicial.Date)
        {
            throw new ArgumentException(
                "A data final não pode ser anterior à data inicial.");
        }

        // A null or blank search becomes an empty string, which the query treats as "no text
        // filter".
        pesquisa = pesquisa?.Trim() ?? "";

        using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);

        using var command = connection.CreateCommand();

        // The search compares against Id_Local zero-padded to 12 digits, the stored local number,
        // the web number, the client code and the company name. For example, "42" matches Id_Local
        // 1420 because printf gives "000000001420". Characters % and _ in the search act as LIKE
        // wildcards since they are not escaped.
        command.CommandText = @"SELECT Id_Local,
       NumPed_Web,
       Codigo_Cliente,
       Razao_Social_Cliente,
       Cidade_Cliente,
       Estado_Cliente,
       Codigo_Representante,
       Data_Criacao_Local,
       Status,
       Valor_Total_Sem_Ipi,
       Valor_Desconto,
       Valor_Ipi,
       Valor_Total_Com_Ipi,
       Numero_Local
  FROM Pedidos
 WHERE (
       Status IN ('N', 'D') OR
       (Data_Criacao_Local >= $dataInicial AND
        Data_Criacao_Local < $dataFinal)
   )
   AND ($acessoTotal = 1 OR Codigo_Representante = $representante)
   AND ($status IS NULL OR Status = $status)
   AND (
       $pesquisa = '' OR
       printf('%012d', Id_Local) LIKE $filtro OR
       IFNULL(Numero_Local, '') LIKE $filtro OR
       IFNULL(NumPed_Web, '') LIKE $filtro OR
       Codigo_Cliente LIKE $filtro OR
       Razao_Social_Cliente LIKE $filtro
   )
 ORDER BY Id_Local DESC;";

        // The lower bound is midnight of the start day, formatted like stored dates so the text
        // comparison is chronological.
        command.Parameters.AddWithValue(
            "$dataInicial",
            FormatarData(dataInicial.Date));

        // The upper bound is exclusive midnight of the day after dataFinal. For a final day D this
        // keeps every time of D up to 23:59:59.999 and drops D+1.
        command.Parameters.AddWithValue(
            "$dataFinal",
            FormatarData(dataFinal.Date.AddDays(1)));

        // With 1 the representative filter in SQL short-circuits, so administrators see every
        // representative's orders.
        command.Parameters.AddWithValue(
            "$acessoTotal",
            sessao.PerfilAdministrador ? 1 : 0);

        command.Parameters.AddWithValue(
            "$representante",
            sessao.CodRepr);
        // DBNull makes "$status IS NULL" true, which turns the status filter off; otherwise the
        // enum is mapped to its stored letter.
        command.Parameters.AddWithValue(
            "$status",
            status.HasValue
                ? FormatarStatus(status.Value)
                : DBNull.Value);

        command.Parameters.AddWithValue(
            "$pesquisa",
            pesquisa);

        // Wraps the trimmed text in % so each searched column matches it anywhere in the value.
        command.Parameters.AddWithValue(
            "$filtro",
            $"%{pesquisa}%");

        var resultado = new List<PedidoResumo>();

        using var reader = await command.ExecuteReaderAsync(
            cancellationToken);

        while (await reader.ReadAsync(cancellationToken))
        {
            // Positions follow the SELECT list of this query, not SqlSelecionar. A creation date
            // that is NULL or not in the stored format becomes DateTime.MinValue rather than
            // failing the whole listing.
            resultado.Add(new PedidoResumo
            {
                IdLocal = reader.GetInt64(0),
                NumeroWeb = LerTexto(reader, 1),
                CodigoCliente = reader.GetString(2),
                RazaoSocial = reader.GetString(3),
                Cidade = LerTexto(reader, 4),
                Estado = LerTexto(reader, 5),
                CodigoRepresentante = reader.GetString(6),
                DataPedido =
                    LerData(reader, 7) ?? DateTime.MinValue,
                Status = LerStatus(reader.GetString(8)),
                TotalSemIpi =
                    LerDecimal(reader, 9),
                ValorDesconto =
                    LerDecimal(reader, 10),
                ValorIpi =
                    LerDecimal(reader, 11),
                TotalComIpi =
                    LerDecimal(reader, 12),
                NumeroLocalArmazenado =
                    LerTexto(reader, 13)
            });
        }

        return resultado;
    }
    /// <summary>
    /// Loads one full order by local id, or returns null when no row has that id.
    /// </summary>
    public async Task<Pedido?> ObterPorIdAsync(
        long idLocal,
        CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);

        using var command = connection.CreateCommand();

        // The WHERE clause is appended to the shared select so the column positions expected by
        // LerPedido stay intact.
        command.CommandText = SqlSelecionar + @"
 WHERE Id_Local = $idLocal;";

        command.Parameters.AddWithValue("$idLocal", idLocal);

        using var reader = await command.ExecuteReaderAsync(
            cancellationToken);

        return await reader.ReadAsync(cancellationToken)
            ? LerPedido(reader)
            : null;
    }

    /// <summary>
    /// Creates a new draft from an existing order and returns the new local id. The header, all
    /// items and their variations are copied inside one transaction, then totals are recalculated
    /// before commit. If any step throws, the transaction is disposed uncommitted and nothing is
    /// kept. When usarNegociacaoCliente is true, commercial terms are taken from the client's
    /// current registration instead of the source order.
    /// </summary>
    public async Task<long> CopiarComoRascunhoAsync(
        long pedidoOrigemId,
        ContextoAcesso contextoAcesso,
        bool usarNegociacaoCliente,
        CancellationToken cancellationToken = default)
    {
        if (pedidoOrigemId <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(pedidoOrigemId));
        }

        ArgumentNullException.ThrowIfNull(contextoAcesso);

        // Permission is checked on the authenticated user, while the operating user is what gets
        // recorded in the new row.
        if (!contextoAcesso.Autenticado.PodeGerenciarPedidos)
        {
            throw new UnauthorizedAccessException(
                "Seu perfil não permite copiar pedidos.");
        }

        var agora = DateTime.Now;
        var data = FormatarData(agora);
        // The identity is generated for the authenticated user's representative code and the
        // current time before the transaction starts.
        var identidade = _instalacaoConfigService.GerarIdentidade(
            contextoAcesso.Autenticado.CodRepr,
            agora);

        using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);

        // Items and variations are inserted in separate statements, so the transaction is what
        // keeps a half-copied order from being left behind.
        using var transaction =
            connection.BeginTransaction();

        using var command = connection.CreateCommand();
        command.Transaction = transaction;

        // Web and ERP numbers, finalization data and financial fields start empty, all value
        // columns start at zero, Pedido_Copiado is 1, status is 'N', and Pedido_Origem_Uid links
        // back to the source. With negotiation on, the model comes from the client's ModeloPedVend
        // (blank means '01') only if it is '01', '02' or '05' and exists in Modelos_Pedido;
        // otherwise the source model and sale type stay. A description such as "VENDA ATACADO"
        // loses its first six characters and becomes "ATACADO". The price table is the client's
        // TipoVenda when it is '01' to '05', else '01', with percentages 0, 5, 10, 15 and 20. A
        // client TipoVenda of '03' gives table '03' at 10; '07' gives '01' at 0. Payment becomes
        // 'BOLETO', discount 0, and the payment condition is the client's only when found in
        // Condicoes_Pagamento.
        command.CommandText = @"INSERT INTO Pedidos (
    NumPed_Web, NumPed_Asix, NumLancto_Asix,
    Cliente_Id_Local, Codigo_Cliente, Razao_Social_Cliente,
    Nome_Fantasia_Cliente, Contato_Cliente, Tipo_Pessoa_Cliente,
    Municipio_Codigo, Cidade_Cliente, Estado_Cliente,
    Codigo_Representante, Usuario_Autenticado, Usuario_Operacao,
    Tipo_Venda_Codigo, Tipo_Venda_Descricao, Modelo_Pedido,
    Tabela_Codigo, Tabela_Percentual,
    Forma_Pagamento_Codigo, Forma_Pagamento_Descricao,
    CondPag_Codigo, CondPag_Descricao, Desconto_Percentual,
    Observacao, Baixo_Teor, Pedido_Especial, Pedido_Copiado,
    Grupo_Finalizacao, Financeiro_Tratativa, Financeiro_Snapshot,
    Valor_Bruto, Valor_Desconto, Valor_Ipi,
    Valor_Total_Sem_Ipi, Valor_Total_Com_Ipi,
    Status, Data_Criacao_Local, Data_Alteracao_Local,
    Data_Finalizacao_Local, Data_Transmissao_Local,
    Usuario_Ultima_Alteracao, Comprador,
    Pedido_Uid, Instalacao_Uid, Host_Computador,
    Sequencia_Local, Numero_Local, Pedido_Origem_Uid
)
SELECT NULL, NULL, NULL,
       P.Cliente_Id_Local, P.Codigo_Cliente, P.Razao_Social_Cliente,
       P.Nome_Fantasia_Cliente, P.Contato_Cliente, P.Tipo_Pessoa_Cliente,
       P.Municipio_Codigo, P.Cidade_Cliente, P.Estado_Cliente,
       P.Codigo_Representante, $usuarioAutenticado, $usuarioOperacao,
       CASE WHEN $usarNegociacaoCliente = 1 AND M.Modelo IS NOT NULL
            THEN M.Modelo ELSE P.Tipo_Venda_Codigo END,
       CASE WHEN $usarNegociacaoCliente = 1 AND M.Modelo IS NOT NULL
            THEN CASE
                     WHEN UPPER(M.Descricao) LIKE 'VENDA %'
                     THEN SUBSTR(M.Descricao, 7)
                     ELSE COALESCE(NULLIF(TRIM(M.Descricao), ''), M.Modelo)
                 END
            ELSE P.Tipo_Venda_Descricao END,
       CASE WHEN $usarNegociacaoCliente = 1 AND M.Modelo IS NOT NULL
            THEN M.Modelo ELSE P.Modelo_Pedido END,
       CASE WHEN $usarNegociacaoCliente = 1
            THEN CASE WHEN C.TipoVenda IN ('01', '02', '03', '04', '05')
                      THEN C.TipoVenda ELSE '01' END
            ELSE P.Tabela_Codigo END,
       CASE WHEN $usarNegociacaoCliente = 1
            THEN CASE C.TipoVenda
                     WHEN '02' THEN 5 WHEN '03' THEN 10
                     WHEN '04' THEN 15 WHEN '05' THEN 20 ELSE 0 END
            ELSE P.Tabela_Percentual END,
       CASE WHEN $usarNegociacaoCliente = 1
            THEN 'BOLETO' ELSE P.Forma_Pagamento_Codigo END,
       CASE WHEN $usarNegociacaoCliente = 1
            THEN 'BOLETO' ELSE P.Forma_Pagamento_Descricao END,
       CASE WHEN $usarNegociacaoCliente = 1 AND CP.Codigo IS NOT NULL
            THEN CP.Codigo ELSE P.CondPag_Codigo END,
       CASE WHEN $usarNegociacaoCliente = 1 AND CP.Codigo IS NOT NULL
            THEN CP.Descricao ELSE P.CondPag_Descricao END,
       CASE WHEN $usarNegociacaoCliente = 1
            THEN 0 ELSE P.Desconto_Percentual END,
       P.Observacao, 0, 0, 1,
       NULL, NULL, NULL,
       0, 0, 0, 0, 0,
       'N', $agora, $agora, NULL, NULL, $usuarioOperacao,
       CASE WHEN $usarNegociacaoCliente = 1
            THEN NULLIF(TRIM(C.Contato), '')
            ELSE COALESCE(P.Comprador, P.Contato_Cliente) END,
       $pedidoUid, $instalacaoUid, $host,
       $sequenciaLocal, $numeroLocal, P.Pedido_Uid
  FROM Pedidos P
  LEFT JOIN Clientes C
    ON C.Id_Local = P.Cliente_Id_Local
  LEFT JOIN Modelos_Pedido M
    ON M.Modelo = COALESCE(NULLIF(TRIM(C.ModeloPedVend), ''), '01')
   AND M.Modelo IN ('01', '02', '05')
  LEFT JOIN Condicoes_Pagamento CP
    ON CP.Codigo = NULLIF(TRIM(C.CondPag), '')
 WHERE P.Id_Local = $pedidoOrigemId;
SELECT CASE
           WHEN changes() = 1 THEN last_insert_rowid()
           ELSE 0
       END;";

        command.Parameters.AddWithValue(
            "$pedidoOrigemId",
            pedidoOrigemId);
        command.Parameters.AddWithValue(
            "$usarNegociacaoCliente",
            usarNegociacaoCliente ? 1 : 0);
        command.Parameters.AddWithValue(
            "$usuarioAutenticado",
            contextoAcesso.Autenticado.Usuario);
        command.Parameters.AddWithValue(
            "$usuarioOperacao",
            contextoAcesso.EmOperacao.Usuario);
        command.Parameters.AddWithValue("$agora", data);
        command.Parameters.AddWithValue(
            "$pedidoUid",
            identidade.PedidoUid.ToString("D"));
        command.Parameters.AddWithValue(
            "$instalacaoUid",
            identidade.InstalacaoUid.ToString("D"));
        command.Parameters.AddWithValue(
            "$host",
            identidade.HostComputador);
        command.Parameters.AddWithValue(
            "$sequenciaLocal",
            identidade.SequenciaLocal);
        command.Parameters.AddWithValue(
            "$numeroLocal",
            identidade.NumeroLocal);

        // The trailing SELECT yields the new row id only when exactly one row was inserted. A
        // source id that matches nothing inserts zero rows and returns 0.
        var novoPedidoId = Convert.ToInt64(
            await command.ExecuteScalarAsync(cancellationToken));

        // Zero means the source order does not exist; throwing here leaves the transaction
        // uncommitted, so it rolls back on dispose.
        if (novoPedidoId <= 0)
        {
            throw new InvalidOperationException(
                "O pedido de origem não foi encontrado.");
        }

        // Source item ids are read fully into memory first because the same command is reused for
        // the inserts, and a command cannot run new statements while its reader is still open.
        var itensOrigem = new List<long>();

        command.Parameters.Clear();
        command.CommandText = @"SELECT Id_Local
  FROM Pedido_Itens
 WHERE Pedido_Id_Local = $pedidoOrigemId
 ORDER BY Ordem;";
        command.Parameters.AddWithValue(
            "$pedidoOrigemId",
            pedidoOrigemId);

        // The scoped using closes the reader before the loop below executes new statements on the
        // command.
        using (var reader = await command.ExecuteReaderAsync(
            cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                itensOrigem.Add(reader.GetInt64(0));
            }
        }

        foreach (var itemOrigemId in itensOrigem)
        {
            command.Parameters.Clear();
            // Copies one item under the new order, keeping its Ordem so the copied order lists
            // items in the same sequence, and returns the new item id through the same
            // changes()/last_insert_rowid() pattern.
            command.CommandText = @"INSERT INTO Pedido_Itens (
    Pedido_Id_Local, Ordem, Item, Familia, Colecao,
    Data_Criacao_Local, Data_Alteracao_Local
)
SELECT $novoPedidoId, Ordem, Item, Familia, Colecao,
       $agora, $agora
  FROM Pedido_Itens
 WHERE Id_Local = $itemOrigemId;
SELECT CASE
           WHEN changes() = 1 THEN last_insert_rowid()
           ELSE 0
       END;";

            command.Parameters.AddWithValue(
                "$novoPedidoId",
                novoPedidoId);
            command.Parameters.AddWithValue(
                "$itemOrigemId",
                itemOrigemId);
            command.Parameters.AddWithValue("$agora", data);

            var novoItemId = Convert.ToInt64(
                await command.ExecuteScalarAsync(
                    cancellationToken));

            // Zero means the source item row vanished between the id read and this insert; the
            // whole copy is abandoned.
            if (novoItemId <= 0)
            {
                throw new InvalidOperationException(
                    "Um item do pedido não foi encontrado.");
            }

            command.Parameters.Clear();
            // Copies every variation of the source item, including quantity and base prices, and
            // reattaches it to the new item id. An item with no variations copies nothing here and
            // is not an error.
            command.CommandText = @"INSERT INTO Pedido_Item_Variacoes (
    Pedido_Item_Id_Local, Produto, Referencia_Normal,
    Referencia_Baixo_Teor, Banho, Tamanho, Acabamento,
    CodBanho, Marca, Promocao, Outlet, Peso,
    Preco_Base_Normal, Preco_Base_Baixo_Teor,
    Quantidade, Data_Alteracao_Local, CodTer
)
SELECT $novoItemId, Produto, Referencia_Normal,
       Referencia_Baixo_Teor, Banho, Tamanho, Acabamento,
       CodBanho, Marca, Promocao, Outlet, Peso,
       Preco_Base_Normal, Preco_Base_Baixo_Teor,
       Quantidade, $agora, CodTer
  FROM Pedido_Item_Variacoes
 WHERE Pedido_Item_Id_Local = $itemOrigemId;";

            command.Parameters.AddWithValue(
                "$novoItemId",
                novoItemId);
            command.Parameters.AddWithValue(
                "$itemOrigemId",
                itemOrigemId);
            command.Parameters.AddWithValue("$agora", data);

            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        // Totals were inserted as zero, so they are recomputed from the copied items on the same
        // transaction before it is committed.
        await PedidoTotaisLocalHelper.RecalcularAsync(
            connection,
            transaction,
            novoPedidoId,
            cancellationToken);

        // Commit happens only after header, all items, all variations and totals succeed.
        await transaction.CommitAsync(cancellationToken);

        return novoPedidoId;
    }

    /// <summary>
    /// Returns ids of orders ready to send: status 'D' with no transmission date, in ascending id
    /// order so older orders are sent first.
    /// </summary>
    public async Task<IReadOnlyList<long>>
        ListarIdsPendentesTransmissaoAsync(
            CancellationToken cancellationToken = default)
    {
        var ids = new List<long>();

        using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);

        using var command = connection.CreateCommand();
        // The Data_Transmissao_Local check matches the guard used by AplicarTransmissaoAsync, so
        // an order listed here still qualifies for that update unless another writer changes it
        // first.
        command.CommandText = @"SELECT Id_Local
  FROM Pedidos
 WHERE Status = 'D'
   AND Data_Transmissao_Local IS NULL
 ORDER BY Id_Local;";

        using var reader = await command.ExecuteReaderAsync(
            cancellationToken);

        while (await reader.ReadAsync(cancellationToken))
        {
            ids.Add(reader.GetInt64(0));
        }

        return ids;
    }

    /// <summary>
    /// Returns trimmed web numbers of transmitted or imported orders ('T', 'I') that have a
    /// non-blank web number, for polling their current web status.
    /// </summary>
    public async Task
        <IReadOnlyList<string>>
        ListarNumerosWebParaAtualizarStatusAsync(
            CancellationToken cancellationToken = default)
    {
        var numeros = new List<string>();

        using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);

        using var command = connection.CreateCommand();
        // Orders whose authenticated user has Perfil 7 in Usuarios are left out;
        // AtualizarStatusWebAsync applies the same exclusion, so the two stay consistent.
        command.CommandText = @"SELECT NumPed_Web
  FROM Pedidos
 WHERE Status IN ('T', 'I')
   AND NumPed_Web IS NOT NULL
   AND TRIM(NumPed_Web) <> ''
   AND NOT EXISTS (
       SELECT 1
         FROM Usuarios usuario
        WHERE usuario.Usuario = Pedidos.Usuario_Autenticado
          AND usuario.Perfil = 7
   );";

        using var reader = await command.ExecuteReaderAsync(
            cancellationToken);

        while (await reader.ReadAsync(cancellationToken))
        {
            numeros.Add(reader.GetString(0).Trim());
        }

        return numeros;
    }

    /// <summary>
    /// Applies a status received from the web to the local orders with that web number and returns
    /// "number - company" lines for orders that just became imported. Unknown statuses are ignored
    /// and return an empty list without touching the database.
    /// </summary>
    public async Task
        <IReadOnlyList<string>>
        AtualizarStatusWebAsync(
            string numeroWeb,
            string statusWeb,
            CancellationToken cancellationToken = default)
    {
        // Normalizes input, so " a " and "A" are treated alike.
        statusWeb = statusWeb.Trim().ToUpperInvariant();

        // A raw "I" from the web returns immediately and changes nothing.
        if (statusWeb == "I")
        {
            return Array.Empty<string>();
        }

        // "A" is translated to the local imported status 'I'; from here on "I" can only have come
        // from "A".
        if (statusWeb == "A")
        {
            statusWeb = "I";
        }

        // After translation only 'I', 'C' and 'F' are applied; anything else, including "T" or an
        // empty string, is dropped.
        if (statusWeb is not "I" and not "C" and not "F")
        {
            return Array.Empty<string>();
        }

        using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);

        using var command = connection.CreateCommand();
        // Only orders currently 'T' or 'I' can move, and "Status <> $status" skips rows already in
        // the target status, so RETURNING reports only real changes. For example, a 'T' order with
        // web status "A" becomes 'I' and is returned; an 'I' order receiving "C" becomes 'C'.
        command.CommandText = @"UPDATE Pedidos
   SET Status = $status,
       Data_Alteracao_Local = $agora
 WHERE NumPed_Web = $numeroWeb
   AND Status IN ('T', 'I')
   AND Status <> $status
   AND NOT EXISTS (
       SELECT 1
         FROM Usuarios usuario
        WHERE usuario.Usuario = Pedidos.Usuario_Autenticado
          AND usuario.Perfil = 7
   )
 RETURNING NumPed_Web || ' - ' || Razao_Social_Cliente;";

        // Only the parameter is trimmed; the stored NumPed_Web is compared as it is.
        command.Parameters.AddWithValue(
            "$numeroWeb",
            numeroWeb.Trim());

        command.Parameters.AddWithValue(
            "$status",
            statusWeb);

        command.Parameters.AddWithValue(
            "$agora",
            FormatarData(DateTime.Now));

        var importados = new List<string>();

        using var reader = await command.ExecuteReaderAsync(
            cancellationToken);

        // Rows are always read to the end, but only descriptions of orders moved to 'I' are
        // collected; cancellations and invoicings update silently.
        while (await reader.ReadAsync(cancellationToken))
        {
            if (statusWeb == "I")
            {
                importados.Add(reader.GetString(0));
            }
        }

        return importados;
    }

    /// <summary>
    /// Marks a typed order as transmitted by storing its web number, setting status 'T' and
    /// stamping the transmission time. Then, when the OFF_Pedido_PA table exists, propagates the
    /// web number into the JSON of linked records.
    /// </summary>
    public async Task AplicarTransmissaoAsync(
        long pedidoId,
        string numeroWeb,
        CancellationToken cancellationToken = default)
    {
        if (pedidoId <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(pedidoId));
        }

        if (string.IsNullOrWhiteSpace(numeroWeb))
        {
            throw new ArgumentException(
                "O número Web do pedido não foi informado.",
                nameof(numeroWeb));
        }

        using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);

        using var command = connection.CreateCommand();
        // The guard on 'D' and a NULL transmission date makes this a one-time transition; a second
        // call for the same order updates nothing.
        command.CommandText = @"UPDATE Pedidos
   SET NumPed_Web = $numeroWeb,
       Status = 'T',
       Data_Transmissao_Local = $agora,
       Data_Alteracao_Local = $agora
 WHERE Id_Local = $pedidoId
   AND Status = 'D'
   AND Data_Transmissao_Local IS NULL;";

        command.Parameters.AddWithValue("$pedidoId", pedidoId);
        command.Parameters.AddWithValue(
            "$numeroWeb",
            numeroWeb.Trim());
        command.Parameters.AddWithValue(
            "$agora",
            FormatarData(DateTime.Now));

        var atualizados = await command.ExecuteNonQueryAsync(
            cancellationToken);

        // Zero rows means the order is missing, no longer 'D', or already transmitted; the
        // exception stops the JSON step from running.
        if (atualizados != 1)
        {
            throw new InvalidOperationException(
                "O pedido não está mais disponível para transmissão.");
        }

        // Parameters are not cleared, so $numeroWeb and $pedidoId stay bound for the JSON update
        // below. This existence check lets the method work on databases where OFF_Pedido_PA was
        // never created.
        command.CommandText = @"SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='OFF_Pedido_PA';";
        if (Convert.ToInt32(await command.ExecuteScalarAsync(cancellationToken)) > 0)
        {
            // Matches records whose JSON PedidoNormalUid equals this order's Pedido_Uid, ignoring
            // letter case. It writes the web number and bumps the revision both inside the JSON
            // and in the Revisao column. Both expressions read the pre-update Revisao, so they end
            // up equal, e.g. 3 becomes 4 in both places.
            command.CommandText = @"UPDATE OFF_Pedido_PA
SET Dados=json_set(Dados,'$.PedidoNormalNumeroWeb',$numeroWeb,'$.Revisao',Revisao+1),Revisao=Revisao+1
WHERE json_extract(Dados,'$.PedidoNormalUid') COLLATE NOCASE =
    (SELECT Pedido_Uid FROM Pedidos WHERE Id_Local=$pedidoId);";
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Cancels an order that is still draft or typed, recording the operating user as the last
    /// editor.
    /// </summary>
    public async Task CancelarAsync(
        long pedidoId,
        ContextoAcesso contextoAcesso,
        CancellationToken cancellationToken = default)
    {
        if (pedidoId <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(pedidoId));
        }

        ArgumentNullException.ThrowIfNull(contextoAcesso);

        if (!contextoAcesso.Autenticado.PodeGerenciarPedidos)
        {
            throw new UnauthorizedAccessException(
                "Seu perfil não permite cancelar pedidos.");
        }

        using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);

        using var command = connection.CreateCommand();
        // Restricting to 'N' and 'D' means transmitted, imported, invoiced or already-cancelled
        // orders cannot be cancelled locally.
        command.CommandText = @"UPDATE Pedidos
   SET Status = 'C',
       Data_Alteracao_Local = $agora,
       Usuario_Ultima_Alteracao = $usuario
 WHERE Id_Local = $pedidoId
   AND Status IN ('N', 'D');";

        command.Parameters.AddWithValue("$pedidoId", pedidoId);
        command.Parameters.AddWithValue(
            "$agora",
            FormatarData(DateTime.Now));
        command.Parameters.AddWithValue(
            "$usuario",
            contextoAcesso.EmOperacao.Usuario);

        var atualizados = await command.ExecuteNonQueryAsync(
            cancellationToken);

        // One error covers both a missing id and a status outside 'N'/'D', since the update cannot
        // tell them apart.
        if (atualizados != 1)
        {
            throw new InvalidOperationException(
                "Somente pedidos em rascunho ou digitados podem ser cancelados.");
        }
    }
    /// <summary>
    /// Inserts a new order header and returns its row id. Identity is generated first if missing.
    /// The insert and the client-link refresh run in one transaction on a new connection.
    /// </summary>
    private async Task<long> InserirAsync(
        Pedido pedido,
        CancellationToken cancellationToken)
    {
        // An order that already carries a PedidoUid keeps its identity, so a caller-supplied
        // identity is not regenerated.
        if (pedido.PedidoUid == null)
        {
            var representante =
                await ObterRepresentanteAutenticadoAsync(
                    pedido.UsuarioAutenticado,
                    pedido.CodigoRepresentante,
                    cancellationToken);

            // The representative comes from the authenticated user's Usuarios row when present,
            // falling back to the order's own code, so the generated number follows the logged-in
            // user.
            AplicarIdentidade(
                pedido,
                _instalacaoConfigService.GerarIdentidade(
                    representante,
                    pedido.DataCriacaoLocal));
        }

        using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);

        using var transaction =
            connection.BeginTransaction();

        using var command = connection.CreateCommand();
        command.Transaction = transaction;

        // The value columns (Valor_*) are not part of this insert. The 47 positional parameters
        // $p0 to $p46 map, in order, to the columns listed here and to the array in
        // DefinirParametros.
        command.CommandText = @"INSERT INTO Pedidos (
    NumPed_Web,
    NumPed_Asix,
    NumLancto_Asix,
    Cliente_Id_Local,
    Codigo_Cliente,
    Razao_Social_Cliente,
    Nome_Fantasia_Cliente,
    Contato_Cliente,
    Tipo_Pessoa_Cliente,
    Municipio_Codigo,
    Cidade_Cliente,
    Estado_Cliente,
    Codigo_Representante,
    Usuario_Autenticado,
    Usuario_Operacao,
    Tipo_Venda_Codigo,
    Tipo_Venda_Descricao,
    Modelo_Pedido,
    Tabela_Codigo,
    Tabela_Percentual,
    Forma_Pagamento_Codigo,
    Forma_Pagamento_Descricao,
    CondPag_Codigo,
    CondPag_Descricao,
    Desconto_Percentual,
    Observacao,
    Baixo_Teor,
    Pedido_Especial,
    Brinde,
    Inclusao,
    Pedido_Copiado,
    Grupo_Finalizacao,
    Financeiro_Tratativa,
    Financeiro_Snapshot,
    Status,
    Data_Criacao_Local,
    Data_Alteracao_Local,
    Data_Finalizacao_Local,
    Data_Transmissao_Local,
    Usuario_Ultima_Alteracao,
    Comprador,
    Pedido_Uid,
    Instalacao_Uid,
    Host_Computador,
    Sequencia_Local,
    Numero_Local,
    Pedido_Origem_Uid
)
VALUES (
    $p0,  $p1,  $p2,  $p3,  $p4,  $p5,  $p6,  $p7,
    $p8,  $p9,  $p10, $p11, $p12, $p13, $p14, $p15,
    $p16, $p17, $p18, $p19, $p20, $p21, $p22, $p23,
    $p24, $p25, $p26, $p27, $p28, $p29, $p30, $p31,
    $p32, $p33, $p34, $p35, $p36, $p37, $p38, $p39,
    $p40, $p41, $p42, $p43, $p44, $p45, $p46
);";

        // Parameters are created empty and named by position first; DefinirParametros then fills
        // them by index, so the count passed here must equal both the column list and the value
        // array.
        AdicionarParametros(command, 47);
        DefinirParametros(command, pedido);

        await command.ExecuteNonQueryAsync(cancellationToken);

        // last_insert_rowid is per connection, so reading it on the same connection right after
        // the insert returns this order's id.
        command.Parameters.Clear();
        command.CommandText = "SELECT last_insert_rowid();";

        var idLocal = Convert.ToInt64(
            await command.ExecuteScalarAsync(cancellationToken));
        // Runs on the same transaction, so a failure here also discards the inserted header.
        await VinculoClientePedido.AtualizarNaoTransmitidosAsync(
            connection,
            transaction,
            idPedido: idLocal,
            cancellationToken: cancellationToken);
        // The returned id is only meaningful after this commit; before it, a rollback would
        // discard the row.
        await transaction.CommitAsync(cancellationToken);

        return idLocal;
    }

    /// <summary>
    /// Rewrites the editable header fields of a draft, then recalculates totals and refreshes the
    /// client link in the same transaction. Status, creation data, identity, Baixo_Teor and
    /// Pedido_Copiado are not touched here.
    /// </summary>
    private async Task AtualizarAsync(
        Pedido pedido,
        CancellationToken cancellationToken)
    {
        using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);

        using var transaction =
            connection.BeginTransaction();

        using var command = connection.CreateCommand();
        command.Transaction = transaction;

        // The Status = 'N' condition is the database-side guard against editing an order that
        // moved on after it was loaded.
        command.CommandText = @"UPDATE Pedidos
   SET Cliente_Id_Local = $clienteIdLocal,
       Codigo_Cliente = $codigoCliente,
       Razao_Social_Cliente = $razaoSocial,
       Nome_Fantasia_Cliente = $nomeFantasia,
       Contato_Cliente = $contato,
       Tipo_Pessoa_Cliente = $tipoPessoa,
       Municipio_Codigo = $municipioCodigo,
       Cidade_Cliente = $cidade,
       Estado_Cliente = $estado,
       Codigo_Representante = $representante,
       Usuario_Operacao = $usuarioOperacao,
       Tipo_Venda_Codigo = $tipoVendaCodigo,
       Tipo_Venda_Descricao = $tipoVendaDescricao,
       Modelo_Pedido = $modeloPedido,
       Tabela_Codigo = $tabelaCodigo,
       Tabela_Percentual = $tabelaPercentual,
       Forma_Pagamento_Codigo = $formaCodigo,
       Forma_Pagamento_Descricao = $formaDescricao,
       CondPag_Codigo = $condPagCodigo,
       CondPag_Descricao = $condPagDescricao,
       Desconto_Percentual = $desconto,
       Observacao = $observacao,
       Pedido_Especial = $pedidoEspecial,
       Brinde = $brinde,
       Inclusao = $inclusao,
       Financeiro_Tratativa = $financeiroTratativa,
       Financeiro_Snapshot = $financeiroSnapshot,
       Comprador = $comprador,
       Data_Alteracao_Local = $dataAlteracao,
       Usuario_Ultima_Alteracao = $usuarioUltimaAlteracao
 WHERE Id_Local = $idLocal
   AND Status = 'N';";

        // Numeric and boolean values are bound directly; text values go through AdicionarTexto,
        // which trims them and stores blanks as NULL.
        command.Parameters.AddWithValue("$idLocal", pedido.IdLocal);
        command.Parameters.AddWithValue(
            "$clienteIdLocal",
            pedido.ClienteIdLocal);
        AdicionarTexto(command, "$codigoCliente", pedido.CodigoCliente);
        AdicionarTexto(command, "$razaoSocial", pedido.RazaoSocialCliente);
        AdicionarTexto(command, "$nomeFantasia", pedido.NomeFantasiaCliente);
        AdicionarTexto(command, "$contato", pedido.ContatoCliente);
        AdicionarTexto(command, "$tipoPessoa", pedido.TipoPessoaCliente);
        AdicionarTexto(command, "$municipioCodigo", pedido.MunicipioCodigo);
        AdicionarTexto(command, "$cidade", pedido.CidadeCliente);
        AdicionarTexto(command, "$estado", pedido.EstadoCliente);
        AdicionarTexto(command, "$representante", pedido.CodigoRepresentante);
        AdicionarTexto(command, "$usuarioOperacao", pedido.UsuarioOperacao);
        AdicionarTexto(command, "$tipoVendaCodigo", pedido.TipoVendaCodigo);
        AdicionarTexto(command, "$tipoVendaDescricao", pedido.TipoVendaDescricao);
        AdicionarTexto(command, "$modeloPedido", pedido.ModeloPedido);
        AdicionarTexto(command, "$tabelaCodigo", pedido.TabelaCodigo);
        command.Parameters.AddWithValue(
            "$tabelaPercentual",
            pedido.TabelaPercentual);
        AdicionarTexto(command, "$formaCodigo", pedido.FormaPagamentoCodigo);
        AdicionarTexto(command, "$formaDescricao", pedido.FormaPagamentoDescricao);
        AdicionarTexto(command, "$condPagCodigo", pedido.CondPagCodigo);
        AdicionarTexto(command, "$condPagDescricao", pedido.CondPagDescricao);
        command.Parameters.AddWithValue(
            "$desconto",
            pedido.DescontoPercentual);
        AdicionarTexto(command, "$observacao", pedido.Observacao);
        AdicionarTexto(command, "$comprador", pedido.Comprador);
        command.Parameters.AddWithValue(
            "$pedidoEspecial",
            pedido.PedidoEspecial ? 1 : 0);
        command.Parameters.AddWithValue(
            "$brinde",
            pedido.Brinde ? 1 : 0);
        command.Parameters.AddWithValue(
            "$inclusao",
            pedido.Inclusao ? 1 : 0);
        // A null tratativa is stored as NULL through AdicionarTexto instead of calling
        // ObterCodigo.
        AdicionarTexto(
            command,
            "$financeiroTratativa",
            pedido.TratativaFinanceira?.ObterCodigo());
        AdicionarTexto(
            command,
            "$financeiroSnapshot",
            pedido.FinanceiroSnapshot);
        AdicionarTexto(
            command,
            "$dataAlteracao",
            FormatarData(pedido.DataAlteracaoLocal));
        AdicionarTexto(
            command,
            "$usuarioUltimaAlteracao",
            pedido.UsuarioUltimaAlteracao);

        var atualizados = await command.ExecuteNonQueryAsync(
            cancellationToken);

        // No row updated means the id is gone or the order is no longer a draft; the transaction
        // is then left uncommitted and rolls back.
        if (atualizados != 1)
        {
            throw new InvalidOperationException(
                "O pedido não foi encontrado ou não está mais em rascunho.");
        }
        // Header changes such as price table or discount can change totals, so they are recomputed
        // before commit.
        await PedidoTotaisLocalHelper.RecalcularAsync(
            connection,
            transaction,
            pedido.IdLocal,
            cancellationToken);

        await VinculoClientePedido.AtualizarNaoTransmitidosAsync(
            connection,
            transaction,
            idPedido: pedido.IdLocal,
            cancellationToken: cancellationToken);

        await transaction.CommitAsync(cancellationToken);
    }

    private static Pedido LerPedido(
        SqliteDataReader reader)
    {
        // Builds an order from a row of SqlSelecionar by column position. Nullable columns go
        // through LerTexto, LerData, LerGuid or IsDBNull checks. Columns read with GetString,
        // GetInt32 or GetInt64 are expected to be non-NULL. Integer flags count as true only when
        // the stored value is exactly 1. Baixo_Teor keeps NULL as a distinct "not set" state.
        // Unparsable creation or alteration dates become DateTime.MinValue.
        var pedido = new Pedido
        {
            IdLocal =
                reader.GetInt64(0),

            NumPedWeb =
                LerTexto(reader, 1),

            NumPedAsix =
                LerTexto(reader, 2),

            NumLanctoAsix =
                LerTexto(reader, 3),

            ClienteIdLocal =
                reader.GetInt64(4),

            CodigoCliente =
                reader.GetString(5),

            RazaoSocialCliente =
                reader.GetString(6),

            NomeFantasiaCliente =
                LerTexto(reader, 7),

            ContatoCliente =
                LerTexto(reader, 8),

            TipoPessoaCliente =
                reader.GetString(9),

            MunicipioCodigo =
                LerTexto(reader, 10),

            CidadeCliente =
                LerTexto(reader, 11),

            EstadoCliente =
                LerTexto(reader, 12),

            CodigoRepresentante =
                reader.GetString(13),

            UsuarioAutenticado =
                reader.GetString(14),

            UsuarioOperacao =
                reader.GetString(15),

            TipoVendaCodigo =
                reader.GetString(16),

            TipoVendaDescricao =
                reader.GetString(17),

            ModeloPedido =
                LerTexto(reader, 18),

            TabelaCodigo =
                reader.GetString(19),

            TabelaPercentual =
                reader.GetInt32(20),

            FormaPagamentoCodigo =
                reader.GetString(21),

            FormaPagamentoDescricao =
                reader.GetString(22),

            CondPagCodigo =
                reader.GetString(23),

            CondPagDescricao =
                reader.GetString(24),

            DescontoPercentual =
                reader.GetInt32(25),

            Observacao =
                LerTexto(reader, 26),

            BaixoTeor =
                reader.IsDBNull(27)
                    ? null
                    : reader.GetInt64(27) == 1,

            PedidoEspecial =
                reader.GetInt64(28) == 1,

            Brinde =
                reader.GetInt64(29) == 1,

            Inclusao =
                reader.GetInt64(30) == 1,

            PedidoCopiado =
                reader.GetInt64(31) == 1,

            GrupoFinalizacao =
                LerTexto(reader, 32),

            TratativaFinanceira =
                TratativaFinanceiraPedidoExtensions
                    .LerCodigo(
                        LerTexto(reader, 33)),

            FinanceiroSnapshot =
                LerTexto(reader, 34),

            ValorBruto =
                LerDecimal(reader, 35),

            ValorDesconto =
                LerDecimal(reader, 36),

            ValorIpi =
                LerDecimal(reader, 37),

            ValorTotalSemIpi =
                LerDecimal(reader, 38),

            ValorTotalComIpi =
                LerDecimal(reader, 39),

            Status =
                LerStatus(
                    reader.GetString(40)),

            DataCriacaoLocal =
                LerData(reader, 41)
                    ?? DateTime.MinValue,

            DataAlteracaoLocal =
                LerData(reader, 42)
                    ?? DateTime.MinValue,

            DataFinalizacaoLocal =
                LerData(reader, 43),

            DataTransmissaoLocal =
                LerData(reader, 44),

            UsuarioUltimaAlteracao =
                reader.GetString(45),

            Comprador =
                LerTexto(reader, 46),

            PedidoUid =
                LerGuid(reader, 47),

            InstalacaoUid =
                LerGuid(reader, 48),

            HostComputador =
                LerTexto(reader, 49),

            SequenciaLocal =
                reader.IsDBNull(50)
                    ? null
                    : reader.GetInt32(50),

            NumeroLocalArmazenado =
                LerTexto(reader, 51),

            PedidoOrigemUid =
                LerGuid(reader, 52)
        };

        return pedido;
    }

    /// <summary>
    /// Fills the positional parameters created by AdicionarParametros. Nullable values become
    /// DBNull so SQLite stores NULL.
    /// </summary>
    private static void DefinirParametros(
        SqliteCommand command,
        Pedido pedido)
    {
        // Order must match the INSERT column list exactly, index by index. Booleans become 1 or 0,
        // enums and dates become their stored text, and GUIDs use the hyphenated "D" format.
        var valores = new object?[]
        {
            pedido.NumPedWeb,
            pedido.NumPedAsix,
            pedido.NumLanctoAsix,
            pedido.ClienteIdLocal,
            pedido.CodigoCliente,
            pedido.RazaoSocialCliente,
            pedido.NomeFantasiaCliente,
            pedido.ContatoCliente,
            pedido.TipoPessoaCliente,
            pedido.MunicipioCodigo,
            pedido.CidadeCliente,
            pedido.EstadoCliente,
            pedido.CodigoRepresentante,
            pedido.UsuarioAutenticado,
            pedido.UsuarioOperacao,
            pedido.TipoVendaCodigo,
            pedido.TipoVendaDescricao,
            pedido.ModeloPedido,
            pedido.TabelaCodigo,
            pedido.TabelaPercentual,
            pedido.FormaPagamentoCodigo,
            pedido.FormaPagamentoDescricao,
            pedido.CondPagCodigo,
            pedido.CondPagDescricao,
            pedido.DescontoPercentual,
            pedido.Observacao,
            pedido.BaixoTeor == null
                ? null
                : pedido.BaixoTeor.Value ? 1 : 0,
            pedido.PedidoEspecial ? 1 : 0,
            pedido.Brinde ? 1 : 0,
            pedido.Inclusao ? 1 : 0,
            pedido.PedidoCopiado ? 1 : 0,
            pedido.GrupoFinalizacao,
            pedido.TratativaFinanceira
                ?.ObterCodigo(),
            pedido.FinanceiroSnapshot,
            FormatarStatus(pedido.Status),
            FormatarData(
                pedido.DataCriacaoLocal),
            FormatarData(
                pedido.DataAlteracaoLocal),
            FormatarData(
                pedido.DataFinalizacaoLocal),
            FormatarData(
                pedido.DataTransmissaoLocal),
            pedido.UsuarioUltimaAlteracao,
            pedido.Comprador,
            pedido.PedidoUid?.ToString("D"),
            pedido.InstalacaoUid?.ToString("D"),
            pedido.HostComputador,
            pedido.SequenciaLocal,
            pedido.NumeroLocalArmazenado,
            pedido.PedidoOrigemUid?.ToString("D")
        };

        // Guards against the array and the parameter count drifting apart, e.g. one field added
        // here but not to the INSERT, which would otherwise shift every following value into the
        // wrong column.
        if (valores.Length !=
            command.Parameters.Count)
        {
            throw new InvalidOperationException(
                "A quantidade de campos do pedido está incorreta.");
        }

        // Assignment is by index, so the parameter names are irrelevant here; only their creation
        // order counts.
        for (var indice = 0; indice < valores.Length; indice++)
        {
            command.Parameters[indice].Value =
                valores[indice] ?? DBNull.Value;
        }
    }

    /// <summary>
    /// Looks up the representative code of a user in Usuarios. It returns the given default when
    /// the user has no row or a NULL code, and opens its own short-lived connection outside any
    /// caller transaction.
    /// </summary>
    private async Task<string>
        ObterRepresentanteAutenticadoAsync(
            string usuario,
            string representantePadrao,
            CancellationToken cancellationToken)
    {
        using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);

        using var command = connection.CreateCommand();

        command.CommandText = @"SELECT CodRepr
  FROM Usuarios
 WHERE Usuario = $usuario;";

        command.Parameters.AddWithValue(
            "$usuario",
            usuario);

        var resultado = await command.ExecuteScalarAsync(
            cancellationToken);

        // Non-null results of any stored type are turned into text with the invariant culture, so
        // a numeric code still yields plain digits.
        return resultado is null or DBNull
            ? representantePadrao
            : Convert.ToString(
                resultado,
                CultureInfo.InvariantCulture)!;
    }

    /// <summary>
    /// Copies every field of a generated identity onto the order so DefinirParametros writes them
    /// in the insert.
    /// </summary>
    private static void AplicarIdentidade(
        Pedido pedido,
        PedidoIdentidade identidade)
    {
        pedido.PedidoUid = identidade.PedidoUid;
        pedido.InstalacaoUid = identidade.InstalacaoUid;
        pedido.HostComputador = identidade.HostComputador;
        pedido.SequenciaLocal = identidade.SequenciaLocal;
        pedido.NumeroLocalArmazenado = identidade.NumeroLocal;
    }

    /// <summary>
    /// Creates parameters $p0 up to $p{quantidade-1}, each initially NULL, in ascending order so
    /// their indexes match the value array.
    /// </summary>
    private static void AdicionarParametros(
        SqliteCommand command,
        int quantidade)
    {
        for (var indice = 0; indice < quantidade; indice++)
        {
            command.Parameters.AddWithValue(
                $"$p{indice}",
                DBNull.Value);
        }
    }

    /// <summary>
    /// Binds a text parameter trimmed; null, empty or whitespace-only values become NULL instead of
    /// empty strings.
    /// </summary>
    private static void AdicionarTexto(
        SqliteCommand command,
        string nome,
        string? valor)
    {
        command.Parameters.AddWithValue(
            nome,
            string.IsNullOrWhiteSpace(valor)
                ? DBNull.Value
                : valor.Trim());
    }

    /// <summary>
    /// Maps the stored one-letter code to the enum; any other letter, including lowercase, throws
    /// instead of guessing.
    /// </summary>
    private static StatusPedido LerStatus(
        string status)
    {
        return status switch
        {
            "N" => StatusPedido.Rascunho,
            "D" => StatusPedido.Digitado,
            "T" => StatusPedido.Transferido,
            "I" => StatusPedido.Importado,
            "C" => StatusPedido.Cancelado,
            "F" => StatusPedido.Faturado,
            _ => throw new InvalidDataException(
                $"O status do pedido '{status}' é inválido.")
        };
    }

    /// <summary>
    /// Inverse of LerStatus; the two mappings must stay in sync, or a saved status could not be
    /// read back.
    /// </summary>
    private static string FormatarStatus(
        StatusPedido status)
    {
        return status switch
        {
            StatusPedido.Rascunho => "N",
            StatusPedido.Digitado => "D",
            StatusPedido.Transferido => "T",
            StatusPedido.Importado => "I",
            StatusPedido.Cancelado => "C",
            StatusPedido.Faturado => "F",
            _ => throw new InvalidDataException(
                $"O status do pedido '{status}' é inválido.")
        };
    }

    /// <summary>
    /// Parses a stored date only in the exact text format written by FormatarData. NULL, or text in
    /// any other format, such as one without milliseconds, yields null.
    /// </summary>
    private static DateTime? LerData(
        SqliteDataReader reader,
        int indice)
    {
        if (reader.IsDBNull(indice))
        {
            return null;
        }

        // No DateTimeStyles adjustments are applied, so the parsed value carries no time zone
        // conversion.
        return DateTime.TryParseExact(
            reader.GetString(indice),
            "yyyy-MM-dd HH:mm:ss.fff",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var data)
            ? data
            : null;
    }

    /// <summary>
    /// Returns the column as text, or null for SQL NULL.
    /// </summary>
    private static string? LerTexto(
        SqliteDataReader reader,
        int indice)
    {
        return reader.IsDBNull(indice)
            ? null
            : reader.GetString(indice);
    }

    /// <summary>
    /// NULL or text that does not parse as a GUID both give null, so a malformed UID reads the same
    /// as a missing one.
    /// </summary>
    private static Guid? LerGuid(
        SqliteDataReader reader,
        int indice)
    {
        if (!reader.IsDBNull(indice) &&
            Guid.TryParse(
                reader.GetString(indice),
                out var valor))
        {
            return valor;
        }

        return null;
    }

    /// <summary>
    /// Accepts integer or real storage and converts with the invariant culture; a NULL cell is not
    /// turned into zero.
    /// </summary>
    private static decimal LerDecimal(
        SqliteDataReader reader,
        int indice)
    {
        return Convert.ToDecimal(
            reader.GetValue(indice),
            CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Local time with millisecond precision in a fixed-width, year-first layout, so text order
    /// equals time order in SQL comparisons and ORDER BY.
    /// </summary>
    private static string FormatarData(DateTime data)
    {
        return data.ToString(
            "yyyy-MM-dd HH:mm:ss.fff",
            CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Same format for optional dates; null stays null so the column is stored as NULL.
    /// </summary>
    private static string? FormatarData(DateTime? data)
    {
        return data?.ToString(
            "yyyy-MM-dd HH:mm:ss.fff",
            CultureInfo.InvariantCulture);
    }
}
