/*
 * Carries the reply to the Ipiranga sign-up: the credentials of each terminal (PDV), which are
 * exchanged for a terminal token.
 */
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Data.IpirangaJsonClasses
{
    public class ConsultaSignUpIpirangaResponse
    {
        public PdvsCredentials PdvsCredentials { get; set; }
    }

    public class PdvsCredentials
    {
        public List<CredentialsPdv> CredentialsPdvs { get; set; }
    }

    public class CredentialsPdv
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
    }
}
