/*
 * Immutable web order header with its product lines; record equality compares Produtos by list
 * reference, not contents.
 */
namespace OFF.Models;

public sealed record PedidoWebModelo(
    string NumeroWeb,
    string CodigoCliente,
    string CodigoRepresentante,
    string Status,
    string TipoVenda,
    string Modelo,
    string CondicaoPagamento,
    string Comprador,
    string Observacao,
    bool BaixoTeor,
    bool PedidoEspecial,
    bool Brinde,
    bool Inclusao,
    IReadOnlyList<PedidoWebModeloProduto> Produtos);

public sealed record PedidoWebModeloProduto(
    string Item,
    string Produto,
    int Quantidade);
