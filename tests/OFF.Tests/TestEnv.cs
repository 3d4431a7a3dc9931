using System.Runtime.CompilerServices;

namespace OFF.Tests;

/// <summary>
/// Every test run gets its own program folder (OFF_DIR) and web database folder
/// (OFF_SQLSERVER_DIR), so nothing touches the user's data.
/// </summary>
internal static class TestEnv
{
    public static readonly string Raiz = Path.Combine(Path.GetTempPath(), "off-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Iniciar()
    {
        Environment.SetEnvironmentVariable("OFF_DIR", Path.Combine(Raiz, "app"));
        Environment.SetEnvironmentVariable("OFF_SQLSERVER_DIR", Path.Combine(Raiz, "sqlserver"));
        // As Program.Main does: PDFs are written with the system's fonts.
        PdfSharp.Fonts.GlobalFontSettings.FontResolver = new Services.FonteSistemaResolver();
    }

    /// <summary>A fresh local database file at the current schema version.</summary>
    public static Data.SqliteConnectionFactory NovoBancoLocal()
    {
        var caminho = Path.Combine(Raiz, "local-" + Guid.NewGuid().ToString("N") + ".db");
        var fabrica = new Data.SqliteConnectionFactory(caminho);
        new Data.DatabaseInitializer(fabrica, new Configuration.InstalacaoConfigService()).Inicializar();
        return fabrica;
    }

    /// <summary>Connection settings of a fresh web database file in the stand-in's folder.</summary>
    public static Configuration.ConexaoConfig NovoBancoWeb() => new()
    {
        Servidor = "localhost", Banco = "web" + Guid.NewGuid().ToString("N"), Usuario = "off", Senha = "off"
    };
}
