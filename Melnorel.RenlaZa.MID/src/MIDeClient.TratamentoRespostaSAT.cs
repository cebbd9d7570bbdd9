/*
 * Picks the pipe-separated reply format from the operation type. Sale, settlement and cancellation
 * build a receipt result only for CFe documents. Status queries append operational details to the
 * standard fields, and every other operation returns just the standard fields.
 */
using System;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.MID
{
    public static partial class MIDeClient
    {
        private static string tratarRespostaSAT(String protocolo, dynamic response, OperacaoMIDe operacao, TiposDocumentoFiscal tipoDocumento)
        {
            // Stays empty when a sale, settlement or cancellation arrives with a non-CFe document
            // type.
            string retorno = String.Empty;

            switch (operacao)
            {
                case OperacaoMIDe.AutorizacaoUso:
                case OperacaoMIDe.EnviarDados:
                case OperacaoMIDe.CancelarUltimoCFe:
                    if (tipoDocumento == TiposDocumentoFiscal.SAT)
                    {
                        retorno = montarRetornoVendaCancelamentoSAT(protocolo, response);
                    }
                    break;
                case OperacaoMIDe.ConsultarStatusOperacional:
                    // The five standard fields come first, then one more pipe, then the
                    // operational part.
                    retorno = $"{obterRetornoPadraoSAT(response)}|{obterRetornoConsultaStatusOperacionalSAT(response)}";
                    break;
                default:
                    retorno = obterRetornoPadraoSAT(response);
                    break;
            }
            return retorno;
        }
        private static string obterRetornoPadraoSAT(dynamic response)
        {
            // The field order is session, EEEEE, adjusted message, cod, then mensagemSEFAZ.
            // Members are resolved at runtime, so a reply missing one fails here.
            return String.Format("{0}|{1}|{2}|{3}|{4}", response.numeroSessao, response.EEEEE, ajustarEncoding((string)response.mensagem), response.cod, response.mensagemSEFAZ);
        }
        private static string obterRetornoConsultaStatusOperacionalSAT(dynamic response)
        {
            // The status part of the SAT layout (fields 5 to 27), in the order the SAT parser
            // reads them: serial number first, then network, memory, clock, versions and the
            // CF-e list, certificate and operation state.
            return string.Join("|", response.NSERIE, response.TIPO_LAN, response.LAN_IP, response.LAN_MAC, response.LAN_MASK, response.LAN_GW,
                response.LAN_DNS_1, response.LAN_DNS_2, response.STATUS_LAN, response.NIVEL_BATERIA, response.MT_TOTAL, response.MT_USADA,
                response.DH_ATUAL, response.VER_SB, response.VER_LAYOUT, response.ULTIMO_CF_E_SAT, response.LISTA_INICIAL, response.LISTA_FINAL,
                response.DH_CFe, response.DH_ULTIMA, response.CERT_EMISSAO, response.CERT_VENCIMENTO, response.ESTADO_OPERACAO);
        }
    }
}
