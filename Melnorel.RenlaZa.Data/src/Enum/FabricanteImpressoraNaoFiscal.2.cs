using System;

namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Fabricantes de impressoras não fiscais suportadas
    /// </summary>
    public enum FabricanteImpressoraNaoFiscal
    {
        /// <summary>
        /// Nenhuma
        /// </summary>
        Nenhuma = 0,
        /// <summary>
        /// Daruma
        /// </summary>
        Daruma = 0x01,
        /// <summary>
        /// Bematech
        /// </summary>
        Bematech = 0x02,
        /// <summary>
        /// Epson
        /// </summary>
        Epson = 0x03,
        /// <summary>
        /// Sweda
        /// </summary>
        Sweda = 0x04,
        /// <summary>
        /// Urano
        /// </summary>
        Urano = 0x05,
        /// <summary>
        /// Elgin
        /// </summary>
        Elgin = 0x06
    }
    
}
