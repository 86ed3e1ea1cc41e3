-- Database of alvoFen and evdeTix (SQL Server): the tables and columns both programs use,
-- the unique keys their insert-then-update fallbacks rely on, and the two stored procedures.

CREATE TABLE tbEmpresas (
    id_empresa int NOT NULL PRIMARY KEY,
    descricao varchar(100),
    endereco varchar(100),
    cidade varchar(50),
    uf varchar(2),
    cnpj varchar(20),
    cei varchar(20),
    hverao_ini datetime,
    hverao_fim datetime
);

CREATE TABLE tbBloq (
    id_bloq int NOT NULL PRIMARY KEY,
    id_gbloq int,
    id_modelo int,
    ip varchar(15),
    portaip int,
    host varchar(100),
    endereco varchar(100),
    descricao varchar(100),
    rep_serie varchar(17),
    rep_cpf varchar(14),
    bloq_senhas int,
    id_empresa int,
    st_bloq int,
    program varchar(50),
    rate int,
    stpass bit,
    md_fmtl1 varchar(50),
    md_fmtl2 varchar(50),
    md_teclado int,
    md_b1pn int,
    ult_nsr varchar(9)
);

CREATE TABLE tbCMDBloq (
    id_bloq int NOT NULL PRIMARY KEY,
    comando int,
    data datetime,
    status int,
    param1 bigint,
    param2 varchar(255),
    codret int,
    msgret varchar(255)
);

CREATE TABLE tbTransfBloq (
    id_transf int NOT NULL,
    id_bloq int NOT NULL,
    data_ini datetime,
    data_fim datetime
);

CREATE TABLE tbPass (
    id_pass int NOT NULL PRIMARY KEY,
    nome varchar(100),
    id_colab int,
    tipo varchar(10),
    inativo bit,
    senha int,
    codass varchar(20),
    cracha bigint,
    provisorio bigint,
    prov_ini datetime,
    prov_fim datetime,
    vip bit,
    g_bloq varchar(255)
);

CREATE TABLE tbFunc (
    id_pass int NOT NULL PRIMARY KEY,
    doc_cpf varchar(14),
    doc_pis varchar(12),
    nivel int,
    regime int,
    dtdemissao datetime
);

CREATE TABLE tbDigitais (
    id_pass int NOT NULL,
    formato int NOT NULL,
    ordem int NOT NULL,
    qualidade int,
    digital varchar(max),
    digital_ex varchar(max),
    dedo int,
    CONSTRAINT UQ_tbDigitais UNIQUE (id_pass, formato, ordem)
);

CREATE TABLE tbEnvDigi (
    id_bloq int NOT NULL,
    id_pass int NOT NULL,
    data datetime,
    tipo_envio int,
    CONSTRAINT UQ_tbEnvDigi UNIQUE (id_bloq, id_pass)
);

CREATE TABLE tbIncDigi (
    id_pass int NOT NULL,
    id_bloq int NOT NULL,
    data datetime DEFAULT getdate()
);

CREATE TABLE tbFunBloq (
    id_bloq int NOT NULL,
    data datetime,
    excluir bit,
    id_pass int,
    nome varchar(100),
    nivel varchar(20),
    cracha varchar(50),
    pis varchar(12)
);

CREATE TABLE tbBkpBmp (
    doc_cpf varchar(14) NOT NULL,
    ordem int NOT NULL,
    bmp varbinary(max),
    width int,
    height int,
    data datetime,
    id_pass int,
    CONSTRAINT UQ_tbBkpBmp UNIQUE (doc_cpf, ordem)
);

CREATE TABLE tbBkpDigi (
    doc_cpf varchar(14) NOT NULL,
    formato int NOT NULL,
    ordem int NOT NULL,
    digital varchar(max),
    digital_ex varchar(max),
    id_pass int,
    data datetime,
    qualidade int,
    dedo int,
    CONSTRAINT UQ_tbBkpDigi UNIQUE (doc_cpf, formato, ordem)
);

CREATE TABLE tbAFD (
    id_afd int NOT NULL PRIMARY KEY,
    perini datetime,
    perfim datetime,
    marcini datetime,
    marcfim datetime,
    data datetime,
    afd01 varchar(9),
    afd02 varchar(1),
    afd03 varchar(1),
    afd04 varchar(14),
    afd05 varchar(12),
    afd06 varchar(150),
    afd07 varchar(17),
    afd08 varchar(8),
    afd09 varchar(8),
    afd10 varchar(8),
    afd11 varchar(4),
    tr01 varchar(9),
    tr02 varchar(9),
    tr03 varchar(9),
    tr04 varchar(9),
    tr05 varchar(9),
    tr06 varchar(1),
    cksum varchar(255)
);

CREATE TABLE tbRAFD (
    id_rafd int NOT NULL PRIMARY KEY,
    data datetime,
    arquivo varchar(255),
    cnpj varchar(14),
    rep varchar(17),
    id_empresa int,
    id_afd int,
    marcini datetime,
    marcfim datetime,
    regs_r2 int,
    regs_r3 int,
    regs_r4 int,
    regs_r5 int,
    falta_cad bit,
    importado int,
    layout varchar(20)
);

CREATE TABLE tbRAFD_Alerta (
    id_rafd int NOT NULL,
    data datetime,
    linha int,
    tipo_alerta int,
    falta_cad bit,
    alerta varchar(500)
);

-- Punches (AFD type 3 records): one per clock serial and NSR.
CREATE TABLE tbAFDR3 (
    rep varchar(17) NOT NULL,
    r301 varchar(9) NOT NULL,
    id_bloq int,
    id_afd int,
    id_modelo int,
    cnpj varchar(14),
    id_empresa int,
    marc datetime,
    data datetime,
    r302 varchar(1),
    r303 varchar(8),
    r304 varchar(4),
    r305 varchar(12),
    cksum varchar(255),
    id_pass int,
    CONSTRAINT UQ_tbAFDR3 UNIQUE (rep, r301)
);

CREATE TABLE tbAFDLog (
    rep varchar(17),
    nsr varchar(9),
    data datetime,
    tipo int,
    acao int,
    info varchar(255)
);

-- Status rows of the clocks, written by P_INFO_BLOQ.
CREATE TABLE tbInfoBloq (
    id_bloq int NOT NULL,
    descricao varchar(50),
    tipo_info int,
    valor int,
    desc_valor varchar(100),
    m_persiste int,
    m_validade int,
    data datetime
);

-- Operators checked by the login forms of both programs.
CREATE TABLE tbOperador (
    login varchar(50) NOT NULL PRIMARY KEY,
    senha varchar(50),
    inativo bit
);

-- Running copies of alvoFen (one per instance name).
CREATE TABLE tbSisExec (
    instancia varchar(50) NOT NULL,
    maquina varchar(100) NOT NULL,
    pid int NOT NULL,
    dt_inicio datetime,
    dt_atualiz datetime
);
GO

-- Stores a punch once per clock serial and NSR; returns marc_nova (1 when new) and the id_pass
-- of the person with that PIS (0 when there is none).
CREATE PROCEDURE INSERE_MOVPTO
    @id_bloq int, @id_afd int, @id_modelo int, @rep varchar(17), @cnpj varchar(14), @id_empresa int,
    @marc datetime, @data datetime, @r301 varchar(9), @r302 varchar(1), @r303 varchar(8), @r304 varchar(4),
    @r305 varchar(12), @cksum varchar(255)
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO tbAFDR3 (rep, r301, id_bloq, id_afd, id_modelo, cnpj, id_empresa, marc, data, r302, r303, r304, r305, cksum, id_pass)
    SELECT @rep, @r301, @id_bloq, @id_afd, @id_modelo, @cnpj, @id_empresa, @marc, @data, @r302, @r303, @r304, @r305, @cksum,
        isnull((SELECT TOP 1 f.id_pass FROM tbFunc f WHERE RIGHT('000000000000' + LTRIM(f.doc_pis), 12) = RIGHT('000000000000' + @r305, 12) ORDER BY f.id_pass DESC), 0)
    WHERE NOT EXISTS (SELECT r.r301 FROM tbAFDR3 r WHERE r.rep = @rep AND r.r301 = @r301);
    SELECT CASE WHEN @@ROWCOUNT > 0 THEN 1 ELSE 0 END AS marc_nova,
        isnull((SELECT TOP 1 f.id_pass FROM tbFunc f WHERE RIGHT('000000000000' + LTRIM(f.doc_pis), 12) = RIGHT('000000000000' + @r305, 12) ORDER BY f.id_pass DESC), 0) AS id_pass;
END
GO

-- Records a clock's status row; with @reset = 1 the earlier rows with the same descricao go first.
CREATE PROCEDURE P_INFO_BLOQ
    @id_bloq int, @descricao varchar(50), @tipo_info int, @valor int, @desc_valor varchar(100),
    @reset bit, @m_persiste int, @m_validade int
AS
BEGIN
    SET NOCOUNT ON;
    DELETE FROM tbInfoBloq WHERE id_bloq = @id_bloq AND descricao = @descricao AND @reset = 1;
    INSERT INTO tbInfoBloq (id_bloq, descricao, tipo_info, valor, desc_valor, m_persiste, m_validade, data)
    VALUES (@id_bloq, @descricao, @tipo_info, @valor, @desc_valor, @m_persiste, @m_validade, getdate());
END
GO
