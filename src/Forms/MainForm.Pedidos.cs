/*
 * Drives the orders area of the main window. It picks which action buttons each menu tab shows for
 * the current access profile, builds the order filter panel and grid, and loads the grid by
 * merging repository order summaries with auxiliary orders read from local SQLite. Order editor
 * windows are tracked in _pedidosAbertos so that a second request for the same local id brings the
 * existing window forward. Closing an editor reloads the list and, after a finalized order with
 * pending items, offers to transmit. Double-clicking a grid row sends auxiliary rows to a modal
 * editor and regular rows through AbrirPedidoAsync.
 */
using OFF.Data;
using OFF.Models;
using OFF.Repositories;
using OFF.Services;
using System.Drawing;
using System.Text.Json;

namespace OFF.Forms;

public partial class MainForm
{
    private void SelecionarAba(AbaMenu aba)
    {
        // A user limited to local clients is always moved to Cadastros, whatever tab was
        // requested. Their button list is replaced wholesale further down.
        var somenteClientesLocal = _contextoAcesso?.Autenticado.SomenteClientesLocal == true;
        if (somenteClientesLocal)
        {
            aba = AbaMenu.Cadastros;
        }

        // The consultation profile cannot reach the Pedidos tab, so a request for it lands on
        // Cadastros instead.
        if (_contextoAcesso?.Autenticado.PerfilConsulta == true && aba == AbaMenu.Pedidos)
        {
            aba = AbaMenu.Cadastros;
        }

        var cadastros = aba == AbaMenu.Cadastros;
        var pedidos = aba == AbaMenu.Pedidos;
        var relatorios = aba == AbaMenu.Relatorios;

        // The default arm covers every tab without its own arm, so Inicio and Sistema share the
        // same configuration-style button set.
        var botoesDaAba = aba switch
        {
            AbaMenu.Pedidos => new[] { _btnNovoPedido, _btnAuxiliares, btnAtualizar, btnDescarregar, btnSair },
            AbaMenu.Cadastros => new[] { btnClientes, btnAtualizar, btnDescarregar },
            AbaMenu.Relatorios => new[] { _btnCobranca, _botoesRelatorio[TipoRelatorioLocal.Clientes], _botoesRelatorio[TipoRelatorioLocal.Cobranca], _botoesRelatorio[TipoRelatorioLocal.Precos], btnAtualizar, btnDescarregar, btnSair },
            _ => new[] { btnConfiguracao, btnOperarComo, btnAtualizar, btnDescarregar, btnSair }
        };
        // Runs before the report button is prepended and before the local-clients override. The
        // filtered result only matters when that override does not apply.
        if (_contextoAcesso?.Autenticado.PerfilConsulta == true)
        {
            botoesDaAba = botoesDaAba.Where(b => b != _btnNovoPedido && b != btnOperarComo).ToArray();
        }

        if (relatorios)
        {
            // Prepending puts the order report button first in the action bar, ahead of the
            // per-tab report buttons.
            botoesDaAba = [_relatorioPedidos, .. botoesDaAba];
        }

        if (somenteClientesLocal)
        {
            // Discards everything computed above, including the consultation filter, and hides
            // three menu tabs. Cadastros stays the only reachable tab.
            botoesDaAba = [btnClientes, btnAtualizar, btnDescarregar, btnSair];
            btnMenuPedidos.Visible = btnMenuRelatorios.Visible = btnMenuSistema.Visible = false;
        }

        // The management panel needs both the Pedidos tab and management permission on the
        // authenticated user, not on the operated-as user.
        _painelGestao.Visible = pedidos && _contextoAcesso?.Autenticado.PodeGerenciarPedidos == true;

        // Layout is suspended so that clearing and re-adding every button triggers one relayout,
        // at ResumeLayout, instead of one per change. Clear only detaches the buttons, which are
        // fields reused on the next tab switch.
        flpAcoes.SuspendLayout();
        flpAcoes.Controls.Clear();
        foreach (var botao in botoesDaAba)
        {
            botao.Margin = new Padding(4, 2, 4, 2);
            // Width is the measured text plus 28 px, but never under 128. For example, text
            // measuring 150 px gives 178, and text measuring 80 px gives 128. Height is fixed at
            // 58.
            botao.Size = new Size(Math.Max(128, TextRenderer.MeasureText(botao.Text, botao.Font).Width + 28), 58);
            // The auxiliaries button is still added to the panel but hidden when the access
            // context hides opportunities and auxiliaries. Every other button is made visible.
            botao.Visible = botao != _btnAuxiliares || _contextoAcesso?.OcultarOportunidadesEAuxiliares != true;
            flpAcoes.Controls.Add(botao);
        }

        flpAcoes.ResumeLayout(true);
        _pnlGrupoAvisos.Visible = true;

        ConfigurarAba(btnMenuCadastros, cadastros);
        ConfigurarAba(btnMenuPedidos, pedidos);
        ConfigurarAba(btnMenuRelatorios, relatorios);
        ConfigurarAba(btnMenuSistema, aba == AbaMenu.Sistema);

        // Cadastros and Inicio have no arm of their own and show the default application title.
        lblTituloConteudo.Text = aba switch
        {
            AbaMenu.Pedidos => "Pedidos",
            AbaMenu.Relatorios => "Relatórios",
            AbaMenu.Sistema => "Sistema",
            _ => "Garriren Conecta"
        };
        // The other tabs reuse the title in lower case. For example, Relatorios yields a message
        // ending in "de relatórios para continuar."
        lblInstrucao.Text = aba == AbaMenu.Inicio
            ? "Selecione uma opção no menu para continuar."
            : $"Selecione uma opção de {lblTituloConteudo.Text.ToLowerInvariant()} para continuar.";
    }

    private async void BtnNovoPedido_Click(object? sender, EventArgs e)
    {
        // A new order goes through the base confirmation first. AbrirPedidoAsync with no id then
        // always opens a fresh editor.
        if (!ConfirmarBaseAntesDoPedido())
        {
            return;
        }

        await AbrirPedidoAsync();
    }

    private void AbrirAuxiliares(bool recebimentos)
    {
        // The two checks stop the dialog in different cases. The first applies when auxiliaries
        // are hidden for this access context, the second while an operation runs or any required
        // repository is missing.
        if (_contextoAcesso?.OcultarOportunidadesEAuxiliares == true)
        {
            return;
        }

        if (_operacaoEmAndamento || _contextoAcesso == null || _clienteRepository == null || _usuarioRepository == null)
        {
            return;
        }

        // Receivables mode checks the authenticated user against the notices service. The other
        // mode checks the operated-as user for order management permission.
        var operador = recebimentos ? _contextoAcesso.Autenticado : _contextoAcesso.EmOperacao;
        if (recebimentos ? !OFF.Services.AvisosPedidosService.Habilitado(operador) : !operador.PodeGerenciarPedidos)
        {
            return;
        }

        // The dialog is modal, and `using` disposes it as soon as ShowDialog returns.
        using var form = new PedidosPaForm(operador, _clienteRepository, _usuarioRepository, recebimentos);
        form.ShowDialog(this);
    }

    /// <summary>
    /// Works synchronously and returns a completed task. Permission is checked on the authenticated
    /// user. A null id always creates a new window, so several new orders can be open at once. A
    /// known id reuses its window.
    /// </summary>
    private Task AbrirPedidoAsync(long? pedidoIdLocal = null)
    {
        if (_contextoAcesso?.Autenticado.PodeGerenciarPedidos != true)
        {
            return Task.CompletedTask;
        }

        if (pedidoIdLocal.HasValue)
        {
            var pedidoAberto = _pedidosAbertos.FirstOrDefault(form => form.PedidoIdLocal == pedidoIdLocal.Value);
            if (pedidoAberto != null)
            {
                // Activate alone does not restore a minimized window, so the state is reset to
                // Normal first.
                if (pedidoAberto.WindowState == FormWindowState.Minimized)
                {
                    pedidoAberto.WindowState = FormWindowState.Normal;
                }

                pedidoAberto.Activate();
                pedidoAberto.BringToFront();
                return Task.CompletedTask;
            }
        }

        var pedidoForm = CriarPedidoForm(pedidoIdLocal);
        if (pedidoForm == null)
        {
            return Task.CompletedTask;
        }

        // The form is registered and subscribed before Show, so PedidoForm_FormClosed can always
        // find and remove it.
        _pedidosAbertos.Add(pedidoForm);
        pedidoForm.FormClosed += PedidoForm_FormClosed;
        pedidoForm.Show();

        return Task.CompletedTask;
    }

    private async void PedidoForm_FormClosed(object? sender, FormClosedEventArgs e)
    {
        if (sender is not PedidoForm pedidoForm)
        {
            return;
        }

        // Unsubscribing and removing from _pedidosAbertos come first, so a later request for the
        // same id opens a new window instead of activating a closed one.
        pedidoForm.FormClosed -= PedidoForm_FormClosed;
        _pedidosAbertos.Remove(pedidoForm);
        // PedidoFinalizado is read before Dispose so the value is captured before the form is
        // released.
        var pedidoFinalizado = pedidoForm.PedidoFinalizado;
        pedidoForm.Dispose();
        // The list reloads on every close, whether or not the order was finalized.
        await CarregarPedidosAsync();

        if (!pedidoFinalizado || _pedidoTransmissaoService == null)
        {
            return;
        }

        // The transmission prompt appears only for a finalized order when at least one order is
        // still pending.
        var pedidosPendentes = await _pedidoTransmissaoService.ContarPendentesAsync();
        if (pedidosPendentes <= 0)
        {
            return;
        }

        var resultadoTransmissao = MessageBox.Show(
            "Pedido finalizado com sucesso.\n\nDeseja transmitir os pedidos pendentes agora?",
            "Garriren Conecta - Transmitir pedido",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button1);

        if (resultadoTransmissao != DialogResult.Yes)
        {
            return;
        }

        await TransmitirClientesEPedidosAsync(false);
    }

    /// <summary>
    /// Returns null when any required repository or service is missing. Callers take null as a
    /// silent no-op.
    /// </summary>
    private PedidoForm? CriarPedidoForm(long? pedidoIdLocal = null, bool gerarRelatorioAoAbrir = false)
    {
        if (_contextoAcesso == null ||
            _clienteRepository == null ||
            _dadosRepository == null ||
            _parcelaReceberRepository == null ||
            _pedidoRepository == null ||
            _pedidoItemRepository == null ||
            _pedidoItemMontagemService == null ||
            _pedidoLinhaService == null ||
            _pedidoCalculoService == null ||
            _financeiroClienteService == null ||
            _pedidoFinalizacaoService == null ||
            _pedidoTransmissaoService == null)
        {
            return null;
        }

        return new PedidoForm(
            _contextoAcesso,
            _clienteRepository,
            _dadosRepository,
            _parcelaReceberRepository,
            _pedidoRepository,
            _pedidoItemRepository,
            _pedidoItemMontagemService,
            _pedidoLinhaService,
            _pedidoCalculoService,
            _financeiroClienteService,
            _pedidoFinalizacaoService,
            () => _baseDesatualizada || !_ultimaAtualizacao.HasValue || _ultimaAtualizacao.Value.Date < DateTime.Today,
            () => _ultimaAtualizacao,
            pedidoIdLocal,
            gerarRelatorioAoAbrir);
    }

    /// <summary>
    /// Builds the panel and attaches all handlers. Each call adds another layout to pnlConteudo and
    /// another set of handlers.
    /// </summary>
    private void ConfigurarPainelPedidos()
    {
        lblTituloConteudo.Visible = false;
        lblInstrucao.Visible = false;

        var layout = new TableLayoutPanel
        {
            ColumnCount = 1,
            RowCount = 3,
            Dock = DockStyle.Fill,
            Margin = new Padding(0),
            BackColor = Color.FromArgb(233, 234, 236)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // The layout has three rows: an 82 px filter band, the grid taking all remaining height,
        // and a 30 px footer.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 82f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));

        var filtros = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(243, 244, 246)
        };
        var titulo = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI", 18f, FontStyle.Bold),
            ForeColor = Color.FromArgb(31, 41, 55),
            Location = new Point(20, 10),
            Text = "Pedidos"
        };
        ConfigurarDataPedido(_dtpPedidosDe, new Point(84, 43));
        ConfigurarDataPedido(_dtpPedidosAte, new Point(245, 43));
        // Both dates start at today, so the first load shows only today's orders.
        _dtpPedidosDe.Value = DateTime.Today;
        _dtpPedidosAte.Value = DateTime.Today;
        var lblDe = CriarRotuloFiltro("De", new Point(20, 47));
        var lblAte = CriarRotuloFiltro("Até", new Point(207, 47));
        var lblStatus = CriarRotuloFiltro("Status", new Point(375, 47));
        _cboStatusPedido.DropDownStyle = ComboBoxStyle.DropDownList;
        _cboStatusPedido.Location = new Point(425, 43);
        _cboStatusPedido.Size = new Size(150, 25);
        _cboStatusPedido.DisplayMember = nameof(OpcaoStatusPedido.Descricao);
        _cboStatusPedido.DataSource = new List<OpcaoStatusPedido>
        {
            new("TODOS", null),
            new("RASCUNHO", StatusPedido.Rascunho),
            new("DIGITADO", StatusPedido.Digitado),
            new("TRANSFERIDO", StatusPedido.Transferido),
            new("IMPORTADO", StatusPedido.Importado),
            new("CANCELADO", StatusPedido.Cancelado),
            new("FATURADO", StatusPedido.Faturado)
        };
        _txtPesquisaPedido.Font = new Font("Segoe UI", 10f);
        _txtPesquisaPedido.Location = new Point(593, 43);
        _txtPesquisaPedido.PlaceholderText = "Pedido local ou web, cliente ou razão social";
        ConfigurarBotaoPainel(_btnPesquisarPedido, "PESQUISAR", Color.FromArgb(37, 39, 42));
        filtros.Controls.AddRange([titulo, lblDe, _dtpPedidosDe, lblAte, _dtpPedidosAte, lblStatus, _cboStatusPedido, _txtPesquisaPedido, _btnPesquisarPedido]);

        // Index 0 shows all orders, 1 only rows without Auxiliar, and 2 only rows with it.
        // CarregarPedidosAsync reads the same indices, so these positions must stay in this order.
        _cboTipoPedido.Items.AddRange(["Todos os pedidos", "Somente normais", "Somente auxiliares"]);
        _cboTipoPedido.SelectedIndex = 0;
        _cboTipoPedido.Location = new Point(200, 13);
        filtros.Controls.Add(_cboTipoPedido);
        _cboTipoPedido.SelectedIndexChanged += (_, _) => AplicarFiltroEOrdenacaoPedidos();

        void AjustarLarguraPesquisa()
        {
            // The search box stretches to 20 px short of the panel's right edge, with a floor of
            // 180. For example, a 1000 px panel with the box at 593 gives 387.
            _txtPesquisaPedido.Width = Math.Max(180, filtros.Width - _txtPesquisaPedido.Left - 20);
        }

        filtros.Resize += (_, _) => AjustarLarguraPesquisa();
        AjustarLarguraPesquisa();

        ConfigurarGridPedidos();

        var rodape = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(32, 33, 36) };
        _lblQuantidadePedidos.AutoSize = true;
        _lblQuantidadePedidos.ForeColor = Color.White;
        _lblQuantidadePedidos.Location = new Point(12, 7);
        _lblQuantidadePedidos.Text = "0 pedido(s)";
        rodape.Controls.Add(_lblQuantidadePedidos);

        layout.Controls.Add(filtros, 0, 0);
        layout.Controls.Add(_dgvPedidos, 0, 1);
        layout.Controls.Add(rodape, 0, 2);
        pnlConteudo.Controls.Add(layout);

        _btnPesquisarPedido.Click += async (_, _) => await CarregarPedidosAsync();
        _txtPesquisaPedido.KeyDown += async (_, e) =>
        {
            // SuppressKeyPress keeps Enter from reaching the text box after it starts a search.
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await CarregarPedidosAsync(); }
        };
        foreach (var picker in new[] { _dtpPedidosDe, _dtpPedidosAte })
        {
            // Marking Enter as an input key lets the date picker raise KeyDown for it instead of
            // treating it as a dialog key.
            picker.PreviewKeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.IsInputKey = true; } };
            picker.KeyDown += async (_, e) =>
            {
                if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await CarregarPedidosAsync(); }
            };
        }
        _dgvPedidos.ColumnHeaderMouseClick += DgvPedidos_ColumnHeaderMouseClick;
        _dgvPedidos.CellPainting += DgvPedidos_CellPainting;
        _dgvPedidos.CellFormatting += DgvPedidos_CellFormatting;
        _dgvPedidos.CellContentClick += DgvPedidos_CellContentClick;
        _dgvPedidos.CellDoubleClick += DgvPedidos_CellDoubleClick;
    }

    private void ConfigurarGridPedidos()
    {
        _dgvPedidos.Dock = DockStyle.Fill;
        // With auto-generation off, only the columns added below appear, each bound through its
        // DataPropertyName to PedidoResumo.
        _dgvPedidos.AutoGenerateColumns = false;
        _dgvPedidos.AllowUserToAddRows = false;
        _dgvPedidos.AllowUserToDeleteRows = false;
        _dgvPedidos.AllowUserToResizeRows = false;
        _dgvPedidos.ReadOnly = true;
        _dgvPedidos.MultiSelect = false;
        _dgvPedidos.RowHeadersVisible = false;
        _dgvPedidos.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _dgvPedidos.BackgroundColor = Color.White;
        _dgvPedidos.BorderStyle = BorderStyle.None;
        _dgvPedidos.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        _dgvPedidos.GridColor = Color.FromArgb(190, 195, 202);
        _dgvPedidos.EnableHeadersVisualStyles = false;
        _dgvPedidos.ColumnHeadersHeight = 34;
        _dgvPedidos.RowTemplate.Height = 30;
        _dgvPedidos.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Color.FromArgb(31, 41, 55),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold)
        };
        _dgvPedidos.DefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Color.White,
            ForeColor = Color.FromArgb(32, 33, 36),
            SelectionBackColor = Color.FromArgb(214, 188, 139),
            SelectionForeColor = Color.FromArgb(32, 33, 36),
            Padding = new Padding(4, 0, 4, 0)
        };
        _dgvPedidos.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Color.FromArgb(232, 236, 241)
        };
        _dgvPedidos.Columns.AddRange(
            CriarColunaPedido("NumeroLocal", "Pedido local", 135, alinhamento: DataGridViewContentAlignment.MiddleLeft),
            CriarColunaPedido("Tipo", "Tipo", 75, alinhamento: DataGridViewContentAlignment.MiddleLeft),
            CriarColunaPedido("NumeroWeb", "Pedido web", 110, alinhamento: DataGridViewContentAlignment.MiddleLeft),
            CriarColunaPedido("CodigoCliente", "Cliente", 80, alinhamento: DataGridViewContentAlignment.MiddleLeft),
            CriarColunaPedido("RazaoSocial", "Razão social", 300, true, alinhamento: DataGridViewContentAlignment.MiddleLeft),
            CriarColunaPedido("Cidade", "Município", 170, alinhamento: DataGridViewContentAlignment.MiddleLeft),
            CriarColunaPedido("Estado", "UF", 45, alinhamento: DataGridViewContentAlignment.MiddleLeft),
            CriarColunaPedido("DataPedido", "Data", 130, formato: "dd/MM/yyyy HH:mm", alinhamento: DataGridViewContentAlignment.MiddleLeft),
            CriarColunaPedido("TotalSemIpi", "Total s/IPI", 100, formato: "N2", alinhamento: DataGridViewContentAlignment.MiddleRight),
            CriarColunaPedido("ValorDesconto", "Desconto", 90, formato: "N2", alinhamento: DataGridViewContentAlignment.MiddleRight),
            CriarColunaPedido("ValorIpi", "IPI", 80, formato: "N2", alinhamento: DataGridViewContentAlignment.MiddleRight),
            CriarColunaPedido("TotalComIpi", "Total c/IPI", 100, formato: "N2", alinhamento: DataGridViewContentAlignment.MiddleRight),
            CriarColunaPedido("CodigoRepresentante", "Rep.", 55, alinhamento: DataGridViewContentAlignment.MiddleLeft),
            CriarColunaPedido("Status", "Status", 110, alinhamento: DataGridViewContentAlignment.MiddleLeft),
            CriarColunaEspaco("colEspacoAcoesInicio"),
            CriarColunaAcao("colRelatorioPedido", "", "PDF", 68),
            CriarColunaEspaco("colEspacoAcoesPdf"),
            CriarColunaAcao("colEmailPedido", "", null, 78),
            CriarColunaEspaco("colEspacoAcoesEmail"),
            CriarColunaAcao("colCopiarPedido", "", "COPIAR", 78),
            CriarColunaEspaco("colEspacoAcoesCopiar"),
            CriarColunaAcao("colCancelarPedido", "", null, 100));
        foreach (var coluna in _dgvPedidos.Columns.Cast<DataGridViewColumn>())
        {
            // Columns bound to a property sort programmatically through
            // DgvPedidos_ColumnHeaderMouseClick. Unbound columns cannot be sorted, which matches
            // the header and double-click handlers ignoring columns without a property name.
            coluna.SortMode = string.IsNullOrWhiteSpace(coluna.DataPropertyName)
                ? DataGridViewColumnSortMode.NotSortable
                : DataGridViewColumnSortMode.Programmatic;
        }
    }

    /// <summary>
    /// Loads the grid in several steps. Regular summaries come from the repository, filtered by the
    /// operated-as user, dates, search text and status. Local auxiliary orders are filtered here in
    /// memory the same way. The two sets are merged, narrowed by the type combo and re-sorted. Any
    /// failure is reported in a message box, and the button and cursor are always restored.
    /// </summary>
    private async Task CarregarPedidosAsync()
    {
        if (_contextoAcesso?.Autenticado.PodeGerenciarPedidos != true)
        {
            // Without management permission the list is emptied and the footer explains why, so no
            // stale rows stay visible.
            _pedidos = Array.Empty<PedidoResumo>();
            _dgvPedidos.DataSource = null;
            _lblQuantidadePedidos.Text = "Perfil de consultas: operações de pedidos não disponíveis.";
            return;
        }

        if (_contextoAcesso == null || _pedidoRepository == null)
        {
            return;
        }

        try
        {
            _btnPesquisarPedido.Enabled = false;
            UseWaitCursor = true;
            var status = (_cboStatusPedido.SelectedItem as OpcaoStatusPedido)?.Valor;
            _pedidos = await _pedidoRepository.ListarResumosAsync(
                _contextoAcesso.EmOperacao,
                _dtpPedidosDe.Value.Date,
                _dtpPedidosAte.Value.Date,
                _txtPesquisaPedido.Text,
                status);
            // Auxiliary orders are read through a new repository on a fresh connection factory for
            // each load.
            var auxiliares = await new PedidoPaLocalRepository(new SqliteConnectionFactory())
                .ListarAsync(_contextoAcesso.EmOperacao);
            var textoPesquisaAuxiliar = _txtPesquisaPedido.Text.Trim();
            var resumosAuxiliares = auxiliares
                .Select(PedidoPaLocalRepository.MontarResumo)
                .Where(a => (string.IsNullOrWhiteSpace(textoPesquisaAuxiliar) ||
                             (a.Auxiliar != null && BuscaPedidoPaService.Filtrar(new[] { a.Auxiliar }, textoPesquisaAuxiliar).Any())) &&
                            (status == null || a.Status == status.Value) &&
                            (_dtpPedidosDe.Value.Date <= _dtpPedidosAte.Value.Date
                                ? a.DataPedido.Date >= _dtpPedidosDe.Value.Date && a.DataPedido.Date <= _dtpPedidosAte.Value.Date
                                : a.DataPedido.Date >= _dtpPedidosAte.Value.Date && a.DataPedido.Date <= _dtpPedidosDe.Value.Date));
            // ToList materializes the merged sequence, so later filters and Count work on a fixed
            // list.
            _pedidos = _pedidos.Concat(resumosAuxiliares).ToList();
            if (_cboTipoPedido.SelectedIndex == 1) _pedidos = _pedidos.Where(a => a.Auxiliar is null).ToList();
            if (_cboTipoPedido.SelectedIndex == 2) _pedidos = _pedidos.Where(a => a.Auxiliar is not null).ToList();
            // Sorting after filtering keeps the user's chosen column and direction across reloads.
            AplicarOrdenacaoPedidos();
            await AtualizarGestaoAsync();
            // The N0 format groups thousands, so 1234 shows as "1,234" or "1.234" depending on
            // culture.
            _lblQuantidadePedidos.Text = $"{_pedidos.Count:N0} pedido(s) exibido(s)";
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Não foi possível carregar os pedidos.\n\n{ex.Message}", "Garriren Conecta", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _btnPesquisarPedido.Enabled = true;
            UseWaitCursor = false;
        }
    }

    private void DgvPedidos_ColumnHeaderMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
    {
        if (e.ColumnIndex < 0)
        {
            return;
        }

        var campo = _dgvPedidos.Columns[e.ColumnIndex].DataPropertyName;
        if (string.IsNullOrWhiteSpace(campo))
        {
            return;
        }

        // Clicking the current sort column flips the direction. A new column always starts
        // ascending. For example, clicking Data twice sorts by date descending.
        if (string.Equals(_campoOrdenacaoPedido, campo, StringComparison.Ordinal))
        {
            _ordenacaoPedidoCrescente = !_ordenacaoPedidoCrescente;
        }
        else
        {
            _campoOrdenacaoPedido = campo;
            _ordenacaoPedidoCrescente = true;
        }

        AplicarOrdenacaoPedidos();
    }

    private async void DgvPedidos_CellDoubleClick(object? sender, DataGridViewCellEventArgs e)
    {
        // Header clicks (row -1), unbound action columns and rows not bound to a PedidoResumo are
        // ignored.
        if (e.RowIndex < 0 || e.ColumnIndex < 0 ||
            string.IsNullOrWhiteSpace(_dgvPedidos.Columns[e.ColumnIndex].DataPropertyName) ||
            _dgvPedidos.Rows[e.RowIndex].DataBoundItem is not PedidoResumo pedido)
        {
            return;
        }

        if (pedido.Auxiliar != null)
        {
            if (_contextoAcesso?.OcultarOportunidadesEAuxiliares == true)
            {
                return;
            }

            if (_contextoAcesso == null || _clienteRepository == null)
            {
                return;
            }

            try
            {
                // Reference data is loaded fresh from local SQLite for each edit.
                var referencias = await new DadosAuxiliaresLocalRepository(new SqliteConnectionFactory()).CarregarAsync();
                // The JSON round trip builds a separate PedidoPa, so edits in the dialog do not
                // change the object behind the grid row until the list reloads.
                var copiaAuxiliar = JsonSerializer.Deserialize<PedidoPa>(JsonSerializer.Serialize(pedido.Auxiliar))!;
                using var form = new PedidoPaForm(copiaAuxiliar, _contextoAcesso.EmOperacao, _clienteRepository, new PedidoPaLocalRepository(new SqliteConnectionFactory()), referencias);
                form.ShowDialog(this);
                // The list reloads after the dialog closes, however it was closed, so saved
                // changes appear.
                await CarregarPedidosAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Pedido auxiliar");
            }

            return;
        }

        // Only drafts need the base confirmation, which receives the order id. Other statuses open
        // directly, and AbrirPedidoAsync reuses an already open window.
        if (pedido.Status == StatusPedido.Rascunho && !ConfirmarBaseAntesDoPedido(pedido.IdLocal))
        {
            return;
        }

        await AbrirPedidoAsync(pedido.IdLocal);
    }

}
