/*
 * Loads the current order's items and turns them into rows for the items grid. Each item is split
 * into commercial lines by the line service, and each line is priced by the calculation service.
 * The rows are then sorted and numbered before the grid, summary and totals are refreshed. After
 * that the form's editability is reapplied and, if asked, an item is selected again. Small row and
 * option types used by the form's grids and lists are also declared here.
 */
using OFF.Models;
using OFF.Services;

namespace OFF.Forms;

public partial class PedidoForm : BaseForm
{
    private const decimal ValorMinimoFrete = 1700m;

    /// <summary>
    /// Every column set up here is read-only, and cells default to centered, so a caller must pass
    /// an alignment explicitly to get any other.
    /// </summary>
    private static void ConfigurarColuna(
        DataGridViewTextBoxColumn coluna,
        string titulo,
        int largura,
        DataGridViewContentAlignment alinhamento = DataGridViewContentAlignment.MiddleCenter)
    {
        coluna.HeaderText = titulo;
        coluna.ReadOnly = true;
        coluna.Width = largura;
        coluna.DefaultCellStyle.Alignment = alinhamento;
    }

    /// <summary>
    /// Compares the representative's code with the order's code by ordinal comparison ignoring
    /// case, so "r01" matches "R01".
    /// </summary>
    private bool RepresentanteEPedido(RepresentanteCadastro r)
        => string.Equals(
            r.Codigo,
            _pedido.CodigoRepresentante,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The optional id and reference are used only after the grid is rebuilt, to select that item's
    /// row again.
    /// </summary>
    private async Task CarregarItensAsync(
        long? selecionarItemId = null,
        string? referencia = null)
    {
        // If a dependency is missing or the order has no local id above zero, the grid is emptied
        // and the summary and totals are refreshed. The method then returns without applying
        // editability or selection.
        if (_pedidoItemRepository == null
            || _pedidoLinhaService == null
            || _pedidoCalculoService == null
            || _pedido.IdLocal <= 0)
        {
            _itens = Array.Empty<PedidoItem>();
            AtualizarGridItens(Array.Empty<PedidoLinhaGrid>());
            AtualizarResumo();
            AtualizarTotais();

            return;
        }

        _itens = await _pedidoItemRepository.ListarAsync(_pedido.IdLocal);

        var linhas = new List<PedidoLinhaGrid>();
        var numeroSequencial = 1;

        // The flag is nullable, and only true counts as low content; null is treated as false.
        var baixoTeor = _pedido.BaixoTeor == true;
        var percentualIpi = PedidoCalculoService.ObterPercentualIpi(_pedido.TipoVendaCodigo);


        foreach (var item in _itens.OrderBy(i => i.Ordem))
        {
            // One item can yield several commercial lines, and lines whose total quantity is zero
            // or less are dropped so they get no row.
            var linhasComerciais = _pedidoLinhaService
                .Agrupar(item)
                .Where(l => l.QuantidadeTotal > 0);

            foreach (var linhaComercial in linhasComerciais)
            {
                var valores = _pedidoCalculoService.CalcularLinha(
                    linhaComercial,
                    _pedido.TabelaPercentual,
                    _pedido.DescontoPercentual,
                    baixoTeor,
                    percentualIpi);

                // The sequential number given here is provisional and is replaced after sorting.
                linhas.Add(new PedidoLinhaGrid
                {
                    PedidoItemIdLocal = item.IdLocal,
                    NumeroItem = (numeroSequencial++).ToString("D2"),
                    Referencia = linhaComercial.ObterReferencia(baixoTeor),
                    Colecao = linhaComercial.Colecao,
                    Au = ExibirQuantidade(linhaComercial.QuantidadeAu),
                    Ag = ExibirQuantidade(linhaComercial.QuantidadeAg),
                    Gr = ExibirQuantidade(linhaComercial.QuantidadeGr),
                    Ov = ExibirQuantidade(linhaComercial.QuantidadeOv),
                    Me = ExibirQuantidade(linhaComercial.QuantidadeMe),
                    Ro = ExibirQuantidade(linhaComercial.QuantidadeRo),
                    Rd = ExibirQuantidade(linhaComercial.QuantidadeRd),
                    Quantidade = linhaComercial.QuantidadeTotal,
                    PrecoUnitario = valores.PrecoUnitario,
                    Total = valores.TotalSemIpi,
                    Desconto = valores.ValorDesconto,
                    TotalComIpi = valores.TotalComIpi,
                    Marca = ExibirMarca(linhaComercial.Marca),
                    PrecoUnitarioComIpi = Arredondar(valores.PrecoUnitario *
                          (1 + percentualIpi / 100m))
                });
            }
        }

        // OrderBy and ThenBy are stable, so rows with the same reference and collection keep their
        // Ordem-based order.
        linhas = linhas
            .OrderBy(linha => linha.Referencia, StringComparer.OrdinalIgnoreCase)
            .ThenBy(linha => linha.Colecao, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Numbers with two digits: index 0 becomes "01", and rows past 99 get three digits.
        for (var indice = 0; indice < linhas.Count; indice++)
            linhas[indice].NumeroItem = (indice + 1).ToString("D2");

        AtualizarGridItens(linhas);
        AtualizarResumo();
        AtualizarTotais();

        AplicarEditabilidade(_pedido.Editavel);

        if (selecionarItemId.HasValue)
            SelecionarItemNoGrid(selecionarItemId.Value, referencia);
    }

    /// <summary>
    /// NumeroItem is the only settable property, so rows can be renumbered after they are built.
    /// </summary>
    private sealed class PedidoLinhaGrid
    {
        public string NumeroItem { get; set; } = "";
        public long PedidoItemIdLocal { get; init; }
        public string Referencia { get; init; } = "";
        public string Colecao { get; init; } = "";
        public int? Au { get; init; }
        public int? Ag { get; init; }
        public int? Gr { get; init; }
        public int? Ov { get; init; }
        public int? Me { get; init; }
        public int? Ro { get; init; }
        public int? Rd { get; init; }
        public int Quantidade { get; init; }
        public decimal PrecoUnitario { get; init; }
        public decimal Total { get; init; }
        public decimal Desconto { get; init; }
        public decimal TotalComIpi { get; init; }
        public string Marca { get; init; } = "";
        public decimal PrecoUnitarioComIpi { get; init; }
    }

    private sealed record ResumoFamiliaGrid(
        string Familia,
        int Modelos,
        int Quantidade,
        string CodigoFamilia,
        decimal Valor,
        bool Outlet = false);

    private sealed record OpcaoPedido(string Codigo, string Descricao)
    {
        public string Exibicao => Codigo + " - " + Descricao;
    }

    private sealed record TabelaPedidoOpcao(string Codigo, int Percentual)
    {
        /// <summary>
        /// Pads the percentage to two digits, so ("T1", 5) shows as "T1 - 05".
        /// </summary>
        public string Exibicao => $"{Codigo} - {Percentual:00}";
    }

    private sealed record DescontoPedidoOpcao(int Percentual)
    {
        /// <summary>
        /// A percentage of 10 shows as "10%".
        /// </summary>
        public string Exibicao => Percentual + "%";
    }
}
