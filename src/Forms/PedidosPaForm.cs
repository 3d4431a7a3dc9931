// TEMPORARY shell so the build compiles; replaced by the real form.
using OFF.Models;
using OFF.Repositories;
using OFF.Services;

namespace OFF.Forms;

public sealed class PedidosPaForm : BaseForm { public PedidosPaForm(SessaoUsuario sessao, ClienteLocalRepository clientes, UsuarioLocalRepository usuarios, bool recebimentos) { } }
