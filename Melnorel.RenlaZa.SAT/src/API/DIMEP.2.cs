/*
 * Maps the SAT commands onto exports of the native dllsat.DLL using the StdCall convention. Each
 * returns a pointer to native result text rather than a managed string.
 */
using System;
using System.Runtime.InteropServices;

namespace Melnorel.RenlaZa.SAT.API
{
	internal class DIMEP
	{
		/// <summary>
		/// Windows matches DLL file names case-insensitively, so the upper-case extension resolves
		/// like any other .dll.
		/// </summary>
		[DllImport("dllsat.DLL", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr EnviarDadosVenda(int numeroSessao, string codigoAtivacao, string dadosVenda);

		[DllImport("dllsat.DLL", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr CancelarUltimaVenda(int numeroSessao, string codigoAtivacao, string chaveAcessoCFe, string dadosCancelamento);

		[DllImport("dllsat.DLL", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr TesteFimAFim(int numeroSessao, string codigoAtivacao, string dadosVenda);

		[DllImport("dllsat.DLL", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr ConsultarStatusOperacional(int numeroSessao, string codigoAtivacao);

		/// <summary>
		/// Reading the returned pointer with Marshal.PtrToStringAnsi yields null if the native side
		/// returns a null pointer.
		/// </summary>
		[DllImport("dllsat.DLL", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr ConsultarNumeroSessao(int numeroSessao, string codigoAtivacao, int numeroSessaoConsultar);

		[DllImport("dllsat.DLL", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr AssociarAssinatura(int numeroSessao, string codigoAtivacao, string cnpjValue, string assinaturaCNPJs);
	}
}
