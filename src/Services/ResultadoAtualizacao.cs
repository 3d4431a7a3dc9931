namespace OFF.Services;

/// <summary>
/// Representa o resultado da sincronização da base local.
/// </summary>
/// <param name="CorteWeb">Ponto de sincronização persistido localmente.</param>
/// <param name="DuracaoMs">Duração total em milissegundos.</param>
/// <param name="UsuariosCarregados">Usuários existentes na web.</param>
/// <param name="RepresentantesCarregados">Representantes existentes na web.</param>
/// <param name="OrigensClienteCarregadas">Códigos de origem de cliente sincronizados.</param>
/// <param name="ParcelasReceberCarregadas">Parcelas a receber sincronizadas.</param>
/// <param name="ProdutosCarregados">Produtos existentes na web.</param>
/// <param name="ClientesIncluidos">Clientes web antes inexistentes localmente.</param>
/// <param name="ClientesAtualizados">Clientes locais alterados pela web.</param>
/// <param name="AvisosCarregados">Avisos de caixa web sincronizados.</param>
/// <param name="UsuarioAtivo">Indica se o usuário continua autorizado.</param>
public sealed record ResultadoAtualizacao(
    DateTime CorteWeb,
    long DuracaoMs,
    int UsuariosCarregados,
    int RepresentantesCarregados,
    int OrigensClienteCarregadas,
    int ParcelasReceberCarregadas,
    int ProdutosCarregados,
    int ClientesIncluidos,
    int ClientesAtualizados,
    int AvisosCarregados,
    bool UsuarioAtivo)
{
    /// <summary>
    /// Códigos de pedido transferidos.
    /// </summary>
    public IReadOnlyList<string> PedidosImportados { get; init; } = [];
}
