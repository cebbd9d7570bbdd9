/*
 * TEF payment terms: cash is 0, post-dated is 1, and instalments are 2 when set by the merchant or
 * 3 when set by the card administrator.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    // Para efeitos de legenda, ver a classe MsgTEF
    public enum CondicoesPagamentoTEF
    {
        AVista = 0,
        PreDatado = 1,
        ParceladoEstabelecimento = 2,
        ParceladoAdministradora = 3,
        Parcelado = 4,
        NaoIdentificado = 5,
        Normal = 6,
        ParceladoSemJuros = ParceladoEstabelecimento,
        Loja = ParceladoEstabelecimento,
        ALojista = ParceladoEstabelecimento,
        ParceladoComJuros = ParceladoAdministradora,
        ParceladoEmissor = ParceladoAdministradora,
        Parc_Adm = ParceladoAdministradora,
        AVistaComJurosEstabelecimento = 7,
        AVistaComJurosComprador = 8
    }
}
