using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using OFF.Configuration;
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

    /// <summary>Starts the SMTP stand-in on a free port and points the e-mail settings at it.</summary>
    public static Process IniciarSmtp(string pasta, bool ligado = true)
    {
        var ouvinte = new TcpListener(IPAddress.Loopback, 0);
        ouvinte.Start();
        var porta = ((IPEndPoint)ouvinte.LocalEndpoint).Port;
        ouvinte.Stop();
        new EmailConfigService().Salvar(new EmailConfig { SmtpServidor = "127.0.0.1", SmtpPorta = porta, SmtpSsl = false, SmtpUsuario = "u", SmtpSenha = "s", EmitenteNome = "Garriren", EmitenteEmail = "pedidos@garriren.example" });
        if (!ligado) return null!;
        var raiz = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(raiz, "stubs", "smtp", "server.py"))) raiz = Path.GetDirectoryName(raiz)!;
        var inicio = new ProcessStartInfo("python3", $"\"{Path.Combine(raiz, "stubs", "smtp", "server.py")}\" {porta}") { UseShellExecute = false };
        inicio.EnvironmentVariables["OFF_SMTP_DIR"] = pasta;
        var processo = Process.Start(inicio)!;
        for (var i = 0; i < 100; i++)
        {
            try { using var teste = new TcpClient("127.0.0.1", porta); return processo; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        return processo;
    }
}
