/*
 * Tests for normal orders: saving the header, adding items built from local products, editing
 * quantities, finalizing with totals, splitting large orders, per-line pricing and the refusal
 * rules. Ambiente wires every repository and service on one fresh local SQLite base. The header
 * saved by NovoPedidoAsync, the items added by IncluirAsync and the finalization therefore all
 * read and write the same rows. Tests create an order, add items, then finalize. The
 * FinalizarAsync helper reloads the header and items from the base rather than using in-memory
 * objects.
 */
using Microsoft.Data.Sqlite;
using OFF.Configuration;
using OFF.Data;
using OFF.Models;
using OFF.Repositories;
using OFF.Services;

namespace OFF.Tests;

public class PedidoTests
{
    static readonly ContextoAcesso Ana = new(new SessaoUsuario("ANA", "Ana", 3, "007"));

    sealed class Ambiente
    {
        public readonly SqliteConnectionFactory Banco = TestEnv.NovoBancoLocal();
        public readonly PedidoLocalRepository Pedidos;
        public readonly PedidoItemLocalRepository Itens;
        public readonly PedidoItemMontagemService Montagem;
        public readonly PedidoFinalizacaoService Finalizacao;

        public Ambiente(params ProdutoReferencia[] produtos)
        {
            var repositorio = new ProdutoLocalRepository(Banco);
            // A constructor cannot await, so the product load blocks until it is done. Every later
            // service reads these products.
            repositorio.SubstituirTodosAsync(produtos, false).GetAwaiter().GetResult();
            Pedidos = new(Banco, new InstalacaoConfigService());
            Itens = new(Banco);
            Montagem = new(repositorio);
            Finalizacao = new(Banco, new PedidoLinhaComercialService(), new PedidoCalculoService(), new InstalacaoConfigService());
        }

        public async Task<Pedido> NovoPedidoAsync(Action<Pedido>? ajustar = null)
        {
            var pedido = new Pedido
            {
                ClienteIdLocal = 1, CodigoCliente = "000123", RazaoSocialCliente = "LOJA TESTE", TipoPessoaCliente = "J",
                CidadeCliente = "BELO HORIZONTE", EstadoCliente = "MG", CodigoRepresentante = "007", UsuarioAutenticado = "ANA",
                UsuarioOperacao = "ANA", TipoVendaCodigo = "01", ModeloPedido = "01", TabelaCodigo = "03", TabelaPercentual = 10,
                FormaPagamentoCodigo = "BOLETO", CondPagCodigo = "001", DescontoPercentual = 5
            };
            // Adjustments run before the save, so overridden fields are stored with the header.
            ajustar?.Invoke(pedido);
            await Pedidos.SalvarCabecalhoAsync(pedido);
            return pedido;
        }

        /// <summary>Builds the item from the local products, types the quantities in variation order and adds it.</summary>
        public async Task<PedidoItem> IncluirAsync(long pedidoId, string codigo, params int[] quantidades)
        {
            var item = await Montagem.MontarAsync(pedidoId, codigo);
            // Quantities go to variations by index, in the order MontarAsync returns them.
            // Variations past the given values keep the quantity they were built with.
            for (var i = 0; i < quantidades.Length; i++) item.Variacoes[i].Quantidade = quantidades[i];
            await Itens.AdicionarAsync(item, "ANA");
            return item;
        }

        public async Task<ResultadoFinalizacaoPedido> FinalizarAsync(long id, ResumoFinanceiroCliente? financeiro = null,
            TratativaFinanceiraPedido? tratativa = null, ContextoAcesso? contexto = null) =>
            await Finalizacao.FinalizarAsync((await Pedidos.ObterPorIdAsync(id))!, await Itens.ListarAsync(id), false, "OBS",
                financeiro, tratativa, contexto ?? Ana);

        public object? Escalar(string sql, long id)
        {
            using var conexao = Banco.CriarConexao();
            conexao.Open();
            using var comando = conexao.CreateCommand();
            comando.CommandText = sql;
            // Queries refer to the order id as $id.
            comando.Parameters.AddWithValue("$id", id);
            return comando.ExecuteScalar();
        }
    }

    /// <summary>
    /// Banho doubles as CodBanho, and CodTer is T plus the reference, so variations with the same
    /// reference share it.
    /// </summary>
    static ProdutoReferencia Produto(string item, string produto, string referencia, string banho, decimal preco, string tamanho = "U") => new()
    {
        Item = item, Produto = produto, Referencia = referencia, Banho = banho, Tamanho = tamanho, CodBanho = banho, CodTer = "T" + referencia,
        Preco = preco, Colecao = "C24", Marca = "000001", Obsoleto = false
    };

    /// <summary>
    /// Item 121234 has three banhos, each with its own reference. Item 221111 has sizes P and M
    /// under one reference.
    /// </summary>
    static readonly ProdutoReferencia[] Catalogo =
    [
        Produto("121234", "P1", "1212340AU", "AU", 10m), Produto("121234", "P2", "1212340AG", "AG", 8m),
        Produto("121234", "P3", "1212340ME", "ME", 9m),
        Produto("221111", "P4", "2211110AU", "AU", 20m, "P"), Produto("221111", "P5", "2211110AU", "AU", 20m, "M")
    ];

    [Fact]
    public async Task Pedido_salvo_recebe_itens_e_finaliza_com_totais()
    {
        var a = new Ambiente(Catalogo);
        // A wholesale order, the one sale type given the 20% discount.
        var pedido = await a.NovoPedidoAsync(p => { p.TipoVendaCodigo = "02"; p.DescontoPercentual = 20; });
        // The number starts with today's yyMMdd followed by representative 007.
        Assert.Equal(DateTime.Now.ToString("yyMMdd") + "007", pedido.NumeroLocal.Substring(0, 9));

        // Three units go on the second variation, which the totals below price at 11.00.
        await a.IncluirAsync(pedido.IdLocal, "121234", 0, 3, 0);
        await a.IncluirAsync(pedido.IdLocal, "221111", 1, 1);
        // Editing an item saves only its variations' quantities (grid editor result).
        var itens = await a.Itens.ListarAsync(pedido.IdLocal);
        var ag = itens[0].Variacoes.Single(v => v.Banho == "AG");
        ag.Quantidade = 2;
        await a.Itens.SalvarQuantidadesAsync(pedido.IdLocal, itens[0].Variacoes, "ANA");

        // 3 x 11.00 + 2 x 8.80 + 2 x 22.00 = 94.60; discount 20% = 18.92; IPI 2.57 + 1.37 + 3.43.
        var salvo = (await a.Pedidos.ObterPorIdAsync(pedido.IdLocal))!;
        // The total is 94.60 - 18.92 + 7.37 = 83.05. Each IPI figure equals 7.8% of its line's
        // value before discount, for example 33.00 x 7.8% = 2.57 and 44.00 x 7.8% = 3.43.
        Assert.Equal((94.60m, 18.92m, 7.37m, 83.05m), (salvo.ValorBruto, salvo.ValorDesconto, salvo.ValorIpi, salvo.ValorTotalComIpi));
        // Item totals are 3 + 2 for 121234 and 1 + 1 for 221111.
        Assert.Equal(new[] { 5, 2 }, (await a.Itens.ListarAsync(pedido.IdLocal)).Select(i => i.QuantidadeTotal));

        var resultado = await a.FinalizarAsync(pedido.IdLocal);
        Assert.Equal(new[] { pedido.IdLocal }, resultado.PedidosGerados);
        var final = (await a.Pedidos.ObterPorIdAsync(pedido.IdLocal))!;
        Assert.Equal((StatusPedido.Digitado, pedido.NumeroLocal, 83.05m, "OBS"), (final.Status, final.NumeroLocal, final.ValorTotalComIpi, final.Observacao));
        // One ItemPed line per commercial line; ListaPV holds a head row per line plus one per variation with quantity.
        Assert.Equal(3L, a.Escalar("SELECT COUNT(*) FROM Pedido_ItemPed WHERE Pedido_Id_Local = $id", pedido.IdLocal));
        Assert.Equal(7L, a.Escalar("SELECT COUNT(*) FROM Pedido_ListaPV WHERE Pedido_Id_Local = $id", pedido.IdLocal));
        // The item net values add up to the order's total with IPI.
        Assert.Equal(83.05m, Convert.ToDecimal(a.Escalar("SELECT SUM(Valor_Item_Liq) FROM Pedido_ItemPed WHERE Pedido_Id_Local = $id", pedido.IdLocal)));
    }

    [Fact]
    public async Task Finalizacao_divide_pedido_acima_de_300_linhas_e_mantem_o_cabecalho()
    {
        // 301 distinct references, so each variation becomes its own commercial line at price 5.
        var a = new Ambiente(Enumerable.Range(1, 301).Select(i => Produto("321000", $"P{i:D3}", $"3210{i:D3}AU", "AU", 5m)).ToArray());
        var pedido = await a.NovoPedidoAsync(p => { p.Brinde = true; p.Inclusao = true; });
        // One unit goes on each of the 301 variations.
        await a.IncluirAsync(pedido.IdLocal, "321000", Enumerable.Repeat(1, 301).ToArray());

        var resultado = await a.FinalizarAsync(pedido.IdLocal);

        Assert.Equal(2, resultado.PedidosGerados.Count);
        var clone = (await a.Pedidos.ObterPorIdAsync(resultado.PedidosGerados[1]))!;
        // The second order keeps the header flags and points back to the original's PedidoUid.
        Assert.Equal((StatusPedido.Digitado, true, true, pedido.PedidoUid), (clone.Status, clone.Brinde, clone.Inclusao, clone.PedidoOrigemUid));
        Assert.NotEqual(pedido.NumeroLocal, clone.NumeroLocal);
        // Lines are split 300 into the original order and 1 into the new order.
        Assert.Equal(new[] { 300L, 1L }, resultado.PedidosGerados.Select(id => (long)a.Escalar("SELECT COUNT(*) FROM Pedido_ItemPed WHERE Pedido_Id_Local = $id", id)!));
        // One unit at 5 with the header's 10% table gives 5.5. SQLite returns the column as a
        // double, hence the double literal.
        Assert.Equal(5.5, a.Escalar("SELECT Valor_Bruto FROM Pedidos WHERE Id_Local = $id", clone.IdLocal));
    }

    /// <summary>
    /// First case: 10 + 15% = 11.50, so the gross is 34.50 and the discount 3.45. IPI is 7.8% of
    /// 34.50 = 2.69, so 31.05 + 2.69 = 33.74. Promotion skips the table: 30 - 3 + 2.34 = 29.34.
    /// Outlet also skips the discount: 30 + 2.34 = 32.34.
    /// </summary>
    [Theory]
    [InlineData(false, false, 15, 10, "7.8", "11.50", "3.45", "33.74")]
    [InlineData(true, false, 15, 10, "7.8", "10.00", "3.00", "29.34")]
    [InlineData(false, true, 15, 10, "7.8", "10.00", "0", "32.34")]
    [InlineData(false, false, 20, 0, "0", "12.00", "0", "36.00")]
    public void Linha_aplica_tabela_desconto_e_ipi(bool promocao, bool outlet, int tabela, int desconto, string ipi,
        string unitario, string valorDesconto, string total)
    {
        // Base price 10 and three units. The last argument is the IPI percentage.
        var linha = new PedidoLinhaComercial { PrecoBaseNormal = 10m, Promocao = promocao, Outlet = outlet, Variacoes = [new() { Quantidade = 3 }] };
        var valores = new PedidoCalculoService().CalcularLinha(linha, tabela, desconto, false, decimal.Parse(ipi, System.Globalization.CultureInfo.InvariantCulture));
        Assert.Equal(new[] { unitario, valorDesconto, total }.Select(v => decimal.Parse(v, System.Globalization.CultureInfo.InvariantCulture)),
            new[] { valores.PrecoUnitario, valores.ValorDesconto, valores.TotalComIpi });
        // Sale type 05 carries no IPI, while 01 carries 7.8%.
        Assert.Equal(0m, PedidoCalculoService.ObterPercentualIpi("05"));
        Assert.Equal(7.8m, PedidoCalculoService.ObterPercentualIpi("01"));
    }

    [Fact]
    public void Linhas_agrupam_referencia_e_exigem_baixo_teor_coerente()
    {
        // V builds one unit of a variation with a normal reference and an optional low-content
        // reference and price.
        static PedidoItemVariacao V(string produto, string referencia, string? bt, decimal? precoBt) =>
            new() { Produto = produto, ReferenciaNormal = referencia, CodTer = "T", PrecoBaseNormal = 10m, ReferenciaBaixoTeor = bt, PrecoBaseBaixoTeor = precoBt, Quantidade = 1 };
        var servico = new PedidoLinhaComercialService();
        // A and B share reference 1 and the same B1 data, forming one line of 2. C, under
        // reference 2, forms a line of 1 without low-content data.
        var linhas = servico.Agrupar(new PedidoItem { Colecao = "C", Variacoes = [V("A", "1", "B1", 7m), V("B", "1", "B1", 7m), V("C", "2", null, null)] });
        Assert.Equal(new[] { 2, 1 }, linhas.Select(l => l.QuantidadeTotal));
        Assert.Equal(("B1", 7m), (linhas[0].ObterReferencia(true), linhas[0].ObterPrecoBase(true)));
        // Asking a line without low-content data for its low-content price throws.
        Assert.Throws<InvalidOperationException>(() => linhas[1].ObterPrecoBase(true));
        // Conflicting low-content references B1 and B2 within reference 1 are refused when
        // grouping.
        var erro = Assert.Throws<InvalidDataException>(() => servico.Agrupar(new PedidoItem { Colecao = "C", Variacoes = [V("A", "1", "B1", 7m), V("B", "1", "B2", 7m)] }));
        Assert.Equal("A referência 1 possui dados incompatíveis para baixo teor.", erro.Message);
    }

    [Fact]
    public async Task Recusas_do_pedido()
    {
        var a = new Ambiente(Catalogo);
        var pedido = await a.NovoPedidoAsync();
        // A five-digit code is refused as invalid data.
        await Assert.ThrowsAsync<InvalidDataException>(() => a.Montagem.MontarAsync(pedido.IdLocal, "12345"));
        Assert.Equal("A família 99 não é permitida no pedido.", (await Assert.ThrowsAsync<InvalidDataException>(() => a.Montagem.MontarAsync(pedido.IdLocal, "991234"))).Message);
        Assert.Equal("O item 121299 não possui variações disponíveis para venda.", (await Assert.ThrowsAsync<InvalidOperationException>(() => a.Montagem.MontarAsync(pedido.IdLocal, "121299"))).Message);
        // The item is added with no quantities, so the order has an item but nothing to finalize.
        await a.IncluirAsync(pedido.IdLocal, "121234");
        Assert.Equal("O item 121234 já foi incluído neste pedido.", (await Assert.ThrowsAsync<InvalidOperationException>(() => a.IncluirAsync(pedido.IdLocal, "121234", 1))).Message);
        Assert.Equal("Inclua pelo menos um item com quantidade antes de finalizar.", (await Assert.ThrowsAsync<InvalidOperationException>(() => a.FinalizarAsync(pedido.IdLocal))).Message);

        var itens = await a.Itens.ListarAsync(pedido.IdLocal);
        itens[0].Variacoes[0].Quantidade = 1;
        await a.Itens.SalvarQuantidadesAsync(pedido.IdLocal, itens[0].Variacoes, "ANA");
        // Session C is refused finalization. Its third constructor value is 1 instead of Ana's 3.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => a.FinalizarAsync(pedido.IdLocal, contexto: new(new SessaoUsuario("C", "C", 1, "007"))));
        // One open installment that fell due five days ago.
        var vencida = new ResumoFinanceiroCliente
        {
            CodigoCliente = "000123",
            ParcelasEmAberto = [new ParcelaReceber { Documento = "D1", Parcela = "1", Vencimento = DateTime.Today.AddDays(-5), ValorEmAberto = 10m, Situacao = "ABERTO" }]
        };
        Assert.Equal("Informe a tratativa das parcelas vencidas antes de finalizar.", (await Assert.ThrowsAsync<InvalidOperationException>(() => a.FinalizarAsync(pedido.IdLocal, vencida))).Message);
        // With a tratativa chosen, the order finalizes and one financial alert row is stored for
        // it.
        await a.FinalizarAsync(pedido.IdLocal, vencida, TratativaFinanceiraPedido.VaiFazerDeposito);
        Assert.Equal(1L, a.Escalar("SELECT COUNT(*) FROM Pedido_Alertas_Financeiros WHERE Pedido_Id_Local = $id", pedido.IdLocal));

        // The order is no longer a draft, so a second finalization, a new item and a header save
        // are all refused.
        Assert.Equal("Somente um pedido em rascunho pode ser finalizado.", (await Assert.ThrowsAsync<InvalidOperationException>(() => a.FinalizarAsync(pedido.IdLocal))).Message);
        Assert.Equal("O pedido não foi encontrado ou não está mais em rascunho.", (await Assert.ThrowsAsync<InvalidOperationException>(() => a.IncluirAsync(pedido.IdLocal, "221111", 1))).Message);
        var finalizado = (await a.Pedidos.ObterPorIdAsync(pedido.IdLocal))!;
        await Assert.ThrowsAsync<InvalidOperationException>(() => a.Pedidos.SalvarCabecalhoAsync(finalizado));

        // 20% is refused for a sale type other than wholesale.
        var varejo = await a.NovoPedidoAsync();
        await a.IncluirAsync(varejo.IdLocal, "221111", 1);
        varejo.DescontoPercentual = 20;
        // The in-memory order carries 20% under the default sale type 01. Even with an empty item
        // list, the discount message is the one expected.
        Assert.Equal("O desconto de 20% está disponível somente para Atacado.", (await Assert.ThrowsAsync<InvalidOperationException>(() =>
            a.Finalizacao.FinalizarAsync(varejo, [], false, null, null, null, Ana))).Message);
    }
}
