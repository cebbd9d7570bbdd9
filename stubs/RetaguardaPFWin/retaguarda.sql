/*
 * Stand-in for the database of the back office (PFWin), another program: the back-office tables that
 * the replication reads and writes and that none of the replicator's own scripts creates, in the columns
 * it uses (types as its readers take them: Field<short> SMALLINT, Field<int> INTEGER, Field<decimal>
 * NUMERIC, Field<DateTime> TIMESTAMP, text VARCHAR). The tests create a Firebird database with this
 * schema (tests/BancoRetaguardaTeste.cs); the replication's own tables and triggers there (SCRIPT_CFWIN,
 * the REPLICACAO_CFWIN queue, the combo tables, CONTR_ENCERRANTES_PAF) come from the replicator's scripts
 * (020 src/ScriptsPFWin), run as it runs them. Optional tables that the queries only join when they exist
 * (ALIQUOTAS_FCP_DESTINO, ALIQUOTAS_EFETIVAS, ...) are left out, so the queries take their plain form.
 */

/* Empresas; CF_WINDOWS marca as que usam o CFWin (o Replicador marca a sua na carga inicial) */
CREATE TABLE EMPRESA (
    EMPRESA_ID                     INTEGER NOT NULL PRIMARY KEY,
    NOM_EMPRESA                    VARCHAR(100),
    UF                             CHAR(2),
    CF_WINDOWS                     SMALLINT,
    FANTASIA                       VARCHAR(60),
    SIGLA                          VARCHAR(10),
    NUM_CNPJ                       VARCHAR(18),
    NUM_IE                         VARCHAR(20),
    NUM_IM                         VARCHAR(20),
    ENDERECO                       VARCHAR(60),
    COMPLEMENTO                    VARCHAR(60),
    BAIRRO                         VARCHAR(40),
    CEP                            INTEGER,
    CX_POSTAL                      VARCHAR(10),
    CIDADE_ID                      INTEGER,
    LOGO                           BLOB,
    FUNCAO                         VARCHAR(30),
    EMAIL                          VARCHAR(100),
    CONTATO                        VARCHAR(40),
    SITE                           VARCHAR(100),
    TEL_CONTATO                    VARCHAR(20),
    TEL_COMERCIAL                  VARCHAR(20),
    TEL_CELULAR                    VARCHAR(20),
    TEL_FAX                        VARCHAR(20),
    PER_ISS                        NUMERIC(15,2),
    BANDEIRA                       VARCHAR(30),
    CAE                            VARCHAR(20),
    CNAE                           VARCHAR(20),
    SN_ATIVO                       SMALLINT,
    SN_LANC_BANCARIO_MATRIZ        CHAR(1),
    MODO_OPERACAO_BANCO_DADOS      VARCHAR(10),
    TIPO_EMPRESA                   VARCHAR(10),
    COD_BARRAS                     VARCHAR(20),
    NUM_ESTABELECIMENTO            INTEGER,
    REGIME_ESPECIAL_TRIBUT_ISSQN   INTEGER,
    NOME_CONTADOR                  VARCHAR(60),
    CPF_CONTADOR                   VARCHAR(14),
    CRC_CONTADOR                   VARCHAR(20),
    EMAIL_CONTADOR                 VARCHAR(100),
    TEL_CONTADOR                   VARCHAR(20),
    BAIRRO_CONTADOR                VARCHAR(40),
    CIDADE_ID_CONTADOR             INTEGER,
    DAT_INCLUIDO                   TIMESTAMP,
    DAT_ALTERADO                   TIMESTAMP
);

/* Usuarios do PFWin; o teste de conexao do Replicador le o primeiro (SELECT FIRST 1 USUARIO_ID FROM USUARIO) */
CREATE TABLE USUARIO (
    USUARIO_ID                     INTEGER NOT NULL PRIMARY KEY
);

/* Cadastros que o Replicador le (RetaguardaCaixa.ObterInstrucao) e grava no caixa */
CREATE TABLE BANCO (
    BANCO_ID  INTEGER NOT NULL PRIMARY KEY,
    NOM_BANCO VARCHAR(50) NOT NULL
);

CREATE TABLE COMBUSTIVEL (
    COMBUSTIVEL_ID                 SMALLINT,
    DESCRICAO                      VARCHAR(100),
    ABREVIACAO                     VARCHAR(100),
    CODNOME                        VARCHAR(100),
    TIPO_COMBUSTIVEL_ID            INTEGER,
    ORDEM                          SMALLINT,
    SN_LMC                         SMALLINT,
    CODIGO_DOS                     VARCHAR(100),
    SECRETARIA_FAZENDA             SMALLINT,
    COD_TICKETCAR                  INTEGER,
    FOLHAMATIC_EFISCAL_CI          VARCHAR(100),
    LOGIX_COMBUSTIVEL_ID           INTEGER,
    CT                             SMALLINT,
    CTO                            SMALLINT,
    CODIGO_NCM                     VARCHAR(100),
    COD_TICKET_TEF                 INTEGER,
    CODIGO_ANP                     VARCHAR(100),
    DESC_ANP                       VARCHAR(100),
    CST_PIS_COFINS                 SMALLINT,
    CODIGO_CEST                    VARCHAR(100),
    CONTA_ID_CREDITO_REVENDA       INTEGER,
    CONTA_ID_CREDITO_CONSUMO       INTEGER
);

CREATE TABLE PRODUTO_NIVEL1 (
    PRODUTO_NIVEL1_ID              INTEGER,
    DESCRICAO                      VARCHAR(100),
    TIPO                           VARCHAR(100),
    COD_TICKET_TEF                 INTEGER,
    SN_LUBRIFICANTE                SMALLINT,
    COD_VALECARD                   INTEGER,
    SN_ADITIVO_REAGENTE            SMALLINT
);

CREATE TABLE SERVICO_NIVEL1 (
    SERVICO_NIVEL1_ID              INTEGER,
    DESCRICAO                      VARCHAR(100),
    CONTA_ID_CREDITO               INTEGER
);

CREATE TABLE PRODUTO_NIVEL2 (
    PRODUTO_NIVEL2_ID              INTEGER,
    PRODUTO_NIVEL1_ID              INTEGER,
    DESCRICAO                      VARCHAR(100),
    EXIGIR_LEITURA_COD_BARRAS      SMALLINT,
    BLOQUEAR_VENDA_CARTAO_CRED_PDV SMALLINT,
    BLOQUEAR_VENDA_CARTAO_DEB_PDV  SMALLINT,
    BLOQUEAR_VENDA_CARTAO_PARCELADA SMALLINT,
    CONTA_ID_CREDITO_REVENDA       INTEGER,
    CONTA_ID_CREDITO_CONSUMO       INTEGER,
    CONTA_ID_CREDITO_ATIVO         INTEGER,
    CONTA_ID_CREDITO_CESTA         INTEGER
);

CREATE TABLE FILA_PRODUCAO_PRODUTO_NIVEL2 (
    EMPRESA_ID                     INTEGER,
    PRODUTO_NIVEL2_ID              INTEGER,
    FILA_PRODUCAO_ID               INTEGER
);

CREATE TABLE PRODUTO_EMPRESA (
    EMPRESA_ID                     INTEGER,
    PRODUTO_ID                     INTEGER,
    VAL_COMISSAO                   NUMERIC(15,4),
    PER_COMISSAO                   NUMERIC(15,4),
    PRC_CUSTO                      NUMERIC(15,4),
    PRC_CUSTO_INICIAL              NUMERIC(15,4),
    PRC_VEN_VISTA                  NUMERIC(15,4),
    PRC_VEN_PRAZO                  NUMERIC(15,4),
    PRC_VEN_PROMOCAO               NUMERIC(15,4),
    QTD_ESTOQUE                    NUMERIC(15,4),
    QTD_MINIMA                     NUMERIC(15,4),
    MARKUP                         NUMERIC(15,4),
    SN_ATIVO                       SMALLINT,
    CFWIN_DATA_VIGENCIA            TIMESTAMP,
    CFWIN_TURNO_ID_VIGENCIA        SMALLINT
);

CREATE TABLE PRODUTO (
    PRODUTO_ID                     INTEGER,
    PRODUTO_NIVEL2_ID              INTEGER,
    DESCRICAO                      VARCHAR(100),
    DESC_ABREVIADO                 VARCHAR(100),
    UND_VENDA                      INTEGER,
    UND_MEDIDA                     INTEGER,
    QTD_EMBALAGEM                  NUMERIC(15,4),
    QTD_CAIXA                      NUMERIC(15,4),
    CT                             SMALLINT,
    CTO                            SMALLINT,
    FOTO                           VARCHAR(100),
    CODIGO_NCM                     VARCHAR(100),
    OBSERVACAO                     VARCHAR(100),
    SN_QUANTIDADE_FRACIONARIA      VARCHAR(100),
    SN_COMPONENTE                  VARCHAR(100),
    TIPO_COMPONENTE                VARCHAR(100),
    CST_PIS_COFINS                 SMALLINT,
    CODIGO_ANP                     VARCHAR(100),
    CODIGO_CEST                    VARCHAR(100),
    PER_GLP                        NUMERIC(15,4),
    PER_GLGNN                      NUMERIC(15,4),
    PER_GLGNI                      NUMERIC(15,4),
    QTDE_TRIB_VENDA                NUMERIC(15,4),
    UND_TRIB_VENDA                 INTEGER,
    UND_COMERCIAL_VENDA            INTEGER,
    QTDE_COMERCIAL_VENDA           NUMERIC(15,4)
);

CREATE TABLE ALIQUOTA_PRODUTO_UF (
    UF                             CHAR(2),
    PRODUTO_ID                     INTEGER,
    PER_ALIQUOTA                   NUMERIC(15,4),
    RED_ICMS                       NUMERIC(15,4)
);

CREATE TABLE PRM_ATR_LOGICO_PRODUTO (
    EMPRESA_ID                     INTEGER,
    PRM_ATR_LOGICO_ID              INTEGER,
    PRODUTO_ID                     INTEGER,
    VALOR                          VARCHAR(100)
);

CREATE TABLE PRAZO (
    PRAZO_ID                       INTEGER,
    DESCRICAO                      VARCHAR(100),
    TIPO_FECHAMENTO                INTEGER,
    DIA_1                          SMALLINT,
    DIA_2                          SMALLINT,
    DIA_3                          SMALLINT,
    SN_FECHAMENTO                  SMALLINT,
    TIPO_PRECO                     VARCHAR(100),
    SIGLA                          VARCHAR(100),
    SUB_TIPO_PRAZO_ID              INTEGER
);

CREATE TABLE GRUPO_PRECO (
    EMPRESA_ID                     INTEGER,
    GRUPO_PRECO_ID                 INTEGER,
    DESCRICAO                      VARCHAR(100)
);

CREATE TABLE PESSOA (
    EMPRESA_PESSOA_ID              INTEGER,
    PESSOA_ID                      INTEGER,
    CLASSE                         CHAR(1),
    CODIGO                         INTEGER,
    NOME                           VARCHAR(100),
    TIPO_PESSOA                    CHAR(1),
    NUM_CPF_CNPJ                   VARCHAR(100),
    NUM_RG                         VARCHAR(100),
    CONTRIBUINTE_ICMS              SMALLINT,
    PRAZO_ID                       INTEGER,
    GRUPO_PRECO_ID                 INTEGER,
    SN_ATIVO                       SMALLINT,
    OBS                            VARCHAR(100),
    MENSAGEM_OPERADOR              VARCHAR(100),
    DAT_INCLUIDO                   TIMESTAMP,
    DAT_ALTERADO                   TIMESTAMP
);

CREATE TABLE RESTR_CLIENTE_ABAST (
    EMPRESA_ID                     INTEGER,
    EMPRESA_PESSOA_ID              INTEGER,
    PESSOA_ID                      INTEGER,
    RESTR_CLIENTE_ABAST_ID         INTEGER
);

CREATE TABLE PESSOA_PF (
    PESSOA_ID                      INTEGER,
    EMPRESA_PESSOA_ID              INTEGER,
    SEXO                           VARCHAR(100),
    FOTO                           BLOB,
    DAT_NASCIMENTO                 TIMESTAMP
);

CREATE TABLE PESSOA_PJ (
    PESSOA_ID                      INTEGER,
    EMPRESA_PESSOA_ID              INTEGER,
    NUM_IM                         VARCHAR(100),
    NOM_FANTASIA                   VARCHAR(100),
    DAT_FUNDACAO                   TIMESTAMP,
    PORTE                          VARCHAR(100)
);

CREATE TABLE FUNCIONARIO (
    PESSOA_ID                      INTEGER,
    EMPRESA_PESSOA_ID              INTEGER,
    DAT_ADMISSAO                   TIMESTAMP,
    DAT_SAIDA                      TIMESTAMP,
    CARGO                          VARCHAR(100),
    FUNCAO                         VARCHAR(100),
    NUM_CARTRAB                    VARCHAR(100),
    SENHA_VENDA                    VARCHAR(100),
    PDV_ID                         SMALLINT,
    TURNO_ID                       SMALLINT,
    NIVEL_ACESSO                   VARCHAR(100)
);

CREATE TABLE CONVENIADO (
    CONVENIADO_PESSOA_ID           INTEGER,
    CONVENIADO_EMPRESA_ID          INTEGER,
    CONVENIADOR_PESSOA_ID          INTEGER,
    MATRICULA                      VARCHAR(100)
);

CREATE TABLE PRM_ATR_LOGICO (
    PRM_ATR_LOGICO_ID              INTEGER,
    NOM_PRM                        VARCHAR(100),
    TIPO_ENTIDADE                  VARCHAR(100),
    TIPO_CLASSE_PESSOA             SMALLINT,
    TIPO_DADO                      VARCHAR(100),
    VALOR_PADRAO                   VARCHAR(100),
    ORDEM                          SMALLINT
);

CREATE TABLE PRM_ATR_LOGICO_PESSOA (
    PESSOA_ID                      INTEGER,
    EMPRESA_PESSOA_ID              INTEGER,
    PRM_ATR_LOGICO_ID              INTEGER,
    VALOR                          VARCHAR(100)
);

CREATE TABLE TIPO_TANQUE (
    TIPO_TANQUE_ID                 SMALLINT,
    DESCRICAO                      VARCHAR(100),
    CAPACIDADE                     NUMERIC(15,4)
);

CREATE TABLE LEITURA_TIPO_TANQUE (
    LEITURA_TIPO_TANQUE_ID         INTEGER,
    TIPO_TANQUE_ID                 INTEGER,
    CM_LIDOS                       NUMERIC(15,4),
    QTD_LITROS                     NUMERIC(15,4),
    LITRO_MM                       NUMERIC(15,4)
);

CREATE TABLE TANQUE (
    EMPRESA_ID                     INTEGER,
    TANQUE_ID                      SMALLINT,
    TIPO_TANQUE_ID                 SMALLINT,
    COMBUSTIVEL_ID                 SMALLINT,
    COD_AUTOMACAO                  VARCHAR(100),
    SN_LEITURA_ESPECIFICA          SMALLINT,
    LASTRO                         NUMERIC(15,4),
    DAT_MOVIMENTO_VIG              TIMESTAMP,
    TURNO_ID_VIG                   SMALLINT,
    DAT_MOVIMENTO_EXCL             TIMESTAMP,
    TURNO_ID_EXCL                  SMALLINT,
    PRODUTO_ID                     INTEGER
);

CREATE TABLE LEITURA_TANQUE (
    EMPRESA_ID                     INTEGER,
    LEITURA_TANQUE_ID              INTEGER,
    TANQUE_ID                      INTEGER,
    CM_LIDOS                       NUMERIC(15,4),
    QTD_LITROS                     NUMERIC(15,4),
    LITRO_MM                       NUMERIC(15,4)
);

CREATE TABLE COBERTURA (
    EMPRESA_ID                     INTEGER,
    COBERTURA_ID                   SMALLINT,
    DESCRICAO                      VARCHAR(100)
);

CREATE TABLE BICO (
    EMPRESA_ID                     INTEGER,
    BICO_ID                        SMALLINT,
    TANQUE_ID                      SMALLINT,
    ENC_ABERTURA_LTS               NUMERIC(15,4),
    ENC_ABERTURA_VAL               NUMERIC(15,4),
    PRECISAO_ENC                   VARCHAR(100),
    ATM_PULSOS                     NUMERIC(15,4),
    ATM_PONTO                      VARCHAR(100),
    ATM_BICO                       SMALLINT,
    ATM_BOMBA                      VARCHAR(100),
    ATM_POSICAO_ABASTECIMENTO      SMALLINT,
    ATM_COD_LEITOR                 VARCHAR(100),
    SN_BICO_FORA                   VARCHAR(100),
    SN_MUDANCA_PRECO               VARCHAR(100),
    CASAS_CONVERSAO_LTS            INTEGER,
    DAT_MOVIMENTO_VIG              TIMESTAMP,
    TURNO_ID_VIG                   SMALLINT,
    DAT_MOVIMENTO_EXCL             TIMESTAMP,
    TURNO_ID_EXCL                  SMALLINT,
    TIPO_VENDA_ID                  INTEGER,
    DAT_INCLUSAO                   TIMESTAMP,
    COBERTURA_ID                   SMALLINT,
    BOMBA_ID                       SMALLINT
);

CREATE TABLE VEICULO (
    PESSOA_ID                      INTEGER,
    EMPRESA_PESSOA_ID              INTEGER,
    PLACA_ID                       VARCHAR(7),
    UF                             CHAR(2),
    MARCA                          VARCHAR(100),
    ANO                            SMALLINT,
    NUM_FROTA                      VARCHAR(100),
    ULTIMO_KM                      NUMERIC(15,2),
    MENSAGEM_OPERADOR              VARCHAR(100),
    DAT_INCLUIDO                   TIMESTAMP,
    DAT_ALTERADO                   TIMESTAMP
);

CREATE TABLE VEICULO_TIPO_COM (
    PLACA_ID                       VARCHAR(7),
    TIPO_COMBUSTIVEL_ID            INTEGER,
    CAPACIDADE                     INTEGER,
    COMB_PADRAO                    VARCHAR(100)
);

CREATE TABLE PRM_ATR_LOGICO_VEICULO (
    PLACA_ID                       VARCHAR(7),
    PRM_ATR_LOGICO_ID              INTEGER,
    VALOR                          VARCHAR(100)
);

CREATE TABLE COD_BARRA (
    PESSOA_ID                      INTEGER,
    EMPRESA_PESSOA_ID              INTEGER,
    PLACA_ID                       VARCHAR(7),
    PRODUTO_ID                     INTEGER,
    CODBARRA_ID                    INTEGER,
    COD_BARRA                      VARCHAR(100)
);

CREATE TABLE PRECO_COMB (
    EMPRESA_ID                     INTEGER,
    PRECO_COMB_ID                  INTEGER,
    COMBUSTIVEL_ID                 SMALLINT,
    DAT_MOVIMENTO                  TIMESTAMP,
    TURNO_ID                       SMALLINT,
    PRC_CUSTO                      NUMERIC(15,4),
    PRC_VEN_VISTA                  NUMERIC(15,4),
    PRC_VEN_PRAZO                  NUMERIC(15,4),
    PRC_VEN_PROMOCAO               NUMERIC(15,4),
    VAL_COMISSAO                   NUMERIC(15,4),
    PER_COMISSAO                   NUMERIC(15,4),
    PER_ICMS                       NUMERIC(15,4)
);
CREATE SEQUENCE GEN_PRECO_COMB_ID;

CREATE TABLE PRECO_ESPECIAL (
    PRODUTO_ID                     INTEGER,
    SERVICO_ID                     INTEGER,
    EMPRESA_PESSOA_ID              INTEGER,
    PESSOA_ID                      INTEGER,
    GRUPO_PRECO_ID                 INTEGER,
    PRECO_ESPECIAL_ID              INTEGER,
    PRODUTO_NIVEL1_ID              INTEGER,
    COMBUSTIVEL_ID                 SMALLINT,
    TIPO_PRECO                     SMALLINT,
    VAL_PRC_ESPECIAL               NUMERIC(15,4),
    EMPRESA_ID                     INTEGER,
    SERVICO_NIVEL1_ID              INTEGER
);

CREATE TABLE SERVICO_EMPRESA (
    SERVICO_ID                     INTEGER,
    EMPRESA_ID                     INTEGER
);

CREATE TABLE CONTA_CORRENTE (
    CONTA_CORRENTE_ID              INTEGER,
    TIPO                           SMALLINT,
    DESCRICAO                      VARCHAR(100),
    BANCO_ID                       INTEGER,
    COBERTURA_ID                   SMALLINT,
    NUM_AGENCIA                    VARCHAR(100),
    NOM_AGENCIA                    VARCHAR(100),
    NUM_CONTA_CORRENTE             VARCHAR(100),
    SN_ATIVO                       SMALLINT,
    DAT_ALTERADO                   TIMESTAMP,
    VAL_TAR_BOL                    NUMERIC(15,4),
    VAL_TAR_CLIENTE                NUMERIC(15,4),
    CHEQUE_MODELO_IMPRESSAO_ID     INTEGER
);

CREATE TABLE GERENCIADOR_TEF (
    GERENCIADOR_TEF_ID             INTEGER,
    DESCRICAO                      VARCHAR(100),
    BANDEIRA                       VARCHAR(100),
    PASTA_REQ                      VARCHAR(100),
    PASTA_RESP                     VARCHAR(100),
    EXECUTAVEL                     VARCHAR(100),
    TIPO_COMUNICACAO               SMALLINT,
    NOME_APRESENTACAO              VARCHAR(100),
    GERENCIADOR_UTILIZADO_ID       INTEGER
);

CREATE TABLE CARTAO_EMPRESA (
    CARTAO_ID                      INTEGER,
    EMPRESA_ID                     INTEGER,
    CONTA_CORRENTE_ID              INTEGER,
    NUM_DIAS_RECEBER               INTEGER,
    PER_TAXA_ADM                   NUMERIC(15,4),
    VAL_CUSTO_OPERACAO             NUMERIC(15,4),
    SN_ATIVO                       SMALLINT,
    GERENCIADOR_TEF_ID             INTEGER,
    TIPO_OPERACAO                  VARCHAR(100),
    BINS                           VARCHAR(100),
    REDE_ADMINISTRADORA_ID         INTEGER,
    BANDEIRA_CARTAO_ID             INTEGER,
    PESSOA_ID                      INTEGER,
    SN_PERMITIR_TROCO_CARTAO_FRETE SMALLINT,
    PRAZO_ID                       INTEGER,
    NUM_DIAS_CARENCIA_VENC_LOTE    INTEGER,
    TIPO_CALCULO_DAT_DEPOSITO      SMALLINT
);

CREATE TABLE CARTAO (
    CARTAO_ID                      INTEGER,
    DESCRICAO                      VARCHAR(100),
    SN_LIBERA_DAT                  SMALLINT,
    SN_CONTRA_VALE                 SMALLINT,
    TIPO_OPERACAO                  VARCHAR(100),
    BANDEIRA_CARTAO_ID             INTEGER
);

CREATE TABLE CARTAO_MAGNETICO (
    EMPRESA_ID                     INTEGER,
    PESSOA_ID                      INTEGER,
    CARTAO_MAGNETICO_ID            INTEGER,
    NUM_CARTAO                     VARCHAR(100),
    PER_DESC_ACRES                 NUMERIC(15,4)
);

CREATE TABLE ENDERECO (
    EMPRESA_PESSOA_ID              INTEGER,
    PESSOA_ID                      INTEGER,
    ENDERECO_ID                    INTEGER,
    ENDERECO                       VARCHAR(100),
    BAIRRO                         VARCHAR(100),
    CEP                            INTEGER,
    CX_POSTAL                      VARCHAR(100),
    EMAIL                          VARCHAR(100),
    TIPO_ENDERECO                  VARCHAR(100),
    CONTATO                        VARCHAR(100),
    NUMERO                         VARCHAR(100),
    COMPLEMENTO                    VARCHAR(100),
    CIDADE_ID                      INTEGER,
    PAIS_ID                        INTEGER
);

/* Movimentos que o Replicador grava a partir do caixa (RetaguardaCaixa.Processar), com os generators de que tira as chaves */
CREATE TABLE HAVER_ADIANTAMENTO (
    EMPRESA_ID                     INTEGER,
    HAVER_ADIANTAMENTO_ID          INTEGER,
    DAT_MOVIMENTO                  TIMESTAMP,
    TURNO_ID                       SMALLINT,
    PDV_ID                         SMALLINT,
    DAT_FECHAMENTO                 TIMESTAMP,
    EMPRESA_PESSOA_ID              INTEGER,
    PESSOA_ID                      INTEGER,
    CONVENIADO_PESSOA_ID           INTEGER,
    NUM_DOCUMENTO                  VARCHAR(20),
    PLACA_ID                       VARCHAR(7),
    MOTORISTA                      VARCHAR(100),
    TIPO_MODALIDADE                VARCHAR(100),
    PRM_MODALIDADE_PRAZO_ID        INTEGER,
    VAL_TOTAL                      NUMERIC(15,4),
    CFWIN_ID                       INTEGER,
    FUNCIONARIO_ID                 INTEGER,
    RECIBO_PAGAMENTO_ID            INTEGER,
    EXTRATO_ID                     INTEGER,
    EMPRESA_EXTRATO_ID             INTEGER
);

CREATE TABLE ECF (
    EMPRESA_ID                     INTEGER,
    ECF_ID                         INTEGER,
    FABRICANTE                     VARCHAR(100),
    MODELO                         VARCHAR(100),
    TIPO                           VARCHAR(100),
    NUM_SERIE                      VARCHAR(100),
    NUM_ECF                        VARCHAR(100),
    VERSAO_FIRMWARE                VARCHAR(100),
    SN_ATIVO                       CHAR(1),
    DAT_HORA_GRAVACAO_FIRMWARE     TIMESTAMP,
    DAT_HORA_CADASTRO_USUARIO_ECF  TIMESTAMP,
    NUM_USUARIO_ECF                INTEGER,
    CONTADOR_REINICIO_OPERACAO     INTEGER
);

CREATE TABLE FECHAMENTO_CAIXA (
    EMPRESA_ID                     INTEGER,
    DAT_MOVIMENTO                  TIMESTAMP,
    TURNO_ID                       SMALLINT,
    PDV_ID                         SMALLINT,
    DAT_HOR_CRIACAO                TIMESTAMP,
    APENAS_TRANSF                  CHAR(1),
    CFWIN_ID                       INTEGER,
    HORA_ABERTURA                  VARCHAR(30),
    HORA_FECHAMENTO                VARCHAR(30),
    DATA_HORA_FECHADO_NO_CAIXA     TIMESTAMP,
    STATUS                         SMALLINT,
    OBS                            VARCHAR(100)
);

/* Movimentos de caixa e afericoes do caixa (RetaguardaCaixa.EscritoresMovimentos.cs): nenhum arquivo nomeia a
   tabela da retaguarda, entao vao as colunas do proprio caixa para a tabela de mesmo nome */
CREATE TABLE MOVIMENTO_CAIXA (
    EMPRESA_ID                     INTEGER NOT NULL,
    MOVIMENTO_CAIXA_ID             INTEGER NOT NULL,
    CFWIN_ID                       INTEGER,
    PDV_ID                         SMALLINT,
    DAT_MOVIMENTO                  DATE,
    TURNO_ID                       SMALLINT,
    TIPO_MOVIMENTO_CAIXA           SMALLINT,
    DAT_MOVIMENTO_ECF              DATE,
    DAT_HORA_CPU                   TIMESTAMP,
    NUM_COO                        INTEGER,
    NUM_CONF                       INTEGER,
    VALOR                          NUMERIC(15,2),
    OBSERVACAO                     VARCHAR(100),
    PDV_ID_ORIGEM                  SMALLINT,
    FUNCIONARIO_ID                 INTEGER,
    CONTA_CORRENTE_ID              INTEGER,
    TIPO_RETIRADA_ID               SMALLINT,
    TIPO_SANGRIA                   SMALLINT,
    DESPESA_NIVEL3_ID              INTEGER,
    TIPO_RECEITA_ID                INTEGER,
    PRIMARY KEY (EMPRESA_ID, MOVIMENTO_CAIXA_ID)
);
CREATE SEQUENCE GEN_MOVIMENTO_CAIXA_ID;

CREATE TABLE AFERICAO (
    EMPRESA_ID                     INTEGER NOT NULL,
    AFERICAO_ID                    INTEGER NOT NULL,
    CFWIN_ID                       INTEGER,
    PDV_ID                         SMALLINT,
    DAT_MOVIMENTO                  DATE,
    TURNO_ID                       SMALLINT,
    DAT_CPU                        TIMESTAMP,
    DAT_ECF                        TIMESTAMP,
    NUM_COO                        INTEGER,
    OBSERVACAO                     VARCHAR(96),
    VAL_TOTAL                      NUMERIC(15,2),
    QTDE_COMBUST                   NUMERIC(15,3),
    USUARIO_ID                     INTEGER,
    PRIMARY KEY (EMPRESA_ID, AFERICAO_ID)
);
CREATE SEQUENCE GEN_AFERICAO_ID;

CREATE TABLE MANUT_BICO (
    EMPRESA_ID                     INTEGER,
    MANUT_BICO_ID                  INTEGER,
    BICO_ID                        INTEGER,
    DAT_MOVIMENTO                  TIMESTAMP,
    TURNO_ID                       SMALLINT,
    ENC_ANTERIOR_LTS               NUMERIC(15,4),
    ENC_NOVO_LTS                   NUMERIC(15,4),
    NUM_INTERVENCAO                INTEGER,
    MOTIVO_INTERVENCAO             VARCHAR(100),
    NOME_INTERVENTOR               VARCHAR(100),
    CNPJ_INTERVENTORA              VARCHAR(100),
    CPF_TECNICO                    VARCHAR(100)
);

CREATE TABLE LACRE_BOMBA (
    EMPRESA_ID                     INTEGER,
    LACRE_BOMBA_ID                 INTEGER,
    DAT_LACRACAO                   TIMESTAMP,
    BOMBA_ID                       INTEGER,
    TURNO_ID                       SMALLINT,
    NUM_LACRE                      VARCHAR(20)
);

CREATE TABLE MOVIMENTO_ENC (
    EMPRESA_ID                     INTEGER,
    DAT_MOVIMENTO                  TIMESTAMP,
    TURNO_ID                       SMALLINT,
    BICO_ID                        SMALLINT,
    TANQUE_ID                      SMALLINT,
    COMBUSTIVEL_ID                 SMALLINT,
    ENC_FECHAMENTO_LTS             NUMERIC(15,4),
    ENC_FECHAMENTO_VAL             NUMERIC(15,4),
    PRECISAO_ENC                   VARCHAR(100),
    QTD_AFERICAO                   NUMERIC(15,4),
    TIPO_VENDA_ID                  INTEGER,
    MANUT_BICO_ID                  INTEGER,
    MOVIMENTO_ENC_ID               INTEGER,
    ENC_ANTERIOR_LTS               NUMERIC(15,3),
    ENC_NOVO_LTS                   NUMERIC(15,3)
);

CREATE TABLE MOVIMENTO_CARTAO (
    EMPRESA_ID                     INTEGER NOT NULL,
    MOVIMENTO_CARTAO_ID            INTEGER NOT NULL,
    DAT_MOVIMENTO                  TIMESTAMP,
    TURNO_ID                       SMALLINT,
    PDV_ID                         SMALLINT,
    DATAEMISSAO                    TIMESTAMP,
    TIPO                           SMALLINT,
    CARTAO_ID                      INTEGER,
    QTD                            NUMERIC(15,4),
    VAL_CARTAO                     NUMERIC(15,4),
    OBS                            VARCHAR(100),
    BANDEIRA_ID                    INTEGER,
    REDE_ID                        INTEGER,
    CFWIN_ID_ORIGEM                VARCHAR(100),
    TAXAADM                        NUMERIC(15,4),
    AUTORIZACAO                    VARCHAR(100),
    DAT_DEPOSITO                   TIMESTAMP,
    TOT_PARCELAS                   INTEGER,
    NUM_PARCELAS                   INTEGER,
    NSU                            VARCHAR(100),
    DAT_EMISSAO                    TIMESTAMP,
    FUNCIONARIO_ID                 INTEGER,
    FUNCAO_TEF                     VARCHAR(100),
    ECF_CONSUMIDOR_ID              INTEGER,
    QUITACAO_EMPRESA_REC_PGTO_ID   INTEGER,
    QUITACAO_REC_PGTO_ID           INTEGER,
    MAQUINA_CARTAO_ID              INTEGER,
    PRIMARY KEY (EMPRESA_ID, MOVIMENTO_CARTAO_ID)
);

CREATE TABLE REQUISICAO (
    EMPRESA_ID                     INTEGER,
    REQUISICAO_ID                  INTEGER,
    DAT_MOVIMENTO                  TIMESTAMP,
    TURNO_ID                       SMALLINT,
    PDV_ID                         SMALLINT,
    DAT_FECHAMENTO                 TIMESTAMP,
    TIPO                           SMALLINT,
    PRAZO_ID                       INTEGER,
    EMPRESA_PESSOA_ID              INTEGER,
    PESSOA_ID                      INTEGER,
    CONVENIADO_PESSOA_ID           INTEGER,
    ECF_CONSUMIDOR_ID              INTEGER,
    NUM_DOCUMENTO                  VARCHAR(100),
    PLACA_ID                       VARCHAR(7),
    MARCA                          VARCHAR(100),
    KM                             NUMERIC(15,4),
    MOTORISTA                      VARCHAR(100),
    HORIMETRO                      NUMERIC(15,4),
    VAL_TOTAL                      NUMERIC(15,4),
    CFWIN_ID                       INTEGER,
    EXTRATO_ID                     INTEGER,
    EMPRESA_EXTRATO_ID             INTEGER,
    NF_MODELO1_ID                  INTEGER,
    RECIBO_PAGAMENTO_ID            INTEGER
);

CREATE TABLE PARCELA_CREDIARIO (
    EMPRESA_ID                     INTEGER,
    REQUISICAO_ID                  INTEGER,
    PARCELA_CREDIARIO_ID           INTEGER,
    DAT_VENCIMENTO                 TIMESTAMP,
    NUM_DOCUMENTO                  VARCHAR(20),
    VAL_TOTAL                      NUMERIC(15,4),
    CFWIN_ID                       INTEGER,
    PDV_ID                         SMALLINT,
    DAT_MOVIMENTO                  DATE,
    BOLETO_ID                      INTEGER,
    EMPRESA_BOLETO_ID              INTEGER,
    RECIBO_PAGAMENTO_ID            INTEGER
);

CREATE TABLE ITEM_REQUISICAO (
    EMPRESA_ID                     INTEGER,
    REQUISICAO_ID                  INTEGER,
    PRODUTO_ID                     INTEGER,
    SERVICO_ID                     INTEGER,
    COMBUSTIVEL_ID                 INTEGER,
    TIPO_VENDA_ID                  INTEGER,
    QTDE                           NUMERIC(15,4),
    PRC_UNITARIO                   NUMERIC(15,4),
    PRC_ESPECIAL                   NUMERIC(15,4),
    PRC_FATURAMENTO                NUMERIC(15,4),
    VAL_ITEM                       NUMERIC(15,4),
    VAL_DESC_ACRES                 NUMERIC(15,4),
    VAL_BRUTO                      NUMERIC(15,4)
);

CREATE TABLE CHEQUE_EMITIDO (
    EMPRESA_ID                     INTEGER,
    CHEQUE_EMITIDO_ID              INTEGER,
    DAT_MOVIMENTO                  TIMESTAMP,
    TURNO_ID                       SMALLINT,
    PDV_ID                         SMALLINT,
    EMPRESA_CONTA_CORRENTE_ID      INTEGER,
    CONTA_CORRENTE_ID              INTEGER,
    NUM_CHEQUE                     VARCHAR(100),
    DAT_DEPOSITO                   TIMESTAMP,
    DAT_COMPENSADO                 TIMESTAMP,
    TIPO                           SMALLINT,
    SN_PENDENTE                    SMALLINT,
    SN_CANCELADO                   SMALLINT,
    SN_IMPRESSO                    SMALLINT,
    NOMINAL                        VARCHAR(100),
    OBSERVACAO                     VARCHAR(100),
    FUNCIONARIO_ID                 INTEGER,
    VAL_TOTAL                      NUMERIC(15,4),
    DAT_INCLUSAO                   TIMESTAMP,
    CFWIN_ID                       INTEGER
);

CREATE TABLE CARTA_FRETE (
    EMPRESA_ID                     INTEGER,
    CARTA_FRETE_ID                 INTEGER,
    DAT_MOVIMENTO                  TIMESTAMP,
    TURNO_ID                       SMALLINT,
    PDV_ID                         SMALLINT,
    DAT_FECHAMENTO                 TIMESTAMP,
    VAL_FRETE                      NUMERIC(15,4),
    NUM_DOCUMENTO                  VARCHAR(20),
    SITUACAO                       SMALLINT,
    ECF_CONSUMIDOR_ID              INTEGER,
    PLACA_ID                       VARCHAR(7),
    MARCA                          VARCHAR(100),
    KM                             INTEGER,
    MOTORISTA                      VARCHAR(100),
    PESO_CHEGADA                   NUMERIC(15,4),
    DAT_INCLUSAO                   TIMESTAMP,
    TIPO_CARTA_FRETE               VARCHAR(100),
    PESSOA_ID                      INTEGER,
    EMPRESA_PESSOA_ID              INTEGER,
    CFWIN_ID                       INTEGER,
    FUNCIONARIO_ID                 INTEGER,
    EXTRATO_ID                     INTEGER,
    EMPRESA_EXTRATO_ID             INTEGER,
    RECIBO_PAGAMENTO_ID            INTEGER
);

CREATE TABLE CHEQUE_PRE_AVISTA (
    EMPRESA_ID                     INTEGER,
    CHEQUE_PRE_AVISTA_ID           INTEGER,
    BANCO_ID                       INTEGER,
    DAT_MOVIMENTO                  TIMESTAMP,
    TURNO_ID                       SMALLINT,
    PDV_ID                         SMALLINT,
    NOM_TITULAR                    VARCHAR(100),
    NUM_CPF_CNPJ                   VARCHAR(100),
    NUM_AGENCIA                    VARCHAR(100),
    NUM_CONTA_CORRENTE             VARCHAR(100),
    NUM_CHEQUE                     VARCHAR(100),
    VAL_CHEQUE                     NUMERIC(15,4),
    DAT_DEPOSITO                   TIMESTAMP,
    OBS                            VARCHAR(100),
    QUITACAO_EMPRESA_REC_PGTO_ID   INTEGER,
    QUITACAO_REC_PGTO_ID           INTEGER,
    PESSOA_ID                      INTEGER,
    EMPRESA_PESSOA_ID              INTEGER,
    ECF_CONSUMIDOR_ID              INTEGER,
    CFWIN_ID                       INTEGER,
    CMC7                           VARCHAR(100),
    FUNCIONARIO_ID                 INTEGER,
    RECIBO_PAG_CHEQUE_ID           INTEGER,
    EMPRESA_RECIBO_PAG_CHEQUE_ID   INTEGER,
    NUM_CPF_CNPJ_RESPONSAVEL       VARCHAR(18)
);

CREATE TABLE PESSOA_FECHAMENTO_CAIXA (
    EMPRESA_ID                     INTEGER,
    DAT_MOVIMENTO                  TIMESTAMP,
    TURNO_ID                       SMALLINT,
    PDV_ID                         SMALLINT,
    PESSOA_ID                      INTEGER
);

CREATE TABLE MAPA_RESUMO (
    EMPRESA_ID                     INTEGER,
    MAPA_RESUMO_ID                 INTEGER,
    DAT_MOVIMENTO                  TIMESTAMP,
    NUM_ECF                        VARCHAR(100),
    ECF_ID                         INTEGER,
    GT_FINAL                       NUMERIC(15,4),
    NUM_CONTADORZ                  INTEGER,
    NUM_REDUCOES_RESTANTES         INTEGER,
    VAL_BRUTO                      NUMERIC(15,4),
    VAL_CANCELADO                  NUMERIC(15,4),
    VAL_DESCONTO                   NUMERIC(15,4),
    VAL_ISENCAO                    NUMERIC(15,4),
    VAL_SUBSTITUICAO               NUMERIC(15,4),
    VAL_NAO_INCIDENCIA             NUMERIC(15,4),
    VAL_ACRESCIMO                  NUMERIC(15,4),
    NUM_COO_FINAL                  VARCHAR(100),
    NUM_CCF_FINAL                  VARCHAR(100),
    VAL_SERVICO                    NUMERIC(15,4),
    VAL_LIQUIDO                    NUMERIC(15,4),
    CONTADOR_REINICIO_OPERACAO     INTEGER,
    DAT_HORA_REDUCAO_Z             TIMESTAMP,
    NUM_USUARIO                    INTEGER,
    NUM_SERIE                      VARCHAR(100),
    CFWIN_ID                       INTEGER
);

CREATE TABLE ALIQUOTA_MAPA_ECF (
    EMPRESA_ID                     INTEGER,
    ALIQUOTA_MAPA_ECF_ID           INTEGER,
    MAPA_RESUMO_ID                 INTEGER,
    PER_ICMS                       NUMERIC(15,4),
    VAL_ICMS                       NUMERIC(15,4),
    CFWIN_ID                       INTEGER
);

CREATE TABLE ECF_OBS_FISC_CANC (
    ECF_OBS_FISC_ID                INTEGER,
    EMPRESA_ID                     INTEGER,
    ECF_CONSUMIDOR_ID              INTEGER,
    CFWIN_ID                       INTEGER,
    INF_CPL                        VARCHAR(100),
    INF_AD_FISCO                   VARCHAR(100)
);

CREATE TABLE ECF_OBS_FISC (
    ECF_OBS_FISC_ID                INTEGER,
    EMPRESA_ID                     INTEGER,
    ECF_CONSUMIDOR_ID              INTEGER,
    CFWIN_ID                       INTEGER,
    INF_CPL                        VARCHAR(100),
    INF_AD_FISCO                   VARCHAR(100)
);

CREATE TABLE DESCONTO_ITEM_ECF_CONSUMIDOR_99 (
    DESC_ITEM_ECF_CONSUMIDOR_99_ID INTEGER,
    EMPRESA_ID                     INTEGER,
    ECF_CONSUMIDOR_ID              INTEGER,
    DESCONTO_ECF_CONSUMIDOR_99_ID  INTEGER,
    PRODUCT_CODE                   VARCHAR(100),
    DISCOUNT_AMOUNT                NUMERIC(15,4),
    STATION_DISCOUNT               NUMERIC(15,4),
    DISCOUNT_99                    NUMERIC(15,4),
    PARTNERSHIP_FEE                NUMERIC(15,4),
    ORDER_ITEM_ID                  INTEGER
);

CREATE TABLE DESCONTO_ECF_CONSUMIDOR_99 (
    DESCONTO_ECF_CONSUMIDOR_99_ID  INTEGER,
    EMPRESA_ID                     INTEGER,
    ECF_CONSUMIDOR_ID              INTEGER,
    CODIGO                         INTEGER,
    ORDER_ID                       INTEGER,
    DATA_HORA_MOVIMENTO            TIMESTAMP
);

CREATE TABLE TELEFONE (
    FONE_ID                        INTEGER,
    EMPRESA_PESSOA_ID              INTEGER,
    PESSOA_ID                      INTEGER,
    TIPO_TELEFONE                  INTEGER,
    NUM_TELEFONE                   VARCHAR(20),
    OBSERVACAO                     VARCHAR(100)
);

CREATE TABLE VENDA_CFWIN (
    VENDA_CFWIN_ID                 INTEGER,
    EMPRESA_ID                     INTEGER,
    CFWIN_ID                       INTEGER,
    PDV_ID                         SMALLINT,
    DATA_VENDA_CPU                 TIMESTAMP,
    SN_CANCELADA                   SMALLINT
);

CREATE TABLE MOVIMENTO_PRODUTO (
    EMPRESA_ID                     INTEGER,
    MOVIMENTO_PRODUTO_ID           INTEGER,
    PRC_VENDA                      NUMERIC(15,4),
    PRODUTO_ID                     INTEGER,
    TIPO_VENDA_ID                  INTEGER,
    DAT_MOVIMENTO                  TIMESTAMP,
    TURNO_ID                       SMALLINT,
    PDV_ID                         SMALLINT,
    EMPRESA_LOCAL_ESTOQUE_ID       INTEGER,
    LOCAL_ESTOQUE_ID               INTEGER,
    PESSOA_ID                      INTEGER,
    QTD_VENDA                      NUMERIC(15,4),
    VAL_TOTAL                      NUMERIC(15,4)
);

CREATE TABLE ITEM_VENDA_CFWIN (
    VENDA_CFWIN_ID                 INTEGER,
    CFWIN_ID                       INTEGER,
    MOVIMENTO_PRODUTO_ID           INTEGER,
    MOVIMENTO_SERVICO_ID           INTEGER,
    ABASTECIMENTO_AUTOMACAO_ID     INTEGER
);

/* Documento fiscal da venda do caixa, seus itens e pagamentos (RetaguardaCaixa.EscritoresVenda.cs), e as tabelas
   _CANC para onde o cancelamento os move com as mesmas colunas (RetaguardaCaixa.Venda.cs) */
CREATE TABLE ECF_CONSUMIDOR (
    EMPRESA_ID                     INTEGER,
    ECF_CONSUMIDOR_ID              INTEGER,
    DAT_MOVIMENTO                  TIMESTAMP,
    TURNO_ID                       SMALLINT,
    PDV_ID                         SMALLINT,
    DAT_EMISSAO                    TIMESTAMP,
    DAT_REDUCAO                    TIMESTAMP,
    ECF_ID                         INTEGER,
    NUM_SERIE                      VARCHAR(20),
    NUM_ECF                        VARCHAR(3),
    NUM_NF                         VARCHAR(20),
    NUM_COO                        VARCHAR(6),
    FUNCIONARIO_ID                 INTEGER,
    EMPRESA_PESSOA_ID              INTEGER,
    PESSOA_ID                      INTEGER,
    NUM_CPF_CNPJ                   VARCHAR(14),
    CONVENIADO_ID                  INTEGER,
    NF_MODELO1_ID                  INTEGER,
    PLACA_ID                       VARCHAR(7),
    MARCA                          VARCHAR(10),
    KM                             INTEGER,
    MOTORISTA                      VARCHAR(20),
    VAL_TOTAL                      NUMERIC(15,4),
    VENDA_ID                       INTEGER,
    CFWIN_ID                       INTEGER,
    MODELO                         VARCHAR(2),
    SERIE                          VARCHAR(5),
    NUM_CCF                        VARCHAR(6),
    NUM_SERIE_SAT                  VARCHAR(20),
    CHAVE_ACESSO                   VARCHAR(44),
    ECF_CONSUMIDOR_ID_ACOBERTADO   INTEGER,
    STATUS                         SMALLINT);

CREATE TABLE ECF_CONSUMIDOR_CANC (
    EMPRESA_ID                     INTEGER,
    ECF_CONSUMIDOR_ID              INTEGER,
    DAT_MOVIMENTO                  TIMESTAMP,
    TURNO_ID                       SMALLINT,
    PDV_ID                         SMALLINT,
    DAT_EMISSAO                    TIMESTAMP,
    DAT_REDUCAO                    TIMESTAMP,
    ECF_ID                         INTEGER,
    NUM_SERIE                      VARCHAR(20),
    NUM_ECF                        VARCHAR(3),
    NUM_NF                         VARCHAR(20),
    NUM_COO                        VARCHAR(6),
    FUNCIONARIO_ID                 INTEGER,
    EMPRESA_PESSOA_ID              INTEGER,
    PESSOA_ID                      INTEGER,
    NUM_CPF_CNPJ                   VARCHAR(14),
    CONVENIADO_ID                  INTEGER,
    NF_MODELO1_ID                  INTEGER,
    PLACA_ID                       VARCHAR(7),
    MARCA                          VARCHAR(10),
    KM                             INTEGER,
    MOTORISTA                      VARCHAR(20),
    VAL_TOTAL                      NUMERIC(15,4),
    VENDA_ID                       INTEGER,
    CFWIN_ID                       INTEGER,
    MODELO                         VARCHAR(2),
    SERIE                          VARCHAR(5),
    NUM_CCF                        VARCHAR(6),
    NUM_SERIE_SAT                  VARCHAR(20),
    CHAVE_ACESSO                   VARCHAR(44),
    ECF_CONSUMIDOR_ID_ACOBERTADO   INTEGER,
    STATUS                         SMALLINT);

CREATE TABLE ITEM_ECF_CONSUMIDOR (
    EMPRESA_ID                     INTEGER,
    ECF_CONSUMIDOR_ID              INTEGER,
    ITEM_ECF_CONSUMIDOR_ID         INTEGER,
    PRODUTO_ID                     INTEGER,
    SERVICO_ID                     INTEGER,
    COMBUSTIVEL_ID                 INTEGER,
    CT                             INTEGER,
    CTO                            INTEGER,
    SN_LUBRIFICANTE                SMALLINT,
    PER_ICMS                       NUMERIC(15,4),
    PER_RED_ICMS                   NUMERIC(15,4),
    QTDE                           NUMERIC(15,4),
    PRC_UNITARIO                   NUMERIC(15,4),
    PRC_ESPECIAL                   NUMERIC(15,4),
    VAL_ITEM                       NUMERIC(15,4),
    VAL_DESC_ACRES                 NUMERIC(15,4),
    VAL_COMISSAO                   NUMERIC(15,4),
    PER_COMISSAO                   NUMERIC(15,4),
    CFWIN_ID                       INTEGER,
    FUNCIONARIO_ID                 INTEGER,
    CFOP                           VARCHAR(5));

CREATE TABLE ITEM_ECF_CONSUMIDOR_CANC (
    EMPRESA_ID                     INTEGER,
    ECF_CONSUMIDOR_ID              INTEGER,
    ITEM_ECF_CONSUMIDOR_ID         INTEGER,
    PRODUTO_ID                     INTEGER,
    SERVICO_ID                     INTEGER,
    COMBUSTIVEL_ID                 INTEGER,
    CT                             INTEGER,
    CTO                            INTEGER,
    SN_LUBRIFICANTE                SMALLINT,
    PER_ICMS                       NUMERIC(15,4),
    PER_RED_ICMS                   NUMERIC(15,4),
    QTDE                           NUMERIC(15,4),
    PRC_UNITARIO                   NUMERIC(15,4),
    PRC_ESPECIAL                   NUMERIC(15,4),
    VAL_ITEM                       NUMERIC(15,4),
    VAL_DESC_ACRES                 NUMERIC(15,4),
    VAL_COMISSAO                   NUMERIC(15,4),
    PER_COMISSAO                   NUMERIC(15,4),
    CFWIN_ID                       INTEGER,
    FUNCIONARIO_ID                 INTEGER,
    CFOP                           VARCHAR(5));

CREATE TABLE PAGAMENTO_ECF_CONSUMIDOR (
    EMPRESA_ID                     INTEGER,
    ECF_CONSUMIDOR_ID              INTEGER,
    PGTO_ECF_CONSUMIDOR_ID         INTEGER,
    CFWIN_ID                       INTEGER,
    FORMA_PAGAMENTO_VENDA_ID       INTEGER,
    VALOR                          NUMERIC(15,4),
    VALOR_TROCO                    NUMERIC(15,4));

CREATE TABLE PAGAMENTO_ECF_CONSUMIDOR_CANC (
    EMPRESA_ID                     INTEGER,
    ECF_CONSUMIDOR_ID              INTEGER,
    PGTO_ECF_CONSUMIDOR_ID         INTEGER,
    CFWIN_ID                       INTEGER,
    FORMA_PAGAMENTO_VENDA_ID       INTEGER,
    VALOR                          NUMERIC(15,4),
    VALOR_TROCO                    NUMERIC(15,4));

/* Tabelas que nenhum leitor nomeia: as colunas do registro no caixa (abastecimento da automação, baixa do local de
   estoque pelo item vendido, número de NFC-e pulado, vale gerado) */
CREATE TABLE ABASTECIMENTO_AUTOMACAO (
    EMPRESA_ID                     INTEGER,
    ABASTECIMENTO_AUTOMACAO_ID     INTEGER,
    DAT_MOVIMENTO                  TIMESTAMP,
    TURNO_ID                       SMALLINT,
    PDV_ID                         SMALLINT,
    DAT_HORA                       TIMESTAMP,
    DAT_HORA_VENDA                 TIMESTAMP,
    BICO_ID                        INTEGER,
    COMBUSTIVEL_ID                 INTEGER,
    FUNCIONARIO_ID                 INTEGER,
    ENCERRANTE_INICIAL             NUMERIC(15,3),
    ENCERRANTE                     NUMERIC(15,3),
    QTDE                           NUMERIC(15,3),
    PRC_UNITARIO                   NUMERIC(15,4),
    VAL_TOTAL                      NUMERIC(15,4),
    ABASTECIMENTO_ID               INTEGER,
    CFWIN_ID                       INTEGER
);

CREATE TABLE MOVIMENTO_LOCAL_ESTOQUE (
    EMPRESA_ID                     INTEGER,
    MOVIMENTO_LOCAL_ESTOQUE_ID     INTEGER,
    LOCAL_ESTOQUE_ID               INTEGER,
    PRODUTO_ID                     INTEGER,
    DAT_MOVIMENTO                  TIMESTAMP,
    TURNO_ID                       SMALLINT,
    PDV_ID                         SMALLINT,
    PESSOA_ID                      INTEGER,
    QTDE                           NUMERIC(15,3),
    CFWIN_ID                       INTEGER
);

CREATE TABLE SITUACAO_NUMERO_PULADO_NFCE (
    EMPRESA_ID                     INTEGER NOT NULL,
    CFWIN_ID                       INTEGER NOT NULL,
    NUM_TERMINAL                   SMALLINT,
    NUMERO                         BIGINT,
    SERIE                          VARCHAR(5),
    CHAVE_ACESSO                   VARCHAR(44),
    ID_VENDA_ORIGEM                INTEGER,
    TIPO_UTILIZACAO_NUMERO         SMALLINT,
    SITUACAO_NUMERO_PULADO         SMALLINT,
    SITUACAO_AUTORIZACAO_GERACAO   SMALLINT,
    SITUACAO_AUTORIZACAO_CANC      SMALLINT,
    PRIMARY KEY (EMPRESA_ID, CFWIN_ID)
);

CREATE TABLE VALE_GERADO (
    EMPRESA_ID                     INTEGER NOT NULL,
    CFWIN_ID                       INTEGER NOT NULL,
    DATA_HORA                      TIMESTAMP,
    PDV                            INTEGER,
    TIPO_DOC_FISCAL                SMALLINT,
    SERIE_DOC_FISCAL               VARCHAR(5),
    NUMERO_DOC_FISCAL              BIGINT,
    CLIENTE_ID                     INTEGER,
    CLIENTE_AVULSO_ID              INTEGER,
    CPF_CNPJ_CONSUMIDOR            VARCHAR(14),
    VALOR_VENDA                    NUMERIC(15,4),
    TIPO_VALE                      SMALLINT,
    NUMERO_VALE                    INTEGER,
    QTDE_TOTAL_ABASTECIDA          NUMERIC(15,3),
    VALOR_VALE                     NUMERIC(15,4),
    PONTOS_GERADOS                 NUMERIC(15,4),
    PRIMARY KEY (EMPRESA_ID, CFWIN_ID)
);

CREATE TABLE MOVIMENTO_SERVICO (
    EMPRESA_ID                     INTEGER NOT NULL,
    MOVIMENTO_SERVICO_ID           INTEGER NOT NULL,
    PRC_VENDA                      NUMERIC(15,4),
    SERVICO_ID                     INTEGER,
    TIPO_VENDA_ID                  INTEGER,
    DAT_MOVIMENTO                  TIMESTAMP,
    TURNO_ID                       SMALLINT,
    PDV_ID                         SMALLINT,
    PESSOA_ID                      INTEGER,
    QTDE                           NUMERIC(15,4),
    VAL_TOTAL                      NUMERIC(15,4),
    PRIMARY KEY (EMPRESA_ID, MOVIMENTO_SERVICO_ID)
);

CREATE TABLE HISTORICO_MOVIMENTO_CARTAO (
    HISTORICO_MOVIMENTO_CARTAO_ID  INTEGER,
    EMPRESA_ID                     INTEGER,
    ECF_CONSUMIDOR_ID              INTEGER,
    PDV_ID                         SMALLINT,
    TURNO_ID                       SMALLINT
);

CREATE TABLE SAT (
    NUMERO_SERIE                   VARCHAR(20),
    EMPRESA_ID                     INTEGER,
    CODIGO_ATIVACAO                VARCHAR(100),
    PDV_ID                         INTEGER,
    ASSOCIADO_BELTARO              SMALLINT,
    CODIGO_VINCULACAO_AC_SAT       VARCHAR(400)
);

CREATE SEQUENCE GEN_HAVER_ADIANTAMENTO_ID;
CREATE SEQUENCE GEN_ECF_ID;
CREATE SEQUENCE GEN_FECHAMENTO_CAIXA_ID;
CREATE SEQUENCE GEN_MANUT_BICO_ID;
CREATE SEQUENCE GEN_LACRE_BOMBA_ID;
CREATE SEQUENCE GEN_MOVIMENTO_ENC_ID;
CREATE SEQUENCE GEN_MOVIMENTO_CARTAO_ID;
CREATE SEQUENCE GEN_REQUISICAO_ID;
CREATE SEQUENCE GEN_PARCELA_CREDIARIO_ID;
CREATE SEQUENCE GEN_ITEM_REQUISICAO_ID;
CREATE SEQUENCE GEN_CHEQUE_EMITIDO_ID;
CREATE SEQUENCE GEN_CARTA_FRETE_ID;
CREATE SEQUENCE GEN_CHEQUE_PRE_AVISTA_ID;
CREATE SEQUENCE GEN_MAPA_RESUMO_ID;
CREATE SEQUENCE GEN_ALIQUOTA_MAPA_ECF_ID;
CREATE SEQUENCE GEN_ECF_OBS_FISC_CANC_ID;
CREATE SEQUENCE GEN_ECF_OBS_FISC_ID;
CREATE SEQUENCE GEN_TELEFONE_ID;
CREATE SEQUENCE GEN_VENDA_CFWIN_ID;
CREATE SEQUENCE GEN_MOVIMENTO_PRODUTO_ID;
CREATE SEQUENCE GEN_MOVIMENTO_SERVICO_ID;
CREATE SEQUENCE GEN_ECF_CONSUMIDOR_ID;
CREATE SEQUENCE GEN_ITEM_ECF_CONSUMIDOR_ID;
CREATE SEQUENCE GEN_PGTO_ECF_CONSUMIDOR_ID;
CREATE SEQUENCE GEN_ABASTECIMENTO_AUTOMACAO_ID;
CREATE SEQUENCE GEN_MOVIMENTO_LOCAL_ESTOQUE_ID;
CREATE SEQUENCE GEN_DESC_ITEM_CONSUMIDOR_99_ID;
-- tables read by the back-office queries of issue 12 item 2
-- (RetaguardaCaixa.Consultas.cs): the columns each reader processarXxx (CaixaRetaguarda.*.cs) reads,
-- in the types it reads them as (SMALLINT short, INTEGER int, NUMERIC decimal, DOUBLE PRECISION
-- double, CHAR/VARCHAR string, BLOB byte[], TIMESTAMP/DATE DateTime), the key first; EMPRESA_ID
-- where the query keeps the company's rows. The tables that the first commit's queries and writers
-- already use (EMPRESA, PESSOA, RESTR_CLIENTE_ABAST, PRODUTO_EMPRESA, SERVICO_EMPRESA, TELEFONE,
-- LACRE_BOMBA, MOVIMENTO_ENC, REQUISICAO, HAVER_ADIANTAMENTO, PARCELA_CREDIARIO, CARTA_FRETE,
-- CHEQUE_PRE_AVISTA, SAT) and those of the replicator's scripts (CONTR_ENCERRANTES_PAF, TB_COMBO_*)
-- are defined before (the columns these queries read are among theirs).
CREATE TABLE TIPO_COMBUSTIVEL (
    TIPO_COMBUSTIVEL_ID INTEGER NOT NULL PRIMARY KEY,
    DESCRICAO      VARCHAR(50),
    CODNOME_COMB   VARCHAR(10),
    ORDEM_COMB     SMALLINT NOT NULL,
    UND_MEDIDA     SMALLINT NOT NULL,
    SN_LMC         SMALLINT,
    SN_COMBUSTIVEL CHAR(1),
    CODIGO_DOS     VARCHAR(10)
);
CREATE TABLE PAIS (
    PAIS_ID INTEGER NOT NULL PRIMARY KEY,
    NOME    VARCHAR(60)
);
CREATE TABLE CIDADE (
    CIDADE_ID  INTEGER NOT NULL PRIMARY KEY,
    NOME       VARCHAR(60),
    UF         CHAR(2),
    COD_CIDADE INTEGER,
    PAIS_ID    INTEGER
);
CREATE TABLE PDV (
    PDV_ID                 SMALLINT NOT NULL PRIMARY KEY,
    EMPRESA_ID             INTEGER NOT NULL,
    COBERTURA_ID           SMALLINT,
    DESCRICAO              VARCHAR(30),
    RESPONSAVEL_FECHAMENTO CHAR(1)
);
CREATE TABLE PDA (
    PDA_ID              INTEGER NOT NULL PRIMARY KEY,
    EMPRESA_ID          INTEGER NOT NULL,
    COBERTURA_ID        INTEGER,
    DESCRICAO           VARCHAR(30),
    TRANSFERIR_PARA_PDV INTEGER
);
CREATE TABLE ALINEAS (
    ALINEAS_ID INTEGER NOT NULL PRIMARY KEY,
    DESCRICAO  VARCHAR(100)
);
CREATE TABLE RETIRADA_TIPO (
    RETIRADA_TIPO_ID    SMALLINT NOT NULL PRIMARY KEY,
    DESCRICAO           VARCHAR(40),
    DESCRICAO_ABREVIADA VARCHAR(10)
);
CREATE TABLE TIPO_MODALIDADE_CAIXA (
    TIPO_MODALIDADE_CAIXA_ID INTEGER NOT NULL PRIMARY KEY,
    DESCRICAO    VARCHAR(40),
    SN_UTILIZADO CHAR(1),
    PRM_OPERACAO CHAR(1)
);
CREATE TABLE DESPESA_NIVEL1 (
    DESPESA_NIVEL1_ID           INTEGER NOT NULL PRIMARY KEY,
    DESCRICAO                   VARCHAR(40),
    GERAR_RESULTADO_OPERACIONAL CHAR(1)
);
CREATE TABLE DESPESA_NIVEL2 (
    DESPESA_NIVEL2_ID INTEGER NOT NULL PRIMARY KEY,
    DESPESA_NIVEL1_ID INTEGER NOT NULL,
    DESCRICAO         VARCHAR(40)
);
CREATE TABLE DESPESA_NIVEL3 (
    DESPESA_NIVEL3_ID         INTEGER NOT NULL PRIMARY KEY,
    DESPESA_NIVEL2_ID         INTEGER NOT NULL,
    DESCRICAO                 VARCHAR(40),
    PRM_EMISSAO_PAG           CHAR(1),
    PRM_FLUXO_CAIXA           CHAR(1),
    PRM_DESPESA_UNICA         CHAR(1),
    PRM_COMPRA_COMBUSTIVEL    CHAR(1),
    SN_INTEGRACAO_CONTABIL    CHAR(1),
    PERMITIR_LANCAMENTO_CAIXA SMALLINT
);
CREATE TABLE RECEITA (
    RECEITA_ID                  INTEGER NOT NULL PRIMARY KEY,
    DESCRICAO                   VARCHAR(40),
    GERAR_RESULTADO_OPERACIONAL CHAR(1),
    SN_INTEGRACAO_CONTABIL      CHAR(1),
    PERMITIR_LANCAMENTO_CAIXA   SMALLINT,
    SUB_TIPO_RECEITA            SMALLINT
);
CREATE TABLE PERFIL_EMPRESA_EMPRESA (
    EMPRESA_ID        INTEGER NOT NULL,
    PERFIL_EMPRESA_ID INTEGER NOT NULL,
    VALOR             VARCHAR(100),
    PRIMARY KEY (EMPRESA_ID, PERFIL_EMPRESA_ID)
);
CREATE TABLE PERFIL_REDE (
    PERFIL_REDE_ID INTEGER NOT NULL PRIMARY KEY,
    VALOR          VARCHAR(100)
);
CREATE TABLE REDE_ADMINISTRADORA_CARTAO (
    REDE_ADMINISTRADORA_CARTAO_ID INTEGER NOT NULL PRIMARY KEY,
    DESCRICAO VARCHAR(40)
);
CREATE TABLE BANDEIRA_CARTAO (
    BANDEIRA_CARTAO_ID INTEGER NOT NULL PRIMARY KEY,
    DESCRICAO          VARCHAR(40),
    COD_BANDEIRA_SEFAZ INTEGER NOT NULL
);
CREATE TABLE SUB_TIPO_PRAZO (
    SUB_TIPO_PRAZO_ID INTEGER NOT NULL PRIMARY KEY,
    DESCRICAO         VARCHAR(40)
);
CREATE TABLE CHEQUE_MODELO_IMPRESSAO (
    CHEQUE_MODELO_IMPRESSAO_ID INTEGER NOT NULL PRIMARY KEY,
    DESCRICAO              VARCHAR(40),
    BANCO_ID               INTEGER,
    SN_FORMULARIO_CONTINUO CHAR(1),
    NUM_LINHAS   SMALLINT NOT NULL,
    VALOR_Y      SMALLINT NOT NULL,
    VALOR_X      SMALLINT NOT NULL,
    EXTENSO1_Y   SMALLINT NOT NULL,
    EXTENSO1_X   SMALLINT NOT NULL,
    EXTENSO1_W   SMALLINT NOT NULL,
    EXTENSO2_Y   SMALLINT NOT NULL,
    EXTENSO2_X   SMALLINT NOT NULL,
    EXTENSO2_W   SMALLINT NOT NULL,
    NOMINAL_Y    SMALLINT NOT NULL,
    NOMINAL_X    SMALLINT NOT NULL,
    CIDADE_Y     SMALLINT NOT NULL,
    CIDADE_X     SMALLINT NOT NULL,
    DIA_Y        SMALLINT NOT NULL,
    DIA_X        SMALLINT NOT NULL,
    MES_Y        SMALLINT NOT NULL,
    MES_X        SMALLINT NOT NULL,
    ANO_Y        SMALLINT NOT NULL,
    ANO_X        SMALLINT NOT NULL,
    OBSERVACAO_Y SMALLINT NOT NULL,
    OBSERVACAO_X SMALLINT NOT NULL,
    DAT_INCLUSAO TIMESTAMP
);
CREATE TABLE FILA_PRODUCAO (
    FILA_PRODUCAO_ID      INTEGER NOT NULL PRIMARY KEY,
    DESCRICAO             VARCHAR(40),
    TIPO_FILA_PRODUCAO_ID SMALLINT,
    SN_ATIVO              SMALLINT
);
CREATE TABLE LISTA_SERVICOS (
    LISTA_SERVICOS_ID INTEGER NOT NULL PRIMARY KEY,
    CODIGO            VARCHAR(10),
    DESCRICAO         VARCHAR(250)
);
CREATE TABLE CODIGO_ANP (
    CODIGO              VARCHAR(10) NOT NULL PRIMARY KEY,
    DESCRICAO           VARCHAR(100),
    GERA_BLOCO_ICMSDEST SMALLINT
);
CREATE TABLE ARQUIVO (
    ARQUIVO_ID INTEGER NOT NULL PRIMARY KEY,
    CATEGORIA  VARCHAR(20) NOT NULL,
    NOME       VARCHAR(100),
    VERSAO     VARCHAR(20),
    EXECUTAVEL BLOB
);
CREATE TABLE MOTIVOS_DESONERACAO_ICMS (
    MOTIVO_DESONERACAO_ICMS_ID INTEGER NOT NULL PRIMARY KEY,
    DESCRICAO VARCHAR(100)
);
CREATE TABLE DELIVERY (
    DELIVERY_ID   INTEGER NOT NULL PRIMARY KEY,
    EMPRESA_ID    INTEGER NOT NULL,
    ID_LOJA       VARCHAR(60),
    CLIENT_ID     VARCHAR(100),
    CLIENT_SECRET VARCHAR(100),
    USUARIO       VARCHAR(60),
    SENHA         VARCHAR(60)
);
CREATE TABLE PRM_INTEGRACAO (
    PRM_INTEGRACAO_ID INTEGER NOT NULL PRIMARY KEY,
    NOME_CAMPO        VARCHAR(60),
    HINT              VARCHAR(250),
    VALOR_PADRAO      VARCHAR(100)
);
CREATE TABLE PRM_INTEGRACAO_VALOR (
    PRM_INTEGRACAO_VALOR_ID INTEGER NOT NULL PRIMARY KEY,
    PRM_INTEGRACAO_ID  INTEGER NOT NULL,
    PRODUTO_ID         INTEGER,
    PRODUTO_NIVEL1_ID  INTEGER,
    COMBUSTIVEL_ID     INTEGER,
    EMPRESA_SERVICO_ID INTEGER,
    EMPRESA_ID         INTEGER,
    VALOR              VARCHAR(100)
);
CREATE TABLE MODELO_DOC_FISCAL_ACOBERTAMENTO (
    EMPRESA_ID INTEGER NOT NULL PRIMARY KEY,
    MODELO     VARCHAR(5)
);
CREATE TABLE EMAIL (
    EMAIL_ID          INTEGER NOT NULL PRIMARY KEY,
    EMPRESA_PESSOA_ID INTEGER NOT NULL,
    PESSOA_ID         INTEGER NOT NULL,
    EMAIL             VARCHAR(100),
    OBSERVACAO        VARCHAR(60),
    SN_NFE            CHAR(1),
    SN_BOLETO         CHAR(1),
    SN_FECHAMENTO     CHAR(1),
    SN_CUPOM_FISCAL   CHAR(1)
);
CREATE TABLE GRUPO_PRECO_PESSOA (
    EMPRESA_ID        INTEGER NOT NULL,
    GRUPO_PRECO_ID    INTEGER NOT NULL,
    EMPRESA_PESSOA_ID INTEGER NOT NULL,
    PESSOA_ID         INTEGER NOT NULL,
    PRIMARY KEY (EMPRESA_ID, GRUPO_PRECO_ID, EMPRESA_PESSOA_ID, PESSOA_ID)
);
CREATE TABLE COD_BARRA_PRODUTO (
    PRODUTO_ID INTEGER NOT NULL,
    COD_BARRA  VARCHAR(20) NOT NULL,
    SN_GTIN    CHAR(1),
    PRIMARY KEY (PRODUTO_ID, COD_BARRA)
);
CREATE TABLE COMPONENTE (
    PRODUTO_ID     INTEGER NOT NULL,
    PRODUTO_PAI_ID INTEGER NOT NULL,
    QTD_COMPONENTE NUMERIC(15,3),
    PRIMARY KEY (PRODUTO_ID, PRODUTO_PAI_ID)
);
CREATE TABLE SERVICO (
    SERVICO_ID                 INTEGER NOT NULL PRIMARY KEY,
    DESCRICAO                  VARCHAR(60),
    SERVICO_NIVEL1_ID          INTEGER,
    SN_ATIVO                   SMALLINT,
    PER_COMISSAO               NUMERIC(15,2),
    VAL_COMISSAO               NUMERIC(15,2),
    PRC_VEN_VISTA              NUMERIC(15,3),
    PRC_VEN_PRAZO              NUMERIC(15,3),
    PRC_VEN_PROMOCAO           NUMERIC(15,3),
    SIT_TRIB                   SMALLINT,
    PER_ISSQN                  NUMERIC(15,2),
    COD_TICKET_TEF             INTEGER,
    COD_TICKETCAR              VARCHAR(10),
    CST_PIS_COFINS             SMALLINT,
    CODIGO_NBS                 VARCHAR(10),
    CODIGO_CNAE                VARCHAR(10),
    LISTA_SERVICOS_ID          INTEGER,
    NATUREZA_OPERACAO_ISSQN_ID INTEGER
);
CREATE TABLE ESTOQUE_PRODUTO (
    EMPRESA_ID    INTEGER NOT NULL,
    PRODUTO_ID    INTEGER NOT NULL,
    QTDE_CONTABIL NUMERIC(15,3),
    PRIMARY KEY (EMPRESA_ID, PRODUTO_ID)
);
CREATE TABLE PRODUTO_NIVEL1_COBERTURA (
    EMPRESA_ID        INTEGER NOT NULL,
    PRODUTO_NIVEL1_ID INTEGER NOT NULL,
    COBERTURA_ID      SMALLINT NOT NULL,
    PRIMARY KEY (EMPRESA_ID, PRODUTO_NIVEL1_ID, COBERTURA_ID)
);
CREATE TABLE LOCAL_ESTOQUE (
    LOCAL_ESTOQUE_ID INTEGER NOT NULL PRIMARY KEY,
    EMPRESA_ID       INTEGER NOT NULL,
    DESCRICAO        VARCHAR(40),
    COBERTURA_ID     INTEGER NOT NULL
);
CREATE TABLE LOCAL_ESTOQUE_PRODUTO (
    EMPRESA_ID       INTEGER NOT NULL,
    PRODUTO_ID       INTEGER NOT NULL,
    LOCAL_ESTOQUE_ID INTEGER,
    QTDE             NUMERIC(15,3),
    QTDE_REPOSICAO   NUMERIC(15,3),
    ORDEM_EXPOSICAO  SMALLINT,
    PRIMARY KEY (EMPRESA_ID, PRODUTO_ID)
);
CREATE TABLE TRANSFERENCIA_ESTOQUE (
    EMPRESA_ID               INTEGER NOT NULL,
    TRANSFERENCIA_ESTOQUE_ID INTEGER NOT NULL,
    LOCAL_ESTOQUE_ID         INTEGER,
    PRODUTO_ID               INTEGER,
    DATA                     DATE,
    TURNO_ID                 SMALLINT,
    QTDE                     NUMERIC(15,3),
    OPERACAO                 SMALLINT,
    CFWIN_ID                 INTEGER,
    PDV_ID                   SMALLINT,
    PRIMARY KEY (EMPRESA_ID, TRANSFERENCIA_ESTOQUE_ID)
);
CREATE SEQUENCE GEN_TRANSFERENCIA_ESTOQUE_ID;
CREATE TABLE ESTOQUE_INICIO_DIA (
    EMPRESA_ID          INTEGER NOT NULL,
    PRODUTO_ID          INTEGER DEFAULT 0 NOT NULL,
    COMBUSTIVEL_ID      INTEGER DEFAULT 0 NOT NULL,
    QUANTIDADE          DOUBLE PRECISION,
    DH_PRIMEIRO_DOC_ECF TIMESTAMP,
    PRIMARY KEY (EMPRESA_ID, PRODUTO_ID, COMBUSTIVEL_ID)
);
CREATE TABLE COMPRA (
    COMPRA_ID     INTEGER NOT NULL PRIMARY KEY,
    EMPRESA_ID    INTEGER NOT NULL,
    DAT_MOVIMENTO DATE,
    TURNO_ID      SMALLINT
);
CREATE TABLE ITEM_COMPRA (
    ITEM_COMPRA_ID      INTEGER NOT NULL PRIMARY KEY,
    EMPRESA_ID          INTEGER NOT NULL,
    COMPRA_ID           INTEGER NOT NULL,
    PRODUTO_ID          INTEGER,
    COMBUSTIVEL_ID      SMALLINT,
    PRC_RETENCAO        NUMERIC(15,4),
    PRC_UNITARIO        NUMERIC(15,4),
    QTDE                NUMERIC(15,3),
    QTDE_CAIXA          NUMERIC(15,3),
    VAL_ICMS            NUMERIC(15,2),
    VAL_ICMS_ST         NUMERIC(15,2),
    VAL_ICMS_SUBSTITUTO NUMERIC(15,2),
    VAL_TOTAL           NUMERIC(15,2)
);
CREATE TABLE PRECO_COMB_BICO (
    PRECO_COMB_BICO_ID INTEGER NOT NULL PRIMARY KEY,
    EMPRESA_ID         INTEGER NOT NULL,
    PRECO_COMB_ID      INTEGER NOT NULL,
    BICO_ID            SMALLINT,
    TANQUE_ID          SMALLINT,
    TIPO_VENDA_ID      SMALLINT
);
CREATE TABLE BOMBA (
    BOMBA_ID        SMALLINT NOT NULL PRIMARY KEY,
    EMPRESA_ID      INTEGER NOT NULL,
    SN_ATIVO        CHAR(1),
    NUM_SERIE       VARCHAR(50),
    NOME_FABRICANTE VARCHAR(60),
    MODELO          VARCHAR(30),
    TIPO_MEDICAO    INTEGER
);
CREATE TABLE MEDICAO_FISICA (
    MEDICAO_FISICA_ID INTEGER NOT NULL PRIMARY KEY,
    EMPRESA_ID        INTEGER NOT NULL,
    TANQUE_ID         SMALLINT NOT NULL,
    COMBUSTIVEL_ID    SMALLINT NOT NULL,
    DAT_MOVIMENTO     DATE NOT NULL,
    TURNO_ID          SMALLINT NOT NULL,
    QTDE              NUMERIC(15,3),
    DENSIDADE         NUMERIC(15,4),
    LEITURA_CM        NUMERIC(15,2),
    DAT_INCLUSAO      TIMESTAMP
);
CREATE SEQUENCE GEN_MEDICAO_FISICA_ID;
CREATE TABLE DISTRIBUICAO_TANQUE (
    DISTRIBUICAO_TANQUE_ID INTEGER NOT NULL PRIMARY KEY,
    EMPRESA_ID             INTEGER NOT NULL,
    TANQUE_ID              SMALLINT NOT NULL,
    COMBUSTIVEL_ID         SMALLINT NOT NULL,
    QTDE                   NUMERIC(15,3),
    DAT_MOVIMENTO          DATE NOT NULL,
    TURNO_ID               SMALLINT
);
CREATE TABLE PEDIDO_LEITURA_TANQUES (
    PEDIDO_LEITURA_TANQUES_ID INTEGER NOT NULL PRIMARY KEY,
    EMPRESA_ID    INTEGER NOT NULL,
    DATA_PEDIDO   TIMESTAMP NOT NULL,
    SOLICITANTE   SMALLINT NOT NULL,
    CODIGO_TANQUE INTEGER,
    STATUS        SMALLINT
);
CREATE SEQUENCE GEN_PEDIDO_LEITURA_TANQUES_ID;
CREATE TABLE IPP_KMV (
    EMPRESA_ID   INTEGER NOT NULL,
    PRODUTO      VARCHAR(20) NOT NULL,
    TIPO         INTEGER NOT NULL,
    PONTOS       INTEGER NOT NULL,
    VIGENCIA_INI DATE NOT NULL,
    VIGENCIA_FIM DATE NOT NULL,
    NEGOCIO      VARCHAR(20),
    PRIMARY KEY (EMPRESA_ID, PRODUTO, TIPO)
);
CREATE TABLE IPP_COMBUSTIVEL (
    EMPRESA_ID     INTEGER NOT NULL,
    COMBUSTIVEL_ID INTEGER NOT NULL,
    CODIGO_IPP     VARCHAR(20) NOT NULL,
    PRIMARY KEY (EMPRESA_ID, COMBUSTIVEL_ID, CODIGO_IPP)
);
CREATE TABLE COMB_SUJ_TRIB_MONOFASICA (
    ID_COMB_MON     INTEGER NOT NULL PRIMARY KEY,
    CODIGO_ANP      VARCHAR(10),
    DESCRICAO       VARCHAR(100),
    PBIO            SMALLINT NOT NULL,
    ORIG_COMB       SMALLINT,
    U_TRIB          SMALLINT,
    AD_REM_ICMS     NUMERIC(15,4) NOT NULL,
    INICIO_VIGENCIA DATE NOT NULL,
    FIM_VIGENCIA    DATE
);
CREATE TABLE COMBUSTIVEL_EMPRESA (
    COMBUSTIVEL_EMPRESA_ID INTEGER NOT NULL PRIMARY KEY,
    EMPRESA_ID             INTEGER NOT NULL,
    COMBUSTIVEL_ID         INTEGER NOT NULL,
    PER_MISTURA_B100       NUMERIC(15,4) NOT NULL
);
CREATE TABLE COMBUSTIVEL_IMPORTADOR_PRODUTOR (
    COMB_IMP_PROD_ID INTEGER NOT NULL PRIMARY KEY,
    EMPRESA_ID       INTEGER NOT NULL,
    COMBUSTIVEL_ID   INTEGER NOT NULL,
    IND_IMPORTACAO   SMALLINT NOT NULL,
    UF_IMPORT_PRODUT CHAR(2),
    PER_ORIGINARIO   NUMERIC(15,4) NOT NULL
);
CREATE TABLE CHEQUE_SEMFUNDO (
    EMPRESA_ID               INTEGER NOT NULL,
    CHEQUE_SEMFUNDO_ID       INTEGER NOT NULL,
    TURNO_ID                 SMALLINT,
    RECIBO_PAG_CHEQUE_ID     INTEGER,
    BANCO_ID                 INTEGER,
    ALINEAS_ID               INTEGER,
    NUM_AGENCIA              VARCHAR(10),
    NUM_CONTA_CORRENTE       VARCHAR(20),
    NUM_CHEQUE               VARCHAR(10),
    NUM_CPF_CNPJ             VARCHAR(18),
    NOM_TITULAR              VARCHAR(60),
    NUM_CPF_CNPJ_RESPONSAVEL VARCHAR(18),
    NOME                     VARCHAR(60),
    OBSERVACOES              VARCHAR(200),
    MSG_OPERADOR             VARCHAR(200),
    VAL_CHEQUE               NUMERIC(15,2) NOT NULL,
    DAT_DEBITO               DATE,
    PRIMARY KEY (EMPRESA_ID, CHEQUE_SEMFUNDO_ID)
);
CREATE TABLE BOLETO (
    EMPRESA_ID          INTEGER NOT NULL,
    BOLETO_ID           INTEGER NOT NULL,
    PESSOA_ID           INTEGER,
    DAT_VENCIMENTO      DATE,
    RECIBO_PAGAMENTO_ID INTEGER,
    VAL_TOTAL           NUMERIC(15,2),
    SN_AVULSO           CHAR(1),
    PRIMARY KEY (EMPRESA_ID, BOLETO_ID)
);
CREATE TABLE EXTRATO (
    EMPRESA_ID          INTEGER NOT NULL,
    EXTRATO_ID          INTEGER NOT NULL,
    PESSOA_ID           INTEGER,
    BOLETO_ID           INTEGER,
    EMPRESA_BOLETO_ID   INTEGER,
    DAT_VENCIMENTO      DATE,
    RECIBO_PAGAMENTO_ID INTEGER,
    VAL_TOTAL           NUMERIC(15,2),
    PRIMARY KEY (EMPRESA_ID, EXTRATO_ID)
);
CREATE TABLE NF_ELETRONICA (
    EMPRESA_ID    INTEGER NOT NULL,
    NF_MODELO1_ID INTEGER NOT NULL,
    DADOS_XML     BLOB SUB_TYPE TEXT,
    STATUS        SMALLINT NOT NULL,
    PRIMARY KEY (EMPRESA_ID, NF_MODELO1_ID)
);
CREATE TABLE NF_MODELO1 (
    EMPRESA_ID          INTEGER NOT NULL,
    NF_MODELO1_ID       INTEGER NOT NULL,
    MODELO              VARCHAR(5),
    NUM_NF              VARCHAR(9),
    NUM_SERIE           VARCHAR(5),
    NUM_CPF_CNPJ        VARCHAR(18),
    PESSOA_ID           INTEGER,
    SN_NF_AVULSO        CHAR(1),
    SN_CANCELADA        CHAR(1),
    BOLETO_ID           INTEGER,
    EMPRESA_BOLETO_ID   INTEGER,
    DAT_VENCIMENTO      DATE,
    RECIBO_PAGAMENTO_ID INTEGER,
    VAL_TOTAL           NUMERIC(15,2),
    PRIMARY KEY (EMPRESA_ID, NF_MODELO1_ID)
);
CREATE TABLE REGIME_TRIBUTARIO (
    EMPRESA_ID  INTEGER NOT NULL,
    ANO         SMALLINT NOT NULL,
    TIPO_REGIME SMALLINT NOT NULL,
    PRIMARY KEY (EMPRESA_ID, ANO)
);
CREATE TABLE REGIME_TRIBUTARIO_ALIQUOTA (
    REGIME_TRIBUTARIO_ALIQUOTA_ID INTEGER NOT NULL PRIMARY KEY,
    PERIODO             DATE NOT NULL,
    PER_ALIQUOTA_PIS    NUMERIC(15,4) NOT NULL,
    PER_ALIQUOTA_COFINS NUMERIC(15,4) NOT NULL
);
CREATE TABLE NATUREZA_OPERACAO (
    NATUREZA_OPERACAO_ID INTEGER NOT NULL PRIMARY KEY,
    DESCRICAO            VARCHAR(60),
    DESCRICAO_IMPRESSAO  VARCHAR(60),
    TIPO                 CHAR(1),
    DEVOLUCAO            SMALLINT,
    GERA_CREDITO_ENTRADA SMALLINT,
    SN_NOTA_AVULSA       CHAR(1),
    PROCESSA_DESC_ACR    SMALLINT NOT NULL,
    SN_ATIVO             CHAR(1)
);
CREATE TABLE CFOP (
    NATUREZA_OPERACAO_ID INTEGER NOT NULL,
    CFOP                 VARCHAR(5) NOT NULL,
    DESCRICAO            VARCHAR(250),
    APELIDO              VARCHAR(60),
    SN_ATIVO             SMALLINT,
    OUTRO_ESTADO         CHAR(1),
    PRIMARY KEY (NATUREZA_OPERACAO_ID, CFOP)
);
CREATE TABLE PERFIL_IBPT (
    PERFIL_IBPT_ID  INTEGER NOT NULL PRIMARY KEY,
    VERSAO          VARCHAR(20),
    CHAVE           VARCHAR(20),
    FONTE           VARCHAR(60),
    VIGENCIA_INICIO DATE NOT NULL,
    VIGENCIA_FIM    DATE NOT NULL,
    UF              CHAR(2)
);
CREATE TABLE ALIQUOTAS_IBPT (
    ALIQUOTAS_IBPT_ID  INTEGER NOT NULL PRIMARY KEY,
    PERFIL_IBPT_ID     INTEGER,
    UF                 CHAR(2),
    TIPO               INTEGER NOT NULL,
    CODIGO             INTEGER NOT NULL,
    EX                 INTEGER NOT NULL,
    NACIONAL_FEDERAL   DOUBLE PRECISION NOT NULL,
    IMPORTADOS_FEDERAL DOUBLE PRECISION NOT NULL,
    ESTADUAL           DOUBLE PRECISION NOT NULL,
    MUNICIPAL          DOUBLE PRECISION NOT NULL
);
CREATE TABLE ALIQUOTA_CBS_IBS_UF (
    ALIQUOTA_CBS_IBS_UF_ID INTEGER NOT NULL PRIMARY KEY,
    UF              CHAR(2),
    CST             VARCHAR(3),
    CLASS_TRIB      VARCHAR(6),
    PRODUTO_ID      INTEGER,
    COMBUSTIVEL_ID  INTEGER,
    P_CBS           NUMERIC(15,4) NOT NULL,
    P_IBS_ESTADUAL  NUMERIC(15,4) NOT NULL,
    P_IBS_MUNICIPAL NUMERIC(15,4) NOT NULL
);
CREATE TABLE ALIQUOTA_CBS_IBS_UF_DIF (
    ALIQUOTA_CBS_IBS_UF_DIF_ID INTEGER NOT NULL PRIMARY KEY,
    UF                  CHAR(2),
    CST                 VARCHAR(3),
    CLASS_TRIB          VARCHAR(6),
    PRODUTO_ID          INTEGER,
    COMBUSTIVEL_ID      INTEGER,
    P_CBS_DIF           NUMERIC(15,4) NOT NULL,
    P_IBS_ESTADUAL_DIF  NUMERIC(15,4) NOT NULL,
    P_IBS_MUNICIPAL_DIF NUMERIC(15,4) NOT NULL,
    P_CBS_RED           NUMERIC(15,4) NOT NULL,
    P_IBS_ESTADUAL_RED  NUMERIC(15,4) NOT NULL,
    P_IBS_MUNICIPAL_RED NUMERIC(15,4) NOT NULL
);
CREATE TABLE PRIMEIRO_DOC_ECF_DIA (
    EMPRESA_ID                  INTEGER NOT NULL PRIMARY KEY,
    DH_EMISSAO_PRIMEIRO_DOC_DIA TIMESTAMP,
    NUMERO_SERIE_ECF            VARCHAR(30),
    MF_ADICIONAL                VARCHAR(5),
    TIPO_ECF                    VARCHAR(10),
    MARCA_ECF                   VARCHAR(30),
    MODELO_ECF                  VARCHAR(30)
);
CREATE TABLE MAQUINA_CARTAO (
    MAQUINA_CARTAO_ID             INTEGER NOT NULL PRIMARY KEY,
    EMPRESA_ID                    INTEGER NOT NULL,
    DESCRICAO                     VARCHAR(40),
    PDV_ID                        INTEGER NOT NULL,
    GERENCIADOR_TEF_ID            INTEGER NOT NULL,
    REDE_ADMINISTRADORA_CARTAO_ID INTEGER,
    NUMERO_TERMINAL               VARCHAR(20),
    NUMERO_SERIE                  VARCHAR(30),
    CODIGO_ESTABELECIMENTO        VARCHAR(30),
    SN_ATIVO                      SMALLINT NOT NULL
);
CREATE TABLE MAQUINA_SMART_POS (
    MAQUINA_SMART_POS_ID          SMALLINT NOT NULL PRIMARY KEY,
    EMPRESA_ID                    INTEGER NOT NULL,
    NUM_SERIE                     VARCHAR(30),
    REDE_ADMINISTRADORA_CARTAO_ID INTEGER NOT NULL,
    CODIGO_STONE                  VARCHAR(60),
    ATIVO                         SMALLINT NOT NULL
);
CREATE TABLE PRM_ATR_LOGICO_MAQ_SMART_POS (
    MAQUINA_SMART_POS_ID SMALLINT NOT NULL,
    PRM_ATR_LOGICO_ID    INTEGER NOT NULL,
    VALOR                VARCHAR(100),
    PRIMARY KEY (MAQUINA_SMART_POS_ID, PRM_ATR_LOGICO_ID)
);
CREATE TABLE CONFIG_AUTOATENDIMENTO (
    EMPRESA_ID                  INTEGER NOT NULL PRIMARY KEY,
    QT_MAX_PARCELAS             SMALLINT,
    VL_MINIMO_PARCELA           NUMERIC(15,2),
    NOME_BOTAO_CARTAO_LOJA      VARCHAR(30),
    COR_BOTAO_CARTAO_LOJA       VARCHAR(10),
    COR_FONTE_BOTAO_CARTAO_LOJA VARCHAR(10),
    IMG_BOTAO_CARTAO_LOJA       BLOB,
    IMG_TELA_INICIAL            BLOB,
    DT_ALTERACAO                TIMESTAMP NOT NULL
);
CREATE TABLE PRM_ATR_LOGICO_CONFIG_AUTOATEND (
    EMPRESA_ID        INTEGER NOT NULL,
    PRM_ATR_LOGICO_ID INTEGER NOT NULL,
    VALOR             VARCHAR(100),
    PRIMARY KEY (EMPRESA_ID, PRM_ATR_LOGICO_ID)
);
/* The settlement (quitacao) of a customer's documents at the till (001 Quitacao.SolicitarQuitacao and
   EfetivarQuitacaoDocumentosCliente): the open documents come from SP_QUITACAO_NOTAS_PRAZO; the settlement takes
   receipt ids from SP_GEN_RECIBO_*, writes the receipt and marks each document settled with it (its
   EMPRESA_RECIBO_PAGAMENTO_ID/RECIBO_PAGAMENTO_ID). An open document is one without a receipt. */
ALTER TABLE REQUISICAO ADD EMPRESA_RECIBO_PAGAMENTO_ID INTEGER;
ALTER TABLE PARCELA_CREDIARIO ADD EMPRESA_RECIBO_PAGAMENTO_ID INTEGER;
ALTER TABLE CARTA_FRETE ADD EMPRESA_RECIBO_PAGAMENTO_ID INTEGER;
ALTER TABLE EXTRATO ADD EMPRESA_RECIBO_PAGAMENTO_ID INTEGER;
ALTER TABLE BOLETO ADD EMPRESA_RECIBO_PAGAMENTO_ID INTEGER;
CREATE TABLE RECIBO_PAGAMENTO (
    EMPRESA_ID           INTEGER NOT NULL,
    RECIBO_PAGAMENTO_ID  INTEGER NOT NULL,
    EMPRESA_PESSOA_ID    INTEGER,
    PESSOA_ID            INTEGER,
    DAT_MOVIMENTO        DATE,
    FORMA_QUITACAO       SMALLINT,
    TURNO_ID             SMALLINT,
    PDV_ID               SMALLINT,
    TIPO_QUITACAO        VARCHAR(3),
    USUARIO              VARCHAR(15),
    QTD_NOTA_SELEC       INTEGER,
    VAL_NOTA_SELEC       NUMERIC(15,2),
    QTD_HAVER_SELEC      INTEGER,
    VAL_HAVER_SELEC      NUMERIC(15,2),
    VAL_HAVER_GERADO     NUMERIC(15,2),
    VAL_DEBITO_GERADO    NUMERIC(15,2),
    FUNCIONARIO_ID       INTEGER,
    VAL_JUROS            NUMERIC(15,2),
    RECEITA_ID           INTEGER,
    VAL_DESCONTO         NUMERIC(15,2),
    DESPESA_NIVEL3_ID    INTEGER,
    VAL_ACRESCIMO        NUMERIC(15,2),
    RECEITA_ACRESCIMO_ID INTEGER,
    VAL_TARIFA           NUMERIC(15,2),
    VAL_PAGO             NUMERIC(15,2),
    PRIMARY KEY (EMPRESA_ID, RECIBO_PAGAMENTO_ID)
);
CREATE TABLE RECIBO_PAG_CHEQUE (
    EMPRESA_ID           INTEGER NOT NULL,
    RECIBO_PAG_CHEQUE_ID INTEGER NOT NULL,
    DAT_MOVIMENTO        DATE,
    TURNO_ID             SMALLINT,
    PDV_ID               SMALLINT,
    TIPO_DEPOSITO        SMALLINT,
    USUARIO              VARCHAR(15),
    QTDE                 INTEGER,
    VAL_BRUTO            NUMERIC(15,2),
    VAL_DEPOSITO         NUMERIC(15,2),
    FUNCIONARIO_ID       INTEGER,
    PRIMARY KEY (EMPRESA_ID, RECIBO_PAG_CHEQUE_ID)
);
CREATE SEQUENCE GEN_RECIBO_PAGAMENTO_ID;
CREATE SEQUENCE GEN_RECIBO_PAG_CHEQUE_ID;

SET TERM ^ ;

/* Next payment receipt id and next cheque receipt id (as the till's 030 procedures.sql gives them). */
CREATE PROCEDURE SP_GEN_RECIBO_PAGAMENTO_ID
RETURNS (
  ID INTEGER)
AS
BEGIN
  ID = GEN_ID(GEN_RECIBO_PAGAMENTO_ID, 1);
  SUSPEND;
END^

CREATE PROCEDURE SP_GEN_RECIBO_PAG_CHEQUE_ID
RETURNS (
  ID INTEGER)
AS
BEGIN
  ID = GEN_ID(GEN_RECIBO_PAG_CHEQUE_ID, 1);
  SUSPEND;
END^

/* A profile's value for the company (PERFIL_EMPRESA_EMPRESA), else the network's (PERFIL_REDE); VALOR_INTEGER is the
   value as an integer when it is numeric (as the till's 030 procedures.sql gives it). */
CREATE PROCEDURE SP_PERFIL_EMPRESA_REDE (
  EMPRESA_ID INTEGER,
  PERFIL_ID INTEGER)
RETURNS (
  VALOR VARCHAR(100),
  VALOR_INTEGER INTEGER)
AS
BEGIN
  SELECT VALOR FROM PERFIL_EMPRESA_EMPRESA WHERE EMPRESA_ID = :EMPRESA_ID AND PERFIL_EMPRESA_ID = :PERFIL_ID INTO :VALOR;
  IF (VALOR IS NULL) THEN
    SELECT VALOR FROM PERFIL_REDE WHERE PERFIL_REDE_ID = :PERFIL_ID INTO :VALOR;

  IF (TRIM(VALOR) SIMILAR TO '[0-9]{1,9}') THEN
    VALOR_INTEGER = CAST(TRIM(VALOR) AS INTEGER);

  SUSPEND;
END^

/* The statement of the notes a customer's receipts settled (001 Quitacao.ObterDadosRequisicoes, shown after the
   settlement when profile 128 is "s"): for each receipt of the customer (RECIBO_PAGAMENTO) moved between DATA_INICIAL
   and DATA_FINAL, the notes it settled, directly or through the statement holding them, one row per item of the
   note (NOTA_TIPO 1; a note without items gives one row with its value). EMPRESA_ID null gives all companies; the
   other filters apply when given (the back office's notes have no cancelled state, so SN_CANCELADAS is not read). */
CREATE PROCEDURE SP_EXTRATO_NOTA_PRAZO_QUITADA (
  EMPRESA_ID INTEGER,
  DATA_INICIAL DATE,
  DATA_FINAL DATE,
  EMPRESA_PESSOA_ID INTEGER,
  PESSOA_ID INTEGER,
  CONVENIADO_ID INTEGER,
  PLACA VARCHAR(10),
  NOTA_ID_FILTRO INTEGER,
  SN_CANCELADAS CHAR(1),
  NOTA_INICIAL INTEGER,
  NOTA_FINAL INTEGER,
  TURNO_FILTRO INTEGER)
RETURNS (
  RECIBO_PAGAMENTO_ID INTEGER,
  NOTA_ID INTEGER,
  NOTA_TIPO SMALLINT,
  DAT_MOVIMENTO DATE,
  TURNO_ID SMALLINT,
  MOTORISTA VARCHAR(100),
  PLACA_ID VARCHAR(10),
  KM INTEGER,
  MARCA VARCHAR(100),
  DESCRICAO VARCHAR(100),
  NIVEL1_DESCRICAO VARCHAR(100),
  QTDE NUMERIC(15,4),
  VAL_ITEM NUMERIC(15,2))
AS
  DECLARE VARIABLE EMPRESA_RECIBO INTEGER;
  DECLARE VARIABLE EMPRESA_NOTA INTEGER;
  DECLARE VARIABLE VALOR_NOTA NUMERIC(15,2);
  DECLARE VARIABLE TEM_ITENS SMALLINT;
BEGIN
  NOTA_TIPO = 1;
  FOR SELECT RP.EMPRESA_ID, RP.RECIBO_PAGAMENTO_ID
        FROM RECIBO_PAGAMENTO RP
       WHERE RP.PESSOA_ID = :PESSOA_ID
         AND (:EMPRESA_PESSOA_ID IS NULL OR RP.EMPRESA_PESSOA_ID = :EMPRESA_PESSOA_ID)
         AND (:EMPRESA_ID IS NULL OR RP.EMPRESA_ID = :EMPRESA_ID)
         AND RP.DAT_MOVIMENTO BETWEEN :DATA_INICIAL AND :DATA_FINAL
       ORDER BY RP.RECIBO_PAGAMENTO_ID
        INTO :EMPRESA_RECIBO, :RECIBO_PAGAMENTO_ID
  DO
  BEGIN
    FOR SELECT R.EMPRESA_ID, R.REQUISICAO_ID, CAST(R.DAT_MOVIMENTO AS DATE), R.TURNO_ID, R.MOTORISTA, R.PLACA_ID,
               CAST(R.KM AS INTEGER), R.MARCA, R.VAL_TOTAL
          FROM REQUISICAO R
          LEFT JOIN EXTRATO E ON E.EMPRESA_ID = R.EMPRESA_EXTRATO_ID AND E.EXTRATO_ID = R.EXTRATO_ID
         WHERE ((R.EMPRESA_RECIBO_PAGAMENTO_ID = :EMPRESA_RECIBO AND R.RECIBO_PAGAMENTO_ID = :RECIBO_PAGAMENTO_ID)
             OR (E.EMPRESA_RECIBO_PAGAMENTO_ID = :EMPRESA_RECIBO AND E.RECIBO_PAGAMENTO_ID = :RECIBO_PAGAMENTO_ID))
           AND (:CONVENIADO_ID IS NULL OR R.CONVENIADO_PESSOA_ID = :CONVENIADO_ID)
           AND (:PLACA IS NULL OR R.PLACA_ID = :PLACA)
           AND (:NOTA_ID_FILTRO IS NULL OR R.REQUISICAO_ID = :NOTA_ID_FILTRO)
           AND (:NOTA_INICIAL IS NULL OR R.REQUISICAO_ID >= :NOTA_INICIAL)
           AND (:NOTA_FINAL IS NULL OR R.REQUISICAO_ID <= :NOTA_FINAL)
           AND (:TURNO_FILTRO IS NULL OR R.TURNO_ID = :TURNO_FILTRO)
         ORDER BY R.REQUISICAO_ID
          INTO :EMPRESA_NOTA, :NOTA_ID, :DAT_MOVIMENTO, :TURNO_ID, :MOTORISTA, :PLACA_ID, :KM, :MARCA, :VALOR_NOTA
    DO
    BEGIN
      TEM_ITENS = 0;
      FOR SELECT COALESCE(PR.DESCRICAO, CB.DESCRICAO, SV.DESCRICAO), COALESCE(N1.DESCRICAO, TC.DESCRICAO, SN1.DESCRICAO),
                 I.QTDE, I.VAL_ITEM
            FROM ITEM_REQUISICAO I
            LEFT JOIN PRODUTO PR ON PR.PRODUTO_ID = I.PRODUTO_ID
            LEFT JOIN PRODUTO_NIVEL2 N2 ON N2.PRODUTO_NIVEL2_ID = PR.PRODUTO_NIVEL2_ID
            LEFT JOIN PRODUTO_NIVEL1 N1 ON N1.PRODUTO_NIVEL1_ID = N2.PRODUTO_NIVEL1_ID
            LEFT JOIN COMBUSTIVEL CB ON CB.COMBUSTIVEL_ID = I.COMBUSTIVEL_ID
            LEFT JOIN TIPO_COMBUSTIVEL TC ON TC.TIPO_COMBUSTIVEL_ID = CB.TIPO_COMBUSTIVEL_ID
            LEFT JOIN SERVICO SV ON SV.SERVICO_ID = I.SERVICO_ID
            LEFT JOIN SERVICO_NIVEL1 SN1 ON SN1.SERVICO_NIVEL1_ID = SV.SERVICO_NIVEL1_ID
           WHERE I.EMPRESA_ID = :EMPRESA_NOTA AND I.REQUISICAO_ID = :NOTA_ID
            INTO :DESCRICAO, :NIVEL1_DESCRICAO, :QTDE, :VAL_ITEM
      DO
      BEGIN
        TEM_ITENS = 1;
        SUSPEND;
      END
      IF (TEM_ITENS = 0) THEN
      BEGIN
        DESCRICAO = 'NOTA A PRAZO';
        NIVEL1_DESCRICAO = NULL;
        QTDE = 1;
        VAL_ITEM = VALOR_NOTA;
        SUSPEND;
      END
    END
  END
END^

/* A customer's open documents, in the columns and filters of the till's 030 procedures.sql on the back office's
   tables: notes a prazo (REQ, outside a statement and without installments), credit installments (CRD, outside a
   slip), freight letters (FRE, outside a statement), statements (EXT, outside a slip) and slips (BLQ), none with a
   receipt. ID_EMPRESA null gives all companies; NOTA_INICIAL/NOTA_FINAL limit the document id; documents moved
   after DATA_MOVIMENTO are left out; interest, surcharge, discount and fee are zero. */
CREATE PROCEDURE SP_QUITACAO_NOTAS_PRAZO (
  ID_EMPRESA INTEGER,
  EMPRESA_PESSOA_ID INTEGER,
  PESSOA_ID INTEGER,
  DATA_MOVIMENTO DATE,
  SN_CALCULAR_JUROS CHAR(1),
  NOTA_INICIAL INTEGER,
  NOTA_FINAL INTEGER)
RETURNS (
  EMPRESA_ID INTEGER,
  CHAVE_PRIMARIA INTEGER,
  CHAVE_SECUNDARIA INTEGER,
  DAT_MOVIMENTO DATE,
  DAT_VENCIMENTO DATE,
  DAT_FECHAMENTO DATE,
  DOC VARCHAR(7),
  NUM_DOCUMENTO VARCHAR(100),
  VAL_TOTAL NUMERIC(15,2),
  VAL_JUROS NUMERIC(15,2),
  VAL_ACRESCIMO NUMERIC(15,2),
  VAL_DESCONTO NUMERIC(15,2),
  VAL_TARIFA NUMERIC(15,2),
  MOTORISTA_CONVENIADO VARCHAR(100),
  PLACA VARCHAR(10),
  SN_BOL_VINC_NFS_NAO_AUTORIZADAS CHAR(1),
  MODELO_NF VARCHAR(5),
  STATUS_NF SMALLINT)
AS
BEGIN
  FOR SELECT R.EMPRESA_ID, R.REQUISICAO_ID, CAST(NULL AS INTEGER), CAST(R.DAT_MOVIMENTO AS DATE), CAST(R.DAT_FECHAMENTO AS DATE),
             CAST(R.DAT_FECHAMENTO AS DATE), CAST('REQ' AS VARCHAR(7)), CAST(COALESCE(R.NUM_DOCUMENTO, R.REQUISICAO_ID) AS VARCHAR(100)), R.VAL_TOTAL,
             CAST(R.MOTORISTA AS VARCHAR(100)), CAST(R.PLACA_ID AS VARCHAR(10)), NF.MODELO, NE.STATUS
        FROM REQUISICAO R
        LEFT JOIN NF_MODELO1 NF ON NF.EMPRESA_ID = R.EMPRESA_ID AND NF.NF_MODELO1_ID = R.NF_MODELO1_ID
        LEFT JOIN NF_ELETRONICA NE ON NE.EMPRESA_ID = R.EMPRESA_ID AND NE.NF_MODELO1_ID = R.NF_MODELO1_ID
       WHERE R.PESSOA_ID = :PESSOA_ID AND R.RECIBO_PAGAMENTO_ID IS NULL AND R.EXTRATO_ID IS NULL
         AND NOT EXISTS(SELECT 1 FROM PARCELA_CREDIARIO P WHERE P.EMPRESA_ID = R.EMPRESA_ID AND P.REQUISICAO_ID = R.REQUISICAO_ID)
      UNION ALL
      SELECT P.EMPRESA_ID, R.REQUISICAO_ID, P.PARCELA_CREDIARIO_ID, CAST(R.DAT_MOVIMENTO AS DATE),
             CAST(P.DAT_VENCIMENTO AS DATE), CAST(P.DAT_VENCIMENTO AS DATE), 'CRD', P.NUM_DOCUMENTO, P.VAL_TOTAL,
             R.MOTORISTA, R.PLACA_ID, NULL, NULL
        FROM PARCELA_CREDIARIO P
        JOIN REQUISICAO R ON R.EMPRESA_ID = P.EMPRESA_ID AND R.REQUISICAO_ID = P.REQUISICAO_ID
       WHERE R.PESSOA_ID = :PESSOA_ID AND P.RECIBO_PAGAMENTO_ID IS NULL AND P.BOLETO_ID IS NULL
      UNION ALL
      SELECT C.EMPRESA_ID, C.CARTA_FRETE_ID, NULL, CAST(C.DAT_MOVIMENTO AS DATE), CAST(C.DAT_FECHAMENTO AS DATE),
             CAST(C.DAT_FECHAMENTO AS DATE), 'FRE', C.NUM_DOCUMENTO, C.VAL_FRETE,
             C.MOTORISTA, C.PLACA_ID, NULL, NULL
        FROM CARTA_FRETE C
       WHERE C.PESSOA_ID = :PESSOA_ID AND C.RECIBO_PAGAMENTO_ID IS NULL AND C.EXTRATO_ID IS NULL
      UNION ALL
      SELECT E.EMPRESA_ID, E.EXTRATO_ID, NULL, CAST(NULL AS DATE), E.DAT_VENCIMENTO,
             CAST(NULL AS DATE), 'EXT', E.EXTRATO_ID, E.VAL_TOTAL, NULL, NULL, NULL, NULL
        FROM EXTRATO E
       WHERE E.PESSOA_ID = :PESSOA_ID AND E.RECIBO_PAGAMENTO_ID IS NULL AND E.BOLETO_ID IS NULL
      UNION ALL
      SELECT B.EMPRESA_ID, B.BOLETO_ID, NULL, CAST(NULL AS DATE), B.DAT_VENCIMENTO,
             NULL, 'BLQ', B.BOLETO_ID, B.VAL_TOTAL, NULL, NULL, NULL, NULL
        FROM BOLETO B
       WHERE B.PESSOA_ID = :PESSOA_ID AND B.RECIBO_PAGAMENTO_ID IS NULL
        INTO :EMPRESA_ID, :CHAVE_PRIMARIA, :CHAVE_SECUNDARIA, :DAT_MOVIMENTO, :DAT_VENCIMENTO,
             :DAT_FECHAMENTO, :DOC, :NUM_DOCUMENTO, :VAL_TOTAL,
             :MOTORISTA_CONVENIADO, :PLACA, :MODELO_NF, :STATUS_NF
  DO
  BEGIN
    IF ((:ID_EMPRESA IS NULL OR EMPRESA_ID = :ID_EMPRESA)
        AND (:DATA_MOVIMENTO IS NULL OR DAT_MOVIMENTO IS NULL OR DAT_MOVIMENTO <= :DATA_MOVIMENTO)
        AND (:NOTA_INICIAL IS NULL OR CHAVE_PRIMARIA >= :NOTA_INICIAL)
        AND (:NOTA_FINAL IS NULL OR CHAVE_PRIMARIA <= :NOTA_FINAL)) THEN
    BEGIN
      DAT_MOVIMENTO = COALESCE(DAT_MOVIMENTO, DAT_VENCIMENTO, :DATA_MOVIMENTO, CURRENT_DATE);
      VAL_JUROS = 0;
      VAL_ACRESCIMO = 0;
      VAL_DESCONTO = 0;
      VAL_TARIFA = 0;
      SN_BOL_VINC_NFS_NAO_AUTORIZADAS = 'N';
      SUSPEND;
    END
  END
END^

SET TERM ; ^

COMMIT;
