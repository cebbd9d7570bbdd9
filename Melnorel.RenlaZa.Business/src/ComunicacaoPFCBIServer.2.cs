/*
 * Declares an empty business class that has only a parameterless public constructor.
 */
using System.Web;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    public class ComunicacaoPFCBIServer
    {
        public ComunicacaoPFCBIServer() { }
    }
}
