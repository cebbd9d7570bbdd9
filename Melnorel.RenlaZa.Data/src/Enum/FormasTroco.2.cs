using System;

namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Forma pela qual o troco de um venda será efetuado
    /// </summary>
    public enum FormasTroco
    {
        /// <summary>
        /// Dinheiro
        /// </summary>
        Dinheiro = 0x01,
        /// <summary>
        /// Cheque Próprio
        /// </summary>
        ChequeProprio = 0x02,
        /// <summary>
        /// Cheque de Terceiro
        /// </summary>
        ChequeTerceiro = 0x03,
        /// <summary>
        /// Crédito no Haver do Cliente
        /// </summary>
        HaverCliente = 0x04

    }
}
