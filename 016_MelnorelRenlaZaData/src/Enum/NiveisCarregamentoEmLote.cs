namespace Melnorel.RenlaZa.Data.Enum
{
    public enum NiveisCarregamentoEmLote
    {
        CarregarApenasObjetosPrincipal = 0,
        CarregarProximoNivel = 1
    }
}
