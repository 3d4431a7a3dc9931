// Stand-in for SQL Server (see README.md, "Stand-ins"): runs a T-SQL batch on the SQLite file. The batch is split
// into statements; DECLARE, SET, SELECT @v =, IF [ELSE], BEGIN..END, RAISERROR and RETURN are run here, with the
// variables bound as parameters; every other statement goes to SQLite after the rewrite rules in Reescrever.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient;

internal sealed class Resultado
{
    public int Colunas;
    public readonly List<object[]> Linhas = new();
}

internal sealed class Lote
{
    const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    const string FormatoData = "yyyy-MM-dd HH:mm:ss.fff";
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly string[] FormatosData =
    [
        FormatoData, "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyyMMdd", "yyyyMMdd HH:mm:ss",
        "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss"
    ];
    static readonly Regex RxData = new(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3}$");
    static readonly Regex RxMascara = new(@"'(?:[^']|'')*'|--[^\r\n]*|/\*[\s\S]*?\*/");
    static readonly Regex RxLiteral = new("\u0001(\\d+)\u0002");
    static readonly Regex RxDbo = new(@"(?:\[dbo\]|\bdbo)\.", I);
    const string Dica = "NOLOCK|UPDLOCK|HOLDLOCK|ROWLOCK|PAGLOCK|TABLOCKX?|XLOCK|READPAST|READUNCOMMITTED|READCOMMITTED|REPEATABLEREAD|SERIALIZABLE|NOWAIT";
    static readonly Regex RxDicas = new($@"\bWITH\s*\(\s*(?:{Dica})(?:\s*,\s*(?:{Dica}))*\s*\)", I);
    static readonly Regex RxChamada = new(@"\b(CAST|CONVERT|LEFT|RIGHT|DATEADD|DATALENGTH|OBJECT_ID|COL_LENGTH)\s*\(", I);
    static readonly Regex RxTop = new(@"\bTOP\s*(?:\(\s*([^()]+?)\s*\)|(\d+))", I);
    static readonly Regex RxOutput = new(@"\bOUTPUT\s+(INSERTED\.\w+(?:\s*,\s*INSERTED\.\w+)*)", I);
    /// <summary>
    /// WHILE, THROW, EXEC and EXECUTE only mark where the previous statement ends. Executar does
    /// not run them itself, so they are sent to SQLite as ordinary statements, whereas SQL Server
    /// runs them.
    /// </summary>
    static readonly HashSet<string> Comandos = new(StringComparer.OrdinalIgnoreCase)
        { "IF", "ELSE", "DECLARE", "RAISERROR", "RETURN", "BEGIN", "PRINT", "WHILE", "THROW", "EXEC", "EXECUTE" };
    static readonly HashSet<string> Dml = new(StringComparer.OrdinalIgnoreCase) { "SELECT", "INSERT", "UPDATE", "DELETE", "SET" };

    abstract record No;
    sealed record Simples(string Texto) : No;
    sealed record Bloco(List<No> Itens) : No;
    sealed record Se(string Condicao, No Entao, No? Senao) : No;

    readonly SqlConnection _conexao;
    readonly SqliteTransaction? _transacao;
    readonly int _timeout;
    readonly List<string> _literais = new();
    readonly Dictionary<string, object?> _variaveis = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, string> _tipos = new(StringComparer.OrdinalIgnoreCase);
    readonly List<string> _erros = new();
    string _texto = "";
    long _rowcount;
    int _afetadas = -1;
    bool _retornou;
    Resultado? _resultado;

    Lote(SqlConnection conexao, SqliteTransaction? transacao, int timeout)
    {
        _conexao = conexao;
        _transacao = transacao;
        _timeout = timeout;
    }

    /// <summary>
    /// Runs the batch and returns its first result set (as SQL Server hands the first one to ExecuteReader and
    /// ExecuteScalar). RAISERROR above severity 10 does not stop the batch (RETURN does); its messages come back
    /// as one SqlException when the batch ends.
    /// </summary>
    internal static Resultado Executar(SqlConnection conexao, SqliteTransaction? transacao, int timeout, string texto,
        IEnumerable<SqlParameter> parametros, out int afetadas)
    {
        var lote = new Lote(conexao, transacao, timeout);
        foreach (var p in parametros)
        {
            if (lote._variaveis.ContainsKey(p.Nome))
                throw new SqlException($"The variable name '{p.Nome}' has already been declared. Variable names must be unique within a query batch or stored procedure.");
            lote._variaveis[p.Nome] = p.ParaSqlite();
        }
        lote._texto = RxMascara.Replace(texto, m => m.Value[0] == '\'' ? lote.Guardar(m.Value) : " ");
        try
        {
            var i = 0;
            lote.Executar(new Bloco(lote.Analisar(ref i, false)));
        }
        catch (SqliteException ex)
        {
            throw new SqlException(ex.Message, ex);
        }
        if (lote._erros.Count > 0) throw new SqlException(string.Join(Environment.NewLine, lote._erros));
        afetadas = lote._afetadas;
        return lote._resultado ?? new Resultado();
    }

    // ---- parsing (on the text with literals and comments masked) ----

    List<No> Analisar(ref int i, bool ateEnd)
    {
        var itens = new List<No>();
        while (true)
        {
            i = Pular(_texto, i);
            if (i >= _texto.Length)
            {
                if (ateEnd) throw new SqlException("Incorrect syntax: END expected.");
                return itens;
            }
            if (Palavra(_texto, i).Equals("END", StringComparison.OrdinalIgnoreCase))
            {
                if (!ateEnd) throw new SqlException("Incorrect syntax near the keyword 'END'.");
                i += 3;
                return itens;
            }
            itens.Add(Comando(ref i));
        }
    }

    No Comando(ref int i)
    {
        i = Pular(_texto, i);
        var palavra = Palavra(_texto, i).ToUpperInvariant();
        if (palavra == "BEGIN" && !Regex.IsMatch(Palavra(_texto, Pular(_texto, i + 5)), "^(TRAN|TRANSACTION|TRY|CATCH)$", I))
        {
            i += 5;
            return new Bloco(Analisar(ref i, true));
        }
        if (palavra == "IF")
        {
            var fimCondicao = Varrer(_texto, i + 2, p => Comandos.Contains(p) || Dml.Contains(p));
            var condicao = _texto.Substring(i + 2, fimCondicao - i - 2);
            i = fimCondicao;
            var entao = Comando(ref i);
            var j = Pular(_texto, i);
            if (!Palavra(_texto, j).Equals("ELSE", StringComparison.OrdinalIgnoreCase)) return new Se(condicao, entao, null);
            i = j + 4;
            return new Se(condicao, entao, Comando(ref i));
        }
        // A statement ends at ';', at a block's END, or where the next statement plainly starts.
        Func<string, bool> fim = palavra switch
        {
            "SELECT" or "INSERT" or "DELETE" => p => Comandos.Contains(p) || Dml.Contains(p) && !p.Equals("SELECT", StringComparison.OrdinalIgnoreCase),
            "UPDATE" => p => Comandos.Contains(p) || p.ToUpperInvariant() is "INSERT" or "UPDATE" or "DELETE",
            _ => p => Comandos.Contains(p) || Dml.Contains(p)
        };
        var f = Varrer(_texto, i + palavra.Length, fim);
        var texto = _texto.Substring(i, f - i).Trim();
        i = f;
        return new Simples(texto);
    }

    static int Pular(string s, int i)
    {
        while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == ';')) i++;
        return i;
    }

    static string Palavra(string s, int i)
    {
        var f = i;
        while (f < s.Length && (char.IsLetterOrDigit(s[f]) || s[f] is '_' or '@' or '#' or '$')) f++;
        return s.Substring(i, f - i);
    }

    /// <summary>Index of the first ';', block END (not a CASE's) or word matching parar, outside parentheses.</summary>
    static int Varrer(string s, int i, Func<string, bool> parar)
    {
        int profundidade = 0, casos = 0;
        while (i < s.Length)
        {
            var c = s[i];
            if (c == '(') profundidade++;
            else if (c == ')') profundidade--;
            else if (c == ';' && profundidade == 0) return i;
            else if (c == '[')
            {
                i = s.IndexOf(']', i);
                if (i < 0) return s.Length;
            }
            else if (char.IsLetterOrDigit(c) || c is '_' or '@' or '#')
            {
                var palavra = Palavra(s, i);
                if (profundidade == 0 && char.IsLetter(c))
                {
                    if (palavra.Equals("CASE", StringComparison.OrdinalIgnoreCase)) casos++;
                    else if (palavra.Equals("END", StringComparison.OrdinalIgnoreCase))
                    {
                        if (casos == 0) return i;
                        casos--;
                    }
                    else if (casos == 0 && parar(palavra)) return i;
                }
                i += palavra.Length;
                continue;
            }
            i++;
        }
        return i;
    }

    /// <summary>Splits on the commas outside parentheses.</summary>
    static List<string> Dividir(string s)
    {
        var partes = new List<string>();
        int profundidade = 0, inicio = 0;
        for (var i = 0; i < s.Length; i++)
        {
            if (s[i] == '(') profundidade++;
            else if (s[i] == ')') profundidade--;
            else if (s[i] == ',' && profundidade == 0)
            {
                partes.Add(s.Substring(inicio, i - inicio));
                inicio = i + 1;
            }
        }
        partes.Add(s.Substring(inicio));
        return partes;
    }

    static int Fechar(string s, int abre)
    {
        for (int i = abre, profundidade = 0; i < s.Length; i++)
        {
            if (s[i] == '(') profundidade++;
            else if (s[i] == ')' && --profundidade == 0) return i;
        }
        throw new SqlException("Incorrect syntax: ')' expected.");
    }

    // ---- running ----

    void Executar(No no)
    {
        if (_retornou) return;
        switch (no)
        {
            case Bloco bloco:
                foreach (var item in bloco.Itens)
                {
                    Executar(item);
                    if (_retornou) break;
                }
                break;
            case Se se:
                if (Convert.ToInt64(Valor($"CASE WHEN {se.Condicao} THEN 1 ELSE 0 END"), Inv) == 1) Executar(se.Entao);
                else if (se.Senao != null) Executar(se.Senao);
                break;
            case Simples simples:
                Executar(simples.Texto);
                break;
        }
    }

    void Executar(string t)
    {
        var palavra = Palavra(t, 0).ToUpperInvariant();
        Match m;
        switch (palavra)
        {
            case "DECLARE":
                foreach (var parte in Dividir(t.Substring(7)))
                {
                    m = Regex.Match(parte, @"^\s*(@\w+)\s+(?:AS\s+)?(\w+(?:\s*\([^)]*\))?)\s*(?:=\s*([\s\S]+))?$", I);
                    if (!m.Success) throw new SqlException($"Incorrect syntax near '{Desmascarar(parte).Trim()}'.");
                    // A second DECLARE of the same name overwrites the variable and its type here,
                    // whereas SQL Server rejects the batch with an already-declared error.
                    _tipos[m.Groups[1].Value] = m.Groups[2].Value;
                    _variaveis[m.Groups[1].Value] = m.Groups[3].Success ? Tipar(Valor(m.Groups[3].Value), m.Groups[2].Value) : DBNull.Value;
                }
                _rowcount = 0;
                return;
            case "SET":
                // SET NOCOUNT ON and the other session options change nothing here.
                m = Regex.Match(t, @"^SET\s+(@\w+)\s*=\s*([\s\S]+)$", I);
                if (!m.Success) return;
                Atribuir(m.Groups[1].Value, Valor(m.Groups[2].Value));
                _rowcount = 1;
                return;
            case "RAISERROR":
                var argumentos = Consultar("SELECT " + t.Substring(t.IndexOf('(') + 1, t.LastIndexOf(')') - t.IndexOf('(') - 1)).Linhas[0];
                // The message is kept without substituting RAISERROR's arguments, whereas SQL
                // Server formats %s and %d placeholders. Messages of severity 10 or less are
                // dropped, whereas SQL Server sends them as informational messages.
                if (Convert.ToInt32(argumentos[1], Inv) > 10) _erros.Add(Convert.ToString(argumentos[0], Inv) ?? "");
                _rowcount = 0;
                return;
            case "RETURN":
                _retornou = true;
                return;
            case "PRINT":
                // PRINT output is discarded here, whereas SQL Server sends it to the client as an
                // informational message.
                return;
        }
        if (Regex.IsMatch(t, @"^SELECT\s+@\w+\s*=(?!=)", I))
        {
            AtribuirSelect(t);
            return;
        }
        var dml = palavra is "INSERT" or "UPDATE" or "DELETE";
        var resultado = Consultar(t, true);
        if (resultado.Colunas > 0) _resultado ??= resultado;
        if (dml)
        {
            _rowcount = SQLitePCL.raw.sqlite3_changes(_conexao.Interna.Handle);
            _afetadas = Math.Max(_afetadas, 0) + (int)_rowcount;
        }
        else _rowcount = resultado.Linhas.Count;
    }

    /// <summary>SELECT @a = x, @b = y FROM ...: each row assigns in turn, so the last row wins; no row assigns nothing.</summary>
    void AtribuirSelect(string t)
    {
        var fim = Varrer(t, 6, p => p.ToUpperInvariant() is "FROM" or "WHERE" or "GROUP" or "HAVING" or "ORDER" or "UNION");
        var itens = Dividir(t.Substring(6, fim - 6)).Select(x => Regex.Match(x, @"^\s*(@\w+)\s*=([\s\S]+)$")).ToList();
        if (itens.Any(x => !x.Success))
            throw new SqlException("A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.");
        var resultado = Consultar("SELECT " + string.Join(", ", itens.Select(x => x.Groups[2].Value)) + " " + t.Substring(fim));
        if (resultado.Linhas.Count > 0)
            for (var i = 0; i < itens.Count; i++) Atribuir(itens[i].Groups[1].Value, resultado.Linhas[resultado.Linhas.Count - 1][i]);
        _rowcount = resultado.Linhas.Count;
    }

    void Atribuir(string nome, object valor)
    {
        if (!_variaveis.ContainsKey(nome)) throw new SqlException($"Must declare the scalar variable \"{nome}\".");
        _variaveis[nome] = _tipos.TryGetValue(nome, out var tipo) ? Tipar(valor, tipo) : valor;
    }

    object Valor(string expressao)
    {
        var resultado = Consultar("SELECT " + expressao);
        return resultado.Linhas.Count > 0 ? resultado.Linhas[0][0] : DBNull.Value;
    }

    /// <summary>A value as the declared variable type holds it.</summary>
    static object Tipar(object valor, string tipo)
    {
        if (valor is DBNull) return valor;
        var m = Regex.Match(tipo, @"^(\w+)\s*(?:\(\s*(\d+))?");
        switch (m.Groups[1].Value.ToLowerInvariant())
        {
            case "int" or "bigint" or "smallint" or "tinyint" or "bit":
                // Integer types are held as a 64-bit value with no range check, so a value that
                // overflows int or tinyint in SQL Server is kept as it is.
                return Convert.ToInt64(valor is string s ? decimal.Parse(s, Inv) : valor, Inv);
            case "decimal" or "numeric" or "money" or "float" or "real":
                // These types become double here, so they lose the exact decimal value that SQL
                // Server keeps.
                return Convert.ToDouble(valor, Inv);
            case "date" or "datetime" or "datetime2" or "smalldatetime":
                return Data(valor, m.Groups[1].Value.Equals("date", StringComparison.OrdinalIgnoreCase));
            case "char" or "varchar" or "nchar" or "nvarchar":
                var texto = Convert.ToString(valor, Inv) ?? "";
                // char or varchar declared without a length is not truncated here, whereas SQL
                // Server gives it length 1.
                return m.Groups[2].Success && texto.Length > int.Parse(m.Groups[2].Value) ? texto.Substring(0, int.Parse(m.Groups[2].Value)) : texto;
            default:
                return valor;
        }
    }

    /// <summary>
    /// Runs one statement (masked text) on SQLite, binding the variables and parameters it names. Values stay as
    /// SQLite holds them unless tipar (a result set for the caller).
    /// </summary>
    Resultado Consultar(string t, bool tipar = false)
    {
        var sql = Reescrever(t);
        using var comando = _conexao.Interna.CreateCommand();
        comando.Transaction = _transacao;
        comando.CommandTimeout = _timeout;
        foreach (var nome in Regex.Matches(sql, @"@\w+").Cast<Match>().Select(x => x.Value).Distinct())
        {
            var valor = nome.Equals("@__rowcount", StringComparison.OrdinalIgnoreCase) ? _rowcount
                : _variaveis.TryGetValue(nome, out var v) ? v ?? throw new SqlException($"The parameterized query expects the parameter '{nome}', which was not supplied.")
                : throw new SqlException($"Must declare the scalar variable \"{nome}\".");
            comando.Parameters.AddWithValue(nome, valor);
        }
        comando.CommandText = Desmascarar(sql);
        _conexao.Agora = DateTime.Now;
        _conexao.AgoraUtc = DateTime.UtcNow;
        var resultado = new Resultado();
        using var leitor = comando.ExecuteReader();
        resultado.Colunas = leitor.FieldCount;
        while (leitor.Read())
        {
            var linha = new object[leitor.FieldCount];
            for (var i = 0; i < linha.Length; i++) linha[i] = tipar ? Ler(leitor, i) : leitor.GetValue(i);
            resultado.Linhas.Add(linha);
        }
        return resultado;
    }

    /// <summary>
    /// The value as SqlClient would type it: DATE/DATETIME columns, and date text of an expression (GETDATE() and
    /// the like have no declared type), come back as DateTime; BIT as bool; DECIMAL/NUMERIC/MONEY as decimal.
    /// </summary>
    static object Ler(SqliteDataReader leitor, int i)
    {
        var valor = leitor.GetValue(i);
        if (valor is DBNull) return valor;
        var tipo = leitor.GetDataTypeName(i).Trim().ToUpperInvariant();
        if (valor is string s && (tipo.Contains("DATE") || tipo.Contains("TIME") || tipo == "TEXT" && RxData.IsMatch(s))) return LerData(s);
        if (tipo == "BIT") return Convert.ToDouble(valor, Inv) != 0;
        if (tipo is "DECIMAL" or "NUMERIC" or "MONEY") return Convert.ToDecimal(valor, Inv);
        return valor;
    }

    // ---- rewrite rules ----

    string Guardar(string literal)
    {
        _literais.Add(literal);
        return "\u0001" + (_literais.Count - 1) + "\u0002";
    }

    string Literal(string conteudo) => Guardar("'" + conteudo.Replace("'", "''") + "'");

    string ConteudoLiteral(string marca)
    {
        var literal = _literais[int.Parse(RxLiteral.Match(marca).Groups[1].Value)];
        return literal.Substring(1, literal.Length - 2).Replace("''", "'");
    }

    string Desmascarar(string s) => RxLiteral.Replace(s, m => _literais[int.Parse(m.Groups[1].Value)]);

    string Reescrever(string t)
    {
        t = Regex.Replace(t, "\\bN(?=\u0001)", "");
        t = RxDbo.Replace(t, "");
        t = RxDicas.Replace(t, "");
        t = Regex.Replace(t, "@@ROWCOUNT", "@__rowcount", I);
        t = Regex.Replace(t, @"\bISNULL\s*\(", "IFNULL(", I);
        t = Chamadas(t);
        // '+' next to a string literal joins strings.
        t = Regex.Replace(t, "(\u0001\\d+\u0002)\\s*\\+", "$1 ||");
        t = Regex.Replace(t, "\\+\\s*(\u0001\\d+\u0002)", "|| $1");
        // LIKE with a [...] class becomes GLOB, which has classes.
        t = Regex.Replace(t, "\\bLIKE\\s*(\u0001\\d+\u0002)", m => ConteudoLiteral(m.Groups[1].Value) is var p && p.Contains('[') ? "GLOB " + Literal(Glob(p)) : m.Value, I);
        for (var m = RxTop.Match(t); m.Success; m = RxTop.Match(t))
        {
            // TOP (n) becomes LIMIT n at the end of its own SELECT: the statement's end or the closing parenthesis.
            t = t.Remove(m.Index, m.Length);
            int fim = t.Length, profundidade = 0;
            for (var i = m.Index; i < t.Length; i++)
            {
                if (t[i] == '(') profundidade++;
                else if (t[i] == ')' && --profundidade < 0) { fim = i; break; }
            }
            t = t.Insert(fim, " LIMIT " + (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value) + " ");
        }
        var output = RxOutput.Match(t);
        if (output.Success)
            t = t.Remove(output.Index, output.Length) + " RETURNING " + Regex.Replace(output.Groups[1].Value, @"INSERTED\.", "", I);
        return t;
    }

    static string Glob(string padrao)
    {
        var sb = new StringBuilder();
        var classe = false;
        foreach (var c in padrao)
        {
            if (classe) classe = c != ']';
            else if (c == '[') classe = true;
            sb.Append(classe || c == ']' ? c.ToString() : c switch { '%' => "*", '_' => "?", '*' => "[*]", '?' => "[?]", _ => c.ToString() });
        }
        return sb.ToString();
    }

    /// <summary>Rewrites T-SQL function calls (arguments first, so calls nest).</summary>
    string Chamadas(string t)
    {
        var sb = new StringBuilder();
        var pos = 0;
        for (var m = RxChamada.Match(t); m.Success; m = RxChamada.Match(t, pos))
        {
            var abre = m.Index + m.Length - 1;
            var fecha = Fechar(t, abre);
            var a = Dividir(t.Substring(abre + 1, fecha - abre - 1)).Select(Chamadas).ToList();
            sb.Append(t, pos, m.Index - pos).Append(m.Groups[1].Value.ToUpperInvariant() switch
            {
                "CAST" => Cast(a[0]),
                "CONVERT" => Converter(a[1], a[0]),
                "LEFT" => $"substr({a[0]}, 1, {a[1]})",
                "RIGHT" => $"substr({a[0]}, -({a[1]}))",
                "DATEADD" => $"SQL_DATEADD({Literal(a[0].Trim())}, {a[1]}, {a[2]})",
                "DATALENGTH" => $"length(CAST({a[0]} AS BLOB))",
                "OBJECT_ID" => $"(SELECT rowid FROM sqlite_master WHERE type IN ({Literal("table")}, {Literal("view")}) AND name = SQL_OBJNAME({a[0]}) COLLATE NOCASE)",
                _ => $"(SELECT 1 FROM pragma_table_info(SQL_OBJNAME({a[0]})) WHERE name = {a[1]} COLLATE NOCASE)"
            });
            pos = fecha + 1;
        }
        return sb.Append(t, pos, t.Length - pos).ToString();
    }

    static string Cast(string argumento)
    {
        var como = Regex.Matches(argumento, @"\bAS\b", I).Cast<Match>()
            .Last(x => argumento.Take(x.Index).Count(c => c == '(') == argumento.Take(x.Index).Count(c => c == ')'));
        return Converter(argumento.Substring(0, como.Index), argumento.Substring(como.Index + 2));
    }

    /// <summary>CAST/CONVERT to a SQL Server type, as SQLite expressions (decimal(p, s) rounds to s places as decimal does).</summary>
    static string Converter(string x, string tipo)
    {
        var m = Regex.Match(tipo.Trim(), @"^(\w+)\s*(?:\(\s*(\w+)\s*(?:,\s*(\d+)\s*)?\))?$");
        var nome = m.Groups[1].Value.ToLowerInvariant();
        // The decimal precision is ignored and SQL_DECIMAL returns a double. No overflow error is
        // raised, and an expression's result comes back as double where SqlClient gives decimal.
        return nome switch
        {
            "int" or "bigint" or "smallint" or "tinyint" => $"CAST({x} AS INTEGER)",
            "bit" => $"(CAST({x} AS INTEGER) <> 0)",
            "decimal" or "numeric" => $"SQL_DECIMAL({x}, {(m.Groups[3].Success ? m.Groups[3].Value : "0")})",
            "money" or "smallmoney" => $"SQL_DECIMAL({x}, 4)",
            "float" or "real" => $"CAST({x} AS REAL)",
            "char" or "varchar" or "nchar" or "nvarchar" or "text" or "ntext" =>
                int.TryParse(m.Groups[2].Value, out var n) ? $"substr(CAST({x} AS TEXT), 1, {n})" : $"CAST({x} AS TEXT)",
            "date" => $"SQL_DATETIME({x}, 1)",
            "datetime" or "datetime2" or "smalldatetime" => $"SQL_DATETIME({x}, 0)",
            "uniqueidentifier" => $"upper(CAST({x} AS TEXT))",
            "varbinary" or "binary" => $"CAST({x} AS BLOB)",
            _ => throw new SqlException($"Type {tipo.Trim()} is not a defined system type.")
        };
    }

    // ---- dates and the T-SQL functions SQLite lacks ----

    internal static string Texto(DateTime data) => data.ToString(FormatoData, Inv);

    /// <summary>
    /// The FormatException is not caught by Executar when it comes from DECLARE or SET, so it
    /// escapes as it is, whereas SqlClient throws SqlException.
    /// </summary>
    internal static DateTime LerData(string texto) =>
        DateTime.TryParseExact(texto.Trim(), FormatosData, Inv, DateTimeStyles.None, out var data) ? data
            : throw new FormatException("Conversion failed when converting date and/or time from character string.");

    static object Data(object? valor, bool soData)
    {
        if (valor is null or DBNull) return DBNull.Value;
        // A number converts to datetime as days since 1900-01-01.
        var data = valor switch { string s => LerData(s), DateTime d => d, _ => new DateTime(1900, 1, 1).AddDays(Convert.ToDouble(valor, Inv)) };
        // Milliseconds are kept as given, whereas SQL Server's datetime rounds them to .000, .003
        // or .007.
        return Texto(soData ? data.Date : data);
    }

    internal static void RegistrarFuncoes(SqliteConnection conexao, SqlConnection dono)
    {
        // One instant per statement, as SQL Server evaluates GETDATE() once per query.
        conexao.CreateFunction("GETDATE", () => Texto(dono.Agora));
        conexao.CreateFunction("SYSUTCDATETIME", () => Texto(dono.AgoraUtc));
        conexao.CreateFunction<object, long, object>("SQL_DATETIME", (valor, soData) => Data(valor, soData != 0));
        conexao.CreateFunction<string, object, object, object>("SQL_DATEADD", (parte, n, valor) =>
        {
            if (n is null or DBNull || valor is null or DBNull) return DBNull.Value;
            var data = LerData((string)Data(valor, false));
            // Convert.ToInt32 rounds a fractional count, whereas SQL Server's DATEADD truncates
            // it. quarter, microsecond and nanosecond are rejected below, although SQL Server
            // accepts them.
            var k = Convert.ToInt32(n, Inv);
            return Texto(parte.ToLowerInvariant() switch
            {
                "year" or "yy" or "yyyy" => data.AddYears(k),
                "month" or "mm" or "m" => data.AddMonths(k),
                "week" or "wk" or "ww" => data.AddDays(7 * k),
                "day" or "dd" or "d" or "dayofyear" or "dy" or "y" or "weekday" or "dw" => data.AddDays(k),
                "hour" or "hh" => data.AddHours(k),
                "minute" or "mi" or "n" => data.AddMinutes(k),
                "second" or "ss" or "s" => data.AddSeconds(k),
                "millisecond" or "ms" => data.AddMilliseconds(k),
                _ => throw new ArgumentException($"'{parte}' is not a recognized datepart option.")
            });
        });
        conexao.CreateFunction<object, long, object>("SQL_DECIMAL", (valor, casas) => valor is null or DBNull ? DBNull.Value
            : (double)Math.Round(valor is string s ? decimal.Parse(s, NumberStyles.Float, Inv) : Convert.ToDecimal(valor, Inv), (int)casas, MidpointRounding.AwayFromZero));
        // 'dbo.Tabela' or '[dbo].[Tabela]' names the SQLite table Tabela.
        conexao.CreateFunction<string, string>("SQL_OBJNAME", nome => nome.Split('.').Last().Trim('[', ']', ' '));
    }
}
