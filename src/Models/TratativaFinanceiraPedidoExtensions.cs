/*
 * Converts the financial handling enum to a stored code and a display description, and parses
 * codes back. ObterCodigo and LerCodigo are inverses for the four named values, so codes
 * round-trip.
 */
namespace OFF.Models;

public static class TratativaFinanceiraPedidoExtensions
{
    /// <summary>
    /// Any value outside the four named members, such as an arbitrary integer cast, throws
    /// InvalidDataException.
    /// </summary>
    public static string ObterCodigo(this TratativaFinanceiraPedido tratativa) =>
        tratativa switch
        {
            TratativaFinanceiraPedido.VaiPagarBoleto => "VAI_PAGAR_BOLETO",
            TratativaFinanceiraPedido.VaiFazerDeposito => "VAI_FAZER_DEPOSITO",
            TratativaFinanceiraPedido.RecebiEmMaos => "RECEBI_EM_MAOS",
            TratativaFinanceiraPedido.BoletoJaPago => "BOLETO_JA_PAGO",
            _ => throw new InvalidDataException("A tratativa financeira é inválida.")
        };

    /// <summary>
    /// Descriptions keep Portuguese accents and spaces, so they serve display and are not accepted
    /// by LerCodigo.
    /// </summary>
    public static string ObterDescricao(this TratativaFinanceiraPedido tratativa) =>
        tratativa switch
        {
            TratativaFinanceiraPedido.VaiPagarBoleto => "VAI PAGAR BOLETO",
            TratativaFinanceiraPedido.VaiFazerDeposito => "VAI FAZER DEPÓSITO",
            TratativaFinanceiraPedido.RecebiEmMaos => "RECEBI EM MÃOS",
            TratativaFinanceiraPedido.BoletoJaPago => "BOLETO JÁ PAGO",
            _ => throw new InvalidDataException("A tratativa financeira é inválida.")
        };

    /// <summary>
    /// Input is trimmed and uppercased first, so " vai_pagar_boleto " parses. Null or
    /// whitespace-only input returns null, while any other unknown text throws with the original
    /// value in the message.
    /// </summary>
    public static TratativaFinanceiraPedido? LerCodigo(string? codigo) =>
        codigo?.Trim().ToUpperInvariant() switch
        {
            "VAI_PAGAR_BOLETO" => TratativaFinanceiraPedido.VaiPagarBoleto,
            "VAI_FAZER_DEPOSITO" => TratativaFinanceiraPedido.VaiFazerDeposito,
            "RECEBI_EM_MAOS" => TratativaFinanceiraPedido.RecebiEmMaos,
            "BOLETO_JA_PAGO" => TratativaFinanceiraPedido.BoletoJaPago,
            "" or null => (TratativaFinanceiraPedido?)null,
            _ => throw new InvalidDataException($"A tratativa financeira '{codigo}' é inválida.")
        };
}
