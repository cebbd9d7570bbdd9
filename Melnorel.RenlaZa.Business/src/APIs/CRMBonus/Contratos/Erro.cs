/*
 * Error response that adds the HTTP status code to the common response fields.
 */
using Melnorel.RenlaZa.Business.APIs.Base;
using Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Base;
using System.Net;

namespace Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos
{
    public class Erro : Resposta, IErro
    {
        public HttpStatusCode? StatusCode { get; set; }

        public Erro()
        {
            // Starts at the enum's zero value, not null.
            StatusCode = default(HttpStatusCode);
        }
    }
}
