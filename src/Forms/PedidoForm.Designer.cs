namespace OFF.Forms;

public partial class PedidoForm
{
    private void InitializeComponent()
    {
        pnlTopo = new Panel();
        lblModulo = new Label();
        lblTitulo = new Label();
        lblPedidoLocalTitulo = new Label();
        lblPedidoLocalValor = new Label();
        lblPedidoWebTitulo = new Label();
        lblPedidoWebValor = new Label();
        lblAsixTitulo = new Label();
        lblAsixValor = new Label();
        lblDataTitulo = new Label();
        lblDataValor = new Label();
        lblRepresentanteTitulo = new Label();
        lblRepresentanteValor = new Label();
        lblSituacao = new Label();

        pnlConteudo = new Panel();
        tlpSuperior = new TableLayoutPanel();
        pnlCard = new Panel();
        lblSecaoCliente = new Label();
        tlpCliente = new TableLayoutPanel();
        lblCliente = new Label();
        lblPessoa = new Label();
        lblCidade = new Label();
        lblUF = new Label();
        pnlSeletorCliente = new Panel();
        txtCliente = new TextBox();
        btnSelecionarCliente = new Button();
        txtPessoa = new TextBox();
        txtCidade = new TextBox();
        txtUF = new TextBox();
        btnCadastroCliente = new Button();
        btnFinanceiroCliente = new Button();
        linha1 = new Panel();
        lblSecaoNegociacao = new Label();
        tlpNegociacao = new TableLayoutPanel();
        lblTipoVenda = new Label();
        lblTabela = new Label();
        lblFormaPagamento = new Label();
        lblCondicaoPagamento = new Label();
        lblDesconto = new Label();
        cboTipoVenda = new ComboBox();
        cboTabela = new ComboBox();
        cboFormaPagamento = new ComboBox();
        cboCondicaoPagamento = new ComboBox();
        cboDesconto = new ComboBox();
        pnlAviso = new Panel();
        lblAviso = new Label();
        lblSecaoObservacao = new Label();
        tlpObservacao = new TableLayoutPanel();
        txtObservacao = new TextBox();
        btnAmpliarObservacao = new Button();
        chkPedidoEspecial = new CheckBox();
        chkBrinde = new CheckBox();
        chkInclusao = new CheckBox();
        btnFinalizar = new Button();
        btnSalvarCabecalho = new Button();
        btnFechar = new Button();
        pnlResumo = new Panel();
        tlpResumo = new TableLayoutPanel();
        lblResumoTitulo = new Label();
        dgvResumo = new DataGridView();
        colResumoFamilia = new DataGridViewTextBoxColumn();
        colResumoModelos = new DataGridViewTextBoxColumn();
        colResumoQuantidade = new DataGridViewTextBoxColumn();
        tlpTotaisResumo = new TableLayoutPanel();
        lblResumoTotal = new Label();
        lblResumoModelosTotal = new Label();
        lblResumoQuantidadeTotal = new Label();
        btnDetalharResumo = new Button();

        pnlItens = new Panel();
        lblSecaoItens = new Label();
        tlpItensCorpo = new TableLayoutPanel();
        tlpItemEntrada = new TableLayoutPanel();
        txtItem = new TextBox();
        btnIncluirItem = new Button();
        btnExcluirItem = new Button();
        lblInstrucaoItem = new Label();
        dgvItens = new DataGridView();
        colItem = new DataGridViewTextBoxColumn();
        colReferencia = new DataGridViewTextBoxColumn();
        colColecao = new DataGridViewTextBoxColumn();
        colAu = new DataGridViewTextBoxColumn();
        colAg = new DataGridViewTextBoxColumn();
        colGr = new DataGridViewTextBoxColumn();
        colOv = new DataGridViewTextBoxColumn();
        colMe = new DataGridViewTextBoxColumn();
        colRo = new DataGridViewTextBoxColumn();
        colRd = new DataGridViewTextBoxColumn();
        colQuantidade = new DataGridViewTextBoxColumn();
        colPrecoUnitario = new DataGridViewTextBoxColumn();
        colTotal = new DataGridViewTextBoxColumn();
        colDescontoItem = new DataGridViewTextBoxColumn();
        colTotalIpi = new DataGridViewTextBoxColumn();
        colMarca = new DataGridViewTextBoxColumn();

        pnlPrecoItem = new Panel();
        lblPrecoItemTitulo = new Label();
        lblPrecoItemReferencia = new Label();
        lblPrecoItemComIpi = new Label();
        lblPrecoItemValor = new Label();

        tlpTotaisPedido = new TableLayoutPanel();
        lblTotalPedidoTitulo = new Label();
        lblTotalPedidoValor = new Label();
        lblDescontoPedidoTitulo = new Label();
        lblDescontoPedidoValor = new Label();
        lblIpiPedidoTitulo = new Label();
        lblIpiPedidoValor = new Label();
        lblTotalComIpiPedidoTitulo = new Label();
        lblTotalComIpiPedidoValor = new Label();

        pnlTopo.SuspendLayout();
        pnlConteudo.SuspendLayout();
        tlpSuperior.SuspendLayout();
        pnlCard.SuspendLayout();
        tlpCliente.SuspendLayout();
        pnlSeletorCliente.SuspendLayout();
        tlpNegociacao.SuspendLayout();
        pnlAviso.SuspendLayout();
        tlpObservacao.SuspendLayout();
        pnlResumo.SuspendLayout();
        tlpResumo.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)dgvResumo).BeginInit();
        tlpTotaisResumo.SuspendLayout();
        pnlItens.SuspendLayout();
        tlpItensCorpo.SuspendLayout();
        tlpItemEntrada.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)dgvItens).BeginInit();
        pnlPrecoItem.SuspendLayout();
        tlpTotaisPedido.SuspendLayout();
        SuspendLayout();

        pnlTopo.BackColor = Color.FromArgb(32, 33, 36);
        pnlTopo.Controls.Add(lblModulo);
        pnlTopo.Controls.Add(lblTitulo);
        pnlTopo.Controls.Add(lblPedidoLocalTitulo);
        pnlTopo.Controls.Add(lblPedidoLocalValor);
        pnlTopo.Controls.Add(lblPedidoWebTitulo);
        pnlTopo.Controls.Add(lblPedidoWebValor);
        pnlTopo.Controls.Add(lblAsixTitulo);
        pnlTopo.Controls.Add(lblAsixValor);
        pnlTopo.Controls.Add(lblDataTitulo);
        pnlTopo.Controls.Add(lblDataValor);
        pnlTopo.Controls.Add(lblRepresentanteTitulo);
        pnlTopo.Controls.Add(lblRepresentanteValor);
        pnlTopo.Controls.Add(lblSituacao);
        pnlTopo.Dock = DockStyle.Top;
        pnlTopo.Height = 68;
        pnlTopo.Size = new Size(1280, 68);

        lblModulo.AutoSize = true;
        lblModulo.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
        lblModulo.ForeColor = Color.FromArgb(196, 160, 100);
        lblModulo.Location = new Point(24, 9);
        lblModulo.Text = "PEDIDO";

        lblTitulo.AutoSize = true;
        lblTitulo.Font = new Font("Segoe UI", 16F, FontStyle.Bold);
        lblTitulo.ForeColor = Color.White;
        lblTitulo.Location = new Point(24, 27);
        lblTitulo.Text = "NOVO PEDIDO";

        lblPedidoLocalTitulo.AutoSize = true;
        lblPedidoLocalTitulo.Font = new Font("Segoe UI", 8F, FontStyle.Regular);
        lblPedidoLocalTitulo.ForeColor = Color.FromArgb(156, 163, 175);
        lblPedidoLocalTitulo.Location = new Point(250, 12);
        lblPedidoLocalTitulo.Text = "PEDIDO LOCAL";

        lblPedidoLocalValor.AutoSize = true;
        lblPedidoLocalValor.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        lblPedidoLocalValor.ForeColor = Color.White;
        lblPedidoLocalValor.Location = new Point(250, 34);
        lblPedidoLocalValor.Text = "NOVO";

        lblPedidoWebTitulo.AutoSize = true;
        lblPedidoWebTitulo.Font = new Font("Segoe UI", 8F, FontStyle.Regular);
        lblPedidoWebTitulo.ForeColor = Color.FromArgb(156, 163, 175);
        lblPedidoWebTitulo.Location = new Point(390, 12);
        lblPedidoWebTitulo.Text = "PEDIDO WEB";

        lblPedidoWebValor.AutoSize = true;
        lblPedidoWebValor.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        lblPedidoWebValor.ForeColor = Color.White;
        lblPedidoWebValor.Location = new Point(390, 34);
        lblPedidoWebValor.Text = "—";

        lblAsixTitulo.AutoSize = true;
        lblAsixTitulo.Font = new Font("Segoe UI", 8F, FontStyle.Regular);
        lblAsixTitulo.ForeColor = Color.FromArgb(156, 163, 175);
        lblAsixTitulo.Location = new Point(510, 12);
        lblAsixTitulo.Text = "NÚMERO ASIX";

        lblAsixValor.AutoSize = true;
        lblAsixValor.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        lblAsixValor.ForeColor = Color.White;
        lblAsixValor.Location = new Point(510, 34);
        lblAsixValor.Text = "—";

        lblDataTitulo.AutoSize = true;
        lblDataTitulo.Font = new Font("Segoe UI", 8F, FontStyle.Regular);
        lblDataTitulo.ForeColor = Color.FromArgb(156, 163, 175);
        lblDataTitulo.Location = new Point(635, 12);
        lblDataTitulo.Text = "DATA";

        lblDataValor.AutoSize = true;
        lblDataValor.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        lblDataValor.ForeColor = Color.White;
        lblDataValor.Location = new Point(635, 34);
        lblDataValor.Text = "21/08/2026";

        lblRepresentanteTitulo.AutoSize = true;
        lblRepresentanteTitulo.Font = new Font("Segoe UI", 8F, FontStyle.Regular);
        lblRepresentanteTitulo.ForeColor = Color.FromArgb(156, 163, 175);
        lblRepresentanteTitulo.Location = new Point(770, 12);
        lblRepresentanteTitulo.Text = "REPRESENTANTE";

        lblRepresentanteValor.AutoSize = true;
        lblRepresentanteValor.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        lblRepresentanteValor.ForeColor = Color.White;
        lblRepresentanteValor.Location = new Point(770, 34);
        lblRepresentanteValor.Text = "039 - MOVIMENTAÇÃO DE ESTOQUE";

        lblSituacao.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        lblSituacao.BackColor = Color.FromArgb(196, 160, 100);
        lblSituacao.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        lblSituacao.ForeColor = Color.FromArgb(32, 33, 36);
        lblSituacao.Location = new Point(1070, 16);
        lblSituacao.Size = new Size(180, 36);
        lblSituacao.Text = "RASCUNHO";
        lblSituacao.TextAlign = ContentAlignment.MiddleCenter;

        pnlConteudo.BackColor = Color.FromArgb(233, 234, 236);
        pnlConteudo.Controls.Add(pnlItens);
        pnlConteudo.Controls.Add(tlpSuperior);
        pnlConteudo.Dock = DockStyle.Fill;
        pnlConteudo.Location = new Point(0, 68);
        pnlConteudo.Padding = new Padding(16);
        pnlConteudo.Size = new Size(1280, 652);

        tlpSuperior.ColumnCount = 2;
        tlpSuperior.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 78F));
        tlpSuperior.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22F));
        tlpSuperior.Controls.Add(pnlCard, 0, 0);
        tlpSuperior.Controls.Add(pnlResumo, 1, 0);
        tlpSuperior.Dock = DockStyle.Top;
        tlpSuperior.Height = 318;
        tlpSuperior.Margin = new Padding(0);
        tlpSuperior.RowCount = 1;
        tlpSuperior.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        pnlCard.BackColor = Color.White;
        pnlCard.Controls.Add(lblSecaoCliente);
        pnlCard.Controls.Add(tlpCliente);
        pnlCard.Controls.Add(linha1);
        pnlCard.Controls.Add(lblSecaoNegociacao);
        pnlCard.Controls.Add(tlpNegociacao);
        pnlCard.Controls.Add(pnlAviso);
        pnlCard.Controls.Add(lblSecaoObservacao);
        pnlCard.Controls.Add(tlpObservacao);
        pnlCard.Controls.Add(chkPedidoEspecial);
        pnlCard.Controls.Add(chkBrinde);
        pnlCard.Controls.Add(chkInclusao);
        pnlCard.Controls.Add(btnFinalizar);
        pnlCard.Controls.Add(btnSalvarCabecalho);
        pnlCard.Controls.Add(btnFechar);
        pnlCard.Dock = DockStyle.Fill;
        pnlCard.Margin = new Padding(0, 0, 12, 0);
        pnlCard.Size = new Size(961, 318);

        lblSecaoCliente.AutoSize = true;
        lblSecaoCliente.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblSecaoCliente.ForeColor = Color.FromArgb(154, 116, 60);
        lblSecaoCliente.Location = new Point(24, 10);
        lblSecaoCliente.Text = "CLIENTE";

        tlpCliente.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        tlpCliente.ColumnCount = 6;
        tlpCliente.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpCliente.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 60F));
        tlpCliente.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180F));
        tlpCliente.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 60F));
        tlpCliente.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170F));
        tlpCliente.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190F));
        tlpCliente.Controls.Add(lblCliente, 0, 0);
        tlpCliente.Controls.Add(lblPessoa, 1, 0);
        tlpCliente.Controls.Add(lblCidade, 2, 0);
        tlpCliente.Controls.Add(lblUF, 3, 0);
        tlpCliente.Controls.Add(pnlSeletorCliente, 0, 1);
        tlpCliente.Controls.Add(txtPessoa, 1, 1);
        tlpCliente.Controls.Add(txtCidade, 2, 1);
        tlpCliente.Controls.Add(txtUF, 3, 1);
        tlpCliente.Controls.Add(btnCadastroCliente, 4, 1);
        tlpCliente.Controls.Add(btnFinanceiroCliente, 5, 1);
        tlpCliente.Location = new Point(24, 30);
        tlpCliente.RowCount = 2;
        tlpCliente.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
        tlpCliente.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
        tlpCliente.Size = new Size(913, 52);

        lblCliente.Dock = DockStyle.Fill;
        lblCliente.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblCliente.ForeColor = Color.FromArgb(75, 85, 99);
        lblCliente.Text = "Cliente *";

        lblPessoa.Dock = DockStyle.Fill;
        lblPessoa.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblPessoa.ForeColor = Color.FromArgb(75, 85, 99);
        lblPessoa.Text = "PF/PJ";

        lblCidade.Dock = DockStyle.Fill;
        lblCidade.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblCidade.ForeColor = Color.FromArgb(75, 85, 99);
        lblCidade.Text = "Cidade";

        lblUF.Dock = DockStyle.Fill;
        lblUF.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblUF.ForeColor = Color.FromArgb(75, 85, 99);
        lblUF.Text = "UF";

        pnlSeletorCliente.Controls.Add(txtCliente);
        pnlSeletorCliente.Controls.Add(btnSelecionarCliente);
        pnlSeletorCliente.Dock = DockStyle.Fill;
        pnlSeletorCliente.Margin = new Padding(0, 0, 10, 0);

        txtCliente.BackColor = Color.White;
        txtCliente.BorderStyle = BorderStyle.FixedSingle;
        txtCliente.Dock = DockStyle.Fill;
        txtCliente.Font = new Font("Segoe UI", 10F, FontStyle.Regular);
        txtCliente.ReadOnly = true;

        btnSelecionarCliente.Dock = DockStyle.Right;
        btnSelecionarCliente.FlatStyle = FlatStyle.Flat;
        btnSelecionarCliente.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        btnSelecionarCliente.Size = new Size(32, 32);
        btnSelecionarCliente.Text = "...";

        txtPessoa.BackColor = Color.FromArgb(238, 240, 242);
        txtPessoa.BorderStyle = BorderStyle.FixedSingle;
        txtPessoa.Dock = DockStyle.Fill;
        txtPessoa.Font = new Font("Segoe UI", 10F, FontStyle.Regular);
        txtPessoa.Margin = new Padding(0, 0, 10, 0);
        txtPessoa.ReadOnly = true;
        txtPessoa.TextAlign = HorizontalAlignment.Center;

        txtCidade.BackColor = Color.FromArgb(238, 240, 242);
        txtCidade.BorderStyle = BorderStyle.FixedSingle;
        txtCidade.Dock = DockStyle.Fill;
        txtCidade.Font = new Font("Segoe UI", 10F, FontStyle.Regular);
        txtCidade.Margin = new Padding(0, 0, 10, 0);
        txtCidade.ReadOnly = true;

        txtUF.BackColor = Color.FromArgb(238, 240, 242);
        txtUF.BorderStyle = BorderStyle.FixedSingle;
        txtUF.Dock = DockStyle.Fill;
        txtUF.Font = new Font("Segoe UI", 10F, FontStyle.Regular);
        txtUF.Margin = new Padding(0, 0, 10, 0);
        txtUF.ReadOnly = true;
        txtUF.TextAlign = HorizontalAlignment.Center;

        btnCadastroCliente.BackColor = Color.FromArgb(37, 39, 42);
        btnCadastroCliente.Dock = DockStyle.Fill;
        btnCadastroCliente.Enabled = false;
        btnCadastroCliente.FlatStyle = FlatStyle.Flat;
        btnCadastroCliente.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
        btnCadastroCliente.ForeColor = Color.White;
        btnCadastroCliente.Margin = new Padding(0, 0, 10, 0);
        btnCadastroCliente.Text = "CADASTRO DO CLIENTE";

        btnFinanceiroCliente.BackColor = Color.FromArgb(196, 160, 100);
        btnFinanceiroCliente.Dock = DockStyle.Fill;
        btnFinanceiroCliente.Enabled = false;
        btnFinanceiroCliente.FlatStyle = FlatStyle.Flat;
        btnFinanceiroCliente.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
        btnFinanceiroCliente.ForeColor = Color.FromArgb(32, 33, 36);
        btnFinanceiroCliente.Margin = new Padding(0);
        btnFinanceiroCliente.Text = "FINANCEIRO DO CLIENTE";

        linha1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        linha1.BackColor = Color.FromArgb(229, 231, 235);
        linha1.Location = new Point(24, 90);
        linha1.Size = new Size(913, 1);

        lblSecaoNegociacao.AutoSize = true;
        lblSecaoNegociacao.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblSecaoNegociacao.ForeColor = Color.FromArgb(154, 116, 60);
        lblSecaoNegociacao.Location = new Point(24, 100);
        lblSecaoNegociacao.Text = "NEGOCIAÇÃO";

        tlpNegociacao.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        tlpNegociacao.ColumnCount = 5;
        tlpNegociacao.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20F));
        tlpNegociacao.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 11F));
        tlpNegociacao.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 23F));
        tlpNegociacao.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34F));
        tlpNegociacao.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 12F));
        tlpNegociacao.Controls.Add(lblTipoVenda, 0, 0);
        tlpNegociacao.Controls.Add(lblTabela, 1, 0);
        tlpNegociacao.Controls.Add(lblFormaPagamento, 2, 0);
        tlpNegociacao.Controls.Add(lblCondicaoPagamento, 3, 0);
        tlpNegociacao.Controls.Add(lblDesconto, 4, 0);
        tlpNegociacao.Controls.Add(cboTipoVenda, 0, 1);
        tlpNegociacao.Controls.Add(cboTabela, 1, 1);
        tlpNegociacao.Controls.Add(cboFormaPagamento, 2, 1);
        tlpNegociacao.Controls.Add(cboCondicaoPagamento, 3, 1);
        tlpNegociacao.Controls.Add(cboDesconto, 4, 1);
        tlpNegociacao.Location = new Point(24, 118);
        tlpNegociacao.RowCount = 2;
        tlpNegociacao.RowStyles.Add(new RowStyle(SizeType.Absolute, 18F));
        tlpNegociacao.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
        tlpNegociacao.Size = new Size(913, 48);

        lblTipoVenda.Dock = DockStyle.Fill;
        lblTipoVenda.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblTipoVenda.ForeColor = Color.FromArgb(75, 85, 99);
        lblTipoVenda.Text = "Tipo de venda *";

        lblTabela.Dock = DockStyle.Fill;
        lblTabela.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblTabela.ForeColor = Color.FromArgb(75, 85, 99);
        lblTabela.Text = "Tabela *";

        lblFormaPagamento.Dock = DockStyle.Fill;
        lblFormaPagamento.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblFormaPagamento.ForeColor = Color.FromArgb(75, 85, 99);
        lblFormaPagamento.Text = "Forma de pagamento *";

        lblCondicaoPagamento.Dock = DockStyle.Fill;
        lblCondicaoPagamento.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblCondicaoPagamento.ForeColor = Color.FromArgb(75, 85, 99);
        lblCondicaoPagamento.Text = "Condição de pagamento *";

        lblDesconto.Dock = DockStyle.Fill;
        lblDesconto.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblDesconto.ForeColor = Color.FromArgb(75, 85, 99);
        lblDesconto.Text = "Desconto *";

        cboTipoVenda.Dock = DockStyle.Fill;
        cboTipoVenda.DropDownStyle = ComboBoxStyle.DropDownList;
        cboTipoVenda.Font = new Font("Segoe UI", 10F, FontStyle.Regular);
        cboTipoVenda.Margin = new Padding(0, 0, 10, 0);

        cboTabela.Dock = DockStyle.Fill;
        cboTabela.DropDownStyle = ComboBoxStyle.DropDownList;
        cboTabela.Font = new Font("Segoe UI", 10F, FontStyle.Regular);
        cboTabela.Margin = new Padding(0, 0, 10, 0);

        cboFormaPagamento.Dock = DockStyle.Fill;
        cboFormaPagamento.DropDownStyle = ComboBoxStyle.DropDownList;
        cboFormaPagamento.Font = new Font("Segoe UI", 10F, FontStyle.Regular);
        cboFormaPagamento.Margin = new Padding(0, 0, 10, 0);

        cboCondicaoPagamento.Dock = DockStyle.Fill;
        cboCondicaoPagamento.DropDownStyle = ComboBoxStyle.DropDownList;
        cboCondicaoPagamento.Font = new Font("Segoe UI", 10F, FontStyle.Regular);
        cboCondicaoPagamento.Margin = new Padding(0, 0, 10, 0);

        cboDesconto.Dock = DockStyle.Fill;
        cboDesconto.DropDownStyle = ComboBoxStyle.DropDownList;
        cboDesconto.Font = new Font("Segoe UI", 10F, FontStyle.Regular);
        cboDesconto.Margin = new Padding(0, 0, 0, 0);

        pnlAviso.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        pnlAviso.BackColor = Color.FromArgb(243, 244, 246);
        pnlAviso.Controls.Add(lblAviso);
        pnlAviso.Location = new Point(24, 174);
        pnlAviso.Size = new Size(913, 26);

        lblAviso.Dock = DockStyle.Fill;
        lblAviso.ForeColor = Color.FromArgb(107, 114, 128);
        lblAviso.Padding = new Padding(12, 0, 0, 0);
        lblAviso.Text = "Dados carregados do cadastro do cliente. As regras comerciais serão verificadas ao finalizar.";
        lblAviso.TextAlign = ContentAlignment.MiddleLeft;

        lblSecaoObservacao.AutoSize = true;
        lblSecaoObservacao.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblSecaoObservacao.ForeColor = Color.FromArgb(154, 116, 60);
        lblSecaoObservacao.Location = new Point(24, 210);
        lblSecaoObservacao.Text = "OBSERVAÇÃO DO PEDIDO";

        tlpObservacao.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        tlpObservacao.ColumnCount = 2;
        tlpObservacao.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpObservacao.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110F));
        tlpObservacao.Controls.Add(txtObservacao, 0, 0);
        tlpObservacao.Controls.Add(btnAmpliarObservacao, 1, 0);
        tlpObservacao.Location = new Point(24, 230);
        tlpObservacao.RowCount = 1;
        tlpObservacao.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
        tlpObservacao.Size = new Size(913, 44);

        txtObservacao.Dock = DockStyle.Fill;
        txtObservacao.Font = new Font("Segoe UI", 10F, FontStyle.Regular);
        txtObservacao.Margin = new Padding(0, 0, 10, 0);
        txtObservacao.MaxLength = 4000;
        txtObservacao.Multiline = true;
        txtObservacao.ScrollBars = ScrollBars.Vertical;

        btnAmpliarObservacao.BackColor = Color.FromArgb(238, 240, 242);
        btnAmpliarObservacao.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnAmpliarObservacao.FlatStyle = FlatStyle.Flat;
        btnAmpliarObservacao.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        btnAmpliarObservacao.ForeColor = Color.FromArgb(55, 65, 81);
        btnAmpliarObservacao.Margin = new Padding(0);
        btnAmpliarObservacao.Size = new Size(100, 34);
        btnAmpliarObservacao.Text = "AMPLIAR";

        chkPedidoEspecial.AutoSize = true;
        chkPedidoEspecial.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        chkPedidoEspecial.ForeColor = Color.FromArgb(55, 65, 81);
        chkPedidoEspecial.Location = new Point(24, 287);
        chkPedidoEspecial.Text = "PEDIDO ESPECIAL";
        chkPedidoEspecial.UseVisualStyleBackColor = true;

        chkBrinde.AutoSize = true;
        chkBrinde.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        chkBrinde.ForeColor = Color.FromArgb(55, 65, 81);
        chkBrinde.Location = new Point(170, 287);
        chkBrinde.Text = "BRINDE";
        chkBrinde.UseVisualStyleBackColor = true;

        chkInclusao.AutoSize = true;
        chkInclusao.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        chkInclusao.ForeColor = Color.FromArgb(55, 65, 81);
        chkInclusao.Location = new Point(255, 287);
        chkInclusao.Text = "INCLUSÃO";
        chkInclusao.UseVisualStyleBackColor = true;

        btnFinalizar.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnFinalizar.BackColor = Color.FromArgb(196, 160, 100);
        btnFinalizar.FlatStyle = FlatStyle.Flat;
        btnFinalizar.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        btnFinalizar.ForeColor = Color.FromArgb(32, 33, 36);
        btnFinalizar.Location = new Point(777, 280);
        btnFinalizar.Size = new Size(160, 32);
        btnFinalizar.Text = "FINALIZAR PEDIDO";

        btnSalvarCabecalho.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnSalvarCabecalho.BackColor = Color.FromArgb(86, 88, 92);
        btnSalvarCabecalho.FlatStyle = FlatStyle.Flat;
        btnSalvarCabecalho.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        btnSalvarCabecalho.ForeColor = Color.White;
        btnSalvarCabecalho.Location = new Point(597, 280);
        btnSalvarCabecalho.Size = new Size(170, 32);
        btnSalvarCabecalho.Text = "SALVAR CABEÇALHO";

        btnFechar.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnFechar.BackColor = Color.FromArgb(37, 39, 42);
        btnFechar.FlatStyle = FlatStyle.Flat;
        btnFechar.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        btnFechar.ForeColor = Color.White;
        btnFechar.Location = new Point(477, 280);
        btnFechar.Size = new Size(110, 32);
        btnFechar.Text = "FECHAR";

        pnlResumo.BackColor = Color.White;
        pnlResumo.Controls.Add(tlpResumo);
        pnlResumo.Dock = DockStyle.Fill;
        pnlResumo.Margin = new Padding(0);
        pnlResumo.Padding = new Padding(14);
        pnlResumo.Size = new Size(275, 318);

        tlpResumo.ColumnCount = 1;
        tlpResumo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpResumo.Controls.Add(lblResumoTitulo, 0, 0);
        tlpResumo.Controls.Add(dgvResumo, 0, 1);
        tlpResumo.Controls.Add(tlpTotaisResumo, 0, 2);
        tlpResumo.Controls.Add(btnDetalharResumo, 0, 3);
        tlpResumo.Dock = DockStyle.Fill;
        tlpResumo.Margin = new Padding(0);
        tlpResumo.RowCount = 4;
        tlpResumo.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
        tlpResumo.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        tlpResumo.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
        tlpResumo.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));

        lblResumoTitulo.Dock = DockStyle.Fill;
        lblResumoTitulo.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        lblResumoTitulo.ForeColor = Color.FromArgb(154, 116, 60);
        lblResumoTitulo.Margin = new Padding(0);
        lblResumoTitulo.Text = "RESUMO DO PEDIDO";
        lblResumoTitulo.TextAlign = ContentAlignment.MiddleLeft;

        dgvResumo.AllowUserToAddRows = false;
        dgvResumo.AllowUserToDeleteRows = false;
        dgvResumo.AllowUserToResizeRows = false;
        dgvResumo.AutoGenerateColumns = false;
        dgvResumo.BackgroundColor = Color.White;
        dgvResumo.BorderStyle = BorderStyle.None;
        dgvResumo.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        dgvResumo.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
        dgvResumo.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(31, 41, 55);
        dgvResumo.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        dgvResumo.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        dgvResumo.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(31, 41, 55);
        dgvResumo.ColumnHeadersHeight = 34;
        dgvResumo.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        dgvResumo.Columns.AddRange(new DataGridViewColumn[] { colResumoFamilia, colResumoModelos, colResumoQuantidade });
        dgvResumo.DefaultCellStyle.BackColor = Color.White;
        dgvResumo.DefaultCellStyle.Font = new Font("Segoe UI", 9F, FontStyle.Regular);
        dgvResumo.DefaultCellStyle.ForeColor = Color.FromArgb(31, 41, 55);
        dgvResumo.DefaultCellStyle.SelectionBackColor = Color.FromArgb(245, 232, 207);
        dgvResumo.DefaultCellStyle.SelectionForeColor = Color.FromArgb(31, 41, 55);
        dgvResumo.Dock = DockStyle.Fill;
        dgvResumo.EnableHeadersVisualStyles = false;
        dgvResumo.GridColor = Color.FromArgb(229, 231, 235);
        dgvResumo.Margin = new Padding(0);
        dgvResumo.ReadOnly = true;
        dgvResumo.RowHeadersVisible = false;
        dgvResumo.RowTemplate.Height = 30;
        dgvResumo.SelectionMode = DataGridViewSelectionMode.FullRowSelect;

        colResumoFamilia.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        colResumoFamilia.DataPropertyName = "Familia";
        colResumoFamilia.HeaderText = "Família";
        colResumoFamilia.Name = "colResumoFamilia";
        colResumoFamilia.ReadOnly = true;

        colResumoModelos.DataPropertyName = "Modelos";
        colResumoModelos.HeaderText = "Mod.";
        colResumoModelos.Name = "colResumoModelos";
        colResumoModelos.ReadOnly = true;
        colResumoModelos.Width = 62;

        colResumoQuantidade.DataPropertyName = "Quantidade";
        colResumoQuantidade.HeaderText = "Qtde.";
        colResumoQuantidade.Name = "colResumoQuantidade";
        colResumoQuantidade.ReadOnly = true;
        colResumoQuantidade.Width = 68;

        tlpTotaisResumo.BackColor = Color.FromArgb(243, 244, 246);
        tlpTotaisResumo.ColumnCount = 3;
        tlpTotaisResumo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpTotaisResumo.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72F));
        tlpTotaisResumo.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78F));
        tlpTotaisResumo.Controls.Add(lblResumoTotal, 0, 0);
        tlpTotaisResumo.Controls.Add(lblResumoModelosTotal, 1, 0);
        tlpTotaisResumo.Controls.Add(lblResumoQuantidadeTotal, 2, 0);
        tlpTotaisResumo.Dock = DockStyle.Fill;
        tlpTotaisResumo.Margin = new Padding(0, 8, 0, 0);
        tlpTotaisResumo.RowCount = 1;
        tlpTotaisResumo.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        lblResumoTotal.Dock = DockStyle.Fill;
        lblResumoTotal.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblResumoTotal.ForeColor = Color.FromArgb(31, 41, 55);
        lblResumoTotal.Text = "TOTAL";
        lblResumoTotal.TextAlign = ContentAlignment.MiddleLeft;

        lblResumoModelosTotal.Dock = DockStyle.Fill;
        lblResumoModelosTotal.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblResumoModelosTotal.ForeColor = Color.FromArgb(31, 41, 55);
        lblResumoModelosTotal.Text = "0";
        lblResumoModelosTotal.TextAlign = ContentAlignment.MiddleCenter;

        lblResumoQuantidadeTotal.Dock = DockStyle.Fill;
        lblResumoQuantidadeTotal.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblResumoQuantidadeTotal.ForeColor = Color.FromArgb(31, 41, 55);
        lblResumoQuantidadeTotal.Text = "0";
        lblResumoQuantidadeTotal.TextAlign = ContentAlignment.MiddleCenter;

        btnDetalharResumo.BackColor = Color.FromArgb(37, 39, 42);
        btnDetalharResumo.Dock = DockStyle.Fill;
        btnDetalharResumo.Enabled = false;
        btnDetalharResumo.FlatStyle = FlatStyle.Flat;
        btnDetalharResumo.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        btnDetalharResumo.ForeColor = Color.White;
        btnDetalharResumo.Margin = new Padding(0, 10, 0, 0);
        btnDetalharResumo.Text = "VER DETALHES";
        btnDetalharResumo.UseVisualStyleBackColor = false;

        pnlItens.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        pnlItens.BackColor = Color.White;
        pnlItens.Controls.Add(lblSecaoItens);
        pnlItens.Controls.Add(tlpItensCorpo);
        pnlItens.Location = new Point(16, 350);
        pnlItens.Size = new Size(1248, 286);

        lblSecaoItens.AutoSize = true;
        lblSecaoItens.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblSecaoItens.ForeColor = Color.FromArgb(154, 116, 60);
        lblSecaoItens.Location = new Point(16, 10);
        lblSecaoItens.Text = "ITENS DO PEDIDO";

        tlpItensCorpo.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        tlpItensCorpo.ColumnCount = 2;
        tlpItensCorpo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpItensCorpo.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190F));
        tlpItensCorpo.Controls.Add(tlpItemEntrada, 0, 0);
        tlpItensCorpo.Controls.Add(dgvItens, 0, 1);
        tlpItensCorpo.Controls.Add(pnlPrecoItem, 1, 0);
        tlpItensCorpo.Controls.Add(tlpTotaisPedido, 0, 2);
        tlpItensCorpo.Location = new Point(16, 30);
        tlpItensCorpo.RowCount = 3;
        tlpItensCorpo.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
        tlpItensCorpo.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        tlpItensCorpo.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
        tlpItensCorpo.SetRowSpan(pnlPrecoItem, 2);
        tlpItensCorpo.SetColumnSpan(tlpTotaisPedido, 2);
        tlpItensCorpo.Size = new Size(1216, 240);

        tlpItemEntrada.ColumnCount = 4;
        tlpItemEntrada.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140F));
        tlpItemEntrada.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110F));
        tlpItemEntrada.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110F));
        tlpItemEntrada.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpItemEntrada.Controls.Add(txtItem, 0, 0);
        tlpItemEntrada.Controls.Add(btnIncluirItem, 1, 0);
        tlpItemEntrada.Controls.Add(btnExcluirItem, 2, 0);
        tlpItemEntrada.Controls.Add(lblInstrucaoItem, 3, 0);
        tlpItemEntrada.Dock = DockStyle.Fill;
        tlpItemEntrada.Margin = new Padding(0, 0, 10, 0);
        tlpItemEntrada.RowCount = 1;
        tlpItemEntrada.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        txtItem.BorderStyle = BorderStyle.FixedSingle;
        txtItem.Dock = DockStyle.Fill;
        txtItem.Font = new Font("Segoe UI", 10F, FontStyle.Regular);
        txtItem.Margin = new Padding(0, 0, 8, 0);
        txtItem.MaxLength = 6;
        txtItem.PlaceholderText = "Ex.: 220001";
        txtItem.TextAlign = HorizontalAlignment.Center;

        btnIncluirItem.BackColor = Color.FromArgb(37, 39, 42);
        btnIncluirItem.Dock = DockStyle.Fill;
        btnIncluirItem.FlatStyle = FlatStyle.Flat;
        btnIncluirItem.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
        btnIncluirItem.ForeColor = Color.White;
        btnIncluirItem.Margin = new Padding(0);
        btnIncluirItem.Text = "INCLUIR";

        btnExcluirItem.BackColor = Color.FromArgb(86, 88, 92);
        btnExcluirItem.Dock = DockStyle.Fill;
        btnExcluirItem.Enabled = false;
        btnExcluirItem.FlatStyle = FlatStyle.Flat;
        btnExcluirItem.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
        btnExcluirItem.ForeColor = Color.White;
        btnExcluirItem.Margin = new Padding(8, 0, 0, 0);
        btnExcluirItem.Text = "EXCLUIR";

        lblInstrucaoItem.Dock = DockStyle.Fill;
        lblInstrucaoItem.ForeColor = Color.FromArgb(107, 114, 128);
        lblInstrucaoItem.Padding = new Padding(12, 0, 0, 0);
        lblInstrucaoItem.Text = "Digite os seis números do item e pressione Enter.";
        lblInstrucaoItem.TextAlign = ContentAlignment.MiddleLeft;

        dgvItens.AllowUserToAddRows = false;
        dgvItens.AllowUserToDeleteRows = false;
        dgvItens.AllowUserToResizeRows = false;
        dgvItens.AutoGenerateColumns = false;
        dgvItens.BackgroundColor = Color.White;
        dgvItens.BorderStyle = BorderStyle.None;
        dgvItens.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        dgvItens.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
        dgvItens.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(31, 41, 55);
        dgvItens.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
        dgvItens.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        dgvItens.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(31, 41, 55);
        dgvItens.ColumnHeadersHeight = 32;
        dgvItens.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        dgvItens.Columns.AddRange(new DataGridViewColumn[]
        {
            colItem, colReferencia, colColecao, colAu, colAg, colGr,
            colOv, colMe, colRo, colRd, colQuantidade, colPrecoUnitario,
            colTotal, colDescontoItem, colTotalIpi, colMarca
        });
        dgvItens.DefaultCellStyle.BackColor = Color.White;
        dgvItens.DefaultCellStyle.Font = new Font("Segoe UI", 9F, FontStyle.Regular);
        dgvItens.DefaultCellStyle.ForeColor = Color.FromArgb(31, 41, 55);
        dgvItens.DefaultCellStyle.SelectionBackColor = Color.FromArgb(245, 232, 207);
        dgvItens.DefaultCellStyle.SelectionForeColor = Color.FromArgb(31, 41, 55);
        dgvItens.EnableHeadersVisualStyles = false;
        dgvItens.GridColor = Color.FromArgb(229, 231, 235);
        dgvItens.Dock = DockStyle.Fill;
        dgvItens.Margin = new Padding(0, 10, 10, 0);
        dgvItens.ReadOnly = true;
        dgvItens.RowHeadersVisible = false;
        dgvItens.RowTemplate.Height = 28;
        dgvItens.SelectionMode = DataGridViewSelectionMode.FullRowSelect;

        ConfigurarColuna(colItem, "Item", 48, DataGridViewContentAlignment.MiddleCenter);
        ConfigurarColuna(colReferencia, "Referência", 128, DataGridViewContentAlignment.MiddleLeft);
        ConfigurarColuna(colColecao, "Col.", 46, DataGridViewContentAlignment.MiddleCenter);
        ConfigurarColuna(colAu, "AU", 42, DataGridViewContentAlignment.MiddleCenter);
        ConfigurarColuna(colAg, "AG", 42, DataGridViewContentAlignment.MiddleCenter);
        ConfigurarColuna(colGr, "GR", 42, DataGridViewContentAlignment.MiddleCenter);
        ConfigurarColuna(colOv, "OV", 42, DataGridViewContentAlignment.MiddleCenter);
        ConfigurarColuna(colMe, "ME", 42, DataGridViewContentAlignment.MiddleCenter);
        ConfigurarColuna(colRo, "RO", 42, DataGridViewContentAlignment.MiddleCenter);
        ConfigurarColuna(colRd, "RD", 42, DataGridViewContentAlignment.MiddleCenter);
        ConfigurarColuna(colQuantidade, "Qtd.", 54, DataGridViewContentAlignment.MiddleCenter);
        ConfigurarColuna(colPrecoUnitario, "Preço unit.", 88, DataGridViewContentAlignment.MiddleRight);
        ConfigurarColuna(colTotal, "Total", 88, DataGridViewContentAlignment.MiddleRight);
        ConfigurarColuna(colDescontoItem, "Desconto", 82, DataGridViewContentAlignment.MiddleRight);
        ConfigurarColuna(colTotalIpi, "Total + IPI", 94, DataGridViewContentAlignment.MiddleRight);
        ConfigurarColuna(colMarca, "Marca", 62, DataGridViewContentAlignment.MiddleLeft);
        colReferencia.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        colReferencia.MinimumWidth = 120;

        pnlPrecoItem.BackColor = Color.FromArgb(32, 33, 36);
        pnlPrecoItem.Controls.Add(lblPrecoItemTitulo);
        pnlPrecoItem.Controls.Add(lblPrecoItemReferencia);
        pnlPrecoItem.Controls.Add(lblPrecoItemComIpi);
        pnlPrecoItem.Controls.Add(lblPrecoItemValor);
        pnlPrecoItem.Dock = DockStyle.Fill;
        pnlPrecoItem.Margin = new Padding(0);

        lblPrecoItemTitulo.AutoSize = true;
        lblPrecoItemTitulo.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
        lblPrecoItemTitulo.ForeColor = Color.FromArgb(156, 163, 175);
        lblPrecoItemTitulo.Location = new Point(16, 16);
        lblPrecoItemTitulo.Text = "ITEM SELECIONADO";

        lblPrecoItemReferencia.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        lblPrecoItemReferencia.Font = new Font("Segoe UI", 14F, FontStyle.Bold);
        lblPrecoItemReferencia.ForeColor = Color.FromArgb(196, 160, 100);
        lblPrecoItemReferencia.Location = new Point(12, 42);
        lblPrecoItemReferencia.Size = new Size(166, 32);
        lblPrecoItemReferencia.Text = "—";
        lblPrecoItemReferencia.TextAlign = ContentAlignment.MiddleCenter;

        lblPrecoItemComIpi.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        lblPrecoItemComIpi.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
        lblPrecoItemComIpi.ForeColor = Color.FromArgb(156, 163, 175);
        lblPrecoItemComIpi.Location = new Point(12, 96);
        lblPrecoItemComIpi.Size = new Size(166, 20);
        lblPrecoItemComIpi.Text = "PREÇO UNIT. + IPI";
        lblPrecoItemComIpi.TextAlign = ContentAlignment.MiddleCenter;

        lblPrecoItemValor.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        lblPrecoItemValor.Font = new Font("Segoe UI", 17F, FontStyle.Bold);
        lblPrecoItemValor.ForeColor = Color.White;
        lblPrecoItemValor.Location = new Point(12, 120);
        lblPrecoItemValor.Size = new Size(166, 40);
        lblPrecoItemValor.Text = "R$ 0,00";
        lblPrecoItemValor.TextAlign = ContentAlignment.MiddleCenter;

        tlpTotaisPedido.BackColor = Color.FromArgb(243, 244, 246);
        tlpTotaisPedido.ColumnCount = 9;
        tlpTotaisPedido.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpTotaisPedido.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 54F));
        tlpTotaisPedido.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130F));
        tlpTotaisPedido.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 86F));
        tlpTotaisPedido.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 115F));
        tlpTotaisPedido.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 42F));
        tlpTotaisPedido.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 105F));
        tlpTotaisPedido.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 82F));
        tlpTotaisPedido.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140F));
        tlpTotaisPedido.Controls.Add(lblTotalPedidoTitulo, 1, 0);
        tlpTotaisPedido.Controls.Add(lblTotalPedidoValor, 2, 0);
        tlpTotaisPedido.Controls.Add(lblDescontoPedidoTitulo, 3, 0);
        tlpTotaisPedido.Controls.Add(lblDescontoPedidoValor, 4, 0);
        tlpTotaisPedido.Controls.Add(lblIpiPedidoTitulo, 5, 0);
        tlpTotaisPedido.Controls.Add(lblIpiPedidoValor, 6, 0);
        tlpTotaisPedido.Controls.Add(lblTotalComIpiPedidoTitulo, 7, 0);
        tlpTotaisPedido.Controls.Add(lblTotalComIpiPedidoValor, 8, 0);
        tlpTotaisPedido.Dock = DockStyle.Fill;
        tlpTotaisPedido.Margin = new Padding(0, 10, 0, 0);
        tlpTotaisPedido.RowCount = 1;
        tlpTotaisPedido.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        lblTotalPedidoTitulo.Dock = DockStyle.Fill;
        lblTotalPedidoTitulo.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
        lblTotalPedidoTitulo.ForeColor = Color.FromArgb(75, 85, 99);
        lblTotalPedidoTitulo.Text = "TOTAL";
        lblTotalPedidoTitulo.TextAlign = ContentAlignment.MiddleRight;

        lblTotalPedidoValor.Dock = DockStyle.Fill;
        lblTotalPedidoValor.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        lblTotalPedidoValor.ForeColor = Color.FromArgb(31, 41, 55);
        lblTotalPedidoValor.Text = "R$ 0,00";
        lblTotalPedidoValor.TextAlign = ContentAlignment.MiddleRight;

        lblDescontoPedidoTitulo.Dock = DockStyle.Fill;
        lblDescontoPedidoTitulo.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
        lblDescontoPedidoTitulo.ForeColor = Color.FromArgb(75, 85, 99);
        lblDescontoPedidoTitulo.Text = "DESCONTO";
        lblDescontoPedidoTitulo.TextAlign = ContentAlignment.MiddleRight;

        lblDescontoPedidoValor.Dock = DockStyle.Fill;
        lblDescontoPedidoValor.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        lblDescontoPedidoValor.ForeColor = Color.FromArgb(31, 41, 55);
        lblDescontoPedidoValor.Text = "R$ 0,00";
        lblDescontoPedidoValor.TextAlign = ContentAlignment.MiddleRight;

        lblIpiPedidoTitulo.Dock = DockStyle.Fill;
        lblIpiPedidoTitulo.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
        lblIpiPedidoTitulo.ForeColor = Color.FromArgb(75, 85, 99);
        lblIpiPedidoTitulo.Text = "IPI";
        lblIpiPedidoTitulo.TextAlign = ContentAlignment.MiddleRight;

        lblIpiPedidoValor.Dock = DockStyle.Fill;
        lblIpiPedidoValor.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        lblIpiPedidoValor.ForeColor = Color.FromArgb(31, 41, 55);
        lblIpiPedidoValor.Text = "R$ 0,00";
        lblIpiPedidoValor.TextAlign = ContentAlignment.MiddleRight;

        lblTotalComIpiPedidoTitulo.Dock = DockStyle.Fill;
        lblTotalComIpiPedidoTitulo.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
        lblTotalComIpiPedidoTitulo.ForeColor = Color.FromArgb(154, 116, 60);
        lblTotalComIpiPedidoTitulo.Text = "TOTAL + IPI";
        lblTotalComIpiPedidoTitulo.TextAlign = ContentAlignment.MiddleRight;

        lblTotalComIpiPedidoValor.Dock = DockStyle.Fill;
        lblTotalComIpiPedidoValor.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
        lblTotalComIpiPedidoValor.ForeColor = Color.FromArgb(154, 116, 60);
        lblTotalComIpiPedidoValor.Text = "R$ 0,00";
        lblTotalComIpiPedidoValor.TextAlign = ContentAlignment.MiddleRight;

        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        BackColor = Color.FromArgb(233, 234, 236);
        ClientSize = new Size(1280, 720);
        Controls.Add(pnlConteudo);
        Controls.Add(pnlTopo);
        MinimumSize = new Size(1280, 720);
        Name = "PedidoForm";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Garriren Conecta - Pedido";
        WindowState = FormWindowState.Maximized;

        pnlTopo.ResumeLayout(false);
        pnlTopo.PerformLayout();
        pnlConteudo.ResumeLayout(false);
        pnlConteudo.PerformLayout();
        tlpSuperior.ResumeLayout(false);
        pnlCard.ResumeLayout(false);
        pnlCard.PerformLayout();
        tlpCliente.ResumeLayout(false);
        tlpCliente.PerformLayout();
        pnlSeletorCliente.ResumeLayout(false);
        pnlSeletorCliente.PerformLayout();
        tlpNegociacao.ResumeLayout(false);
        tlpNegociacao.PerformLayout();
        pnlAviso.ResumeLayout(false);
        tlpObservacao.ResumeLayout(false);
        tlpObservacao.PerformLayout();
        pnlResumo.ResumeLayout(false);
        tlpResumo.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)dgvResumo).EndInit();
        tlpTotaisResumo.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)dgvItens).EndInit();
        pnlPrecoItem.ResumeLayout(false);
        pnlPrecoItem.PerformLayout();
        tlpTotaisPedido.ResumeLayout(false);
        tlpItemEntrada.ResumeLayout(false);
        tlpItemEntrada.PerformLayout();
        tlpItensCorpo.ResumeLayout(false);
        pnlItens.ResumeLayout(false);
        pnlItens.PerformLayout();
        ResumeLayout(false);
    }
}
