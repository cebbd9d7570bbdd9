/* Os atributos do produto por empresa (PRM_ATR_LOGICO_PRODUTO) vao na consulta do produto: a trigger registra a tarefa
   do PRODUTO da empresa */
EXECUTE PROCEDURE SP_CRIAR_TRIGGER_CFWIN('PRM_ATR_LOGICO_PRODUTO', 'PRODUTO', 'PRODUTO_ID', 'EMPRESA_ID', NULL, NULL);
