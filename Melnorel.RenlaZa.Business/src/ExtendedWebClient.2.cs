/*
 * Subclasses WebClient so each request it creates gets a timeout of TimeoutInSeconds × 1000
 * milliseconds; a value of zero or less leaves the request's default timeout unchanged.
 */
using System;
using System.Net;
using System.Net.Mail;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Business
{
    public class ExtendedWebClient : WebClient
    {
        public int TimeoutInSeconds { get; set; }

        protected override WebRequest GetWebRequest(Uri uri)
        {
            var result = base.GetWebRequest(uri);
            if (TimeoutInSeconds > 0)
            {
                result.Timeout = TimeoutInSeconds * 1000;
            }
            return result;
        }
    }
}
