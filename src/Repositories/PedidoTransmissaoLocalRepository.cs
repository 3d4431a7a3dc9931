/*
 * Builds the payload sent for one locally stored order, either before its first transmission or
 * after it has been transmitted. Both public methods call the private ObterAsync, and its flag
 * chooses which validation runs and whether the client links are refreshed first. The order's
 * items are grouped into commercial lines and paired by position with the Pedido_ItemPed rows
 * written at finalization. Each pair must agree on reference and quantity before its prices are
 * computed. The representative, the author's profile and the Pedido_ListaPV rows are then added.
 * Each helper opens and disposes its own SQLite connection.
 */
using OFF.Models;
namespace OFF.Repositories;

public sealed class PedidoTransmissaoLocalRepository
{
    /// <summary>
    /// Every helper in this class opens a new connection from this factory, so no connection or
    /// transaction is kept between calls.
    /// </summary>
    private readonly Data.SqliteConnectionFactory _connectionFactory;
    private readonly PedidoLocalRepository _pedidoRepository;
    private readonly PedidoItemLocalRepository _itemRepository;
    private readonly Services.PedidoLinhaComercialService _linhaService;
    private readonly Services.PedidoCalculoService _calculoService;

    public PedidoTransmissaoLocalRepository(
        Data.SqliteConnectionFactory connectionFactory,
        PedidoLocalRepository pedidoRepository,
        PedidoItemLocalRepository itemRepository,
        Services.PedidoLinhaComercialService linhaService,
        Services.PedidoCalculoService calculoService)
    {
        _connectionFactory = connectionFactory;
        _pedidoRepository = pedidoRepository;
        _itemRepository = itemRepository;
        _linhaService = linhaService;
        _calculoService = calculoService;
    }

    /// <summary>
    /// Path for orders not yet transmitted. It runs the client-link update and the transmission
    /// check, and requires that the order passes ValidarPedido.
    /// </summary>
    public async Task<Models.PedidoTransmissao> ObterAsync(
        long pedidoIdLocal,
        CancellationToken cancellationToken = default)
    {
        return await ObterAsync(pedidoIdLocal, transmitido: false, cancellationToken);
    }

    /// <summary>
    /// Path for orders that were already transmitted. It skips the client-link update and the
    /// transmission check, and validates with ValidarPedidoTransmitido.
    /// </summary>
    public async Task<Models.PedidoTransmissao> ObterTransmitidoAsync(
        long pedidoIdLocal,
        CancellationToken cancellationToken = default)
    {
        return await ObterAsync(pedidoIdLocal, transmitido: true, cancellationToken);
    }

    private async Task<Models.PedidoTransmissao> ObterAsync(
        long pedidoIdLocal,
        bool transmitido,
        CancellationToken cancellationToken)
    {
        // The client-link update is committed in its own short transaction before the order is
        // loaded, so the read below sees whatever it wrote. It receives only the order id, with a
        // null client id.
        if (!transmitido)
        {
            using var conexao = _connectionFactory.CriarConexao();
            await conexao.OpenAsync(cancellationToken);
            using var transacao = conexao.BeginTransaction();
            await VinculoClientePedido.AtualizarNaoTransmitidosAsync(
                conexao,
                transacao,
                clienteIdLocal: null,
                pedidoIdLocal,
                cancellationToken);
            await transacao.CommitAsync(cancellationToken);
        }

        // A missing order ends the whole build with InvalidOperationException before any item is
        // read.
        var pedido = await _pedidoRepository.ObterPorIdAsync(pedidoIdLocal, cancellationToken)
            ?? throw new InvalidOperationException("O pedido não foi encontrado.");
        if (transmitido)
            ValidarPedidoTransmitido(pedido);
        else
            ValidarPedido(pedido);

        if (!transmitido)
        {
            using var conexao = _connectionFactory.CriarConexao();
            await conexao.OpenAsync(cancellationToken);
            await VinculoClientePedido.ValidarTransmissaoAsync(conexao, pedido, cancellationToken);
        }

        // The IPI percentage depends only on the order's sale type, so the same value is passed to
        // every line's calculation and stored on every item.
        var percentualIpi = Services.PedidoCalculoService.ObterPercentualIpi(pedido.TipoVendaCodigo);
        var itens = await _itemRepository.ListarAsync(pedidoIdLocal, cancellationToken);
        // Usa apenas a quantidade total final de cada linha comercial. As variações
        // são detalhes descritivos da mesma Pedido_ItemPed e nunca geram novo item nem
        // qualquer incremento ao valor do pai.
        var linhasFinalizadas = itens
            .OrderBy(static item => item.Ordem)
            .SelectMany(item => _linhaService.Agrupar(item))
            .Where(linha => linha.QuantidadeTotal > 0)
            .ToList();
        // Snapshot rows come back ordered by ItemPed as text, and lines are ordered by Ordem.
        // Lines are matched to snapshots by index, so the two lists must have the same length; a
        // different count means the finalization no longer matches the items.
        var snapshots = await ListarSnapshotsAsync(pedidoIdLocal, cancellationToken);
        if (linhasFinalizadas.Count != snapshots.Count)
        {
            throw new InvalidDataException(
                "As linhas comerciais do pedido não correspondem à finalização.");
        }

        // The teor flag picks, for every line and variation, between the normal and the low-teor
        // reference and base price.
        var baixoTeor = pedido.BaixoTeor!.Value;
        var itensTransmissao = new List<Models.PedidoTransmissaoItem>(linhasFinalizadas.Count);
        for (var indice = 0; indice < linhasFinalizadas.Count; indice++)
        {
            var linha = linhasFinalizadas[indice];
            var snapshot = snapshots[indice];
            var referencia = linha.ObterReferencia(baixoTeor);
            // The reference is compared without regard to case, and the quantity must match
            // exactly. A single mismatched pair aborts the whole payload rather than sending
            // partial data.
            if (!string.Equals(referencia, snapshot.CodigoProduto,
                    StringComparison.OrdinalIgnoreCase)
                || linha.QuantidadeTotal != snapshot.Quantidade)
            {
                throw new InvalidDataException(
                    $"A linha {snapshot.ItemPed} não corresponde aos itens finalizados.");
            }

            var calculo = _calculoService.CalcularLinha(
                linha,
                pedido.TabelaPercentual,
                pedido.DescontoPercentual,
                baixoTeor,
                percentualIpi);
            var precoBase = linha.ObterPrecoBase(baixoTeor);
            // Promotion and outlet lines report a table percentage of 0. Only outlet lines also
            // report a discount of 0 further down.
            var tabelaPercentual = linha.Promocao || linha.Outlet ? 0 : pedido.TabelaPercentual;
            // The markup is the difference between unit price and base price times the quantity,
            // rounded to cents. For example, unit 12.345, base 10 and quantity 3 give 2.345 × 3 =
            // 7.035, which rounds to 7.04.
            var valorAcrescimo = Arredondar(
                (calculo.PrecoUnitario - precoBase) * linha.QuantidadeTotal);
            // Variations with zero quantity are dropped before numbering, so detail Sequencia runs
            // 1, 2, 3 without gaps. They describe the line and add nothing to its amounts.
            var detalhes = linha.Variacoes
                .Where(static variacao => variacao.Quantidade > 0)
                .Select((variacao, posicao) => new Models.PedidoTransmissaoItemDetalhe
                {
                    Sequencia = posicao + 1,
                    Produto = variacao.Produto,
                    ReferenciaNormal = variacao.ReferenciaNormal,
                    ReferenciaBaixoTeor = variacao.ReferenciaBaixoTeor,
                    ReferenciaUtilizada = variacao.ObterReferencia(baixoTeor),
                    Banho = variacao.Banho,
                    CodBanho = variacao.CodBanho,
                    Tamanho = variacao.Tamanho,
                    Acabamento = variacao.Acabamento,
                    CodTer = variacao.CodTer,
                    Marca = variacao.Marca,
                    Promocao = variacao.Promocao,
                    Outlet = variacao.Outlet,
                    Peso = variacao.Peso,
                    Quantidade = variacao.Quantidade,
                    PrecoBaseNormal = variacao.PrecoBaseNormal,
                    PrecoBaseBaixoTeor = variacao.PrecoBaseBaixoTeor,
                    PrecoBaseUtilizado = variacao.ObterPrecoBase(baixoTeor)
                })
                .ToList();

            // Sequencia is the 1-based pairing index. The legacy item and price-list codes come
            // from the matched snapshot, not from the line.
            itensTransmissao.Add(new Models.PedidoTransmissaoItem
            {
                Sequencia = indice + 1,
                ItemPedLegado = snapshot.ItemPed,
                ListaPrecoLegada = snapshot.ListaPreco,
                ItemDigitado = linha.ItemDigitado,
                ReferenciaNormal = linha.ReferenciaNormal,
                ReferenciaBaixoTeor = linha.ReferenciaBaixoTeor,
                ReferenciaUtilizada = referencia,
                Colecao = linha.Colecao,
                CodTer = linha.CodTer,
                Marca = linha.Marca,
                Promocao = linha.Promocao,
                Outlet = linha.Outlet,
                Quantidade = linha.QuantidadeTotal,
                PrecoBaseNormal = linha.PrecoBaseNormal,
                PrecoBaseBaixoTeor = linha.PrecoBaseBaixoTeor,
                PrecoBaseUtilizado = precoBase,
                TabelaPercentual = tabelaPercentual,
                ValorAcrescimo = valorAcrescimo,
                PrecoUnitario = calculo.PrecoUnitario,
                ValorBruto = calculo.ValorBruto,
                DescontoPercentual = linha.Outlet ? 0 : pedido.DescontoPercentual,
                ValorDesconto = calculo.ValorDesconto,
                ValorSemIpi = calculo.TotalSemIpi,
                PercentualIpi = percentualIpi,
                ValorIpi = calculo.ValorIpi,
                ValorTotal = calculo.TotalComIpi,
                Detalhes = detalhes
            });
        }

        // The authenticated user's representative code is looked up in Usuarios, and the order's
        // own representative is the fallback.
        var representanteAutenticado = await ObterRepresentanteAutenticadoAsync(
            pedido.UsuarioAutenticado,
            pedido.CodigoRepresentante,
            cancellationToken);
        var listaPv = await ListarListaPvAsync(pedidoIdLocal, cancellationToken);

        // If the author is not found in the local user table, the build throws; a found user with
        // no profile gives 0. ModeloPedido falls back to the sale type, and FormaPagamento uses
        // the description unless it is blank. Header totals are copied from the stored order and
        // are not recomputed from the items built above.
        return new Models.PedidoTransmissao
        {
            PerfilAutenticado = await new UsuarioLocalRepository(_connectionFactory)
                .ObterAsync(pedido.UsuarioAutenticado, cancellationToken) is { } usuario
                    ? usuario.Perfil ?? 0
                    : throw new InvalidOperationException(
                        "Atualize a base para identificar o perfil do autor do pedido."),
            IdLocal = pedido.IdLocal,
            PedidoUid = pedido.PedidoUid!.Value,
            InstalacaoUid = pedido.InstalacaoUid!.Value,
            HostComputador = pedido.HostComputador!,
            SequenciaLocal = pedido.SequenciaLocal!.Value,
            NumeroLocal = pedido.NumeroLocalArmazenado!,
            GrupoFinalizacao = pedido.GrupoFinalizacao,
            PedidoOrigemUid = pedido.PedidoOrigemUid,
            CodigoCliente = pedido.CodigoCliente,
            CodigoRepresentante = pedido.CodigoRepresentante,
            CodigoRepresentanteAutenticado = representanteAutenticado,
            Comprador = pedido.Comprador,
            UsuarioAutenticado = pedido.UsuarioAutenticado,
            UsuarioOperacao = pedido.UsuarioOperacao,
            ModeloPedido = pedido.ModeloPedido ?? pedido.TipoVendaCodigo,
            TabelaCodigo = pedido.TabelaCodigo,
            TabelaPercentual = pedido.TabelaPercentual,
            FormaPagamento = string.IsNullOrWhiteSpace(pedido.FormaPagamentoDescricao)
                ? pedido.FormaPagamentoCodigo
                : pedido.FormaPagamentoDescricao,
            CondPag = pedido.CondPagCodigo,
            DescontoPercentual = pedido.DescontoPercentual,
            Observacao = pedido.Observacao,
            BaixoTeor = baixoTeor,
            PedidoEspecial = pedido.PedidoEspecial,
            Brinde = pedido.Brinde,
            Inclusao = pedido.Inclusao,
            PedidoCopiado = pedido.PedidoCopiado,
            TratativaFinanceira = pedido.TratativaFinanceira?.ObterCodigo(),
            FinanceiroSnapshot = pedido.FinanceiroSnapshot,
            ValorBruto = pedido.ValorBruto,
            ValorDesconto = pedido.ValorDesconto,
            ValorTotalSemIpi = pedido.ValorTotalSemIpi,
            ValorIpi = pedido.ValorIpi,
            ValorTotalComIpi = pedido.ValorTotalComIpi,
            DataCriacaoLocal = pedido.DataCriacaoLocal,
            DataFinalizacaoLocal = pedido.DataFinalizacaoLocal,
            Itens = itensTransmissao,
            ListaPv = listaPv
        };
    }

    /// <summary>
    /// Reads the Pedido_ItemPed rows saved for the order. All four columns are read as non-null,
    /// and a NULL value would make the reader throw.
    /// </summary>
    private async Task<IReadOnlyList<ItemPedSnapshot>> ListarSnapshotsAsync(
        long pedidoId,
        CancellationToken cancellationToken)
    {
        var resultado = new List<ItemPedSnapshot>();
        using var conexao = _connectionFactory.CriarConexao();
        await conexao.OpenAsync(cancellationToken);
        using var comando = conexao.CreateCommand();
        comando.CommandText = """
SELECT ItemPed, CodigoProduto, Qtde, ListaPreco
  FROM Pedido_ItemPed
 WHERE Pedido_Id_Local = $pedidoId
 ORDER BY ItemPed;
""";
        comando.Parameters.AddWithValue("$pedidoId", pedidoId);
        using var reader = await comando.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            resultado.Add(new ItemPedSnapshot(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetInt32(2),
                reader.GetString(3)));
        }

        return resultado;
    }

    /// <summary>
    /// Reads the kit rows for the order, ordered by ItemPed and then ItemKit. Only Marca may be
    /// NULL, and it is trimmed when present.
    /// </summary>
    private async Task<IReadOnlyList<Models.PedidoTransmissaoListaPv>> ListarListaPvAsync(
        long pedidoId,
        CancellationToken cancellationToken)
    {
        var resultado = new List<Models.PedidoTransmissaoListaPv>();
        using var conexao = _connectionFactory.CriarConexao();
        await conexao.OpenAsync(cancellationToken);
        using var comando = conexao.CreateCommand();
        comando.CommandText = """
SELECT ItemKit, ItemPed, CodProd, Qtd, Marca
  FROM Pedido_ListaPV
 WHERE Pedido_Id_Local = $pedidoId
 ORDER BY ItemPed, ItemKit;
""";
        comando.Parameters.AddWithValue("$pedidoId", pedidoId);
        using var reader = await comando.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            resultado.Add(new Models.PedidoTransmissaoListaPv
            {
                ItemKit = reader.GetString(0),
                ItemPed = reader.GetString(1),
                CodigoProduto = reader.GetString(2),
                Quantidade = reader.GetInt32(3),
                Marca = LerTexto(reader, 4)
            });
        }

        return resultado;
    }

    /// <summary>
    /// Returns the trimmed CodRepr for the user. For example, " 015 " becomes "015". With no row, a
    /// NULL value, or a value that is blank after trimming, it returns the order's representative.
    /// </summary>
    private async Task<string> ObterRepresentanteAutenticadoAsync(
        string usuario,
        string representantePadrao,
        CancellationToken cancellationToken)
    {
        using var conexao = _connectionFactory.CriarConexao();
        await conexao.OpenAsync(cancellationToken);
        using var comando = conexao.CreateCommand();
        comando.CommandText = """
SELECT CodRepr
  FROM Usuarios
 WHERE Usuario = $usuario;
""";
        comando.Parameters.AddWithValue("$usuario", usuario);
        var valor = await comando.ExecuteScalarAsync(cancellationToken);
        var representante = valor is null or DBNull
            ? representantePadrao
            : Convert.ToString(valor)?.Trim();
        return string.IsNullOrWhiteSpace(representante)
            ? representantePadrao
            : representante;
    }

    /// <summary>
    /// Checks for the first transmission: the status must be Digitado and no transmission date may
    /// be set. The order also needs every local identity field and a teor choice, which later code
    /// reads with the null-forgiving operator.
    /// </summary>
    private static void ValidarPedido(Models.Pedido pedido)
    {
        if (pedido.Status != Models.StatusPedido.Digitado)
            throw new InvalidOperationException("Somente pedidos finalizados podem ser transmitidos.");
        if (pedido.DataTransmissaoLocal.HasValue)
            throw new InvalidOperationException("O pedido já foi transmitido.");
        if (pedido.PedidoUid is null
            || pedido.InstalacaoUid is null
            || string.IsNullOrWhiteSpace(pedido.HostComputador)
            || pedido.SequenciaLocal is null
            || string.IsNullOrWhiteSpace(pedido.NumeroLocalArmazenado))
        {
            throw new InvalidDataException("O pedido não possui identidade local completa.");
        }

        if (!pedido.BaixoTeor.HasValue)
            throw new InvalidDataException("O pedido não possui definição de teor.");
    }

    /// <summary>
    /// Checks for a resend: the status must be Transferido, Importado or Faturado, a transmission
    /// date and NumPedWeb must be set, and PedidoUid must exist.
    /// </summary>
    private static void ValidarPedidoTransmitido(Models.Pedido pedido)
    {
        if (pedido.Status is not (Models.StatusPedido.Transferido
                or Models.StatusPedido.Importado
                or Models.StatusPedido.Faturado)
            || !pedido.DataTransmissaoLocal.HasValue
            || string.IsNullOrWhiteSpace(pedido.NumPedWeb))
        {
            throw new InvalidOperationException(
                "Somente pedidos transmitidos podem ter o e-mail reenviado.");
        }

        if (pedido.PedidoUid is null)
            throw new InvalidDataException(
                "O pedido não possui identidade para reenviar o e-mail.");
    }

    /// <summary>
    /// Returns null for a database NULL, and otherwise the text with surrounding whitespace
    /// removed.
    /// </summary>
    private static string? LerTexto(Microsoft.Data.Sqlite.SqliteDataReader reader, int indice)
    {
        return reader.IsDBNull(indice) ? null : reader.GetString(indice).Trim();
    }

    /// <summary>
    /// Holds one Pedido_ItemPed row as saved at finalization; it is used only to check and label
    /// the built lines.
    /// </summary>
    private sealed record ItemPedSnapshot(
        string ItemPed,
        string CodigoProduto,
        int Quantidade,
        string ListaPreco);

    /// <summary>
    /// Rounds to two decimals with ties away from zero, so 2.345 becomes 2.35 and −2.345 becomes
    /// −2.35, unlike the default banker's rounding, which gives 2.34.
    /// </summary>
    private static decimal Arredondar(decimal valor)
    {
        return decimal.Round(valor, 2, MidpointRounding.AwayFromZero);
    }
}
