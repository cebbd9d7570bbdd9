/*
 * Cancels a finished sale in several steps that share static state. CancelarVenda first cancels
 * the fiscal document that matches the sale's document type, and any failure returns false before
 * the tables are touched. After that it calls Venda.Cancelar, reverses CRM bonus and loyalty
 * entries, prints the fiscal and card receipts, and starts a new operation.
 * VerificarNecessidadeEstornarPgtosTEFParaCancelarVenda answers a separate question: whether the
 * card payments must be reversed, and whether the cancel is allowed at all. For coupon sales it
 * reads the fiscal printer's operation counter (COO) to answer it. Both methods use the static
 * retornoECF field and the manager checks in verificarGerenciadoresTEFIniciados.
 */
using NHibernate.Linq;
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Business.APIs.CRMBonus;
using Melnorel.RenlaZa.Business.Helpers;
using Melnorel.RenlaZa.Business.QrBeltaroService;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Data = Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.LFPDV;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.ECF.RetornoHeartBeat;
using Melnorel.RenlaZa.Business.TEFComum;
using Melnorel.RenlaZa.Business.POSRelacionamento;
using Melnorel.RenlaZa.Business.POSRelacionamento.Solidario;
using Melnorel.RenlaZa.SAT;
using Melnorel.RenlaZa.Business.POSRelacionamento.Lojainterna;
using Message = Melnorel.RenlaZa.Data.Interfaces.Message;
namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// All state here is static and shared by every caller. CancelarVenda hands the transaction-set
    /// properties, as they stand, to the receipt printers, so they should hold the sale's card
    /// transactions before it runs.
    /// </summary>
    public static class PDV
    {
        /// <summary>
        /// Holds the last reply from the fiscal printer. Both the coupon cancel and the counter
        /// read overwrite it.
        /// </summary>
        private static RetornoECF retornoECF;
        /// <summary>
        /// Filled only as the out argument of Fiscal.AtualizarControleTotalizadorGeralECF during a
        /// cancel.
        /// </summary>
        private static double ultimoGT = 0;
        /// <summary>
        /// Must be set before VerificarNecessidadeEstornarPgtosTEFParaCancelarVenda is called,
        /// because that method reads its Iniciada flag first.
        /// </summary>
        public static Data.Venda VendaAtual { get; set; }
        /// <summary>
        /// The messages in this class go through CacheDados.ComunicacaoUsuario, not through this
        /// property.
        /// </summary>
        public static Data.Interfaces.IComunicacaoUsuario ComunicacaoUsuario { get; set; }

        /// <summary>
        /// Recupera o conjunto de transações da venda ou novo conjunto caso não exista
        /// </summary>
        public static Data.ConjuntoTransacoesCliSiTef ConjuntoTransacoesCliSiTef { get; set; }

        /// <summary>
        /// Recupera o conjunto de transações da venda ou novo conjunto caso não exista
        /// </summary>
        public static Data.ConjuntoTransacoesDTEF ConjuntoTransacoesDTEF { get; set; }

        /// <summary>
        /// Recupera o conjunto de transações da venda ou novo conjunto caso não exista
        /// </summary>
        public static Data.ConjuntoTransacoesAuttar ConjuntoTransacoesAuttar { get; set; }


        /// <summary>
        /// Recupera o conjunto de transações da venda ou novo conjunto caso não exista
        /// </summary>
        public static Data.ConjuntoTransacoesQRBeltaro ConjuntoTransacoesQRBeltaro { get; set; }


        /// <summary>
        /// Cancela uma venda dando saídas nas formas de pagamento, emitindo um CCF no ECF, cancelando a NFe/NFCe/NFSe, dando entrada no estoque e cancelando a venda no Caixa Fácil.
        /// </summary>
        /// <param name="vendaACancelar">Venda a ser cancelada. Pode ser uma nova instância da venda a ser cancelada ou a venda corrente em cancelamento.</param>
        /// <param name="cancelamentoDevidoFalhaTEF">Indica que o cancelamento da venda está sendo realizado por conta de falhas no TEF.</param>
        /// <param name="imprimirComprovantesCancelamentoPgtosTEF">Indica que os comprovantes de cancelamento dos pagamentos efetuados por TEF devem ser impressos pelo SiTef ou pelo DTEF ou pelo Auttar ou pelo QRBeltaro.</param>
        /// <param name="cancelarPendenciasTEF">Informa se as pendências relativas às transações resultantes dos pagamentos por TEF devem ser canceladas.</param>
        /// <returns>True para sucesso ou false para qualquer falha, lembrando que se for definido que a falha requer o cancelamento ou exigência de impressão de comprovantes de cancelamento por TEF, o pedido será cancelado.</returns>
        public static bool CancelarVenda(Data.Venda vendaACancelar, bool cancelamentoDevidoFalhaTEF, bool imprimirComprovantesCancelamentoPgtosTEF, bool cancelarPendenciasTEF)
        {
            // CACHE DE DADOS USADO PELO SMARTPOS
            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/PDV/CancelarVenda - Entrando no cancelar venda");
            CacheDados.gravaLogPaa("/PDV/CancelarVenda - Entrando no cancelar venda");

            // Starts true, so a document type with no branch below, or a sale that is not
            // NormalComPagamento, falls through as a success and is still cancelled in the tables.
            bool sucesso = true;
            // Set only after a successful NFC-e, CF-e SAT or NFS-e cancel. Near the end it decides
            // whether that document's cancellation receipt is printed.
            bool atualizarEstadoGerenciadorCaixa = false;
            // Declared outside the SAT branch because the extract printing near the end needs its
            // ArquivoCFeSAT.
            RetornoSAT retornoSAT = null;

            // When the PDA application is running, this whole fiscal block is skipped and the sale
            // goes straight to the table cancel.
            if (!CacheDados.ExecutandoAplicativoPDA)
            {
                // The fuel-sale ban applies only when the national-standard client version,
                // ER0206PAFECF and the special feature are all on and the sale holds fuel items.
                if (Sistema.VersaoClientePadraoNacional && Fiscal.ER0206PAFECF && Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.ProibicaoCancelarVendaQueContenhaCombustiveis) &&
                    Venda.VerificarSeVendaContemItensCombustivel(vendaACancelar))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC("ATENÇÃO! De acordo com a legislação fiscal (PAF-ECF), não é permitido cancelar vendas de combustíveis.", TiposMensagem.Alerta);
                    return false;
                }

                // Runs before any fiscal document is touched, so a refused PIN leaves the sale as
                // it was. The record it returns is used again after the fiscal cancel to reverse
                // the bonus or the sale.
                if (!permitirCancelamentoCRMBonus(vendaACancelar, out var consultableCRMBonus))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC("A validação de PIN do CRMBonus foi cancelada ou o sistema não conseguiu realizar o cancelamento do bônus nem deixar a operação pendente para processamento posterior.", TiposMensagem.Alerta);
                    return false;
                }


                //  Estamos cancelando a venda? E a venda é um recebimento não fiscal? então executamos o
                // comando de cancelamento de recebimento não fiscal.

                if (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscal ||
                    (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.Nenhum && vendaACancelar.TipoVenda == TiposVenda.RecebimentoNaoFiscal))
                {
                    // A sale with no fiscal document that is a non-fiscal receipt gets the
                    // non-fiscal-receipt cancel command. Every other sale in this branch is a
                    // fiscal coupon.
                    if (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.Nenhum && vendaACancelar.TipoVenda == TiposVenda.RecebimentoNaoFiscal)
                        retornoECF = ControleECF.Realizar(new CancelamentoRecebimentoNaoFiscal(), cancelamentoDevidoFalhaTEF);
                    else
                        retornoECF = ControleECF.Realizar(new CancelamentoCupom(), cancelamentoDevidoFalhaTEF);

                    sucesso = retornoECF.SucessoComando; // Verificamos se o retorno do ECF foi um sucesso
                    // On a cancel caused by a TEF failure, a printer error returns at once, so
                    // TratarRetornoECF never sees the reply and no TEF receipts are handled.
                    if (cancelamentoDevidoFalhaTEF && !sucesso)
                        return false;

                    // Se acontecer um erro, quem vai decidir o que fazer será o TratarRetornoECF
                    sucesso = ComunicacaoECF.TratarRetornoECF(retornoECF,
                                                              "Não foi possível cancelar o " + (vendaACancelar.TipoVenda == TiposVenda.RecebimentoNaoFiscal ? "cupom de recebimento não fiscal" : "cupom fiscal"),
                                                              false);

                    // With ComunicacaoECF.Console set, a successful non-fiscal cancel also prints
                    // a management report. The report shows the net amount and the time the
                    // operation started.
                    if (sucesso && ComunicacaoECF.Console && vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.Nenhum && vendaACancelar.TipoVenda == TiposVenda.RecebimentoNaoFiscal)
                    {
                        string hashRPS = string.Empty;
                        var builder    = new System.Text.StringBuilder();
                        // Uses n2, which gives two decimals and the group separators of the
                        // current culture; for example, 1234.5 shows as 1.234,50 under a Brazilian
                        // culture.
                        builder.AppendLine(string.Format("Valor....: R$ {0:n2}", vendaACancelar.ValorTotalLiquido));
                        builder.AppendLine(string.Format("Data/hora: {0}", vendaACancelar.DataHoraInicioOperacaoCPU.ToString("dd/MM/yyyy HH:mm:ss")));

                        // hashRPS receives the report's hash from the out parameter and is not
                        // used afterwards.
                        ComunicacaoImpressoraNaoFiscal.ImprimirRelatorioGerencial("CANCELAMENTO RPS", builder.ToString(), out hashRPS);
                    }
                }
                else if (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe)
                {
                    // Each electronic document is cancelled only while the sale is
                    // NormalComPagamento. In any other state sucesso stays true and only the table
                    // cancel runs.
                    if (vendaACancelar.Situacao == SituacoesVenda.NormalComPagamento)
                    {
                        // A disabled NFC-e integration stops the whole cancel. The warning is not
                        // shown on TEF-failure cancels or outside the PDV application.
                        if (!Sistema.NFCeAtiva)
                        {
                            if (!cancelamentoDevidoFalhaTEF && Util.ExecutandoAplicativoPDV)
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Não foi possível cancelar a venda, pois a integração com o sistema de NFC-e não foi inicializada corretamente.", TiposMensagem.Alerta);

                            return false;
                        }

                        string motivoCancelar       = null;
                        bool executarCancelarNFCe   = false;

                        // When executarCancelarNFCe comes back true, the cancellation receipt is
                        // not printed at the end, even if the cancel succeeded.
                        sucesso = NFCe.CancelarNFCe(vendaACancelar, false, out executarCancelarNFCe, out motivoCancelar);
                        atualizarEstadoGerenciadorCaixa = sucesso && !executarCancelarNFCe;

                        if (cancelamentoDevidoFalhaTEF && !sucesso)
                            return false;

                        // The details are appended only when motivoCancelar has non-blank text.
                        // The failure then reaches the common failure handling below.
                        if (!sucesso && Util.ExecutandoAplicativoPDV)
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Não foi possível cancelar a venda." + (motivoCancelar.IsNullOrTrimEmpty() ? string.Empty : ("\r\n\r\nDetalhes: " + motivoCancelar)), TiposMensagem.Alerta);
                    }
                }
                else if (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.CFeSAT)
                {
                    if (vendaACancelar.Situacao == SituacoesVenda.NormalComPagamento)
                    {
                        // The reply's SucessoOperacao sets sucesso. A success also marks the CF-e
                        // extract to be printed at the end.
                        retornoSAT = ComunicacaoSAT.RealizarOperacaoSAT(OperacaoSAT.CancelarVenda, vendaACancelar);

                        sucesso = retornoSAT.SucessoOperacao;
                        atualizarEstadoGerenciadorCaixa = sucesso;

                        if (cancelamentoDevidoFalhaTEF && !sucesso)
                            return false;
                    }
                }
                else if (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.NFe)
                {
                    if (vendaACancelar.Situacao == SituacoesVenda.NormalComPagamento)
                    {
                        // The NF-e is sent for cancel only when its StatusPFWin is not Autorizada.
                        // Otherwise nothing is sent and sucesso stays true.
                        if (((Data.NFe)vendaACancelar.DocumentoFiscal).NotaFiscal.StatusPFWin != StatusNfPfWin.Autorizada)
                        {
                            bool nfeComErro;
                            // Passes the operation name "cancelar", returns the error text, and
                            // reports failure through nfeComErro.
                            var motivoErroCancelarNFe = NotaFiscalEletronica.RealizarOperacaoNFe(((Data.NFe)vendaACancelar.DocumentoFiscal).NotaFiscal, "cancelar", out nfeComErro);
                            sucesso = !nfeComErro;

                            if (nfeComErro)
                            {
                                if (cancelamentoDevidoFalhaTEF)
                                    return false;

                                // The wording says "operação" for ContaEmpresaNFe sales and
                                // "venda" otherwise. The reason is added only when it is
                                // non-empty.
                                string msg = string.Format("Não foi possível cancelar a NF-e dessa {0}{1}", vendaACancelar.TipoVenda == TiposVenda.ContaEmpresaNFe ? "operação" : "venda", motivoErroCancelarNFe.IsNullOrEmpty() ? string.Empty : ("\r\n\r\nMotivo:\n" + motivoErroCancelarNFe));
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msg, TiposMensagem.Erro);
                                Util.GerarLog(TiposLog.WebService, msg);
                            }
                        }
                    }
                }
                else if (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.NFSe)
                {
                    if (vendaACancelar.Situacao == SituacoesVenda.NormalComPagamento)
                    {
                        // Unlike the NFC-e check, this warning is shown on every cancel that is
                        // not caused by a TEF failure, whatever application is running.
                        if (!Sistema.NFSeAtiva)
                        {
                            if (!cancelamentoDevidoFalhaTEF)
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Não foi possível cancelar a venda, pois a integração com o sistema de NFS-e não foi inicializada corretamente.", TiposMensagem.Alerta);

                            return false;
                        }

                        var detalhesErroCancelarNFSe = string.Empty;
                        // detalhesErroCancelarNFSe is shown only when it has non-blank text.
                        sucesso = NFSe.CancelarNota(vendaACancelar, out detalhesErroCancelarNFSe);
                        atualizarEstadoGerenciadorCaixa = sucesso;

                        if (cancelamentoDevidoFalhaTEF && !sucesso)
                            return false;

                        if (!sucesso)
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Não foi possível cancelar a venda." + (detalhesErroCancelarNFSe.IsNullOrTrimEmpty() ? string.Empty : ("\r\n\r\nDetalhes: " + detalhesErroCancelarNFSe)), TiposMensagem.Alerta);
                    }
                }

                // The reversals below run only when the fiscal step succeeded or had nothing to
                // cancel. Their outcome never changes sucesso.
                if ((sucesso)&&(vendaACancelar.DescontoApp99!=null))
                {
                    PostosHub.App99.ExecutarOperacao(TipoOperacaoApp99.Cancelar, false, vendaACancelar);
                }

                // consultableCRMBonus is null when the sale has no CRMBonus record. If the bonus
                // was used, it is cancelled by its IdBonus; otherwise only the sale is cancelled
                // on the service.
                if (sucesso && consultableCRMBonus != null)
                {
                    if (consultableCRMBonus.UsouBonus)
                    {
                        Servico.CancelarBonus(consultableCRMBonus.IdBonus, vendaACancelar);
                    }
                    else 
                    {
                        Servico.CancelarVenda(vendaACancelar);
                    }

                }

                // Any fiscal failure ends here with false, before Venda.Cancelar, so the sale
                // tables are left untouched.
                if (!sucesso)
                {
                    if (imprimirComprovantesCancelamentoPgtosTEF)
                    {
                        // Unlike the success path, this path calls CancelarPendenciasCliSiTef for
                        // the first manager instead of printing its receipts, and it undoes the
                        // dialled TEF transactions.
                        if (Sistema.SiTefInicializado) // Se o SiTef esta ativo
                            CancelarPendenciasCliSiTef();

                        if (Sistema.DTEFInicializado) // Se PayGo esta ativo
                            TEF.TratarImpressaoComprovantesDTEF(ConjuntoTransacoesDTEF, true);

                        if (Sistema.AuttarInicializado) // Se Auttar esta ativo
                            TEF.TratarImpressaoComprovantesAuttar(ConjuntoTransacoesAuttar, true);

                        if (Sistema.TEFDiscadoInicializado) // Se DiscadoTef esta ativo
                            TEF.DesfazerTransacoesTEFDiscado(true);

                        if (Sistema.QRBeltaroInicializado) // Se QRBeltaro esta ativo
                            QrBeltaro.TratarImpressaoComprovantes(vendaACancelar.Guid.ToString(), ConjuntoTransacoesQRBeltaro, true);
                    }

                    // Also skips the reservation release and IniciarNovaOperacao, so the
                    // point-of-sale state is left as it was.
                    return false;
                }


            }

            // CACHE DE DADOS USADO PELO POS WIFI
            if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                Fiscal.AtualizarControleTotalizadorGeralECF(out ultimoGT);   // Atualiza o controle do totalizador geral


            // Cancelar venda nas tabelas
            Venda.Cancelar(vendaACancelar, cancelamentoDevidoFalhaTEF, cancelarPendenciasTEF);

            // Situacao is read after Venda.Cancelar has run. The loyalty reversal needs the
            // profile value "s", both registration flags, and a Pendente or Normal sale.
            var estaConfiguradoProgramFidelidade = (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.IntegracaoProgramaFidelidadeIpiranga) == "s") &&
                                                    (Sistema.Registro.PossuiIntegracaoIpiranga) &&
                                                    (Sistema.Registro.PossuiPlanoMarketing) &&
                                                    ((vendaACancelar.Situacao == SituacoesVenda.Pendente) ||
                                                    (vendaACancelar.Situacao == SituacoesVenda.Normal));
            if (estaConfiguradoProgramFidelidade)
            {
                // Reverses both the points the sale earned and the points it redeemed. Both calls
                // are keyed by sale id, the PDV of the sale's cash session, and the company.
                GerenciadorProgramasFidelidade.ExecutarCancelamentoAcumuloVenda(vendaACancelar.Id, vendaACancelar.Caixa.PDV.Id, vendaACancelar.EmpresaId, true);
                GerenciadorProgramasFidelidade.ExecutarCancelamentoResgateVenda(vendaACancelar.Id, vendaACancelar.Caixa.PDV.Id, vendaACancelar.EmpresaId, true);
            }

            // NF-e and coupon sales never set this flag, so they print no document receipt here.
            if (atualizarEstadoGerenciadorCaixa)
            {
                // retornoSAT is not null here, because the flag is set for CF-e SAT only after
                // RealizarOperacaoSAT has returned.
                if (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.CFeSAT)
                    ComunicacaoSAT.ImprimirExtratoCFeSAT(retornoSAT.ArquivoCFeSAT, true, vendaACancelar);
                else 
                if (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe)
                    NFCe.TratarImpressaoComprovanteCancelamentoUsandoArquivoTexto(vendaACancelar.DocumentoFiscal as Data.NFCe);
                else 
                if (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.NFSe)
                    NFSe.ImprimirComprovanteNota(vendaACancelar);
            }

            // On success, receipts print for every manager that is initialised, whichever one took
            // the payments. For dialled TEF they are printed rather than undone.
            if (imprimirComprovantesCancelamentoPgtosTEF)
            {
                if (Sistema.SiTefInicializado) // Se o SiTef esta ativo
                    TEF.TratarImpressaoComprovantesCliSiTef(ConjuntoTransacoesCliSiTef, true);

                if (Sistema.DTEFInicializado) // Se PayGo esta ativo
                    TEF.TratarImpressaoComprovantesDTEF(ConjuntoTransacoesDTEF, true);

                if (Sistema.AuttarInicializado) // Se Auttar esta ativo
                    TEF.TratarImpressaoComprovantesAuttar(ConjuntoTransacoesAuttar, true);

                if (Sistema.TEFDiscadoInicializado) // Se o TEFDiscado esta ativo
                    TEF.TratarImpressaoComprovantesTEFDiscado(true);

                if (Sistema.QRBeltaroInicializado) // Se QRBeltaro esta ativo
                    QrBeltaro.TratarImpressaoComprovantes(vendaACancelar.Guid.ToString(), ConjuntoTransacoesQRBeltaro, true);
            }

            // A sale that is not itself an NF-e can still carry a linked NotaFiscal. It is
            // cancelled here unless it is already Cancelada or CanceladaIPI, or its StatusPFWin is
            // Autorizada.
            if (vendaACancelar.TipoDocumentoFiscal != TiposDocumentoFiscal.NFe &&
                vendaACancelar.NotaFiscal != null &&
                vendaACancelar.NotaFiscal.Situacao != SituacoesNotaFiscal.Cancelada &&
                vendaACancelar.NotaFiscal.Situacao != SituacoesNotaFiscal.CanceladaIPI &&
                vendaACancelar.NotaFiscal.StatusPFWin != StatusNfPfWin.Autorizada)
            {
                bool haErro;
                var motivoErroCancelarNFe = NotaFiscalEletronica.RealizarOperacaoNFe(vendaACancelar.NotaFiscal, "cancelar", out haErro);
                // The error is shown and logged only when haErro is set and a reason came back.
                // Either way the sale stays cancelled and the method still returns true.
                if (!Util.IsNullOrEmpty(motivoErroCancelarNFe) && haErro)
                {
                    var erro = "Não foi possível cancelar a NF-e dessa venda\r\n\r\nMotivo:\n" + motivoErroCancelarNFe;
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(erro, TiposMensagem.Erro);
                    Util.GerarLog(TiposLog.WebService, erro);
                }
            }

            // Se a venda cancelada estava pendente, é porque foi uma ação feita no fim de dia via rotina de TEF Pendente automática
            if (vendaACancelar.Situacao == SituacoesVenda.Pendente)
            {
                // Only NFC-e and NFS-e sales update their contingency-note control, and both pass
                // the sale's current Situacao.
                if (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe)
                    NFCe.AtualizarControleNotasContingencia(vendaACancelar.DocumentoFiscal as Data.NFCe, vendaACancelar.Situacao);
                else if (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.NFSe)
                    NFSe.AtualizarControleNotasContingencia(vendaACancelar.DocumentoFiscal as Data.NFSe, vendaACancelar.Situacao);
            }

            // Reached only on the success path; every early return above skips this call and the
            // reservation release.
            IniciarNovaOperacao();
            PreConta.LiberarReservasIndevidasParaPreContas();

            return true;
        }

        /// <summary>
        /// Returns the sale's CRMBonus record, or null, together with the verdict. A sale with no
        /// record, or whose bonus was not used, is always allowed. When the bonus was used, a sale
        /// already Cancelada is allowed, a NormalComPagamento sale is allowed only if the operator
        /// passes PIN validation, and any other state is refused.
        /// </summary>
        private static bool permitirCancelamentoCRMBonus(Data.Venda venda, out Data.CRMBonus crmbonus)
        {
            //Take(1), pois a query pode retornar mais de um item sendo que deveria ser apenas um
            crmbonus = Sistema.Sessao.QueryOver<Data.CRMBonus>().Where(x => x.Venda.Id == venda.Id).Take(1).SingleOrDefault();
            if (crmbonus == null)
                return true;

            if (crmbonus.UsouBonus)
            {
                var result = venda.Situacao == SituacoesVenda.Cancelada;
                if (venda.Situacao == SituacoesVenda.NormalComPagamento)
                {
                    var telefone = crmbonus.NumeroTelefone;
                    // Falls back to the first phone of the sale's customer when the record has no
                    // number. If both are missing, the last argument of the PIN dialog is true.
                    if (telefone.IsNullOrEmpty() && venda?.Cliente?.Telefones != null)
                        telefone = venda?.Cliente?.Telefones.Select(x => x.NumeroTelefone).FirstOrDefault();

                    result = CacheDados.ComunicacaoUsuario.ApresentarValidacaoPinCRMBonus(venda, telefone, telefone.IsNullOrEmpty());
                }

                return result;
            }

            return true;
        }

        /// <summary>
        /// Verifica se para cancelar a venda é necessário estornar os comprovantes do TEF
        /// </summary>
        /// <param name="vendaACancelar">Venda a ser cancelada.</param>
        /// <param name="falhaCancelamento">Indica se ocorreu alguma falha durante a execução do método a ponto de cancelar o cancelamento da venda, retornando false ao final.</param>
        /// <param name="ultimoCOO">Obtém o número COO da última venda registrada no ECF.</param>
        /// <returns>True se sim.</returns>
        public static bool VerificarNecessidadeEstornarPgtosTEFParaCancelarVenda(Data.Venda vendaACancelar, out bool falhaCancelamento, out int ultimoCOO)
        {
            // -1 means the counter was not read. It is replaced only in the coupon branch.
            ultimoCOO = -1;      // Último COO
            // Stays false on every path that just answers no. It is set only where an error
            // message blocks the cancel.
            falhaCancelamento = false;

            // Só prossegue se não estamos numa venda iniciada e a venda a cancelar está normal com pagamento.
            if (!VendaAtual.Iniciada && vendaACancelar.Situacao == SituacoesVenda.NormalComPagamento)
            {
                // Only payments of the credit-card class count as card payments. Their count is
                // also compared with the counter gap further down.
                var listaTEFVenda = new List<Data.Pagamento>();
                foreach (var pgto in vendaACancelar.Pagamentos)
                {
                    if (pgto.FormaPagamento.Classe == ClassesFormaPagamento.CartaoCredito)
                        listaTEFVenda.Add(pgto);
                }

                // CF-e SAT, NFC-e e NFS-e: se existem pagamentos TEF na venda, verifica se os gerenciadores necessários
                // estão inicializados. Se sim, os comprovantes devem ser estornados no cancelamento.
                if (vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.CFeSAT || vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe ||
                    vendaACancelar.TipoDocumentoFiscal == TiposDocumentoFiscal.NFSe)
                {
                    // An electronic-document sale with no card payments falls to the final return
                    // false, because there is nothing to reverse.
                    if (listaTEFVenda.Count > 0)
                    {
                        // The helper returns true when a needed manager is not initialised, so
                        // true here blocks the cancel.
                        bool gerenciadoresIniciados = verificarGerenciadoresTEFIniciados(listaTEFVenda);
                        if (gerenciadoresIniciados)
                        {
                            falhaCancelamento = true;
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é possível cancelar esta venda, pois para isso é necessário estornar os pagamentos em TEF, e o sistema de TEF não está ativo.", TiposMensagem.Erro);
                            return false;
                        }

                        // The sale has card payments and all their managers are up, so reversal is
                        // needed.
                        return true;
                    }
                }
                else // Cupom fiscal ou venda sem documento fiscal
                {
                    LeituraCOO leitura = new LeituraCOO(); // Instancia a classe que realiza o comando respectivo

                    // Reads the COO of the currently attached printer into leitura.Resultado,
                    // which is converted to a number below.
                    retornoECF = ControleECF.Realizar(leitura); // Função recebe o objeto de comando e realiza a comunicação com o ECF
                    var comandoSucesso = ComunicacaoECF.TratarRetornoECF(retornoECF, "Não foi possível ler o Contador de Ordem de Operação do ECF", false); // Ver erro e tratar

                    if (!comandoSucesso)
                    {
                        falhaCancelamento = true;
                        return false; // Tudo deu errado! Sai da função.
                    }

                    // Recupera e atribui o número COO
                    ultimoCOO = Util.ToInt32(leitura.Resultado.ToString());

                    // A counter of zero or less blocks the cancel, except when
                    // ComunicacaoECF.Console is set, which skips this check.
                    if (ultimoCOO <= 0 && !ComunicacaoECF.Console)
                    {
                        falhaCancelamento = true;
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível cancelar o cupom fiscal", TiposMensagem.Aviso);
                        return false;
                    }

                    // Se a venda, o ECF da venda e o ECF atual são válidos, logo a venda que se pretende cancelar é a última
                    // emitida no ECF
                    if (vendaACancelar != null && vendaACancelar.ECF != null && ControleECF.DadosECF != null &&
                        vendaACancelar.ECF.NumeroSerie == ControleECF.DadosECF.NumeroSerie && ultimoCOO > vendaACancelar.NumeroCOO)
                    {
                        // Counts the documents issued after the sale; a sale at COO 100 with a
                        // last COO of 103 gives 3. A sale whose COO equals the last counter, or
                        // that was printed on another printer, skips this block and gets false: no
                        // reversal.
                        var quantidadesCancelaveis = ultimoCOO - vendaACancelar.NumeroCOO;

                        if (listaTEFVenda.Count > 0)
                        {
                            bool gerenciadoresIniciados = verificarGerenciadoresTEFIniciados(listaTEFVenda);
                            if (gerenciadoresIniciados)
                            {
                                falhaCancelamento = true;
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é possível cancelar este cupom, pois para isso é necessário estornar os pagamentos em TEF, e o sistema de TEF não está ativo.", TiposMensagem.Erro);
                                return false;
                            }
                        }
                        
                        // Verifica a diferença de CCF emitidos, se existem CCF emitidos depois do CCF da venda, não poderemos cancelar, pois o cancelamento
                        // invalida todos os CCF emitidos após o CCF a cancelar
                        if (quantidadesCancelaveis > listaTEFVenda.Count && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ResolverPendenciaComandoSuprimentoEstorno) != "s" &&
                            vendaACancelar.Pagamentos.ToList().Count(p => p.FormaPagamento.Classe == ClassesFormaPagamento.Convenio) == 0)
                        {
                            // Card receipts printed right after the coupon are tolerated. With 2
                            // card payments a gap of 2 passes, but a gap of 3 is blocked, unless
                            // the profile is "s" or the sale has a Convenio payment.
                            falhaCancelamento = true;
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O último cupom fiscal não pode ser cancelado, pois já foi emitido outro documento depois dele.", TiposMensagem.Alerta);
                            return false;
                        }

                        // Em alguns modelos de ECF fabricados pela Bematech, é possível estornar apenas um único comprovante de pagamento TEF.
                        if (quantidadesCancelaveis > 1 && ControleECF.DadosECF.IdFabricante == 3 && Util.ToInt32(Util.ObterApenasNumeros(ControleECF.DadosECF.Modelo)) <= 4000)
                        {
                            // A gap above 1 is refused for printers with IdFabricante 3 whose
                            // model digits read as 4000 or less. On such a printer a gap of 2 is
                            // blocked and a gap of 1 passes.
                            falhaCancelamento = true;
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("ATENÇÃO! A última venda possui {0} pagamentos em TEF, mas o modelo de ECF utilizado permite o estorno de apenas um único comprovante de pagamento TEF.\r\n\r\nPortanto não será possível cancelar esta venda.", quantidadesCancelaveis), TiposMensagem.Erro);
                            return false;
                        }

                        // The sale is on this printer, documents follow it, and every check
                        // passed, so its card payments must be reversed.
                        return true;
                    }
                }
            }

            // Reached when a sale is in progress or the sale is not NormalComPagamento. It is also
            // reached when an electronic sale has no card payments, or when the coupon checks
            // above find nothing to reverse. falhaCancelamento is false, so the cancel can go on
            // without reversal.
            return false;
        }

        /// <summary>
        /// Verifica se algum dos sistemas de TEF usados nos pagamentos da venda não está inicializado.
        /// </summary>
        /// <param name="pagamentosTEFVenda">Pagamentos TEF da venda.</param>
        /// <returns>True se algum sistema de TEF necessário não estiver inicializado.</returns>
        private static bool verificarGerenciadoresTEFIniciados(List<Data.Pagamento> pagamentosTEFVenda)
        {
            var retornar = false;
            foreach (var pagamento in pagamentosTEFVenda)
            {
                // A payment without card detail cannot name a manager, so it is skipped.
                if (pagamento.DetalhePgtoCartao == null)
                    continue;

                // Pagamentos feitos pelo gerenciador TEF Seicon da cache de dados são ignorados.
                if (CacheDados.GerenciadorTEFSeicon != null &&
                    CacheDados.GerenciadorTEFSeicon.Id > 0 &&
                    CacheDados.GerenciadorTEFSeicon.Id == pagamento.DetalhePgtoCartao.GerenciadorId)
                {
                    // A payment whose GerenciadorId matches a cached GerenciadorTEFSeicon with a
                    // positive id never blocks the cancel.
                    continue;
                }

                // An integrated payment is mapped to its TEF system. Only CliSiTef, DTEF and
                // QRBeltaro are checked, so any other system is treated as available.
                if (pagamento.DetalhePgtoCartao.TipoTEF == TiposTEF.Integrado)
                {
                    var sistemaTEFPagamento = TEF.ObterSistemaTEFUsadoPagamentoCartao(pagamento.DetalhePgtoCartao);
                    if ((sistemaTEFPagamento == SistemasTEF.CliSiTef && !Sistema.SiTefInicializado) ||
                       (sistemaTEFPagamento == SistemasTEF.DTEF && !Sistema.DTEFInicializado) ||
                       (sistemaTEFPagamento == SistemasTEF.QRBeltaro && !Sistema.QRBeltaroInicializado))
                    {
                        retornar = true;
                        break;
                    }
                }
                else if (pagamento.DetalhePgtoCartao.TipoTEF == TiposTEF.Discado && pagamento.DetalhePgtoCartao.GerenciadorId > 0)
                {
                    // A dialled payment is checked only when its GerenciadorId is positive, by
                    // asking whether that manager was initialised. A later payment cannot reset
                    // retornar, because the loop stops as soon as it is true.
                    retornar = !TEF.VerificarSeGerenciadorTEFDiscadoFoiInicializado(pagamento.DetalhePgtoCartao.GerenciadorId);
                    if (retornar)
                    {
                        break;
                    }
                } // fim elseif
            } // fim foreach

            // False when the list is empty or every manager checked is initialised.
            return retornar;
        }
    }
}
