using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Melnorel.RenlaZa
{
    public static partial class Util
    {
        /// <summary>
        /// Pasta dos arquivos gerados pelo ECF (leituras, espelhos e arquivos da MF/MFD): ..\ArquivosFiscais,
        /// ao lado de ..\Config e ..\Logs.
        /// </summary>
        public static string PastaArquivosFiscais => Path.GetFullPath(Path.Combine(PastaExecutavel, "..", "ArquivosFiscais"));

        /// <summary>
        /// Códigos de caracteres que o ECF em uso trata como marcas de formatação, informados na sua inicialização.
        /// </summary>
        public static List<int> CodigosCaracteresEspeciaisUsadosFormatacaoTextoECF { get; private set; } = new List<int>();

        public static void InformarCodigosCaracteresEspeciaisUsadosFormatacaoTextoECF(List<int> codigos)
        {
            CodigosCaracteresEspeciaisUsadosFormatacaoTextoECF = codigos ?? new List<int>();
        }

        public static short ToInt16(this object valor)
        {
            return (short)ToInt64(valor);
        }

        /// <summary>
        /// Texto vazio ou não numérico dá o valor padrão.
        /// </summary>
        public static short ToInt16(this object valor, short padrao)
        {
            string texto = Convert.ToString(valor, CultureInfo.InvariantCulture)?.Trim();
            short numero;
            return short.TryParse(texto, NumberStyles.Integer, CultureInfo.InvariantCulture, out numero) ? numero : padrao;
        }

        /// <summary>
        /// Formata o número; com separadorVirgula a casa decimal sai com vírgula ("12,50"), senão com ponto.
        /// </summary>
        public static string ToString(double valor, string formato, bool separadorVirgula)
        {
            return valor.ToString(formato, CultureInfo.InvariantCulture).Replace(".", separadorVirgula ? "," : ".");
        }

        /// <summary>
        /// Formata o número com o separador decimal dado (ex.: '.' para os arquivos fiscais e XML).
        /// </summary>
        public static string ToString(double valor, string formato, char separadorDecimal)
        {
            return valor.ToString(formato, CultureInfo.InvariantCulture).Replace('.', separadorDecimal);
        }

        /// <summary>
        /// Propriedades públicas do objeto como "Nome: valor, ...", para os logs.
        /// </summary>
        public static string LerPropriedadesObjeto(object objeto)
        {
            if (objeto == null)
                return string.Empty;
            return string.Join(", ", objeto.GetType().GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .Select(p => p.Name + ": " + (p.GetValue(objeto, null) ?? "null")));
        }

        /// <summary>
        /// Posição no alfabeto (1 = "A", 2 = "B", ...).
        /// </summary>
        public static string ConverterCodigoAsciiEmLetraAlfabeto(int posicao)
        {
            return ((char)('A' + posicao - 1)).ToString();
        }
    }
}
