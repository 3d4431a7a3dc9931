/*
 * Refreshes the local base from the web database and records each run in the synchronization
 * history as started, then either concluded with counters or failed with the error message. The
 * run starts with guard checks and takes a new cut-off from the server clock. It then refreshes
 * users, representatives, client origins, receivables, products, notices, clients (in full or by
 * cut-off window), ASIX integration data and web order statuses, in that order. The logged-in
 * user's client-only flag skips receivables, products and order statuses.
 */
using System.Diagnostics;
using OFF.Models;
using OFF.Repositories;

namespace OFF.Services;

public sealed class AtualizacaoService(
    UsuarioSyncService usuarioSyncService,
    ClienteWebRepository clienteWebRepository,
    ClienteLocalRepository clienteLocalRepository,
	UsuarioLocalRepository usuarioLocalRepository,
	DadosAuxiliaresWebRepository dadosWebRepository,
	DadosAuxiliaresLocalRepository dadosLocalRepository,
    ParcelaReceberSyncService parcelaReceberSyncService,
    ProdutoSyncService produtoSyncService,
    AvisoSyncService avisoSyncService,
    PedidoLocalRepository pedidoLocalRepository,
    PedidoWebRepository pedidoWebRepository,
    HistoricoSincronizacaoRepository historicoRepository,
    ProtecaoSincronizacaoWebService protecaoWebService)
{
    public Task<UltimaAtualizacao?> ObterUltimaAtualizacaoAsync(CancellationToken cancellationToken = default)
        => historicoRepository.ObterUltimaAtualizacaoAsync(cancellationToken);

    public async Task<ResultadoAtualizacao> ExecutarAsync(string usuarioLogado, CancellationToken cancellationToken = default)
    {
        await protecaoWebService.ValidarAtualizacaoAsync(cancellationToken);
        // Both guards run before the history entry is opened, so a refused run leaves no history
        // record.
        if (await clienteLocalRepository.ExistemPendenciasAsync(cancellationToken))
        {
            throw new InvalidOperationException("Existem clientes novos ou alterados aguardando envio. Descarregue as pendências antes de atualizar a base.");
        }
        var inicio = DateTime.Now;
        var cronometro = Stopwatch.StartNew();
        // The returned id ties this run's cut-off, its conclusion and any error to a single
        // history entry.
        var historicoId = await historicoRepository.IniciarAsync(OperacaoSincronizacao.Atualizar, inicio, cancellationToken);
        try
        {
        var ultimoCorteWeb = await historicoRepository.ObterUltimoCorteWebAsync(cancellationToken);
        var novoCorteWeb = await clienteWebRepository.ObterDataServidorAsync(cancellationToken);
        // A server clock behind the last recorded cut-off is rejected. An equal value is accepted
        // and simply yields no client query below.
        if (ultimoCorteWeb.HasValue && novoCorteWeb < ultimoCorteWeb.Value)
        {
            throw new InvalidDataException("A data do SQL Server está anterior ao último corte registrado.");
        }
        // The new cut-off is stored on the history entry before any data is copied, while the
        // previous one read above still bounds the client window.
        await historicoRepository.DefinirCorteWebAsync(historicoId, novoCorteWeb, cancellationToken);
        var usuariosCarregados = await usuarioSyncService.SincronizarAsync(cancellationToken);
        var usuarioAtual = await usuarioLocalRepository.ObterAsync(usuarioLogado, cancellationToken);
        // An unknown user gets false here, so the run falls back to the full refresh.
        var somenteClientes = usuarioAtual?.SomenteClientesLocal ?? false;
        var representantes = await dadosWebRepository.ListarRepresentantesAsync(cancellationToken);
        await dadosLocalRepository.SubstituirRepresentantesAsync(representantes, cancellationToken);
        var origensCliente = await dadosWebRepository.ListarOrigensClienteAsync(cancellationToken);
        await dadosLocalRepository.SubstituirOrigensClienteAsync(origensCliente, cancellationToken);
        // Skipped steps report 0 in the result.
        var parcelasReceberCarregadas = somenteClientes
            ? 0
            : await parcelaReceberSyncService.SincronizarAsync(cancellationToken);
        var produtosCarregados = somenteClientes
            ? 0
            : await produtoSyncService.SincronizarAsync(SessaoUsuario.DeveIgnorarProdutosObsoletos(usuarioAtual?.Perfil), cancellationToken);
        var avisosCarregados = await avisoSyncService.SincronizarAsync(usuarioAtual?.CodRepr, cancellationToken);
        var clientesIncluidos = 0;
        var clientesAtualizados = 0;
        // With no earlier cut-off, the whole client table is replaced. Otherwise only clients
        // changed between the two cut-offs are applied. For example, a last cut-off of 10:00 and a
        // new one of 10:05 fetch the changes in that window, and equal cut-offs fetch nothing.
        if (!ultimoCorteWeb.HasValue)
        {
            var clientes = await clienteWebRepository.ListarTodosAsync(cancellationToken);
            await clienteLocalRepository.SubstituirTodosAsync(clientes, novoCorteWeb, cancellationToken);
            clientesIncluidos = clientes.Count;
        }
        else if (novoCorteWeb > ultimoCorteWeb.Value)
        {
            var clientes = await clienteWebRepository.ListarAlteradosAsync(ultimoCorteWeb.Value, novoCorteWeb, cancellationToken);
            (clientesIncluidos, clientesAtualizados) = await clienteLocalRepository.AplicarAtualizacaoAsync(clientes, cancellationToken);
        }
        // Local clients still lacking ASIX data are looked up on the web by code on every run, not
        // only in the cut-off window.
        var codigosSemAsix = await clienteLocalRepository.ListarCodigosSemAsixAsync(cancellationToken);
        if (codigosSemAsix.Count > 0)
        {
        var clientesAsix = await clienteWebRepository.ListarPorCodigosAsync(codigosSemAsix, cancellationToken);
        await clienteLocalRepository.AtualizarIntegracaoAsixAsync(clientesAsix, cancellationToken);
        }
        var pedidosParaAtualizar = await pedidoLocalRepository.ListarNumerosWebParaAtualizarStatusAsync(cancellationToken);
        var pedidosImportados = new List<string>();
        // Blank web statuses are ignored. Each status update returns the order numbers it
        // imported, and these are gathered into PedidosImportados.
        if (!somenteClientes && pedidosParaAtualizar.Count > 0)
        {
            var statusPedidos = await pedidoWebRepository.ListarStatusAsync(pedidosParaAtualizar, cancellationToken);
            foreach (var pedido in statusPedidos)
            {
                if (!string.IsNullOrWhiteSpace(pedido.Status))
                    pedidosImportados.AddRange(await pedidoLocalRepository.AtualizarStatusWebAsync(pedido.NumPedWeb, pedido.Status, cancellationToken));
            }
        }
        cronometro.Stop();
        // The history keeps only these four counters, while the returned result carries every
        // count.
        var contadores = new ContadoresSincronizacao(usuariosCarregados, representantes.Count, clientesIncluidos, clientesAtualizados);
        await historicoRepository.ConcluirAsync(historicoId, DateTime.Now, cronometro.ElapsedMilliseconds, contadores, cancellationToken);
        return new ResultadoAtualizacao(
            novoCorteWeb,
            cronometro.ElapsedMilliseconds,
            usuariosCarregados,
            representantes.Count,
            origensCliente.Count,
            parcelasReceberCarregadas,
            produtosCarregados,
            clientesIncluidos,
            clientesAtualizados,
            avisosCarregados,
            usuarioAtual?.Ativo ?? false)
        { PedidosImportados = pedidosImportados };
        }
        catch (Exception ex)
        {
            cronometro.Stop();
            try
            {
                // CancellationToken.None lets the error be recorded even when the run was
                // cancelled. If recording fails, its message is attached to the original
                // exception, and `throw` rethrows that exception with its stack intact.
                await historicoRepository.RegistrarErroAsync(historicoId, DateTime.Now, cronometro.ElapsedMilliseconds,
                    ex.Message, CancellationToken.None);
            }
            catch (Exception historicoEx)
            {
                ex.Data["ErroHistoricoSincronizacao"] = historicoEx.Message;
            }
            throw;
        }
    }
}
