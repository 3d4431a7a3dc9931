namespace OFF.Forms;

internal static partial class AvisoTextoFormatado
{
    /// <summary>
    /// Toggles bold, italic or underline on the selection. The style is removed only when every
    /// selected character already has it, otherwise it is added to all of them; each character
    /// keeps its other styles. With nothing selected the style applies to what is typed next.
    /// </summary>
    public static void Alternar(RichTextBox caixa, FontStyle estilo)
    {
        int inicio = caixa.SelectionStart, tamanho = caixa.SelectionLength;
        if (tamanho == 0)
        {
            var atual = caixa.SelectionFont ?? caixa.Font;
            caixa.SelectionFont = new Font(atual, atual.Style ^ estilo);
            caixa.Focus();
            return;
        }
        bool remover = true;
        for (var indice = inicio; indice < inicio + tamanho && remover; indice++)
        {
            caixa.Select(indice, 1);
            remover = (caixa.SelectionFont?.Style & estilo) == estilo;
        }
        for (var indice = inicio; indice < inicio + tamanho; indice++)
        {
            caixa.Select(indice, 1);
            var fonte = caixa.SelectionFont ?? caixa.Font;
            // The new font is not disposed: Mono's box keeps the Font object it is given.
            caixa.SelectionFont = new Font(fonte, remover ? fonte.Style & ~estilo : fonte.Style | estilo);
        }
        caixa.Select(inicio, tamanho);
        caixa.Focus();
    }
}
