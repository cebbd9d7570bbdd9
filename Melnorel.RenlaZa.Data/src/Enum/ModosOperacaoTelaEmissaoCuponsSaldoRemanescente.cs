/*
 * Lists the screen modes 0 to 6 without gaps. SaldoRemanescenteCombustiveis is 0, so it is the
 * value of a field that was never set.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum ModosOperacaoTelaEmissaoCuponsSaldoRemanescente
    {
        SaldoRemanescenteCombustiveis = 0,
        SaldoRemanescenteProdutos = 1,
        Normal = 2,
        mosrOperadorCaixa = 3,
        CuponsCombustiveis = 4,
        CuponsProdutosPrateleira = 5,
        CuponsAutomaticosOriginadosPorAberturaTurno = 6
    }
}
