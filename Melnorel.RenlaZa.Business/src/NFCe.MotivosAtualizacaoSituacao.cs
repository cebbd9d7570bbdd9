/*
 * Defines a private enum of status-update reasons that only code inside the partial NFCe class can
 * use.
 */
namespace Melnorel.RenlaZa.Business
{
    public static partial class NFCe
    {
        private enum MotivosAtualizacaoSituacaoNota
        {
            /// <summary>
            /// Members get implicit values 0 to 5 in declaration order, so reordering them changes
            /// their numbers.
            /// </summary>
            EnviandoNotaGeradaContingenciaOffline,
            EnviandoCancelamentoContingenciaOffline,
            AtualizacaoSituacaoNotaAtravesConsultaInvoiCy,
            TratamentoNumeroNaoUtilizado,
            Cancelamento,
            Geracao
        }
    }
}
