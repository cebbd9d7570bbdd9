/*
 * Uses seven distinct values (0, 1, 6, 10, 12, 17, 18), and every other name aliases one of them;
 * for example Baixado, Efetivado and Vinculado all equal EmitidoCupomFiscal (12), so a switch
 * cannot list two aliases of one value as separate cases.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesAbastecimentoAutomacao
    {
        AbastecimentoInterrompido = 0,
        Afericao = 1,
        Aferido = Afericao,
        Aproveitado = EmitidoCupomFiscal,
        Baixado = EmitidoCupomFiscal,
        Cadastrado = EmitidoCupomFiscal,
        Cancelado = 6,
        CanceladoOperacional = Cancelado,
        CanceladoPDV = Cancelado,
        Efetivado = EmitidoCupomFiscal,
        EmitidaNotaFiscal = 10,
        EmitidoCF = EmitidoCupomFiscal,
        EmitidoCupomFiscal = 12,
        EmitidoNF = EmitidaNotaFiscal,
        Finalizado = EmitidoCupomFiscal,
        ImpressoNoCupom = EmitidaNotaFiscal,
        Iniciado = NaoBaixado,
        Integrada = 17,
        NaoBaixado = 18,
        Nova = NaoBaixado,
        Pendente = NaoBaixado,
        RegistroVenda = EmitidaNotaFiscal,
        Vinculado = EmitidoCupomFiscal
    }
}
