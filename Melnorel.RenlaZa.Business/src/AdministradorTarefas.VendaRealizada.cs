/*
 * AdministradorTarefas members the SmartPOS closing (part 005, VendaService.FinalizarOperacao) calls.
 */
namespace Melnorel.RenlaZa.Business
{
    public static partial class AdministradorTarefas
    {
        /// <summary>
        /// True when the sale was already carried out: it is stored and the SAT returned its CF-e,
        /// so the same sale (same Uid) must not be closed again.
        /// </summary>
        public static bool VerificaVendaJaRealizada(Data.Venda venda)
        {
            return venda != null && venda.Id > 0 && isRetornoSituacaoVendaSATValido(venda);
        }
    }
}
