/*
 * Exposes a static Open method on a class that holds no state.
 */
namespace Melnorel.RenlaZa.Business.ServicosIpiranga.AbasteceAi
{
    public static class ComunicacaoWebSocket
    {
        public static void Open()
        {
            
        }
    }
}
