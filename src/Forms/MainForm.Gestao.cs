/*
 * Drives the management dashboard, the start page for consult and clients-only profiles, and the
 * automatic order-receipt notice strip on the main form. ConfigurarGestao styles the buttons and,
 * only for users who may manage orders, mounts the indicator cards; a card click opens the
 * management dialog in a mode, and closing the dialog triggers AtualizarGestaoAsync to reload the
 * card figures from the local repository using the user's stored preferences.
 * ConfigurarRecebimentosAutomaticos adds a link strip, a menu entry and a one-minute timer that
 * call ConsultarRecebimentosAsync. That method shares a busy flag with the timer and a
 * cancellation source with the form-close handler, so polls never overlap and stop once the form
 * closes.
 */
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using OFF.Data;
using OFF.Models;
using OFF.Repositories;
using OFF.Services;

namespace OFF.Forms;

public partial class MainForm
{
    /// <summary>
    /// Cards are styled for every user, but they are placed on the panel and wired only past the
    /// permission check, so without permission they stay detached and only the report button is
    /// active.
    /// </summary>
    private void ConfigurarGestao()
    {
        var estiloSecundario = new[] { _relatorioPedidos };
        foreach (var b in estiloSecundario)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.BackColor = Color.FromArgb(36, 38, 40);
            b.ForeColor = Color.White;
            b.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        }
        var estiloCard = new[] { _indicadorPedidos, _indicadorClientes, _indicadorAtraso };
        foreach (var b in estiloCard)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = Color.FromArgb(210, 214, 219);
            b.BackColor = Color.White;
            b.ForeColor = Color.FromArgb(45, 55, 65);
            b.Font = new Font("Segoe UI", 10f);
            b.MinimumSize = new Size(200, 60);
            b.Padding = new Padding(8);
            b.Margin = new Padding(4);
        }
        _relatorioPedidos.Click += (_, _) => AbrirGestao(0);

        // The comparison with true makes a null access context count as not permitted.
        if (_contextoAcesso?.Autenticado.PodeGerenciarPedidos != true)
        {
            return;
        }

        _painelGestao.Controls.AddRange(new Control[] { _indicadorPedidos, _indicadorClientes, _indicadorAtraso, _dataGestao });
        pnlConteudo.Controls.Add(_painelGestao);
        _painelGestao.SendToBack();
        _indicadorPedidos.Click += (_, _) => AbrirGestao(0);
        _indicadorClientes.Click += (_, _) => AbrirGestao(1);
        _indicadorAtraso.Click += (_, _) => AbrirGestao(2);
    }

    /// <summary>
    /// The mode follows the clicked control: 0 from the orders card or the report button, 1 from
    /// the clients card, 2 from the late-orders card.
    /// </summary>
    private void AbrirGestao(int modo)
    {
        // A null context passes this test because the comparison is with true, so the separate
        // null check below is still needed before the context is dereferenced.
        if (_contextoAcesso?.Autenticado.SomenteClientesLocal == true) return;
        if (_contextoAcesso == null) return;
        try
        {
            using var janela = new GestaoPedidosForm(_contextoAcesso.EmOperacao, _contextoAcesso.Autenticado.Usuario, modo, AtualizacaoGestao);
            janela.ShowDialog(this);
            // The refresh is not awaited, because AtualizarGestaoAsync catches its own exceptions
            // and writes fallback texts instead of throwing.
            _ = AtualizarGestaoAsync();
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Gestão de pedidos"); }
    }

    private async Task AtualizarGestaoAsync()
    {
        if (_contextoAcesso?.Autenticado.PodeGerenciarPedidos != true) return;
        try
        {
            var p = PreferenciasGestaoStore.Ler(_contextoAcesso.Autenticado.Usuario);
            var repo = new GestaoLocalRepository(new SqliteConnectionFactory());
            // The window ends today and spans the clamped period inclusively: Periodo 30 gives
            // today minus 29 days, and Periodo 0 or less clamps to 1, which means today only.
            var filtro = new OFF.Repositories.FiltroGestao(DateTime.Today.AddDays(-Math.Clamp(p.Periodo, 1, 3650) + 1), DateTime.Today, "", p.Cidade, p.UF, p.Teor);
            var pedidos = await repo.PedidosAsync(_contextoAcesso.EmOperacao, filtro, null);
            // Only these three statuses count as transmitted, and a DBNull status converts to an
            // empty string, so that row is dropped.
            var validos = pedidos.Rows.Cast<DataRow>().Where(r => new[] { "Transferido", "Importado", "Faturado" }.Contains(Convert.ToString(r["Status"]))).ToArray();
            var clientes = await repo.ClientesAsync(_contextoAcesso.EmOperacao, Math.Clamp(p.DiasCompra, 1, 3650), p.Cidade, p.UF);
            // The same date filter plus a clamped days threshold selects the orders still waiting.
            var atraso = await repo.PedidosAsync(_contextoAcesso.EmOperacao, filtro, Math.Clamp(p.DiasFaturamento, 1, 3650));
            // The awaits above can finish after the form is gone, so labels are only written while
            // it still exists.
            if (IsDisposed) return;
            // The texts show the raw preference values, not the clamped ones. A DBNull amount
            // makes Convert.ToDecimal throw, which sends control to the fallback texts.
            _indicadorPedidos.Text = $"{validos.Length} pedidos transmitidos\nCriados em {p.Periodo} dias: {validos.Sum(r => Convert.ToDecimal(r["Valor com IPI"])):C2}";
            _indicadorClientes.Text = $"{clientes.Rows.Count} clientes sem compra\nHá {p.DiasCompra} dias / sem registro";
            _indicadorAtraso.Text = $"{atraso.Rows.Count} pedidos aguardando\nHá {p.DiasFaturamento} dias";
            _dataGestao.Text = AtualizacaoGestao + "\nPedidos desta base local. Clique para consultar/configurar.";
        }
        catch (Exception)
        {
            // Any failure in reading preferences, querying or formatting replaces all four labels
            // with generic prompts, because the cards still open the dialog.
            _dataGestao.Text = "Painel indisponível. Atualize a base e consulte os detalhes.";
            _indicadorPedidos.Text = "Consultar pedidos";
            _indicadorClientes.Text = "Consultar clientes";
            _indicadorAtraso.Text = "Consultar atrasos";
        }
    }

    /// <summary>
    /// The method only runs for consult or clients-only profiles; for a null context both tests are
    /// true, so it returns, and the context is non-null further down. It hides the orders button
    /// and every existing content control, then lays out three rows: a 52-pixel title, the logo
    /// filling the middle and a 65-pixel hint.
    /// </summary>
    private void ConfigurarInicioConsulta()
    {
        if (_contextoAcesso?.Autenticado.PerfilConsulta != true && _contextoAcesso?.Autenticado.SomenteClientesLocal != true) return;

        btnMenuPedidos.Visible = false;
        foreach (Control c in pnlConteudo.Controls) c.Visible = false;
        var inicio = new TableLayoutPanel
        {
            Name = "inicioAtendimento",
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(24),
            BackColor = Color.FromArgb(247, 248, 249)
        };
        inicio.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        inicio.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        inicio.RowStyles.Add(new RowStyle(SizeType.Absolute, 65));

        var texto = new Label
        {
            Text = "Bem-vindo ao Garriren Conecta",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.FromArgb(107, 114, 128),
            Font = new Font("Segoe UI", 14f, FontStyle.Regular)
        };
        inicio.Controls.Add(texto, 0, 0);
        var logo = new PictureBox { Anchor = AnchorStyles.None, Size = new Size(180, 180), SizeMode = PictureBoxSizeMode.Zoom, Margin = new Padding(20) };
        var arquivoLogo = Path.Combine(AppContext.BaseDirectory, "Assets", "GarrirenConectaNova.png");
        if (File.Exists(arquivoLogo))
        {
            using (var imagemLogo = Image.FromFile(arquivoLogo))
            {
                // Image.FromFile keeps the file locked while the image lives, so a copy is kept
                // and the loaded image is disposed at once.
                logo.Image = new Bitmap(imagemLogo);
                // The copy belongs to the picture box and is released when the box is disposed.
                logo.Disposed += (_, _) => logo.Image?.Dispose();
            }
        }
        inicio.Controls.Add(logo, 0, 1);
        inicio.Controls.Add(new Label
        {
            Text = _contextoAcesso.Autenticado.SomenteClientesLocal
                ? "Clientes • Atualizar • Transmitir\nSelecione CLIENTES para consultar, cadastrar ou alterar."
                : "Clientes e informações financeiras • Relatórios • PDFs e backups\nSelecione uma opção nas abas acima para começar.",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.FromArgb(107, 114, 128),
            Font = new Font("Segoe UI", 10f)
        }, 0, 2);

        pnlConteudo.Controls.Add(inicio);
        inicio.BringToFront();
    }

    private void ConfigurarRecebimentosAutomaticos()
    {
        // The strip, menu entry and timer are created only when the service is enabled for the
        // user; otherwise _recebimentos stays null and the other methods return early.
        if (_contextoAcesso == null || !AvisosPedidosService.Habilitado(_contextoAcesso.Autenticado)) return;
        _recebimentos = AvisosPedidosService.Criar(_contextoAcesso.Autenticado);

        _linkRecebimentos = new LinkLabel
        {
            Name = "avisoRecebimentos",
            Text = "Recebimentos: iniciando consulta...",
            Dock = DockStyle.Top,
            Height = 65,
            Padding = new Padding(12),
            BackColor = Color.FromArgb(239, 241, 243),
            LinkColor = Color.FromArgb(83, 94, 108),
            LinkBehavior = LinkBehavior.HoverUnderline,
            Font = new Font("Segoe UI", 10f),
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft
        };
        pnlConteudo.Controls.Add(_linkRecebimentos);
        _linkRecebimentos.SendToBack();
        _linkRecebimentos.LinkClicked += (_, _) => AbrirRecebimentos();

        _menuConfiguracao.Items.Add("Recebimentos de pedidos...", null, (_, _) => AbrirRecebimentos());

        // 60000 ms is the one-minute retry interval that the strip texts announce.
        _timerRecebimentos = new System.Windows.Forms.Timer { Interval = 60000 };
        _timerRecebimentos.Tick += async (_, _) => await ConsultarRecebimentosAsync();
        // Polling starts once the form is shown, with an immediate first query instead of waiting
        // a full interval.
        Shown += async (_, _) =>
        {
            _timerRecebimentos.Start();
            await ConsultarRecebimentosAsync();
        };
        // Stopping the timer and cancelling the token prevents a pending or new query from
        // touching controls after the form closes.
        FormClosed += (_, _) =>
        {
            _timerRecebimentos.Stop();
            _timerRecebimentos.Dispose();
            _cancelarRecebimentos.Cancel();
            _janelaRecebimentos?.Close();
        };
    }

    private void AbrirRecebimentos()
    {
        // The window needs the service, the file object and the context; if any is missing, the
        // click does nothing.
        if (_recebimentos == null || _arquivoNuvem == null || _contextoAcesso == null) return;
        // Only one receipts window exists at a time; an open one is brought forward instead of
        // creating another.
        if (_janelaRecebimentos is { IsDisposed: false })
        {
            _janelaRecebimentos.Activate();
            return;
        }
        _janelaRecebimentos = new RecebimentosForm(_recebimentos, _contextoAcesso.Autenticado, _arquivoNuvem, () => AbrirAuxiliares(true));
        // When the window closes, the strip is redrawn from the current list.
        _janelaRecebimentos.FormClosed += (_, _) => AtualizarFaixaRecebimentos();
        _janelaRecebimentos.Show(this);
    }

    private async Task ConsultarRecebimentosAsync()
    {
        // The busy flag keeps a timer tick from starting a second query while the previous one is
        // still awaited.
        if (_recebimentos == null || _consultandoRecebimentos || IsDisposed || _cancelarRecebimentos.IsCancellationRequested) return;
        _consultandoRecebimentos = true;
        try
        {
            await _recebimentos.ConsultarAsync(_cancelarRecebimentos.Token);
            if (!IsDisposed && !_cancelarRecebimentos.IsCancellationRequested)
            {
                AtualizarFaixaRecebimentos();
                if (_janelaRecebimentos is { IsDisposed: false }) _janelaRecebimentos.AtualizarLista();
            }
        }
        catch (OperationCanceledException) when (_cancelarRecebimentos.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // On failure the strip keeps the old list reachable, and the tooltip carries the
            // exception message.
            if (!IsDisposed && !_cancelarRecebimentos.IsCancellationRequested && _linkRecebimentos != null)
            {
                _linkRecebimentos.Text = "Recebimentos: consulta indisponível. Nova tentativa em 1 minuto. Clique para ver a lista já recebida.";
                _toolTipAviso.SetToolTip(_linkRecebimentos, ex.Message);
            }
        }
        finally { _consultandoRecebimentos = false; }
    }

    private void AtualizarFaixaRecebimentos()
    {
        if (_linkRecebimentos == null || _recebimentos == null) return;
        // Only unseen orders count: with three unseen, the strip reads "3 pedido(s) novo(s)..."
        // and details the first of them.
        var novos = _recebimentos.Pedidos.Where(p => !p.Visto).ToArray();
        _linkRecebimentos.BackColor = novos.Length == 0 ? Color.FromArgb(239, 241, 243) : Color.FromArgb(250, 245, 232);
        _linkRecebimentos.Text = novos.Length == 0
            ? "Recebimentos: nenhum aviso novo. Consulta automática a cada minuto. Clique para abrir a lista."
            : $"{novos.Length} pedido(s) novo(s) com PDF disponível. Clique para visualizar ou imprimir.\n{novos[0].Numero} • {novos[0].Cliente} • Rep.: {novos[0].Representante}";
        // The tooltip repeats the full text because AutoEllipsis can cut it in the 65-pixel strip.
        _toolTipAviso.SetToolTip(_linkRecebimentos, _linkRecebimentos.Text);
    }

    /// <summary>
    /// Pairs a display text with a status value that may be null.
    /// </summary>
    private sealed record OpcaoStatusPedido(string Descricao, StatusPedido? Valor);

    private enum AbaMenu
    {
        Cadastros = 0,
        Pedidos = 1,
        Relatorios = 2,
        Sistema = 3,
        Inicio = 4
    }

    private enum StatusVisual
    {
        Normal = 0,
        Processando = 1,
        Sucesso = 2,
        Atencao = 3,
        Erro = 4
    }
}
