/*
 * Shows a fixed-size modal warning that the local base is out of date, with the last update time
 * and three choices: update now, continue anyway or cancel. Each button goes through Encerrar,
 * which records the chosen action and closes the form with a DialogResult. After ShowDialog
 * returns, the caller reads AcaoSelecionada to find out which choice was made.
 */
using System.Drawing;

namespace OFF.Forms;

public sealed class AlertaBaseDesatualizadaForm : Form
{
    /// <summary>
    /// If the window is closed without pressing a button, this keeps the enum's default value.
    /// </summary>
    public AcaoBaseDesatualizada AcaoSelecionada { get; private set; }

    public AlertaBaseDesatualizadaForm(DateTime? ultimaAtualizacao)
    {
        Text = "Garriren Conecta - Base desatualizada";
        StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox=false; MinimizeBox=false; ShowInTaskbar=false; ClientSize = new Size(560,220);
        BackColor=Color.White; Font=new Font("Segoe UI",9F);
        var titulo=new Label{AutoSize=false,Location=new Point(28,24),Size=new Size(504,30),Font=new Font("Segoe UI",15F,FontStyle.Bold),ForeColor=Color.FromArgb(32,33,36),Text="A BASE LOCAL ESTÁ DESATUALIZADA"};
        // A null date, meaning no update has ever been done, is shown as "ainda não realizada"
        // instead of a timestamp.
        var data = ultimaAtualizacao.HasValue ? ultimaAtualizacao.Value.ToString("dd/MM/yyyy HH:mm") : "ainda não realizada";
        var msg=new Label{AutoSize=false,Location=new Point(30,66),Size=new Size(500,65),ForeColor=Color.FromArgb(75,85,99),Text=$"Última atualização: {data}.\nPreços, produtos, clientes e parcelas podem divergir quando o pedido for finalizado."};
        var atualizar=CriarBotao("ATUALIZAR AGORA",28,156,160,Color.FromArgb(196,160,100),Color.FromArgb(32,33,36));
        var continuar=CriarBotao("CONTINUAR",198,156,160,Color.FromArgb(86,88,92),Color.White);
        var cancelar=CriarBotao("CANCELAR",368,156,164,Color.FromArgb(37,39,42),Color.White);
        atualizar.Click += (_,_)=>Encerrar(AcaoBaseDesatualizada.Atualizar);
        continuar.Click += (_,_)=>Encerrar(AcaoBaseDesatualizada.Continuar);
        cancelar.Click += (_,_)=>Encerrar(AcaoBaseDesatualizada.Cancelar);
        Controls.AddRange(new Control[]{titulo,msg,atualizar,continuar,cancelar});
        // Enter triggers the update choice and Esc triggers the cancel choice.
        AcceptButton=atualizar; CancelButton=cancelar;
    }

    private void Encerrar(AcaoBaseDesatualizada acao)
    {
        AcaoSelecionada = acao;
        // Atualizar and Continuar both return OK, so callers must check AcaoSelecionada to tell
        // them apart.
        DialogResult = acao == AcaoBaseDesatualizada.Cancelar ? DialogResult.Cancel : DialogResult.OK;
        Close();
    }

    private static Button CriarBotao(string texto,int x,int y,int largura,Color fundo,Color textoCor) =>
        new(){Location=new Point(x,y),Size=new Size(largura,38),Text=texto,BackColor=fundo,ForeColor=textoCor,FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",9F,FontStyle.Bold),UseVisualStyleBackColor=false};
}
