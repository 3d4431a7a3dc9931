/*
 * Handles the main form's synchronization work: updating the local base, transmitting pending
 * clients and orders, and deciding whether the window may close. The update handler first resolves
 * pending clients through a dialog (transmit, discard or go back). It then runs the update
 * service, refreshes notices, orders and catalogues, sends pending PDFs and, if requested, opens a
 * deferred order. Transmission is shared by the transmit button and the closing handler, which
 * relies on its boolean result. Long operations are bracketed by DefinirOcupado(true) and
 * DefinirOcupado(false) in finally blocks. The flags _abrirPedidoAposAtualizacao,
 * _fechamentoAutorizado and _operacaoEmAndamento carry state between these handlers.
 */
using OFF.Configuration;
using OFF.Data;
using OFF.Models;
using OFF.Repositories;
using OFF.Services;
using System.Drawing.Drawing2D;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace OFF.Forms;

public partial class MainForm : BaseForm
{
    private async void BtnAtualizar_Click(object? sender, EventArgs e)
    {
        // When any required service is missing, the handler returns without showing any message.
        if (_contextoAcesso == null || _atualizacaoService == null || _descarregamentoService == null)
        {
            return;
        }

        bool haviaPendencias;
        // The result is kept because later, when pending clients were just handled through the
        // dialog, the update proceeds without the extra yes/no confirmation.
        try { haviaPendencias = await _descarregamentoService.ExistemPendenciasAsync(); }
        catch (Exception ex)
        {
            CancelarAberturaAposAtualizacao();
            MessageBox.Show("Não foi possível verificar os clientes pendentes.\n\n" + ex.Message,
                            "Garriren Conecta", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        if (haviaPendencias)
        {
            using var pendenciasForm = new PendenciasForm(true);
            pendenciasForm.ShowDialog(this);

            // Retornar abandons the update, Transmitir sends the pending clients, and any other
            // choice discards them before the update starts.
            if (pendenciasForm.AcaoSelecionada == AcaoPendencias.Retornar)
            {
                CancelarAberturaAposAtualizacao();
                return;
            }

            try
            {
                // The busy state is released in finally and taken again before the update itself,
                // so the buttons are briefly re-enabled between the two phases.
                DefinirOcupado(true);

                if (pendenciasForm.AcaoSelecionada == AcaoPendencias.Transmitir)
                {
                    ExibirStatus("Transmitindo clientes pendentes antes da atualização...", StatusVisual.Processando);
                    var resultadoPendencias = await _descarregamentoService.ExecutarAsync();
                    ExibirStatus(FormatarResultadoTransmissao(resultadoPendencias) + " — " + FormatarDuracao(resultadoPendencias.DuracaoMs), StatusVisual.Sucesso);
                }
                else
                {
                    await _descarregamentoService.DescartarPendenciasAsync();
                }
            }
            catch (Exception ex)
            {
                ExibirStatus("Falha ao tratar clientes pendentes.", StatusVisual.Erro);
                MessageBox.Show(
                    "Não foi possível tratar os clientes pendentes.\n\n" + ex.Message,
                    "Garriren Conecta",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                CancelarAberturaAposAtualizacao();
                return;
            }
            finally
            {
                DefinirOcupado(false);
            }
        }

        // The confirmation is skipped when the pending dialog was already shown, or when an order
        // is waiting to be opened after this update.
        if (!haviaPendencias && !_abrirPedidoAposAtualizacao)
        {
            var confirmarAtualizacao = MessageBox.Show(
                "Deseja realizar a atualização?",
                "Garriren Conecta",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button1);

            if (confirmarAtualizacao != DialogResult.Yes)
            {
                CancelarAberturaAposAtualizacao();
                return;
            }
        }

        DefinirOcupado(true);
        ExibirStatus("Atualizando a base...", StatusVisual.Processando);

        try
        {
            // The result carries whether the user is still active, the imported order numbers, the
            // client counters, the cut-off shown as last update, and the duration in milliseconds.
            var resultado = await _atualizacaoService.ExecutarAsync(_contextoAcesso.Autenticado.Usuario);

            // An inactive user loses local access: the local database and connection file are
            // deleted and the application exits, so nothing below runs.
            if (!resultado.UsuarioAtivo)
            {
                CancelarAberturaAposAtualizacao();
                InvalidarAcessoLocal();
                return;
            }

            if (resultado.PedidosImportados.Count > 0)
            {
                // Imported order numbers are listed one per line between the header and the
                // closing sentence.
                MessageBox.Show(
                    this,
                    $"Os pedidos:\n\n{string.Join("\n", resultado.PedidosImportados)}\n\nforam importados na GARRIREN e serão incluídos no próximo relatório da produção.",
                    "Garriren Conecta - Pedidos importados",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }

            ExibirUltimaAtualizacao(resultado.CorteWeb);
            ExibirStatus(
                $"Atualização concluída — {resultado.ClientesIncluidos:N0} incluído(s), " +
                $"{resultado.ClientesAtualizados:N0} atualizado(s) — {FormatarDuracao(resultado.DuracaoMs)}",
                StatusVisual.Sucesso);

            // Duration is shown in seconds with two decimals in the current culture's format, so
            // DuracaoMs 2345 shows as 2.35 (or 2,35).
            MessageBox.Show(
                $"Atualização concluída.\r\n\r\n" +
                $"Clientes incluídos: {resultado.ClientesIncluidos:N0}\r\n" +
                $"Clientes atualizados: {resultado.ClientesAtualizados:N0}\r\n" +
                $"Avisos carregados: {resultado.AvisosCarregados:N0}\r\n" +
                $"Duração: {resultado.DuracaoMs / 1000.0:N2} segundos",
                "Garriren Conecta",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);

            // Notices and the order list are reloaded only after the update succeeded, and before
            // the catalogues, whose failures don't block them.
            await AtualizarPainelAvisosAsync();
            await CarregarPedidosAsync();

            // Auxiliares pertencem apenas aos operadores de pedidos.
            // Clientes externos atualizam unicamente o cadastro da carteira.
            if (_contextoAcesso.Autenticado.PodeGerenciarPedidos)
            {
                // Each catalogue refresh has its own try, so its failure shows a warning and
                // leaves the update counted as successful instead of reaching the outer catch.
                try
                {
                    await CatalogoPaArquivoService.AtualizarAsync();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this,
                        "A base foi atualizada, mas o catálogo de auxiliares anterior foi mantido.\n\n" + ex.Message,
                        "Catálogo de auxiliares");
                }

                try
                {
                    // The repository gets a new connection factory built from the connection
                    // settings read at this moment. Catalogue files live under the Oportunidades
                    // folder inside the data folder.
                    var catalogoRepository = new CatalogoOportunidadesWebRepository(new SqlConnectionFactory(new ConexaoConfigService().Ler()));
                    var catalogoService = new CatalogoOportunidadesService(Path.Combine(CaminhosApp.PastaDados, "Oportunidades"));
                    await catalogoRepository.AtualizarAsync(catalogoService);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this,
                        "A base foi atualizada, mas houve uma falha " +
                        "nos catálogos de oportunidades.\n\n" + ex.Message,
                        "Catálogos");
                }
            }

            // Garante o envio dos PDFs ainda pendentes de cada local.
            if (_contextoAcesso?.Autenticado.SomenteClientesLocal != true && _arquivoNuvem != null)
            {
                // A null access context counts as "not client-only" here. A failure in this upload
                // reaches the outer catch and is reported as an update failure, although the base
                // was already updated.
                await _arquivoNuvem.EnviarPendentesAsync();
            }

            if (_abrirPedidoAposAtualizacao)
            {
                // The order is copied to a local first because both fields are cleared before the
                // open call is awaited.
                var pedido = _pedidoAposAtualizacao;
                _abrirPedidoAposAtualizacao = false;
                _pedidoAposAtualizacao = null;
                await AbrirPedidoAsync(pedido);
            }
        }
        catch (Exception ex)
        {
            // Every failure clears any deferred order opening and registers the error with
            // support. The protocol it returns is shown to the user.
            CancelarAberturaAposAtualizacao();
            ExibirStatus("Falha na atualização da base.", StatusVisual.Erro);
            var protocolo = await RegistrarErroSuporteAsync("ATUALIZAR", ex);
            MessageBox.Show(
                "Não foi possível atualizar a base.\n\n" + ex.Message + "\n\nProtocolo: " + protocolo,
                "Garriren Conecta",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            DefinirOcupado(false);
        }
    }

    private void BtnConfigEmail_Click(object? sender, EventArgs e)
    {
        // Configurações de envio são de uso exclusivo do perfil
        // administrador, independentemente da classificação local.
        if (_contextoAcesso?.Autenticado.PerfilAdministrador != true) return;
        // Only administrator profiles reach the email settings dialog; other users' clicks are
        // ignored.
        using var frm = new EmailConfigForm();
        frm.ShowDialog(this);
    }

    /// <summary>
    /// Clears the deferred order request. Each path that abandons an update calls this, so a later
    /// update doesn't unexpectedly open an old order.
    /// </summary>
    private void CancelarAberturaAposAtualizacao()
    {
        _abrirPedidoAposAtualizacao = false;
        _pedidoAposAtualizacao = null;
    }

    private async void BtnDescarregar_Click(object? sender, EventArgs e)
    {
        // The button always asks for confirmation when finalized orders are pending.
        await TransmitirClientesEPedidosAsync(true);
    }

    /// <summary>
    /// Returns true only when transmission finished and the summary was shown. It returns false
    /// when services are missing, the user declines or an error occurs. The closing handler closes
    /// only on true.
    /// </summary>
    private async Task<bool> TransmitirClientesEPedidosAsync(bool confirmarPedidos)
    {
        if (_descarregamentoService == null || _pedidoTransmissaoService == null)
        {
            return false;
        }

        try
        {
            // Users without order permission count zero pending orders, so they get no
            // confirmation and no order transmission below.
            var permitePedidos = _contextoAcesso?.Autenticado.PodeGerenciarPedidos == true;
            var pedidosPendentes = permitePedidos
                ? await _pedidoTransmissaoService.ContarPendentesAsync()
                : 0;

            // The closing handler passes false because the user has already chosen to transmit in
            // its own dialog.
            if (confirmarPedidos && pedidosPendentes > 0)
            {
                var confirmacao = MessageBox.Show(
                    $"Existem {pedidosPendentes:N0} pedido(s) finalizado(s) " +
                    "aguardando transmissão.\n\nTransmitir clientes e pedidos agora?",
                    "Garriren Conecta - Transmitir",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button1);

                if (confirmacao != DialogResult.Yes)
                {
                    return false;
                }
            }

            DefinirOcupado(true);
            ExibirStatus(
                _contextoAcesso?.Autenticado.SomenteClientesLocal == true
                    ? "Transmitindo clientes pendentes..."
                    : "Transmitindo clientes e pedidos pendentes...",
                StatusVisual.Processando);

            var clientes = await _descarregamentoService.ExecutarAsync();

            // Se o servidor acabou de receber uma carteira criada localmente,
            // aguarda o próximo ciclo do Agente antes de transmitir pedidos dela.
            // Os pedidos permanecem pendentes e são enviados completos depois,
            // com todos os itens e anexos.
            if (clientes.ClientesTransmitidos > 0 && pedidosPendentes > 0)
            {
                // The wait happens only when both conditions hold. If no client was sent, or no
                // order is pending, orders go out immediately.
                await Task.Delay(TimeSpan.FromSeconds(15));
            }

            // permitePedidos being true already implies _contextoAcesso is not null. Users without
            // permission get a zero result so the summary code stays uniform.
            var pedidos = permitePedidos
                ? await _pedidoTransmissaoService.ExecutarAsync(
                    _contextoAcesso!.Autenticado)
                : new ResultadoTransmissaoPedidos(0, 0);

            // Caso o operador tenha anexado PDFs sem finalizar o pedido,
            // também garante a transmissão desses arquivos pendentes.
            if (_contextoAcesso?.Autenticado.SomenteClientesLocal != true && _arquivoNuvem != null)
            {
                await _arquivoNuvem.EnviarPendentesAsync();
            }

            // Durations are added before formatting. For example, 800 ms plus 1700 ms gives 2500,
            // shown as 2.50 segundos.
            var duracaoTotal = clientes.DuracaoMs + pedidos.DuracaoMs;
            var textoClientes = FormatarResultadoTransmissao(clientes);
            var textoPedidos =
                $"{pedidos.PedidosTransmitidos:N0} pedido(s) transmitido(s)";

            // Client-only users see just the client summary, since no order text applies to them.
            var resumo = _contextoAcesso?.Autenticado.SomenteClientesLocal == true
                ? textoClientes
                : textoClientes + "; " + textoPedidos;

            ExibirStatus(
                resumo + " — " + FormatarDuracao(duracaoTotal),
                StatusVisual.Sucesso);

            MessageBox.Show(
                $"{resumo}.\n\n" +
                $"Duração: {duracaoTotal / 1000.0:N2} segundos",
                "Garriren Conecta",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);

            // The order list is reloaded so transmitted orders show their new state.
            await CarregarPedidosAsync();
            return true;
        }
        catch (Exception ex)
        {
            ExibirStatus("Falha na transmissão.", StatusVisual.Erro);
            // The support protocol is appended to the error message so the user can quote it.
            var protocolo = await RegistrarErroSuporteAsync("TRANSMITIR", ex);
            MessageBox.Show(
                "Não foi possível concluir a transmissão.\n\n" + ex.Message + "\n\nProtocolo: " + protocolo,
                "Garriren Conecta",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return false;
        }
        finally
        {
            DefinirOcupado(false);
        }
    }

    /// <summary>
    /// Never throws, so callers can always show their error box. It returns the support protocol,
    /// INDISPONÍVEL when there is no support service, or PENDENTE when registration fails.
    /// </summary>
    private async Task<string> RegistrarErroSuporteAsync(string operacao, Exception erro)
    {
        if (_alertaSuporteService == null) return "INDISPONÍVEL";
        try
        {
            return await _alertaSuporteService.RegistrarAsync(operacao, erro);
        }
        catch
        {
            return "PENDENTE";
        }
    }

    /// <summary>
    /// The close is cancelled synchronously before the first await, because the event has already
    /// returned by the time the awaits resume. A real close later comes through
    /// AutorizarFechamento, whose flag lets this handler pass through.
    /// </summary>
    private async void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        if (_fechamentoAutorizado || _descarregamentoService == null)
        {
            return;
        }

        // While another operation runs, closing is refused silently.
        if (_operacaoEmAndamento)
        {
            e.Cancel = true;
            return;
        }

        e.Cancel = true;
        // Marks the form busy so repeated close attempts during the dialogs or transmission are
        // refused by the check above.
        _operacaoEmAndamento = true;

        try
        {
            var pedidosPendentes = _pedidoTransmissaoService != null
                && _contextoAcesso?.Autenticado.PodeGerenciarPedidos == true
                    ? await _pedidoTransmissaoService.ContarPendentesAsync()
                    : 0;

            if (pedidosPendentes > 0)
            {
                // Yes transmits clients and orders and closes only on success. No falls through to
                // the pending client check. Cancel keeps the program open.
                var decisaoPedidos = MessageBox.Show(
                    $"Existem {pedidosPendentes:N0} pedido(s) finalizado(s) " +
                    "aguardando transmissão.\n\n" +
                    "Sim: transmitir antes de fechar.\n" +
                    "Não: fechar sem transmitir.\n" +
                    "Cancelar: permanecer no Garriren Conecta.",
                    "Garriren Conecta - Pedidos não transmitidos",
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1);

                if (decisaoPedidos == DialogResult.Cancel)
                {
                    return;
                }

                if (decisaoPedidos == DialogResult.Yes)
                {
                    var transmitido = await TransmitirClientesEPedidosAsync(false);
                    // A declined or failed transmission keeps the form open; the transmission
                    // method has already shown its own error.
                    if (!transmitido)
                    {
                        return;
                    }
                    AutorizarFechamento();
                    return;
                }
            }

            // With no pending clients the form closes at once, without showing the pending dialog.
            if (!await _descarregamentoService.ExistemPendenciasAsync())
            {
                AutorizarFechamento();
                return;
            }

            using var pendenciasForm = new PendenciasForm(false);
            pendenciasForm.ShowDialog(this);

            if (pendenciasForm.AcaoSelecionada == AcaoPendencias.Retornar)
            {
                return;
            }

            // Only Transmitir sends the clients before closing; any other non-return choice closes
            // without calling the service.
            if (pendenciasForm.AcaoSelecionada == AcaoPendencias.Transmitir)
            {
                DefinirOcupado(true);
                ExibirStatus("Transmitindo clientes antes de fechar...", StatusVisual.Processando);
                var resultado = await _descarregamentoService.ExecutarAsync();
                ExibirStatus(FormatarResultadoTransmissao(resultado) + " — " + FormatarDuracao(resultado.DuracaoMs), StatusVisual.Sucesso);
            }

            AutorizarFechamento();
        }
        catch (Exception ex)
        {
            // Errors from counting or transmitting leave the form open, because the close was
            // already cancelled.
            ExibirStatus("Falha na transmissão. O programa permanecerá aberto.", StatusVisual.Erro);
            MessageBox.Show(
                "Não foi possível transmitir os clientes. O programa permanecerá aberto.\n\n" + ex.Message,
                "Garriren Conecta",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            // The interface is restored only when the form stays open.
            _operacaoEmAndamento = false;

            // Não restaura a interface após autorizar o fechamento; o formulário já está em
            // processo de encerramento.
            if (!_fechamentoAutorizado)
            {
                DefinirOcupado(false);
            }
        }
    }

    /// <summary>
    /// Sets the flag first so the posted Close passes through the closing handler. BeginInvoke
    /// queues Close on the message loop, so it runs after the current handler has returned.
    /// </summary>
    private void AutorizarFechamento()
    {
        _fechamentoAutorizado = true;

        // Evita que o início da atualização invoque Close antes do retorno
        // do evento de fechamento que ainda está liberando a interface.
        BeginInvoke(new Action(Close));
    }

    /// <summary>
    /// Sets the closing flag before exiting so the closing handler doesn't cancel the exit. It
    /// clears the SQLite pools so pooled connections stop holding the database, then deletes the
    /// database, its -wal and -shm files, and the connection file.
    /// </summary>
    private void InvalidarAcessoLocal()
    {
        _fechamentoAutorizado = true;

        SqliteConnection.ClearAllPools();

        foreach (var caminho in new[]
        {
            CaminhosApp.BancoLocal,
            CaminhosApp.BancoLocal + "-wal",
            CaminhosApp.BancoLocal + "-shm",
            CaminhosApp.ArquivoConexao
        })
        {
            try
            {
                if (File.Exists(caminho))
                {
                    File.Delete(caminho);
                }
            }
            catch
            {
                // O encerramento seguirá mesmo que algum arquivo auxiliar do SQLite
                // permaneça bloqueado temporariamente pelo Windows.
            }
        }

        // Exit is called even when a file could not be deleted.
        Application.Exit();
    }

    /// <summary>
    /// Passing false doesn't enable everything. Act-as stays tied to the administrator profile, and
    /// new order, auxiliaries and the order grid stay tied to order permission.
    /// </summary>
    private void DefinirOcupado(bool ocupado)
    {
        btnClientes.Enabled = !ocupado;
        btnAtualizar.Enabled = !ocupado;
        btnDescarregar.Enabled = !ocupado;
        btnConfiguracao.Enabled = !ocupado;
        btnOperarComo.Enabled = !ocupado && _contextoAcesso?.Autenticado.PerfilAdministrador == true;
        _pnlAviso.Enabled = !ocupado;
        btnSair.Enabled = !ocupado;
        UseWaitCursor = ocupado;
        btnMenuCadastros.Enabled = !ocupado;
        btnMenuPedidos.Enabled = !ocupado;
        btnMenuRelatorios.Enabled = !ocupado;
        btnMenuSistema.Enabled = !ocupado;

        foreach (var botao in _botoesRelatorio.Values)
        {
            botao.Enabled = !ocupado;
        }

        _btnNovoPedido.Enabled = !ocupado
            && _contextoAcesso?.Autenticado.PodeGerenciarPedidos == true;

        _btnAuxiliares.Enabled = !ocupado
            && _contextoAcesso?.Autenticado.PodeGerenciarPedidos == true;
        _btnCobranca.Enabled = !ocupado;
        _dtpPedidosDe.Enabled = !ocupado;
        _dtpPedidosAte.Enabled = !ocupado;
        _cboStatusPedido.Enabled = !ocupado;
        _txtPesquisaPedido.Enabled = !ocupado;
        _btnPesquisarPedido.Enabled = !ocupado;
        _dgvPedidos.Enabled = !ocupado
            && _contextoAcesso?.Autenticado.PodeGerenciarPedidos == true;
    }

    private void ExibirStatus(string mensagem, StatusVisual visual)
    {
        lblStatusOperacao.Text = mensagem;
        // Statuses not listed in the switch fall back to white text.
        lblStatusOperacao.ForeColor = visual switch
        {
            StatusVisual.Processando => Color.FromArgb(212, 175, 55),
            StatusVisual.Sucesso => Color.FromArgb(76, 175, 80),
            StatusVisual.Atencao => Color.FromArgb(245, 158, 11),
            StatusVisual.Erro => Color.FromArgb(239, 68, 68),
            _ => Color.White
        };
    }

    private void IniciarAlertaAtualizacao()
    {
        // Starts the highlight timer only if it isn't already running.
        if (!_timerAlertaAtualizacao.Enabled)
        {
            _timerAlertaAtualizacao.Start();
        }
    }

    private void PararAlertaAtualizacao()
    {
        // Stops the timer and puts the button back in the same colours as the non-highlighted
        // state of AlternarDestaqueAtualizacao.
        _timerAlertaAtualizacao.Stop();
        _destaqueAtualizacao = false;
        btnAtualizar.BackColor = Color.FromArgb(37, 39, 42);
        btnAtualizar.ForeColor = Color.White;
    }

    private void AlternarDestaqueAtualizacao()
    {
        // Each call flips the button between the highlighted colours and the normal dark
        // background with white text.
        _destaqueAtualizacao = !_destaqueAtualizacao;
        btnAtualizar.BackColor = _destaqueAtualizacao
    ? Color.FromArgb(196, 160, 100)
            : Color.FromArgb(37, 39, 42);

        btnAtualizar.ForeColor = _destaqueAtualizacao
    ? Color.FromArgb(32, 33, 36)
    : Color.White;
    }

    private static string FormatarResultadoTransmissao(ResultadoDescarregamento resultado)
    {
        // Lists only non-zero counters. For example, 3 sent and 0 restored gives "3 cliente(s)
        // transmitido(s)". When both are zero, it returns the no-pending-clients text.
        var partes = new List<string>();

        if (resultado.ClientesTransmitidos > 0)
        {
            partes.Add($"{resultado.ClientesTransmitidos:N0} cliente(s) transmitido(s)");
        }

        if (resultado.ClientesRestauradosPelaWeb > 0)
        {
            partes.Add($"{resultado.ClientesRestauradosPelaWeb:N0} cliente(s) restaurado(s) pela Web");
        }

        return partes.Count == 0
            ? "Não existem clientes pendentes"
            : string.Join(", ", partes);
    }

    private static string FormatarDuracao(long duracaoMs)
    {
        // Below one second the value is shown in milliseconds, so 999 gives "999 ms". From 1000 up
        // it is shown in seconds, so 1500 gives 1.50 segundos in the current culture's format.
        return duracaoMs >= 1000
            ? $"{duracaoMs / 1000.0:N2} segundos"
            : $"{duracaoMs:N0} ms";
    }

    protected override void Dispose(bool disposing)
    {
        // The components container is disposed only on an explicit dispose, not from finalization;
        // the base form is disposed afterwards.
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }
}
