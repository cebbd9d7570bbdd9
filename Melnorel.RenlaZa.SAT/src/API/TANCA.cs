/*
 * Declares P/Invoke entry points into the native SAT.dll, one static extern per device operation.
 * Each takes the session number and activation code first and returns a raw native pointer rather
 * than a managed string. No state is kept, so every call passes everything it needs, and the
 * caller must turn the returned pointer into text itself.
 */
using System;
using System.Runtime.InteropServices;

namespace Melnorel.RenlaZa.SAT.API
{
    /// <summary>
    /// Lógica para interagir com a DLL do fabricante
    /// </summary>    
    internal class TANCA
    {
        #region DLLImports        
        /// <summary>
        /// Strings are marshalled with the default ANSI character set, so characters outside the
        /// system code page are changed before the library receives them. The returned IntPtr
        /// points at native memory that the runtime neither reads nor frees.
        /// </summary>
        [DllImport("SAT.dll", EntryPoint = "EnviarDadosVenda", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr EnviarDadosVenda(int numeroSessao,
                                                    string codigoAtivacao,
                                                    string dadosVenda);

        /// <summary>
        /// After the session number and activation code, the access key of the sale comes first and
        /// then the cancellation payload; swapping them still compiles.
        /// </summary>
        [DllImport("SAT.dll", EntryPoint = "CancelarUltimaVenda", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr CancelarUltimaVenda(int numeroSessao,
                                                         string codigoAtivacao,
                                                         string chaveAcessoCFe,
                                                         string dadosCancelamento);

        [DllImport("SAT.dll", EntryPoint = "TesteFimAFim", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr TesteFimAFim(int numeroSessao,
                                                  string codigoAtivacao,
                                                  string dadosVenda);

        [DllImport("SAT.dll", EntryPoint = "ConsultarStatusOperacional", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr ConsultarStatusOperacional(int numeroSessao,
                                                         string codigoAtivacao);

        /// <summary>
        /// The session to look up is a native int here, so the string from ISAT has to be converted
        /// before this call.
        /// </summary>
        [DllImport("SAT.dll", EntryPoint = "ConsultarNumeroSessao", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr ConsultarNumeroSessao(int numeroSessao,
                                                         string codigoAtivacao,
                                                         int numeroSessaoConsultar);

        [DllImport("SAT.dll", EntryPoint = "AssociarAssinatura", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr AssociarAssinatura(int numeroSessao,
                                                         string codigoAtivacao,
                                                         string cnpjValue,
                                                         string assinaturaCNPJs);

        [DllImport("SAT.dll", EntryPoint = "AtualizarSoftwareSAT", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr AtualizarSoftwareSAT(int numeroSessao,
                                                         string codigoAtivacao);
        #endregion
    }
}
