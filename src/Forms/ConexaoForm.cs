/*
 * Dialog for entering, testing and saving the database connection settings. The constructor builds
 * the designer controls, moves them into a styled panel, wires every credential field to a handler
 * that invalidates the last test, and fills the fields from any saved configuration. Testing
 * builds a ConexaoConfig from the fields, validates it and opens a real SqlConnection. Saving is
 * only possible while the `_conexaoTestada` flag is set, so the user must test again after each
 * edit to the server, database, user, password or certificate fields before the Save button
 * becomes active.
 */
using Microsoft.Data.SqlClient;
using OFF.Configuration;
using OFF.Data;

namespace OFF.Forms;

public class ConexaoForm : BaseForm
{
    /// <summary>
    /// Set only after OpenAsync succeeds in BtnTestar_Click and cleared by any edit; it gates both
    /// the Save button's Enabled state and BtnSalvar_Click itself.
    /// </summary>
    bool _conexaoTestada;
    readonly ConexaoConfigService _configService = new();
    /// <summary>
    /// Created here rather than in InitializeComponent, so it is placed and added to the panel by
    /// ConfigurarLayout.
    /// </summary>
    readonly TextBox _chavePdfs = new() { UseSystemPasswordChar = true };
    public ConexaoForm()
    {
        // ConfigurarLayout must run after InitializeComponent because it re-parents and restyles
        // the controls the designer creates, replacing their designer positions, sizes and label
        // texts.
        InitializeComponent(); ConfigurarLayout();
        // Enter triggers the connection test, not the save, so the keyboard cannot bypass the
        // test.
        AcceptButton = btnTestar; CancelButton = btnCancelar;
        txtServidor.TextChanged += ConfiguracaoAlterada; txtBanco.TextChanged += ConfiguracaoAlterada;
        txtUsuario.TextChanged += ConfiguracaoAlterada; txtSenha.TextChanged += ConfiguracaoAlterada;
        chkConfiarCertificado.CheckedChanged += ConfiguracaoAlterada;
        btnTestar.Click += BtnTestar_Click; btnSalvar.Click += BtnSalvar_Click;
        // Runs after the handlers are attached, so filling the fields raises ConfiguracaoAlterada
        // and a loaded configuration still has to be tested before it can be saved.
        CarregarConfig();
    }
    #region Codigo gerado pelo Windows Forms Designer
    void ConfigurarLayout()
    {
        Text = "Configuração do banco web"; ClientSize = new(620, 470); BackColor = Color.FromArgb(24, 25, 27); Font = new("Segoe UI", 9F);
        var panel = new Panel { BackColor = Color.White, Location = new(55, 35), Size = new(510, 400) }; Controls.Add(panel);
        var title = new Label { AutoSize = true, Font = new("Segoe UI", 16F, FontStyle.Bold), ForeColor = Color.FromArgb(32, 33, 36), Location = new(30, 20), Text = "CONEXÃO COM O BANCO WEB" };
        var subtitle = new Label { AutoSize = true, ForeColor = Color.FromArgb(107, 114, 128), Location = new(32, 57), Text = "Informe os dados de acesso e teste a conexão antes de salvar." };
        panel.Controls.Add(title); panel.Controls.Add(subtitle);
        // The three arrays are parallel: index i pairs a label, its input and their shared top
        // coordinate, giving rows 40 pixels apart from 92 to 212.
        Label[] labels = [label1, label2, label3, label4]; TextBox[] inputs = [txtServidor, txtBanco, txtUsuario, txtSenha]; int[] y = [92,132,172,212];
        label1.Text = "Servidor *"; label2.Text = "Banco de dados *"; label3.Text = "Usuário *"; label4.Text = "Senha *";
        for (int i = 0; i < labels.Length; i++)
        {
            panel.Controls.Add(labels[i]); labels[i].AutoSize = false; labels[i].Font = new("Segoe UI", 9F, FontStyle.Bold); labels[i].ForeColor = Color.FromArgb(55, 65, 81);
            labels[i].Location = new(30, y[i]); labels[i].Size = new(120, 29); labels[i].TextAlign = ContentAlignment.MiddleRight;
            panel.Controls.Add(inputs[i]); inputs[i].BackColor = Color.FromArgb(248, 249, 250); inputs[i].BorderStyle = BorderStyle.FixedSingle; inputs[i].Font = new("Segoe UI", 10F);
            inputs[i].Location = new(160, y[i]); inputs[i].Size = new(320, 29);
        }
        panel.Controls.Add(chkConfiarCertificado); chkConfiarCertificado.Font = new("Segoe UI", 9F); chkConfiarCertificado.Location = new(160, 252); chkConfiarCertificado.Size = new(300, 24);
        panel.Controls.Add(new Label { Text = "Chave dos PDFs", Location = new(30, 289), Size = new(120, 28), TextAlign = ContentAlignment.MiddleRight });
        _chavePdfs.Location = new(160, 288); _chavePdfs.Size = new(320, 29); panel.Controls.Add(_chavePdfs);
        Configurar(btnTestar, panel, "TESTAR CONEXÃO", 30, 342, 150, Color.FromArgb(37, 39, 42), Color.White);
        Configurar(btnSalvar, panel, "SALVAR", 190, 342, 140, Color.FromArgb(196, 160, 100), Color.FromArgb(32, 33, 36));
        Configurar(btnCancelar, panel, "CANCELAR", 340, 342, 140, Color.FromArgb(86, 88, 92), Color.White);
    }

    /// <summary>
    /// Shared button styling; only the position, width and colours vary, while the height is fixed
    /// at 36 and the style is flat with no border.
    /// </summary>
    internal static void Configurar(Button botao, Control painel, string texto, int x, int y, int largura, Color fundo, Color textoCor)
    {
        painel.Controls.Add(botao); botao.Text = texto; botao.Location = new(x, y); botao.Size = new(largura, 36); botao.BackColor = fundo; botao.ForeColor = textoCor; botao.FlatStyle = FlatStyle.Flat; botao.FlatAppearance.BorderSize = 0; botao.Font = new("Segoe UI", 9F, FontStyle.Bold);
    }

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        this.label1 = new System.Windows.Forms.Label();
        this.label2 = new System.Windows.Forms.Label();
        this.label3 = new System.Windows.Forms.Label();
        this.label4 = new System.Windows.Forms.Label();
        this.txtServidor = new System.Windows.Forms.TextBox();
        this.txtBanco = new System.Windows.Forms.TextBox();
        this.txtUsuario = new System.Windows.Forms.TextBox();
        this.txtSenha = new System.Windows.Forms.TextBox();
        this.chkConfiarCertificado = new System.Windows.Forms.CheckBox();
        this.btnTestar = new System.Windows.Forms.Button();
        this.btnSalvar = new System.Windows.Forms.Button();
        this.btnCancelar = new System.Windows.Forms.Button();
        this.SuspendLayout();
        // 
        // label1
        // 
        this.label1.AutoSize = true;
        this.label1.Location = new System.Drawing.Point(54, 25);
        this.label1.Name = "label1";
        this.label1.Size = new System.Drawing.Size(50, 15);
        this.label1.TabIndex = 0;
        this.label1.Text = "Servidor";
        // 
        // label2
        // 
        this.label2.AutoSize = true;
        this.label2.Location = new System.Drawing.Point(12, 54);
        this.label2.Name = "label2";
        this.label2.Size = new System.Drawing.Size(92, 15);
        this.label2.TabIndex = 1;
        this.label2.Text = "Banco de Dados";
        // 
        // label3
        // 
        this.label3.AutoSize = true;
        this.label3.Location = new System.Drawing.Point(57, 83);
        this.label3.Name = "label3";
        this.label3.Size = new System.Drawing.Size(47, 15);
        this.label3.TabIndex = 2;
        this.label3.Text = "Usuário";
        // 
        // label4
        // 
        this.label4.AutoSize = true;
        this.label4.Location = new System.Drawing.Point(65, 112);
        this.label4.Name = "label4";
        this.label4.Size = new System.Drawing.Size(39, 15);
        this.label4.TabIndex = 3;
        this.label4.Text = "Senha";
        // 
        // txtServidor
        // 
        this.txtServidor.Location = new System.Drawing.Point(110, 22);
        this.txtServidor.Name = "txtServidor";
        this.txtServidor.Size = new System.Drawing.Size(198, 23);
        this.txtServidor.TabIndex = 4;
        // 
        // txtBanco
        // 
        this.txtBanco.Location = new System.Drawing.Point(110, 51);
        this.txtBanco.Name = "txtBanco";
        this.txtBanco.Size = new System.Drawing.Size(198, 23);
        this.txtBanco.TabIndex = 5;
        // 
        // txtUsuario
        // 
        this.txtUsuario.Location = new System.Drawing.Point(110, 80);
        this.txtUsuario.Name = "txtUsuario";
        this.txtUsuario.Size = new System.Drawing.Size(198, 23);
        this.txtUsuario.TabIndex = 6;
        // 
        // txtSenha
        // 
        this.txtSenha.Location = new System.Drawing.Point(110, 109);
        this.txtSenha.Name = "txtSenha";
        this.txtSenha.Size = new System.Drawing.Size(198, 23);
        this.txtSenha.TabIndex = 7;
        this.txtSenha.UseSystemPasswordChar = true;
        // 
        // chkConfiarCertificado
        // 
        this.chkConfiarCertificado.AutoSize = true;
        this.chkConfiarCertificado.Location = new System.Drawing.Point(110, 150);
        this.chkConfiarCertificado.Name = "chkConfiarCertificado";
        this.chkConfiarCertificado.Size = new System.Drawing.Size(203, 19);
        this.chkConfiarCertificado.TabIndex = 8;
        this.chkConfiarCertificado.Text = "Confiar no certificado do servidor";
        this.chkConfiarCertificado.UseVisualStyleBackColor = true;
        // 
        // btnTestar
        // 
        this.btnTestar.Location = new System.Drawing.Point(110, 185);
        this.btnTestar.Name = "btnTestar";
        this.btnTestar.Size = new System.Drawing.Size(95, 23);
        this.btnTestar.TabIndex = 9;
        this.btnTestar.Text = "Testar conexão";
        this.btnTestar.UseVisualStyleBackColor = true;
        // 
        // btnSalvar
        // 
        this.btnSalvar.Enabled = false;
        this.btnSalvar.Location = new System.Drawing.Point(110, 214);
        this.btnSalvar.Name = "btnSalvar";
        this.btnSalvar.Size = new System.Drawing.Size(95, 23);
        this.btnSalvar.TabIndex = 10;
        this.btnSalvar.Text = "Salvar";
        this.btnSalvar.UseVisualStyleBackColor = true;
        // 
        // btnCancelar
        // 
        this.btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.btnCancelar.Location = new System.Drawing.Point(110, 243);
        this.btnCancelar.Name = "btnCancelar";
        this.btnCancelar.Size = new System.Drawing.Size(95, 23);
        this.btnCancelar.TabIndex = 11;
        this.btnCancelar.Text = "Cancelar";
        this.btnCancelar.UseVisualStyleBackColor = true;
        // 
        // ConexaoForm
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(504, 291);
        this.Controls.Add(this.btnCancelar);
        this.Controls.Add(this.btnSalvar);
        this.Controls.Add(this.btnTestar);
        this.Controls.Add(this.chkConfiarCertificado);
        this.Controls.Add(this.txtSenha);
        this.Controls.Add(this.txtUsuario);
        this.Controls.Add(this.txtBanco);
        this.Controls.Add(this.txtServidor);
        this.Controls.Add(this.label4);
        this.Controls.Add(this.label3);
        this.Controls.Add(this.label2);
        this.Controls.Add(this.label1);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "ConexaoForm";
        this.ShowInTaskbar = false;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        this.Text = "Configuração do Banco Web";
        this.ResumeLayout(false);
        this.PerformLayout();

    }

    #endregion

    void CarregarConfig()
    {
        // With no saved configuration the fields stay empty and no error is shown.
        if (!_configService.Existe()) return;
        try
        {
            var config = _configService.Ler();
            txtServidor.Text = config.Servidor; txtBanco.Text = config.Banco; txtUsuario.Text = config.Usuario; txtSenha.Text = config.Senha; _chavePdfs.Text = config.ChaveAdministrativaPdfs; chkConfiarCertificado.Checked = config.ConfiarCertificadoServidor;
        }
        catch (Exception ex)
        {
            // A read failure is reported as a warning and leaves the dialog open with whatever
            // fields were set before the exception.
            MessageBox.Show($"Não foi possível ler a configuração existente.\n\n{ex.Message}", "Garriren Conecta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Only the PDF key is trimmed; server, database, user and password are passed exactly as
    /// typed.
    /// </summary>
    private ConexaoConfig ObterConfig() => new()
    {
        Servidor = txtServidor.Text,
        Banco = txtBanco.Text,
        Usuario = txtUsuario.Text,
        Senha = txtSenha.Text,
        ChaveAdministrativaPdfs = _chavePdfs.Text.Trim(),
        ConfiarCertificadoServidor = chkConfiarCertificado.Checked
    };

    void ConfiguracaoAlterada(object? sender, EventArgs e)
    {
        _conexaoTestada = false;
        btnSalvar.Enabled = false;
    }

    /// <summary>
    /// async void is the event-handler form; every exception is caught below, so none escapes to
    /// the message loop.
    /// </summary>
    async void BtnTestar_Click(object? sender, EventArgs e)
    {
        // Cleared first so a failed attempt leaves Save disabled even if an earlier test
        // succeeded.
        _conexaoTestada = false;
        DefinirOcupado(true);
        try
        {
            ConexaoConfig config = ObterConfig();
            // Validation failures are thrown as exceptions and end up in the same error message
            // box as connection failures.
            config.Validar();
            SqlConnection connection = new SqlConnectionFactory(config).CriarConexao();
            await using (connection)
            {
                using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(20));
                await connection.OpenAsync(timeout.Token);
                _conexaoTestada = true;
                MessageBox.Show("Conexão realizada com sucesso.", "Garriren Conecta", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Não foi possível conectar ao banco web.\n\n{ex.Message}", "Garriren Conecta", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { DefinirOcupado(false); }
    }

    void BtnSalvar_Click(object? sender, EventArgs e)
    {
        // Guards against a click that reaches this handler without a successful test since the
        // last edit.
        if (!_conexaoTestada) return;
        try
        {
            _configService.Salvar(ObterConfig());
            // Setting DialogResult before Close lets the caller of ShowDialog see OK.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Não foi possível salvar a configuração.\n\n{ex.Message}", "Garriren Conecta", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    void DefinirOcupado(bool ocupado)
    {
        txtServidor.Enabled = txtBanco.Enabled = txtUsuario.Enabled = txtSenha.Enabled = _chavePdfs.Enabled = chkConfiarCertificado.Enabled = !ocupado;
        btnTestar.Enabled = btnCancelar.Enabled = !ocupado;
        // While busy, Save is always disabled; when idle it is enabled only if the last test
        // succeeded.
        btnSalvar.Enabled = !ocupado && _conexaoTestada;
        UseWaitCursor = ocupado;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    // Variaveis do designer
    private System.ComponentModel.IContainer components = null!;
    private System.Windows.Forms.Label label1, label2, label3, label4;
    private System.Windows.Forms.TextBox txtServidor, txtBanco, txtUsuario, txtSenha;
    private System.Windows.Forms.CheckBox chkConfiarCertificado;
    private System.Windows.Forms.Button btnTestar, btnSalvar, btnCancelar;
}
