/*
 * Drives the order-entry screen for one sales order. It keeps the header's customer, negotiation
 * and notes in step with the order's items. The loaded order (_pedido), its items (_itens) and the
 * unsaved-header flag (_cabecalhoAlterado) are shared by every action here: the close guard, the
 * opportunities dialog, the linked auxiliary order and the family summary grid. Each of those
 * actions first checks that the order is saved and still a draft. The constructor must run
 * InitializeComponent before the Configurar steps, because they move and resize the controls that
 * call creates. ConfigurarEventos wires the remaining handlers last.
 */
using OFF.Models;
using OFF.Repositories;
using OFF.Services;
using System.ComponentModel;

namespace OFF.Forms;

public partial class PedidoForm : BaseForm
{
    private const int QuantidadeMinimaAtacado = 5;
    /// <summary>
    /// These collaborators are nullable and the parameterless constructor leaves them unset, so
    /// each action checks the ones it needs and returns quietly when any is null.
    /// </summary>
    private readonly ContextoAcesso? _contextoAcesso;
    private readonly ClienteLocalRepository? _clienteRepository;
    private readonly DadosAuxiliaresLocalRepository? _dadosRepository;
    private readonly ParcelaReceberLocalRepository? _parcelaRepository;
    private readonly PedidoLocalRepository? _pedidoRepository;
    private readonly PedidoItemLocalRepository? _pedidoItemRepository;
    private readonly PedidoItemMontagemService? _pedidoItemMontagemService;
    private readonly PedidoLinhaComercialService? _pedidoLinhaService;
    private readonly PedidoCalculoService? _pedidoCalculoService;
    private readonly FinanceiroClienteService? _financeiroClienteService;
    private readonly PedidoFinalizacaoService? _pedidoFinalizacaoService;
    private readonly Func<bool>? _baseDesatualizada;
    private readonly Func<DateTime?>? _obterUltimaAtualizacao;
    /// <summary>
    /// Id passed in before the order is loaded; PedidoIdLocal falls back to it while _pedido has no
    /// positive IdLocal.
    /// </summary>
    private readonly long? _pedidoIdLocal;
    private readonly bool _gerarRelatorioAoAbrir;
    private readonly System.Windows.Forms.Label _lblComprador = new();
    private readonly System.Windows.Forms.TextBox _txtComprador = new();
    private readonly System.Windows.Forms.Button _btnRelatorio = new();
    private readonly System.Windows.Forms.Panel _pnlCabecalhoReduzido = new();
    private readonly System.Windows.Forms.Label _lblCabecalhoReduzido = new();
    private readonly System.Windows.Forms.Button _btnAlterarCabecalho = new();
    private readonly System.Windows.Forms.Button _btnFinalizarReduzido = new();
    private readonly System.Windows.Forms.Button _btnFecharReduzido = new();
    private readonly System.Windows.Forms.Button _btnOportunidades = new();
    private readonly System.Windows.Forms.Button _btnOportunidadesReduzido = new();
    private readonly System.Windows.Forms.Button _btnAuxiliar = new();
    private readonly System.Windows.Forms.Button _btnAuxiliarReduzido = new();
    private readonly System.Windows.Forms.Timer _timerFinanceiro = new() { Interval = 300 };
    /// <summary>
    /// An IdLocal of zero or less means the order has never been saved, and the guarded actions
    /// below refuse to run on it.
    /// </summary>
    private Pedido _pedido = new();
    /// <summary>
    /// Starts as an empty array rather than null, so the Any and FirstOrDefault calls on it always
    /// have a list to scan.
    /// </summary>
    private IReadOnlyList<PedidoItem> _itens = Array.Empty<PedidoItem>();
    private ClientePedidoResumo? _clienteSelecionado;
    private bool _carregando;
    /// <summary>
    /// While true, the auxiliary order and the opportunities dialog refuse to open until the header
    /// is saved.
    /// </summary>
    private bool _cabecalhoAlterado;
    private bool _financeiroVencido;
    private bool _destaqueFinanceiro;
    private int _alturaCabecalhoExpandido;
    private bool _cabecalhoReduzido;
    /// <summary>
    /// Set once the opportunities check has passed, so the second Close issued by the guard goes
    /// through instead of being intercepted again.
    /// </summary>
    private bool _fechamentoConfirmado;
    /// <summary>
    /// True while the close prompt is awaiting, so a repeated close attempt is cancelled and
    /// otherwise ignored.
    /// </summary>
    private bool _conferindoFechamento;

    private IContainer components;
    private System.Windows.Forms.Panel pnlTopo;
    private System.Windows.Forms.Label lblModulo;
    private System.Windows.Forms.Label lblTitulo;
    private System.Windows.Forms.Label lblPedidoLocalTitulo;
    private System.Windows.Forms.Label lblPedidoLocalValor;
    private System.Windows.Forms.Label lblPedidoWebTitulo;
    private System.Windows.Forms.Label lblPedidoWebValor;
    private System.Windows.Forms.Label lblAsixTitulo;
    private System.Windows.Forms.Label lblAsixValor;
    private System.Windows.Forms.Label lblDataTitulo;
    private System.Windows.Forms.Label lblDataValor;
    private System.Windows.Forms.Label lblRepresentanteTitulo;
    private System.Windows.Forms.Label lblRepresentanteValor;
    private System.Windows.Forms.Label lblSituacao;
    private System.Windows.Forms.Panel pnlConteudo;
    private System.Windows.Forms.TableLayoutPanel tlpSuperior;
    private System.Windows.Forms.Panel pnlCard;
    private System.Windows.Forms.Label lblSecaoCliente;
    private System.Windows.Forms.TableLayoutPanel tlpCliente;
    private System.Windows.Forms.Label lblCliente;
    private System.Windows.Forms.Label lblPessoa;
    private System.Windows.Forms.Label lblCidade;
    private System.Windows.Forms.Label lblUF;
    private System.Windows.Forms.Panel pnlSeletorCliente;
    private System.Windows.Forms.TextBox txtCliente;
    private System.Windows.Forms.Button btnSelecionarCliente;
    private System.Windows.Forms.TextBox txtPessoa;
    private System.Windows.Forms.TextBox txtCidade;
    private System.Windows.Forms.TextBox txtUF;
    private System.Windows.Forms.Button btnCadastroCliente;
    private System.Windows.Forms.Button btnFinanceiroCliente;
    private System.Windows.Forms.Panel linha1;
    private System.Windows.Forms.Label lblSecaoNegociacao;
    private System.Windows.Forms.TableLayoutPanel tlpNegociacao;
    private System.Windows.Forms.Label lblTipoVenda;
    private System.Windows.Forms.Label lblTabela;
    private System.Windows.Forms.Label lblFormaPagamento;
    private System.Windows.Forms.Label lblCondicaoPagamento;
    private System.Windows.Forms.Label lblDesconto;
    private System.Windows.Forms.ComboBox cboTipoVenda;
    private System.Windows.Forms.ComboBox cboTabela;
    private System.Windows.Forms.ComboBox cboFormaPagamento;
    private System.Windows.Forms.ComboBox cboCondicaoPagamento;
    private System.Windows.Forms.ComboBox cboDesconto;
    private System.Windows.Forms.Panel pnlAviso;
    private System.Windows.Forms.Label lblAviso;
    private System.Windows.Forms.Label lblSecaoObservacao;
    private System.Windows.Forms.TableLayoutPanel tlpObservacao;
    private System.Windows.Forms.TextBox txtObservacao;
    private System.Windows.Forms.Button btnAmpliarObservacao;
    private System.Windows.Forms.CheckBox chkPedidoEspecial;
    private System.Windows.Forms.CheckBox chkBrinde;
    private System.Windows.Forms.CheckBox chkInclusao;
    private System.Windows.Forms.Button btnFinalizar;
    private System.Windows.Forms.Button btnSalvarCabecalho;
    private System.Windows.Forms.Button btnFechar;
    private System.Windows.Forms.Panel pnlResumo;
    private System.Windows.Forms.TableLayoutPanel tlpResumo;
    private System.Windows.Forms.Label lblResumoTitulo;
    private System.Windows.Forms.DataGridView dgvResumo;
    private System.Windows.Forms.DataGridViewTextBoxColumn colResumoFamilia;
    private System.Windows.Forms.DataGridViewTextBoxColumn colResumoModelos;
    private System.Windows.Forms.DataGridViewTextBoxColumn colResumoQuantidade;
    private System.Windows.Forms.TableLayoutPanel tlpTotaisResumo;
    private System.Windows.Forms.Label lblResumoTotal;
    private System.Windows.Forms.Label lblResumoModelosTotal;
    private System.Windows.Forms.Label lblResumoQuantidadeTotal;
    private System.Windows.Forms.Button btnDetalharResumo;
    private System.Windows.Forms.Panel pnlItens;
    private System.Windows.Forms.Label lblSecaoItens;
    private System.Windows.Forms.TableLayoutPanel tlpItensCorpo;
    private System.Windows.Forms.TableLayoutPanel tlpItemEntrada;
    private System.Windows.Forms.TextBox txtItem;
    private System.Windows.Forms.Button btnIncluirItem;
    private System.Windows.Forms.Button btnExcluirItem;
    private System.Windows.Forms.Label lblInstrucaoItem;
    private System.Windows.Forms.DataGridView dgvItens;
    private System.Windows.Forms.DataGridViewTextBoxColumn colItem;
    private System.Windows.Forms.DataGridViewTextBoxColumn colReferencia;
    private System.Windows.Forms.DataGridViewTextBoxColumn colColecao;
    private System.Windows.Forms.DataGridViewTextBoxColumn colAu;
    private System.Windows.Forms.DataGridViewTextBoxColumn colAg;
    private System.Windows.Forms.DataGridViewTextBoxColumn colGr;
    private System.Windows.Forms.DataGridViewTextBoxColumn colOv;
    private System.Windows.Forms.DataGridViewTextBoxColumn colMe;
    private System.Windows.Forms.DataGridViewTextBoxColumn colRo;
    private System.Windows.Forms.DataGridViewTextBoxColumn colRd;
    private System.Windows.Forms.DataGridViewTextBoxColumn colQuantidade;
    private System.Windows.Forms.DataGridViewTextBoxColumn colPrecoUnitario;
    private System.Windows.Forms.DataGridViewTextBoxColumn colTotal;
    private System.Windows.Forms.DataGridViewTextBoxColumn colDescontoItem;
    private System.Windows.Forms.DataGridViewTextBoxColumn colTotalIpi;
    private System.Windows.Forms.DataGridViewTextBoxColumn colMarca;
    private System.Windows.Forms.Panel pnlPrecoItem;
    private System.Windows.Forms.Label lblPrecoItemTitulo;
    private System.Windows.Forms.Label lblPrecoItemReferencia;
    private System.Windows.Forms.Label lblPrecoItemComIpi;
    private System.Windows.Forms.Label lblPrecoItemValor;
    private System.Windows.Forms.TableLayoutPanel tlpTotaisPedido;
    private System.Windows.Forms.Label lblTotalPedidoTitulo;
    private System.Windows.Forms.Label lblTotalPedidoValor;
    private System.Windows.Forms.Label lblDescontoPedidoTitulo;
    private System.Windows.Forms.Label lblDescontoPedidoValor;
    private System.Windows.Forms.Label lblIpiPedidoTitulo;
    private System.Windows.Forms.Label lblIpiPedidoValor;
    private System.Windows.Forms.Label lblTotalComIpiPedidoTitulo;
    private System.Windows.Forms.Label lblTotalComIpiPedidoValor;

    public PedidoForm()
    {
        InitializeComponent();
        // Checking Brinde forces Inclusao on and locks it; unchecking Brinde sets Inclusao off too
        // but leaves it editable.
        chkBrinde.CheckedChanged += (_, _) =>
        {
            chkInclusao.Checked = chkBrinde.Checked;
            chkInclusao.Enabled = !chkBrinde.Checked;
        };
        // Applies the lock once at start-up, since CheckedChanged has not fired for the designer's
        // initial value.
        chkInclusao.Enabled = !chkBrinde.Checked;
        ConfigurarLayoutClienteResponsivo();
        ConfigurarCampoComprador();
        ConfigurarBotaoRelatorio();
        ConfigurarCabecalhoReduzido();
        // Moves designer buttons into a new row and resizes panels, so it needs
        // InitializeComponent to have run first.
        ConfigurarOportunidades();
        ConfigurarOpcoesFixas();
        ConfigurarResumoComValores();
        ConfigurarEventos();
        FormClosing += async (_, e) =>
        {
            // Only a saved draft with at least one item of positive total quantity is checked; any
            // other order closes at once.
            if (_fechamentoConfirmado || PedidoFinalizado || _pedido.Status != StatusPedido.Rascunho ||
                _pedido.IdLocal <= 0 || !_itens.Any(i => i.QuantidadeTotal > 0)) return;
            // Cancel must be set before the first await, because the closing event finishes as
            // soon as the async handler yields.
            e.Cancel = true;
            if (_conferindoFechamento) return;
            _conferindoFechamento = true;
            // A true result means nothing to offer or the user declined. The form then closes
            // again through BeginInvoke, after this handler has returned, and the flag lets that
            // pass straight through. A false result leaves the form open.
            try { if (await ConferirOportunidadesAsync(false)) { _fechamentoConfirmado = true; BeginInvoke(Close); } }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Oportunidades"); }
            finally { _conferindoFechamento = false; }
        };
    }

    /// <summary>
    /// Prefers the loaded order's id; for example, IdLocal 0 with a constructor id of 42 yields 42,
    /// and with neither it yields null.
    /// </summary>
    public long? PedidoIdLocal => _pedido.IdLocal > 0 ? _pedido.IdLocal : _pedidoIdLocal;
    public bool PedidoFinalizado { get; private set; }

    /// <summary>
    /// Extends the family summary grid with a currency value column and a delete button column that
    /// starts hidden. It also hooks the delete click and the tooltip that explains how far a delete
    /// reaches.
    /// </summary>
    private void ConfigurarResumoComValores()
    {
        colResumoFamilia.DataPropertyName = "Familia";
        colResumoFamilia.MinimumWidth = 70;
        colResumoModelos.Width = 42;
        colResumoQuantidade.Width = 46;
        dgvResumo.RowTemplate.Height = 30;
        // Format C2 shows the value as currency with two decimals in the current culture.
        dgvResumo.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn
        {
            Name = "colResumoValor",
            DataPropertyName = "Valor",
            HeaderText = "Valor c/IPI",
            Width = 94,
            DefaultCellStyle = new System.Windows.Forms.DataGridViewCellStyle
            {
                Format = "C2",
                Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleRight,
                Font = new System.Drawing.Font("Segoe UI", 8.5f)
            }
        });
        dgvResumo.Columns.Add(new System.Windows.Forms.DataGridViewButtonColumn
        {
            Name = "colResumoExcluir",
            HeaderText = "",
            Text = "Excluir",
            Width = 60,
            Visible = false,
            UseColumnTextForButtonValue = true
        });
        dgvResumo.CellContentClick += DgvResumo_CellContentClick;
        dgvResumo.CellToolTipTextNeeded += (_, e) =>
        {
            // Only data rows bound to a ResumoFamiliaGrid in the delete column get a tooltip. An
            // Outlet family deletes just itself; any other deletes that family across all brands
            // except Outlet.
            if (e.RowIndex >= 0 && e.ColumnIndex == dgvResumo.Columns["colResumoExcluir"]!.Index &&
                dgvResumo.Rows[e.RowIndex].DataBoundItem is ResumoFamiliaGrid familia)
                e.ToolTipText = familia.Outlet
                    ? "Excluir " + familia.Familia
                    : "Excluir " + familia.Familia + " de todas as marcas (exceto Outlet)";
        };
    }
    /// <summary>
    /// Builds the header's action row and the Oportunidades and Pedido Auxiliar buttons, in one
    /// copy for the full header and one for the reduced header.
    /// </summary>
    private void ConfigurarOportunidades()
    {
        ConfigurarBotaoReduzido(_btnOportunidades, "OPORTUNIDADES", System.Drawing.Color.FromArgb(37, 39, 42), System.Drawing.Color.White, 140);
        ConfigurarBotaoReduzido(_btnOportunidadesReduzido, "OPORTUNIDADES", System.Drawing.Color.FromArgb(37, 39, 42), System.Drawing.Color.White, 140);
        ConfigurarBotaoReduzido(_btnAuxiliar, "PEDIDO AUXILIAR", System.Drawing.Color.FromArgb(37, 39, 42), System.Drawing.Color.White, 140);
        ConfigurarBotaoReduzido(_btnAuxiliarReduzido, "PEDIDO AUXILIAR", System.Drawing.Color.FromArgb(37, 39, 42), System.Drawing.Color.White, 140);
        var linha = new System.Windows.Forms.FlowLayoutPanel
        {
            Left = 8,
            Top = btnFinalizar.Top + 38,
            Width = pnlCard.ClientSize.Width - 16,
            Height = 38,
            Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right,
            FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft,
            WrapContents = false
        };
        // With RightToLeft flow the first button added sits at the right edge, so Fechar ends up
        // rightmost and the report button leftmost.
        foreach (var botao in new[] { btnFechar, btnFinalizar, _btnAuxiliar, _btnOportunidades, btnSalvarCabecalho, _btnRelatorio })
        {
            // Clears the designer anchors so the flow panel alone decides each button's position.
            botao.Anchor = System.Windows.Forms.AnchorStyles.None;
            botao.Margin = new System.Windows.Forms.Padding(3, 0, 3, 0);
            linha.Controls.Add(botao);
        }
        pnlCard.Controls.Add(linha);
        // The header grows by 40 pixels for the new row, and the items panel moves down and
        // shrinks by the same amount, so its bottom edge stays put.
        tlpSuperior.Height += 40;
        pnlItens.Top += 40;
        pnlItens.Height -= 40;
        // Recorded after the 40-pixel growth, so restoring the expanded header brings back the
        // height that includes the button row.
        _alturaCabecalhoExpandido = tlpSuperior.Height;
        _pnlCabecalhoReduzido.Controls.Add(_btnOportunidadesReduzido);
        _pnlCabecalhoReduzido.Controls.Add(_btnAuxiliarReduzido);
        // Both copies of each button share one handler, so the full and reduced headers behave the
        // same.
        _btnOportunidades.Click += (_, _) => AbrirOportunidades();
        _btnOportunidadesReduzido.Click += (_, _) => AbrirOportunidades();
        _btnAuxiliar.Click += async (_, _) => await AbrirAuxiliarAsync();
        _btnAuxiliarReduzido.Click += async (_, _) => await AbrirAuxiliarAsync();
    }

    /// <summary>
    /// Opens the auxiliary order linked to this order, creating it only while the order is a draft.
    /// Nothing happens if the access context hides these features or a repository is missing. It
    /// refuses when the header is unsaved or changed.
    /// </summary>
    private async Task AbrirAuxiliarAsync()
    {
        if (_contextoAcesso?.OcultarOportunidadesEAuxiliares == true)
            return;

        if (_contextoAcesso == null || _clienteRepository == null || _dadosRepository == null) return;
        if (_pedido.IdLocal <= 0 || _cabecalhoAlterado)
        {
            MessageBox.Show(this, "Salve o cabeçalho antes de abrir o pedido auxiliar.");
            return;
        }
        try
        {
            var sessao = _contextoAcesso.EmOperacao;
            // The link is matched on PedidoUid, so without it no auxiliary order can be found or
            // created.
            if (_pedido.PedidoUid == null)
                throw new InvalidOperationException("Pedido sem identificação de vínculo. Salve o cabeçalho.");
            var repo = new OFF.Repositories.PedidoPaLocalRepository(new OFF.Data.SqliteConnectionFactory(null));
            var todos = await repo.ListarAsync(sessao);
            // SingleOrDefault throws when more than one auxiliary order points at this order; the
            // catch below shows that message.
            var pa = todos.SingleOrDefault(p => p.PedidoNormalUid == _pedido.PedidoUid);
            if (pa == null)
            {
                if (_pedido.Status != StatusPedido.Rascunho)
                    throw new InvalidOperationException("Crie o auxiliar vinculado enquanto o pedido normal estiver em rascunho.");
                pa = new OFF.Models.PedidoPa { Usuario = sessao.Usuario };
            }
            // When the auxiliary order's Status is "N", its header is overwritten with this
            // order's negotiation and customer. A positive Revisao first warns that prices stay
            // without discount and IPI.
            if (pa.Status == "N")
            {
                var cliente = await _clienteRepository.ObterPorIdAsync(_pedido.ClienteIdLocal)
                    ?? throw new InvalidOperationException("Cliente não encontrado.");
                if (pa.Revisao > 0)
                    MessageBox.Show(this, "O cabeçalho do auxiliar será atualizado com a negociação do pedido normal. Os preços continuam sem desconto e sem IPI.");
                OFF.Services.PedidoPaVinculoService.CopiarNegociacao(_pedido, cliente, pa);
            }
            var dados = await _dadosRepository.CarregarAsync();
            using var tela = new PedidoPaForm(pa, sessao, _clienteRepository, repo, dados);
            // The dialog is modal, and the using disposes it once ShowDialog returns.
            tela.ShowDialog(this);
        }
        catch (Exception ex)
        {
            // Every failure, including a missing customer or a non-draft order with no auxiliary,
            // ends here as a message instead of propagating.
            MessageBox.Show(this, ex.Message, "Pedido auxiliar");
        }
    }

    /// <summary>
    /// Returns true to let closing or finalizing go ahead, and false when the user chose to open
    /// the opportunities instead. It also returns true when nothing applies: hidden features, not a
    /// draft, no PedidoUid, no service, or no item with quantity.
    /// </summary>
    private async Task<bool> ConferirOportunidadesAsync(bool finalizando = false)
    {
        if (_contextoAcesso?.OcultarOportunidadesEAuxiliares == true)
            return true;

        if (_pedido.Status != StatusPedido.Rascunho || !_pedido.PedidoUid.HasValue ||
            _pedidoItemMontagemService == null || !_itens.Any(i => i.QuantidadeTotal > 0))
            return true;
        var pasta = Path.Combine(OFF.Configuration.CaminhosApp.PastaDados, "Oportunidades");
        // One marker file per order, named by the uid in N format (32 hex digits without hyphens).
        // It is read and written only when finalizing, so closing asks every time while finalizing
        // asks at most once per order.
        var marcador = Path.Combine(pasta, _pedido.PedidoUid.Value.ToString("N") + ".finalizacao-lembrada");
        if (finalizando && File.Exists(marcador))
            return true;
        var catalogo = new CatalogoOportunidadesService(pasta);
        bool disponivel = false;
        // Probes availability: for each category the catalog offers, it tries each distinct area
        // key across its pages until one opportunity item can be built. The item it returns is not
        // used here.
        foreach (var categoria in Enum.GetValues<CategoriaOportunidade>())
        {
            if (!catalogo.Disponivel(categoria)) continue;
            var areas = catalogo.LerPaginas(categoria).SelectMany(CatalogoOportunidadesService.ObterAreas)
                .Select(a => a.Chave).Distinct();
            foreach (var area in areas)
            {
                try
                {
                    await _pedidoItemMontagemService.MontarOportunidadeAsync(_pedido.IdLocal, area, categoria);
                    disponivel = true;
                    break;
                }
                catch (InvalidOperationException ex) when (ex.Message == "Estoque indisponível para este produto.") { }
            }
            if (disponivel) break;
        }
        // If no area in any category has stock, there is nothing to offer and no question is
        // asked.
        if (!disponivel) return true;
        var resultado = MessageBox.Show(
            this,
            "Antes de encerrar, já apresentou as oportunidades ao cliente?\n\nDeseja ver as oportunidades agora?",
            "Oportunidades",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        if (finalizando)
        {
            // The marker is created after the question whatever the answer. Only its existence is
            // checked, so an empty file is enough and the using closes it at once.
            Directory.CreateDirectory(pasta);
            using var _ = new FileStream(marcador, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
        }
        // Yes opens the opportunities dialog modally and returns false, so the caller keeps the
        // form open.
        if (resultado == DialogResult.Yes)
        {
            AbrirOportunidades();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Opens the opportunities catalog under the same guards as the auxiliary order, plus a
    /// draft-only check. The callback runs for each chosen key and category. It builds the item,
    /// merges it with an existing one of the same Item and Colecao, lets the user edit the grid,
    /// then saves and reloads.
    /// </summary>
    private void AbrirOportunidades()
    {
        if (_contextoAcesso?.OcultarOportunidadesEAuxiliares == true)
            return;

        if (_contextoAcesso == null || _pedidoItemMontagemService == null || _pedidoItemRepository == null) return;
        if (_pedido.IdLocal <= 0 || _cabecalhoAlterado)
        {
            MessageBox.Show(this, "Salve o cabeçalho antes de abrir as oportunidades.");
            return;
        }
        if (_pedido.Status != StatusPedido.Rascunho)
        {
            MessageBox.Show(this, "Somente pedidos em rascunho permitem incluir oportunidades.");
            return;
        }

        using var tela = new OportunidadesForm(
            new CatalogoOportunidadesService(Path.Combine(OFF.Configuration.CaminhosApp.PastaDados, "Oportunidades")),
            _contextoAcesso.Autenticado.PerfilAdministrador,
            async (chave, categoria) =>
            {
                var item = await _pedidoItemMontagemService.MontarOportunidadeAsync(_pedido.IdLocal, chave, categoria);
                // A match reuses the existing item's IdLocal, and each variation with the same
                // Produto takes its id, quantity, Promocao and Outlet. For example, existing P1
                // with quantity 3 plus built P1 and P2 opens the grid with P1 at 3 and P2 as
                // built.
                var existente = _itens.FirstOrDefault(i => i.Item == item.Item && i.Colecao == item.Colecao);
                if (existente != null)
                {
                    item.IdLocal = existente.IdLocal;
                    foreach (var novo in item.Variacoes)
                    {
                        var atual = existente.Variacoes.FirstOrDefault(a => a.Produto == novo.Produto);
                        // Set on every variation, matched or not, so new variations join the
                        // existing item.
                        novo.PedidoItemIdLocal = existente.IdLocal;
                        if (atual != null)
                        {
                            novo.IdLocal = atual.IdLocal;
                            novo.Quantidade = atual.Quantidade;
                            novo.Promocao = atual.Promocao;
                            novo.Outlet = atual.Outlet;
                        }
                    }
                }
                var resultado = EditarQuantidades(item, out var referenciaEditada);
                if (resultado == ResultadoGradeItem.Cancelar) return;
                // Excluir deletes the existing item; for an item not yet in the order there is
                // nothing to delete, and nothing is saved.
                if (resultado == ResultadoGradeItem.Excluir)
                {
                    if (existente != null)
                        await ExcluirItemAsync(existente);
                    return;
                }
                // A new item is added whole; an existing one saves only its variation quantities
                // under the order's id.
                if (existente == null)
                    await _pedidoItemRepository.AdicionarAsync(item, _contextoAcesso.EmOperacao.Usuario);
                else
                    await _pedidoItemRepository.SalvarQuantidadesAsync(_pedido.IdLocal, item.Variacoes, _contextoAcesso.EmOperacao.Usuario);
                // Reloads the order and items, passing the item's IdLocal and the reference the
                // grid reported as edited.
                await RecarregarPedidoEItensAsync(item.IdLocal, referenciaEditada);
            },
            _contextoAcesso.Autenticado);
        tela.ShowDialog(this);
    }
    /// <summary>
    /// Handles the delete button in the summary grid, ignoring header-row clicks, other columns and
    /// rows not bound to a family. The label passed on matches the tooltip: Outlet families alone,
    /// others across all brands except Outlet.
    /// </summary>
    private async void DgvResumo_CellContentClick(object? sender, System.Windows.Forms.DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex != dgvResumo.Columns["colResumoExcluir"]!.Index ||
            dgvResumo.Rows[e.RowIndex].DataBoundItem is not ResumoFamiliaGrid familia) return;
        await ExcluirGrupoResumoAsync(new PedidoGrupoExclusao(null, familia.CodigoFamilia,
            familia.Outlet ? familia.Familia : familia.Familia + " — todas as marcas (exceto Outlet)", familia.Outlet));
    }

    private void ConfigurarLayoutClienteResponsivo()
    {
        // Sizes the columns once up front, since no Resize or DpiChanged event has fired yet.
        AjustarLarguraBotoesCliente();
        // Re-measured on resize and DPI change because the font scales and the text width changes
        // with it. Mono's WinForms has no DpiChanged event (its type fails to load), so that
        // subscription sits in a local function that is compiled only when it is called.
        Resize += (_, _) => AjustarLarguraBotoesCliente();
        if (Type.GetType("Mono.Runtime") is null) AssinarDpiChanged();
        void AssinarDpiChanged() => DpiChanged += (_, _) => AjustarLarguraBotoesCliente();
    }

    /// <summary>
    /// Each button column gets the larger of a fixed floor and the text width plus 24 pixels of
    /// padding. For example, a Financeiro text of 150 gives Max(190, 174) = 190, and a Cadastro
    /// text of 160 gives Max(170, 184) = 184.
    /// </summary>
    private void AjustarLarguraBotoesCliente()
    {
        var larguraCadastro = TextRenderer.MeasureText(btnCadastroCliente.Text, btnCadastroCliente.Font).Width + 24;
        var larguraFinanceiro = TextRenderer.MeasureText(btnFinanceiroCliente.Text, btnFinanceiroCliente.Font).Width + 24;
        tlpCliente.ColumnStyles[4].Width = Math.Max(170, larguraCadastro);
        tlpCliente.ColumnStyles[5].Width = Math.Max(190, larguraFinanceiro);
    }
}
