/*
 * Checks login against users stored in a new local database, and that the database initializer
 * refuses a schema version above the one it knows. Login covers success and each refusal message,
 * and the schema case edits the version row directly.
 */
using Microsoft.Data.Sqlite;
using OFF.Models;
using OFF.Repositories;
using OFF.Services;

namespace OFF.Tests;

public class InicioTests
{
    [Fact]
    public async Task Login_confere_usuario_da_base_local_criada_pelo_inicializador()
    {
        var usuarios = new UsuarioLocalRepository(TestEnv.NovoBancoLocal());
        await usuarios.SubstituirTodosAsync([
            new UsuarioAcesso { Usuario = "ANA", Nome = "Ana", Senha = LoginService.CalcularHashSenha("segredo"), Perfil = 3, Ativo = true, CodRepr = "007" },
            new UsuarioAcesso { Usuario = "BIA", Senha = LoginService.CalcularHashSenha("segredo"), Perfil = 3, Ativo = false, CodRepr = "008" }]);
        var login = new LoginService(usuarios);

        // The user name and password both match here despite different case: "ana" with "SEGREDO"
        // signs in as ANA.
        var certo = await login.AutenticarAsync("ana", "SEGREDO");
        Assert.True(certo.Sucesso);
        Assert.Equal("007", SessaoUsuario.Criar(certo.Usuario!).CodRepr);
        Assert.Equal("Usuário ou senha inválidos.", (await login.AutenticarAsync("ana", "errada")).Mensagem);
        Assert.Equal("Informe o usuário e a senha.", (await login.AutenticarAsync("", "x")).Mensagem);
        // The password is right, yet the inactive flag is reported.
        Assert.Equal("Este usuário está inativo.", (await login.AutenticarAsync("bia", "segredo")).Mensagem);
    }

    [Fact]
    public void Inicializador_recusa_banco_de_versao_mais_nova()
    {
        var fabrica = TestEnv.NovoBancoLocal();
        // This block closes the connection before the initializer opens the database.
        using (var conexao = fabrica.CriarConexao())
        {
            conexao.Open();
            using var comando = conexao.CreateCommand();
            comando.CommandText = "SELECT Versao FROM Schema_Versao;";
            // A new database is at version 30, and raising it to 31 makes it newer than the code.
            Assert.Equal(30L, comando.ExecuteScalar());
            comando.CommandText = "UPDATE Schema_Versao SET Versao = 31;";
            comando.ExecuteNonQuery();
        }
        var erro = Assert.Throws<InvalidDataException>(() => new Data.DatabaseInitializer(fabrica, new Configuration.InstalacaoConfigService()).Inicializar());
        Assert.Contains("versão 31", erro.Message);
    }
}
