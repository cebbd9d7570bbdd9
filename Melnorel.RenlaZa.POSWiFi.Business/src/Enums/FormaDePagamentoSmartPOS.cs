/*
 * Payment methods numbered from 1, so zero names none, and Credito and Debito carry accented
 * Description attributes while their names are unaccented.
 */
using System.ComponentModel;

namespace Melnorel.RenlaZa.POSWiFi.Business.Enums
{
    public enum FormaDePagamentoSmartPOS
    {
        Dinheiro = 1,

        [Description("Crédito")]
        Credito = 2,

        [Description("Débito")]
        Debito = 3,

        Faturamento = 4,

        ShellBox = 5,

        Voucher = 6,

        QrBeltaro_Pix = 7,
        // nomes usados pelo SmartPOSService para as mesmas formas
        AVista = Faturamento,
        Ticket = Voucher,
        QRBeltaro = QrBeltaro_Pix,
    }
}
