/*
 * Stores per-user filter preferences as JSON and uses them to seed a query window that lists local
 * orders or inactive clients, with PDF export for the order report. Preferences are read when the
 * window is built and rewritten on request with the current control values. A search runs when the
 * window is shown, from a button, or on Enter in any toolbar control, and it fills a shared
 * DataTable that the export then copies. A separate dialog lists the items removed from an order,
 * with their total and quantity.
 */
using System.Data;
using OFF.Data;
using OFF.Models;
using OFF.Repositories;
using OFF.Services;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace OFF.Forms;

public static class PreferenciasGestaoStore
{
    /// <summary>
    /// The file name is the uppercase hex SHA-256 of the trimmed, upper-invariant user name, so "
    /// abc " and "ABC" share one file under the Gestao folder.
    /// </summary>
    private static string Caminho(string usuario) => Path.Combine(Configuration.CaminhosApp.PastaConfig,
        "Gestao", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(usuario.Trim().ToUpperInvariant()))) + ".json");

    public static PreferenciasGestao Ler(string usuario)
    {
        var caminho = Caminho(usuario);
        // A missing file and a JSON null both give the same default record; malformed JSON throws
        // to the caller.
        if (!File.Exists(caminho)) return new PreferenciasGestao(30, 20, 30, "", "", 0);
        return JsonSerializer.Deserialize<PreferenciasGestao>(File.ReadAllText(caminho)) ?? new PreferenciasGestao(30, 20, 30, "", "", 0);
    }

    public static void Salvar(string usuario, PreferenciasGestao valor)
    {
        var caminho = Caminho(usuario);
        Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
        // The write goes to a uniquely named temp file that is then moved over the target, so a
        // failed write leaves the previous preferences intact; the finally block removes the temp
        // file if the move never happened.
        var temporario = caminho + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporario, JsonSerializer.Serialize(valor));
            File.Move(temporario, caminho, true);
        }
        finally { if (File.Exists(temporario)) File.Delete(temporario); }
    }
}

public sealed class GestaoPedidosForm : BaseForm
{
    private readonly SessaoUsuario _sessao;
    private readonly string _usuario, _atualizacao;
    /// <summary>
    /// Mode 0 is the order report by creation date, 1 lists clients without purchases, and 2 lists
    /// orders awaiting billing.
    /// </summary>
    private readonly int _modo;
    private readonly DateTimePicker _de = new() { Format=DateTimePickerFormat.Short, Width=115 }, _ate = new() { Format=DateTimePickerFormat.Short, Width=115 };
    private readonly TextBox _cliente = new() { PlaceholderText="Cliente / razão social", Width=180 }, _cidade = new() { PlaceholderText="Cidade", Width=130 }, _uf = new() { PlaceholderText="UF", MaxLength=2, Width=45 };
    private readonly ComboBox _teor = new() { DropDownStyle=ComboBoxStyle.DropDownList, Width=120 };
    private readonly NumericUpDown _dias = new() { Minimum=1, Maximum=3650, Width=65 };
    private readonly FlowLayoutPanel _barra = new() { Dock=DockStyle.Fill, AutoSize=true, Padding=new(8) };
    private readonly DataGridView _grid = new() { Dock=DockStyle.Fill, ReadOnly=true, AllowUserToAddRows=false, AllowUserToDeleteRows=false, AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.DisplayedCells };
    private readonly Label _status = new() { Dock=DockStyle.Fill, AutoSize=true, Padding=new(8) };
    /// <summary>
    /// Replaced on every search and read by Exportar, so an export always reflects the last
    /// completed search.
    /// </summary>
    private DataTable _dados = new();
    private string _filtros = "";

    public GestaoPedidosForm(SessaoUsuario sessao, string usuario, int modo, string atualizacao)
    {
        _sessao=sessao; _usuario=usuario; _modo=modo; _atualizacao=atualizacao;
        Text="Garriren Conecta - "+Titulo; Width=1200; Height=700; MinimumSize=new(850,500);
        var pref = PreferenciasGestaoStore.Ler(usuario);
        // A period of N days ends today and starts N-1 days back: with Periodo 30 on the 31st, the
        // start is the 2nd.
        _de.Value = DateTime.Today.AddDays(-Math.Clamp(pref.Periodo,1,3650)+1); _ate.Value = DateTime.Today;
        _cidade.Text=pref.Cidade; _uf.Text=pref.UF; _teor.Items.AddRange(["Todos os teores","Baixo teor","Teor normal"]); _teor.SelectedIndex=Math.Clamp(pref.Teor,0,2);
        _dias.Value=Math.Clamp(modo==1?pref.DiasCompra:pref.DiasFaturamento,1,3650);
        // Mode 0 filters by a creation date range and a client; the other modes use a single day
        // count instead.
        if(modo==0) _barra.Controls.AddRange([new Label{Text="Data de criação",AutoSize=true},_de,_ate,_cliente]);
        else _barra.Controls.AddRange([new Label{Text=modo==1?"Dias sem comprar":"Dias desde a transmissão",AutoSize=true},_dias]);
        _barra.Controls.AddRange([_cidade,_uf]); if(modo!=1) _barra.Controls.Add(_teor);
        Botao("Pesquisar", async()=>await CarregarAsync());
        // Re-reading the stored record and applying `with` keeps the fields of other modes
        // unchanged. Periodo is stored as an inclusive day count, so the 1st to the 30th saves 30.
        Botao("Salvar preferências", ()=>{try{var pref=PreferenciasGestaoStore.Ler(usuario);PreferenciasGestaoStore.Salvar(usuario,pref with{Cidade=_cidade.Text.Trim(),UF=_uf.Text.Trim(),Teor=_teor.SelectedIndex,DiasCompra=modo==1?(int)_dias.Value:pref.DiasCompra,DiasFaturamento=modo==2?(int)_dias.Value:pref.DiasFaturamento,Periodo=modo==0?Math.Clamp((_ate.Value.Date-_de.Value.Date).Days+1,1,3650):pref.Periodo});MessageBox.Show(this,"Preferências salvas para este usuário neste computador.",Text);}catch(Exception ex){MessageBox.Show(this,ex.Message,Text);}});
        if(modo==0){Botao("Visualizar PDF",()=>Exportar(true));Botao("Salvar PDF",()=>Exportar(false));}
        var layout = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=1, RowCount=3 };
        layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.RowStyles.Add(new(SizeType.Percent,100));
        layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.Controls.Add(_barra,0,0);
        layout.Controls.Add(_grid,0,1);
        layout.Controls.Add(_status,0,2);
        Controls.Add(layout);
        // This runs after the buttons are added, so Enter on a focused button also starts a
        // search; SuppressKeyPress stops the key from reaching the control.
        foreach(Control c in _barra.Controls)c.KeyDown+=async(_,e)=>{if(e.KeyCode==Keys.Enter){e.SuppressKeyPress=true;await CarregarAsync();}};
        Shown+=async(_,_)=>await CarregarAsync();
    }
    private string Titulo => _modo switch{1=>"Clientes sem comprar",2=>"Pedidos aguardando faturamento",_=>"Relatório de pedidos"};
    private void Botao(string texto, Action acao){var b=new Button{Text=texto,AutoSize=true};b.Click+=(_,_)=>acao();_barra.Controls.Add(b);}
    private async Task CarregarAsync()
    {
        // The disabled toolbar acts as a reentrancy guard: a click or Enter during a running query
        // returns here, and finally re-enables the toolbar.
        if(!_barra.Enabled)return;
        _barra.Enabled=false;
        try
        {
            var repo=new GestaoLocalRepository(new());
            // Mode 1 queries clients by day count, city and UF. Otherwise orders are queried with
            // the full filter, and the day limit is passed only in mode 2 (null in mode 0).
            _dados=_modo==1?await repo.ClientesAsync(_sessao,(int)_dias.Value,_cidade.Text,_uf.Text):await repo.PedidosAsync(_sessao,new(_de.Value.Date,_ate.Value.Date,_cliente.Text,_cidade.Text,_uf.Text,_teor.SelectedIndex),_modo==2?(int)_dias.Value:null);
            if(_modo==2)
            {
                _dados.Columns.Add("Dias aguardando",typeof(int));
                // The wait is today minus the transmission date, so an order transmitted five days
                // ago shows 5; an unparseable date shows 0.
                foreach(DataRow r in _dados.Rows)r["Dias aguardando"]=GestaoLocalRepository.DataValida(Convert.ToString(r["Transmissão"])??"") is DateTime dt?(DateTime.Today-dt.Date).Days:0;
            }
            // The N2 format applies only when the result has that column.
            _grid.DataSource=_dados; var valor=_grid.Columns["Valor com IPI"]; if(valor is not null)valor.DefaultCellStyle.Format="N2";
            // The text is built from the control values at search time and becomes the PDF
            // subtitle.
            _filtros=$"{(_sessao.PodeConsultarTodosRepresentantes?"Todos os representantes":"Representante: "+_sessao.CodRepr)} | Criação: {_de.Value:dd/MM/yyyy} a {_ate.Value:dd/MM/yyyy} | Cliente: {_cliente.Text} | Cidade: {_cidade.Text} | UF: {_uf.Text} | {_teor.Text}";
            _status.Text=$"{_dados.Rows.Count} registro(s). {_atualizacao}\n"+(_modo==1?"Última compra/nota do cadastro sincronizado e transmissões locais. Sem data não comprova ausência de histórico.":"Somente pedidos disponíveis neste computador. A data de transmissão é a referência de entrada. Totais não representam faturamento.");
        }
        catch(Exception ex){_dados=new(); _grid.DataSource=null; _status.Text="Consulta indisponível."; MessageBox.Show(this,ex.Message,Text);}
        finally{_barra.Enabled=true;}
    }
    private void Exportar(bool visualizar)
    {
        // Nothing is generated for an empty result.
        if(_dados.Rows.Count==0){MessageBox.Show(this,"Nenhum registro para exportar.",Text);return;}
        try
        {
            // Preview writes to a unique temp file. Saving replaces that path with the user's
            // choice, and cancelling the dialog returns before anything is generated.
            var caminho=Path.Combine(Path.GetTempPath(),"FCO-pedidos-"+Guid.NewGuid().ToString("N")+".pdf");
            if(!visualizar)
            {
                using var dialogo=new SaveFileDialog{Filter="PDF|*.pdf",FileName="Relatório de pedidos.pdf"};
                if(dialogo.ShowDialog(this)!=DialogResult.OK)return;
                caminho=dialogo.FileName;
            }
            // Working on a copy leaves the grid's table untouched. Removing Transmissão or reading
            // Data throws if that column is absent, and the catch below reports it.
            var pdf=_dados.Copy();
            pdf.Columns.Remove("Transmissão");
            // Dates are reformatted as dd/MM/yyyy, and unparseable values become empty.
            foreach(DataRow r in pdf.Rows)r["Data"]=GestaoLocalRepository.DataValida(Convert.ToString(r["Data"])??"")?.ToString("dd/MM/yyyy")??"";
            RelatorioConsultaPdfService.Gerar(pdf,TipoRelatorioLocal.Pedidos,Titulo,_filtros+" | "+_atualizacao+" | Pedidos locais; inclui rascunhos e cancelados identificados pelo status.",caminho);
            // The path is passed through ArquivoExterno.Abrir and the result is handed to
            // Process.Start.
            if(visualizar)System.Diagnostics.Process.Start(ArquivoExterno.Abrir(caminho));
            else MessageBox.Show(this,"PDF salvo.",Text);
        }catch(Exception ex){MessageBox.Show(this,ex.Message,Text);}
    }
}
/// <summary>
/// A modal notice listing the descriptions of the removed items, their total value with IPI and the
/// quantity removed.
/// </summary>
public sealed class ItensObsoletosRemovidosForm : Form
{
    public ItensObsoletosRemovidosForm(ResultadoRemocaoObsoletos resultado)
    {
        System.ArgumentNullException.ThrowIfNull(resultado);
        Text="Garriren Conecta - Itens retirados do pedido";
        StartPosition=FormStartPosition.CenterParent;
        MinimumSize=new(840,460);
        Size=new(1020,600);
        BackColor=Color.FromArgb(243,244,246);
        Font=new("Segoe UI",9F);
        var aviso=new Label
        {
            Dock=DockStyle.Top,
            Height=70,
            Padding=new(22,12,20,0),
            BackColor=Color.FromArgb(32,33,36),
            ForeColor=Color.White,
            Font=new("Segoe UI",14F,FontStyle.Bold),
            Text="OS ITENS ABAIXO ESTÃO FORA DE LINHA E FORAM REMOVIDOS DO PEDIDO\n"+
                "O pedido foi recalculado automaticamente."
        };
        var itens=new ListBox
        {
            Dock=DockStyle.Fill,
            BorderStyle=BorderStyle.None,
            Font=new("Segoe UI",10F),
            DataSource=resultado.Itens.Select(static i=>i.Descricao).ToList()
        };
        var rodape=new Panel
        {
            Dock=DockStyle.Bottom,
            Height=84,
            BackColor=Color.White
        };
        var total=new Label
        {
            Location=new(20,15),
            AutoSize=true,
            Font=new("Segoe UI",10F,FontStyle.Bold),
            ForeColor=Color.FromArgb(185,28,28),
            Text=$"Total de {resultado.ValorTotalComIpi:C2} dos itens removidos  |  "+
                $"Quantidade removida: {resultado.Quantidade:N0}"
        };
        var entendi=new Button
        {
            Anchor=AnchorStyles.Right|AnchorStyles.Bottom,
            Location=new(840,40),
            Size=new(150,34),
            Text="ENTENDI",
            BackColor=Color.FromArgb(196,160,100),
            ForeColor=Color.FromArgb(32,33,36),
            FlatStyle=FlatStyle.Flat,
            Font=new("Segoe UI",9F,FontStyle.Bold),
            UseVisualStyleBackColor=false
        };
        entendi.Click+=(_,_)=>{DialogResult=DialogResult.OK;Close();};
        rodape.Controls.AddRange([total,entendi]);
        // WinForms docks controls in reverse order of addition, so the later-added top banner and
        // footer claim their edges first and the list fills the space between them.
        Controls.Add(itens);
        Controls.Add(rodape);
        Controls.Add(aviso);
        // Enter presses ENTENDI, which sets DialogResult to OK before closing.
        AcceptButton=entendi;
    }
}
