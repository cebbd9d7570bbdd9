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
                case OperacaoMIDe.VendaSAT:
                case OperacaoMIDe.InPlaceQuitacaoSAT:
                case OperacaoMIDe.CancelamentoSAT:
                    if (tipoDocumento == TiposDocumentoFiscal.CFe)
                    {
                        retorno = montarRetornoVendaCancelamentoSAT(protocolo, response);
                    }
                    break;
                case OperacaoMIDe.ConsultaStatus:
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
    }
}
