/*
 * Supplies the auxiliary-products catalogue PDF and refreshes it from a remote folder.
 * ObterArquivo prefers a downloaded copy in the data folder and falls back to the one shipped
 * under Assets. AtualizarAsync reads the SHA-256 from a manifest and skips the download when the
 * current file already matches. Otherwise it downloads the PDF, verifies it and replaces the local
 * copy through a temp file.
 */
namespace OFF.Services;

public static class CatalogoPaArquivoService
{
    private const string Url="https://updates.example/off/auxiliares/";
    private static readonly HttpClient Http=new(){Timeout=TimeSpan.FromSeconds(45)};
    private static string Destino=>Path.Combine(OFF.Configuration.CaminhosApp.PastaDados,"CatalogoProdutosAuxiliares.pdf");
    public static string ObterArquivo()
    {
        if (File.Exists(Destino)) return Destino;
        var embutido=Path.Combine(AppContext.BaseDirectory,"Assets","ProdutosAuxiliares.pdf");
        if(!File.Exists(embutido)) throw new FileNotFoundException("Catálogo de auxiliares não encontrado nesta instalação.");
        return embutido;
    }

    public static async Task AtualizarAsync()
    {
        using var resposta=await Http.GetAsync(Url+"catalogo.json");
        // A missing manifest means there is nothing to update, not an error.
        if(resposta.StatusCode==System.Net.HttpStatusCode.NotFound)return;
        resposta.EnsureSuccessStatusCode();
        using var json=System.Text.Json.JsonDocument.Parse(await resposta.Content.ReadAsStringAsync());
        var hash=json.RootElement.GetProperty("sha256").GetString()??"";
        if(hash.Length!=64||hash.Any(c=>!Uri.IsHexDigit(c)))throw new InvalidDataException("Identificação do catálogo inválida.");
        // The comparison ignores case because ToHexString emits upper case and the manifest may
        // not.
        if(File.Exists(ObterArquivo())&&Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(await File.ReadAllBytesAsync(ObterArquivo()))).Equals(hash,StringComparison.OrdinalIgnoreCase))return;
        var bytes=await Http.GetByteArrayAsync(Url+"ProdutosAuxiliares.pdf");
        // Size, the PDF header and the hash must all pass before anything is written, so a bad
        // download leaves the previous file in place.
        if(bytes.Length<5||bytes.Length>30_000_000||!bytes.AsSpan(0,5).SequenceEqual("%PDF-"u8)||!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).Equals(hash,StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Catálogo incompleto ou diferente da versão anunciada. O anterior foi preservado.");
        Directory.CreateDirectory(OFF.Configuration.CaminhosApp.PastaDados);
        var tmp=Destino+"."+Guid.NewGuid().ToString("N")+".tmp";
        try{await File.WriteAllBytesAsync(tmp,bytes);File.Move(tmp,Destino,true);}
        finally{if(File.Exists(tmp))File.Delete(tmp);}
    }
}
