namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesEnvioPontuacaoProgramaFidelidade
    {
        Enviada = 0,
        Pendente = 1
    }
}
