/* Tabela de controle dos scripts do CFWin executados no banco de dados do PFWin (Replicador.obterScriptsPFWin) */
CREATE TABLE SCRIPT_CFWIN (
    SCRIPT_CFWIN_ID    INTEGER NOT NULL PRIMARY KEY,
    FINALIDADE         VARCHAR(100),
    DATA_HORA_EXECUCAO TIMESTAMP,
    STATUS             SMALLINT,
    MSG_ERRO           VARCHAR(300)
);

GRANT ALL ON SCRIPT_CFWIN TO REPLICADORCFWIN;
