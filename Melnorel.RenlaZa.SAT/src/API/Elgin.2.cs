/*
 * Declares StdCall bindings to the native ElginSAT32.dll, with one extern per SAT command. Each
 * extern returns a pointer to a native result string.
 */
using System;
using System.Runtime.InteropServices;

namespace Melnorel.RenlaZa.SAT.API
{
	internal class Elgin
	{
		/// <summary>
		/// The library is loaded only on the first call. A missing DLL or export surfaces then, not
		/// when the class loads.
		/// </summary>
		[DllImport("ElginSAT32.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr EnviarDadosVenda(int numeroSessao, string codigoAtivacao, string dadosVenda);

		[DllImport("ElginSAT32.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr CancelarUltimaVenda(int numeroSessao, string codigoAtivacao, string chaveAcessoCFe, string dadosCancelamento);

		[DllImport("ElginSAT32.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr TesteFimAFim(int numeroSessao, string codigoAtivacao, string dadosVenda);

		[DllImport("ElginSAT32.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr ConsultarStatusOperacional(int numeroSessao, string codigoAtivacao);

		[DllImport("ElginSAT32.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr ConsultarNumeroSessao(int numeroSessao, string codigoAtivacao, int numeroSessaoConsultar);

		/// <summary>
		/// Both string arguments are marshalled as null-terminated ANSI copies. The pointer
		/// returned still has to be converted to text by the caller.
		/// </summary>
		[DllImport("ElginSAT32.dll", CallingConvention = CallingConvention.StdCall)]
		internal static extern IntPtr AssociarAssinatura(int numeroSessao, string codigoAtivacao, string cnpjValue, string assinaturaCNPJs);
	}
}
