/*
 * Builds PDF reports from a DataTable with PdfSharp. Gerar hands three report types to
 * RelatorioModeloOriginalPdfService and draws every other type itself as a table of wrapped cells.
 * Its local functions share the current graphics, the vertical position y and the page limits.
 * NovaPagina resets them and draws the title, filters and column header, and Linha draws one row,
 * opening a new page when the row would overflow. A record count follows the rows, a second pass
 * stamps every page with a numbered footer, and the file is saved.
 */
using System.Data;
using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using OFF.Repositories;

namespace OFF.Services;

public static class RelatorioConsultaPdfService
{
    static readonly CultureInfo Cultura = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Rules are tried in order. DBNull gives "", and a DateTime gives dd/MM/yyyy. Text in the
    /// "Última nota" column that parses with invariant culture is reformatted the same way.
    /// "Preço", or any column starting with "Valor ", becomes a pt-BR number with two decimals, so
    /// 1234.5 gives "1.234,50". Anything else uses pt-BR conversion. A non-numeric value in a money
    /// column makes Convert.ToDecimal throw.
    /// </summary>
    public static string Formatar(object? valor, string coluna) =>
        valor == DBNull.Value ? "" :
        valor is DateTime data ? data.ToString("dd/MM/yyyy", Cultura) :
        coluna == "Última nota" && DateTime.TryParse(Convert.ToString(valor), CultureInfo.InvariantCulture, out var dataNota) ? dataNota.ToString("dd/MM/yyyy", Cultura) :
        coluna == "Preço" || coluna.StartsWith("Valor ") ? Convert.ToDecimal(valor).ToString("N2", Cultura) :
        Convert.ToString(valor, Cultura) ?? "";

    public static void Gerar(DataTable dados, TipoRelatorioLocal tipo, string titulo, string filtros, string caminho, OpcoesRelatorioPdf? opcoes = null)
    {
        // These types return early and never reach the drawing code below. A null opcoes becomes
        // default options.
        if (tipo == TipoRelatorioLocal.Cobranca)
        {
            RelatorioModeloOriginalPdfService.GerarCobranca(dados, opcoes ?? new(), caminho);
            return;
        }
        if (tipo == TipoRelatorioLocal.Precos)
        {
            RelatorioModeloOriginalPdfService.GerarPrecos(dados, opcoes ?? new(), caminho);
            return;
        }
        if (tipo == TipoRelatorioLocal.Clientes)
        {
            RelatorioModeloOriginalPdfService.GerarClientes(dados, opcoes ?? new(), caminho);
            return;
        }

        using var documento = new PdfDocument();
        documento.Info.Title = titulo;
        documento.Info.Author = "Garriren Conecta";
        PdfSharp.Drawing.XGraphics? g = null;
        XFont fonte = new XFont("Arial", 9), negrito = new XFont("Arial", 9, XFontStyleEx.Bold);
        double y = 0, largura = 0, limite = 0;
        var colunas = dados.Columns.Cast<DataColumn>().ToArray();
        // Column widths are relative weights: Pedidos uses fixed weights and other types share the
        // width equally. Linha reads one width per column, so a Pedidos table with more than ten
        // columns fails.
        var pesos = tipo == TipoRelatorioLocal.Cobranca ? new double[] { 45, 105, 65, 23, 40, 48, 60, 32, 55, 80, 57, 57, 62 } :
            tipo == TipoRelatorioLocal.Pedidos ? new double[] { 100, 48, 155, 90, 25, 35, 65, 70, 50, 80 } :
            colunas.Select(_ => 1.0).ToArray();
        double[] medidas = Array.Empty<double>();
        void NovaPagina()
        {
            g?.Dispose();
            var pagina = documento.AddPage();
            pagina.Size = PdfSharp.PageSize.A4;
            pagina.Orientation = tipo is TipoRelatorioLocal.Pedidos or TipoRelatorioLocal.Clientes ? PdfSharp.PageOrientation.Landscape : PdfSharp.PageOrientation.Portrait;
            // Margins are 24 pt on each side. Rows stop 44 pt above the bottom, which leaves room
            // for the footer drawn 22 pt above it.
            largura = pagina.Width.Point - 48;
            limite = pagina.Height.Point - 44;
            // Weights become points in proportion to their sum. For example, weights 100 and 50
            // with 450 pt usable give 300 and 150.
            medidas = pesos.Select(p => largura * p / pesos.Sum()).ToArray();
            g = XGraphics.FromPdfPage(pagina);
            g.DrawString("GARRIREN CONECTA", new XFont("Arial", 15, XFontStyleEx.Bold), XBrushes.Black, 24, 32);
            g.DrawString(titulo, negrito, XBrushes.Black, 24, 49);
            y = 62;
            // Filters are wrapped to the full width and drawn under the title, 12 pt per line.
            foreach (var linha in Quebrar(g, filtros, fonte, largura))
            {
                g.DrawString(linha, fonte, XBrushes.DimGray, 24, y);
                y += 12;
            }
            y += 8;
            // Long header names are shortened or split over two lines to fit narrow columns.
            if (tipo != TipoRelatorioLocal.Clientes)
                Linha(colunas.Select(c => c.ColumnName switch
                {
                    "Representante" => "Rep.",
                    "Parcela" => "Parc.",
                    "Valor parcela" => "Valor\nparcela",
                    "Valor pago" => "Valor\npago",
                    "Valor em aberto" => "Valor em\naberto",
                    _ => c.ColumnName
                }).ToArray(), true);
        }
        void Linha(string[] valores, bool cabecalho = false)
        {
            var fnt = cabecalho ? negrito : fonte;
            // Each cell wraps to its width minus 8 pt, which matches the 4 pt inset used when
            // drawing.
            var linhas = valores.Select((v, i) => Quebrar(g!, v, fnt, medidas[i] - 8)).ToArray();
            // Row height fits the tallest cell: 11 pt per wrapped line plus 10, so 3 lines give 43
            // pt.
            var altura = linhas.Max(l => l.Length) * 11 + 10;
            // Only data rows break pages. The header row drawn by NovaPagina never does, so it
            // cannot start yet another page.
            if (!cabecalho && y + altura > limite) NovaPagina();
            double x = 24;
            for (int i = 0; i < valores.Length; i++)
            {
                g!.DrawRectangle(cabecalho ? XBrushes.LightGray : XBrushes.White, x, y, medidas[i], altura);
                g.DrawRectangle(XPens.LightGray, x, y, medidas[i], altura);
                for (int l = 0; l < linhas[i].Length; l++)
                    g.DrawString(linhas[i][l], fnt, XBrushes.Black, x + 4, y + 12 + l * 11);
                x += medidas[i];
            }
            y += altura;
        }
        try
        {
            // The first page must exist before any row is drawn, since Linha draws with g.
            NovaPagina();
            foreach (DataRow row in dados.Rows)
            {
                var valores = colunas.Select(c => Formatar(row[c], c.ColumnName)).ToArray();
                if (tipo != TipoRelatorioLocal.Clientes)
                {
                    Linha(valores);
                    continue;
                }
                var ficha = new[] { $"Cliente: {Formatar(row["Cliente"], "Cliente")} - {Formatar(row["Razão social"], "Razão social")} - {Formatar(row["Fantasia"], "Fantasia")}",
                    $"Cidade: {Formatar(row["Cidade"], "Cidade")} / {Formatar(row["UF"], "UF")} | Representante: {Formatar(row["Representante"], "Representante")}",
                    $"Endereço: {Formatar(row["Endereço"], "Endereço")} | Bairro: {Formatar(row["Bairro"], "Bairro")} | CEP: {Formatar(row["CEP"], "CEP")}",
                    $"Contato: {Formatar(row["Contato"], "Contato")} | Telefones: {Formatar(row["Telefone 1"], "Telefone 1")} / {Formatar(row["Telefone 2"], "Telefone 2")}",
                    "E-mail: " + Formatar(row["E-mail"], "E-mail") + " | Última nota: " + Formatar(row["Última nota"], "Última nota") }
                    .SelectMany(t => Quebrar(g!, t, fonte, largura - 16)).ToArray();
                if (y + ficha.Length * 13 + 18 > limite) NovaPagina();
                foreach (var linha in ficha)
                {
                    if (y + 15 > limite) NovaPagina();
                    g!.DrawString(linha, fonte, XBrushes.Black, 30, y + 11);
                    y += 13;
                }
                g!.DrawLine(XPens.LightGray, 24, y + 4, 24 + largura, y + 4);
                y += 18;
            }
            var texto = $"{dados.Rows.Count} registro(s)";
            if (tipo == TipoRelatorioLocal.Cobranca)
                texto += " | Em aberto: R$ " + dados.Rows.Cast<DataRow>().Sum(r => Convert.ToDecimal(r["Valor em aberto"])).ToString("N2", Cultura);
            // The count line needs 25 pt; if that space is not left, it moves to a new page.
            if (y + 25 > limite) NovaPagina();
            g!.DrawString(texto, negrito, XBrushes.Black, 24, y + 20);
            // The content graphics is disposed and cleared before the footers are drawn. This lets
            // each page get a fresh XGraphics and keeps the finally block from disposing it a
            // second time.
            g.Dispose();
            g = null;
            // Footers are a second pass because the total page count is known only after every row
            // is drawn.
            for (int i = 0; i < documento.PageCount; i++)
            {
                var pagina = documento.Pages[i];
                using var rodape = XGraphics.FromPdfPage(pagina);
                rodape.DrawString($"Base local | Emitido em {DateTime.Now:dd/MM/yyyy HH:mm} | Página {i + 1} de {documento.PageCount}",
                    fonte, XBrushes.DimGray, 24, pagina.Height.Point - 22);
            }
            documento.Save(caminho);
        }
        finally
        {
            // Releases the graphics if drawing failed part way through.
            g?.Dispose();
        }
    }

    /// <summary>
    /// Greedy word wrap by measured width. Newlines start new paragraphs, and words are added while
    /// the line still fits. Each paragraph adds its last line even when empty, so empty text gives
    /// one empty line and a row never has zero height. For example, "Valor\nparcela" gives two
    /// lines.
    /// </summary>
    static string[] Quebrar(XGraphics g, string texto, XFont fonte, double largura)
    {
        var linhas = new List<string>();
        string atual = "";
        foreach (var paragrafo in texto.Replace("\r", "").Split('\n'))
        {
            atual = "";
            foreach (var palavra in paragrafo.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var teste = atual.Length == 0 ? palavra : atual + " " + palavra;
                if (g.MeasureString(teste, fonte).Width <= largura) atual = teste;
                else
                {
                    if (atual.Length > 0) linhas.Add(atual);
                    atual = "";
                    // A word wider than the column is broken character by character, appending
                    // until one more character would overflow. The remainder stays in atual so
                    // that following words can join it.
                    foreach (var c in palavra)
                    {
                        if (atual.Length > 0 && g.MeasureString(atual + c, fonte).Width > largura)
                        {
                            linhas.Add(atual);
                            atual = "";
                        }
                        atual += c;
                    }
                }
            }
            linhas.Add(atual);
        }
        return linhas.ToArray();
    }
}
