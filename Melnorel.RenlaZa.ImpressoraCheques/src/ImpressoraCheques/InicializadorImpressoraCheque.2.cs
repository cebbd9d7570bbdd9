/*
 * Maps a numeric printer model id to a driver: 1 yields a new BematechDP20, and any other id
 * yields null, which callers must check.
 */
namespace Melnorel.RenlaZa.ImpressoraCheques
{
    public static class InicializadorImpressoraCheque
    {
        public static IImpressoraCheque InstanciarImpressoraCheque(int idModeloImpressora)
        {
            IImpressoraCheque impressoraCheque = null;

            if (idModeloImpressora == 1)
            {
                //Bematech DP20
                impressoraCheque = new BematechDP20();
            }

            return impressoraCheque;
        }
    }
}
