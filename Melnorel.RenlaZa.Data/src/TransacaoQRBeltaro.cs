/*
 * Stores the result of one QR-code payment: control number, amounts, PaymentId, NSU, authorization
 * code, installments, receipt copies, confirmation state, the linked PendenciaTEF and IdEndToEnd.
 */
using System;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class TransacaoQRBeltaro
    {
        /// <summary>
        /// ExigeConfirmacao starts as true and Confirmada starts as false, so a new instance counts
        /// as awaiting confirmation until one of them changes.
        /// </summary>
        public TransacaoQRBeltaro()
        {
            ExigeConfirmacao = true;
        }
        public int NumeroControle { get; set; }
		public DateTime DataHora { get; set; }
		public double Valor { get; set; }
		public double ValorSaque { get; set; }
		public double ValorDesconto { get; set; }
		public string PaymentId { get; set; }
		public string NSUHost { get; set; }
		public string CodigoAutorizacao { get; set; }
		public TiposPagamentoTEF TipoPagamentoTEF { get; set; }
		public CondicoesPagamentoTEF CondicaoPagamentoTEF { get; set; }
		public int NumeroParcelas { get; set; }
		public string ComprovanteVia1 { get; set; }
		public string ComprovanteVia2 { get; set; }
        public bool ExigeConfirmacao { get; set; }
        public bool Confirmada { get; set; }
        public string CNPJRedeAdquirente { get; set; }
        public string NomeInstituicao { get; set; }
        public FuncoesEspecificasTEF FuncaoTEFUsada { get; set; }
        public PendenciaTEF Pendencia { get; set; }
        public string IdEndToEnd { get; set; }
    }
}
