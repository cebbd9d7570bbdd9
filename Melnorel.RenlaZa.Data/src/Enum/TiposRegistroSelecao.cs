/*
 * NaoInformado and nenhum equal Indefinido (0); filialFuncionario, Funcionarios and Ultimos equal
 * Funcionario (5), so one switch cannot case both.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposRegistroSelecao
    {
        Indefinido = 0,
        ChequeImpresso = 1,
        ConveniadoAbastecimento = 2,
        DetalheCheque = 3,
        filialFuncionario = Funcionario,
        Funcionario = 5,
        Funcionarios = Funcionario,
        NaoInformado = Indefinido,
        nenhum = Indefinido,
        Todos = 9,
        Ultimos = Funcionario
    }
}
