/*
 * Payment method classes. After Cheque = 2 the rest are implicit, so CartaoTEF is 3, CartaoPOS is
 * 4, and so on up to the QR code class at 8.
 */
using System.ComponentModel;

namespace Melnorel.RenlaZa.Data.Enum
{
    public enum ClassesFormaPagamento
    {
        Dinheiro = 1,
        Cheque = 2,

        [Description("TEF")]
        CartaoTEF,

        [Description("POS")]
        CartaoPOS,

        [Description("Nota a Prazo")]
        NotaPrazo,

        [Description("Carta Frete")]
        CartaFrete,

        [Description("Crediário")]
        Crediario,
        [Description("Qr Abastece Aí")]
        QrCodeAbasteceAi
    }
}
