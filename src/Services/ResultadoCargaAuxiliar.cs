/*
 * Groups seven counts, one for each kind of auxiliary record named by the fields.
 */
using OFF.Models;
using OFF.Repositories;

namespace OFF.Services;

public sealed record ResultadoCargaAuxiliar(
    int Municipios,
    int ModelosPedido,
    int TiposVenda,
    int CondicoesPagamento,
    int TiposCliente,
    int OrigensCliente,
    int Representantes
);
