/*
 * Binds the SAT commands to exports of a native library named SAT.dll using StdCall. Each export
 * returns a pointer to result text.
 */
using System;
using System.Runtime.InteropServices;

namespace Melnorel.RenlaZa.SAT.API
{
	/// <summary>
	/// TANCA and URANO import the same file name. Once a SAT.dll module is loaded in the process,
	/// Windows resolves later loads of that name to the same module, so all three share one
	/// library.
	/// </summary>
	internal class Kryptus
	{
		[DllImport("SAT.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr EnviarDadosVenda(int numeroSessao, string codigoAtivacao, string dadosVenda);

		[DllImport("SAT.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr CancelarUltimaVenda(int numeroSessao, string codigoAtivacao, string chaveAcessoCFe, string dadosCancelamento);

		[DllImport("SAT.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr TesteFimAFim(int numeroSessao, string codigoAtivacao, string dadosVenda);

		[DllImport("SAT.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr ConsultarStatusOperacional(int numeroSessao, string codigoAtivacao);

		/// <summary>
		/// The second int is the session number being queried. It is distinct from the session
		/// number of this call.
		/// </summary>
		[DllImport("SAT.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr ConsultarNumeroSessao(int numeroSessao, string codigoAtivacao, int numeroSessaoConsultar);

		[DllImport("SAT.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr AssociarAssinatura(int numeroSessao, string codigoAtivacao, string cnpjValue, string assinaturaCNPJs);
	}
}
