/*
 * Sends auxiliary orders to the central SQL Server database and serves them to the receiving side.
 * TransmitirAsync works inside one serializable transaction. It locks the order's Id, returns the
 * stored result for an identical retry and checks the client record. It then inserts the order to
 * get its server-assigned number, generates and stores the PDF, and writes the items.
 * RecebidosAsync, BaixarAsync and ConcluirAsync let sessions that pass ExigirConsulta list
 * received orders, download their PDFs and mark them done.
 */
using System.Security.Cryptography; using System.Text; using System.Text.Json; using Microsoft.Data.SqlClient; using OFF.Data; using OFF.Models;

namespace OFF.Repositories;
public sealed class PedidoPaWebRepository(SqlConnectionFactory factory){
 public async Task<(long Numero,byte[] Pdf)> TransmitirAsync(PedidoPa p,SessaoUsuario sessao){
  p.Validar(); if(!sessao.PodeGerenciarPedidos || (!sessao.PerfilAdministrador && sessao.CodRepr!=p.Representante)) throw new UnauthorizedAccessException();
  // The hashed content covers the order data but not status, revision or web number, so a retry
  // after a lost response hashes the same. Orders with a local number or a linked normal order use
  // a larger field set that also includes those links and the buyer. The SHA-256 of its UTF-8
  // bytes is stored as hex and compared on later attempts.
  var conteudo=JsonSerializer.Serialize(new{p.ClienteId,p.Cliente,p.Cidade,p.Representante,p.Usuario,p.CriadoEm,p.Observacao,p.TipoVendaCodigo,p.TipoVendaDescricao,p.FormaPagamentoCodigo,p.FormaPagamentoDescricao,p.CondPagCodigo,p.CondPagDescricao,p.PedidoEspecial,p.Brinde,p.Inclusao,p.Itens}); if(p.NumeroLocal is not null || p.PedidoNormalUid is not null) conteudo=JsonSerializer.Serialize(new{p.ClienteId,p.Cliente,p.Cidade,p.Representante,p.Usuario,p.CriadoEm,p.Observacao,p.TipoVendaCodigo,p.TipoVendaDescricao,p.FormaPagamentoCodigo,p.FormaPagamentoDescricao,p.CondPagCodigo,p.CondPagDescricao,p.PedidoEspecial,p.Brinde,p.Inclusao,p.Itens,p.NumeroLocal,p.PedidoNormalUid,p.PedidoNormalNumeroLocal,p.PedidoNormalNumeroWeb,p.Comprador}); var hash=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(conteudo)));
  await using var c=factory.CriarConexao(); await c.OpenAsync(); await using var tx=c.BeginTransaction(System.Data.IsolationLevel.Serializable); await using var q=c.CreateCommand(); q.Transaction=tx; q.CommandTimeout=45;
  // UPDLOCK with HOLDLOCK under Serializable holds the Id range, so two concurrent transmissions
  // of the same order queue instead of inserting twice. An existing row with the same hash returns
  // its stored number and PDF, which makes retries idempotent; a different hash throws. The reader
  // is disposed before Commit because the connection cannot commit while a reader is open.
  q.CommandText="SELECT Numero,HashConteudo,Pdf FROM dbo.OFF_Pedido_PA WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id"; q.Parameters.AddWithValue("@id",Guid.Parse(p.Id)); await using(var r=await q.ExecuteReaderAsync()){ if(await r.ReadAsync()){if(r.GetString(1)!=hash)throw new InvalidOperationException("O pedido já existe na web com conteúdo diferente. Não foi sobrescrito.");var retorno=(r.GetInt64(0),(byte[])r[2]);await r.DisposeAsync();tx.Commit();return retorno;}}
  // The client must already exist on the web. Its CNPJ (type J) or CPF, reduced to digits on both
  // sides, must be non-empty and equal. Non-administrators also need the web client's Repres,
  // trimmed, to equal the order's representative.
  q.CommandText="SELECT CNPJ,CPF,Repres FROM dbo.Web_Cliente WHERE CodCli_Web=@cliente"; q.Parameters.AddWithValue("@cliente",p.Cliente.CodCliWeb); await using(var r=await q.ExecuteReaderAsync()){ if(!await r.ReadAsync())throw new InvalidOperationException("Transmita o cadastro do cliente antes do pedido de auxiliares.");var doc=Normalizar(p.Cliente.TipoPessoa=="J"?p.Cliente.CNPJ:p.Cliente.CPF);var web=Normalizar(Convert.ToString(r[p.Cliente.TipoPessoa=="J"?0:1]));if(doc.Length==0||doc!=web||!sessao.PerfilAdministrador&&Convert.ToString(r[2])?.Trim()!=p.Representante)throw new InvalidOperationException("O cadastro web não corresponde ao cliente/representante deste pedido. Atualize os clientes antes de transmitir.");}
  // @id and @cliente from the earlier queries are still on the command and are reused here. Numero
  // comes back from the server through OUTPUT.
  q.CommandText=@"INSERT INTO dbo.OFF_Pedido_PA(Id,CodigoCliente,Cliente,Representante,Usuario,CriadoEm,Total,Dados,HashConteudo)
OUTPUT INSERTED.Numero VALUES(@id,@cliente,@nome,@rep,@usuario,@data,@total,@dados,@hash);";
  q.Parameters.AddWithValue("@nome",p.ClienteNome);q.Parameters.AddWithValue("@rep",p.Representante);q.Parameters.AddWithValue("@usuario",p.Usuario);q.Parameters.AddWithValue("@data",p.CriadoEm);q.Parameters.AddWithValue("@total",p.Total);q.Parameters.AddWithValue("@dados",conteudo);q.Parameters.AddWithValue("@hash",hash);
  // The PDF is built from a JSON deep copy stamped with the new number and status T, so p itself
  // is not changed here.
  var numero=Convert.ToInt64(await q.ExecuteScalarAsync()); var copia=JsonSerializer.Deserialize<PedidoPa>(JsonSerializer.Serialize(p))!; copia.NumeroWeb=numero;copia.Status="T";var pdf=OFF.Services.PedidoPaPdfService.Gerar(copia);
  q.CommandText="UPDATE dbo.OFF_Pedido_PA SET Pdf=@pdf WHERE Numero=@numero";q.Parameters.AddWithValue("@pdf",pdf);q.Parameters.AddWithValue("@numero",numero);await q.ExecuteNonQueryAsync();
  // Items reference the web Numero rather than the Id, are numbered from 1, and carry their own
  // total.
  int linha=0; foreach(var i in p.Itens){q.Parameters.Clear();q.CommandText="INSERT INTO dbo.OFF_ItemPed_PA VALUES(@numero,@linha,@codigo,@descricao,@unidade,@qt,@preco,@total)";q.Parameters.AddWithValue("@numero",numero);q.Parameters.AddWithValue("@linha",++linha);q.Parameters.AddWithValue("@codigo",i.Codigo);q.Parameters.AddWithValue("@descricao",i.Descricao);q.Parameters.AddWithValue("@unidade",i.Unidade);q.Parameters.AddWithValue("@qt",i.Quantidade);q.Parameters.AddWithValue("@preco",i.Preco);q.Parameters.AddWithValue("@total",i.Total);await q.ExecuteNonQueryAsync();}
  // Nothing becomes visible to other sessions until this commit; an earlier exception leaves the
  // transaction uncommitted, and it rolls back on disposal. The returned number and PDF are what a
  // transmission save through PedidoPaLocalRepository.SalvarAsync needs.
  tx.Commit(); return(numero,pdf);
 }
 /// <summary>
 /// Returns at most 1000 orders, highest number first. Without incluirConcluidos, only orders with
 /// no ConcluidoEm are returned. Concluido is derived from ConcluidoEm being set.
 /// </summary>
 public async Task<IReadOnlyList<RecebidoPa>> RecebidosAsync(SessaoUsuario sessao,bool incluirConcluidos){ExigirConsulta(sessao);await using var c=factory.CriarConexao();await c.OpenAsync();await using var q=c.CreateCommand();q.CommandText="SELECT TOP(1000) Numero,Cliente,Representante,CriadoEm,ConcluidoEm FROM dbo.OFF_Pedido_PA WHERE (@todos=1 OR ConcluidoEm IS NULL) ORDER BY Numero DESC";q.Parameters.AddWithValue("@todos",incluirConcluidos);await using var r=await q.ExecuteReaderAsync();var lista=new List<RecebidoPa>();while(await r.ReadAsync())lista.Add(new(r.GetInt64(0),r.GetString(1),r.GetString(2),r.GetDateTime(3),!r.IsDBNull(4)));return lista;}
 /// <summary>
 /// Throws both when the number is unknown and when its PDF is null.
 /// </summary>
 public async Task<byte[]> BaixarAsync(SessaoUsuario sessao,long numero){ExigirConsulta(sessao);await using var c=factory.CriarConexao();await c.OpenAsync();await using var q=c.CreateCommand();q.CommandText="SELECT Pdf FROM dbo.OFF_Pedido_PA WHERE Numero=@n";q.Parameters.AddWithValue("@n",numero);return await q.ExecuteScalarAsync() as byte[] ?? throw new InvalidDataException("PDF não encontrado.");}
 /// <summary>
 /// Only the first call marks an order: the ConcluidoEm IS NULL filter keeps the original time and
 /// user. An unknown or already concluded number changes nothing and raises no error.
 /// </summary>
 public async Task ConcluirAsync(SessaoUsuario sessao,long numero){ExigirConsulta(sessao);await using var c=factory.CriarConexao();await c.OpenAsync();await using var q=c.CreateCommand();q.CommandText="UPDATE dbo.OFF_Pedido_PA SET ConcluidoEm=SYSUTCDATETIME(),ConcluidoPor=@u WHERE Numero=@n AND ConcluidoEm IS NULL";q.Parameters.AddWithValue("@n",numero);q.Parameters.AddWithValue("@u",sessao.Usuario);await q.ExecuteNonQueryAsync();}
 /// <summary>
 /// Gate for the three receiving methods; throws unless AvisosPedidosService.Habilitado accepts the
 /// session.
 /// </summary>
 private static void ExigirConsulta(SessaoUsuario s){if(!Services.AvisosPedidosService.Habilitado(s))throw new UnauthorizedAccessException("Recebimentos de auxiliares disponíveis somente para EVNOTOR.");}

 /// <summary>
 /// Keeps only ASCII digits, so punctuation and spaces are dropped and null becomes empty; for
 /// example, "12.345-6" gives "123456".
 /// </summary>
 internal static string Normalizar(string? v)=>new((v??string.Empty).Where(char.IsAsciiDigit).ToArray());
}
/// <summary>
/// Concluido is true when the web row has a ConcluidoEm.
/// </summary>
public sealed record RecebidoPa(long Numero,string Cliente,string Representante,DateTime DataPedido,bool Concluido);
