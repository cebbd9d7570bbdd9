/*
 * Each private builder returns one SELECT statement as a string for one master-data table. A
 * builder can narrow its query to a set of changed ids, which arrive as raw text and are
 * deduplicated with Distinct() into an IN list. The builders share state only through
 * RegistroConexaoAtual, which supplies the company id and UF spliced into joins and filters. The
 * fuel and product queries gain extra columns and LEFT JOINs when
 * SQLUtil.VerificarExistenciaTabelaPFWin returns true for a table, so the shape of their result
 * sets varies with the database. The person-related builders always emit WHERE and rely on
 * obterClausulaWherePessoa for the closing condition on alias P.
 */
using System;
using System.Linq;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class RetaguardaCaixa
    {
        /// <summary>
        /// Each optional block below adds a column fragment and a matching LEFT JOIN, so a fragment
        /// placed in a select slot must always travel with its join or the query would name an
        /// undefined alias.
        /// </summary>
        private string obterInstrucaoCombustivel(string[] ids)
        {
            // camposAdicionais and joinAdicional collect the FCP and effective-rate pieces, which
            // fill slots {0} and {2}; the second pair holds the benefit code, which fills slots
            // {1} and {3}.
            string camposAdicionais = string.Empty;
            string joinAdicional = string.Empty;

            string camposAdicionais2 = string.Empty;
            string joinAdicional2 = string.Empty;
            // When the check returns true, FCP.PER_ALIQUOTA_FCP_DESTINO is added, joined per fuel
            // and restricted to the current UF inside the ON clause, so fuels with no row for that
            // UF still appear with a null rate.
            if (SQLUtil.VerificarExistenciaTabelaPFWin("ALIQUOTAS_FCP_DESTINO"))
            {
                camposAdicionais = ",FCP.PER_ALIQUOTA_FCP_DESTINO";
                joinAdicional = string.Format(@"
                    LEFT JOIN ALIQUOTAS_FCP_DESTINO FCP ON (C.COMBUSTIVEL_ID = FCP.COMBUSTIVEL_ID AND FCP.UF={0})
                    ", RegistroConexaoAtual.UF.Quoted());
            }
            // Uses += so the effective-rate columns follow the FCP column when both tables exist,
            // or stand alone when only this one does; each fragment starts with a comma so it can
            // follow the last fixed column.
            if (SQLUtil.VerificarExistenciaTabelaPFWin("ALIQUOTAS_EFETIVAS"))
            {
                camposAdicionais += string.Format(@"
                    ,AE.PER_ALIQUOTA_EFETIVA
                    ,AE.PER_REDUCAO_BASE_CALCULO");
                joinAdicional += string.Format(@"
                    LEFT JOIN ALIQUOTAS_EFETIVAS AE ON (C.COMBUSTIVEL_ID = AE.COMBUSTIVEL_ID AND AE.UF={0})
                    ", RegistroConexaoAtual.UF.Quoted());
            }
            // Unlike the two rate joins, the benefit join has no UF condition and matches on the
            // fuel id alone.
            if (SQLUtil.VerificarExistenciaTabelaPFWin("COMBUSTIVEL_BENEFICIO"))
            {
                camposAdicionais2 = ",CB.CODIGO_BENEFICIO";
                joinAdicional2 = string.Format(@"
                    LEFT JOIN COMBUSTIVEL_BENEFICIO CB ON (C.COMBUSTIVEL_ID = CB.COMBUSTIVEL_ID)");
            }

            // Slots {0} and {1} extend the column list after CONTA_ID_CREDITO_CONSUMO, and slots
            // {2} and {3} follow FROM COMBUSTIVEL C; when none of the optional tables exists, all
            // four are empty and only the fixed columns are selected.
            var selectSql = string.Format(@"
                SELECT C.COMBUSTIVEL_ID
                      ,C.DESCRICAO
                      ,C.ABREVIACAO
                      ,C.CODNOME
                      ,C.TIPO_COMBUSTIVEL_ID
                      ,C.ORDEM
                      ,C.SN_LMC
                      ,C.CODIGO_DOS
                      ,C.SECRETARIA_FAZENDA
                      ,C.COD_TICKETCAR
                      ,C.FOLHAMATIC_EFISCAL_CI
                      ,C.LOGIX_COMBUSTIVEL_ID
                      ,C.CT
                      ,C.CTO
                      ,C.CODIGO_NCM
                      ,C.COD_TICKET_TEF
                      ,C.CODIGO_ANP
                      ,C.DESC_ANP
                      ,C.CST_PIS_COFINS
                      ,C.CODIGO_CEST
                      ,C.CONTA_ID_CREDITO_REVENDA
                      ,C.CONTA_ID_CREDITO_CONSUMO
                      {0}
                      {1}                          
                  FROM COMBUSTIVEL C 
                  {2}
                  {3}  
                  ", camposAdicionais, camposAdicionais2, joinAdicional, joinAdicional2);

            // Example: ids {"3","7","3"} gives " WHERE C.COMBUSTIVEL_ID IN (3, 7)", because
            // Distinct drops the repeat. Ids are inserted as given, so each must already be a
            // valid literal for the column. Null or empty ids leave the query unfiltered,
            // returning every fuel.
            selectSql += Util.IsNullOrEmpty(ids) ? string.Empty : " WHERE C.COMBUSTIVEL_ID IN (" + string.Join(", ", ids.Distinct()) + ")";
            // Every builder ends its statement with a space and two line breaks, giving all
            // returned statements the same terminator.
            selectSql += " \r\n\r\n";

            return selectSql;
        }

        private string obterInstrucaoProdutoNivel1(string[] ids)
        {
            // Level-1 product groups have no company or UF filter; only the optional id list
            // narrows them.
            const string selectSql = @"
                SELECT PRODUTO_NIVEL1_ID
                      ,DESCRICAO
                      ,TIPO
                      ,COD_TICKET_TEF
                      ,SN_LUBRIFICANTE
                      ,COD_VALECARD
                      ,SN_ADITIVO_REAGENTE
                  FROM PRODUTO_NIVEL1";
            var selectSqlWithId = selectSql + (Util.IsNullOrEmpty(ids) ? string.Empty : " WHERE PRODUTO_NIVEL1_ID IN (" + string.Join(", ", ids.Distinct()) + ")");
            selectSqlWithId += " \r\n\r\n";

            return selectSqlWithId;
        }

        /// <summary>
        /// Level-1 service groups use the same unfiltered shape as the level-1 product groups.
        /// </summary>
        private string obterInstrucaoServicoNivel1(string[] ids)
        {
            const string selectSql = @"
                SELECT SERVICO_NIVEL1_ID
                      ,DESCRICAO
                      ,CONTA_ID_CREDITO
                  FROM SERVICO_NIVEL1";
            var selectSqlWithId = selectSql + (Util.IsNullOrEmpty(ids) ? string.Empty : " WHERE SERVICO_NIVEL1_ID IN (" + string.Join(", ", ids.Distinct()) + ")");
            selectSqlWithId += " \r\n\r\n";

            return selectSqlWithId;
        }

        private string obterInstrucaoProdutoNivel2(string[] ids)
        {
            // The company id sits in the LEFT JOIN's ON clause rather than in WHERE, so a group
            // with no production-queue row for the current company is still returned, with a null
            // FILA_PRODUCAO_ID.
            string selectSql = @"
                SELECT P.PRODUTO_NIVEL2_ID                    
                      ,P.PRODUTO_NIVEL1_ID
                      ,P.DESCRICAO
                      ,P.EXIGIR_LEITURA_COD_BARRAS
                      ,P.BLOQUEAR_VENDA_CARTAO_CRED_PDV
                      ,P.BLOQUEAR_VENDA_CARTAO_DEB_PDV
                      ,P.BLOQUEAR_VENDA_CARTAO_PARCELADA
                      ,P.CONTA_ID_CREDITO_REVENDA
                      ,P.CONTA_ID_CREDITO_CONSUMO
                      ,P.CONTA_ID_CREDITO_ATIVO
                      ,P.CONTA_ID_CREDITO_CESTA
					  ,F.FILA_PRODUCAO_ID
                FROM PRODUTO_NIVEL2 P LEFT JOIN FILA_PRODUCAO_PRODUTO_NIVEL2 F ON (P.PRODUTO_NIVEL2_ID = F.PRODUTO_NIVEL2_ID AND F.EMPRESA_ID = " + RegistroConexaoAtual.IdEmpresa.ToString() + ")";
            // Only the id filter goes into WHERE; with no ids, every level-2 group is returned.
            var selectSqlWithId = selectSql + (Util.IsNullOrEmpty(ids) ? string.Empty : " WHERE P.PRODUTO_NIVEL2_ID IN (" + string.Join(", ", ids.Distinct()) + ")");
            selectSqlWithId += " \r\n\r\n";

            return selectSqlWithId;
        }

        /// <summary>
        /// PRODUTO_EMPRESA drives this query and PRODUTO is inner-joined with PE.EMPRESA_ID set to
        /// the current company, so only products linked to that company are returned; the condition
        /// in the inner join's ON clause limits rows just as WHERE would.
        /// </summary>
        private string obterInstrucaoProduto(string[] ids)
        {
            // Despite its name, joinAdicional1 holds select-list columns (slot {2}) while
            // joinAdicional2 holds the matching joins (slot {3}); the ...3 pair carries the
            // benefit code (slots {6} and {7}) and the ...4 pair the exempted-ICMS data (slots {4}
            // and {5}).
            string joinAdicional1 = string.Empty;
            string joinAdicional2 = string.Empty;
            string joinAdicional3 = string.Empty;
            string joinAdicional4 = string.Empty;

            string camposAdicionaisSelect3 = string.Empty;
            string camposAdicionaisSelect4 = string.Empty;

            // This check must run before the FCP block, because that block tests
            // camposAdicionaisSelect3 to decide whether to take CODIGO_BENEFICIO from
            // PRODUTO_ESCALA_REL instead.
            if (SQLUtil.VerificarExistenciaTabelaPFWin("PRODUTO_BENEFICIO"))
            {
                camposAdicionaisSelect3 = string.Format(@"
                ,PB.CODIGO_BENEFICIO");

                // The join keys on PE, the FROM alias, so the benefit code is read for the product
                // within the current company.
                joinAdicional3 = string.Format(@"
                LEFT JOIN PRODUTO_BENEFICIO PB ON (PB.EMPRESA_ID = PE.EMPRESA_ID AND PB.PRODUTO_ID = PE.PRODUTO_ID)");

            }

            // The FCP block brings two joins: the UF-filtered FCP rate, and PRODUTO_ESCALA_REL as
            // PER, whose PESSOA_ID is exposed as FABRICANTE_ID.
            if (SQLUtil.VerificarExistenciaTabelaPFWin("ALIQUOTAS_FCP_DESTINO"))
            {
                joinAdicional1 = string.Format(@"
                    ,FCP.PER_ALIQUOTA_FCP_DESTINO
                    ,PER.INDICADOR_REL                    
                    ,PER.PESSOA_ID as FABRICANTE_ID");
                // Example: if PRODUTO_BENEFICIO exists, camposAdicionaisSelect3 is
                // ",PB.CODIGO_BENEFICIO" and this step is skipped, so CODIGO_BENEFICIO appears
                // once, taken from PB; if the table is absent, the column comes from PER. Running
                // the FCP block first would select the column twice.
                if (Util.IsNullOrTrimEmpty(camposAdicionaisSelect3))
                    joinAdicional1 += string.Format(@"
                        ,PER.CODIGO_BENEFICIO");

                joinAdicional2 = string.Format(@"
                    LEFT JOIN ALIQUOTAS_FCP_DESTINO FCP ON (P.PRODUTO_ID = FCP.PRODUTO_ID AND FCP.UF={0})
                    LEFT JOIN PRODUTO_ESCALA_REL PER ON (PER.PRODUTO_EMPRESA_ID = PE.EMPRESA_ID AND PER.PRODUTO_ID = PE.PRODUTO_ID)
                    ", RegistroConexaoAtual.UF.Quoted());
            }
            // The effective-rate columns and join are appended with +=, so they work whether or
            // not the FCP block filled the same strings; these columns refer only to AE, which
            // this block joins itself.
            if (SQLUtil.VerificarExistenciaTabelaPFWin("ALIQUOTAS_EFETIVAS"))
            {
                joinAdicional1 += string.Format(@"
                    ,AE.PER_ALIQUOTA_EFETIVA
                    ,AE.PER_REDUCAO_BASE_CALCULO");
                joinAdicional2 += string.Format(@"
                    LEFT JOIN ALIQUOTAS_EFETIVAS AE ON (P.PRODUTO_ID = AE.PRODUTO_ID AND AE.UF={0})
                    ", RegistroConexaoAtual.UF.Quoted());
            }
            // Adds three rates from the UF-filtered AID join plus P.MOTIVO_DESONERACAO_ICMS_ID,
            // which comes from PRODUTO itself but is selected only when this table exists.
            if (SQLUtil.VerificarExistenciaTabelaPFWin("ALIQUOTAS_ICMS_DESONERADO"))
            {
                camposAdicionaisSelect4 += string.Format(@"
                    ,AID.PER_ICMS_DESONERADO
                    ,AID.PER_FCP_DESONERADO
                    ,AID.PER_REDUCAO_BASE_ICMS_PROPRIO
                    ,P.MOTIVO_DESONERACAO_ICMS_ID");
                joinAdicional4 += string.Format(@"
                    LEFT JOIN ALIQUOTAS_ICMS_DESONERADO AID ON (P.PRODUTO_ID = AID.PRODUTO_ID AND AID.UF={0})
                    ", RegistroConexaoAtual.UF.Quoted());
            }

            // Slot map: {0} is the company id, {1} the UF for ALIQUOTA_PRODUTO_UF, {2} and {3} the
            // FCP, PER and AE columns and joins, {4} and {5} the exempted ICMS data, and {6} and
            // {7} the benefit code. Each PRM_ATR_LOGICO_PRODUTO alias picks one attribute id for
            // this product and company and exposes its VALOR under the name that follows it; a
            // missing row yields null rather than dropping the product.
            var selectSql = string.Format(@"
            SELECT P.PRODUTO_ID
                    ,P.DESCRICAO
                    ,P.DESC_ABREVIADO
                    ,PN2.PRODUTO_NIVEL1_ID
                    ,P.PRODUTO_NIVEL2_ID
                    ,P.UND_VENDA
                    ,P.UND_MEDIDA
                    ,P.QTD_EMBALAGEM
                    ,P.QTD_CAIXA
                    ,P.CT
                    ,P.CTO
                    ,P.FOTO
                    ,P.CODIGO_NCM
                    ,P.OBSERVACAO
                    ,P.SN_QUANTIDADE_FRACIONARIA
                    ,P.SN_COMPONENTE
                    ,P.TIPO_COMPONENTE
                    ,P.CST_PIS_COFINS
                    ,P.CODIGO_ANP
                    ,P.CODIGO_CEST
                    ,P.PER_GLP
                    ,P.PER_GLGNN
                    ,P.PER_GLGNI
                    ,P.QTDE_TRIB_VENDA
                    ,P.UND_TRIB_VENDA
                    ,P.UND_COMERCIAL_VENDA
                    ,P.QTDE_COMERCIAL_VENDA
                    ,PE.VAL_COMISSAO
                    ,PE.PER_COMISSAO
                    ,PE.PRC_CUSTO
                    ,PE.PRC_CUSTO_INICIAL
                    ,PE.PRC_VEN_VISTA
                    ,PE.PRC_VEN_PRAZO
                    ,PE.PRC_VEN_PROMOCAO
                    ,PE.QTD_ESTOQUE
                    ,PE.QTD_MINIMA
                    ,PE.MARKUP
                    ,PE.SN_ATIVO
                    ,PE.CFWIN_DATA_VIGENCIA
                    ,PE.CFWIN_TURNO_ID_VIGENCIA
                    ,A.PER_ALIQUOTA
                    ,A.RED_ICMS
                    {2}
                    {4}
                    {6}
                    ,PRM51.VALOR SN_CONCEDER_DESCONTO_VENDA
                    ,PRM52.VALOR PONTUACAO_PROMOCIONAL
                    ,PRM58.VALOR SN_PERMITIR_VENDA
                    ,PRM59.VALOR SN_MOSTRAR_RELAT_PLAN_DIARIA
                    ,PRM60.VALOR SN_MOSTRAR_RELATORIO_ESTOQUE
                    ,PRM61.VALOR SN_MATERIAL_CONSUMO
                    ,PRM62.VALOR SN_NAO_REPLICAR_PARA_CAIXA
                    ,PRM65.VALOR SN_VERIF_ESTOQUE_INSUFICIENTE
                    ,PRM88.VALOR CATEGORIA_PRODUTO
                    ,PRM92.VALOR FILA_PRODUCAO
            FROM PRODUTO_EMPRESA PE
            INNER JOIN PRODUTO P ON (P.PRODUTO_ID = PE.PRODUTO_ID AND PE.EMPRESA_ID={0})
            LEFT JOIN ALIQUOTA_PRODUTO_UF A ON (P.PRODUTO_ID = A.PRODUTO_ID AND A.UF={1})
            LEFT JOIN PRODUTO_NIVEL2 PN2 ON (P.PRODUTO_NIVEL2_ID = PN2.PRODUTO_NIVEL2_ID)
            {3}
            {5}
            {7}
            LEFT JOIN PRM_ATR_LOGICO_PRODUTO PRM51 ON (PRM51.PRODUTO_ID = P.PRODUTO_ID AND PRM51.PRM_ATR_LOGICO_ID = 51 AND PRM51.EMPRESA_ID = PE.EMPRESA_ID)
            LEFT JOIN PRM_ATR_LOGICO_PRODUTO PRM52 ON (PRM52.PRODUTO_ID = P.PRODUTO_ID AND PRM52.PRM_ATR_LOGICO_ID = 52 AND PRM52.EMPRESA_ID = PE.EMPRESA_ID)
            LEFT JOIN PRM_ATR_LOGICO_PRODUTO PRM58 ON (PRM58.PRODUTO_ID = P.PRODUTO_ID AND PRM58.PRM_ATR_LOGICO_ID = 58 AND PRM58.EMPRESA_ID = PE.EMPRESA_ID)
            LEFT JOIN PRM_ATR_LOGICO_PRODUTO PRM59 ON (PRM59.PRODUTO_ID = P.PRODUTO_ID AND PRM59.PRM_ATR_LOGICO_ID = 59 AND PRM59.EMPRESA_ID = PE.EMPRESA_ID)
            LEFT JOIN PRM_ATR_LOGICO_PRODUTO PRM60 ON (PRM60.PRODUTO_ID = P.PRODUTO_ID AND PRM60.PRM_ATR_LOGICO_ID = 60 AND PRM60.EMPRESA_ID = PE.EMPRESA_ID)
            LEFT JOIN PRM_ATR_LOGICO_PRODUTO PRM61 ON (PRM61.PRODUTO_ID = P.PRODUTO_ID AND PRM61.PRM_ATR_LOGICO_ID = 61 AND PRM61.EMPRESA_ID = PE.EMPRESA_ID)
            LEFT JOIN PRM_ATR_LOGICO_PRODUTO PRM62 ON (PRM62.PRODUTO_ID = P.PRODUTO_ID AND PRM62.PRM_ATR_LOGICO_ID = 62 AND PRM62.EMPRESA_ID = PE.EMPRESA_ID)
            LEFT JOIN PRM_ATR_LOGICO_PRODUTO PRM65 ON (PRM65.PRODUTO_ID = P.PRODUTO_ID AND PRM65.PRM_ATR_LOGICO_ID = 65 AND PRM65.EMPRESA_ID = PE.EMPRESA_ID)
            LEFT JOIN PRM_ATR_LOGICO_PRODUTO PRM88 ON (PRM88.PRODUTO_ID = P.PRODUTO_ID AND PRM88.PRM_ATR_LOGICO_ID = 88 AND PRM88.EMPRESA_ID = PE.EMPRESA_ID)
            LEFT JOIN PRM_ATR_LOGICO_PRODUTO PRM92 ON (PRM92.PRODUTO_ID = P.PRODUTO_ID AND PRM92.PRM_ATR_LOGICO_ID = 92 AND PRM92.EMPRESA_ID = PE.EMPRESA_ID)
            ", RegistroConexaoAtual.IdEmpresa, RegistroConexaoAtual.UF.Quoted(), joinAdicional1, joinAdicional2, camposAdicionaisSelect4, joinAdicional4, camposAdicionaisSelect3, joinAdicional3);

            // Ids are joined here with "," and no space, which gives the same SQL as the other
            // builders; with no ids, every product of the company is returned.
            selectSql += Util.IsNullOrEmpty(ids) ? string.Empty : " WHERE P.PRODUTO_ID IN (" + string.Join(",", ids.Distinct()) + ")";
            selectSql += " \r\n\r\n";

            return selectSql;
        }

        /// <summary>
        /// Payment terms have no company filter; only the optional id list narrows them.
        /// </summary>
        private string obterInstrucaoPrazo(string[] ids)
        {
            const string selectSql = @"
                SELECT PRAZO_ID
                      ,DESCRICAO
                      ,TIPO_FECHAMENTO
                      ,DIA_1
                      ,DIA_2
                      ,DIA_3
                      ,SN_FECHAMENTO
                      ,TIPO_PRECO
                      ,SIGLA
                      ,SUB_TIPO_PRAZO_ID
                  FROM PRAZO";
            var selectSqlWithId = selectSql + (Util.IsNullOrEmpty(ids) ? string.Empty : " WHERE PRAZO_ID IN (" + string.Join(", ", ids.Distinct()) + ")");
            selectSqlWithId += " \r\n\r\n";

            return selectSqlWithId;
        }

        /// <summary>
        /// The id filter always applies when ids are given, while the company filter depends on
        /// PrecoEspecialCentralizado.
        /// </summary>
        private string obterInstrucaoGrupoPreco(string[] ids)
        {
            const string selectSql = @"
                SELECT GRUPO_PRECO_ID
                      ,DESCRICAO                      
                  FROM GRUPO_PRECO";

            var selectSqlWithId = selectSql + (Util.IsNullOrEmpty(ids) ? string.Empty : " WHERE GRUPO_PRECO_ID IN (" + string.Join(",", ids.Distinct()) + ")");

            // When PrecoEspecialCentralizado is false, groups are limited to the current company,
            // and IndexOf("WHERE") shows whether the id filter was added, choosing AND or WHERE.
            // The test works because the base text contains no WHERE. Example: ids null and
            // IdEmpresa 2 give "FROM GRUPO_PRECO WHERE EMPRESA_ID=2", while ids {"4"} give "WHERE
            // GRUPO_PRECO_ID IN (4) AND EMPRESA_ID=2".
            if (!RegistroConexaoAtual.PrecoEspecialCentralizado)
            {
                if (selectSqlWithId.IndexOf("WHERE") >= 0) selectSqlWithId += " AND "; else selectSqlWithId += " WHERE ";
                selectSqlWithId += @"EMPRESA_ID={0}".FormatString(RegistroConexaoAtual.IdEmpresa);
            }

            selectSqlWithId += " \r\n\r\n";

            return selectSqlWithId;
        }


        #region ENTIDADE: PESSOA
        /// <summary>
        /// RESTR_CLIENTE_ABAST is joined with the company inside the ON clause, so RESTRICAO_PESSOA
        /// is null for a person without a restriction in the current company.
        /// </summary>
        private string obterInstrucaoPessoa(string[] ids)
        {
            var selectSql = string.Format(@"
                SELECT P.PESSOA_ID
	                  ,P.CLASSE
	                  ,P.CODIGO
                      ,P.NOME
                      ,P.TIPO_PESSOA
                      ,P.NUM_CPF_CNPJ
                      ,P.NUM_RG
                      ,P.CONTRIBUINTE_ICMS
                      ,P.PRAZO_ID
                      ,P.GRUPO_PRECO_ID
                      ,P.SN_ATIVO
                      ,P.OBS
                      ,P.MENSAGEM_OPERADOR
                      ,P.DAT_INCLUIDO
                      ,P.DAT_ALTERADO
                      ,R.RESTR_CLIENTE_ABAST_ID AS RESTRICAO_PESSOA
                  FROM PESSOA AS P
                  LEFT JOIN RESTR_CLIENTE_ABAST R ON (R.PESSOA_ID = P.PESSOA_ID AND R.EMPRESA_PESSOA_ID = P.EMPRESA_PESSOA_ID AND R.EMPRESA_ID = {0})", RegistroConexaoAtual.IdEmpresa);

            // WHERE is always emitted; with ids it is followed by "P.PESSOA_ID IN (...) AND ",
            // otherwise directly by the clause from obterClausulaWherePessoa, which therefore must
            // return a complete condition.
            selectSql += " WHERE " + (Util.IsNullOrEmpty(ids) ? string.Empty
                : " P.PESSOA_ID IN (" + string.Join(", ", ids.Distinct()) + ") AND ");

            // Passing "P" ties the shared clause to the PESSOA alias used in this query.
            selectSql += obterClausulaWherePessoa("P");
            selectSql += " \r\n\r\n";

            return selectSql;
        }

        /// <summary>
        /// Only persons with a PESSOA_PF row are returned, because the INNER JOIN matches on both
        /// EMPRESA_PESSOA_ID and PESSOA_ID.
        /// </summary>
        private string obterInstrucaoPessoaFisica(string[] ids)
        {
            var selectSql = @"
                SELECT P.PESSOA_ID
	                  ,PF.SEXO
	                  ,PF.FOTO
	                  ,PF.DAT_NASCIMENTO
                FROM PESSOA P
                INNER JOIN PESSOA_PF PF ON (P.EMPRESA_PESSOA_ID = PF.EMPRESA_PESSOA_ID AND P.PESSOA_ID = PF.PESSOA_ID)";

            selectSql += " WHERE " + (Util.IsNullOrEmpty(ids) ? string.Empty
                : " P.PESSOA_ID IN (" + string.Join(", ", ids.Distinct()) + ") AND ");

            selectSql += obterClausulaWherePessoa("P");
            selectSql += " \r\n\r\n";

            return selectSql;
        }

        /// <summary>
        /// Only persons with a PESSOA_PJ row are returned; the WHERE shape matches that of
        /// obterInstrucaoPessoa.
        /// </summary>
        private string obterInstrucaoPessoaJuridica(string[] ids)
        {
            var selectSql = @"
                SELECT P.PESSOA_ID
	                  ,PJ.NUM_IM
	                  ,PJ.NOM_FANTASIA
	                  ,PJ.DAT_FUNDACAO
	                  ,PJ.PORTE
                FROM PESSOA P
                INNER JOIN PESSOA_PJ PJ ON (P.EMPRESA_PESSOA_ID = PJ.EMPRESA_PESSOA_ID AND P.PESSOA_ID = PJ.PESSOA_ID)";

            selectSql += " WHERE " + (Util.IsNullOrEmpty(ids) ? string.Empty
                : " P.PESSOA_ID IN (" + string.Join(", ", ids.Distinct()) + ") AND ");

            selectSql += obterClausulaWherePessoa("P");
            selectSql += " \r\n\r\n";

            return selectSql;
        }

        /// <summary>
        /// FUNCIONARIO drives this query and PESSOA is joined as P, whose columns are not selected,
        /// so that obterClausulaWherePessoa("P") has its alias; the id filter uses F.PESSOA_ID.
        /// </summary>
        private string obterInstrucaoFuncionario(string[] ids)
        {
            var selectSql = @"
                SELECT F.PESSOA_ID
	                  ,F.DAT_ADMISSAO
	                  ,F.DAT_SAIDA
	                  ,F.CARGO
	                  ,F.FUNCAO
	                  ,F.NUM_CARTRAB
	                  ,F.SENHA_VENDA
                      ,F.PDV_ID
	                  ,F.TURNO_ID
	                  ,F.NIVEL_ACESSO
                 FROM FUNCIONARIO F
                 INNER JOIN PESSOA P ON (P.EMPRESA_PESSOA_ID = F.EMPRESA_PESSOA_ID AND P.PESSOA_ID = F.PESSOA_ID)";

            selectSql += " WHERE " + (Util.IsNullOrEmpty(ids) ? string.Empty
                : " F.PESSOA_ID IN (" + string.Join(", ", ids.Distinct()) + ") AND ");

            selectSql += obterClausulaWherePessoa("P");
            selectSql += " \r\n\r\n";

            return selectSql;
        }

        /// <summary>
        /// PESSOA is matched on the CONVENIADO_PESSOA_ID side, so the person clause filters that
        /// person and not CONVENIADOR_PESSOA_ID.
        /// </summary>
        private string obterInstrucaoConveniado(string[] ids)
        {
            var selectSql = @"
                SELECT C.CONVENIADO_PESSOA_ID
	                  ,C.CONVENIADOR_PESSOA_ID
	                  ,C.MATRICULA
                  FROM CONVENIADO C
                  INNER JOIN PESSOA P ON (C.CONVENIADO_EMPRESA_ID = P.EMPRESA_PESSOA_ID AND C.CONVENIADO_PESSOA_ID = P.PESSOA_ID)";

            selectSql += " WHERE " + (Util.IsNullOrEmpty(ids) ? string.Empty
                : " C.CONVENIADO_PESSOA_ID IN (" + string.Join(", ", ids.Distinct()) + ") AND ");

            selectSql += obterClausulaWherePessoa("P");
            selectSql += " \r\n\r\n";

            return selectSql;
        }

        /// <summary>
        /// Attribute definitions have no company filter; only the optional id list narrows them.
        /// </summary>
        private string obterInstrucaoParametroAtributoLogico(string[] ids)
        {
            var selectSql = @"
                SELECT PRM_ATR_LOGICO_ID
	                  ,NOM_PRM
	                  ,TIPO_ENTIDADE
	                  ,TIPO_CLASSE_PESSOA
	                  ,TIPO_DADO
	                  ,VALOR_PADRAO
	                  ,ORDEM
                  FROM PRM_ATR_LOGICO";

            selectSql += Util.IsNullOrEmpty(ids) ? string.Empty
                : " WHERE PRM_ATR_LOGICO_ID IN (" + string.Join(", ", ids.Distinct()) + ")";
            selectSql += " \r\n\r\n";

            return selectSql;
        }

        /// <summary>
        /// Here ids are composite "PESSOA_ID|PRM_ATR_LOGICO_ID" strings rather than single ids.
        /// </summary>
        private string obterInstrucaoValorParametroPessoa(string[] ids)
        {
            var selectSql = string.Format(@"
                SELECT PRM.PESSOA_ID
	                  ,PRM.PRM_ATR_LOGICO_ID
	                  ,PRM.VALOR
                  FROM PRM_ATR_LOGICO_PESSOA PRM
                  INNER JOIN PESSOA P ON (PRM.EMPRESA_PESSOA_ID = P.EMPRESA_PESSOA_ID AND PRM.PESSOA_ID = P.PESSOA_ID)
                  LEFT JOIN RESTR_CLIENTE_ABAST R ON (R.PESSOA_ID = P.PESSOA_ID AND R.EMPRESA_PESSOA_ID = P.EMPRESA_PESSOA_ID AND R.EMPRESA_ID = {0})
                  LEFT JOIN CONVENIADO C ON (P.PESSOA_ID = C.CONVENIADO_PESSOA_ID AND P.EMPRESA_PESSOA_ID = C.CONVENIADO_EMPRESA_ID)
                  LEFT JOIN RESTR_CLIENTE_ABAST RC ON (RC.PESSOA_ID = C.CONVENIADOR_PESSOA_ID AND RC.EMPRESA_PESSOA_ID = C.CONVENIADO_EMPRESA_ID AND RC.EMPRESA_ID = {0})
                  ", RegistroConexaoAtual.IdEmpresa);

            // WHERE is always added; when the id block is present it ends with " AND ", so the
            // person clause follows in either case.
            selectSql += " WHERE ";

            //Atualiza as o paramentro e valor caso ele tenha sido atualizado
            if (!Util.IsNullOrEmpty(ids))
            {
                // Distinct removes repeated pairs before the OR list is built.
                ids = ids.Distinct().ToArray();
                selectSql += "\r\n(";

                var first = true;
                // Example: ids {"10|4","12|9"} yield "(PRM.PESSOA_ID=10 AND
                // PRM.PRM_ATR_LOGICO_ID=4) OR (PRM.PESSOA_ID=12 AND PRM.PRM_ATR_LOGICO_ID=9)",
                // wrapped in outer parentheses that keep the ORs from binding to the following
                // AND.
                foreach (var id in ids)
                {
                    if (!first)
                        selectSql += " OR \r\n";

                    // Each id must contain '|'; without it, values[1] throws
                    // IndexOutOfRangeException, and any parts after the second are ignored.
                    var values = id.Split('|');
                    selectSql += string.Format(@"(PRM.PESSOA_ID={0} AND PRM.PRM_ATR_LOGICO_ID={1})", values[0], values[1]);

                    first = false;
                }

                selectSql += ")\r\n";
                selectSql += " AND ";
            }

            selectSql += obterClausulaWherePessoa("P");
            selectSql += " \r\n\r\n";

            return selectSql;
        }

        #endregion ENTIDADE: PESSOA

        #region ENTIDADE: TIPO_TANQUE
        /// <summary>
        /// Tank types have no company filter; only the optional id list narrows them.
        /// </summary>
        private string obterInstrucaoTipoTanque(string[] ids)
        {
            var selectSql = @"
                SELECT TIPO_TANQUE_ID
	                  ,DESCRICAO
	                  ,CAPACIDADE
                  FROM TIPO_TANQUE";

            selectSql += Util.IsNullOrEmpty(ids) ? string.Empty
                : " WHERE TIPO_TANQUE_ID IN (" + string.Join(", ", ids.Distinct()) + ")";
            selectSql += " \r\n\r\n";

            return selectSql;
        }
        #endregion ENTIDADE: TIPO_TANQUE

        #region ENTIDADE: LEITURA_TIPO_TANQUE
        /// <summary>
        /// Tank-type readings are keyed by their own id and are not filtered by company.
        /// </summary>
        private string obterInstrucaoLeituraTipoTanque(string[] ids)
        {
            var selectSql = @"
                SELECT LEITURA_TIPO_TANQUE_ID
	                  ,TIPO_TANQUE_ID
	                  ,CM_LIDOS
	                  ,QTD_LITROS
	                  ,LITRO_MM
                  FROM LEITURA_TIPO_TANQUE";

            selectSql += Util.IsNullOrEmpty(ids) ? string.Empty
                : " WHERE LEITURA_TIPO_TANQUE_ID IN (" + string.Join(", ", ids.Distinct()) + ")";
            selectSql += " \r\n\r\n";

            return selectSql;
        }
        #endregion ENTIDADE: LEITURA_TIPO_TANQUE


        #region ENTIDADE: TANQUE
        /// <summary>
        /// Tanks are always limited to the current company, and ids add an IN condition in front of
        /// that filter.
        /// </summary>
        private string obterInstrucaoTanque(string[] ids)
        {
            var selectSql = @"
                SELECT TANQUE_ID
	                  ,TIPO_TANQUE_ID
	                  ,COMBUSTIVEL_ID
	                  ,COD_AUTOMACAO
	                  ,SN_LEITURA_ESPECIFICA
	                  ,LASTRO
                      ,DAT_MOVIMENTO_VIG
                      ,TURNO_ID_VIG
                      ,DAT_MOVIMENTO_EXCL
                      ,TURNO_ID_EXCL
                      ,PRODUTO_ID
                FROM TANQUE";

            // The id fragment ends in "AND" with no space, but the company fragment starts with
            // one, so the two join correctly. Example: ids {"5"} and IdEmpresa 1 give "WHERE
            // TANQUE_ID IN (5) AND EMPRESA_ID = 1".
            selectSql += " WHERE " + (Util.IsNullOrEmpty(ids) ? string.Empty
                : " TANQUE_ID IN (" + string.Join(", ", ids.Distinct()) + ") AND");

            selectSql += string.Format(" EMPRESA_ID = {0}", RegistroConexaoAtual.IdEmpresa);
            selectSql += " \r\n\r\n";

            return selectSql;
        }
        #endregion ENTIDADE: TANQUE

        #region ENTIDADE: LEITURA_TANQUE
        /// <summary>
        /// Tank readings use the same company-filtered shape as tanks, keyed by LEITURA_TANQUE_ID.
        /// </summary>
        private string obterInstrucaoLeituraTanque(string[] ids)
        {
            var selectSql = @"
                SELECT LEITURA_TANQUE_ID
	                  ,TANQUE_ID
	                  ,CM_LIDOS
	                  ,QTD_LITROS
	                  ,LITRO_MM
                  FROM LEITURA_TANQUE";

            selectSql += " WHERE " + (Util.IsNullOrEmpty(ids) ? string.Empty
                : " LEITURA_TANQUE_ID IN (" + string.Join(", ", ids.Distinct()) + ") AND");

            selectSql += string.Format(" EMPRESA_ID = {0}", RegistroConexaoAtual.IdEmpresa);
            selectSql += " \r\n\r\n";

            return selectSql;
        }
        #endregion ENTIDADE: LEITURA_TANQUE

        #region ENTIDADE: COBERTURA
        /// <summary>
        /// Coverage records are always limited to the current company, with the same optional id
        /// prefix.
        /// </summary>
        private string obterInstrucaoCobertura(string[] ids)
        {
            var selectSql = @"
                SELECT COBERTURA_ID
	                  ,DESCRICAO
                  FROM COBERTURA";

            selectSql += " WHERE " + (Util.IsNullOrEmpty(ids) ? string.Empty
                : " COBERTURA_ID IN (" + string.Join(", ", ids.Distinct()) + ") AND");

            selectSql += string.Format(" EMPRESA_ID = {0}", RegistroConexaoAtual.IdEmpresa);
            selectSql += " \r\n\r\n";

            return selectSql;
        }
        #endregion ENTIDADE: COBERTURA

        #region ENTIDADE: BICO
        /// <summary>
        /// Nozzles are always limited to the current company, and EMPRESA_ID is also returned as a
        /// column.
        /// </summary>
        private string obterInstrucaoBico(string[] ids)
        {
            var selectSql = @"
                SELECT BICO_ID
	                  ,EMPRESA_ID
	                  ,TANQUE_ID
	                  ,ENC_ABERTURA_LTS
	                  ,ENC_ABERTURA_VAL
	                  ,PRECISAO_ENC
	                  ,ATM_PULSOS
                      ,ATM_PONTO
	                  ,ATM_BICO
	                  ,ATM_BOMBA
                      ,ATM_POSICAO_ABASTECIMENTO
                      ,ATM_COD_LEITOR
	                  ,SN_BICO_FORA
	                  ,SN_MUDANCA_PRECO
	                  ,CASAS_CONVERSAO_LTS
	                  ,DAT_MOVIMENTO_VIG
	                  ,TURNO_ID_VIG
	                  ,DAT_MOVIMENTO_EXCL
	                  ,TURNO_ID_EXCL
	                  ,TIPO_VENDA_ID
	                  ,DAT_INCLUSAO
	                  ,COBERTURA_ID
                      ,DAT_MOVIMENTO_EXCL
                      ,TURNO_ID_EXCL
                      ,BOMBA_ID
                  FROM BICO";

            // Here the id fragment ends with "AND " and the company fragment adds another leading
            // space; repeated spaces do not change the SQL.
            selectSql += " WHERE " + (Util.IsNullOrEmpty(ids) ? string.Empty
                : " BICO_ID IN (" + string.Join(", ", ids.Distinct()) + ") AND ");

            selectSql += string.Format(" EMPRESA_ID = {0}", RegistroConexaoAtual.IdEmpresa);
            selectSql += " \r\n\r\n";

            return selectSql;
        }
        #endregion ENTIDADE: BICO

        /// <summary>
        /// Vehicles are keyed by plate, which is text, so each id is quoted. Embedded apostrophes
        /// are doubled, and a null id becomes ''. For example, O'K becomes 'O''K'.
        /// </summary>
        private string obterInstrucaoVeiculo(string[] ids)
        {
            string instrucao = @"
                SELECT V.PLACA_ID
	                  ,V.PESSOA_ID
	                  ,V.UF
	                  ,V.MARCA
	                  ,V.ANO
	                  ,V.NUM_FROTA
	                  ,V.ULTIMO_KM
	                  ,V.MENSAGEM_OPERADOR
	                  ,V.DAT_INCLUIDO
	                  ,V.DAT_ALTERADO 
                  FROM VEICULO V
                  INNER JOIN PESSOA P ON (V.EMPRESA_PESSOA_ID = P.EMPRESA_PESSOA_ID AND V.PESSOA_ID = P.PESSOA_ID)" +
            @" WHERE " +
            (Util.IsNullOrEmpty(ids) ? string.Empty : @" V.PLACA_ID IN ('" + string.Join("', '", ids.Distinct().Select(id => (id ?? string.Empty).Replace("'", "''"))) + @"') AND ") +
            obterClausulaWherePessoa("P") + @" 

";
            return instrucao;
        }

        /// <summary>
        /// Each id is in the form "plate|fuelTypeId". The plate is quoted with apostrophes doubled,
        /// and the fuel type id is inserted as it is. For example, "ABC1234|2" becomes
        /// (V.PLACA_ID='ABC1234' AND V.TIPO_COMBUSTIVEL_ID=2). An id with no '|' throws at
        /// idsSeparados[1].
        /// </summary>
        private string obterInstrucaoVeiculoTipoCombustivel(string[] ids)
        {
            string instrucao = @"
                SELECT V.PLACA_ID
	                  ,V.TIPO_COMBUSTIVEL_ID
	                  ,V.CAPACIDADE
	                  ,V.COMB_PADRAO
                  FROM VEICULO_TIPO_COM V
                  INNER JOIN VEICULO VEI ON (V.PLACA_ID = VEI.PLACA_ID)
                  INNER JOIN PESSOA P ON (VEI.EMPRESA_PESSOA_ID = P.EMPRESA_PESSOA_ID AND VEI.PESSOA_ID = P.PESSOA_ID)
                  ";
            instrucao += @" WHERE ";
            if (!Util.IsNullOrEmpty(ids))
            {
                ids = ids.Distinct().ToArray();
                instrucao += @"
(";
                bool primeiraIteracao = true;
                foreach (var id in ids)
                {
                    if (!primeiraIteracao)
                    {
                        instrucao += @" OR 
";
                    }
                    var idsSeparados = id.Split('|');
                    instrucao += string.Format(@"(V.PLACA_ID='{0}' AND V.TIPO_COMBUSTIVEL_ID={1})", idsSeparados[0].Replace("'", "''"), idsSeparados[1]);
                    primeiraIteracao = false;
                }
                instrucao += @")
";
                instrucao += @" AND ";
            }
            instrucao += obterClausulaWherePessoa("P");
            instrucao += @" 

";

            return instrucao;
        }

        /// <summary>
        /// Each id is in the form "plate|attributeId". It is built the same way as the fuel-type
        /// pairs, with the same quoting of the plate.
        /// </summary>
        private string obterInstrucaoValorParametroVeiculo(string[] ids)
        {
            string instrucao = @"
                SELECT V.PLACA_ID
	                  ,V.PRM_ATR_LOGICO_ID
	                  ,V.VALOR
                  FROM PRM_ATR_LOGICO_VEICULO V
                  INNER JOIN VEICULO VEI ON (V.PLACA_ID = VEI.PLACA_ID)
                  INNER JOIN PESSOA P ON (VEI.EMPRESA_PESSOA_ID = P.EMPRESA_PESSOA_ID AND VEI.PESSOA_ID = P.PESSOA_ID)
                  ";
            instrucao += @" WHERE ";
            if (!Util.IsNullOrEmpty(ids))
            {
                ids = ids.Distinct().ToArray();
                instrucao += @"
(";
                bool primeiraIteracao = true;
                foreach (var id in ids)
                {
                    if (!primeiraIteracao)
                    {
                        instrucao += @" OR 
";
                    }
                    var idsSeparados = id.Split('|');
                    instrucao += string.Format(@"(V.PLACA_ID='{0}' AND V.PRM_ATR_LOGICO_ID={1})", idsSeparados[0].Replace("'", "''"), idsSeparados[1]);
                    primeiraIteracao = false;
                }
                instrucao += @")
";
                instrucao += @" AND ";
            }
            instrucao += obterClausulaWherePessoa("P");
            instrucao += @" 

";
            return instrucao;
        }

        /// <summary>
        /// A barcode may point to a person, a vehicle or a product. Each link is optional, so every
        /// check takes the form "link IS NULL OR link passes". A code with none of the three links
        /// is always included.
        /// </summary>
        private string obterInstrucaoCodigoBarra(string[] ids)
        {
            string instrucao = @"
                SELECT C.CODBARRA_ID
                      ,C.PESSOA_ID
                      ,C.PRODUTO_ID
                      ,C.PLACA_ID
                      ,C.COD_BARRA
                  FROM COD_BARRA C
                  LEFT JOIN PESSOA P ON (P.EMPRESA_PESSOA_ID = C.EMPRESA_PESSOA_ID AND P.PESSOA_ID = C.PESSOA_ID)
                  LEFT JOIN VEICULO V ON (C.PLACA_ID = V.PLACA_ID)
                  LEFT JOIN PESSOA PV ON (V.EMPRESA_PESSOA_ID = PV.EMPRESA_PESSOA_ID AND V.PESSOA_ID = PV.PESSOA_ID)
                  LEFT JOIN PRODUTO_EMPRESA PE ON (C.PRODUTO_ID = PE.PRODUTO_ID)" +
            @" WHERE " +
            (Util.IsNullOrEmpty(ids) ? string.Empty : @" C.CODBARRA_ID IN (" + string.Join(", ", ids.Distinct()) + @") AND") +
            string.Format(@" (C.PESSOA_ID IS NULL OR ") +
            obterClausulaWherePessoa("P") +
            string.Format(@") AND (C.PLACA_ID IS NULL OR ") +
            obterClausulaWherePessoa("PV") +
            string.Format(@") AND (C.PRODUTO_ID IS NULL OR (PE.EMPRESA_ID = {0}))", Replicador.RegistroConexaoAtual.IdEmpresa) + @" 

";
            return instrucao;
        }

        /// <summary>
        /// Returns the query for fuel price entries of the current company.
        /// </summary>
        private string obterInstrucaoPrecoCombustivel(string[] ids)
        {
            string instrucao = @"
                SELECT PRECO_COMB_ID
	                  ,COMBUSTIVEL_ID
	                  ,DAT_MOVIMENTO
	                  ,TURNO_ID
	                  ,PRC_CUSTO
	                  ,PRC_VEN_VISTA
	                  ,PRC_VEN_PRAZO
	                  ,PRC_VEN_PROMOCAO
	                  ,VAL_COMISSAO
	                  ,PER_COMISSAO
	                  ,PER_ICMS
                  FROM PRECO_COMB" +
            @" WHERE " +
            (Util.IsNullOrEmpty(ids) ? string.Empty : @" PRECO_COMB_ID IN (" + string.Join(", ", ids.Distinct()) + @") AND") +
            string.Format(" EMPRESA_ID = {0}", Replicador.RegistroConexaoAtual.IdEmpresa) + @" 

";
            return instrucao;
        }

        /// <summary>
        /// The shape of the query depends on whether PRECO_ESPECIAL has an EMPRESA_ID column in the
        /// connected database.
        /// </summary>
        private string obterInstrucaoPrecoEspecial(string[] ids)
        {
            // The column exists, so products and services are limited to the current company
            // through their *_EMPRESA tables.
            if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("PRECO_ESPECIAL", "EMPRESA_ID"))
            {
                string instrucao = @"
                SELECT PE.PRECO_ESPECIAL_ID
                      ,PE.PESSOA_ID
                      ,PE.GRUPO_PRECO_ID
                      ,PE.PRODUTO_NIVEL1_ID
                      ,PE.PRODUTO_ID
                      ,PE.COMBUSTIVEL_ID
                      ,PE.TIPO_PRECO
                      ,PE.VAL_PRC_ESPECIAL
                      ,PE.SERVICO_ID
                      ,PE.SERVICO_NIVEL1_ID
                FROM PRECO_ESPECIAL PE
                LEFT JOIN PRODUTO_EMPRESA PEM ON (PE.PRODUTO_ID = PEM.PRODUTO_ID)
                LEFT JOIN SERVICO_EMPRESA SEM ON (PE.SERVICO_ID = SEM.SERVICO_ID)
                LEFT JOIN GRUPO_PRECO GP ON (PE.GRUPO_PRECO_ID = GP.GRUPO_PRECO_ID)";
                instrucao += @" WHERE ";
                instrucao += Util.IsNullOrEmpty(ids) ? string.Empty : @" PE.PRECO_ESPECIAL_ID IN (" + string.Join(", ", ids.Distinct()) + @") AND ";
                instrucao += string.Format(@" (PE.PRODUTO_ID IS NULL OR PEM.EMPRESA_ID = {0}) AND ", Replicador.RegistroConexaoAtual.IdEmpresa);
                instrucao += string.Format(@" (PE.SERVICO_ID IS NULL OR SEM.EMPRESA_ID = {0}) ", Replicador.RegistroConexaoAtual.IdEmpresa);
                // When special prices are centralized, PE.EMPRESA_ID and the price group's company
                // are not filtered. All companies' special prices then flow to this register.
                if (!Replicador.RegistroConexaoAtual.PrecoEspecialCentralizado)
                {
                    instrucao += string.Format(@" AND PE.EMPRESA_ID={0}", Replicador.RegistroConexaoAtual.IdEmpresa);
                    instrucao += string.Format(@" AND (PE.GRUPO_PRECO_ID IS NULL OR (GP.EMPRESA_ID = {0}))", Replicador.RegistroConexaoAtual.IdEmpresa);
                }
                instrucao += @" 

";
                return instrucao;
            }
            else
            {
                // Without EMPRESA_ID the company has to be derived through the joins. DISTINCT
                // removes rows that the per-company join tables would otherwise duplicate.
                string instrucao = @"
                SELECT DISTINCT
                       PE.PRECO_ESPECIAL_ID
                      ,PE.PESSOA_ID
                      ,PE.GRUPO_PRECO_ID
                      ,PE.PRODUTO_NIVEL1_ID
                      ,PE.PRODUTO_ID
                      ,PE.COMBUSTIVEL_ID
                      ,PE.TIPO_PRECO
                      ,PE.VAL_PRC_ESPECIAL
                FROM PRECO_ESPECIAL PE
                LEFT JOIN PRODUTO_EMPRESA PEM ON (PE.PRODUTO_ID = PEM.PRODUTO_ID)
                LEFT JOIN SERVICO_EMPRESA SEM ON (PE.SERVICO_ID = SEM.SERVICO_ID)
                LEFT JOIN PESSOA P ON (PE.PESSOA_ID = P.PESSOA_ID AND PE.EMPRESA_PESSOA_ID = P.EMPRESA_PESSOA_ID)
                LEFT JOIN GRUPO_PRECO GP ON (PE.GRUPO_PRECO_ID = GP.GRUPO_PRECO_ID)" +
            @" WHERE " +
            (Util.IsNullOrEmpty(ids) ? string.Empty : @" PRECO_ESPECIAL_ID IN (" + string.Join(", ", ids.Distinct()) + @") AND") +
            string.Format(@" (PE.PESSOA_ID IS NULL OR ") +
            obterClausulaWherePessoa("P") + @")" +
            string.Format(@" AND (PE.PRODUTO_ID IS NULL OR PEM.EMPRESA_ID = {0}) AND ", Replicador.RegistroConexaoAtual.IdEmpresa) +
            string.Format(@" (PE.SERVICO_ID IS NULL OR SEM.EMPRESA_ID = {0}) AND ", Replicador.RegistroConexaoAtual.IdEmpresa) +
            string.Format(@" (PE.GRUPO_PRECO_ID IS NULL OR GP.EMPRESA_ID = {0})", Replicador.RegistroConexaoAtual.IdEmpresa) + @" 

";
                return instrucao;
            }
        }

        /// <summary>
        /// Returns the query for banks. It is a shared table, with WHERE only when ids are given.
        /// </summary>
        private string obterInstrucaoBanco(string[] ids)
        {
            string instrucao = @"
                SELECT BANCO_ID
                      ,NOM_BANCO
                  FROM BANCO" +
            (Util.IsNullOrEmpty(ids) ? string.Empty : @" WHERE BANCO_ID IN (" + string.Join(", ", ids.Distinct()) + @")") + @" 

";
            return instrucao;
        }

        /// <summary>
        /// Returns the query for bank accounts. The company limit comes from
        /// obterClausulaWhereContaCorrente instead of a direct EMPRESA_ID test.
        /// </summary>
        private string obterInstrucaoContaCorrente(string[] ids)
        {
            string instrucao = @"
                SELECT CONTA_CORRENTE_ID
	                  ,TIPO
	                  ,DESCRICAO
	                  ,BANCO_ID
	                  ,COBERTURA_ID
	                  ,NUM_AGENCIA
	                  ,NOM_AGENCIA
	                  ,NUM_CONTA_CORRENTE
	                  ,SN_ATIVO
	                  ,DAT_ALTERADO
	                  ,VAL_TAR_BOL
	                  ,VAL_TAR_CLIENTE
	                  ,COBERTURA_ID
                      ,CHEQUE_MODELO_IMPRESSAO_ID
                FROM CONTA_CORRENTE C" +
            @" WHERE " +
            (Util.IsNullOrEmpty(ids) ? string.Empty : @" C.CONTA_CORRENTE_ID IN (" + string.Join(", ", ids.Distinct()) + @") AND ") +
            obterClausulaWhereContaCorrente("C") + @" 

";
            return instrucao;
        }

        /// <summary>
        /// Returns the query for TEF managers. It is a shared table, with no company filter.
        /// </summary>
        private string obterInstrucaoGerenciadorTEF(string[] ids)
        {
            string instrucao = @"
                SELECT GERENCIADOR_TEF_ID
                      ,DESCRICAO
                      ,BANDEIRA
                      ,PASTA_REQ
                      ,PASTA_RESP
                      ,EXECUTAVEL
                      ,TIPO_COMUNICACAO
                      ,NOME_APRESENTACAO
                      ,GERENCIADOR_UTILIZADO_ID
                  FROM GERENCIADOR_TEF" +
            (Util.IsNullOrEmpty(ids) ? string.Empty : @" WHERE GERENCIADOR_TEF_ID IN (" + string.Join(", ", ids.Distinct()) + @")") + @" 

";
            return instrucao;
        }

        /// <summary>
        /// Card settings come from CARTAO_EMPRESA for the current company, and the card description
        /// comes from CARTAO. TIPO_OPERACAO and BANDEIRA_CARTAO_ID exist in both tables, so
        /// CARTAO's copies are aliased to keep the two apart in the result.
        /// </summary>
        private string obterInstrucaoCartao(string[] ids)
        {
            string instrucao = @"
                SELECT CE.CARTAO_ID
	                  ,C.DESCRICAO
	                  ,C.SN_LIBERA_DAT
	                  ,C.SN_CONTRA_VALE
	                  ,CE.CONTA_CORRENTE_ID
	                  ,CE.NUM_DIAS_RECEBER
	                  ,CE.PER_TAXA_ADM
	                  ,CE.VAL_CUSTO_OPERACAO
	                  ,CE.SN_ATIVO
	                  ,CE.GERENCIADOR_TEF_ID
                      ,CE.TIPO_OPERACAO
                      ,CE.BINS
                      ,CE.REDE_ADMINISTRADORA_ID
                      ,CE.BANDEIRA_CARTAO_ID
                      ,CE.PESSOA_ID
                      ,CE.SN_PERMITIR_TROCO_CARTAO_FRETE
                      ,CE.PRAZO_ID
                      ,CE.NUM_DIAS_CARENCIA_VENC_LOTE
                      ,CE.TIPO_CALCULO_DAT_DEPOSITO
                      ,C.TIPO_OPERACAO as TIPO_OPERACAO_TABELA_CARTAO
                      ,C.BANDEIRA_CARTAO_ID as BANDEIRA_CARTAO_ID_TBL_CARTAO
                FROM CARTAO_EMPRESA   CE
                INNER JOIN CARTAO C ON (CE.CARTAO_ID = C.CARTAO_ID)" +
            @" WHERE " +
            (Util.IsNullOrEmpty(ids) ? string.Empty : @" CE.CARTAO_ID IN (" + string.Join(", ", ids.Distinct()) + @") AND ") +
            string.Format(@" CE.EMPRESA_ID = {0}", Replicador.RegistroConexaoAtual.IdEmpresa) + @" 

";
            return instrucao;
        }

        /// <summary>
        /// Magnetic cards join PESSOA on C.EMPRESA_ID, matched against P.EMPRESA_PESSOA_ID.
        /// </summary>
        private string obterInstrucaoCartaoMagnetico(string[] ids)
        {
            string instrucao = @"
                SELECT C.CARTAO_MAGNETICO_ID
                      ,C.PESSOA_ID
	                  ,C.NUM_CARTAO
	                  ,C.PER_DESC_ACRES
                FROM CARTAO_MAGNETICO C
                INNER JOIN PESSOA P ON (P.PESSOA_ID = C.PESSOA_ID AND C.EMPRESA_ID = P.EMPRESA_PESSOA_ID)" +
            @" WHERE " +
            (Util.IsNullOrEmpty(ids) ? string.Empty : @" C.CARTAO_MAGNETICO_ID IN (" + string.Join(", ", ids.Distinct()) + @") AND ") +
            obterClausulaWherePessoa("P") + @" 

";
            return instrucao;
        }

        /// <summary>
        /// Returns the query for addresses. They are kept to people that pass the person clause
        /// through the composite join on PESSOA.
        /// </summary>
        private string obterInstrucaoEndereco(string[] ids)
        {
            string instrucao = @"
                SELECT E.ENDERECO_ID
                      ,E.PESSOA_ID
	                  ,E.ENDERECO
	                  ,E.BAIRRO
	                  ,E.CEP
	                  ,E.CX_POSTAL
	                  ,E.EMAIL
	                  ,E.TIPO_ENDERECO
	                  ,E.CONTATO
	                  ,E.NUMERO
	                  ,E.COMPLEMENTO
	                  ,E.CIDADE_ID
	                  ,E.PAIS_ID                        
                FROM ENDERECO E
                INNER JOIN PESSOA P ON (P.PESSOA_ID = E.PESSOA_ID AND P.EMPRESA_PESSOA_ID = E.EMPRESA_PESSOA_ID)" +
            @" WHERE " +
            (Util.IsNullOrEmpty(ids) ? string.Empty : @" E.ENDERECO_ID IN (" + string.Join(", ", ids.Distinct()) + @") AND ") +
            obterClausulaWherePessoa("P") + @" 

";
            return instrucao;
        }
    }
}
