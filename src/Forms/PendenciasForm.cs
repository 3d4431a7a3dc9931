// TEMPORARY shell so the build compiles; replaced by the real form.
using OFF.Models;
using OFF.Repositories;
using OFF.Services;

namespace OFF.Forms;

public sealed class PendenciasForm : BaseForm { public PendenciasForm(bool atualizar) { } public AcaoPendencias AcaoSelecionada { get; private set; } }
