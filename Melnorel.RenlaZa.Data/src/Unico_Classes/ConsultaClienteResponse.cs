/*
 * Carries the reply to a customer lookup in the Unico loyalty service. The code reads no field of
 * it yet; the lookup result is kept as a whole in CacheDados.dadosClienteUnico.
 */
namespace Melnorel.RenlaZa.Data.Unico_Classes
{
    public class ConsultaClienteResponse
    {
    }
}
