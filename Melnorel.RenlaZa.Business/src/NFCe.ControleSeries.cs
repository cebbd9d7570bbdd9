/*
 * NFCe: controle das séries da NFC-e verificado no login (parte 014).
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    public static partial class NFCe
    {
        /// <summary>
        /// Garante que a série da NFC-e deste terminal esteja registrada (NFC_E_SERIE) e avisa quando
        /// outro terminal usa a mesma série (a numeração das notas se repetiria).
        /// </summary>
        public static void VerificarControleSeriesNFCe()
        {
            short serie = ObterSerieNFCeParaTerminalAtual();
            if (serie <= 0)
                return;

            short serieAnterior;
            string terminalQueUsaSerie;
            AtualizarSerieNFCe(TipoTerminal.PDV, (int)Sistema.NumeroTerminal, serie, out serieAnterior, out terminalQueUsaSerie, false);

            if (!Util.IsNullOrTrimEmpty(terminalQueUsaSerie))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("A série {0} da NFC-e deste terminal também é usada pelo {1}. Configure uma série diferente para cada terminal.", serie, terminalQueUsaSerie), TiposMensagem.Advertencia);
                return;
            }

            if (serieAnterior == 0)
                AtualizarSerieNFCe(TipoTerminal.PDV, (int)Sistema.NumeroTerminal, serie, true);
        }
    }
}
