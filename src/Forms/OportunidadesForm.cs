// TEMPORARY shell so the build compiles; replaced by the real form.
using OFF.Models;
using OFF.Repositories;
using OFF.Services;

namespace OFF.Forms;

public sealed class OportunidadesForm : BaseForm { public OportunidadesForm(CatalogoOportunidadesService catalogo, bool admin, Func<string, CategoriaOportunidade, Task> incluir, SessaoUsuario sessao) { } }
