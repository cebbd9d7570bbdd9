/*
 * Stores each check credit lookup as a Data.HistoricoConsultaCheque row and reads back earlier
 * lookups for a document number. Registering copies the lookup result together with the employee,
 * the terminal number, and the date and shift of Sistema.UltimoCaixa. It then saves the row and
 * writes the new Id back into the lookup. Reading clears the session first and can skip that Id,
 * so a caller that has just registered a lookup gets only the earlier ones.
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using NHibernate;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Shares its name with the mapped entity, so the entity is always written here as
    /// Data.HistoricoConsultaCheque.
    /// </summary>
    public class HistoricoConsultaCheque
    {
        /// <summary>
        /// Sistema.UltimoCaixa must be set, because the movement date and shift are read from it.
        /// DataHoraConsulta is taken from the local clock at save time.
        /// </summary>
        public static void RegistrarConsultaRealizada(RetornoConsultaCheque consulta, Data.Funcionario funcionario)
        {
            Data.HistoricoConsultaCheque historicoConsulta = new Data.HistoricoConsultaCheque();

            historicoConsulta.CPF_CNPJ_Consultado = consulta.CPF_CNPJ;
            historicoConsulta.DataHoraConsulta = DateTime.Now;
            historicoConsulta.DataMovimento = Sistema.UltimoCaixa.DataMovimento;
            historicoConsulta.Funcionario = funcionario;
            historicoConsulta.MensagensResultado = consulta.Mensagem;
            historicoConsulta.NumeroPDV = Sistema.NumeroTerminal;
            historicoConsulta.TipoResultadoConsultaInterna = consulta.ResultadoConsultaInterna;
            historicoConsulta.Turno = (int)Sistema.UltimoCaixa.Turno;
            historicoConsulta.ConsultaServicoExternoRetornouOcorrencia = consulta.ConsultaServicoExternoRetornouOcorrencia;
            historicoConsulta.OcorreuErroConsultaServicoExterno = consulta.ErroConsultaServicoExterno;

            DAO.Salvar(historicoConsulta);

            //Observação: existem processos que atualizam a instancia do objeto de consulta e caso essa propriedade (ID) não fosse atualizada
            //eles perderiam esta ID e não poderiam fazer o correto registro de alguns processamentos relacionados
            consulta.IdConsulta = historicoConsulta.Id;
        }

        /// <summary>
        /// Returns at most qtdConsultas records for the given CPF/CNPJ, newest DataHoraConsulta
        /// first. An idConsultaAtual_NaoRecuperar of 0 or below excludes nothing.
        /// </summary>
        public static List<Data.HistoricoConsultaCheque> RecuperarHistorico(string cpf_cnpj, int qtdConsultas, int idConsultaAtual_NaoRecuperar)
        {
            //Devido ao cache de sessão do Nhibernate talvez o historico de consultas nao mostrasse a consulta
            //realizada no momento, tentando previnir isso...
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            ICriteria criteria = Sistema.Sessao.CreateCriteria(typeof(Data.HistoricoConsultaCheque));

            criteria.Add(Restrictions.Eq("CPF_CNPJ_Consultado", cpf_cnpj));
            //Verifica se é para não recupear a ultima consulta, pois ela pode ter acabado de criar no processo
            //que chama este método
            if (idConsultaAtual_NaoRecuperar > 0)
                criteria.Add(Restrictions.Not(Restrictions.IdEq(idConsultaAtual_NaoRecuperar)));
            // Passing false makes the order descending, so SetMaxResults keeps the most recent
            // lookups.
            criteria.AddOrder(new Order("DataHoraConsulta", false));
            criteria.SetMaxResults(qtdConsultas);

            // Both branches run the same query. Under lazy loading, CacheDados.ForcarUnproxy is
            // set only for the length of the call and is reset afterwards.
            if (DAO.LazyLoad)
            {
                CacheDados.ForcarUnproxy = true;
                try
                {
                    List<Data.HistoricoConsultaCheque> historicos = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.HistoricoConsultaCheque>(Sistema.Sessao, criteria, 3);
                    return historicos;
                }
                finally
                {
                    CacheDados.ForcarUnproxy = false;
                }
            }
            else
                return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.HistoricoConsultaCheque>(Sistema.Sessao, criteria, 3);
        }
    }
}
