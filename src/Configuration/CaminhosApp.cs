namespace OFF.Configuration;

/// <summary>
/// Folders and files of the program. Everything lives under one root in the user's local
/// application data; the environment variable OFF_DIR points the root elsewhere.
/// </summary>
public static class CaminhosApp
{
    public static string Raiz => Environment.GetEnvironmentVariable("OFF_DIR") is { Length: > 0 } raiz
        ? raiz
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OFF");
    public static string PastaDados => Path.Combine(Raiz, "Dados");
    public static string PastaConfig => Path.Combine(Raiz, "Config");
    public static string PastaLogs => Path.Combine(Raiz, "Logs");
    public static string PastaBackups => Path.Combine(Raiz, "Backups");
    public static string BancoLocal => Path.Combine(PastaDados, "off.db");
    public static string ArquivoConexao => Path.Combine(PastaConfig, "conexao.json");

    public static void CriarPastas()
    {
        foreach (var pasta in new[] { PastaDados, PastaConfig, PastaLogs, PastaBackups })
            Directory.CreateDirectory(pasta);
    }
}
