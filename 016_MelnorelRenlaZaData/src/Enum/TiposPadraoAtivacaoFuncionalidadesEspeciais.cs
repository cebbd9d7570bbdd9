namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposPadraoAtivacaoFuncionalidadesEspeciais
    {
        SemPadraoDefinido = 0,
        ATIVADO = 1,
        Ativo = 2,
        Decidida_No_Sistema = 3,
        DESATIVADO = 4,
        Inativo = 5,
        SomenteSeEstaoErradas = 6
    }
}
