/*
 * Lists the backups stored in the cloud for an administrative key and downloads a chosen one as a
 * local package file. LISTAR sends the key to BackupNuvemService and binds the returned records to
 * the grid. Selecting a row enables the download, which asks for a destination, downloads through
 * the same service and then has BackupLocalService validate the saved package. Both operations
 * share DefinirOcupado around their awaits and report any exception in a message box.
 */
using OFF.Services;

namespace OFF.Forms;

public sealed class BackupNuvemForm : Form
{
    private readonly BackupNuvemService _service;
    private readonly BackupLocalService _backupLocalService;
    /// <summary>
    /// The key is read at each list and download call, so editing it between the two sends the new
    /// text with the download.
    /// </summary>
    private readonly TextBox _txtChave = new() { UseSystemPasswordChar = true };
    private readonly DataGridView _grid = new();
    private readonly Button _btnListar = new();
    private readonly Button _btnBaixar = new();

    public BackupNuvemForm(BackupNuvemService service, BackupLocalService backupLocalService)
    {
        _service = service;
        _backupLocalService = backupLocalService;
        Text = "Garriren Conecta - Backups na nuvem";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(850, 460);
        ClientSize = new Size(980, 560);
        Font = new Font("Segoe UI", 9F);

        var topo = new TableLayoutPanel { Dock = DockStyle.Top, Height = 58, ColumnCount = 3, Padding = new Padding(10) };
        topo.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        topo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        topo.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
        topo.Controls.Add(new Label { Text = "Chave administrativa:", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        _txtChave.Dock = DockStyle.Fill;
        topo.Controls.Add(_txtChave, 1, 0);
        _btnListar.Text = "LISTAR";
        _btnListar.Dock = DockStyle.Fill;
        topo.Controls.Add(_btnListar, 2, 0);

        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        // Columns are declared by hand and bound by property name, so the grid shows only these
        // six properties of BackupNuvemRemoto, in this order.
        _grid.AutoGenerateColumns = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(BackupNuvemRemoto.Representante), HeaderText = "Rep.", Width = 55 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(BackupNuvemRemoto.Computador), HeaderText = "Computador", Width = 190 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(BackupNuvemRemoto.Usuario), HeaderText = "Usuário", Width = 120 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(BackupNuvemRemoto.CriadoEm), HeaderText = "Criado em", Width = 145, DefaultCellStyle = new DataGridViewCellStyle { Format = "dd/MM/yyyy HH:mm" } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(BackupNuvemRemoto.RecebidoEm), HeaderText = "Recebido em", Width = 145, DefaultCellStyle = new DataGridViewCellStyle { Format = "dd/MM/yyyy HH:mm" } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(BackupNuvemRemoto.Arquivo), HeaderText = "Arquivo", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });

        var fundo = new Panel { Dock = DockStyle.Bottom, Height = 60 };
        _btnBaixar.Text = "BAIXAR BACKUP SELECIONADO";
        _btnBaixar.Size = new Size(250, 38);
        _btnBaixar.Location = new Point(15, 11);
        _btnBaixar.Enabled = false;
        fundo.Controls.Add(_btnBaixar);

        // Docking lays out the last-added controls first, so the top strip and bottom panel claim
        // their edges and the grid, added first, fills what remains.
        Controls.Add(_grid);
        Controls.Add(fundo);
        Controls.Add(topo);

        _btnListar.Click += async (_, _) => await ListarAsync();
        _btnBaixar.Click += async (_, _) => await BaixarAsync();
        // Enables the download button only while the current row is bound to a remote backup
        // record, so BaixarAsync has a selection to work with.
        _grid.SelectionChanged += (_, _) => _btnBaixar.Enabled = _grid.CurrentRow?.DataBoundItem is BackupNuvemRemoto;
    }

    private async Task ListarAsync()
    {
        try
        {
            DefinirOcupado(true);
            var resultado = await _service.ListarAsync(_txtChave.Text);
            // Binds a list copy of the result; an empty result clears the grid and also shows an
            // information message.
            _grid.DataSource = resultado.ToList();
            if (resultado.Count == 0)
            {
                MessageBox.Show("Nenhum backup foi encontrado na nuvem.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            DefinirOcupado(false);
        }
    }

    private async Task BaixarAsync()
    {
        // The record is taken before the dialog opens, so the download uses the row that was
        // current when the button was clicked.
        if (_grid.CurrentRow?.DataBoundItem is not BackupNuvemRemoto remoto) return;
        // Suggests a name joining representative, computer and remote file name, e.g.
        // representative 7, computer PC01 and file backup1 give 7-PC01-backup1; AddExtension
        // appends .offbackup when the user types a name without an extension.
        using var dialogo = new SaveFileDialog
        {
            Filter = "Backup do Garriren Conecta (*.offbackup)|*.offbackup",
            FileName = $"{remoto.Representante}-{remoto.Computador}-{remoto.Arquivo}",
            DefaultExt = "offbackup",
            AddExtension = true
        };
        if (dialogo.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            DefinirOcupado(true);
            await _service.BaixarAsync(remoto, _txtChave.Text, dialogo.FileName);
            // Validation reads the file just written at the chosen path, and the message shows the
            // computer and creation time from the package's manifest rather than from the grid
            // row.
            var validado = await _backupLocalService.ValidarPacoteAsync(dialogo.FileName);
            MessageBox.Show(
                $"Backup baixado e validado com sucesso.\n\n" +
                $"Computador: {validado.Manifesto.Computador}\n" +
                $"Criado em: {validado.Manifesto.CriadoEm:dd/MM/yyyy HH:mm:ss}\n" +
                $"Arquivo: {dialogo.FileName}",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            DefinirOcupado(false);
        }
    }

    private void DefinirOcupado(bool ocupado)
    {
        UseWaitCursor = ocupado;
        _btnListar.Enabled = !ocupado;
        // Recomputes the download button from the current row instead of restoring its earlier
        // state, so after a listing it follows whichever row the new data source left current.
        _btnBaixar.Enabled = !ocupado && _grid.CurrentRow?.DataBoundItem is BackupNuvemRemoto;
    }
}
