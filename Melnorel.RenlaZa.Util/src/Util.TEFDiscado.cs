using System.Text.RegularExpressions;

namespace Melnorel.RenlaZa
{
    public static partial class Util
    {
        public static string RemoverAcentos(this string texto)
        {
            return texto.RemoverAcentos(false);
        }

        /// <summary>
        /// Troca vogais acentuadas e Ç/ç pelas letras sem acento (ª por a, º por o). Sem manterAspas,
        /// aspas simples e duplas são retiradas. Texto nulo ou em branco volta como veio.
        /// </summary>
        public static string RemoverAcentos(this string texto, bool manterAspas)
        {
            if (texto.IsNullOrTrimEmpty()) return texto;

            texto = Regex.Replace(texto, "[ÁÀÂÃÄ]", "A");
            texto = Regex.Replace(texto, "[áàâãªä]", "a");
            texto = Regex.Replace(texto, "[ÉÈÊË]", "E");
            texto = Regex.Replace(texto, "[éèêë]", "e");
            texto = Regex.Replace(texto, "[ÍÎÌÏ]", "I");
            texto = Regex.Replace(texto, "[íîìï]", "i");
            texto = Regex.Replace(texto, "[ÓÒÔÕÖ]", "O");
            texto = Regex.Replace(texto, "[óòôõºö]", "o");
            texto = Regex.Replace(texto, "[ÚÙÛÜ]", "U");
            texto = Regex.Replace(texto, "[úùûü]", "u");
            texto = Regex.Replace(texto, "[Ç]", "C");
            texto = Regex.Replace(texto, "[ç]", "c");
            if (!manterAspas)
            {
                texto = texto.Replace("'", "");
                texto = texto.Replace("\"", "");
            }

            return texto;
        }
    }
}
