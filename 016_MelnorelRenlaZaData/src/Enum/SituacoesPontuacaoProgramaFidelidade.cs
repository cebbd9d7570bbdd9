namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesPontuacaoProgramaFidelidade
    {
        Ativado = 0,
        ComErro = 1,
        Concluida = 2,
        Estornada = 3,
        EstornadoPelaEmpresa = 4,
        Falha = 5,
        Iniciada = 6,
        Pendente = 7
    }
}
