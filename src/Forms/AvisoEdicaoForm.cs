/*
 * Edits a single notice: title, formatted message, target representative or everyone, priority,
 * start date, optional end date and an active flag. The constructor builds a nine-row table layout
 * from the given representative list and then fills the fields from the optional notice. The
 * message editor has bold, italic and underline buttons, which hand the formatting to
 * AvisoTextoFormatado. Saving checks that the title and message are not blank. It then builds a
 * new Aviso in AvisoEditado and closes the form with an OK result, so the caller reads the edited
 * notice from that property.
 */
using OFF.Models;

namespace OFF.Forms;

public sealed partial class AvisoEdicaoForm : BaseForm
{
    /// <summary>
    /// Null until a save succeeds; after saving it holds the record the caller should persist.
    /// </summary>
    public Aviso? AvisoEditado { get; private set; }
    private readonly TextBox _txtTitulo = new();
    private readonly EditorMensagemAviso _txtMensagem = new();
    private readonly ComboBox _cboDestino = new();
    private readonly ComboBox _cboPrioridade = new();
    private readonly DateTimePicker _dtpInicio = new();
    private readonly DateTimePicker _dtpFim = new();
    private readonly CheckBox _chkAtivo = new();

    /// <summary>
    /// Layout has to exist before Preencher runs, since filling writes into the controls created
    /// here.
    /// </summary>
    public AvisoEdicaoForm(IReadOnlyList<RepresentanteCadastro> representantes, Aviso? aviso = null)
    { Inicializar(representantes); Preencher(aviso); }

    private void Inicializar(IReadOnlyList<RepresentanteCadastro> representantes)
    {
        Text = "Garriren Conecta - Cadastro de aviso";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(720, 560);
        ClientSize = new Size(820, 620);
        BackColor = Color.FromArgb(233, 234, 236);

        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 9,
            Padding = new Padding(24),
            BackColor = Color.White
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Rows map as: 0 heading, 1 title, 2 message (takes all leftover height), 3–6 destination,
        // priority, start and end at 50 each, 7 active checkbox, 8 action buttons; nine styles
        // match RowCount.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        for (int i = 0; i < 4; i++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));

        Label titulo = new()
        {
            Text = "CADASTRO DE AVISO",
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 18F, FontStyle.Bold),
            ForeColor = Color.FromArgb(31, 41, 55),
            TextAlign = ContentAlignment.MiddleLeft
        };
        layout.Controls.Add(titulo, 0, 0);
        layout.SetColumnSpan(titulo, 2);

        _txtTitulo.Dock = DockStyle.Fill;
        _txtTitulo.MaxLength = 150;
        _txtTitulo.Font = new Font("Segoe UI", 10F);
        _txtMensagem.Dock = DockStyle.Fill;
        _txtMensagem.Multiline = true;
        _txtMensagem.ScrollBars = RichTextBoxScrollBars.Vertical;
        _txtMensagem.Font = new Font("Segoe UI", 10F);
        _txtMensagem.DetectUrls = false;
        _txtMensagem.HideSelection = false;

        Panel painelMensagem = new() { Dock = DockStyle.Fill };
        FlowLayoutPanel barraFormatacao = new()
        {
            Dock = DockStyle.Top,
            Height = 32,
            WrapContents = false
        };
        // One toggle button per style; the tuple keeps the caption and the FontStyle together so
        // the accessible name and font follow from the same entry.
        foreach (var opcao in new[]
        {
            (Texto: "N", Estilo: FontStyle.Bold),
            (Texto: "I", Estilo: FontStyle.Italic),
            (Texto: "S", Estilo: FontStyle.Underline)
        })
        {
            Button botao = new()
            {
                Text = opcao.Texto,
                Width = 34,
                Height = 27,
                Font = new Font("Segoe UI", 10F, opcao.Estilo),
                AccessibleName = opcao.Estilo == FontStyle.Bold ? "Negrito" :
                    opcao.Estilo == FontStyle.Italic ? "Itálico" : "Sublinhado"
            };
            // Each iteration's opcao is captured separately by foreach, so every button toggles
            // its own style on the current selection.
            botao.Click += (_, _) => AvisoTextoFormatado.Alternar(_txtMensagem, opcao.Estilo);
            barraFormatacao.Controls.Add(botao);
        }
        // Docking is laid out from the last added control, so the toolbar takes the top 32 pixels
        // first and the editor fills what remains below it.
        painelMensagem.Controls.Add(_txtMensagem);
        painelMensagem.Controls.Add(barraFormatacao);
        // The first entry has a null code, meaning every representative. Only active
        // representatives follow, sorted by code, each shown as "code - name".
        List<DestinoAviso> destinos = [new DestinoAviso(null, "TODOS OS REPRESENTANTES")];
        destinos.AddRange(representantes
            .Where(x => x.Ativo)
            .OrderBy(x => x.Codigo)
            .Select(x => new DestinoAviso(x.Codigo, $"{x.Codigo} - {x.Razao}")));
        _cboDestino.Dock = DockStyle.Fill;
        _cboDestino.DropDownStyle = ComboBoxStyle.DropDownList;
        _cboDestino.DisplayMember = nameof(DestinoAviso.Descricao);
        _cboDestino.DataSource = destinos;
        _cboPrioridade.Dock = DockStyle.Fill;
        _cboPrioridade.DropDownStyle = ComboBoxStyle.DropDownList;
        _cboPrioridade.DisplayMember = nameof(PrioridadeAviso.Descricao);
        _cboPrioridade.ValueMember = nameof(PrioridadeAviso.Codigo);
        // Codes 1 to 3 stand for normal, important and urgent; the first item is selected by
        // default.
        _cboPrioridade.DataSource = new List<PrioridadeAviso>
        {
            new(1, "NORMAL"),
            new(2, "IMPORTANTE"),
            new(3, "URGENTE")
        };
        ConfigurarData(_dtpInicio);
        ConfigurarData(_dtpFim);
        // The end date is optional: an unchecked box means the notice has no end, and saving
        // stores null in that case.
        _dtpFim.ShowCheckBox = true;
        _dtpFim.Checked = false;
        _chkAtivo.Text = "Aviso ativo";
        _chkAtivo.Checked = true;
        _chkAtivo.Dock = DockStyle.Fill;

        AdicionarCampo(layout, "Título *", _txtTitulo, 1);
        AdicionarCampo(layout, "Mensagem *", painelMensagem, 2);
        AdicionarCampo(layout, "Destino", _cboDestino, 3);
        AdicionarCampo(layout, "Prioridade", _cboPrioridade, 4);
        AdicionarCampo(layout, "Início", _dtpInicio, 5);
        AdicionarCampo(layout, "Encerramento", _dtpFim, 6);
        layout.Controls.Add(_chkAtivo, 1, 7);

        Button salvar = CriarBotao("SALVAR", Color.FromArgb(196, 160, 100), Color.FromArgb(32, 33, 36));
        Button cancelar = CriarBotao("CANCELAR", Color.FromArgb(86, 88, 92), Color.White);
        // Saving is wired to left mouse clicks only, not to Click; with AcceptButton cleared
        // below, Enter in the form does not save.
        salvar.MouseClick += (sender, e) => {
            if (e.Button == MouseButtons.Left) BtnSalvar_Click(sender, e);
        };
        cancelar.Click += (_, _) => Close();

        // Right-to-left flow places the first added button, cancel, at the far right, with save to
        // its left.
        FlowLayoutPanel acoes = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        acoes.Controls.Add(cancelar);
        acoes.Controls.Add(salvar);
        layout.Controls.Add(acoes, 0, 8);
        layout.SetColumnSpan(acoes, 2);
        acoes.BringToFront();

        Controls.Add(layout);
        AcceptButton=null;
        CancelButton = cancelar;
    }

    /// <summary>
    /// Text is trimmed before the empty check, so a title or message of only spaces is refused with
    /// a warning and the form stays open.
    /// </summary>
    private void BtnSalvar_Click(object? sender, EventArgs e)
    {
        string titulo = _txtTitulo.Text.Trim();
        string mensagem = _txtMensagem.Text.Trim();
        if (titulo.Length == 0 || mensagem.Length == 0)
        {
            MessageBox.Show("Informe o título e a mensagem do aviso.", "Garriren Conecta",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        DestinoAviso? destino = _cboDestino.SelectedItem as DestinoAviso;
        // Falls back to priority 1 if nothing is selected in the combo.
        int prioridade = (_cboPrioridade.SelectedItem as PrioridadeAviso)?.Codigo ?? 1;
        // IdWeb and DataAlteracao are carried over from the existing AvisoEditado when there is
        // one; otherwise they are 0 and the current time. The message is stored twice, as plain
        // trimmed text and as RTF taken from the editor.
        AvisoEditado = new Aviso(
            AvisoEditado?.IdWeb ?? 0, titulo, mensagem, destino?.Codigo, prioridade,
            _dtpInicio.Value, _dtpFim.Checked ? _dtpFim.Value : null,
            _chkAtivo.Checked, AvisoEditado?.DataAlteracao ?? DateTime.Now, false,
            AvisoTextoFormatado.ObterRtf(_txtMensagem));
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Label goes in column 0 and the control in column 1 of the given row; the label's top padding
    /// and the control's 5-pixel margin keep the label text level with the control's first line.
    /// </summary>
    private static void AdicionarCampo(TableLayoutPanel layout, string texto, Control controle, int linha)
    {
        Label label = new()
        {
            Text = texto,
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            ForeColor = Color.FromArgb(55, 65, 81),
            TextAlign = ContentAlignment.TopRight,
            Padding = new Padding(0, 6, 10, 0)
        };
        controle.Margin = new Padding(0, 5, 0, 5);
        layout.Controls.Add(label, 0, linha);
        layout.Controls.Add(controle, 1, linha);
    }

    private static void ConfigurarData(DateTimePicker campo)
    {
        campo.Dock = DockStyle.Fill;
        campo.Format = DateTimePickerFormat.Custom;
        // Date and time to the minute, so start and end can be set to a specific hour.
        campo.CustomFormat = "dd/MM/yyyy HH:mm";
    }

    private static Button CriarBotao(string texto, Color fundo, Color corTexto)
    {
        return new Button
        {
            Text = texto,
            Size = new Size(130, 42),
            BackColor = fundo,
            ForeColor = corTexto,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            Margin = new Padding(10, 8, 0, 0)
        };
    }

    /// <summary>
    /// DestinoAviso.Codigo is null for the all-representatives entry, and that null becomes the
    /// notice's target.
    /// </summary>
    private sealed record DestinoAviso(string? Codigo, string Descricao);
    private sealed record PrioridadeAviso(int Codigo, string Descricao);
}
