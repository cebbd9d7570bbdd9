/*
 * Kind of TEF of a card payment (DetalhePagamentoCartao.TipoTEF) and of a POS terminal. The versions
 * of the till name the integrated TEF (CliSiTef, D-TEF, Auttar, QR) SiTef, CliSiTef, Dedicado/
 * TEFDedicado, Integrado/TEF_INTEGRADO/TEFIP, DEDtef/DedicadoSitef, Cartao (QR Beltaro), Auttar and
 * Discado (the till's payment branches store and the finishing of its TEF sets compares Discado for
 * them), number 3 as the POS's QR payment stores it; and the dial-up TEF (file exchange with a manager)
 * Point, Digitado, TEFDiscado, TEF_DIAL, DISCtef/DiscadoSiTef (the dial-up branch stores Point, the
 * sale's finishing counts Digitado to confirm and print it, the cancellation and the look-ups compare
 * TEFDiscado). The cancellation checks, the finishing code and the back office's replication tell only
 * those two apart, so each has one number. A PayGo Wi-Fi terminal (POSWiFi) is the POS with dial-up
 * TEF, a card taken without TEF is Cliente (Embedded).
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposTEF
    {
        Auttar = SiTef,
        Cartao = SiTef,
        Cartao_PinPad = 2,
        Cartao_PinPad_Integrado_POS = SiTef,
        Cartao_PinPad_PagSeguroPOS = Point,
        Cliente = 5,
        CliSiTef = SiTef,
        ClisitefWifi = SiTef,
        Debito = 8,
        Dedicado = SiTef,
        DedicadoSitef = SiTef,
        DEDtef = SiTef,
        Digitado = Point,
        Discado = SiTef,
        DiscadoSiTef = Point,
        DISCtef = Point,
        ECFtef = 16,
        Embedded = Cliente,
        ExpressPay = TEF,
        Integrado = SiTef,
        InteracaoSitefWiFi = 20,
        MFE = 21,
        Outro = Debito,
        Point = 13,
        POS = 24,
        POSWiFi = POSWithTEFDiscado,
        POSWithTEFDiscado = 26,
        ServicoIntegradoPagamento = ECFtef,
        SiTef = 3,
        TEF = 29,
        TEFDedicado = SiTef,
        TEF_DIAL = Point,
        TEFDiscado = Point,
        TEF_INTEGRADO = SiTef,
        TEFIP = SiTef,
        TEF_SEM_INTEGRACAO = 35
    }
}
