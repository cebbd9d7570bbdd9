/*
 * Exposes fixed build values as mutable public static fields, shared process-wide and reassignable
 * by any caller.
 */
using System;

namespace Melnorel.RenlaZa
{
    public static class AssemblyExtraInfo
    {
        public static DateTime BuildDate = new DateTime(2026, 04, 14);

        public static DateTime BuildSpecialExpiryDate = new DateTime(2099, 12, 31);

        public static bool MostrarNumeroBuildVersao = false;
    }
}
