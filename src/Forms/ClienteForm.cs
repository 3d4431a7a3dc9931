/*
 * Shows the customers returned by the local repository for the session and the search text, in a
 * read-only grid. The constructor builds the layout and columns and wires the events. Loading runs
 * on Shown and on PESQUISAR, while NOVO, EDITAR and a row double-click open the registration
 * dialog modally and reload afterwards. DefinirOcupado disables every input during a load, so the
 * buttons cannot start another one meanwhile. The status strip shows the customer count and how
 * many await transmission.
 */
using OFF.Models;
using OFF.Repositories;

namespace OFF.Forms;

/// <summary>
/// Customer list of the operated representative (every customer for users who may see all
/// representatives). NOVO and EDITAR open ClienteCadastroForm; the list is read again after it closes.
/// </summary>
public sealed class ClienteForm : BaseForm
{
    private readonly SessaoUsuario _sessao;
    private readonly ClienteLocalRepository _clienteRepository;
    /// <summary>
    /// This repository and the installments one are only passed on to ClienteCadastroForm; listing
    /// uses the customer repository alone.
    /// </summary>
    private readonly DadosAuxiliaresLocalRepository _dadosRepository;
    private readonly ParcelaReceberLocalRepository _parcelaRepository;
    private readonly TextBox _txtPesquisa = new();
    private readonly Button _btnPesquisar = new();
    private readonly Button _btnNovo = new();
    private readonly Button _btnEditar = new();
    private readonly Button _btnFechar = new();
    private readonly DataGridView _grid = new();
    private readonly ToolStripStatusLabel _lblQuantidade = new();
    /// <summary>
    /// Left empty when no customer is pending.
    /// </summary>
    private readonly ToolStripStatusLabel _lblPendentes = new();

    public ClienteForm(
        SessaoUsuario sessao,
        ClienteLocalRepository clienteRepository,
        DadosAuxiliaresLocalRepository dadosRepository,
        ParcelaReceberLocalRepository parcelaRepository)
    {
        _sessao = sessao;
        _clienteRepository = clienteRepository;
        _dadosRepository = dadosRepository;
        _parcelaRepository = parcelaRepository;

        ConfigurarFormulario();
        // Must come after ConfigurarFormulario, since the grid's default cell style copies the
        // form Font set there.
        ConfigurarGrid();

        // Loading starts on Shown, so the form is visible when the wait cursor or an error appears.
        Shown += async (_, _) => await CarregarAsync();
        // Reloads with the current search text and keeps the current customer selected if it is
        // still listed.
        _btnPesquisar.Click += async (_, _) => await CarregarAsync();
        _btnNovo.Click += async (_, _) => await AbrirCadastroAsync(null);
        _btnEditar.Click += async (_, _) => await EditarAsync();
        _btnFechar.Click += (_, _) => Close();
        // Header double-clicks have RowIndex -1 and open nothing.
        _grid.CellDoubleClick += async (_, e) =>
        {
            if (e.RowIndex >= 0)
                await EditarAsync();
        };
    }

    private void ConfigurarFormulario()
    {
        Text = "Garriren Conecta - Clientes";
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
        // Rows: a 96-pixel top bar, the grid taking the rest, and a 30-pixel status strip.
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
            Text = "Clientes",
        };
        // The summary and search box start 28 pixels after the title, but never before x = 220.
        var posicaoPesquisa = Math.Max(220, lblTitulo.Left + lblTitulo.PreferredSize.Width + 28);
        var lblResumo = new Label
        {
            AutoSize = true,
            ForeColor = Color.FromArgb(107, 114, 128),
            Location = new Point(posicaoPesquisa, 18),
            Text = _sessao.PodeConsultarTodosRepresentantes ? "Todos os representantes" : $"Representante {_sessao.CodRepr}",
        };

        _txtPesquisa.Anchor = AnchorStyles.Left | AnchorStyles.Top;
        _txtPesquisa.Font = new Font("Segoe UI", 10F);
        _txtPesquisa.Location = new Point(posicaoPesquisa, 42);
        _txtPesquisa.Size = new Size(400, 25);
        _txtPesquisa.PlaceholderText = "Código, razão social, nome fantasia, contato, CPF/CNPJ, cidade ou UF";

        ConfigurarBotao(_btnPesquisar, "PESQUISAR", Color.FromArgb(37, 39, 42), Color.White);
        ConfigurarBotao(_btnNovo, "NOVO", Color.FromArgb(196, 160, 100), Color.FromArgb(32, 33, 36));
        ConfigurarBotao(_btnEditar, "EDITAR", Color.FromArgb(37, 39, 42), Color.White);
        ConfigurarBotao(_btnFechar, "FECHAR", Color.FromArgb(86, 88, 92), Color.White);

        // The buttons are pinned to the right edge, in reading order PESQUISAR, NOVO, EDITAR,
        // FECHAR, and the search box fills the gap down to 220 pixels.
        void OrganizarTopo()
        {
            // Example: a 1280-pixel bar gives FECHAR at 1136, EDITAR at 1006, NOVO at 876 and
            // PESQUISAR at 746, each 10 pixels apart. With the box at x = 220, the box is 736 −
            // 220 − 10 = 506 wide.
            var direita = topo.ClientSize.Width - 24;
            foreach (var botao in new[] { _btnFechar, _btnEditar, _btnNovo, _btnPesquisar })
            {
                botao.Location = new Point(direita - botao.Width, 36);
                direita = botao.Left - 10;
            }
            // The 220-pixel minimum holds even when the bar is too narrow, and the box may then
            // run under the buttons.
            _txtPesquisa.Width = Math.Max(220, direita - _txtPesquisa.Left - 10);
        }

        topo.Controls.AddRange(new Control[] { lblTitulo, lblResumo, _txtPesquisa, _btnPesquisar, _btnNovo, _btnEditar, _btnFechar });
        topo.Resize += (_, _) => OrganizarTopo();
        // Places the controls once before any Resize event arrives.
        OrganizarTopo();

        var status = new StatusStrip
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(32, 33, 36),
            SizingGrip = false,
        };
        _lblQuantidade.ForeColor = Color.White;
        _lblQuantidade.Text = "0 cliente(s)";
        // Spring takes the free width, pushing the pending label to the right end.
        var espacador = new ToolStripStatusLabel { Spring = true };
        _lblPendentes.ForeColor = Color.FromArgb(196, 160, 100);
        _lblPendentes.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        status.Items.AddRange(new ToolStripItem[] { _lblQuantidade, espacador, _lblPendentes });

        layout.Controls.Add(topo, 0, 0);
        layout.Controls.Add(_grid, 0, 1);
        layout.Controls.Add(status, 0, 2);
        Controls.Add(layout);
        // Enter in the search box runs the search.
        AcceptButton = _btnPesquisar;
    }

    private void ConfigurarGrid()
    {
        _grid.Dock = DockStyle.Fill;
        // Only the declared columns appear, bound by DataPropertyName.
        _grid.AutoGenerateColumns = false;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.AllowUserToResizeRows = false;
        // The grid is never edited in place; changes go through the registration form.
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
        // The font is given here because Mono paints a cell style without one with a null font.
        _grid.DefaultCellStyle = new DataGridViewCellStyle
        {
            Font = Font,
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
        // The columns bind by nameof, so renaming a ClienteResumo property keeps them bound.
        _grid.Columns.AddRange(
            CriarColuna(nameof(ClienteResumo.CodCliWeb), "Código", 75),
            CriarColuna(nameof(ClienteResumo.RazaoSocial), "Razão Social", 280, preencher: true),
            CriarColuna(nameof(ClienteResumo.NomeFantasia), "Nome Fantasia", 200, preencher: true),
            CriarColuna(nameof(ClienteResumo.TipoPessoa), "F/J", 40),
            CriarColuna(nameof(ClienteResumo.Documento), "CPF/CNPJ", 145),
            CriarColuna(nameof(ClienteResumo.Municipio), "Município", 160),
            CriarColuna(nameof(ClienteResumo.Estado), "UF", 40),
            CriarColuna(nameof(ClienteResumo.Repres), "Rep.", 50),
            CriarColuna(nameof(ClienteResumo.Telefone), "Telefone", 130),
            CriarColuna(nameof(ClienteResumo.WhatsApp), "WhatsApp", 130),
            CriarColuna(nameof(ClienteResumo.DataAlteracao), "Alteração", 135, "dd/MM/yyyy HH:mm"),
            CriarColuna(nameof(ClienteResumo.Situacao), "Sincronização", 110));
        // Colours only the sync cell, per row, as it is painted.
        _grid.CellFormatting += Grid_CellFormatting;
    }

    /// <summary>
    /// Pending customers get the colours of the registration form's badge on their sync cell:
    /// Novo blue, Alterado amber.
    /// </summary>
    private void Grid_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        // Header cells, every other column and rows not bound to a ClienteResumo keep the default
        // style.
        if (e.RowIndex < 0
            || _grid.Columns[e.ColumnIndex].DataPropertyName != nameof(ClienteResumo.Situacao)
            || _grid.Rows[e.RowIndex].DataBoundItem is not ClienteResumo cliente)
            return;

        // Other situations give null and keep the grid's default colours.
        var cores = cliente.Situacao switch
        {
            SituacaoSincronizacao.Novo => (Fundo: Color.FromArgb(227, 239, 252), Texto: Color.FromArgb(25, 118, 210)),
            SituacaoSincronizacao.Alterado => (Fundo: Color.FromArgb(255, 241, 220), Texto: Color.FromArgb(217, 119, 6)),
            _ => ((Color Fundo, Color Texto)?)null
        };
        if (cores is null) return;
        e.CellStyle.BackColor = cores.Value.Fundo;
        e.CellStyle.ForeColor = cores.Value.Texto;
        // The text keeps its colour on a selected row, while the background turns to the grid's
        // selection colour.
        e.CellStyle.SelectionForeColor = cores.Value.Texto;
        e.CellStyle.Font = new Font(_grid.Font, FontStyle.Bold);
    }

    /// <summary>
    /// Reads the list with the current search text; the customer given by idSelecionar (or the one
    /// selected before) is selected again afterwards.
    /// </summary>
    private async Task CarregarAsync(long? idSelecionar = null)
    {
        // With no id given, the current customer is kept. A search that still lists that customer
        // leaves it selected.
        idSelecionar ??= ClienteAtual()?.IdLocal;
        DefinirOcupado(true);
        try
        {
            var clientes = await _clienteRepository.ListarAsync(_sessao, _txtPesquisa.Text);
            _grid.DataSource = null;
            // Binds a fresh list copied from the repository result.
            _grid.DataSource = clientes.ToList();
            // Clears the selection binding puts on the first row, so only the matching customer
            // ends up highlighted. With no match, no row is selected.
            _grid.ClearSelection();
            var linha = _grid.Rows.Cast<DataGridViewRow>()
                .FirstOrDefault(r => ((ClienteResumo)r.DataBoundItem).IdLocal == idSelecionar);
            if (linha is not null)
            {
                linha.Selected = true;
                // Moving CurrentCell makes CurrentRow, which ClienteAtual reads, follow the
                // restored row and scrolls it into view.
                _grid.CurrentCell = linha.Cells[0];
            }

            _lblQuantidade.Text = $"{clientes.Count:N0} cliente(s)";
            // Counts the same two states that Grid_CellFormatting colours.
            var pendentes = clientes.Count(c => c.Situacao is SituacaoSincronizacao.Novo or SituacaoSincronizacao.Alterado);
            _lblPendentes.Text = pendentes == 0 ? "" : $"{pendentes:N0} aguardando TRANSMITIR";
        }
        catch (Exception ex)
        {
            // A failed read shows its message, and the grid keeps the rows it had.
            MessageBox.Show("Não foi possível carregar os clientes.\n\n" + ex.Message,
                "Garriren Conecta", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Re-enables the controls even after a failure.
            DefinirOcupado(false);
        }
    }

    private async Task EditarAsync()
    {
        // With an empty grid or no current row, this warns instead of opening the form.
        if (ClienteAtual() is not { } cliente)
        {
            MessageBox.Show("Selecione um cliente.", "Garriren Conecta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        await AbrirCadastroAsync(cliente.IdLocal);
    }

    /// <summary>
    /// Without an id the form registers a new customer. The list is read again whenever the form
    /// closes, since an edit is saved without closing it.
    /// </summary>
    private async Task AbrirCadastroAsync(long? idLocal)
    {
        // The constructor with an id edits that customer; the one without registers a new
        // customer.
        using (var formulario = idLocal is null
                   ? new ClienteCadastroForm(_sessao, _clienteRepository, _dadosRepository, _parcelaRepository)
                   : new ClienteCadastroForm(_sessao, _clienteRepository, _dadosRepository, _parcelaRepository, idLocal.Value))
        {
            // Blocks until the dialog closes. Its result is ignored, so the list reloads even
            // after a cancel.
            formulario.ShowDialog(this);
        }

        // After an edit, the edited customer is selected again. After NOVO the id is null, so the
        // customer that was current before stays selected.
        await CarregarAsync(idLocal);
    }

    /// <summary>
    /// Null when the grid is empty or has no current row.
    /// </summary>
    private ClienteResumo? ClienteAtual() => _grid.CurrentRow?.DataBoundItem as ClienteResumo;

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
            SortMode = DataGridViewColumnSortMode.NotSortable,
        };

        // Fill columns use their nominal width as FillWeight, so extra width is shared 280 : 200
        // between Razão Social and Nome Fantasia.
        if (preencher)
        {
            coluna.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            coluna.FillWeight = largura;
        }
        // Only the Alteração column passes a format, a date and time pattern.
        if (!string.IsNullOrWhiteSpace(formato))
            coluna.DefaultCellStyle.Format = formato;

        return coluna;
    }

    private static void ConfigurarBotao(Button botao, string texto, Color fundo, Color corTexto)
    {
        botao.Text = texto;
        // Every button is 120 × 36, which OrganizarTopo relies on when placing them from the
        // right.
        botao.Size = new Size(120, 36);
        botao.BackColor = fundo;
        botao.ForeColor = corTexto;
        botao.FlatStyle = FlatStyle.Flat;
        botao.FlatAppearance.BorderSize = 0;
        botao.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        // Without this the flat BackColor would give way to the visual style.
        botao.UseVisualStyleBackColor = false;
    }

    private void DefinirOcupado(bool ocupado)
    {
        _txtPesquisa.Enabled = !ocupado;
        _btnPesquisar.Enabled = !ocupado;
        _btnNovo.Enabled = !ocupado;
        _btnEditar.Enabled = !ocupado;
        _btnFechar.Enabled = !ocupado;
        _grid.Enabled = !ocupado;
        // The wait cursor covers the whole form while the inputs are disabled.
        UseWaitCursor = ocupado;
    }
}
