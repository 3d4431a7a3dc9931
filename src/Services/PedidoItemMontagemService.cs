/*
 * Turns a six-digit item typed by the user, or a key, into a PedidoItem whose variations are built
 * from product references read through ProdutoLocalRepository. Both entry points require a saved
 * order id, fetch the references, group them by product and let MontarVariacao pair each product's
 * single normal reference with at most one baixo teor reference, checked field by field in
 * ValidarCorrespondencia. Any inconsistent data is raised as an exception with a Portuguese
 * message instead of being skipped, so a caller gets either a complete item or nothing.
 */
using OFF.Models;
using OFF.Repositories;

namespace OFF.Services;

public sealed class PedidoItemMontagemService
{
    /// <summary>
    /// Only the first two digits of the typed item are checked against this set; for example 221503
    /// has family 22 and passes, while 231503 is rejected.
    /// </summary>
    private static readonly HashSet<string> FamiliasPermitidas = new() { "12", "22", "32", "42", "62", "82" };

    private readonly ProdutoLocalRepository _produtoRepository;

    public PedidoItemMontagemService(ProdutoLocalRepository produtoRepository)
    {
        _produtoRepository = produtoRepository;
    }

    /// <summary>
    /// Overload that leaves obsolete references out by passing false for incluirObsoletos.
    /// </summary>
    public async Task<PedidoItem> MontarAsync(
        long pedidoIdLocal,
        string itemDigitado,
        CancellationToken cancellationToken = default)
    {
        return await MontarAsync(pedidoIdLocal, itemDigitado, false, cancellationToken);
    }

    public async Task<PedidoItem> MontarAsync(
        long pedidoIdLocal,
        string itemDigitado,
        bool incluirObsoletos,
        CancellationToken cancellationToken = default)
    {
        // A non-positive id means the order header has no local id yet, so there is nothing to
        // attach items to.
        if (pedidoIdLocal <= 0)
        {
            throw new InvalidOperationException("Salve o cabeçalho do pedido antes de incluir itens.");
        }

        // Surrounding spaces are trimmed first, so " 221503 " is accepted; inner spaces, letters
        // or any length other than six fail the check below.
        itemDigitado = itemDigitado.Trim();
        if (itemDigitado.Length != 6 || itemDigitado.Any(c => !char.IsAsciiDigit(c)))
        {
            throw new InvalidDataException("O item deve possuir exatamente seis números.");
        }

        var familia = itemDigitado[..2];
        if (!FamiliasPermitidas.Contains(familia))
        {
            throw new InvalidDataException($"A família {familia} não é permitida no pedido.");
        }

        var referencias = await _produtoRepository.ListarPorItemAsync(itemDigitado, incluirObsoletos, cancellationToken);
        if (referencias.Count == 0)
        {
            throw new InvalidOperationException($"O item {itemDigitado} não possui variações disponíveis para venda.");
        }

        // All references of one item must share one collection, compared ignoring case: "A" and
        // "a" count as one and the first spelling met is kept, while "A" and "B" abort the build.
        var colecoes = referencias
            .Select(referencia => referencia.Colecao)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (colecoes.Length != 1)
        {
            throw new InvalidDataException($"O item {itemDigitado} possui mais de uma coleção ativa.");
        }

        // Each product code, compared ignoring case, becomes one variation, and the five-key
        // ordering makes the list order deterministic.
        var variacoes = referencias
            .GroupBy(referencia => referencia.Produto, StringComparer.OrdinalIgnoreCase)
            .Select(MontarVariacao)
            .OrderBy(variacao => variacao.CodBanho)
            .ThenBy(variacao => variacao.Banho)
            .ThenBy(variacao => variacao.Tamanho)
            .ThenBy(variacao => variacao.Acabamento)
            .ThenBy(variacao => variacao.Produto)
            .ToList();

        return new PedidoItem
        {
            PedidoIdLocal = pedidoIdLocal,
            Item = itemDigitado,
            Familia = familia,
            Colecao = colecoes[0],
            Variacoes = variacoes
        };
    }

    /// <summary>
    /// Unlike MontarAsync, this skips the six-digit, family and single-collection checks and sorts
    /// variations only by CodBanho, Tamanho and Acabamento. The key must be at least six characters
    /// long, or the range slicing below throws.
    /// </summary>
    public async Task<PedidoItem> MontarOportunidadeAsync(
        long pedidoIdLocal, string chave, CategoriaOportunidade categoria,
        CancellationToken cancellationToken = default)
    {
        if (pedidoIdLocal <= 0)
        {
            throw new InvalidOperationException("Salve o cabeçalho antes de incluir itens.");
        }

        var referencias = await _produtoRepository.ListarOportunidadesAsync(chave, categoria, cancellationToken);
        if (referencias.Count == 0)
        {
            throw new InvalidOperationException("Estoque indisponível para este produto.");
        }

        var variacoes = referencias
            .GroupBy(r => r.Produto, StringComparer.OrdinalIgnoreCase)
            .Select(MontarVariacao)
            .OrderBy(v => v.CodBanho).ThenBy(v => v.Tamanho).ThenBy(v => v.Acabamento)
            .ToList();

        // For a key such as 221503XYZ, this yields item 221503, family 22 and collection XYZ.
        return new PedidoItem
        {
            PedidoIdLocal = pedidoIdLocal,
            Item = chave[..6],
            Familia = chave[..2],
            Colecao = chave[6..],
            Variacoes = variacoes
        };
    }

    private static PedidoItemVariacao MontarVariacao(
        IGrouping<string, ProdutoReferencia> grupo)
    {
        // A reference counts as normal when it starts with a digit; anything else in the group,
        // including a blank reference, goes to the baixo teor side.
        var normais = grupo.Where(referencia => ReferenciaNormal(referencia.Referencia)).ToArray();
        var baixoTeor = grupo.Where(referencia => !ReferenciaNormal(referencia.Referencia)).ToArray();

        // Exactly one normal reference per product is required; both zero and several fail.
        if (normais.Length != 1)
        {
            throw new InvalidDataException(
                $"O produto {grupo.Key} não possui uma única referência normal.");
        }

        if (baixoTeor.Length > 1)
        {
            throw new InvalidDataException(
                $"O produto {grupo.Key} possui mais de uma referência de baixo teor.");
        }

        var normal = normais[0];
        // SingleOrDefault cannot throw here, because the check above already limits baixoTeor to
        // zero or one entries.
        var bt = baixoTeor.SingleOrDefault();

        if (normal.Preco is null)
        {
            throw new InvalidDataException($"A referência {normal.Referencia} não possui preço.");
        }

        if (string.IsNullOrWhiteSpace(normal.CodTer))
        {
            throw new InvalidDataException($"A referência {normal.Referencia} não possui CodTer.");
        }

        // A missing baixo teor reference is allowed and leaves both baixo teor fields null, but
        // one that exists must carry a price.
        if (bt?.Preco is null)
        {
            if (bt is not null)
            {
                throw new InvalidDataException($"A referência {bt.Referencia} não possui preço.");
            }
        }

        ValidarCorrespondencia(normal, bt);

        return new PedidoItemVariacao
        {
            Produto = normal.Produto,
            ReferenciaNormal = normal.Referencia,
            ReferenciaBaixoTeor = bt?.Referencia,
            Banho = normal.Banho,
            Tamanho = normal.Tamanho,
            Acabamento = normal.Acabamento,
            CodTer = normal.CodTer,
            CodBanho = normal.CodBanho,
            Marca = normal.Marca,
            Promocao = normal.Promocao,
            Outlet = normal.Outlet,
            Peso = normal.Peso,
            PrecoBaseNormal = Arredondar(normal.Preco.Value),
            PrecoBaseBaixoTeor = bt?.Preco is null ? null : Arredondar(bt.Preco.Value)
        };
    }

    /// <summary>
    /// Returns without checks when there is no baixo teor reference. Otherwise Colecao, Banho,
    /// Tamanho, Acabamento, CodBanho and Marca must match pairwise ignoring case, where two nulls
    /// count as equal, and the first mismatch throws.
    /// </summary>
    private static void ValidarCorrespondencia(
        ProdutoReferencia normal, ProdutoReferencia? baixoTeor)
    {
        if (baixoTeor is null)
        {
            return;
        }

        string[] valoresNormais =
        {
            normal.Colecao, normal.Banho, normal.Tamanho, normal.Acabamento,
            normal.CodBanho, normal.Marca
        };
        string[] valoresBaixoTeor =
        {
            baixoTeor.Colecao, baixoTeor.Banho, baixoTeor.Tamanho, baixoTeor.Acabamento,
            baixoTeor.CodBanho, baixoTeor.Marca
        };

        for (var posicao = 0; posicao < valoresNormais.Length; posicao++)
        {
            if (!string.Equals(
                valoresNormais[posicao],
                valoresBaixoTeor[posicao],
                StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    $"As referências do produto {normal.Produto} não correspondem entre si.");
            }
        }
    }

    private static bool ReferenciaNormal(string? referencia)
    {
        return !string.IsNullOrWhiteSpace(referencia) && char.IsAsciiDigit(referencia[0]);
    }

    /// <summary>
    /// Halves round away from zero, so 10.005 becomes 10.01 and -10.005 becomes -10.01, whereas
    /// decimal.Round's default to-even mode would give 10.00.
    /// </summary>
    private static decimal Arredondar(decimal valor)
    {
        return decimal.Round(valor, 2, MidpointRounding.AwayFromZero);
    }
}
