/*
 * Maps each end-of-day partial total type to its tax situation code, turning the rate into a
 * percentage string for state sales tax and returning a fixed code for every other type.
 */
using System.ServiceProcess;
using NHibernate;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Business
{
    public partial class Fiscal
    {
        private static string ObterSituacaoTributariaTotalizarReducaoZ(TiposTotalizadorParcialReducaoZ tipoTotalizarParcial, double aliquota)
        {
            // The rate is multiplied by 100 and rounded to an integer, so a rate of 0.25 gives "25"
            // and 1.65 gives "165".
            if (tipoTotalizarParcial == TiposTotalizadorParcialReducaoZ.ICMS)
                return System.Math.Round(aliquota * 100).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // From here on the rate is ignored, and only the type decides the code.
            switch (tipoTotalizarParcial)
            {
                case TiposTotalizadorParcialReducaoZ.FF:
                    return "F";
                case TiposTotalizadorParcialReducaoZ.II:
                    return "I";
                case TiposTotalizadorParcialReducaoZ.NN:
                    return "N";
                case TiposTotalizadorParcialReducaoZ.CANCELAMENTO:
                    return "CANC";
                case TiposTotalizadorParcialReducaoZ.DESCONTO:
                    return "DESC";
                // All four service-related types collapse into the same "ISS" code.
                case TiposTotalizadorParcialReducaoZ.ISSQN:
                case TiposTotalizadorParcialReducaoZ.FS:
                case TiposTotalizadorParcialReducaoZ.IS:
                case TiposTotalizadorParcialReducaoZ.NS:
                    return "ISS";
                // Any type not listed gets an empty string rather than an exception.
                default:
                    return string.Empty;
            }
        }
    }
}
