/*
 * JSON message types for the POS exchange. RespostaPOSDTEF builds a reply header from a request:
 * it echoes the request's operation and serial number and fills fixed routing fields, leaving the
 * payload for the caller to set. Dados, Api, Parametros and Recurso describe the request payload,
 * with loosely shaped parts kept as object.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Dynamic;

namespace Melnorel.RenlaZa.POSWiFi.Business.DTEF
{
    public class RespostaPOSDTEF
    {
        [JsonProperty("cabecalho")]
        public Cabecalho Cabecalho { get; set; }
        [JsonProperty("dados")]
        public object Dados { get; set; }

        /// <summary>
        /// Needs requisicao and its Cabecalho to be non-null. NSU is not copied and stays null.
        /// </summary>
        public RespostaPOSDTEF(RequisicaoPOSDTEF requisicao)
        {
            this.Cabecalho = new Cabecalho();
            this.Cabecalho.Operacao = requisicao.Cabecalho.Operacao;
            this.Cabecalho.Tipo = "resposta";
            this.Cabecalho.Origem = "automacao";
            this.Cabecalho.Destino = "pos";
            this.Cabecalho.NumeroSeriePOS = requisicao.Cabecalho.NumeroSeriePOS;
            // In development mode the request's tax ID is echoed back. Otherwise the value
            // ObterApenasNumeros returns for the registration serial is left-padded with zeros to
            // 14 characters, e.g. "1234" becomes "00000000001234", while longer values are kept
            // whole.
            this.Cabecalho.Cnpj = CacheDados.ModoDesenvolvimento ? requisicao.Cabecalho.Cnpj : Util.ObterApenasNumeros(Sistema.Registro.NumeroSerieRegistroPdv).PadLeft(14, '0');
            // A 14-digit build timestamp, so the value changes with each new build.
            this.Cabecalho.VersaoParametros = AssemblyExtraInfo.BuildDate.ToString("yyyyMMddHHmmss");
        }
    }

    public class Cabecalho
    {
        [JsonProperty("operacao")]
        public string Operacao { get; set; }
        [JsonProperty("tipo")]
        public string Tipo { get; set; }
        [JsonProperty("origem")]
        public string Origem { get; set; }
        [JsonProperty("destino")]
        public string Destino { get; set; }
        [JsonProperty("NSU")]
        public string NSU { get; set; }
        [JsonProperty("cnpj")]
        public string Cnpj { get; set; }
        [JsonProperty("numeroSerie")]
        public string NumeroSeriePOS { get; set; }
        [JsonProperty("versaoParametros")]
        public string VersaoParametros { get; set; }
    }

    public class Dados
    {
        [JsonProperty("recurso")]
        public Recurso Recurso { get; set; }
        [JsonProperty("api")]
        public Api Api { get; set; }
        [JsonProperty("parametros")]
        public Parametros Parametros { get; set; }
    }

    public class Parametros
    {
        [JsonProperty("versao")]
        public string Versao { get; set; }        
        [JsonProperty("dados")]
        public object Dados { get; set; }
    }

    public class Api
    {
        [JsonProperty("api")]        
        public string NomeApi { get; set; }
        [JsonProperty("dados")]        
        public dynamic Dados { get; set; }

        public Api(string nomeApi)
        {
            this.NomeApi = nomeApi;
            // Starts as an empty ExpandoObject so members can be added at run time and serialize
            // as JSON fields.
            this.Dados = new ExpandoObject();
        }
    }

    public class Recurso
    {
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("tipo")]
        public string Tipo { get; set; }
        [JsonProperty("parametrosTipo")]
        public object ParametrosTipo { get; set; }
    }
}
