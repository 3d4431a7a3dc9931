/*
 * Holds the order form's sale rules. It picks combo items, normalizes text and maps sale-type
 * codes to labels. It checks export sales (code "05") against the customer's UF "EX", the user's
 * permission and table 05 at 20%. It also rebuilds the discount choices from the selected sale
 * type.
 */
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using OFF.Models;

namespace OFF.Forms;

public partial class PedidoForm : BaseForm
{
    /// <summary>
    /// Returns the selected item as T. A missing item, or one of another type, throws with a
    /// message naming the field.
    /// </summary>
    private static T ObterSelecionado<T>(ComboBox combo, string nomeCampo) where T : class =>
        combo.SelectedItem as T ?? throw new InvalidOperationException($"Selecione {nomeCampo}.");

    /// <summary>
    /// Blank text becomes null. Other text is trimmed and upper-cased, so " sp " gives "SP".
    /// </summary>
    private static string? NormalizarTexto(string? texto) =>
        string.IsNullOrWhiteSpace(texto) ? null : texto.Trim().ToUpperInvariant();

    /// <summary>
    /// Codes 01, 02 and 05 get fixed labels. Any other code uses the description without a leading
    /// "VENDA ".
    /// </summary>
    private static string ObterDescricaoTipoVenda(ModeloPedidoCadastro modelo) =>
        modelo.Codigo switch
        {
            "01" => "VAREJO",
            "02" => "ATACADO",
            "05" => "EXPORTAÇÃO",
            _ => RemoverPrefixoVenda(modelo.Descricao)
        };

    private static void ValidarTabelaExportacao(string codigoTipoVenda, string? codigoTabela, int percentualTabela)
    {
        // Only export sales are checked, and both the table code and the percentage must match.
        if (codigoTipoVenda == "05" && (codigoTabela != "05" || percentualTabela != 20))
        {
            throw new InvalidOperationException("Venda exportação deve utilizar a tabela 05 (+20%).");
        }
    }

    /// <summary>
    /// Needs both UF "EX" (trimmed, case-insensitive) and the user's export permission.
    /// </summary>
    private static bool PodeVenderExportacao(string? uf, SessaoUsuario usuario) =>
        string.Equals(uf?.Trim(), "EX", StringComparison.OrdinalIgnoreCase) &&
        usuario.PodeVenderExportacao;

    private static void ValidarVendaExportacao(string codigoTipoVenda, string? uf, SessaoUsuario usuario)
    {
        if (codigoTipoVenda != "05")
        {
            return;
        }

        // The UF is checked before the permission, so a wrong UF is reported even for a permitted
        // user.
        if (!string.Equals(uf?.Trim(), "EX", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Venda exportação é permitida somente para cliente com UF EX.");
        }

        if (!usuario.PodeVenderExportacao)
        {
            throw new UnauthorizedAccessException("Venda exportação é permitida somente para usuários dos perfis 5 ou 8.");
        }
    }

    private static string RemoverPrefixoVenda(string descricao) =>
        descricao.StartsWith("VENDA ", StringComparison.OrdinalIgnoreCase)
            ? descricao["VENDA ".Length..]
            : descricao;

    private void AtualizarDescontos()
    {
        // Keeps the current percentage, or 0 if none, so it can be reselected after the list is
        // replaced.
        var percentualAtual = (cboDesconto.SelectedItem as DescontoPedidoOpcao)?.Percentual ?? 0;
        var atacado = Convert.ToString(cboTipoVenda.SelectedValue) == "02";
        // Only wholesale (code "02") offers the 20% option.
        cboDesconto.DataSource = (atacado ? new[] { 0, 5, 10, 20 } : new[] { 0, 5, 10 })
            .Select(p => new DescontoPedidoOpcao(p))
            .ToList();
        // A 20% choice falls back to 0 when the new list lacks it, as when switching from
        // wholesale to retail.
        SelecionarValor(cboDesconto, percentualAtual == 20 && !atacado ? 0 : percentualAtual);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }
}
