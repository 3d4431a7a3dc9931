/*
 * Builds and sends HTML e-mail over SMTP with MailKit, asking EmailConfigService for the settings
 * on every call. Callers first run PrepararDestinatarios to settle the To, Cc and Reply-To
 * addresses, with the test-mode swap done there, and then pass the resulting
 * EmailDestinatariosEnvio to EnviarAsync. EnviarAsync reads the configuration again for the sender
 * and the server. It assembles the MIME message with attachments or inline resources, then
 * connects, authenticates, sends and disconnects on one SMTP connection per call.
 */
using System.IO;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using OFF.Configuration;

namespace OFF.Services;

public sealed class EmailService
{
    /// <summary>
    /// Fixed addresses that replace every real recipient while test mode is on.
    /// </summary>
    private const string EmailClienteTeste = "cliente.teste@empresa.example";
    private const string EmailRepresentanteTeste = "representante.teste@empresa.example";
    /// <summary>
    /// Created here rather than injected; each public method calls Ler() on it again, so the two
    /// calls of one send read the settings separately.
    /// </summary>
    private readonly OFF.Configuration.EmailConfigService _configService = new();

    /// <summary>Aplica o redirecionamento de teste uma única vez para todo o envio.</summary>
    public EmailDestinatariosEnvio PrepararDestinatarios(
        string destinatario,
        string emailRepresentante,
        IReadOnlyList<string> copias)
    {
        // Test mode is decided only here; EnviarAsync never looks at it, so the swap must happen
        // before the recipients are handed over.
        var modoTeste = _configService.Ler().ModoTeste;

        if (modoTeste)
        {
            destinatario = EmailClienteTeste;
            emailRepresentante = EmailRepresentanteTeste;
            // Test mode drops all original copies and keeps only the test representative, so no
            // real address reaches To, Cc or Reply-To.
            copias = [EmailRepresentanteTeste];
        }

        // Copies equal to the main recipient are removed and duplicates collapsed, both ignoring
        // case, with the first spelling kept: To a@x with copies A@x, b@x, B@X leaves Cc as b@x.
        var copiasFinais = copias
            .Where(email => !string.Equals(email, destinatario, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return new EmailDestinatariosEnvio(
            destinatario,
            copiasFinais,
            emailRepresentante,
            modoTeste);
    }

    public async Task EnviarAsync(
        EmailDestinatariosEnvio destinatarios,
        string assunto,
        string corpoHtml,
        IReadOnlyCollection<EmailAnexo>? anexos = null,
        CancellationToken cancellationToken = default)
    {
        var config = _configService.Ler();

        var mensagem = new MimeMessage();
        mensagem.From.Add(new MailboxAddress(
            config.EmitenteNome,
            config.EmitenteEmail));

        // MailboxAddress.Parse throws on a malformed address, so a bad To or Cc aborts before any
        // connection is opened.
        mensagem.To.Add(MailboxAddress.Parse(destinatarios.Para));

        foreach (var email in destinatarios.Cc)
        {
            mensagem.Cc.Add(MailboxAddress.Parse(email));
        }

        // Reply-To is optional; a blank representative address leaves the header out.
        if (!string.IsNullOrWhiteSpace(destinatarios.ReplyTo))
        {
            mensagem.ReplyTo.Add(MailboxAddress.Parse(destinatarios.ReplyTo));
        }

        mensagem.Subject = assunto;

        var corpo = new BodyBuilder
        {
            HtmlBody = corpoHtml
        };
        foreach (var anexo in anexos ?? [])
        {
            // Each attachment needs a name, a content type and at least one byte; the first
            // incomplete one stops the whole send.
            if (string.IsNullOrWhiteSpace(anexo.NomeArquivo)
                || string.IsNullOrWhiteSpace(anexo.TipoConteudo)
                || anexo.Conteudo.Length == 0)
            {
                throw new InvalidDataException("O anexo do e-mail está incompleto.");
            }

            var tipo = ContentType.Parse(anexo.TipoConteudo);
            // Without a Content-ID the item is an ordinary attachment; with one it becomes a
            // linked resource marked inline, which the HTML body can reference by cid.
            if (string.IsNullOrWhiteSpace(anexo.ContentId))
                corpo.Attachments.Add(anexo.NomeArquivo, anexo.Conteudo, tipo);
            else
            {
                var recurso = corpo.LinkedResources.Add(
                    anexo.NomeArquivo, anexo.Conteudo, tipo);
                recurso.ContentId = anexo.ContentId;
                recurso.ContentDisposition = new ContentDisposition("inline");
            }
        }
        mensagem.Body = corpo.ToMessageBody();

        using var smtp = new SmtpClient();

        // With SmtpSsl true, MailKit chooses between SSL on connect and STARTTLS from the port;
        // with false the connection is plain.
        var seguranca = config.SmtpSsl
            ? SecureSocketOptions.Auto
            : SecureSocketOptions.None;

        // The server name and user are trimmed against stray spaces in the settings; the password
        // is passed exactly as stored.
        await smtp.ConnectAsync(
            config.SmtpServidor.Trim(),
            config.SmtpPorta,
            seguranca,
            cancellationToken);

        await smtp.AuthenticateAsync(
            config.SmtpUsuario.Trim(),
            config.SmtpSenha,
            cancellationToken);

        await smtp.SendAsync(
            mensagem,
            cancellationToken);

        // quit: true sends QUIT before closing; the using disposes the client even when an earlier
        // step throws.
        await smtp.DisconnectAsync(
            quit: true,
            cancellationToken: cancellationToken);
    }
}
