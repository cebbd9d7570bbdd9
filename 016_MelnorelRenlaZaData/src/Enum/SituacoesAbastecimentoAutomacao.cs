namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesAbastecimentoAutomacao
    {
        AbastecimentoInterrompido = 0,
        Afericao = 1,
        Aferido = 2,
        Aproveitado = 3,
        Baixado = 4,
        Cadastrado = 5,
        Cancelado = 6,
        CanceladoOperacional = 7,
        CanceladoPDV = 8,
        Efetivado = 9,
        EmitidaNotaFiscal = 10,
        EmitidoCF = 11,
        EmitidoCupomFiscal = 12,
        EmitidoNF = 13,
        Finalizado = 14,
        ImpressoNoCupom = 15,
        Iniciado = 16,
        Integrada = 17,
        NaoBaixado = 18,
        Nova = 19,
        Pendente = 20,
        RegistroVenda = 21,
        Vinculado = 22
    }
}
