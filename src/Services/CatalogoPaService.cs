/*
 * Builds a fixed product catalogue in memory once, the first time the static class is used, and
 * exposes it as a read-only list sorted by code. The builder fills a local list through a small
 * helper that turns a code, description, unit and price into a ProdutoPa. Loops generate variants
 * by finish, by colour letters or by metal. The final ordinal sort makes the list order
 * independent of the order of the calls below.
 */
using OFF.Models;

namespace OFF.Services;

public static class CatalogoPaService
{
    /// <summary>
    /// Initialized once by the static initializer, so every reader shares the same list.
    /// </summary>
    public static IReadOnlyList<ProdutoPa> Produtos { get; } = Criar();

    private static List<ProdutoPa> Criar()
    {
        var p = new List<ProdutoPa>();

        // Turns two-letter colour codes into the names used in descriptions. An unknown code falls
        // through as itself, so a new letter in a loop still produces a description instead of
        // throwing.
        static string Cor(string l) => l switch
        {
            "AP" => "Animal print", "AZ" => "Azul", "CZ" => "Cinza", "MR" => "Marrom", "ND" => "Nude", "PL" => "Palha",
            "PR" => "Preto", "SA" => "Salmão", "VD" => "Verde", "RS" => "Rosa", "NC" => "Nude cintilante",
            "NP" => "Nude perolado", "NR" => "Nude rosado", "VN" => "Vinho", _ => l
        };
        // Each finish produces four items; for example, "BA" gives EM01 M BA, EM01 P BA, EM04 M BA
        // and EM04 P BA. Only EM04 M is priced by finish: 8.7 for BA and 8.9 for FA.
        foreach (var c in new[] { "BA", "FA" })
        {
            A("EM01 M " + c, "TNT 12x8 " + c + " - pacote com 50", "PT", 92); A("EM01 P " + c, "TNT 9x6 " + c + " - pacote com 50", "PT", 83);
            A("EM04 M " + c, "Estojo rígido 10x10x4,5 " + c, "UN", c == "BA" ? 8.7m : 8.9m); A("EM04 P " + c, "Estojo rígido 5x5x4 " + c, "UN", 6.1m);
        }
        A("EM02 M PR", "Saquinho veludo M - cento", "CT", 90); A("EM02 P PR", "Saquinho veludo P - cento", "CT", 85);
        A("EM03 M", "Sacola papel 15x15", "UN", 3.2m); A("EM05 P", "Estojo rosa 6x6x4", "UN", 5.2m);
        A("EM06 G", "Caixa envelope 8x9 - cento", "CT", 57); A("EM06 P", "Caixa envelope 5x5 - cento", "CT", 38);
        A("EM07", "Caixa conjunto 7x7 - pacote com 10", "PT", 29);
        A("EM08 G", "Caixa preta acrílico G", "UN", 2.4m); A("EM08 M", "Caixa preta acrílico M", "UN", 1.8m);
        A("ET01", "Etiqueta lisa brinco - pacote com 1.000", "PT", 8.4m); A("ET02", "Etiqueta lisa anel - pacote com 1.000", "PT", 8.4m);
        A("ET03", "Etiqueta lisa com fio - pacote com 1.000", "PT", 26.8m); A("ET04", "Trava anel / ilhós - pacote com 1.000", "PT", 41);
        A("ET08", "Etiqueta lisa sem fio - pacote com 1.000", "PT", 8.4m);
        A("LI01", "Flanela", "UN", 5.72m); A("LI02", "Limpa folheado 40ml", "UN", 9.9m); A("LI03", "Limpa prata 40ml", "UN", 9.9m);
        A("MO01 PR", "Mostruário preto 25,5x18,5", "UN", 75); A("MO01 VM", "Mostruário vermelho 24x16", "UN", 65); A("MO03", "Maleta mista 30x22x9", "UN", 208);
        // Each colour letter becomes one product at the same price; for example, "AP" yields code
        // "MO06 AP" with description "Estojo duplo G 35,5x24x9,5 - Animal print".
        foreach (var l in new[] { "AP", "AZ", "CZ", "MR", "ND", "PL", "PR", "SA", "VD" }) A("MO06 " + l, "Estojo duplo G 35,5x24x9,5 - " + Cor(l), "UN", 185);
        foreach (var l in new[] { "CZ", "RS", "SA", "VD" }) A("MO08 " + l, "Estojo pequeno 14x14x4,5 - " + Cor(l), "UN", 81);
        foreach (var l in new[] { "AZ", "CZ", "MR", "NC", "NP", "NR", "PR", "VN" }) A("MO09 " + l, "Estojo duplo P 20x15x9 - " + Cor(l), "UN", 108);
        A("PA0001", "Aneleira de plástico", "UN", 10); A("PA0002", "Medidor de anel - bastão de metal", "UN", 75); A("PA0003", "Aneleira de metal", "UN", 75);
        // Each metal yields 15 codes ending in its letters. AC01 and AC02 descriptions keep the
        // raw letters, while AC03 to AC08 use "Ouro" for AU and "Prata" for any other value.
        foreach (var m in new[] { "AG", "AU" })
        {
            // AC01 is the only item sold by gram ("GR"), the one unit for which DefinirQuantidades
            // accepts fractional quantities.
            A("AC01 " + m, "Argola " + m + " - grama", "GR", 2.5m);
            A("AC02 G " + m, "Contra-argola G " + m + " - dúzia", "DZ", 37); A("AC02 M " + m, "Contra-argola M " + m + " - dúzia", "DZ", 31);
            var md = m == "AU" ? "Ouro" : "Prata";
            A("AC03 G " + m, "Fecho baleia G " + md + " - dúzia", "DZ", 10.2m); A("AC03 M " + m, "Fecho baleia M " + md + " - dúzia", "DZ", 9.1m); A("AC03 P " + m, "Fecho baleia P " + md + " - dúzia", "DZ", 8.1m);
            A("AC04 G " + m, "Fecho boia G " + md, "UN", 10.6m); A("AC04 M " + m, "Fecho boia M " + md, "UN", 7.75m); A("AC04 P " + m, "Fecho boia P " + md, "UN", 7.3m);
            A("AC05 " + m, "Fecho comum " + md + " - dúzia", "DZ", 16);
            A("AC06 G " + m, "Fecho mosquetão G " + md + " - dúzia", "DZ", 31); A("AC06 M " + m, "Fecho mosquetão M " + md + " - dúzia", "DZ", 26); A("AC06 P " + m, "Fecho mosquetão P " + md + " - dúzia", "DZ", 21.6m);
            A("AC07 " + m, "Tarraxa comum " + md + " - dúzia", "DZ", 3.95m); A("AC08 " + m, "Tarraxa baby " + md + " - dúzia", "DZ", 5.6m);
        }
        // Ordinal comparison sorts by character code regardless of culture, so "AC01 AG" comes
        // before "EM01 M BA".
        return p.OrderBy(x => x.Codigo, StringComparer.Ordinal).ToList();
        // This local function is declared after the return but is callable throughout the method.
        // It captures p, so every call appends to the same list.
        void A(string code,string desc,string unit,decimal price)=>p.Add(new(code,desc,unit,price));
    }
}
