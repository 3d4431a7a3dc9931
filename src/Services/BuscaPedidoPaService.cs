// TEMPORARY shell
using OFF.Models;
namespace OFF.Services;
public static class BuscaPedidoPaService { public static IEnumerable<PedidoPa> Filtrar(IEnumerable<PedidoPa> pedidos, string texto) => throw new NotImplementedException(); }
