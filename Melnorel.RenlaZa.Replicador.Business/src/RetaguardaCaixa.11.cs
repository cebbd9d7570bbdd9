/*
 * Builds SQL SELECT statements as text, one method per table, each taking an array of key strings
 * and returning the query. When keys are given, duplicates are removed and the keys are written
 * into the SQL, either as an IN list or, for two-part keys, as an OR chain of key pairs; when the
 * array is null or empty, the key filter is left out and every row in scope is read. Scope comes
 * from text built by obterClausulaWherePessoa or obterClausulaWhereContaCorrente for a table
 * alias, or from EMPRESA_ID equal to Replicador.RegistroConexaoAtual.IdEmpresa, read when the text
 * is built. A few lookup tables get no scope filter at all. The methods share no state, and none
 * of the methods shown here runs a query.
 */
using System;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Business;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class RetaguardaCaixa
    {

        #region Métodos

        /// <summary>
        /// Reads PESSOA_PJ rows joined to PESSOA on both EMPRESA_PESSOA_ID and PESSOA_ID, so the
        /// person scope clause on alias P also limits which PESSOA_PJ rows come back.
        /// </summary>
        private string obterInstrucaoPessoaJuridica(string[] ids)
        {
            // Keys are written in without quotes, so they must be numeric text; with ids
            // {"7","7","9"} the filter reads P.PESSOA_ID IN (7, 9) AND, followed by the person
            // clause. With null or empty ids only the person clause follows WHERE, so that clause
            // has to be a complete condition on its own.
            string instrucao = @"
                SELECT P.PESSOA_ID
	                  ,PJ.NUM_IM
	                  ,PJ.NOM_FANTASIA
	                  ,PJ.DAT_FUNDACAO
	                  ,PJ.PORTE
                FROM PESSOA P
                INNER JOIN PESSOA_PJ PJ ON (P.EMPRESA_PESSOA_ID = PJ.EMPRESA_PESSOA_ID AND P.PESSOA_ID = PJ.PESSOA_ID)" +
                                 @" WHERE " +
                (Util.IsNullOrEmpty(ids) ? string.Empty : @" P.PESSOA_ID IN (" + string.Join(", ", ids.Distinct()) + @") AND ") +
                obterClausulaWherePessoa("P") + @" 

";
            return instrucao;
        }

        /// <summary>
        /// Same shape as obterInstrucaoPessoaJuridica, but the keys filter F.PESSOA_ID, and PESSOA
        /// is joined only so the scope clause can be applied; none of its columns are selected.
        /// </summary>
        private string obterInstrucaoFuncionario(string[] ids)
        {
            string instrucao = @"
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
                 INNER JOIN PESSOA P ON (P.EMPRESA_PESSOA_ID = F.EMPRESA_PESSOA_ID AND P.PESSOA_ID = F.PESSOA_ID)" +
                                @" WHERE " +
                (Util.IsNullOrEmpty(ids) ? string.Empty : @" F.PESSOA_ID IN (" + string.Join(", ", ids.Distinct()) + @") AND ") +
                obterClausulaWherePessoa("P") + @" 

";
            return instrucao;
        }

        /// <summary>
        /// Joins PESSOA on the conveniado side of the pair (CONVENIADO_EMPRESA_ID,
        /// CONVENIADO_PESSOA_ID), so the person scope is tested against the conveniado and not
        /// against CONVENIADOR_PESSOA_ID; keys filter CONVENIADO_PESSOA_ID.
        /// </summary>
        private string obterInstrucaoConveniado(string[] ids)
        {
            string instrucao = @"
                SELECT C.CONVENIADO_PESSOA_ID
	                  ,C.CONVENIADOR_PESSOA_ID
	                  ,C.MATRICULA
                  FROM CONVENIADO C
                  INNER JOIN PESSOA P ON (C.CONVENIADO_EMPRESA_ID = P.EMPRESA_PESSOA_ID AND C.CONVENIADO_PESSOA_ID = P.PESSOA_ID)" +
            @" WHERE " +
            (Util.IsNullOrEmpty(ids) ? string.Empty : @" C.CONVENIADO_PESSOA_ID IN (" + string.Join(", ", ids.Distinct()) + @") AND ") +
            obterClausulaWherePessoa("P") + @" 

";
            return instrucao;
        }

        /// <summary>
        /// Unscoped lookup: WHERE is written only together with the IN list, so null or empty ids
        /// return every PRM_ATR_LOGICO row with no condition.
        /// </summary>
        private string obterInstrucaoParametroAtributoLogico(string[] ids)
        {
            string instrucao = @"
                SELECT PRM_ATR_LOGICO_ID
	                  ,NOM_PRM
	                  ,TIPO_ENTIDADE
	                  ,TIPO_CLASSE_PESSOA
	                  ,TIPO_DADO
	                  ,VALOR_PADRAO
	                  ,ORDEM
                  FROM PRM_ATR_LOGICO" +
            (Util.IsNullOrEmpty(ids) ? string.Empty : @" WHERE PRM_ATR_LOGICO_ID IN (" + string.Join(", ", ids.Distinct()) + @")") + @" 

";
            return instrucao;
        }

        /// <summary>
        /// Keys are two-part strings "PESSOA_ID|PRM_ATR_LOGICO_ID". They are matched as pairs
        /// rather than as two IN lists, so only the exact combinations asked for are read, not
        /// every cross combination of persons and parameters.
        /// </summary>
        private string obterInstrucaoValorParametroPessoa(string[] ids)
        {
            // IdEmpresa fills both {0} placeholders, which limits each RESTR_CLIENTE_ABAST join to
            // the current company. All three extra joins are LEFT, so persons without restriction
            // or CONVENIADO rows are kept, while a person with several CONVENIADO rows yields one
            // output row per match.
            string instrucao = string.Format(@"
                SELECT PRM.PESSOA_ID
	                  ,PRM.PRM_ATR_LOGICO_ID
	                  ,PRM.VALOR
                  FROM PRM_ATR_LOGICO_PESSOA PRM
                  INNER JOIN PESSOA P ON (PRM.EMPRESA_PESSOA_ID = P.EMPRESA_PESSOA_ID AND PRM.PESSOA_ID = P.PESSOA_ID)
                  LEFT JOIN RESTR_CLIENTE_ABAST R ON (R.PESSOA_ID = P.PESSOA_ID AND R.EMPRESA_PESSOA_ID = P.EMPRESA_PESSOA_ID AND R.EMPRESA_ID = {0})
                  LEFT JOIN CONVENIADO C ON (P.PESSOA_ID = C.CONVENIADO_PESSOA_ID AND P.EMPRESA_PESSOA_ID = C.CONVENIADO_EMPRESA_ID)
                  LEFT JOIN RESTR_CLIENTE_ABAST RC ON (RC.PESSOA_ID = C.CONVENIADOR_PESSOA_ID AND RC.EMPRESA_PESSOA_ID = C.CONVENIADO_EMPRESA_ID AND RC.EMPRESA_ID = {0})
                  ", Replicador.RegistroConexaoAtual.IdEmpresa);
            instrucao += @" WHERE ";
            if (!Util.IsNullOrEmpty(ids))
            {
                // Duplicates are removed by exact string comparison, so "5|2" and "05|2" both stay
                // in the chain.
                ids = ids.Distinct().ToArray();
                instrucao += @"
(";
                // The flag puts OR between pairs and never before the first one. Example:
                // {"10|3","10|3","11|5"} becomes ((PRM.PESSOA_ID=10 AND PRM.PRM_ATR_LOGICO_ID=3)
                // OR (PRM.PESSOA_ID=11 AND PRM.PRM_ATR_LOGICO_ID=5)) AND, followed by the person
                // clause.
                bool primeiraIteracao = true;
                foreach (var id in ids)
                {
                    if (!primeiraIteracao)
                    {
                        instrucao += @" OR 
";
                    }
                    // A key without '|' splits into one element, and idsSeparados[1] then throws
                    // IndexOutOfRangeException; anything after a second '|' is ignored. Both parts
                    // are written in without quotes.
                    var idsSeparados = id.Split('|');
                    instrucao += string.Format(@"(PRM.PESSOA_ID={0} AND PRM.PRM_ATR_LOGICO_ID={1})", idsSeparados[0], idsSeparados[1]);
                    primeiraIteracao = false;
                }
                // The closing parenthesis groups the whole OR chain, so the AND that follows
                // applies to every pair and not only to the last one.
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
        /// Unscoped lookup in the same form as obterInstrucaoParametroAtributoLogico: without ids
        /// there is no WHERE and every TIPO_TANQUE row is read.
        /// </summary>
        private string obterInstrucaoTipoTanque(string[] ids)
        {
            string instrucao = @"
                SELECT TIPO_TANQUE_ID
	                  ,DESCRICAO
	                  ,CAPACIDADE
                  FROM TIPO_TANQUE" +
            (Util.IsNullOrEmpty(ids) ? string.Empty : @" WHERE TIPO_TANQUE_ID IN (" + string.Join(", ", ids.Distinct()) + @")") + @" 

";
            return instrucao;
        }

        /// <summary>
        /// Unscoped lookup in the same form as obterInstrucaoTipoTanque, keyed by
        /// LEITURA_TIPO_TANQUE_ID.
        /// </summary>
        private string obterInstrucaoLeituraTipoTanque(string[] ids)
        {
            string instrucao = @"
                SELECT LEITURA_TIPO_TANQUE_ID
	                  ,TIPO_TANQUE_ID
	                  ,CM_LIDOS
	                  ,QTD_LITROS
	                  ,LITRO_MM
                  FROM LEITURA_TIPO_TANQUE" +
            (Util.IsNullOrEmpty(ids) ? string.Empty : @" WHERE LEITURA_TIPO_TANQUE_ID IN (" + string.Join(", ", ids.Distinct()) + @")") + @" 

";
            return instrucao;
        }

        /// <summary>
        /// Company-scoped: WHERE is always written and EMPRESA_ID = IdEmpresa always closes it, so
        /// even with no ids only the current company's TANQUE rows come back.
        /// </summary>
        private string obterInstrucaoTanque(string[] ids)
        {
            // The key fragment ends in AND with no trailing space; the leading space of the
            // EMPRESA_ID fragment keeps the two tokens apart.
            string instrucao = @"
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
                FROM TANQUE" +
            @" WHERE " +
            (Util.IsNullOrEmpty(ids) ? string.Empty : @" TANQUE_ID IN (" + string.Join(", ", ids.Distinct()) + @") AND") +
            string.Format(@" EMPRESA_ID = {0}", Replicador.RegistroConexaoAtual.IdEmpresa) + @" 

";
            return instrucao;
        }

        /// <summary>
        /// Scoped the same way as obterInstrucaoTanque but keyed by LEITURA_TANQUE_ID. Rows are
        /// filtered by their own EMPRESA_ID and not through their TANQUE_ID.
        /// </summary>
        private string obterInstrucaoLeituraTanque(string[] ids)
        {
            string instrucao = @"
                SELECT LEITURA_TANQUE_ID
	                  ,TANQUE_ID
	                  ,CM_LIDOS
	                  ,QTD_LITROS
	                  ,LITRO_MM
                  FROM LEITURA_TANQUE" +
            @" WHERE " +
            (Util.IsNullOrEmpty(ids) ? string.Empty : @" LEITURA_TANQUE_ID IN (" + string.Join(", ", ids.Distinct()) + @") AND") +
            string.Format(@" EMPRESA_ID = {0}", Replicador.RegistroConexaoAtual.IdEmpresa) + @" 

";
            return instrucao;
        }

        /// <summary>
        /// Company-scoped COBERTURA read in the same form as obterInstrucaoTanque.
        /// </summary>
        private string obterInstrucaoCobertura(string[] ids)
        {
            string instrucao = @"
                SELECT COBERTURA_ID
	                  ,DESCRICAO
                  FROM COBERTURA" +
                   @" WHERE " +
                   (Util.IsNullOrEmpty(ids) ? string.Empty : @" COBERTURA_ID IN (" + string.Join(", ", ids.Distinct()) + @") AND") +
                   string.Format(@" EMPRESA_ID = {0}", Replicador.RegistroConexaoAtual.IdEmpresa) + @" 

";
            return instrucao;
        }

        /// <summary>
        /// Company-scoped in the same way as obterInstrucaoTanque. EMPRESA_ID is selected as a
        /// column even though the filter fixes it to IdEmpresa.
        /// </summary>
        private string obterInstrucaoBico(string[] ids)
        {
            string instrucao = @"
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
                  FROM BICO" +
            @" WHERE " +
            (Util.IsNullOrEmpty(ids) ? string.Empty : @" BICO_ID IN (" + string.Join(", ", ids.Distinct()) + @") AND ") +
            string.Format(@" EMPRESA_ID = {0}", Replicador.RegistroConexaoAtual.IdEmpresa) + @" 

";
            return instrucao;
        }

        /// <summary>
        /// PLACA_ID keys are text, so unlike the numeric lists each key is wrapped in single
        /// quotes, with any quote inside it doubled.
        /// </summary>
        private string obterInstrucaoVeiculo(string[] ids)
        {
            // Example: ids {"ABC1234","X'Y"} give V.PLACA_ID IN ('ABC1234', 'X''Y'). A null key
            // becomes '' instead of throwing.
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
        /// Keys are two-part strings "PLACA_ID|TIPO_COMBUSTIVEL_ID". VEICULO is joined only to
        /// reach the owning PESSOA for the scope clause, so rows whose plate has no VEICULO row are
        /// dropped by the inner join.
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
                    // Only the plate part is quoted and escaped; the fuel type part is written in
                    // as it is. Example: "AB'1|4" gives (V.PLACA_ID='AB''1' AND
                    // V.TIPO_COMBUSTIVEL_ID=4). A key without '|' throws IndexOutOfRangeException
                    // at idsSeparados[1].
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
        /// Same form as obterInstrucaoVeiculoTipoCombustivel, for PRM_ATR_LOGICO_VEICULO with keys
        /// "PLACA_ID|PRM_ATR_LOGICO_ID". The plate is quoted the same way, and a key without '|'
        /// throws the same exception.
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
        /// A COD_BARRA row can point to a person, a plate and a product, in any combination. Every
        /// join is LEFT so that none of the links is required, and each link is then checked by its
        /// own guard in the WHERE.
        /// </summary>
        private string obterInstrucaoCodigoBarra(string[] ids)
        {
            // Each guard passes when its link is null or in scope. Example: a row with only
            // PRODUTO_ID set passes the person and plate guards through IS NULL and is kept only
            // if PE.EMPRESA_ID equals IdEmpresa. The plate guard applies the person clause to PV,
            // the vehicle's owner. The first two string.Format calls have no placeholders and add
            // only their literal text.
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
        /// Company-scoped in the same way as obterInstrucaoTanque; keys filter PRECO_COMB_ID.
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
        /// Returns one of two queries, chosen by what SQLUtil.VerificarExistenciaCampoTabelaPFWin
        /// returns for PRECO_ESPECIAL and EMPRESA_ID, and the check runs on every call. The two
        /// queries return different columns: the true branch adds SERVICO_ID and SERVICO_NIVEL1_ID.
        /// </summary>
        private string obterInstrucaoPrecoEspecial(string[] ids)
        {
            if (SQLUtil.VerificarExistenciaCampoTabelaPFWin("PRECO_ESPECIAL", "EMPRESA_ID"))
            {
                // No person scope is applied in this branch. PRODUTO_EMPRESA and SERVICO_EMPRESA
                // are joined on the item id only, so an item linked to several companies gives one
                // row per company until the guards below keep only the IdEmpresa row.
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
                // The key fragment and this guard end in AND, but the service guard ends without
                // one, so each optional clause below has to begin with its own AND.
                instrucao += string.Format(@" (PE.PRODUTO_ID IS NULL OR PEM.EMPRESA_ID = {0}) AND ", Replicador.RegistroConexaoAtual.IdEmpresa);
                instrucao += string.Format(@" (PE.SERVICO_ID IS NULL OR SEM.EMPRESA_ID = {0}) ", Replicador.RegistroConexaoAtual.IdEmpresa);
                // When PrecoEspecialCentralizado is false, the PRECO_ESPECIAL row itself and any
                // linked GRUPO_PRECO must belong to the current company. When it is true, rows are
                // read whatever their PE.EMPRESA_ID, limited only by the product and service
                // guards.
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
                // Used when the check returns false: SELECT DISTINCT, an extra LEFT JOIN to PESSOA
                // for a person guard, and the GRUPO_PRECO guard always applied. There is no
                // PE.EMPRESA_ID filter and no PrecoEspecialCentralizado test. A row with no
                // PESSOA_ID passes the person guard through IS NULL.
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
        /// Unscoped lookup: without ids there is no WHERE and every BANCO row is read.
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
        /// Scope comes from obterClausulaWhereContaCorrente on alias C, appended after the optional
        /// IN list, so with no ids it is the only condition.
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
        /// Unscoped lookup in the same form as obterInstrucaoBanco, keyed by GERENCIADOR_TEF_ID.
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
        /// Reads CARTAO_EMPRESA rows for the current company together with columns from CARTAO. The
        /// inner join drops CARTAO_EMPRESA rows whose CARTAO_ID has no CARTAO row, and the company
        /// filter is on CE.EMPRESA_ID.
        /// </summary>
        private string obterInstrucaoCartao(string[] ids)
        {
            // CARTAO's TIPO_OPERACAO and BANDEIRA_CARTAO_ID get aliases so they come back as
            // columns separate from the CARTAO_EMPRESA columns of the same name.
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
        /// The PESSOA join matches C.EMPRESA_ID to P.EMPRESA_PESSOA_ID along with PESSOA_ID, and
        /// the person clause on P then sets which magnetic card rows are read.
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
        /// Keys filter ENDERECO_ID and not PESSOA_ID, so a listed ENDERECO_ID whose person fails
        /// the scope clause is not returned.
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
        #endregion
    }
}
