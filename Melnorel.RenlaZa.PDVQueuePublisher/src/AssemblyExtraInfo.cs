/*
 * Exposes mutable static fields holding two fixed build dates and a version-display flag.
 */
using System;

namespace Melnorel.RenlaZa {
    public static class AssemblyExtraInfo {
        public static DateTime BuildDate = new DateTime(2026, 04, 14);
        public static DateTime BuildSpecialExpiryDate = new DateTime(2099, 12, 31);
        public static bool MostrarNumeroBuildVersao = false;
    }
}
