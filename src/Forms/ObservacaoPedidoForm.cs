namespace OFF.Forms;

/// <summary>
/// Enlarged view of the order remarks. Read-only orders show the text without the OK button;
/// Observacao holds the edited text once the dialog closes with OK.
/// </summary>
public sealed class ObservacaoPedidoForm : BaseForm
{
    private readonly TextBox _txtObservacao = new();

    public string Observacao { get; private set; }

    public ObservacaoPedidoForm(string texto, bool editavel)
    {
        Observacao = texto ?? "";
        Text = "Garriren Conecta - Observação do pedido";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(560, 360);
        Size = new Size(760, 480);
        BackColor = Color.FromArgb(243, 244, 246);
        ShowInTaskbar = false;

        // Same limits as the order form's remarks box, so nothing typed here is cut on the way back.
        _txtObservacao.Dock = DockStyle.Fill;
        _txtObservacao.Font = new Font("Segoe UI", 11F);
        _txtObservacao.MaxLength = 4000;
        _txtObservacao.Multiline = true;
        _txtObservacao.AcceptsReturn = true;
        _txtObservacao.ScrollBars = ScrollBars.Vertical;
        _txtObservacao.ReadOnly = !editavel;
        _txtObservacao.Text = Observacao;

        var corpo = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 16, 16, 8) };
        corpo.Controls.Add(_txtObservacao);

        var botoes = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 52,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(8, 6, 12, 6)
        };
        var btnFechar = PedidoItemGradeForm.CriarBotao(editavel ? "CANCELAR" : "FECHAR", 120, Color.FromArgb(37, 39, 42), Color.White);
        btnFechar.DialogResult = DialogResult.Cancel;
        botoes.Controls.Add(btnFechar);
        if (editavel)
        {
            var btnOk = PedidoItemGradeForm.CriarBotao("OK", 120, Color.FromArgb(196, 160, 100), Color.FromArgb(32, 33, 36));
            btnOk.Click += (_, _) =>
            {
                Observacao = _txtObservacao.Text;
                DialogResult = DialogResult.OK;
                Close();
            };
            botoes.Controls.Add(btnOk);
        }
        CancelButton = btnFechar;

        Controls.Add(corpo);
        Controls.Add(botoes);
        Shown += (_, _) =>
        {
            _txtObservacao.Focus();
            _txtObservacao.SelectionStart = _txtObservacao.TextLength;
        };
    }
}
