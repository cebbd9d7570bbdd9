/*
 * Implements ISAT for the SWEDA native bindings. Each method forwards its arguments to the SWEDA
 * entry point of the same name and turns the returned pointer into a managed string with
 * Marshal.PtrToStringAnsi. That call reads up to the first null byte and gives null for a zero
 * pointer. No state is kept, so calls may come in any order the device accepts.
 */
namespace Melnorel.RenlaZa.SAT
{
	using Melnorel.RenlaZa.SAT.API;
	using System;
	using System.Runtime.InteropServices;
	using System.Text;

	internal class Sweda : ISAT
	{
		#region Metodos Públicos

		public String EnviarDadosVenda(Int32 numeroSessao, String codigoAtivacao, String dadosVenda)
		{			
			var response = SWEDA.EnviarDadosVenda(numeroSessao, codigoAtivacao, dadosVenda);
			return Marshal.PtrToStringAnsi(response);
		}

		public String CancelarUltimaVenda(Int32 numeroSessao, String codigoAtivacao, String chaveAcessoCFe, String dadosCancelamento)
		{
			var response = SWEDA.CancelarUltimaVenda(numeroSessao, codigoAtivacao, chaveAcessoCFe, dadosCancelamento);
			return Marshal.PtrToStringAnsi(response);
		}

		public String TesteFimAFim(Int32 numeroSessao, String codigoAtivacao, String dadosVenda)
		{
			var response = SWEDA.TesteFimAFim(numeroSessao, codigoAtivacao, dadosVenda);
			return Marshal.PtrToStringAnsi(response);
		}

		public String ConsultarStatusOperacional(Int32 numeroSessao, String codigoAtivacao)
		{
			var response = SWEDA.ConsultarStatusOperacional(numeroSessao, codigoAtivacao);
			return Marshal.PtrToStringAnsi(response);
		}

		public String ConsultarNumeroSessao(Int32 numeroSessao, String codigoAtivacao, String numeroSessaoConsultar)
		{
			// Util.ToInt32 turns the textual session to query into the Int32 that the native
			// signature expects.
			var response = SWEDA.ConsultarNumeroSessao(numeroSessao, codigoAtivacao, Util.ToInt32(numeroSessaoConsultar));
			return Marshal.PtrToStringAnsi(response);
		}

		public String AssociarAssinatura(Int32 numeroSessao, String codigoAtivacao, String cnpjValue, String assinaturaCNPJs)
		{

			var response = SWEDA.AssociarAssinatura(numeroSessao, codigoAtivacao, cnpjValue, assinaturaCNPJs);
			return Marshal.PtrToStringAnsi(response);
		}

		public string AtualizarSoftwareSAT(int numeroSessao, string codigoAtivacao)
		{
			var response = SWEDA.AtualizarSoftwareSAT(numeroSessao, codigoAtivacao);
			return Marshal.PtrToStringAnsi(response);
		}

		/// <summary>
		/// Hands the text to Util.ToEncoding with code page 1252 and UTF-8, unlike the SEFAZ
		/// provider, which returns text unchanged.
		/// </summary>
		public string AjustarEncoding(string texto)
		{
			return Util.ToEncoding(texto, Encoding.GetEncoding(1252), Encoding.UTF8);
		}

		#endregion
	}
}
