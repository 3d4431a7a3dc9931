/*
 * Dialog for fetching order PDFs from the web. The constructor builds a top bar with a number
 * field and three buttons, a read-only two-column grid and a status line. Once the form is shown,
 * it lists the received PDFs when the number is blank. Listing reads the administrative key from
 * the connection settings, while downloading and opening pass the user session to the service.
 * Each action disables the controls while it runs and re-enables them in a finally block, and any
 * exception is shown in a message box.
 */
using OFF.Configuration;
using OFF.Models;
using OFF.Services;

namespace OFF.Forms;

/// <summary>
/// Order PDFs kept on the web: lists what the web received, downloads the PDF of a number to a
/// chosen file or opens it in the default viewer. Opened with a number, it opens that PDF at once.
/// </summary>
public sealed class PedidoArquivoNuvemForm : BaseForm
{
    private readonly SessaoUsuario _sessao;
    private readonly PedidoArquivoNuvemService _servico;
    /// <summary>
    /// Both download actions read the trimmed text of this field, whether it was typed, passed to
    /// the constructor or copied from a grid row.
    /// </summary>
    private readonly TextBox _txtNumero = new() { MaxLength = 12 };
    private readonly DataGridView _grid = new();
    private readonly Label _lblSituacao = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
    private readonly Button _btnListar = new() { Text = "LISTAR RECEBIDOS", Dock = DockStyle.Fill };
    private readonly Button _btnBaixar = new() { Text = "BAIXAR PDF...", Dock = DockStyle.Fill };
    private readonly Button _btnAbrir = new() { Text = "ABRIR PDF", Dock = DockStyle.Fill };

    public PedidoArquivoNuvemForm(SessaoUsuario sessao, PedidoArquivoNuvemService servico, string numero)
    {
        // Same rule as the download itself, checked before any control is built.
        if (!sessao.PodeAcessarPdfs) throw new UnauthorizedAccessException("Seu perfil não permite acessar os PDFs da web.");
        // The service instance is used only for the pending count and last error; listing and
        // downloading go through static calls.
        _sessao = sessao; _servico = servico;
        Text = "Garriren Conecta - PDFs de pedidos na web";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(640, 420);
        ClientSize = new Size(760, 520);
        Font = new Font("Segoe UI", 9F);

        // Five cells in one row: the label, the number field taking all remaining width, and three
        // fixed-width buttons.
        var topo = new TableLayoutPanel { Dock = DockStyle.Top, Height = 58, ColumnCount = 5, Padding = new Padding(10) };
        topo.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        topo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        topo.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
        topo.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        topo.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        topo.Controls.Add(new Label { Text = "Pedido web:", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
        _txtNumero.Dock = DockStyle.Fill; _txtNumero.Text = numero;
        topo.Controls.Add(_txtNumero, 1, 0);
        topo.Controls.Add(_btnListar, 2, 0);
        topo.Controls.Add(_btnBaixar, 3, 0);
        topo.Controls.Add(_btnAbrir, 4, 0);

        // With automatic columns off, only the two declared columns appear, and their
        // DataPropertyName values must match the property names of the anonymous rows built in
        // ListarAsync.
        _grid.Dock = DockStyle.Fill; _grid.ReadOnly = true; _grid.AutoGenerateColumns = false;
        _grid.AllowUserToAddRows = false; _grid.AllowUserToDeleteRows = false;
        _grid.MultiSelect = false; _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Numero", HeaderText = "Pedido web", Width = 160 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Recebido", HeaderText = "Recebido em", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, DefaultCellStyle = new DataGridViewCellStyle { Format = "dd/MM/yyyy HH:mm:ss" } });

        var fundo = new Panel { Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(10, 0, 10, 0) };
        fundo.Controls.Add(_lblSituacao);

        // The Fill grid is added first so the top and bottom panels claim their edges.
        Controls.Add(_grid);
        Controls.Add(fundo);
        Controls.Add(topo);
        // Enter in the number field runs ABRIR PDF.
        AcceptButton = _btnAbrir;

        // Selecting a row copies its number into the field, so the download buttons act on that
        // row; a cell whose value is not a string leaves the field unchanged.
        _grid.SelectionChanged += (_, _) => { if (_grid.CurrentRow?.Cells[0].Value is string n) _txtNumero.Text = n; };
        _btnListar.Click += async (_, _) => await ListarAsync();
        _btnBaixar.Click += async (_, _) => await BaixarAsync();
        _btnAbrir.Click += async (_, _) => await AbrirAsync();
        // A number of only spaces trims to empty and therefore lists instead of opening.
        Shown += async (_, _) => { if (_txtNumero.Text.Trim().Length == 0) await ListarAsync(); else await AbrirAsync(); };
        ExibirPendentes();
    }

    /// <summary>PDFs of this computer still waiting to go up, and the last upload error.</summary>
    private void ExibirPendentes() =>
        _lblSituacao.Text = $"PDFs deste computador aguardando envio: {_servico.ContarPendentes():N0}" +
            (_servico.UltimoErro is null ? "" : " — último erro: " + _servico.UltimoErro);

    private async Task ListarAsync()
    {
        try
        {
            DefinirOcupado(true);
            // The key is read again on every listing, so a changed setting applies without
            // reopening the form.
            var consulta = await PedidoArquivoNuvemService.ListarRecebidosAsync(new ConexaoConfigService().Ler().ChaveAdministrativaPdfs, null);
            // Rows are sorted newest first, and Recebido is converted from Unix seconds to local
            // time: 3600 becomes one hour after the epoch in the local zone. ToList gives the grid
            // a list it can bind to.
            _grid.DataSource = consulta.Pedidos.OrderByDescending(p => p.Recebido)
                .Select(p => new { p.Numero, Recebido = DateTimeOffset.FromUnixTimeSeconds(p.Recebido).LocalDateTime }).ToList();
            // An empty result is still bound, which clears rows from a previous listing before the
            // notice appears.
            if (consulta.Pedidos.Count == 0)
                MessageBox.Show(this, "Nenhum PDF de pedido foi encontrado na web.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { DefinirOcupado(false); ExibirPendentes(); }
    }

    private async Task BaixarAsync()
    {
        var numero = _txtNumero.Text.Trim();
        using var dialogo = new SaveFileDialog
        {
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = $"Pedido-{numero}.pdf",
            DefaultExt = "pdf",
            AddExtension = true
        };
        // The save dialog comes before the busy state, so cancelling it returns without touching
        // the controls.
        if (dialogo.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            DefinirOcupado(true);
            await PedidoArquivoNuvemService.BaixarAsync(numero, dialogo.FileName, _sessao);
            MessageBox.Show(this, "PDF salvo em:\n" + dialogo.FileName, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { DefinirOcupado(false); }
    }

    /// <summary>Downloads to a temporary file and hands it to the default PDF viewer.</summary>
    private async Task AbrirAsync()
    {
        try
        {
            DefinirOcupado(true);
            // A new GUID per opening keeps a PDF still open in a viewer from being overwritten;
            // the temporary files are not removed here.
            var destino = Path.Combine(Path.GetTempPath(), $"OFF-pedido-web-{Guid.NewGuid():N}.pdf");
            await PedidoArquivoNuvemService.BaixarAsync(_txtNumero.Text.Trim(), destino, _sessao);
            // The viewer is started only after the download has finished writing the file.
            PedidoPdfService.Abrir(destino);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { DefinirOcupado(false); }
    }

    /// <summary>
    /// All three actions call this with true before awaiting and with false in finally, so the
    /// controls come back even after an error.
    /// </summary>
    private void DefinirOcupado(bool ocupado)
    {
        UseWaitCursor = ocupado;
        // Disabling the buttons and the field blocks a second click from starting an overlapping
        // request while one is awaited.
        _btnListar.Enabled = _btnBaixar.Enabled = _btnAbrir.Enabled = _txtNumero.Enabled = !ocupado;
    }
}
