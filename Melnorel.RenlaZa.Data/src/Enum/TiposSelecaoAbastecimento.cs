/*
 * Fueling selection filter. ClienteConveniado and PorClienteConveniado equal Cliente (0), and
 * PorFuncionario equals Funcionario (3).
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposSelecaoAbastecimento
    {
        Cliente = 0,
        ClienteConveniado = Cliente,
        Exclusao = 2,
        Funcionario = 3,
        Pendente = 4,
        PorBico = 5,
        PorClienteConveniado = Cliente,
        PorFuncionario = Funcionario,
        Todos = 8
    }
}
