/*
 * DocumentoFiscal: parâmetros remotos lidos no login (parte 014), como verificarAtivacaoProibicaoNFCECNPJ.
 */
namespace Melnorel.RenlaZa.Business
{
    public static partial class DocumentoFiscal
    {
        /// <summary>
        /// Lê o parâmetro remoto BloqueioNFeAcobertamento ("s" = NF-e de acobertamento bloqueada).
        /// </summary>
        public static bool verificarAtivacaoBloqueioNFAcobertamento()
        {
            return (AdministracaoRemota.LerParametroRemoto("BloqueioNFeAcobertamento") ?? string.Empty).Trim().ToLower() == "s";
        }

        /// <summary>
        /// Lê o parâmetro remoto ObrigacaoDestaqueCBSIBSNFCe ("s" = destaque de CBS/IBS obrigatório na NFC-e).
        /// </summary>
        public static bool verificaAtivacaoObrigacaoDestaqueCBSIBSNFCe()
        {
            return (AdministracaoRemota.LerParametroRemoto("ObrigacaoDestaqueCBSIBSNFCe") ?? string.Empty).Trim().ToLower() == "s";
        }
    }
}
