/*
 * Reads the auxiliary lists from the web SQL Server database into the same models the local
 * repository stores. CarregarAsync fills a DadosAuxiliares with all seven lists.
 * ListarRepresentantesAsync and ListarOrigensClienteAsync each read one list with the same SQL and
 * row mappers, so a partial refresh gets rows shaped and ordered exactly as in the full load. Each
 * call opens and disposes its own connection.
 */
using Microsoft.Data.SqlClient;
using OFF.Data;
using OFF.Models;

namespace OFF.Repositories;

/// <summary>
/// Reads the auxiliary lists from the web tables that back Web_Cliente's codes. Text is trimmed
/// because the web columns may be fixed-width.
/// </summary>
public sealed class DadosAuxiliaresWebRepository
{
    /// <summary>
    /// These two queries are shared by the full load and the single-list methods, so both paths
    /// return the same rows in the same order.
    /// </summary>
    private const string SqlRepresentantes = "SELECT Codigo, Razao, Ativo FROM dbo.Web_Representante ORDER BY Codigo;";
    private const string SqlOrigens = "SELECT Codigo, Descricao FROM dbo.Web_Origens_Cliente ORDER BY Codigo;";
    private readonly SqlConnectionFactory _connectionFactory;

    public DadosAuxiliaresWebRepository(SqlConnectionFactory connectionFactory) => _connectionFactory = connectionFactory;

    /// <summary>All seven lists are read on one connection before anything local changes.</summary>
    public async Task<DadosAuxiliares> CarregarAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);
        // Unlike the local copy, municipalities are ordered by code here. Every text column, codes
        // included, goes through Texto, so NULL becomes empty text and padding is trimmed. Tip_Ped
        // is read as a bit, with NULL counting as false.
        return new DadosAuxiliares
        {
            Municipios = await ListarAsync(connection, "SELECT Codigo, Descricao, Estado, Cod_IBGE FROM dbo.Web_Municipios ORDER BY Codigo;",
                r => new MunicipioCadastro(Texto(r, 0), Texto(r, 1), Texto(r, 2), Texto(r, 3)), cancellationToken),
            ModelosPedido = await ListarAsync(connection, "SELECT Modelo, Descricao, Tip_Ped FROM dbo.Web_Modelos_Pedido ORDER BY Modelo;",
                r => new ModeloPedidoCadastro(Texto(r, 0), Texto(r, 1), !r.IsDBNull(2) && r.GetBoolean(2)), cancellationToken),
            TiposVenda = await ListarAsync(connection, "SELECT Tabela, Descricao FROM dbo.Web_Tipos_Venda ORDER BY Tabela;", LerOpcao, cancellationToken),
            CondicoesPagamento = await ListarAsync(connection, "SELECT Codigo, Descricao FROM dbo.Web_Condicoes_Pagamento ORDER BY Codigo;", LerOpcao, cancellationToken),
            TiposCliente = await ListarAsync(connection, "SELECT Codigo, Tipo, Descricao FROM dbo.Web_Tipos_Cliente ORDER BY Codigo;",
                r => new TipoClienteCadastro(Texto(r, 0), Texto(r, 1), Texto(r, 2)), cancellationToken),
            Representantes = await ListarAsync(connection, SqlRepresentantes, LerRepresentante, cancellationToken),
            OrigensCliente = await ListarAsync(connection, SqlOrigens, LerOpcao, cancellationToken)
        };
    }

    /// <summary>
    /// Opens its own connection to read only the representatives, for a refresh of that single
    /// table.
    /// </summary>
    public async Task<IReadOnlyList<RepresentanteCadastro>> ListarRepresentantesAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);
        return await ListarAsync(connection, SqlRepresentantes, LerRepresentante, cancellationToken);
    }

    /// <summary>
    /// Opens its own connection to read only the client origins, for a refresh of that single
    /// table.
    /// </summary>
    public async Task<IReadOnlyList<OpcaoCadastro>> ListarOrigensClienteAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);
        return await ListarAsync(connection, SqlOrigens, LerOpcao, cancellationToken);
    }

    /// <summary>
    /// Same loop as the local repository's, on the SQL Server reader; an empty result gives an
    /// empty list.
    /// </summary>
    private static async Task<IReadOnlyList<T>> ListarAsync<T>(SqlConnection connection, string sql, Func<SqlDataReader, T> ler,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var lista = new List<T>();
        while (await reader.ReadAsync(cancellationToken)) lista.Add(ler(reader));
        return lista;
    }

    /// <summary>
    /// Ativo is read as a bit. NULL is checked first and counted as inactive, since GetBoolean
    /// cannot read a NULL.
    /// </summary>
    private static RepresentanteCadastro LerRepresentante(SqlDataReader reader) =>
        new(Texto(reader, 0), Texto(reader, 1), !reader.IsDBNull(2) && reader.GetBoolean(2));

    private static OpcaoCadastro LerOpcao(SqlDataReader reader) => new(Texto(reader, 0), Texto(reader, 1));

    /// <summary>
    /// Trim removes the padding of fixed-width columns; for example, "A1    " is returned as "A1".
    /// </summary>
    private static string Texto(SqlDataReader reader, int indice) => reader.IsDBNull(indice) ? "" : reader.GetString(indice).Trim();
}
