/* Gerenciador TEF da integracao iFood: o CFWin o identifica pelo codigo 17 (GerenciadorDelivery.ObterCodigoSistemaPagamentoIntegrado)
   e registra nele os pagamentos feitos no iFood, outro sistema de pagamento integrado (TiposComunicacaoTEF.ExterioIntegrado) */
UPDATE OR INSERT INTO GERENCIADOR_TEF (GERENCIADOR_TEF_ID, DESCRICAO, NOME_APRESENTACAO, TIPO_COMUNICACAO) VALUES (17, 'IFOOD', 'iFood', 7) MATCHING (GERENCIADOR_TEF_ID);
