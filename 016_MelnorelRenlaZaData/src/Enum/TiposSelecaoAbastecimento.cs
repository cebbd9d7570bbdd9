namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposSelecaoAbastecimento
    {
        Cliente = 0,
        ClienteConveniado = 1,
        Exclusao = 2,
        Funcionario = 3,
        Pendente = 4,
        PorBico = 5,
        PorClienteConveniado = 6,
        PorFuncionario = 7,
        Todos = 8
    }
}
