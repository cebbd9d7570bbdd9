using System.ComponentModel;

namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposDocumentoFiscal
    {
        [Description("Nenhum")]
        Nenhum = 0,
        AUTO = 1,
        CarneBalconista = 2,
        CF = 3,
        CFe = 4,
        CFeDeSAT = 5,
        CFEletronico = 6,
        CFe_PDV = 7,

        [Description("CF-e SAT")]
        CFeSAT = 8,
        CFeTrocaDeSAT = 9,
        Cupom = 10,

        [Description("Cupom Fiscal")]
        CupomFiscal = 11,
        CupomFiscalComum = 12,
        CupomFiscalECF = 13,
        CupomFiscalEletronico = 14,
        CupomFiscalSAT = 15,
        CupomFiscalSatEletronico = 16,
        CupomFiscalSatEletronicoContingencia = 17,
        Cupom_MFE = 18,
        CupomModeloECF = 19,
        CupomNaoFiscal = 20,
        Desconhecido = 21,
        DocFiscalNFCe = 22,
        DocFiscalNFe = 23,

        [Description("ECF")]
        ECF = 24,
        EmissaoOrcamento = 25,

        [Description("MF-e")]
        MFe = 26,
        NaoDefinido = 27,
        NaoEmitir = 28,
        NaoFiscal = 29,
        NaoInformado = 30,
        NaoUsarDocumentoFiscal = 31,
        NenhumRelacionado = 32,
        NFC = 33,

        [Description("NFC-e")]
        NFCe = 34,
        NFCeContingenciaOffline = 35,
        NfceNormal = 36,
        NF_CONSUMIDOR = 37,

        [Description("NF-e")]
        NFe = 38,
        NFeAvulsa = 39,
        NFeEnvioEletronico = 40,
        NFeSAT = 41,

        [Description("NFS-e")]
        NFS = 42,

        [Description("NFS-e")]
        NFSe = 43,
        NFSEModelo57 = 44,
        NFS_e_Nacional = 45,
        NotaFiscal = 46,
        NotaFiscalConsumidor = 47,
        NotaFiscalConsumidorEletronica = 48,
        NotaFiscalEletronica = 49,
        NotaFiscalModelo1_1A = 50,
        NotaSimplesRemarcadoDestacado = 51,
        Nullable = 52,
        OUTROS = 53,
        PDV = 54,
        RFD = 55,
        RPS = 56,

        [Description("CF-e SAT")]
        SAT = 57,
        SAT_CF_e = 58,
        SAT_CF_e_Contingencia = 59,
        SemDocumentoFiscal = 60,
        UltimaVenda = 61,
        UsoInterno_SemDocumentoFiscal = 62,
        VendaAVista = 63
    }
}
