/*
 * CodigoInterno (the GerenciadorTEF Id) of dial-up managers that the business layer tells apart by number;
 * each must match the GerenciadorTEF row of that manager.
 */
namespace Melnorel.RenlaZa.TEFDiscado
{
    public enum CodigoGerenciadorCliTEF
    {
        Repetidor = 19
    }
}
