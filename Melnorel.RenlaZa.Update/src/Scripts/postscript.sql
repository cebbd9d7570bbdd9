/*
 * postscript.sql - roda por ultimo, depois de procedures.sql e triggers.sql (Update.executarScripts com
 * antesDeAtualizarEstruturaBanco = false). Update.preencherNumeroVersaoBD troca {VersaoBD} pela versao de
 * Melnorel.RenlaZa.Data.dll e {IdInfoVersaoBD} pelo id de InformacoesGeraisSistema.VersaoBancoDados (46):
 * o banco registra em INFO_SISTEMA a versao a que a atualizacao o levou.
 */

UPDATE OR INSERT INTO INFO_SISTEMA (INFO_SISTEMA_ID, DESCRICAO, VALOR)
VALUES ({IdInfoVersaoBD}, 'VersaoBancoDados', '{VersaoBD}')
MATCHING (INFO_SISTEMA_ID);
