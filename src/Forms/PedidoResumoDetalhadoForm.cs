/*
 * Builds a modal summary dialog for an order, splitting per-family rows into one card per brand
 * (GARRIREN, BELLA MELRIVIK and, only when it has rows, OUTLET), each with a grid and its own
 * totals, plus overall totals at the bottom. The constructor filters the input by brand and hands
 * each subset to CriarBlocoMarca. When editable, the brand and family Excluir buttons route
 * through SelecionarExclusao, which records the chosen scope in GrupoExcluir and closes with
 * DialogResult.Yes. Otherwise the FECHAR button closes with OK. PedidoGrupoExclusao.Inclui lets
 * the caller test cart lines against the chosen scope.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace OFF.Forms;

/// <summary>
/// One summary row per family within a brand. Valor defaults to zero, so rows without a value add
/// nothing to the totals. A null CodigoFamilia makes the row's Excluir button do nothing.
/// </summary>
public sealed record PedidoResumoDetalhe(
    string Marca,
    string Familia,
    int Modelos,
    int Quantidade,
    string? CodigoFamilia = null,
    decimal Valor = 0m);

/// <summary>
/// Describes what the user chose to remove. A null Marca or Outlet acts as a wildcard for that
/// criterion, and Descricao is only display text.
/// </summary>
public sealed record PedidoGrupoExclusao(
    string? Marca,
    string? Familia,
    string Descricao,
    bool? Outlet = null)
{
    /// <summary>Verifica se a linha do carrinho pertence a este escopo.</summary>
    public bool Inclui(string marcaExibida, bool outlet)
    {
        // With Outlet set, an outlet line never matches a non-outlet scope, and the reverse is
        // also true.
        if (Outlet is not null && Outlet != outlet)
            return false;

        // Outlet lines are compared as the brand "OUTLET" whatever their displayed brand. For
        // example, Marca "GARRIREN" with outlet true compares "OUTLET" to "GARRIREN" and returns
        // false.
        return Marca is null
            || string.Equals(outlet ? "OUTLET" : marcaExibida, Marca, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Callers read GrupoExcluir only when ShowDialog returns Yes. OK means the dialog was simply
/// closed.
/// </summary>
public sealed class PedidoResumoDetalhadoForm : BaseForm
{
    private readonly bool _editavel;
    /// <summary>
    /// Stays null unless an Excluir button was clicked.
    /// </summary>
    public PedidoGrupoExclusao? GrupoExcluir { get; private set; }

    public PedidoResumoDetalhadoForm(
        IReadOnlyList<PedidoResumoDetalhe> resumo,
        bool editavel = false)
    {
        // Must be assigned before the cards are built, because CriarBlocoMarca reads it to decide
        // whether to add the Excluir controls.
        _editavel = editavel;

        Text = "Garriren Conecta - Resumo detalhado do pedido";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(900, 520);
        Size = new Size(1040, 580);
        BackColor = Color.FromArgb(233, 234, 236);
        ShowInTaskbar = false;

        var garriren = FiltrarMarca(resumo, "GARRIREN");
        var bella = FiltrarMarca(resumo, "BELLA MELRIVIK");
        var outlet = FiltrarMarca(resumo, "OUTLET");
        // Items whose brand matches none of the three cards are left out of both the cards and the
        // overall totals. Matching ignores case, so "Garriren" still counts.
        var totais = garriren.Concat(bella).Concat(outlet).ToList();

        // A third card needs more room, so the minimum and starting widths grow only when outlet
        // rows exist.
        if (outlet.Count > 0)
        {
            MinimumSize = new Size(1200, 520);
            Width = 1400;
        }

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(18)
        };

        // The title and totals rows have fixed heights, and the cards row takes all the remaining
        // height.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));

        var title = new Label
        {
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 15F, FontStyle.Bold),
            ForeColor = Color.FromArgb(32, 33, 36),
            Text = "RESUMO DETALHADO DO PEDIDO",
            TextAlign = ContentAlignment.MiddleLeft
        };

        var cards = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = outlet.Count > 0 ? 3 : 2,
            RowCount = 1,
            Margin = new Padding(0)
        };

        // Splits the width evenly: 50% each for two cards, or about 33.3% each for three.
        for (var i = 0; i < cards.ColumnCount; i++)
            cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / cards.ColumnCount));

        var blocoGarriren = CriarBlocoMarca("GARRIREN", garriren);
        // The 6 px right margin here and the 6 px left margin on the next card leave a 12 px gap
        // between cards.
        blocoGarriren.Margin = new Padding(0, 0, 6, 0);

        var blocoBella = CriarBlocoMarca("BELLA MELRIVIK", bella);
        blocoBella.Margin = new Padding(6, 0, 0, 0);

        cards.Controls.Add(blocoGarriren, 0, 0);
        cards.Controls.Add(blocoBella, 1, 0);

        if (outlet.Count > 0)
        {
            var blocoOutlet = CriarBlocoMarca("OUTLET", outlet);
            blocoOutlet.Margin = new Padding(6, 0, 0, 0);
            cards.Controls.Add(blocoOutlet, 2, 0);
        }

        var totalRow = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 1,
            Padding = new Padding(0, 10, 0, 0)
        };

        // The overall total label takes whatever width is left after the fixed 150, 170 and 130 px
        // columns for models, quantity and the button.
        totalRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        totalRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        totalRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
        totalRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));

        // The C2 format uses the current culture's currency symbol and separators.
        var total = CriarTotal(
            $"TOTAL COM IPI: {totais.Sum(item => item.Valor):C2}",
            ContentAlignment.MiddleLeft);

        var modelos = CriarTotal($"MODELOS: {totais.Sum(item => item.Modelos):N0}");
        var qtde = CriarTotal($"QUANTIDADE: {totais.Sum(item => item.Quantidade):N0}");
        var fechar = CriarBotaoFechar();
        // Clicking the button closes the modal form with OK, so no Click handler is needed.
        fechar.DialogResult = DialogResult.OK;

        totalRow.Controls.Add(total, 0, 0);
        totalRow.Controls.Add(modelos, 1, 0);
        totalRow.Controls.Add(qtde, 2, 0);
        totalRow.Controls.Add(fechar, 3, 0);

        layout.Controls.Add(title, 0, 0);
        layout.Controls.Add(cards, 0, 1);
        layout.Controls.Add(totalRow, 0, 2);

        Controls.Add(layout);
        // Enter and Esc both trigger FECHAR, so pressing Esc also returns OK rather than Cancel.
        AcceptButton = fechar;
        CancelButton = fechar;
    }

    /// <summary>
    /// Comparison ignores case, and a row with a null Marca never matches. The result is
    /// materialized so it can be counted, summed and bound more than once.
    /// </summary>
    private static List<PedidoResumoDetalhe> FiltrarMarca(
        IEnumerable<PedidoResumoDetalhe> resumo,
        string marca)
        => resumo
            .Where(item => string.Equals(item.Marca, marca, StringComparison.OrdinalIgnoreCase))
            .ToList();

    /// <summary>
    /// Builds one brand card with three rows: a dark header with the brand's total, the family
    /// grid, and a footer with model and quantity sums. An empty list still produces a card, with
    /// zero totals and no grid rows.
    /// </summary>
    private TableLayoutPanel CriarBlocoMarca(
        string marca,
        IReadOnlyList<PedidoResumoDetalhe> resumo)
    {
        var bloco = new TableLayoutPanel
        {
            BackColor = Color.White,
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            RowStyles =
            {
                new RowStyle(SizeType.Absolute, 64),
                new RowStyle(SizeType.Percent, 100),
                new RowStyle(SizeType.Absolute, 42)
            }
        };

        var cabecalho = new Label
        {
            BackColor = Color.FromArgb(31, 41, 55),
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            ForeColor = Color.White,
            Text = $"{marca}\nTOTAL COM IPI: {resumo.Sum(item => item.Valor):C2}",
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(10, 0, 0, 0),
            Margin = Padding.Empty
        };

        var cabecalhoLinha = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty,
            BackColor = Color.FromArgb(31, 41, 55)
        };

        cabecalhoLinha.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // A zero-width second column lets the header label span the whole card when no button is
        // added.
        cabecalhoLinha.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, _editavel ? 78 : 0));
        cabecalhoLinha.Controls.Add(cabecalho, 0, 0);

        if (_editavel)
        {
            var excluirMarca = new Button
            {
                Text = "Excluir",
                Dock = DockStyle.Fill,
                Margin = new Padding(4, 16, 8, 16),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 8F),
                Enabled = resumo.Count > 0,
                AccessibleName = $"Excluir marca {marca}"
            };

            // Excluding a brand leaves Familia and Outlet null, so the scope covers every family
            // of that brand.
            excluirMarca.Click += (_, _) => SelecionarExclusao(new PedidoGrupoExclusao(marca, null, $"Todos os produtos de {marca}"));
            cabecalhoLinha.Controls.Add(excluirMarca, 1, 0);
        }

        var grid = CriarGrid();
        // AutoGenerateColumns is off, so only the columns created in CriarGrid and the optional
        // button column are shown.
        grid.DataSource = resumo.ToList();

        if (_editavel)
        {
            // Added after CriarGrid's four bound columns, so it appears as the last column.
            grid.Columns.Add(new DataGridViewButtonColumn
            {
                Name = "ExcluirFamilia",
                HeaderText = "",
                Text = "Excluir",
                UseColumnTextForButtonValue = true,
                Width = 60
            });

            grid.CellContentClick += (_, e) =>
            {
                // A row index of -1 is the header row. Clicks in any other column are ignored.
                if (e.RowIndex < 0 || e.ColumnIndex != grid.Columns["ExcluirFamilia"]!.Index)
                    return;

                // Rows without a family code cannot form an exclusion scope, so their click is
                // ignored.
                if (grid.Rows[e.RowIndex].DataBoundItem is not PedidoResumoDetalhe item || item.CodigoFamilia is null)
                    return;

                // Familia in the scope receives the family code, while Descricao uses the readable
                // family name.
                SelecionarExclusao(new PedidoGrupoExclusao(marca, item.CodigoFamilia, $"{item.Familia} — {marca}"));
            };

            grid.CellToolTipTextNeeded += (_, e) =>
            {
                if (e.RowIndex >= 0 && e.ColumnIndex == grid.Columns["ExcluirFamilia"]!.Index
                    && grid.Rows[e.RowIndex].DataBoundItem is PedidoResumoDetalhe item)
                {
                    e.ToolTipText = $"Excluir {item.Familia} de {marca}";
                }
            };
        }

        // Footer totals cover only this card's rows, unlike the overall totals built in the
        // constructor.
        var totais = CriarTotal(
            $"MODELOS: {resumo.Sum(item => item.Modelos):N0}   |   " +
            $"QUANTIDADE: {resumo.Sum(item => item.Quantidade):N0}");

        bloco.Controls.Add(cabecalhoLinha, 0, 0);
        bloco.Controls.Add(grid, 0, 1);
        bloco.Controls.Add(totais, 0, 2);

        return bloco;
    }

    /// <summary>
    /// GrupoExcluir is set before DialogResult, so the caller finds it filled in as soon as
    /// ShowDialog returns Yes.
    /// </summary>
    private void SelecionarExclusao(PedidoGrupoExclusao grupo)
    {
        GrupoExcluir = grupo;
        DialogResult = DialogResult.Yes;
        Close();
    }

    /// <summary>
    /// Creates a read-only, single-selection grid with fixed, unsortable columns that bind to
    /// PedidoResumoDetalhe properties.
    /// </summary>
    private static DataGridView CriarGrid()
    {
        var grid = new DataGridView
        {
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            AutoGenerateColumns = false,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None,
            ColumnHeadersHeight = 34,
            Dock = DockStyle.Fill,
            ReadOnly = true,
            MultiSelect = false,
            RowHeadersVisible = false,
            RowTemplate = { Height = 30 },
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            ColumnHeadersDefaultCellStyle =
            {
                BackColor = Color.FromArgb(55, 65, 81),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            },
            EnableHeadersVisualStyles = false
        };

        // Family is the fill column and absorbs any extra width. The numeric columns keep their
        // fixed widths.
        grid.Columns.Add(CriarColuna("Familia", "Família", 150, DataGridViewAutoSizeColumnMode.Fill));
        grid.Columns.Add(CriarColuna("Modelos", "Mod.", 40));
        grid.Columns.Add(CriarColuna("Quantidade", "Qtde.", 45));

        var valor = CriarColuna("Valor", "Valor c/IPI", 90);
        // Values are formatted as currency and right-aligned so the decimals line up.
        valor.DefaultCellStyle.Format = "C2";
        valor.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

        grid.Columns.Add(valor);

        return grid;
    }

    /// <summary>
    /// DataPropertyName must match a record property name exactly, or the column binds nothing and
    /// shows empty cells.
    /// </summary>
    private static DataGridViewTextBoxColumn CriarColuna(
        string propriedade,
        string titulo,
        int largura,
        DataGridViewAutoSizeColumnMode modo = DataGridViewAutoSizeColumnMode.None)
    {
        return new DataGridViewTextBoxColumn
        {
            DataPropertyName = propriedade,
            HeaderText = titulo,
            Width = largura,
            AutoSizeMode = modo,
            SortMode = DataGridViewColumnSortMode.NotSortable
        };
    }

    /// <summary>
    /// Totals are centered by default. Only the overall total is left-aligned.
    /// </summary>
    private static Label CriarTotal(
        string texto,
        ContentAlignment alinhamento = ContentAlignment.MiddleCenter)
    {
        return new Label
        {
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            ForeColor = Color.FromArgb(32, 33, 36),
            Padding = new Padding(8, 0, 8, 0),
            Text = texto,
            TextAlign = alinhamento
        };
    }

    /// <summary>
    /// The flat style with UseVisualStyleBackColor off lets the dark BackColor show instead of the
    /// system button look.
    /// </summary>
    private static Button CriarBotaoFechar()
    {
        return new Button
        {
            BackColor = Color.FromArgb(37, 39, 42),
            Dock = DockStyle.Fill,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            ForeColor = Color.White,
            Text = "FECHAR",
            UseVisualStyleBackColor = false
        };
    }
}
