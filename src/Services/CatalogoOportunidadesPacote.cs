using System.IO.Compression;
using System.Text.Json;

namespace OFF.Services;

public sealed partial class CatalogoOportunidadesService
{
    /// <summary>
    /// Checks a package as ImportarAsync builds it and LerPaginas/LerImagem read it: a zip whose
    /// reconhecimento.json lists 1 to 100 pages, each with valid captions for ObterAreas and a
    /// pagina-NNN.png of exactly the recorded size. Anything else throws InvalidDataException.
    /// </summary>
    public static void ValidarPacote(byte[] pacote)
    {
        try
        {
            using var zip = new ZipArchive(new MemoryStream(pacote), ZipArchiveMode.Read);
            var reconhecimento = zip.GetEntry("reconhecimento.json") ?? throw new InvalidDataException("Pacote de catálogo sem reconhecimento.");
            List<PaginaOportunidade> paginas;
            using (var s = reconhecimento.Open()) paginas = JsonSerializer.Deserialize<List<PaginaOportunidade>>(s) ?? [];
            if (paginas.Count is < 1 or > 100) throw new InvalidDataException("Catálogo sem páginas válidas.");
            foreach (var pagina in paginas)
            {
                ObterAreas(pagina);
                var entrada = zip.GetEntry($"pagina-{pagina.Numero:000}.png") ?? throw new InvalidDataException($"Página {pagina.Numero} sem imagem no pacote.");
                using var s = entrada.Open();
                using var imagem = Image.FromStream(s);
                if (imagem.Width != pagina.Width || imagem.Height != pagina.Height) throw new InvalidDataException("Imagem do catálogo inconsistente.");
            }
        }
        // A broken JSON or image is reported like the other faults of the package.
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            throw new InvalidDataException("Pacote de catálogo inválido.", ex);
        }
    }
}
