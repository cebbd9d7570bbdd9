/*
 * Where a screen message appears. The values are set explicitly, so reordering the members doesn't
 * change their numbers.
 */
namespace Melnorel.RenlaZa.Data.Interfaces
{
    public enum TiposMensagemTela
    {
        JanelaAguarde=0,
        MensagemPrincipalTela=1, //estilo destaque
        MensagemSecundariaTela=2, //estilo secundário, sem muito destaque
        Area=3,
        EsperarAcao=4,
        SomenteExibir=5
    }
}
