/*
 * Actions for the credit-term policy; 0, LiberarVendaAvistaSePermitiuDinheiro, is what an unset
 * value gives.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum EnumAcoesPoliticaCreditoPrazo
    {
        LiberarVendaAvistaSePermitiuDinheiro = 0,
        PermitirVenda = 1,
        PermitirVendaComUsuarioAutorizado_FormaCreditoPrazoOuSenhaUsuarioAutorizado = 2
    }
}
