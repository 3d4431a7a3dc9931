/*
 * Immutable product whose label shows code, description and currency-formatted unit price.
 */
namespace OFF.Models;

public sealed record ProdutoPa(
    string Codigo,
    string Descricao,
    string Unidade,
    decimal Preco)
{
    public string Exibicao => $"{Codigo} - {Descricao} | {Preco:C2}/{Unidade}";
}
