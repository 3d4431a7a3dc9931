// TEMPORARY shell; to be written for real.
using OFF.Models;
namespace OFF.Forms;
public sealed partial class AvisoEdicaoForm { void Preencher(Aviso? aviso) => throw new NotImplementedException(); }
internal static partial class AvisoTextoFormatado { public static void Alternar(RichTextBox caixa, FontStyle estilo) => throw new NotImplementedException(); }
