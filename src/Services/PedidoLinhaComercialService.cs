/*
 * Splits a PedidoItem's variations into commercial lines, one for each distinct combination of
 * normal reference, CodTer, normal base price, collection, brand, and promotion and outlet flags.
 * Each line also carries one baixo teor reference and price, which must be identical across every
 * variation it holds. Lines come out sorted by reference, CodTer and price.
 */
using OFF.Models;

namespace OFF.Services;

public sealed class PedidoLinhaComercialService
{
    public IReadOnlyList<PedidoLinhaComercial> Agrupar(PedidoItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        // Text parts of the key are trimmed and a null Marca becomes empty, so " R1 " and "R1"
        // share a line; the key otherwise compares strings case-sensitively.
        return item.Variacoes
            .GroupBy(
                variacao => new ChaveLinha(
                    variacao.ReferenciaNormal.Trim(),
                    variacao.CodTer.Trim(),
                    variacao.PrecoBaseNormal,
                    item.Colecao.Trim(),
                    variacao.Marca?.Trim() ?? "",
                    variacao.Promocao,
                    variacao.Outlet))
            .Select(grupo => MontarLinha(item, grupo))
            .OrderBy(linha => linha.ReferenciaNormal)
            .ThenBy(linha => linha.CodTer)
            .ThenBy(linha => linha.PrecoBaseNormal)
            .ToList();
    }

    private static PedidoLinhaComercial MontarLinha(
        PedidoItem item,
        IGrouping<ChaveLinha, PedidoItemVariacao> grupo)
    {
        var variacoes = grupo
            .OrderBy(variacao => variacao.CodBanho)
            .ThenBy(variacao => variacao.Tamanho)
            .ThenBy(variacao => variacao.Acabamento)
            .ThenBy(variacao => variacao.Produto)
            .ToList();

        // A null baixo teor reference is counted as empty, so null and "" count as the same value
        // here.
        var referenciasBt = variacoes
            .Select(variacao => variacao.ReferenciaBaixoTeor?.Trim() ?? "")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var precosBt = variacoes
            .Select(variacao => variacao.PrecoBaseBaixoTeor)
            .Distinct()
            .ToArray();

        // Every variation in a line must agree on one baixo teor reference and one price; for
        // example, one variation with BT1 and another without gives two values and fails.
        if (referenciasBt.Length != 1 || precosBt.Length != 1)
        {
            throw new InvalidDataException(
                $"A referência {grupo.Key.Referencia} possui dados incompatíveis para baixo teor.");
        }

        var referenciaBt = referenciasBt[0];
        var precoBt = precosBt[0];
        // Reference and price must be both present or both absent; an empty reference with a
        // price, or a reference with a null price, is rejected.
        if (string.IsNullOrEmpty(referenciaBt) != (precoBt is null))
        {
            throw new InvalidDataException(
                $"A referência {grupo.Key.Referencia} possui dados incompletos para baixo teor.");
        }

        return new PedidoLinhaComercial
        {
            PedidoItemIdLocal = item.IdLocal,
            ItemDigitado = item.Item,
            Colecao = grupo.Key.Colecao,
            ReferenciaNormal = grupo.Key.Referencia,
            ReferenciaBaixoTeor = string.IsNullOrEmpty(referenciaBt) ? null : referenciaBt,
            CodTer = grupo.Key.CodTer,
            PrecoBaseNormal = grupo.Key.Preco,
            PrecoBaseBaixoTeor = precoBt,
            Marca = string.IsNullOrEmpty(grupo.Key.Marca) ? null : grupo.Key.Marca,
            Promocao = grupo.Key.Promocao,
            Outlet = grupo.Key.Outlet,
            Variacoes = variacoes
        };
    }

    /// <summary>
    /// Record equality compares all seven members by value, which is what lets GroupBy merge
    /// variations that share them.
    /// </summary>
    private sealed record ChaveLinha(
        string Referencia,
        string CodTer,
        decimal Preco,
        string Colecao,
        string Marca,
        bool Promocao,
        bool Outlet);
}
