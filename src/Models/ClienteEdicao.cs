/*
 * Holds a client's editable fields as nullable values. Criar copies them from a Cliente, passing
 * every text field through Normalizar and cutting the date down to its day part. ClienteNovo pairs
 * that data with TipoPessoa and the optional CPF and CNPJ.
 */
namespace OFF.Models;

public sealed record ClienteEdicao(
    string? RazaoSocial,
    string? NomeFantasia,
    string? Contato,
    string? Fone01,
    string? Fone02,
    string? Endereco,
    string? Numero,
    string? Complemento,
    string? Bairro,
    string? CEP,
    string? Municipio,
    string? Estado,
    string? IE,
    string? RG,
    DateTime? DataAberturaNascimento,
    string? Email,
    string? CondPag,
    string? ModeloPedVend,
    string? TipoVenda,
    string? Repres,
    string? Observacao,
    string? TipoCliente,
    string? RedeSocial,
    string? SiteDominio,
    string? OrigemCliente)
{
    /// <summary>
    /// Blank or whitespace-only text on the Cliente becomes null here. The date's time of day is
    /// dropped, so 14:30 on a given day becomes midnight of that same day.
    /// </summary>
    public static ClienteEdicao Criar(Cliente cliente) => new(
        Normalizar(cliente.RazaoSocial),
        Normalizar(cliente.NomeFantasia),
        Normalizar(cliente.Contato),
        Normalizar(cliente.Fone01),
        Normalizar(cliente.Fone02),
        Normalizar(cliente.Endereco),
        Normalizar(cliente.Numero),
        Normalizar(cliente.Complemento),
        Normalizar(cliente.Bairro),
        Normalizar(cliente.CEP),
        Normalizar(cliente.Municipio),
        Normalizar(cliente.Estado),
        Normalizar(cliente.IE),
        Normalizar(cliente.RG),
        cliente.DataAberturaNascimento?.Date,
        Normalizar(cliente.Email),
        Normalizar(cliente.CondPag),
        Normalizar(cliente.ModeloPedVend),
        Normalizar(cliente.TipoVenda),
        Normalizar(cliente.Repres),
        Normalizar(cliente.Observacao),
        Normalizar(cliente.TipoCliente),
        Normalizar(cliente.RedeSocial),
        Normalizar(cliente.SiteDominio),
        Normalizar(cliente.OrigemCliente));

    /// <summary>
    /// The result is either null or a non-empty string with no leading or trailing whitespace.
    /// </summary>
    public static string? Normalizar(string? valor)
    {
        valor = valor?.Trim();
        // Trim turns "  " into "", which this line then returns as null. " abc " comes back as
        // "abc", and null passes through unchanged.
        return string.IsNullOrEmpty(valor) ? null : valor;
    }
}

public sealed record ClienteNovo(
    string TipoPessoa,
    string? CPF,
    string? CNPJ,
    ClienteEdicao Dados);
