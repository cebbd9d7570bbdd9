/*
 * Connects ISAT to the URANO native bindings without adding logic of its own. Each method calls
 * the URANO export of the same name with the caller's arguments and returns the device's answer as
 * a managed string copied by Marshal.PtrToStringAnsi. That call reads ANSI bytes up to the first
 * null and returns null for a zero pointer. The class is stateless and shares nothing between
 * calls.
 */
namespace Melnorel.RenlaZa.SAT
{
	using Melnorel.RenlaZa.SAT.API;
	using System;
	using System.Runtime.InteropServices;
	using System.Text;

	internal class Urano : ISAT
	{
		#region Métodos Publicos

		public String EnviarDadosVenda(Int32 numeroSessao, String codigoAtivacao, String dadosVenda)
		{			
			var response = URANO.EnviarDadosVenda(numeroSessao, codigoAtivacao, dadosVenda);
			return Marshal.PtrToStringAnsi(response);
		}

		public String CancelarUltimaVenda(Int32 numeroSessao, String codigoAtivacao, String chaveAcessoCFe, String dadosCancelamento)
		{
			var response = URANO.CancelarUltimaVenda(numeroSessao, codigoAtivacao, chaveAcessoCFe, dadosCancelamento);
			return Marshal.PtrToStringAnsi(response);
		}

		public String TesteFimAFim(Int32 numeroSessao, String codigoAtivacao, String dadosVenda)
		{
			var response = URANO.TesteFimAFim(numeroSessao, codigoAtivacao, dadosVenda);
			return Marshal.PtrToStringAnsi(response);
		}

		public String ConsultarStatusOperacional(Int32 numeroSessao, String codigoAtivacao)
		{
			var response = URANO.ConsultarStatusOperacional(numeroSessao, codigoAtivacao);
			return Marshal.PtrToStringAnsi(response);
		}

		public String ConsultarNumeroSessao(Int32 numeroSessao, String codigoAtivacao, String numeroSessaoConsultar)
		{
			// The textual session number to query goes through Util.ToInt32 before it reaches the
			// Int32 parameter of the native export.
			var response = URANO.ConsultarNumeroSessao(numeroSessao, codigoAtivacao, Util.ToInt32(numeroSessaoConsultar));
			return Marshal.PtrToStringAnsi(response);
		}

		public String AssociarAssinatura(Int32 numeroSessao, String codigoAtivacao, String cnpjValue, String assinaturaCNPJs)
		{
			var response = URANO.AssociarAssinatura(numeroSessao, codigoAtivacao, cnpjValue, assinaturaCNPJs);
			return Marshal.PtrToStringAnsi(response);
		}

		public string AtualizarSoftwareSAT(int numeroSessao, string codigoAtivacao)
		{
			var response = URANO.AtualizarSoftwareSAT(numeroSessao, codigoAtivacao);
			return Marshal.PtrToStringAnsi(response);
		}

		/// <summary>
		/// Uses Util.ToEncoding with code page 1252 and UTF-8, matching the SWEDA and TANCA
		/// providers.
		/// </summary>
		public string AjustarEncoding(string texto)
		{
			return Util.ToEncoding(texto, Encoding.GetEncoding(1252), Encoding.UTF8);
		}

		#endregion
	}
}
