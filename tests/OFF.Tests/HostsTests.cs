/*
 * Runs the services that reach the remote host: backup upload and download, order PDF attachments,
 * support alerts and the accessory catalog. Each test plants or produces data with random numbers
 * or GUIDs in its names, so runs against the same host folder don't meet earlier files. Results
 * are checked both through the services and by reading the host's folder directly.
 */
using System.Text;
using System.Text.Json;
using OFF.Configuration;
using OFF.Models;
using OFF.Services;

namespace OFF.Tests;

/// <summary>
/// The services that call the HTTPS hosts, against the stand-in stubs/web that .ci/run starts on
/// 127.0.0.1:443 with the keys and data folder in the OFF_WEB_* variables.
/// </summary>
public class HostsTests
{
    static readonly SessaoUsuario Admin = new("ADMIN", "Admin", 5, "016");

    /// <summary>
    /// A missing or empty variable throws with a message on how to start the host, so the failure
    /// points at setup.
    /// </summary>
    static string Env(string nome) => Environment.GetEnvironmentVariable(nome) is { Length: > 0 } valor
        ? valor : throw new InvalidOperationException($"{nome} não definida: inicie stubs/web como em .ci/run.");

    [Fact]
    public async Task Backup_sobe_para_a_nuvem_e_volta_valido_so_com_a_chave()
    {
        var (local, _, pasta) = SistemaTests.NovoBackup();
        // The GUID lets the test find its own package among earlier uploads.
        var pacote = await local.CriarAsync(Path.Combine(pasta, $"OFF-{Guid.NewGuid():N}.offbackup"));
        var nuvem = new BackupNuvemService(new ContextoAcesso(Admin), new InstalacaoConfigService());

        await nuvem.EnviarAsync(pacote, true);
        Assert.Null(nuvem.ObterStatus().Erro);
        // The admin backup key is needed both to list and to download.
        var remoto = (await nuvem.ListarAsync(Env("OFF_WEB_CHAVE_BACKUP_ADMIN"))).Single(b => b.Arquivo == Path.GetFileName(pacote.Arquivo));
        var baixado = Path.Combine(pasta, "baixado.offbackup");
        await nuvem.BaixarAsync(remoto, Env("OFF_WEB_CHAVE_BACKUP_ADMIN"), baixado);
        // The downloaded package passes validation with the same manifest hash as the one sent.
        Assert.Equal(pacote.Manifesto.Sha256, (await local.ValidarPacoteAsync(baixado)).Manifesto.Sha256);

        // The host's refusal surfaces as HttpRequestException carrying the host's message.
        var erro = await Assert.ThrowsAsync<HttpRequestException>(() => nuvem.ListarAsync("chave-errada"));
        Assert.Equal("Chave administrativa inválida.", erro.Message);
    }

    [Fact]
    public async Task Pdf_do_pedido_fica_pendente_com_chave_recusada_depois_sobe_lista_e_baixa()
    {
        // A zero-padded twelve-digit random number, so the pending and sent file names are new
        // each run.
        var numero = $"{new Random().Next(1, int.MaxValue):D12}";
        var pdf = Encoding.ASCII.GetBytes($"%PDF-1.4\n% pedido {numero}\n%%EOF\n");
        var pendente = Path.Combine(CaminhosApp.PastaDados, "AnexosPendentes", numero + ".pdf");
        var chave = "chave-errada";
        // The lambda reads the variable chave on each send, so reassigning it below changes the
        // key used next time.
        var servico = new PedidoArquivoNuvemService(() => Task.FromResult(chave));
        await servico.GuardarAsync(numero, pdf, default);

        // The refused key leaves its error in UltimoErro, and the PDF stays pending.
        await servico.EnviarPendentesAsync();
        Assert.Equal("Chave não autorizada.", servico.UltimoErro);
        Assert.True(File.Exists(pendente));
        chave = Env("OFF_WEB_CHAVE_ANEXOS");
        await servico.EnviarPendentesAsync();
        Assert.Null(servico.UltimoErro);
        // Sent only once the stand-in echoed the SHA-256 of the bytes it received.
        Assert.False(File.Exists(pendente));
        // A sent file is kept, renamed with ".enviado".
        Assert.True(File.Exists(pendente + ".enviado"));

        var consulta = await PedidoArquivoNuvemService.ListarRecebidosAsync(Env("OFF_WEB_CHAVE_ADMIN_PDFS"), null);
        Assert.Contains(consulta.Pedidos, p => p.Numero == numero);
        // BaixarAsync receives no key, so the admin PDF key is saved in the connection settings
        // before the download.
        new ConexaoConfigService().Salvar(new ConexaoConfig { Servidor = "localhost", Banco = "web", Usuario = "off", Senha = "off", ChaveAdministrativaPdfs = Env("OFF_WEB_CHAVE_ADMIN_PDFS") });
        var destino = Path.Combine(TestEnv.Raiz, numero + ".pdf");
        await PedidoArquivoNuvemService.BaixarAsync(numero, destino, Admin);
        Assert.Equal(pdf, File.ReadAllBytes(destino));
    }

    [Fact]
    public async Task Alerta_reenvia_a_fila_antes_de_enviar_o_novo()
    {
        var fila = Directory.CreateDirectory(Path.Combine(CaminhosApp.PastaLogs, "AlertasPendentes")).FullName;
        // Named like a queued protocol, with a unique suffix.
        var antigo = "FC-20240101-120000-" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();
        // An alert queued as the service queues it while the host is down.
        File.WriteAllText(Path.Combine(fila, antigo + ".json"), JsonSerializer.Serialize(new { Computador = "PC", Usuario = "ADMIN", Representante = "016 - Admin",
            Versao = "1.0.0", Operacao = "TRANSMITIR", Erro = "fora do ar", DataHora = "01/01/2024 12:00:00", Protocolo = antigo }));

        // The queued alert is sent before this one, and the call returns the new alert's protocol.
        var protocolo = await new AlertaSuporteService(new ContextoAcesso(Admin), "1.0.0").RegistrarAsync("ATUALIZAR", new InvalidOperationException("falha " + Guid.NewGuid()));

        Assert.False(File.Exists(Path.Combine(fila, antigo + ".json")));
        var recebidos = Path.Combine(Env("OFF_WEB_DIR"), "alertas");
        // Both alerts arrive in the host's alerts folder, with the field written as "operacao".
        Assert.Equal("TRANSMITIR", JsonDocument.Parse(File.ReadAllText(Path.Combine(recebidos, antigo + ".json"))).RootElement.GetProperty("operacao").GetString());
        Assert.Equal("ATUALIZAR", JsonDocument.Parse(File.ReadAllText(Path.Combine(recebidos, protocolo + ".json"))).RootElement.GetProperty("operacao").GetString());
    }

    [Fact]
    public async Task Catalogo_de_auxiliares_baixa_o_pdf_que_confere_com_o_hash_anunciado()
    {
        var pdf = Encoding.ASCII.GetBytes($"%PDF-1.4\n% catalogo {Guid.NewGuid()}\n%%EOF\n");
        // Unique content keeps a stale copy from passing the byte comparison.
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(Env("OFF_WEB_DIR"), "auxiliares")).FullName, "ProdutosAuxiliares.pdf"), pdf);

        await CatalogoPaArquivoService.AtualizarAsync();

        Assert.Equal(Path.Combine(CaminhosApp.PastaDados, "CatalogoProdutosAuxiliares.pdf"), CatalogoPaArquivoService.ObterArquivo());
        Assert.Equal(pdf, File.ReadAllBytes(CatalogoPaArquivoService.ObterArquivo()));
    }
}
