/*
 * Keeps the seven auxiliary lists in the local SQLite database. CarregarAsync reads them all on
 * one connection into a DadosAuxiliares, and ExisteCargaAsync tells whether a first load has
 * filled anything. Every replace method goes through SubstituirAsync, which opens a connection and
 * a transaction and hands one shared command to the table writers. SubstituirTabelaAsync rewrites
 * that command's text and parameters for each table, so the writers of one replace must run one
 * after another and never at the same time. Text columns that may be NULL are read as empty
 * strings by Texto.
 */
using Microsoft.Data.Sqlite;
using OFF.Data;
using OFF.Models;

namespace OFF.Repositories;

/// <summary>
/// Local copy of the web's auxiliary lists (municipalities, order models, sale types, payment
/// terms, client types, representatives, client origins). Each replace runs in one transaction.
/// </summary>
public sealed class DadosAuxiliaresLocalRepository
{
    private readonly SqliteConnectionFactory _connectionFactory;

    public DadosAuxiliaresLocalRepository(SqliteConnectionFactory connectionFactory) => _connectionFactory = connectionFactory;

    /// <summary>
    /// Runs the seven SELECTs in turn on the same open connection, each awaited before the next
    /// starts. Each list is ordered by its key, except municipalities, which are sorted by name and
    /// then state. Integer flags become true only when the stored value is exactly 1.
    /// </summary>
    public async Task<DadosAuxiliares> CarregarAsync(CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);
        return new DadosAuxiliares
        {
            Municipios = await ListarAsync(connection, "SELECT Codigo, Descricao, Estado, Cod_IBGE FROM Municipios ORDER BY Descricao, Estado;",
                r => new MunicipioCadastro(r.GetString(0), Texto(r, 1), Texto(r, 2), Texto(r, 3)), cancellationToken),
            ModelosPedido = await ListarAsync(connection, "SELECT Modelo, Descricao, Tip_Ped FROM Modelos_Pedido ORDER BY Modelo;",
                r => new ModeloPedidoCadastro(r.GetString(0), Texto(r, 1), r.GetInt64(2) == 1), cancellationToken),
            TiposVenda = await ListarAsync(connection, "SELECT Tabela, Descricao FROM Tipos_Venda ORDER BY Tabela;", LerOpcao, cancellationToken),
            CondicoesPagamento = await ListarAsync(connection, "SELECT Codigo, Descricao FROM Condicoes_Pagamento ORDER BY Codigo;", LerOpcao, cancellationToken),
            TiposCliente = await ListarAsync(connection, "SELECT Codigo, Tipo, Descricao FROM Tipos_Cliente ORDER BY Codigo;",
                r => new TipoClienteCadastro(r.GetString(0), Texto(r, 1), Texto(r, 2)), cancellationToken),
            Representantes = await ListarAsync(connection, "SELECT Codigo, Razao, Ativo FROM Representantes ORDER BY Codigo;",
                r => new RepresentanteCadastro(r.GetString(0), r.GetString(1), r.GetInt64(2) == 1), cancellationToken),
            OrigensCliente = await ListarAsync(connection, "SELECT Codigo, Descricao FROM Origens_Cliente ORDER BY Codigo;", LerOpcao, cancellationToken)
        };
    }

    /// <summary>
    /// True once the first load has filled any list; the client origins are left out because the
    /// schema seeds them.
    /// </summary>
    public async Task<bool> ExisteCargaAsync(CancellationToken cancellationToken = default)
    {
        using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT EXISTS (SELECT 1 FROM Municipios) OR EXISTS (SELECT 1 FROM Modelos_Pedido)
                OR EXISTS (SELECT 1 FROM Tipos_Venda) OR EXISTS (SELECT 1 FROM Condicoes_Pagamento)
                OR EXISTS (SELECT 1 FROM Tipos_Cliente) OR EXISTS (SELECT 1 FROM Representantes);
            """;
        // SQLite evaluates the OR of the EXISTS tests to the integer 0 or 1, so the scalar is
        // converted to long and compared with 1; six empty tables give false.
        return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken)) == 1;
    }

    /// <summary>
    /// Replaces all seven tables in the order shown inside one transaction. An empty list leaves
    /// its table empty. If any table throws, none of the seven changes persist.
    /// </summary>
    public Task SubstituirTodosAsync(DadosAuxiliares dados, CancellationToken cancellationToken = default) =>
        SubstituirAsync(async command =>
        {
            await SubstituirTabelaAsync(command, "Municipios", "Codigo, Descricao, Estado, Cod_IBGE", dados.Municipios,
                m => [m.Codigo, m.Descricao, m.Estado, m.CodIbge], cancellationToken);
            // TipPed is written as 1 or 0, the same integer CarregarAsync compares with 1 when it
            // reads the flag back.
            await SubstituirTabelaAsync(command, "Modelos_Pedido", "Modelo, Descricao, Tip_Ped", dados.ModelosPedido,
                m => [m.Codigo, m.Descricao, m.TipPed ? 1 : 0], cancellationToken);
            await SubstituirTabelaAsync(command, "Tipos_Venda", "Tabela, Descricao", dados.TiposVenda, o => [o.Codigo, o.Descricao], cancellationToken);
            await SubstituirTabelaAsync(command, "Condicoes_Pagamento", "Codigo, Descricao", dados.CondicoesPagamento, o => [o.Codigo, o.Descricao], cancellationToken);
            await SubstituirTabelaAsync(command, "Tipos_Cliente", "Codigo, Tipo, Descricao", dados.TiposCliente,
                t => [t.Codigo, t.Tipo, t.Descricao], cancellationToken);
            await SubstituirRepresentantesAsync(command, dados.Representantes, cancellationToken);
            await SubstituirOrigensAsync(command, dados.OrigensCliente, cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// Replaces only the representatives, in a transaction of its own; the other six tables are not
    /// touched.
    /// </summary>
    public Task SubstituirRepresentantesAsync(IReadOnlyList<RepresentanteCadastro> representantes, CancellationToken cancellationToken = default) =>
        SubstituirAsync(command => SubstituirRepresentantesAsync(command, representantes, cancellationToken), cancellationToken);

    /// <summary>
    /// Replaces only the client origins, in its own transaction, through the same writer the full
    /// replace uses.
    /// </summary>
    public Task SubstituirOrigensClienteAsync(IReadOnlyList<OpcaoCadastro> origens, CancellationToken cancellationToken = default) =>
        SubstituirAsync(command => SubstituirOrigensAsync(command, origens, cancellationToken), cancellationToken);

    /// <summary>
    /// Shared by the full replace and the single-table replace, so Representantes is written the
    /// same way by both; Ativo is stored as 1 or 0.
    /// </summary>
    private static Task SubstituirRepresentantesAsync(SqliteCommand command, IReadOnlyList<RepresentanteCadastro> representantes, CancellationToken cancellationToken) =>
        SubstituirTabelaAsync(command, "Representantes", "Codigo, Razao, Ativo", representantes, r => [r.Codigo, r.Razao, r.Ativo ? 1 : 0], cancellationToken);

    private static Task SubstituirOrigensAsync(SqliteCommand command, IReadOnlyList<OpcaoCadastro> origens, CancellationToken cancellationToken) =>
        SubstituirTabelaAsync(command, "Origens_Cliente", "Codigo, Descricao", origens, o => [o.Codigo, o.Descricao], cancellationToken);

    /// <summary>Nothing is committed unless every table was replaced.</summary>
    private async Task SubstituirAsync(Func<SqliteCommand, Task> substituir, CancellationToken cancellationToken)
    {
        using var connection = _connectionFactory.CriarConexao();
        await connection.OpenAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        // The command is bound to the transaction before any writer runs; Microsoft.Data.Sqlite
        // rejects a command that lacks its transaction while one is open on the connection.
        command.Transaction = transaction;
        await substituir(command);
        // Commit is reached only when substituir finishes. An exception skips it, and disposing
        // the transaction rolls it back.
        transaction.Commit();
    }

    /// <summary>Table and column names are the fixed ones above; every value goes in as a parameter.</summary>
    private static async Task SubstituirTabelaAsync<T>(SqliteCommand command, string tabela, string colunas, IEnumerable<T> itens,
        Func<T, object?[]> valores, CancellationToken cancellationToken)
    {
        // The same command serves every table of one replace, so parameters left from the previous
        // table's last row are cleared first.
        command.Parameters.Clear();
        command.CommandText = $"DELETE FROM {tabela};";
        await command.ExecuteNonQueryAsync(cancellationToken);
        // Adds one positional parameter per column, counted by the commas in colunas. For example,
        // "Codigo, Descricao, Estado, Cod_IBGE" splits into four pieces, giving $p0 to $p3 and
        // VALUES ($p0, $p1, $p2, $p3).
        var parametros = Enumerable.Range(0, colunas.Split(',').Length).Select(i => "$p" + i).ToArray();
        command.CommandText = $"INSERT INTO {tabela} ({colunas}) VALUES ({string.Join(", ", parametros)});";
        foreach (var item in itens)
        {
            command.Parameters.Clear();
            var linha = valores(item);
            // Values are bound by position, so the array from valores must follow the order of
            // colunas and hold at least that many entries; null is sent as DBNull, so the column
            // gets NULL.
            for (var i = 0; i < parametros.Length; i++) command.Parameters.AddWithValue(parametros[i], linha[i] ?? DBNull.Value);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Feeds every row of sql through ler into a new list. ler receives the live reader and must
    /// read the current row at once. A query with no rows gives an empty list.
    /// </summary>
    private static async Task<IReadOnlyList<T>> ListarAsync<T>(SqliteConnection connection, string sql, Func<SqliteDataReader, T> ler,
        CancellationToken cancellationToken)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var lista = new List<T>();
        while (await reader.ReadAsync(cancellationToken)) lista.Add(ler(reader));
        return lista;
    }

    /// <summary>
    /// Maps a two-column row of code and description, the shape shared by sale types, payment terms
    /// and client origins.
    /// </summary>
    private static OpcaoCadastro LerOpcao(SqliteDataReader reader) => new(reader.GetString(0), Texto(reader, 1));

    /// <summary>
    /// NULL reads as empty text, so these model fields never receive null.
    /// </summary>
    private static string Texto(SqliteDataReader reader, int indice) => reader.IsDBNull(indice) ? "" : reader.GetString(indice);
}
