/*
 * An administration window for notices: it lists the notices returned by the web repository in a
 * read-only grid and lets the user create one, edit one, or switch its active status. When the
 * form is first shown, it loads the representatives once from the local auxiliary-data repository
 * and then loads the notice list. Each grid row carries its Aviso in Tag, and ObterSelecionado
 * reads it back to drive the action buttons. Every successful change reloads the whole grid and
 * passes the affected id so that row is selected again. Load and save errors are shown in message
 * boxes instead of being rethrown.
 */
using OFF.Models;
using OFF.Repositories;

namespace OFF.Forms;

public sealed class AvisosAdminForm : BaseForm
{
    private readonly AvisoWebRepository _avisoRepository;
    private readonly DadosAuxiliaresLocalRepository _dadosRepository;
    private readonly DataGridView _dgvAvisos = new();
    private readonly Button _btnEditar = new();
    private readonly Button _btnAtivarDesativar = new();
    /// <summary>
    /// Acts as a cache. CarregarAsync fills it only while it is empty, so an empty result from the
    /// repository is fetched again on every reload.
    /// </summary>
    private IReadOnlyList<RepresentanteCadastro> _representantes = Array.Empty<RepresentanteCadastro>();

    public AvisosAdminForm(
        AvisoWebRepository avisoRepository,
        DadosAuxiliaresLocalRepository dadosRepository)
    {
        _avisoRepository = avisoRepository;
        _dadosRepository = dadosRepository;

        Inicializar();
        // Loading waits for Shown, so the window appears before the data arrives. CarregarAsync
        // catches its own exceptions, so this async lambda has nothing to propagate.
        Shown += async (_, _) => await CarregarAsync();
    }

    private void Inicializar()
    {
        Text = "Garriren Conecta - Administração de avisos";
        WindowState = FormWindowState.Maximized;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(233, 234, 236);

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(14)
        };

        // The title row is fixed at 64 px and the button row at 62 px. The grid's percent row
        // takes all the remaining height.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 64f));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62f));

        Label titulo = new()
        {
            Text = "ADMINISTRAÇÃO DE AVISOS",
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            Font = new Font("Segoe UI", 20f, FontStyle.Bold),
            ForeColor = Color.FromArgb(31, 41, 55),
            Padding = new Padding(20, 10, 0, 0)
        };

        ConfigurarGrid();

        Button btnNovo = CriarBotao("NOVO AVISO", Color.FromArgb(196, 160, 100), Color.FromArgb(32, 33, 36), 150);
        // These two buttons are fields rather than locals because AtualizarAcoes changes their
        // Enabled state and text whenever the selection changes.
        ConfigurarBotao(_btnEditar, "EDITAR", Color.FromArgb(37, 39, 42), Color.White, 120);
        ConfigurarBotao(_btnAtivarDesativar, "DESATIVAR", Color.FromArgb(86, 88, 92), Color.White, 140);
        Button btnFechar = CriarBotao("FECHAR", Color.FromArgb(86, 88, 92), Color.White, 110);

        btnNovo.Click += async (_, _) => await NovoAsync();
        _btnEditar.Click += async (_, _) => await EditarAsync();
        _btnAtivarDesativar.Click += async (_, _) => await AlternarStatusAsync();
        btnFechar.Click += (_, _) => Close();

        // With right-to-left flow, the first control added sits at the far right. The buttons
        // therefore read NOVO, EDITAR, ATIVAR/DESATIVAR, FECHAR from left to right.
        FlowLayoutPanel acoes = new()
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false
        };
        acoes.Controls.Add(btnFechar);
        acoes.Controls.Add(_btnAtivarDesativar);
        acoes.Controls.Add(_btnEditar);
        acoes.Controls.Add(btnNovo);

        root.Controls.Add(titulo, 0, 0);
        root.Controls.Add(_dgvAvisos, 0, 1);
        root.Controls.Add(acoes, 0, 2);
        Controls.Add(root);
    }

    private void ConfigurarGrid()
    {
        _dgvAvisos.Dock = DockStyle.Fill;
        _dgvAvisos.AutoGenerateColumns = false;
        _dgvAvisos.AllowUserToAddRows = false;
        _dgvAvisos.AllowUserToDeleteRows = false;
        _dgvAvisos.AllowUserToResizeRows = false;
        _dgvAvisos.ReadOnly = true;
        _dgvAvisos.MultiSelect = false;
        _dgvAvisos.RowHeadersVisible = false;
        _dgvAvisos.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _dgvAvisos.BackgroundColor = Color.White;
        _dgvAvisos.BorderStyle = BorderStyle.None;
        _dgvAvisos.EnableHeadersVisualStyles = false;
        _dgvAvisos.ColumnHeadersHeight = 36;
        _dgvAvisos.RowTemplate.Height = 34;
        _dgvAvisos.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Color.FromArgb(31, 41, 55),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold)
        };
        _dgvAvisos.DefaultCellStyle = new DataGridViewCellStyle
        {
            Font = Font, // Mono paints cells of a style without a font with a null font.
            SelectionBackColor = Color.FromArgb(226, 209, 177),
            SelectionForeColor = Color.FromArgb(32, 33, 36)
        };
        // Columns are not generated automatically, so this order must match the positional values
        // passed to Rows.Add in CarregarAsync. Only Título stretches to fill the spare width.
        _dgvAvisos.Columns.AddRange(
            Coluna("Status", "Status", 90),
            Coluna("Titulo", "Título", 280, preencher: true),
            Coluna("Destino", "Destino", 230),
            Coluna("Prioridade", "Prioridade", 100),
            Coluna("Inicio", "Início", 135),
            Coluna("Fim", "Encerramento", 135));
        // Keeps the Edit and Activate/Deactivate buttons in step with whichever row is selected.
        _dgvAvisos.SelectionChanged += (_, _) => AtualizarAcoes();
        _dgvAvisos.CellDoubleClick += async (_, e) =>
        {
            // A double-click on the column header reports RowIndex -1, so only real rows open the
            // editor.
            if (e.RowIndex >= 0) await EditarAsync();
        };
    }

    private async Task CarregarAsync(long? selecionarId = null)
    {
        try
        {
            // Representatives are needed to build the Destino text, and are also passed to the
            // edit dialog.
            if (_representantes.Count == 0)
            {
                DadosAuxiliares dados = await _dadosRepository.CarregarAsync();
                _representantes = dados.Representantes;
            }

            IReadOnlyList<Aviso> avisos = await _avisoRepository.ListarTodosAsync();
            _dgvAvisos.Rows.Clear();
            foreach (Aviso aviso in avisos)
            {
                string destino = string.IsNullOrWhiteSpace(aviso.CodRepr)
                    ? "TODOS"
                    : _representantes
                        .Where(x => x.Codigo == aviso.CodRepr)
                        .Select(x => $"{x.Codigo} - {x.Razao}")
                        .FirstOrDefault() ?? aviso.CodRepr;

                // Prioridade 3 shows URGENTE, 2 shows IMPORTANTE, and any other value shows
                // NORMAL. A notice with no DataFim shows a dash.
                int index = _dgvAvisos.Rows.Add(
                    aviso.Ativo ? "ATIVO" : "INATIVO",
                    aviso.Titulo,
                    destino,
                    aviso.Prioridade == 3 ? "URGENTE" : aviso.Prioridade == 2 ? "IMPORTANTE" : "NORMAL",
                    aviso.DataInicio.ToString("dd/MM/yyyy HH:mm"),
                    aviso.DataFim?.ToString("dd/MM/yyyy HH:mm") ?? "—");
                DataGridViewRow row = _dgvAvisos.Rows[index];
                // The row keeps the whole Aviso, so edit and toggle work from this object rather
                // than from the displayed text.
                row.Tag = aviso;
                if (!aviso.Ativo) row.DefaultCellStyle.ForeColor = Color.Gray;
                // With no selecionarId, a null compared with IdWeb is never equal, so nothing is
                // selected here.
                if (selecionarId == aviso.IdWeb) row.Selected = true;
            }

            // If no row matched the requested id, the first row is selected so the buttons have a
            // target. An empty list leaves no selection.
            if (_dgvAvisos.Rows.Count > 0 && _dgvAvisos.SelectedRows.Count == 0)
                _dgvAvisos.Rows[0].Selected = true;

            // Called once at the end because the rows and their Tags only exist after the loop.
            AtualizarAcoes();
        }
        catch (Exception ex)
        {
            // A failure partway through can leave the grid cleared or only partly filled.
            MessageBox.Show(
                "Não foi possível carregar os avisos.\n\n" + ex.Message,
                "Garriren Conecta",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Passing null opens the dialog for a new notice. A cancelled dialog, or one without a result,
    /// returns without saving. The id returned by InserirAsync is used to select the new row.
    /// </summary>
    private async Task NovoAsync()
    {
        using AvisoEdicaoForm form = new(_representantes, null);
        if (form.ShowDialog(this) != DialogResult.OK || form.AvisoEditado is null) return;

        try
        {
            long id = await _avisoRepository.InserirAsync(form.AvisoEditado);
            await CarregarAsync(id);
        }
        catch (Exception ex)
        {
            ExibirErro("salvar", ex);
        }
    }

    /// <summary>
    /// After the update, the row is selected again using the IdWeb of the notice that was
    /// originally selected.
    /// </summary>
    private async Task EditarAsync()
    {
        Aviso? aviso = ObterSelecionado();
        if (aviso is null) return;

        using AvisoEdicaoForm form = new(_representantes, aviso);
        if (form.ShowDialog(this) != DialogResult.OK || form.AvisoEditado is null) return;

        try
        {
            await _avisoRepository.AtualizarAsync(form.AvisoEditado);
            await CarregarAsync(aviso.IdWeb);
        }
        catch (Exception ex)
        {
            ExibirErro("atualizar", ex);
        }
    }

    /// <summary>
    /// The target state is the opposite of the current one. The confirmation defaults to No
    /// (Button2), so pressing Enter does not change anything.
    /// </summary>
    private async Task AlternarStatusAsync()
    {
        Aviso? aviso = ObterSelecionado();
        if (aviso is null) return;
        bool ativo = !aviso.Ativo;
        string acao = ativo ? "ativar" : "desativar";
        if (MessageBox.Show(
                $"Deseja {acao} o aviso selecionado?",
                "Garriren Conecta",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        try
        {
            await _avisoRepository.DefinirAtivoAsync(aviso.IdWeb, ativo);
            await CarregarAsync(aviso.IdWeb);
        }
        catch (Exception ex)
        {
            // The same verb shown in the confirmation is reused in the error text, for example
            // "Não foi possível desativar o aviso."
            ExibirErro(acao, ex);
        }
    }

    /// <summary>
    /// The label reads ATIVAR only when the selected notice is inactive. With no selection it reads
    /// DESATIVAR, but the button is disabled.
    /// </summary>
    private void AtualizarAcoes()
    {
        Aviso? aviso = ObterSelecionado();
        _btnEditar.Enabled = aviso != null;
        _btnAtivarDesativar.Enabled = aviso != null;
        _btnAtivarDesativar.Text = aviso?.Ativo == false ? "ATIVAR" : "DESATIVAR";
    }

    /// <summary>
    /// Returns null when no row is selected or when the row's Tag is not an Aviso.
    /// </summary>
    private Aviso? ObterSelecionado()
    {
        return _dgvAvisos.SelectedRows.Count == 0
            ? null
            : _dgvAvisos.SelectedRows[0].Tag as Aviso;
    }

    private static DataGridViewTextBoxColumn Coluna(string nome, string titulo, int largura, bool preencher = false)
    {
        return new DataGridViewTextBoxColumn
        {
            Name = nome,
            HeaderText = titulo,
            Width = largura,
            AutoSizeMode = preencher ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.None,
            SortMode = DataGridViewColumnSortMode.NotSortable
        };
    }

    private static Button CriarBotao(string texto, Color fundo, Color corTexto, int largura)
    {
        Button botao = new();
        ConfigurarBotao(botao, texto, fundo, corTexto, largura);
        return botao;
    }

    /// <summary>
    /// Shared by CriarBotao and the field buttons created in the initializers, so all four buttons
    /// get the same 42 px height, flat style and margins.
    /// </summary>
    private static void ConfigurarBotao(Button botao, string texto, Color fundo, Color corTexto, int largura)
    {
        botao.Text = texto;
        botao.Size = new Size(largura, 42);
        botao.BackColor = fundo;
        botao.ForeColor = corTexto;
        botao.FlatStyle = FlatStyle.Flat;
        botao.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        botao.Margin = new Padding(10, 8, 0, 0);
    }

    /// <summary>
    /// The acao verb is inserted into a fixed sentence, for example "salvar" or "atualizar".
    /// </summary>
    private static void ExibirErro(string acao, Exception ex)
    {
        MessageBox.Show(
            $"Não foi possível {acao} o aviso.\n\n{ex.Message}",
            "Garriren Conecta",
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
    }
}
