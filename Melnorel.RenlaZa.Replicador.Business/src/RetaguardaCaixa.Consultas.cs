/*
 * Back-office (PFWin) queries of the tables that CaixaRetaguarda.Processar accepts, beside the
 * builders of RetaguardaCaixa.cs and Despacho.cs; ObterInstrucao (Lacunas.cs) dispatches to them. Each selects the columns its reader processarXxx reads, with the key columns
 * first and in the order Processar joins them ("a|b|c"), because the batch finds a task's row by
 * position. Without ids a query brings the whole table; with ids only those keys: a one-column
 * key as an IN list, a composite key as (a AND b) OR ... Tables of one company (an EMPRESA_ID of
 * their own and a reader keyed without it) are limited to RegistroConexaoAtual.IdEmpresa; documents
 * keyed by "EMPRESA_ID|id" come for any company, as their readers keep the company; person data
 * passes obterClausulaWherePessoa, as ENDERECO does. Where a reader reads another table (the
 * company's SIGLA of cheques, MOVIMENTO_ENC for ENCERRANTE_BICO, ARQUIVO for EXECUTAVEIS), the query
 * reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Business;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class RetaguardaCaixa
    {
        #region Montagem das consultas
        /// <summary>
        /// Junta a consulta às condições informadas (as nulas não entram) e termina o comando como os demais.
        /// </summary>
        private static string montarInstrucao(string selectSql, params string[] condicoes)
        {
            // Blank or null conditions are dropped before joining. The builders pass null when
            // there are no ids, or when a filter does not apply, such as the company filter of
            // grupos de preço under PrecoEspecialCentralizado. For example, montarInstrucao(sql,
            // null, "EMPRESA_ID = 5") keeps only the second condition.
            var validas = condicoes.Where(c => !Util.IsNullOrTrimEmpty(c)).ToArray();
            // Every remaining condition is joined with AND, so a condition holding an OR must
            // bring its own parentheses. With no remaining condition there is no WHERE and the
            // whole table comes. The trailing blank line ends each command the same way; for the
            // example above the result is sql + " WHERE EMPRESA_ID = 5" + two line breaks.
            return selectSql + (validas.Length > 0 ? " WHERE " + string.Join(" AND ", validas) : string.Empty) + " \r\n\r\n";
        }

        /// <summary>
        /// Chave numérica de uma coluna: campo IN (ids); null sem ids.
        /// </summary>
        private static string condicaoIds(string campo, string[] ids)
        {
            // The ids enter the list as written, without quotes, so each is expected to be a
            // numeric literal. Distinct drops repeats, so ["3", "7", "3"] on PAIS_ID gives
            // "PAIS_ID IN (3, 7)". A null or empty array gives null, which montarInstrucao leaves
            // out.
            return Util.IsNullOrEmpty(ids) ? null : campo + " IN (" + string.Join(", ", ids.Distinct()) + ")";
        }

        /// <summary>
        /// Chave texto de uma coluna: campo IN ('a', 'b'), com os apóstrofos dobrados; null sem ids.
        /// </summary>
        private static string condicaoTextos(string campo, string[] ids)
        {
            // Same as condicaoIds, but each value passes through textoSQL, so it is quoted with
            // its apostrophes doubled. For example, ["AB'C", "D"] gives "CODIGO IN ('AB''C',
            // 'D')". Duplicates are removed before quoting.
            return Util.IsNullOrEmpty(ids) ? null : campo + " IN (" + string.Join(", ", ids.Distinct().Select(textoSQL)) + ")";
        }

        /// <summary>
        /// Chave composta "a|b|...": ((campo1='a' AND campo2='b') OR ...); null sem ids. Os valores vão entre
        /// apóstrofos (o Firebird os converte ao tipo da coluna), pois uma parte pode ser texto.
        /// </summary>
        private static string condicaoChaves(string[] ids, params string[] campos)
        {
            // No ids means no key condition at all, so the caller's other conditions (company, UF)
            // decide alone and the whole filtered table comes.
            if (Util.IsNullOrEmpty(ids))
                return null;

            // Each distinct id becomes one parenthesized AND group, and the groups are joined by
            // OR with a line break. The outer parentheses keep the OR chain intact when
            // montarInstrucao ANDs it with the company filter.
            return "(" + string.Join(" OR \r\n", ids.Distinct().Select(id =>
            {
                // Parts are matched to the fields by position. The id must list its parts in the
                // same order as the campos argument, which the builders pass in the order of their
                // key columns.
                string[] partes = id.Split('|');
                // partes[i] is read for every field, so an id with fewer parts than fields throws
                // IndexOutOfRangeException, and extra parts are ignored. For example, "1|20" with
                // EMPRESA_ID, BOLETO_ID gives "(EMPRESA_ID='1' AND BOLETO_ID='20')".
                return "(" + string.Join(" AND ", campos.Select((campo, i) => campo + "=" + textoSQL(partes[i]))) + ")";
            })) + ")";
        }

        /// <summary>
        /// Quotes a value for the SQL text. Null becomes the empty literal, and each apostrophe is
        /// doubled so the value cannot end the literal early.
        /// </summary>
        private static string textoSQL(string valor)
        {
            return "'" + (valor ?? string.Empty).Replace("'", "''") + "'";
        }

        /// <summary>
        /// Registros da empresa do caixa que está sendo replicado.
        /// </summary>
        private static string condicaoEmpresa(string campo)
        {
            // IdEmpresa is read at each call and written unquoted, so the filter follows whatever
            // connection is current when the query is built. With IdEmpresa 5 and campo
            // "PE.EMPRESA_ID" the result is "PE.EMPRESA_ID = 5".
            return string.Format("{0} = {1}", campo, RegistroConexaoAtual.IdEmpresa);
        }
        #endregion

        #region Cadastros gerais
        /// <summary>
        /// A network-wide table: there is no company filter, so without ids every fuel type comes,
        /// and with ids only those numeric keys.
        /// </summary>
        private string obterInstrucaoTipoCombustivel(string[] ids)
        {
            return montarInstrucao(@"
                SELECT TIPO_COMBUSTIVEL_ID
                      ,DESCRICAO
                      ,CODNOME_COMB
                      ,ORDEM_COMB
                      ,UND_MEDIDA
                      ,SN_LMC
                      ,SN_COMBUSTIVEL
                      ,CODIGO_DOS
                  FROM TIPO_COMBUSTIVEL", condicaoIds("TIPO_COMBUSTIVEL_ID", ids));
        }

        /// <summary>
        /// Network-wide and keyed by PAIS_ID alone. CIDADE rows carry PAIS_ID, so countries are
        /// what city references point to.
        /// </summary>
        private string obterInstrucaoPais(string[] ids)
        {
            return montarInstrucao(@"
                SELECT PAIS_ID
                      ,NOME
                  FROM PAIS", condicaoIds("PAIS_ID", ids));
        }

        /// <summary>
        /// PAIS_ID is read as the fifth column. Moving it or inserting a column before it shifts
        /// what the reader takes by position.
        /// </summary>
        private string obterInstrucaoCidade(string[] ids)
        {
            return montarInstrucao(@"
                SELECT CIDADE_ID
                      ,NOME
                      ,UF
                      ,COD_CIDADE
                      ,PAIS_ID
                  FROM CIDADE", condicaoIds("CIDADE_ID", ids));
        }

        /// <summary>
        /// Empresas da rede (os cheques e documentos de outras empresas as referenciam).
        /// </summary>
        private string obterInstrucaoEmpresa(string[] ids)
        {
            // Not limited to the caixa's company, so every company row comes. Documents of other
            // companies and the SIGLA joined into cheques can then find their company. The long
            // column list is read by position, so new columns belong at the end.
            return montarInstrucao(@"
                SELECT EMPRESA_ID
                      ,NOM_EMPRESA
                      ,FANTASIA
                      ,SIGLA
                      ,NUM_CNPJ
                      ,NUM_IE
                      ,NUM_IM
                      ,ENDERECO
                      ,COMPLEMENTO
                      ,BAIRRO
                      ,CEP
                      ,CX_POSTAL
                      ,CIDADE_ID
                      ,UF
                      ,LOGO
                      ,FUNCAO
                      ,EMAIL
                      ,CONTATO
                      ,SITE
                      ,TEL_CONTATO
                      ,TEL_COMERCIAL
                      ,TEL_CELULAR
                      ,TEL_FAX
                      ,PER_ISS
                      ,BANDEIRA
                      ,CAE
                      ,CNAE
                      ,SN_ATIVO
                      ,SN_LANC_BANCARIO_MATRIZ
                      ,MODO_OPERACAO_BANCO_DADOS
                      ,TIPO_EMPRESA
                      ,COD_BARRAS
                      ,NUM_ESTABELECIMENTO
                      ,REGIME_ESPECIAL_TRIBUT_ISSQN
                      ,NOME_CONTADOR
                      ,CPF_CONTADOR
                      ,CRC_CONTADOR
                      ,EMAIL_CONTADOR
                      ,TEL_CONTADOR
                      ,BAIRRO_CONTADOR
                      ,CIDADE_ID_CONTADOR
                      ,DAT_INCLUIDO
                      ,DAT_ALTERADO
                  FROM EMPRESA", condicaoIds("EMPRESA_ID", ids));
        }

        /// <summary>
        /// Two conditions are ANDed: the requested PDV ids and the caixa's company. An id that
        /// belongs to another company therefore returns no row.
        /// </summary>
        private string obterInstrucaoPDV(string[] ids)
        {
            return montarInstrucao(@"
                SELECT PDV_ID
                      ,COBERTURA_ID
                      ,DESCRICAO
                      ,RESPONSAVEL_FECHAMENTO
                  FROM PDV", condicaoIds("PDV_ID", ids), condicaoEmpresa("EMPRESA_ID"));
        }

        /// <summary>
        /// Same shape as PDV: the ids, then the company filter. Without ids, every PDA of the
        /// caixa's company comes.
        /// </summary>
        private string obterInstrucaoPDA(string[] ids)
        {
            return montarInstrucao(@"
                SELECT PDA_ID
                      ,COBERTURA_ID
                      ,DESCRICAO
                      ,TRANSFERIR_PARA_PDV
                  FROM PDA", condicaoIds("PDA_ID", ids), condicaoEmpresa("EMPRESA_ID"));
        }

        /// <summary>
        /// Network-wide list. CHEQUE_SEMFUNDO rows carry ALINEAS_ID, which refers to these keys.
        /// </summary>
        private string obterInstrucaoAlineas(string[] ids)
        {
            return montarInstrucao(@"
                SELECT ALINEAS_ID
                      ,DESCRICAO
                  FROM ALINEAS", condicaoIds("ALINEAS_ID", ids));
        }

        /// <summary>
        /// The key column is RETIRADA_TIPO_ID; ids given for this task are matched against it as
        /// numbers.
        /// </summary>
        private string obterInstrucaoTipoRetirada(string[] ids)
        {
            return montarInstrucao(@"
                SELECT RETIRADA_TIPO_ID
                      ,DESCRICAO
                      ,DESCRICAO_ABREVIADA
                  FROM RETIRADA_TIPO", condicaoIds("RETIRADA_TIPO_ID", ids));
        }

        /// <summary>
        /// No company filter: every modality row comes when no ids are given.
        /// </summary>
        private string obterInstrucaoTipoModalidadeCaixa(string[] ids)
        {
            return montarInstrucao(@"
                SELECT TIPO_MODALIDADE_CAIXA_ID
                      ,DESCRICAO
                      ,SN_UTILIZADO
                      ,PRM_OPERACAO
                  FROM TIPO_MODALIDADE_CAIXA", condicaoIds("TIPO_MODALIDADE_CAIXA_ID", ids));
        }

        /// <summary>
        /// First level of the expense tree, with no parent column. Level 2 rows refer to it by
        /// DESPESA_NIVEL1_ID.
        /// </summary>
        private string obterInstrucaoDespesaNivel1(string[] ids)
        {
            return montarInstrucao(@"
                SELECT DESPESA_NIVEL1_ID
                      ,DESCRICAO
                      ,GERAR_RESULTADO_OPERACIONAL
                  FROM DESPESA_NIVEL1", condicaoIds("DESPESA_NIVEL1_ID", ids));
        }

        /// <summary>
        /// The second column is the parent level 1 key, so a level 2 row is read after its parent.
        /// </summary>
        private string obterInstrucaoDespesaNivel2(string[] ids)
        {
            return montarInstrucao(@"
                SELECT DESPESA_NIVEL2_ID
                      ,DESPESA_NIVEL1_ID
                      ,DESCRICAO
                  FROM DESPESA_NIVEL2", condicaoIds("DESPESA_NIVEL2_ID", ids));
        }

        /// <summary>
        /// Carries its level 2 parent in the second column. The remaining columns are flags read by
        /// position.
        /// </summary>
        private string obterInstrucaoDespesaNivel3(string[] ids)
        {
            return montarInstrucao(@"
                SELECT DESPESA_NIVEL3_ID
                      ,DESPESA_NIVEL2_ID
                      ,DESCRICAO
                      ,PRM_EMISSAO_PAG
                      ,PRM_FLUXO_CAIXA
                      ,PRM_DESPESA_UNICA
                      ,PRM_COMPRA_COMBUSTIVEL
                      ,SN_INTEGRACAO_CONTABIL
                      ,PERMITIR_LANCAMENTO_CAIXA
                  FROM DESPESA_NIVEL3", condicaoIds("DESPESA_NIVEL3_ID", ids));
        }

        /// <summary>
        /// Revenue types come from the RECEITA table and are keyed by RECEITA_ID. There is no
        /// company filter.
        /// </summary>
        private string obterInstrucaoTipoReceita(string[] ids)
        {
            return montarInstrucao(@"
                SELECT RECEITA_ID
                      ,DESCRICAO
                      ,GERAR_RESULTADO_OPERACIONAL
                      ,SN_INTEGRACAO_CONTABIL
                      ,PERMITIR_LANCAMENTO_CAIXA
                      ,SUB_TIPO_RECEITA
                  FROM RECEITA", condicaoIds("RECEITA_ID", ids));
        }

        /// <summary>
        /// Valores dos perfis da empresa do caixa.
        /// </summary>
        private string obterInstrucaoPerfilEmpresa(string[] ids)
        {
            // EMPRESA_ID is filtered but not selected. The reader receives only the profile key
            // and its value, which hold for the caixa's company.
            return montarInstrucao(@"
                SELECT PERFIL_EMPRESA_ID
                      ,VALOR
                  FROM PERFIL_EMPRESA_EMPRESA", condicaoIds("PERFIL_EMPRESA_ID", ids), condicaoEmpresa("EMPRESA_ID"));
        }

        /// <summary>
        /// Network-level values: no company filter, one row per PERFIL_REDE_ID.
        /// </summary>
        private string obterInstrucaoPerfilRede(string[] ids)
        {
            return montarInstrucao(@"
                SELECT PERFIL_REDE_ID
                      ,VALOR
                  FROM PERFIL_REDE", condicaoIds("PERFIL_REDE_ID", ids));
        }

        private string obterInstrucaoRedeAdministradoraCartao(string[] ids)
        {
            // Network-wide list. MAQUINA_CARTAO and MAQUINA_SMART_POS rows refer to these keys.
            return montarInstrucao(@"
                SELECT REDE_ADMINISTRADORA_CARTAO_ID
                      ,DESCRICAO
                  FROM REDE_ADMINISTRADORA_CARTAO", condicaoIds("REDE_ADMINISTRADORA_CARTAO_ID", ids));
        }

        private string obterInstrucaoBandeiraCartao(string[] ids)
        {
            // Network-wide, with the SEFAZ code read as the third column.
            return montarInstrucao(@"
                SELECT BANDEIRA_CARTAO_ID
                      ,DESCRICAO
                      ,COD_BANDEIRA_SEFAZ
                  FROM BANDEIRA_CARTAO", condicaoIds("BANDEIRA_CARTAO_ID", ids));
        }

        private string obterInstrucaoSubtipoPrazo(string[] ids)
        {
            // Keyed by SUB_TIPO_PRAZO_ID, with no company filter.
            return montarInstrucao(@"
                SELECT SUB_TIPO_PRAZO_ID
                      ,DESCRICAO
                  FROM SUB_TIPO_PRAZO", condicaoIds("SUB_TIPO_PRAZO_ID", ids));
        }

        private string obterInstrucaoChequeModeloImpressao(string[] ids)
        {
            // Layout coordinates are read by position after the key, description, bank and
            // continuous-form flag. Reordering them would move each printed field to the wrong
            // place in the caixa.
            return montarInstrucao(@"
                SELECT CHEQUE_MODELO_IMPRESSAO_ID
                      ,DESCRICAO
                      ,BANCO_ID
                      ,SN_FORMULARIO_CONTINUO
                      ,NUM_LINHAS
                      ,VALOR_Y
                      ,VALOR_X
                      ,EXTENSO1_Y
                      ,EXTENSO1_X
                      ,EXTENSO1_W
                      ,EXTENSO2_Y
                      ,EXTENSO2_X
                      ,EXTENSO2_W
                      ,NOMINAL_Y
                      ,NOMINAL_X
                      ,CIDADE_Y
                      ,CIDADE_X
                      ,DIA_Y
                      ,DIA_X
                      ,MES_Y
                      ,MES_X
                      ,ANO_Y
                      ,ANO_X
                      ,OBSERVACAO_Y
                      ,OBSERVACAO_X
                      ,DAT_INCLUSAO
                  FROM CHEQUE_MODELO_IMPRESSAO", condicaoIds("CHEQUE_MODELO_IMPRESSAO_ID", ids));
        }

        private string obterInstrucaoFilaProducao(string[] ids)
        {
            // Network-wide production queues, keyed by FILA_PRODUCAO_ID.
            return montarInstrucao(@"
                SELECT FILA_PRODUCAO_ID
                      ,DESCRICAO
                      ,TIPO_FILA_PRODUCAO_ID
                      ,SN_ATIVO
                  FROM FILA_PRODUCAO", condicaoIds("FILA_PRODUCAO_ID", ids));
        }

        private string obterInstrucaoListaServicos(string[] ids)
        {
            // SERVICO rows carry LISTA_SERVICOS_ID, which refers to these keys. Network-wide.
            return montarInstrucao(@"
                SELECT LISTA_SERVICOS_ID
                      ,CODIGO
                      ,DESCRICAO
                  FROM LISTA_SERVICOS", condicaoIds("LISTA_SERVICOS_ID", ids));
        }

        private string obterInstrucaoCodigoANP(string[] ids)
        {
            // The key is CODIGO, passed through condicaoTextos, so ids are quoted rather than
            // inserted as numbers. With no ids every code comes.
            return montarInstrucao(@"
                SELECT CODIGO
                      ,DESCRICAO
                      ,GERA_BLOCO_ICMSDEST
                  FROM CODIGO_ANP", condicaoTextos("CODIGO", ids));
        }

        /// <summary>
        /// Arquivos baixados via LiveUpdate (tabela ARQUIVO, tarefa EXECUTAVEIS). A versão é a quarta coluna:
        /// ReplicarTabelaPFWin a lê por posição (ItemArray[3]).
        /// </summary>
        private string obterInstrucaoArquivoDownload(string[] ids)
        {
            // No company filter: every downloadable file row comes without ids, or only the listed
            // ARQUIVO_ID values.
            return montarInstrucao(@"
                SELECT ARQUIVO_ID
                      ,CATEGORIA
                      ,NOME
                      ,VERSAO
                      ,EXECUTAVEL
                  FROM ARQUIVO", condicaoIds("ARQUIVO_ID", ids));
        }

        private string obterInstrucaoMotivoDesoneracaoICMS(string[] ids)
        {
            // The table is MOTIVOS_DESONERACAO_ICMS, but its key column is
            // MOTIVO_DESONERACAO_ICMS_ID, and that column is what the ids are matched against.
            return montarInstrucao(@"
                SELECT MOTIVO_DESONERACAO_ICMS_ID
                      ,DESCRICAO
                  FROM MOTIVOS_DESONERACAO_ICMS", condicaoIds("MOTIVO_DESONERACAO_ICMS_ID", ids));
        }

        private string obterInstrucaoDelivery(string[] ids)
        {
            // Limited to the caixa's company. The reader takes the six columns in this order, with
            // DELIVERY_ID first as the key.
            return montarInstrucao(@"
                SELECT DELIVERY_ID
                      ,ID_LOJA
                      ,CLIENT_ID
                      ,CLIENT_SECRET
                      ,USUARIO
                      ,SENHA
                  FROM DELIVERY", condicaoIds("DELIVERY_ID", ids), condicaoEmpresa("EMPRESA_ID"));
        }

        private string obterInstrucaoParametroIntegracaoSistema(string[] ids)
        {
            // Definitions of integration parameters, with no company. PRM_INTEGRACAO_VALOR rows
            // refer to them by PRM_INTEGRACAO_ID.
            return montarInstrucao(@"
                SELECT PRM_INTEGRACAO_ID
                      ,NOME_CAMPO
                      ,HINT
                      ,VALOR_PADRAO
                  FROM PRM_INTEGRACAO", condicaoIds("PRM_INTEGRACAO_ID", ids));
        }

        /// <summary>
        /// Valores gerais (sem empresa) e os da empresa do caixa.
        /// </summary>
        private string obterInstrucaoValorParametroIntegracaoSistema(string[] ids)
        {
            // The third condition carries its own parentheses because montarInstrucao joins with
            // AND. With ids [4] and company 5, the text is "PRM_INTEGRACAO_VALOR_ID IN (4) AND
            // (EMPRESA_ID IS NULL OR EMPRESA_ID = 5)". Without the parentheses, AND would bind
            // first and every row of company 5 would come regardless of the ids.
            return montarInstrucao(@"
                SELECT PRM_INTEGRACAO_VALOR_ID
                      ,PRM_INTEGRACAO_ID
                      ,PRODUTO_ID
                      ,PRODUTO_NIVEL1_ID
                      ,COMBUSTIVEL_ID
                      ,EMPRESA_SERVICO_ID
                      ,EMPRESA_ID
                      ,VALOR
                  FROM PRM_INTEGRACAO_VALOR", condicaoIds("PRM_INTEGRACAO_VALOR_ID", ids), "(EMPRESA_ID IS NULL OR " + condicaoEmpresa("EMPRESA_ID") + ")");
        }

        /// <summary>
        /// Um registro por empresa: a chave (e o Id no caixa) é a própria EMPRESA_ID.
        /// </summary>
        private string obterInstrucaoModeloDocumentoFiscalAcobertamento(string[] ids)
        {
            // EMPRESA_ID serves both as the id condition and as the company filter. Any id other
            // than the caixa's company yields no row, and without ids at most that company's row
            // comes.
            return montarInstrucao(@"
                SELECT EMPRESA_ID
                      ,MODELO
                  FROM MODELO_DOC_FISCAL_ACOBERTAMENTO", condicaoIds("EMPRESA_ID", ids), condicaoEmpresa("EMPRESA_ID"));
        }
        #endregion

        #region Pessoas
        private string obterInstrucaoTelefone(string[] ids)
        {
            // The join matches both PESSOA_ID and EMPRESA_PESSOA_ID, since a person is identified
            // by the pair. A phone without a matching PESSOA row is dropped by the INNER JOIN. The
            // alias P is handed to obterClausulaWherePessoa so its clause applies to the joined
            // person.
            return montarInstrucao(@"
                SELECT T.FONE_ID
                      ,T.PESSOA_ID
                      ,T.TIPO_TELEFONE
                      ,T.NUM_TELEFONE
                      ,T.OBSERVACAO
                  FROM TELEFONE T
                  INNER JOIN PESSOA P ON (P.PESSOA_ID = T.PESSOA_ID AND P.EMPRESA_PESSOA_ID = T.EMPRESA_PESSOA_ID)",
                condicaoIds("T.FONE_ID", ids), obterClausulaWherePessoa("P"));
        }

        private string obterInstrucaoEmail(string[] ids)
        {
            // Same join and person clause as TELEFONE. The four SN_ flags follow the e-mail and
            // its note, in the order the reader takes them.
            return montarInstrucao(@"
                SELECT E.EMAIL_ID
                      ,E.PESSOA_ID
                      ,E.EMAIL
                      ,E.OBSERVACAO
                      ,E.SN_NFE
                      ,E.SN_BOLETO
                      ,E.SN_FECHAMENTO
                      ,E.SN_CUPOM_FISCAL
                  FROM EMAIL E
                  INNER JOIN PESSOA P ON (P.PESSOA_ID = E.PESSOA_ID AND P.EMPRESA_PESSOA_ID = E.EMPRESA_PESSOA_ID)",
                condicaoIds("E.EMAIL_ID", ids), obterClausulaWherePessoa("P"));
        }

        /// <summary>
        /// O leitor marca a pessoa (chave) como restrita na empresa do caixa.
        /// </summary>
        private string obterInstrucaoRestricaoPessoa(string[] ids)
        {
            // PESSOA_ID comes first because it is the key the reader uses. Three conditions are
            // ANDed: ids on R.PESSOA_ID, the caixa's company on R.EMPRESA_ID, and the person
            // clause on P.
            return montarInstrucao(@"
                SELECT R.PESSOA_ID
                      ,R.RESTR_CLIENTE_ABAST_ID
                  FROM RESTR_CLIENTE_ABAST R
                  INNER JOIN PESSOA P ON (P.PESSOA_ID = R.PESSOA_ID AND P.EMPRESA_PESSOA_ID = R.EMPRESA_PESSOA_ID)",
                condicaoIds("R.PESSOA_ID", ids), condicaoEmpresa("R.EMPRESA_ID"), obterClausulaWherePessoa("P"));
        }

        /// <summary>
        /// Chave "EMPRESA_ID|GRUPO_PRECO_ID|EMPRESA_PESSOA_ID|PESSOA_ID"; a empresa segue a regra dos grupos de preço.
        /// </summary>
        private string obterInstrucaoGrupoPrecoPessoa(string[] ids)
        {
            // Under PrecoEspecialCentralizado the company condition is null and montarInstrucao
            // drops it, so price groups of every company come; otherwise only the caixa's company.
            // For example, id "5|2|1|300" becomes "(G.EMPRESA_ID='5' AND G.GRUPO_PRECO_ID='2' AND
            // G.EMPRESA_PESSOA_ID='1' AND G.PESSOA_ID='300')".
            return montarInstrucao(@"
                SELECT G.EMPRESA_ID
                      ,G.GRUPO_PRECO_ID
                      ,G.EMPRESA_PESSOA_ID
                      ,G.PESSOA_ID
                  FROM GRUPO_PRECO_PESSOA G
                  INNER JOIN PESSOA P ON (P.PESSOA_ID = G.PESSOA_ID AND P.EMPRESA_PESSOA_ID = G.EMPRESA_PESSOA_ID)",
                condicaoChaves(ids, "G.EMPRESA_ID", "G.GRUPO_PRECO_ID", "G.EMPRESA_PESSOA_ID", "G.PESSOA_ID"),
                RegistroConexaoAtual.PrecoEspecialCentralizado ? null : condicaoEmpresa("G.EMPRESA_ID"), obterClausulaWherePessoa("P"));
        }
        #endregion

        #region Produtos e serviços
        /// <summary>
        /// Chave "PRODUTO_ID|COD_BARRA", dos produtos da empresa do caixa.
        /// </summary>
        private string obterInstrucaoCodigoBarraProduto(string[] ids)
        {
            // COD_BARRA may be text, so the key goes through condicaoChaves, which quotes both
            // parts. The company is taken from PRODUTO_EMPRESA, joined by product, because the
            // barcode row is filtered through it.
            return montarInstrucao(@"
                SELECT C.PRODUTO_ID
                      ,C.COD_BARRA
                      ,C.SN_GTIN
                  FROM COD_BARRA_PRODUTO C
                  INNER JOIN PRODUTO_EMPRESA PE ON (PE.PRODUTO_ID = C.PRODUTO_ID)",
                condicaoChaves(ids, "C.PRODUTO_ID", "C.COD_BARRA"), condicaoEmpresa("PE.EMPRESA_ID"));
        }

        /// <summary>
        /// Chave "componente|produto pai" (PRODUTO_ID|PRODUTO_PAI_ID); só os produtos pai da empresa, que o leitor
        /// encontra no caixa.
        /// </summary>
        private string obterInstrucaoComponente(string[] ids)
        {
            // The join uses PRODUTO_PAI_ID, so it is the parent product that must belong to the
            // caixa's company. Components are not checked against PRODUTO_EMPRESA here.
            return montarInstrucao(@"
                SELECT C.PRODUTO_ID
                      ,C.PRODUTO_PAI_ID
                      ,C.QTD_COMPONENTE
                  FROM COMPONENTE C
                  INNER JOIN PRODUTO_EMPRESA PE ON (PE.PRODUTO_ID = C.PRODUTO_PAI_ID)",
                condicaoChaves(ids, "C.PRODUTO_ID", "C.PRODUTO_PAI_ID"), condicaoEmpresa("PE.EMPRESA_ID"));
        }

        /// <summary>
        /// Só os serviços da empresa do caixa (SERVICO_EMPRESA), como os preços especiais os limitam.
        /// </summary>
        private string obterInstrucaoServico(string[] ids)
        {
            // The company filter applies to SE, the SERVICO_EMPRESA row joined by service. A
            // service with no SERVICO_EMPRESA row for the caixa's company does not come, even when
            // its id is requested.
            return montarInstrucao(@"
                SELECT S.SERVICO_ID
                      ,S.DESCRICAO
                      ,S.SERVICO_NIVEL1_ID
                      ,S.SN_ATIVO
                      ,S.PER_COMISSAO
                      ,S.VAL_COMISSAO
                      ,S.PRC_VEN_VISTA
                      ,S.PRC_VEN_PRAZO
                      ,S.PRC_VEN_PROMOCAO
                      ,S.SIT_TRIB
                      ,S.PER_ISSQN
                      ,S.COD_TICKET_TEF
                      ,S.COD_TICKETCAR
                      ,S.CST_PIS_COFINS
                      ,S.CODIGO_NBS
                      ,S.CODIGO_CNAE
                      ,S.LISTA_SERVICOS_ID
                      ,S.NATUREZA_OPERACAO_ISSQN_ID
                  FROM SERVICO S
                  INNER JOIN SERVICO_EMPRESA SE ON (SE.SERVICO_ID = S.SERVICO_ID)",
                condicaoIds("S.SERVICO_ID", ids), condicaoEmpresa("SE.EMPRESA_ID"));
        }

        /// <summary>
        /// Estoque contábil dos produtos na empresa do caixa (chave: o produto).
        /// </summary>
        private string obterInstrucaoEstoqueProduto(string[] ids)
        {
            // EMPRESA_ID is filtered but not selected, so each row is identified by PRODUTO_ID
            // alone within the caixa's company.
            return montarInstrucao(@"
                SELECT PRODUTO_ID
                      ,QTDE_CONTABIL
                  FROM ESTOQUE_PRODUTO", condicaoIds("PRODUTO_ID", ids), condicaoEmpresa("EMPRESA_ID"));
        }

        /// <summary>
        /// Chave "EMPRESA_ID|PRODUTO_NIVEL1_ID|COBERTURA_ID".
        /// </summary>
        private string obterInstrucaoProdutoNivel1Cobertura(string[] ids)
        {
            // The key includes EMPRESA_ID, yet the company filter is also applied. A key naming
            // another company, such as "9|4|2" while the caixa is company 5, therefore returns
            // nothing.
            return montarInstrucao(@"
                SELECT EMPRESA_ID
                      ,PRODUTO_NIVEL1_ID
                      ,COBERTURA_ID
                  FROM PRODUTO_NIVEL1_COBERTURA", condicaoChaves(ids, "EMPRESA_ID", "PRODUTO_NIVEL1_ID", "COBERTURA_ID"), condicaoEmpresa("EMPRESA_ID"));
        }

        private string obterInstrucaoLocalEstoque(string[] ids)
        {
            // Limited to the caixa's company. COBERTURA_ID is the third column read.
            return montarInstrucao(@"
                SELECT LOCAL_ESTOQUE_ID
                      ,DESCRICAO
                      ,COBERTURA_ID
                  FROM LOCAL_ESTOQUE", condicaoIds("LOCAL_ESTOQUE_ID", ids), condicaoEmpresa("EMPRESA_ID"));
        }

        /// <summary>
        /// Chave "EMPRESA_ID|PRODUTO_ID": um local por produto na empresa.
        /// </summary>
        private string obterInstrucaoLocalEstoqueProduto(string[] ids)
        {
            // Only the first two columns form the key. LOCAL_ESTOQUE_ID and the quantities are
            // plain values, so a product has one row per company here.
            return montarInstrucao(@"
                SELECT EMPRESA_ID
                      ,PRODUTO_ID
                      ,LOCAL_ESTOQUE_ID
                      ,QTDE
                      ,QTDE_REPOSICAO
                      ,ORDEM_EXPOSICAO
                  FROM LOCAL_ESTOQUE_PRODUTO", condicaoChaves(ids, "EMPRESA_ID", "PRODUTO_ID"), condicaoEmpresa("EMPRESA_ID"));
        }

        /// <summary>
        /// Chave "EMPRESA_ID|TRANSFERENCIA_ESTOQUE_ID".
        /// </summary>
        private string obterInstrucaoTransferenciaEstoque(string[] ids)
        {
            // The key is the pair EMPRESA_ID and TRANSFERENCIA_ESTOQUE_ID, quoted by
            // condicaoChaves, and the rows are also limited to the caixa's company.
            return montarInstrucao(@"
                SELECT EMPRESA_ID
                      ,TRANSFERENCIA_ESTOQUE_ID
                      ,LOCAL_ESTOQUE_ID
                      ,PRODUTO_ID
                      ,DATA
                      ,TURNO_ID
                      ,QTDE
                      ,OPERACAO
                  FROM TRANSFERENCIA_ESTOQUE", condicaoChaves(ids, "EMPRESA_ID", "TRANSFERENCIA_ESTOQUE_ID"), condicaoEmpresa("EMPRESA_ID"));
        }

        /// <summary>
        /// Chave "EMPRESA_ID|PRODUTO_ID|COMBUSTIVEL_ID" (0 na parte que não se aplica).
        /// </summary>
        private string obterInstrucaoEstoqueInicialDia(string[] ids)
        {
            // Every key part is quoted, so the 0 used for a part that does not apply travels as
            // '0'. For example, "5|0|12" matches EMPRESA_ID 5, PRODUTO_ID 0 and COMBUSTIVEL_ID 12.
            return montarInstrucao(@"
                SELECT EMPRESA_ID
                      ,PRODUTO_ID
                      ,COMBUSTIVEL_ID
                      ,QUANTIDADE
                      ,DH_PRIMEIRO_DOC_ECF
                  FROM ESTOQUE_INICIO_DIA", condicaoChaves(ids, "EMPRESA_ID", "PRODUTO_ID", "COMBUSTIVEL_ID"), condicaoEmpresa("EMPRESA_ID"));
        }

        private string obterInstrucaoCompra(string[] ids)
        {
            // Purchase headers of the caixa's company, keyed by COMPRA_ID.
            return montarInstrucao(@"
                SELECT COMPRA_ID
                      ,DAT_MOVIMENTO
                      ,TURNO_ID
                  FROM COMPRA", condicaoIds("COMPRA_ID", ids), condicaoEmpresa("EMPRESA_ID"));
        }

        private string obterInstrucaoItemCompra(string[] ids)
        {
            // Items carry COMPRA_ID as the second column and have their own EMPRESA_ID filter, so
            // an item is limited by its own company column, not through its purchase.
            return montarInstrucao(@"
                SELECT ITEM_COMPRA_ID
                      ,COMPRA_ID
                      ,PRODUTO_ID
                      ,COMBUSTIVEL_ID
                      ,PRC_RETENCAO
                      ,PRC_UNITARIO
                      ,QTDE
                      ,QTDE_CAIXA
                      ,VAL_ICMS
                      ,VAL_ICMS_ST
                      ,VAL_ICMS_SUBSTITUTO
                      ,VAL_TOTAL
                  FROM ITEM_COMPRA", condicaoIds("ITEM_COMPRA_ID", ids), condicaoEmpresa("EMPRESA_ID"));
        }

        /// <summary>
        /// Combos ativos na empresa e na rede, como os grupos de combo (obterInstrucaoComboGrupo).
        /// </summary>
        private string obterInstrucaoComboMix(string[] ids)
        {
            // With ids, only the id list applies: no activation or company check is made. Without
            // ids, the first condition is null and the subquery instead keeps combos with
            // FL_ATIVAR = 1 that have an active TB_COMBO_MIX_EMPRESA link (FL_ATIVO = 1) to the
            // caixa's company. The two branches are mutually exclusive through
            // Util.IsNullOrEmpty(ids).
            return montarInstrucao(@"
                SELECT A.ID_COMBO_MIX
                      ,A.DESC_COMBO_MIX
                      ,A.DTINICIO_PROMO
                      ,A.DTFIM_PROMO
                      ,A.VL_TOTAL_COMBO_CUSTOMIZADO
                      ,A.CD_MIX
                      ,A.DESC_MIX
                      ,A.TRS_MIX
                      ,A.STATUS
                      ,A.DT_ALTERACAO
                  FROM TB_COMBO_MIX A", condicaoIds("A.ID_COMBO_MIX", ids), Util.IsNullOrEmpty(ids) ? @"A.FL_ATIVAR = 1 AND A.ID_COMBO_MIX IN (SELECT B.ID_COMBO_MIX
                                 FROM TB_COMBO_MIX_EMPRESA B
                                WHERE B.FL_ATIVO = 1 AND " + condicaoEmpresa("B.EMPRESA_ID") + ")" : null);
        }
        #endregion

        #region Combustíveis, tanques e bombas
        /// <summary>
        /// Preços por bico dos preços de combustível da empresa do caixa.
        /// </summary>
        private string obterInstrucaoPrecoCombustivelBico(string[] ids)
        {
            // Each row links a fuel price (PRECO_COMB_ID) to a nozzle, a tank and a sale type.
            // Rows are limited to the caixa's company.
            return montarInstrucao(@"
                SELECT PRECO_COMB_BICO_ID
                      ,PRECO_COMB_ID
                      ,BICO_ID
                      ,TANQUE_ID
                      ,TIPO_VENDA_ID
                  FROM PRECO_COMB_BICO", condicaoIds("PRECO_COMB_BICO_ID", ids), condicaoEmpresa("EMPRESA_ID"));
        }

        private string obterInstrucaoBomba(string[] ids)
        {
            // Pumps of the caixa's company, keyed by BOMBA_ID.
            return montarInstrucao(@"
                SELECT BOMBA_ID
                      ,SN_ATIVO
                      ,NUM_SERIE
                      ,NOME_FABRICANTE
                      ,MODELO
                      ,TIPO_MEDICAO
                  FROM BOMBA", condicaoIds("BOMBA_ID", ids), condicaoEmpresa("EMPRESA_ID"));
        }

        private string obterInstrucaoLacreBomba(string[] ids)
        {
            // Seals carry BOMBA_ID and TURNO_ID. Rows are limited to the caixa's company.
            return montarInstrucao(@"
                SELECT LACRE_BOMBA_ID
                      ,BOMBA_ID
                      ,TURNO_ID
                      ,NUM_LACRE
                      ,DAT_LACRACAO
                  FROM LACRE_BOMBA", condicaoIds("LACRE_BOMBA_ID", ids), condicaoEmpresa("EMPRESA_ID"));
        }

        private string obterInstrucaoMedicaoFisica(string[] ids)
        {
            // Physical tank readings of the caixa's company. QTDE, DENSIDADE and LEITURA_CM follow
            // the date and turno, in the order the reader takes them.
            return montarInstrucao(@"
                SELECT MEDICAO_FISICA_ID
                      ,TANQUE_ID
                      ,COMBUSTIVEL_ID
                      ,DAT_MOVIMENTO
                      ,TURNO_ID
                      ,QTDE
                      ,DENSIDADE
                      ,LEITURA_CM
                      ,DAT_INCLUSAO
                  FROM MEDICAO_FISICA", condicaoIds("MEDICAO_FISICA_ID", ids), condicaoEmpresa("EMPRESA_ID"));
        }

        private string obterInstrucaoDistribuicaoTanque(string[] ids)
        {
            // Limited to the caixa's company and keyed by DISTRIBUICAO_TANQUE_ID.
            return montarInstrucao(@"
                SELECT DISTRIBUICAO_TANQUE_ID
                      ,TANQUE_ID
                      ,COMBUSTIVEL_ID
                      ,QTDE
                      ,DAT_MOVIMENTO
                      ,TURNO_ID
                  FROM DISTRIBUICAO_TANQUE", condicaoIds("DISTRIBUICAO_TANQUE_ID", ids), condicaoEmpresa("EMPRESA_ID"));
        }

        /// <summary>
        /// Últimos encerrantes: a leitura mais recente (data, turno) de cada bico da empresa, da qual o leitor
        /// abre o encerrante do bico no caixa que ainda não tem nenhum.
        /// </summary>
        private string obterInstrucaoMovimentoEncerrantes(string[] ids)
        {
            // A row is kept only when no row of the same company and nozzle is later, either by
            // date or by a higher TURNO_ID on the same date. For example, for nozzle 3 with (day
            // 10, turno 1), (day 10, turno 2) and (day 9, turno 3), only (day 10, turno 2) comes.
            // Two rows with equal date and turno would both come. The filter also applies when ids
            // are given, so an id that is not the latest returns nothing.
            return montarInstrucao(@"
                SELECT M.MOVIMENTO_ENC_ID
                      ,M.BICO_ID
                      ,M.COMBUSTIVEL_ID
                      ,M.TANQUE_ID
                      ,M.DAT_MOVIMENTO
                      ,M.TURNO_ID
                      ,M.ENC_FECHAMENTO_LTS
                      ,M.QTD_AFERICAO
                  FROM MOVIMENTO_ENC M", condicaoIds("M.MOVIMENTO_ENC_ID", ids), condicaoEmpresa("M.EMPRESA_ID"), @"NOT EXISTS (SELECT 1 FROM MOVIMENTO_ENC M2
                   WHERE M2.EMPRESA_ID = M.EMPRESA_ID AND M2.BICO_ID = M.BICO_ID
                     AND (M2.DAT_MOVIMENTO > M.DAT_MOVIMENTO OR (M2.DAT_MOVIMENTO = M.DAT_MOVIMENTO AND M2.TURNO_ID > M.TURNO_ID)))");
        }

        /// <summary>
        /// Encerrantes de bico por data e turno, as linhas de MOVIMENTO_ENC que o leitor também consulta.
        /// </summary>
        private string obterInstrucaoEncerranteBico(string[] ids)
        {
            // Reads the same MOVIMENTO_ENC table as the last-encerrante query, but with no
            // latest-row filter and a different column set. Here the previous and new encerrantes
            // come, instead of fuel and tank.
            return montarInstrucao(@"
                SELECT MOVIMENTO_ENC_ID
                      ,BICO_ID
                      ,DAT_MOVIMENTO
                      ,TURNO_ID
                      ,ENC_FECHAMENTO_LTS
                      ,QTD_AFERICAO
                      ,ENC_ANTERIOR_LTS
                      ,ENC_NOVO_LTS
                  FROM MOVIMENTO_ENC", condicaoIds("MOVIMENTO_ENC_ID", ids), condicaoEmpresa("EMPRESA_ID"));
        }

        /// <summary>
        /// Controle de encerrantes do PAF, um por bico (chave: o bico).
        /// </summary>
        private string obterInstrucaoControleEncerrantesPAF(string[] ids)
        {
            // BICO_ID is both the key and the first column. Rows are limited to the caixa's
            // company.
            return montarInstrucao(@"
                SELECT BICO_ID
                      ,ID_ULTIMO_ABASTEC_ULTIMA_RZ
                      ,ENCERRANTE_ULTIMA_RZ
                      ,ID_ABASTEC_MAIS_RECENTE
                      ,ENCERRANTE_MAIS_RECENTE
                      ,QTD_TOTAL_ABASTEC_PERIODO
                  FROM CONTR_ENCERRANTES_PAF", condicaoIds("BICO_ID", ids), condicaoEmpresa("EMPRESA_ID"));
        }

        private string obterInstrucaoPedidoLeituraTanques(string[] ids)
        {
            // Tank reading requests of the caixa's company, keyed by PEDIDO_LEITURA_TANQUES_ID.
            return montarInstrucao(@"
                SELECT PEDIDO_LEITURA_TANQUES_ID
                      ,DATA_PEDIDO
                      ,SOLICITANTE
                      ,CODIGO_TANQUE
                  FROM PEDIDO_LEITURA_TANQUES", condicaoIds("PEDIDO_LEITURA_TANQUES_ID", ids), condicaoEmpresa("EMPRESA_ID"));
        }

        /// <summary>
        /// Chave "EMPRESA_ID|PRODUTO|TIPO".
        /// </summary>
        private string obterInstrucaoKMV(string[] ids)
        {
            // PRODUTO and TIPO are matched as quoted literals, like every part of a composite key.
            // The company filter also applies, so keys of other companies return nothing.
            return montarInstrucao(@"
                SELECT EMPRESA_ID
                      ,PRODUTO
                      ,TIPO
                      ,PONTOS
                      ,VIGENCIA_INI
                      ,VIGENCIA_FIM
                      ,NEGOCIO
                  FROM IPP_KMV", condicaoChaves(ids, "EMPRESA_ID", "PRODUTO", "TIPO"), condicaoEmpresa("EMPRESA_ID"));
        }

        /// <summary>
        /// Chave "EMPRESA_ID|COMBUSTIVEL_ID|CODIGO_IPP".
        /// </summary>
        private string obterInstrucaoIppCombustivel(string[] ids)
        {
            // All three key columns are selected in key order. Rows are limited to the caixa's
            // company.
            return montarInstrucao(@"
                SELECT EMPRESA_ID
                      ,COMBUSTIVEL_ID
                      ,CODIGO_IPP
                  FROM IPP_COMBUSTIVEL", condicaoChaves(ids, "EMPRESA_ID", "COMBUSTIVEL_ID", "CODIGO_IPP"), condicaoEmpresa("EMPRESA_ID"));
        }

        private string obterInstrucaoCombSujTribMonofasica(string[] ids)
        {
            // Network-wide, with no company or UF filter. CODIGO_ANP is the second column, a plain
            // value here.
            return montarInstrucao(@"
                SELECT ID_COMB_MON
                      ,CODIGO_ANP
                      ,DESCRICAO
                      ,PBIO
                      ,ORIG_COMB
                      ,U_TRIB
                      ,AD_REM_ICMS
                      ,INICIO_VIGENCIA
                      ,FIM_VIGENCIA
                  FROM COMB_SUJ_TRIB_MONOFASICA", condicaoIds("ID_COMB_MON", ids));
        }

        private string obterInstrucaoCombustivelEmpresa(string[] ids)
        {
            // EMPRESA_ID is selected as the second column even though the filter fixes it to the
            // caixa's company.
            return montarInstrucao(@"
                SELECT COMBUSTIVEL_EMPRESA_ID
                      ,EMPRESA_ID
                      ,COMBUSTIVEL_ID
                      ,PER_MISTURA_B100
                  FROM COMBUSTIVEL_EMPRESA", condicaoIds("COMBUSTIVEL_EMPRESA_ID", ids), condicaoEmpresa("EMPRESA_ID"));
        }

        private string obterInstrucaoCombustivelImportadorProdutor(string[] ids)
        {
            // Limited to the caixa's company, with EMPRESA_ID also read as the second column.
            return montarInstrucao(@"
                SELECT COMB_IMP_PROD_ID
                      ,EMPRESA_ID
                      ,COMBUSTIVEL_ID
                      ,IND_IMPORTACAO
                      ,UF_IMPORT_PRODUT
                      ,PER_ORIGINARIO
                  FROM COMBUSTIVEL_IMPORTADOR_PRODUTOR", condicaoIds("COMB_IMP_PROD_ID", ids), condicaoEmpresa("EMPRESA_ID"));
        }
        #endregion

        #region Documentos financeiros (chave "EMPRESA_ID|id")
        /// <summary>
        /// A sigla da empresa do cheque vem da tabela EMPRESA.
        /// </summary>
        private string obterInstrucaoCheque(string[] ids)
        {
            // There is no company filter, so without ids every cheque of every company comes. The
            // LEFT JOIN keeps a cheque whose company row is absent, with a null SIGLA. SIGLA is
            // the last column, after all of CHEQUE_PRE_AVISTA's.
            return montarInstrucao(@"
                SELECT C.EMPRESA_ID
                      ,C.CHEQUE_PRE_AVISTA_ID
                      ,C.CFWIN_ID
                      ,C.PDV_ID
                      ,C.DAT_MOVIMENTO
                      ,C.TURNO_ID
                      ,C.RECIBO_PAG_CHEQUE_ID
                      ,C.BANCO_ID
                      ,C.NUM_AGENCIA
                      ,C.NUM_CONTA_CORRENTE
                      ,C.NUM_CHEQUE
                      ,C.NUM_CPF_CNPJ
                      ,C.NOM_TITULAR
                      ,C.NUM_CPF_CNPJ_RESPONSAVEL
                      ,C.OBS
                      ,C.CMC7
                      ,C.VAL_CHEQUE
                      ,C.DAT_DEPOSITO
                      ,E.SIGLA
                  FROM CHEQUE_PRE_AVISTA C
                  LEFT JOIN EMPRESA E ON (E.EMPRESA_ID = C.EMPRESA_ID)", condicaoChaves(ids, "C.EMPRESA_ID", "C.CHEQUE_PRE_AVISTA_ID"));
        }

        private string obterInstrucaoChequeDevolvido(string[] ids)
        {
            // Same shape as the cheque query: composite key "EMPRESA_ID|CHEQUE_SEMFUNDO_ID", no
            // company filter, and SIGLA last through a LEFT JOIN. ALINEAS_ID refers to the ALINEAS
            // rows.
            return montarInstrucao(@"
                SELECT C.EMPRESA_ID
                      ,C.CHEQUE_SEMFUNDO_ID
                      ,C.TURNO_ID
                      ,C.RECIBO_PAG_CHEQUE_ID
                      ,C.BANCO_ID
                      ,C.ALINEAS_ID
                      ,C.NUM_AGENCIA
                      ,C.NUM_CONTA_CORRENTE
                      ,C.NUM_CHEQUE
                      ,C.NUM_CPF_CNPJ
                      ,C.NOM_TITULAR
                      ,C.NUM_CPF_CNPJ_RESPONSAVEL
                      ,C.NOME
                      ,C.OBSERVACOES
                      ,C.MSG_OPERADOR
                      ,C.VAL_CHEQUE
                      ,C.DAT_DEBITO
                      ,E.SIGLA
                  FROM CHEQUE_SEMFUNDO C
                  LEFT JOIN EMPRESA E ON (E.EMPRESA_ID = C.EMPRESA_ID)", condicaoChaves(ids, "C.EMPRESA_ID", "C.CHEQUE_SEMFUNDO_ID"));
        }

        private string obterInstrucaoRequisicao(string[] ids)
        {
            // Any company's requisitions come. EXTRATO_ID is paired with EMPRESA_EXTRATO_ID,
            // matching the two-part key that EXTRATO is queried with.
            return montarInstrucao(@"
                SELECT EMPRESA_ID
                      ,REQUISICAO_ID
                      ,CFWIN_ID
                      ,PDV_ID
                      ,DAT_MOVIMENTO
                      ,DAT_FECHAMENTO
                      ,PESSOA_ID
                      ,CONVENIADO_PESSOA_ID
                      ,PLACA_ID
                      ,EXTRATO_ID
                      ,EMPRESA_EXTRATO_ID
                      ,NF_MODELO1_ID
                      ,RECIBO_PAGAMENTO_ID
                      ,VAL_TOTAL
                  FROM REQUISICAO", condicaoChaves(ids, "EMPRESA_ID", "REQUISICAO_ID"));
        }

        private string obterInstrucaoHaverAdiantamento(string[] ids)
        {
            // Keyed like the other documents, with TIPO_MODALIDADE read as the seventh column.
            // There is no company filter.
            return montarInstrucao(@"
                SELECT EMPRESA_ID
                      ,HAVER_ADIANTAMENTO_ID
                      ,CFWIN_ID
                      ,PDV_ID
                      ,DAT_MOVIMENTO
                      ,DAT_FECHAMENTO
                      ,TIPO_MODALIDADE
                      ,PESSOA_ID
                      ,CONVENIADO_PESSOA_ID
                      ,PLACA_ID
                      ,NUM_DOCUMENTO
                      ,EXTRATO_ID
                      ,EMPRESA_EXTRATO_ID
                      ,RECIBO_PAGAMENTO_ID
                      ,VAL_TOTAL
                  FROM HAVER_ADIANTAMENTO", condicaoChaves(ids, "EMPRESA_ID", "HAVER_ADIANTAMENTO_ID"));
        }

        private string obterInstrucaoBoleto(string[] ids)
        {
            // Key "EMPRESA_ID|BOLETO_ID". EXTRATO and NF_MODELO1 point here through BOLETO_ID and
            // EMPRESA_BOLETO_ID.
            return montarInstrucao(@"
                SELECT EMPRESA_ID
                      ,BOLETO_ID
                      ,PESSOA_ID
                      ,DAT_VENCIMENTO
                      ,RECIBO_PAGAMENTO_ID
                      ,VAL_TOTAL
                      ,SN_AVULSO
                  FROM BOLETO", condicaoChaves(ids, "EMPRESA_ID", "BOLETO_ID"));
        }

        private string obterInstrucaoExtrato(string[] ids)
        {
            // Key "EMPRESA_ID|EXTRATO_ID". The boleto reference is the pair BOLETO_ID and
            // EMPRESA_BOLETO_ID, read as the fourth and fifth columns.
            return montarInstrucao(@"
                SELECT EMPRESA_ID
                      ,EXTRATO_ID
                      ,PESSOA_ID
                      ,BOLETO_ID
                      ,EMPRESA_BOLETO_ID
                      ,DAT_VENCIMENTO
                      ,RECIBO_PAGAMENTO_ID
                      ,VAL_TOTAL
                  FROM EXTRATO", condicaoChaves(ids, "EMPRESA_ID", "EXTRATO_ID"));
        }

        private string obterInstrucaoNFEletronica(string[] ids)
        {
            // Shares the key "EMPRESA_ID|NF_MODELO1_ID" with NF_MODELO1, so the same id selects
            // the note and its electronic data.
            return montarInstrucao(@"
                SELECT EMPRESA_ID
                      ,NF_MODELO1_ID
                      ,DADOS_XML
                      ,STATUS
                  FROM NF_ELETRONICA", condicaoChaves(ids, "EMPRESA_ID", "NF_MODELO1_ID"));
        }

        private string obterInstrucaoNFModelo1(string[] ids)
        {
            // Key "EMPRESA_ID|NF_MODELO1_ID". The boleto reference uses the same pair form as
            // EXTRATO, and rows of every company come.
            return montarInstrucao(@"
                SELECT EMPRESA_ID
                      ,NF_MODELO1_ID
                      ,MODELO
                      ,NUM_NF
                      ,NUM_SERIE
                      ,NUM_CPF_CNPJ
                      ,PESSOA_ID
                      ,SN_NF_AVULSO
                      ,SN_CANCELADA
                      ,BOLETO_ID
                      ,EMPRESA_BOLETO_ID
                      ,DAT_VENCIMENTO
                      ,RECIBO_PAGAMENTO_ID
                      ,VAL_TOTAL
                  FROM NF_MODELO1", condicaoChaves(ids, "EMPRESA_ID", "NF_MODELO1_ID"));
        }

        /// <summary>
        /// Chave "EMPRESA_ID|REQUISICAO_ID|PARCELA_CREDIARIO_ID" (a parcela da requisição).
        /// </summary>
        private string obterInstrucaoParcelaCrediario(string[] ids)
        {
            // The three key parts are matched in this order, so an id must be written
            // "empresa|requisição|parcela"; a two-part id throws in condicaoChaves.
            return montarInstrucao(@"
                SELECT EMPRESA_ID
                      ,REQUISICAO_ID
                      ,PARCELA_CREDIARIO_ID
                      ,CFWIN_ID
                      ,PDV_ID
                      ,DAT_MOVIMENTO
                      ,NUM_DOCUMENTO
                      ,BOLETO_ID
                      ,EMPRESA_BOLETO_ID
                      ,DAT_VENCIMENTO
                      ,RECIBO_PAGAMENTO_ID
                      ,VAL_TOTAL
                  FROM PARCELA_CREDIARIO", condicaoChaves(ids, "EMPRESA_ID", "REQUISICAO_ID", "PARCELA_CREDIARIO_ID"));
        }

        private string obterInstrucaoCartaFrete(string[] ids)
        {
            // Key "EMPRESA_ID|CARTA_FRETE_ID", with no company filter. The vehicle and load
            // columns come last, after the money and reference columns.
            return montarInstrucao(@"
                SELECT EMPRESA_ID
                      ,CARTA_FRETE_ID
                      ,CFWIN_ID
                      ,PDV_ID
                      ,DAT_MOVIMENTO
                      ,TURNO_ID
                      ,DAT_FECHAMENTO
                      ,DAT_INCLUSAO
                      ,TIPO_CARTA_FRETE
                      ,PESSOA_ID
                      ,EXTRATO_ID
                      ,EMPRESA_EXTRATO_ID
                      ,RECIBO_PAGAMENTO_ID
                      ,NUM_DOCUMENTO
                      ,VAL_FRETE
                      ,PLACA_ID
                      ,MARCA
                      ,KM
                      ,MOTORISTA
                      ,PESO_CHEGADA
                  FROM CARTA_FRETE", condicaoChaves(ids, "EMPRESA_ID", "CARTA_FRETE_ID"));
        }
        #endregion

        #region Fiscal
        /// <summary>
        /// Regime tributário da empresa do caixa por ano (chave: o ano).
        /// </summary>
        private string obterInstrucaoRegimeTributario(string[] ids)
        {
            // ANO is numeric and goes through condicaoIds unquoted. EMPRESA_ID is filtered but not
            // selected, so one row per year is expected for the caixa's company.
            return montarInstrucao(@"
                SELECT ANO
                      ,TIPO_REGIME
                  FROM REGIME_TRIBUTARIO", condicaoIds("ANO", ids), condicaoEmpresa("EMPRESA_ID"));
        }

        private string obterInstrucaoRegimeTributarioAliquota(string[] ids)
        {
            // Network-wide rates keyed by REGIME_TRIBUTARIO_ALIQUOTA_ID, with no company filter.
            return montarInstrucao(@"
                SELECT REGIME_TRIBUTARIO_ALIQUOTA_ID
                      ,PERIODO
                      ,PER_ALIQUOTA_PIS
                      ,PER_ALIQUOTA_COFINS
                  FROM REGIME_TRIBUTARIO_ALIQUOTA", condicaoIds("REGIME_TRIBUTARIO_ALIQUOTA_ID", ids));
        }

        private string obterInstrucaoNaturezaOperacao(string[] ids)
        {
            // Network-wide. CFOP rows refer to these keys through their first column.
            return montarInstrucao(@"
                SELECT NATUREZA_OPERACAO_ID
                      ,DESCRICAO
                      ,DESCRICAO_IMPRESSAO
                      ,TIPO
                      ,DEVOLUCAO
                      ,GERA_CREDITO_ENTRADA
                      ,SN_NOTA_AVULSA
                      ,PROCESSA_DESC_ACR
                      ,SN_ATIVO
                  FROM NATUREZA_OPERACAO", condicaoIds("NATUREZA_OPERACAO_ID", ids));
        }

        /// <summary>
        /// Chave "NATUREZA_OPERACAO_ID|CFOP".
        /// </summary>
        private string obterInstrucaoCFOP(string[] ids)
        {
            // Both parts are quoted by condicaoChaves. For example, "3|5102" gives
            // "(NATUREZA_OPERACAO_ID='3' AND CFOP='5102')".
            return montarInstrucao(@"
                SELECT NATUREZA_OPERACAO_ID
                      ,CFOP
                      ,DESCRICAO
                      ,APELIDO
                      ,SN_ATIVO
                      ,OUTRO_ESTADO
                  FROM CFOP", condicaoChaves(ids, "NATUREZA_OPERACAO_ID", "CFOP"));
        }

        /// <summary>
        /// Planilhas IBPT da UF do caixa (ou sem UF). Tarefas antigas trazem a versão no lugar do id.
        /// </summary>
        private string obterInstrucaoPerfilIBPT(string[] ids)
        {
            // Stays null when there are no ids, so montarInstrucao drops it and only the UF
            // condition remains.
            string chave = null;
            if (!Util.IsNullOrEmpty(ids))
            {
                // An id counts as a number when it equals the value Util.ObterApenasNumeros
                // returns for it, that is, when the helper leaves it unchanged.
                string[] numeros = ids.Where(id => id == Util.ObterApenasNumeros(id)).ToArray();
                // Every other id is taken as a version text. Except also removes repeats among
                // them.
                string[] versoes = ids.Except(numeros).ToArray();
                // Either half can be null and is dropped before joining. For example, numeros
                // ["12"] and versoes ["X1"] give "(PERFIL_IBPT_ID IN (12) OR VERSAO IN ('X1'))",
                // while numbers alone give "(PERFIL_IBPT_ID IN (12))". The parentheses keep the OR
                // apart from the AND added by montarInstrucao.
                chave = "(" + string.Join(" OR ", new[] { condicaoIds("PERFIL_IBPT_ID", numeros), condicaoTextos("VERSAO", versoes) }.Where(c => c != null)) + ")";
            }

            // The UF condition accepts rows without a UF as well as the caixa's UF, and it is
            // parenthesized for the same AND reason as the key.
            return montarInstrucao(@"
                SELECT PERFIL_IBPT_ID
                      ,VERSAO
                      ,CHAVE
                      ,FONTE
                      ,VIGENCIA_INICIO
                      ,VIGENCIA_FIM
                      ,UF
                  FROM PERFIL_IBPT", chave, "(UF IS NULL OR UF = " + textoSQL(RegistroConexaoAtual.UF) + ")");
        }

        /// <summary>
        /// Alíquotas IBPT da UF do caixa. Tarefas antigas trazem a chave "UF|TIPO|CODIGO|EX" no lugar do id.
        /// </summary>
        private string obterInstrucaoAliquotasIBPT(string[] ids)
        {
            string chave = null;
            if (!Util.IsNullOrEmpty(ids))
            {
                // Ids containing a bar are the composite keys. All others are matched as numeric
                // ALIQUOTAS_IBPT_ID values.
                string[] compostas = ids.Where(id => id.Contains("|")).ToArray();
                // Each half is built only from its own ids and dropped when null. For example,
                // ["40", "SP|0|123|01"] gives "(ALIQUOTAS_IBPT_ID IN (40) OR ((UF='SP' AND
                // TIPO='0' AND CODIGO='123' AND EX='01')))". A composite id with fewer than four
                // parts throws in condicaoChaves.
                chave = "(" + string.Join(" OR ", new[] { condicaoIds("ALIQUOTAS_IBPT_ID", ids.Except(compostas).ToArray()),
                    condicaoChaves(compostas, "UF", "TIPO", "CODIGO", "EX") }.Where(c => c != null)) + ")";
            }

            // Unlike PERFIL_IBPT, rows without a UF are not accepted; only the caixa's UF matches.
            return montarInstrucao(@"
                SELECT ALIQUOTAS_IBPT_ID
                      ,PERFIL_IBPT_ID
                      ,UF
                      ,TIPO
                      ,CODIGO
                      ,EX
                      ,NACIONAL_FEDERAL
                      ,IMPORTADOS_FEDERAL
                      ,ESTADUAL
                      ,MUNICIPAL
                  FROM ALIQUOTAS_IBPT", chave, "UF = " + textoSQL(RegistroConexaoAtual.UF));
        }

        private string obterInstrucaoCBSIBS(string[] ids)
        {
            // Limited to the caixa's UF through a quoted literal. PRODUTO_ID and COMBUSTIVEL_ID
            // are read as plain columns after CST and CLASS_TRIB.
            return montarInstrucao(@"
                SELECT ALIQUOTA_CBS_IBS_UF_ID
                      ,UF
                      ,CST
                      ,CLASS_TRIB
                      ,PRODUTO_ID
                      ,COMBUSTIVEL_ID
                      ,P_CBS
                      ,P_IBS_ESTADUAL
                      ,P_IBS_MUNICIPAL
                  FROM ALIQUOTA_CBS_IBS_UF", condicaoIds("ALIQUOTA_CBS_IBS_UF_ID", ids), "UF = " + textoSQL(RegistroConexaoAtual.UF));
        }

        private string obterInstrucaoCBSIBSDiferido(string[] ids)
        {
            // Same filter as the non-deferred rates. The three deferral percentages come before
            // the three reduction percentages, in the order the reader takes them.
            return montarInstrucao(@"
                SELECT ALIQUOTA_CBS_IBS_UF_DIF_ID
                      ,UF
                      ,CST
                      ,CLASS_TRIB
                      ,PRODUTO_ID
                      ,COMBUSTIVEL_ID
                      ,P_CBS_DIF
                      ,P_IBS_ESTADUAL_DIF
                      ,P_IBS_MUNICIPAL_DIF
                      ,P_CBS_RED
                      ,P_IBS_ESTADUAL_RED
                      ,P_IBS_MUNICIPAL_RED
                  FROM ALIQUOTA_CBS_IBS_UF_DIF", condicaoIds("ALIQUOTA_CBS_IBS_UF_DIF_ID", ids), "UF = " + textoSQL(RegistroConexaoAtual.UF));
        }

        /// <summary>
        /// Primeiro documento fiscal do dia do estabelecimento, um por empresa.
        /// </summary>
        private string obterInstrucaoPrimeiroDocumentoECFDia(string[] ids)
        {
            // EMPRESA_ID is both the id condition and the company filter, so at most the caixa's
            // own row comes.
            return montarInstrucao(@"
                SELECT EMPRESA_ID
                      ,DH_EMISSAO_PRIMEIRO_DOC_DIA
                      ,NUMERO_SERIE_ECF
                      ,MF_ADICIONAL
                      ,TIPO_ECF
                      ,MARCA_ECF
                      ,MODELO_ECF
                  FROM PRIMEIRO_DOC_ECF_DIA", condicaoIds("EMPRESA_ID", ids), condicaoEmpresa("EMPRESA_ID"));
        }

        /// <summary>
        /// Equipamentos SAT da empresa; o leitor os identifica pelo número de série (chave).
        /// </summary>
        private string obterInstrucaoSAT(string[] ids)
        {
            // NUMERO_SERIE is text, so ids go through condicaoTextos and are quoted. Rows are
            // limited to the caixa's company.
            return montarInstrucao(@"
                SELECT NUMERO_SERIE
                      ,CODIGO_ATIVACAO
                      ,PDV_ID
                      ,ASSOCIADO_BELTARO
                      ,CODIGO_VINCULACAO_AC_SAT
                  FROM SAT", condicaoTextos("NUMERO_SERIE", ids), condicaoEmpresa("EMPRESA_ID"));
        }
        #endregion

        #region Cartões e autoatendimento
        private string obterInstrucaoMaquinaCartao(string[] ids)
        {
            // Machines of the caixa's company. PDV_ID, GERENCIADOR_TEF_ID and
            // REDE_ADMINISTRADORA_CARTAO_ID follow the description as references.
            return montarInstrucao(@"
                SELECT MAQUINA_CARTAO_ID
                      ,DESCRICAO
                      ,PDV_ID
                      ,GERENCIADOR_TEF_ID
                      ,REDE_ADMINISTRADORA_CARTAO_ID
                      ,NUMERO_TERMINAL
                      ,NUMERO_SERIE
                      ,CODIGO_ESTABELECIMENTO
                      ,SN_ATIVO
                  FROM MAQUINA_CARTAO", condicaoIds("MAQUINA_CARTAO_ID", ids), condicaoEmpresa("EMPRESA_ID"));
        }

        /// <summary>
        /// O código de ativação está em CODIGO_STONE ou, nas versões sem essa coluna, em CODIGO_ATIVACAO,
        /// como o leitor o procura.
        /// </summary>
        private string obterInstrucaoMaquinaSmartPOS(string[] ids)
        {
            // The column name is chosen when the query is built, by asking whether
            // MAQUINA_SMART_POS has CODIGO_STONE.
            string codigo = SQLUtil.VerificarExistenciaCampoTabelaPFWin("MAQUINA_SMART_POS", "CODIGO_STONE") ? "CODIGO_STONE" : "CODIGO_ATIVACAO";
            // The chosen name is put in the fourth position either way, so the reader finds the
            // activation code at the same index whichever column holds it.
            return montarInstrucao(@"
                SELECT MAQUINA_SMART_POS_ID
                      ,NUM_SERIE
                      ,REDE_ADMINISTRADORA_CARTAO_ID
                      ," + codigo + @"
                      ,ATIVO
                  FROM MAQUINA_SMART_POS", condicaoIds("MAQUINA_SMART_POS_ID", ids), condicaoEmpresa("EMPRESA_ID"));
        }

        /// <summary>
        /// Chave "MAQUINA_SMART_POS_ID|PRM_ATR_LOGICO_ID", das máquinas da empresa do caixa.
        /// </summary>
        private string obterInstrucaoValorParametroMaquinaSmartPOS(string[] ids)
        {
            // The company is taken from the joined machine M, so values come only for machines of
            // the caixa's company. Both key parts are quoted by condicaoChaves.
            return montarInstrucao(@"
                SELECT V.MAQUINA_SMART_POS_ID
                      ,V.PRM_ATR_LOGICO_ID
                      ,V.VALOR
                  FROM PRM_ATR_LOGICO_MAQ_SMART_POS V
                  INNER JOIN MAQUINA_SMART_POS M ON (M.MAQUINA_SMART_POS_ID = V.MAQUINA_SMART_POS_ID)",
                condicaoChaves(ids, "V.MAQUINA_SMART_POS_ID", "V.PRM_ATR_LOGICO_ID"), condicaoEmpresa("M.EMPRESA_ID"));
        }

        private string obterInstrucaoConfigAutoatendimento(string[] ids)
        {
            // Keyed by EMPRESA_ID, which is also filtered to the caixa's company, so at most one
            // configuration row comes. The image columns are read by position after the button
            // colors.
            return montarInstrucao(@"
                SELECT EMPRESA_ID
                      ,QT_MAX_PARCELAS
                      ,VL_MINIMO_PARCELA
                      ,NOME_BOTAO_CARTAO_LOJA
                      ,COR_BOTAO_CARTAO_LOJA
                      ,COR_FONTE_BOTAO_CARTAO_LOJA
                      ,IMG_BOTAO_CARTAO_LOJA
                      ,IMG_TELA_INICIAL
                      ,DT_ALTERACAO
                  FROM CONFIG_AUTOATENDIMENTO", condicaoIds("EMPRESA_ID", ids), condicaoEmpresa("EMPRESA_ID"));
        }

        /// <summary>
        /// Chave "EMPRESA_ID|PRM_ATR_LOGICO_ID".
        /// </summary>
        private string obterInstrucaoParametroAtributoLogicoConfiguracaoAutoatendimento(string[] ids)
        {
            // Composite key "EMPRESA_ID|PRM_ATR_LOGICO_ID" matched as quoted literals, with the
            // company filter also applied. A key for another company returns no row.
            return montarInstrucao(@"
                SELECT EMPRESA_ID
                      ,PRM_ATR_LOGICO_ID
                      ,VALOR
                  FROM PRM_ATR_LOGICO_CONFIG_AUTOATEND", condicaoChaves(ids, "EMPRESA_ID", "PRM_ATR_LOGICO_ID"), condicaoEmpresa("EMPRESA_ID"));
        }
        #endregion
    }
}
