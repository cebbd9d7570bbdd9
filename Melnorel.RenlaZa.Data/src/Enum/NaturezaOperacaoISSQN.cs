/*
 * Lists the ISSQN operation natures as values 1 to 8 without gaps. Nenhum is 0, so it is what a
 * field holds when it was never set.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum NaturezaOperacaoISSQN
    {
        Nenhum = 0,
        TributacaoNoMunicipio = 1,
        TributacaoForaDoMunicipio = 2,
        Isencao = 3,
        Imune = 4,
        ExigibilidadeSuspensaPorDecisaoJudicial = 5,
        ExigibilidadeSuspensaPorProcedimentoAdministrativo = 6,
        NaoTributavelOuNaoIncidencia = 7,
        ExportacaoDeServico = 8
    }
}
