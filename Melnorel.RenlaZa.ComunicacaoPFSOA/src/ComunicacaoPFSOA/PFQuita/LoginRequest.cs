using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceModel.Channels;
using System.Xml.Serialization;
using System.ServiceModel;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.ComunicacaoPFSOA.PFQuita
{
    #region Login

    /// <summary>
    /// Mantém parâmetros de entrada do POST na chamada "Login". 
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContractAttribute(WrapperName = "Login", WrapperNamespace = "urn:PFQuita_intf-IPFQuita", IsWrapped = true)]
    public class LoginRequest
    {

        [MessageBodyMemberAttribute(Namespace = "", Order = 0)]
        public string User_name;

        [MessageBodyMemberAttribute(Namespace = "", Order = 1)]
        public string Password;

        [MessageBodyMemberAttribute(Namespace = "", Order = 2)]
        public string Cnpj;

        [MessageBodyMemberAttribute(Namespace = "", Order = 3)]
        public bool ConexaoBD;

        public LoginRequest()
        {
        }

        public LoginRequest(string User_name, string Password, string Cnpj, bool ConexaoBD)
        {
            this.User_name = User_name;
            this.Password = Password;
            this.Cnpj = Cnpj;
            this.ConexaoBD = ConexaoBD;
        }
    }
    #endregion
}
