/*
 * Part of the order form that builds extra controls at runtime, wires events and loads data when
 * the form is shown. It adds a buyer row under the customer table, a report button, and a
 * collapsed one-line header panel. When the header collapses, every other child of pnlCard is
 * hidden and the items panel is moved and resized to make up the difference. Expanding the header
 * reverses this. When the form is shown, auxiliary data is loaded before an existing order is
 * loaded or a new one is prepared. The collapse and expand methods share the _cabecalhoReduzido
 * flag and the height saved in _alturaCabecalhoExpandido.
 */
using OFF.Models;
using OFF.Repositories;
using OFF.Services;
using ClienteResumo = OFF.Models.ClienteResumo;
using DadosAuxiliares = OFF.Models.DadosAuxiliares;

namespace OFF.Forms;

public partial class PedidoForm : BaseForm
{
    /// <summary>
    /// Makes room for a buyer row by growing tlpSuperior by one row height and moving everything
    /// below it down by the same amount. For example, row heights [30, 28] with a 25 px customer
    /// box give a 28 px row and a gap of Max(3, 2) = 3.
    /// </summary>
    private void ConfigurarCampoComprador()
    {
        int[] linhasSuperiores = tlpCliente.GetRowHeights();
        // With only one row in the customer table, the text box height alone sets the new row's
        // height.
        int alturaLinhaSuperior = linhasSuperiores.Length > 1
            ? Math.Max(linhasSuperiores[1], txtCliente.Height)
            : txtCliente.Height;
        // Gap between the customer table and the buyer box: a tenth of the row height, but never
        // under 3 px. A 40 px row gives 4.
        int deslocamento = Math.Max(3, alturaLinhaSuperior / 10);

        tlpSuperior.Height += alturaLinhaSuperior;
        // The items panel moves down and shrinks by the same amount, so its bottom edge stays
        // where it was.
        pnlItens.Top += alturaLinhaSuperior;
        pnlItens.Height -= alturaLinhaSuperior;

        // These controls are placed by absolute Top inside the card. Each one must be shifted by
        // hand, and any control left out of this list would overlap the new row.
        foreach (Control controle in new Control[]
        {
            linha1, lblSecaoNegociacao, tlpNegociacao, pnlAviso, lblSecaoObservacao,
            tlpObservacao, chkPedidoEspecial, chkBrinde, chkInclusao, btnFechar,
            btnSalvarCabecalho, btnFinalizar
        })
        {
            controle.Top += alturaLinhaSuperior;
        }

        _lblComprador.AutoSize = true;
        _lblComprador.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        _lblComprador.ForeColor = Color.FromArgb(75, 85, 99);
        _lblComprador.Text = "Comprador";

        // Box offset is the label's preferred width plus at least 12 px. A label width of 80 with
        // a gap of 3 gives 92; with a gap of 5 it gives 80 + 20 = 100.
        int offsetRotulo = _lblComprador.PreferredWidth + Math.Max(12, deslocamento * 4);
        _txtComprador.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        _txtComprador.BorderStyle = BorderStyle.FixedSingle;
        _txtComprador.CharacterCasing = CharacterCasing.Upper;
        _txtComprador.Font = new Font("Segoe UI", 10F);
        _txtComprador.Location = new Point(
            tlpCliente.Left + offsetRotulo,
            tlpCliente.Bottom + deslocamento);
        // Typing is capped at the same limit constant that CompradorPedidoValidacao exposes.
        _txtComprador.MaxLength = CompradorPedidoValidacao.Limite;
        // Stretches to the customer table's right edge but never narrower than 100 px.
        _txtComprador.Width = Math.Max(100, tlpCliente.Right - _txtComprador.Left);
        // Centres the label vertically against the box. Max(0, …) stops a label taller than the
        // box from rising above the box's top.
        _lblComprador.Location = new Point(
            tlpCliente.Left,
            _txtComprador.Top + Math.Max(0, (_txtComprador.Height - _lblComprador.PreferredHeight) / 2));

        pnlCard.Controls.Add(_lblComprador);
        pnlCard.Controls.Add(_txtComprador);
        _lblComprador.BringToFront();
        _txtComprador.BringToFront();
    }

    /// <summary>
    /// Puts the report button to the left of the close button, on the same row. Its width keeps a
    /// 130:32 ratio to the close button's height, with a minimum of 120. At a height of 48, the
    /// width is 195 and the gap is 12. The button is created disabled.
    /// </summary>
    private void ConfigurarBotaoRelatorio()
    {
        int folga = Math.Max(8, btnFechar.Height / 4);
        int largura = Math.Max(120, (int)Math.Round(btnFechar.Height * 130.0 / 32.0));
        _btnRelatorio.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _btnRelatorio.BackColor = Color.FromArgb(196, 160, 100);
        _btnRelatorio.Enabled = false;
        _btnRelatorio.FlatStyle = FlatStyle.Flat;
        _btnRelatorio.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
        _btnRelatorio.ForeColor = Color.FromArgb(32, 33, 36);
        _btnRelatorio.Location = new Point(
            Math.Max(24, btnFechar.Left - folga - largura),
            btnFechar.Top);
        _btnRelatorio.Size = new Size(largura, btnFechar.Height);
        _btnRelatorio.Text = "RELATÓRIO / PDF";
        _btnRelatorio.UseVisualStyleBackColor = false;
        pnlCard.Controls.Add(_btnRelatorio);
        _btnRelatorio.BringToFront();
    }

    private void ConfigurarCabecalhoReduzido()
    {
        // Records tlpSuperior's current height, which ExpandirCabecalho restores later. Any height
        // change made before this call, such as the buyer row, becomes part of the expanded size.
        _alturaCabecalhoExpandido = tlpSuperior.Height;
        _pnlCabecalhoReduzido.BackColor = Color.White;
        _pnlCabecalhoReduzido.Dock = DockStyle.Fill;
        _pnlCabecalhoReduzido.Visible = false;
        _lblCabecalhoReduzido.AutoEllipsis = true;
        _lblCabecalhoReduzido.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left
            | AnchorStyles.Right;
        _lblCabecalhoReduzido.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        _lblCabecalhoReduzido.ForeColor = Color.FromArgb(55, 65, 81);
        _lblCabecalhoReduzido.Padding = new Padding(20, 0, 8, 0);
        _lblCabecalhoReduzido.TextAlign = ContentAlignment.MiddleLeft;

        ConfigurarBotaoReduzido(_btnAlterarCabecalho, "\u25BC",
            Color.FromArgb(86, 88, 92), Color.White, 44);
        _btnAlterarCabecalho.AccessibleName = "Mostrar cabeçalho";

        ConfigurarBotaoReduzido(_btnFinalizarReduzido, "FINALIZAR PEDIDO",
            Color.FromArgb(196, 160, 100), Color.FromArgb(32, 33, 36), 150);

        ConfigurarBotaoReduzido(_btnFecharReduzido, "FECHAR",
            Color.FromArgb(37, 39, 42), Color.White, 90);

        // The collapsed finalize button runs the same handler as the full-size one.
        _btnAlterarCabecalho.Click += (_, _) => ExpandirCabecalho();
        _btnFinalizarReduzido.Click += BtnFinalizar_Click;
        _btnFecharReduzido.Click += (_, _) => Close();
        // Repositions the buttons on every resize, because each is placed relative to the panel's
        // current width.
        _pnlCabecalhoReduzido.Resize += (_, _) => PosicionarBotoesReduzidos();

        _pnlCabecalhoReduzido.Controls.Add(_lblCabecalhoReduzido);
        _pnlCabecalhoReduzido.Controls.Add(_btnAlterarCabecalho);
        _pnlCabecalhoReduzido.Controls.Add(_btnFinalizarReduzido);
        _pnlCabecalhoReduzido.Controls.Add(_btnFecharReduzido);
        pnlCard.Controls.Add(_pnlCabecalhoReduzido);
        _pnlCabecalhoReduzido.BringToFront();
    }

    /// <summary>
    /// Shared styling for the collapsed-header buttons. The fixed 34 px height is the value
    /// PosicionarBotoesReduzidos uses to centre them.
    /// </summary>
    private static void ConfigurarBotaoReduzido(
        Button botao,
        string texto,
        Color fundo,
        Color frente,
        int largura)
    {
        botao.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        botao.BackColor = fundo;
        botao.FlatStyle = FlatStyle.Flat;
        botao.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
        botao.ForeColor = frente;
        botao.Size = new Size(largura, 34);
        botao.Text = texto;
        botao.UseVisualStyleBackColor = false;
    }

    private void PosicionarBotoesReduzidos()
    {
        // Vertical position that centres a 34 px button, but never above 10. A 62 px panel gives
        // (62 − 34) / 2 = 14.
        int centro = Math.Max(10, (_pnlCabecalhoReduzido.Height - 34) / 2);
        // Buttons are placed right to left, starting 14 px from the right edge with 8 px gaps.
        // Each one is positioned from the one placed before it, so the order of these assignments
        // matters.
        _btnFecharReduzido.Location = new Point(
            _pnlCabecalhoReduzido.ClientSize.Width - 14 - _btnFecharReduzido.Width,
            centro);
        _btnFinalizarReduzido.Location = new Point(
            _btnFecharReduzido.Left - 8 - _btnFinalizarReduzido.Width,
            centro);
        _btnAlterarCabecalho.Location = new Point(
            _btnFinalizarReduzido.Left - 8 - _btnAlterarCabecalho.Width,
            centro);
        _btnAuxiliarReduzido.Location = new Point(
            _btnAlterarCabecalho.Left - 8 - _btnAuxiliarReduzido.Width,
            centro);
        _btnOportunidadesReduzido.Location = new Point(
            _btnAuxiliarReduzido.Left - 8 - _btnOportunidadesReduzido.Width,
            centro);
        _lblCabecalhoReduzido.Location = Point.Empty;
        // The label runs from the left edge to 8 px before the leftmost visible button, and is at
        // least 100 px wide. On a 1000 px panel, Fechar starts at 896, Finalizar at 738 and
        // Alterar at 686, so with the extra buttons hidden the label is 678 px wide.
        _lblCabecalhoReduzido.Size = new Size(
            Math.Max(
                100,
                (_contextoAcesso?.OcultarOportunidadesEAuxiliares == true
                    ? _btnAlterarCabecalho.Left
                    : _btnOportunidadesReduzido.Left) - 8),
            _pnlCabecalhoReduzido.ClientSize.Height);
        // Raised above the full-height label so the label can't cover them.
        _btnAlterarCabecalho.BringToFront();
        _btnFinalizarReduzido.BringToFront();
        _btnFecharReduzido.BringToFront();
    }

    /// <summary>
    /// Collapses the header to one summary line. It does nothing for an order not yet saved
    /// (IdLocal ≤ 0) or when the header is already collapsed.
    /// </summary>
    private void ReduzirCabecalho()
    {
        if (_pedido.IdLocal <= 0 || _cabecalhoReduzido)
        {
            return;
        }

        _lblCabecalhoReduzido.Text =
            $"CLIENTE: {txtCliente.Text}   |   CONDIÇÃO: {cboCondicaoPagamento.Text}   |   " +
            $"FORMA: {cboFormaPagamento.Text}   |   DESC.: {cboDesconto.Text}";
        // The same loop shows the collapsed panel, since that panel is itself a child of pnlCard.
        foreach (Control controle in pnlCard.Controls)
        {
            controle.Visible = ReferenceEquals(controle, _pnlCabecalhoReduzido);
        }
        pnlResumo.Visible = false;
        // Gives the first column the full width while pnlResumo is hidden.
        tlpSuperior.ColumnStyles[0].Width = 100F;
        tlpSuperior.ColumnStyles[1].Width = 0F;
        pnlCard.Margin = new Padding(0);
        // The collapsed header is a fixed 62 px high, and the items panel takes up the freed
        // height.
        AjustarAlturaCabecalho(62);
        _cabecalhoReduzido = true;
        PosicionarBotoesReduzidos();
        txtItem.Focus();
    }

    /// <summary>
    /// Undoes ReduzirCabecalho and moves focus back to the first header field.
    /// </summary>
    private void ExpandirCabecalho()
    {
        if (!_cabecalhoReduzido)
        {
            return;
        }

        // Makes every other child of pnlCard visible, whatever its visibility was before the
        // collapse.
        foreach (Control controle in pnlCard.Controls)
        {
            controle.Visible = !ReferenceEquals(controle, _pnlCabecalhoReduzido);
        }
        _pnlCabecalhoReduzido.Visible = false;
        pnlResumo.Visible = true;
        // Restores the 78/22 split between the card and the summary column.
        tlpSuperior.ColumnStyles[0].Width = 78F;
        tlpSuperior.ColumnStyles[1].Width = 22F;
        pnlCard.Margin = new Padding(0, 0, 12, 0);
        AjustarAlturaCabecalho(_alturaCabecalhoExpandido);
        _cabecalhoReduzido = false;
        cboTipoVenda.Focus();
    }

    /// <summary>
    /// Changes the header height while the items panel keeps its bottom edge: it moves up and grows
    /// by the difference. Going from 180 to 62 gives a delta of 118.
    /// </summary>
    private void AjustarAlturaCabecalho(int novaAltura)
    {
        int delta = tlpSuperior.Height - novaAltura;
        if (delta == 0)
        {
            return;
        }

        tlpSuperior.Height = novaAltura;
        pnlItens.Top -= delta;
        pnlItens.Height += delta;
    }

    public PedidoForm(
        ContextoAcesso contextoAcesso,
        ClienteLocalRepository clienteRepository,
        DadosAuxiliaresLocalRepository dadosRepository,
        ParcelaReceberLocalRepository parcelaRepository,
        PedidoLocalRepository pedidoRepository,
        PedidoItemLocalRepository pedidoItemRepository,
        PedidoItemMontagemService pedidoItemMontagemService,
        PedidoLinhaComercialService pedidoLinhaService,
        PedidoCalculoService pedidoCalculoService,
        FinanceiroClienteService financeiroClienteService,
        PedidoFinalizacaoService pedidoFinalizacaoService,
        Func<bool> baseDesatualizada,
        Func<DateTime?> obterUltimaAtualizacao,
        long? pedidoIdLocal = null,
        bool gerarRelatorioAoAbrir = false) : this()
    {
        // The extra buttons are hidden before the permission check. A profile without order access
        // then stops construction with an exception, which the caller has to handle.
        _contextoAcesso = contextoAcesso;
        foreach (Button botao in new[]
        {
            _btnOportunidades, _btnOportunidadesReduzido,
            _btnAuxiliar, _btnAuxiliarReduzido
        })
        {
            botao.Visible = !contextoAcesso.OcultarOportunidadesEAuxiliares;
        }
        if (!contextoAcesso.Autenticado.PodeGerenciarPedidos)
        {
            throw new UnauthorizedAccessException(
                "Seu perfil não permite acessar pedidos.");
        }

        _clienteRepository = clienteRepository;
        _dadosRepository = dadosRepository;
        _parcelaRepository = parcelaRepository;
        _pedidoRepository = pedidoRepository;
        _pedidoItemRepository = pedidoItemRepository;
        _pedidoItemMontagemService = pedidoItemMontagemService;
        _pedidoLinhaService = pedidoLinhaService;
        _pedidoCalculoService = pedidoCalculoService;
        _financeiroClienteService = financeiroClienteService;
        _pedidoFinalizacaoService = pedidoFinalizacaoService;
        _baseDesatualizada = baseDesatualizada;
        _obterUltimaAtualizacao = obterUltimaAtualizacao;
        _pedidoIdLocal = pedidoIdLocal;
        _gerarRelatorioAoAbrir = gerarRelatorioAoAbrir;
    }

    /// <summary>
    /// Fills the fixed combo lists. cboTabela is owner-drawn through the CboTabela_DrawItem handler
    /// wired in ConfigurarEventos, and it uses the code both as display text and as value.
    /// </summary>
    private void ConfigurarOpcoesFixas()
    {
        cboTabela.DrawMode = DrawMode.OwnerDrawFixed;
        cboTabela.DropDownWidth = 150;
        cboTabela.ItemHeight = 24;
        cboTabela.DisplayMember = nameof(TabelaPedidoOpcao.Codigo);
        cboTabela.ValueMember = nameof(TabelaPedidoOpcao.Codigo);
        cboTabela.DataSource = new List<TabelaPedidoOpcao>
        {
            new("01", 0), new("02", 5), new("03", 10),
            new("04", 15), new("05", 20)
        };

        cboFormaPagamento.DisplayMember = nameof(OpcaoPedido.Descricao);
        cboFormaPagamento.ValueMember = nameof(OpcaoPedido.Codigo);
        // Stores the payment code and shows its description. PrepararNovoPedido selects by this
        // code ("BOLETO").
        cboFormaPagamento.DataSource = new List<OpcaoPedido>
        {
            new("BOLETO", "BOLETO"), new("CARTAO", "CARTÃO"),
            new("PIX_TED_DEPOSITO", "PIX / TED / DEPÓSITO"),
            new("CARTEIRA", "CARTEIRA"), new("CHEQUE", "CHEQUE")
        };

        cboDesconto.DisplayMember = nameof(DescontoPedidoOpcao.Exibicao);
        cboDesconto.ValueMember = nameof(DescontoPedidoOpcao.Percentual);
        // The selected value is the Percentual field. PrepararNovoPedido selects 0 as an int, so
        // the value's type has to match.
        cboDesconto.DataSource = new List<DescontoPedidoOpcao>
        {
            new(0), new(5), new(10)
        };
    }

    /// <summary>
    /// Wires the handlers. Each header field change calls MarcarAlterado.
    /// </summary>
    private void ConfigurarEventos()
    {
        Shown += PedidoForm_Shown;
        btnSelecionarCliente.Click += BtnSelecionarCliente_Click;
        btnCadastroCliente.Click += BtnCadastroCliente_Click;
        btnFinanceiroCliente.Click += BtnFinanceiroCliente_Click;
        btnAmpliarObservacao.Click += BtnAmpliarObservacao_Click;
        btnDetalharResumo.Click += BtnDetalharResumo_Click;
        _btnRelatorio.Click += BtnRelatorio_Click;
        btnSalvarCabecalho.Click += BtnSalvarCabecalho_Click;
        btnFinalizar.Click += BtnFinalizar_Click;
        btnFechar.Click += (_, _) => Close();

        // A change of sale type refreshes the discount options first, and only then marks the
        // header as changed.
        cboTipoVenda.SelectedIndexChanged += (_, _) =>
        {
            AtualizarDescontos();
            MarcarAlterado();
        };
        cboTipoVenda.SelectionChangeCommitted += CboTipoVenda_SelectionChangeCommitted;
        cboTabela.SelectedIndexChanged += (_, _) => MarcarAlterado();
        cboFormaPagamento.SelectedIndexChanged += (_, _) => MarcarAlterado();
        cboCondicaoPagamento.SelectedIndexChanged += (_, _) => MarcarAlterado();
        cboDesconto.SelectedIndexChanged += (_, _) => MarcarAlterado();
        txtObservacao.TextChanged += (_, _) => MarcarAlterado();
        _txtComprador.TextChanged += (_, _) => MarcarAlterado();
        chkPedidoEspecial.CheckedChanged += (_, _) => MarcarAlterado();
        chkBrinde.CheckedChanged += (_, _) => MarcarAlterado();
        chkInclusao.CheckedChanged += (_, _) => MarcarAlterado();
        cboTabela.DrawItem += CboTabela_DrawItem;

        btnIncluirItem.Click += BtnIncluirItem_Click;
        btnExcluirItem.Click += BtnExcluirItem_Click;
        txtItem.KeyDown += TxtItem_KeyDown;
        dgvItens.CellDoubleClick += DgvItens_CellDoubleClick;
        dgvItens.KeyDown += DgvItens_KeyDown;
        dgvItens.SelectionChanged += (_, _) => AtualizarItemSelecionado();
        _timerFinanceiro.Tick += (_, _) => AlternarDestaqueFinanceiro();
        // The timer is disposed when the form closes, so it can't tick against a closed form.
        FormClosed += (_, _) => _timerFinanceiro.Dispose();
        ConfigurarGridItens();

        // Both buttons start disabled. AtualizarBotaoCabecalho sets their state once loading ends.
        btnFinalizar.Enabled = false;
        btnSalvarCabecalho.Enabled = false;
    }

    /// <summary>
    /// Binds grid columns to PedidoLinhaGrid properties by name.
    /// </summary>
    private void ConfigurarGridItens()
    {
        colItem.DataPropertyName = nameof(PedidoLinhaGrid.NumeroItem);
        colReferencia.DataPropertyName = nameof(PedidoLinhaGrid.Referencia);
        colColecao.DataPropertyName = nameof(PedidoLinhaGrid.Colecao);
        colAu.DataPropertyName = nameof(PedidoLinhaGrid.Au);
        colAg.DataPropertyName = nameof(PedidoLinhaGrid.Ag);
        colGr.DataPropertyName = nameof(PedidoLinhaGrid.Gr);
        colOv.DataPropertyName = nameof(PedidoLinhaGrid.Ov);
        colMe.DataPropertyName = nameof(PedidoLinhaGrid.Me);
        colRo.DataPropertyName = nameof(PedidoLinhaGrid.Ro);
        colRd.DataPropertyName = nameof(PedidoLinhaGrid.Rd);
        foreach (DataGridViewTextBoxColumn coluna in
            new[] { colAu, colAg, colGr, colOv, colMe, colRo, colRd })
        {
            // A plating column is shown only when its header text is in BanhosPedido.Visiveis, so
            // header texts must match those entries exactly.
            coluna.Visible = BanhosPedido.Visiveis.Contains(coluna.HeaderText);
        }
        colQuantidade.DataPropertyName = nameof(PedidoLinhaGrid.Quantidade);
        colPrecoUnitario.DataPropertyName = nameof(PedidoLinhaGrid.PrecoUnitario);
        colTotal.DataPropertyName = nameof(PedidoLinhaGrid.Total);
        colDescontoItem.DataPropertyName = nameof(PedidoLinhaGrid.Desconto);
        colTotalIpi.DataPropertyName = nameof(PedidoLinhaGrid.TotalComIpi);
        colMarca.DataPropertyName = nameof(PedidoLinhaGrid.Marca);

        foreach (DataGridViewTextBoxColumn coluna in new[]
        {
            colPrecoUnitario, colTotal, colDescontoItem, colTotalIpi
        })
        {
            // Currency format "C2" follows the current culture.
            coluna.DefaultCellStyle.Format = "C2";
        }
    }

    /// <summary>
    /// async void event handler. Its catch keeps load failures from escaping: it shows a message
    /// and closes the form.
    /// </summary>
    private async void PedidoForm_Shown(object? sender, EventArgs e)
    {
        // Without an access context or data repository there is nothing to load, so the form is
        // left as it is.
        if (_contextoAcesso == null || _dadosRepository == null)
        {
            return;
        }

        try
        {
            _carregando = true;
            UseWaitCursor = true;
            DadosAuxiliares dados =
                await _dadosRepository.CarregarAsync();
            ConfigurarOpcoesWeb(dados);

            if (_pedidoIdLocal != null)
            {
                await CarregarPedidoAsync(_pedidoIdLocal.Value, dados);
            }
            else
            {
                // For a new order, the loading flag and wait cursor are cleared before customer
                // selection, because that step is interactive. If it returns false, the form
                // closes.
                PrepararNovoPedido();
                _carregando = false;
                UseWaitCursor = false;
                if (!await SelecionarClienteAsync())
                {
                    Close();
                }
            }

            // Report mode applies only to a saved order: the report is generated and the form
            // closes.
            if (_gerarRelatorioAoAbrir && _pedidoIdLocal != null)
            {
                _carregando = false;
                UseWaitCursor = false;
                await GerarRelatorioAsync();
                Close();
            }
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                "Não foi possível carregar o cabeçalho do pedido.\n\n" + exception.Message,
                "Garriren Conecta",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            Close();
        }
        finally
        {
            _carregando = false;
            UseWaitCursor = false;
            // A saved order that has just been loaded starts with its header marked as unchanged.
            if (_pedidoIdLocal != null)
            {
                _cabecalhoAlterado = false;
            }
            AtualizarBotaoCabecalho();
        }
    }

    /// <summary>
    /// Fills the header with defaults for a new order. It throws if there is no operating session.
    /// </summary>
    private void PrepararNovoPedido()
    {
        SessaoUsuario sessao = _contextoAcesso?.EmOperacao
            ?? throw new InvalidOperationException(
                "O contexto de acesso não está disponível.");
        lblDataValor.Text = DateTime.Now.ToString("dd/MM/yyyy");
        lblRepresentanteValor.Text = $"{sessao.CodRepr} - {sessao.Nome}";
        SelecionarValor(cboTipoVenda, "01");
        SelecionarValor(cboTabela, "01");
        SelecionarValor(cboFormaPagamento, "BOLETO");
        SelecionarValor(cboDesconto, 0);
        chkPedidoEspecial.Checked = false;
        chkBrinde.Checked = false;
        chkInclusao.Checked = false;
        _txtComprador.Clear();
        // Starts with an empty item grid, then refreshes the summary and totals from that empty
        // state.
        AtualizarGridItens([]);
        AtualizarResumo();
        AtualizarTotais();
        AplicarEditabilidade(true);
    }

    private void AtualizarBotaoCabecalho()
    {
        // When the order is editable, saving requires a selected customer. Otherwise the button is
        // relabelled and is enabled only for a saved order.
        btnSalvarCabecalho.Text = _pedido.Editavel
            ? "SALVAR CABEÇALHO"
            : "RECOLHER CABEÇALHO";
        btnSalvarCabecalho.Enabled = _pedido.Editavel
            ? _clienteSelecionado != null
            : _pedido.IdLocal > 0;
    }
}
