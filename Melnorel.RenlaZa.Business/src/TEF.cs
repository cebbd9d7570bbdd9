/*
 * Builds the product list string for a fleet-card terminal, lists the card-payment managers in
 * use, and runs card payments through the Auttar and DTEF integrations. Each payment call passes
 * through a chain of overloads that fill in defaults and ends in one full method per integration.
 * For Auttar, a pending record is saved before the terminal is contacted. That record is deleted
 * if the payment fails or is cancelled, and otherwise updated with the terminal's identifiers and
 * attached to the transaction. Each successful transaction is appended to the caller's transaction
 * set, and the set's count gives the next transaction number, so the order of calls on one set
 * fixes the numbering.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using NHibernate.Criterion;

using Melnorel.RenlaZa.TEFDedicado;
using Melnorel.RenlaZa.TEFDiscado;
using Melnorel.RenlaZa.MID;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using NHibernate;
using System.Collections;

namespace Melnorel.RenlaZa.Business
{
    public partial class TEF
    {
        /// <summary>
        /// Concatenates nozzles, then products, then services into one string of records, each
        /// ending in "&lt;#&gt;". If all three lists are empty, the loop is skipped and an empty
        /// string is returned.
        /// </summary>
        public static string ObterDadosCadastroTicketCarTEFDedicado()
        {
            string str1 = string.Empty;
            List<ProdutoTicket> produtoTicketList = new List<ProdutoTicket>();
            produtoTicketList.AddRange((IEnumerable<ProdutoTicket>)Bico.ObterBicosTicketCarTEFDedicado());
            produtoTicketList.AddRange((IEnumerable<ProdutoTicket>)Produto.ObterProdutosTicketCarTEFDedicado());
            produtoTicketList.AddRange((IEnumerable<ProdutoTicket>)Servico.ObterServicosTicketCarTEFDedicado());
            if (!Util.IsNullOrEmpty(produtoTicketList))
            {
                foreach (ProdutoTicket produtoTicket in produtoTicketList)
                {
                    // The Id is left-padded with zeros to 8 characters, so "123" becomes
                    // "00000123". An Id already 8 or more characters long is left unchanged.
                    str1 = str1 + "Id=" + ((string)produtoTicket.Id).PadLeft(8, '0');
                    // Commas separate fields inside a record, so commas in the description become
                    // spaces to keep the record parseable. Accents and leading whitespace are also
                    // removed.
                    str1 = str1 + ",d=" + Util.RemoverAcentos(produtoTicket.Descricao).TrimStart().Replace(",", " ");
                    // The host code is formatted to at least five digits, so 42 becomes "00042".
                    str1 = str1 + ",IdHost=" + produtoTicket.CodHost.ToString("00000");
                    // The price is formatted with three decimals in the current culture, then any
                    // comma is stripped. Under a culture that writes 4,599 the value sent is
                    // "4599".
                    str1 = str1 + ",VU=" + produtoTicket.PrecoUnitario.ToString("0.000").Replace(",", "") + "<#>";
                }
            }
            return str1;
        }

        /// <summary>
        /// Returns the managers that at least one active card references, excluding managers whose
        /// numeric communication type is 3. The subquery projects GerenciadorTEF.Id from every
        /// active Cartao, and the outer query keeps managers whose Id is in that set.
        /// </summary>
        private static List<Melnorel.RenlaZa.Data.GerenciadorTEF> recuperarGerenciadoresTEFUtilizados()
        {
            NHibernate.Criterion.DetachedCriteria detachedCriteria = DetachedCriteria.For<Data.Cartao>().Add((ICriterion)Restrictions.Eq("Ativo", (object)true)).SetProjection(Extensions.SetAlias("GerenciadorTEF.Id"));
            return ((ICriteria)Sistema.Sessao.CreateCriteria<Melnorel.RenlaZa.Data.GerenciadorTEF>().Add((ICriterion)Restrictions.Not((ICriterion)Restrictions.Eq("TipoComunicacaoTEFNumerico", (object)(short)3))).Add((ICriterion)Subqueries.PropertyIn("Id", (DetachedCriteria)detachedCriteria))).List<Melnorel.RenlaZa.Data.GerenciadorTEF>().ToList<Melnorel.RenlaZa.Data.GerenciadorTEF>();
        }

        /// <summary>
        /// Opens a transaction set that carries the operation identification and timestamp used by
        /// every transaction made on it.
        /// </summary>
        public static ConjuntoTransacoesAuttar IniciarConjuntoTransacoesAuttar(int identificacaoOperacao, DateTime dataHoraOperacao)
        {
            return Auttar.IniciarConjuntoTransacoes(identificacaoOperacao, dataHoraOperacao);
        }

        /// <summary>
        /// Convenience overload with no sale, whose resulting transaction is discarded. Only the
        /// success flag reaches the caller.
        /// </summary>
        public static bool RealizarTransacaoAuttar(ConjuntoTransacoesAuttar conjuntoTransacoesAuttar, double valorPgto, FuncoesTEF funcao)
        {
            TransacaoAuttar transacaoRealizada = null;
            return RealizarTransacaoAuttar(conjuntoTransacoesAuttar, valorPgto, funcao, ref transacaoRealizada, (Data.Venda)null);
        }

        /// <summary>
        /// Fills in 0 as the original NSU, which the full method passes only to the reversal-style
        /// branch where funcao is 2.
        /// </summary>
        public static bool RealizarTransacaoAuttar(ConjuntoTransacoesAuttar conjuntoTransacoesAuttar, double valorPgto, FuncoesTEF funcao, ref TransacaoAuttar transacaoRealizada, Data.Venda vendaAtual)
        {
            return RealizarTransacaoAuttar(conjuntoTransacoesAuttar, valorPgto, funcao, ref transacaoRealizada, vendaAtual, 0);
        }

        /// <summary>
        /// Returns true only when the terminal reports success. In that case transacaoRealizada is
        /// set, carries its pending record, and has been added to the set. On any failure or
        /// cancellation it returns false and leaves transacaoRealizada null.
        /// </summary>
        public static bool RealizarTransacaoAuttar(ConjuntoTransacoesAuttar conjuntoTransacoesAuttar, double valorPgto, FuncoesTEF funcao, ref TransacaoAuttar transacaoRealizada, Data.Venda vendaAtual, int nsuCTFTransacaoOriginal)
        {
            transacaoRealizada = null;
            TransacaoAuttar transacaoAuttar = null;
            bool resultado = false;
            FuncoesEspecificasTEF funcoes = FuncoesEspecificasTEF.NenhumaFuncao;
            CartaoFrota tipoCartaoFrota = CartaoFrota.NAO_FROTA;
            double valor = valorPgto;
            double num1 = 0.0;
            bool continuarOperacao = true;
            PendenciaTEF pendenciaTEF = null;
            Auttar.TiposOperacaoAuttar tipo = Auttar.TiposOperacaoAuttar.NaoSelecionada;
            int numeroTransacao = conjuntoTransacoesAuttar.Transacoes.Count + 1;
            // The pending record's flags depend on which PDV activity is open, checked in this
            // order: started sale, receipt, settlement, payment-method exchange, and otherwise
            // none.
            if (PDV.VendaAtual.Iniciada)
                pendenciaTEF = new PendenciaTEF(numeroTransacao, conjuntoTransacoesAuttar.DataHoraOperacao, Sistema.NumeroTerminal, PDV.VendaAtual, SistemasTEF.Cappta);
            else if (PDV.ReceitaAtual != null)
                pendenciaTEF = new PendenciaTEF(numeroTransacao, conjuntoTransacoesAuttar.DataHoraOperacao, Sistema.NumeroTerminal, true, false, false, SistemasTEF.Cappta);
            else if (PDV.QuitacaoAtual != null)
                pendenciaTEF = new PendenciaTEF(numeroTransacao, conjuntoTransacoesAuttar.DataHoraOperacao, Sistema.NumeroTerminal, false, true, false, SistemasTEF.Cappta);
            else if (PDV.TrocaFormasPgtoAtual != null)
                pendenciaTEF = new PendenciaTEF(numeroTransacao, conjuntoTransacoesAuttar.DataHoraOperacao, Sistema.NumeroTerminal, false, false, true, SistemasTEF.Cappta);
            else
                pendenciaTEF = new PendenciaTEF(numeroTransacao, conjuntoTransacoesAuttar.DataHoraOperacao, Sistema.NumeroTerminal, false, false, false, SistemasTEF.Cappta);
            // Saving before contacting the terminal means an interruption during the exchange
            // still leaves a pending record on disk.
            DAO.Salvar((object)pendenciaTEF);
            // funcao 0 lets the operator pick from the payment menu. If nothing is picked,
            // resultado stays false.
            if ((int)funcao == 0)
            {
                tipo = Auttar.MenuOperacoesPagamento();
                if (tipo != Auttar.TiposOperacaoAuttar.NaoSelecionada)
                    resultado = Auttar.RealizarTransacao(ref transacaoAuttar, tipo, conjuntoTransacoesAuttar.DataHoraOperacao, valorPgto, conjuntoTransacoesAuttar.IdentificacaoOperacao, numeroTransacao, 0);
            }
            else if ((int)funcao == 2)
                resultado = Auttar.RealizarTransacao(ref transacaoAuttar, Auttar.TiposOperacaoAuttar.VendaCredito, conjuntoTransacoesAuttar.DataHoraOperacao, valorPgto, conjuntoTransacoesAuttar.IdentificacaoOperacao, numeroTransacao, nsuCTFTransacaoOriginal);
            else if ((int)funcao == 1)
            {
                List<ItemListaOpcoes> listaTiposOperacao = new List<ItemListaOpcoes>();
                listaTiposOperacao.Add(new ItemListaOpcoes((int)Auttar.TiposOperacaoAuttar.VendaCredito, Util.GetDescription(Auttar.TiposOperacaoAuttar.VendaCredito), false));
                listaTiposOperacao.Add(new ItemListaOpcoes((int)Auttar.TiposOperacaoAuttar.VendaDebito, Util.GetDescription(Auttar.TiposOperacaoAuttar.VendaDebito), false));
                RetornoComunicacaoUsuario comunicacaoUsuario = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("TEF", listaTiposOperacao, false, false, "Selecione um tipo de operação");
                if (comunicacaoUsuario.Resultado == TiposRetornoComunicacaoUsuario.Confirmado)
                {
                    tipo = (Auttar.TiposOperacaoAuttar)(comunicacaoUsuario.Conteudo as ItemListaOpcoes).Id;
                    resultado = Auttar.RealizarTransacao(ref transacaoAuttar, tipo, conjuntoTransacoesAuttar.DataHoraOperacao, valorPgto, conjuntoTransacoesAuttar.IdentificacaoOperacao, numeroTransacao, 0);
                }
            }
            if (!resultado)
            {
                if (pendenciaTEF != null)
                {
                    DAO.Excluir((object)pendenciaTEF);
                    pendenciaTEF = (PendenciaTEF)null;
                }
                return false;
            }
            // continuarOperacao keeps its initial value of true, so every successful transaction
            // is marked as requiring confirmation.
            transacaoAuttar.ExigeConfirmacao = continuarOperacao;
            if (transacaoAuttar.ExigeConfirmacao)
            {
                if (pendenciaTEF == null)
                {
                    if (PDV.VendaAtual.Iniciada)
                        pendenciaTEF = new PendenciaTEF(transacaoAuttar.NumeroTransacao, conjuntoTransacoesAuttar.DataHoraOperacao, Sistema.NumeroTerminal, PDV.VendaAtual, SistemasTEF.Cappta);
                    else if (PDV.ReceitaAtual != null)
                        pendenciaTEF = new PendenciaTEF(transacaoAuttar.NumeroTransacao, conjuntoTransacoesAuttar.DataHoraOperacao, Sistema.NumeroTerminal, true, false, false, SistemasTEF.Cappta);
                    else if (PDV.QuitacaoAtual != null)
                        pendenciaTEF = new PendenciaTEF(transacaoAuttar.NumeroTransacao, conjuntoTransacoesAuttar.DataHoraOperacao, Sistema.NumeroTerminal, false, true, false, SistemasTEF.Cappta);
                    else if (PDV.TrocaFormasPgtoAtual != null)
                        pendenciaTEF = new PendenciaTEF(transacaoAuttar.NumeroTransacao, conjuntoTransacoesAuttar.DataHoraOperacao, Sistema.NumeroTerminal, false, false, true, SistemasTEF.Cappta);
                    else
                        pendenciaTEF = new PendenciaTEF(transacaoAuttar.NumeroTransacao, conjuntoTransacoesAuttar.DataHoraOperacao, Sistema.NumeroTerminal, false, false, false, SistemasTEF.Cappta);
                }
                else
                    pendenciaTEF.IdentificacaoOperacao = transacaoAuttar.NumeroTransacao;
                // Stores the terminal's NSU and the function it actually used, then saves again,
                // so the persisted pending record identifies the terminal-side transaction.
                pendenciaTEF.NSUSistemaTEF = transacaoAuttar.NSU_CTF;
                pendenciaTEF.FuncaoEspecificaTEF = transacaoAuttar.FuncaoTEFUsada;
                DAO.Salvar((object)pendenciaTEF);
            }
            else if (pendenciaTEF != null)
            {
                DAO.Excluir((object)pendenciaTEF);
                pendenciaTEF = (PendenciaTEF)null;
            }
            // Attaching the pending record lets whoever later confirms the transaction find and
            // clear it.
            transacaoAuttar.Pendencia = pendenciaTEF;
            transacaoRealizada = transacaoAuttar;
            conjuntoTransacoesAuttar.Transacoes.Add(transacaoRealizada);
            return true;
        }

        /// <summary>
        /// Opens a DTEF transaction set with the given operation identification and timestamp.
        /// </summary>
        public static ConjuntoTransacoesDTEF IniciarConjuntoTransacoesDTEF(int identificacaoOperacao, DateTime dataHoraOperacao)
        {
            return DTEF.IniciarConjuntoTransacoes(identificacaoOperacao, dataHoraOperacao);
        }

        /// <summary>
        /// Overload with no sale and 0 as the original control number, returning only the success
        /// flag.
        /// </summary>
        public static bool RealizarTransacaoDTEF(ConjuntoTransacoesDTEF conjuntoTransacoesDTEF, double valorPgto, FuncoesTEF funcao)
        {
            TransacaoDTEF transacaoRealizada = null;

            return RealizarTransacaoDTEF(conjuntoTransacoesDTEF, valorPgto, funcao, ref transacaoRealizada, null, 0);
        }

        /// <summary>
        /// Overload for operations that refer to an earlier transaction by its control number. It
        /// has no sale and discards the resulting transaction.
        /// </summary>
        public static bool RealizarTransacaoDTEF(ConjuntoTransacoesDTEF conjuntoTransacoesDTEF, double valorPgto, FuncoesTEF funcao, int numeroControleTransacaoOriginal)
        {
            TransacaoDTEF transacaoRealizada = null;
            return RealizarTransacaoDTEF(conjuntoTransacoesDTEF, valorPgto, funcao, ref transacaoRealizada, null, numeroControleTransacaoOriginal);
        }

        public static bool RealizarTransacaoDTEF(ConjuntoTransacoesDTEF conjuntoTransacoesDTEF, double valorPgto, FuncoesTEF funcao, ref TransacaoDTEF transacaoRealizada, Data.Venda vendaAtual)
        {
            return RealizarTransacaoDTEF(conjuntoTransacoesDTEF, valorPgto, funcao, ref transacaoRealizada, vendaAtual, 0);
        }

        /// <summary>
        /// Completes the chain by passing null as the seventh argument of the full DTEF overload.
        /// </summary>
        public static bool RealizarTransacaoDTEF(ConjuntoTransacoesDTEF conjuntoTransacoesDTEF, double valorPgto, FuncoesTEF funcao, ref TransacaoDTEF transacaoRealizada, Data.Venda vendaAtual, int numeroControleTransacaoOriginal)
        {
            return RealizarTransacaoDTEF(conjuntoTransacoesDTEF, valorPgto, funcao, ref transacaoRealizada, vendaAtual, numeroControleTransacaoOriginal, null);
        }



        public static bool VerificarExistenciaComprovanteAImprimir(Melnorel.RenlaZa.Data.TransacaoTEFDiscado transacao)
        {
            return Melnorel.RenlaZa.TEFDiscado.Funcoes.VerificarExistenciaComprovanteAImprimir(transacao);
        }
    }
}
