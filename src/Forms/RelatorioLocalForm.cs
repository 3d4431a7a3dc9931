/*
 * Shows a report of prices, customers or charges read from the local database, filters its rows in
 * memory and exports the visible rows to PDF. Each search reloads the full table from the
 * repository, then copies into _visiveis only the rows that pass the text, city and representative
 * filters. The same load also records the filter summary and PDF options, so an export always
 * describes the last successful load and not the current text boxes. A failed load empties
 * _visiveis, so exporting is refused until a load succeeds.
 */
using OFF.Data; using OFF.Models; using OFF.Repositories; using System.Data; using System.Diagnostics; using System.IO;
using System.Linq; using System.Net.Http.Json;
using System.Windows.Forms;
using OFF.Services;
namespace OFF.Forms;
public sealed class RelatorioLocalForm : BaseForm
{
    private readonly TipoRelatorioLocal _tipo; private readonly SessaoUsuario _sessao;
    private readonly ComboBox _marca = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
    private readonly ComboBox _tabela = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 60 };
    private readonly CheckBox _ipi = new() { Text = "Incluir IPI", AutoSize = true };
    private readonly TextBox _pesquisa = new() { Width = 240, PlaceholderText = "Pesquisar nos dados" };
    private readonly TextBox _cidade = new() { Width = 160, PlaceholderText = "Cidade" };
    private readonly TextBox _representante = new() { Width = 100, PlaceholderText = "Representante" };
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells };
    private readonly Label _status = new() { Dock = DockStyle.Fill, AutoSize = true };
    private readonly FlowLayoutPanel _barra = new() { Dock = DockStyle.Fill, AutoSize = true, Padding = new(8) };
    /// <summary>
    /// _dados holds every row from the repository and _visiveis holds the filtered copy shown in
    /// the grid and exported.
    /// </summary>
    private DataTable _dados = new(), _visiveis = new(); private string _parametros = "", _filtrosAplicados = "";
    private OpcoesRelatorioPdf _opcoesPdf = new();
    private string Titulo => _tipo == TipoRelatorioLocal.Precos ? "Tabela de preço" : _tipo == TipoRelatorioLocal.Clientes ? "Clientes" : "Cobrança";
    public RelatorioLocalForm(TipoRelatorioLocal tipo, SessaoUsuario sessao)
    {
        _tipo = tipo; _sessao = sessao; Text = "Garriren Conecta - " + Titulo; WindowState = FormWindowState.Maximized; MinimumSize = new(950, 600);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.RowStyles.Add(new(SizeType.Percent, 100));
        layout.RowStyles.Add(new(SizeType.Absolute, 42));
        _marca.Items.AddRange(["Todas", "Garriren", "Bella Melrivik"]); _marca.SelectedIndex = 0;
        _tabela.Items.AddRange(["00", "05", "10", "15", "20"]); _tabela.SelectedIndex = 0;
        // The price report gets brand, table and tax controls. The other reports get a city box,
        // plus a representative box only for sessions allowed to see every representative.
        if (tipo == TipoRelatorioLocal.Precos) _barra.Controls.AddRange([new Label { Text = "Marca", AutoSize = true }, _marca, new Label { Text = "Tabela", AutoSize = true }, _tabela, _ipi]);
        else { _barra.Controls.Add(_cidade); if (sessao.PodeConsultarTodosRepresentantes) _barra.Controls.Add(_representante); }
        _barra.Controls.Add(_pesquisa); AdicionarBotao("Pesquisar", async () => await CarregarAsync()); AdicionarBotao("Visualizar PDF", () => Exportar(true)); AdicionarBotao("Salvar PDF", () => Exportar(false));
        layout.Controls.Add(_barra, 0, 0);
        layout.Controls.Add(_grid, 0, 1);
        layout.Controls.Add(_status, 0, 2);
        Controls.Add(layout);
        // The first load waits until the window is shown, so any error message has a visible
        // owner.
        Shown += async (_, _) => await CarregarAsync();
    }
    private void AdicionarBotao(string texto, Action acao)
    { var b = new Button { Text = texto, AutoSize = true, Height = 30 }; b.Click += (_, _) => acao(); _barra.Controls.Add(b); }
    private async Task CarregarAsync()
    {
        // Disabling the bar blocks a second search or export while the load is running.
        _barra.Enabled = false;
        UseWaitCursor = true;
        try
        {
            // The table item is parsed to a number, so "05" becomes 5. The items are all digits,
            // so the parse cannot fail.
            _dados = await new RelatorioLocalRepository(new SqliteConnectionFactory()).CarregarAsync(_tipo, _sessao, _marca.Text, int.Parse(_tabela.Text), _ipi.Checked);
            _parametros = _tipo == TipoRelatorioLocal.Precos ? $"Marca: {_marca.Text} | Tabela: {_tabela.Text} | {(_ipi.Checked ? "Com IPI" : "Sem IPI")}" : _sessao.PodeConsultarTodosRepresentantes ? "Todos os representantes" : "Representante: " + _sessao.CodRepr;
            _opcoesPdf = new() { Marca = _marca.Text, Tabela = _tabela.Text, IncluirIpi = _ipi.Checked, EmitidoPor = _sessao.CodRepr, Representante = _sessao.PodeConsultarTodosRepresentantes ? string.IsNullOrWhiteSpace(_representante.Text) ? "Todos" : _representante.Text.Trim() : _sessao.CodRepr + " - " + _sessao.Nome };
            // Empty parts are dropped before joining. For example, the price report with Todas,
            // table 05, no IPI and search "abc" gives "Marca: Todas | Tabela: 05 | Sem IPI |
            // Pesquisa: abc".
            _filtrosAplicados = string.Join(" | ", new[]{
                _parametros,
                string.IsNullOrWhiteSpace(_pesquisa.Text)?"":"Pesquisa: "+_pesquisa.Text.Trim(),
                _tipo==TipoRelatorioLocal.Precos || string.IsNullOrWhiteSpace(_cidade.Text)?"":"Cidade: "+_cidade.Text.Trim(),
                !_sessao.PodeConsultarTodosRepresentantes || string.IsNullOrWhiteSpace(_representante.Text)?"":"Representante: "+_representante.Text.Trim()}.Where(s=>s.Length>0));
        // Clone copies only the schema, so the filtered table keeps the same columns and types.
        _visiveis = _dados.Clone();
        // An empty search matches every row, because any text contains an empty string. The other
        // reports must have a Cidade column, or the lookup throws and the catch clears the grid.
        // The representative filter is an exact match after trimming, not a substring match.
        foreach (DataRow r in _dados.Rows)
            if (r.ItemArray.Any(v => (Convert.ToString(v) ?? "").Contains(_pesquisa.Text.Trim(), StringComparison.CurrentCultureIgnoreCase))
                && (_tipo == TipoRelatorioLocal.Precos || (Convert.ToString(r["Cidade"]) ?? "").Contains(_cidade.Text.Trim(), StringComparison.CurrentCultureIgnoreCase))
                && (_tipo == TipoRelatorioLocal.Precos || !_sessao.PodeConsultarTodosRepresentantes || string.IsNullOrWhiteSpace(_representante.Text) || Convert.ToString(r["Representante"])?.Trim() == _representante.Text.Trim()))
                _visiveis.ImportRow(r);
        _grid.DataSource = _visiveis;
        foreach (DataGridViewColumn c in _grid.Columns)
        {
            // Columns named Preço or starting with "Valor " show two decimals, and date columns
            // show day/month/year.
            if (c.Name == "Preço" || c.Name.StartsWith("Valor "))
                c.DefaultCellStyle.Format = "N2";
            if (c.ValueType == typeof(DateTime))
                c.DefaultCellStyle.Format = "dd/MM/yyyy";
        }
        // Only the charges report adds the sum of its visible "Valor em aberto" values, formatted
        // as currency.
        var abertoTotal = _tipo == TipoRelatorioLocal.Cobranca ? $" | Em aberto: {_visiveis.Rows.Cast<DataRow>().Sum(r => Convert.ToDecimal(r["Valor em aberto"])):C2}" : "";
        _status.Text = $"{_visiveis.Rows.Count} registro(s){abertoTotal}\n"
            + "Dados da base local. Use Atualizar na tela principal para receber dados recentes da web.";
        }
        catch (Exception ex) { _visiveis = new(); _grid.DataSource = null; _status.Text = "Não foi possível carregar o relatório."; MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { _barra.Enabled = true; UseWaitCursor = false; }
    }
    private void Exportar(bool visualizar)
    {
        if (_visiveis.Rows.Count == 0) { MessageBox.Show(this, "Nenhum registro para exportar.", Text); return; }
        try { string caminho;
            // A new GUID in the temp file name keeps each preview file separate from earlier ones.
            if (visualizar) caminho = Path.Combine(Path.GetTempPath(), $"Garriren-{_tipo}-{Guid.NewGuid():N}.pdf");
            else { using var dialog = new SaveFileDialog { Filter = "PDF|*.pdf", FileName = $"{_tipo}-{DateTime.Today:yyyy-MM-dd}.pdf" }; if (dialog.ShowDialog(this) != DialogResult.OK) return; caminho = dialog.FileName; }
            // Exports the default view, so the PDF follows any sort applied in the grid. It
            // receives the filters and options saved by the last load.
            RelatorioConsultaPdfService.Gerar(_visiveis.DefaultView.ToTable(), _tipo, Titulo, _filtrosAplicados, caminho, _opcoesPdf);
            if (visualizar) Process.Start(ArquivoExterno.Abrir(caminho));
            else MessageBox.Show(this, "PDF salvo com sucesso.", Text); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
}
