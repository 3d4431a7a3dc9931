/*
 * Runs the item side of an order form. An item code typed in the item box, or a double-clicked
 * grid row, opens a quantity-grid dialog, and its result is added, saved or deleted through the
 * item repository. The order and its items are then reloaded and the edited row is selected again.
 * Item work is refused until the header is saved (positive IdLocal, services present) and has no
 * pending changes, and DefinirOcupadoItens locks the item controls for each operation and unlocks
 * them in finally. The file also builds the family/outlet summary and the total labels, maps brand
 * and family codes for display and sorting, and applies a chosen client to the header.
 */
using OFF.Models;
using OFF.Services;

namespace OFF.Forms;

public partial class PedidoForm : BaseForm
{
    /// <summary>
    /// Only Enter acts here; SuppressKeyPress stops the text box from processing the key any
    /// further, and errors are caught inside IncluirOuEditarItemAsync, so this async void handler
    /// does not throw.
    /// </summary>
    private async void TxtItem_KeyDown(
        object? sender,
        KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Enter)
            return;

        e.SuppressKeyPress = true;
        await IncluirOuEditarItemAsync();
    }

    /// <summary>
    /// A code that matches an item already in _itens is edited with its current variations merged
    /// in; any other code is built as a new item by the assembly service. The dialog then decides:
    /// Cancelar saves nothing, Excluir deletes the item, and Salvar inserts a new item or saves the
    /// quantities of an existing one.
    /// </summary>
    private async Task IncluirOuEditarItemAsync()
    {
        if (string.IsNullOrWhiteSpace(txtItem.Text))
            return;

        // Items need a header that has been saved (IdLocal above zero) and all three services
        // resolved.
        if (_pedido.IdLocal <= 0
            || _pedidoItemRepository is null
            || _pedidoItemMontagemService is null
            || _contextoAcesso is null)
        {
            MessageBox.Show(
                "Salve o cabeçalho antes de incluir itens.",
                "Garriren Conecta",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        // Every item save ends by reloading _pedido from the repository, so items cannot be edited
        // while the header on screen differs from the stored one.
        if (_cabecalhoAlterado)
        {
            MessageBox.Show(
                "Salve as alterações do cabeçalho antes de editar os itens.",
                "Garriren Conecta",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        string codigo = txtItem.Text.Trim();
        // In finally, this flag decides whether the item box is cleared (after a save or delete)
        // or keeps its text selected so it can be typed over.
        bool itemSalvo = false;

        try
        {
            DefinirOcupadoItens(true);

            // The match ignores case and skips items that have any outlet variation. A code that
            // exists only as an outlet item therefore builds a new item instead of editing that
            // one.
            PedidoItem? existente = _itens.FirstOrDefault(item =>
                !item.Variacoes.Any(v => v.Outlet)
                && string.Equals(
                    item.Item,
                    codigo,
                    StringComparison.OrdinalIgnoreCase));

            PedidoItem item = existente is null
                ? await _pedidoItemMontagemService.MontarAsync(_pedido.IdLocal, codigo)
                : await MesclarVariacoesAtuaisAsync(existente);

            ResultadoGradeItem resultado = EditarQuantidades(
                item,
                out string? referenciaSelecionada);

            if (resultado == ResultadoGradeItem.Cancelar)
                return;

            // ExcluirItemAsync reloads the order on its own, so this path returns before the
            // reload below.
            if (resultado == ResultadoGradeItem.Excluir)
            {
                await ExcluirItemAsync(item);
                itemSalvo = true;
                return;
            }

            // A new item is inserted whole; an existing one only has its variation quantities
            // persisted.
            if (existente is null)
            {
                await _pedidoItemRepository.AdicionarAsync(
                    item,
                    _contextoAcesso.EmOperacao.Usuario);
            }
            else
            {
                await _pedidoItemRepository.SalvarQuantidadesAsync(
                    _pedido.IdLocal,
                    item.Variacoes,
                    _contextoAcesso.EmOperacao.Usuario);
            }

            // The item id and reference are passed on so the reloaded grid can select the same
            // line again.
            await RecarregarPedidoEItensAsync(item.IdLocal, referenciaSelecionada);
            itemSalvo = true;
        }
        catch (Exception erro)
        {
            MessageBox.Show(
                "Não foi possível incluir ou editar o item.\n\n" + erro.Message,
                "Garriren Conecta",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            // This also runs on the Cancelar return, where itemSalvo is still false.
            DefinirOcupadoItens(false);
            FocarCampoItem(itemSalvo);
        }
    }

    /// <summary>
    /// A header row gives RowIndex -1 and is ignored, and orders that cannot be edited open no
    /// editor.
    /// </summary>
    private async void DgvItens_CellDoubleClick(
        object? sender,
        DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || !_pedido.Editavel)
            return;

        await EditarItemSelecionadoAsync();
    }

    /// <summary>
    /// Edits the item behind the current grid row. Unlike the code-entry path, a missing row or
    /// service makes it return with no message. The item code is copied into the item box before
    /// the dialog opens.
    /// </summary>
    private async Task EditarItemSelecionadoAsync()
    {
        PedidoLinhaGrid? linha = ObterLinhaSelecionada();

        PedidoItem? item = linha is null
            ? null
            : _itens.FirstOrDefault(i => i.IdLocal == linha.PedidoItemIdLocal);

        if (item is null || _pedidoItemRepository is null
            || _pedidoItemMontagemService is null || _contextoAcesso is null)
        {
            return;
        }

        if (_cabecalhoAlterado)
        {
            MessageBox.Show(
                "Salve as alterações do cabeçalho antes de editar os itens.",
                "Garriren Conecta",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        txtItem.Text = item.Item;
        // Set only after the busy state is entered inside try, so finally refocuses the item box
        // only in that case.
        bool popupAberto = false;
        bool itemSalvo = false;

        try
        {
            DefinirOcupadoItens(true);
            popupAberto = true;

            item = await MesclarVariacoesAtuaisAsync(item);

            ResultadoGradeItem resultado = EditarQuantidades(
                item,
                out string? referenciaSelecionada);

            if (resultado == ResultadoGradeItem.Cancelar)
                return;

            if (resultado == ResultadoGradeItem.Excluir)
            {
                await ExcluirItemAsync(item);
                itemSalvo = true;
                return;
            }

            await _pedidoItemRepository.SalvarQuantidadesAsync(
                _pedido.IdLocal,
                item.Variacoes,
                _contextoAcesso.EmOperacao.Usuario);

            await RecarregarPedidoEItensAsync(item.IdLocal, referenciaSelecionada);
            itemSalvo = true;
        }
        catch (Exception erro)
        {
            MessageBox.Show(
                "Não foi possível editar o item.\n\n" + erro.Message,
                "Garriren Conecta",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            DefinirOcupadoItens(false);
            if (popupAberto)
                FocarCampoItem(itemSalvo);
        }
    }

    /// <summary>
    /// With limpar true the box is emptied and focused. With false, text such as "ABC12" stays and
    /// is selected, so the next keystroke replaces it.
    /// </summary>
    private void FocarCampoItem(bool limpar)
    {
        if (limpar)
            txtItem.Clear();

        txtItem.Focus();

        if (!limpar)
            txtItem.SelectAll();
    }

    /// <summary>
    /// Shows the modal quantity grid for one item, with the price panel greyed out while it is
    /// open. Delete requested in the dialog gives Excluir, OK gives Salvar, and anything else gives
    /// Cancelar. Through the out value it also returns which reference line the grid should select
    /// after the reload.
    /// </summary>
    private ResultadoGradeItem EditarQuantidades(
        PedidoItem item,
        out string? referenciaSelecionada)
    {
        PedidoLinhaGrid? linhaSelecionada = ObterLinhaSelecionada();

        // If the selected row belongs to item 7 with reference R, editing item 7 keeps R; editing
        // any other item starts with null.
        referenciaSelecionada = linhaSelecionada?.PedidoItemIdLocal == item.IdLocal
            ? linhaSelecionada.Referencia
            : null;

        // The using scope covers the reads of ExcluirSolicitado and UltimaVariacaoLancada below,
        // so the dialog is disposed only after them.
        using var editor = new PedidoItemGradeForm(item, _pedido.TabelaPercentual);

        // Salva as cores originais dos controles do painel de preço
        var coresOriginais = pnlPrecoItem.Controls
            .Cast<Control>()
            .ToDictionary(c => c, c => c.ForeColor);

        // The panel state is captured first so finally can restore it even if ShowDialog throws.
        Color corOriginalPainel = pnlPrecoItem.BackColor;
        bool habilitadoOriginal = pnlPrecoItem.Enabled;
        string textoOriginalPreco = lblPrecoItemValor.Text;

        DialogResult resultado;
        try
        {
            // Desabilita visualmente o painel de preço enquanto a variação está sendo editada
            pnlPrecoItem.BackColor = Color.FromArgb(225, 228, 232);
            foreach (Control ctrl in coresOriginais.Keys)
                ctrl.ForeColor = Color.FromArgb(160, 165, 172);
            pnlPrecoItem.Enabled = false;
            lblPrecoItemValor.Text = "";

            resultado = editor.ShowDialog(this);

            // A cancelled dialog clears the typed code, while a delete request keeps it.
            if (resultado != DialogResult.OK && !editor.ExcluirSolicitado)
                txtItem.Clear();
        }
        finally
        {
            pnlPrecoItem.Enabled = habilitadoOriginal;
            pnlPrecoItem.BackColor = corOriginalPainel;
            foreach (var (ctrl, cor) in coresOriginais)
                ctrl.ForeColor = cor;
            lblPrecoItemValor.Text = textoOriginalPreco;
        }

        // A delete request is checked before the dialog result and takes precedence over it.
        if (editor.ExcluirSolicitado)
            return ResultadoGradeItem.Excluir;

        if (resultado == DialogResult.OK)
        {
            // The last variation entered in the dialog replaces the captured reference. BaixoTeor
            // == true treats a null flag as false.
            PedidoItemVariacao? ultimaVariacao = editor.UltimaVariacaoLancada;

            if (ultimaVariacao is not null)
                referenciaSelecionada = ultimaVariacao.ObterReferencia(
                    _pedido.BaixoTeor == true);
        }

        return resultado == DialogResult.OK
            ? ResultadoGradeItem.Salvar
            : ResultadoGradeItem.Cancelar;
    }

    private async void BtnExcluirItem_Click(object? sender, EventArgs e)
    {
        await ExcluirItemSelecionadoAsync();
    }

    private async void DgvItens_KeyDown(
        object? sender,
        KeyEventArgs e)
    {
        if (e.KeyCode != Keys.Delete)
            return;

        e.SuppressKeyPress = true;
        await ExcluirItemSelecionadoAsync();
    }

    /// <summary>
    /// Deletes the item behind the current row after a Yes/No prompt whose default button is No.
    /// Orders that cannot be edited, a missing row or missing services make it return silently.
    /// </summary>
    private async Task ExcluirItemSelecionadoAsync()
    {
        PedidoLinhaGrid? linha = ObterLinhaSelecionada();

        PedidoItem? item = linha is null
            ? null
            : _itens.FirstOrDefault(i => i.IdLocal == linha.PedidoItemIdLocal);

        if (item is null || !_pedido.Editavel || _pedidoItemRepository is null
            || _contextoAcesso is null)
        {
            return;
        }

        DialogResult confirmacao = MessageBox.Show(
            "Deseja excluir o item " + item.Item + " e todas as suas quantidades?",
            "Garriren Conecta",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2);

        if (confirmacao != DialogResult.Yes)
            return;

        try
        {
            DefinirOcupadoItens(true);
            await ExcluirItemAsync(item);
            txtItem.Focus();
        }
        catch (Exception erro)
        {
            MessageBox.Show(
                "Não foi possível excluir o item.\n\n" + erro.Message,
                "Garriren Conecta",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            DefinirOcupadoItens(false);
        }
    }

    /// <summary>
    /// The null-forgiving operators rely on every caller having checked the repository and access
    /// context first. The reload passes no item id, so no row is chosen for reselection.
    /// </summary>
    private async Task ExcluirItemAsync(PedidoItem item)
    {
        await _pedidoItemRepository!.ExcluirAsync(
            _pedido.IdLocal,
            item.IdLocal,
            _contextoAcesso!.EmOperacao.Usuario);

        await RecarregarPedidoEItensAsync();
    }

    /// <summary>
    /// Without an order repository nothing is reloaded. An order that no longer exists throws, and
    /// callers catch this and show it. Replacing _pedido also refreshes the values that
    /// AtualizarTotais reads.
    /// </summary>
    private async Task RecarregarPedidoEItensAsync(
        long? selecionarItemId = null,
        string? referencia = null)
    {
        if (_pedidoRepository is null)
            return;

        _pedido = await _pedidoRepository.ObterPorIdAsync(_pedido.IdLocal)
            ?? throw new InvalidOperationException("O pedido não foi encontrado.");

        await CarregarItensAsync(selecionarItemId, referencia);
    }

    /// <summary>
    /// Binding null before a new list copy makes the grid rebind from scratch. The price panel is
    /// then refreshed for whatever row is current.
    /// </summary>
    private void AtualizarGridItens(IReadOnlyList<PedidoLinhaGrid> linhas)
    {
        dgvItens.DataSource = null;
        dgvItens.DataSource = linhas.ToList();
        dgvItens.ClearSelection();
        AtualizarItemSelecionado();
    }

    /// <summary>
    /// Only items that count as models take part. Each item's variations with quantity above zero
    /// are split into outlet and regular parts, so an item holding both counts once in a regular
    /// row and once in an outlet row. The parts are grouped by outlet flag and family, regular rows
    /// come first (false sorts before true), then rows are ordered by family code. Modelos is the
    /// number of parts in a group. Variacoes[0] is present because each part comes from a non-empty
    /// group.
    /// </summary>
    private void AtualizarResumo()
    {
        var resumo = _itens
            .Where(item => item.ContaComoModelo)
            .SelectMany(item => item.Variacoes
                .Where(v => v.Quantidade > 0)
                .GroupBy(v => v.Outlet)
                .Select(g => new PedidoItem
                {
                    Item = item.Item,
                    Familia = item.Familia,
                    Colecao = item.Colecao,
                    Variacoes = g.ToList()
                }))
            .GroupBy(item => new
            {
                Outlet = item.Variacoes[0].Outlet,
                item.Familia
            })
            .OrderBy(grupo => grupo.Key.Outlet)
            .ThenBy(grupo => grupo.Key.Familia)
            .Select(grupo => new ResumoFamiliaGrid(
                (grupo.Key.Outlet ? "OUTLET - " : "") + ObterNomeFamilia(grupo.Key.Familia!),
                grupo.Count(),
                grupo.Sum(item => item.QuantidadeTotal),
                grupo.Key.Familia!,
                CalcularValorResumo(grupo),
                grupo.Key.Outlet))
            .ToList();

        dgvResumo.DataSource = null;
        dgvResumo.DataSource = resumo;
        dgvResumo.ClearSelection();
        // The delete column appears only when the order can be edited and the services needed to
        // delete are present.
        dgvResumo.Columns["colResumoExcluir"]!.Visible =
            _pedido.Editavel && _pedidoItemRepository is not null && _contextoAcesso is not null;
        lblResumoTotal.Text = "TOTAL";
        lblResumoModelosTotal.Text = resumo.Sum(r => r.Modelos).ToString("N0");
        lblResumoQuantidadeTotal.Text = resumo.Sum(r => r.Quantidade).ToString("N0");
        btnDetalharResumo.Enabled = resumo.Count > 0;
    }

    private void AtualizarTotais()
    {
        // "C2" formats with the current culture's currency symbol and two decimals.
        lblTotalPedidoValor.Text = _pedido.ValorTotalSemIpi.ToString("C2");
        lblDescontoPedidoValor.Text = _pedido.ValorDesconto.ToString("C2");
        lblIpiPedidoValor.Text = _pedido.ValorIpi.ToString("C2");
        lblTotalComIpiPedidoValor.Text = _pedido.ValorTotalComIpi.ToString("C2");
    }

    /// <summary>
    /// With no current row the panel shows a dash and a zero price, and the delete button needs
    /// both an editable order and a row.
    /// </summary>
    private void AtualizarItemSelecionado()
    {
        PedidoLinhaGrid? linha = ObterLinhaSelecionada();
        lblPrecoItemReferencia.Text = linha?.Referencia ?? "—";
        lblPrecoItemValor.Text = (linha?.PrecoUnitarioComIpi ?? 0m).ToString("C2");
        btnExcluirItem.Enabled = _pedido.Editavel && linha is not null;
    }

    /// <summary>
    /// Reads CurrentRow, not the Selected rows, so a row can be current while nothing is
    /// highlighted.
    /// </summary>
    private PedidoLinhaGrid? ObterLinhaSelecionada()
    {
        return dgvItens.CurrentRow?.DataBoundItem as PedidoLinhaGrid;
    }

    /// <summary>
    /// Among the rows of the given item, prefers the one whose reference matches after trimming and
    /// ignoring case, otherwise takes the item's first row. A null reference matches a row whose
    /// reference is also null. The chosen row is scrolled to the top.
    /// </summary>
    private void SelecionarItemNoGrid(long pedidoItemIdLocal, string? referencia = null)
    {
        var linhas = dgvItens.Rows
            .Cast<DataGridViewRow>()
            .Where(r => r.DataBoundItem is PedidoLinhaGrid linha
                && linha.PedidoItemIdLocal == pedidoItemIdLocal)
            .ToList();

        DataGridViewRow? linha = linhas.FirstOrDefault(r =>
            r.DataBoundItem is PedidoLinhaGrid linha
            && string.Equals(
                linha.Referencia?.Trim(),
                referencia?.Trim(),
                StringComparison.OrdinalIgnoreCase))
            ?? linhas.FirstOrDefault();

        if (linha is null)
            return;

        dgvItens.ClearSelection();
        dgvItens.CurrentCell = linha.Cells[0];
        linha.Selected = true;
        dgvItens.FirstDisplayedScrollingRowIndex = linha.Index;
        AtualizarItemSelecionado();
    }

    /// <summary>
    /// Including items also needs a saved header, and the summary detail button also needs at least
    /// one item that counts as a model.
    /// </summary>
    private void DefinirOcupadoItens(bool ocupado)
    {
        UseWaitCursor = ocupado;
        txtItem.Enabled = !ocupado && _pedido.Editavel && _pedido.IdLocal > 0;
        btnIncluirItem.Enabled = !ocupado && _pedido.Editavel && _pedido.IdLocal > 0;
        btnExcluirItem.Enabled = !ocupado && _pedido.Editavel && ObterLinhaSelecionada() is not null;
        dgvItens.Enabled = !ocupado;
        dgvResumo.Enabled = !ocupado;
        btnDetalharResumo.Enabled = !ocupado && _itens.Any(i => i.ContaComoModelo);
    }

    /// <summary>
    /// Zero becomes null so the grid cell shows blank instead of 0.
    /// </summary>
    private static int? ExibirQuantidade(int quantidade)
    {
        return quantidade == 0 ? null : quantidade;
    }

    private static decimal Arredondar(decimal valor)
    {
        // Halves round away from zero: 2.345 gives 2.35 and -2.345 gives -2.35, where the default
        // banker's rounding would give 2.34.
        return decimal.Round(valor, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Six codes fold into two display names; any other code comes back trimmed, and null becomes
    /// an empty string.
    /// </summary>
    internal static string ExibirMarca(string? codigo)
    {
        return codigo?.Trim() switch
        {
            "000001" or "000002" or "000003" => "GARRIREN",
            "000004" or "000005" or "000006" => "BELLA MELRIVIK",
            _ => codigo?.Trim() ?? ""
        };
    }

    /// <summary>
    /// An unknown family code is returned unchanged, and a null input still returns null despite
    /// the string return type.
    /// </summary>
    internal static string ObterNomeFamilia(string? familia)
    {
        return familia switch
        {
            "12" => "Anel",
            "22" => "Brinco",
            "32" => "Conjunto",
            "42" => "Pingente",
            "62" => "Corrente",
            "82" => "Pulseira",
            _ => familia!
        };
    }

    /// <summary>
    /// Sort key for brand names, matched after trimming and ignoring case; names outside the two
    /// known brands share the last place.
    /// </summary>
    internal static int ObterPrioridadeMarca(string? marca)
    {
        return marca?.Trim().ToUpperInvariant() switch
        {
            "GARRIREN" => 0,
            "BELLA MELRIVIK" => 1,
            _ => 2
        };
    }

    /// <summary>
    /// Sorts the six known family codes in the order listed here, 0 to 5, and puts every other code
    /// last at 6.
    /// </summary>
    internal static int ObterPrioridadeFamilia(string? familia)
    {
        return familia?.Trim() switch
        {
            "12" => 0,
            "22" => 1,
            "32" => 2,
            "42" => 3,
            "62" => 4,
            "82" => 5,
            _ => 6
        };
    }
    /// <summary>
    /// While _carregando is set, MarcarAlterado returns early, so setting these fields does not
    /// mark the header; the single call at the end marks it once. An export model "05" falls back
    /// to "01" when there is no access context or the export check fails. The table then follows
    /// "05", or the client's TipoVenda, or "01".
    /// </summary>
    private void AplicarCliente(ClientePedidoResumo cliente)
    {
        _carregando = true;
        _clienteSelecionado = cliente;
        txtCliente.Text = cliente.Exibicao;
        txtPessoa.Text = cliente.TipoPessoa;
        txtCidade.Text = cliente.Municipio;
        txtUF.Text = cliente.Estado;
        _txtComprador.Text = cliente.Contato?.Trim().ToUpperInvariant() ?? "";

        btnCadastroCliente.Enabled = true;
        btnFinanceiroCliente.Enabled = true;

        string modeloPadrao = cliente.ModeloPedido ?? "01";
        if (modeloPadrao == "05")
        {
            if (_contextoAcesso is null
                || !PodeVenderExportacao(cliente.Estado, _contextoAcesso.Autenticado))
            {
                modeloPadrao = "01";
            }
        }

        SelecionarValor(cboTipoVenda, modeloPadrao);
        SelecionarValor(cboTabela, modeloPadrao == "05" ? "05" : cliente.TipoVenda ?? "01");
        SelecionarValor(cboFormaPagamento, "BOLETO");
        SelecionarValor(cboCondicaoPagamento, cliente.CondPag);
        SelecionarValor(cboDesconto, 0);

        _carregando = false;
        MarcarAlterado();
    }

    /// <summary>
    /// A model other than "05" unlocks the table for editable orders. "05" is validated and locks
    /// the table at "05"; on failure the model reverts to "01" and the reason is shown. With no
    /// client or context the choice stays as it is.
    /// </summary>
    private void CboTipoVenda_SelectionChangeCommitted(object? sender, EventArgs e)
    {
        if (cboTipoVenda.SelectedItem is not OpcaoPedido modelo)
            return;

        if (modelo.Codigo != "05")
        {
            cboTabela.Enabled = _pedido.Editavel;
            return;
        }

        if (_clienteSelecionado is null || _contextoAcesso is null)
            return;

        try
        {
            ValidarVendaExportacao(
                modelo.Codigo,
                _clienteSelecionado.Estado,
                _contextoAcesso.Autenticado);

            SelecionarValor(cboTabela, "05");
            cboTabela.Enabled = false;
        }
        catch (Exception erro)
        {
            SelecionarValor(cboTipoVenda, "01");
            cboTabela.Enabled = _pedido.Editavel;

            MessageBox.Show(
                erro.Message,
                "Garriren Conecta - Venda exportação",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// The flag set here is what blocks item editing until the header is saved.
    /// </summary>
    private void MarcarAlterado()
    {
        if (_carregando || _clienteSelecionado is null || !_pedido.Editavel)
            return;

        _cabecalhoAlterado = true;
        btnSalvarCabecalho.Enabled = true;
    }

    /// <summary>
    /// The number shows "NOVO" until PedidoIdLocal has a value; the client part uses the trade name
    /// and falls back to the corporate name.
    /// </summary>
    private void AtualizarTitulo()
    {
        string numero = PedidoIdLocal.HasValue ? _pedido.NumeroLocal : "NOVO";
        string? cliente = _clienteSelecionado?.NomeFantasia?.Trim();
        if (string.IsNullOrWhiteSpace(cliente))
            cliente = _clienteSelecionado?.RazaoSocial?.Trim();

        Text = string.IsNullOrWhiteSpace(cliente)
            ? "Pedido " + numero
            : "Pedido " + numero + " - " + cliente;
    }

    /// <summary>
    /// Owner-drawn: the closed box shows only the table code, while the dropdown list shows the
    /// full Exibicao text.
    /// </summary>
    private void CboTabela_DrawItem(object? sender, DrawItemEventArgs e)
    {
        e.DrawBackground();

        if (e.Index < 0
            || cboTabela.Items[e.Index] is not TabelaPedidoOpcao opcao)
            return;

        string texto =
            (e.State & DrawItemState.ComboBoxEdit) != 0
            ? opcao.Codigo
            : opcao.Exibicao;

        using var brush = new SolidBrush(e.ForeColor);
        e.Graphics.DrawString(
            texto,
            e.Font ?? Font,
            brush,
            e.Bounds.X + 4,
            e.Bounds.Y + 3);
        e.DrawFocusRectangle();
    }

    /// <summary>
    /// A null value clears the selection; a value not found in the bound list also ends with no
    /// selection (index -1).
    /// </summary>
    private static void SelecionarValor(ComboBox combo, object? valor)
    {
        if (valor is null)
        {
            combo.SelectedIndex = -1;
            return;
        }

        combo.SelectedValue = valor;

        if (combo.SelectedIndex < 0)
            combo.SelectedIndex = -1;
    }
}
