/*
 * DocumentoFiscal member the SmartPOS checkout (part 005) calls to know whether NFC-e is refused for
 * a customer with CNPJ (an NF-e is then required).
 */
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Business
{
    public static partial class DocumentoFiscal
    {
        /// <summary>
        /// Lê o parâmetro remoto ProibicaoNFCeCNPJ ("s" = a NFC-e não pode ser emitida para CNPJ).
        /// </summary>
        public static bool verificarAtivacaoProibicaoNFCECNPJ()
        {
            return (AdministracaoRemota.LerParametroRemoto("ProibicaoNFCeCNPJ") ?? string.Empty).Trim().ToLower() == "s";
        }
    }
}
