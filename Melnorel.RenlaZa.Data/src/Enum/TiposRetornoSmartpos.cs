/*
 * SmartPOS credit check result, from ClientePossuiRestricaoCredito at 0 to 2.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposRetornoSmartpos
    {
        ClientePossuiRestricaoCredito = 0,
        ClienteSemRestricaoCredito = 1,
        NaoPermitidoEfetuarVendaPrazoCliente = 2
    }
}
