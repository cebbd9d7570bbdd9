/*
 * Declares the P/Invoke entry points of a native device library loaded by file name, one static
 * extern per device operation, each returning a pointer to a response string. With no CharSet set,
 * String arguments are marshalled as null-terminated ANSI strings. StdCall means the library
 * cleans the stack, so these declarations must match its exports exactly.
 */
namespace Melnorel.RenlaZa.SAT.API
{
	using System;
	using System.Runtime.InteropServices;

	internal class BEMATECH
	{
		/// <summary>
		/// Windows resolves this file name through the normal DLL search path when one of these
		/// methods is first called.
		/// </summary>
		const string dll = "BemaSAT32.dll";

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

		[DllImport(dll, CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr AtualizarSoftwareSAT(Int32 numeroSessao, String codigoAtivacao);

		#endregion
	}
}
