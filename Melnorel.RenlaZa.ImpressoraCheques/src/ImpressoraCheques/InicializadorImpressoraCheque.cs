/*
 * Turns a numeric printer model id into an IImpressoraCheque implementation, and defines the
 * result object that every printer operation returns. The result carries a success flag plus an
 * error message that only failures fill in.
 */
using System;
using Melnorel.RenlaZa;

namespace Melnorel.RenlaZa.ImpressoraCheques 
{
    public static class InicializadorImpressoraCheque
    {
        public static IImpressoraCheque InstanciarImpressoraCheque(int idModeloImpressora)
        {
            IImpressoraCheque retorno = null;

            // Only the BematechDP20 value of ModelosImpressoraCheque is matched, so any other id
            // returns null and callers must check for it.
            switch (idModeloImpressora)
            {
                case (int)ModelosImpressoraCheque.BematechDP20:
                    retorno = new BematechDP20();
                    break;
                default:
                    break;
            }

            return retorno;
        }
    }

    public class RetornoFuncaoImpressoraCheque
    {
        public RetornoFuncaoImpressoraCheque(bool sucesso)
        {
            this.Sucesso=sucesso;
        }

        public RetornoFuncaoImpressoraCheque(bool sucesso, string mensagemErro)
        {
            this.Sucesso = sucesso;
            this.MensagemErro = mensagemErro;
        }
        public Boolean Sucesso { get; set; }

        public string MensagemErro { get; set; }
    }

}
