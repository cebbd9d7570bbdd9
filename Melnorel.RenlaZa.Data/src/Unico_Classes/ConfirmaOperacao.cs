/*
 * Confirmation request of the Unico loyalty service. The confirmation goes as query-string
 * values, so no field of it is sent yet.
 */
namespace Melnorel.RenlaZa.Data.Unico_Classes
{
    public class ConfirmaOperacao
    {
    }
}
