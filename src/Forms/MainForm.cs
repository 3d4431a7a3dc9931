/*
 * The main window of the program: it builds the pedidos, relatórios and avisos action groups in
 * code, on top of the designer layout. It wires the tab buttons and action buttons to their
 * handlers and holds the injected repositories and services. It also shows who is signed in and
 * who is being operated as. The injected constructor chains to the parameterless one, so every
 * control exists before it stores dependencies, attaches events and applies the access rules.
 * Without that context, AtualizarIdentidadeVisual leaves the header untouched.
 */
using Microsoft.Data.Sqlite;
using OFF.Models;
using OFF.Repositories;
using OFF.Services;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Threading;
using System.ComponentModel;

namespace OFF.Forms;

public partial class MainForm : BaseForm
{
    /// <summary>
    /// Builds and arranges the controls only; the service fields stay null and
    /// AtualizarIdentidadeVisual is not called on this path.
    /// </summary>
    public MainForm()
    {
        // Must run first, because the setup calls below add children to flpAcoes and pnlFaixa and
        // set properties on the menu buttons.
        InitializeComponent();
        // Call order matters: pedidos and relatórios each insert themselves at index 0 of
        // flpAcoes, so relatórios, added second, ends up ahead of pedidos, while avisos is
        // appended at the end.
        ConfigurarMenuPedidos();
        ConfigurarMenuRelatorios();
        ConfigurarPainelAvisos();
        ConfigurarPainelPedidos();
        // Setting Parent moves the avisos group out of flpAcoes into pnlFaixa, docked to the right
        // at 300 wide, which overrides the 366 width set by ConfigurarPainelAvisos.
        _pnlGrupoAvisos.Parent = pnlFaixa;
        _pnlGrupoAvisos.Dock = DockStyle.Right;
        _pnlGrupoAvisos.Width = 300;
        // In WinForms docking, controls at the back of the z-order are docked first, so this lets
        // the avisos group claim the right edge before its docked siblings.
        _pnlGrupoAvisos.SendToBack();
        // AutoScroll lets the action groups scroll instead of being clipped when they overflow the
        // strip.
        flpAcoes.AutoScroll = true; btnMenuSistema.Enabled = true;
        btnMenuSistema.Click += (_, _) => SelecionarAba(AbaMenu.Sistema);
        SelecionarAba(AbaMenu.Pedidos);
    }

    /// <summary>
    /// Chains to this() so the whole layout exists before any field below is used.
    /// </summary>
    public MainForm(
        ContextoAcesso contextoAcesso,
        UsuarioLocalRepository usuarioRepository,
        AvisoLocalRepository avisoRepository,
        AvisoWebRepository avisoWebRepository,
        AvisoSyncService avisoSyncService,
        ClienteLocalRepository clienteRepository,
        DadosAuxiliaresLocalRepository dadosRepository,
        ParcelaReceberLocalRepository parcelaReceberRepository,
        PedidoLocalRepository pedidoRepository,
        PedidoItemLocalRepository pedidoItemRepository,
        PedidoItemMontagemService pedidoItemMontagemService,
        PedidoLinhaComercialService pedidoLinhaService,
        PedidoCalculoService pedidoCalculoService,
        FinanceiroClienteService financeiroClienteService,
        PedidoFinalizacaoService pedidoFinalizacaoService,
        PedidoTransmissaoService pedidoTransmissaoService,
        AtualizacaoService atualizacaoService,
        DescarregamentoService descarregamentoService,
        BackupLocalService backupLocalService,
        BackupNuvemService backupNuvemService,
        PedidoWebCopiaService pedidoWebCopiaService,
        PedidoArquivoNuvemService arquivoNuvem,
        AlteracaoSenhaService alteracaoSenhaService,
        AlertaSuporteService alertaSuporteService) : this()
    {
        // The readonly fields can only be assigned in a constructor, so this is the single place
        // they get their values.
        _contextoAcesso = contextoAcesso;
        _clienteRepository = clienteRepository;
        _dadosRepository = dadosRepository;
        _parcelaReceberRepository = parcelaReceberRepository;
        _pedidoRepository = pedidoRepository;
        _pedidoItemRepository = pedidoItemRepository;
        _pedidoItemMontagemService = pedidoItemMontagemService;
        _pedidoLinhaService = pedidoLinhaService;
        _pedidoCalculoService = pedidoCalculoService;
        _financeiroClienteService = financeiroClienteService;
        _pedidoFinalizacaoService = pedidoFinalizacaoService;
        _pedidoTransmissaoService = pedidoTransmissaoService;
        _backupLocalService = backupLocalService;
        _backupNuvemService = backupNuvemService;
        _arquivoNuvem = arquivoNuvem;
        _pedidoWebCopiaService = pedidoWebCopiaService;
        _alteracaoSenhaService = alteracaoSenhaService;
        _alertaSuporteService = alertaSuporteService;
        _atualizacaoService = atualizacaoService;
        _descarregamentoService = descarregamentoService;
        _usuarioRepository = usuarioRepository;
        _avisoRepository = avisoRepository;
        _avisoWebRepository = avisoWebRepository;
        _avisoSyncService = avisoSyncService;

        // Runs only after _contextoAcesso is set; otherwise the method would return at its null
        // check.
        AtualizarIdentidadeVisual();
        lblUltimaAtualizacao.Text = "Última atualização: ainda não realizada";
        // The version is read from the file version of the running executable.
        lblVersao.Text = "Versão " + FileVersionInfo.GetVersionInfo(Application.ExecutablePath).FileVersion;
        // Each tick of the 300 ms timer toggles the highlight of the update button.
        _timerAlertaAtualizacao.Tick += (_, _) => AlternarDestaqueAtualizacao();
        Shown += MainForm_Shown;

        btnClientes.Click += BtnClientes_Click;
        btnAtualizar.Click += BtnAtualizar_Click;
        btnDescarregar.Enabled = true;
        btnDescarregar.Click += BtnDescarregar_Click;
        btnConfiguracao.Enabled = true;
        btnConfiguracao.Click += BtnConfiguracao_Click;
        ConfigurarMenuConfiguracao();

        // Permissions come from the authenticated session, not the operated-as one, so operating
        // as another user does not grant or remove these rights.
        btnOperarComo.Enabled = contextoAcesso.Autenticado.PerfilAdministrador;
        _btnNovoPedido.Enabled = contextoAcesso.Autenticado.PodeGerenciarPedidos;
        _dgvPedidos.Enabled = contextoAcesso.Autenticado.PodeGerenciarPedidos;
        btnOperarComo.Click += BtnOperarComo_Click;

        btnMenuCadastros.Click += (_, _) => SelecionarAba(AbaMenu.Cadastros);
        btnMenuPedidos.Click += (_, _) => SelecionarAba(AbaMenu.Pedidos);
        btnMenuRelatorios.Click += (_, _) => SelecionarAba(AbaMenu.Relatorios);
        _btnNovoPedido.Click += BtnNovoPedido_Click;
        // The false argument is passed through unchanged to AbrirAuxiliares.
        _btnAuxiliares.Click += (_, _) => AbrirAuxiliares(false);
        _btnCobranca.Click += BtnCobranca_Click;
        btnSair.Click += (_, _) => Close();

        FormClosing += MainForm_FormClosing;
        // The highlight timer is disposed only once the form has actually closed, not when closing
        // starts.
        FormClosed += (_, _) => _timerAlertaAtualizacao.Dispose();

        // The pedidos tab is selected again after these setup calls, so the tab state is applied
        // to the panels they add.
        ConfigurarInicioConsulta();
        ConfigurarGestao();
        ConfigurarRecebimentosAutomaticos();
        SelecionarAba(AbaMenu.Pedidos);
    }

    private readonly ContextoAcesso _contextoAcesso;
    private readonly ClienteLocalRepository _clienteRepository;
    private readonly DadosAuxiliaresLocalRepository _dadosRepository;
    /// <summary>
    /// Several readonly dependency fields are declared on this one line; like the others, they are
    /// set only in the injected constructor.
    /// </summary>
    private readonly AtualizacaoService _atualizacaoService; private readonly DescarregamentoService _descarregamentoService; private readonly AvisoLocalRepository _avisoRepository; private readonly AvisoWebRepository _avisoWebRepository; private readonly AvisoSyncService _avisoSyncService;
    private readonly UsuarioLocalRepository _usuarioRepository;
    private readonly ParcelaReceberLocalRepository _parcelaReceberRepository;
    private readonly PedidoLocalRepository _pedidoRepository;
    private readonly PedidoItemLocalRepository _pedidoItemRepository;
    private readonly PedidoItemMontagemService _pedidoItemMontagemService;
    private readonly PedidoLinhaComercialService _pedidoLinhaService;
    private readonly PedidoCalculoService _pedidoCalculoService;
    private readonly FinanceiroClienteService _financeiroClienteService;
    private readonly PedidoFinalizacaoService _pedidoFinalizacaoService;
    private readonly PedidoTransmissaoService _pedidoTransmissaoService;
    private readonly BackupLocalService _backupLocalService;
    private readonly BackupNuvemService _backupNuvemService;
    private readonly PedidoArquivoNuvemService _arquivoNuvem;
    private readonly AlteracaoSenhaService _alteracaoSenhaService;
    private readonly AlertaSuporteService _alertaSuporteService;
    private readonly PedidoWebCopiaService _pedidoWebCopiaService;

    private IContainer? components;
    private TableLayoutPanel tlpPrincipal;
    private Panel pnlCabecalho;
    private Label lblNomeSistema;
    private Label lblBoasVindas;
    private FlowLayoutPanel flpAbas;
    private Button btnMenuCadastros;
    private Button btnMenuPedidos;
    private Button btnMenuRelatorios;
    private Button btnMenuSistema;
    private Button btnOperarComo;
    private Panel pnlFaixa;
    private FlowLayoutPanel flpAcoes;
    private Panel pnlGrupoCadastros;
    private Label lblGrupoCadastros;
    private Button btnClientes;
    private Panel pnlGrupoSincronizacao;
    private Label lblGrupoSincronizacao;
    private Button btnAtualizar;
    private Button btnDescarregar;
    private Panel pnlGrupoSistema;
    private Label lblGrupoSistema;
    private Button btnConfiguracao;
    private Button btnSair;
    private Panel pnlConteudo;
    private Label lblTituloConteudo;
    private Label lblInstrucao;
    private StatusStrip statusStrip;
    private ToolStripStatusLabel lblEmpresa;
    private ToolStripStatusLabel lblSeparador1;
    private ToolStripStatusLabel lblStatusOperacao;
    private ToolStripStatusLabel lblEspaco;
    private ToolStripStatusLabel lblStatusUsuario;
    private ToolStripStatusLabel lblStatusRepresentante;
    private ToolStripStatusLabel lblUltimaAtualizacao;
    private ToolStripStatusLabel lblVersao;

    /// <summary>
    /// Nullable state for the automatic recebimentos check, so code using these must handle them
    /// being unset.
    /// </summary>
    private AvisosPedidosService? _recebimentos;
    private System.Windows.Forms.Timer? _timerRecebimentos;
    private LinkLabel? _linkRecebimentos;
    private bool _consultandoRecebimentos;
    private RecebimentosForm? _janelaRecebimentos;

    private readonly Panel _pnlGrupoPedidos = new();
    private readonly Button _btnNovoPedido = new();
    /// <summary>
    /// The dark background and white text match the colours btnOperarComo uses when no
    /// representation is active.
    /// </summary>
    private readonly Button _btnAuxiliares = new()
        { Text = "PEDIDO AUXILIAR", BackColor = Color.FromArgb(37, 39, 42), ForeColor = Color.White, Font = new Font("Segoe UI", 10, FontStyle.Bold) };
    private readonly Panel _pnlGrupoRelatorios = new();
    private readonly Button _btnCobranca = new();
    /// <summary>
    /// Maps each report type to its button; ConfigurarMenuRelatorios fills it, and the indexer
    /// overwrites on a repeated type.
    /// </summary>
    private readonly Dictionary<TipoRelatorioLocal, Button> _botoesRelatorio = [];
    private readonly Panel _pnlGrupoAvisos = new();
    private readonly Panel _pnlAviso = new();
    private readonly Label _lblAvisoTitulo = new();
    private readonly Label _lblAvisoMensagem = new();
    private readonly ToolTip _toolTipAviso = new();
    private readonly DateTimePicker _dtpPedidosDe = new();
    private readonly DateTimePicker _dtpPedidosAte = new();
    private readonly ComboBox _cboStatusPedido = new();
    private readonly TextBox _txtPesquisaPedido = new();
    private readonly Button _btnPesquisarPedido = new();
    private readonly DataGridView _dgvPedidos = new();
    private readonly Label _lblQuantidadePedidos = new();
    private readonly ContextMenuStrip _menuConfiguracao = new();
    /// <summary>
    /// Tracks open PedidoForm windows; a HashSet keeps the same form from being recorded twice.
    /// </summary>
    private readonly HashSet<PedidoForm> _pedidosAbertos = [];
    /// <summary>
    /// Pedido list sort state starts as descending on the "IdLocal" field declared below.
    /// </summary>
    private bool _ordenacaoPedidoCrescente;
    private bool _fechamentoAutorizado;
    private bool _operacaoEmAndamento;
    private bool _destaqueAtualizacao;
    private DateTime? _ultimaAtualizacao;
    private readonly System.Windows.Forms.Timer _timerAlertaAtualizacao = new() { Interval = 300 };
    private IReadOnlyList<PedidoResumo> _pedidos = [];
    /// <summary>
    /// DropDownList style limits the user to the listed items, with no free text.
    /// </summary>
    private readonly ComboBox _cboTipoPedido = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
    private string _campoOrdenacaoPedido = "IdLocal";
    /// <summary>
    /// Starts true, so the local base counts as outdated until something clears it.
    /// </summary>
    private bool _baseDesatualizada = true;
    private bool _abrirPedidoAposAtualizacao;
    private long? _pedidoAposAtualizacao;

    private readonly FlowLayoutPanel _painelGestao = new()
    {
        Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(6), BackColor = Color.FromArgb(243, 244, 246)
    };
    private readonly Button _indicadorPedidos = new() { Text = "Pedidos do período", AutoSize = true };
    private readonly Button _indicadorClientes = new() { Text = "Clientes sem comprar", AutoSize = true };
    private readonly Button _indicadorAtraso = new() { Text = "Aguardando faturamento", AutoSize = true };
    private readonly Label _dataGestao = new() { AutoSize = true, MaximumSize = new Size(450, 0) };
    private readonly Button _relatorioPedidos = new() { Text = "REL. PEDIDOS" };
    /// <summary>
    /// A single cancellation source for recebimentos work, created together with the form.
    /// </summary>
    private readonly CancellationTokenSource _cancelarRecebimentos = new();

    /// <summary>
    /// Builds the hidden pedidos group: 146x84, with a 19 px caption docked at the bottom. That
    /// leaves 65 px above it, where the 138x58 button sits at (4,2) and ends at x 142 and y 60.
    /// </summary>
    private void ConfigurarMenuPedidos()
    {
        btnMenuPedidos.Enabled = true;
        _pnlGrupoPedidos.Margin = new Padding(0, 0, 8, 0);
        _pnlGrupoPedidos.Size = new Size(146, 84);
        // Hidden until tab selection shows it.
        _pnlGrupoPedidos.Visible = false;

        var lblTitulo = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 19,
            Font = new Font("Segoe UI", 8),
            ForeColor = Color.FromArgb(107, 114, 128),
            Text = "Pedidos",
            TextAlign = ContentAlignment.MiddleCenter
        };

        _btnNovoPedido.BackColor = Color.FromArgb(196, 160, 100);
        _btnNovoPedido.FlatStyle = FlatStyle.Flat;
        _btnNovoPedido.Font = new Font("Segoe UI", 10, FontStyle.Bold);
        _btnNovoPedido.ForeColor = Color.FromArgb(32, 33, 36);
        _btnNovoPedido.Location = new Point(4, 2);
        _btnNovoPedido.Size = new Size(138, 58);
        _btnNovoPedido.Text = "NOVO PEDIDO";
        _btnNovoPedido.UseVisualStyleBackColor = false;

        _pnlGrupoPedidos.Controls.Add(lblTitulo);
        _pnlGrupoPedidos.Controls.Add(_btnNovoPedido);
        flpAcoes.Controls.Add(_pnlGrupoPedidos);
        // Index 0 makes this group the first child in the flow panel.
        flpAcoes.Controls.SetChildIndex(_pnlGrupoPedidos, 0);
    }

    /// <summary>
    /// Builds the avisos group: a 366x84 outer panel whose clickable inner panel is 358x58 at
    /// (4,2), with the same bottom caption as the other groups.
    /// </summary>
    private void ConfigurarPainelAvisos()
    {
        _pnlGrupoAvisos.Margin = new Padding(0, 0, 8, 0);
        _pnlGrupoAvisos.Size = new Size(366, 84);

        var lblTitulo = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 19,
            Font = new Font("Segoe UI", 8),
            ForeColor = Color.FromArgb(107, 114, 128),
            Text = "Avisos",
            TextAlign = ContentAlignment.MiddleCenter
        };

        _pnlAviso.BackColor = Color.FromArgb(238, 239, 241);
        _pnlAviso.BorderStyle = BorderStyle.FixedSingle;
        _pnlAviso.Cursor = Cursors.Hand;
        _pnlAviso.Location = new Point(4, 2);
        _pnlAviso.Size = new Size(358, 58);

        var tlpAviso = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(10, 4, 8, 2),
            Margin = new Padding(0)
        };
        // The first row is a fixed 19 px for the title; the second takes all remaining height for
        // the message.
        tlpAviso.RowStyles.Add(new RowStyle(SizeType.Absolute, 19));
        tlpAviso.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        // AutoEllipsis truncates text that does not fit with an ellipsis instead of wrapping or
        // clipping it.
        _lblAvisoTitulo.AutoEllipsis = true;
        _lblAvisoTitulo.Dock = DockStyle.Fill;
        _lblAvisoTitulo.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        _lblAvisoTitulo.ForeColor = Color.FromArgb(107, 114, 128);
        _lblAvisoTitulo.Margin = new Padding(0);
        _lblAvisoTitulo.Text = "AVISOS";

        _lblAvisoMensagem.AutoEllipsis = true;
        _lblAvisoMensagem.Dock = DockStyle.Fill;
        _lblAvisoMensagem.Font = new Font("Segoe UI", 9.5f);
        _lblAvisoMensagem.ForeColor = Color.FromArgb(32, 33, 36);
        _lblAvisoMensagem.Margin = new Padding(0);
        // Default message shown until an aviso replaces it.
        _lblAvisoMensagem.Text = "Nenhum aviso vigente";

        tlpAviso.Controls.Add(_lblAvisoTitulo, 0, 0);
        tlpAviso.Controls.Add(_lblAvisoMensagem, 0, 1);
        _pnlAviso.Controls.Add(tlpAviso);

        // The labels cover the panel and would take clicks themselves, so all three get the same
        // handler to make the whole area clickable.
        _pnlAviso.Click += BtnAvisos_Click;
        _lblAvisoTitulo.Click += BtnAvisos_Click;
        _lblAvisoMensagem.Click += BtnAvisos_Click;

        _pnlGrupoAvisos.Controls.Add(lblTitulo);
        _pnlGrupoAvisos.Controls.Add(_pnlAviso);
        flpAcoes.Controls.Add(_pnlGrupoAvisos);
    }

    /// <summary>
    /// Shows the authenticated user and, when representation is active, the operated-as user too.
    /// It also sets the OPERAR COMO button to its matching state. It returns early with no access
    /// context, which is the case on the parameterless constructor path.
    /// </summary>
    private void AtualizarIdentidadeVisual()
    {
        if (_contextoAcesso == null)
            return;

        // The auxiliary pedido button is hidden when the access context asks to hide opportunities
        // and auxiliaries.
        _btnAuxiliares.Visible = !_contextoAcesso.OcultarOportunidadesEAuxiliares;

        SessaoUsuario autenticado = _contextoAcesso.Autenticado;
        SessaoUsuario emOperacao = _contextoAcesso.EmOperacao;
        bool representando = _contextoAcesso.RepresentacaoAtiva;

        // Example: with representation active, the header reads "Acesso: <user> - <name> |
        // Operando como: <user> - <name>"; otherwise it is a greeting for the authenticated user
        // only.
        lblBoasVindas.Text = representando
            ? $"Acesso: {autenticado.Usuario} - {autenticado.Nome} | Operando como: {emOperacao.Usuario} - {emOperacao.Nome}"
            : "Bem-vindo(a), " + autenticado.Usuario + " - " + autenticado.Nome;
        lblStatusUsuario.Text = representando ? "Operando como: " + emOperacao.Usuario : "Usuário: " + autenticado.Usuario;
        // The representative code always comes from the operated-as session, which is the
        // authenticated one when no representation is active.
        lblStatusRepresentante.Text = "Representante: " + emOperacao.CodRepr;

        // The button reads MEU ACESSO in the gold style while representing, and OPERAR COMO in the
        // dark style otherwise.
        btnOperarComo.Text = representando ? "MEU ACESSO" : "OPERAR COMO";
        btnOperarComo.BackColor = representando ? Color.FromArgb(196, 160, 100) : Color.FromArgb(37, 39, 42);
        btnOperarComo.ForeColor = representando ? Color.FromArgb(32, 33, 36) : Color.White;
    }

    /// <summary>
    /// Builds the hidden relatórios group: 584x84, holding COBRANÇA plus three report buttons laid
    /// out by a fixed left offset.
    /// </summary>
    private void ConfigurarMenuRelatorios()
    {
        btnMenuRelatorios.Enabled = true;
        _pnlGrupoRelatorios.Margin = new Padding(0, 0, 8, 0);
        _pnlGrupoRelatorios.Size = new Size(584, 84);
        _pnlGrupoRelatorios.Visible = false;

        var lblTitulo = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 19,
            Font = new Font("Segoe UI", 8),
            ForeColor = Color.FromArgb(107, 114, 128),
            Text = "Relatórios",
            TextAlign = ContentAlignment.MiddleCenter
        };

        _btnCobranca.BackColor = Color.FromArgb(196, 160, 100);
        _btnCobranca.FlatStyle = FlatStyle.Flat;
        _btnCobranca.Font = new Font("Segoe UI", 10, FontStyle.Bold);
        _btnCobranca.ForeColor = Color.FromArgb(32, 33, 36);
        _btnCobranca.Location = new Point(4, 2);
        _btnCobranca.Size = new Size(138, 58);
        _btnCobranca.Text = "COBRANÇA";
        _btnCobranca.UseVisualStyleBackColor = false;

        _pnlGrupoRelatorios.Controls.Add(lblTitulo);
        _pnlGrupoRelatorios.Controls.Add(_btnCobranca);

        (string Texto, TipoRelatorioLocal Tipo, int Esquerda)[] relatorios =
        [
            ("REL. CLIENTES", TipoRelatorioLocal.Clientes, 150),
            ("REL. COBRANÇA", TipoRelatorioLocal.Cobranca, 296),
            ("TABELA DE PREÇO", TipoRelatorioLocal.Precos, 442)
        ];

        foreach (var (texto, tipo, esquerda) in relatorios)
        {
            var botao = new Button
            {
                Text = texto,
                Location = new Point(esquerda, 2),
                Size = new Size(138, 58),
                BackColor = Color.FromArgb(196, 160, 100),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };
            // Each foreach iteration gets its own deconstructed variables, so each lambda captures
            // its own report type rather than the last one.
            botao.Click += (_, _) => AbrirRelatorioLocal(tipo);
            _botoesRelatorio[tipo] = botao;
            _pnlGrupoRelatorios.Controls.Add(botao);
        }

        flpAcoes.Controls.Add(_pnlGrupoRelatorios);
        // Inserted at index 0 after the pedidos group was, so relatórios comes before pedidos in
        // the flow.
        flpAcoes.Controls.SetChildIndex(_pnlGrupoRelatorios, 0);
    }
}
