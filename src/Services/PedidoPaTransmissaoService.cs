/*
 * Sends a finalized auxiliary order to the web side and stores the returned number and PDF
 * locally. It then emails that PDF to the client and the representative. Status "D" is required
 * before transmitting, and transmission sets status "T", which the email step requires. The email
 * step is also public, so it can be retried on its own.
 */
using Microsoft.Data.Sqlite;
using MimeKit;
using OFF.Models;
using OFF.Repositories;

namespace OFF.Services;

public sealed class PedidoPaTransmissaoService
{
    private readonly PedidoPaLocalRepository _local;
    private readonly PedidoPaWebRepository _web;
    private readonly ClienteLocalRepository _clientes;
    private readonly UsuarioLocalRepository _usuarios;

    public PedidoPaTransmissaoService(PedidoPaLocalRepository local, PedidoPaWebRepository web,
        ClienteLocalRepository clientes, UsuarioLocalRepository usuarios)
    {
        _local = local;
        _web = web;
        _clientes = clientes;
        _usuarios = usuarios;
    }

    public async Task TransmitirAsync(PedidoPa p, SessaoUsuario sessao)
    {
        if (p.Status != "D")
            throw new InvalidOperationException("Finalize o pedido antes de transmitir.");
        var cliente = await _clientes.ObterPorIdAsync(p.ClienteId)
                      ?? throw new InvalidOperationException("Cliente não encontrado.");
        // Any non-default client situation blocks transmission, and the message tells the user to
        // transmit the client changes first.
        if (cliente.Situacao != default)
            throw new InvalidOperationException(
                "Use TRANSMITIR na tela inicial para enviar primeiro as alterações do cliente.");
        // The stored client's web code replaces the one carried on the order before the web call.
        p.Cliente.CodCliWeb = cliente.CodCliWeb;
        var (numero, pdf) = await _web.TransmitirAsync(p, sessao);
        p.NumeroWeb = numero;
        p.Status = "T";
        // Saves the web number, the new status and the PDF returned by the web call together.
        await _local.SalvarAsync(p, sessao, pdf, true);
        await EnviarEmailAsync(p, sessao);
    }

    public async Task EnviarEmailAsync(PedidoPa p, SessaoUsuario sessao)
    {
        if (p.Status != "T")
            throw new InvalidOperationException("Transmita o pedido primeiro.");
        // Allowed only with order-management permission, and only for administrators or the
        // order's own representative.
        if (!sessao.PodeGerenciarPedidos ||
            (!sessao.PerfilAdministrador && p.Representante != sessao.CodRepr))
            throw new UnauthorizedAccessException();
        var pdf = await _local.LerPdfAsync(p, sessao) ?? throw new InvalidDataException("PDF local indisponível.");
        var usuario = await _usuarios.ObterAsync(p.Usuario);
        var emailRep = usuario?.Email?.Trim() ?? "";
        var cliente = await _clientes.ObterPorIdAsync(p.ClienteId);
        // Falls back to the order's client email only when the stored client or its email is null.
        // An empty stored email is kept, and then fails validation below.
        var emailCliente = cliente?.Email?.Trim() ?? p.Cliente.Email?.Trim() ?? "";
        if (!MailboxAddress.TryParse(emailRep, out _) ||
            !MailboxAddress.TryParse(emailCliente, out _))
            throw new InvalidDataException(
                "Pedido transmitido e PDF disponível. Confira o e-mail do cliente e do usuário representante antes de reenviar o e-mail.");
        // Recorded before sending, so a failure during the send leaves this status saved rather
        // than "Enviado".
        p.EmailStatus = "Envio iniciado / conferir";
        await _local.SalvarAsync(p, sessao, pdf, true);
        var email = new EmailService();
        await email.EnviarAsync(email.PrepararDestinatarios(emailCliente, emailRep, [emailRep]),
            "Garriren Conecta - Produtos auxiliares " + p.Numero,
            "<p>Segue em anexo o pedido de produtos auxiliares.</p><p>GARRIREN</p>",
            [new EmailAnexo(p.Numero + ".pdf", "application/pdf", pdf)]);
        p.EmailStatus = "Enviado";
        await _local.SalvarAsync(p, sessao, pdf, true);
    }
}
