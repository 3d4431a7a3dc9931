/*
 * Keeps auxiliary (PA) orders in a local SQLite database as one JSON copy per order row, plus a
 * flattened item table, and limits each user to their own representative's orders unless they are
 * an administrator. ListarAsync and SalvarAsync run Schema before anything else, so the tables
 * exist on first use; LerPdfAsync does not. SalvarAsync is the only writer. Inside one transaction
 * it checks the stored revision and status, assigns a local number on first save, upserts the
 * order and rewrites its items. A transmission save also stores the web number and the PDF.
 */
using System.IO; using System.Text.Json; using Microsoft.Data.Sqlite; using OFF.Data; using OFF.Models;

namespace OFF.Repositories;
public sealed class PedidoPaLocalRepository(SqliteConnectionFactory factory) {
 /// <summary>
 /// Every statement is IF NOT EXISTS or INSERT OR IGNORE, so the batch can run again before each
 /// operation. The partial unique index allows at most one auxiliary order per non-null
 /// Dados.PedidoNormalUid and leaves orders without one unconstrained. OFF_PA_Sequencia holds a
 /// single counter row, with Id forced to 1, that starts at 0.
 /// </summary>
 public const string Schema=@"CREATE TABLE IF NOT EXISTS OFF_Pedido_PA (
    Id TEXT PRIMARY KEY, Representante TEXT NOT NULL, Status TEXT NOT NULL CHECK(Status IN ('N','D','T')),
    NumeroWeb INTEGER UNIQUE, Revisao INTEGER NOT NULL, Dados TEXT NOT NULL, Pdf BLOB);
CREATE TABLE IF NOT EXISTS OFF_ItemPed_PA (
    PedidoId TEXT NOT NULL REFERENCES OFF_Pedido_PA(Id) ON DELETE CASCADE,
    Linha INTEGER NOT NULL, Codigo TEXT NOT NULL, Descricao TEXT NOT NULL, Unidade TEXT NOT NULL,
    Quantidade TEXT NOT NULL, Preco TEXT NOT NULL, PRIMARY KEY(PedidoId,Linha));
CREATE UNIQUE INDEX IF NOT EXISTS UX_OFF_PA_Normal ON OFF_Pedido_PA(json_extract(Dados,'$.PedidoNormalUid'))
    WHERE json_extract(Dados,'$.PedidoNormalUid') IS NOT NULL;
CREATE TABLE IF NOT EXISTS OFF_PA_Sequencia (Id INTEGER PRIMARY KEY CHECK(Id=1), Valor INTEGER NOT NULL);
INSERT OR IGNORE INTO OFF_PA_Sequencia VALUES(1,0);";
 /// <summary>
 /// Administrators get every order; others get only rows whose Representante equals their CodRepr.
 /// The newest rows come first by rowid. Orders are rebuilt from the Dados JSON alone, so the item
 /// table and the Pdf column are not read here.
 /// </summary>
 public async Task<IReadOnlyList<PedidoPa>> ListarAsync(SessaoUsuario sessao){ if(!sessao.PodeGerenciarPedidos) throw new UnauthorizedAccessException(); using var c=factory.CriarConexao(); await c.OpenAsync(); using var q=c.CreateCommand(); q.CommandText=Schema; await q.ExecuteNonQueryAsync();
 q.CommandText="SELECT Dados FROM OFF_Pedido_PA WHERE ($admin=1 OR Representante=$rep) ORDER BY rowid DESC"; q.Parameters.AddWithValue("$admin",sessao.PerfilAdministrador?1:0); q.Parameters.AddWithValue("$rep",sessao.CodRepr); using var r=await q.ExecuteReaderAsync(); var lista=new List<PedidoPa>(); while(await r.ReadAsync())lista.Add(JsonSerializer.Deserialize<PedidoPa>(r.GetString(0))!); return lista;}
 /// <summary>
 /// The Schema batch runs before the transaction starts. All later statements share command q and
 /// its growing parameter list, so the $id added for the lookup is reused by the upsert.
 /// </summary>
 public async Task SalvarAsync(PedidoPa p, SessaoUsuario sessao, byte[]? pdf=null, bool transmissao=false){ p.Validar(); if(!sessao.PodeGerenciarPedidos || (!sessao.PerfilAdministrador && p.Representante!=sessao.CodRepr)) throw new UnauthorizedAccessException("Pedido de outro representante."); using var c=factory.CriarConexao(); await c.OpenAsync(); using var q=c.CreateCommand(); q.CommandText=Schema; await q.ExecuteNonQueryAsync(); using var tx=c.BeginTransaction(); q.Transaction=tx;
 // A missing row leaves anterior null and revisao 0, which is the value a new order's Revisao must
 // match.
 q.CommandText="SELECT Status,Revisao,Representante FROM OFF_Pedido_PA WHERE Id=$id"; q.Parameters.AddWithValue("$id",p.Id); string? anterior=null; int revisao=0; using(var r=await q.ExecuteReaderAsync()){ if(await r.ReadAsync()){anterior=r.GetString(0);revisao=r.GetInt32(1); if(r.GetString(2)!=p.Representante) throw new InvalidOperationException("Representante não pode ser alterado.");}}
 // Optimistic concurrency plus a status gate. The caller's Revisao must equal the stored one.
 // Ordinary saves accept only N or D and never touch an order already stored as D or T.
 // Transmission saves need a stored D or T (T allows a repeat), status T, a web number and a PDF.
 // Example: stored revision 3 with the caller holding 2 is rejected.
 if(revisao!=p.Revisao || (!transmissao && anterior is "D" or "T") || (transmissao && anterior is not ("D" or "T")) || (!transmissao && p.Status is not ("N" or "D")) || (transmissao && (p.Status!="T" || p.NumeroWeb is null || pdf is null))) throw new InvalidOperationException("Pedido alterado ou já finalizado. Feche e abra novamente.");
 // The new revision, and any new local number, go into p before serialization so that Dados
 // carries them. The old values are kept so they can be restored on failure.
 int proxima=revisao+1; p.Revisao=proxima; var numeroAnterior=p.NumeroLocal; try{
 // Only a first save without a number draws from the counter, and it does so inside the
 // transaction. Example: representative 7 with counter value 42 gives the creation yyMM followed
 // by 007PA000042. Values above 999999 are refused, so the six-digit part never widens.
 if(anterior is null && string.IsNullOrWhiteSpace(p.NumeroLocal)){ q.CommandText="UPDATE OFF_PA_Sequencia SET Valor=Valor+1 WHERE Id=1 RETURNING Valor;"; var seq=Convert.ToInt64(await q.ExecuteScalarAsync()); if(seq>999999) throw new InvalidOperationException("Sequência de auxiliares esgotada."); if(!int.TryParse(p.Representante,out var rep)) throw new InvalidDataException("Representante inválido."); p.NumeroLocal=$"{p.CriadoEm:yyMM}{rep:D3}PA{seq:D6}";}
 // The upsert never changes Id or Representante. COALESCE keeps the stored PDF when none is
 // passed, so ordinary saves after a transmission do not erase it. Items are deleted here and
 // reinserted below.
 q.CommandText=@"INSERT INTO OFF_Pedido_PA(Id,Representante,Status,NumeroWeb,Revisao,Dados,Pdf)
VALUES($id,$rep,$status,$numero,$rev,$dados,$pdf)
ON CONFLICT(Id) DO UPDATE SET Status=$status,NumeroWeb=$numero,Revisao=$rev,Dados=$dados,Pdf=COALESCE($pdf,Pdf);
DELETE FROM OFF_ItemPed_PA WHERE PedidoId=$id;"; q.Parameters.AddWithValue("$rep",p.Representante);q.Parameters.AddWithValue("$status",p.Status);q.Parameters.AddWithValue("$numero",(object?)p.NumeroWeb??DBNull.Value);q.Parameters.AddWithValue("$rev",proxima);q.Parameters.AddWithValue("$dados",JsonSerializer.Serialize(p)); q.Parameters.AddWithValue("$pdf",(object?)pdf??DBNull.Value); await q.ExecuteNonQueryAsync();
 // Lines are renumbered from 1 in list order. Quantity and price are stored as invariant-culture
 // text, so the decimal separator does not depend on the machine's locale.
 int linha=0; foreach(var i in p.Itens){q.Parameters.Clear();q.CommandText="INSERT INTO OFF_ItemPed_PA VALUES($id,$linha,$codigo,$descricao,$unidade,$qt,$preco)";q.Parameters.AddWithValue("$id",p.Id);q.Parameters.AddWithValue("$linha",++linha);q.Parameters.AddWithValue("$codigo",i.Codigo);q.Parameters.AddWithValue("$descricao",i.Descricao);q.Parameters.AddWithValue("$unidade",i.Unidade);q.Parameters.AddWithValue("$qt",i.Quantidade.ToString(System.Globalization.CultureInfo.InvariantCulture));q.Parameters.AddWithValue("$preco",i.Preco.ToString(System.Globalization.CultureInfo.InvariantCulture));await q.ExecuteNonQueryAsync();}
 // On any failure the transaction is disposed without a commit. p gets its previous Revisao and
 // NumeroLocal back, so it again matches the database and can be saved again.
 tx.Commit(); } catch { p.Revisao=revisao; p.NumeroLocal=numeroAnterior; throw; } }
 /// <summary>
 /// Applies the same access rule as SalvarAsync, and the query also filters on the order's
 /// Representante. Returns null when the row is missing or holds no PDF.
 /// </summary>
 public async Task<byte[]?> LerPdfAsync(PedidoPa p, SessaoUsuario sessao){ if(!sessao.PodeGerenciarPedidos || (!sessao.PerfilAdministrador && p.Representante!=sessao.CodRepr)) throw new UnauthorizedAccessException(); using var c=factory.CriarConexao(); await c.OpenAsync(); using var q=c.CreateCommand(); q.CommandText="SELECT Pdf FROM OFF_Pedido_PA WHERE Id=$id AND Representante=$rep"; q.Parameters.AddWithValue("$id",p.Id);q.Parameters.AddWithValue("$rep",p.Representante); return await q.ExecuteScalarAsync() as byte[]; }
 /// <summary>
 /// One main-grid row for an auxiliary order: its displayed number, the client and city, the creation
 /// date and the total, which carries no discount and no IPI. N, D and T show as Rascunho, Digitado
 /// and Transferido, like the normal orders' codes.
 /// </summary>
 public static PedidoResumo MontarResumo(PedidoPa pedido)=>new(){ Auxiliar=pedido, NumeroLocalArmazenado=pedido.Numero, NumeroWeb=pedido.NumeroWeb?.ToString()??"", CodigoCliente=pedido.Cliente.CodCliWeb, RazaoSocial=pedido.ClienteNome, CodigoRepresentante=pedido.Representante, Cidade=pedido.Cidade, Estado=pedido.Cliente.Estado, DataPedido=pedido.CriadoEm, TotalSemIpi=pedido.Total, TotalComIpi=pedido.Total, Status=pedido.Status switch{"D"=>StatusPedido.Digitado,"T"=>StatusPedido.Transferido,_=>StatusPedido.Rascunho} };
}
