/*
 * Finalizes a pre-sale when fiscal documents are emitted synchronously, then turns the fiscal
 * receipt text into the fields the terminal prints. These are the consumer copy, a merchant copy
 * only in contingency, the NFC-e access key split into two barcodes, the QR code and the
 * additional information. prepararRespostaDocFiscal first waits for the receipt if the pre-sale is
 * not finished. It then answers DANFE, AGUARDADOCFISCAL or ERRO. All formatting reads the shared
 * members caracterQuebraLinha, numeroColunas and saltoLinhas. obterComprovantes2 writes into the
 * existing api.Dados, while montarRespostaDocumentoFiscal builds a fresh object that replaces it.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.POSWiFi.Business.DTEF;
using System;
using System.Dynamic;

namespace Melnorel.RenlaZa.POSWiFi.Business
{
    public partial class InteracaoPOSDTEF
    {
        /// <summary>
        /// Efetivar pré-venda TEF aguardando a emissão do documento fiscal
        /// </summary>
        /// <param name="preVendaTEF"></param>
        /// <returns></returns>
        private PreVendaTEF enviarPreVendaTEFParaFinalizacao(PreVendaTEF preVendaTEF)
        {
            // Outside synchronous mode the pre-sale is returned untouched, with no finalization
            // request.
            if (ControladorPOSDTEF.EmitirDocumentoFiscalModoSincrono)
            {
                // The Id is kept apart because the entity is evicted below and must be reloaded by
                // it.
                int idPreVendaTEF = preVendaTEF.Id;

                // Pode ser que já tenha finalizado a pré-venda e por isso não enviar novamente a solicitação de finalização
                if (
                    preVendaTEF.Situacao != Data.Enum.StatusPreVendaTEF.FinalizadoComSucesso
                    && preVendaTEF.Situacao != Data.Enum.StatusPreVendaTEF.AguardandoComprovanteFiscal
                    && !preVendaTEF.Finalizado
                ) Operacao.EfetivarPreVendaTEF(preVendaTEF.Id, ControladorPOSDTEF.NumeroPDV);

                // Evicting detaches the loaded instance from the NHibernate session, so the next
                // read hits the database and sees the status written by the finalization instead
                // of the cached entity.
                Melnorel.RenlaZa.Business.Sistema.Sessao.Evict(preVendaTEF);
                preVendaTEF = Melnorel.RenlaZa.Business.DAO.RecuperarUnico<PreVendaTEF>(idPreVendaTEF);
            }
            // Callers must use this return value, since in synchronous mode it is a newly loaded
            // instance.
            return preVendaTEF;
        }

        /// <summary>
        /// Obtém comprovantes das vias, cliente e estabelecimento, para o documento fiscal e grava na API.
        /// </summary>
        /// <param name="preVendaTEF"></param>
        /// <param name="reimprimindo"></param>
        /// <param name="api"></param>
        /// <returns></returns>
        private bool obterComprovantes2(PreVendaTEF preVendaTEF, bool reimprimindo, ref Api api)
        {
            // Stays false unless a printable receipt was found and written to api.
            bool processouComprovantePOS = false;

            int idPreVendaTEF = preVendaTEF.Id;

            // Printable only when the pre-sale finished successfully and has non-blank receipt
            // text.
            bool podeImprimirComprovantePOS = preVendaTEF != null
                && preVendaTEF.Situacao == Data.Enum.StatusPreVendaTEF.FinalizadoComSucesso
                && !Util.IsNullOrTrimEmpty(preVendaTEF.TextoDocumentoFiscal);

            #region Geral

            // Cleared up front so a pre-sale that cannot print leaves no earlier receipt text in
            // the response.
            api.Dados.documentoFiscal = "";

            #endregion Geral

            // Recupera o texto do POS
            if (podeImprimirComprovantePOS)
            {
                Data.Enum.ClassesFormaPagamento classeFormaPagamento = Util.IsNullOrEmpty(preVendaTEF.PagamentosComCartao) ? Data.Enum.ClassesFormaPagamento.Dinheiro : Data.Enum.ClassesFormaPagamento.Cartao;

                // Parses the stored receipt text, splitting lines on caracterQuebraLinha.
                ComprovanteDocumentoFiscalPOS comprovantePOS = Operacao.ObterComprovanteDocumentoFiscalPOS(preVendaTEF.TextoDocumentoFiscal, caracterQuebraLinha);

                #region Preparação da resposta POS do DF
                // Accents are removed, '@' is trimmed from both ends, and the copy placeholder is
                // replaced by the label centered to numeroColunas.
                api.Dados.documentoFiscal = Util.RemoverAcentos(comprovantePOS.Principal).Trim('@').Replace("@@tipo_via@@", Util.CentralizarTexto("Via consumidor", numeroColunas));

                // The second copy is built from the same text with the merchant label, but only in
                // contingency; otherwise it is empty.
                api.Dados.contingencia = comprovantePOS.Contingencia
                    ? Util.RemoverAcentos(comprovantePOS.Principal).Trim('@').Replace("@@tipo_via@@", Util.CentralizarTexto("Via estabelecimento", numeroColunas))
                    : "";

                // Only NFC-e sets the barcodes; for other types barCode1 and barCode2 keep
                // whatever api.Dados already held.
                if (comprovantePOS.Tipo == Data.Enum.TiposDocumentoFiscal.NFCe)
                {
                    // The access key is split at character 22, for example a 44-character key
                    // gives two 22-character halves; Substring(22) needs a key of at least 22
                    // characters.
                    api.Dados.barCode1 = Util.SubstringEx(comprovantePOS.ChaveAcesso, 22);
                    api.Dados.barCode2 = comprovantePOS.ChaveAcesso.Substring(22);
                }
                api.Dados.qrCode = comprovantePOS.QRCode;
                // saltoLinhas is appended after the additional information text.
                api.Dados.documentoInfoAdic = comprovantePOS.InformacoesAdicionais + saltoLinhas;

                api.Dados.comprovanteDinheiro = "";

                api.Dados.mensagemErro = "";
                #endregion Preparação da resposta POS do DF

                processouComprovantePOS = true;
            }

            return processouComprovantePOS;
        }

        /// <summary>
        /// Prepara resposta POS para o documento fiscal para gravação na Api
        /// 
        /// Obtém comprovantes das vias, cliente e estabelecimento, para o documento fiscal e grava na API.
        /// </summary>
        /// <param name="preVendaTEF"></param>
        /// <param name="api"></param>
        /// <returns></returns>
        private bool prepararRespostaDocFiscal(PreVendaTEF preVendaTEF, ref Api api)
        {
            // Starts true; only the final failure branch sets it to false, so a "wait" answer
            // still counts as processed.
            bool processouComprovantePOS = true;

            // The Id is kept because preVendaTEF may be replaced by the result of
            // AguardarComprovanteDocumentoFiscal. That call waits up to
            // SegundosEsperaImpressaoDocumentoFiscal seconds; the null checks below handle a wait
            // that yields no pre-sale.
            int idPreVendaTEF = preVendaTEF.Id;

            // Recupera o estado da pré venda
            if (preVendaTEF.Situacao != Data.Enum.StatusPreVendaTEF.FinalizadoComSucesso
                && preVendaTEF.Situacao != Data.Enum.StatusPreVendaTEF.AguardandoComprovanteFiscal
                && !preVendaTEF.Finalizado) preVendaTEF = Operacao.AguardarComprovanteDocumentoFiscal(idPreVendaTEF, ControladorPOSDTEF.SegundosEsperaImpressaoDocumentoFiscal);

            // Same printable rule as obterComprovantes2, applied to the state after waiting.
            bool podeImprimirComprovantePOS = preVendaTEF != null
                && preVendaTEF.Situacao == Data.Enum.StatusPreVendaTEF.FinalizadoComSucesso
                && !Util.IsNullOrTrimEmpty(preVendaTEF.TextoDocumentoFiscal);

            // Recupera o texto do POS
            if (podeImprimirComprovantePOS)
            {
                // Com os comprovantes do docuemnto fiscal, deve retornar a resposta DANFE
                ComprovanteDocumentoFiscalPOS comprovantePOS = Operacao.ObterComprovanteDocumentoFiscalPOS(preVendaTEF.TextoDocumentoFiscal, caracterQuebraLinha);
                // Replaces api.Dados entirely, so fields set earlier, such as comprovanteDinheiro,
                // are not carried over.
                api.Dados = montarRespostaDocumentoFiscal(comprovantePOS, numeroColunas, saltoLinhas);
                api.Dados.resposta = "DANFE";
            }
            else
            {
                // A pre-sale still in progress or awaiting its receipt tells the terminal to keep
                // waiting.
                if (preVendaTEF != null && (preVendaTEF.Situacao == Data.Enum.StatusPreVendaTEF.EmAndamento || preVendaTEF.Situacao == Data.Enum.StatusPreVendaTEF.AguardandoComprovanteFiscal))
                {
                    api.Dados.resposta = "AGUARDADOCFISCAL";
                }
                else
                {
                    // Marca que precisa mostrar mensagem ao ponto de venda para dirigir-se ao PDV
                    processouComprovantePOS = false;

                    // Verifica se possui cartão
                    if (preVendaTEF != null && Util.IsNullOrEmpty(preVendaTEF.PagamentosComCartao))
                    {
                        // Deve disponibilizar uma mensagem advertindo o usuário para refazer
                        api.Dados.resposta = "ERRO";
                        // This error text is set only when there are no card payments; with card
                        // payments or a null pre-sale, resposta and mensagemErro are left
                        // unchanged.
                        api.Dados.mensagemErro = "...A T E N Ç Ã O...\n Não foi  possível \n obter o \ncomprovante fiscal.\n Dirija-se ao PDV.";
                    }
                }
            }

            return processouComprovantePOS;
        }

        /// <summary>
        /// Monta a resposta DANFE para o POSWiFi
        /// </summary>
        /// <param name="comprovantePOS"></param>
        /// <param name="numeroColunas"></param>
        /// <param name="saltoLinhas"></param>
        /// <returns></returns>
        private dynamic montarRespostaDocumentoFiscal(ComprovanteDocumentoFiscalPOS comprovantePOS, int numeroColunas, string saltoLinhas)
        {
            // An ExpandoObject gains members only as they are assigned, so barCode1 and barCode2
            // exist only for NFC-e.
            dynamic resposta = new ExpandoObject();

            resposta.documentoFiscal = Util.RemoverAcentos(comprovantePOS.Principal).Trim('@').Replace("@@tipo_via@@", Util.CentralizarTexto("Via consumidor", numeroColunas));

            resposta.contingencia = comprovantePOS.Contingencia
                ? Util.RemoverAcentos(comprovantePOS.Principal).Trim('@').Replace("@@tipo_via@@", Util.CentralizarTexto("Via estabelecimento", numeroColunas))
                : "";

            if (comprovantePOS.Tipo == Data.Enum.TiposDocumentoFiscal.NFCe)
            {
                resposta.barCode1 = Util.SubstringEx(comprovantePOS.ChaveAcesso, 22);
                resposta.barCode2 = comprovantePOS.ChaveAcesso.Substring(22);
            }
            resposta.qrCode = comprovantePOS.QRCode;
            resposta.documentoInfoAdic = comprovantePOS.InformacoesAdicionais + saltoLinhas;

            // An empty mensagemErro marks a successful receipt response.
            resposta.mensagemErro = "";

            return resposta;
        }

        /// <summary>
        /// Obtém a mensagem de PV Não finalizado para imprimir
        /// </summary>
        /// <param name="nsuTransacao"></param>
        /// <param name="valorTransacao"></param>
        /// <param name="detalhe"></param>
        /// <returns></returns>
        private string obterMensagemPreVendaNaoFinalizadaTransacaoDesfeita(string nsuTransacao, double valorTransacao, string detalhe)
        {
            string mensagemErro = string.Empty;

            // The detailed text appears only with a non-blank NSU and a positive value. The value
            // uses two decimals in the current culture, for example 12.5 gives "12.50" with a dot
            // separator. Otherwise a generic notice without NSU or value is returned.
            if (!Util.IsNullOrTrimEmpty(nsuTransacao) && valorTransacao > 0)
                mensagemErro = string.Format("...A T E N Ç Ã O...\nVenda NÃO realizada\n\nTransação TEF não\nrealizada!\nNSU..: {0}\nValor: R$ {1}\nRefaça a transação!", nsuTransacao, valorTransacao.ToString("0.00"));
            else
                mensagemErro = "...A T E N Ç Ã O...\nVenda NÃO realizada\nTransação TEF não\nrealizada.\n";

            return mensagemErro;
        }
    }
}
