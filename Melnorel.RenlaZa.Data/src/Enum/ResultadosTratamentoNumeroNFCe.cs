/*
 * What became of an NFC-e number (NFC_E.SITUACAO_NUMERO_PULADO). 0 is a number used normally and
 * not yet treated (NFCe.ClassesAuxiliares reads 0 as "not voided"); the spellings of the discarded number share
 * one number.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum ResultadosTratamentoNumeroNFCe
    {
        AguardandoTratamento = 0,
        AguardandoTratamentoDescarteNumero = 1,
        CanceladaAposNumeroReservado = 2,
        Descartado = NumeroDescartado,
        Devolvido = 4,
        Erro = 5,
        InutilizacaoGravadaAposRejeicaoPeloServidorSefaz = NumeroDescartado,
        InutilizacaoImplicita = 7,
        JulgadoNaFaixaValida = 8,
        NaoTratado = AguardandoTratamento,
        NumberAllocated = 10,
        NumeroAcusadoNoArquivoEhCorreto = 11,
        NumeroDenegado = 12,
        NumeroDescartado = 13,
        NumeroGerado = AguardandoTratamento,
        NumeroInutilizado = 15,
        NumeroNaoGerado = 16,
        NumeroNaoTratadoIndevidamente = 17,
        NumeroSeraInutilizado = 18,
        RejeitadaConectarInvoiCy = 19,
        TxaPermanecerNumero = 20
    }
}
