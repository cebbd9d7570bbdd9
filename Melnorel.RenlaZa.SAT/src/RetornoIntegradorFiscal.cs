/*
 * Carries one fiscal integrator response, pairing payment and queue identifiers with card details,
 * as settable auto-properties with no validation, so unset fields stay null, zero or false.
 */
namespace Melnorel.RenlaZa.SAT
{
    public class RetornoIntegradorFiscal
    {
        public bool SucessoVFPe { get; set; }

        public string IDReferenciaClientMIDe { get; set; }

        public string IDPagamentoSefaz { get; set; }

        public string IDFilaSefaz { get; set; }

        public string IDRespostaFiscal { get; set; }

        public string CodigoPagamento { get; set; }

        public string CodigoAutorizacao { get; set; }

        public string InstituicaoFinanceira { get; set; }

        public string TipoBandeira { get; set; }

        public double ValorPagamento { get; set; }

        /// <summary>
        /// BinCartao is an int, so a BIN with leading zeros loses them, unlike the string
        /// UltimosQuatroDigitosCartao.
        /// </summary>
        public int BinCartao { get; set; }

        public string PortadorCartao { get; set; }

        public string DataExpiracaoCartao { get; set; }

        public short Parcelas { get; set; }

        public string UltimosQuatroDigitosCartao { get; set; }
    }
}
