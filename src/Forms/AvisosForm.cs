using System.Drawing;
using System.Windows.Forms;
using OFF.Models;
using OFF.Repositories;
using OFF.Services;

namespace OFF.Forms;

/// <summary>
/// A notices window that lists the current notices for one user from the local repository in a grid
/// and shows the selected one beside it. Only the grid is backed by data; the header and detail
/// pane are plain controls. The web and auxiliary-data repositories and the sync service are
/// optional and are used only by the manage button.
/// </summary>
public sealed class AvisosForm : BaseForm
{
    private readonly AvisoLocalRepository _repository;
    private readonly AvisoWebRepository? _webRepository;
    private readonly DadosAuxiliaresLocalRepository? _dadosRepository;
    private readonly AvisoSyncService? _syncService;
    private readonly string _usuario;
    private readonly string? _codRepr;
    private readonly bool _administrador;
    private readonly DataGridView _dgvAvisos = new();
    private readonly Label _lblTitulo = new();
    private readonly Label _lblData = new();
    private readonly Label _lblPrioridade = new();
    private readonly RichTextBox _txtMensagem = new();
    private readonly Button _btnMarcarLido = new();
    private readonly Button _btnGerenciar = new();
    private readonly Button _btnFechar = new();

    /// <summary>
    /// Only the local repository and the user are required. Without both the web and auxiliary-data
    /// repositories, the manage button does nothing, even for an administrator.
    /// </summary>
    public AvisosForm(
        AvisoLocalRepository repository,
        string usuario,
        AvisoWebRepository? webRepository = null,
        DadosAuxiliaresLocalRepository? dadosRepository = null,
        AvisoSyncService? syncService = null,
        string? codRepr = null,
        bool administrador = false)
    {
        _repository = repository;
        _webRepository = webRepository;
        _dadosRepository = dadosRepository;
        _syncService = syncService;
        _usuario = usuario;
        _codRepr = codRepr;
        _administrador = administrador;
        Inicializar();
        // The first load waits for Shown, so the window is already on screen while the list is
        // read. CarregarAsync catches its own exceptions, so this async lambda does not let them
        // escape.
        Shown += async (_, _) => await CarregarAsync();
    }

    private void Inicializar()
    {
        Text = "Garriren Conecta - Avisos";
        StartPosition = FormStartPosition.CenterParent;
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(800, 500);
        ClientSize = new Size(960, 600);
        BackColor = Color.FromArgb(233, 234, 236);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(12)
        };
        // The header row is a fixed 62 pixels, and the split area below takes all the remaining
        // height.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var cabecalho = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        var titulo = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI", 20F, FontStyle.Bold),
            ForeColor = Color.FromArgb(31, 41, 55),
            Margin = new Padding(0),
            Text = "AVISOS"
        };
        var subtitulo = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI", 9F),
            ForeColor = Color.FromArgb(107, 114, 128),
            Margin = new Padding(14, 13, 0, 0),
            Text = "Comunicados vigentes da Garriren"
        };
        var flowTitulo = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(18, 10, 0, 0),
            Margin = new Padding(0),
        };
        flowTitulo.Controls.AddRange([titulo, subtitulo]);
        cabecalho.Controls.Add(flowTitulo);

        // FixedPanel.Panel1 keeps the list width when the window is resized, so only the detail
        // pane grows or shrinks.
        var divisor = new SplitContainer
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(233, 234, 236),
            FixedPanel = FixedPanel.Panel1,
            SplitterWidth = 8
        };
        ConfigurarLista();
        divisor.Panel1.Controls.Add(_dgvAvisos);
        divisor.Panel2.Controls.Add(CriarDetalhes());

        layout.Controls.Add(cabecalho, 0, 0);
        layout.Controls.Add(divisor, 0, 1);
        Controls.Add(layout);
        Load += (_, _) =>
        {
            // This tries to leave 350 pixels plus the splitter for the details, and clamps the
            // list width between 100 and 410. For a 960-pixel container, 960 - 350 - 8 = 602,
            // which is capped to 410. For a 400-pixel container, 400 - 358 = 42, which is raised
            // to 100.
            var maxSplitter = divisor.ClientSize.Width - 350 - divisor.SplitterWidth;
            divisor.SplitterDistance = Math.Min(410, Math.Max(100, maxSplitter));
        };
    }

    private void ConfigurarLista()
    {
        _dgvAvisos.Dock = DockStyle.Fill;
        // The columns are declared by hand and rows are added one value per column. The order of
        // the three columns below must match the argument order of Rows.Add in CarregarAsync.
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
        _dgvAvisos.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        _dgvAvisos.GridColor = Color.FromArgb(210, 213, 218);
        _dgvAvisos.EnableHeadersVisualStyles = false;
        _dgvAvisos.ColumnHeadersHeight = 36;
        _dgvAvisos.RowTemplate.Height = 38;
        _dgvAvisos.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Color.FromArgb(31, 41, 55), ForeColor = Color.White,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold)
        };
        _dgvAvisos.DefaultCellStyle = new DataGridViewCellStyle
        {
            Font = Font, // Mono paints cells of a style without a font with a null font.
            BackColor = Color.White, ForeColor = Color.FromArgb(32, 33, 36),
            SelectionBackColor = Color.FromArgb(226, 209, 177), SelectionForeColor = Color.FromArgb(32, 33, 36)
        };
        // Situacao holds "NOVO" for unread notices. CarregarAsync colours it through Cells[0], so
        // it must stay the first column.
        _dgvAvisos.Columns.AddRange(
            new DataGridViewTextBoxColumn { Name = "Situacao", HeaderText = "", Width = 58, SortMode = DataGridViewColumnSortMode.NotSortable },
            new DataGridViewTextBoxColumn { Name = "Titulo", HeaderText = "Título", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, SortMode = DataGridViewColumnSortMode.NotSortable },
            new DataGridViewTextBoxColumn { Name = "Data", HeaderText = "Data", Width = 92, SortMode = DataGridViewColumnSortMode.NotSortable });
        // Rows.Clear and Rows.Add in CarregarAsync can also raise this event, which is why
        // ExibirSelecionado must cope with having no selection.
        _dgvAvisos.SelectionChanged += (_, _) => ExibirSelecionado();
    }

    private Control CriarDetalhes()
    {
        var container = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(22),
            Margin = new Padding(0)
        };
        // The rows are, in order: priority, title, date, message (which takes the spare height)
        // and the button bar.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));

        _lblPrioridade.AutoSize = false;
        _lblPrioridade.Dock = DockStyle.Fill;
        _lblPrioridade.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        _lblPrioridade.Margin = new Padding(0);
        _lblTitulo.AutoEllipsis = true;
        _lblTitulo.Dock = DockStyle.Fill;
        _lblTitulo.Font = new Font("Segoe UI", 16F, FontStyle.Bold);
        _lblTitulo.ForeColor = Color.FromArgb(31, 41, 55);
        _lblTitulo.Margin = new Padding(0);
        _lblData.AutoSize = false;
        _lblData.Dock = DockStyle.Fill;
        _lblData.Font = new Font("Segoe UI", 9F);
        _lblData.ForeColor = Color.FromArgb(107, 114, 128);
        _lblData.Margin = new Padding(0);
        _txtMensagem.ReadOnly = true;
        _txtMensagem.Multiline = true;
        _txtMensagem.ScrollBars = RichTextBoxScrollBars.Vertical;
        _txtMensagem.DetectUrls = true;
        // Clicked links go through AbrirLink, which opens only absolute http or https addresses
        // that have a host.
        _txtMensagem.LinkClicked += AvisoTextoFormatado.AbrirLink;
        _txtMensagem.BackColor = Color.White;
        _txtMensagem.BorderStyle = BorderStyle.FixedSingle;
        _txtMensagem.Dock = DockStyle.Fill;
        _txtMensagem.Font = new Font("Segoe UI", 11F);
        _txtMensagem.Margin = new Padding(0);

        _btnMarcarLido.Text = "MARCAR COMO LIDO";
        _btnMarcarLido.Size = new Size(170, 42);
        _btnMarcarLido.BackColor = Color.FromArgb(196, 160, 100);
        _btnMarcarLido.FlatStyle = FlatStyle.Flat;
        _btnMarcarLido.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        _btnMarcarLido.Margin = new Padding(10, 8, 0, 0);
        _btnMarcarLido.Click += BtnMarcarLido_Click;

        _btnGerenciar.Text = "GERENCIAR AVISOS";
        _btnGerenciar.Size = new Size(170, 42);
        _btnGerenciar.BackColor = Color.FromArgb(37, 39, 42);
        _btnGerenciar.ForeColor = Color.White;
        _btnGerenciar.FlatStyle = FlatStyle.Flat;
        _btnGerenciar.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        _btnGerenciar.Margin = new Padding(10, 8, 0, 0);
        // Hiding the button is not the only check; BtnGerenciar_Click tests _administrador again
        // before doing anything.
        _btnGerenciar.Visible = _administrador;
        _btnGerenciar.Click += BtnGerenciar_Click;

        _btnFechar.Text = "FECHAR";
        _btnFechar.Size = new Size(110, 42);
        _btnFechar.BackColor = Color.FromArgb(86, 88, 92);
        _btnFechar.ForeColor = Color.White;
        _btnFechar.FlatStyle = FlatStyle.Flat;
        _btnFechar.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        _btnFechar.Margin = new Padding(10, 8, 0, 0);
        _btnFechar.Click += (_, _) => Close();

        // With RightToLeft, the first control added sits at the far right. The bar therefore
        // reads, from left to right: Gerenciar, Marcar lido, Fechar.
        var acoes = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Margin = new Padding(0)
        };
        acoes.Controls.Add(_btnFechar);
        acoes.Controls.Add(_btnMarcarLido);
        acoes.Controls.Add(_btnGerenciar);

        layout.Controls.Add(_lblPrioridade, 0, 0);
        layout.Controls.Add(_lblTitulo, 0, 1);
        layout.Controls.Add(_lblData, 0, 2);
        layout.Controls.Add(_txtMensagem, 0, 3);
        layout.Controls.Add(acoes, 0, 4);
        container.Controls.Add(layout);
        return container;
    }

    /// <summary>
    /// Rebuilds the whole grid from the local repository, keeping the row whose IdWeb equals
    /// selecionarId selected, or else the first row, and then refreshes the detail pane. If loading
    /// fails, an error box is shown and the grid keeps whatever rows were already added.
    /// </summary>
    private async Task CarregarAsync(long? selecionarId = null)
    {
        try
        {
            var avisos = await _repository.ListarVigentesAsync(_usuario);
            _dgvAvisos.Rows.Clear();
            foreach (var aviso in avisos)
            {
                // Rows.Add returns the new row's index. The list shows only the day of DataInicio,
                // while the detail pane also shows the time.
                var indice = _dgvAvisos.Rows.Add(aviso.Lido ? "" : "NOVO", aviso.Titulo, aviso.DataInicio.ToString("dd/MM/yyyy"));
                var row = _dgvAvisos.Rows[indice];
                // The row keeps its Aviso in Tag, so ObterSelecionado gets the notice back without
                // searching the list again.
                row.Tag = aviso;
                if (!aviso.Lido)
                {
                    row.DefaultCellStyle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
                    row.Cells[0].Style.ForeColor = Color.FromArgb(180, 112, 0);
                }
                // When selecionarId is null, this comparison is false for every row, so no row is
                // picked here.
                if (selecionarId == aviso.IdWeb)
                    row.Selected = true;
            }
            if (_dgvAvisos.Rows.Count > 0 && _dgvAvisos.SelectedRows.Count == 0)
                _dgvAvisos.Rows[0].Selected = true;
            // This is called directly because the selection may not change, for example with an
            // empty list, and then SelectionChanged would not refresh the detail pane.
            ExibirSelecionado();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Não foi possível carregar os avisos.\n\n" + ex.Message,
                "Garriren Conecta", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// With no selection, the pane shows a placeholder and disables the mark-as-read button.
    /// </summary>
    private void ExibirSelecionado()
    {
        var aviso = ObterSelecionado();
        if (aviso == null)
        {
            _lblPrioridade.Text = "";
            _lblTitulo.Text = "Nenhum aviso vigente";
            _lblData.Text = "";
            _txtMensagem.Text = "";
            _btnMarcarLido.Enabled = false;
            return;
        }
        // Priority 2 shows IMPORTANTE and 3 shows URGENTE. Any other value, such as 0, 1 or 7,
        // shows INFORMATIVO in blue.
        _lblPrioridade.Text = aviso.Prioridade switch { 2 => "IMPORTANTE", 3 => "URGENTE", _ => "INFORMATIVO" };
        _lblPrioridade.ForeColor = aviso.Prioridade switch { 2 => Color.FromArgb(180, 112, 0), 3 => Color.FromArgb(190, 40, 40), _ => Color.FromArgb(37, 99, 235) };
        _lblTitulo.Text = aviso.Titulo;
        _lblData.Text = $"Publicado em {aviso.DataInicio:dd/MM/yyyy HH:mm}";
        AvisoTextoFormatado.Carregar(_txtMensagem, aviso);
        // After a notice is read, the button stays disabled and is relabelled. This is what blocks
        // marking the same notice twice.
        _btnMarcarLido.Enabled = !aviso.Lido;
        _btnMarcarLido.Text = aviso.Lido ? "AVISO LIDO" : "MARCAR COMO LIDO";
    }

    private Aviso? ObterSelecionado()
    {
        // MultiSelect is off, so at most one row is selected. A Tag that is not an Aviso yields
        // null here.
        return _dgvAvisos.SelectedRows.Count == 0 ? null : _dgvAvisos.SelectedRows[0].Tag as Aviso;
    }

    /// <summary>
    /// The admin dialog is modal, so sync and reload start only after it closes. They run on every
    /// close, whether or not anything was changed.
    /// </summary>
    private async void BtnGerenciar_Click(object? sender, EventArgs e)
    {
        if (!_administrador || _webRepository == null || _dadosRepository == null) return;
        using var form = new AvisosAdminForm(_webRepository, _dadosRepository);
        form.ShowDialog(this);
        try
        {
            // _codRepr is passed as it is, and may be null.
            if (_syncService != null) await _syncService.SincronizarAsync(_codRepr);
            await CarregarAsync();
        }
        catch (Exception ex)
        {
            // The message text treats the dialog's changes as already saved; only the local sync
            // or reload failed.
            MessageBox.Show("Os avisos foram alterados, mas não foi possível atualizar a base local.\n\n" + ex.Message,
                "Garriren Conecta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// The button is disabled before the await so a second click cannot send a duplicate request.
    /// On success, the reload selects the same notice by IdWeb, and because it is now read,
    /// ExibirSelecionado keeps the button disabled. On failure, the button is enabled again.
    /// </summary>
    private async void BtnMarcarLido_Click(object? sender, EventArgs e)
    {
        var aviso = ObterSelecionado();
        if (aviso == null || aviso.Lido) return;
        _btnMarcarLido.Enabled = false;
        try
        {
            await _repository.MarcarComoLidoAsync(aviso.IdWeb, _usuario);
            await CarregarAsync(aviso.IdWeb);
        }
        catch (Exception ex)
        {
            _btnMarcarLido.Enabled = true;
            MessageBox.Show("Não foi possível marcar o aviso como lido.\n\n" + ex.Message,
                "Garriren Conecta", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}

internal static partial class AvisoTextoFormatado
{
    /// <summary>
    /// Only these three style flags are carried between boxes. Font face, size, colour and other
    /// styles are dropped.
    /// </summary>
    private const FontStyle Estilos = FontStyle.Bold | FontStyle.Italic | FontStyle.Underline;

    /// <summary>
    /// First shows Mensagem as plain text in the box's own font and colour, which also clears
    /// formatting left from the previous notice. Then it applies styles from MensagemRtf only if
    /// that RTF renders to the same text.
    /// </summary>
    public static void Carregar(RichTextBox destino, Aviso? aviso)
    {
        destino.Clear();
        destino.Text = aviso?.Mensagem ?? "";
        destino.SelectAll();
        destino.SelectionFont = destino.Font;
        destino.SelectionColor = destino.ForeColor;
        destino.Select(0, 0);

        // When aviso is null, MensagemRtf is null and this returns, so aviso is not null below.
        if (string.IsNullOrWhiteSpace(aviso?.MensagemRtf))
            return;
        try
        {
            using var carregado = new RichTextBox { DetectUrls = false };
            carregado.Rtf = aviso.MensagemRtf;
            // The RTF is ignored if its text differs from Mensagem after normalizing. For example,
            // "Olá\r\n" and "Olá\n" both normalize to "Olá" and count as a match.
            if (Normalizar(carregado.Text) != Normalizar(aviso.Mensagem))
                return;
            // The copy is rebuilt on the destination font, so only the bold, italic and underline
            // spans from the stored RTF reach the screen.
            using var copia = CopiarFormatacaoBasica(carregado, destino.Font);
            destino.Rtf = copia.Rtf;
        }
        catch (ArgumentException)
        {
            // Texto antigo sem RTF válido é exibido como mensagem simples.
            destino.Text = aviso.Mensagem;
        }
        // Puts the caret back at the start whether the plain text or the RTF was kept.
        destino.Select(0, 0);
    }

    /// <summary>
    /// Treats CRLF and LF as equal and ignores outer whitespace, so those differences alone do not
    /// reject the RTF.
    /// </summary>
    private static string Normalizar(string texto) => texto.Replace("\r\n", "\n").Trim();

    /// <summary>
    /// Returns RTF only if at least one character is bold, italic or underlined; otherwise it
    /// returns null. The scan stops at the first styled character.
    /// </summary>
    public static string? ObterRtf(RichTextBox editor)
    {
        using var copia = CopiarFormatacaoBasica(editor, editor.Font);
        for (var indice = 0; indice < copia.TextLength; indice++)
        {
            copia.Select(indice, 1);
            if ((copia.SelectionFont?.Style & Estilos) != 0)
                return copia.Rtf;
        }
        return null;
    }

    /// <summary>
    /// Returns a new RichTextBox with the same text in the given font, restyled with runs that copy
    /// each span's bold, italic and underline flags from origem. Both callers dispose the returned
    /// box.
    /// </summary>
    private static RichTextBox CopiarFormatacaoBasica(RichTextBox origem, Font fonte)
    {
        // Scanning moves origem's selection, so the user's selection is saved here and restored in
        // finally.
        var textoSelecionadoInicio = origem.SelectionStart;
        var textoSelecionadoTamanho = origem.SelectionLength;
        var copia = new RichTextBox { DetectUrls = false, Font = fonte, Text = origem.Text };
        try
        {
            for (var indice = 0; indice < origem.TextLength; indice++)
            {
                origem.Select(indice, 1);
                // A null SelectionFont counts as Regular, so that character gets no style.
                var estilos = (origem.SelectionFont?.Style ?? FontStyle.Regular) & Estilos;
                if (estilos == FontStyle.Regular)
                    continue;
                // One run per style: Mono's RTF reader drops one-character runs.
                var fim = indice + 1;
                // Extends the run while the style mask stays the same. For "abcd" with only b and
                // c bold, the run starts at 1 and stops at 3, so copia.Select(1, 2) is made bold.
                for (; fim < origem.TextLength; fim++) { origem.Select(fim, 1); if (((origem.SelectionFont?.Style ?? FontStyle.Regular) & Estilos) != estilos) break; }
                copia.Select(indice, fim - indice);
                // Setting indice to fim - 1 lets the loop's increment land on the first character
                // after the run.
                indice = fim - 1;
                using var estiloFonte = new Font(fonte, estilos);
                copia.SelectionFont = estiloFonte;
            }
            return copia;
        }
        finally
        {
            origem.Select(textoSelecionadoInicio, textoSelecionadoTamanho);
        }
    }

    /// <summary>
    /// For example, mailto or file links are rejected by their scheme, and an http address must
    /// also have a non-blank host.
    /// </summary>
    internal static bool LinkPermitido(string? texto) =>
        Uri.TryCreate(texto, UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) &&
        !string.IsNullOrWhiteSpace(uri.Host);

    /// <summary>
    /// Links that LinkPermitido rejects are ignored silently. A failure to start the process only
    /// shows a warning.
    /// </summary>
    public static void AbrirLink(object? sender, LinkClickedEventArgs e)
    {
        if (!LinkPermitido(e.LinkText))
            return;
        try { System.Diagnostics.Process.Start(ArquivoExterno.Abrir(e.LinkText!)); }
        catch (Exception ex) { MessageBox.Show("Não foi possível abrir o navegador.\n\n" + ex.Message, "Garriren Conecta", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
}

/// <summary>
/// A RichTextBox editor that limits which keys and pastes can change formatting.
/// </summary>
internal sealed class EditorMensagemAviso : RichTextBox
{
    protected override void WndProc(ref Message m)
    {
        // In this branch, when the box is editable, only the clipboard's plain text replaces the
        // selection. The message is still consumed when the clipboard holds no text.
        if (m.Msg == 0x302 && !ReadOnly)
        {
            if (Clipboard.ContainsText()) SelectedText = Clipboard.GetText();
            return;
        }
        base.WndProc(ref m);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Returning true consumes these key combinations before the base control handles them, so
        // their built-in actions never apply.
        if (keyData == (Keys.Control | Keys.E) || keyData == (Keys.Control | Keys.J) || keyData == (Keys.Control | Keys.L) || keyData == (Keys.Control | Keys.R) || keyData == (Keys.Control | Keys.Shift | Keys.L))
            return true;
        // Enter and Ctrl+Enter both insert Environment.NewLine as text, and the key is consumed
        // even when the box is read-only.
        if (keyData == Keys.Enter || keyData == (Keys.Control | Keys.Enter))
        {
            if (!ReadOnly) SelectedText = Environment.NewLine;
            return true;
        }
        var estilo = keyData switch
        {
            Keys.Control | Keys.B => FontStyle.Bold,
            Keys.Control | Keys.I => FontStyle.Italic,
            Keys.Control | Keys.U => FontStyle.Underline,
            _ => FontStyle.Regular
        };
        if (estilo != FontStyle.Regular)
        {
            // The chosen style goes to AvisoTextoFormatado.Alternar, and the key is reported as
            // handled.
            AvisoTextoFormatado.Alternar(this, estilo);
            return true;
        }
        // All other keys keep the normal RichTextBox behaviour.
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
