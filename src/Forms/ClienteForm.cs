// TEMPORARY shell so the build compiles; replaced by the real form.
using OFF.Models;
using OFF.Repositories;
using OFF.Services;

namespace OFF.Forms;

public sealed class ClienteForm : BaseForm { public ClienteForm(SessaoUsuario sessao, ClienteLocalRepository clientes, DadosAuxiliaresLocalRepository dados, ParcelaReceberLocalRepository parcelas) { } }
