/*
 * Builds a multi-page A4 order report with PdfSharp, then saves it to a file, returns it as bytes,
 * or hands a path to the system to open. CriarDocumento splits the items into regular and outlet
 * lists and paginates each with Paginar, so the outlet block starts on its own page. Room is
 * reserved after the last rows for the closing block, whose height CalcularAlturaFechamento
 * estimates. Each page gets a border, the full header (page one) or the reduced one, its slice of
 * the item table and a footer; only the last page draws the family summary, totals and note.
 * Layout uses fixed point coordinates, and every string is drawn through Texto, which shortens it
 * to fit its box.
 */
using System.Diagnostics;
using System.Globalization;
using OFF.Models;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace OFF.Services;

/// <summary>
/// Gera o relatório PDF do pedido e, opcionalmente, o abre.
/// </summary>
public static class PedidoPdfService
{
    /// <summary>
    /// Side margin in points; the item table's column widths add up to 555, which is the A4 width
    /// of 595 minus twice this margin.
    /// </summary>
    private const double Margem = 20;
    /// <summary>
    /// Y of the footer rule; Paginar and Capacidade keep content above 808, leaving a 10-point gap
    /// over this line.
    /// </summary>
    private const double RodapePagina = 818;
    /// <summary>
    /// The full header's last box ends at y 274, so the first table starts just below it.
    /// </summary>
    private const double TopoTabelaPrimeiraPagina = 280;
    /// <summary>
    /// The reduced header ends with its rule at y 45, so tables on later pages start 17 points
    /// below it.
    /// </summary>
    private const double TopoTabelaDemaisPaginas = 62;
    private const double AlturaCabecalhoTabela = 20;
    /// <summary>
    /// Pagination capacity is the free height divided by this row height, so changing it changes
    /// how many items fit on each page.
    /// </summary>
    private const double AlturaLinha = 21;
    private static readonly XColor CorEscura = XColor.FromArgb(31, 41, 55);
    private static readonly XColor CorDourada = XColor.FromArgb(196, 160, 100);
    private static readonly XColor CorBorda = XColor.FromArgb(90, 90, 90);

    /// <summary>
    /// The path is checked before any drawing happens, so a blank path fails without building the
    /// document.
    /// </summary>
    public static void Gerar(PedidoRelatorio relatorio, string caminho)
    {
        if (string.IsNullOrWhiteSpace(caminho))
        {
            throw new ArgumentException("Informe o arquivo do relatório.", nameof(caminho));
        }

        using PdfDocument documento = CriarDocumento(relatorio);
        documento.Save(caminho);
    }

    /// <summary>
    /// Renders the same document as Gerar into memory and copies the saved bytes out; the document
    /// and the stream are disposed when the method returns.
    /// </summary>
    public static byte[] GerarBytes(PedidoRelatorio relatorio)
    {
        using PdfDocument documento = CriarDocumento(relatorio);
        using MemoryStream ms = new();
        documento.Save(ms, closeStream: false);
        return ms.ToArray();
    }

    /// <summary>
    /// Rejecting null and empty item lists guarantees at least one page list below, so the
    /// last-page index used for the closing block always exists.
    /// </summary>
    private static PdfDocument CriarDocumento(PedidoRelatorio relatorio)
    {
        ArgumentNullException.ThrowIfNull(relatorio);
        if (relatorio.Itens.Count == 0)
        {
            throw new InvalidOperationException("O pedido não possui itens para o relatório.");
        }

        PdfDocument documento = new();
        documento.Info.Title = "Pedido " + ObterNumeroPedido(relatorio.Pedido);
        documento.Info.Subject = "Relatório do pedido";
        documento.Info.Author = "OFF";

        // The closing height is computed once and reserved only on whichever item group ends the
        // document.
        double fechamento = CalcularAlturaFechamento(relatorio.ResumoFamilias);
        List<PedidoRelatorioItem> itensNormais = relatorio.Itens.Where(i => !i.Outlet).ToList();
        List<PedidoRelatorioItem> itensOutlet = relatorio.Itens.Where(i => i.Outlet).ToList();
        var paginas = new List<IReadOnlyList<PedidoRelatorioItem>>();
        if (itensNormais.Count > 0)
        {
            // When outlet items exist, the closing block comes after them, so the regular pages
            // reserve no closing height.
            paginas.AddRange(Paginar(itensNormais, itensOutlet.Count > 0 ? 0 : fechamento));
        }

        // Page index where outlet pages begin; every page from this index on gets the outlet
        // title.
        int indiceInicioOutlet = paginas.Count;
        if (itensOutlet.Count > 0)
        {
            // Both page tops are pushed down 20 points for the outlet title drawn on each outlet
            // page; the first-page top applies only when there are no regular items, because
            // otherwise outlet items start on a later page.
            paginas.AddRange(Paginar(
                itensOutlet,
                fechamento,
                (paginas.Count == 0 ? TopoTabelaPrimeiraPagina : TopoTabelaDemaisPaginas) + 20,
                TopoTabelaDemaisPaginas + 20));
        }
        for (int i = 0; i < paginas.Count; i++)
        {
            PdfPage página = documento.AddPage();
            página.Size = PdfSharp.PageSize.A4;
            using XGraphics grafico = XGraphics.FromPdfPage(página);
            grafico.DrawRectangle(new XPen(CorBorda, 0.8), 3, 3, página.Width.Point - 6, página.Height.Point - 6);

            // Cada página deve identificar o pedido; a primeira mantém o
            // cabeçalho fiscal completo para preservar o modelo definitivo.
            bool primeira = i == 0;
            bool ultima = i == paginas.Count - 1;
            if (primeira)
            {
                DesenharCabecalhoCompleto(grafico, relatorio, i + 1, paginas.Count);
            }
            else
            {
                DesenharCabecalhoReduzido(grafico, relatorio, i + 1, paginas.Count);
            }

            double topoAtual = primeira ? TopoTabelaPrimeiraPagina : TopoTabelaDemaisPaginas;
            if (itensOutlet.Count > 0 && i >= indiceInicioOutlet)
            {
                Texto(grafico, "OUTLET - SEPARAÇÃO DE PRODUTOS", Fonte(10, XFontStyleEx.Bold),
                    Margem, topoAtual, 550, 16);
                topoAtual += 20;
            }

            // An empty slice is the extra page Paginar appends when the closing block does not
            // fit, so no table is drawn there.
            if (paginas[i].Count > 0)
            {
                // DesenharItens returns the y just below its last row, and the closing block
                // starts 8 points under that, matching the figure Paginar assumed.
                topoAtual = DesenharItens(grafico, paginas[i], topoAtual);
            }

            if (ultima)
            {
                DesenharFechamento(grafico, relatorio, topoAtual + 8);
            }

            DesenharRodape(grafico, relatorio, i + 1, paginas.Count);
        }

        return documento;
    }

    /// <summary>
    /// Passes whatever ArquivoExterno.Abrir returns for the path to Process.Start; the returned
    /// process is neither kept nor awaited.
    /// </summary>
    public static void Abrir(string caminho)
    {
        System.Diagnostics.Process.Start(ArquivoExterno.Abrir(caminho));
    }

    /// <summary>
    /// Splits items into page slices. If they all fit on one page together with the closing block,
    /// a single slice is returned. Otherwise the first page is filled to full capacity, the later
    /// pages follow at their own capacity, and an empty slice is appended when the closing block
    /// cannot follow the last rows.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<PedidoRelatorioItem>> Paginar(
        IReadOnlyList<PedidoRelatorioItem> itens,
        double alturaFechamento,
        double topoPrimeira = TopoTabelaPrimeiraPagina,
        double topoDemais = TopoTabelaDemaisPaginas)
    {
        var resultado = new List<IReadOnlyList<PedidoRelatorioItem>>();
        int capacidadeSemFechamento = Capacidade(topoPrimeira, alturaFechamento);
        if (itens.Count <= capacidadeSemFechamento)
        {
            resultado.Add(itens.ToList());
            return resultado;
        }

        int indice = 0;
        // First page filled without reserving closing space: at top 280, (808 - 280 - 20) / 21 =
        // 24.19, so 24 rows.
        int primeira = Capacidade(topoPrimeira, 0);
        resultado.Add(itens.Skip(indice).Take(primeira).ToList());
        indice += primeira;
        // At top 62 this is (808 - 62 - 20) / 21, floored to 34 rows, or 33 at the outlet top of
        // 82; the value is at least 1, so the loop always advances.
        int demais = Capacidade(topoDemais, 0);
        while (indice < itens.Count)
        {
            int quantidade = Math.Min(demais, itens.Count - indice);
            resultado.Add(itens.Skip(indice).Take(quantidade).ToList());
            indice += quantidade;
        }

        // Se a última página não comportar o bloco de fechamento, ele vai para uma página própria.
        double topoUltima = resultado.Count == 1 ? topoPrimeira : topoDemais;
        // Repeats the y CriarDocumento reaches after the last slice. Example: 20 items with a
        // 190-point closing block fit only 15 with closing, so they all go on the first page; 280
        // + 20 + 420 + 8 = 728, and 728 + 190 = 918 exceeds 808, so an empty page is added.
        double inicioFechamento = topoUltima + AlturaCabecalhoTabela + resultado[^1].Count * AlturaLinha + 8;
        if (inicioFechamento + alturaFechamento > 808)
        {
            resultado.Add(Array.Empty<PedidoRelatorioItem>());
        }

        return resultado;
    }

    /// <summary>
    /// Rows that fit between the table top and 808 minus the reserved height, after the 20-point
    /// column header; never less than 1, even when the reserved height leaves no room.
    /// </summary>
    private static int Capacidade(double topo, double alturaFechamento)
    {
        double limite = 808 - alturaFechamento;
        return Math.Max(1, (int)Math.Floor((limite - topo - AlturaCabecalhoTabela) / AlturaLinha));
    }

    /// <summary>
    /// Estimates the closing block: 16 for the title, 35 per distinct brand (18 header plus 17
    /// total row) and 15 per summary row, at least 106, plus 84 for the space below. Example: 2
    /// brands and 3 rows give 16 + 70 + 45 = 131, so 215; 1 brand with 1 row hits the 106 floor and
    /// gives 190.
    /// </summary>
    private static double CalcularAlturaFechamento(IReadOnlyList<PedidoRelatorioResumo> resumo)
    {
        int familias = resumo.Select(item => item.Marca).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        double alturaResumo = Math.Max((16 + (familias * 35)) + (resumo.Count * 15), 106);
        return alturaResumo + 84;
    }

    /// <summary>
    /// Draws the first-page header at fixed coordinates: the sign-off lines on the left, the logo
    /// and the company block in the centre, date, time and page on the right, then boxed order,
    /// customer and payment fields down to y 274.
    /// </summary>
    private static void DesenharCabecalhoCompleto(XGraphics grafico, PedidoRelatorio relatorio, int pagina, int totalPaginas)
    {
        Pedido pedido = relatorio.Pedido;
        Cliente cliente = relatorio.Cliente;
        XFont fonteConferencia = Fonte(8, XFontStyleEx.Bold);
        XFont fonteCampo = Fonte(8);
        Texto(grafico, "CONFERÊNCIA", Fonte(11, XFontStyleEx.Bold), Margem, 12, 180, 18, XStringFormats.TopCenter);
        Texto(grafico, "SAQUINHO: __________________________", fonteConferencia, Margem, 40, 190, 14);
        Texto(grafico, "SEPARADO: __________________________", fonteConferencia, Margem, 57, 190, 14);
        Texto(grafico, "FATURADO: __________________________", fonteConferencia, Margem, 74, 190, 14);
        Texto(grafico, "EMBALADO: __________________________", fonteConferencia, Margem, 91, 190, 14);
        DesenharLogo(grafico, 245, 5, 150, 58);
        Texto(grafico, "Rua Exemplo, 100 - Centro", fonteCampo, 220, 64, 200, 12, XStringFormats.TopCenter);
        Texto(grafico, "Cidade Exemplo - UF  CEP: 00.000-000", fonteCampo, 220, 77, 200, 12, XStringFormats.TopCenter);
        Texto(grafico, "CNPJ: 00.000.000/0000-00", fonteCampo, 220, 90, 200, 12, XStringFormats.TopCenter);
        Texto(grafico, "www.garriren.example | contato@garriren.example", Fonte(6.8), 210, 103, 220, 10, XStringFormats.TopCenter);
        // Date and time are read from the clock at render time, not taken from the order.
        Texto(grafico, $"Data: {DateTime.Now:dd/MM/yyyy}", fonteConferencia, 438, 42, 135, 14, XStringFormats.TopRight);
        Texto(grafico, $"Hora: {DateTime.Now:HH:mm:ss}", fonteConferencia, 438, 61, 135, 14, XStringFormats.TopRight);
        // D4 zero-pads the page numbers, so page 1 of 3 prints as 0001 de 0003.
        Texto(grafico, $"Pág.: {pagina:D4} de {totalPaginas:D4}", fonteConferencia, 438, 80, 135, 14, XStringFormats.TopRight);
        Caixa(grafico, Margem, 112, 555, 25);
        Texto(grafico, "Pedido: " + ObterNumeroPedido(pedido), Fonte(11, XFontStyleEx.Bold), 27, 118, 280, 16);
        Texto(grafico, "Lançamento:", Fonte(11, XFontStyleEx.Bold), 318, 118, 90, 16);
        Caixa(grafico, 410, 117, 150, 16);
        Caixa(grafico, Margem, 137, 555, 89);
        Caixa(grafico, 478, 140, 82, 16);
        RotuloValor(grafico, "Cod. Cliente:", pedido.CodigoCliente, 28, 143, 130);
        RotuloValor(grafico, "Razão Cliente:", pedido.RazaoSocialCliente, 165, 143, 305);
        RotuloValor(grafico, "Contato:", pedido.Comprador, 28, 159, 260);
        RotuloValor(grafico, "Tel.:", cliente.Fone01, 295, 159, 120);
        RotuloValor(grafico, "WhatsApp:", cliente.Fone02, 420, 159, 145);
        RotuloValor(grafico, DocumentoRotulo(cliente), Documento(cliente), 28, 175, 230);
        RotuloValor(grafico, "Inscrição Estadual:", cliente.IE, 265, 175, 300);
        RotuloValor(grafico, "Endereço:", cliente.Endereco, 28, 191, 260);
        RotuloValor(grafico, "Número:", cliente.Numero, 295, 191, 70);
        RotuloValor(grafico, "Complemento:", cliente.Complemento, 370, 191, 195);
        RotuloValor(grafico, "Bairro:", cliente.Bairro, 28, 207, 185);
        RotuloValor(grafico, "CEP:", cliente.CEP, 218, 207, 95);
        RotuloValor(grafico, "Cidade:", pedido.CidadeCliente, 318, 207, 157);
        RotuloValor(grafico, "Estado:", pedido.EstadoCliente, 480, 207, 85);
        Caixa(grafico, Margem, 226, 555, 48);
        RotuloValor(grafico, "Representante:", relatorio.Representante, 28, 232, 365);
        RotuloValor(grafico, "Condição:", pedido.CondPagDescricao, 28, 247, 190);
        RotuloValor(grafico, "Forma Pgto.:", pedido.FormaPagamentoDescricao, 223, 247, 145);
        RotuloValor(grafico, "Desc.:", $"{pedido.DescontoPercentual}%", 373, 247, 72);
        DesenharOpcao(grafico, "Pedido especial", pedido.PedidoEspecial, 28, 261, 108);
        DesenharOpcao(grafico, "Brinde", pedido.Brinde, 145, 261, 54);
        DesenharOpcao(grafico, "Inclusão", pedido.Inclusao, 210, 261, 62);
        grafico.DrawLine(new XPen(CorBorda, 0.8), 450, 258, 565, 258);
        Texto(grafico, "Assinatura / Aprovação", Fonte(9, XFontStyleEx.Bold), 450, 261, 115, 12, XStringFormats.TopCenter);
    }

    /// <summary>
    /// The checkbox sits 4 points after the label's measured width, so it follows the text whatever
    /// its length; a marked option draws two diagonals forming an X inside the 7-point box.
    /// </summary>
    private static void DesenharOpcao(XGraphics grafico, string rotulo, bool marcado, double x, double y, double larguraRotulo)
    {
        XFont fonte = Fonte(9, XFontStyleEx.Bold);
        Texto(grafico, rotulo, fonte, x, y, larguraRotulo, 12);
        double checkboxX = x + grafico.MeasureString(rotulo, fonte).Width + 4;
        Caixa(grafico, checkboxX, y + 1, 7, 7, 0.7);
        if (marcado)
        {
            var marca = new XPen(CorEscura, 0.9);
            grafico.DrawLine(marca, checkboxX + 1.5, y + 2.5, checkboxX + 5.5, y + 6.5);
            grafico.DrawLine(marca, checkboxX + 5.5, y + 2.5, checkboxX + 1.5, y + 6.5);
        }
    }

    /// <summary>
    /// Header for the later pages: a small logo, the order number, the customer's company name from
    /// the customer record, and the page count, above a gold rule at y 45.
    /// </summary>
    private static void DesenharCabecalhoReduzido(XGraphics grafico, PedidoRelatorio relatorio, int pagina, int totalPaginas)
    {
        DesenharLogo(grafico, Margem, 7, 92, 38);
        Texto(grafico, "PEDIDO " + ObterNumeroPedido(relatorio.Pedido), Fonte(10, XFontStyleEx.Bold), 125, 18, 265, 16);
        Texto(grafico, relatorio.Cliente.RazaoSocial ?? "", Fonte(8, XFontStyleEx.Regular), 125, 33, 450, 10);
        Texto(grafico, $"Pág. {pagina:D4} de {totalPaginas:D4}", Fonte(8, XFontStyleEx.Bold), 430, 20, 145, 14, XStringFormats.TopRight);
        grafico.DrawLine(new XPen(CorDourada, 2), Margem, 45, 575, 45);
    }

    /// <summary>
    /// Draws the dark column header and one boxed row per item starting at y, and returns the y
    /// below the last row for the caller to place what follows.
    /// </summary>
    private static double DesenharItens(XGraphics grafico, IReadOnlyList<PedidoRelatorioItem> itens, double y)
    {
        string[] cabecalhos = { "Item", "Produto", "Col.", "Descrição", "Marca", "AU", "AG", "ME", "RD", "Qtd.", "Unitário", "Desconto", "IPI", "Total" };
        // Widths line up by index with cabecalhos and valores (14 each) and add up to 555, the
        // printable width between the margins.
        double[] larguras = { 24, 68, 24, 132, 46, 18, 18, 18, 18, 28, 42, 42, 34, 43 };
        double x = Margem;
        grafico.DrawRectangle(new XSolidBrush(CorEscura), Margem, y, larguras.Sum(), AlturaCabecalhoTabela);
        for (int i = 0; i < cabecalhos.Length; i++)
        {
            Texto(grafico, cabecalhos[i], Fonte(6.5, XFontStyleEx.Bold), x + 2, y + 5, larguras[i] - 4, 11,
                XStringFormats.TopCenter, XBrushes.White);
            x += larguras[i];
        }

        y += AlturaCabecalhoTabela;
        foreach (PedidoRelatorioItem item in itens)
        {
            x = Margem;
            // The value order must match cabecalhos; the four size quantities print blank when
            // zero.
            string[] valores =
            {
                item.Numero,
                item.Referencia,
                item.Colecao,
                item.Descricao,
                item.Marca,
                Quantidade(item.QuantidadeAu),
                Quantidade(item.QuantidadeAg),
                Quantidade(item.QuantidadeMe),
                Quantidade(item.QuantidadeRd),
                item.Quantidade.ToString("N0"),
                item.PrecoUnitario.ToString("N2"),
                item.ValorDesconto.ToString("N2"),
                item.ValorIpi.ToString("N2"),
                item.ValorTotal.ToString("N2")
            };
            for (int i = 0; i < valores.Length; i++)
            {
                Caixa(grafico, x, y, larguras[i], AlturaLinha, 0.45);
                // The description column (index 3) uses a smaller font to fit more text; product,
                // description and brand are left-aligned, every other column centred.
                Texto(grafico, valores[i], Fonte(i == 3 ? 6.2 : 6.7), x + 2, y + 6, larguras[i] - 4, 10,
                    i is 1 or 3 or 4 ? XStringFormats.TopLeft : XStringFormats.TopCenter);
                x += larguras[i];
            }
            y += AlturaLinha;
        }

        return y;
    }

    /// <summary>
    /// Draws the closing block from y: the family summary on the left, the money totals in a column
    /// at x 340 aligned with the first brand header, then the order note below whichever column
    /// ends lower.
    /// </summary>
    private static void DesenharFechamento(XGraphics grafico, PedidoRelatorio relatorio, double y)
    {
        Pedido pedido = relatorio.Pedido;
        IReadOnlyList<PedidoRelatorioResumo> resumo = relatorio.ResumoFamilias;
        double inicioY = y;
        Texto(grafico, "RESUMO POR FAMÍLIA", Fonte(8, XFontStyleEx.Bold), Margem, y, 260, 14);
        y += 16;
        // One table per brand in first-seen order: an 18-point dark header, 15-point rows and a
        // 17-point gold total row, the same figures CalcularAlturaFechamento reserves.
        foreach (var familia in resumo.GroupBy(item => item.Marca))
        {
            grafico.DrawRectangle(new XSolidBrush(CorEscura), Margem, y, 300, 18);
            Texto(grafico, familia.Key, Fonte(7, XFontStyleEx.Bold), 24, y + 5, 136, 10, XStringFormats.TopLeft, XBrushes.White);
            Texto(grafico, "Modelos", Fonte(6.5, XFontStyleEx.Bold), 160, y + 5, 50, 10, XStringFormats.TopCenter, XBrushes.White);
            Texto(grafico, "Saquinhos", Fonte(6.5, XFontStyleEx.Bold), 210, y + 5, 55, 10, XStringFormats.TopCenter, XBrushes.White);
            Texto(grafico, "Peças", Fonte(6.5, XFontStyleEx.Bold), 265, y + 5, 55, 10, XStringFormats.TopCenter, XBrushes.White);
            y += 18;
            foreach (PedidoRelatorioResumo linha in familia)
            {
                Caixa(grafico, Margem, y, 140, 15, 0.45);
                Caixa(grafico, 160, y, 50, 15, 0.45);
                Caixa(grafico, 210, y, 55, 15, 0.45);
                Caixa(grafico, 265, y, 55, 15, 0.45);
                Texto(grafico, linha.Familia, Fonte(7), 24, y + 4, 132, 9);
                Texto(grafico, linha.Modelos.ToString("N0"), Fonte(7), 162, y + 4, 46, 9, XStringFormats.TopCenter);
                Texto(grafico, linha.Saquinhos.ToString("N0"), Fonte(7), 212, y + 4, 51, 9, XStringFormats.TopCenter);
                Texto(grafico, linha.Pecas.ToString("N0"), Fonte(7), 267, y + 4, 51, 9, XStringFormats.TopCenter);
                y += 15;
            }

            grafico.DrawRectangle(new XSolidBrush(CorDourada), Margem, y, 300, 17);
            Caixa(grafico, Margem, y, 300, 17, 0.6);
            Texto(grafico, "TOTAL", Fonte(7, XFontStyleEx.Bold), 24, y + 4, 132, 9);
            // Total-row figures are summed from this brand's rows only.
            Texto(grafico, familia.Sum(item => item.Modelos).ToString("N0"), Fonte(7, XFontStyleEx.Bold), 162, y + 4, 46, 9, XStringFormats.TopCenter);
            Texto(grafico, familia.Sum(item => item.Saquinhos).ToString("N0"), Fonte(7, XFontStyleEx.Bold), 212, y + 4, 51, 9, XStringFormats.TopCenter);
            Texto(grafico, familia.Sum(item => item.Pecas).ToString("N0"), Fonte(7, XFontStyleEx.Bold), 267, y + 4, 51, 9, XStringFormats.TopCenter);
            y += 17;
        }

        double yTotais = inicioY + 16;
        DesenharTotal(grafico, "Total bruto", pedido.ValorBruto, 340, yTotais);
        DesenharTotal(grafico, "Desconto", pedido.ValorDesconto, 340, yTotais + 20);
        DesenharTotal(grafico, "Total sem IPI", pedido.ValorTotalSemIpi, 340, yTotais + 40);
        DesenharTotal(grafico, "IPI", pedido.ValorIpi, 340, yTotais + 60);
        DesenharTotal(grafico, "TOTAL COM IPI", pedido.ValorTotalComIpi, 340, yTotais + 80, true);

        // The five totals end 99 points below yTotais, so the 106 offset leaves a 7-point gap when
        // the summary is shorter than the totals column.
        double yObs = Math.Max(y + 8, yTotais + 106);
        Texto(grafico, "OBSERVAÇÃO DO PEDIDO", Fonte(8, XFontStyleEx.Bold), Margem, yObs, 250, 14);
        Caixa(grafico, Margem, yObs + 15, 555, 54);
        // The note box is 54 points high and its text is limited to 42 points, so long notes are
        // cut with an ellipsis.
        TextoMultilinha(grafico, pedido.Observacao ?? "", Fonte(7), Margem + 5, yObs + 21, 545, 42);
    }

    /// <summary>
    /// Each total is a 235-wide box from x 340, ending at 575, the right margin; the highlighted
    /// fill is drawn before the text and border so both stay on top.
    /// </summary>
    private static void DesenharTotal(XGraphics grafico, string rotulo, decimal valor, double x, double y, bool destaque = false)
    {
        if (destaque)
        {
            grafico.DrawRectangle(new XSolidBrush(CorDourada), x, y, 235, 19);
        }

        Texto(grafico, rotulo, Fonte(8, XFontStyleEx.Bold), x + 4, y + 4, 115, 12);
        Texto(grafico, $"R$ {valor:N2}", Fonte(8, XFontStyleEx.Bold), x + 122, y + 4, 108, 12, XStringFormats.TopRight);
        Caixa(grafico, x, y, 235, 19, 0.6);
    }

    /// <summary>
    /// The rule sits at RodapePagina and the text 4 points below it; the page number here is
    /// unpadded, unlike in the headers.
    /// </summary>
    private static void DesenharRodape(XGraphics grafico, PedidoRelatorio relatorio, int pagina, int totalPaginas)
    {
        grafico.DrawLine(new XPen(CorBorda, 0.5), Margem, RodapePagina, 575, RodapePagina);
        Texto(grafico, "OFF - Pedido " + ObterNumeroPedido(relatorio.Pedido), Fonte(6.5), Margem, 822, 300, 10);
        Texto(grafico, $"Página {pagina} de {totalPaginas}", Fonte(6.5), 430, 822, 145, 10, XStringFormats.TopRight);
    }

    /// <summary>
    /// The value starts where the measured bold label ends plus 4 points and gets the remaining
    /// width, at least 5; a null value prints as "-".
    /// </summary>
    private static void RotuloValor(XGraphics grafico, string rotulo, string valor, double x, double y, double largura)
    {
        double larguraRotulo = grafico.MeasureString(rotulo, Fonte(9, XFontStyleEx.Bold)).Width + 4;
        Texto(grafico, rotulo, Fonte(9, XFontStyleEx.Bold), x, y, larguraRotulo, 12);
        Texto(grafico, valor ?? "-", Fonte(9), x + larguraRotulo, y, Math.Max(5, largura - larguraRotulo), 12);
    }

    private static void Caixa(XGraphics grafico, double x, double y, double largura, double altura, double espessura = 0.8)
    {
        grafico.DrawRectangle(new XPen(CorBorda, espessura), x, y, largura, altura);
    }

    /// <summary>
    /// Every string drawn in the report passes through here: null becomes empty, the text is
    /// shortened to the box width, and black top-left drawing is the default.
    /// </summary>
    private static void Texto(XGraphics grafico, string? texto, XFont fonte, double x, double y, double largura, double altura,
        XStringFormat? formato = null, XBrush? brush = null)
    {
        string conteudo = Encurtar(grafico, texto ?? "", fonte, largura);
        grafico.DrawString(conteudo, fonte, brush ?? XBrushes.Black,
            new XRect(x, y, largura, altura), formato ?? XStringFormats.TopLeft);
    }

    /// <summary>
    /// Line breaks become spaces so the text stays on one line; text that already fits is returned
    /// trimmed.
    /// </summary>
    private static string Encurtar(XGraphics grafico, string texto, XFont fonte, double largura)
    {
        texto = texto.Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (grafico.MeasureString(texto, fonte).Width <= largura)
        {
            return texto;
        }

        // Drops one character at a time until the text plus "..." fits, so at a width that holds
        // "ABC..." the string "ABCDEFG" loses G, F, E and D.
        while (texto.Length > 0 && grafico.MeasureString(texto + "...", fonte).Width > largura)
        {
            texto = texto[..^1];
        }

        // When not even one character fits, "..." alone is returned and may overflow the box.
        return texto.Length == 0 ? "..." : texto.TrimEnd() + "...";
    }

    /// <summary>
    /// Greedy word wrap: words are added to the current line while the measured width fits, and
    /// each finished line is drawn one step lower.
    /// </summary>
    private static void TextoMultilinha(XGraphics grafico, string texto, XFont fonte, double x, double y, double largura, double altura)
    {
        string[] palavras = texto.Replace('\r', ' ').Replace('\n', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var linhas = new List<string>();
        string atual = "";
        foreach (string palavra in palavras)
        {
            string teste = string.IsNullOrEmpty(atual) ? palavra : atual + " " + palavra;
            if (grafico.MeasureString(teste, fonte).Width <= largura)
            {
                atual = teste;
            }
            else
            {
                // A word wider than the box goes on its own line, and Texto then shortens it with
                // an ellipsis.
                if (!string.IsNullOrEmpty(atual))
                {
                    linhas.Add(atual);
                }

                atual = palavra;
            }
        }

        if (!string.IsNullOrEmpty(atual))
        {
            linhas.Add(atual);
        }

        double passo = fonte.Size + 2;
        // Line step is the font size plus 2, so a 7-point font in 42 points gives a step of 9 and
        // at most 4 lines.
        int maximo = Math.Max(1, (int)Math.Floor(altura / passo));
        for (int i = 0; i < Math.Min(linhas.Count, maximo); i++)
        {
            // When lines remain beyond the limit, the last visible line gets an ellipsis so the
            // cut is visible.
            string linha = i == maximo - 1 && linhas.Count > maximo ? Encurtar(grafico, linhas[i] + "...", fonte, largura) : linhas[i];
            Texto(grafico, linha, fonte, x, y + (i * passo), largura, passo);
        }
    }

    /// <summary>
    /// Draws the logo image from the Assets folder next to the application, or a bold text fallback
    /// when the file is missing.
    /// </summary>
    private static void DesenharLogo(XGraphics grafico, double x, double y, double largura, double altura)
    {
        string caminho = Path.Combine(AppContext.BaseDirectory, "Assets", "LogoGarriren.jpg");
        if (!File.Exists(caminho))
        {
            Texto(grafico, "GARRIREN", Fonte(18, XFontStyleEx.Bold), x, y + 10, largura, 24, XStringFormats.TopCenter);
            return;
        }

        using XImage imagem = XImage.FromFile(caminho);
        // The smaller ratio keeps the aspect ratio and fits the box: a 300 x 116 image in 150 x 58
        // scales by 0.5 to 150 x 58, then it is centred in any leftover space.
        double escala = Math.Min(largura / imagem.PixelWidth, altura / imagem.PixelHeight);
        double larguraImagem = imagem.PixelWidth * escala;
        double alturaImagem = imagem.PixelHeight * escala;
        grafico.DrawImage(imagem, x + ((largura - larguraImagem) / 2), y + ((altura - alturaImagem) / 2),
            larguraImagem, alturaImagem);
    }

    /// <summary>
    /// Every text call creates a new Arial font with the requested size and style.
    /// </summary>
    private static XFont Fonte(double tamanho, XFontStyleEx estilo = XFontStyleEx.Regular)
    {
        return new XFont("Arial", tamanho, estilo);
    }

    /// <summary>
    /// The web order number takes precedence; the local number is used when it is null or blank.
    /// </summary>
    private static string ObterNumeroPedido(Pedido pedido)
    {
        return string.IsNullOrWhiteSpace(pedido.NumPedWeb) ? pedido.NumeroLocal : pedido.NumPedWeb;
    }

    private static string DocumentoRotulo(Cliente cliente)
    {
        // TipoPessoa "J", in any case, selects the CNPJ label; every other value, including null,
        // gives CPF.
        return string.Equals(cliente.TipoPessoa, "J", StringComparison.OrdinalIgnoreCase) ? "CNPJ:" : "CPF:";
    }

    private static string Documento(Cliente cliente)
    {
        // Only null values fall through to the normalized document and then to "-"; an empty
        // string is printed as it is.
        return string.Equals(cliente.TipoPessoa, "J", StringComparison.OrdinalIgnoreCase)
            ? cliente.CNPJ ?? cliente.DocumentoNormalizado ?? "-"
            : cliente.CPF ?? cliente.DocumentoNormalizado ?? "-";
    }

    /// <summary>
    /// Zero prints blank so unused size columns stay empty; other values get current-culture digit
    /// grouping.
    /// </summary>
    private static string Quantidade(int quantidade)
    {
        return quantidade == 0 ? "" : quantidade.ToString("N0", CultureInfo.CurrentCulture);
    }
}
