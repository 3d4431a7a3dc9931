/*
 * Tests for auxiliary (PA) orders: local saving and numbering, finalizing, transmission to the web
 * base with PDF and email, search filtering and linking to a normal order. MontarAsync seeds a
 * fresh local base and a fresh web base with the same client and a local user, then wires the
 * transmission service over them. Novo builds an order for that client with two item quantities.
 * WebAsync runs a scalar query against the web base, so tests can count the rows that transmission
 * wrote.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.SqlClient;
using OFF.Configuration;
using OFF.Data;
using OFF.Models;
using OFF.Repositories;
using OFF.Services;

namespace OFF.Tests;

/// <summary>PEDIDO AUXILIAR: save, finalize and transmit through the PA services; search; link to a normal order.</summary>
public class PedidoPaTests
{
    static readonly SessaoUsuario Ana = new("ANA", "Ana", 3, "007");

    /// <summary>
    /// rep defaults to the session's representative code. Passing another code lets a test reach
    /// the permission check.
    /// </summary>
    static PedidoPa Novo(long clienteId = 1, string rep = "007")
    {
        var p = new PedidoPa { Usuario = "ANA", Representante = rep, ClienteId = clienteId, Cidade = "SAO PAULO",
            Cliente = new Cliente { IdLocal = clienteId, CodCliWeb = "000001", RazaoSocial = "LOJA TESTE", TipoPessoa = "F", CPF = "529.982.247-25", Email = "loja@cliente.example" } };
        // Two entries, so a transmitted order writes two item rows on the web.
        CatalogoPaVisual.DefinirQuantidades(p, new Dictionary<string, decimal> { ["MO03"] = 2, ["AC01 AU"] = 1.5m });
        return p;
    }

    /// <summary>A local user and a synced local client, the same client on the web, and the transmission service.</summary>
    static async Task<(PedidoPaLocalRepository Local, SqlConnectionFactory Web, PedidoPaTransmissaoService Servico, ClienteLocalRepository Clientes, long ClienteId)> MontarAsync(string email = "loja@cliente.example")
    {
        var local = TestEnv.NovoBancoLocal();
        var web = new SqlConnectionFactory(TestEnv.NovoBancoWeb());
        // The web client stores the CPF as digits while the local record below keeps it formatted.
        // Both records refer to client code 000001.
        await WebAsync(web, "INSERT INTO dbo.Web_Cliente (CodCli_Web, Razao_Social, Tipo_Pessoa, CPF, Repres) VALUES ('000001', 'LOJA TESTE', 'F', '52998224725', '007');");
        var usuarios = new UsuarioLocalRepository(local);
        await usuarios.SubstituirTodosAsync([new UsuarioAcesso { Usuario = "ANA", Nome = "Ana", Senha = "x", Email = "ana@rep.example", Perfil = 3, Ativo = true, CodRepr = "007" }]);
        var clientes = new ClienteLocalRepository(local);
        await clientes.SubstituirTodosAsync([new Cliente { CodCliWeb = "000001", RazaoSocial = "LOJA TESTE", TipoPessoa = "F", CPF = "529.982.247-25", Email = email, Repres = "007" }], DateTime.Now);
        // The client's local id is only known after the insert, so it is read back through the
        // list used for orders.
        var id = (await clientes.ListarParaPedidoAsync(Ana)).Single().IdLocal;
        var repo = new PedidoPaLocalRepository(local);
        return (repo, web, new PedidoPaTransmissaoService(repo, new PedidoPaWebRepository(web), clientes, usuarios), clientes, id);
    }

    static async Task<object?> WebAsync(SqlConnectionFactory web, string sql)
    {
        await using var conexao = web.CriarConexao();
        await conexao.OpenAsync();
        await using var comando = conexao.CreateCommand();
        comando.CommandText = sql;
        return await comando.ExecuteScalarAsync();
    }

    [Fact]
    public async Task Salva_finaliza_e_transmite_com_pdf_e_email()
    {
        var (local, web, servico, _, id) = await MontarAsync();
        var p = Novo(id);
        await local.SalvarAsync(p, Ana);
        // A standalone number is the yyMM of creation, the representative 007, PA, then a
        // six-digit sequence, which is 000001 for the first order.
        Assert.Equal($"{p.CriadoEm:yyMM}007PA000001", p.NumeroLocal);
        // A linked order made next, from a normal order numbered by the program, never takes a standalone number.
        var normal = new Pedido { IdLocal = 1, PedidoUid = Guid.NewGuid(), CodigoRepresentante = "007",
            NumeroLocalArmazenado = new InstalacaoConfigService().GerarIdentidade("007", p.CriadoEm).NumeroLocal };
        var vinculado = new PedidoPa();
        PedidoPaVinculoService.CopiarNegociacao(normal, new Cliente { IdLocal = id }, vinculado);
        // Dropping the six-digit sequence leaves the prefix, which must differ between a
        // standalone number and a linked one.
        Assert.NotEqual(p.NumeroLocal[..^6], vinculado.NumeroLocal[..^6]);
        // Status D marks the order finalized, which transmission requires.
        p.Status = "D";
        await local.SalvarAsync(p, Ana);
        var pasta = Path.Combine(TestEnv.Raiz, "smtp-pa-" + Guid.NewGuid().ToString("N"));
        // Mail sent during transmission lands as .eml files in pasta. The process is killed in
        // finally, so it stops even when transmission throws.
        using var smtp = TestEnv.IniciarSmtp(pasta);
        try { await servico.TransmitirAsync(p, Ana); }
        finally { smtp.Kill(); }

        var salvo = (await local.ListarAsync(Ana)).Single();
        // After transmission the order has status T, the first web number 1, and email Enviado.
        Assert.Equal(("T", 1L, "Enviado"), (salvo.Status, salvo.NumeroWeb!.Value, salvo.EmailStatus));
        Assert.Equal(StatusPedido.Transferido, PedidoPaLocalRepository.MontarResumo(salvo).Status);
        Assert.Equal(2L, await WebAsync(web, "SELECT COUNT(*) FROM dbo.OFF_ItemPed_PA WHERE Numero = 1;"));
        // The stored PDF is checked only by its header bytes.
        Assert.Equal("%PDF-", System.Text.Encoding.ASCII.GetString((await local.LerPdfAsync(salvo, Ana))!, 0, 5));
        var eml = File.ReadAllText(Directory.GetFiles(pasta, "*.eml").Single());
        // The message carries the order number both in its text and as the attachment name.
        Assert.Contains("Produtos auxiliares " + p.NumeroLocal, eml);
        Assert.Contains(p.NumeroLocal + ".pdf", eml);
    }

    [Fact]
    public async Task Email_recusado_nao_desfaz_a_transmissao_e_web_repete_o_numero()
    {
        // The client email is empty both in the synced record and on the order, so the mail step
        // fails after the web insert.
        var (local, web, servico, _, id) = await MontarAsync("");
        var p = Novo(id);
        p.Cliente.Email = "";
        p.Status = "D";
        await local.SalvarAsync(p, Ana);
        var erro = await Assert.ThrowsAsync<InvalidDataException>(() => servico.TransmitirAsync(p, Ana));
        // The error still reports that the order was transmitted, and the local record shows T
        // with web number 1 and email Pendente.
        Assert.StartsWith("Pedido transmitido e PDF disponível.", erro.Message);
        var salvo = (await local.ListarAsync(Ana)).Single();
        Assert.Equal(("T", 1L, "Pendente"), (salvo.Status, salvo.NumeroWeb!.Value, salvo.EmailStatus));
        // Sending the same content again gets the stored number back, without a second row.
        Assert.Equal(1L, (await new PedidoPaWebRepository(web).TransmitirAsync(salvo, Ana)).Numero);
        Assert.Equal(1L, await WebAsync(web, "SELECT COUNT(*) FROM dbo.OFF_Pedido_PA;"));
    }

    [Fact]
    public async Task Regras_de_gravacao_e_transmissao()
    {
        var (local, _, servico, _, id) = await MontarAsync();
        var vazio = Novo(id);
        vazio.Itens.Clear();
        // An empty item list is refused with the 1-to-300 range message.
        Assert.Equal("Inclua de 1 a 300 itens.", (await Assert.ThrowsAsync<InvalidDataException>(() => local.SalvarAsync(vazio, Ana))).Message);
        // Representative 008 differs from the session's 007, so saving is refused.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => local.SalvarAsync(Novo(id, "008"), Ana));
        var p = Novo(id);
        await local.SalvarAsync(p, Ana);
        // Saved without status D, the order is still a draft, so transmission is refused.
        Assert.Equal("Finalize o pedido antes de transmitir.", (await Assert.ThrowsAsync<InvalidOperationException>(() => servico.TransmitirAsync(p, Ana))).Message);
        // A stale copy (older revision) and a finalized order can no longer be saved as drafts.
        var antiga = Novo(id); antiga.Id = p.Id;
        // Same Id as the saved order but built fresh, so it carries an older revision than the
        // stored one.
        await Assert.ThrowsAsync<InvalidOperationException>(() => local.SalvarAsync(antiga, Ana));
        p.Status = "D";
        await local.SalvarAsync(p, Ana);
        p.Status = "N";
        // Moving a finalized order back to N is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => local.SalvarAsync(p, Ana));
    }

    [Fact]
    public async Task Cliente_com_alteracoes_pendentes_impede_transmissao()
    {
        var (local, _, servico, clientes, id) = await MontarAsync();
        // Editing the client locally leaves changes not yet sent to the web. These block
        // transmission, and the message points the user to TRANSMITIR on the home screen.
        await clientes.AtualizarLocalAsync(id, new ClienteEdicao("LOJA NOVA", null, "JOAO", null, null, "RUA A", "1", null, "CENTRO", "01001000",
            "SAO PAULO", "SP", null, null, null, "loja@cliente.example", null, null, null, "007", null, null, null, null, null), Ana, DateTime.Now);
        var p = Novo(id);
        p.Status = "D";
        await local.SalvarAsync(p, Ana);
        var erro = await Assert.ThrowsAsync<InvalidOperationException>(() => servico.TransmitirAsync(p, Ana));
        Assert.StartsWith("Use TRANSMITIR na tela inicial", erro.Message);
    }

    /// <summary>
    /// Empty text keeps every order. The name match ignores case and surrounding spaces, and the
    /// number match ignores case. Order b is found only by its linked normal order number.
    /// </summary>
    [Theory]
    [InlineData("", 2)]
    [InlineData("  loja teste ", 1)]
    [InlineData("2503007pa", 1)]
    [InlineData("000000000123", 1)]
    [InlineData("inexistente", 0)]
    public void Busca_por_numero_cliente_e_pedido_vinculado(string texto, int esperados)
    {
        // Order b has no local number of its own, only the linked normal order's number.
        var a = Novo(); a.NumeroLocal = "2503007PA000001";
        var b = new PedidoPa { PedidoNormalNumeroLocal = "000000000123", Cliente = new Cliente { RazaoSocial = "OUTRA" } };
        Assert.Equal(esperados, BuscaPedidoPaService.Filtrar([a, b], texto).Count());
    }

    [Fact]
    public void Vinculo_copia_a_negociacao_e_recusa_outro_pedido()
    {
        var normal = new Pedido { IdLocal = 1, PedidoUid = Guid.NewGuid(), NumeroLocalArmazenado = "250300700000042", CodigoRepresentante = "007", Comprador = "JOAO",
            CondPagCodigo = "30", NumPedWeb = "000000000009" };
        var pa = new PedidoPa();
        PedidoPaVinculoService.CopiarNegociacao(normal, new Cliente { IdLocal = 5 }, pa);
        // The linked number keeps 2503 and 007 from the normal number, inserts PA and ends with
        // its last six digits, 000042. The web number stays null while the normal order has not
        // been transmitted.
        Assert.Equal(("2503007PA000042", 5L, "007", "30", null), (pa.NumeroLocal, pa.ClienteId, pa.Representante, pa.CondPagCodigo, pa.PedidoNormalNumeroWeb));
        normal.DataTransmissaoLocal = DateTime.Now;
        // Once the normal order has a transmission date, its web number is copied too.
        PedidoPaVinculoService.CopiarNegociacao(normal, new Cliente(), pa);
        Assert.Equal("000000000009", pa.PedidoNormalNumeroWeb);
        // A different normal order, with a new PedidoUid, cannot relink a PA order that is already
        // linked.
        Assert.Throws<InvalidOperationException>(() => PedidoPaVinculoService.CopiarNegociacao(new Pedido { PedidoUid = Guid.NewGuid() }, new Cliente(), pa));
        // A normal order with default values is refused, even for a fresh PA order.
        Assert.Throws<InvalidOperationException>(() => PedidoPaVinculoService.CopiarNegociacao(new Pedido(), new Cliente(), new PedidoPa()));
        pa.Status = "D";
        // A finalized PA order cannot take new negotiation data.
        Assert.Throws<InvalidOperationException>(() => PedidoPaVinculoService.CopiarNegociacao(normal, new Cliente(), pa));
        // A normal number of this shape is refused.
        Assert.Throws<InvalidOperationException>(() => PedidoPaVinculoService.CopiarNegociacao(
            new Pedido { IdLocal = 1, PedidoUid = Guid.NewGuid(), NumeroLocalArmazenado = "250300701000000" }, new Cliente(), new PedidoPa()));
    }
}
