// Message contracts of the PFQuita SOAP service (IPFQuita, RPC/encoded) that PFQuitaClient sends and
// receives, in the form of LoginRequest.cs.
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceModel;

namespace Melnorel.RenlaZa.ComunicacaoPFSOA.PFQuita
{
    #region Login

    /// <summary>
    /// Retorno da chamada "Login": indica se o login foi aceito.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "LoginResponse", WrapperNamespace = "urn:PFQuita_intf-IPFQuita", IsWrapped = true)]
    public class LoginResponse
    {
        [MessageBodyMember(Namespace = "", Order = 0)]
        public bool @return;
    }
    #endregion

    #region Logout

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "Logout", WrapperNamespace = "urn:PFQuita_intf-IPFQuita", IsWrapped = true)]
    public class LogoutRequest
    {
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "LogoutResponse", WrapperNamespace = "urn:PFQuita_intf-IPFQuita", IsWrapped = true)]
    public class LogoutResponse
    {
        [MessageBodyMember(Namespace = "", Order = 0)]
        public bool @return;
    }
    #endregion

    #region Set_cnpj_empresa

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "Set_cnpj_empresa", WrapperNamespace = "urn:PFQuita_intf-IPFQuita", IsWrapped = true)]
    public class Set_cnpj_empresaRequest
    {
        [MessageBodyMember(Namespace = "", Order = 0)]
        public string ACnpj;
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "Set_cnpj_empresaResponse", WrapperNamespace = "urn:PFQuita_intf-IPFQuita", IsWrapped = true)]
    public class Set_cnpj_empresaResponse
    {
    }
    #endregion

    #region Get_usuario

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "Get_usuario", WrapperNamespace = "urn:PFQuita_intf-IPFQuita", IsWrapped = true)]
    public class Get_usuarioRequest
    {
        [MessageBodyMember(Namespace = "", Order = 0)]
        public string ALogin;
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "Get_usuarioResponse", WrapperNamespace = "urn:PFQuita_intf-IPFQuita", IsWrapped = true)]
    public class Get_usuarioResponse
    {
        [MessageBodyMember(Namespace = "", Order = 0)]
        public TUsuario @return;
    }
    #endregion

    #region Set_usuario

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "Set_usuario", WrapperNamespace = "urn:PFQuita_intf-IPFQuita", IsWrapped = true)]
    public class Set_usuarioRequest
    {
        [MessageBodyMember(Namespace = "", Order = 0)]
        public TUsuario AUsuario;
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "Set_usuarioResponse", WrapperNamespace = "urn:PFQuita_intf-IPFQuita", IsWrapped = true)]
    public class Set_usuarioResponse
    {
    }
    #endregion

    #region Get_intf_version

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "Get_intf_version", WrapperNamespace = "urn:PFQuita_intf-IPFQuita", IsWrapped = true)]
    public class Get_intf_versionRequest
    {
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "Get_intf_versionResponse", WrapperNamespace = "urn:PFQuita_intf-IPFQuita", IsWrapped = true)]
    public class Get_intf_versionResponse
    {
        [MessageBodyMember(Namespace = "", Order = 0)]
        public string @return;
    }
    #endregion

    #region GetConsulta

    /// <summary>
    /// Linha de comando de consulta e número de série do disco rígido do terminal.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "GetConsulta", WrapperNamespace = "urn:PFQuita_intf-IPFQuita", IsWrapped = true)]
    public class GetConsultaRequest
    {
        [MessageBodyMember(Namespace = "", Order = 0)]
        public string ADadosCompletos;

        [MessageBodyMember(Namespace = "", Order = 1)]
        public string ASerial_hd;
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [DebuggerStepThrough]
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [MessageContract(WrapperName = "GetConsultaResponse", WrapperNamespace = "urn:PFQuita_intf-IPFQuita", IsWrapped = true)]
    public class GetConsultaResponse
    {
        [MessageBodyMember(Namespace = "", Order = 0)]
        public string @return;
    }
    #endregion
}
