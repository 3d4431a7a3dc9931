/*
 * Builds an error alert from the signed-in user, the current representative, the app version and a
 * trimmed exception message, then posts it as JSON to a fixed HTTPS endpoint. A single-entry
 * semaphore serializes each call. Within it, a repeat of the same operation and message within ten
 * minutes is dropped, up to 20 queued alerts are resent first, and then the new alert is posted.
 * If posting fails, the alert is written as a JSON file in a pending folder under the logs path,
 * so a later call can resend it.
 */
using System.Net.Http.Json;
using System.Text.Json;
using OFF.Configuration;
using OFF.Models;

namespace OFF.Services;

/// <summary>
/// Comunica um erro ao ponto remoto de apoio técnico usado exclusivamente pelo OFF.
/// </summary>
public sealed class AlertaSuporteService
{
    /// <summary>
    /// One client with an 8-second timeout, shared by every instance of the service.
    /// </summary>
    private static readonly HttpClient ClienteHttp = CriarCliente();

    /// <summary>
    /// One shape serves both the HTTP body and the queued file, so a file read back can be posted
    /// again unchanged.
    /// </summary>
    private sealed record AlertaSuporte(
        string Computador,
        string Usuario,
        string Representante,
        string Versao,
        string Operacao,
        string Erro,
        string DataHora,
        string Protocolo);

    private const string Endpoint = "https://updates.suporte.example/off/telegram-alertas/erro.php";

    private readonly ContextoAcesso _contextoAcesso;
    private readonly string _versao;
    /// <summary>
    /// Maps "operation|message" to when it was first seen; it is read and changed only while the
    /// semaphore is held.
    /// </summary>
    private readonly Dictionary<string, DateTime> _alertasRecentes = [];
    private readonly SemaphoreSlim _controle = new(1, 1);
    private readonly string _pastaFila;

    /// <summary>
    /// Inicializa a comunicação remota de erros.
    /// </summary>
    /// <param name="contextoAcesso">Contexto autenticado do usuário.</param>
    /// <param name="versao">Versão atual do aplicativo.</param>
    public AlertaSuporteService(ContextoAcesso contextoAcesso, string versao)
    {
        _contextoAcesso = contextoAcesso;
        _versao = versao;
        _pastaFila = Path.Combine(CaminhosApp.PastaLogs, "AlertasPendentes");
    }

    /// <summary>
    /// Envia ou enfileira um erro inesperado.
    /// </summary>
    /// <param name="operacao">Operação associada à exceção.</param>
    /// <param name="erro">Exceção capturada pelo aplicativo.</param>
    /// <param name="cancellationToken">Token de cancelamento da operação.</param>
    /// <returns>Protocolo que rastreia o alerta no OFF e no Telegram.</returns>
    public async Task<string> RegistrarAsync(
        string operacao,
        Exception erro,
        CancellationToken cancellationToken = default)
    {
        // The prefix "FC-", the 8-digit date, a dash, the 6-digit time and a dash make 19
        // characters, so the cut to 31 keeps the first 12 hex digits of the GUID.
        var protocolo = $"FC-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"[..31]
            .ToUpperInvariant();
        var alerta = new AlertaSuporte(
            Environment.MachineName,
            _contextoAcesso.Autenticado.Usuario,
            $"{_contextoAcesso.EmOperacao.CodRepr} - {_contextoAcesso.EmOperacao.Nome}",
            _versao,
            operacao,
            Sanitizar(erro.Message),
            DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"),
            protocolo
        );

        // Cancellation while waiting throws before the try, so Release runs only after a
        // successful wait.
        await _controle.WaitAsync(cancellationToken);
        try
        {
            // A duplicate still gets a fresh protocol, even though that alert is neither sent nor
            // queued.
            if (EhDuplicado(alerta))
                return protocolo;

            // Older pending alerts go out before the new one, which keeps them roughly in order.
            await EnviarPendentesAsync(cancellationToken);

            if (!await TentarEnviarAsync(alerta, cancellationToken))
                await EnfileirarAsync(alerta, cancellationToken);

            return protocolo;
        }
        finally
        {
            _controle.Release();
        }
    }

    private bool EhDuplicado(AlertaSuporte alerta)
    {
        var agora = DateTime.Now;
        var chave = $"{alerta.Operacao}|{alerta.Erro}";
        // Entries older than ten minutes are removed. The keys are copied first so the dictionary
        // is not changed while it is being enumerated.
        foreach (var item in _alertasRecentes
            .Where(item => agora - item.Value > TimeSpan.FromMinutes(10))
            .Select(item => item.Key)
            .ToArray())
        {
            _alertasRecentes.Remove(item);
        }

        if (_alertasRecentes.ContainsKey(chave))
            return true;

        // The time is stored only on first sight, so the window runs from the first occurrence,
        // not the latest repeat.
        _alertasRecentes[chave] = agora;
        return false;
    }

    private async Task EnviarPendentesAsync(CancellationToken cancellationToken)
    {
        if (!Directory.Exists(_pastaFila))
            return;

        // Files are sent in path order, at most 20 per call. The first failure or exception stops
        // the loop, and every unsent file stays for a later call.
        foreach (var arquivo in Directory.EnumerateFiles(_pastaFila, "*.json")
                     .OrderBy(nome => nome)
                     .Take(20))
        {
            try
            {
                var texto = await File.ReadAllTextAsync(arquivo, cancellationToken);
                var alerta = JsonSerializer.Deserialize<AlertaSuporte>(texto);
                if (alerta is null || !await TentarEnviarAsync(alerta, cancellationToken))
                    return;

                File.Delete(arquivo);
            }
            catch
            {
                return;
            }
        }
    }

    private static async Task<bool> TentarEnviarAsync(
        AlertaSuporte alerta,
        CancellationToken cancellationToken)
    {
        // Timeouts, network errors and cancellation all yield false, so the caller queues the
        // alert instead of throwing.
        try
        {
            using var requisicao = new HttpRequestMessage(HttpMethod.Post, Endpoint)
            {
                Content = JsonContent.Create(alerta)
            };
            using var resposta = await ClienteHttp.SendAsync(requisicao, cancellationToken);
            return resposta.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    private async Task EnfileirarAsync(AlertaSuporte alerta, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_pastaFila);
        // The protocol contains GUID digits, so each alert gets its own file name.
        var caminho = Path.Combine(_pastaFila, alerta.Protocolo + ".json");
        await File.WriteAllTextAsync(caminho, JsonSerializer.Serialize(alerta), cancellationToken);
    }

    private static HttpClient CriarCliente() => new() { Timeout = TimeSpan.FromSeconds(8) };

    private static string Sanitizar(string mensagem)
    {
        var texto = mensagem.Trim();
        // For example, a 1500-character message keeps its first 1200 characters.
        return texto.Length <= 1200 ? texto : texto[..1200];
    }
}
