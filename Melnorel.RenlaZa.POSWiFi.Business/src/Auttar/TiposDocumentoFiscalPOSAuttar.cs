/*
 * Fiscal document codes written in hex, NFCe as 0x01 and CFeSAT as 0x02, so no member has the
 * default value zero.
 */
namespace Melnorel.RenlaZa.POSWiFi.Business.Auttar
{
    public enum TiposDocumentoFiscalPOSAuttar
    {
        /// <summary>
        /// Código para Impressão de NFCe
        /// </summary>
        NFCe = 0x01,

        /// <summary>
        /// Código para Impressão de Extrato SAT - CF-e-SAT - SEFAZ-SP - Imprimir
        /// </summary>
        CFeSAT = 0x02,
    }
}
