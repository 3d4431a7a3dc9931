/*
 * A login dialog passes the typed user name and password to a login service and, on success,
 * builds a session from the returned user and closes with an OK result. Only the constructor that
 * receives the service hooks up the enter button. While the asynchronous check runs, the inputs
 * and buttons are disabled and a wait cursor is shown. If a logo file exists in the application's
 * Assets folder, it replaces the designer image.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using OFF.Models;
using OFF.Services;

namespace OFF.Forms;

public class LoginForm : BaseForm
{
    private readonly LoginService? _loginService;

    private System.ComponentModel.IContainer? components;
    private Panel pnlCard;
    private Panel pnlDestaque;
    private PictureBox picLogo;
    private Label lblTitulo;
    private Label lblSubtitulo;
    private Label lblUsuario;
    private TextBox txtUsuario;
    private Label lblSenha;
    private TextBox txtSenha;
    private Button btnEntrar;
    private Button btnSair;
    private Label lblEmpresa;
    private Label lblVersao;
    private Label lblDesenvolvedora;

    /// <summary>
    /// Stays null until a login succeeds, so callers should read it only after the dialog returns
    /// OK.
    /// </summary>
    public SessaoUsuario? Sessao { get; private set; }

    public LoginForm()
    {
        InitializeComponent();
        ConfigurarLogo();
        // The label shows the running executable's file version.
        lblVersao.Text = "Versão " + FileVersionInfo.GetVersionInfo(Application.ExecutablePath).FileVersion;

    }

    public LoginForm(LoginService loginService) : this()
    {
        _loginService = loginService;
        btnEntrar.Click += BtnEntrar_Click;
        Shown += (_, _) => txtUsuario.Focus();
    }

    private async void BtnEntrar_Click(object? sender, EventArgs e)
    {
        if (_loginService is null)
            return;

        DefinirOcupado(true);
        try
        {
            // Exceptions from the service go to the catch below, and the finally re-enables the
            // controls on every path, including the early return after a failed login.
            ResultadoLogin resultado = await _loginService.AutenticarAsync(txtUsuario.Text, txtSenha.Text);

            if (!resultado.Sucesso)
            {
                MessageBox.Show(resultado.Mensagem, "Garriren Conecta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtSenha.Clear();
                txtSenha.Focus();
                return;
            }

            // The user is assumed to be non-null whenever the login reports success.
            Sessao = SessaoUsuario.Criar(resultado.Usuario!);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception erro)
        {
            MessageBox.Show("Não foi possível validar o acesso.\n\n" + erro.Message,
                "Garriren Conecta", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            DefinirOcupado(false);
        }
    }

    private void ConfigurarLogo()
    {
        string logoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "LogoGarriren.jpg");
        if (!File.Exists(logoPath))
            return;

        using Image origem = Image.FromFile(logoPath);
        Image anterior = picLogo.Image;
        // Copying into a new Bitmap lets the using block dispose the image loaded from the file,
        // and the replaced image is disposed only after the swap.
        picLogo.Image = new Bitmap(origem);
        anterior?.Dispose();
    }

    private void DefinirOcupado(bool ocupado)
    {
        txtUsuario.Enabled = !ocupado;
        txtSenha.Enabled = !ocupado;
        btnEntrar.Enabled = !ocupado;
        btnSair.Enabled = !ocupado;
        UseWaitCursor = ocupado;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            picLogo.Image?.Dispose();
            components?.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LoginForm));
        pnlCard = new Panel();
        pnlDestaque = new Panel();
        picLogo = new PictureBox();
        lblTitulo = new Label();
        lblSubtitulo = new Label();
        lblUsuario = new Label();
        txtUsuario = new TextBox();
        lblSenha = new Label();
        txtSenha = new TextBox();
        btnEntrar = new Button();
        btnSair = new Button();
        lblEmpresa = new Label();
        lblVersao = new Label();
        lblDesenvolvedora = new Label();
        pnlCard.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)picLogo).BeginInit();
        SuspendLayout();
        // 
        // pnlCard
        // 
        pnlCard.BackColor = Color.White;
        pnlCard.Controls.Add(pnlDestaque);
        pnlCard.Controls.Add(picLogo);
        pnlCard.Controls.Add(lblTitulo);
        pnlCard.Controls.Add(lblSubtitulo);
        pnlCard.Controls.Add(lblUsuario);
        pnlCard.Controls.Add(txtUsuario);
        pnlCard.Controls.Add(lblSenha);
        pnlCard.Controls.Add(txtSenha);
        pnlCard.Controls.Add(btnEntrar);
        pnlCard.Controls.Add(btnSair);
        pnlCard.Controls.Add(lblEmpresa);
        pnlCard.Controls.Add(lblVersao);
        pnlCard.Controls.Add(lblDesenvolvedora);
        pnlCard.Location = new Point(40, 32);
        pnlCard.Name = "pnlCard";
        pnlCard.Size = new Size(440, 396);
        pnlCard.TabIndex = 0;
        // 
        // pnlDestaque
        // 
        pnlDestaque.BackColor = Color.FromArgb(196, 160, 100);
        pnlDestaque.Dock = DockStyle.Top;
        pnlDestaque.Location = new Point(0, 0);
        pnlDestaque.Name = "pnlDestaque";
        pnlDestaque.Size = new Size(440, 5);
        pnlDestaque.TabIndex = 0;
        // 
        // picLogo
        // 
        picLogo.Image = (Image)resources.GetObject("picLogo.Image");
        picLogo.Location = new Point(36, 30);
        picLogo.Name = "picLogo";
        picLogo.Size = new Size(70, 70);
        picLogo.SizeMode = PictureBoxSizeMode.Zoom;
        picLogo.TabIndex = 1;
        picLogo.TabStop = false;
        // 
        // lblTitulo
        // 
        lblTitulo.AutoSize = true;
        lblTitulo.Font = new Font("Segoe UI", 18F, FontStyle.Bold);
        lblTitulo.ForeColor = Color.FromArgb(32, 33, 36);
        lblTitulo.Location = new Point(119, 31);
        lblTitulo.Name = "lblTitulo";
        lblTitulo.Size = new Size(73, 41);
        lblTitulo.TabIndex = 2;
        lblTitulo.Text = "Garriren Conecta";
        // 
        // lblSubtitulo
        // 
        lblSubtitulo.AutoSize = true;
        lblSubtitulo.Font = new Font("Segoe UI", 10F);
        lblSubtitulo.ForeColor = Color.FromArgb(107, 114, 128);
        lblSubtitulo.Location = new Point(123, 72);
        lblSubtitulo.Name = "lblSubtitulo";
        lblSubtitulo.Size = new Size(176, 19);
        lblSubtitulo.TabIndex = 3;
        lblSubtitulo.Text = "Acesso ao sistema GARRIREN";
        // 
        // lblUsuario
        // 
        lblUsuario.AutoSize = true;
        lblUsuario.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblUsuario.ForeColor = Color.FromArgb(55, 65, 81);
        lblUsuario.Location = new Point(36, 126);
        lblUsuario.Name = "lblUsuario";
        lblUsuario.Size = new Size(49, 15);
        lblUsuario.TabIndex = 4;
        lblUsuario.Text = "Usuário";
        // 
        // txtUsuario
        // 
        txtUsuario.BackColor = Color.FromArgb(248, 249, 250);
        txtUsuario.BorderStyle = BorderStyle.FixedSingle;
        txtUsuario.CharacterCasing = CharacterCasing.Upper;
        txtUsuario.Font = new Font("Segoe UI", 11F);
        txtUsuario.Location = new Point(36, 148);
        txtUsuario.MaxLength = 10;
        txtUsuario.Name = "txtUsuario";
        txtUsuario.Size = new Size(368, 27);
        txtUsuario.TabIndex = 0;
        // 
        // lblSenha
        // 
        lblSenha.AutoSize = true;
        lblSenha.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblSenha.ForeColor = Color.FromArgb(55, 65, 81);
        lblSenha.Location = new Point(36, 195);
        lblSenha.Name = "lblSenha";
        lblSenha.Size = new Size(41, 15);
        lblSenha.TabIndex = 6;
        lblSenha.Text = "Senha";
        // 
        // txtSenha
        // 
        txtSenha.BackColor = Color.FromArgb(248, 249, 250);
        txtSenha.BorderStyle = BorderStyle.FixedSingle;
        txtSenha.Font = new Font("Segoe UI", 11F);
        txtSenha.Location = new Point(36, 217);
        txtSenha.Name = "txtSenha";
        txtSenha.Size = new Size(368, 27);
        txtSenha.TabIndex = 1;
        txtSenha.UseSystemPasswordChar = true;
        // 
        // btnEntrar
        // 
        btnEntrar.BackColor = Color.FromArgb(196, 160, 100);
        btnEntrar.FlatAppearance.BorderSize = 0;
        btnEntrar.FlatStyle = FlatStyle.Flat;
        btnEntrar.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        btnEntrar.ForeColor = Color.FromArgb(32, 33, 36);
        btnEntrar.Location = new Point(36, 274);
        btnEntrar.Name = "btnEntrar";
        btnEntrar.Size = new Size(224, 40);
        btnEntrar.TabIndex = 2;
        btnEntrar.Text = "ENTRAR";
        btnEntrar.UseVisualStyleBackColor = false;
        // 
        // btnSair
        // 
        btnSair.BackColor = Color.FromArgb(86, 88, 92);
        btnSair.DialogResult = DialogResult.Cancel;
        btnSair.FlatAppearance.BorderSize = 0;
        btnSair.FlatStyle = FlatStyle.Flat;
        btnSair.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
        btnSair.ForeColor = Color.White;
        btnSair.Location = new Point(270, 274);
        btnSair.Name = "btnSair";
        btnSair.Size = new Size(134, 40);
        btnSair.TabIndex = 3;
        btnSair.Text = "SAIR";
        btnSair.UseVisualStyleBackColor = false;
        // 
        // lblEmpresa
        // 
        lblEmpresa.AutoSize = true;
        lblEmpresa.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        lblEmpresa.ForeColor = Color.FromArgb(196, 160, 100);
        lblEmpresa.Location = new Point(36, 351);
        lblEmpresa.Name = "lblEmpresa";
        lblEmpresa.Size = new Size(54, 15);
        lblEmpresa.TabIndex = 10;
        lblEmpresa.Text = "GARRIREN";
        // 
        // lblVersao
        // 
        lblVersao.Font = new Font("Segoe UI", 8.5F);
        lblVersao.ForeColor = Color.FromArgb(107, 114, 128);
        lblVersao.Location = new Point(250, 350);
        lblVersao.Name = "lblVersao";
        lblVersao.Size = new Size(154, 18);
        lblVersao.TabIndex = 11;
        lblVersao.Text = "Versão";
        lblVersao.TextAlign = ContentAlignment.MiddleRight;
        // 
        // lblDesenvolvedora
        // 
        lblDesenvolvedora.Font = new Font("Segoe UI", 8F);
        lblDesenvolvedora.ForeColor = Color.DimGray;
        lblDesenvolvedora.Location = new Point(36, 374);
        lblDesenvolvedora.Name = "lblDesenvolvedora";
        lblDesenvolvedora.Size = new Size(368, 18);
        lblDesenvolvedora.TabIndex = 12;
        lblDesenvolvedora.Text = "Desenvolvido por Northwind Sistemas Ltda";
        lblDesenvolvedora.TextAlign = ContentAlignment.MiddleCenter;
        // 
        // LoginForm
        // 
        AcceptButton = btnEntrar;
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        BackColor = Color.FromArgb(32, 33, 36);
        CancelButton = btnSair;
        ClientSize = new Size(520, 460);
        Controls.Add(pnlCard);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "LoginForm";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Garriren Conecta - Acesso";
        pnlCard.ResumeLayout(false);
        pnlCard.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)picLogo).EndInit();
        ResumeLayout(false);
    }
}
