/*
 * Loads a saved order into the form and merges an order item's stored variations with the ones
 * currently available for it. CarregarPedidoAsync fetches the order and rebuilds the
 * selected-customer summary from the order's own customer fields. It then fills the text boxes,
 * combos, labels and totals, and applies editability. For editable orders it prunes obsolete items
 * before loading the items. It ends by refreshing the financial alert and expanding the header.
 */
using OFF.Models;
using OFF.Services;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;


namespace OFF.Forms;
public partial class PedidoForm : BaseForm
{
    private async Task CarregarPedidoAsync(long pedidoIdLocal, DadosAuxiliares dados)
    {
        if (_pedidoRepository == null)
            throw new InvalidOperationException("O repositório de pedidos não está disponível.");
        // A missing order throws with its id padded to twelve digits, so 42 appears as
        // 000000000042.
        _pedido = await _pedidoRepository.ObterPorIdAsync(pedidoIdLocal)
            ?? throw new InvalidOperationException($"O pedido {pedidoIdLocal:D12} não foi encontrado.");

        // The mapping is taken as written: TipoVenda receives the order's TabelaCodigo and
        // ModeloPedido its TipoVendaCodigo.
        _clienteSelecionado = new ClientePedidoResumo
        {
            IdLocal = _pedido.ClienteIdLocal,
            CodCliWeb = _pedido.CodigoCliente,
            RazaoSocial = _pedido.RazaoSocialCliente,
            NomeFantasia = _pedido.NomeFantasiaCliente,
            Contato = _pedido.ContatoCliente,
            TipoPessoa = _pedido.TipoPessoaCliente,
            MunicipioCodigo = _pedido.MunicipioCodigo,
            Municipio = _pedido.CidadeCliente,
            Estado = _pedido.EstadoCliente,
            Repres = _pedido.CodigoRepresentante,
            TipoVenda = _pedido.TabelaCodigo,
            ModeloPedido = _pedido.TipoVendaCodigo,
            CondPag = _pedido.CondPagCodigo,
        };

        txtCliente.Text = _clienteSelecionado.Exibicao;
        txtPessoa.Text = _pedido.TipoPessoaCliente;
        txtCidade.Text = _pedido.CidadeCliente;
        txtUF.Text = _pedido.EstadoCliente;
        txtObservacao.Text = _pedido.Observacao ?? "";
        // The buyer falls back to the customer contact, trimmed and upper-cased, and is written
        // back to the order before display. It stays null when both are null.
        _pedido.Comprador = (_pedido.Comprador ?? _pedido.ContatoCliente)?.Trim().ToUpperInvariant();
        _txtComprador.Text = _pedido.Comprador ?? "";
        chkPedidoEspecial.Checked = _pedido.PedidoEspecial;
        chkBrinde.Checked = _pedido.Brinde;
        chkInclusao.Checked = _pedido.Inclusao;
        SelecionarValor(cboTipoVenda, _pedido.TipoVendaCodigo);
        SelecionarValor(cboTabela, _pedido.TabelaCodigo);
        SelecionarValor(cboFormaPagamento, _pedido.FormaPagamentoCodigo);
        SelecionarValor(cboCondicaoPagamento, _pedido.CondPagCodigo);
        SelecionarValor(cboDesconto, _pedido.DescontoPercentual);

        lblPedidoLocalValor.Text = _pedido.NumeroLocal;
        lblTitulo.Text = "PEDIDO";
        lblPedidoWebValor.Text = _pedido.NumPedWeb ?? "—";
        lblAsixValor.Text = _pedido.NumPedAsix ?? "—";
        lblDataValor.Text = _pedido.DataCriacaoLocal.ToString("dd/MM/yyyy");
        // The representative code is matched case-insensitively. With no match the label shows the
        // bare code, otherwise "code - name".
        var representante = dados.Representantes.FirstOrDefault(r =>
            string.Equals(r.Codigo, _pedido.CodigoRepresentante, StringComparison.OrdinalIgnoreCase));
        lblRepresentanteValor.Text = representante == null
            ? _pedido.CodigoRepresentante
            : $"{representante.Codigo} - {representante.Razao}";
        lblSituacao.Text = _pedido.Status.ToString().ToUpperInvariant();
        AtualizarTitulo();
        lblTotalPedidoValor.Text = _pedido.ValorTotalSemIpi.ToString("C2");
        lblDescontoPedidoValor.Text = _pedido.ValorDesconto.ToString("C2");
        lblIpiPedidoValor.Text = _pedido.ValorIpi.ToString("C2");
        lblTotalComIpiPedidoValor.Text = _pedido.ValorTotalComIpi.ToString("C2");
        btnCadastroCliente.Enabled = true;
        btnFinanceiroCliente.Enabled = true;
        AplicarEditabilidade(_pedido.Editavel);
        // Obsolete items are removed only for editable orders, and before CarregarItensAsync reads
        // the items.
        if (_pedido.Editavel)
            await RemoverItensObsoletosAsync();
        await CarregarItensAsync(null, null);
        await AtualizarAlertaFinanceiroAsync();
        ExpandirCabecalho();
    }

    /// <summary>
    /// Rebuilds the item through the assembly service and appends current variations whose trimmed
    /// product code, compared case-insensitively, is not already on the item. For example, stored A
    /// and B with current A and C yields A, B, C. The appended variations are re-pointed to the
    /// item's local id.
    /// </summary>
    private async Task<PedidoItem> MesclarVariacoesAtuaisAsync(PedidoItem item)
    {
        PedidoItem atual;
        try
        {
            // Only the no-sellable-variations error, matched by its exact message, returns the
            // item unchanged. Any other exception propagates.
            atual = await _pedidoItemMontagemService.MontarAsync(_pedido.IdLocal, item.Item);
        }
        catch (InvalidOperationException exception)
            when (exception.Message == $"O item {item.Item} não possui variações disponíveis para venda.")
        {
            return item;
        }
        // A different collection means the assembled item no longer corresponds, so nothing is
        // merged.
        if (!string.Equals(atual.Colecao, item.Colecao, StringComparison.OrdinalIgnoreCase)) return item;
        var produtos = item.Variacoes.Select(variacao => variacao.Produto.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var complementares = atual.Variacoes
            .Where(variacao => !produtos.Contains(variacao.Produto.Trim()))
            .ToArray();
        foreach (var complementar in complementares)
            complementar.PedidoItemIdLocal = item.IdLocal;
        item.Variacoes = [.. item.Variacoes, .. complementares];
        return item;
    }

    private enum ResultadoGradeItem
    {
        Cancelar,
        Salvar,
        Excluir
    }
}
