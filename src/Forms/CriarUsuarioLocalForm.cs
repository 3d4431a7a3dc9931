/*
 * Modal dialog through which an administrator creates a local user account. The constructor
 * rejects a session without the administrator profile, then builds a single-column layout with
 * user, password and confirmation fields. The create button checks that both passwords match and
 * hands the work to the repository; success closes the dialog with OK, and any exception is shown
 * as a warning.
 */
using OFF.Models;
using OFF.Repositories;
namespace OFF.Forms;
public sealed class CriarUsuarioLocalForm : Form
{
    public CriarUsuarioLocalForm(SessaoUsuario administrador, UsuarioLocalRepository repository)
    {
        // Checked before any controls are built, so a non-administrator never sees the form.
        if (!administrador.PerfilAdministrador) { throw new UnauthorizedAccessException(); }
        Text="Garriren Conecta - Criar usuário local"; StartPosition=FormStartPosition.CenterParent; FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=MinimizeBox=false; AutoScaleMode=AutoScaleMode.Dpi; ClientSize=new(500,340);
        // Eight rows match the controls added in order below: the notice, three label/input pairs
        // and the button bar.
        TableLayoutPanel layout=new() { Dock=DockStyle.Fill, Padding=new(20), ColumnCount=1, RowCount=8 }; layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        TextBox usuario=new(){Dock=DockStyle.Fill,MaxLength=30}, senha=new(){Dock=DockStyle.Fill,MaxLength=128,UseSystemPasswordChar=true}, confirmar=new(){Dock=DockStyle.Fill,MaxLength=128,UseSystemPasswordChar=true};
        layout.Controls.Add(new Label{Text="Acesso a todos os clientes: consultar, cadastrar e alterar.\nDisponível nesta base local. Na web, as gravações usam WEB.",AutoSize=true,Margin=new(0,0,0,16)});
        layout.Controls.Add(new Label{Text="Usuário",AutoSize=true}); layout.Controls.Add(usuario);
        layout.Controls.Add(new Label{Text="Senha (mínimo de 8 caracteres)",AutoSize=true}); layout.Controls.Add(senha);
        layout.Controls.Add(new Label{Text="Confirmar senha",AutoSize=true}); layout.Controls.Add(confirmar);
        // RightToLeft places Cancel at the far right and the create button to its left.
        FlowLayoutPanel buttons=new(){AutoSize=true,Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,Margin=new(0,18,0,0)};
        Button cancelar=new(){Text="Cancelar",AutoSize=true,DialogResult=DialogResult.Cancel}; Button criar=new(){Text="Criar usuário",AutoSize=true}; buttons.Controls.Add(cancelar); buttons.Controls.Add(criar); layout.Controls.Add(buttons); Controls.Add(layout);
        AcceptButton=criar; CancelButton=cancelar;
        criar.Click += async (_,_) =>
        {
            // A mismatch returns before the button is disabled or the repository is called.
            if (senha.Text != confirmar.Text) { MessageBox.Show(this,"A confirmação da senha não confere.",Text,MessageBoxButtons.OK,MessageBoxIcon.Warning); return; }
            criar.Enabled=false;
            // The password fields are cleared only after the repository succeeds; on failure they
            // keep their text so the user can retry.
            try { await repository.CriarExclusivoLocalAsync(administrador,usuario.Text,senha.Text); senha.Clear(); confirmar.Clear(); MessageBox.Show(this,"Usuário local criado. Saia do programa e entre com o novo usuário e a senha definida.",Text); DialogResult=DialogResult.OK; Close(); }
            catch(Exception ex) { MessageBox.Show(this,ex.Message,Text,MessageBoxButtons.OK,MessageBoxIcon.Warning); }
            finally{criar.Enabled=true;}
        };
    }
}
