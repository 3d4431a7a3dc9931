/*
 * Holds the web database settings as a JSON-serialised class. Validar checks the required fields,
 * and the service writes the file only after Validar passes. Ler fails with an exception when the
 * file is absent, rather than returning defaults.
 */
using System.Text.Json;

namespace OFF.Configuration;

/// <summary>Connection settings of the web database and the administrative key of the order PDFs.</summary>
public sealed class ConexaoConfig
{
    public string Servidor { get; set; } = "";
    public string Banco { get; set; } = "";
    public string Usuario { get; set; } = "";
    public string Senha { get; set; } = "";
    /// <summary>
    /// Not checked by Validar, so it may be saved empty.
    /// </summary>
    public string ChaveAdministrativaPdfs { get; set; } = "";
    public bool ConfiarCertificadoServidor { get; set; }

    public void Validar()
    {
        if (string.IsNullOrWhiteSpace(Servidor)) throw new InvalidOperationException("Informe o servidor.");
        if (string.IsNullOrWhiteSpace(Banco)) throw new InvalidOperationException("Informe o banco de dados.");
        if (string.IsNullOrWhiteSpace(Usuario)) throw new InvalidOperationException("Informe o usuário.");
        // The password is checked with IsNullOrEmpty, so a password of spaces is accepted, while
        // the other three fields reject whitespace.
        if (string.IsNullOrEmpty(Senha)) throw new InvalidOperationException("Informe a senha.");
    }
}

/// <summary>Reads and saves <see cref="ConexaoConfig"/> in <see cref="CaminhosApp.ArquivoConexao"/>.</summary>
public sealed class ConexaoConfigService
{
    public bool Existe() => File.Exists(CaminhosApp.ArquivoConexao);

    public ConexaoConfig Ler()
    {
        if (!Existe()) throw new InvalidOperationException("A conexão com o banco web não foi configurada.");
        // Deserialize gives null for a file holding the JSON literal null. Malformed JSON throws a
        // JsonException instead.
        return JsonSerializer.Deserialize<ConexaoConfig>(File.ReadAllText(CaminhosApp.ArquivoConexao))
            ?? throw new InvalidDataException("O arquivo de conexão está vazio.");
    }

    public void Salvar(ConexaoConfig config)
    {
        // Validates first, so an invalid config throws and the existing file is left untouched.
        config.Validar();
        CaminhosApp.CriarPastas();
        File.WriteAllText(CaminhosApp.ArquivoConexao, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
    }
}
