namespace OFF.Models;

/// <summary>
/// Agrupa um pedido e seu cliente para impressão e salvamento em PDF.
/// </summary>
public sealed class PedidoRelatorio
{
    /// <summary>
    /// Both the order and its client are required at initialisation, so a report never lacks
    /// either.
    /// </summary>
    public required Pedido Pedido { get; init; }
    public required Cliente Cliente { get; init; }
    public string Representante { get; init; } = "";
    /// <summary>
    /// Empty lists by default, so printing code can loop without null checks.
    /// </summary>
    public IReadOnlyList<PedidoRelatorioItem> Itens { get; init; } = Array.Empty<PedidoRelatorioItem>();
    public IReadOnlyList<PedidoRelatorioResumo> ResumoFamilias { get; init; } = Array.Empty<PedidoRelatorioResumo>();
}

/// <summary>
/// Representa uma linha pronta para ser exibida no relatório do pedido.
/// </summary>
public sealed record PedidoRelatorioItem(
    string Numero,
    string Referencia,
    string ModeloCodigo,
    string Colecao,
    string FamiliaCodigo,
    string Descricao,
    string Marca,
    int QuantidadeAu,
    int QuantidadeAg,
    int QuantidadeMe,
    int QuantidadeRd,
    int Quantidade,
    decimal PrecoUnitario,
    decimal ValorDesconto,
    decimal ValorIpi,
    decimal ValorTotal,
    bool Outlet = false);

/// <summary>
/// One summary row per brand and family, counting models, bags and pieces.
/// </summary>
public sealed record PedidoRelatorioResumo(
    string Marca,
    string Familia,
    int Modelos,
    int Saquinhos,
    int Pecas);
