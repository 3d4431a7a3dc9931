using Microsoft.Data.Sqlite;
using OFF.Configuration;

namespace OFF.Data;

/// <summary>Creates unopened connections to the local SQLite file (by default <see cref="CaminhosApp.BancoLocal"/>).</summary>
public sealed class SqliteConnectionFactory
{
    readonly string? _caminho;

    public SqliteConnectionFactory(string? caminho = null) => _caminho = caminho;

    public SqliteConnection CriarConexao() => new(new SqliteConnectionStringBuilder
    {
        DataSource = _caminho ?? CaminhosApp.BancoLocal,
        Pooling = false
    }.ToString());
}
