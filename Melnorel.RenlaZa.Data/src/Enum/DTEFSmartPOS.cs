/*
 * Card transaction kinds; CreditoNormal is 0, so an unset value means normal credit.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum DTEFSmartPOS
    {
        CreditoNormal = 0,
        Debito = 1,
        Voucher = 2
    }
}
