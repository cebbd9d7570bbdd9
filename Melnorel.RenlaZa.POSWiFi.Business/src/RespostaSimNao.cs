/*
 * Yes/no answer where Sim, declared first, has the value 0.
 */
namespace Melnorel.RenlaZa.POSWiFi.Business
{
    public enum RespostaSimNao
    {
        Sim,
        Nao
    }
}
