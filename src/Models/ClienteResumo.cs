/*
 * Holds three immutable client shapes whose values are set only at creation. ClienteResumo carries
 * display fields plus a SituacaoSincronizacao. ClientePedidoResumo carries order-related fields
 * and a computed Exibicao. ClienteTransmitido links a local id to two client codes.
 */
namespace OFF.Models;

public sealed class ClienteResumo
{
    public long IdLocal { get; init; }
    /// <summary>
    /// CodCliWeb starts as an empty string, so it is not null unless an initializer assigns null.
    /// </summary>
    public string CodCliWeb { get; init; } = "";
    public string? RazaoSocial { get; init; }
    public string? NomeFantasia { get; init; }
    public string? Documento { get; init; }
    public string? Municipio { get; init; }
    public string? Estado { get; init; }
    public string? Repres { get; init; }
    public string? TipoPessoa { get; init; }
    public string? Telefone { get; init; }
    public string? WhatsApp { get; init; }
    public DateTime? DataAlteracao { get; init; }
    public SituacaoSincronizacao Situacao { get; init; }
}

public sealed class ClientePedidoResumo
{
    public long IdLocal { get; init; }
    public string CodCliWeb { get; init; } = "";
    public string RazaoSocial { get; init; } = "";
    public string? NomeFantasia { get; init; }
    public string? Contato { get; init; }
    public string TipoPessoa { get; init; } = "";
    public string Repres { get; init; } = "";
    public string? MunicipioCodigo { get; init; }
    public string? Municipio { get; init; }
    public string? Estado { get; init; }
    public string? TipoVenda { get; init; }
    public string? ModeloPedido { get; init; }
    public string? CondPag { get; init; }
    /// <summary>
    /// Exibicao is recomputed on every read. CodCliWeb "12" and RazaoSocial "ACME" give "12 -
    /// ACME", and the empty defaults give " - ".
    /// </summary>
    public string Exibicao => $"{CodCliWeb} - {RazaoSocial}";
}

/// <summary>
/// Positional record, so two instances are equal when IdLocal and both codes match.
/// </summary>
public sealed record ClienteTransmitido(
    long IdLocal,
    string CodCliWeb,
    string CodCliRenlara);
