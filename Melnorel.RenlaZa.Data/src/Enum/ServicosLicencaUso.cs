/*
 * Numbers services 0 to 24 with three aliases: ExecucaoMetodosDLLCliSiTef shares 23 with TEFSiTef,
 * GeracaoNFCe shares 13 with NFCe, and ModuloNFeHabilitado shares 14 with NFeHabilitada, while 9,
 * 10 and 12 are unnamed.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum ServicosLicencaUso
    {
        AUTOATENDIMENTO_POSTO = 0,
        AutomacaoBombas = 1,
        ConsultaCheques = 2,
        ConsultaChequesFederalCheque = 3,
        ConsumoPOSListener = 4,
        DELIVERY_DISCADO = 5,
        DeliveryVirtual = 6,
        DTEF = 7,
        ECF = 8,
        ExecucaoMetodosDLLCliSiTef = TEFSiTef,
        GeracaoNFCe = NFCe,
        GeracaoNFSe = 11,
        ModuloNFeHabilitado = NFeHabilitada,
        NFCe = 13,
        NFeHabilitada = 14,
        NFSE = 15,
        PDA = 16,
        PDV = 17,
        ProgramasFidelidade = 18,
        SAT = 19,
        SmartPOS = 20,
        TEFDiscado = 21,
        TEF_POS = 22,
        TEFSiTef = 23,
        TEFTref = 24
    }
}
