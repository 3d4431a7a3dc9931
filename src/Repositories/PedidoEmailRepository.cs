/*
 * Keeps a SQL Server queue of order e-mails: one OFF_Email row of type PEDIDO per order, plus its
 * attachment row in OFF_EmailAnexo. CriarOuObterAsync creates that pair under a serializable
 * transaction, or returns the row that already exists. An attempt is claimed with
 * RegistrarTentativaAsync or AtualizarConteudoAsync, which set PROCESSANDO, record a token and
 * host, and lock the row for five minutes. MarcarEnviadoAsync or MarcarFalhaAsync then close the
 * attempt, but only when the caller passes that same token. Each public method opens its own
 * connection from the factory, so calls share nothing beyond the database rows.
 */
using System.Data;
using System.Security.Cryptography;
using Microsoft.Data.SqlClient;
using OFF.Data;

namespace OFF.Repositories;

public sealed class PedidoEmailRepository
{
    private readonly SqlConnectionFactory connectionFactory;

    public PedidoEmailRepository(SqlConnectionFactory connectionFactory)
    {
        this.connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Returns the order's existing PEDIDO e-mail with its current status. Otherwise it inserts the
    /// e-mail and its attachment and returns the new Id with PENDENTE. It throws
    /// InvalidOperationException when no OFF_Pedido row has the given PedidoUid.
    /// </summary>
    public async Task<PedidoEmailFila> CriarOuObterAsync(
        PedidoEmailFilaConteudo conteudo,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(conteudo);

        await using SqlConnection connection = connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);
        // Serializable isolation together with the UPDLOCK, HOLDLOCK hints in the lookups makes a
        // second call for the same PedidoUid wait until the first commits. The second call then
        // finds the row instead of inserting a duplicate e-mail.
        await using SqlTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable);

        PedidoEmailFila? existente = await ObterAsync(
            connection,
            transaction,
            conteudo.PedidoUid,
            cancellationToken);

        // The existing status is returned as read, so it can be PROCESSANDO or ENVIADO, not only
        // PENDENTE. Committing ends the transaction and releases the locks taken by the lookup.
        if (existente is not null)
        {
            await transaction.CommitAsync(cancellationToken);
            return existente;
        }

        // The order Id must be resolved before the insert because the e-mail row stores it. If the
        // lookup throws, disposing the uncommitted transaction rolls it back.
        long pedidoId = await ObterPedidoIdAsync(
            connection,
            transaction,
            conteudo.PedidoUid,
            cancellationToken);

        long emailId = await InserirEmailAsync(
            connection,
            transaction,
            pedidoId,
            conteudo,
            cancellationToken);

        // The attachment goes in the same transaction as the e-mail, so a failure here leaves
        // neither row behind.
        await InserirAnexoAsync(
            connection,
            transaction,
            emailId,
            conteudo,
            cancellationToken);

        await transaction.CommitAsync(cancellationToken);
        return new PedidoEmailFila(emailId, "PENDENTE");
    }

    /// <summary>
    /// Claims the row no matter what its status or lock is, because the WHERE only filters by Id. A
    /// call at time T sets BloqueadoAte to T plus five minutes on the database clock. Zero affected
    /// rows means the Id does not exist.
    /// </summary>
    public async Task RegistrarTentativaAsync(
        long emailId,
        Guid token,
        CancellationToken cancellationToken = default)
    {
        await using SqlConnection connection = connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);

        await using SqlCommand command = connection.CreateCommand();
        command.CommandText = """
            UPDATE dbo.OFF_Email
               SET Status = 'PROCESSANDO',
                   Tentativas = Tentativas + 1,
                   UltimaTentativa = GETDATE(),
                   ProximaTentativa = NULL,
                   UltimoErro = NULL,
                   TokenProcessamento = @token,
                   HostProcessamento = @host,
                   BloqueadoAte = DATEADD(MINUTE, 5, GETDATE()),
                   DataAlteracao = GETDATE()
             WHERE Id = @id;
            """;

        Adicionar(command, "@token", token);
        Adicionar(command, "@host", Environment.MachineName);
        Adicionar(command, "@id", emailId);

        int afetadas = await command.ExecuteNonQueryAsync(cancellationToken);
        if (afetadas != 1)
        {
            throw new InvalidOperationException("O e-mail do pedido não foi encontrado.");
        }
    }

    /// <summary>
    /// Rewrites the e-mail fields and the attachment and claims the attempt, all in one
    /// transaction. The claim succeeds only if the row is not PROCESSANDO or its BloqueadoAte has
    /// passed.
    /// </summary>
    public async Task AtualizarConteudoAsync(
        long emailId,
        Guid token,
        PedidoEmailFilaConteudo conteudo,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(conteudo);

        await using SqlConnection connection = connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);
        // Default isolation is enough here. Both UPDATEs must succeed before the commit, and any
        // throw rolls back both on dispose.
        await using SqlTransaction transaction = connection.BeginTransaction();

        await using (SqlCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                UPDATE dbo.OFF_Email
                   SET Documento = @documento,
                       EmailClienteOriginal = @emailCliente,
                       EmailRepresentanteOriginal = @emailRepresentante,
                       ParaEnvio = @para,
                       CcEnvio = @cc,
                       ReplyToEnvio = @replyTo,
                       Assunto = @assunto,
                       CorpoHtml = @corpo,
                       ModoTeste = @modoTeste,
                       Status = 'PROCESSANDO',
                       Tentativas = Tentativas + 1,
                       UltimaTentativa = GETDATE(),
                       ProximaTentativa = NULL,
                       UltimoErro = NULL,
                       TokenProcessamento = @token,
                       HostProcessamento = @host,
                       BloqueadoAte = DATEADD(MINUTE, 5, GETDATE()),
                       DataAlteracao = GETDATE()
                 WHERE Id = @id
                   AND (Status <> 'PROCESSANDO' OR BloqueadoAte < GETDATE());
                """;
            Adicionar(command, "@documento", conteudo.Documento);
            Adicionar(command, "@emailCliente", conteudo.EmailClienteOriginal);
            Adicionar(command, "@emailRepresentante", conteudo.EmailRepresentanteOriginal);
            Adicionar(command, "@para", conteudo.ParaEnvio);
            Adicionar(command, "@cc", conteudo.CcEnvio);
            Adicionar(command, "@replyTo", conteudo.ReplyToEnvio);
            Adicionar(command, "@assunto", conteudo.Assunto);
            Adicionar(command, "@corpo", conteudo.CorpoHtml);
            Adicionar(command, "@modoTeste", conteudo.ModoTeste);
            Adicionar(command, "@token", token);
            Adicionar(command, "@host", Environment.MachineName);
            Adicionar(command, "@id", emailId);

            int afetadas = await command.ExecuteNonQueryAsync(cancellationToken);
            // Zero rows covers two cases, a live claim by someone else and an unknown Id. Both
            // raise the same "already being processed" message.
            if (afetadas != 1)
            {
                throw new InvalidOperationException("O e-mail do pedido já está sendo processado.");
            }
        }

        // Expects exactly one attachment row per e-mail. If zero or several rows match, the throw
        // also undoes the e-mail UPDATE above.
        await using (SqlCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                UPDATE dbo.OFF_EmailAnexo
                   SET NomeArquivo = @nomeArquivo,
                       TipoConteudo = @tipoConteudo,
                       Conteudo = @conteudo,
                       Tamanho = @tamanho,
                       HashSha256 = @hash
                 WHERE EmailId = @emailId;
                """;
            Adicionar(command, "@emailId", emailId);
            Adicionar(command, "@nomeArquivo", conteudo.NomeArquivo);
            Adicionar(command, "@tipoConteudo", conteudo.TipoConteudo);
            Adicionar(command, "@conteudo", conteudo.Anexo);
            // Size and hash are computed the same way as in InserirAnexoAsync. The hash is the
            // 64-character uppercase hex of the SHA-256 of the bytes.
            Adicionar(command, "@tamanho", (long)conteudo.Anexo.Length);
            Adicionar(command, "@hash", Convert.ToHexString(SHA256.HashData(conteudo.Anexo)));

            int afetadas = await command.ExecuteNonQueryAsync(cancellationToken);
            if (afetadas != 1)
            {
                throw new InvalidOperationException("O anexo do e-mail do pedido não foi encontrado.");
            }
        }

        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Success path: marks ENVIADO and clears token, host and lock, so any later call with the same
    /// token affects zero rows and throws.
    /// </summary>
    public Task MarcarEnviadoAsync(
        long emailId,
        Guid token,
        CancellationToken cancellationToken = default)
    {
        return AtualizarResultadoAsync(emailId, token, true, null, cancellationToken);
    }

    /// <summary>
    /// Failure path: returns the row to PENDENTE with ProximaTentativa fifteen minutes ahead and
    /// the error text stored.
    /// </summary>
    public Task MarcarFalhaAsync(
        long emailId,
        Guid token,
        string erro,
        CancellationToken cancellationToken = default)
    {
        return AtualizarResultadoAsync(emailId, token, false, erro, cancellationToken);
    }

    /// <summary>
    /// Both SQL variants require TokenProcessamento to equal the caller's token. A claim taken over
    /// by another token, or a row already closed (token NULL, which never compares equal), yields
    /// zero rows and an exception.
    /// </summary>
    private async Task AtualizarResultadoAsync(
        long emailId,
        Guid token,
        bool enviado,
        string? erro,
        CancellationToken cancellationToken)
    {
        await using SqlConnection connection = connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);

        await using SqlCommand command = connection.CreateCommand();
        command.CommandText = enviado
            ? """
                UPDATE dbo.OFF_Email
                   SET Status = 'ENVIADO',
                       DataEnvio = GETDATE(),
                       ProximaTentativa = NULL,
                       UltimoErro = NULL,
                       TokenProcessamento = NULL,
                       HostProcessamento = NULL,
                       BloqueadoAte = NULL,
                       DataAlteracao = GETDATE()
                 WHERE Id = @id
                   AND TokenProcessamento = @token;
                """
            : """
                UPDATE dbo.OFF_Email
                   SET Status = 'PENDENTE',
                       ProximaTentativa = DATEADD(MINUTE, 15, GETDATE()),
                       UltimoErro = @erro,
                       TokenProcessamento = NULL,
                       HostProcessamento = NULL,
                       BloqueadoAte = NULL,
                       DataAlteracao = GETDATE()
                 WHERE Id = @id
                   AND TokenProcessamento = @token;
                """;

        Adicionar(command, "@id", emailId);
        Adicionar(command, "@token", token);

        // Only the failure SQL references @erro, so the parameter is added just in that branch. A
        // null erro is stored as NULL.
        if (!enviado)
        {
            Adicionar(command, "@erro", erro);
        }

        int afetadas = await command.ExecuteNonQueryAsync(cancellationToken);
        if (afetadas != 1)
        {
            throw new InvalidOperationException(
                "Não foi possível atualizar o e-mail do pedido.");
        }
    }

    /// <summary>
    /// Runs inside the caller's serializable transaction. The lock hints hold the matching range,
    /// so a concurrent creator waits here. Only the first row read is used, and the query has no
    /// ORDER BY.
    /// </summary>
    private static async Task<PedidoEmailFila?> ObterAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        Guid pedidoUid,
        CancellationToken cancellationToken)
    {
        await using SqlCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT E.Id, E.Status
              FROM dbo.OFF_Email E WITH (UPDLOCK, HOLDLOCK)
              JOIN dbo.OFF_Pedido P ON P.Id = E.PedidoId
             WHERE P.PedidoUid = @pedidoUid
               AND E.Tipo = 'PEDIDO';
            """;

        Adicionar(command, "@pedidoUid", pedidoUid);

        await using SqlDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        // Status is trimmed of surrounding spaces before being returned.
        return new PedidoEmailFila(
            reader.GetInt64(0),
            reader.GetString(1).Trim());
    }

    /// <summary>
    /// Locks the order row for the rest of the transaction. A missing row makes ExecuteScalarAsync
    /// return null, which is turned into an exception.
    /// </summary>
    private static async Task<long> ObterPedidoIdAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        Guid pedidoUid,
        CancellationToken cancellationToken)
    {
        await using SqlCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT Id
              FROM dbo.OFF_Pedido WITH (UPDLOCK, HOLDLOCK)
             WHERE PedidoUid = @pedidoUid;
            """;

        Adicionar(command, "@pedidoUid", pedidoUid);

        object? resultado = await command.ExecuteScalarAsync(cancellationToken);
        return resultado is null or DBNull
            ? throw new InvalidOperationException("O pedido transmitido não foi encontrado na Web.")
            : Convert.ToInt64(resultado);
    }

    /// <summary>
    /// OUTPUT INSERTED.Id returns the new identity from the INSERT statement itself, and
    /// ExecuteScalarAsync reads it. Tipo is fixed to PEDIDO, which is the value ObterAsync searches
    /// for.
    /// </summary>
    private static async Task<long> InserirEmailAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        long pedidoId,
        PedidoEmailFilaConteudo conteudo,
        CancellationToken cancellationToken)
    {
        await using SqlCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO dbo.OFF_Email (
                PedidoId, Tipo, Documento,
                EmailClienteOriginal, EmailRepresentanteOriginal,
                ParaEnvio, CcEnvio, ReplyToEnvio,
                Assunto, CorpoHtml, ModoTeste, Status
            )
            OUTPUT INSERTED.Id
            VALUES (
                @pedidoId, 'PEDIDO', @documento,
                @emailCliente, @emailRepresentante,
                @para, @cc, @replyTo,
                @assunto, @corpo, @modoTeste, 'PENDENTE'
            );
            """;

        Adicionar(command, "@pedidoId", pedidoId);
        Adicionar(command, "@documento", conteudo.Documento);
        Adicionar(command, "@emailCliente", conteudo.EmailClienteOriginal);
        Adicionar(command, "@emailRepresentante", conteudo.EmailRepresentanteOriginal);
        Adicionar(command, "@para", conteudo.ParaEnvio);
        Adicionar(command, "@cc", conteudo.CcEnvio);
        Adicionar(command, "@replyTo", conteudo.ReplyToEnvio);
        Adicionar(command, "@assunto", conteudo.Assunto);
        Adicionar(command, "@corpo", conteudo.CorpoHtml);
        Adicionar(command, "@modoTeste", conteudo.ModoTeste);

        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken));
    }

    /// <summary>
    /// Writes the single attachment row for a new e-mail, storing its length in bytes and its
    /// SHA-256 hex.
    /// </summary>
    private static async Task InserirAnexoAsync(
        SqlConnection connection,
        SqlTransaction transaction,
        long emailId,
        PedidoEmailFilaConteudo conteudo,
        CancellationToken cancellationToken)
    {
        await using SqlCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO dbo.OFF_EmailAnexo (
                EmailId, NomeArquivo, TipoConteudo,
                Conteudo, Tamanho, HashSha256
            )
            VALUES (
                @emailId, @nomeArquivo, @tipoConteudo,
                @conteudo, @tamanho, @hash
            );
            """;

        Adicionar(command, "@emailId", emailId);
        Adicionar(command, "@nomeArquivo", conteudo.NomeArquivo);
        Adicionar(command, "@tipoConteudo", conteudo.TipoConteudo);
        Adicionar(command, "@conteudo", conteudo.Anexo);
        Adicionar(command, "@tamanho", (long)conteudo.Anexo.Length);
        Adicionar(command, "@hash", Convert.ToHexString(SHA256.HashData(conteudo.Anexo)));

        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// AddWithValue infers the SQL type from the value's runtime type. A parameter whose Value is
    /// null is not sent at all, so null is replaced by DBNull.Value to write SQL NULL.
    /// </summary>
    private static void Adicionar(
        SqlCommand command,
        string nome,
        object? valor)
    {
        command.Parameters.AddWithValue(nome, valor ?? DBNull.Value);
    }
}
