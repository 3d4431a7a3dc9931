namespace OFF.Services;

/// <summary>
/// The recipients for one send; Cc may be empty, and ReplyTo is null when no reply address is set.
/// </summary>
public sealed record EmailDestinatariosEnvio(
    string Para,
    IReadOnlyList<string> Cc,
    string? ReplyTo,
    bool ModoTeste);

/// <summary>PDF ou outro anexo, com o tipo de conteúdo MIME.</summary>
public sealed record EmailAnexo(
    string NomeArquivo,
    string TipoConteudo,
    byte[] Conteudo,
    string? ContentId = null);
