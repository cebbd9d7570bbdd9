using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using System.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Caches table, column and trigger names from the back-office Firebird database. The static
    /// fields are loaded lazily on first use and never refreshed unless reset or forced, and
    /// nothing here locks them.
    /// </summary>
    public static class SQLUtil
    {
        private static Dictionary<string, TabelaPFWin> tabelasVerificadasPFWin;
        private static IList<string> triggersCFWinVerificadasPFWin;

        /// <summary>
        /// Zera as listas armazenadas na memória de tabelas, campos e triggers do PFWin. Usar em casos onde a origem dos dados é o PFWin, pois qualquer alteração nas tabelas denconrrentes de uma alteração estrutural contida em um script de atualização do CFWin pode deixar a lista em cache desatualizada.
        /// </summary>
        public static void ResetarListasEstruturaBancoPFWin()
        {
            // Setting the caches to null makes the next lookup query the system tables again.
            tabelasVerificadasPFWin = null;
            triggersCFWinVerificadasPFWin = null;
        }

        public static string ObterComandoSQL(string nomeTabela, List<CampoInstrucaoSQL> campos, TiposComandoSQL tipoComando, string clausulaWhereUpdate)
        {
            // Only the lists for the chosen command type are created; UPDATE uses "name=value"
            // pairs, every other type uses parallel name and value lists.
            List<string> camposComando = null;
            List<string> valoresCampos = null;
            List<string> camposUpdateComando = null;
            if (tipoComando == TiposComandoSQL.UPDATE)
                camposUpdateComando = new List<string>();
            else
            {
                camposComando = new List<string>();
                valoresCampos = new List<string>();
            }
            string comando;

            foreach (CampoInstrucaoSQL campo in campos)
            {
                //Ignorando campo, caso ele não exista no PFWin.
                if (!VerificarExistenciaCampoTabelaPFWin(nomeTabela, campo.NomeCampo))
                {
                    Util.GerarLog(TiposLog.Aviso, "ATENÇÃO: Ignorando campo " + campo.NomeCampo + " da tabela " + nomeTabela + ", pois não existe no PFWin.");
                    continue;
                }
                // A null value is written as NULL only when the field allows it; otherwise the
                // field is left out of the command entirely.
                if (campo.PermitirConteudoNulo || campo.ValorCampo != null)
                {
                    bool entreAspas = campo.EntreAspas;
                    bool campoNulo = campo.ValorCampo == null;
                    string valorCampo = campoNulo ? "NULL" : campo.ValorCampo.ToString();

                    // Expressions are inserted verbatim, so their text must already be valid SQL.
                    if (!campo.Expressao && !campoNulo)
                    {
                        // Decimal separators from a comma culture are turned into dots; for
                        // example 12,5 becomes 12.5.
                        if (campo.ValorCampo is double || campo.ValorCampo is decimal)
                            valorCampo = campo.ValorCampo.ToString().Replace(",", ".");
                        else if (campo.ValorCampo is DateTime)
                            valorCampo = "'" + ((DateTime)campo.ValorCampo).ToString(@"yyyy-MM-dd" + (campo.IncluirHora ? " HH:mm:ss" : string.Empty)) + "'";
                        else
                        {
                            // Single quotes are doubled before quoting, so O'Brien becomes
                            // 'O''Brien'.
                            valorCampo = valorCampo.Replace("'", "''");

                            //Tratando automaticamente os campos para entrar entre aspas ou não, caso o seja preciso.
                            if (!entreAspas)
                                if (valorCampo.Any(x => !char.IsNumber(x)))
                                    entreAspas = true;

                            //Se o campo for para entrar entre aspas, então será adicionado para ele aspas.
                            valorCampo = entreAspas ? Util.Quoted(valorCampo) : valorCampo;
                        }
                    }

                    if (tipoComando == TiposComandoSQL.UPDATE)
                        camposUpdateComando.Add(campo.NomeCampo + "=" + valorCampo);
                    else
                    {
                        camposComando.Add(campo.NomeCampo);
                        valoresCampos.Add(valorCampo);
                    }
                }
            }

            // UPDATE and DELETE refuse to run without a condition, so a whole table is never
            // changed by mistake.
            if (tipoComando == TiposComandoSQL.UPDATE || tipoComando == TiposComandoSQL.DELETE)
            {
                if (Util.IsNullOrTrimEmpty(clausulaWhereUpdate))
                    throw new Exception("Erro na replicação de dados: comando UPDATE ou DELETE incompleto!");

                // WHERE is added when missing, so "ID = 5" becomes "WHERE ID = 5".
                if (!clausulaWhereUpdate.TrimStart().ToUpper().StartsWith("WHERE"))
                    clausulaWhereUpdate = "WHERE " + clausulaWhereUpdate.TrimStart();

                comando = tipoComando == TiposComandoSQL.UPDATE ?
                    "UPDATE " + nomeTabela + " SET " + string.Join(",", camposUpdateComando) + " " + clausulaWhereUpdate :
                    "DELETE FROM " + nomeTabela + " " + clausulaWhereUpdate;
            }
            else
            {
                comando = "INSERT INTO " + nomeTabela + " (" + string.Join(",", camposComando) + ") VALUES (" + string.Join(",", valoresCampos) + ")";
                // UPDATE_SE_EXISTIR yields Firebird's "UPDATE OR INSERT", which needs matching
                // columns or the primary key to decide between update and insert.
                if (tipoComando == TiposComandoSQL.UPDATE_SE_EXISTIR)
                    comando = "UPDATE OR " + comando;
            }

            return comando;
        }

        public static bool VerificarExistenciaTabelaPFWin(string nomeTabela)
        {
            return VerificarExistenciaTabelaPFWin(nomeTabela, false);
        }

        /// <summary>
        /// Verifica se uma tabela passada existe no PFWin.
        /// </summary>
        /// <param name="nomeTabela"></param>
        /// <returns></returns>
        public static bool VerificarExistenciaTabelaPFWin(string nomeTabela, bool forcar)
        {
            bool cargaEfetuada = false;
            // Names are compared upper-cased and trimmed, matching how the cache keys are stored.
            nomeTabela = nomeTabela.ToUpper().Trim();
            if (tabelasVerificadasPFWin == null)
            {
                CarregarTabelasExistentesPFWin();
                cargaEfetuada = true;
            }
            bool resultado = tabelasVerificadasPFWin.ContainsKey(nomeTabela);

            //Se a tabela não foi encontrada e o uso de recarga das tabelas é forçado, faz a recarga independente do uso cache de tabelas.
            if (!resultado && !cargaEfetuada && forcar)
            {
                CarregarTabelasExistentesPFWin();
                resultado = tabelasVerificadasPFWin.ContainsKey(nomeTabela);
            }

            return resultado;
        }

        /// <summary>
        /// Verifica se um campo passado em uma tabela passada existe no PFWin.
        /// </summary>
        /// <param name="nomeTabela"></param>
        /// <param name="nomeCampo"></param>
        /// <returns></returns>
        public static bool VerificarExistenciaCampoTabelaPFWin(string nomeTabela, string nomeCampo)
        {
            nomeTabela = nomeTabela.ToUpper().Trim();
            nomeCampo = nomeCampo.ToUpper().Trim();

            // Columns are loaded per table on demand; a table missing from the cache returns false
            // without querying its columns.
            if (tabelasVerificadasPFWin == null)
                CarregarTabelasExistentesPFWin();
            if (!tabelasVerificadasPFWin.ContainsKey(nomeTabela))
                return false;
            if (tabelasVerificadasPFWin[nomeTabela].Campos == null)
                CarregarCamposExistentesTabelaPFWin(nomeTabela);

            return tabelasVerificadasPFWin[nomeTabela].Campos.Contains(nomeCampo);
        }

        /// <summary>
        /// Obtém uma lista dos campos existentes em uma tabela no PFWin, caso a tabela exista.
        /// </summary>
        /// <param name="nomeTabela"></param>
        /// <returns></returns>
        public static List<string> ObterListaCamposTabelaPFWin(string nomeTabela)
        {
            nomeTabela = nomeTabela.ToUpper().Trim();

            if (tabelasVerificadasPFWin == null)
                CarregarTabelasExistentesPFWin();
            // Returns null, not an empty list, when the table does not exist.
            if (!tabelasVerificadasPFWin.ContainsKey(nomeTabela))
                return null;
            if (tabelasVerificadasPFWin[nomeTabela].Campos == null)
                CarregarCamposExistentesTabelaPFWin(nomeTabela);

            return tabelasVerificadasPFWin[nomeTabela].Campos;
        }

        /// <summary>
        /// Carrega a lista de tabelas existentes na base de dados atual.
        /// </summary>
        private static void CarregarTabelasExistentesPFWin()
        {
            // Lists only user tables: views (non-null view BLR) and system relations are excluded.
            string comandoSQL = "select rdb$relation_name from rdb$relations " +
                                "where rdb$view_blr is null and (rdb$system_flag is null or rdb$system_flag = 0)";
            DataSet dataSet = PDV.ComunicacaoRetaguarda.ObterDados(comandoSQL);
            tabelasVerificadasPFWin = new Dictionary<string, TabelaPFWin>();
            // Firebird pads names with spaces in the system tables, hence the Trim.
            foreach (DataRow linha in dataSet.Tables[0].Rows)
                tabelasVerificadasPFWin.Add(linha.Field<string>(0).ToUpper().Trim(), new TabelaPFWin { Nome = linha.Field<string>(0).ToUpper().Trim(), Campos = null });
        }

        /// <summary>
        /// Obtém a lista de campos existentes em uma tabela no PFWin. Obtendo a lista de tabelas existetes previamente.
        /// </summary>
        /// <param name="nomeTabela"></param>
        private static void CarregarCamposExistentesTabelaPFWin(string nomeTabela)
        {
            nomeTabela = nomeTabela.ToUpper().Trim();
            if (tabelasVerificadasPFWin == null)
                CarregarTabelasExistentesPFWin();
            if (!tabelasVerificadasPFWin.ContainsKey(nomeTabela))
                return;

            // The table name is formatted into the SQL; it is only reached after matching a cached
            // table name.
            string comandoSQL = string.Format("select RDB$FIELD_NAME from RDB$RELATION_FIELDS where RDB$RELATION_NAME = '{0}'", nomeTabela);
            DataSet dataSet = PDV.ComunicacaoRetaguarda.ObterDados(comandoSQL);
            tabelasVerificadasPFWin[nomeTabela].Campos = new List<string>();
            foreach (DataRow linha in dataSet.Tables[0].Rows)
                tabelasVerificadasPFWin[nomeTabela].Campos.Add(linha.Field<string>(0).ToUpper().Trim());
        }
 
        /// <summary>
        /// Método para tratar problemas relacionados à replicação de dados do PFWin e CFWin quando as duas bases tiverem discrepâncias estruturais.
        /// A execução desse método consiste em verificar se todas as colunas repassadas na instrução SELECT realmente existem no PFWin, criando uma query nova caso o seja para retonar
        /// os campos existentes com os dados solicitados, caso o seja, ou caso isoladamente a query for executada no CFWin e não venha a solicitar campos que não existem evitando, assim,
        /// erros de comunicação causados pelo CFWin quando a estrutura no PFWin não estiver atualizada ou por ele estar desatualizado.
        /// </summary>
        /// <param name="instrucaoRecebida"></param>
        /// <returns></returns>
        public static string AnalisarInstrucao(string instrucaoRecebida, bool replicandoTabelaInteira)
        {
            // Empty input is returned unchanged.
            if (Util.IsNullOrTrimEmpty(instrucaoRecebida))
                return instrucaoRecebida;

            string[] reservedWords = { "WHERE", "INNER", "LEFT", "RIGHT", "OUTER", "JOIN", "GROUP", "BY", "ON", "HAVING", "AS", "DISTINCT" };
            // The upper-cased, flattened copy is used only for analysis. When every column is
            // valid the original text is returned, preserving its case.
            string instrucao = instrucaoRecebida.ToUpper().Replace("\n", " ").Replace("\r", " ").Replace("\t", " ").Replace(" AS ", " ").Trim();
            Dictionary<string, string> tabelasAlias = new Dictionary<string, string>(); //Aqui será armazenado o alias das tabelas nos campos das queries e a tabela correspondente. Key = Alias, Value = Tabela.

            //Detectando as colunas que desejam ser obtidas.
            string strCampos = instrucao.Substring(0, instrucao.IndexOf(" FROM ")).Replace("SELECT ", "");
            bool temDistinct = false;
            if (strCampos.IndexOf("DISTINCT ") > -1)
            {
                temDistinct = true;
                strCampos = strCampos.Replace("DISTINCT ", "");
            }

            //Detectando as tabelas das colunas.
            string strTabelas = instrucao.Substring(instrucao.IndexOf(" FROM ") + 6);
            // Each JOIN segment begins with a table name, optionally followed by an alias and then
            // ON or other keywords.
            foreach (string tabela in strTabelas.Split(new string[] { " JOIN " }, StringSplitOptions.RemoveEmptyEntries))
            {
                string strTabela = tabela.TrimStart();
                int indiceEspaco = strTabela.IndexOf(' ');
                if (indiceEspaco > -1) //Se o espaço for encontrado no nome da tabela, então apenas os caractéres antes do espaço devem ser considerados como o nome da tabela.
                    strTabela = strTabela.Substring(0, indiceEspaco);

                // Names starting with SP_ are skipped and are neither checked nor aliased.
                if (!strTabela.StartsWith("SP_"))
                {
                    // The cache is force-reloaded on a miss except when a whole table is being
                    // replicated.
                    if (!VerificarExistenciaTabelaPFWin(strTabela, !replicandoTabelaInteira))
                    {
                        Util.GerarLog(TiposLog.Aviso, "ATENÇÃO: Ignorando tabela " + strTabela + ", pois não existe no PFWin.");
                        // One missing table cancels the whole statement, signalled by an empty
                        // string.
                        return string.Empty;
                    }

                    string aliasTabela = strTabela;
                    if (indiceEspaco > -1 && tabela.TrimStart().Length > (indiceEspaco + 1)) //Caso o nome de tabela tenha algo mais depois de um espaço, então pode ser um alias que está vindo, fazendo isso é preciso determinar se é um alias, ou alguma palavra que não diz respeito ao nome da tabela.
                    {
                        string aliasDetectado = tabela.TrimStart().Substring(indiceEspaco + 1).TrimStart();
                        indiceEspaco = aliasDetectado.IndexOf(' ');
                        if (indiceEspaco > -1) //Se o espaço for encontrado no 'alias', então apenas o que está antes do espaço deve ser considerado como parte do alias.
                            aliasDetectado = aliasDetectado.Substring(0, indiceEspaco);
                        // A following keyword such as ON or WHERE means there is no alias, so the
                        // table name itself serves as the key.
                        if (!reservedWords.Contains(aliasDetectado)) //Caso encontre alguma das palavras reservadas nesse ponto, significa que está realmente montando um comando JOIN e não deixando espaço para certos de alias.
                            aliasTabela = aliasDetectado;
                    }

                    // Add throws if two tables use the same alias, or if the same table appears
                    // twice without one.
                    tabelasAlias.Add(aliasTabela, strTabela);
                }
            }

            //Analisando as colunas, uma por uma, para determinar a validade de cada uma delas.
            string[] colunas = strCampos.Split(new char[] { ',' });
            List<string> colunasInvalidas = new List<string>();
            foreach (string coluna in colunas)
            {
                int indiceAlias = coluna.IndexOf('.');
                string tabela, campo;

                //Verificando se tem '.' na coluna informada, caso não tenha, assume-se que o campo está na primeira tabela informada na query. Não sendo esse o caso, usa-se o valor antes do '.' exibido na coluna para encontrar a sua respectiva tabela.
                if (indiceAlias < 0)
                {
                    // Columns without a prefix are checked against the first table added, which is
                    // the FROM table.
                    if (tabelasAlias.Values.Count == 0)
                        continue;

                    tabela = tabelasAlias.Values.ElementAt(0).Trim();
                    campo = coluna.Trim();
                }
                else
                {
                    string strAlias = coluna.Substring(0, indiceAlias).Trim();
                    // Prefixes that are not known aliases, such as SP_ sources, are left unchecked
                    // and kept.
                    if (!tabelasAlias.ContainsKey(strAlias))
                        continue;

                    tabela = tabelasAlias[strAlias].Trim();
                    campo = coluna.Substring(indiceAlias + 1).Trim();
                }
                // A trailing alias such as "NOME N" is cut off, so only NOME is checked.
                if (campo.IndexOf(' ') > -1) //Caso o campo tenha algo depois do nome do campo, pode ser um alias, então apenas os caractéres antes do espaço devem ser considerados na análise.
                    campo = campo.Substring(0, campo.IndexOf(' '));

                //Caso queiram globalizar tudo, então ignora a verificação da coluna.
                if (campo != "*" && !VerificarExistenciaCampoTabelaPFWin(tabela, campo))
                {
                    Util.GerarLog(TiposLog.Aviso, "ATENÇÃO: Ignorando campo " + campo + " da tabela " + tabela + ", pois não existe no PFWin.");
                    colunasInvalidas.Add(coluna.Trim());
                }
            }

            // Returning the original keeps exact formatting when nothing needs removing.
            if (colunasInvalidas.Count == 0) //Não havendo colunas inválidas, a query passada será retornada.
                return instrucaoRecebida;

            instrucao = "SELECT ";
            if (temDistinct)
                instrucao += "DISTINCT ";
            bool primeiro = true;
            // The SELECT list is rebuilt in its original order from the upper-cased columns.
            // Splitting on commas breaks function calls that take several arguments.
            foreach (string coluna in colunas)
            {
                if (!colunasInvalidas.Contains(coluna.Trim()))
                {
                    if (!primeiro)
                        instrucao += ",";
                    instrucao += coluna.Trim();
                    primeiro = false;
                }
            }
            // The FROM part is reused in upper case, so quoted string literals in it are
            // upper-cased too.
            instrucao += " FROM " + strTabelas;

            return instrucao;
        }

        public static int TratarRetornoProximoIdTabela(DataSet dataSet, int indiceTabela, string nomeTabela)
        {
            int resultado = 0;
            // Guards every level, from data set to table to rows, before reading the first cell.
            if (!Util.IsEmpty(dataSet) && !Util.IsNullOrEmpty(dataSet.Tables) && dataSet.Tables.Count >= (indiceTabela + 1) && !Util.IsEmpty(dataSet.Tables[indiceTabela]) && !Util.IsNullOrEmpty(dataSet.Tables[indiceTabela].Rows))
            {
                object resultadoProximoID = dataSet.Tables[indiceTabela].Rows[0].Field<object>(0);
                if (resultadoProximoID != null)
                    resultado = Util.ToInt32(resultadoProximoID.ToString());
            }

            // Zero covers a missing or null result, so any non-positive value is treated as
            // failure.
            if (resultado <= 0)
                throw new Exception("Não foi possível obter o próximo ID da tabela " + nomeTabela + "(retorno: " + resultado + ").");
            return resultado;
        }

        /// <summary>
        /// Verifica se a trigger passada para cobertura de replicação do CFWin no PFWin existe ou não.
        /// </summary>
        /// <param name="triggerCFWinPFWin"></param>
        /// <param name="forcar">False para caso a lista de triggers encontradas no PFWin estiver preenchida não consultar novamente a base de dados.</param>
        /// <returns></returns>
        public static bool VerificarExistenciaTriggerPFWin(TriggerCFWinPFWin triggerCFWinPFWin, bool forcar)
        {
            bool resultado = false;
            if (triggersCFWinVerificadasPFWin == null)
                CarregarTriggersCFWinExistentesPFWin();

            // Compares against the enum's Description, which must be an upper-case CFWIN_ name to
            // match the loaded list.
            resultado = triggersCFWinVerificadasPFWin.Contains(Util.GetDescription(triggerCFWinPFWin));
            // Missing triggers are created; forcar recreates them anyway through CREATE OR ALTER.
            if (!resultado || forcar)
                resultado = criarTriggerPFWin(triggerCFWinPFWin);
            return resultado;
        }

        /// <summary>
        /// Cria a trigger passada no PFWin.
        /// </summary>
        /// <param name="triggerCFWinPFWin"></param>
        /// <returns></returns>
        private static bool criarTriggerPFWin(TriggerCFWinPFWin triggerCFWinPFWin)
        {
            string comandoSQL = string.Empty;

            switch (triggerCFWinPFWin)
            {
                case TriggerCFWinPFWin.AliquotasIbpt:
                    // Queues one REPLICACAO_CFWIN row for each company with CF_WINDOWS set whose
                    // UF matches the profile's UF. Companies without a UF never match the join.
                    comandoSQL = string.Format(//Ignorar empresas sem UF para ignorar a empresa criada internamente no CFWin que não tem informação alguma.
                        @"
                        CREATE OR ALTER TRIGGER {0} FOR ALIQUOTAS_IBPT
                        ACTIVE AFTER INSERT OR UPDATE OR DELETE POSITION 100
                        AS
                        BEGIN
                            IF (INSERTING) THEN
                                INSERT INTO REPLICACAO_CFWIN (EMPRESA_ID, COBERTURA_ID, TABELA, OPERACAO, CHAVE_PRIMARIA, DAT_INCLUSAO)
                                SELECT emp.EMPRESA_ID, NULL, 'ALIQUOTAS_IBPT', 'I', NEW.ALIQUOTAS_IBPT_ID, CURRENT_TIMESTAMP from EMPRESA emp inner join perfil_ibpt pi on emp.uf = pi.uf where pi.perfil_ibpt_id = NEW.PERFIL_IBPT_ID and COALESCE(emp.CF_WINDOWS, 0) <> 0;

                            IF (UPDATING) THEN
                                INSERT INTO REPLICACAO_CFWIN (EMPRESA_ID, COBERTURA_ID, TABELA, OPERACAO, CHAVE_PRIMARIA, DAT_INCLUSAO)
                                SELECT emp.EMPRESA_ID, NULL, 'ALIQUOTAS_IBPT', 'U', NEW.ALIQUOTAS_IBPT_ID, CURRENT_TIMESTAMP from EMPRESA emp inner join perfil_ibpt pi on emp.uf = pi.uf where pi.perfil_ibpt_id = NEW.PERFIL_IBPT_ID and COALESCE(emp.CF_WINDOWS, 0) <> 0;

                            IF (DELETING AND COALESCE(OLD.ALIQUOTAS_IBPT_ID, 0) > 0) THEN
                                INSERT INTO REPLICACAO_CFWIN (EMPRESA_ID, COBERTURA_ID, TABELA, OPERACAO, CHAVE_PRIMARIA, DAT_INCLUSAO)
                                SELECT emp.EMPRESA_ID, NULL, 'ALIQUOTAS_IBPT', 'D', OLD.ALIQUOTAS_IBPT_ID, CURRENT_TIMESTAMP from EMPRESA emp inner join perfil_ibpt pi on emp.uf = pi.uf where pi.perfil_ibpt_id = OLD.PERFIL_IBPT_ID and COALESCE(emp.CF_WINDOWS, 0) <> 0;
                        END", Util.GetDescription(TriggerCFWinPFWin.AliquotasIbpt));
                    break;
                case TriggerCFWinPFWin.PerfilIbpt:
                    comandoSQL = string.Format(//Ignorando empresas sem UF para ignorar a empresa criada internamente no CFWin que não tem informação alguma.
                        @"
                        CREATE OR ALTER TRIGGER {0} FOR PERFIL_IBPT
                        ACTIVE AFTER INSERT OR UPDATE OR DELETE POSITION 100
                        AS
                        BEGIN
                            IF (INSERTING) THEN
                                INSERT INTO REPLICACAO_CFWIN (EMPRESA_ID, COBERTURA_ID, TABELA, OPERACAO, CHAVE_PRIMARIA, DAT_INCLUSAO)
                                SELECT EMPRESA_ID, NULL, 'PERFIL_IBPT', 'I', NEW.PERFIL_IBPT_ID, CURRENT_TIMESTAMP FROM EMPRESA WHERE UF = NEW.UF AND COALESCE(CF_WINDOWS, 0) <> 0;

                            IF (UPDATING) THEN
                            BEGIN
                                INSERT INTO REPLICACAO_CFWIN (EMPRESA_ID, COBERTURA_ID, TABELA, OPERACAO, CHAVE_PRIMARIA, DAT_INCLUSAO)
                                SELECT EMPRESA_ID, NULL, 'PERFIL_IBPT', 'U', NEW.PERFIL_IBPT_ID, CURRENT_TIMESTAMP FROM EMPRESA WHERE UF = NEW.UF AND COALESCE(CF_WINDOWS, 0) <> 0;

                                if (OLD.UF <> NEW.UF) then
                                    INSERT INTO REPLICACAO_CFWIN (EMPRESA_ID, COBERTURA_ID, TABELA, OPERACAO, CHAVE_PRIMARIA, DAT_INCLUSAO)
                                    SELECT EMPRESA_ID, NULL, 'PERFIL_IBPT', 'U', NEW.PERFIL_IBPT_ID, CURRENT_TIMESTAMP FROM EMPRESA WHERE UF = OLD.UF AND COALESCE(CF_WINDOWS, 0) <> 0;
                            END

                            IF (DELETING AND COALESCE(OLD.PERFIL_IBPT_ID, 0) > 0) THEN
                                INSERT INTO REPLICACAO_CFWIN (EMPRESA_ID, COBERTURA_ID, TABELA, OPERACAO, CHAVE_PRIMARIA, DAT_INCLUSAO)
                                SELECT EMPRESA_ID, NULL, 'PERFIL_IBPT', 'D', OLD.PERFIL_IBPT_ID, CURRENT_TIMESTAMP FROM EMPRESA WHERE UF = OLD.UF AND COALESCE(CF_WINDOWS, 0) <> 0;
                        END", Util.GetDescription(TriggerCFWinPFWin.PerfilIbpt));
                    break;
                default: break;
            }

            if (!Util.IsNullOrEmpty(comandoSQL))
                PDV.ComunicacaoRetaguarda.ExecutarComandoComUsuarioSYSDBA(comandoSQL); //Executando comando no PFWin.

            // The reload confirms creation, so a failed CREATE shows up as false rather than as an
            // exception here.
            CarregarTriggersCFWinExistentesPFWin(); //Carregando novamente a lista de triggers para verificar se a atual foi criada.
            return triggersCFWinVerificadasPFWin.Contains(Util.GetDescription(triggerCFWinPFWin));
        }

        /// <summary>
        /// Carrega a lista de triggers de compatibilidade com o CFWin existentes na base de dados atual.
        /// </summary>
        private static void CarregarTriggersCFWinExistentesPFWin()
        {
            // Only triggers prefixed CFWIN_ are cached.
            string comandoSQL = "SELECT RDB$TRIGGER_NAME FROM RDB$TRIGGERS WHERE RDB$TRIGGER_NAME LIKE 'CFWIN_%' ORDER BY RDB$TRIGGER_NAME ASC";
            DataSet dataSet = PDV.ComunicacaoRetaguarda.ObterDados(comandoSQL);
            triggersCFWinVerificadasPFWin = new List<string>(); 
            foreach (DataRow linha in dataSet.Tables[0].Rows)
                triggersCFWinVerificadasPFWin.Add(linha.Field<string>(0).ToUpper().Trim());
        }
    }
}
