using OFF.Configuration;
using OFF.Data;
using OFF.Forms;
using OFF.Models;
using OFF.Repositories;
using OFF.Services;

namespace OFF;

internal static class Program
{
    /// <summary>
    /// Start of the program: local database, web connection, first load, login and the main
    /// window with every repository and service created once.
    /// </summary>
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        PdfSharp.Fonts.GlobalFontSettings.FontResolver = new FonteSistemaResolver();

        var sqlite = new SqliteConnectionFactory();
        var instalacao = new InstalacaoConfigService();
        try
        {
            new DatabaseInitializer(sqlite, instalacao).Inicializar();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Não foi possível abrir o banco local.\n\n{ex.Message}", "Garriren Conecta", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        var conexaoService = new ConexaoConfigService();
        if (!conexaoService.Existe())
        {
            using var conexaoForm = new ConexaoForm();
            if (conexaoForm.ShowDialog() != DialogResult.OK) return;
        }
        var sql = new SqlConnectionFactory(conexaoService.Ler());

        var usuarioLocal = new UsuarioLocalRepository(sqlite);
        var usuarioWeb = new UsuarioWebRepository(sql);
        var clienteLocal = new ClienteLocalRepository(sqlite);
        var clienteWeb = new ClienteWebRepository(sql);
        var dadosLocal = new DadosAuxiliaresLocalRepository(sqlite);
        var dadosWeb = new DadosAuxiliaresWebRepository(sql);
        var usuarioSync = new UsuarioSyncService(usuarioWeb, usuarioLocal);
        if (!CarregarPrimeiraVez(usuarioSync, new DadosAuxiliaresSyncService(dadosWeb, dadosLocal), new ClienteSyncService(clienteWeb, clienteLocal), dadosLocal)) return;

        SessaoUsuario sessao;
        using (var login = new LoginForm(new LoginService(usuarioLocal)))
        {
            if (login.ShowDialog() != DialogResult.OK || login.Sessao is null) return;
            sessao = login.Sessao;
        }
        var contexto = new ContextoAcesso(sessao);
        var versao = Application.ProductVersion;

        var avisoLocal = new AvisoLocalRepository(sqlite);
        var avisoWeb = new AvisoWebRepository(sql);
        var parcelaLocal = new ParcelaReceberLocalRepository(sqlite);
        var produtoLocal = new ProdutoLocalRepository(sqlite);
        var pedidoLocal = new PedidoLocalRepository(sqlite, instalacao);
        var pedidoItemLocal = new PedidoItemLocalRepository(sqlite);
        var historico = new HistoricoSincronizacaoRepository(sqlite);
        var pedidoWeb = new PedidoWebRepository(sql, versao);
        var protecao = new ProtecaoSincronizacaoWebService(new StatusWebRepository(sql));
        var anexosConfig = new AnexosConfigWebRepository(sql);

        var linha = new PedidoLinhaComercialService();
        var calculo = new PedidoCalculoService();
        var avisoSync = new AvisoSyncService(avisoWeb, avisoLocal);
        var parcelaSync = new ParcelaReceberSyncService(new ParcelaReceberWebRepository(sql), parcelaLocal);
        var produtoSync = new ProdutoSyncService(new ProdutoWebRepository(sql), produtoLocal);
        var montagem = new PedidoItemMontagemService(produtoLocal);
        var arquivoNuvem = new PedidoArquivoNuvemService(() => anexosConfig.ObterChaveAsync());
        var emailEnvio = new PedidoEmailEnvioService(new PedidoEmailRepository(sql), new PedidoEmailDestinatariosService(clienteLocal, usuarioLocal),
            new EmailService(), arquivoNuvem, pedidoLocal, clienteLocal, dadosLocal);
        var transmissao = new PedidoTransmissaoService(pedidoLocal,
            new PedidoTransmissaoLocalRepository(sqlite, pedidoLocal, pedidoItemLocal, linha, calculo), pedidoWeb, emailEnvio, protecao);
        var atualizacao = new AtualizacaoService(usuarioSync, clienteWeb, clienteLocal, usuarioLocal, dadosWeb, dadosLocal,
            parcelaSync, produtoSync, avisoSync, pedidoLocal, pedidoWeb, historico, protecao);

        Application.Run(new MainForm(contexto, usuarioLocal, avisoLocal, avisoWeb, avisoSync, clienteLocal, dadosLocal, parcelaLocal,
            pedidoLocal, pedidoItemLocal, montagem, linha, calculo, new FinanceiroClienteService(parcelaLocal),
            new PedidoFinalizacaoService(sqlite, linha, calculo, instalacao), transmissao, atualizacao,
            new DescarregamentoService(clienteLocal, clienteWeb, historico, protecao), new BackupLocalService(versao, instalacao),
            new BackupNuvemService(contexto, instalacao),
            new PedidoWebCopiaService(pedidoWeb, pedidoLocal, pedidoItemLocal, montagem, produtoLocal, clienteLocal, dadosLocal),
            arquivoNuvem, new AlteracaoSenhaService(usuarioLocal, usuarioWeb), new AlertaSuporteService(contexto, versao)));
    }

    /// <summary>
    /// On a fresh installation (no auxiliary data yet) the users, the auxiliary lists and the
    /// clients come from the web database before the login, since the login reads local users.
    /// </summary>
    static bool CarregarPrimeiraVez(UsuarioSyncService usuarios, DadosAuxiliaresSyncService dados, ClienteSyncService clientes, DadosAuxiliaresLocalRepository dadosLocal)
    {
        try
        {
            Task.Run(async () =>
            {
                if (await dadosLocal.ExisteCargaAsync()) return;
                await usuarios.SincronizarAsync();
                await dados.ExecutarCargaInicialAsync();
                await clientes.ExecutarCargaInicialAsync();
            }).GetAwaiter().GetResult();
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Não foi possível carregar os dados iniciais do banco web.\n\n{ex.Message}", "Garriren Conecta", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }
}
