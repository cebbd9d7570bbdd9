using System.Runtime.InteropServices;
using System.Text;

namespace Melnorel.RenlaZa.SAT
{
	/// <summary>
	/// Sefaz SP
	/// </summary>
	internal class Sefaz : ISAT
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
			// The native call returns a pointer to an ANSI string. PtrToStringAnsi copies it into
			// a managed string and returns null if the pointer is zero.
			var resultado = Marshal.PtrToStringAnsi(API.SEFAZ.EnviarDadosVenda(numeroSessao, codigoAtivacao, dadosVenda));

			// The reply is returned raw, and the caller splits it into fields.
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
			// The access key names the sale being cancelled. It is passed to the native library
			// unchanged.
			var resultado = Marshal.PtrToStringAnsi(API.SEFAZ.CancelarUltimaVenda(numeroSessao, codigoAtivacao, chaveAcessoCFe, dadosCancelamento));

			// Returns the raw reply text. A zero pointer from the native side arrives here as
			// null.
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
			// This uses the same payload shape as a sale, but goes through the test entry point of
			// the library.
			var resultado = Marshal.PtrToStringAnsi(API.SEFAZ.TesteFimAFim(numeroSessao, codigoAtivacao, dadosVenda));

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
			// Only the session number and activation code are sent. The status fields come back in
			// the reply text.
			var resultado = Marshal.PtrToStringAnsi(API.SEFAZ.ConsultarStatusOperacional(numeroSessao, codigoAtivacao));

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
			// numeroSessao identifies this call, and numeroSessaoConsultar is the earlier session
			// being asked about. Both are passed in that order.
			var resultado = Marshal.PtrToStringAnsi(API.SEFAZ.ConsultarNumeroSessao(numeroSessao, codigoAtivacao, numeroSessaoConsultar));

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
			// Passes the CNPJ value and the signature text to the library in the order the native
			// signature declares.
			var resultado = Marshal.PtrToStringAnsi(API.SEFAZ.AssociarAssinatura(numeroSessao, codigoAtivacao, cnpjValue, assinaturaCNPJs));

			return resultado;
		}

		/// <summary>
		/// Ajustar Encoding
		/// </summary>
		/// <param name="texto"></param>
		/// <returns></returns>
		public string AjustarEncoding(string texto)
		{
			// For this device the text is passed through unchanged, unlike the Sweda, Tanca and
			// Urano implementations.
			return texto;
		}
	}
}
