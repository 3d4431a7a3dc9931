/*
 * Fetches a product photo for a six-digit item code and a recognized brand, and returns null
 * whenever a step fails or no photo exists. ObterFotoAsync normalizes both inputs, builds a cache
 * key and asks ObterBytesAsync for bytes. ObterBytesAsync checks a static in-memory dictionary
 * first, then files in a per-user cache folder. Only after both miss does it query the web
 * endpoint for a photo URL and download the photo. Found photos are stored as .img files and
 * confirmed absences as .semfoto markers, and both are also kept in memory for the life of the
 * process. One static semaphore guards the dictionary and the cache files, and it is released
 * during the network calls.
 */
using System.Net.Http.Json;
using System.IO;
using System.Text.Json.Serialization;

namespace OFF.Services;

internal sealed class ProdutoFotoService
{
    const string Endpoint = "https://updates.example/off/fotos-produtos/index.php";
    /// <summary>
    /// There is no client-wide timeout, so each request is bounded only by its own linked
    /// cancellation token: 8 s for the query and 3 s for the download.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Shared by all instances. A null value records a known absence, so that key is not queried
    /// again until the process restarts.
    /// </summary>
    static readonly Dictionary<string, byte[]?> CacheMemoria = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Single-entry lock around CacheMemoria and the cache files. Take it with WaitAsync and
    /// release it in finally.
    /// </summary>
    static readonly SemaphoreSlim CacheLock = new(1, 1);
    readonly string _pastaCache;

    public ProdutoFotoService()
    {
        _pastaCache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Garriren Conecta", "Cache", "Produtos");
        Directory.CreateDirectory(_pastaCache);
        // Expiry runs only here, at construction, and entries already held in CacheMemoria are not
        // affected.
        LimparCacheExpirado();
    }

    void LimparCacheExpirado()
    {
        try
        {
            var agora = DateTime.Now;
            foreach (var arquivo in Directory.EnumerateFiles(_pastaCache))
            {
                try
                {
                    var extensao = Path.GetExtension(arquivo);
                    var idade = agora - File.GetLastWriteTime(arquivo);
                    // Photos are kept for 30 days and absence markers for 1 day, judged by last
                    // write time, and other files such as the diagnostic log are left alone. An
                    // error on one file skips only that file.
                    if ((extensao.Equals(".img", StringComparison.OrdinalIgnoreCase) && idade > TimeSpan.FromDays(30)) ||
                        (extensao.Equals(".semfoto", StringComparison.OrdinalIgnoreCase) && idade > TimeSpan.FromDays(1)))
                        File.Delete(arquivo);
                }
                catch { }
            }
        }
        catch { }
    }

    public async Task<Image?> ObterFotoAsync(string item, string marca, CancellationToken cancellationToken = default)
    {
        var codigo = NormalizarItem(item);
        var marcaNormalizada = NormalizarMarca(marca);
        // Inputs that fail normalization return null without touching the cache or the network.
        if (codigo is null || marcaNormalizada is null)
            return null;

        var chave = CriarChaveCache(codigo, marcaNormalizada);
        var bytes = await ObterBytesAsync(codigo, marcaNormalizada, chave, cancellationToken);
        if (bytes is null || bytes.Length == 0)
            return null;

        try
        {
            using var stream = new MemoryStream(bytes);
            using var imagem = Image.FromStream(stream);
            // Copying into a new Bitmap lets the stream and the decoded image be disposed while
            // the returned image stays usable. Bytes that cannot be decoded give null.
            return new Bitmap(imagem);
        }
        catch
        {
            return null;
        }
    }

    async Task<byte[]?> ObterBytesAsync(string codigo, string marca, string chave, CancellationToken cancellationToken)
    {
        // Cancellation while waiting here is thrown to the caller, because this wait sits outside
        // the try blocks.
        await CacheLock.WaitAsync(cancellationToken);
        try
        {
            // A stored null counts as a hit, so a known absence returns null at once.
            if (CacheMemoria.TryGetValue(chave, out var memoria))
                return memoria;

            var cache = LerCacheLocal(chave);
            if (cache.Encontrado)
            {
                CacheMemoria[chave] = cache.Bytes;
                return cache.Bytes;
            }
        }
        finally
        {
            CacheLock.Release();
        }

        // The lock is already released here, so other lookups are not blocked while this request
        // waits on the network.
        try
        {
            var url = $"{Endpoint}?item={Uri.EscapeDataString(codigo)}&marca={Uri.EscapeDataString(marca)}";
            using var timeoutConsulta = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutConsulta.CancelAfter(TimeSpan.FromSeconds(8));
            var resposta = await Http.GetFromJsonAsync<RespostaFoto>(url, timeoutConsulta.Token);
            // A missing body or ok=false returns null without caching anything, so the next call
            // asks the server again.
            if (resposta is null || !resposta.Ok)
                return null;

            // Only a successful answer saying not found, or one that has no URL, is recorded as a
            // negative entry.
            if (!resposta.Encontrado || string.IsNullOrWhiteSpace(resposta.Url))
            {
                await SalvarCacheNegativoAsync(chave, cancellationToken);
                return null;
            }

            using var timeoutDownload = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutDownload.CancelAfter(TimeSpan.FromSeconds(3));
            var bytes = await Http.GetByteArrayAsync(resposta.Url, timeoutDownload.Token);
            if (bytes.Length == 0)
                return null;

            await SalvarCachePositivoAsync(chave, bytes, cancellationToken);
            return bytes;
        }
        catch (Exception erro)
        {
            // Every failure ends here, timeouts and cancellation included. The details overwrite a
            // single diagnostic file in the cache folder.
            try
            {
                var log = Path.Combine(_pastaCache, "foto-diagnostico.txt");
                var texto = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\r\n" +
                            $"Item: {codigo}\r\n" +
                            $"Marca: {marca}\r\n" +
                            $"Tipo: {erro.GetType().FullName}\r\n" +
                            $"Erro: {erro.Message}\r\n\r\n";
                File.WriteAllText(log, texto + erro);
            }
            catch { }

            // Falha temporária de internet, servidor ou firewall não deve virar "foto inexistente" em cache.
            return null;
        }
    }

    ResultadoCache LerCacheLocal(string chave)
    {
        try
        {
            var caminhoImagem = CaminhoImagem(chave);
            var caminhoSemFoto = CaminhoSemFoto(chave);

            // A zero-length .img is ignored and falls through to the marker check, so it counts as
            // absent unless a marker also exists.
            if (File.Exists(caminhoImagem))
            {
                var bytes = File.ReadAllBytes(caminhoImagem);
                if (bytes.Length > 0)
                    return new(true, bytes);
            }

            if (File.Exists(caminhoSemFoto))
                return new(true, null);
        }
        catch { }

        // A miss or an I/O error sends the caller on to the network.
        return new(false, null);
    }

    async Task SalvarCachePositivoAsync(string chave, byte[] bytes, CancellationToken cancellationToken)
    {
        await CacheLock.WaitAsync(cancellationToken);
        try
        {
            // After the photo is written, any absence marker for the same key is removed.
            await File.WriteAllBytesAsync(CaminhoImagem(chave), bytes, cancellationToken);
            var semFoto = CaminhoSemFoto(chave);
            if (File.Exists(semFoto))
                File.Delete(semFoto);
            CacheMemoria[chave] = bytes;
        }
        catch
        {
            // If the disk write fails, the bytes still go into memory, so this process does not
            // download them again.
            CacheMemoria[chave] = bytes;
        }
        finally
        {
            CacheLock.Release();
        }
    }

    async Task SalvarCacheNegativoAsync(string chave, CancellationToken cancellationToken)
    {
        await CacheLock.WaitAsync(cancellationToken);
        try
        {
            // The marker holds a round-trip timestamp, but only the file's existence and write
            // time are ever read.
            await File.WriteAllTextAsync(CaminhoSemFoto(chave), DateTime.Now.ToString("O"), cancellationToken);
            CacheMemoria[chave] = null;
        }
        catch
        {
            CacheMemoria[chave] = null;
        }
        finally
        {
            CacheLock.Release();
        }
    }

    string CaminhoImagem(string chave) => Path.Combine(_pastaCache, chave + ".img");
    string CaminhoSemFoto(string chave) => Path.Combine(_pastaCache, chave + ".semfoto");

    /// <summary>
    /// For example, brand "BELLA MELRIVIK" with item "123456" gives the key
    /// "BELLA_MELRIVIK_123456".
    /// </summary>
    static string CriarChaveCache(string codigo, string marca) =>
        marca.Replace(" ", "_").Replace("-", "_") + "_" + codigo;

    static string? NormalizarItem(string? item)
    {
        var codigo = item?.Trim();
        // Accepts exactly six digits after trimming. For example, " 012345 " gives "012345", while
        // "12345" or "01234A" gives null.
        return codigo is { Length: 6 } && codigo.All(char.IsDigit) ? codigo : null;
    }

    static string? NormalizarMarca(string? marca)
    {
        var valor = marca?.Trim();
        if (string.IsNullOrWhiteSpace(valor))
            return null;
        // Maps the numeric codes and the accepted names to one of two canonical brand strings. Any
        // other brand returns null, so no photo is looked up for it.
        if (valor is "000001" or "000002" or "000003" || valor.Equals("GARRIREN", StringComparison.OrdinalIgnoreCase))
            return "GARRIREN";
        if (valor is "000004" or "000005" or "000006" ||
            valor.Equals("BELLA MELRIVIK", StringComparison.OrdinalIgnoreCase) ||
            valor.Equals("BELLAAGNER", StringComparison.OrdinalIgnoreCase))
            return "BELLA MELRIVIK";
        return null;
    }

    /// <summary>
    /// Shape of the endpoint's JSON answer, read from its ok, encontrado and url properties.
    /// </summary>
    sealed class RespostaFoto
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("encontrado")] public bool Encontrado { get; set; }
        [JsonPropertyName("url")] public string? Url { get; set; }
    }

    /// <summary>
    /// Encontrado true with null Bytes means a cached absence, and false means nothing usable is
    /// cached.
    /// </summary>
    sealed record ResultadoCache(bool Encontrado, byte[]? Bytes);
}
