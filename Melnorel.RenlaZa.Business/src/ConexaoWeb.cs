/*
 * Sends a form-encoded HTTP POST and returns the response body as text. Calls must come in order:
 * WebPostRequest creates the request and the empty field list, Add appends URL-encoded fields, and
 * GetResponse writes the joined fields as the body and reads the reply. Each WebPostRequest call
 * replaces both fields, so one instance serves one request at a time.
 */
using Melnorel.RenlaZa.Data;
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace Melnorel.RenlaZa.Business
{
    public class ConexaoWeb
    {
        private WebRequest theRequest;
        private ArrayList theQueryData;

        public void WebPostRequest(string url, bool solicitarSenhaPFCBI)
        {
            theRequest = WebRequest.Create(url);
            theRequest.Method = "POST";
            theQueryData = new ArrayList();
            if (solicitarSenhaPFCBI)
            {
                // When requested, the stored profile password is decrypted and sent as HTTP Basic
                // credentials with an empty user name, that is base64 of ":" followed by the
                // password; a blank stored value is not decrypted and yields just ":".
                string authentication = Data.LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.SenhaPFCBI);
                if (!authentication.IsNullOrTrimEmpty())
                    authentication = Sistema.DescriptografarSenha(authentication);
                theRequest.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.Default.GetBytes(":" + authentication));
            }
        }

        public void Add(string key, string value)
        {
            // Only the value is URL-encoded, not the key; for example Add("nome", "a b") appends
            // "nome=a+b".
            theQueryData.Add(string.Format("{0}={1}", key, HttpUtility.UrlEncode(value)));
        }

        public string GetResponse(int segundosTimeout)
        {           
            prepararChamadaServicoWeb(segundosTimeout);

            using (HttpWebResponse response = (HttpWebResponse)theRequest.GetResponse())
            {
                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                    return sr.ReadToEnd();                    
                }
            }            
        }

        public string GetResponse(int segundosTimeout, Encoding encodingResposta)
        {
            prepararChamadaServicoWeb(segundosTimeout);


            using (HttpWebResponse response = (HttpWebResponse)theRequest.GetResponse())
            {
                using (var streamReader = new StreamReader(response.GetResponseStream(), encodingResposta))
                {
                    return streamReader.ReadToEnd();                    
                }
            }
        }

        private void prepararChamadaServicoWeb(int segundosTimeout)
        {
                        
            theRequest.ContentType = "application/x-www-form-urlencoded";
            // Fields are joined with "&", so "a=1" and "b=2" become the body "a=1&b=2".
            string queryString = string.Join("&", (string[])theQueryData.ToArray(typeof(string)));
            theRequest.ContentLength = queryString.Length;
            // WebRequest.Timeout is in milliseconds, so 30 seconds becomes 30000.
            theRequest.Timeout = segundosTimeout * 1000;

            // Closing the writer closes the request stream, which must happen before GetResponse
            // is called on the request.
            using (StreamWriter writer = new StreamWriter(theRequest.GetRequestStream()))
            {
                writer.Write(queryString);
            }
        }
    }
}
