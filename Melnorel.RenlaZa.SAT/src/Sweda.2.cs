using System.Runtime.InteropServices;
using System.Text;

namespace Melnorel.RenlaZa.SAT
{
	/// <summary>
	/// SWEDA
	/// </summary>
	internal class Sweda : ISAT
	{
		/// <summary>
		/// Enviar Dados de Venda
		/// </summary>
		/// <param name="numeroSessao"></param>
		/// <param name="codigoAtivacao"></param>
		/// <param name="dadosVenda"></param>
		/// <returns></returns>
		public string EnviarDadosVenda(int numeroSessao, string codigoAtivacao, string dadosVenda)
		{
			// Converts the ANSI pointer into a managed string. The result is null when the library
			// returns a zero pointer.
			var resultado = Marshal.PtrToStringAnsi(API.SWEDA.EnviarDadosVenda(numeroSessao, codigoAtivacao, dadosVenda));

			// Returns the raw reply, and the caller interprets the codes.
			return resultado;
		}

		/// <summary>
		/// Cancelar Ultima Venda
		/// </summary>
		/// <param name="numeroSessao"></param>
		/// <param name="codigoAtivacao"></param>
		/// <param name="chaveAcessoCFe"></param>
		/// <param name="dadosCancelamento"></param>
		/// <returns></returns>
		public string CancelarUltimaVenda(int numeroSessao, string codigoAtivacao, string chaveAcessoCFe, string dadosCancelamento)
		{
			// Forwards the cancellation to the SATDLL.dll entry point through API.SWEDA.
			var resultado = Marshal.PtrToStringAnsi(API.SWEDA.CancelarUltimaVenda(numeroSessao, codigoAtivacao, chaveAcessoCFe, dadosCancelamento));

			return resultado;
		}

		/// <summary>
		/// Teste Fim a Fim
		/// </summary>
		/// <param name="numeroSessao"></param>
		/// <param name="codigoAtivacao"></param>
		/// <param name="dadosVenda"></param>
		/// <returns></returns>
		public string TesteFimAFim(int numeroSessao, string codigoAtivacao, string dadosVenda)
		{
			// The test sends sale-shaped data through the library's test entry point.
			var resultado = Marshal.PtrToStringAnsi(API.SWEDA.TesteFimAFim(numeroSessao, codigoAtivacao, dadosVenda));

			return resultado;
		}

		/// <summary>
		/// Consultar Status Operacional
		/// </summary>
		/// <param name="numeroSessao"></param>
		/// <param name="codigoAtivacao"></param>
		/// <returns></returns>
		public string ConsultarStatusOperacional(int numeroSessao, string codigoAtivacao)
		{
			// The raw status reply is returned without any parsing here.
			var resultado = Marshal.PtrToStringAnsi(API.SWEDA.ConsultarStatusOperacional(numeroSessao, codigoAtivacao));

			return resultado;
		}

		/// <summary>
		/// Consultar Numero Sessao
		/// </summary>
		/// <param name="numeroSessao"></param>
		/// <param name="codigoAtivacao"></param>
		/// <param name="numeroSessaoConsultar"></param>
		/// <returns></returns>
		public string ConsultarNumeroSessao(int numeroSessao, string codigoAtivacao, int numeroSessaoConsultar)
		{
			// The first session number identifies this call, and the second selects the session
			// being queried.
			var resultado = Marshal.PtrToStringAnsi(API.SWEDA.ConsultarNumeroSessao(numeroSessao, codigoAtivacao, numeroSessaoConsultar));

			return resultado;
		}

		/// <summary>
		/// Associar Assinatura
		/// </summary>
		/// <param name="numeroSessao"></param>
		/// <param name="codigoAtivacao"></param>
		/// <param name="cnpjValue"></param>
		/// <param name="assinaturaCNPJs"></param>
		/// <returns></returns>
		public string AssociarAssinatura(int numeroSessao, string codigoAtivacao, string cnpjValue, string assinaturaCNPJs)
		{
			// Sends the signature link request. The reply is read as ANSI text.
			var resultado = Marshal.PtrToStringAnsi(API.SWEDA.AssociarAssinatura(numeroSessao, codigoAtivacao, cnpjValue, assinaturaCNPJs));

			return resultado;
		}

		/// <summary>
		/// Ajustar Encoding
		/// </summary>
		/// <param name="texto"></param>
		/// <returns></returns>
		public string AjustarEncoding(string texto)
		{
			// Converts the text between Windows-1252 and UTF-8 in the argument order given. Tanca
			// and Urano share this exact conversion.
			return Util.ToEncoding(texto, Encoding.GetEncoding(1252), Encoding.UTF8);
		}
	}
}
