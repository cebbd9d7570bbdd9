using System.Data;
using System.Xml;

namespace Melnorel.RenlaZa
{
    public static partial class Util
    {
        /// <summary>
        /// Indica se o DataSet trouxe registros na primeira tabela (a que os chamadores leem em seguida).
        /// </summary>
        public static bool VerificarExistenciaConteudoDataSet(DataSet dataSet)
        {
            return dataSet != null && dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0;
        }

        /// <summary>
        /// string.Format com o texto como formato.
        /// </summary>
        public static string FormatString(this string formato, params object[] argumentos)
        {
            return string.Format(formato, argumentos);
        }

        /// <summary>
        /// Procura, em profundidade, o primeiro nó com o nome informado (com ou sem prefixo de namespace).
        /// </summary>
        public static XmlNode FindNode(this XmlNodeList nos, string nome)
        {
            foreach (XmlNode no in nos)
            {
                if (no.Name == nome || no.LocalName == nome)
                    return no;
                XmlNode encontrado = no.ChildNodes.FindNode(nome);
                if (encontrado != null)
                    return encontrado;
            }
            return null;
        }
    }
}
