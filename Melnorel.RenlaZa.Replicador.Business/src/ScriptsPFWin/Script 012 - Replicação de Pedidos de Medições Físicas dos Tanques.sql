/* Pedidos de medicao fisica dos tanques para o CFWin: so o pedido novo (o Replicador devolve ao PFWin a situacao
   aguardando o caixa, o que nao gera outra tarefa) */
EXECUTE PROCEDURE SP_CRIAR_TRIGGER_CFWIN('PEDIDO_LEITURA_TANQUES', 'PEDIDO_LEITURA_TANQUES', 'PEDIDO_LEITURA_TANQUES_ID', 'EMPRESA_ID', NULL, 'INSERTING');
