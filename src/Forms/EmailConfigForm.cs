/*
 * Builds a fixed-size dialog whose six labelled fields are laid out in a loop, 40 pixels apart.
 * CarregarConfig fills the fields in the constructor, before the dialog is shown. SALVAR builds a
 * new EmailConfig from the controls and closes with OK only when saving succeeds. CANCELAR, or Esc
 * through CancelButton, closes with Cancel via its DialogResult.
 */
using OFF.Configuration;

namespace OFF.Forms;

/// <summary>
/// SMTP settings used by <see cref="Services.EmailService"/> for the order e-mails. Opened only by
/// administrators from the CONFIGURAÇÃO menu; SALVAR writes them through
/// <see cref="EmailConfigService"/> and the next e-mail reads them again.
/// </summary>
public sealed class EmailConfigForm : BaseForm
{
    readonly EmailConfigService _configService = new();
    readonly TextBox _txtServidor = new(), _txtUsuario = new(), _txtSenha = new() { UseSystemPasswordChar = true },
        _txtEmitenteNome = new(), _txtEmitenteEmail = new();
    /// <summary>
    /// The range matches the TCP port range, and the start value matches the EmailConfig default.
    /// </summary>
    readonly NumericUpDown _numPorta = new() { Minimum = 1, Maximum = 65535, Value = 587 };
    readonly CheckBox _chkSsl = new() { Text = "Usar SSL/TLS" }, _chkModoTeste = new() { Text = "Modo teste (envia para os endereços de teste)" };
    /// <summary>
    /// A button with a DialogResult closes the modal dialog by itself, so CANCELAR needs no Click
    /// handler.
    /// </summary>
    readonly Button _btnSalvar = new(), _btnCancelar = new() { DialogResult = DialogResult.Cancel };

    public EmailConfigForm()
    {
        Text = "Configuração de e-mail"; ClientSize = new(620, 520); BackColor = Color.FromArgb(24, 25, 27); Font = new("Segoe UI", 9F);
        StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
        var panel = new Panel { BackColor = Color.White, Location = new(55, 30), Size = new(510, 460) }; Controls.Add(panel);
        panel.Controls.Add(new Label { AutoSize = true, Font = new("Segoe UI", 16F, FontStyle.Bold), ForeColor = Color.FromArgb(32, 33, 36), Location = new(30, 20), Text = "E-MAIL / SMTP" });
        panel.Controls.Add(new Label { AutoSize = true, ForeColor = Color.FromArgb(107, 114, 128), Location = new(32, 57), Text = "Servidor usado no envio dos pedidos por e-mail." });
        (string Rotulo, Control Campo)[] linhas =
        [
            ("Servidor", _txtServidor), ("Porta", _numPorta), ("Usuário", _txtUsuario), ("Senha", _txtSenha),
            ("Remetente", _txtEmitenteNome), ("E-mail remetente", _txtEmitenteEmail)
        ];
        for (int i = 0; i < linhas.Length; i++)
        {
            // Fields sit at y = 92, 132, …, 292, leaving the checkboxes to start at 332.
            var y = 92 + i * 40;
            panel.Controls.Add(new Label { AutoSize = false, Font = new("Segoe UI", 9F, FontStyle.Bold), ForeColor = Color.FromArgb(55, 65, 81), Location = new(20, y), Size = new(130, 29), TextAlign = ContentAlignment.MiddleRight, Text = linhas[i].Rotulo });
            linhas[i].Campo.Font = new("Segoe UI", 10F); linhas[i].Campo.Location = new(160, y); linhas[i].Campo.Size = new(320, 29);
            panel.Controls.Add(linhas[i].Campo);
        }
        // The port box is narrowed after the loop gave every field 320 pixels.
        _numPorta.Width = 100;
        _chkSsl.Location = new(160, 332); _chkSsl.Size = new(300, 24); _chkModoTeste.Location = new(160, 360); _chkModoTeste.Size = new(320, 24);
        panel.Controls.Add(_chkSsl); panel.Controls.Add(_chkModoTeste);
        ConexaoForm.Configurar(_btnSalvar, panel, "SALVAR", 160, 402, 150, Color.FromArgb(196, 160, 100), Color.FromArgb(32, 33, 36));
        ConexaoForm.Configurar(_btnCancelar, panel, "CANCELAR", 330, 402, 150, Color.FromArgb(86, 88, 92), Color.White);
        AcceptButton = _btnSalvar; CancelButton = _btnCancelar;
        _btnSalvar.Click += BtnSalvar_Click;
        // If loading fails, the controls keep their initial values: empty text, port 587 and both
        // boxes unchecked.
        CarregarConfig();
    }


    /// <summary>
    /// A missing file shows the defaults; a read failure only warns and leaves the dialog usable.
    /// </summary>
    void CarregarConfig()
    {
        try
        {
            var config = _configService.Ler();
            // Clamped because NumericUpDown rejects values outside Minimum and Maximum; a stored
            // port 0 shows as 1.
            _txtServidor.Text = config.SmtpServidor; _numPorta.Value = Math.Clamp(config.SmtpPorta, 1, 65535); _txtUsuario.Text = config.SmtpUsuario;
            _txtSenha.Text = config.SmtpSenha; _txtEmitenteNome.Text = config.EmitenteNome; _txtEmitenteEmail.Text = config.EmitenteEmail;
            _chkSsl.Checked = config.SmtpSsl; _chkModoTeste.Checked = config.ModoTeste;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Não foi possível ler a configuração de e-mail.\n\n{ex.Message}", "Garriren Conecta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    void BtnSalvar_Click(object? sender, EventArgs e)
    {
        try
        {
            // Every text field is trimmed except the password, which is saved exactly as typed.
            _configService.Salvar(new EmailConfig
            {
                SmtpServidor = _txtServidor.Text.Trim(),
                SmtpPorta = (int)_numPorta.Value,
                SmtpSsl = _chkSsl.Checked,
                SmtpUsuario = _txtUsuario.Text.Trim(),
                SmtpSenha = _txtSenha.Text,
                EmitenteNome = _txtEmitenteNome.Text.Trim(),
                EmitenteEmail = _txtEmitenteEmail.Text.Trim(),
                ModoTeste = _chkModoTeste.Checked
            });
            // Reached only after a successful save; on an error the dialog stays open with the
            // user's input.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Não foi possível salvar a configuração de e-mail.\n\n{ex.Message}", "Garriren Conecta", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
