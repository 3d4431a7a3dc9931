/*
 * Record for one removed order item: its product attributes, quantity and money values, plus a
 * one-line description joined with " | ".
 */
using System.Collections.Generic;

namespace OFF.Models;

public sealed record ItemObsoletoRemovido(
    long PedidoItemIdLocal,
    string Item,
    string Colecao,
    string Produto,
    string Referencia,
    string Banho,
    string Tamanho,
    string Acabamento,
    int Quantidade,
    decimal PrecoUnitario,
    decimal ValorBruto,
    decimal ValorDesconto,
    decimal ValorIpi,
    decimal ValorTotalComIpi)
{
    /// <summary>
    /// Example: Item "X", Colecao "12", Tamanho "00", Acabamento " B ", Banho "" and Quantidade
    /// 1500 give "X | COL. 12 | ACAB. B | QTDE. 1,500". The separator in the quantity follows the
    /// current culture.
    /// </summary>
    public string Descricao
    {
        get
        {
            var partes = new List<string>
            {
                Item,
                "COL. " + Colecao
            };

            AdicionarSeInformado(partes, "TAM.", Tamanho);
            AdicionarSeInformado(partes, "ACAB.", Acabamento);
            AdicionarSeInformado(partes, "BANHO", Banho);
            partes.Add($"QTDE. {Quantidade:N0}");
            return string.Join(" | ", partes);
        }
    }

    private static void AdicionarSeInformado(ICollection<string> partes, string titulo, string? valor)
    {
        valor = valor?.Trim();
        // Null, blank, "00" and "000" add nothing. Colecao never passes through this check.
        if (!string.IsNullOrEmpty(valor) && valor != "00" && valor != "000")
            partes.Add(titulo + " " + valor);
    }
}
