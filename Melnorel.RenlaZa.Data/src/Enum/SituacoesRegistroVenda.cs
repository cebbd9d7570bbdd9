namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesRegistroVenda
    {
        Confirmado = 1 // SITUACAO of a finished sale or loss record (SituacoesVenda.Finalizada)
    }
}
