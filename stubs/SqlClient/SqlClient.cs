// Stand-in for Microsoft.Data.SqlClient and SQL Server (see README.md, "Stand-ins"): the same type names, with only the
// members the program calls, handing the work to Microsoft.Data.Sqlite on the SQLite file <database>.db in the folder
// named by OFF_SQLSERVER_DIR (default: "sqlserver" under the working directory). T-SQL is run by Lote (TSql.cs).
using System.Data;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient;

public sealed class SqlException : DbException
{
    internal SqlException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>Reads the standard SQL Server keys and their synonyms.</summary>
public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
{
    public SqlConnectionStringBuilder() { }
    /// <summary>
    /// SqlClient's builder rejects unknown keywords with ArgumentException; this one accepts any
    /// key and reads only the names listed below.
    /// </summary>
    public SqlConnectionStringBuilder(string connectionString) => ConnectionString = connectionString;

    public string DataSource { get => Ler("Data Source", "Server", "Address", "Addr", "Network Address"); set => this["Data Source"] = value; }
    public string InitialCatalog { get => Ler("Initial Catalog", "Database"); set => this["Initial Catalog"] = value; }
    public string UserID { get => Ler("User ID", "UID", "User"); set => this["User ID"] = value; }
    public string Password { get => Ler("Password", "PWD"); set => this["Password"] = value; }
    public bool TrustServerCertificate { get => Sim(Ler("TrustServerCertificate", "Trust Server Certificate")); set => this["TrustServerCertificate"] = value; }
    public bool Encrypt { get => Sim(Ler("Encrypt")); set => this["Encrypt"] = value; }

    string Ler(params string[] chaves)
    {
        foreach (var chave in chaves)
            if (TryGetValue(chave, out var valor)) return Convert.ToString(valor, CultureInfo.InvariantCulture) ?? "";
        return "";
    }

    static bool Sim(string valor) => valor.Trim().ToLowerInvariant() is "true" or "yes" or "mandatory" or "strict";
}

public sealed class SqlConnection : IDisposable, IAsyncDisposable
{
    readonly string _connectionString;
    SqliteConnection? _conexao;
    internal DateTime Agora, AgoraUtc;

    public SqlConnection(string connectionString) => _connectionString = connectionString;

    internal SqliteConnection Interna => _conexao ??
        throw new InvalidOperationException("ExecuteReader requires an open and available Connection. The connection's current state is closed.");

    public Task OpenAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_conexao != null) throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
        var dados = new SqlConnectionStringBuilder(_connectionString);
        // SqlClient connects to any reachable server. This stub accepts only ".", "(local)",
        // loopback addresses, localhost or the machine name, after dropping "tcp:", the instance
        // and the port. Any other server gets SqlClient's network error text.
        var servidor = dados.DataSource.Trim();
        if (servidor.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase)) servidor = servidor.Substring(4);
        servidor = servidor.Split('\\', ',')[0].Trim();
        if (!(servidor is "." or "(local)" or "127.0.0.1" or "::1"
              || servidor.Equals("localhost", StringComparison.OrdinalIgnoreCase)
              || servidor.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)))
            throw new SqlException("A network-related or instance-specific error occurred while establishing a connection to SQL Server. " +
                "The server was not found or was not accessible. Verify that the instance name is correct and that SQL Server is configured " +
                "to allow remote connections. (provider: TCP Provider, error: 40 - Could not open a connection to SQL Server)");
        var banco = dados.InitialCatalog.Trim();
        if (banco.Length == 0) banco = "master";
        if (banco.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || banco.StartsWith("."))
            throw new SqlException($"Cannot open database \"{banco}\" requested by the login. The login failed.");
        var pasta = Environment.GetEnvironmentVariable("OFF_SQLSERVER_DIR");
        pasta = string.IsNullOrWhiteSpace(pasta) ? Path.Combine(Environment.CurrentDirectory, "sqlserver") : pasta;
        Directory.CreateDirectory(pasta);

        // Pooling off: a pooled handle would keep a deleted or replaced file alive.
        var conexao = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(pasta, banco + ".db"),
            Pooling = false
        }.ToString());
        try
        {
            conexao.Open();
            Lote.RegistrarFuncoes(conexao, this);
            CriarEsquema(conexao);
        }
        catch (SqliteException ex)
        {
            conexao.Dispose();
            throw new SqlException(ex.Message, ex);
        }
        _conexao = conexao;
        return Task.CompletedTask;
    }

    /// <summary>A file without tables gets schema.sql, under a write lock so two first connections don't both create it.</summary>
    static void CriarEsquema(SqliteConnection conexao)
    {
        using var comando = conexao.CreateCommand();
        comando.CommandText = "SELECT count(*) FROM sqlite_master";
        if (Convert.ToInt64(comando.ExecuteScalar()) > 0) return;
        using var transacao = conexao.BeginTransaction(deferred: false);
        comando.Transaction = transacao;
        if (Convert.ToInt64(comando.ExecuteScalar()) > 0) return;
        using var leitor = new StreamReader(typeof(SqlConnection).Assembly.GetManifestResourceStream("schema.sql")!);
        comando.CommandText = leitor.ReadToEnd();
        comando.ExecuteNonQuery();
        transacao.Commit();
    }

    public SqlCommand CreateCommand() => new(this);

    public SqlTransaction BeginTransaction() => BeginTransaction(IsolationLevel.ReadCommitted);

    /// <summary>SQLite has one isolation: BEGIN IMMEDIATE takes the write lock at once, serialising writers as UPDLOCK/HOLDLOCK do.</summary>
    public SqlTransaction BeginTransaction(IsolationLevel iso)
    {
        // The iso argument is ignored here: every transaction is BEGIN IMMEDIATE, whereas
        // SqlClient applies the isolation level it is given.
        try { return new SqlTransaction(Interna.BeginTransaction(deferred: false)); }
        catch (SqliteException ex) { throw new SqlException(ex.Message, ex); }
    }

    public void Dispose()
    {
        _conexao?.Dispose();
        _conexao = null;
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return default;
    }
}

public sealed class SqlTransaction : IDisposable, IAsyncDisposable
{
    internal readonly SqliteTransaction Interna;
    internal SqlTransaction(SqliteTransaction interna) => Interna = interna;

    public void Commit() => Interna.Commit();

    public Task CommitAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Commit();
        return Task.CompletedTask;
    }

    /// <summary>Disposing without Commit rolls back.</summary>
    public void Dispose() => Interna.Dispose();

    public ValueTask DisposeAsync()
    {
        Dispose();
        return default;
    }
}

public sealed class SqlCommand : IDisposable, IAsyncDisposable
{
    readonly SqlConnection _conexao;
    internal SqlCommand(SqlConnection conexao) => _conexao = conexao;

    public string CommandText { get; set; } = "";
    public int CommandTimeout { get; set; } = 30;
    public SqlTransaction? Transaction { get; set; }
    public SqlParameterCollection Parameters { get; } = new();

    Resultado Executar(CancellationToken ct, out int afetadas)
    {
        ct.ThrowIfCancellationRequested();
        return Lote.Executar(_conexao, Transaction?.Interna, CommandTimeout, CommandText, Parameters.Lista, out afetadas);
    }

    /// <summary>First column of the first row of the batch's result set; null when there is no row.</summary>
    public Task<object?> ExecuteScalarAsync(CancellationToken cancellationToken = default)
    {
        var resultado = Executar(cancellationToken, out _);
        return Task.FromResult(resultado.Linhas.Count > 0 && resultado.Colunas > 0 ? resultado.Linhas[0][0] : null);
    }

    public Task<SqlDataReader> ExecuteReaderAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new SqlDataReader(Executar(cancellationToken, out _)));

    /// <summary>Rows changed by the batch's INSERT, UPDATE and DELETE statements; -1 when it has none.</summary>
    public Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken = default)
    {
        Executar(cancellationToken, out var afetadas);
        return Task.FromResult(afetadas);
    }

    public void Dispose() { }

    public ValueTask DisposeAsync() => default;
}

public sealed class SqlParameterCollection
{
    internal readonly List<SqlParameter> Lista = new();

    public SqlParameter this[int index] => Lista[index];

    public SqlParameter AddWithValue(string parameterName, object value) =>
        Adicionar(new SqlParameter(parameterName, null, 0) { Value = value });

    public SqlParameter Add(string parameterName, SqlDbType sqlDbType) => Add(parameterName, sqlDbType, 0);

    public SqlParameter Add(string parameterName, SqlDbType sqlDbType, int size) =>
        Adicionar(new SqlParameter(parameterName, sqlDbType, size));

    public void Clear() => Lista.Clear();

    SqlParameter Adicionar(SqlParameter parametro)
    {
        Lista.Add(parametro);
        return parametro;
    }
}

public sealed class SqlParameter
{
    internal readonly string Nome;
    readonly SqlDbType? _tipo;
    readonly int _tamanho;

    internal SqlParameter(string nome, SqlDbType? tipo, int tamanho)
    {
        Nome = nome.StartsWith("@") ? nome : "@" + nome;
        _tipo = tipo;
        _tamanho = tamanho;
    }

    public object? Value { get; set; }

    /// <summary>
    /// The value as SQLite stores it: dates as text in one format, bool 0/1, Guid as upper-case text, decimal as
    /// REAL (DECIMAL columns have numeric affinity, so comparisons are numeric). Strings are cut to the size given,
    /// as SqlClient does. Null stays null: a parameter without a value is an error when the text uses it.
    /// </summary>
    internal object? ParaSqlite() => Value switch
    {
        null => null,
        DBNull => DBNull.Value,
        DateTime d => Lote.Texto(_tipo == SqlDbType.Date ? d.Date : d),
        bool b => b ? 1L : 0L,
        Guid g => g.ToString("D").ToUpperInvariant(),
        decimal m => (double)m,
        string s => _tamanho > 0 && s.Length > _tamanho ? s.Substring(0, _tamanho) : s,
        byte[] b => b,
        char c => c.ToString(),
        float or double => Convert.ToDouble(Value, CultureInfo.InvariantCulture),
        IConvertible c => c.ToInt64(CultureInfo.InvariantCulture),
        _ => throw new ArgumentException($"No mapping exists from object type {Value.GetType().FullName} to a known managed provider native type.")
    };
}

/// <summary>The batch's result set, read in full when the command runs.</summary>
public sealed class SqlDataReader : IDisposable, IAsyncDisposable
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    readonly Resultado _resultado;
    int _linha = -1;

    internal SqlDataReader(Resultado resultado) => _resultado = resultado;

    public Task<bool> ReadAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(++_linha < _resultado.Linhas.Count);
    }

    object Valor(int i) => _linha >= 0 && _linha < _resultado.Linhas.Count
        ? _resultado.Linhas[_linha][i]
        : throw new InvalidOperationException("Invalid attempt to read when no data is present.");

    public object this[int i] => Valor(i);
    public object GetValue(int i) => Valor(i);
    public bool IsDBNull(int i) => Valor(i) is DBNull;
    public string GetString(int i) => (string)Valor(i);
    /// <summary>
    /// SqlClient's typed getters throw InvalidCastException when the column's type differs. These
    /// convert the value instead, so GetBoolean accepts an integer 0 or 1, and GetInt32 accepts a
    /// 64-bit value that fits.
    /// </summary>
    public int GetInt32(int i) => Convert.ToInt32(Valor(i), Inv);
    public long GetInt64(int i) => Convert.ToInt64(Valor(i), Inv);
    public byte GetByte(int i) => Convert.ToByte(Valor(i), Inv);
    public bool GetBoolean(int i) => Convert.ToBoolean(Valor(i), Inv);
    public decimal GetDecimal(int i) => Convert.ToDecimal(Valor(i), Inv);
    public DateTime GetDateTime(int i) => Valor(i) is DateTime d ? d : Lote.LerData((string)Valor(i));

    public void Dispose() { }

    public ValueTask DisposeAsync() => default;
}
