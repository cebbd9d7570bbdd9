/*
 * Maps a drawer model id to an IGaveta; only 1 is known, any other id yields null.
 */
namespace Melnorel.RenlaZa.Gaveta
{
    public static class InicializadorGaveta
    {
        public static IGaveta InstanciarGaveta(int idModeloGaveta)
        {
            IGaveta retorno = null;
            if (idModeloGaveta == 1)
            {
                retorno = new ConectadaImpressora();
            }

            return retorno;
        }
    }
}
