/*
 * PIS/COFINS tax situation codes whose numeric values are the codes themselves; 3 and 9 to 48 have
 * no member, and Nenhuma, 0, means none is set.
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
        Aliquota = 100,
        NENHUM = 101,
        ST = 102,
        SemCST = 103,
        // usados pela replicação (020)
        VendaDeMercadoriaDeRevendaOuTributadoMonofasicamenteEAliquotaZero = 104,
        OperacoesDeExportacao = 105,
        OperacoesComAliquotasPorUnidadeDeMedidaDeProduto = 106,
        PisCofinsOutrasOperacoesComAliquotaDefinidaPelaReceitaBruta = 107
    }
}
