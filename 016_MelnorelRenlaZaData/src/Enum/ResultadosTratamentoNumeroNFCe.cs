namespace Melnorel.RenlaZa.Data.Enum
{
    public enum ResultadosTratamentoNumeroNFCe
    {
        AguardandoTratamento = 0,
        AguardandoTratamentoDescarteNumero = 1,
        CanceladaAposNumeroReservado = 2,
        Descartado = 3,
        Devolvido = 4,
        Erro = 5,
        InutilizacaoGravadaAposRejeicaoPeloServidorSefaz = 6,
        InutilizacaoImplicita = 7,
        JulgadoNaFaixaValida = 8,
        NaoTratado = 9,
        NumberAllocated = 10,
        NumeroAcusadoNoArquivoEhCorreto = 11,
        NumeroDenegado = 12,
        NumeroDescartado = 13,
        NumeroGerado = 14,
        NumeroInutilizado = 15,
        NumeroNaoGerado = 16,
        NumeroNaoTratadoIndevidamente = 17,
        NumeroSeraInutilizado = 18,
        RejeitadaConectarInvoiCy = 19,
        TxaPermanecerNumero = 20
    }
}
