/*
 * Describes which named inputs each remote operation takes, as an object whose set properties
 * become JSON keys. Every property skips null during serialization, so the output holds only the
 * keys that a fill method assigned. Each fill method sets the properties for its operation to
 * strings formed as "$cp" followed by the property name, and it assigns nothing else.
 */
using Microsoft.Owin.Infrastructure;
using Newtonsoft.Json;
using System.Security.Cryptography.X509Certificates;

namespace Melnorel.RenlaZa.POSWiFi.Business
{
    public class ParametrosEntradaApi
    {

        /******************************************************* 
         * PARAMETROS DE ENTRADA
         *******************************************************/
        [JsonProperty("dadosTransacaoTEF", NullValueHandling = NullValueHandling.Ignore)]
        public string DadosTransacaoTEF { get; set; }

        [JsonProperty("menuServico", NullValueHandling = NullValueHandling.Ignore)]
        public string MenuServico { get; set; }

        /// <summary>
        /// Used by both the reprint and the cancel sets; formaPagamento likewise appears in the
        /// listing, payment and cancel sets.
        /// </summary>
        [JsonProperty("idOperacaoAC", NullValueHandling = NullValueHandling.Ignore)]
        public string IdOperacaoAC { get; set; }

        //Lista de Abastecimentos
        [JsonProperty("formaPagamento", NullValueHandling = NullValueHandling.Ignore)]
        public string FormaPagamento { get; set; }

        //Registra Pagamento
        [JsonProperty("senhaFrentista", NullValueHandling = NullValueHandling.Ignore)]
        public string SenhaFrentista { get; set; }

        //Registra Pagamento
        [JsonProperty("valorPago", NullValueHandling = NullValueHandling.Ignore)]
        public string ValorPago { get; set; }

        [JsonProperty("codigoFrentista", NullValueHandling = NullValueHandling.Ignore)]
        public string CodigoFrentista { get; set; }

        [JsonProperty("cpfFidelidade", NullValueHandling = NullValueHandling.Ignore)]
        public string CpfFidelidade { get; set; }

        //Lista de Abastecimentos
        [JsonProperty("cpfCnpjCliente", NullValueHandling = NullValueHandling.Ignore)]
        public string CpfCnpjCliente { get; set; }

        //Lista de Abastecimentos
        [JsonProperty("numeroBico", NullValueHandling = NullValueHandling.Ignore)]
        public string NumeroBico { get; set; }

        //CodigoAbastecimento
        [JsonProperty("codigoAbastecimento", NullValueHandling = NullValueHandling.Ignore)]
        public string CodigoAbastecimento { get; set; }

        /// <summary>
        /// Fill methods only assign and never clear, so calling two of them on one instance merges
        /// both sets; for example, ListaAbastecimento followed by CancelaOperacao yields
        /// formaPagamento, cpfCnpjCliente, numeroBico and idOperacaoAC.
        /// </summary>
        public void ParametrosEntradaAPIListaAbastecimento()
        {
            this.FormaPagamento = "$cpFormaPagamento";
            this.CpfCnpjCliente = "$cpCpfCnpjCliente";
            this.NumeroBico = "$cpNumeroBico";
        }

        /// <summary>
        /// The widest input set, with eight keys: it covers every property except menuServico,
        /// idOperacaoAC and numeroBico.
        /// </summary>
        public void ParametrosEntradaAPIRegistraPagamento()
        {
            this.DadosTransacaoTEF = "$cpDadosTransacaoTEF";
            this.FormaPagamento = "$cpFormaPagamento";
            this.SenhaFrentista = "$cpSenhaFrentista";
            this.ValorPago = "$cpValorPago";
            this.CodigoFrentista = "$cpCodigoFrentista";
            this.CpfFidelidade = "$cpCpfFidelidade";
            this.CpfCnpjCliente = "$cpCpfCnpjCliente";
            this.CodigoAbastecimento = "$cpCodigoAbastecimento";
        }

        public void ParametrosEntradaAPIreImprimeDocFiscal()
        {
            this.MenuServico = "$cpMenuServico";
            this.IdOperacaoAC = "$cpIdOperacaoAC";
        }

        /// <summary>
        /// On a fresh object this produces JSON with only idOperacaoAC and formaPagamento, each
        /// holding its "$cp" string.
        /// </summary>
        public void ParametrosEntradaAPICancelaOperacao()
        {
            this.IdOperacaoAC = "$cpIdOperacaoAC";
            this.FormaPagamento = "$cpFormaPagamento";
        }

        /// <summary>
        /// The lookup takes a single key, codigoAbastecimento, while the reprint takes menuServico
        /// and idOperacaoAC instead.
        /// </summary>
        public void ParametrosEntradaAPIConsultaDocFiscal()
        {
            this.CodigoAbastecimento = "$cpCodigoAbastecimento";
        }

    }
}
