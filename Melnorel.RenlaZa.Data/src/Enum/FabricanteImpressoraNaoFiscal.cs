/*
 * Non-fiscal printer makers with display texts in Description. 0 means none is configured, and
 * Homologacao, 7, is the test entry rather than a maker; EpsonEmulador is an Epson in emulator mode.
 */
using System.ComponentModel;

namespace Melnorel.RenlaZa.Data.Enum
{
    public enum FabricanteImpressoraNaoFiscal
    {
        [Description("Nenhuma")]
        Nenhuma = 0,

        [Description("Daruma")]
        Daruma = 1,

        [Description("Bematech")]
        Bematech = 2,

        [Description("Epson")]
        Epson = 3,

        [Description("Sweda")]
        Sweda = 4,

        [Description("Urano")]
        Urano = 5,

        [Description("Elgin")]
        Elgin = 6,

        [Description("Homologação")]
        Homologacao = 7,

        [Description("Epson (modo emulador)")]
        EpsonEmulador = 8,

        [Description("Nenhuma")]
        NenhumaConfigurada = Nenhuma
    }
}
