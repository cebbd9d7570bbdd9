/*
 * Declares P/Invoke bindings to the native BemaSAT32.dll, one static extern per SAT command. Each
 * call takes the caller's session number and activation code and returns a pointer to a native
 * result string. The DLL is loaded on the first call, so a missing file surfaces then as
 * DllNotFoundException.
 */
using System;
using System.Runtime.InteropServices;

namespace Melnorel.RenlaZa.SAT.API
{
	internal class BEMATECH
	{
		/// <summary>
		/// StdCall means the native function pops its own arguments. String parameters go across as
		/// null-terminated ANSI copies for the duration of the call.
		/// </summary>
		[DllImport("BemaSAT32.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr EnviarDadosVenda(int numeroSessao, string codigoAtivacao, string dadosVenda);

		[DllImport("BemaSAT32.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr CancelarUltimaVenda(int numeroSessao, string codigoAtivacao, string chaveAcessoCFe, string dadosCancelamento);

		[DllImport("BemaSAT32.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr TesteFimAFim(int numeroSessao, string codigoAtivacao, string dadosVenda);

		[DllImport("BemaSAT32.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr ConsultarStatusOperacional(int numeroSessao, string codigoAtivacao);

		[DllImport("BemaSAT32.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr ConsultarNumeroSessao(int numeroSessao, string codigoAtivacao, int numeroSessaoConsultar);

		[DllImport("BemaSAT32.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr AssociarAssinatura(int numeroSessao, string codigoAtivacao, string cnpjValue, string assinaturaCNPJs);
	}
}
