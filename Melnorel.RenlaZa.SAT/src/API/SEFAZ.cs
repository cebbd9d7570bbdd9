/*
 * Declares the P/Invoke bindings that the SEFAZ provider calls, one per ISAT operation, each
 * returning an IntPtr that the provider copies with Marshal.PtrToStringAnsi. These entries use
 * Cdecl, where the caller removes the arguments from the stack. Declaring StdCall against such
 * exports would unbalance the stack after each call.
 */
namespace Melnorel.RenlaZa.SAT.API
{
	using System;
	using System.Runtime.InteropServices;

	internal class SEFAZ
	{
		const string sefaz = "sat.dll";

		#region Métodos Publicos

		/// <summary>
		/// Every entry in this class repeats Cdecl, so a new export added here must use it too to
		/// keep the convention consistent.
		/// </summary>
		[DllImport(sefaz, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr EnviarDadosVenda(Int32 numeroSessao, String codigoAtivacao, String dadosVenda);

		[DllImport(sefaz, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr CancelarUltimaVenda(Int32 numeroSessao, String codigoAtivacao, String chaveAcessoCFe, String dadosCancelamento);

		[DllImport(sefaz, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr TesteFimAFim(Int32 numeroSessao, String codigoAtivacao, String dadosVenda);

		[DllImport(sefaz, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr ConsultarStatusOperacional(Int32 numeroSessao, String codigoAtivacao);

		[DllImport(sefaz, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr ConsultarNumeroSessao(Int32 numeroSessao, String codigoAtivacao, Int32 numeroSessaoConsultar);

		[DllImport(sefaz, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr AssociarAssinatura(Int32 numeroSessao, String codigoAtivacao, String cnpjValue, String assinaturaCNPJs);

		[DllImport(sefaz, CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr AtualizarSoftwareSAT(Int32 numeroSessao, String codigoAtivacao);

		#endregion
	}
}
