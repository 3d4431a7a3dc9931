/*
 * Renders an auxiliary-products order into an A4 PDF in memory and returns its bytes. Four local
 * functions share the current graphics context, the vertical position `y` and the page counter.
 * `Cabecalho` starts every page and resets `y`. `Linha` and the item loop call it when `y` passes
 * a threshold. The header block, item table, total, fixed note and word-wrapped observation are
 * drawn in that order, top to bottom.
 */
using System.Globalization;
using OFF.Models;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace OFF.Services;

public static class PedidoPaPdfService
{
    public static byte[] Gerar(PedidoPa pedido)
    {
        // Runs before any page exists, so whatever `Validar` rejects stops the call without
        // creating a document.
        pedido.Validar();
        using var doc = new PdfDocument();
        doc.Info.Title = "Pedido de produtos auxiliares " + pedido.Numero;
        doc.Info.Author = "Garriren Conecta";
        var normal = new XFont("Arial", 9);
        var bold = new XFont("Arial", 9, XFontStyleEx.Bold);
        // Brazilian formatting is used for the numbers below. For example, `N2` turns 1234.5 into
        // "1.234,50" and `C2` turns it into "R$ 1.234,50".
        var cv = CultureInfo.GetCultureInfo("pt-BR");
        XGraphics? g = null;
        double y = 0;
        int pagina = 0;
        try
        {
            // Draws a single line of text. Line breaks become spaces, and text wider than `width`
            // is cut one character at a time until it fits with "..." appended. If nothing fits,
            // only "..." is drawn.
            void Texto(string texto, double x, double top, double width, bool negrito = false)
            {
                var font = negrito ? bold : normal;
                texto = texto.Replace('\r', ' ').Replace('\n', ' ');
                if (g!.MeasureString(texto, font).Width > width)
                {
                    while (texto.Length > 0 && g.MeasureString(texto + "...", font).Width > width)
                        texto = texto[..^1];
                    texto += "...";
                }
                g.DrawString(texto, font, XBrushes.Black, new XRect(x, top, width, 15), XStringFormats.TopLeft);
            }

            // Disposes the previous page's graphics before opening a new one. It then increments
            // the page number, redraws the header and client line, and leaves `y` at 90 for the
            // body.
            void Cabecalho()
            {
                g?.Dispose();
                var page = doc.AddPage();
                page.Size = PageSize.A4;
                g = XGraphics.FromPdfPage(page);
                pagina++;
                Texto("GARRIREN CONECTA - PRODUTOS AUXILIARES", 25, 22, 450, true);
                Texto(pedido.Numero, 25, 44, 400, true);
                Texto($"Página {pagina}", 490, 22, 80);
                Texto("Cliente: " + pedido.Cliente.CodCliWeb + " - " + pedido.ClienteNome, 25, 64, 545);
                y = 90;
            }

            // Moves to a new page before drawing once `y` passes 780. Each line takes 17 units.
            void Linha(string texto)
            {
                if (y > 780) Cabecalho();
                Texto(texto, 25, y, 545);
                y += 17;
            }

            // Prints the table heading. The callers draw it again after every page break inside
            // the item list.
            void Colunas()
            {
                Texto("Código / descrição", 25, y, 330, true);
                Texto("Un.", 340, y, 30, true);
                Texto("Qtde.", 375, y, 50, true);
                Texto("Unitário", 435, y, 60, true);
                Texto("Total", 510, y, 65, true);
                y += 23;
            }

            Cabecalho();
            if (pedido.PedidoNormalNumeroLocal != null)
                Linha("Pedido vinculado: " + pedido.PedidoNormalNumeroLocal +
                      " | Web: " + (pedido.PedidoNormalNumeroWeb ?? "ainda não transmitido"));
            if (!string.IsNullOrWhiteSpace(pedido.Comprador))
                Linha("Comprador: " + pedido.Comprador);
            Linha(
                $"Representante: {pedido.Representante} | Usuário: {pedido.Usuario} | Data: {pedido.CriadoEm:dd/MM/yyyy}");
            Linha("Endereço: " + pedido.Cliente.Endereco + ", " + pedido.Cliente.Numero);
            Linha("Complemento: " + pedido.Cliente.Complemento);
            Linha("Bairro: " + pedido.Cliente.Bairro + " | CEP: " + pedido.Cliente.CEP);
            Linha("Cidade: " + pedido.Cidade + " - " + pedido.Cliente.Estado);
            Linha("Contato: " + pedido.Cliente.Contato + " | Telefone: " + pedido.Cliente.Fone01);
            Linha("E-mail: " + pedido.Cliente.Email);
            Linha("Tipo de venda: " + pedido.TipoVendaDescricao + " | Forma de pagamento: " +
                  pedido.FormaPagamentoDescricao);
            Linha("Condição de pagamento: " + pedido.CondPagCodigo + " - " + pedido.CondPagDescricao);
            var marcas = new List<string>();
            if (pedido.PedidoEspecial) marcas.Add("PEDIDO ESPECIAL");
            if (pedido.Brinde) marcas.Add("BRINDE");
            if (pedido.Inclusao) marcas.Add("INCLUSÃO");
            if (marcas.Count > 0)
                Linha(string.Join(" | ", marcas));

            y += 10;
            Colunas();
            // Each item takes 40 units: the code line, the description 14 below it and a separator
            // 33 below. A break at `y` > 735 keeps the whole block above the page bottom. For
            // example, an item at 730 ends at 770, and the next one starts a new page.
            foreach (var item in pedido.Itens)
            {
                if (y > 735)
                {
                    Cabecalho();
                    Colunas();
                }

                Texto(item.Codigo, 25, y, 305, true);
                Texto(item.Descricao, 25, y + 14, 305);
                Texto(item.Unidade, 340, y, 30);
                // The `0.###` format drops trailing zeros, so 3 prints as "3" and 2.5 prints as
                // "2,5".
                Texto(item.Quantidade.ToString("0.###", cv), 375, y, 55);
                Texto(item.Preco.ToString("N2", cv), 435, y, 65);
                Texto(item.Total.ToString("N2", cv), 510, y, 65);
                g.DrawLine(XPens.LightGray, 25, y + 33, 570, y + 33);
                y += 40;
            }

            // Starts a new page when little room is left, so the total is not squeezed at the
            // bottom of the page.
            if (y > 700) Cabecalho();
            y += 8;
            Texto("TOTAL: " + pedido.Total.ToString("C2", cv), 350, y, 220, true);
            y += 26;
            Linha("Sem desconto e sem IPI. Quantidades conforme a unidade indicada em cada item.");
            if (!string.IsNullOrWhiteSpace(pedido.Observacao))
            {
                Linha("Observação:");
                // Word-wraps greedily at 535 units per line, one paragraph per source line. The
                // `linha.Length > 0` test lets an over-long single word sit on its own line, where
                // `Texto` truncates it. An empty paragraph prints a blank line.
                foreach (var paragrafo in pedido.Observacao.Replace("\r", "").Split('\n'))
                {
                    var linha = "";
                    foreach (var palavra in paragrafo.Split(' '))
                    {
                        if (g.MeasureString(linha + palavra, normal).Width > 535 && linha.Length > 0)
                        {
                            Linha(linha);
                            linha = "";
                        }

                        linha += palavra + " ";
                    }

                    Linha(linha);
                }
            }

            // Disposed and set to null before saving, so the `finally` block does not dispose it a
            // second time. The `false` argument to `Save` leaves the memory stream open.
            g?.Dispose();
            g = null;
            using var ms = new MemoryStream();
            doc.Save(ms, false);
            return ms.ToArray();
        }
        finally
        {
            g?.Dispose();
        }
    }
}
