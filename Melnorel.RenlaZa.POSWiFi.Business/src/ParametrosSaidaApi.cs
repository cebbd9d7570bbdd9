/*
 * Describes which named outputs each remote operation returns, as an object whose non-null
 * properties become JSON keys; null properties are left out when serialized. Each fill method sets
 * the properties for its operation to strings formed as "cp" followed by the property name,
 * without the "$" that the input names carry. The fill methods assign but never clear.
 * ParametrosApi always hands each method a fresh instance, so the serialized set is exactly the
 * list from that one method.
 */
using Microsoft.Owin.Infrastructure;
using Newtonsoft.Json;
using System.Security.Cryptography.X509Certificates;

namespace Melnorel.RenlaZa.POSWiFi.Business
{
    public class ParametrosSaidaApi
    {

        //Lista de Abastecimentos
        [JsonProperty("solicitaFrentista", NullValueHandling = NullValueHandling.Ignore)]
        public string SolicitaFrentista { get; set; }

        //Lista de Abastecimentos
        [JsonProperty("solicitaSenhaFrentista", NullValueHandling = NullValueHandling.Ignore)]
        public string SolicitaSenhaFrentista { get; set; }

        //Lista de Abastecimentos
        [JsonProperty("cpfFidelidade", NullValueHandling = NullValueHandling.Ignore)]
        public string CpfFidelidade { get; set; }

        /// <summary>
        /// resposta and mensagemErro are set by every fill method, so they are the only keys
        /// present in all five output sets.
        /// </summary>
        [JsonProperty("resposta", NullValueHandling = NullValueHandling.Ignore)]
        public string Resposta { get; set; }


        //CodigoAbastecimento
        [JsonProperty("codigoAbastecimento", NullValueHandling = NullValueHandling.Ignore)]
        public string CodigoAbastecimento { get; set; }

        //Lista de Abastecimentos
        [JsonProperty("listaAbastecimentos", NullValueHandling = NullValueHandling.Ignore)]
        public string ListaAbastecimentos { get; set; }

        //Lista de Abastecimentos
        [JsonProperty("dadosAdicionais", NullValueHandling = NullValueHandling.Ignore)]
        public string DadosAdicionais { get; set; }

        //Registra Pagamento
        [JsonProperty("mensagemErro", NullValueHandling = NullValueHandling.Ignore)]
        public string MensagemErro { get; set; }

        //Registra Pagamento
        [JsonProperty("documentoFiscal", NullValueHandling = NullValueHandling.Ignore)]
        public string DocumentoFiscal { get; set; }

        //Registra Pagamento
        [JsonProperty("documentoInfoAdic", NullValueHandling = NullValueHandling.Ignore)]
        public string DocumentoInfoAdic { get; set; }

        //Registra Pagamento
        [JsonProperty("barCode1", NullValueHandling = NullValueHandling.Ignore)]
        public string BarCode1 { get; set; }

        //Registra Pagamento
        [JsonProperty("barCode2", NullValueHandling = NullValueHandling.Ignore)]
        public string BarCode2 { get; set; }

        //Registra Pagamento
        [JsonProperty("qrCode", NullValueHandling = NullValueHandling.Ignore)]
        public string QrCode { get; set; }

        //Registra Pagamento
        [JsonProperty("contingencia", NullValueHandling = NullValueHandling.Ignore)]
        public string Contingencia { get; set; }

        //Registra Pagamento
        [JsonProperty("comprovante1Via", NullValueHandling = NullValueHandling.Ignore)]
        public string Comprovante1Via { get; set; }

        //Registra Pagamento
        [JsonProperty("comprovante2Via", NullValueHandling = NullValueHandling.Ignore)]
        public string Comprovante2Via { get; set; }

        //Registra Pagamento
        [JsonProperty("valorTroco", NullValueHandling = NullValueHandling.Ignore)]
        public string ValorTroco { get; set; }

        //Registra Pagamento
        [JsonProperty("comprovanteDinheiro", NullValueHandling = NullValueHandling.Ignore)]
        public string ComprovanteDinheiro { get; set; }

        /// <summary>
        /// idOperacaoAC comes back from payment, reprint and cancel, while menuServico and
        /// dadosTransacaoTEF come back only from reprint and cancel.
        /// </summary>
        [JsonProperty("idOperacaoAC", NullValueHandling = NullValueHandling.Ignore)]
        public string IdOperacaoAC { get; set; }

        [JsonProperty("menuServico", NullValueHandling = NullValueHandling.Ignore)]
        public string MenuServico { get; set; }

        [JsonProperty("dadosTransacaoTEF", NullValueHandling = NullValueHandling.Ignore)]
        public string DadosTransacaoTEF { get; set; }

        /// <summary>
        /// The listing set shares only resposta and mensagemErro with the others; its remaining six
        /// keys (solicitaFrentista, solicitaSenhaFrentista, cpfFidelidade, codigoAbastecimento,
        /// listaAbastecimentos and dadosAdicionais) appear in no other set.
        /// </summary>
        public void ParametrosSaidaAPIListaAbastecimento()
        {
            MensagemErro = "cpMensagemErro";
            SolicitaFrentista = "cpSolicitaFrentista";
            SolicitaSenhaFrentista = "cpSolicitaSenhaFrentista";
            CpfFidelidade = "cpCpfFidelidade";
            Resposta = "cpResposta";
            CodigoAbastecimento = "cpCodigoAbastecimento";
            ListaAbastecimentos = "cpListaAbastecimentos";
            DadosAdicionais = "cpDadosAdicionais";
        }

        /// <summary>
        /// Payment returns thirteen keys: the eight keys of the lookup set, plus both receipt
        /// copies, valorTroco, comprovanteDinheiro and idOperacaoAC.
        /// </summary>
        public void ParametrosSaidaAPIRegistraPagamento()
        {
            Resposta = "cpResposta";
            MensagemErro = "cpMensagemErro";
            DocumentoFiscal = "cpDocumentoFiscal";
            DocumentoInfoAdic = "cpDocumentoInfoAdic";
            BarCode1 = "cpBarCode1";
            BarCode2 = "cpBarCode2";
            // Unlike the other values, this one does not repeat the casing of the property name:
            // it reads cpQRCode in every set that includes it.
            QrCode = "cpQRCode";
            Contingencia = "cpContingencia";
            Comprovante1Via = "cpComprovante1Via";
            Comprovante2Via = "cpComprovante2Via";
            ValorTroco = "cpValorTroco";
            ComprovanteDinheiro = "cpComprovanteDinheiro";
            IdOperacaoAC = "cpIdOperacaoAC";
        }

        /// <summary>
        /// Reprint returns all fifteen keys that are not listing-only, which is the payment set
        /// plus menuServico and dadosTransacaoTEF.
        /// </summary>
        public void ParametrosSaidaAPIreImprimeDocFiscal()
        {
            Resposta = "cpResposta";
            MensagemErro = "cpMensagemErro";
            DocumentoFiscal = "cpDocumentoFiscal";
            DocumentoInfoAdic = "cpDocumentoInfoAdic";
            BarCode1 = "cpBarCode1";
            BarCode2 = "cpBarCode2";
            QrCode = "cpQRCode";
            Contingencia = "cpContingencia";
            Comprovante1Via = "cpComprovante1Via";
            Comprovante2Via = "cpComprovante2Via";
            ValorTroco = "cpValorTroco";
            ComprovanteDinheiro = "cpComprovanteDinheiro";
            IdOperacaoAC = "cpIdOperacaoAC";
            MenuServico = "cpMenuServico";
            DadosTransacaoTEF = "cpDadosTransacaoTEF";
        }

        /// <summary>
        /// Makes the same fifteen assignments as the reprint set, so the two serialize to identical
        /// output key lists; a change meant for one of them has to be made here separately.
        /// </summary>
        public void ParametrosSaidaAPICancelaOperacao()
        {
            Resposta = "cpResposta";
            MensagemErro = "cpMensagemErro";
            DocumentoFiscal = "cpDocumentoFiscal";
            DocumentoInfoAdic = "cpDocumentoInfoAdic";
            BarCode1 = "cpBarCode1";
            BarCode2 = "cpBarCode2";
            QrCode = "cpQRCode";
            Contingencia = "cpContingencia";
            Comprovante1Via = "cpComprovante1Via";
            Comprovante2Via = "cpComprovante2Via";
            ValorTroco = "cpValorTroco";
            ComprovanteDinheiro = "cpComprovanteDinheiro";
            IdOperacaoAC = "cpIdOperacaoAC";
            MenuServico = "cpMenuServico";
            DadosTransacaoTEF = "cpDadosTransacaoTEF";
        }

        /// <summary>
        /// The lookup returns only the eight keys shared by payment, reprint and cancel, ending at
        /// contingencia, so it has no receipt copies, change value or operation id.
        /// </summary>
        public void ParametrosSaidaAPIConsultaDocFiscal()
        {
            Resposta = "cpResposta";
            MensagemErro = "cpMensagemErro";
            DocumentoFiscal = "cpDocumentoFiscal";
            DocumentoInfoAdic = "cpDocumentoInfoAdic";
            BarCode1 = "cpBarCode1";
            BarCode2 = "cpBarCode2";
            QrCode = "cpQRCode";
            Contingencia = "cpContingencia";
        }

    }
}
