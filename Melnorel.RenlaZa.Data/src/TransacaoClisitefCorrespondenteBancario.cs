/*
 * Holds one bill paid inside a CorrespondenteBancario CliSiTef transaction: its document type, bar
 * code, due date, the original, added, discounted and paid amounts, and two NSU pairs, each a
 * current value beside an Original one. It also holds the document number kept for reversal.
 */
using System;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class TransacaoClisitefCorrespondenteBancario
    {
        public int Indice { get; set; }
        public TipoDocumentoPagamentoConta TipoDocumentoCorrespondenteBancario { get; set; }
        public string CodigoBarrasPagoCorrespondenteBancario { get; set; }
        public DateTime DataVencimentoDocumentoCorrespondenteBancario { get; set; }
        public double ValorOriginalCorrespondenteBancario { get; set; }
        public double ValorAcrescimoCorrespondenteBancario { get; set; }
        public double ValorDescontoCorrespondenteBancario { get; set; }
        public double ValorPagoCorrespondenteBancario { get; set; }
        public string NSUCorrespondenteBancario { get; set; }
        public string NSUCorrespondenteBancarioOriginal { get; set; }
        public string NSUTransacaoCorrespondenteBancario { get; set; }
        public string NSUTransacaoCorrespondenteBancarioOriginal { get; set; }
        public string NumeroDocumentoParaEstornoCorrespondenteBancario { get; set; }
    }
}
