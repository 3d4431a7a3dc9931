// TEMPORARY shell so the build compiles; replaced by the real form.
using OFF.Models;
using OFF.Repositories;
using OFF.Services;

namespace OFF.Forms;

public sealed class PedidoItemGradeForm : BaseForm { public PedidoItemGradeForm(PedidoItem item, int tabelaPercentual) { } public bool ExcluirSolicitado { get; private set; } public PedidoItemVariacao? UltimaVariacaoLancada { get; private set; } }
