/*
 * Modal dialog that returns the user's choice through AcaoSelecionada and DialogResult. The two
 * action buttons close with OK, and Retornar, Esc or the close box with Cancel. The grid is filled
 * on Load from the local pending-client list, so the dialog appears before the read finishes. The
 * third button sets Descartar under both captions; what that means is left to the caller.
 */
using OFF.Data;
using OFF.Models;
using OFF.Repositories;

namespace OFF.Forms;

/// <summary>
/// Lists the clients with local changes not yet transmitted and asks what to do with them, before
/// ATUALIZAR (<c>atualizar</c> true) or on exit. Before an update the third choice discards the
/// local changes; on exit it closes and keeps them pending.
/// </summary>
public sealed class PendenciasForm : BaseForm
{
    /// <summary>
    /// Filled only by CarregarAsync, with one row per pending client.
    /// </summary>
    readonly DataGridView _dgvClientes = new();

    /// <summary>
    /// Set only through Encerrar; if the dialog is closed any other way it stays at the enum's
    /// default.
    /// </summary>
    public AcaoPendencias AcaoSelecionada { get; private set; }

    public PendenciasForm(bool atualizar)
    {
        Text = "Garriren Conecta - Clientes pendentes";
        StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
        ClientSize = new Size(640, 400); BackColor = Color.White; Font = new Font("Segoe UI", 9F);
        var titulo = new Label { AutoSize = false, Location = new Point(24, 18), Size = new Size(592, 30), Font = new Font("Segoe UI", 15F, FontStyle.Bold), ForeColor = Color.FromArgb(32, 33, 36), Text = "CLIENTES NÃO TRANSMITIDOS" };
        var mensagem = new Label
        {
            AutoSize = false, Location = new Point(26, 54), Size = new Size(590, 44), ForeColor = Color.FromArgb(75, 85, 99),
            Text = atualizar
                ? "Estes clientes têm alterações locais ainda não transmitidas. Transmita-os antes de atualizar a base, ou descarte as alterações (clientes novos deste computador são excluídos)."
                : "Estes clientes têm alterações locais ainda não transmitidas. Transmita-os antes de sair, ou saia mantendo-os pendentes para a próxima transmissão."
        };
        _dgvClientes.Location = new Point(26, 104); _dgvClientes.Size = new Size(588, 220);
        _dgvClientes.ReadOnly = true; _dgvClientes.AllowUserToAddRows = false; _dgvClientes.AllowUserToDeleteRows = false; _dgvClientes.RowHeadersVisible = false;
        _dgvClientes.SelectionMode = DataGridViewSelectionMode.FullRowSelect; _dgvClientes.BackgroundColor = Color.White;
        _dgvClientes.Columns.Add("Situacao", "Situação"); _dgvClientes.Columns.Add("Codigo", "Código");
        _dgvClientes.Columns.Add("Razao", "Razão social"); _dgvClientes.Columns.Add("UF", "UF");
        // The first three columns take 510 pixels in all, and UF takes whatever is left of the
        // grid's 588.
        _dgvClientes.Columns[0].Width = 80; _dgvClientes.Columns[1].Width = 70; _dgvClientes.Columns[2].Width = 360; _dgvClientes.Columns[3].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        var transmitir = CriarBotao(atualizar ? "TRANSMITIR E ATUALIZAR" : "TRANSMITIR E SAIR", 26, 342, 200, Color.FromArgb(196, 160, 100), Color.FromArgb(32, 33, 36));
        // Both captions map to AcaoPendencias.Descartar.
        var terceira = CriarBotao(atualizar ? "DESCARTAR E ATUALIZAR" : "SAIR SEM TRANSMITIR", 236, 342, 200, Color.FromArgb(86, 88, 92), Color.White);
        var retornar = CriarBotao("RETORNAR", 446, 342, 168, Color.FromArgb(37, 39, 42), Color.White);
        transmitir.Click += (_, _) => Encerrar(AcaoPendencias.Transmitir);
        terceira.Click += (_, _) => Encerrar(AcaoPendencias.Descartar);
        retornar.Click += (_, _) => Encerrar(AcaoPendencias.Retornar);
        Controls.AddRange(new Control[] { titulo, mensagem, _dgvClientes, transmitir, terceira, retornar });
        // Esc and the title bar's close both leave AcaoSelecionada at Retornar, the enum's default.
        AcceptButton = transmitir; CancelButton = retornar;
        // The handler is not awaited by the form, so the dialog is already usable while the list
        // loads.
        Load += async (_, _) => await CarregarAsync();
    }

    /// <summary>
    /// The list is only informative: a read failure shows in the grid's place and the choices stay
    /// available.
    /// </summary>
    async Task CarregarAsync()
    {
        try
        {
            var pendentes = await new ClienteLocalRepository(new SqliteConnectionFactory()).ListarPendentesAsync();
            foreach (var cliente in pendentes)
                _dgvClientes.Rows.Add(cliente.Situacao == SituacaoSincronizacao.Novo ? "NOVO" : "ALTERADO",
                    cliente.CodCliWeb, cliente.RazaoSocial, cliente.Estado);
        }
        catch (Exception ex)
        {
            // If the dialog was closed and disposed while the read ran, the error row is not
            // added.
            if (!IsDisposed) _dgvClientes.Rows.Add("", "", "Não foi possível listar os clientes: " + ex.Message, "");
        }
    }

    void Encerrar(AcaoPendencias acao)
    {
        AcaoSelecionada = acao;
        // Retornar gives Cancel and the other two choices give OK, so a caller can test either
        // property.
        DialogResult = acao == AcaoPendencias.Retornar ? DialogResult.Cancel : DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Shared button style. UseVisualStyleBackColor is false so the given BackColor is actually
    /// painted.
    /// </summary>
    static Button CriarBotao(string texto, int x, int y, int largura, Color fundo, Color textoCor) =>
        new() { Location = new Point(x, y), Size = new Size(largura, 38), Text = texto, BackColor = fundo, ForeColor = textoCor, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9F, FontStyle.Bold), UseVisualStyleBackColor = false };
}
