/*
 * Stores the result of one DTEF card transaction: card, network and brand codes, amounts, receipt
 * copies, the linked PendenciaTEF, the control number, the function used, the confirmation state,
 * and the Placa and IsTransacaoVeloe fields.
 */
using System;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class TransacaoDTEF
    {
        /// <summary>
        /// ExigeConfirmacao starts as true, so every new instance needs confirmation unless a
        /// caller clears it. Confirmada starts as false, and the pair shows whether a required
        /// confirmation is still outstanding.
        /// </summary>
        public TransacaoDTEF()
        {
            ExigeConfirmacao = true;
        }
		public DateTime DataHora { get; set; }
		public int BinCartao { get; set; }
		public string CodigoAutorizacao { get; set; }
		public string NSU_DTEF { get; set; }
		public string NSUHost { get; set; }
		public int CodigoRede { get; set; }
		/// <summary>
		/// CodigoBandeira and CodigoBandeiraRede are separate fields, so a brand code can be stored
		/// in both forms.
		/// </summary>
		public int CodigoBandeira { get; set; }
		public string NomeInstituicao { get; set; }
		public string CodigoEstabelecimento { get; set; }
		public bool CartaoCombustivelValeCard { get; set; }
		public int NumeroParcelas { get; set; }
		public TiposPagamentoTEF TipoPagamentoTEF { get; set; }
		public CondicoesPagamentoTEF CondicaoPagamentoTEF { get; set; }
		public string ComprovanteVia1 { get; set; }
		public string ComprovanteVia2 { get; set; }
		public double Valor { get; set; }
		public double ValorSaque { get; set; }
		public int QuantidadeItens { get; set; }
		public double ValorDesconto { get; set; }
		public string CodigoAutenticacaoCheque { get; set; }
		public PendenciaTEF Pendencia { get; set; }
		public int NumeroControle { get; set; }
        public FuncoesEspecificasTEF FuncaoTEFUsada { get; set; }
        public string CNPJRedeAdquirente { get; set; }
        public bool ExigeConfirmacao { get; set; }

        public string NomePortadorCartao { get; set; }
        public string VencimentoCartao { get; set; }
        public string UltimosQuatroDigitosCartao { get; set; }
        public int CodigoBandeiraRede { get; set; }
        public bool Confirmada { get; set; }
        public string Placa {get;set;}
        public bool IsTransacaoVeloe { get; set; }
    }
}
