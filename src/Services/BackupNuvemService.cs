/*
 * Uploads a local backup package as a multipart form to a remote endpoint, and lets administrators
 * list and download remote backups through a second endpoint. Uploads run one at a time through a
 * process-wide semaphore. An upload is skipped when the package's SHA-256 matches the hash in a
 * local JSON status file and the last attempt left no error. Every upload attempt that gets past
 * the semaphore, whether it succeeds or fails, rewrites that file. Administrative calls need an
 * administrator profile and a non-blank key, and a reply that cannot be parsed surfaces as
 * HttpRequestException.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using OFF.Configuration;
using OFF.Models;

namespace OFF.Services;

public sealed class BackupNuvemService
{
    private const string Endpoint = "https://updates.example/off/backup-nuvem/index.php";
    private const string EndpointAdministrativo = "https://updates.example/off/backup-nuvem/admin.php";
    /// <summary>
    /// A single shared client whose timeout applies to uploads and downloads alike; a request
    /// running longer than five minutes is cancelled.
    /// </summary>
    private static readonly HttpClient ClienteHttp = new()
    {
        Timeout = TimeSpan.FromMinutes(5)
    };
    /// <summary>
    /// Static with a count of one, so only one EnviarAsync runs at a time across all instances; the
    /// administrative methods do not take it.
    /// </summary>
    private static readonly SemaphoreSlim Controle = new(1, 1);

    private readonly ContextoAcesso _contextoAcesso;
    private readonly InstalacaoConfigService _instalacaoConfigService;
    private readonly string _arquivoStatus;

    public BackupNuvemService(
        ContextoAcesso contextoAcesso,
        InstalacaoConfigService instalacaoConfigService)
    {
        _contextoAcesso = contextoAcesso;
        _instalacaoConfigService = instalacaoConfigService;
        _arquivoStatus = Path.Combine(CaminhosApp.PastaConfig, "backup-nuvem.json");
    }

    /// <summary>
    /// Set forcar to upload even when the package is unchanged. WaitAsync sits outside the try, so
    /// cancelling while waiting throws without writing status or releasing a slot that was never
    /// taken.
    /// </summary>
    public async Task EnviarAsync(
        BackupLocalResultado backup,
        bool forcar = false,
        CancellationToken cancellationToken = default)
    {
        await Controle.WaitAsync(cancellationToken);
        try
        {
            // The whole file is hashed before anything else; the hash drives both the skip check
            // and the sha256 form field.
            var hashPacote = await CalcularSha256Async(backup.Arquivo, cancellationToken);
            var status = ObterStatus();
            // Example: the previous upload succeeded with hash ABC1… and the same file comes
            // again, so the method returns without contacting the server, and finally still
            // releases the semaphore. Any recorded error disables the skip.
            if (!forcar
                && status.Erro is null
                && string.Equals(status.Sha256, hashPacote, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The file is opened a second time for streaming and stays open until the request
            // finishes.
            using var arquivo = File.OpenRead(backup.Arquivo);
            // The field names are what the server reads. The GUID uses "D" (hyphenated, 36
            // characters) and the creation time uses "O" (ISO 8601 round-trip).
            using var formulario = new MultipartFormDataContent
            {
                { new StringContent(_contextoAcesso.Autenticado.CodRepr.Trim()), "representante" },
                { new StringContent(_contextoAcesso.Autenticado.Usuario.Trim()), "usuario" },
                { new StringContent(Environment.MachineName), "computador" },
                { new StringContent(_instalacaoConfigService.ObterInstalacaoUid().ToString("D")), "instalacaoUid" },
                { new StringContent(hashPacote), "sha256" },
                {
                    new StringContent(backup.Manifesto.CriadoEm.ToString("O")),
                    "criadoEm"
                }
            };

            using var conteudo = new StreamContent(arquivo);
            conteudo.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // Only the file name is sent, never the local path.
            formulario.Add(conteudo, "backup", Path.GetFileName(backup.Arquivo));

            using var resposta = await ClienteHttp.PostAsync(
                Endpoint,
                formulario,
                cancellationToken);
            // The body is read whatever the status code, so a server error message can be shown.
            var corpo = await resposta.Content.ReadAsStringAsync(cancellationToken);

            RespostaServidor? resultado = null;
            // An empty body leaves resultado null, which then fails the Ok check below.
            if (!string.IsNullOrWhiteSpace(corpo))
            {
                try
                {
                    resultado = JsonSerializer.Deserialize<RespostaServidor>(
                        corpo,
                        new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        });
                }
                catch (JsonException)
                {
                    throw new HttpRequestException(
                        $"O servidor respondeu HTTP {(int)resposta.StatusCode} " +
                        $"com conteúdo inválido: {Resumir(corpo)}");
                }
            }

            // Success needs both a 2xx status and "ok": true. HTTP 200 with
            // {"ok":false,"erro":"x"} throws "x"; HTTP 500 with an empty body throws the generic
            // message.
            if (!resposta.IsSuccessStatusCode || resultado?.Ok != true)
            {
                throw new HttpRequestException(
                    resultado?.Erro
                    ?? $"O servidor respondeu HTTP {(int)resposta.StatusCode} " +
                       "sem uma confirmação válida.");
            }

            // Storing the hash with no error is what lets the next identical package be skipped.
            // The first timestamp changes only on success, while the last one is refreshed on
            // every attempt.
            SalvarStatus(
                new BackupNuvemStatus(
                    DateTime.Now,
                    Path.GetFileName(backup.Arquivo),
                    hashPacote,
                    null,
                    DateTime.Now));
        }
        catch (Exception ex)
        {
            // On failure the last successful timestamp, file and hash are kept and the error
            // message is added, so the next non-forced call will not skip. Cancellation mid-upload
            // lands here too.
            var status = ObterStatus();
            SalvarStatus(new BackupNuvemStatus(
                status.EnviadoEm,
                status.Arquivo ?? Path.GetFileName(backup.Arquivo),
                status.Sha256,
                ex.Message,
                DateTime.Now));
            throw;
        }
        finally
        {
            Controle.Release();
        }
    }

    /// <summary>
    /// Never throws. A missing file gives all nulls, a JSON "null" gives "Status inválido.", and a
    /// read or parse failure puts the exception message in the error field.
    /// </summary>
    public BackupNuvemStatus ObterStatus()
    {
        try
        {
            if (!File.Exists(_arquivoStatus))
            {
                return new BackupNuvemStatus(null, null, null, null, null);
            }

            return JsonSerializer.Deserialize<BackupNuvemStatus>(
                       File.ReadAllText(_arquivoStatus))
                   ?? new BackupNuvemStatus(null, null, null, "Status inválido.", null);
        }
        catch (Exception ex)
        {
            return new BackupNuvemStatus(null, null, null, ex.Message, null);
        }
    }

    /// <summary>
    /// The administrator check happens before any network call. A reply without a list yields an
    /// empty array.
    /// </summary>
    public async Task<IReadOnlyList<BackupNuvemRemoto>> ListarAsync(
        string chaveAdministrativa,
        CancellationToken cancellationToken = default)
    {
        ValidarAdministrador();
        using var formulario = CriarFormularioAdministrativo("listar", chaveAdministrativa);
        using var resposta = await ClienteHttp.PostAsync(
            EndpointAdministrativo,
            formulario,
            cancellationToken);
        var corpo = await resposta.Content.ReadAsStringAsync(cancellationToken);
        // Parsing is attempted even on error status codes, to pull out the server's message.
        var resultado = DesserializarRespostaAdministrativa(corpo, resposta);
        if (!resposta.IsSuccessStatusCode || !resultado.Ok)
        {
            throw new HttpRequestException(resultado.Erro ?? "Não foi possível listar os backups.");
        }

        return resultado.Backups ?? Array.Empty<BackupNuvemRemoto>();
    }

    public async Task BaixarAsync(
        BackupNuvemRemoto backup,
        string chaveAdministrativa,
        string destino,
        CancellationToken cancellationToken = default)
    {
        ValidarAdministrador();
        using var formulario = CriarFormularioAdministrativo("baixar", chaveAdministrativa);
        formulario.Add(new StringContent(backup.Id), "id");
        using var resposta = await ClienteHttp.PostAsync(
            EndpointAdministrativo,
            formulario,
            cancellationToken);
        // On failure the body is parsed only for its error message; a body that is not JSON
        // becomes an HttpRequestException of its own.
        if (!resposta.IsSuccessStatusCode)
        {
            var corpo = await resposta.Content.ReadAsStringAsync(cancellationToken);
            throw new HttpRequestException(
                DesserializarRespostaAdministrativa(corpo, resposta).Erro
                ?? "Não foi possível baixar o backup.");
        }

        // The download goes to a sibling temporary file, so the destination is replaced only after
        // the full copy has been flushed.
        var temporario = Path.GetFullPath(destino) + ".tmp";
        try
        {
            using (var origem = await resposta.Content.ReadAsStreamAsync(cancellationToken))
            using (var arquivo = File.Create(temporario))
            {
                await origem.CopyToAsync(arquivo, cancellationToken);
                await arquivo.FlushAsync(cancellationToken);
            }

            File.Move(temporario, Path.GetFullPath(destino), overwrite: true);
        }
        finally
        {
            // Removes a partial file left by a failed or cancelled copy; after a successful move
            // the temporary file no longer exists.
            if (File.Exists(temporario))
            {
                File.Delete(temporario);
            }
        }
    }

    private void ValidarAdministrador()
    {
        if (!_contextoAcesso.Autenticado.PerfilAdministrador)
        {
            throw new UnauthorizedAccessException("Função exclusiva do administrador.");
        }
    }

    /// <summary>
    /// A blank key throws InvalidDataException before any request. The caller disposes the returned
    /// content.
    /// </summary>
    private static MultipartFormDataContent CriarFormularioAdministrativo(
        string acao,
        string chave)
    {
        if (string.IsNullOrWhiteSpace(chave))
        {
            throw new InvalidDataException("Informe a chave administrativa da nuvem.");
        }

        return new MultipartFormDataContent
        {
            { new StringContent(acao), "acao" },
            { new StringContent(chave.Trim()), "chave" }
        };
    }

    private static RespostaAdministrativa DesserializarRespostaAdministrativa(
        string corpo,
        HttpResponseMessage resposta)
    {
        try
        {
            // A body of "null" is turned into JsonException so it takes the same error path as
            // malformed or empty bodies.
            return JsonSerializer.Deserialize<RespostaAdministrativa>(
                       corpo,
                       new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                   ?? throw new JsonException();
        }
        catch (JsonException)
        {
            throw new HttpRequestException(
                $"O servidor respondeu HTTP {(int)resposta.StatusCode} " +
                $"com conteúdo inválido: {Resumir(corpo)}");
        }
    }

    /// <summary>
    /// Writing to a temporary file and then moving it over the target means readers never see a
    /// half-written status. Serializing and reading both use default options, so property names
    /// match exactly.
    /// </summary>
    private void SalvarStatus(BackupNuvemStatus status)
    {
        CaminhosApp.CriarPastas();
        var temporario = _arquivoStatus + ".tmp";
        File.WriteAllText(
            temporario,
            JsonSerializer.Serialize(status));
        File.Move(temporario, _arquivoStatus, true);
    }

    private static async Task<string> CalcularSha256Async(
        string arquivo,
        CancellationToken cancellationToken)
    {
        using var stream = File.OpenRead(arquivo);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        // Uppercase hex, 64 characters.
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Makes a server body fit in an error message. Example: a 1000-character HTML page becomes its
    /// first 300 characters plus "...", 303 in all.
    /// </summary>
    private static string Resumir(string texto)
    {
        var normalizado = texto.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return normalizado.Length <= 300
            ? normalizado
            : normalizado[..300] + "...";
    }

    /// <summary>
    /// Matched case-insensitively; when "ok" is missing it defaults to false, which counts as
    /// failure.
    /// </summary>
    private sealed record RespostaServidor(bool Ok, string? Erro);

    private sealed record RespostaAdministrativa(
        bool Ok,
        string? Erro,
        IReadOnlyList<BackupNuvemRemoto>? Backups);
}
