/*
 * Contract for a delivery-platform integration: identifier and CNPJ lookups, a configuration
 * check, start-up, and order fetching with no return value.
 */
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data.Interfaces
{
    public interface ISistemaDelivery
    {
        /// <summary>
        /// Verifica o tipo de delivery de cada empresa.
        /// </summary>
        int ObterDeliveryID();

        ResultadoMetodo ValidarConfiguracao();
        ResultadoMetodo Iniciar();
        void BuscarPedidos();

        string ObterCNPJDelivery();

        string ObterIdEmpresaDelivery();
    }
}
