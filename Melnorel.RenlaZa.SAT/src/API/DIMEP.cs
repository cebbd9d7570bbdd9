/*
 * Exposes the exports of a native device library as static P/Invoke methods, each taking the
 * session number and activation code first and returning an IntPtr to the reply. The library is
 * loaded on the first call. A missing file or export therefore surfaces as DllNotFoundException or
 * EntryPointNotFoundException at that call rather than at startup.
 */
namespace Melnorel.RenlaZa.SAT.API
{
	using System;
	using System.Runtime.InteropServices;

	internal class DIMEP
	{
		const string dll = "dllsat.DLL";

		#region Métodos Publicos

		[DllImport(dll, CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr EnviarDadosVenda(Int32 numeroSessao, String codigoAtivacao, String dadosVenda);

		[DllImport(dll, CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr CancelarUltimaVenda(Int32 numeroSessao, String codigoAtivacao, String chaveAcessoCFe, String dadosCancelamento);

		[DllImport(dll, CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr TesteFimAFim(Int32 numeroSessao, String codigoAtivacao, String dadosVenda);

		[DllImport(dll, CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr ConsultarStatusOperacional(Int32 numeroSessao, String codigoAtivacao);

		[DllImport(dll, CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr ConsultarNumeroSessao(Int32 numeroSessao, String codigoAtivacao, Int32 numeroSessaoConsultar);

		[DllImport(dll, CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr AssociarAssinatura(Int32 numeroSessao, String codigoAtivacao, String cnpjValue, String assinaturaCNPJs);

		/// <summary>
		/// Uses a literal file name rather than the dll constant; since Windows matches file names
		/// regardless of case, both name one library.
		/// </summary>
		[DllImport("dllsat.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr AtualizarSoftwareSAT(Int32 numeroSessao, String codigoAtivacao);

		#endregion
	}
}
