using Microsoft.Data.Sqlite;
using OFF.Configuration;
using OFF.Data;
using OFF.Models;
using OFF.Repositories;
using OFF.Services;

namespace OFF.Tests;

/// <summary>Jobs of the SISTEMA menu: backup and restore, password, local-only users, order from a web order.</summary>
public class SistemaTests
{
    static readonly SessaoUsuario Admin = new("ADMIN", "Admin", 5, "016");

    static object? Executar(string banco, string sql)
    {
        using var conexao = new SqliteConnection($"Data Source={banco};Pooling=False");
        conexao.Open();
        using var comando = conexao.CreateCommand();
        comando.CommandText = sql;
        return comando.ExecuteScalar();
    }

    internal static async Task Web(ConexaoConfig banco, string sql, params object[] valores)
    {
        using var conexao = new SqlConnectionFactory(banco).CriarConexao();
        await conexao.OpenAsync();
        using var comando = conexao.CreateCommand();
        comando.CommandText = sql;
        for (var i = 0; i < valores.Length; i++) comando.Parameters.AddWithValue("@p" + i, valores[i]);
        await comando.ExecuteNonQueryAsync();
    }

    internal static (BackupLocalService Servico, string Banco, string Pasta) NovoBackup()
    {
        var pasta = Path.Combine(TestEnv.Raiz, "backup-" + Guid.NewGuid().ToString("N"));
        var banco = Path.Combine(pasta, "off.db");
        Directory.CreateDirectory(pasta);
        new DatabaseInitializer(new SqliteConnectionFactory(banco), new InstalacaoConfigService()).Inicializar();
        return (new BackupLocalService("1.0.0", new InstalacaoConfigService(), banco, pasta, Path.Combine(pasta, "backup.log")), banco, pasta);
    }

    [Fact]
    public async Task Backup_e_restaurado_e_guarda_a_base_anterior()
    {
        var (servico, banco, pasta) = NovoBackup();
        var pacote = await servico.CriarAsync(Path.Combine(pasta, "manual.offbackup"));
        Executar(banco, "INSERT INTO UsuariosExclusivosLocais VALUES ('NOVO', 'h', 'ADMIN', '2024-01-01');");

        Assert.Equal("1.0.0", (await servico.ValidarPacoteParaRestauracaoAsync(pacote.Arquivo)).Manifesto.Versao);
        await servico.RestaurarAsync(pacote.Arquivo);

        Assert.Equal(0L, Executar(banco, "SELECT COUNT(*) FROM UsuariosExclusivosLocais;"));
        // The safety copy of the replaced base is the newest package, so the status names it.
        Assert.Equal(Directory.GetFiles(pasta, "OFF-antes-restauracao-*.offbackup").Single(), servico.ObterStatus().Arquivo);
    }

    [Fact]
    public async Task Restauracao_recusa_pacote_de_outra_instalacao()
    {
        var (servico, banco, pasta) = NovoBackup();
        var pacote = await servico.CriarAsync(Path.Combine(pasta, "outra.offbackup"));
        Executar(banco, "INSERT INTO UsuariosExclusivosLocais VALUES ('NOVO', 'h', 'ADMIN', '2024-01-01');");
        // This installation gets another id, so the package now comes from another installation.
        var arquivo = Path.Combine(CaminhosApp.PastaConfig, "instalacao.json");
        var original = File.ReadAllText(arquivo);
        File.WriteAllText(arquivo, original.Replace(pacote.Manifesto.InstalacaoUid.ToString(), Guid.NewGuid().ToString()));
        try
        {
            var erro = await Assert.ThrowsAsync<InvalidOperationException>(() => servico.RestaurarAsync(pacote.Arquivo));
            Assert.StartsWith("Este backup pertence a outra instalação.", erro.Message);
        }
        finally { File.WriteAllText(arquivo, original); }
        Assert.Equal(1L, Executar(banco, "SELECT COUNT(*) FROM UsuariosExclusivosLocais;"));
    }

    [Fact]
    public async Task Usuario_local_exige_oito_caracteres_entra_e_e_excluido()
    {
        var usuarios = new UsuarioLocalRepository(TestEnv.NovoBancoLocal());
        var curta = await Assert.ThrowsAsync<InvalidDataException>(() => usuarios.CriarExclusivoLocalAsync(Admin, "loja", "1234567"));
        Assert.Equal("A senha deve ter no mínimo 8 caracteres.", curta.Message);
        await usuarios.CriarExclusivoLocalAsync(Admin, "loja", "12345678");

        var login = await new LoginService(usuarios).AutenticarAsync("LOJA", "12345678");
        var sessao = SessaoUsuario.Criar(login.Usuario!);
        Assert.True(sessao.SomenteClientesLocal);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => usuarios.ExcluirExclusivoLocalAsync(sessao, "loja"));

        Assert.Equal(["loja"], await usuarios.ListarExclusivosLocaisAsync(Admin));
        await usuarios.ExcluirExclusivoLocalAsync(Admin, "LOJA");
        Assert.Empty(await usuarios.ListarExclusivosLocaisAsync(Admin));
        Assert.False((await new LoginService(usuarios).AutenticarAsync("loja", "12345678")).Sucesso);
    }

    [Fact]
    public async Task Senha_muda_primeiro_na_web_e_depois_na_base_local()
    {
        var banco = TestEnv.NovoBancoWeb();
        await Web(banco, "INSERT INTO dbo.Usuarios (Usuario, Nome, Senha, Perfil, Ativo, CodRepr) VALUES ('ANA', 'Ana', @p0, 3, 1, '007');", LoginService.CalcularHashSenha("antiga"));
        var local = new UsuarioLocalRepository(TestEnv.NovoBancoLocal());
        var web = new UsuarioWebRepository(new SqlConnectionFactory(banco));
        await new UsuarioSyncService(web, local).SincronizarAsync();
        var servico = new AlteracaoSenhaService(local, web);

        var errada = await Assert.ThrowsAsync<InvalidDataException>(() => servico.AlterarAsync("ANA", "outra", "nova1", "nova1"));
        Assert.Equal("A senha atual está incorreta.", errada.Message);
        await servico.AlterarAsync("ANA", "antiga", "nova1", "nova1");
        Assert.Equal(LoginService.CalcularHashSenha("nova1"), (await web.ListarAsync()).Single().Senha);
        Assert.True((await new LoginService(local).AutenticarAsync("ana", "nova1")).Sucesso);

        // Changed on the web elsewhere: the server refuses and the local password stays.
        await Web(banco, "UPDATE dbo.Usuarios SET Senha = @p0;", LoginService.CalcularHashSenha("outra"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => servico.AlterarAsync("ANA", "nova1", "nova2", "nova2"));
        Assert.True((await new LoginService(local).AutenticarAsync("ana", "nova1")).Sucesso);
    }
}
