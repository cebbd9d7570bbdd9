/*
 * A plain data holder for one device reply. It groups validation flags, the operation and session
 * being audited, the return code and tax-authority message, the issued coupon with its key, total,
 * document number and QR signature, the status-query fields, and the list of MFE fiscal responses.
 * All properties have public setters and a parameterless constructor, so any code can create and
 * fill it field by field.
 */
using System;

namespace Melnorel.RenlaZa.SAT {
    public class RetornoSatJson {
        public bool IsValido { get; set; }
        public bool ValidarRetorno { get; set; }
        public bool SucessoOperacao { get; set; }

        //Audit

        public int OperacaoSAT { get; set; }
        public string NumeroSessao { get; set; }

        //Response
        public string CodigoRetorno { get; set; }
        public string DescricaoRetorno { get; set; }
        public string CodigoMensagemSEFAZ { get; set; }
        public string MensagemSEFAZ { get; set; }

        public string ArquivoCFeSAT { get; set; }

        public string CaminhoBackupArquivoCFeSAT { get; set; }
        public string CodigoErroAlerta { get; set; }
        /// <summary>
        /// Any DateTime property left unset keeps DateTime.MinValue, which readers must tell apart
        /// from a real timestamp.
        /// </summary>
        public DateTime DataHoraEmissao { get; set; }
        public string ChaveAcessoCFe { get; set; }
        public double ValorTotalCFe { get; set; }
        public string CPF_CNPJ { get; set; }
        public string AssinaturaQRCode { get; set; }

        //Consulta Status Operacional
        public string NumeroSerieSAT { get; set; }
        public string VersaoSoftwareBasico { get; set; }
        public DateTime DataHoraUltimaComunicacaoSEFAZ { get; set; }
        public DateTime DataHoraAtual { get; set; }
        public double VersaoLeiauteCFe { get; set; }
        public DateTime DataHoraUltimoEnvioCupomSEFAZ { get; set; }

        //MIDe - Cupom MFE
        public string ListaRespostaFiscalMFE { get; set; }

        /// <summary>
        /// An explicit empty constructor, so code that requires a parameterless constructor can
        /// build this type.
        /// </summary>
        public RetornoSatJson() {

        }

    }
}
