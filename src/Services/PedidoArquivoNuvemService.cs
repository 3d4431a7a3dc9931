/*
 * Keeps order PDFs in a local pending folder, uploads them to a web endpoint, and lists and
 * downloads PDFs from that endpoint. GuardarAsync writes a file named by the twelve-digit web
 * number. EnviarPendentesAsync posts each pending file with its SHA-256; once the server returns
 * the same hash, it writes a .enviado marker and deletes the PDF. One semaphore per instance keeps
 * these two from running at the same time. ListarRecebidosAsync and BaixarAsync are static and
 * share only the HTTP client, the form builder and the JSON response check.
 */
using System.IO;
using System.Globalization;
using System.Security.Cryptography;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using OFF.Configuration;
using OFF.Models;

namespace OFF.Services;

/// <summary>Backup assíncrono de PDFs; o envio é confirmado por SHA-256.</summary>
public sealed class PedidoArquivoNuvemService
{
    // HttpClient nunca deve ser descartado. Uma instância estática evita socket exhaustion.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(45) };
    /// <summary>
    /// One endpoint serves every action; the form field acao chooses between sending, listing and
    /// downloading.
    /// </summary>
    private const string Endpoint = "https://updates.empresa.example/off/anexos/index.php";
    /// <summary>
    /// Supplies the upload key; it is called only after files are found to send.
    /// </summary>
    private readonly Func<Task<string>> _obterChave;
    /// <summary>
    /// Lets one holder in at a time: GuardarAsync waits for it, while EnviarPendentesAsync gives up
    /// at once when it is taken.
    /// </summary>
    private readonly SemaphoreSlim _controle = new(1, 1);
    /// <summary>
    /// The pending PDFs, their temporary files and the .enviado markers all live in this folder.
    /// </summary>
    private readonly string _pasta = Path.Combine(CaminhosApp.PastaDados, "AnexosPendentes");
    public PedidoArquivoNuvemService(Func<Task<string>> obterChave) { _obterChave = obterChave; }
    /// <summary>
    /// Message of the last failed upload pass; it is cleared only after a pass in which every file
    /// was confirmed.
    /// </summary>
    public string? UltimoErro { get; private set; }
    /// <summary>
    /// Stores the message and appends a timestamped line to the log; an error while logging is
    /// swallowed, so it never replaces the original failure.
    /// </summary>
    public void RegistrarFalha(Exception ex)
    { UltimoErro = ex.Message;
        try { Directory.CreateDirectory(CaminhosApp.PastaLogs);
            File.AppendAllText(Path.Combine(CaminhosApp.PastaLogs, "anexos-nuvem.log"),
                $"{DateTime.Now:O} {ex.Message}{Environment.NewLine}");
        }catch { /* Arquivo original já foi salvo pelo chamador. */ } }

    public async Task GuardarAsync(string numeroWeb, byte[] pdf, CancellationToken ct)
    {
        // The number is validated before the lock is taken, so a bad number throws without
        // waiting.
        var numero = Numero(numeroWeb);
        await _controle.WaitAsync(ct);
        try {
            Directory.CreateDirectory(_pasta);
            var destino = Path.Combine(_pasta, numero + ".pdf");
            // Nothing is written when the number is already pending or already sent, so the first
            // PDF saved for a number is the one kept.
            if (File.Exists(destino) || File.Exists(destino + ".enviado")) return;
            var tmp = destino + ".tmp";
            // Uma falha na gravação deixa apenas o temporário, que é removido; o destino nunca fica incompleto.
            try { await File.WriteAllBytesAsync(tmp, pdf, ct); File.Move(tmp, destino); }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        } finally { _controle.Release(); }
    }

    /// <summary>Tenta enviar os PDFs locais pendentes. Seguro para chamadas concorrentes.</summary>
    public async Task EnviarPendentesAsync(CancellationToken ct = default)
    {
        // Zero timeout: when a save or another upload holds the lock, this call returns at once
        // without sending anything.
        if (!await _controle.WaitAsync(0, ct)) return;
        try {
            if (!Directory.Exists(_pasta)) return;
            // Enumeração preguiçosa pode ser sobrescrita durante a consulta. Tudo pendente é materializado antes do primeiro POST.
            var arquivos = Directory.GetFiles(_pasta, "*.pdf");
            if (arquivos.Length == 0) return;
            // The key is requested only when files exist; a blank key makes Formulario throw,
            // which is logged and leaves every file pending.
            var chave = await _obterChave();
            foreach (var arquivo in arquivos)
            {
                ct.ThrowIfCancellationRequested();
                var dados = await File.ReadAllBytesAsync(arquivo, ct);
                // The hash is taken from the exact bytes posted and later compared with the one
                // the server returns.
                var hash = Convert.ToHexString(SHA256.HashData(dados));
                // The name without .pdf is the padded number, and Formulario validates it again.
                using var form = Formulario("enviar", chave, Path.GetFileNameWithoutExtension(arquivo));
                form.Add(new StringContent(hash), "sha256");
                var pdf = new ByteArrayContent(dados);
                pdf.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
                form.Add(pdf, "pdf", Path.GetFileName(arquivo));
                // Files are posted one by one; an error status or a missing ok makes
                // ValidarRespostaAsync throw, which ends the pass.
                using var resposta = await Http.PostAsync(Endpoint, form, ct);
                using var json = await ValidarRespostaAsync(resposta, ct);
                if (!json.RootElement.TryGetProperty("sha256", out var confirmado)
                    || !string.Equals(confirmado.GetString(), hash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("O servidor não confirmou a integridade do PDF.");
                // The marker is written before the PDF is deleted, so GuardarAsync refuses this
                // number once the marker exists.
                await File.WriteAllTextAsync(arquivo + ".enviado", hash, ct);
                File.Delete(arquivo);
            }
            // Reached only when every file was confirmed. Caller cancellation is rethrown; any
            // other error is logged through RegistrarFalha and the call returns normally, with
            // files already confirmed done and the rest still pending.
            UltimoErro = null;
            // Domínio/conexão podem falhar. O pendente legítimo fica preservado pelo chamador e entra em log aqui.
        } catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { RegistrarFalha(ex); }
        finally { _controle.Release(); }
    }

    public int ContarPendentes()
    {
        if (!Directory.Exists(_pasta)) return 0;
        // Counts only .pdf files, so .tmp files and .enviado markers are not reported as pending.
        return Directory.GetFiles(_pasta, "*.pdf").Length;
    }

    /// <summary>Quais dos PDFs enviados já têm comprovante de recebimento no web.</summary>
    public static async Task<ConsultaPdfsRecebidos> ListarRecebidosAsync(string chave,
        long? desde, CancellationToken ct = default)
    {
        // A blank key fails before any request is made.
        if (string.IsNullOrWhiteSpace(chave))
            throw new InvalidOperationException(
                "Configure a chave dos PDFs neste computador para consultar os recebimentos.");

        using var form = new MultipartFormDataContent();
        form.Add(new StringContent("listar"), "acao");
        form.Add(new StringContent(chave), "chave");
        // Sem o limite o servidor responderia com tudo o que esta pasta já recebeu.
        if (desde is not null) form.Add(new StringContent(desde.Value.ToString(CultureInfo.InvariantCulture)), "desde");
        using var resposta = await Http.PostAsync(Endpoint, form, ct);
        using var json = await ValidarRespostaAsync(resposta, ct);
        // Responder "ok" só prova que a pasta foi lida: o arquivo pode ser antigo demais
        // para conhecer o campo novo. Sem isto todo recebimento parecia inexistente, em silêncio.
        if (!json.RootElement.TryGetProperty("agora", out var marca) || !marca.TryGetInt64(out var agora)
            || agora <= 0 || !json.RootElement.TryGetProperty("pedidos", out var pedidos)
            || pedidos.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException(
                "Atualize o arquivo de PDFs no servidor para habilitar os avisos de recebimento.");
        var lista = new List<PdfPedidoRecebido>();
        foreach (var item in pedidos.EnumerateArray())
        {
            // Numbers are normalized to twelve digits to match the local names; a missing numero
            // or recebido field makes GetProperty throw.
            var numero = Numero(item.GetProperty("numero").GetString() ?? "");
            var recebido = item.GetProperty("recebido").GetInt64();
            // Each receipt time must be positive and not after the server's agora; a single bad
            // entry fails the whole list instead of being skipped.
            if (recebido <= 0 || recebido > agora) throw new InvalidDataException("Data de recebimento inválida.");
            lista.Add(new PdfPedidoRecebido(numero, recebido));
        }
        return new ConsultaPdfsRecebidos(agora, lista);
    }

    public static async Task BaixarAsync(string numero, string destino, SessaoUsuario sessao,
        CancellationToken ct = default)
    {
        // Permission is checked first; the key here is the administrative one from this computer's
        // connection settings, not the upload key provider.
        if (!sessao.PodeAcessarPdfs) throw new UnauthorizedAccessException("Seu perfil não permite baixar PDFs da web.");
        var chave = new OFF.Configuration.ConexaoConfigService().Ler().ChaveAdministrativaPdfs;
        if (string.IsNullOrWhiteSpace(chave))
            throw new InvalidOperationException("Peça ao administrador para configurar a chave dos PDFs " +
                "em Sistema > Configuração > Conexão com banco neste computador.");
        using var form = Formulario("baixar", chave, numero);
        using var resposta = await Http.PostAsync(Endpoint, form, ct);
        // 401 and 403 are reported as a rejected key; other error statuses go through
        // ValidarRespostaAsync, which throws with the server's erro text or a parse message.
        if (resposta.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new UnauthorizedAccessException("A chave dos PDFs não foi aceita. Peça ao administrador para conferir a configuração neste computador.");
        if (!resposta.IsSuccessStatusCode)
        { using var _ = await ValidarRespostaAsync(resposta, ct);
            throw new HttpRequestException("Não foi possível baixar o documento.");
        }
        var bytes = await resposta.Content.ReadAsByteArrayAsync(ct);
        // The body must begin with the PDF signature bytes, so, for example, a JSON error sent
        // with status 200 is rejected.
        if (bytes.Length < 5 || !bytes.AsSpan(0, 5).SequenceEqual("%PDF-"u8))
            throw new InvalidDataException("O servidor não retornou um PDF válido.");
        // A unique temp name beside the destination and a Move with overwrite replace an existing
        // file only with a complete download; the temp file is deleted if any step fails.
        var tmp = destino + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { await File.WriteAllBytesAsync(tmp, bytes, ct); File.Move(tmp, destino, true); }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
    /// <summary>
    /// Builds the three-field form used by upload and download; a blank key throws here, and the
    /// number is normalized.
    /// </summary>
    private static MultipartFormDataContent Formulario(string acao, string chave, string numero)
    {
        if (string.IsNullOrWhiteSpace(chave)) throw new InvalidOperationException("Envio de PDFs não configurado. Os arquivos permanecem pendentes.");
        return new MultipartFormDataContent {
            { new StringContent(acao), "acao" }, { new StringContent(chave), "chave" }, { new StringContent(Numero(numero)), "numero" } };
    }
    /// <summary>
    /// Returns the parsed JSON, which the caller must dispose, only for a success status whose body
    /// has ok set to true. Otherwise it disposes the document and throws with the erro field or a
    /// default text; a body that is not JSON throws with the status code.
    /// </summary>
    private static async Task<JsonDocument> ValidarRespostaAsync(HttpResponseMessage resposta, CancellationToken ct)
    {
        var texto = await resposta.Content.ReadAsStringAsync(ct);
        JsonDocument json;
        try { json = JsonDocument.Parse(texto); }
        catch (JsonException) { throw new HttpRequestException($"Servidor de PDFs respondeu HTTP {(int)resposta.StatusCode} sem confirmação válida."); }
        if (!resposta.IsSuccessStatusCode || !(json.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True))
        { var erro = json.RootElement.TryGetProperty("erro", out var campo) ? campo.GetString() : "Falha no arquivo de PDFs.";
            json.Dispose();
            throw new HttpRequestException(erro); }
        return json;
    }
    private static string Numero(string valor)
    {
        // Accepts 1 to 12 ASCII digits after trimming and left-pads them with zeros: " 4521 "
        // becomes "000000004521", while a 13-digit value or one with letters throws.
        valor = valor.Trim(); if (valor.Length is < 1 or > 12 || valor.Any(c => !char.IsAsciiDigit(c))) throw new InvalidDataException("Informe o número web, com até 12 dígitos.");
        return valor.PadLeft(12, '0');
    }
}
