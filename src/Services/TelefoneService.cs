/*
 * Formats free-form input as a phone number with a two-digit area code, keeping at most the first
 * 11 digits.
 */
namespace OFF.Services;

public static class TelefoneService
{
    public static string Formatar(string? valor)
    {
        string digitos = new((valor ?? "").Where(char.IsDigit).Take(11).ToArray());
        // "11987654321" gives "(11) 98765-4321", the ten digits "1133334444" give "(11)
        // 3333-4444", and "119" gives "(11) 9".
        return digitos.Length switch
        {
            0 => "",
            <= 2 => "(" + digitos,
            <= 6 => "(" + digitos[..2] + ") " + digitos[2..],
            <= 10 => $"({digitos[..2]}) {digitos[2..6]}-{digitos[6..]}",
            _ => $"({digitos[..2]}) {digitos[2..7]}-{digitos[7..]}",
        };
    }
}
