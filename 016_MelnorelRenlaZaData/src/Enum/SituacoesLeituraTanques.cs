namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesLeituraTanques
    {
        AguardandoExecucaoCaixa = 0,
        Pendente = 1
    }
}
