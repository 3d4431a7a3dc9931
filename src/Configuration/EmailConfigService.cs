/*
 * SMTP settings kept as indented JSON in email.json. Unlike the connection settings, they are
 * saved without validation, and reading never fails on a missing file.
 */
using System.Text.Json;

namespace OFF.Configuration;

/// <summary>SMTP settings used by <see cref="Services.EmailService"/>.</summary>
public sealed class EmailConfig
{
    public string SmtpServidor { get; set; } = "";
    /// <summary>
    /// These initialisers are the defaults used when there is no file or the file holds null: port
    /// 587 and SSL on.
    /// </summary>
    public int SmtpPorta { get; set; } = 587;
    public bool SmtpSsl { get; set; } = true;
    public string SmtpUsuario { get; set; } = "";
    public string SmtpSenha { get; set; } = "";
    public string EmitenteNome { get; set; } = "";
    public string EmitenteEmail { get; set; } = "";
    public bool ModoTeste { get; set; }
}

/// <summary>Reads and saves <see cref="EmailConfig"/> in the config folder; a missing file gives the defaults.</summary>
public sealed class EmailConfigService
{
    static string Arquivo => Path.Combine(CaminhosApp.PastaConfig, "email.json");

    /// <summary>
    /// A file with malformed JSON still throws; only absence or a null result falls back to
    /// defaults.
    /// </summary>
    public EmailConfig Ler() => File.Exists(Arquivo)
        ? JsonSerializer.Deserialize<EmailConfig>(File.ReadAllText(Arquivo)) ?? new EmailConfig()
        : new EmailConfig();

    public void Salvar(EmailConfig config)
    {
        CaminhosApp.CriarPastas();
        File.WriteAllText(Arquivo, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
    }
}
