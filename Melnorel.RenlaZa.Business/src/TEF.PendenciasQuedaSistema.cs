/*
 * Settles card-payment pendencies left open after a system stop. Per provider, it reads the stored
 * pendencies and decides from the state of the related revenue, settlement, payment-form swap,
 * sale or banking-correspondent operation whether to confirm or undo. It then asks the provider to
 * finish the transaction, and only after a reported success updates the local records. The
 * detail-finishing methods share one pattern: walk the operation's payments, flag undone card
 * details or re-identify the card, and queue Alterar commands. They then queue one Excluir command
 * per stored pendency and hand the whole list to DAO.ExecutarComandosTransacionados in one call. A
 * failed finish deletes nothing shown here and is counted into one summary message.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
    public partial class TEF
    {
        /// <summary>
        /// Applies a confirm-or-undo result for this provider to the operation's payments, then
        /// removes the set's stored pendencies. Only card details that are saved (Id &gt; 0), of
        /// TipoTEF Discado and resolved by ObterSistemaTEFUsadoPagamentoCartao to this provider are
        /// touched. On undo the detail is flagged TransacaoTEFDesfeita. On confirm, a card not yet
        /// definitively identified is identified again from the stored transaction data. Payment
        /// updates and pendency deletions go into one list that is executed once at the end.
        /// </summary>
        private static void finalizarDetalhesConjuntoTransacoesDTEF(ConjuntoTransacoesDTEF conjuntoTransacoes, Iesi.Collections.Generic.ISet<Data.Pagamento> pagamentosOperacao, bool confirmouTransacoes
            , bool operacaoTrocaFormasPgto)
        {
            Util.GerarLog(TiposLog.TEFDiscado, "Finalizando detalhes da transação TEF");

            // Collects every change made by this call; it is later passed by ref to
            // excluirPendenciasDTEF so the deletions join the same batch as the payment updates.
            List<ComandoBD> comandosBD = new List<ComandoBD>();
            // A null or empty payment set only logs and still falls through to the pendency
            // deletion below, so the stored pendencies are removed even when no payment was
            // loaded.
            if (!Util.IsNullOrEmpty(pagamentosOperacao))
            {
                foreach (Data.Pagamento pagamento in pagamentosOperacao)
                {
                    // Id > 0 limits this to card details that were already saved, and the system
                    // check keeps payments settled through other providers out of this batch,
                    // since each finishing method handles only its own provider.
                    if (pagamento.DetalhePgtoCartao != null && pagamento.DetalhePgtoCartao.Id > 0 &&
                        pagamento.DetalhePgtoCartao.TipoTEF == Data.Enum.TiposTEF.Discado &&
                        ObterSistemaTEFUsadoPagamentoCartao(pagamento.DetalhePgtoCartao) == SistemasTEF.DTEF)
                    {
                        bool incluidoComandoBD = false;
                        // Undo path: only the flag is set; the linked card and the identification
                        // state are left as they are.
                        if (!confirmouTransacoes)
                        {
                            pagamento.DetalhePgtoCartao.TransacaoTEFDesfeita = true;
                            incluidoComandoBD = true;

                            // The "000000" format pads the operation id to six digits, so an id of
                            // 42 is logged as 000042.
                            Util.GerarLog(TiposLog.TEFDiscado, "Marcando como desfeito no sistema o pagamento com cartão com ID = " + pagamento.Id.ToString() +
                                " - Cupom ou ID: " + conjuntoTransacoes.IdentificacaoOperacao.ToString("000000"));
                        }
                        else
                        {
                            // Confirm path: details whose card is already definitively identified
                            // produce no command, so settling again does not ask for the card a
                            // second time.
                            if (!pagamento.DetalhePgtoCartao.CartaoDefinitivoIdentificado)
                            {
                                // Rebuilds a transaction result from the values stored on the card
                                // detail, so the same identification routine used for live
                                // transactions can run without the provider's original response.
                                TransacaoDTEF resultadoUltimaTransacao = new TransacaoDTEF();
                                resultadoUltimaTransacao.BinCartao = pagamento.DetalhePgtoCartao.BinCartao;
                                resultadoUltimaTransacao.TipoPagamentoTEF = pagamento.DetalhePgtoCartao.TipoPagamentoTEF;
                                resultadoUltimaTransacao.CodigoBandeira = pagamento.DetalhePgtoCartao.CodigoBandeira;
                                resultadoUltimaTransacao.CodigoRede = pagamento.DetalhePgtoCartao.CodigoRede;
                                resultadoUltimaTransacao.NomeInstituicao = pagamento.DetalhePgtoCartao.NomeCartao;
                                resultadoUltimaTransacao.CodigoEstabelecimento = pagamento.DetalhePgtoCartao.NomeRede;
                                resultadoUltimaTransacao.Valor = pagamento.Valor;

                                bool cartaoDefinitivoIdentificado = false;
                                bool continuarIdentificandoOutroCartao = false;
                                Data.Cartao cartaoIdentificado = null;

                                // Identification is repeated only when a payment-form swap rejects
                                // a definitive card and the routine reports that it ignored the
                                // barcode identifier. Example: a swap whose first card fails
                                // ValidarTrocaFormaPagamentoCartao with that flag true asks again;
                                // a second card that passes ends the loop. If the flag is false,
                                // the loop ends with the card as identified.
                                do
                                {
                                    // Reset on every pass so that a rejection in an earlier pass
                                    // cannot keep the loop running.
                                    continuarIdentificandoOutroCartao = false;
                                    bool ignorouIdentificadorComCodigoBarras = false;

                                    cartaoIdentificado = Cartao.IdentificarCartaoUtilizadoTEF(resultadoUltimaTransacao, true,
                                        out cartaoDefinitivoIdentificado, out ignorouIdentificadorComCodigoBarras);

                                    // Swap validation runs only for swap operations and only on a
                                    // non-null definitive card; for any other operation the loop
                                    // always ends after one pass.
                                    if (operacaoTrocaFormasPgto && cartaoIdentificado != null && cartaoDefinitivoIdentificado)
                                    {
                                        if (Pagamento.ValidarTrocaFormaPagamentoCartao(cartaoIdentificado) == false)
                                        {
                                            continuarIdentificandoOutroCartao = ignorouIdentificadorComCodigoBarras;
                                        }
                                    }
                                }
                                while (continuarIdentificandoOutroCartao);

                                // The payment changes only when a card was found and either no
                                // card is linked or the found card has another Id. A null result
                                // or the same card leaves the record untouched and only logs that
                                // the default card stays.
                                if (cartaoIdentificado != null && (pagamento.DetalhePgtoCartao.Cartao == null || 
                                    cartaoIdentificado.Id != pagamento.DetalhePgtoCartao.Cartao.Id))
                                {
                                    pagamento.DetalhePgtoCartao.Cartao = cartaoIdentificado;
                                    pagamento.DetalhePgtoCartao.CartaoDefinitivoIdentificado = cartaoDefinitivoIdentificado;

                                    incluidoComandoBD = true;

                                    Util.GerarLog(TiposLog.TEFDiscado, "Identificado o cartão do pagamento com ID = " + pagamento.Id.ToString() +
                                        " - Cartão: " + cartaoIdentificado.Descricao);
                                }
                                else
                                {
                                    Util.GerarLog(TiposLog.TEFDiscado, "Cancelada a identificação do cartão do pagamento com ID = " + pagamento.Id.ToString() +
                                        " - Cartão Padrão assumido: " + pagamento.DetalhePgtoCartao.DescricaoCartao);
                                }
                            }
                        }

                        // One Alterar command per changed payment; the command holds the in-memory
                        // entity carrying the flag or card set above.
                        if (incluidoComandoBD)
                        {
                            comandosBD.Add(new ComandoBD(pagamento, TipoComandoBD.Alterar));
                        }
                    }
                }
            }
            else
                Util.GerarLog(TiposLog.TEFDiscado, "NÃO encontrou os pagamentos da operação!");

            // Passing false only appends the Excluir commands to comandosBD; execution happens on
            // the next line together with the payment updates.
            excluirPendenciasDTEF(conjuntoTransacoes, ref comandosBD, false);

            // No Count check is made here, so the DAO is called even when the list is empty.
            DAO.ExecutarComandosTransacionados(comandosBD);

            Util.GerarLog(TiposLog.TEFDiscado, "Concluiu detalhes da transação TEF");
        }
        /// <summary>
        /// Appends one Excluir command per saved pendency of the set and, when executarComandos is
        /// true, runs the list right away. The list is passed by ref because a null or empty list
        /// is replaced with a new instance, and the caller must keep working on that instance.
        /// </summary>
        private static void excluirPendenciasDTEF(ConjuntoTransacoesDTEF conjuntoTransacoes, ref List<ComandoBD> comandosBD, bool executarComandos)
        {
            if (Util.IsNullOrEmpty(comandosBD))
                comandosBD = new List<ComandoBD>();

            // A null set, or one without transactions, adds nothing; with executarComandos true
            // the list is still executed.
            if (conjuntoTransacoes != null && !Util.IsNullOrEmpty(conjuntoTransacoes.Transacoes))
            {
                foreach (TransacaoDTEF t in conjuntoTransacoes.Transacoes)
                {
                    // A pendency without an Id was never stored, so there is nothing to delete for
                    // it.
                    if (t.Pendencia != null && t.Pendencia.Id > 0)
                    {
                        comandosBD.Add(new ComandoBD(t.Pendencia, TipoComandoBD.Excluir));
                    }
                }
            }

            if (executarComandos)
            {
                DAO.ExecutarComandosTransacionados(comandosBD);
                Util.GerarLog(TiposLog.TEFDiscado, "Excluiu pendências D-TEF");
            }
        }
        /// <summary>
        /// CliSiTef version of finalizarDetalhesConjuntoTransacoesDTEF. CliSiTef finishes a whole
        /// operation at once, so the set carries one pendency, which is deleted in the same batch
        /// as the payment updates.
        /// </summary>
        private static void finalizarDetalhesTransacaoCliSiTef(PendenciaTEF pendencia, Iesi.Collections.Generic.ISet<Data.Pagamento> pagamentosOperacao, bool confirmouTransacoes
            , bool operacaoTrocaFormasPgto)
        {
            Util.GerarLog(TiposLog.CliSiTef, "Finalizando detalhes da transação TEF");

            List<ComandoBD> comandosBD = new List<ComandoBD>();
            if (!Util.IsNullOrEmpty(pagamentosOperacao))
            {
                foreach (Data.Pagamento pagamento in pagamentosOperacao)
                {
                    if (pagamento.DetalhePgtoCartao != null && pagamento.DetalhePgtoCartao.Id > 0 &&
                        pagamento.DetalhePgtoCartao.TipoTEF == Data.Enum.TiposTEF.SiTef &&
                        ObterSistemaTEFUsadoPagamentoCartao(pagamento.DetalhePgtoCartao) == SistemasTEF.SiTef)
                    {
                        bool incluidoComandoBD = false;
                        if (!confirmouTransacoes)
                        {
                            pagamento.DetalhePgtoCartao.TransacaoTEFDesfeita = true;
                            incluidoComandoBD = true;

                            Util.GerarLog(TiposLog.CliSiTef, "Marcando como desfeito no sistema o pagamento com cartão com ID = " + pagamento.Id.ToString() +
                                " - Cupom ou ID: " + (pendencia != null ? pendencia.IdentificacaoOperacao.ToString("000000") : string.Empty));
                        }
                        else if (!pagamento.DetalhePgtoCartao.CartaoDefinitivoIdentificado)
                        {
                            TransacaoCliSiTef resultadoUltimaTransacao = new TransacaoCliSiTef();
                            resultadoUltimaTransacao.BinCartao = pagamento.DetalhePgtoCartao.BinCartao;
                            resultadoUltimaTransacao.TipoPagamentoTEF = pagamento.DetalhePgtoCartao.TipoPagamentoTEF;
                            resultadoUltimaTransacao.CodigoBandeira = pagamento.DetalhePgtoCartao.CodigoBandeira;
                            resultadoUltimaTransacao.CodigoRede = pagamento.DetalhePgtoCartao.CodigoRede;
                            resultadoUltimaTransacao.NomeInstituicao = pagamento.DetalhePgtoCartao.NomeCartao;
                            resultadoUltimaTransacao.CodigoEstabelecimento = pagamento.DetalhePgtoCartao.NomeRede;
                            resultadoUltimaTransacao.Valor = pagamento.Valor;

                            bool cartaoDefinitivoIdentificado = false;
                            bool continuarIdentificandoOutroCartao = false;
                            Data.Cartao cartaoIdentificado = null;

                            do
                            {
                                continuarIdentificandoOutroCartao = false;
                                bool ignorouIdentificadorComCodigoBarras = false;

                                cartaoIdentificado = Cartao.IdentificarCartaoUtilizadoTEF(resultadoUltimaTransacao, true,
                                    out cartaoDefinitivoIdentificado, out ignorouIdentificadorComCodigoBarras);

                                if (operacaoTrocaFormasPgto && cartaoIdentificado != null && cartaoDefinitivoIdentificado)
                                {
                                    if (Pagamento.ValidarTrocaFormaPagamentoCartao(cartaoIdentificado) == false)
                                        continuarIdentificandoOutroCartao = ignorouIdentificadorComCodigoBarras;
                                }
                            }
                            while (continuarIdentificandoOutroCartao);

                            if (cartaoIdentificado != null && (pagamento.DetalhePgtoCartao.Cartao == null ||
                                cartaoIdentificado.Id != pagamento.DetalhePgtoCartao.Cartao.Id))
                            {
                                pagamento.DetalhePgtoCartao.Cartao = cartaoIdentificado;
                                pagamento.DetalhePgtoCartao.CartaoDefinitivoIdentificado = cartaoDefinitivoIdentificado;

                                incluidoComandoBD = true;

                                Util.GerarLog(TiposLog.CliSiTef, "Identificado o cartão do pagamento com ID = " + pagamento.Id.ToString() +
                                    " - Cartão: " + cartaoIdentificado.Descricao);
                            }
                            else
                            {
                                Util.GerarLog(TiposLog.CliSiTef, "Cancelada a identificação do cartão do pagamento com ID = " + pagamento.Id.ToString() +
                                    " - Cartão Padrão assumido: " + pagamento.DetalhePgtoCartao.DescricaoCartao);
                            }
                        }

                        if (incluidoComandoBD)
                            comandosBD.Add(new ComandoBD(pagamento, TipoComandoBD.Alterar));
                    }
                }
            }
            else
                Util.GerarLog(TiposLog.CliSiTef, "NÃO encontrou os pagamentos da operação!");

            if (pendencia != null && pendencia.Id > 0)
                comandosBD.Add(new ComandoBD(pendencia, TipoComandoBD.Excluir));

            DAO.ExecutarComandosTransacionados(comandosBD);

            Util.GerarLog(TiposLog.CliSiTef, "Concluiu detalhes da transação TEF");
        }
        /// <summary>
        /// Same flow as finalizarDetalhesConjuntoTransacoesDTEF for this provider, with two
        /// differences. The stored card fields are mapped onto this provider's acquirer and
        /// authorizer properties. The pendency deletions are queued inline and executed only when
        /// at least one command exists.
        /// </summary>
        private static void finalizarDetalhesConjuntoTransacoesAuttar(ConjuntoTransacoesAuttar conjuntoTransacoes, Iesi.Collections.Generic.ISet<Data.Pagamento> pagamentosOperacao, bool confirmouTransacoes
            , bool operacaoTrocaFormasPgto)
        {
            Util.GerarLog(TiposLog.TEFAuttar, "Finalizando detalhes da transação TEF");

            List<ComandoBD> comandosBD = new List<ComandoBD>();
            if (!Util.IsNullOrEmpty(pagamentosOperacao))
            {
                foreach (Data.Pagamento pagamento in pagamentosOperacao)
                {
                    // Restricts the work to saved Discado card details that
                    // ObterSistemaTEFUsadoPagamentoCartao assigns to this provider; payments of
                    // other providers are left to their own finishing methods.
                    if (pagamento.DetalhePgtoCartao != null && pagamento.DetalhePgtoCartao.Id > 0 &&
                        pagamento.DetalhePgtoCartao.TipoTEF == Data.Enum.TiposTEF.Discado &&
                        ObterSistemaTEFUsadoPagamentoCartao(pagamento.DetalhePgtoCartao) == SistemasTEF.Auttar)
                    {
                        bool incluidoComandoBD = false;
                        if (!confirmouTransacoes)
                        {
                            pagamento.DetalhePgtoCartao.TransacaoTEFDesfeita = true;
                            incluidoComandoBD = true;

                            Util.GerarLog(TiposLog.TEFAuttar, "Marcando como desfeito no sistema o pagamento com cartão com ID = " + pagamento.Id.ToString() +
                                " - Cupom ou ID: " + conjuntoTransacoes.IdentificacaoOperacao.ToString("000000"));
                        }
                        else
                        {
                            if (!pagamento.DetalhePgtoCartao.CartaoDefinitivoIdentificado)
                            {
                                // Stored CodigoRede and NomeRede become the acquirer code and name
                                // and NomeCartao becomes the authorizer name, so the
                                // identification routine can run from saved data alone.
                                TransacaoAuttar resultadoUltimaTransacao = new TransacaoAuttar();
                                resultadoUltimaTransacao.BinCartao = pagamento.DetalhePgtoCartao.BinCartao;
                                resultadoUltimaTransacao.TipoPagamentoTEF = pagamento.DetalhePgtoCartao.TipoPagamentoTEF;
                                resultadoUltimaTransacao.CodigoAdquirente = pagamento.DetalhePgtoCartao.CodigoRede;
                                resultadoUltimaTransacao.NomeAdquirente = pagamento.DetalhePgtoCartao.NomeRede;
                                resultadoUltimaTransacao.NomeAutorizadora = pagamento.DetalhePgtoCartao.NomeCartao;
                                resultadoUltimaTransacao.Valor = pagamento.Valor;

                                bool cartaoDefinitivoIdentificado = false;
                                bool continuarIdentificandoOutroCartao = false;
                                Data.Cartao cartaoIdentificado = null;

                                // Same retry rule as the first finishing method: another pass
                                // happens only when a swap rejects a definitive card and the
                                // barcode identifier was ignored.
                                do
                                {
                                    continuarIdentificandoOutroCartao = false;
                                    bool ignorouIdentificadorComCodigoBarras = false;

                                    cartaoIdentificado = Cartao.IdentificarCartaoUtilizadoTEF(resultadoUltimaTransacao, true,
                                        out cartaoDefinitivoIdentificado, out ignorouIdentificadorComCodigoBarras);                                    

                                    if (operacaoTrocaFormasPgto && cartaoIdentificado != null && cartaoDefinitivoIdentificado)
                                    {
                                        if (Pagamento.ValidarTrocaFormaPagamentoCartao(cartaoIdentificado) == false)
                                        {
                                            continuarIdentificandoOutroCartao = ignorouIdentificadorComCodigoBarras;
                                        }
                                    }
                                }
                                while (continuarIdentificandoOutroCartao);

                                // The card link and its definitive flag are updated only for a
                                // found card that differs from the linked one; otherwise the
                                // default card stays and only a log entry is written.
                                if (cartaoIdentificado != null && (pagamento.DetalhePgtoCartao.Cartao == null ||
                                    cartaoIdentificado.Id != pagamento.DetalhePgtoCartao.Cartao.Id))
                                {
                                    pagamento.DetalhePgtoCartao.Cartao = cartaoIdentificado;
                                    pagamento.DetalhePgtoCartao.CartaoDefinitivoIdentificado = cartaoDefinitivoIdentificado;

                                    incluidoComandoBD = true;

                                    Util.GerarLog(TiposLog.TEFAuttar, "Identificado o cartão do pagamento com ID = " + pagamento.Id.ToString() +
                                        " - Cartão: " + cartaoIdentificado.Descricao);
                                }
                                else
                                {
                                    Util.GerarLog(TiposLog.TEFAuttar, "Cancelada a identificação do cartão do pagamento com ID = " + pagamento.Id.ToString() +
                                        " - Cartão Padrão assumido: " + pagamento.DetalhePgtoCartao.DescricaoCartao);
                                }
                            }
                        }

                        if (incluidoComandoBD)
                        {
                            comandosBD.Add(new ComandoBD(pagamento, TipoComandoBD.Alterar));
                        }
                    }
                }
            }
            else
                Util.GerarLog(TiposLog.TEFAuttar, "NÃO encontrou os pagamentos da operação!");

            // Deletions are queued after the payment updates so both reach the database in the one
            // DAO call below.
            if (conjuntoTransacoes != null && !Util.IsNullOrEmpty(conjuntoTransacoes.Transacoes))
            {
                foreach (TransacaoAuttar t in conjuntoTransacoes.Transacoes)
                {
                    if (t.Pendencia != null && t.Pendencia.Id > 0)
                    {
                        comandosBD.Add(new ComandoBD(t.Pendencia, TipoComandoBD.Excluir));
                    }
                }
            }

            // Skips the DAO entirely when no payment changed and no saved pendency was found.
            if (comandosBD.Count > 0)
                DAO.ExecutarComandosTransacionados(comandosBD);

            Util.GerarLog(TiposLog.TEFAuttar, "Concluiu detalhes da transação TEF");
        }
        /// <summary>
        /// Variant for this provider that handles only the undo path: each matching payment's card
        /// detail is flagged as undone. On confirm no payment changes and no card identification
        /// runs, so only the pendency deletions are queued.
        /// </summary>
        private static void finalizarDetalhesConjuntoTransacoesQRBeltaro(
            ConjuntoTransacoesQRBeltaro conjuntoTransacoes, Iesi.Collections.Generic.ISet<Data.Pagamento> pagamentosOperacao, bool confirmouTransacoes,
            bool operacaoTrocaFormasPgto)
        {
            Util.GerarLog(TiposLog.TEFQRBeltaro, "Finalizando detalhes da transação TEF");

            List<ComandoBD> comandosBD = new List<ComandoBD>();
            if (!Util.IsNullOrEmpty(pagamentosOperacao))
            {
                foreach (Data.Pagamento pagamento in pagamentosOperacao)
                {
                    if (
                        pagamento.DetalhePgtoCartao != null
                        && pagamento.DetalhePgtoCartao.Id > 0
                        && pagamento.DetalhePgtoCartao.TipoTEF == Data.Enum.TiposTEF.Discado
                        && ObterSistemaTEFUsadoPagamentoCartao(pagamento.DetalhePgtoCartao) == SistemasTEF.QRBeltaro)
                    {
                        bool incluidoComandoBD = false;

                        // With a confirmed result incluidoComandoBD stays false, so the payment
                        // receives no command.
                        if (!confirmouTransacoes)
                        {
                            pagamento.DetalhePgtoCartao.TransacaoTEFDesfeita = true;
                            incluidoComandoBD = true;

                            Util.GerarLog(TiposLog.TEFQRBeltaro, "Marcando como desfeito no sistema o pagamento com cartão com ID = " + pagamento.Id.ToString() +
                                " - Cupom ou ID: " + conjuntoTransacoes.IdentificacaoOperacao.ToString("000000"));
                        }

                        if (incluidoComandoBD)
                        {
                            comandosBD.Add(new ComandoBD(pagamento, TipoComandoBD.Alterar));
                        }
                    }
                }
            }
            else
                Util.GerarLog(TiposLog.TEFQRBeltaro, "NÃO encontrou os pagamentos da operação!");

            // Every saved pendency of the set is deleted whether the set was confirmed or undone.
            if (conjuntoTransacoes != null && !Util.IsNullOrEmpty(conjuntoTransacoes.Transacoes))
            {
                foreach (TransacaoQRBeltaro t in conjuntoTransacoes.Transacoes)
                {
                    if (t.Pendencia != null && t.Pendencia.Id > 0)
                    {
                        comandosBD.Add(new ComandoBD(t.Pendencia, TipoComandoBD.Excluir));
                    }
                }
            }

            if (comandosBD.Count > 0)
                DAO.ExecutarComandosTransacionados(comandosBD);

            Util.GerarLog(TiposLog.TEFQRBeltaro, "Concluiu detalhes da transação QRBeltaro");
        }
        /// <summary>
        /// Settles this provider's stored pendencies one at a time. The origin of each pendency
        /// decides the confirm flag, the payments to pass on and the operator message.
        /// FinalizarTransacao is then called with the pendency's operation id and date-time. Local
        /// details are finished and the message shown only when that call succeeds; failures are
        /// counted and reported once after the loop.
        /// </summary>
        private static void tratarPendenciasSiTefAposQuedaSistema()
        {
            List<PendenciaTEF> pendencias = RecuperarPendencias(SistemasTEF.SiTef);
            if (Util.IsNullOrEmpty(pendencias))
                return;

            // Declared outside the loop and reassigned by each branch that recognises the origin
            // of a pendency.
            bool confirmar = true;
            string mensagemApresentar = string.Empty;
            Iesi.Collections.Generic.ISet<Data.Pagamento> pagamentosOperacao = null;

            // Counts pendencies whose finish call returned false; they are reported together after
            // the loop.
            int contadorErroFinalizar = 0;

            foreach (PendenciaTEF p in pendencias)
            {
                // Branch order matters: the revenue, settlement and swap flags are checked before
                // the sale, so a pendency is classified by the first flag that is set.
                if (p.PagamentoReceita)
                {
                    // A revenue is confirmed only when it was saved and is not EmAndamento;
                    // otherwise the transaction is undone and the operator is told to keep the
                    // receipt.
                    if (p.Receita != null && ((MovimentoCaixa)p.Receita).Id > 0 &&
                        p.Receita.EmAndamento == false)
                    {
                        confirmar = true;
                        pagamentosOperacao = p.Receita.Pagamentos;

                        string comprovantesVias = string.Empty;
                        // Collects the host NSU of every card payment as "a; b; " so the operator
                        // can find the receipts to reprint.
                        if (!Util.IsNullOrEmpty(p.Receita.Pagamentos))
                        {
                            foreach (Data.Pagamento pg in p.Receita.Pagamentos)
                            {
                                if (pg.DetalhePgtoCartao != null)
                                    comprovantesVias += pg.DetalhePgtoCartao.NSUHost + "; ";
                            }
                        }
                        mensagemApresentar = "Transação TEF efetuada. Favor re-imprimir último cupom.";
                        // The trailing "; " is cut off: NSUs 123 and 456 give "123; 456; " (10
                        // characters), which becomes "123; 456". A single payment with an empty
                        // NSU gives only "; " (length 2), so no empty NSU line is added.
                        if (!Util.IsNullOrTrimEmpty(comprovantesVias) && comprovantesVias.Length > 2)
                        {
                            mensagemApresentar += "\r\nNSU: " + comprovantesVias.Substring(0, comprovantesVias.Length - 2);
                            mensagemApresentar += "\r\n\r\nPara rede Cielo, utilizar apenas os 6 (seis) últimos dígitos do(s) código(s) acima.";
                        }
                    }
                    else
                    {
                        confirmar = false;
                        mensagemApresentar = "Transação não efetuada. Favor reter o Cupom.";
                    }
                }
                else if (p.PagamentoQuitacao)
                {
                    // A settlement is confirmed whenever it was saved; unlike a revenue, no
                    // in-progress check applies.
                    if (p.Quitacao != null && p.Quitacao.Id > 0)
                    {
                        confirmar = true;
                        pagamentosOperacao = p.Quitacao.Pagamentos;

                        string comprovantesVias = string.Empty;
                        if (!Util.IsNullOrEmpty(p.Quitacao.Pagamentos))
                        {
                            foreach (Data.Pagamento pg in p.Quitacao.Pagamentos)
                            {
                                if (pg.DetalhePgtoCartao != null)
                                    comprovantesVias += pg.DetalhePgtoCartao.NSUHost + "; ";
                            }
                        }
                        mensagemApresentar = "Transação TEF efetuada. Favor re-imprimir último cupom.";
                        if (!Util.IsNullOrTrimEmpty(comprovantesVias) && comprovantesVias.Length > 2)
                        {
                            mensagemApresentar += "\r\nNSU: " + comprovantesVias.Substring(0, comprovantesVias.Length - 2);
                            mensagemApresentar += "\r\n\r\nPara rede Cielo, utilizar apenas os 6 (seis) últimos dígitos do(s) código(s) acima.";
                        }
                    }
                    else
                    {
                        confirmar = false;
                        mensagemApresentar = "Transação não efetuada. Favor reter o Cupom.";
                    }
                }
                else if (p.PagamentoTrocaFormasPgto)
                {
                    // A payment-form swap is confirmed whenever it was saved; the NSU text is
                    // built the same way as for the revenue.
                    if (p.TrocaFormasPgto != null && p.TrocaFormasPgto.Id > 0)
                    {
                        confirmar = true;
                        pagamentosOperacao = p.TrocaFormasPgto.Pagamentos;

                        string comprovantesVias = string.Empty;
                        if (!Util.IsNullOrEmpty(p.TrocaFormasPgto.Pagamentos))
                        {
                            foreach (Data.Pagamento pg in p.TrocaFormasPgto.Pagamentos)
                            {
                                if (pg.DetalhePgtoCartao != null)
                                    comprovantesVias += pg.DetalhePgtoCartao.NSUHost + "; ";
                            }
                        }
                        mensagemApresentar = "Transação TEF efetuada. Favor re-imprimir último cupom.";
                        if (!Util.IsNullOrTrimEmpty(comprovantesVias) && comprovantesVias.Length > 2)
                        {
                            mensagemApresentar += "\r\nNSU: " + comprovantesVias.Substring(0, comprovantesVias.Length - 2);
                            mensagemApresentar += "\r\n\r\nPara rede Cielo, utilizar apenas os 6 (seis) últimos dígitos do(s) código(s) acima.";
                        }
                    }
                    else
                    {
                        confirmar = false;
                        mensagemApresentar = "Transação não efetuada. Favor reter o Cupom.";
                    }
                }
                else if (p.Venda != null && p.Venda.Situacao == SituacoesVenda.Concluida)
                {
                    confirmar = true;
                    pagamentosOperacao = p.Venda.Pagamentos;

                    string comprovantesVias = string.Empty;
                    if (!Util.IsNullOrEmpty(p.Venda.Pagamentos))
                    {
                        foreach (Data.Pagamento pg in p.Venda.Pagamentos)
                        {
                            if (pg.DetalhePgtoCartao != null)
                                comprovantesVias += pg.DetalhePgtoCartao.NSUHost + "; ";
                        }
                    }
                    mensagemApresentar = "Transação TEF efetuada. Favor re-imprimir último cupom.";
                    if (!Util.IsNullOrTrimEmpty(comprovantesVias) && comprovantesVias.Length > 2)
                    {
                        mensagemApresentar += "\r\nNSU: " + comprovantesVias.Substring(0, comprovantesVias.Length - 2);
                        mensagemApresentar += "\r\n\r\nPara rede Cielo, utilizar apenas os 6 (seis) últimos dígitos do(s) código(s) acima.";
                    }
                }
                else if (p.Venda != null && p.Venda.Situacao == SituacoesVenda.Aberta)
                {
                    confirmar = false;
                    pagamentosOperacao = p.Venda.Pagamentos;
                    mensagemApresentar = "Transação não efetuada. Favor reter o Cupom.";
                }
                else if (p.TipoOperacaoCorrespondenteBancario != TipoOperacaoCorrespondenteBancario.Nenhuma)
                {
                    IList<PagamentoConta> pagamentosCorrespondenteBancarioConfirmados = new List<PagamentoConta>();
                    pagamentosOperacao = null;

                    if (p.OperacaoCorrespondenteBancarioConcluida)
                    {
                        if (p.TipoOperacaoCorrespondenteBancario == TipoOperacaoCorrespondenteBancario.Cancelamento)
                            pagamentosCorrespondenteBancarioConfirmados = ObterListaPagamentoConta(SituacaoPagamentoConta.Inativo);

                        confirmar = true;

                        mensagemApresentar = "Transação TEF efetuada. Favor re-imprimir último cupom.";
                    }
                    else
                    {
                        if (p.TipoOperacaoCorrespondenteBancario == TipoOperacaoCorrespondenteBancario.Pagamento)
                            pagamentosCorrespondenteBancarioConfirmados = ObterListaPagamentoConta(SituacaoPagamentoConta.Pendente);

                        confirmar = false;
                        mensagemApresentar = "Transação não efetuada. Favor reter o Cupom.";
                    }

                    // Each selected bill payment is undone here, before FinalizarTransacao runs,
                    // so this step takes place even if the finish below fails.
                    if (pagamentosCorrespondenteBancarioConfirmados.Count > 0)
                    {
                        foreach (PagamentoConta pagCorresponBancario in pagamentosCorrespondenteBancarioConfirmados)
                        {
                            DesfazerPagamentoCorrespondenteBancario(pagCorresponBancario, p.TipoOperacaoCorrespondenteBancario);
                        }
                    }
                }

                // Sends the pendency's operation id, its original date-time and the decision; a
                // true result means the provider finished the transaction and the local records
                // may now be updated.
                bool finalizou = Melnorel.RenlaZa.TEFDedicado.CliSiTef.FinalizarTransacao(p.IdentificacaoOperacao, p.DataHoraOperacao, confirmar);
                if (finalizou)
                {
                    // Called only after a successful finish; the last argument tells whether the
                    // pendency came from a payment-form swap.
                    finalizarDetalhesTransacaoCliSiTef(p, pagamentosOperacao, confirmar, p.PagamentoTrocaFormasPgto);

                    if (!Util.IsNullOrEmpty(mensagemApresentar))
                    {
                        Util.GerarLog(TiposLog.CliSiTef, "Apresentou mensagem: " + mensagemApresentar);
                        
                        // A confirmed result shows the normal OK dialog; an undone one uses
                        // ApresentarMensagemOKApenasESC.
                        if (confirmar)
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemApresentar, TiposMensagem.Informacao, "TEF");
                        else
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(mensagemApresentar, TiposMensagem.Informacao, "TEF");
                    }
                }
                else
                {
                    contadorErroFinalizar++;
                }
            }

            // One summary for all failures: two failed finishes show "Quantidade de pendências:
            // 2", and the text tells the operator that a new attempt happens on restart.
            if (contadorErroFinalizar > 0)
            {
                string msgErro = string.Format("ATENÇÃO: Não foi possível finalizar a(s) pendência(s) do TEF. Será feita uma nova tentativa quando" +
                    " o sistema for reiniciado.\r\n\r\nQuantidade de pendências: {0}", contadorErroFinalizar);

                Util.GerarLog(TiposLog.CliSiTef, "ERRO: " + msgErro);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msgErro, TiposMensagem.Erro);
            }
        }
        /// <summary>
        /// Settles this provider's pendencies per originating operation rather than one by one.
        /// Pendencies are grouped by origin type and origin id, and each group becomes one
        /// transaction set holding all its pendencies, confirmed or undone in a single provider
        /// call. After a successful finish, finalizarDetalhesConjuntoTransacoesDTEF updates the
        /// payments and deletes the pendencies. Confirmed groups then show the collected NSUs.
        /// </summary>
        private static void tratarPendenciasDTEFAposQuedaSistema()
        {
            List<PendenciaTEF> pendencias = RecuperarPendencias(SistemasTEF.DTEF);
            if (Util.IsNullOrEmpty(pendencias))
                return;

            List<AgrupamentoPendenciasTEF> agrupamentosPendencias = new List<AgrupamentoPendenciasTEF>();
            int contadorErroFinalizar = 0;

            //Irá me agrupar as pendências de acordo com tipo de operação e id da operação envolvida
            foreach (PendenciaTEF p in pendencias)
            {
                // Defaults: a pendency matching no branch is grouped under Outro with id 0 and is
                // confirmed with no payments.
                TiposOperacaoOrigemPendenciaTEF tipoOperacaoOrigem = TiposOperacaoOrigemPendenciaTEF.Outro;
                int idOperacaoOrigem = 0;
                bool confirmar = true;
                Iesi.Collections.Generic.ISet<Data.Pagamento> pagamentosOperacao = null;

                // Each origin type follows the same rule: a saved origin supplies its id and
                // payments, and an unsaved one keeps id 0 and is undone.
                if (p.PagamentoReceita)
                {
                    tipoOperacaoOrigem = TiposOperacaoOrigemPendenciaTEF.PagamentoReceita;
                    // A revenue counts only when it was saved and is not EmAndamento.
                    if (p.Receita != null && ((MovimentoCaixa)p.Receita).Id > 0 &&
                        p.Receita.EmAndamento == false)
                    {
                        idOperacaoOrigem = ((MovimentoCaixa)p.Receita).Id;
                        pagamentosOperacao = p.Receita.Pagamentos;
                    }
                    else
                    {
                        // An unsaved origin keeps idOperacaoOrigem 0, so all such pendencies of
                        // the same type fall into one group.
                        confirmar = false;
                    }
                }
                else if (p.PagamentoQuitacao)
                {
                    tipoOperacaoOrigem = TiposOperacaoOrigemPendenciaTEF.PagamentoQuitacao;
                    if (p.Quitacao != null && p.Quitacao.Id > 0)
                    {
                        idOperacaoOrigem = p.Quitacao.Id;

                        pagamentosOperacao = p.Quitacao.Pagamentos;
                    }
                    else
                    {
                        confirmar = false;
                    }
                }
                else if (p.PagamentoTrocaFormasPgto)
                {
                    tipoOperacaoOrigem = TiposOperacaoOrigemPendenciaTEF.PagamentoTrocaFormasPgto;
                    if (p.TrocaFormasPgto != null && p.TrocaFormasPgto.Id > 0)
                    {
                        idOperacaoOrigem = p.TrocaFormasPgto.Id;
                        pagamentosOperacao = p.TrocaFormasPgto.Pagamentos;
                    }
                    else
                    {
                        confirmar = false;
                    }
                }
                else if (p.Venda != null && p.Venda.Situacao == SituacoesVenda.Concluida)
                {
                    // Concluded and open sales share the PagamentoVenda type and the sale Id and
                    // differ only in the confirm flag.
                    tipoOperacaoOrigem = TiposOperacaoOrigemPendenciaTEF.PagamentoVenda;
                    idOperacaoOrigem = p.Venda.Id;
                    pagamentosOperacao = p.Venda.Pagamentos;
                }
                else if (p.Venda != null && p.Venda.Situacao == SituacoesVenda.Aberta)
                {
                    tipoOperacaoOrigem = TiposOperacaoOrigemPendenciaTEF.PagamentoVenda;
                    idOperacaoOrigem = p.Venda.Id;
                    pagamentosOperacao = p.Venda.Pagamentos;
                    confirmar = false;
                }

                // Groups are keyed on type plus id: two pendencies of sale 15 share one group,
                // while a revenue with Id 15 gets another. Only the first pendency of a group sets
                // Confirmar and PagamentosOperacao; later ones are only added to the list.
                AgrupamentoPendenciasTEF agrupamentoEncontradoI = agrupamentosPendencias.FirstOrDefault(a => a.TipoOperacaoOrigem == tipoOperacaoOrigem && a.IdOperacaoOrigem == idOperacaoOrigem);
                if (agrupamentoEncontradoI == null)
                {
                    agrupamentoEncontradoI = new AgrupamentoPendenciasTEF();
                    agrupamentoEncontradoI.TipoOperacaoOrigem = tipoOperacaoOrigem;
                    agrupamentoEncontradoI.IdOperacaoOrigem = idOperacaoOrigem;
                    agrupamentoEncontradoI.Confirmar = confirmar;
                    agrupamentoEncontradoI.PagamentosOperacao = pagamentosOperacao;
                    agrupamentosPendencias.Add(agrupamentoEncontradoI);
                }

                agrupamentoEncontradoI.Pendencias.Add(p);
            }

            //Percorrerá os agrupamentos encontrados e irá finalizar os mesmos
            foreach (AgrupamentoPendenciasTEF agp in agrupamentosPendencias)
            {
                List<string> numerosNSURetorno = new List<string>();

                // One transaction set per group, started with the origin id and the current time.
                ConjuntoTransacoesDTEF conjuntoTransacoes = Melnorel.RenlaZa.TEFDedicado.DTEF.IniciarConjuntoTransacoes(agp.IdOperacaoOrigem, DateTime.Now);
                foreach (PendenciaTEF p in agp.Pendencias)
                {
                    // Each pendency becomes a transaction with its control number and TEF
                    // function, and keeps a reference to the pendency so its deletion can be
                    // queued after the finish.
                    conjuntoTransacoes.Transacoes.Add(new TransacaoDTEF() { Pendencia = p, NumeroControle = p.IdentificacaoOperacao, FuncaoTEFUsada = p.FuncaoEspecificaTEF });
                    // Only non-blank NSUs are collected for the operator message.
                    if (!Util.IsNullOrTrimEmpty(p.NSUSistemaTEF))
                        numerosNSURetorno.Add(p.NSUSistemaTEF);
                }

                bool finalizou = false;
                // The configured undo mode picks the call: NoCancelamento uses the two-argument
                // overload, and any other mode passes an extra true.
                if (Sistema.ModoDesfazimentoDTEF == ModoDesfazimentoDTEF.NoCancelamento)
                    finalizou = Melnorel.RenlaZa.TEFDedicado.DTEF.FinalizarConjuntoTransacoes(conjuntoTransacoes, agp.Confirmar);
                else
                    finalizou = Melnorel.RenlaZa.TEFDedicado.DTEF.FinalizarConjuntoTransacoes(conjuntoTransacoes, agp.Confirmar, true);

                if (finalizou)
                {
                    // The swap flag comes from the group type, so the swap validation during card
                    // identification applies only to swap groups.
                    finalizarDetalhesConjuntoTransacoesDTEF(conjuntoTransacoes, agp.PagamentosOperacao, agp.Confirmar, agp.TipoOperacaoOrigem == TiposOperacaoOrigemPendenciaTEF.PagamentoTrocaFormasPgto);

                    // Only confirmed groups get a message; an undone group is settled without a
                    // dialog.
                    if (agp.Confirmar)
                    {
                        string msg = "Transação TEF efetuada. Favor re-imprimir último cupom.";
                        if (!Util.IsNullOrEmpty(numerosNSURetorno))
                        {
                            // NSUs 111 and 222 give "\r\n\r\nNSU: 111\r\nNSU: 222", one NSU per
                            // line.
                            msg += "\r\n\r\nNSU: " + string.Join("\r\nNSU: ", numerosNSURetorno);
                        }

                        Util.GerarLog(TiposLog.TEFDiscado, "Apresentou mensagem: " + msg);
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msg, TiposMensagem.Informacao, CacheDados.GerenciadorTEF_DTEF.NomeTela);
                    }
                }
                else
                {
                    // Counted per group, so a failed group of three pendencies adds 1.
                    contadorErroFinalizar++;
                }
            }

            if (contadorErroFinalizar > 0)
            {
                string msgErro = string.Format("ATENÇÃO: Não foi possível finalizar a(s) pendência(s) do TEF. Será feita uma nova tentativa quando" +
                    " o sistema for reiniciado.\r\n\r\nQuantidade de pendências: {0}", contadorErroFinalizar);

                Util.GerarLog(TiposLog.TEFDiscado, "ERRO: " + msgErro);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msgErro, TiposMensagem.Erro, CacheDados.GerenciadorTEF_DTEF.NomeTela);
            }
        }
    }
}
