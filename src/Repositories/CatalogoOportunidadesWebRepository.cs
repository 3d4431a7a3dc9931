/*
 * Publishes opportunity catalog packages per category to a SQL table and syncs them into a local
 * store. Publishing needs an administrator session and validates the package. It then checks,
 * inside a serializable transaction, that the user has an active profile-5 row before updating or
 * inserting the category row with the package and its SHA-256 hex. A null package stores the row
 * as inactive with no content. Updating walks every category, retires inactive ones and downloads
 * a package only when the local copy is missing or its hash differs.
 */
using System.Data;
using System.Security.Cryptography;
using Microsoft.Data.SqlClient;
using OFF.Data;
using OFF.Models;
using OFF.Services;
namespace OFF.Repositories;public sealed class CatalogoOportunidadesWebRepository{SqlConnectionFactory _factory;public CatalogoOportunidadesWebRepository(SqlConnectionFactory factory)=>_factory=factory;public async Task PublicarAsync(CategoriaOportunidade categoria,byte[]? pacote,SessaoUsuario sessao){if(!sessao.PerfilAdministrador)throw new UnauthorizedAccessException("Somente o administrador pode publicar catálogos.");if(pacote!=null)CatalogoOportunidadesService.ValidarPacote(pacote);await using var c=_factory.CriarConexao();await c.OpenAsync();using var tx=c.BeginTransaction(IsolationLevel.Serializable);using var q=c.CreateCommand();q.Transaction=tx;q.CommandTimeout=120;q.CommandText="SELECT COUNT(*) FROM dbo.Usuarios WHERE Usuario=@usuario AND Perfil=5 AND Ativo=1;";q.Parameters.AddWithValue("@usuario",sessao.Usuario);if(Convert.ToInt32(await q.ExecuteScalarAsync())!=1)throw new UnauthorizedAccessException("Administrador não autorizado na base web.");q.CommandText="""
UPDATE dbo.OFF_CatalogoOportunidade WITH(UPDLOCK,HOLDLOCK)
SET Ativo=@ativo,Pacote=@pacote,HashConteudo=@hash,AlteradoEm=SYSUTCDATETIME(),AlteradoPor=@usuario
WHERE Categoria=@categoria;
IF @@ROWCOUNT=0 INSERT INTO dbo.OFF_CatalogoOportunidade
    (Categoria,Ativo,Pacote,HashConteudo,AlteradoEm,AlteradoPor)
    VALUES(@categoria,@ativo,@pacote,@hash,SYSUTCDATETIME(),@usuario);
""";q.Parameters.AddWithValue("@categoria",categoria.ToString());q.Parameters.AddWithValue("@ativo",pacote!=null);var p=q.Parameters.Add("@pacote",SqlDbType.VarBinary,-1);p.Value=(object?)pacote?? DBNull.Value;var h=q.Parameters.Add("@hash",SqlDbType.Char,64);h.Value=pacote==null?DBNull.Value:Convert.ToHexString(SHA256.HashData(pacote));await q.ExecuteNonQueryAsync();tx.Commit();}

public async Task AtualizarAsync(CatalogoOportunidadesService local)
{
    await using var c=_factory.CriarConexao();await c.OpenAsync();
    using var q=c.CreateCommand();q.CommandTimeout=120;q.CommandText="SELECT OBJECT_ID('dbo.OFF_CatalogoOportunidade','U');";
    // OBJECT_ID yields NULL when the table does not exist, so updating then does nothing.
    if(await q.ExecuteScalarAsync() is DBNull)return;
    foreach(var cat in Enum.GetValues<CategoriaOportunidade>())
    {
        q.Parameters.Clear();q.Parameters.AddWithValue("@categoria",cat.ToString());
        q.CommandText="SELECT Ativo,HashConteudo FROM dbo.OFF_CatalogoOportunidade WHERE Categoria=@categoria;";
        string? hash=null;bool ativo;
        using(var r=await q.ExecuteReaderAsync())
        {
            // A category with no row is left as it is locally.
            if(!await r.ReadAsync())continue;
            ativo=r.GetBoolean(0);
            // The hash is trimmed before it is compared with the 64-character uppercase text from
            // Convert.ToHexString.
            if(ativo) hash=r.GetString(1).Trim();
        }
        if(!ativo){local.Retirar(cat);continue;}
        // Because of short-circuiting, the local file is read and hashed only when the category is
        // available.
        if(!local.Disponivel(cat)||Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(local.Caminho(cat))))!=hash)
        {
            // The query checks Ativo and the hash again, so a row republished since the first read
            // returns no bytes and the next line throws. Packages over 120,000,000 bytes also
            // return nothing.
            q.CommandText="SELECT Pacote FROM dbo.OFF_CatalogoOportunidade WHERE Categoria=@categoria AND Ativo=1 AND HashConteudo=@hash AND DATALENGTH(Pacote)<=120000000;";
            q.Parameters.AddWithValue("@hash",hash!);
            var d=await q.ExecuteScalarAsync() as byte[] ?? throw new IOException("Catálogo alterado durante a atualização. Tente novamente.");
            // The downloaded bytes are checked against the hash before anything is installed, so a
            // mismatch leaves the current local package in place.
            if(Convert.ToHexString(SHA256.HashData(d))!=hash)throw new InvalidDataException("Catálogo incompleto. O anterior foi preservado.");
            await local.InstalarPacoteAsync(cat,d);
        }
    }
}
}
