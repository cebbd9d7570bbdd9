/*
 * Uses four values, 0, 1, 4 and 7, and Concluida, Falha, Estornada and Iniciada alias them.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum SituacoesPontuacaoProgramaFidelidade
    {
        Ativado = 0,
        ComErro = 1,
        Concluida = Ativado,
        Estornada = EstornadoPelaEmpresa,
        EstornadoPelaEmpresa = 4,
        Falha = ComErro,
        Iniciada = Pendente,
        Pendente = 7
    }
}
