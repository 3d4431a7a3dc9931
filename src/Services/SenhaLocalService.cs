/*
 * Hashes local passwords with PBKDF2-SHA512, a random 16-byte salt and a 32-byte output, stored as
 * Base64 salt, a colon, then Base64 hash. Conferir re-derives the hash with the stored salt and
 * compares in constant time.
 */
using System.Security.Cryptography;

namespace OFF.Services;

public static class SenhaLocalService
{
    /// <summary>
    /// The iteration count is not stored in the string, so changing it makes every existing value
    /// fail Conferir.
    /// </summary>
    private const int Iteracoes = 210_000;
    public static string Criar(string senha)
    {
        var sal = RandomNumberGenerator.GetBytes(16);
        var hash = Rfc2898DeriveBytes.Pbkdf2(senha, sal, Iteracoes, HashAlgorithmName.SHA512, 32);
        return Convert.ToBase64String(sal) + ":" + Convert.ToBase64String(hash);
    }

    public static bool Conferir(string senha, string? armazenado)
    {
        try
        {
            // Null input, a missing colon, wrong lengths and invalid Base64 all return false
            // instead of throwing.
            var partes = (armazenado ?? "").Split(':');
            if (partes.Length != 2) return false;
            var sal = Convert.FromBase64String(partes[0]);
            var esperado = Convert.FromBase64String(partes[1]);
            if (sal.Length != 16 || esperado.Length != 32) return false;
            var calculado = Rfc2898DeriveBytes.Pbkdf2(senha, sal, Iteracoes, HashAlgorithmName.SHA512, 32);
            return CryptographicOperations.FixedTimeEquals(calculado, esperado);
        }
        catch (FormatException) { return false; }
    }
}
