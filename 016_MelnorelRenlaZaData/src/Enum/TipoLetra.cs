namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoLetra
    {
        Normal = 0,
        Maiusculas = 1,
        Minusculas = 2,
        Regular = 3
    }
}
