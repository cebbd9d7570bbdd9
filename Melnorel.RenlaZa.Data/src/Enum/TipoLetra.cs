/*
 * Letter case of a text prompt; Regular is the unchanged case, Normal.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum TipoLetra
    {
        Normal = 0,
        Maiusculas = 1,
        Minusculas = 2,
        Regular = Normal
    }
}
