/*
 * Defines the order email queue records: an Id-and-status pair, and one entry's recipients,
 * message, test flag and attachment bytes.
 */
using Microsoft.Data.SqlClient;
using OFF.Data;

namespace OFF.Repositories;

public sealed record PedidoEmailFila(long Id, string Status);

public sealed record PedidoEmailFilaConteudo(
    Guid PedidoUid,
    string Documento,
    string? EmailClienteOriginal,
    string? EmailRepresentanteOriginal,
    string ParaEnvio,
    string CcEnvio,
    string ReplyToEnvio,
    string Assunto,
    string CorpoHtml,
    bool ModoTeste,
    string NomeArquivo,
    string TipoConteudo,
    byte[] Anexo);
