/*
 * Carries the outcome of a printer call as a success flag plus an optional error message. The
 * message stays null when the one-argument constructor is used.
 */
namespace Melnorel.RenlaZa.ImpressoraCheques
{
    public class RetornoFuncaoImpressoraCheque
    {
        public RetornoFuncaoImpressoraCheque(bool sucesso)
        {
            this.Sucesso = sucesso;
        }

        public RetornoFuncaoImpressoraCheque(bool sucesso, string mensagemErro)
        {
            this.Sucesso = sucesso;
            this.MensagemErro = mensagemErro;
        }

        public bool Sucesso { get; set; }
        public string MensagemErro { get; set; }
    }
}
