/*
 * Commands for the card dispensing and collecting device, implicitly numbered from 0
 * (VersaoModeloHardware) to 8 (LiberarCartaoPosicaoLeitura).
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
        LerNumeroCartao,
        LiberarCartao,
        ReterCartao,
        StatusColetora,
        Versao
    }
}
