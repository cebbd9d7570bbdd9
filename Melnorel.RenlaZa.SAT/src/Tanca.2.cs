using System.Runtime.InteropServices;
using System.Text;

namespace Melnorel.RenlaZa.SAT
{
	/// <summary>
	/// TANCA
	/// </summary>
	internal class Tanca : ISAT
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
			// Calls through API.TANCA, which binds to SAT.dll. That is the same file name used by
			// API.URANO and API.Kryptus.
			var resultado = Marshal.PtrToStringAnsi(API.TANCA.EnviarDadosVenda(numeroSessao, codigoAtivacao, dadosVenda));

			// Returns the raw reply, and a zero pointer yields null.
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
			// The access key and cancellation data are forwarded unchanged to the native call.
			var resultado = Marshal.PtrToStringAnsi(API.TANCA.CancelarUltimaVenda(numeroSessao, codigoAtivacao, chaveAcessoCFe, dadosCancelamento));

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
			// The sale-shaped data goes to the library's test entry point instead of the sale
			// entry point.
			var resultado = Marshal.PtrToStringAnsi(API.TANCA.TesteFimAFim(numeroSessao, codigoAtivacao, dadosVenda));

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
			// Returns the status reply as ANSI text without parsing.
			var resultado = Marshal.PtrToStringAnsi(API.TANCA.ConsultarStatusOperacional(numeroSessao, codigoAtivacao));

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
			// Two session numbers are passed: the one for this call and the one being queried.
			var resultado = Marshal.PtrToStringAnsi(API.TANCA.ConsultarNumeroSessao(numeroSessao, codigoAtivacao, numeroSessaoConsultar));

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
			// Forwards the CNPJ value and the signature text in the order the native signature
			// declares.
			var resultado = Marshal.PtrToStringAnsi(API.TANCA.AssociarAssinatura(numeroSessao, codigoAtivacao, cnpjValue, assinaturaCNPJs));

			return resultado;
		}

		/// <summary>
		/// Ajustar Encoding
		/// </summary>
		/// <param name="texto"></param>
		/// <returns></returns>
		public string AjustarEncoding(string texto)
		{
			// Applies the same Windows-1252 and UTF-8 conversion as Sweda and Urano.
			return Util.ToEncoding(texto, Encoding.GetEncoding(1252), Encoding.UTF8);
		}
	}
}
