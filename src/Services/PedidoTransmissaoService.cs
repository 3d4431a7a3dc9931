/*
 * Sends locally pending orders to the web one at a time and handles resending their e-mail
 * afterwards. ExecutarAsync checks the session permission and the web protection validation, then
 * lists the pending IDs. For each order it loads the order, writes it to the web, stores the
 * returned web number locally and, unless the authenticated profile is 7, sends the e-mail,
 * pausing between orders. The two resend methods load an already transmitted order and share
 * ValidarEnvioEmail, which rejects the same profile value 7.
 */
using OFF.Models;
using OFF.Repositories;

namespace OFF.Services;

/// <summary>
/// Returns (0, 0) when nothing is pending; otherwise DuracaoMs is the wall time of the whole loop,
/// pauses included.
/// </summary>
public sealed record ResultadoTransmissaoPedidos(int PedidosTransmitidos, long DuracaoMs);

public sealed record DadosReenvioEmail(
    PedidoTransmissao Pedido,
    PedidoEmailDestinatarios Destinatarios);

public sealed class PedidoTransmissaoService(
    PedidoLocalRepository pedidoRepository,
    PedidoTransmissaoLocalRepository transmissaoLocalRepository,
    PedidoWebRepository pedidoWebRepository,
    PedidoEmailEnvioService pedidoEmailService,
    ProtecaoSincronizacaoWebService protecaoWebService)
{
    /// <summary>
    /// Waited only between consecutive orders, so three pending orders incur two pauses, about 30
    /// seconds.
    /// </summary>
    private static readonly TimeSpan IntervaloEntreTransmissoes = TimeSpan.FromSeconds(15);
    private readonly PedidoLocalRepository pedidoRepository = pedidoRepository;
    private readonly PedidoTransmissaoLocalRepository transmissaoLocalRepository = transmissaoLocalRepository;
    private readonly PedidoWebRepository pedidoWebRepository = pedidoWebRepository;
    private readonly PedidoEmailEnvioService pedidoEmailService = pedidoEmailService;
    private readonly ProtecaoSincronizacaoWebService protecaoWebService = protecaoWebService;
    /// <summary>
    /// Uses the same query as ExecutarAsync, so the count matches what a run would attempt at that
    /// moment.
    /// </summary>
    public async Task<int> ContarPendentesAsync(CancellationToken cancellationToken = default)
    {
        var pendentes = await pedidoRepository.ListarIdsPendentesTransmissaoAsync(cancellationToken);
        return pendentes.Count;
    }

    public async Task<ResultadoTransmissaoPedidos> ExecutarAsync(
        SessaoUsuario sessao,
        CancellationToken cancellationToken = default)
    {
        if (!sessao.PodeGerenciarPedidos)
            throw new UnauthorizedAccessException(
                "Seu perfil não permite transmitir pedidos.");

        // Runs before anything is listed or sent, so if it throws, no order is transmitted.
        await protecaoWebService.ValidarTransmissaoAsync(cancellationToken);

        var ids = await pedidoRepository.ListarIdsPendentesTransmissaoAsync(cancellationToken);
        if (ids.Count == 0)
            return new ResultadoTransmissaoPedidos(0, 0);

        var cronometro = System.Diagnostics.Stopwatch.StartNew();
        var transmitidos = 0;

        foreach (var id in ids)
        {
            // Checked once per order; orders finished in earlier iterations are not undone by a
            // later cancellation.
            cancellationToken.ThrowIfCancellationRequested();

            var pedido = await transmissaoLocalRepository.ObterAsync(id, cancellationToken);
            // The web number returned here is the value stored locally on the next line and passed
            // to the e-mail step.
            var numero = await pedidoWebRepository.GravarAsync(pedido, cancellationToken);
            await pedidoRepository.AplicarTransmissaoAsync(id, numero, cancellationToken);
            if (pedido.PerfilAutenticado != 7)
                await pedidoEmailService.ProcessarAsync(pedido, numero, cancellationToken);
            transmitidos++;

            // The last order skips the pause; cancellation during a pause throws out of the loop.
            if (transmitidos < ids.Count)
                await Task.Delay(IntervaloEntreTransmissoes, cancellationToken);
        }

        cronometro.Stop();
        return new ResultadoTransmissaoPedidos(transmitidos, cronometro.ElapsedMilliseconds);
    }

    public async Task<bool> ReenviarEmailAsync(
        long pedidoIdLocal,
        string numeroWeb,
        CancellationToken cancellationToken = default)
    {
        // Arguments are checked before any repository or e-mail call.
        if (pedidoIdLocal <= 0)
            throw new ArgumentOutOfRangeException(nameof(pedidoIdLocal));
        if (string.IsNullOrWhiteSpace(numeroWeb))
            throw new ArgumentException("Número Web inválido.", nameof(numeroWeb));

        var pedido = await transmissaoLocalRepository.ObterTransmitidoAsync(
            pedidoIdLocal,
            cancellationToken);
        ValidarEnvioEmail(pedido);

        // Only the trimmed web number is forwarded.
        return await pedidoEmailService.ReenviarAsync(
            pedido,
            numeroWeb.Trim(),
            cancellationToken);
    }

    public async Task<DadosReenvioEmail> ObterDadosReenvioEmailAsync(
        long pedidoIdLocal,
        CancellationToken cancellationToken = default)
    {
        var pedido = await transmissaoLocalRepository.ObterTransmitidoAsync(
            pedidoIdLocal,
            cancellationToken);
        ValidarEnvioEmail(pedido);

        var destinatarios = await pedidoEmailService.ObterDestinatariosAsync(
            pedido,
            cancellationToken);

        return new DadosReenvioEmail(pedido, destinatarios);
    }

    /// <summary>
    /// Shared by both resend paths and matches the profile value that ExecutarAsync skips when
    /// sending e-mail.
    /// </summary>
    private static void ValidarEnvioEmail(PedidoTransmissao pedido)
    {
        if (pedido.PerfilAutenticado == 7)
            throw new InvalidOperationException(
                "O envio de e-mail não está disponível para este pedido.");
    }
}
