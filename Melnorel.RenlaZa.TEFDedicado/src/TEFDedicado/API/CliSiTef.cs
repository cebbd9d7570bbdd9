/*
 * Declares P/Invoke bindings to six stdcall entry points of the native CliSiTef32I.dll. Every
 * string parameter is marshaled as an ANSI LPStr, and every result comes back as a pointer-sized
 * IntPtr that callers must convert to an integer themselves. The class holds no state, and each
 * method is a direct native call.
 */
using System;
using System.Runtime.InteropServices;

namespace Melnorel.RenlaZa.TEFDedicado.API
{
    internal class CliSiTef
    {
        [DllImport("CliSiTef32I.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr ConfiguraIntSiTefInterativo(
            [MarshalAs(UnmanagedType.LPStr)] string EnderecoServidorSiTef,
            [MarshalAs(UnmanagedType.LPStr)] string IdentificacaoLoja,
            [MarshalAs(UnmanagedType.LPStr)] string IdentificacaoTerminal,
            IntPtr Reservado
        );

        /// <summary>
        /// Takes the same parameters as ConfiguraIntSiTefInterativo, plus one extra ANSI string
        /// passed last.
        /// </summary>
        [DllImport("CliSiTef32I.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr ConfiguraIntSiTefInterativoEx(
            [MarshalAs(UnmanagedType.LPStr)] string EnderecoServidorSiTef,
            [MarshalAs(UnmanagedType.LPStr)] string IdentificacaoLoja,
            [MarshalAs(UnmanagedType.LPStr)] string IdentificacaoTerminal,
            IntPtr Reservado,
            [MarshalAs(UnmanagedType.LPStr)]string ParametrosAdicionais
        );

        [DllImport("CliSiTef32I.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr IniciaFuncaoSiTefInterativo(
            IntPtr Funcao,
            [MarshalAs(UnmanagedType.LPStr)] string ValorOperacao,
            [MarshalAs(UnmanagedType.LPStr)] string COOOperacao,
            [MarshalAs(UnmanagedType.LPStr)] string DataFiscalOperacao,
            [MarshalAs(UnmanagedType.LPStr)] string HoraOperacao,
            [MarshalAs(UnmanagedType.LPStr)] string Operador,
            [MarshalAs(UnmanagedType.LPStr)] string ParametrosAdicionais
        );

        /// <summary>
        /// The four ref IntPtr parameters are passed by address so the native side can write values
        /// back into them. Buffer reaches the native side only as a pointer to its first element,
        /// so TamBuffer is the only length it receives.
        /// </summary>
        [DllImport("CliSiTef32I.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr ContinuaFuncaoSiTefInterativo(
            ref IntPtr comando,
            ref IntPtr tipoCampo,
            ref IntPtr TamMin,
            ref IntPtr TamMax,
            byte[] Buffer,
            IntPtr TamBuffer,
            IntPtr Continua
        );

        /// <summary>
        /// Confirma is marshaled as a 16-bit short, not as a bool.
        /// </summary>
        [DllImport("CliSiTef32I.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr FinalizaTransacaoSiTefInterativo(
            short Confirma,
            [MarshalAs(UnmanagedType.LPStr)] string COOOperacao,
            [MarshalAs(UnmanagedType.LPStr)] string DataFiscalOperacao,
            [MarshalAs(UnmanagedType.LPStr)] string HoraOperacao
        );

        /// <summary>
        /// TipoDocumento is passed as a ref Int16 that the native call can write back into.
        /// </summary>
        [DllImport("CliSiTef32I.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr ValidaCampoCodigoEmBarras(
            [MarshalAs(UnmanagedType.LPStr)] string Dados,
            ref Int16 TipoDocumento
        );
    }
}
