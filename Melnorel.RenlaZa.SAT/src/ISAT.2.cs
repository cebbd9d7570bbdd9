namespace Melnorel.RenlaZa.SAT
{
	/// <summary>
	/// This is a common contract for each device maker. Every operation except AjustarEncoding
	/// returns the device's raw reply string, and callers read the return codes from that string.
	/// The parameter order matches the native exports, so a reordering here must be repeated in
	/// every implementation and binding. AjustarEncoding lets each maker adapt text: the Sefaz
	/// implementation returns it as is, while Sweda, Tanca and Urano convert between Windows-1252
	/// and UTF-8.
	/// </summary>
	public interface ISAT
	{
		/// <summary>
		/// Enviar Dados Venda
		/// </summary>
		/// <param name="numeroSessao"></param>
		/// <param name="codigoAtivacao"></param>
		/// <param name="dadosVenda"></param>
		/// <returns></returns>
		string EnviarDadosVenda(int numeroSessao, string codigoAtivacao, string dadosVenda);

		/// <summary>
		/// Cancelar Última Venda
		/// </summary>
		/// <param name="numeroSessao"></param>
		/// <param name="codigoAtivacao"></param>
		/// <param name="chaveAcessoCFe"></param>
		/// <param name="dadosCancelamento"></param>
		/// <returns></returns>
		string CancelarUltimaVenda(int numeroSessao, string codigoAtivacao, string chaveAcessoCFe, string dadosCancelamento);

		/// <summary>
		/// Teste Fim A Fim
		/// </summary>
		/// <param name="numeroSessao"></param>
		/// <param name="codigoAtivacao"></param>
		/// <param name="dadosVenda"></param>
		/// <returns></returns>
		string TesteFimAFim(int numeroSessao, string codigoAtivacao, string dadosVenda);

		/// <summary>
		/// Consultar Status Operacional
		/// </summary>
		/// <param name="numeroSessao"></param>
		/// <param name="codigoAtivacao"></param>
		/// <returns></returns>
		string ConsultarStatusOperacional(int numeroSessao, string codigoAtivacao);

		/// <summary>
		/// Consultar Numero Sessao
		/// </summary>
		/// <param name="numeroSessao"></param>
		/// <param name="codigoAtivacao"></param>
		/// <param name="numeroSessaoConsultar"></param>
		/// <returns></returns>
		string ConsultarNumeroSessao(int numeroSessao, string codigoAtivacao, int numeroSessaoConsultar);

		/// <summary>
		/// Associar Assinatura
		/// </summary>
		/// <param name="numeroSessao"></param>
		/// <param name="codigoAtivacao"></param>
		/// <param name="cnpjValue"></param>
		/// <param name="assinaturaCNPJs"></param>
		/// <returns></returns>
		string AssociarAssinatura(int numeroSessao, string codigoAtivacao, string cnpjValue, string assinaturaCNPJs);

		/// <summary>
		/// Ajustar Encoding
		/// </summary>
		/// <param name="texto"></param>
		/// <returns></returns>
		string AjustarEncoding(string texto);
	}
}
