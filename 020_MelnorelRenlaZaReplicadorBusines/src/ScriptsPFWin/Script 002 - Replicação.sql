/* Fila de replicação de dados do PFWin para o CFWin: uma tarefa (inclusão I, alteração U, exclusão D) por registro
   e empresa, lida pelo Replicador em ordem de REPLICACAO_CFWIN_ID */
CREATE TABLE REPLICACAO_CFWIN (
    REPLICACAO_CFWIN_ID INTEGER NOT NULL PRIMARY KEY,
    EMPRESA_ID          INTEGER NOT NULL,
    TABELA              VARCHAR(31) NOT NULL,
    OPERACAO            CHAR(1) NOT NULL,
    CHAVE_PRIMARIA      VARCHAR(100),
    CLASSE_PESSOA       CHAR(1)
);

GRANT ALL ON REPLICACAO_CFWIN TO REPLICADORCFWIN;
