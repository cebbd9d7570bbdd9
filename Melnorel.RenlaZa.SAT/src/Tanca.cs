/*
 * Adapts the TANCA native bindings to ISAT. Every method is a single pass-through: arguments go to
 * the matching TANCA export, and the unmanaged ANSI response is copied into a managed string by
 * Marshal.PtrToStringAnsi. The copy ends at the first null byte and is null when the pointer is
 * zero. The class has no fields, so one instance can serve any number of calls.
 */
namespace Melnorel.RenlaZa.SAT
{
	using Melnorel.RenlaZa.SAT.API;
	using System;
	using System.Runtime.InteropServices;
	using System.Text;

	internal class Tanca : ISAT
	{
		#region Métodos Públicos

		public String EnviarDadosVenda(Int32 numeroSessao, String codigoAtivacao, String dadosVenda)
		{			
			var response = TANCA.EnviarDadosVenda(numeroSessao, codigoAtivacao, dadosVenda);
			return Marshal.PtrToStringAnsi(response);
		}

		public String CancelarUltimaVenda(Int32 numeroSessao, String codigoAtivacao, String chaveAcessoCFe, String dadosCancelamento)
		{
			var response = TANCA.CancelarUltimaVenda(numeroSessao, codigoAtivacao, chaveAcessoCFe, dadosCancelamento);
			return Marshal.PtrToStringAnsi(response);
		}

		public String TesteFimAFim(Int32 numeroSessao, String codigoAtivacao, String dadosVenda)
		{
			var response = TANCA.TesteFimAFim(numeroSessao, codigoAtivacao, dadosVenda);
			return Marshal.PtrToStringAnsi(response);
		}

		public String ConsultarStatusOperacional(Int32 numeroSessao, String codigoAtivacao)
		{
			var response = TANCA.ConsultarStatusOperacional(numeroSessao, codigoAtivacao);
			return Marshal.PtrToStringAnsi(response);
		}

		public String ConsultarNumeroSessao(Int32 numeroSessao, String codigoAtivacao, String numeroSessaoConsultar)
		{
			// Util.ToInt32 converts the session to look up, since the native export takes an Int32
			// rather than text.
			var response = TANCA.ConsultarNumeroSessao(numeroSessao, codigoAtivacao, Util.ToInt32(numeroSessaoConsultar));
			return Marshal.PtrToStringAnsi(response);
		}

		public String AssociarAssinatura(Int32 numeroSessao, String codigoAtivacao, String cnpjValue, String assinaturaCNPJs)
		{

			var response = TANCA.AssociarAssinatura(numeroSessao, codigoAtivacao, cnpjValue, assinaturaCNPJs);
			return Marshal.PtrToStringAnsi(response);
		}

		public string AtualizarSoftwareSAT(int numeroSessao, string codigoAtivacao)
		{
			var response = TANCA.AtualizarSoftwareSAT(numeroSessao, codigoAtivacao);
			return Marshal.PtrToStringAnsi(response);
		}

		/// <summary>
		/// Passes the text to Util.ToEncoding together with Windows code page 1252 and UTF-8, the
		/// same pair the SWEDA and URANO providers use.
		/// </summary>
		public string AjustarEncoding(string texto)
		{
			return Util.ToEncoding(texto, Encoding.GetEncoding(1252), Encoding.UTF8);
		}

		#endregion
	}
}
