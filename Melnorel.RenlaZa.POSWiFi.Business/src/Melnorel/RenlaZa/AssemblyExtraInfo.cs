/*
 * Holds static, writable build settings, two dates and one flag, which are set when the type is
 * first used and are read elsewhere.
 */
namespace Melnorel.RenlaZa
{
    using System;

    /// <summary>
    /// Classe criada para líberar ou não funcionalidades de configuração do CFLynx 
    /// </summary>
    static public class AssemblyExtraInfo
    {
        public static DateTime BuildDate = new DateTime(2026, 04, 14);
        public static DateTime BuildSpecialExpiryDate = new DateTime(2099, 12, 31);
        public static bool MostrarNumeroBuildVersao = false;
    }
}
