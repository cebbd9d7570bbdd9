/*
 * Builds SQL statement text and checks which tables, columns and CFWIN_ triggers exist in the
 * PFWin database, keeping what it reads in static caches. Each cache starts null and is filled on
 * first use by querying the database's RDB$ system tables through
 * PDV.ComunicacaoRetaguarda.ObterDados. ObterComandoSQL and AnalisarInstrucao both use the column
 * cache to drop columns the target lacks. ObterComandoSQL does this while assembling INSERT,
 * UPDATE OR INSERT, UPDATE or DELETE text, and AnalisarInstrucao does it while rewriting a SELECT
 * list. The trigger check can create or replace two replication triggers and then reloads the
 * trigger list to confirm the result. ResetarListasEstruturaBancoPFWin nulls every cache, so all
 * callers share the same loaded structure until it is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System.Data;

namespace Melnorel.RenlaZa.Business
{
    public static class SQLUtil
    {
        #region Atributos
        /// <summary>
        /// Table cache keyed by the upper-cased, trimmed table name; null means not loaded yet.
        /// Each entry's Campos stays null until that table's columns are first asked for.
        /// </summary>
        private static Dictionary<String, TabelaPFWin> tabelasVerificadasPFWin = null;
        /// <summary>
        /// Column length cache keyed as "TABLE|COLUMN" in upper case. Only columns whose length
        /// query returned a row are stored, so a missing column is queried again on every call.
        /// </summary>
        private static Dictionary<String, CampoPFWin> camposVerificadosPFWin = null;
        /// <summary>
        /// Upper-cased, trimmed names of triggers starting with CFWIN_; null until the first
        /// trigger check.
        /// </summary>
        private static IList<String> triggersCFWinVerificadasPFWin = null;
        #endregion
        
        #region Métodos
        /// <summary>
        /// After this, the next check of any kind reloads from the database. Otherwise the table
        /// list reloads only on a forced miss, the trigger list only after trigger creation, and
        /// column lengths never.
        /// </summary>
        public static void ResetarListasEstruturaBancoPFWin()
        {
            tabelasVerificadasPFWin = null;
            camposVerificadosPFWin = null;
            triggersCFWinVerificadasPFWin = null;
        }

        /// <summary>
        /// Monta uma instrução SQL (INSERT, UPDATE OR INSERT, UPDATE ou DELETE)
        /// </summary>
        /// <param name="nomeTabela">Nome da tabela que terá seus dados modificados pelo comando SQL</param>
        /// <param name="campos">Campos utilizados no comando (nome, valor, se deve ser utilizado entre aspas etc.)</param>
        /// <param name="tipoComando">Tipo do comando a ser criado</param>
        /// <param name="clausulaWhereUpdate">Trecho WHERE que deve ser utilizado no comando UPDATE (caso o tipo seja esse)</param>
        /// <returns>String com o comando devidamente formatado para InterBase, conforme parâmetros informados</returns>
        public static String ObterComandoSQL(String nomeTabela, List<CampoInstrucaoSQL> campos, TiposComandoSQL tipoComando, String clausulaWhereUpdate = null)
        {
            // Only the lists that the chosen command uses are created. UPDATE collects
            // "name=value" pairs, and every other type collects parallel name and value lists;
            // DELETE fills them but never uses them.
            List<String> nomesCampos = null, valoresCampos = null, camposValores = null;
            if (tipoComando == TiposComandoSQL.UPDATE)
            {
                camposValores = new List<String>();

            }
            else
            {
                nomesCampos = new List<String>();
                valoresCampos = new List<String>();

            }

            foreach (CampoInstrucaoSQL campo in campos)
            {
                // The first call loads the table and column caches from the database. If the table
                // itself is unknown this returns false for every column, so all of them are
                // skipped.
                if (!VerificarExistenciaCampoTabelaPFWin(nomeTabela, campo.NomeCampo))
                {
                    Util.GerarLog(TiposLog.AVISO, "ATENÇÃO: Ignorando campo " + campo.NomeCampo + " da tabela " + nomeTabela + ", pois não existe no PFWin.");
                    continue;
                }

                //Se o campo não pode possuir valor como valores nulo então
                if (!campo.PermitirConteudoNulo && campo.ValorCampo == null)
                    //Continua a avaliação dos próximos campos
                    continue;

                // Quoting can only be switched on below, never off.
                Boolean entreAspasResultado = campo.EntreAspas;

                Boolean valorNuloCampoComando = (campo.ValorCampo == null);
                // Expressions (Expressao true) keep their raw ToString text with no quoting or
                // escaping, and a null value becomes the bare word NULL.
                String valorFormatadoCampoComando = valorNuloCampoComando ? "NULL" : campo.ValorCampo.ToString();
                if (!campo.Expressao)
                {
                    if (!valorNuloCampoComando)
                    {
                        // ToString follows the current culture, so the decimal comma is turned
                        // into a dot, e.g. 1234,5 becomes 1234.5.
                        if (campo.ValorCampo is Double || campo.ValorCampo is Decimal)
                        {
                            valorFormatadoCampoComando = campo.ValorCampo.ToString().Replace(",", ".");
                        }
                        else if (campo.ValorCampo is DateTime)
                        {
                            // Dates become quoted text in the 'yyyy-MM-dd' form, with ' HH:mm:ss'
                            // appended only when IncluirHora is set; EntreAspas is not consulted.
                            valorFormatadoCampoComando = "'" + ((DateTime)campo.ValorCampo).ToString("yyyy-MM-dd" + (campo.IncluirHora ? " HH:mm:ss" : String.Empty)) + "'";
                        }
                        else
                        {
                            // Single quotes are doubled so they survive inside a quoted literal,
                            // e.g. D'AGUA becomes D''AGUA.
                            valorFormatadoCampoComando = valorFormatadoCampoComando.Replace("'", "''");

                            // Quoting is forced unless the text is non-empty and made only of
                            // digits. For example, "123" stays bare, but "-5", "1.5", "True" and
                            // "" get quoted, because Char.IsNumber is false for '-', '.' and
                            // letters.
                            if (!entreAspasResultado && (valorFormatadoCampoComando.Length == 0 || valorFormatadoCampoComando.Any(x => !Char.IsNumber(x))))
                                entreAspasResultado = true;

                            valorFormatadoCampoComando = entreAspasResultado ? valorFormatadoCampoComando.Quoted() : valorFormatadoCampoComando;
                        }
                    }
                }

                if (tipoComando == TiposComandoSQL.UPDATE)
                {
                    camposValores.Add(campo.NomeCampo + "=" + valorFormatadoCampoComando);
                }
                else
                {
                    nomesCampos.Add(campo.NomeCampo);
                    valoresCampos.Add(valorFormatadoCampoComando);
                }
            }

            String instrucaoSQL;

            // UPDATE and DELETE require a WHERE clause, so a blank or whitespace-only clause
            // throws. A clause missing the keyword is prefixed, e.g. "ID = 5" becomes "WHERE ID =
            // 5".
            if (tipoComando == TiposComandoSQL.UPDATE || tipoComando == TiposComandoSQL.DELETE)
            {
                if (clausulaWhereUpdate.IsNullOrTrimEmpty())
                    throw new Exception("Erro na replicação de dados: comando UPDATE ou DELETE incompleto!");
                if (!clausulaWhereUpdate.TrimStart().ToUpper().StartsWith("WHERE"))
                    clausulaWhereUpdate = "WHERE " + clausulaWhereUpdate.TrimStart();

                if (tipoComando == TiposComandoSQL.UPDATE)
                    instrucaoSQL = "UPDATE " + nomeTabela + " SET " + String.Join(",", camposValores) + " " + clausulaWhereUpdate;
                else
                    instrucaoSQL = "DELETE FROM " + nomeTabela + " " + clausulaWhereUpdate;
            }
            else
            {
                // INSERT and UPDATE_OR_INSERT share the same column and value lists; the latter
                // only gets the prefix, e.g. UPDATE OR INSERT INTO T (A,B) VALUES (1,'X'). Any
                // type other than UPDATE, DELETE or UPDATE_OR_INSERT produces a plain INSERT.
                instrucaoSQL = "INSERT INTO " + nomeTabela + " (" + String.Join(",", nomesCampos) + ") " +
                    "VALUES (" + String.Join(",", valoresCampos) + ")";
                if (tipoComando == TiposComandoSQL.UPDATE_OR_INSERT)
                    instrucaoSQL = "UPDATE OR " + instrucaoSQL;
            }

            return instrucaoSQL;
        }

        public static Boolean VerificarExistenciaTabelaPFWin(String nomeTabela)
        {
            return VerificarExistenciaTabelaPFWin(nomeTabela, false);
        }

        /// <summary>
        /// With forcar set, a name missing from the cache triggers one reload of the table list
        /// before the answer is given.
        /// </summary>
        public static Boolean VerificarExistenciaTabelaPFWin(String nomeTabela, Boolean forcar)
        {
            // Records that the cache was loaded during this call, so a forced miss does not query
            // the table list a second time.
            Boolean verificarExistenciaTabelasPFWin = false;
            nomeTabela = nomeTabela.ToUpper().Trim();
            if (SQLUtil.tabelasVerificadasPFWin == null)
            {
                CarregarTabelasExistentesPFWin();
                verificarExistenciaTabelasPFWin = true;
            }

            var resultado = SQLUtil.tabelasVerificadasPFWin.ContainsKey(nomeTabela);
            // The reload replaces the whole dictionary, which also discards every column list
            // already loaded for other tables.
            if (!resultado && !verificarExistenciaTabelasPFWin && forcar)
            {
                //Recarrega tabelas visto que estão sendo forçada a verificar (pode ser que tenha criado tabelas novas na retaguarda)
                CarregarTabelasExistentesPFWin();
                resultado = SQLUtil.tabelasVerificadasPFWin.ContainsKey(nomeTabela);
            }

            return resultado;
        }

        /// <summary>
        /// An unknown table returns false without a column query. Columns are loaded once per table
        /// and reused, and both sides are upper-cased, so the case-sensitive List.Contains still
        /// matches.
        /// </summary>
        public static Boolean VerificarExistenciaCampoTabelaPFWin(String nomeTabela, String nomeCampo)
        {
            nomeTabela = nomeTabela.ToUpper().Trim();
            nomeCampo = nomeCampo.ToUpper().Trim();

            if (SQLUtil.tabelasVerificadasPFWin == null)
                CarregarTabelasExistentesPFWin();

            if (!SQLUtil.tabelasVerificadasPFWin.ContainsKey(nomeTabela))
                return false;

            if (SQLUtil.tabelasVerificadasPFWin[nomeTabela].Campos == null)
                CarregarCamposExistentesTabelaPFWin(nomeTabela);

            return SQLUtil.tabelasVerificadasPFWin[nomeTabela].Campos.Contains(nomeCampo);
        }

        /// <summary>
        /// Returns the column's character length, or 0 when the table or column is not found or the
        /// stored length is null, since GetValueOrDefault turns null into 0.
        /// </summary>
        public static Int32 VerificarTamanhoCampoTabelaPFWin(String nomeTabela, String nomeCampo)
        {
            nomeTabela = nomeTabela.ToUpper().Trim();
            nomeCampo = nomeCampo.ToUpper().Trim();

            String chaveBlocoMemoria = nomeTabela + "|" + nomeCampo;
            // ObterTamanhoCampoTabelaPFWin writes into this dictionary without creating it, so the
            // dictionary must exist before that call.
            if (SQLUtil.camposVerificadosPFWin == null)
                SQLUtil.camposVerificadosPFWin = new Dictionary<String, CampoPFWin>();

            if (!SQLUtil.camposVerificadosPFWin.ContainsKey(chaveBlocoMemoria))
                ObterTamanhoCampoTabelaPFWin(nomeTabela, nomeCampo);

            CampoPFWin campoVerificado;
            return SQLUtil.camposVerificadosPFWin.TryGetValue(chaveBlocoMemoria, out campoVerificado) ? campoVerificado.Tamanho : 0;
        }

        /// <summary>
        /// Returns null for an unknown table. Otherwise it returns the same list object held in the
        /// cache, so a caller that changes it alters later column checks.
        /// </summary>
        public static List<String> ObterListaCamposTabelaPFWin(String nomeTabela)
        {
            nomeTabela = nomeTabela.ToUpper().Trim();

            if (SQLUtil.tabelasVerificadasPFWin == null)
                CarregarTabelasExistentesPFWin();

            if (!SQLUtil.tabelasVerificadasPFWin.ContainsKey(nomeTabela))
                return null;

            if (SQLUtil.tabelasVerificadasPFWin[nomeTabela].Campos == null)
                CarregarCamposExistentesTabelaPFWin(nomeTabela);

            return SQLUtil.tabelasVerificadasPFWin[nomeTabela].Campos;
        }

        /// <summary>
        /// Views (non-null rdb$view_blr) and system relations are excluded, so only user tables are
        /// registered. The dictionary is rebuilt from scratch, and every entry starts with Campos
        /// null.
        /// </summary>
        private static void CarregarTabelasExistentesPFWin()
        {
            String instrucao = "select rdb$relation_name from rdb$relations where rdb$view_blr is null and (rdb$system_flag is null or rdb$system_flag = 0)";
            DataSet tabelas = PDV.ComunicacaoRetaguarda.ObterDados(instrucao);

            SQLUtil.tabelasVerificadasPFWin = new Dictionary<String, TabelaPFWin>();
            // Names are trimmed and upper-cased so they match the normalized keys that every
            // lookup method uses.
            foreach (DataRow tabela in tabelas.Tables[0].Rows)
                SQLUtil.tabelasVerificadasPFWin.Add(tabela.Field<String>(0).ToUpper().Trim(),
                    new TabelaPFWin()
                    {
                        Nome = tabela.Field<String>(0).ToUpper().Trim(),
                        Campos = null
                    });
        }

        /// <summary>
        /// Does nothing for a table missing from the cache. Single quotes in the name are doubled
        /// before it is placed in the literal.
        /// </summary>
        private static void CarregarCamposExistentesTabelaPFWin(String nomeTabela)
        {
            nomeTabela = nomeTabela.ToUpper().Trim();

            if (SQLUtil.tabelasVerificadasPFWin == null)
                CarregarTabelasExistentesPFWin();

            if (!SQLUtil.tabelasVerificadasPFWin.ContainsKey(nomeTabela))
                return;

            String instrucao = String.Format("select RDB$FIELD_NAME from RDB$RELATION_FIELDS where RDB$RELATION_NAME = '{0}'", nomeTabela.Replace("'", "''"));
            DataSet campos = PDV.ComunicacaoRetaguarda.ObterDados(instrucao);
            // The list is created before the loop, so a table that returns no rows gets an empty
            // list rather than null and is not queried again.
            SQLUtil.tabelasVerificadasPFWin[nomeTabela].Campos = new List<String>();
            foreach (DataRow campo in campos.Tables[0].Rows)
                SQLUtil.tabelasVerificadasPFWin[nomeTabela].Campos.Add(campo.Field<String>(0).ToUpper().Trim());
        }

        /// <summary>
        /// Requires camposVerificadosPFWin to be non-null, which VerificarTamanhoCampoTabelaPFWin
        /// ensures. Nothing is stored when the table is unknown or the query returns no row.
        /// </summary>
        public static void ObterTamanhoCampoTabelaPFWin(String nomeTabela, String nomeCampo)
        {
            nomeTabela = nomeTabela.ToUpper().Trim();
            nomeCampo = nomeCampo.ToUpper().Trim();
            String chaveBlocoMemoria = nomeTabela + "|" + nomeCampo;

            if (SQLUtil.tabelasVerificadasPFWin == null)
                CarregarTabelasExistentesPFWin();

            if (!SQLUtil.tabelasVerificadasPFWin.ContainsKey(nomeTabela))
                return;

            String instrucao = String.Format(
                @"
                select f.rdb$CHARACTER_LENGTH
                from 
                    RDB$RELATION_FIELDS r left join 
                    RDB$FIELDS f on r.RDB$FIELD_SOURCE = f.RDB$FIELD_NAME
                where r.RDB$RELATION_NAME = '{0}' and r.RDB$FIELD_NAME = '{1}'", nomeTabela.Replace("'", "''"), nomeCampo.Replace("'", "''"));
            DataSet campos = PDV.ComunicacaoRetaguarda.ObterDados(instrucao);
            // The left join keeps the row even when no RDB$FIELDS match exists, and the length is
            // then read as null and stored as 0.
            if (campos.Tables[0].Rows.Count > 0)
            {
                SQLUtil.camposVerificadosPFWin[chaveBlocoMemoria] = new CampoPFWin()
                    {
                        Tabela = nomeTabela,
                        Campo = nomeCampo,
                        Tamanho = campos.Tables[0].Rows[0].Field<Int16?>(0).GetValueOrDefault()
                    };
            }
        }

        /// <summary>
        /// Returns the statement unchanged when it is blank or no column needs dropping, and an
        /// empty string when any referenced table is missing from PFWin. Otherwise it returns a
        /// rebuilt SELECT without the missing columns.
        /// </summary>
        public static String AnalisarInstrucao(String instrucaoRecebida, Boolean replicandoTabelaInteira)
        {
            if (instrucaoRecebida.IsNullOrTrimEmpty())
                return instrucaoRecebida;

            // Words that can follow a table name without being its alias, e.g. in "CLIENTE WHERE
            // ..." the alias stays CLIENTE.
            String[] ignorarAliasPalavras = new String[] { "WHERE", "INNER", "LEFT", "RIGHT", "OUTER", "JOIN", "GROUP", "BY", "ON", "HAVING", "AS", "DISTINCT" };

            // This copy is used only for parsing. Removing " AS " lets "X AS Y" parse as "X Y",
            // and flattening line breaks and tabs keeps the " FROM " and " JOIN " searches
            // working.
            String instrucao = instrucaoRecebida.ToUpper().Replace("\n", " ").Replace("\r", " ").Replace("\t", " ").Replace(" AS ", " ").Trim();

            Dictionary<String, String> dicTabelasNomesAlias = new Dictionary<String, String>();

            // A statement without " FROM " makes Substring throw here. The text before FROM, minus
            // SELECT and DISTINCT, is the select list.
            String campos = instrucao.Substring(0, instrucao.IndexOf(" FROM ")).Replace("SELECT ", "");
            Boolean isDistinct = false;
            if (campos.IndexOf("DISTINCT ") > -1)
            {
                isDistinct = true;
                campos = campos.Replace("DISTINCT ", "");
            }

            // Adding 6 skips the length of " FROM ".
            String camposNomeTabela = instrucao.Substring(instrucao.IndexOf(" FROM ") + 6);

            //Obtém first alias and join aliases
            String[] camposNomesTabela = camposNomeTabela.Split(new String[] { " JOIN " }, StringSplitOptions.RemoveEmptyEntries);

            // Each JOIN segment starts with a table name. For example, "PRODUTO P INNER JOIN GRUPO
            // G ON ..." splits into "PRODUTO P INNER" and "GRUPO G ON ...", giving P→PRODUTO and
            // G→GRUPO.
            foreach (String campoNomeTabela in camposNomesTabela)
            {
                String nomeTabela = campoNomeTabela.TrimStart();
                Int32 espacoEncontrado = nomeTabela.IndexOf(' ');
                if (espacoEncontrado > -1)
                    nomeTabela = nomeTabela.Substring(0, espacoEncontrado);

                // SP_ names are not registered, so columns qualified with their alias are left
                // untouched later.
                if (nomeTabela.StartsWith("SP_"))
                {
                    //Trigger oriunda da importação da replicação é irrelevante, pois pertence ao CFWin
                    continue;
                }

                // The check is forced unless a whole table is being replicated, so a miss then
                // reloads the table list once. A single unknown table abandons the whole
                // statement.
                if (!VerificarExistenciaTabelaPFWin(nomeTabela, !replicandoTabelaInteira))
                {
                    Util.GerarLog(TiposLog.AVISO, "ATENÇÃO: Ignorando tabela " + nomeTabela + ", pois não existe no PFWin.");
                    return String.Empty;
                }

                String alias = nomeTabela;
                // The word after the table name becomes the alias unless it is a keyword. Without
                // an alias, the table name itself is the key.
                if (espacoEncontrado > -1 && campoNomeTabela.TrimStart().Length > espacoEncontrado + 1)
                {
                    String nomeAlias = campoNomeTabela.TrimStart().Substring(espacoEncontrado + 1).TrimStart();
                    Int32 espacoAliasEncontrado = nomeAlias.IndexOf(' ');
                    if (espacoAliasEncontrado > -1)
                        nomeAlias = nomeAlias.Substring(0, espacoAliasEncontrado);
                    if (!ignorarAliasPalavras.Contains(nomeAlias))
                        alias = nomeAlias;
                }

                // Dictionary.Add throws when two segments yield the same key, e.g. one table
                // joined twice without aliases.
                dicTabelasNomesAlias.Add(alias, nomeTabela);
            }

            String[] camposEncontrados = campos.Split(new Char[] { ',' });
            List<String> removedorSelectItems = new List<String>();
            foreach (String campoEncontrado in camposEncontrados)
            {
                Int32 posicaoPonto = campoEncontrado.IndexOf('.');

                String tabelaEncontrada = null, campoPesquisaSQL = null;

                // Unqualified columns are checked against the table in the dictionary's first
                // entry; with no tables registered they are kept.
                if (posicaoPonto < 0)
                {
                    if (dicTabelasNomesAlias.Values.Count == 0)
                        continue;
                    tabelaEncontrada = dicTabelasNomesAlias.Values.ElementAt(0).Trim();
                    campoPesquisaSQL = campoEncontrado.Trim();

                }
                else
                {
                    String alias = campoEncontrado.Substring(0, posicaoPonto).Trim();

                    // Qualifiers that match no registered alias, such as those of SP_ sources,
                    // leave the column in place.
                    if (!dicTabelasNomesAlias.ContainsKey(alias))
                        continue;

                    tabelaEncontrada = dicTabelasNomesAlias[alias].Trim();
                    campoPesquisaSQL = campoEncontrado.Substring(posicaoPonto + 1).Trim();
                }

                // Only the first word is checked, so "NOME APELIDO" (AS already removed) tests
                // NOME.
                if (campoPesquisaSQL.IndexOf(' ') > -1)
                    campoPesquisaSQL = campoPesquisaSQL.Substring(0, campoPesquisaSQL.IndexOf(' '));

                // "*" and forms such as "P.*" are always kept.
                if (campoPesquisaSQL == "*")
                    continue;

                Boolean campoExiste = VerificarExistenciaCampoTabelaPFWin(tabelaEncontrada, campoPesquisaSQL);

                if (!campoExiste)
                {
                    Util.GerarLog(TiposLog.AVISO, "ATENÇÃO: Ignorando campo " + campoPesquisaSQL + " da tabela " + tabelaEncontrada + ", pois não existe no PFWin.");
                    // The trimmed item is stored so the rebuild loop can match it against the same
                    // split items.
                    removedorSelectItems.Add(campoEncontrado.Trim());
                }
            }

            if (removedorSelectItems.Count == 0)
                return instrucaoRecebida;

            // Kept items come from the upper-cased parse copy, while the part after FROM comes
            // from the original. For example, "select a, x from t" with X missing becomes "SELECT
            // A FROM t".
            instrucao = "SELECT ";

            if (isDistinct)
                instrucao += "DISTINCT ";

            Boolean first = true;

            foreach (String selectFieldItem in camposEncontrados)
            {
                if (removedorSelectItems.Contains(selectFieldItem.Trim()))
                    continue;

                if (!first)
                    instrucao += ",";

                instrucao += selectFieldItem.Trim();
                first = false;
            }

            // This copy is flattened but not upper-cased. Upper-casing only to find FROM keeps the
            // same length, so the index still points into this text.
            String instrucaoNormalizada = instrucaoRecebida.Replace("\n", " ").Replace("\r", " ").Replace("\t", " ").Trim();
            instrucao = instrucao + " FROM " + instrucaoNormalizada.Substring(instrucaoNormalizada.ToUpper().IndexOf(" FROM ") + 6);

            return instrucao;
        }

        /// <summary>
        /// Reads the first column of the first row in the table at indiceTabela. Throws when the
        /// dataset, that table or its rows are missing, or when the value is null or converts to
        /// zero or less.
        /// </summary>
        public static Int32 TratarRetornoProximoIdTabela(DataSet dataSet, Int32 indiceTabela, String nomeTabela)
        {
            Int32 proximoIdTabela = 0;
            // The Count check keeps indiceTabela within range before Tables[indiceTabela] is read.
            if (!Util.IsEmpty(dataSet)
                && !Util.IsNullOrEmpty(dataSet.Tables)
                && dataSet.Tables.Count >= indiceTabela + 1
                && !Util.IsEmpty(dataSet.Tables[indiceTabela])
                && !Util.IsNullOrEmpty(dataSet.Tables[indiceTabela].Rows))
            {
                var idRetornado = dataSet.Tables[indiceTabela].Rows[0].Field<Object>(0);
                if (idRetornado != null)
                    proximoIdTabela = Util.ToInt32(idRetornado.ToString());
            }

            if (proximoIdTabela <= 0) throw new Exception("Não foi possível obter o próximo ID da tabela " + nomeTabela + "(retorno: " + proximoIdTabela.ToString() + ").");

            return proximoIdTabela;
        }

        /// <summary>
        /// Returns whether the trigger exists afterwards. A missing trigger is created, and forcar
        /// recreates it even when present; the enum's description text is the name looked up.
        /// </summary>
        public static Boolean VerificarExistenciaTriggerPFWin(TriggerCFWinPFWin triggerCFWinPFWin, Boolean forcar)
        {
            Boolean triggerExiste = false;
            if (SQLUtil.triggersCFWinVerificadasPFWin == null)
                CarregarTriggersCFWinExistentesPFWin();

            triggerExiste = SQLUtil.triggersCFWinVerificadasPFWin.Contains(triggerCFWinPFWin.GetDescription());

            if (!triggerExiste || forcar)
                triggerExiste = criarTriggerPFWin(triggerCFWinPFWin);

            return triggerExiste;
        }

        /// <summary>
        /// Only AliquotaIBPT and PerfilIBPT produce a command, and it runs through the SYSDBA-user
        /// method. For any other value nothing executes, and the reload below just reports whether
        /// the trigger already exists.
        /// </summary>
        private static Boolean criarTriggerPFWin(TriggerCFWinPFWin triggerCFWinPFWin)
        {
            String comando = String.Empty;
            switch (triggerCFWinPFWin)
            {
                case TriggerCFWinPFWin.AliquotaIBPT:
                    // For each insert, update or delete, one REPLICACAO_CFWIN row is written per
                    // EMPRESA whose UF matches the profile's UF and whose CF_WINDOWS is non-zero,
                    // tagged I, U or D. Deleted rows with a null or zero id are not logged.
                    comando =
                        String.Format(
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
                        END", TriggerCFWinPFWin.AliquotaIBPT.GetDescription());
                    break;
                case TriggerCFWinPFWin.PerfilIBPT:
                    // Same pattern keyed on the profile's own UF. An update that changes UF also
                    // logs 'U' for companies of the old UF, so both sides receive the change.
                    comando =
                        String.Format(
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
                        END", TriggerCFWinPFWin.PerfilIBPT.GetDescription());
                    break;
            }
            if (!String.IsNullOrEmpty(comando))
                PDV.ComunicacaoRetaguarda.ExecutarComandoComUsuarioSYSDBA(comando);

            // Reloading the list makes the result reflect what the database now holds.
            CarregarTriggersCFWinExistentesPFWin();
            return SQLUtil.triggersCFWinVerificadasPFWin.Contains(triggerCFWinPFWin.GetDescription());
        }

        /// <summary>
        /// The stored names are upper-cased and compared with a case-sensitive Contains, so a
        /// trigger is found only if its description text is already upper case.
        /// </summary>
        private static void CarregarTriggersCFWinExistentesPFWin()
        {
            String instrucao = "SELECT RDB$TRIGGER_NAME FROM RDB$TRIGGERS WHERE RDB$TRIGGER_NAME LIKE 'CFWIN_%' ORDER BY RDB$TRIGGER_NAME ASC";
            DataSet triggers = PDV.ComunicacaoRetaguarda.ObterDados(instrucao);

            SQLUtil.triggersCFWinVerificadasPFWin = new List<String>();
            foreach (DataRow trigger in triggers.Tables[0].Rows)
                SQLUtil.triggersCFWinVerificadasPFWin.Add(trigger.Field<String>(0).ToUpper().Trim());
        }
        #endregion
    }

    /// <summary>
    /// Table cache entry. Campos null means columns not yet loaded, and an empty list means they
    /// were loaded and none came back.
    /// </summary>
    public class TabelaPFWin
    {
        public String Nome { get; set; }
        public List<String> Campos { get; set; }
    }

    /// <summary>
    /// Column length cache entry; Tamanho is 0 when the stored character length was null.
    /// </summary>
    public class CampoPFWin
    {
        public String Campo { get; set; }
        public String Tabela { get; set; }
        public Int32 Tamanho { get; set; }
    }
}
