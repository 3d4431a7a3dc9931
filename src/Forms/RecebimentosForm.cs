/*
 * Shows the user's order notices as a pending or concluded list, and lets the user open an order's
 * PDF, conclude it or send it back to pending. Both action handlers call the service and then call
 * Atualizar, which rebuilds the grid from the service's in-memory Pedidos and restores the
 * selected order. Every action reads the order number from grid column 0 through Selecionado. The
 * "show concluded" checkbox sets which list is shown and which of the two action buttons is
 * enabled.
 */
using OFF.Data;
using OFF.Models;
using OFF.Repositories;
using OFF.Services;
using System.Net.Http;

namespace OFF.Forms;

public sealed class RecebimentosForm : BaseForm
{
    /// <summary>
    /// Holds the orders and performs the conclude and return-to-pending calls. The grid is rebuilt
    /// from its Pedidos list.
    /// </summary>
    private readonly AvisosPedidosService _service;
    private readonly SessaoUsuario _sessao;
    private readonly PedidoArquivoNuvemService _arquivos;
    private readonly Action? _abrirAuxiliares;
    private readonly DataGridView _grid = new();
    private readonly CheckBox _concluidos = new();
    private readonly Button _visto = new(), _devolver = new();
    /// <summary>
    /// Delegate for Atualizar, so outside code can refresh the list through AtualizarLista.
    /// </summary>
    private readonly Action _atualizar;
    public void AtualizarLista() => _atualizar();
    public RecebimentosForm(AvisosPedidosService service, SessaoUsuario sessao, 
        PedidoArquivoNuvemService arquivos, Action? abrirAuxiliares = null)
    {
        // Fails construction with UnauthorizedAccessException when the session is not enabled, so
        // no window is ever created for such users.
        if (!AvisosPedidosService.Habilitado(sessao)) throw new UnauthorizedAccessException();
        _service = service; _sessao = sessao; _arquivos = arquivos; _abrirAuxiliares = abrirAuxiliares;
        Text = "Garriren Conecta - Recebimentos";
        StartPosition = FormStartPosition.CenterParent;
        Size = new(1050, 580);
        MinimumSize = new(720, 420);
        Font = new("Segoe UI", 10);
        _grid.Dock = DockStyle.Fill; _grid.ReadOnly = true; _grid.AutoGenerateColumns = false;
        _grid.AllowUserToAddRows = false; _grid.AllowUserToDeleteRows = false;
        _grid.MultiSelect = false; _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // DataPropertyName values must match the property names of the anonymous rows built in
        // Atualizar. Numero must stay first, because column 0 is read as the order number.
        foreach (var c in new[] { ("Numero", "Pedido web", 22), ("Cliente", "Cliente", 40), 
            ("Representante", "Representante", 30), ("DataPedido", "Data do Pedido", 18), 
            ("Situacao", "Atendimento", 18) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = c.Item1,
                HeaderText = c.Item2, FillWeight = c.Item3 });

        var barra = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 64,
            Padding = new Padding(10),
            AutoScroll = true
        };
        var ver = new Button { Text = "VISUALIZAR / IMPRIMIR PDF", AutoSize = true, Height = 36 };
        _visto.Text = "CONCLUIR ATENDIMENTO"; _visto.AutoSize = true; _visto.Height = 36;
        _devolver.Text = "DEVOLVER AOS PENDENTES"; _devolver.AutoSize = true; _devolver.Height = 36;
        _concluidos.Text = "Mostrar concluídos"; _concluidos.AutoSize = true;
        var atualizar = new Button { Text = "RECARREGAR LISTA", AutoSize = true, Height = 36 };
        var aviso = new Label
        {
            Dock = DockStyle.Top,
            Height = 55,
            Padding = new Padding(10),
            Text = "Conclua o atendimento após conferir e encaminhar. Visualizar/imprimir não remove o pedido. Histórico local por até 61 dias; PDF na web por até 60 dias."
        };
        // The Fill grid is added first, so it only takes the space left after the top notice and
        // bottom bar are docked.
        Controls.Add(_grid);
        Controls.Add(aviso);
        Controls.Add(barra);
        // The extra strip is added last and docks topmost, above the notice. It only appears when
        // the caller supplied a callback to open it.
        if (_abrirAuxiliares is not null && AvisosPedidosService.Habilitado(_sessao))
        {
            var auxBtn = new Button
            {
                Text = "PEDIDOS AUXILIARES",
                AutoSize = true,
                Height = 32,
                Dock = DockStyle.Right
            };
            var stripAux = new Panel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(4) };
            auxBtn.Click += (_, _) => _abrirAuxiliares();
            stripAux.Controls.Add(auxBtn);
            Controls.Add(stripAux);
        }
        barra.Controls.AddRange([ver, _visto, _devolver, _concluidos, atualizar]);
        _atualizar = Atualizar;
        ver.Click += async (_, _) => await VisualizarPdfAsync();
        _visto.Click += async (_, _) =>
        {
            var n = Selecionado(); if (string.IsNullOrEmpty(n)) return;
            // The button is disabled while the call runs, so a second click cannot resend the same
            // order.
            try { _visto.Enabled = false; await service.MarcarVistoAsync(n); Atualizar(); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { _visto.Enabled = true; }
        };
        atualizar.Click += (_, _) => Atualizar();
        _concluidos.CheckedChanged += (_, _) => Atualizar();
        _devolver.Click += async (_, _) =>
        {
            var n = Selecionado();
            if (string.IsNullOrEmpty(n))
                return;
            try
            {
                _devolver.Enabled = false;
                await service.DefinirConcluidoAsync(n, false);
                Atualizar();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text);
            }
            finally
            {
                // Re-enabled only in the concluded view, which matches the rule set in Atualizar.
                _devolver.Enabled = _concluidos.Checked;
            }
        };
        Atualizar();
    }
    /// <summary>
    /// Remembers the current order number before rebuilding. For example, if order 123 is selected
    /// and the list is refilled, the row whose column 0 is 123 becomes current again. If that order
    /// left the list, the grid keeps its default current row.
    /// </summary>
    private void Atualizar()
    {
        var selecionado = Convert.ToString(_grid.CurrentRow?.Cells[0].Value);
        // Unchecked shows orders with Visto false (pending), and checked shows Visto true
        // (concluded). A missing order date shows as an empty cell.
        _grid.DataSource = _service.Pedidos.Where(p => p.Visto == _concluidos.Checked).Select(p => new
        {
            p.Numero,
            p.Cliente,
            p.Representante,
            DataPedido = p.DataPedido?.ToString("dd/MM/yyyy") ?? "",
            Situacao = p.Visto ? "Concluído" : "Pendente"
        }).ToList();
        // Concluding is only offered for pending orders, and returning only for concluded ones.
        _visto.Enabled = !_concluidos.Checked;
        _devolver.Enabled = _concluidos.Checked;
        foreach (DataGridViewRow row in _grid.Rows)
            if (Convert.ToString(row.Cells[0].Value) == selecionado)
            {
                _grid.CurrentCell = row.Cells[0];
                break;
            }
    }
    /// <summary>
    /// Returns an empty string when no row is current, and every caller then does nothing.
    /// </summary>
    private string Selecionado() =>
        Convert.ToString(_grid.CurrentRow?.Cells[0].Value) ?? "";
    private async Task VisualizarPdfAsync()
    {
        var numero = Selecionado();
        if (string.IsNullOrEmpty(numero)) return;
        // Opens the modal PDF window for the selected order. The window is disposed once it is
        // closed.
        using var janela = new PedidoArquivoNuvemForm(_sessao, _arquivos, numero);
        janela.ShowDialog(this);
    }
}
