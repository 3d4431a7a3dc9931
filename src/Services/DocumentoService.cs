namespace OFF.Services;

/// <summary>
/// Validação, formatação e normalização de CPF/CNPJ.
/// </summary>
public static class DocumentoService
{
    public static bool DigitosVerificadoresValidos(string? tipoPessoa, string? documento)
    {
        // Only the mask characters ".", "-", "/" and spaces are removed; any other character fails
        // the digit check below.
        var digitos = (documento ?? "")
            .Replace(".", "")
            .Replace("-", "")
            .Replace("/", "")
            .Replace(" ", "");

        // Any other person type, including null or lowercase, gives 0 and makes the document
        // invalid.
        int quantidadeEsperada = tipoPessoa == "F" ? 11 : tipoPessoa == "J" ? 14 : 0;
        // Confere tamanho, se é todo dígito e se não é sequência repetida ("11111111111").
        if (quantidadeEsperada == 0 || digitos.Length != quantidadeEsperada ||
            digitos.Any(c => c < '0' || c > '9') ||
            digitos.Distinct().Count() == 1)
        {
            return false;
        }
        // Checks the two final check digits in turn; the second sum covers the first check digit
        // as well.
        for (int pos = quantidadeEsperada - 2; pos < quantidadeEsperada; pos++)
        {
            int soma = 0;
            for (int i = 0; i < pos; i++)
            {
                // CPF: pesos pos+1..2 | CNPJ: 2 a 9 a partir do dígito mais à direita.
                int peso = tipoPessoa == "F" ? pos + 1 - i : (pos - 1 - i) % 8 + 2;
                soma += (digitos[i] - '0') * peso;
            }
            int resto = soma % 11;
            // A remainder of 0 or 1 gives check digit 0; for example, remainder 3 gives 8.
            int digito = resto < 2 ? 0 : 11 - resto;
            if (digitos[pos] - '0' != digito)
            {
                return false;
            }
        }
        return true;
    }

    public static string FormatarParaWeb(string tipoPessoa, string? documento)
    {
        // Unlike the check-digit test, the type here is trimmed and made uppercase, and a null
        // type throws.
        string tipo = tipoPessoa.Trim().ToUpperInvariant();
        string digitos = (documento ?? "")
            .Replace(".", "")
            .Replace("-", "")
            .Replace("/", "")
            .Replace(" ", "");
        int quantidadeEsperada = tipo == "F" ? 11 : tipo == "J" ? 14 : 0;

        // Only length and digits are checked here; check digits and repeated sequences are not.
        if (quantidadeEsperada == 0 ||
            digitos.Length != quantidadeEsperada ||
            digitos.Any(c => c < '0' || c > '9'))
        {
            throw new InvalidDataException(
                "CPF/CNPJ inválido: confira os números do documento antes de transmitir.");
        }

        // A Web recebe o documento com máscara: CPF 000.000.000-00 e CNPJ 00.000.000/0000-00.
        return tipo == "F"
            ? $"{digitos[..3]}.{digitos.Substring(3, 3)}.{digitos.Substring(6, 3)}-{digitos[9..]}"
            : $"{digitos[..2]}.{digitos.Substring(2, 3)}.{digitos.Substring(5, 3)}/" +
              $"{digitos.Substring(8, 4)}-{digitos[12..]}";
    }

    /// <summary>Apenas dígitos. Letras, máscara e separadores são removidos.</summary>
    public static string? Normalizar(string? tipoPessoa, string? cpf, string? cnpj)
    {
        // CPF para pessoa física; CNPJ para jurídica; e, sem TipoPessoa,
        // cai no documento disponível.
        var documento = tipoPessoa?.Trim().ToUpperInvariant() switch
        {
            "F" => cpf,
            "J" => cnpj,
            _ => string.IsNullOrWhiteSpace(cnpj) ? cpf : cnpj
        };

        if (string.IsNullOrWhiteSpace(documento))
        {
            return null;
        }

        string apenasDigitos = new string(documento.Where(char.IsDigit).ToArray());
        // Text with no digits at all, such as "abc", gives null rather than an empty string.
        return apenasDigitos.Length == 0 ? null : apenasDigitos;
    }
}
