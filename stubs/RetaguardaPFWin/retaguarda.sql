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
    CF_WINDOWS                     SMALLINT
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
    NUM_DOCUMENTO                  INTEGER,
    PLACA_ID                       VARCHAR(7),
    MOTORISTA                      VARCHAR(100),
    TIPO_MODALIDADE                VARCHAR(100),
    PRM_MODALIDADE_PRAZO_ID        INTEGER,
    VAL_TOTAL                      NUMERIC(15,4),
    CFWIN_ID                       INTEGER,
    FUNCIONARIO_ID                 INTEGER,
    RECIBO_PAGAMENTO_ID            INTEGER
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
    HORA_ABERTURA                  TIMESTAMP,
    HORA_FECHAMENTO                TIMESTAMP,
    DATA_HORA_FECHADO_NO_CAIXA     TIMESTAMP,
    STATUS                         SMALLINT,
    OBS                            VARCHAR(100)
);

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
    NUM_LACRE                      INTEGER
);

CREATE TABLE MOVIMENTO_ENC (
    EMPRESA_ID                     INTEGER,
    DAT_MOVIMENTO                  TIMESTAMP,
    TURNO_ID                       SMALLINT,
    BICO_ID                        INTEGER,
    TANQUE_ID                      INTEGER,
    COMBUSTIVEL_ID                 INTEGER,
    ENC_FECHAMENTO_LTS             NUMERIC(15,4),
    ENC_FECHAMENTO_VAL             NUMERIC(15,4),
    PRECISAO_ENC                   VARCHAR(100),
    QTD_AFERICAO                   NUMERIC(15,4),
    TIPO_VENDA_ID                  INTEGER,
    MANUT_BICO_ID                  INTEGER,
    MOVIMENTO_ENC_ID               INTEGER
);

CREATE TABLE MOVIMENTO_CARTAO (
    EMPRESA_ID                     INTEGER,
    MOVIMENTO_CARTAO_ID            INTEGER,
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
    MAQUINA_CARTAO_ID              INTEGER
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
    CFWIN_ID                       INTEGER
);

CREATE TABLE PARCELA_CREDIARIO (
    EMPRESA_ID                     INTEGER,
    REQUISICAO_ID                  INTEGER,
    PARCELA_CREDIARIO_ID           INTEGER,
    DAT_VENCIMENTO                 TIMESTAMP,
    NUM_DOCUMENTO                  INTEGER,
    VAL_TOTAL                      NUMERIC(15,4)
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
    NUM_DOCUMENTO                  INTEGER,
    SITUACAO                       SMALLINT,
    ECF_CONSUMIDOR_ID              INTEGER,
    PLACA_ID                       VARCHAR(7),
    MARCA                          VARCHAR(100),
    KM                             NUMERIC(15,4),
    MOTORISTA                      VARCHAR(100),
    PESO_CHEGADA                   NUMERIC(15,4),
    DAT_INCLUSAO                   TIMESTAMP,
    TIPO_CARTA_FRETE               VARCHAR(100),
    PESSOA_ID                      INTEGER,
    EMPRESA_PESSOA_ID              INTEGER,
    CFWIN_ID                       INTEGER,
    FUNCIONARIO_ID                 INTEGER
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
    EMPRESA_RECIBO_PAG_CHEQUE_ID   INTEGER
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
    NUM_TELEFONE                   INTEGER,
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

CREATE TABLE MOVIMENTO_SERVICO (
    EMPRESA_ID                     INTEGER,
    MOVIMENTO_SERVICO_ID           INTEGER,
    PRC_VENDA                      NUMERIC(15,4),
    SERVICO_ID                     INTEGER,
    TIPO_VENDA_ID                  INTEGER,
    DAT_MOVIMENTO                  TIMESTAMP,
    TURNO_ID                       SMALLINT,
    PDV_ID                         SMALLINT,
    PESSOA_ID                      INTEGER,
    QTDE                           NUMERIC(15,4),
    VAL_TOTAL                      NUMERIC(15,4)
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
    PDV_ID                         SMALLINT,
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
CREATE SEQUENCE GEN_DESC_ITEM_CONSUMIDOR_99_ID;
