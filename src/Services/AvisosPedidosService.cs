/*
 * Keeps a per-user JSON record of order PDFs received from cloud storage, with each PDF's receipt
 * time, order date and seen flag. ConsultarAsync asks for receipts since a stored cursor, has new
 * order numbers identified against the web database, merges them into the record and saves it.
 * DefinirConcluidoAsync toggles the seen flag. Both run under one semaphore, lazily load the file
 * on first use, and only replace the in-memory state after the file has been written.
 */
using System.Text.Json;
using OFF.Configuration;
using OFF.Data;
using OFF.Models;
using OFF.Repositories;

namespace OFF.Services;
#nullable enable
public sealed class EstadoAvisosPedidos
{
    public long? Cursor { get; set; }
    public bool DatasAtualizadas { get; set; }
    public List<AvisoPedidoRecebido> Pedidos { get; set; } = [];
}

public sealed class AvisosPedidosService
{
    public IReadOnlyList<AvisoPedidoRecebido> Pedidos => _estado?.Pedidos.ToArray() ?? [];
    /// <summary>
    /// Enabled only for one fixed user name, compared after trimming and ignoring case, and only
    /// when the session may access PDFs.
    /// </summary>
    public static bool Habilitado(SessaoUsuario sessao) => sessao.PodeAcessarPdfs && string.Equals(sessao.Usuario.Trim(), "OPERADOR1", StringComparison.OrdinalIgnoreCase);
    public static AvisosPedidosService Criar(SessaoUsuario sessao)
    {
        if (!Habilitado(sessao)) throw new UnauthorizedAccessException();
        // The file name is the hex SHA-256 of the trimmed, upper-cased user, so differences in
        // case or padding map to the same file.
        var usuario = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(sessao.Usuario.Trim().ToUpperInvariant())));
        var arquivo = Path.Combine(CaminhosApp.PastaDados, "Recebimentos", usuario + ".json");
        return new AvisosPedidosService(arquivo,
            (desde, ct) => PedidoArquivoNuvemService.ListarRecebidosAsync(new ConexaoConfigService().Ler().ChaveAdministrativaPdfs, desde, ct),
            (pedidos, ct) => new PedidoWebRepository(new SqlConnectionFactory(new ConexaoConfigService().Ler()), System.Windows.Forms.Application.ProductVersion).ListarIdentificacaoRecebidosAsync(pedidos, sessao, ct));
    }
    private readonly string _arquivo;
    private readonly Func<long?, CancellationToken, Task<ConsultaPdfsRecebidos>> _consultar;
    private readonly Func<IReadOnlyList<PdfPedidoRecebido>, CancellationToken, Task<IReadOnlyList<AvisoPedidoRecebido>>> _identificar;
    private readonly SemaphoreSlim _controle = new(1, 1); private EstadoAvisosPedidos? _estado;
    public AvisosPedidosService(string arquivo, Func<long?, CancellationToken, Task<ConsultaPdfsRecebidos>> consultar, Func<IReadOnlyList<PdfPedidoRecebido>, CancellationToken, Task<IReadOnlyList<AvisoPedidoRecebido>>> identificar)
    { _arquivo = arquivo; _consultar = consultar; _identificar = identificar; }
    public async Task<int> ConsultarAsync(CancellationToken ct = default)
    {
        await _controle.WaitAsync(ct);
        try
        {
            _estado ??= Ler();
            // The query restarts one unit before the cursor so receipts stamped at the boundary
            // are not missed, and repeats are dropped by the known-number set. For example, cursor
            // 1000 queries from 999.
            var consulta = await _consultar(_estado.Cursor is null ? null : Math.Max(0, _estado.Cursor.Value - 1), ct);
            if (consulta.Agora <= 0 || (_estado.Cursor is not null && consulta.Agora < _estado.Cursor.Value)) throw new InvalidDataException("Horário do arquivo web inconsistente. A consulta será repetida.");
            var conhecidos = _estado.Pedidos.Select(p => p.Numero).ToHashSet(StringComparer.Ordinal);
            var novos = consulta.Pedidos.Where(p => !conhecidos.Contains(p.Numero)).DistinctBy(p => p.Numero).ToArray();
            // Stored orders still lacking an order date are retried only on the first query after
            // the flag is false, since every saved state sets it to true.
            var pendentes = (_estado.DatasAtualizadas ? [] : _estado.Pedidos.Where(p => p.DataPedido is null).Select(p => new PdfPedidoRecebido(p.Numero, p.Recebido)));
            var a_atualizar = novos.Concat(pendentes).DistinctBy(p => p.Numero).ToArray();
            var detalhes = a_atualizar.Length == 0 ? Array.Empty<AvisoPedidoRecebido>() : await _identificar(a_atualizar, ct);
            // If any new number is not identified, the method throws before saving, so the cursor
            // does not advance and the next query fetches those receipts again.
            if (novos.Any(n => !detalhes.Any(d => d.Numero == n.Numero))) throw new InvalidDataException("Identificação incompleta. A consulta será repetida.");
            var estado = new EstadoAvisosPedidos
            {
                Cursor = consulta.Agora,
                DatasAtualizadas = true,
                Pedidos = _estado.Pedidos.Select(p => p with { DataPedido = p.DataPedido ?? detalhes.FirstOrDefault(d => d.Numero == p.Numero)?.DataPedido })
                .Concat(detalhes)
                .DistinctBy(p => p.Numero)
                .Where(p => p.Recebido >= consulta.Agora - 60L * 60 * 24 * 61)
                .OrderByDescending(p => p.Recebido).ThenBy(p => p.Numero).ToList()
            };
            Salvar(estado); _estado = estado; return novos.Length;
        }
        finally { _controle.Release(); }
    }
    public async Task MarcarVistoAsync(string numero, CancellationToken ct = default) => await DefinirConcluidoAsync(numero, true, ct);
    public async Task DefinirConcluidoAsync(string numero, bool concluido, CancellationToken ct = default)
    {
        await _controle.WaitAsync(ct);
        try
        {
            _estado ??= Ler();
            // An unknown number leaves the list unchanged, but the state is still saved.
            var estado = new EstadoAvisosPedidos { Cursor = _estado.Cursor, DatasAtualizadas = _estado.DatasAtualizadas, Pedidos = _estado.Pedidos.Select(p => p.Numero == numero ? p with { Visto = concluido } : p).ToList() };
            Salvar(estado); _estado = estado;
        }
        finally { _controle.Release(); }
    }
    private EstadoAvisosPedidos Ler()
    {
        if (!File.Exists(_arquivo)) return new EstadoAvisosPedidos();
        var estado = System.Text.Json.JsonSerializer.Deserialize<EstadoAvisosPedidos>(File.ReadAllText(_arquivo));
        // A missing file starts an empty state. A file present without a positive cursor or
        // without a list is refused instead of being reset.
        if (estado is null || estado.Pedidos is null || estado.Cursor is not > 0) throw new InvalidDataException("Não foi possível ler o controle de recebimentos. Procure o suporte.");
        return estado;
    }
    private void Salvar(EstadoAvisosPedidos estado)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_arquivo))!);
        // The state is written to a unique temporary file and then moved over the target, so a
        // failed write never leaves a half-written record. The finally block removes any temporary
        // file left behind.
        var tmp = _arquivo + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(estado)); File.Move(tmp, _arquivo, true); }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
}
