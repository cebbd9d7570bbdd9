namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe destinada a armazenar os valores de troco autorizados pelo sistema durante uma operação
    /// </summary>
    public class ControleValoresAutorizadosParaTroco
    {
        /// <summary>
        /// Holds change amounts authorised for the operation, kept separately for cash, card and
        /// cheque.
        /// </summary>
        public double ValorTrocoDinheiroAutorizado { get; set; }

        public double ValorTrocoCartaoAutorizado { get; set; }

        public double ValorTrocoChequeAutorizado { get; set; }
    }
}
