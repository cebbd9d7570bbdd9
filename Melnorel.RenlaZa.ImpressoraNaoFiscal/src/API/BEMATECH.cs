/*
 * Declares the native entry points of mp2032.dll so managed code can call them through Platform
 * Invoke. Every function is static and returns the library's int code, and checking that code is
 * left to the caller.
 */
using System.Runtime.InteropServices;

namespace Melnorel.RenlaZa.ImpressoraNaoFiscal.API
{
    /// <summary>
    /// Holds only the imports. No attribute sets CharSet or CallingConvention, so strings use the
    /// DllImport default ANSI marshalling and calls use the default platform convention.
    /// </summary>
    internal class BEMATECH
    {
        [DllImport("mp2032.dll", EntryPoint = "ConfiguraTaxaSerial")]
        internal static extern int ConfiguraTaxaSerial(int taxa);

        /// <summary>
        /// The port goes in as a string here, while ConfiguraTaxaSerial sets the rate on its own
        /// through an int.
        /// </summary>
        [DllImport("mp2032.dll", EntryPoint = "IniciaPorta")]
        internal static extern int IniciaPorta(string porta);

        [DllImport("mp2032.dll", EntryPoint = "FechaPorta")]
        internal static extern int FechaPorta();

        [DllImport("mp2032.dll", EntryPoint = "FormataTX")]
        internal static extern int FormataTX(string texto, int tipoLetra, int italico, int sublinhado, int expandido, int enfatizado);

        [DllImport("mp2032.dll", EntryPoint = "BematechTX")]
        internal static extern int BematechTX(string texto);

        [DllImport("mp2032.dll", EntryPoint = "ComandoTX")]
        internal static extern int ComandoTX(string comando, int tamanho);

        [DllImport("mp2032.dll", EntryPoint = "ConfiguraModeloImpressora")]
        internal static extern int ConfiguraModeloImpressora(int modelo);

        [DllImport("mp2032.dll", EntryPoint = "AjustaLarguraPapel")]
        internal static extern int AjustaLarguraPapel(int largura);

        [DllImport("mp2032.dll", EntryPoint = "AcionaGuilhotina")]
        internal static extern int AcionaGuilhotina(int tipoCorte);

        [DllImport("mp2032.dll", EntryPoint = "ImprimeCodigoQRCODE")]
        internal static extern int ImprimeCodigoQRCODE(int nivelCorrecaoErros, int tamanhoModulo, int tipo, int versao, int formato, string dados);

        [DllImport("mp2032.dll", EntryPoint = "ImprimeCodigoBarrasCODE128")]
        internal static extern int ImprimeCodigoBarrasCODE128(string codigo);

        /// <summary>
        /// Both status functions take no arguments and hand the status back only as their int
        /// return value.
        /// </summary>
        [DllImport("mp2032.dll", EntryPoint = "Le_Status")]
        internal static extern int Le_Status();

        [DllImport("mp2032.dll", EntryPoint = "Le_Status_Gaveta")]
        internal static extern int Le_Status_Gaveta();

        [DllImport("mp2032.dll", EntryPoint = "ConfiguraCodigoBarras")]
        internal static extern int ConfiguraCodigoBarras(int altura, int largura, int posicaoCaracteres, int fonte, int margem);

        [DllImport("mp2032.dll", EntryPoint = "HabilitaEsperaImpressao")]
        internal static extern int HabilitaEsperaImpressao(int opcao);

        [DllImport("mp2032.dll", EntryPoint = "EsperaImpressao")]
        internal static extern int EsperaImpressao(int opcao);

        [DllImport("mp2032.dll", EntryPoint = "Define1NVBitmap")]
        internal static extern int Define1NVBitmap(string filename);

        [DllImport("mp2032.dll", EntryPoint = "PrintNVBitmap")]
        internal static extern int PrintNVBitmap(int indice, int modo);

        [DllImport("mp2032.dll", EntryPoint = "ImprimeBmpEspecial")]
        internal static extern int ImprimeBmpEspecial(string filename, int percentualEscalonamentoEixoLargura, int percentualEscalonamentoAltura, int anguloRotacao);
    }
}
