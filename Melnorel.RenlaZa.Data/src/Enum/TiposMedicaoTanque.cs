/*
 * Tank measurement origin with six numbers: 0 ViaMedidor (also Capturada, CAPTURADA_DO_MEDIDOR,
 * FisicaEmpresa, MedicaoEstoqueFisico, MedicaoOnline), 1 DigitacaoFechamentoCaixa (also
 * AberturaCaixaDigitada, Fisica, Manual), 2 ViaMedidorFechamentoCaixa (also
 * AberturaCaixaCapturada, EletronicaOpcional, MedidorEletronico), 3 ConsultaEstoqueEscritural, 4
 * ConsultaMedicaoAnterior, 5 Automatica.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    /// <summary>
    /// A switch takes one case per number, so a case label for an alias of a number already handled
    /// does not compile.
    /// </summary>
    public enum TiposMedicaoTanque
    {
        AberturaCaixaCapturada = ViaMedidorFechamentoCaixa,
        AberturaCaixaDigitada = DigitacaoFechamentoCaixa,
        Automacao = Automatica,
        Automatica = 5,
        Capturada = ViaMedidor,
        CAPTURADA_DO_MEDIDOR = ViaMedidor,
        ConsultaEstoqueEscritural = 3,
        ConsultaMedicaoAnterior = 4,
        ConsultaMedicoesAnteriores = ConsultaMedicaoAnterior,
        DigitacaoFechamentoCaixa = 1,
        EletronicaOpcional = ViaMedidorFechamentoCaixa,
        Escriturada = ConsultaEstoqueEscritural,
        EscrituraIndividual = ConsultaEstoqueEscritural,
        EstoqueEscritural = ConsultaEstoqueEscritural,
        Fisica = DigitacaoFechamentoCaixa,
        FisicaEmpresa = ViaMedidor,
        Manual = DigitacaoFechamentoCaixa,
        MedicaoEstoqueFisico = ViaMedidor,
        MedicaoOnline = ViaMedidor,
        MedidorEletronico = ViaMedidorFechamentoCaixa,
        ViaMedidor = 0,
        ViaMedidorFechamentoCaixa = 2
    }
}
