/*
 * Numbers four parameter ids 1 to 4, and 0 names no parameter.
 */
namespace Melnorel.RenlaZa.Data.Enum
{
    public enum ParametrosKmv
    {
        BaseUrlSignup = 1,
        BaseUrlToken = 2,
        ClientId = 3,
        ClientSecret = 4
    }
}
