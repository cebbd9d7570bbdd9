using System.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa
{
    public static partial class Util
    {
        /// <summary>
        /// Apenas os dígitos do texto e os caracteres informados em caracteresPermitidos (ex.: '/' de uma
        /// data digitada), na ordem em que aparecem.
        /// </summary>
        public static string ObterApenasNumeros(this string valor, List<char> caracteresPermitidos)
        {
            return valor == null ? null : new string(valor.Where(c => char.IsDigit(c) || (caracteresPermitidos != null && caracteresPermitidos.Contains(c))).ToArray());
        }
    }
}
