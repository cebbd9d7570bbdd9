/*
 * Response of a sale cancellation, carrying only the common response fields.
 */
using Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Base;

namespace Melnorel.RenlaZa.Business.APIs.CRMBonus.Contratos.Respostas
{
    public class CancelarVenda : Resposta
    {
        public CancelarVenda()
        {

        }
    }
}
