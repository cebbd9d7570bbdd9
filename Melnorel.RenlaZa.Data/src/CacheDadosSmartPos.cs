/*
 * Holds two process-wide static values for the SmartPOS app: a flag for whether a QRBeltaro payment
 * is being awaited, and a movement amount.
 */
namespace Melnorel.RenlaZa.Data
{
    public class CacheDadosSmartPos
    {
        /// <summary>
        /// Serve paara verificar se o SmartPOS deve ficar consultado o time de pagar do QRBeltaro. Feito isso para
        /// que ele não fique auguardando o limite do time de espera do SERVIDOR
        /// </summary>
        public static bool isPagandoQrlinx { get; set; }
                
        /// <summary>
        /// Guarda o valor do movimento
        /// </summary>
        public static double valor { get; set; }
    }
}
