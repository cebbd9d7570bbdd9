/*
 * Bundles the movement date, shift, tank and reason for one tank-stock recalculation, and has no
 * equality override.
 */
using Melnorel.RenlaZa.Data.Enum;
using System;

namespace Melnorel.RenlaZa.Data
{
    public class ParametrosRecalculoEstoqueTanque
    {
        #region Propriedades
        public DateTime DataMovimento { get; set; }
        public Int16 Turno { get; set; }
        public Tanque Tanque { get; set; }
        public TiposMotivoRecalculoEstoqueTanque Motivo { get; set; }
        #endregion
    }
}
