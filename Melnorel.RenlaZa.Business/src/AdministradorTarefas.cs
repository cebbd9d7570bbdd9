/*
 * Checks the SmartPOS closing makes on a sale it sent to the SAT: whether the SAT returned the
 * sale's CF-e (the CF-e SAT document of the sale carries its number or access key).
 */
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Business
{
    public static partial class AdministradorTarefas
    {
        /// <summary>
        /// True when the sale holds a CF-e SAT that the SAT has numbered or keyed, so the sale must
        /// not be undone locally.
        /// </summary>
        public static bool isRetornoSituacaoVendaSATValido(Data.Venda venda)
        {
            CFeSAT cfe = venda?.DocumentoFiscal as CFeSAT;
            return cfe != null && (cfe.NumeroIdentificacaoDocumento > 0 || !Util.IsNullOrTrimEmpty(cfe.ChaveAcessoVenda));
        }
    }
}
