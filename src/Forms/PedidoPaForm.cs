/*
 * Edits one PedidoPa object in place. Header controls write into it through Alterar, and the
 * catalogue control changes quantities directly, then calls back to refresh the grid and total.
 * Preencher is the one place that copies the order into the controls and decides what is enabled.
 * It runs at construction, after a client is picked, and after every save and transmission
 * attempt. The status codes "N", "D" and "T" select the available actions. SalvarAsync sets the
 * status before storing and puts it back if the store fails.
 */
using System.Diagnostics;
using OFF.Configuration;
using OFF.Data;
using OFF.Models;
using OFF.Repositories;
using OFF.Services;

namespace OFF.Forms;

/// <summary>
/// One auxiliary-products order: client and negotiation header, quantities picked on the catalogue
/// pages, save, finalize, PDF and transmission. A linked order takes its client and negotiation from
/// the normal order, so only its observation and quantities are edited here.
/// </summary>
public sealed class PedidoPaForm : BaseForm
{
    /// <summary>
    /// The form changes this instance directly; PedidosPaForm.AbrirAsync hands in a JSON copy, so
    /// unsaved edits stay out of its list.
    /// </summary>
    private readonly PedidoPa _pedido;
    private readonly SessaoUsuario _sessao;
    /// <summary>
    /// When null, Preencher disables client selection, SelecionarClienteAsync returns at once, and
    /// TransmitirAsync builds its own local client repository.
    /// </summary>
    private readonly ClienteLocalRepository? _clientes;
    private readonly PedidoPaLocalRepository _repository;
    private readonly DadosAuxiliares _dados;
    private readonly CatalogoPaControl _catalogo;
    private readonly DataGridView _grid = new();
    private readonly Label _lblNumero = new(), _lblCliente = new(), _lblTotal = new();
    private readonly TextBox _txtComprador = new(), _txtObservacao = new();
    private readonly ComboBox _cboTipoVenda = new(), _cboCondicao = new();
    private readonly Button _btnCliente = new(), _btnSalvar = new(), _btnFinalizar = new(), _btnPdf = new(),
        _btnTransmitir = new(), _btnCatalogo = new(), _btnFechar = new();
    /// <summary>
    /// _carregando is true only while Preencher writes into the controls, so the change handlers
    /// neither write back nor mark edits. _alterado is set by any edit and cleared only by a
    /// successful save; it drives the discard prompt on close.
    /// </summary>
    private bool _carregando, _alterado;

    public PedidoPaForm(PedidoPa pedido, SessaoUsuario sessao, ClienteLocalRepository? clientes,
        PedidoPaLocalRepository repository, DadosAuxiliares dados)
    {
        _pedido = pedido; _sessao = sessao; _clientes = clientes; _repository = repository; _dados = dados;
        Text = "Garriren Conecta - Pedido Auxiliar";
        StartPosition = FormStartPosition.CenterParent;
        Size = new(1320, 860);
        MinimumSize = new(1000, 640);
        Font = new("Segoe UI", 9F);

        var cabecalho = new Panel { Dock = DockStyle.Top, Height = 150, BackColor = Color.White };
        _lblNumero.Font = new("Segoe UI", 12F, FontStyle.Bold);
        _lblNumero.SetBounds(12, 8, 1200, 26);
        _lblCliente.SetBounds(12, 42, 760, 22);
        _btnCliente.Text = "SELECIONAR CLIENTE";
        _btnCliente.SetBounds(780, 38, 170, 30);
        var rotulos = new[] { ("Comprador", 12), ("Tipo de venda", 280), ("Condição de pagamento", 580) };
        foreach (var (texto, x) in rotulos)
            cabecalho.Controls.Add(new Label { Text = texto, AutoSize = true, Location = new(x, 74) });
        _txtComprador.SetBounds(12, 92, 255, 24);
        // The buyer box takes no more characters than CompradorPedidoValidacao.Limite.
        _txtComprador.MaxLength = CompradorPedidoValidacao.Limite;
        _cboTipoVenda.SetBounds(280, 92, 285, 24);
        _cboCondicao.SetBounds(580, 92, 370, 24);
        foreach (var cbo in new[] { _cboTipoVenda, _cboCondicao })
        {
            // DropDownList only accepts listed entries. DisplayMember shows Descricao, while
            // SelectedItem stays the whole OpcaoCadastro that the change handlers read code and
            // description from.
            cbo.DropDownStyle = ComboBoxStyle.DropDownList;
            cbo.DisplayMember = nameof(OpcaoCadastro.Descricao);
        }
        cabecalho.Controls.Add(new Label { Text = "Observação", AutoSize = true, Location = new(965, 38) });
        _txtObservacao.Multiline = true;
        _txtObservacao.ScrollBars = ScrollBars.Vertical;
        _txtObservacao.MaxLength = 4000;
        _txtObservacao.SetBounds(965, 56, 330, 84);
        _txtObservacao.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        cabecalho.Controls.AddRange([_lblNumero, _lblCliente, _btnCliente, _txtComprador, _cboTipoVenda, _cboCondicao, _txtObservacao]);

        // Every quantity change made on the catalogue is already in the order; the grid and total
        // are refreshed from it.
        _catalogo = new CatalogoPaControl(_pedido, () => { _alterado = true; AtualizarItens(); }) { Dock = DockStyle.Fill };
        _grid.Dock = DockStyle.Fill; _grid.ReadOnly = true; _grid.AutoGenerateColumns = false;
        _grid.AllowUserToAddRows = false; _grid.AllowUserToDeleteRows = false; _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.BackgroundColor = Color.White;
        // Each tuple is the bound property, header, relative width weight and display format.
        // "0.###" shows at most three decimals without trailing zeros (2.5 shows as "2.5"), and N2
        // shows two decimals with group separators.
        foreach (var (campo, titulo, peso, formato) in new[] { ("Codigo", "Código", 22, ""), ("Descricao", "Descrição", 45, ""),
                     ("Unidade", "Un.", 9, ""), ("Quantidade", "Qtde.", 12, "0.###"), ("Preco", "Unitário", 14, "N2"), ("Total", "Total", 14, "N2") })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = campo, HeaderText = titulo, FillWeight = peso,
                DefaultCellStyle = { Format = formato } });
        _lblTotal.Dock = DockStyle.Bottom; _lblTotal.Height = 30; _lblTotal.TextAlign = ContentAlignment.MiddleRight;
        _lblTotal.Font = new("Segoe UI", 11F, FontStyle.Bold);
        var itens = new Panel { Dock = DockStyle.Fill };
        itens.Controls.Add(_grid);
        itens.Controls.Add(_lblTotal);
        var corpo = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        corpo.ColumnStyles.Add(new(SizeType.Percent, 58F));
        corpo.ColumnStyles.Add(new(SizeType.Percent, 42F));
        corpo.RowStyles.Add(new(SizeType.Percent, 100F));
        corpo.Controls.Add(_catalogo, 0, 0);
        corpo.Controls.Add(itens, 1, 0);

        // With RightToLeft flow the first button added sits at the right edge, so FECHAR ends up
        // rightmost and CATÁLOGO EM PDF leftmost.
        var botoes = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, Padding = new(8), FlowDirection = FlowDirection.RightToLeft };
        foreach (var (botao, texto) in new[] { (_btnFechar, "FECHAR"), (_btnTransmitir, "TRANSMITIR"), (_btnPdf, "VISUALIZAR PDF"),
                     (_btnFinalizar, "FINALIZAR"), (_btnSalvar, "SALVAR"), (_btnCatalogo, "CATÁLOGO EM PDF") })
        {
            botao.Text = texto; botao.AutoSize = true; botao.Height = 36; botao.MinimumSize = new(120, 36);
            botao.FlatStyle = FlatStyle.Flat; botao.Font = new("Segoe UI", 9F, FontStyle.Bold);
            botoes.Controls.Add(botao);
        }
        _btnSalvar.BackColor = Color.FromArgb(196, 160, 100);

        // WinForms docks the last-added controls first, so the button bar and header claim their
        // edges before corpo fills what remains.
        Controls.Add(corpo);
        Controls.Add(cabecalho);
        Controls.Add(botoes);

        // The data sources are bound before any change handler is attached, so the selection the
        // combos make on binding does not overwrite the order or mark it changed.
        _cboTipoVenda.DataSource = Opcoes(_dados.ModelosPedido.Select(m => new OpcaoCadastro(m.Codigo, m.Descricao)), _pedido.TipoVendaCodigo, _pedido.TipoVendaDescricao);
        _cboCondicao.DataSource = Opcoes(_dados.CondicoesPagamento, _pedido.CondPagCodigo, _pedido.CondPagDescricao);
        // Every header handler goes through Alterar, so the values Preencher loads are not written
        // back or counted as edits.
        _txtComprador.TextChanged += (_, _) => Alterar(() => _pedido.Comprador = _txtComprador.Text);
        _txtObservacao.TextChanged += (_, _) => Alterar(() => _pedido.Observacao = _txtObservacao.Text);
        _cboTipoVenda.SelectedIndexChanged += (_, _) => Alterar(() =>
        {
            if (_cboTipoVenda.SelectedItem is OpcaoCadastro o) { _pedido.TipoVendaCodigo = o.Codigo; _pedido.TipoVendaDescricao = o.Descricao; }
        });
        _cboCondicao.SelectedIndexChanged += (_, _) => Alterar(() =>
        {
            if (_cboCondicao.SelectedItem is OpcaoCadastro o) { _pedido.CondPagCodigo = o.Codigo; _pedido.CondPagDescricao = o.Descricao; }
        });
        _btnCliente.Click += async (_, _) => await SelecionarClienteAsync();
        _btnSalvar.Click += async (_, _) =>
        {
            if (await SalvarAsync("N")) MessageBox.Show(this, $"Pedido auxiliar {_pedido.Numero} salvo.", Text);
        };
        _btnFinalizar.Click += async (_, _) => await FinalizarAsync();
        _btnPdf.Click += async (_, _) => await VisualizarPdfAsync();
        _btnTransmitir.Click += async (_, _) => await TransmitirAsync();
        _btnCatalogo.Click += (_, _) => Abrir(() => CatalogoPaArquivoService.ObterArquivo());
        _btnFechar.Click += (_, _) => Close();
        // A new order with no client opens the client picker straight away, as a new normal order does.
        Shown += async (_, _) =>
        {
            // _btnCliente.Enabled is true only for an unlinked draft with a client repository, so
            // finalized, transmitted and linked orders do not open the picker.
            if (_pedido.ClienteId <= 0 && _btnCliente.Enabled) await SelecionarClienteAsync();
        };
        FormClosing += (_, e) =>
        {
            // Only a draft with unsaved edits asks; any answer other than Yes cancels the close.
            if (_alterado && _pedido.Status == "N" && MessageBox.Show(this, "Descartar as alterações do pedido auxiliar?", Text,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                e.Cancel = true;
        };
        Preencher();
    }

    /// <summary>
    /// The order's own code and description stand in the list in place of the local entry, so the combo
    /// shows what the order holds (a linked order carries the normal order's wording).
    /// </summary>
    private static List<OpcaoCadastro> Opcoes(IEnumerable<OpcaoCadastro> lista, string codigo, string descricao)
    {
        // The local entry with the order's code is dropped and the order's own pair is put first.
        // Example: the list [01 Venda, 02 Bonificação] with an order holding "01"/"VENDA PRAZO"
        // gives [01 VENDA PRAZO, 02 Bonificação]. With an empty code nothing is inserted.
        var opcoes = lista.Where(o => o.Codigo != codigo).ToList();
        if (codigo.Length > 0) opcoes.Insert(0, new(codigo, descricao));
        return opcoes;
    }

    private void Alterar(Action aplicar)
    {
        // Ignores control events raised while Preencher is loading values, so loading never counts
        // as an edit.
        if (_carregando) return;
        aplicar();
        _alterado = true;
    }

    /// <summary>
    /// Shows the order and enables what its state allows: a draft is edited, a finalized order is
    /// transmitted, and a transmitted order whose e-mail did not go out can send it again.
    /// </summary>
    private void Preencher()
    {
        _carregando = true;
        var rascunho = _pedido.Status == "N";
        // A linked order (PedidoNormalUid set) takes client, buyer and negotiation from the normal
        // order, so only an unlinked draft may edit them. The observation only needs the order to
        // be a draft.
        var livre = rascunho && _pedido.PedidoNormalUid is null;
        _lblNumero.Text = $"{_pedido.Numero} - {_pedido.Situacao}"
                          + (_pedido.PedidoNormalNumeroLocal is null ? "" : " - vinculado ao pedido " + _pedido.PedidoNormalNumeroLocal)
                          + (_pedido.Status == "T" ? " - e-mail: " + _pedido.EmailStatus : "");
        _lblCliente.Text = _pedido.ClienteId > 0
            ? $"Cliente: {_pedido.Cliente.CodCliWeb} - {_pedido.ClienteNome} ({_pedido.Cidade} - {_pedido.Cliente.Estado})"
            : "Cliente: não selecionado";
        _txtComprador.Text = _pedido.Comprador ?? "";
        _txtObservacao.Text = _pedido.Observacao;
        // The cast matches the List that Opcoes returns. With no matching code the selection is
        // null and the combo shows nothing; the resulting event is ignored because _carregando is
        // set.
        _cboTipoVenda.SelectedItem = ((List<OpcaoCadastro>)_cboTipoVenda.DataSource!).FirstOrDefault(o => o.Codigo == _pedido.TipoVendaCodigo);
        _cboCondicao.SelectedItem = ((List<OpcaoCadastro>)_cboCondicao.DataSource!).FirstOrDefault(o => o.Codigo == _pedido.CondPagCodigo);
        _btnCliente.Enabled = livre && _clientes is not null;
        _txtComprador.ReadOnly = !livre;
        _cboTipoVenda.Enabled = _cboCondicao.Enabled = livre;
        _txtObservacao.ReadOnly = !rascunho;
        _btnSalvar.Enabled = _btnFinalizar.Enabled = rascunho;
        _btnTransmitir.Text = _pedido.Status == "T" ? "REENVIAR E-MAIL" : "TRANSMITIR";
        // Transmission is offered for a finalized order, or for a transmitted one whose
        // EmailStatus is not "Enviado"; the latter only resends the e-mail.
        _btnTransmitir.Enabled = _pedido.Status == "D" || (_pedido.Status == "T" && _pedido.EmailStatus != "Enviado");
        // The flag is cleared before AtualizarItens, which touches no header control.
        _carregando = false;
        AtualizarItens();
    }

    private void AtualizarItens()
    {
        // The grid binds to a fresh list on every refresh, so it always shows the order's current
        // items.
        _grid.DataSource = null;
        _grid.DataSource = _pedido.Itens.ToList();
        _lblTotal.Text = $"{_pedido.Itens.Count:N0} item(ns)   TOTAL: {_pedido.Total:C2}   (sem desconto e sem IPI)";
        // Pushes the order's quantities back into the catalogue, so its fields agree with the
        // order after a reload through Preencher.
        _catalogo.AtualizarQuantidades();
    }

    private async Task SelecionarClienteAsync()
    {
        if (_clientes is null) return;
        using var form = new ClientePedidoSelecaoForm(_sessao, _clientes);
        // Cancelling the picker, or confirming without a selection, leaves the order untouched.
        if (form.ShowDialog(this) != DialogResult.OK || form.ClienteSelecionado is not { } resumo) return;
        try
        {
            // A client missing from the local base is raised before any field is assigned, so the
            // order stays as it was and only the warning is shown.
            var cliente = await _clientes.ObterPorIdAsync(resumo.IdLocal) ?? throw new InvalidOperationException("Cliente não encontrado.");
            // The negotiation starts from the client's defaults, as a new normal order does.
            var modelo = _dados.ModelosPedido.FirstOrDefault(m => m.Codigo == (resumo.ModeloPedido ?? "01"));
            var condicao = _dados.CondicoesPagamento.FirstOrDefault(c => c.Codigo == resumo.CondPag);
            _pedido.ClienteId = cliente.IdLocal; _pedido.Cliente = cliente; _pedido.Cidade = resumo.Municipio ?? "";
            // The client's contact becomes the buyer, trimmed and upper-cased; a null contact
            // gives an empty buyer.
            _pedido.Comprador = resumo.Contato?.Trim().ToUpperInvariant() ?? "";
            _pedido.TipoVendaCodigo = modelo?.Codigo ?? ""; _pedido.TipoVendaDescricao = modelo?.Descricao ?? "";
            _pedido.CondPagCodigo = condicao?.Codigo ?? ""; _pedido.CondPagDescricao = condicao?.Descricao ?? "";
            _alterado = true;
            // Preencher updates the combos and label without Alterar firing, because _carregando
            // is set during the refresh.
            Preencher();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Saves with the given status; a refused save puts the previous status back, so the screen still
    /// shows what is stored.
    /// </summary>
    private async Task<bool> SalvarAsync(string status)
    {
        // The status is stored together with the order, so it is set before the call and restored
        // if the repository throws.
        var anterior = _pedido.Status;
        try
        {
            UseWaitCursor = true;
            _pedido.Status = status;
            await _repository.SalvarAsync(_pedido, _sessao);
            _alterado = false;
            return true;
        }
        catch (Exception ex)
        {
            _pedido.Status = anterior;
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        finally
        {
            UseWaitCursor = false;
            // Runs on both paths, so the buttons follow the new status after success (for example
            // "D" disables save and finalize) or the restored one after a failure.
            Preencher();
        }
    }

    private async Task FinalizarAsync()
    {
        // SalvarAsync only runs after a Yes, and a failed save ends here before the transmission
        // question.
        if (MessageBox.Show(this, "Finalizar o pedido auxiliar? Depois de finalizado ele não pode mais ser alterado.", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes || !await SalvarAsync("D"))
            return;
        if (MessageBox.Show(this, $"Pedido auxiliar {_pedido.Numero} finalizado. Deseja transmitir agora?", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            await TransmitirAsync();
    }

    /// <summary>
    /// A finalized order is transmitted and then e-mailed; a transmitted one only has its e-mail sent
    /// again.
    /// </summary>
    private async Task TransmitirAsync()
    {
        try
        {
            UseWaitCursor = true;
            // The button stays off during the call; Preencher in finally enables it again
            // according to the resulting status.
            _btnTransmitir.Enabled = false;
            // A new service is built on each call. The web repository uses the connection read
            // from ConexaoConfigService, and a local client repository is created when the form
            // got none.
            var servico = new PedidoPaTransmissaoService(_repository, new PedidoPaWebRepository(new SqlConnectionFactory(new ConexaoConfigService().Ler())),
                _clientes ?? new ClienteLocalRepository(new SqliteConnectionFactory()), new UsuarioLocalRepository(new SqliteConnectionFactory()));
            // Status "T" only resends the e-mail; any other status goes through the full
            // transmission.
            if (_pedido.Status == "T") await servico.EnviarEmailAsync(_pedido, _sessao);
            else await servico.TransmitirAsync(_pedido, _sessao);
            MessageBox.Show(this, $"Pedido auxiliar {_pedido.Numero} transmitido (web {_pedido.NumeroWeb}) e e-mail enviado.", Text);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            UseWaitCursor = false;
            Preencher();
        }
    }

    /// <summary>
    /// A transmitted order shows the PDF kept at transmission, with its web number; any other is drawn
    /// from the screen as it is.
    /// </summary>
    private async Task VisualizarPdfAsync()
    {
        // If reading or generating fails, the method returns before any file is written.
        var pdf = Array.Empty<byte>();
        try
        {
            // A transmitted order reads the stored PDF, and a null result becomes the warning
            // below. Any other order is generated from the in-memory object, unsaved edits
            // included.
            pdf = _pedido.Status == "T"
                ? await _repository.LerPdfAsync(_pedido, _sessao) ?? throw new InvalidDataException("PDF local indisponível.")
                : PedidoPaPdfService.Gerar(_pedido);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        Abrir(() =>
        {
            // Each view gets its own temp file: spaces in the number become hyphens and a 32-digit
            // GUID is appended. For example, "PA 12" becomes "Garriren-Auxiliar-PA-12-<guid>.pdf".
            var caminho = Path.Combine(Path.GetTempPath(), $"Garriren-Auxiliar-{_pedido.Numero.Replace(' ', '-')}-{Guid.NewGuid():N}.pdf");
            File.WriteAllBytes(caminho, pdf);
            return caminho;
        });
    }

    /// <summary>Opens a file with the viewer the system has registered for it.</summary>
    private void Abrir(Func<string> arquivo)
    {
        // The path producer runs inside the try, so a failure writing or locating the file shows
        // the same warning as a failure to start the viewer.
        try { Process.Start(ArquivoExterno.Abrir(arquivo())); }
        catch (Exception ex) { MessageBox.Show(this, "Não foi possível abrir o PDF.\n\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
}
