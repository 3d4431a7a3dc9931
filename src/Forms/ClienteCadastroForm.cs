/*
 * Shows a scrollable form that edits one client record loaded by local id, or starts a blank one
 * for a new client, and saves the result to the local client repository. Both public constructors
 * chain to the parameterless one, which builds, styles and lays out the controls and hooks
 * CPF/CNPJ checks; they then store the session and repositories and wire the events. Loading runs
 * on Shown: auxiliary data binds the combos first, then the record fills the fields. Saving builds
 * a ClienteEdicao from the controls, checks required fields, then inserts a new client or updates
 * an existing one only when values changed. A CEP lookup over HTTP fills address fields, and a
 * timer blinks the installments button while any installment is overdue.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using OFF.Models;
using OFF.Repositories;
using OFF.Services;

namespace OFF.Forms;

public class ClienteCadastroForm : BaseForm
{
    /// <summary>
    /// Null only on the parameterless path; CarregarAsync and SalvarAsync then return without doing
    /// anything.
    /// </summary>
    private readonly SessaoUsuario? _sessao;
    private readonly ClienteLocalRepository? _clienteRepository;
    private readonly DadosAuxiliaresLocalRepository? _dadosRepository;
    /// <summary>
    /// Set only by the edit constructor; for a new client it stays 0, and SalvarAsync takes the
    /// insert path before reading it.
    /// </summary>
    private readonly long _idLocal;
    /// <summary>
    /// Chooses the blank setup in CarregarAsync and the insert path in SalvarAsync, and keeps the
    /// CPF/CNPJ boxes and person-type radios editable.
    /// </summary>
    private readonly bool _novoCliente;
    private readonly ParcelaReceberLocalRepository? _parcelaRepository;
    /// <summary>
    /// Null until CarregarAsync sets it; DefinirOcupado keeps Salvar disabled while it is null.
    /// </summary>
    private Cliente? _cliente;
    /// <summary>
    /// Full city list from the auxiliary data; the state filter and the CEP lookup both search it.
    /// </summary>
    private IReadOnlyList<MunicipioCadastro> _municipios = [];
    /// <summary>
    /// True while at least one listed installment is overdue; each timer tick checks it and stops
    /// blinking when it is false.
    /// </summary>
    private bool _financeiroVencido;
    /// <summary>
    /// Current blink phase: true shows red, false the normal dark button color.
    /// </summary>
    private bool _destaqueFinanceiro;
    /// <summary>
    /// Each 300 ms tick flips the button color, so one red-and-dark cycle takes 600 ms; the timer
    /// is disposed on FormClosed.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timerFinanceiro = new() { Interval = 300 };
    /// <summary>
    /// Shared by every instance of the form; requests use a relative path under the base address,
    /// and the 15-second timeout surfaces as TaskCanceledException, which BuscarCEPAsync catches.
    /// </summary>
    private static readonly HttpClient ClienteHttp = new()
    {
        BaseAddress = new Uri("https://viacep.com.br/"),
        Timeout = TimeSpan.FromSeconds(15)
    };

    private System.ComponentModel.IContainer? components = null;
    private Panel pnlTopo;
    private Label lblTitulo;
    private Button btnParcelas;
    private Button btnSalvar;
    private Button btnFechar;
    private Panel pnlRolagem;
    private TableLayoutPanel tlpCampos;
    private Label lblCodigo;
    private TextBox txtCodigo;
    private Label lblPessoa;
    private Panel pnlPessoa;
    private RadioButton rbFisica;
    private RadioButton rbJuridica;
    private Label lblRazaoSocial;
    private TextBox txtRazaoSocial;
    private Label lblNomeFantasia;
    private TextBox txtNomeFantasia;
    private Label lblContato;
    private TextBox txtContato;
    private Label lblTipoCliente;
    private ComboBox cboTipoCliente;
    private Label lblCPF;
    private TextBox txtCPF;
    private Label lblCNPJ;
    private TextBox txtCNPJ;
    private Label lblRG;
    private TextBox txtRG;
    private Label lblIE;
    private TextBox txtIE;
    private Label lblDataPessoa;
    private DateTimePicker dtpDataPessoa;
    private Label lblOrigemCliente;
    private ComboBox cboOrigemCliente;
    private Label lblCEP;
    private Panel pnlCEP;
    private TextBox txtCEP;
    private Button btnBuscarCEP;
    private Label lblEstado;
    private ComboBox cboEstado;
    private Label lblEndereco;
    private TextBox txtEndereco;
    private Label lblNumero;
    private TextBox txtNumero;
    private Label lblComplemento;
    private TextBox txtComplemento;
    private Label lblBairro;
    private TextBox txtBairro;
    private Label lblMunicipio;
    private ComboBox cboMunicipio;
    private Label lblEmail;
    private TextBox txtEmail;
    private Label lblRedeSocial;
    private TextBox txtRedeSocial;
    private Label lblSite;
    private TextBox txtSite;
    private Label lblTelefone;
    private TextBox txtTelefone;
    private Label lblWhatsApp;
    private TextBox txtWhatsApp;
    private Label lblModeloPedido;
    private ComboBox cboModeloPedido;
    private Label lblTipoVenda;
    private ComboBox cboTipoVenda;
    private Label lblCondPag;
    private ComboBox cboCondPag;
    private Label lblRepresentante;
    private ComboBox cboRepresentante;
    private Label lblObservacao;
    private TextBox txtObservacao;
    private Label lblDataCadastro;
    private TextBox txtDataCadastro;
    private Label lblDataAlteracao;
    private TextBox txtDataAlteracao;
    private Label lblDataUltimaNFe;
    private TextBox txtDataUltimaNFe;
    private Label lblSituacao;
    private Label lblSituacaoValor;

    public ClienteCadastroForm()
    {
        // Must run first, since every later call touches the controls it creates.
        InitializeComponent();
        // Styling runs before ConfigurarSecoes, so its label loop only restyles field labels and
        // the section headers inserted afterwards keep their own look.
        ConfigurarLayout();
        ConfigurarSecoes();
        ConfigurarCamposObrigatorios();
        ConfigurarComportamentoDosCombos();
        ConfigurarCamposDeTexto();
        // "F" and "J" are the person-type codes DocumentoService expects for CPF and CNPJ.
        txtCPF.Validating += (_, e) => ValidarDocumentoAoSair(txtCPF, "F", e);
        txtCNPJ.Validating += (_, e) => ValidarDocumentoAoSair(txtCNPJ, "J", e);
        // With this mode, setting Cancel in a Validating handler keeps focus in the box that
        // failed.
        AutoValidate = AutoValidate.EnablePreventFocusChange;
        // Clicking Fechar does not raise Validating on the box being left, so an invalid document
        // cannot block the click.
        btnFechar.CausesValidation = false;
    }

    /// <summary>
    /// Skips disabled, read-only or unedited boxes, so a loaded client's stored document is not
    /// rechecked. A number with valid check digits is rewritten in the service's format; any other
    /// value cancels the focus change, warns and selects the text for retyping.
    /// </summary>
    private void ValidarDocumentoAoSair(
        TextBox campo,
        string tipo,
        System.ComponentModel.CancelEventArgs e)
    {
        if (!campo.Enabled || campo.ReadOnly || !campo.Modified)
            return;
        if (DocumentoService.DigitosVerificadoresValidos(tipo, campo.Text))
        {
            campo.Text = DocumentoService.FormatarParaWeb(tipo, campo.Text);
            // Clearing Modified after the rewrite makes the next exit from the box skip the check.
            campo.Modified = false;
            return;
        }
        e.Cancel = true;
        MessageBox.Show(this,
            $"{(tipo == "F" ? "CPF" : "CNPJ")} inválido. Confira os números e corrija para continuar.",
            "Garriren Conecta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        campo.SelectAll();
    }

    /// <summary>
    /// Edit mode: the record is read by idLocal when the form is shown.
    /// </summary>
    public ClienteCadastroForm(
        SessaoUsuario sessao,
        ClienteLocalRepository clienteRepository,
        DadosAuxiliaresLocalRepository dadosRepository,
        ParcelaReceberLocalRepository parcelaRepository,
        long idLocal) : this()
    {
        _sessao = sessao;
        _clienteRepository = clienteRepository;
        _dadosRepository = dadosRepository;
        _parcelaRepository = parcelaRepository;
        _idLocal = idLocal;
        ConfigurarEventos();
    }

    /// <summary>
    /// New-client mode: no local id; CarregarAsync creates a blank record instead of reading one.
    /// </summary>
    public ClienteCadastroForm(
        SessaoUsuario sessao,
        ClienteLocalRepository clienteRepository,
        DadosAuxiliaresLocalRepository dadosRepository,
        ParcelaReceberLocalRepository parcelaRepository) : this()
    {
        _sessao = sessao;
        _clienteRepository = clienteRepository;
        _dadosRepository = dadosRepository;
        _parcelaRepository = parcelaRepository;
        _novoCliente = true;
        ConfigurarEventos();
    }
    /// <summary>
    /// Called only from the two parameterized constructors, so the parameterless form has no
    /// button, radio or state handlers.
    /// </summary>
    private void ConfigurarEventos()
    {
        // Visibility follows the session permission; DefinirOcupado applies the same rule on each
        // busy change.
        btnParcelas.Visible = _sessao?.PodeConsultarFinanceiro ?? false;
        rbFisica.CheckedChanged += TipoPessoa_CheckedChanged;
        rbJuridica.CheckedChanged += TipoPessoa_CheckedChanged;
        cboEstado.SelectedIndexChanged += CboEstado_SelectedIndexChanged;
        // Loading waits for Shown so the busy state and any message box appear over the visible
        // form.
        Shown += ClienteCadastroForm_Shown;
        btnParcelas.Click += BtnParcelas_Click;
        btnSalvar.Click += BtnSalvar_Click;
        btnFechar.Click += (_, _) =>
        {
            // Closing validates the boxes again; unmarked document boxes skip their check, so Fechar
            // closes even while one holds an invalid number.
            txtCPF.Modified = txtCNPJ.Modified = false;
            Close();
        };
        btnBuscarCEP.Click += BtnBuscarCEP_Click;
        dtpDataPessoa.ValueChanged += (_, _) => AtualizarFormatoDataPessoa();
        _timerFinanceiro.Tick += (_, _) => AlternarDestaqueFinanceiro();
        FormClosed += (_, _) => _timerFinanceiro.Dispose();
    }

    /// <summary>
    /// A DateTimePicker always holds a value, so an unchecked picker gets a single-space format to
    /// look empty; ObterEdicao then sends no date.
    /// </summary>
    private void AtualizarFormatoDataPessoa()
    {
        dtpDataPessoa.CustomFormat = dtpDataPessoa.Checked ? "dd/MM/yyyy" : " ";
    }

    /// <summary>
    /// Overrides the colors and fonts set in InitializeComponent. The loops reach only controls
    /// placed directly in tlpCampos, so txtCEP, which sits inside pnlCEP, is appended explicitly,
    /// and the radios and the CEP button are styled one by one.
    /// </summary>
    private void ConfigurarLayout()
    {
        BackColor = Color.FromArgb(233, 234, 236);
        pnlTopo.BackColor = Color.FromArgb(243, 244, 246);
        pnlTopo.Padding = new Padding(24, 0, 20, 0);
        lblTitulo.ForeColor = Color.FromArgb(32, 33, 36);
        lblTitulo.Font = new Font("Segoe UI", 20F, FontStyle.Bold);

        btnParcelas.BackColor = Color.FromArgb(37, 39, 42);
        btnParcelas.ForeColor = Color.White;
        btnParcelas.FlatStyle = FlatStyle.Flat;
        btnParcelas.FlatAppearance.BorderSize = 0;
        btnParcelas.Font = new Font("Segoe UI", 9F, FontStyle.Bold);

        btnSalvar.BackColor = Color.FromArgb(196, 160, 100);
        btnSalvar.ForeColor = Color.FromArgb(32, 33, 36);
        btnSalvar.FlatStyle = FlatStyle.Flat;
        btnSalvar.FlatAppearance.BorderSize = 0;
        btnSalvar.Font = new Font("Segoe UI", 9F, FontStyle.Bold);

        btnFechar.BackColor = Color.FromArgb(86, 88, 92);
        btnFechar.ForeColor = Color.White;
        btnFechar.FlatStyle = FlatStyle.Flat;
        btnFechar.FlatAppearance.BorderSize = 0;
        btnFechar.Font = new Font("Segoe UI", 9F, FontStyle.Bold);

        pnlRolagem.BackColor = Color.FromArgb(233, 234, 236);
        pnlRolagem.Padding = new Padding(24, 16, 24, 24);
        tlpCampos.BackColor = Color.White;
        tlpCampos.Padding = new Padding(28);

        foreach (var label in tlpCampos.Controls.OfType<Label>())
        {
            label.ForeColor = Color.FromArgb(55, 65, 81);
            label.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            label.Padding = new Padding(0, 0, 8, 0);
            label.TextAlign = ContentAlignment.MiddleRight;
        }

        foreach (var textBox in tlpCampos.Controls.OfType<TextBox>().Append(txtCEP))
        {
            // Read-only boxes (the code and date boxes) get a darker background so they read as
            // display-only; the state is taken once, at this point.
            textBox.BackColor = textBox.ReadOnly
                ? Color.FromArgb(238, 239, 241)
                : Color.FromArgb(248, 249, 250);
            textBox.BorderStyle = BorderStyle.FixedSingle;
            textBox.Font = new Font("Segoe UI", 10F);
            textBox.Margin = new Padding(3, 5, 3, 5);
        }

        foreach (var comboBox in tlpCampos.Controls.OfType<ComboBox>())
        {
            comboBox.BackColor = Color.FromArgb(248, 249, 250);
            comboBox.FlatStyle = FlatStyle.System;
            comboBox.Font = new Font("Segoe UI", 10F);
            comboBox.Margin = new Padding(3, 5, 3, 5);
        }

        dtpDataPessoa.CalendarForeColor = Color.FromArgb(32, 33, 36);
        dtpDataPessoa.Font = new Font("Segoe UI", 10F);
        btnBuscarCEP.BackColor = Color.FromArgb(37, 39, 42);
        btnBuscarCEP.ForeColor = Color.White;
        btnBuscarCEP.FlatStyle = FlatStyle.Flat;
        btnBuscarCEP.FlatAppearance.BorderSize = 0;
        btnBuscarCEP.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
        rbFisica.Font = new Font("Segoe UI", 9F);
        rbJuridica.Font = new Font("Segoe UI", 9F);
        lblSituacaoValor.Padding = new Padding(4, 0, 0, 0);
        lblSituacaoValor.TextAlign = ContentAlignment.MiddleLeft;
        // These six labels sit on the rows where ConfigurarSecoes inserts headers (0, 7, 11, 14,
        // 16, 17), so the first field of each section is marked in gold.
        foreach (var label in new[] { lblCodigo, lblCEP, lblEmail, lblModeloPedido, lblObservacao, lblDataCadastro })
        {
            label.ForeColor = Color.FromArgb(160, 121, 57);
        }

        lblSituacaoValor.AutoSize = true;
        lblSituacaoValor.BackColor = Color.FromArgb(226, 239, 228);
        lblSituacaoValor.BorderStyle = BorderStyle.FixedSingle;
        lblSituacaoValor.Dock = DockStyle.Left;
        lblSituacaoValor.ForeColor = Color.FromArgb(46, 125, 50);
        lblSituacaoValor.Padding = new Padding(10, 4, 10, 4);
        lblSituacaoValor.TextAlign = ContentAlignment.MiddleCenter;
    }

    /// <summary>
    /// Shrinks the standard 38-pixel rows to 34 and leaves the 90-pixel observation row alone.
    /// Headers are inserted from the highest row index down, because each insertion pushes the rows
    /// below it down by one. Inserting at 0 first would move Observação from row 16 to 17, and the
    /// later call for row 16 would then land above Condição Pagamento instead. The 19 designer rows
    /// end up as 25.
    /// </summary>
    private void ConfigurarSecoes()
    {
        foreach (RowStyle row in tlpCampos.RowStyles)
        {
            if (row.SizeType == SizeType.Absolute && row.Height == 38)
                row.Height = 34;
        }

        InserirSecao(17, "Controle e sincronização");
        InserirSecao(16, "Informações adicionais");
        InserirSecao(14, "Configuração comercial");
        InserirSecao(11, "Contato");
        InserirSecao(7, "Endereço");
        InserirSecao(0, "Identificação");
    }

    /// <summary>
    /// Appends " *" to the labels of required fields; the EndsWith check keeps a second call from
    /// doubling the mark. lblOrigemCliente already has the mark in its designer text, so it is not
    /// in this list.
    /// </summary>
    private void ConfigurarCamposObrigatorios()
    {
        foreach (var label in new[]
                 {
                     lblPessoa, lblRazaoSocial, lblNomeFantasia, lblContato, lblTipoCliente,
                     lblCEP, lblEstado, lblEndereco, lblNumero, lblBairro, lblMunicipio,
                     lblEmail, lblTelefone, lblModeloPedido, lblTipoVenda, lblCondPag,
                     lblRepresentante
                 })
        {
            if (!label.Text.EndsWith(" *", StringComparison.Ordinal))
                label.Text += " *";
        }

        // No radio is checked yet, so both document labels start without the mark.
        AtualizarIndicadorDocumento();
    }

    /// <summary>
    /// Runs on every person-type change, so only the document box that applies shows as required.
    /// </summary>
    private void AtualizarIndicadorDocumento()
    {
        lblCPF.Text = rbFisica.Checked ? "CPF *" : "CPF";
        lblCNPJ.Text = rbJuridica.Checked ? "CNPJ *" : "CNPJ";
    }

    /// <summary>
    /// Inserts a 26-pixel header row at the given index. Controls at or below it move down one row,
    /// bottom-most first, so none is moved into a cell another control still occupies. For example,
    /// InserirSecao(7) moves lblCEP from 7 to 8 and the Estado row from 10 to 11. The list is taken
    /// before the header label is added, so the label itself is not shifted. The label spans all
    /// four columns.
    /// </summary>
    private void InserirSecao(int linha, string titulo)
    {
        var controles = tlpCampos.Controls.Cast<Control>()
            .Select(controle => new { Controle = controle, Linha = tlpCampos.GetRow(controle) })
            .Where(item => item.Linha >= linha)
            .OrderByDescending(item => item.Linha)
            .ToList();

        tlpCampos.RowCount++;
        tlpCampos.RowStyles.Insert(linha, new RowStyle(SizeType.Absolute, 26F));

        foreach (var item in controles)
            tlpCampos.SetRow(item.Controle, item.Linha + 1);

        var label = new Label
        {
            BackColor = Color.FromArgb(244, 239, 229),
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            ForeColor = Color.FromArgb(139, 106, 53),
            Margin = new Padding(0, 2, 0, 2),
            Padding = new Padding(12, 0, 0, 0),
            Text = titulo.ToUpperInvariant(),
            TextAlign = ContentAlignment.MiddleLeft
        };
        tlpCampos.Controls.Add(label, 0, linha);
        tlpCampos.SetColumnSpan(label, 4);
    }

    /// <summary>
    /// Every combo accepts only list values except cboMunicipio, which is switched back to DropDown
    /// so the user can type a city name and have it autocompleted from the bound items.
    /// </summary>
    private void ConfigurarComportamentoDosCombos()
    {
        foreach (var comboBox in new[]
                 {
                     cboTipoCliente,
                     cboOrigemCliente,
                     cboEstado,
                     cboMunicipio,
                     cboModeloPedido,
                     cboTipoVenda,
                     cboCondPag,
                     cboRepresentante
                 })
        {
            comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBox.FormattingEnabled = true;
        }

        cboMunicipio.DropDownStyle = ComboBoxStyle.DropDown;
        cboMunicipio.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        cboMunicipio.AutoCompleteSource = AutoCompleteSource.ListItems;
    }

    /// <summary>
    /// Uppercase is applied to every editable text field, e-mail and site included. The MaxLength
    /// values cap what the user can type into each box.
    /// </summary>
    private void ConfigurarCamposDeTexto()
    {
        foreach (var textBox in new[]
                 {
                     txtRazaoSocial,
                     txtNomeFantasia,
                     txtContato,
                     txtCPF,
                     txtCNPJ,
                     txtRG,
                     txtIE,
                     txtCEP,
                     txtEndereco,
                     txtNumero,
                     txtComplemento,
                     txtBairro,
                     txtEmail,
                     txtRedeSocial,
                     txtSite,
                     txtTelefone,
                     txtWhatsApp,
                     txtObservacao
                 })
        {
            textBox.CharacterCasing = CharacterCasing.Upper;
        }

        txtCodigo.MaxLength = 6;
        txtRazaoSocial.MaxLength = 80;
        txtNomeFantasia.MaxLength = 80;
        txtContato.MaxLength = 50;
        txtCPF.MaxLength = 20;
        txtCNPJ.MaxLength = 20;
        txtRG.MaxLength = 20;
        txtIE.MaxLength = 22;
        txtCEP.MaxLength = 10;
        txtEndereco.MaxLength = 60;
        txtNumero.MaxLength = 20;
        txtComplemento.MaxLength = 50;
        txtBairro.MaxLength = 35;
        txtEmail.MaxLength = 60;
        txtRedeSocial.MaxLength = 255;
        txtSite.MaxLength = 255;
        txtTelefone.MaxLength = 15;
        txtWhatsApp.MaxLength = 15;
        txtObservacao.MaxLength = 200;
        // Both phone boxes share the same digit filter and formatter.
        txtTelefone.TextChanged += Telefone_TextChanged;
        txtWhatsApp.TextChanged += Telefone_TextChanged;
        txtTelefone.KeyPress += Telefone_KeyPress;
        txtWhatsApp.KeyPress += Telefone_KeyPress;
        // The picker starts unchecked and blank; PreencherCampos checks it only when the record
        // has a date.
        dtpDataPessoa.Format = DateTimePickerFormat.Custom;
        dtpDataPessoa.Checked = false;
        AtualizarFormatoDataPessoa();
    }
    /// <summary>
    /// Control characters such as backspace and clipboard shortcuts pass; any other non-digit key
    /// is swallowed. Pasted text is not filtered here but is reformatted by Telefone_TextChanged.
    /// </summary>
    private static void Telefone_KeyPress(object? sender, KeyPressEventArgs e)
    {
        if (char.IsControl(e.KeyChar)) return;
        if (!char.IsDigit(e.KeyChar))
            e.Handled = true;
    }

    /// <summary>
    /// Setting Text raises TextChanged again. The equality check ends that second pass, because the
    /// text is then already in TelefoneService's format. The caret is moved to the end so typing
    /// continues after the inserted formatting characters.
    /// </summary>
    private static void Telefone_TextChanged(object? sender, EventArgs e)
    {
        if (sender is not TextBox campo) return;
        var formatado = TelefoneService.Formatar(campo.Text);
        if (campo.Text == formatado) return;
        campo.Text = formatado;
        campo.SelectionStart = campo.Text.Length;
    }

    private async void ClienteCadastroForm_Shown(object? sender, EventArgs e)
    {
        await CarregarAsync();
    }

    /// <summary>
    /// Checks the permission again even though the button is hidden without it. The button does
    /// nothing until an existing client with a web code is loaded, and it opens the installments
    /// dialog modally, disposing it on return.
    /// </summary>
    private void BtnParcelas_Click(object? sender, EventArgs e)
    {
        if (_sessao?.PodeConsultarFinanceiro != true) return;
        if (_novoCliente || _sessao is null || _parcelaRepository is null
            || _cliente is null || string.IsNullOrWhiteSpace(_cliente.CodCliWeb)) return;
        using var formulario = new CobrancaForm(_sessao, _parcelaRepository, _cliente.CodCliWeb);
        formulario.ShowDialog(this);
    }

    private async void BtnSalvar_Click(object? sender, EventArgs e)
    {
        await SalvarAsync();
    }

    private async void BtnBuscarCEP_Click(object? sender, EventArgs e)
    {
        await BuscarCEPAsync();
    }

    /// <summary>
    /// Loads the auxiliary data first, because the combos must be bound before any Selecionar call
    /// can match a code. A new client gets a blank record, "NOVO" as its code and both document
    /// boxes disabled until a person type is chosen. An existing client is read by local id; if it
    /// is not found, a warning is shown and the form closes. Any exception shows the message and
    /// closes the form. The finally block clears the busy state on every path, including the early
    /// returns.
    /// </summary>
    private async Task CarregarAsync()
    {
        if (_sessao is null || _clienteRepository is null || _dadosRepository is null)
            return;

        DefinirOcupado(true);

        try
        {
            var dados = await _dadosRepository.CarregarAsync();

            if (_novoCliente)
            {
                // The session's representative is set so the filter in CarregarCombos keeps that
                // one entry for users who cannot see all representatives.
                _cliente = new Models.Cliente { Repres = _sessao.CodRepr };
                CarregarCombos(dados, _cliente);
                Selecionar(cboRepresentante, _sessao.CodRepr);
                txtCodigo.Text = "NOVO";
                txtCodigo.ReadOnly = true;
                AtualizarDocumentoHabilitado();
                lblSituacaoValor.Text = SituacaoSincronizacao.Novo.ToString();
                AtualizarSituacaoVisual();
                Text = "Garriren Conecta - Novo Cliente";
                return;
            }

            _cliente = await _clienteRepository.ObterPorIdAsync(_idLocal);
            if (_cliente is null)
            {
                MessageBox.Show(
                    "O cliente não foi encontrado no banco local.",
                    "Garriren Conecta",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                Close();
                return;
            }

            // Combos are bound before PreencherCampos selects codes in them. The identification
            // lock comes after filling, because setting the radios raises CheckedChanged.
            CarregarCombos(dados, _cliente);
            PreencherCampos(_cliente);
            BloquearIdentificacaoDoCliente();
            Text = "Garriren Conecta - Cliente " + _cliente.CodCliWeb;
            // Runs last, once _cliente holds the loaded record with its web code.
            await AtualizarAlertaFinanceiroAsync();
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                "Não foi possível carregar o cliente.\n\n" + exception.Message,
                "Garriren Conecta",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            Close();
        }
        finally
        {
            DefinirOcupado(false);
        }
    }
    /// <summary>
    /// Without the financial permission it returns and leaves the timer alone. A new or unsaved
    /// client, or one without a web code, stops any blink. Otherwise one overdue installment is
    /// enough to start the timer, and the first toggle runs at once so red shows without waiting
    /// 300 ms.
    /// </summary>
    private async Task AtualizarAlertaFinanceiroAsync()
    {
        if (_sessao?.PodeConsultarFinanceiro != true) return;
        if (_novoCliente || _sessao is null || _parcelaRepository is null
            || _cliente is null || string.IsNullOrWhiteSpace(_cliente.CodCliWeb))
        {
            PararDestaqueFinanceiro();
            return;
        }

        var parcelas = await _parcelaRepository.ListarPorClienteAsync(_sessao, _cliente.CodCliWeb);
        _financeiroVencido = parcelas.Any(p => p.Vencida);
        if (_financeiroVencido)
        {
            _timerFinanceiro.Start();
            AlternarDestaqueFinanceiro();
        }
        else
        {
            PararDestaqueFinanceiro();
        }
    }

    /// <summary>
    /// A tick that finds no overdue flag shuts the blink down instead of toggling.
    /// </summary>
    private void AlternarDestaqueFinanceiro()
    {
        if (!_financeiroVencido)
        {
            PararDestaqueFinanceiro();
            return;
        }
        _destaqueFinanceiro = !_destaqueFinanceiro;
        btnParcelas.BackColor = _destaqueFinanceiro
            ? Color.FromArgb(220, 38, 38)
            : Color.FromArgb(37, 39, 42);
    }

    /// <summary>
    /// Resets the timer, both flags and the color together, so no later tick can repaint the button
    /// red.
    /// </summary>
    private void PararDestaqueFinanceiro()
    {
        _timerFinanceiro.Stop();
        _financeiroVencido = false;
        _destaqueFinanceiro = false;
        btnParcelas.BackColor = Color.FromArgb(37, 39, 42);
    }

    /// <summary>
    /// Keeps only the digits, so "01310-100" becomes "01310100" and passes the 8-digit check, while
    /// "1310-100" leaves 7 digits and is rejected before any request. The button is disabled and
    /// the wait cursor shown during the call, and the finally block restores both on every path.
    /// </summary>
    private async Task BuscarCEPAsync()
    {
        var cep = new string(txtCEP.Text.Where(char.IsDigit).ToArray());
        if (cep.Length != 8)
        {
            MessageBox.Show(
                "Informe um CEP válido com 8 números.",
                "Garriren Conecta",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            txtCEP.Focus();
            return;
        }

        btnBuscarCEP.Enabled = false;
        UseWaitCursor = true;

        try
        {
            // A body with its error flag set counts as not found, just like a null result.
            var resultado = await ClienteHttp.GetFromJsonAsync<ResultadoCEP>($"ws/{cep}/json/");
            if (resultado == null || resultado.Erro)
            {
                MessageBox.Show(
                    "CEP não encontrado.",
                    "Garriren Conecta",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                txtCEP.Focus();
                return;
            }

            // Overwrites the address fields with the service's values, including the CEP in the
            // service's own format.
            txtCEP.Text = resultado.CEP;
            txtEndereco.Text = resultado.Logradouro;
            txtComplemento.Text = resultado.Complemento;
            txtBairro.Text = resultado.Bairro;
            // The state is selected first, so its change handler rebuilds the city list before a
            // city is chosen from it.
            Selecionar(cboEstado, resultado.UF);
            // A city matches by IBGE code when the service returned one, or else by the same state
            // and name, both compared case-insensitively; the first match in list order wins.
            var municipio = _municipios.FirstOrDefault(item =>
                (!string.IsNullOrWhiteSpace(resultado.IBGE)
                 && string.Equals(item.CodIbge, resultado.IBGE, StringComparison.OrdinalIgnoreCase))
                || (string.Equals(item.Estado, resultado.UF, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(item.Descricao, resultado.Localidade, StringComparison.OrdinalIgnoreCase)));

            if (municipio is not null)
                Selecionar(cboMunicipio, municipio.Codigo);
            else
                MessageBox.Show(
                    $"O CEP foi localizado, mas o município {resultado.Localidade}/{resultado.UF} não existe na lista local.",
                    "Garriren Conecta",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

            // Focus moves to the number box only when it is still empty.
            if (string.IsNullOrWhiteSpace(txtNumero.Text))
                txtNumero.Focus();
        }
        catch (HttpRequestException)
        {
            MessageBox.Show(
                "Não foi possível consultar o CEP. Verifique a conexão com a internet.",
                "Garriren Conecta",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
        catch (TaskCanceledException)
        {
            MessageBox.Show(
                "A consulta do CEP demorou mais que o esperado.",
                "Garriren Conecta",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
        catch (System.Text.Json.JsonException)
        {
            MessageBox.Show(
                "A consulta do CEP retornou uma resposta inesperada.",
                "Garriren Conecta",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
        finally
        {
            btnBuscarCEP.Enabled = true;
            UseWaitCursor = false;
        }
    }
    /// <summary>
    /// Copies the fields into locals, then runs the checks in a fixed order: required fields, then
    /// (for new clients) person type and document. A new client goes to InserirNovoAsync. An
    /// existing one is compared with a ClienteEdicao built from the loaded record; if they are
    /// equal, nothing is written and the user is told so.
    /// </summary>
    private async Task SalvarAsync()
    {
        var sessao = _sessao;
        var repository = _clienteRepository;
        var cliente = _cliente;

        if (sessao is null || repository is null || cliente is null)
            return;

        var edicao = ObterEdicao();

        if (!Validar(edicao))
            return;

        if (_novoCliente && !ValidarIdentificacao())
            return;

        if (_novoCliente)
        {
            await InserirNovoAsync(repository, sessao, edicao);
            return;
        }

        var edicaoOriginal = ClienteEdicao.Criar(cliente);
        if (edicao == edicaoOriginal)
        {
            MessageBox.Show(
                "Nenhuma alteração foi realizada.",
                "Garriren Conecta",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        DefinirOcupado(true);

        try
        {
            // The change is written only locally, stamped with the machine's local time.
            await repository.AtualizarLocalAsync(_idLocal, edicao, sessao, DateTime.Now);

            // The record is read back so the sync-status badge shows what the repository stored. A
            // missing row throws into the catch below and is reported as a save error.
            _cliente = await repository.ObterPorIdAsync(_idLocal)
                ?? throw new InvalidOperationException("O cliente não foi encontrado após a gravação.");

            lblSituacaoValor.Text = _cliente.Situacao.ToString();
            AtualizarSituacaoVisual();

            MessageBox.Show(
                "Cliente alterado localmente.\n\nA alteração será enviada na próxima descarga.",
                "Garriren Conecta",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                "Não foi possível salvar o cliente.\n\n" + exception.Message,
                "Garriren Conecta",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            DefinirOcupado(false);
        }
    }
    /// <summary>
    /// Each switch raises this event for both radios, so it runs twice; both calls are idempotent.
    /// Only new clients toggle the document boxes, and the required marks follow in every mode.
    /// </summary>
    private void TipoPessoa_CheckedChanged(object? sender, EventArgs e)
    {
        if (_novoCliente)
            AtualizarDocumentoHabilitado();
        AtualizarIndicadorDocumento();
    }

    /// <summary>
    /// Picks colors from the status text, which comes from Situacao.ToString(): "Novo" is blue,
    /// "Alterado" amber, and any other value green. Renaming those enum members would therefore
    /// change the colors shown.
    /// </summary>
    private void AtualizarSituacaoVisual()
    {
        var (fundo, texto) = lblSituacaoValor.Text switch
        {
            "Novo" => (Color.FromArgb(227, 239, 252), Color.FromArgb(25, 118, 210)),
            "Alterado" => (Color.FromArgb(255, 241, 220), Color.FromArgb(217, 119, 6)),
            _ => (Color.FromArgb(226, 239, 228), Color.FromArgb(46, 125, 50))
        };
        lblSituacaoValor.AutoSize = true;
        lblSituacaoValor.BackColor = fundo;
        lblSituacaoValor.BorderStyle = BorderStyle.FixedSingle;
        lblSituacaoValor.Dock = DockStyle.Left;
        lblSituacaoValor.ForeColor = texto;
        lblSituacaoValor.Padding = new Padding(10, 4, 10, 4);
        lblSituacaoValor.TextAlign = ContentAlignment.MiddleCenter;
    }

    /// <summary>
    /// Clears the box being disabled, so switching from Física to Jurídica discards a typed CPF.
    /// InserirNovoAsync reads only the box for the selected type.
    /// </summary>
    private void AtualizarDocumentoHabilitado()
    {
        txtCPF.Enabled = rbFisica.Checked;
        txtCNPJ.Enabled = rbJuridica.Checked;

        if (!txtCPF.Enabled)
            txtCPF.Clear();

        if (!txtCNPJ.Enabled)
            txtCNPJ.Clear();
    }

    /// <summary>
    /// ValidarIdentificacao has already ensured one radio is checked, so the type is "F" or "J",
    /// and only the matching document is passed, the other as null. On success the form closes with
    /// DialogResult.OK. On failure it stays open with everything the user typed intact.
    /// </summary>
    private async Task InserirNovoAsync(
        ClienteLocalRepository repository,
        SessaoUsuario sessao,
        ClienteEdicao edicao)
    {
        var tipoPessoa = rbFisica.Checked ? "F" : "J";
        var cliente = new ClienteNovo(
            tipoPessoa,
            tipoPessoa == "F" ? Normalizar(txtCPF) : null,
            tipoPessoa == "J" ? Normalizar(txtCNPJ) : null,
            edicao);

        DefinirOcupado(true);

        try
        {
            var id = await repository.InserirLocalAsync(cliente, sessao, DateTime.Now);
            var inserido = await repository.ObterPorIdAsync(id)
                ?? throw new InvalidOperationException("O cliente não foi encontrado após a inclusão.");

            MessageBox.Show(
                "Cliente " + inserido.CodCliWeb + " incluído localmente.\n\n" +
                "Será enviado na próxima descarga.",
                "Garriren Conecta",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);

            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                "Não foi possível incluir o cliente.\n\n" + exception.Message,
                "Garriren Conecta",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            DefinirOcupado(false);
        }
    }
    /// <summary>
    /// Users allowed to see every representative take the code from the combo; all others keep the
    /// loaded record's code, so the disabled combo cannot change it. The date is sent without its
    /// time part, and only while the picker is checked.
    /// </summary>
    private ClienteEdicao ObterEdicao()
    {
        var representante = _sessao?.PodeConsultarTodosRepresentantes == true
            ? ObterCodigo(cboRepresentante)
            : _cliente?.Repres;

        return new ClienteEdicao(
            Normalizar(txtRazaoSocial),
            Normalizar(txtNomeFantasia),
            Normalizar(txtContato),
            Normalizar(txtTelefone),
            Normalizar(txtWhatsApp),
            Normalizar(txtEndereco),
            Normalizar(txtNumero),
            Normalizar(txtComplemento),
            Normalizar(txtBairro),
            Normalizar(txtCEP),
            ObterCodigo(cboMunicipio),
            ObterCodigo(cboEstado),
            Normalizar(txtIE),
            Normalizar(txtRG),
            dtpDataPessoa.Checked ? dtpDataPessoa.Value.Date : null,
            Normalizar(txtEmail),
            ObterCodigo(cboCondPag),
            ObterCodigo(cboModeloPedido),
            ObterCodigo(cboTipoVenda),
            representante,
            Normalizar(txtObservacao),
            ObterCodigo(cboTipoCliente),
            Normalizar(txtRedeSocial),
            Normalizar(txtSite),
            ObterCodigo(cboOrigemCliente));
    }
    /// <summary>
    /// Checks the values already built by ObterEdicao, in this order, and stops at the first empty
    /// or whitespace one, warning and focusing its control; the list order decides which missing
    /// field is reported first. CPF and CNPJ are not listed here because they are checked by
    /// ValidarIdentificacao.
    /// </summary>
    private bool Validar(ClienteEdicao cliente)
    {
        var obrigatorios = new (Control Control, string? Valor, string Nome)[]
        {
            (Control: txtRazaoSocial, Valor: cliente.RazaoSocial, Nome: "Razão Social"),
            (Control: txtNomeFantasia, Valor: cliente.NomeFantasia, Nome: "Nome Fantasia"),
            (Control: txtContato, Valor: cliente.Contato, Nome: "Contato"),
            (Control: cboTipoCliente, Valor: cliente.TipoCliente, Nome: "Tipo de Cliente"),
            (Control: cboOrigemCliente, Valor: cliente.OrigemCliente, Nome: "Origem do Cliente"),
            (Control: txtCEP, Valor: cliente.CEP, Nome: "CEP"),
            (Control: cboEstado, Valor: cliente.Estado, Nome: "Estado"),
            (Control: txtEndereco, Valor: cliente.Endereco, Nome: "Endereço"),
            (Control: txtNumero, Valor: cliente.Numero, Nome: "Número"),
            (Control: txtBairro, Valor: cliente.Bairro, Nome: "Bairro"),
            (Control: cboMunicipio, Valor: cliente.Municipio, Nome: "Município"),
            (Control: txtEmail, Valor: cliente.Email, Nome: "E-mail"),
            (Control: txtTelefone, Valor: cliente.Fone01, Nome: "Telefone"),
            (Control: cboModeloPedido, Valor: cliente.ModeloPedVend, Nome: "Modelo do Pedido"),
            (Control: cboTipoVenda, Valor: cliente.TipoVenda, Nome: "Tipo de Venda"),
            (Control: cboCondPag, Valor: cliente.CondPag, Nome: "Condição de Pagamento"),
            (Control: cboRepresentante, Valor: cliente.Repres, Nome: "Representante")
        };

        foreach (var campo in obrigatorios)
        {
            if (string.IsNullOrWhiteSpace(campo.Valor))
            {
                MessageBox.Show(
                    "Informe o campo " + campo.Nome + ".",
                    "Garriren Conecta",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                campo.Control.Focus();
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Used only for new clients. It requires a person type and a non-empty document box for that
    /// type; check digits are verified by the Validating handlers when the user leaves the box.
    /// </summary>
    private bool ValidarIdentificacao()
    {
        if (!rbFisica.Checked && !rbJuridica.Checked)
        {
            MessageBox.Show(
                "Informe o tipo de pessoa.",
                "Garriren Conecta",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            rbFisica.Focus();
            return false;
        }

        var campo = rbFisica.Checked ? txtCPF : txtCNPJ;
        var nome = rbFisica.Checked ? "CPF" : "CNPJ";

        if (!string.IsNullOrWhiteSpace(campo.Text))
            return true;

        MessageBox.Show(
            "Informe o " + nome + ".",
            "Garriren Conecta",
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);
        campo.Focus();

        return false;
    }

    /// <summary>
    /// Fixes the person type and document of an existing client. ReadOnly also makes
    /// ValidarDocumentoAoSair skip these boxes, and TabStop removes them from the tab order.
    /// </summary>
    private void BloquearIdentificacaoDoCliente()
    {
        rbFisica.Enabled = false;
        rbJuridica.Enabled = false;
        txtCPF.ReadOnly = true;
        txtCNPJ.ReadOnly = true;
        txtCPF.TabStop = false;
        txtCNPJ.TabStop = false;
    }
    /// <summary>
    /// A missing session throws here, and CarregarAsync reports it and closes the form. Codes are
    /// shown as "code - description".
    /// </summary>
    private void CarregarCombos(DadosAuxiliares dados, Models.Cliente cliente)
    {
        var sessao = _sessao ?? throw new InvalidOperationException(
            "A sessão do usuário não foi informada.");

        ConfigurarCombo(
            cboTipoCliente,
            dados.TiposCliente,
            item => item.Codigo,
            item => item.Codigo + " - " + item.Descricao);

        ConfigurarCombo(
            cboOrigemCliente,
            dados.OrigensCliente,
            item => item.Codigo,
            item => item.Codigo + " - " + item.Descricao);

        // Assigned before cboEstado is bound, because binding can raise its SelectedIndexChanged,
        // and that handler filters this list.
        _municipios = dados.Municipios;

        // The state list is taken from the cities themselves: blank states are skipped and
        // duplicates differing only in case are merged.
        var estados = dados.Municipios
            .Select(item => item.Estado)
            .Where(estado => !string.IsNullOrWhiteSpace(estado))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(estado => estado)
            .ToList();

        ConfigurarCombo(
            cboEstado,
            estados,
            estado => estado,
            estado => estado);

        ConfigurarCombo(
            cboModeloPedido,
            dados.ModelosPedido,
            item => item.Codigo,
            item => item.Codigo + " - " + item.Descricao);

        ConfigurarCombo(
            cboTipoVenda,
            dados.TiposVenda,
            item => item.Codigo,
            item => item.Codigo + " - " + item.Descricao);

        ConfigurarCombo(
            cboCondPag,
            dados.CondicoesPagamento,
            item => item.Codigo,
            item => item.Codigo + " - " + item.Descricao);

        // Only active representatives are listed. Without full access, the list holds only the one
        // matching the client's code; for example, a session representative R01 with R01 and R02
        // active yields just R01.
        var representantes = dados.Representantes
            .Where(item => item.Ativo
                && (sessao.PodeConsultarTodosRepresentantes
                    || string.Equals(
                        item.Codigo,
                        cliente.Repres,
                        StringComparison.OrdinalIgnoreCase)))
            .OrderBy(item => item.Codigo)
            .ToList();

        ConfigurarCombo(
            cboRepresentante,
            representantes,
            item => item.Codigo,
            item => item.Codigo + " - " + item.Razao);

        cboRepresentante.Enabled = sessao.PodeConsultarTodosRepresentantes;
    }

    /// <summary>
    /// Rebinding the city combo clears its selection, so any state change, including the one the
    /// CEP lookup makes, drops the chosen city. No selected state gives an empty list.
    /// </summary>
    private void CboEstado_SelectedIndexChanged(object? sender, EventArgs e)
    {
        var estado = ObterCodigo(cboEstado);

        var municipios = string.IsNullOrWhiteSpace(estado)
            ? []
            : _municipios
                .Where(item => string.Equals(
                    item.Estado,
                    estado,
                    StringComparison.OrdinalIgnoreCase))
                .OrderBy(item => item.Descricao)
                .ToList();

        ConfigurarCombo(
            cboMunicipio,
            municipios,
            item => item.Codigo,
            item => item.Descricao);
    }

    /// <summary>
    /// A person type other than "F" or "J" leaves both radios unchecked. The date picker gets
    /// today's date as a placeholder when the record has none and is then unchecked, so it shows
    /// blank. The state is selected before the city, so the city list has already been rebuilt when
    /// the city code is looked up.
    /// </summary>
    private void PreencherCampos(Models.Cliente cliente)
    {
        txtCodigo.Text = cliente.CodCliWeb;
        rbFisica.Checked = cliente.TipoPessoa == "F";
        rbJuridica.Checked = cliente.TipoPessoa == "J";
        txtRazaoSocial.Text = cliente.RazaoSocial;
        txtNomeFantasia.Text = cliente.NomeFantasia;
        txtContato.Text = cliente.Contato;
        txtCPF.Text = cliente.CPF;
        txtCNPJ.Text = cliente.CNPJ;
        txtRG.Text = cliente.RG;
        txtIE.Text = cliente.IE;
        dtpDataPessoa.Value = cliente.DataAberturaNascimento ?? DateTime.Today;
        dtpDataPessoa.Checked = cliente.DataAberturaNascimento.HasValue;
        AtualizarFormatoDataPessoa();
        txtCEP.Text = cliente.CEP;
        txtEndereco.Text = cliente.Endereco;
        txtNumero.Text = cliente.Numero;
        txtComplemento.Text = cliente.Complemento;
        txtBairro.Text = cliente.Bairro;
        txtEmail.Text = cliente.Email;
        txtRedeSocial.Text = cliente.RedeSocial;
        txtSite.Text = cliente.SiteDominio;
        txtTelefone.Text = cliente.Fone01;
        txtWhatsApp.Text = cliente.Fone02;
        txtObservacao.Text = cliente.Observacao;

        Selecionar(cboTipoCliente, cliente.TipoCliente);
        Selecionar(cboOrigemCliente, cliente.OrigemCliente);
        Selecionar(cboEstado, cliente.Estado);
        Selecionar(cboMunicipio, cliente.Municipio);
        Selecionar(cboModeloPedido, cliente.ModeloPedVend);
        Selecionar(cboTipoVenda, cliente.TipoVenda);
        Selecionar(cboCondPag, cliente.CondPag);
        Selecionar(cboRepresentante, cliente.Repres);

        txtDataCadastro.Text = FormatarData(cliente.DataInclusao, incluirHora: true);
        txtDataAlteracao.Text = FormatarData(cliente.DataAlteracao, incluirHora: true);
        txtDataUltimaNFe.Text = FormatarData(cliente.DataUltimoNFe, incluirHora: false);
        lblSituacaoValor.Text = cliente.Situacao.ToString();
        AtualizarSituacaoVisual();
    }

    /// <summary>
    /// Wraps each item in an ItemCombo and binds the list by property name. SelectedIndex is reset
    /// to -1 because binding selects the first item, which would otherwise quietly fill a required
    /// field.
    /// </summary>
    private static void ConfigurarCombo<T>(
        ComboBox combo,
        IEnumerable<T> itens,
        Func<T, string> obterCodigo,
        Func<T, string> obterDescricao)
    {
        combo.DisplayMember = nameof(ItemCombo.Descricao);
        combo.ValueMember = nameof(ItemCombo.Codigo);
        combo.DataSource = itens
            .Select(item => new ItemCombo(obterCodigo(item), obterDescricao(item)))
            .ToList();
        combo.SelectedIndex = -1;
    }

    /// <summary>
    /// A blank code clears the selection; any other code is trimmed and matched against the bound
    /// Codigo values.
    /// </summary>
    private static void Selecionar(ComboBox combo, string? codigo)
    {
        if (string.IsNullOrWhiteSpace(codigo))
        {
            combo.SelectedIndex = -1;
            return;
        }

        combo.SelectedValue = codigo.Trim();
    }

    /// <summary>
    /// SelectedValue is the bound Codigo, or null when nothing is selected; either way it goes
    /// through the same Normalizar as text fields.
    /// </summary>
    private static string? ObterCodigo(ComboBox combo)
    {
        return ClienteEdicao.Normalizar(combo.SelectedValue?.ToString());
    }

    private static string? Normalizar(TextBox campo)
    {
        return ClienteEdicao.Normalizar(campo.Text);
    }

    /// <summary>
    /// Null dates become an empty string; incluirHora adds hours, minutes and seconds to the
    /// day-month-year format.
    /// </summary>
    private static string FormatarData(DateTime? data, bool incluirHora)
    {
        return data?.ToString(incluirHora ? "dd/MM/yyyy HH:mm:ss" : "dd/MM/yyyy") ?? "";
    }

    /// <summary>
    /// While busy, the whole field panel and every button are disabled. Salvar also needs a loaded
    /// record, and Parcelas also needs an existing client and an installment repository.
    /// </summary>
    private void DefinirOcupado(bool ocupado)
    {
        btnParcelas.Visible = _sessao?.PodeConsultarFinanceiro ?? false;
        pnlRolagem.Enabled = !ocupado;
        btnSalvar.Enabled = !ocupado && _cliente is not null;
        btnParcelas.Enabled = !ocupado && !_novoCliente && _cliente is not null && _parcelaRepository is not null;
        btnFechar.Enabled = !ocupado;
        UseWaitCursor = ocupado;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Creates every control and places it in the four-column table: label and field pairs in
    /// columns 0/1 and 2/3, 19 rows with a taller row 16 for the multiline observation. Many colors
    /// set here are later replaced by ConfigurarLayout, and ConfigurarSecoes inserts header rows
    /// between these rows.
    /// </summary>
    private void InitializeComponent()
    {
        pnlTopo = new Panel();
        lblTitulo = new Label();
        btnSalvar = new Button();
        btnFechar = new Button();
        pnlRolagem = new Panel();
        tlpCampos = new TableLayoutPanel();
        lblCodigo = new Label();
        txtCodigo = new TextBox();
        lblPessoa = new Label();
        pnlPessoa = new Panel();
        rbFisica = new RadioButton();
        rbJuridica = new RadioButton();
        lblRazaoSocial = new Label();
        txtRazaoSocial = new TextBox();
        lblNomeFantasia = new Label();
        txtNomeFantasia = new TextBox();
        lblContato = new Label();
        txtContato = new TextBox();
        lblTipoCliente = new Label();
        cboTipoCliente = new ComboBox();
        lblCPF = new Label();
        txtCPF = new TextBox();
        lblCNPJ = new Label();
        txtCNPJ = new TextBox();
        lblRG = new Label();
        txtRG = new TextBox();
        lblIE = new Label();
        txtIE = new TextBox();
        lblDataPessoa = new Label();
        dtpDataPessoa = new DateTimePicker();
        lblOrigemCliente = new Label();
        cboOrigemCliente = new ComboBox();
        lblCEP = new Label();
        pnlCEP = new Panel();
        txtCEP = new TextBox();
        btnBuscarCEP = new Button();
        lblEstado = new Label();
        cboEstado = new ComboBox();
        lblEndereco = new Label();
        txtEndereco = new TextBox();
        lblNumero = new Label();
        txtNumero = new TextBox();
        lblComplemento = new Label();
        txtComplemento = new TextBox();
        lblBairro = new Label();
        txtBairro = new TextBox();
        lblMunicipio = new Label();
        cboMunicipio = new ComboBox();
        lblEmail = new Label();
        txtEmail = new TextBox();
        lblRedeSocial = new Label();
        txtRedeSocial = new TextBox();
        lblSite = new Label();
        txtSite = new TextBox();
        lblTelefone = new Label();
        txtTelefone = new TextBox();
        lblWhatsApp = new Label();
        txtWhatsApp = new TextBox();
        lblModeloPedido = new Label();
        cboModeloPedido = new ComboBox();
        lblTipoVenda = new Label();
        cboTipoVenda = new ComboBox();
        lblCondPag = new Label();
        cboCondPag = new ComboBox();
        lblRepresentante = new Label();
        cboRepresentante = new ComboBox();
        lblObservacao = new Label();
        txtObservacao = new TextBox();
        lblDataCadastro = new Label();
        txtDataCadastro = new TextBox();
        lblDataAlteracao = new Label();
        txtDataAlteracao = new TextBox();
        lblDataUltimaNFe = new Label();
        txtDataUltimaNFe = new TextBox();
        lblSituacao = new Label();
        lblSituacaoValor = new Label();
        btnParcelas = new Button();
        pnlTopo.SuspendLayout();
        pnlRolagem.SuspendLayout();
        tlpCampos.SuspendLayout();
        pnlPessoa.SuspendLayout();
        pnlCEP.SuspendLayout();
        SuspendLayout();
        // 
        // pnlTopo
        // 
        pnlTopo.BackColor = Color.White;
        pnlTopo.Controls.Add(lblTitulo);
        pnlTopo.Controls.Add(btnParcelas);
        pnlTopo.Controls.Add(btnSalvar);
        pnlTopo.Controls.Add(btnFechar);
        pnlTopo.Dock = DockStyle.Top;
        pnlTopo.Location = new Point(0, 0);
        pnlTopo.Name = "pnlTopo";
        pnlTopo.Size = new Size(1200, 70);
        pnlTopo.TabIndex = 0;
        // 
        // lblTitulo
        // 
        lblTitulo.AutoSize = true;
        lblTitulo.Font = new Font("Segoe UI", 20F, FontStyle.Bold);
        lblTitulo.ForeColor = Color.FromArgb(31, 41, 55);
        lblTitulo.Location = new Point(20, 16);
        lblTitulo.Name = "lblTitulo";
        lblTitulo.Size = new Size(268, 37);
        lblTitulo.TabIndex = 0;
        lblTitulo.Text = "Cadastro de Cliente";
        // 
        // btnParcelas
        // 
        btnParcelas.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnParcelas.BackColor = Color.FromArgb(37, 39, 42);
        btnParcelas.Enabled = false;
        btnParcelas.FlatAppearance.BorderSize = 0;
        btnParcelas.FlatStyle = FlatStyle.Flat;
        btnParcelas.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        btnParcelas.ForeColor = Color.White;
        btnParcelas.Location = new Point(700, 18);
        btnParcelas.Name = "btnParcelas";
        btnParcelas.Size = new Size(190, 34);
        btnParcelas.TabIndex = 1;
        btnParcelas.Text = "PARCELAS EM ABERTO";
        btnParcelas.UseVisualStyleBackColor = false;
        // 
        // btnSalvar
        // 
        btnSalvar.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnSalvar.BackColor = Color.FromArgb(0, 102, 204);
        btnSalvar.Enabled = false;
        btnSalvar.FlatAppearance.BorderSize = 0;
        btnSalvar.FlatStyle = FlatStyle.Flat;
        btnSalvar.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        btnSalvar.ForeColor = Color.White;
        btnSalvar.Location = new Point(900, 18);
        btnSalvar.Name = "btnSalvar";
        btnSalvar.Size = new Size(130, 34);
        btnSalvar.TabIndex = 2;
        btnSalvar.Text = "SALVAR";
        btnSalvar.UseVisualStyleBackColor = false;
        // 
        // btnFechar
        // 
        btnFechar.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnFechar.BackColor = Color.FromArgb(190, 35, 45);
        btnFechar.FlatAppearance.BorderSize = 0;
        btnFechar.FlatStyle = FlatStyle.Flat;
        btnFechar.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        btnFechar.ForeColor = Color.White;
        btnFechar.Location = new Point(1040, 18);
        btnFechar.Name = "btnFechar";
        btnFechar.Size = new Size(140, 34);
        btnFechar.TabIndex = 3;
        btnFechar.Text = "FECHAR";
        btnFechar.UseVisualStyleBackColor = false;
        // 
        // pnlRolagem
        // 
        pnlRolagem.AutoScroll = true;
        pnlRolagem.BackColor = Color.FromArgb(243, 244, 246);
        pnlRolagem.Controls.Add(tlpCampos);
        pnlRolagem.Dock = DockStyle.Fill;
        pnlRolagem.Location = new Point(0, 70);
        pnlRolagem.Name = "pnlRolagem";
        pnlRolagem.Size = new Size(1200, 680);
        pnlRolagem.TabIndex = 1;
        // 
        // tlpCampos
        // 
        tlpCampos.AutoSize = true;
        tlpCampos.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tlpCampos.BackColor = Color.White;
        tlpCampos.ColumnCount = 4;
        tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
        tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F));
        tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        tlpCampos.Controls.Add(lblCodigo, 0, 0);
        tlpCampos.Controls.Add(txtCodigo, 1, 0);
        tlpCampos.Controls.Add(lblPessoa, 2, 0);
        tlpCampos.Controls.Add(pnlPessoa, 3, 0);
        tlpCampos.Controls.Add(lblRazaoSocial, 0, 1);
        tlpCampos.Controls.Add(txtRazaoSocial, 1, 1);
        tlpCampos.Controls.Add(lblNomeFantasia, 0, 2);
        tlpCampos.Controls.Add(txtNomeFantasia, 1, 2);
        tlpCampos.Controls.Add(lblContato, 0, 3);
        tlpCampos.Controls.Add(txtContato, 1, 3);
        tlpCampos.Controls.Add(lblTipoCliente, 2, 3);
        tlpCampos.Controls.Add(cboTipoCliente, 3, 3);
        tlpCampos.Controls.Add(lblCPF, 0, 4);
        tlpCampos.Controls.Add(txtCPF, 1, 4);
        tlpCampos.Controls.Add(lblCNPJ, 2, 4);
        tlpCampos.Controls.Add(txtCNPJ, 3, 4);
        tlpCampos.Controls.Add(lblRG, 0, 5);
        tlpCampos.Controls.Add(txtRG, 1, 5);
        tlpCampos.Controls.Add(lblIE, 2, 5);
        tlpCampos.Controls.Add(txtIE, 3, 5);
        tlpCampos.Controls.Add(lblDataPessoa, 0, 6);
        tlpCampos.Controls.Add(dtpDataPessoa, 1, 6);
        tlpCampos.Controls.Add(lblOrigemCliente, 2, 6);
        tlpCampos.Controls.Add(cboOrigemCliente, 3, 6);
        tlpCampos.Controls.Add(lblCEP, 0, 7);
        tlpCampos.Controls.Add(pnlCEP, 1, 7);
        tlpCampos.Controls.Add(lblEstado, 0, 10);
        tlpCampos.Controls.Add(cboEstado, 1, 10);
        tlpCampos.Controls.Add(lblEndereco, 0, 8);
        tlpCampos.Controls.Add(txtEndereco, 1, 8);
        tlpCampos.Controls.Add(lblNumero, 2, 8);
        tlpCampos.Controls.Add(txtNumero, 3, 8);
        tlpCampos.Controls.Add(lblComplemento, 0, 9);
        tlpCampos.Controls.Add(txtComplemento, 1, 9);
        tlpCampos.Controls.Add(lblBairro, 2, 9);
        tlpCampos.Controls.Add(txtBairro, 3, 9);
        tlpCampos.Controls.Add(lblMunicipio, 2, 10);
        tlpCampos.Controls.Add(cboMunicipio, 3, 10);
        tlpCampos.Controls.Add(lblEmail, 0, 11);
        tlpCampos.Controls.Add(txtEmail, 1, 11);
        tlpCampos.Controls.Add(lblRedeSocial, 0, 12);
        tlpCampos.Controls.Add(txtRedeSocial, 1, 12);
        tlpCampos.Controls.Add(lblSite, 2, 12);
        tlpCampos.Controls.Add(txtSite, 3, 12);
        tlpCampos.Controls.Add(lblTelefone, 0, 13);
        tlpCampos.Controls.Add(txtTelefone, 1, 13);
        tlpCampos.Controls.Add(lblWhatsApp, 2, 13);
        tlpCampos.Controls.Add(txtWhatsApp, 3, 13);
        tlpCampos.Controls.Add(lblModeloPedido, 0, 14);
        tlpCampos.Controls.Add(cboModeloPedido, 1, 14);
        tlpCampos.Controls.Add(lblTipoVenda, 2, 14);
        tlpCampos.Controls.Add(cboTipoVenda, 3, 14);
        tlpCampos.Controls.Add(lblCondPag, 0, 15);
        tlpCampos.Controls.Add(cboCondPag, 1, 15);
        tlpCampos.Controls.Add(lblRepresentante, 2, 15);
        tlpCampos.Controls.Add(cboRepresentante, 3, 15);
        tlpCampos.Controls.Add(lblObservacao, 0, 16);
        tlpCampos.Controls.Add(txtObservacao, 1, 16);
        tlpCampos.Controls.Add(lblDataCadastro, 0, 17);
        tlpCampos.Controls.Add(txtDataCadastro, 1, 17);
        tlpCampos.Controls.Add(lblDataAlteracao, 2, 17);
        tlpCampos.Controls.Add(txtDataAlteracao, 3, 17);
        tlpCampos.Controls.Add(lblDataUltimaNFe, 0, 18);
        tlpCampos.Controls.Add(txtDataUltimaNFe, 1, 18);
        tlpCampos.Controls.Add(lblSituacao, 2, 18);
        tlpCampos.Controls.Add(lblSituacaoValor, 3, 18);
        tlpCampos.Dock = DockStyle.Top;
        tlpCampos.Location = new Point(0, 0);
        tlpCampos.Name = "tlpCampos";
        tlpCampos.Padding = new Padding(20);
        tlpCampos.RowCount = 19;
        tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 90F));
        tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        tlpCampos.Size = new Size(1183, 814);
        tlpCampos.TabIndex = 0;
        // 
        // lblCodigo
        // 
        lblCodigo.Dock = DockStyle.Fill;
        lblCodigo.Location = new Point(23, 20);
        lblCodigo.Name = "lblCodigo";
        lblCodigo.Size = new Size(144, 38);
        lblCodigo.TabIndex = 0;
        lblCodigo.Text = "Código Web";
        // 
        // txtCodigo
        // 
        txtCodigo.Dock = DockStyle.Fill;
        txtCodigo.Location = new Point(173, 23);
        txtCodigo.Name = "txtCodigo";
        txtCodigo.ReadOnly = true;
        txtCodigo.Size = new Size(415, 23);
        txtCodigo.TabIndex = 1;
        // 
        // lblPessoa
        // 
        lblPessoa.Dock = DockStyle.Fill;
        lblPessoa.Location = new Point(594, 20);
        lblPessoa.Name = "lblPessoa";
        lblPessoa.Size = new Size(144, 38);
        lblPessoa.TabIndex = 2;
        lblPessoa.Text = "Pessoa";
        // 
        // pnlPessoa
        // 
        pnlPessoa.Controls.Add(rbFisica);
        pnlPessoa.Controls.Add(rbJuridica);
        pnlPessoa.Dock = DockStyle.Fill;
        pnlPessoa.Location = new Point(744, 23);
        pnlPessoa.Name = "pnlPessoa";
        pnlPessoa.Size = new Size(416, 32);
        pnlPessoa.TabIndex = 3;
        // 
        // rbFisica
        // 
        rbFisica.AutoSize = true;
        rbFisica.Location = new Point(5, 8);
        rbFisica.Name = "rbFisica";
        rbFisica.Size = new Size(54, 19);
        rbFisica.TabIndex = 0;
        rbFisica.Text = "Física";
        // 
        // rbJuridica
        // 
        rbJuridica.AutoSize = true;
        rbJuridica.Location = new Point(100, 8);
        rbJuridica.Name = "rbJuridica";
        rbJuridica.Size = new Size(65, 19);
        rbJuridica.TabIndex = 1;
        rbJuridica.Text = "Jurídica";
        // 
        // lblRazaoSocial
        // 
        lblRazaoSocial.Dock = DockStyle.Fill;
        lblRazaoSocial.Location = new Point(23, 58);
        lblRazaoSocial.Name = "lblRazaoSocial";
        lblRazaoSocial.Size = new Size(144, 38);
        lblRazaoSocial.TabIndex = 4;
        lblRazaoSocial.Text = "Razão Social";
        // 
        // txtRazaoSocial
        // 
        tlpCampos.SetColumnSpan(txtRazaoSocial, 3);
        txtRazaoSocial.Dock = DockStyle.Fill;
        txtRazaoSocial.Location = new Point(173, 61);
        txtRazaoSocial.Name = "txtRazaoSocial";
        txtRazaoSocial.Size = new Size(987, 23);
        txtRazaoSocial.TabIndex = 5;
        // 
        // lblNomeFantasia
        // 
        lblNomeFantasia.Dock = DockStyle.Fill;
        lblNomeFantasia.Location = new Point(23, 96);
        lblNomeFantasia.Name = "lblNomeFantasia";
        lblNomeFantasia.Size = new Size(144, 38);
        lblNomeFantasia.TabIndex = 6;
        lblNomeFantasia.Text = "Nome Fantasia";
        // 
        // txtNomeFantasia
        // 
        tlpCampos.SetColumnSpan(txtNomeFantasia, 3);
        txtNomeFantasia.Dock = DockStyle.Fill;
        txtNomeFantasia.Location = new Point(173, 99);
        txtNomeFantasia.Name = "txtNomeFantasia";
        txtNomeFantasia.Size = new Size(987, 23);
        txtNomeFantasia.TabIndex = 7;
        // 
        // lblContato
        // 
        lblContato.Dock = DockStyle.Fill;
        lblContato.Location = new Point(23, 134);
        lblContato.Name = "lblContato";
        lblContato.Size = new Size(144, 38);
        lblContato.TabIndex = 8;
        lblContato.Text = "Contato";
        // 
        // txtContato
        // 
        txtContato.Dock = DockStyle.Fill;
        txtContato.Location = new Point(173, 137);
        txtContato.Name = "txtContato";
        txtContato.Size = new Size(415, 23);
        txtContato.TabIndex = 9;
        // 
        // lblTipoCliente
        // 
        lblTipoCliente.Dock = DockStyle.Fill;
        lblTipoCliente.Location = new Point(594, 134);
        lblTipoCliente.Name = "lblTipoCliente";
        lblTipoCliente.Size = new Size(144, 38);
        lblTipoCliente.TabIndex = 10;
        lblTipoCliente.Text = "Tipo de Cliente";
        // 
        // cboTipoCliente
        // 
        cboTipoCliente.Dock = DockStyle.Fill;
        cboTipoCliente.Location = new Point(744, 137);
        cboTipoCliente.Name = "cboTipoCliente";
        cboTipoCliente.Size = new Size(416, 23);
        cboTipoCliente.TabIndex = 11;
        // 
        // lblCPF
        // 
        lblCPF.Dock = DockStyle.Fill;
        lblCPF.Location = new Point(23, 172);
        lblCPF.Name = "lblCPF";
        lblCPF.Size = new Size(144, 38);
        lblCPF.TabIndex = 12;
        lblCPF.Text = "CPF";
        // 
        // txtCPF
        // 
        txtCPF.Dock = DockStyle.Fill;
        txtCPF.Location = new Point(173, 175);
        txtCPF.Name = "txtCPF";
        txtCPF.Size = new Size(415, 23);
        txtCPF.TabIndex = 13;
        // 
        // lblCNPJ
        // 
        lblCNPJ.Dock = DockStyle.Fill;
        lblCNPJ.Location = new Point(594, 172);
        lblCNPJ.Name = "lblCNPJ";
        lblCNPJ.Size = new Size(144, 38);
        lblCNPJ.TabIndex = 14;
        lblCNPJ.Text = "CNPJ";
        // 
        // txtCNPJ
        // 
        txtCNPJ.Dock = DockStyle.Fill;
        txtCNPJ.Location = new Point(744, 175);
        txtCNPJ.Name = "txtCNPJ";
        txtCNPJ.Size = new Size(416, 23);
        txtCNPJ.TabIndex = 15;
        // 
        // lblRG
        // 
        lblRG.Dock = DockStyle.Fill;
        lblRG.Location = new Point(23, 210);
        lblRG.Name = "lblRG";
        lblRG.Size = new Size(144, 38);
        lblRG.TabIndex = 16;
        lblRG.Text = "RG";
        // 
        // txtRG
        // 
        txtRG.Dock = DockStyle.Fill;
        txtRG.Location = new Point(173, 213);
        txtRG.Name = "txtRG";
        txtRG.Size = new Size(415, 23);
        txtRG.TabIndex = 17;
        // 
        // lblIE
        // 
        lblIE.Dock = DockStyle.Fill;
        lblIE.Location = new Point(594, 210);
        lblIE.Name = "lblIE";
        lblIE.Size = new Size(144, 38);
        lblIE.TabIndex = 18;
        lblIE.Text = "Inscrição Estadual";
        // 
        // txtIE
        // 
        txtIE.Dock = DockStyle.Fill;
        txtIE.Location = new Point(744, 213);
        txtIE.Name = "txtIE";
        txtIE.Size = new Size(416, 23);
        txtIE.TabIndex = 19;
        // 
        // lblDataPessoa
        // 
        lblDataPessoa.Dock = DockStyle.Fill;
        lblDataPessoa.Location = new Point(23, 248);
        lblDataPessoa.Name = "lblDataPessoa";
        lblDataPessoa.Size = new Size(144, 38);
        lblDataPessoa.TabIndex = 20;
        lblDataPessoa.Text = "Nasc./Abertura";
        // 
        // dtpDataPessoa
        // 
        dtpDataPessoa.CustomFormat = "dd/MM/yyyy";
        dtpDataPessoa.Dock = DockStyle.Fill;
        dtpDataPessoa.Format = DateTimePickerFormat.Custom;
        dtpDataPessoa.Location = new Point(173, 254);
        dtpDataPessoa.Margin = new Padding(3, 6, 3, 6);
        dtpDataPessoa.Name = "dtpDataPessoa";
        dtpDataPessoa.ShowCheckBox = true;
        dtpDataPessoa.Size = new Size(415, 23);
        dtpDataPessoa.TabIndex = 21;
        // 
        // lblOrigemCliente
        // 
        lblOrigemCliente.Dock = DockStyle.Fill;
        lblOrigemCliente.Location = new Point(594, 248);
        lblOrigemCliente.Name = "lblOrigemCliente";
        lblOrigemCliente.Size = new Size(144, 38);
        lblOrigemCliente.TabIndex = 22;
        lblOrigemCliente.Text = "Origem do Cliente *";
        // 
        // cboOrigemCliente
        // 
        cboOrigemCliente.Dock = DockStyle.Fill;
        cboOrigemCliente.Location = new Point(744, 251);
        cboOrigemCliente.Name = "cboOrigemCliente";
        cboOrigemCliente.Size = new Size(416, 23);
        cboOrigemCliente.TabIndex = 23;
        // 
        // lblCEP
        // 
        lblCEP.Dock = DockStyle.Fill;
        lblCEP.Location = new Point(23, 286);
        lblCEP.Name = "lblCEP";
        lblCEP.Size = new Size(144, 38);
        lblCEP.TabIndex = 24;
        lblCEP.Text = "CEP";
        // 
        // pnlCEP
        // 
        pnlCEP.Controls.Add(txtCEP);
        pnlCEP.Controls.Add(btnBuscarCEP);
        pnlCEP.Dock = DockStyle.Fill;
        pnlCEP.Location = new Point(173, 290);
        pnlCEP.Margin = new Padding(3, 4, 3, 4);
        pnlCEP.Name = "pnlCEP";
        pnlCEP.Size = new Size(415, 30);
        pnlCEP.TabIndex = 25;
        // 
        // txtCEP
        // 
        txtCEP.Dock = DockStyle.Fill;
        txtCEP.Location = new Point(0, 0);
        txtCEP.MaxLength = 10;
        txtCEP.Name = "txtCEP";
        txtCEP.Size = new Size(330, 23);
        txtCEP.TabIndex = 0;
        // 
        // btnBuscarCEP
        // 
        btnBuscarCEP.Dock = DockStyle.Right;
        btnBuscarCEP.Location = new Point(330, 0);
        btnBuscarCEP.Name = "btnBuscarCEP";
        btnBuscarCEP.Size = new Size(85, 30);
        btnBuscarCEP.TabIndex = 1;
        btnBuscarCEP.Text = "BUSCAR";
        btnBuscarCEP.UseVisualStyleBackColor = true;
        // 
        // lblEstado
        // 
        lblEstado.Dock = DockStyle.Fill;
        lblEstado.Location = new Point(23, 400);
        lblEstado.Name = "lblEstado";
        lblEstado.Size = new Size(144, 38);
        lblEstado.TabIndex = 26;
        lblEstado.Text = "Estado";
        // 
        // cboEstado
        // 
        cboEstado.Dock = DockStyle.Fill;
        cboEstado.Location = new Point(173, 403);
        cboEstado.Name = "cboEstado";
        cboEstado.Size = new Size(415, 23);
        cboEstado.TabIndex = 27;
        // 
        // lblEndereco
        // 
        lblEndereco.Dock = DockStyle.Fill;
        lblEndereco.Location = new Point(23, 324);
        lblEndereco.Name = "lblEndereco";
        lblEndereco.Size = new Size(144, 38);
        lblEndereco.TabIndex = 28;
        lblEndereco.Text = "Endereço";
        // 
        // txtEndereco
        // 
        txtEndereco.Dock = DockStyle.Fill;
        txtEndereco.Location = new Point(173, 327);
        txtEndereco.Name = "txtEndereco";
        txtEndereco.Size = new Size(415, 23);
        txtEndereco.TabIndex = 29;
        // 
        // lblNumero
        // 
        lblNumero.Dock = DockStyle.Fill;
        lblNumero.Location = new Point(594, 324);
        lblNumero.Name = "lblNumero";
        lblNumero.Size = new Size(144, 38);
        lblNumero.TabIndex = 30;
        lblNumero.Text = "Número";
        // 
        // txtNumero
        // 
        txtNumero.Dock = DockStyle.Fill;
        txtNumero.Location = new Point(744, 327);
        txtNumero.Name = "txtNumero";
        txtNumero.Size = new Size(416, 23);
        txtNumero.TabIndex = 31;
        // 
        // lblComplemento
        // 
        lblComplemento.Dock = DockStyle.Fill;
        lblComplemento.Location = new Point(23, 362);
        lblComplemento.Name = "lblComplemento";
        lblComplemento.Size = new Size(144, 38);
        lblComplemento.TabIndex = 32;
        lblComplemento.Text = "Complemento";
        // 
        // txtComplemento
        // 
        txtComplemento.Dock = DockStyle.Fill;
        txtComplemento.Location = new Point(173, 365);
        txtComplemento.Name = "txtComplemento";
        txtComplemento.Size = new Size(415, 23);
        txtComplemento.TabIndex = 33;
        // 
        // lblBairro
        // 
        lblBairro.Dock = DockStyle.Fill;
        lblBairro.Location = new Point(594, 362);
        lblBairro.Name = "lblBairro";
        lblBairro.Size = new Size(144, 38);
        lblBairro.TabIndex = 34;
        lblBairro.Text = "Bairro";
        // 
        // txtBairro
        // 
        txtBairro.Dock = DockStyle.Fill;
        txtBairro.Location = new Point(744, 365);
        txtBairro.Name = "txtBairro";
        txtBairro.Size = new Size(416, 23);
        txtBairro.TabIndex = 35;
        // 
        // lblMunicipio
        // 
        lblMunicipio.Dock = DockStyle.Fill;
        lblMunicipio.Location = new Point(594, 400);
        lblMunicipio.Name = "lblMunicipio";
        lblMunicipio.Size = new Size(144, 38);
        lblMunicipio.TabIndex = 36;
        lblMunicipio.Text = "Município";
        // 
        // cboMunicipio
        // 
        cboMunicipio.Dock = DockStyle.Fill;
        cboMunicipio.Location = new Point(744, 403);
        cboMunicipio.Name = "cboMunicipio";
        cboMunicipio.Size = new Size(416, 23);
        cboMunicipio.TabIndex = 37;
        // 
        // lblEmail
        // 
        lblEmail.Dock = DockStyle.Fill;
        lblEmail.Location = new Point(23, 438);
        lblEmail.Name = "lblEmail";
        lblEmail.Size = new Size(144, 38);
        lblEmail.TabIndex = 38;
        lblEmail.Text = "E-mail";
        // 
        // txtEmail
        // 
        tlpCampos.SetColumnSpan(txtEmail, 3);
        txtEmail.Dock = DockStyle.Fill;
        txtEmail.Location = new Point(173, 441);
        txtEmail.Name = "txtEmail";
        txtEmail.Size = new Size(987, 23);
        txtEmail.TabIndex = 39;
        // 
        // lblRedeSocial
        // 
        lblRedeSocial.Dock = DockStyle.Fill;
        lblRedeSocial.Location = new Point(23, 476);
        lblRedeSocial.Name = "lblRedeSocial";
        lblRedeSocial.Size = new Size(144, 38);
        lblRedeSocial.TabIndex = 40;
        lblRedeSocial.Text = "Rede Social";
        // 
        // txtRedeSocial
        // 
        txtRedeSocial.Dock = DockStyle.Fill;
        txtRedeSocial.Location = new Point(173, 479);
        txtRedeSocial.Name = "txtRedeSocial";
        txtRedeSocial.Size = new Size(415, 23);
        txtRedeSocial.TabIndex = 41;
        // 
        // lblSite
        // 
        lblSite.Dock = DockStyle.Fill;
        lblSite.Location = new Point(594, 476);
        lblSite.Name = "lblSite";
        lblSite.Size = new Size(144, 38);
        lblSite.TabIndex = 42;
        lblSite.Text = "Site";
        // 
        // txtSite
        // 
        txtSite.Dock = DockStyle.Fill;
        txtSite.Location = new Point(744, 479);
        txtSite.Name = "txtSite";
        txtSite.Size = new Size(416, 23);
        txtSite.TabIndex = 43;
        // 
        // lblTelefone
        // 
        lblTelefone.Dock = DockStyle.Fill;
        lblTelefone.Location = new Point(23, 514);
        lblTelefone.Name = "lblTelefone";
        lblTelefone.Size = new Size(144, 38);
        lblTelefone.TabIndex = 44;
        lblTelefone.Text = "Telefone";
        // 
        // txtTelefone
        // 
        txtTelefone.Dock = DockStyle.Fill;
        txtTelefone.Location = new Point(173, 517);
        txtTelefone.Name = "txtTelefone";
        txtTelefone.Size = new Size(415, 23);
        txtTelefone.TabIndex = 45;
        // 
        // lblWhatsApp
        // 
        lblWhatsApp.Dock = DockStyle.Fill;
        lblWhatsApp.Location = new Point(594, 514);
        lblWhatsApp.Name = "lblWhatsApp";
        lblWhatsApp.Size = new Size(144, 38);
        lblWhatsApp.TabIndex = 46;
        lblWhatsApp.Text = "WhatsApp";
        // 
        // txtWhatsApp
        // 
        txtWhatsApp.Dock = DockStyle.Fill;
        txtWhatsApp.Location = new Point(744, 517);
        txtWhatsApp.Name = "txtWhatsApp";
        txtWhatsApp.Size = new Size(416, 23);
        txtWhatsApp.TabIndex = 47;
        // 
        // lblModeloPedido
        // 
        lblModeloPedido.Dock = DockStyle.Fill;
        lblModeloPedido.Location = new Point(23, 552);
        lblModeloPedido.Name = "lblModeloPedido";
        lblModeloPedido.Size = new Size(144, 38);
        lblModeloPedido.TabIndex = 48;
        lblModeloPedido.Text = "Modelo do Pedido";
        // 
        // cboModeloPedido
        // 
        cboModeloPedido.Dock = DockStyle.Fill;
        cboModeloPedido.Location = new Point(173, 555);
        cboModeloPedido.Name = "cboModeloPedido";
        cboModeloPedido.Size = new Size(415, 23);
        cboModeloPedido.TabIndex = 49;
        // 
        // lblTipoVenda
        // 
        lblTipoVenda.Dock = DockStyle.Fill;
        lblTipoVenda.Location = new Point(594, 552);
        lblTipoVenda.Name = "lblTipoVenda";
        lblTipoVenda.Size = new Size(144, 38);
        lblTipoVenda.TabIndex = 50;
        lblTipoVenda.Text = "Tipo de Venda";
        // 
        // cboTipoVenda
        // 
        cboTipoVenda.Dock = DockStyle.Fill;
        cboTipoVenda.Location = new Point(744, 555);
        cboTipoVenda.Name = "cboTipoVenda";
        cboTipoVenda.Size = new Size(416, 23);
        cboTipoVenda.TabIndex = 51;
        // 
        // lblCondPag
        // 
        lblCondPag.Dock = DockStyle.Fill;
        lblCondPag.Location = new Point(23, 590);
        lblCondPag.Name = "lblCondPag";
        lblCondPag.Size = new Size(144, 38);
        lblCondPag.TabIndex = 52;
        lblCondPag.Text = "Condição Pagamento";
        // 
        // cboCondPag
        // 
        cboCondPag.Dock = DockStyle.Fill;
        cboCondPag.Location = new Point(173, 593);
        cboCondPag.Name = "cboCondPag";
        cboCondPag.Size = new Size(415, 23);
        cboCondPag.TabIndex = 53;
        // 
        // lblRepresentante
        // 
        lblRepresentante.Dock = DockStyle.Fill;
        lblRepresentante.Location = new Point(594, 590);
        lblRepresentante.Name = "lblRepresentante";
        lblRepresentante.Size = new Size(144, 38);
        lblRepresentante.TabIndex = 54;
        lblRepresentante.Text = "Representante";
        // 
        // cboRepresentante
        // 
        cboRepresentante.Dock = DockStyle.Fill;
        cboRepresentante.Location = new Point(744, 593);
        cboRepresentante.Name = "cboRepresentante";
        cboRepresentante.Size = new Size(416, 23);
        cboRepresentante.TabIndex = 55;
        // 
        // lblObservacao
        // 
        lblObservacao.Dock = DockStyle.Fill;
        lblObservacao.Location = new Point(23, 628);
        lblObservacao.Name = "lblObservacao";
        lblObservacao.Size = new Size(144, 90);
        lblObservacao.TabIndex = 56;
        lblObservacao.Text = "Observação";
        // 
        // txtObservacao
        // 
        tlpCampos.SetColumnSpan(txtObservacao, 3);
        txtObservacao.Dock = DockStyle.Fill;
        txtObservacao.Location = new Point(173, 634);
        txtObservacao.Margin = new Padding(3, 6, 3, 6);
        txtObservacao.MaxLength = 200;
        txtObservacao.Multiline = true;
        txtObservacao.Name = "txtObservacao";
        txtObservacao.ScrollBars = ScrollBars.Vertical;
        txtObservacao.Size = new Size(987, 78);
        txtObservacao.TabIndex = 57;
        // 
        // lblDataCadastro
        // 
        lblDataCadastro.Dock = DockStyle.Fill;
        lblDataCadastro.Location = new Point(23, 718);
        lblDataCadastro.Name = "lblDataCadastro";
        lblDataCadastro.Size = new Size(144, 38);
        lblDataCadastro.TabIndex = 58;
        lblDataCadastro.Text = "Data Cadastro";
        // 
        // txtDataCadastro
        // 
        txtDataCadastro.Dock = DockStyle.Fill;
        txtDataCadastro.Location = new Point(173, 721);
        txtDataCadastro.Name = "txtDataCadastro";
        txtDataCadastro.ReadOnly = true;
        txtDataCadastro.Size = new Size(415, 23);
        txtDataCadastro.TabIndex = 59;
        // 
        // lblDataAlteracao
        // 
        lblDataAlteracao.Dock = DockStyle.Fill;
        lblDataAlteracao.Location = new Point(594, 718);
        lblDataAlteracao.Name = "lblDataAlteracao";
        lblDataAlteracao.Size = new Size(144, 38);
        lblDataAlteracao.TabIndex = 60;
        lblDataAlteracao.Text = "Data Alteração";
        // 
        // txtDataAlteracao
        // 
        txtDataAlteracao.Dock = DockStyle.Fill;
        txtDataAlteracao.Location = new Point(744, 721);
        txtDataAlteracao.Name = "txtDataAlteracao";
        txtDataAlteracao.ReadOnly = true;
        txtDataAlteracao.Size = new Size(416, 23);
        txtDataAlteracao.TabIndex = 61;
        // 
        // lblDataUltimaNFe
        // 
        lblDataUltimaNFe.Dock = DockStyle.Fill;
        lblDataUltimaNFe.Location = new Point(23, 756);
        lblDataUltimaNFe.Name = "lblDataUltimaNFe";
        lblDataUltimaNFe.Size = new Size(144, 38);
        lblDataUltimaNFe.TabIndex = 62;
        lblDataUltimaNFe.Text = "Data Última NFe";
        // 
        // txtDataUltimaNFe
        // 
        txtDataUltimaNFe.Dock = DockStyle.Fill;
        txtDataUltimaNFe.Location = new Point(173, 759);
        txtDataUltimaNFe.Name = "txtDataUltimaNFe";
        txtDataUltimaNFe.ReadOnly = true;
        txtDataUltimaNFe.Size = new Size(415, 23);
        txtDataUltimaNFe.TabIndex = 63;
        // 
        // lblSituacao
        // 
        lblSituacao.Dock = DockStyle.Fill;
        lblSituacao.Location = new Point(594, 756);
        lblSituacao.Name = "lblSituacao";
        lblSituacao.Size = new Size(144, 38);
        lblSituacao.TabIndex = 64;
        lblSituacao.Text = "Sincronização";
        // 
        // lblSituacaoValor
        // 
        lblSituacaoValor.Dock = DockStyle.Fill;
        lblSituacaoValor.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblSituacaoValor.ForeColor = Color.FromArgb(0, 102, 204);
        lblSituacaoValor.Location = new Point(744, 756);
        lblSituacaoValor.Name = "lblSituacaoValor";
        lblSituacaoValor.Size = new Size(416, 38);
        lblSituacaoValor.TabIndex = 65;
        lblSituacaoValor.Text = "Sincronizado";
        lblSituacaoValor.TextAlign = ContentAlignment.MiddleLeft;
        // 
        // ClienteCadastroForm
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        AutoScroll = true;
        BackColor = Color.FromArgb(243, 244, 246);
        ClientSize = new Size(1200, 750);
        Controls.Add(pnlRolagem);
        Controls.Add(pnlTopo);
        MinimumSize = new Size(1100, 700);
        Name = "ClienteCadastroForm";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Garriren Conecta - Cadastro de Cliente";
        WindowState = FormWindowState.Maximized;
        pnlTopo.ResumeLayout(false);
        pnlTopo.PerformLayout();
        pnlRolagem.ResumeLayout(false);
        pnlRolagem.PerformLayout();
        tlpCampos.ResumeLayout(false);
        tlpCampos.PerformLayout();
        pnlPessoa.ResumeLayout(false);
        pnlPessoa.PerformLayout();
        pnlCEP.ResumeLayout(false);
        pnlCEP.PerformLayout();
        ResumeLayout(false);
    }

    /// <summary>
    /// Its property names are bound through nameof as DisplayMember and ValueMember, so renaming
    /// them keeps the binding in step.
    /// </summary>
    private sealed record ItemCombo(string Codigo, string Descricao);

    /// <summary>
    /// Maps the JSON keys of the CEP lookup response; every text field may be null when the key is
    /// absent.
    /// </summary>
    private sealed class ResultadoCEP
    {
        [JsonPropertyName("cep")]
        public string? CEP { get; set; }

        [JsonPropertyName("logradouro")]
        public string? Logradouro { get; set; }

        [JsonPropertyName("complemento")]
        public string? Complemento { get; set; }

        [JsonPropertyName("bairro")]
        public string? Bairro { get; set; }

        [JsonPropertyName("localidade")]
        public string? Localidade { get; set; }

        [JsonPropertyName("uf")]
        public string? UF { get; set; }

        /// <summary>
        /// Used first when matching the returned city against the local list.
        /// </summary>
        [JsonPropertyName("ibge")]
        public string? IBGE { get; set; }

        /// <summary>
        /// Defaults to false when the key is absent, so only an explicit true is treated as not
        /// found.
        /// </summary>
        [JsonPropertyName("erro")]
        public bool Erro { get; set; }
    }
}
