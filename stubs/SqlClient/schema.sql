-- Stand-in for the SQL Server web database: the schema a new SQLite file gets (see README.md, "Stand-ins").
-- Only the tables, views (as tables) and columns that the program reads and writes,
-- plus the user and auxiliary-list tables for the web repositories that load them. No rows.
-- Declared types keep SQL Server's names: VARCHAR/NVARCHAR/CHAR have TEXT affinity (codes keep leading
-- zeros) and COLLATE NOCASE (SQL Server compares case-insensitively); DATETIME/DATE, BIT and DECIMAL
-- tell the reader to return DateTime, bool and decimal. Identity columns are INTEGER PRIMARY KEY AUTOINCREMENT.

CREATE TABLE Web_Versao (
    ativo VARCHAR(1) COLLATE NOCASE,
    ultima_sincronizacao DATETIME
);

CREATE TABLE OFF_AnexosConfig (
    Id INT NOT NULL PRIMARY KEY,
    ChaveEnvio VARCHAR(200) COLLATE NOCASE,
    Ativo BIT NOT NULL DEFAULT 0
);

CREATE TABLE Usuarios (
    Usuario VARCHAR(30) COLLATE NOCASE NOT NULL PRIMARY KEY,
    Nome VARCHAR(100) COLLATE NOCASE,
    Senha VARCHAR(32) COLLATE NOCASE,
    Email VARCHAR(200) COLLATE NOCASE,
    Perfil INT,
    Ativo BIT NOT NULL DEFAULT 0,
    CodRepr VARCHAR(3) COLLATE NOCASE
);

CREATE TABLE Web_Representante (
    Codigo VARCHAR(3) COLLATE NOCASE NOT NULL PRIMARY KEY,
    Razao VARCHAR(100) COLLATE NOCASE NOT NULL,
    Ativo BIT NOT NULL DEFAULT 0
);

CREATE TABLE Web_Municipios (
    Codigo VARCHAR(10) COLLATE NOCASE NOT NULL PRIMARY KEY,
    Descricao VARCHAR(100) COLLATE NOCASE,
    Estado VARCHAR(2) COLLATE NOCASE,
    Cod_IBGE VARCHAR(10) COLLATE NOCASE
);

CREATE TABLE Web_Modelos_Pedido (
    Modelo VARCHAR(2) COLLATE NOCASE NOT NULL PRIMARY KEY,
    Descricao VARCHAR(100) COLLATE NOCASE,
    Tip_Ped BIT NOT NULL DEFAULT 0
);

CREATE TABLE Web_Tipos_Venda (
    Tabela VARCHAR(6) COLLATE NOCASE NOT NULL PRIMARY KEY,
    Descricao VARCHAR(100) COLLATE NOCASE
);

CREATE TABLE Web_Condicoes_Pagamento (
    Codigo VARCHAR(6) COLLATE NOCASE NOT NULL PRIMARY KEY,
    Descricao VARCHAR(100) COLLATE NOCASE NOT NULL
);

CREATE TABLE Web_Tipos_Cliente (
    Codigo VARCHAR(6) COLLATE NOCASE NOT NULL PRIMARY KEY,
    Tipo VARCHAR(20) COLLATE NOCASE,
    Descricao VARCHAR(100) COLLATE NOCASE
);

CREATE TABLE Web_Origens_Cliente (
    Codigo VARCHAR(3) COLLATE NOCASE NOT NULL PRIMARY KEY,
    Descricao VARCHAR(100) COLLATE NOCASE NOT NULL
);

CREATE TABLE Web_Cliente (
    CodCli_Web VARCHAR(6) COLLATE NOCASE NOT NULL PRIMARY KEY,
    CodCli_Asix VARCHAR(6) COLLATE NOCASE,
    Razao_Social VARCHAR(100) COLLATE NOCASE,
    Nome_Fantasia VARCHAR(100) COLLATE NOCASE,
    Contato VARCHAR(100) COLLATE NOCASE,
    Fone_01 VARCHAR(20) COLLATE NOCASE,
    Fone_02 VARCHAR(20) COLLATE NOCASE,
    Endereco VARCHAR(100) COLLATE NOCASE,
    Numero VARCHAR(10) COLLATE NOCASE,
    Complemento VARCHAR(100) COLLATE NOCASE,
    Bairro VARCHAR(100) COLLATE NOCASE,
    CEP VARCHAR(9) COLLATE NOCASE,
    Municipio VARCHAR(10) COLLATE NOCASE,
    Estado VARCHAR(2) COLLATE NOCASE,
    Segmento VARCHAR(10) COLLATE NOCASE,
    Tipo_Pessoa VARCHAR(1) COLLATE NOCASE,
    CNPJ VARCHAR(20) COLLATE NOCASE,
    CPF VARCHAR(20) COLLATE NOCASE,
    IE VARCHAR(20) COLLATE NOCASE,
    RG VARCHAR(20) COLLATE NOCASE,
    Insc_Municipal VARCHAR(20) COLLATE NOCASE,
    Insc_ProdRural VARCHAR(20) COLLATE NOCASE,
    Suframa VARCHAR(20) COLLATE NOCASE,
    Data_Aber_Nasc DATE,
    Email VARCHAR(200) COLLATE NOCASE,
    Email_WorkFlow VARCHAR(200) COLLATE NOCASE,
    Status VARCHAR(1) COLLATE NOCASE,
    Liberado BIT,
    usuario VARCHAR(30) COLLATE NOCASE,
    CondPag VARCHAR(6) COLLATE NOCASE,
    ModeloPedVend VARCHAR(2) COLLATE NOCASE,
    TipoVenda VARCHAR(6) COLLATE NOCASE,
    Repres VARCHAR(3) COLLATE NOCASE,
    Observacao NVARCHAR(4000) COLLATE NOCASE,
    Data_Inclusao DATETIME,
    Data_Alteracao DATETIME,
    Data_Ultimo_Pedido DATETIME,
    Tipo_Cliente VARCHAR(6) COLLATE NOCASE,
    Rede_Social VARCHAR(200) COLLATE NOCASE,
    Data_Ultimo_NFe DATETIME,
    Site_Dominio VARCHAR(200) COLLATE NOCASE,
    Origem_Cliente VARCHAR(3) COLLATE NOCASE
);

CREATE TABLE Web_Pedido (
    NumPed_Web VARCHAR(12) COLLATE NOCASE NOT NULL PRIMARY KEY,
    NumPed_Asix VARCHAR(12) COLLATE NOCASE,
    NumLancto_Asix VARCHAR(12) COLLATE NOCASE,
    TipoVenda VARCHAR(6) COLLATE NOCASE,
    Modelo VARCHAR(2) COLLATE NOCASE,
    Codigo_Cliente VARCHAR(6) COLLATE NOCASE,
    Codigo_Representante VARCHAR(3) COLLATE NOCASE,
    SeuPedido VARCHAR(20) COLLATE NOCASE,
    Status VARCHAR(1) COLLATE NOCASE,
    Data_Cadastro DATE,
    CondPag VARCHAR(6) COLLATE NOCASE,
    Vlr_Total DECIMAL(18, 2),
    Vlr_Total_Liquido DECIMAL(18, 2),
    Observacao NVARCHAR(4000) COLLATE NOCASE,
    CobrarFrete BIT,
    Codigo_Empresa VARCHAR(6) COLLATE NOCASE,
    Comprador VARCHAR(100) COLLATE NOCASE,
    Impresso BIT,
    Ped_RY BIT,
    PodeAlterar BIT,
    Encomenda BIT,
    ObsInterna NVARCHAR(4000) COLLATE NOCASE,
    Origem VARCHAR(50) COLLATE NOCASE,
    ObservacaoOld NVARCHAR(4000) COLLATE NOCASE
);

CREATE TABLE Web_ItemPed (
    NumPed_Web VARCHAR(12) COLLATE NOCASE NOT NULL,
    NumPed_Asix VARCHAR(12) COLLATE NOCASE,
    NumLancto_Asix VARCHAR(12) COLLATE NOCASE,
    ItemPed VARCHAR(4) COLLATE NOCASE NOT NULL,
    CodigoProduto VARCHAR(20) COLLATE NOCASE,
    Compl1 VARCHAR(50) COLLATE NOCASE,
    Qtde INT,
    PrVenda_Unitario DECIMAL(18, 2),
    PrVenda_Unitario_Liq DECIMAL(18, 2),
    Porcent_Desconto DECIMAL(18, 2),
    Valor_Item DECIMAL(18, 2),
    Valor_Desconto DECIMAL(18, 2),
    Valor_Item_Liq DECIMAL(18, 2),
    ListaPreco VARCHAR(6) COLLATE NOCASE,
    FretenoItem DECIMAL(18, 2),
    Porcent_Acrescimo DECIMAL(18, 2),
    Valor_Acrescimo DECIMAL(18, 2),
    Porcent_Ipi DECIMAL(18, 2),
    Valor_Ipi DECIMAL(18, 2),
    Marca VARCHAR(50) COLLATE NOCASE,
    PRIMARY KEY (NumPed_Web, ItemPed)
);

CREATE TABLE Web_ListaPV (
    NumPed_Web VARCHAR(12) COLLATE NOCASE NOT NULL,
    NumPed_Asix VARCHAR(12) COLLATE NOCASE,
    NumLancto_Asix VARCHAR(12) COLLATE NOCASE,
    ItemKit VARCHAR(2) COLLATE NOCASE,
    ItemPed VARCHAR(4) COLLATE NOCASE,
    CodProd VARCHAR(20) COLLATE NOCASE,
    Qtd INT,
    Marca VARCHAR(50) COLLATE NOCASE,
    PRIMARY KEY (NumPed_Web, ItemPed, ItemKit)
);

CREATE TABLE OFF_Pedido (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    PedidoUid UNIQUEIDENTIFIER COLLATE NOCASE NOT NULL UNIQUE,
    InstalacaoUid UNIQUEIDENTIFIER COLLATE NOCASE,
    HostComputador VARCHAR(100) COLLATE NOCASE,
    SequenciaLocal INT,
    NumeroLocal VARCHAR(30) COLLATE NOCASE,
    NumPed_Web VARCHAR(12) COLLATE NOCASE,
    GrupoFinalizacao VARCHAR(50) COLLATE NOCASE,
    PedidoOrigemUid UNIQUEIDENTIFIER COLLATE NOCASE,
    CodigoCliente VARCHAR(6) COLLATE NOCASE,
    CodigoRepresentante VARCHAR(3) COLLATE NOCASE,
    CodigoRepresentanteAutenticado VARCHAR(3) COLLATE NOCASE,
    Comprador VARCHAR(100) COLLATE NOCASE,
    UsuarioAutenticado VARCHAR(30) COLLATE NOCASE,
    UsuarioOperacao VARCHAR(30) COLLATE NOCASE,
    ModeloPedido VARCHAR(2) COLLATE NOCASE,
    TabelaCodigo VARCHAR(6) COLLATE NOCASE,
    TabelaPercentual DECIMAL(18, 4),
    FormaPagamento VARCHAR(6) COLLATE NOCASE,
    CondPag VARCHAR(6) COLLATE NOCASE,
    DescontoPercentual DECIMAL(18, 4),
    Observacao NVARCHAR(4000) COLLATE NOCASE,
    BaixoTeor BIT,
    PedidoEspecial BIT,
    Brinde BIT,
    Inclusao BIT,
    PedidoCopiado BIT,
    TratativaFinanceira VARCHAR(50) COLLATE NOCASE,
    FinanceiroSnapshot NVARCHAR(4000) COLLATE NOCASE,
    ValorBruto DECIMAL(18, 2),
    ValorDesconto DECIMAL(18, 2),
    ValorTotalSemIpi DECIMAL(18, 2),
    ValorIpi DECIMAL(18, 2),
    ValorTotalComIpi DECIMAL(18, 2),
    Status VARCHAR(20) COLLATE NOCASE,
    DataCriacaoLocal DATETIME,
    DataFinalizacaoLocal DATETIME,
    DataTransmissao DATETIME,
    DataAlteracao DATETIME,
    VersaoOFF VARCHAR(30) COLLATE NOCASE
);

CREATE TABLE OFF_PedidoItem (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    PedidoId BIGINT NOT NULL,
    Sequencia INT,
    ItemDigitado VARCHAR(20) COLLATE NOCASE,
    ReferenciaNormal VARCHAR(20) COLLATE NOCASE,
    ReferenciaBaixoTeor VARCHAR(20) COLLATE NOCASE,
    ReferenciaUtilizada VARCHAR(20) COLLATE NOCASE,
    Colecao VARCHAR(50) COLLATE NOCASE,
    CodTer VARCHAR(20) COLLATE NOCASE,
    Marca VARCHAR(50) COLLATE NOCASE,
    Promocao BIT,
    Outlet BIT,
    Quantidade INT,
    PrecoBaseNormal DECIMAL(18, 4),
    PrecoBaseBaixoTeor DECIMAL(18, 4),
    PrecoBaseUtilizado DECIMAL(18, 4),
    TabelaPercentual DECIMAL(18, 4),
    ValorAcrescimo DECIMAL(18, 4),
    PrecoUnitario DECIMAL(18, 4),
    ValorBruto DECIMAL(18, 2),
    DescontoPercentual DECIMAL(18, 4),
    ValorDesconto DECIMAL(18, 2),
    ValorSemIpi DECIMAL(18, 2),
    PercentualIpi DECIMAL(18, 4),
    ValorIpi DECIMAL(18, 2),
    ValorTotal DECIMAL(18, 2)
);

CREATE TABLE OFF_PedidoItemDetalhe (
    PedidoItemId BIGINT NOT NULL,
    Sequencia INT,
    Produto VARCHAR(20) COLLATE NOCASE,
    ReferenciaNormal VARCHAR(20) COLLATE NOCASE,
    ReferenciaBaixoTeor VARCHAR(20) COLLATE NOCASE,
    ReferenciaUtilizada VARCHAR(20) COLLATE NOCASE,
    Banho VARCHAR(50) COLLATE NOCASE,
    CodBanho VARCHAR(10) COLLATE NOCASE,
    Tamanho VARCHAR(50) COLLATE NOCASE,
    Acabamento VARCHAR(50) COLLATE NOCASE,
    CodTer VARCHAR(20) COLLATE NOCASE,
    Marca VARCHAR(50) COLLATE NOCASE,
    Promocao BIT,
    Outlet BIT,
    Peso DECIMAL(18, 3),
    Quantidade INT,
    PrecoBaseNormal DECIMAL(18, 4),
    PrecoBaseBaixoTeor DECIMAL(18, 4),
    PrecoBaseUtilizado DECIMAL(18, 4)
);

CREATE TABLE OFF_Pedido_PA (
    Numero INTEGER PRIMARY KEY AUTOINCREMENT,
    Id UNIQUEIDENTIFIER COLLATE NOCASE NOT NULL UNIQUE,
    CodigoCliente VARCHAR(6) COLLATE NOCASE,
    Cliente VARCHAR(100) COLLATE NOCASE,
    Representante VARCHAR(3) COLLATE NOCASE,
    Usuario VARCHAR(30) COLLATE NOCASE,
    CriadoEm DATETIME,
    Total DECIMAL(18, 2),
    Dados NVARCHAR COLLATE NOCASE,
    HashConteudo VARCHAR(64) COLLATE NOCASE,
    Pdf VARBINARY,
    ConcluidoEm DATETIME,
    ConcluidoPor VARCHAR(30) COLLATE NOCASE
);

CREATE TABLE OFF_ItemPed_PA (
    Numero BIGINT NOT NULL,
    Linha INT NOT NULL,
    Codigo VARCHAR(50) COLLATE NOCASE,
    Descricao VARCHAR(200) COLLATE NOCASE,
    Unidade VARCHAR(10) COLLATE NOCASE,
    Quantidade DECIMAL(18, 3),
    Preco DECIMAL(18, 2),
    Total DECIMAL(18, 2),
    PRIMARY KEY (Numero, Linha)
);

CREATE TABLE OFF_Email (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    PedidoId BIGINT NOT NULL,
    Tipo VARCHAR(20) COLLATE NOCASE,
    Documento VARCHAR(30) COLLATE NOCASE,
    EmailClienteOriginal VARCHAR(200) COLLATE NOCASE,
    EmailRepresentanteOriginal VARCHAR(200) COLLATE NOCASE,
    ParaEnvio VARCHAR(500) COLLATE NOCASE,
    CcEnvio VARCHAR(500) COLLATE NOCASE,
    ReplyToEnvio VARCHAR(200) COLLATE NOCASE,
    Assunto NVARCHAR(300) COLLATE NOCASE,
    CorpoHtml NVARCHAR COLLATE NOCASE,
    ModoTeste BIT,
    Status VARCHAR(20) COLLATE NOCASE,
    Tentativas INT NOT NULL DEFAULT 0,
    UltimaTentativa DATETIME,
    ProximaTentativa DATETIME,
    UltimoErro NVARCHAR COLLATE NOCASE,
    TokenProcessamento UNIQUEIDENTIFIER COLLATE NOCASE,
    HostProcessamento VARCHAR(100) COLLATE NOCASE,
    BloqueadoAte DATETIME,
    DataEnvio DATETIME,
    DataAlteracao DATETIME
);

CREATE TABLE OFF_EmailAnexo (
    EmailId BIGINT NOT NULL,
    NomeArquivo NVARCHAR(260) COLLATE NOCASE,
    TipoConteudo VARCHAR(100) COLLATE NOCASE,
    Conteudo VARBINARY,
    Tamanho BIGINT,
    HashSha256 CHAR(64) COLLATE NOCASE
);

CREATE TABLE OFF_Aviso (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Titulo NVARCHAR(150) COLLATE NOCASE NOT NULL,
    Mensagem NVARCHAR COLLATE NOCASE NOT NULL,
    CodRepr VARCHAR(3) COLLATE NOCASE,
    Prioridade TINYINT NOT NULL,
    DataInicio DATETIME NOT NULL,
    DataFim DATETIME,
    Ativo BIT NOT NULL,
    DataAlteracao DATETIME NOT NULL,
    MensagemRtf NVARCHAR COLLATE NOCASE
);

CREATE TABLE OFF_CatalogoOportunidade (
    Categoria VARCHAR(50) COLLATE NOCASE NOT NULL PRIMARY KEY,
    Ativo BIT NOT NULL,
    Pacote VARBINARY,
    HashConteudo CHAR(64) COLLATE NOCASE,
    AlteradoEm DATETIME,
    AlteradoPor VARCHAR(30) COLLATE NOCASE
);

-- Views of the real database, kept here as tables that tries and tests fill.
CREATE TABLE VW_OFF_PARC_REC_VENC (
    Cliente VARCHAR(6) COLLATE NOCASE,
    Cliente_Origem VARCHAR(6) COLLATE NOCASE,
    Origem_Base VARCHAR(20) COLLATE NOCASE,
    Razao VARCHAR(100) COLLATE NOCASE,
    Repres VARCHAR(3) COLLATE NOCASE,
    Banco VARCHAR(50) COLLATE NOCASE,
    Documento VARCHAR(20) COLLATE NOCASE,
    Parcela VARCHAR(4) COLLATE NOCASE,
    Vencimento DATETIME,
    Situacao VARCHAR(30) COLLATE NOCASE,
    Valor_Parcela DECIMAL(18, 2),
    Valor_Pago DECIMAL(18, 2),
    Valor_Em_Aberto DECIMAL(18, 2),
    Data_Atualizacao DATETIME
);

CREATE TABLE VW_OFF_PRODUTOS (
    Item VARCHAR(20) COLLATE NOCASE,
    Produto VARCHAR(20) COLLATE NOCASE,
    Referencia VARCHAR(20) COLLATE NOCASE,
    Colecao VARCHAR(50) COLLATE NOCASE,
    Obsoleto BIT,
    Banho VARCHAR(50) COLLATE NOCASE,
    Tamanho VARCHAR(50) COLLATE NOCASE,
    Acabamento VARCHAR(50) COLLATE NOCASE,
    CodTer VARCHAR(20) COLLATE NOCASE,
    Preco DECIMAL(18, 4),
    CodBanho VARCHAR(10) COLLATE NOCASE,
    Agrupador VARCHAR(50) COLLATE NOCASE,
    Peso DECIMAL(18, 3),
    Marca VARCHAR(50) COLLATE NOCASE,
    Promocao BIT
);

CREATE TABLE VW_OFF_PRODUTOS_OPORTUNIDADES (
    Item VARCHAR(20) COLLATE NOCASE,
    Produto VARCHAR(20) COLLATE NOCASE,
    Referencia VARCHAR(20) COLLATE NOCASE,
    Colecao VARCHAR(50) COLLATE NOCASE,
    Obsoleto BIT,
    Banho VARCHAR(50) COLLATE NOCASE,
    Tamanho VARCHAR(50) COLLATE NOCASE,
    Acabamento VARCHAR(50) COLLATE NOCASE,
    CodTer VARCHAR(20) COLLATE NOCASE,
    Preco DECIMAL(18, 4),
    CodBanho VARCHAR(10) COLLATE NOCASE,
    Agrupador VARCHAR(50) COLLATE NOCASE,
    Peso DECIMAL(18, 3),
    Marca VARCHAR(50) COLLATE NOCASE,
    Promocao BIT,
    Outlet BIT NOT NULL DEFAULT 0,
    UltimaColecao BIT NOT NULL DEFAULT 1
);
