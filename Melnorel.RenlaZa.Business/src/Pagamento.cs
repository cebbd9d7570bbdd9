/*
 * Records payments against a sale, receipt, settlement, payment exchange or pre-bill, and reads
 * them back. Every public AdicionarPagamento overload funnels into adicionarPagamento. That method
 * builds a Data.Pagamento with its card, cheque, credit-note and freight-letter details, queues
 * owner, item, payment and instalment commands, runs them through DAO, and then refreshes the
 * credit position of each client involved. The print routines total payments and change per class
 * with the two summarising helpers and send one or more management reports through ComunicacaoECF.
 * The other methods check card use against profile settings and product groups, map raw SQL rows
 * into stub entities, and fill the cached list of integrated payment services. Almost everything
 * reads the shared session in Sistema.Sessao and the caches in CacheDados, so calls assume the
 * system is already initialised.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using NHibernate;
using NHibernate.Criterion;
using Iesi.Collections.Generic;
using NHibernate.SqlCommand;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Static service with no fields of its own. Each method works only on its arguments,
    /// Sistema.Sessao, PDV.VendaAtual and the CacheDados caches, so calls carry no state between
    /// them.
    /// </summary>
    public class Pagamento
    {
        /// <summary>
        /// Sale overload that also takes freight letters. It passes null for every other owner, so
        /// the sale branch of adicionarPagamento is always taken when venda is not null.
        /// </summary>
        public static void AdicionarPagamento(Data.Venda venda, Data.FormaPagamento formaPgto, Data.CondicaoPagamento condicaoPgto, double valor, List<Data.Cheque> cheques, DetalhePagamentoCartao detalhePgtoCartao, Data.Requisicao notaPrazo, List<Data.CartaFrete> cartasFretes)
        {
            adicionarPagamento(venda, formaPgto, condicaoPgto, valor, cheques, detalhePgtoCartao, notaPrazo, null, null, cartasFretes, null, null);
        }

        /// <summary>
        /// Same as the sale overload above, but with cartasFretes null, so no freight-letter detail
        /// is created.
        /// </summary>
        public static void AdicionarPagamento(Data.Venda venda, Data.FormaPagamento formaPgto, Data.CondicaoPagamento condicaoPgto, double valor, List<Data.Cheque> cheques, DetalhePagamentoCartao detalhePgtoCartao, Data.Requisicao notaPrazo)
        {
            adicionarPagamento(venda, formaPgto, condicaoPgto, valor, cheques, detalhePgtoCartao, notaPrazo, null, null, null, null, null);
        }

        /// <summary>
        /// Receipt overload. Because venda is null, the payment is attached and saved only when
        /// receita.Valor is above zero; otherwise no owner branch matches and nothing is persisted.
        /// </summary>
        public static void AdicionarPagamento(Receita receita, Data.FormaPagamento formaPgto, Data.CondicaoPagamento condicaoPgto, double valor, List<Data.Cheque> cheques, DetalhePagamentoCartao detalhePgtoCartao, Data.Requisicao notaPrazo, List<Data.CartaFrete> cartasFretes)
        {
            adicionarPagamento(null, formaPgto, condicaoPgto, valor, cheques, detalhePgtoCartao, notaPrazo, receita, null, cartasFretes, null, null);
        }

        /// <summary>
        /// Settlement overload. The payment is saved only when quitacao.ValorTotal is above zero.
        /// </summary>
        public static void AdicionarPagamento(Data.Quitacao quitacao, Data.FormaPagamento formaPgto, Data.CondicaoPagamento condicaoPgto, double valor, List<Data.Cheque> cheques, DetalhePagamentoCartao detalhePgtoCartao, Data.Requisicao notaPrazo, List<Data.CartaFrete> cartasFretes)
        {
            adicionarPagamento(null, formaPgto, condicaoPgto, valor, cheques, detalhePgtoCartao, notaPrazo, null, quitacao, cartasFretes, null, null);
        }

        /// <summary>
        /// Payment-exchange overload. The payment is saved only when trocaFormasPgto.ValorTotal is
        /// above zero.
        /// </summary>
        internal static void AdicionarPagamento(TrocaFormasPagamento trocaFormasPgto, Data.FormaPagamento formaPgto, Data.CondicaoPagamento condicaoPgto, double valorPgto, List<Data.Cheque> detalhesCheques, DetalhePagamentoCartao detalhesCartao, Data.Requisicao notaPrazo, List<Data.CartaFrete> cartasFretes)
        {
            adicionarPagamento(null, formaPgto, condicaoPgto, valorPgto, detalhesCheques, detalhesCartao, notaPrazo, null, null, cartasFretes, trocaFormasPgto, null);
        }

        /// <summary>
        /// Pre-bill overload. The pre-bill branch is the only owner branch without a value check,
        /// so any non-null preConta receives the payment.
        /// </summary>
        public static void AdicionarPagamento(Data.PreConta preConta, Data.FormaPagamento formaPgto, Data.CondicaoPagamento condicaoPgto, double valorPgto, List<Data.Cheque> detalhesCheques, DetalhePagamentoCartao detalhesCartao, Data.Requisicao notaPrazo, List<Data.CartaFrete> cartasFretes)
        {
            adicionarPagamento(null, formaPgto, condicaoPgto, valorPgto, detalhesCheques, detalhesCartao, notaPrazo, null, null, cartasFretes, null, preConta);
        }

        /// <summary>
        /// Passes both a sale and a pre-bill. The sale branch is tested first, so whenever venda is
        /// not null the payment goes to the sale only, and preConta is neither linked nor inserted.
        /// </summary>
        public static void AdicionarPagamento(Data.Venda venda, Data.PreConta preConta, Data.FormaPagamento formaPgto, Data.CondicaoPagamento condicaoPgto, double valorPgto, List<Data.Cheque> detalhesCheques, DetalhePagamentoCartao detalhesCartao, Data.Requisicao notaPrazo, List<Data.CartaFrete> cartasFretes)
        {
            adicionarPagamento(venda, formaPgto, condicaoPgto, valorPgto, detalhesCheques, detalhesCartao, notaPrazo, null, null, cartasFretes, null, preConta);
        }

        /// <summary>
        /// Core routine. It picks exactly one owner by priority: sale, then receipt with Valor
        /// above 0, settlement with ValorTotal above 0, exchange with ValorTotal above 0, then
        /// pre-bill. If none qualifies, no command is queued, nothing is saved and no credit
        /// position is refreshed. The closing-date reads and the log entry still run, and the
        /// detail objects built below are then never persisted.
        /// </summary>
        private static void adicionarPagamento(Data.Venda venda, Data.FormaPagamento formaPgto, Data.CondicaoPagamento condicaoPgto, double valor, List<Data.Cheque> cheques, DetalhePagamentoCartao detalhePgtoCartao, Data.Requisicao notaPrazo, Receita receita, Data.Quitacao quitacao, List<Data.CartaFrete> cartasFretes, TrocaFormasPagamento trocaFormasPgto, Data.PreConta preConta)
        {
            CacheDados.gravaLogPaa("Business/Pagamento - Iniciando método AdicionarPagamento");

            // Distinct ids of clients touched by cheques, the credit note or freight letters. Each
            // one gets a single AtualizarPosicaoCreditoCliente call, and only after the commands
            // have run.
            List<int> idsClientes = new List<int>();

            Data.Pagamento pagamento = new Data.Pagamento();

            pagamento.Valor = valor;
            pagamento.FormaPagamento = formaPgto;
            // A condition with Id 0 or less counts as absent, and IdCondicaoPagamento keeps its
            // default.
            if (condicaoPgto != null && condicaoPgto.Id > 0)
                pagamento.IdCondicaoPagamento = condicaoPgto.Id;

            if (detalhePgtoCartao != null)
            {
                // The card detail always records this terminal's number, whatever the caller set.
                detalhePgtoCartao.NumeroTerminal = Sistema.NumeroTerminal;
                // Only for DEDtef and DISCtef: the first active card machine of this PDV bound to
                // the detail's GerenciadorId is attached. When no such machine exists, the detail
                // keeps whatever MaquinaCartao it already had.
                if (detalhePgtoCartao.TipoTEF == TiposTEF.DEDtef || detalhePgtoCartao.TipoTEF == TiposTEF.DISCtef)
                {
                    var maquinaCartao = Sistema.Sessao.QueryOver<MaquinaCartao>().Where(x => x.Ativo && x.GerenciadorTEFId == detalhePgtoCartao.GerenciadorId && x.PDV == Sistema.PDV.Id).Take(1).SingleOrDefault();
                    if (maquinaCartao != null)
                        detalhePgtoCartao.MaquinaCartao = maquinaCartao;
                }

                // Both ends of the payment–card-detail link are set so either object can reach the
                // other before and after saving.
                detalhePgtoCartao.Pagamento = pagamento;
                pagamento.DetalhePgtoCartao = detalhePgtoCartao;
            }

            // A null or empty cheque list creates no cheque detail at all.
            if (!Util.IsNullOrEmpty(cheques))
            {
                pagamento.DetalhePgtoCheques = new DetalhePagamentoCheque();
                pagamento.DetalhePgtoCheques.Pagamento = pagamento;

                int idxSequencia = 0;
                foreach (Data.Cheque cheque in cheques)
                {
                    // Blank holder documents stay as given; any other value is reduced to its
                    // digits, dropping dots, dashes and slashes.
                    if (!Util.IsNullOrTrimEmpty(cheque.CPF_CNPJ_Titular))
                        cheque.CPF_CNPJ_Titular = Util.ObterApenasNumeros(cheque.CPF_CNPJ_Titular);

                    // Cheques are numbered from 1 in list order, so three cheques get
                    // ContadorCheque 1, 2 and 3. The counter starts again for every payment.
                    cheque.ContadorCheque = ++idxSequencia;

                    cheque.DetalhePagamentoCheque = pagamento.DetalhePgtoCheques;
                    pagamento.DetalhePgtoCheques.Cheques.Add(cheque);

                    // Cheque.ObterClienteResponsavelCheque picks the client behind the cheque,
                    // with the sale as context when there is one. Only results with a positive Id
                    // are collected, and each id only once.
                    Data.Pessoa clienteRespCheque = Cheque.ObterClienteResponsavelCheque(cheque, venda);
                    if (clienteRespCheque != null && clienteRespCheque.Id > 0)
                    {
                        if (!idsClientes.Contains(clienteRespCheque.Id))
                            idsClientes.Add(clienteRespCheque.Id);
                    }
                }
            }

            if (notaPrazo != null)
            {
                // The credit-note detail links the payment and the requisition in both directions,
                // the same way as the card detail.
                pagamento.DetalhePgtoNotaPrazo = new DetalhePagamentoNotaPrazo();
                pagamento.DetalhePgtoNotaPrazo.Pagamento = pagamento;
                pagamento.DetalhePgtoNotaPrazo.Requisicao = notaPrazo;
                // notaPrazo.Cliente and its Prazo must be set here, because the subtype is copied
                // from them directly.
                pagamento.DetalhePgtoNotaPrazo.SubTipoPrazo = notaPrazo.Cliente.Prazo.SubtipoPrazo;
                notaPrazo.DetalhePagamentoNotaPrazo = pagamento.DetalhePgtoNotaPrazo;

                // Each instalment is pointed back at its requisition, so it carries that link when
                // the InserirOuAtualizar commands queued further down save it.
                if (!Util.IsNullOrEmpty(pagamento.DetalhePgtoNotaPrazo.Requisicao.Parcelas))
                {
                    foreach (ParcelaCrediario parcelaCred in pagamento.DetalhePgtoNotaPrazo.Requisicao.Parcelas)
                        parcelaCred.Requisicao = pagamento.DetalhePgtoNotaPrazo.Requisicao;
                }

                // The credit note's client is always collected, so its credit position is
                // refreshed after the save.
                if (!idsClientes.Contains(notaPrazo.Cliente.Id))
                    idsClientes.Add(notaPrazo.Cliente.Id);
            }

            // A non-null but empty list still creates a freight-letter detail, with no letters in
            // it.
            if (cartasFretes != null)
            {
                pagamento.DetalhePgtoCartasFrete = new DetalhePagamentoCartaFrete();
                pagamento.DetalhePgtoCartasFrete.Pagamento = pagamento;

                int idxSequenciaCf = 0;
                foreach (Data.CartaFrete cf in cartasFretes)
                {
                    // Letters are numbered from 1 in list order and stamped with today's date with
                    // no time part. Each letter must have a Cliente, whose id is collected.
                    cf.Sequencia = ++idxSequenciaCf;
                    cf.DetalhePagamentoCartaFrete = pagamento.DetalhePgtoCartasFrete;
                    cf.DataInclusao = DateTime.Today;
                    pagamento.DetalhePgtoCartasFrete.CartasFrete.Add(cf);

                    if (!idsClientes.Contains(cf.Cliente.Id))
                        idsClientes.Add(cf.Cliente.Id);
                }
            }

            // Commands run in the order they are added: the new owner's insert, sale item updates,
            // the payment insert, then instalment updates. The payment therefore follows the row
            // it references.
            List<ComandoBD> listaComandos = new List<ComandoBD>();

            if (venda != null)
            {
                // A sale with Id 0 or less is new. It is stamped with the current ECF data and
                // inserted ahead of the payment. An existing sale is not saved again here.
                if (venda.Id <= 0)
                {
                    venda.ECF = Melnorel.RenlaZa.ECF.ControleECF.DadosECF;
                    listaComandos.Add(new ComandoBD(venda, TipoComandoBD.Inserir));
                }

                // The payment is added to the sale's in-memory Pagamentos, so callers that read
                // venda.Pagamentos see it straight away.
                pagamento.Venda = venda;
                venda.Pagamentos.Add(pagamento);

                // ajuste para de fato assumir que tem criado uma nota prazo
                if (notaPrazo != null)
                {
                    // Once a credit note pays the sale, every item with a product or a service is
                    // switched to TiposVendaRetaguarda.Prazo and queued for update. Items with
                    // neither are left as they are.
                    foreach (ItemVenda itemVenda in venda.Itens)
                    {
                        if (itemVenda.Produto != null || itemVenda.Servico != null)
                        {
                            itemVenda.TipoVenda = TiposVendaRetaguarda.Prazo;
                            listaComandos.Add(new ComandoBD(itemVenda, TipoComandoBD.Alterar));
                        }
                    }
                }

                listaComandos.Add(new ComandoBD(pagamento, TipoComandoBD.Inserir));
            }
            else if (receita != null && receita.Valor > 0)
            {
                // A new receipt also gets DataMovimentoECF from ComunicacaoECF.ObterDataMovimento.
                // RecuperarPagamentosPorPeriodoECF filters on that date later.
                if (receita.Id <= 0)
                {
                    receita.ECF = Melnorel.RenlaZa.ECF.ControleECF.DadosECF;
                    receita.DataMovimentoECF = ComunicacaoECF.ObterDataMovimento();
                    listaComandos.Add(new ComandoBD(receita, TipoComandoBD.Inserir));
                }

                pagamento.Receita = receita;
                receita.Pagamentos.Add(pagamento);

                listaComandos.Add(new ComandoBD(pagamento, TipoComandoBD.Inserir));
            }
            else if (quitacao != null && quitacao.ValorTotal > 0)
            {
                // A new settlement gets the same ECF stamp and movement date as a receipt before
                // it is inserted.
                if (quitacao.Id <= 0)
                {
                    quitacao.ECF = Melnorel.RenlaZa.ECF.ControleECF.DadosECF;
                    quitacao.DataMovimentoECF = ComunicacaoECF.ObterDataMovimento();
                    listaComandos.Add(new ComandoBD(quitacao, TipoComandoBD.Inserir));
                }

                pagamento.Quitacao = quitacao;
                quitacao.Pagamentos.Add(pagamento);

                listaComandos.Add(new ComandoBD(pagamento, TipoComandoBD.Inserir));
            }
            else if (trocaFormasPgto != null && trocaFormasPgto.ValorTotal > 0)
            {
                // A new exchange gets the ECF stamp and movement date.
                // RecuperarTrocasFormasPgtoPorPeriodoECF selects exchanges by that date.
                if (trocaFormasPgto.Id <= 0)
                {
                    trocaFormasPgto.ECF = Melnorel.RenlaZa.ECF.ControleECF.DadosECF;
                    trocaFormasPgto.DataMovimentoECF = ComunicacaoECF.ObterDataMovimento();
                    listaComandos.Add(new ComandoBD(trocaFormasPgto, TipoComandoBD.Inserir));
                }

                pagamento.TrocaFormasPagamento = trocaFormasPgto;
                trocaFormasPgto.Pagamentos.Add(pagamento);

                listaComandos.Add(new ComandoBD(pagamento, TipoComandoBD.Inserir));
            }
            else if (preConta != null)
            {
                // A new pre-bill is inserted too, but unlike the other owners it gets no ECF data
                // or movement date.
                if (preConta.Id <= 0)
                {
                    listaComandos.Add(new ComandoBD(preConta, TipoComandoBD.Inserir));
                }

                if (CacheDados.ExecutandoAplicativoPOSWiFi)
                {
                    // se for venda para OBF, pegar o troco a partir do valor informado por lá
                    pagamento.ValorTroco = preConta.ValorTrocoDinheiroAutorizado;

                    // Only in this mode is a missing Pagamentos set replaced by an empty
                    // OrderedSet. Elsewhere the pre-bill must already carry a set for the Add
                    // below.
                    if (preConta.Pagamentos == null)
                    {
                        preConta.Pagamentos = new OrderedSet<Data.Pagamento>();
                    }
                }

                pagamento.PreConta = preConta;
                preConta.Pagamentos.Add(pagamento);

                listaComandos.Add(new ComandoBD(pagamento, TipoComandoBD.Inserir));
            }

            // Instalments are queued for InserirOuAtualizar after the payment insert: a new one (Id 0,
            // as the Crediário split gives it) is inserted once its requisition is saved with the payment.
            if (pagamento.DetalhePgtoNotaPrazo != null && !Util.IsNullOrEmpty(pagamento.DetalhePgtoNotaPrazo.Requisicao.Parcelas) && pagamento.DetalhePgtoNotaPrazo.Requisicao.Parcelas.Count > 0)
            {
                foreach (ParcelaCrediario parcelaCred in pagamento.DetalhePgtoNotaPrazo.Requisicao.Parcelas)
                    listaComandos.Add(new ComandoBD(parcelaCred, TipoComandoBD.InserirOuAtualizar));
            }

            // Runs only when an owner branch queued at least the payment insert. All commands go
            // to DAO.ExecutarComandosTransacionados as one batch.
            if (listaComandos.Count > 0)
            {
                DAO.ExecutarComandosTransacionados(listaComandos);

                // Credit positions are refreshed after the batch, so they include the new payment.
                // A client referenced by several cheques or letters is refreshed once.
                foreach (int idCliente in idsClientes)
                    Cliente.AtualizarPosicaoCreditoCliente(idCliente, true);                
            }

            // After saving, the requisition's DataFechamento is read back by Id. That Id must have
            // been assigned by the save above.
            if (notaPrazo != null)
                pagamento.DetalhePgtoNotaPrazo.Requisicao.DataFechamento = Business.Venda.RecuperarDataFechamentoRequisicao(pagamento.DetalhePgtoNotaPrazo.Requisicao.Id);

            if (cartasFretes != null)
            {
                // Each freight letter's DataFechamento is read back the same way, by the Id the
                // save gave it.
                foreach (Data.CartaFrete cf in cartasFretes)
                    cf.DataFechamento = Business.Venda.RecuperarDataFechamentoCartaFrete(cf.Id);
            }

            // These defaults are always replaced, because obterDadosBasicosOperacao assigns them
            // as out parameters. They only make the declarations explicit.
            string textoRefDocumentoFiscalECF = "Fora de Venda ou Receita";
            int idDocumentoFiscalECF = 0;
            long numeroCOO = 0;

            PDV.obterDadosBasicosOperacao(venda, receita, quitacao, trocaFormasPgto, out textoRefDocumentoFiscalECF,
                out idDocumentoFiscalECF, out numeroCOO);

            // With a COO of 123 the coupon part reads " (cupom 000123)". With COO 0 it is left
            // out. Without a payment form description, " em ..." is also left out, and the value
            // uses the current culture's currency format.
            Util.GerarLog(TiposLog.Normal, string.Format("Foi registrado um pagamento{0} no valor de {1:c}, na {2}{3}{4}",
                                                         formaPgto != null && formaPgto.Descricao != null ? " em " + formaPgto.Descricao : string.Empty,
                                                         valor, textoRefDocumentoFiscalECF,
                                                         numeroCOO > 0 ? " (cupom " + numeroCOO.ToString("000000") + ")" : string.Empty,
                                                         " - ID: " + idDocumentoFiscalECF.ToString()));

        }

        /// <summary>
        /// LINQ query on the session that returns every payment whose sale has the given Id. The
        /// list is empty when there are none.
        /// </summary>
        public static List<Data.Pagamento> RecuperarPagamentosVenda(int idVenda)
        {
            List<Data.Pagamento> lVenda = DAO.Query<Data.Pagamento>(Sistema.Sessao).Where(p => p.Venda.Id == idVenda).ToList();
            return lVenda;
        }

        /// <summary>
        /// Payments from sales, receipts and settlements whose ECF movement date lies in the range,
        /// both ends inclusive, through an NHibernate Criteria query.
        /// </summary>
        public static List<Data.Pagamento> RecuperarPagamentosPorPeriodoECF(DateTime dataInicial, DateTime dataFinal)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Melnorel.RenlaZa.Data.Pagamento>();

            // o alias deve ser criado pois a pesquisa se baseia em dois atributos de classes diferentes (Venda/Receita)
            criteria.CreateAlias("this.Venda", "v", JoinType.LeftOuterJoin);
            // Left outer joins keep a payment even when it has no receipt or no settlement, so one
            // matching owner is enough.
            criteria.CreateAlias("this.Receita", "r", JoinType.LeftOuterJoin);
            criteria.CreateAlias("this.Quitacao", "q", JoinType.LeftOuterJoin);
            
            // A payment matches when any of its three owners has a movement date in range.
            // Payments tied only to an exchange or a pre-bill have all three aliases null and
            // never match.
            criteria.Add(Restrictions.Disjunction()
                .Add(Restrictions.And(Restrictions.Ge("v.DataMovimentoECF", dataInicial), Restrictions.Le("v.DataMovimentoECF", dataFinal)))
                .Add(Restrictions.And(Restrictions.Ge("r.DataMovimentoECF", dataInicial), Restrictions.Le("r.DataMovimentoECF", dataFinal)))
                .Add(Restrictions.And(Restrictions.Ge("q.DataMovimentoECF", dataInicial), Restrictions.Le("q.DataMovimentoECF", dataFinal))));
            // Payments with a sale count only when that sale is Confirmada. Payments without a
            // sale pass this filter and depend only on the date test above.
            criteria.Add(Restrictions.Or(Restrictions.IsNull("v.Id"), Restrictions.Eq("v.SituacaoNumerica", (short)Melnorel.RenlaZa.Data.Enum.SituacoesVenda.Confirmada)));

            List<Melnorel.RenlaZa.Data.Pagamento> lista = criteria.List<Melnorel.RenlaZa.Data.Pagamento>().ToList();
            return lista;
        }

        /// <summary>
        /// Sums Valor per FormaPagamento.Classe and rounds the running total to 2 decimals at each
        /// step, so 0.1 plus 0.2 is stored as 0.3 rather than 0.30000000000000004. Every payment
        /// must have a FormaPagamento, and a class with no payments has no key.
        /// </summary>
        internal static Dictionary<ClassesFormaPagamento, double> ObterValoresPagamentoSumarizadosPorForma(List<Data.Pagamento> pagamentos)
        {
            Dictionary<ClassesFormaPagamento, double> pagamentosOperacao = new Dictionary<ClassesFormaPagamento, double>();
            foreach (Data.Pagamento pagamento in pagamentos.OrderBy(p => p.FormaPagamento.Classe))
            {
                if (!pagamentosOperacao.ContainsKey(pagamento.FormaPagamento.Classe))
                    pagamentosOperacao.Add(pagamento.FormaPagamento.Classe, 0);

                pagamentosOperacao[pagamento.FormaPagamento.Classe] = Math.Round(pagamentosOperacao[pagamento.FormaPagamento.Classe] + pagamento.Valor, 2);
            }

            return pagamentosOperacao;
        }

        /// <summary>
        /// Same summing and rounding per change form. A null or empty list returns an empty
        /// dictionary, so callers can always test keys.
        /// </summary>
        internal static Dictionary<FormasTroco, double> ObterValoresTrocoSumarizadosPorForma(List<ValorFormaTroco> formasTrocoOperacao)
        {
            Dictionary<FormasTroco, double> trocosOperacao = new Dictionary<FormasTroco, double>();
            if (!Util.IsNullOrEmpty(formasTrocoOperacao))
            {
                foreach (ValorFormaTroco formaTroco in formasTrocoOperacao.OrderBy(t => t.Forma))
                {
                    if (!trocosOperacao.ContainsKey(formaTroco.Forma))
                        trocosOperacao.Add(formaTroco.Forma, 0);

                    trocosOperacao[formaTroco.Forma] = Math.Round(trocosOperacao[formaTroco.Forma] + formaTroco.Valor, 2);
                }
            }
            return trocosOperacao;
        }

        /// <summary>
        /// Builds a one-line note naming the operation and listing the cheques, cards, credit notes
        /// and freight letters that paid it. The first non-null of sale, receipt, settlement,
        /// exchange or advance decides the header. When all are null the result is an empty string.
        /// </summary>
        public static string ObterTextoObservacaoChequeTroco(Data.Venda venda, Receita receita, Data.Quitacao quitacao, TrocaFormasPagamento trocaFormasPgto, HaverAdiantamento adiantamento)
        {
            List<Data.Pagamento> listaPagamentos = null;
            string texto = string.Empty;

            if (venda != null)
            {
                // Coupon-style or no fiscal document: ECF 3 and COO 42 give "ECF:003 COO:000042",
                // and a missing ECF prints 000. Any other document type prints its name, a colon
                // and its number.
                if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomModeloECF || venda.TipoDocumentoFiscal == TiposDocumentoFiscal.Nenhum)
                    texto = string.Format("ECF:{0:000} COO:{1:000000}", venda.ECF == null ? 0 : venda.ECF.NumeroECF, venda.NumeroCOO);
                else
                    texto = string.Format("{0}:{1}", venda.NomeTipoDocumentoFiscal, venda.NumeroDocumentoFiscal);

                listaPagamentos = venda.Pagamentos.ToList();
            }
            else if (receita != null)
            {
                texto = receita.TipoReceita.Descricao;
                listaPagamentos = receita.Pagamentos.ToList();
            }
            else if (quitacao != null)
            {
                texto = "QUITAÇÃO";
                listaPagamentos = quitacao.Pagamentos.ToList();
            }
            else if (trocaFormasPgto != null)
            {
                texto = "TROCA";
                listaPagamentos = trocaFormasPgto.Pagamentos.ToList();
            }
            else if (adiantamento != null)
            {
                // An advance prints the client code, or 0 without a client. Its payment list is
                // empty, so only this header is returned.
                texto = string.Format("ADIANTAMENTO/VALE - Cli:{0}", adiantamento.Cliente != null ? adiantamento.Cliente.Codigo : 0);
                listaPagamentos = new List<Data.Pagamento>();
            }

            if (listaPagamentos != null)
            {
                List<string> chequesOuCartoesUtilizadosPagamento = new List<string>();
                foreach (Data.Pagamento pgto in listaPagamentos)
                {
                    // Each payment adds entries according to its class. Dinheiro and any class
                    // without a case add nothing.
                    switch (pgto.FormaPagamento.Classe)
                    {
                        case ClassesFormaPagamento.Cheque:
                            // One entry per cheque, with the cheque's own value rather than the
                            // payment total, e.g. "CHQ:123 50.00".
                            foreach (Data.Cheque cheque in pgto.DetalhePgtoCheques.Cheques)
                                chequesOuCartoesUtilizadosPagamento.Add(string.Format("CHQ:{0} {1:0.00}", cheque.NumeroCheque, cheque.Valor));
                            break;
                        case ClassesFormaPagamento.Cartao:
                            // This continue moves to the next payment, so an undone TEF
                            // transaction is left out of the note.
                            if (pgto.DetalhePgtoCartao.TransacaoTEFDesfeita)
                                continue;

                            string textoTipoCartao = string.Empty;
                            // DEDtef adds network and brand codes only when they are positive,
                            // e.g. " Rede:5 Band:2". DISCtef uses the network name. Other TEF
                            // types leave the label empty.
                            if (pgto.DetalhePgtoCartao.TipoTEF == TiposTEF.DEDtef)
                            {
                                if (pgto.DetalhePgtoCartao.CodigoRede > 0)
                                    textoTipoCartao += string.Format(" Rede:{0}", pgto.DetalhePgtoCartao.CodigoRede);

                                if (pgto.DetalhePgtoCartao.CodigoBandeira > 0)
                                    textoTipoCartao += string.Format(" Band:{0}", pgto.DetalhePgtoCartao.CodigoBandeira);
                            }
                            else if (pgto.DetalhePgtoCartao.TipoTEF == TiposTEF.DISCtef)
                            {
                                textoTipoCartao = pgto.DetalhePgtoCartao.NomeRede;
                            }

                            chequesOuCartoesUtilizadosPagamento.Add(string.Format("CARTÃO:{0} {1:0.00}", textoTipoCartao, pgto.Valor));
                            break;
                        case ClassesFormaPagamento.NotaPrazo:
                            // Uses the time of whichever owner is present, e.g. "Hora:14:05" for a
                            // sale or "Troca - Hora:14:05" for an exchange. It uses the same
                            // CARTÃO entry layout as card payments.
                            string textoDataHoraNotaPrazo = string.Empty;
                            if (venda != null)
                                textoDataHoraNotaPrazo = string.Format("Hora:{0:HH:mm}", venda.DataHoraInicioOperacaoCPU);
                            else if (receita != null)
                                textoDataHoraNotaPrazo = string.Format("Receita - Hora:{0:HH:mm}", receita.DataHoraCPU);
                            else if (quitacao != null)
                                textoDataHoraNotaPrazo = string.Format("Quitação - Hora:{0:HH:mm}", quitacao.DataHoraCPU);
                            else if (trocaFormasPgto != null)
                                textoDataHoraNotaPrazo = string.Format("Troca - Hora:{0:HH:mm}", trocaFormasPgto.DataHoraCPU);
                            else if (adiantamento != null)
                                textoDataHoraNotaPrazo = string.Format("Adiantamento/Vale - Hora:{0:HH:mm}", adiantamento.DataHoraCPU);

                            chequesOuCartoesUtilizadosPagamento.Add(string.Format("CARTÃO:{0} {1:0.00}", textoDataHoraNotaPrazo, pgto.Valor));
                            break;
                        case ClassesFormaPagamento.Prazo:
                            // Prints the requisition Id, so DetalhePgtoNotaPrazo and its
                            // Requisicao must be loaded for this class.
                            chequesOuCartoesUtilizadosPagamento.Add(string.Format("PRAZO: {0} {1:0.00}", pgto.DetalhePgtoNotaPrazo.Requisicao.Id, pgto.Valor));
                            break;
                        case ClassesFormaPagamento.CartaFrete:
                            foreach (Data.CartaFrete cf in pgto.DetalhePgtoCartasFrete.CartasFrete)
                                chequesOuCartoesUtilizadosPagamento.Add(string.Format("FRETE: {0} {1:0.00}", cf.NumeroDocumento, cf.Valor));
                            break;
                    }
                }

                // Entries are joined with "/" inside parentheses, e.g. "TROCA (CHQ:123
                // 50.00/FRETE: 77 20.00)". With no entries the header is returned unchanged.
                if (!Util.IsNullOrEmpty(chequesOuCartoesUtilizadosPagamento))
                    texto += " (" + string.Join("/", chequesOuCartoesUtilizadosPagamento) + ")";
            }
            return texto;
        }

        /// <summary>
        /// Counts payments of class Cartao, including those whose TEF transaction was undone.
        /// Payments without a FormaPagamento are skipped.
        /// </summary>
        internal static int ObterQuantidadePagamentosTEF(List<Data.Pagamento> pagamentosOperacao)
        {
            return pagamentosOperacao.Count(p => p.FormaPagamento != null && p.FormaPagamento.Classe == ClassesFormaPagamento.Cartao);
        }

        /// <summary>
        /// Shorter overload. It passes no client, driver, plate, km, make or hour-meter, so an
        /// exchange receipt printed through it has no client block.
        /// </summary>
        public static void ImprimirComprovantesTrocaFormasPagamento(double valorLiquidoOperacao, List<Data.Pagamento> pagamentos,
            int numeroECF, int numeroCOO, DateTime dataMovimento, int turnoMovimento, int numeroPDV, List<ValorFormaTroco> formasTrocoOperacao,
            Dictionary<FormasTroco, ItemTrocoOperacao> itensTrocoPorForma, bool operacaoTrocaFormasPgto, List<DocumentoQuitacaoPostoFacil> chequesTerceiroUsadosComoTroco, HaverAdiantamento haverGerado)
        {
            ImprimirComprovantesTrocaFormasPagamento(valorLiquidoOperacao, pagamentos,
            numeroECF, numeroCOO, dataMovimento, turnoMovimento, numeroPDV, formasTrocoOperacao,
            itensTrocoPorForma, operacaoTrocaFormasPgto, chequesTerceiroUsadosComoTroco, haverGerado, null, null, null, 0, null, 0);
        }

        /// <summary>
        /// Prints the exchange or freight-letter receipts as management reports. Payments are split
        /// into freight letters, cheques and card payments, the number of copies is chosen, the
        /// per-class totals are computed once, and each copy is built and sent in turn.
        /// </summary>
        public static void ImprimirComprovantesTrocaFormasPagamento(double valorLiquidoOperacao, List<Data.Pagamento> pagamentos,
            int numeroECF, int numeroCOO, DateTime dataMovimento, int turnoMovimento, int numeroPDV, List<ValorFormaTroco> formasTrocoOperacao,
            Dictionary<FormasTroco, ItemTrocoOperacao> itensTrocoPorForma, bool operacaoTrocaFormasPgto, List<DocumentoQuitacaoPostoFacil> chequesTerceiroUsadosComoTroco, 
            HaverAdiantamento haverGerado, Data.Cliente cliente, string motorista, string placa, int km, string marcaVeiculo, int horimetro)
        {
            List<Data.CartaFrete> cartasFreteTroca = new List<Data.CartaFrete>();
            List<Data.Cheque> chequesTroca = new List<Data.Cheque>();
            List<Data.Pagamento> cartoesTroca = new List<Data.Pagamento>();

            foreach (Data.Pagamento pagamento in pagamentos)
            {
                // Each payment lands in one list only, in this order of precedence: freight
                // letters, then cheques, then card. A payment with none of these details, such as
                // cash, only appears in the totals.
                if (pagamento.DetalhePgtoCartasFrete != null && pagamento.DetalhePgtoCartasFrete.CartasFrete != null)
                    cartasFreteTroca.AddRange(pagamento.DetalhePgtoCartasFrete.CartasFrete);
                else if (pagamento.DetalhePgtoCheques != null && pagamento.DetalhePgtoCheques.Cheques != null)
                    chequesTroca.AddRange(pagamento.DetalhePgtoCheques.Cheques);
                else if (pagamento.DetalhePgtoCartao != null)
                    cartoesTroca.Add(pagamento);
            }

            int qtdComprovantes = 0;
            // An exchange prints as many copies as profile Perfil211 gives. A freight-letter
            // operation prints one copy per letter. A count of 0 or less, including a value
            // Util.ToInt32 cannot read, prints nothing.
            if (operacaoTrocaFormasPgto)
                qtdComprovantes = Util.ToInt32(Melnorel.RenlaZa.Data.LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.Perfil211));
            else
                qtdComprovantes = cartasFreteTroca.Count;

            if (qtdComprovantes <= 0)
                return;

            // The printer's column count drives every width below; the fixed-width layouts switch
            // at 48 columns.
            int numeroColunas = ComunicacaoECF.ObterNumeroColunasImpressao();

            // Totals are computed once outside the loop, so every copy prints the same figures.
            Dictionary<ClassesFormaPagamento, double> pagamentosOperacao = ObterValoresPagamentoSumarizadosPorForma(pagamentos);
            Dictionary<FormasTroco, double> trocosOperacao = ObterValoresTrocoSumarizadosPorForma(formasTrocoOperacao);

            // Makes sure the keypress prompt further down is shown before the first copy only.
            bool imprimirAviso = true;
            for (int iComprovante = 1; iComprovante <= qtdComprovantes; iComprovante++)
            {
                StringBuilder sbRelatorioGerencialTroca = new StringBuilder();
                if (operacaoTrocaFormasPgto)
                {
                    sbRelatorioGerencialTroca.AppendLine(Util.CentralizarTexto("========================================", numeroColunas));
                    sbRelatorioGerencialTroca.AppendLine(Util.CentralizarTexto("***   TROCA DE FORMAS DE PAGAMENTO   ***", numeroColunas));
                    sbRelatorioGerencialTroca.AppendLine(Util.CentralizarTexto("========================================", numeroColunas));
                }
                else
                {
                    sbRelatorioGerencialTroca.AppendLine(Util.CentralizarTexto("========================================", numeroColunas));
                    sbRelatorioGerencialTroca.AppendLine(Util.CentralizarTexto("***      TROCA DE CARTA FRETE        ***", numeroColunas));
                    sbRelatorioGerencialTroca.AppendLine(Util.CentralizarTexto("========================================", numeroColunas));
                }

                // The header uses the movement date as dd/MM/yyyy, plus shift and PDV number.
                sbRelatorioGerencialTroca.AppendLine(string.Format("DATA MOV.: {0:dd/MM/yyyy}  TN: {1}  PDV: {2}", dataMovimento, turnoMovimento, numeroPDV));
                // gravando textos de modo diferenciado CAIXA e LOJA
                if (numeroCOO > 0)
                    sbRelatorioGerencialTroca.AppendLine(string.Format("REF. ECF : {0:000}         COO: {1:000000}", numeroECF, numeroCOO));
                else
                {
                    // When there is no COO, the first payment's sale provides the fiscal document
                    // reference. If that sale is null, no reference line is printed.
                    if (pagamentos.First().Venda != null)
                    {
                        sbRelatorioGerencialTroca.AppendLine(string.Format("REF. {0}: {1}",
                            pagamentos.First().Venda.NomeTipoDocumentoFiscal, pagamentos.First().Venda.NumeroDocumentoFiscal));
                    }
                }

                // O CLIENTE
                string textoClienteVeiculo = null;
                // For an exchange, the client and vehicle block is built only when at least one of
                // those fields was given. It is told whether freight letters are present.
                if (operacaoTrocaFormasPgto)
                {
                    if (cliente != null || !Util.IsNullOrTrimEmpty(motorista) || !Util.IsNullOrTrimEmpty(placa) || km > 0 || !Util.IsNullOrTrimEmpty(marcaVeiculo) || horimetro > 0)
                        textoClienteVeiculo = Venda.ObterTextoComprovante(cliente, motorista, placa, km, marcaVeiculo, !Util.IsNullOrEmpty(cartasFreteTroca), horimetro);
                }
                else
                {
                    Data.CartaFrete cf = null;
                    // Copy i describes the client and vehicle of letter i. Beyond the letter
                    // count, a copy gets no client block.
                    if (cartasFreteTroca.Count >= iComprovante)
                        cf = cartasFreteTroca[iComprovante - 1];

                    if (cf != null)
                        textoClienteVeiculo = Business.Venda.ObterTextoComprovante((Data.Cliente)cf.Cliente, cf.Motorista, cf.Placa, cf.KM, cf.Marca, true, cf.Horimetro);
                }

                if (!Util.IsNullOrTrimEmpty(textoClienteVeiculo))
                {
                    sbRelatorioGerencialTroca.Append(textoClienteVeiculo);
                    sbRelatorioGerencialTroca.AppendLine();
                }

                // RELACAO DOS CF TROCADOS
                if (cartasFreteTroca.Count > 0)
                {
                    // The full list of letters is printed on every copy, while the client block
                    // above covers only that copy's letter.
                    sbRelatorioGerencialTroca.AppendLine();
                    sbRelatorioGerencialTroca.AppendLine(Util.CentralizarTexto(new string('=', numeroColunas), numeroColunas));
                    sbRelatorioGerencialTroca.AppendLine(Util.CentralizarTexto("    RELACAO DE CARTAS FRETES TROCADAS     ", numeroColunas));
                    sbRelatorioGerencialTroca.AppendLine(Util.CentralizarTexto(new string('=', numeroColunas), numeroColunas));
                    CartaFrete.IncluirTextoListaCartasFreteParaRelatorioGerencial(cartasFreteTroca, ref sbRelatorioGerencialTroca);
                }

                // RELACAO DOS CHEQUES TROCADOS
                if (operacaoTrocaFormasPgto && chequesTroca.Count > 0)
                {
                    sbRelatorioGerencialTroca.AppendLine();
                    sbRelatorioGerencialTroca.AppendLine(Util.CentralizarTexto(new string('=', numeroColunas), numeroColunas));
                    sbRelatorioGerencialTroca.AppendLine(Util.CentralizarTexto("  RELACAO DE CHEQUES TROCADOS (RECEBIDOS) ", numeroColunas));
                    sbRelatorioGerencialTroca.AppendLine(Util.CentralizarTexto(new string('=', numeroColunas), numeroColunas));

                    // Wide rows fill 48 characters: name 15, document digits 14, cheque number 8
                    // and value 8, separated by single spaces. Longer values are cut by
                    // Util.SubstringEx.
                    if (numeroColunas >= 48)
                    {
                        sbRelatorioGerencialTroca.AppendLine("Cliente            CNPJ/CPF   N.Cheque Valor(R$)");
                        sbRelatorioGerencialTroca.AppendLine(new string('-', numeroColunas));
                        foreach (Data.Cheque cheque in chequesTroca)
                            sbRelatorioGerencialTroca.AppendLine(string.Format("{0} {1} {2} {3}",
                                Util.SubstringEx(cheque.NomeTitular ?? string.Empty, 15).PadRight(15), Util.SubstringEx(Util.ObterApenasNumeros(cheque.CPF_CNPJ_Titular ?? string.Empty), 14).PadLeft(14),
                                Util.SubstringEx(cheque.NumeroCheque ?? string.Empty, 8).PadLeft(8), Util.SubstringEx(cheque.Valor.ToString("0.00"), 8).PadLeft(8)));
                    }
                    else
                    {
                        // Narrow rows fill 42 characters: name 10, document 14, cheque number 7
                        // and value 8.
                        sbRelatorioGerencialTroca.AppendLine("Cliente       CNPJ/CPF  N.Cheque Valor(R$)");
                        sbRelatorioGerencialTroca.AppendLine(new string('-', numeroColunas));
                        foreach (Data.Cheque cheque in chequesTroca)
                            sbRelatorioGerencialTroca.AppendLine(string.Format("{0} {1} {2} {3}",
                                Util.SubstringEx(cheque.NomeTitular ?? string.Empty, 10).PadRight(10), Util.SubstringEx(Util.ObterApenasNumeros(cheque.CPF_CNPJ_Titular ?? string.Empty), 14).PadLeft(14),
                                Util.SubstringEx(cheque.NumeroCheque ?? string.Empty, 7).PadLeft(7), Util.SubstringEx(cheque.Valor.ToString("0.00"), 8).PadLeft(8)));
                    }
                }

                // RELACAO DOS CARTOES TROCADOS
                if (operacaoTrocaFormasPgto && cartoesTroca.Count > 0)
                {
                    sbRelatorioGerencialTroca.AppendLine();
                    sbRelatorioGerencialTroca.AppendLine(Util.CentralizarTexto(new string('=', numeroColunas), numeroColunas));
                    sbRelatorioGerencialTroca.AppendLine(Util.CentralizarTexto("       RELACAO DE CARTOES TROCADOS        ", numeroColunas));
                    sbRelatorioGerencialTroca.AppendLine(Util.CentralizarTexto(new string('=', numeroColunas), numeroColunas));
                    // The header totals the column count: "Cartao" is 6 characters, plus width −
                    // 25 spaces, plus the 19-character "Deposito  Valor(R$)". At 48 columns that
                    // gives 23 spaces.
                    sbRelatorioGerencialTroca.AppendLine("Cartao" + new string(' ', numeroColunas - 25) + "Deposito  Valor(R$)");
                    sbRelatorioGerencialTroca.AppendLine(new string('-', numeroColunas));
                    // Each row has the description cut to width − 22 characters (26 at 48
                    // columns), then the deposit date from Cartao.CalcularDataDepositoCartao or 10
                    // blanks, then the value padded to 10.
                    foreach (Data.Pagamento pagto in cartoesTroca)
                        sbRelatorioGerencialTroca.AppendLine(string.Format("{0} {1}{2}",
                            Util.SubstringEx((pagto.DetalhePgtoCartao != null && pagto.DetalhePgtoCartao.Cartao != null ? pagto.DetalhePgtoCartao.Cartao.Descricao : string.Empty) ?? string.Empty, numeroColunas - 22).PadRight(numeroColunas - 22),
                            pagto.DetalhePgtoCartao != null && pagto.DetalhePgtoCartao.Cartao != null ? Business.Cartao.CalcularDataDepositoCartao(pagto.DetalhePgtoCartao.Cartao, dataMovimento).ToString("dd/MM/yyyy") : string.Empty.PadRight(10),
                            Util.SubstringEx(pagto.Valor.ToString("0.00"), 10).PadLeft(10)));
                }

                List<Data.ChequeEmitido> chequesEmitidosTrocaProprios = null;
                // Own cheques issued as change come from the Cheque entry of itensTrocoPorForma.
                // Without that key the section is omitted.
                if (itensTrocoPorForma.ContainsKey(FormasTroco.Cheque))
                    chequesEmitidosTrocaProprios = itensTrocoPorForma[FormasTroco.Cheque].ChequesEmitidos.ToList();

                // Adds the own-cheque, third-party-cheque and credit-voucher sections when each of
                // them has data.
                MontarTextoDiscriminacaoFormasTroco(ref sbRelatorioGerencialTroca, numeroColunas, chequesEmitidosTrocaProprios, chequesTerceiroUsadosComoTroco, haverGerado);

                // totalizacoes finais
                sbRelatorioGerencialTroca.AppendLine();
                // Each total line appears only when its class has a key, so a form that was not
                // used prints no zero line.
                if (pagamentosOperacao.ContainsKey(ClassesFormaPagamento.CartaFrete))
                    sbRelatorioGerencialTroca.AppendLine("           Frete Recebido R$ " + pagamentosOperacao[ClassesFormaPagamento.CartaFrete].ToString("0.00").PadLeft(10) + "(+)");

                if (pagamentosOperacao.ContainsKey(ClassesFormaPagamento.Dinheiro))
                    sbRelatorioGerencialTroca.AppendLine("        Dinheiro Recebido R$ " + pagamentosOperacao[ClassesFormaPagamento.Dinheiro].ToString("0.00").PadLeft(10) + "(+)");

                if (pagamentosOperacao.ContainsKey(ClassesFormaPagamento.Cheque))
                    sbRelatorioGerencialTroca.AppendLine("          Cheque Recebido R$ " + pagamentosOperacao[ClassesFormaPagamento.Cheque].ToString("0.00").PadLeft(10) + "(+)");

                // Credit notes and cards share one "Cartao Recebido" line, e.g. NotaPrazo 20.00
                // plus Cartao 30.50 prints 50.50.
                if (pagamentosOperacao.ContainsKey(ClassesFormaPagamento.NotaPrazo) || pagamentosOperacao.ContainsKey(ClassesFormaPagamento.Cartao))
                {
                    double sumValorCartoes = 0d;
                    if (pagamentosOperacao.ContainsKey(ClassesFormaPagamento.NotaPrazo))
                        sumValorCartoes = Math.Round(sumValorCartoes + pagamentosOperacao[ClassesFormaPagamento.NotaPrazo], 2);

                    if (pagamentosOperacao.ContainsKey(ClassesFormaPagamento.Cartao))
                        sumValorCartoes = Math.Round(sumValorCartoes + pagamentosOperacao[ClassesFormaPagamento.Cartao], 2);

                    sbRelatorioGerencialTroca.AppendLine("          Cartao Recebido R$ " + sumValorCartoes.ToString("0.00").PadLeft(10) + "(+)");
                }

                if (pagamentosOperacao.ContainsKey(ClassesFormaPagamento.Prazo))
                    sbRelatorioGerencialTroca.AppendLine("               Nota Prazo R$ " + pagamentosOperacao[ClassesFormaPagamento.Prazo].ToString("0.00").PadLeft(10) + "(+)");

                // Only freight-letter receipts subtract the operation's net value as the purchase
                // amount.
                if (!operacaoTrocaFormasPgto)
                    sbRelatorioGerencialTroca.AppendLine("            Abast./Compra R$ " + valorLiquidoOperacao.ToString("0.00").PadLeft(10) + "(-)");

                if (trocosOperacao.ContainsKey(FormasTroco.Dinheiro))
                    sbRelatorioGerencialTroca.AppendLine("        Troco em Dinheiro R$ " + trocosOperacao[FormasTroco.Dinheiro].ToString("0.00").PadLeft(10) + "(-)");

                if (trocosOperacao.ContainsKey(FormasTroco.Cheque))
                    sbRelatorioGerencialTroca.AppendLine("  Troco em Cheque Proprio R$ " + trocosOperacao[FormasTroco.Cheque].ToString("0.00").PadLeft(10) + "(-)");

                if (trocosOperacao.ContainsKey(FormasTroco.ChequeTerceiro))
                    sbRelatorioGerencialTroca.AppendLine("Troco em Cheque Terceiros R$ " + trocosOperacao[FormasTroco.ChequeTerceiro].ToString("0.00").PadLeft(10) + "(-)");

                if (trocosOperacao.ContainsKey(FormasTroco.Haver))
                    sbRelatorioGerencialTroca.AppendLine("            Haver Cliente R$ " + trocosOperacao[FormasTroco.Haver].ToString("0.00").PadLeft(10) + "(-)");


                // Before the first freight-letter copy, and only when Perfil185 is "s", the
                // operator must press a key. The message turns plural when there is more than one
                // letter.
                if (imprimirAviso)
                {
                    imprimirAviso = false;

                    if (!operacaoTrocaFormasPgto)
                    {
                        string textoAviso = LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.Perfil185);
                        if (textoAviso == "s")
                            CacheDados.ComunicacaoUsuario.AguardarQualquerTeclaParaContinuar(string.Format("Pressione qualquer tecla para iniciar a impressão\r\ndo{0} comprovante{0} de troca de Carta Frete",
                                (cartasFreteTroca.Count > 1 ? "s" : string.Empty)));
                    }
                }

                // If the printer call fails, the remaining copies are not printed.
                if (!ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialDetalheTroco, sbRelatorioGerencialTroca.ToString()))
                    return;
            }
        }

        /// <summary>
        /// Appends the change sections to the caller's builder: own cheques, third-party cheques
        /// and the credit voucher, each only when present. Layouts switch at 48 columns.
        /// </summary>
        public static void MontarTextoDiscriminacaoFormasTroco(ref StringBuilder texto, int numeroColunas,
            List<ChequeEmitido> chequesTrocoProprios, List<DocumentoQuitacaoPostoFacil> chequesTerceiroUsadosComoTroco, HaverAdiantamento haverGerado)
        {
            if (!Util.IsNullOrEmpty(chequesTrocoProprios))
            {
                texto.AppendLine();
                texto.AppendLine(Util.CentralizarTexto(new string('=', numeroColunas), numeroColunas));

                // When Perfil201 is "s" the title names the cheques as baixados; any other value
                // keeps the plain title.
                string exibirChequesTrocoEBaixados = LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.Perfil201);
                if (exibirChequesTrocoEBaixados != "s")
                    texto.AppendLine(Util.CentralizarTexto("RELACAO DE CHEQUES TROCO", numeroColunas));
                else
                    texto.AppendLine(Util.CentralizarTexto("RELACAO DE CHEQUES TROCO BAIXADOS", numeroColunas));

                texto.AppendLine(Util.CentralizarTexto(new string('=', numeroColunas), numeroColunas));

                // Wide rows fill 48 characters: account id 5, description 12, number 8, date 10
                // and value 9, separated by spaces.
                if (numeroColunas >= 48)
                {
                    texto.AppendLine("Conta              N.CHEQUE Deposito   Valor(R$)");
                    texto.AppendLine(new string('-', numeroColunas));
                    foreach (Data.ChequeEmitido cheque in chequesTrocoProprios)
                        texto.AppendLine(string.Format("{0} {1} {2} {3} {4}",
                            cheque.ContaCorrente.Id.ToString().PadLeft(5), Util.SubstringEx(cheque.ContaCorrente.Descricao ?? string.Empty, 12).PadRight(12),
                            cheque.NumeroCheque.PadLeft(8), cheque.DataDeposito.ToString("dd/MM/yyyy"), cheque.ValorTotal.ToString("0.00").PadLeft(9)));
                }
                else
                {
                    // Narrow layout: the description gets width − 32 characters, and the header
                    // plus rows add up to exactly the width. At 40 columns the description is 8
                    // characters and the date becomes dd/MM/yy.
                    texto.AppendLine("Conta" + new string(' ', numeroColunas - 32) + "N.CHEQUE Deposito Valor(R$)");
                    texto.AppendLine(new string('-', numeroColunas));

                    int minhasColunas = numeroColunas - 32;
                    foreach (Data.ChequeEmitido cheque in chequesTrocoProprios)
                        texto.AppendLine(string.Format("{0} {1} {2} {3} {4}",
                            cheque.ContaCorrente.Id.ToString().PadLeft(4), Util.SubstringEx(cheque.ContaCorrente.Descricao ?? string.Empty, minhasColunas).PadRight(minhasColunas),
                            cheque.NumeroCheque.PadLeft(8), cheque.DataDeposito.ToString("dd/MM/yy"), cheque.ValorTotal.ToString("0.00").PadLeft(8)));
                }
            }

            if (!Util.IsNullOrEmpty(chequesTerceiroUsadosComoTroco))
            {
                texto.AppendLine();
                texto.AppendLine(Util.CentralizarTexto(new string('=', numeroColunas), numeroColunas));
                texto.AppendLine(Util.CentralizarTexto("  RELACAO DE CHEQUES TROCO (DE TERCEIROS) ", numeroColunas));
                texto.AppendLine(Util.CentralizarTexto(new string('=', numeroColunas), numeroColunas));

                // Third-party wide rows fill 48 characters: document 14, number 8, date 10 and
                // value 9, with the spacing set in the format string.
                if (numeroColunas >= 48)
                {
                    texto.AppendLine("CNPJ/CPF        N.CHEQUE  Movimento    Valor(R$)");
                    texto.AppendLine(new string('-', numeroColunas));
                    foreach (DocumentoQuitacaoPostoFacil cheque in chequesTerceiroUsadosComoTroco)
                        texto.AppendLine(string.Format("{0}  {1}  {2:dd/MM/yyyy}   {3}",
                            Util.SubstringEx(cheque.CPFCNPJ ?? string.Empty, 14).PadRight(14), Util.SubstringEx(cheque.NumeroDocumento ?? string.Empty, 8).PadLeft(8),
                            cheque.DataMovimento, Util.SubstringEx(cheque.ValorTotal.ToString("0.00"), 9).PadLeft(9)));
                } 
                else
                {
                    // Narrow rows fill 42 characters: document 14, number 7, date 10 and value 8.
                    texto.AppendLine("CNPJ/CPF      N.CHEQUE Movimento Valor(R$)");
                    texto.AppendLine(new string('-', numeroColunas));
                    foreach (DocumentoQuitacaoPostoFacil cheque in chequesTerceiroUsadosComoTroco)
                        texto.AppendLine(string.Format("{0} {1} {2:dd/MM/yyyy} {3}",
                            Util.SubstringEx(cheque.CPFCNPJ ?? string.Empty, 14).PadRight(14), Util.SubstringEx(cheque.NumeroDocumento ?? string.Empty, 7).PadLeft(7),
                            cheque.DataMovimento, Util.SubstringEx(cheque.ValorTotal.ToString("0.00"), 8).PadLeft(8)));
                }
            }

            // The credit voucher needs a Cliente for its first line. Each line is cut to the
            // column width.
            if (haverGerado != null)
            {
                texto.AppendLine();
                texto.AppendLine(Util.CentralizarTexto(new string('=', numeroColunas), numeroColunas));
                texto.AppendLine(Util.CentralizarTexto("    DADOS DO HAVER (EMITIDO COMO TROCO)   ", numeroColunas));
                texto.AppendLine(Util.CentralizarTexto(new string('=', numeroColunas), numeroColunas));

                texto.AppendLine(Util.SubstringEx(string.Format("Cliente: {0}-{1}", haverGerado.Cliente.Codigo, haverGerado.Cliente.Nome), numeroColunas));
                texto.AppendLine(string.Format("Placa..: {0}", Util.SubstringEx(haverGerado.Placa ?? string.Empty, numeroColunas)));
                texto.AppendLine(Util.SubstringEx(string.Format("Valor..: {0}", haverGerado.Valor.ToString("c")), numeroColunas));
            }
        }

        /// <summary>
        /// Decides from profiles Perfil244 and Perfil209 whether any card may take part in an
        /// exchange. Both "s" allows it, both off refuses with a message, and exactly one on is
        /// checked against the card counts below. Each refusal shows its own message and returns
        /// false.
        /// </summary>
        internal static bool VerificarPossibilidadeTrocaFormaPagamentoCartao()
        {
            bool trocarFormasPgtoEnvolvendoCartaoFrete = LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.Perfil244) == "s";
            bool trocarFormasPgtoEnvolvendoCartoesDiversos = LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.Perfil209) == "s";
            if (trocarFormasPgtoEnvolvendoCartaoFrete && trocarFormasPgtoEnvolvendoCartoesDiversos)
            {
                //Está OK. Permite uma venda com qualquer cartão
            }
            else if (!trocarFormasPgtoEnvolvendoCartaoFrete && !trocarFormasPgtoEnvolvendoCartoesDiversos)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não está autorizada a troca de forma de pagamento envolvendo qualquer tipo de cartão", TiposMensagem.Erro);
                return false;
            }
            else
            {
                // Exactly one of the two settings is on. Cartao.ObterQuantidadesTiposCartoes
                // supplies both card counts, and a zero in the count tested for that setting
                // refuses the exchange.
                int qtdCartoesCreditoOuDebito = 0;
                int qtdCartoesFrete = 0;
                Cartao.ObterQuantidadesTiposCartoes(out qtdCartoesCreditoOuDebito, out qtdCartoesFrete);

                if (trocarFormasPgtoEnvolvendoCartaoFrete && !trocarFormasPgtoEnvolvendoCartoesDiversos && qtdCartoesCreditoOuDebito == 0)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não está autorizada a troca de forma de pagamento envolvendo cartões de crédito ou débito.\r\nApenas a troca de 'Cartão Frete' está autorizada." +
                        "\r\n\r\nPorém, não foi encontrado no sistema nenhum cartão identificado como 'Cartão Frete'.\r\nPor favor, revise o cadastro de cartões no Módulo Retaguarda (PFWin).", TiposMensagem.Erro);
                    return false;
                }
                else if (!trocarFormasPgtoEnvolvendoCartaoFrete && trocarFormasPgtoEnvolvendoCartoesDiversos && qtdCartoesFrete == 0)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não está autorizada a troca de forma de pagamento envolvendo 'Cartão Frete'.\r\nApenas a troca de cartões de crédito ou débito está autorizada.\r\n\r\n" +
                        "Porém, não foi encontrado no sistema nenhum cartão que não esteja identificado como 'Cartão Frete'.\r\nPor favor, revise o cadastro de cartões no Módulo Retaguarda (PFWin).", TiposMensagem.Erro);
                    return false;
                }

            }

            return true;
        }

        /// <summary>
        /// Checks one chosen card against the same two profiles. The card's
        /// PermitirTrocoCartaoFrete, with null treated as false, decides which profile applies.
        /// When both profiles are "s" any card passes.
        /// </summary>
        internal static bool ValidarTrocaFormaPagamentoCartao(Data.Cartao cartao)
        {
            bool trocarFormasPgtoEnvolvendoCartaoFrete = LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.Perfil244) == "s";
            bool trocarFormasPgtoEnvolvendoCartoesDiversos = LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.Perfil209) == "s";
            if (trocarFormasPgtoEnvolvendoCartaoFrete && trocarFormasPgtoEnvolvendoCartoesDiversos)
            {
                //Está OK. Permite a troca com qualquer cartão
            }
            else if (cartao.PermitirTrocoCartaoFrete.GetValueOrDefault() && !trocarFormasPgtoEnvolvendoCartaoFrete)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não está autorizada a troca de forma de pagamento envolvendo 'Cartão Frete'.", TiposMensagem.Erro);
                return false;
            }
            else if (!cartao.PermitirTrocoCartaoFrete.GetValueOrDefault() && !trocarFormasPgtoEnvolvendoCartoesDiversos)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não está autorizada a troca de forma de pagamento envolvendo cartões de crédito ou débito.\r\nApenas a troca de 'Cartão Frete' está autorizada.", TiposMensagem.Erro);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Loads the cash register's exchanges with one SQL statement and returns stub entities
        /// holding only the fields needed for listing. Related client, agreement member and ECF
        /// objects carry just their ids and the few columns read.
        /// </summary>
        public static List<TrocaFormasPagamento> RecuperarTrocasFormasPagamentoCaixaTelaUltimosLancamentos(Data.Caixa caixa)
        {
            // precisa usar select direto por conta da performance
            string sSql = string.Format(
                @"
                select
                x.NUMERO_COO,
                x.DATA_HORA_CPU,
                x.VALOR_TOTAL,
                cli.codigo as codigoCliente,
                cli.nome as nomeCliente,
                conv.codigo as codigoConveniado,
                conv.nome as nomeConveniado,
                x.placa,
                x.marca,
                x.TROCA_FORMAS_PGTO_ID,
                cli.pessoa_id as clienteId,
                conv.pessoa_id as conveniadoId,
                x.Motorista,
                x.KM,
                x.ecf_id
                from TROCA_FORMAS_PGTO x
                left join pessoa cli on x.pessoa_id = cli.pessoa_id
                left join pessoa conv on x.conveniado_id = conv.pessoa_id
                where x.caixa_id={0}", caixa.Id);

            ISQLQuery query = Sistema.Sessao.CreateSQLQuery(sSql);
            IList resultado = query.List();

            List<TrocaFormasPagamento> trocas = new List<TrocaFormasPagamento>();
            // Column positions follow the select list: 0 COO, 1 date/time, 2 total, 3–4 client
            // code and name, 5–6 agreement code and name, 7 plate, 8 make, 9 exchange id, 10–11
            // person ids, 12 driver, 13 km, 14 ECF id.
            foreach (object[] linha in resultado)
            {
                TrocaFormasPagamento t = new TrocaFormasPagamento();
                // With "as int?" and similar, any value that is null or not boxed as exactly that
                // type becomes null, and GetValueOrDefault then turns it into 0.
                t.NumeroCOO = (linha[0] as int?).GetValueOrDefault();
                t.DataHoraCPU = (linha[1] as DateTime?).GetValueOrDefault();
                t.ValorTotal = (linha[2] as double?).GetValueOrDefault();

                // A client object is created only for a positive person id. Otherwise Cliente
                // stays unset, and the same applies to Conveniado.
                int idCliente = (linha[10] as int?).GetValueOrDefault();
                if (idCliente > 0)
                {
                    t.Cliente = new Data.Cliente { Id = idCliente };
                    t.Cliente.Codigo = (linha[3] as int?).GetValueOrDefault();
                    t.Cliente.Nome = linha[4] as string;
                }

                int idConveniado = (linha[11] as int?).GetValueOrDefault();
                if (idConveniado > 0)
                {
                    t.Conveniado = new Data.Conveniado { Id = idConveniado };
                    t.Conveniado.Codigo = (linha[5] as int?).GetValueOrDefault();
                    t.Conveniado.Nome = linha[6] as string;
                }

                t.PlacaVeiculo = linha[7] as string;
                t.MarcaVeiculo = linha[8] as string;

                //novos campos igual no frontbox
                t.Motorista = linha[12] as string;
                t.Kilometragem = (linha[13] as int?).GetValueOrDefault();

                t.Id = (linha[9] as int?).GetValueOrDefault();

                int idEcf = (linha[14] as int?).GetValueOrDefault();
                // The ECF is a stub holding only its Id, set when the id is positive.
                if (idEcf > 0)
                    t.ECF = new Data.ECF { Id = idEcf };

                trocas.Add(t);
            }
            return trocas;
        }

        /// <summary>
        /// Reads the payments of one operation with direct SQL. The operation type picks the
        /// foreign-key column, e.g. TrocaFormasPgto filters on troca_formas_pgto_id. The result is
        /// a set of lightweight payments with form, values, a card stub and a credit-note stub.
        /// </summary>
        public static OrderedSet<Data.Pagamento> RecuperarPagamentosOperacaoSelectDireto(Data.Enum.TiposOperacaoCaixa tipoOperacao, int idOperacao)
        {
            String fieldWhere = null;
            switch (tipoOperacao)
            {
                case Data.Enum.TiposOperacaoCaixa.Venda:
                    fieldWhere = "venda_id";
                    break;
                case Data.Enum.TiposOperacaoCaixa.Receita:
                    fieldWhere = "receita_id";
                    break;
                case Data.Enum.TiposOperacaoCaixa.Quitacao:
                    fieldWhere = "quitacao_id";
                    break;
                case Data.Enum.TiposOperacaoCaixa.TrocaFormasPgto:
                    fieldWhere = "troca_formas_pgto_id";
                    break;
            }

            String sql = string.Format(
                @"
                select
                pg.pagamento_id,
                fp.forma_pagamento_id,
                fp.descricao as descrFormaPgto,
                pg.valor,
                pg.valor_troco,
                dpc.detalhe_pgto_cartao_id,
                c.cartao_id,
                c.descricao as descrCartao,
                fp.classe,
                dpnp.detalhe_pgto_nota_prazo_id,
                dpc.trans_tef_desfeita,
                dpc.cod_autorizacao,
                dpc.tipo_tef,
                dpc.nsu_host
                from
                pagamento pg
                inner join forma_pagamento fp on pg.forma_pagamento_id = fp.forma_pagamento_id
                left join detalhe_pgto_cartao dpc on pg.pagamento_id  = dpc.pagamento_id
                left join cartao c on dpc.cartao_id = c.cartao_id
                left join detalhe_pgto_nota_prazo dpnp on pg.pagamento_id  = dpnp.pagamento_id
                where {0}={1}", fieldWhere, idOperacao);

            ISQLQuery query = Sistema.Sessao.CreateSQLQuery(sql);
            IList resultado = query.List();

            OrderedSet<Data.Pagamento> lPagamentos = new OrderedSet<Data.Pagamento>();
            // Column positions: 0 payment id, 1–2 form id and description, 3 value, 4 change, 5
            // card-detail id, 6–7 card id and description, 8 class, 9 credit-note detail id, 10
            // undone flag, 11 authorisation, 12 TEF type, 13 host NSU.
            foreach (object[] linha in resultado)
            {
                Data.Pagamento p = new Data.Pagamento();
                p.Id = (linha[0] as int?).GetValueOrDefault();
                p.FormaPagamento = new Data.FormaPagamento { Id = (linha[1] as int?).GetValueOrDefault(), Descricao = linha[2] as string, ClasseNumerica = (linha[8] as short?).GetValueOrDefault() };
                p.Valor = (linha[3] as double?).GetValueOrDefault();
                p.ValorTroco = (linha[4] as double?).GetValueOrDefault();

                int idDetalhePgtoCartao = (linha[5] as int?).GetValueOrDefault();
                // A card detail is built only when both the detail id and the card id are
                // positive. A detail row without a card is dropped.
                if (idDetalhePgtoCartao > 0)
                {
                    int idCartao = (linha[6] as int?).GetValueOrDefault();
                    if (idCartao > 0)
                    {
                        p.DetalhePgtoCartao = new DetalhePagamentoCartao { Id = idDetalhePgtoCartao, Cartao = new Data.Cartao { Id = idCartao, Descricao = linha[7] as string } };
                        // Only the stored value 1 marks the TEF transaction as undone; null and
                        // every other value mean false.
                        p.DetalhePgtoCartao.TransacaoTEFDesfeita = (linha[10] as short?).GetValueOrDefault() == 1;
                        p.DetalhePgtoCartao.CodigoAutorizacao = linha[11] as string;
                        // The stored short is cast straight to TiposTEF, and null becomes the
                        // enum's 0 value.
                        p.DetalhePgtoCartao.TipoTEF = (Data.Enum.TiposTEF)(linha[12] as short?).GetValueOrDefault();
                        p.DetalhePgtoCartao.NSUHost = linha[13] as string;
                    }
                }

                int idDetalhePgtoNotaPrazo = (linha[9] as int?).GetValueOrDefault();
                // The credit-note detail is a stub holding only its Id.
                if (idDetalhePgtoNotaPrazo > 0)
                    p.DetalhePgtoNotaPrazo = new DetalhePagamentoNotaPrazo { Id = idDetalhePgtoNotaPrazo };

                lPagamentos.Add(p);
            }
            return lPagamentos;
        }

        /// <summary>
        /// True only for a non-null payment of class Cartao that has a card detail and no QR
        /// payment status recorded. A null payment returns false instead of throwing.
        /// </summary>
        public static bool IsPgtoRealizadoTEF(Data.Pagamento pagamento)
        {
            return pagamento?.FormaPagamento != null && (pagamento?.DetalhePgtoCartao != null && pagamento.FormaPagamento.Classe.Equals(ClassesFormaPagamento.Cartao) && Util.IsNullOrEmpty(pagamento.DetalhePgtoCartao.SituacaoPgtoQRBeltaro));
        }

        /// <summary>
        /// Stretches dataFinal to 23:59:59, so a date given at midnight covers its whole last day.
        /// Only exchanges of the given ECF are returned, ordered by the ECF's NumeroUsuario.
        /// </summary>
        internal static List<TrocaFormasPagamento> RecuperarTrocasFormasPgtoPorPeriodoECF(DateTime dataInicial, DateTime dataFinal, int idECF)
        {
            dataFinal = dataFinal.AddHours(23);
            dataFinal = dataFinal.AddMinutes(59);
            dataFinal = dataFinal.AddSeconds(59);
            var query = from troca in DAO.Query<TrocaFormasPagamento>(Sistema.Sessao)
                        where troca.ECF != null && troca.ECF.Id == idECF && troca.DataMovimentoECF >= dataInicial && troca.DataMovimentoECF <= dataFinal
                        orderby troca.ECF.NumeroUsuario
                        select troca;
            List<TrocaFormasPagamento> lVendas = query.ToList();
            return lVendas;
        }

        /// <summary>
        /// Same stretch of the end date, but across every ECF.
        /// </summary>
        internal static List<TrocaFormasPagamento> RecuperarTrocasFormasPgtoPorPeriodoECF(DateTime dataInicial, DateTime dataFinal)
        {
            dataFinal = dataFinal.AddHours(23);
            dataFinal = dataFinal.AddMinutes(59);
            dataFinal = dataFinal.AddSeconds(59);
            var query = from troca in DAO.Query<TrocaFormasPagamento>(Sistema.Sessao)
                        where troca.DataMovimentoECF >= dataInicial && troca.DataMovimentoECF <= dataFinal
                        orderby troca.ECF.NumeroUsuario
                        select troca;
            List<TrocaFormasPagamento> lVendas = query.ToList();
            return lVendas;
        }

        /// <summary>
        /// Delegates the name lookup to CacheDados.ObterNomeSistemaIntegradoPagamento.
        /// </summary>
        public static string ObterNomeSistemaIntegrado(int codigoSistemaIntegrado)
        {
            return CacheDados.ObterNomeSistemaIntegradoPagamento(codigoSistemaIntegrado);
        }

        /// <summary>
        /// Lists each distinct integrated-system code once, quoted and joined with " e ". Codes 2,
        /// 5, 2 give "'&lt;name of 2&gt;' e '&lt;name of 5&gt;'", and an empty list gives an empty
        /// string.
        /// </summary>
        public static string ObterNomesSistemasIntegrados(List<PagamentoEfetuadoSistemaIntegrado> pagamentosPreEfetuados)
        {
            string texto = string.Empty;

            foreach (int codigoSistemaIntegrado in pagamentosPreEfetuados.Select(p => p.CodigoSistemaIntegrado).Distinct())
            {
                if (texto.Length > 0)
                    texto += " e ";

                texto += string.Format("'{0}'", ObterNomeSistemaIntegrado(codigoSistemaIntegrado));
            }

            return texto;
        }

        /// <summary>
        /// True only when the payment's card has a TEF manager with a positive Id, and the cached
        /// manager with that Id uses TiposComunicacaoTEF.ExterioIntegrado. A missing cache or
        /// missing card returns false.
        /// </summary>
        internal static bool VerificarSePagamentoEfetuadoEmSistemaIntegrado(Data.Pagamento pgto)
        {
            bool pgtoEfetuadoEmSistemaIntegrado = false;
            if (pgto.DetalhePgtoCartao != null && pgto.DetalhePgtoCartao.Cartao != null && pgto.DetalhePgtoCartao.Cartao.GerenciadorTEF != null && pgto.DetalhePgtoCartao.Cartao.GerenciadorTEF.Id > 0 &&
                !Util.IsNullOrEmpty(CacheDados.GerenciadoresTEF))
            {
                GerenciadorTEF gerenciadorTEF = CacheDados.GerenciadoresTEF.FirstOrDefault(g => g.Id == pgto.DetalhePgtoCartao.Cartao.GerenciadorTEF.Id);
                pgtoEfetuadoEmSistemaIntegrado = gerenciadorTEF != null && gerenciadorTEF.TipoComunicacaoTEF == TiposComunicacaoTEF.ExterioIntegrado;
            }
            return pgtoEfetuadoEmSistemaIntegrado;
        }

        /// <summary>
        /// Fills CacheDados.ServicosPagamentoIntegradoAtivos with the cached TEF managers that are
        /// ExterioIntegrado and linked to at least one active card. The two delivery integrators'
        /// systems are left out.
        /// </summary>
        public static void CarregarServicosPagamentoIntegradoAtivos()
        {
            // The cache is cleared first, so each early return below leaves it null rather than
            // stale.
            CacheDados.ServicosPagamentoIntegradoAtivos = null;
            if (Util.IsNullOrEmpty(CacheDados.GerenciadoresTEF))
                return;

            var criteria = Sistema.Sessao.
                CreateCriteria<Data.Cartao>().
                CreateCriteria("this.GerenciadorTEF", "GerenciadorTEF", JoinType.InnerJoin, Restrictions.Eq("GerenciadorTEF.TipoComunicacaoTEFNumerico", (Int16)TiposComunicacaoTEF.ExterioIntegrado)).
                Add(Restrictions.Eq("this.Ativo", true)).
                SetProjection(Extensions.SetAlias("this.GerenciadorTEF.Id")).
                SetProjection(Projections.Distinct(Projections.Property("this.GerenciadorTEF.Id")));

            // Distinct manager ids of active cards whose manager is ExterioIntegrado. An empty
            // result leaves the cache null.
            List<int> idsGerenciadores = criteria.List<int>().ToList();

            if (Util.IsNullOrEmpty(idsGerenciadores))
                return;

            // Keeps cached managers whose id came back from the query, except the codes
            // GerenciadorDelivery returns for ON91Delivery and ImeioDelivery.
            CacheDados.ServicosPagamentoIntegradoAtivos = (from g in CacheDados.GerenciadoresTEF
                                                           where idsGerenciadores.Contains(g.Id) &&
                                                           g.Id != GerenciadorDelivery.ObterCodigoSistemaPagamentoIntegrado(IntegradoresPreConta.ON91Delivery) &&
                                                           g.Id != GerenciadorDelivery.ObterCodigoSistemaPagamentoIntegrado(IntegradoresPreConta.ImeioDelivery)
                                                           select g).ToList();
        }

        /// <summary>
        /// Builds an unsaved card detail for a payment already made in an integrated system. It
        /// uses the card linked to that system, marks the card as identified, stores the given NSU
        /// as NSUHost and sets TipoTEF to ECFtef. Returns null when no card is linked.
        /// </summary>
        public static DetalhePagamentoCartao CriarDetalhePgtoCartaoReferenteSistemaIntegrado(int codigoSistemaIntegrado, string nsuTransacaoPagamento)
        {
            Data.Cartao cartao = Business.Cartao.RecuperarCartaoVinculadoSistemaPagamentoIntegrado(codigoSistemaIntegrado);
            if (cartao == null)
            {
                string nomeSistemaIntegrado = ObterNomeSistemaIntegrado(codigoSistemaIntegrado);
                string textoMensagem = string.Format("Não foi encontrado o cartão vinculado ao '{0}'.\r\n\r\n Por favor, cadastre o cartão vinculando-o ao respectivo 'Gerenciador TEF'.", nomeSistemaIntegrado);

                Util.GerarLog(TiposLog.Normal, textoMensagem);

                // The missing-card message is always logged, but is shown only when abastecimentos
                // are not being settled automatically, so that flow is not stopped by a dialog.
                if (!Abastecimento.BaixandoAutomaticamenteAbastecimento)
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(textoMensagem, TiposMensagem.Exclamacao);

                return null;
            }

            DetalhePagamentoCartao detalheCartao = new DetalhePagamentoCartao();
            detalheCartao.Cartao = cartao;
            detalheCartao.CartaoDefinitivoIdentificado = true;
            detalheCartao.NSUHost = nsuTransacaoPagamento;
            detalheCartao.TipoTEF = TiposTEF.ECFtef;

            return detalheCartao;
        }

        /// <summary>
        /// Chooses which fuel items of the open sale an integrated-service payment covers, and
        /// returns their ids and summed value. It returns false when no sale is started, no
        /// candidate exists or the operator cancels. The out values stay null and 0 whenever it
        /// returns false.
        /// </summary>
        public static bool ValidarValorPagamentoAtravesServicoIntegrado(double valorPgto, GerenciadorTEF gerenciadorTEFVinculadoServicoPagamentoIntegrado, out double novoValorPgto, out List<int> idsItensVendaReferentesPgto)
        {
            idsItensVendaReferentesPgto = null;
            novoValorPgto = 0;

            if (!PDV.VendaAtual.Iniciada)
                return false;

            //Verif. se entre os itens pendentes têm abastecimento
            var listaItensAbastecimento = PDV.VendaAtual.Itens.Where(i => i.Combustivel != null && i.Combustivel.Id > 0 &&
                (i.AbastecimentoAutomacao == null || i.AbastecimentoAutomacao.Id <= 0 || i.AbastecimentoAutomacao.CodigoSistemaPagamentoIntegrado <= 0) &&
                !PDV.VendaAtual.Pagamentos.Any(p => p.IDsItensVendaReferentesEstePagamento != null && p.IDsItensVendaReferentesEstePagamento.Contains(i.Id))).ToList();

            // Candidates are fuel items not tied to an automated fuelling with a positive
            // integrated-system code, and not yet listed in any existing payment's
            // IDsItensVendaReferentesEstePagamento.
            if (Util.IsNullOrEmpty(listaItensAbastecimento))
            {
                string mensagem = string.Format("Apenas abastecimentos podem ser pagos com '{0}'", gerenciadorTEFVinculadoServicoPagamentoIntegrado.NomeApresentacao);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem, TiposMensagem.Exclamacao);
                return false;
            }

            var listaItensAbastecimentoParaPgto = new List<ItemVenda>();
            // If a single item's ValorTotal equals the amount exactly, it alone is used. With
            // pending items of 50.00 and 30.00, a payment of 30.00 picks the second item without
            // asking.
            ItemVenda itemCorreto = listaItensAbastecimento.FirstOrDefault(a => a.ValorTotal == valorPgto);
            if (itemCorreto != null)
            {
                listaItensAbastecimentoParaPgto.Add(itemCorreto);
            }
            else
            {
                //Apresenta a grid de seleção de abastecimento
                List<ColunaGridSelecao> listaColunas = new List<ColunaGridSelecao>();
                listaColunas.Add(new ColunaGridSelecao { Descricao = "Bico", Propriedade = "Bico.BicoFormatado", TipoCampo = TiposCampoPesquisa.String, LarguraMinima = 30 });
                listaColunas.Add(new ColunaGridSelecao { Descricao = "Combustível", Propriedade = "Combustivel.Descricao", TipoCampo = TiposCampoPesquisa.String, LarguraMinima = 200 });
                listaColunas.Add(new ColunaGridSelecao { Descricao = "Quant.", Propriedade = "Quantidade", TipoCampo = TiposCampoPesquisa.Double, LarguraMinima = 60, NumeroCasasDecimais = 3 });
                listaColunas.Add(new ColunaGridSelecao { Descricao = "Un.", Propriedade = "SiglaUnidadeMedida", TipoCampo = TiposCampoPesquisa.String, LarguraMinima = 20 });
                listaColunas.Add(new ColunaGridSelecao { Descricao = "Preço (R$)", Propriedade = "PrecoUnitario", TipoCampo = TiposCampoPesquisa.Moeda, LarguraMinima = 60, NumeroCasasDecimais = 3 });
                listaColunas.Add(new ColunaGridSelecao { Descricao = "Valor (R$)", Propriedade = "ValorTotal", TipoCampo = TiposCampoPesquisa.Moeda, LarguraMinima = 60, NumeroCasasDecimais = 2 });

                RetornoComunicacaoUsuario retornoApresentacaoComunicacao = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao(string.Format("Pagamento com '{0}'", gerenciadorTEFVinculadoServicoPagamentoIntegrado.NomeApresentacao), listaColunas, listaItensAbastecimento,
                    string.Format("Selecione o(s) abastecimento(s) para ser(em) pago(s) com '{0}'", gerenciadorTEFVinculadoServicoPagamentoIntegrado.NomeApresentacao), true);
                // Any answer other than the first button is treated as a cancel.
                if (retornoApresentacaoComunicacao.Resultado != TiposRetornoComunicacaoUsuario.PrimeiroBotao)
                    return false;

                // With no exact match the operator may pick several items. Picking both 50.00 and
                // 30.00 makes the new payment value 80.00, whatever was typed.
                listaItensAbastecimentoParaPgto = (retornoApresentacaoComunicacao.Conteudo as List<object>).Cast<ItemVenda>().ToList();
            }

            idsItensVendaReferentesPgto = listaItensAbastecimentoParaPgto.Select(i => i.Id).ToList();
            novoValorPgto = listaItensAbastecimentoParaPgto.Sum(i => i.ValorTotal);

            return true;
        }

        /// <summary>
        /// Sorts by payment class, treating a payment without a form as Dinheiro. OrderBy is
        /// stable, so payments of the same class keep their original order.
        /// </summary>
        internal static List<Data.Pagamento> OrdenarPagamentosPorClasse(List<Data.Pagamento> pagamentosOperacao)
        {
            return pagamentosOperacao.OrderBy(p => p.FormaPagamento != null ? p.FormaPagamento.Classe : ClassesFormaPagamento.Dinheiro).ToList();
        }

        /// <summary>
        /// Checks whether a card payment of this TEF kind, card type and instalment count is
        /// allowed. On refusal it shows a message and returns false.
        /// </summary>
        internal static bool ValidarPermissaoPagamentoCartao(Data.Enum.TiposTEF tipoTEF, Data.Enum.TiposPagamentoTEF tipoPagamentoTEF, int qtdParcelas)
        {
            // The client must be allowed the form first. ECFtef is checked as NotaPrazo and every
            // other TEF type as Cartao, with the card type derived from tipoPagamentoTEF.
            if (!Business.Cliente.ValidarPermissaoUtilizacaoFormaPagamento(
                tipoTEF == Data.Enum.TiposTEF.ECFtef ? Data.Enum.ClassesFormaPagamento.NotaPrazo : Data.Enum.ClassesFormaPagamento.Cartao,
                Business.Cartao.ConverterTipoPagamentoTEFEmTipoCartao(tipoPagamentoTEF)))
                return false;

            // The item checks below run only while a sale is started. With no sale, only the
            // client check above applies.
            if (PDV.VendaAtual != null && PDV.VendaAtual.Iniciada)
            {
                bool perfil347 = LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.Perfil347) == "s";
                string texto = null;
                foreach (ItemVenda item in PDV.VendaAtual.Itens)
                {
                    if (item.Situacao == Data.Enum.SituacoesItemVenda.Cancelado)
                        continue;

                    // Fuel items block instalments only when Perfil347, which permits them, is not
                    // "s" and more than one instalment is asked for.
                    if (item.Combustivel != null && item.Combustivel.Id > 0 && !perfil347 && qtdParcelas > 1)
                    {
                        texto = "O pagamento parcelado com cartão de crédito (ou débito) não é permitido na venda de combustível";
                        break;
                    }
                    else if (item.Produto != null && item.Produto.ProdutoNivel2 != null && item.Produto.ProdutoNivel2.Id > 0)
                    {
                        // For items whose product group has a positive Id, the group's flags block
                        // credit, debit or more than one instalment. The first blocking rule met
                        // stops the loop and sets the message.
                        if (item.Produto.ProdutoNivel2.BloquearVendaComCartaoCredito && tipoPagamentoTEF == TiposPagamentoTEF.Credito)
                        {
                            texto = string.Format("{0} - {1}\r\n\r\nO pagamento com cartão de crédito não é permitido na venda de produtos desse grupo.",
                                item.Produto.ProdutoNivel2.Id, item.Produto.ProdutoNivel2.Descricao);
                            break;
                        }
                        if (item.Produto.ProdutoNivel2.BloquearVendaComCartaoDebito && tipoPagamentoTEF == TiposPagamentoTEF.Debito)
                        {
                            texto = string.Format("{0} - {1}\r\n\r\nO pagamento com cartão de débito não é permitido na venda de produtos desse grupo.",
                                item.Produto.ProdutoNivel2.Id, item.Produto.ProdutoNivel2.Descricao);
                            break;
                        }
                        if (item.Produto.ProdutoNivel2.BloquearVendaComCartaoParcelado && qtdParcelas > 1)
                        {
                            texto = string.Format("{0} - {1}\r\n\r\nO pagamento parcelado com cartão de crédito (ou débito) não é permitido na venda de produtos desse grupo.",
                                item.Produto.ProdutoNivel2.Id, item.Produto.ProdutoNivel2.Descricao);
                            break;
                        }
                    }
                }

                // Any message set by the loop refuses the payment; with none the method returns
                // true.
                if (!Util.IsNullOrTrimEmpty(texto))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(texto, TiposMensagem.Exclamacao);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sorts by ascending change value, with Id breaking ties so the order is repeatable for
        /// equal change.
        /// </summary>
        internal static List<Data.Pagamento> OrdenarPagamentosPorValorTroco(Iesi.Collections.Generic.ISet<Data.Pagamento> pagamentos)
        {
            return pagamentos.OrderBy(p => p.ValorTroco).ThenBy(p => p.Id).ToList();
        }
    }
}
