using OFF.Data;
using OFF.Models;
using OFF.Repositories;
using OFF.Services;

namespace OFF.Tests;

/// <summary>First-run load and ATUALIZAR from a web database file of the SqlClient stand-in.</summary>
public class AtualizacaoTests
{
    /// <summary>
    /// Both web users are seeded with this Senha. The tests log in with "senha" and with "SENHA"
    /// and expect both to succeed.
    /// </summary>
    const string SenhaHash = "85EE0FE4F155A9AF2657D85054AD63CA";

    sealed class Cenario
    {
        /// <summary>
        /// Each Cenario gets a new local file and a new web database, so changes made in one test
        /// never reach another.
        /// </summary>
        public readonly SqliteConnectionFactory Local = TestEnv.NovoBancoLocal();
        public readonly SqlConnectionFactory Web = new(TestEnv.NovoBancoWeb());
        public readonly UsuarioLocalRepository UsuarioLocal;
        public readonly DadosAuxiliaresLocalRepository DadosLocal;
        public readonly AtualizacaoService Atualizacao;

        /// <summary>The services as Program.Main joins them.</summary>
        public Cenario()
        {
            UsuarioLocal = new(Local);
            DadosLocal = new(Local);
            // The services are shared with CarregarPrimeiraVezAsync only through the two factories
            // and UsuarioLocal and DadosLocal, so both see the same local rows.
            Atualizacao = new AtualizacaoService(new UsuarioSyncService(new UsuarioWebRepository(Web), UsuarioLocal), new ClienteWebRepository(Web),
                new ClienteLocalRepository(Local), UsuarioLocal, new DadosAuxiliaresWebRepository(Web), DadosLocal,
                new ParcelaReceberSyncService(new ParcelaReceberWebRepository(Web), new ParcelaReceberLocalRepository(Local)),
                new ProdutoSyncService(new ProdutoWebRepository(Web), new ProdutoLocalRepository(Local)),
                new AvisoSyncService(new AvisoWebRepository(Web), new AvisoLocalRepository(Local)),
                new PedidoLocalRepository(Local, new Configuration.InstalacaoConfigService()), new PedidoWebRepository(Web, "1.0"),
                new HistoricoSincronizacaoRepository(Local), new ProtecaoSincronizacaoWebService(new StatusWebRepository(Web)));
        }

        /// <summary>What Program.CarregarPrimeiraVez runs on a fresh installation.</summary>
        public async Task CarregarPrimeiraVezAsync()
        {
            // These three loads are the only route from the seeded web rows to the local file.
            // Assertions on local data are only meaningful after they have run.
            await new UsuarioSyncService(new UsuarioWebRepository(Web), UsuarioLocal).SincronizarAsync();
            await new DadosAuxiliaresSyncService(new DadosAuxiliaresWebRepository(Web), DadosLocal).ExecutarCargaInicialAsync();
            await new ClienteSyncService(new ClienteWebRepository(Web), new ClienteLocalRepository(Local)).ExecutarCargaInicialAsync();
        }

        public async Task WebAsync(string sql)
        {
            await using var connection = Web.CriarConexao();
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            command.CommandText = sql;
            await command.ExecuteNonQueryAsync();
        }

        public async Task LocalAsync(string sql)
        {
            // Text sent here goes straight to SQLite without the T-SQL rewrites, so it names
            // tables without dbo.
            using var connection = Local.CriarConexao();
            await connection.OpenAsync();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            await command.ExecuteNonQueryAsync();
        }
    }

    static async Task<Cenario> MontarAsync()
    {
        var c = new Cenario();
        // The seed makes the web side pass the checks in AtualizarRecusa: Web_Versao is active
        // with a last sync of now, and ANA is an active user. LOJA A is dated one day back, before
        // the first load.
        await c.WebAsync($"""
            INSERT INTO dbo.Web_Versao (ativo, ultima_sincronizacao) VALUES ('S', GETDATE());
            INSERT INTO dbo.Usuarios (Usuario, Nome, Senha, Perfil, Ativo, CodRepr) VALUES ('ANA', 'Ana', '{SenhaHash}', 2, 1, '001');
            INSERT INTO dbo.Usuarios (Usuario, Nome, Senha, Perfil, Ativo, CodRepr) VALUES ('BETO', 'Beto', '{SenhaHash}', 2, 1, '002');
            INSERT INTO dbo.Web_Representante (Codigo, Razao, Ativo) VALUES ('001', 'REPRESENTANTE UM', 1);
            INSERT INTO dbo.Web_Municipios (Codigo, Descricao, Estado, Cod_IBGE) VALUES ('3106200', 'BELO HORIZONTE', 'MG', '3106200');
            INSERT INTO dbo.Web_Modelos_Pedido (Modelo, Descricao, Tip_Ped) VALUES ('01', 'VENDA NORMAL', 1);
            INSERT INTO dbo.Web_Tipos_Venda (Tabela, Descricao) VALUES ('01', 'TABELA 01');
            INSERT INTO dbo.Web_Condicoes_Pagamento (Codigo, Descricao) VALUES ('001', '30 DIAS');
            INSERT INTO dbo.Web_Tipos_Cliente (Codigo, Tipo, Descricao) VALUES ('01', 'J', 'LOJA');
            INSERT INTO dbo.Web_Origens_Cliente (Codigo, Descricao) VALUES ('001', 'PROSPECTADO PELO REPRESENTANTE');
            INSERT INTO dbo.Web_Cliente (CodCli_Web, Razao_Social, Municipio, Estado, Tipo_Pessoa, CNPJ, Repres, Data_Inclusao)
                VALUES ('000001', 'LOJA A', '3106200', 'MG', 'J', '11.222.333/0001-81', '001', DATEADD(day, -1, GETDATE()));
            """);
        await c.CarregarPrimeiraVezAsync();
        return c;
    }

    [Fact]
    public async Task PrimeiraCargaPermiteLoginEPreencheListas()
    {
        var c = await MontarAsync();

        // After the first load the auxiliary tables hold exactly the one seeded row each, and ANA
        // can log in from local data alone.
        Assert.True(await c.DadosLocal.ExisteCargaAsync());
        var dados = await c.DadosLocal.CarregarAsync();
        Assert.Equal("BELO HORIZONTE", Assert.Single(dados.Municipios).Descricao);
        Assert.Equal("001", Assert.Single(dados.OrigensCliente).Codigo);
        Assert.True(Assert.Single(dados.Representantes).Ativo);
        Assert.True((await new LoginService(c.UsuarioLocal).AutenticarAsync("ana", "senha")).Sucesso);
    }

    [Fact]
    public async Task AtualizarRecarregaTabelasEGravaHistorico()
    {
        var c = await MontarAsync();
        // The changes made after the first load are: BETO is made inactive, an inactive second
        // representative is added, and one parcel due three days ago and one product are added.
        await c.WebAsync("""
            UPDATE dbo.Usuarios SET Ativo = 0 WHERE Usuario = 'BETO';
            INSERT INTO dbo.Web_Representante (Codigo, Razao, Ativo) VALUES ('002', 'REPRESENTANTE DOIS', 0);
            INSERT INTO dbo.VW_OFF_PARC_REC_VENC (Cliente, Origem_Base, Razao, Repres, Banco, Documento, Parcela, Vencimento, Situacao, Valor_Parcela, Valor_Pago, Valor_Em_Aberto)
                VALUES ('000001', 'GARRIREN', 'LOJA A', '001', 'BOLETO - BRADESCO', '5001', '1', DATEADD(day, -3, GETDATE()), 'CARTEIRA EM ABERTO', 150.25, 0, 150.25);
            INSERT INTO dbo.VW_OFF_PRODUTOS_OPORTUNIDADES (Item, Produto, Referencia, Colecao, Obsoleto, CodTer, Preco, Promocao, Outlet, UltimaColecao)
                VALUES ('120001', '1200010001', '12000125AB', '25', 0, 'T1', 99.9, 0, 0, 1);
            """);

        var resultado = await c.Atualizacao.ExecutarAsync("ANA");

        Assert.True(resultado.UsuarioAtivo);
        // The expected counts follow from the web rows: users 2 (ANA and BETO, although BETO is
        // inactive), representatives 2 (001 and 002), parcels 1, products 1.
        Assert.Equal((2, 2, 1, 1, 1), (resultado.UsuariosCarregados, resultado.RepresentantesCarregados, resultado.ParcelasReceberCarregadas,
            resultado.ProdutosCarregados, resultado.ClientesIncluidos));
        var sessao = SessaoUsuario.Criar((await c.UsuarioLocal.ObterAsync("ANA"))!);
        var parcela = Assert.Single(await new ParcelaReceberLocalRepository(c.Local).ListarVisiveisAsync(sessao));
        // The city comes from LOJA A's Municipio 3106200, matched to the seeded municipality.
        // Vencida is true because the due date is three days before today.
        Assert.Equal(("BELO HORIZONTE", 150.25m, true), (parcela.Cidade, parcela.ValorEmAberto, parcela.Vencida));
        Assert.Equal("120001", (await new ProdutoLocalRepository(c.Local).MapearItensPorProdutosAsync(["1200010001"]))["1200010001"]);
        // BETO was made inactive on the web before ATUALIZAR, so the local login now reports the
        // inactive user.
        Assert.Equal("Este usuário está inativo.", (await new LoginService(c.UsuarioLocal).AutenticarAsync("BETO", "SENHA")).Mensagem);
        Assert.NotNull(await new HistoricoSincronizacaoRepository(c.Local).ObterUltimaAtualizacaoAsync());

        // The second run is incremental: only the client changed since the last cut comes in.
        await c.WebAsync("""
            INSERT INTO dbo.Web_Cliente (CodCli_Web, Razao_Social, Tipo_Pessoa, CPF, Repres, Data_Inclusao)
                VALUES ('000002', 'CLIENTE B', 'F', '529.982.247-25', '001', GETDATE());
            """);
        var segundo = await c.Atualizacao.ExecutarAsync("BETO");
        // BETO has been inactive since the first ATUALIZAR, so this run reports UsuarioAtivo
        // false. The single new client counts as included, and nothing counts as updated.
        Assert.Equal((1, 0, false), (segundo.ClientesIncluidos, segundo.ClientesAtualizados, segundo.UsuarioAtivo));
    }

    [Theory]
    [InlineData("UPDATE dbo.Web_Versao SET ultima_sincronizacao = DATEADD(day, -1, GETDATE());", "", "Banco de dados Web desatualizado")]
    [InlineData("UPDATE dbo.Web_Versao SET ativo = 'N';", "", "O servidor Web está desligado")]
    [InlineData("UPDATE dbo.Usuarios SET Ativo = 0;", "", "O banco web não retornou nenhum usuário ativo.")]
    [InlineData("", "UPDATE Clientes SET Situacao_Sincronizacao = 2;", "Existem clientes novos ou alterados aguardando envio")]
    public async Task AtualizarRecusa(string web, string local, string mensagem)
    {
        // Each row changes one thing after a clean seed: an old last-sync date, the server marked
        // 'N', no active user, or local clients flagged with Situacao_Sincronizacao 2. Only that
        // change can cause the refusal.
        var c = await MontarAsync();
        if (web.Length > 0) await c.WebAsync(web);
        if (local.Length > 0) await c.LocalAsync(local);

        var erro = await Assert.ThrowsAnyAsync<Exception>(() => c.Atualizacao.ExecutarAsync("ANA"));

        Assert.StartsWith(mensagem, erro.Message);
        // A refused ATUALIZAR must leave the local users as they were, so ANA can still log in.
        Assert.True((await new LoginService(c.UsuarioLocal).AutenticarAsync("ANA", "SENHA")).Sucesso);
    }
}
