namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoDadoNotaFiscal
    {
        ChaveAcesso = 0,
        DataHoraAutenticacao = 1,
        NumeroNFe = 2,
        NumeroNota = 3,
        ProtocoloAutorizacaoGeracao = 4,
        QRCode = 5,
        Serie = 6,
        ValorTotalLiquido = 7
    }
}
