/*
 * Operations sent to the MID-e Client, which tratarRespostaSAT uses to choose the layout of the
 * SAT-format reply: authorisation and card sale (EnviarDados) and cancellation build the sale
 * layout, the status query appends the operational fields, the others give the standard fields.
 */
namespace Melnorel.RenlaZa.MID
{
    public enum OperacaoMIDe
    {
        AutorizacaoUso,
        EnviarDados,
        CancelarUltimoCFe,
        ConsultarNumeroSessao,
        ConsultarStatusOperacional,
        RecepcaoEvento
    }
}
