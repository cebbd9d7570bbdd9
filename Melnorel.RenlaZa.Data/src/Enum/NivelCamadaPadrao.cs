namespace Melnorel.RenlaZa.Data.Enum
{
    public enum NivelCamadaPadrao
    {
        Todos = 0
    }
}
