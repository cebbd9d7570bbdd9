namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposAtualizacaoHashCodes
    {
        Antigo = 0,
        AtualizarConteudo = 1,
        GradualNormal = 2,
        HashCodePAFECF = 3,
        HashCodesIndividuaisLinhasTabelasBanco = 4,
        HashCodeTotalTabelas = 5
    }
}
