/*
 * Handles cheques at the point of sale: it picks the customer answerable for a cheque, pre-builds
 * cheque lists from a payment condition, checks a person's cheque credit against open and returned
 * cheques and an external service, and prints customer and change cheques. Printing on the cheque
 * printer goes through the shared Impressora instance, which InicializarImpressoraCheques must
 * create before AbrirPorta, FecharPorta or any print call, and each printer call leaves its
 * outcome in the shared retornoImpressora field. Change cheques can instead be laid out as
 * fixed-position text and sent to a dot-matrix port. Local reads clear the NHibernate session
 * first and unproxy results to depth 4, while back-office reads are built as SQL text and sent
 * through PDV.ComunicacaoRetaguarda. Dates are compared with the movement date of
 * Sistema.UltimoCaixa, and every prompt, status and error goes through
 * CacheDados.ComunicacaoUsuario, so most methods wait on operator answers.
 */
namespace Melnorel.RenlaZa.Business
{
    using System;
    using System.Collections;
using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Threading;

    using NHibernate;
    using NHibernate.Criterion;

    using Melnorel.RenlaZa.Data;
    using Melnorel.RenlaZa.Data.Enum;
    using Melnorel.RenlaZa.ImpressoraCheques;
    using WFS = Business.WebServiceFederalCheque;

    /// <summary>
    /// A static class, so every member is shared across the process. Besides the printer and its
    /// last result, the only state kept between calls is the web-service client that
    /// ConsultarFederalCheque creates and rebuilds.
    /// </summary>
    public static class Cheque
    {
        /// <summary>
        /// The printer is shared process-wide. AbrirPorta, FecharPorta and printing assume it was
        /// initialised first, or they throw.
        /// </summary>
        private static IImpressoraCheque Impressora { get; set; }
        /// <summary>
        /// This field holds the result of the last printer call, and every printer method
        /// overwrites it.
        /// </summary>
        static RetornoFuncaoImpressoraCheque retornoImpressora;
        /// <summary>
        /// Created the first time ConsultarFederalCheque needs it and kept for later queries. From
        /// the second attempt of a query it is set to null and built again.
        /// </summary>
        static WFS.WebServiceSoapClient clientFederalCheque;

        /// <summary>
        /// Returns null when none of the four sources yields a person. Only the two document steps
        /// touch the database, through Business.Cliente.RecuperarPorCPF_CNPJ. cheque is read only
        /// when the sale customer is missing, so it may be null only when venda has a saved
        /// customer.
        /// </summary>
        public static Pessoa ObterClienteResponsavelCheque(Data.Cheque cheque, Venda venda)
        {
            Pessoa clienteResponsavel = null;

            // A customer with an Id of zero or less has not been saved, so it counts as absent and
            // the cheque's own data is used.
            if (venda != null && venda.Cliente != null && venda.Cliente.Id > 0)
            {
                clienteResponsavel = venda.Cliente;
            }
            // The sale customer comes first, then the responsible party's document, then the
            // holder entity, and finally the holder's document. Each step runs only if nothing was
            // found yet.
            if (clienteResponsavel == null && !Util.IsNullOrTrimEmpty(cheque.CPF_CNPJ_Responsavel))
            {
                clienteResponsavel = Business.Cliente.RecuperarPorCPF_CNPJ(cheque.CPF_CNPJ_Responsavel);
            }
            if (clienteResponsavel == null && cheque.PessoaTitular != null && cheque.PessoaTitular.Id > 0)
            {
                clienteResponsavel = cheque.PessoaTitular;
            }
            if (clienteResponsavel == null && !Util.IsNullOrTrimEmpty(cheque.CPF_CNPJ_Titular))
            {
                clienteResponsavel = Business.Cliente.RecuperarPorCPF_CNPJ(cheque.CPF_CNPJ_Titular);
            }

            return clienteResponsavel;
        }

        /// <summary>
        /// Returns false without a message when no model id above zero is configured. This lets
        /// callers tell "no cheque printer configured" apart from a setup failure, which does show
        /// a message.
        /// </summary>
        public static bool InicializarImpressoraCheques()
        {
            int idModelo = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.PERFIL_CHAVE_MODELO_IMPRESSORA_CHEQUES));

            if (idModelo <= 0)
            {
                return false;
            }

            // The result is stored in Impressora even when it is null, so a failed setup replaces
            // any instance that was there before.
            Impressora = InicializadorImpressoraCheque.InstanciarImpressoraCheque(idModelo);

            if (Impressora == null)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível estabelecer comunicação com a impressora de cheques.\r\nVerifique os cabos e a configuração.", TiposMensagem.Erro);

                return false;
            }

            // The outcome of Inicializar is kept in retornoImpressora. A failure without a message
            // text returns false and shows nothing to the operator.
            retornoImpressora = Impressora.Inicializar();

            if (!retornoImpressora.Sucesso && !Util.IsNullOrTrimEmpty(retornoImpressora.MensagemErro))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(retornoImpressora.MensagemErro, TiposMensagem.Erro);
            }

            return retornoImpressora.Sucesso;
        }

        /// <summary>
        /// The port number is read from the profile on every call. A value of zero or less is
        /// reported, and the printer is not called.
        /// </summary>
        public static bool AbrirPorta()
        {
            int numeroPortaImpressoraCheque = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.PERFIL_CHAVE_PORTA_COMUNICACAO_IMPRESSORA_CHEQUES));

            if (numeroPortaImpressoraCheque <= 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A porta de comunicação da impressora de cheques não foi configurada", TiposMensagem.Erro);

                return false;
            }

            // Relies on Impressora having been set by InicializarImpressoraCheques. On failure,
            // the generic connection message is shown instead of the driver's own MensagemErro.
            retornoImpressora = Impressora.AbrirPorta(numeroPortaImpressoraCheque);

            if (!retornoImpressora.Sucesso)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível estabelecer comunicação com a impressora de cheques.\r\nVerifique os cabos e a configuração.", TiposMensagem.Erro);
            }

            return retornoImpressora.Sucesso;
        }

        /// <summary>
        /// When apresentarMensagemFalha is false, a failed close shows nothing and is reported only
        /// through the return value and retornoImpressora.
        /// </summary>
        public static bool FecharPorta(bool apresentarMensagemFalha)
        {
            retornoImpressora = Impressora.FecharPorta();

            if (!retornoImpressora.Sucesso && apresentarMensagemFalha && !Util.IsNullOrTrimEmpty(retornoImpressora.MensagemErro))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(retornoImpressora.MensagemErro, TiposMensagem.Erro);
            }

            return retornoImpressora.Sucesso;
        }

        /// <summary>
        /// Collects every cheque flagged ImprimirCheque across all payments, in payment order and
        /// then in cheque order, and prints them in one guided session. Payments without cheque
        /// details are skipped. When no cheque is flagged, the printer is never called.
        /// </summary>
        public static void TratarImpressaoChequesPagamentos(List<Data.Pagamento> pagamentosVenda)
        {
            // Each customer cheque is wrapped in a DadosChequeImpressao, which supplies the
            // description, bank, value and dates used during printing.
            List<DadosChequeImpressao> chequesImprimir = new List<DadosChequeImpressao>();

            foreach (Data.Pagamento pagtoCheque in pagamentosVenda)
            {
                if (pagtoCheque.DetalhePgtoCheques != null)
                {
                    foreach (Data.Cheque chq in pagtoCheque.DetalhePgtoCheques.Cheques)
                    {
                        if (chq.ImprimirCheque)
                        {
                            chequesImprimir.Add(new DadosChequeImpressao(chq));
                        }
                    }
                }
            }
            if (!Util.IsNullOrEmpty(chequesImprimir))
            {
                imprimirCheques(chequesImprimir);
            }
        }
        
        /// <summary>
        /// Customer-cheque path. It passes null for the change item and the payments, which are
        /// read only when a copy of a change cheque is printed.
        /// </summary>
        private static void imprimirCheques(List<DadosChequeImpressao> chequesImprimir)
        {
            imprimirCheques(chequesImprimir, null, null);
        }

        /// <summary>
        /// Prints the cheques one at a time on the shared cheque printer and guides the operator
        /// with dialogs. Each cheque can be printed, reprinted, skipped, or the whole run can be
        /// cancelled. A missing city or company name ends the run. itemTroco and pagamentosOperacao
        /// are used only for the change-cheque copy text. The printer port is neither opened nor
        /// closed here.
        /// </summary>
        private static void imprimirCheques(List<DadosChequeImpressao> chequesImprimir, ItemTrocoOperacao itemTroco, List<Data.Pagamento> pagamentosOperacao)
        {
            int i = 0;

            foreach (DadosChequeImpressao chqImprimir in chequesImprimir)
            {
                // i is the 1-based position of the current cheque. It is compared with Count to
                // know whether more cheques follow, which decides whether "cancel all" is offered.
                i++;

                bool intencaoImprimirReimprimir = false;
                // The loop repeats the same cheque until it is printed without a reprint request
                // or it is skipped.
                do
                {
                    // Reset at the start of each pass, so only an explicit retry answer repeats
                    // the same cheque.
                    intencaoImprimirReimprimir = false;

                    // OK goes on to printing. Cancel leads to the skip and cancel-all questions in
                    // the else branch further down.
                    if (CacheDados.ComunicacaoUsuario.ApresentarMensagemOKCancelar(chqImprimir.ObterDescricaoCheque() + "\r\n\r\nInsira esse cheque na impressora e pressione 'OK', ou cancele a impressão.", TiposMensagem.Atencao, "Impressão de Cheque"))
                    {
                        //
                        // Monta o texto na cidade fixada no certificado
                        //
                        string cidade = Sistema.Registro.Cidade;

                        // The city is read again on every pass, so this check runs for each cheque
                        // and not once per run.
                        if (Util.IsNullOrTrimEmpty(cidade))
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A cidade de localização do estabelecimento não está definida no certificado do sistema\r\nNão será possível imprimir cheques", TiposMensagem.Erro);
                            // A missing city stops every remaining cheque, not just this one.
                            return;
                        }

                        //
                        // Montar o texto no favorecido conforme parâmetro do sistema
                        //
                        string nomeFavorecido = string.Empty;
                        // Change cheques always carry their own payee name, whatever the setting.
                        // Customer cheques get the company name only when the setting is "s", and
                        // otherwise print with an empty payee.
                        if (chqImprimir.ChequeTroco)
                        {
                            nomeFavorecido = chqImprimir.NomeFavorecido;
                        }
                        else if (LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.IMPRIMIR_NOME_RAZAO_SOCIAL_CHEQUE) == "s")
                        {
                            nomeFavorecido = Sistema.Registro.RazaoSocial;

                            if (Util.IsNullOrTrimEmpty(nomeFavorecido))
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A razão social do estabelecimento não está definida no certificado do sistema\r\nDesative a opção (parâmetro) de impressão do favorecido no cheque, ou corrija o certificado", TiposMensagem.Erro);
                                // Like a missing city, a missing company name ends the whole run,
                                // including any cheques after this one.
                                return;
                            }
                        }

                        //
                        // Obter o objeto banco proveniente do cheque
                        //
                        if (chqImprimir.Banco == null || chqImprimir.Banco.Id <= 0)
                        {
                            // The bank Id is passed to ImprimirCheque, so a cheque without one is
                            // reported and not printed. No retry flag is set, so the loop moves on
                            // to the next cheque.
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(chqImprimir.ObterDescricaoCheque() + "\r\n\r\nEsse cheque não está vinculado a nenhum banco, portanto não será possível imprimí-lo", TiposMensagem.Erro);
                        }
                        else
                        {
                            // The cheque is dated with the movement date of the current cash
                            // register, not with the clock date.
                            DateTime data = Sistema.UltimoCaixa.DataMovimento;

                            //
                            // Monta texto de bom para (apenas se 'bom para' for maior que a data atual)
                            //
                            string bomPara = string.Empty;

                            // Change cheques get a short two-digit-year note. Customer cheques get
                            // a note only when they are post-dated.
                            if (chqImprimir.ChequeTroco)
                            {
                                // For example, a deposit date after the movement date prints "CHQ
                                // TROCO BOM P/" followed by the date as dd/MM/yy. A deposit on or
                                // before the movement date prints just "CHEQUE TROCO".
                                if (chqImprimir.DataDeposito > data)
                                {
                                    bomPara = string.Format("CHQ TROCO BOM P/ {0:dd/MM/yy}", chqImprimir.DataDeposito);
                                }
                                else
                                {
                                    bomPara = "CHEQUE TROCO";
                                }
                            }
                            else if (chqImprimir.DataDeposito > data)
                            {
                                // Only strictly later deposit dates get the note. A customer
                                // cheque dated on or before the movement date prints with an empty
                                // bomPara.
                                bomPara = string.Format("Bom para {0:dd/MM/yyyy}", chqImprimir.DataDeposito);
                            }

                            //
                            //Trava a impressora e imprime (se tiver erro de impressão, mostra mensagem e reseta a trava)
                            //
                            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo cheque");

                            // The document is locked before printing and released only when
                            // printing fails. On success, releasing it is left to the printer.
                            retornoImpressora = Impressora.TravarDocumento(true);
                            // If locking fails, ImprimirCheque is skipped. The lock's failed
                            // result then drives the error message and the retry question below.
                            if (retornoImpressora.Sucesso)
                            {
                                // The arguments are the bank Id, value, payee, city, movement date
                                // and the bomPara text built above. The result replaces the lock
                                // result in retornoImpressora.
                                retornoImpressora = Impressora.ImprimirCheque(chqImprimir.Banco.Id, chqImprimir.Valor, nomeFavorecido, cidade, data, bomPara);
                                if (!retornoImpressora.Sucesso)
                                {
                                    Impressora.TravarDocumento(false);
                                }
                            }

                            // Hidden after both success and failure, before any dialog below is
                            // shown.
                            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                            // Only failures that come with a driver message are shown. A failure
                            // without a message goes straight to the retry question.
                            if (!retornoImpressora.Sucesso && !Util.IsNullOrTrimEmpty(retornoImpressora.MensagemErro))
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(retornoImpressora.MensagemErro, TiposMensagem.Erro);
                            }

                            //
                            //Pergunta se o cheque foi impresso corretamente... se não, permite que ele tente novamente
                            //

                            bool apresentarPerguntaCheque = false;

                            // Default question after a successful print. When printing failed, it
                            // is replaced below by the failure wording.
                            string mensagem = "Verifique se o cheque foi impresso corretamente.\r\n\r\nSe o cheque não foi impresso, verifique se a impressora está ligada e com os cabos conectados, e tente repetir a impressão.\r\n\r\nDeseja repetir a impressão desse cheque?";

                            if (retornoImpressora.Sucesso)
                            {
                                // After a successful print, customer cheques still ask whether to
                                // reprint. Change cheques skip that question and go on to the
                                // copy.
                                if (!chqImprimir.ChequeTroco)
                                {
                                    apresentarPerguntaCheque = true;
                                }
                            }
                            else
                            {
                                apresentarPerguntaCheque = true;
                                mensagem = "Houve um problema na impressão do cheque.\r\nDeseja tentar imprimí-lo novamente?";
                            }

                            // A yes sets the retry flag, so the whole cheque starts again from the
                            // insert prompt, including the city and payee checks.
                            if (apresentarPerguntaCheque && CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagem, TiposMensagem.Pergunta, false))
                            {
                                intencaoImprimirReimprimir = true;
                            }
                            else if (retornoImpressora.Sucesso && chqImprimir.ChequeTroco && chqImprimir.ImprimirCopiaCheque)
                            {
                                // Reached only when no reprint was requested, the print succeeded,
                                // and the cheque is a change cheque marked for a copy. Change
                                // cheques reach here right after printing, because their reprint
                                // question is skipped.
                                bool continuarImpressaoCopia;

                                //
                                //imprime cópia do cheque troco
                                //
                                do
                                {
                                    // The copy loop repeats only when the operator cancels the
                                    // prompt and then answers that the copy should not be
                                    // cancelled.
                                    continuarImpressaoCopia = false;
                                    if (CacheDados.ComunicacaoUsuario.ApresentarMensagemOKCancelar(chqImprimir.ObterDescricaoCheque() + "\r\n\r\nPrepare a impressora para a impressão da CÓPIA desse cheque e pressione 'OK', ou cancele a impressão.", TiposMensagem.Atencao, "Impressão de Cópia de Cheque"))
                                    {
                                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo cópia do cheque");

                                        // The copy uses the same lock, print and unlock-on-failure
                                        // pattern as the cheque itself. Its result overwrites
                                        // retornoImpressora.
                                        retornoImpressora = Impressora.TravarDocumento(true);
                                        if (retornoImpressora.Sucesso)
                                        {
                                            // The copy is indented by 6 columns on the cheque
                                            // printer, and by 5 on the dot-matrix path.
                                            string textoCopiaCheque = montarTextoCopiaChequeTroco(chqImprimir.ChequeTrocoOriginal, itemTroco, pagamentosOperacao, 6);
                                            // A failed copy is not retried and its error message
                                            // is not shown here. The loop ends after this single
                                            // attempt.
                                            retornoImpressora = Impressora.ImprimirTexto(textoCopiaCheque);
                                            if (!retornoImpressora.Sucesso)
                                            {
                                                Impressora.TravarDocumento(false);
                                            }
                                        }

                                        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                                    }
                                    else
                                    {
                                        // Answering no to "cancel the copy?" brings back the copy
                                        // prompt. Answering yes ends the copy step.
                                        if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja cancelar a impressão da cópia do cheque?", TiposMensagem.Pergunta))
                                        {
                                            continuarImpressaoCopia = true;
                                        }
                                    }
                                }
                                while (continuarImpressaoCopia);
                            }
                        }                        
                    }
                    else
                    {
                        // Answering no sets the retry flag and shows the same cheque again.
                        // Answering yes skips it.
                        if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja cancelar a impressão deste cheque?", TiposMensagem.Pergunta))
                        {
                            // The "cancel all" option is offered only when there are cheques left
                            // after this one. On the last cheque, cancelling only ends the loop.
                            if (i < chequesImprimir.Count && CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja cancelar a impressão de todos os cheques?", TiposMensagem.Pergunta))
                            {
                                // Returning here skips every cheque that remains in the list.
                                return;
                            }
                        }
                        else
                        {
                            intencaoImprimirReimprimir = true;
                        }
                    }
                } while (intencaoImprimirReimprimir);
            }
        }

        /// <summary>
        /// Pre-builds the cheques that the payment condition implies, hands them to the cheque
        /// dialog to be completed, and returns the list the dialog gives back. A null condition
        /// goes to the default flow with an empty list. For a cheque at sight nothing is pre-built,
        /// so the dialog starts empty.
        /// </summary>
        internal static List<Data.Cheque> SolicitarDadosCheques(CondicaoPagamento condicaoPgto, double valorTotalCheques)
        {
            Data.Interfaces.RetornoComunicacaoUsuario retorno = null;

            List<Data.Cheque> chequesGerados = new List<Data.Cheque>();

            if (condicaoPgto == null)
            {
                // The default flow opens the dialog with type Nenhum and no condition, so the
                // operator chooses the kind of payment there.
                return TratarSelecaoFormaPgtoPadraoCheque(valorTotalCheques);
            }

            // A single cheque with no post-dating is paid at sight. A single cheque with
            // post-dating is pre-dated. More than one instalment is treated as instalments. Zero
            // or negative instalments are rejected.
            if (condicaoPgto.NumeroParcelas == 1 && condicaoPgto.DiasPreDatado == 0)         //a vista
            {
                retorno = CacheDados.ComunicacaoUsuario.SolicitarDadosCheques(TiposPagamentoCheque.AVista, chequesGerados, valorTotalCheques, condicaoPgto);
            }
            else if (condicaoPgto.NumeroParcelas == 1 && condicaoPgto.DiasPreDatado > 0)     //pré-datado
            {
                Data.Cheque chqPreDatado = new Data.Cheque();
                // Only the deposit date is set, and the value is left for the dialog. For example,
                // a movement date of 01/03 with 30 days gives 31/03.
                chqPreDatado.DataDeposito = Sistema.UltimoCaixa.DataMovimento.AddDays(condicaoPgto.DiasPreDatado);

                chequesGerados.Add(chqPreDatado);
                retorno = CacheDados.ComunicacaoUsuario.SolicitarDadosCheques(TiposPagamentoCheque.PreDatado, chequesGerados, valorTotalCheques, condicaoPgto);
            }
            else if (condicaoPgto.NumeroParcelas > 1)                                       //parcelado
            {
                // Each instalment is rounded to cents, and the last one absorbs the rounding
                // difference. For example, 100.00 in 3 gives 33.33, 33.33 and 33.34.
                double valorParcela = Math.Round((double)valorTotalCheques / condicaoPgto.NumeroParcelas, 2);
                double valorSomaParcelas = 0;
                DateTime dataUltimaParcela = DateTime.MinValue;
                // For example, 3 instalments every 30 days from a movement date of 01/03, without
                // the first at sight, give 31/03, 30/04 and 30/05. With the first at sight they
                // give 01/03, 31/03 and 30/04.
                for (int i = 1; i <= condicaoPgto.NumeroParcelas; i++)
                {
                    Data.Cheque parcela = new Data.Cheque();
                    parcela.Valor = valorParcela;
                    // Later instalments are spaced from the previous one, not from the movement
                    // date. The first instalment is either today or one interval ahead.
                    if (i == 1) //primeira parcela
                    {
                        if (condicaoPgto.PrimeiraParcelaAVista)
                        {
                            parcela.DataDeposito = Sistema.UltimoCaixa.DataMovimento;
                        }
                        else
                        {
                            parcela.DataDeposito = Sistema.UltimoCaixa.DataMovimento.AddDays(condicaoPgto.IntervaloDiasEntreParcelas);
                        }
                    }
                    else
                    {
                        parcela.DataDeposito = dataUltimaParcela.AddDays(condicaoPgto.IntervaloDiasEntreParcelas);
                    }

                    chequesGerados.Add(parcela);
                    // The date of this instalment is kept so the next one is spaced from it.
                    dataUltimaParcela = parcela.DataDeposito;

                    // The running sum is rounded at each step, so floating-point error does not
                    // build up before the difference is taken.
                    valorSomaParcelas = Math.Round(valorSomaParcelas + parcela.Valor, 2);
                }

                double valorDiferencaParcela = Math.Round(valorSomaParcelas - valorTotalCheques, 2);

                // The difference is subtracted from the last cheque, so it can also go down. For
                // example, 200.00 in 3 gives 66.67 each and a sum of 200.01, so the last cheque
                // becomes 66.66.
                chequesGerados[chequesGerados.Count - 1].Valor = Math.Round(chequesGerados[chequesGerados.Count - 1].Valor - valorDiferencaParcela, 2);
                retorno = CacheDados.ComunicacaoUsuario.SolicitarDadosCheques(TiposPagamentoCheque.Parcelado, chequesGerados, valorTotalCheques, condicaoPgto);
            }
            else
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Condição de pagamento desconhecida", TiposMensagem.Erro);
                // Zero or negative NumeroParcelas ends up here. The operator is told, and no
                // dialog is opened.
                return null;
            }

            // Null is returned both for cancel and for a missing reply. Callers cannot tell the
            // two apart.
            if (retorno == null || retorno.Resultado == Data.Interfaces.TiposRetornoComunicacaoUsuario.Cancelar)
            {
                return null;
            }

            // as yields null if the dialog puts anything other than a List<Data.Cheque> in
            // Conteudo.
            return retorno.Conteudo as List<Data.Cheque>;
        }

        /// <summary>
        /// Opens the cheque dialog with type Nenhum, an empty list and no condition, so the
        /// operator chooses how the cheques are paid. Returns null on cancel. Otherwise it returns
        /// the list the dialog put in Conteudo.
        /// </summary>
        public static List<Data.Cheque> TratarSelecaoFormaPgtoPadraoCheque(double valorTotalCheques)
        {
            List<Data.Cheque> cheque = new List<Data.Cheque>();

            TiposPagamentoCheque tipoPagtoCheque = TiposPagamentoCheque.Nenhum;

            Data.Interfaces.RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.SolicitarDadosCheques(tipoPagtoCheque, cheque, valorTotalCheques, null);

            if (retorno.Resultado == Data.Interfaces.TiposRetornoComunicacaoUsuario.Cancelar)
            {
                return null;
            }

            return retorno.Conteudo as List<Data.Cheque>;
        }

        /// <summary>
        /// Returns the open cheques charged to a CPF/CNPJ, with the newest movement first. The wait
        /// message is shown and hidden only when mostrarMsgAguarde is true. Callers that show their
        /// own status, such as RecuperarChequesPendentesESaldo, pass false.
        /// </summary>
        public static List<Data.Cheque> ConsultarChequesEmAbertoCliente(string cpf_cnpj, bool mostrarMsgAguarde)
        {
            if (mostrarMsgAguarde)
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Consultando situação do cliente");
            }

            // The session is cleared first so that the query reads the current database rows, not
            // entities cached in the session.
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            // A cheque counts for a person when that person is the responsible party, or when that
            // person is the holder and no responsible party is recorded.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Cheque>()
                                                .Add(
                                                        Restrictions.Or(
                                                                            Restrictions.And(
                                                                                                Restrictions.Eq("CPF_CNPJ_Titular", cpf_cnpj),
                                                                                                Restrictions.IsNull("CPF_CNPJ_Responsavel")
                                                                                            ),
                                                                            Restrictions.Eq("CPF_CNPJ_Responsavel", cpf_cnpj)
                                                                       )
                                                    )
                                                .Add(Restrictions.Eq("SituacaoNumerica", (Int16)SituacoesCheque.EmAberto));

            // Unless the setting is "1", open cheques whose deposit date has already passed are
            // left out.
            if (LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.PREFERENCIA_CONSULTA_CHEQUES_ABERTOS) != "1")
            {
                //Envia para filtrar os cheques com data bom para >= data de movimento do caixa atual
                criteria.Add(Restrictions.Ge("DataDeposito", Sistema.UltimoCaixa.DataMovimento));
            }

            // The false argument to Order means descending, so the latest movement date comes
            // first.
            criteria.AddOrder(new Order("DataMovimento", false));

            // Associations are loaded up to depth 4 so the list can be used outside the session.
            List<Data.Cheque> cheques = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.Cheque>(Sistema.Sessao, criteria, 4);

            if (mostrarMsgAguarde)
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }

            // Returns a new list built from the DAO result, so callers can change it without
            // touching the DAO's list.
            return cheques.ToList();
        }

        /// <summary>
        /// Returns every returned cheque where the document is either the holder or the responsible
        /// party, whatever its status and date, with the latest deposit date first.
        /// </summary>
        public static List<ChequeDevolvido> ConsultarChequesDevolvidosCliente(string cpf_cnpj, bool mostrarMsgAguarde)
        {
            if (mostrarMsgAguarde)
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Consultando situação do cliente");
            }

            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            // The session was cleared just before, so these entities are loaded fresh and
            // unproxied to depth 4 for use outside the session.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<ChequeDevolvido>();
            criteria.Add(
                            Restrictions.Or(
                                                Restrictions.Eq("NumeroCPFCNPJTitular", cpf_cnpj),
                                                Restrictions.Eq("NumeroCPFCNPJResponsavel", cpf_cnpj)
                                            )
                        );
            criteria.AddOrder(new Order("DataDeposito", false));       //dat_bom_para

            List<ChequeDevolvido> cheques = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<ChequeDevolvido>(Sistema.Sessao, criteria, 4);

            if (mostrarMsgAguarde)
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }

            return cheques.ToList();
        }

        /// <summary>
        /// Same match and order as ConsultarChequesDevolvidosCliente, narrowed to returned cheques
        /// that are open or have no status recorded.
        /// </summary>
        public static List<ChequeDevolvido> ConsultarChequesAbertosDevolvidosCliente(string cpf_cnpj, bool mostrarMsgAguarde)
        {
            if (mostrarMsgAguarde)
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Consultando situação do cliente");
            }

            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            ICriteria criteria = Sistema.Sessao.CreateCriteria<ChequeDevolvido>();
            criteria.Add(
                            Restrictions.Or(
                                                Restrictions.Eq("NumeroCPFCNPJTitular", cpf_cnpj),
                                                Restrictions.Eq("NumeroCPFCNPJResponsavel", cpf_cnpj)
                                            )
                        );
            // A returned cheque with no status is treated as open.
            criteria.Add(
                            Restrictions.Or(
                                                Restrictions.Eq("SituacaoNumerica", (short)SituacoesCheque.EmAberto),
                                                Restrictions.IsNull("SituacaoNumerica")
                                            )
                        );
            criteria.AddOrder(new Order("DataDeposito", false));       //dat_bom_para

            List<ChequeDevolvido> cheques = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<ChequeDevolvido>(Sistema.Sessao, criteria, 4);

            if (mostrarMsgAguarde)
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }

            return cheques.ToList();
        }

        /// <summary>
        /// Loads the person's open and returned cheques and stores the remaining cheque credit on
        /// the same object. It also sets SaldoCreditoChequeConsultado, so ConsultarCheque later
        /// reuses these lists instead of querying again. A person without a document is left
        /// unchanged.
        /// </summary>
        public static void RecuperarChequesPendentesESaldo(ref Pessoa pessoa)
        {
            if (Util.IsNullOrTrimEmpty(pessoa.NumeroCPFCNPJ))
            {
                return;
            }

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Consultando situação do cliente");

            // false is passed so the nested queries do not show or hide their own status, and the
            // single message shown here stays up until both are done.
            pessoa.ChequesEmAberto = ConsultarChequesEmAbertoCliente(pessoa.NumeroCPFCNPJ, false);
            pessoa.ChequesDevolvidos = ConsultarChequesDevolvidosCliente(pessoa.NumeroCPFCNPJ, false);
            // The balance is the limit (0 when not set) minus open cheques minus returned cheques.
            // For example, 1000 - 300 - 150 = 550. It can be negative.
            pessoa.SaldoCreditoCheque = Math.Round((pessoa.ParametroLimiteCreditoCheque ?? 0) - ObterTotalCheques(pessoa.ChequesEmAberto) - ObterTotalChequesDevolvidos(pessoa.ChequesDevolvidos), 2);
            pessoa.SaldoCreditoChequeConsultado = true;

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        /// <summary>
        /// Runs the internal credit checks for one cheque and then the external query, gathers
        /// every finding into one message, records the query with HistoricoConsultaCheque, and
        /// returns the result. The internal result starts as approved without restriction and can
        /// only get worse. The cheque lists come from the sale's credit entity, from a person
        /// already consulted, or from fresh queries, in that order.
        /// </summary>
        public static RetornoConsultaCheque ConsultarCheque(Pessoa pessoaTitularCheque, string cpf_cnpj_TitularCheque, Pessoa pessoaVenda, Funcionario funcionario, DateTime dataDepositoCheque, double valorCheque, string cmc7)
        {
            Pessoa pessoaConsultar = null;
            string cpf_cnpj = string.Empty;

            // A holder entity's document fills in a missing typed holder document, so the external
            // query and the extra returned-cheque lookup have a number to use.
            if (Util.IsNullOrTrimEmpty(cpf_cnpj_TitularCheque) && pessoaTitularCheque != null && !Util.IsNullOrTrimEmpty(pessoaTitularCheque.NumeroCPFCNPJ))
            {
                cpf_cnpj_TitularCheque = pessoaTitularCheque.NumeroCPFCNPJ;
            }

            // The sale customer takes precedence over the holder for the internal checks. The
            // holder's document is used only when neither entity has one.
            if (pessoaVenda != null && !Util.IsNullOrTrimEmpty(pessoaVenda.NumeroCPFCNPJ))
            {
                pessoaConsultar = pessoaVenda;
                cpf_cnpj = pessoaVenda.NumeroCPFCNPJ;
            }
            else if (pessoaTitularCheque != null && !Util.IsNullOrTrimEmpty(pessoaTitularCheque.NumeroCPFCNPJ))
            {
                pessoaConsultar = pessoaTitularCheque;
                cpf_cnpj = pessoaTitularCheque.NumeroCPFCNPJ;
            }

            // When neither entity has a document, the typed holder document is used for the
            // internal checks. pessoaConsultar stays null, which marks the client as not
            // registered in the result.
            if (Util.IsNullOrTrimEmpty(cpf_cnpj) && !Util.IsNullOrTrimEmpty(cpf_cnpj_TitularCheque))
            {
                cpf_cnpj = cpf_cnpj_TitularCheque;
            }

            List<Data.Cheque> chequesEmAberto = null;
            List<ChequeDevolvido> chequesDevolvidos = null;

            // When the sale has a determining credit entity, the lists already cached on that
            // entity are used, not a fresh query.
            if (PDV.VendaAtual.SaldoCreditoChequeDeterminante != null)
            {
                // Cliente uses the sale customer's cached lists, and Consignante uses those of the
                // sale's Conveniado cast to Pessoa. Any other TipoEntidadeCredito leaves both
                // lists null.
                if (PDV.VendaAtual.SaldoCreditoChequeDeterminante.TipoEntidadeCredito == TiposEntidadeCredito.Cliente)
                {
                    chequesEmAberto = PDV.VendaAtual.Cliente.ChequesEmAberto;
                    chequesDevolvidos = PDV.VendaAtual.Cliente.ChequesDevolvidos;
                }
                else if (PDV.VendaAtual.SaldoCreditoChequeDeterminante.TipoEntidadeCredito == TiposEntidadeCredito.Consignante)
                {
                    chequesEmAberto = ((Pessoa)PDV.VendaAtual.Conveniado).ChequesEmAberto;
                    chequesDevolvidos = ((Pessoa)PDV.VendaAtual.Conveniado).ChequesDevolvidos;
                }
            }
            else if (pessoaConsultar != null && pessoaConsultar.SaldoCreditoChequeConsultado)
            {
                chequesEmAberto = pessoaConsultar.ChequesEmAberto;
                chequesDevolvidos = pessoaConsultar.ChequesDevolvidos;
            }
            else
            {
                // Fresh queries pass true, so each of them shows and hides its own wait message.
                chequesEmAberto = ConsultarChequesEmAbertoCliente(cpf_cnpj, true);
                chequesDevolvidos = ConsultarChequesDevolvidosCliente(cpf_cnpj, true);
            }

            // When the person checked is not the holder, the holder's returned cheques are also
            // added. This assumes chequesDevolvidos is not null.
            if (cpf_cnpj != cpf_cnpj_TitularCheque)
            {
                // For example, when a sale customer pays with someone else's cheque, the returned
                // cheques of both count towards the rejections below.
                List<ChequeDevolvido> chequesDevolvidosTitular = ConsultarChequesDevolvidosCliente(cpf_cnpj_TitularCheque, true);

                if (!Util.IsNullOrEmpty(chequesDevolvidosTitular))
                {
                    chequesDevolvidos = chequesDevolvidos.Concat(chequesDevolvidosTitular).ToList();
                }
            }

            // A null list counts as zero open cheques.
            int qtdChequesEmAberto = chequesEmAberto == null ? 0 : chequesEmAberto.Count;

            // Read from the profile on every query. The comparison below decides how a value of
            // zero is treated.
            int limiteChequesEmAbertoPermitidos = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.QTD_MAXIMA_CHEQUES_POR_CLIENTE));
            double limiteCreditoChequePessoa = 0;

            // MinValue marks "no balance from the sale". The balance is then computed from the
            // limit and the totals.
            double creditoChequeDisponivel = double.MinValue;
            bool entidadeCreditoCadastrada = true;

            // The sale's balance is used only once the sale has started. Otherwise the limit comes
            // from the saved holder, while the lists may still have come from the sale's credit
            // entity above.
            if (PDV.VendaAtual.Iniciada && PDV.VendaAtual.SaldoCreditoChequeDeterminante != null)
            {
                creditoChequeDisponivel = PDV.VendaAtual.SaldoCreditoChequeDeterminante.ValorSaldo;

                if (PDV.VendaAtual.SaldoCreditoChequeDeterminante.TipoEntidadeCredito == TiposEntidadeCredito.Cliente)
                {
                    limiteCreditoChequePessoa = PDV.VendaAtual.Cliente.ParametroLimiteCreditoCheque ?? 0;
                }
                else if (PDV.VendaAtual.SaldoCreditoChequeDeterminante.TipoEntidadeCredito == TiposEntidadeCredito.Consignante)
                {
                    limiteCreditoChequePessoa = ((Pessoa)PDV.VendaAtual.Conveniado).ParametroLimiteCreditoCheque ?? 0;
                }

                // When the credit entity is the customer but the sale's person is a Conveniado,
                // the limit amount is left out of the limit messages below.
                if (PDV.VendaAtual.SaldoCreditoChequeDeterminante != null
                    && PDV.VendaAtual.SaldoCreditoChequeDeterminante.TipoEntidadeCredito == TiposEntidadeCredito.Cliente
                    && pessoaVenda != null
                    && pessoaVenda is Conveniado)
                {
                    entidadeCreditoCadastrada = false;
                }
            }
            else if (pessoaTitularCheque != null && pessoaTitularCheque.Id > 0)
            {
                // A holder that has not been saved (Id 0 or less) keeps a zero limit, so it falls
                // back to the general setting below.
                limiteCreditoChequePessoa = pessoaTitularCheque.ParametroLimiteCreditoCheque ?? 0;
            }

            // An entity with no limit, or a zero limit, falls back to the general limit setting.
            if (limiteCreditoChequePessoa <= 0)
            {
                limiteCreditoChequePessoa = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.LimiteCreditoCheque));
            }

            double totalChequesDevolvidosEnderecoIp = 0;
            double totalChequesDevolvidosOutrosEnderecosIp = 0;
            if (!Util.IsNullOrEmpty(chequesDevolvidos))
            {
                // Returned cheques are split by IdEmpresa into this company's total and the total
                // of other companies. Each one leads to its own rejection message.
                totalChequesDevolvidosEnderecoIp = obterTotalChequesDevolvidosDestaEmpresa(chequesDevolvidos);
                totalChequesDevolvidosOutrosEnderecosIp = obterTotalChequesDevolvidosOutrasEmpresas(chequesDevolvidos);
            }

            double totalValorCheques = ObterTotalCheques(chequesEmAberto);
            double totalValorChequesDevolvidos = ObterTotalChequesDevolvidos(chequesDevolvidos);
            // Computed only when no sale balance was taken. For example, a limit of 500 with 200
            // open and 100 returned gives 200.00.
            if (creditoChequeDisponivel == double.MinValue)
            {
                creditoChequeDisponivel = Math.Round(limiteCreditoChequePessoa - totalValorCheques - totalValorChequesDevolvidos, 2);
            }

            // The negative balance is clamped to zero, so the "exceeded" branch below can never
            // run. Both exhaustion cases show the "reached" message.
            if (creditoChequeDisponivel < 0)
            {
                creditoChequeDisponivel = 0;
            }

            TiposResultadoConsultaCheque resultadoConsulta = TiposResultadoConsultaCheque.AprovadoSemRestricao;
            string mensagemRetorno = string.Empty;

            // Open cheques only downgrade the result to "approved with restrictions". The checks
            // that follow can turn it into "rejected".
            if (resultadoConsulta == TiposResultadoConsultaCheque.AprovadoSemRestricao && qtdChequesEmAberto > 0)
            {
                // The wording depends on the count, and both forms show the open total formatted
                // as currency with the current culture.
                if (qtdChequesEmAberto > 1)
                {
                    mensagemRetorno += string.Format("Existem cheques em aberto (totalizando {0:c})\r\n", totalValorCheques);
                }
                else
                {
                    mensagemRetorno += string.Format("Existe um cheque em aberto ({0:c})\r\n", totalValorCheques);
                }

                resultadoConsulta = TiposResultadoConsultaCheque.AprovadoComRestricao;
            }

            if (creditoChequeDisponivel < 0)
            {
                mensagemRetorno += "Excedeu limite de crédito de cheques" + (entidadeCreditoCadastrada ? " (" + limiteCreditoChequePessoa.ToString("c") + ")" : string.Empty) + "\r\n";
                resultadoConsulta = TiposResultadoConsultaCheque.Reprovado;
            }
            else if (creditoChequeDisponivel == 0)
            {
                mensagemRetorno += "Atingiu limite de crédito de cheques" + (entidadeCreditoCadastrada ? " (" + limiteCreditoChequePessoa.ToString("c") + ")" : string.Empty) + "\r\n";
                resultadoConsulta = TiposResultadoConsultaCheque.Reprovado;
            }

            // A limit of zero or less disables the count check. The check is strict, so a count
            // equal to the limit still passes.
            if (limiteChequesEmAbertoPermitidos > 0 && qtdChequesEmAberto > limiteChequesEmAbertoPermitidos)
            {
                // For example, a limit of 3 with 4 open cheques rejects and names the limit 3.
                mensagemRetorno += "Excedeu quantidade máxima de cheques em aberto (" + limiteChequesEmAbertoPermitidos.ToString() + ")\r\n";
                resultadoConsulta = TiposResultadoConsultaCheque.Reprovado;
            }

            // Any returned cheque from this company rejects. For example, 2 cheques give "(2
            // cheques totalizando ...)" and 1 cheque gives "(1 cheque de ...)".
            if (totalChequesDevolvidosEnderecoIp > 0)
            {
                int qtdChequesDevolvidosDestaEmpresa = obterQtdChequesDevolvidosDestaEmpresa(chequesDevolvidos);
                mensagemRetorno += string.Format("Consta na lista negra desta empresa ({0} cheque{1} {2} {3:c})\r\n",
                                                    qtdChequesDevolvidosDestaEmpresa,
                                                    qtdChequesDevolvidosDestaEmpresa > 1 ? "s" : string.Empty,
                                                    qtdChequesDevolvidosDestaEmpresa > 1 ? "totalizando" : "de",
                                                    totalChequesDevolvidosEnderecoIp);
                resultadoConsulta = TiposResultadoConsultaCheque.Reprovado;
            }

            // Returned cheques from other companies reject in the same way, with the network
            // wording and their own count and total.
            if (totalChequesDevolvidosOutrosEnderecosIp > 0)
            {
                int qtdChequesDevolvidosOutrasEmpresas = obterQtdChequesDevolvidosOutrasEmpresas(chequesDevolvidos);
                mensagemRetorno += string.Format("Consta na lista negra da rede ({0} cheque{1} {2} {3:c})\r\n",
                                                    qtdChequesDevolvidosOutrasEmpresas,
                                                    qtdChequesDevolvidosOutrasEmpresas > 1 ? "s" : string.Empty,
                                                    qtdChequesDevolvidosOutrasEmpresas > 1 ? "totalizando" : "de",
                                                    totalChequesDevolvidosOutrosEnderecosIp);
                resultadoConsulta = TiposResultadoConsultaCheque.Reprovado;
            }

            var retornoConsultaCheque = new RetornoConsultaCheque();
            // True only when an entity with a document was picked for the internal checks above.
            retornoConsultaCheque.ClienteCadastrado = pessoaConsultar != null;
            retornoConsultaCheque.CPF_CNPJ = cpf_cnpj;
            retornoConsultaCheque.ResultadoConsultaInterna = resultadoConsulta;
            retornoConsultaCheque.ChequesEmAberto = chequesEmAberto;
            retornoConsultaCheque.ChequesDevolvidos = chequesDevolvidos;

            // Runs after the internal result is set. It fills the external fields of
            // retornoConsultaCheque in place, through ref.
            TratarConsultaChequeExterna(cpf_cnpj_TitularCheque, dataDepositoCheque, valorCheque, cmc7, ref retornoConsultaCheque);
            // The external result only adds text to the message. It does not change
            // ResultadoConsultaInterna.
            if (retornoConsultaCheque.ConsultaServicoExternoRetornouOcorrencia)
            {
                mensagemRetorno += "Consta ocorrência na consulta " + retornoConsultaCheque.NomeServicoExterno + "\r\n";
            }
            else if (retornoConsultaCheque.ErroConsultaServicoExterno)
            {
                mensagemRetorno += "Houve um erro na consulta " + retornoConsultaCheque.NomeServicoExterno + "\r\n";
            }

            // The trailing CRLF left by the last message line is removed.
            if (!Util.IsNullOrTrimEmpty(mensagemRetorno) && mensagemRetorno.EndsWith("\r\n"))
            {
                mensagemRetorno = mensagemRetorno.Substring(0, mensagemRetorno.Length - 2);
            }

            retornoConsultaCheque.Mensagem = mensagemRetorno;

            // Every query is recorded with the operator passed in, including those where the
            // external query failed.
            HistoricoConsultaCheque.RegistrarConsultaRealizada(retornoConsultaCheque, funcionario);

            return retornoConsultaCheque;
        }

        /// <summary>
        /// Runs the external query only when Sistema.ConsultaChequesFederalChequeAtiva is set, and
        /// copies its protocol, numeric result, text and flags onto the result. A null reply, which
        /// ConsultarFederalCheque gives for an empty document, leaves every external field unset.
        /// </summary>
        private static void TratarConsultaChequeExterna(string cpfCNPJ, DateTime dataDepositoCheque, double valorCheque, string cmc7, ref RetornoConsultaCheque retornoConsultaCheque)
        {
            // A deposit date earlier than the movement date is sent as the movement date.
            if (dataDepositoCheque < Sistema.UltimoCaixa.DataMovimento)
            {
                dataDepositoCheque = Sistema.UltimoCaixa.DataMovimento;
            }

            if (Sistema.ConsultaChequesFederalChequeAtiva)
            {
                RetornoConsultaFederalCheque retornoFC = ConsultarFederalCheque(cpfCNPJ, dataDepositoCheque, valorCheque, cmc7);

                if (retornoFC != null)
                {
                    retornoConsultaCheque.CodigoProtocoloConsultaServicoExterno = retornoFC.ProtocoloConsulta;
                    retornoConsultaCheque.TipoResultadoConsultaServicoExterno = retornoFC.ResultadoNumericoConsulta;
                    retornoConsultaCheque.TextoRetornoConsultaServicoExterno = retornoFC.TextoRetorno;
                    // Impeditive and non-impeditive occurrences both count as an occurrence here.
                    // Only TipoResultadoConsultaServicoExterno keeps the difference between them.
                    retornoConsultaCheque.ConsultaServicoExternoRetornouOcorrencia = retornoFC.Resultado == TiposResultadoConsultaFederalCheque.OcorrenciaNaoImpeditiva || retornoFC.Resultado == TiposResultadoConsultaFederalCheque.OcorrenciaImpeditiva;
                    retornoConsultaCheque.NomeServicoExterno = "FEDERAL CHEQUE";
                    retornoConsultaCheque.ErroConsultaServicoExterno = retornoFC.Resultado == TiposResultadoConsultaFederalCheque.Erro;
                }
            }
        }

        /// <summary>
        /// Sums Valor and rounds to cents. A null list and an empty list both give 0.
        /// </summary>
        public static double ObterTotalCheques(List<Data.Cheque> listaCheques)
        {
            if (listaCheques == null)
            {
                return 0;
            }

            return Math.Round(listaCheques
                                .Sum<Data.Cheque>(c => c.Valor), 2);
        }

        /// <summary>
        /// Unlike the count helpers, the two total helpers do not check for null. ConsultarCheque
        /// calls them only after checking that the list is not empty.
        /// </summary>
        static double obterTotalChequesDevolvidosDestaEmpresa(List<ChequeDevolvido> listaCheques)
        {
            return Math.Round(listaCheques
                                .Where<ChequeDevolvido>(
                                    c =>
                                    {
                                        // The company is told apart by IdEmpresa, not by IP
                                        // address, despite the variable names.
                                        if (c.IdEmpresa == (int)Sistema.Registro.IdEmpresa)
                                        {
                                            return true;
                                        }

                                        return false;
                                    })
                                .Sum<ChequeDevolvido>(c => c.Valor), 2);
        }

        /// <summary>
        /// Complement of the previous helper. Each returned cheque falls into exactly one of the
        /// two totals, so together they add up to ObterTotalChequesDevolvidos before rounding.
        /// </summary>
        static double obterTotalChequesDevolvidosOutrasEmpresas(List<ChequeDevolvido> listaCheques)
        {
            return Math.Round(listaCheques
                                .Where<ChequeDevolvido>(
                                    c =>
                                    {
                                        if (c.IdEmpresa != (int)Sistema.Registro.IdEmpresa)
                                        {
                                            return true;
                                        }

                                        return false;
                                    })
                                .Sum<ChequeDevolvido>(c => c.Valor), 2);
        }

        /// <summary>
        /// Counts this company's returned cheques for the message text. A null list gives 0.
        /// </summary>
        static int obterQtdChequesDevolvidosDestaEmpresa(List<ChequeDevolvido> listaCheques)
        {
            if (listaCheques == null)
            {
                return 0;
            }

            return listaCheques
                                .Where<ChequeDevolvido>(
                                    c =>
                                    {
                                        if (c.IdEmpresa == (int)Sistema.Registro.IdEmpresa)
                                        {
                                            return true;
                                        }

                                        return false;
                                    })
                                .Count();
        }

        /// <summary>
        /// Counts other companies' returned cheques with the same IdEmpresa test, inverted. A null
        /// list gives 0.
        /// </summary>
        static int obterQtdChequesDevolvidosOutrasEmpresas(List<ChequeDevolvido> listaCheques)
        {
            if (listaCheques == null)
            {
                return 0;
            }

            return listaCheques
                                .Where<ChequeDevolvido>(
                                    c =>
                                    {
                                        if (c.IdEmpresa != (int)Sistema.Registro.IdEmpresa)
                                        {
                                            return true;
                                        }

                                        return false;
                                    })
                                .Count();
        }

        /// <summary>
        /// Sums every returned cheque, whatever its company, rounded to cents. A null list gives 0.
        /// </summary>
        public static double ObterTotalChequesDevolvidos(List<ChequeDevolvido> listaCheques)
        {
            if (listaCheques == null)
            {
                return 0;
            }

            return Math.Round(listaCheques
                                .Sum<ChequeDevolvido>(c => c.Valor), 2);
        }

        /// <summary>
        /// Loads the third-party cheques not yet settled from the back-office server, shows them in
        /// a selection grid, and returns the chosen ones. Null is returned on a query error
        /// (erroConsultaChequesPFWin is true), on an empty list after a notice, or when the grid
        /// returns no content.
        /// </summary>
        public static List<DocumentoQuitacaoPostoFacil> SolicitarSelecaoChequesTerceirosParaQuitacao(double valorTotalEsperado, string mensagemTela, out bool erroConsultaChequesPFWin)
        {
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Consultando cheques");
            List<DocumentoQuitacaoPostoFacil> listaChequesTerceiros = RecuperarChequesPreAVistaPFWin(out erroConsultaChequesPFWin);
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            if (erroConsultaChequesPFWin)
            {
                return null;
            }

            if (Util.IsNullOrEmpty(listaChequesTerceiros))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum cheque em aberto foi encontrado.", TiposMensagem.Atencao);
                return null;
            }

            //montar colunas grid
            List<Melnorel.RenlaZa.Data.Interfaces.ColunaGridSelecao> colunas = new List<Melnorel.RenlaZa.Data.Interfaces.ColunaGridSelecao>();
            // Each column binds a DocumentoQuitacaoPostoFacil property by name, so the Propriedade
            // strings must match what RecuperarChequesPreAVistaPFWin fills in. Usuario holds the
            // holder's name.
            colunas.Add(new Melnorel.RenlaZa.Data.Interfaces.ColunaGridSelecao() { Descricao = "Data Mov.", Propriedade = "DataMovimento", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.TC_DATA });
            colunas.Add(new Melnorel.RenlaZa.Data.Interfaces.ColunaGridSelecao() { Descricao = "Valor (R$)", Propriedade = "ValorTotal", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.TC_MONEY });
            colunas.Add(new Melnorel.RenlaZa.Data.Interfaces.ColunaGridSelecao() { Descricao = "Banco", Propriedade = "Banco", LarguraMinima = 40, TipoCampo = TiposCampoPesquisa.TC_NUMERICO });
            colunas.Add(new Melnorel.RenlaZa.Data.Interfaces.ColunaGridSelecao() { Descricao = "Agência", Propriedade = "Agencia", LarguraMinima = 40, TipoCampo = TiposCampoPesquisa.TC_NUMERICO });
            colunas.Add(new Melnorel.RenlaZa.Data.Interfaces.ColunaGridSelecao() { Descricao = "Conta Corrente", Propriedade = "ContaCorrente", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.TC_NUMERICO });
            colunas.Add(new Melnorel.RenlaZa.Data.Interfaces.ColunaGridSelecao() { Descricao = "Núm. Cheque", Propriedade = "NumeroDocumento", LarguraMinima = 40, TipoCampo = TiposCampoPesquisa.TC_NUMERICO });
            colunas.Add(new Melnorel.RenlaZa.Data.Interfaces.ColunaGridSelecao() { Descricao = "Titular", Propriedade = "Usuario", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.TC_ALFA_NUMERICO });

            // The expected total and the cancel confirmation text are passed to the grid. Only
            // Conteudo of its reply is read, and a null value returns null below.
            object retorno = CacheDados.ComunicacaoUsuario.SolicitarItensQuitacao("Cheques de Terceiros em Aberto", colunas, listaChequesTerceiros, mensagemTela, false, true, valorTotalEsperado, "Deseja realmente cancelar o troco com cheques de terceiros?").Conteudo;

            if (retorno == null)
            {
                return null;
            }

            // The content must be a List<object>, and the direct cast throws otherwise.
            List<object> itensRetornados = (List<object>)retorno;

            List<DocumentoQuitacaoPostoFacil> itensParaImpressao = new List<DocumentoQuitacaoPostoFacil>();

            // The cast here throws if the selection returns any item of another type.
            foreach (DocumentoQuitacaoPostoFacil itemSelecionado in itensRetornados)
            {
                itensParaImpressao.Add(itemSelecionado);
            }

            return itensParaImpressao;
        }

        /// <summary>
        /// Same flow as the third-party selection, but for the pending change cheques the company
        /// issued. The period, ordering and row limit come from the Sistema settings. Despite its
        /// name, listaChequesTerceiros holds the company's own cheques here.
        /// </summary>
        public static List<DocumentoQuitacaoPostoFacil> SolicitarSelecaoChequesPropriosParaQuitacao(double valorTotalEsperado, string mensagemTela, out bool erroConsultaChequesPFWin)
        {
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Consultando cheques");
            List<DocumentoQuitacaoPostoFacil> listaChequesTerceiros = RecuperarChequesPropriosPFWin(out erroConsultaChequesPFWin, true, true);
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            if (erroConsultaChequesPFWin)
            {
                return null;
            }

            if (Util.IsNullOrEmpty(listaChequesTerceiros))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem Cheques Troco pendentes.", TiposMensagem.Atencao);
                return null;
            }

            //montar colunas grid
            List<Melnorel.RenlaZa.Data.Interfaces.ColunaGridSelecao> colunas = new List<Melnorel.RenlaZa.Data.Interfaces.ColunaGridSelecao>();
            // The columns match what RecuperarChequesPropriosPFWin fills in, including the account
            // description taken from the joined conta_corrente table.
            colunas.Add(new Melnorel.RenlaZa.Data.Interfaces.ColunaGridSelecao() { Descricao = "Cod", Propriedade = "IdContaCorrente", LarguraMinima = 40, TipoCampo = TiposCampoPesquisa.TC_NUMERICO});
            colunas.Add(new Melnorel.RenlaZa.Data.Interfaces.ColunaGridSelecao() { Descricao = "Conta Corrente", Propriedade = "DescricaoContaCorrente", LarguraMinima = 120, TipoCampo = TiposCampoPesquisa.TC_ALFA_NUMERICO });            
            colunas.Add(new Melnorel.RenlaZa.Data.Interfaces.ColunaGridSelecao() { Descricao = "Núm. Cheque", Propriedade = "NumeroDocumento", LarguraMinima = 40, TipoCampo = TiposCampoPesquisa.TC_NUMERICO });
            colunas.Add(new Melnorel.RenlaZa.Data.Interfaces.ColunaGridSelecao() { Descricao = "Valor (R$)", Propriedade = "ValorTotal", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.TC_MONEY});
            colunas.Add(new Melnorel.RenlaZa.Data.Interfaces.ColunaGridSelecao() { Descricao = "Depósito", Propriedade = "DataDepositoTela", LarguraMinima = 80, TipoCampo = TiposCampoPesquisa.TC_DATA });
            colunas.Add(new Melnorel.RenlaZa.Data.Interfaces.ColunaGridSelecao() { Descricao = "Nome do Favorecido", Propriedade = "NomeFavorecido", LarguraMinima = 260, TipoCampo = TiposCampoPesquisa.TC_ALFA_NUMERICO });

            object retorno = CacheDados.ComunicacaoUsuario.SolicitarItensQuitacao("Cheques Próprios em Aberto", colunas, listaChequesTerceiros, mensagemTela, false, true, valorTotalEsperado, "Deseja realmente cancelar o troco com cheques próprios?", false, null, true, true).Conteudo;

            if (retorno == null)
            {
                return null;
            }

            List<object> itensRetornados = (List<object>)retorno;

            List<DocumentoQuitacaoPostoFacil> itensParaImpressao = new List<DocumentoQuitacaoPostoFacil>();

            foreach (DocumentoQuitacaoPostoFacil itemSelecionado in itensRetornados)
            {
                itensParaImpressao.Add(itemSelecionado);
            }

            return itensParaImpressao;
        }

        /// <summary>
        /// Asks the back-office server for this company's cheques with no payment receipt id and
        /// maps each row to a DocumentoQuitacaoPostoFacil tagged "CHQ_PAV". A failed call is logged
        /// and shown, and returns null with erroConsulta set to true.
        /// </summary>
        public static List<DocumentoQuitacaoPostoFacil> RecuperarChequesPreAVistaPFWin(out bool erroConsulta)
        {
            DataSet dadosConsulta = null;
            erroConsulta = false;

            try
            {
                // "first 800" caps the rows. Ordered newest movement and shift first, so any
                // cheques beyond that count are the oldest ones.
                string scriptConsultaServidorRetaguarda =
                    string.Format(@"
                                        select
                                        first 800
                                        ch.empresa_id,
                                        ch.cheque_pre_avista_id,
                                        ch.dat_movimento,
                                        ch.val_cheque,
                                        ch.nom_titular,
                                        ch.banco_id,
                                        ch.num_agencia,
                                        ch.num_conta_corrente,
                                        ch.num_cheque,
                                        ch.NUM_CPF_CNPJ
                                        from cheque_pre_avista ch
                                        where
                                        ch.empresa_id={0}
                                        and ch.recibo_pag_cheque_id is null
                                        order by ch.dat_movimento desc, ch.turno_id desc", Sistema.IdEmpresa);

                dadosConsulta = PDV.ComunicacaoRetaguarda.ObterDados(scriptConsultaServidorRetaguarda);
            }
            catch (Exception ex)
            {
                string mensagem = Util.GetExceptionDetails(ex);
                Util.GerarLog(TiposLog.Erro, "ERRO na Quitação (3): " + mensagem);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível consultar os cheques em aberto no servidor.\r\n\r\nVerifique a conexão e tente novamente.", TiposMensagem.Erro);
                erroConsulta = true;
                return null;
            }

            List<DocumentoQuitacaoPostoFacil> lista = new List<DocumentoQuitacaoPostoFacil>();

            // The empty result is returned as an empty list, and erroConsulta stays false.
            if (dadosConsulta == null || Util.IsEmpty(dadosConsulta) || Util.IsNullOrEmpty(dadosConsulta.Tables) || Util.IsNullOrEmpty(dadosConsulta.Tables[0].Rows) || Util.IsNullOrEmpty(dadosConsulta.Tables[0].Columns))
            {
                return lista;
            }

            // A failing row stops the loop, and the rows already read are still returned.
            // erroConsulta is not set in this case.
            try
            {
                foreach (DataRow rowDado in dadosConsulta.Tables[0].Rows)
                {
                    DocumentoQuitacaoPostoFacil item = new DocumentoQuitacaoPostoFacil();
                    // Columns are read by name in mixed case, and DataRow lookups by name ignore
                    // case when there is no exact match. The direct casts need dat_movimento to be
                    // a DateTime and VAL_CHEQUE a decimal, or the row throws.
                    item.DataMovimento = (DateTime)rowDado["dat_movimento"];
                    item.ValorTotal = (decimal)rowDado["VAL_CHEQUE"];
                    item.Usuario = rowDado["NOM_TITULAR"].ToString();
                    item.Banco = rowDado["BANCO_ID"].ToString();
                    item.Agencia = rowDado["NUM_AGENCIA"].ToString();
                    item.ContaCorrente = rowDado["NUM_CONTA_CORRENTE"].ToString();
                    item.NumeroDocumento = rowDado["NUM_CHEQUE"].ToString();
                    item.IdEmpresa = Util.ToInt32(rowDado["empresa_id"].ToString());
                    item.IdDocumento = Util.ToInt32(rowDado["cheque_pre_avista_id"].ToString());
                    item.CPFCNPJ = rowDado["NUM_CPF_CNPJ"].ToString();
                    // This tag sets these rows apart from the "CHQ_EMIT" rows of the own-cheque
                    // query.
                    item.Documento = "CHQ_PAV";
                    lista.Add(item);
                }
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Erro, "ERRO na consulta de cheques em aberto no PFWin: " + Util.GetExceptionDetails(ex));
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Houve uma falha na consulta dos cheques. Se o erro persistir, entre em contato com o suporte técnico.", TiposMensagem.Erro);
            }

            return lista;
        }

        /// <summary>
        /// Uses the configured row limit from Sistema and skips the totals query. The count and sum
        /// outputs are thrown away.
        /// </summary>
        public static List<DocumentoQuitacaoPostoFacil> RecuperarChequesPropriosPFWin(out bool erroConsulta, bool mostrarMsgErro, bool mostrarMsgProcessando)
        {
            int qtdTotalChequesPendentes;
            double somaValorChequesPendentes;

            return RecuperarChequesPropriosPFWin(out erroConsulta, mostrarMsgErro, mostrarMsgProcessando, Sistema.QtdChequesTrocoConsultadosPFWin, false, out qtdTotalChequesPendentes, out somaValorChequesPendentes);
        }

        /// <summary>
        /// Passes a null cheque number, so no number filter is added.
        /// </summary>
        public static List<DocumentoQuitacaoPostoFacil> RecuperarChequesPropriosPFWin(out bool erroConsulta, bool mostrarMsgErro, bool mostrarMsgProcessando, int qtdLimiteChequesRetornados, bool consultarQtdTotalChequesPendentes, out int qtdTotalChequesPendentes, out double somaValorChequesPendentes)
        {
            return RecuperarChequesPropriosPFWin(out erroConsulta, mostrarMsgErro, mostrarMsgProcessando, qtdLimiteChequesRetornados, consultarQtdTotalChequesPendentes, out qtdTotalChequesPendentes, out somaValorChequesPendentes, null);
        }

        /// <summary>
        /// Builds one SQL text for pending, non-cancelled cheques of type 'T'. Optional filters
        /// cover terminal, company, inclusion period and cheque number, and a count-and-sum command
        /// can follow. Rows are mapped to "CHQ_EMIT" items. erroConsulta is true only when the
        /// server call throws, and in that case null is returned.
        /// </summary>
        public static List<DocumentoQuitacaoPostoFacil> RecuperarChequesPropriosPFWin(out bool erroConsulta, bool mostrarMsgErro, bool mostrarMsgProcessando, int qtdLimiteChequesRetornados, bool consultarQtdTotalChequesPendentes, out int qtdTotalChequesPendentes, out double somaValorChequesPendentes, int? numeroChequeSolicitado)
        {
            if (mostrarMsgProcessando)
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Consultando cheques troco pendentes");
            }

            DataSet dadosConsulta = null;
            erroConsulta = false;
            qtdTotalChequesPendentes = 0;
            somaValorChequesPendentes = 0;

            try
            {
                string strWhere = @" where
                                        ch.tipo='T' 
                                        and ch.sn_pendente='S'
                                        AND ch.sn_cancelado='N'";

                // With the per-terminal setting "s", only cheques issued by this terminal's PDV_ID
                // are listed.
                if (LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.PERFIL_CHAVE_IMPRIMIR_CHEQUE_TROCO_POR_CAIXA) == "s")
                {
                    strWhere += string.Format(" AND ch.PDV_ID={0}", Sistema.NumeroTerminal);
                }

                // Zero means current accounts are not shared between companies, so the list is
                // limited to this company.
                if (Sistema.Registro.IdEmpresaContasCorrentes == 0)
                {
                    strWhere += string.Format(" AND ch.empresa_id={0}", Sistema.IdEmpresa);
                }

                // The period limits cheques by inclusion date. For example, a movement date of
                // 15/03 with a 2-month period gives dat_inclusao >= 15/01.
                strWhere += string.Format(" AND ch.dat_inclusao >= '{0:yyyy-MM-dd}'", Sistema.UltimoCaixa.DataMovimento.AddMonths(-Sistema.PeriodoEmMesesChequesTrocoConsultadosPFWin));

                if (numeroChequeSolicitado != null)
                {
                    // numeroChequeSolicitado is already known not to be null here, so the ?? 0
                    // fallback is never used.
                    strWhere += string.Format(" AND cast(ch.num_cheque as integer) = {0}", numeroChequeSolicitado ?? 0);
                }

                // The left join keeps cheques whose account row is missing. Their bank, agency and
                // account columns then come back as DBNull and read as empty strings.
                string scriptConsultaServidorRetaguarda =
                    string.Format(@"
                                        select
                                        first {0}
                                        ch.empresa_id,
                                        ch.cheque_emitido_id,
                                        ch.dat_movimento,
                                        ch.val_total,
                                        ch.nominal,
                                        cc.banco_id,
                                        cc.num_agencia,
                                        cc.num_conta_corrente,
                                        ch.num_cheque,
                                        ch.conta_corrente_id,
                                        ch.pdv_id,
                                        ch.dat_inclusao,
                                        cc.descricao as conta_corrente_descr
                                        from cheque_emitido ch
                                        left join conta_corrente cc on cc.conta_corrente_id = ch.conta_corrente_id and cc.empresa_id = ch.empresa_conta_corrente_id
                                        {1}", qtdLimiteChequesRetornados, strWhere);

                // The three orderings are: 0 for newest inclusion first, 1 for oldest inclusion
                // first, and any other value for movement date, shift and cheque number.
                if (Sistema.OrdenacaoChequesTrocoConsultadosPFWin == 0) //Mais recentes primeiro
                {
                    scriptConsultaServidorRetaguarda += " order by ch.dat_inclusao desc";
                }
                else if (Sistema.OrdenacaoChequesTrocoConsultadosPFWin == 1) //Mais antigos primeiro
                {
                    scriptConsultaServidorRetaguarda += " order by ch.dat_inclusao asc";
                }
                else
                {
                    scriptConsultaServidorRetaguarda += " order by ch.dat_movimento desc, ch.turno_id desc, ch.num_cheque asc";
                }

                // The count and sum use the same filter without the "first N" limit, so they cover
                // every pending cheque. They are sent as a second command and come back as
                // Tables[1].
                if (consultarQtdTotalChequesPendentes)
                {
                    // SeparadorComandos lets ObterDados run both commands in one call, and each
                    // result comes back as its own table.
                    scriptConsultaServidorRetaguarda += PDV.ComunicacaoRetaguarda.SeparadorComandos;
                    scriptConsultaServidorRetaguarda += "SELECT COUNT(*), SUM(ch.val_total) FROM cheque_emitido ch " + strWhere;
                }

                dadosConsulta = PDV.ComunicacaoRetaguarda.ObterDados(scriptConsultaServidorRetaguarda);
            }
            catch (Exception ex)
            {
                string mensagem = Util.GetExceptionDetails(ex);
                Util.GerarLog(TiposLog.Erro, "ERRO na Quitação (3): " + mensagem);

                // With mostrarMsgErro false, the failure is only logged and reported through
                // erroConsulta.
                if (mostrarMsgErro)
                {
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível consultar os cheques em aberto no servidor.\r\n\r\nVerifique a conexão e tente novamente.", TiposMensagem.Erro);
                }

                erroConsulta = true;
                return null;
            }

            List<DocumentoQuitacaoPostoFacil> lista = new List<DocumentoQuitacaoPostoFacil>();

            // When there are no rows, an empty list is returned, not null. Callers can therefore
            // tell "nothing found" apart from "query failed", which has erroConsulta set to true.
            if (dadosConsulta == null || Util.IsEmpty(dadosConsulta) || Util.IsNullOrEmpty(dadosConsulta.Tables) || Util.IsNullOrEmpty(dadosConsulta.Tables[0].Rows) || Util.IsNullOrEmpty(dadosConsulta.Tables[0].Columns))
            {
                // The status is hidden here too, so every path that returns a list hides it when
                // it was shown.
                if (mostrarMsgProcessando)
                {
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                }
                return lista;
            }

            try
            {
                foreach (DataRow rowDado in dadosConsulta.Tables[0].Rows)
                {
                    DocumentoQuitacaoPostoFacil item = new DocumentoQuitacaoPostoFacil();
                    item.IdContaCorrente = Util.ToInt32(rowDado["conta_corrente_id"].ToString());
                    item.DescricaoContaCorrente = rowDado["conta_corrente_descr"].ToString();
                    // val_total must come back as decimal. Any other type throws and ends the
                    // loop, and the rows read so far are kept.
                    item.ValorTotal = (decimal)rowDado["val_total"];
                    item.Usuario = rowDado["nominal"].ToString();
                    item.Banco = rowDado["BANCO_ID"].ToString();
                    item.Agencia = rowDado["NUM_AGENCIA"].ToString();
                    item.ContaCorrente = rowDado["NUM_CONTA_CORRENTE"].ToString();
                    item.NumeroDocumento = rowDado["NUM_CHEQUE"].ToString();
                    item.IdEmpresa = Util.ToInt32(rowDado["empresa_id"].ToString());
                    item.IdDocumento = Util.ToInt32(rowDado["cheque_emitido_id"].ToString());
                    item.NumeroPDV = Util.ToInt32(rowDado["pdv_id"].ToString());

                    // A bad inclusion date leaves DataInclusao unset and does not drop the row.
                    try
                    {
                        item.DataInclusao = Util.ToDateTime(rowDado["dat_inclusao"].ToString());
                    }
                    catch
                    {
                    }

                    item.Documento = "CHQ_EMIT";
                    lista.Add(item);
                }
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Erro, "ERRO na consulta de cheques em aberto no PFWin: " + Util.GetExceptionDetails(ex));

                if (mostrarMsgErro)
                {
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Houve uma falha na consulta dos cheques. Se o erro persistir, entre em contato com o suporte técnico.", TiposMensagem.Erro);
                }
            }

            // Read even when mapping the rows failed partway, because the totals come from their
            // own table.
            if (consultarQtdTotalChequesPendentes)
            {
                // The totals are read only when a second table comes back with rows and at least
                // two columns.
                if (dadosConsulta.Tables.Count > 1 && !Util.IsNullOrEmpty(dadosConsulta.Tables[1].Rows) && dadosConsulta.Tables[1].Columns != null && dadosConsulta.Tables[1].Columns.Count >= 2)
                {
                    qtdTotalChequesPendentes = Util.ToInt32(dadosConsulta.Tables[1].Rows[0][0].ToString());
                    // Commas are replaced with dots before parsing, so a sum returned with a
                    // decimal comma is read with a dot.
                    somaValorChequesPendentes = Util.ToDouble(dadosConsulta.Tables[1].Rows[0][1].ToString().Replace(",", "."));
                }
            }

            if (mostrarMsgProcessando)
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }

            return lista;
        }

        /// <summary>
        /// Queries the external cheque service up to three times with the configured customer code,
        /// user and password, and parses its fixed-layout reply into a
        /// RetornoConsultaFederalCheque. Only the digits of the document and of the CMC7 line are
        /// sent. An empty document returns null before the status is shown. Every other path
        /// returns a result and hides the status.
        /// </summary>
        public static RetornoConsultaFederalCheque ConsultarFederalCheque(string cpfCnpj, DateTime dataDepositoCheque, double valorCheque, string cmc7)
        {
            cpfCnpj = Util.ObterApenasNumeros(cpfCnpj);
            if (Util.IsNullOrTrimEmpty(cpfCnpj))
            {
                return null;
            }

            string codigoClienteFederalCheque = Sistema.Registro.CodigoClienteFederalCheque ?? string.Empty;
            // The user code is sent as an int, so it is converted from the registration text
            // before the call.
            int codigoUsuarioFederalCheque = Util.ToInt32((Sistema.Registro.CodigoUsuarioFederalCheque ?? string.Empty));
            string senhaUsuarioFederalCheque = Sistema.Registro.SenhaUsuarioFederalCheque ?? string.Empty;
            cmc7 = Util.ObterApenasNumeros(cmc7 ?? string.Empty);

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Consultando Federal Cheque");

            string respostaConsultaFC = string.Empty;

            bool falhaTentarNovamente = false;
            // The loop makes at most three attempts and stops at the first one that does not
            // throw. The content of the response is not checked inside the loop.
            for (int loopTentativas = 1; loopTentativas <= 3; loopTentativas++)
            {
                falhaTentarNovamente = false;

                try
                {
                    // From the second attempt on, the client is dropped and rebuilt after about
                    // one second (ten pauses of 100 ms). A client left faulted by the earlier
                    // exception is therefore never reused.
                    if (loopTentativas > 1) //criar novamente o client do Federal Cheque à partir da segunda tentativa
                    {
                        clientFederalCheque = null;
                        for (int loopEspera = 1; loopEspera <= 10; loopEspera++)
                        {
                            Thread.Sleep(100);
                        }
                    }

                    if (clientFederalCheque == null)
                    {
                        clientFederalCheque = new WFS.WebServiceSoapClient();
                    }

                    // These four values are sent unchanged on every call, whatever the length of
                    // the document.
                    int tipoPessoa = 1; //Fisica
                    int tipoConsulta = 2; //Risco crédito
                    int ambienteAcesso = 1; //Real
                    int versaoRetorno = 3;

                    // This line logs the call parameters, but not the password.
                    Util.GerarLog(TiposLog.Erro, "Executando consulta Federal Cheque (tentativa " + loopTentativas.ToString() + "): " + string.Format("CodCliente: {0}, CodUsuario: {1}, CPF/CNPJ: {2}, DataDepositoCheque: {3:dd/MM/yyyy}, Valor: {4:c}, CMC7: {5}", codigoClienteFederalCheque, codigoUsuarioFederalCheque, cpfCnpj, dataDepositoCheque, valorCheque, cmc7));

                    // The password is sent here but left out of the log line above.
                    respostaConsultaFC = clientFederalCheque.Consultar(codigoClienteFederalCheque, codigoUsuarioFederalCheque, senhaUsuarioFederalCheque, cpfCnpj, dataDepositoCheque, valorCheque, cmc7, tipoPessoa, tipoConsulta, ambienteAcesso, versaoRetorno);

                    Util.GerarLog(TiposLog.Erro, "Resposta Federal Cheque: " + respostaConsultaFC);
                }
                catch (Exception ex)
                {
                    falhaTentarNovamente = true;
                    string msgErro = Util.GetExceptionDetails(ex);
                    Util.GerarLog(TiposLog.Erro, string.Format("ERRO na consulta FEDERAL CHEQUE (tentativa {0}): {1}", loopTentativas, msgErro));
                }

                if (falhaTentarNovamente == false)
                {
                    break;
                }
            }

            RetornoConsultaFederalCheque retornoConsultaFC = new RetornoConsultaFederalCheque();

            // The response must be longer than 15 characters: 10 for the protocol, 1 for the
            // result digit and 4 for the text length. Anything shorter, including an empty string
            // after all three attempts failed, is reported as an error.
            if (respostaConsultaFC.Length > (10 + 1 + 4))
            {
                //Protocolo de consulta
                retornoConsultaFC.ProtocoloConsulta = respostaConsultaFC.Substring(0, 10);

                //Resultado consulta
                string resuConsulta = respostaConsultaFC.Substring(10, 1);

                // For example, a reply that starts with "0123456789", then "2", then "0015" gives
                // protocol "0123456789", result 2, and a 15-character text starting at index 15.
                retornoConsultaFC.ResultadoNumericoConsulta = Util.ToInt32(resuConsulta);

                TiposResultadoConsultaFederalCheque resultadoConsulta;
                // Enum.TryParse also succeeds for a digit that has no matching member, so such a
                // digit becomes that numeric value and not RetornoIndefinido.
                if (!Enum.TryParse<TiposResultadoConsultaFederalCheque>(resuConsulta, out resultadoConsulta))
                {
                    resultadoConsulta = TiposResultadoConsultaFederalCheque.RetornoIndefinido;
                }

                retornoConsultaFC.Resultado = resultadoConsulta;


                //Texto retorno
                int tamanhoMensagemRetorno = Util.ToInt32(respostaConsultaFC.Substring(11, 4));
                const string TERMINADOR_QUEBRA_LINHA = "\r\n";
                // Line breaks are normalised to CRLF before the substring is taken, so the
                // declared length counts characters of the normalised text. If the normalised text
                // is shorter than 15 plus the declared length, Substring throws.
                string textoRetorno = respostaConsultaFC.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", TERMINADOR_QUEBRA_LINHA).Substring(15, tamanhoMensagemRetorno);

                // After normalisation, a text ending in a break ends in "\r\n". Trimming one "\n"
                // and then one "\r" removes exactly one trailing break.
                if (textoRetorno.EndsWith("\n"))
                {
                    textoRetorno = textoRetorno.Substring(0, textoRetorno.Length - 1);
                }

                if (textoRetorno.EndsWith("\r"))
                {
                    textoRetorno = textoRetorno.Substring(0, textoRetorno.Length - 1);
                }

                retornoConsultaFC.TextoRetorno = textoRetorno;
            }
            else
            {
                retornoConsultaFC.Resultado = TiposResultadoConsultaFederalCheque.Erro;
                retornoConsultaFC.TextoRetorno = "Não foi possível realizar a consulta FEDERAL CHEQUE.\r\nVerifique a conexão com a Internet";
            }

            // Even when some text was parsed, a failure on the last attempt forces the result to
            // Erro.
            if (falhaTentarNovamente)
            {
                retornoConsultaFC.Resultado = TiposResultadoConsultaFederalCheque.Erro;
            }

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            return retornoConsultaFC;
        }

        #region Emissão de cheque

        /// <summary>
        /// Both bounds are inclusive, so the movement date itself and the 90th day after it pass.
        /// data is compared by its date part, while the movement date is used as stored.
        /// </summary>
        public static bool ValidarDataDepositoChequeTrocoProprio(DateTime data, bool apresentarMsg)
        {
            // The valid range is from the movement date up to 90 days after it. For example,
            // movement 01/01 allows 01/01 through 01/04.
            if (data.Date < Sistema.UltimoCaixa.DataMovimento)
            {
                if (apresentarMsg)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A data de depósito não pode ser anterior à data de movimento do caixa atual", TiposMensagem.Validacao);
                }
                return false;
            }

            DateTime dataMax_DataAtualMaisNoventaDias = Sistema.UltimoCaixa.DataMovimento.AddDays(90);
            if (data.Date > dataMax_DataAtualMaisNoventaDias.Date)
            {
                if (apresentarMsg)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("A data de depósito deve ser no máximo {0:dd/MM/yyyy} (90 dias)", dataMax_DataAtualMaisNoventaDias), TiposMensagem.Validacao);
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Rejects a missing or blank payee name and, when apresentarMsg is true, tells the
        /// operator.
        /// </summary>
        public static bool ValidarNomeFavorecidoChequeTrocoProprio(string nome, bool apresentarMsg)
        {
            if (Util.IsNullOrTrimEmpty(nome))
            {
                if (apresentarMsg)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O nome do favorecido deve ser informado", TiposMensagem.Validacao);
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Lays out a change cheque as fixed-position text for the dot-matrix printer. Each layout
        /// field gives a 1-based line and column, and incluirCampoImpressao writes the text there.
        /// The fields are placed in this order: amount, amount in words on two lines, payee, city,
        /// day, month name, year and observation. A later field overwrites an earlier one where
        /// they overlap.
        /// </summary>
        private static string montarTextoImpressaoChequeTroco(ChequeEmitido chequeTroco, LayoutImpressaoCheque layout)
        {
            // Layouts with fewer than 15 lines are replaced by 20 lines. Field Y positions beyond
            // the array size would throw in incluirCampoImpressao.
            int numeroLinhasProcessar = layout.NumeroLinhas;
            if (numeroLinhasProcessar < 15)
            {
                numeroLinhasProcessar = 20;
            }

            string[] linhasImpressao = new string[numeroLinhasProcessar];

            // The amount is framed with # on both sides. For example, 150.5 prints as #150.50#,
            // with the decimal separator of the current culture.
            incluirCampoImpressao(ref linhasImpressao, layout.ValorY, layout.ValorX, string.Format("#{0:0.00}#", chequeTroco.ValorTotal));

            // The words are split into lines no longer than the first field's width. The pieces
            // that go into the second field therefore have that width as well.
            List<string> linhasExtenso = Util.DividirTextoEmLinhas(Util.ObterValorPorExtenso(chequeTroco.ValorTotal), layout.Extenso1Tamanho);

            // A value that fits on one line is filled with asterisks up to the field width, so
            // nothing can be added after it.
            string primeiraLinhaExtenso = linhasExtenso[0];
            if (primeiraLinhaExtenso.Length < layout.Extenso1Tamanho && linhasExtenso.Count == 1)
            {
                // For example, width 12 with "dez reais" (9 characters) becomes "dez reais **".
                primeiraLinhaExtenso = (primeiraLinhaExtenso + " ").PadRight(layout.Extenso1Tamanho, '*');
            }

            incluirCampoImpressao(ref linhasImpressao, layout.Extenso1Y, layout.Extenso1X, primeiraLinhaExtenso);

            string extensoSegundaLinha = string.Empty;
            if (linhasExtenso.Count > 1)
            {
                // Every line after the first is joined into the second field and then cut to its
                // width.
                if (linhasExtenso.Count > 2)
                {
                    // GetRange(1, Count - 1) takes every line after the first. For example, lines
                    // A, B and C give "B C" before the cut to the second width.
                    extensoSegundaLinha = string.Join(" ", linhasExtenso.GetRange(1, linhasExtenso.Count - 1));
                }
                else
                {
                    extensoSegundaLinha = linhasExtenso[1];
                }
            }

            extensoSegundaLinha = Util.SubstringEx(extensoSegundaLinha, layout.Extenso2Tamanho);
            // A short second line is padded with asterisks. When the value fit on one line, this
            // second field is all asterisks.
            if (extensoSegundaLinha.Length < layout.Extenso2Tamanho)
            {
                if (extensoSegundaLinha.Length > 0)
                {
                    extensoSegundaLinha = extensoSegundaLinha + " ";
                }
                // For example, width 10 with "mil" gives "mil ******". An empty string gives ten
                // asterisks.
                extensoSegundaLinha = extensoSegundaLinha.PadRight(layout.Extenso2Tamanho, '*');
            }

            incluirCampoImpressao(ref linhasImpressao, layout.Extenso2Y, layout.Extenso2X, extensoSegundaLinha);

            if (!Util.IsNullOrTrimEmpty(chequeTroco.Nominal))
            {
                incluirCampoImpressao(ref linhasImpressao, layout.NominalY, layout.NominalX, chequeTroco.Nominal);
            }

            // The city comes from the system registration, not from the cheque, so every change
            // cheque shows the same city.
            incluirCampoImpressao(ref linhasImpressao, layout.CidadeY, layout.CidadeX, Sistema.Registro.Cidade);

            // Day, month and year come from the movement date. The deposit date appears only in
            // the observation that the caller builds.
            incluirCampoImpressao(ref linhasImpressao, layout.DiaY, layout.DiaX, chequeTroco.DataMovimento.Day.ToString("00"));
            incluirCampoImpressao(ref linhasImpressao, layout.MesY, layout.MesX, Util.ObterDescricaoMes(chequeTroco.DataMovimento.Month));
            incluirCampoImpressao(ref linhasImpressao, layout.AnoY, layout.AnoX, chequeTroco.DataMovimento.Year.ToString("0000"));

            if (!Util.IsNullOrTrimEmpty(chequeTroco.Observacao))
            {
                // The observation is cut to the width of the second amount-in-words line.
                incluirCampoImpressao(ref linhasImpressao, layout.ObservacaoY, layout.ObservacaoX, Util.SubstringEx(chequeTroco.Observacao, layout.Extenso2Tamanho));
            }

            // Lines that never got a field are null, and Join writes them as empty lines. This
            // keeps the vertical layout on the form.
            return string.Join("\r\n", linhasImpressao);
        }

        /// <summary>
        /// Writes texto into the array through ref, so the returned array is that same array, and
        /// the callers in this class ignore it.
        /// </summary>
        private static string[] incluirCampoImpressao(ref string[] linhasImpressao, int numLinha, int numColuna, string texto)
        {
            // numLinha and numColuna are 1-based. A line number of zero or above the array size
            // throws.
            string textoExistenteNaLinha = linhasImpressao[numLinha - 1];

            string textoNovo;

            // On an empty line the text is placed after numColuna - 1 spaces. For example, column
            // 5 gives four spaces before the text.
            if (Util.IsNullOrEmpty(textoExistenteNaLinha))
            {
                textoNovo = (new string(' ', numColuna - 1)) + texto;
            }
            else
            {
                // When the line already has text, the new field gets a space on each side and
                // starts one column earlier. This way it does not run into its neighbour.
                texto += " ";
                if (numColuna > 1)
                {
                    texto = " " + texto;
                    numColuna--;
                }

                // If the line ends before the column, it is padded up to the column. Otherwise the
                // line is widened when needed and the characters under the field are overwritten.
                if (textoExistenteNaLinha.Length < numColuna)
                {
                    // For example, line "ABC" with column 6 and text "X": the text becomes " X "
                    // at column 5, and the line becomes "ABC  X ", which puts X at column 6.
                    textoNovo = textoExistenteNaLinha.PadRight(numColuna - 1) + texto;
                }
                else
                {
                    if (textoExistenteNaLinha.Length < (numColuna - 1) + texto.Length)
                    {
                        textoExistenteNaLinha = textoExistenteNaLinha.PadRight((numColuna - 1) + texto.Length);
                    }
                    // For example, line "ABCDEFGH" with column 4 and text "Z": " Z " replaces
                    // three characters from index 2, giving "AB Z FGH" with Z at column 4.
                    textoNovo = textoExistenteNaLinha.Remove(numColuna - 1, texto.Length).Insert(numColuna - 1, texto);
                }
            }

            linhasImpressao[numLinha - 1] = textoNovo;

            return linhasImpressao;
        }

        /// <summary>
        /// Prints the change cheques marked PreenchidoCFWIN for an operation, following the print
        /// mode and printer type settings. Mode 1 with type 2 hands them to the cheque printer
        /// through imprimirCheques. Otherwise each cheque is laid out from its account's layout and
        /// sent to the dot-matrix port: one at a time with a copy outside mode 2, or all together
        /// after a final confirmation in mode 2. Nothing happens when the mode is zero or less, or
        /// when there is no filled change cheque.
        /// </summary>
        public static void TratarImpressaoChequesTroco(Dictionary<FormasTroco, ItemTrocoOperacao> itensTrocoPorForma, List<Data.Pagamento> pagamentosOperacao)
        {
            if (Util.IsNullOrEmpty(itensTrocoPorForma) || itensTrocoPorForma.ContainsKey(FormasTroco.Cheque) == false)
            {
                return;
            }

            int modoImpressao = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.PERFIL_CHAVE_IMPRIMIR_CHEQUE_TROCO));
            if (modoImpressao <= 0)
            {
                return;
            }

            List<DadosChequeImpressao> chequesImprimir = null;

            // Every value in the dictionary is scanned and filtered by FormaTroco, even though the
            // check above has already confirmed that the Cheque key exists.
            foreach (ItemTrocoOperacao itemTroco in itensTrocoPorForma.Values)
            {
                if (itemTroco.FormaTroco == FormasTroco.Cheque && Util.IsNullOrEmpty(itemTroco.ChequesEmitidos) == false)
                {
                    foreach (ChequeEmitido chequeEmitido in itemTroco.ChequesEmitidos)
                    {
                        if (chequeEmitido.PreenchidoCFWIN)
                        {
                            if (chequesImprimir == null)
                            {
                               chequesImprimir = new List<DadosChequeImpressao>();
                            }

                            chequesImprimir.Add(new DadosChequeImpressao(chequeEmitido, true));
                        }
                    }
                }
            }

            if (Util.IsNullOrEmpty((IList)chequesImprimir))
            {
                return;
            }

            int tipoImpressoraChequeTroco = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.PERFIL_CHAVE_IMPRESSORA_CHEQUE_TROCO));
            if (tipoImpressoraChequeTroco <= 0)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi configurada a impressora para impressão de Cheque Troco.\r\n\r\nNão será possível imprimí-los.", TiposMensagem.Erro);
                return;
            }

            // With mode 1 and printer type 2, the cheques go to the cheque printer. Nothing is
            // printed when that printer is not in use.
            if (modoImpressao == 1 && tipoImpressoraChequeTroco == 2)
            {
                // This branch always returns, so the dot-matrix path below never runs for mode 1
                // with type 2.
                if (Sistema.UtilizaImpressoraCheques)
                {
                    imprimirCheques(chequesImprimir, itensTrocoPorForma[FormasTroco.Cheque], pagamentosOperacao);
                }
                return;
            }

            int numeroPortaImpressoraMatricial = 0;

            // Mode 2 sends everything to the dot-matrix printer in one job, and type 1 always uses
            // it. In both cases a port is required.
            if (modoImpressao == 2 || tipoImpressoraChequeTroco == 1)
            {
                numeroPortaImpressoraMatricial = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.PERFIL_CHAVE_PORTA_IMPRESSORA_MATRICIAL_CHEQUE_TROCO));
                if (numeroPortaImpressoraMatricial <= 0)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi configurada a porta de comunicação com a impressora matricial.\r\n\r\nNão será possível imprimir o(s) Cheque(s) Troco.", TiposMensagem.Erro);
                    return;
                }
            }

            // These line and column offsets move the whole text on the form.
            // comandarImpressaoChequesImpressoraMatricial applies them to every job, copies
            // included.
            int qtdLinhasRecuo = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.PERFIL_CHAVE_QTD_LINHAS_RECUO_IMPRESSAO_CHEQUE_MATRICIAL));
            int qtdColunasRecuo = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.PERFIL_CHAVE_QTD_COLUNAS_RECUO_IMPRESSAO_CHEQUE_MATRICIAL));

            string textoCheques = string.Empty;
            int qtdChequesImprimir = 0;

            int loopCheque = 0;
            foreach (DadosChequeImpressao chqImprimir in chequesImprimir)
            {
                string descricaoCheque = chqImprimir.ObterDescricaoCheque();

                loopCheque++;

                // Each failed check reports the cheque and moves on to the next one. The operator
                // is not asked whether to cancel the rest.
                if (chqImprimir.ChequeTrocoOriginal.ContaCorrente == null || chqImprimir.ChequeTrocoOriginal.ContaCorrente.Id <= 0)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(descricaoCheque + "\r\n\r\nEsse cheque não está vinculado a nenhuma conta corrente, portanto não será possível imprimí-lo", TiposMensagem.Erro);
                    continue;
                }

                if (chqImprimir.ChequeTrocoOriginal.ContaCorrente.IdLayoutImpressaoCheques <= 0)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(descricaoCheque + "\r\n\r\nA conta corrente vinculada a esse cheque não está vinculada a nenhum modelo de impressão de cheques, portanto não será possível imprimí-lo", TiposMensagem.Erro);
                    continue;
                }

                // The layout is read by its id from the session. A missing row yields null, which
                // is reported below.
                LayoutImpressaoCheque layout = recuperarLayoutImpressaoCheque(chqImprimir.ChequeTrocoOriginal.ContaCorrente);

                if (layout == null)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(descricaoCheque + "\r\n\r\nA conta corrente vinculada a esse cheque está vinculada a um modelo de impressão de cheques inválido, portanto não será possível imprimí-lo", TiposMensagem.Erro);
                    continue;
                }

                // The observation is written onto the ChequeEmitido itself, so it stays set after
                // printing.
                chqImprimir.ChequeTrocoOriginal.Observacao = "CHEQUE TROCO";
                if (chqImprimir.ChequeTrocoOriginal.DataDeposito > chqImprimir.ChequeTrocoOriginal.DataMovimento)
                {
                    chqImprimir.ChequeTrocoOriginal.Observacao += " - BOM PARA " + chqImprimir.ChequeTrocoOriginal.DataDeposito.ToString("dd/MM/yyyy");
                }

                string textoCheque = montarTextoImpressaoChequeTroco(chqImprimir.ChequeTrocoOriginal, layout);

                // In mode 2 the cheques are only collected here, separated by CRLF. They are
                // printed together after the loop, with no copy.
                if (modoImpressao == 2)
                {
                    if (textoCheques.Length > 0)
                    {
                        textoCheques += "\r\n";
                    }
                    textoCheques += textoCheque;
                    qtdChequesImprimir++;
                    continue;
                }

                // Asks the operator to confirm each cheque. A count of 1 is passed, so any error
                // message uses the singular.
                if (CacheDados.ComunicacaoUsuario.ApresentarMensagemOKCancelar(string.Format("Número: {0}\r\nValor: {1:c}\r\n\r\nPrepare o cheque acima para impressão e pressione 'OK'", chqImprimir.Numero, chqImprimir.Valor), TiposMensagem.Pergunta, "Impressão de Cheque"))
                {
                    // The copy is offered only if the cheque itself printed. Cancelling one cheque
                    // moves on to the next one, unless the user cancels all of them.
                    if (comandarImpressaoChequesImpressoraMatricial(numeroPortaImpressoraMatricial, textoCheque, 1, qtdLinhasRecuo, qtdColunasRecuo))
                    {
                        if (CacheDados.ComunicacaoUsuario.ApresentarMensagemOKCancelar(string.Format("Número: {0}\r\nValor: {1:c}\r\n\r\nPrepare a folha para a impressão da cópia do cheque acima e pressione 'OK'", chqImprimir.Numero, chqImprimir.Valor), TiposMensagem.Pergunta, "Impressão de Cópia de Cheque"))
                        {
                            // The copy is indented 5 columns and then gets the profile's column
                            // offset on top when it is printed.
                            textoCheque = montarTextoCopiaChequeTroco(chqImprimir.ChequeTrocoOriginal, itensTrocoPorForma[FormasTroco.Cheque], pagamentosOperacao, 5);
                            comandarImpressaoChequesImpressoraMatricial(numeroPortaImpressoraMatricial, textoCheque, 1, qtdLinhasRecuo, qtdColunasRecuo);
                        }
                    }
                }
                else
                {
                    // On the last cheque, cancelling just ends the loop, and nothing is printed
                    // for that cheque.
                    if (loopCheque < chequesImprimir.Count)
                    {
                        if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Deseja cancelar a impressão de todos os cheques?", TiposMensagem.Pergunta))
                        {
                            return;
                        }
                    }
                }
            }

            // Cheques skipped by the checks above are not counted, so this confirmation covers
            // only the texts that were collected.
            if (modoImpressao == 2 && qtdChequesImprimir > 0)
            {
                bool plural = qtdChequesImprimir > 1;
                // {0} appears twice, so both words get the plural s, for example "dos cheques".
                if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(string.Format("Deseja iniciar a impressão do{0} cheque{0}?", plural ? "s" : string.Empty), TiposMensagem.Pergunta))
                {
                    comandarImpressaoChequesImpressoraMatricial(numeroPortaImpressoraMatricial, textoCheques, qtdChequesImprimir, qtdLinhasRecuo, qtdColunasRecuo);
                }
            }
        }

        /// <summary>
        /// Builds the copy text: a header with number, value, account, dates, shift, terminal and
        /// payee, then the origin of the change and the payments received with the operation.
        /// Accents and non-printable characters are stripped. When colunasRecuo is positive, every
        /// line is prefixed with that many spaces.
        /// </summary>
        private static string montarTextoCopiaChequeTroco(ChequeEmitido chq, ItemTrocoOperacao itemTroco, List<Data.Pagamento> pagamentosOperacao, int colunasRecuo)
        {
            string origemTroco = string.Empty;
            Venda venda = null;
            // Stays MinValue when no origin matches, and is then passed as it is to the card
            // deposit date calculation below.
            DateTime dataMovCaixa = DateTime.MinValue;
            // Only one origin is used, in this order: sale, payment exchange, settlement, revenue,
            // advance. When none applies, the origin text stays empty.
            if (itemTroco.Venda != null && itemTroco.Venda.Id > 0)
            {
                venda = itemTroco.Venda;
                dataMovCaixa = venda.Caixa.DataMovimento;

                if (itemTroco.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscal)
                {
                    // This assumes a cupom fiscal sale carries a CupomFiscal document. Otherwise
                    // the cast gives null and the next line throws.
                    CupomFiscal cupomfiscal = itemTroco.Venda.DocumentoFiscal as CupomFiscal;
                    origemTroco = string.Format("VENDA ECF:{0:000} COO:{1:000000} VALOR: {2:c}", cupomfiscal.ECF.NumeroECF, cupomfiscal.ContadorOrdemOperacao, itemTroco.Venda.ValorTotalLiquido);
                }
                else
                {
                    origemTroco = string.Format("VENDA {0}:{1:000000} PDV:{2} VALOR: {3:c}", itemTroco.Venda.NomeTipoDocumentoFiscal, itemTroco.Venda.NumeroDocumentoFiscal, itemTroco.Venda.Caixa.NumeroPDV, itemTroco.Venda.ValorTotalLiquido);
                }
            }
            else if (itemTroco.TrocaFormasPgto != null && itemTroco.TrocaFormasPgto.Id > 0)
            {
                dataMovCaixa = itemTroco.TrocaFormasPgto.Caixa.DataMovimento;
                origemTroco = string.Format("TROCA FORMAS PGTO {0}- VALOR: {1:c}", itemTroco.TrocaFormasPgto.Cliente != null && itemTroco.TrocaFormasPgto.Cliente.Id > 0 ? string.Format("CLI:{0}-{1} ", itemTroco.TrocaFormasPgto.Cliente.Codigo, Util.SubstringEx(itemTroco.TrocaFormasPgto.Cliente.Nome, 20)) : string.Empty, itemTroco.TrocaFormasPgto.ValorTotal);
            }
            else if (itemTroco.Quitacao != null && itemTroco.Quitacao.Id > 0)
            {
                dataMovCaixa = itemTroco.Quitacao.Caixa.DataMovimento;
                origemTroco = string.Format("RECEBIMENTO CLIENTE:{0}-{1} VALOR: {2:c}", itemTroco.Quitacao.Cliente.Codigo, Util.SubstringEx(itemTroco.Quitacao.Cliente.Nome, 20), itemTroco.Quitacao.ValorTotal);
            }
            else if (itemTroco.Receita != null && itemTroco.Receita.Id > 0)
            {
                dataMovCaixa = itemTroco.Receita.Caixa.DataMovimento;
                origemTroco = string.Format("RECEITA - TIPO:{0} VALOR: {1:c}", itemTroco.Receita.TipoReceita != null ? string.Format("{0}-{1}", itemTroco.Receita.TipoReceita.Id, Util.SubstringEx(itemTroco.Receita.TipoReceita.Descricao, 20)) : "0", itemTroco.Receita.Valor);
            }
            else if (itemTroco.AdiantamentoVale != null && itemTroco.AdiantamentoVale.Id > 0)
            {
                dataMovCaixa = itemTroco.AdiantamentoVale.Caixa.DataMovimento;
                origemTroco = string.Format("ADIANTAMENTO/VALE - CLI:{0}-{1} VALOR: {2:c}", itemTroco.AdiantamentoVale.Cliente.Codigo, Util.SubstringEx(itemTroco.AdiantamentoVale.Cliente.Nome, 20), itemTroco.AdiantamentoVale.Valor);
            }
            
            List<string> pagamentosDoctos = null;
            if (Util.IsNullOrEmpty(pagamentosOperacao) == false)
            {
                // Payments are listed in the order OrdenarPagamentosPorClasse returns. Each
                // payment matches only the first of freight cards, cheques and card, in that
                // order.
                List<Data.Pagamento> pagamentosOrdenados = Pagamento.OrdenarPagamentosPorClasse(pagamentosOperacao);

                pagamentosDoctos = new List<string>();

                foreach (Data.Pagamento pagto in pagamentosOrdenados)
                {
                    if (pagto.DetalhePgtoCartasFrete != null && Util.IsNullOrEmpty(pagto.DetalhePgtoCartasFrete.CartasFrete) == false)
                    {
                        foreach (CartaFrete cf in pagto.DetalhePgtoCartasFrete.CartasFrete)
                        {
                            // NumeroDocumento is converted to a number so it prints zero-padded to
                            // six digits. The type shows as "Adiant" for an advance and as "Saldo"
                            // for any other type.
                            pagamentosDoctos.Add(string.Format("CARTA FRETE CLI:{0}-{1} NUM:{2:000000} {3} {4:c}", cf.Cliente.Codigo, Util.SubstringEx(cf.Cliente.Nome, 20), Util.ToInt64(cf.NumeroDocumento), cf.Tipo == TiposCartaFrete.Adiantamento ? "Adiant" : "Saldo", cf.Valor));
                        }
                    }
                    else if (pagto.DetalhePgtoCheques != null && Util.IsNullOrEmpty(pagto.DetalhePgtoCheques.Cheques) == false)
                    {
                        foreach (Data.Cheque chqPgto in pagto.DetalhePgtoCheques.Cheques)
                        {
                            // The document is labelled CPF when the number is a valid CPF, and
                            // CNPJ in every other case, including an empty number.
                            pagamentosDoctos.Add(string.Format("CHEQUE CLI:{0} NUM:{1:000000} {2}:{3} {4:c}", chqPgto.NomeTitular ?? string.Empty, Util.ToInt64(chqPgto.NumeroCheque), Util.CPFValido(chqPgto.CPF_CNPJ_Titular) ? "CPF" : "CNPJ", chqPgto.CPF_CNPJ_Titular, chqPgto.Valor));
                        }
                    }
                    else if (pagto.DetalhePgtoCartao != null && pagto.DetalhePgtoCartao.Cartao != null)
                    {
                        // Cards are listed only when they allow freight-card change. Their deposit
                        // date is computed from the cash movement date.
                        if (pagto.DetalhePgtoCartao.Cartao.PermitirTrocoCartaoFrete ?? false)
                        {
                            pagamentosDoctos.Add(string.Format("CARTAO {0}-{1} DEPOSITO: {2:dd/MM/yyyy} {3:c}", pagto.DetalhePgtoCartao.Cartao.Id, pagto.DetalhePgtoCartao.Cartao.Descricao, Cartao.CalcularDataDepositoCartao(pagto.DetalhePgtoCartao.Cartao, dataMovCaixa, venda), pagto.Valor));
                        }
                    }
                }
            }

            string textoImpressao = string.Empty;
            // For example, cheque number "42" with value 150.00 gives "NUMERO: 000042" and the
            // value formatted as currency.
            textoImpressao += string.Format("---- COPIA DE CHEQUE TROCO (NUMERO: {0:000000} - VALOR: {1:c}) ----", Util.ToInt64(chq.NumeroCheque), chq.ValorTotal) + "\r\n";
            if (chq.ContaCorrente != null && chq.ContaCorrente.Id > 0)
            {
                textoImpressao += string.Format("CONTA CORRENTE: {0}-{1}", chq.ContaCorrente.Id, chq.DescricaoContaCorrente) + "\r\n";
            }
            textoImpressao += string.Format("DATA MOVIMENTO: {0:dd/MM/yyyy} TURNO:{1} PDV:{2}", chq.DataMovimento, chq.Turno, chq.NumeroPDV) + " - " + string.Format("BOM PARA: {0:dd/MM/yyyy}", chq.DataDeposito) + "\r\n";
            if (!Util.IsNullOrTrimEmpty(chq.Nominal))
            {
                textoImpressao += string.Format("FAVORECIDO....: {0}", chq.Nominal) + "\r\n";
            }
            // The origin line has no break of its own. The payments heading is appended to it, and
            // with no payments the text ends without a final break.
            textoImpressao += origemTroco;
            if (Util.IsNullOrEmpty((IList)pagamentosDoctos) == false)
            {
                textoImpressao += " - PAGAMENTOS RECEBIDOS:\r\n";
                textoImpressao += string.Join("\r\n", pagamentosDoctos);
            }

            textoImpressao = Util.RemoverCaracteresNaoImprimiveis(Util.RemoverAcentos(textoImpressao));

            string textoImpressaoComRecuo = textoImpressao;
            if (colunasRecuo > 0)
            {
                textoImpressaoComRecuo = string.Empty;
                // Every line gets the indent and ends with CRLF. This includes a trailing empty
                // line when the text ends with a break.
                textoImpressao = textoImpressao.Replace("\r\n", "\n").Replace("\r", "\n");
                string[] linhasImpressao = textoImpressao.Split('\n');
                foreach (string linha in linhasImpressao)
                {
                    // For example, "A\r\nB" with 5 columns becomes "     A\r\n     B\r\n".
                    textoImpressaoComRecuo += new string(' ', colunasRecuo) + linha + "\r\n";
                }
            }

            return textoImpressaoComRecuo;
        }

        /// <summary>
        /// Returns null for an account without a layout id. Otherwise it returns the layout with
        /// that id.
        /// </summary>
        private static LayoutImpressaoCheque recuperarLayoutImpressaoCheque(ContaCorrente contaCorrente)
        {
            if (contaCorrente.IdLayoutImpressaoCheques <= 0)
            {
                return null;
            }

            // NHibernate's UniqueResult returns null when no row matches and throws when more than
            // one row does.
            return Sistema.Sessao.CreateCriteria<LayoutImpressaoCheque>()
                                        .Add(Restrictions.IdEq(contaCorrente.IdLayoutImpressaoCheques))
                                        .UniqueResult<LayoutImpressaoCheque>();
        }

        /// <summary>
        /// Prepares text for the dot-matrix printer and sends it to the numbered port through
        /// Print2LPT. Accents and non-printable characters are removed, each line is indented by
        /// qtdColunasRecuo spaces, qtdLinhasRecuo blank lines go in front, and a final CRLF is
        /// added if missing. qtdCheques only decides between singular and plural in the error
        /// message.
        /// </summary>
        private static bool comandarImpressaoChequesImpressoraMatricial(int numeroPortaImpressoraMatricial, string textoCheques, int qtdCheques, int qtdLinhasRecuo, int qtdColunasRecuo)
        {
            textoCheques = Util.RemoverCaracteresNaoImprimiveis(Util.RemoverAcentos(textoCheques));

            if (qtdColunasRecuo > 0)
            {
                string[] linhasImpressao = textoCheques.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                textoCheques = string.Empty;
                foreach (string linha in linhasImpressao)
                {
                    if (textoCheques.Length > 0)
                    {
                        textoCheques += "\r\n";
                    }
                    // For example, "AB\r\nCD" with 3 columns gives "   AB\r\n   CD". Empty lines
                    // are indented as well.
                    textoCheques += new string(' ', qtdColunasRecuo) + linha;
                }
            }

            string msgError = null;

            // Blank lines are added before the text to move it down on the form. Column
            // indentation has already been applied to every line.
            for (int i = 1; i <= qtdLinhasRecuo; i++)
            {
                // For example, 2 lines turn "X" into "\r\n\r\nX".
                textoCheques = "\r\n" + textoCheques;
            }

            if (!textoCheques.EndsWith("\r\n"))
            {
                textoCheques += "\r\n";
            }

            bool retonroImpressao;
            bool tratarErro;

            // The print is repeated for as long as it fails and the user chooses to retry. On
            // refusal, false is returned.
            do
            {
                tratarErro = false;

                retonroImpressao = Print2LPT.Print(numeroPortaImpressoraMatricial, textoCheques, out msgError);

                if (!retonroImpressao)
                {
                    bool plural = qtdCheques > 1;

                    // The msgError returned by Print2LPT is shown as the details. Answering no
                    // ends the loop and returns false.
                    tratarErro = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(string.Format("Não foi possível imprimir o{0} cheque{0}.\r\n\r\nDetalhes: {1}\r\n\r\nDeseja tentar novamente?", plural ? "s" : string.Empty, msgError), TiposMensagem.Erro);
                }
            }
            while (tratarErro);

            return retonroImpressao;
        }
        #endregion

        /// <summary>
        /// Sorts each cheque by its deposit date against the movement date: later is pre-dated, and
        /// the same day or earlier is at sight. An empty list needs no permission and returns true.
        /// The permission checks get only the payment class and type, with no cheque or customer
        /// argument.
        /// </summary>
        internal static bool ValidarPermissaoClienteUtilizacaoCheque(List<Data.Cheque> detalhesCheques)
        {
            // One list can contain both kinds, and then both permissions are required.
            bool possuiChequePreDatado = detalhesCheques.Any(chq => chq.DataDeposito.Date > Sistema.UltimoCaixa.DataMovimento.Date);
            bool possuiChequeAVista = detalhesCheques.Any(chq => chq.DataDeposito.Date <= Sistema.UltimoCaixa.DataMovimento.Date);

            if (possuiChequePreDatado && !Business.Cliente.ValidarPermissaoUtilizacaoFormaPagamento(ClassesFormaPagamento.Cheque, TiposPagamentoCheque.PreDatado))
            {
                return false;
            }

            if (possuiChequeAVista && !Business.Cliente.ValidarPermissaoUtilizacaoFormaPagamento(ClassesFormaPagamento.Cheque, TiposPagamentoCheque.AVista))
            {
                return false;
            }

            return true;
        }

    }
}
