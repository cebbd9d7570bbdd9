/*
 * Request payload formats: text as 0, which is the default, or a byte array as 1.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum FormatoRequisicaoPFSOA
    {
        String = 0,
        ByteArray,
        JSON = 2,
        XML = 3
    }
}
