/*
 * Holds the fields of a fiscal payment reply: success flag, reference and queue identifiers,
 * authorization codes, card brand and holder, amount, installments and card digits. It has no
 * mapping attributes, so any serializer has to match these property names as they stand.
 */
namespace Melnorel.RenlaZa.Data
{
    /// <summary>
    /// <remarks>
    /// Esta classe é a estrutura de dados que representa o JSON de Retorno do Request de Venda de Forma de Pagamento REST da Tecnologia VFPe.
    /// </remarks>
    /// </summary>
    public class RetornoIntegradorFiscal : System.Object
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
        /// As an int, this drops any leading zeros the card prefix had, so "012345" is held as
        /// 12345.
        /// </summary>
        public int BinCartao { get; set; }

        public string PortadorCartao { get; set; }

        public string DataExpiracaoCartao { get; set; }

        public short Parcelas { get; set; }

        /// <summary>
        /// A string keeps leading zeros, so "0042" survives intact.
        /// </summary>
        public string UltimosQuatroDigitosCartao { get; set; }
    }
}
