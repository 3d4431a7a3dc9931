/*
 * Reads the local SQLite cache into DataTables for the order and customer management screens. Both
 * queries refuse sessions restricted to local customers and limit rows to the session's
 * representative unless the session may see all representatives. PedidosAsync lists orders either
 * by creation period or, when a waiting-day count is given, as transmitted or imported orders
 * still waiting. ClientesAsync lists customers without a recent purchase and uses DataValida to
 * read stored dates. Each call opens and disposes its own connection.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using OFF.Data;
using OFF.Models;

namespace OFF.Repositories;

/// <summary>Leituras operacionais do cache local para a gestão de pedidos e clientes.</summary>
public sealed class GestaoLocalRepository
{
    private readonly SqliteConnectionFactory _factory;
    public GestaoLocalRepository(SqliteConnectionFactory factory) => _factory = factory;

    /// <summary>
    /// When diasAguardando has a value, the De/Ate period is ignored by the query, yet it is still
    /// validated first.
    /// </summary>
    public async Task<DataTable> PedidosAsync(SessaoUsuario sessao, FiltroGestao filtro, int? diasAguardando = null)
    {
        if (sessao.SomenteClientesLocal) throw new UnauthorizedAccessException();
        if (filtro.Ate.Date < filtro.De.Date) throw new ArgumentException("Confira o período informado.");
        using var db = _factory.CriarConexao();
        await db.OpenAsync();
        using var cmd = db.CreateCommand();
        // Pedido falls back from the web number, with empty treated as missing, to the local
        // number and then to the local Id. Unknown status codes are shown raw. Teor filter: 0
        // means all, 1 only low, 2 only normal.
        cmd.CommandText = @"SELECT COALESCE(NULLIF(NumPed_Web,''),Numero_Local,CAST(Id_Local AS TEXT)) AS Pedido,
       Codigo_Cliente AS Cliente, Razao_Social_Cliente AS 'Razão social',
       Cidade_Cliente AS Cidade, Estado_Cliente AS UF, Codigo_Representante AS Rep,
       Data_Criacao_Local AS Data,
       CASE Status WHEN 'N' THEN 'Rascunho' WHEN 'D' THEN 'Digitado' WHEN 'T' THEN 'Transferido'
         WHEN 'I' THEN 'Importado' WHEN 'F' THEN 'Faturado' WHEN 'C' THEN 'Cancelado' ELSE Status END AS Status,
       CASE Baixo_Teor WHEN 1 THEN 'Baixo' WHEN 0 THEN 'Normal' ELSE 'Não definido' END AS Teor,
       Valor_Total_Com_Ipi AS 'Valor com IPI', Data_Transmissao_Local AS Transmissão
  FROM Pedidos
 WHERE ($todos=1 OR TRIM(Codigo_Representante)=$rep)
   AND ($atraso=1 OR (date(Data_Criacao_Local)>=date($de) AND date(Data_Criacao_Local)<=date($ate)))
   AND ($atraso=0 OR (Status IN ('T','I') AND date(Data_Transmissao_Local)<=date($limite)))
   AND ($cliente='' OR instr(lower(Codigo_Cliente || ' ' || Razao_Social_Cliente),lower($cliente))>0)
   AND ($cidade='' OR instr(lower(COALESCE(Cidade_Cliente,'')),lower($cidade))>0)
   AND ($uf='' OR upper(Estado_Cliente)=upper($uf))
   AND ($teor=0 OR ($teor=1 AND Baixo_Teor=1) OR ($teor=2 AND Baixo_Teor=0))
 ORDER BY Data_Criacao_Local DESC,Id_Local DESC;";
        cmd.Parameters.AddWithValue("$todos", sessao.PodeConsultarTodosRepresentantes ? 1 : 0);
        // The representative code is trimmed on both sides so padded codes still match.
        cmd.Parameters.AddWithValue("$rep", sessao.CodRepr.Trim()); cmd.Parameters.AddWithValue("$de", filtro.De.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddWithValue("$ate", filtro.Ate.ToString("yyyy-MM-dd")); cmd.Parameters.AddWithValue("$cliente", filtro.Cliente.Trim());
        cmd.Parameters.AddWithValue("$cidade", filtro.Cidade.Trim()); cmd.Parameters.AddWithValue("$uf", filtro.UF.Trim());
        cmd.Parameters.AddWithValue("$teor", filtro.Teor); cmd.Parameters.AddWithValue("$atraso", diasAguardando.HasValue?1:0);
        // Days are clamped to 0..3650, so with 5 the limit is today minus five days and orders
        // transmitted on or before it qualify. A negative value behaves like 0.
        cmd.Parameters.AddWithValue("$limite", DateTime.Today.AddDays(-Math.Clamp(diasAguardando??0,0,3650)).ToString("yyyy-MM-dd"));
        using var reader = await cmd.ExecuteReaderAsync();
        var dados = new DataTable();
        // Index 9 is "Valor com IPI" in the SELECT order, so it alone is typed decimal. Reordering
        // the columns breaks this.
        for (var i = 0; i < reader.FieldCount; i++) dados.Columns.Add(reader.GetName(i), i == 9 ? typeof(decimal) : typeof(string));
        while (await reader.ReadAsync())
        {
            var row = dados.NewRow();
            // Nulls stay DBNull rather than becoming empty text.
            for (var i=0;i<reader.FieldCount;i++) row[i] = reader.IsDBNull(i) ? DBNull.Value : reader.GetValue(i);
            dados.Rows.Add(row);
        }
        return dados;
    }

    
    public async Task<DataTable> ClientesAsync(SessaoUsuario sessao, int dias, string cidade, string uf)
    {
        if (sessao.SomenteClientesLocal) throw new UnauthorizedAccessException();
        using var db = _factory.CriarConexao();
        await db.OpenAsync();
        using var cmd = db.CreateCommand();
        // Columns are read by position. The last one is the latest local transmission of a
        // transmitted, imported or invoiced order for the customer.
        cmd.CommandText = @"SELECT C.CodCli_Web,C.Razao_Social,COALESCE(M.Descricao,C.Municipio,''),C.Estado,C.Repres,
       C.Data_Ultimo_Pedido,C.Data_Ultimo_NFe,
       (SELECT MAX(P.Data_Transmissao_Local) FROM Pedidos P
         WHERE P.Cliente_Id_Local=C.Id_Local AND P.Status IN ('T','I','F'))
  FROM Clientes C LEFT JOIN Municipios M ON M.Codigo=C.Municipio
 WHERE ($todos=1 OR TRIM(C.Repres)=$rep)
   AND ($cidade='' OR instr(lower(COALESCE(M.Descricao,C.Municipio,'')),lower($cidade))>0)
   AND ($uf='' OR upper(C.Estado)=upper($uf))
 ORDER BY C.Razao_Social;";
        cmd.Parameters.AddWithValue("$todos", sessao.PodeConsultarTodosRepresentantes ? 1 : 0);
        cmd.Parameters.AddWithValue("$rep", sessao.CodRepr.Trim());cmd.Parameters.AddWithValue("$cidade", cidade.Trim());cmd.Parameters.AddWithValue("$uf", uf.Trim());
        var dt = new DataTable();
        foreach (var n in new[] { "Cliente","Razão social","Cidade","UF","Rep","Último pedido","Dias sem comprar","Última nota","Dias sem faturamento","Situação" }) dt.Columns.Add(n);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // Nulls become empty strings, which DataValida turns into null.
            string T(int n) => r.IsDBNull(n) ? "" : Convert.ToString(r.GetValue(n)) ?? "";
            // Last purchase is the later of the stored last-order date and the local transmission.
            // Max skips nulls and yields null only when both are missing.
            var pedido = new[] { DataValida(T(5)), DataValida(T(7)) }.Max(); var nota = DataValida(T(6));
            // With dias 30, a purchase 10 days ago skips the customer while one 45 days ago lists
            // it. Customers with no purchase are never skipped.
            if (pedido is { } ultimo && (DateTime.Today - ultimo.Date).Days < dias) continue;
            // Day counts are whole days between today and the date's day part.
            dt.Rows.Add(T(0),T(1),T(2),T(3),T(4),pedido==null?"":pedido.Value.ToString("dd/MM/yyyy"),pedido==null?"":(DateTime.Today-pedido.Value.Date).Days.ToString(),nota==null?"":nota.Value.ToString("dd/MM/yyyy"),nota==null?"":(DateTime.Today-nota.Value.Date).Days.ToString(),pedido==null?"Sem compra registrada":"Sem comprar no prazo");
        }
        return dt;
    }

    /// <summary>
    /// Tries compact yyyyMMdd first, then a general invariant parse. Unparsable text, including
    /// empty, and any year of 1900 or earlier give null.
    /// </summary>
    public static DateTime? DataValida(string valor)
        => DateTime.TryParseExact(valor,"yyyyMMdd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var r)||DateTime.TryParse(valor,CultureInfo.InvariantCulture,DateTimeStyles.None,out r)?(r.Year>1900?r:null):null;
}
