/* Tabela de codigos da ANP para o CFWin (chave: o codigo) */
EXECUTE PROCEDURE SP_CRIAR_TRIGGER_CFWIN('CODIGO_ANP', 'CODIGO_ANP', 'CODIGO', NULL, NULL, NULL);
