/*
 * Builds the SQL Server connection string once, in the constructor, with encryption always on.
 * Each call returns a new, unopened connection that the caller opens and disposes.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;
using OFF.Configuration;

namespace OFF.Data;

/// <summary>Creates unopened connections to the web database from the saved <see cref="ConexaoConfig"/>.</summary>
public sealed class SqlConnectionFactory
{
    readonly string _connectionString;

    /// <summary>
    /// The connection string keeps the settings as they were when the factory was built; a later
    /// change to the config needs a new factory.
    /// </summary>
    public SqlConnectionFactory(ConexaoConfig config) => _connectionString = new DbConnectionStringBuilder
    {
        ["Server"] = config.Servidor,
        ["Database"] = config.Banco,
        ["User ID"] = config.Usuario,
        ["Password"] = config.Senha,
        ["Encrypt"] = "True",
        ["TrustServerCertificate"] = config.ConfiarCertificadoServidor ? "True" : "False"
    }.ConnectionString;

    public SqlConnection CriarConexao() => new(_connectionString);
}
