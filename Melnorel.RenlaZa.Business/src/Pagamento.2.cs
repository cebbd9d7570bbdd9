/*
 * Records and reports payments for point-of-sale operations. Every public AdicionarPagamento
 * overload funnels into one private method. That method builds a Data.Pagamento with its card,
 * cheque, credit-note and freight-letter details and attaches it to one owner: a sale, a revenue,
 * a settlement or a payment-form exchange. It saves everything in a single DAO transaction, then
 * refreshes client credit positions and writes a log entry. The other methods read payments back
 * through NHibernate criteria, LINQ or raw SQL, sum values per payment class, build receipt texts
 * printed as management reports on the fiscal printer, and check permission profiles. They share
 * state through Sistema.Sessao, CacheDados, PDV.VendaAtual and the values read by LeituraPerfis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Iesi.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.Data.Interfaces;

namespace Melnorel.RenlaZa.Business
{
    public class Pagamento
    {
        /// <summary>
        /// Sale overload that also takes freight letters. It passes null for revenue, settlement
        /// and exchange, so the private method can only take its sale branch.
        /// </summary>
        public static void AdicionarPagamento(Data.Venda venda, FormaPagamento formaPgto, CondicaoPagamento condicaoPgto,
                                              double valor, List<Data.Cheque> cheques,
                                              DetalhePagamentoCartao detalhePgtoCartao,
                                              Requisicao notaPrazo, List<Data.CartaFrete> cartasFretes)
        {
            AdicionarPagamento(venda, formaPgto, condicaoPgto, valor, cheques, detalhePgtoCartao, notaPrazo, null, null, cartasFretes, null);
        }

        /// <summary>
        /// Sale overload without freight letters. Because cartasFretes is passed as null, no
        /// freight-letter detail is created at all.
        /// </summary>
        public static void AdicionarPagamento(Data.Venda venda, FormaPagamento formaPgto, CondicaoPagamento condicaoPgto,
                                              double valor, List<Data.Cheque> cheques,
                                              DetalhePagamentoCartao detalhePgtoCartao,
                                              Requisicao notaPrazo)
        {
            AdicionarPagamento(venda, formaPgto, condicaoPgto, valor, cheques, detalhePgtoCartao, notaPrazo, null, null, null, null);
        }

        /// <summary>
        /// Revenue overload. With venda null, the private method reaches the revenue branch, but it
        /// only attaches and inserts the payment when receita.Valor is greater than zero.
        /// </summary>
        public static void AdicionarPagamento(Receita receita, FormaPagamento formaPgto, CondicaoPagamento condicaoPgto,
                                              double valor, List<Data.Cheque> cheques,
                                              DetalhePagamentoCartao detalhePgtoCartao,
                                              Requisicao notaPrazo, List<Data.CartaFrete> cartasFretes)
        {
            AdicionarPagamento(null, formaPgto, condicaoPgto, valor, cheques, detalhePgtoCartao, notaPrazo, receita, null, cartasFretes, null);
        }

        /// <summary>
        /// Settlement overload. With venda and receita null, the payment is attached only when
        /// quitacao.ValorTotal is greater than zero.
        /// </summary>
        public static void AdicionarPagamento(Quitacao quitacao, FormaPagamento formaPgto, CondicaoPagamento condicaoPgto,
                                              double valor, List<Data.Cheque> cheques,
                                              DetalhePagamentoCartao detalhePgtoCartao,
                                              Requisicao notaPrazo, List<Data.CartaFrete> cartasFretes)
        {
            AdicionarPagamento(null, formaPgto, condicaoPgto, valor, cheques, detalhePgtoCartao, notaPrazo, null, quitacao, cartasFretes, null);
        }

        /// <summary>
        /// Payment-form exchange overload, visible only inside the assembly. The exchange is the
        /// last owner the private method checks, and it is used only when ValorTotal is positive.
        /// </summary>
        internal static void AdicionarPagamento(TrocaFormasPagamento trocaFormasPgto, FormaPagamento formaPgto, CondicaoPagamento condicaoPgto,
                                                double valorPgto, List<Data.Cheque> detalhesCheques,
                                                DetalhePagamentoCartao detalhesCartao, Requisicao notaPrazo, 
                                                List<Data.CartaFrete> cartasFretes)
        {
            AdicionarPagamento(null, formaPgto, condicaoPgto, valorPgto, detalhesCheques, detalhesCartao, notaPrazo, null, null, cartasFretes, trocaFormasPgto);
        }

        /// <summary>
        /// Core of every AdicionarPagamento overload. It first builds the payment and its detail
        /// objects in memory. It then queues insert commands for the owner (only when new) and the
        /// payment, plus insert-or-update commands for credit-note parcels, and runs them in one
        /// transaction. Owners are tried in a fixed order: sale, revenue, settlement, exchange.
        /// When none qualifies, for example a revenue whose Valor is 0, the payment is never
        /// inserted. If no commands are queued, credit positions are not refreshed, but the lookups
        /// and log entry at the end still run.
        /// </summary>
        private static void AdicionarPagamento(Data.Venda venda, FormaPagamento formaPgto, CondicaoPagamento condicaoPgto,
                                              double valor, List<Data.Cheque> cheques,
                                              DetalhePagamentoCartao detalhePgtoCartao,
                                              Requisicao notaPrazo, Receita receita, Quitacao quitacao, List<Data.CartaFrete> cartasFretes,
                                              TrocaFormasPagamento trocaFormasPgto)
        {
            // Client ids whose credit position must be recalculated. Cheques, the credit note and
            // freight letters add to it, each id at most once. The list is used only after the
            // transaction has run.
            List<int> idsClientesAtualizarPosicaoCredito = new List<int>();

            Data.Pagamento pgto = new Data.Pagamento();
            pgto.Valor = valor;
            pgto.FormaPagamento = formaPgto;
            // A condition with Id 0 or less is treated as unsaved, so IdCondicaoPagamento keeps
            // its default value instead of pointing at a row that does not exist.
            if (condicaoPgto != null && condicaoPgto.Id > 0)
            {
                pgto.IdCondicaoPagamento = condicaoPgto.Id;
            }

            if (detalhePgtoCartao != null)
            {
                // The terminal number always comes from Sistema.NumeroTerminal and overwrites any
                // value the caller placed on the card detail.
                detalhePgtoCartao.NumeroTerminal = Sistema.NumeroTerminal;

                if (detalhePgtoCartao.TipoTEF == TiposTEF.DiscadoSiTef || detalhePgtoCartao.TipoTEF == TiposTEF.DedicadoSitef)
                {
                    /* Assume Maquina Cartao SiTef se a forma for TEF Discado, para não quebrar
                       funcionalidades que nao passavam as maquinas nos pagamentos com cartao */

                    MaquinaCartao maquina = Sistema.Sessao
                                              .QueryOver<MaquinaCartao>()
                                              .Where(x => x.Ativo && x.GerenciadorTEFId == detalhePgtoCartao.GerenciadorId && x.PDV == Sistema.PDV.Id)
                                              .Take(1).SingleOrDefault();

                    // Take(1) makes SingleOrDefault return at most one row even when several
                    // active machines match the manager and the current PDV. When none matches,
                    // whatever machine the caller set is kept.
                    if (maquina != null)
                        detalhePgtoCartao.MaquinaCartao = maquina;
                }
                
                // Both ends of the one-to-one link are set, so the detail can be reached from the
                // payment and the payment from the detail once they are saved together.
                detalhePgtoCartao.Pagamento = pgto;
                pgto.DetalhePgtoCartao = detalhePgtoCartao;
            }

            // A null or empty cheque list creates no cheque detail, so the payment then has
            // DetalhePgtoCheques only if the caller set it elsewhere.
            if (!Util.IsNullOrEmpty(cheques))
            {
                pgto.DetalhePgtoCheques = new DetalhePagamentoCheque();
                pgto.DetalhePgtoCheques.Pagamento = pgto;

                int contador = 0;
                foreach (Data.Cheque cheque in cheques)
                {
                    // Blank holder documents are left as they are. Non-blank ones are normalized
                    // with ObterApenasNumeros before they are stored.
                    if (!Util.IsNullOrTrimEmpty(cheque.CPF_CNPJ_Titular))
                    {
                        cheque.CPF_CNPJ_Titular = cheque.CPF_CNPJ_Titular.ObterApenasNumeros();
                    }

                    // Cheques are numbered from 1 within this payment, overwriting any earlier
                    // counter. With three cheques the third gets ContadorCheque 3.
                    cheque.ContadorCheque = ++contador;
                    cheque.DetalhePagamentoCheque = pgto.DetalhePgtoCheques;
                    pgto.DetalhePgtoCheques.Cheques.Add(cheque);

                    // The responsible client is resolved against the sale, which is null for
                    // revenue, settlement and exchange. Only clients with a positive id that are
                    // not yet listed are added for the credit refresh.
                    Pessoa clienteResponsavelCheque = Cheque.ObterClienteResponsavelCheque(cheque, venda);
                    if (clienteResponsavelCheque != null && clienteResponsavelCheque.Id > 0 && !idsClientesAtualizarPosicaoCredito.Contains(clienteResponsavelCheque.Id))
                    {
                        idsClientesAtualizarPosicaoCredito.Add(clienteResponsavelCheque.Id);
                    }
                }
            }
        
            if (notaPrazo != null)
            {
                // The sub-type is copied from the requisição's client's term configuration, so
                // notaPrazo.Cliente and its Prazo must be non-null whenever a credit note is
                // passed.
                pgto.DetalhePgtoNotaPrazo = new DetalhePagamentoNotaPrazo();
                pgto.DetalhePgtoNotaPrazo.Pagamento = pgto;
                pgto.DetalhePgtoNotaPrazo.Requisicao = notaPrazo;
                pgto.DetalhePgtoNotaPrazo.SubTipoPrazo = notaPrazo.Cliente.Prazo.SubtipoPrazo;
                notaPrazo.DetalhePagamentoNotaPrazo = pgto.DetalhePgtoNotaPrazo;
                
                // Every parcel is pointed back at the same requisição object that the detail
                // holds, so the parcels saved later reference that instance.
                if (!Util.IsNullOrEmpty(pgto.DetalhePgtoNotaPrazo.Requisicao.Parcelas))
                {
                    foreach (ParcelaCrediario parcela in pgto.DetalhePgtoNotaPrazo.Requisicao.Parcelas)
                    {
                        parcela.Requisicao = pgto.DetalhePgtoNotaPrazo.Requisicao;
                    }
                }

                // The credit-note client always takes part in the credit refresh, listed once even
                // if a cheque already added the same client.
                if (!idsClientesAtualizarPosicaoCredito.Contains(notaPrazo.Cliente.Id))
                {
                    idsClientesAtualizarPosicaoCredito.Add(notaPrazo.Cliente.Id);
                }
            }

            // Only null skips this block. An empty list still creates an empty freight-letter
            // detail linked to the payment.
            if (cartasFretes != null)
            {
                pgto.DetalhePgtoCartasFrete = new DetalhePagamentoCartaFrete();
                pgto.DetalhePgtoCartasFrete.Pagamento = pgto;

                int contador = 0;
                foreach (var cartaFrete in cartasFretes)
                {
                    // Letters are numbered from 1 in list order, and DataInclusao gets today's
                    // date at midnight. Each letter must have a non-null Cliente, because its id
                    // is read for the credit refresh.
                    cartaFrete.Sequencia = ++contador;
                    cartaFrete.DetalhePagamentoCartaFrete = pgto.DetalhePgtoCartasFrete;
                    cartaFrete.DataInclusao = DateTime.Today;
                    pgto.DetalhePgtoCartasFrete.CartasFrete.Add(cartaFrete);

                    if (!idsClientesAtualizarPosicaoCredito.Contains(cartaFrete.Cliente.Id))
                    {
                        idsClientesAtualizarPosicaoCredito.Add(cartaFrete.Cliente.Id);
                    }
                }
            }

            // The commands run in the order they are queued: the new owner's insert, then the
            // payment insert, then the parcel upserts. DAO.ExecutarComandosTransacionados runs
            // them together.
            List<ComandoBD> comandosAdd = new List<ComandoBD>();
            
            if (venda != null)
            {
                // An Id of 0 or less marks a sale that has not been saved yet. It gets the current
                // ECF data and an insert queued ahead of the payment's own insert, matching the
                // order in which the rows reference each other.
                if (venda.Id <= 0)  
                {
                    venda.ECF = ControleECF.DadosECF;
                    comandosAdd.Add(new ComandoBD(venda, TipoComandoBD.Inserir));
                }

                pgto.Venda = venda;
                venda.Pagamentos.Add(pgto);
                comandosAdd.Add(new ComandoBD(pgto, TipoComandoBD.Inserir));
            }
            else if (receita != null && receita.Valor > 0)
            {
                if (receita.Id <= 0)
                {
                    receita.ECF = ControleECF.DadosECF;
                    // New revenues, settlements and exchanges also get the ECF movement date from
                    // ComunicacaoECF. New sales receive only the ECF data in this method.
                    receita.DataMovimentoECF = ComunicacaoECF.ObterDataMovimento();
                    comandosAdd.Add(new ComandoBD(receita, TipoComandoBD.Inserir));
                }

                pgto.Receita = receita;
                receita.Pagamentos.Add(pgto);
                comandosAdd.Add(new ComandoBD(pgto, TipoComandoBD.Inserir));
            }
            else if (quitacao != null && quitacao.ValorTotal > 0)
            {
                if (quitacao.Id <= 0)
                {
                    quitacao.ECF = ControleECF.DadosECF;
                    quitacao.DataMovimentoECF = ComunicacaoECF.ObterDataMovimento();
                    comandosAdd.Add(new ComandoBD(quitacao, TipoComandoBD.Inserir));
                }

                pgto.Quitacao = quitacao;
                quitacao.Pagamentos.Add(pgto);
                comandosAdd.Add(new ComandoBD(pgto, TipoComandoBD.Inserir));
            }
            else if (trocaFormasPgto != null && trocaFormasPgto.ValorTotal > 0)
            {
                if (trocaFormasPgto.Id <= 0)
                {
                    trocaFormasPgto.ECF = ControleECF.DadosECF;
                    trocaFormasPgto.DataMovimentoECF = ComunicacaoECF.ObterDataMovimento();
                    comandosAdd.Add(new ComandoBD(trocaFormasPgto, TipoComandoBD.Inserir));
                }

                pgto.TrocaFormasPagamento = trocaFormasPgto;
                trocaFormasPgto.Pagamentos.Add(pgto);
                comandosAdd.Add(new ComandoBD(pgto, TipoComandoBD.Inserir));
            }

            // Parcels use insert-or-update because they may already be stored. They are queued
            // after the owner and payment inserts so their requisição link is written after those
            // rows.
            if (pgto.DetalhePgtoNotaPrazo != null && !Util.IsNullOrEmpty(pgto.DetalhePgtoNotaPrazo.Requisicao.Parcelas) &&
                pgto.DetalhePgtoNotaPrazo.Requisicao.Parcelas.Count > 0)
            {
                foreach (ParcelaCrediario parcela in pgto.DetalhePgtoNotaPrazo.Requisicao.Parcelas)
                {
                    comandosAdd.Add(new ComandoBD(parcela, TipoComandoBD.InserirOuAtualizar));
                }
            }

            // The credit positions are recalculated only after the transaction call, one client at
            // a time, with the flag set to true.
            if (comandosAdd.Count > 0)
            {
                DAO.ExecutarComandosTransacionados(comandosAdd);

                foreach (int idCliente in idsClientesAtualizarPosicaoCredito)
                {
                    Cliente.AtualizarPosicaoCreditoCliente(idCliente, true);
                }
            }

            // The closing date is read back by requisição id once the commands have run. This
            // depends on the id the insert assigned to the requisição.
            if (notaPrazo != null)
            {
                pgto.DetalhePgtoNotaPrazo.Requisicao.DataFechamento = Venda.RecuperarDataFechamentoRequisicao(pgto.DetalhePgtoNotaPrazo.Requisicao.Id);
            }

            if (cartasFretes != null)
            {
                // Each freight letter's closing date is likewise read back by its id after the
                // transaction, replacing the value held in memory.
                foreach (var cartaFrete in cartasFretes)
                {
                    cartaFrete.DataFechamento = Venda.RecuperarDataFechamentoCartaFrete(cartaFrete.Id);
                }
            }

            // PDV.obterDadosBasicosOperacao fills in the operation description, id and coupon
            // number for the log text. It receives all four owners and decides itself which one
            // describes the operation.
            string msgDependeDocFiscal = string.Empty;
            int idOperacao;
            long nroCupom;
            PDV.obterDadosBasicosOperacao(venda, receita, quitacao, trocaFormasPgto, out msgDependeDocFiscal,
                                          out idOperacao, out nroCupom);

            // The {1:c} format uses the current culture's currency format, and the coupon number
            // is padded to six digits. For example, 123 prints as "(cupom 000123)", and a coupon
            // of 0 or less adds nothing.
            Util.GerarLog(TiposLog.Informacao, string.Format("Foi registrado um pagamento{0} no valor de {1:c}, na {2}{3}{4}",
                          formaPgto != null && formaPgto.Descricao != null ? 
                            " em " + formaPgto.Descricao : string.Empty, valor, msgDependeDocFiscal,
                          nroCupom > 0 ? " (cupom " + nroCupom.ToString("000000") + ")" : string.Empty,
                          " - ID: " + idOperacao));
        }
        
        /// <summary>
        /// Runs a LINQ query on the session and returns every payment whose owning sale has the
        /// given id.
        /// </summary>
        public static List<Data.Pagamento> RecuperarPagamentosVenda(int idVenda)
        {
            return (from p in DAO.Query<Data.Pagamento>(Sistema.Sessao) where p.Venda.Id == idVenda select p).ToList();
        }

        /// <summary>
        /// Returns payments whose sale, revenue or settlement has an ECF movement date within the
        /// inclusive range. The three left outer joins let a payment match through whichever owner
        /// it has. A payment owned only by an exchange has no joined date, so it never satisfies
        /// the disjunction.
        /// </summary>
        public static List<Data.Pagamento> RecuperarPagamentosPorPeriodoECF(DateTime dataInicial,
                                                                             DateTime dataFinal)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Pagamento>();

            criteria.CreateAlias("this.Venda", "v", JoinType.LeftOuterJoin);
            criteria.CreateAlias("this.Receita", "r", JoinType.LeftOuterJoin);
            criteria.CreateAlias("this.Quitacao", "q", JoinType.LeftOuterJoin);

            criteria.Add(Restrictions.Disjunction()
                                   .Add(Restrictions.And(Restrictions.Ge("v.DataMovimentoECF", dataInicial), 
                                                         Restrictions.Le("v.DataMovimentoECF", dataFinal)))
                                   .Add(Restrictions.And(Restrictions.Ge("r.DataMovimentoECF", dataInicial),
                                                         Restrictions.Le("r.DataMovimentoECF", dataFinal)))
                                   .Add(Restrictions.And(Restrictions.Ge("q.DataMovimentoECF", dataInicial),
                                                         Restrictions.Le("q.DataMovimentoECF", dataFinal))));

            // Sale payments are kept only when the sale's numeric status equals Concluida. Revenue
            // and settlement payments pass because their joined sale id is null.
            criteria.Add(Restrictions.Or(Restrictions.IsNull("v.Id"), 
                                         Restrictions.Eq("v.SituacaoNumerica", (short)SituacoesVenda.Concluida)));

            return criteria.List<Data.Pagamento>().ToList();
        }

        /// <summary>
        /// Sums payment values per payment class, rounding to two decimals after each addition. For
        /// example, cash of 10.10 and 2.25 gives one Dinheiro entry of 12.35. Every payment must
        /// have a FormaPagamento. The orderby only changes the order in which keys are first added.
        /// </summary>
        internal static Dictionary<ClassesFormaPagamento, double> ObterValoresPagamentoSumarizadosPorForma(
            List<Data.Pagamento> pagamentos)
        {
            Dictionary<ClassesFormaPagamento, double> pagamentosSumarizados = new Dictionary<ClassesFormaPagamento,double>();
            
            foreach (Data.Pagamento pgto in from p in pagamentos orderby p.FormaPagamento.Classe select p)
            {
                if (!pagamentosSumarizados.ContainsKey(pgto.FormaPagamento.Classe))
                    pagamentosSumarizados.Add(pgto.FormaPagamento.Classe, 0);

                pagamentosSumarizados[pgto.FormaPagamento.Classe] = 
                    Math.Round(pagamentosSumarizados[pgto.FormaPagamento.Classe] + pgto.Valor, 2);
            }

            return pagamentosSumarizados;
        }

        /// <summary>
        /// Same per-form summing for change entries, rounded after each addition. A null or empty
        /// list yields an empty dictionary rather than null.
        /// </summary>
        internal static Dictionary<FormasTroco, double> ObterValoresTrocoSumarizadosPorForma(
            List<ValorFormaTroco> formasTrocoOperacao)
        {
            Dictionary<FormasTroco, double> trocoSumarizado = new Dictionary<FormasTroco, double>();

            if (!Util.IsNullOrEmpty(formasTrocoOperacao))
            {
                foreach (ValorFormaTroco troco in from t in formasTrocoOperacao orderby t.Forma select t)
                {
                    if (!trocoSumarizado.ContainsKey(troco.Forma))
                        trocoSumarizado.Add(troco.Forma, 0);

                    trocoSumarizado[troco.Forma] = Math.Round(trocoSumarizado[troco.Forma] + troco.Valor, 2);
                }
            }

            return trocoSumarizado;
        }

        /// <summary>
        /// Builds an observation text for a change cheque. It has a prefix identifying the
        /// operation, followed by the operation's payment items joined by "/" inside parentheses.
        /// The owners are tried in the order sale, revenue, settlement, exchange, advance. When all
        /// five are null, pagtos stays null and an empty string is returned.
        /// </summary>
        public static string ObterTextoObservacaoChequeTroco(Data.Venda venda, Receita receita, Quitacao quitacao,
            TrocaFormasPagamento trocaFormasPgto, HaverAdiantamento adiantamento)
        {
            List<Data.Pagamento> pagtos = null;
            string nroEcfCoo = string.Empty;

            if (venda != null)
            {
                // ECF or no-document sales print the ECF number and COO with zero padding: ECF 3
                // and COO 1234 give "ECF:003 COO:001234". Other fiscal document types use the
                // document type name and number. A sale without an ECF prints 000.
                if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.ECF ||
                    venda.TipoDocumentoFiscal == TiposDocumentoFiscal.Nenhum)
                {
                    nroEcfCoo = string.Format("ECF:{0:000} COO:{1:000000}", venda.ECF == null ? 0 : venda.ECF.NumeroECF,
                                                                          venda.NumeroCOO);
                }
                else
                {
                    nroEcfCoo = string.Format("{0}:{1}", venda.NomeTipoDocumentoFiscal,
                                                         venda.NumeroDocumentoFiscal);
                }

                pagtos = (from p in venda.Pagamentos select p).ToList();
            }
            else if (receita != null)
            {
                nroEcfCoo = receita.TipoReceita.Descricao;
                pagtos = (from dp in receita.Pagamentos select dp).ToList();
            }
            else if (quitacao != null)
            {
                nroEcfCoo = "QUITAÇÃO";
                pagtos = (from p in quitacao.Pagamentos select p).ToList();
            }
            else if (trocaFormasPgto != null)
            {
                nroEcfCoo = "TROCA";
                pagtos = (from p in trocaFormasPgto.Pagamentos select p).ToList();
            }
            else if (adiantamento != null)
            {
                // An advance has no payments, so only this prefix is returned. The client code
                // prints as 0 when the advance has no client.
                nroEcfCoo = string.Format("ADIANTAMENTO/VALE - Cli:{0}", adiantamento.Cliente != null ? adiantamento.Cliente.Codigo : 0);
                pagtos = new List<Data.Pagamento>();
            }

            if (pagtos != null)
            {
                List<string> itensPagto = new List<string>();

                foreach (Data.Pagamento p in pagtos)
                {
                    // Only the five listed classes produce items. Payments of any other class,
                    // such as cash, add nothing to the text.
                    switch (p.FormaPagamento.Classe)
                    {
                        case ClassesFormaPagamento.Cheque:
                            foreach (Data.Cheque ch in p.DetalhePgtoCheques.Cheques)
                            {
                                itensPagto.Add(string.Format("CHQ:{0} {1:0.00}", ch.NumeroCheque, ch.Valor));
                            }

                            break;

                        case ClassesFormaPagamento.Cartao:
                            // Card payments whose TEF transaction was undone are left out. For the
                            // dedicated TEF type, network and brand codes are added only when
                            // positive. For the dialled type, the network name is used instead.
                            // Any other TEF type prints an empty card description.
                            if (!p.DetalhePgtoCartao.TransacaoTEFDesfeita)
                            {
                                string infoCartao = string.Empty;

                                if (p.DetalhePgtoCartao.TipoTEF == TiposTEF.DedicadoSitef)
                                {
                                    if (p.DetalhePgtoCartao.CodigoRede > 0)
                                    {
                                        infoCartao += string.Format(" Rede:{0}", p.DetalhePgtoCartao.CodigoRede);
                                    }

                                    if (p.DetalhePgtoCartao.CodigoBandeira > 0)
                                    {
                                        infoCartao += string.Format(" Band:{0}", p.DetalhePgtoCartao.CodigoBandeira);
                                    }
                                }
                                else if (p.DetalhePgtoCartao.TipoTEF == TiposTEF.DiscadoSiTef)
                                {
                                    infoCartao = p.DetalhePgtoCartao.NomeRede;
                                }

                                itensPagto.Add(string.Format("CARTÃO:{0} {1:0.00}", infoCartao, p.Valor));
                            }

                            break;

                        // Debit payments show the hour the operation started rather than card
                        // data. The hour comes from the same owner precedence used above,
                        // formatted as HH:mm.
                        case ClassesFormaPagamento.CartaoDebito:
                            string info = string.Empty;

                            info = venda != null ? "Hora:" + venda.DataHoraInicioOperacaoCPU.ToString("HH:mm") :
                                   receita != null ? "Receita - Hora:" + receita.DataHoraCPU.ToString("HH:mm") :
                                   quitacao != null ? "Quitação - Hora:" + quitacao.DataHoraCPU.ToString("HH:mm") :
                                   trocaFormasPgto != null ? "Troca - Hora:" + trocaFormasPgto.DataHoraCPU.ToString("HH:mm") :
                                   adiantamento != null ? "Adiantamento/Vale - Hora:" + adiantamento.DataHoraCPU.ToString("HH:mm") : string.Empty;

                            itensPagto.Add(string.Format("CARTÃO:{0} {1:0.00}", info, p.Valor));
                            break;

                        case ClassesFormaPagamento.NotaPrazo:
                            // Credit-note payments show the requisição id, so the payment's
                            // DetalhePgtoNotaPrazo and Requisicao must be loaded.
                            itensPagto.Add(string.Format("PRAZO: {0} {1:0.00}", p.DetalhePgtoNotaPrazo.Requisicao.Id, p.Valor));
                            break;

                        case ClassesFormaPagamento.Frete:
                            // One item is written per freight letter, using its document number
                            // and its own value rather than the payment total.
                            foreach (Data.CartaFrete cf in p.DetalhePgtoCartasFrete.CartasFrete)
                            {
                                itensPagto.Add(string.Format("FRETE: {0} {1:0.00}", cf.NumeroDocumento, cf.Valor));
                            }
                            break;
                    }
                }

                // The parentheses are added only when at least one item was produced. A sale paid
                // only in cash returns just the ECF/COO prefix.
                if (!Util.IsNullOrEmpty(itensPagto))
                {
                    nroEcfCoo += " (" + string.Join("/", itensPagto) + ")";
                }
            }

            return nroEcfCoo;
        }

        /// <summary>
        /// Counts only credit-card class payments. Debit-class payments and payments without a
        /// FormaPagamento are not included in the count.
        /// </summary>
        internal static int ObterQuantidadePagamentosTEF(List<Data.Pagamento> pagamentosOperacao)
        {
            return pagamentosOperacao.Count(p => p.FormaPagamento != null &&
                                                 p.FormaPagamento.Classe == ClassesFormaPagamento.Cartao);
        }

        /// <summary>
        /// Overload without client or vehicle data. It forwards null client, driver, plate and
        /// make, and a km of 0, so exchange receipts get no identification block.
        /// </summary>
        public static void ImprimirComprovantesTrocaFormasPagamento(double valorLiquidoOperacao,
            List<Data.Pagamento> pagamentos, int numeroECF, int numeroCOO, DateTime dataMovimento, int turnoMovimento,
            int numeroPDV, List<ValorFormaTroco> formasTrocoOperacao, Dictionary<FormasTroco, ItemTrocoOperacao> itensTrocoPorForma,
            bool operacaoTrocaFormasPgto, List<DocumentoQuitacaoPostoFacil> chequesTerceiroUsadosComoTroco, 
            HaverAdiantamento haverGerado)
        {
            ImprimirComprovantesTrocaFormasPagamento(valorLiquidoOperacao, pagamentos, numeroECF, numeroCOO, dataMovimento, turnoMovimento,
                                                     numeroPDV, formasTrocoOperacao, itensTrocoPorForma, operacaoTrocaFormasPgto,
                                                     chequesTerceiroUsadosComoTroco, haverGerado, null, null, null, 0, null);
        }

        /// <summary>
        /// Splits the payments into freight letters, cheques and card payments, works out how many
        /// copies to print, then builds and prints one management report per copy. For an exchange,
        /// the copy count comes from a profile value. Otherwise it equals the number of freight
        /// letters, and each copy carries the vehicle data of one letter. Printing stops at the
        /// first copy the printer rejects.
        /// </summary>
        public static void ImprimirComprovantesTrocaFormasPagamento(double valorLiquidoOperacao,
            List<Data.Pagamento> pagamentos, int numeroECF, int numeroCOO, DateTime dataMovimento, int turnoMovimento,
            int numeroPDV, List<ValorFormaTroco> formasTrocoOperacao, Dictionary<FormasTroco, ItemTrocoOperacao> itensTrocoPorForma,
            bool operacaoTrocaFormasPgto, List<DocumentoQuitacaoPostoFacil> chequesTerceiroUsadosComoTroco, 
            HaverAdiantamento haverGerado, Data.Cliente cliente, string motorista, string placa, int km, string marcaVeiculo)
        {
            /* Remonta os pagamentos separando-os/organizando-os de acordo com a sua forma */

            List<Data.CartaFrete> cartasFrete = new List<Data.CartaFrete>();
            List<Data.Cheque> cheques = new List<Data.Cheque>();
            List<Data.Pagamento> cartoes = new List<Data.Pagamento>();

            // The else-if chain puts each payment into one bucket at most: freight first, then
            // cheques, then cards. Cash and credit-note payments fall into none, but the per-class
            // totals still include them.
            foreach (Data.Pagamento pgto in pagamentos)
            {
                if (pgto.DetalhePgtoCartasFrete != null && pgto.DetalhePgtoCartasFrete.CartasFrete != null)
                {
                    cartasFrete.AddRange(pgto.DetalhePgtoCartasFrete.CartasFrete);
                }
                else if (pgto.DetalhePgtoCheques != null && pgto.DetalhePgtoCheques.Cheques != null)
                {
                    cheques.AddRange(pgto.DetalhePgtoCheques.Cheques);
                }
                else if (pgto.DetalhePgtoCartao != null)
                {
                    cartoes.Add(pgto);
                }
            }

            int numeroOcorrenciasImpressao = 0;

            if (operacaoTrocaFormasPgto)
            {
                // For exchanges the copy count is the profile value converted with Util.ToInt32. A
                // result of 0 or less ends the method before anything is printed.
                numeroOcorrenciasImpressao = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NumeroComprovantesTrocaFormasPagamento));
            }
            else
            {
                // Outside an exchange there is one copy per freight letter, so an operation
                // without letters prints nothing.
                numeroOcorrenciasImpressao = cartasFrete.Count;
            }

            if (numeroOcorrenciasImpressao <= 0)
            {
                return;
            }

            /*Processa a impressao dos cupons de troca de formas de pagamento*/

            int numeroColunasImpressao = ComunicacaoECF.ObterNumeroColunasImpressao();

            // The totals are computed once and reused by every copy, so all copies show the same
            // figures.
            Dictionary<ClassesFormaPagamento, double> pagamentosSumarizados =
                ObterValoresPagamentoSumarizadosPorForma(pagamentos);
            Dictionary<FormasTroco, double> formasTrocoSumarizadas = ObterValoresTrocoSumarizadosPorForma(formasTrocoOperacao);

            // Ensures the keypress prompt further down is shown before the first copy only.
            bool primeiraVez = true;

            for (int i = 1; i <= numeroOcorrenciasImpressao; i++)
            {
                StringBuilder texto = new StringBuilder();

                if (operacaoTrocaFormasPgto)
                {
                    texto.AppendLine("========================================".CentralizarTexto(numeroColunasImpressao));
                    texto.AppendLine("***   TROCA DE FORMAS DE PAGAMENTO   ***".CentralizarTexto(numeroColunasImpressao));
                    texto.AppendLine("========================================".CentralizarTexto(numeroColunasImpressao));
                }
                else
                {
                    texto.AppendLine("========================================".CentralizarTexto(numeroColunasImpressao));
                    texto.AppendLine("***      TROCA DE CARTA FRETE        ***".CentralizarTexto(numeroColunasImpressao));
                    texto.AppendLine("========================================".CentralizarTexto(numeroColunasImpressao));
                }
                texto.AppendLine(string.Format("DATA MOV.: {0:dd/MM/yyyy}  TN: {1}  PDV: {2}", dataMovimento, turnoMovimento, numeroPDV));

                // A positive COO prints the ECF/COO reference. Otherwise the fiscal document of
                // the first payment's sale is used, which needs a non-empty payment list.
                if (numeroCOO > 0)
                {
                    texto.AppendLine(string.Format("REF. ECF : {0:000}         COO: {1:000000}", numeroECF, numeroCOO));
                }
                else if (pagamentos.First().Venda != null)
                {
                    texto.AppendLine(string.Format("REF. {0}: {1}", pagamentos.First().Venda.NomeTipoDocumentoFiscal,
                                                                    pagamentos.First().Venda.NumeroDocumentoFiscal));
                }

                string textoIdentificacao = null;

                if (operacaoTrocaFormasPgto)
                {
                    // Exchange receipts get an identification block only when some client or
                    // vehicle data was given. The last argument tells ObterTextoComprovante
                    // whether any freight letters exist.
                    if (cliente != null || !Util.IsNullOrTrimEmpty(motorista) || 
                        !Util.IsNullOrTrimEmpty(placa) || km > 0 || !Util.IsNullOrTrimEmpty(marcaVeiculo))
                    {
                        textoIdentificacao = Venda.ObterTextoComprovante(cliente, motorista, placa, km, marcaVeiculo, !Util.IsNullOrEmpty(cartasFrete));
                    }
                }
                else
                {
                    // Copy i uses letter i-1, so copy 1 identifies the first letter's client,
                    // driver, plate, km and make. In this branch the copy count equals the letter
                    // count, so the guard holds for every copy.
                    Data.CartaFrete cf = null;
                    if (cartasFrete.Count >= i)
                    {
                        cf = cartasFrete[i-1];
                    }

                    if (cf != null)
                    {
                        textoIdentificacao = Venda.ObterTextoComprovante((Data.Cliente)cf.Cliente, cf.Motorista, cf.Placa, cf.KM, cf.Marca, true);
                    }
                }

                if (!Util.IsNullOrTrimEmpty(textoIdentificacao))
                {
                    texto.Append(textoIdentificacao);
                    texto.AppendLine();
                }

                // The full list of exchanged freight letters appears on every copy, not only the
                // letter that copy identifies.
                if (cartasFrete.Count > 0)
                {
                    texto.AppendLine();
                    texto.AppendLine(new string('=', numeroColunasImpressao).CentralizarTexto(numeroColunasImpressao));
                    texto.AppendLine("    RELACAO DE CARTAS FRETES TROCADAS     ".CentralizarTexto(numeroColunasImpressao));
                    texto.AppendLine(new string('=', numeroColunasImpressao).CentralizarTexto(numeroColunasImpressao));
                    
                    CartaFrete.IncluirTextoListaCartasFreteParaRelatorioGerencial(cartasFrete, ref texto);
                }

                if (operacaoTrocaFormasPgto && cheques.Count > 0)
                {
                    texto.AppendLine();
                    texto.AppendLine(new string('=', numeroColunasImpressao).CentralizarTexto(numeroColunasImpressao));
                    texto.AppendLine("  RELACAO DE CHEQUES TROCADOS (RECEBIDOS) ".CentralizarTexto(numeroColunasImpressao));
                    texto.AppendLine(new string('=', numeroColunasImpressao).CentralizarTexto(numeroColunasImpressao));

                    // Wide printers get fixed widths of 15, 14, 8 and 8 plus three spaces, which
                    // is exactly 48 columns. The narrow layout uses 10, 14, 7 and 8 plus three
                    // spaces, which is 42 columns.
                    if (numeroColunasImpressao >= 48)
                    {
                        texto.AppendLine("Cliente            CNPJ/CPF   N.Cheque Valor(R$)");
                        texto.AppendLine(new string('-', numeroColunasImpressao));
                        foreach (var ch in cheques)
                        {
                            texto.AppendLine(string.Format("{0} {1} {2} {3}",
                                (ch.NomeTitular ?? string.Empty).SubstringEx(15).PadRight(15),
                                (ch.CPF_CNPJ_Titular ?? string.Empty).ObterApenasNumeros().SubstringEx(14).PadLeft(14),
                                (ch.NumeroCheque ?? string.Empty).SubstringEx(8).PadLeft(8),
                                ch.Valor.ToString("0.00").SubstringEx(8).PadLeft(8)));
                        }
                    }
                    else
                    {
                        texto.AppendLine("Cliente       CNPJ/CPF  N.Cheque Valor(R$)");
                        texto.AppendLine(new string('-', numeroColunasImpressao));
                        foreach (Data.Cheque ch in cheques)
                        {
                            texto.AppendLine(string.Format("{0} {1} {2} {3}",
                                (ch.NomeTitular ?? string.Empty).SubstringEx(10).PadRight(10),
                                (ch.CPF_CNPJ_Titular ?? string.Empty).ObterApenasNumeros().SubstringEx(14).PadLeft(14),
                                (ch.NumeroCheque ?? string.Empty).SubstringEx(7).PadLeft(7),
                                ch.Valor.ToString("0.00").SubstringEx(8).PadLeft(8)));
                        }
                    }
                }

                if (operacaoTrocaFormasPgto && cartoes.Count > 0)
                {
                    texto.AppendLine();
                    texto.AppendLine(new string('=', numeroColunasImpressao).CentralizarTexto(numeroColunasImpressao));
                    texto.AppendLine("       RELACAO DE CARTOES TROCADOS        ".CentralizarTexto(numeroColunasImpressao));
                    texto.AppendLine(new string('=', numeroColunasImpressao).CentralizarTexto(numeroColunasImpressao));

                    // The header pads "Cartao" with n-25 spaces so the 19-character column titles
                    // end at column n. Each row uses a name width of n-22, a space, a 10-character
                    // date and a 10-character value, which is n-1 characters. At 48 columns the
                    // name gets 26.
                    texto.AppendLine("Cartao" + new string(' ', numeroColunasImpressao - 25) + "Deposito  Valor(R$)");
                    
                    texto.AppendLine(new string('-', numeroColunasImpressao));

                    int LARGURA_NOME_CARTAO = numeroColunasImpressao-22;

                    foreach (Data.Pagamento pgto in cartoes)
                    {
                        // The deposit date comes from Cartao.CalcularDataDepositoCartao using the
                        // movement date. Without a card, ten blanks keep the value column aligned.
                        texto.AppendLine(string.Format("{0} {1}{2}",
                            (((pgto.DetalhePgtoCartao != null && pgto.DetalhePgtoCartao.Cartao != null) ? pgto.DetalhePgtoCartao.Cartao.Descricao : string.Empty) ?? string.Empty).SubstringEx(LARGURA_NOME_CARTAO).PadRight(LARGURA_NOME_CARTAO),
                            ((pgto.DetalhePgtoCartao != null && pgto.DetalhePgtoCartao.Cartao != null) ? Cartao.CalcularDataDepositoCartao(pgto.DetalhePgtoCartao.Cartao, dataMovimento).ToString("dd/MM/yyyy") : string.Empty.PadRight(10)),
                            pgto.Valor.ToString("0.00").SubstringEx(10).PadLeft(10)));
                    }
                }
                
                /* Monta a discriminação das formas JA RETORNANDO os valores com sinais,
                   para não ser necessário manipular os códigos das formas nos comandos abaixo */

                {
                    // Own cheques issued as change are taken from the ChequeProprio entry when it
                    // exists. itensTrocoPorForma itself must not be null.
                    List<ChequeEmitido> chequesTrocoProprios = null;

                    if (itensTrocoPorForma.ContainsKey(FormasTroco.ChequeProprio))
                    {
                        chequesTrocoProprios = (from cheqEmitido in 
                                                   itensTrocoPorForma[FormasTroco.ChequeProprio].ChequesEmitidos
                                                select cheqEmitido).ToList();
                    }

                    // The change discrimination is appended in place to the same builder, before
                    // the signed totals.
                    MontarTextoDiscriminacaoFormasTroco(ref texto, numeroColunasImpressao,
                                                        chequesTrocoProprios, chequesTerceiroUsadosComoTroco, haverGerado);

                    texto.AppendLine();
                    
                    // Received amounts are marked (+) and deductions (-). The labels are padded
                    // with leading spaces so their "R$" markers line up, and each amount is padded
                    // to ten characters.
                    if (pagamentosSumarizados.ContainsKey(ClassesFormaPagamento.Frete))
                    {
                        texto.AppendLine("           Frete Recebido R$ " +
                                         pagamentosSumarizados[ClassesFormaPagamento.Frete].ToString("0.00").PadLeft(10) +
                                         "(+)");
                    }

                    if (pagamentosSumarizados.ContainsKey(ClassesFormaPagamento.Dinheiro))
                    {
                        texto.AppendLine("        Dinheiro Recebido R$ " +
                                         pagamentosSumarizados[ClassesFormaPagamento.Dinheiro].ToString("0.00").PadLeft(10) +
                                         "(+)");
                    }

                    if (pagamentosSumarizados.ContainsKey(ClassesFormaPagamento.Cheque))
                    {
                        texto.AppendLine("          Cheque Recebido R$ " +
                                         pagamentosSumarizados[ClassesFormaPagamento.Cheque].ToString("0.00").PadLeft(10) +
                                         "(+)");
                    }

                    // Debit and credit totals are merged into one card line. For example, debit
                    // 30.00 and credit 20.50 print a single "Cartao Recebido" amount of 50.50.
                    if (pagamentosSumarizados.ContainsKey(ClassesFormaPagamento.CartaoDebito) ||
                        pagamentosSumarizados.ContainsKey(ClassesFormaPagamento.Cartao))
                    {
                        double totalCartoesRecebidos = 0;

                        if (pagamentosSumarizados.ContainsKey(ClassesFormaPagamento.CartaoDebito))
                        {
                            totalCartoesRecebidos = Math.Round(totalCartoesRecebidos +
                                                pagamentosSumarizados[ClassesFormaPagamento.CartaoDebito], 2);
                        }

                        if (pagamentosSumarizados.ContainsKey(ClassesFormaPagamento.Cartao))
                        {
                            totalCartoesRecebidos = Math.Round(totalCartoesRecebidos +
                                                pagamentosSumarizados[ClassesFormaPagamento.Cartao], 2);
                        }

                        texto.AppendLine("          Cartao Recebido R$ " +
                                         totalCartoesRecebidos.ToString("0.00").PadLeft(10) +
                                         "(+)");
                    }

                    if (pagamentosSumarizados.ContainsKey(ClassesFormaPagamento.NotaPrazo))
                    {
                        texto.AppendLine("               Nota Prazo R$ " + 
                                         pagamentosSumarizados[ClassesFormaPagamento.NotaPrazo].ToString("0.00").PadLeft(10) +
                                         "(+)");
                    }

                    // The purchase or fuelling value is deducted only on freight-letter receipts.
                    // Exchange receipts show only what was received and what was given back.
                    if (!operacaoTrocaFormasPgto)
                    {
                        texto.AppendLine("            Abast./Compra R$ " + 
                                         valorLiquidoOperacao.ToString("0.00").PadLeft(10) + "(-)");
                    }

                    if (formasTrocoSumarizadas.ContainsKey(FormasTroco.EmDinheiro))
                        texto.AppendLine("        Troco em Dinheiro R$ " +
                                         formasTrocoSumarizadas[FormasTroco.EmDinheiro].ToString("0.00").PadLeft(10) +
                                         "(-)");

                    if (formasTrocoSumarizadas.ContainsKey(FormasTroco.ChequeProprio))
                        texto.AppendLine("  Troco em Cheque Proprio R$ " +
                                         formasTrocoSumarizadas[FormasTroco.ChequeProprio].ToString("0.00").PadLeft(10) +
                                         "(-)");

                    if (formasTrocoSumarizadas.ContainsKey(FormasTroco.ChequeTerceiros))
                        texto.AppendLine("Troco em Cheque Terceiros R$ " +
                                         formasTrocoSumarizadas[FormasTroco.ChequeTerceiros].ToString("0.00").PadLeft(10) +
                                         "(-)");

                    if (formasTrocoSumarizadas.ContainsKey(FormasTroco.HaverCliente))
                        texto.AppendLine("            Haver Cliente R$ " +
                                         formasTrocoSumarizadas[FormasTroco.HaverCliente].ToString("0.00").PadLeft(10) +
                                         "(-)");

                    // The keypress prompt before printing freight-letter receipts appears once,
                    // before the first copy, and only when its profile value is "s". The message
                    // uses plurals when there is more than one letter.
                    if (primeiraVez)
                    {
                        primeiraVez = false;

                        if (!operacaoTrocaFormasPgto && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PagamentoTrocaCFtePescandoCupomParaPQ) == "s")
                        {
                            CacheDados.ComunicacaoUsuario.AguardarQualquerTeclaParaContinuar(
                                string.Format("Pressione qualquer tecla para iniciar a impressão\r\ndo{0} comprovante{0} de troca de Carta Frete",
                                              (cartasFrete.Count > 1 ? "s" : string.Empty)));
                        }
                    }

                    // The report goes to the management report index defined by Fiscal. A false
                    // result stops the loop, so later copies are not attempted.
                    bool resultado = ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialDetalheTroco, texto.ToString());

                    if (!resultado) { return; }
                }
            }
        }

        /// <summary>
        /// Appends up to three sections to texto: own change cheques, third-party cheques used as
        /// change, and a credit note issued as change. Each section is written only when its data
        /// is present. Every section widens to 48-column layouts when the printer allows it.
        /// </summary>
        public static void MontarTextoDiscriminacaoFormasTroco(ref StringBuilder texto, int numeroColunas,
            List<ChequeEmitido> chequesTrocoProprios, List<DocumentoQuitacaoPostoFacil> chequesTerceiroUsadosComoTroco,
            HaverAdiantamento haverGerado)
        {
            if (!Util.IsNullOrEmpty(chequesTrocoProprios))
            {
                texto.AppendLine();
                texto.AppendLine(new string('=', numeroColunas).CentralizarTexto(numeroColunas));

                // The title of the own-cheque section depends on a profile value. When it is "s",
                // the cheques are labelled as written off.
                if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NaoUtilizarFuncaoQuitacaoChequesConta) != "s")
                {
                    texto.AppendLine("RELACAO DE CHEQUES TROCO".CentralizarTexto(numeroColunas));
                }
                else
                {
                    texto.AppendLine("RELACAO DE CHEQUES TROCO BAIXADOS".CentralizarTexto(numeroColunas));
                }

                texto.AppendLine(new string('=', numeroColunas).CentralizarTexto(numeroColunas));

                if (numeroColunas >= 48)
                {
                    texto.AppendLine("Conta              N.CHEQUE Deposito   Valor(R$)");
                    texto.AppendLine(new string('-', numeroColunas));

                    // In the wide layout the account id (5), description (12), cheque number (8),
                    // date (10) and value (9) plus four spaces make exactly 48 columns.
                    // NumeroCheque must be non-null, because it is padded directly.
                    foreach (ChequeEmitido c in chequesTrocoProprios)
                    {
                        texto.AppendLine(string.Format("{0} {1} {2} {3} {4}",
                            c.ContaCorrente.Id.ToString().PadLeft(5),
                            (c.ContaCorrente.Descricao ?? string.Empty).SubstringEx(12).PadRight(12),
                            c.NumeroCheque.PadLeft(8), c.DataDeposito.ToString("dd/MM/yyyy"),
                            c.ValorTotal.ToString("0.00").PadLeft(9)));
                    }
                }
                else
                {
                    // In the narrow layout the header pads "Conta" with n-32 spaces to the
                    // 27-character titles. Each row is 4 + (n-32) + 8 + 8 + 8 plus four spaces,
                    // which is n columns. For example, 42 columns leaves a 10-character
                    // description.
                    texto.AppendLine("Conta" + new string(' ', numeroColunas - 32) + "N.CHEQUE Deposito Valor(R$)");
                    texto.AppendLine(new string('-', numeroColunas));

                    int LARGURA_VARIAVEL = numeroColunas - 32;
                    foreach (ChequeEmitido c in chequesTrocoProprios)
                    {
                        texto.AppendLine(string.Format("{0} {1} {2} {3} {4}",
                            c.ContaCorrente.Id.ToString().PadLeft(4), 
                            (c.ContaCorrente.Descricao ?? string.Empty).SubstringEx(LARGURA_VARIAVEL).PadRight(LARGURA_VARIAVEL), 
                            c.NumeroCheque.PadLeft(8), 
                            c.DataDeposito.ToString("dd/MM/yy"), 
                            c.ValorTotal.ToString("0.00").PadLeft(8)));
                    }
                }
            }
            
            if (!Util.IsNullOrEmpty(chequesTerceiroUsadosComoTroco))
            {
                texto.AppendLine();
                texto.AppendLine(new string('=', numeroColunas).CentralizarTexto(numeroColunas));
                texto.AppendLine("  RELACAO DE CHEQUES TROCO (DE TERCEIROS) ".CentralizarTexto(numeroColunas));
                texto.AppendLine(new string('=', numeroColunas).CentralizarTexto(numeroColunas));

                if (numeroColunas >= 48)
                {
                    texto.AppendLine("CNPJ/CPF        N.CHEQUE  Movimento    Valor(R$)");
                    texto.AppendLine(new string('-', numeroColunas));

                    // The wide third-party layout is 14 + 2 + 8 + 2 + 10 + 3 + 9, which fills 48
                    // columns. The narrow one is 14 + 1 + 7 + 1 + 10 + 1 + 8, which is 42.
                    foreach (DocumentoQuitacaoPostoFacil dc in chequesTerceiroUsadosComoTroco)
                    {
                        texto.AppendLine(string.Format("{0}  {1}  {2:dd/MM/yyyy}   {3}",
                            (dc.CPFCNPJ ?? string.Empty).SubstringEx(14).PadRight(14),
                            (dc.NumeroDocumento ?? string.Empty).SubstringEx(8).PadLeft(8),
                            dc.DataMovimento, dc.ValorTotal.ToString("0.00").SubstringEx(9).PadLeft(9)));
                    }
                }
                else
                {
                    texto.AppendLine("CNPJ/CPF      N.CHEQUE Movimento Valor(R$)");
                    texto.AppendLine(new string('-', numeroColunas));

                    foreach (DocumentoQuitacaoPostoFacil dc in chequesTerceiroUsadosComoTroco)
                    {
                        texto.AppendLine(string.Format("{0} {1} {2:dd/MM/yyyy} {3}",
                           (dc.CPFCNPJ ?? string.Empty).SubstringEx(14).PadRight(14),
                           (dc.NumeroDocumento ?? string.Empty).SubstringEx(7).PadLeft(7), dc.DataMovimento,
                           dc.ValorTotal.ToString("0.00").SubstringEx(8).PadLeft(8)));
                    }
                }
            }

            // Each line of the credit note data is cut to the column count. The credit note must
            // have a Cliente, because its code and name are read without a null check.
            if (haverGerado != null)
            {
                texto.AppendLine();
                texto.AppendLine(new string('=', numeroColunas).CentralizarTexto(numeroColunas));
                texto.AppendLine("    DADOS DO HAVER (EMITIDO COMO TROCO)   ".CentralizarTexto(numeroColunas));
                texto.AppendLine(new string('=', numeroColunas).CentralizarTexto(numeroColunas));
                texto.AppendLine(string.Format("Cliente: {0}-{1}", haverGerado.Cliente.Codigo, haverGerado.Cliente.Nome).SubstringEx(numeroColunas));
                texto.AppendLine(string.Format("Placa..: {0}", (haverGerado.Placa ?? string.Empty).SubstringEx(numeroColunas)));
                texto.AppendLine(string.Format("Valor..: {0}", haverGerado.Valor.ToString("c")).SubstringEx(numeroColunas));
            }
        }

        /// <summary>
        /// Reads two permission profiles. With both set to "s" the exchange is allowed, and with
        /// neither it is refused with a message. When only one is set, the card counts from
        /// Cartao.ObterQuantidadesTiposCartoes decide the result. A zero in the count checked for
        /// that flag shows a message and returns false, and anything else returns true.
        /// </summary>
        internal static bool VerificarPossibilidadeTrocaFormaPagamentoCartao()
        {
            bool permissaoTrocarFormPgtoCartao = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PermitirAlterarFormaPagamentoCartaoFrete) == "s";
            bool permissaoTrocarFormaPgtoNaoCartao = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PermitirTrocaFormaPagamentoNaoCartaoFrete) == "s";

            if (permissaoTrocarFormPgtoCartao && permissaoTrocarFormaPgtoNaoCartao)
            {
                return true;
            }

            if (!permissaoTrocarFormPgtoCartao && !permissaoTrocarFormaPgtoNaoCartao)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não está autorizada a troca de forma de pagamento envolvendo qualquer tipo de cartão",
                                                                   TiposMensagem.Atencao);
                return false;
            }

            /* Uma das duas apenas habilitada (NAO precisa checar a outra), caso
               o usuario nao tenha cadastro os cartoes correspondentes não
               pode prosseguir */

            int numeroTipoCartaoCreditoDebito = 0;
            int numeroCartoesFrete = 0;

            Cartao.ObterQuantidadesTiposCartoes(out numeroTipoCartaoCreditoDebito, out numeroCartoesFrete);

            if (permissaoTrocarFormPgtoCartao && !permissaoTrocarFormaPgtoNaoCartao &&
                numeroTipoCartaoCreditoDebito == 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não está autorizada a troca de forma de pagamento envolvendo cartões de crédito ou débito.\r\n" +
                                                                   "Apenas a troca de 'Cartão Frete' está autorizada.\r\n\r\n" +
                                                                   "Porém, não foi encontrado no sistema nenhum cartão identificado como 'Cartão Frete'.\r\n" +
                                                                   "Por favor, revise o cadastro de cartões no Módulo Retaguarda (PFWin).", TiposMensagem.Atencao);

                return false;
            }

            if (!permissaoTrocarFormPgtoCartao && permissaoTrocarFormaPgtoNaoCartao &&
                numeroCartoesFrete == 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não está autorizada a troca de forma de pagamento envolvendo 'Cartão Frete'.\r\n" +
                                                                   "Apenas a troca de cartões de crédito ou débito está autorizada.\r\n\r\n" +
                                                                   "Porém, não foi encontrado no sistema nenhum cartão que não esteja identificado como 'Cartão Frete'.\r\n" +
                                                                   "Por favor, revise o cadastro de cartões no Módulo Retaguarda (PFWin).", TiposMensagem.Atencao);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks a single card against the same two profiles. A null PermitirTrocoCartaoFrete
        /// counts as false. A flagged card needs the first profile, and an unflagged card needs the
        /// second. With both profiles set, every card passes.
        /// </summary>
        internal static bool ValidarTrocaFormaPagamentoCartao(Data.Cartao cartao)
        {
            bool permissaoTrocarFormPgtoCartao = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PermitirAlterarFormaPagamentoCartaoFrete) == "s";
            bool permissaoTrocarFormaPgtoNaoCartao = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PermitirTrocaFormaPagamentoNaoCartaoFrete) == "s";

            if (permissaoTrocarFormPgtoCartao && permissaoTrocarFormaPgtoNaoCartao)
            {
                return true;
            }

            if (cartao.PermitirTrocoCartaoFrete.GetValueOrDefault() && !permissaoTrocarFormPgtoCartao)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não está autorizada a troca de forma de pagamento envolvendo 'Cartão Frete'.", TiposMensagem.Atencao);
                return false;
            }

            if (!cartao.PermitirTrocoCartaoFrete.GetValueOrDefault() && !permissaoTrocarFormaPgtoNaoCartao)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não está autorizada a troca de forma de pagamento envolvendo cartões de crédito ou débito.\r\n" +
                                                                   "Apenas a troca de 'Cartão Frete' está autorizada.",
                                                                   TiposMensagem.Atencao);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Lists a cash register's exchanges through raw SQL and builds detached
        /// TrocaFormasPagamento objects by column index. Related client, conveniado and ECF objects
        /// are only stubs holding an id, code and name. Null columns become 0 or null through as
        /// and GetValueOrDefault. The as int? casts also give 0 when a column comes back as a
        /// different numeric type.
        /// </summary>
        public static List<TrocaFormasPagamento> RecuperarTrocasFormasPagamentoCaixaTelaUltimosLancamentos(Caixa caixa)
        {
            string strSql = string.Format(@"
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
                where x.caixa_id=" + caixa.Id);

            System.Collections.IList result = Sistema.Sessao.CreateSQLQuery(strSql).List();

            List<Data.TrocaFormasPagamento> resultado =
               new List<Data.TrocaFormasPagamento>();

            foreach (object[] obj in result)
            {
                Data.TrocaFormasPagamento c = new Data.TrocaFormasPagamento();
                c.NumeroCOO = (obj[0] as int?).GetValueOrDefault();
                c.DataHoraCPU = (obj[1] as DateTime?).GetValueOrDefault();
                c.ValorTotal = (obj[2] as double?).GetValueOrDefault();

                // The client is built only when column 10 holds a positive id. Columns 3 and 4
                // supply its code and name. The conveniado follows the same rule with columns 11,
                // 5 and 6.
                int idPessoaCliente = (obj[10] as int?).GetValueOrDefault();

                if (idPessoaCliente > 0)
                {
                    c.Cliente = new Data.Cliente { Id = idPessoaCliente };
                    c.Cliente.Codigo = (obj[3] as int?).GetValueOrDefault();
                    c.Cliente.Nome = (obj[4] as string);
                }

                int idPessoaConveniado = (obj[11] as int?).GetValueOrDefault();

                if (idPessoaConveniado > 0)
                {
                    c.Conveniado = new Data.Conveniado { Id = idPessoaConveniado };
                    c.Conveniado.Codigo = (obj[5] as int?).GetValueOrDefault();
                    c.Conveniado.Nome = (obj[6] as string);
                }

                c.PlacaVeiculo = obj[7] as string;
                c.MarcaVeiculo = obj[8] as string;
                c.Motorista = obj[12] as string;
                c.Kilometragem = (obj[13] as int?).GetValueOrDefault();
                c.Id = (obj[9] as int?).GetValueOrDefault();
                
                // The ECF is set only for a positive id. Otherwise c.ECF keeps whatever default a
                // new TrocaFormasPagamento has.
                int idECF = (obj[14] as int?).GetValueOrDefault();
                if (idECF > 0)
                {
                    c.ECF = new Data.ECF { Id = idECF };
                }
                
                resultado.Add(c);
            }

            return resultado;
        }

        /// <summary>
        /// Loads an operation's payments through raw SQL. It picks the foreign-key column for the
        /// four operation types and maps each row into a lightweight Data.Pagamento. Only the ids,
        /// descriptions and flags read here are filled. The OrderedSet keeps the rows in the order
        /// the query returns them.
        /// </summary>
        public static OrderedSet<Data.Pagamento> RecuperarPagamentosOperacaoSelectDireto(TiposOperacaoCaixa tipoOperacao, int idOperacao)
        {
            string nomeCampo = null;

            switch (tipoOperacao)
            {
                case TiposOperacaoCaixa.Venda:
                    nomeCampo = "venda_id";
                    break;

                case TiposOperacaoCaixa.Receita:
                    nomeCampo = "receita_id";
                    break;

                case TiposOperacaoCaixa.Quitacao:
                    nomeCampo = "quitacao_id";
                    break;

                case TiposOperacaoCaixa.TrocaFormasPgto:
                    nomeCampo = "troca_formas_pgto_id";
                    break;
            }

            string strSql = string.Format(@"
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
                where {0}={1}", nomeCampo, idOperacao); //Nao usar parametro de Nhibernate parameter, uso apenas interno da classe

            System.Collections.IList result = Sistema.Sessao.CreateSQLQuery(strSql).List();

            OrderedSet<Data.Pagamento> resultado = new OrderedSet<Data.Pagamento>();

            foreach (object[] obj in result)
            {
                Data.Pagamento pg = new Data.Pagamento();
                pg.Id = (obj[0] as int?).GetValueOrDefault();
                // FormaPagamento is a stub holding id, description and the class read from column
                // 8 as a short. The class is therefore usable for ordering and switching without
                // loading the full entity.
                pg.FormaPagamento = new Data.FormaPagamento { Id = (obj[1] as int?).GetValueOrDefault(), Descricao = obj[2] as string, ClasseNumerica = (obj[8] as short?).GetValueOrDefault() };
                pg.Valor = (obj[3] as double?).GetValueOrDefault();
                pg.ValorTroco = (obj[4] as double?).GetValueOrDefault();

                int idDetPgtoCartao = (obj[5] as int?).GetValueOrDefault();
                // A card detail is created only when both the detail id and the card id are
                // positive. A card row without a card id leaves DetalhePgtoCartao null.
                if (idDetPgtoCartao > 0)
                {
                    int idCartao = (obj[6] as int?).GetValueOrDefault();
                    if (idCartao > 0)
                    {
                        pg.DetalhePgtoCartao = new DetalhePagamentoCartao { Id = idDetPgtoCartao };
                        pg.DetalhePgtoCartao.Cartao = new Data.Cartao { Id = idCartao, Descricao = obj[7] as string };
                        // A stored value of exactly 1 marks the TEF transaction as undone. The TEF
                        // type column is cast straight to the TiposTEF enum.
                        pg.DetalhePgtoCartao.TransacaoTEFDesfeita = ((obj[10] as short?).GetValueOrDefault() == 1);
                        pg.DetalhePgtoCartao.CodigoAutorizacao = obj[11] as string;
                        pg.DetalhePgtoCartao.TipoTEF = (TiposTEF)((obj[12] as short?).GetValueOrDefault());
                        pg.DetalhePgtoCartao.NSUHost = (obj[13] as string);
                    }
                }

                int idDetPgtoNotaPrazo = (obj[9] as int?).GetValueOrDefault();
                if (idDetPgtoNotaPrazo > 0)
                {
                    // Only the credit-note detail's id is filled. Its requisição and parcels are
                    // not loaded here.
                    pg.DetalhePgtoNotaPrazo = new DetalhePagamentoNotaPrazo { Id = idDetPgtoNotaPrazo };
                }

                resultado.Add(pg);
            }

            return resultado;
        }

        internal static List<TrocaFormasPagamento> RecuperarTrocasFormasPgtoPorPeriodoECF(DateTime dataInicial,
                                                                                          DateTime dataFinal, int idECF)
        {
            // A dataFinal at midnight becomes 23:59:59 of the same day, so movements anywhere on
            // the final day are included. Results are limited to the given ECF and ordered by ECF
            // user number.
            dataFinal = dataFinal.AddHours(23).AddMinutes(59).AddSeconds(59);
            return (from troca in DAO.Query<TrocaFormasPagamento>(Sistema.Sessao) 
                    where troca.ECF != null && troca.ECF.Id == idECF &&
                          troca.DataMovimentoECF >= dataInicial &&
                          troca.DataMovimentoECF <= dataFinal 
                    orderby troca.ECF.NumeroUsuario select troca).ToList();

        }

        internal static List<TrocaFormasPagamento> RecuperarTrocasFormasPgtoPorPeriodoECF(DateTime dataInicial,
                                                                                          DateTime dataFinal)
        {
            // Same one-day extension of the end of the range, but exchanges from every ECF are
            // returned, ordered by ECF user number.
            dataFinal = dataFinal.AddHours(23).AddMinutes(59).AddSeconds(59);
            return (from troca in DAO.Query<TrocaFormasPagamento>(Sistema.Sessao)
                    where troca.DataMovimentoECF >= dataInicial &&
                          troca.DataMovimentoECF <= dataFinal
                    orderby troca.ECF.NumeroUsuario select troca).ToList();

        }

        /// <summary>
        /// Delegates to the CacheDados lookup of integrated payment system names.
        /// </summary>
        public static string ObterNomeSistemaIntegrado(int codigoSistemaIntegrado)
        {
            return CacheDados.ObterNomeSistemaIntegradoPagamento(codigoSistemaIntegrado);
        }
        
        /// <summary>
        /// Quotes each distinct system name and joins them with " e ". Codes 1, 2, 1 give "'A' e
        /// 'B'" when those are their names. An empty list returns an empty string.
        /// </summary>
        public static string ObterNomesSistemasIntegrados(List<PagamentoEfetuadoSistemaIntegrado> pagamentosPreEfetuados)
        {
            string sistemas = string.Empty;

            foreach(int codSis in pagamentosPreEfetuados.Select(p => p.CodigoSistemaIntegrado).Distinct())
            {
                if (sistemas.Length > 0)
                {
                    sistemas += " e ";
                }

                sistemas += string.Format("'{0}'", ObterNomeSistemaIntegrado(codSis));
            }

            return sistemas;
        }

        /// <summary>
        /// Returns true only when the payment's card has a manager with a positive id, that manager
        /// is among the cached managers, and it communicates through the integrated payment
        /// service.
        /// </summary>
        internal static bool VerificarSePagamentoEfetuadoEmSistemaIntegrado(Data.Pagamento pgto)
        {
            bool retorno = false;
            if (pgto.DetalhePgtoCartao != null && pgto.DetalhePgtoCartao.Cartao != null && pgto.DetalhePgtoCartao.Cartao.GerenciadorTEF != null &&
                pgto.DetalhePgtoCartao.Cartao.GerenciadorTEF.Id > 0 && !Util.IsNullOrEmpty(CacheDados.GerenciadoresTEF))
            {
                GerenciadorTEF gerenciadorCartao = CacheDados.GerenciadoresTEF.FirstOrDefault(g => g.Id == pgto.DetalhePgtoCartao.Cartao.GerenciadorTEF.Id);

                retorno = (gerenciadorCartao != null && gerenciadorCartao.TipoComunicacaoTEF == TiposComunicacaoTEF.ServicoIntegradoPagamento);
            }

            return retorno;
        }

        /// <summary>
        /// Clears the cache of active integrated services first, so both early returns leave it
        /// null rather than holding stale data.
        /// </summary>
        public static void CarregarServicosPagamentoIntegradoAtivos()
        {
            CacheDados.ServicosPagamentoIntegradoAtivos = null;

            if (Util.IsNullOrEmpty(CacheDados.GerenciadoresTEF)) { return; }

            /* Recupera apenas os IDs dos gerenciadores de cartao (utilizados apenas em pagamentos integrados)
               que estejam ativos (IDs repetidos pois podem haver varios cartoes vinculados ao mesmo gerenciador) */
            
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Cartao>()
                                               .CreateCriteria("this.GerenciadorTEF", "GerenciadorTEF", JoinType.InnerJoin,
                                                               Restrictions.Eq("GerenciadorTEF.TipoComunicacaoTEFNumerico", (short)TiposComunicacaoTEF.ServicoIntegradoPagamento))
                                               .Add(Restrictions.Eq("this.Ativo", true))
                                               .SetProjection(Data.Extensions.SetAlias("this.GerenciadorTEF.Id"))
                                               .SetProjection(Projections.Distinct(Projections.Property("this.GerenciadorTEF.Id")));

            // Each manager id appears once thanks to the distinct projection. The cached managers
            // are then filtered by these ids, so a manager missing from
            // CacheDados.GerenciadoresTEF is not listed even when it has active cards.
            List<int> idsGerenciadores = criteria.List<int>().ToList();

            if (Util.IsNullOrEmpty(idsGerenciadores))
            {
                return;
            }

            CacheDados.ServicosPagamentoIntegradoAtivos = 
                (from g in CacheDados.GerenciadoresTEF where idsGerenciadores.Contains(g.Id) select g).ToList();
        }

        /// <summary>
        /// Returns a card detail for a payment already made in an integrated system. It carries the
        /// linked card, the transaction NSU and the integrated TEF type. When no card is linked,
        /// the problem is logged and null is returned. The user is told only when no automatic
        /// fuelling write-off is running.
        /// </summary>
        public static Data.DetalhePagamentoCartao CriarDetalhePgtoCartaoReferenteSistemaIntegrado(int codigoSistemaIntegrado, string nsuTransacaoPagamento)
        {
            Data.Cartao cartao = Business.Cartao.RecuperarCartaoVinculadoSistemaPagamentoIntegrado(codigoSistemaIntegrado);

            if (cartao == null)
            {
                string nome = ObterNomeSistemaIntegrado(codigoSistemaIntegrado);
                string msg = string.Format("Não foi encontrado o cartão vinculado ao '{0}'.\r\n\r\n " +
                                           "Por favor, cadastre o cartão vinculando-o ao respectivo 'Gerenciador TEF'.", nome);

                Util.GerarLog(TiposLog.Informacao, msg);

                if (!Abastecimento.BaixandoAutomaticamenteAbastecimento)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msg, TiposMensagem.Aviso);
                }

                return null;
            }

            DetalhePagamentoCartao det = new DetalhePagamentoCartao
            {
                Cartao = cartao,
                CartaoDefinitivoIdentificado = true,
                NSUHost = nsuTransacaoPagamento,
                TipoTEF = TiposTEF.ServicoIntegradoPagamento
            };

            return det;
        }

        /// <summary>
        /// Decides which fuel items of the current sale an integrated payment covers. Candidates
        /// are fuel items whose automation record has an integrated system code and that no earlier
        /// payment already references. An item whose total exactly equals valorPgto is taken
        /// without asking. Otherwise the user picks one or more in a grid. novoValorPgto becomes
        /// the sum of the chosen items, and the method returns false when no sale is started, there
        /// are no candidates, or the grid is cancelled.
        /// </summary>
        public static bool ValidarValorPagamentoAtravesServicoIntegrado(double valorPgto, GerenciadorTEF gerenciadorTEFVinculadoServicoPagamentoIntegrado, out double novoValorPgto, out List<int> idsItensVendaReferentesPgto)
        {
            novoValorPgto = 0;
            idsItensVendaReferentesPgto = null;

            if (!PDV.VendaAtual.Iniciada) { return false; }

            /* Considera apenas abastecimentos onde a identificacao da bomba esta configurada e 
               há IDs de bomba, bico, ID de lancamento abastecimento automacao e codigo de sistema 
               de pagamento integrado (caso algum dado seja invalido, nao será permitido apagar o abastecimento) */

            List<Data.ItemVenda> itensAbastecimentoConsiderados = (from i in PDV.VendaAtual.Itens
                                                                   where i.Combustivel != null && i.Combustivel.Id > 0 && i.AbastecimentoAutomacao != null && i.AbastecimentoAutomacao.Id > 0 &&
                                                                         i.AbastecimentoAutomacao.CodigoSistemaPagamentoIntegrado > 0 && 
                                                                         !PDV.VendaAtual.Pagamentos.Any(p => p.IDsItensVendaReferentesEstePagamento != null && p.IDsItensVendaReferentesEstePagamento.Contains(i.Id))
                                                                   select i).ToList();

            if (Util.IsNullOrEmpty(itensAbastecimentoConsiderados))
            {
                string msg = string.Format("Apenas abastecimentos podem ser pagos com '{0}'", gerenciadorTEFVinculadoServicoPagamentoIntegrado.NomeApresentacao);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msg, TiposMensagem.Aviso);
                return false;
            }

            List<Data.ItemVenda> itensSelec = new List<Data.ItemVenda>();

            // The match uses exact double equality and takes the first item found. With candidates
            // of 50.00 and 30.00 and a payment of 30.00, the 30.00 item is chosen. A payment of
            // 40.00 opens the grid, and choosing both items gives a new value of 80.00.
            Data.ItemVenda itemSelecIgual = itensAbastecimentoConsiderados.FirstOrDefault(a => a.ValorTotal == valorPgto);

            if (itemSelecIgual != null)
            {
                itensSelec.Add(itemSelecIgual);
            }
            else
            {
                List<ColunaGridSelecao> colunas = new List<ColunaGridSelecao>();
                
                colunas.Add(new ColunaGridSelecao { Descricao = "Bico", Propriedade = "Bico.BicoFormatado", TipoCampo = TiposCampoPesquisa.TextBox, LarguraMinima = 30 });
                colunas.Add(new ColunaGridSelecao { Descricao = "Combustível", Propriedade = "Combustivel.Descricao", TipoCampo = TiposCampoPesquisa.TextBox, LarguraMinima = 200 });
                colunas.Add(new ColunaGridSelecao { Descricao = "Quant.", Propriedade = "Quantidade", TipoCampo = TiposCampoPesquisa.Numerico, LarguraMinima = 60, NumeroCasasDecimais = 3 });
                colunas.Add(new ColunaGridSelecao { Descricao = "Un.", Propriedade = "SiglaUnidadeMedida", TipoCampo = TiposCampoPesquisa.TextBox, LarguraMinima = 20 });
                colunas.Add(new ColunaGridSelecao { Descricao = "Preço (R$)", Propriedade = "PrecoUnitario", TipoCampo = TiposCampoPesquisa.Moeda, LarguraMinima = 60, NumeroCasasDecimais = 3 });
                colunas.Add(new ColunaGridSelecao { Descricao = "Valor (R$)", Propriedade = "ValorTotal", TipoCampo = TiposCampoPesquisa.Moeda, LarguraMinima = 60, NumeroCasasDecimais = 2 });

                RetornoComunicacaoUsuario ret = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao(string.Format("Pagamento com '{0}'", gerenciadorTEFVinculadoServicoPagamentoIntegrado.NomeApresentacao),
                                     colunas, itensAbastecimentoConsiderados, string.Format("Selecione o(s) abastecimento(s) para ser(em) pago(s) com '{0}'", gerenciadorTEFVinculadoServicoPagamentoIntegrado.NomeApresentacao), true);

                if (ret.Resultado != TiposRetornoComunicacaoUsuario.OK) { return false; }

                // The grid returns the selected rows as a List of object, which are cast back to
                // ItemVenda.
                itensSelec = (ret.Conteudo as List<object>).Cast<Data.ItemVenda>().ToList();
            }

            idsItensVendaReferentesPgto = itensSelec.Select(i => i.Id).ToList();
            novoValorPgto = itensSelec.Sum(i => i.ValorTotal);

            return true;
        }

        /// <summary>
        /// Sorts by payment class, treating payments without a FormaPagamento as Dinheiro. The sort
        /// is stable, so payments of the same class keep their original relative order.
        /// </summary>
        internal static List<Data.Pagamento> OrdenarPagamentosPorClasse(List<Data.Pagamento> pagamentosOperacao)
        {
            return 
                (from pagto in pagamentosOperacao
                 orderby pagto.FormaPagamento != null ? pagto.FormaPagamento.Classe : ClassesFormaPagamento.Dinheiro 
                 select pagto).ToList();
        }

        /// <summary>
        /// First checks the client's permission for the payment class: integrated-service payments
        /// count as CartaoDebito and all other TEF types as Cartao. It then scans the confirmed
        /// items of a started sale and refuses when any item blocks this card type or instalments.
        /// The first blocking item's message is shown and false is returned.
        /// </summary>
        internal static bool ValidarPermissaoPagamentoCartao(TiposTEF tipoTEF, TiposPagamentoTEF tipoPagamentoTEF, int qtdParcelas)
        {
            if (!Cliente.ValidarPermissaoUtilizacaoFormaPagamento(tipoTEF == TiposTEF.ServicoIntegradoPagamento ? ClassesFormaPagamento.CartaoDebito :
                                                                                             ClassesFormaPagamento.Cartao, Cartao.ConverterTipoPagamentoTEFEmTipoCartao(tipoPagamentoTEF))) { return false; }

            if (PDV.VendaAtual != null && PDV.VendaAtual.Iniciada)
            {
                bool permiteVendaCombustivelDebitoCartaoCredito = (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PermiteVendaDeCombustivelComCartaoCreditoDebitoParcelado) == "s");

                string mensagemAtencao = null;
                foreach (Data.ItemVenda i in PDV.VendaAtual.Itens.Where(i => i.Situacao == SituacoesItemVenda.Confirmado))
                {
                    // The combustible parcel rule only fires when the profile flag is not "s", and
                    // the first blocked item ends the check.
                    if ((i.Combustivel != null && i.Combustivel.Id > 0) && !permiteVendaCombustivelDebitoCartaoCredito && qtdParcelas > 1)
                    {
                        mensagemAtencao = "O pagamento parcelado com cartão de crédito (ou débito) não é permitido na venda de combustível";
                        break;
                    }
                    else if ((i.Produto != null && i.Produto.ProdutoNivel2 != null && i.Produto.ProdutoNivel2.Id > 0))
                    {
                        if (i.Produto.ProdutoNivel2.BloquearVendaComCartaoCredito &&
                            tipoPagamentoTEF == TiposPagamentoTEF.CartaoCredito)
                        {
                            mensagemAtencao = string.Format("{0} - {1}\r\n\r\nO pagamento com cartão de crédito não é permitido na venda de produtos desse grupo.",
                                                            i.Produto.ProdutoNivel2.Id, i.Produto.ProdutoNivel2.Descricao);
                            break;
                        }
                        else if (i.Produto.ProdutoNivel2.BloquearVendaComCartaoDebito &&
                                 tipoPagamentoTEF == TiposPagamentoTEF.CartaoDebito)
                        {
                            mensagemAtencao = string.Format("{0} - {1}\r\n\r\nO pagamento com cartão de débito não é permitido na venda de produtos desse grupo.",
                                                            i.Produto.ProdutoNivel2.Id, i.Produto.ProdutoNivel2.Descricao);
                            break;
                        }
                        else if (i.Produto.ProdutoNivel2.BloquearVendaComCartaoParcelado && qtdParcelas > 1)
                        {
                            mensagemAtencao = string.Format("{0} - {1}\r\n\r\nO pagamento parcelado com cartão de crédito (ou débito) não é permitido na venda de produtos desse grupo.",
                                                            i.Produto.ProdutoNivel2.Id, i.Produto.ProdutoNivel2.Descricao);
                            break;
                        }

                    }
                }

                if (!Util.IsNullOrTrimEmpty(mensagemAtencao))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemAtencao, TiposMensagem.Aviso);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sorts ascending by change value, then by id, so payments with equal change always come
        /// out in the same order.
        /// </summary>
        internal static List<Data.Pagamento> OrdenarPagamentosPorValorTroco(Iesi.Collections.Generic.ISet<Data.Pagamento> pagamentos)
        {
            return 
                (from pagto in pagamentos orderby pagto.ValorTroco, pagto.Id
                 select pagto).ToList();
        }
    }
}
