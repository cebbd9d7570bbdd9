/*
 * Kinds of fiscal document. 1 to 5 are the DOCUMENTO_FISCAL.TIPO_DOCUMENTO discriminators of the
 * mapped document classes (NFC-e 1, NF-e 2, cupom fiscal 3, CF-e SAT 4, NFS-e 5), which
 * Venda.RecuperarVendasSelectDireto casts to this enum and Venda.TipoDocumentoFiscal returns; the
 * spellings of those kinds (and of "no document" at 0) share their number and description.
 */
using System.ComponentModel;

namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// Names that share a number are one value at run time. Enum.Parse of any alias gives that
    /// number, and ToString of the value may return any of its names, because .NET does not fix
    /// which one. Every alias carries the same Description, so the text read from the member's
    /// attribute is the same whichever name comes back.
    /// </summary>
    public enum TiposDocumentoFiscal
    {
        /// <summary>
        /// Eight names stand for 0. default(TiposDocumentoFiscal) and an unset field both equal
        /// this value, so a document with no kind set reads as Nenhum.
        /// </summary>
        [Description("Nenhum")]
        Nenhum = 0,
        [Description("Nenhum")]
        AUTO = Nenhum,
        [Description("Nenhum")]
        Desconhecido = Nenhum,
        [Description("Nenhum")]
        NaoDefinido = Nenhum,
        [Description("Nenhum")]
        NaoUsarDocumentoFiscal = Nenhum,
        [Description("Nenhum")]
        NenhumRelacionado = Nenhum,
        [Description("Nenhum")]
        Nullable = Nenhum,
        [Description("Nenhum")]
        OUTROS = Nenhum,

        /// <summary>
        /// Seven names share 1, the NFC-e discriminator. Comparing a value against any of them
        /// gives the same result.
        /// </summary>
        [Description("NFC-e")]
        NFCe = 1,
        [Description("NFC-e")]
        DocFiscalNFCe = NFCe,
        [Description("NFC-e")]
        NFC = NFCe,
        [Description("NFC-e")]
        NfceNormal = NFCe,
        [Description("NFC-e")]
        NF_CONSUMIDOR = NFCe,
        [Description("NFC-e")]
        NotaFiscalConsumidor = NFCe,
        [Description("NFC-e")]
        NotaFiscalConsumidorEletronica = NFCe,

        /// <summary>
        /// CupomFiscalEletronico is one of the names for 2. Code that compares against that name
        /// therefore matches NF-e, not CF-e SAT at 4.
        /// </summary>
        [Description("NF-e")]
        NFe = 2,
        [Description("NF-e")]
        CupomFiscalEletronico = NFe,
        [Description("NF-e")]
        DocFiscalNFe = NFe,
        [Description("NF-e")]
        NFeEnvioEletronico = NFe,
        [Description("NF-e")]
        NotaFiscalEletronica = NFe,

        [Description("Cupom Fiscal")]
        CupomFiscal = 3,
        [Description("Cupom Fiscal")]
        CF = CupomFiscal,
        [Description("Cupom Fiscal")]
        Cupom = CupomFiscal,
        [Description("Cupom Fiscal")]
        CupomFiscalComum = CupomFiscal,
        [Description("Cupom Fiscal")]
        CupomFiscalECF = CupomFiscal,
        [Description("Cupom Fiscal")]
        CupomModeloECF = CupomFiscal,
        [Description("Cupom Fiscal")]
        ECF = CupomFiscal,

        /// <summary>
        /// The contingency spellings share 4 with CFeSAT. This enum cannot tell a contingency CF-e
        /// SAT from a normal one.
        /// </summary>
        [Description("CF-e SAT")]
        CFeSAT = 4,
        [Description("CF-e SAT")]
        CFe = CFeSAT,
        [Description("CF-e SAT")]
        CFeDeSAT = CFeSAT,
        [Description("CF-e SAT")]
        CFEletronico = CFeSAT,
        [Description("CF-e SAT")]
        CupomFiscalSAT = CFeSAT,
        [Description("CF-e SAT")]
        CupomFiscalSatEletronico = CFeSAT,
        [Description("CF-e SAT")]
        CupomFiscalSatEletronicoContingencia = CFeSAT,
        [Description("CF-e SAT")]
        SAT = CFeSAT,
        [Description("CF-e SAT")]
        SAT_CF_e = CFeSAT,
        [Description("CF-e SAT")]
        SAT_CF_e_Contingencia = CFeSAT,

        [Description("NFS-e")]
        NFSe = 5,
        [Description("NFS-e")]
        NFS = NFSe,
        [Description("NFS-e")]
        NFSEModelo57 = NFSe,
        [Description("NFS-e")]
        RPS = NFSe,

        /// <summary>
        /// From 6 to 28 each name has its own number. Only MFe at 12 has a Description, so a
        /// description read from the attribute finds none for the others.
        /// </summary>
        CarneBalconista = 6,
        CFe_PDV = 7,
        CFeTrocaDeSAT = 8,
        Cupom_MFE = 9,
        CupomNaoFiscal = 10,
        EmissaoOrcamento = 11,
        [Description("MF-e")]
        MFe = 12,
        NaoEmitir = 13,
        NaoFiscal = 14,
        NaoInformado = 15,
        NFCeContingenciaOffline = 16,
        NFeAvulsa = 17,
        NFeSAT = 18,
        NFS_e_Nacional = 19,
        NotaFiscal = 20,
        NotaFiscalModelo1_1A = 21,
        NotaSimplesRemarcadoDestacado = 22,
        PDV = 23,
        RFD = 24,
        SemDocumentoFiscal = 25,
        UltimaVenda = 26,
        UsoInterno_SemDocumentoFiscal = 27,
        VendaAVista = 28
    }
}
