/*
 * HTTP verb of an API call. The request method is the Description text, and the PostosHub
 * signature writes the member name, so the member is spelled POST.
 */
using System.ComponentModel;

namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoMetodoApi
    {
        [Description("POST")]
        AdRequest = 0,

        [Description("POST")]
        POST = 1
    }
}
