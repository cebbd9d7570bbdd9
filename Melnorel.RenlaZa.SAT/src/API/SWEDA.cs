/*
 * Holds the static P/Invoke bindings that the SWEDA provider forwards to, loaded from the library
 * named in sweda on first use. Each takes the session number and activation code first, sends
 * strings as null-terminated ANSI and uses StdCall. Each returns an IntPtr that the provider
 * converts with Marshal.PtrToStringAnsi.
 */
namespace Melnorel.RenlaZa.SAT.API
{
	using System;
	using System.Runtime.InteropServices;

	internal class SWEDA
	{
		const string sweda = "SATDLL.dll";

		#region Métodos Publicos

		[DllImport(sweda, CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr EnviarDadosVenda(Int32 numeroSessao, String codigoAtivacao, String dadosVenda);

		[DllImport(sweda, CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr CancelarUltimaVenda(Int32 numeroSessao, String codigoAtivacao, String chaveAcessoCFe, String dadosCancelamento);

		[DllImport(sweda, CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr TesteFimAFim(Int32 numeroSessao, String codigoAtivacao, String dadosVenda);

		[DllImport(sweda, CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr ConsultarStatusOperacional(Int32 numeroSessao, String codigoAtivacao);

		/// <summary>
		/// The provider converts its textual session argument with Util.ToInt32 before passing it
		/// to this Int32 parameter.
		/// </summary>
		[DllImport(sweda, CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr ConsultarNumeroSessao(Int32 numeroSessao, String codigoAtivacao, Int32 numeroSessaoConsultar);

		[DllImport(sweda, CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr AssociarAssinatura(Int32 numeroSessao, String codigoAtivacao, String cnpjValue, String assinaturaCNPJs);

		[DllImport(sweda, CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr AtualizarSoftwareSAT(Int32 numeroSessao, String codigoAtivacao);

		#endregion
	}
}
