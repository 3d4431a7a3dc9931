// TEMPORARY shell so the build compiles; replaced by the real form.
using OFF.Models;
using OFF.Repositories;
using OFF.Services;

namespace OFF.Forms;

public sealed class PedidoPaForm : BaseForm { public PedidoPaForm(PedidoPa pedido, SessaoUsuario sessao, ClienteLocalRepository? clientes, PedidoPaLocalRepository repository, DadosAuxiliares dados) { } }
