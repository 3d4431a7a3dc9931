/*
 * Keeps one zip package per category in a folder and builds such a package from a catalogue PDF.
 * ImportarAsync copies the PDF into a scratch folder and runs a PowerShell recognition script that
 * writes reconhecimento.json and one pagina-NNN.png per page. It checks every page through
 * ObterAreas and the image size, then zips the PDF, JSON and images and moves the zip over the
 * category path. LerPaginas and LerImagem read back the same entry names, and ObterAreas derives
 * one crop rectangle per recognised caption from its neighbours' positions.
 */
using System.Drawing;

namespace OFF.Services;

public sealed record PaginaOportunidade(int Numero, int Width, int Height, List<LegendaOportunidade> Linhas);
public sealed record AreaOportunidade(string Chave, float X, float Y, float Width, float Height);

public sealed partial class CatalogoOportunidadesService(string pasta)
{
    /// <summary>
    /// The package name is the category's ToString text plus .zip, so renaming an enum member stops
    /// older packages from being found.
    /// </summary>
    public string Caminho(CategoriaOportunidade categoria) => Path.Combine(pasta, categoria + ".zip");
    public bool Disponivel(CategoriaOportunidade categoria) => File.Exists(Caminho(categoria));
    public void Retirar(CategoriaOportunidade categoria) => File.Delete(Caminho(categoria));

    /// <summary>
    /// ValidarPacote runs before the folder is created. The write goes to a unique temp name that
    /// is then moved over the target with overwrite, so the package path only receives a fully
    /// written file. The finally removes the temp file if the write or the move fails.
    /// </summary>
    public async Task InstalarPacoteAsync(CategoriaOportunidade categoria, byte[] bytes)
    {
        ValidarPacote(bytes);
        Directory.CreateDirectory(pasta);
        var tmp = Path.Combine(pasta, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            await File.WriteAllBytesAsync(tmp, bytes);
            File.Move(tmp, Caminho(categoria), true);
        }
        finally
        {
            if (File.Exists(tmp)) File.Delete(tmp);
        }
    }

    public async Task ImportarAsync(string pdf, CategoriaOportunidade categoria, CancellationToken ct = default)
    {
        var origem = new FileInfo(pdf);
        // Missing files and files under 5 bytes or over 30,000,000 bytes are rejected before any
        // scratch state exists.
        if (!origem.Exists || origem.Length < 5 || origem.Length > 30_000_000) throw new InvalidDataException("PDF ausente ou acima do limite de 30 MB.");
        Directory.CreateDirectory(pasta);
        // A GUID-named folder per import keeps concurrent imports apart, and the outer finally
        // deletes it recursively.
        var temporario = Path.Combine(pasta, "importacao-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporario);
        var pacote = Path.Combine(temporario, "catalogo.zip");
        try
        {
            var copia = Path.Combine(temporario, "catalogo.pdf"); File.Copy(pdf, copia);
            var script = Path.Combine(AppContext.BaseDirectory, "Tools", "ReconhecerCatalogo.ps1");
            if (!File.Exists(script)) throw new FileNotFoundException("Componente de leitura do catálogo não instalado.");
            var startInfo = new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "WindowsPowerShell", "v1.0", "powershell.exe"))
            { UseShellExecute=false, CreateNoWindow=true, RedirectStandardError=true, RedirectStandardOutput=true };
            foreach(var arg in new[]{"-NoProfile","-NonInteractive","-ExecutionPolicy","Bypass","-File",script,"-Pdf",copia,"-Destino",temporario}) startInfo.ArgumentList.Add(arg);
            using var processo = System.Diagnostics.Process.Start(startInfo) ?? throw new IOException("Não foi possível iniciar a leitura do PDF.");
            // Both pipes are drained from the start, so the script cannot stall on a full output
            // buffer while the wait below runs.
            var erro = processo.StandardError.ReadToEndAsync(ct);
            var saida = processo.StandardOutput.ReadToEndAsync(ct);
            // The linked source adds a three-minute ceiling to the caller's token. On timeout or
            // cancellation the catch kills the whole process tree and rethrows.
            using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromMinutes(3));
            try { await processo.WaitForExitAsync(timeout.Token); }
            catch { if(!processo.HasExited) processo.Kill(true); throw; }
            await saida;
            if(processo.ExitCode!=0) throw new InvalidDataException("Não foi possível reconhecer o catálogo. " + await erro);
            // A null result becomes an empty list, which the count check rejects; only 1 to 100
            // pages are accepted.
            var paginas = System.Text.Json.JsonSerializer.Deserialize<List<PaginaOportunidade>>(await File.ReadAllBytesAsync(Path.Combine(temporario,"reconhecimento.json"),ct)) ?? [];
            if(paginas.Count<1||paginas.Count>100) throw new InvalidDataException("Catálogo sem páginas válidas.");
            foreach(var página in paginas)
            {
                // This call is made only for its checks, since it throws when a page lacks 1 to 9
                // usable captions. Each page image must also exist and match the size in the JSON.
                ObterAreas(página);
                using var imagem = Image.FromFile(Path.Combine(temporario,$"pagina-{página.Numero:000}.png"));
                if(imagem.Width!=página.Width||imagem.Height!=página.Height) throw new InvalidDataException("Imagem do catálogo inconsistente.");
            }
            using(var entrada=System.IO.Compression.ZipFile.Open(pacote,System.IO.Compression.ZipArchiveMode.Create))
            {
                System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(entrada,copia,"catalogo.pdf");
                System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(entrada,Path.Combine(temporario,"reconhecimento.json"),"reconhecimento.json");
                foreach(var página in paginas)System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(entrada,Path.Combine(temporario,$"pagina-{página.Numero:000}.png"),$"pagina-{página.Numero:000}.png");
            }
            // Cancellation is checked once more before the move, so a cancelled import leaves the
            // current package untouched.
            ct.ThrowIfCancellationRequested();
            File.Move(pacote,Caminho(categoria),true);
        }
        finally{Directory.Delete(temporario,true);}
    }

    public List<PaginaOportunidade> LerPaginas(CategoriaOportunidade categoria)
    {
        using var zip = System.IO.Compression.ZipFile.OpenRead(Caminho(categoria));
        using var s = zip.GetEntry("reconhecimento.json")!.Open();
        return System.Text.Json.JsonSerializer.Deserialize<List<PaginaOportunidade>>(s) ?? [];
    }

    public Bitmap LerImagem(CategoriaOportunidade categoria, int pagina)
    {
        using var zip = System.IO.Compression.ZipFile.OpenRead(Caminho(categoria));
        // The image is copied into a new Bitmap so the result outlives the zip and entry stream
        // disposed on return.
        using var s = zip.GetEntry($"pagina-{pagina:000}.png")!.Open(); using var img = Image.FromStream(s); return new Bitmap(img);
    }

    /// <summary>
    /// Width is the nearest caption in the same row on either side, capped at a third of the page.
    /// The top sits below the caption above, or is taken from the gap to the caption below.
    /// Example: page 900x1200, caption X=100 Y=500 W=80 H=10, right neighbour at X=400, caption
    /// above at Y=200. This gives largura=300, y=240, x=90, width min(290, 810)=290 and height
    /// 540-240=300.
    /// </summary>
    public static IReadOnlyList<AreaOportunidade> ObterAreas(PaginaOportunidade pagina)
    {
        // Only lines that ChaveDaLegenda maps to a key count, and they are sorted top to bottom,
        // then left to right.
        var legendas = pagina.Linhas.Where(l => OportunidadeProdutoService.ChaveDaLegenda(l.Text) is not null).OrderBy(l => l.Y).ThenBy(l => l.X).ToList();
        if (legendas.Count is <1 or >9 || legendas.Any(l=>l.Height<=0||l.Width<=0)) throw new InvalidDataException($"Página {pagina.Numero}: esperado de 1 a 9 legendas legíveis, com item e coleção.");
        var areas = new List<AreaOportunidade>();
        foreach (var legenda in legendas)
        {
            var distanciaDireita = legendas.Where(l => Math.Abs(l.Y - legenda.Y) < legenda.Height * 2 && l.X > legenda.X + legenda.Width).Select(l => l.X - legenda.X).DefaultIfEmpty(float.MaxValue).Min();
            var distanciaEsquerda = legendas.Where(l => Math.Abs(l.Y - legenda.Y) < legenda.Height * 2 && l.X < legenda.X - legenda.Width).Select(l => legenda.X - l.X).DefaultIfEmpty(float.MaxValue).Min();
            var largura = Math.Min(Math.Min(distanciaDireita, distanciaEsquerda), pagina.Width / 3f);
            var bottomAnterior = legendas.Where(l => Math.Abs(l.X - legenda.X) < legenda.Width && l.Y < legenda.Y - legenda.Height * 2).Select(l => l.Y).DefaultIfEmpty(-1).Max();
            var distanciaAbaixo = legendas.Where(l => Math.Abs(l.X - legenda.X) < legenda.Width && l.Y > legenda.Y + legenda.Height * 2).Select(l => l.Y - legenda.Y).DefaultIfEmpty(largura).Min();
            // With nothing above and nothing below, distanciaAbaixo falls back to largura, so the
            // box starts largura minus three heights above the caption.
            var y = bottomAnterior >= 0 ? bottomAnterior + legenda.Height * 4f : Math.Max(0, legenda.Y - distanciaAbaixo + legenda.Height * 3f);
            var x = Math.Max(0, legenda.X - legenda.Height);
            areas.Add(new AreaOportunidade(OportunidadeProdutoService.ChaveDaLegenda(legenda.Text)!, x, y, Math.Min(largura - legenda.Height, pagina.Width - x), Math.Min(legenda.Y + legenda.Height * 4, pagina.Height) - y));
        }
        return areas;
    }
}
