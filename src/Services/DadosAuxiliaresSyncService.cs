/*
 * Performs a one-time load of the auxiliary lists by reading them all from the web repository,
 * replacing the local copy and returning how many items each list holds.
 */
using OFF.Models;
using OFF.Repositories;

namespace OFF.Services;

public sealed class DadosAuxiliaresSyncService
{
    private readonly DadosAuxiliaresWebRepository _webRepository;
    private readonly DadosAuxiliaresLocalRepository _localRepository;

    public DadosAuxiliaresSyncService(
        DadosAuxiliaresWebRepository webRepository,
        DadosAuxiliaresLocalRepository localRepository)
    {
        _webRepository = webRepository;
        _localRepository = localRepository;
    }

    public async Task<ResultadoCargaAuxiliar> ExecutarCargaInicialAsync(
        CancellationToken cancellationToken = default)
    {
        // Once a load exists locally, every later call throws instead of reloading.
        if (await _localRepository.ExisteCargaAsync(cancellationToken))
        {
            throw new InvalidOperationException(
                "A carga inicial das listas auxiliares já foi realizada.");
        }

        var dados = await _webRepository.CarregarAsync(cancellationToken);
        // Replacement starts only after the web read finishes, so a failed read leaves local data
        // untouched.
        await _localRepository.SubstituirTodosAsync(dados, cancellationToken);

        // Counts come from the data just read, not from the local store.
        return new ResultadoCargaAuxiliar(
            dados.Municipios.Count,
            dados.ModelosPedido.Count,
            dados.TiposVenda.Count,
            dados.CondicoesPagamento.Count,
            dados.TiposCliente.Count,
            dados.OrigensCliente.Count,
            dados.Representantes.Count);
    }
}
