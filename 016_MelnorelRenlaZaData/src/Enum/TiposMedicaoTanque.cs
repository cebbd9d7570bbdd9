namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposMedicaoTanque
    {
        AberturaCaixaCapturada = 0,
        AberturaCaixaDigitada = 1,
        Automacao = 2,
        Automatica = 3,
        Capturada = 4,
        CAPTURADA_DO_MEDIDOR = 5,
        ConsultaEstoqueEscritural = 6,
        ConsultaMedicaoAnterior = 7,
        ConsultaMedicoesAnteriores = 8,
        DigitacaoFechamentoCaixa = 9,
        EletronicaOpcional = 10,
        Escriturada = 11,
        EscrituraIndividual = 12,
        EstoqueEscritural = 13,
        Fisica = 14,
        FisicaEmpresa = 15,
        Manual = 16,
        MedicaoEstoqueFisico = 17,
        MedicaoOnline = 18,
        MedidorEletronico = 19,
        ViaMedidor = 20,
        ViaMedidorFechamentoCaixa = 21
    }
}
