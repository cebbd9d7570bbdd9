/*
 * Binds each device operation to an export of the library named in darumaDLL through P/Invoke.
 * Each returns an IntPtr to a response string rather than a String, so the caller decides how to
 * copy it. String arguments go out as null-terminated ANSI text because no CharSet is given, and
 * StdCall has the library clear its own arguments from the stack.
 */
namespace Melnorel.RenlaZa.SAT.API
{
	using System;
	using System.Runtime.InteropServices;

	internal class DARUMA
	{
		const string darumaDLL = "DarumaSAT32.dll";

		#region Métodos Publicos

		[DllImport(darumaDLL, CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr EnviarDadosVenda(Int32 numeroSessao, String codigoAtivacao, String dadosVenda);

		[DllImport(darumaDLL, CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr CancelarUltimaVenda(Int32 numeroSessao, String codigoAtivacao, String chaveAcessoCFe, String dadosCancelamento);

		[DllImport(darumaDLL, CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr TesteFimAFim(Int32 numeroSessao, String codigoAtivacao, String dadosVenda);

		[DllImport(darumaDLL, CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr ConsultarStatusOperacional(Int32 numeroSessao, String codigoAtivacao);

		/// <summary>
		/// The session to query is an Int32 here, so any textual value must be converted before
		/// this call.
		/// </summary>
		[DllImport(darumaDLL, CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr ConsultarNumeroSessao(Int32 numeroSessao, String codigoAtivacao, Int32 numeroSessaoConsultar);

		[DllImport(darumaDLL, CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr AssociarAssinatura(Int32 numeroSessao, String codigoAtivacao, String cnpjValue, String assinaturaCNPJs);

		[DllImport(darumaDLL, CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr AtualizarSoftwareSAT(Int32 numeroSessao, String codigoAtivacao);

		#endregion
	}
}
