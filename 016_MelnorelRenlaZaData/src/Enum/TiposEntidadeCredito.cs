namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposEntidadeCredito
    {
        Cliente = 0,
        ClienteIndividual = 1,
        Consignante = 2,
        ContaConveniado = 3,
        ContaVeiculo = 4,
        Conveniado = 5,
        Pessoa = 6,
        PlacaVeiculo = 7,
        Veiculo = 8
    }
}
