/*
 * Copies a cashier's credit note or advance payment into the back-office HAVER_ADIANTAMENTO table,
 * with its cheques or change items, and inserts or updates fiscal printer (ECF) rows there.
 * processarHaverAdiantamento first looks for a row already replicated. If none exists, it reserves
 * ids for the note and its cheques in one round trip and builds a list of insert commands. When
 * asked, it runs that list in a transaction and records the mapping from local ids to back-office
 * ids. obterIdECF_PFWin answers ECF ids from the ecfs_PFWin cache and falls back to
 * atualizarECF_PFWin, which writes the row and adds it to that cache.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using NHibernate;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Business;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class RetaguardaCaixa
    {
        private void processarHaverAdiantamento(HaverAdiantamento haverAdiantamento, TiposOperacaoReplicacao tipo, bool executarComando, out List<string> comandosSQL,
                                                out int idHaverAdiantamentoPFWin)
        {
            comandosSQL = new List<string>();
            idHaverAdiantamentoPFWin = 0;
            // Only non-insert operations on notes that are not yet Recebida go on; every early
            // return leaves an empty command list and an id of 0.
            if (tipo == TiposOperacaoReplicacao.Inclusao || haverAdiantamento.Situacao == SituacoesNotaPrazo.RECEBIDA) return;

            string tabela = "HAVER_ADIANTAMENTO";

            string filtro;
            // A known PFWinId finds the back-office row directly. Otherwise the local id, PDV,
            // company and movement date identify a row replicated earlier, so a second run does
            // not insert a duplicate.
            if (haverAdiantamento.PFWinId > 0)
                filtro = string.Format("WHERE HAVER_ADIANTAMENTO_ID = {0} AND EMPRESA_ID = {1}", haverAdiantamento.PFWinId, haverAdiantamento.EmpresaId);
            else
            {
                if (haverAdiantamento.Caixa == null || haverAdiantamento.Caixa.Id <= 0)
                    throw new Exception("Haver/Adiantamento sem referência a Caixa e sem PFWIN_ID");
                filtro = string.Format("WHERE CFWIN_ID = {0} AND PDV_ID = {1} AND EMPRESA_ID = {2} AND DAT_MOVIMENTO = '{3:yyyy-MM-dd}'", haverAdiantamento.Id, haverAdiantamento.Caixa.NumeroPDV, haverAdiantamento.EmpresaId, haverAdiantamento.Caixa.DataMovimento);
            }

            string sqlVer = string.Format("SELECT FIRST 1 HAVER_ADIANTAMENTO_ID, RECIBO_PAGAMENTO_ID FROM {0} {1}", tabela, filtro);

            DataSet dsVer = Replicador.ComunicacaoRetaguarda.ObterDados(sqlVer);
            int idExistente = 0;
            if (!Util.IsEmpty(dsVer) && !Util.IsEmpty(dsVer.Tables[0]))
                idExistente = dsVer.Tables[0].Rows[0].Field<int?>(0).GetValueOrDefault();
            bool registroExiste = idExistente > 0;

            // An existing row returns its id with no commands, and no id mapping is recorded for
            // it.
            if (registroExiste)
            {
                idHaverAdiantamentoPFWin = idExistente;
                return;
            }

            int idSequenciaInicialChequeEmitido = 0;
            if (!registroExiste)
            {
                string comandoIdsSequencialTabela = string.Empty;
                string comandoIdTabela = criarComandoObterProximoIdTabela(tabela);
                // The id queries are joined with the separator so one ObterDados call runs them
                // all: result table 0 holds the note id and table 1 holds the cheque id.
                comandoIdsSequencialTabela += comandoIdTabela + Replicador.ComunicacaoRetaguarda.SeparadorComandos + "\r\n";
                if (haverAdiantamento.Tipo == TiposHaverAdiantamento.Haver && !Util.IsNullOrEmpty(haverAdiantamento.Cheques))
                {
                    string comandoIdTabelaCheque = criarComandoObterProximoIdTabela("CHEQUE_PRE_AVISTA", haverAdiantamento.Cheques.Count);
                    comandoIdsSequencialTabela += comandoIdTabelaCheque;
                }
                dsVer = Replicador.ComunicacaoRetaguarda.ObterDados(comandoIdsSequencialTabela);
                idHaverAdiantamentoPFWin = SQLUtil.TratarRetornoProximoIdTabela(dsVer, 0, tabela);

                if (haverAdiantamento.Tipo == TiposHaverAdiantamento.Haver && !Util.IsNullOrEmpty(haverAdiantamento.Cheques))
                {
                    idSequenciaInicialChequeEmitido = SQLUtil.TratarRetornoProximoIdTabela(dsVer, 1, "CHEQUE_PRE_AVISTA");
                    // The code treats the cheque result as the last id of a block sized to the
                    // cheque count. For 3 cheques and a returned 105, the first id becomes 103,
                    // and the cheques get 103, 104 and 105.
                    idSequenciaInicialChequeEmitido -= haverAdiantamento.Cheques.Count - 1;
                }
            }

            // Key columns go into the field list because this path only ever builds an insert.
            var ltCampoValor = new List<CampoInstrucaoSQL>();
            ltCampoValor.Add(new CampoInstrucaoSQL("EMPRESA_ID", haverAdiantamento.EmpresaId));
            ltCampoValor.Add(new CampoInstrucaoSQL("HAVER_ADIANTAMENTO_ID", idHaverAdiantamentoPFWin));
            // O campo DAT_MOVIMENTO é o campo principal de filtro pelo PFWin para obter e exibir os Haveres e Adiantamentos
            ltCampoValor.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO", haverAdiantamento.Caixa.DataMovimento, true));
            ltCampoValor.Add(new CampoInstrucaoSQL("TURNO_ID", haverAdiantamento.Caixa.Turno));
            ltCampoValor.Add(new CampoInstrucaoSQL("PDV_ID", haverAdiantamento.Caixa.NumeroPDV));
            ltCampoValor.Add(new CampoInstrucaoSQL("DAT_FECHAMENTO", haverAdiantamento.DataFechamento, true));
            if (haverAdiantamento.Cliente != null && haverAdiantamento.Cliente.Id > 0)
            {
                // Customer columns are written only for a saved customer. A Conveniado is
                // considered only inside that branch, so it is dropped when there is no customer.
                ltCampoValor.Add(new CampoInstrucaoSQL("EMPRESA_PESSOA_ID", Replicador.RegistroConexaoAtual.ObterIdEmpresaClientes()));
                ltCampoValor.Add(new CampoInstrucaoSQL("PESSOA_ID", haverAdiantamento.Cliente.Id));
                if (haverAdiantamento.Conveniado != null && haverAdiantamento.Conveniado.Id > 0)
                    ltCampoValor.Add(new CampoInstrucaoSQL("CONVENIADO_PESSOA_ID", haverAdiantamento.Conveniado.Id));
            }
            if (!Util.IsNullOrTrimEmpty(haverAdiantamento.NumeroDocumento))
                ltCampoValor.Add(new CampoInstrucaoSQL("NUM_DOCUMENTO", Util.SubstringEx(haverAdiantamento.NumeroDocumento, 6)));
            // Hyphens are removed before both the emptiness check and the write, so "ABC-1234" is
            // stored as "ABC1234", and a plate of only hyphens is skipped.
            if (!Util.IsNullOrTrimEmpty(haverAdiantamento.Placa) && !Util.IsNullOrTrimEmpty(haverAdiantamento.Placa.Replace("-", "")))
                ltCampoValor.Add(new CampoInstrucaoSQL("PLACA_ID", Util.SubstringEx(haverAdiantamento.Placa.Replace("-", ""), 7)));
            if (!Util.IsNullOrTrimEmpty(haverAdiantamento.Motorista))
                ltCampoValor.Add(new CampoInstrucaoSQL("MOTORISTA", Util.SubstringEx(haverAdiantamento.Motorista, 20)));
            // The Haver/Adiantamento choice sets both TIPO_MODALIDADE and PRM_MODALIDADE_PRAZO_ID.
            ltCampoValor.Add(new CampoInstrucaoSQL("TIPO_MODALIDADE", haverAdiantamento.Tipo == TiposHaverAdiantamento.Haver ? "H" : "A"));
            if (haverAdiantamento.Tipo == TiposHaverAdiantamento.Haver)
                ltCampoValor.Add(new CampoInstrucaoSQL("PRM_MODALIDADE_PRAZO_ID", 6));
            else
                ltCampoValor.Add(new CampoInstrucaoSQL("PRM_MODALIDADE_PRAZO_ID", 1));
            ltCampoValor.Add(new CampoInstrucaoSQL("VAL_TOTAL", haverAdiantamento.Valor));
            // CFWIN_ID stores the local id that the lookup filter above searches for when there is
            // no PFWinId.
            ltCampoValor.Add(new CampoInstrucaoSQL("CFWIN_ID", haverAdiantamento.Id));
            if (haverAdiantamento.Funcionario != null && haverAdiantamento.Funcionario.Id > 0)
            {
                //foi adicionado o funcionario, pois se no momento do retorno foi emitido o haver e o troco do haver
                //a baixa do haver não conseguia achar o PFWINID para realizar a baixa.
                ltCampoValor.Add(new CampoInstrucaoSQL("FUNCIONARIO_ID", haverAdiantamento.Funcionario.Id));
            }

            // The header insert goes first in the list, so within the transaction it runs before
            // the cheque and change-item commands that follow it.
            comandosSQL.Add(SQLUtil.ObterComandoSQL(tabela, ltCampoValor, TiposComandoSQL.INSERT, null));

            var HaverChequeId_ChequePFWinId = new Dictionary<int, int>();
            if (haverAdiantamento.Tipo == TiposHaverAdiantamento.Haver && !Util.IsNullOrEmpty(haverAdiantamento.Cheques))
            {
                foreach (Cheque cheque in haverAdiantamento.Cheques)
                {
                    // Each cheque takes the next id in the reserved block. The pair from local
                    // cheque id to back-office id is kept for later, and a repeated cheque id
                    // would make Dictionary.Add throw.
                    comandosSQL.Add(obterComandoReplicacaoCheque(cheque, idSequenciaInicialChequeEmitido, haverAdiantamento.Caixa, null, null, haverAdiantamento, 0, haverAdiantamento.Funcionario));
                    HaverChequeId_ChequePFWinId.Add(cheque.Id, idSequenciaInicialChequeEmitido);
                    ++idSequenciaInicialChequeEmitido;
                }
            }

            Dictionary<int, int> ChequeTrocoHaverId_ChequeTrocoHaverPFWinId = null;
            // Only advance payments carry change items. processarItensTroco appends its commands
            // to the same list through ref and returns its own id mapping.
            if (haverAdiantamento.Tipo == TiposHaverAdiantamento.Adiantamento)
                processarItensTroco(false, false, null, null, null, null, haverAdiantamento,
                                    ref comandosSQL, out ChequeTrocoHaverId_ChequeTrocoHaverPFWinId);

            // With executarComando false, the caller receives the commands and the reserved id,
            // but nothing is executed and no mapping is stored.
            if (executarComando)
            {
                Replicador.ComunicacaoRetaguarda.ExecutarComandosTransacionados(comandosSQL);
                // The mappings are recorded only after the transactional execution returns, so a
                // failing batch leaves no association behind.
                Replicador.AssociacaoIdsHaverAdiantamentosReplicados.Add(haverAdiantamento.Id, idHaverAdiantamentoPFWin);
                if (!Util.IsNullOrEmpty(HaverChequeId_ChequePFWinId))
                {
                    foreach (KeyValuePair<int, int> item in HaverChequeId_ChequePFWinId)
                        Replicador.AssociacaoIdsChequesReplicados.Add(item.Key, item.Value);
                }
                if (!Util.IsNullOrEmpty(ChequeTrocoHaverId_ChequeTrocoHaverPFWinId))
                {
                    foreach (KeyValuePair<int, int> item in ChequeTrocoHaverId_ChequeTrocoHaverPFWinId)
                        Replicador.AssociacaoIdsChequesEmitidosReplicados.Add(item.Key, item.Value);
                }
            }
        }

        private int obterIdECF_PFWin(ECF ecf, bool atualizar)
        {
            // An ECF that is null or has no local id yields 0 and never triggers a write.
            if (ecf == null || ecf.Id == 0) return 0;

          
            int idECF_PFWin = 0;
            // The cache is matched by the current company and exact serial number. A miss gives 0
            // through FirstOrDefault.
            if( !Util.IsNullOrEmpty(ecfs_PFWin))
            idECF_PFWin = ecfs_PFWin.Where(e => e.IdEmpresa == Replicador.RegistroConexaoAtual.IdEmpresa &&
                                                e.NumeroSerie == ecf.NumeroSerie).Select(e => e.IdECF).FirstOrDefault();

            // Only callers that pass atualizar true cause a write to the back office when the
            // cache misses.
            if (idECF_PFWin == 0 & atualizar)
                idECF_PFWin = atualizarECF_PFWin(ecf);

            return idECF_PFWin;
        }

        private int atualizarECF_PFWin(ECF ecf)
        {
            // When the back office has no ECF table, the method logs, returns 0 and writes
            // nothing.
            if (!SQLUtil.VerificarExistenciaTabelaPFWin("ECF"))
            {
                Util.GerarLog(TiposLog.InformacaoDepuracao, "ATENÇÃO: Ignorando tabela ECF, pois não existe no PFWin.");
                return 0;
            }

            // Single quotes are doubled because the serial is embedded in a literal SQL string.
            string numeroSerieSQL = (ecf.NumeroSerie ?? string.Empty).Replace("'", "''");
            DataSet dsVer;
            // A Daruma serial of 12 or more characters also matches any Daruma row whose serial
            // ends in the same last 12 characters. Every lookup also tries the serial reduced to
            // digits by ObterApenasNumeros.
            if (ecf.NomeFabricante != null && ecf.NomeFabricante.ToUpper().Trim() == "DARUMA" && ecf.NumeroSerie.Length >= 12)
                dsVer = Replicador.ComunicacaoRetaguarda.ObterDados(string.Format("SELECT FIRST 1 ECF_ID FROM ECF WHERE EMPRESA_ID={0} AND (NUM_SERIE = '{1}' OR NUM_SERIE = '{2}' OR (TRIM(UPPER(FABRICANTE)) = 'DARUMA' AND RIGHT(NUM_SERIE, 12) = '{3}'))",
                        Replicador.RegistroConexaoAtual.IdEmpresa, numeroSerieSQL, Util.ObterApenasNumeros(ecf.NumeroSerie), ecf.NumeroSerie.Substring(ecf.NumeroSerie.Length - 12, 12).Replace("'", "''")));
            else
                dsVer = Replicador.ComunicacaoRetaguarda.ObterDados(string.Format("SELECT FIRST 1 ECF_ID FROM ECF WHERE EMPRESA_ID={0} AND (NUM_SERIE = '{1}' OR NUM_SERIE = '{2}')", Replicador.RegistroConexaoAtual.IdEmpresa, numeroSerieSQL, Util.ObterApenasNumeros(ecf.NumeroSerie)));
            int idECF = 0;
            bool registroExiste = false;
            if (!Util.IsEmpty(dsVer) && !Util.IsEmpty(dsVer.Tables[0]))
            {
                idECF = dsVer.Tables[0].Rows[0].Field<int>(0);
                registroExiste = idECF > 0;
            }

            var ltCampoValor = new List<CampoInstrucaoSQL>();
            // A new row takes a fresh id and writes the key columns. An existing row keeps its
            // keys in the update filter instead.
            if (!registroExiste)
            {
                idECF = Replicador.ComunicacaoRetaguarda.ObterProximoIdTabela("ECF");
                ltCampoValor.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
                ltCampoValor.Add(new CampoInstrucaoSQL("ECF_ID", idECF));
            }
            ltCampoValor.Add(new CampoInstrucaoSQL("FABRICANTE", Util.SubstringEx(ecf.NomeFabricante, 30), true));
            // A model such as "MP2100" becomes "MP-2100" after the insert, is cut to 7 characters
            // and gets " TH FI", giving "MP-2100 TH FI". The length of at least 6 ensures that 7
            // characters exist after the insert.
            if (!Util.IsNullOrEmpty(ecf.Modelo) && ecf.Modelo.Length >= 6 && ecf.Modelo.Substring(0, 2) == "MP")
                ltCampoValor.Add(new CampoInstrucaoSQL("MODELO", string.Format("{0}", ecf.Modelo.Insert(2, "-")).Substring(0, 7) + " TH FI", true));
            else
                ltCampoValor.Add(new CampoInstrucaoSQL("MODELO", Util.SubstringEx(ecf.Modelo, 20), true));
            ltCampoValor.Add(new CampoInstrucaoSQL("TIPO", Util.SubstringEx(ecf.Tipo, 10), true));
            ltCampoValor.Add(new CampoInstrucaoSQL("NUM_SERIE", Util.SubstringEx(ecf.NumeroSerie, 20), true));
            // The number is padded to three digits, so 5 becomes "005".
            ltCampoValor.Add(new CampoInstrucaoSQL("NUM_ECF", ecf.NumeroECF.ToString("000"), true));
            // A 6-character firmware such as "010203" is stored as "01.02.03". Any other length
            // goes through SubstringEx with a limit of 20.
            if (!Util.IsNullOrEmpty(ecf.VersaoFirmware) && ecf.VersaoFirmware.Length == 6)
                ltCampoValor.Add(new CampoInstrucaoSQL("VERSAO_FIRMWARE", ecf.VersaoFirmware.Substring(0, 2) + "." + ecf.VersaoFirmware.Substring(2, 2) + "." + ecf.VersaoFirmware.Substring(4, 2), true));
            else
                ltCampoValor.Add(new CampoInstrucaoSQL("VERSAO_FIRMWARE", Util.SubstringEx(ecf.VersaoFirmware, 20), true));
            ltCampoValor.Add(new CampoInstrucaoSQL("SN_ATIVO", "S", true));
            // DateTime.MinValue is treated as unset, and that column is left out of the command.
            if (ecf.DataHoraGravacaoFirmware != DateTime.MinValue)
                ltCampoValor.Add(new CampoInstrucaoSQL("DAT_HORA_GRAVACAO_FIRMWARE", ecf.DataHoraGravacaoFirmware, true, true));
            if (ecf.DataHoraGravacaoUsuario != DateTime.MinValue)
                ltCampoValor.Add(new CampoInstrucaoSQL("DAT_HORA_CADASTRO_USUARIO_ECF", ecf.DataHoraGravacaoUsuario, true, true));
            ltCampoValor.Add(new CampoInstrucaoSQL("NUM_USUARIO_ECF", ecf.NumeroUsuario));
            ltCampoValor.Add(new CampoInstrucaoSQL("CONTADOR_REINICIO_OPERACAO", ecf.ContadorReinicioOperacao));

            var sqlECF = string.Empty;
            if (registroExiste)
            {
                string filtro = string.Format("WHERE EMPRESA_ID={0} AND ECF_ID={1}", Replicador.RegistroConexaoAtual.IdEmpresa, idECF);
                sqlECF = SQLUtil.ObterComandoSQL("ECF", ltCampoValor, TiposComandoSQL.UPDATE, filtro);
            }
            else
                sqlECF = SQLUtil.ObterComandoSQL("ECF", ltCampoValor, TiposComandoSQL.INSERT, string.Empty);

            // The ECF command runs at once, on its own, outside any transactional batch.
            Replicador.ComunicacaoRetaguarda.ExecutarComando(sqlECF);

            bool listaNula = false;
            // A missing cache is created here so the id just written can be found by later
            // lookups.
            if (ecfs_PFWin == null)
            {
                ecfs_PFWin = new List<ECF_PFWin>();
                listaNula = true;
            }

            // When the cache already existed, the lookup with atualizar false checks for the
            // serial without writing again. The entry is added only when it is missing, so the
            // cache never holds the same serial twice.
            if (listaNula || obterIdECF_PFWin(ecf, false) == 0)
                ecfs_PFWin.Add(new ECF_PFWin { IdECF = idECF, IdEmpresa = Replicador.RegistroConexaoAtual.IdEmpresa, NumeroSerie = ecf.NumeroSerie });

            return idECF;
        }

        private void processarECF(ECF ecf, TiposOperacaoReplicacao tipo)
        {
            // Inserts are skipped, and every other operation writes the ECF row through
            // atualizarECF_PFWin.
            if (tipo == TiposOperacaoReplicacao.Inclusao) return;

            atualizarECF_PFWin(ecf);
        }
    }
}
