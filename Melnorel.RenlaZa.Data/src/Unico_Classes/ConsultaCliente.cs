/*
 * Customer lookup request of the Unico loyalty service. The lookup goes as query-string values,
 * so no field of it is sent yet.
 */
namespace Melnorel.RenlaZa.Data.Unico_Classes
{
    public class ConsultaCliente
    {
    }
}
