/*
 * Copies one local cash-register shift into the back-office Firebird database through
 * Replicador.ComunicacaoRetaguarda, reading back-office rows first and then building a list of SQL
 * commands. processarCaixa drives the work. It may first add fiscal meter-control
 * (CONTR_ENCERRANTES_PAF) commands, one per nozzle, through replicarControleEncerrantesPAF, and it
 * calls verificarQuantidadeCoberturasPosto to decide whether that step is needed. It then adds the
 * FECHAMENTO_CAIXA row, the MOVIMENTO_ENC readings with their MANUT_BICO and LACRE_BOMBA rows, and
 * the POS totals. All commands run together at the end. Only after that does it update the shared
 * Replicador.ListaControleReplicacaoEncerranteBico dictionary, which the next run uses to skip
 * readings that have not changed.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Business;
using NHibernate;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Caixa = Melnorel.RenlaZa.Data.Caixa;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class RetaguardaCaixa
    {
        /// <summary>
        /// Decides from the back-office copy of the shift whether to insert it, update it or leave
        /// it alone, and adds commands to the one list sa. Nothing is written until the end of the
        /// method. An early return discards every command already added, including the
        /// meter-control commands.
        /// </summary>
        private void processarCaixa(Caixa caixa, Data.Enum.TiposOperacaoReplicacao tipo)
        {
            // Deleted shifts are never replicated; the method returns before any query is made.
            if (tipo == TiposOperacaoReplicacao.Excluido)
                return;

            List<string> sa = new List<string>();
            string nomeTabela;
            string where;
            string comandoSQL;
            DataSet ds;
            bool caixaJaExisteNoPFWin;
            // Stays 0 when the shift is not found in PFWin. The reading checks below only read it
            // when the shift exists.
            short statusCaixaPFWin = 0;
            bool atualizarCaixaPFWin = false;
            bool caixaNaoGeradoPeloCFWin = false;
            List<CampoInstrucaoSQL> campos;
            bool executarAtualizacaoCaixaOuEncerrantes;
            List<ControleReplicacaoEncerranteBicoTurno> controlesEncerrBicoTurnoAtualizado;
            bool caixaPossuiEncerrantes;

            // Runs only when the state adopts PAF-ECF and the cached count of coverage records is
            // above one. That count is refreshed at most every 12 hours per connection.
            if (Data.CacheDados.UFAdotaPAFECF
                    && verificarQuantidadeCoberturasPosto() > 1 /* A partir do momento que mais de um posto é registrado no PAF, o ID do ultimo abastecimento visualizado pela UltimaRZ deixará de ser atualizado, portanto vai ser necessário replicar esse arquivo! */)
            {
                List<ControleEncerrantesPAF> listaControleEncerrPAF = DAO.RecuperarLista<ControleEncerrantesPAF>(Replicador.Caixa.Sessao);
                if (!Util.IsNullOrEmpty(listaControleEncerrPAF))
                {
                    // The sixth column is the Firebird server's current_timestamp.
                    // replicarControleEncerrantesPAF measures the age of DATA_HORA_ULT_ATUALIZACAO
                    // against this server clock, so the local PC clock plays no part in that
                    // check.
                    DataSet dsControleEncPAF_PFWin = Replicador.ComunicacaoRetaguarda.ObterDados("SELECT BICO_ID, ID_ULTIMO_ABASTEC_ULTIMA_RZ, ID_ABASTEC_MAIS_RECENTE, ENCERRANTE_MAIS_RECENTE, DATA_HORA_ULT_ATUALIZACAO, current_timestamp" +
                        " FROM CONTR_ENCERRANTES_PAF" +
                        " WHERE EMPRESA_ID=" + Replicador.RegistroConexaoAtual.IdEmpresa.ToString());

                    List<UltimoEncerranteBico> ultimosEncerrsBicos = DAO.RecuperarLista<UltimoEncerranteBico>(Replicador.Caixa.Sessao);

                    foreach (ControleEncerrantesPAF controleEnc in listaControleEncerrPAF)
                    {
                        // These defaults stay in place when PFWin has no row for the nozzle. Both
                        // dates stay at MinValue, so the one-hour test gives 0 hours, and a
                        // most-recent id of 0 forces the row to be written.
                        int idUltimoAbastecimentoUltimaRZ_PFWin = 0;
                        int idAbastecimentoMaisRecente_PFWin = 0;
                        double encerranteMaisRecente_PFWin = 0;
                        DateTime dataHoraUltimaAtualizacao_PFWin = DateTime.MinValue;
                        DateTime dataHoraAtualServidorFirebird_PFWin = DateTime.MinValue;

                        if (Util.VerificarExistenciaConteudoDataSet(dsControleEncPAF_PFWin))
                        {
                            foreach (DataRow dr in dsControleEncPAF_PFWin.Tables[0].Rows)
                            {
                                // Matches on column 0 (BICO_ID) and stops at the first row for the
                                // nozzle.
                                if (dr.Field<int?>(0).GetValueOrDefault() == controleEnc.Bico.Id)
                                {
                                    idUltimoAbastecimentoUltimaRZ_PFWin = dr.Field<int?>(1).GetValueOrDefault();
                                    idAbastecimentoMaisRecente_PFWin = dr.Field<int?>(2).GetValueOrDefault();
                                    encerranteMaisRecente_PFWin = dr.Field<double?>(3).GetValueOrDefault();
                                    dataHoraUltimaAtualizacao_PFWin = dr.Field<DateTime?>(4).GetValueOrDefault();
                                    dataHoraAtualServidorFirebird_PFWin = dr.Field<DateTime?>(5).GetValueOrDefault();
                                    break;
                                }
                            }
                        }

                        UltimoEncerranteBico ultimoEncBico = null;
                        if (ultimosEncerrsBicos != null)
                            ultimoEncBico = ultimosEncerrsBicos.FirstOrDefault(u => u.Bico.Id == controleEnc.Bico.Id);

                        // The commands are appended to sa, so they run in the same batch as the
                        // shift commands. They are lost if processarCaixa returns early.
                        replicarControleEncerrantesPAF(controleEnc, ultimoEncBico, idUltimoAbastecimentoUltimaRZ_PFWin, idAbastecimentoMaisRecente_PFWin, encerranteMaisRecente_PFWin, dataHoraUltimaAtualizacao_PFWin, dataHoraAtualServidorFirebird_PFWin, ref sa);
                    }
                }
            }

            // The shift is identified in FECHAMENTO_CAIXA by company, movement date (yyyy-MM-dd),
            // shift number and PDV. The same WHERE text is reused later for the UPDATE.
            nomeTabela = "FECHAMENTO_CAIXA";

            where = "WHERE EMPRESA_ID = " + Replicador.RegistroConexaoAtual.IdEmpresa.ToString() +
                " AND DAT_MOVIMENTO = '" + caixa.DataMovimento.ToString("yyyy-MM-dd") +
                "' AND TURNO_ID = " + caixa.Turno.ToString() +
                " AND PDV_ID = " + caixa.NumeroPDV.ToString();

            comandoSQL = "SELECT FIRST 1 EMPRESA_ID, APENAS_TRANSF, STATUS, CFWIN_ID FROM " + nomeTabela + " " + where;

            ds = Replicador.ComunicacaoRetaguarda.ObterDados(comandoSQL);
            // The row counts as existing only when it was found and its EMPRESA_ID column (index
            // 0) is above zero.
            caixaJaExisteNoPFWin = !Util.IsEmpty(ds) && !Util.IsEmpty(ds.Tables[0]) && ds.Tables[0].Rows[0].Field<int?>(0).GetValueOrDefault() > 0;
            if (caixaJaExisteNoPFWin)
            {
                statusCaixaPFWin = ds.Tables[0].Rows[0].Field<short?>(2).GetValueOrDefault();
                int idCaixaGerado = ds.Tables[0].Rows[0].Field<int?>(3).GetValueOrDefault();
                // A CFWIN_ID of 0 or null means the row was not created from this side. In that
                // case replication continues whatever the PFWin status is, and the row takes this
                // shift's id.
                caixaNaoGeradoPeloCFWin = idCaixaGerado == 0;
                if (caixaNaoGeradoPeloCFWin)
                    Util.GerarLog(TiposLog.Replicacao, "Caixa já existe no PFWin, mas NÃO foi criado pelo CFWin, portanto vai prosseguir com a replicação dos dados (caixa ID = " + caixa.Id.ToString() + ")");
                else if (statusCaixaPFWin != 3 /* 3= Caixa aberto */)
                {
                    // Shifts created from this side are only touched while PFWin still shows them
                    // open (status 3). For example, status 1 (closed) or 2 (blocked) stops
                    // replication here.
                    Util.GerarLog(TiposLog.Replicacao, "Abortando replicação do caixa ID = " + caixa.Id.ToString() + ", devido ao seu status no PFWin: " + statusCaixaPFWin.ToString());
                    return;
                }

                // The shift is written as closed only when PFWin has it open and it is closed
                // locally. This flag also turns on the detailed logging below.
                atualizarCaixaPFWin = statusCaixaPFWin == 3 && caixa.Status == TiposStatusCaixa.Fechado;
                if (atualizarCaixaPFWin && caixa.ApenasTransferencia)
                {
                    string s = ds.Tables[0].Rows[0].Field<string>(1);
                    bool apenasTransfJaErazerada = !Util.IsNullOrTrimEmpty(s) && s.ToUpper().Trim() == "S";
                    // For a transfer-only shift, the closing update waits until the PFWin row has
                    // APENAS_TRANSF = "S". Until then the whole method returns with nothing sent.
                    if (!apenasTransfJaErazerada) return;
                }
            }
            else
            {
                // A shift missing from PFWin counts as an update only when it is already closed
                // locally. An open one is still inserted, because
                // executarAtualizacaoCaixaOuEncerrantes is also true when the row does not exist.
                if (caixa.Status == TiposStatusCaixa.Fechado)
                    atualizarCaixaPFWin = true;
            }

            campos = new List<CampoInstrucaoSQL>();
            // Example: the shift exists in PFWin with status 3 and was created from here, and it
            // is still open locally. All three terms are false, so the FECHAMENTO_CAIXA row is
            // left as is.
            executarAtualizacaoCaixaOuEncerrantes = !caixaJaExisteNoPFWin || atualizarCaixaPFWin || caixaNaoGeradoPeloCFWin;
            if (executarAtualizacaoCaixaOuEncerrantes)
            {
                // Key and creation columns go only into an INSERT, so an UPDATE never changes
                // which shift the row identifies.
                if (!caixaJaExisteNoPFWin) // Apenas ao incluir
                {
                    campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
                    campos.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO", caixa.DataMovimento, true));
                    campos.Add(new CampoInstrucaoSQL("TURNO_ID", caixa.Turno));
                    campos.Add(new CampoInstrucaoSQL("PDV_ID", caixa.NumeroPDV));
                    campos.Add(new CampoInstrucaoSQL("DAT_HOR_CRIACAO", caixa.DataHoraAberturaCPU, true, true));
                    campos.Add(new CampoInstrucaoSQL("APENAS_TRANSF", (caixa.ApenasTransferencia ? "S" : "N"), true));
                }

                if (!caixaJaExisteNoPFWin || caixaNaoGeradoPeloCFWin) // Se não existir no PFWin, ou foi detectado que não foi criado pelo CFWin, então vai adotar o CFWIN_ID...
                    campos.Add(new CampoInstrucaoSQL("CFWIN_ID", caixa.Id));

                short status = 0;
                if (caixa.Status == TiposStatusCaixa.Aberto)
                {
                    status = 3;
                    // Stored as text, for example "CPU: 08:15".
                    campos.Add(new CampoInstrucaoSQL("HORA_ABERTURA", "CPU: " + caixa.DataHoraAberturaCPU.ToString("HH:mm")));
                }
                else
                {
                    /* status=
                        0-planejado
                        1-fechado
                        2-bloqueado
                        3-aberto*/
                    status = 1;
                    // Stored as text combining both clocks, for example "CPU: 18:02 / ECF: 18:00".
                    campos.Add(new CampoInstrucaoSQL("HORA_FECHAMENTO", "CPU: " + caixa.DataHoraFechamentoCPU.ToString("HH:mm") + " / ECF: " + caixa.DataHoraFechamentoECF.ToString("HH:mm")));
                    campos.Add(new CampoInstrucaoSQL("DATA_HORA_FECHADO_NO_CAIXA", caixa.DataHoraFechamentoCPU, true, true));
                }

                campos.Add(new CampoInstrucaoSQL("STATUS", status));
                // The observation is passed through Util.SubstringEx with a length of 20 before it
                // is sent.
                campos.Add(new CampoInstrucaoSQL("OBS", Util.SubstringEx(caixa.Observacao, 20), true));

                if (caixaJaExisteNoPFWin)
                    sa.Add(SQLUtil.ObterComandoSQL(nomeTabela, campos, TiposComandoSQL.UPDATE, where));
                else
                    sa.Add(SQLUtil.ObterComandoSQL(nomeTabela, campos, TiposComandoSQL.INSERT, null));
            }

            // Collects the control entries for the readings sent in this run. They go into the
            // shared dictionary only after the batch has run.
            controlesEncerrBicoTurnoAtualizado = new List<ControleReplicacaoEncerranteBicoTurno>();

            // The flag is reused here and now means that the readings will be sent.
            executarAtualizacaoCaixaOuEncerrantes = false;
            // Shifts with no readings skip the whole reading section and send at most the shift
            // row.
            caixaPossuiEncerrantes = !Util.IsNullOrEmpty(caixa.EncerrantesTurno);
            if (caixaPossuiEncerrantes)
            {
                if (atualizarCaixaPFWin)
                {
                    executarAtualizacaoCaixaOuEncerrantes = true;
                    if (atualizarCaixaPFWin || Sistema.GerarLogsAdicionais)
                        Util.GerarLog(TiposLog.Replicacao, "Esse caixa POSSUI encerrantes que serão replicados agora");
                }
                else
                {
                    /* statuscaixa no PFWin
                       0-planejado
                       1-fechado
                       2-bloqueado
                       3-aberto*/
                    if ((!caixaJaExisteNoPFWin || statusCaixaPFWin == 3) || caixaNaoGeradoPeloCFWin)
                    {
                        // Readings go out while the shift is missing from PFWin, open there, or
                        // not created from this side.
                        executarAtualizacaoCaixaOuEncerrantes = true;
                        if (atualizarCaixaPFWin || Sistema.GerarLogsAdicionais)
                            Util.GerarLog(TiposLog.Replicacao, "Esse caixa POSSUI encerrantes que serão replicados agora");
                    }
                    else
                    {
                        if (atualizarCaixaPFWin || Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, "Esse caixa POSSUI encerrantes que NÃO serão replicados agora, devido ao status desse caixa no PFWin: " + statusCaixaPFWin.ToString());
                    }
                }
            }
            else
            {
                if (atualizarCaixaPFWin || Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, "Esse caixa NÃO possui encerrantes para serem replicados");
            }

            if (executarAtualizacaoCaixaOuEncerrantes)
            {
                foreach (EncerranteTurno encerrante in caixa.EncerrantesTurno)
                {
                    int idManutBicoPFWinParaEncerrante = 0;
                    int idMovimentoEncPFWin = 0;

                    // The dictionary is keyed by the local reading id and remembers what was last
                    // sent for that reading.
                    if (Replicador.ListaControleReplicacaoEncerranteBico.ContainsKey(encerrante.Id))
                    {
                        // A reading is skipped only when the final meter value, calibration,
                        // consumption and the latest maintenance change time all equal the values
                        // sent last time. A change in any one of them sends the reading again.
                        if (Replicador.ListaControleReplicacaoEncerranteBico[encerrante.Id].UltimoEncerranteReplicado == encerrante.EncerranteFinal &&
                                Replicador.ListaControleReplicacaoEncerranteBico[encerrante.Id].QtdAfericao == encerrante.Afericao &&
                                Replicador.ListaControleReplicacaoEncerranteBico[encerrante.Id].QtdConsumo == encerrante.Consumo &&
                                Replicador.ListaControleReplicacaoEncerranteBico[encerrante.Id].DataHoraUltimaAlteracaoManutencaoBico == obterDataHoraUltimaAlteracaoManutencoesBico(encerrante.ManutencoesBico))
                        {
                            /* Se o encerrante já foi feito e já existe no controle da replicação,
                             * e o seu encerrante replicado, bem como o encerrante final do turno
                             * do CFWin continuarem os mesmos, não faz nada */

                            if (atualizarCaixaPFWin || Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, "Abortando replicação do encerrante ID = " + encerrante.Id.ToString() + ", pois o encerrante não mudou desde a última replicação (" + encerrante.EncerranteFinal.ToString("0.000") + ")");
                            continue;
                        }

                        // Reuses the MOVIMENTO_ENC_ID remembered for this reading, so the update
                        // can target that row directly. It is 0 when the earlier run inserted the
                        // row, and then the row is looked up again by its key columns.
                        idMovimentoEncPFWin = Replicador.ListaControleReplicacaoEncerranteBico[encerrante.Id].IdEncerrantePFWin;
                    }

                    if (!Util.IsNullOrEmpty(encerrante.ManutencoesBico))
                    {
                        foreach (ManutencaoBico manut in encerrante.ManutencoesBico)
                        {
                            // nomeTabela and where are reused for each table in turn. They are
                            // reset for MOVIMENTO_ENC before they are used again.
                            nomeTabela = "MANUT_BICO";

                            where = "WHERE BICO_ID=" + manut.Bico.Id.ToString() +
                                " AND DAT_MOVIMENTO='" + manut.DataMovimento.ToString("yyyy-MM-dd") +
                                "' AND TURNO_ID=" + manut.Turno.ToString() +
                                " AND EMPRESA_ID=" + Replicador.RegistroConexaoAtual.IdEmpresa;

                            // A maintenance row is looked up by nozzle, movement date, shift and
                            // company, not by the local maintenance id.
                            comandoSQL = "SELECT FIRST 1 MANUT_BICO_ID FROM " + nomeTabela + " " + where;

                            ds = Replicador.ComunicacaoRetaguarda.ObterDados(comandoSQL);

                            int idManutBico = 0;
                            bool manutBicoJaExisteNoPFWin = false;
                            if (!Util.IsEmpty(ds) && !Util.IsEmpty(ds.Tables[0]))
                            {
                                idManutBico = ds.Tables[0].Rows[0].Field<int?>(0).GetValueOrDefault();
                                manutBicoJaExisteNoPFWin = idManutBico > 0;
                            }

                            if (!manutBicoJaExisteNoPFWin)
                                idManutBico = Replicador.ComunicacaoRetaguarda.ObterProximoIdTabela(nomeTabela);

                            // Remembered so the reading's MANUT_BICO_ID can link to this
                            // maintenance row.
                            idManutBicoPFWinParaEncerrante = idManutBico;

                            // campos is shared with the shift command. This is safe because
                            // obterComandoSQL has already turned the earlier fields into a command
                            // string.
                            campos.Clear();
                            campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
                            campos.Add(new CampoInstrucaoSQL("MANUT_BICO_ID", idManutBico));
                            campos.Add(new CampoInstrucaoSQL("BICO_ID", manut.Bico.Id));
                            campos.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO", manut.DataMovimento, true));
                            campos.Add(new CampoInstrucaoSQL("TURNO_ID", manut.Turno));
                            campos.Add(new CampoInstrucaoSQL("ENC_ANTERIOR_LTS", manut.EncerranteAnterior));
                            campos.Add(new CampoInstrucaoSQL("ENC_NOVO_LTS", manut.EncerrantePosterior));
                            // Optional columns are added only when they have a value. On an
                            // UPDATE, a column left out keeps whatever PFWin already holds.
                            if (manut.NumeroIntervencao > 0)
                                campos.Add(new CampoInstrucaoSQL("NUM_INTERVENCAO", manut.NumeroIntervencao));
                            if (!Util.IsNullOrTrimEmpty(manut.Motivo))
                                campos.Add(new CampoInstrucaoSQL("MOTIVO_INTERVENCAO", Util.SubstringEx(manut.Motivo, 50), true));
                            if (!Util.IsNullOrTrimEmpty(manut.NomeTecnico))
                                campos.Add(new CampoInstrucaoSQL("NOME_INTERVENTOR", Util.SubstringEx(manut.NomeTecnico, 30), true));
                            // CNPJ and CPF are sent as the result of Util.ObterApenasNumeros, and
                            // only when that result is not empty.
                            if (Util.ObterApenasNumeros(manut.CNPJ_Empresa).Length > 0)
                                campos.Add(new CampoInstrucaoSQL("CNPJ_INTERVENTORA", Util.ObterApenasNumeros(manut.CNPJ_Empresa), true));
                            if (Util.ObterApenasNumeros(manut.CPF_Tecnico).Length > 0)
                                campos.Add(new CampoInstrucaoSQL("CPF_TECNICO", Util.ObterApenasNumeros(manut.CPF_Tecnico), true));

                            if (manutBicoJaExisteNoPFWin)
                                sa.Add(SQLUtil.ObterComandoSQL(nomeTabela, campos, TiposComandoSQL.UPDATE, where));
                            else
                                sa.Add(SQLUtil.ObterComandoSQL(nomeTabela, campos, TiposComandoSQL.INSERT, null));

                            // A seal is recorded only when a seal number is given and the nozzle's
                            // pump is known (Bomba not null and its Id above 0).
                            if (!Util.IsNullOrTrimEmpty(manut.NumeroLacreAplicado) && manut.Bico.Bomba != null && manut.Bico.Bomba.Id > 0)
                            {
                                nomeTabela = "LACRE_BOMBA";

                                where = "WHERE NUM_LACRE='" + manut.NumeroLacreAplicado.Replace("'", "''") +
                                    "' AND EMPRESA_ID=" + Replicador.RegistroConexaoAtual.IdEmpresa;

                                comandoSQL = "SELECT FIRST 1 LACRE_BOMBA_ID FROM " + nomeTabela + " " + where;

                                ds = Replicador.ComunicacaoRetaguarda.ObterDados(comandoSQL);
                                bool lacreJaExisteNoPFWin = !Util.IsEmpty(ds) && !Util.IsEmpty(ds.Tables[0]) && !Util.IsNullOrEmpty(ds.Tables[0].Rows) && ds.Tables[0].Rows[0].Field<int?>(0).GetValueOrDefault() > 0;

                                // The seal is matched by its number within the company. An
                                // existing seal is never updated, even if its pump or shift
                                // differs.
                                if (!lacreJaExisteNoPFWin) // Se já existir no PFWin, então não faz nada...
                                {
                                    int idLacreBomba = Replicador.ComunicacaoRetaguarda.ObterProximoIdTabela(nomeTabela);

                                    campos.Clear();
                                    campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
                                    campos.Add(new CampoInstrucaoSQL("LACRE_BOMBA_ID", idLacreBomba));
                                    campos.Add(new CampoInstrucaoSQL("DAT_LACRACAO", manut.DataHora, true, false));
                                    campos.Add(new CampoInstrucaoSQL("BOMBA_ID", manut.Bico.Bomba.Id));
                                    campos.Add(new CampoInstrucaoSQL("TURNO_ID", manut.Turno));
                                    campos.Add(new CampoInstrucaoSQL("NUM_LACRE", manut.NumeroLacreAplicado));
                                    sa.Add(SQLUtil.ObterComandoSQL(nomeTabela, campos, TiposComandoSQL.INSERT, null));
                                }
                            }

                            // The loop ends after the first maintenance of the reading, so only
                            // that one is sent and linked to the reading.
                            break;
                        }
                    }

                    nomeTabela = "MOVIMENTO_ENC";

                    // With a known PFWin id the row is addressed by MOVIMENTO_ENC_ID, and the
                    // lookup by key columns is skipped.
                    if (idMovimentoEncPFWin > 0)
                    {
                        if (atualizarCaixaPFWin || Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, String.Format("O encerrante com ID={0} no CFWin (DataMov:{1:dd/MM/yyyy} - Turno:{2} - Bico:{3} / Combust:{4} / Tanque:{5}) corresponde ao MOVIMENTO_ENC_ID={6} no PFWin", encerrante.Id, encerrante.DataMovimento, encerrante.Turno, encerrante.Bico.Id, encerrante.Combustivel.Id, encerrante.Tanque.Id, idMovimentoEncPFWin));

                        where = "WHERE EMPRESA_ID=" + Replicador.RegistroConexaoAtual.IdEmpresa.ToString() +
                            " AND MOVIMENTO_ENC_ID=" + idMovimentoEncPFWin.ToString();

                        // From here on caixaJaExisteNoPFWin means that the reading row exists in
                        // PFWin, not the shift. It chooses between UPDATE and INSERT below.
                        caixaJaExisteNoPFWin = true;
                    }
                    else
                    {
                        where = "WHERE BICO_ID=" + encerrante.Bico.Id.ToString() +
                            " AND COMBUSTIVEL_ID=" + encerrante.Combustivel.Id.ToString() +
                            " AND TANQUE_ID=" + encerrante.Tanque.Id.ToString() +
                            " AND DAT_MOVIMENTO='" + encerrante.DataMovimento.ToString("yyyy-MM-dd") +
                            "' AND TURNO_ID=" + encerrante.Turno.ToString() +
                            " AND EMPRESA_ID=" + Replicador.RegistroConexaoAtual.IdEmpresa;

                        // Without a remembered id, the reading is found by nozzle, fuel, tank,
                        // movement date, shift and company.
                        comandoSQL = "SELECT FIRST 1 MOVIMENTO_ENC_ID FROM " + nomeTabela + " " + where;

                        if (atualizarCaixaPFWin || Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, "Verificando existência de encerrante no PFWIN: " + comandoSQL);
                        ds = Replicador.ComunicacaoRetaguarda.ObterDados(comandoSQL);
                        caixaJaExisteNoPFWin = !Util.IsEmpty(ds) && !Util.IsEmpty(ds.Tables[0]) && ds.Tables[0].Rows[0].Field<int?>(0).GetValueOrDefault() > 0;
                        if (atualizarCaixaPFWin || Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, "O encerrante " + (caixaJaExisteNoPFWin ? "FOI" : "NÃO FOI") + " encontrado no PFWIN");

                        if (caixaJaExisteNoPFWin)
                            idMovimentoEncPFWin = ds.Tables[0].Rows[0].Field<int?>(0).GetValueOrDefault();
                    }

                    campos.Clear();
                    // Key columns are added only for an INSERT. An UPDATE changes only the meter
                    // values and links.
                    if (!caixaJaExisteNoPFWin)
                    {
                        campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
                        campos.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO", encerrante.DataMovimento, true));
                        campos.Add(new CampoInstrucaoSQL("TURNO_ID", encerrante.Turno));
                        campos.Add(new CampoInstrucaoSQL("BICO_ID", encerrante.Bico.Id));
                        campos.Add(new CampoInstrucaoSQL("TANQUE_ID", encerrante.Tanque.Id));
                        campos.Add(new CampoInstrucaoSQL("COMBUSTIVEL_ID", encerrante.Combustivel.Id));
                    }

                    campos.Add(new CampoInstrucaoSQL("ENC_FECHAMENTO_LTS", encerrante.EncerranteFinal));
                    // ENC_FECHAMENTO_VAL is always sent as 0.
                    campos.Add(new CampoInstrucaoSQL("ENC_FECHAMENTO_VAL", 0));
                    campos.Add(new CampoInstrucaoSQL("PRECISAO_ENC", Util.SubstringEx(encerrante.Bico.PrecisaoEncerrante, 4), true));
                    campos.Add(new CampoInstrucaoSQL("QTD_AFERICAO", encerrante.Afericao));
                    // TIPO_VENDA_ID takes the reading's TipoPreco value.
                    campos.Add(new CampoInstrucaoSQL("TIPO_VENDA_ID", encerrante.TipoPreco));
                    // The maintenance link is added only when a maintenance row was handled for
                    // this reading. An existing link is otherwise left untouched on update.
                    if (idManutBicoPFWinParaEncerrante > 0)
                        campos.Add(new CampoInstrucaoSQL("MANUT_BICO_ID", idManutBicoPFWinParaEncerrante));

                    string s;
                    if (caixaJaExisteNoPFWin)
                        s = SQLUtil.ObterComandoSQL(nomeTabela, campos, TiposComandoSQL.UPDATE, where);
                    else
                        s = SQLUtil.ObterComandoSQL(nomeTabela, campos, TiposComandoSQL.INSERT, null);


                    if (atualizarCaixaPFWin || Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Replicacao, "Comando de atualização do encerrante: " + s);

                    sa.Add(s);

                    // Records exactly the four values compared above, so the next run can skip
                    // this reading while they stay the same. IdEncerrantePFWin stays 0 for a
                    // reading inserted now, because no id is allocated for MOVIMENTO_ENC here.
                    controlesEncerrBicoTurnoAtualizado.Add(new ControleReplicacaoEncerranteBicoTurno()
                    {
                        IdEncerranteCFWin = encerrante.Id,
                        IdEncerrantePFWin = idMovimentoEncPFWin,
                        UltimoEncerranteReplicado = encerrante.EncerranteFinal,
                        QtdAfericao = encerrante.Afericao,
                        QtdConsumo = encerrante.Consumo,
                        DataHoraUltimaAlteracaoManutencaoBico = obterDataHoraUltimaAlteracaoManutencoesBico(encerrante.ManutencoesBico)
                    });
                }
            }

            // Replica as tabela que faz a amarração caixa consolidado retaguarda x Terminal pos (adiquirente),
            // utilizado apenas pelo SAT-TEF (convenio 143/2015)
            #region 1.13 - Caixa Consolidado por adq/bandeira/rede - Andamento 51290
            if (atualizarCaixaPFWin)
                replicarTotaisPgtosPOSCaixaConsolidados(caixa, ref sa);
            #endregion

            // Runs the meter-control, shift, maintenance, seal, reading and POS commands in the
            // order they were added. When sa is empty, no call to the back office is made.
            if (sa.Count > 0)
            {
                Replicador.ComunicacaoRetaguarda.ExecutarComandosTransacionados(sa);
                if (atualizarCaixaPFWin || Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Replicacao, "Comandos de atualização de caixa e de encerrantes executados com sucesso!");
            }
            else
            {
                if (atualizarCaixaPFWin || Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Replicacao, "Nenhum comando de atualização de caixa ou de encerrantes foi necessário");
            }

            // Runs only after the batch has executed. If ExecutarComandosTransacionados throws,
            // the dictionary keeps its old values and the same readings are tried again on the
            // next run.
            foreach (ControleReplicacaoEncerranteBicoTurno controleAtualizado in controlesEncerrBicoTurnoAtualizado)
            {
                if (Replicador.ListaControleReplicacaoEncerranteBico.ContainsKey(controleAtualizado.IdEncerranteCFWin))
                    Replicador.ListaControleReplicacaoEncerranteBico[controleAtualizado.IdEncerranteCFWin] = controleAtualizado;
                else
                    Replicador.ListaControleReplicacaoEncerranteBico.Add(controleAtualizado.IdEncerranteCFWin, controleAtualizado);
            }
        }

        /// <summary>
        /// Returns the number of Cobertura rows in the local session, cached per replication
        /// connection id and refreshed at most every 12 hours.
        /// </summary>
        private int verificarQuantidadeCoberturasPosto()
        {
            // Both dictionaries are created on first use and keyed by
            // Replicador.IdConexaoBancoDadosExecutandoReplicacao, so each connection keeps its own
            // count and time.
            dataHoraUltimaContagemCoberturas = dataHoraUltimaContagemCoberturas ?? new Dictionary<int, DateTime>();
            if (!dataHoraUltimaContagemCoberturas.ContainsKey(Replicador.IdConexaoBancoDadosExecutandoReplicacao))
                dataHoraUltimaContagemCoberturas.Add(Replicador.IdConexaoBancoDadosExecutandoReplicacao, DateTime.MinValue);

            qtdCoberturasPosto = qtdCoberturasPosto ?? new Dictionary<int, int>();
            if (!qtdCoberturasPosto.ContainsKey(Replicador.IdConexaoBancoDadosExecutandoReplicacao))
                qtdCoberturasPosto.Add(Replicador.IdConexaoBancoDadosExecutandoReplicacao, 0);

            double horasDesdeUltimaContagemCoberturas = DateTime.Now.Subtract(dataHoraUltimaContagemCoberturas[Replicador.IdConexaoBancoDadosExecutandoReplicacao]).TotalHours;
            // The cache is used only when the last count is between 0 and 12 hours old. A new
            // connection starts at MinValue, which gives a huge age and forces a count. A clock
            // set backwards gives a negative age, which also forces a count.
            if (horasDesdeUltimaContagemCoberturas > 0 && horasDesdeUltimaContagemCoberturas < 12)
                return qtdCoberturasPosto[Replicador.IdConexaoBancoDadosExecutandoReplicacao];

            dataHoraUltimaContagemCoberturas[Replicador.IdConexaoBancoDadosExecutandoReplicacao] = DateTime.Now;
            // The refresh time is stored before the count query runs. If RowCount throws, the
            // stored count is the old one, or 0 for a new connection, and it is served for the
            // next 12 hours.
            qtdCoberturasPosto[Replicador.IdConexaoBancoDadosExecutandoReplicacao] = Replicador.Caixa.Sessao.QueryOver<Cobertura>().RowCount();
            return qtdCoberturasPosto[Replicador.IdConexaoBancoDadosExecutandoReplicacao];
        }

        /// <summary>
        /// Builds at most one CONTR_ENCERRANTES_PAF command for a nozzle, comparing local PAF
        /// counters with the PFWin values read by processarCaixa, and adds it to comandosSQL.
        /// </summary>
        private void replicarControleEncerrantesPAF(ControleEncerrantesPAF controleEnc, UltimoEncerranteBico ultimoEncBico, int idUltimoAbastecimentoUltimaRZ_PFWin, int idAbastecimentoMaisRecente_PFWin, double encerranteMaisRecente_PFWin, DateTime dataHoraUltimaAtualizacao_PFWin, DateTime dataHoraAtualServidorFirebird_PFWin, ref List<string> comandosSQL)
        {
            int idUltimoAbastecimentoCFWin = controleEnc.IdUltimoAbastecimentoAtual;
            double encerranteFinalAbastecimentoCFWin = controleEnc.EncerranteAtual;

            // The automation's last-reading record wins when it has a newer fueling id than the
            // PAF control. For example, 615 against 600 makes 615 and its meter value the current
            // ones.
            if (ultimoEncBico != null && ultimoEncBico.IdUltimoAbastecimentoRecebidoAutomacao > controleEnc.IdUltimoAbastecimentoAtual)
            {
                idUltimoAbastecimentoCFWin = ultimoEncBico.IdUltimoAbastecimentoRecebidoAutomacao;
                encerranteFinalAbastecimentoCFWin = ultimoEncBico.UltimoEncerrante;
            }

            // Both times come from the Firebird server. When PFWin has no row for the nozzle, both
            // are MinValue and the difference is 0 hours, so this is false.
            bool passouMinimoUmaHoraAposUltimaAtualizacao_PFWin = dataHoraAtualServidorFirebird_PFWin.Subtract(dataHoraUltimaAtualizacao_PFWin).TotalHours > 1;

            // Skips the nozzle when PFWin was updated within the hour and is already at or ahead
            // of both local ids. For example, PFWin RZ id 500 against local 480, and PFWin most
            // recent 620 against local 615 (above 0), returns here.
            if (!passouMinimoUmaHoraAposUltimaAtualizacao_PFWin && idUltimoAbastecimentoUltimaRZ_PFWin >= controleEnc.IdUltimoAbastecimentoUltimaRZ
                && idAbastecimentoMaisRecente_PFWin >= idUltimoAbastecimentoCFWin && idAbastecimentoMaisRecente_PFWin > 0)
            {
                /* Se NÃO passou mais de 1 hora da última atualização feita, então obedece as comparações feitas nos IFs...
                 * 
                 * 1° If:
                 * Se o idUltimoAbastecimentoUltimaRZ_PFWin no banco do FireBird for maior ou igual ao idUltimoAbastecimentoUltimaRZ no CFWin...
                 *
                 * 2° If:
                 * Se o idAbastecimentoMaisRecente_PFWin no banco do FireBird for maior ou igual ao idAbastecimentoMaisRecente no CFWin... e se o idAbastecimentoMaisRecente_PFWin > 0
                 * 
                 * * */
                return;
            }

            // Past this point a command is always added, even if only the key, the litre total and
            // the timestamp are set.
            List<CampoInstrucaoSQL> campos = new List<CampoInstrucaoSQL>();
            campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
            campos.Add(new CampoInstrucaoSQL("BICO_ID", controleEnc.Bico.Id));

            double qtdLitrosAbastec_CFWin = 0;
            // The RZ columns are sent when an hour has passed, when PFWin's RZ id is behind, or
            // when the local RZ id is 0.
            if (passouMinimoUmaHoraAposUltimaAtualizacao_PFWin || idUltimoAbastecimentoUltimaRZ_PFWin < controleEnc.IdUltimoAbastecimentoUltimaRZ || controleEnc.IdUltimoAbastecimentoUltimaRZ == 0)
            {
                campos.Add(new CampoInstrucaoSQL("ID_ULTIMO_ABASTEC_ULTIMA_RZ", controleEnc.IdUltimoAbastecimentoUltimaRZ));
                campos.Add(new CampoInstrucaoSQL("ENCERRANTE_ULTIMA_RZ", controleEnc.EncerranteUltimaRZ));
                // The litres come from PFWin's most recent meter value minus the local RZ meter
                // value, rounded to 3 decimals. For example, 1500.250 − 1200.000 = 300.250.
                qtdLitrosAbastec_CFWin = Math.Round(encerranteMaisRecente_PFWin - controleEnc.EncerranteUltimaRZ, 3);
            }

            // The most-recent columns are sent when an hour has passed, when PFWin's id is behind,
            // or when the local id is 0. When neither block runs, QTD_TOTAL_ABASTEC_PERIODO is
            // sent as 0.
            if (passouMinimoUmaHoraAposUltimaAtualizacao_PFWin || idAbastecimentoMaisRecente_PFWin < idUltimoAbastecimentoCFWin || idUltimoAbastecimentoCFWin == 0)
            {
                campos.Add(new CampoInstrucaoSQL("ID_ABASTEC_MAIS_RECENTE", idUltimoAbastecimentoCFWin));
                campos.Add(new CampoInstrucaoSQL("ENCERRANTE_MAIS_RECENTE", encerranteFinalAbastecimentoCFWin));
                // Overrides the meter-based value with the total the Abastecimento helper returns
                // for this nozzle over fueling ids from RZ id + 1 to the current id. For example,
                // RZ id 480 and current id 615 give the range 481 to 615.
                qtdLitrosAbastec_CFWin = Abastecimento.ObterQuantidadeTotalLitrosAbastecimentosIntervaloIDs(Replicador.Caixa.Sessao, controleEnc.Bico.Id, controleEnc.IdUltimoAbastecimentoUltimaRZ + 1, idUltimoAbastecimentoCFWin);
            }

            campos.Add(new CampoInstrucaoSQL("QTD_TOTAL_ABASTEC_PERIODO", qtdLitrosAbastec_CFWin));
            // The value is the Firebird expression current_timestamp. processarCaixa reads this
            // column back and compares it with the server's current_timestamp for the one-hour
            // check.
            campos.Add(new CampoInstrucaoSQL("DATA_HORA_ULT_ATUALIZACAO", "current_timestamp", false, false, true));

            // The row is keyed by company and nozzle, and AtualizarOuInserir is used because the
            // row may not exist yet in PFWin.
            comandosSQL.Add(SQLUtil.ObterComandoSQL("CONTR_ENCERRANTES_PAF", campos, TiposComandoSQL.UPDATE_OR_INSERT, "WHERE EMPRESA_ID=" + Replicador.RegistroConexaoAtual.IdEmpresa.ToString() +
                " AND BICO_ID=" + controleEnc.Bico.Id.ToString()));
            return;
        }

        /// <summary>
        /// Replica os totais de pagamentos em cartão POS utilizados no caixa
        /// </summary>
        private void replicarTotaisPgtosPOSCaixaConsolidados(Caixa caixa, ref List<string> comandosSQL)
        {
            // Only totals with a positive amount are sent. With none, no ID block is reserved.
            IList<TotalPagamentosCartaoTurno> listaTotalPagamentosCartaoTurno = Replicador.Caixa.Sessao.QueryOver<TotalPagamentosCartaoTurno>().Where(x => x.Caixa.Id == caixa.Id && x.ValorTotalPagamentos > 0).List();
            if (Util.IsNullOrEmpty(listaTotalPagamentosCartaoTurno))
            {
                return;
            }

            string nomeTabela = "MOVIMENTO_CARTAO";
            int idRegistro = Replicador.ComunicacaoRetaguarda.ObterProximoIdTabela(nomeTabela, listaTotalPagamentosCartaoTurno.Count);
            // ObterProximoIdTabela reserves a block of IDs and returns the last one, so this steps
            // back to the first. For example, with 3 totals and a return of 110, the IDs used are
            // 108, 109 and 110.
            idRegistro -= listaTotalPagamentosCartaoTurno.Count - 1;
            List<CampoInstrucaoSQL> campos = new List<CampoInstrucaoSQL>();
            foreach (TotalPagamentosCartaoTurno totalPagamentosCartao in listaTotalPagamentosCartaoTurno)
            {
                campos.Clear();
                campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
                // Each total takes the next ID from the reserved block.
                campos.Add(new CampoInstrucaoSQL("MOVIMENTO_CARTAO_ID", idRegistro++));
                campos.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO", caixa.DataMovimento, true));
                campos.Add(new CampoInstrucaoSQL("TURNO_ID", (int)caixa.Turno));
                campos.Add(new CampoInstrucaoSQL("PDV_ID", (int)caixa.NumeroPDV));
                campos.Add(new CampoInstrucaoSQL("DATAEMISSAO", caixa.DataMovimento, true));
                // Every consolidated POS total row is written with TIPO '2'.
                campos.Add(new CampoInstrucaoSQL("TIPO", "2"));
                campos.Add(new CampoInstrucaoSQL("CARTAO_ID", totalPagamentosCartao.Cartao.Id));
                campos.Add(new CampoInstrucaoSQL("QTD", totalPagamentosCartao.QuantidadePagamentos));
                campos.Add(new CampoInstrucaoSQL("VAL_CARTAO", totalPagamentosCartao.ValorTotalPagamentos));
                // The observation holds the payment count, cut to 50 characters.
                campos.Add(new CampoInstrucaoSQL("OBS", Util.SubstringEx(String.Format("Movimento POS consolidado - Qtde: {0}", totalPagamentosCartao.QuantidadePagamentos), 50)));

                // replica ligação do registro de pagamento POS consolidado com a Bandeira e a Rede Administradora, caso exista na entidade de Cartão (do CFWin)
                if (totalPagamentosCartao.Cartao.BandeiraCartaoId.HasValue)
                {
                    campos.Add(new CampoInstrucaoSQL("BANDEIRA_ID", totalPagamentosCartao.Cartao.BandeiraCartaoId.Value));
                }
                if (totalPagamentosCartao.Cartao.RedeAdministradoraId.HasValue)
                {
                    campos.Add(new CampoInstrucaoSQL("REDE_ID", totalPagamentosCartao.Cartao.RedeAdministradoraId.Value));
                }

                comandosSQL.Add(SQLUtil.ObterComandoSQL(nomeTabela, campos, TiposComandoSQL.INSERT));
            }
        }

        /// <summary>
        /// Returns DateTime.MinValue when the set is null or empty. The comparison in the skip test
        /// then matches a stored MinValue for readings that had no maintenance.
        /// </summary>
        private DateTime obterDataHoraUltimaAlteracaoManutencoesBico(Iesi.Collections.Generic.ISet<ManutencaoBico> manutencoes)
        {
            DateTime dataHoraUltimaAlteracao = DateTime.MinValue;
            if (!Util.IsNullOrEmpty(manutencoes))
            {
                // Takes the latest DataHoraUltimaAlteracao among the nozzle's maintenances. Any
                // edit to any of them changes the result and forces the reading to be sent again.
                dataHoraUltimaAlteracao = manutencoes.OrderByDescending(m => m.DataHoraUltimaAlteracao).Select(m => m.DataHoraUltimaAlteracao).FirstOrDefault();
            }
            return dataHoraUltimaAlteracao;
        }
    }
}
