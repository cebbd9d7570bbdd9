using System;
using System.Collections;
using System.Net;
using System.IO;
using System.Text;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.ComunicacaoPFSOA
{
    public class ConexaoWeb
    {
        private WebRequest theRequest;
        private HttpWebResponse theResponse;
        private ArrayList theQueryData;

        /// <summary>
        /// Faz requisição tipo POST em uma URI e inicializa parâmetros de requisição em um array.
        /// </summary>
        /// <param name="url">Site ou API para requisição.</param>
        public void WebPostRequest(string url)
        {
            theRequest = WebRequest.Create(url);
            theRequest.Method = "POST";
            theQueryData = new ArrayList();
        }

        /// <summary>
        /// Adiciona parâmetros ao array criado na requisição.
        /// </summary>
        /// <param name="key">Key chave. Muitas vezes utilizada como id de recuperação do outro lado. Exemplo: /get?id="ABC12"</param>
        /// <param name="value">Valor do parâmetro.</param>
        public void Add(string key, string value)
        {
            theQueryData.Add(string.Format("{0}={1}", key, System.Web.HttpUtility.UrlEncode(value)));
        }

        /// <summary>
        /// Recupera informação do site/API chamada.
        /// </summary>
        /// <param name="segundosTimeout">Segundos de espera pela resposta; 0 usa o tempo configurado para o PFSOA.</param>
        /// <returns>Retorno da chamada.</returns>
        public string GetResponse(int segundosTimeout = 0)
        {
            theRequest.ContentType = @"application/x-www-form-urlencoded";

            // Convert the query to a application/x-www-form-urlencoded stream.
            string query = string.Join("&", (string[])theQueryData.ToArray(typeof(string)));

            // Write the query to the webrequest.
            theRequest.ContentLength = new UTF8Encoding(false).GetByteCount(query);
            theRequest.Timeout = (segundosTimeout > 0 ? segundosTimeout : CacheDados.SegundosTimeoutMetodos_PFSOA) * 1000;
            StreamWriter sw = new StreamWriter(theRequest.GetRequestStream());
            sw.Write(query);
            sw.Close();

            // Get the response to the webrequest.
            theResponse = (HttpWebResponse)theRequest.GetResponse();
            StreamReader rdrResponse = new StreamReader(theResponse.GetResponseStream());

            // Take everything from the page and stuff it into a string.
            string strResponse = rdrResponse.ReadToEnd();
            theResponse.Close();

            return strResponse;
        }

        /// <summary>
        /// Recupera informação do site/API chamada passando parâmetro de texto.
        /// </summary>
        /// <param name="conteudoEnviar">Conteúdo em texto a ser enviado como parâmetro na chamada.</param>
        /// <returns></returns>
        public string GetResponse(string conteudoEnviar, bool assinarXMLPFSOA)
        {
            /*
             * Preenche Stream de dados a serem enviados como conteúdo do POST.
             */
            var dataBytes = new UTF8Encoding(false).GetBytes(conteudoEnviar);

            theRequest.ContentType = "text/xml; encoding='utf-8'";
            if (assinarXMLPFSOA)
            {
                theRequest.Timeout = CacheDados.SegundosTimeoutMetodos_PFSOA_Assinatura_XMLs * 1000;
            }
            else
            {
                theRequest.Timeout = 60000; //* Tempo em milisegundos antes do cancelamento da operação.
            }

            theRequest.ContentLength = dataBytes.Length;
            theRequest.Method = "POST";

            /*
             * Toca o conteudo enviado.
             */
            var requestStream = theRequest.GetRequestStream();
            requestStream.Write(dataBytes, 0, dataBytes.Length);
            requestStream.Close();

            /*
             * Aciona site/API passando parâmetros.
             */
            var response = (HttpWebResponse)theRequest.GetResponse();

            if (response.StatusCode == HttpStatusCode.OK)
            {
                StreamReader rdrResponse = new StreamReader(response.GetResponseStream());
                var resultadoTexto = rdrResponse.ReadToEnd();
                response.Close();

                return resultadoTexto;
            }

            return null;
        }
    }
}
