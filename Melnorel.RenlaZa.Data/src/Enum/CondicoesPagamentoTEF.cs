/*
 * TEF payment terms: cash is 0, post-dated is 1, and instalments are 2 when set by the merchant or
 * 3 when set by the card administrator.
 * The TEF readers name the same terms differently (Normal is cash; Auttar's Parcelado Loja and
 * PayGo's financing with interest paid by the merchant are merchant instalments, PayGo's interest
 * paid by the buyer administrator instalments), so those names share the number.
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
        Parcelado = ParceladoEstabelecimento,
        NaoIdentificado = 5,
        Normal = AVista,
        ParceladoSemJuros = ParceladoEstabelecimento,
        Loja = ParceladoEstabelecimento,
        ALojista = ParceladoEstabelecimento,
        ParceladoComJuros = ParceladoAdministradora,
        ParceladoEmissor = ParceladoAdministradora,
        Parc_Adm = ParceladoAdministradora,
        AVistaComJurosEstabelecimento = ParceladoEstabelecimento,
        AVistaComJurosComprador = ParceladoAdministradora
    }
}
