using OFF.Models;
using OFF.Repositories;

namespace OFF.Forms;

/// <summary>
/// Dialog through which an administrator deletes a user kept only on this machine.
/// </summary>
public sealed class ExcluirUsuarioLocalForm : BaseForm
{
    public ExcluirUsuarioLocalForm(SessaoUsuario administrador, UsuarioLocalRepository repository)
    {
        // Only an administrator session may open this dialog, as with the create dialog.
        if (!administrador.PerfilAdministrador) { throw new UnauthorizedAccessException(); }
        Text = "Garriren Conecta - Excluir usuário local"; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; AutoScaleMode = AutoScaleMode.Dpi; ClientSize = new(460, 360);
        TableLayoutPanel layout = new() { Dock = DockStyle.Fill, Padding = new(20), ColumnCount = 1, RowCount = 3 }; layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        ListBox usuarios = new() { Dock = DockStyle.Fill };
        layout.Controls.Add(new Label { Text = "Usuários locais desta base (os usuários da web não aparecem aqui).", AutoSize = true, Margin = new(0, 0, 0, 10) });
        layout.Controls.Add(usuarios);
        FlowLayoutPanel buttons = new() { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Margin = new(0, 18, 0, 0) };
        Button fechar = new() { Text = "Fechar", AutoSize = true, DialogResult = DialogResult.Cancel }; Button excluir = new() { Text = "Excluir usuário", AutoSize = true, Enabled = false };
        buttons.Controls.Add(fechar); buttons.Controls.Add(excluir); layout.Controls.Add(buttons); Controls.Add(layout);
        CancelButton = fechar;
        usuarios.SelectedIndexChanged += (_, _) => excluir.Enabled = usuarios.SelectedItem is string;
        async Task CarregarAsync()
        {
            try { usuarios.DataSource = (await repository.ListarExclusivosLocaisAsync(administrador)).ToList(); usuarios.ClearSelected(); excluir.Enabled = false; }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
        Shown += async (_, _) => await CarregarAsync();
        excluir.Click += async (_, _) =>
        {
            if (usuarios.SelectedItem is not string usuario) return;
            if (MessageBox.Show(this, $"Excluir o usuário local {usuario}?\n\nEle não poderá mais entrar neste computador.", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            excluir.Enabled = false;
            try { await repository.ExcluirExclusivoLocalAsync(administrador, usuario); MessageBox.Show(this, "Usuário local excluído.", Text); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            await CarregarAsync();
        };
    }
}
