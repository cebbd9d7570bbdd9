/*
 * Replicates two kinds of cash-register data into the back-office Firebird database:
 * haver/adiantamento records, with their cheques and change items, and ECF devices. For a
 * haver/adiantamento it first checks whether the record is already there and reuses that id.
 * Otherwise it reserves new ids in one batch, builds insert commands, and either runs them in one
 * transaction or hands them back to the caller. ECF rows are matched by serial number and then
 * updated or inserted at once. The ids found are kept in the shared ecfs_PFWin list, so later
 * lookups skip the database.
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Filter;
using Melnorel.RenlaZa.Business;
using System.Data;
using System.Linq;
using NHibernate.SqlCommand;

namespace Melnorel.RenlaZa.Replicador.Business
{
    /// <summary>
    /// Classe implementada para tratar as granulosidades de replicação de cada caixa para Retaguarda
    /// </summary>
    public partial class RetaguardaCaixa
    {
        #region Processamento Haver/Adiantamento

        /// <summary>
        /// Resolves or creates the back-office copy of one haver/adiantamento and returns its id in
        /// idHaverAdiantamentoPFWin. When executarComando is false nothing is written; the caller
        /// gets the command list and the reserved id and must run the commands itself. The
        /// Associacao* maps are then not filled.
        /// </summary>
        private void processarHaverAdiantamento(
            HaverAdiantamento haverAdiantamento,
            TiposOperacaoReplicacao tipo,
            bool executarComando,
            out List<string> comandosSQL,
            out int idHaverAdiantamentoPFWin)
        {
            // The out values are set first so that every early return hands back an empty command
            // list and id 0.
            comandosSQL = new List<string>();
            idHaverAdiantamentoPFWin = 0;

            if (tipo == TiposOperacaoReplicacao.Excluir || //Não excluir Haver/Adiantamento, pois pode gerar travas/erros/rastreabilidades
                haverAdiantamento.Situacao == SituacoesNotaPrazo.Excluida)
                return;

            string nomeTabela = "HAVER_ADIANTAMENTO";
            string sqlWhere;
            // A record that already carries a back-office id is looked up directly by that id.
            // Otherwise it is found through the local Id stored in CFWIN_ID, together with the PDV
            // and the movement date of its Caixa.
            if (haverAdiantamento.PFWinId > 0)
            {
                sqlWhere = string.Format("WHERE HAVER_ADIANTAMENTO_ID = {0} AND EMPRESA_ID = {1}",
                    haverAdiantamento.PFWinId,
                    haverAdiantamento.EmpresaId);
            }
            else
            {
                // Without PFWinId the only way to find the row is through the Caixa fields, so a
                // missing Caixa is raised as an error rather than building an incomplete WHERE.
                if (haverAdiantamento.Caixa == null || haverAdiantamento.Caixa.Id <= 0)
                    throw new Exception("Haver/Adiantamento sem referência a Caixa e sem PFWIN_ID");

                sqlWhere = string.Format("WHERE CFWIN_ID = {0} AND PDV_ID = {1} AND EMPRESA_ID = {2} AND DAT_MOVIMENTO = '{3:yyyy-MM-dd}'",
                    haverAdiantamento.Id,
                    haverAdiantamento.Caixa.NumeroPDV,
                    haverAdiantamento.EmpresaId,
                    haverAdiantamento.Caixa.DataMovimento);
            }

            string sql = string.Format("SELECT FIRST 1 HAVER_ADIANTAMENTO_ID, RECIBO_PAGAMENTO_ID FROM {0} {1}",
                nomeTabela, sqlWhere);

            DataSet ds = ComunicacaoRetaguarda.ObterDados(sql);
            int reciboPagamentoId = 0;

            if (!Util.IsEmpty(ds) && !Util.IsEmpty(ds.Tables[0]))
            {
                // Column 0 of the query is HAVER_ADIANTAMENTO_ID. A null value or an empty result
                // leaves 0, which counts as not found.
                reciboPagamentoId = ds.Tables[0].Rows[0].Field<Nullable<Int32>>(0).GetValueOrDefault();
            }

            bool haverAdiantamentoExiste = reciboPagamentoId > 0;

            // An existing row is reused as is. No commands are produced and the associations are
            // not touched, even when executarComando is true.
            if (haverAdiantamentoExiste)
            {
                idHaverAdiantamentoPFWin = reciboPagamentoId;
                return;
            }
            int idCheque = 0;

            if (!haverAdiantamentoExiste)
            {
                string sqlComandos = string.Empty;

                // Comando para obter os próximos id's de cheque e h/adt
                string comandoProximoId = criarComandoObterProximoIdTabela(nomeTabela);
                // Both next-id requests travel in one call, joined by the separator. Result table
                // 0 answers the HAVER_ADIANTAMENTO request and table 1 answers the cheque request,
                // so this order must match the indexes read below.
                sqlComandos += comandoProximoId + ComunicacaoRetaguarda.SeparadorComandos + "\r\n";
                if (haverAdiantamento.Tipo == TiposHaverAdiantamento.Haver && !Util.IsNullOrEmpty(haverAdiantamento.Cheques))
                {
                    // Variável para ajudar na geração dos select's inline
                    string id_cheque_pre_avista = criarComandoObterProximoIdTabela("CHEQUE_PRE_AVISTA", haverAdiantamento.Cheques.Count);
                    sqlComandos += id_cheque_pre_avista;
                }
                ds = ComunicacaoRetaguarda.ObterDados(sqlComandos);
                idHaverAdiantamentoPFWin = SQLUtil.TratarRetornoProximoIdTabela(ds, 0, nomeTabela);
                if (haverAdiantamento.Tipo == TiposHaverAdiantamento.Haver && (!Util.IsNullOrEmpty(haverAdiantamento.Cheques)))
                {
                    idCheque = SQLUtil.TratarRetornoProximoIdTabela(ds, 1, "CHEQUE_PRE_AVISTA");
                    // The cheque request reserves one id per cheque, and the loop below counts up
                    // from this value. With 3 cheques and a returned 105, idCheque starts at 103
                    // and the cheques get 103, 104 and 105.
                    idCheque = idCheque - (haverAdiantamento.Cheques.Count - 1);
                }
            }
            List<CampoInstrucaoSQL> campos = new List<CampoInstrucaoSQL>();
            campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", haverAdiantamento.EmpresaId));
            campos.Add(new CampoInstrucaoSQL("HAVER_ADIANTAMENTO_ID", idHaverAdiantamentoPFWin));
            // From here on Caixa supplies the date, turno and PDV, so any record reaching this
            // point needs a non-null Caixa.
            campos.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO", haverAdiantamento.Caixa.DataMovimento, true));
            campos.Add(new CampoInstrucaoSQL("TURNO_ID", haverAdiantamento.Caixa.Turno));
            campos.Add(new CampoInstrucaoSQL("PDV_ID", haverAdiantamento.Caixa.NumeroPDV));
            campos.Add(new CampoInstrucaoSQL("DAT_FECHAMENTO", haverAdiantamento.DataFechamento, true));
            if (haverAdiantamento.Cliente != null && haverAdiantamento.Cliente.Id > 0)
            {
                campos.Add(new CampoInstrucaoSQL("EMPRESA_PESSOA_ID", RegistroConexaoAtual.ObterIdEmpresaClientes()));
                campos.Add(new CampoInstrucaoSQL("PESSOA_ID", haverAdiantamento.Cliente.Id));
                if (haverAdiantamento.Conveniado != null && haverAdiantamento.Conveniado.Id > 0)
                {
                    campos.Add(new CampoInstrucaoSQL("CONVENIADO_PESSOA_ID", haverAdiantamento.Conveniado.Id));
                }
            }
            if (!Util.IsNullOrTrimEmpty(haverAdiantamento.NumeroDocumento))
            {
                campos.Add(new CampoInstrucaoSQL("NUM_DOCUMENTO", haverAdiantamento.NumeroDocumento.SubstringEx(6)));
            }
            // The plate must still be non-blank once dashes are removed, so a value such as "--"
            // is left out. The stored value has no dashes.
            if (!Util.IsNullOrTrimEmpty(haverAdiantamento.Placa) && !Util.IsNullOrTrimEmpty(haverAdiantamento.Placa.Replace("-", "")))
            {
                campos.Add(new CampoInstrucaoSQL("PLACA_ID", haverAdiantamento.Placa.Replace("-", "").SubstringEx(7)));
            }
            if (!Util.IsNullOrTrimEmpty(haverAdiantamento.Motorista))
            {
                campos.Add(new CampoInstrucaoSQL("MOTORISTA", haverAdiantamento.Motorista.SubstringEx(20)));
            }
            // Any type other than Haver is written as "A".
            campos.Add(new CampoInstrucaoSQL("TIPO_MODALIDADE", haverAdiantamento.Tipo == TiposHaverAdiantamento.Haver ? "H" : "A"));
            if (haverAdiantamento.Tipo == TiposHaverAdiantamento.Haver)
            {
                campos.Add(new CampoInstrucaoSQL("PRM_MODALIDADE_PRAZO_ID", 6)); // Sempre será diferenciado, visto que deve existir a diferenciação dos saldos
            }
            else
            {
                campos.Add(new CampoInstrucaoSQL("PRM_MODALIDADE_PRAZO_ID", 1));
            }
            campos.Add(new CampoInstrucaoSQL("VAL_TOTAL", haverAdiantamento.Valor));
            campos.Add(new CampoInstrucaoSQL("CFWIN_ID", haverAdiantamento.Id));
            if (haverAdiantamento.Funcionario != null && haverAdiantamento.Funcionario.Id > 0)
            {
                campos.Add(new CampoInstrucaoSQL("FUNCIONARIO_ID", haverAdiantamento.Funcionario.Id));
            }

            // The header insert is added first, so within the transaction it runs before the
            // cheque and change-item commands that follow it.
            comandosSQL.Add(obterComandoSQL(nomeTabela, campos, TiposComandoSQL.Cadastrar));

            Dictionary<int, int> idsCheques = new Dictionary<int, int>();

            if (haverAdiantamento.Tipo == TiposHaverAdiantamento.Haver && !Util.IsNullOrEmpty(haverAdiantamento.Cheques))
            {
                foreach (Cheque cheque in haverAdiantamento.Cheques)
                {
                    // Each cheque takes the next consecutive reserved id. The map from local
                    // cheque Id to back-office id is published only after the commands run.
                    comandosSQL.Add(obterComandoReplicacaoCheque(cheque, idCheque, haverAdiantamento.Caixa, null, null, haverAdiantamento, 0, haverAdiantamento.Funcionario));
                    idsCheques.Add(cheque.Id, idCheque);
                    idCheque++;
                }
            }

            Dictionary<int, int> idChequesEmitidos = null;
            if (haverAdiantamento.Tipo == TiposHaverAdiantamento.Adiantamento)
            {
                // For an adiantamento, the change items are added to the same command list through
                // ref. The map of emitted cheques comes back through the out argument.
                processarItensTroco(
                    false,
                    false,
                    null,
                    null,
                    null,
                    null,
                    haverAdiantamento,
                    ref comandosSQL,
                    out idChequesEmitidos);
            }

            if (executarComando)
            {
                // All collected commands go in one transactional call. The id associations are
                // recorded only after this call returns.
                ComunicacaoRetaguarda.ExecutarComandosTransacionados(comandosSQL);
                //Adiciona haver_adiantamentoid e pfwinid à lista para assossiação dos ids
                AssociacaoIdsHaverAdiantamentosReplicados.Add(haverAdiantamento.Id, idHaverAdiantamentoPFWin);

                //Associa a lista de correlação de haver/adiantametnos aos cheques
                if (!Util.IsNullOrEmpty(idsCheques))
                {
                    foreach (KeyValuePair<int, int> kv in idsCheques)
                    {
                        AssociacaoIdsChequesReplicados.Add(kv.Key, kv.Value);
                    }
                }

                //Associa a lista de correlação de haver/adiantametnos aos cheques
                if (!Util.IsNullOrEmpty(idChequesEmitidos))
                {
                    foreach (KeyValuePair<int, int> kv in idChequesEmitidos)
                    {
                        AssociacaoIdsChequesEmitidosReplicados.Add(kv.Key, kv.Value);
                    }
                }
            }
        }
        #endregion

        #region ECF_PFWin 

        /// <summary>
        /// Obtem o Id da tabela ECF no firebird da retaguarda apartir de um objeto ECF do caixa. Opcionalmente, a tabela ECF Pode ser atualizada.
        /// </summary>
        /// <param name="ecf">Objeto de ECF obtido do Caixa, Deve ter Número de ECF e Número de Série no mínimo.</param>
        /// <param name="atualizar">Define se é necessário atualizar ou não a tabela ECF do Firebird da retaguarda</param>
        /// <returns>Id da tabela ECF do Firebird da retaguarda. caso ecf seja nulo retorna 0</returns>
        private int obterIdECF_PFWin(ECF ecf, bool atualizar)
        {
            // A null ECF or one with Id 0 yields 0, without a cache lookup or a database write.
            if (ecf == null || ecf.Id == 0) return 0;

            int idECF_PFWin = 0;

            if (!Util.IsNullOrEmpty(ecfs_PFWin))
            {
                // The cache is matched on the current company and the exact serial number.
                // FirstOrDefault on the projected ints gives 0 when nothing matches.
                idECF_PFWin = ecfs_PFWin
                .Where(e => e.IdEmpresa == RegistroConexaoAtual.IdEmpresa && e.NumeroSerie == ecf.NumeroSerie)
                .Select(e => e.IdECF).FirstOrDefault();
            }

            // With atualizar false this method only reads the cache. atualizarECF_PFWin calls it
            // that way, so the two methods do not recurse.
            if (idECF_PFWin == 0 && atualizar)
            {
                idECF_PFWin = atualizarECF_PFWin(ecf);
            }
            return idECF_PFWin;
        }

        /// <summary>
        /// Atualiza dados do ECF no firebird da retaguarda
        /// </summary>
        /// <param name="ecf"></param>
        private int atualizarECF_PFWin(ECF ecf)
        {
            // If the ECF table does not exist, the method logs an alert and returns 0. Callers
            // then get 0 as the ECF id.
            if (!SQLUtil.VerificarExistenciaTabelaPFWin("ECF"))
            {
                Util.GerarLog(TiposLog.Alerta, "ATENÇÃO: Ignorando tabela ECF, pois não existe no PFWin.");
                return 0;
            }
            // Single quotes are doubled because the serial is placed inside quoted SQL literals.
            string numeroSerieSQL = (ecf.NumeroSerie ?? string.Empty).Replace("'", "''");
            DataSet ds;
            // For DARUMA devices whose serial has at least 12 characters, a row also matches when
            // it is a DARUMA row whose serial ends with the same last 12 characters. The exact
            // serial and the digits-only serial match in both branches.
            if (ecf.NomeFabricante != null && ecf.NomeFabricante.ToUpper().Trim() == "DARUMA" && ecf.NumeroSerie.Length >= 12)
            {
                ds = ComunicacaoRetaguarda.ObterDados(
                    string.Format(
                        @"SELECT FIRST 1 ECF_ID FROM ECF WHERE EMPRESA_ID={0} AND (NUM_SERIE = '{1}' OR NUM_SERIE = '{2}' OR (TRIM(UPPER(FABRICANTE)) = 'DARUMA' AND RIGHT(NUM_SERIE, 12) = '{3}'))",
                        RegistroConexaoAtual.IdEmpresa, numeroSerieSQL, Util.ObterApenasNumeros(ecf.NumeroSerie), ecf.NumeroSerie.Substring(ecf.NumeroSerie.Length - 12, 12).Replace("'", "''")));
            }
            else
            {
                ds = ComunicacaoRetaguarda.ObterDados(
                    string.Format("SELECT FIRST 1 ECF_ID FROM ECF WHERE EMPRESA_ID={0} AND (NUM_SERIE = '{1}' OR NUM_SERIE = '{2}')",
                        RegistroConexaoAtual.IdEmpresa, numeroSerieSQL, Util.ObterApenasNumeros(ecf.NumeroSerie)));
            }

            int idECF_PFWin = 0;
            bool ecfExiste = false;
            if (!Util.IsEmpty(ds) && !Util.IsEmpty(ds.Tables[0]))
            {
                // Only the first matching row is used. An id of 0 is treated as no match.
                idECF_PFWin = ds.Tables[0].Rows[0].Field<Int32>(0);
                ecfExiste = idECF_PFWin > 0;
            }
            List<CampoInstrucaoSQL> campos = new List<CampoInstrucaoSQL>();
            // Only a new row gets EMPRESA_ID and ECF_ID. An existing row keeps them and is
            // addressed through the WHERE built below.
            if (!ecfExiste)
            {
                idECF_PFWin = Replicador.ComunicacaoRetaguarda.ObterProximoIdTabela("ECF");
                campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", RegistroConexaoAtual.IdEmpresa));
                campos.Add(new CampoInstrucaoSQL("ECF_ID", idECF_PFWin));
            }

            campos.Add(new CampoInstrucaoSQL("FABRICANTE", ecf.NomeFabricante.SubstringEx(30), true));
            // Models starting with "MP" that have at least 6 characters are reformatted. For
            // example "MP2100" becomes "MP-2100", stays "MP-2100" after the cut to 7 characters,
            // and is stored as "MP-2100 TH FI".
            if (!ecf.Modelo.IsNullOrEmpty() && ecf.Modelo.Length >= 6 && ecf.Modelo.Substring(0, 2) == "MP")
            {
                campos.Add(new CampoInstrucaoSQL("MODELO", $"{ecf.Modelo.Insert(2, "-")}".Substring(0, 7) + " TH FI", true));
            }
            else
            {
                campos.Add(new CampoInstrucaoSQL("MODELO", ecf.Modelo.SubstringEx(20), true));
            }
            campos.Add(new CampoInstrucaoSQL("TIPO", ecf.Tipo.SubstringEx(10), true));
            campos.Add(new CampoInstrucaoSQL("NUM_SERIE", ecf.NumeroSerie.SubstringEx(20), true));
            // NumeroECF is zero-padded to three digits, so 5 is stored as "005".
            campos.Add(new CampoInstrucaoSQL("NUM_ECF", ecf.NumeroECF.ToString("000"), true));
            // A six-character firmware version is split into dotted pairs, so "010203" becomes
            // "01.02.03". Any other length is stored as it comes, cut with SubstringEx(20).
            if (!ecf.VersaoFirmware.IsNullOrEmpty() && ecf.VersaoFirmware.Length == 6)
            {
                campos.Add(new CampoInstrucaoSQL("VERSAO_FIRMWARE", ecf.VersaoFirmware.Substring(0, 2) + "." + ecf.VersaoFirmware.Substring(2, 2) + "." + ecf.VersaoFirmware.Substring(4, 2), true));
            }
            else
            {
                campos.Add(new CampoInstrucaoSQL("VERSAO_FIRMWARE", ecf.VersaoFirmware.SubstringEx(20), true));
            }
            campos.Add(new CampoInstrucaoSQL("SN_ATIVO", "S", true));
            // DateTime.MinValue marks an unknown date, and in that case the column is not written
            // at all.
            if (ecf.DataHoraGravacaoFirmware != DateTime.MinValue)
            {
                campos.Add(new CampoInstrucaoSQL("DAT_HORA_GRAVACAO_FIRMWARE", ecf.DataHoraGravacaoFirmware, true, true));
            }
            if (ecf.DataHoraGravacaoUsuario != DateTime.MinValue)
            {
                campos.Add(new CampoInstrucaoSQL("DAT_HORA_CADASTRO_USUARIO_ECF", ecf.DataHoraGravacaoUsuario, true, true));
            }

            campos.Add(new CampoInstrucaoSQL("NUM_USUARIO_ECF", ecf.NumeroUsuario));
            campos.Add(new CampoInstrucaoSQL("CONTADOR_REINICIO_OPERACAO", ecf.ContadorReinicioOperacao));

            string sqlComandos = string.Empty;
            if (ecfExiste)
            {
                string sqlEcf = string.Format("WHERE EMPRESA_ID={0} AND ECF_ID={1}",
                    RegistroConexaoAtual.IdEmpresa,
                    idECF_PFWin);

                sqlComandos = obterComandoSQL("ECF", campos, TiposComandoSQL.Alterar, sqlEcf);
            }
            else
            {
                sqlComandos = obterComandoSQL("ECF", campos, TiposComandoSQL.Cadastrar, string.Empty);
            }
            // Garantir o registro da ECF Antes de que outros registros utilizem ela
            ComunicacaoRetaguarda.ExecutarComando(sqlComandos);
            // When the list does not exist yet, it is created and the new entry is added without a
            // lookup. Otherwise the entry is added only if the cache lookup by exact serial finds
            // nothing, which avoids duplicate entries.
            bool FirstLoad = false;
            if (ecfs_PFWin == null)
            {
                ecfs_PFWin = new List<ECF_PFWin>(); FirstLoad = true;
            }

            if (FirstLoad || this.obterIdECF_PFWin(ecf, false) == 0)
            {
                ecfs_PFWin.Add(new ECF_PFWin()
                {
                    IdECF = idECF_PFWin,
                    IdEmpresa = RegistroConexaoAtual.IdEmpresa,
                    NumeroSerie = ecf.NumeroSerie
                });
            }

            return idECF_PFWin;
        }

        private void processarECF(ECF ecf, TiposOperacaoReplicacao tipo)
        {
            // Exclusions are ignored. Every other operation upserts the ECF row and refreshes the
            // cache.
            if (tipo == TiposOperacaoReplicacao.Excluir)
                return;

            atualizarECF_PFWin(ecf);
        }
        #endregion
    }
}
