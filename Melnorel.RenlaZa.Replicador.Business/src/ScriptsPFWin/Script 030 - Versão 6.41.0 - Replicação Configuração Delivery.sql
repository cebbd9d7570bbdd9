/* Configuracao do delivery da empresa (tabela DELIVERY do PFWin: loja e credenciais) para o CFWin, tarefa DELIVERY */
EXECUTE PROCEDURE SP_CRIAR_TRIGGER_CFWIN('DELIVERY', 'DELIVERY', 'DELIVERY_ID', 'EMPRESA_ID', NULL, NULL);
