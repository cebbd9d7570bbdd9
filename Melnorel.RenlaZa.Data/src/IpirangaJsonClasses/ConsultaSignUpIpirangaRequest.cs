/*
 * Carries the store and terminal sign-up posted to the Ipiranga service.
 */
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Data.IpirangaJsonClasses
{
    public class ConsultaSignUpIpirangaRequest
    {
        public int CodigoPontoVenda { get; set; }
        public int CodigoComponenteCorporativo { get; set; }
        public string NumeroRetaguarda { get; set; }
        public List<int> NumerosPdv { get; set; }
    }
}
