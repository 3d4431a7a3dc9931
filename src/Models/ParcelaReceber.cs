/*
 * Immutable receivable installment with derived flags for overdue status and for the
 * open-portfolio marker shown in display.
 */
using System;

namespace OFF.Models;

public sealed class ParcelaReceber
{
    public string ClienteOrigem { get; init; } = "";

    public string OrigemBase { get; init; } = "";

    public string Cliente { get; init; } = "";

    public string Razao { get; init; } = "";

    public string Repres { get; init; } = "";

    public string Documento { get; init; } = "";

    public string Parcela { get; init; } = "";

    public string? Banco { get; init; }

    public DateTime Vencimento { get; init; }

    public string Situacao { get; init; } = "";

    public decimal? ValorParcela { get; init; }

    public decimal? ValorPago { get; init; }

    public decimal ValorEmAberto { get; init; }

    public DateTime? DataAtualizacao { get; init; }

    public string? Cidade { get; init; }

    public string? Estado { get; init; }

    /// <summary>
    /// Overdue only when the due date is before today's local date and some balance is still open,
    /// so a zero balance is never overdue.
    /// </summary>
    public bool Vencida =>
        Vencimento.Date < DateTime.Today && ValorEmAberto > 0m;

    /// <summary>
    /// Trims and ignores case, so padded or lowercase situation text still matches.
    /// </summary>
    public bool CarteiraEmAberto =>
        string.Equals(Situacao.Trim(), "CARTEIRA EM ABERTO", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Marks open-portfolio installments with an asterisk, e.g. "02" becomes "02*".
    /// </summary>
    public string ParcelaExibicao =>
        CarteiraEmAberto ? $"{Parcela}*" : Parcela;
}
