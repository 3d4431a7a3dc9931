/*
 * Maps rectangles on ten catalogue pages to the product codes each rectangle represents, and
 * applies chosen quantities to a draft order. The area list is built once from fixed coordinates.
 * Many areas take their codes from CatalogoPaService.Produtos by code prefix, so they depend on
 * that catalogue's code format. DefinirQuantidades checks the order status and every quantity
 * before it changes anything, then adds, updates or removes items by code.
 */
using System.Drawing;
using OFF.Models;

namespace OFF.Services;

/// <summary>
/// Retangulo holds x, y, width and height; Codigos lists the products the area offers.
/// </summary>
public sealed record AreaCatalogoPa(int Pagina, RectangleF Retangulo, IReadOnlyList<string> Codigos);

public static class CatalogoPaVisual
{
    /// <summary>
    /// The numeric prefix of each title matches the Pagina number used by the areas below.
    /// </summary>
    public static IReadOnlyList<string> Paginas { get; } = ["01 - Mostruários", "02 - Mostruários", "03 - Embalagens",
        "04 - Embalagens", "05 - Embalagens", "06 - Limpeza", "07 - Etiquetas", "08 - Medidores", "09 - Acessórios",
        "10 - Acessórios"];

    public static IReadOnlyList<AreaCatalogoPa> Areas { get; } = Criar();

    private static List<AreaCatalogoPa> Criar()
    {
        // Matches the prefix plus a space, so "AC02 G" picks AC02 G AG and AC02 G AU but not AC02
        // M. "MO06" yields its nine colour variants in the catalogue's ordinal order.
        string[] Grupo(string prefixo) => CatalogoPaService.Produtos
            .Where(p => p.Codigo.StartsWith(prefixo + " ", StringComparison.Ordinal))
            .Select(p => p.Codigo).ToArray();
        var a = new List<AreaCatalogoPa>();
        // Integer coordinates are widened into a RectangleF.
        void Add(int p, int x, int y, int w, int h, string[] codigos) => a.Add(new(p, new(x, y, w, h), codigos));

        // Páginas 1 e 2 — Mostruários. Páginas 3 a 5 — Embalagens.
        Add(1,28,91,288,332,["MO01 PR"]);
        Add(1,318,91,287,332,["MO01 VM"]);
        Add(1,28,425,288,332,["MO03"]);
        Add(1,318,425,287,332,Grupo("MO06"));
        Add(2,28,89,287,331,Grupo("MO08"));
        Add(2,317,89,288,331,Grupo("MO09"));
        Add(3,28,89,287,331,["EM01 P FA","EM01 M FA"]);
        Add(3,317,89,288,331,["EM01 P BA","EM01 M BA"]);
        Add(3,28,423,287,330,["EM02 P PR","EM02 M PR"]);
        Add(3,317,423,288,330,["EM02 P PR"]);
        Add(4,25,90,287,330,["EM03 M"]);
        Add(4,315,90,286,165,["EM04 M FA"]);
        Add(4,315,256,286,164,["EM04 P FA"]);
        Add(4,25,423,287,184,["EM04 M BA"]);
        Add(4,25,608,287,146,["EM04 P BA"]);
        Add(4,315,423,286,331,["EM05 P"]);
        Add(5,25,90,287,330,["EM06 P","EM06 G"]);
        Add(5,315,90,286,330,["EM07"]);
        Add(5,25,423,287,331,["EM08 M"]);
        Add(5,315,423,286,331,["EM08 G"]);
        // Página 6 — Limpeza, 7 — Etiquetas, 8 — Medidores, 9 e 10 — Acessórios.
        Add(6,25,90,287,330,["LI01"]);
        Add(6,315,90,286,330,["LI02"]);
        Add(6,25,423,287,331,["LI03"]);
        Add(7,25,90,287,176,["ET01"]);
        Add(7,25,267,287,153,["ET02"]);
        Add(7,315,90,286,176,["ET03"]);
        Add(7,315,267,286,153,["ET08"]);
        Add(7,25,423,287,331,["ET04"]);
        Add(8,28,92,287,331,["PA0001"]);
        Add(8,318,92,287,331,["PA0002"]);
        Add(8,28,426,287,330,["PA0003"]);
        Add(9,28,92,287,331,Grupo("AC01"));
        Add(9,318,92,287,172,Grupo("AC02 G"));
        Add(9,318,265,287,158,Grupo("AC02 M"));
        Add(9,28,426,287,115,Grupo("AC03 G"));
        Add(9,28,542,287,105,Grupo("AC03 M"));
        Add(9,28,648,287,108,Grupo("AC03 P"));
        Add(9,318,426,287,116,Grupo("AC04 G"));
        Add(9,318,543,287,104,Grupo("AC04 M"));
        Add(9,318,648,287,108,Grupo("AC04 P"));
        Add(10,28,92,287,331,Grupo("AC05"));
        Add(10,318,92,287,122,Grupo("AC06 G"));
        Add(10,318,215,287,105,Grupo("AC06 M"));
        Add(10,318,321,287,102,Grupo("AC06 P"));
        Add(10,28,426,287,330,Grupo("AC07"));
        Add(10,318,426,287,330,Grupo("AC08"));
        return a;
    }

    // Permite zerar um item para remover do pedido; usa a regra fixa de unidades do PA.
    public static void DefinirQuantidades(PedidoPa pedido, IReadOnlyDictionary<string, decimal> quantidades)
    {
        if (pedido.Status != "N") throw new InvalidOperationException("Somente rascunhos podem ser alterados.");
        // Every code is resolved first; Single throws for a code absent from the catalogue before
        // the order is touched.
        var atualizacoes = quantidades.Select(kv => (
            Produto: CatalogoPaService.Produtos.Single(p => p.Codigo == kv.Key),
            Quantidade: kv.Value)).ToList();
        foreach (var (produto, quantidade) in atualizacoes)
        {
            // Validation runs as a separate pass, so one bad entry rejects the whole dictionary
            // with no partial change. A quantity must be from 0 to 999999 with at most three
            // decimals, and whole unless the unit is "GR". For example, 2.5 passes for AC01 AG but
            // fails for AC05 AG (DZ), and 1.2345 always fails.
            if (quantidade < 0 || quantidade > 999999 || decimal.Round(quantidade, 3) != quantidade ||
                produto.Unidade != "GR" && decimal.Truncate(quantidade) != quantidade)
                throw new InvalidDataException("Quantidade inválida para a unidade do produto.");
        }
        foreach (var (produto, quantidade) in atualizacoes)
        {
            var item = pedido.Itens.FirstOrDefault(i => i.Codigo == produto.Codigo);
            // Zero removes a matching item and is ignored when there is none, so zeroing an absent
            // code is not an error.
            if (quantidade == 0) { if (item != null) pedido.Itens.Remove(item); continue; }
            // An existing item keeps its stored description, unit and price. Only a new item
            // copies them from the catalogue.
            if (item != null) item.Quantidade = quantidade;
            else pedido.Itens.Add(new ItemPedidoPa { Codigo = produto.Codigo, Descricao = produto.Descricao,
                Unidade = produto.Unidade, Preco = produto.Preco, Quantidade = quantidade });
        }
    }
}
