/*
 * Builds the main window's configuration menu and runs the actions it offers: local and cloud
 * backups, restore, backup status, connection settings, local user management, password change and
 * creating a draft order from a web order. The same file also refreshes the notices panel and
 * opens the customers screen. ConfigurarMenuConfiguracao decides which items exist from the
 * authenticated profile flags, and each click handler re-checks its own services and permissions
 * before opening a modal dialog. Long-running handlers bracket their work with DefinirOcupado and
 * ExibirStatus and report exceptions in a message box, so nothing escapes the async void handlers.
 * Restoring a backup and saving a new connection both set _fechamentoAutorizado and restart the
 * application.
 */
using System.Collections.Generic;
using OFF.Configuration;
using OFF.Models;
using OFF.Repositories;
using OFF.Services;

namespace OFF.Forms;

public partial class MainForm
{
    /// <summary>
    /// Gate run before an order is opened. It returns true when the base is not flagged as
    /// outdated, or when the user chooses Continuar in the alert. Choosing Atualizar stores the
    /// requested local order id, which may be null, and starts the update. That choice still
    /// returns false, as does closing the alert any other way, so the caller must not open the
    /// order now.
    /// </summary>
    private bool ConfirmarBaseAntesDoPedido(long? pedidoIdLocal = null)
    {
        if (!_baseDesatualizada) return true;

        using var alerta = new AlertaBaseDesatualizadaForm(_ultimaAtualizacao);
        alerta.ShowDialog(this);
        if (alerta.AcaoSelecionada == AcaoBaseDesatualizada.Continuar) return true;

        if (alerta.AcaoSelecionada == AcaoBaseDesatualizada.Atualizar)
        {
            _abrirPedidoAposAtualizacao = true;
            _pedidoAposAtualizacao = pedidoIdLocal;
            // The two fields are set before the click so they are already in place while the
            // update handler runs.
            btnAtualizar.PerformClick();
        }
        return false;
    }

    private void BtnClientes_Click(object? sender, EventArgs e)
    {
        // Without an operating session or any of the three repositories the button does nothing,
        // and shows no message.
        var sessao = _contextoAcesso?.EmOperacao;
        if (sessao is null || _clienteRepository is null
            || _dadosRepository is null || _parcelaReceberRepository is null) return;
        using var telaClientes = new ClienteForm(
            sessao, _clienteRepository, _dadosRepository, _parcelaReceberRepository);
        telaClientes.ShowDialog(this);
    }

    private async void BtnAvisos_Click(object? sender, EventArgs e)
    {
        if (_avisoRepository is null || _contextoAcesso is null) return;
        // The form is disposed in the finally block only after the panel refresh below has
        // finished or thrown.
        var form = new AvisosForm(_avisoRepository, _contextoAcesso.Autenticado.Usuario, _avisoWebRepository, _dadosRepository, _avisoSyncService, _contextoAcesso.Autenticado.CodRepr, _contextoAcesso.Autenticado.PerfilAdministrador);
        try
        {
            form.ShowDialog(this);
            // Refreshes the panel after the dialog closes, so notices read inside it no longer
            // count as unread.
            await AtualizarPainelAvisosAsync();
        }
        finally { form.Dispose(); }
    }

    /// <summary>
    /// Loads the user's current notices, counts the unread ones and picks one to show: the first
    /// unread notice, otherwise the first notice. For example, with three notices where the second
    /// and third are unread, the title reads "AVISO — 2 NÃO LIDO(S)", the message comes from the
    /// second notice and the panel gets the highlight colour. With no notices the neutral colour
    /// and placeholder text are used.
    /// </summary>
    private async Task AtualizarPainelAvisosAsync()
    {
        if (_avisoRepository is null || _contextoAcesso is null) return;
        try
        {
            var avisos = await _avisoRepository.ListarVigentesAsync(_contextoAcesso.Autenticado.Usuario);
            var naoLidos = avisos.Count(x => !x.Lido);
            var destaque = avisos.FirstOrDefault(x => !x.Lido) ?? avisos.FirstOrDefault();
            _lblAvisoTitulo.Text = naoLidos > 0 ? $"AVISO — {naoLidos:N0} NÃO LIDO(S)" : "AVISOS";
            if (destaque is null)
            {
                _lblAvisoMensagem.Text = "Nenhum aviso vigente";
                _pnlAviso.BackColor = Color.FromArgb(238, 239, 241);
                _toolTipAviso.SetToolTip(_pnlAviso, "");
                return;
            }
            // Carriage returns and line feeds become spaces so the title and message fit on one
            // label line. The same text is also used for all three tooltips.
            var mensagem = (destaque.Titulo + " — " + destaque.Mensagem).Replace("\r", " ").Replace("\n", " ");
            _lblAvisoMensagem.Text = mensagem;
            _pnlAviso.BackColor = naoLidos > 0 ? Color.FromArgb(226, 209, 177) : Color.FromArgb(238, 239, 241);
            _toolTipAviso.SetToolTip(_pnlAviso, mensagem);
            _toolTipAviso.SetToolTip(_lblAvisoTitulo, mensagem);
            _toolTipAviso.SetToolTip(_lblAvisoMensagem, mensagem);
        }
        catch
        {
            // Any failure while loading puts the panel back in the neutral state with an error
            // text instead of propagating.
            _lblAvisoTitulo.Text = "AVISOS";
            _lblAvisoMensagem.Text = "Não foi possível carregar os avisos";
            _pnlAviso.BackColor = Color.FromArgb(238, 239, 241);
        }
    }

    private void BtnConfiguracao_Click(object? sender, EventArgs e)
    {
        // Users limited to local customers never see the menu, even though
        // ConfigurarMenuConfiguracao may have added the catalog item for them.
        if (_contextoAcesso?.Autenticado.SomenteClientesLocal == true) return;
        _menuConfiguracao.Show(btnConfiguracao, new Point(0, btnConfiguracao.Height));
    }

    /// <summary>
    /// Item order matters. Administrators get the catalog entry first. Users limited to local
    /// customers stop right after it, so they get nothing else. For the query profile, every item
    /// is added first and then everything is stripped except the PDF and two backup entries. Items
    /// created in closures re-check the profile at click time, not only when the menu is built.
    /// </summary>
    private void ConfigurarMenuConfiguracao()
    {
        if (_contextoAcesso?.Autenticado.PerfilAdministrador == true)
        {
            _menuConfiguracao.Items.Add("Catálogos de Outlet e Promoções...", null, (_, _) =>
            {
                if (_contextoAcesso?.Autenticado.PerfilAdministrador != true) return;
                var catalogo = new CatalogoOportunidadesService(Path.Combine(CaminhosApp.PastaDados, "Oportunidades"));
                // The callback passed here does nothing and completes immediately.
                using var tela = new OportunidadesForm(catalogo, true, (_, _) => Task.CompletedTask, _contextoAcesso.Autenticado);
                tela.ShowDialog(this);
            });
        }
        // Everything after this point is skipped for local-customers-only users.
        if (_contextoAcesso?.Autenticado.SomenteClientesLocal == true) return;
        if (_contextoAcesso?.Autenticado.PerfilAdministrador == true && _usuarioRepository is not null)
        {
            _menuConfiguracao.Items.Add("Excluir usuário local...", null, (_, _) =>
            {
                if (!_contextoAcesso.Autenticado.PerfilAdministrador) return;
                using var tela = new ExcluirUsuarioLocalForm(
                    _contextoAcesso.Autenticado, _usuarioRepository);
                tela.ShowDialog(this);
            });
        }
        if (_contextoAcesso?.Autenticado.PerfilAdministrador == true && _usuarioRepository is not null)
        {
            _menuConfiguracao.Items.Add("Criar usuário local...", null, (_, _) =>
            {
                if (!_contextoAcesso.Autenticado.PerfilAdministrador) return;
                using var tela = new CriarUsuarioLocalForm(
                    _contextoAcesso.Autenticado, _usuarioRepository);
                tela.ShowDialog(this);
            });
        }
        _menuConfiguracao.Items.Add("Sobre o Garriren Conecta", null, (_, _) => MessageBox.Show(this, $"Garriren Conecta\nVersão {Application.ProductVersion}\n\nDesenvolvido por Contoso Sistemas Ltda", "Sobre o Garriren Conecta", MessageBoxButtons.OK, MessageBoxIcon.Information));
        var administrador = _contextoAcesso?.Autenticado.PerfilAdministrador == true;
        if (_contextoAcesso?.Autenticado.PodeAcessarPdfs == true)
        {
            _menuConfiguracao.Items.Add("PDFs de pedidos na web...", null, (_, _) =>
            {
                if (_contextoAcesso?.Autenticado.PodeAcessarPdfs != true || _arquivoNuvem is null) return;
                using var tela = new PedidoArquivoNuvemForm(_contextoAcesso.Autenticado, _arquivoNuvem, "");
                tela.ShowDialog(this);
            });
        }
        // Both entries are shown to everyone but clickable only by administrators.
        // BtnConfigBanco_Click checks the admin flag again itself.
        _menuConfiguracao.Items.Add("Conexão com banco", null, BtnConfigBanco_Click).Enabled = administrador;
        _menuConfiguracao.Items.Add("E-mail / SMTP", null, BtnConfigEmail_Click).Enabled = administrador;
        _menuConfiguracao.Items.Add(new ToolStripSeparator());
        _menuConfiguracao.Items.Add("Fazer backup agora...", null, BtnFazerBackup_Click);
        _menuConfiguracao.Items.Add("Enviar backup para a nuvem agora...", null, BtnEnviarBackupNuvem_Click);
        if (_contextoAcesso?.Autenticado.PerfilConsulta == true)
        {
            // The items are copied with ToArray so they can be removed while looping. The filter
            // compares item text, so these literals must match the Add calls exactly. Separators,
            // "Sobre", the catalog and the connection entries are removed too.
            foreach (var item in _menuConfiguracao.Items.Cast<ToolStripItem>().ToArray())
            {
                if (item.Text is not ("PDFs de pedidos na web..." or "Fazer backup agora..."
                    or "Enviar backup para a nuvem agora..."))
                    _menuConfiguracao.Items.Remove(item);
            }
            // Query-profile users still get the password change, added after the filter so it
            // survives.
            _menuConfiguracao.Items.Add("Alterar minha senha...", null, BtnAlterarSenha_Click);
            return;
        }
        // Only administrators get the download-from-cloud entry, and its handler checks the admin
        // flag again.
        if (administrador)
            _menuConfiguracao.Items.Add("Baixar backup da nuvem...", null, BtnBaixarBackupNuvem_Click);
        _menuConfiguracao.Items.Add("Restaurar backup...", null, BtnRestaurarBackup_Click);
        _menuConfiguracao.Items.Add("Status do backup", null, BtnStatusBackup_Click);
        _menuConfiguracao.Items.Add(new ToolStripSeparator());
        _menuConfiguracao.Items.Add("Criar pedido baseado em pedido web...", null, BtnCriarPedidoWeb_Click);
        _menuConfiguracao.Items.Add(new ToolStripSeparator());
        _menuConfiguracao.Items.Add("Alterar minha senha...", null, BtnAlterarSenha_Click);
    }

    private void BtnBaixarBackupNuvem_Click(object? sender, EventArgs e)
    {
        // Runs only for an administrator with both backup services present.
        if (_contextoAcesso?.Autenticado.PerfilAdministrador != true ||
            _backupNuvemService is null || _backupLocalService is null) return;
        using var tela = new BackupNuvemForm(_backupNuvemService, _backupLocalService);
        tela.ShowDialog(this);
    }

    /// <summary>
    /// Requires PodeGerenciarPedidos and the copy service. The user enters a web order number, the
    /// service creates a local draft, the order list is reloaded, a summary is shown and the new
    /// order is opened. The D12 format pads the id to twelve digits, so 4521 is shown as
    /// 000000004521.
    /// </summary>
    private async void BtnCriarPedidoWeb_Click(object? sender, EventArgs e)
    {
        if (_contextoAcesso?.Autenticado.PodeGerenciarPedidos != true || _pedidoWebCopiaService is null) return;
        using var form = new PedidoWebCopiaForm();
        if (form.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Busy mode is turned on inside the try so the finally block always turns it off, even
            // if creation fails.
            DefinirOcupado(true); ExibirStatus("Criando rascunho baseado no pedido web...", StatusVisual.Processando);
            var resultado = await _pedidoWebCopiaService.CriarAsync(form.NumeroWeb, _contextoAcesso);
            await CarregarPedidosAsync();
            ExibirStatus($"Pedido {resultado.PedidoIdLocal:D12} criado como rascunho.", StatusVisual.Sucesso);
            // Without warnings, a fixed success line and the Information icon are used. Otherwise
            // each warning goes on its own "- " line and the icon becomes Warning.
            var avisos = resultado.Avisos.Count == 0 ? "Todos os itens disponíveis foram copiados." : "Avisos:\n- " + string.Join("\n- ", resultado.Avisos);
            MessageBox.Show($"Novo pedido criado como rascunho.\n\nPedido local: {resultado.PedidoIdLocal:D12}\nItens incluídos: {resultado.ItensIncluidos}\n\n{avisos}", "Garriren Conecta", MessageBoxButtons.OK, resultado.Avisos.Count == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            await AbrirPedidoAsync(resultado.PedidoIdLocal);
        }
        catch (Exception ex) { ExibirStatus("Falha ao criar pedido baseado na web.", StatusVisual.Erro); MessageBox.Show("Não foi possível criar o pedido.\n\n" + ex.Message, "Garriren Conecta", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { DefinirOcupado(false); }
    }

    private void BtnAlterarSenha_Click(object? sender, EventArgs e)
    {
        if (_alteracaoSenhaService is null || _contextoAcesso is null) return;
        using var tela = new AlterarSenhaForm(_alteracaoSenhaService, _contextoAcesso.Autenticado.Usuario);
        tela.ShowDialog(this);
    }

    /// <summary>
    /// Suggests a file name stamped with the current time down to the second. Cancelling the save
    /// dialog returns before busy mode is entered.
    /// </summary>
    private async void BtnFazerBackup_Click(object? sender, EventArgs e)
    {
        if (_backupLocalService is null) return;
        using var dialogo = new SaveFileDialog
        {
            Title = "Salvar backup do Garriren Conecta",
            Filter = "Backup do Garriren Conecta (*.offbackup)|*.offbackup",
            FileName = $"OFF-{DateTime.Now:yyyyMMdd-HHmmss}.offbackup",
            AddExtension = true,
            DefaultExt = "offbackup"
        };
        if (dialogo.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            DefinirOcupado(true);
            ExibirStatus("Criando backup...", StatusVisual.Processando);
            // The service writes the package to the chosen path. Its manifest gives the pending
            // order and customer counts shown below.
            var resultado = await _backupLocalService.CriarAsync(dialogo.FileName);
            ExibirStatus("Backup validado", StatusVisual.Sucesso);
            MessageBox.Show(
                $"BACKUP VALIDADO\n\n" +
                $"Arquivo: {resultado.Arquivo}\n" +
                $"Pedidos locais pendentes: {resultado.Manifesto.PedidosPendentes:N0}\n" +
                $"Clientes pendentes: {resultado.Manifesto.ClientesPendentes:N0}",
                "Garriren Conecta", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            ExibirStatus("Falha no backup", StatusVisual.Erro);
            MessageBox.Show(
                "Não foi possível criar o backup.\n\n" + ex.Message,
                "Garriren Conecta", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { DefinirOcupado(false); }
    }

    /// <summary>
    /// Builds a package meant for the cloud and uploads it. Unlike the local backup, there is no
    /// file dialog.
    /// </summary>
    private async void BtnEnviarBackupNuvem_Click(object? sender, EventArgs e)
    {
        if (_backupLocalService is null || _backupNuvemService is null) return;
        try
        {
            DefinirOcupado(true);
            ExibirStatus("Enviando backup para a nuvem...", StatusVisual.Processando);
            var resultado = await _backupLocalService.CriarParaNuvemAsync();
            await _backupNuvemService.EnviarAsync(resultado, true);
            ExibirStatus("Backup enviado para a nuvem", StatusVisual.Sucesso);
            MessageBox.Show("Backup enviado para a nuvem com sucesso.", "Garriren Conecta",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            ExibirStatus("Falha no backup em nuvem", StatusVisual.Erro);
            // When the support-alert service exists, the failure is recorded there before the user
            // sees the error.
            if (_alertaSuporteService is not null)
                await _alertaSuporteService.RegistrarAsync("BACKUP MANUAL NA NUVEM", ex);
            MessageBox.Show("Não foi possível enviar o backup para a nuvem.\n\n" + ex.Message,
                            "Garriren Conecta", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { DefinirOcupado(false); }
    }

    private async void BtnRestaurarBackup_Click(object? sender, EventArgs e)
    {
        if (_backupLocalService is null) return;
        // Restore is refused while any order is open.
        if (_pedidosAbertos.Count > 0)
        {
            MessageBox.Show("Feche todos os pedidos antes de restaurar um backup.", "Garriren Conecta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        using var dialogo = new OpenFileDialog
        {
            Title = "Selecionar backup do Garriren Conecta",
            Filter = "Backup do Garriren Conecta (*.offbackup)|*.offbackup",
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialogo.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            DefinirOcupado(true);
            ExibirStatus("Validando backup...", StatusVisual.Processando);
            // The package is validated before anything changes. Its manifest details are shown for
            // confirmation, and the default button is No.
            var validado = await _backupLocalService.ValidarPacoteParaRestauracaoAsync(dialogo.FileName);
            var confirmacao = MessageBox.Show(
                $"Backup validado.\n\n" +
                $"Criado em: {validado.Manifesto.CriadoEm:dd/MM/yyyy HH:mm:ss}\n" +
                $"Computador: {validado.Manifesto.Computador}\n" +
                $"Versão: {validado.Manifesto.Versao}\n" +
                $"Pedidos locais pendentes: {validado.Manifesto.PedidosPendentes:N0}\n" +
                $"Clientes pendentes: {validado.Manifesto.ClientesPendentes:N0}\n\n" +
                "A base atual será preservada em um backup de segurança. Deseja continuar?",
                "Restaurar backup", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (confirmacao != DialogResult.Yes)
            {
                ExibirStatus("Restauração cancelada", StatusVisual.Normal);
                return;
            }
            await _backupLocalService.RestaurarAsync(dialogo.FileName);
            // Set before Restart and Close, both of which end this window.
            _fechamentoAutorizado = true;
            MessageBox.Show("Backup restaurado com sucesso. O sistema será reiniciado.",
                            "Garriren Conecta", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Application.Restart();
            Close();
        }
        catch (Exception ex)
        {
            ExibirStatus("Falha na restauração", StatusVisual.Erro);
            MessageBox.Show("Não foi possível restaurar o backup.\n\n" + ex.Message,
                            "Garriren Conecta", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { DefinirOcupado(false); }
    }

    /// <summary>
    /// The local text is chosen in this order: error, then no automatic backup yet, then the last
    /// backup with its file. The cloud text is chosen as: service missing, then last attempt
    /// failed, then nothing sent, then the last upload. The icon reflects only the local error, not
    /// the cloud one.
    /// </summary>
    private void BtnStatusBackup_Click(object? sender, EventArgs e)
    {
        if (_backupLocalService is null) return;
        var status = _backupLocalService.ObterStatus();
        var nuvem = _backupNuvemService?.ObterStatus();
        var textoLocal = status.Erro is not null
            ? "Não foi possível consultar os backups.\n\n" + status.Erro
            : status.UltimoBackup is null
                ? "Ainda não existe backup automático nesta instalação."
                : $"Último backup automático ou de segurança:\n\n{status.UltimoBackup:dd/MM/yyyy HH:mm:ss}\n{status.Arquivo}";
        var textoNuvem = nuvem is null
            ? "Status da nuvem indisponível."
            : nuvem.Erro is not null
                ? "Última tentativa na nuvem falhou: " + nuvem.Erro
                : nuvem.EnviadoEm is null
                    ? "Ainda não existe envio confirmado para a nuvem."
                    : $"Último envio para a nuvem: {nuvem.EnviadoEm:dd/MM/yyyy HH:mm:ss}\n{nuvem.Arquivo}";
        MessageBox.Show("BACKUP LOCAL\n\n" + textoLocal + "\n\nBACKUP NA NUVEM\n\n" + textoNuvem,
                        "Status dos backups", MessageBoxButtons.OK,
                        status.Erro is null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    /// <summary>
    /// An administrator may change the connection only when the unloading service reports no
    /// customers waiting to be transmitted. A failure while checking also aborts.
    /// </summary>
    private async void BtnConfigBanco_Click(object? sender, EventArgs e)
    {
        if (_contextoAcesso?.Autenticado.PerfilAdministrador != true || _descarregamentoService is null)
            return;

        bool existemPendencias;
        try { existemPendencias = await _descarregamentoService.ExistemPendenciasAsync(); }
        catch (Exception ex)
        {
            MessageBox.Show("Não foi possível verificar os clientes pendentes.\n\n" + ex.Message,
                            "Garriren Conecta", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        if (existemPendencias)
        {
            MessageBox.Show(
                "Existem clientes pendentes de transmissão.\n\nTransmita os clientes antes de alterar a conexão.",
                "Garriren Conecta", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        using var form = new ConexaoForm();
        // Cancelling the connection dialog leaves the application running. Saving it always leads
        // to a restart.
        if (form.ShowDialog(this) != DialogResult.OK) return;
        MessageBox.Show("Configuração salva com sucesso.\n\nO Garriren Conecta será reiniciado para aplicar a nova conexão.", "Garriren Conecta", MessageBoxButtons.OK, MessageBoxIcon.Information);
        _fechamentoAutorizado = true;
        Application.Restart();
    }
}
