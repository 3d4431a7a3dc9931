// TEMPORARY shell so the build compiles; replaced by the real form.
using OFF.Models;
using OFF.Repositories;
using OFF.Services;

namespace OFF.Forms;

public sealed class ObservacaoPedidoForm : BaseForm { public ObservacaoPedidoForm(string texto, bool editavel) { } public string Observacao { get; private set; } = ""; }
