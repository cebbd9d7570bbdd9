using System.Linq;

namespace Melnorel.RenlaZa
{
    public static partial class Util
    {
        /// <summary>
        /// Retira os caracteres de controle que a impressora não imprime, mantendo as quebras de linha
        /// (CR e LF). Texto nulo volta como veio.
        /// </summary>
        public static string RemoverCaracteresNaoImprimiveis(string texto)
        {
            if (texto == null) return texto;

            return new string(texto.Where(c => c == '\r' || c == '\n' || !char.IsControl(c)).ToArray());
        }
    }
}
