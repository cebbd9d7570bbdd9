/*
 * Declares Cdecl bindings to a native sat.dll for the SAT commands. The Sefaz class wraps each
 * binding, turning the returned pointer into a string with Marshal.PtrToStringAnsi.
 */
using System;
using System.Runtime.InteropServices;

namespace Melnorel.RenlaZa.SAT.API
{
	internal class SEFAZ
	{
		/// <summary>
		/// Cdecl makes the caller clear the arguments from the stack. If this does not match the
		/// native export, the stack is unbalanced on 32-bit x86.
		/// </summary>
		[DllImport("sat.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr EnviarDadosVenda(int numeroSessao, string codigoAtivacao, string dadosVenda);

		[DllImport("sat.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr CancelarUltimaVenda(int numeroSessao, string codigoAtivacao, string chaveAcessoCFe, string dadosCancelamento);

		[DllImport("sat.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr TesteFimAFim(int numeroSessao, string codigoAtivacao, string dadosVenda);

		[DllImport("sat.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr ConsultarStatusOperacional(int numeroSessao, string codigoAtivacao);

		[DllImport("sat.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr ConsultarNumeroSessao(int numeroSessao, string codigoAtivacao, int numeroSessaoConsultar);

		/// <summary>
		/// Windows compares module names without regard to case, so this name loads the same module
		/// as an import of SAT.dll.
		/// </summary>
		[DllImport("sat.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr AssociarAssinatura(int numeroSessao, string codigoAtivacao, string cnpjValue, string assinaturaCNPJs);
	}
}
