/*
 * Consulta ao CRM, por HTTP, da liberação do envio de dados ao data lake de um posto (pelo CNPJ) e
 * confirmação de que um reset pedido pelo CRM foi feito. O endereço vem da configuração
 * ServidorCRM.Url do aplicativo; a resposta é JSON: {"erro": 0, "mensagem": {"envioLiberado": true,
 * "resetEnvio": false}}, com erro diferente de 0 quando o CRM não conseguiu responder ao pedido.
 */
using System;
using System.Configuration;

namespace Melnorel.RenlaZa.PDVQueuePublisher
{
    public static class CRMHttp
    {
        private static string UrlCRM
        {
            get
            {
                string url = ConfigurationManager.AppSettings["ServidorCRM.Url"];
                if (Util.IsNullOrTrimEmpty(url))
                    throw new Exception("Endereço do CRM não configurado (ServidorCRM.Url)");
                return url;
            }
        }

        /// <summary>
        /// Pergunta ao CRM se o envio de dados do posto está liberado e se deve recomeçar do zero.
        /// </summary>
        public static RetornoCRMHttp EstaLiberado(string cnpj)
        {
            return HttpRequest.Get<RetornoCRMHttp>(UrlCRM + "?acao=estaLiberado&cnpj=" + Uri.EscapeDataString(cnpj), TiposLog.Servico_QueuePublisher, Parametros.GerarLogsAdicionais);
        }

        /// <summary>
        /// Avisa o CRM que o reset pedido foi feito, para que ele não o peça de novo.
        /// </summary>
        public static RetornoCRMHttp ConfirmarReset(string cnpj)
        {
            return HttpRequest.Get<RetornoCRMHttp>(UrlCRM + "?acao=confirmarReset&cnpj=" + Uri.EscapeDataString(cnpj), TiposLog.Servico_QueuePublisher, Parametros.GerarLogsAdicionais);
        }
    }

    public class RetornoCRMHttp
    {
        public int erro { get; set; }

        public SituacaoEnvioDadosCRM mensagem { get; set; }
    }

    public class SituacaoEnvioDadosCRM
    {
        public bool envioLiberado { get; set; }

        public bool resetEnvio { get; set; }
    }
}
