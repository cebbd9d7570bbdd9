/*
 * Stores the result of one Auttar card transaction: card, acquirer and authorizer data, amounts,
 * receipt copies, the function used, the linked PendenciaTEF and the confirmation state.
 */
using System;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Data
{
    public class TransacaoAuttar
    {
        /// <summary>
        /// ExigeConfirmacao starts as true, so every new instance needs confirmation unless a
        /// caller clears it; Confirmada starts as false.
        /// </summary>
        public TransacaoAuttar()
        {
            ExigeConfirmacao = true;
        }
		public DateTime DataHora { get; set; }
		public int BinCartao { get; set; }
		public string CodigoAutorizacao { get; set; }
		public string NSU_CTF { get; set; }
		/// <summary>
		/// Kept apart from NSU_CTF, so a single record can carry both its own NSU and the other NSU
		/// it refers to.
		/// </summary>
		public string NSU_CTF_TransacaoACancelar { get; set; }
		public string NSUHost { get; set; }
		public int CodigoAdquirente { get; set; }
        public string NomeAdquirente { get; set; }
        public string NomeAutorizadora { get; set; }
		public string CodigoEstabelecimento { get; set; }
		public int NumeroParcelas { get; set; }
		public TiposPagamentoTEF TipoPagamentoTEF { get; set; }
		public CondicoesPagamentoTEF CondicaoPagamentoTEF { get; set; }
		public string ComprovanteVia1 { get; set; }
		public string ComprovanteVia2 { get; set; }
		public double Valor { get; set; }
		public double ValorSaque { get; set; }
		public double ValorDesconto { get; set; }
		public string CodigoAutenticacaoCheque { get; set; }
		public PendenciaTEF Pendencia { get; set; }
		public int NumeroTransacao { get; set; }
        public FuncoesEspecificasTEF FuncaoTEFUsada { get; set; }
        public string CNPJRedeAdquirente { get; set; }
        public bool ExigeConfirmacao { get; set; }

        public string NomePortadorCartao { get; set; }
        public string VencimentoCartao { get; set; }
        public string UltimosQuatroDigitosCartao { get; set; }
        public string NomeBandeira { get; set; }
        public bool Confirmada { get; set; }
    }
}
