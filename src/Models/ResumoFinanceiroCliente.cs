/*
 * Summarizes a client's open installments and splits them around today's date into overdue and
 * current. It also produces a hash that identifies the contents of the set.
 */
using System.Security.Cryptography;
using System.Text;

namespace OFF.Models;

public sealed class ResumoFinanceiroCliente
{
    public required string CodigoCliente { get; init; }

    public required IReadOnlyList<ParcelaReceber> ParcelasEmAberto { get; init; }

    /// <summary>
    /// Recomputed against today's date on every access, so results shift after midnight. Unlike
    /// ParcelaReceber.Vencida, this does not check the open balance.
    /// </summary>
    public IReadOnlyList<ParcelaReceber> Vencidas =>
        ParcelasEmAberto.Where(p => p.Vencimento.Date < DateTime.Today).ToList();

    public IReadOnlyList<ParcelaReceber> APartirDeHoje =>
        ParcelasEmAberto.Where(p => p.Vencimento.Date >= DateTime.Today).ToList();

    public bool PossuiVencidas => Vencidas.Count > 0;

    public decimal TotalVencido => Vencidas.Sum(p => p.ValorEmAberto);

    public DateTime? VencimentoMaisAntigo =>
        Vencidas.Count > 0 ? Vencidas.Min(p => p.Vencimento.Date) : null;

    public string CriarSnapshot()
    {
        // Sorting by document, parcel and due date first keeps the text, and so the hash,
        // independent of input order. Invariant culture keeps dates and amounts stable across
        // locales.
        var baseDados = string.Join("|", ParcelasEmAberto
            .OrderBy(p => p.Documento)
            .ThenBy(p => p.Parcela)
            .ThenBy(p => p.Vencimento)
            .Select(p => string.Join(";",
            [
                p.Documento.Trim(),
                p.Parcela.Trim(),
                p.Vencimento.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture),
                p.ValorEmAberto.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                p.Situacao.Trim().ToUpperInvariant()
            ])));

        // Returned as the uppercase hex of the SHA-256 digest, which is 64 characters.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(baseDados));
        return Convert.ToHexString(bytes);
    }
}
