/*
 * Rejects buyer names over 30 characters with a message explaining how to shorten them.
 */
namespace OFF.Services;

public static class CompradorPedidoValidacao
{
    public const int Limite = 30;

    public static void Validar(string? comprador, string? numero = null)
    {
        // Null counts as length zero; exactly 30 characters passes.
        if ((comprador?.Length ?? 0) <= Limite) return;
        // The order number is named only when it is not blank.
        var referencia = string.IsNullOrWhiteSpace(numero) ? "" : " do pedido " + numero;
        throw new InvalidOperationException(
            $"O campo Comprador{referencia} possui {comprador!.Length} caracteres. O máximo permitido é {Limite}. " +
            "Abrevie o nome no cabeçalho antes de salvar, finalizar ou transmitir. " +
            "Se o pedido já estiver finalizado, corrija em uma cópia e cancele o original pendente para evitar duplicidade.");
    }
}
