/*
 * Stand-in for the database of the back office (PFWin), another program: the back-office tables that
 * the replication reads and writes, in the columns it uses. The tests create a Firebird database with
 * this schema (tests/BancoRetaguardaTeste.cs); the replication's own tables there (REPLICACAO_CFWIN,
 * SCRIPT_CFWIN) come from the replicator's scripts (020 src/ScriptsPFWin), run as it runs them.
 */
CREATE TABLE BANCO (
    BANCO_ID  INTEGER NOT NULL PRIMARY KEY,
    NOM_BANCO VARCHAR(50) NOT NULL
);
