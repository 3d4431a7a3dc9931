/*
 * Runs the web repositories' T-SQL directly against a fresh web database for each test, seeded by
 * raw statements. The tests cover client code assignment, rollback of a whole batch on a repeated
 * document, and edits checked against the web version they were based on. They also cover order
 * numbering with an idempotent repeat by PedidoUid, reading the Web_Versao control row, and
 * refusal of a server other than the local one.
 */
using Microsoft.Data.SqlClient;
using OFF.Data;
using OFF.Models;
using OFF.Repositories;

namespace OFF.Tests;

/// <summary>The web repositories' T-SQL on a web database file of the SqlClient stand-in.</summary>
public class WebDbTests
{
    /// <summary>
    /// Creates a new web database, runs the seed SQL on it and returns its factory for the
    /// repository under test.
    /// </summary>
    static async Task<SqlConnectionFactory> WebAsync(string sql)
    {
        var web = new SqlConnectionFactory(TestEnv.NovoBancoWeb());
        await ExecutarAsync(web, sql);
        return web;
    }

    /// <summary>
    /// Returns the first column of the first row, or null, for reading tables back.
    /// </summary>
    static async Task<object?> ExecutarAsync(SqlConnectionFactory web, string sql)
    {
        await using var conexao = web.CriarConexao();
        await conexao.OpenAsync();
        await using var comando = conexao.CreateCommand();
        comando.CommandText = sql;
        return await comando.ExecuteScalarAsync();
    }

    /// <summary>
    /// Builds a new client whose raw digits go to CPF for tipo "F" or to CNPJ for tipo "J", leaving
    /// the other null.
    /// </summary>
    static Cliente Novo(long id, string codigo, string tipo, string documento) => new()
    {
        IdLocal = id, CodCliWeb = codigo, TipoPessoa = tipo, CPF = tipo == "F" ? documento : null, CNPJ = tipo == "J" ? documento : null,
        RazaoSocial = "NOVO " + id, Repres = "007", UsuarioAlteracaoLocal = "ANA", Situacao = SituacaoSincronizacao.Novo
    };

    [Fact]
    public async Task Cliente_novo_toma_maior_codigo_numerico_mais_um_e_documento_repetido_desfaz_o_lote()
    {
        // Seeds one all-digit code, 000123, and one non-numeric code, 99999X, so the MAX only
        // counts the first.
        var web = await WebAsync("""
            INSERT INTO dbo.Web_Cliente (CodCli_Web, Razao_Social, Tipo_Pessoa, CPF, Data_Inclusao) VALUES ('000123', 'A', 'F', '529.982.247-25', GETDATE());
            INSERT INTO dbo.Web_Cliente (CodCli_Web, Razao_Social, Tipo_Pessoa, CNPJ) VALUES ('99999X', 'B', 'J', '11.222.333/0001-81');
            """);
        var repo = new ClienteWebRepository(web);
        var semVersoes = new Dictionary<string, DateTime>();

        // A code already taken becomes MAX+1 of the all-digit codes; a free one is kept.
        var transmitidos = await repo.TransmitirAsync([Novo(1, "000123", "J", "11444777000161"), Novo(2, "000500", "F", "39053344705")], semVersoes);
        // 000123 is taken and the highest all-digit code is 123, so it becomes 000124; 000500 is
        // free and kept.
        Assert.Equal(["000124", "000500"], transmitidos.Select(t => t.CodCliWeb));
        var gravado = (await repo.ListarPorCodigosAsync(["000124"])).Single();
        // The raw digits are stored formatted, and a new client is written with status P and
        // liberado true.
        Assert.Equal(("11.444.777/0001-61", "P", true), (gravado.CNPJ, gravado.Status, gravado.Liberado));

        var erro = await Assert.ThrowsAsync<SqlException>(() =>
            repo.TransmitirAsync([Novo(3, "000600", "J", "47960950000121"), Novo(4, "000601", "F", "52998224725")], semVersoes));
        Assert.Equal("Já existe um cliente com este CPF/CNPJ no banco web.", erro.Message);
        Assert.Empty(await repo.ListarPorCodigosAsync(["000600"]));

        // An edit goes through only against the web version it was based on.
        var editado = (await repo.ListarPorCodigosAsync(["000123"])).Single();
        editado.RazaoSocial = "EDITADO";
        editado.Situacao = SituacaoSincronizacao.Alterado;
        // The version map gives the DataInclusao each edit was based on; one second off is
        // rejected, and the exact value below is accepted.
        erro = await Assert.ThrowsAsync<SqlException>(() => repo.TransmitirAsync([editado], new Dictionary<string, DateTime> { ["000123"] = editado.DataInclusao!.Value.AddSeconds(-1) }));
        Assert.Equal("O cliente foi alterado na Web durante a transmissão. Tente novamente.", erro.Message);
        await repo.TransmitirAsync([editado], new Dictionary<string, DateTime> { ["000123"] = editado.DataInclusao!.Value });
        Assert.Equal("EDITADO", (await repo.ListarPorCodigosAsync(["000123"])).Single().RazaoSocial);
    }

    /// <summary>
    /// Builds a minimal order with one item, one detail and one ListaPv row; the uid is a parameter
    /// so a test can send the same order twice.
    /// </summary>
    static PedidoTransmissao Pedido(Guid uid) => new()
    {
        PedidoUid = uid, InstalacaoUid = Guid.NewGuid(), NumeroLocal = "1", CodigoCliente = "000123", CodigoRepresentante = "007",
        UsuarioAutenticado = "ANA", UsuarioOperacao = "ANA", ModeloPedido = "01", TabelaCodigo = "01", CondPag = "001", ValorTotalComIpi = 20m,
        DataCriacaoLocal = DateTime.Now,
        Itens = [new PedidoTransmissaoItem { Sequencia = 1, ItemPedLegado = "0001", ItemDigitado = "123", ReferenciaNormal = "R1", ReferenciaUtilizada = "R1",
            CodTer = "T1", Quantidade = 2, ValorTotal = 20m,
            Detalhes = [new PedidoTransmissaoItemDetalhe { Sequencia = 1, Produto = "P1", ReferenciaNormal = "R1", ReferenciaUtilizada = "R1", CodTer = "T1", Quantidade = 2 }] }],
        ListaPv = [new PedidoTransmissaoListaPv { ItemKit = "00", ItemPed = "0001", CodigoProduto = "P1", Quantidade = 2 }]
    };

    [Fact]
    public async Task Pedido_toma_maior_numero_mais_um_e_reenvio_devolve_o_mesmo_numero()
    {
        var web = await WebAsync("INSERT INTO dbo.Web_Pedido (NumPed_Web) VALUES ('000000000041');");
        var repo = new PedidoWebRepository(web, "1.0");
        var uid = Guid.NewGuid();

        // The highest seeded number is 41, so the new order gets 42; repeating the same uid
        // returns 42 again, and a new uid gets 43.
        Assert.Equal("000000000042", await repo.GravarAsync(Pedido(uid)));
        Assert.Equal("000000000042", await repo.GravarAsync(Pedido(uid)));
        Assert.Equal("000000000043", await repo.GravarAsync(Pedido(Guid.NewGuid())));
        // There is only one detail row under 42, so the repeat did not insert items a second time.
        Assert.Equal(1L, await ExecutarAsync(web, """
            SELECT COUNT(*) FROM dbo.OFF_PedidoItemDetalhe D JOIN dbo.OFF_PedidoItem I ON I.Id = D.PedidoItemId
              JOIN dbo.OFF_Pedido P ON P.Id = I.PedidoId WHERE P.NumPed_Web = '000000000042';
            """));
    }

    [Fact]
    public async Task Status_web_le_controle_e_recusa_tabela_vazia()
    {
        // Creates the database with Web_Versao left empty, which ObterAsync refuses.
        var web = await WebAsync("SELECT 1;");
        var status = new StatusWebRepository(web);
        var erro = await Assert.ThrowsAsync<InvalidOperationException>(() => status.ObterAsync());
        Assert.Contains("controle do servidor Web não foi encontrado", erro.Message);

        await ExecutarAsync(web, "INSERT INTO dbo.Web_Versao (ativo, ultima_sincronizacao) VALUES (' s ', NULL);");
        // ' s ' reads as active and a NULL last synchronization reads as null.
        Assert.Equal(new StatusWeb(true, null, false), await status.ObterAsync());
    }

    [Fact]
    public async Task Servidor_remoto_e_recusado()
    {
        var config = TestEnv.NovoBancoWeb();
        config.Servidor = "sqlprod.empresa.example";
        // A server other than localhost is refused with a SqlException saying the server was not
        // found.
        var erro = await Assert.ThrowsAsync<SqlException>(() => new StatusWebRepository(new SqlConnectionFactory(config)).ObterAsync());
        Assert.Contains("server was not found", erro.Message);
    }
}
