/*
 * Gathers the data needed to print a cheque and builds its text description, and records and reads
 * back the history of cheque credit consultations. DadosChequeImpressao is filled either from a
 * received cheque, with the payee taken from the system registration, or from an issued change
 * cheque, which uses its checking account's bank and its nominal name instead.
 * HistoricoConsultaCheque saves each consultation result with the terminal, shift and movement
 * date of the last cash register. It writes the new id back into the consultation, and later lists
 * past consultations for a CPF/CNPJ newest first, optionally leaving out one id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    public class DadosChequeImpressao
    {
        public Data.Banco Banco { get; set; }
        public string Numero { get; set; }
        public double Valor { get; set; }
        public DateTime DataDeposito { get; set; }
        public string NomeFavorecido { get; set; }
        public bool ChequeTroco { get; set; }
        public Data.ChequeEmitido ChequeTrocoOriginal { get; set; }
        public bool ImprimirCopiaCheque { get; set; }

        /// <summary>
        /// Received cheque: ChequeTroco is false, so the description shows the bank line rather
        /// than an account line.
        /// </summary>
        public DadosChequeImpressao(Data.Cheque cheque)
        {
            this.Banco = cheque.Banco;
            Numero = cheque.NumeroCheque;
            Valor = cheque.Valor;
            DataDeposito = cheque.DataDeposito;
            NomeFavorecido = Sistema.Registro.RazaoSocial;
            ChequeTroco = false;
            ChequeTrocoOriginal = null;
            ImprimirCopiaCheque = false;
        }

        /// <summary>
        /// Banco stays null when the change cheque has no checking account; that is harmless for
        /// the description, which uses the account, not the bank, for change cheques.
        /// </summary>
        public DadosChequeImpressao(Data.ChequeEmitido chequeTroco, bool imprimirCopiaChequeTroco)
        {
            if (chequeTroco.ContaCorrente != null)
            {
                this.Banco = chequeTroco.ContaCorrente.Banco;
            }

            Numero = chequeTroco.NumeroCheque;
            Valor = chequeTroco.ValorTotal;
            DataDeposito = chequeTroco.DataDeposito;
            NomeFavorecido = chequeTroco.Nominal;
            ChequeTroco = true;
            ChequeTrocoOriginal = chequeTroco;
            ImprimirCopiaCheque = imprimirCopiaChequeTroco;
        }

        /// <summary>
        /// Builds lines separated by CRLF. The first line depends on the kind of cheque: for a
        /// change cheque it is the account line, for any other cheque the bank name. The number,
        /// deposit date and value lines follow, with the value last and without a trailing line
        /// break.
        /// </summary>
        public virtual string ObterDescricaoCheque()
        {
            string descricao = string.Empty;

            if (ChequeTroco)
            {
                // The account line appears only when the account exists, has a positive Id and a
                // non-blank description; otherwise a change cheque's text starts directly with the
                // number or date.
                if (ChequeTrocoOriginal != null
                    && ChequeTrocoOriginal.ContaCorrente != null
                    && ChequeTrocoOriginal.ContaCorrente.Id > 0
                    && !Util.IsNullOrTrimEmpty(ChequeTrocoOriginal.ContaCorrente.Descricao))
                {
                    descricao += string.Format("Conta corrente: {0} - {1}", ChequeTrocoOriginal.ContaCorrente.Id, ChequeTrocoOriginal.ContaCorrente.Descricao) + "\r\n";
                }
            }
            else if (this.Banco != null && this.Banco.NomeBanco != null)
            {
                descricao += "Banco: " + this.Banco.NomeBanco + "\r\n";
            }

            // The number line is skipped when nothing is left after Util.ObterApenasNumeros and
            // removing every '0'. For example, a result of "0000" leaves "" and is skipped, while
            // "00123" leaves "123" and is printed.
            if (Numero != null && Util.ObterApenasNumeros(Numero.Trim()).Replace("0", "").Length > 0)
            {
                descricao += "Número: " + Numero + "\r\n";
            }

            descricao += "Data para depósito: " + DataDeposito.ToString("dd/MM/yyyy") + "\r\n";
            // The "c" format uses the current culture's currency symbol and decimals.
            descricao += "Valor: " + Valor.ToString("c");

            return descricao;
        }
    }

    public class ListaChequesEmitidos : BindingList<Data.ChequeEmitido>
    {
    }

    public class HistoricoConsultaCheque
    {
        /// <summary>
        /// The saved record's Id is copied back into consulta.IdConsulta, so the caller can pass it
        /// to RecuperarHistorico as the id to leave out.
        /// </summary>
        public static void RegistrarConsultaRealizada(Data.RetornoConsultaCheque consulta, Data.Funcionario funcionario)
        {
            Data.HistoricoConsultaCheque historico = new Data.HistoricoConsultaCheque();
            historico.CPF_CNPJ_Consultado = consulta.CPF_CNPJ;
            historico.DataHoraConsulta = DateTime.Now;
            historico.DataMovimento = Sistema.UltimoCaixa.DataMovimento;
            historico.Funcionario = funcionario;
            historico.MensagensResultado = consulta.Mensagem;
            historico.NumeroPDV = Sistema.NumeroTerminal;
            historico.TipoResultadoConsultaInterna = consulta.ResultadoConsultaInterna;
            historico.Turno = (int)Sistema.UltimoCaixa.Turno;
            historico.ConsultaServicoExternoRetornouOcorrencia = consulta.ConsultaServicoExternoRetornouOcorrencia;
            historico.OcorreuErroConsultaServicoExterno = consulta.ErroConsultaServicoExterno;

            DAO.Salvar(historico);

            consulta.IdConsulta = historico.Id;
        }

        public static List<Data.HistoricoConsultaCheque> RecuperarHistorico(string cpf_cnpj, int qtdConsultas, int idConsultaAtual_NaoRecuperar)
        {
            // Clearing the shared session first makes the query read from the database instead of
            // returning entities already held in the session.
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.HistoricoConsultaCheque>();
            criteria.Add(Restrictions.Eq("CPF_CNPJ_Consultado", cpf_cnpj));

            // Zero or a negative id means no consultation is excluded.
            if (idConsultaAtual_NaoRecuperar > 0)
            {
                criteria.Add(Restrictions.Not(Restrictions.IdEq(idConsultaAtual_NaoRecuperar)));
            }

            criteria.AddOrder(Order.Desc("DataHoraConsulta"));
            // Combined with the descending order, this keeps only the qtdConsultas most recent
            // consultations.
            criteria.SetMaxResults(qtdConsultas);

            if (DAO.LazyLoad)
            {
                // ForcarUnproxy is switched on only for this call and switched off again before
                // returning.
                CacheDados.ForcarUnproxy = true;
                List<Data.HistoricoConsultaCheque> historico = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.HistoricoConsultaCheque>(Sistema.Sessao, criteria, 3);
                CacheDados.ForcarUnproxy = false;
                return historico;
            }

            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.HistoricoConsultaCheque>(Sistema.Sessao, criteria, 3);
        }
    }
}
