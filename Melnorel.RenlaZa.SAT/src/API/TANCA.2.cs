/*
 * Declares StdCall bindings to a native SAT.dll for the SAT commands. The Tanca class wraps each
 * one with Marshal.PtrToStringAnsi.
 */
using System;
using System.Runtime.InteropServices;

namespace Melnorel.RenlaZa.SAT.API
{
	internal class TANCA
	{
		/// <summary>
		/// This file name is shared with Kryptus and URANO. Whichever SAT.dll the process loads
		/// first serves all three classes.
		/// </summary>
		[DllImport("SAT.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr EnviarDadosVenda(int numeroSessao, string codigoAtivacao, string dadosVenda);

		[DllImport("SAT.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr CancelarUltimaVenda(int numeroSessao, string codigoAtivacao, string chaveAcessoCFe, string dadosCancelamento);

		[DllImport("SAT.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr TesteFimAFim(int numeroSessao, string codigoAtivacao, string dadosVenda);

		[DllImport("SAT.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr ConsultarStatusOperacional(int numeroSessao, string codigoAtivacao);

		[DllImport("SAT.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr ConsultarNumeroSessao(int numeroSessao, string codigoAtivacao, int numeroSessaoConsultar);

		/// <summary>
		/// Strings are passed as ANSI copies. The returned pointer is read, not released, by the
		/// Tanca wrapper.
		/// </summary>
		[DllImport("SAT.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr AssociarAssinatura(int numeroSessao, string codigoAtivacao, string cnpjValue, string assinaturaCNPJs);
	}
}
