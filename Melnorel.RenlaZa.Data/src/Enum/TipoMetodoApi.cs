/*
 * HTTP verb of an API call. The request method is the Description text; AdRequest names the
 * same POST.
 */
using System.ComponentModel;

namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoMetodoApi
    {
        [Description("POST")]
        POST = 1,

        [Description("POST")]
        AdRequest = POST
    }
}
