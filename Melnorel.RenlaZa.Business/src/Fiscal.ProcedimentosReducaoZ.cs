/*
 * Settles pending work and prints fiscal reports around the daily closing. At closing,
 * executarProcedimentosVinculadosEmissaoRZ first settles open tab accounts. When pumps exist, it
 * then issues receipts for pending dispenses in repeated cycles, capped by the highest automation
 * dispense id in the stored last meter readings. It next handles the remaining balance once per
 * movement date, prints the meter control report and rolls its rows forward, and finally may write
 * the monthly memory export files. Two system general-information keys carry state between runs:
 * the last date the remaining balance was handled, and a pipe-delimited list of ECF ids whose
 * monthly files exist.
 */
using System;
using System.Linq;
using System.IO;
using Newtonsoft.Json.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.SAT;
using Melnorel.RenlaZa.ECF;
using System.Collections;
using AMS.Profile;
using System.Text;
using System.Globalization;
using NHibernate.Transform;
using Melnorel.RenlaZa.MID;
using System.IO.Compression;
using NHibernate.Criterion;
using System.Collections.Generic;
using FirebirdSql.Data.FirebirdClient;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ComunicacaoPFSOA;

namespace Melnorel.RenlaZa.Business
{
    public partial class Fiscal
    {
        #region RZ

        /// <summary>
        /// The steps run in a fixed order: tab settlement, pending dispense cycles, remaining
        /// balance, meter report, then monthly files. A null reading list is treated as empty. The
        /// output list collects the sale ids generated across all cycles.
        /// </summary>
        private static void executarProcedimentosVinculadosEmissaoRZ(Data.ReducaoZ rz, out List<int> idsVendasGeradasBaixaAbastecimentosPendentes, List<UltimoEncerranteBico> ultimosEncerrantesBicos)
        {
            // Stays null, not empty, unless some cycle reports generated sale ids, so callers must
            // handle null.
            idsVendasGeradasBaixaAbastecimentosPendentes = null;
            ultimosEncerrantesBicos = ultimosEncerrantesBicos ?? new List<UltimoEncerranteBico>();

            if (Sistema.ExistemFichasCadastradas)
            {
                // The session is cleared and lazy loading is forced only for the tab report and
                // the settlement; the flag is switched back off right after.
                DAO.ForcarLimpezaSessaoAcessoBancoDados();
                CacheDados.ForcarLazyLoad = true;
                PreConta.ImprimirRelatorioGerencialContasAbertas();
                // Accounts from the previous day are settled only when a closing record is given.
                if (rz != null) BaixarPreContasAbertasDiaAnterior(rz.DataMovimento);
                CacheDados.ForcarLazyLoad = false;
            }

            if (Bico.ObterQuantidadeBicos(false) > 0)
            {
                // Every cycle and the final reload use this single cap, so dispenses received
                // after the stored readings never enter the settlement.
                int maxId_UltimoAbastecimentoRecebidoAutomacao_BD = obterMaiorIdUltimoAbastecimentoRecebidoAutomacao(ultimosEncerrantesBicos);
                Util.GerarLog(TiposLog.Detalhe, "Vai iniciar baixa automática dos abastecimentos pendentes - RZ - PAF-ECF - Último ID de abastecimento considerado (de todos os bicos): " + maxId_UltimoAbastecimentoRecebidoAutomacao_BD.ToString());

                Int32 maxVendaId = 0, maxVendaManualId = 0, maxAfericaoId = 0, maxManutencaoBicoId = 0;
                List<Data.Bico> bicos = null;

                List<AbastecimentoPendente> abastecimentosPendentes = null;
                Int32 ciclo = 0;
                // The movement ids and the nozzle list are read only in the first cycle, before
                // any sale is generated. Later cycles and the remaining-balance step therefore see
                // the state from before the settlement.
                Boolean obterDadosIniciais = true;
                Boolean necessarioOutroCiclo = false;
                do
                {
                    necessarioOutroCiclo = false;
                    ciclo++;

                    Util.GerarLog(TiposLog.Detalhe, "Iniciando baixa automática dos abastecimentos pendentes - RZ - PAF-ECF - ciclo " + ciclo.ToString());

                    // Reservations are released before every reload, so dispenses held by an
                    // earlier cycle or another operation can be fetched again.
                    Abastecimento.LiberarReservasAbastecimentosPendentes();
                    abastecimentosPendentes = Abastecimento.RecuperarListaAbastecimentosPendentes(true, 0, 0, false, false, true, maxId_UltimoAbastecimentoRecebidoAutomacao_BD);
                    abastecimentosPendentes = abastecimentosPendentes ?? new List<AbastecimentoPendente>();

                    if (obterDadosIniciais)
                    {
                        obterUltimosIDsMovimentosBD(out maxVendaId, out maxVendaManualId, out maxAfericaoId, out maxManutencaoBicoId);
                        bicos = Bico.RecuperarTodos(false, false, false, true, true);
                    }

                    Util.GerarLog(TiposLog.Detalhe, "Foram encontrados " + abastecimentosPendentes.Count.ToString() + " abastecimentos pendentes - ciclo " + ciclo.ToString());

                    // A full batch means more may remain. For example, with a maximum of 50, a
                    // batch of 50 asks for another cycle and a batch of 49 does not.
                    if (abastecimentosPendentes.Count >= Sistema.QuantidadeMaximaAbastecimentosPendentesSimultaneos)
                    {
                        necessarioOutroCiclo = true;
                        Util.GerarLog(TiposLog.Detalhe, "Será necessário outro ciclo de baixa automática - ciclo " + ciclo.ToString());
                    }

                    // The filter runs after the batch-size check, so the decision to loop uses the
                    // unfiltered count.
                    abastecimentosPendentes = removerAbastecimentosRecebidosAposUltimoEncerranteConsiderado(abastecimentosPendentes, ultimosEncerrantesBicos, bicos);
                    Util.GerarLog(TiposLog.Detalhe, "Qtd abastecimentos pendentes filtrados (referentes ao período considerado): " + abastecimentosPendentes.Count.ToString() + " - ciclo " + ciclo.ToString());

                    List<Int32> idsVendasGeradasBaixaAbastecimentosPendentes_Ciclo = null;
                    // A false result from printing ends the loop even when the batch was full.
                    // Sale ids it returned are still collected below.
                    if (!Abastecimento.ImprimirCuponsAbastecimentosPendentesPAFECF(abastecimentosPendentes, out idsVendasGeradasBaixaAbastecimentosPendentes_Ciclo)) necessarioOutroCiclo = false;

                    if (Util.IsNullOrEmpty(idsVendasGeradasBaixaAbastecimentosPendentes_Ciclo))
                    {
                        Util.GerarLog(TiposLog.Detalhe, "Concluiu baixa automática dos abastecimentos pendentes - RZ - PAF-ECF -> Não foram geradas vendas de baixa de abastecimentos pendentes - ciclo " + ciclo.ToString());
                    }
                    else
                    {
                        Util.GerarLog(TiposLog.Detalhe, "Concluiu baixa automática dos abastecimentos pendentes - RZ - PAF-ECF -> IDs das vendas geradas: " + string.Join(",", idsVendasGeradasBaixaAbastecimentosPendentes_Ciclo) + " - ciclo " + ciclo.ToString());
                        // Created on first use and appended across cycles, so the output holds the
                        // ids from every cycle in order.
                        idsVendasGeradasBaixaAbastecimentosPendentes = idsVendasGeradasBaixaAbastecimentosPendentes ?? new List<Int32>();
                        idsVendasGeradasBaixaAbastecimentosPendentes.AddRange(idsVendasGeradasBaixaAbastecimentosPendentes_Ciclo);
                    }

                    obterDadosIniciais = false;
                } while (necessarioOutroCiclo);

                Abastecimento.LiberarReservasAbastecimentosPendentes();
                // After the cycles end, this reload with the same cap and filter gives the
                // dispenses still pending for the remaining-balance step.
                abastecimentosPendentes = Abastecimento.RecuperarListaAbastecimentosPendentes(true,
                    0, 3000, false, false, true, maxId_UltimoAbastecimentoRecebidoAutomacao_BD);
                abastecimentosPendentes = abastecimentosPendentes ?? new List<AbastecimentoPendente>();
                abastecimentosPendentes = removerAbastecimentosRecebidosAposUltimoEncerranteConsiderado(abastecimentosPendentes, ultimosEncerrantesBicos, bicos);
                Util.GerarLog(TiposLog.Detalhe, "Qtd abastecimentos pendentes restantes após baixa automática: " + abastecimentosPendentes.Count.ToString());

                // Without a closing record, the movement date is read from the fiscal printer.
                DateTime dataMovimentoRZ = rz != null ? rz.DataMovimento : ComunicacaoECF.ObterDataMovimento();
                Boolean necessarioTratarSaldoRemanescente = verificarNecessidadeTratamentoSaldoRemanescente(dataMovimentoRZ);
                if (necessarioTratarSaldoRemanescente)
                {
                    Abastecimento.TratarEmissaoCuponsSaldoRemanescentePAFECF(abastecimentosPendentes, ultimosEncerrantesBicos,
                        maxVendaId, maxAfericaoId, maxVendaManualId, maxManutencaoBicoId, idsVendasGeradasBaixaAbastecimentosPendentes);
                    // The date is written only after the remaining-balance call returns, so a
                    // later closing for the same date skips the step. An exception leaves the date
                    // unrecorded.
                    Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.DataRZ_TratamentoSaldoRemanescente, dataMovimentoRZ.ToString("dd/MM/yyyy"));
                }

                List<ControleEncerrantesPAF> controleEncerrantes;
                // Passing true makes the report also move each control row's current reading into
                // its last-closing fields.
                imprimirRelatorioGerencialControleEncerrantes(bicos, out controleEncerrantes, ultimosEncerrantesBicos, true);

                tratarImpressaoRelatorioBicosSemComunicacao();
            }

            // Runs whether or not pumps are configured; the method itself decides if files are
            // due.
            gerarArquivosMensaisMFeMFD_PAFECF(rz);
        }

        /// <summary>
        /// Returns the highest automation dispense id across all readings, or 0 for a null or empty
        /// list. Readings with ids 120, 135 and 0 give 135.
        /// </summary>
        private static Int32 obterMaiorIdUltimoAbastecimentoRecebidoAutomacao(List<UltimoEncerranteBico> ultimosEncerrantesBicos)
        {
            return Util.IsNullOrEmpty(ultimosEncerrantesBicos) ? 0 : ultimosEncerrantesBicos.Max(u => u.IdUltimoAbastecimentoRecebidoAutomacao);
        }

        private static void gerarArquivosMensaisMFeMFD_PAFECF(Data.ReducaoZ rz)
        {
            // When ER0206PAFECF is set, no monthly files are written at all.
            if (ER0206PAFECF) return;

            // Needs ER0204PAFECF, a closing record and the BarramentoFiscal special feature;
            // otherwise nothing is done.
            if (ER0204PAFECF && rz != null && VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.BarramentoFiscal))
            {
                Boolean necessarioGerarArquivosMensais = false;
                // The id is wrapped in pipes so that one id cannot match inside another. With a
                // stored list "|3||12|", id 1 looks for "|1|" and is not found, while a bare "1"
                // would match "12".
                String textoInfoGeralComPrefixoSufixo = "|" + rz.ECF.Id.ToString() + "|";
                String idsECF_ArquivosMensaisGerados = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.IDsECF_ArquivosMFEMFDMensaisGerados) ?? String.Empty;

                if (!idsECF_ArquivosMensaisGerados.Contains(textoInfoGeralComPrefixoSufixo))
                {
                    necessarioGerarArquivosMensais = true;
                }
                else
                {
                    // The last day of the closing's month is the first day of the next month minus
                    // one day, so February of a leap year gives day 29.
                    DateTime ultimoDiaMesAtual = new DateTime(rz.DataMovimento.AddMonths(1).Year, rz.DataMovimento.AddMonths(1).Month, 1).AddDays(-1);
                    DateTime primeiroDiaMesAtual = new DateTime(rz.DataMovimento.Year, rz.DataMovimento.Month, 1);
                    // Checks whether any closing of the same ECF in this month already has its
                    // linked procedures flagged as executed. If none does, this is the first such
                    // closing of the month and the files are generated again, even for an ECF
                    // already in the list.
                    Boolean existemRzsNoMesAtualSalvasNoMes = Sistema.Sessao
                                        .QueryOver<Data.ReducaoZ>()
                                        .Where(r => r.ECF == rz.ECF &&
                                                    r.DataMovimento >= primeiroDiaMesAtual &&
                                                    r.DataMovimento <= ultimoDiaMesAtual &&
                                                    r.ExecutouProcedimentosVinculadosAReducaoZ_PAFECF)
                                        .Select(r => r.Id)
                                        .Take(1)
                                        .SingleOrDefault<Int32?>() != null;
                    if (!existemRzsNoMesAtualSalvasNoMes) necessarioGerarArquivosMensais = true;
                }

                if (necessarioGerarArquivosMensais)
                {
                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Gerando arquivo mensal de Memória Fiscal do ECF");
                    // The memory fiscal file is written first, then the detail tape file for a
                    // date range; the status message is shown for each step.
                    Boolean gerarArquivoMFCorretamente = GerarArquivoMF_ECF(true);

                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Gerando arquivo mensal de Memória de Fita Detalhe do ECF");
                    DateTime primeiroDiaPeriodo = new DateTime(rz.DataMovimento.Year, rz.DataMovimento.Month, 1);

                    // The detail file covers the whole previous calendar month. A closing in
                    // January gives December of the prior year, because subtracting a day from the
                    // first crosses the year.
                    DateTime ultimoDiaMesAnterior = primeiroDiaPeriodo.AddDays(-1);
                    DateTime primeiroDiaMesAnterior = new DateTime(ultimoDiaMesAnterior.Year, ultimoDiaMesAnterior.Month, 1);

                    Boolean gerarArquivoMFDCorretamente = GerarArquivoMFD_ECF(primeiroDiaMesAnterior, ultimoDiaMesAnterior, true);

                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    // The ECF id is appended only when absent, so each ECF appears once in the
                    // stored list no matter how many months pass.
                    if (!idsECF_ArquivosMensaisGerados.Contains(textoInfoGeralComPrefixoSufixo)) Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.IDsECF_ArquivosMFEMFDMensaisGerados, idsECF_ArquivosMensaisGerados + textoInfoGeralComPrefixoSufixo);
                }
            }
        }

        /// <summary>
        /// Reads one row with four maximum ids from the database view or procedure
        /// usp_obtem_ultimos_ids_mov. Any failure is logged and rethrown, which aborts the closing
        /// routine that called it.
        /// </summary>
        private static void obterUltimosIDsMovimentosBD(out Int32 maxVendaId, out Int32 maxVendaManualId, out Int32 maxAfericaoId, out Int32 maxManutencaoBicoId)
        {
            maxVendaId = 0; maxVendaManualId = 0; maxAfericaoId = 0; maxManutencaoBicoId = 0;
            String msgErro = null;
            try
            {
                String sqlQuery = "SELECT maxVendaId, maxVendaManualId, maxAfericaoId, maxManutencaoBicoId FROM usp_obtem_ultimos_ids_mov";
                var sql = Sistema.Sessao.CreateSQLQuery(sqlQuery);
                var retorno = sql.UniqueResult();
                // A null result or one that is not an object array counts as an error and is
                // rethrown below.
                if (retorno == null || !(retorno is Object[]))
                {
                    msgErro = "Erro na recuperação dos últimos IDs dos movimentos registrados no banco de dados: Retorno de tipo inesperado";
                }
                else
                {
                    // Each column is read with "as Int32?", so a null column, or a value boxed as
                    // another numeric type such as Int64, becomes 0 rather than throwing.
                    maxVendaId = ((Object[])retorno)[0] as Int32? ?? 0;
                    maxVendaManualId = ((Object[])retorno)[1] as Int32? ?? 0;
                    maxAfericaoId = ((Object[])retorno)[2] as Int32? ?? 0;
                    maxManutencaoBicoId = ((Object[])retorno)[3] as Int32? ?? 0;
                }
            }
            catch (Exception ex)
            {
                msgErro = "Erro na recuperação dos últimos IDs dos movimentos registrados no banco de dados: " + Util.GetExceptionDetails(ex);
            }

            // Query exceptions and unexpected result shapes both end here as one plain Exception
            // that carries the detail text.
            if (msgErro != null)
            {
                Util.GerarLog(TiposLog.Detalhe, msgErro);
                throw new Exception(msgErro);
            }
        }

        /// <summary>
        /// Keeps, per nozzle in the given list, the pending dispenses up to that nozzle's stored
        /// last automation id. When a nozzle has no reading or its id is 0, all of its dispenses
        /// are kept. Dispenses of nozzles missing from the list are dropped. For example, with a
        /// limit of 200 and pending ids 198 and 205, only 198 stays. The result is sorted by id
        /// across nozzles. Both lists must be non-null.
        /// </summary>
        private static List<AbastecimentoPendente> removerAbastecimentosRecebidosAposUltimoEncerranteConsiderado(List<AbastecimentoPendente> abastecimentosPendentes, List<UltimoEncerranteBico> ultimosEncerrantesBicos, List<Data.Bico> bicos)
        {
            List<AbastecimentoPendente> abastecimentosPendentesAvaliados = new List<AbastecimentoPendente>();
            foreach (Data.Bico bico in bicos)
            {
                UltimoEncerranteBico ultimoEncerranteBico = ultimosEncerrantesBicos.FirstOrDefault(e => e.Bico.Id == bico.Id);
                IEnumerable<AbastecimentoPendente> abastecimentosPendentesAvaliados_BicoAtual;
                if (ultimoEncerranteBico != null && ultimoEncerranteBico.IdUltimoAbastecimentoRecebidoAutomacao > 0)
                    abastecimentosPendentesAvaliados_BicoAtual = abastecimentosPendentes.Where(a => a.Bico.Id == bico.Id && a.Id <= ultimoEncerranteBico.IdUltimoAbastecimentoRecebidoAutomacao);
                else
                    abastecimentosPendentesAvaliados_BicoAtual = abastecimentosPendentes.Where(a => a.Bico.Id == bico.Id);

                abastecimentosPendentesAvaliados.AddRange(abastecimentosPendentesAvaliados_BicoAtual);
            }
            List<AbastecimentoPendente> abastecimentosPendentesAvaliados_ordenados_por_id = abastecimentosPendentesAvaliados.OrderBy(a => a.Id).ToList();
            return abastecimentosPendentesAvaliados_ordenados_por_id;
        }

        /// <summary>
        /// Returns true unless the stored date parses as dd/MM/yyyy and is on or after the movement
        /// date. An empty or unparsable value means the step is still needed.
        /// </summary>
        private static Boolean verificarNecessidadeTratamentoSaldoRemanescente(DateTime dataMovimentoRZ)
        {
            Boolean necessarioTratarSaldoRemanescente = true;

            String dataRZ_TratamentoSaldoRemanescente = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.DataRZ_TratamentoSaldoRemanescente);
            if (!Util.IsNullOrTrimEmpty(dataRZ_TratamentoSaldoRemanescente))
            {
                DateTime dataRZ = DateTime.MinValue;
                if (DateTime.TryParseExact(dataRZ_TratamentoSaldoRemanescente, "dd/MM/yyyy", null, DateTimeStyles.None, out dataRZ))
                {
                    if (dataRZ.Date >= dataMovimentoRZ.Date) necessarioTratarSaldoRemanescente = false;
                }
            }

            return necessarioTratarSaldoRemanescente;
        }

        /// <summary>
        /// Prints the report on demand with the stored readings and nozzles. The false flag leaves
        /// the control rows and replication queue untouched.
        /// </summary>
        public static void ImprimirRelatorioGerencialControleEncerrantes()
        {
            List<UltimoEncerranteBico> ultimosEncerrantesBicos = DAO.RecuperarLista<UltimoEncerranteBico>(null, null);
            if (ultimosEncerrantesBicos == null) ultimosEncerrantesBicos = new List<UltimoEncerranteBico>();

            List<Data.Bico> bicos = Bico.RecuperarTodos(false, false, false, false, true);
            List<ControleEncerrantesPAF> controlesEncerrantes;
            imprimirRelatorioGerencialControleEncerrantes(bicos, out controlesEncerrantes, ultimosEncerrantesBicos, false);
        }

        /// <summary>
        /// Builds and prints the meter control report. At closing it also saves each control row's
        /// current values as the new last-closing baseline. The out list holds the deduplicated
        /// rows, or stays empty when the report is skipped.
        /// </summary>
        private static void imprimirRelatorioGerencialControleEncerrantes(List<Data.Bico> bicos, out List<ControleEncerrantesPAF> controlesEncerrantes, List<UltimoEncerranteBico> ultimosEncerrantesBicos, Boolean atualizarControleEncerrantes_EmitiuRZ)
        {
            controlesEncerrantes = new List<ControleEncerrantesPAF>();

            // A nonzero profile value or a client that is not the national standard version skips
            // the whole report, including the row updates.
            if (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NaoEmitirRelatorioEncerrantes)) != 0) return;
            if (!Sistema.VersaoClientePadraoNacional) return;

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Sincronizando valores de encerrantes");
            // Replication is forced before the control rows are read, so the report works from the
            // synchronized values.
            Sistema.ForcarReplicacaoDados();

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Gerando relatório 'Controle de Encerrantes'");
            controlesEncerrantes = DAO.RecuperarLista<ControleEncerrantesPAF>(null, null);
            // The verification call may fill or adjust rows for the nozzles, and then only the
            // first row per nozzle is kept.
            controlesEncerrantes = Bico.VerificarPreenchimentoControleEncerrantesPAFECF(bicos, controlesEncerrantes, ultimosEncerrantesBicos);
            controlesEncerrantes = removerDuplicidadesControlesEncerrantes(controlesEncerrantes);

            Int32 nroColunas = ComunicacaoECF.ObterNumeroColunasImpressao();

            StringBuilder sbRelatorio = new StringBuilder();
            sbRelatorio.AppendLine("CONTROLE DE ENCERRANTES");

            if (Util.IsNullOrEmpty(controlesEncerrantes))
            {
                sbRelatorio.AppendLine("Nao foram encontrados os encerrantes das bombas");
                sbRelatorio.AppendLine("devido a falta de historico de abastecimentos");
            }
            else
            {
                List<String> linhasResumoEncerrantes = new List<String>();
                // Layout options come from cfwin.cfg next to the executable. A detailed-block rule
                // of 2 prints the automation nozzle number instead of the internal id. A PAF rule
                // of 2 sets the receipt flag for the reference text. The pump is printed when the
                // value is SIM, TRUE or 1, trimmed and in any case.
                Int32 regraImpressaoBicoBlocoDetalhado = Util.ToInt32(Util.LerCFG(Path.Combine(Util.PastaExecutavel, "cfwin.cfg"), "Controle Encerrantes Regra Impressao Bico Bloco Detalhado"));
                Int32 regraImpressaoBicoBlocoPAFECF = Util.ToInt32(Util.LerCFG(Path.Combine(Util.PastaExecutavel, "cfwin.cfg"), "Controle Encerrantes Regra Impressao Bico Bloco PAF-ECF"));
                String imprimirBombaBlocoDetalhado_Texto = Util.LerCFG(Path.Combine(Util.PastaExecutavel, "cfwin.cfg"), "Controle Encerrantes Imprimir Bomba Bloco Detalhado");
                Boolean imprimirBombaBlocoDetalhado = new String[] { "SIM", "TRUE", "1" }.Contains(imprimirBombaBlocoDetalhado_Texto.Trim().ToUpper());
                List<ComandoBD> comandosBD = new List<ComandoBD>();
                // Rows are handled in nozzle id order, which fixes the printed order.
                foreach (ControleEncerrantesPAF controleEnc in controlesEncerrantes.OrderBy(c => c.Bico.Id))
                {
                    Data.Bico bico = bicos.FirstOrDefault(b => b.Id == controleEnc.Bico.Id);
                    // A row whose nozzle is not in the list prints nothing and gets no reading. At
                    // closing it is still updated below with its own current values.
                    Boolean bicoEncontradoBD = bico != null && bico.Id > 0;
                    UltimoEncerranteBico ultimoEncerranteBico = null;
                    if (bicoEncontradoBD) ultimoEncerranteBico = ultimosEncerrantesBicos.FirstOrDefault(u => u.Bico.Id == controleEnc.Bico.Id);

                    Int32 idUltimoAbastecimentoAtual = 0;
                    Double qtdTotalAbastecidoPeriodo;
                    Double encerranteAtual;
                    // The stored reading is used when its automation id has reached the row's
                    // current id. The volume is then re-summed from the dispense after the last
                    // closing id through the reading's id. For example, last closing id 100 and
                    // reading id 150 sum ids 101 to 150.
                    if (ultimoEncerranteBico != null && ultimoEncerranteBico.IdUltimoAbastecimentoRecebidoAutomacao >= controleEnc.IdUltimoAbastecimentoAtual)
                    {
                        idUltimoAbastecimentoAtual = ultimoEncerranteBico.IdUltimoAbastecimentoRecebidoAutomacao;
                        encerranteAtual = ultimoEncerranteBico.UltimoEncerrante;
                        qtdTotalAbastecidoPeriodo = Abastecimento.ObterQuantidadeTotalLitrosAbastecimentosIntervaloIDs
                            (Sistema.Sessao, bico.Id, controleEnc.IdUltimoAbastecimentoUltimaRZ + 1, ultimoEncerranteBico.IdUltimoAbastecimentoRecebidoAutomacao);
                    }
                    else
                    {
                        idUltimoAbastecimentoAtual = controleEnc.IdUltimoAbastecimentoAtual;
                        encerranteAtual = controleEnc.EncerranteAtual;
                        qtdTotalAbastecidoPeriodo = controleEnc.QuantidadeTotalAbastecidaPeriodo;
                    }
                    // A missing or non-positive reading falls back to the last closing reading
                    // with zero volume, and a negative baseline is shown as 0.
                    if (encerranteAtual <= 0)
                    {
                        encerranteAtual = controleEnc.EncerranteUltimaRZ;
                        qtdTotalAbastecidoPeriodo = 0;
                        if (encerranteAtual < 0) encerranteAtual = 0;
                    }
                    if (bicoEncontradoBD)
                    {
                        qtdTotalAbastecidoPeriodo = Math.Round(qtdTotalAbastecidoPeriodo, bico.NumeroCasasDecimaisEncerrante);
                        if (qtdTotalAbastecidoPeriodo > 0)
                        {
                            // A positive summed volume within 0.2 of the meter difference is
                            // replaced by that difference. With 2 decimals, EI 1000.00, EF 1150.10
                            // and a sum of 150.00, the gap is 0.10, so the volume becomes 150.10.
                            // A sum of 149.80 leaves a gap of 0.30 and is kept.
                            if (Math.Abs(Math.Round(Math.Round(Math.Round(encerranteAtual, bico.NumeroCasasDecimaisEncerrante) - Math.Round(controleEnc.EncerranteUltimaRZ, bico.NumeroCasasDecimaisEncerrante), bico.NumeroCasasDecimaisEncerrante) - qtdTotalAbastecidoPeriodo, bico.NumeroCasasDecimaisEncerrante)) < 0.2)
                                qtdTotalAbastecidoPeriodo = Math.Round(Math.Round(encerranteAtual, bico.NumeroCasasDecimaisEncerrante) - Math.Round(controleEnc.EncerranteUltimaRZ, bico.NumeroCasasDecimaisEncerrante), bico.NumeroCasasDecimaisEncerrante);
                        }

                        Int32 tanque = bico.Tanque != null ? bico.Tanque.Id : 0;
                        // The pump number printed is the nozzle's automation point, and it is 0
                        // when no pump is linked.
                        Int32 bomba = bico.Bomba != null ? Util.ToInt32(bico.AutomacaoPonto) : 0;
                        // Builds a format string with one zero per decimal place, so 3 decimals
                        // give "0.000".
                        String formatacaoNroCasasDecimaisEncerrante = "0." + new String('0', bico.NumeroCasasDecimaisEncerrante);

                        Boolean cupom_PAF = regraImpressaoBicoBlocoPAFECF == 2;
                        // The reference line is used on its own without the feature, or collected
                        // for the summary at the end with it.
                        String referenciaBico = "#CE:" + ObterTextoReferenciaAbastecimento(bico, qtdTotalAbastecidoPeriodo, controleEnc.EncerranteUltimaRZ, encerranteAtual, cupom_PAF, null, true);

                        // With this feature each nozzle gets a two-line detailed block with tank,
                        // nozzle, fuel, start and end readings and volume, and the reference lines
                        // are printed together after a dashed rule.
                        if (VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.BombaEncerranteCheckOutCaixa))
                        {
                            sbRelatorio.AppendLine();
                            String descricaoBico = (regraImpressaoBicoBlocoDetalhado == 2 ? bico.AutomacaoBico.GetValueOrDefault().ToString() : bico.Id.ToString());
                            String descricaoBomba = (imprimirBombaBlocoDetalhado ? " Bomba " + bomba.ToString() : String.Empty);
                            sbRelatorio.AppendLine(Util.SubstringEx(
                                String.Format("Tanque {0}{3} Bico {1} {2}", tanque, descricaoBico, bico.DescricaoCombustivel, descricaoBomba), nroColunas
                            ));
                            sbRelatorio.AppendLine(Util.SubstringEx(
                                String.Format("EI={0} EF={1} VOL={2} {3}",
                                    controleEnc.EncerranteUltimaRZ.ToString(formatacaoNroCasasDecimaisEncerrante),
                                    encerranteAtual.ToString(formatacaoNroCasasDecimaisEncerrante),
                                    qtdTotalAbastecidoPeriodo.ToString(formatacaoNroCasasDecimaisEncerrante),
                                    bico.Tanque != null ? bico.Tanque.Combustivel.Tipo.SiglaUnidadeMedida : String.Empty), nroColunas
                            ));
                            linhasResumoEncerrantes.Add(referenciaBico);
                        }
                        else sbRelatorio.AppendLine(referenciaBico);
                    }

                    // At closing the current reading becomes the new baseline and the period
                    // volume resets to 0. An update of each row and a replication task for it are
                    // queued, to be run together in one transaction.
                    if (atualizarControleEncerrantes_EmitiuRZ)
                    {
                        controleEnc.IdUltimoAbastecimentoUltimaRZ = idUltimoAbastecimentoAtual;
                        controleEnc.EncerranteUltimaRZ = encerranteAtual;
                        controleEnc.IdUltimoAbastecimentoAtual = idUltimoAbastecimentoAtual;
                        controleEnc.EncerranteAtual = encerranteAtual;
                        controleEnc.QuantidadeTotalAbastecidaPeriodo = 0;

                        Data.TarefaReplicacao tr;
                        Replicacao.AdicionarTarefaFilaReplicacao(controleEnc.Id.ToString(), "CONTR_ENCERRANTES_PAF", false, out tr);

                        comandosBD.Add(new ComandoBD(controleEnc, TipoComandoBD.Update));
                        comandosBD.Add(new ComandoBD(tr, TipoComandoBD.Insert));
                    }
                }

                // The updates are stored before the report is sent to the printer.
                if (atualizarControleEncerrantes_EmitiuRZ) DAO.ExecutarComandosTransacionados(comandosBD);

                if (!Util.IsNullOrEmpty(linhasResumoEncerrantes))
                {
                    sbRelatorio.AppendLine();
                    sbRelatorio.AppendLine(new String('-', nroColunas));
                    foreach (String linhaResumoEncerrante in linhasResumoEncerrantes) sbRelatorio.AppendLine(linhaResumoEncerrante);
                }
            }
            
            String escritaRelatorioEmArquivo = sbRelatorio.ToString();
            // In development mode the report text is also written to ControleEncerrantes.txt next
            // to the executable.
            if (CacheDados.ModoDesenvolvimento) File.WriteAllText(Path.Combine(Util.PastaExecutavel, "ControleEncerrantes.txt"), escritaRelatorioEmArquivo);

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório de encerrantes");
            ComunicacaoECF.ImprimirRelatorioGerencial(IndiceTipoRelatorioGerencialControleEncerrantes, escritaRelatorioEmArquivo);

            if (atualizarControleEncerrantes_EmitiuRZ)
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Sincronizando valores de encerrantes");
                // A second replication after the closing updates sends the new baselines out.
                Sistema.ForcarReplicacaoDados();
            }

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        /// <summary>
        /// Keeps the first row for each nozzle id in input order and drops the rest. Rows for
        /// nozzles 2, 5 and 2 give the first 2 and the 5.
        /// </summary>
        private static List<ControleEncerrantesPAF> removerDuplicidadesControlesEncerrantes(List<ControleEncerrantesPAF> controlesEncerrantes)
        {
            List<ControleEncerrantesPAF> controlesEncerrantes_semDuplicidade = new List<ControleEncerrantesPAF>();
            List<Int32> idsBicos = new List<Int32>();
            foreach (ControleEncerrantesPAF controle in controlesEncerrantes)
            {
                if (!idsBicos.Contains(controle.Bico.Id))
                {
                    controlesEncerrantes_semDuplicidade.Add(controle);
                    idsBicos.Add(controle.Bico.Id);
                }
            }
            return controlesEncerrantes_semDuplicidade;
        }

        #endregion

        /// <summary>
        /// Prints every pending dispense grouped by nozzle and ordered by time, each line prefixed
        /// "#AP:". When nothing is pending, only a message is shown and nothing is printed.
        /// </summary>
        public static void ImprimirRelatorioAbastecimentosPendentes()
        {
            List<AbastecimentoPendente> abastecimentosPendentes = Abastecimento.RecuperarListaAbastecimentosPendentes(false);
            if (Util.IsNullOrEmpty(abastecimentosPendentes))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem abastecimentos pendentes");
                return;
            }

            StringBuilder sbRelatorio = new StringBuilder();
            foreach (AbastecimentoPendente ap in abastecimentosPendentes.OrderBy(ap => ap.Bico.Id).ThenBy(ap => ap.DataHora))
            {
                sbRelatorio.AppendLine("#AP:" + ObterTextoReferenciaAbastecimento(ap));
            }
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório de abastecimentos pendentes");
            ComunicacaoECF.ImprimirRelatorioGerencial(IndiceTipoRelatorioGerencialAbastecimentosPendentes, sbRelatorio.ToString());
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }
    }
}
