/*
 * Declares a second set of P/Invoke bindings with the same library name, entry points and
 * signatures as TANCA. In one process both classes therefore bind to whichever SAT.dll the loader
 * finds first, not to separate modules. Results come back as native pointers that the caller must
 * read into text.
 */
using System;
using System.Runtime.InteropServices;

namespace Melnorel.RenlaZa.SAT.API
{
    /// <summary>
    /// Lógica para interagir com a DLL do fabricante
    /// </summary>    
    internal class URANO
    {
        #region DLLImports        
        /// <summary>
        /// Strings go out as ANSI by default, and the IntPtr result is not released by the runtime,
        /// so the caller has to copy the text out of it before using it.
        /// </summary>
        [DllImport("SAT.dll", EntryPoint = "EnviarDadosVenda", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr EnviarDadosVenda(int numeroSessao,
                                                    string codigoAtivacao,
                                                    string dadosVenda);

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
        /// numeroSessaoConsultar is an int here but a string in ISAT, so any caller must parse it
        /// first.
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

        /// <summary>
        /// Takes only the session number and activation code. Unlike the other calls, no payload
        /// string is passed.
        /// </summary>
        [DllImport("SAT.dll", EntryPoint = "AtualizarSoftwareSAT", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr AtualizarSoftwareSAT(int numeroSessao,
                                                         string codigoAtivacao);
        #endregion
    }
}
