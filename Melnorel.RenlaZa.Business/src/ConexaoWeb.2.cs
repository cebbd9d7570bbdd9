/*
 * Sends an HTTP form POST and returns the response body as text. WebPostRequest must run first: it
 * creates the request, resets the field list and can add Basic authorization from a stored
 * password. Add then queues key=value pairs, and GetResponse writes the joined body and reads the
 * reply.
 */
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

        public void WebPostRequest(String url, Boolean solicitarSenhaPFCBI)
        {
            this.theRequest = WebRequest.Create(url);
            this.theRequest.Method = "POST";
            this.theQueryData = new ArrayList();

            if (solicitarSenhaPFCBI)
            {
                String senhaPFCBI = Data.LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.SenhaPCFBI);

                // The stored password is decrypted only when it is not blank.
                if (!Util.IsNullOrTrimEmpty(senhaPFCBI))
                {
                    senhaPFCBI = Sistema.DescriptografarSenha(senhaPFCBI);
                }

                // The user name is empty, so the header encodes ":" plus the password, using the
                // system default encoding.
                this.theRequest.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.Default.GetBytes(":" + senhaPFCBI));
            }
        }

        public void Add(string key, string value)
        {
            // Only the value is URL-encoded; the key is written as given.
            this.theQueryData.Add(String.Format("{0}={1}", key, HttpUtility.UrlEncode(value)));
        }

        public String GetResponse(Int32 segundosTimeout)
        {
            this.prepararChamadaServicoWeb(segundosTimeout);

            using (HttpWebResponse response = (HttpWebResponse)this.theRequest.GetResponse())
            {
                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                    return sr.ReadToEnd();
                }
            }            
        }

        public String GetResponse(Int32 segundosTimeout, Encoding encodingResposta)
        {
            this.prepararChamadaServicoWeb(segundosTimeout);

            using (HttpWebResponse response = (HttpWebResponse)this.theRequest.GetResponse())
            {
                using (StreamReader sr = new StreamReader(response.GetResponseStream(), encodingResposta))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        private void prepararChamadaServicoWeb(Int32 segundosTimeout)
        {
            this.theRequest.ContentType = "application/x-www-form-urlencoded";
            // Fields are joined in insertion order, so Add("a","1") then Add("b","x y") gives
            // "a=1&b=x+y".
            var postString = String.Join("&", (String[])this.theQueryData.ToArray(typeof(String)));
            this.theRequest.ContentLength = postString.Length;
            // Seconds are converted to milliseconds, so 30 becomes 30000.
            this.theRequest.Timeout = (segundosTimeout * 1000);

            // The headers are set first because they cannot change once the request stream is
            // open.
            using (StreamWriter requestWriter = new StreamWriter(this.theRequest.GetRequestStream()))
            {
                requestWriter.Write(postString);
            }
        }
    }
}
