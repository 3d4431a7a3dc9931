/*
 * Builds the data table for one of three local reports from the SQLite store, and rejects sessions
 * limited to clients before any branch runs. The collection report is built in memory from the
 * installments visible to the session. The client and price reports run a parameterized query and
 * copy its columns into a table whose column types are chosen by column name. Price rows are then
 * multiplied by a factor derived from the table percentage and the IPI flag.
 */
using Microsoft.Data.Sqlite;
using OFF.Data;
using OFF.Models;
using System.Data;

namespace OFF.Repositories;

public sealed class RelatorioLocalRepository
{
    private readonly SqliteConnectionFactory _factory;
    public RelatorioLocalRepository(SqliteConnectionFactory factory) => _factory = factory;

    public async Task<DataTable> CarregarAsync(TipoRelatorioLocal tipo, SessaoUsuario sessao, string marca = "Todas", int tabela = 0, bool ipi = false)
    {
        if (sessao.SomenteClientesLocal) throw new UnauthorizedAccessException("Este usuário tem acesso somente a clientes.");
        if (tipo == TipoRelatorioLocal.Cobranca)
        {
            var dc = new DataTable(); foreach (var c in new[] { "Cliente", "Razão social", "Cidade", "UF", "Representante", "Cobrança", "Documento", "Parcela" }) dc.Columns.Add(c);
            dc.Columns.Add("Vencimento", typeof(DateTime)); dc.Columns.Add("Situação");
            foreach (var c in new[] { "Valor parcela", "Valor pago", "Valor em aberto" }) dc.Columns.Add(c, typeof(decimal));
            // Which installments appear is decided by ListarVisiveisAsync for this session. Rows
            // are ordered by client, then document, then installment number.
            foreach (var p in (await new ParcelaReceberLocalRepository(_factory).ListarVisiveisAsync(sessao)).OrderBy(p => p.Cliente).ThenBy(p => p.Documento).ThenBy(p => p.Parcela))
            {
                // Only that one bank value becomes "BOLETO" and every other value becomes
                // "CARTEIRA". The two open-status variants collapse to "EM ABERTO". Null paid and
                // installment amounts become 0, while the open amount is passed as it is.
                dc.Rows.Add(p.Cliente, p.Razao, p.Cidade ?? "", p.Estado ?? "", p.Repres, p.Banco == "BOLETO - BRADESCO" ? "BOLETO" : "CARTEIRA", p.Documento, p.Parcela, p.Vencimento, p.Situacao is "BOLETO IMPRESS / CARTEIRA" or "CARTEIRA EM ABERTO" ? "EM ABERTO" : p.Situacao, p.ValorParcela ?? 0, p.ValorPago ?? 0, p.ValorEmAberto);
            }
            return dc;
        }
        // The connection, command and reader are all disposed when the method returns.
        using var connection = _factory.CriarConexao(); await connection.OpenAsync(); using var command = connection.CreateCommand();
        if (tipo == TipoRelatorioLocal.Clientes)
        {
            command.CommandText = """
SELECT COALESCE(NULLIF(C.CodCli_Asix,''), C.CodCli_Web) AS Cliente,
       C.Razao_Social AS 'Razão social', C.Nome_Fantasia AS Fantasia, C.Contato,
       TRIM(COALESCE(C.Endereco,'') || ', ' || COALESCE(C.Numero,'') || ' ' || COALESCE(C.Complemento,'')) AS Endereço,
       C.Bairro, COALESCE(M.Descricao,C.Municipio,'') AS Cidade, C.Estado AS UF,
       C.CEP, C.Fone_01 AS 'Telefone 1', C.Fone_02 AS 'Telefone 2', C.Email AS 'E-mail',
       C.Data_Ultimo_NFe AS 'Última nota', C.Repres AS Representante
  FROM Clientes C LEFT JOIN Municipios M ON M.Codigo = C.Municipio
 WHERE ($admin = 1 OR TRIM(C.Repres) = $rep)
 ORDER BY Cidade, C.Razao_Social;
""";
            // When $admin is 1 every representative's clients are returned. Otherwise the trimmed
            // representative code is matched against the trimmed Repres column.
            command.Parameters.AddWithValue("$admin", sessao.PodeConsultarTodosRepresentantes ? 1 : 0);
            command.Parameters.AddWithValue("$rep", sessao.CodRepr.Trim());
        }
        else
        {
            // Only these percentages are accepted, and the check runs before any query. An invalid
            // value never reaches the price factor.
            if (!new[] { 0, 5, 10, 15, 20 }.Contains(tabela)) throw new ArgumentOutOfRangeException(nameof(tabela));
            // Referência keeps the first six characters and everything from the ninth on, so
            // characters seven and eight are dropped. $marca must match one of the three literals
            // exactly, so any other value returns no rows.
            command.CommandText = """
SELECT DISTINCT SUBSTR(Referencia,1,6) || ' ' || SUBSTR(Referencia,9) AS Referência,
       Colecao AS Coleção, Preco AS Preço,
       CASE SUBSTR(Referencia,1,1) WHEN '1' THEN 'ANEL' WHEN '2' THEN 'BRINCO'
         WHEN '3' THEN 'CONJUNTO' WHEN '4' THEN 'PINGENTE' WHEN '6' THEN 'CORRENTE' WHEN '8' THEN 'PULSEIRA' END AS Família,
       CASE WHEN Marca IN ('000001','000002','000003') THEN 'GARRIREN'
         WHEN Marca IN ('000004','000005','000006') THEN 'BELLA MELRIVIK' ELSE '' END AS Marca
  FROM Produtos
 WHERE SUBSTR(Referencia,1,1) IN ('1','2','3','4','6','8')
   AND Colecao NOT IN ('00','01') AND Obsoleto = 0
   AND ($marca = 'Todas' OR ($marca = 'Garriren' AND Marca IN ('000001','000002','000003'))
        OR ($marca = 'Bella Melrivik' AND Marca IN ('000004','000005','000006')))
 ORDER BY Referência;
""";
            command.Parameters.AddWithValue("$marca", marca);
        }
        using var reader = await command.ExecuteReaderAsync();
        var table = new DataTable();
        // Only "Preço" gets a decimal column and every other column is typed string, so the
        // pricing loop can multiply it directly.
        for (var i = 0; i < reader.FieldCount; i++) table.Columns.Add(reader.GetName(i), reader.GetName(i) == "Preço" ? typeof(decimal) : typeof(string));
        while (await reader.ReadAsync())
        {
            var row = table.NewRow();
            // SQL NULLs are kept as DBNull rather than converted to empty values.
            for (var i = 0; i < reader.FieldCount; i++) row[i] = reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i);
            table.Rows.Add(row);
        }
        if (tipo == TipoRelatorioLocal.Precos)
        {
            // Example: tabela 10 with ipi true gives 1.10 × 1.078 = 1.1858, so a price of 100
            // becomes 118.58. With tabela 0 and ipi false the factor is 1.
            var fator = (1m + tabela / 100m) * (ipi ? 1.078m : 1m);
            // Rows with a null price are left as DBNull.
            foreach (DataRow row in table.Rows) if (row["Preço"] != DBNull.Value) row["Preço"] = Convert.ToDecimal(row["Preço"]) * fator;
        }
        return table;
    }
}
