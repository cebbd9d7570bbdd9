using System;
using System.Globalization;

namespace Melnorel.RenlaZa.TEFDedicado
{
    /// <summary>
    /// Conversões dos textos que o DPOS devolve nos buffers (números com zeros à esquerda, às vezes
    /// seguidos do terminador nulo): o que não converte dá o valor padrão informado.
    /// </summary>
    internal static class Conversor
    {
        public static int ToIntDef(string texto, int valorPadrao)
        {
            int valor;
            return int.TryParse((texto ?? string.Empty).Trim('\0', ' '), NumberStyles.Integer, CultureInfo.CurrentCulture, out valor) ? valor : valorPadrao;
        }

        public static decimal ToDecimalDef(string texto, decimal valorPadrao)
        {
            decimal valor;
            return decimal.TryParse((texto ?? string.Empty).Trim('\0', ' '), NumberStyles.Number, CultureInfo.CurrentCulture, out valor) ? valor : valorPadrao;
        }
    }
}
