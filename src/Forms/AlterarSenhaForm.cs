/*
 * Shows a fixed-size dialog where the signed-in user types the current password, a new one and a
 * confirmation, then hands all three to the password-change service. The constructor stores the
 * service and user name before building the layout, because the header label reads the user name.
 * Saving runs asynchronously: the controls are locked while the service call runs. On success the
 * dialog closes with an OK result. On any exception the dialog shows the exception message and
 * reopens the form for another try.
 */
using OFF.Services;

namespace OFF.Forms;

public sealed class AlterarSenhaForm : BaseForm
{
    private readonly AlteracaoSenhaService _service;
    /// <summary>
    /// Fixed at construction; shown in the header and passed as the first argument on every save
    /// attempt.
    /// </summary>
    private readonly string _usuario;
    /// <summary>
    /// Built through the static CriarSenha so all three boxes share the same masked style; static
    /// because field initializers cannot call instance members.
    /// </summary>
    private readonly TextBox _txtAtual = CriarSenha();
    private readonly TextBox _txtNova = CriarSenha();
    private readonly TextBox _txtConfirmacao = CriarSenha();
    private readonly Button _btnSalvar = new();
    private readonly Button _btnCancelar = new();

    public AlterarSenhaForm(AlteracaoSenhaService service, string usuario)
    {
        _service = service;
        _usuario = usuario;
        ConfigurarLayout();
    }

    private void ConfigurarLayout()
    {
        Text = "Alterar senha";
        ClientSize = new Size(560, 390);
        // Minimum and maximum are set to the same size, so the window cannot be resized by the
        // user.
        MinimumSize = new Size(560, 390);
        MaximumSize = new Size(560, 390);
        BackColor = Color.FromArgb(24,25,27);
        Panel painel = new(){BackColor=Color.White,Location=new Point(35,30),Size=new Size(490,325)};
        Controls.Add(painel);
        painel.Controls.Add(new Label{AutoSize=true,Font=new Font("Segoe UI",16,FontStyle.Bold),ForeColor=Color.FromArgb(32,33,36),Location=new Point(28,20),Text="ALTERAR SENHA"});
        painel.Controls.Add(new Label{AutoSize=true,ForeColor=Color.FromArgb(107,114,128),Location=new Point(30,57),Text="Usuário autenticado: "+_usuario});
        // Field rows are 45 pixels apart (90, 135, 180), leaving room for a 29-pixel box plus
        // spacing.
        AdicionarCampo(painel,"Senha atual *",_txtAtual,90);
        AdicionarCampo(painel,"Nova senha *",_txtNova,135);
        AdicionarCampo(painel,"Confirmar senha *",_txtConfirmacao,180);
        // Placed at x 165, the same left edge as the text boxes, so the hint lines up under the
        // fields.
        painel.Controls.Add(new Label{AutoSize=true,ForeColor=Color.FromArgb(107,114,128),Location=new Point(165,216),Text="Use pelo menos 4 caracteres."});
        // The buttons are 165 wide at x 105 and 290, which leaves a 20-pixel gap between them.
        ConfigurarBotao(_btnSalvar,painel,"ALTERAR SENHA",105,Color.FromArgb(196,160,100),Color.FromArgb(32,33,36));
        ConfigurarBotao(_btnCancelar,painel,"CANCELAR",290,Color.FromArgb(86,88,92),Color.White);
        _btnSalvar.Click+=BtnSalvar_Click;_btnCancelar.Click+=(_,_)=>Close();
        // Enter triggers save and Escape closes the dialog, and focus goes to the current-password
        // box once the form is visible.
        AcceptButton=_btnSalvar;CancelButton=_btnCancelar;Shown+=(_,_)=>_txtAtual.Focus();
    }
    private static TextBox CriarSenha()=>new(){BackColor=Color.FromArgb(248,249,250),Font=new Font("Segoe UI",10F),UseSystemPasswordChar=true};
    /// <summary>
    /// Puts a right-aligned 130-wide label at x 25 and the given box at x 165 on the same y, so
    /// labels end just left of the boxes.
    /// </summary>
    private static void AdicionarCampo(Control painel,string texto,TextBox campo,int y)
    {painel.Controls.Add(new Label{Font=new Font("Segoe UI",9,FontStyle.Bold),ForeColor=Color.FromArgb(55,65,81),Location=new Point(25,y),Size=new Size(130,29),Text=texto,TextAlign=ContentAlignment.MiddleRight});
        campo.Location=new Point(165,y);campo.Size=new Size(290,29);painel.Controls.Add(campo);}
    private static void ConfigurarBotao(Button botao,Control painel,string texto,int x,Color fundo,Color frente)
    {botao.Text=texto;botao.Location=new Point(x,258);botao.Size=new Size(165,38);botao.BackColor=fundo;botao.ForeColor=frente;
        botao.FlatStyle=FlatStyle.Flat;botao.FlatAppearance.BorderSize=0;botao.Font=new Font("Segoe UI",9,FontStyle.Bold);painel.Controls.Add(botao);}
    /// <summary>
    /// Async void because it is an event handler; the controls stay disabled until the service call
    /// finishes or throws.
    /// </summary>
    private async void BtnSalvar_Click(object? sender, EventArgs e)
    {
        try
        {
            DefinirOcupado(true);
            await _service.AlterarAsync(_usuario,_txtAtual.Text,_txtNova.Text,_txtConfirmacao.Text);
            MessageBox.Show("Senha alterada com sucesso.","Garriren Conecta",MessageBoxButtons.OK,MessageBoxIcon.Information);
            DialogResult=DialogResult.OK;Close();
        }
        catch(Exception exc){MessageBox.Show("Não foi possível alterar a senha.\n\n"+exc.Message,"Garriren Conecta",MessageBoxButtons.OK,MessageBoxIcon.Error);
            DefinirOcupado(false);
            _txtAtual.SelectAll();_txtAtual.Focus();}
        finally{DefinirOcupado(false);}
    }
    /// <summary>
    /// Toggles every input and both buttons together with the wait cursor, so no second save can
    /// start during a pending call.
    /// </summary>
    private void DefinirOcupado(bool ocupado)
    {_txtAtual.Enabled=!ocupado;_txtNova.Enabled=!ocupado;_txtConfirmacao.Enabled=!ocupado;_btnSalvar.Enabled=!ocupado;_btnCancelar.Enabled=!ocupado;UseWaitCursor=ocupado;}
}
