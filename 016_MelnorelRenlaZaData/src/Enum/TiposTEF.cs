/*
 * Kind of TEF of a card payment (DetalhePagamentoCartao.TipoTEF) and of a POS terminal. The versions
 * of the till name the dedicated (integrated) TEF SiTef, CliSiTef, Dedicado/TEFDedicado, Integrado/
 * TEF_INTEGRADO/TEFIP, DEDtef/DedicadoSitef, Cartao (QR Beltaro) and Auttar, and the dial-up TEF
 * Discado, TEFDiscado, Point, TEF_DIAL, DISCtef/DiscadoSiTef and Digitado (the till's dial-up branch
 * stores Point, which the sale's finishing counts as Digitado to confirm and print it); the
 * cancellation checks, the finishing code and the look-up by NSU tell only those two apart, so each
 * has one number. A PayGo Wi-Fi terminal (POSWiFi) is the POS with dial-up TEF, a card taken
 * without TEF is Cliente (Embedded).
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposTEF
    {
        Auttar = SiTef,
        Cartao = SiTef,
        Cartao_PinPad = 2,
        Cartao_PinPad_Integrado_POS = SiTef,
        Cartao_PinPad_PagSeguroPOS = Discado,
        Cliente = 5,
        CliSiTef = SiTef,
        ClisitefWifi = SiTef,
        Debito = 8,
        Dedicado = SiTef,
        DedicadoSitef = SiTef,
        DEDtef = SiTef,
        Digitado = Discado,
        Discado = 13,
        DiscadoSiTef = Discado,
        DISCtef = Discado,
        ECFtef = 16,
        Embedded = Cliente,
        ExpressPay = TEF,
        Integrado = SiTef,
        InteracaoSitefWiFi = 20,
        MFE = 21,
        Outro = Debito,
        Point = Discado,
        POS = 24,
        POSWiFi = POSWithTEFDiscado,
        POSWithTEFDiscado = 26,
        ServicoIntegradoPagamento = ECFtef,
        SiTef = 28,
        TEF = 29,
        TEFDedicado = SiTef,
        TEF_DIAL = Discado,
        TEFDiscado = Discado,
        TEF_INTEGRADO = SiTef,
        TEFIP = SiTef,
        TEF_SEM_INTEGRACAO = 35
    }
}
