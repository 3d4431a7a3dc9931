/*
 * Shows catalog pages as scaled images with clickable regions and turns a click or Enter on a
 * region into a quantities dialog for that region's product codes. The inner page control draws
 * the page image, outlines the regions of that page from CatalogoPaVisual.Areas and badges those
 * whose codes already have quantity in the order. The outer control adds page navigation, answers
 * Selecionado with QuantidadesCatalogoPaForm, writes confirmed quantities through
 * CatalogoPaVisual.DefinirQuantidades and then calls alterado. Regions are selectable only while
 * the order status is "N".
 */
using System.ComponentModel;
using OFF.Models;
using OFF.Services;

namespace OFF.Forms;

public sealed class CatalogoPaControl : UserControl
{
    private sealed class PaginaCatalogo : ScrollableControl
    {
        private readonly PedidoPa _pedido;
        private Image? _imagem;
        private int _numero;
        private int _foco = -1;
        private readonly ToolTip _dica = new();
        public event Action<AreaCatalogoPa>? Selecionado;

        /// <summary>
        /// Rebuilt on every read by filtering all regions to the current page, so _foco and Hit
        /// results are positions in this filtered list, not in CatalogoPaVisual.Areas.
        /// </summary>
        private List<AreaCatalogoPa> Areas =>
            CatalogoPaVisual.Areas.Where(a => a.Pagina == _numero).ToList();

        /// <summary>
        /// Scale from the 636-unit-wide page coordinates to the control, with a 160-pixel floor: a
        /// client width of 658 gives 636/636 = 1.0, 340 gives 0.5, and anything narrower than 182
        /// stays at 160/636 ≈ 0.25.
        /// </summary>
        private float Escala => Math.Max(160, ClientSize.Width - 22) / 636f;

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int Numero
        {
            get => _numero;
            set
            {
                _numero = value;
                _foco = -1;
                AutoScrollPosition = Point.Empty;
                _imagem?.Dispose();
                _imagem = null;
                // Page 3 loads Assets/CatalogoPa/pagina-03.png under the application directory; a
                // missing file leaves _imagem null and OnPaint shows a message instead.
                var caminho = Path.Combine(AppContext.BaseDirectory, "Assets", "CatalogoPa", $"pagina-{value:00}.png");
                if (File.Exists(caminho))
                {
                    using var origem = Image.FromFile(caminho);
                    // Copying into a new Bitmap lets the loaded image be disposed at once, so GDI+
                    // does not keep the file open for as long as the page is shown.
                    _imagem = new Bitmap(origem);
                }

                Recalcular();
            }
        }

        public PaginaCatalogo(PedidoPa pedido)
        {
            _pedido = pedido;
            DoubleBuffered = true;
            AutoScroll = true;
            BackColor = Color.White;
            TabStop = true;
            AccessibleName = "Catálogo visual. Clique na foto ou use as setas e Enter para informar quantidades.";
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Recalcular();
        }

        private void Recalcular()
        {
            // Scrollable height follows the 900-unit page height at the current scale, e.g. 450
            // pixels at scale 0.5; width is 0 because the image width follows the control width.
            AutoScrollMinSize = new Size(0, (int)(900f * Escala));
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_imagem is null)
            {
                e.Graphics.DrawString("Catálogo visual não encontrado. Confira a instalação.", Font, Brushes.Black, 10, 10);
                return;
            }

            var escala = Escala;
            var deslocamento = AutoScrollPosition;
            e.Graphics.DrawImage(_imagem, new RectangleF(deslocamento.X, deslocamento.Y, 636f * escala, 900f * escala));

            var areas = Areas;
            for (var i = 0; i < areas.Count; i++)
            {
                var area = areas[i];
                var r = area.Retangulo;
                var t = new RectangleF(
                    deslocamento.X + r.X * escala,
                    deslocamento.Y + r.Y * escala,
                    r.Width * escala,
                    r.Height * escala);
                // Sums the order quantities of items whose code belongs to this region; a positive
                // total keeps the region outlined and badged even when it is not focused.
                var qtd = _pedido.Itens.Where(item => area.Codigos.Contains(item.Codigo)).Sum(item => item.Quantidade);
                if (i == _foco || qtd > 0)
                {
                    using var brush = new SolidBrush(Color.FromArgb(i == _foco ? 22 : 12, 0, 120, 215));
                    using var pen = new Pen(Color.FromArgb(0, 120, 215), i == _foco ? 2 : 1);
                    e.Graphics.FillRectangle(brush, t);
                    e.Graphics.DrawRectangle(pen, t.X, t.Y, t.Width, t.Height);
                    if (qtd > 0)
                    {
                        var texto = $"No pedido: {qtd:0.###}";
                        var tamanho = e.Graphics.MeasureString(texto, Font);
                        e.Graphics.FillRectangle(Brushes.White, t.X + 3, t.Y + 3, tamanho.Width + 8, tamanho.Height + 4);
                        e.Graphics.DrawString(texto, Font, Brushes.DarkBlue, t.X + 7, t.Y + 5);
                    }
                }
            }
        }

        private int Hit(Point ponto)
        {
            var escala = Escala;
            // Maps a client point back to unscaled page coordinates: at scale 0.5 with the view
            // scrolled 200 pixels down (AutoScrollPosition.Y = -200), a click at (100, 50) becomes
            // (200, 500).
            var real = new PointF((ponto.X - AutoScrollPosition.X) / escala, (ponto.Y - AutoScrollPosition.Y) / escala);
            return Areas.FindIndex(a => a.Retangulo.Contains(real));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var novo = Hit(e.Location);
            // The hand cursor and the tooltip text depend on status "N", but hover highlighting
            // happens for any status.
            Cursor = novo >= 0 && _pedido.Status == "N" ? Cursors.Hand : Cursors.Default;
            if (_foco == novo)
            {
                return;
            }

            _foco = novo;
            _dica.SetToolTip(this, novo < 0 ? "" : _pedido.Status == "N"
                ? "Clique para escolher a opção e informar a quantidade."
                : "Pedido finalizado: apenas consulta.");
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
            Focus();
            var indice = Hit(e.Location);
            if (e.Button == MouseButtons.Left && indice >= 0 && _pedido.Status == "N")
            {
                Selecionado?.Invoke(Areas[indice]);
            }
        }

        /// <summary>
        /// Declaring Enter and the arrows as input keys makes them arrive in OnKeyDown instead of
        /// being used for focus navigation or the form's accept button.
        /// </summary>
        protected override bool IsInputKey(Keys keyData) =>
            keyData == Keys.Enter || keyData is Keys.Left or Keys.Right or Keys.Up or Keys.Down || base.IsInputKey(keyData);

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            var areas = Areas;
            if (areas.Count == 0)
            {
                return;
            }

            if (e.KeyCode is Keys.Left or Keys.Right or Keys.Up or Keys.Down)
            {
                // Steps the focus and clamps it to the list, so from -1 either direction lands on
                // 0, and pressing past either end stays on the first or last region.
                _foco = Math.Clamp(_foco + (e.KeyCode is Keys.Left or Keys.Up ? -1 : 1), 0, areas.Count - 1);
                // Scrolls so the focused region's top sits 20 pixels below the top of the view, or
                // to the very top when the region is nearer than that.
                AutoScrollPosition = new Point(0, Math.Max(0, (int)(areas[_foco].Retangulo.Y * Escala) - 20));
                Invalidate();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Enter && _foco >= 0 && _pedido.Status == "N")
            {
                e.Handled = true;
                Selecionado?.Invoke(areas[_foco]);
            }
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

    private readonly PaginaCatalogo _pagina;

    public CatalogoPaControl(PedidoPa pedido, Action alterado)
    {
        var navegacao = new TableLayoutPanel { Dock = DockStyle.Top, Height = 42, ColumnCount = 3 };
        navegacao.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 42));
        navegacao.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        navegacao.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 42));
        var anterior = new Button { Text = "‹", Dock = DockStyle.Fill, AccessibleName = "Página anterior" };
        var proxima = new Button { Text = "›", Dock = DockStyle.Fill, AccessibleName = "Próxima página" };
        var seletor = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, DataSource = CatalogoPaVisual.Paginas.ToList(), AccessibleName = "Página do catálogo" };
        navegacao.Controls.Add(anterior, 0, 0);
        navegacao.Controls.Add(seletor, 1, 0);
        navegacao.Controls.Add(proxima, 2, 0);

        _pagina = new PaginaCatalogo(pedido) { Dock = DockStyle.Fill };
        Controls.Add(_pagina);
        Controls.Add(navegacao);
        _pagina.Selecionado += area =>
        {
            if (pedido.Status != "N")
            {
                return;
            }

            // The dialog edits only this region's codes; on cancel nothing is written and alterado
            // is not called.
            using var dialogo = new QuantidadesCatalogoPaForm(pedido, area.Codigos);
            if (dialogo.ShowDialog(FindForm()) == DialogResult.OK)
            {
                // Writes the confirmed quantities into the order first, then repaints so the
                // badges reflect them, then notifies the owner.
                CatalogoPaVisual.DefinirQuantidades(pedido, dialogo.Quantidades);
                _pagina.Invalidate();
                alterado();
            }
        };
        seletor.SelectedIndexChanged += (_, _) => Atualizar();
        // Changing SelectedIndex raises SelectedIndexChanged, so loading the page and setting the
        // button states happen in Atualizar rather than here.
        anterior.Click += (_, _) => seletor.SelectedIndex--;
        proxima.Click += (_, _) => seletor.SelectedIndex++;
        void Atualizar()
        {
            // A SelectedIndex of -1 (nothing selected) still shows page 1; index 0 is page 1 and
            // index 4 is page 5.
            _pagina.Numero = Math.Max(0, seletor.SelectedIndex) + 1;
            anterior.Enabled = seletor.SelectedIndex > 0;
            proxima.Enabled = seletor.SelectedIndex < 9;
        }
        Atualizar();
    }

    public void AtualizarQuantidades() => _pagina.Invalidate();
}
