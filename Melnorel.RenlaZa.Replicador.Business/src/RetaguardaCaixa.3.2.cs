/*
 * Mirrors one local cash-register record into the back-office database as SQL text: a
 * FECHAMENTO_CAIXA row, and for each pump-nozzle reading an optional MANUT_BICO maintenance row,
 * an optional LACRE_BOMBA seal row and a MOVIMENTO_ENC row, plus MOVIMENTO_CARTAO card totals when
 * the register is closing. processarCaixa queries the back office to choose between abort, INSERT
 * and UPDATE, collects every statement in one list, and sends the list in a single
 * ExecutarComandosTransacionados call. The shared dictionary
 * Replicador.ListaControleReplicacaoEncerranteBico holds what was last sent per reading so
 * unchanged readings can be skipped. That dictionary is updated only after the batch runs. The
 * skip check and the stored entry both use obterDataHoraUltimaAlteracaoManutencoesBico, so their
 * timestamps compare alike.
 */
#region using...
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Linq;
using System.Collections.Generic;
using Melnorel.RenlaZa.Business;
using NHibernate.Linq;
using Melnorel.RenlaZa.Data.DAO;
using System.ServiceProcess;
using System.Security.Cryptography;
using Melnorel.RenlaZa.Data.TypeComparer;
using System.Data;
#endregion

namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class RetaguardaCaixa
    {
        /// <summary>
        /// Processa registros de movimentos de um caixa (incluindo POS consolidada e encerrantes de bico)
        /// </summary>
        /// <param name="caixa">Entidade da classe Caixa</param>
        /// <param name="tipo">Tipo da operação de replicação</param>
        private void processarCaixa(Caixa caixa, TiposOperacaoReplicacao tipo)
        {
            // Deletions are never replicated: an Excluir operation leaves the back office
            // untouched and sends nothing.
            if (tipo == TiposOperacaoReplicacao.Excluir)
                return;

            // Every statement from this method and from replicarTotaisPgtosPOSCaixaConsolidados
            // goes into this one list. They are sent together at the end, so the register, its
            // readings and its card totals are written in one batch.
            List<string> comandosSQL = new List<string>();
            // nomeTabela and condicao are reused and overwritten for MANUT_BICO, LACRE_BOMBA and
            // MOVIMENTO_ENC further down. The register's own statement must therefore be built
            // before the reading loop starts.
            string nomeTabela = "FECHAMENTO_CAIXA";
            // The register row is matched by company, movement date, shift and PDV number, not by
            // local Id. The date is formatted as yyyy-MM-dd inside quotes, so 2024-03-05 becomes
            // DAT_MOVIMENTO = '2024-03-05'.
            string condicao = String.Format("WHERE EMPRESA_ID = {0} AND DAT_MOVIMENTO = '{1:yyyy-MM-dd}' AND TURNO_ID = {2} AND PDV_ID = {3}", Replicador.RegistroConexaoAtual.IdEmpresa, caixa.DataMovimento, caixa.Turno, caixa.NumeroPDV);
            string comandoSQL = String.Format("SELECT FIRST 1 EMPRESA_ID, APENAS_TRANSF, STATUS, CFWIN_ID FROM {0} {1}", nomeTabela, condicao);

            // verifica se já existe registro da FECHAMENTO_CAIXA no PFWin
            DataSet dsConsulta = Replicador.ComunicacaoRetaguarda.ObterDados(comandoSQL);
            // A row counts as present only if the query returns data and its first column,
            // EMPRESA_ID, is greater than zero. A NULL or 0 there is handled the same as no row.
            bool registroCaixaExiste = !Util.IsEmpty(dsConsulta) && !Util.IsEmpty(dsConsulta.Tables[0]) && dsConsulta.Tables[0].Rows[0].Field<int?>(0).GetValueOrDefault() > 0;
            short statusCaixaPFWin = 0;
            bool caixaEstaFechando = false;
            // These three flags decide the rest of the method: whether the register row is
            // written, whether readings are sent, and whether card totals are added.
            bool caixaFoiCriadoPelaSaidaDeVenda = false;
            if (registroCaixaExiste)
            {
                // caixa já existente no PFWin! Logo, vai ser apenas update na tabela
                statusCaixaPFWin = dsConsulta.Tables[0].Rows[0].Field<short?>(2).GetValueOrDefault();
                caixaFoiCriadoPelaSaidaDeVenda = dsConsulta.Tables[0].Rows[0].Field<int?>(3).GetValueOrDefault() == 0; // se tem sido 0, então o registro já existia, pois não foi criado pelo CFWin
                // verifica se o caixa não foi criado pela saída de venda do PFWin
                if (caixaFoiCriadoPelaSaidaDeVenda)
                {
                    // In this case the row was not made by this replicator, so it is taken over
                    // whatever its status is. The CFWIN_ID written further down links it to the
                    // local record.
                    Util.GerarLog(TiposLog.Replicadora, "Caixa já existe no PFWin, mas NÃO foi criado pelo CFWin, portanto vai prosseguir com a replicação dos dados (caixa ID = " + caixa.Id.ToString() + ")");
                }
                else if (statusCaixaPFWin != (short)TiposStatusCaixaPFWin.EmAberto)
                {
                    // The method returns before adding any statement. Neither the register nor its
                    // readings are written when a row linked to this replicator is no longer open
                    // in the back office.
                    Util.GerarLog(TiposLog.Replicadora, "Abortando replicação do caixa ID = " + caixa.Id.ToString() + ", devido ao seu status no PFWin: " + statusCaixaPFWin.ToString());
                    return;
                }
                // Closing means the back-office row is still open while the local register is
                // already closed. A row created by the sale exit with any status other than open
                // never counts as closing here.
                caixaEstaFechando = statusCaixaPFWin == (short)TiposStatusCaixaPFWin.EmAberto && caixa.Status == TiposStatusCaixa.Fechado;
                // se o caixa estiver em modo 'apenas transferência', só prossegue se o registro no PFWin também estiver
                if (caixaEstaFechando && caixa.ApenasTransferencia)
                {
                    string apenasTransferPFWin = dsConsulta.Tables[0].Rows[0].Field<string>(1);
                    // The comparison ignores case and surrounding spaces, so " s " passes. A null,
                    // blank or "N" value returns with nothing sent, not even the readings.
                    if (Util.IsNullOrTrimEmpty(apenasTransferPFWin) || apenasTransferPFWin.ToUpper().Trim() != "S")
                    {
                        // Returning here skips the readings as well, not only the register update.
                        return;
                    }
                }
            }
            else if (caixa.Status == TiposStatusCaixa.Fechado)
            {
                // With no back-office row, a locally closed register is inserted directly as
                // closed, and its card totals are sent in the same batch.
                caixaEstaFechando = true;
            }

            // monta os campos do caixa
            List<CampoInstrucaoSQL> campos = new List<CampoInstrucaoSQL>();
            // The register row is written only when it must be created, is closing, or is being
            // taken over. An existing linked row that is open while the local register is also
            // open gets no register statement, though its readings may still be sent.
            if (!registroCaixaExiste || caixaEstaFechando || caixaFoiCriadoPelaSaidaDeVenda)
            {
                // Key columns are sent only on INSERT. On UPDATE they already match the WHERE
                // clause built in condicao.
                if (!registroCaixaExiste)  // campos que são preenchidos somente na criação do registro pelo CFWin
                {
                    campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
                    campos.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO", caixa.DataMovimento, true));
                    campos.Add(new CampoInstrucaoSQL("TURNO_ID", caixa.Turno));
                    campos.Add(new CampoInstrucaoSQL("PDV_ID", caixa.NumeroPDV));
                    campos.Add(new CampoInstrucaoSQL("DAT_HOR_CRIACAO", caixa.DataHoraAberturaCPU, true, true));
                    campos.Add(new CampoInstrucaoSQL("APENAS_TRANSF", caixa.ApenasTransferencia ? "S" : "N", true));
                }
                // CFWIN_ID is set on creation and on takeover. Either way, later passes then see a
                // non-zero link and no longer treat the row as created by the sale exit.
                if (!registroCaixaExiste || caixaFoiCriadoPelaSaidaDeVenda)
                {
                    campos.Add(new CampoInstrucaoSQL("CFWIN_ID", caixa.Id));
                }

                short statusCaixa = 0;
                // Any local status other than Aberto is written as closed in the back office.
                if (caixa.Status == TiposStatusCaixa.Aberto)  // está abrindo o caixa
                {
                    statusCaixa = (short)TiposStatusCaixaPFWin.EmAberto;
                    // A register opened at 08:15 produces the text "CPU: 08:15".
                    campos.Add(new CampoInstrucaoSQL("HORA_ABERTURA", String.Format("CPU: {0:HH:mm}", caixa.DataHoraAberturaCPU)));
                }
                else // está fechando o caixa
                {
                    statusCaixa = (short)TiposStatusCaixaPFWin.Fechado;
                    // Both the CPU and ECF closing times go into one text field, for example "CPU:
                    // 18:02 / ECF: 18:03".
                    campos.Add(new CampoInstrucaoSQL("HORA_FECHAMENTO", String.Format("CPU: {0:HH:mm} / ECF: {1:HH:mm}", caixa.DataHoraFechamentoCPU, caixa.DataHoraFechamentoECF)));
                    campos.Add(new CampoInstrucaoSQL("DATA_HORA_FECHADO_NO_CAIXA", caixa.DataHoraFechamentoCPU, true, true));
                }
                campos.Add(new CampoInstrucaoSQL("STATUS", statusCaixa));
                // The observation is passed through SubstringEx with a limit of 20 before being
                // sent.
                campos.Add(new CampoInstrucaoSQL("OBS", Util.SubstringEx(caixa.Observacao, 20), true));

                if (registroCaixaExiste)  // UPDATE
                {
                    // The UPDATE reuses the same WHERE clause that located the row, so it hits the
                    // row that was read above.
                    comandosSQL.Add(obterComandoSQL(nomeTabela, campos, TiposComandoSQL.Atualizar, condicao));
                }
                else   // INSERT
                {
                    comandosSQL.Add(obterComandoSQL(nomeTabela, campos, TiposComandoSQL.Inserir));
                }
            }

            // valida se deve replicar os encerrantes do turno
            List<ControleReplicacaoEncerranteBicoTurno> listaEncerrantesParaReplicar = new List<ControleReplicacaoEncerranteBicoTurno>();
            // Starts false. It becomes true only when the register has readings and one of the two
            // branches below allows them.
            bool replicarEncerrantes = false;
            // Readings are considered only when the register has any. Otherwise only a log line is
            // written.
            if (!Util.IsNullOrEmpty(caixa.EncerrantesTurno))
            {
                if (caixaEstaFechando) // caixa fechando!
                {
                    replicarEncerrantes = true;
                    if (caixaEstaFechando || Sistema.GerarLogsAdicionais)
                        Util.GerarLog(TiposLog.Replicadora, "Esse caixa POSSUI encerrantes que serão replicados agora");
                }
                else if (!registroCaixaExiste || statusCaixaPFWin == (short)TiposStatusCaixaPFWin.EmAberto || caixaFoiCriadoPelaSaidaDeVenda) // caixa está aberto!
                {
                    replicarEncerrantes = true;
                    if (caixaEstaFechando || Sistema.GerarLogsAdicionais)
                        Util.GerarLog(TiposLog.Replicadora, "Esse caixa POSSUI encerrantes que serão replicados agora");
                }
                else
                {
                    if (caixaEstaFechando || Sistema.GerarLogsAdicionais)
                        Util.GerarLog(TiposLog.Replicadora, "Esse caixa POSSUI encerrantes que NÃO serão replicados agora, devido ao status desse caixa no PFWin: " + statusCaixaPFWin.ToString());
                }
            }
            else if (caixaEstaFechando || Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Replicadora, "Esse caixa NÃO possui encerrantes para serem replicados");

            // monta encerrantes do caixa
            if (replicarEncerrantes)
            {
                // para cada encerrante...
                foreach (EncerranteTurno entidadeEncerranteTurno in caixa.EncerrantesTurno)
                {
                    // encerranteBicoManutId links the reading to the MANUT_BICO row written below.
                    // encerranteBicoFechamentoId holds the MOVIMENTO_ENC id when a previous pass
                    // recorded one. Both start at 0, meaning none.
                    int encerranteBicoManutId = 0;
                    int encerranteBicoFechamentoId = 0;

                    // verifica se encerrante já foi replicado anteriormente
                    if (Replicador.ListaControleReplicacaoEncerranteBico.ContainsKey(entidadeEncerranteTurno.Id))
                    {
                        // Importante: primeiro testa se o encerrante não foi replicado e nem manutenido desde a última replicação...
                        //             ...se negativo, então aborta a replicação do encerrante
                        if (Replicador.ListaControleReplicacaoEncerranteBico[entidadeEncerranteTurno.Id].UltimoEncerranteReplicado == entidadeEncerranteTurno.EncerranteFinal
                                                                                     && Replicador.ListaControleReplicacaoEncerranteBico[entidadeEncerranteTurno.Id].QtdAfericao == entidadeEncerranteTurno.Afericao
                                                                                     && Replicador.ListaControleReplicacaoEncerranteBico[entidadeEncerranteTurno.Id].QtdConsumo == entidadeEncerranteTurno.Consumo
                                                                                     && Replicador.ListaControleReplicacaoEncerranteBico[entidadeEncerranteTurno.Id].DataHoraUltimaAlteracaoManutencaoBico == this.obterDataHoraUltimaAlteracaoManutencoesBico(entidadeEncerranteTurno.ManutencoesBico))
                        {
                            // An unchanged reading is skipped either way. The log line is written
                            // only when the register is closing or extra logging is on.
                            if (!caixaEstaFechando && !Sistema.GerarLogsAdicionais)
                                continue; // aborta a replicação desse encerrante

                            // The final reading is logged with three decimals, for example
                            // 12345.678.
                            Util.GerarLog(TiposLog.Replicadora, "Abortando replicação do encerrante ID = " + entidadeEncerranteTurno.Id.ToString() + ", pois o encerrante não mudou desde a última replicação (" + entidadeEncerranteTurno.EncerranteFinal.ToString("0.000") + ")");
                            continue;
                        }
                        // recupera a referência do encerrante_bico_turno gravado anteriormente no PFWin
                        encerranteBicoFechamentoId = Replicador.ListaControleReplicacaoEncerranteBico[entidadeEncerranteTurno.Id].IdEncerrantePFWin;
                    }

                    // replica manutenções do bico
                    if (!Util.IsNullOrEmpty(entidadeEncerranteTurno.ManutencoesBico))
                    {
                        // Because of the break statements below, at most one maintenance per
                        // reading is processed: the first one the set yields.
                        foreach (ManutencaoBico entidadeManutencaoBico in entidadeEncerranteTurno.ManutencoesBico)
                        {
                            // replica manutenção do bico
                            nomeTabela = "MANUT_BICO";
                            // The maintenance row is matched by nozzle, movement date, shift and
                            // company. A second maintenance on the same nozzle and shift would
                            // match the same row.
                            condicao = String.Format("WHERE BICO_ID={0} AND DAT_MOVIMENTO='{1:yyyy-MM-dd}' AND TURNO_ID={2} AND EMPRESA_ID={3}", entidadeManutencaoBico.Bico.Id, entidadeManutencaoBico.DataMovimento, entidadeManutencaoBico.Turno, Replicador.RegistroConexaoAtual.IdEmpresa);
                            comandoSQL = String.Format("SELECT FIRST 1 MANUT_BICO_ID FROM {0} {1}", nomeTabela, condicao);

                            // verifica se já existe registro da MANUT_BICO no PFWin
                            DataSet dsConsultaTemp = Replicador.ComunicacaoRetaguarda.ObterDados(comandoSQL);
                            int idManutencao = 0;
                            bool manutencaoJaExiste = false;
                            // Missing data, a NULL or a zero id all leave manutencaoJaExiste
                            // false, and a new id is then requested.
                            if (!Util.IsEmpty(dsConsultaTemp) && !Util.IsEmpty(dsConsultaTemp.Tables[0]))
                            {
                                idManutencao = dsConsultaTemp.Tables[0].Rows[0].Field<int?>(0).GetValueOrDefault();
                                manutencaoJaExiste = idManutencao > 0;
                            }
                            if (!manutencaoJaExiste)
                            {
                                // The new id is requested from the back office before the INSERT
                                // text is built, because MANUT_BICO_ID is sent as an explicit
                                // column.
                                idManutencao = Replicador.ComunicacaoRetaguarda.ObterProximoIdTabela(nomeTabela);
                            }

                            // armazena referência para o registro da intevenção do encerrante no PFWin
                            encerranteBicoManutId = idManutencao;

                            // campos is reused from the register step. Clearing it here keeps
                            // register columns out of the maintenance statement, which is safe
                            // because the register statement was already added to comandosSQL.
                            campos.Clear();
                            campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
                            campos.Add(new CampoInstrucaoSQL("MANUT_BICO_ID", idManutencao));
                            campos.Add(new CampoInstrucaoSQL("BICO_ID", entidadeManutencaoBico.Bico.Id));
                            campos.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO", entidadeManutencaoBico.DataMovimento, true));
                            campos.Add(new CampoInstrucaoSQL("TURNO_ID", entidadeManutencaoBico.Turno));
                            campos.Add(new CampoInstrucaoSQL("ENC_ANTERIOR_LTS", entidadeManutencaoBico.EncerranteAnterior));
                            campos.Add(new CampoInstrucaoSQL("ENC_NOVO_LTS", entidadeManutencaoBico.EncerrantePosterior));
                            // Optional columns are sent only when they hold a value. On UPDATE an
                            // existing back-office value is kept rather than overwritten with an
                            // empty one.
                            if (entidadeManutencaoBico.NumeroIntervencao > 0)
                                campos.Add(new CampoInstrucaoSQL("NUM_INTERVENCAO", entidadeManutencaoBico.NumeroIntervencao));
                            if (!Util.IsNullOrTrimEmpty(entidadeManutencaoBico.Motivo))
                                campos.Add(new CampoInstrucaoSQL("MOTIVO_INTERVENCAO", Util.SubstringEx(entidadeManutencaoBico.Motivo, 50), true));
                            if (!Util.IsNullOrTrimEmpty(entidadeManutencaoBico.NomeTecnico))
                                campos.Add(new CampoInstrucaoSQL("NOME_INTERVENTOR", Util.SubstringEx(entidadeManutencaoBico.NomeTecnico, 30), true));
                            // Only the digits of CNPJ and CPF are sent. A value with no digits at
                            // all leaves the column out.
                            if (Util.ObterApenasNumeros(entidadeManutencaoBico.CNPJ_Empresa).Length > 0)
                                campos.Add(new CampoInstrucaoSQL("CNPJ_INTERVENTORA", Util.ObterApenasNumeros(entidadeManutencaoBico.CNPJ_Empresa), true));
                            if (Util.ObterApenasNumeros(entidadeManutencaoBico.CPF_Tecnico).Length > 0)
                                campos.Add(new CampoInstrucaoSQL("CPF_TECNICO", Util.ObterApenasNumeros(entidadeManutencaoBico.CPF_Tecnico), true));

                            if (manutencaoJaExiste)  // UPDATE
                            {
                                comandosSQL.Add(obterComandoSQL(nomeTabela, campos, TiposComandoSQL.Atualizar, condicao));
                            }
                            else   // INSERT
                            {
                                comandosSQL.Add(obterComandoSQL(nomeTabela, campos, TiposComandoSQL.Inserir));
                            }

                            // precisa replicar lacre aplicado?
                            if (!Util.IsNullOrTrimEmpty(entidadeManutencaoBico.NumeroLacreAplicado) && entidadeManutencaoBico.Bico.Bomba != null && entidadeManutencaoBico.Bico.Bomba.Id > 0)
                            {
                                // Verifica se precisa replicar dados para a tabela LACRE_BOMBA
                                nomeTabela = "LACRE_BOMBA";
                                // Single quotes in the seal number are doubled so the value stays
                                // inside the SQL string literal, for example A'1 becomes 'A''1'.
                                condicao = String.Format("WHERE NUM_LACRE='{0}' AND EMPRESA_ID={1}", entidadeManutencaoBico.NumeroLacreAplicado.Replace("'", "''"), Replicador.RegistroConexaoAtual.IdEmpresa); 
                                comandoSQL = String.Format("SELECT FIRST 1 LACRE_BOMBA_ID FROM {0} {1}", nomeTabela, condicao);
                                dsConsultaTemp = Replicador.ComunicacaoRetaguarda.ObterDados(comandoSQL);
                                // replica somente se o número de lacre não estiver presente na tabela do PFWin!
                                if (!Util.IsEmpty(dsConsultaTemp) && !Util.IsEmpty(dsConsultaTemp.Tables[0]) &&
                                    !Util.IsNullOrEmpty(dsConsultaTemp.Tables[0].Rows) && dsConsultaTemp.Tables[0].Rows[0].Field<int?>(0).GetValueOrDefault() > 0)  // se existe o lacre na tabela, então NÃO deve fazer replicação dos dados
                                {
                                    // An existing seal ends the maintenance loop here. The
                                    // MANUT_BICO statement has already been queued, so only the
                                    // seal insert is skipped.
                                    break;
                                }
                                // obtém próximo ID do lacre
                                int idLacre = Replicador.ComunicacaoRetaguarda.ObterProximoIdTabela(nomeTabela);
                                // monta INSERT
                                campos.Clear();
                                campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
                                campos.Add(new CampoInstrucaoSQL("LACRE_BOMBA_ID", idLacre));
                                campos.Add(new CampoInstrucaoSQL("DAT_LACRACAO", entidadeManutencaoBico.DataHora, true, false));
                                campos.Add(new CampoInstrucaoSQL("BOMBA_ID", entidadeManutencaoBico.Bico.Bomba.Id));
                                campos.Add(new CampoInstrucaoSQL("TURNO_ID", entidadeManutencaoBico.Turno));
                                campos.Add(new CampoInstrucaoSQL("NUM_LACRE", entidadeManutencaoBico.NumeroLacreAplicado));

                                comandosSQL.Add(obterComandoSQL(nomeTabela, campos, TiposComandoSQL.Inserir));
                            }
                            // The loop always stops after its first maintenance, whether or not a
                            // seal was written.
                            break;
                        }
                    }

                    // replica encerrante
                    nomeTabela = "MOVIMENTO_ENC";
                    // From here registroCaixaExiste is reused to mean that the MOVIMENTO_ENC row
                    // exists, not the register row. The register-related flags used later are
                    // caixaEstaFechando and caixaFoiCriadoPelaSaidaDeVenda only.
                    if (encerranteBicoFechamentoId > 0)
                    {
                        // ok, o encerrante já existe nessa tabela
                        if (caixaEstaFechando || Sistema.GerarLogsAdicionais)
                            Util.GerarLog(TiposLog.Replicadora, String.Format("O encerrante com ID={0} no CFWin (DataMov:{1:dd/MM/yyyy} - Turno:{2} - Bico:{3} / Combust:{4} / Tanque:{5}) corresponde ao MOVIMENTO_ENC_ID={6} no PFWin", 
                                                                                                              entidadeEncerranteTurno.Id, entidadeEncerranteTurno.DataMovimento, entidadeEncerranteTurno.Turno, entidadeEncerranteTurno.Bico.Id, entidadeEncerranteTurno.Combustivel.Id, entidadeEncerranteTurno.Tanque.Id, encerranteBicoFechamentoId)); 
                        // With a known id, the UPDATE is keyed by company and MOVIMENTO_ENC_ID
                        // alone.
                        condicao = String.Format("WHERE EMPRESA_ID={0} AND MOVIMENTO_ENC_ID={1}", Replicador.RegistroConexaoAtual.IdEmpresa, encerranteBicoFechamentoId);
                        registroCaixaExiste = true;
                    }
                    else
                    {
                        // verifica se é update ou insert
                        condicao = String.Format("WHERE BICO_ID={0} AND COMBUSTIVEL_ID={1} AND TANQUE_ID={2} AND DAT_MOVIMENTO='{3:yyyy-MM-dd}' AND TURNO_ID={4} AND EMPRESA_ID={5}", entidadeEncerranteTurno.Bico.Id, entidadeEncerranteTurno.Combustivel.Id, entidadeEncerranteTurno.Tanque.Id, entidadeEncerranteTurno.DataMovimento, entidadeEncerranteTurno.Turno, Replicador.RegistroConexaoAtual.IdEmpresa); 
                        // With no stored id, the row is found by nozzle, fuel, tank, date, shift
                        // and company. This happens on the first pass and on any pass after an
                        // INSERT, because an INSERT stores id 0.
                        comandoSQL = String.Format("SELECT FIRST 1 MOVIMENTO_ENC_ID FROM {0} {1}", nomeTabela, condicao);
                        if (caixaEstaFechando || Sistema.GerarLogsAdicionais)
                            Util.GerarLog(TiposLog.Replicadora, "Verificando existência de encerrante no PFWIN: " + comandoSQL);
                        dsConsulta = Replicador.ComunicacaoRetaguarda.ObterDados(comandoSQL);
                        registroCaixaExiste = !Util.IsEmpty(dsConsulta) && !Util.IsEmpty(dsConsulta.Tables[0]) && dsConsulta.Tables[0].Rows[0].Field<int?>(0).GetValueOrDefault() > 0;
                        if (caixaEstaFechando || Sistema.GerarLogsAdicionais)
                            Util.GerarLog(TiposLog.Replicadora, "O encerrante " + (registroCaixaExiste ? "FOI" : "NÃO FOI") + " encontrado no PFWIN");
                        // A found row's id is kept so the control entry below records it, and
                        // later passes can use the direct id path.
                        if (registroCaixaExiste)
                            encerranteBicoFechamentoId = dsConsulta.Tables[0].Rows[0].Field<int?>(0).GetValueOrDefault();
                    }

                    campos.Clear();
                    // As with the register, key columns are sent only when the row is created.
                    if (!registroCaixaExiste)  // campos preenchidos somente na criação do encerrante
                    {
                        campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
                        campos.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO", entidadeEncerranteTurno.DataMovimento, true));
                        campos.Add(new CampoInstrucaoSQL("TURNO_ID", entidadeEncerranteTurno.Turno));
                        campos.Add(new CampoInstrucaoSQL("BICO_ID", entidadeEncerranteTurno.Bico.Id));
                        campos.Add(new CampoInstrucaoSQL("TANQUE_ID", entidadeEncerranteTurno.Tanque.Id));
                        campos.Add(new CampoInstrucaoSQL("COMBUSTIVEL_ID", entidadeEncerranteTurno.Combustivel.Id));
                    }
                    // These values are sent on every INSERT and UPDATE. ENC_FECHAMENTO_VAL is
                    // always sent as 0.
                    campos.Add(new CampoInstrucaoSQL("ENC_FECHAMENTO_LTS", entidadeEncerranteTurno.EncerranteFinal));
                    campos.Add(new CampoInstrucaoSQL("ENC_FECHAMENTO_VAL", 0));
                    campos.Add(new CampoInstrucaoSQL("PRECISAO_ENC", Util.SubstringEx(entidadeEncerranteTurno.Bico.PrecisaoEncerrante, 4), true));
                    campos.Add(new CampoInstrucaoSQL("QTD_AFERICAO", entidadeEncerranteTurno.Afericao));
                    campos.Add(new CampoInstrucaoSQL("TIPO_VENDA_ID", entidadeEncerranteTurno.TipoPreco));
                    // The maintenance link is added only when a MANUT_BICO row was queued for this
                    // reading. Otherwise any existing link is left as it is.
                    if (encerranteBicoManutId > 0)
                        campos.Add(new CampoInstrucaoSQL("MANUT_BICO_ID", encerranteBicoManutId));

                    if (registroCaixaExiste)  // UPDATE
                    {
                        comandoSQL = obterComandoSQL(nomeTabela, campos, TiposComandoSQL.Atualizar, condicao);
                    }
                    else   // INSERT
                    {
                        comandoSQL = obterComandoSQL(nomeTabela, campos, TiposComandoSQL.Inserir);
                    }
                    if (caixaEstaFechando || Sistema.GerarLogsAdicionais)
                        Util.GerarLog(TiposLog.Replicadora, "Comando de atualização do encerrante: " + comandoSQL);
                    // The full command text is logged above before being queued, which helps trace
                    // which statement a reading produced.
                    comandosSQL.Add(comandoSQL);

                    // These are the same four values the skip check compares. Only after the batch
                    // runs is the entry stored, so a reading sent in this batch is skipped next
                    // time unless one of them changes.
                    listaEncerrantesParaReplicar.Add(new ControleReplicacaoEncerranteBicoTurno()
                    {
                        IdEncerranteCFWin = entidadeEncerranteTurno.Id,
                        IdEncerrantePFWin = encerranteBicoFechamentoId,
                        UltimoEncerranteReplicado = entidadeEncerranteTurno.EncerranteFinal,
                        QtdAfericao = entidadeEncerranteTurno.Afericao,
                        QtdConsumo = entidadeEncerranteTurno.Consumo,
                        DataHoraUltimaAlteracaoManutencaoBico = this.obterDataHoraUltimaAlteracaoManutencoesBico(entidadeEncerranteTurno.ManutencoesBico)
                    }); // adiciona o encerrante na lista de encerrantes replicados da RetaguardaCaixa
                }
            }

            // replica totalizadores de cartões POS
            if (caixaEstaFechando)
            {
                // Card totals are added only at closing. The list is passed by reference and
                // appended to, so these INSERTs run in the same batch as the register and
                // readings.
                this.replicarTotaisPgtosPOSCaixaConsolidados(caixa, ref comandosSQL);
            }

            // executa comandos de inserção/atualização do caixa e encerrantes de bico
            if (comandosSQL.Count > 0)
            {
                // All queued statements go to the back office in one call. If this call throws,
                // the dictionary update below does not run, and the readings are treated as
                // changed on the next pass.
                Replicador.ComunicacaoRetaguarda.ExecutarComandosTransacionados(comandosSQL);
                if (caixaEstaFechando || Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Replicadora, "Comandos de atualização de caixa e de encerrantes executados com sucesso!");
            }
            else if (caixaEstaFechando || Sistema.GerarLogsAdicionais)
            {
                Util.GerarLog(TiposLog.Replicadora, "Nenhum comando de atualização de caixa ou de encerrantes foi necessário");
            }

            // atualiza lista de ControleReplicacaoEncerranteBicoTurno
            foreach (ControleReplicacaoEncerranteBicoTurno controleReplicacaoEncerrante in listaEncerrantesParaReplicar)
            {
                if (Replicador.ListaControleReplicacaoEncerranteBico.ContainsKey(controleReplicacaoEncerrante.IdEncerranteCFWin))
                {
                    Replicador.ListaControleReplicacaoEncerranteBico[controleReplicacaoEncerrante.IdEncerranteCFWin] = controleReplicacaoEncerrante;
                }
                else
                {
                    Replicador.ListaControleReplicacaoEncerranteBico.Add(controleReplicacaoEncerrante.IdEncerranteCFWin, controleReplicacaoEncerrante);
                }
            }
        }

        /// <summary>
        /// Replica os totais de pagamentos em cartão POS utilizados no caixa
        /// </summary>
        private void replicarTotaisPgtosPOSCaixaConsolidados(Caixa caixa, ref List<string> comandosSQL)
        {
            // Totals are read through the local NHibernate session. Only cards with a total value
            // above zero for this register are included.
            IList<TotalPagamentosCartaoTurno> listaTotalPagamentosCartaoTurno = Replicador.Caixa.Sessao.QueryOver<TotalPagamentosCartaoTurno>().Where(x => x.Caixa.Id == caixa.Id && x.ValorTotalPagamentos > 0).List();
            // No qualifying card totals means no MOVIMENTO_CARTAO statements and no id request.
            if (Util.IsNullOrEmpty(listaTotalPagamentosCartaoTurno))
            {
                return;
            }

            string nomeTabela = "MOVIMENTO_CARTAO";
            // One id request covers every row. The code treats the returned value as the last id
            // of a block that is as long as the list.
            int idRegistro = Replicador.ComunicacaoRetaguarda.ObterProximoIdTabela(nomeTabela, listaTotalPagamentosCartaoTurno.Count);
            // Moves back to the first id of that block. For 3 totals and a returned 105, this
            // gives 103, and the rows then get 103, 104 and 105.
            idRegistro -= listaTotalPagamentosCartaoTurno.Count - 1;
            List<CampoInstrucaoSQL> campos = new List<CampoInstrucaoSQL>();
            foreach (TotalPagamentosCartaoTurno totalPagamentosCartao in listaTotalPagamentosCartaoTurno)
            {
                campos.Clear();
                campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
                // The post-increment gives each row the next id in the block and keeps the order
                // of the list.
                campos.Add(new CampoInstrucaoSQL("MOVIMENTO_CARTAO_ID", idRegistro++));
                campos.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO", caixa.DataMovimento, true));
                // Shift and PDV are cast to int before being added, unlike in the FECHAMENTO_CAIXA
                // step.
                campos.Add(new CampoInstrucaoSQL("TURNO_ID", (int)caixa.Turno));
                campos.Add(new CampoInstrucaoSQL("PDV_ID", (int)caixa.NumeroPDV));
                campos.Add(new CampoInstrucaoSQL("DATAEMISSAO", caixa.DataMovimento, true));
                campos.Add(new CampoInstrucaoSQL("TIPO", "2"));
                campos.Add(new CampoInstrucaoSQL("CARTAO_ID", totalPagamentosCartao.Cartao.Id));
                campos.Add(new CampoInstrucaoSQL("QTD", totalPagamentosCartao.QuantidadePagamentos));
                campos.Add(new CampoInstrucaoSQL("VAL_CARTAO", totalPagamentosCartao.ValorTotalPagamentos));
                // The note carries the payment count, for example "Movimento POS consolidado -
                // Qtde: 7", and is passed through SubstringEx with a limit of 50.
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

                // Card totals are always inserted, never updated. A closing register that is sent
                // again adds a new block of rows.
                comandosSQL.Add(obterComandoSQL(nomeTabela, campos, TiposComandoSQL.Inserir));
            }
        }

        /// <summary>
        /// Returns the latest DataHoraUltimaAlteracao among a reading's maintenances. It is used
        /// both to build the control entry and to compare against it, so an added or edited
        /// maintenance makes the reading count as changed.
        /// </summary>
        private DateTime obterDataHoraUltimaAlteracaoManutencoesBico(Iesi.Collections.Generic.ISet<ManutencaoBico> manutencoes)
        {
            // DateTime.MinValue stands for "no maintenances", so two passes without maintenances
            // compare equal.
            DateTime dataHoraUltimaAlteracao = DateTime.MinValue;
            if (!Util.IsNullOrEmpty(manutencoes))
            {
                // Sorting in descending order and taking the first item gives the maximum value. A
                // set with two maintenances at 10:00 and 14:30 yields 14:30.
                dataHoraUltimaAlteracao = manutencoes.OrderByDescending(m => m.DataHoraUltimaAlteracao).Select(m => m.DataHoraUltimaAlteracao).FirstOrDefault();
            }
            return dataHoraUltimaAlteracao;
        }
    }
}
