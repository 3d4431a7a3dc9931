/*
 * Turns a transmitted order into an e-mailed PDF and keeps the e-mail queue entry in step with
 * each send. ProcessarAsync and ReenviarAsync both call MontarAsync, which loads the local order,
 * client and representative, builds the report and PDF, resolves the recipients and packs
 * everything into one queue content. They then get or create the queue entry for that content and
 * hand it to EnviarAsync with a fresh token. EnviarAsync marks the entry sent or failed under that
 * token. The two entry points differ only in whether the PDF is stored for upload and how the
 * entry is claimed.
 */
using OFF.Models;
using OFF.Repositories;

namespace OFF.Services;

/// <summary>
/// The order e-mail after transmission: the order PDF is kept for the cloud upload, queued with the
/// message in dbo.OFF_Email and sent through <see cref="EmailService"/>. A failed send is recorded
/// in the queue (retried 15 minutes later) and never undoes the transmission.
/// </summary>
public sealed class PedidoEmailEnvioService
{
    /// <summary>
    /// The only queue status under which ProcessarAsync goes on to send. The != comparison is
    /// ordinal and case-sensitive, so any other spelling counts as not pending.
    /// </summary>
    private const string Pendente = "PENDENTE";
    private readonly PedidoEmailRepository _emailRepository;
    private readonly PedidoEmailDestinatariosService _destinatariosService;
    private readonly EmailService _emailService;
    private readonly PedidoArquivoNuvemService _arquivoNuvem;
    private readonly PedidoLocalRepository _pedidoRepository;
    private readonly ClienteLocalRepository _clienteRepository;
    private readonly DadosAuxiliaresLocalRepository _dadosRepository;

    public PedidoEmailEnvioService(
        PedidoEmailRepository emailRepository,
        PedidoEmailDestinatariosService destinatariosService,
        EmailService emailService,
        PedidoArquivoNuvemService arquivoNuvem,
        PedidoLocalRepository pedidoRepository,
        ClienteLocalRepository clienteRepository,
        DadosAuxiliaresLocalRepository dadosRepository)
    {
        _emailRepository = emailRepository;
        _destinatariosService = destinatariosService;
        _emailService = emailService;
        _arquivoNuvem = arquivoNuvem;
        _pedidoRepository = pedidoRepository;
        _clienteRepository = clienteRepository;
        _dadosRepository = dadosRepository;
    }

    /// <summary>
    /// Returns the same recipients that MontarAsync resolves, without building the PDF or touching
    /// the queue.
    /// </summary>
    public Task<PedidoEmailDestinatarios> ObterDestinatariosAsync(
        PedidoTransmissao pedido,
        CancellationToken cancellationToken = default)
        => _destinatariosService.ObterAsync(pedido, cancellationToken);

    /// <summary>
    /// Called once per transmitted order. The PDF goes to the pending cloud folder first; the
    /// e-mail is then queued once per order and sent only while its entry is 'PENDENTE', so an
    /// entry already sent or being processed elsewhere is left alone.
    /// </summary>
    public async Task ProcessarAsync(
        PedidoTransmissao pedido,
        string numeroWeb,
        CancellationToken cancellationToken = default)
    {
        // Only this path passes guardarPdf: true, so a resend never stores the PDF for the cloud
        // upload again.
        var (conteudo, envio) = await MontarAsync(pedido, numeroWeb, cancellationToken, guardarPdf: true);

        // The status check below runs on the entry this returns, whether it already existed or was
        // just created.
        var fila = await _emailRepository.CriarOuObterAsync(conteudo, cancellationToken);
        if (fila.Status != Pendente)
            return;

        // A new token per attempt. The same value goes to RegistrarTentativaAsync and to the
        // MarcarEnviado/MarcarFalha call, so the outcome is recorded against this attempt.
        var token = Guid.NewGuid();
        await _emailRepository.RegistrarTentativaAsync(fila.Id, token, cancellationToken);
        await EnviarAsync(fila.Id, token, conteudo, envio, cancellationToken);
    }

    /// <summary>
    /// Rebuilds the message with the current recipients and claims the queue entry through
    /// AtualizarConteudoAsync, which refuses while another attempt holds its lock. Returns false
    /// when the SMTP send failed (the failure stays in the queue).
    /// </summary>
    public async Task<bool> ReenviarAsync(
        PedidoTransmissao pedido,
        string numeroWeb,
        CancellationToken cancellationToken = default)
    {
        var (conteudo, envio) = await MontarAsync(pedido, numeroWeb, cancellationToken);
        var fila = await _emailRepository.CriarOuObterAsync(conteudo, cancellationToken);

        // Unlike ProcessarAsync, there is no status check here. The new content and token are
        // written through AtualizarConteudoAsync before sending.
        var token = Guid.NewGuid();
        await _emailRepository.AtualizarConteudoAsync(fila.Id, token, conteudo, cancellationToken);
        return await EnviarAsync(fila.Id, token, conteudo, envio, cancellationToken);
    }

    private async Task<bool> EnviarAsync(
        long emailId,
        Guid token,
        PedidoEmailFilaConteudo conteudo,
        EmailDestinatariosEnvio envio,
        CancellationToken cancellationToken)
    {
        try
        {
            // The single attachment is built from the queued content, so the mail carries exactly
            // the PDF bytes stored in the queue.
            await _emailService.EnviarAsync(
                envio,
                conteudo.Assunto,
                conteudo.CorpoHtml,
                [new EmailAnexo(conteudo.NomeArquivo, conteudo.TipoConteudo, conteudo.Anexo)],
                cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter lets cancellation propagate without marking anything. Recording uses
            // CancellationToken.None so a failure is still written after the send itself gave up.
            await _emailRepository.MarcarFalhaAsync(emailId, token, ex.Message, CancellationToken.None);
            return false;
        }

        // Reached only when the send returned normally. It uses CancellationToken.None so a late
        // cancellation cannot leave a delivered message unmarked.
        await _emailRepository.MarcarEnviadoAsync(emailId, token, CancellationToken.None);
        return true;
    }

    private async Task<(PedidoEmailFilaConteudo Conteudo, EmailDestinatariosEnvio Envio)> MontarAsync(
        PedidoTransmissao pedido,
        string numeroWeb,
        CancellationToken cancellationToken,
        bool guardarPdf = false)
    {
        // Checked before any repository call, so a null order touches neither the database nor the
        // cloud folder.
        ArgumentNullException.ThrowIfNull(pedido);
        var relatorio = await MontarRelatorioAsync(pedido, cancellationToken);
        var pdf = PedidoPdfService.GerarBytes(relatorio);
        // The PDF is kept for the upload before the recipients are checked, which may refuse the e-mail.
        if (guardarPdf) await _arquivoNuvem.GuardarAsync(numeroWeb, pdf, cancellationToken);
        var destinatarios = await _destinatariosService.ObterAsync(pedido, cancellationToken);
        // Supplies the actual To, Cc and Reply-To addresses and the test-mode flag. These are the
        // values both sent and stored in the queue.
        var envio = _emailService.PrepararDestinatarios(
            destinatarios.EmailCliente,
            destinatarios.EmailRepresentante,
            destinatarios.Copias);

        // Cc is stored as one "; "-joined string and a missing Reply-To as "". The subject, body
        // and file name all derive from numeroWeb, e.g. "123" gives "123.pdf".
        var conteudo = new PedidoEmailFilaConteudo(
            pedido.PedidoUid,
            numeroWeb,
            destinatarios.EmailCliente,
            destinatarios.EmailRepresentante,
            envio.Para,
            string.Join("; ", envio.Cc),
            envio.ReplyTo ?? "",
            "Garriren Conecta - Pedido " + numeroWeb,
            $"<p>Segue em anexo o pedido {numeroWeb} de {relatorio.Pedido.RazaoSocialCliente}.</p><p>GARRIREN</p>",
            envio.ModoTeste,
            numeroWeb + ".pdf",
            "application/pdf",
            pdf);
        return (conteudo, envio);
    }

    /// <summary>
    /// The same report the order window prints, built from the transmitted lines: numbered after
    /// sorting by brand, family and reference, with outlet lines summarised under "OUTLET".
    /// </summary>
    private async Task<PedidoRelatorio> MontarRelatorioAsync(
        PedidoTransmissao pedido,
        CancellationToken cancellationToken)
    {
        // A missing order or client aborts the whole e-mail. A missing representative does not,
        // and the report then shows only the order's representative code.
        var pedidoLocal = await _pedidoRepository.ObterPorIdAsync(pedido.IdLocal, cancellationToken)
            ?? throw new InvalidOperationException("O pedido não foi encontrado.");
        var cliente = await _clienteRepository.ObterPorIdAsync(pedidoLocal.ClienteIdLocal, cancellationToken)
            ?? throw new InvalidOperationException("O cliente do pedido não foi encontrado.");
        var dados = await _dadosRepository.CarregarAsync(cancellationToken);
        var representante = dados.Representantes.FirstOrDefault(r =>
            string.Equals(r.Codigo, pedidoLocal.CodigoRepresentante, StringComparison.OrdinalIgnoreCase));

        // The family code is the first two characters of ItemDigitado, so every transmitted item
        // needs at least two characters there. Numero starts empty and is filled only after the
        // sort.
        var linhas = pedido.Itens
            .Select(item => new PedidoRelatorioItem(
                "",
                item.ReferenciaUtilizada,
                item.ItemDigitado,
                item.Colecao ?? "",
                item.ItemDigitado[..2],
                $"{Forms.PedidoForm.ObterNomeFamilia(item.ItemDigitado[..2])} Folheado {item.ReferenciaUtilizada}",
                Forms.PedidoForm.ExibirMarca(item.Marca),
                QuantidadePorBanho(item, "AU"),
                QuantidadePorBanho(item, "AG"),
                QuantidadePorBanho(item, "ME"),
                QuantidadePorBanho(item, "RD"),
                item.Quantidade,
                item.PrecoUnitario,
                item.ValorDesconto,
                item.ValorIpi,
                item.ValorTotal,
                item.Outlet))
            .OrderBy(item => Forms.PedidoForm.ObterPrioridadeMarca(item.Marca))
            .ThenBy(item => Forms.PedidoForm.ObterPrioridadeFamilia(item.FamiliaCodigo))
            .ThenBy(item => item.Referencia, StringComparer.OrdinalIgnoreCase)
            .Select((item, indice) => item with { Numero = (indice + 1).ToString("D2") })
            .ToList();

        // Outlet lines leave their brand group: an outlet and a normal line of the same brand and
        // family form two rows. Each row counts distinct models and references ignoring case and
        // sums the quantities.
        var resumo = linhas
            .GroupBy(item => new { Marca = item.Outlet ? "OUTLET" : item.Marca, item.FamiliaCodigo })
            .OrderBy(grupo => Forms.PedidoForm.ObterPrioridadeMarca(grupo.Key.Marca))
            .ThenBy(grupo => Forms.PedidoForm.ObterPrioridadeFamilia(grupo.Key.FamiliaCodigo))
            .Select(grupo => new PedidoRelatorioResumo(
                grupo.Key.Marca,
                Forms.PedidoForm.ObterNomeFamilia(grupo.Key.FamiliaCodigo),
                grupo.Select(item => item.ModeloCodigo).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                grupo.Select(item => item.Referencia).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                grupo.Sum(item => item.Quantidade)))
            .ToList();

        return new PedidoRelatorio
        {
            Pedido = pedidoLocal,
            Cliente = cliente,
            Representante = representante == null
                ? pedidoLocal.CodigoRepresentante
                : $"{representante.Codigo} - {representante.Razao}",
            Itens = linhas,
            ResumoFamilias = resumo
        };
    }

    /// <summary>
    /// Adds up the detail quantities whose bath code matches ignoring case. An item with no
    /// matching detail yields 0.
    /// </summary>
    private static int QuantidadePorBanho(PedidoTransmissaoItem item, string banho) =>
        item.Detalhes
            .Where(d => string.Equals(d.Banho, banho, StringComparison.OrdinalIgnoreCase))
            .Sum(d => d.Quantidade);
}
