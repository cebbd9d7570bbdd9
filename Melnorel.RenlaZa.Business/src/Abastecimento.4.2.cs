/*
 * Builds, adjusts and saves the per-nozzle meter readings (opening and closing) used when a cash
 * register closes its shift. The opening readings come from the latest closed register of the same
 * coverage before this date and shift, or from rows with no register when there is none. The
 * closing readings are then matched with rows already saved for the same date and shift.
 * Calibrations, own consumption or losses, and nozzle maintenance are then applied to each
 * reading, and the closing value changes only on editable nozzles whose reading was not loaded
 * from the database. Saving compares the list with the stored rows and runs every queued command
 * in one transaction. A unique-index error causes at most one retry. Every query goes through the
 * shared Sistema.Sessao, so cache and session state carry over between these calls.
 */
using Melnorel.RenlaZa.Data;
using Enuns = Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.ComunicacaoPFSOA;

namespace Melnorel.RenlaZa.Business
{
    public partial class Abastecimento
    {      
        #region Fechamento de turno

        /// <summary>
        /// Chooses between two paths on DAO.LazyLoad. With lazy loading, the rows already saved for
        /// the current shift are loaded first and passed to tratarUltimoEncerranteTurno. Otherwise
        /// null is passed and the saved rows are overlaid afterwards. Both paths then run
        /// calibration, consumption and maintenance in that order. Each of those steps checks
        /// EncerranteFinalRecuperadoBanco, so a step that sets that flag must run before them.
        /// </summary>
        private static List<EncerranteTurno> obterEncerrantesAberturaFechamento(Data.Caixa caixa, List<UltimoEncerranteBico> ultimosEncerrantesAutomacao)
        {
            List<EncerranteTurno> encerrantesAberturaFechamento = null;

            if (DAO.LazyLoad)
            {
                List<EncerranteTurno> encerrantesTurnoAnterior = recuperarEncerrantesTurnoAnterior(caixa);
                encerrantesAberturaFechamento = recuperarEncerrantesTurnoAtual(caixa);

                encerrantesAberturaFechamento = tratarUltimoEncerranteTurno(encerrantesTurnoAnterior, encerrantesAberturaFechamento, Bico.RecuperarTodos(false, false), caixa, ultimosEncerrantesAutomacao);

                // Worked order for an editable nozzle that was not recovered from the database:
                // closing 1000.000 plus calibration 2.500 gives 1002.500, plus consumption 1.000
                // gives 1003.500, minus a maintenance variation of 0.500 gives 1003.000. Each step
                // rounds to three decimals.
                encerrantesAberturaFechamento = tratarAfericaoEncerranteTurno(caixa, encerrantesAberturaFechamento);
                encerrantesAberturaFechamento = tratarPerdaConsumoEncerranteTurno(caixa, encerrantesAberturaFechamento);
                encerrantesAberturaFechamento = tratarManutencaoBicoEncerranteTurno(encerrantesAberturaFechamento);
            }
            else
            {
                // The opening readings are loaded the same way on both paths. Only the source of
                // the current shift's saved rows differs.
                List<EncerranteTurno> encerrantesTurnoAnterior = recuperarEncerrantesTurnoAnterior(caixa);
                encerrantesAberturaFechamento = tratarUltimoEncerranteTurno(encerrantesTurnoAnterior, null, Bico.RecuperarTodos(false, false), caixa, ultimosEncerrantesAutomacao);

                // Overlays saved Ids and, for editable nozzles, saved closing readings. It marks
                // every reading with a saved row as recovered, so the later steps no longer change
                // its EncerranteFinal.
                encerrantesAberturaFechamento = tratarEncerrantesFinalTurnoAtual(caixa, encerrantesAberturaFechamento);
                encerrantesAberturaFechamento = tratarAfericaoEncerranteTurno(caixa, encerrantesAberturaFechamento);
                encerrantesAberturaFechamento = tratarPerdaConsumoEncerranteTurno(caixa, encerrantesAberturaFechamento);
                encerrantesAberturaFechamento = tratarManutencaoBicoEncerranteTurno(encerrantesAberturaFechamento);
            }
            return encerrantesAberturaFechamento;
        }

        /// <summary>
        /// Recupera a última leitura do encerrante dos bicos na abertura (turno anterior) e no fechamento (turno atual)
        /// </summary>
        private static List<EncerranteTurno> recuperarEncerrantesTurnoAtual(Data.Caixa caixa)
        {
            // Filters only by the register's movement date and shift, not by the register itself.
            // Rows written by any register of that date and shift are returned, including rows
            // with no register. The result is an empty list when nothing matches.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<EncerranteTurno>();

            criteria.Add(Restrictions.Eq("DataMovimento", caixa.DataMovimento));
            criteria.Add(Restrictions.Eq("Turno", caixa.Turno));

            return criteria.List<EncerranteTurno>().ToList();
        }

        /// <summary>
        /// Applies only when the reading holds maintenances. The last element of ManutencoesBico is
        /// taken as the latest maintenance. If no automation reading arrived after that time, the
        /// user is asked whether any fueling happened after the maintenance.
        /// </summary>
        private static void verificarEncerranteFechamentoTurno_OrigemManutencaoBico(EncerranteTurno et, UltimoEncerranteBico ultimoEncerranteBico)
        {
            if (Util.IsNullOrEmpty(et.ManutencoesBico))
            {
                return;
            }
            DateTime dataHoraUltimaManutencaoBico = et.ManutencoesBico.ElementAt(et.ManutencoesBico.Count - 1).DataHora;
            // A missing last reading is handled as if it were older than the maintenance, so the
            // question is still asked.
            if (ultimoEncerranteBico == null || ultimoEncerranteBico.DataHoraUltimoEncerrante < dataHoraUltimaManutencaoBico)
            {
                bool houveAbastecimentoAposManutencaoBico = Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao($"{et.Bico.BicoFormatado} - {et.Bico.Tanque.Combustivel.Descricao}" +
                                                                                                        $"\r\n\r\nEsse bico sofreu manutenção neste turno." +
                                                                                                        $"\r\nFoi realizado algum abastecimento nesse bico após a manutenção?"
                                                                                                        , Enuns.TiposMensagem.Pergunta);
                Util.GerarLog(TiposLog.Interno, "Perguntou ao usuário se houve algum abastecimento no bico " + et.Bico.BicoFormatado + " após a manutenção. A resposta foi " + (houveAbastecimentoAposManutencaoBico? "SIM" : "NÃO"));

                // On "no", the closing reading becomes the meter value recorded after that
                // maintenance, so fuelings dispensed before it are not counted twice.
                if (!houveAbastecimentoAposManutencaoBico)
                {
                    et.EncerranteFinal = et.ManutencoesBico.ElementAt(et.ManutencoesBico.Count - 1).EncerrantePosterior;
                }
            }
        }



        /// <summary>
        /// Writes the shift's readings by matching each item to a stored row through Bico.Id. The
        /// attempt is repeated only after a unique-index error outside replication, so there are at
        /// most two attempts. The processandoReplicacao parameter only selects the log type. The
        /// replication checks inside read Data.CacheDados.ProcessandoReplicacaoDados instead. When
        /// atualizarUltimoEncerranteTodosBicos is true, every matched row is updated even if
        /// nothing changed.
        /// </summary>
        private static void salvarEncerrantesParciaisTurnoAtual(Data.Caixa caixa, List<EncerranteTurno> encerrantesTurno, bool processandoReplicacao, bool atualizarUltimoEncerranteTodosBicos)
        {
            TiposLog tipoLogBd = processandoReplicacao ? TiposLog.ReplicarDados : TiposLog.Interno;

            bool processarNovamente = false;
            bool ignorarErro = false;
            int tentativas = 0;

            do
            {
                tentativas += 1;
                processarNovamente = false;
                ignorarErro = false;
                try
                {
                    //Deve limpar o cache quando executa em uma nova tentativa, para não utilizar os objetos inválidos.
                    if (tentativas > 1)
                    {
                        // On the retry, the session is cleared and the Ids are reset, so nothing
                        // from the failed attempt is reused. Items found again in the fresh query
                        // are updated through the reloaded rows, and items not found are queued as
                        // new.
                        Sistema.Sessao.Clear();
                        foreach (EncerranteTurno et in encerrantesTurno)
                        {
                            et.Id = 0;
                        }
                    }
                    //recupera os parciais salvos no turno
                    List<EncerranteTurno> listaEncerrantesTurno = recuperarEncerrantesTurnoAtual(caixa);

                    var comandos = new List<ComandoBD>();
                    bool adicionarEncerrantes = false;

                    // Each item matches at most one stored row, because every matching path ends
                    // in break. An item with no stored row for its nozzle falls through to the
                    // insert branch.
                    foreach (EncerranteTurno eTurno in encerrantesTurno)
                    {
                        //atualiza os já encontrados
                        bool encontrou = false;

                        if (listaEncerrantesTurno != null && listaEncerrantesTurno.Count > 0)
                        {
                            foreach (EncerranteTurno eTurnoBD in listaEncerrantesTurno)
                            {
                                if (eTurno.Bico.Id == eTurnoBD.Bico.Id)
                                {
                                    // A changed closing value first queues the fuel-stock movement
                                    // update. This happens even when the row update is later
                                    // skipped by the check below.
                                    if (eTurno.EncerranteFinal != eTurnoBD.EncerranteFinal)
                                    {
                                        EstoqueTanqueCombustivel.PrepararComandoAtualizacaoMovimentoCombustivel_Encerrante(ref comandos, eTurno);
                                    }

                                    encontrou = true;
                                    // Skips an unchanged row that already belongs to a register,
                                    // unless the caller asked to refresh every nozzle. Changes in
                                    // calibration, consumption or last automation fueling Id still
                                    // force the update.
                                    if (!atualizarUltimoEncerranteTodosBicos && eTurno.EncerranteFinal == eTurnoBD.EncerranteFinal && eTurno.Afericao == eTurnoBD.Afericao && eTurno.Consumo == eTurnoBD.Consumo && eTurno.IdUltimoAbastecimentoRecebidoAutomacao == eTurnoBD.IdUltimoAbastecimentoRecebidoAutomacao && eTurnoBD.Caixa != null && eTurnoBD.Caixa.Id > 0)
                                    {
                                        break;
                                    }

                                    // A row saved without a register is attached to
                                    // Sistema.UltimoCaixa only outside replication and only on the
                                    // PDV responsible for closing the readings. Otherwise it stays
                                    // without a register.
                                    if (eTurnoBD.Caixa == null || eTurnoBD.Caixa.Id <= 0)
                                    {
                                        if (!Data.CacheDados.ProcessandoReplicacaoDados && PDV.VerificarPDVResponsavelFechamentoEncerrantes())
                                        {
                                            eTurnoBD.Caixa = Sistema.UltimoCaixa;
                                        }
                                    }

                                    // The values are copied onto the row loaded by the session,
                                    // and that row is the one updated. This avoids attaching a
                                    // second instance with the same identity.
                                    eTurnoBD.EncerranteFinal = eTurno.EncerranteFinal;
                                    eTurnoBD.Afericao = eTurno.Afericao;
                                    eTurnoBD.Consumo = eTurno.Consumo;
                                    eTurnoBD.IdUltimoAbastecimentoRecebidoAutomacao = eTurno.IdUltimoAbastecimentoRecebidoAutomacao;

                                    comandos.Add(new ComandoBD { TipoComando = TipoComandoBD.Atualizar, Objeto = eTurnoBD });
                                    adicionarEncerrantes = true;

                                    // The last-reading upsert is queued only for nozzles whose
                                    // reading is calculated from fuelings without automation.
                                    // Other nozzles stop after the row update.
                                    if (!Bico.VerificarAtivacaoCalculoEncerranteAbastecimentoSemAutomacaoBicoEspecifico(eTurnoBD.Bico))
                                    {
                                        break;
                                    }
                                    prepararComandoAtualizacaoUltimoEncerranteBico(ref comandos, eTurnoBD.Bico.Id, eTurnoBD.EncerranteFinal);
                                    break;
                                }
                            }
                        }

                        // During replication, new readings are never inserted and are only logged.
                        // Outside replication, the item itself is queued for insert or update.
                        if (!encontrou)
                        {
                            if (Data.CacheDados.ProcessandoReplicacaoDados)
                            {
                                if (Sistema.GerarLogsAdicionais)
                                {
                                    Util.GerarLog(tipoLogBd, "Foi impedida a inclusão de encerrante do bico " + eTurno.Bico.Id + ", pois está executando replicação. O encerrante não pode ser incluído pelo serviço Replicador.");
                                }
                            }
                            else
                            {
                                comandos.Add(new ComandoBD { TipoComando = TipoComandoBD.InserirOuAtualizar, Objeto = eTurno });
                                adicionarEncerrantes = true;

                                if (Bico.VerificarAtivacaoCalculoEncerranteAbastecimentoSemAutomacaoBicoEspecifico(eTurno.Bico))
                                {
                                    prepararComandoAtualizacaoUltimoEncerranteBico(ref comandos, eTurno.Bico.Id, eTurno.EncerranteFinal);
                                }
                            }
                        }
                    }

                    // The commands run only when at least one row was queued. The register's
                    // collection is then replaced by the whole list, unchanged items included, and
                    // it is timestamped. The register command is added last in the same batch.
                    if (adicionarEncerrantes)
                    {
                        if (Sistema.GerarLogsAdicionais)
                        {
                            Util.GerarLog(tipoLogBd, "Salvando novos encerrantes");
                        }
                        caixa.EncerrantesTurno.Clear();
                        caixa.EncerrantesTurno.AddAll(encerrantesTurno);
                        caixa.DataHoraUltimaAtualizacaoEncerrantes = DateTime.Now;
                        comandos.Add(new ComandoBD { TipoComando = TipoComandoBD.InserirOuAtualizar, Objeto = caixa });

                        // All queued commands, including the stock movement and last-reading SQL,
                        // run in one transaction, so a failure leaves none of them applied.
                        DAO.ExecutarComandosTransacionados(comandos);
                    }
                    else
                    {
                        if (Sistema.GerarLogsAdicionais)
                        {
                            Util.GerarLog(tipoLogBd, "Nenhum encerrante foi atualizado");
                        }
                    }
                }
                catch (Exception ex)
                {
                    string mensagemExcecao = Util.GetExceptionDetails(ex);
                    // Only unique-index errors reported by NHibernate ADO or Firebird get special
                    // handling. Any other exception is thrown again at once.
                    if (ex is NHibernate.Exceptions.GenericADOException || ex is FirebirdSql.Data.FirebirdClient.FbException)
                    {
                        if (mensagemExcecao.ToLower().Contains("unique index"))
                        {
                            // During replication, the error is logged and swallowed, and the loop
                            // ends without a retry.
                            if (Data.CacheDados.ProcessandoReplicacaoDados)
                            {
                                // A replicação corrige o encerrante com o executar de novo a carga, e caso o erro acontecer no saveOrUpdate executado abaixo,  
                                // a exceção não vai ser lançada novamente, e os dados da replicação serão salvos com sucesso.
                                ignorarErro = true;
                                Util.GerarLog(tipoLogBd, "ERRO salvando encerrantes: " + mensagemExcecao + ". Ignorando o erro e proseguindo com a replicação de dados!");
                            }
                            else
                            {
                                // Example: the first attempt fails with tentativas 1, so a retry
                                // is set. The second attempt fails with tentativas 2, so the
                                // exception is thrown again.
                                if (tentativas < 2)
                                {
                                    processarNovamente = true;
                                }
                                Util.GerarLog(tipoLogBd, "ERRO salvando encerrantes: " + mensagemExcecao + (processarNovamente ? ". Vai tentar novamente!" : string.Empty));
                            }
                        }
                    }

                    if (!processarNovamente && !ignorarErro)
                    {
                        throw ex;
                    }
                }
            }
            while (processarNovamente);
        }

        /// <summary>
        /// Queues a Firebird UPDATE OR INSERT matched on BICO_ID, which keeps one last-reading row
        /// per nozzle. The reading is written through Util.ToString with "0.000" and '.' as
        /// arguments. The time comes from the database's current_timestamp, not the local clock.
        /// </summary>
        private static void prepararComandoAtualizacaoUltimoEncerranteBico(ref List<ComandoBD> comandos, int bicoId, double encerranteFinal)
        {
            comandos.Add(new ComandoBD(string.Format("UPDATE OR INSERT INTO ULT_ENCERRANTE_BICO (BICO_ID, ENCERRANTE, DATA_HORA_ULTIMO_ENCERRANTE) VALUES ({0}, {1}, current_timestamp) MATCHING (BICO_ID)",
                                   bicoId, Util.ToString(encerranteFinal, "0.000", '.')), TipoComandoBD.ExecutarSQL));
        }

        /// <summary>
        /// Recupera a última leitura do encerrante dos bicos no fechamento dos caixas finalizados do turno anterior. 
        /// </summary>
        private static List<EncerranteTurno> recuperarEncerrantesTurnoAnterior(Data.Caixa caixa)
        {
            // verificar se existe caixa anterior na cobertura
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Caixa>();

            // The previous register must be closed, belong to this coverage and hold readings. It
            // must also be earlier by date, or on the same date with a lower shift.
            criteria.Add(Restrictions.Eq("StatusNumerico", (short)(Enuns.StatusCaixa.Encerrado)));
            criteria.CreateAlias("PDV", "PDV", JoinType.InnerJoin);
            criteria.Add(Restrictions.Eq("PDV.Cobertura.Id", Sistema.NumeroCobertura));
            criteria.Add(Restrictions.And(Restrictions.IsNotNull("EncerrantesTurno"), Restrictions.IsNotEmpty("EncerrantesTurno")));
            criteria.Add(Restrictions.Or(Restrictions.And(Restrictions.Eq("DataMovimento", caixa.DataMovimento),
                                                Restrictions.Lt("Turno", (caixa.Turno))),
                                        Restrictions.Lt("DataMovimento", caixa.DataMovimento)));
            // Sorting by date and then shift, both descending, with one result picks the latest
            // earlier register. Example: for date D, shift 2, register D/1 wins over D-1/3,
            // because the date is compared first.
            criteria.AddOrder(new Order("DataMovimento", false));
            criteria.AddOrder(new Order("Turno", false));
            criteria.SetMaxResults(1);


            // The register is unproxied down to depth 6 before its readings are copied into a new
            // list.
            Data.Caixa caixaTurnoAnterior = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.Caixa>(Sistema.Sessao, criteria, 6);
            if (caixaTurnoAnterior != null)
            {
                return caixaTurnoAnterior.EncerrantesTurno.ToList();
            }
            else
            { // não existe um caixa de turno anterior na cobertura e verifica se existem leituras sem caixa definido, que é feito na primeira abertura                              
                // The fallback takes every reading with no register, of any date or shift. It
                // returns an empty list when there are none, so callers never get null.
                ICriteria criteriaEncerrantesSemCaixa = Sistema.Sessao.CreateCriteria<EncerranteTurno>();
                criteriaEncerrantesSemCaixa.Add(Restrictions.IsNull("Caixa"));
                
                IList<EncerranteTurno> encerrantesSemCaixa = criteriaEncerrantesSemCaixa.List<EncerranteTurno>();
                if (Util.IsNullOrEmpty(encerrantesSemCaixa))
                {
                    return new List<EncerranteTurno>();
                }

                return encerrantesSemCaixa.ToList();
            }
        }

        /// <summary>
        /// Recupera a última leitura do encerrante dos bicos no fechamento de um determinado turno.
        /// </summary>
        public static EncerranteTurno RecuperarEncerranteTurnoAnterior(Data.Bico bico, DateTime dataMovimento, int turno)
        {
            // Returns the latest reading for this nozzle strictly before the given date and shift,
            // whatever the state of its register. It returns null when none exists.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<EncerranteTurno>();
            criteria.Add(Restrictions.Eq("Bico", bico));
            criteria.Add(Restrictions.Or(Restrictions.Lt("DataMovimento", dataMovimento), 
                                         Restrictions.And(Restrictions.Eq("DataMovimento", dataMovimento), Restrictions.Lt("Turno", (short)turno))));
            criteria.AddOrder(new Order("DataMovimento", false));
            criteria.AddOrder(new Order("Turno", false));
            criteria.SetMaxResults(1);
            return criteria.UniqueResult<EncerranteTurno>();
        }

        /// <summary>
        /// Runs one query per nozzle number and maps each number to the last automation fueling Id
        /// of its latest earlier reading. Only readings with no register or with a closed register
        /// are considered, through a left outer join. A nozzle with no such reading maps to 0. A
        /// repeated number in the list makes Dictionary.Add throw.
        /// </summary>
        public static Dictionary<int, int> RecuperarIdUltimoAbastecimentoAutomacaoTurnoAnteriorPorBicos(DateTime dataMovimentoBase, int turnoBase, List<int> numerosBicos)
        {
            Dictionary<int, int> dicIdUltimoAbastecimentoRecebidoAutomacaoBico = new Dictionary<int, int>();
            foreach (var numeroBico in numerosBicos)
            {
                ICriteria criteriaRecupLeituraEncerranteTurnoAnterior = Sistema.Sessao.CreateCriteria<EncerranteTurno>()                    
                    .CreateAlias("this.Caixa", "Caixa", JoinType.LeftOuterJoin)
                    .Add(Restrictions.Or(Restrictions.IsNull("Caixa.Id"), Restrictions.Eq("Caixa.StatusNumerico", (short)Enuns.StatusCaixa.Encerrado)))
                    .Add(Restrictions.Or(Restrictions.And(Restrictions.Eq("DataMovimento", dataMovimentoBase), Restrictions.Lt("Turno", (short)turnoBase)), Restrictions.Lt("DataMovimento", dataMovimentoBase)))
                    .Add(Restrictions.Eq("Bico.Id", numeroBico))
                    .AddOrder(new Order("DataMovimento", false)) 
                    .AddOrder(new Order("Turno", false))  
                    .SetMaxResults(1);

                EncerranteTurno et = criteriaRecupLeituraEncerranteTurnoAnterior.UniqueResult<EncerranteTurno>();
                int idUltimoAbastecimentoRecebidoAutomacaoBico = 0;
                // A reading with Id 0 is treated as unsaved, so it contributes 0 instead of its
                // stored value.
                if (et != null && et.Id > 0)
                {
                    idUltimoAbastecimentoRecebidoAutomacaoBico = et.IdUltimoAbastecimentoRecebidoAutomacao;
                }

                dicIdUltimoAbastecimentoRecebidoAutomacaoBico.Add(numeroBico, idUltimoAbastecimentoRecebidoAutomacaoBico);
            }

            return dicIdUltimoAbastecimentoRecebidoAutomacaoBico;
        }


        /// <summary>
        /// Último encerrante é editavel, caso os abastecimentos não passem por automação. 
        /// Verifica se já existe o encerrante final desse caixa. Pode ocorrer de recuperar os encerrantes do serviço de verificacao de caixa eorfão.
        ///ele vai recuperar os encerrantes sem as alterações de Aferições e Consumo.
        /// </summary>
        private static List<EncerranteTurno> tratarEncerrantesFinalTurnoAtual(Data.Caixa caixa, List<EncerranteTurno> encerranteTurno)
        {
            // When nothing is saved for this date and shift, the input list is returned untouched
            // and no recovery flag is set. An empty input gives an empty new list.
            List<EncerranteTurno> encerrantesTurno = recuperarEncerrantesTurnoAtual(caixa);

            if (Util.IsNullOrEmpty(encerrantesTurno)) { return encerranteTurno; }

            List<EncerranteTurno> retorno = new List<EncerranteTurno>();

            if (!Util.IsNullOrEmpty(encerranteTurno))
                foreach (EncerranteTurno encTurno in encerranteTurno)
                {
                    // The item is modified in place. Temp is the same reference, not a copy.
                    EncerranteTurno temp = encTurno;
                    bool existeSalvo = encerrantesTurno.Any(e => e.Bico.Id.Equals(encTurno.Bico.Id));
                    // The saved closing reading replaces the computed one only for editable
                    // nozzles not calculated from fuelings. A nozzle with no saved row keeps its
                    // computed reading.
                    if (existeSalvo && !Bico.VerificarAtivacaoCalculoEncerranteAbastecimentoSemAutomacaoBicoEspecifico(temp.Bico) && encTurno.EncerranteFinalEditavel)
                        temp.EncerranteFinal = encerrantesTurno.Where(e => e.Bico.Id.Equals(encTurno.Bico.Id)).Select(e => e.EncerranteFinal).FirstOrDefault();

                    // The saved row's Id is set on every item. A nozzle with no saved row gets the
                    // default 0 from FirstOrDefault, which marks it as new for the later save.
                    temp.Id = encerrantesTurno.Where(t => t.Bico.Id.Equals(encTurno.Bico.Id)).Select(t => t.Id).FirstOrDefault();
                    temp.EncerranteFinalRecuperadoBanco = existeSalvo;

                    retorno.Add(temp);
                }

            return retorno;
        }

        /// <summary>
        /// Does nothing when the shift has no calibrations. Otherwise every reading gets its
        /// nozzle's total, and a nozzle without calibrations gets 0.
        /// </summary>
        private static List<EncerranteTurno> tratarAfericaoEncerranteTurno(Data.Caixa caixa, List<EncerranteTurno> listaEncerrantesTurno)
        {
            var afericoesTurno = Afericao.RecuperarAfericaoTurno(caixa);

            if (Util.IsNullOrEmpty(afericoesTurno)) { return listaEncerrantesTurno; }

            foreach (EncerranteTurno eTurno in listaEncerrantesTurno)
            {
                // Example: calibrations of 1.2345 and 0.5 on the same nozzle sum to 1.7345, which
                // rounds to 1.734 or 1.735 depending on Math.Round's default midpoint rule.
                // Math.Round uses banker's rounding here, so the result is 1.734.
                eTurno.Afericao = Math.Round(afericoesTurno.Where(a => a.Bico.Id == eTurno.Bico.Id).Sum(a => a.Quantidade), 3);

                //Somar as aferições no encerrante final, caso estejam editáveis
                if (!Bico.VerificarAtivacaoCalculoEncerranteAbastecimentoSemAutomacaoBicoEspecifico(eTurno.Bico) && !eTurno.EncerranteFinalRecuperadoBanco && eTurno.EncerranteFinalEditavel && eTurno.Afericao > 0)
                    eTurno.EncerranteFinal = Math.Round(eTurno.EncerranteFinal + eTurno.Afericao, 3);
            }

            return listaEncerrantesTurno;
        }

        /// <summary>
        /// Método que faz o tratamento do Consumo Proprio no Encerrante troca de turno.
        /// </summary>
        private static List<EncerranteTurno> tratarPerdaConsumoEncerranteTurno(Data.Caixa caixa, List<EncerranteTurno> listaEncerrantesTurno)
        {
            // Does nothing when no confirmed consumption or loss items exist for this date and
            // shift, including a null result.
            var consumoProprio = recuperarPerdaConsumoTurno(caixa);

            if (Util.IsNullOrEmpty(consumoProprio)) { return listaEncerrantesTurno; }

            foreach (EncerranteTurno eTurno in listaEncerrantesTurno)
            {
                // Items without a nozzle are ignored. An item linked to an automation fueling
                // counts the automation quantity instead of its own. Example: item 1.20 linked to
                // automation 1.25, plus item 0.80 unlinked, gives 2.050.
                eTurno.Consumo = Math.Round(consumoProprio.Where(a => a.Bico != null && a.Bico.Id == eTurno.Bico.Id)
                    .Sum(a => a.AbastecimentoAutomacao != null && a.AbastecimentoAutomacao.Id > 0 ? a.AbastecimentoAutomacao.Quantidade : a.Quantidade), 3);
                
                //Somar o consumo no encerrante final, caso estejam editáveis
                if (!Bico.VerificarAtivacaoCalculoEncerranteAbastecimentoSemAutomacaoBicoEspecifico(eTurno.Bico) && !eTurno.EncerranteFinalRecuperadoBanco && eTurno.EncerranteFinalEditavel && eTurno.Consumo > 0)
                    eTurno.EncerranteFinal = Math.Round(eTurno.EncerranteFinal + eTurno.Consumo, 3);
            }

            return listaEncerrantesTurno;
        }

        /// <summary>
        /// Selects confirmed consumption or loss records whose sale belongs to a register of the
        /// same date and shift, on any register. Only the active items of each sale are kept.
        /// </summary>
        private static List<ItemVenda> recuperarPerdaConsumoTurno(Data.Caixa caixa)
        {
            //verifica os consumos/perdas confirmados...
            ICriteria criteria = Sistema.Sessao.CreateCriteria<PerdaConsumoProprio>()
                .CreateAlias("RegistroVendaRespectivo", "Venda", JoinType.InnerJoin)
                .CreateAlias("Venda.Caixa", "Caixa", JoinType.InnerJoin)
                .Add(Restrictions.Eq("SituacaoNumerica", (short)Enuns.SituacoesRegistroVenda.Confirmado))
                .Add(Restrictions.Eq("Caixa.Turno", caixa.Turno))
                .Add(Restrictions.Eq("Caixa.DataMovimento", caixa.DataMovimento));

            var listaPerdaConsumoProprio = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<PerdaConsumoProprio>(Sistema.Sessao, criteria, 6);
            // Null is returned only when the DAO returns null. An empty list of records yields an
            // empty item list.
            if (listaPerdaConsumoProprio == null) return null;

            var itensPerdaConsumo = new List<ItemVenda>();

            listaPerdaConsumoProprio.ForEach(a =>
                itensPerdaConsumo.AddRange(a.RegistroVendaRespectivo.Itens.Where(i => i.Situacao == Enuns.SituacoesItemVenda.Ativo))
            );

            return itensPerdaConsumo;
        }

        /// <summary>
        /// Método verifica o erro de fechamento do encerrante (VariacaoManutencaoBico) após manutenção de bico, 
        /// e apresenta mensagem para o usuário verificar se no término de manutenção do bico não foi aberto nenhum abastecimento. 
        /// Caso o abastecimento tenha ocorrido no mesmo bico da manutenção, o sistema chama esse método, e deve subtrair do encerrante final.  
        /// Essa mensagem deve ser apresentada na troca de turno (encerramento de caixa).
        /// </summary>
        private static List<EncerranteTurno> tratarManutencaoBicoEncerranteTurno(List<EncerranteTurno> listaEncerrantesTurno)
        {
            // The maintenances are loaded once, and each reading's list is replaced by those of
            // its nozzle. A nozzle without maintenance ends with an empty list.
            List<ManutencaoBico> listaManutencoesBicoTurno = Bico.RecuperarManutencoesBicoTurno();

            foreach (EncerranteTurno eTurno in listaEncerrantesTurno)
            {
                eTurno.ManutencoesBico.Clear();
                eTurno.ManutencoesBico.AddAll(listaManutencoesBicoTurno.Where(m => m.Bico.Id == eTurno.Bico.Id).ToList());

                //Subtrair o ajuste da manutenção do bico no encerrante final, caso estejam editáveis
                if (!Bico.VerificarAtivacaoCalculoEncerranteAbastecimentoSemAutomacaoBicoEspecifico(eTurno.Bico) && !eTurno.EncerranteFinalRecuperadoBanco && eTurno.EncerranteFinalEditavel && eTurno.VariacaoManutencaoBico != 0)
                    eTurno.EncerranteFinal = Math.Round(eTurno.EncerranteFinal - eTurno.VariacaoManutencaoBico, 3);
            }

            return listaEncerrantesTurno;
        }
        #endregion
    }
}
