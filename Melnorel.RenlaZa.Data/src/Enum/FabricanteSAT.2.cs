/*
 * Identifies the SAT emitter maker numerically from 0 to 9, with a Description on every member for
 * display.
 */
using System;
using System.ComponentModel;

namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Fabricantes que podem ser utilizados pelos PDVs
    /// Identificador númerico representando o tipo de Emissor SAT instalado e configurado como default
    /// </summary>
    public enum FabricanteSAT
    {
        /// <summary>
        /// SimuladorSEFAZ is 0, the default of an unset field, so a value that was never assigned
        /// selects the simulator rather than a device.
        /// </summary>
        [Description("Simulador SEFAZ")]
        SimuladorSEFAZ = 0x00,
        [Description("Dimep")]
        Dimep = 0x01,
        [Description("Sweda")]
        Sweda = 0x02,
        [Description("Kryptus")]
        Kryptus = 0x03,
        [Description("Bematech")]
        Bematech = 0x04,
        [Description("Tanca")]
        Tanca = 0x05,
        [Description("Urano")]
        Urano = 0x06,
        /// <summary>
        /// The display text differs from the member name: MIDe shows as MID-e Client.
        /// </summary>
        [Description("MID-e Client")]
        MIDe = 0x07,
        [Description("Daruma")]
        Daruma = 0x08,
        [Description("Elgin")]
        Elgin = 0x09

    }
}
