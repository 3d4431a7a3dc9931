/*
 * Shows a client's open installments in a read-only grid, with overdue rows in bold red. A header
 * strip and a summary line give the overdue count and the total overdue amount. A drop-down lists
 * every value of TratativaFinanceiraPedido by its description, so the user can choose how to
 * handle the order. Confirm closes the form with OK and cancel closes it with Cancel. The caller
 * then reads TratativaSelecionada.
 */
using System.Drawing;
using OFF.Models;

namespace OFF.Forms;

public sealed class AlertaFinanceiroPedidoForm : Form
{
    private readonly ComboBox _cboTratativa=new();

    /// <summary>
    /// Throws instead of returning a default when no option is selected. The constructor always
    /// preselects one, so this only fails if the selection is cleared.
    /// </summary>
    public TratativaFinanceiraPedido TratativaSelecionada => _cboTratativa.SelectedItem is OpcaoTratativa o ? o.Tratativa : throw new InvalidOperationException("Selecione a tratativa financeira.");

    public AlertaFinanceiroPedidoForm(ResumoFinanceiroCliente resumo, TratativaFinanceiraPedido? tratativaPadrao=null, bool confirmacaoFinal=false)
    {
        ArgumentNullException.ThrowIfNull(resumo);
        Text = confirmacaoFinal? "Garriren Conecta - Confirmação financeira" : "Garriren Conecta - Situação financeira do cliente";
        StartPosition=FormStartPosition.CenterParent; MinimumSize=new Size(760,460); Size=new Size(900,540); BackColor=Color.FromArgb(243,244,246); Font=new Font("Segoe UI",9F);
        var faixa=new Label{Dock=DockStyle.Top,Height=62,Padding=new Padding(22,12,0,0),BackColor=Color.FromArgb(32,33,36),ForeColor=Color.White,Font=new Font("Segoe UI",15F,FontStyle.Bold),Text=resumo.PossuiVencidas?$"CLIENTE COM {resumo.Vencidas.Count:N0} PARCELA(S) VENCIDA(S)":"PARCELAS DO CLIENTE"};
        var grid=CriarGrid();
        // Rows are added positionally rather than through data binding. The value order here must
        // match the column order set in CriarGrid.
        foreach (var p in resumo.ParcelasEmAberto.Select(p=>new LinhaParcela(p.Vencida,p.Documento,p.ParcelaExibicao,p.Vencimento,p.Situacao,p.ValorEmAberto)).ToList())
        {
            // Rows.Add returns the new row's index, which is used to style that same row.
            var i=grid.Rows.Add(p.Documento,p.Parcela,p.Vencimento,p.Situacao,p.ValorEmAberto);
            if(p.Vencida)
            {
                grid.Rows[i].DefaultCellStyle.ForeColor=Color.FromArgb(220,38,38);
                grid.Rows[i].DefaultCellStyle.Font=new Font(grid.Font,FontStyle.Bold);
            }
        }
        var painel=new Panel{Dock=DockStyle.Bottom,Height=160,BackColor=Color.White};
        var resumoTexto=new Label{Location=new Point(20,14),Size=new Size(500,42),ForeColor=resumo.PossuiVencidas?Color.FromArgb(185,28,28):Color.FromArgb(55,65,81),Font=new Font("Segoe UI",10F,FontStyle.Bold),Text=$"Vencidas: {resumo.Vencidas.Count:N0}  |  "+$"Total vencido: {resumo.TotalVencido:C2}"};
        _cboTratativa.Location=new Point(20,74); _cboTratativa.Size=new Size(430,30); _cboTratativa.DropDownStyle=ComboBoxStyle.DropDownList; _cboTratativa.DisplayMember="Descricao";
        var opcoes=Enum.GetValues<TratativaFinanceiraPedido>().Select(t=>new OpcaoTratativa(t,t.ObterDescricao())).ToList();
        _cboTratativa.Items.AddRange(opcoes.Cast<object>().ToArray());
        // When tratativaPadrao is null or matches no option, the first enum value is selected.
        _cboTratativa.SelectedItem = opcoes.FirstOrDefault(o=>o.Tratativa==tratativaPadrao) ?? opcoes[0];
        var btnConfirmar=CriarBotao("CONFIRMAR E CONTINUAR",0,0,210,Color.FromArgb(196,160,100),Color.FromArgb(32,33,36));
        var btnCancelar=CriarBotao("CANCELAR",0,0,120,Color.FromArgb(37,39,42),Color.White);
        btnConfirmar.Margin = new Padding(5); btnCancelar.Margin = new Padding(5);
        btnConfirmar.Click += (_,_)=>{DialogResult=DialogResult.OK;Close();};
        btnCancelar.Click += (_,_)=>{DialogResult=DialogResult.Cancel;Close();};
        var botoes=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=48,FlowDirection=FlowDirection.RightToLeft,Padding=new Padding(5,1,15,1)};
        // With RightToLeft flow, the first control added (CANCELAR) sits at the right edge and
        // CONFIRMAR sits to its left.
        botoes.Controls.AddRange(new Control[]{btnCancelar,btnConfirmar});
        painel.Controls.AddRange(new Control[]{resumoTexto,_cboTratativa,botoes});
        // WinForms docks the last-added controls first, so the top strip and bottom panel take
        // their space before the grid. The grid was added first, so it is laid out last and fills
        // what remains.
        Controls.Add(grid); Controls.Add(painel); Controls.Add(faixa); AcceptButton=btnConfirmar; CancelButton=btnCancelar;
    }

    private static DataGridView CriarGrid()
    {
        var g=new DataGridView{Dock=DockStyle.Fill,AutoGenerateColumns=false,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AllowUserToResizeRows=false,ReadOnly=true,RowHeadersVisible=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,BackgroundColor=Color.White,BorderStyle=BorderStyle.None,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill};
        // The fill weights add up to 100, so each column gets roughly that percentage of the
        // width; for example, Situação gets about 37%. The date format applies to the Vencimento
        // column and C2 applies to the amount column.
        g.Columns.AddRange([Coluna("Documento","Documento",18),Coluna("Parcela","Parcela",10),Coluna("Vencimento","Vencimento",15,"dd/MM/yyyy"),Coluna("Situação","Situacao",37),Coluna("Em aberto","ValorEmAberto",20,"C2")]);
        return g;
    }

    /// <summary>
    /// A null format becomes an empty string, so the cell values are shown without formatting.
    /// </summary>
    private static DataGridViewTextBoxColumn Coluna(string titulo,string propriedade,float peso,string? formato=null)=>new(){HeaderText=titulo,DataPropertyName=propriedade,FillWeight=peso,DefaultCellStyle=new DataGridViewCellStyle{Format=formato ?? ""}};
    private static Button CriarBotao(string texto,int x,int y,int largura,Color fundo,Color textoCor)=>new(){Location=new Point(x,y),Size=new Size(largura,36),Text=texto,BackColor=fundo,ForeColor=textoCor,FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",9F,FontStyle.Bold),UseVisualStyleBackColor=false};
    private sealed record OpcaoTratativa(TratativaFinanceiraPedido Tratativa,string Descricao);
    /// <summary>
    /// Projection of each open installment into just the fields the grid displays, plus the overdue
    /// flag used for styling.
    /// </summary>
    private sealed record LinhaParcela(bool Vencida,string Documento,string Parcela,DateTime Vencimento,string Situacao,decimal ValorEmAberto);
}
