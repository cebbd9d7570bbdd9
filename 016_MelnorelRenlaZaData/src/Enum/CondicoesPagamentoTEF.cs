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
        Normal = 6
    }
}
