/*
 * Holds two dates and a flag as public static fields that any code may overwrite at runtime.
 */
using System;

namespace Melnorel.RenlaZa
{
    public static class AssemblyExtraInfo
    {
        public static DateTime BuildDate = new DateTime(2017, 12, 28);

        public static DateTime BuildSpecialExpiryDate = new DateTime(2099, 12, 31);

        public static bool MostrarNumeroBuildVersao = false;
    }
}
