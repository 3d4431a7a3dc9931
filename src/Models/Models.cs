/*
 * Holds the access context for a session and the plain data shapes for sync counters, last-update
 * timing and lookup lists. ContextoAcesso starts with the operating session equal to the
 * authenticated one. Only an administrator can switch it with OperarComo, and Restaurar points it
 * back.
 */
namespace OFF.Models;

/// <summary>
/// Mantém o usuário autenticado e o usuário em operação.
/// O usuário em operação muda quando o perfil administrador representa outra conta.
/// </summary>
public sealed class ContextoAcesso(SessaoUsuario autenticado)
{
    public SessaoUsuario Autenticado { get; } = autenticado;

    public SessaoUsuario EmOperacao { get; private set; } = autenticado;

    /// <summary>
    /// True when either session's trimmed CodRepr equals "039", so a padded " 039" also matches.
    /// </summary>
    public bool OcultarOportunidadesEAuxiliares =>
        Autenticado.CodRepr.Trim() == "039" || EmOperacao.CodRepr.Trim() == "039";

    /// <summary>
    /// Usernames are compared ignoring case, so "ADMIN" against "admin" does not count as
    /// representing another account.
    /// </summary>
    public bool RepresentacaoAtiva =>
        !string.Equals(Autenticado.Usuario, EmOperacao.Usuario, StringComparison.OrdinalIgnoreCase);

    public void OperarComo(SessaoUsuario usuario)
    {
        // The check runs before the assignment, so a refused call leaves EmOperacao unchanged.
        if (!Autenticado.PerfilAdministrador)
            throw new UnauthorizedAccessException("Somente o perfil 5 pode representar outro usuário.");

        EmOperacao = usuario;
    }

    public void Restaurar() => EmOperacao = Autenticado;
}

public sealed record ContadoresSincronizacao(
    int UsuariosCarregados = 0,
    int RepresentantesCarregados = 0,
    int ClientesIncluidos = 0,
    int ClientesAtualizados = 0);

public sealed record UltimaAtualizacao(
    DateTime CorteWeb,
    DateTime FimLocal,
    long DuracaoMs);

public sealed record MunicipioCadastro(
    string Codigo,
    string Descricao,
    string Estado,
    string CodIbge);

public sealed record ModeloPedidoCadastro(
    string Codigo,
    string Descricao,
    bool TipPed);

public sealed record OpcaoCadastro(string Codigo, string Descricao);

public sealed record TipoClienteCadastro(
    string Codigo,
    string Tipo,
    string Descricao);

public sealed record RepresentanteCadastro(
    string Codigo,
    string Razao,
    bool Ativo);

public sealed class DadosAuxiliares
{
    /// <summary>
    /// Every list defaults to empty when an initializer omits it, so consumers can enumerate lists
    /// that were never set.
    /// </summary>
    public IReadOnlyList<MunicipioCadastro> Municipios { get; init; } = [];
    public IReadOnlyList<ModeloPedidoCadastro> ModelosPedido { get; init; } = [];
    public IReadOnlyList<OpcaoCadastro> TiposVenda { get; init; } = [];
    public IReadOnlyList<OpcaoCadastro> CondicoesPagamento { get; init; } = [];
    public IReadOnlyList<TipoClienteCadastro> TiposCliente { get; init; } = [];
    public IReadOnlyList<RepresentanteCadastro> Representantes { get; init; } = [];
    public IReadOnlyList<OpcaoCadastro> OrigensCliente { get; init; } = [];
}
