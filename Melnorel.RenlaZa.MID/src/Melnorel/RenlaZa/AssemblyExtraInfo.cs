/* Carrega data de compilação em variável para acesso em outros pontos */
using System;
namespace Melnorel.RenlaZa
{
    /// <summary>
    /// Public static fields without readonly, so any code can reassign these shared values at
    /// runtime.
    /// </summary>
    public static class AssemblyExtraInfo
    {
        //Build date and expiry date 2026
        public static DateTime BuildDate = new DateTime(2026, 4, 14);
        public static DateTime BuildSpecialExpiryDate = new DateTime(2099, 12, 31);
        /// <summary>
        /// Defaults to false, so the build number is left off unless code sets this true.
        /// </summary>
        public static Boolean MostrarNumeroBuildVersao = false; //Acrescenta número de build ao final da versão
    }
}
