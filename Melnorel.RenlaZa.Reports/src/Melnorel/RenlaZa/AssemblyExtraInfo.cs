/*
 * Holds public static build metadata: a build date, a special expiry date, and a flag for showing
 * the build number.
 */
using System;

namespace Melnorel.RenlaZa {
    public static class AssemblyExtraInfo {
        public static DateTime BuildDate              = new DateTime( 2017, 12, 28);
        public static DateTime BuildSpecialExpiryDate = new DateTime( 2099, 12, 31);
        public static Boolean  MostrarNumeroBuildVersao = false;
    }
}
