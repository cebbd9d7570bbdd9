/*
 * Authorization filter with no overrides, so it keeps the base attribute's behaviour.
 */
using System.Web.Http.Filters;

namespace Melnorel.RenlaZa.POSWiFi.Business.Filters
{
    public class ValidacaoRequesicaoSmartPOSFilter : AuthorizationFilterAttribute
    {
        public ValidacaoRequesicaoSmartPOSFilter()
        { }
    }
}
