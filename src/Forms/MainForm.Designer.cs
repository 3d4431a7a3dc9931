using System.Drawing;
using System.Windows.Forms;

namespace OFF.Forms
{
    /// <inheritdoc />
    public partial class MainForm : BaseForm
    {
        private void InitializeComponent()
        {
            tlpPrincipal = new TableLayoutPanel();
            pnlCabecalho = new Panel();
            lblBoasVindas = new Label();
            lblNomeSistema = new Label();
            flpAbas = new FlowLayoutPanel();
            btnMenuCadastros = new Button();
            btnMenuPedidos = new Button();
            btnMenuRelatorios = new Button();
            btnMenuSistema = new Button();
            pnlFaixa = new Panel();
            flpAcoes = new FlowLayoutPanel();
            pnlGrupoCadastros = new Panel();
            lblGrupoCadastros = new Label();
            btnClientes = new Button();
            pnlGrupoSincronizacao = new Panel();
            lblGrupoSincronizacao = new Label();
            btnAtualizar = new Button();
            btnDescarregar = new Button();
            pnlGrupoSistema = new Panel();
            lblGrupoSistema = new Label();
            btnConfiguracao = new Button();
            btnSair = new Button();
            pnlConteudo = new Panel();
            lblInstrucao = new Label();
            lblTituloConteudo = new Label();
            statusStrip = new StatusStrip();
            lblEmpresa = new ToolStripStatusLabel();
            lblSeparador1 = new ToolStripStatusLabel();
            lblStatusOperacao = new ToolStripStatusLabel();
            lblEspaco = new ToolStripStatusLabel();
            lblStatusUsuario = new ToolStripStatusLabel();
            lblStatusRepresentante = new ToolStripStatusLabel();
            lblUltimaAtualizacao = new ToolStripStatusLabel();
            lblVersao = new ToolStripStatusLabel();
            btnOperarComo = new Button();
            SuspendLayout();
            tlpPrincipal.SuspendLayout();
            pnlCabecalho.SuspendLayout();
            flpAbas.SuspendLayout();
            pnlFaixa.SuspendLayout();
            flpAcoes.SuspendLayout();
            pnlGrupoCadastros.SuspendLayout();
            pnlGrupoSincronizacao.SuspendLayout();
            pnlGrupoSistema.SuspendLayout();
            pnlConteudo.SuspendLayout();
            statusStrip.SuspendLayout();

            // Estrutura de 5 linhas, de cima para baixo:
            //   0 cabeçalho marca · 1 abas do menu · 2 faixa de ações do
            //   módulo ativo · 3 conteúdo · 4 rodapé.
            tlpPrincipal.ColumnCount = 1;
            tlpPrincipal.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpPrincipal.Controls.Add(pnlCabecalho, 0, 0);
            tlpPrincipal.Controls.Add(flpAbas, 0, 1);
            tlpPrincipal.Controls.Add(pnlFaixa, 0, 2);
            tlpPrincipal.Controls.Add(pnlConteudo, 0, 3);
            tlpPrincipal.Controls.Add(statusStrip, 0, 4);
            tlpPrincipal.Dock = DockStyle.Fill;
            tlpPrincipal.Margin = new Padding(0);
            tlpPrincipal.RowCount = 5;
            tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.Absolute, 96F));
            tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tlpPrincipal.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));

            // Cabeçalho da marca.
            pnlCabecalho.BackColor = System.Drawing.Color.FromArgb(32, 33, 36);
            pnlCabecalho.Controls.Add(lblBoasVindas);
            pnlCabecalho.Controls.Add(lblNomeSistema);
            pnlCabecalho.Dock = DockStyle.Fill;
            pnlCabecalho.Margin = new Padding(0);

            lblNomeSistema.Dock = DockStyle.Left;
            lblNomeSistema.Font = new Font("Segoe UI", 15F, FontStyle.Bold);
            lblNomeSistema.ForeColor = System.Drawing.Color.FromArgb(196, 160, 100);
            lblNomeSistema.Padding = new Padding(16, 0, 0, 0);
            lblNomeSistema.Size = new Size(230, 40);
            lblNomeSistema.Text = "Garriren Conecta";
            lblNomeSistema.TextAlign = ContentAlignment.MiddleLeft;

            lblBoasVindas.Dock = DockStyle.Fill;
            lblBoasVindas.Font = new Font("Segoe UI", 9F);
            lblBoasVindas.ForeColor = System.Drawing.Color.FromArgb(210, 212, 216);
            lblBoasVindas.Padding = new Padding(8, 0, 16, 0);
            lblBoasVindas.Text = "Bem-vindo(a)";
            lblBoasVindas.TextAlign = ContentAlignment.MiddleRight;

            // Abas de navegação, vinculadas pelo BackColor (ativa/inativa).
            flpAbas.BackColor = System.Drawing.Color.FromArgb(47, 49, 53);
            flpAbas.Controls.AddRange(new Control[] { btnMenuPedidos, btnMenuCadastros, btnMenuRelatorios, btnMenuSistema });
            flpAbas.Dock = DockStyle.Fill;
            flpAbas.Margin = new Padding(0);
            flpAbas.Padding = new Padding(12, 0, 0, 0);
            flpAbas.WrapContents = false;

            btnMenuCadastros.BackColor = System.Drawing.Color.FromArgb(47, 49, 53);
            btnMenuCadastros.FlatStyle = FlatStyle.Flat;
            btnMenuCadastros.Font = new Font("Segoe UI", 9F);
            btnMenuCadastros.ForeColor = System.Drawing.Color.White;
            btnMenuCadastros.Margin = new Padding(0);
            btnMenuCadastros.Size = new Size(112, 34);
            btnMenuCadastros.Text = "CADASTROS";
            btnMenuCadastros.UseVisualStyleBackColor = false;

            btnMenuPedidos.BackColor = System.Drawing.Color.White;
            btnMenuPedidos.Enabled = false;
            btnMenuPedidos.FlatStyle = FlatStyle.Flat;
            btnMenuPedidos.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            btnMenuPedidos.ForeColor = System.Drawing.Color.FromArgb(32, 33, 36);
            btnMenuPedidos.Margin = new Padding(0);
            btnMenuPedidos.Size = new Size(96, 34);
            btnMenuPedidos.Text = "PEDIDOS";
            btnMenuPedidos.UseVisualStyleBackColor = false;

            btnMenuRelatorios.BackColor = System.Drawing.Color.FromArgb(47, 49, 53);
            btnMenuRelatorios.Enabled = false;
            btnMenuRelatorios.FlatStyle = FlatStyle.Flat;
            btnMenuRelatorios.Font = new Font("Segoe UI", 9F);
            btnMenuRelatorios.ForeColor = System.Drawing.Color.White;
            btnMenuRelatorios.Margin = new Padding(0);
            btnMenuRelatorios.Size = new Size(108, 34);
            btnMenuRelatorios.Text = "RELATÓRIOS";
            btnMenuRelatorios.UseVisualStyleBackColor = false;

            btnMenuSistema.BackColor = System.Drawing.Color.FromArgb(47, 49, 53);
            btnMenuSistema.Enabled = false;
            btnMenuSistema.FlatStyle = FlatStyle.Flat;
            btnMenuSistema.Font = new Font("Segoe UI", 9F);
            btnMenuSistema.ForeColor = System.Drawing.Color.White;
            btnMenuSistema.Margin = new Padding(0);
            btnMenuSistema.Size = new Size(96, 34);
            btnMenuSistema.Text = "SISTEMA";
            btnMenuSistema.UseVisualStyleBackColor = false;

            // Faixa de ações do módulo ativo.
            pnlFaixa.BackColor = System.Drawing.Color.White;
            pnlFaixa.Controls.Add(flpAcoes);
            pnlFaixa.Dock = DockStyle.Fill;
            pnlFaixa.Margin = new Padding(0);
            pnlFaixa.Padding = new Padding(12, 8, 12, 4);

            flpAcoes.Controls.AddRange(new Control[] { pnlGrupoCadastros, pnlGrupoSincronizacao, pnlGrupoSistema });
            flpAcoes.Dock = DockStyle.Fill;
            flpAcoes.Margin = new Padding(0);
            flpAcoes.WrapContents = false;

            // Grupos: a Label vai no painel do grupo, não no botão.
            pnlGrupoCadastros.Controls.Add(lblGrupoCadastros);
            pnlGrupoCadastros.Controls.Add(btnClientes);
            pnlGrupoCadastros.Margin = new Padding(0, 0, 8, 0);
            pnlGrupoCadastros.Size = new Size(146, 84);

            lblGrupoCadastros.Dock = DockStyle.Bottom;
            lblGrupoCadastros.Font = new Font("Segoe UI", 8F);
            lblGrupoCadastros.ForeColor = System.Drawing.Color.FromArgb(107, 114, 128);
            lblGrupoCadastros.Height = 19;
            lblGrupoCadastros.Text = "Cadastros";
            lblGrupoCadastros.TextAlign = ContentAlignment.MiddleCenter;

            btnClientes.BackColor = System.Drawing.Color.FromArgb(196, 160, 100);
            btnClientes.FlatStyle = FlatStyle.Flat;
            btnClientes.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            btnClientes.ForeColor = System.Drawing.Color.FromArgb(32, 33, 36);
            btnClientes.Location = new Point(4, 2);
            btnClientes.Size = new Size(138, 58);
            btnClientes.Text = "CLIENTES";
            btnClientes.UseVisualStyleBackColor = false;

            pnlGrupoSincronizacao.BorderStyle = BorderStyle.FixedSingle;
            pnlGrupoSincronizacao.Controls.Add(lblGrupoSincronizacao);
            pnlGrupoSincronizacao.Controls.Add(btnAtualizar);
            pnlGrupoSincronizacao.Controls.Add(btnDescarregar);
            pnlGrupoSincronizacao.Margin = new Padding(0, 0, 8, 0);
            pnlGrupoSincronizacao.Size = new Size(286, 84);

            lblGrupoSincronizacao.Dock = DockStyle.Bottom;
            lblGrupoSincronizacao.Font = new Font("Segoe UI", 8F);
            lblGrupoSincronizacao.ForeColor = System.Drawing.Color.FromArgb(107, 114, 128);
            lblGrupoSincronizacao.Height = 19;
            lblGrupoSincronizacao.Text = "Sincronização";
            lblGrupoSincronizacao.TextAlign = ContentAlignment.MiddleCenter;

            // Secundários.
            btnAtualizar.BackColor = System.Drawing.Color.FromArgb(37, 39, 42);
            btnAtualizar.FlatStyle = FlatStyle.Flat;
            btnAtualizar.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            btnAtualizar.ForeColor = System.Drawing.Color.White;
            btnAtualizar.Location = new Point(5, 2);
            btnAtualizar.Size = new Size(134, 58);
            btnAtualizar.Text = "ATUALIZAR";
            btnAtualizar.UseVisualStyleBackColor = false;

            btnDescarregar.BackColor = System.Drawing.Color.FromArgb(37, 39, 42);
            btnDescarregar.FlatStyle = FlatStyle.Flat;
            btnDescarregar.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            btnDescarregar.ForeColor = System.Drawing.Color.White;
            btnDescarregar.Location = new Point(145, 2);
            btnDescarregar.Size = new Size(134, 58);
            btnDescarregar.Text = "TRANSMITIR";
            btnDescarregar.UseVisualStyleBackColor = false;

            pnlGrupoSistema.Controls.Add(lblGrupoSistema);
            pnlGrupoSistema.Controls.Add(btnConfiguracao);
            pnlGrupoSistema.Controls.Add(btnOperarComo);
            pnlGrupoSistema.Controls.Add(btnSair);
            pnlGrupoSistema.Margin = new Padding(0, 0, 8, 0);
            pnlGrupoSistema.MinimumSize = new Size(394, 84);
            pnlGrupoSistema.Size = new Size(394, 84);

            lblGrupoSistema.Dock = DockStyle.Bottom;
            lblGrupoSistema.Font = new Font("Segoe UI", 8F);
            lblGrupoSistema.ForeColor = System.Drawing.Color.FromArgb(107, 114, 128);
            lblGrupoSistema.Height = 19;
            lblGrupoSistema.Text = "Sistema";
            lblGrupoSistema.TextAlign = ContentAlignment.MiddleCenter;

            btnConfiguracao.BackColor = System.Drawing.Color.FromArgb(37, 39, 42);
            btnConfiguracao.Location = new Point(4, 2);
            btnConfiguracao.Enabled = false;
            btnConfiguracao.FlatStyle = FlatStyle.Flat;
            btnConfiguracao.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            btnConfiguracao.ForeColor = System.Drawing.Color.White;
            btnConfiguracao.Size = new Size(138, 58);
            btnConfiguracao.Text = "CONFIGURAÇÃO";
            btnConfiguracao.UseVisualStyleBackColor = false;

            btnOperarComo.BackColor = System.Drawing.Color.FromArgb(37, 39, 42);
            btnOperarComo.Enabled = false;
            btnOperarComo.FlatStyle = FlatStyle.Flat;
            btnOperarComo.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            btnOperarComo.ForeColor = System.Drawing.Color.White;
            btnOperarComo.Location = new Point(148, 2);
            btnOperarComo.Size = new Size(138, 58);
            btnOperarComo.Text = "OPERAR COMO";
            btnOperarComo.UseVisualStyleBackColor = false;

            btnSair.Location = new Point(292, 2);
            btnSair.BackColor = System.Drawing.Color.FromArgb(86, 88, 92);
            btnSair.FlatStyle = FlatStyle.Flat;
            btnSair.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            btnSair.ForeColor = System.Drawing.Color.White;
            btnSair.Size = new Size(96, 58);
            btnSair.Text = "SAIR";
            btnSair.UseVisualStyleBackColor = false;

            pnlConteudo.BackColor = System.Drawing.Color.FromArgb(233, 234, 236);
            pnlConteudo.Controls.Add(lblInstrucao);
            pnlConteudo.Controls.Add(lblTituloConteudo);
            pnlConteudo.Dock = DockStyle.Fill;
            pnlConteudo.Margin = new Padding(0);

            lblTituloConteudo.AutoSize = true;
            lblTituloConteudo.Font = new Font("Segoe UI", 24F, FontStyle.Bold);
            lblTituloConteudo.ForeColor = System.Drawing.Color.FromArgb(32, 33, 36);
            lblTituloConteudo.Location = new Point(36, 30);
            lblTituloConteudo.Text = "Garriren Conecta";

            lblInstrucao.AutoSize = true;
            lblInstrucao.Font = new Font("Segoe UI", 11F);
            lblInstrucao.ForeColor = System.Drawing.Color.FromArgb(107, 114, 128);
            lblInstrucao.Location = new Point(42, 82);
            lblInstrucao.Text = "Selecione uma opção no menu para continuar.";

            // Rodapé fixo: Empresa · Operação · Usuário · Representante ·
            // Atualização · Versão.
            statusStrip.BackColor = System.Drawing.Color.FromArgb(32, 33, 36);
            statusStrip.Dock = DockStyle.Fill;
            statusStrip.Font = new Font("Segoe UI", 9F);
            statusStrip.Items.AddRange(new ToolStripItem[]
            {
                lblEmpresa,
                lblSeparador1,
                lblStatusOperacao,
                lblEspaco,
                lblStatusUsuario,
                lblStatusRepresentante,
                lblUltimaAtualizacao,
                lblVersao
            });
            statusStrip.SizingGrip = false;

            lblEmpresa.ForeColor = System.Drawing.Color.FromArgb(196, 160, 100);
            lblEmpresa.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            lblEmpresa.Text = "GARRIREN";

            lblSeparador1.ForeColor = System.Drawing.Color.FromArgb(107, 114, 128);
            lblSeparador1.Text = "|";

            lblStatusOperacao.ForeColor = System.Drawing.Color.White;
            lblStatusOperacao.Padding = new Padding(4, 0, 8, 0);
            lblStatusOperacao.Text = "Pronto";

            lblEspaco.Spring = true;

            lblStatusUsuario.BorderSides = ToolStripStatusLabelBorderSides.Left;
            lblStatusUsuario.BorderStyle = Border3DStyle.Etched;
            lblStatusUsuario.ForeColor = System.Drawing.Color.White;
            lblStatusUsuario.Padding = new Padding(8, 0, 4, 0);
            lblStatusUsuario.Text = "Usuário:";

            lblStatusRepresentante.BorderSides = ToolStripStatusLabelBorderSides.Left;
            lblStatusRepresentante.BorderStyle = Border3DStyle.Etched;
            lblStatusRepresentante.ForeColor = System.Drawing.Color.White;
            lblStatusRepresentante.Padding = new Padding(8, 0, 4, 0);
            lblStatusRepresentante.Text = "Representante:";

            lblUltimaAtualizacao.BorderSides = ToolStripStatusLabelBorderSides.Left;
            lblUltimaAtualizacao.BorderStyle = Border3DStyle.Etched;
            lblUltimaAtualizacao.ForeColor = System.Drawing.Color.White;
            lblUltimaAtualizacao.Padding = new Padding(8, 0, 4, 0);
            lblUltimaAtualizacao.Text = "Atualização:";

            lblVersao.BorderSides = ToolStripStatusLabelBorderSides.Left;
            lblVersao.BorderStyle = Border3DStyle.Etched;
            lblVersao.ForeColor = System.Drawing.Color.White;
            lblVersao.Padding = new Padding(8, 0, 4, 0);
            lblVersao.Text = "Versão 1.0";

            // Janela principal
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = System.Drawing.Color.FromArgb(233, 234, 236);
            ClientSize = new Size(1280, 720);
            Controls.Add(tlpPrincipal);
            MinimumSize = new Size(1024, 640);
            Name = "MainForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Garriren Conecta";
            WindowState = FormWindowState.Maximized;

            statusStrip.ResumeLayout(false);
            statusStrip.PerformLayout();
            pnlConteudo.ResumeLayout(false);
            pnlConteudo.PerformLayout();
            pnlGrupoSistema.ResumeLayout(false);
            pnlGrupoSincronizacao.ResumeLayout(false);
            pnlGrupoCadastros.ResumeLayout(false);
            flpAcoes.ResumeLayout(false);
            pnlFaixa.ResumeLayout(false);
            flpAbas.ResumeLayout(false);
            pnlCabecalho.ResumeLayout(false);
            tlpPrincipal.ResumeLayout(false);
            tlpPrincipal.PerformLayout();
            ResumeLayout(false);
        }

        /// <summary>
        /// Null _ultimaAtualizacao shows the unconfirmed text; otherwise date and time as
        /// dd/MM/yyyy HH:mm.
        /// </summary>
        private string AtualizacaoGestao => _ultimaAtualizacao.HasValue
            ? $"Atualizado em {_ultimaAtualizacao:dd/MM/yyyy HH:mm}"
            : "Atualização da base não confirmada";
    }
}
