/*
 * Tests the whole transmission path with real program classes. MontarAsync gives each test its own
 * local SQLite database and web database, seeds one user, one new client and one finalized order,
 * and wires the client upload (Descarregamento) and order transmission services over those same
 * databases. Most tests upload the client first, because the web order is expected to carry the
 * client's web code, then transmit the order. They check local state, web tables and the order
 * e-mail queue with raw SQL. TestEnv.IniciarSmtp decides whether mail delivery succeeds or finds
 * no listener.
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

/// <summary>TRANSMITIR: clients and orders to the web database and the order e-mail queue.</summary>
public class TransmissaoTests
{
    /// <summary>
    /// Holds both connection factories, the session, the local order id and the services built over
    /// them, so assertions can read back exactly what the services wrote.
    /// </summary>
    sealed record Cenario(SqliteConnectionFactory Local, SqlConnectionFactory Web, SessaoUsuario Sessao, long PedidoId,
        PedidoLocalRepository Pedidos, ClienteLocalRepository Clientes, PedidoEmailEnvioService Email,
        PedidoTransmissaoService Transmissao, DescarregamentoService Descarregamento);

    /// <summary>A new local client and one finalized order of it, made through the program's classes.</summary>
    static async Task<Cenario> MontarAsync(int perfil = 3, string webAtivo = "S")
    {
        var local = TestEnv.NovoBancoLocal();
        var web = new SqlConnectionFactory(TestEnv.NovoBancoWeb());
        // Web_Versao is the web control row that the protection service reads; passing webAtivo
        // "N" lets a test switch the web side off before any service runs.
        await WebAsync(web, $"INSERT INTO dbo.Web_Versao (ativo, ultima_sincronizacao) VALUES ('{webAtivo}', GETDATE());");
        var usuarios = new UsuarioLocalRepository(local);
        // This single user's Perfil drives the scenario (Perfil_7_transmite_sem_email passes 7 and
        // expects no e-mail queued), and its CodRepr matches the representative on the client and
        // the order.
        await usuarios.SubstituirTodosAsync([new UsuarioAcesso { Usuario = "ANA", Nome = "Ana", Senha = "x", Email = "ana@rep.example", Perfil = perfil, Ativo = true, CodRepr = "007" }]);
        var sessao = SessaoUsuario.Criar((await usuarios.ObterAsync("ANA"))!);
        var clientes = new ClienteLocalRepository(local);
        // The client's e-mail becomes a recipient of the order e-mail, and one test later sets it
        // to NULL to make recipient lookup fail.
        var clienteId = await clientes.InserirLocalAsync(new ClienteNovo("F", "529.982.247-25", null, new ClienteEdicao("LOJA TESTE", null, "JOAO", null, null,
            "RUA A", "1", null, "CENTRO", "01001000", "SAO PAULO", "SP", null, null, null, "loja@cliente.example", null, null, null, "007", null, null, null, null, null)), sessao, DateTime.Now);
        // The client is read back, so the order below carries whatever CodCliWeb the local insert
        // assigned.
        var cliente = (await clientes.ObterPorIdAsync(clienteId))!;

        var instalacao = new InstalacaoConfigService();
        var pedidos = new PedidoLocalRepository(local, instalacao);
        var pedido = new Pedido
        {
            ClienteIdLocal = clienteId, CodigoCliente = cliente.CodCliWeb, RazaoSocialCliente = cliente.RazaoSocial, TipoPessoaCliente = "F",
            CidadeCliente = "SAO PAULO", EstadoCliente = "SP", CodigoRepresentante = "007", UsuarioAutenticado = "ANA", UsuarioOperacao = "ANA",
            TipoVendaCodigo = "01", TabelaCodigo = "01", FormaPagamentoCodigo = "1", CondPagCodigo = "1", Comprador = "JOAO"
        };
        // The header is saved first because the item below refers to pedido.IdLocal.
        await pedidos.SalvarCabecalhoAsync(pedido);
        var itens = new PedidoItemLocalRepository(local);
        await itens.AdicionarAsync(new PedidoItem
        {
            PedidoIdLocal = pedido.IdLocal, Item = "123456", Colecao = "C1",
            Variacoes = [new PedidoItemVariacao { Produto = "P1", ReferenciaNormal = "R1", Banho = "AU", CodBanho = "1", CodTer = "T1", Marca = "000001", PrecoBaseNormal = 10m, Quantidade = 2 }]
        }, "ANA");
        var linha = new PedidoLinhaComercialService();
        var calculo = new PedidoCalculoService();
        // The order is finalized with items read back from the repository; after this it counts as
        // pending, and Web_desligada_recusa_clientes_e_pedidos expects ContarPendentesAsync to
        // return 1.
        await new PedidoFinalizacaoService(local, linha, calculo, instalacao).FinalizarAsync(
            pedido, await itens.ListarAsync(pedido.IdLocal), false, null, null, null, new ContextoAcesso(sessao));

        // One protection instance is shared by both services, so both refuse when Web_Versao marks
        // the web as off.
        var protecao = new ProtecaoSincronizacaoWebService(new StatusWebRepository(web));
        // Recipients come from the local client and user repositories, which is why the delivered
        // message lists the client's address and then the user's.
        var email = new PedidoEmailEnvioService(new PedidoEmailRepository(web), new PedidoEmailDestinatariosService(clientes, usuarios), new EmailService(),
            new PedidoArquivoNuvemService(() => Task.FromResult("")), pedidos, clientes, new DadosAuxiliaresLocalRepository(local));
        // The transmission service gets the same e-mail service instance, so ExecutarAsync also
        // queues and sends the order e-mail.
        return new Cenario(local, web, sessao, pedido.IdLocal, pedidos, clientes, email,
            new PedidoTransmissaoService(pedidos, new PedidoTransmissaoLocalRepository(local, pedidos, itens, linha, calculo), new PedidoWebRepository(web, "1.0"), email, protecao),
            new DescarregamentoService(clientes, new ClienteWebRepository(web), new HistoricoSincronizacaoRepository(local), protecao));
    }

    /// <summary>
    /// Runs one statement and returns the first column of the first row, or null. It is used for
    /// seeding the web tables and for reading them back.
    /// </summary>
    static async Task<object?> WebAsync(SqlConnectionFactory web, string sql)
    {
        await using var conexao = web.CriarConexao();
        await conexao.OpenAsync();
        await using var comando = conexao.CreateCommand();
        comando.CommandText = sql;
        return await comando.ExecuteScalarAsync();
    }

    [Fact]
    public async Task Transmite_cliente_novo_e_pedido_com_email_e_pdf()
    {
        var c = await MontarAsync();
        var pasta = Path.Combine(TestEnv.Raiz, "smtp-" + Guid.NewGuid().ToString("N"));
        using var smtp = TestEnv.IniciarSmtp(pasta);
        try
        {
            // The client goes first; the web client table starts empty, so it receives code
            // 000001, which the web order must then carry.
            Assert.Equal(1, (await c.Descarregamento.ExecutarAsync()).ClientesTransmitidos);
            Assert.Equal(1, (await c.Transmissao.ExecutarAsync(c.Sessao)).PedidosTransmitidos);
        }
        finally { smtp.Kill(); }

        Assert.False(await c.Clientes.ExistemPendenciasAsync());
        Assert.Equal("000001", (string)(await WebAsync(c.Web, "SELECT CodCli_Web FROM dbo.Web_Cliente;"))!);
        var pedido = (await c.Pedidos.ObterPorIdAsync(c.PedidoId))!;
        // The first order number in an empty Web_Pedido is 1, padded to twelve digits.
        Assert.Equal((StatusPedido.Transferido, "000000000001"), (pedido.Status, pedido.NumPedWeb));
        Assert.Equal("000001", (string)(await WebAsync(c.Web, "SELECT Codigo_Cliente FROM dbo.Web_Pedido WHERE NumPed_Web = '000000000001';"))!);
        Assert.Equal("ENVIADO", (string)(await WebAsync(c.Web, "SELECT Status FROM dbo.OFF_Email;"))!);
        var eml = File.ReadAllText(Assert.Single(Directory.GetFiles(pasta, "*.eml")));
        // The To header lists the client's address before the user's.
        Assert.Contains("<loja@cliente.example>, <ana@rep.example>", eml);
        Assert.Contains("000000000001.pdf", eml);
        // The generated PDF stays under AnexosPendentes in the data folder after sending.
        Assert.True(File.Exists(Path.Combine(CaminhosApp.PastaDados, "AnexosPendentes", "000000000001.pdf")));
    }

    [Fact]
    public async Task Email_invalido_do_cliente_para_a_transmissao_depois_de_guardar_o_pdf()
    {
        var c = await MontarAsync();
        // The client is uploaded first, so only the order step can fail.
        await c.Descarregamento.ExecutarAsync();
        using (var conexao = c.Local.CriarConexao())
        {
            await conexao.OpenAsync();
            using var comando = conexao.CreateCommand();
            // Clearing every local client e-mail makes recipient validation fail during the e-mail
            // step.
            comando.CommandText = "UPDATE Clientes SET Email = NULL;";
            await comando.ExecuteNonQueryAsync();
        }
        var pdf = Path.Combine(CaminhosApp.PastaDados, "AnexosPendentes", "000000000001.pdf");
        // PastaDados is shared by all tests in the run, so a PDF left by an earlier test is
        // removed to prove that this run writes it.
        if (File.Exists(pdf)) File.Delete(pdf);

        var erro = await Assert.ThrowsAsync<InvalidDataException>(() => c.Transmissao.ExecutarAsync(c.Sessao));
        Assert.EndsWith("não está cadastrado ou é inválido.", erro.Message);
        // The web write already happened, so the order stays Transferido even though the e-mail
        // step threw, and the PDF exists because it is written before recipients are validated.
        Assert.Equal(StatusPedido.Transferido, (await c.Pedidos.ObterPorIdAsync(c.PedidoId))!.Status);
        Assert.True(File.Exists(pdf));
    }

    [Fact]
    public async Task Smtp_fora_deixa_email_na_fila_e_reenvio_envia()
    {
        var c = await MontarAsync();
        await c.Descarregamento.ExecutarAsync();
        var pasta = Path.Combine(TestEnv.Raiz, "smtp-" + Guid.NewGuid().ToString("N"));
        // With ligado false the settings point at a probed free port but nothing is started, so
        // the connection fails.
        TestEnv.IniciarSmtp(pasta, ligado: false);
        // The failed delivery does not fail the order, which still counts as transmitted.
        Assert.Equal(1, (await c.Transmissao.ExecutarAsync(c.Sessao)).PedidosTransmitidos);

        Assert.Equal(StatusPedido.Transferido, (await c.Pedidos.ObterPorIdAsync(c.PedidoId))!.Status);
        Assert.Equal("PENDENTE", (string)(await WebAsync(c.Web, "SELECT Status FROM dbo.OFF_Email;"))!);
        Assert.NotNull(await WebAsync(c.Web, "SELECT UltimoErro FROM dbo.OFF_Email;"));
        var proxima = Convert.ToDateTime(await WebAsync(c.Web, "SELECT ProximaTentativa FROM dbo.OFF_Email;"));
        // The next attempt is scheduled about 15 minutes out; the 14–16 range absorbs the time
        // between the service call and this check.
        Assert.InRange((proxima - DateTime.Now).TotalMinutes, 14, 16);

        // Starting again probes a new free port and rewrites the e-mail settings, so the resend
        // goes to this listener.
        using var smtp = TestEnv.IniciarSmtp(pasta);
        try { Assert.True(await c.Transmissao.ReenviarEmailAsync(c.PedidoId, "000000000001")); }
        finally { smtp.Kill(); }
        // Tentativas is 2: the failed attempt during transmission plus the resend.
        Assert.Equal(("ENVIADO", 2L), ((string)(await WebAsync(c.Web, "SELECT Status FROM dbo.OFF_Email;"))!,
            Convert.ToInt64(await WebAsync(c.Web, "SELECT Tentativas FROM dbo.OFF_Email;"))));
        Assert.Single(Directory.GetFiles(pasta, "*.eml"));
    }

    [Fact]
    public async Task Fila_de_email_reivindica_com_trava_e_token()
    {
        var c = await MontarAsync();
        await c.Descarregamento.ExecutarAsync();
        // No listener, so the queue entry is left PENDENTE for the claims below.
        TestEnv.IniciarSmtp(Path.Combine(TestEnv.Raiz, "nenhum"), ligado: false);
        await c.Transmissao.ExecutarAsync(c.Sessao);
        var fila = new PedidoEmailRepository(c.Web);
        var id = Convert.ToInt64(await WebAsync(c.Web, "SELECT Id FROM dbo.OFF_Email;"));
        var conteudo = new PedidoEmailFilaConteudo(Guid.Parse(Convert.ToString(await WebAsync(c.Web, "SELECT PedidoUid FROM dbo.OFF_Pedido;"))!),
            "000000000001", null, null, "a@b.example", "", "", "Assunto", "<p/>", false, "x.pdf", "application/pdf", [1, 2]);

        // An entry already exists for this order, so CriarOuObterAsync returns it instead of
        // adding another.
        Assert.Equal(new PedidoEmailFila(id, "PENDENTE"), await fila.CriarOuObterAsync(conteudo));
        var primeiro = Guid.NewGuid();
        // This claims the entry under the token primeiro; a different token is refused while
        // BloqueadoAte is still in the future.
        await fila.AtualizarConteudoAsync(id, primeiro, conteudo);
        var erro = await Assert.ThrowsAsync<InvalidOperationException>(() => fila.AtualizarConteudoAsync(id, Guid.NewGuid(), conteudo));
        Assert.Contains("já está sendo processado", erro.Message);
        // Moving BloqueadoAte one minute into the past expires the lock, so a new token can take
        // the entry.
        await WebAsync(c.Web, "UPDATE dbo.OFF_Email SET BloqueadoAte = DATEADD(MINUTE, -1, GETDATE());");
        var segundo = Guid.NewGuid();
        await fila.AtualizarConteudoAsync(id, segundo, conteudo);
        // After segundo took over, primeiro no longer owns the entry and cannot mark it sent.
        await Assert.ThrowsAsync<InvalidOperationException>(() => fila.MarcarEnviadoAsync(id, primeiro));
        await fila.MarcarEnviadoAsync(id, segundo);
        // The attachment is stored once with size 2, matching the two bytes in the content.
        Assert.Equal(1L, Convert.ToInt64(await WebAsync(c.Web, "SELECT COUNT(*) FROM dbo.OFF_EmailAnexo WHERE Tamanho = 2;")));
        // An entry already sent is not sent again when the order is processed once more.
        await c.Email.ProcessarAsync(await new PedidoTransmissaoLocalRepository(c.Local, c.Pedidos, new PedidoItemLocalRepository(c.Local),
            new PedidoLinhaComercialService(), new PedidoCalculoService()).ObterTransmitidoAsync(c.PedidoId), "000000000001");
        // Status is still ENVIADO after ProcessarAsync, and Tentativas is checked with it.
        Assert.Equal(("ENVIADO", 3L), ((string)(await WebAsync(c.Web, "SELECT Status FROM dbo.OFF_Email;"))!,
            Convert.ToInt64(await WebAsync(c.Web, "SELECT Tentativas FROM dbo.OFF_Email;"))));
    }

    [Fact]
    public async Task Perfil_7_transmite_sem_email()
    {
        var c = await MontarAsync(perfil: 7);
        await c.Descarregamento.ExecutarAsync();
        Assert.Equal(1, (await c.Transmissao.ExecutarAsync(c.Sessao)).PedidosTransmitidos);

        // Perfil 7 queues no e-mail row, and the web order is written with status C.
        Assert.Equal(0L, Convert.ToInt64(await WebAsync(c.Web, "SELECT COUNT(*) FROM dbo.OFF_Email;")));
        Assert.Equal("C", (string)(await WebAsync(c.Web, "SELECT Status FROM dbo.Web_Pedido;"))!);
        // With no queue entry there is nothing to resend, so asking for resend data throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => c.Transmissao.ObterDadosReenvioEmailAsync(c.PedidoId));
    }

    [Fact]
    public async Task Web_desligada_recusa_clientes_e_pedidos()
    {
        var c = await MontarAsync(webAtivo: "N");

        // Client upload is refused with a message that mentions "desligado".
        var erro = await Assert.ThrowsAsync<InvalidOperationException>(() => c.Descarregamento.ExecutarAsync());
        Assert.Contains("desligado", erro.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => c.Transmissao.ExecutarAsync(c.Sessao));
        // Nothing moved: the local client and order are still pending and Web_Pedido stays empty.
        Assert.True(await c.Clientes.ExistemPendenciasAsync());
        Assert.Equal(1, await c.Transmissao.ContarPendentesAsync());
        Assert.Equal(0L, Convert.ToInt64(await WebAsync(c.Web, "SELECT COUNT(*) FROM dbo.Web_Pedido;")));
    }
}
