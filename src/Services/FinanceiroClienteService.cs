/*
 * Returns the open receivables of one client, read through the local installment repository for
 * the user's session, after validating the input and sorting the installments for display.
 */
using OFF.Models;
using OFF.Repositories;

namespace OFF.Services;

public sealed class FinanceiroClienteService
{
    private readonly ParcelaReceberLocalRepository _parcelaRepository;

    public FinanceiroClienteService(ParcelaReceberLocalRepository parcelaRepository)
    {
        _parcelaRepository = parcelaRepository;
    }

    public async Task<ResumoFinanceiroCliente> ObterResumoAsync(SessaoUsuario sessao, string codigoCliente,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sessao);

        // A blank code fails before any query; the code is trimmed only in the result, so the
        // repository receives it exactly as given.
        if (string.IsNullOrWhiteSpace(codigoCliente))
            throw new ArgumentException("O código do cliente não foi informado.");

        var parcelas = await _parcelaRepository.ListarPorClienteAsync(sessao, codigoCliente, cancellationToken);
        // Only positive open values count; the order is due date, then document, then installment,
        // so installments of one document due the same day stay in sequence.
        var emAberto = parcelas
            .Where(p => p.ValorEmAberto > 0)
            .OrderBy(p => p.Vencimento)
            .ThenBy(p => p.Documento)
            .ThenBy(p => p.Parcela)
            .ToList();

        return new ResumoFinanceiroCliente
        {
            CodigoCliente = codigoCliente.Trim(),
            ParcelasEmAberto = emAberto
        };
    }
}
