/*
 * Tests for the opportunity catalog service: importing a PDF into a package, deriving areas from
 * page captions, and installing or refusing packages. Two helpers build inputs from scratch.
 * Pacote zips a recognition JSON with an optional blank PNG, and Pdf writes a minimal one-page PDF
 * with text placed at given points. Each test gets its own folder from Pasta, so packages
 * installed by different tests never collide.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using OFF.Services;

namespace OFF.Tests;

public class OportunidadesTests
{
    /// <summary>
    /// Builds a caption from its text and position. The last two values are fixed at 60 and 10 for
    /// every caption in these tests.
    /// </summary>
    static LegendaOportunidade L(string texto, float x, float y) => new(texto, x, y, 60, 10);

    /// <summary>
    /// Shared 900 by 1200 page with one text caption and three numeric captions. Two of them sit
    /// side by side near y 500 and one sits lower, at y 1000.
    /// </summary>
    static readonly PaginaOportunidade Pagina = new(1, 900, 1200,
        [L("Colar dourado", 100, 200), L("123456 01", 100, 500), L("234567 02", 400, 505), L("345678 03", 100, 1000)]);

    static string Pasta() => Path.Combine(TestEnv.Raiz, "oportunidades-" + Guid.NewGuid().ToString("N"));

    /// <summary>A package as ImportarAsync builds it: reconhecimento.json and one PNG of the given size.</summary>
    static byte[] Pacote(PaginaOportunidade pagina, int largura, int altura, bool imagem = true)
    {
        var memoria = new MemoryStream();
        // leaveOpen is true so the memory stream stays usable after the archive is disposed.
        // Disposing the archive writes its closing records, which is why ToArray runs outside this
        // block.
        using (var zip = new ZipArchive(memoria, ZipArchiveMode.Create, true))
        {
            using (var s = zip.CreateEntry("reconhecimento.json").Open()) JsonSerializer.Serialize(s, new List<PaginaOportunidade> { pagina });
            if (imagem)
            {
                using var s = zip.CreateEntry("pagina-001.png").Open();
                // A new Bitmap of this size is blank. Only its dimensions matter, because they are
                // compared with the page size.
                using var png = new Bitmap(largura, altura);
                png.Save(s, ImageFormat.Png);
            }
        }
        return memoria.ToArray();
    }

    /// <summary>A one-page PDF with Helvetica text lines at the given points (origin bottom left).</summary>
    static byte[] Pdf(params (string Texto, int X, int Y)[] textos)
    {
        // Each text line becomes its own BT/ET block in font F1 at size 9, placed with an absolute
        // Td position.
        var conteudo = string.Concat(textos.Select(t => $"BT /F1 9 Tf {t.X} {t.Y} Td ({t.Texto}) Tj ET "));
        string[] objetos = ["<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {conteudo.Length} >>\nstream\n{conteudo}\nendstream", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var posicoes = new List<int>();
        for (var i = 0; i < objetos.Length; i++)
        {
            // The builder's length equals the byte offset only because every character is ASCII
            // and is encoded as one byte.
            posicoes.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objetos[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        // The table lists 6 entries: the free entry 0, then the five objects in order, each offset
        // padded to ten digits.
        pdf.Append("xref\n0 6\n0000000000 65535 f \n").Append(string.Concat(posicoes.Select(p => $"{p:D10} 00000 n \n")));
        pdf.Append($"trailer\n<< /Size 6 /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    [Fact]
    public async Task Importa_pdf_pelo_script_e_le_paginas_areas_e_imagem()
    {
        var pasta = Pasta();
        Directory.CreateDirectory(pasta);
        var pdf = Path.Combine(pasta, "catalogo promocional.pdf");
        // Text points use a bottom-left origin, so the caption at y 700 sits highest on the page
        // and the one at y 200 lowest.
        File.WriteAllBytes(pdf, Pdf(("Colar dourado", 60, 700), ("123456 01", 60, 500), ("234567 02", 300, 500), ("345678 03", 60, 200)));
        var catalogo = new CatalogoOportunidadesService(pasta);

        await catalogo.ImportarAsync(pdf, CategoriaOportunidade.Promocao);

        var paginas = catalogo.LerPaginas(CategoriaOportunidade.Promocao);
        // Keys are the numeric captions with the space removed, in page order. The plain text
        // caption yields no area.
        Assert.Equal(["12345601", "23456702", "34567803"], paginas.SelectMany(CatalogoOportunidadesService.ObterAreas).Select(a => a.Chave));
        using var imagem = catalogo.LerImagem(CategoriaOportunidade.Promocao, 1);
        // The stored image must have the same size as the recognized page.
        Assert.Equal((paginas[0].Width, paginas[0].Height), (imagem.Width, imagem.Height));
        CatalogoOportunidadesService.ValidarPacote(File.ReadAllBytes(catalogo.Caminho(CategoriaOportunidade.Promocao)));

        // A file that poppler cannot read fails in the script and keeps the installed package.
        File.WriteAllText(pdf, "%PDF-isto não é um pdf");
        var erro = await Assert.ThrowsAsync<InvalidDataException>(() => catalogo.ImportarAsync(pdf, CategoriaOportunidade.Promocao));
        Assert.StartsWith("Não foi possível reconhecer o catálogo.", erro.Message);
        // Still one page: the failed import left the earlier package in place.
        Assert.Single(catalogo.LerPaginas(CategoriaOportunidade.Promocao));
    }

    [Fact]
    public void ObterAreas_limita_cada_legenda_pelas_vizinhas()
    {
        // Each rectangle is bounded by the neighbouring captions. Keys drop the inner space, and
        // the text caption gets no area of its own.
        Assert.Equal([new AreaOportunidade("12345601", 90, 30, 290, 510), new AreaOportunidade("23456702", 390, 235, 290, 310),
            new AreaOportunidade("34567803", 90, 540, 290, 500)], CatalogoOportunidadesService.ObterAreas(Pagina));
        // A page with no numeric caption is refused with an exception rather than giving an empty
        // list.
        Assert.Throws<InvalidDataException>(() => CatalogoOportunidadesService.ObterAreas(Pagina with { Linhas = [L("Colar dourado", 100, 200)] }));
    }

    [Fact]
    public async Task Pacote_valido_e_instalado_e_lido()
    {
        var catalogo = new CatalogoOportunidadesService(Pasta());
        await catalogo.InstalarPacoteAsync(CategoriaOportunidade.Outlet, Pacote(Pagina, 900, 1200));
        Assert.Equal(3, CatalogoOportunidadesService.ObterAreas(Assert.Single(catalogo.LerPaginas(CategoriaOportunidade.Outlet))).Count);
        using var imagem = catalogo.LerImagem(CategoriaOportunidade.Outlet, 1);
        Assert.Equal(900, imagem.Width);
    }

    /// <summary>
    /// Each case breaks one rule: image height one pixel off from the page, image missing, no
    /// captions, archive cut to 300 bytes, and bytes that are not a zip at all.
    /// </summary>
    public static TheoryData<byte[]> Quebrados => new()
    {
        Pacote(Pagina, 900, 1199),
        Pacote(Pagina, 900, 1200, imagem: false),
        Pacote(Pagina with { Linhas = [] }, 900, 1200),
        Pacote(Pagina, 900, 1200).Take(300).ToArray(),
        Encoding.ASCII.GetBytes("não é zip")
    };

    [Theory, MemberData(nameof(Quebrados))]
    public async Task Pacote_quebrado_e_recusado_sem_instalar(byte[] pacote)
    {
        var catalogo = new CatalogoOportunidadesService(Pasta());
        await Assert.ThrowsAsync<InvalidDataException>(() => catalogo.InstalarPacoteAsync(CategoriaOportunidade.Outlet, pacote));
        // A refused package leaves nothing installed for the category.
        Assert.False(catalogo.Disponivel(CategoriaOportunidade.Outlet));
    }
}
