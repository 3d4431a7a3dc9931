/*
 * Builds three PDF reports with PDFsharp from a DataTable: a price list in three side-by-side
 * column groups per page, a client listing grouped by city, and a landscape billing grid. Each
 * generator takes the table, an OpcoesRelatorioPdf for header and footer text, and a destination
 * path, and saves the document there. The client and billing reports draw the body first through a
 * local NovaPagina closure that swaps the current page's XGraphics. They then reopen every page in
 * append mode to add the shared header once the final page count is known. Direita, Logo and
 * Quebrar are shared helpers for right-aligned text, image boxes and word wrapping.
 */
using PdfSharp;
using PdfSharp.Drawing;using PdfSharp.Pdf;
using System.Data;
using System.Globalization;

namespace OFF.Services;

/// <summary>
/// Options shared by the three generators; not every generator reads every property.
/// </summary>
public sealed record OpcoesRelatorioPdf
{
    /// <summary>
    /// Compared against exact strings in GerarPrecos: the default draws both logos side by side at
    /// x 20 and x 90, and two specific values suppress one of them; any other value draws both at x
    /// 20.
    /// </summary>
    public string Marca { get; init; } = "Todas";
    /// <summary>
    /// Printed at the left of each price-list footer, with " COM IPI" appended when IncluirIpi is
    /// true.
    /// </summary>
    public string Tabela { get; init; } = "00";
    public bool IncluirIpi { get; init; }
    /// <summary>
    /// EmitidoPor and Representante are printed only in the headers of the client and billing
    /// reports.
    /// </summary>
    public string EmitidoPor { get; init; } = "";
    public string Representante { get; init; } = "";
}

public static class RelatorioModeloOriginalPdfService
{
    /// <summary>
    /// pt-BR culture used for the month name in the price-list title and for every C2 currency
    /// value.
    /// </summary>
    private static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("pt-BR");
    private static readonly XFont Fonte = new("Arial", 9);
    private static readonly XFont Negrito = new("Arial", 9, XFontStyleEx.Bold);

    /// <summary>
    /// Rows are sorted by Referência with ordinal comparison and then grouped by Família, so
    /// families appear in order of their lowest reference and each group keeps that sort. Every
    /// family starts on a new page and takes up to 165 rows per page. Throws
    /// InvalidOperationException without saving when the table has no rows.
    /// </summary>
    public static void GerarPrecos(DataTable dados, OpcoesRelatorioPdf opcoes, string caminho)
    {
        using var doc = new PdfDocument();
        doc.Info.Title = "Tabela de preço";
        doc.Info.Author = "Garriren Conecta";
        var familias = dados.Rows.Cast<DataRow>().OrderBy(r => Convert.ToString(r["Referência"]), StringComparer.Ordinal).GroupBy(r => Convert.ToString(r["Família"])!).ToArray();
        // Total pages for the footer, computed up front as a ceiling per family: 170 rows in one
        // family give (170 + 164) / 165 = 2 pages, and 10 rows give 1.
        var paginas = familias.Sum(g => (g.Count() + 164) / 165);
        var geradoEm = DateTime.Now;

        foreach (var familia in familias)
        foreach (var linhas in familia.Chunk(165))
        {
            var page = doc.AddPage();
            page.Size = PageSize.A4;
            using var g = XGraphics.FromPdfPage(page);
            double w = page.Width.Point - 40;
            if (opcoes.Marca != "Bella Melrivik") Logo(g, "RelatorioGarriren.png", 20, 10, 60, 20);
            if (opcoes.Marca != "Garriren") Logo(g, "RelatorioBellaMelrivik.png", opcoes.Marca == "Todas" ? 90 : 20, 10, 60, 20);
            Direita(g, geradoEm.ToString("MMMM yyyy", Cultura).ToUpper(Cultura), new XFont("Arial", 12), page.Width.Point - 20, 30);
            // Rows fill the page column by column: with 7 rows linhasColuna is 3, so column 0
            // takes indices 0–2, column 1 takes 3–5 and column 2 only index 6. At 165 rows each
            // column has 55 lines, the last ending at y 35 + 55 * 13 = 750.
            int linhasColuna = (linhas.Length + 2) / 3;
            // Each group is reference 0.9, collection 0.2 and price 1.0 of medida (2.1 in all),
            // and groups start 2.2 apart, so three groups end exactly at 20 + 6.5 * medida, the
            // right margin; on A4, w is about 555 pt and medida about 85 pt.
            double medida = w / 6.5;
            double[] medidas = [medida * .9, medida * .2, medida];
            for (int linha = 0; linha < linhasColuna; linha++)
            {
                double y = 35 + linha * 13;
                for (int coluna = 0; coluna < 3; coluna++)
                {
                    int indice = coluna * linhasColuna + linha;
                    // Skips the empty slots at the bottom of the last column when the row count is
                    // not a multiple of three.
                    if (indice >= linhas.Length) continue;
                    var row = linhas[indice];
                    // A null Preço prints as empty text instead of reaching the decimal
                    // conversion.
                    string[] valores = [Convert.ToString(row["Referência"]) ?? "", Convert.ToString(row["Coleção"]) ?? "", row["Preço"] == DBNull.Value ? "" : Convert.ToDecimal(row["Preço"]).ToString("C2", Cultura)];
                    double x = 20 + coluna * medida * 2.2;
                    for (int campo = 0; campo < 3; campo++)
                    {
                        // Shading follows the line index, not the row index, so all three groups
                        // on a line share the same background.
                        g.DrawRectangle(linha % 2 == 1 ? new XSolidBrush(XColor.FromArgb(245, 245, 245)) : XBrushes.White, x, y, medidas[campo], 13);
                        g.DrawRectangle(new XPen(XColors.Black, .5), x, y, medidas[campo], 13);
                        var texto = valores[campo];
                        var width = g.MeasureString(texto, Fonte).Width;
                        // Text wider than the cell minus 4 pt of padding gets a proportionally
                        // smaller font, never below 6 pt: a 100 pt wide text in an 84 pt cell gets
                        // 9 * 80 / 100 = 7.2 pt. At the 6 pt floor the text can still be wider
                        // than the cell.
                        var fonte = width <= medidas[campo] - 4 ? Fonte : new XFont("Arial", Math.Max(6, 9 * (medidas[campo] - 4) / width));
                        // Reference is left-aligned with 2 pt padding; collection and price are
                        // centered using their width in the font chosen above.
                        double deslocamento = campo == 0 ? 2 : (medidas[campo] - g.MeasureString(texto, fonte).Width) / 2;
                        g.DrawString(texto, fonte, XBrushes.Black, x + deslocamento, y + 9.7);
                        x += medidas[campo];
                    }
                }
            }
            double rodape = page.Height.Point - 15;
            g.DrawString(opcoes.Tabela + (opcoes.IncluirIpi ? " COM IPI" : ""), Fonte, XBrushes.Black, 20, rodape);
            string central = $"Gerada em {geradoEm:dd/MM/yyyy HH:mm:ss}";
            g.DrawString(central, Fonte, XBrushes.Black, (page.Width.Point - g.MeasureString(central, Fonte).Width) / 2, rodape);
            // Right after AddPage, PageCount equals the number of the page being drawn.
            Direita(g, $"Pág. {doc.PageCount} de {paginas}", Fonte, page.Width.Point - 20, rodape);
        }
        if (doc.PageCount == 0) throw new InvalidOperationException("Nenhum produto para exportar.");
        doc.Save(caminho);
    }

    /// <summary>
    /// Rows are ordered by Cidade, then Razão social, both case-insensitive in the current culture,
    /// and each client is printed as five wrapped text blocks. Body text starts below y 100 to
    /// leave room for the header drawn afterwards. An empty table still yields one page that
    /// carries only the header.
    /// </summary>
    public static void GerarClientes(DataTable dados, OpcoesRelatorioPdf opcoes, string caminho)
    {
        using var doc = new PdfDocument();
        doc.Info.Title = "Relatório de clientes";
        doc.Info.Author = "Garriren Conecta";
        // g, y and the page limits always describe the page being filled; NovaPagina replaces them
        // all, and the finally block disposes whatever graphics object is still open if drawing
        // throws.
        XGraphics? g = null;
        double y = 100, largura = 0, limite = 0;
        string cidadeAnterior = "";
        var geradoEm = DateTime.Now;
        void NovaPagina()
        {
            g?.Dispose();
            var page = doc.AddPage();
            page.Size = PageSize.A4;
            g = XGraphics.FromPdfPage(page);
            largura = page.Width.Point - 40;
            limite = page.Height.Point - 10;
            y = 100;
        }
        try
        {
            NovaPagina();
            foreach (var row in dados.Rows.Cast<DataRow>().OrderBy(r => Convert.ToString(r["Cidade"]), StringComparer.CurrentCultureIgnoreCase).ThenBy(r => Convert.ToString(r["Razão social"]), StringComparer.CurrentCultureIgnoreCase))
            {
                string Campo(string nome) => RelatorioConsultaPdfService.Formatar(row[nome], nome);
                var cidade = Campo("Cidade");
                string[] blocos = [$"Cliente: {Campo("Razão social")} - {Campo("Fantasia")} - {Campo("Cliente")}", "Cidade: " + cidade + " - UF: " + Campo("UF"), $"Endereço: {Campo("Endereço")} {Campo("Bairro")} CEP: {Campo("CEP")}", $"Contato: {Campo("Contato")} - Fones: {Campo("Telefone 1")} / {Campo("Telefone 2")} - E-Mail: {Campo("E-mail")}", "Data da última NFe: " + Campo("Última nota")];
                // A gray rule and a 19.5 pt gap separate city groups; the first client gets no
                // rule because cidadeAnterior starts empty.
                if (cidadeAnterior.Length > 0 && cidade != cidadeAnterior)
                {
                    g.DrawLine(new XPen(XColors.LightGray, .5), 20, y + 3, 20 + largura, y + 3);
                    y += 19.5;
                }
                cidadeAnterior = cidade;
                // Only the first block, the client identification, is bold; every block wraps to
                // the full body width.
                for (int bloco = 0; bloco < blocos.Length; bloco++)
                {
                    var fonte = bloco == 0 ? Negrito : Fonte;
                    foreach (var linha in Quebrar(g, blocos[bloco], fonte, largura))
                    {
                        // The page check runs per wrapped line, so a client's blocks can continue
                        // on the next page; y advances before drawing, so the first line lands at
                        // 113.5, below the header rule at 97.
                        if (y + 13.5 > limite) NovaPagina();
                        y += 13.5;
                        g.DrawString(linha, fonte, XBrushes.Black, 20, y);
                    }
                }
                y += 7.5;
            }
            // The last page's graphics is closed here before every page is reopened in Append
            // mode, which keeps the body and draws the header over it now that PageCount is final.
            g?.Dispose();
            g = null;
            for (int i = 0; i < doc.PageCount; i++)
            {
                var page = doc.Pages[i];
                using var gp = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
                // Logo is fitted proportionally into a 100 x 50 pt box, and the company lines
                // start at x 122, just right of that box.
                Logo(gp, "RelatorioEmpresa.png", 20, 10, 100, 50, true);
                gp.DrawString("BIJOUTERIAS LORLAREN LTDA", new XFont("Arial", 14, XFontStyleEx.Bold), XBrushes.Black, 122, 26);
                gp.DrawString("CNPJ: 00.000.000/0001-00", Fonte, XBrushes.Black, 122, 39.5);
                gp.DrawString("Rua Exemplo, 100 - Cidade Exemplo/UF   CEP: 00.000-000", Fonte, XBrushes.Black, 122, 53);
                gp.DrawString("Tel: (00) 0000-0000  |  Email: contato@empresa.example", Fonte, XBrushes.Black, 122, 66.5);
                Direita(gp, "Emitido por: " + opcoes.EmitidoPor, Fonte, page.Width.Point - 20, 20);
                Direita(gp, $"Data: {geradoEm:dd/MM/yyyy HH:mm}", Fonte, page.Width.Point - 20, 33.5);
                Direita(gp, $"Pág. {i + 1} de {doc.PageCount}", new XFont("Arial", 8), page.Width.Point - 20, 50);
                gp.DrawString("RELATÓRIO DE CLIENTES POR REPRESENTANTE", new XFont("Arial", 11, XFontStyleEx.Bold), XBrushes.Black, 20, 80);
                gp.DrawString("Vendedor: " + opcoes.Representante, Fonte, XBrushes.Black, 20, 92);
                gp.DrawLine(XPens.Black, 20, 97, page.Width.Point - 20, 97);
            }
            doc.Save(caminho);
        }
        finally { g?.Dispose(); }
    }

    /// <summary>
    /// Rows print in DataTable order as a twelve-column grid on landscape A4 with alternating
    /// shading, and only the first page gets the column header row. campos, cabecalhos and pesos
    /// are matched by position, so all three must keep the same length and order.
    /// </summary>
    public static void GerarCobranca(DataTable dados, OpcoesRelatorioPdf opcoes, string caminho)
    {
        using var doc = new PdfDocument();
        doc.Info.Title = "Relatório de cobrança";
        doc.Info.Author = "Garriren Conecta";
        string[] campos = ["Cliente", "Razão social", "Cidade", "UF", "Cobrança", "Documento", "Parcela", "Vencimento", "Situação", "Valor parcela", "Valor pago", "Valor em aberto"];
        string[] cabecalhos = ["CLIENTE", "RAZAO", "CIDADE", "UF", "COBRANCA", "DOC", "PARC", "VENC", "SITUACAO", "VALOR DA PARCELA", "VALOR PAGO", "VALOR EM ABERTO"];
        // Weights sum to 120, and each column gets its share of the usable width: Razão social
        // gets 36 / 120 of about 802 pt, roughly 240 pt.
        double[] pesos = [8, 36, 12, 3, 9, 6, 5, 8, 9, 8, 8, 8];
        var geradoEm = DateTime.Now;
        XGraphics? g = null;
        double y = 100, limite = 0;
        double[] medidas = [];
        void NovaPagina()
        {
            g?.Dispose();
            var page = doc.AddPage();
            page.Size = PageSize.A4;
            page.Orientation = PageOrientation.Landscape;
            g = XGraphics.FromPdfPage(page);
            medidas = pesos.Select(p => (page.Width.Point - 40) * p / pesos.Sum()).ToArray();
            limite = page.Height.Point - 30;
            y = 100;
        }
        // Draws one grid row whose height follows its tallest wrapped cell, at 9 pt per line plus
        // 4 pt padding. A row that does not fit in the remaining space moves to a new page. A row
        // taller than a whole page is split, drawing as many lines as fit and continuing on later
        // pages.
        void Linha(string[] valores, bool cabecalho, bool zebra)
        {
            var fonte = cabecalho ? Negrito : Fonte;
            var linhas = valores.Select((v, i) => Quebrar(g!, v, fonte, medidas[i] - 4).ToArray()).ToArray();
            // At least one line, so a row whose cells are all empty (Quebrar yields nothing) still
            // gets a 13 pt box.
            int total = Math.Max(1, linhas.Max(l => l.Length));
            if (y + total * 9 + 4 > limite) NovaPagina();
            for (int desenhadas = 0; desenhadas < total;)
            {
                // Lines that fit between y and limite, at least one: on a fresh page, limite is
                // about 565 and y is 100, so (565 - 100 - 4) / 9 = 51 lines, and a 60-line row
                // draws 51 here and the other 9 after the break.
                int trecho = Math.Min(Math.Max(1, (int)((limite - y - 4) / 9)), total - desenhadas);
                double altura = trecho * 9 + 4;
                double x = 20;
                for (int col = 0; col < valores.Length; col++)
                {
                    var fundo = cabecalho ? XColor.FromArgb(200, 200, 200) : zebra ? XColor.FromArgb(245, 245, 245) : XColors.White;
                    g!.DrawRectangle(new XSolidBrush(fundo), x, y, medidas[col], altura);
                    g.DrawRectangle(new XPen(XColors.Black, .5), x, y, medidas[col], altura);
                    // Cells with fewer lines than the row stop drawing text, while their box keeps
                    // the full row height.
                    for (int i = desenhadas; i < Math.Min(desenhadas + trecho, linhas[col].Length); i++)
                    {
                        // Header captions are centered; data is left-aligned with 2 pt padding.
                        double deslocamento = cabecalho ? (medidas[col] - g.MeasureString(linhas[col][i], fonte).Width) / 2 : 2;
                        g.DrawString(linhas[col][i], fonte, XBrushes.Black, x + deslocamento, y + 10 + (i - desenhadas) * 9);
                    }
                    x += medidas[col];
                }
                y += altura;
                desenhadas += trecho;
                if (desenhadas < total) NovaPagina();
            }
        }
        try
        {
            NovaPagina();
            Linha(cabecalhos, true, false);
            bool zebra = false;
            foreach (DataRow row in dados.Rows)
            {
                // Columns whose name starts with "Valor " are formatted as pt-BR currency unless
                // null; everything else, nulls included, goes through
                // RelatorioConsultaPdfService.Formatar.
                string[] valores = campos.Select(c => c.StartsWith("Valor ") && row[c] != DBNull.Value ? Convert.ToDecimal(row[c]).ToString("C2", Cultura) : RelatorioConsultaPdfService.Formatar(row[c], c)).ToArray();
                Linha(valores, false, zebra);
                // Shading alternates per data row and ignores page breaks.
                zebra = !zebra;
            }
            g?.Dispose();
            g = null;
            for (int i = 0; i < doc.PageCount; i++)
            {
                var page = doc.Pages[i];
                using var gp = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
                Logo(gp, "RelatorioEmpresa.png", 20, 10, 100, 50, true);
                // Company text starts at a fixed fraction of the usable width plus 2 pt, not at
                // the fixed x 122 used in the client report.
                double esquerda = 20 + (page.Width.Point - 40) * 20 / 110 + 2;
                gp.DrawString("BIJOUTERIAS LORLAREN LTDA", new XFont("Arial", 14, XFontStyleEx.Bold), XBrushes.Black, esquerda, 26);
                gp.DrawString("CNPJ: 00.000.000/0001-00", Fonte, XBrushes.Black, esquerda, 39.5);
                gp.DrawString("Rua Exemplo, 100 - Cidade Exemplo/UF   CEP: 00.000-000", Fonte, XBrushes.Black, esquerda, 53);
                gp.DrawString("Tel: (00) 0000-0000  |  Email: contato@empresa.example", Fonte, XBrushes.Black, esquerda, 66.5);
                Direita(gp, "Emitido por: " + opcoes.EmitidoPor, Fonte, page.Width.Point - 20, 20);
                Direita(gp, $"Data: {geradoEm:dd/MM/yyyy HH:mm}", Fonte, page.Width.Point - 20, 33.5);
                Direita(gp, $"Pág. {i + 1} de {doc.PageCount}", new XFont("Arial", 8), page.Width.Point - 20, 50);
                gp.DrawString("RELATÓRIO DE COBRANÇA POR REPRESENTANTE", new XFont("Arial", 11, XFontStyleEx.Bold), XBrushes.Black, 20, 80);
                gp.DrawString("Representante: " + opcoes.Representante, Fonte, XBrushes.Black, 20, 92);
                gp.DrawLine(XPens.Black, 20, 97, page.Width.Point - 20, 97);
            }
            doc.Save(caminho);
        }
        finally { g?.Dispose(); }
    }

    /// <summary>
    /// Right-aligns text so it ends at x by subtracting its measured width.
    /// </summary>
    private static void Direita(XGraphics g, string texto, XFont fonte, double x, double y) => g.DrawString(texto, fonte, XBrushes.Black, x - g.MeasureString(texto, fonte).Width, y);
    /// <summary>
    /// Loads the image from the Assets folder under the application directory on every call. With
    /// proporcional, the image keeps its aspect ratio inside the box, anchored top-left: a 400 x
    /// 100 pixel image in a 100 x 50 box scales by min(0.25, 0.5) and is drawn 100 x 25. Otherwise
    /// it is stretched to the box.
    /// </summary>
    private static void Logo(XGraphics g, string arquivo, double x, double y, double largura, double altura, bool proporcional = false)
    {
        using var image = XImage.FromFile(Path.Combine(AppContext.BaseDirectory, "Assets", arquivo));
        if (proporcional)
        {
            var escala = Math.Min(largura / image.PixelWidth, altura / image.PixelHeight);
            largura = image.PixelWidth * escala;
            altura = image.PixelHeight * escala;
        }
        g.DrawImage(image, x, y, largura, altura);
    }
    /// <summary>
    /// Greedy word wrap, yielded lazily: words join the current line while its measured width fits,
    /// and a word that does not fit starts a new line. A word wider than the whole width is broken
    /// character by character. Runs of spaces collapse, and empty or all-space text yields no
    /// lines.
    /// </summary>
    private static IEnumerable<string> Quebrar(XGraphics g, string texto, XFont fonte, double largura)
    {
        string atual = "";
        foreach (var palavra in texto.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string candidato = atual.Length == 0 ? palavra : atual + " " + palavra;
            if (g.MeasureString(candidato, fonte).Width <= largura) { atual = candidato; continue; }
            if (atual.Length > 0) yield return atual;
            atual = "";
            // A line is closed only when it already holds text, so a single character wider than
            // the width still gets its own line; the leftover tail stays in atual and can be
            // joined by the next words.
            foreach (var letra in palavra)
            {
                if (atual.Length > 0 && g.MeasureString(atual + letra, fonte).Width > largura)
                {
                    yield return atual;
                    atual = "";
                }
                atual += letra;
            }
        }
        if (atual.Length > 0) yield return atual;
    }
}
