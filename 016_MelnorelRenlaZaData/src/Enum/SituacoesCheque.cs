namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesCheque
    {
        Baixado = 0,
        Caixa = 1,
        Cancelado = 2,
        Desativado = 3,
        Devolvido = 4,
        EmAberto = 5,
        EmSeuPoder = 6,
        Extornado = 7,
        Recebido = 8,
        Retido = 9
    }
}
