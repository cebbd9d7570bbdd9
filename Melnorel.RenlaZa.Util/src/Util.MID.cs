using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa
{
    public static partial class Util
    {
        /// <summary>
        /// Regrava o texto lido numa codificação como se fosse de outra: os bytes do texto em
        /// origem são lidos em destino (1252 -> UTF-8 corrige o UTF-8 que chegou lido como 1252).
        /// </summary>
        public static string ToEncoding(this string texto, Encoding origem, Encoding destino)
        {
            if (texto == null)
                return null;
            return destino.GetString(origem.GetBytes(texto));
        }

        public static T ToObjectFromJson<T>(this string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// Mensagens da exceção e das internas, "externa &gt;&gt; interna"; com somenteUltima, só a
        /// mensagem da mais interna.
        /// </summary>
        public static string GetExceptionDetails(Exception ex, bool somenteUltima)
        {
            if (ex == null)
                return string.Empty;
            string mensagem = ex.Message;
            while (ex.InnerException != null)
            {
                ex = ex.InnerException;
                mensagem = mensagem + " >> " + ex.Message;
            }
            return somenteUltima ? ex.Message : mensagem;
        }

        /// <summary>
        /// Valor (aparado) da primeira tag nomeTag do XML do CF-e; com nomeTagPai, só a que está
        /// logo abaixo dele; com nItem positivo, só dentro do det de nItem igual. Vazio quando não
        /// existe, ou "0" se isNumero.
        /// </summary>
        public static string ObterValorTagCFeSAT(string xmlCFeSAT, string nomeTag, string nomeTagPai = null, bool isNumero = false, int? nItem = null)
        {
            var xDoc = XDocument.Parse(xmlCFeSAT);
            string retorno = "";

            IEnumerable<XElement> nosDescendentes;

            if ((nItem.HasValue) && (nItem > 0))
            {
                nosDescendentes = xDoc.Descendants("det");
                if (nosDescendentes.Any())
                {
                    nosDescendentes = nosDescendentes.First(e => e.FirstAttribute.Value == nItem.ToString()).Descendants(nomeTag);
                }
            }
            else
            {
                nosDescendentes = xDoc.Descendants(nomeTag);
            }
            if (nosDescendentes.Any())
            {
                if (IsNullOrTrimEmpty(nomeTagPai))
                {
                    retorno = nosDescendentes.First().Value.Trim();
                }
                else
                {
                    XElement nodoParent = nosDescendentes.FirstOrDefault(e => e.Parent.Name == nomeTagPai);
                    if (nodoParent != null)
                    {
                        retorno = nodoParent.Value.Trim();
                    }
                }
            }
            if (isNumero && IsNullOrEmpty(retorno))
            {
                retorno = "0";
            }
            return retorno;
        }
    }
}
