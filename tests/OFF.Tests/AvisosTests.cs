/*
 * Exercises notices end to end: rows written through the web repository are copied into the local
 * database by AvisoSyncService, then listed, marked read and counted per user. The edit form is
 * driven through its own controls, and its saved record and RTF formatting are read back. Every
 * notice starts yesterday, so none is waiting to begin.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using OFF.Data;
using OFF.Forms;
using OFF.Models;
using OFF.Repositories;
using OFF.Services;

namespace OFF.Tests;

public class AvisosTests
{
    /// <summary>
    /// Midnight yesterday. One hour later, the end date of the ended notice, is already past
    /// whenever the test runs.
    /// </summary>
    static readonly DateTime Ontem = DateTime.Today.AddDays(-1);

    /// <summary>
    /// Id 0 is passed before insertion, and the ids used afterwards are those InserirAsync returns.
    /// A null end date and the active flag keep the notice current unless a test changes them.
    /// </summary>
    static Aviso Novo(string titulo, string? codRepr, int prioridade = 1, string? rtf = null) =>
        new(0, titulo, "Mensagem " + titulo, codRepr, prioridade, Ontem, null, true, DateTime.Now, false, rtf);

    [Fact]
    public async Task Aviso_publicado_na_web_chega_ao_representante_e_e_marcado_lido()
    {
        var web = new AvisoWebRepository(new SqlConnectionFactory(TestEnv.NovoBancoWeb()));
        var local = new AvisoLocalRepository(TestEnv.NovoBancoLocal());
        var geral = await web.InserirAsync(Novo("Geral", null));
        var meu = await web.InserirAsync(Novo("Meu", "007"));
        await web.InserirAsync(Novo("Outro", "008", 3));
        var inativo = await web.InserirAsync(Novo("Inativo", null));
        await web.DefinirAtivoAsync(inativo, false);
        await web.InserirAsync(Novo("Encerrado", null) with { DataFim = Ontem.AddHours(1) });
        // Same IdWeb, so "Meu" is replaced in place and its id now holds the urgent title,
        // priority 3 and an RTF body.
        await web.AtualizarAsync(Novo("Urgente", "007", 3, @"{\rtf1 Mensagem Urgente}") with { IdWeb = meu });
        // One row each for "Urgente" and "Geral" shows the update added no second row.
        Assert.Equal(2, (await web.ListarTodosAsync()).Count(a => a.Titulo is "Urgente" or "Geral"));

        // The sync brings the general notices and the representative's own; inactive and ended
        // ones stay out of the current list.
        Assert.Equal(4, await new AvisoSyncService(web, local).SincronizarAsync("007"));
        // The sync's count of 4 is every notice except the one for 008, the inactive and ended
        // ones included. Listing takes a user name because read marks are kept per user, and
        // "Urgente" (priority 3) comes before "Geral" (priority 1).
        var vigentes = await local.ListarVigentesAsync("ANA");
        Assert.Equal(["Urgente", "Geral"], vigentes.Select(a => a.Titulo));
        Assert.Equal((meu, Ontem, @"{\rtf1 Mensagem Urgente}", false), (vigentes[0].IdWeb, vigentes[0].DataInicio, vigentes[0].MensagemRtf, vigentes[0].Lido));

        await local.MarcarComoLidoAsync(meu, "ANA");
        // A repeated mark must not fail or change the counts.
        await local.MarcarComoLidoAsync(meu, "ANA");
        Assert.Equal([true, false], (await local.ListarVigentesAsync("ANA")).Select(a => a.Lido));
        // ANA has only "Geral" unread, while BIA read nothing, so both current notices count for
        // her.
        Assert.Equal((1, 2), (await local.ContarNaoLidosAsync("ANA"), await local.ContarNaoLidosAsync("BIA")));
        Assert.Equal(geral, vigentes[1].IdWeb);
    }

    /// <summary>
    /// Flattens a control tree depth first, each parent before its children, so the assertions
    /// follow the form's own control order.
    /// </summary>
    static IEnumerable<Control> Todos(Control pai) => pai.Controls.Cast<Control>().SelectMany(c => Todos(c).Prepend(c));

    [Fact]
    public void Edicao_mostra_o_aviso_alterna_negrito_e_salva_com_o_mesmo_id()
    {
        // The text is "aviso importante" (16 characters, "importante" at 6–15) with only
        // "importante" bold, and the notice is inactive with an end date.
        var aviso = new Aviso(42, "Título", "aviso importante", "007", 2, Ontem, Ontem.AddDays(5), false, Ontem, false,
            @"{\rtf1\ansi\deff0{\fonttbl{\f0 Arial;}}\f0 aviso \b importante\b0\par}");
        using var form = new AvisoEdicaoForm([new RepresentanteCadastro("007", "Ana", true), new RepresentanteCadastro("009", "Inativo", false)], aviso);
        form.Show();
        Application.DoEvents();
        var controles = Todos(form).ToList();
        var editor = controles.OfType<RichTextBox>().Single();
        // RichTextBox does not derive from TextBox, so only title, representative and priority
        // match; priority 2 shows as "IMPORTANTE".
        Assert.Equal(["Título", "007 - Ana", "IMPORTANTE"], controles.Where(c => c is TextBox || c is ComboBox).Select(c => c.Text));
        Assert.True(controles.OfType<DateTimePicker>().Last().Checked);
        editor.Select(7, 1);
        Assert.True(editor.SelectionFont.Bold);

        // Bold goes on when part of the selection lacks it and comes off when all of it has it.
        var negrito = controles.OfType<Button>().Single(b => b.Text == "N");
        // Positions 0–5 are plain, so this click bolds the whole range.
        editor.Select(0, 16);
        negrito.PerformClick();
        editor.Select(0, 1);
        Assert.True(editor.SelectionFont.Bold);
        // All 16 characters are now bold, so this click clears bold, position 7 included.
        editor.Select(0, 16);
        negrito.PerformClick();
        editor.Select(7, 1);
        Assert.False(editor.SelectionFont.Bold);
        editor.Select(6, 10);
        negrito.PerformClick();

        // SALVAR answers only the left mouse click.
        var salvar = controles.OfType<Button>().Single(b => b.Text == "SALVAR");
        // OnMouseClick is protected, so reflection raises it with a left-button event.
        typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(salvar, [new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)]);
        var salvo = form.AvisoEditado!;
        Assert.Equal((42L, "007", 2, false, Ontem.AddDays(5)), (salvo.IdWeb, salvo.CodRepr, salvo.Prioridade, salvo.Ativo, salvo.DataFim));
        using var exibido = new RichTextBox();
        // A separate box reads the saved RTF: "a" at 0 stays plain, "m" at 7 is bold.
        exibido.Rtf = salvo.MensagemRtf;
        exibido.Select(0, 1);
        Assert.False(exibido.SelectionFont.Bold);
        exibido.Select(7, 1);
        Assert.True(exibido.SelectionFont.Bold);

        // A target that is no longer an active representative is added to the list and kept.
        using var inativo = new AvisoEdicaoForm([new RepresentanteCadastro("009", "Inativo", false)], aviso with { CodRepr = "009", Prioridade = 3 });
        inativo.Show();
        Application.DoEvents();
        Assert.Equal(["009", "URGENTE"], Todos(inativo).OfType<ComboBox>().Select(c => c.Text));
    }
}
