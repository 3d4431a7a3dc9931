/*
 * Resolves who gets an order e-mail. The client address comes from the client repository. The
 * operating user's address is used both as the representative and as the first copy. The
 * authenticated user's address is added as a copy only when that user's profile is 5. Each address
 * is trimmed and parsed, and the first missing or invalid one throws InvalidDataException naming
 * its source.
 */
using MimeKit;
using OFF.Models;
using OFF.Repositories;

namespace OFF.Services;

public sealed record PedidoEmailDestinatarios(
    string EmailCliente,
    string EmailRepresentante,
    IReadOnlyList<string> Copias);

public sealed class PedidoEmailDestinatariosService
{
    private readonly ClienteLocalRepository clienteRepository;
    private readonly UsuarioLocalRepository usuarioRepository;

    public PedidoEmailDestinatariosService(ClienteLocalRepository clienteRepository,
        UsuarioLocalRepository usuarioRepository)
    {
        this.clienteRepository = clienteRepository;
        this.usuarioRepository = usuarioRepository;
    }

    public async Task<PedidoEmailDestinatarios> ObterAsync(
        PedidoTransmissao pedido,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(pedido);

        var emailCliente = await clienteRepository.ObterEmailPorCodigoAsync(pedido.CodigoCliente, cancellationToken).ConfigureAwait(false);
        var usuarioOperacao = await usuarioRepository.ObterAsync(pedido.UsuarioOperacao, cancellationToken).ConfigureAwait(false);
        // A missing operating user counts as a missing e-mail and throws.
        var emailOperacao = Validar(usuarioOperacao?.Email, "usuário " + pedido.UsuarioOperacao);

        var copias = new List<string> { emailOperacao };
        var usuarioAutenticado = await usuarioRepository.ObterAsync(pedido.UsuarioAutenticado, cancellationToken).ConfigureAwait(false);
        // The pattern is null-safe: an unknown user or any other profile adds no copy.
        if (usuarioAutenticado?.Perfil is 5)
        {
            var emailUsuario = Validar(usuarioAutenticado.Email, "usuário " + pedido.UsuarioAutenticado);
            // The check ignores case, so the same address differing only in case is not copied
            // twice.
            if (!copias.Contains(emailUsuario, StringComparer.OrdinalIgnoreCase))
                copias.Add(emailUsuario);
        }

        return new PedidoEmailDestinatarios(
            Validar(emailCliente, "cliente " + pedido.CodigoCliente),
            emailOperacao,
            copias);
    }

    private static string Validar(string? email, string origem)
    {
        var valor = email?.Trim();
        if (string.IsNullOrWhiteSpace(valor) || !MailboxAddress.TryParse(valor, out var endereco))
            throw new InvalidDataException($"O e-mail do {origem} não está cadastrado ou é inválido.");
        return endereco.Address;
    }
}
