/*
 * Kind of entity a search found, from Nenhum at 0 to Veiculo at 7, with no aliases.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TiposEntidadePesquisada
    {
        Nenhum = 0,
        Cliente = 1,
        ClienteConveniado = 2,
        Contato = 3,
        Conveniado = 4,
        Desconhecida = 5,
        Pessoa = 6,
        Veiculo = 7
    }
}
