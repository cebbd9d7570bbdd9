/*
 * Binds the SAT commands to StdCall exports of the native SATDLL.dll. The Sweda class converts
 * each returned pointer with Marshal.PtrToStringAnsi, then offers AjustarEncoding to re-encode
 * text between code page 1252 and UTF-8.
 */
using System;
using System.Runtime.InteropServices;

namespace Melnorel.RenlaZa.SAT.API
{
	internal class SWEDA
	{
		/// <summary>
		/// Marshal.PtrToStringAnsi returns null for a null pointer, so a failed native call can
		/// reach callers as a null result.
		/// </summary>
		[DllImport("SATDLL.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr EnviarDadosVenda(int numeroSessao, string codigoAtivacao, string dadosVenda);

		[DllImport("SATDLL.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr CancelarUltimaVenda(int numeroSessao, string codigoAtivacao, string chaveAcessoCFe, string dadosCancelamento);

		[DllImport("SATDLL.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr TesteFimAFim(int numeroSessao, string codigoAtivacao, string dadosVenda);

		[DllImport("SATDLL.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr ConsultarStatusOperacional(int numeroSessao, string codigoAtivacao);

		[DllImport("SATDLL.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr ConsultarNumeroSessao(int numeroSessao, string codigoAtivacao, int numeroSessaoConsultar);

		/// <summary>
		/// No EntryPoint is given, so the export must be named exactly AssociarAssinatura.
		/// </summary>
		[DllImport("SATDLL.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr AssociarAssinatura(int numeroSessao, string codigoAtivacao, string cnpjValue, string assinaturaCNPJs);
	}
}
