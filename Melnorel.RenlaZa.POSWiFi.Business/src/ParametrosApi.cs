/*
 * Fills one object with the fixed description of a single remote operation: status and method
 * names, a timeout, image and style resources, a waiting message, and the sets of input and output
 * field names. Each Parametros method overwrites every field with constants for its operation. It
 * then builds fresh input and output objects and fills them through the matching method on
 * ParametrosEntradaApi and ParametrosSaidaApi. Until one of these methods runs, every field is
 * null, and calling a second method later replaces the whole description.
 */
using Melnorel.RenlaZa.POSWiFi.Business;
using Microsoft.Owin.Infrastructure;
using Newtonsoft.Json;
using System.Security.Cryptography.X509Certificates;

namespace Melnorel.RenlaZa.POSWiFi.Business
{
    public class ParametrosApi
    {

        /// <summary>
        /// Unlike the properties of the nested objects, these fields have no NullValueHandling
        /// setting, so under Newtonsoft.Json defaults a field that was never filled is written as
        /// null instead of being left out.
        /// </summary>
        [JsonProperty("status")]
        public string Status;

        [JsonProperty("metodo")]
        public string Metodo;

        /// <summary>
        /// Held as text, not a number; every method here sets it to "90".
        /// </summary>
        [JsonProperty("timeout")]
        public string Timeout;

        [JsonProperty("imagem")]
        public string Imagem;

        /// <summary>
        /// Serialized as a nested JSON object whose non-null properties are the input field names
        /// for the chosen operation.
        /// </summary>
        [JsonProperty("parametrosEntrada")]
        public ParametrosEntradaApi ParametrosEntrada;


        [JsonProperty("parametrosSaida")]
        public ParametrosSaidaApi ParametrosSaida;


        [JsonProperty("estilo")]
        public string Estilo;

        [JsonProperty("mensagem")]
        public string Mensagem;



        public void ParametrosAPIListaAbastecimento()
        {
            this.Status = "cpStatus";
            this.Metodo = "listaAbastecimentos";
            this.Timeout = "90";
            this.Imagem = "recursoImagemComunicacao";
            // A new instance is required because the fill methods only assign their own properties
            // and never clear the others, so reusing the old object would carry over fields set
            // for an earlier operation.
            this.ParametrosEntrada = new ParametrosEntradaApi();
            this.ParametrosEntrada.ParametrosEntradaAPIListaAbastecimento();
            this.ParametrosSaida = new ParametrosSaidaApi();
            this.ParametrosSaida.ParametrosSaidaAPIListaAbastecimento();
            this.Estilo = "recursoEstiloSecundario";
            this.Mensagem = "BUSCANDO LISTA DE ABASTECIMENTOS";
        }

        public void ParametrosAPIRegistraPagamento()
        {
            this.Status = "cpStatus";
            this.Metodo = "registraPagamento";
            this.Timeout = "90";
            this.Imagem = "recursoImagemComunicacao";
            this.ParametrosEntrada = new ParametrosEntradaApi();
            this.ParametrosEntrada.ParametrosEntradaAPIRegistraPagamento();
            this.ParametrosSaida = new ParametrosSaidaApi();
            this.ParametrosSaida.ParametrosSaidaAPIRegistraPagamento();
            this.Estilo = "recursoEstiloSecundario";
            this.Mensagem = "REGISTRANDO O PAGAMENTO";
        }

        public void ParametrosAPIreImprimeDocFiscal()
        {
            this.Status = "cpStatus";
            this.Metodo = "reImprimeDocFiscal";
            this.Timeout = "90";
            this.Imagem = "recursoImagemComunicacao";
            this.ParametrosEntrada = new ParametrosEntradaApi();
            this.ParametrosEntrada.ParametrosEntradaAPIreImprimeDocFiscal();
            this.ParametrosSaida = new ParametrosSaidaApi();
            this.ParametrosSaida.ParametrosSaidaAPIreImprimeDocFiscal();
            this.Estilo = "recursoEstiloSecundario";
            this.Mensagem = "BUSCANDO DOCUMENTO FISCAL";
        }

        public void ParametrosAPICancelaOperacao()
        {
            this.Status = "cpStatus";
            this.Metodo = "cancelaOperacao";
            this.Timeout = "90";
            this.Imagem = "recursoImagemComunicacao";
            this.ParametrosEntrada = new ParametrosEntradaApi();
            this.ParametrosEntrada.ParametrosEntradaAPICancelaOperacao();
            this.ParametrosSaida = new ParametrosSaidaApi();
            this.ParametrosSaida.ParametrosSaidaAPICancelaOperacao();
            this.Estilo = "recursoEstiloSecundario";
            this.Mensagem = "VERIFICANDO CANCELAMENTO";
        }

        /// <summary>
        /// Sends the method name consultaDanfe and shows the same waiting message as
        /// ParametrosAPIreImprimeDocFiscal, so only the method name and the input and output sets
        /// tell these two descriptors apart.
        /// </summary>
        public void ParametrosAPIConsultaDocFiscal()
        {
            this.Status = "cpStatus";
            this.Metodo = "consultaDanfe";
            this.Timeout = "90";
            this.Imagem = "recursoImagemComunicacao";
            this.ParametrosEntrada = new ParametrosEntradaApi();
            this.ParametrosEntrada.ParametrosEntradaAPIConsultaDocFiscal();
            this.ParametrosSaida = new ParametrosSaidaApi();
            this.ParametrosSaida.ParametrosSaidaAPIConsultaDocFiscal();
            this.Estilo = "recursoEstiloSecundario";
            this.Mensagem = "BUSCANDO DOCUMENTO FISCAL";
        }
    }
}
