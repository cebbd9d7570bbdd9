/*
 * Defines three undo modes numbered 0 to 2, and AutomaticoPOS (0) is the default.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum ModoDesfazimentoDTEF
    {
        AutomaticoPOS = 0,
        NaoAutomatico = 1,
        NoCancelamento = 2
    }
}
