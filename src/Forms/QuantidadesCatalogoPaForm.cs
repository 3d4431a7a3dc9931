/*
 * Shows a modal dialog with one quantity field per given product code, each starting at that
 * code's current order quantity or 0, and exposes the entered values keyed by code.
 */
using System.Linq;
using OFF.Models;
using OFF.Services;

namespace OFF.Forms;

public sealed class QuantidadesCatalogoPaForm : BaseForm
{
    private readonly Dictionary<string, NumericUpDown> _campos = new();
    /// <summary>
    /// Builds a new dictionary on each read, so it includes zero values and every code shown, not
    /// only the changed ones.
    /// </summary>
    public IReadOnlyDictionary<string, decimal> Quantidades => _campos.ToDictionary(p => p.Key, p => p.Value.Value);

    public QuantidadesCatalogoPaForm(PedidoPa pedido, IReadOnlyList<string> codigos)
    {
        Text = "Pedido Auxiliar - Quantidades";
        StartPosition = FormStartPosition.CenterParent;
        // Height grows 54 pixels per code over a 190-pixel base and stops at 700: 3 codes give
        // 352, while 10 would give 730 and are capped, leaving AutoScroll to reach the rest.
        Size = new Size(800, Math.Min(700, 190 + codigos.Count * 54));
        MinimumSize = new Size(640, 260);
        Font = new Font("Segoe UI", 10);

        var aviso = new Label
        {
            Dock = DockStyle.Top,
            Height = 68,
            Padding = new Padding(12),
            Text = "Informe a quantidade que deseja manter no pedido para cada opção.\nZero retira a opção. Confira a unidade: pacote, cento, dúzia, unidade ou grama."
        };
        var grade = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            ColumnCount = 2,
            Padding = new Padding(12)
        };
        grade.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        grade.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 125));
        var linha = 0;
        foreach (var codigo in codigos)
        {
            // Single requires the code to appear exactly once in the product list; a missing or
            // repeated code throws and the dialog is not built.
            var produto = CatalogoPaService.Produtos.Single(p => p.Codigo == codigo);
            grade.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            grade.Controls.Add(new Label
            {
                Text = $"{codigo} - {produto.Descricao}\n{produto.Preco:C2} / {produto.Unidade}",
                Dock = DockStyle.Fill,
                AutoEllipsis = true
            }, 0, linha);
            var atual = pedido.Itens.FirstOrDefault(i => i.Codigo == codigo)?.Quantidade ?? 0;
            // Unit GR allows three decimal places, other units whole numbers; assigning Value
            // requires the current quantity to lie between 0 and 999999.
            var campo = new NumericUpDown
            {
                Maximum = 999999,
                DecimalPlaces = produto.Unidade == "GR" ? 3 : 0,
                Width = 115,
                Value = atual,
                AccessibleName = "Quantidade " + codigo
            };
            // Mono takes the first keystroke over an unchanged "0" as the program's own edit and then
            // drops the typed quantity; changing the text once here avoids it.
            if (atual == 0) { campo.Value = 1; campo.Value = 0; }
            _campos.Add(codigo, campo);
            grade.Controls.Add(campo, 1, linha++);
        }

        var botoes = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 53,
            Padding = new Padding(10),
            FlowDirection = FlowDirection.RightToLeft
        };
        var ok = new Button { Text = "CONFIRMAR", AutoSize = true, DialogResult = DialogResult.OK, BackColor = Color.FromArgb(196, 160, 100) };
        var cancelar = new Button { Text = "CANCELAR", AutoSize = true, DialogResult = DialogResult.Cancel };
        botoes.Controls.AddRange(new Control[] { ok, cancelar });

        Controls.Add(grade);
        Controls.Add(aviso);
        Controls.Add(botoes);
        AcceptButton = ok;
        CancelButton = cancelar;
        Shown += (_, _) =>
        {
            // Needs at least one code, since First throws on an empty dictionary; selecting all
            // the text makes the first keystroke replace the shown value.
            var primeiro = _campos.Values.First();
            primeiro.Focus();
            primeiro.Select(0, primeiro.Text.Length);
        };
    }
}
