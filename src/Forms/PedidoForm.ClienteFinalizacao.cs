/*
 * Drives the customer and finalization side of the order form, keeping every control's enabled
 * state in line with whether the order is editable and saved. Choosing a customer goes through a
 * financial check, which may record a chosen handling and a snapshot on the order, before the
 * header is saved. A flashing alert on the financial button follows the customer's overdue status.
 * Finalizing runs outdated-base and commercial warnings, saves and validates the header, prunes
 * obsolete items and repeats the financial check. It then builds the final note, hands everything
 * to the finalization service, reports the numbers of the generated orders and closes the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using OFF.Data;
using OFF.Models;
using OFF.Repositories;
using OFF.Services;

namespace OFF.Forms;

public partial class PedidoForm : BaseForm
{
    /// <summary>
    /// Item entry, deletion, finalizing and the report all need a saved order (IdLocal &gt; 0), so
    /// a new order only allows header work until it is stored. Finalizing and the report also need
    /// at least one item with a quantity above zero. The header-change button stays enabled even on
    /// a read-only order.
    /// </summary>
    private void AplicarEditabilidade(bool editavel)
    {
        dgvResumo.Columns["colResumoExcluir"]!.Visible = editavel && _pedidoItemRepository != null && _contextoAcesso != null;
        AtualizarBotaoCabecalho();
        btnSelecionarCliente.Enabled = editavel;
        cboTipoVenda.Enabled = editavel;
        // The table choice is locked while sale type "05" is selected, even on an editable order.
        cboTabela.Enabled = editavel && cboTipoVenda.SelectedValue?.ToString() != "05";
        cboFormaPagamento.Enabled = editavel;
        cboCondicaoPagamento.Enabled = editavel;
        cboDesconto.Enabled = editavel;
        txtObservacao.ReadOnly = !editavel;
        _txtComprador.ReadOnly = !editavel;
        chkPedidoEspecial.Enabled = editavel;
        chkBrinde.Enabled = editavel;
        // Inclusion cannot be set while the gift box is checked.
        chkInclusao.Enabled = editavel && !chkBrinde.Checked;
        txtItem.Enabled = editavel && _pedido.IdLocal > 0;
        btnIncluirItem.Enabled = editavel && _pedido.IdLocal > 0;
        btnExcluirItem.Enabled = editavel && ObterLinhaSelecionada() != null;
        btnFinalizar.Enabled = editavel && _pedido.IdLocal > 0 && _itens.Any(i => i.QuantidadeTotal > 0);
        _btnFinalizarReduzido.Enabled = btnFinalizar.Enabled;
        _btnAlterarCabecalho.Enabled = true;
        _btnRelatorio.Enabled = _pedido.IdLocal > 0 && _itens.Any(i => i.QuantidadeTotal > 0);
    }

    /// <summary>
    /// Only sale models "01" and "02" are listed, plus "05" when the authenticated user may sell
    /// for export. The other models in the auxiliary data are dropped.
    /// </summary>
    private void ConfigurarOpcoesWeb(DadosAuxiliares dados)
    {
        var podeVenderExportacao = _contextoAcesso?.Autenticado.PodeVenderExportacao == true;
        cboTipoVenda.DisplayMember = nameof(OpcaoPedido.Descricao);
        cboTipoVenda.ValueMember = nameof(OpcaoPedido.Codigo);
        cboTipoVenda.DataSource = dados.ModelosPedido
            .Where(m => m.Codigo is "01" or "02" || (m.Codigo == "05" && podeVenderExportacao))
            .Select(m => new OpcaoPedido(m.Codigo, ObterDescricaoTipoVenda(m))).ToList();
        // Payment conditions display Exibicao, while sale types display Descricao.
        cboCondicaoPagamento.DisplayMember = nameof(OpcaoPedido.Exibicao);
        cboCondicaoPagamento.ValueMember = nameof(OpcaoPedido.Codigo);
        cboCondicaoPagamento.DataSource = dados.CondicoesPagamento.Select(c => new OpcaoPedido(c.Codigo, c.Descricao)).ToList();
    }

    private async void BtnSelecionarCliente_Click(object? sender, EventArgs e)
    {
        await SelecionarClienteAsync();
    }

    /// <summary>
    /// Returns true only when a customer was chosen, accepted by the financial check and the header
    /// was saved. Cancelling the picker, refusing the financial alert, missing repositories or any
    /// exception all return false.
    /// </summary>
    private async Task<bool> SelecionarClienteAsync()
    {
        if (_contextoAcesso == null || _clienteRepository == null) return false;

        // Turned off before the modal picker so the user gets a normal cursor while choosing.
        UseWaitCursor = false;

        using var form = new ClientePedidoSelecaoForm(_contextoAcesso.EmOperacao, _clienteRepository);
        if (form.ShowDialog(this) != DialogResult.OK || form.ClienteSelecionado == null) return false;

        try
        {
            UseWaitCursor = true;

            // The financial confirmation runs before AplicarCliente, so a customer refused here
            // never replaces the current one on the order.
            if (!await ConfirmarFinanceiroClienteAsync(form.ClienteSelecionado))
                return false;

            AplicarCliente(form.ClienteSelecionado);
            AtualizarTitulo();
            await AtualizarAlertaFinanceiroAsync();
            await SalvarCabecalhoAsync();
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Não foi possível selecionar o cliente e salvar o cabeçalho.\n\n" + ex.Message,
                "Garriren Conecta",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return false;
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    /// <summary>
    /// Needs every repository and an already selected customer; it opens the customer record by its
    /// local id and reloads nothing on the order afterwards.
    /// </summary>
    private void BtnCadastroCliente_Click(object? sender, EventArgs e)
    {
        if (_contextoAcesso == null || _clienteRepository == null || _dadosRepository == null
            || _parcelaRepository == null || _clienteSelecionado == null) return;

        using var form = new ClienteCadastroForm(
            _contextoAcesso.EmOperacao,
            _clienteRepository,
            _dadosRepository,
            _parcelaRepository,
            _clienteSelecionado.IdLocal);
        form.ShowDialog(this);
    }

    /// <summary>
    /// A customer without a web code cannot have its charges shown, so the click is ignored.
    /// </summary>
    private void BtnFinanceiroCliente_Click(object? sender, EventArgs e)
    {
        if (_contextoAcesso == null || _parcelaRepository == null || _clienteSelecionado == null
            || string.IsNullOrWhiteSpace(_clienteSelecionado.CodCliWeb)) return;

        using var form = new CobrancaForm(_contextoAcesso.EmOperacao, _parcelaRepository, _clienteSelecionado.CodCliWeb);
        form.ShowDialog(this);
    }

    /// <summary>
    /// Returns true without touching the order when the service or access context is missing. With
    /// no overdue installments, or for an administrator, it clears any previous handling and
    /// snapshot so stale data never follows a new customer. Otherwise the alert dialog must be
    /// confirmed. Its selected handling and a snapshot of the current summary are stored on the
    /// order, and cancelling returns false. confirmacaoFinal is only passed through to the dialog.
    /// </summary>
    private async Task<bool> ConfirmarFinanceiroClienteAsync(ClientePedidoResumo cliente, bool confirmacaoFinal = false)
    {
        if (_contextoAcesso == null || _financeiroClienteService == null) return true;

        var financeiro = await _financeiroClienteService.ObterResumoAsync(_contextoAcesso.EmOperacao, cliente.CodCliWeb);
        if (!financeiro.PossuiVencidas || _contextoAcesso.Autenticado.PerfilAdministrador)
        {
            _pedido.TratativaFinanceira = null;
            _pedido.FinanceiroSnapshot = null;
            return true;
        }

        using var dialog = new AlertaFinanceiroPedidoForm(financeiro, _pedido.TratativaFinanceira, confirmacaoFinal);
        if (dialog.ShowDialog(this) != DialogResult.OK) return false;
        _pedido.TratativaFinanceira = dialog.TratativaSelecionada;
        _pedido.FinanceiroSnapshot = financeiro.CriarSnapshot();
        return true;
    }

    /// <summary>
    /// Yields null when there is no service, access context or selected customer, so callers must
    /// treat null as "no overdue data".
    /// </summary>
    private async Task<ResumoFinanceiroCliente?> ObterResumoFinanceiroAsync()
    {
        return _contextoAcesso == null || _financeiroClienteService == null || _clienteSelecionado == null
            ? null
            : await _financeiroClienteService.ObterResumoAsync(_contextoAcesso.EmOperacao, _clienteSelecionado.CodCliWeb);
    }

    /// <summary>
    /// Any failure while reading the summary, or a null summary, leaves the button in its normal,
    /// non-flashing state.
    /// </summary>
    private async Task AtualizarAlertaFinanceiroAsync()
    {
        try
        {
            var financeiro = await ObterResumoFinanceiroAsync();
            _financeiroVencido = financeiro?.PossuiVencidas == true;
            if (_financeiroVencido)
            {
                _timerFinanceiro.Start();
                // Called once right away so the highlight shows without waiting for the first
                // timer interval.
                AlternarDestaqueFinanceiro();
            }
            else
            {
                PararDestaqueFinanceiro();
            }
        }
        catch
        {
            PararDestaqueFinanceiro();
        }
    }

    /// <summary>
    /// Each call flips between the highlight colors and the normal colors. Once the customer is no
    /// longer overdue, it stops the timer and restores the normal colors instead.
    /// </summary>
    private void AlternarDestaqueFinanceiro()
    {
        if (!_financeiroVencido)
        {
            PararDestaqueFinanceiro();
            return;
        }
        _destaqueFinanceiro = !_destaqueFinanceiro;
        btnFinanceiroCliente.BackColor = _destaqueFinanceiro ? Color.FromArgb(220, 38, 38) : Color.FromArgb(196, 160, 100);
        btnFinanceiroCliente.ForeColor = _destaqueFinanceiro ? Color.White : Color.FromArgb(32, 33, 36);
    }

    /// <summary>
    /// Resets both flags as well as the colors, so a later toggle starts again from the normal
    /// state.
    /// </summary>
    private void PararDestaqueFinanceiro()
    {
        _timerFinanceiro.Stop();
        _financeiroVencido = false;
        _destaqueFinanceiro = false;
        btnFinanceiroCliente.BackColor = Color.FromArgb(196, 160, 100);
        btnFinanceiroCliente.ForeColor = Color.FromArgb(32, 33, 36);
    }

    /// <summary>
    /// Only acts on saved, editable orders with all repositories available. The order is reloaded
    /// only when something was actually removed, so the removal dialog matches the stored data. A
    /// missing order throws, and finalization's catch reports it.
    /// </summary>
    private async Task RemoverItensObsoletosAsync()
    {
        if (_pedido.IdLocal <= 0 || !_pedido.Editavel || _pedidoItemRepository == null ||
            _pedidoRepository == null || _contextoAcesso == null) return;

        var resultado = await _pedidoItemRepository.RemoverObsoletosAsync(
            _pedido.IdLocal,
            _contextoAcesso);
        if (!resultado.PossuiRemocoes) return;

        _pedido = await _pedidoRepository.ObterPorIdAsync(_pedido.IdLocal) ??
            throw new InvalidOperationException("O pedido não foi encontrado.");
        using var dialog = new ItensObsoletosRemovidosForm(resultado);
        dialog.ShowDialog(this);
    }

    private async void BtnFinalizar_Click(object? sender, EventArgs e)
    {
        if (_pedidoFinalizacaoService == null || _contextoAcesso == null || _clienteSelecionado == null) return;
        // Finalizing is refused while the local base is outdated. With no recorded update, the
        // message reads "ainda não realizada" instead of a date.
        if (_baseDesatualizada?.Invoke() == true)
        {
            var ultima = _obterUltimaAtualizacao?.Invoke();
            var texto = ultima.HasValue ? ultima.Value.ToString("dd/MM/yyyy HH:mm") : "ainda não realizada";
            MessageBox.Show(
                "Não é possível finalizar o pedido porque a base local está desatualizada.\n\nÚltima atualização: " + texto + ".\n\nAtualize a base e tente novamente.",
                "Garriren Conecta - Base desatualizada",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        try
        {
            // Header fields are copied into the order first, so every check below reads the values
            // currently on screen.
            AtualizarPedidoPeloCabecalho();
            var representanteEspecial039 = _contextoAcesso.Autenticado.RepresentanteEspecial039;
            if (!await ConferirOportunidadesAsync(true)) return;
            var totalLiquidoNormal = CalcularTotalNormalSemIpi();
            var cienteFrete = false;
            // The freight question is skipped for the 039 representative, for municipalities
            // exempt from the minimum, and for inclusion, gift or special orders. Accepting it
            // sets cienteFrete, which later adds the freight note to the observation.
            if (!representanteEspecial039 &&
                !PedidoFreteService.IsentoMinimoPorMunicipio(_pedido.CidadeCliente, _pedido.EstadoCliente) &&
                !_pedido.Inclusao && !_pedido.Brinde && !_pedido.PedidoEspecial && totalLiquidoNormal < ValorMinimoFrete)
            {
                var resposta = MessageBox.Show(
                    $"O valor total do pedido não atingiu o valor mínimo {ValorMinimoFrete:C2}.\n\n" +
                    "Será cobrado frete.\n\nDeseja continuar?",
                    "Garriren Conecta - Valor mínimo do pedido",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);
                if (resposta != DialogResult.Yes) return;
                cienteFrete = true;
            }
            // A wholesale order ("02") warns when any item that counts as a model has fewer pieces
            // than QuantidadeMinimaAtacado. As with the other warnings here, No is the default
            // button and any answer but Yes aborts with nothing saved.
            if (!representanteEspecial039 && _pedido.TipoVendaCodigo == "02" &&
                _itens.Where(item => item.ContaComoModelo).Any(item => item.QuantidadeTotal < QuantidadeMinimaAtacado) &&
                MessageBox.Show(
                    "Esta venda está fora do parâmetro esperado para ATACADO: existem modelos com menos de 5 peças.\n\nDeseja continuar?",
                    "Garriren Conecta - Parâmetro de atacado",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

            var estadoCliente = _pedido.EstadoCliente?.Trim();
            // An individual customer (type "F") with a known state other than MG and a table
            // percentage below 10 triggers this warning; for example 8 triggers it while 10 does
            // not. A blank state never triggers it.
            var pessoaFisicaForaMg = !representanteEspecial039 &&
                string.Equals(_pedido.TipoPessoaCliente?.Trim(), "F", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(estadoCliente) &&
                !string.Equals(estadoCliente, "MG", StringComparison.OrdinalIgnoreCase) &&
                _pedido.TabelaPercentual < 10m;
            if (pessoaFisicaForaMg && MessageBox.Show(
                    "Esta venda está fora do parâmetro esperado: pessoa física fora de MG deve utilizar tabela com acréscimo mínimo de 10%.\n\nDeseja continuar?",
                    "Garriren Conecta - Parâmetro comercial",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            var ufsCentroOesteNorte = new[] { "AC", "AP", "AM", "PA", "RO", "TO", "GO", "RR", "DF", "MT", "MS" };
            var uf = estadoCliente?.ToUpperInvariant();
            // Excluding pessoaFisicaForaMg means a customer who already got the
            // individual-customer warning is never asked the regional one as well.
            if (!representanteEspecial039 && uf is not null && ufsCentroOesteNorte.Contains(uf) &&
                _pedido.TabelaPercentual < 10m && !pessoaFisicaForaMg &&
                MessageBox.Show("Esta venda está fora do parâmetro esperado: clientes do Centro-Oeste e Norte devem utilizar tabela com acréscimo mínimo de 10%.\n\nDeseja continuar?",
                    "Garriren Conecta - Parâmetro regional", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

            // From here on the form is busy and Finalizar is disabled. The finally block restores
            // both, including on the early return when the final financial dialog is cancelled.
            DefinirOcupadoItens(true);
            btnFinalizar.Enabled = false;
            if (_cabecalhoAlterado) await SalvarCabecalhoAsync();
            if (!representanteEspecial039)
            {
                // These validations are expected to throw to block finalization; the outer catch
                // shows their message.
                ValidarVendaExportacao(_pedido.TipoVendaCodigo, _pedido.EstadoCliente, _contextoAcesso.Autenticado);
                ValidarTabelaExportacao(_pedido.TipoVendaCodigo, _pedido.TabelaCodigo, _pedido.TabelaPercentual);
            }
            // Obsolete items are pruned and the order and items reloaded before the final
            // financial check and the service call, so the service receives current data.
            await RemoverItensObsoletosAsync();
            await RecarregarPedidoEItensAsync();
            var financeiro = await ObterResumoFinanceiroAsync();
            // This repeats the customer-selection check at finalization time with confirmacaoFinal
            // set. If overdue status appeared or vanished since the customer was chosen, the
            // handling and snapshot are updated or cleared to match.
            if (financeiro?.PossuiVencidas == true && !_contextoAcesso.Autenticado.PerfilAdministrador)
            {
                using var dialogoFinal = new AlertaFinanceiroPedidoForm(financeiro, _pedido.TratativaFinanceira, true);
                if (dialogoFinal.ShowDialog(this) != DialogResult.OK) return;
                _pedido.TratativaFinanceira = dialogoFinal.TratativaSelecionada;
                _pedido.FinanceiroSnapshot = financeiro.CriarSnapshot();
            }
            else
            {
                _pedido.TratativaFinanceira = null;
                _pedido.FinanceiroSnapshot = null;
            }

            // Export sales ("05") and the 039 representative never get the low-content question;
            // both then finalize with baixoTeor false.
            var baixoTeor = !representanteEspecial039 && _pedido.TipoVendaCodigo != "05" &&
                      MessageBox.Show("Pedido de baixo teor?", "Garriren Conecta - Finalizar pedido",
                          MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                          MessageBoxDefaultButton.Button2) == DialogResult.Yes;
            // Built from the freshly read summary and the freight acknowledgment gathered above.
            var observacaoFinal = MontarObservacaoFinal(financeiro, cienteFrete, representanteEspecial039);
            var resultadoFinalizacao = await _pedidoFinalizacaoService.FinalizarAsync(
                _pedido,
                _itens,
                baixoTeor,
                observacaoFinal,
                financeiro,
                _pedido.TratativaFinanceira,
                _contextoAcesso);
            // The service may split the order; one generated order shows a single number,
            // otherwise the count and every local number are listed. NumerosLocais only pads the
            // ids, so each order's own local number is read back.
            var numeros = await Task.WhenAll(resultadoFinalizacao.PedidosGerados.Select(async id => (await _pedidoRepository!.ObterPorIdAsync(id))!.NumeroLocal));
            MessageBox.Show(
                resultadoFinalizacao.PedidosGerados.Count == 1
                    ? $"Pedido {numeros[0]} finalizado com sucesso."
                    : $"O pedido foi dividido e finalizado em {resultadoFinalizacao.PedidosGerados.Count:N0} pedidos:\n\n{string.Join("\n", numeros)}",
                "Garriren Conecta",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            // Set only after the service succeeded and the numbers were shown.
            PedidoFinalizado = true;
            // Errors while looking for or opening the auxiliary order are caught here, so they
            // cannot be reported as a failed finalization of an order that is already finalized.
            try
            {
                if (_contextoAcesso != null && !_contextoAcesso.OcultarOportunidadesEAuxiliares && _pedido.PedidoUid.HasValue)
                {
                    var repAux = new OFF.Repositories.PedidoPaLocalRepository(new OFF.Data.SqliteConnectionFactory(null));
                    // Looks for an auxiliary order in status "N" linked by the order's uid. More
                    // than one match makes SingleOrDefault throw, which the inner catch reports.
                    var auxiliarVinculado = (await repAux.ListarAsync(_contextoAcesso.EmOperacao))
                        .SingleOrDefault(p => p.PedidoNormalUid == _pedido.PedidoUid && p.Status == "N");
                    if (auxiliarVinculado != null && MessageBox.Show(this,
                            "Deseja abrir o pedido auxiliar vinculado para finalizar também?",
                            "Pedido auxiliar", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                        await AbrirAuxiliarAsync();
                }
            }
            catch (Exception exAux)
            {
                MessageBox.Show(this, "Pedido normal finalizado. Não foi possível abrir o auxiliar: " + exAux.Message);
            }
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Não foi possível finalizar o pedido.\n\n" + ex.Message, "Garriren Conecta", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Close may already have disposed the form, so controls are only touched when it still
            // exists.
            if (!IsDisposed)
            {
                DefinirOcupadoItens(false);
                AplicarEditabilidade(_pedido.Editavel);
            }
        }
    }

    /// <summary>
    /// Each item is split into lines by the line service; lines with quantity zero are skipped and
    /// the rest are priced with the order's table and discount percentages. For example, an item
    /// giving two lines with quantities 4 and 0 adds only the first line's TotalSemIpi. Throws when
    /// either service is missing.
    /// </summary>
    private decimal CalcularTotalNormalSemIpi()
    {
        var servicoLinhas = _pedidoLinhaService ?? throw new InvalidOperationException("O serviço de linhas do pedido não está disponível.");
        var servicoCalculo = _pedidoCalculoService ?? throw new InvalidOperationException("O serviço de cálculo do pedido não está disponível.");
        return _itens.SelectMany(item => servicoLinhas.Agrupar(item)).Where(linha => linha.QuantidadeTotal > 0)
            .Sum(linha => servicoCalculo.CalcularLinha(linha, _pedido.TabelaPercentual,
                _pedido.DescontoPercentual).TotalSemIpi);
    }

    /// <summary>
    /// Joins paragraphs in a fixed order: financial alert, freight acknowledgment, wholesale
    /// discount note, then the user's own text, with a blank line between them. Returns null when
    /// there is nothing to write. For example, freight acknowledged on a "02" order with text
    /// "Entregar cedo" yields three paragraphs: FRETE, PEDIDO ATACADO, then "Entregar cedo".
    /// </summary>
    private string? MontarObservacaoFinal(ResumoFinanceiroCliente? financeiro, bool cienteFrete, bool representanteEspecial039)
    {
        var observacaoOriginal = NormalizarTexto(txtObservacao.Text);
        var linhas = new List<string>();
        // The alert is only written when a handling was chosen for overdue installments by a
        // non-administrator. It lists each overdue document with its installment, the totals, the
        // operator and the current time.
        if (financeiro?.PossuiVencidas == true && _pedido.TratativaFinanceira.HasValue && _contextoAcesso != null && !_contextoAcesso.Autenticado.PerfilAdministrador)
        {
            var parcelas = string.Join(" | ", financeiro.Vencidas.Select(p => p.Documento + " - " + p.ParcelaExibicao));
            linhas.Add("ALERTA FINANCEIRO: CLIENTE COM " + $"{financeiro.Vencidas.Count:N0} PARCELA(S) VENCIDA(S), " +
                                                      $"TOTAL {financeiro.TotalVencido:C2}, MAIS ANTIGA EM {financeiro.VencimentoMaisAntigo:dd/MM/yyyy}. " +
                                                      $"TRATATIVA: {_pedido.TratativaFinanceira.Value.ObterDescricao()} {parcelas}. " +
                                                      $"CONTINUIDADE CONFIRMADA POR {_contextoAcesso.EmOperacao.Usuario} EM {DateTime.Now:dd/MM/yyyy HH:mm}.");
        }

        // The freight and wholesale notes are skipped when the user's text already contains them,
        // ignoring case. Unlike the financial alert, they are not repeated when a note was already
        // added before.
        if (cienteFrete && !ContemObservacao(observacaoOriginal, "CIENTE DA COBRANÇA DE FRETE"))
        {
            var representante = _contextoAcesso?.EmOperacao.Usuario ?? _pedido.UsuarioOperacao;
            linhas.Add("FRETE: REPRESENTANTE " + $"{representante} CIENTE DA COBRANÇA " +
                       $"DE FRETE POR PEDIDO INFERIOR A {ValorMinimoFrete:C2} " + $"EM {DateTime.Now:dd/MM/yyyy HH:mm}.");
        }

        if (!representanteEspecial039 && _pedido.TipoVendaCodigo == "02" &&
            !ContemObservacao(observacaoOriginal, "PEDIDO ATACADO: APLICAR 20% DE DESCONTO NO FATURAMENTO."))
            linhas.Add("PEDIDO ATACADO: APLICAR 20% DE DESCONTO NO FATURAMENTO.");

        if (!string.IsNullOrWhiteSpace(observacaoOriginal))
            linhas.Add(observacaoOriginal);

        return linhas.Count > 0 ? string.Join("\r\n\r\n", linhas) : null;
    }

    /// <summary>
    /// A null observation counts as not containing the text.
    /// </summary>
    private static bool ContemObservacao(string? observacao, string texto)
    {
        return observacao?.Contains(texto, StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Editability follows the text box's ReadOnly state; the enlarged editor's text is copied back
    /// only when it was editable and the dialog returned OK.
    /// </summary>
    private void BtnAmpliarObservacao_Click(object? sender, EventArgs e)
    {
        var editavel = !txtObservacao.ReadOnly;
        using var dialog = new ObservacaoPedidoForm(txtObservacao.Text, editavel);
        if (dialog.ShowDialog(this) == DialogResult.OK && editavel)
            txtObservacao.Text = dialog.Observacao;
    }
}
