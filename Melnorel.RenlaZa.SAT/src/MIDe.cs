/*
 * Implements ISAT through the integrator client MID.MIDeClient rather than through a native
 * driver. Replies come back from the client already as strings, so no marshalling takes place.
 * Sales are sent as fiscal-authorization requests of type SAT. An extra entry point sends a
 * sale together with card-payment details and returns one integrator reply per fiscal response.
 * Signature association is not forwarded anywhere.
 */
using System.Collections.Generic;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

using MID = Melnorel.RenlaZa.MID;

namespace Melnorel.RenlaZa.SAT {
    internal class MIDe : ISAT {
        public string AjustarEncoding(string texto) {
            return Util.ToEncoding(texto, System.Text.Encoding.GetEncoding(1252), System.Text.Encoding.UTF8);
        }

        public string AssociarAssinatura(int numeroSessao, string codigoAtivacao, string cnpjValue, string assinaturaCNPJs) {
            // This returns an empty string without contacting the client, so callers receive ""
            // rather than null or an error.
            return string.Empty;
        }

        public string CancelarUltimaVenda(int numeroSessao, string codigoAtivacao, string chaveAcessoCFe, string dadosCancelamento) {
            return MID.MIDeClient.CancelarUltimaVendaSAT(numeroSessao, codigoAtivacao, chaveAcessoCFe, dadosCancelamento);
        }

        public string ConsultarNumeroSessao(int numeroSessao, string codigoAtivacao, string numeroSessaoConsultar) {
            // The session to look up is passed on as a string, unlike in the native wrappers,
            // which first convert it with Util.ToInt32.
            return MID.MIDeClient.ConsultarNumeroSessao(numeroSessao, codigoAtivacao, numeroSessaoConsultar);
        }

        public string ConsultarStatusOperacional(int numeroSessao, string codigoAtivacao) {
            return MID.MIDeClient.ConsultarStatusOperacional(numeroSessao, codigoAtivacao);
        }

        public string TesteFimAFim(int numeroSessao, string codigoAtivacao, string dadosVenda) {
            // The client has no end-to-end test operation; like AssociarAssinatura, nothing is
            // sent and "" is returned.
            return string.Empty;
        }

        public string EnviarDadosVenda(int numeroSessao, string codigoAtivacao, string dadosVenda) {

            string protocoloAutorizacao;

            // The sale XML is submitted as a SAT authorization request, and the protocol
            // text that the client writes to its out argument becomes this method's return value,
            // or the error text when the client reports one.
            MID.MIDeClient.SolicitarAutorizacaoDocumentoFiscal(out RetornoMIDe retornoArquivoFinal, out protocoloAutorizacao, out string msgErro,
                                                               dadosVenda,
                                                               TiposDocumentoFiscal.SAT);

            return msgErro ?? protocoloAutorizacao;
        }

        /// <summary>
        /// Envio da venda com dados do MFE embutido, retorno lista de reposta de cada feixava fiscal
        /// </summary>
        public string EnviarDadosVendaMFECartao(int numeroSessao,
                                                string xmlDadosvenda,
                                                IList<DetalhePagamentoCartao> pagamentosCartao,
                                                out IList<RetornoIntegradorFiscal> listaRetornoIntegrador) {

            // The card details and the sale XML go to the client together; the list of replies
            // comes back through the out parameter, alongside the returned string.
            return MID.MIDeClient.EnviarDadosVendaMFECartao(numeroSessao, xmlDadosvenda, pagamentosCartao, out listaRetornoIntegrador);
        }

        public string AtualizarSoftwareSAT(int numeroSessao, string codigoAtivacao) {
            // This forwards the session number and activation code to the client's software-update
            // call and returns its reply unchanged.
            return MID.MIDeClient.AtualizarSoftwareSAT(numeroSessao, codigoAtivacao);
        }
    }
}
