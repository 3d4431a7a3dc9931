/*
 * Builds a login session from UsuarioAcesso and derives permission flags from the profile number
 * and the local-clients-only mode. Local-only sessions get profile 0 and no representative.
 */
using System;
using System.IO;

namespace OFF.Models;

public sealed record SessaoUsuario(
    string Usuario,
    string Nome,
    int Perfil,
    string CodRepr)
{
    public bool SomenteClientesLocal { get; init; }

    /// <summary>
    /// Local-only sessions record clients under the fixed user "WEB".
    /// </summary>
    public string UsuarioGravacaoCliente =>
        SomenteClientesLocal ? "WEB" : Usuario;
    public bool PodeConsultarFinanceiro => !SomenteClientesLocal;
    public bool PerfilAdministrador => !SomenteClientesLocal && Perfil == 5;
    public bool PerfilConsulta => Perfil == 1;
    /// <summary>
    /// Local-only sessions still pass this check despite profile 0.
    /// </summary>
    public bool PodeConsultarTodosRepresentantes =>
        SomenteClientesLocal || Perfil is 1 or 5;
    /// <summary>
    /// Read as Perfil is (1 or 5), so local-only sessions are always refused.
    /// </summary>
    public bool PodeAcessarPdfs =>
        !SomenteClientesLocal && Perfil is 1 or 5;
    public bool PodeGerenciarPedidos => !SomenteClientesLocal && Perfil != 1;
    public bool PodeVenderExportacao => Perfil is 5 or 8;
    public bool RepresentanteEspecial039 => Perfil == 7;
    public bool IgnorarProdutosObsoletos => RepresentanteEspecial039;

    /// <summary>
    /// Same profile-7 rule for a nullable profile; null gives false.
    /// </summary>
    public static bool DeveIgnorarProdutosObsoletos(int? perfil) =>
        perfil == 7;

    public static SessaoUsuario Criar(UsuarioAcesso usuario)
    {
        if (usuario.SomenteClientesLocal)
        {
            return new SessaoUsuario(
                usuario.Usuario,
                usuario.Nome ?? usuario.Usuario,
                0,
                string.Empty)
            {
                SomenteClientesLocal = true
            };
        }

        if (usuario.Perfil is null)
            throw new InvalidDataException(
                "O usuário não possui perfil configurado.");

        var codRepr = usuario.CodRepr?.Trim() ?? "";

        // Example: profile 3 with CodRepr "  " throws, while profile 5 falls back to "016".
        if (usuario.Perfil != 5 && codRepr.Length == 0)
            throw new InvalidDataException(
                "O usuário não possui representante configurado.");

        // Administrador: representante de vendas padrão.
        if (usuario.Perfil == 5 && codRepr.Length == 0)
            codRepr = "016";

        // A blank name falls back to the login here, whereas the local-only branch replaces only a
        // null name.
        return new SessaoUsuario(
            usuario.Usuario,
            string.IsNullOrWhiteSpace(usuario.Nome)
                ? usuario.Usuario
                : usuario.Nome,
            usuario.Perfil.Value,
            codRepr);
    }
}
