/*
 * Compared with GerenciadorTEF.TipoComunicacaoTEFNumerico where the other copy of the card query
 * excludes the Wi-Fi managers, so it is that number.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposCaptura
    {
        AppNaoExistente = (int)TiposComunicacaoTEF.WiFi
    }
}
