/*
 * Holds an issued token string with its creation and expiry times, and derives from them the
 * lifetime in whole seconds, rounding up.
 */
using System;

namespace Melnorel.RenlaZa.POSWiFi.Business.Security
{
    public class TokenJWT
    {
        public string Token { get; set; }
        public DateTime DataHoraGeracao { get; set; }
        public DateTime DataHoraExpiracao { get; set; }
        /// <summary>
        /// A lifetime of 1.2 seconds is reported as 2, and seven days is reported as 604800.
        /// </summary>
        public int SegundosExpiracao => Convert.ToInt32(Math.Ceiling(DataHoraExpiracao.Subtract(DataHoraGeracao).TotalSeconds));
        public TokenJWT(string token, DateTime dataHoraGeracao, DateTime dataHoraExpiracao)
        {
            Token = token;
            DataHoraGeracao = dataHoraGeracao;
            DataHoraExpiracao = dataHoraExpiracao;
        }
    }
}
