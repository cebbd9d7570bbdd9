/*
 * Destination kinds; NaoSeAplica equals Nenhum (0), and no member holds 2.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoLocalDestinoOperacaoNFeDestinatarioOutraUF
    {
        Nenhum = 0,
        EstabelecimentoContribuinte = 1,
        NaoSeAplica = Nenhum,
        OutroDestinatario = 3
    }
}
