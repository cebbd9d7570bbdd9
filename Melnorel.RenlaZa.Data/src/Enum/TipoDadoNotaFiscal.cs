/*
 * Invoice data fields; NumeroNota is the same value as NumeroNFe (2), and no member holds 3.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoDadoNotaFiscal
    {
        ChaveAcesso = 0,
        DataHoraAutenticacao = 1,
        NumeroNFe = 2,
        NumeroNota = NumeroNFe,
        ProtocoloAutorizacaoGeracao = 4,
        QRCode = 5,
        Serie = 6,
        ValorTotalLiquido = 7
    }
}
