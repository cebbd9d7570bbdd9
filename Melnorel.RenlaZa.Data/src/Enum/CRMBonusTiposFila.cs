/*
 * Queue entry kinds for the bonus integration, numbered 0 to 2, with display texts in Description.
 * The integrator queues and replays them as EnvioRegistroVenda (the final record of the sale) and
 * CancelamentoRegistroVenda, the same entries as EnvioVendaTotal and CancelamentoVenda.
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
        CancelamentoRegistroVenda = CancelamentoVenda,
        EnvioRegistroVenda = EnvioVendaTotal
    }
}
