/*
 * Adjustment of the guillotine cut between the copies of a TEF receipt, read from a profile. Every
 * print routine offers the same three adjustments (cut 0, 2 or 3 lines after the copy; any other
 * value keeps 1) under its own names, so each adjustment has one number, and 0, an unset profile,
 * is none of them.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposAjustePosicaoCorteGuilhotina
    {
        ComDoisEspacamentos = EsquerdaMedio,
        ComUmEspacamento = EsquerdaPouco,
        Deslocar1Cupom = EsquerdaMuito,
        Deslocar3Cupons = EsquerdaPouco,
        Deslocar4Cupons = EsquerdaMedio,
        EmBaixo = EsquerdaPouco,
        EmBaixoDuasLinhas = EsquerdaMedio,
        EmCima = EsquerdaMuito,
        EsquerdaMedio = 3,
        EsquerdaMuito = 1,
        EsquerdaPouco = 2,
        Inferior = EsquerdaMedio,
        Linha1Inicio = EsquerdaMuito,
        Linha3Inicio = EsquerdaPouco,
        Linha4Inicio = EsquerdaMedio,
        Maior = EsquerdaMuito,
        SemEspacamento = EsquerdaMuito,
        Superior = EsquerdaPouco
    }
}
