/*
 * Gives derived forms the executable's icon, extracted once and shared.
 */
namespace OFF.Forms;

public class BaseForm : Form
{
    private static readonly Icon IconeAplicacao = Icon.ExtractAssociatedIcon(Application.ExecutablePath)!;

    protected BaseForm()
    {
        Icon = IconeAplicacao;
    }
}
