using OFF.Models;

namespace OFF.Services;

public static class BuscaPedidoPaService
{
    /// <summary>
    /// A blank text keeps every order. Otherwise the trimmed text must appear, ignoring case, in
    /// the order number, the web number, the client code or name, the city or the linked normal
    /// order's local or web number.
    /// </summary>
    public static IEnumerable<PedidoPa> Filtrar(IEnumerable<PedidoPa> pedidos, string texto)
    {
        texto = texto?.Trim() ?? "";
        if (texto.Length == 0) return pedidos;
        return pedidos.Where(p => new[] { p.Numero, p.NumeroWeb?.ToString(), p.Cliente.CodCliWeb, p.ClienteNome, p.Cidade,
                p.PedidoNormalNumeroLocal, p.PedidoNormalNumeroWeb }
            .Any(campo => campo?.IndexOf(texto, StringComparison.OrdinalIgnoreCase) >= 0));
    }
}
