namespace OFF.Forms;

/// <summary>
/// Asks for the number of the web order whose header and items become a new local draft; the
/// number itself is checked by the copy service.
/// </summary>
public sealed class PedidoWebCopiaForm : BaseForm
{
    public string NumeroWeb { get; private set; } = "";

    public PedidoWebCopiaForm()
    {
        Text = "Garriren Conecta - Pedido baseado em pedido web"; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; AutoScaleMode = AutoScaleMode.Dpi; ClientSize = new(460, 200);
        TableLayoutPanel layout = new() { Dock = DockStyle.Fill, Padding = new(20), ColumnCount = 1, RowCount = 4 }; layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        TextBox numero = new() { Dock = DockStyle.Fill, MaxLength = 12 };
        layout.Controls.Add(new Label { Text = "Os itens disponíveis do pedido web serão copiados para um novo rascunho.", AutoSize = true, Margin = new(0, 0, 0, 16) });
        layout.Controls.Add(new Label { Text = "Número do pedido web", AutoSize = true }); layout.Controls.Add(numero);
        FlowLayoutPanel buttons = new() { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Margin = new(0, 18, 0, 0) };
        Button cancelar = new() { Text = "Cancelar", AutoSize = true, DialogResult = DialogResult.Cancel }; Button criar = new() { Text = "Criar pedido", AutoSize = true };
        buttons.Controls.Add(cancelar); buttons.Controls.Add(criar); layout.Controls.Add(buttons); Controls.Add(layout);
        AcceptButton = criar; CancelButton = cancelar;
        criar.Click += (_, _) => { NumeroWeb = numero.Text.Trim(); DialogResult = DialogResult.OK; Close(); };
    }
}
