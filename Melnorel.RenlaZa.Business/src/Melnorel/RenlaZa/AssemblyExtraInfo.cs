/*
 * Exposes build metadata as plain static fields, which any code can read or reassign at run time.
 */
using System;

namespace Melnorel.RenlaZa
{
    public static class AssemblyExtraInfo
    {
        public static DateTime BuildDate = new DateTime(2026, 04, 10);

        public static DateTime BuildSpecialExpiryDate = new DateTime(2099, 12, 31);

        public static bool MostrarNumeroBuildVersao = false;
    }
}
