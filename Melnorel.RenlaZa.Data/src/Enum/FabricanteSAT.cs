/*
 * SAT device makers with display texts. Unlike the other maker enums, 0 is not "none" but the tax
 * authority simulator, so an unset value selects the simulator; real devices run from 1 to 9.
 */
using System.ComponentModel;

namespace Melnorel.RenlaZa.Data.Enum
{
    public enum FabricanteSAT
    {
        [Description("Simulador SEFAZ")]
        SimuladorSEFAZ = 0,

        [Description("Simulador SEFAZ")]
        Sefaz = SimuladorSEFAZ,

        [Description("Dimep")]
        Dimep = 1,

        [Description("Sweda")]
        Sweda = 2,

        [Description("Kryptus")]
        Kryptus = 3,

        [Description("Bematech")]
        Bematech = 4,

        [Description("Tanca")]
        Tanca = 5,

        [Description("Urano")]
        Urano = 6,

        [Description("MID-e Client")]
        MIDe = 7,

        [Description("Daruma")]
        Daruma = 8,

        [Description("Elgin")]
        Elgin = 9
    }
}
