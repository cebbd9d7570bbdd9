/*
 * Federal cheque consultation result, from Desconhecida 0 (the default) to RetornoIndefinido 6,
 * with no aliases.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposResultadoConsultaFederalCheque
    {
        Desconhecida = 0,
        ComCMC7 = 1,
        ComRestricao = 2,
        Erro = 3,
        OcorrenciaImpeditiva = 4,
        OcorrenciaNaoImpeditiva = 5,
        RetornoIndefinido = 6
    }
}
