/*
 * Holds static build data: a build date that startup copies into Sistema, a special expiry date
 * and a build-number display flag.
 */
namespace Melnorel.RenlaZa
{
    /// <summary>
    /// Sem data de expiração, somente versões alfa ou beta
    /// </summary>
    public static class AssemblyExtraInfo
    {
        public static System.DateTime BuildDate = new System.DateTime(2026, 04, 14);
        public static System.DateTime BuildSpecialExpiryDate = new System.DateTime(2099, 12, 31);
        public static bool MostrarNumeroBuildVersao = false;
    }
}
