/*
 * Defines fifteen distinct states with no aliases: Nenhum is 0 and the default, and the others
 * take 1 to 14, so each value has exactly one name.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesBico
    {
        Nenhum = 0,
        Abastecendo = 1,
        AbastecimentoEncerrado = 2,
        AbastecimentoFinalizado = 3,
        AbastecimentoIniciado = 4,
        Bloqueado = 5,
        Disponivel = 6,
        EncerranteForaTolerancia = 7,
        Fechamento = 8,
        ForaDoAr = 9,
        Parcial = 10,
        PausadoPosto = 11,
        Pistola = 12,
        SemComunicacao = 13,
        Travado = 14
    }
}
