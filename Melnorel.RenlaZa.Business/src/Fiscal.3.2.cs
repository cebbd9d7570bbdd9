/*
 * Two static helpers turn a tax type and a rate into a short status code: one for sale items, one
 * for Reduction Z partial totals. Taxed PIS entries encode the rate as a whole number, while
 * exempt, non-incidence, substitution and the COFINS/ISS group map to fixed text codes.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using log4net;
using NHibernate;
using System;
using System.Globalization;
using System.ServiceModel;
using System.Timers;

namespace Melnorel.RenlaZa.Business
{
    public partial class Fiscal
    {
        /// <summary>
        /// For example, a PIS rate of 0.0165 becomes 1.65, which rounds to 2 and gives "2".
        /// </summary>
        private static string obterSituacaoTributariaItemVenda(TiposTributacaoItemVenda tipoTributacaoItemVenda, double aliquota)
        {
            switch (tipoTributacaoItemVenda)
            {
                case TiposTributacaoItemVenda.PIS:
                    // The rate times 100 is rounded and formatted with the invariant culture,
                    // so the printer always gets a plain integer code.
                    return Math.Round((Double)(aliquota * 100)).ToString(CultureInfo.InvariantCulture);
                case TiposTributacaoItemVenda.PisIsento:
                    return "F";
                case TiposTributacaoItemVenda.PisNaoIncidencia:
                    return "N";
                case TiposTributacaoItemVenda.PisSubstituicao:
                    return "I";
                // All four COFINS variants share "ISS", and their rate is ignored.
                case TiposTributacaoItemVenda.COFINS:
                case TiposTributacaoItemVenda.CofinsIsento:
                case TiposTributacaoItemVenda.CofinsNaoIncidente:
                case TiposTributacaoItemVenda.CofinsSubstituicao:
                    return "ISS";
                // Enum values not listed give an empty string rather than throwing.
                default:
                    return string.Empty;
            }


        }

        /// <summary>
        /// Uses the same scheme as the sale-item helper, plus codes for cancelled and ISS-exempt
        /// totals.
        /// </summary>
        private static string ObterSituacaoTributariaTotalizarReducaoZ(TiposTotalizadorParcialReducaoZ tipoTotalizarParcial, double aliquota)
        {
            switch (tipoTotalizarParcial)
            {
                case TiposTotalizadorParcialReducaoZ.Pis:
                    // For example, 0.0065 becomes 0.65, which rounds to "1".
                    return Math.Round((Double)(aliquota * 100)).ToString(CultureInfo.InvariantCulture);
                case TiposTotalizadorParcialReducaoZ.IsentoPIS:
                    return "F";
                case TiposTotalizadorParcialReducaoZ.SubsituicaoPis:
                    return "I";
                case TiposTotalizadorParcialReducaoZ.NaoTributadosPis:
                    return "N";
                case TiposTotalizadorParcialReducaoZ.PisCofinsCancelado:
                    return "CANC";
                // ISS-exempt maps to "DESC", apart from the "ISS" group below.
                case TiposTotalizadorParcialReducaoZ.IsentoISS:
                    return "DESC";
                case TiposTotalizadorParcialReducaoZ.NaoIncidenciaCofins:
                case TiposTotalizadorParcialReducaoZ.IsentoCofins:
                case TiposTotalizadorParcialReducaoZ.ISS:
                case TiposTotalizadorParcialReducaoZ.SubstituicaoCofins:
                    return "ISS";
                // Any other totalizer type yields an empty string.
                default:
                    return string.Empty;
            }
        }
    }
}
