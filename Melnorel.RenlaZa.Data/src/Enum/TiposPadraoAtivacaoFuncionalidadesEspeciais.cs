/*
 * Ativo equals ATIVADO (1) and Inativo equals DESATIVADO (4). SemPadraoDefinido is 0, the default.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposPadraoAtivacaoFuncionalidadesEspeciais
    {
        SemPadraoDefinido = 0,
        ATIVADO = 1,
        Ativo = ATIVADO,
        Decidida_No_Sistema = 3,
        DESATIVADO = 4,
        Inativo = DESATIVADO,
        SomenteSeEstaoErradas = 6
    }
}
