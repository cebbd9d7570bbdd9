/*
 * Carries the reply to a loyalty sale operation: credited and debited points and values, a receipt
 * text and transaction identifiers, plus the shared status block.
 */
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Data.Unico_Classes
{
    public class ProcessaOperacaoResponse
    {
        /// <summary>
        /// Resultado/Mensagem and Result/Message are independent properties, so setting one pair
        /// does not update the other.
        /// </summary>
        public bool Resultado { get; set; }
        public string Mensagem { get; set; }
        public string Nsu { get; set; }
        public double PontosCreditados { get; set; }
        public double ValorCreditado { get; set; }
        public double PontosDebitados { get; set; }
        public double ValorDebitado { get; set; }
        public string MensagemCampanha { get; set; }
        public string Recibo { get; set; }
        public int IdTransacao { get; set; }
        
        /// <summary>
        /// Nullable, so an absent pre-sale stays null rather than reading as 0.
        /// </summary>
        public int? PreSaleId { get; set; }
        public bool Result { get; set; }
        public string Message { get; set; }
        public bool Offline { get; set; }
        public Dictionary<int, string> MessagesValidation { get; set; }

    }
}
