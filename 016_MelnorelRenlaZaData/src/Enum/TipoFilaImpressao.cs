namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoFilaImpressao
    {
        ProducaoOuStaff = 0
    }
}
