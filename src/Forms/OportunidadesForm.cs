using OFF.Configuration;
using OFF.Data;
using OFF.Models;
using OFF.Repositories;
using OFF.Services;

namespace OFF.Forms;

/// <summary>
/// Shows the installed outlet and promotion catalogues page by page; a click on a product's area
/// hands its key to incluir. The administrator also imports a PDF into the local package, publishes
/// it to the web database and withdraws it.
/// </summary>
public sealed class OportunidadesForm : BaseForm
{
    /// <summary>
    /// One catalogue page scaled to the control width, with its clickable areas outlined; raises
    /// Selecionado for the clicked area.
    /// </summary>
    private sealed class PaginaOportunidades : ScrollableControl
    {
        private Bitmap? _imagem;
        private IReadOnlyList<AreaOportunidade> _areas = [];
        private int _foco = -1;
        private readonly ToolTip _dica = new();
        public string Mensagem { get; set; } = "";
        public event Action<AreaOportunidade>? Selecionado;

        public PaginaOportunidades()
        {
            DoubleBuffered = true;
            AutoScroll = true;
            BackColor = Color.White;
            TabStop = true;
        }

        /// <summary>Scale from image pixels to the client width, leaving room for the scrollbar.</summary>
        private float Escala => _imagem is null ? 1f : Math.Max(160, ClientSize.Width - 22) / (float)_imagem.Width;

        /// <summary>Takes ownership of the image; null clears the page and shows Mensagem.</summary>
        public void Exibir(Bitmap? imagem, IReadOnlyList<AreaOportunidade> areas)
        {
            // Exibir owns the bitmap, so the previous one is released here; callers must not
            // dispose an image they passed in.
            _imagem?.Dispose();
            _imagem = imagem;
            _areas = areas;
            _foco = -1;
            // Scroll back to the top before recalculating, so a new page always opens at its start
            // rather than at the old offset.
            AutoScrollPosition = Point.Empty;
            Recalcular();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Recalcular();
        }

        private void Recalcular()
        {
            // Width 0 lets the page scroll only vertically. Example: a 3000 px tall image at scale
            // 0.5 gives a scroll height of 1500.
            AutoScrollMinSize = _imagem is null ? Size.Empty : new Size(0, (int)(_imagem.Height * Escala));
            Invalidate();
        }

        private RectangleF NaTela(AreaOportunidade area)
        {
            var escala = Escala;
            // AutoScrollPosition is zero or negative, so adding it moves the areas with the
            // scrolled image and keeps them in client coordinates for Hit.
            return new RectangleF(AutoScrollPosition.X + area.X * escala, AutoScrollPosition.Y + area.Y * escala,
                area.Width * escala, area.Height * escala);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_imagem is null)
            {
                e.Graphics.DrawString(Mensagem, Font, Brushes.Black, 10, 10);
                return;
            }
            var escala = Escala;
            e.Graphics.DrawImage(_imagem, new RectangleF(AutoScrollPosition.X, AutoScrollPosition.Y, _imagem.Width * escala, _imagem.Height * escala));
            for (var i = 0; i < _areas.Count; i++)
            {
                var r = NaTela(_areas[i]);
                // The hovered area gets an opaque 3 px outline and a light fill; the others get a
                // 1 px outline at alpha 110.
                using var pen = new Pen(Color.FromArgb(i == _foco ? 255 : 110, 196, 160, 100), i == _foco ? 3 : 1);
                if (i == _foco)
                {
                    using var brush = new SolidBrush(Color.FromArgb(28, 196, 160, 100));
                    e.Graphics.FillRectangle(brush, r);
                }
                e.Graphics.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
            }
        }

        private int Hit(Point ponto)
        {
            for (var i = 0; i < _areas.Count; i++)
                if (NaTela(_areas[i]).Contains(ponto)) return i;
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var novo = Hit(e.Location);
            Cursor = novo >= 0 ? Cursors.Hand : Cursors.Default;
            // The tooltip and repaint change only when the hovered area changes, not on every
            // mouse move.
            if (novo == _foco) return;
            _foco = novo;
            // The key must have at least six characters, or the slices throw.
            _dica.SetToolTip(this, novo < 0 ? "" : $"Item {_areas[novo].Chave[..6]} - coleção {_areas[novo].Chave[6..]}");
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _foco = -1;
            Invalidate();
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Focus lets the mouse wheel scroll the page.
            Focus();
            var indice = Hit(e.Location);
            // Only a left click on an area raises Selecionado; other clicks just take focus.
            if (e.Button == MouseButtons.Left && indice >= 0) Selecionado?.Invoke(_areas[indice]);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _imagem?.Dispose();
                _dica.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Pairs each category with the text the combo shows through DisplayMember.
    /// </summary>
    private sealed record OpcaoCategoria(CategoriaOportunidade Categoria, string Descricao);

    private readonly CatalogoOportunidadesService _catalogo;
    private readonly bool _admin;
    private readonly Func<string, CategoriaOportunidade, Task> _incluir;
    private readonly SessaoUsuario _sessao;
    private readonly ComboBox _cboCategoria = new();
    private readonly ComboBox _cboPagina = new();
    private readonly Button _btnAnterior = new();
    private readonly Button _btnProxima = new();
    private readonly PaginaOportunidades _pagina = new();
    private readonly Label _lblSituacao = new();
    private readonly FlowLayoutPanel _acoes = new();
    private List<PaginaOportunidade> _paginas = [];

    public OportunidadesForm(CatalogoOportunidadesService catalogo, bool admin, Func<string, CategoriaOportunidade, Task> incluir, SessaoUsuario sessao)
    {
        _catalogo = catalogo;
        _admin = admin;
        _incluir = incluir;
        _sessao = sessao;
        Inicializar();
        // The first load waits for Shown, so any error box has a visible owner.
        Shown += (_, _) => CarregarCategoria();
    }

    /// <summary>
    /// Never null: the combo is a DropDownList bound to a fixed two-item list.
    /// </summary>
    private CategoriaOportunidade Categoria => ((OpcaoCategoria)_cboCategoria.SelectedItem!).Categoria;

    private void Inicializar()
    {
        Text = "Garriren Conecta - Oportunidades";
        StartPosition = FormStartPosition.CenterParent;
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(800, 560);
        ClientSize = new Size(1000, 700);
        BackColor = Color.FromArgb(233, 234, 236);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(12) };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));

        var titulo = new Label
        {
            Text = "OPORTUNIDADES",
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            Font = new Font("Segoe UI", 20F, FontStyle.Bold),
            ForeColor = Color.FromArgb(31, 41, 55),
            Padding = new Padding(18, 10, 0, 0)
        };

        var navegacao = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, Margin = new Padding(0, 6, 0, 0) };
        navegacao.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
        navegacao.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 42));
        navegacao.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
        navegacao.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 42));
        navegacao.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _cboCategoria.Dock = DockStyle.Fill;
        _cboCategoria.DropDownStyle = ComboBoxStyle.DropDownList;
        _cboCategoria.Font = new Font("Segoe UI", 10F);
        _cboCategoria.DisplayMember = nameof(OpcaoCategoria.Descricao);
        _cboCategoria.DataSource = new List<OpcaoCategoria>
        {
            new(CategoriaOportunidade.Promocao, "PROMOÇÕES"),
            new(CategoriaOportunidade.Outlet, "OUTLET")
        };
        _cboCategoria.AccessibleName = "Catálogo";
        _btnAnterior.Text = "‹";
        _btnAnterior.Dock = DockStyle.Fill;
        _btnAnterior.AccessibleName = "Página anterior";
        _btnProxima.Text = "›";
        _btnProxima.Dock = DockStyle.Fill;
        _btnProxima.AccessibleName = "Próxima página";
        _cboPagina.Dock = DockStyle.Fill;
        _cboPagina.DropDownStyle = ComboBoxStyle.DropDownList;
        _cboPagina.Font = new Font("Segoe UI", 10F);
        _cboPagina.AccessibleName = "Página do catálogo";
        _lblSituacao.Dock = DockStyle.Fill;
        _lblSituacao.Font = new Font("Segoe UI", 9F);
        _lblSituacao.ForeColor = Color.FromArgb(107, 114, 128);
        _lblSituacao.TextAlign = ContentAlignment.MiddleLeft;
        navegacao.Controls.Add(_cboCategoria, 0, 0);
        navegacao.Controls.Add(_btnAnterior, 1, 0);
        navegacao.Controls.Add(_cboPagina, 2, 0);
        navegacao.Controls.Add(_btnProxima, 3, 0);
        navegacao.Controls.Add(_lblSituacao, 4, 0);

        _pagina.Dock = DockStyle.Fill;
        // This async handler cannot be awaited by the caller; IncluirAsync catches its own errors
        // so none escape it.
        _pagina.Selecionado += async area => await IncluirAsync(area);

        _acoes.Dock = DockStyle.Fill;
        // Right-to-left flow puts the first control added at the right: FECHAR, then RETIRAR,
        // PUBLICAR and IMPORTAR PDF to its left.
        _acoes.FlowDirection = FlowDirection.RightToLeft;
        _acoes.WrapContents = false;
        var fechar = CriarBotao("FECHAR", Color.FromArgb(86, 88, 92), Color.White, 110);
        fechar.Click += (_, _) => Close();
        _acoes.Controls.Add(fechar);
        // Import, publish and withdraw exist only for the administrator; the web repository checks
        // the profile again when publishing.
        if (_admin)
        {
            var retirar = CriarBotao("RETIRAR", Color.FromArgb(86, 88, 92), Color.White, 120);
            var publicar = CriarBotao("PUBLICAR", Color.FromArgb(37, 39, 42), Color.White, 130);
            var importar = CriarBotao("IMPORTAR PDF", Color.FromArgb(196, 160, 100), Color.FromArgb(32, 33, 36), 150);
            retirar.Click += async (_, _) => await RetirarAsync();
            publicar.Click += async (_, _) => await PublicarAsync();
            importar.Click += async (_, _) => await ImportarAsync();
            _acoes.Controls.AddRange([retirar, publicar, importar]);
        }

        layout.Controls.Add(titulo, 0, 0);
        layout.Controls.Add(navegacao, 0, 1);
        layout.Controls.Add(_pagina, 0, 2);
        layout.Controls.Add(_acoes, 0, 3);
        Controls.Add(layout);
        // Esc closes the form through the FECHAR button.
        CancelButton = fechar;

        // Setting DataSource in Inicializar already raises this event; the Visible check stops a
        // load before the form is shown.
        _cboCategoria.SelectedIndexChanged += (_, _) => { if (Visible) CarregarCategoria(); };
        _cboPagina.SelectedIndexChanged += (_, _) => ExibirPagina();
        // ExibirPagina disables these buttons at the first and last page, so the index stays
        // within the list.
        _btnAnterior.Click += (_, _) => _cboPagina.SelectedIndex--;
        _btnProxima.Click += (_, _) => _cboPagina.SelectedIndex++;
    }

    /// <summary>Reads the selected category's installed package; a missing one leaves an empty page.</summary>
    private void CarregarCategoria()
    {
        // Cleared before the read, so a failed read leaves an empty catalogue instead of the
        // previous category's pages.
        _paginas = [];
        try
        {
            if (_catalogo.Disponivel(Categoria)) _paginas = _catalogo.LerPaginas(Categoria);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Não foi possível abrir o catálogo.\n\n" + ex.Message, "Oportunidades",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        _lblSituacao.Text = _paginas.Count == 0
            ? "Catálogo não disponível neste computador."
            : _admin ? "Catálogo instalado neste computador." : "Clique em um produto para incluí-lo no pedido.";
        // An empty list leaves SelectedIndex at -1, which ExibirPagina shows as the "no catalogue"
        // message.
        _cboPagina.DataSource = Enumerable.Range(1, _paginas.Count).Select(n => $"Página {n} de {_paginas.Count}").ToList();
        // Called also when the new list keeps the index, which raises no SelectedIndexChanged.
        ExibirPagina();
    }

    private void ExibirPagina()
    {
        var indice = _cboPagina.SelectedIndex;
        _btnAnterior.Enabled = indice > 0;
        // The indice >= 0 test keeps Next disabled when the list is empty.
        _btnProxima.Enabled = indice >= 0 && indice < _paginas.Count - 1;
        if (indice < 0 || indice >= _paginas.Count)
        {
            _pagina.Mensagem = _admin
                ? "Nenhum catálogo instalado. Use IMPORTAR PDF."
                : "Nenhum catálogo disponível. Use ATUALIZAR para receber os catálogos publicados.";
            _pagina.Exibir(null, []);
            return;
        }
        var pagina = _paginas[indice];
        try
        {
            // The bitmap read here is handed to the page, which disposes it on the next Exibir or
            // on Dispose.
            _pagina.Exibir(_catalogo.LerImagem(Categoria, pagina.Numero), CatalogoOportunidadesService.ObterAreas(pagina));
        }
        catch (Exception ex)
        {
            _pagina.Mensagem = "Não foi possível exibir a página.\n" + ex.Message;
            _pagina.Exibir(null, []);
        }
    }

    private async Task IncluirAsync(AreaOportunidade area)
    {
        // Disabled while the inclusion runs, so a second click cannot add the same product twice.
        _pagina.Enabled = false;
        try
        {
            await _incluir(area.Chave, Categoria);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Oportunidades", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            _pagina.Enabled = true;
        }
    }

    private async Task ImportarAsync()
    {
        using var dialogo = new OpenFileDialog { Filter = "PDF (*.pdf)|*.pdf", Title = "Catálogo em PDF" };
        if (dialogo.ShowDialog(this) != DialogResult.OK) return;
        if (await ExecutarAsync(() => _catalogo.ImportarAsync(dialogo.FileName, Categoria), "importar"))
        {
            // Reloads so the imported pages appear at once.
            CarregarCategoria();
            MessageBox.Show(this, "Catálogo importado neste computador. Confira as páginas e use PUBLICAR para enviá-lo aos representantes.",
                "Oportunidades", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    private async Task PublicarAsync()
    {
        if (!_catalogo.Disponivel(Categoria))
        {
            MessageBox.Show(this, "Importe o catálogo antes de publicá-lo.", "Oportunidades", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (!Confirmar($"Publicar o catálogo {_cboCategoria.Text}? Os representantes o recebem ao ATUALIZAR.")) return;
        // Publishes the bytes of the installed local package file for this category.
        if (await ExecutarAsync(async () => await Repositorio().PublicarAsync(Categoria, await File.ReadAllBytesAsync(_catalogo.Caminho(Categoria)), _sessao), "publicar"))
            MessageBox.Show(this, "Catálogo publicado.", "Oportunidades", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>Withdraws the category from the web database and removes the local copy.</summary>
    private async Task RetirarAsync()
    {
        if (!Confirmar($"Retirar o catálogo {_cboCategoria.Text}? Os representantes deixam de vê-lo ao ATUALIZAR.")) return;
        if (await ExecutarAsync(async () =>
            {
                // The web copy is withdrawn first; if that fails, ExecutarAsync stops here and the
                // local copy is kept.
                await Repositorio().PublicarAsync(Categoria, null, _sessao);
                _catalogo.Retirar(Categoria);
            }, "retirar"))
            CarregarCategoria();
    }

    private static CatalogoOportunidadesWebRepository Repositorio() =>
        new(new SqlConnectionFactory(new ConexaoConfigService().Ler()));

    /// <summary>
    /// The default button is No, so pressing Enter does not confirm.
    /// </summary>
    private bool Confirmar(string pergunta) =>
        MessageBox.Show(this, pergunta, "Oportunidades", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

    /// <summary>Runs an administrator action with the buttons disabled; errors are shown and give false.</summary>
    private async Task<bool> ExecutarAsync(Func<Task> acao, string descricao)
    {
        // The category combo is also locked, because the action reads Categoria across awaits and
        // must see the same category throughout.
        _acoes.Enabled = false;
        _cboCategoria.Enabled = false;
        UseWaitCursor = true;
        try
        {
            await acao();
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Não foi possível {descricao} o catálogo.\n\n{ex.Message}", "Oportunidades",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        finally
        {
            UseWaitCursor = false;
            _cboCategoria.Enabled = true;
            _acoes.Enabled = true;
        }
    }

    private static Button CriarBotao(string texto, Color fundo, Color fonte, int largura) => new()
    {
        Text = texto,
        Size = new Size(largura, 42),
        BackColor = fundo,
        ForeColor = fonte,
        FlatStyle = FlatStyle.Flat,
        Font = new Font("Segoe UI", 9F, FontStyle.Bold),
        Margin = new Padding(10, 8, 0, 0)
    };
}
