/*
 * Implements ISAT by forwarding each call unchanged to the matching native entry point on SEFAZ.
 * Each returned unmanaged ANSI string is copied into a managed string with
 * Marshal.PtrToStringAnsi, which yields null when the pointer is zero. Unlike the other providers,
 * AjustarEncoding passes text through untouched.
 */
namespace Melnorel.RenlaZa.SAT
{
	using Melnorel.RenlaZa.SAT.API;
	using System;
	using System.Runtime.InteropServices;

	internal class Sefaz : ISAT
	{
		#region Métodos Publicos

		public String EnviarDadosVenda(Int32 numeroSessao, String codigoAtivacao, String dadosVenda)
		{			
			// PtrToStringAnsi stops at the first null byte, so the managed response ends there.
			var response = SEFAZ.EnviarDadosVenda(numeroSessao, codigoAtivacao, dadosVenda);
			return Marshal.PtrToStringAnsi(response);
		}

		public String CancelarUltimaVenda(Int32 numeroSessao, String codigoAtivacao, String chaveAcessoCFe, String dadosCancelamento)
		{
			var response = SEFAZ.CancelarUltimaVenda(numeroSessao, codigoAtivacao, chaveAcessoCFe, dadosCancelamento);
			return Marshal.PtrToStringAnsi(response);
		}

		public String TesteFimAFim(Int32 numeroSessao, String codigoAtivacao, String dadosVenda)
		{
			var response = SEFAZ.TesteFimAFim(numeroSessao, codigoAtivacao, dadosVenda);
			return Marshal.PtrToStringAnsi(response);
		}

		public String ConsultarStatusOperacional(Int32 numeroSessao, String codigoAtivacao)
		{
			var response = SEFAZ.ConsultarStatusOperacional(numeroSessao, codigoAtivacao);
			return Marshal.PtrToStringAnsi(response);
		}

		public String ConsultarNumeroSessao(Int32 numeroSessao, String codigoAtivacao, String numeroSessaoConsultar)
		{
			// The queried session arrives as text and is converted with Util.ToInt32, because the
			// native signature takes an Int32.
			var response = SEFAZ.ConsultarNumeroSessao(numeroSessao, codigoAtivacao, Util.ToInt32(numeroSessaoConsultar));
			return Marshal.PtrToStringAnsi(response);
		}

		public String AssociarAssinatura(Int32 numeroSessao, String codigoAtivacao, String cnpjValue, String assinaturaCNPJs)
		{

			var response = SEFAZ.AssociarAssinatura(numeroSessao, codigoAtivacao, cnpjValue, assinaturaCNPJs);
			return Marshal.PtrToStringAnsi(response);
		}

		public string AtualizarSoftwareSAT(int numeroSessao, string codigoAtivacao)
		{
			var response = SEFAZ.AtualizarSoftwareSAT(numeroSessao, codigoAtivacao);
			return Marshal.PtrToStringAnsi(response);
		}

		/// <summary>
		/// Returns the same instance with no conversion, so callers get identical text whether or
		/// not they call it.
		/// </summary>
		public string AjustarEncoding(string texto)
		{
			return texto;
		}

		#endregion
	}
}
