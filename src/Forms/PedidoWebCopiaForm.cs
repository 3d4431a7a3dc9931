// TEMPORARY shell so the build compiles; replaced by the real form.
using OFF.Models;
using OFF.Repositories;
using OFF.Services;

namespace OFF.Forms;

public sealed class PedidoWebCopiaForm : BaseForm { public string NumeroWeb { get; private set; } = ""; }
