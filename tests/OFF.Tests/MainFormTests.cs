/*
 * Covers the main screen's order list: the repository query behind it, header sorting, the action
 * text of each row, copying, cancelling and the PDF report. Pedido writes orders straight into the
 * local SQLite tables, and private members of MainForm are reached by reflection with Privado.
 * Sorting and action text run on a form that is never shown, while repository cases each use a new
 * database.
 */
using System.Data;
using System.Reflection;
using OFF.Forms;
using OFF.Models;
using OFF.Repositories;
using OFF.Services;
using PdfSharp.Pdf.IO;

namespace OFF.Tests;

public class MainFormTests
{
    static readonly SessaoUsuario Rep = new("ANA", "Ana", 3, "007");
    /// <summary>
    /// Static is included for TextoAcaoPedido, which is invoked with a null target.
    /// </summary>
    const BindingFlags Privado = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    /// <summary>Inserts an order row as the order screens leave it; returns its local id.</summary>
    static long Pedido(Data.SqliteConnectionFactory banco, string status, int diasAtras, string rep = "007", string cliente = "C1",
        string razao = "ALFA LTDA", string? web = null, bool comItem = false)
    {
        using var conexao = banco.CriarConexao();
        conexao.Open();
        using var comando = conexao.CreateCommand();
        // Both dates are today minus diasAtras at 10:00, stored as text, and each order gets a
        // random 32-hex-character uid.
        comando.CommandText = """
            INSERT INTO Pedidos (NumPed_Web, Cliente_Id_Local, Codigo_Cliente, Razao_Social_Cliente, Tipo_Pessoa_Cliente, Codigo_Representante,
              Usuario_Autenticado, Usuario_Operacao, Tipo_Venda_Codigo, Tipo_Venda_Descricao, Tabela_Codigo, Tabela_Percentual,
              Forma_Pagamento_Codigo, Forma_Pagamento_Descricao, CondPag_Codigo, CondPag_Descricao, Desconto_Percentual, Status,
              Data_Criacao_Local, Data_Alteracao_Local, Usuario_Ultima_Alteracao, Pedido_Uid)
            VALUES ($web, 1, $cliente, $razao, 'J', $rep, 'ANA', 'ANA', '01', 'VAREJO', '01', 0, 'BOLETO', 'BOLETO', '01', '30 DIAS', 0, $status,
              $data, $data, 'ANA', lower(hex(randomblob(16))));
            SELECT last_insert_rowid();
            """;
        // A missing web number is stored as NULL.
        comando.Parameters.AddWithValue("$web", (object?)web ?? DBNull.Value);
        comando.Parameters.AddWithValue("$cliente", cliente);
        comando.Parameters.AddWithValue("$razao", razao);
        comando.Parameters.AddWithValue("$rep", rep);
        comando.Parameters.AddWithValue("$status", status);
        comando.Parameters.AddWithValue("$data", DateTime.Today.AddDays(-diasAtras).AddHours(10).ToString("yyyy-MM-dd HH:mm:ss.fff"));
        // The INSERT returns no rows, so ExecuteScalar yields the SELECT's value, the new order's
        // id.
        var id = (long)comando.ExecuteScalar()!;
        if (comItem)
        {
            // Within this batch, last_insert_rowid() is the item just inserted, so the variation
            // (quantity 3, base price 10) belongs to it.
            comando.CommandText = """
                INSERT INTO Pedido_Itens (Pedido_Id_Local, Ordem, Item, Familia, Colecao, Data_Criacao_Local, Data_Alteracao_Local)
                VALUES ($id, 1, '123456', 'AN', 'C1', '2024-01-01', '2024-01-01');
                INSERT INTO Pedido_Item_Variacoes (Pedido_Item_Id_Local, Produto, Referencia_Normal, Preco_Base_Normal, Quantidade, Data_Alteracao_Local)
                VALUES (last_insert_rowid(), 'P1', 'R1', 10, 3, '2024-01-01');
                """;
            // The command is reused, so the earlier parameters stay attached and only $id is
            // added.
            comando.Parameters.AddWithValue("$id", id);
            comando.ExecuteNonQuery();
        }
        return id;
    }

    [Fact]
    public async Task Lista_de_pedidos_filtra_por_periodo_representante_status_e_pesquisa()
    {
        var banco = TestEnv.NovoBancoLocal();
        // Fixtures: a 60-day-old draft, a transferred order today with web number W123, a
        // 60-day-old transferred one, and another representative's order today.
        var rascunhoAntigo = Pedido(banco, "N", 60);
        var transferidoHoje = Pedido(banco, "T", 0, cliente: "C2", razao: "BETA ME", web: "W123");
        Pedido(banco, "T", 60);
        var outroRep = Pedido(banco, "F", 0, rep: "008");
        var repositorio = new PedidoLocalRepository(banco, new Configuration.InstalacaoConfigService());

        // Lists only today's period and returns local ids in the repository's order.
        async Task<long[]> Ids(SessaoUsuario sessao, string pesquisa = "", StatusPedido? status = null) =>
            (await repositorio.ListarResumosAsync(sessao, DateTime.Today, DateTime.Today, pesquisa, status)).Select(p => p.IdLocal).ToArray();

        // Drafts stay listed outside the period; other representatives only for the administrator.
        Assert.Equal([transferidoHoje, rascunhoAntigo], await Ids(Rep));
        // The old transferred order stays out for both sessions, while the old draft is listed.
        Assert.Equal([outroRep, transferidoHoje, rascunhoAntigo], await Ids(new SessaoUsuario("ADM", "Adm", 5, "016")));
        // Search matches the name ignoring case, and part of the web number.
        Assert.Equal([transferidoHoje], await Ids(Rep, "beta"));
        Assert.Equal([transferidoHoje], await Ids(Rep, "W12"));
        Assert.Equal([rascunhoAntigo], await Ids(Rep, status: StatusPedido.Rascunho));
        // An end date before the start is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => repositorio.ListarResumosAsync(Rep, DateTime.Today, DateTime.Today.AddDays(-1)));
    }

    [Fact]
    public void Cabecalho_da_grade_ordena_e_inverte_no_segundo_clique()
    {
        using var form = new MainForm();
        // Known rows for sorting: BETA 5, alfa 9, Gama 1.
        typeof(MainForm).GetField("_pedidos", Privado)!.SetValue(form, new List<PedidoResumo>
        {
            new() { IdLocal = 1, RazaoSocial = "BETA", TotalComIpi = 5 },
            new() { IdLocal = 2, RazaoSocial = "alfa", TotalComIpi = 9 },
            new() { IdLocal = 3, RazaoSocial = "Gama", TotalComIpi = 1 }
        });
        var grade = (DataGridView)typeof(MainForm).GetField("_dgvPedidos", Privado)!.GetValue(form)!;
        long[] Clicar(string coluna)
        {
            typeof(MainForm).GetMethod("DgvPedidos_ColumnHeaderMouseClick", Privado)!.Invoke(form,
                [grade, new DataGridViewCellMouseEventArgs(grade.Columns[coluna].Index, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0))]);
            return ((IEnumerable<PedidoResumo>)grade.DataSource).Select(p => p.IdLocal).ToArray();
        }

        // The name sort ignores case: alfa (2), BETA (1), Gama (3).
        Assert.Equal([2, 1, 3], Clicar("colRazaoSocial"));
        Assert.Equal(SortOrder.Ascending, grade.Columns["colRazaoSocial"].HeaderCell.SortGlyphDirection);
        Assert.Equal([3, 1, 2], Clicar("colRazaoSocial"));
        // Totals ascending 1, 5, 9 give 3, 1, 2, and the name column loses its glyph.
        Assert.Equal([3, 1, 2], Clicar("colTotalComIpi"));
        Assert.Equal(SortOrder.None, grade.Columns["colRazaoSocial"].HeaderCell.SortGlyphDirection);
        // A click on the spacing column keeps the current order.
        Assert.Equal([3, 1, 2], Clicar("colEspacoAcoesInicio"));
    }

    [Theory]
    [InlineData(StatusPedido.Rascunho, null, false, "PDF||COPIAR|CANCELAR")]
    [InlineData(StatusPedido.Digitado, null, false, "PDF||COPIAR|CANCELAR")]
    [InlineData(StatusPedido.Faturado, "W1", false, "PDF|E-MAIL|COPIAR|")]
    [InlineData(StatusPedido.Cancelado, null, false, "PDF||COPIAR|")]
    [InlineData(StatusPedido.Rascunho, null, true, "|||")]
    public void Botoes_da_linha_conforme_o_pedido(StatusPedido status, string? web, bool auxiliar, string esperado)
    {
        var pedido = new PedidoResumo { Status = status, NumeroWeb = web, Auxiliar = auxiliar ? new PedidoPa() : null };
        var texto = typeof(MainForm).GetMethod("TextoAcaoPedido", Privado)!;
        // An empty slot means no button. In these cases e-mail appears only for the invoiced order
        // with a web number, cancel only for draft and typed orders, and nothing at all for
        // auxiliary ones.
        Assert.Equal(esperado, string.Join("|", new[] { "colRelatorioPedido", "colEmailPedido", "colCopiarPedido", "colCancelarPedido" }.Select(c => (string)texto.Invoke(null, [pedido, c])!)));
    }

    [Fact]
    public async Task Copiar_e_cancelar_pela_grade()
    {
        var banco = TestEnv.NovoBancoLocal();
        var repositorio = new PedidoLocalRepository(banco, new Configuration.InstalacaoConfigService());
        var contexto = new ContextoAcesso(Rep);
        var origem = Pedido(banco, "T", 0, web: "W9", comItem: true);

        var copia = await repositorio.CopiarComoRascunhoAsync(origem, contexto, false);
        var resumo = (await repositorio.ListarResumosAsync(Rep, DateTime.Today, DateTime.Today)).Single(p => p.IdLocal == copia);
        Assert.Equal(StatusPedido.Rascunho, resumo.Status);
        Assert.Null(resumo.NumeroWeb);
        // The copy carries the item, so its total is not zero.
        Assert.Equal(32.34m, resumo.TotalComIpi);
        // A new uid makes the copy a separate order.
        Assert.NotEqual((await repositorio.ObterPorIdAsync(origem))!.PedidoUid, (await repositorio.ObterPorIdAsync(copia))!.PedidoUid);

        await repositorio.CancelarAsync(copia, contexto);
        Assert.Equal(StatusPedido.Cancelado, (await repositorio.ObterPorIdAsync(copia))!.Status);
        // The origin is transferred, outside the cancellable statuses.
        var erro = await Assert.ThrowsAsync<InvalidOperationException>(() => repositorio.CancelarAsync(origem, contexto));
        Assert.Equal("Somente pedidos em rascunho ou digitados podem ser cancelados.", erro.Message);
        // A profile 1 session for the same representative may neither cancel nor copy.
        var consulta = new ContextoAcesso(new SessaoUsuario("CON", "Consulta", 1, "007"));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => repositorio.CancelarAsync(Pedido(banco, "D", 0), consulta));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => repositorio.CopiarComoRascunhoAsync(origem, consulta, false));
    }

    [Fact]
    public async Task Relatorio_de_pedidos_em_pdf()
    {
        var banco = TestEnv.NovoBancoLocal();
        // The customer name mixes accented letters and an ampersand.
        Pedido(banco, "T", 0, razao: "AÇÚCAR & CIA");
        var dados = await new GestaoLocalRepository(banco).PedidosAsync(Rep, new FiltroGestao(DateTime.Today, DateTime.Today, "", "", "", 0));
        dados.Columns.Remove("Transmissão");
        var caminho = Path.Combine(TestEnv.Raiz, "pedidos.pdf");

        RelatorioConsultaPdfService.Gerar(dados, TipoRelatorioLocal.Pedidos, "Pedidos", "Período: hoje", caminho);

        // Import mode is enough to count pages.
        using var documento = PdfReader.Open(caminho, PdfDocumentOpenMode.Import);
        Assert.Equal(1, documento.PageCount);

        // Every button of the reports tab lies inside its group, so each report can be opened.
        using var form = new MainForm();
        var grupo = (Panel)typeof(MainForm).GetField("_pnlGrupoRelatorios", Privado)!.GetValue(form)!;
        // The button text is the failure message, naming any button that overflows the group.
        Assert.All(grupo.Controls.OfType<Button>(), botao => Assert.True(botao.Right <= grupo.ClientSize.Width, botao.Text));
    }
}
