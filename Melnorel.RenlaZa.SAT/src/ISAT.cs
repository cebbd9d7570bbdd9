/*
 * Defines the managed contract for a SAT device, with one method per native operation plus a text
 * helper. The methods return strings where the native calls return pointers, so each
 * implementation must read the native result into text.
 */
namespace Melnorel.RenlaZa.SAT
{
    public interface ISAT
    {
        string EnviarDadosVenda(int numeroSessao,
                                       string codigoAtivacao,
                                       string dadosVenda);

        string CancelarUltimaVenda(int numeroSessao,
                                         string codigoAtivacao,
                                         string chaveAcessoCFe,
                                         string dadosCancelamento);

        string TesteFimAFim(int numeroSessao,
                                  string codigoAtivacao,
                                  string dadosVenda);

        string ConsultarStatusOperacional(int numeroSessao,
                                         string codigoAtivacao);

        /// <summary>
        /// The session to look up is typed as a string here, unlike the native int, so
        /// implementations convert it before the native call.
        /// </summary>
        string ConsultarNumeroSessao(int numeroSessao,
                                         string codigoAtivacao,
                                         string numeroSessaoConsultar);

        string AssociarAssinatura(int numeroSessao,
                                         string codigoAtivacao,
                                         string cnpjValue,
                                         string assinaturaCNPJs);

        string AtualizarSoftwareSAT(int numeroSessao,
                                         string codigoAtivacao);

        /// <summary>
        /// Has no matching native entry point and works on text alone.
        /// </summary>
        string AjustarEncoding(string texto);
    }
}
