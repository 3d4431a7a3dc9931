using System.Text.Json;

namespace OFF.Configuration;

/// <summary>Identity given to each local order: unique id, installation, machine and local sequence.</summary>
public sealed record PedidoIdentidade(Guid PedidoUid, Guid InstalacaoUid, string HostComputador, int SequenciaLocal, string NumeroLocal);

/// <summary>
/// Keeps this installation's id and the local order sequence in the config folder. The id is
/// created on first use and stays for the life of the installation (backups are tied to it).
/// </summary>
public sealed class InstalacaoConfigService
{
    sealed class Dados { public Guid InstalacaoUid { get; set; } public int Sequencia { get; set; } }
    static readonly object Trava = new();
    static string Arquivo => Path.Combine(CaminhosApp.PastaConfig, "instalacao.json");

    public Guid ObterInstalacaoUid()
    {
        lock (Trava) return Carregar().InstalacaoUid;
    }

    /// <summary>
    /// Local number: day (yyMMdd), representative code (3 digits) and the sequence (8 digits), the
    /// shape whose last 8 digits a linked auxiliary order replaces by "PA" and 6 digits; the day keeps
    /// that prefix apart from a standalone auxiliary number's {yyMM}{rep}.
    /// </summary>
    public PedidoIdentidade GerarIdentidade(string? codRepr, DateTime data)
    {
        lock (Trava)
        {
            var dados = Carregar();
            dados.Sequencia++;
            Gravar(dados);
            var repr = new string((codRepr ?? "").Where(char.IsDigit).ToArray()).PadLeft(3, '0');
            return new PedidoIdentidade(Guid.NewGuid(), dados.InstalacaoUid, Environment.MachineName, dados.Sequencia,
                $"{data:yyMMdd}{repr.Substring(repr.Length - 3)}{dados.Sequencia:D8}");
        }
    }

    static Dados Carregar()
    {
        var dados = File.Exists(Arquivo) ? JsonSerializer.Deserialize<Dados>(File.ReadAllText(Arquivo)) : null;
        if (dados is null || dados.InstalacaoUid == Guid.Empty)
        {
            dados = new Dados { InstalacaoUid = Guid.NewGuid(), Sequencia = dados?.Sequencia ?? 0 };
            Gravar(dados);
        }
        return dados;
    }

    static void Gravar(Dados dados)
    {
        CaminhosApp.CriarPastas();
        File.WriteAllText(Arquivo, JsonSerializer.Serialize(dados));
    }
}
