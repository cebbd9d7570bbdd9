/*
 * Wraps WebClient so every request it creates gets a configurable timeout. GetWebRequest takes the
 * request built by the base class and, when TimeoutInSeconds is positive, converts it to
 * milliseconds on that request before returning it.
 */
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Inclui suporte a timeout no webClient
    /// </summary>
    public class ExtendedWebClient : WebClient
    {
        /// <summary>
        /// Read each time a request is created, so set it before starting a download; zero or a
        /// negative value keeps the request's default timeout.
        /// </summary>
        public int TimeoutInSeconds { get; set; }

        /// <summary>
        /// WebClient doesn't allow you to set a timeout directly. But you can override the GetWebRequest method.
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        protected override WebRequest GetWebRequest(Uri uri)
        {
            var objWebRequest = base.GetWebRequest(uri);
            // WebClient has no timeout, so set the timeout of the used HttpWebRequest
            // Timeout is in millieseconds = seconds * 1000
            if (TimeoutInSeconds > 0)
                objWebRequest.Timeout = TimeoutInSeconds * 1000;

            return objWebRequest;
        }
    }
}
