/*
 * Reads and writes web sales orders in SQL Server through connections taken from the injected
 * factory. Three lookups turn order numbers into notices, status pairs or a copyable model, and
 * each opens its own connection and passes every value as a parameter. GravarAsync is the only
 * public writer. In a single serializable transaction it either returns the number already stored
 * for the order's Guid or reserves the next twelve-digit number. It then fills the OFF_ tables
 * (header, items, details, linked by the Ids each insert returns), followed by the Web_ tables
 * that the lookups read. The only shared state is the factory and the trimmed version string,
 * which goes into both headers.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using OFF.Data;
using OFF.Models;
using OFF.Services;

namespace OFF.Repositories;

public sealed class PedidoWebRepository
{
    /// <summary>
    /// Source of a new SqlConnection for each public call; every method opens and disposes its own
    /// connection, so none is kept between calls.
    /// </summary>
    private readonly SqlConnectionFactory _connectionFactory;
    /// <summary>
    /// Program version, trimmed once in the constructor; it is written to OFF_Pedido.VersaoOFF and
    /// appended to the legacy Origem text, which is why a blank value is refused up front.
    /// </summary>
    private readonly string _versaoOff;

    public PedidoWebRepository(
        SqlConnectionFactory connectionFactory,
        string versaoOff)
    {
        _connectionFactory = connectionFactory;
        // Null or whitespace-only input throws ArgumentException naming versaoOff; otherwise
        // surrounding spaces are removed, so " 2.3 " is stored as "2.3".
        _versaoOff = string.IsNullOrWhiteSpace(versaoOff)
            ? throw new ArgumentException(
                "A versão do programa deve ser informada.",
                nameof(versaoOff))
            : versaoOff.Trim();
    }

    /// <summary>
    /// Builds one notice per received PDF order, with client and representative shown as "code -
    /// name" and the OFF transmission date when one exists. Numbers are sent in batches of 200, so
    /// each command carries at most 200 parameters, and notices from earlier batches stay in the
    /// list. Throws InvalidDataException as soon as any number of a batch is not yet found in
    /// Web_Pedido, so a partial list is never returned.
    /// </summary>
    public async Task<
        IReadOnlyList<AvisoPedidoRecebido>
    > ListarIdentificacaoRecebidosAsync(
        IReadOnlyList<PdfPedidoRecebido> pedidos,
        SessaoUsuario sessao,
        CancellationToken ct = default)
    {
        // The permission check comes before the empty-input shortcut, so an unauthorized session
        // fails even when it passes no orders.
        if (!sessao.PodeAcessarPdfs)
            throw new UnauthorizedAccessException();

        List<AvisoPedidoRecebido> resultado = [];
        // No connection is opened for an empty list.
        if (pedidos.Count == 0)
            return resultado;

        await using SqlConnection
            connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(ct);

        // 450 orders, for example, run as batches of 200, 200 and 50, each with its own command
        // and reader, both disposed at the end of the iteration.
        foreach (PdfPedidoRecebido[] lote in pedidos.Chunk(200))
        {
            await using SqlCommand
                cmd = connection.CreateCommand();
            // Names run from @p0 up to at most @p199 and restart at @p0 in every batch, which
            // works because each batch builds a new command.
            string[] parametros = [..lote.Select((_p, i) => "@p" + i)];
            // CONCAT treats NULL as empty text, so a missing client or representative row still
            // yields a string such as "123 - " and GetString on columns 1 and 2 never meets NULL.
            // The LEFT JOIN on OFF_Pedido leaves column 3 NULL for orders that have no
            // transmission record.
            cmd.CommandText =
                "SELECT P.NumPed_Web,\r\n" +
                "       CONCAT(P.Codigo_Cliente, ' - ', " +
                "ISNULL(C.Razao_Social, '')),\r\n" +
                "       CONCAT(P.Codigo_Representante, ' - ', " +
                "ISNULL(R.Razao, '')),\r\n" +
                "       O.DataTransmissao\r\n" +
                "  FROM dbo.Web_Pedido P\r\n" +
                "  LEFT JOIN dbo.Web_Cliente C " +
                "ON C.CodCli_Web = P.Codigo_Cliente\r\n" +
                "  LEFT JOIN dbo.Web_Representante R " +
                "ON R.Codigo = P.Codigo_Representante\r\n" +
                "  LEFT JOIN dbo.OFF_Pedido O " +
                "ON O.NumPed_Web = P.NumPed_Web\r\n" +
                " WHERE P.NumPed_Web IN (" +
                string.Join(",", parametros) + ");";

            for (int i = 0; i < lote.Length; i++)
                Adicionar(cmd, parametros[i], lote[i].Numero);

            // Maps each order number to its received value; ToDictionary throws ArgumentException
            // if one batch holds the same Numero twice.
            var datas = lote.ToDictionary(
                p => p.Numero,
                p => p.Recebido);
            await using SqlDataReader reader =
                await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // The database value is normalised to twelve digits: "4711 " becomes
                // "000000004711", the same width as the D12 text produced by GerarNumeroWebAsync.
                // The dictionary lookup below only succeeds if Numero has that same form;
                // otherwise it throws KeyNotFoundException.
                string numero = reader.GetString(0)
                    .Trim()
                    .PadLeft(12, '0');
                resultado.Add(new AvisoPedidoRecebido(
                    numero,
                    reader.GetString(1).Trim(),
                    reader.GetString(2).Trim(),
                    datas[numero],
                    false,
                    reader.IsDBNull(3)
                        ? null
                        : reader.GetDateTime(3)));
            }

            // Checks every order of the batch against all notices gathered so far. One missing
            // number discards the whole result by throwing, with a message saying the lookup will
            // be repeated.
            if (lote.Any(p => !resultado.Any(r =>
                r.Numero == p.Numero)))
            {
                throw new InvalidDataException(
                    "Aguardando identificação dos pedidos " +
                    "na web. A consulta será repetida.");
            }
        }

        return resultado;
    }

    /// <summary>
    /// Loads an existing web order as a template: header fields from Web_Pedido plus OFF_Pedido
    /// flags, then its product lines from Web_ListaPV. Only an administrator, or the representative
    /// whose trimmed code matches the order, can load it. Cancelled orders and orders without
    /// usable lines are refused with InvalidOperationException.
    /// </summary>
    public async Task<PedidoWebModelo> ObterModeloAsync(
        string numeroWeb,
        SessaoUsuario sessao,
        CancellationToken cancellationToken = default)
    {
        // Null becomes empty and fails the check below. Only ASCII digits 0-9 pass, so "12a" or
        // "-5" are refused before any connection opens.
        numeroWeb = numeroWeb?.Trim() ?? "";
        if (numeroWeb.Length == 0 ||
            numeroWeb.Any(c => !char.IsAsciiDigit(c)))
        {
            throw new InvalidDataException(
                "Informe um número de pedido web válido.");
        }

        await using SqlConnection connection =
            _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);
        await using SqlCommand command = connection.CreateCommand();
        // When @administrador is 1 the representative filter is skipped. Otherwise both sides are
        // trimmed so that padded codes still match. A missing order and another representative's
        // order produce the same error below.
        command.CommandText =
            "SELECT TOP (1)\r\n" +
            "       P.NumPed_Web, P.Codigo_Cliente, " +
            "P.Codigo_Representante,\r\n" +
            "       ISNULL(P.Status, ''), " +
            "ISNULL(P.TipoVenda, '01'),\r\n" +
            "       ISNULL(P.Modelo, '01'), " +
            "ISNULL(P.CondPag, ''),\r\n" +
            "       P.Comprador, P.Observacao,\r\n" +
            "       ISNULL(P.CobrarFrete, 0), " +
            "ISNULL(P.Ped_RY, 0),\r\n" +
            "       ISNULL(O.Brinde, 0), " +
            "ISNULL(O.Inclusao, 0)\r\n" +
            "  FROM dbo.Web_Pedido P\r\n" +
            "  LEFT JOIN dbo.OFF_Pedido O " +
            "ON O.NumPed_Web = P.NumPed_Web\r\n" +
            " WHERE P.NumPed_Web = @numeroWeb\r\n" +
            "   AND (@administrador = 1 OR\r\n" +
            "        LTRIM(RTRIM(P.Codigo_Representante)) = " +
            "@representante);";
        Adicionar(command, "@numeroWeb", numeroWeb);
        Adicionar(command,
            "@administrador",
            sessao.PerfilAdministrador);
        Adicionar(command,
            "@representante",
            sessao.CodRepr.Trim());

        await using SqlDataReader reader =
            await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            throw new InvalidOperationException(
                "Pedido não encontrado ou pertencente a outro " +
                "representante.");
        }

        // Columns are read by position, so these indexes must follow the SELECT list above. ISNULL
        // in the query already supplies defaults for status, sale type, model and payment
        // condition.
        string numero = Convert.ToString(reader.GetValue(0))
            ?.Trim() ?? numeroWeb;
        string cliente = Convert.ToString(reader.GetValue(1))
            ?.Trim() ?? "";
        string representante = Convert.ToString(
            reader.GetValue(2))?.Trim() ?? "";
        // Status is upper-cased so that a lower-case "c" is also treated as cancelled below.
        string status = Convert.ToString(reader.GetValue(3))
            ?.Trim().ToUpperInvariant() ?? "";
        string tipoVenda = Convert.ToString(reader.GetValue(4))
            ?.Trim() ?? "01";
        string modelo = Convert.ToString(reader.GetValue(5))
            ?.Trim() ?? "01";
        string condicao = Convert.ToString(reader.GetValue(6))
            ?.Trim() ?? "";
        // Buyer and note keep a database NULL as null instead of turning it into empty text.
        string? comprador = reader.IsDBNull(7)
            ? null
            : Convert.ToString(reader.GetValue(7))?.Trim();
        string? observacao = reader.IsDBNull(8)
            ? null
            : Convert.ToString(reader.GetValue(8))?.Trim();
        // CobrarFrete and Ped_RY are read back as baixoTeor and especial, the same column pairing
        // that InserirPedidoLegadoAsync writes. ISNULL turns the OFF_Pedido flags into 0 when no
        // OFF row exists, and 0 is read here as false.
        bool baixoTeor = Convert.ToBoolean(reader.GetValue(9));
        bool especial = Convert.ToBoolean(reader.GetValue(10));
        bool brinde = Convert.ToBoolean(reader.GetValue(11));
        bool inclusao = Convert.ToBoolean(reader.GetValue(12));
        // The first reader is closed explicitly before the same command runs a second query,
        // because a connection without MARS allows only one open reader at a time; the await using
        // at scope end then has nothing left to close.
        await reader.DisposeAsync();

        // Cancellation is checked only after the header has been read, so a cancelled order gets
        // its own message, distinct from the not-found one.
        if (status == "C")
        {
            throw new InvalidOperationException(
                "O pedido está cancelado na web e não pode " +
                "ser usado como modelo.");
        }

        // Clearing removes the three header parameters; only @numeroWeb is needed again, and it is
        // re-added below.
        command.Parameters.Clear();
        // Lines whose ItemKit is '00' are skipped, while NULL counts as '' and is kept. Only lines
        // with a matching Web_ItemPed row are returned, ordered by item and then kit. Column 0 is
        // the first six characters of the trimmed product code: "123456AZ" gives reference
        // "123456" and full product "123456AZ".
        command.CommandText =
            "SELECT LEFT(LTRIM(RTRIM(L.CodProd)), 6),\r\n" +
            "       LTRIM(RTRIM(L.CodProd)), CONVERT(int, L.Qtd)\r\n" +
            "  FROM dbo.Web_ListaPV L\r\n" +
            " WHERE L.NumPed_Web = @numeroWeb\r\n" +
            "   AND ISNULL(L.ItemKit, '') <> '00'\r\n" +
            "   AND EXISTS (\r\n" +
            "       SELECT 1 FROM dbo.Web_ItemPed I\r\n" +
            "        WHERE I.NumPed_Web = L.NumPed_Web\r\n" +
            "          AND I.ItemPed = L.ItemPed)\r\n" +
            " ORDER BY L.ItemPed, L.ItemKit;";
        Adicionar(command, "@numeroWeb", numeroWeb);
        List<PedidoWebModeloProduto> produtos = [];
        await using SqlDataReader detalhes =
            await command.ExecuteReaderAsync(cancellationToken);
        while (await detalhes.ReadAsync(cancellationToken))
        {
            string referencia = detalhes.GetString(0).Trim();
            string produto = detalhes.GetString(1).Trim();
            int quantidade = detalhes.GetInt32(2);
            // Codes shorter than six characters and non-positive quantities are dropped without
            // error; for example "12345" gives a five-character reference and is skipped.
            if (referencia.Length == 6 && quantidade > 0)
            {
                produtos.Add(new PedidoWebModeloProduto(
                    referencia,
                    produto,
                    quantidade));
            }
        }

        // An order whose lines were all filtered out fails here instead of returning a model with
        // no products.
        if (produtos.Count == 0)
        {
            throw new InvalidOperationException(
                "O pedido web não possui itens detalhados " +
                "disponíveis para cópia.");
        }

        return new PedidoWebModelo(
            numero,
            cliente,
            representante,
            status,
            tipoVenda,
            modelo,
            condicao,
            comprador,
            observacao,
            baixoTeor,
            especial,
            brinde,
            inclusao,
            produtos);
    }

    /// <summary>
    /// Persists a finished order and returns its twelve-digit web number. The whole write runs in
    /// one serializable transaction: an idempotency check on PedidoUid, then number generation,
    /// then the OFF_ tables, then the Web_ tables, with one commit at the end. If any step throws,
    /// the commit is never reached and disposing the transaction rolls back every insert, so no
    /// half-written order remains.
    /// </summary>
    public async Task<string> GravarAsync(
        PedidoTransmissao pedido,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pedido);
        // Buyer validation and the item checks both run before a connection is opened.
        CompradorPedidoValidacao.Validar(
            pedido.Comprador,
            pedido.NumeroLocal);
        // Both collections are required: Itens feed OFF_PedidoItem and Web_ItemPed, while ListaPv
        // feeds Web_ListaPV, which ObterModeloAsync reads when the order is later copied.
        if (pedido.Itens.Count == 0 || pedido.ListaPv.Count == 0)
        {
            throw new InvalidDataException(
                "O pedido não possui itens preparados " +
                "para transmissão.");
        }

        await using SqlConnection connection =
            _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);
        using SqlTransaction transaction =
            connection.BeginTransaction(IsolationLevel.Serializable);

        // A repeat call with the same PedidoUid returns the number stored the first time and
        // writes nothing. The lookup takes update and range locks, so a concurrent call for the
        // same Guid waits until this transaction ends.
        string? existente = await ObterNumeroExistenteAsync(
            connection,
            transaction,
            pedido.PedidoUid,
            cancellationToken);
        if (existente is not null)
        {
            // This commit only ends the transaction and releases its locks, since nothing was
            // written.
            await transaction.CommitAsync(cancellationToken);
            return existente;
        }

        // Number generation locks Web_Pedido exclusively until commit. From here on concurrent
        // transmissions are serialized and cannot receive the same number.
        string numeroWeb = await GerarNumeroWebAsync(
            connection,
            transaction,
            cancellationToken);
        // The header's identity is the parent key for every item row, and each item's identity is
        // the parent key for its detail rows, so these inserts must run in this nested order.
        long pedidoWebId = await InserirPedidoOffAsync(
            connection,
            transaction,
            pedido,
            numeroWeb,
            cancellationToken);

        foreach (PedidoTransmissaoItem item in pedido.Itens)
        {
            long pedidoItemId = await InserirItemOffAsync(
                connection,
                transaction,
                pedidoWebId,
                item,
                cancellationToken);
            foreach (PedidoTransmissaoItemDetalhe detalhe in item.Detalhes)
            {
                await InserirDetalheOffAsync(
                    connection,
                    transaction,
                    pedidoItemId,
                    detalhe,
                    cancellationToken);
            }
        }

        // The legacy header is written before its items and list rows, all keyed by numeroWeb
        // rather than by the OFF identities.
        await InserirPedidoLegadoAsync(
            connection,
            transaction,
            pedido,
            numeroWeb,
            cancellationToken);
        foreach (PedidoTransmissaoItem item in pedido.Itens)
        {
            await InserirItemLegadoAsync(
                connection,
                transaction,
                numeroWeb,
                item,
                cancellationToken);
        }

        foreach (PedidoTransmissaoListaPv detalhe in pedido.ListaPv)
        {
            await InserirListaPvLegadaAsync(
                connection,
                transaction,
                numeroWeb,
                detalhe,
                cancellationToken);
        }

        await transaction.CommitAsync(cancellationToken);
        return numeroWeb;
    }

    /// <summary>
    /// Returns number and status for each web order found. Numbers not present in Web_Pedido are
    /// simply absent, and rows come in whatever order the server returns, since there is no ORDER
    /// BY. Input numbers are trimmed before binding, and a NULL status stays null.
    /// </summary>
    public async Task<
        IReadOnlyList<PedidoStatusWeb>
    > ListarStatusAsync(
        IReadOnlyCollection<string> numerosWeb,
        CancellationToken cancellationToken = default)
    {
        // Empty input returns without opening a connection, because an IN list with no items is
        // not valid SQL.
        if (numerosWeb.Count == 0)
            return Array.Empty<PedidoStatusWeb>();

        await using SqlConnection connection =
            _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);
        await using SqlCommand command = connection.CreateCommand();
        // Each number gets a positional name: {"10", "11"} becomes "IN (@p0, @p1)", bound to "10"
        // and "11".
        var parametros = numerosWeb
            .Select((numero, indice) =>
                new { numero, nome = "@p" + indice })
            .ToArray();
        command.CommandText =
            "SELECT NumPed_Web, Status\r\n" +
            "  FROM dbo.Web_Pedido\r\n" +
            " WHERE NumPed_Web IN (" +
            string.Join(", ", parametros.Select(x => x.nome)) +
            ");";
        foreach (var parametro in parametros)
        {
            Adicionar(
                command,
                parametro.nome,
                parametro.numero.Trim());
        }

        var resultado = new List<PedidoStatusWeb>();
        await using SqlDataReader reader =
            await command.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            resultado.Add(new PedidoStatusWeb(
                reader.GetString(0).Trim(),
                reader.IsDBNull(1)
                    ? null
                    : reader.GetString(1).Trim()));
        }

        return resultado;
    }

    /// <summary>
    /// Finds the web number already saved for a PedidoUid. UPDLOCK with HOLDLOCK holds the lock
    /// until the transaction ends, including the range of a key that is not there yet, so two calls
    /// with the same Guid cannot both see "not found" and both insert.
    /// </summary>
    private static async Task<string?> ObterNumeroExistenteAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        Guid pedidoUid,
        CancellationToken cancellationToken)
    {
        await using SqlCommand command = connection.CreateCommand();
        // A command on a connection with an open local transaction must be enlisted in it;
        // SqlClient rejects the command otherwise.
        command.Transaction = transaction;
        command.CommandText =
            "SELECT NumPed_Web\r\n" +
            "  FROM dbo.OFF_Pedido WITH (UPDLOCK, HOLDLOCK)\r\n" +
            " WHERE PedidoUid = @pedidoUid;";
        Adicionar(command, "@pedidoUid", pedidoUid);
        object? valor = await command.ExecuteScalarAsync(
            cancellationToken);
        // ExecuteScalar gives null when no row matches and DBNull when the column is NULL; both
        // mean no existing number.
        return valor is null or DBNull
            ? null
            : Convert.ToString(valor)?.Trim();
    }

    /// <summary>
    /// The next number is the numeric maximum of NumPed_Web plus one, or 1 for an empty table: a
    /// maximum of "000000000041" gives 42, returned as "000000000042". TABLOCKX with HOLDLOCK keeps
    /// an exclusive table lock until commit, blocking other readers and writers of Web_Pedido for
    /// the rest of the transaction. Every stored NumPed_Web must convert to bigint, or the query
    /// fails.
    /// </summary>
    private static async Task<string> GerarNumeroWebAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        CancellationToken cancellationToken)
    {
        await using SqlCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT ISNULL(MAX(CONVERT(bigint, NumPed_Web)), 0) + 1\r\n" +
            "  FROM dbo.Web_Pedido WITH (TABLOCKX, HOLDLOCK);";
        long proximo = Convert.ToInt64(
            await command.ExecuteScalarAsync(cancellationToken));
        // Twelve digits is the width of the D12 text; a number above 999,999,999,999 would format
        // to thirteen characters.
        if (proximo is < 1 or > 999_999_999_999L)
        {
            throw new InvalidOperationException(
                "A numeração Web de pedidos atingiu o limite.");
        }

        return proximo.ToString("D12");
    }

    /// <summary>
    /// Inserts the OFF_Pedido header and returns its new Id through OUTPUT INSERTED.Id. Status is
    /// fixed to 'TRANSMITIDO', and both the transmission and change dates come from the server
    /// clock through GETDATE(). The version string is the only instance state used, which is why
    /// this method is not static.
    /// </summary>
    private async Task<long> InserirPedidoOffAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        PedidoTransmissao pedido,
        string numeroWeb,
        CancellationToken cancellationToken)
    {
        const string sql =
            "INSERT INTO dbo.OFF_Pedido (\r\n" +
            "    PedidoUid, InstalacaoUid, HostComputador,\r\n" +
            "    SequenciaLocal, NumeroLocal, NumPed_Web,\r\n" +
            "    GrupoFinalizacao, PedidoOrigemUid,\r\n" +
            "    CodigoCliente, CodigoRepresentante,\r\n" +
            "    CodigoRepresentanteAutenticado, Comprador,\r\n" +
            "    UsuarioAutenticado, UsuarioOperacao,\r\n" +
            "    ModeloPedido, TabelaCodigo, TabelaPercentual,\r\n" +
            "    FormaPagamento, CondPag, DescontoPercentual,\r\n" +
            "    Observacao, BaixoTeor, PedidoEspecial,\r\n" +
            "    Brinde, Inclusao, PedidoCopiado,\r\n" +
            "    TratativaFinanceira, FinanceiroSnapshot,\r\n" +
            "    ValorBruto, ValorDesconto, ValorTotalSemIpi,\r\n" +
            "    ValorIpi, ValorTotalComIpi, Status,\r\n" +
            "    DataCriacaoLocal, DataFinalizacaoLocal,\r\n" +
            "    DataTransmissao, DataAlteracao, VersaoOFF\r\n" +
            ")\r\n" +
            "OUTPUT INSERTED.Id\r\n" +
            "VALUES (\r\n" +
            "    @pedidoUid, @instalacaoUid, @host,\r\n" +
            "    @sequenciaLocal, @numeroLocal, @numeroWeb,\r\n" +
            "    @grupo, @pedidoOrigemUid,\r\n" +
            "    @cliente, @representante,\r\n" +
            "    @representanteAutenticado, @comprador,\r\n" +
            "    @usuarioAutenticado, @usuarioOperacao,\r\n" +
            "    @modelo, @tabela, @tabelaPercentual,\r\n" +
            "    @formaPagamento, @condPag, @descontoPercentual,\r\n" +
            "    @observacao, @baixoTeor, @especial,\r\n" +
            "    @brinde, @inclusao, @copiado,\r\n" +
            "    @tratativa, @financeiroSnapshot,\r\n" +
            "    @valorBruto, @valorDesconto, @totalSemIpi,\r\n" +
            "    @valorIpi, @totalComIpi, 'TRANSMITIDO',\r\n" +
            "    @dataCriacao, @dataFinalizacao,\r\n" +
            "    GETDATE(), GETDATE(), @versao\r\n" +
            ");";

        await using SqlCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        Adicionar(command, "@pedidoUid", pedido.PedidoUid);
        Adicionar(command, "@instalacaoUid", pedido.InstalacaoUid);
        Adicionar(command, "@host", pedido.HostComputador);
        Adicionar(command, "@sequenciaLocal", pedido.SequenciaLocal);
        Adicionar(command, "@numeroLocal", pedido.NumeroLocal);
        Adicionar(command, "@numeroWeb", numeroWeb);
        Adicionar(command, "@grupo", pedido.GrupoFinalizacao);
        Adicionar(command, "@pedidoOrigemUid", pedido.PedidoOrigemUid);
        Adicionar(command, "@cliente", pedido.CodigoCliente);
        Adicionar(command, "@representante", pedido.CodigoRepresentante);
        Adicionar(
            command,
            "@representanteAutenticado",
            pedido.CodigoRepresentanteAutenticado);
        Adicionar(command, "@comprador", pedido.Comprador);
        Adicionar(command, "@usuarioAutenticado", pedido.UsuarioAutenticado);
        Adicionar(command, "@usuarioOperacao", pedido.UsuarioOperacao);
        Adicionar(command, "@modelo", pedido.ModeloPedido);
        Adicionar(command, "@tabela", pedido.TabelaCodigo);
        Adicionar(command, "@tabelaPercentual", pedido.TabelaPercentual);
        Adicionar(command, "@formaPagamento", pedido.FormaPagamento);
        Adicionar(command, "@condPag", pedido.CondPag);
        Adicionar(command, "@descontoPercentual", pedido.DescontoPercentual);
        Adicionar(command, "@observacao", pedido.Observacao);
        Adicionar(command, "@baixoTeor", pedido.BaixoTeor);
        Adicionar(command, "@especial", pedido.PedidoEspecial);
        Adicionar(command, "@brinde", pedido.Brinde);
        Adicionar(command, "@inclusao", pedido.Inclusao);
        Adicionar(command, "@copiado", pedido.PedidoCopiado);
        Adicionar(command, "@tratativa", pedido.TratativaFinanceira);
        Adicionar(command, "@financeiroSnapshot", pedido.FinanceiroSnapshot);
        Adicionar(command, "@valorBruto", pedido.ValorBruto);
        Adicionar(command, "@valorDesconto", pedido.ValorDesconto);
        Adicionar(command, "@totalSemIpi", pedido.ValorTotalSemIpi);
        Adicionar(command, "@valorIpi", pedido.ValorIpi);
        Adicionar(command, "@totalComIpi", pedido.ValorTotalComIpi);
        Adicionar(command, "@dataCriacao", pedido.DataCriacaoLocal);
        Adicionar(command, "@dataFinalizacao", pedido.DataFinalizacaoLocal);
        Adicionar(command, "@versao", _versaoOff);
        // ExecuteScalar reads the single OUTPUT value, and Convert.ToInt64 turns it into the key
        // that InserirItemOffAsync receives.
        object? id = await command.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt64(id);
    }

    /// <summary>
    /// Inserts one OFF_PedidoItem row with the prices and totals already held in the item,
    /// computing none here, and returns its Id as the parent key for the detail rows.
    /// </summary>
    private static async Task<long> InserirItemOffAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        long pedidoId,
        PedidoTransmissaoItem item,
        CancellationToken cancellationToken)
    {
        const string sql =
            "INSERT INTO dbo.OFF_PedidoItem (\r\n" +
            "    PedidoId, Sequencia, ItemDigitado,\r\n" +
            "    ReferenciaNormal, ReferenciaBaixoTeor,\r\n" +
            "    ReferenciaUtilizada, Colecao, CodTer, Marca, Promocao, Outlet,\r\n" +
            "    Quantidade, PrecoBaseNormal, PrecoBaseBaixoTeor,\r\n" +
            "    PrecoBaseUtilizado, TabelaPercentual, ValorAcrescimo,\r\n" +
            "    PrecoUnitario, ValorBruto, DescontoPercentual,\r\n" +
            "    ValorDesconto, ValorSemIpi, PercentualIpi,\r\n" +
            "    ValorIpi, ValorTotal\r\n" +
            ")\r\n" +
            "OUTPUT INSERTED.Id\r\nVALUES (\r\n" +
            "    @pedidoId, @sequencia, @itemDigitado,\r\n" +
            "    @referenciaNormal, @referenciaBaixo,\r\n" +
            "    @referenciaUtilizada, @colecao, @codTer, @marca, @promocao, @outlet,\r\n" +
            "    @quantidade, @precoBaseNormal, @precoBaseBaixo,\r\n" +
            "    @precoBaseUtilizado, @tabelaPercentual, @valorAcrescimo,\r\n" +
            "    @precoUnitario, @valorBruto, @descontoPercentual,\r\n" +
            "    @valorDesconto, @valorSemIpi, @percentualIpi,\r\n" +
            "    @valorIpi, @valorTotal\r\n" +
            ");";
        await using SqlCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        Adicionar(command, "@pedidoId", pedidoId);
        Adicionar(command, "@sequencia", item.Sequencia);
        Adicionar(command, "@itemDigitado", item.ItemDigitado);
        Adicionar(command, "@referenciaNormal", item.ReferenciaNormal);
        Adicionar(command, "@referenciaBaixo", item.ReferenciaBaixoTeor);
        Adicionar(command, "@referenciaUtilizada", item.ReferenciaUtilizada);
        Adicionar(command, "@colecao", item.Colecao);
        Adicionar(command, "@codTer", item.CodTer);
        Adicionar(command, "@marca", item.Marca);
        Adicionar(command, "@promocao", item.Promocao);
        Adicionar(command, "@outlet", item.Outlet);
        Adicionar(command, "@quantidade", item.Quantidade);
        Adicionar(command, "@precoBaseNormal", item.PrecoBaseNormal);
        Adicionar(command, "@precoBaseBaixo", item.PrecoBaseBaixoTeor);
        Adicionar(command, "@precoBaseUtilizado", item.PrecoBaseUtilizado);
        Adicionar(command, "@tabelaPercentual", item.TabelaPercentual);
        Adicionar(command, "@valorAcrescimo", item.ValorAcrescimo);
        Adicionar(command, "@precoUnitario", item.PrecoUnitario);
        Adicionar(command, "@valorBruto", item.ValorBruto);
        Adicionar(command, "@descontoPercentual", item.DescontoPercentual);
        Adicionar(command, "@valorDesconto", item.ValorDesconto);
        Adicionar(command, "@valorSemIpi", item.ValorSemIpi);
        Adicionar(command, "@percentualIpi", item.PercentualIpi);
        Adicionar(command, "@valorIpi", item.ValorIpi);
        Adicionar(command, "@valorTotal", item.ValorTotal);
        object? id = await command.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt64(id);
    }

    /// <summary>
    /// Inserts one OFF_PedidoItemDetalhe row under the given item Id, copying the detail's values
    /// as they are; no Id is read back.
    /// </summary>
    private static async Task InserirDetalheOffAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        long pedidoItemId,
        PedidoTransmissaoItemDetalhe detalhe,
        CancellationToken cancellationToken)
    {
        const string sql =
            "INSERT INTO dbo.OFF_PedidoItemDetalhe (\r\n" +
            "    PedidoItemId, Sequencia, Produto,\r\n" +
            "    ReferenciaNormal, ReferenciaBaixoTeor,\r\n" +
            "    ReferenciaUtilizada, Banho, CodBanho,\r\n" +
            "    Tamanho, Acabamento, CodTer, Marca, Promocao, Outlet,\r\n" +
            "    Peso, Quantidade, PrecoBaseNormal,\r\n" +
            "    PrecoBaseBaixoTeor, PrecoBaseUtilizado\r\n" +
            ")\r\nVALUES (\r\n" +
            "    @pedidoItemId, @sequencia, @produto,\r\n" +
            "    @referenciaNormal, @referenciaBaixo,\r\n" +
            "    @referenciaUtilizada, @banho, @codBanho,\r\n" +
            "    @tamanho, @acabamento, @codTer, @marca, @promocao, @outlet,\r\n" +
            "    @peso, @quantidade, @precoBaseNormal,\r\n" +
            "    @precoBaseBaixo, @precoBaseUtilizado\r\n" +
            ");";
        await using SqlCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        Adicionar(command, "@pedidoItemId", pedidoItemId);
        Adicionar(command, "@sequencia", detalhe.Sequencia);
        Adicionar(command, "@produto", detalhe.Produto);
        Adicionar(command, "@referenciaNormal", detalhe.ReferenciaNormal);
        Adicionar(command, "@referenciaBaixo", detalhe.ReferenciaBaixoTeor);
        Adicionar(
            command,
            "@referenciaUtilizada",
            detalhe.ReferenciaUtilizada);
        Adicionar(command, "@banho", detalhe.Banho);
        Adicionar(command, "@codBanho", detalhe.CodBanho);
        Adicionar(command, "@tamanho", detalhe.Tamanho);
        Adicionar(command, "@acabamento", detalhe.Acabamento);
        Adicionar(command, "@codTer", detalhe.CodTer);
        Adicionar(command, "@marca", detalhe.Marca);
        Adicionar(command, "@promocao", detalhe.Promocao);
        Adicionar(command, "@outlet", detalhe.Outlet);
        Adicionar(command, "@peso", detalhe.Peso);
        Adicionar(command, "@quantidade", detalhe.Quantidade);
        Adicionar(command, "@precoBaseNormal", detalhe.PrecoBaseNormal);
        Adicionar(
            command,
            "@precoBaseBaixo",
            detalhe.PrecoBaseBaixoTeor);
        Adicionar(
            command,
            "@precoBaseUtilizado",
            detalhe.PrecoBaseUtilizado);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    private async Task InserirPedidoLegadoAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        PedidoTransmissao pedido,
        string numeroWeb,
        CancellationToken cancellationToken)
    {
        const string sql =
            "INSERT INTO dbo.Web_Pedido (\r\n" +
            "    NumPed_Web, NumPed_Asix, NumLancto_Asix,\r\n" +
            "    TipoVenda, Modelo, Codigo_Cliente,\r\n" +
            "    Codigo_Representante, SeuPedido, Status,\r\n" +
            "    Data_Cadastro, CondPag, Vlr_Total,\r\n" +
            "    Vlr_Total_Liquido, Observacao, CobrarFrete,\r\n" +
            "    Codigo_Empresa, Comprador, Impresso, Ped_RY,\r\n" +
            "    PodeAlterar, Encomenda, ObsInterna, Origem,\r\n" +
            "    ObservacaoOld\r\n" +
            ")\r\nVALUES (\r\n" +
            "    @numeroWeb, NULL, NULL,\r\n" +
            "    @tipoVenda, @modelo, @cliente,\r\n" +
            "    @representante, @numeroWeb, @status,\r\n" +
            "    CONVERT(date, GETDATE()), @condPag, @valorSemIpi,\r\n" +
            "    @valorComIpi, @observacao, @baixoTeor,\r\n" +
            "    NULL, @comprador, @copiado, @especial,\r\n" +
            "    1, 0, NULL, @origem, @observacao\r\n" +
            ");";

        // Vlr_Total is the plain sum of item gross values. Vlr_Total_Liquido adds each item's IPI
        // rounded to cents on its own, the same formula InserirItemLegadoAsync uses for
        // Valor_Item_Liq, so the header equals the sum of its item rows. For example, two items of
        // 10.05 at 5% each get IPI 0.5025, rounded to 0.50, for a total of 21.10; rounding once
        // over 20.10 would give 1.01 and 21.11.
        decimal totalBruto = pedido.Itens.Sum(item => item.ValorBruto);
        decimal totalLiquido = pedido.Itens.Sum(item =>
            item.ValorBruto +
            Arredondar(item.ValorBruto *
                item.PercentualIpi / 100m));
        await using SqlCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        Adicionar(command, "@numeroWeb", numeroWeb);
        Adicionar(command, "@tipoVenda", pedido.TabelaCodigo);
        Adicionar(command, "@modelo", pedido.ModeloPedido);
        Adicionar(command, "@cliente", pedido.CodigoCliente);
        Adicionar(
            command,
            "@representante",
            pedido.CodigoRepresentante);
        // Profile 7 stores status "C" and any other profile stores "D". ObterModeloAsync refuses
        // "C" orders as cancelled, so orders saved under profile 7 cannot later be loaded as
        // templates.
        Adicionar(
            command,
            "@status",
            pedido.PerfilAutenticado == 7 ? "C" : "D");
        Adicionar(command, "@condPag", pedido.CondPag);
        Adicionar(command, "@valorSemIpi", totalBruto);
        Adicionar(command, "@valorComIpi", totalLiquido);
        Adicionar(command, "@observacao", pedido.Observacao);
        Adicionar(command, "@baixoTeor", pedido.BaixoTeor);
        Adicionar(command, "@comprador", pedido.Comprador);
        Adicionar(command, "@copiado", pedido.PedidoCopiado);
        Adicionar(command, "@especial", pedido.PedidoEspecial);
        // Origem is a fixed label followed by the trimmed version string.
        Adicionar(command, "@origem", "TORTEDOR v." + _versaoOff);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Writes one Web_ItemPed line keyed by numeroWeb and the item's legacy line number. Discount
    /// percent and value are fixed at 0, and the product code written is ReferenciaUtilizada.
    /// </summary>
    private static async Task InserirItemLegadoAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        string numeroWeb,
        PedidoTransmissaoItem item,
        CancellationToken cancellationToken)
    {
        const string sql =
            "INSERT INTO dbo.Web_ItemPed (\r\n" +
            "    NumPed_Web, NumPed_Asix, NumLancto_Asix,\r\n" +
            "    ItemPed, CodigoProduto, Compl1, Qtde,\r\n" +
            "    PrVenda_Unitario, PrVenda_Unitario_Liq,\r\n" +
            "    Porcent_Desconto, Valor_Item, Valor_Desconto,\r\n" +
            "    Valor_Item_Liq, ListaPreco, FretenoItem,\r\n" +
            "    Porcent_Acrescimo, Valor_Acrescimo,\r\n" +
            "    Porcent_Ipi, Valor_Ipi, Marca\r\n" +
            ")\r\nVALUES (\r\n" +
            "    @numeroWeb, NULL, NULL,\r\n" +
            "    @itemPed, @produto, NULL, @quantidade,\r\n" +
            "    @precoUnitario, @precoLiquido,\r\n" +
            "    0, @valorItem, 0,\r\n" +
            "    @valorTotal, @listaPreco, 0,\r\n" +
            "    @percentualAcrescimo, @valorAcrescimo,\r\n" +
            "    @percentualIpi, @valorIpi, @marca\r\n" +
            ");";

        // IPI is rounded to cents before the line total is formed, and the net unit price is that
        // total divided by quantity, rounded again. For example, gross 105.00 at 10% gives IPI
        // 10.50 and a total of 115.50; over 4 units that is 28.875, stored as 28.88. A Quantidade
        // of zero makes the decimal division throw DivideByZeroException, which rolls back the
        // whole order in GravarAsync.
        decimal valorIpi = Arredondar(
            item.ValorBruto * item.PercentualIpi / 100m);
        decimal valorBrutoComIpi = item.ValorBruto + valorIpi;
        decimal liquido = Arredondar(
            valorBrutoComIpi / item.Quantidade);
        await using SqlCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        Adicionar(command, "@numeroWeb", numeroWeb);
        Adicionar(command, "@itemPed", item.ItemPedLegado);
        Adicionar(command, "@produto", item.ReferenciaUtilizada);
        Adicionar(command, "@quantidade", item.Quantidade);
        Adicionar(command, "@precoUnitario", item.PrecoUnitario);
        Adicionar(command, "@precoLiquido", liquido);
        Adicionar(command, "@valorItem", item.ValorBruto);
        Adicionar(command, "@valorTotal", valorBrutoComIpi);
        Adicionar(command, "@listaPreco", item.ListaPrecoLegada);
        Adicionar(
            command,
            "@percentualAcrescimo",
            item.TabelaPercentual);
        Adicionar(command, "@valorAcrescimo", item.ValorAcrescimo);
        Adicionar(command, "@percentualIpi", item.PercentualIpi);
        Adicionar(command, "@valorIpi", valorIpi);
        Adicionar(command, "@marca", item.Marca);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Writes one Web_ListaPV row. ObterModeloAsync later copies it only if its ItemPed matches a
    /// line written by InserirItemLegadoAsync and its ItemKit is not '00'. NumPed_Asix and
    /// NumLancto_Asix receive empty strings here, while the other legacy inserts send NULL.
    /// </summary>
    private static async Task InserirListaPvLegadaAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        string numeroWeb,
        PedidoTransmissaoListaPv detalhe,
        CancellationToken cancellationToken)
    {
        const string sql =
            "INSERT INTO dbo.Web_ListaPV (\r\n" +
            "    NumPed_Web, NumPed_Asix, NumLancto_Asix,\r\n" +
            "    ItemKit, ItemPed, CodProd, Qtd, Marca\r\n" +
            ")\r\nVALUES (\r\n" +
            "    @numeroWeb, '', '',\r\n" +
            "    @itemKit, @itemPed, @produto, @quantidade, @marca\r\n" +
            ");";
        await using SqlCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        Adicionar(command, "@numeroWeb", numeroWeb);
        Adicionar(command, "@itemKit", detalhe.ItemKit);
        Adicionar(command, "@itemPed", detalhe.ItemPed);
        Adicionar(command, "@produto", detalhe.CodigoProduto);
        Adicionar(command, "@quantidade", detalhe.Quantidade);
        Adicionar(command, "@marca", detalhe.Marca);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Shared parameter helper. AddWithValue infers the SQL type from the runtime type of the
    /// value. A C# null is replaced by DBNull.Value, because a parameter whose Value is null counts
    /// as not supplied and the command fails. A name used twice in the SQL text needs only one
    /// parameter.
    /// </summary>
    private static void Adicionar(
        SqlCommand command,
        string nome,
        object? valor)
    {
        command.Parameters.AddWithValue(
            nome,
            valor ?? DBNull.Value);
    }

    /// <summary>
    /// Rounds to two decimals with halves away from zero: 0.125 becomes 0.13 and -0.125 becomes
    /// -0.13, where the default banker's rounding would give 0.12. Used for the IPI and net unit
    /// values derived for the legacy tables.
    /// </summary>
    private static decimal Arredondar(decimal valor) =>
        decimal.Round(
            valor,
            2,
            MidpointRounding.AwayFromZero);
}
