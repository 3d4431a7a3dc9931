/*
 * Reads and writes client rows in the SQL Server table dbo.Web_Cliente. Every read goes through
 * one private query that filters by code, by a window on each row's latest inclusion/alteration
 * date, or not at all, and maps each row to a Cliente marked Sincronizado. TransmitirAsync uses
 * one connection and one transaction: it first updates altered clients after checking their
 * expected web version, then inserts new ones with a chosen code and a duplicate CPF/CNPJ check,
 * and commits only if every statement succeeds. ObterDataServidorAsync reads the same server clock
 * that GETDATE writes into the date columns.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using OFF.Data;
using OFF.Models;
using OFF.Services;

namespace OFF.Repositories;

public sealed class ClienteWebRepository
{
    /// <summary>
    /// Each public method creates, opens and disposes its own connection from this factory, so no
    /// connection or transaction outlives a call.
    /// </summary>
    private readonly SqlConnectionFactory connectionFactory;

    public ClienteWebRepository(SqlConnectionFactory connectionFactory) => this.connectionFactory = connectionFactory;

    /// <summary>
    /// Runs one query per distinct code, compared case-insensitively here, and concatenates the
    /// results. For ["001", "001", "002"] it runs two queries. Codes with no matching row add
    /// nothing, so the result can be shorter than the input.
    /// </summary>
    public async Task<IReadOnlyList<Cliente>> ListarPorCodigosAsync(
        IReadOnlyCollection<string> codigos,
        CancellationToken cancellationToken = default
    )
    {
        // An empty input returns at once without opening a connection.
        if (codigos.Count == 0) return [];

        var clientes = new List<Cliente>();
        foreach (var codigo in codigos.Distinct(StringComparer.OrdinalIgnoreCase))
            clientes.AddRange(await ListarAsync(null, null, codigo, cancellationToken));

        return clientes;
    }

    /// <summary>
    /// Accepts only clients in state Alterado or Novo, and needs an expected web version, keyed by
    /// CodCliWeb, for every altered one. The result lists altered clients first, then new ones. If
    /// any statement fails, the exception skips the commit, and disposing the uncommitted
    /// transaction rolls back every earlier update and insert.
    /// </summary>
    public async Task<IReadOnlyList<ClienteTransmitido>> TransmitirAsync(
        IReadOnlyCollection<Cliente> clientes,
        IReadOnlyDictionary<string, DateTime> versoesWebEsperadas,
        CancellationToken cancellationToken = default
    )
    {
        await using var connection = connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);
        // Both commands below enlist in this single transaction, so their locks are held until the
        // commit.
        using var transacao = connection.BeginTransaction();
        var transmitidos = new List<ClienteTransmitido>();

        // Sorting by code makes the row locks taken by the update batch follow the same order on
        // every call.
        var alterados = clientes
            .Where(c => c.Situacao == SituacaoSincronizacao.Alterado)
            .OrderBy(c => c.CodCliWeb, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var novos = clientes
            .Where(c => c.Situacao == SituacaoSincronizacao.Novo)
            .ToList();

        // Any client in another state, such as Sincronizado, makes the counts differ and aborts
        // the call before any statement runs.
        if (clientes.Count != alterados.Count + novos.Count)
            throw new InvalidOperationException(
                "Existem clientes com situação inválida para transmissão.");

        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transacao;
            command.CommandTimeout = 120;
            // The current version is the later of Data_Alteracao and Data_Inclusao, or whichever
            // one is not null. It is compared with the expected value, and a version that is null
            // on both dates is treated as the fixed base date. UPDLOCK with HOLDLOCK keeps the row
            // locked until commit, so nobody can change it between the check and the update.
            // Severity 16 surfaces as an exception in the client. The update rewrites
            // Data_Alteracao, so the version read by the next call will differ.
            command.CommandText = """
DECLARE @versaoWebAtual datetime;

SELECT @versaoWebAtual =
       CASE
           WHEN Data_Alteracao IS NULL THEN Data_Inclusao
           WHEN Data_Inclusao IS NULL THEN Data_Alteracao
           WHEN Data_Alteracao >= Data_Inclusao THEN Data_Alteracao
           ELSE Data_Inclusao
       END
  FROM dbo.Web_Cliente WITH (UPDLOCK, HOLDLOCK)
 WHERE CodCli_Web = @codCliWeb;

IF @@ROWCOUNT = 0
BEGIN
    RAISERROR('Cliente não encontrado no banco web.', 16, 1);
    RETURN;
END;

IF ISNULL(
       @versaoWebAtual,
       CONVERT(datetime, '19000101', 112)
   ) <> @versaoWebEsperada
BEGIN
    RAISERROR(
        'O cliente foi alterado na Web durante a transmissão. Tente novamente.',
        16,
        1
    );
    RETURN;
END;

UPDATE dbo.Web_Cliente
   SET Razao_Social = @razaoSocial,
       Nome_Fantasia = @nomeFantasia,
       Contato = @contato,
       Fone_01 = @fone01,
       Fone_02 = @fone02,
       Endereco = @endereco,
       Numero = @numero,
       Complemento = @complemento,
       Bairro = @bairro,
       CEP = @cep,
       Municipio = @municipio,
       Estado = @estado,
       IE = @ie,
       RG = @rg,
       Data_Aber_Nasc = @dataPessoa,
       Email = @email,
       Email_WorkFlow = @email,
       CondPag = @condPag,
       ModeloPedVend = @modeloPedido,
       TipoVenda = @tipoVenda,
       Repres = @repres,
       Observacao = @observacao,
       Tipo_Cliente = @tipoCliente,
       Rede_Social = @redeSocial,
       Site_Dominio = @siteDominio,
       Origem_Cliente = @origemCliente,
       usuario = @usuario,
       Data_Alteracao = GETDATE()
 WHERE CodCli_Web = @codCliWeb;
""";

            // Parameters are created once, by name, and reused for every client. Values are later
            // assigned by position, so this order must match the valores array exactly (28
            // entries).
            foreach (var nome in new[]
            {
                "@razaoSocial", "@nomeFantasia", "@contato", "@fone01", "@fone02", "@endereco", "@numero",
                "@complemento", "@bairro", "@cep", "@municipio", "@estado", "@ie", "@rg", "@dataPessoa",
                "@email", "@condPag", "@modeloPedido", "@tipoVenda", "@repres", "@observacao", "@tipoCliente",
                "@redeSocial", "@siteDominio", "@origemCliente", "@usuario", "@versaoWebEsperada", "@codCliWeb"
            })
            {
                // Only the version parameter is given an explicit datetime type, matching
                // @versaoWebAtual in the comparison.
                if (nome == "@versaoWebEsperada") command.Parameters.Add(nome, SqlDbType.DateTime);
                else command.Parameters.AddWithValue(nome, DBNull.Value);
            }

            foreach (var cliente in alterados)
            {
                // A missing version throws after earlier clients may already be updated inside the
                // transaction; those updates roll back because the commit is never reached.
                if (!versoesWebEsperadas.TryGetValue(cliente.CodCliWeb, out var versaoWebEsperada))
                    throw new InvalidOperationException(
                        $"A versão Web esperada do cliente {cliente.CodCliWeb} não foi informada.");

                // Position i feeds parameter i; the single @email value goes to both Email and
                // Email_WorkFlow.
                object?[] valores =
                [
                    cliente.RazaoSocial,
                    cliente.NomeFantasia,
                    cliente.Contato,
                    cliente.Fone01,
                    cliente.Fone02,
                    cliente.Endereco,
                    cliente.Numero,
                    cliente.Complemento,
                    cliente.Bairro,
                    cliente.CEP,
                    cliente.Municipio,
                    cliente.Estado,
                    cliente.IE,
                    cliente.RG,
                    cliente.DataAberturaNascimento,
                    cliente.Email,
                    cliente.CondPag,
                    cliente.ModeloPedVend,
                    cliente.TipoVenda,
                    cliente.Repres,
                    cliente.Observacao,
                    cliente.TipoCliente,
                    cliente.RedeSocial,
                    cliente.SiteDominio,
                    cliente.OrigemCliente,
                    cliente.UsuarioAlteracaoLocal,
                    versaoWebEsperada,
                    cliente.CodCliWeb
                ];

                // Null properties become DBNull, so the matching columns are set to SQL NULL.
                for (var i = 0; i < valores.Length; i++)
                    command.Parameters[i].Value = valores[i] ?? DBNull.Value;

                // A RAISERROR in the batch throws here and stops the loop, leaving the transaction
                // uncommitted.
                await command.ExecuteNonQueryAsync(cancellationToken);
                // Altered clients keep the web and Asix codes they already had locally.
                transmitidos.Add(new ClienteTransmitido(
                    cliente.IdLocal,
                    cliente.CodCliWeb,
                    cliente.CodCliAsix));
            }
        }

        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transacao;
            command.CommandTimeout = 120;
            // TABLOCKX with HOLDLOCK locks the whole table until commit, so the highest code and
            // the duplicate check cannot change underneath. Only all-digit codes count toward the
            // maximum. The requested code is kept if it is free; otherwise the code becomes the
            // maximum plus one, left-padded to six digits (maximum 123 gives "000124"). The batch
            // runs again for each client inside the same transaction, so earlier inserts raise the
            // maximum for later ones. The stored CPF/CNPJ has dots, dashes, slashes and spaces
            // stripped before it is compared with @documento. New rows start with a NULL Asix
            // code, Status 'P' and Liberado 1. The final SELECT returns the code actually used.
            command.CommandText = """
DECLARE @maiorCodigo int;
DECLARE @codigoDefinitivo varchar(6);

SELECT @maiorCodigo = ISNULL(MAX(CAST(CodCli_Web AS int)), 0)
  FROM dbo.Web_Cliente WITH (TABLOCKX, HOLDLOCK)
 WHERE CodCli_Web NOT LIKE '%[^0-9]%';

SET @codigoDefinitivo = @codigoSolicitado;

IF EXISTS (SELECT 1 FROM dbo.Web_Cliente WHERE CodCli_Web = @codigoDefinitivo)
    SET @codigoDefinitivo = RIGHT('000000' + CAST(@maiorCodigo + 1 AS varchar(6)), 6);

IF EXISTS (
    SELECT 1
      FROM dbo.Web_Cliente
     WHERE (@tipoPessoa = 'F' AND REPLACE(REPLACE(REPLACE(CPF, '.', ''), '-', ''), ' ', '') = @documento)
        OR (@tipoPessoa = 'J' AND REPLACE(REPLACE(REPLACE(REPLACE(CNPJ, '.', ''), '-', ''), '/', ''), ' ', '') = @documento)
)
BEGIN
    RAISERROR('Já existe um cliente com este CPF/CNPJ no banco web.', 16, 1);
    RETURN;
END;

INSERT INTO dbo.Web_Cliente (
    CodCli_Web, CodCli_Asix, Razao_Social, Nome_Fantasia, Contato,
    Fone_01, Fone_02, Endereco, Numero, Complemento, Bairro, CEP,
    Municipio, Estado, Tipo_Pessoa, CNPJ, CPF, IE, RG,
    Data_Aber_Nasc, Email, Email_WorkFlow, Status, Liberado, usuario, CondPag,
    ModeloPedVend, TipoVenda, Repres, Observacao, Data_Inclusao,
    Data_Alteracao, Tipo_Cliente, Rede_Social, Site_Dominio, Origem_Cliente
)
VALUES (
    @codigoDefinitivo, NULL, @razaoSocial, @nomeFantasia, @contato,
    @fone01, @fone02, @endereco, @numero, @complemento, @bairro, @cep,
    @municipio, @estado, @tipoPessoa, @cnpj, @cpf, @ie, @rg,
    @dataPessoa, @email, @email,'P', 1, @usuario, @condPag,
    @modeloPedido, @tipoVenda, @repres, @observacao, GETDATE(),
    GETDATE(), @tipoCliente, @redeSocial, @siteDominio, @origemCliente
);

SELECT CodCli_Web, CodCli_Asix
  FROM dbo.Web_Cliente
 WHERE CodCli_Web = @codigoDefinitivo;
""";

            // As in the update, positions must match the valores array (31 entries). @dataPessoa
            // is typed Date, so any time part is dropped.
            foreach (var nome in new[]
            {
                "@codigoSolicitado", "@tipoPessoa", "@documento", "@razaoSocial", "@nomeFantasia", "@contato",
                "@fone01", "@fone02", "@endereco", "@numero", "@complemento", "@bairro", "@cep", "@municipio",
                "@estado", "@cnpj", "@cpf", "@ie", "@rg", "@dataPessoa", "@email", "@usuario", "@condPag",
                "@modeloPedido", "@tipoVenda", "@repres", "@observacao", "@tipoCliente", "@redeSocial",
                "@siteDominio", "@origemCliente"
            })
            {
                if (nome == "@dataPessoa") command.Parameters.Add(nome, SqlDbType.Date);
                else command.Parameters.AddWithValue(nome, DBNull.Value);
            }

            foreach (var cliente in novos)
            {
                // Only "F", after trimming and ignoring case, counts as a natural person; any
                // other value uses the CNPJ.
                var pessoaFisica = string.Equals(cliente.TipoPessoa?.Trim(), "F", StringComparison.OrdinalIgnoreCase);
                // The web-formatted document is stored in just one of the CPF/CNPJ columns, and
                // the other is set to NULL.
                var documento = DocumentoService.FormatarParaWeb(
                    cliente.TipoPessoa ?? "",
                    pessoaFisica ? cliente.CPF : cliente.CNPJ);
                // The normalized document feeds the duplicate check in the batch. An invalid one
                // throws, which also discards everything already sent in this transaction.
                var documentoNormalizado = DocumentoService.Normalizar(
                                               cliente.TipoPessoa,
                                               cliente.CPF,
                                               cliente.CNPJ) ??
                                           throw new InvalidDataException(
                                               "O CPF/CNPJ do cliente novo é inválido.");
                // A missing opening/birth date is sent as the fixed date built here instead of
                // NULL.
                object?[] valores =
                [
                    cliente.CodCliWeb,
                    cliente.TipoPessoa,
                    documentoNormalizado,
                    cliente.RazaoSocial,
                    cliente.NomeFantasia,
                    cliente.Contato,
                    cliente.Fone01,
                    cliente.Fone02,
                    cliente.Endereco,
                    cliente.Numero,
                    cliente.Complemento,
                    cliente.Bairro,
                    cliente.CEP,
                    cliente.Municipio,
                    cliente.Estado,
                    pessoaFisica ? null : documento,
                    pessoaFisica ? documento : null,
                    cliente.IE,
                    cliente.RG,
                    cliente.DataAberturaNascimento?.Date ?? new DateTime(1900, 1, 1),
                    cliente.Email,
                    cliente.UsuarioAlteracaoLocal,
                    cliente.CondPag,
                    cliente.ModeloPedVend,
                    cliente.TipoVenda,
                    cliente.Repres,
                    cliente.Observacao,
                    cliente.TipoCliente,
                    cliente.RedeSocial,
                    cliente.SiteDominio,
                    cliente.OrigemCliente
                ];

                for (var i = 0; i < valores.Length; i++)
                    command.Parameters[i].Value = valores[i] ?? DBNull.Value;

                // The reader is disposed at the end of each iteration, which the next
                // ExecuteReaderAsync on this connection needs.
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                if (!await reader.ReadAsync(cancellationToken))
                    throw new InvalidOperationException(
                        "A Web não retornou o código do cliente incluído.");
                // The returned code can differ from the requested one when the requested code was
                // already taken.
                transmitidos.Add(new ClienteTransmitido(
                    cliente.IdLocal,
                    reader.GetString(0).Trim(),
                    reader.IsDBNull(1) ? null : reader.GetString(1).Trim()));
            }
        }

        // Committing only after both loops makes the batch all-or-nothing.
        await transacao.CommitAsync(cancellationToken);
        return transmitidos;
    }

    /// <summary>
    /// Passes no filter, so every row of the table is returned.
    /// </summary>
    public Task<IReadOnlyList<Cliente>> ListarTodosAsync(CancellationToken cancellationToken = default) =>
        ListarAsync(null, null, null, cancellationToken);

    /// <summary>
    /// Returns rows whose latest date falls in the half-open window (ultimoCorteWeb, novoCorteWeb].
    /// Consecutive windows that share a cut-off therefore neither overlap nor skip rows. An empty
    /// or reversed window throws.
    /// </summary>
    public Task<IReadOnlyList<Cliente>> ListarAlteradosAsync(
        DateTime ultimoCorteWeb,
        DateTime novoCorteWeb,
        CancellationToken cancellationToken = default
    )
    {
        if (novoCorteWeb <= ultimoCorteWeb)
            throw new ArgumentException("A nova data de corte deve ser posterior à anterior.");

        return ListarAsync(ultimoCorteWeb, novoCorteWeb, null, cancellationToken);
    }

    /// <summary>
    /// When a code is given it takes priority and the date window is ignored.
    /// </summary>
    private async Task<IReadOnlyList<Cliente>> ListarAsync(
        DateTime? ultimoCorteWeb,
        DateTime? novoCorteWeb,
        string? codigo,
        CancellationToken cancellationToken
    )
    {
        var clientes = new List<Cliente>();
        await using var connection = connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);

        // Uses the same latest-date expression as the version check in the update. Rows where both
        // dates are null never match the window, because comparisons with NULL are not true.
        var filtro = codigo != null
            ? "WHERE CodCli_Web = @codigo"
            : ultimoCorteWeb != null
            ? """
WHERE
    CASE
        WHEN Data_Alteracao IS NULL THEN Data_Inclusao
        WHEN Data_Inclusao IS NULL THEN Data_Alteracao
        WHEN Data_Alteracao >= Data_Inclusao THEN Data_Alteracao
        ELSE Data_Inclusao
    END > @ultimoCorteWeb
  AND
    CASE
        WHEN Data_Alteracao IS NULL THEN Data_Inclusao
        WHEN Data_Inclusao IS NULL THEN Data_Alteracao
        WHEN Data_Alteracao >= Data_Inclusao THEN Data_Alteracao
        ELSE Data_Inclusao
    END <= @novoCorteWeb
"""
            : "";

        await using var command = connection.CreateCommand();
        command.CommandTimeout = 120;
        // Only one of the three fixed filter strings above is interpolated; all values travel as
        // parameters. The readers below depend on this exact column order.
        command.CommandText = $"""
SELECT CodCli_Web,
       CodCli_Asix,
       Razao_Social,
       Nome_Fantasia,
       Contato,
       Fone_01,
       Fone_02,
       Endereco,
       Numero,
       Complemento,
       Bairro,
       CEP,
       Municipio,
       Estado,
       Segmento,
       Tipo_Pessoa,
       CNPJ,
       CPF,
       IE,
       RG,
       Insc_Municipal,
       Insc_ProdRural,
       Suframa,
       Data_Aber_Nasc,
       Email,
       Email_WorkFlow,
       Status,
       Liberado,
       usuario,
       CondPag,
       ModeloPedVend,
       TipoVenda,
       Repres,
       Observacao,
       Data_Inclusao,
       Data_Alteracao,
       Data_Ultimo_Pedido,
       Tipo_Cliente,
       Rede_Social,
       Data_Ultimo_NFe,
       Site_Dominio,
       Origem_Cliente
  FROM dbo.Web_Cliente
  {filtro}
 ORDER BY CodCli_Web;
""";

        if (codigo != null)
            command.Parameters.Add("@codigo", SqlDbType.VarChar, 20).Value = codigo;
        else if (ultimoCorteWeb.HasValue)
        {
            command.Parameters.Add("@ultimoCorteWeb", SqlDbType.DateTime).Value = ultimoCorteWeb.Value;
            // novoCorteWeb is always set together with ultimoCorteWeb by ListarAlteradosAsync.
            command.Parameters.Add("@novoCorteWeb", SqlDbType.DateTime).Value = novoCorteWeb!.Value;
        }

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);

        while (await reader.ReadAsync(cancellationToken))
        {
            // Type and documents are read first so the normalized document can be computed from
            // them.
            var tipoPessoa = LerTexto(reader, 15);
            var cnpj = LerTexto(reader, 16);
            var cpf = LerTexto(reader, 17);

            // CodCli_Web is read without a null check. Every loaded row is marked Sincronizado,
            // whatever its web Status.
            clientes.Add(new Cliente
            {
                CodCliWeb = reader.GetString(0).Trim(),
                CodCliAsix = LerTexto(reader, 1),
                RazaoSocial = LerTexto(reader, 2),
                NomeFantasia = LerTexto(reader, 3),
                Contato = LerTexto(reader, 4),
                Fone01 = LerTexto(reader, 5),
                Fone02 = LerTexto(reader, 6),
                Endereco = LerTexto(reader, 7),
                Numero = LerTexto(reader, 8),
                Complemento = LerTexto(reader, 9),
                Bairro = LerTexto(reader, 10),
                CEP = LerTexto(reader, 11),
                Municipio = LerTexto(reader, 12),
                Estado = LerTexto(reader, 13),
                Segmento = LerTexto(reader, 14),
                TipoPessoa = tipoPessoa,
                CNPJ = cnpj,
                CPF = cpf,
                DocumentoNormalizado = DocumentoService.Normalizar(tipoPessoa, cpf, cnpj),
                IE = LerTexto(reader, 18),
                RG = LerTexto(reader, 19),
                InscMunicipal = LerTexto(reader, 20),
                InscProdRural = LerTexto(reader, 21),
                Suframa = LerTexto(reader, 22),
                DataAberturaNascimento = LerData(reader, 23),
                Email = LerTexto(reader, 24),
                EmailWorkFlow = LerTexto(reader, 25),
                Status = LerTexto(reader, 26),
                Liberado = LerBool(reader, 27),
                Usuario = LerTexto(reader, 28),
                CondPag = LerTexto(reader, 29),
                ModeloPedVend = LerTexto(reader, 30),
                TipoVenda = LerTexto(reader, 31),
                Repres = LerTexto(reader, 32),
                Observacao = LerTexto(reader, 33),
                DataInclusao = LerData(reader, 34),
                DataAlteracao = LerData(reader, 35),
                DataUltimoPedido = LerData(reader, 36),
                TipoCliente = LerTexto(reader, 37),
                RedeSocial = LerTexto(reader, 38),
                DataUltimoNFe = LerData(reader, 39),
                SiteDominio = LerTexto(reader, 40),
                OrigemCliente = LerTexto(reader, 41),
                Situacao = SituacaoSincronizacao.Sincronizado
            });
        }

        return clientes;
    }

    /// <summary>
    /// Returns the database server's current time; any non-DateTime scalar throws.
    /// </summary>
    public async Task<DateTime> ObterDataServidorAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);

        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT GETDATE();";

        return await command.ExecuteScalarAsync(cancellationToken) is DateTime data
            ? data
            : throw new InvalidDataException("O banco web não retornou sua data e hora.");
    }

    /// <summary>
    /// Trims text columns; SQL NULL stays null rather than becoming an empty string.
    /// </summary>
    private static string? LerTexto(SqlDataReader reader, int indice) =>
        reader.IsDBNull(indice) ? null : reader.GetString(indice).Trim();

    private static DateTime? LerData(SqlDataReader reader, int indice) =>
        reader.IsDBNull(indice) ? null : reader.GetDateTime(indice);

    /// <summary>
    /// GetBoolean needs a bit column; NULL yields null.
    /// </summary>
    private static bool? LerBool(SqlDataReader reader, int indice) =>
        reader.IsDBNull(indice) ? null : reader.GetBoolean(indice);
}
