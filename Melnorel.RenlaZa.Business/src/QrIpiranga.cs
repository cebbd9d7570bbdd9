/*
 * Prints a QR code on the non-fiscal printer with a double-size, bold, centred "ESCANEIE AQUI!"
 * caption, separated by lines of blank spaces. Printer communication is started first when it is
 * not yet configured. A second check enables the QR feature only when a terminal setting and two
 * registry flags all agree.
 */
using System;
using System.Text;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ImpressoraNaoFiscal;
using NHibernate;
using NHibernate.Linq;
using RestSharp.Extensions;

namespace Melnorel.RenlaZa.Business
{
    public static class QrIpiranga
    {
        public static bool ImprimirQRCode(string qrCode)
        {
            // The column count sets both the width of the blank separator lines and the caption
            // centring width.
            int chars = ComunicacaoImpressoraNaoFiscal.ObterNumeroColunasImpressao();
            var main = new StringBuilder();
            var fimLinha = new string(' ', chars);
            bool ret = false;

            // A null or blank qrCode leaves the builder empty, so nothing prints and the method
            // returns false.
            if (!Util.IsNullOrTrimEmpty(qrCode))
            {


                if (!ComunicacaoImpressoraNaoFiscal.ImpressoraConfigurada)
                {
                    ComunicacaoImpressoraNaoFiscal.IniciarComunicacaoImpressoraNaoFiscal();
                }

                main.AppendLine(Util.FormatarTextoImpressao(qrCode,
                    FormatacoesTextoImpressao.QRCode));
                main.AppendLine(fimLinha);
                // Double-size text takes twice the width, so the caption is centred on half the
                // columns: 48 columns gives 24, and 47 gives 23 by integer division.
                main.AppendLine(Util.FormatarTextoImpressao(Util.CentralizarTexto("ESCANEIE AQUI!",Convert.ToInt32(chars/2)),FormatacoesTextoImpressao.Expandido | 
                                                                                                                              FormatacoesTextoImpressao.Negrito | 
                                                                                                                              FormatacoesTextoImpressao.Centralizado));
                main.AppendLine(fimLinha);

            }

            if (!Util.IsNullOrTrimEmpty(main.ToString()))
            {
                // The result of the print call is returned, and the document is closed whether or
                // not printing succeeded.
                ret = ComunicacaoImpressoraNaoFiscal.ImprimirTextoEmDocumentoNaoFiscal(main.ToString());
                ComunicacaoImpressoraNaoFiscal.EncerrarImpressaoDocumento();
            }
            return ret;

        }

        public static bool ValidarLicencaQrAbasteceAi()
        {
            // The profile value must be exactly lowercase "s", so "S" fails.
            if ((LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PER_TerminalLogoPago) == "s"
                 && Sistema.Registro.PossuiIntegracaoIpiranga && Sistema.Registro.PossuiPlanoMarketing))
            {
                return true;
            }
            else
                return false;
        }
    }
}
