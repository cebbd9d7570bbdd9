/*
 * Cash drawer contract: query its state or open it, both returning RetornoFuncaoGaveta.
 */
namespace Melnorel.RenlaZa.Gaveta
{
    public interface IGaveta
    {
        RetornoFuncaoGaveta VerificarStatus();
        RetornoFuncaoGaveta Acionar();
    }
}
