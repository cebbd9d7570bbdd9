/*
 * Commands for the card dispensing and collecting device, implicitly numbered from 0
 * (VersaoModeloHardware) to 8 (LiberarCartaoPosicaoLeitura).
 * The device driver (ColetoraMT163) names five of them Versao, StatusColetora, LerNumeroCartao,
 * ReterCartao and LiberarCartao; the buttons that move the card are 9 and 10.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum ColetoraComando
    {
        VersaoModeloHardware,
        Status,
        LigarLed,
        DesligarLed,
        ObterNumeroCartao,
        DispensarCartao,
        ColetarCartao,
        ReterCartaoPosicaoLeitura,
        LiberarCartaoPosicaoLeitura,
        BotaoLiberarCartao,
        BotaoTravarCartao,
        LerNumeroCartao = ObterNumeroCartao,
        LiberarCartao = LiberarCartaoPosicaoLeitura,
        ReterCartao = ReterCartaoPosicaoLeitura,
        StatusColetora = Status,
        Versao = VersaoModeloHardware
    }
}
