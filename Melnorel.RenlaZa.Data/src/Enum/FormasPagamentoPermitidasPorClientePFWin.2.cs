using System;



namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Enumerador criado para a importação das formas de pagamento permitidas por cliente no PowFull, a partir das 
    /// formas de pagamento definidas.
    /// </summary>
    [Flags]
    public enum FormasPagamentoPermitidasPorClientePFWin
    {
        /// <summary>
        /// Nenhuma forma de pagamento selecionada
        /// </summary>
        Nenhuma = 0x00,
        /// <summary>
        /// Pagamento em dinheiro
        /// </summary>
        Dinheiro = 0x02,
        /// <summary>
        /// Pagamento em cartão de débito
        /// </summary>
        CartaoDebito = 0x04,
        /// <summary>
        /// Pagamento em cartão de crédito
        /// </summary>
        CartaoCredito = 0x08,
        /// <summary>
        /// Pagamento em cheque pré-datado
        /// </summary>
        ChequePre = 0x10,
        /// <summary>
        /// Pagamento em cheque à vista
        /// </summary>
        ChequeAVista = 0x20
    }

}
