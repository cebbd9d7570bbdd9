using System;

namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Funções TEF que apenas serão solicitadas em determinadas telas
    /// </summary>
    public enum FuncoesEspecificasTEF
    {
        /// <summary>
        /// Nenhuma
        /// </summary>
        Nenhuma = 0,
        /// <summary>
        /// Operação com cartão de Débito
        /// </summary>
        Debito = 0x01,
        /// <summary>
        /// Operação com cartão de Crédito
        /// </summary>
        Credito = 0x02,
        /// <summary>
        /// Operação com Cartão Voucher
        /// </summary>
        Voucher = 0x03,
        /// <summary>
        /// Operação com cartão de Frota
        /// </summary>
        Frota = 0x04,
        /// <summary>
        /// Operação Administrativa
        /// </summary>
        Administrativa = 0x05,
        /// <summary>
        /// Operação de Cancelamento
        /// </summary>
        Cancelamento = 0x06
    }
}
