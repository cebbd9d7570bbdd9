/*
 * Response of a bonus cancellation, carrying only the common response fields.
 */
using Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Base;

namespace Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Respostas
{
    public class CancelarBonus : Resposta
    {
        public CancelarBonus()
        {

        }
    }
}
