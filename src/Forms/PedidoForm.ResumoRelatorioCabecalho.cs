/*
 * Summarises the order's items by brand and family, lets the user delete a whole group after
 * confirming the totals with IPI, builds and saves a PDF report of the order, and saves the order
 * header. Every money figure comes from CalcularValorResumo or MontarRelatorio. Both split items
 * into lines with the line service, skip lines with no quantity, and price each line with the
 * calculation service using the order's table percentage, discount, low-content flag and IPI rate.
 * Group deletion and header saving both end with RecarregarPedidoEItensAsync. Deletion is refused
 * while _cabecalhoAlterado is set, but the report saves pending header edits first.
 */
using OFF.Data;
using OFF.Models;
using OFF.Repositories;
using OFF.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OFF.Forms;

public partial class PedidoForm : BaseForm
{
    /// <summary>
    /// Only items with ContaComoModelo are counted, and only variations with Quantidade above zero.
    /// Within each item, outlet variations go under "OUTLET" and the others under their displayed
    /// brand, and a null or blank label becomes "NÃO INFORMADA". Each item gives one entry per
    /// label, so after regrouping by (Marca, Familia) the count is the number of items. For
    /// example, two family-X items that both have brand-A pieces make one row with count 2, their
    /// summed pieces and their summed value.
    /// </summary>
    private List<PedidoResumoDetalhe> MontarResumoDetalhado() => _itens
        .Where(item => item.ContaComoModelo)
        .SelectMany(item => item.Variacoes
            .Where(variacao => variacao.Quantidade > 0)
            .GroupBy(variacao => variacao.Outlet ? "OUTLET" : ExibirMarca(variacao.Marca))
            .Select(grupo => new
            {
                Marca = string.IsNullOrWhiteSpace(grupo.Key) ? "NÃO INFORMADA" : grupo.Key,
                Familia = item.Familia,
                Quantidade = grupo.Sum(v => v.Quantidade),
                Valor = CalcularValorResumo([new OFF.Models.PedidoItem
                {
                    // The temporary item copies the model data but holds only this label's
                    // variations, so the priced value is this group's share of the item, not the
                    // whole item.
                    Item = item.Item,
                    Familia = item.Familia,
                    Colecao = item.Colecao,
                    Variacoes = grupo.ToList()
                }])
            }))
        .GroupBy(item => new { item.Marca, item.Familia })
        .OrderBy(grupo => grupo.Key.Marca)
        .ThenBy(grupo => grupo.Key.Familia)
        .Select(grupo => new PedidoResumoDetalhe(
            grupo.Key.Marca,
            ObterNomeFamilia(grupo.Key.Familia),
            grupo.Count(),
            grupo.Sum(item => item.Quantidade),
            grupo.Key.Familia,
            grupo.Sum(item => item.Valor)))
        .ToList();

    /// <summary>
    /// When a service field is null, a new instance is used instead, so the on-screen summary can
    /// still be priced; MontarRelatorio throws in that case. A null BaixoTeor counts as false. An
    /// empty input sums to 0.
    /// </summary>
    private decimal CalcularValorResumo(IEnumerable<OFF.Models.PedidoItem> itens)
    {
        var servicoLinhas = _pedidoLinhaService ?? new();
        var calculo = _pedidoCalculoService ?? new();
        return itens
            .SelectMany(servicoLinhas.Agrupar)
            .Where(l => l.QuantidadeTotal > 0)
            .Sum(l => calculo.CalcularLinha(
                l,
                _pedido.TabelaPercentual,
                _pedido.DescontoPercentual,
                _pedido.BaixoTeor ?? false,
                OFF.Services.PedidoCalculoService.ObterPercentualIpi(_pedido.TipoVendaCodigo)).TotalComIpi);
    }

    /// <summary>
    /// An empty summary opens nothing. The dialog is told deletion is possible only when the order
    /// is editable and both the item repository and the access context exist. The group to delete
    /// is read from the dialog after it closes, and deletion runs before the form is disposed.
    /// </summary>
    private async void BtnDetalharResumo_Click(object sender, EventArgs e)
    {
        var resumo = MontarResumoDetalhado();
        if (resumo.Count == 0) return;

        using var form = new PedidoResumoDetalhadoForm(resumo, _pedido.Editavel && _pedidoItemRepository is not null && _contextoAcesso is not null);
        form.ShowDialog(this);

        if (form.GrupoExcluir is PedidoGrupoExclusao grupoExcluir)
            await ExcluirGrupoResumoAsync(grupoExcluir);
    }

    private async Task ExcluirGrupoResumoAsync(PedidoGrupoExclusao grupoExcluir)
    {
        // The same conditions given to the dialog are checked again, so this method does nothing
        // when deletion isn't allowed.
        if (!_pedido.Editavel || _pedidoItemRepository is null || _contextoAcesso is null) return;
        try
        {
            // This path doesn't save the header for the user, unlike report generation, so unsaved
            // header edits stop the deletion.
            if (_cabecalhoAlterado)
            {
                MessageBox.Show("Salve o cabeçalho antes de excluir um grupo.", "Garriren Conecta", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // A null Familia in the group means all families. Each chosen variation maps IdLocal
            // to the quantity to remove. A repeated IdLocal makes ToDictionary throw, which the
            // catch below reports.
            var selecionadas = _itens
                .Where(i => grupoExcluir.Familia is null || i.Familia == grupoExcluir.Familia)
                .SelectMany(i => i.Variacoes)
                .Where(v => v.Quantidade > 0 && grupoExcluir.Inclui(ExibirMarca(v.Marca), v.Outlet))
                .ToDictionary(v => v.IdLocal, v => v.Quantidade);
            if (selecionadas.Count == 0) return;

            // Counts the items that lose at least one variation, not the variations.
            var modelosAtingidos = _itens.Count(i => i.Variacoes.Any(v => selecionadas.ContainsKey(v.IdLocal)));
            // Copies every item without the chosen variations, for pricing only. The value shown
            // for deletion is the current total minus this one: 1,000.00 now and 750.00 left shows
            // 250.00.
            var restantes = _itens
                .Select(i => new OFF.Models.PedidoItem
                {
                    Item = i.Item,
                    Familia = i.Familia,
                    Colecao = i.Colecao,
                    Variacoes = i.Variacoes.Where(v => !selecionadas.ContainsKey(v.IdLocal)).ToList()
                })
                .ToList();
            var valorAtual = CalcularValorResumo(_itens);
            var valorRestante = CalcularValorResumo(restantes);
            // Button2 makes "No" the default, so pressing Enter does not delete.
            if (MessageBox.Show(this,
                    $"Excluir: {grupoExcluir.Descricao}?\n\nModelos atingidos: {modelosAtingidos:N0}\nPeças a retirar: {selecionadas.Values.Sum():N0}\nValor a excluir com IPI: {valorAtual - valorRestante:C2}\n\nTotal com IPI atual: {valorAtual:C2}\nTotal com IPI após excluir: {valorRestante:C2}\n\nA exclusão não poderá ser desfeita automaticamente.",
                    "Garriren Conecta — Excluir grupo", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            // The finally block calls DefinirOcupadoItens(false) on every exit, including the
            // early returns above this point.
            DefinirOcupadoItens(true);
            // Sends the order id, the IdLocal-to-quantity map and the operating user, then reloads
            // so the grid and totals come from the stored data.
            await _pedidoItemRepository.ExcluirVariacoesAsync(_pedido.IdLocal, selecionadas, _contextoAcesso.EmOperacao.Usuario);
            await RecarregarPedidoEItensAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Não foi possível excluir o grupo.\n\n" + ex.Message, "Garriren Conecta", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { DefinirOcupadoItens(false); }
    }

    /// <summary>
    /// GerarRelatorioAsync catches its own exceptions, so this async void handler does not let them
    /// escape.
    /// </summary>
    private async void BtnRelatorio_Click(object? sender, EventArgs e)
    {
        await GerarRelatorioAsync();
    }

    private async Task GerarRelatorioAsync()
    {
        // Returns without a message if a repository or service is missing or the order has no
        // stored id yet (IdLocal of 0 or below).
        if (_clienteRepository is null || _pedidoLinhaService is null || _pedidoCalculoService is null || _pedido.IdLocal <= 0) return;
        try
        {
            // The finally block restores the cursor and calls AplicarEditabilidade instead of
            // re-enabling the button here. That call is skipped if the form was disposed during an
            // await.
            _btnRelatorio.Enabled = false;
            UseWaitCursor = true;
            // Pending header edits are saved first so the report uses them. A failing save, such
            // as one with no client selected, ends in the catch before any file is written.
            if (_cabecalhoAlterado)
                await SalvarCabecalhoAsync();

            var cliente = await _clienteRepository.ObterPorIdAsync(_pedido.ClienteIdLocal)
                          ?? throw new InvalidOperationException("O cliente do pedido não foi encontrado.");
            var relatorio = MontarRelatorio(cliente);
            var nomeBase = ObterNumeroRelatorio();

            using var dialog = new SaveFileDialog
            {
                AddExtension = true,
                DefaultExt = "pdf",
                FileName = $"Pedido{nomeBase}.pdf",
                Filter = "Arquivo PDF (*.pdf)|*.pdf",
                OverwritePrompt = true,
                Title = "Salvar relatório do pedido"
            };
            // Cancelling writes nothing, and the finally block still restores the form.
            if (dialog.ShowDialog(this) != DialogResult.OK) return;

            PedidoPdfService.Gerar(relatorio, dialog.FileName);
            if (MessageBox.Show(
                    "PDF gerado com sucesso.\n\nDeseja abrir o relatório para visualizar ou imprimir?",
                    "Garriren Conecta",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information,
                    MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                PedidoPdfService.Abrir(dialog.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Não foi possível gerar o relatório do pedido.\n\n" + ex.Message, "Garriren Conecta", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            UseWaitCursor = false;
            if (!IsDisposed) AplicarEditabilidade(_pedido.Editavel);
        }
    }

    /// <summary>
    /// Lines are built in item Ordem with an empty Numero. Each line takes its reference from the
    /// low-content flag, and its description is the family name, "Folheado" and that reference.
    /// Numbers are set only after the final sort.
    /// </summary>
    private OFF.Models.PedidoRelatorio MontarRelatorio(OFF.Models.Cliente cliente)
    {
        var servicoLinhas = _pedidoLinhaService ?? throw new InvalidOperationException("O serviço de linhas do pedido não está disponível.");
        var calculo = _pedidoCalculoService ?? throw new InvalidOperationException("O serviço de cálculo do pedido não está disponível.");
        var linhas = new List<OFF.Models.PedidoRelatorioItem>();
        var baixoTeor = _pedido.BaixoTeor ?? false;
        var percentualIpi = OFF.Services.PedidoCalculoService.ObterPercentualIpi(_pedido.TipoVendaCodigo);
        foreach (var item in _itens.OrderBy(item => item.Ordem))
        {
            foreach (var linha in servicoLinhas.Agrupar(item).Where(linha => linha.QuantidadeTotal > 0))
            {
                var valores = calculo.CalcularLinha(linha, _pedido.TabelaPercentual, _pedido.DescontoPercentual, baixoTeor, percentualIpi);
                var codigo = linha.ObterReferencia(baixoTeor);
                var marca = ExibirMarca(linha.Marca);
                var descricao = $"{ObterNomeFamilia(item.Familia)} Folheado {codigo}";
                linhas.Add(new OFF.Models.PedidoRelatorioItem(
                    "",
                    codigo,
                    item.Item,
                    linha.Colecao,
                    item.Familia,
                    descricao,
                    marca,
                    linha.QuantidadeAu,
                    linha.QuantidadeAg,
                    linha.QuantidadeMe,
                    linha.QuantidadeRd,
                    linha.QuantidadeTotal,
                    valores.PrecoUnitario,
                    valores.ValorDesconto,
                    valores.ValorIpi,
                    valores.TotalComIpi,
                    linha.Outlet));
            }
        }

        // Sorted by brand priority, then family priority, then reference ignoring case. Numero
        // uses "D2", a minimum of two digits: index 0 becomes "01", and the 100th line gets "100".
        linhas = linhas
            .OrderBy(item => ObterPrioridadeMarca(item.Marca))
            .ThenBy(item => ObterPrioridadeFamilia(item.FamiliaCodigo))
            .ThenBy(item => item.Referencia, StringComparer.OrdinalIgnoreCase)
            .Select((item, indice) => item with { Numero = (indice + 1).ToString("D2") })
            .ToList();

        // Outlet lines go under "OUTLET" whatever their brand. Each row counts distinct model
        // codes and distinct references, ignoring case, and sums the pieces. These rows come from
        // the report lines, so ContaComoModelo does not filter them as it does the on-screen
        // summary.
        var resumo = linhas
            .GroupBy(item => new { Marca = item.Outlet ? "OUTLET" : item.Marca, item.FamiliaCodigo })
            .OrderBy(grupo => ObterPrioridadeMarca(grupo.Key.Marca))
            .ThenBy(grupo => ObterPrioridadeFamilia(grupo.Key.FamiliaCodigo))
            .Select(grupo => new OFF.Models.PedidoRelatorioResumo(
                grupo.Key.Marca,
                ObterNomeFamilia(grupo.Key.FamiliaCodigo),
                grupo.Select(item => item.ModeloCodigo).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                grupo.Select(item => item.Referencia).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                grupo.Sum(item => item.Quantidade)))
            .ToList();

        return new OFF.Models.PedidoRelatorio
        {
            Pedido = _pedido,
            Cliente = cliente,
            Representante = lblRepresentanteValor.Text,
            Itens = linhas,
            ResumoFamilias = resumo
        };
    }

    /// <summary>
    /// Uses the first number present among NumPedAsix, NumPedWeb and NumeroLocal, and keeps only
    /// letters and digits so it can go in a file name; "123/45-A" becomes "12345A".
    /// </summary>
    private string ObterNumeroRelatorio()
    {
        var numero = _pedido.NumPedAsix ?? _pedido.NumPedWeb ?? _pedido.NumeroLocal;
        return new string(numero.Where(char.IsLetterOrDigit).ToArray());
    }

    /// <summary>
    /// On a read-only order the button only collapses the header. Otherwise a failed save is shown
    /// here, and AtualizarBotaoCabecalho resets the button on every exit.
    /// </summary>
    private async void BtnSalvarCabecalho_Click(object sender, EventArgs e)
    {
        if (!_pedido.Editavel)
        {
            ReduzirCabecalho();
            return;
        }

        try
        {
            btnSalvarCabecalho.Enabled = false;
            UseWaitCursor = true;
            await SalvarCabecalhoAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Não foi possível salvar o cabeçalho do pedido.\n\n" + ex.Message,
                "Garriren Conecta",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            UseWaitCursor = false;
            AtualizarBotaoCabecalho();
        }
    }

    /// <summary>
    /// This method throws instead of showing a message, so each caller decides how to report a
    /// failure. _cabecalhoAlterado is cleared only after both the save and the reload succeed, so a
    /// failure earlier leaves the edits marked as pending.
    /// </summary>
    private async Task SalvarCabecalhoAsync(CancellationToken cancellationToken = default)
    {
        if (!_pedido.Editavel) throw new InvalidOperationException("Este pedido não permite alterar o cabeçalho.");
        if (_pedidoRepository is null || _contextoAcesso is null || _clienteSelecionado is null)
            throw new InvalidOperationException("Selecione o cliente antes de salvar o pedido.");

        AtualizarPedidoPeloCabecalho();
        await _pedidoRepository.SalvarCabecalhoAsync(_pedido, cancellationToken);
        await RecarregarPedidoEItensAsync();
        lblPedidoLocalValor.Text = _pedido.NumeroLocal;
        AtualizarTitulo();
        AplicarEditabilidade(_pedido.Editavel);
        _cabecalhoAlterado = false;
        ReduzirCabecalho();
        txtItem.Focus();

        // Runs only for an order with a PedidoUid. It lists the records for the operating context
        // and takes the one linked to this order with status "N". SingleOrDefault throws if two
        // match, and the inner catch handles that.
        if (_pedido.PedidoUid.HasValue && _clienteRepository is not null)
        {
            try
            {
                var repo = new OFF.Repositories.PedidoPaLocalRepository(new OFF.Data.SqliteConnectionFactory(null));
                var pedidosPa = await repo.ListarAsync(_contextoAcesso.EmOperacao);
                var pa = pedidosPa.SingleOrDefault(p => p.PedidoNormalUid == _pedido.PedidoUid && p.Status == "N");
                if (pa is not null)
                {
                    var cliente = await _clienteRepository.ObterPorIdAsync(_pedido.ClienteIdLocal) ?? throw new InvalidOperationException("Cliente não encontrado.");
                    // The record is serialised to JSON before and after CopiarNegociacao and saved
                    // only when the two strings differ, so an unchanged record is not rewritten.
                    var antes = System.Text.Json.JsonSerializer.Serialize(pa);
                    OFF.Services.PedidoPaVinculoService.CopiarNegociacao(_pedido, cliente, pa);
                    if (antes != System.Text.Json.JsonSerializer.Serialize(pa))
                    {
                        await repo.SalvarAsync(pa, _contextoAcesso.EmOperacao, null, false);
                        MessageBox.Show(this, "A negociação do auxiliar em rascunho também foi atualizada. Ele continua sem desconto e sem IPI.");
                    }
                }
            }
            catch (Exception ex)
            {
                // The header is already saved by now, so this failure only shows a warning. It is
                // not passed to callers, and the header stays marked as saved.
                MessageBox.Show(this, "Cabeçalho normal salvo, mas o auxiliar precisa ser conferido: " + ex.Message);
            }
        }
    }


    /// <summary>
    /// All selections are read and the export rules are checked before anything is written. The 20%
    /// discount rule is checked after the client and user fields are copied but before the sale
    /// type, table, payment and discount fields.
    /// </summary>
    private void AtualizarPedidoPeloCabecalho()
    {
        var cliente = _clienteSelecionado ?? throw new InvalidOperationException("Selecione o cliente antes de salvar o pedido.");
        var contexto = _contextoAcesso ?? throw new InvalidOperationException("O contexto de acesso não está disponível.");

        var tipoSelecionado = ObterSelecionado<OpcaoPedido>(cboTipoVenda, "tipo de venda");
        ValidarVendaExportacao(tipoSelecionado.Codigo, cliente.Estado, contexto.Autenticado);
        var tabelaSelecionada = ObterSelecionado<TabelaPedidoOpcao>(cboTabela, "tabela");
        ValidarTabelaExportacao(tipoSelecionado.Codigo, tabelaSelecionada.Codigo, tabelaSelecionada.Percentual);
        var formaPagamentoSelecionada = ObterSelecionado<OpcaoPedido>(cboFormaPagamento, "forma de pagamento");
        var condicaoPagamentoSelecionada = ObterSelecionado<OpcaoPedido>(cboCondicaoPagamento, "condição de pagamento");
        var descontoSelecionado = ObterSelecionado<DescontoPedidoOpcao>(cboDesconto, "desconto");

        _pedido.ClienteIdLocal = cliente.IdLocal;
        _pedido.CodigoCliente = cliente.CodCliWeb;
        _pedido.RazaoSocialCliente = cliente.RazaoSocial;
        _pedido.NomeFantasiaCliente = cliente.NomeFantasia;
        _pedido.ContatoCliente = cliente.Contato;
        _pedido.TipoPessoaCliente = cliente.TipoPessoa;
        _pedido.MunicipioCodigo = cliente.MunicipioCodigo;
        _pedido.CidadeCliente = cliente.Municipio;
        _pedido.EstadoCliente = cliente.Estado;

        // The representative and creating-user fields are filled only when the order is new
        // (IdLocal 0). The last-change user is updated on every save.
        if (_pedido.IdLocal == 0)
        {
            _pedido.CodigoRepresentante = contexto.EmOperacao.CodRepr;
            _pedido.UsuarioAutenticado = contexto.Autenticado.Usuario;
            _pedido.UsuarioOperacao = contexto.EmOperacao.Usuario;
        }

        _pedido.UsuarioUltimaAlteracao = contexto.EmOperacao.Usuario;
        // A 20% discount is accepted only with sale type "02".
        if (descontoSelecionado.Percentual == 20 && tipoSelecionado.Codigo != "02")
            throw new InvalidOperationException("O desconto de 20% está disponível somente para Atacado.");
        _pedido.TipoVendaCodigo = tipoSelecionado.Codigo;
        _pedido.TipoVendaDescricao = tipoSelecionado.Descricao;
        _pedido.ModeloPedido = tipoSelecionado.Codigo;
        _pedido.TabelaCodigo = tabelaSelecionada.Codigo;
        _pedido.TabelaPercentual = tabelaSelecionada.Percentual;
        _pedido.FormaPagamentoCodigo = formaPagamentoSelecionada.Codigo;
        _pedido.FormaPagamentoDescricao = formaPagamentoSelecionada.Descricao;
        _pedido.CondPagCodigo = condicaoPagamentoSelecionada.Codigo;
        _pedido.CondPagDescricao = condicaoPagamentoSelecionada.Descricao;
        _pedido.DescontoPercentual = descontoSelecionado.Percentual;
        _pedido.Observacao = NormalizarTexto(txtObservacao.Text);
        // The buyer text is upper-cased with invariant culture, and a null result from
        // NormalizarTexto stays null.
        _pedido.Comprador = NormalizarTexto(_txtComprador.Text)?.ToUpperInvariant();
        _pedido.PedidoEspecial = chkPedidoEspecial.Checked;
        _pedido.Brinde = chkBrinde.Checked;
        _pedido.Inclusao = chkInclusao.Checked;
    }

    private async void BtnIncluirItem_Click(object sender, EventArgs e)
    {
        await IncluirOuEditarItemAsync();
    }
}
