/*
 * Holds static build metadata: a build date, a special expiry date, and a flag that says whether
 * the build number is shown.
 */
using System;

namespace Melnorel.RenlaZa 
{
	public static class AssemblyExtraInfo 
	{
		public static DateTime BuildDate = new DateTime(2026, 4, 14);
		public static DateTime BuildSpecialExpiryDate = new DateTime(2099, 12, 31);
		public static bool MostrarNumeroBuildVersao = false;
    }
}
