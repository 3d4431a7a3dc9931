using System.Diagnostics;
using OFF.Models;
using OFF.Repositories;

namespace OFF.Services;

public sealed record ResultadoDescarregamento(int ClientesTransmitidos, long DuracaoMs)
{
    /// <summary>
    /// Alterados cuja edição local foi descartada porque o cliente foi alterado na Web depois
    /// da carga do vendedor.
    /// </summary>
    public int ClientesRestauradosPelaWeb { get; init; }
}

public sealed class DescarregamentoService
{
    /// <summary>
    /// With N clients to send, the run waits (N-1) × 15 s, so 5 clients add one minute of pauses.
    /// </summary>
    private static readonly TimeSpan IntervaloEntreTransmissoes = TimeSpan.FromSeconds(15);
    private readonly ClienteLocalRepository _clienteLocalRepository;
    private readonly ClienteWebRepository _clienteWebRepository;
    private readonly HistoricoSincronizacaoRepository _historicoRepository;
    private readonly ProtecaoSincronizacaoWebService _protecaoWebService;

    public DescarregamentoService(
        ClienteLocalRepository clienteLocalRepository,
        ClienteWebRepository clienteWebRepository,
        HistoricoSincronizacaoRepository historicoRepository,
        ProtecaoSincronizacaoWebService protecaoWebService)
    {
        _clienteLocalRepository = clienteLocalRepository;
        _clienteWebRepository = clienteWebRepository;
        _historicoRepository = historicoRepository;
        _protecaoWebService = protecaoWebService;
    }

    public Task<bool> ExistemPendenciasAsync(CancellationToken cancellationToken = default)
        => _clienteLocalRepository.ExistemPendenciasAsync(cancellationToken);

    public async Task<ResultadoDescarregamento> ExecutarAsync(
        CancellationToken cancellationToken = default)
    {
        // The protection check runs before any pending client is read, so a refusal here leaves no
        // history entry.
        await _protecaoWebService.ValidarTransmissaoAsync(cancellationToken);

        var clientes = await _clienteLocalRepository.ListarPendentesAsync(cancellationToken);
        // With nothing pending, no history entry is written and the result reports zero clients
        // and zero milliseconds.
        if (clientes.Count == 0)
        {
            return new ResultadoDescarregamento(0, 0);
        }

        var cronometro = Stopwatch.StartNew();
        long historicoId = await _historicoRepository.IniciarAsync(
            OperacaoSincronizacao.Descarregar,
            DateTime.Now,
            cancellationToken);

        try
        {
            // New clients always go out; only altered ones may be replaced by the Web version.
            var paraTransmitir = clientes.Where(c => c.Situacao == SituacaoSincronizacao.Novo).ToList();
            var alterados = clientes.Where(c => c.Situacao == SituacaoSincronizacao.Alterado).ToList();
            var restauradosPelaWeb = new List<Cliente>();
            // Versão atual de cada alterado na Web, enviada junto da transmissão.
            var versoesWebEsperadas = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

            if (alterados.Count > 0)
            {
                // Confere, para cada cliente alterado, se ele mudou na Web depois da carga.
                // Se mudou, o registro local recebe a versão da Web (sem a edição local);
                // caso contrário segue para transmissão normal.
                var webAtuais = (await _clienteWebRepository.ListarPorCodigosAsync(
                        alterados.Select(c => c.CodCliWeb).ToArray(), cancellationToken))
                    .ToDictionary(c => c.CodCliWeb, StringComparer.OrdinalIgnoreCase);

                foreach (var local in alterados)
                {
                    // One altered client missing on the Web aborts the whole run before anything
                    // is sent, and the error is logged in the history.
                    if (!webAtuais.TryGetValue(local.CodCliWeb!, out var web))
                    {
                        // Sem o cliente na Web não é possível enviar a edição nem restaurá-lo.
                        throw new InvalidOperationException(
                            "O cliente " + local.CodCliWeb + " não foi encontrado na Web.");
                    }

                    var versaoLocalCarregada = ObterVersaoWeb(local);
                    var versaoWebAtual = ObterVersaoWeb(web);
                    versoesWebEsperadas[local.CodCliWeb!] = versaoWebAtual;

                    // The local edit is dropped only when the Web version is newer than both the
                    // loaded version and the local edit time. Example: loaded 10:00, local edit
                    // 11:00, Web 10:30 means the edit is still sent.
                    if (versaoWebAtual > versaoLocalCarregada &&
                        versaoWebAtual > local.DataAlteracaoLocal)
                    {
                        restauradosPelaWeb.Add(web);
                    }
                    else
                    {
                        paraTransmitir.Add(local);
                    }
                }
            }

            var transmissoes = new List<ClienteTransmitido>();
            if (paraTransmitir.Count > 0)
            {
                for (int i = 0; i < paraTransmitir.Count; i++)
                {
                    var cliente = paraTransmitir[i];

                    // Envia apenas a versão Web esperada do cliente desta transmissão.
                    var versoesEsperadas =
                        new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
                    // New clients have no entry here, so they are sent with an empty
                    // expected-version map.
                    if (versoesWebEsperadas.TryGetValue(cliente.CodCliWeb!, out var versaoEsperada))
                    {
                        versoesEsperadas[cliente.CodCliWeb!] = versaoEsperada;
                    }

                    var resultado = await _clienteWebRepository.TransmitirAsync(
                        [cliente],
                        versoesEsperadas,
                        cancellationToken);
                    // Each result is applied locally right after its own send, so clients already
                    // sent keep their state if a later send or the delay fails or is cancelled.
                    await _clienteLocalRepository.AplicarTransmissoesAsync(
                        resultado, cancellationToken);
                    transmissoes.AddRange(resultado);

                    if (i + 1 < paraTransmitir.Count)
                    {
                        // A transmissão é serial; o intervalo evita vários envios seguidos
                        // contra o servidor.
                        await Task.Delay(IntervaloEntreTransmissoes, cancellationToken);
                    }
                }
            }

            // Web versions are written locally only after every transmission has succeeded; a
            // failure in the loop leaves them pending.
            if (restauradosPelaWeb.Count > 0)
            {
                await _clienteLocalRepository.AplicarAtualizacaoAsync(
                    restauradosPelaWeb, cancellationToken);
            }

            cronometro.Stop();
            await _historicoRepository.ConcluirAsync(
                historicoId,
                DateTime.Now,
                cronometro.ElapsedMilliseconds,
                new ContadoresSincronizacao(0, 0, 0, transmissoes.Count),
                cancellationToken);

            return new ResultadoDescarregamento(transmissoes.Count, cronometro.ElapsedMilliseconds)
            {
                ClientesRestauradosPelaWeb = restauradosPelaWeb.Count
            };
        }
        catch (Exception exception)
        {
            cronometro.Stop();
            await _historicoRepository.RegistrarErroAsync(
                historicoId,
                DateTime.Now,
                cronometro.ElapsedMilliseconds,
                exception.Message,
                CancellationToken.None);
            throw;
        }
    }

    // Versão Web do cliente: a data de alteração quando for mais nova que a de inclusão;
    // caso contrário, a data de inclusão.
    private static DateTime ObterVersaoWeb(Cliente cliente)
    {
        // A missing date counts as 1900-01-01, so a client without either date always compares as
        // the oldest version.
        var minimo = new DateTime(1900, 1, 1);
        var inclusao = cliente.DataInclusao ?? minimo;
        var alteracao = cliente.DataAlteracao ?? minimo;

        return alteracao > inclusao ? alteracao : inclusao;
    }

    /// <summary>
    /// Descarta pendências locais e traz a versão atual do banco Web.
    /// Novos exclusivos deste dispositivo são removidos; os demais recebem a versão da Web.
    /// </summary>
    public async Task DescartarPendenciasAsync(CancellationToken cancellationToken = default)
    {
        var pendentes = await _clienteLocalRepository.ListarPendentesAsync(cancellationToken);
        if (pendentes.Count == 0)
        {
            return;
        }

        var novos = pendentes.Where(c => c.Situacao == SituacaoSincronizacao.Novo).ToList();
        var alterados = pendentes
            .Where(c => c.Situacao == SituacaoSincronizacao.Alterado)
            .ToList();

        // Nothing local is changed until every altered code is found on the Web; one missing code
        // throws and the new clients are kept as well.
        if (alterados.Count > 0)
        {
            // Lê os clientes na Web pelos códigos dos alterados.
            // Apenas depois desta confirmação a base local descarta a linha pendente.
            var codigos = alterados.Select(c => c.CodCliWeb!).ToArray();
            var clientesWeb = await _clienteWebRepository.ListarPorCodigosAsync(
                codigos, cancellationToken);

            var encontrados = clientesWeb
                .Select(c => c.CodCliWeb)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var ausentes = codigos.Where(c => !encontrados.Contains(c)).ToArray();
            if (ausentes.Length != 0)
            {
                throw new InvalidOperationException(
                    "Cliente(s) não encontrado(s) no banco web: " +
                    string.Join(", ", ausentes) + ".");
            }

            await _clienteLocalRepository.AplicarAtualizacaoAsync(
                clientesWeb, cancellationToken);
        }

        // New clients are deleted only after the altered ones were restored, and they are deleted
        // even when there are no altered ones.
        await _clienteLocalRepository.ExcluirNovosAsync(
            novos.Select(c => c.IdLocal).ToArray(), cancellationToken);
    }
}
