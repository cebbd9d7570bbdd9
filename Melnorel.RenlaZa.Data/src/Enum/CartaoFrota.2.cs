using System;
using System.ComponentModel;

namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Tipos de cartões frota
    /// </summary>
    public enum CartaoFrota
    {
        /// <summary>
        /// Nenhum
        /// </summary>
        Nenhum = 0,
        /// <summary>
        /// Ticket Car
        /// </summary>
        [Description("Ticket Car")]
        TicketCar = 1,
        /// <summary>
        /// Vale Card
        /// </summary>
        [Description("Vale Card")]
        ValeCard = 2,
        /// <summary>
        /// MaisAceito
        /// </summary>
        [Description("Mais Aceito")]
        MaisAceito = 3,
        /// <summary>
        /// Fitcard
        /// </summary>
        [Description("Fitcard")]
        Fitcard = 4,
        /// <summary>
        /// Policard
        /// </summary>
        [Description("Policard")]
        Policard = 5,
        /// <summary>
        /// Cartão Gax 3ia
        /// </summary>
        [Description("Gax (3ia)")]
        Gax = 6,
        /// <summary>
        /// Outros
        /// </summary>
        [Description("Outros")]
        Outros = 99,
    }
}
