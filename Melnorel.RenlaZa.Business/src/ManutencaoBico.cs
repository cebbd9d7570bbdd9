/*
 * Records and removes nozzle meter discontinuities while keeping tank stock in step, and supports
 * the fiscal report on them. Saving and deleting each build a list of ComandoBD entries holding
 * the record change plus a stock movement command from EstoqueTanqueCombustivel. The whole list is
 * then handed to DAO.ExecutarComandosTransacionados in one call. Saving may also queue an update
 * of the nozzle's last reading, depending on the caller's flag or on a yes/no question to the
 * user. The remaining methods query Sistema.Sessao for discontinuities in a date range or for the
 * highest record id, and print a management report through ComunicacaoECF.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using NHibernate;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    public class ManutencaoBico
    {
        /// <summary>
        /// The record is timestamped before it is queued, so the saved DataHoraUltimaAlteracao
        /// belongs to this save. Commands are queued in a fixed order: the save, the optional
        /// last-reading update, then the stock adjustment.
        /// </summary>
        public static void SalvarManutencaoBico(Data.ManutencaoBico manutencaoBico, bool registroDescontinuidadeNecessarioDevidoDivergenciaDetectadaEncerrantes)
        {
            //Ultima alteração feita em relação a manutenção do bico
            manutencaoBico.DataHoraUltimaAlteracao = DateTime.Now;

            List<ComandoBD> comandosSQL = new List<ComandoBD>();
            //Adiciona o salvamento da manutenção
            comandosSQL.Add(new ComandoBD() { Objeto = manutencaoBico, TipoComando = TipoComandoBD.CMD_BD_Save });

            // When the flag says the discontinuity came from a detected reading divergence, the
            // user is never asked and the last reading is left unchanged. Otherwise the user is
            // asked whether any fueling happened since the event, and only a No answer turns the
            // update on.
            bool atualizarUltimoEncerranteBico = false;
            if (registroDescontinuidadeNecessarioDevidoDivergenciaDetectadaEncerrantes)
                atualizarUltimoEncerranteBico = false;
            else
                if(!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Depois da ocorrência que causou esta descontinuidade do encerrante, já foi realizado algum abastecimento nesse bico?", Data.Enum.TiposMensagem.Aviso))
                    atualizarUltimoEncerranteBico = true;

            //Caso tenha informado Não, pode atualizar o ultimo encerrante do bico para o informado na descontinuidade
            if(atualizarUltimoEncerranteBico)
                Bico.PrepararComandoAtualizacaoUltimoEncerranteBico(manutencaoBico.Bico, manutencaoBico.EncerrantePosterior, false, ref comandosSQL);

            // This is the difference between the readings before and after the event, and it is
            // passed to the stock routine. For example, EncerranteAnterior 1520.5 and
            // EncerrantePosterior 1500.0 give 20.5, while a later reading above the earlier one
            // gives a negative value.
            double qtdCombustivelDescontinuado = manutencaoBico.EncerranteAnterior - manutencaoBico.EncerrantePosterior;

            //Utiliza as rotinas existentes para descontar um abastecimento do estoque do tanque com isso as rotinas de estoque manterão-se consistentes
            //Chamada para ajustar as baixas do estoque do tanque relativo a descontinuidade do encerrante no bico atual
            comandosSQL.Add(new ComandoBD(EstoqueTanqueCombustivel.ObterComandoSQLAtualizacaoMovimentoBico_TotalManutencoesBicoTurno(manutencaoBico.Bico, qtdCombustivelDescontinuado), TipoComandoBD.CMD_BD_Execute));
            
            //Realiza os comandos SQL de forma transacionada
            DAO.ExecutarComandosTransacionados(comandosSQL);
        }

        /// <summary>
        /// Queues the delete and the same stock command used when saving, but with a quantity of 0,
        /// then runs both in one call.
        /// </summary>
        public static void ExcluirManutencaoBico(Data.ManutencaoBico manutencaoBico)
        {
            List<ComandoBD> comandosSQL = new List<ComandoBD>();
            comandosSQL.Add(new ComandoBD(manutencaoBico, TipoComandoBD.CMD_BD_Delete));

            //Utiliza as rotinas existentes para descontar um abastecimento do estoque do tanque com isso as rotinas de estoque manterão-se consistentes
            //Chamada para ajustar as baixas do estoque do tanque relativo a descontinuidade do encerrante no bico atual
            comandosSQL.Add(new ComandoBD(EstoqueTanqueCombustivel.ObterComandoSQLAtualizacaoMovimentoBico_TotalManutencoesBicoTurno(manutencaoBico.Bico, 0), TipoComandoBD.CMD_BD_Execute));
            
            //Realiza os comandos SQL de forma transacionada
            DAO.ExecutarComandosTransacionados(comandosSQL);
        }

        // O relatorio foi alterado pois estava repetindo
        // para cada bico
        public static List<Data.ManutencaoBico> RecuperarManutencoesBicoFiscal(DateTime dataInicial, DateTime dataFinal)
        {
            // The date range includes both ends, and only records of type
            // DescontinuidadeDoEncerrante match. Each result is built by the projection and filled
            // with only the listed fields. Its Bico carries just Id, AutomacaoBico (the type
            // default when null), AutomacaoPonto, and a Bomba that holds only an Id, which is 0
            // when the nozzle has no pump.
            List<Data.ManutencaoBico> descontinuidade = 
                DAO
                    .Query<Data.ManutencaoBico>(Sistema.Sessao)
                    .Where
                    (
                        m => 
                            m.DataMovimento >= dataInicial && m.DataMovimento <= dataFinal
                        &&  m.TipoRegistroManutencaoBicoNumerico == (int)Data.Enum.TipoManutencaoBico.MANUTENCAO
                    )
                    .Select
                    (
                         m => new Data.ManutencaoBico()
                         {
                             Id = m.Id,
                             Bico = new Data.Bico() { Id = m.Bico.Id, Bomba = new Data.Bomba { Id = m.Bico.Bomba != null ? m.Bico.Bomba.Id : 0 }, AutomacaoBico = m.Bico.AutomacaoBico.GetValueOrDefault(), AutomacaoPonto = m.Bico.AutomacaoPonto },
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
                             Turno = m.Turno
                         }
                     )                       
                    .ToList<Data.ManutencaoBico>();

            return descontinuidade;
        }

        /// <summary>
        /// Returns the largest Id among all ManutencaoBico records, computed by a Max projection in
        /// the database instead of by loading the records.
        /// </summary>
        internal static int RecuperarIdUltimaManutencaoBico()
        {
            //Devido ao cache de sessão do Nhibernate talvez curtiar a lista de manutenções de bico que este com estado antigo
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(Data.ManutencaoBico))
                .SetProjection(Projections.Max("Id"));

            return criteria.UniqueResult<int>();
        }

        /// <summary>
        /// Imprime uma o relatório gerencial da DE com as informações da divergencia de encerrante
        /// </summary>
        /// <param name="pDescontinuidadeEncerrantes">O objeto com os incrementais da Descontinuidade</param>
        /// <returns></returns>
        public static bool ImprimirRelatorioGerencialDescontinuidadeEncerrante(Data.ManutencaoBico pDescontinuidadeEncerrantes)
        {
            //Exibir no status do progresso que a impressão do relatório está em execução.
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo relatório de Descontinuidade do Encerrante");

            int colunas = ComunicacaoECF.ObterNumeroColunasImpressao();

            // The report text is assembled line by line with \n separators, and a blank line
            // follows the header and each free-text section.
            string msg = "DESCONTINUIDADE DE ENCERRANTES \n\n";
            // The pump line prints the nozzle's AutomacaoPonto, while the nozzle line prints its
            // Id.
            msg = msg + "Numero da Bomba:" + pDescontinuidadeEncerrantes.Bico.AutomacaoPonto + "\n";
            msg = msg + "Numero do Bico:" + pDescontinuidadeEncerrantes.Bico.Id.ToString() + "\n";
            msg = msg + "Data da ocorrencia:" + pDescontinuidadeEncerrantes.DataMovimento.ToShortDateString() + "\n";
            msg = msg + "Hora da ocorrencia:" + pDescontinuidadeEncerrantes.DataHora.TimeOfDay.ToString() + "\n";
            // Motivo, JustificativaOcorrencia and MedidasAdotadas fall back to fixed placeholder
            // text when they are null, empty or only whitespace, so each heading always has a
            // body.
            msg = msg + "Motivo da ocorrencia: \n" + (Util.IsNullOrTrimEmpty(pDescontinuidadeEncerrantes.Motivo) ? "Não informado" : pDescontinuidadeEncerrantes.Motivo) + "\n\n";
            msg = msg + "Justificativa da ocorrencia: \n" + (Util.IsNullOrTrimEmpty(pDescontinuidadeEncerrantes.JustificativaOcorrencia) ? "Não informada" : pDescontinuidadeEncerrantes.JustificativaOcorrencia) + "\n\n";
            msg = msg + "Medidas adotadas: \n" + (Util.IsNullOrTrimEmpty(pDescontinuidadeEncerrantes.MedidasAdotadas) ? "Não informadas" : pDescontinuidadeEncerrantes.MedidasAdotadas) + "\n\n";
            // The closing #DE line carries the nozzle reference and the before and after readings,
            // as formatted by Fiscal.ObterTextoReferenciaBicoEncerrantes.
            msg = msg + "#DE:" + Fiscal.ObterTextoReferenciaBicoEncerrantes(pDescontinuidadeEncerrantes.Bico, pDescontinuidadeEncerrantes.EncerranteAnterior, pDescontinuidadeEncerrantes.EncerrantePosterior) + "\n";

            //Envia a impressão do relatório gerencial
            ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialDescontinuidadeEncerrantes, msg);


            // Every path that reaches this point returns true, and the method has no false result.
            return true;
        }
    }
}
