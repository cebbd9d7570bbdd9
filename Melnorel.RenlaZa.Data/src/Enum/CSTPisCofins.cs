/*
 * PIS/COFINS tax situation codes whose numeric values are the codes themselves; 9 to 48 have no
 * member, and Nenhuma, 0, means none is set (NENHUM and SemCST spell it too).
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum CSTPisCofins
    {
        Nenhuma = 0,
        OperacaoTributavelComAliquotaBasica = 1,
        OperacaoTributavelComAliquotaDiferenciada = 2,
        OperacaoTributavelMonofasicaRevendaAliquotaZero = 4,
        OperacaoTributavelPorSubstituicaoTributaria = 5,
        OperacaoTributavelAliquotaZero = 6,
        OperacaoIsentaDaContribuicao = 7,
        OperacaoSemIncidenciaDaContribuicao = 8,
        OutrasOperacoesSaida = 49,
        OutrasOperacoes = 99,
        Aliquota = OperacaoTributavelComAliquotaBasica,
        NENHUM = Nenhuma,
        ST = OperacaoTributavelPorSubstituicaoTributaria,
        SemCST = Nenhuma,
        // usados pela replicação (020)
        VendaDeMercadoriaDeRevendaOuTributadoMonofasicamenteEAliquotaZero = 104,
        OperacoesDeExportacao = 105,
        OperacoesComAliquotasPorUnidadeDeMedidaDeProduto = 3,
        PisCofinsOutrasOperacoesComAliquotaDefinidaPelaReceitaBruta = 107
    }
}
