/* Gerenciador TEF da Auttar: o caixa o reconhece pelo tipo de comunicacao (TiposComunicacaoTEF.TEFAuttar) */
UPDATE GERENCIADOR_TEF SET TIPO_COMUNICACAO = 1 WHERE UPPER(DESCRICAO) CONTAINING 'AUTTAR';
