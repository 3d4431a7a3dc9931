/*
 * Shows a read-only grid of receivable installments that can be searched and sorted, either all
 * those the session may see or only those of one client. The constructor builds the layout and the
 * grid. When the form is first shown, CarregarAsync fetches the list once into _parcelas. Loading,
 * searching and clicking a column header all end in AplicarFiltro, which filters that cached list
 * in memory and sorts it by _campoOrdenacao and _ordenacaoCrescente. It then rebinds the grid and
 * recomputes the status-bar count and totals. While rows are drawn, Grid_CellFormatting marks
 * overdue open amounts in bold red.
 */
using OFF.Models;
using OFF.Repositories;

namespace OFF.Forms;

public sealed class CobrancaForm : BaseForm
{
    private readonly SessaoUsuario _sessao;
    private readonly ParcelaReceberLocalRepository _repository;
    /// <summary>
    /// Null selects the general report (ListarVisiveisAsync and the generic titles); otherwise it
    /// holds the trimmed client code used for ListarPorClienteAsync and the titles.
    /// </summary>
    private readonly string? _cliente;
    private readonly TextBox _txtPesquisa = new();
    private readonly Button _btnPesquisar = new();
    private readonly Button _btnFechar = new();
    private readonly DataGridView _grid = new();
    private readonly ToolStripStatusLabel _lblQuantidade = new();
    private readonly ToolStripStatusLabel _lblTotais = new();
    /// <summary>
    /// Holds the list from the last successful load. It starts empty, so filtering and totals work
    /// on zero rows until a load succeeds.
    /// </summary>
    private IReadOnlyList<ParcelaReceber> _parcelas = Array.Empty<ParcelaReceber>();
    /// <summary>
    /// Holds a column DataPropertyName; Ordenar and AtualizarIndicadorOrdenacao compare against it.
    /// The initial state sorts by due date, ascending.
    /// </summary>
    private string _campoOrdenacao = "Vencimento";
    private bool _ordenacaoCrescente = true;

    public CobrancaForm(SessaoUsuario sessao, ParcelaReceberLocalRepository repository, string? cliente = null)
    {
        _sessao = sessao;
        _repository = repository;
        // A blank or whitespace-only client, such as " ", is treated as no client, so the form
        // shows the general report rather than querying an empty code.
        _cliente = string.IsNullOrWhiteSpace(cliente) ? null : cliente.Trim();

        ConfigurarFormulario();
        ConfigurarGrid();

        // Loading starts in Shown, so the window is already visible while the query runs.
        // CarregarAsync catches its own errors, so the async handler does not throw on a failed
        // load.
        Shown += async (_, _) => await CarregarAsync();
        // Searching never queries the repository again; it only re-filters the list already in
        // _parcelas.
        _btnPesquisar.Click += (_, _) => AplicarFiltro();
        _btnFechar.Click += (_, _) => Close();
    }

    private void ConfigurarFormulario()
    {
        Text = _cliente is null ? "Garriren Conecta - Relatório de cobrança" : $"Garriren Conecta - Parcelas do cliente {_cliente}";
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(1100, 620);
        ClientSize = new Size(1280, 720);
        BackColor = Color.FromArgb(233, 234, 236);
        Font = new Font("Segoe UI", 9F);

        var layout = new TableLayoutPanel
        {
            ColumnCount = 1,
            RowCount = 3,
            Dock = DockStyle.Fill,
            Margin = new Padding(0),
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 96F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));

        var topo = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(243, 244, 246) };
        var lblTitulo = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI", 20F, FontStyle.Bold),
            ForeColor = Color.FromArgb(31, 41, 55),
            Location = new Point(24, 28),
            Text = _cliente is null ? "Relatório de cobrança" : $"Parcelas em aberto — Cliente {_cliente}",
        };
        // The summary label and search box start at x = 360 at least, or 28 px past the measured
        // title, so a long client title pushes them right. Example: a title at left 24 that is 500
        // px wide gives 24 + 500 + 28 = 552.
        var posicaoResumo = Math.Max(360, lblTitulo.Left + lblTitulo.PreferredSize.Width + 28);
        var lblResumo = new Label
        {
            AutoSize = true,
            ForeColor = Color.FromArgb(107, 114, 128),
            Location = new Point(posicaoResumo, 18),
            Text = _sessao.PodeConsultarTodosRepresentantes ? "Todos os representantes" : $"Representante {_sessao.CodRepr}",
        };

        _txtPesquisa.Anchor = AnchorStyles.Left | AnchorStyles.Top;
        _txtPesquisa.Font = new Font("Segoe UI", 10F);
        _txtPesquisa.Location = new Point(posicaoResumo, 42);
        _txtPesquisa.Size = new Size(500, 25);
        _txtPesquisa.PlaceholderText = "Cliente, razão social, documento, banco, situação, cidade ou UF";

        ConfigurarBotao(_btnPesquisar, "PESQUISAR", new Point(1000, 36), new Size(120, 36),
            Color.FromArgb(37, 39, 42), Color.White);
        ConfigurarBotao(_btnFechar, "FECHAR", new Point(1130, 36), new Size(120, 36),
            Color.FromArgb(86, 88, 92), Color.White);

        // Pins FECHAR 24 px from the right edge and PESQUISAR 10 px to its left, then stretches
        // the search box to stop 20 px before PESQUISAR, with a minimum width of 220. Example: for
        // a panel width of 1280, FECHAR is at 1136, PESQUISAR at 1006, and with the box at x = 360
        // its width is 626.
        void OrganizarTopo()
        {
            _btnFechar.Left = topo.ClientSize.Width - _btnFechar.Width - 24;
            _btnPesquisar.Left = _btnFechar.Left - _btnPesquisar.Width - 10;
            _txtPesquisa.Width = Math.Max(220, _btnPesquisar.Left - _txtPesquisa.Left - 20);
        }

        topo.Controls.AddRange(new Control[] { lblTitulo, lblResumo, _txtPesquisa, _btnPesquisar, _btnFechar });
        topo.Resize += (_, _) => OrganizarTopo();
        // Applies the arrangement once with the panel's current size, instead of waiting for the
        // first Resize.
        OrganizarTopo();

        var status = new StatusStrip
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(32, 33, 36),
            SizingGrip = false,
        };
        _lblQuantidade.ForeColor = Color.White;
        _lblQuantidade.Text = "0 parcela(s)";
        // This Spring label takes up all free width in the strip, which pushes the totals to the
        // right end.
        var espacador = new ToolStripStatusLabel { Spring = true };
        _lblTotais.ForeColor = Color.FromArgb(196, 160, 100);
        _lblTotais.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        status.Items.AddRange(new ToolStripItem[] { _lblQuantidade, espacador, _lblTotais });

        layout.Controls.Add(topo, 0, 0);
        layout.Controls.Add(_grid, 0, 1);
        layout.Controls.Add(status, 0, 2);
        Controls.Add(layout);
        // Pressing Enter in the search box runs the same filter as the PESQUISAR button.
        AcceptButton = _btnPesquisar;
    }

    private void ConfigurarGrid()
    {
        _grid.Dock = DockStyle.Fill;
        // Only the columns added below are bound; other properties of ParcelaReceber never appear.
        _grid.AutoGenerateColumns = false;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AllowUserToResizeRows = false;
        _grid.ReadOnly = true;
        _grid.MultiSelect = false;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.BackgroundColor = Color.FromArgb(243, 244, 246);
        _grid.BorderStyle = BorderStyle.None;
        _grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersHeight = 34;
        _grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Color.FromArgb(31, 41, 55),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            Alignment = DataGridViewContentAlignment.MiddleLeft,
        };
        _grid.DefaultCellStyle = new DataGridViewCellStyle
        {
            Font = Font, // Mono paints cells of a style without a font with a null font.
            BackColor = Color.White,
            ForeColor = Color.FromArgb(32, 33, 36),
            SelectionBackColor = Color.FromArgb(224, 207, 174),
            SelectionForeColor = Color.FromArgb(32, 33, 36),
            Padding = new Padding(4, 0, 4, 0),
        };
        _grid.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Color.FromArgb(249, 250, 251),
        };
        _grid.RowTemplate.Height = 32;
        // The nameof values become each column's DataPropertyName, the same strings that Ordenar,
        // the header click and the cell formatting match against.
        _grid.Columns.AddRange(
            CriarColuna(nameof(ParcelaReceber.Cliente), "Cliente", 80),
            CriarColuna(nameof(ParcelaReceber.OrigemBase), "Origem", 80),
            CriarColuna(nameof(ParcelaReceber.Razao), "Razão Social", 320),
            CriarColuna(nameof(ParcelaReceber.Repres), "Rep.", 55),
            CriarColuna(nameof(ParcelaReceber.Banco), "Banco", 150),
            CriarColuna(nameof(ParcelaReceber.Documento), "Documento", 90),
            CriarColuna(nameof(ParcelaReceber.ParcelaExibicao), "Parc.", 55),
            CriarColuna(nameof(ParcelaReceber.Vencimento), "Vencimento", 95, "dd/MM/yyyy"),
            CriarColuna(nameof(ParcelaReceber.Situacao), "Situação", 190),
            CriarColuna(nameof(ParcelaReceber.ValorParcela), "Valor Parcela", 105, "C2"),
            CriarColuna(nameof(ParcelaReceber.ValorPago), "Valor Pago", 115, "C2"),
            CriarColuna(nameof(ParcelaReceber.ValorEmAberto), "Valor Em aberto", 115, "C2"),
            CriarColuna(nameof(ParcelaReceber.Cidade), "Cidade", 160),
            CriarColuna(nameof(ParcelaReceber.Estado), "UF", 50));

        foreach (DataGridViewColumn coluna in _grid.Columns)
        {
            // Programmatic mode stops the grid from sorting by itself; the header click handler
            // re-sorts the data, and AtualizarIndicadorOrdenacao sets the arrow.
            coluna.SortMode = DataGridViewColumnSortMode.Programmatic;
            if (coluna.DataPropertyName is nameof(ParcelaReceber.ValorParcela)
                or nameof(ParcelaReceber.ValorPago)
                or nameof(ParcelaReceber.ValorEmAberto))
            {
                coluna.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
        }

        _grid.CellFormatting += Grid_CellFormatting;
        _grid.ColumnHeaderMouseClick += Grid_ColumnHeaderMouseClick;
    }

    private void Grid_ColumnHeaderMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
    {
        if (e.ColumnIndex < 0)
            return;

        var campo = _grid.Columns[e.ColumnIndex].DataPropertyName;
        if (string.IsNullOrWhiteSpace(campo))
            return;

        // Clicking the current sort column flips its direction; clicking a different column makes
        // it the sort column and starts ascending.
        if (string.Equals(_campoOrdenacao, campo, StringComparison.Ordinal))
            _ordenacaoCrescente = !_ordenacaoCrescente;
        else
        {
            _campoOrdenacao = campo;
            _ordenacaoCrescente = true;
        }

        // The rebuild uses whatever text is in the search box now, even if PESQUISAR was not
        // pressed after typing it.
        AplicarFiltro();
    }

    /// <summary>
    /// Maps the sort column to a key. The Parc. column sorts by the raw Parcela value, not by its
    /// display text. An unknown name falls back to due date. LINQ ordering is stable, so tied rows
    /// keep the order in which the repository returned them.
    /// </summary>
    private IEnumerable<ParcelaReceber> Ordenar(IEnumerable<ParcelaReceber> parcelas) =>
        _campoOrdenacao switch
        {
            nameof(ParcelaReceber.Cliente) => OrdenarPor(parcelas, p => p.Cliente),
            nameof(ParcelaReceber.OrigemBase) => OrdenarPor(parcelas, p => p.OrigemBase),
            nameof(ParcelaReceber.Razao) => OrdenarPor(parcelas, p => p.Razao),
            nameof(ParcelaReceber.Repres) => OrdenarPor(parcelas, p => p.Repres),
            nameof(ParcelaReceber.Banco) => OrdenarPor(parcelas, p => p.Banco),
            nameof(ParcelaReceber.Documento) => OrdenarPor(parcelas, p => p.Documento),
            nameof(ParcelaReceber.ParcelaExibicao) => OrdenarPor(parcelas, p => p.Parcela),
            nameof(ParcelaReceber.Vencimento) => OrdenarPor(parcelas, p => p.Vencimento),
            nameof(ParcelaReceber.Situacao) => OrdenarPor(parcelas, p => p.Situacao),
            nameof(ParcelaReceber.ValorParcela) => OrdenarPor(parcelas, p => p.ValorParcela),
            nameof(ParcelaReceber.ValorPago) => OrdenarPor(parcelas, p => p.ValorPago),
            nameof(ParcelaReceber.ValorEmAberto) => OrdenarPor(parcelas, p => p.ValorEmAberto),
            nameof(ParcelaReceber.Cidade) => OrdenarPor(parcelas, p => p.Cidade),
            nameof(ParcelaReceber.Estado) => OrdenarPor(parcelas, p => p.Estado),
            _ => OrdenarPor(parcelas, p => p.Vencimento),
        };

    /// <summary>
    /// The generic key lets each column sort with its type's default comparer: dates
    /// chronologically, amounts numerically and text by the current culture. Null keys come first
    /// when ascending.
    /// </summary>
    private IEnumerable<ParcelaReceber> OrdenarPor<T>(
        IEnumerable<ParcelaReceber> parcelas,
        Func<ParcelaReceber, T> seletor) =>
        _ordenacaoCrescente ? parcelas.OrderBy(seletor) : parcelas.OrderByDescending(seletor);

    private void AtualizarIndicadorOrdenacao()
    {
        foreach (DataGridViewColumn coluna in _grid.Columns)
        {
            // Only the column that matches _campoOrdenacao shows an arrow; every other header has
            // its arrow cleared.
            coluna.HeaderCell.SortGlyphDirection =
                string.Equals(coluna.DataPropertyName, _campoOrdenacao, StringComparison.Ordinal)
                    ? _ordenacaoCrescente ? SortOrder.Ascending : SortOrder.Descending
                    : SortOrder.None;
        }
    }

    private async Task CarregarAsync()
    {
        // Disables search and close and shows the wait cursor during the query; the finally block
        // restores them even when the load fails.
        DefinirOcupado(true);
        try
        {
            // The field is assigned only after the await succeeds, so a failed load leaves the
            // previous list (empty on first show) and the grid unchanged.
            _parcelas = _cliente is null
                ? await _repository.ListarVisiveisAsync(_sessao)
                : await _repository.ListarPorClienteAsync(_sessao, _cliente);
            AplicarFiltro();
            _txtPesquisa.Focus();
        }
        catch (Exception ex)
        {
            // The exception text is added to the message so the user sees why the load failed; the
            // form stays open.
            MessageBox.Show("Não foi possível carregar as parcelas.\n\n" + ex.Message,
                "Garriren Conecta", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            DefinirOcupado(false);
        }
    }

    private void AplicarFiltro()
    {
        // An empty or whitespace-only filter shows every installment. Otherwise a row matches when
        // any of the eight listed text fields contains the filter, as a case-insensitive
        // substring.
        var filtro = _txtPesquisa.Text.Trim();
        IEnumerable<ParcelaReceber> filtradas = _parcelas;
        if (filtro.Length > 0)
        {
            filtradas = filtradas.Where(parcela =>
                Contem(parcela.Cliente, filtro) ||
                Contem(parcela.OrigemBase, filtro) ||
                Contem(parcela.Razao, filtro) ||
                Contem(parcela.Documento, filtro) ||
                Contem(parcela.Banco, filtro) ||
                Contem(parcela.Situacao, filtro) ||
                Contem(parcela.Cidade, filtro) ||
                Contem(parcela.Estado, filtro));
        }
        // Materializing once lets the binding and the three sums read the same snapshot without
        // re-running the filter and sort for each one.
        var resultado = Ordenar(filtradas).ToList();

        _grid.DataSource = null;
        _grid.DataSource = resultado;
        // Clears the selection the grid applies on rebinding, so no row looks selected after a
        // search.
        _grid.ClearSelection();
        AtualizarIndicadorOrdenacao();

        _lblQuantidade.Text = $"{resultado.Count:N0} parcela(s)";
        // The totals cover only the filtered rows shown, not the full list. Null installment and
        // paid amounts count as zero. C2 uses the current culture's currency format.
        _lblTotais.Text =
            $"Valor: {resultado.Sum(p => p.ValorParcela ?? 0M):C2}   " +
            $"Pago: {resultado.Sum(p => p.ValorPago ?? 0M):C2}   " +
            $"Em aberto: {resultado.Sum(p => p.ValorEmAberto):C2}";
    }

    private void Grid_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        // Only rows with a positive open amount and a due date strictly before today are
        // highlighted; a row due today is not. Example: due yesterday with 50 open is marked; the
        // same row due today is not. A negative RowIndex is the header.
        if (e.RowIndex < 0 ||
            _grid.Rows[e.RowIndex].DataBoundItem is not ParcelaReceber parcela ||
            parcela.ValorEmAberto <= 0 ||
            parcela.Vencimento.Date >= DateTime.Today)
        {
            return;
        }

        // Only the due-date and open-amount cells of an overdue row are recoloured; the other
        // cells keep the grid styles.
        if (_grid.Columns[e.ColumnIndex].DataPropertyName is nameof(ParcelaReceber.Vencimento) or nameof(ParcelaReceber.ValorEmAberto))
        {
            e.CellStyle.ForeColor = Color.FromArgb(198, 40, 40);
            e.CellStyle.Font = new Font(_grid.Font, FontStyle.Bold);
        }
    }

    /// <summary>
    /// Builds a bound, read-only text column named "col" plus the property. Formats such as
    /// "dd/MM/yyyy" or "C2" go into the column's own cell style; a null or blank format keeps the
    /// grid default.
    /// </summary>
    private static DataGridViewTextBoxColumn CriarColuna(
        string propriedade,
        string titulo,
        int largura,
        string? formato = null,
        bool preencher = false)
    {
        var coluna = new DataGridViewTextBoxColumn
        {
            DataPropertyName = propriedade,
            HeaderText = titulo,
            Name = "col" + propriedade,
            ReadOnly = true,
            Width = largura,
        };

        if (preencher)
            coluna.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        if (!string.IsNullOrWhiteSpace(formato))
            coluna.DefaultCellStyle.Format = formato;

        return coluna;
    }

    /// <summary>
    /// UseVisualStyleBackColor must be false for the custom BackColor to show; with flat style and
    /// a zero border, only that colour marks the button.
    /// </summary>
    private static void ConfigurarBotao(
        Button botao,
        string texto,
        Point localizacao,
        Size tamanho,
        Color fundo,
        Color corTexto)
    {
        botao.Text = texto;
        botao.Location = localizacao;
        botao.Size = tamanho;
        botao.BackColor = fundo;
        botao.ForeColor = corTexto;
        botao.FlatStyle = FlatStyle.Flat;
        botao.FlatAppearance.BorderSize = 0;
        botao.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        botao.UseVisualStyleBackColor = false;
    }

    /// <summary>
    /// A null field never matches. The comparison ignores case but not accents: "sao" matches "SAO"
    /// but not "São".
    /// </summary>
    private static bool Contem(string? valor, string filtro) =>
        valor?.Contains(filtro, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Toggles the search box and both buttons together, so a search cannot run while _parcelas is
    /// being replaced.
    /// </summary>
    private void DefinirOcupado(bool ocupado)
    {
        _txtPesquisa.Enabled = !ocupado;
        _btnPesquisar.Enabled = !ocupado;
        _btnFechar.Enabled = !ocupado;
        UseWaitCursor = ocupado;
    }
}
