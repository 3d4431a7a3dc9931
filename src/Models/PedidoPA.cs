/*
 * Holds an auxiliary order with its client, header fields and item list, and derives its display
 * number, status label and total from them on each read. Validar throws InvalidDataException with
 * a message for the first rule that fails, so only one problem is reported per call.
 */
using System.IO;
using System.Linq;

namespace OFF.Models;

public sealed class PedidoPa
{
    public string Id { get; set; } = Guid.NewGuid().ToString("D");
    public long? NumeroWeb { get; set; }
    public int Revisao { get; set; }
    public string? NumeroLocal { get; set; }
    public Guid? PedidoNormalUid { get; set; }
    public string? PedidoNormalNumeroLocal { get; set; }
    public string? PedidoNormalNumeroWeb { get; set; }
    /// <summary>
    /// Picks the number by precedence. A non-blank NumeroLocal wins. Otherwise the web number is
    /// padded to twelve digits, so 42 gives "PA-000000000042". Otherwise the result is "RASCUNHO"
    /// plus the first eight characters of Id in upper case.
    /// </summary>
    public string Numero => string.IsNullOrWhiteSpace(NumeroLocal)
        ? (NumeroWeb is null ? "RASCUNHO " + Id[..8].ToUpperInvariant() : $"PA-{NumeroWeb:000000000000}")
        : NumeroLocal;
    public string Status { get; set; } = "N";
    /// <summary>
    /// Maps the codes N, D and T to labels, and shows any other code as it is.
    /// </summary>
    public string Situacao => Status switch { "N" => "Rascunho", "D" => "Finalizado", "T" => "Transmitido", _ => Status };
    public DateTime CriadoEm { get; set; } = DateTime.Now;
    public long ClienteId { get; set; }
    public Cliente Cliente { get; set; } = new();
    public string ClienteNome => Cliente.RazaoSocial ?? "";
    public string Cidade { get; set; } = "";
    public string Comprador { get; set; }
    public string Representante { get; set; } = "";
    public string Usuario { get; set; } = "";
    public string EmailRepresentante { get; set; } = "";
    public string Observacao { get; set; } = "";
    public string TipoVendaCodigo { get; set; } = "";
    public string TipoVendaDescricao { get; set; } = "";
    public string FormaPagamentoCodigo { get; set; } = "BOLETO";
    public string FormaPagamentoDescricao { get; set; } = "BOLETO";
    public string CondPagCodigo { get; set; } = "";
    public string CondPagDescricao { get; set; } = "";
    public bool PedidoEspecial { get; set; }
    public bool Brinde { get; set; }
    public bool Inclusao { get; set; }
    public string EmailStatus { get; set; } = "Pendente";
    public List<ItemPedidoPa> Itens { get; set; } = new();
    /// <summary>
    /// Sums the item totals on every read, giving zero when there are no items.
    /// </summary>
    public decimal Total => Itens.Sum(i => i.Total);

    public void Validar()
    {
        // ClienteNome falls back to an empty string when RazaoSocial is null, so a client without
        // a name also fails here.
        if (ClienteId <= 0 || string.IsNullOrWhiteSpace(Cliente.CodCliWeb) || string.IsNullOrWhiteSpace(ClienteNome))
            throw new InvalidDataException("Selecione o cliente.");
        if (string.IsNullOrWhiteSpace(Representante) || string.IsNullOrWhiteSpace(Usuario))
            throw new InvalidDataException("Representante não identificado.");
        if (Observacao.Length > 4000) throw new InvalidDataException("A observação aceita até 4.000 caracteres.");
        // Accepts from 1 to 300 items inclusive.
        if (Itens.Count is < 1 or > 300) throw new InvalidDataException("Inclua de 1 a 300 itens.");
        // Each item needs a code of 1 to 50 characters and a description. Its quantity must be
        // above 0, at most 999999 and have at most three decimals. Its price must be from 0 to
        // 999999. Only unit "GR" may be fractional: 1.5 passes as "GR" and fails as "UN", and
        // 1.2345 fails even as "GR".
        foreach (var item in Itens)
            if (string.IsNullOrWhiteSpace(item.Codigo) || item.Codigo.Length > 50 ||
                string.IsNullOrWhiteSpace(item.Descricao) || item.Quantidade <= 0 || item.Quantidade > 999999 ||
                item.Preco < 0 || item.Preco > 999999 || decimal.Round(item.Quantidade, 3) != item.Quantidade ||
                (item.Unidade != "GR" && decimal.Truncate(item.Quantidade) != item.Quantidade))
                throw new InvalidDataException("Confira a quantidade e a unidade dos itens. Apenas gramas aceitam frações (até 3 casas).");
    }
}
