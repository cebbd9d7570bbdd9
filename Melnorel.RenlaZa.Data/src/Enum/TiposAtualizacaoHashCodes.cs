namespace Melnorel.RenlaZa.Data.Enum
{
    // Two ways Fiscal updates the PAF-ECF hash codes: row by row in batches (GradualNormal; the
    // background threads of the screens ask for it as Antigo, AtualizarConteudo and
    // HashCodesIndividuaisLinhasTabelasBanco) and the totals of the tables (HashCodePAFECF, older
    // HashCodeTotalTabelas).
    public enum TiposAtualizacaoHashCodes
    {
        Antigo = GradualNormal,
        AtualizarConteudo = GradualNormal,
        GradualNormal = 2,
        HashCodePAFECF = 3,
        HashCodesIndividuaisLinhasTabelasBanco = GradualNormal,
        HashCodeTotalTabelas = HashCodePAFECF
    }
}
