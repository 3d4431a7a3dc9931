/*
 * Creates a new local order by copying a web order identified by its web number. CriarAsync checks
 * the permission, loads the web order as a model and requires its client to exist in the local
 * base. It builds the header from the client, the origin and the auxiliary data, then rebuilds the
 * items from products that still map to items, collecting warnings for everything it drops. The
 * header is saved only when at least one item survives, and each saved item is then linked to the
 * new local order id.
 */
using System.Diagnostics.CodeAnalysis;
using OFF.Models;
using OFF.Repositories;

namespace OFF.Services;

/// <summary>
/// ItensIncluidos counts assembled items, not variations; Avisos holds a message for each product
/// or item that was dropped.
/// </summary>
public sealed record PedidoWebCopiaResultado(
    long PedidoIdLocal,
    int ItensIncluidos,
    IReadOnlyList<string> Avisos);

public sealed class PedidoWebCopiaService(
    PedidoWebRepository pedidoWebRepository,
    PedidoLocalRepository pedidoLocalRepository,
    PedidoItemLocalRepository pedidoItemRepository,
    PedidoItemMontagemService montagemService,
    ProdutoLocalRepository produtoRepository,
    ClienteLocalRepository clienteRepository,
    DadosAuxiliaresLocalRepository dadosRepository)
{
    public async Task<PedidoWebCopiaResultado> CriarAsync(
        string numeroWeb,
        ContextoAcesso contexto,
        CancellationToken cancellationToken = default)
    {
        if (!contexto.Autenticado.PodeGerenciarPedidos)
            throw new UnauthorizedAccessException(
                "Seu perfil não permite criar pedidos.");

        var origem = await pedidoWebRepository.ObterModeloAsync(
            numeroWeb,
            contexto.Autenticado,
            cancellationToken);
        var clientes = await clienteRepository.ListarParaPedidoAsync(
            contexto.Autenticado,
            origem.CodigoCliente,
            cancellationToken);
        // Compares the trimmed local CodCliWeb with the origin code, ignoring case; if nothing
        // matches, it throws before anything is written.
        var cliente = clientes.FirstOrDefault(c =>
            string.Equals(
                c.CodCliWeb.Trim(),
                origem.CodigoCliente,
                StringComparison.OrdinalIgnoreCase)) ??
            throw new InvalidOperationException(
                $"O cliente {origem.CodigoCliente} não existe na base local. " +
                "Atualize os dados antes de copiar o pedido.");

        var auxiliares = await dadosRepository.CarregarAsync(cancellationToken);
        // The model and the condition may not be found; the header then falls back to the raw
        // origin code as the description.
        var modelo = auxiliares.ModelosPedido.FirstOrDefault(x =>
            x.Codigo == origem.Modelo);
        var condicao = auxiliares.CondicoesPagamento.FirstOrDefault(x =>
            x.Codigo == origem.CondicaoPagamento);
        // The sale type code picks the table percentage: "03" gives 10, and any unlisted code,
        // such as "01", gives 0.
        var percentualTabela = origem.TipoVenda switch
        {
            "02" => 5,
            "03" => 10,
            "04" => 15,
            "05" => 20,
            _ => 0
        };

        // The payment form is fixed to BOLETO whatever the origin says, PedidoCopiado marks the
        // copy, and Comprador falls back to the client contact.
        var pedido = new Pedido
        {
            ClienteIdLocal = cliente.IdLocal,
            CodigoCliente = cliente.CodCliWeb,
            RazaoSocialCliente = cliente.RazaoSocial,
            NomeFantasiaCliente = cliente.NomeFantasia,
            ContatoCliente = cliente.Contato,
            Comprador = origem.Comprador ?? cliente.Contato,
            TipoPessoaCliente = cliente.TipoPessoa,
            MunicipioCodigo = cliente.MunicipioCodigo,
            CidadeCliente = cliente.Municipio,
            EstadoCliente = cliente.Estado,
            CodigoRepresentante = origem.CodigoRepresentante,
            UsuarioAutenticado = contexto.Autenticado.Usuario,
            UsuarioOperacao = contexto.EmOperacao.Usuario,
            TipoVendaCodigo = origem.Modelo,
            TipoVendaDescricao = modelo?.Descricao ?? origem.Modelo,
            ModeloPedido = origem.Modelo,
            TabelaCodigo = origem.TipoVenda,
            TabelaPercentual = percentualTabela,
            FormaPagamentoCodigo = "BOLETO",
            FormaPagamentoDescricao = "BOLETO",
            CondPagCodigo = origem.CondicaoPagamento,
            CondPagDescricao = condicao?.Descricao ?? origem.CondicaoPagamento,
            Observacao = origem.Observacao,
            BaixoTeor = origem.BaixoTeor,
            PedidoEspecial = origem.PedidoEspecial,
            Brinde = origem.Brinde,
            Inclusao = origem.Inclusao,
            PedidoCopiado = true,
            UsuarioUltimaAlteracao = contexto.EmOperacao.Usuario
        };

        var avisos = new List<string>();
        // A product that gets no entry in this map is treated as no longer in the active catalog.
        var mapaItens = await produtoRepository.MapearItensPorProdutosAsync(
            origem.Produtos.Select(p => p.Produto).ToArray(),
            cancellationToken);
        // Each kept product line is copied with its Item set from the map; the origin lines
        // themselves are left unchanged.
        var produtos = origem.Produtos
            .Where(p => mapaItens.ContainsKey(p.Produto))
            .Select(p => p with { Item = mapaItens[p.Produto] })
            .ToArray();
        // Repeated codes are merged ignoring case, so the warning counts distinct products.
        var produtosAusentes = origem.Produtos
            .Where(p => !mapaItens.ContainsKey(p.Produto))
            .Select(p => p.Produto)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (produtosAusentes.Length > 0)
            avisos.Add($"{produtosAusentes.Length} produto(s) do pedido não existem mais no cadastro ativo.");

        var itensPreparados = new List<PedidoItem>();
        // Grouping by item lets each item be assembled once with all of its variations.
        foreach (var grupo in produtos.GroupBy(p => p.Item))
        {
            try
            {
                var item = await montagemService.MontarAsync(
                    1,
                    grupo.Key,
                    incluirObsoletos: false,
                    cancellationToken);
                // Sums the quantities per product ignoring case; two lines of one product with 3
                // and 2 give 5.
                var quantidades = grupo
                    .GroupBy(p => p.Produto, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Sum(x => x.Quantidade), StringComparer.OrdinalIgnoreCase);
                // Any variation absent from the web order gets 0, so the copy carries only the
                // origin's quantities.
                foreach (var variacao in item.Variacoes)
                    variacao.Quantidade = quantidades.GetValueOrDefault(variacao.Produto);
                // These products are in the web order but are not offered by the assembled item,
                // so their quantities are lost and only counted in a warning.
                var ausentes = quantidades.Keys.Where(produto =>
                    !item.Variacoes.Any(v => string.Equals(
                        v.Produto,
                        produto,
                        StringComparison.OrdinalIgnoreCase))).ToArray();
                if (ausentes.Length > 0)
                    avisos.Add($"Item {grupo.Key}: {ausentes.Length} variação(ões) indisponível(is) não foram copiadas.");
                // An item whose total is zero after the copy is skipped instead of saved.
                if (item.QuantidadeTotal == 0)
                {
                    avisos.Add($"Item {grupo.Key}: nenhuma variação está disponível atualmente.");
                    continue;
                }
                itensPreparados.Add(item);
            }
            catch (Exception excecao)
            {
                avisos.Add($"Item {grupo.Key}: {excecao.Message}");
            }
        }
        // Throws before any save, with the warnings appended after a blank line.
        if (itensPreparados.Count == 0)
            throw new InvalidOperationException(
                "Nenhum item do pedido web está disponível no cadastro atual." +
                (avisos.Count > 0 ? $"\n\n{string.Join("\n", avisos)}" : ""));

        // The header is saved first, and its IdLocal is then read to link each item.
        await pedidoLocalRepository.SalvarCabecalhoAsync(pedido, cancellationToken);
        foreach (var itemCopia in itensPreparados)
        {
            itemCopia.PedidoIdLocal = pedido.IdLocal;
            await pedidoItemRepository.AdicionarAsync(
                itemCopia,
                contexto.EmOperacao.Usuario,
                cancellationToken);
        }

        // Warnings are returned together with a successful result, so partial copies still report
        // what was dropped.
        return new PedidoWebCopiaResultado(pedido.IdLocal, itensPreparados.Count, avisos);
    }
}
