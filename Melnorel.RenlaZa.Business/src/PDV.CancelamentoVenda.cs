#region Usings

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.SAT;
using Melnorel.RenlaZa.ECF;

#endregion

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// <para>Tipo: Componente</para>
    /// <para>Descrição: Armazena toda a lógica da tela de PDV que não é referente a interface do aplicativo, ou seja, que não é responsabilidade do Form do PDV.</para><para>Observações:</para>
    /// </summary>
    public static partial class PDV
    {
        #region Public Methods

        /// <summary>
        /// <para>Tipo: Metodo</para>
        /// <para>Descrição: Faz todo o tratamento do cancelamento da última venda em FI ou RN</para><para>Observações:</para>
        /// </summary>
        /// <param name="vendaACancelar">A venda que deve ser cancelada</param>
        /// <param name="cancelamentoDevidoFalhaTEF">Indica se essa chamada na tela de PDV para cancelar a última venda foi motivada pela falha de uma venda cuja comunicação com o TEF falhou</param>
        /// <param name="imprimirComprovantesCancelamentoPgtosTEF">Indica se devem ser impressos os comprovantes dos pagamentos em CliSiTef e DTEF desfeitos caso a venda não seja cancelada</param>
        /// <returns>True caso o cancelamento tenha sido finalizado ou False caso haja alguma falha.</returns>
        public static bool CancelarVenda(Data.Venda vendaACancelar, bool cancelamentoDevidoFalhaTEF, bool imprimirComprovantesCancelamentoPgtosTEF, bool cancelarPendenciasTEF)
        {
            #region Cancelamento ECF - Estorna GT e obtém novo GT

            bool sucessoCancelamento = true;
            bool imprimirComprovanteCancelamento = false;
            RetornoSAT retSAT = null;

            ///Realizando a comunicação com o ECF apenas no PDV.
            if (!CacheDados.ExecutandoAplicativoPDA)
            {
                #region ECF

                // && binds tighter than ||, so this branch takes every Cupom sale, and an Outros
                // sale only when it is a non-fiscal receipt (RecebimentoNaoFiscal).
                if (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.Cupom || vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.OUTROS && vendaACancelar.TipoVenda == TiposVenda.RecebimentoNaoFiscal)
                {
                    #region Cancela cupom fiscal ou recebimento não fiscal
                    
                    if (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.OUTROS && vendaACancelar.TipoVenda == TiposVenda.RecebimentoNaoFiscal)
                        retornoECF = ControleECF.Realizar(new CancelamentoRecebimentoNaoFiscal(), cancelamentoDevidoFalhaTEF);
                    else
                        retornoECF = ControleECF.Realizar(new CancelamentoCupom(), cancelamentoDevidoFalhaTEF);

                    sucessoCancelamento = retornoECF.SucessoComando;                    
                                       
                    // This returns before TratarRetornoECF so no message is shown; the PDV screen
                    // that started the cancel reports the failure.
                    if (cancelamentoDevidoFalhaTEF && !sucessoCancelamento) //caso a venda não tenha sido cancelada por conta de falhas de comunicação com o ECF retorna sem mostrar a mensagem de erro pois esse será tratado na tela de PDV onde se dá início ao processo de cancelameto da venda
                        return false;

                    // The handled result replaces the raw SucessoComando, so from here the success
                    // flag reflects what TratarRetornoECF decided.
                    sucessoCancelamento = ComunicacaoECF.TratarRetornoECF(retornoECF, "Não foi possível cancelar o " + (vendaACancelar.TipoVenda == TiposVenda.RecebimentoNaoFiscal ? "cupom de recebimento não fiscal" : "cupom fiscal"), false);

                    // In console mode a management report titled "CANCELAMENTO RPS" is printed as
                    // proof of the cancelled non-fiscal receipt.
                    if (sucessoCancelamento && ComunicacaoECF.Console && vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.OUTROS && vendaACancelar.TipoVenda == TiposVenda.RecebimentoNaoFiscal)
                    {
                        string msgErroImpressora = string.Empty;

                        StringBuilder strRelatorioGerencial = new StringBuilder();
                        strRelatorioGerencial.AppendLine(string.Format("Valor....: R$ {0:n2}", vendaACancelar.ValorTotalLiquido));
                        strRelatorioGerencial.AppendLine(string.Format("Data/hora: {0}", vendaACancelar.DataHoraInicioOperacaoCPU.ToString("dd/MM/yyyy HH:mm:ss")));

                        ComunicacaoImpressoraNaoFiscal.ImprimirRelatorioGerencial("CANCELAMENTO RPS", strRelatorioGerencial.ToString(), out msgErroImpressora);
                    }

                    #endregion
                }

                #endregion

                #region NFC-e

                else if (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe)
                {
                    //Verifica se a NFC-e deve ser cancelada (caso a venda possua o status "Ativo")
                    if (vendaACancelar.Situacao == SituacoesVenda.Ativo)
                    {
                        // Unlike the failure path further down, this return does not undo or print
                        // pending TEF receipts.
                        if (!Sistema.NFCeAtiva)
                        {
                            if (!cancelamentoDevidoFalhaTEF)
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Não foi possível cancelar a venda, pois a integração com o sistema de NFC-e não foi inicializada corretamente.", TiposMensagem.Alerta);

                            return false;
                        }

                        // detalhes may come back null; IsNullOrTrimEmpty below keeps the message
                        // free of an empty details section.
                        string detalhes = null;
                        bool nfceRejeitada;
                        sucessoCancelamento = NFCe.CancelarNFCe(vendaACancelar, false, out nfceRejeitada, out detalhes);
                        // The receipt is printed only when the cancel succeeded and the NFC-e was
                        // not rejected.
                        imprimirComprovanteCancelamento = sucessoCancelamento && !nfceRejeitada;

                        if (cancelamentoDevidoFalhaTEF && !sucessoCancelamento) //caso a venda não tenha sido cancelada por conta de falhas de comunicação com a NFC-e retorna sem mostrar a mensagem de erro pois esse será tratado na tela de PDV onde se dá início ao processo de cancelameto da venda
                            return false;
                        else if (!sucessoCancelamento)
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Não foi possível cancelar a venda." + (detalhes.IsNullOrTrimEmpty() ? string.Empty : "\r\n\r\nDetalhes: " + detalhes), TiposMensagem.Alerta);
                    }
                }

                #endregion

                #region SAT

                else if (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.SAT)
                {
                    //Verifica se o CF-e-SAT deve ser cancelado (caso a venda possua o status "Ativo")
                    if (vendaACancelar.Situacao == SituacoesVenda.Ativo)
                    {
                        //Cancelando o CF-e-SAT referente à venda
                        retSAT = ComunicacaoSAT.RealizarOperacaoSAT(OperacaoSAT.CancelarVendaSAT, vendaACancelar);

                        sucessoCancelamento = retSAT.SucessoOperacao;
                        imprimirComprovanteCancelamento = sucessoCancelamento;

                        if (cancelamentoDevidoFalhaTEF && !sucessoCancelamento) //caso a venda não tenha sido cancelada por conta de falhas de comunicação com o SAT retorna sem mostrar a mensagem de erro pois esse será tratado na tela de PDV onde se dá início ao processo de cancelameto da venda
                            return false;
                    }
                }

                #endregion

                #region NFE

                else if (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.NFe)
                {
                    
                    // A note already fully cancelled is not sent again, and sucessoCancelamento
                    // stays true so the sale is still finalized.
                    if (vendaACancelar.Situacao == SituacoesVenda.Ativo && ((NFe)vendaACancelar.DocumentoFiscal).NotaFiscal.StatusPFWin != StatusNfPfWin.TotalmenteCancelada)
                    {
                        bool algumErro = false;
                        string mensagemErro = NotaFiscalEletronica.RealizarOperacaoNFe(((NFe)vendaACancelar.DocumentoFiscal).NotaFiscal, "cancelar", out algumErro);

                        sucessoCancelamento = !algumErro;

                        if (algumErro)
                        {
                            // Silent return; the PDV screen reports the failure when the cancel
                            // came from a TEF failure.
                            if (cancelamentoDevidoFalhaTEF)
                                return false;

                            string msg = string.Format("Não foi possível cancelar a NF-e dessa {0}{1}", vendaACancelar.TipoVenda == TiposVenda.Faturamento ? "operação" : "venda", Util.IsNullOrEmpty(mensagemErro) ? string.Empty : ("\r\n\r\nMotivo:\n" + mensagemErro));
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msg, TiposMensagem.Erro);
                            Util.GerarLog(TiposLog.Erro, msg);
                        }
                    }
                }

                #endregion
                
                #region NFSE

                else if (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.NFSe)
                {
                    //Verifica se a NFS-e deve ser cancelada (caso a venda possua o status "Ativo")
                    if (vendaACancelar.Situacao == SituacoesVenda.Ativo)
                    {
                        if (!Sistema.NFSeAtiva)
                        {
                            if (!cancelamentoDevidoFalhaTEF)
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Não foi possível cancelar a venda, pois a integração com o sistema de NFS-e não foi inicializada corretamente.", TiposMensagem.Alerta);

                            return false;
                        }

                        string detalhes = null;
                        sucessoCancelamento = NFSe.CancelarNota(vendaACancelar, out detalhes);
                        imprimirComprovanteCancelamento = sucessoCancelamento;

                        if (cancelamentoDevidoFalhaTEF && !sucessoCancelamento) //caso a venda não tenha sido cancelada por conta de falhas de comunicação com a NFS-e retorna sem mostrar a mensagem de erro pois esse será tratado na tela de PDV onde se dá início ao processo de cancelameto da venda
                            return false;
                        else if (!sucessoCancelamento)
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Não foi possível cancelar a venda." + (detalhes.IsNullOrTrimEmpty() ? string.Empty : "\r\n\r\nDetalhes: " + detalhes), TiposMensagem.Alerta);
                    }
                }

                #endregion

                // When any document cancel above failed, pending TEF operations are undone or
                // printed before returning. For CliSiTef the pending transactions are cancelled,
                // DTEF receipts are printed, and dial-up transactions are undone. The sale stays
                // as it was.
                if (!sucessoCancelamento)
                {
                    if (imprimirComprovantesCancelamentoPgtosTEF)
                    {
                        if (Sistema.SiTefInicializado)
                            CancelarPendenciasCliSiTef();

                        if (Sistema.DTEFInicializado)
                            TEF.TratarImpressaoComprovantesDTEF(ConjuntoTransacoesDTEF, true);

                        if (Sistema.TEFDiscadoInicializado)
                            TEF.DesfazerTransacoesTEFDiscado(true);
                    }
                    return false;
                }
            }

            // This runs on both PDV and PDA, and before the sale is finalized.
            Fiscal.AtualizarControleTotalizadorGeralECF(out ultimoGT);
            // This is also reached when the document was not Ativo: the branches then leave
            // sucessoCancelamento true and only the sale itself is cancelled.
            Venda.Cancelar(vendaACancelar, cancelamentoDevidoFalhaTEF, cancelarPendenciasTEF); //finalizando a venda

            #region Impressão do cupom de cancelamento de CF-e-SAT / NFC-e

            //Há Impressão de comprovante de venda de SAT e NFC-e somente caso ela tenha sido cancelada no sistema de cupom eletrônico
            if (imprimirComprovanteCancelamento)
            {
                // retSAT is set only by the SAT branch, and imprimirComprovanteCancelamento
                // becomes true for a SAT sale only after that call succeeds.
                if (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.SAT)
                    ComunicacaoSAT.ImprimirExtratoCFeSAT(retSAT.ArquivoCFeSAT, true, vendaACancelar);
                else if (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe)
                    NFCe.TratarImpressaoComprovanteCancelamentoUsandoArquivoTexto((Data.NFCe)vendaACancelar.DocumentoFiscal);
                else if (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.NFSe)
                    NFSe.ImprimirComprovanteNota(vendaACancelar, false);
            }

            #endregion            

            // After a successful cancel the TEF receipts are printed as cancellation receipts. In
            // the failure path above, CliSiTef pendencies are cancelled instead.
            if (imprimirComprovantesCancelamentoPgtosTEF)
            {
                if (Sistema.SiTefInicializado)
                    TEF.TratarImpressaoComprovantesCliSiTef(ConjuntoTransacoesCliSiTef, true);

                if (Sistema.DTEFInicializado)
                    TEF.TratarImpressaoComprovantesDTEF(ConjuntoTransacoesDTEF, true);

                if (Sistema.TEFDiscadoInicializado)
                    TEF.TratarImpressaoComprovantesTEFDiscado(true);
            }

            #region Caso a venda possua uma Nota Fiscal relacionada, cancela a mesma

            // A linked NF-e is cancelled only when the sale itself is not an NF-e, the note was
            // actually issued (not only saved), and it is not already fully cancelled. A failure
            // here is only reported and does not stop the flow or change the return value.
            if ((vendaACancelar.TipoDocumentoFiscal != TiposDocumentoFiscal.NFe)
                && ((vendaACancelar.NotaFiscal != null)
                && (vendaACancelar.NotaFiscal.Situacao != SituacoesNotaFiscal.SalvaPermitePosteriorEmissao)
                && (vendaACancelar.NotaFiscal.Situacao != SituacoesNotaFiscal.SalvaSemEmissao))
                && (vendaACancelar.NotaFiscal.StatusPFWin != StatusNfPfWin.TotalmenteCancelada))
            {
                bool algumErro = false;
                string mensagemErro = NotaFiscalEletronica.RealizarOperacaoNFe(vendaACancelar.NotaFiscal, "cancelar", out algumErro);

                // An error with an empty message is neither shown nor logged.
                if (!Util.IsNullOrEmpty(mensagemErro) && algumErro)
                {
                    string msg = "Não foi possível cancelar a NF-e dessa venda\r\n\r\nMotivo:\n" + mensagemErro;
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msg, TiposMensagem.Erro);
                    Util.GerarLog(TiposLog.Erro, msg);
                }
            }

            #endregion

            // Contingency control is updated only when Venda.Cancelar left the sale Cancelado.
            if (vendaACancelar.Situacao == SituacoesVenda.Cancelada)
            {
                if (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe)
                    NFCe.AtualizarControleNotasContingencia((Data.NFCe)vendaACancelar.DocumentoFiscal, vendaACancelar.Situacao);
                else if (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.NFSe)
                    NFSe.AtualizarControleNotasContingencia((Data.NFSe)vendaACancelar.DocumentoFiscal, vendaACancelar.Situacao);
            }

            // The new sale starts only after all receipts are printed, so the screen is not reset
            // while documents of the cancelled sale are still pending.
            PDV.IniciarNovaOperacao(); //Coloca a tela de PDV em uma nova venda
            PreConta.LiberarReservasIndevidasParaPreContas(); //libera as reservas, caso haja alguma
            return true;
            #endregion
        }

        /// <summary>
        /// <para>Tipo: Metodo</para>
        /// <para>Descrição: Faz as verificações necessárias relacionadas com pagamentos em TEF feitos em uma venda específica antes de iniciar seu cancelamento</para><para>Observações:</para>
        /// </summary>
        /// <param name="vendaACancelar">Venda a ter seu cancelamento iniciado</param>
        /// <param name="falhaCancelamento">Indica se houve alguma falha na verificação e por isso o cancelamento da venda deve ser interrompido</param>
        /// <param name="ultimoCOO">Último COO obtido da ECF</param>
        /// <returns>Indica se os pagamentos em TEF da venda sendo cancelada precisam ser estornados para ela ser cancelada</returns>
        public static bool VerificarNecessidadeEstornarPgtosTEFParaCancelarVenda(Data.Venda vendaACancelar, out bool falhaCancelamento, out int ultimoCOO)
        {
            // -1 means the COO was never read. Callers see this value on every early return before
            // the ECF reading.
            ultimoCOO = -1;
            falhaCancelamento = false;

            // While a sale is in progress, or when the sale is not Ativo, there is nothing to
            // reverse.
            if (PDV.VendaAtual.Iniciada || (vendaACancelar.Situacao != SituacoesVenda.Ativo))
                return false;

            List<Data.Pagamento> pagamentosTEFVenda = new List<Data.Pagamento>();

            foreach (Data.Pagamento pag in vendaACancelar.Pagamentos)
            {
                if (pag.FormaPagamento.Classe == ClassesFormaPagamento.CartaoTEF)
                    pagamentosTEFVenda.Add(pag);
            }

            // Electronic documents have no ECF COO to compare, so only the presence of TEF
            // payments and the state of their managers decide.
            if (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe || vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.SAT || vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.NFSe)
            {
                if (pagamentosTEFVenda.Count <= 0)
                    return false;
                else
                {
                    // A true result here means some TEF manager is down, so the sale cannot be
                    // cancelled.
                    if (verificarGerenciadoresTEFIniciados(pagamentosTEFVenda))
                    {
                        falhaCancelamento = true;
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é possível cancelar esta venda, pois para isso é necessário estornar os pagamentos em TEF, e o sistema de TEF não está ativo.", TiposMensagem.Erro);
                        return false;
                    }
                    else
                        return true;
                }
            }

            LeituraCOO leituraECF = new LeituraCOO();
            retornoECF = ControleECF.Realizar(leituraECF);
            bool retPrinterLeituraCOO = ComunicacaoECF.TratarRetornoECF(retornoECF, "Não foi possível ler o Contador de Ordem de Operação do ECF", false);

            if (!retPrinterLeituraCOO)
            {
                falhaCancelamento = true;
                return false;
            }

            ultimoCOO = Util.ToInt32(leituraECF.Resultado.ToString());

            // In console mode a zero or negative COO is tolerated and the checks go on.
            if ((ultimoCOO <= 0) && !ComunicacaoECF.Console)
            {
                falhaCancelamento = true;
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível cancelar o cupom fiscal", TiposMensagem.Aviso);
                return false;
            }

            // The reversal check applies only when the sale was issued on the ECF now connected
            // (same serial number) and the COO has moved past the sale's COO. Otherwise the method
            // returns false with falhaCancelamento still false, meaning no reversal is needed.
            if (vendaACancelar != null && vendaACancelar.ECF != null && ControleECF.DadosECF != null && vendaACancelar.ECF.NumeroSerie == ControleECF.DadosECF.NumeroSerie && ultimoCOO > vendaACancelar.NumeroCOO)
            {
                int diferencaCOO = ultimoCOO - vendaACancelar.NumeroCOO;

                if ((pagamentosTEFVenda.Count > 0) && verificarGerenciadoresTEFIniciados(pagamentosTEFVenda))
                {
                    falhaCancelamento = true;
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é possível cancelar este cupom, pois para isso é necessário estornar os pagamentos em TEF, e o sistema de TEF não está ativo.", TiposMensagem.Erro);
                    return false;
                }

                // Each TEF payment prints its own receipt on the ECF and moves the COO forward. A
                // gap larger than the number of TEF payments therefore means another document was
                // issued after this sale. Example: sale COO 100, two TEF payments, last COO 103,
                // gap 3 > 2, so the cancel is refused. This check is skipped when the profile
                // value is "s" or when the sale has a Convenio payment.
                if (diferencaCOO > pagamentosTEFVenda.Count && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ExibirMensagensInformacao) != "s")
                {
                    if (vendaACancelar.Pagamentos.ToList().Count(p => p.FormaPagamento.Classe == ClassesFormaPagamento.Convenio) == 0)
                    {
                        falhaCancelamento = true;
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O último cupom fiscal não pode ser cancelado, pois já foi emitido outro documento depois dele.", TiposMensagem.Alerta);
                        return false;
                    }                    
                }

                // With this manufacturer, a model whose digits read as 4000 or less refuses a gap
                // above one. Example: gap 2 on such a model is blocked. The message reports the
                // gap as the number of TEF payments.
                if ((diferencaCOO > 1) && (ControleECF.DadosECF.IdFabricante == (int)FabricantesECF.Sweda) && (Util.ToInt32(Util.ObterApenasNumeros(ControleECF.DadosECF.Modelo)) <= 4000))
                {
                    falhaCancelamento = true;
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("ATENÇÃO! A última venda possui {0} pagamentos em TEF, mas o modelo de ECF utilizado permite o estorno de apenas um único comprovante de pagamento TEF.\r\n\r\nPortanto não será possível cancelar esta venda.", diferencaCOO), TiposMensagem.Erro);
                    return false;
                }

                return true;
            }
            else
                return false;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Returns true as soon as one TEF payment's manager is not running. Payments with no card
        /// detail are skipped, and so are payments whose GerenciadorId matches a valid Seicon
        /// manager. A dial-up payment with GerenciadorId 0 or less is never checked.
        /// </summary>
        private static bool verificarGerenciadoresTEFIniciados(List<Data.Pagamento> pagamentosTEFVenda)
        {
            bool algumGerTEFDesativado = false;

            foreach (Data.Pagamento pag in pagamentosTEFVenda)
            {
                if (pag.DetalhePgtoCartao != null
                    && (CacheDados.GerenciadorTEFSeicon == null 
                        || CacheDados.GerenciadorTEFSeicon.Id <= 0 
                        || CacheDados.GerenciadorTEFSeicon.Id != pag.DetalhePgtoCartao.GerenciadorId))
                {
                    if (pag.DetalhePgtoCartao.TipoTEF == TiposTEF.TEFIP)
                    {
                        SistemasTEF sistemaTEF = TEF.ObterSistemaTEFUsadoPagamentoCartao(pag.DetalhePgtoCartao);

                        if ((sistemaTEF == SistemasTEF.CliSiTef && !Sistema.SiTefInicializado) || (sistemaTEF == SistemasTEF.DTEF && !Sistema.DTEFInicializado))
                        {
                            algumGerTEFDesativado = true;
                            break;
                        }
                    }
                    else if (pag.DetalhePgtoCartao.TipoTEF == TiposTEF.TEFDiscado && pag.DetalhePgtoCartao.GerenciadorId > 0)
                    {
                        algumGerTEFDesativado = !TEF.VerificarSeGerenciadorTEFDiscadoFoiInicializado(pag.DetalhePgtoCartao.GerenciadorId);

                        if (algumGerTEFDesativado)
                            break;
                    }
                }
            }

            return algumGerTEFDesativado;
        }
        #endregion
    }
}
