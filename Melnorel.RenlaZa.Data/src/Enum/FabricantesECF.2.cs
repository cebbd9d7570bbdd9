using System;

namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Referência aos fabricantes de ECF atuais
    /// </summary>
    public enum FabricantesECF
    {
        /// <summary>
        /// Nenhuma
        /// </summary>
        Nenhum = 0,
        /// <summary>
        /// Bematech
        /// </summary>
        Bematech = 1,
        /// <summary>
        /// Daruma
        /// </summary>
        Daruma = 2,
        /// <summary>
        /// Epson
        /// </summary>
        Epson = 3,
        /// <summary>
        /// Sweda
        /// </summary>
        Sweda = 4,
        /// <summary>
        /// Elgin
        /// </summary>
        Elgin = 5
    }
}
