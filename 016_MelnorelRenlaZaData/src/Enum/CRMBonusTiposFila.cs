/*
 * Queue entry kinds for the bonus integration, numbered 0 to 2, with display texts in Description.
 */
using System.ComponentModel;

namespace Melnorel.RenlaZa.Data.Enum
{
    public enum CRMBonusTiposFila
    {
        [Description("Registro final do bônus")]
        EnvioVendaTotal = 0,

        [Description("Cancelamento do bônus")]
        CancelamentoBonus = 1,

        [Description("Cancelamento da venda")]
        CancelamentoVenda = 2,
        CancelamentoRegistroVenda = 3,
        EnvioRegistroVenda = 4
    }
}
