/*
 * Tests the local customer store, the registration form's close button and the document and phone
 * helpers. Each repository test starts from one customer loaded as if from the web, code 000123
 * for representative 010, then moves records between Novo, Alterado and Sincronizado through local
 * inserts and edits, transmissions and web updates. Profile 2 sessions see only their
 * representative's customers, while the profile 5 session sees all. The theories cover CPF and
 * CNPJ check digits, web formatting and phone formatting while typing.
 */
using System.Reflection;
using System.Windows.Forms;
using OFF.Forms;
using OFF.Models;
using OFF.Repositories;
using OFF.Services;

namespace OFF.Tests;

public class ClienteTests
{
    static readonly SessaoUsuario Rep010 = new("ana", "Ana", 2, "010");
    static readonly SessaoUsuario Rep020 = new("bia", "Bia", 2, "020");
    static readonly SessaoUsuario Admin = new("adm", "Adm", 5, "016");

    /// <summary>
    /// Only the company name and representative vary, and the representative decides who may save
    /// the record.
    /// </summary>
    static ClienteEdicao Edicao(string razao, string repres) => new(razao, "FANTASIA", "JOAO", "(11) 98765-4321", null,
        "RUA A", "10", null, "CENTRO", "01001-000", "3550308", "SP", null, null, null, "A@B.COM", "001", "01", "01",
        repres, null, "01", null, null, "001");

    /// <summary>
    /// Loads the customer by replacing the whole table and returns its local id, the key used by
    /// the edit and lookup methods.
    /// </summary>
    static async Task<(ClienteLocalRepository Repo, long IdWeb)> RepositorioComClienteWeb()
    {
        var repo = new ClienteLocalRepository(TestEnv.NovoBancoLocal());
        await repo.SubstituirTodosAsync([new Cliente { CodCliWeb = "000123", RazaoSocial = "WEB LTDA", Repres = "010", TipoPessoa = "J",
            CNPJ = "11.222.333/0001-81", DataInclusao = new DateTime(2024, 1, 2) }], DateTime.Now);
        return (repo, (await repo.ListarAsync(Rep010)).Single().IdLocal);
    }

    [Fact]
    public async Task NovoClienteDoFormularioFicaPendenteComProximoCodigoNoEscopoDoRepresentante()
    {
        var (repo, _) = await RepositorioComClienteWeb();
        // The new code follows the existing 000123, giving 000124. The stored document keeps only
        // digits, and the session login is recorded as the local editor.
        var id = await repo.InserirLocalAsync(new ClienteNovo("F", "529.982.247-25", null, Edicao("NOVO CLIENTE", "010")), Rep010, DateTime.Now);

        var cliente = await repo.ObterPorIdAsync(id);
        Assert.Equal(("000124", SituacaoSincronizacao.Novo, "52998224725", "ana"),
            (cliente!.CodCliWeb, cliente.Situacao, cliente.DocumentoNormalizado, cliente.UsuarioAlteracaoLocal));
        Assert.Equal(SituacaoSincronizacao.Novo, (await repo.ListarAsync(Rep010, "novo")).Single().Situacao);
        // Representative 020 sees nothing, neither in the list nor when picking a customer for an
        // order.
        Assert.Empty(await repo.ListarAsync(Rep020));
        Assert.Equal("NOVO CLIENTE", (await repo.ListarParaPedidoAsync(Rep010, "000124")).Single().RazaoSocial);
        Assert.Empty(await repo.ListarParaPedidoAsync(Rep020, "000124"));
        // The administrator sees both the web customer and the new one.
        Assert.Equal(2, (await repo.ListarAsync(Admin)).Count);
        Assert.True(await repo.ExistemPendenciasAsync());

        // Same document again, or a representative saving for another one, is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            repo.InserirLocalAsync(new ClienteNovo("F", "52998224725", null, Edicao("OUTRO", "010")), Rep010, DateTime.Now));
        // The refusal above is the same CPF without punctuation, so duplicates are found after
        // normalizing. Here the document differs, and the refusal comes from a 020 session saving
        // a customer of 010.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            repo.InserirLocalAsync(new ClienteNovo("F", "39053344705", null, Edicao("OUTRO", "010")), Rep020, DateTime.Now));
    }

    [Fact]
    public void FecharSaiDoCadastroMesmoComCpfInvalido()
    {
        var banco = TestEnv.NovoBancoLocal();
        using var form = new ClienteCadastroForm(Rep010, new ClienteLocalRepository(banco), new DadosAuxiliaresLocalRepository(banco),
            new ParcelaReceberLocalRepository(banco));
        form.Show();
        Application.DoEvents();
        // Reads a private field of the form by name through reflection.
        Control Campo(string nome) => (Control)typeof(ClienteCadastroForm).GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
        ((RadioButton)Campo("rbFisica")).Checked = true;
        var cpf = (TextBox)Campo("txtCPF");
        cpf.Focus();
        // Wrong last check digit, so the CPF check refuses it and shows its message.
        cpf.Text = "111.111.111-12";
        // Setting Text from code leaves Modified false, so it is set by hand to count as a user
        // edit.
        cpf.Modified = true;
        // A refused check shows its message box; the timer answers it, so the test ends either way.
        using var resposta = new System.Windows.Forms.Timer { Interval = 300, Enabled = true };
        // Every 300 ms, closes any open form whose type is named MessageBoxForm.
        resposta.Tick += (_, _) => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm")?.Close();

        ((Button)Campo("btnFechar")).PerformClick();

        // The form hides even though the CPF was refused.
        Assert.False(form.Visible);
    }

    [Fact]
    public async Task EdicaoMarcaAlteradoNovoContinuaNovoETransmissaoSincroniza()
    {
        var (repo, idWeb) = await RepositorioComClienteWeb();
        await repo.AtualizarLocalAsync(idWeb, Edicao("WEB EDITADA", "010"), Rep010, DateTime.Now);
        var editado = await repo.ObterPorIdAsync(idWeb);
        Assert.Equal(("WEB EDITADA", SituacaoSincronizacao.Alterado), (editado!.RazaoSocial, editado.Situacao));

        var idNovo = await repo.InserirLocalAsync(new ClienteNovo("J", null, "11.444.777/0001-61", Edicao("NOVO", "010")), Rep010, DateTime.Now);
        // A customer never sent stays Novo after an edit instead of turning Alterado.
        await repo.AtualizarLocalAsync(idNovo, Edicao("NOVO EDITADO", "010"), Rep010, DateTime.Now);
        Assert.Equal(SituacaoSincronizacao.Novo, (await repo.ObterPorIdAsync(idNovo))!.Situacao);
        // Pending are the edited web customer and the new one.
        Assert.Equal(2, (await repo.ListarPendentesAsync()).Count);

        // Another representative cannot reach the customer.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            repo.AtualizarLocalAsync(idWeb, Edicao("X", "020"), Rep020, DateTime.Now));

        // Another representative's edit above is refused with InvalidOperationException, not the
        // UnauthorizedAccessException of insertion. Each transmission carries the local id and the
        // web code to keep, and the new customer takes 000200.
        await repo.AplicarTransmissoesAsync([new ClienteTransmitido(idNovo, "000200", "A1"), new ClienteTransmitido(idWeb, "000123", null)]);
        Assert.False(await repo.ExistemPendenciasAsync());
        Assert.Equal("000200", (await repo.ObterPorIdAsync(idNovo))!.CodCliWeb);
    }

    [Fact]
    public async Task VersaoWebSubstituiEdicaoLocalMantendoIdEDescarteExcluiSoNovos()
    {
        var (repo, idWeb) = await RepositorioComClienteWeb();
        await repo.AtualizarLocalAsync(idWeb, Edicao("EDITADA", "010"), Rep010, DateTime.Now);
        var idNovo = await repo.InserirLocalAsync(new ClienteNovo("F", "52998224725", null, Edicao("NOVO", "010")), Rep010, DateTime.Now);

        // 000123 matches the edited customer and overwrites the local edit, while 000900 is
        // unknown and gets inserted, giving (1, 1).
        var (incluidos, atualizados) = await repo.AplicarAtualizacaoAsync([
            new Cliente { CodCliWeb = "000123", RazaoSocial = "WEB NOVA VERSAO", Repres = "010", CodCliAsix = "A9" },
            new Cliente { CodCliWeb = "000900", RazaoSocial = "OUTRO", Repres = "020" }]);
        Assert.Equal((1, 1), (incluidos, atualizados));
        var restaurado = await repo.ObterPorIdAsync(idWeb);
        Assert.Equal(("WEB NOVA VERSAO", SituacaoSincronizacao.Sincronizado), (restaurado!.RazaoSocial, restaurado.Situacao));
        // 000123 now has the code A9, so only 000900 is listed.
        Assert.Equal(["000900"], await repo.ListarCodigosSemAsixAsync());

        // Only rows still in Novo are deleted, and the web customer passed in the same list stays.
        await repo.ExcluirNovosAsync([idNovo, idWeb]);
        Assert.Null(await repo.ObterPorIdAsync(idNovo));
        Assert.NotNull(await repo.ObterPorIdAsync(idWeb));
    }

    /// <summary>
    /// A valid CPF, the same with a wrong last digit, eleven equal digits, a valid CNPJ and a wrong
    /// one, a CPF under type J, and no type.
    /// </summary>
    [Theory]
    [InlineData("F", "529.982.247-25", true)]
    [InlineData("F", "529.982.247-24", false)]
    [InlineData("F", "111.111.111-11", false)]
    [InlineData("J", "11.222.333/0001-81", true)]
    [InlineData("J", "11.222.333/0001-80", false)]
    [InlineData("J", "529.982.247-25", false)]
    [InlineData(null, "52998224725", false)]
    public void DocumentoConfereDigitosVerificadores(string? tipo, string documento, bool valido) =>
        Assert.Equal(valido, DocumentoService.DigitosVerificadoresValidos(tipo, documento));

    [Fact]
    public void DocumentoFormataParaWebENormaliza()
    {
        // The type letter is accepted in lower case.
        Assert.Equal("529.982.247-25", DocumentoService.FormatarParaWeb("f", "52998224725"));
        Assert.Equal("11.222.333/0001-81", DocumentoService.FormatarParaWeb("J", "11222333000181"));
        // Too few digits for the type throws instead of formatting.
        Assert.Throws<InvalidDataException>(() => DocumentoService.FormatarParaWeb("F", "123"));
        // With no type, the CNPJ's digits are returned, not the short CPF value.
        Assert.Equal("11222333000181", DocumentoService.Normalizar(null, "529", "11.222.333/0001-81"));
        Assert.Null(DocumentoService.Normalizar("F", "abc", null));
    }

    /// <summary>
    /// Partial input is formatted as far as it goes, and digits after the eleventh are dropped, so
    /// "(11) 98765-43210999" keeps 11987654321.
    /// </summary>
    [Theory]
    [InlineData("", "")]
    [InlineData("1", "(1")]
    [InlineData("1198", "(11) 98")]
    [InlineData("1133334444", "(11) 3333-4444")]
    [InlineData("(11) 98765-43210999", "(11) 98765-4321")]
    public void TelefoneFormataEnquantoDigita(string entrada, string esperado) =>
        Assert.Equal(esperado, TelefoneService.Formatar(entrada));
}
