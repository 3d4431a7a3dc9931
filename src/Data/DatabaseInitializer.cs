/*
 * Brings the local SQLite database up to schema version 30 when the program starts. Inicializar
 * opens one connection, switches it to WAL journaling, makes sure the single-row Schema_Versao
 * table exists and reads the stored version. It then runs, in ascending order and on that same
 * connection, every upgrade step whose number is above the stored version. Each step creates or
 * alters tables and writes its own number into Schema_Versao inside the same transaction, so an
 * interrupted run resumes from the last committed step on the next start. Steps 20 and 29 rebuild
 * a table with foreign key enforcement switched off, and step 18 backfills per-order identities
 * through the installation configuration service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using OFF.Configuration;

namespace OFF.Data
{
    /// <summary>
    /// Holds no state beyond the two injected services; all schema knowledge lives in the SQL text
    /// of Inicializar and the migration methods.
    /// </summary>
    public sealed class DatabaseInitializer
    {
        /// <summary>
        /// Supplies the connection that Inicializar opens; every migration step runs on that one
        /// connection.
        /// </summary>
        private readonly SqliteConnectionFactory _connectionFactory;
        /// <summary>
        /// Used only by MigrarParaVersao18, which is why that step is an instance method while the
        /// other migration methods are static.
        /// </summary>
        private readonly InstalacaoConfigService _instalacaoConfigService;
        /// <summary>
        /// Highest schema version this code knows. A database stored above it is refused in
        /// Inicializar. Adding a step means raising this constant and adding a guarded call whose
        /// SQL ends by writing the new number into Schema_Versao.
        /// </summary>
        public const int VersaoAtual = 30;
        public DatabaseInitializer(SqliteConnectionFactory connectionFactory, InstalacaoConfigService instalacaoConfigService) { _connectionFactory = connectionFactory; _instalacaoConfigService = instalacaoConfigService; }
        public void Inicializar()
        {
            CaminhosApp.CriarPastas();
            // The connection is disposed when the method ends, after every step has committed its
            // own transaction.
            using var conexao = _connectionFactory.CriarConexao();
            conexao.Open();
            using var comando = conexao.CreateCommand();
            // WAL mode is recorded in the database file, while the synchronous setting applies to
            // this connection only. The CHECK (Id = 1) allows exactly one row. INSERT OR IGNORE
            // seeds that row with version 1 only on a brand-new file and leaves an existing
            // version untouched.
            comando.CommandText = """
PRAGMA journal_mode = WAL;
PRAGMA synchronous = NORMAL;

CREATE TABLE IF NOT EXISTS Schema_Versao (
    Id INTEGER NOT NULL PRIMARY KEY CHECK (Id = 1),
    Versao INTEGER NOT NULL
);

INSERT OR IGNORE INTO Schema_Versao (Id, Versao)
VALUES (1, 1);
""";
            // Microsoft.Data.Sqlite runs every statement of the multi-statement text in this one
            // call.
            comando.ExecuteNonQuery();
            comando.CommandText = "SELECT Versao FROM Schema_Versao WHERE Id = 1;";
            // The row seeded above always exists, so the scalar read here is never missing.
            var versao = Convert.ToInt32(comando.ExecuteScalar());
            // A file written by a newer program is rejected before any step runs, so nothing is
            // altered. Example: a stored 31 against VersaoAtual 30 throws.
            if(versao>VersaoAtual)throw new InvalidDataException($"O banco local está na versão {versao}, mas o programa suporta até a versão {VersaoAtual}.");
            // Each guard compares against the version read once above, not a refreshed value.
            // Because the steps run in order and each one raises the stored version itself, a
            // stored 24 runs steps 25 through 30, and a fresh file runs all 29 steps. A failing
            // step throws out of Inicializar and leaves the stored version at the last completed
            // step.
            if(versao<2)MigrarParaVersao2(conexao);
            if(versao<3)MigrarParaVersao3(conexao);
            if(versao<4)MigrarParaVersao4(conexao);
            if(versao<5)MigrarParaVersao5(conexao);
            if(versao<6)MigrarParaVersao6(conexao);
            if(versao<7)MigrarParaVersao7(conexao);
            if(versao<8)MigrarParaVersao8(conexao);
            if(versao<9)MigrarParaVersao9(conexao);
            if(versao<10)MigrarParaVersao10(conexao);
            if(versao<11)MigrarParaVersao11(conexao);
            if(versao<12)MigrarParaVersao12(conexao);
            if(versao<13)MigrarParaVersao13(conexao);
            if(versao<14)MigrarParaVersao14(conexao);
            if(versao<15)MigrarParaVersao15(conexao);
            if(versao<16)MigrarParaVersao16(conexao);
            if(versao<17)MigrarParaVersao17(conexao);
            if(versao<18)MigrarParaVersao18(conexao);
            if(versao<19)MigrarParaVersao19(conexao);
            if(versao<20)MigrarParaVersao20(conexao);
            if(versao<21)MigrarParaVersao21(conexao);
            if(versao<22)MigrarParaVersao22(conexao);
            if(versao<23)MigrarParaVersao23(conexao);
            if(versao<24)MigrarParaVersao24(conexao);
            if(versao<25)MigrarParaVersao25(conexao);
            if(versao<26)
            {
                // Step 26 is written inline. It creates the tables for a separate order kind, each
                // with IF NOT EXISTS, and bumps the version in the same batch, so the whole step
                // commits or rolls back together.
                using var t=conexao.BeginTransaction();
                using var m=conexao.CreateCommand();
                m.Transaction=t;
                // NumeroWeb is UNIQUE but nullable, and SQLite lets many rows hold NULL in a
                // unique column. The partial unique index reads PedidoNormalUid out of the JSON in
                // Dados, so at most one row can carry a given value, while rows without it are
                // unconstrained. OFF_PA_Sequencia is a single-row counter starting at 0. Deleting
                // an OFF_Pedido_PA row removes its OFF_ItemPed_PA lines only while foreign key
                // enforcement is on.
                m.CommandText="""
CREATE TABLE IF NOT EXISTS OFF_Pedido_PA (
    Id TEXT PRIMARY KEY, Representante TEXT NOT NULL, Status TEXT NOT NULL CHECK(Status IN ('N','D','T')),
    NumeroWeb INTEGER UNIQUE, Revisao INTEGER NOT NULL, Dados TEXT NOT NULL, Pdf BLOB);
CREATE TABLE IF NOT EXISTS OFF_ItemPed_PA (
    PedidoId TEXT NOT NULL REFERENCES OFF_Pedido_PA(Id) ON DELETE CASCADE,
    Linha INTEGER NOT NULL, Codigo TEXT NOT NULL, Descricao TEXT NOT NULL, Unidade TEXT NOT NULL,
    Quantidade TEXT NOT NULL, Preco TEXT NOT NULL, PRIMARY KEY(PedidoId,Linha));
CREATE UNIQUE INDEX IF NOT EXISTS UX_OFF_PA_Normal ON OFF_Pedido_PA(json_extract(Dados,'$.PedidoNormalUid'))
    WHERE json_extract(Dados,'$.PedidoNormalUid') IS NOT NULL;
CREATE TABLE IF NOT EXISTS OFF_PA_Sequencia (Id INTEGER PRIMARY KEY CHECK(Id=1), Valor INTEGER NOT NULL);
INSERT OR IGNORE INTO OFF_PA_Sequencia VALUES(1,0);UPDATE Schema_Versao SET Versao = 26 WHERE Id = 1;
""";
                m.ExecuteNonQuery();
                // Leaving the block without reaching Commit disposes the transaction and rolls the
                // step back, so the version stays at 25.
                t.Commit();
            }
            // Step 27 is also inline: it adds two flags to Produtos together with the version
            // bump.
            if(versao<27)
            {
                using var t=conexao.BeginTransaction();using var m=conexao.CreateCommand();m.Transaction=t;
                // SQLite accepts ADD COLUMN with NOT NULL only when a non-null default is given,
                // so existing products receive Outlet 0 and UltimaColecao 1.
                m.CommandText="ALTER TABLE Produtos ADD COLUMN Outlet INTEGER NOT NULL DEFAULT 0;\r\nALTER TABLE Produtos ADD COLUMN UltimaColecao INTEGER NOT NULL DEFAULT 1;\r\nUPDATE Schema_Versao SET Versao = 27 WHERE Id = 1;";m.ExecuteNonQuery();t.Commit();
            }
            if(versao<28)MigrarParaVersao28(conexao);
            if(versao<29)MigrarParaVersao29(conexao);
            if(versao<30)
            {
                // Version 30 lets Pedidos keep the 20% wholesale discount. Widening a CHECK leaves
                // every stored row valid, so the table's recorded SQL is edited in place, by
                // SQLite's writable_schema procedure, and the schema version is bumped to reload it.
                using var t=conexao.BeginTransaction();using var m=conexao.CreateCommand();m.Transaction=t;
                // The current schema cookie is read first, so the value written back below is
                // exactly one higher. That change makes SQLite reload the edited table definition.
                m.CommandText="PRAGMA schema_version;";var esquema=Convert.ToInt64(m.ExecuteScalar());
                // replace() matches the literal CHECK text as the version 10 and version 20 CREATE
                // TABLE statements wrote it, spacing included. Only the Pedidos table row of
                // sqlite_schema is touched. writable_schema is switched off again before the
                // version bump.
                m.CommandText=$"""
PRAGMA writable_schema=ON;
UPDATE sqlite_schema SET sql=replace(sql,'Desconto_Percentual IN (0, 5, 10)','Desconto_Percentual IN (0, 5, 10, 20)') WHERE type='table' AND name='Pedidos';
PRAGMA schema_version={esquema+1};
PRAGMA writable_schema=OFF;
UPDATE Schema_Versao SET Versao = 30 WHERE Id = 1;
""";
                m.ExecuteNonQuery();t.Commit();
            }
        }
        /// <summary>
        /// Rebuilds Pedido_Itens so its item key becomes (Pedido_Id_Local, Item, Colecao): the same
        /// item may now appear once per collection in an order, while Ordem stays unique per order.
        /// SQLite cannot change a table constraint in place, hence the create, copy, drop and
        /// rename sequence.
        /// </summary>
        private static void MigrarParaVersao29(Microsoft.Data.Sqlite.SqliteConnection connection){
            using var m=connection.CreateCommand();m.CommandText="PRAGMA foreign_keys;";var fk=Convert.ToInt32(m.ExecuteScalar());
            // With enforcement off, dropping the old table does not cascade-delete the
            // Pedido_Item_Variacoes rows that reference its items.
            m.CommandText="PRAGMA foreign_keys=OFF;";m.ExecuteNonQuery();
            try
            {
                using var t=connection.BeginTransaction();using var c=connection.CreateCommand();c.Transaction=t;
                // The copy names its columns and keeps each Id_Local, so variation rows still
                // point at the same item ids after the rename. The old indexes vanish with the
                // dropped table, which lets both index names be created again.
                c.CommandText="""
CREATE TABLE Pedido_Itens_Novo (
    Id_Local INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    Pedido_Id_Local INTEGER NOT NULL REFERENCES Pedidos(Id_Local) ON DELETE CASCADE,
    Ordem INTEGER NOT NULL CHECK(Ordem>0),
    Item TEXT NOT NULL COLLATE NOCASE CHECK(LENGTH(TRIM(Item))=6 AND Item NOT GLOB '*[^0-9]*'),
    Familia TEXT NOT NULL COLLATE NOCASE CHECK(LENGTH(TRIM(Familia))=2),
    Colecao TEXT NOT NULL COLLATE NOCASE,
    Data_Criacao_Local TEXT NOT NULL,
    Data_Alteracao_Local TEXT NOT NULL,
    UNIQUE(Pedido_Id_Local, Item, Colecao), UNIQUE(Pedido_Id_Local, Ordem)
);
INSERT INTO Pedido_Itens_Novo
    SELECT Id_Local,Pedido_Id_Local,Ordem,Item,Familia,Colecao,Data_Criacao_Local,Data_Alteracao_Local
    FROM Pedido_Itens;
DROP TABLE Pedido_Itens;
ALTER TABLE Pedido_Itens_Novo RENAME TO Pedido_Itens;
CREATE INDEX IX_PedidoItens_Pedido ON Pedido_Itens(Pedido_Id_Local,Ordem);
CREATE INDEX IX_PedidoItens_Familia ON Pedido_Itens(Pedido_Id_Local,Familia);
""";
                c.ExecuteNonQuery();
                // foreign_key_check returns one row per broken reference. Any row aborts before
                // Commit, so the transaction rolls back and the old table survives.
                c.CommandText="PRAGMA foreign_key_check;";using(var r=c.ExecuteReader())if(r.Read())throw new InvalidDataException("Falha de integridade ao atualizar coleções do pedido.");
                c.CommandText="UPDATE Schema_Versao SET Versao=29 WHERE Id=1;";c.ExecuteNonQuery();t.Commit();
            }
            finally{m.CommandText=$"PRAGMA foreign_keys={fk};";m.ExecuteNonQuery();}
        }
        /// <summary>
        /// Adds a 0/1 Outlet flag to each order variation, with existing rows set to 0. The column
        /// and the version bump share one transaction.
        /// </summary>
        private static void MigrarParaVersao28(Microsoft.Data.Sqlite.SqliteConnection connection){using var t=connection.BeginTransaction();using var c=connection.CreateCommand();c.Transaction=t;c.CommandText="ALTER TABLE Pedido_Item_Variacoes ADD COLUMN Outlet INTEGER NOT NULL DEFAULT 0 CHECK (Outlet IN (0, 1));\r\nUPDATE Schema_Versao SET Versao = 28 WHERE Id = 1;";c.ExecuteNonQuery();t.Commit();}

        /// <summary>
        /// Adds a nullable MensagemRtf column to Avisos; existing notices keep NULL.
        /// </summary>
        private static void MigrarParaVersao25(Microsoft.Data.Sqlite.SqliteConnection connection)
        {
            using var t=connection.BeginTransaction();using var c=connection.CreateCommand();c.Transaction=t;
            c.CommandText="ALTER TABLE Avisos ADD COLUMN MensagemRtf TEXT NULL; UPDATE Schema_Versao SET Versao = 25 WHERE Id = 1;";
            c.ExecuteNonQuery();t.Commit();
        }
        /// <summary>
        /// Creates the table of locally created exclusive users. It is keyed by Usuario with NOCASE
        /// collation, so two names that differ only in letter case cannot both be stored.
        /// </summary>
        private static void MigrarParaVersao24(Microsoft.Data.Sqlite.SqliteConnection connection)
        {
            using var t=connection.BeginTransaction();using var c=connection.CreateCommand();c.Transaction=t;
            c.CommandText="""
CREATE TABLE UsuariosExclusivosLocais (
    Usuario TEXT NOT NULL COLLATE NOCASE PRIMARY KEY,
    SenhaHash TEXT NOT NULL,
    CriadoPor TEXT NOT NULL,
    CriadoEm TEXT NOT NULL
);
UPDATE Schema_Versao SET Versao = 24 WHERE Id = 1;
""";
            c.ExecuteNonQuery();t.Commit();
        }
        /// <summary>
        /// Every numbered step follows this pattern: one transaction, one batch of statements
        /// ending in the Schema_Versao update, then Commit. If any statement fails, the exception
        /// leaves before Commit, and disposing the transaction rolls back the whole step, version
        /// bump included. Usuarios is keyed by Usuario with NOCASE collation, so lookups and
        /// uniqueness ignore letter case.
        /// </summary>
        private static void MigrarParaVersao2(Microsoft.Data.Sqlite.SqliteConnection connection)
        {
            using var t=connection.BeginTransaction();using var c=connection.CreateCommand();c.Transaction=t;
            c.CommandText="""
CREATE TABLE Usuarios (
    Usuario TEXT NOT NULL COLLATE NOCASE PRIMARY KEY,
    Nome TEXT,
    Senha TEXT,
    Perfil INTEGER,
    Ativo INTEGER NOT NULL DEFAULT 0 CHECK (Ativo IN (0, 1)),
    CodRepr TEXT
);

CREATE INDEX IX_Usuarios_Perfil
    ON Usuarios (Perfil);

UPDATE Schema_Versao
   SET Versao = 2
 WHERE Id = 1;
""";
            c.ExecuteNonQuery();
            t.Commit();
        }

        /// <summary>
        /// Creates the local client table and the Web_Update log. CodCli_Web must be unique, while
        /// Documento_Normalizado is unique only when present and non-empty, so many clients may
        /// lack a document. Liberado allows NULL, 0 or 1, and Situacao_Sincronizacao is limited to
        /// 0 through 3, defaulting to 0.
        /// </summary>
        private static void MigrarParaVersao3(Microsoft.Data.Sqlite.SqliteConnection connection)
        {
            using var transaction=connection.BeginTransaction();
            using var comando=connection.CreateCommand();
            comando.Transaction=transaction;
            comando.CommandText="""
CREATE TABLE Clientes (
    Id_Local INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    CodCli_Web TEXT NOT NULL,
    CodCli_Asix TEXT,
    Razao_Social TEXT,
    Nome_Fantasia TEXT,
    Contato TEXT,
    Fone_01 TEXT,
    Fone_02 TEXT,
    Endereco TEXT,
    Numero TEXT,
    Complemento TEXT,
    Bairro TEXT,
    CEP TEXT,
    Municipio TEXT,
    Estado TEXT,
    Segmento TEXT,
    Tipo_Pessoa TEXT,
    CNPJ TEXT,
    CPF TEXT,
    Documento_Normalizado TEXT,
    IE TEXT,
    RG TEXT,
    Insc_Municipal TEXT,
    Insc_ProdRural TEXT,
    Suframa TEXT,
    Data_Aber_Nasc TEXT,
    Email TEXT,
    Email_WorkFlow TEXT,
    Status TEXT,
    Liberado INTEGER CHECK (
        Liberado IS NULL OR Liberado IN (0, 1)
    ),
    Usuario TEXT,
    CondPag TEXT,
    ModeloPedVend TEXT,
    TipoVenda TEXT,
    Repres TEXT,
    Observacao TEXT,
    Data_Inclusao TEXT,
    Data_Alteracao TEXT,
    Data_Ultimo_Pedido TEXT,
    Tipo_Cliente TEXT,
    Rede_Social TEXT,
    Data_Ultimo_NFe TEXT,
    Site_Dominio TEXT,
    Origem_Cliente TEXT,
    Data_Criacao_Local TEXT NOT NULL,
    Data_Alteracao_Local TEXT NOT NULL,
    Usuario_Alteracao_Local TEXT,
    Situacao_Sincronizacao INTEGER NOT NULL DEFAULT 0 CHECK (
        Situacao_Sincronizacao IN (0, 1, 2, 3)
    )
);

CREATE UNIQUE INDEX UX_Clientes_CodCliWeb
    ON Clientes (CodCli_Web);

CREATE UNIQUE INDEX UX_Clientes_Documento
    ON Clientes (Documento_Normalizado)
    WHERE Documento_Normalizado IS NOT NULL
      AND Documento_Normalizado <> '';

CREATE INDEX IX_Clientes_Repres
    ON Clientes (Repres);

CREATE INDEX IX_Clientes_RazaoSocial
    ON Clientes (Razao_Social);

CREATE INDEX IX_Clientes_NomeFantasia
    ON Clientes (Nome_Fantasia);

CREATE INDEX IX_Clientes_Sincronizacao
    ON Clientes (Situacao_Sincronizacao);

CREATE TABLE Web_Update (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    Data_Hora TEXT NOT NULL
);

CREATE INDEX IX_WebUpdate_DataHora
    ON Web_Update (Data_Hora);

UPDATE Schema_Versao
   SET Versao = 3
 WHERE Id = 1;
""";
            comando.ExecuteNonQuery();
            transaction.Commit();
        }

        /// <summary>
        /// Creates the lookup tables and the CEP cache, and seeds Origens_Cliente with five
        /// two-digit codes that step 6 later replaces. Tip_Ped and Ativo are 0/1 flags defaulting
        /// to 0.
        /// </summary>
        private static void MigrarParaVersao4(Microsoft.Data.Sqlite.SqliteConnection connection)
        {
            using var transaction=connection.BeginTransaction();
            using var comando=connection.CreateCommand();
            comando.Transaction=transaction;
            comando.CommandText="""
CREATE TABLE Municipios (
    Codigo TEXT NOT NULL PRIMARY KEY,
    Descricao TEXT,
    Estado TEXT,
    Cod_IBGE TEXT
);

CREATE INDEX IX_Municipios_Descricao
    ON Municipios (Descricao);

CREATE INDEX IX_Municipios_IBGE
    ON Municipios (Cod_IBGE);

CREATE TABLE Modelos_Pedido (
    Modelo TEXT NOT NULL PRIMARY KEY,
    Descricao TEXT,
    Tip_Ped INTEGER NOT NULL DEFAULT 0 CHECK (
        Tip_Ped IN (0, 1)
    )
);

CREATE TABLE Tipos_Venda (
    Tabela TEXT NOT NULL PRIMARY KEY,
    Descricao TEXT
);

CREATE TABLE Condicoes_Pagamento (
    Codigo TEXT NOT NULL PRIMARY KEY,
    Descricao TEXT NOT NULL
);

CREATE TABLE Tipos_Cliente (
    Codigo TEXT NOT NULL PRIMARY KEY,
    Tipo TEXT,
    Descricao TEXT
);

CREATE TABLE Representantes (
    Codigo TEXT NOT NULL PRIMARY KEY,
    Razao TEXT NOT NULL,
    Ativo INTEGER NOT NULL DEFAULT 0 CHECK (
        Ativo IN (0, 1)
    )
);

CREATE INDEX IX_Representantes_Ativo
    ON Representantes (Ativo);

CREATE TABLE Origens_Cliente (
    Codigo TEXT NOT NULL PRIMARY KEY,
    Descricao TEXT NOT NULL
);

INSERT INTO Origens_Cliente (Codigo, Descricao) VALUES
    ('01', 'Prospectado pelo representante - visitas, telefonemas'),
    ('02', 'Cliente procurou o representante - telefone/WhatsApp'),
    ('03', 'Indicado pela empresa - lead de redes sociais'),
    ('04', 'Indicado por outro cliente'),
    ('05', 'Novo cadastro - já é nosso cliente');

CREATE TABLE Cache_CEP (
    CEP TEXT NOT NULL PRIMARY KEY,
    Logradouro TEXT,
    Complemento TEXT,
    Bairro TEXT,
    Localidade TEXT,
    UF TEXT,
    IBGE TEXT,
    Municipio_Codigo TEXT,
    Data_Consulta TEXT NOT NULL
);

UPDATE Schema_Versao
   SET Versao = 4
 WHERE Id = 1;
""";
            comando.ExecuteNonQuery();
            transaction.Commit();
        }

        /// <summary>
        /// Creates the log of sync runs. Operacao and Resultado are limited to their listed values,
        /// and Duracao_Ms must be NULL or non-negative. The index on Operacao, Resultado and Id
        /// DESC serves queries for the newest run of a given kind and outcome.
        /// </summary>
        private static void MigrarParaVersao5(Microsoft.Data.Sqlite.SqliteConnection connection)
        {
            using var transaction=connection.BeginTransaction();
            using var comando=connection.CreateCommand();
            comando.Transaction=transaction;
            comando.CommandText="""
CREATE TABLE Historico_Sincronizacao (
    Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    Operacao TEXT NOT NULL CHECK (
        Operacao IN ('ATUALIZAR', 'DESCARREGAR')
    ),
    Inicio_Local TEXT NOT NULL,
    Corte_Web TEXT,
    Fim_Local TEXT,
    Duracao_Ms INTEGER CHECK (
        Duracao_Ms IS NULL OR Duracao_Ms >= 0
    ),
    Resultado TEXT NOT NULL CHECK (
        Resultado IN ('EM_ANDAMENTO', 'SUCESSO', 'ERRO')
    ),
    Usuarios_Carregados INTEGER NOT NULL DEFAULT 0,
    Representantes_Carregados INTEGER NOT NULL DEFAULT 0,
    Clientes_Incluidos INTEGER NOT NULL DEFAULT 0,
    Clientes_Atualizados INTEGER NOT NULL DEFAULT 0,
    Mensagem TEXT
);

CREATE INDEX IX_HistoricoSincronizacao_Consulta
    ON Historico_Sincronizacao (
        Operacao,
        Resultado,
        Id DESC
    );

UPDATE Schema_Versao
   SET Versao = 5
 WHERE Id = 1;
""";
            comando.ExecuteNonQuery();
            transaction.Commit();
        }

        /// <summary>
        /// Re-codes client origins from two to three digits. The DELETE runs before the INSERT so
        /// the table ends up holding only the five three-digit rows. Each client's Origem_Cliente
        /// is then mapped, for example '03' becomes '003', and any other non-null value passes
        /// through the ELSE unchanged.
        /// </summary>
        private static void MigrarParaVersao6(Microsoft.Data.Sqlite.SqliteConnection connection)
        {
            using var transaction=connection.BeginTransaction();
            using var comando=connection.CreateCommand();
            comando.Transaction=transaction;
            comando.CommandText="""
DELETE FROM Origens_Cliente;

INSERT INTO Origens_Cliente (Codigo, Descricao) VALUES
    ('001', 'PROSPECTADO PELO REPRESENTANTE'),
    ('002', 'CLIENTE PROCUROU O REPRESENTANTE'),
    ('003', 'INDICADO PELA EMPRESA'),
    ('004', 'INDICADO POR OUTRO CLIENTE'),
    ('005', 'NOVO CADASTRO - JÁ É NOSSO CLIENTE');

UPDATE Clientes
   SET Origem_Cliente = CASE Origem_Cliente
       WHEN '01' THEN '001'
       WHEN '02' THEN '002'
       WHEN '03' THEN '003'
       WHEN '04' THEN '004'
       WHEN '05' THEN '005'
       ELSE Origem_Cliente
   END
 WHERE Origem_Cliente IS NOT NULL;

UPDATE Schema_Versao
   SET Versao = 6
 WHERE Id = 1;
""";
            comando.ExecuteNonQuery();
            transaction.Commit();
        }

        /// <summary>
        /// Creates the receivables table. Its primary key spans six columns, including Situacao and
        /// Vencimento, so the same installment can be stored once per distinct status and due date.
        /// The two indexes serve lookups by client or by representative, ordered by due date.
        /// </summary>
        private static void MigrarParaVersao7(Microsoft.Data.Sqlite.SqliteConnection connection)
        {
            using var transaction=connection.BeginTransaction();
            using var comando=connection.CreateCommand();
            comando.Transaction=transaction;
            comando.CommandText="""
CREATE TABLE Parcelas_Receber (
    Cliente TEXT NOT NULL,
    Razao TEXT NOT NULL,
    Repres TEXT NOT NULL,
    Banco TEXT,
    Documento TEXT NOT NULL,
    Parcela TEXT NOT NULL,
    Vencimento TEXT NOT NULL,
    Situacao TEXT NOT NULL,
    Valor_Parcela REAL,
    Valor_Pago REAL,
    Valor_Em_Aberto REAL NOT NULL,
    Data_Atualizacao TEXT,
    PRIMARY KEY (
        Cliente,
        Repres,
        Documento,
        Parcela,
        Vencimento,
        Situacao
    )
);

CREATE INDEX IX_ParcelasReceber_ClienteVencimento
    ON Parcelas_Receber (Cliente, Vencimento);

CREATE INDEX IX_ParcelasReceber_RepresVencimento
    ON Parcelas_Receber (Repres, Vencimento);

UPDATE Schema_Versao
   SET Versao = 7
 WHERE Id = 1;
""";
            comando.ExecuteNonQuery();
            transaction.Commit();
        }

        /// <summary>
        /// Adds two nullable origin columns. Origem_Base must be NULL or one of two fixed base
        /// codes, so existing rows stay valid with NULL.
        /// </summary>
        private static void MigrarParaVersao8(Microsoft.Data.Sqlite.SqliteConnection connection)
        {
            using var transaction=connection.BeginTransaction();
            using var comando=connection.CreateCommand();
            comando.Transaction=transaction;
            comando.CommandText="""
ALTER TABLE Parcelas_Receber
    ADD COLUMN Cliente_Origem TEXT;

ALTER TABLE Parcelas_Receber
    ADD COLUMN Origem_Base TEXT CHECK (
        Origem_Base IS NULL OR
        Origem_Base IN ('GARRIREN', 'ZENDALIN')
    );

UPDATE Schema_Versao
   SET Versao = 8
 WHERE Id = 1;
""";
            comando.ExecuteNonQuery();
            transaction.Commit();
        }

        /// <summary>
        /// Creates the product catalog keyed by (Produto, Referencia, Colecao) with
        /// case-insensitive text, so a product and reference pair may repeat across collections.
        /// IX_Produtos_Item covers lookups by item within a collection together with the obsolete
        /// flag.
        /// </summary>
        private static void MigrarParaVersao9(Microsoft.Data.Sqlite.SqliteConnection connection)
        {
            using var transaction=connection.BeginTransaction();
            using var comando=connection.CreateCommand();
            comando.Transaction=transaction;
            comando.CommandText="""
CREATE TABLE Produtos (
    Item TEXT NOT NULL COLLATE NOCASE,
    Produto TEXT NOT NULL COLLATE NOCASE,
    Referencia TEXT NOT NULL COLLATE NOCASE,
    Colecao TEXT NOT NULL COLLATE NOCASE,
    Obsoleto INTEGER CHECK (
        Obsoleto IS NULL OR Obsoleto IN (0, 1)
    ),
    Banho TEXT,
    Tamanho TEXT,
    Acabamento TEXT,
    CodTer TEXT COLLATE NOCASE,
    Preco REAL,
    CodBanho TEXT,
    Agrupador TEXT COLLATE NOCASE,
    Peso REAL,
    Marca TEXT,
    Promocao INTEGER NOT NULL DEFAULT 0 CHECK (
        Promocao IN (0, 1)
    ),
    PRIMARY KEY (
        Produto,
        Referencia,
        Colecao
    )
);

CREATE INDEX IX_Produtos_Item
    ON Produtos (
        Item,
        Colecao,
        Obsoleto
    );

CREATE INDEX IX_Produtos_Referencia
    ON Produtos (Referencia);

CREATE INDEX IX_Produtos_CodTer
    ON Produtos (CodTer);

CREATE INDEX IX_Produtos_Agrupador
    ON Produtos (Agrupador);

UPDATE Schema_Versao
   SET Versao = 9
 WHERE Id = 1;
""";
            comando.ExecuteNonQuery();
            transaction.Commit();
        }

        /// <summary>
        /// Creates the order header table. Tabela_Codigo fixes its percentage: '03' must be stored
        /// with 10, and '03' with 5 is rejected. Desconto_Percentual starts limited to 0, 5 or 10.
        /// Situacao defaults to 'RASCUNHO' and is replaced by Status in step 13.
        /// </summary>
        private static void MigrarParaVersao10(Microsoft.Data.Sqlite.SqliteConnection connection)
        {
            using var transaction=connection.BeginTransaction();
            using var comando=connection.CreateCommand();
            comando.Transaction=transaction;
            // UX_Pedidos_NumPedWeb ignores NULL and empty web numbers, so any number of orders
            // without a web number can coexist while each assigned number stays unique.
            comando.CommandText="""
CREATE TABLE Pedidos (
    Id_Local INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    NumPed_Web TEXT COLLATE NOCASE,
    NumPed_Asix TEXT COLLATE NOCASE,
    NumLancto_Asix TEXT COLLATE NOCASE,
    Cliente_Id_Local INTEGER NOT NULL,
    Codigo_Cliente TEXT NOT NULL COLLATE NOCASE,
    Razao_Social_Cliente TEXT NOT NULL,
    Nome_Fantasia_Cliente TEXT,
    Contato_Cliente TEXT,
    Tipo_Pessoa_Cliente TEXT NOT NULL CHECK (
        Tipo_Pessoa_Cliente IN ('F', 'J')
    ),
    Municipio_Codigo TEXT,
    Cidade_Cliente TEXT,
    Estado_Cliente TEXT,
    Codigo_Representante TEXT NOT NULL COLLATE NOCASE,
    Usuario_Autenticado TEXT NOT NULL COLLATE NOCASE,
    Usuario_Operacao TEXT NOT NULL COLLATE NOCASE,
    Tipo_Venda_Codigo TEXT NOT NULL COLLATE NOCASE,
    Tipo_Venda_Descricao TEXT NOT NULL,
    Modelo_Pedido TEXT COLLATE NOCASE,
    Tabela_Codigo TEXT NOT NULL CHECK (
        Tabela_Codigo IN ('01', '02', '03', '04', '05')
    ),
    Tabela_Percentual INTEGER NOT NULL CHECK (
        (Tabela_Codigo = '01' AND Tabela_Percentual = 0) OR
        (Tabela_Codigo = '02' AND Tabela_Percentual = 5) OR
        (Tabela_Codigo = '03' AND Tabela_Percentual = 10) OR
        (Tabela_Codigo = '04' AND Tabela_Percentual = 15) OR
        (Tabela_Codigo = '05' AND Tabela_Percentual = 20)
    ),
    Forma_Pagamento_Codigo TEXT NOT NULL COLLATE NOCASE,
    Forma_Pagamento_Descricao TEXT NOT NULL,
    CondPag_Codigo TEXT NOT NULL COLLATE NOCASE,
    CondPag_Descricao TEXT NOT NULL,
    Desconto_Percentual INTEGER NOT NULL CHECK (
        Desconto_Percentual IN (0, 5, 10)
    ),
    Observacao TEXT,
    Baixo_Teor INTEGER CHECK (
        Baixo_Teor IS NULL OR Baixo_Teor IN (0, 1)
    ),
    Situacao TEXT NOT NULL DEFAULT 'RASCUNHO' CHECK (
        Situacao IN (
            'RASCUNHO',
            'FINALIZADO',
            'TRANSMITIDO',
            'CANCELADO'
        )
    ),
    Data_Criacao_Local TEXT NOT NULL,
    Data_Alteracao_Local TEXT NOT NULL,
    Data_Finalizacao_Local TEXT,
    Data_Transmissao_Local TEXT,
    Usuario_Ultima_Alteracao TEXT NOT NULL COLLATE NOCASE
);

CREATE UNIQUE INDEX UX_Pedidos_NumPedWeb
    ON Pedidos (NumPed_Web)
 WHERE NumPed_Web IS NOT NULL
   AND NumPed_Web <> '';

CREATE INDEX IX_Pedidos_ClienteData
    ON Pedidos (
        Codigo_Cliente,
        Data_Criacao_Local DESC
    );

CREATE INDEX IX_Pedidos_RepresentanteData
    ON Pedidos (
        Codigo_Representante,
        Data_Criacao_Local DESC
    );

CREATE INDEX IX_Pedidos_SituacaoData
    ON Pedidos (
        Situacao,
        Data_Criacao_Local DESC
    );

UPDATE Schema_Versao
   SET Versao = 10
 WHERE Id = 1;
""";
            comando.ExecuteNonQuery();
            transaction.Commit();
        }

        /// <summary>
        /// Creates order items and their variations. An Item must be exactly six digits after
        /// trimming, because the GLOB pattern matches any text that holds a non-digit: '012345'
        /// passes, while '01234A' and ' 12345' fail. Familia must be two characters after trimming.
        /// </summary>
        private static void MigrarParaVersao11(Microsoft.Data.Sqlite.SqliteConnection connection)
        {
            using var transaction=connection.BeginTransaction();
            using var comando=connection.CreateCommand();
            comando.Transaction=transaction;
            // Deleting an order removes its items, and deleting an item removes its variations,
            // only while foreign key enforcement is on. Items are unique per order both by Item
            // and by Ordem; step 29 widens the Item rule to include Colecao.
            comando.CommandText="""
CREATE TABLE Pedido_Itens (
    Id_Local INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    Pedido_Id_Local INTEGER NOT NULL,
    Ordem INTEGER NOT NULL CHECK (Ordem > 0),
    Item TEXT NOT NULL COLLATE NOCASE CHECK (
        LENGTH(TRIM(Item)) = 6 AND
        Item NOT GLOB '*[^0-9]*'
    ),
    Familia TEXT NOT NULL COLLATE NOCASE CHECK (
        LENGTH(TRIM(Familia)) = 2
    ),
    Colecao TEXT NOT NULL COLLATE NOCASE,
    Data_Criacao_Local TEXT NOT NULL,
    Data_Alteracao_Local TEXT NOT NULL,
    FOREIGN KEY (Pedido_Id_Local)
        REFERENCES Pedidos (Id_Local)
        ON DELETE CASCADE,
    UNIQUE (Pedido_Id_Local, Item),
    UNIQUE (Pedido_Id_Local, Ordem)
);

CREATE INDEX IX_PedidoItens_Pedido
    ON Pedido_Itens (Pedido_Id_Local, Ordem);

CREATE INDEX IX_PedidoItens_Familia
    ON Pedido_Itens (Pedido_Id_Local, Familia);

CREATE TABLE Pedido_Item_Variacoes (
    Id_Local INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    Pedido_Item_Id_Local INTEGER NOT NULL,
    Produto TEXT NOT NULL COLLATE NOCASE,
    Referencia_Normal TEXT NOT NULL COLLATE NOCASE,
    Referencia_Baixo_Teor TEXT COLLATE NOCASE,
    Banho TEXT,
    Tamanho TEXT,
    Acabamento TEXT,
    CodBanho TEXT,
    Marca TEXT,
    Promocao INTEGER NOT NULL DEFAULT 0 CHECK (
        Promocao IN (0, 1)
    ),
    Peso REAL,
    Preco_Base_Normal REAL NOT NULL CHECK (
        Preco_Base_Normal >= 0
    ),
    Preco_Base_Baixo_Teor REAL CHECK (
        Preco_Base_Baixo_Teor IS NULL OR
        Preco_Base_Baixo_Teor >= 0
    ),
    Quantidade INTEGER NOT NULL DEFAULT 0 CHECK (
        Quantidade >= 0
    ),
    Data_Alteracao_Local TEXT NOT NULL,
    FOREIGN KEY (Pedido_Item_Id_Local)
        REFERENCES Pedido_Itens (Id_Local)
        ON DELETE CASCADE,
    UNIQUE (Pedido_Item_Id_Local, Produto)
);

CREATE INDEX IX_PedidoItemVariacoes_Item
    ON Pedido_Item_Variacoes (
        Pedido_Item_Id_Local,
        Banho,
        Tamanho
    );

CREATE INDEX IX_PedidoItemVariacoes_Produto
    ON Pedido_Item_Variacoes (Produto);

UPDATE Schema_Versao
   SET Versao = 11
 WHERE Id = 1;
""";
            comando.ExecuteNonQuery();
            transaction.Commit();
        }

        /// <summary>
        /// Existing variations receive an empty CodTer, since SQLite requires a non-null default
        /// when a NOT NULL column is added.
        /// </summary>
        private static void MigrarParaVersao12(Microsoft.Data.Sqlite.SqliteConnection connection)
        {
            using var transaction=connection.BeginTransaction();
            using var comando=connection.CreateCommand();
            comando.Transaction=transaction;
            comando.CommandText="""
ALTER TABLE Pedido_Item_Variacoes
    ADD COLUMN CodTer TEXT NOT NULL DEFAULT '';

UPDATE Schema_Versao
   SET Versao = 12
 WHERE Id = 1;
""";
            comando.ExecuteNonQuery();
            transaction.Commit();
        }

        /// <summary>
        /// Replaces the word-valued Situacao with a one-letter Status. The index on Situacao is
        /// dropped first, because SQLite refuses to drop a column that an index uses. The CASE
        /// covers all four values that Situacao's CHECK allowed, so every row receives a non-null
        /// Status; the new code list also admits 'I' and 'F'.
        /// </summary>
        private static void MigrarParaVersao13(Microsoft.Data.Sqlite.SqliteConnection connection)
        {
            using var transaction=connection.BeginTransaction();
            using var comando=connection.CreateCommand();
            comando.Transaction=transaction;
            comando.CommandText="""
DROP INDEX IX_Pedidos_SituacaoData;

ALTER TABLE Pedidos
    ADD COLUMN Status TEXT NOT NULL DEFAULT 'N' CHECK (
        Status IN ('N', 'D', 'T', 'I', 'C', 'F')
    );

UPDATE Pedidos
   SET Status = CASE Situacao
       WHEN 'RASCUNHO' THEN 'N'
       WHEN 'FINALIZADO' THEN 'D'
       WHEN 'TRANSMITIDO' THEN 'T'
       WHEN 'CANCELADO' THEN 'C'
   END;

ALTER TABLE Pedidos DROP COLUMN Situacao;

CREATE INDEX IX_Pedidos_StatusData
    ON Pedidos (
        Status,
        Data_Criacao_Local DESC
    );

UPDATE Schema_Versao
   SET Versao = 13
 WHERE Id = 1;
""";
            comando.ExecuteNonQuery();
            transaction.Commit();
        }

        /// <summary>
        /// Adds five money columns to Pedidos and fills them from the stored items, so existing
        /// orders show totals. Orders with no variations get 0 through the COALESCE in the final
        /// UPDATE.
        /// </summary>
        private static void MigrarParaVersao14(Microsoft.Data.Sqlite.SqliteConnection connection)
        {
            using var transaction=connection.BeginTransaction();
            using var comando=connection.CreateCommand();
            comando.Transaction=transaction;
            // Linhas groups an order's variations that share reference, prices, collection, brand
            // and promotion, and sums their quantities. The unit price uses Preco_Base_Baixo_Teor
            // when the order has Baixo_Teor = 1 and that price exists, otherwise the normal price.
            // That price is raised by Tabela_Percentual unless the variation is on promotion, then
            // rounded to cents. The divisor 100.0 keeps the division real, so 5 becomes 0.05
            // instead of 0.
            comando.CommandText="""
ALTER TABLE Pedidos ADD COLUMN
    Valor_Bruto REAL NOT NULL DEFAULT 0 CHECK (Valor_Bruto >= 0);

ALTER TABLE Pedidos ADD COLUMN
    Valor_Desconto REAL NOT NULL DEFAULT 0 CHECK (Valor_Desconto >= 0);

ALTER TABLE Pedidos ADD COLUMN
    Valor_Ipi REAL NOT NULL DEFAULT 0 CHECK (Valor_Ipi >= 0);

ALTER TABLE Pedidos ADD COLUMN
    Valor_Total_Sem_Ipi REAL NOT NULL DEFAULT 0 CHECK (
        Valor_Total_Sem_Ipi >= 0
    );

ALTER TABLE Pedidos ADD COLUMN
    Valor_Total_Com_Ipi REAL NOT NULL DEFAULT 0 CHECK (
        Valor_Total_Com_Ipi >= 0
    );

WITH Linhas AS (
    SELECT i.Pedido_Id_Local,
           v.Referencia_Normal,
           v.CodTer,
           v.Preco_Base_Normal,
           v.Preco_Base_Baixo_Teor,
           i.Colecao,
           IFNULL(v.Marca, '') AS Marca,
           v.Promocao,
           SUM(v.Quantidade) AS Quantidade,
           ROUND(
               CASE
                   WHEN p.Baixo_Teor = 1 THEN
                       COALESCE(
                           v.Preco_Base_Baixo_Teor,
                           v.Preco_Base_Normal
                       )
                   ELSE v.Preco_Base_Normal
               END *
               CASE
                   WHEN v.Promocao = 1 THEN 1
                   ELSE 1 + p.Tabela_Percentual / 100.0
               END,
               2
           ) AS Preco_Unitario,
           p.Desconto_Percentual
      FROM Pedido_Itens i
      JOIN Pedido_Item_Variacoes v
        ON v.Pedido_Item_Id_Local = i.Id_Local
      JOIN Pedidos p
        ON p.Id_Local = i.Pedido_Id_Local
     GROUP BY i.Pedido_Id_Local,
              v.Referencia_Normal,
              v.CodTer,
              v.Preco_Base_Normal,
              v.Preco_Base_Baixo_Teor,
              i.Colecao,
              IFNULL(v.Marca, ''),
              v.Promocao,
              p.Baixo_Teor,
              p.Tabela_Percentual,
              p.Desconto_Percentual
),
Valores AS (
    SELECT Pedido_Id_Local,
           ROUND(Quantidade * Preco_Unitario, 2) AS Valor_Bruto,
           ROUND(
               ROUND(Quantidade * Preco_Unitario, 2) *
               Desconto_Percentual / 100.0,
               2
           ) AS Valor_Desconto,
           ROUND(
               ROUND(Quantidade * Preco_Unitario, 2) * 7.8 / 100.0,
               2
           ) AS Valor_Ipi
      FROM Linhas
),
Totais AS (
    SELECT Pedido_Id_Local,
           ROUND(SUM(Valor_Bruto), 2) AS Valor_Bruto,
           ROUND(SUM(Valor_Desconto), 2) AS Valor_Desconto,
           ROUND(SUM(Valor_Ipi), 2) AS Valor_Ipi,
           ROUND(SUM(Valor_Bruto - Valor_Desconto), 2)
               AS Valor_Total_Sem_Ipi,
           ROUND(SUM(
               Valor_Bruto - Valor_Desconto + Valor_Ipi
           ), 2) AS Valor_Total_Com_Ipi
      FROM Valores
     GROUP BY Pedido_Id_Local
)
UPDATE Pedidos
   SET Valor_Bruto = COALESCE((
           SELECT t.Valor_Bruto
             FROM Totais t
            WHERE t.Pedido_Id_Local = Pedidos.Id_Local
       ), 0),
       Valor_Desconto = COALESCE((
           SELECT t.Valor_Desconto
             FROM Totais t
            WHERE t.Pedido_Id_Local = Pedidos.Id_Local
       ), 0),
       Valor_Ipi = COALESCE((
           SELECT t.Valor_Ipi
             FROM Totais t
            WHERE t.Pedido_Id_Local = Pedidos.Id_Local
       ), 0),
       Valor_Total_Sem_Ipi = COALESCE((
           SELECT t.Valor_Total_Sem_Ipi
             FROM Totais t
            WHERE t.Pedido_Id_Local = Pedidos.Id_Local
       ), 0),
       Valor_Total_Com_Ipi = COALESCE((
           SELECT t.Valor_Total_Com_Ipi
             FROM Totais t
            WHERE t.Pedido_Id_Local = Pedidos.Id_Local
       ), 0);

UPDATE Schema_Versao
   SET Versao = 14
 WHERE Id = 1;
""";
            // Rounding happens per line before summing. Example: base 10.00, table 5, quantity 3
            // and discount 10 give unit 10.50, gross 31.50 and discount 3.15. The 7.8 percent IPI
            // is taken on gross, 2.457 rounded to 2.46, giving 28.35 without IPI and 30.81 with
            // it.
            comando.ExecuteNonQuery();
            transaction.Commit();
        }

        /// <summary>
        /// Adds the finalization and financial fields to Pedidos and creates four child tables,
        /// each removed with its order through ON DELETE CASCADE when foreign keys are enforced.
        /// Pedido_ItemPed holds one row per ItemPed per order, with a positive Qtde, non-negative
        /// prices and Porcent_Ipi defaulting to the same 7.8 used in step 14. Pedido_ListaPV is
        /// unique by order, ItemPed and ItemKit. Alerts and removed items are stored as snapshots
        /// with the user and time of the action.
        /// </summary>
        private static void MigrarParaVersao15(Microsoft.Data.Sqlite.SqliteConnection connection)
        {
            using var transaction=connection.BeginTransaction();
            using var comando=connection.CreateCommand();
            comando.Transaction=transaction;
            comando.CommandText="""
ALTER TABLE Pedidos ADD COLUMN Grupo_Finalizacao TEXT;

ALTER TABLE Pedidos ADD COLUMN Financeiro_Tratativa TEXT CHECK (
    Financeiro_Tratativa IS NULL OR
    Financeiro_Tratativa IN (
        'VAI_PAGAR_BOLETO',
        'VAI_FAZER_DEPOSITO',
        'RECEBI_EM_MAOS',
        'BOLETO_JA_PAGO'
    )
);

ALTER TABLE Pedidos ADD COLUMN Financeiro_Snapshot TEXT;

CREATE INDEX IX_Pedidos_GrupoFinalizacao
    ON Pedidos (Grupo_Finalizacao);

CREATE TABLE Pedido_ItemPed (
    Id_Local INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    Pedido_Id_Local INTEGER NOT NULL,
    ItemPed TEXT NOT NULL COLLATE NOCASE,
    CodigoProduto TEXT NOT NULL COLLATE NOCASE,
    Qtde INTEGER NOT NULL CHECK (Qtde > 0),
    PrVenda_Unitario REAL NOT NULL CHECK (PrVenda_Unitario >= 0),
    PrVenda_Unitario_Liq REAL NOT NULL CHECK (
        PrVenda_Unitario_Liq >= 0
    ),
    Porcent_Desconto REAL NOT NULL DEFAULT 0,
    Valor_Item REAL NOT NULL CHECK (Valor_Item >= 0),
    Valor_Desconto REAL NOT NULL DEFAULT 0,
    Valor_Item_Liq REAL NOT NULL CHECK (Valor_Item_Liq >= 0),
    ListaPreco TEXT NOT NULL DEFAULT '000001',
    Porcent_Acrescimo REAL NOT NULL DEFAULT 0,
    Valor_Acrescimo REAL NOT NULL DEFAULT 0,
    Porcent_Ipi REAL NOT NULL DEFAULT 7.8,
    Valor_Ipi REAL NOT NULL DEFAULT 0,
    Marca TEXT,
    FOREIGN KEY (Pedido_Id_Local)
        REFERENCES Pedidos (Id_Local)
        ON DELETE CASCADE,
    UNIQUE (Pedido_Id_Local, ItemPed)
);

CREATE INDEX IX_PedidoItemPed_Pedido
    ON Pedido_ItemPed (Pedido_Id_Local, ItemPed);

CREATE TABLE Pedido_ListaPV (
    Id_Local INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    Pedido_Id_Local INTEGER NOT NULL,
    ItemKit TEXT NOT NULL COLLATE NOCASE,
    ItemPed TEXT NOT NULL COLLATE NOCASE,
    CodProd TEXT NOT NULL COLLATE NOCASE,
    Qtd INTEGER NOT NULL CHECK (Qtd > 0),
    Marca TEXT,
    FOREIGN KEY (Pedido_Id_Local)
        REFERENCES Pedidos (Id_Local)
        ON DELETE CASCADE,
    UNIQUE (Pedido_Id_Local, ItemPed, ItemKit)
);

CREATE INDEX IX_PedidoListaPV_Pedido
    ON Pedido_ListaPV (Pedido_Id_Local, ItemPed, ItemKit);

CREATE TABLE Pedido_Alertas_Financeiros (
    Id_Local INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    Pedido_Id_Local INTEGER NOT NULL,
    Snapshot TEXT NOT NULL,
    Quantidade_Vencida INTEGER NOT NULL,
    Valor_Vencido REAL NOT NULL,
    Vencimento_Mais_Antigo TEXT NOT NULL,
    Tratativa TEXT NOT NULL,
    Usuario_Operacao TEXT NOT NULL COLLATE NOCASE,
    Usuario_Autenticado TEXT NOT NULL COLLATE NOCASE,
    Data_Confirmacao TEXT NOT NULL,
    FOREIGN KEY (Pedido_Id_Local)
        REFERENCES Pedidos (Id_Local)
        ON DELETE CASCADE
);

CREATE INDEX IX_PedidoAlertasFinanceiros_Pedido
    ON Pedido_Alertas_Financeiros (Pedido_Id_Local);

CREATE TABLE Pedido_Itens_Removidos (
    Id_Local INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    Pedido_Id_Local INTEGER NOT NULL,
    Pedido_Item_Id_Local INTEGER,
    Item TEXT NOT NULL COLLATE NOCASE,
    Colecao TEXT,
    Produto TEXT NOT NULL COLLATE NOCASE,
    Referencia TEXT NOT NULL COLLATE NOCASE,
    Banho TEXT,
    Tamanho TEXT,
    Acabamento TEXT,
    Quantidade INTEGER NOT NULL,
    Preco_Unitario REAL NOT NULL,
    Valor_Bruto REAL NOT NULL,
    Valor_Desconto REAL NOT NULL,
    Valor_Ipi REAL NOT NULL,
    Valor_Total_Com_Ipi REAL NOT NULL,
    Usuario_Operacao TEXT NOT NULL COLLATE NOCASE,
    Usuario_Autenticado TEXT NOT NULL COLLATE NOCASE,
    Data_Remocao TEXT NOT NULL,
    Motivo TEXT NOT NULL,
    FOREIGN KEY (Pedido_Id_Local)
        REFERENCES Pedidos (Id_Local)
        ON DELETE CASCADE
);

CREATE INDEX IX_PedidoItensRemovidos_Pedido
    ON Pedido_Itens_Removidos (Pedido_Id_Local, Data_Remocao);

UPDATE Schema_Versao
   SET Versao = 15
 WHERE Id = 1;
""";
            comando.ExecuteNonQuery();
            transaction.Commit();
        }

        /// <summary>
        /// Adds two 0/1 flags to Pedidos; every existing order gets 0.
        /// </summary>
        private static void MigrarParaVersao16(Microsoft.Data.Sqlite.SqliteConnection connection)
        {
            using var transaction=connection.BeginTransaction();
            using var comando=connection.CreateCommand();
            comando.Transaction=transaction;
            comando.CommandText="""
ALTER TABLE Pedidos ADD COLUMN
    Pedido_Especial INTEGER NOT NULL DEFAULT 0 CHECK (
        Pedido_Especial IN (0, 1)
    );

ALTER TABLE Pedidos ADD COLUMN
    Pedido_Copiado INTEGER NOT NULL DEFAULT 0 CHECK (
        Pedido_Copiado IN (0, 1)
    );

UPDATE Schema_Versao
   SET Versao = 16
 WHERE Id = 1;
""";
            comando.ExecuteNonQuery();
            transaction.Commit();
        }

        /// <summary>
        /// Adds Comprador and copies each order's Contato_Cliente into it, so existing orders start
        /// with their contact as buyer; orders with no contact keep NULL.
        /// </summary>
        private static void MigrarParaVersao17(Microsoft.Data.Sqlite.SqliteConnection connection)
        {
            using var transaction=connection.BeginTransaction();
            using var comando=connection.CreateCommand();
            comando.Transaction=transaction;
            comando.CommandText="""
ALTER TABLE Pedidos ADD COLUMN Comprador TEXT;

UPDATE Pedidos
   SET Comprador = Contato_Cliente
 WHERE Comprador IS NULL;

UPDATE Schema_Versao
   SET Versao = 17
 WHERE Id = 1;
""";
            comando.ExecuteNonQuery();
            transaction.Commit();
        }

        /// <summary>
        /// Adds the identity columns to Pedidos and gives each existing order the values returned
        /// by _instalacaoConfigService.GerarIdentidade, then creates the indexes, all within one
        /// transaction. Pedido_Origem_Uid is added but left NULL on every existing row.
        /// </summary>
        private void MigrarParaVersao18(Microsoft.Data.Sqlite.SqliteConnection connection)
        {
            using var transaction=connection.BeginTransaction();
            using var comando=connection.CreateCommand();
            comando.Transaction=transaction;

            // The columns are added as nullable, so existing rows are accepted before the backfill
            // below.
            comando.CommandText="""
ALTER TABLE Pedidos ADD COLUMN Pedido_Uid TEXT;
ALTER TABLE Pedidos ADD COLUMN Instalacao_Uid TEXT;
ALTER TABLE Pedidos ADD COLUMN Host_Computador TEXT;
ALTER TABLE Pedidos ADD COLUMN Sequencia_Local INTEGER;
ALTER TABLE Pedidos ADD COLUMN Numero_Local TEXT;
ALTER TABLE Pedidos ADD COLUMN Pedido_Origem_Uid TEXT;
""";
            comando.ExecuteNonQuery();

            // The representative code comes from the authenticated user's CodRepr and falls back
            // to the order's own Codigo_Representante. NULLIF(TRIM(...), '') makes a blank code
            // count as missing, so a user whose CodRepr is only spaces still yields the order's
            // code. Rows are read in Id_Local order, so identities are generated in that order.
            comando.CommandText="""
SELECT P.Id_Local,
       COALESCE(
           NULLIF(TRIM(U.CodRepr), ''),
           NULLIF(TRIM(P.Codigo_Representante), '')
       ),
       P.Data_Criacao_Local
  FROM Pedidos P
  LEFT JOIN Usuarios U
    ON U.Usuario = P.Usuario_Autenticado
 ORDER BY P.Id_Local;
""";
            // All rows are buffered before any UPDATE, because the command is reused and its
            // reader must be closed before the command runs again.
            var pedidos=new List<(long Id, string? CodRepr, DateTime Data)>();
            using(var leitor=comando.ExecuteReader())
            {
                while(leitor.Read())
                {
                    var data=leitor.IsDBNull(2)
                        ? null
                        : leitor.GetString(2);

                    // The stored creation time is parsed with this exact pattern and the invariant
                    // culture. A NULL or differently formatted value falls back to the current
                    // local time.
                    var dataCriacao=
                        DateTime.TryParseExact(
                            data,
                            "yyyy-MM-dd HH:mm:ss.fff",
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None,
                            out var valor)
                        ? valor
                        : DateTime.Now;

                    pedidos.Add((
                        leitor.GetInt64(0),
                        leitor.IsDBNull(1) ? null : leitor.GetString(1),
                        dataCriacao));
                }
            }

            foreach(var pedido in pedidos)
            {
                // Each call receives the resolved representative code, which may be null, and the
                // creation time; the fields of the returned identity fill the five columns below.
                var identidade=_instalacaoConfigService.GerarIdentidade(
                    pedido.CodRepr,
                    pedido.Data);

                // Parameters are cleared on each pass because the same command object is reused,
                // so each UPDATE binds only this order's values.
                comando.Parameters.Clear();
                comando.CommandText="""
UPDATE Pedidos
   SET Pedido_Uid = $pedidoUid,
       Instalacao_Uid = $instalacaoUid,
       Host_Computador = $host,
       Sequencia_Local = $sequencia,
       Numero_Local = $numeroLocal
 WHERE Id_Local = $id;
""";
                // Guids are stored as text in the "D" format: 32 hexadecimal digits in
                // hyphen-separated groups.
                comando.Parameters.AddWithValue(
                    "$pedidoUid",
                    identidade.PedidoUid.ToString("D"));
                comando.Parameters.AddWithValue(
                    "$instalacaoUid",
                    identidade.InstalacaoUid.ToString("D"));
                comando.Parameters.AddWithValue(
                    "$host",
                    identidade.HostComputador);
                comando.Parameters.AddWithValue(
                    "$sequencia",
                    identidade.SequenciaLocal);
                comando.Parameters.AddWithValue(
                    "$numeroLocal",
                    identidade.NumeroLocal);
                comando.Parameters.AddWithValue(
                    "$id",
                    pedido.Id);
                // Every UPDATE runs inside the open transaction, so a failure on any order rolls
                // back the new columns and all the identities together.
                comando.ExecuteNonQuery();
            }

            // The unique index is created only after the backfill, and its WHERE clause lets rows
            // with a NULL Pedido_Uid coexist.
            comando.Parameters.Clear();
            comando.CommandText="""
CREATE UNIQUE INDEX UX_Pedidos_PedidoUid
    ON Pedidos (Pedido_Uid)
 WHERE Pedido_Uid IS NOT NULL;

CREATE INDEX IX_Pedidos_NumeroLocal
    ON Pedidos (Numero_Local);

UPDATE Schema_Versao
   SET Versao = 18
 WHERE Id = 1;
""";
            comando.ExecuteNonQuery();
            transaction.Commit();
        }

        /// <summary>
        /// Adds a nullable Email column to Usuarios.
        /// </summary>
        private static void MigrarParaVersao19(
            Microsoft.Data.Sqlite.SqliteConnection connection)
        {
            using var transaction=connection.BeginTransaction();
            using var comando=connection.CreateCommand();
            comando.Transaction=transaction;
            comando.CommandText="""
ALTER TABLE Usuarios ADD COLUMN Email TEXT;

UPDATE Schema_Versao
   SET Versao = 19
 WHERE Id = 1;
""";
            comando.ExecuteNonQuery();
            transaction.Commit();
        }

        private static void MigrarParaVersao20(Microsoft.Data.Sqlite.SqliteConnection connection)
        {
            using var comandoSetting=connection.CreateCommand();
            comandoSetting.CommandText="PRAGMA foreign_keys = OFF;";
            comandoSetting.ExecuteNonQuery();
            try
            {
                using var transaction=connection.BeginTransaction();
                using var comando=connection.CreateCommand();
                comando.Transaction=transaction;
                // The INSERT names every column on both sides because the new table orders its
                // columns differently from the table grown by ALTER TABLE. Id_Local values are
                // copied, so child rows keep matching their orders. All seven indexes are
                // recreated, since they disappear with the dropped table.
                comando.CommandText="""
CREATE TABLE Pedidos_Novo (
    Id_Local INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    NumPed_Web TEXT COLLATE NOCASE,
    NumPed_Asix TEXT COLLATE NOCASE,
    NumLancto_Asix TEXT COLLATE NOCASE,
    Cliente_Id_Local INTEGER NOT NULL,
    Codigo_Cliente TEXT NOT NULL COLLATE NOCASE,
    Razao_Social_Cliente TEXT NOT NULL,
    Nome_Fantasia_Cliente TEXT,
    Contato_Cliente TEXT,
    Tipo_Pessoa_Cliente TEXT NOT NULL CHECK (
        Tipo_Pessoa_Cliente IN ('F', 'J', 'E')
    ),
    Municipio_Codigo TEXT,
    Cidade_Cliente TEXT,
    Estado_Cliente TEXT,
    Codigo_Representante TEXT NOT NULL COLLATE NOCASE,
    Usuario_Autenticado TEXT NOT NULL COLLATE NOCASE,
    Usuario_Operacao TEXT NOT NULL COLLATE NOCASE,
    Tipo_Venda_Codigo TEXT NOT NULL COLLATE NOCASE,
    Tipo_Venda_Descricao TEXT NOT NULL,
    Modelo_Pedido TEXT COLLATE NOCASE,
    Tabela_Codigo TEXT NOT NULL CHECK (
        Tabela_Codigo IN ('01', '02', '03', '04', '05')
    ),
    Tabela_Percentual INTEGER NOT NULL CHECK (
        (Tabela_Codigo = '01' AND Tabela_Percentual = 0) OR
        (Tabela_Codigo = '02' AND Tabela_Percentual = 5) OR
        (Tabela_Codigo = '03' AND Tabela_Percentual = 10) OR
        (Tabela_Codigo = '04' AND Tabela_Percentual = 15) OR
        (Tabela_Codigo = '05' AND Tabela_Percentual = 20)
    ),
    Forma_Pagamento_Codigo TEXT NOT NULL COLLATE NOCASE,
    Forma_Pagamento_Descricao TEXT NOT NULL,
    CondPag_Codigo TEXT NOT NULL COLLATE NOCASE,
    CondPag_Descricao TEXT NOT NULL,
    Desconto_Percentual INTEGER NOT NULL CHECK (
        Desconto_Percentual IN (0, 5, 10)
    ),
    Observacao TEXT,
    Baixo_Teor INTEGER CHECK (
        Baixo_Teor IS NULL OR Baixo_Teor IN (0, 1)
    ),
    Pedido_Especial INTEGER NOT NULL DEFAULT 0 CHECK (
        Pedido_Especial IN (0, 1)
    ),
    Pedido_Copiado INTEGER NOT NULL DEFAULT 0 CHECK (
        Pedido_Copiado IN (0, 1)
    ),
    Grupo_Finalizacao TEXT,
    Financeiro_Tratativa TEXT CHECK (
        Financeiro_Tratativa IS NULL OR
        Financeiro_Tratativa IN (
            'VAI_PAGAR_BOLETO',
            'VAI_FAZER_DEPOSITO',
            'RECEBI_EM_MAOS',
            'BOLETO_JA_PAGO'
        )
    ),
    Financeiro_Snapshot TEXT,
    Valor_Bruto REAL NOT NULL DEFAULT 0 CHECK (
        Valor_Bruto >= 0
    ),
    Valor_Desconto REAL NOT NULL DEFAULT 0 CHECK (
        Valor_Desconto >= 0
    ),
    Valor_Ipi REAL NOT NULL DEFAULT 0 CHECK (
        Valor_Ipi >= 0
    ),
    Valor_Total_Sem_Ipi REAL NOT NULL DEFAULT 0 CHECK (
        Valor_Total_Sem_Ipi >= 0
    ),
    Valor_Total_Com_Ipi REAL NOT NULL DEFAULT 0 CHECK (
        Valor_Total_Com_Ipi >= 0
    ),
    Status TEXT NOT NULL DEFAULT 'N' CHECK (
        Status IN ('N', 'D', 'T', 'I', 'C', 'F')
    ),
    Data_Criacao_Local TEXT NOT NULL,
    Data_Alteracao_Local TEXT NOT NULL,
    Data_Finalizacao_Local TEXT,
    Data_Transmissao_Local TEXT,
    Usuario_Ultima_Alteracao TEXT NOT NULL COLLATE NOCASE,
    Comprador TEXT,
    Pedido_Uid TEXT,
    Instalacao_Uid TEXT,
    Host_Computador TEXT,
    Sequencia_Local INTEGER,
    Numero_Local TEXT,
    Pedido_Origem_Uid TEXT
);

INSERT INTO Pedidos_Novo (
    Id_Local, NumPed_Web, NumPed_Asix, NumLancto_Asix,
    Cliente_Id_Local, Codigo_Cliente, Razao_Social_Cliente,
    Nome_Fantasia_Cliente, Contato_Cliente,
    Tipo_Pessoa_Cliente, Municipio_Codigo, Cidade_Cliente,
    Estado_Cliente, Codigo_Representante,
    Usuario_Autenticado, Usuario_Operacao,
    Tipo_Venda_Codigo, Tipo_Venda_Descricao, Modelo_Pedido,
    Tabela_Codigo, Tabela_Percentual,
    Forma_Pagamento_Codigo, Forma_Pagamento_Descricao,
    CondPag_Codigo, CondPag_Descricao, Desconto_Percentual,
    Observacao, Baixo_Teor, Pedido_Especial, Pedido_Copiado,
    Grupo_Finalizacao, Financeiro_Tratativa,
    Financeiro_Snapshot, Valor_Bruto, Valor_Desconto,
    Valor_Ipi, Valor_Total_Sem_Ipi, Valor_Total_Com_Ipi,
    Status, Data_Criacao_Local, Data_Alteracao_Local,
    Data_Finalizacao_Local, Data_Transmissao_Local,
    Usuario_Ultima_Alteracao, Comprador, Pedido_Uid,
    Instalacao_Uid, Host_Computador, Sequencia_Local,
    Numero_Local, Pedido_Origem_Uid
)
SELECT
    Id_Local, NumPed_Web, NumPed_Asix, NumLancto_Asix,
    Cliente_Id_Local, Codigo_Cliente, Razao_Social_Cliente,
    Nome_Fantasia_Cliente, Contato_Cliente,
    Tipo_Pessoa_Cliente, Municipio_Codigo, Cidade_Cliente,
    Estado_Cliente, Codigo_Representante,
    Usuario_Autenticado, Usuario_Operacao,
    Tipo_Venda_Codigo, Tipo_Venda_Descricao, Modelo_Pedido,
    Tabela_Codigo, Tabela_Percentual,
    Forma_Pagamento_Codigo, Forma_Pagamento_Descricao,
    CondPag_Codigo, CondPag_Descricao, Desconto_Percentual,
    Observacao, Baixo_Teor, Pedido_Especial, Pedido_Copiado,
    Grupo_Finalizacao, Financeiro_Tratativa,
    Financeiro_Snapshot, Valor_Bruto, Valor_Desconto,
    Valor_Ipi, Valor_Total_Sem_Ipi, Valor_Total_Com_Ipi,
    Status, Data_Criacao_Local, Data_Alteracao_Local,
    Data_Finalizacao_Local, Data_Transmissao_Local,
    Usuario_Ultima_Alteracao, Comprador, Pedido_Uid,
    Instalacao_Uid, Host_Computador, Sequencia_Local,
    Numero_Local, Pedido_Origem_Uid
  FROM Pedidos;

DROP TABLE Pedidos;
ALTER TABLE Pedidos_Novo RENAME TO Pedidos;

CREATE UNIQUE INDEX UX_Pedidos_NumPedWeb
    ON Pedidos (NumPed_Web)
 WHERE NumPed_Web IS NOT NULL
   AND NumPed_Web <> '';

CREATE INDEX IX_Pedidos_ClienteData
    ON Pedidos (Codigo_Cliente, Data_Criacao_Local DESC);

CREATE INDEX IX_Pedidos_RepresentanteData
    ON Pedidos (
        Codigo_Representante,
        Data_Criacao_Local DESC
    );

CREATE INDEX IX_Pedidos_StatusData
    ON Pedidos (Status, Data_Criacao_Local DESC);

CREATE INDEX IX_Pedidos_GrupoFinalizacao
    ON Pedidos (Grupo_Finalizacao);

CREATE UNIQUE INDEX UX_Pedidos_PedidoUid
    ON Pedidos (Pedido_Uid)
 WHERE Pedido_Uid IS NOT NULL;

CREATE INDEX IX_Pedidos_NumeroLocal
    ON Pedidos (Numero_Local);
""";
                comando.ExecuteNonQuery();

                // Any row from foreign_key_check means a child row no longer matches an order. The
                // throw happens before Commit, so the rebuild rolls back.
                comando.CommandText="PRAGMA foreign_key_check;";
                using(var leitor=comando.ExecuteReader())
                {
                    if(leitor.Read())
                    {
                        throw new InvalidDataException(
                            "A migração dos pedidos encontrou vínculos inválidos.");
                    }
                }

                comando.CommandText="""
UPDATE Schema_Versao
   SET Versao = 20
 WHERE Id = 1;
""";
                comando.ExecuteNonQuery();
                transaction.Commit();
            }
            finally
            {
                // Enforcement is switched on here regardless of its earlier setting, whether or
                // not the rebuild succeeded.
                using var restaurarForeignKeys=connection.CreateCommand();
                restaurarForeignKeys.CommandText="PRAGMA foreign_keys = ON;";
                restaurarForeignKeys.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Creates notices and per-user read marks. Prioridade must be 1 to 3, and Avisos_Leitura
        /// allows one read mark per notice and user, with Usuario compared case-insensitively.
        /// </summary>
        private static void MigrarParaVersao21(
            Microsoft.Data.Sqlite.SqliteConnection connection)
        {
            using var transaction=connection.BeginTransaction();
            using var comando=connection.CreateCommand();
            comando.Transaction=transaction;
            comando.CommandText="""
CREATE TABLE Avisos (
    Id_Web INTEGER NOT NULL PRIMARY KEY,
    Titulo TEXT NOT NULL,
    Mensagem TEXT NOT NULL,
    CodRepr TEXT COLLATE NOCASE,
    Prioridade INTEGER NOT NULL CHECK (
        Prioridade BETWEEN 1 AND 3
    ),
    Data_Inicio TEXT NOT NULL,
    Data_Fim TEXT,
    Ativo INTEGER NOT NULL CHECK (
        Ativo IN (0, 1)
    ),
    Data_Alteracao TEXT NOT NULL
);

CREATE INDEX IX_Avisos_Consulta
    ON Avisos (
        Ativo,
        CodRepr,
        Data_Inicio,
        Data_Fim
    );

CREATE TABLE Avisos_Leitura (
    Aviso_Id_Web INTEGER NOT NULL,
    Usuario TEXT NOT NULL COLLATE NOCASE,
    Data_Leitura TEXT NOT NULL,
    PRIMARY KEY (Aviso_Id_Web, Usuario)
);

CREATE INDEX IX_AvisosLeitura_Usuario
    ON Avisos_Leitura (Usuario, Data_Leitura DESC);

UPDATE Schema_Versao
   SET Versao = 21
 WHERE Id = 1;
""";
            comando.ExecuteNonQuery();
            transaction.Commit();
        }

        /// <summary>
        /// Adds Brinde and Inclusao as 0/1 flags on order items; existing items get 0.
        /// </summary>
        private static void MigrarParaVersao22(
            Microsoft.Data.Sqlite.SqliteConnection connection)
        {
            using var transaction=connection.BeginTransaction();
            using var comando=connection.CreateCommand();
            comando.Transaction=transaction;
            comando.CommandText="""
ALTER TABLE Pedido_Itens
    ADD COLUMN Brinde INTEGER NOT NULL DEFAULT 0
    CHECK (Brinde IN (0, 1));
ALTER TABLE Pedido_Itens
    ADD COLUMN Inclusao INTEGER NOT NULL DEFAULT 0
    CHECK (Inclusao IN (0, 1));
UPDATE Schema_Versao SET Versao = 22 WHERE Id = 1;
""";
            comando.ExecuteNonQuery();
            transaction.Commit();
        }

        /// <summary>
        /// Adds the same two flags at order level; existing orders get 0.
        /// </summary>
        private static void MigrarParaVersao23(
            Microsoft.Data.Sqlite.SqliteConnection connection)
        {
            using var transaction=connection.BeginTransaction();
            using var comando=connection.CreateCommand();
            comando.Transaction=transaction;
            comando.CommandText="""
ALTER TABLE Pedidos
    ADD COLUMN Brinde INTEGER NOT NULL DEFAULT 0
    CHECK (Brinde IN (0, 1));

ALTER TABLE Pedidos
    ADD COLUMN Inclusao INTEGER NOT NULL DEFAULT 0
    CHECK (Inclusao IN (0, 1));

UPDATE Schema_Versao
   SET Versao = 23
 WHERE Id = 1;
""";
            comando.ExecuteNonQuery();
            transaction.Commit();
        }
    }
}
