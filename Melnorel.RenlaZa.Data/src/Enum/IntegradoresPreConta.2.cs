/*
 * Names the three pre-account integrators as 1, 2 and 3, with no member for the default 0.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum IntegradoresPreConta
    {
        Melnorel = 1,
        Inforlub = 2,
        CheckApp = 3
    }
}
