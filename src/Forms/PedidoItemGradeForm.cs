using OFF.Models;
using OFF.Services;

namespace OFF.Forms;

/// <summary>
/// Quantity grid for one order item: one row per variation, priced with the order's table. The
/// typed quantities are written back into the item's variations only when the dialog closes with
/// OK, so a cancel leaves the item as it came in. EXCLUIR ITEM (shown only for an item already
/// stored) sets ExcluirSolicitado and leaves the delete to the caller.
/// </summary>
public sealed class PedidoItemGradeForm : BaseForm
{
    private readonly PedidoItem _item;
    private readonly DataGridView _grid = new();
    private readonly PictureBox _foto = new();
    private readonly Label _lblFoto = new();
    private readonly Label _lblTotal = new();
    private readonly List<LinhaGrade> _linhas;
    private readonly CancellationTokenSource _cancelamento = new();
    private string? _marcaFoto;

    public bool ExcluirSolicitado { get; private set; }

    /// <summary>The variation whose quantity was changed last; null when nothing was typed.</summary>
    public PedidoItemVariacao? UltimaVariacaoLancada { get; private set; }

    public PedidoItemGradeForm(PedidoItem item, int tabelaPercentual)
    {
        ArgumentNullException.ThrowIfNull(item);
        _item = item;
        var calculo = new PedidoCalculoService();
        // Only the platings the representative may pick are offered; a variation of another
        // plating that already holds a quantity stays in the grid so it can still be changed.
        _linhas = item.Variacoes
            .Where(v => v.Quantidade > 0 || BanhosPedido.Visiveis.Contains(v.Banho?.Trim().ToUpperInvariant() ?? ""))
            .Select(v => new LinhaGrade(v, calculo.CalcularLinha(
                new PedidoLinhaComercial { PrecoBaseNormal = v.PrecoBaseNormal, Promocao = v.Promocao, Outlet = v.Outlet },
                tabelaPercentual, 0).PrecoUnitario))
            .ToList();

        Text = $"Garriren Conecta - Item {item.Item}";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(860, 460);
        Size = new Size(1060, 600);
        BackColor = Color.FromArgb(243, 244, 246);
        Font = new Font("Segoe UI", 9F);
        ShowInTaskbar = false;
        KeyPreview = true;

        var faixa = new Label
        {
            Dock = DockStyle.Top,
            Height = 56,
            Padding = new Padding(20, 0, 0, 0),
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.FromArgb(32, 33, 36),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 13F, FontStyle.Bold),
            Text = $"ITEM {item.Item}   |   COLEÇÃO {item.Colecao}   |   TABELA +{tabelaPercentual}%"
        };

        ConfigurarGrid();

        _foto.Dock = DockStyle.Fill;
        _foto.SizeMode = PictureBoxSizeMode.Zoom;
        _foto.BackColor = Color.White;
        _lblFoto.Dock = DockStyle.Bottom;
        _lblFoto.Height = 28;
        _lblFoto.TextAlign = ContentAlignment.MiddleCenter;
        _lblFoto.ForeColor = Color.FromArgb(107, 114, 128);
        _lblFoto.Text = "Sem foto";
        var painelFoto = new Panel { Dock = DockStyle.Right, Width = 300, Padding = new Padding(12, 12, 12, 12) };
        painelFoto.Controls.Add(_foto);
        painelFoto.Controls.Add(_lblFoto);

        _lblTotal.Dock = DockStyle.Fill;
        _lblTotal.TextAlign = ContentAlignment.MiddleLeft;
        _lblTotal.Padding = new Padding(12, 0, 0, 0);
        _lblTotal.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        _lblTotal.ForeColor = Color.FromArgb(55, 65, 81);

        var btnSalvar = CriarBotao("SALVAR", 130, Color.FromArgb(196, 160, 100), Color.FromArgb(32, 33, 36));
        var btnCancelar = CriarBotao("CANCELAR", 120, Color.FromArgb(37, 39, 42), Color.White);
        var btnExcluir = CriarBotao("EXCLUIR ITEM", 130, Color.FromArgb(185, 28, 28), Color.White);
        // A line not yet stored has nothing to delete; closing it with CANCELAR discards it.
        btnExcluir.Visible = item.IdLocal > 0;
        btnSalvar.Click += (_, _) => Salvar();
        btnCancelar.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        btnExcluir.Click += (_, _) =>
        {
            if (MessageBox.Show(this, "Deseja excluir o item " + item.Item + " e todas as suas quantidades?", Text,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            ExcluirSolicitado = true;
            DialogResult = DialogResult.Abort;
            Close();
        };
        // Right to left: CANCELAR ends up at the far right, SALVAR beside it, EXCLUIR ITEM after.
        var botoes = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 460, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 6, 12, 0) };
        botoes.Controls.AddRange(new Control[] { btnCancelar, btnSalvar, btnExcluir });
        var rodape = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = Color.White };
        rodape.Controls.Add(_lblTotal);
        rodape.Controls.Add(botoes);

        // Docking is resolved in reverse order of addition, so the strip, footer and photo take
        // their space before the grid fills the rest.
        Controls.Add(_grid);
        Controls.Add(painelFoto);
        Controls.Add(rodape);
        Controls.Add(faixa);
        CancelButton = btnCancelar;
        // Ctrl+Enter saves from inside the grid, where Enter only moves to the next row.
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && e.Control) { e.SuppressKeyPress = true; Salvar(); }
        };
        Shown += (_, _) =>
        {
            var primeira = _grid.Rows.Cast<DataGridViewRow>().FirstOrDefault();
            if (primeira is not null)
                _grid.CurrentCell = primeira.Cells["colQuantidade"];
            _grid.Focus();
            AtualizarFoto();
        };
        FormClosed += (_, _) =>
        {
            _cancelamento.Cancel();
            _foto.Image?.Dispose();
            _foto.Image = null;
        };
        AtualizarTotal();
    }

    private void ConfigurarGrid()
    {
        _grid.Dock = DockStyle.Fill;
        _grid.AutoGenerateColumns = false;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AllowUserToResizeRows = false;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
        _grid.MultiSelect = false;
        _grid.BackgroundColor = Color.White;
        _grid.BorderStyle = BorderStyle.None;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.RowTemplate.Height = 28;
        _grid.EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;
        _grid.Columns.AddRange(
            Coluna("colReferencia", "Referência", 18),
            Coluna("colBanho", "Banho", 9),
            Coluna("colTamanho", "Tamanho", 10),
            Coluna("colAcabamento", "Acabamento", 14),
            Coluna("colMarca", "Marca", 10),
            Coluna("colSituacao", "Situação", 11),
            Coluna("colPreco", "Preço unit.", 13, "C2"),
            Coluna("colQuantidade", "Quantidade", 13));
        var quantidade = _grid.Columns["colQuantidade"]!;
        quantidade.ReadOnly = false;
        quantidade.ValueType = typeof(int);
        quantidade.DefaultCellStyle.BackColor = Color.FromArgb(255, 251, 235);
        quantidade.DefaultCellStyle.Font = new Font("Segoe UI", 10F, FontStyle.Bold);

        foreach (var linha in _linhas)
        {
            var v = linha.Variacao;
            var indice = _grid.Rows.Add(v.ReferenciaNormal, v.Banho, v.Tamanho, v.Acabamento, v.Marca,
                v.Outlet ? "OUTLET" : v.Promocao ? "PROMOÇÃO" : "", linha.Preco, linha.Quantidade == 0 ? null : linha.Quantidade);
            _grid.Rows[indice].Tag = linha;
        }

        _grid.CellValidating += (_, e) =>
        {
            if (_grid.Columns[e.ColumnIndex].Name != "colQuantidade") return;
            var texto = Convert.ToString(e.FormattedValue)?.Trim() ?? "";
            // A blank cell means zero; anything else must be a whole number of pieces.
            if (texto.Length == 0 || (int.TryParse(texto, out var valor) && valor >= 0))
            {
                _grid.Rows[e.RowIndex].ErrorText = "";
                return;
            }
            _grid.Rows[e.RowIndex].ErrorText = "Informe uma quantidade inteira, zero ou maior.";
            e.Cancel = true;
        };
        _grid.CellParsing += (_, e) =>
        {
            if (_grid.Columns[e.ColumnIndex].Name != "colQuantidade" || !string.IsNullOrWhiteSpace(Convert.ToString(e.Value))) return;
            e.Value = null;
            e.ParsingApplied = true;
        };
        _grid.CellValueChanged += (_, e) =>
        {
            if (e.RowIndex < 0 || _grid.Columns[e.ColumnIndex].Name != "colQuantidade" ||
                _grid.Rows[e.RowIndex].Tag is not LinhaGrade linha) return;
            // Mono's grid may keep the typed text instead of parsing it to the column's int type.
            var nova = int.TryParse(Convert.ToString(_grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value), out var valor) ? valor : 0;
            if (nova == linha.Quantidade) return;
            linha.Quantidade = nova;
            UltimaVariacaoLancada = linha.Variacao;
            AtualizarTotal();
        };
        _grid.CurrentCellChanged += (_, _) => AtualizarFoto();
    }

    private void Salvar()
    {
        // Commits a cell still being typed; an invalid value keeps the dialog open.
        if (_grid.IsCurrentCellInEditMode && !_grid.EndEdit()) return;
        foreach (var linha in _linhas)
            linha.Variacao.Quantidade = linha.Quantidade;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void AtualizarTotal()
    {
        var pecas = _linhas.Sum(l => l.Quantidade);
        var valor = _linhas.Sum(l => l.Quantidade * l.Preco);
        _lblTotal.Text = $"Peças: {pecas:N0}   |   Valor sem IPI e sem desconto: {valor:C2}";
    }

    /// <summary>
    /// The photo follows the brand of the selected row; it is looked up again only when the brand
    /// changes, and a missing photo or an unreachable host just shows "Sem foto".
    /// </summary>
    private async void AtualizarFoto()
    {
        var marca = (_grid.CurrentRow?.Tag as LinhaGrade)?.Variacao.Marca
                    ?? _linhas.Select(l => l.Variacao.Marca).FirstOrDefault(m => !string.IsNullOrWhiteSpace(m));
        if (marca is null || string.Equals(marca, _marcaFoto, StringComparison.OrdinalIgnoreCase)) return;
        _marcaFoto = marca;
        _lblFoto.Text = "Carregando foto...";
        Image? imagem = null;
        try
        {
            imagem = await new ProdutoFotoService().ObterFotoAsync(_item.Item, marca, _cancelamento.Token);
        }
        catch
        {
        }
        // The form may have closed, or the selection moved to another brand, during the lookup.
        if (IsDisposed || _cancelamento.IsCancellationRequested || !string.Equals(marca, _marcaFoto, StringComparison.OrdinalIgnoreCase))
        {
            imagem?.Dispose();
            return;
        }
        _foto.Image?.Dispose();
        _foto.Image = imagem;
        _lblFoto.Text = imagem is null ? "Sem foto" : "";
    }

    private static DataGridViewTextBoxColumn Coluna(string nome, string titulo, float peso, string? formato = null) => new()
    {
        Name = nome,
        HeaderText = titulo,
        FillWeight = peso,
        ReadOnly = true,
        SortMode = DataGridViewColumnSortMode.NotSortable,
        DefaultCellStyle = new DataGridViewCellStyle { Format = formato ?? "" }
    };

    internal static Button CriarBotao(string texto, int largura, Color fundo, Color frente) => new()
    {
        Size = new Size(largura, 36),
        Text = texto,
        BackColor = fundo,
        ForeColor = frente,
        FlatStyle = FlatStyle.Flat,
        Font = new Font("Segoe UI", 9F, FontStyle.Bold),
        UseVisualStyleBackColor = false,
        Margin = new Padding(5)
    };

    private sealed class LinhaGrade(PedidoItemVariacao variacao, decimal preco)
    {
        public PedidoItemVariacao Variacao { get; } = variacao;
        public decimal Preco { get; } = preco;
        public int Quantidade { get; set; } = variacao.Quantidade;
    }
}
