/*
 * Finds fiscal notes (NFC-e) left in contingency or with a discarded number and settles them: it
 * loads them into in-memory control, schedules their next status query and either voids the number
 * or sends a cancellation. iniciarControleNotasSituacaoAlerta runs once and uses
 * recuperarNotasAguardandoTratamento to fetch the waiting notes and the sale situations to
 * realign. tratarNumeroDescartado first runs validarDescarteNumero and then picks voiding or
 * cancellation from the note's number-usage type and the status code returned by the remote query.
 * Its send counter also drives the retry intervals chosen by preencherDataHoraProximaConsulta.
 * SubstituirNotaRejeitada issues a new note for a sale and marks the old number as discarded,
 * which routes it into that flow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ECF;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    public static partial class NFCe
    {
        /// <summary>
        /// Fills the four shared contingency collections from the database at most once per
        /// process, guarded by controleNotasSituacaoAlertaIniciado.
        /// </summary>
        private static void iniciarControleNotasSituacaoAlerta()
        {
            if (controleNotasSituacaoAlertaIniciado)
            {
                // Já foi iniciado
                return;
            }

            // The collections are rebuilt before loading, so entries from an earlier attempt that
            // threw before the flag was set are dropped rather than duplicated.
            idsNotasEventosContingenciaRejeitados = new List<int>();
            notasContingenciaOffline = new Dictionary<int, DadosBasicosNFCe>();
            notasContingenciaOnline = new Dictionary<int, DadosBasicosNFCe>();
            notasAguardandoTratamentoNumeroDescartado = new Dictionary<int, DadosBasicosNFCe>();
            Dictionary<int, SituacoesVenda> situacoesVendasReferentesNotasRejeitadas;
            // The out dictionary stays null when no note needs its sale realigned, so it is
            // null-checked below before ContainsKey.
            List<Data.NFCe> notasAguardandoTratamento = recuperarNotasAguardandoTratamento(out situacoesVendasReferentesNotasRejeitadas);
            if (!Util.IsNullOrEmpty(notasAguardandoTratamento))
            {
                foreach (Data.NFCe nf in notasAguardandoTratamento)
                {
                    SituacoesVenda? novaSituacaoVendaAlinhadaNota = null;
                    // Only rejected generations or cancellations with a server-return error carry
                    // a sale situation; every other note is passed with null, which leaves its
                    // sale as it is.
                    if (nf.SituacaoAutorizacaoGeracao == SituacoesAutorizacaoGeracaoNFCe.Rejeitada ||
                        nf.SituacaoAutorizacaoCancelamento == SituacoesAutorizacaoCancelamentoNFCe.ErroRetornoServidor)
                    {
                        //Serão as situações das vendas que eventualmente ficaram erradas em momentos de falha na comunicação ao modificar o status da venda
                        if (situacoesVendasReferentesNotasRejeitadas != null && situacoesVendasReferentesNotasRejeitadas.ContainsKey(nf.Id))
                        {
                            novaSituacaoVendaAlinhadaNota = situacoesVendasReferentesNotasRejeitadas[nf.Id];
                        }
                    }

                    // Each waiting note is handed to AtualizarControleNotasContingencia, along
                    // with a sale situation when one applies.
                    AtualizarControleNotasContingencia(nf, novaSituacaoVendaAlinhadaNota);
                }
            }

            // The flag is set only after the loop completes, so an exception during loading lets
            // the next call retry the whole initialization.
            controleNotasSituacaoAlertaIniciado = true;
        }

        /// <summary>
        /// Returns at most the 300 newest notes by Id from this terminal that closed within the
        /// contingency treatment period and are still awaiting number treatment. A note qualifies
        /// if its generation is not authorized, or if its cancellation situation is anything other
        /// than the stored values 0 and 2. It also outputs a map from note Id to the situation of
        /// the sale that references it.
        /// </summary>
        private static List<Data.NFCe> recuperarNotasAguardandoTratamento(out Dictionary<int, SituacoesVenda> situacoesVendasReferentesNotasRejeitadas)
        {
            // Null means no realignment data; it is replaced only when a matching subset exists.
            situacoesVendasReferentesNotasRejeitadas = null;

            // Trata-se aqui caso em que a nota foi colocada em contingência, seja offline ou online,
            // mas ainda está aguardando o tratamento da numeração, onde o tratamento das duas versão de contingência depende
            // da Invoicy ao situar a nota ou da expiração do prazo de contingência
            List<Data.NFCe> notasAguardandoTratamento = Sistema.Sessao.QueryOver<Data.NFCe>()
                                                .Where(
                                                    n => 
                                                        (
                                                            n.NumeroTerminalEmissor == Sistema.NumeroTerminal
                                                            &&
                                                            n.DataHoraCPUEncerramento >= DateTime.Now.AddDays(-Sistema.PeriodoDiasTratamentoDocumentosContingencia)
                                                        )
                                                        &&
                                                        (
                                                            (n.SituacaoAutorizacaoGeracaoNumerica != (short)Data.Enum.SituacoesAutorizacaoGeracaoNFCe.Autorizada && n.ResultadoTratamentoNumeroNumerico == (short)Data.Enum.ResultadosTratamentoNumeroNFCe.AguardandoTratamento)
                                                            ||
                                                            (
                                                                (
                                                                    (n.SituacaoAutorizacaoCancelamentoNumerica != (short)0)
                                                                    &&
                                                                    (n.SituacaoAutorizacaoCancelamentoNumerica != (short)2)
                                                                )
                                                                &&
                                                                n.ResultadoTratamentoNumeroNumerico == (short)Data.Enum.ResultadosTratamentoNumeroNFCe.AguardandoTratamento
                                                            )
                                                        )
                                                )
                                                .OrderBy(n => n.Id)
                                                .Desc
                                                .Take(300)
                                                .List()
                                                .ToList();

            // From the fetched notes, only those in offline contingency or with a cancellation
            // server-return error need their sale situation read back.
            if (!Util.IsNullOrEmpty(notasAguardandoTratamento))
            {
                // Já que nas notas em contingência, a não transmissão/autorização dos eventos de cancelamento com 
                // sucesso pode ocasionar na inconsistência da situação das Vendas no CaixaFácil, 
                // trata-se, a seguir, de alinhar a situação destas de modo correto!
                List<Data.NFCe> notasAguardandoTratamentoComProblemaEventoContingenciaRejeitado = notasAguardandoTratamento
                                                                                                    .Where(n => (n.SituacaoAutorizacaoGeracao == SituacoesAutorizacaoGeracaoNFCe.ContingenciaOffline
                                                                                                                || n.SituacaoAutorizacaoCancelamento == SituacoesAutorizacaoCancelamentoNFCe.ErroRetornoServidor))
                                                                                                    .ToList();

                if (!Util.IsNullOrEmpty(notasAguardandoTratamentoComProblemaEventoContingenciaRejeitado))
                {
                    // Projects each sale onto (document Id, numeric situation); a null situation
                    // becomes 0 cast to SituacoesVenda, and a null Id becomes key 0. Each document
                    // Id must appear on at most one sale, because ToDictionary throws on a
                    // repeated key.
                    situacoesVendasReferentesNotasRejeitadas = Sistema.Sessao.QueryOver<Data.Venda>()
                        .WhereRestrictionOn(x => x.DocumentoFiscal.Id)
                        .IsIn(notasAguardandoTratamentoComProblemaEventoContingenciaRejeitado.Select(q => q.Id).ToArray())
                        .SelectList(list => list
                            .Select(p => p.DocumentoFiscal.Id)
                            .Select(p => p.SituacaoNumerica))
                        .List<object[]>().Select(p => new
                        {                            
                            Id = p[0] as int?,
                            Situacao = (SituacoesVenda)(p[1] as short?).GetValueOrDefault()
                        })
                        .ToDictionary(p => p.Id.GetValueOrDefault(), p => p.Situacao);
                }
            }

            // The list is returned even when the sale lookup was skipped; callers must treat the
            // out dictionary as optional.
            return notasAguardandoTratamento;
        }

        /// <summary>
        /// One-time migration that fills the originating sale Id and then the emitting terminal
        /// number on recent notes, recorded as done through a general-system flag.
        /// </summary>
        private static void tratarMigracaoCampoNumeroTerminal()
        {
            // A stored value of 1 means both updates already succeeded, so the migration is
            // skipped.
            if (Util.ToInt32(Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.MigradoCampoNumeroTerminalEmNotas)) == 1)
            {
                return;
            }

            Boolean houveErro = false;
            
            try
            {
                // Must run first: the next update finds the terminal through ID_VENDA_ORIGEM, so
                // notes without an originating sale would get no terminal number.
                DAO.ExecutarSQL(
                    // Atualiza o ID da venda de origem
                    String.Format(
                        "update nfc_e nfce set nfce.ID_VENDA_ORIGEM = (select first 1 v.venda_id from venda v where v.documento_fiscal_id = nfce.documento_fiscal_id) where nfce.ID_VENDA_ORIGEM is null and nfce.DAT_HORA_ULT_CONSULTA > dateadd(-{0} day to current_date)",																																			
                        Sistema.PeriodoDiasTratamentoDocumentosContingencia)
                        );

                // The terminal number comes from the PDV of the register that holds the
                // originating sale, cast to smallint; only rows with a null num_terminal and a
                // last query within the period are touched.
                DAO.ExecutarSQL(
                    // Atualiza o número do terminal
                    String.Format(
                        "update nfc_e nfce set nfce.num_terminal = (select first 1 cast(cx.pdv_id as smallint) from caixa cx inner join venda v on cx.caixa_id = v.caixa_id where v.venda_id = nfce.ID_VENDA_ORIGEM) where nfce.num_terminal is null and nfce.DAT_HORA_ULT_CONSULTA > dateadd(-{0} day to current_date)",
                        Sistema.PeriodoDiasTratamentoDocumentosContingencia)
                        );
            }
            catch (Exception ex)
            {
                // If the first update fails, the second is skipped; both are rerun next time,
                // which is harmless because each one only fills columns that are still null.
                houveErro = true;
                Util.GerarLog(TiposLog.Erro,
                              "ERRO ao migrar os valores do campo referente ao número do terminal emissor das NFCes: " + Util.GetExceptionDetails(ex));
            }
            
            // The done flag is written only when both statements succeeded, so any failure leaves
            // the migration pending for the next run.
            if (!houveErro)
            {
                Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.MigradoCampoNumeroTerminalEmNotas, "1");
            }
        }

        /// <summary>
        /// One-time migration that gives skipped-number notes with no usage type the
        /// LiberadoParaTratamentoUm type, following the same flag and retry pattern as the terminal
        /// migration.
        /// </summary>
        private static void tratarMigracaoCampoTipoUtilizacaoNumero()
        {
            if (Util.ToInt32(Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.MigradoCampoTipoUtilizacaoNumeroEmNotas)) == 1)
            {
                return;
            }

            Boolean houveErro = false;

            try
            {
                // Limited to rows whose situacao_numero_pulado is Pulado, whose usage type is
                // still null, and whose last query falls within the treatment period, so a rerun
                // after a failure changes nothing already set.
                DAO.ExecutarSQL(
                    String.Format(
                        "UPDATE NFC_E n SET n.TIPO_UTILIZACAO_NUMERO = {0} WHERE n.situacao_numero_pulado = {1} AND n.tipo_utilizacao_numero is null and n.DAT_HORA_ULT_CONSULTA > dateadd(-{2} day to current_date)",
                        (short)TiposUtilizacaoNumeroNFCe.LiberadoParaTratamentoUm,
                        (short)SituacoesNumeroPuladoNFCe.Pulado,
                        Sistema.PeriodoDiasTratamentoDocumentosContingencia)
                        );
            }
            catch (Exception ex)
            {
                houveErro = true;
                Util.GerarLog(TiposLog.Erro,
                              "ERRO ao migrar os valores do campo referente ao tipo de utilização dos números das NFCes: " + Util.GetExceptionDetails(ex));
            }

            // The flag stays unset on error, so the update is retried on the next run.
            if (!houveErro)
            {
                Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.MigradoCampoTipoUtilizacaoNumeroEmNotas, "1");
            }
        }

        /// <summary>
        /// Sets when the note's status should next be queried remotely, or clears it when nothing
        /// is left to find out. The interval comes from the send count, then from the usage type on
        /// the first scheduling, then from the note's age, and is capped at the end of the
        /// treatment period.
        /// </summary>
        private static void preencherDataHoraProximaConsulta(ref Data.NFCe nota)
        {
            DateTime dataAtual = DateTime.Now;
            // Age is measured from when the CPU closed the note, not from the last query.
            TimeSpan tempoDecorridoDesdeEncerramentoCPU = dataAtual.Subtract(nota.DataHoraCPUEncerramento);
            double horasDecorridas = tempoDecorridoDesdeEncerramentoCPU.TotalHours;
            double diasDecorridos = tempoDecorridoDesdeEncerramentoCPU.TotalDays;

            // Scheduling stops once the note is out of offline contingency, its cancellation is
            // not pending and its number is not discarded, or once its age exceeds the treatment
            // period; a null next query means the note is no longer polled.
            if ((nota.SituacaoAutorizacaoGeracao != SituacoesAutorizacaoGeracaoNFCe.ContingenciaOffline && nota.SituacaoAutorizacaoCancelamento != SituacoesAutorizacaoCancelamentoNFCe.Pendente && nota.ResultadoTratamentoNumero != ResultadosTratamentoNumeroNFCe.NumeroDescartado)
                || diasDecorridos > Sistema.PeriodoDiasTratamentoDocumentosContingencia)
            {
                // Não tem mais porque consultar a nota. As situações possíveis dela já foram esclarecidas!
                nota.DataHoraProximaConsultaSituacao = null;
                return;
            }

            TimeSpan intervaloRetencao = new TimeSpan();
            bool intervaloRetencaoPreenchido = false;
            // After voiding sends have been made, the interval depends only on the send count: 1
            // or 2 sends wait 3 hours, 3 or more wait 24 hours. This applies even if a next query
            // was already scheduled.
            if (nota.QtdEnviosComandoTratamentoNumeroDescartado > 0)
            {
                if (nota.QtdEnviosComandoTratamentoNumeroDescartado >= 3)
                {
                    intervaloRetencao = new TimeSpan(24, 0, 0);
                }
                else
                {
                    intervaloRetencao = new TimeSpan(3, 0, 0);
                }

                intervaloRetencaoPreenchido = true;
            }
            else if (nota.DataHoraProximaConsultaSituacao == null)
            {
                // The type-based intervals apply only when no next query was scheduled yet, so
                // they govern the first check alone.
                if (nota.TipoUtilizacaoNumero == TiposUtilizacaoNumeroNFCe.LiberadoParaTratamentoUm)
                {
                    intervaloRetencao = new TimeSpan(2, 0, 0);
                    intervaloRetencaoPreenchido = true;
                }
                else if (nota.TipoUtilizacaoNumero == TiposUtilizacaoNumeroNFCe.LiberadoParaTratamentoDoisOuDescartavelIndependente ||
                         nota.TipoUtilizacaoNumero == TiposUtilizacaoNumeroNFCe.PuladoEModeloTres)
                {
                    intervaloRetencao = new TimeSpan(0, 0, 1);
                    intervaloRetencaoPreenchido = true;   
                }
                else if (nota.TipoUtilizacaoNumero == TiposUtilizacaoNumeroNFCe.JulgadoPelaValidade)
                {
                    intervaloRetencao = new TimeSpan(6, 0, 0);
                    intervaloRetencaoPreenchido = true;
                }
            }

            // Age ladder used when neither rule above applied, including a usage type not listed.
            // Example: a note closed 8 hours ago falls under the 12-hour limit and waits 2 hours;
            // one closed 5 days ago waits 24 hours.
            if (!intervaloRetencaoPreenchido)
            {
                if (horasDecorridas < 6)
                {
                    intervaloRetencao = new TimeSpan(1, 0, 0);
                }
                else if (horasDecorridas < 12)
                {
                    intervaloRetencao = new TimeSpan(2, 0, 0);
                }
                else if (horasDecorridas < 24)
                {
                    intervaloRetencao = new TimeSpan(4, 0, 0);
                }
                else if (diasDecorridos < 3)
                {
                    intervaloRetencao = new TimeSpan(12, 0, 0);
                }
                else if (diasDecorridos < 10)
                {
                    intervaloRetencao = new TimeSpan(24, 0, 0);
                }
                else
                {
                    intervaloRetencao = new TimeSpan(7, 0, 0, 0);
                }
            }

            // Measured from now, so a late run pushes the next query forward instead of catching
            // up.
            nota.DataHoraProximaConsultaSituacao = dataAtual.Add(intervaloRetencao);

            // Clamp to the end of the treatment period. Example: with a 5-day period and a note
            // closed 4.5 days ago, now plus 24 hours lands past the limit, so the query is moved
            // to exactly 5 days after closing.
            DateTime dataLimite = nota.DataHoraCPUEncerramento.AddDays(Sistema.PeriodoDiasTratamentoDocumentosContingencia);
            if (nota.DataHoraProximaConsultaSituacao.Value > dataLimite)
            {
                nota.DataHoraProximaConsultaSituacao = dataLimite;
            }
        }

        /// <summary>
        /// Replaces a sale's NFC-e with a newly numbered one and marks the old number as discarded,
        /// so the number-treatment flow later voids it. Returns false with msgErro when the sale
        /// has no NFC-e or the new note could not be generated.
        /// </summary>
        public static Boolean SubstituirNotaRejeitada(Data.Venda venda, out String msgErro)
        {
            msgErro = null;

            // A sale whose fiscal document is not an NFC-e is treated the same as one with no
            // document.
            Data.NFCe notaARejeitar = venda.DocumentoFiscal as Data.NFCe;
            if (notaARejeitar == null)
            {
                msgErro = "NFC-e não encontrada!";
                return false;
            }

            Util.GerarLog(TiposLog.Informacao, String.Format("Vai substituir a nota de número {0} e série {1}", notaARejeitar.Numero, notaARejeitar.Serie));

            // On failure the generator's msgErro is returned to the caller unchanged.
            Data.NFCe novaNota = GerarNFCeNumeroAutomatico(venda, out msgErro);

            if (novaNota != null)
            {
                venda.DocumentoFiscal = novaNota;

                // Adiciona na fila da replicação para ir o UPDATE do documento fiscal ligado a venda
                Data.TarefaReplicacao tarefa;
                // The replication task is keyed by the new note's originating sale Id; when no
                // task comes back, only the sale update is sent.
                Business.Replicacao.AdicionarTarefaFilaReplicacao(novaNota.IdVendaOrigem.ToString(), "ATUALIZACAO_DOC_FISCAL", false, out tarefa);

                List<ComandoBD> comandos = new List<ComandoBD>();
                comandos.Add(new ComandoBD(venda, TipoComandoBD.Atualizar));
                if (tarefa != null)
                {
                    comandos.Add(new ComandoBD(tarefa, TipoComandoBD.Inserir));
                }
                // The sale update and the replication task are committed together; the old note is
                // saved separately afterwards.
                DAO.ExecutarComandosTransacionados(comandos);
                
                // Flega para o tratamento da numeração de NFC-es pular avaliação do tratamento das NFC-es,
                // já que o sequencial de números acabou de ser recalculado!
                Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.DataHoraSincSequenciaNumeracaoNFCe, String.Empty, true);

                // PuladoEModeloTres makes the old note's first status query run after 1 second and
                // sends it straight to voiding in tratarNumeroDescartado.
                notaARejeitar.IdNotaSubstituta = novaNota.Id;
                notaARejeitar.TipoUtilizacaoNumero = TiposUtilizacaoNumeroNFCe.PuladoEModeloTres;
                notaARejeitar.ResultadoTratamentoNumero = ResultadosTratamentoNumeroNFCe.NumeroDescartado;
                // This save is not part of the earlier transaction, so a failure here leaves the
                // sale pointing to the new note while the old one is not yet marked discarded.
                salvarNFCe(notaARejeitar);
                Util.GerarLog(TiposLog.Informacao, String.Format("A nota de número {0} e série {1} foi substituída e seu número será inutilizado. A nova nota tem número {2} e série {3}", notaARejeitar.Numero, notaARejeitar.Serie, novaNota.Numero, novaNota.Serie));
                return true;
            }

            Util.GerarLog(TiposLog.Informacao, "A substituição da nota NÃO foi bem sucedida");
            return false;
        }

        /// <summary>
        /// Settles a note whose number was discarded or that is in offline contingency, returning
        /// the note as updated by the remote queries and sends. erroConexaoInvoiCy reports a
        /// connection failure from the status query.
        /// </summary>
        private static Data.NFCe tratarNumeroDescartado(Data.NFCe nota, out Boolean erroConexaoInvoiCy, out String msgErro)
        {
            msgErro = null;
            erroConexaoInvoiCy = false;

            // Notes that are neither discarded nor offline are returned untouched.
            if (nota.ResultadoTratamentoNumero != ResultadosTratamentoNumeroNFCe.NumeroDescartado
                && nota.SituacaoAutorizacaoGeracao != SituacoesAutorizacaoGeracaoNFCe.ContingenciaOffline)
            {
                return nota;
            }

            String motivoAbortarDescarte;
            // When a check fails, the note is closed as an error instead of being voided.
            if (!validarDescarteNumero(nota, out motivoAbortarDescarte))
            {
                // Aborta do descarte!
                Util.GerarLog(TiposLog.Informacao, String.Format("Abortando descarte do número {0} série {1}! Motivo: {2}",
                    nota.Numero,
                    nota.Serie,
                    motivoAbortarDescarte ?? "NULO"
                    ));
                // Marks the note as rejected and its send as done, so it leaves the
                // discarded-number flow without anything being transmitted.
                nota.ResultadoTratamentoNumero = ResultadosTratamentoNumeroNFCe.Erro;
                nota.SituacaoAutorizacaoGeracao = SituacoesAutorizacaoGeracaoNFCe.Rejeitada;
                nota.SituacaoEnvioGeracao = SituacoesEnvioGeracaoNFCe.Autorizado;
                salvarNFCe(nota);
                // Retorna para não forçar a transmissão da nota erroniamente!
                return nota;
            }

            Int32 codSituacao = 0;
            Boolean transmitirInutilizacaoAll = false;
            Boolean transmitirEventoCancelamentoAll = false;
            // Usage type Um first refreshes the status. It acts only when more than 16 hours have
            // passed since closing and the status code does not show online contingency.
            if (nota.TipoUtilizacaoNumero == TiposUtilizacaoNumeroNFCe.LiberadoParaTratamentoUm)
            {
                nota = atualizarSituacaoNotaAtravesConsultaInvoicy(nota, true, out erroConexaoInvoiCy, out msgErro, out codSituacao);
                if (!erroConexaoInvoiCy && nota.ResultadoTratamentoNumero == ResultadosTratamentoNumeroNFCe.NumeroDescartado)
                {
                    // Example: a note closed 10 hours ago is refreshed but not acted on, and is
                    // retried at a later scheduled query.
                    if ((DateTime.Now.Subtract(nota.DataHoraCPUEncerramento).TotalHours > 16)
                        && !verificarCodigoSituacaoReferenteContingenciaOnline(codSituacao))
                    {
                        if (verificarCodigoSituacaoReferenteGeracaoNotaAutorizada(codSituacao)
                            && nota.SituacaoAutorizacaoCancelamento == SituacoesAutorizacaoCancelamentoNFCe.NaoCancelada)
                        {
                            transmitirEventoCancelamentoAll = true;
                        }
                        else
                        {
                            transmitirInutilizacaoAll = true;
                        }                        
                    }
                }
            }
            else if (nota.TipoUtilizacaoNumero == TiposUtilizacaoNumeroNFCe.LiberadoParaTratamentoDescartavelSequencia
                     || nota.TipoUtilizacaoNumero == TiposUtilizacaoNumeroNFCe.EmissaoInterrompidaPorQuedaSistema)
            {
                // Sequence-discardable notes and notes interrupted by a system crash follow the
                // same rule as type Um, without the 16-hour wait.
                nota = atualizarSituacaoNotaAtravesConsultaInvoicy(nota, true, out erroConexaoInvoiCy, out msgErro, out codSituacao);
                if (!erroConexaoInvoiCy
                    && nota.ResultadoTratamentoNumero == ResultadosTratamentoNumeroNFCe.NumeroDescartado
                    && !verificarCodigoSituacaoReferenteContingenciaOnline(codSituacao))
                {
                    // A generation already authorized and not yet cancelled must be cancelled by
                    // an event; any other status leads to voiding the number.
                    if (verificarCodigoSituacaoReferenteGeracaoNotaAutorizada(codSituacao)
                        && nota.SituacaoAutorizacaoCancelamento == SituacoesAutorizacaoCancelamentoNFCe.NaoCancelada)
                    {
                        transmitirEventoCancelamentoAll = true;
                    }
                    else
                    {
                        transmitirInutilizacaoAll = true;
                    }
                }
            }
            else if (nota.TipoUtilizacaoNumero == TiposUtilizacaoNumeroNFCe.LiberadoParaTratamentoDoisOuDescartavelIndependente
                     || nota.TipoUtilizacaoNumero == TiposUtilizacaoNumeroNFCe.PuladoEModeloTres
                     || nota.TipoUtilizacaoNumero == TiposUtilizacaoNumeroNFCe.JulgadoPelaValidade)
            {
                // These types are voided directly, with no status query first, so codSituacao
                // stays 0.
                transmitirInutilizacaoAll = true;
            }

            if (transmitirInutilizacaoAll)
            {
                // codSituacao 0 together with an earlier send means no status was obtained in this
                // call, so the status is refreshed before trying again.
                if (nota.QtdEnviosComandoTratamentoNumeroDescartado > 0 && codSituacao == 0)
                {
                    // Atualiza a informação de situação somente se tentou inutilizar a nota, mas não obteve sucesso. Assim, 
                    // ao reprocessar, evita chamar o web service da InvoiCy desnecessariamente!
                    nota = atualizarSituacaoNotaAtravesConsultaInvoicy(nota, true, out erroConexaoInvoiCy, out msgErro, out codSituacao);
                }

                if (!erroConexaoInvoiCy && nota.ResultadoTratamentoNumero == ResultadosTratamentoNumeroNFCe.NumeroDescartado && !verificarCodigoSituacaoReferenteContingenciaOnline(codSituacao))
                {
                    // Caps voiding at six sends: the counter goes from 0 to 6 over six calls, and
                    // the seventh call gives up and marks the note rejected.
                    if (nota.QtdEnviosComandoTratamentoNumeroDescartado >= 6)
                    {
                        Util.GerarLog(TiposLog.Informacao, String.Format("Desistindo da inutilização do número {0} série {1}, após {2} tentativas sem sucesso", nota.Numero, nota.Serie, nota.QtdEnviosComandoTratamentoNumeroDescartado));
                        nota.ResultadoTratamentoNumero = ResultadosTratamentoNumeroNFCe.Erro;
                        nota.SituacaoAutorizacaoGeracao = SituacoesAutorizacaoGeracaoNFCe.Rejeitada;
                        nota.SituacaoEnvioGeracao = SituacoesEnvioGeracaoNFCe.Autorizado;
                        salvarNFCe(nota);
                    }
                    else
                    {
                        // Counted before the send, so an attempt that fails still counts toward
                        // the cap and toward the longer intervals in
                        // preencherDataHoraProximaConsulta.
                        nota.QtdEnviosComandoTratamentoNumeroDescartado++;
                        inutilizarNumero(ref nota, out msgErro);
                    }
                }
            }
            else if (transmitirEventoCancelamentoAll)
            {
                Boolean erroConexao;
                // Cancels through the regular cancellation routine; the note is updated through
                // ref, and its connection flag is kept in a local variable only.
                CancelarNFCe(ref nota, false, false, out erroConexao, out msgErro);
            }

            return nota;
        }

        /// <summary>
        /// Returns false with a reason when voiding the note's number could hit a number still in
        /// use.
        /// </summary>
        private static Boolean validarDescarteNumero(Data.NFCe nota, out String motivoAbortarDescarte)
        {
            // Validações:

            // 1 - Verificar se o número da próxima nota está dentro do limite numérico utilizado daquela inutilizacao de número específica
            long ultimoNumeroUtilizado = Util.ToInt64(Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ProximoNumeroNFCe));
            // The stored profile value must be at least the note's number. Example: a value of 120
            // blocks voiding number 125 but allows 120.
            if (ultimoNumeroUtilizado < nota.Numero)
            {
                motivoAbortarDescarte = String.Format("O número da próxima nota a ser emitida ({0}) é menor que o número que seria inutilizado ({1})!", ultimoNumeroUtilizado, nota.Numero);
                return false;
            }

            // 2 - Verificar se a inutilização do número em questão não está atingindo de errado uma nota que já recebeu número diferente da nota que originou o número sendo descartado!
            Int32 idNotaComMesmoNumero = Sistema.Sessao.QueryOver<Data.NFCe>()
                                          .Where(n => n.Numero == nota.Numero && n.Serie == nota.Serie && n.Id != nota.Id)
                                          .AndRestrictionOn(n => n.ResultadoTratamentoNumeroNumerico)
                                          .IsIn(
                                                new short[]
                                                {
                                                    (short)ResultadosTratamentoNumeroNFCe.AguardandoTratamento,
                                                    (short)ResultadosTratamentoNumeroNFCe.JulgadoNaFaixaValida,
                                                    (short)ResultadosTratamentoNumeroNFCe.RejeitadaConectarInvoiCy
                                                }
                                          )
                                          .Select(n => n.Id)
                                          .OrderBy(n => n.Id)
                                          .Desc
                                          .Take(1)
                                          .SingleOrDefault<int>();

            // SingleOrDefault<int> gives 0 when no other note of the same series has this number
            // in a waiting, valid-range or connection-rejected state, so any positive Id, the
            // highest one found, blocks the discard.
            if (idNotaComMesmoNumero > 0)
            {
                motivoAbortarDescarte = String.Format("O número que seria inutilizado ({0}) já foi usado na NFC-e com ID {1}!", nota.Numero, idNotaComMesmoNumero);
                return false;
            }

            motivoAbortarDescarte = null;
            return true;
        }
    }
}
