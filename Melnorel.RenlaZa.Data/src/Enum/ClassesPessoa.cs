/*
 * Kinds of person record: Nenhum is 0, Cliente is 1, up to Fabricante at 6.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum ClassesPessoa
    {
        Nenhum = 0,
        Cliente,
        Fornecedor,
        Funcionario,
        Conveniado,
        Transportador,
        Fabricante,
        Pessoa = 7
    }
}
