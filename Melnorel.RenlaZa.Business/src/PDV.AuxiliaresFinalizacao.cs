/*
 * Runs the checkout steps of the shared PDV state for the current sale (VendaAtual) and for the
 * other open operations (receita, quitação and payment-method exchange). Before payment,
 * PermitirPagamentoVenda decides whether paying may start. The promotion prompt stores a validated
 * CPF/CNPJ on the sale. Later steps issue the NFC-e, print the tax-transparency report, queue
 * credit-sale e-mails and wait for the drawer to close. The cancel methods act on whichever
 * operation is active. FinalizarTrocaFormasPagamento commits an exchange, its change items,
 * cheques, generated haver and cash-drawer total in one transaction, using
 * ObterValorRecebidoDinheiroLiquido for the net cash.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.Gaveta;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{

    public static partial class PDV
    {
        /// <summary>
        /// Public entry point for SmartPOS callers; it only forwards to the private prompt below.
        /// </summary>
        public static void InserirCpfCnpjPromocaoNaVendaSmartPos(Data.Venda vendaAtual)
        {
            InserirCpfCnpjPromocaoNaVenda(vendaAtual);
        }
        private static void InserirCpfCnpjPromocaoNaVenda(Data.Venda vendaAtual)
        {
            // The profile value is upper-cased here and again on the next line, so "s" and "S"
            // both turn the promotion prompt on.
            var perguntarSeTemCpfEmPromocaoDaRede = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PROMOCAO_REDE_PARTICIPANTE).ToUpper();
            var ativoPromocaoRedeParticipante = perguntarSeTemCpfEmPromocaoDaRede.ToUpper() == "s".ToUpper();

            if (ativoPromocaoRedeParticipante)
            {
                bool cpf_cnpj_invalido = false;
                string cpf_cnpj = null;
                do
                {
                    // Repeated on every pass, so after an invalid entry the prompt shows the
                    // sale's consumer document again when the sale has one; the wrongly typed
                    // value is offered back only when the sale has none.
                    if(!vendaAtual.CPF_CNPJ_Consumidor.IsNullOrEmpty()) cpf_cnpj = vendaAtual.CPF_CNPJ_Consumidor;

                    RetornoComunicacaoUsuario retornoComunicacaoUsuario = ComunicacaoUsuario.SolicitarEntradaDadoNumerico("Identificação do Cliente", "Insira o CPF ou CNPJ para participar da promoção", false, 0, 0, null, null, 14, true, false, string.IsNullOrEmpty(cpf_cnpj) ? null : cpf_cnpj, true);
                    // Clears the status line the PAA app may still be showing after the input
                    // dialog.
                    if (CacheDados.ExecutandoAplicativoPAA) CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento(string.Empty);

                    if (retornoComunicacaoUsuario.Resultado == TiposRetornoComunicacaoUsuario.Confirmado)
                    {
                        cpf_cnpj = retornoComunicacaoUsuario.Conteudo.ToString();

                        // A value is accepted if it passes either the CPF or the CNPJ check, so
                        // one field serves both document kinds.
                        bool cpf_cnpj_ok = cpf_cnpj.CPFValido() || cpf_cnpj.CNPJValido();
                        if (cpf_cnpj_ok)
                        {
                            cpf_cnpj_invalido = false;
                            // Only a valid number reaches the sale, and it is saved at once, so
                            // the promotion document persists even if the sale is later abandoned.
                            vendaAtual.NumCpfCnpjPromocao = cpf_cnpj;
                            DAO.Salvar(vendaAtual);
                        }
                        else
                        {
                            cpf_cnpj_invalido = true;
                            ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível validar o nº do documento digitado." + Environment.NewLine + "Por favor, tente novamente.", TiposMensagem.Erro);
                        }
                    }
                    else
                        cpf_cnpj_invalido = false;     // Neste caso sai do do/while
                }
                while (cpf_cnpj_invalido);
            }
        }

        /// <summary>
        /// Queues a single e-mail covering every carta-frete payment of the sale, sent to the
        /// address held in the EMAIL_VENDA_PRAZO profile.
        /// </summary>
        private static void enviarEmailPagamentosCartaFrete(Data.Venda venda, List<Data.Pagamento> pagamentos)
        {
            // Without e-mail configured nothing is built or queued, and the method returns without
            // error.
            if (!Sistema.EnvioEmailConfigurado) return;

            List<Data.Pagamento> pagamentosCartaFrete = pagamentos.Where(p => p.FormaPagamento.Classe == ClassesFormaPagamento.CartaFrete).ToList();

            string corpoTexto = Venda.GerarTextoReferentePgtoCartasFretesParaEnvioEmail(venda, pagamentosCartaFrete);

            // Date, PDV number and fiscal document number are taken from VendaAtual, not from the
            // venda parameter.
            EnvioEmail.CriarTarefaEnvioEmail(false, "Venda a Prazo", "Aviso de Venda a Prazo (Carta Frete)", true, null, corpoTexto, LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.EMAIL_VENDA_PRAZO), VendaAtual.DataHoraInicioOperacaoCPU, VendaAtual.Caixa.NumeroPDV, (int)VendaAtual.NumeroDocumentoFiscal, null, null, VendaAtual, FinalidadesEnvioEmail.AVISO_VENDA_PRAZO_CARTA_FRETE, false);

        }

        /// <summary>
        /// Unlike the carta-frete notice, this queues one task per crediário payment. With two such
        /// payments, two separate e-mails are created.
        /// </summary>
        private static void enviarEmailPagamentosCrediario(Data.Venda venda, List<Data.Pagamento> pagamentos)
        {
            if (!Sistema.EnvioEmailConfigurado) return;

            IList<Data.Pagamento> pagamentosCrediario = pagamentos.Where(p => p.FormaPagamento.Classe == ClassesFormaPagamento.Crediario).ToList();

            // Precisa criar um e-mail por pagamento de crediário, pois pode haver parcelamentos
            foreach (Data.Pagamento p in pagamentosCrediario)
            {
                string corpoTexto = Venda.GerarTextoReferentePgtoCrediarioParaEnvioEmail(venda, p);

                EnvioEmail.CriarTarefaEnvioEmail(false, "Venda a Prazo", "Aviso de Venda a Prazo (Crediário)", true, null, corpoTexto, LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.EMAIL_VENDA_PRAZO), VendaAtual.DataHoraInicioOperacaoCPU, VendaAtual.Caixa.NumeroPDV, (int)VendaAtual.NumeroDocumentoFiscal, null, null, VendaAtual, FinalidadesEnvioEmail.AVISO_VENDA_PRAZO_CARTA_FRETE, false);
            }

        }

        /// <summary>
        /// Order matters to the operator: the SAT alert for the sale or cancellation is shown
        /// first, then the SEFAZ message for the NFC-e.
        /// </summary>
        private static void ExibirMensagensAposFinalizarOperacao(Data.Venda venda)
        {
            ComunicacaoSAT.ExibirMensagemAlertaVendaCancelamento(venda);
            NFCe.ExibirMensagemSEFAZ(venda);
        }

        /// <summary>
        /// Prints the tax-transparency text as a management report, only for a started CUPOM_FISCAL
        /// sale whose message has not yet been included and is not blank.
        /// </summary>
        private static void imprimirRelatorioGerencialLeiDeOlhoNoImposto()
        {
            if (VendaAtual.Iniciada)
            {
                if (VendaAtual.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscal)
                {
                    // This check is case-sensitive and matches only a lowercase "s", unlike the
                    // promotion flag above.
                    if (LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.LEI_DE_OLHO_NO_IMPOSTO).Equals("s"))
                    {
                        if (!VendaAtual.JaIncluiuMensagemLeiDeOlhoNoImposto)
                        {
                            if (!VendaAtual.MensagemLeiDeOlhoNoImposto.IsNullOrTrimEmpty())
                            {
                                // COO is zero-padded to six digits, so COO 42 prints as "000042".
                                // Trailing CR/LF are trimmed so the report does not end with blank
                                // lines.
                                string cabecalhoRelatorioGerencial = string.Format("Referente ao {0} COO: {1:000000}" + Environment.NewLine + "{2}", VendaAtual.NomeTipoDocumentoFiscal, VendaAtual.NumeroCOO, VendaAtual.MensagemLeiDeOlhoNoImposto.TrimEnd(new char[] { '\r', '\n' } ));
                                ComunicacaoECF.ImprimirRelatorioGerencial(cabecalhoRelatorioGerencial);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Public SmartPOS wrapper; callers get the same result and error message as gerarNFCe.
        /// </summary>
        public static bool gerarNFCeSmartPos(out string msgErroNFCe)
        {
            return gerarNFCe(out msgErroNFCe);
        }
        /// <summary>
        /// Returns true only when a note was produced and not rejected. msgErroNFCe carries the
        /// generator's reason, or a fixed text when an exception occurs.
        /// </summary>
        private static bool gerarNFCe(out string msgErroNFCe)
        {
            Data.NFCe notaFiscalConsumidorEletronica = null;
            try
            {
                // Assigned first so the out parameter is set on every path, including the null
                // return.
                msgErroNFCe = string.Empty;

                // The MID-e generator is used when configured; otherwise numbering is automatic
                // through the Daruma generator. Only the MID-e path writes SmartPOS log lines.
                if (Sistema.EmitirNFCePeloMIDe)
                {
                    if (CacheDados.ExecutandoAplicativoPOSWiFi) CacheDados.gravaLogSmartPos($"NFCE - MID-e");
                    notaFiscalConsumidorEletronica = NFCe.GerarNFCe_MIDe(VendaAtual, out msgErroNFCe);
                    if (CacheDados.ExecutandoAplicativoPOSWiFi)
                    {
                        if (notaFiscalConsumidorEletronica != null && notaFiscalConsumidorEletronica.SituacaoAutorizacaoGeracao != SituacoesAutorizacaoGeracaoNFCe.Rejeitada)
                            CacheDados.gravaLogSmartPos($"NFCE - MID-e Gerada");
                        else
                            CacheDados.gravaLogSmartPos($"NFC-e foi rejeitada. Motivo: {msgErroNFCe}");
                    }
                }
                else
                {
                    notaFiscalConsumidorEletronica = NFCe.GerarNFCeNumeroAutomatico(VendaAtual, out msgErroNFCe);
                }

                // A null note means generation failed outright; DocumentoFiscal is left untouched
                // in that case.
                if (notaFiscalConsumidorEletronica == null)
                    return false;

                // A rejected note is still attached to the sale before false is returned, so
                // callers can inspect its situation.
                VendaAtual.DocumentoFiscal = notaFiscalConsumidorEletronica;

                return notaFiscalConsumidorEletronica.SituacaoAutorizacaoGeracao != SituacoesAutorizacaoGeracaoNFCe.Rejeitada;
            }
            catch (Exception ex)
            {
                if (CacheDados.ExecutandoAplicativoPOSWiFi) CacheDados.gravaLogSmartPos($"Erro ao gerar NFCe: {ex.Message}");
                msgErroNFCe = "Erro ao gerar NFCe";
                return false;
            }
        }

        /// <summary>
        /// Public SmartPOS wrapper for cancelling every payment of the active operation.
        /// </summary>
        public static void cancelarTodosPagamentosOperacaoAtualSmartPos()
        {
            cancelarTodosPagamentosOperacaoAtual();
        }
        /// <summary>
        /// Checks operations in a fixed priority: a started sale, then receita, quitação and
        /// exchange. Only the first match is cancelled, and nothing happens when none is active.
        /// </summary>
        private static void cancelarTodosPagamentosOperacaoAtual()
        {
            if (VendaAtual.Iniciada)
                Venda.CancelarPagamentos(VendaAtual);
            else if (ReceitaAtual != null)
                CancelarPagamentos(ReceitaAtual);
            else if (QuitacaoAtual != null)
                CancelarPagamentos(QuitacaoAtual);
            else if (TrocaFormasPgtoAtual != null)
                CancelarPagamentos(TrocaFormasPgtoAtual);
        }

        /// <summary>
        /// Public SmartPOS wrapper for removing only the last payment.
        /// </summary>
        public static void cancelarUltimoPagamentoOperacaoAtualSmartPos()
        {
            cancelarUltimoPagamentoOperacaoAtual();
        }
        /// <summary>
        /// Same priority as the cancel-all method, but only the most recent payment of the chosen
        /// operation is undone.
        /// </summary>
        private static void cancelarUltimoPagamentoOperacaoAtual()
        {
            if (VendaAtual.Iniciada)
                Venda.CancelarUltimoPagamento(VendaAtual);
            else if (ReceitaAtual != null)
                CancelarUltimoPagamento(ReceitaAtual);
            else if (QuitacaoAtual != null)
                CancelarUltimoPagamento(QuitacaoAtual);
            else if (TrocaFormasPgtoAtual != null)
                CancelarUltimoPagamento(TrocaFormasPgtoAtual);

        }

        /// <summary>
        /// Builds every save and update as a ComandoBD list and runs them in one transaction, so
        /// the exchange, its change items, cheques, haver and cash total are stored together or not
        /// at all.
        /// </summary>
        private static void FinalizarTrocaFormasPagamento(Data.TrocaFormasPagamento trocaFormasPgto)
        {
            var comandos = new List<ComandoBD>();

            //Somente a atualização do UsuarioUltimaAlteracao será passado como parâmetro
            comandos.Add(new ComandoBD(trocaFormasPgto, TipoComandoBD.Salvar));

            foreach (var iTroco in trocaFormasPgto.ItensTroco)
            {
                //Somente a atualização do UsuarioUltimaAlteracao será passado como parâmetro
                comandos.Add(new ComandoBD { TipoComando = TipoComandoBD.Salvar, Objeto = iTroco });

                foreach (var chequeEmitido in iTroco.ChequesEmitidos)
                {
                    //Com o zero a esquerda, se dá tratamento para busca de cheques sem ter que comparar com blocos de 6 caracteres testes na base nhibernate
                    chequeEmitido.NumeroCheque = Util.ToInt32(chequeEmitido.NumeroCheque).ToString("000000");
                    chequeEmitido.ItemTrocoOperacao = iTroco;

                    comandos.Add(new ComandoBD { TipoComando = TipoComandoBD.Salvar, Objeto = chequeEmitido });
                }
            }

            // A haver is only saved when the exchange generated one.
            if (trocaFormasPgto.HaverGerado != null)
                comandos.Add(new ComandoBD(trocaFormasPgto.HaverGerado, TipoComandoBD.Salvar));


            //Atualizar o dinheiro em espécie no caixa com os valores recebidos dos pagamentos - valores de troco devolvido no dinheiro e troco com dinheiro.
            double valorRecebidoDinheiroLiquido = ObterValorRecebidoDinheiroLiquido(trocaFormasPgto.Pagamentos, trocaFormasPgto.ItensTroco);
            // The drawer's accounting cash is touched only when the net cash moved. For example,
            // R$ 50 received in cash with R$ 7.50 returned in cash adds R$ 42.50; a zero result
            // adds no command.
            if (valorRecebidoDinheiroLiquido != 0)
            {
                trocaFormasPgto.Caixa = Caixa.AtualizarDinheiroContabilCaixa(trocaFormasPgto.Caixa, valorRecebidoDinheiroLiquido, Caixa.TiposAtualizacaoDinheiroContabilCaixa.Somar);
                comandos.Add(new ComandoBD(trocaFormasPgto.Caixa, TipoComandoBD.Atualizar));
            }
            // Everything above is only queued until this call, so entity changes made earlier are
            // not persisted until the transaction runs.
            DAO.ExecutarComandosTransacionados(comandos);

            //Chamar a CONFIRMAÇÃO dos comprovantes TEF DEDICADO que não tem venda atrelada - apenas para aparelhos SmartPOS
            if (ComunicacaoECF.Console && ConjuntoTransacoesDTEF != null && !ConjuntoTransacoesDTEF.Transacoes.IsNullOrEmpty())
                TEF.ConfirmarConjuntoTransacoesDTEF(ConjuntoTransacoesDTEF, true);
        }

        /// <summary>
        /// Stamps the third-party cheque receipt number on the haver change items of the first
        /// persisted operation given. Nothing is done when the receipt id is not positive.
        /// </summary>
        public static void GravarReciboQuitacaoCheques(Data.Quitacao quitacaoChequeTerceiro, Data.Venda venda, Data.Quitacao quitacao, Data.Receita receita, Data.TrocaFormasPagamento trocaFormasPgto, HaverAdiantamento adiantamento)
        {
            if(quitacaoChequeTerceiro.IdRecibo > 0)
            {
                List<ComandoBD> comandos = new List<ComandoBD>();

                List<ItemTrocoOperacao> itensTroco = null;
                // Operations are tried in the order venda, quitação, receita, exchange,
                // adiantamento. Each must have Id > 0 and a change-item set, and only one of them
                // is used.
                if(venda != null && venda.Id > 0 && venda.ItensTroco != null)
                    itensTroco = venda.ItensTroco.Where(i => i.FormaTroco == FormasTroco.Haver).ToList();
                else if(quitacao != null && quitacao.Id > 0 && quitacao.ItensTroco != null)
                    itensTroco = quitacao.ItensTroco.Where(i => i.FormaTroco == FormasTroco.Haver).ToList();
                else if(receita != null && receita.Id > 0 && receita.ItensTroco != null)
                    itensTroco = receita.ItensTroco.Where(i => i.FormaTroco == FormasTroco.Haver).ToList();
                else if(trocaFormasPgto != null && trocaFormasPgto.Id > 0 && trocaFormasPgto.ItensTroco != null)
                    itensTroco = trocaFormasPgto.ItensTroco.Where(i => i.FormaTroco == FormasTroco.Haver).ToList();
                else if(adiantamento != null && adiantamento.Id > 0 && adiantamento.ItensTroco != null)
                    itensTroco = adiantamento.ItensTroco.Where(i => i.FormaTroco == FormasTroco.Haver).ToList();

                // No matching operation or no haver items means nothing is written.
                if(itensTroco == null || itensTroco.Count == 0)
                    return;

                foreach(ItemTrocoOperacao iTroco in itensTroco)
                {
                    iTroco.NumeroComprovante = quitacaoChequeTerceiro.IdRecibo;
                    comandos.Add(new ComandoBD { Objeto = iTroco, TipoComando = TipoComandoBD.Salvar });
                }

                if(comandos.Count > 0)
                    DAO.ExecutarComandosTransacionados(comandos);
            }
        }

        /// <summary>
        /// True when any payment belongs to the nota-a-prazo class; an empty list gives false.
        /// </summary>
        public static bool ContemPagamentoNotaPrazo(List<Data.Pagamento> pagamentos)
        {
            return pagamentos.Where(p => p.FormaPagamento.Classe == ClassesFormaPagamento.NOTA_A_PRAZO).Count() > 0;
        }

        /// <summary>
        /// Veloe payments are recognised by the card detail's TEF manager id; payments without card
        /// details never match.
        /// </summary>
        public static bool ContemPagamentoVeloe(List<Data.Pagamento> pagamentos)
        {
            return pagamentos.Where(p => p.DetalhePgtoCartao != null && p.DetalhePgtoCartao.GerenciadorId ==  Veloe.IdGerenciadorTefIntegracaoVeloe).Count() > 0;
        }

        public static bool ContemPagamentoCartaFrete(List<Data.Pagamento> pagamentos)
        {
            return pagamentos.Any(p => p.FormaPagamento.Classe == ClassesFormaPagamento.CartaFrete);
        }

        public static bool ContemPagamentoCrediario(List<Data.Pagamento> pagamentos)
        {
            return pagamentos.Any(p => p.FormaPagamento.Classe == ClassesFormaPagamento.Crediario);
        }

        /// <summary>
        /// Net cash = cash payments minus cash given back, each step rounded to two decimals.
        /// Change comes either from the payments' own ValorTroco or, when change items exist, from
        /// those items instead, so it is never counted twice.
        /// </summary>
        public static double ObterValorRecebidoDinheiroLiquido(Iesi.Collections.Generic.ISet<Data.Pagamento> pagamentos, Iesi.Collections.Generic.ISet<ItemTrocoOperacao> itensTrocoOperacao)
        {
            double result = 0;

            if (!pagamentos.IsNullOrEmpty())
            {
                foreach(Data.Pagamento pagto in pagamentos)
                {
                    // Only DINHEIRO payments add to the total. With R$ 50 cash and R$ 30 card, the
                    // running sum is 50.
                    if (pagto.FormaPagamento.Classe == ClassesFormaPagamento.Dinheiro)
                        result = Math.Round(result + pagto.Valor, 2);

                    // Without change items, every payment's ValorTroco is subtracted, whatever its
                    // class. R$ 50 cash with R$ 7.50 change gives 42.50.
                    if (itensTrocoOperacao.IsNullOrEmpty())
                    {
                        if (pagto.ValorTroco > 0)
                            result = Math.Round(result - pagto.ValorTroco, 2);
                    }
                }
            }
            // With change items, only cash and common-cheque change is subtracted. R$ 50 cash less
            // R$ 5 cash and R$ 2.50 cheque gives 42.50.
            if (!itensTrocoOperacao.IsNullOrEmpty())
            {
                double valorTroco = 0;
                foreach (ItemTrocoOperacao iTroco in itensTrocoOperacao)
                {
                    if (iTroco.FormaTroco == FormasTroco.Dinheiro || iTroco.FormaTroco == FormasTroco.CHEQUE_COMUM)
                        valorTroco = Math.Round(valorTroco + iTroco.Valor, 2);
                }
                result = Math.Round(result - valorTroco, 2);
            }
            return result;
        }

        /// <summary>
        /// Sums only the change items whose FormaTroco is CHEQUE_COMUM, rounded to two decimals. An
        /// empty set gives 0.
        /// </summary>
        public static double ObterValorTrocoHaver(Iesi.Collections.Generic.ISet<ItemTrocoOperacao> itensTrocoOperacao)
        {
            double result = 0;

            if (!itensTrocoOperacao.IsNullOrEmpty())
            {
                foreach (ItemTrocoOperacao iTroco in itensTrocoOperacao)
                {
                    if (iTroco.FormaTroco == FormasTroco.CHEQUE_COMUM)
                        result = Math.Round(result + iTroco.Valor, 2);
                }
            }
            return result;
        }

        //Mostrada no momento em que há a abertura da gaveta eletrônica para os casos de venda Directshow
        //Também é mostrada em operações que não utilizam gaveta eletrônica (dedicado, TEF dedicado) onde há necessidade do cliente enviar o troco de folga (ex. troco de R$ 0,20).
        private static void aguardarFechamentoGaveta()
        {
            bool gavetaFechada = false;
            bool esperarFecharGaveta = true;
            do
            {
                // A failed or unreadable status counts as closed, so a drawer that cannot be
                // queried ends the wait at once.
                gavetaFechada = !verificarGavetaAberta();

                if (!gavetaFechada)
                {
                    if (esperarFecharGaveta)
                    {
                        esperarFecharGaveta = false;

                        CacheDados.ComunicacaoUsuario.ExibirMensagemTela("Aguardando fechamento da gaveta...", TiposMensagemTela.Aguardando, false);
                    }
                    // Ten 200 ms sleeps give a two-second pause between status checks.
                    for (int i = 0; i < 10; i++)
                        System.Threading.Thread.Sleep(200);
                }
            }
            while (!gavetaFechada);
        }

        /// <summary>
        /// Returns true only for a successful status read whose result casts to ABERTA; failure, a
        /// null result or a bad cast all return false.
        /// </summary>
        private static bool verificarGavetaAberta()
        {
            RetornoFuncaoGaveta retornoFuncaoGaveta = gaveta.VerificarStatus();
            if (!retornoFuncaoGaveta.Sucesso || retornoFuncaoGaveta.Resultado == null)
                return false;

            bool statusGavetaAberta = false;
            try
            {
                statusGavetaAberta = (TiposStatusGaveta)retornoFuncaoGaveta.Resultado == TiposStatusGaveta.Aberta;
            }
            catch
            {
                statusGavetaAberta = false;
            }

            return statusGavetaAberta;
        }

        /// <summary>
        /// Gatekeeper before payment starts. A PDA app or a sale that has not started is refused
        /// silently, while an empty balance or a missing consumer identification is refused with a
        /// message.
        /// </summary>
        public static bool PermitirPagamentoVenda()
        {
            if (CacheDados.ExecutandoAplicativoPDA)
                return false;

            if (!VendaAtual.Iniciada)
                return false;

            // A balance of zero or less means there is nothing valid to pay, so the operator is
            // told to add an item or cancel the sale.
            if (VendaAtual.SaldoAPagar <= 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Essa venda não possui nenhum item válido\r\nInclua algum item antes de efetuar o pagamento, ou cancele a venda");
                return false;
            }

            string mensagemAviso = string.Empty;

            // The fiscal rule for the current document type decides whether the consumer must be
            // identified; its warning text is shown as is.
            if (!Fiscal.TratarNecessidadeIdentificacaoConsumidorVenda(DocumentoFiscal.TipoDocumentoFiscalAtual, out mensagemAviso))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemAviso);
                return false;
            }

            return true;
        }

    }
}
