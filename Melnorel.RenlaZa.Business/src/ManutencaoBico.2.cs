/*
 * Saves and deletes nozzle maintenance entries (encerrante discontinuities), reads them for fiscal
 * reporting and prints a managerial report for one entry. Saving and deleting each build a list of
 * ComandoBD commands and hand the whole list to DAO.ExecutarComandosTransacionados in a single
 * call. The commands are the entity itself, an optional update of the nozzle's last encerrante,
 * and an SQL update of the turn's maintenance total. The fiscal query builds new objects inside
 * the query, filling only the fields the report needs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    public class ManutencaoBico
    {
        #region Comandos Específicos para Manutenção de Encerrantes

        /// <summary>
        /// When the discontinuity was forced by a detected encerrante divergence, no question is
        /// asked and the nozzle's last encerrante is left as it is. Otherwise the user is asked
        /// whether any fuelling happened after the occurrence. Answering "no" makes the save also
        /// set the nozzle's last encerrante to EncerrantePosterior; answering "yes" leaves it
        /// unchanged.
        /// </summary>
        public static void SalvarManutencaoBico(Data.ManutencaoBico manutencaoBico, bool registroDescontinuidadeNecessarioDevidoDivergenciaDetectadaEncerrantes)
        {
            // Stamped before the entity is queued, so the saved row carries this time.
            manutencaoBico.DataHoraUltimaAlteracao = DateTime.Now;

            List<ComandoBD> comandosBD = new List<ComandoBD>();

            // The entity command goes first in the list, ahead of the encerrante and total updates
            // added below.
            comandosBD.Add(new ComandoBD() { Objeto = manutencaoBico, TipoComando = TipoComandoBD.InserirOuAtualizar });

            bool perguntarSeRecalculaComandosAtualizacaoUltimoEncerranteBico = false;

            if (registroDescontinuidadeNecessarioDevidoDivergenciaDetectadaEncerrantes)
            {
                perguntarSeRecalculaComandosAtualizacaoUltimoEncerranteBico = false;
            }
            else
            {
                if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Depois da ocorrência que causou esta descontinuidade do encerrante, já foi realizado algum abastecimento nesse bico?", TiposMensagem.Pergunta))
                {
                    perguntarSeRecalculaComandosAtualizacaoUltimoEncerranteBico = true;
                }
            }

            if (perguntarSeRecalculaComandosAtualizacaoUltimoEncerranteBico)
            {
                Bico.PrepararComandoAtualizacaoUltimoEncerranteBico(manutencaoBico.Bico, manutencaoBico.EncerrantePosterior, false, ref comandosBD);
            }

            // The total is the drop between the two readings. For example, EncerranteAnterior
            // 1500.0 and EncerrantePosterior 1200.0 give 300.0, and a posterior reading above the
            // anterior one gives a negative value.
            Double totalizadorManutencoesBico = manutencaoBico.EncerranteAnterior - manutencaoBico.EncerrantePosterior;

            // Added last, so this SQL update comes after the entity and encerrante commands in the
            // same batch.
            comandosBD.Add(new ComandoBD(EstoqueTanqueCombustivel.ObterComandoSQLAtualizacaoMovimentoBico_TotalManutencoesBicoTurno(manutencaoBico.Bico, totalizadorManutencoesBico), TipoComandoBD.ExecutarSQL));

            DAO.ExecutarComandosTransacionados(comandosBD);
        }

        /// <summary>
        /// Deletes the entry and, in the same batch, sends 0 as the maintenance total for the
        /// nozzle's turn movement.
        /// </summary>
        public static void ExcluirManutencaoBico(Data.ManutencaoBico manutencaoBico)
        {
            DAO.ExecutarComandosTransacionados(
                new List<ComandoBD>()
                {
                    new ComandoBD(manutencaoBico, TipoComandoBD.Excluir),
                    new ComandoBD(EstoqueTanqueCombustivel.ObterComandoSQLAtualizacaoMovimentoBico_TotalManutencoesBicoTurno(manutencaoBico.Bico, 0)
                                 ,TipoComandoBD.ExecutarSQL)
                });
        }

        /// <summary>
        /// Both dates are inclusive, and only entries of type MANUTENCAO are returned.
        /// </summary>
        public static List<Data.ManutencaoBico> RecuperarManutencoesBicoFiscal(DateTime dataInicial, DateTime dataFinal)
        {
            return (
                        from m in DAO.Query<Data.ManutencaoBico>(Sistema.Sessao)
                        where m.DataMovimento >= dataInicial && m.DataMovimento <= dataFinal                         
                                && m.TipoRegistroManutencaoBicoNumerico == (int)TipoManutencaoBico.MANUTENCAO                             
                        select new Data.ManutencaoBico()
                                {
                                    // Each result is a new object carrying only the selected
                                    // fields, not the session's own entity. Bomba.Id falls back to
                                    // 0 when the nozzle has no pump, and a null AutomacaoBico
                                    // becomes false.
                                    Id = m.Id,

                                    Bico = new Data.Bico()
                                        {
                                            Id = m.Bico.Id,
                                            Bomba = new Data.Bomba() { Id = m.Bico.Bomba != null ? m.Bico.Bomba.Id : 0 },
                                            AutomacaoBico = m.Bico.AutomacaoBico ?? false,
                                            AutomacaoPonto = m.Bico.AutomacaoPonto,
                                        },

                                    DataHora = m.DataHora,
                                    DataMovimento = m.DataMovimento,
                                    Motivo = m.Motivo,

                                    CNPJ_Empresa = m.CNPJ_Empresa,
                                    CPF_Tecnico = m.CPF_Tecnico,

                                    NumeroLacreRemovido = m.NumeroLacreRemovido,
                                    NumeroLacreAplicado = m.NumeroLacreAplicado,

                                    EncerranteAnterior = m.EncerranteAnterior,
                                    EncerrantePosterior = m.EncerrantePosterior,

                                    HashCodePAFECF = m.HashCodePAFECF,
                                    JustificativaOcorrencia = m.JustificativaOcorrencia,
                                    MedidasAdotadas = m.MedidasAdotadas,

                                    NomeTecnico = m.NomeTecnico,
                                    NumeroIntervencao = m.NumeroIntervencao,

                                    NumeroPDV = m.NumeroPDV,
                                    TipoRegistroManutencaoBicoNumerico = m.TipoRegistroManutencaoBicoNumerico,
                                    Turno = m.Turno,
                                }).ToList<Data.ManutencaoBico>();
        }

        /// <summary>
        /// Clears the session, then asks the database for the highest ManutencaoBico Id through a
        /// Max projection, without loading the entities.
        /// </summary>
        internal static int RecuperarIdUltimaManutencaoBico()
        {
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
            return Sistema.Sessao.CreateCriteria<Data.ManutencaoBico>()
                                 .SetProjection(NHibernate.Criterion.Projections.Max("Id"))
                                 .UniqueResult<int>();
        }

        #endregion
        
        /// <summary>
        /// Shows a status message, builds the report text with "\n" line breaks and prints it
        /// through ComunicacaoECF as the discontinuity managerial report type. The method returns
        /// true whenever the print call returns without throwing.
        /// </summary>
        public static bool ImprimirRelatorioGerencialDescontinuidadeEncerrante(Data.ManutencaoBico pDescontinuidadeEncerrantes)
        {
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório de Descontinuidade do Encerrante");

            Int32 nroColunas = ComunicacaoECF.ObterNumeroColunasImpressao();

            string Msg = "DESCONTINUIDADE DE ENCERRANTES \n\n";
            // The pump line prints the nozzle's AutomacaoPonto, and the nozzle line prints the
            // nozzle's Id.
            Msg = Msg + "Numero da Bomba:" + pDescontinuidadeEncerrantes.Bico.AutomacaoPonto + "\n";
            Msg = Msg + "Numero do Bico:" + pDescontinuidadeEncerrantes.Bico.Id.ToString() + "\n";
            Msg = Msg + "Data da ocorrencia:" + pDescontinuidadeEncerrantes.DataMovimento.ToShortDateString() + "\n";
            // TimeOfDay.ToString gives hh:mm:ss, with fractional seconds appended when the time
            // has them, for example "14:05:30".
            Msg = Msg + "Hora da ocorrencia:" + pDescontinuidadeEncerrantes.DataHora.TimeOfDay.ToString() + "\n";
            // Blank or null texts are replaced by fixed placeholders, so each section always has
            // content.
            Msg = Msg + "Motivo da ocorrencia: \n" + (Util.IsNullOrTrimEmpty(pDescontinuidadeEncerrantes.Motivo) ? "Não informado" : pDescontinuidadeEncerrantes.Motivo) + "\n\n";
            Msg = Msg + "Justificativa da ocorrencia: \n" + (Util.IsNullOrTrimEmpty(pDescontinuidadeEncerrantes.JustificativaOcorrencia) ? "Não informada" : pDescontinuidadeEncerrantes.JustificativaOcorrencia) + "\n\n";
            Msg = Msg + "Medidas adotadas: \n" + (Util.IsNullOrTrimEmpty(pDescontinuidadeEncerrantes.MedidasAdotadas) ? "Não informadas" : pDescontinuidadeEncerrantes.MedidasAdotadas) + "\n\n";
            // The "#DE:" line carries the reference text that Fiscal builds from the nozzle and
            // both encerrante readings.
            Msg = Msg + "#DE:" + Fiscal.ObterTextoReferenciaBicoEncerrantes(pDescontinuidadeEncerrantes.Bico, pDescontinuidadeEncerrantes.EncerranteAnterior, pDescontinuidadeEncerrantes.EncerrantePosterior) + "\n";

            ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialDescontinuidadeEncerrantes, Msg);

            return true;
        }
    }
}
