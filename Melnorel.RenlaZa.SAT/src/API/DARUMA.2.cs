/*
 * Binds the SAT commands to exports of the native DarumaSAT32.dll using the StdCall convention.
 * Every method returns an IntPtr to a native string that the caller must read itself.
 */
using System;
using System.Runtime.InteropServices;

namespace Melnorel.RenlaZa.SAT.API
{
	internal class DARUMA
	{
		[DllImport("DarumaSAT32.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr EnviarDadosVenda(int numeroSessao, string codigoAtivacao, string dadosVenda);

		[DllImport("DarumaSAT32.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr CancelarUltimaVenda(int numeroSessao, string codigoAtivacao, string chaveAcessoCFe, string dadosCancelamento);

		[DllImport("DarumaSAT32.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr TesteFimAFim(int numeroSessao, string codigoAtivacao, string dadosVenda);

		[DllImport("DarumaSAT32.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr ConsultarStatusOperacional(int numeroSessao, string codigoAtivacao);

		/// <summary>
		/// The first int identifies this call's session. The second is the session number being
		/// looked up. Both are passed by value.
		/// </summary>
		[DllImport("DarumaSAT32.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr ConsultarNumeroSessao(int numeroSessao, string codigoAtivacao, int numeroSessaoConsultar);

		/// <summary>
		/// Without an EntryPoint setting, the export is looked up by this exact method name. A
		/// missing export throws EntryPointNotFoundException on first use.
		/// </summary>
		[DllImport("DarumaSAT32.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr AssociarAssinatura(int numeroSessao, string codigoAtivacao, string cnpjValue, string assinaturaCNPJs);
	}
}
