/*
 * Declares static P/Invoke bindings to the library named in elginDLL, one per device operation,
 * with parameters passed as an Int32 session number and ANSI strings. Each returns an IntPtr to
 * the device's reply, which the caller must turn into a managed string, for example with
 * Marshal.PtrToStringAnsi as the providers do.
 */
namespace Melnorel.RenlaZa.SAT.API
{ 
	using System;
	using System.Runtime.InteropServices;

	internal class Elgin
	{
		const string elginDLL = "ElginSAT32.dll";

		#region Métodos Publicos

		[DllImport(elginDLL, CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr EnviarDadosVenda(Int32 numeroSessao, String codigoAtivacao, String dadosVenda);

		[DllImport(elginDLL, CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr CancelarUltimaVenda(Int32 numeroSessao, String codigoAtivacao, String chaveAcessoCFe, String dadosCancelamento);

		[DllImport(elginDLL, CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr TesteFimAFim(Int32 numeroSessao, String codigoAtivacao, String dadosVenda);

		[DllImport(elginDLL, CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr ConsultarStatusOperacional(Int32 numeroSessao, String codigoAtivacao);

		/// <summary>
		/// Unlike the ISAT method of the same name, this export takes the queried session as an
		/// Int32, not text.
		/// </summary>
		[DllImport(elginDLL, CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr ConsultarNumeroSessao(Int32 numeroSessao, String codigoAtivacao, Int32 numeroSessaoConsultar);

		[DllImport(elginDLL, CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr AssociarAssinatura(Int32 numeroSessao, String codigoAtivacao, String cnpjValue, String assinaturaCNPJs);

		[DllImport(elginDLL, CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr AtualizarSoftwareSAT(Int32 numeroSessao, String codigoAtivacao);

		#endregion
	}
}
