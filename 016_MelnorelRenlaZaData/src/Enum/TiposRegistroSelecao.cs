namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposRegistroSelecao
    {
        Indefinido = 0,
        ChequeImpresso = 1,
        ConveniadoAbastecimento = 2,
        DetalheCheque = 3,
        filialFuncionario = 4,
        Funcionario = 5,
        Funcionarios = 6,
        NaoInformado = 7,
        nenhum = 8,
        Todos = 9,
        Ultimos = 10
    }
}
