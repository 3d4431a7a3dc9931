/*
 * Totals over a list of removed items, recomputed on each read. An empty list gives zeros and
 * PossuiRemocoes false.
 */
using System.Collections.Generic;
using System.Linq;

namespace OFF.Models;

public sealed record ResultadoRemocaoObsoletos(
    IReadOnlyList<ItemObsoletoRemovido> Itens)
{
    public int Combinacoes => Itens.Count;

    public int Quantidade => Itens.Sum(i => i.Quantidade);

    public decimal ValorBruto => Itens.Sum(i => i.ValorBruto);

    public decimal ValorDesconto => Itens.Sum(i => i.ValorDesconto);

    public decimal ValorIpi => Itens.Sum(i => i.ValorIpi);

    public decimal ValorTotalComIpi => Itens.Sum(i => i.ValorTotalComIpi);

    public bool PossuiRemocoes => Itens.Count > 0;
}
