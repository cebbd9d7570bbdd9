using System.Runtime.InteropServices;
using System.Text;

namespace Melnorel.RenlaZa.SAT
{
	/// <summary>
	/// Urano
	/// </summary>
	internal class Urano : ISAT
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
			// Calls through API.URANO, which binds to SAT.dll. That is the same file name as
			// API.TANCA and API.Kryptus.
			var resultado = Marshal.PtrToStringAnsi(API.URANO.EnviarDadosVenda(numeroSessao, codigoAtivacao, dadosVenda));

			// Returns the raw reply string, which may be null when the native pointer is zero.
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
			// Forwards the cancellation request unchanged to the library.
			var resultado = Marshal.PtrToStringAnsi(API.URANO.CancelarUltimaVenda(numeroSessao, codigoAtivacao, chaveAcessoCFe, dadosCancelamento));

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
			// The test uses the sale payload with the library's test entry point.
			var resultado = Marshal.PtrToStringAnsi(API.URANO.TesteFimAFim(numeroSessao, codigoAtivacao, dadosVenda));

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
			// Returns the status reply as unparsed ANSI text.
			var resultado = Marshal.PtrToStringAnsi(API.URANO.ConsultarStatusOperacional(numeroSessao, codigoAtivacao));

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
			// The current session number comes first, and the queried session number comes second.
			var resultado = Marshal.PtrToStringAnsi(API.URANO.ConsultarNumeroSessao(numeroSessao, codigoAtivacao, numeroSessaoConsultar));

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
			// Sends the CNPJ value and the signature text, and returns the reply text.
			var resultado = Marshal.PtrToStringAnsi(API.URANO.AssociarAssinatura(numeroSessao, codigoAtivacao, cnpjValue, assinaturaCNPJs));

			return resultado;
		}

		/// <summary>
		/// Ajustar Encoding
		/// </summary>
		/// <param name="texto"></param>
		/// <returns></returns>
		public string AjustarEncoding(string texto)
		{
			// Applies the same Windows-1252 and UTF-8 conversion as Sweda and Tanca.
			return Util.ToEncoding(texto, Encoding.GetEncoding(1252), Encoding.UTF8);
		}
	}
}
