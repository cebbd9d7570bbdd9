/*
 * Credit entity kinds. ContaConveniado equals Conveniado (5), ContaVeiculo and PlacaVeiculo equal
 * Veiculo (8), and Pessoa equals Consignante (2).
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposEntidadeCredito
    {
        Cliente = 0,
        ClienteIndividual = Cliente,
        Consignante = 2,
        ContaConveniado = Conveniado,
        ContaVeiculo = Veiculo,
        Conveniado = 5,
        Pessoa = Consignante,
        PlacaVeiculo = Veiculo,
        Veiculo = 8
    }
}
