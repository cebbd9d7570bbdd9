/*
 * Recovers card transactions that were left pending after a crash, and prints, confirms or cancels
 * card transactions for two payment back ends, DTEF and Auttar. On recovery, the Auttar pendencies
 * are grouped by the operation they paid for, and each group is confirmed or cancelled together.
 * Printing reads the profile settings for receipt type and paper cut, then sends each via either
 * to a non-fiscal print queue or to the fiscal printer (ECF), retrying on failure when the cashier
 * agrees. The outcome of printing decides whether the transaction set is finalized as confirmed or
 * cancelled. Every path ends by warning the cashier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.TEFDedicado;

namespace Melnorel.RenlaZa.Business
{
    public partial class TEF
    {
        #region Confirmação e Cancelamento de Pendências

        #region Auttar

        /// <summary>
        /// Runs once after a crash. It finalizes every stored Auttar pendency, one call per
        /// originating operation, and tells the cashier the result of each group.
        /// </summary>
        private static void tratarPendenciasAuttarAposQuedaSistema()
        {
            // A null or empty list means nothing was left pending, so the method returns before
            // building any groups.
            List<PendenciaTEF> lstPendenciasTEF = RecuperarPendencias(SistemasTEF.Auttar);

            if (Util.IsNullOrEmpty(lstPendenciasTEF))
                return;

            // One group per pair of origin type and origin id. The first pendency that creates a
            // group fixes its Confirmar flag and payment set.
            List<AgrupamentoPendenciasTEF> lstAgrupamentoPendenciasTEF = new List<AgrupamentoPendenciasTEF>();

            foreach (PendenciaTEF pendenciaTEF in lstPendenciasTEF)
            {
                // These defaults survive when no branch below matches. Such pendencies keep type
                // Nenhuma, id 0 and confirmar true, so they all share a single group.
                TiposOperacaoOrigemPendenciaTEF tipoOperacaoOrigem = TiposOperacaoOrigemPendenciaTEF.Nenhuma;
                int idOperacaoOrigem = 0;
                bool confirmar = true;

                Iesi.Collections.Generic.ISet<Data.Pagamento> pagamentosOperacao = null;

                // A receivable payment is confirmed only if its receipt exists, has a positive id
                // and is no longer in progress. Otherwise the group is cancelled with id 0.
                if (pendenciaTEF.PagamentoReceita)
                {
                    tipoOperacaoOrigem = TiposOperacaoOrigemPendenciaTEF.RecebimentoCliente;

                    if (pendenciaTEF.Receita != null && pendenciaTEF.Receita.Id > 0 && !pendenciaTEF.Receita.EmAndamento)
                    {
                        idOperacaoOrigem = pendenciaTEF.Receita.Id;
                        pagamentosOperacao = pendenciaTEF.Receita.Pagamentos;
                    }
                    else
                    {
                        confirmar = false;
                    }
                }
                else if (pendenciaTEF.PagamentoQuitacao)
                {
                    // Settlement payments need a stored settlement with a positive id to be
                    // confirmed. Without one they are cancelled under id 0.
                    tipoOperacaoOrigem = TiposOperacaoOrigemPendenciaTEF.QuitacaoCrediarioCliente;

                    if (pendenciaTEF.Quitacao != null && pendenciaTEF.Quitacao.Id > 0)
                    {
                        idOperacaoOrigem = pendenciaTEF.Quitacao.Id;
                        pagamentosOperacao = pendenciaTEF.Quitacao.Pagamentos;
                    }
                    else
                    {
                        confirmar = false;
                    }
                }
                else if (pendenciaTEF.PagamentoTrocaFormasPgto)
                {
                    // Same rule for a swap of payment methods. The flag is passed on later so the
                    // finalization details can tell this origin apart.
                    tipoOperacaoOrigem = TiposOperacaoOrigemPendenciaTEF.TrocaFormasPagamento;

                    if (pendenciaTEF.TrocaFormasPgto != null && pendenciaTEF.TrocaFormasPgto.Id > 0)
                    {
                        idOperacaoOrigem = pendenciaTEF.TrocaFormasPgto.Id;
                        pagamentosOperacao = pendenciaTEF.TrocaFormasPgto.Pagamentos;
                    }
                    else
                    {
                        confirmar = false;
                    }
                }
                else if (pendenciaTEF.Venda != null && pendenciaTEF.Venda.Situacao == SituacoesVenda.Recebida)
                {
                    tipoOperacaoOrigem = TiposOperacaoOrigemPendenciaTEF.VendaCartao;
                    idOperacaoOrigem = pendenciaTEF.Venda.Id;
                    pagamentosOperacao = pendenciaTEF.Venda.Pagamentos;

                    // A sale that was fully received is confirmed, except in TEF homologation
                    // mode, where it is always cancelled.
                    if (Sistema.ModoHomologacaoTEF)
                        confirmar = false;
                }
                else if (pendenciaTEF.Venda != null && pendenciaTEF.Venda.Situacao == SituacoesVenda.NaoRecebida)
                {
                    tipoOperacaoOrigem = TiposOperacaoOrigemPendenciaTEF.VendaCartao;
                    idOperacaoOrigem = pendenciaTEF.Venda.Id;
                    pagamentosOperacao = pendenciaTEF.Venda.Pagamentos;

                    // A sale that was never received gets its card transactions cancelled, while
                    // the sale id is still kept for grouping.
                    confirmar = false;
                }

                // Linear search over the groups. With few operations per crash the cost is small,
                // and matching on both fields keeps a sale and a receipt with the same id apart.
                AgrupamentoPendenciasTEF agrupamentoPendenciasTEF = lstAgrupamentoPendenciasTEF.FirstOrDefault(a => a.TipoOperacaoOrigem == tipoOperacaoOrigem && a.IdOperacaoOrigem == idOperacaoOrigem);

                if (agrupamentoPendenciasTEF == null)
                {
                    agrupamentoPendenciasTEF = new AgrupamentoPendenciasTEF()
                    {
                        TipoOperacaoOrigem = tipoOperacaoOrigem,
                        IdOperacaoOrigem = idOperacaoOrigem,
                        Confirmar = confirmar,
                        PagamentosOperacao = pagamentosOperacao
                    };
                    lstAgrupamentoPendenciasTEF.Add(agrupamentoPendenciasTEF);
                }

                // Every pendency is added, including those that joined an existing group, so all
                // of them are finalized together.
                agrupamentoPendenciasTEF.Pendencias.Add(pendenciaTEF);
            }

            foreach (AgrupamentoPendenciasTEF agrupamentoPendenciasTEF in lstAgrupamentoPendenciasTEF)
            {
                // Collects only the non-blank NSUs, so the cashier message lists just the
                // transactions the TEF system numbered.
                List<string> lstNSUs = new List<string>();

                // Opens a transaction set keyed by the origin id and the current time. The
                // pendencies are then loaded into it as transactions to finalize.
                ConjuntoTransacoesAuttar conjuntoTransacoesAuttar = Auttar.IniciarConjuntoTransacoes(agrupamentoPendenciasTEF.IdOperacaoOrigem, DateTime.Now);

                foreach (PendenciaTEF pendenciaTEF in agrupamentoPendenciasTEF.Pendencias)
                {
                    // Each transaction keeps a reference to its pendency, so finalization can
                    // relate it to the stored record.
                    conjuntoTransacoesAuttar.Transacoes.Add(new TransacaoAuttar()
                    {
                        Pendencia = pendenciaTEF,
                        NumeroTransacao = pendenciaTEF.IdentificacaoOperacao,
                        NSU_CTF = pendenciaTEF.NSUSistemaTEF,
                        FuncaoTEFUsada = pendenciaTEF.FuncaoEspecificaTEF
                    });

                    if (!Util.IsNullOrTrimEmpty(pendenciaTEF.NSUSistemaTEF))
                        lstNSUs.Add(pendenciaTEF.NSUSistemaTEF);
                }

                // The group's Confirmar flag decides whether Auttar confirms or cancels every
                // transaction in the set. Nothing further runs unless this call reports success.
                bool finalizouConjuntoTransacoes = Auttar.FinalizarConjuntoTransacoes(conjuntoTransacoesAuttar, agrupamentoPendenciasTEF.Confirmar);

                if (finalizouConjuntoTransacoes)
                {
                    // The last argument is true only for a payment-method-swap group. The group's
                    // payment set is the one captured from its first pendency.
                    finalizarDetalhesConjuntoTransacoesAuttar(conjuntoTransacoesAuttar, agrupamentoPendenciasTEF.PagamentosOperacao, agrupamentoPendenciasTEF.Confirmar, agrupamentoPendenciasTEF.TipoOperacaoOrigem == TiposOperacaoOrigemPendenciaTEF.TrocaFormasPagamento);

                    if (agrupamentoPendenciasTEF.Confirmar)
                    {
                        string mensagem = "Transação TEF efetuada. Favor re-imprimir último cupom.";
                        // Example: NSUs ["111","222"] give "NSU CTF: 111\r\nNSU: 222". Only the
                        // first gets the CTF label.
                        if (!Util.IsNullOrEmpty(lstNSUs))
                        {
                            mensagem += "\r\n\r\nNSU CTF: " + string.Join("\r\nNSU: ", lstNSUs);
                        }

                        Util.GerarLog(TiposLog.GerenciadorTEFAuttar, "Apresentou mensagem: " + mensagem);
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem, TiposMensagem.Advertencia, CacheDados.GerenciadorTEF_Auttar.NomeTela);
                    }
                    else
                    {
                        // A cancelled group asks the cashier to keep the receipt. The dialog is
                        // the variant that closes only with ESC.
                        string mensagem = "Transação não efetuada. Favor reter o Cupom.";
                        Util.GerarLog(TiposLog.GerenciadorTEFAuttar, "Apresentou mensagem: " + mensagem);
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(mensagem, TiposMensagem.Advertencia, CacheDados.GerenciadorTEF_Auttar.NomeTela);
                    }
                }
                else
                {
                    // On failure, finalizarDetalhesConjuntoTransacoesAuttar is not called for this
                    // group, and the error is logged before the dialog is shown.
                    string mensagem = "ATENÇÃO: Não foi possível finalizar a pendência do TEF. Será feita uma nova tentativa quando o sistema for reiniciado.";
                    Util.GerarLog(TiposLog.GerenciadorTEFAuttar, "ERRO: " + mensagem);
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem, TiposMensagem.Erro, CacheDados.GerenciadorTEF_Auttar.NomeTela);
                }
            }
        }

        #endregion

        #region DTEF

        /// <summary>
        /// True as soon as any transaction has a non-blank via 1 or via 2. An empty transaction
        /// list gives false.
        /// </summary>
        public static bool VerificarExistenciaComprovanteAImprimir_DTEF(ConjuntoTransacoesDTEF conjuntoTransacoesDTEF)
        {
            bool retorno = false;

            foreach (TransacaoDTEF transacaoDTEF in conjuntoTransacoesDTEF.Transacoes)
            {
                if (!Util.IsNullOrTrimEmpty(transacaoDTEF.ComprovanteVia1) || !Util.IsNullOrTrimEmpty(transacaoDTEF.ComprovanteVia2))
                {
                    retorno = true;
                    break;
                }
            }

            return retorno;
        }

        /// <summary>
        /// Same check as the DTEF version, for Auttar transactions.
        /// </summary>
        public static bool VerificarExistenciaComprovanteAImprimir_Auttar(ConjuntoTransacoesAuttar conjuntoTransacoesAuttar)
        {
            bool retorno = false;

            foreach (TransacaoAuttar transacaoAuttar in conjuntoTransacoesAuttar.Transacoes)
            {
                if (!Util.IsNullOrTrimEmpty(transacaoAuttar.ComprovanteVia1) || !Util.IsNullOrTrimEmpty(transacaoAuttar.ComprovanteVia2))
                {
                    retorno = true;
                    break;
                }
            }

            return retorno;
        }

        /// <summary>
        /// Prints the DTEF receipts, then finalizes the set: confirmed when printing succeeded,
        /// cancelled otherwise. Returns false without finalizing when the set is null or has
        /// nothing to print.
        /// </summary>
        public static bool TratarImpressaoComprovantesDTEF(ConjuntoTransacoesDTEF conjuntoTransacoesDTEF, bool relatorioGerencial)
        {
            if (conjuntoTransacoesDTEF == null)
                return false;

            if (!VerificarExistenciaComprovanteAImprimir_DTEF(conjuntoTransacoesDTEF))
                return false;

            // Also returns true when no printer is connected or the profile says not to print. The
            // set is then confirmed without any paper output.
            bool terminouImpressao = imprimirComprovantesDTEF(conjuntoTransacoesDTEF, relatorioGerencial);

            bool terminouImpressaoComSucessoOuTransacaoChequeGarantido = terminouImpressao;

            // A failed print is still treated as success when every transaction in the set is
            // already marked Confirmada.
            if (!terminouImpressao)
            {
                terminouImpressaoComSucessoOuTransacaoChequeGarantido = conjuntoTransacoesDTEF.Transacoes.All(t => t.Confirmada);
            }
            // A single guaranteed-check pre-authorization is always confirmed, even if printing
            // failed, and the cashier is asked to reprint the last coupon.
            if (!terminouImpressao && conjuntoTransacoesDTEF.Transacoes != null && conjuntoTransacoesDTEF.Transacoes.Count == 1 && conjuntoTransacoesDTEF.Transacoes[0].FuncaoTEFUsada == FuncoesEspecificasTEF.PreAutorizacaoChequeGarantido)
            {
                terminouImpressaoComSucessoOuTransacaoChequeGarantido = true;

                FinalizarConjuntoTransacoesDTEF(conjuntoTransacoesDTEF, true);

                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Transação TEF efetuada. Favor re-imprimir último cupom.", TiposMensagem.Informacao);
            }
            else
                FinalizarConjuntoTransacoesDTEF(conjuntoTransacoesDTEF, terminouImpressaoComSucessoOuTransacaoChequeGarantido);

            // The caller receives the same flag that was used to confirm or cancel the set.
            return terminouImpressaoComSucessoOuTransacaoChequeGarantido;
        }

        #region ImprimirComprovantes

        /// <summary>
        /// Returns true when every receipt was printed or printing is switched off, and false when
        /// the queue rejected a receipt or the cashier declined a retry on the ECF.
        /// </summary>
        private static bool imprimirComprovantesDTEF(ConjuntoTransacoesDTEF conjuntoTransacoesDTEF, bool relatorioGerencial)
        {
            // Se a impressora não estiver conectada, não imprime.
            if (!Sistema.ExisteImpressoraConectada)
                return true;

            // The profile value is also cast to TiposComprovanteTransacaoTef further down. Its
            // numeric value must therefore match that enum.
            int tipoComprovanteImpressaoTEF = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TipoComprovanteImpressaoTef));
            if (tipoComprovanteImpressaoTEF == Util.GetId(TiposComprovanteTransacaoTef.NaoImprimir))
                return true;

            // Both guillotine settings are read as integers and cast straight to their enums, so
            // the profile must store valid enum values.
            int tipoCorteGuilhotinaInt = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ImpressoraCortaPapel));
            TiposCorteGuilhotina tipoCorte = (TiposCorteGuilhotina)tipoCorteGuilhotinaInt;
            tipoCorteGuilhotinaInt = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PosicaoImpressaoGuilhotina));
            TiposAjustePosicaoCorteGuilhotina tipoAjustePosicaoGuilhotina = (TiposAjustePosicaoCorteGuilhotina)tipoCorteGuilhotinaInt;

            // This flag stays set for the whole print and is cleared on both return paths.
            ControleECF.ImprimindoTEF = true;

            // Queue path: each transaction's vias are merged into one text and sent in a single
            // call, with no retry.
            if (ComunicacaoImpressoraNaoFiscal.UsarFilaImpressaoDocumentos)
            {
                // Impressão dos comprovantes via fila de impressão

                bool cancelouNoMeioDaImpressao = false;
                string comprovante = string.Empty;

                foreach (TransacaoDTEF transacaoDTEF in conjuntoTransacoesDTEF.Transacoes)
                {
                    // Transactions with both vias blank are skipped and never reach the printer.
                    if (Util.IsNullOrTrimEmpty(transacaoDTEF.ComprovanteVia1) && Util.IsNullOrTrimEmpty(transacaoDTEF.ComprovanteVia2))
                        continue;

                    comprovante = string.Empty;

                    // Mutates the transaction. Example: Valor 50.00 with ValorSaque 20.00 becomes
                    // 70.00, so the printed and finalized value includes the withdrawal.
                    if (transacaoDTEF.ValorSaque > 0)
                        transacaoDTEF.Valor = Math.Round(transacaoDTEF.Valor + transacaoDTEF.ValorSaque, 2);

                    for (int iVia = 1; iVia <= 2; iVia++)
                    {
                        string strDadosCupom = null;
                        // iVia is passed by reference, so the called method can move the loop
                        // counter and shorten or skip the remaining vias.
                        strDadosCupom = RetornaTextoViaComprovanteTef(ref iVia, transacaoDTEF.ComprovanteVia1, transacaoDTEF.ComprovanteVia2, (TiposComprovanteTransacaoTef)tipoComprovanteImpressaoTEF, conjuntoTransacoesDTEF.Venda);

                        if (Util.IsNullOrTrimEmpty(strDadosCupom))
                            continue;

                        bool atribuirModeloCorteControleImpressaoGuilhotina = false;
                        int posicaoImpressao = 1;
                        List<string> arrayCupom = new List<string>();

                        // Vias after the first are separated from the one before. Without a
                        // cutter, six blank lines are used. With a cutter, five blank lines come
                        // first and the cut is placed by the profile's position setting.
                        if (iVia > 1)
                        {
                            if (tipoCorte == TiposCorteGuilhotina.SemCorte)
                            {
                                for (int x = 1; x <= 6; x++)
                                    arrayCupom.Add(" ");
                            }
                            else
                            {
                                atribuirModeloCorteControleImpressaoGuilhotina = true;

                                // Positions map to 0, 2 or 3. Any other setting keeps the default
                                // of 1.
                                if (tipoAjustePosicaoGuilhotina == TiposAjustePosicaoCorteGuilhotina.Linha1Inicio)
                                    posicaoImpressao = 0;
                                else if (tipoAjustePosicaoGuilhotina == TiposAjustePosicaoCorteGuilhotina.Linha3Inicio)
                                    posicaoImpressao = 2;
                                else if (tipoAjustePosicaoGuilhotina == TiposAjustePosicaoCorteGuilhotina.Linha4Inicio)
                                    posicaoImpressao = 3;

                                for (int x = 1; x <= 5; x++)
                                    arrayCupom.Add(" ");
                            }
                        }

                        // Line endings are normalized to LF before splitting, so both CRLF and LF
                        // texts split into the same lines.
                        strDadosCupom = strDadosCupom.Replace("\r\n", "\n");
                        arrayCupom.AddRange(strDadosCupom.Split('\n'));
                        string[] linhasCupom = arrayCupom.ToArray();

                        // Lines are re-joined with CRLF one at a time, so the cut tag can be
                        // inserted after a specific line.
                        if (atribuirModeloCorteControleImpressaoGuilhotina)
                        {
                            for (int i = 1; i <= linhasCupom.Length; i++)
                            {
                                if (i > 1)
                                    comprovante += "\r\n";

                                comprovante += linhasCupom[i - 1];

                                if (atribuirModeloCorteControleImpressaoGuilhotina && i >= 3 * (posicaoImpressao + 1))
                                {
                                    if (tipoCorte == TiposCorteGuilhotina.CorteParcial)
                                        comprovante += Util.TagAcionarGuilhotinaCorteParcial;
                                    else if (tipoCorte == TiposCorteGuilhotina.CorteTotal)
                                        comprovante += Util.TagAcionarGuilhotinaCorteTotal;
                                    atribuirModeloCorteControleImpressaoGuilhotina = false;
                                }
                            }
                        }
                        else
                            comprovante += string.Join("\r\n", linhasCupom);
                    }

                    // Both vias of the transaction go in one call, together with the card payment
                    // description and the value, which may include the withdrawal.
                    if (comprovante.Length > 0)
                    {
                        // A rejected receipt stops the remaining transactions and makes the method
                        // return false.
                        if (!ComunicacaoImpressoraNaoFiscal.ImprimirComprovanteCreditoDebito(CacheDados.DescricaoFormaPgtoCartaoECF, transacaoDTEF.Valor, comprovante, true))
                        {
                            cancelouNoMeioDaImpressao = true;
                            break;
                        }
                    }
                }

                // Cleared before returning, so other code no longer sees a TEF print in progress.
                ControleECF.ImprimindoTEF = false;

                return !cancelouNoMeioDaImpressao;
            }
            else
            {
                // Impressão dos comprovantes via ECF

                bool reimprimir = false;
                bool hadError = false;
                bool transacaoAbortada = false;
                bool aberturaCupomRelatorio = false;
                bool aberturaComprovanteCC = false;
                bool successOnCommand;
                HashSet<TransacaoDTEF> transacoesComSaqueSomado = new HashSet<TransacaoDTEF>();

                // ECF path: each pass prints every transaction. On failure the pass repeats,
                // always as a management report.
                do
                {
                    reimprimir = false;
                    hadError = false;
                    transacaoAbortada = false;

                    // Closes whatever document the previous pass left open. A failed close leaves
                    // the flag set, so the next pass tries again.
                    if (aberturaCupomRelatorio)
                    {
                        successOnCommand = ComunicacaoECF.FecharRelatorioGerencial();

                        if (successOnCommand)
                            aberturaCupomRelatorio = false;
                    }
                    else if (aberturaComprovanteCC)
                    {
                        successOnCommand = ComunicacaoECF.FecharComprovanteCreditoDebito();

                        if (successOnCommand)
                            aberturaComprovanteCC = false;
                    }

                    // In report mode all vias go into one management report opened with the TEF
                    // report index. Failing to open it skips straight to the retry prompt.
                    if (!hadError)
                    {
                        if (relatorioGerencial)
                        {
                            successOnCommand = ComunicacaoECF.AbrirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialTEF, "TEF");

                            if (successOnCommand)
                                aberturaCupomRelatorio = true;
                            else
                                hadError = true;
                        }
                    }

                    if (!hadError)
                    {
                        // One-based index, used below to separate transactions inside a shared
                        // report.
                        int atualIndexTransaction = 0;

                        foreach (TransacaoDTEF transacaoDTEF in conjuntoTransacoesDTEF.Transacoes)
                        {
                            atualIndexTransaction += 1;

                            if (Util.IsNullOrTrimEmpty(transacaoDTEF.ComprovanteVia1) && Util.IsNullOrTrimEmpty(transacaoDTEF.ComprovanteVia2))
                                continue;

                            if (transacaoDTEF.ValorSaque > 0 && transacoesComSaqueSomado.Add(transacaoDTEF))
                                transacaoDTEF.Valor = Math.Round(transacaoDTEF.Valor + transacaoDTEF.ValorSaque, 2);

                            // Without a report, each transaction gets its own credit/debit
                            // receipt, with the operation id as COO, the card payment description
                            // and the value.
                            if (!relatorioGerencial)
                            {
                                // When the receipt-type setting equals 1, the short-circuit skips
                                // opening and the result counts as success.
                                successOnCommand = (tipoComprovanteImpressaoTEF == 1 || ComunicacaoECF.AbrirComprovanteCreditoDebito(new AberturaComprovanteCreditoDebito() { Coo = conjuntoTransacoesDTEF.IdentificacaoOperacao, DescricaoFormaPagamento = CacheDados.DescricaoFormaPgtoCartaoECF, Valor = transacaoDTEF.Valor }, false));

                                if (successOnCommand)
                                    aberturaComprovanteCC = true;
                                else
                                {
                                    // An open failure is not shown to the cashier. It forces
                                    // another pass in management report mode.
                                    transacaoAbortada = true;

                                    break;
                                }
                            }

                            for (int iVia = 1; iVia <= 2; iVia++)
                            {
                                string strDadosCupom = null;
                                bool atribuirModeloCorteControleImpressaoGuilhotina = false;
                                int posicaoImpressao = 1;
                                List<string> arrayCupom = new List<string>();
                                string[] linhasCupom;

                                // In report mode the first via of a later transaction is also
                                // separated, because every transaction shares the same report.
                                if (iVia > 1 || (relatorioGerencial && atualIndexTransaction > 1))
                                {
                                    if (tipoCorte == TiposCorteGuilhotina.SemCorte)
                                    {
                                        for (int x = 1; x <= 6; x++)
                                            arrayCupom.Add(" ");
                                    }
                                    else
                                    {
                                        atribuirModeloCorteControleImpressaoGuilhotina = true;

                                        if (tipoAjustePosicaoGuilhotina == TiposAjustePosicaoCorteGuilhotina.Linha1Inicio)
                                            posicaoImpressao = 0;
                                        else if (tipoAjustePosicaoGuilhotina == TiposAjustePosicaoCorteGuilhotina.Linha3Inicio)
                                            posicaoImpressao = 2;
                                        else if (tipoAjustePosicaoGuilhotina == TiposAjustePosicaoCorteGuilhotina.Linha4Inicio)
                                            posicaoImpressao = 3;

                                        for (int x = 1; x <= 5; x++)
                                            arrayCupom.Add(" ");
                                    }
                                }

                                // As in the queue path, the called method can change iVia through
                                // the reference.
                                strDadosCupom = RetornaTextoViaComprovanteTef(ref iVia, transacaoDTEF.ComprovanteVia1, transacaoDTEF.ComprovanteVia2, (TiposComprovanteTransacaoTef)tipoComprovanteImpressaoTEF, conjuntoTransacoesDTEF.Venda);

                                if (Util.IsNullOrTrimEmpty(strDadosCupom))
                                    continue;

                                arrayCupom.AddRange(strDadosCupom.Replace("\r\n", "\n").Split('\n'));
                                linhasCupom = arrayCupom.ToArray();

                                string totalTrechoCupom = string.Empty;
                                int iControleImpressaoGuilhotina = 0;
                                for (int i = 1; i <= linhasCupom.Length; i++)
                                {
                                    if (i > 1)
                                        totalTrechoCupom += "\r\n";

                                    totalTrechoCupom += linhasCupom[i - 1];

                                    // Every full chunk is sent to the open report or receipt. Any
                                    // failure stops the via and, through the checks below, the
                                    // whole pass.
                                    if (i % 3 == 0)
                                    {
                                        iControleImpressaoGuilhotina += 1;

                                        if (relatorioGerencial)
                                            successOnCommand = ComunicacaoECF.ImprimirTextoEmRelatorioGerencial(totalTrechoCupom);
                                        else
                                            successOnCommand = ComunicacaoECF.ImprimirTextoEmComprovanteCreditoDebito(totalTrechoCupom);

                                        if (!successOnCommand)
                                        {
                                            hadError = true;
                                            break;
                                        }

                                        if (atribuirModeloCorteControleImpressaoGuilhotina && iControleImpressaoGuilhotina > posicaoImpressao)
                                        {
                                            ComunicacaoECF.AcionarGuilhotina(tipoCorte == TiposCorteGuilhotina.CorteTotal, false);

                                            atribuirModeloCorteControleImpressaoGuilhotina = false;
                                        }

                                        totalTrechoCupom = string.Empty;
                                    }
                                }

                                if (hadError)
                                    break;

                                // Sends the leftover lines that did not fill a three-line chunk.
                                if (totalTrechoCupom.Length > 0)
                                {
                                    if (relatorioGerencial)
                                        successOnCommand = ComunicacaoECF.ImprimirTextoEmRelatorioGerencial(totalTrechoCupom);
                                    else
                                        successOnCommand = ComunicacaoECF.ImprimirTextoEmComprovanteCreditoDebito(totalTrechoCupom);

                                    if (!successOnCommand)
                                    {
                                        hadError = true;
                                        break;
                                    }
                                }
                            }

                            if (hadError)
                                break;

                            // Each credit/debit receipt is closed right after its vias. A failed
                            // close is treated as a print error.
                            if (!relatorioGerencial)
                            {
                                successOnCommand = ComunicacaoECF.FecharComprovanteCreditoDebito();

                                if (successOnCommand)
                                    aberturaComprovanteCC = false;
                                else
                                {
                                    hadError = true;
                                    break;
                                }
                            }
                        }

                        // Switching to report mode means the next pass reprints every transaction
                        // inside a single management report.
                        if (transacaoAbortada)
                        {
                            reimprimir = true;
                            relatorioGerencial = true;
                        }
                        else
                        {
                            // The report is closed only when the pass was not aborted. A failed
                            // close counts as an error.
                            if (relatorioGerencial)
                            {
                                successOnCommand = ComunicacaoECF.FecharRelatorioGerencial();

                                if (successOnCommand)
                                    aberturaCupomRelatorio = false;
                                else
                                    hadError = true;
                            }
                        }
                    }

                    // On any error the cashier chooses between retrying and giving up. Yes repeats
                    // the pass in report mode, no ends the loop and the method returns false.
                    if (hadError)
                    {
                        string msg = "Houve um problema na impressão do comprovante TEF. Verifique se a impressora está ligada, com papel, e com os cabos conectados corretamente.\r\n\r\nDeseja tentar novamente?";

                        if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(msg, TiposMensagem.Erro))
                        {
                            Util.GerarLog(TiposLog.GerenciadorTEF, "ERRO na impressão do comprovante TEF. Apresentou mensagem: " + msg + " - Usuário respondeu SIM");
                            reimprimir = true;
                            relatorioGerencial = true;
                        }
                        else
                            Util.GerarLog(TiposLog.GerenciadorTEF, "ERRO na impressão do comprovante TEF. Apresentou mensagem: " + msg + " - Usuário respondeu NÃO");
                    }
                } while (reimprimir);

                // Reached after the last pass, whether it succeeded or not.
                ControleECF.ImprimindoTEF = false;

                return !hadError;
            }
        }

        /// <summary>
        /// Text of the receipt via numbered via (1 or 2), as the Auttar and CliSiTef prints pick it. Any other
        /// number gives null, which the callers skip.
        /// </summary>
        private static string RetornaTextoViaComprovanteTef(ref int via, string comprovanteVia1, string comprovanteVia2, TiposComprovanteTransacaoTef tipoComprovante, Data.Venda venda)
        {
            if (via == 1)
                return comprovanteVia1;
            else if (via == 2)
                return comprovanteVia2;
            return null;
        }

        #endregion

        /// <summary>
        /// Finalizes the DTEF set and, only on success, deletes the stored pendencies through
        /// excluirPendenciasDTEF.
        /// </summary>
        public static void ConfirmarConjuntoTransacoesDTEF(ConjuntoTransacoesDTEF conjuntoTransacoesDTEF, bool confirmarTransacoes)
        {
            bool finalizouConjuntoTransacoes = DTEF.FinalizarConjuntoTransacoes(conjuntoTransacoesDTEF, confirmarTransacoes);

            if (finalizouConjuntoTransacoes)
            {
                List<ComandoBD> comandosBDExecutar = new List<ComandoBD>();
                // The command list is passed by reference, so excluirPendenciasDTEF can add
                // commands to it.
                excluirPendenciasDTEF(conjuntoTransacoesDTEF, ref comandosBDExecutar, true);

                // Clearing Pendencia detaches each transaction from its deleted pending record.
                if (conjuntoTransacoesDTEF.Transacoes != null)
                {
                    foreach (TransacaoDTEF transacaoDTEF in conjuntoTransacoesDTEF.Transacoes)
                        transacaoDTEF.Pendencia = null;
                }
            }
        }

        /// <summary>
        /// Confirms or cancels the DTEF set, records the details against the linked payments, and
        /// warns about each cancelled transaction.
        /// </summary>
        public static void FinalizarConjuntoTransacoesDTEF(ConjuntoTransacoesDTEF conjuntoTransacoesDTEF, bool confirmarTransacoes)
        {
            bool finalizouConjuntoTransacoes = DTEF.FinalizarConjuntoTransacoes(conjuntoTransacoesDTEF, confirmarTransacoes);

            if (finalizouConjuntoTransacoes)
            {
                // The last argument is true while a payment-method swap is in progress at the
                // point of sale.
                finalizarDetalhesConjuntoTransacoesDTEF(conjuntoTransacoesDTEF, conjuntoTransacoesDTEF.PagamentosOperacaoVinculada, confirmarTransacoes, PDV.TrocaFormasPgtoAtual != null);

                if (conjuntoTransacoesDTEF.Transacoes != null)
                {
                    foreach (TransacaoDTEF transacaoDTEF in conjuntoTransacoesDTEF.Transacoes)
                        transacaoDTEF.Pendencia = null;
                }
            }
            else
                Util.GerarLog(TiposLog.GerenciadorTEF, "Finalização da transação NÃO foi bem sucedida!");

            // This check runs whether or not finalization succeeded, so a cancel request always
            // produces the warning log.
            if (!confirmarTransacoes)
            {
                foreach (TransacaoDTEF transacaoDTEF in conjuntoTransacoesDTEF.Transacoes)
                {
                    // NSU_DTEF is padded to six digits, for example "123" becomes "000123", and
                    // the value keeps two decimals.
                    string mensagem = string.Format("A T E N Ç Ã O !\r\nA transação TEF mencionada abaixo não foi concluída com sucesso!\r\nFavor reter o cupom.\r\nNSU da Transação: {0}\r\nValor(R$): {1}",
                        transacaoDTEF.NSU_DTEF.PadLeft(6, '0'), transacaoDTEF.Valor.ToString("0.00"));

                    Util.GerarLog(TiposLog.GerenciadorTEF, "Apresentou mensagem: " + mensagem);

                    // The message is always logged, but the cashier sees it only when DTEF undo
                    // mode is NaoAutomatico.
                    if (Sistema.ModoDesfazimentoDTEF == ModoDesfazimentoDTEF.NaoAutomatico)
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(mensagem, TiposMensagem.Advertencia, "TEF");
                }
            }
        }

        #endregion

        #region Auttar

        /// <summary>
        /// Auttar version of the print-then-finalize flow. Unlike the DTEF version, the Confirmada
        /// flags cannot turn a failed print into a confirmation.
        /// </summary>
        public static bool TratarImpressaoComprovantesAuttar(ConjuntoTransacoesAuttar conjuntoTransacoesAuttar, bool relatorioGerencial)
        {
            if (conjuntoTransacoesAuttar == null)
                return false;

            if (!VerificarExistenciaComprovanteAImprimir_Auttar(conjuntoTransacoesAuttar))
                return false;

            bool terminouImpressao = imprimirComprovantesAuttar(conjuntoTransacoesAuttar, relatorioGerencial);

            bool terminouImpressaoComSucessoOuTransacaoChequeGarantido = terminouImpressao;

            // A lone guaranteed-check pre-authorization is confirmed even when printing failed.
            if (!terminouImpressao && conjuntoTransacoesAuttar.Transacoes != null && conjuntoTransacoesAuttar.Transacoes.Count == 1 && conjuntoTransacoesAuttar.Transacoes[0].FuncaoTEFUsada == FuncoesEspecificasTEF.PreAutorizacaoChequeGarantido)
            {
                terminouImpressaoComSucessoOuTransacaoChequeGarantido = true;

                FinalizarConjuntoTransacoesAuttar(conjuntoTransacoesAuttar, true);

                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Transação TEF efetuada. Favor re-imprimir último cupom.", TiposMensagem.Informacao);
            }
            else
                FinalizarConjuntoTransacoesAuttar(conjuntoTransacoesAuttar, terminouImpressaoComSucessoOuTransacaoChequeGarantido);

            return terminouImpressaoComSucessoOuTransacaoChequeGarantido;
        }

        /// <summary>
        /// Confirms or cancels the Auttar set, records the details against the linked payments, and
        /// warns about each cancelled transaction.
        /// </summary>
        public static void FinalizarConjuntoTransacoesAuttar(ConjuntoTransacoesAuttar conjuntoTransacoesAuttar, bool confirmarTransacoes)
        {
            bool finalizouConjuntoTransacoes = Auttar.FinalizarConjuntoTransacoes(conjuntoTransacoesAuttar, confirmarTransacoes);

            if (finalizouConjuntoTransacoes)
            {
                // The swap flag comes from the current point-of-sale state, whereas crash recovery
                // takes it from the group's origin type.
                finalizarDetalhesConjuntoTransacoesAuttar(conjuntoTransacoesAuttar, conjuntoTransacoesAuttar.PagamentosOperacaoVinculada, confirmarTransacoes, PDV.TrocaFormasPgtoAtual != null);

                if (conjuntoTransacoesAuttar.Transacoes != null)
                {
                    foreach (TransacaoAuttar transacaoAuttar in conjuntoTransacoesAuttar.Transacoes)
                        transacaoAuttar.Pendencia = null;
                }
            }
            else
                Util.GerarLog(TiposLog.GerenciadorTEFAuttar, "Finalização da transação NÃO foi bem sucedida!");

            // Runs even when finalization failed, so every cancel request warns the cashier.
            if (!confirmarTransacoes)
            {
                foreach (TransacaoAuttar transacaoAuttar in conjuntoTransacoesAuttar.Transacoes)
                {
                    // NSU_CTF is padded to six digits and the value formatted with two decimals.
                    string mensagem = string.Format("A T E N Ç Ã O !\r\nA transação TEF mencionada abaixo não foi concluída com sucesso!\r\nFavor reter o cupom.\r\nNSU da Transação: {0}\r\nValor(R$): {1}",
                        transacaoAuttar.NSU_CTF.PadLeft(6, '0'), transacaoAuttar.Valor.ToString("0.00"));

                    Util.GerarLog(TiposLog.GerenciadorTEFAuttar, "Apresentou mensagem: " + mensagem);
                    // Unlike the DTEF version, this warning is shown in every mode. The dialog
                    // closes only with ESC.
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(mensagem, TiposMensagem.Advertencia, "TEF");
                }
            }
        }

        #endregion

        #region CliSiTef

        /// <summary>
        /// Same check as the DTEF version, for CliSiTef transactions.
        /// </summary>
        public static bool VerificarExistenciaComprovanteAImprimir_SiTef(ConjuntoTransacoesCliSiTef conjuntoTransacoesCliSiTef)
        {
            bool retorno = false;

            foreach (TransacaoCliSiTef transacaoCliSiTef in conjuntoTransacoesCliSiTef.Transacoes)
            {
                if (!Util.IsNullOrTrimEmpty(transacaoCliSiTef.ComprovanteVia1) || !Util.IsNullOrTrimEmpty(transacaoCliSiTef.ComprovanteVia2))
                {
                    retorno = true;
                    break;
                }
            }

            return retorno;
        }

        /// <summary>
        /// CliSiTef version of the print-then-finalize flow: the set is confirmed when printing
        /// succeeded and cancelled otherwise.
        /// </summary>
        public static bool TratarImpressaoComprovantesCliSiTef(ConjuntoTransacoesCliSiTef conjuntoTransacoesCliSiTef, bool relatorioGerencial)
        {
            if (conjuntoTransacoesCliSiTef == null)
                return false;

            if (!VerificarExistenciaComprovanteAImprimir_SiTef(conjuntoTransacoesCliSiTef))
                return false;

            bool terminouImpressao = imprimirComprovantesCliSiTef(conjuntoTransacoesCliSiTef, relatorioGerencial);

            FinalizarConjuntoTransacoesSiTef(conjuntoTransacoesCliSiTef, terminouImpressao);

            return terminouImpressao;
        }

        /// <summary>
        /// Confirms or cancels the CliSiTef operation, records the details against the linked
        /// payments, and warns about each cancelled transaction.
        /// </summary>
        public static void FinalizarConjuntoTransacoesSiTef(ConjuntoTransacoesCliSiTef conjuntoTransacoesCliSiTef, bool confirmarTransacoes)
        {
            bool finalizouConjuntoTransacoes = CliSiTef.FinalizarTransacao(conjuntoTransacoesCliSiTef, confirmarTransacoes);

            if (finalizouConjuntoTransacoes)
            {
                finalizarDetalhesTransacaoCliSiTef(conjuntoTransacoesCliSiTef.Pendencia, conjuntoTransacoesCliSiTef.PagamentosOperacaoVinculada, confirmarTransacoes, PDV.TrocaFormasPgtoAtual != null);

                conjuntoTransacoesCliSiTef.Pendencia = null;
            }
            else
                Util.GerarLog(TiposLog.CliSiTef, "Finalização da transação NÃO foi bem sucedida!");

            if (!confirmarTransacoes)
            {
                foreach (TransacaoCliSiTef transacaoCliSiTef in conjuntoTransacoesCliSiTef.Transacoes)
                {
                    string mensagem = string.Format("A T E N Ç Ã O !\r\nA transação TEF mencionada abaixo não foi concluída com sucesso!\r\nFavor reter o cupom.\r\nNSU da Transação: {0}\r\nValor(R$): {1}",
                        Convert.ToString(transacaoCliSiTef.NSUSitef).PadLeft(6, '0'), transacaoCliSiTef.Valor.ToString("0.00"));

                    Util.GerarLog(TiposLog.CliSiTef, "Apresentou mensagem: " + mensagem);
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(mensagem, TiposMensagem.Advertencia, "TEF");
                }
            }
        }

        #endregion

        #endregion
    }
}
