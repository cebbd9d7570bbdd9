/*
 * Payment-stage helpers for the point-of-sale class, working mostly on the shared
 * current-operation state (VendaAtual, ReceitaAtual, QuitacaoAtual, TrocaFormasPgtoAtual).
 * Validation methods decide whether a sale may be paid and whether a payment class is accepted,
 * and show the operator a message before each refusal. Cancellation helpers send the request to
 * whichever operation is active, checking the sale first. Finalisation helpers queue database
 * commands and run them in one DAO call, work out net cash received to adjust the register's
 * accounting cash, queue notice e-mails, print a tax report, generate an NFC-e and wait for the
 * cash drawer to close.
 */
namespace Melnorel.RenlaZa.Business
{
    using Gaveta;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Threading;

    public static partial class PDV
    {
        /// <summary>
        /// Queues one notice e-mail that covers all carta-frete payments of the sale. The text
        /// comes from the venda argument, while the PDV number, fiscal document number and start
        /// time are read from VendaAtual.
        /// </summary>
        private static void enviarEmailPagamentosCartaFrete(Data.Venda venda, List<Data.Pagamento> pagamentos)
        {
            // When e-mail sending is not configured, nothing is generated or queued.
            if (!Sistema.EnvioEmailConfigurado)
                return;

            // Only carta-frete payments go into the text. If there are none, the list is empty and
            // the e-mail is still queued.
            var pagamentosCartaFrete = pagamentos.Where(p => p.FormaPagamento.Classe == Data.Enum.ClassesFormaPagamento.AVistaCartaFrete).ToList();
            var textoEmail = Venda.GerarTextoReferentePgtoCartasFretesParaEnvioEmail(venda, pagamentosCartaFrete);
            EnvioEmail.CriarTarefaEnvioEmail(false, "Venda a Prazo", "Aviso de Venda a Prazo (Carta Frete)", true, null, textoEmail, Data.LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.EnderecoEmailDestinoRelatoriosFinalzacoesOperacoes), VendaAtual.DataHoraInicioOperacaoCPU, VendaAtual.Caixa.NumeroPDV, (int)VendaAtual.NumeroDocumentoFiscal, null, null, VendaAtual, Data.Enum.FinalidadesEnvioEmail.AvisoVendaPrazoCartaFrete);
        }

        /// <summary>
        /// Unlike the carta-frete notice, this queues one separate e-mail for each crediário
        /// payment. A sale with two crediário payments produces two tasks, and a sale with none
        /// produces none.
        /// </summary>
        private static void enviarEmailPagamentosCrediario(Data.Venda venda, List<Data.Pagamento> pagamentos)
        {
            if (!Sistema.EnvioEmailConfigurado)
                return;

            var pagamentosCrediario = pagamentos.Where(p => p.FormaPagamento.Classe == Data.Enum.ClassesFormaPagamento.APrazoCrediario).ToList();

            foreach (var pgtoCrediario in pagamentosCrediario)
            {
                var textoEmail = Venda.GerarTextoReferentePgtoCrediarioParaEnvioEmail(venda, pgtoCrediario);
                EnvioEmail.CriarTarefaEnvioEmail(false, "Venda a Prazo", "Aviso de Venda a Prazo (Crediário)", true, null, textoEmail, Data.LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.EnderecoEmailDestinoRelatoriosFinalzacoesOperacoes), VendaAtual.DataHoraInicioOperacaoCPU, VendaAtual.Caixa.NumeroPDV, (int)VendaAtual.NumeroDocumentoFiscal, null, null, VendaAtual, Data.Enum.FinalidadesEnvioEmail.AvisoVendaPrazoCartaFrete);
            }
        }

        /// <summary>
        /// Shows the tax-rate validity alert and then the SAT sale/cancellation alert for the
        /// finished sale.
        /// </summary>
        private static void ExibirMensagensAposFinalizarOperacao(Data.Venda venda)
        {
            AliquotasImpostoTotal.ExibirMensagemAlertaVigencia(venda);
            ComunicacaoSAT.ExibirMensagemAlertaVendaCancelamento(venda);
        }

        /// <summary>
        /// Prints the "De Olho no Imposto" tax message as a separate management report on the
        /// fiscal printer, only when it was not already included in the coupon.
        /// </summary>
        private static void imprimirRelatorioGerencialLeiDeOlhoNoImposto()
        {
            // All conditions must hold: a sale is started, the document is a coupon, the
            // fiscal-printer profile is exactly "s", the message was not yet included and it is
            // not blank. COO 123 prints as "000123", and trailing CR/LF are trimmed so the report
            // does not end with blank lines.
            if (VendaAtual.Iniciada && VendaAtual.TipoDocumentoFiscal == Data.Enum.TiposDocumentoFiscal.Cupom && Data.LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.UtilizarImpressoraFiscal) == "s" && !VendaAtual.JaIncluiuMensagemLeiDeOlhoNoImposto && !Util.IsNullOrTrimEmpty(VendaAtual.MensagemLeiDeOlhoNoImposto))
                ComunicacaoECF.ImprimirRelatorioGerencial(string.Format("Referente ao {0} COO: {1:000000}\r\n{2}", VendaAtual.NomeTipoDocumentoFiscal, VendaAtual.NumeroCOO, VendaAtual.MensagemLeiDeOlhoNoImposto.TrimEnd(new[] { '\r', '\n' })));
        }

        /// <summary>
        /// Returns true only when an NFC-e was produced and not marked as not authorised. On false,
        /// msgErroNFCe holds whatever the generator reported.
        /// </summary>
        private static bool gerarNFCe(out string msgErroNFCe)
        {
            var nfce = NFCe.GerarNFCeNumeroAutomatico(VendaAtual, out msgErroNFCe);

            // With no document produced, VendaAtual.DocumentoFiscal is left unchanged.
            if (nfce == null)
                return false;

            // The document is attached to the sale even when it is then reported as not
            // authorised, so callers still see it on VendaAtual.
            VendaAtual.DocumentoFiscal = nfce;

            return !(nfce.SituacaoAutorizacaoGeracao == Data.Enum.SituacoesAutorizacaoGeracaoNFCe.NaoAutorizada);
        }

        /// <summary>
        /// Cancels every payment of exactly one active operation, checked in this order: started
        /// sale, receipt, settlement, payment-method exchange. If none is active, nothing happens.
        /// </summary>
        private static void cancelarTodosPagamentosOperacaoAtual()
        {
            if (VendaAtual.Iniciada)
            {
                Venda.CancelarPagamentos(VendaAtual);
            }
            else if (ReceitaAtual != null)
            {
                CancelarPagamentos(ReceitaAtual);
            }
            else if (QuitacaoAtual != null)
            {
                CancelarPagamentos(QuitacaoAtual);
            }
            else if (TrocaFormasPgtoAtual != null)
            {
                CancelarPagamentos(TrocaFormasPgtoAtual);
            }
        }

        /// <summary>
        /// Same order as the cancel-all helper, but removes only the most recent payment of the
        /// active operation.
        /// </summary>
        private static void cancelarUltimoPagamentoOperacaoAtual()
        {
            if (VendaAtual.Iniciada)
            {
                Venda.CancelarUltimoPagamento(VendaAtual);
            }
            else if (ReceitaAtual != null)
            {
                CancelarUltimoPagamento(ReceitaAtual);
            }
            else if (QuitacaoAtual != null)
            {
                CancelarUltimoPagamento(QuitacaoAtual);
            }
            else if (TrocaFormasPgtoAtual != null)
            {
                CancelarUltimoPagamento(TrocaFormasPgtoAtual);
            }
        }

        /// <summary>
        /// Saves a finished payment-method exchange: the operation, each change item followed by
        /// its issued cheques, any generated credit (haver), and the register when its accounting
        /// cash changes. All of it goes to DAO in one list.
        /// </summary>
        private static void FinalizarTrocaFormasPagamento(Data.TrocaFormasPagamento trocaFormasPgto)
        {
            var listaBD = new List<ComandoBD>();
            listaBD.Add(new ComandoBD(trocaFormasPgto, TipoComandoBD.InserirOuAtualizar));
            // Each change item is queued before its own cheques, so the item the cheques point to
            // is already in the batch ahead of them.
            foreach (var item in trocaFormasPgto.ItensTroco)
            {
                listaBD.Add(new ComandoBD { TipoComando = TipoComandoBD.InserirOuAtualizar, Objeto = item });

                foreach (var cheque in item.ChequesEmitidos)
                {
                    // The cheque number is normalised to six zero-padded digits, e.g. "42" becomes
                    // "000042". Then the cheque is linked back to its change item before it is
                    // saved.
                    cheque.NumeroCheque = Util.ToInt32(cheque.NumeroCheque).ToString("000000");
                    cheque.ItemTrocoOperacao = item;
                    listaBD.Add(new ComandoBD { TipoComando = TipoComandoBD.InserirOuAtualizar, Objeto = cheque });
                }
            }
            if (trocaFormasPgto.HaverGerado != null)
                listaBD.Add(new ComandoBD(trocaFormasPgto.HaverGerado, TipoComandoBD.InserirOuAtualizar));

            // Atualizar dinheiro contábil, devido ao valor em dinheiro recendo/trocado na operação
            var vlRecebidoDinheiro = ObterValorRecebidoDinheiroLiquido(trocaFormasPgto.Pagamentos, trocaFormasPgto.ItensTroco);
            // A net cash value of zero leaves the register untouched and adds no update command.
            if (vlRecebidoDinheiro != 0)
            {
                // The returned register replaces the operation's reference, so the updated
                // instance is the one queued for saving.
                trocaFormasPgto.Caixa = Caixa.AtualizarDinheiroContabilCaixa(trocaFormasPgto.Caixa, vlRecebidoDinheiro, Caixa.TiposAtualizacaoDinheiroContabilCaixa.Somar);

                listaBD.Add(new ComandoBD(trocaFormasPgto.Caixa, TipoComandoBD.Atualizar));
            }

            DAO.ExecutarComandosTransacionados(listaBD);
        }

        /// <summary>
        /// Stamps the third-party cheque receipt number on the cheque-type change items of one
        /// operation and saves them. Any operation argument may be null, but quitacaoChequeTerceiro
        /// is read directly and must not be.
        /// </summary>
        public static void GravarReciboQuitacaoCheques(Data.Quitacao quitacaoChequeTerceiro, Data.Venda venda, Data.Quitacao quitacao, Data.Receita receita, Data.TrocaFormasPagamento trocaFormasPgto, Data.HaverAdiantamento adiantamento)
        {
            // With no valid receipt id (zero or negative), nothing is changed or saved.
            if (quitacaoChequeTerceiro.IdRecibo <= 0)
                return;

            var valoresBD = new List<ComandoBD>();

            List<Data.ItemTrocoOperacao> itensTroco = null;

            // Only the first operation in this order that has Id > 0 and a non-null change list is
            // used: sale, settlement, receipt, exchange, advance. Operations after it are ignored
            // even if they also qualify.
            if (venda?.Id > 0 && venda.ItensTroco != null)
            {
                // Only change given as cheque is stamped; cash or credit change items are left
                // out.
                itensTroco = venda.ItensTroco.Where(i => i.FormaTroco == Data.Enum.FormasTroco.Cheque).ToList();
            }
            else if (quitacao?.Id > 0 && quitacao.ItensTroco != null)
            {
                itensTroco = quitacao.ItensTroco.Where(i => i.FormaTroco == Data.Enum.FormasTroco.Cheque).ToList();
            }
            else if (receita?.Id > 0 && receita.ItensTroco != null)
            {
                itensTroco = receita.ItensTroco.Where(i => i.FormaTroco == Data.Enum.FormasTroco.Cheque).ToList();
            }
            else if (trocaFormasPgto?.Id > 0 && trocaFormasPgto.ItensTroco != null)
            {
                itensTroco = trocaFormasPgto.ItensTroco.Where(i => i.FormaTroco == Data.Enum.FormasTroco.Cheque).ToList();
            }
            else if (adiantamento?.Id > 0 && adiantamento.ItensTroco != null)
            {
                itensTroco = adiantamento.ItensTroco.Where(i => i.FormaTroco == Data.Enum.FormasTroco.Cheque).ToList();
            }

            // If no operation qualified, or it had no cheque change, nothing is written.
            if (itensTroco == null || itensTroco.Count == 0)
                return;

            foreach (var itemTroco in itensTroco)
            {
                itemTroco.NumeroComprovante = quitacaoChequeTerceiro.IdRecibo;

                valoresBD.Add(new ComandoBD { Objeto = itemTroco, TipoComando = TipoComandoBD.InserirOuAtualizar });
            }

            if (valoresBD.Count > 0)
                DAO.ExecutarComandosTransacionados(valoresBD);
        }

        /// <summary>
        /// True when at least one payment is a term note (a prazo nota). The list and each
        /// payment's FormaPagamento must not be null.
        /// </summary>
        public static bool ContemPagamentoNotaPrazo(List<Data.Pagamento> pagamentos)
        {
            return pagamentos.Where(p => p.FormaPagamento.Classe == Data.Enum.ClassesFormaPagamento.APrazoNota).Count() > 0;
        }

        public static bool ContemPagamentoCartaFrete(List<Data.Pagamento> pagamentos)
        {
            return pagamentos.Any(p => p.FormaPagamento.Classe == Data.Enum.ClassesFormaPagamento.AVistaCartaFrete);
        }

        public static bool ContemPagamentoCrediario(List<Data.Pagamento> pagamentos)
        {
            return pagamentos.Any(p => p.FormaPagamento.Classe == Data.Enum.ClassesFormaPagamento.APrazoCrediario);
        }

        /// <summary>
        /// Net cash that stays in the register: cash payments minus the change given back. If the
        /// operation has change items, only those of type cash or credit (haver) are subtracted. If
        /// it has none, each payment's own ValorTroco is subtracted instead, of any payment class.
        /// Every step is rounded to 2 decimals.
        /// </summary>
        public static double ObterValorRecebidoDinheiroLiquido(Iesi.Collections.Generic.ISet<Data.Pagamento> pagamentos, Iesi.Collections.Generic.ISet<Data.ItemTrocoOperacao> itensTrocoOperacao)
        {
            double valorTotalLiquido = 0;

            if (!Util.IsNullOrEmpty(pagamentos))
            {
                foreach (var pagamento in pagamentos)
                {
                    if (pagamento.FormaPagamento.Classe == Data.Enum.ClassesFormaPagamento.Dinheiro)
                    {
                        valorTotalLiquido = Math.Round(valorTotalLiquido + pagamento.Valor, 2);
                    }

                    // This runs only when there are no change items, so the two ways of
                    // subtracting change never both apply. Example: one cash payment of 100 with
                    // ValorTroco 20 gives 80.
                    if (Util.IsNullOrEmpty(itensTrocoOperacao) && pagamento.ValorTroco > 0)
                    {
                        valorTotalLiquido = Math.Round(valorTotalLiquido - pagamento.ValorTroco, 2);
                    }
                }
            }

            if (!Util.IsNullOrEmpty(itensTrocoOperacao))
            {
                double totalValorTrocoDinheiroHaver = 0;

                foreach (var itemTrocoOperacao in itensTrocoOperacao)
                {
                    // Cheque change is not subtracted. Example: cash 100 with change items cash
                    // 15, haver 5 and cheque 10 gives 100 - 20 = 80.
                    if (itemTrocoOperacao.FormaTroco == Data.Enum.FormasTroco.Dinheiro || itemTrocoOperacao.FormaTroco == Data.Enum.FormasTroco.Haver)
                    {
                        totalValorTrocoDinheiroHaver = Math.Round(totalValorTrocoDinheiroHaver + itemTrocoOperacao.Valor, 2);
                    }
                }

                valorTotalLiquido = Math.Round(valorTotalLiquido - totalValorTrocoDinheiroHaver, 2);
            }

            return valorTotalLiquido;
        }

        /// <summary>
        /// Sum of change given as credit (haver), rounded to 2 decimals at each step. It is 0 for a
        /// null or empty set.
        /// </summary>
        public static double ObterValorTrocoHaver(Iesi.Collections.Generic.ISet<Data.ItemTrocoOperacao> itensTrocoOperacao)
        {
            double totalValorHaver = 0;

            if (!Util.IsNullOrEmpty(itensTrocoOperacao))
            {
                foreach (var itemTrocoOperacao in itensTrocoOperacao)
                {
                    if (itemTrocoOperacao.FormaTroco == Data.Enum.FormasTroco.Haver)
                    {
                        totalValorHaver = Math.Round(totalValorHaver + itemTrocoOperacao.Valor, 2);
                    }
                }
            }

            return totalValorHaver;
        }

        /// <summary>
        /// Blocks the calling thread until the drawer reports closed, polling about every 2 seconds
        /// (10 sleeps of 200 ms). The waiting message is shown only on the first open reading.
        /// </summary>
        private static void aguardarFechamentoGaveta()
        {
            bool gavetaFechada = false;
            bool primeira = true;

            do
            {
                // A failed or unreadable status counts as closed, so the loop ends instead of
                // waiting forever on a faulty drawer.
                gavetaFechada = !verificarGavetaAberta();

                if (!gavetaFechada)
                {
                    if (primeira)
                    {
                        primeira = false;
                        Data.CacheDados.ComunicacaoUsuario.ExibirMensagemTela("Aguardando fechamento da gaveta...", Data.Interfaces.TiposMensagemTela.Informacao, false);
                    }
                    for (int i = 0; i < 10; i++)
                    {
                        System.Threading.Thread.Sleep(200);
                    }
                }
            }
            while (!gavetaFechada);
        }

        /// <summary>
        /// Returns true only when the status call succeeds and its result casts to the Aberta
        /// drawer status. A failed call, a null result or a failed cast all give false.
        /// </summary>
        private static bool verificarGavetaAberta()
        {
            var retFunc = gaveta.VerificarStatus();

            if (!retFunc.Sucesso || retFunc.Resultado == null)
                return false;

            bool gavetaAberta = false;

            try
            {
                gavetaAberta = (Data.Enum.TiposStatusGaveta)retFunc.Resultado == Data.Enum.TiposStatusGaveta.Aberta;
            }
            catch
            {
                gavetaAberta = false;
            }
            return gavetaAberta;
        }

        /// <summary>
        /// Checks, in order, whether the current sale may go to payment. On the PDA app, or with no
        /// sale started, it refuses without a message. The other refusals show a message first.
        /// </summary>
        public static bool PermitirPagamentoVenda()
        {
            if (Data.CacheDados.ExecutandoAplicativoPDA)
                return false;

            if (!VendaAtual.Iniciada)
                return false;

            // A zero or negative balance means there is nothing valid to pay.
            if (VendaAtual.SaldoAPagar <= 0)
            {
                Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Essa venda não possui nenhum item válido\r\nInclua algum item antes de efetuar o pagamento, ou cancele a venda");
                return false;
            }

            // For NF-e sales of 10,000 or more, either a registered or a walk-in customer must
            // already be set. The operator must restart the sale, because the customer cannot be
            // added here.
            if (DocumentoFiscal.TipoDocumentoFiscalAtual == Data.Enum.TiposDocumentoFiscal.NFe
                && VendaAtual.ValorTotalLiquido >= 10000
                && VendaAtual.Cliente == null && VendaAtual.ClienteAvulso == null)
            {
                Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("É obrigatório identificar o consumidor em vendas com valor maior ou igual a R$ 10.000,00.\r\n\r\nPor favor, cancele a venda e inicie novamente, identificando o cliente no início da operação.", Data.Enum.TiposMensagem.Erro);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Decides whether the given payment class may be used now. The sale rules run only while a
        /// sale is started, and the first failing rule shows its message and returns false. The
        /// global per-client permission check runs last, for any operation.
        /// </summary>
        public static bool PermitirFormaPagamentoOperacao(Data.Enum.ClassesFormaPagamento classeFormaPgto)
        {
            if (VendaAtual.Iniciada)
            {
                if (!PermitirPagamentoVenda())
                    return false;

                // Term note and crediário are refused when the sale blocks term credit.
                if (VendaAtual.BloquearPagamentoCreditoPrazo)
                {
                    if (classeFormaPgto == Data.Enum.ClassesFormaPagamento.APrazoNota
                        || classeFormaPgto == Data.Enum.ClassesFormaPagamento.APrazoCrediario)
                    {
                        Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("O pagamento com {0} não está autorizado para esta venda.", Util.GetDescription(classeFormaPgto)), Data.Enum.TiposMensagem.Erro);
                        return false;
                    }
                }

                if (VendaAtual.BloquearPagamentoCreditoCheque && (classeFormaPgto == Data.Enum.ClassesFormaPagamento.Cheque))
                {
                    Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O pagamento com cheque não está autorizado para esta venda", Data.Enum.TiposMensagem.Erro);
                    return false;
                }

                // Without the global per-client parameter, the restriction comes from the
                // customer's own parameter. The special-price customer is preferred, falling back
                // to the sale customer when it is a Data.Cliente with a positive Id.
                if (!Sistema.ExisteParametroFormasPagamentoPermitidasPorCliente)
                {
                    var cliente = VendaAtual.ClientePrecoEspecial;

                    if (cliente == null || cliente.Id <= 0)
                        cliente = VendaAtual.Cliente as Data.Cliente;

                    if (cliente != null && cliente.Id > 0)
                    {
                        int formasPagamentoReceberDoCliente = Util.ToInt32(cliente.LerParametro(Data.Enum.TiposParametroSistema.Cliente.formasPagamentoReceberDoCliente));
                        if (formasPagamentoReceberDoCliente > (int)Data.Enum.FormasPagamentoReceberDoCliente.Todos)
                        {
                            if (formasPagamentoReceberDoCliente == (int)Data.Enum.FormasPagamentoReceberDoCliente.SomenteDinheiro
                                && (classeFormaPgto != Data.Enum.ClassesFormaPagamento.Dinheiro))
                            {
                                Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("{0} - {1}\r\n\r\nEsse cliente não permite a utilização desta forma de pagamento.\r\nSerá aceito apenas pagamento em Dinheiro.", cliente.Codigo, cliente.Nome), Data.Enum.TiposMensagem.Informacao);
                                return false;
                            }
                            else if (formasPagamentoReceberDoCliente == (int)Data.Enum.FormasPagamentoReceberDoCliente.SomenteCheque
                                && (classeFormaPgto != Data.Enum.ClassesFormaPagamento.Cheque))
                            {
                                Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("{0} - {1}\r\n\r\nEsse cliente não permite a utilização desta forma de pagamento.\r\nSerá aceito apenas pagamento em Cheque.", cliente.Codigo, cliente.Nome), Data.Enum.TiposMensagem.Informacao);
                                return false;
                            }
                            else if (formasPagamentoReceberDoCliente == (int)Data.Enum.FormasPagamentoReceberDoCliente.SomenteCartao
                                && (classeFormaPgto != Data.Enum.ClassesFormaPagamento.CartaoCredito
                                && classeFormaPgto != Data.Enum.ClassesFormaPagamento.CartaoDebito))
                            {
                                Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("{0} - {1}\r\n\r\nEsse cliente não permite a utilização desta forma de pagamento.\r\nSerá aceito apenas pagamento em Cartão de Crédito ou Débito.", cliente.Codigo, cliente.Nome), Data.Enum.TiposMensagem.Informacao);
                                return false;
                            }
                        }
                    }
                }

                // This outer test only avoids scanning the items when neither refuelling time rule
                // could refuse this payment class. The inner checks repeat the conditions one by
                // one.
                if (((Sistema.TempoAposAbastecimentoPendenteParaPermitirApenasPagamentoEmDinheiro > 0 && classeFormaPgto != Data.Enum.ClassesFormaPagamento.Dinheiro)
                    || (Sistema.TempoAposAbastecimentoPendenteParaImpedirPagamentoComNotaAPrazo > 0
                    && (classeFormaPgto == Data.Enum.ClassesFormaPagamento.APrazoNota || classeFormaPgto == Data.Enum.ClassesFormaPagamento.AVistaCartaFrete || classeFormaPgto == Data.Enum.ClassesFormaPagamento.APrazoCrediario))))
                {
                    Data.AbastecimentoAutomacao abastecimentoMaisAntigo = null;

                    DateTime agora = DateTime.Now;

                    foreach (Data.ItemVenda item in VendaAtual.Itens)
                    {
                        // Only normal (not cancelled) items with a saved automation refuelling (Id
                        // > 0) count. The oldest one sets the elapsed time.
                        if (item.Situacao == Data.Enum.SituacoesItemVenda.Normal && item.AbastecimentoAutomacao != null && item.AbastecimentoAutomacao.Id > 0)
                        {
                            if (abastecimentoMaisAntigo == null || item.AbastecimentoAutomacao.DataHora < abastecimentoMaisAntigo.DataHora)
                                abastecimentoMaisAntigo = item.AbastecimentoAutomacao;
                        }
                    }

                    if (abastecimentoMaisAntigo != null)
                    {
                        TimeSpan diferencaMinutosAbastecimentoMaisAntigo = agora.Subtract(abastecimentoMaisAntigo.DataHora);

                        // The limit is strict. With a 30-minute limit and the oldest refuelling at
                        // 10:00, a non-cash payment at 10:45 (45 > 30) is refused, but exactly 30
                        // minutes is allowed. The message adds "s" for limits above 1.
                        if (Sistema.TempoAposAbastecimentoPendenteParaPermitirApenasPagamentoEmDinheiro > 0 && classeFormaPgto != Data.Enum.ClassesFormaPagamento.Dinheiro && diferencaMinutosAbastecimentoMaisAntigo.TotalMinutes > Sistema.TempoAposAbastecimentoPendenteParaPermitirApenasPagamentoEmDinheiro)
                        {
                            Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("Esta venda contém ao menos um abastecimento que ocorreu há mais de {0} minuto{1}.\r\nDe acordo com a configuração do sistema, esta venda pode ser paga apenas em Dinheiro.\r\n\r\n{2}", Sistema.TempoAposAbastecimentoPendenteParaPermitirApenasPagamentoEmDinheiro, Sistema.TempoAposAbastecimentoPendenteParaPermitirApenasPagamentoEmDinheiro > 1 ? "s" : string.Empty, abastecimentoMaisAntigo.ObterDescricao()), Data.Enum.TiposMensagem.Informacao);
                            return false;
                        }

                        // The second rule refuses term note, carta-frete and crediário once the
                        // oldest refuelling is older than its own limit. The same strict
                        // comparison applies.
                        if (Sistema.TempoAposAbastecimentoPendenteParaImpedirPagamentoComNotaAPrazo > 0)
                        {
                            if (classeFormaPgto == Data.Enum.ClassesFormaPagamento.APrazoNota || classeFormaPgto == Data.Enum.ClassesFormaPagamento.AVistaCartaFrete || classeFormaPgto == Data.Enum.ClassesFormaPagamento.APrazoCrediario)
                            {
                                if (diferencaMinutosAbastecimentoMaisAntigo.TotalMinutes > Sistema.TempoAposAbastecimentoPendenteParaImpedirPagamentoComNotaAPrazo)
                                {
                                    Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("Esta venda contém ao menos um abastecimento que ocorreu há mais de {0} minuto{1}.\r\nDe acordo com a configuração do sistema, esta venda não pode ser paga com {2}.\r\n\r\n{3}", Sistema.TempoAposAbastecimentoPendenteParaImpedirPagamentoComNotaAPrazo, Sistema.TempoAposAbastecimentoPendenteParaImpedirPagamentoComNotaAPrazo > 1 ? "s" : string.Empty, Util.GetDescription(classeFormaPgto), abastecimentoMaisAntigo.ObterDescricao()), Data.Enum.TiposMensagem.Informacao);
                                    return false;
                                }
                            }
                        }
                    }
                }

                var mensagemErroBloqueioPagamento = string.Empty;

                // Last sale rule: the attendant's blocked payment methods. The message comes from
                // the check itself.
                if (VerificarFormaPagamentoBloqueadaPorAtendente(classeFormaPgto, out mensagemErroBloqueioPagamento))
                {
                    Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemErroBloqueioPagamento, Data.Enum.TiposMensagem.Erro);
                    return false;
                }
            }

            // With the global per-client parameter, the client-permission check runs even for
            // operations that are not sales. It shows any message itself.
            if (Sistema.ExisteParametroFormasPagamentoPermitidasPorCliente)
            {
                if (!Cliente.ValidarPermissaoUtilizacaoFormaPagamento(classeFormaPgto))
                    return false;
            }

            return true;
        }
    }
}
