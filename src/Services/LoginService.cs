/*
 * Checks a user name and password against the local user repository and returns a ResultadoLogin
 * with a message for the screen. AutenticarAsync picks the password check by user kind:
 * SomenteClientesLocal users go through SenhaLocalService, the rest through the MD5 comparison in
 * SenhaConfere. CalcularHashSenha produces the stored form that SenhaConfere accepts.
 */
using System.Security.Cryptography;
using OFF.Repositories;

namespace OFF.Services;

public sealed record ResultadoLogin(
    bool Sucesso,
    string Mensagem,
    OFF.Models.UsuarioAcesso? Usuario = null);

public sealed class LoginService
{
    private readonly OFF.Repositories.UsuarioLocalRepository _repository;

    public LoginService(OFF.Repositories.UsuarioLocalRepository repository)
    {
        _repository = repository;
    }

    public async Task<ResultadoLogin> AutenticarAsync(
        string usuario,
        string senha,
        CancellationToken cancellationToken = default)
    {
        // The password uses IsNullOrEmpty, not IsNullOrWhiteSpace, so a password made only of
        // spaces still reaches the check.
        if (string.IsNullOrWhiteSpace(usuario) || string.IsNullOrEmpty(senha))
            return new ResultadoLogin(false, "Informe o usuário e a senha.");

        var dados = await _repository.ObterAsync(usuario, cancellationToken);
        // An unknown user and a wrong password give the same message, and the inactive check runs
        // only after the password has matched.
        var senhaValida = dados is not null
            && (dados.SomenteClientesLocal
                ? SenhaLocalService.Conferir(senha, dados.Senha)
                : SenhaConfere(senha, dados.Senha));
        if (!senhaValida)
            return new ResultadoLogin(false, "Usuário ou senha inválidos.");

        if (!dados!.Ativo)
            return new ResultadoLogin(false, "Este usuário está inativo.");

        return new ResultadoLogin(true, "", dados);
    }

    public static bool SenhaConfere(string senha, string? hashArmazenado)
    {
        // Only a 32-character string is accepted, the hex length of a 16-byte MD5 digest; other
        // lengths and non-hex text return false instead of throwing.
        if (string.IsNullOrWhiteSpace(hashArmazenado) || hashArmazenado.Length != 32)
            return false;

        byte[] hashConvertido;
        try { hashConvertido = Convert.FromHexString(hashArmazenado); }
        catch (FormatException) { return false; }

        // The password is uppercased before hashing, so "abc" and "ABC" produce the same digest
        // and both match.
        var bytesSenha = System.Text.Encoding.Latin1.GetBytes(senha.ToUpperInvariant());
        var hashSenha = MD5.HashData(bytesSenha);
        try
        {
            // FixedTimeEquals takes the same time wherever the bytes differ; the finally block
            // zeroes all three buffers whatever the result.
            return CryptographicOperations.FixedTimeEquals(hashSenha, hashConvertido);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytesSenha);
            CryptographicOperations.ZeroMemory(hashSenha);
            CryptographicOperations.ZeroMemory(hashConvertido);
        }
    }

    public static string CalcularHashSenha(string senha)
    {
        var bytesSenha = System.Text.Encoding.Latin1.GetBytes(senha.ToUpperInvariant());
        var hashSenha = MD5.HashData(bytesSenha);
        try
        {
            return Convert.ToHexString(hashSenha);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytesSenha);
            CryptographicOperations.ZeroMemory(hashSenha);
        }
    }
}
