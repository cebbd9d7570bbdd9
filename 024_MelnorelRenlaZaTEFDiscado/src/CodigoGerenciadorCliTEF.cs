/*
 * CodigoInterno (the GerenciadorTEF Id) of dial-up managers that the business layer tells apart by number.
 * Repetidor's number is not given anywhere in the code; 19 follows the highest Id the code names (18, the toll-tag
 * integration in Veloe) and must match the GerenciadorTEF row of that manager.
 */
namespace Melnorel.RenlaZa.TEFDiscado
{
    public enum CodigoGerenciadorCliTEF
    {
        Repetidor = 19
    }
}
