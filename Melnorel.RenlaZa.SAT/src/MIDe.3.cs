/*
 * Formats a dynamic SAT device response as a pipe-delimited string whose layout depends on the
 * operation. Sale and cancellation use their own formatter, status queries append status fields to
 * the standard fields, and every other operation gets the standard five fields.
 */
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.SAT
{
    internal partial class MIDe : ISAT
    {
        private string tratarRespostaSATMIDe(int protocolo, dynamic response, OperacaoSAT operacaoSAT)
        {
            var retorno = string.Empty;

            switch (operacaoSAT)
            {
                case OperacaoSAT.VendaSAT:
                case OperacaoSAT.CancelamentoVendaSAT:
                    // This is the only branch that passes the protocol number on.
                    retorno = $"{obterRetornoVendaCancelamentoSAT(protocolo, response)}";
                    break;
                case OperacaoSAT.ConsultaStatusOperacionalSAT:
                    // The standard fields come first, then the status fields, joined by one extra
                    // pipe.
                    retorno = $"{obterRetornoPadraoSAT(response)}|{obterRetornoConsultaStatusOperacionalSAT(response)}";
                    break;
                case OperacaoSAT.VersaoSAT:
                case OperacaoSAT.AssociarAssinaturaSAT:
                case OperacaoSAT.AtivacaoSAT:
                case OperacaoSAT.EnvioQRCodeLoka:
                case OperacaoSAT.EnvioCFe:
                case OperacaoSAT.ConsultaCFe:
                case OperacaoSAT.BloqueioSAT:
                case OperacaoSAT.DesbloqueioSAT:
                case OperacaoSAT.TrocarCodigoDeAtivacaoSAT:
                case OperacaoSAT.EnvioQRCodeSAT:
                case OperacaoSAT.AlterarConfiguracaoRedeSAT:
                // Operations not listed above also fall into this branch.
                default:
                    retorno = obterRetornoPadraoSAT(response);
                    break;
            }

            return retorno;
        }

        private string obterRetornoPadraoSAT(dynamic response)
        {
            // Fields appear in a fixed order: session, EEEEE, message, code, SEFAZ message.
            return $"{response.numeroSessao}|{response.EEEEE}|{AjustarEncoding((string)response.mensagem)}|{response.cod}|{response.mensagemSEFAZ}";
        }
    }
}
