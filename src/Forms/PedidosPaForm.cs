/*
 * One list screen with two modes, chosen by the recebimentos flag. Local mode loads the user's
 * orders once into _pedidos, filters them in memory by the search text, and opens them in
 * PedidoPaForm on a JSON copy. Receipts mode queries the web repository on every load; the
 * checkbox decides whether concluded orders are included, and actions use the web number in the
 * first column. Toolbar actions run through the Botao helper, and every action that can change an
 * order reloads the list afterwards.
 */
using System.Diagnostics;
using System.Text.Json;
using OFF.Configuration;
using OFF.Data;
using OFF.Models;
using OFF.Repositories;
using OFF.Services;

namespace OFF.Forms;

/// <summary>
/// The auxiliary orders of the user being operated as: search, new, open and transmit. In receipts
/// mode it lists instead the auxiliary orders received on the web, to view their PDF and conclude
/// them; the web repository refuses users that AvisosPedidosService does not enable.
/// </summary>
public sealed class PedidosPaForm : BaseForm
{
    private readonly SessaoUsuario _sessao;
    private readonly ClienteLocalRepository _clientes;
    private readonly UsuarioLocalRepository _usuarios;
    private readonly bool _recebimentos;
    /// <summary>
    /// The one local repository, shared with each PedidoPaForm opened here and with the
    /// transmission service.
    /// </summary>
    private readonly PedidoPaLocalRepository _repository = new(new SqliteConnectionFactory());
    private readonly DataGridView _grid = new();
    private readonly TextBox _txtPesquisa = new();
    private readonly CheckBox _chkConcluidos = new();
    private readonly Label _lblQuantidade = new();
    /// <summary>
    /// Local-mode cache; typing in the search box filters it without reading the database again.
    /// </summary>
    private IReadOnlyList<PedidoPa> _pedidos = [];

    public PedidosPaForm(SessaoUsuario sessao, ClienteLocalRepository clientes, UsuarioLocalRepository usuarios, bool recebimentos)
    {
        _sessao = sessao; _clientes = clientes; _usuarios = usuarios; _recebimentos = recebimentos;
        Text = recebimentos ? "Garriren Conecta - Pedidos Auxiliares Recebidos" : "Garriren Conecta - Pedidos Auxiliares";
        StartPosition = FormStartPosition.CenterParent;
        Size = new(1150, 620);
        MinimumSize = new(800, 420);
        Font = new("Segoe UI", 10);
        _grid.Dock = DockStyle.Fill; _grid.ReadOnly = true; _grid.AutoGenerateColumns = false;
        _grid.AllowUserToAddRows = false; _grid.AllowUserToDeleteRows = false; _grid.RowHeadersVisible = false;
        _grid.MultiSelect = false; _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // Each tuple is bound property, header, width weight and format. In receipts mode Numero
        // must stay the first column, because NumeroRecebido reads cell 0.
        var colunas = recebimentos
            ? new[] { ("Numero", "Pedido web", 14, ""), ("Cliente", "Cliente", 40, ""), ("Representante", "Representante", 14, ""),
                ("DataPedido", "Data do pedido", 18, "dd/MM/yyyy HH:mm"), ("Situacao", "Atendimento", 14, "") }
            : new[] { ("Numero", "Pedido", 20, ""), ("Situacao", "Situação", 12, ""), ("Cliente", "Cliente", 36, ""),
                ("Cidade", "Município", 16, ""), ("CriadoEm", "Data", 14, "dd/MM/yyyy HH:mm"), ("Total", "Total", 11, "N2"),
                ("Vinculado", "Pedido vinculado", 16, ""), ("EmailStatus", "E-mail", 14, "") };
        foreach (var (campo, titulo, peso, formato) in colunas)
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = campo, HeaderText = titulo, FillWeight = peso,
                DefaultCellStyle = { Format = formato } });

        var topo = new Panel { Dock = DockStyle.Top, Height = 48, Padding = new(10) };
        _lblQuantidade.Dock = DockStyle.Right; _lblQuantidade.Width = 260; _lblQuantidade.TextAlign = ContentAlignment.MiddleRight;
        _txtPesquisa.Dock = DockStyle.Fill;
        _txtPesquisa.PlaceholderText = "Número, cliente, município ou pedido vinculado";
        _chkConcluidos.Text = "Mostrar concluídos"; _chkConcluidos.Dock = DockStyle.Left; _chkConcluidos.AutoSize = true;
        // Only one of the two is placed on screen: the search box in local mode, the "Mostrar
        // concluídos" checkbox in receipts mode.
        topo.Controls.Add(recebimentos ? _chkConcluidos : _txtPesquisa);
        topo.Controls.Add(_lblQuantidade);
        var barra = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new(10) };
        // Adds a toolbar button whose exceptions become a warning box, so every action below may
        // simply throw.
        Button Botao(string texto, Func<Task> acao)
        {
            var botao = new Button { Text = texto, AutoSize = true, Height = 36 };
            // The button is disabled while its action runs, so a double click cannot repeat it.
            botao.Click += async (_, _) =>
            {
                try { botao.Enabled = false; UseWaitCursor = true; await acao(); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                finally { botao.Enabled = true; UseWaitCursor = false; }
            };
            barra.Controls.Add(botao);
            return botao;
        }
        if (recebimentos)
        {
            Botao("VISUALIZAR / IMPRIMIR PDF", VisualizarRecebidoAsync);
            Botao("CONCLUIR ATENDIMENTO", ConcluirAsync);
        }
        else
        {
            // A new order carries the session's user and representative code. It is only stored if
            // it is saved in the order screen.
            Botao("NOVO PEDIDO AUXILIAR", () => AbrirAsync(new PedidoPa { Usuario = _sessao.Usuario, Representante = _sessao.CodRepr }));
            // With no row selected the button does nothing.
            Botao("ABRIR", () => Selecionado() is { } p ? AbrirAsync(p) : Task.CompletedTask);
            Botao("TRANSMITIR / REENVIAR E-MAIL", TransmitirAsync);
            // A header double-click has RowIndex -1 and is ignored. This path is not wrapped by
            // Botao, so it handles its own exceptions.
            _grid.CellDoubleClick += async (_, e) =>
            {
                if (e.RowIndex < 0 || Selecionado() is not { } p) return;
                try { await AbrirAsync(p); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            };
        }
        // Added last in both modes; load errors from it show through Botao's handler.
        Botao("RECARREGAR LISTA", CarregarAsync);
        var fechar = new Button { Text = "FECHAR", AutoSize = true, Height = 36, DialogResult = DialogResult.Cancel };
        barra.Controls.Add(fechar);
        CancelButton = fechar;

        Controls.Add(_grid);
        Controls.Add(topo);
        Controls.Add(barra);
        _txtPesquisa.TextChanged += (_, _) => AplicarFiltro();
        // Toggling the checkbox queries the web again, since concluded orders are only returned on
        // request.
        _chkConcluidos.CheckedChanged += async (_, _) => await CarregarComAvisoAsync();
        // The first load waits until the window is shown, so a slow or failing query does not
        // delay opening it.
        Shown += async (_, _) => await CarregarComAvisoAsync();
    }

    private async Task CarregarComAvisoAsync()
    {
        try { UseWaitCursor = true; await CarregarAsync(); }
        catch (Exception ex) { MessageBox.Show(this, "Não foi possível carregar os pedidos auxiliares.\n\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { UseWaitCursor = false; }
    }

    private async Task CarregarAsync()
    {
        if (_recebimentos)
        {
            var recebidos = await Web().RecebidosAsync(_sessao, _chkConcluidos.Checked);
            // Receipt rows are anonymous objects, so Selecionado returns null in this mode and the
            // actions use NumeroRecebido instead. Situacao is derived from Concluido.
            _grid.DataSource = recebidos.Select(r => new { r.Numero, r.Cliente, r.Representante, r.DataPedido, Situacao = r.Concluido ? "Concluído" : "Pendente" }).ToList();
            _lblQuantidade.Text = $"{recebidos.Count:N0} pedido(s)";
            return;
        }
        // Only local mode fills the cache; AplicarFiltro then rebuilds the grid from it.
        _pedidos = await _repository.ListarAsync(_sessao);
        AplicarFiltro();
    }

    private void AplicarFiltro()
    {
        if (_recebimentos) return;
        // BuscaPedidoPaService does the matching. The grid gets Linha wrappers, so each row keeps
        // a reference to its order.
        var lista = BuscaPedidoPaService.Filtrar(_pedidos, _txtPesquisa.Text).ToList();
        _grid.DataSource = lista.Select(p => new Linha(p)).ToList();
        _lblQuantidade.Text = $"{lista.Count:N0} pedido(s) exibido(s)";
    }

    private PedidoPa? Selecionado() => (_grid.CurrentRow?.DataBoundItem as Linha)?.Pedido;

    /// <summary>
    /// Only a boxed long in the first cell yields a number; any other value makes the calling
    /// action return without doing anything.
    /// </summary>
    private long? NumeroRecebido() => _grid.CurrentRow?.Cells[0].Value as long?;

    /// <summary>
    /// A new web repository on each call, built from the connection configuration as it is read at
    /// that moment.
    /// </summary>
    private static PedidoPaWebRepository Web() => new(new SqlConnectionFactory(new ConexaoConfigService().Ler()));

    /// <summary>
    /// The order screen edits a copy, so closing it without saving leaves the listed order as stored;
    /// the list is read again afterwards in any case.
    /// </summary>
    private async Task AbrirAsync(PedidoPa pedido)
    {
        var dados = await new DadosAuxiliaresLocalRepository(new SqliteConnectionFactory()).CarregarAsync();
        // The System.Text.Json round trip produces a separate object graph from the instance held
        // in _pedidos.
        var copia = JsonSerializer.Deserialize<PedidoPa>(JsonSerializer.Serialize(pedido))!;
        using (var form = new PedidoPaForm(copia, _sessao, _clientes, _repository, dados))
            form.ShowDialog(this);
        // Reloads after the dialog closes, whether or not anything was saved.
        await CarregarAsync();
    }

    /// <summary>
    /// A finalized order is transmitted and e-mailed; a transmitted one only has its e-mail sent again.
    /// </summary>
    private async Task TransmitirAsync()
    {
        if (Selecionado() is not { } pedido) return;
        // Unlike the order screen, transmission here works on the listed instance itself.
        var servico = new PedidoPaTransmissaoService(_repository, Web(), _clientes, _usuarios);
        try
        {
            if (pedido.Status == "T") await servico.EnviarEmailAsync(pedido, _sessao);
            else await servico.TransmitirAsync(pedido, _sessao);
            MessageBox.Show(this, $"Pedido auxiliar {pedido.Numero} transmitido (web {pedido.NumeroWeb}) e e-mail enviado.", Text);
        }
        finally { await CarregarAsync(); }
    }

    private async Task VisualizarRecebidoAsync()
    {
        if (NumeroRecebido() is not { } numero) return;
        // Download, temp-file write and viewer start errors all reach Botao's warning box. The
        // GUID keeps repeated views of the same number from clashing.
        var pdf = await Web().BaixarAsync(_sessao, numero);
        var caminho = Path.Combine(Path.GetTempPath(), $"Garriren-Auxiliar-{numero}-{Guid.NewGuid():N}.pdf");
        File.WriteAllBytes(caminho, pdf);
        Process.Start(ArquivoExterno.Abrir(caminho));
    }

    private async Task ConcluirAsync()
    {
        if (NumeroRecebido() is not { } numero) return;
        // After concluding, the reload drops the order from the list unless concluded orders are
        // being shown.
        await Web().ConcluirAsync(_sessao, numero);
        await CarregarAsync();
    }

    /// <summary>One grid row; it keeps the order it shows.</summary>
    private sealed class Linha(PedidoPa pedido)
    {
        public PedidoPa Pedido => pedido;
        public string Numero => pedido.Numero;
        public string Situacao => pedido.Situacao;
        /// <summary>
        /// An order without a client shows an empty cell.
        /// </summary>
        public string Cliente => pedido.ClienteId > 0 ? $"{pedido.Cliente.CodCliWeb} - {pedido.ClienteNome}" : "";
        public string Cidade => pedido.Cidade;
        public DateTime CriadoEm => pedido.CriadoEm;
        public decimal Total => pedido.Total;
        public string Vinculado => pedido.PedidoNormalNumeroLocal ?? "";
        /// <summary>
        /// The e-mail status is only shown for transmitted orders.
        /// </summary>
        public string EmailStatus => pedido.Status == "T" ? pedido.EmailStatus : "";
    }
}
