/*
 * Carries the reply to the confirmation or cancellation of an operation. The code reads no field
 * of it yet.
 */
namespace Melnorel.RenlaZa.Data.Unico_Classes
{
    public class ConfirmaOperacaoResponse
    {
    }
}
