/*
 * Holds the data a terminal needs to show a fiscal receipt: its access key, contingency flag and
 * document type. It also carries the text of the main copy, the QR code and the additional
 * information, which is used only for the consumer copy.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Business;

namespace Melnorel.RenlaZa.POSWiFi.Business
{
    //Usada no POS TEF no WiFi
    public class ComprovanteDocumentoFiscalPOS
    {
        public string ChaveAcesso { get; set; }
        public bool Contingencia { get; set; }
        public TiposDocumentoFiscal Tipo { get; set; }

        /// <summary>
        /// Via principal do DANFE
        /// </summary>
        public string Principal { get; set; }

        /// <summary>
        /// QRCode da NFCe
        /// </summary>
        public string QRCode { get; set; }

        /// <summary>
        /// Informações adicionais da NFC-e. Utilizado apenas quando a via for do consumidor para NFC-e.
        /// </summary>
        public string InformacoesAdicionais { get; set; }
    }
}
