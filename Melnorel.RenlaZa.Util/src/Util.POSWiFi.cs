using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Melnorel.RenlaZa
{
    /// <summary>
    /// Uma página de uma lista (Util.Paginate): os itens da página e os números da próxima e da
    /// anterior (0 quando não há).
    /// </summary>
    public class Pagination<T>
    {
        public IEnumerable<T> List { get; set; }
        public int NextPage { get; set; }
        public int PrevPage { get; set; }
    }

    public static partial class Util
    {
        /// <summary>
        /// Tira o namespace de todos os elementos e os atributos xmlns, para que o XML seja
        /// consultado pelos nomes simples (Descendants("NFe")).
        /// </summary>
        public static void RemoverTodosNamespaceXml(XDocument documento)
        {
            if (documento == null || documento.Root == null)
                return;

            foreach (XElement elemento in documento.Root.DescendantsAndSelf())
            {
                elemento.Name = elemento.Name.LocalName;
                elemento.Attributes().Where(a => a.IsNamespaceDeclaration || a.Name.Namespace != XNamespace.None).ToList().ForEach(a =>
                {
                    a.Remove();
                    if (!a.IsNamespaceDeclaration)
                        elemento.SetAttributeValue(a.Name.LocalName, a.Value);
                });
            }
        }

        /// <summary>
        /// Retira do texto as tags de formatação de impressão (Util.TagAtivar*/TagDesativar*) e troca
        /// as quebras de linha pelo caractere de quebra informado.
        /// </summary>
        public static string RemoverTagsFormatacaoTextoCFWin(string texto, string quebraLinha)
        {
            if (texto == null)
                return texto;

            texto = Regex.Replace(texto, "</?(n|c|ce|qrcode|code128|chavesat|e|i|s|logo|img|sl)>", "");

            return texto.Replace("\r\n", quebraLinha).Replace("\n", quebraLinha);
        }

        /// <summary>
        /// Quebra cada linha em linhas de até numeroColunas caracteres e as junta com "\r\n".
        /// </summary>
        public static string LimitarColunasImpressaoPorLinha(string[] linhas, int numeroColunas)
        {
            List<string> resultado = new List<string>();

            foreach (string linha in linhas)
            {
                if (linha.Length <= numeroColunas || numeroColunas <= 0)
                    resultado.Add(linha);
                else
                    resultado.AddRange(DividirTextoEmLinhas(linha, numeroColunas));
            }

            return String.Join("\r\n", resultado);
        }

        public static bool IsNotNull(this object objeto)
        {
            return objeto != null;
        }

        public static string RemoverEspacamentoDuplo(string texto)
        {
            return texto == null ? texto : Regex.Replace(texto, " {2,}", " ");
        }

        /// <summary>
        /// O primeiro endereço IPv4 desta máquina (o de loopback quando não há outro).
        /// </summary>
        public static IPAddress ObterEnderecoIPLocal()
        {
            return Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip)) ?? IPAddress.Loopback;
        }

        /// <summary>
        /// A página (a partir de 1) de limite itens da lista.
        /// </summary>
        public static Pagination<T> Paginate<T>(IEnumerable<T> lista, int pagina, int limite)
        {
            List<T> itens = (lista ?? Enumerable.Empty<T>()).ToList();
            if (pagina < 1) pagina = 1;
            if (limite < 1) limite = itens.Count > 0 ? itens.Count : 1;

            return new Pagination<T>
            {
                List = itens.Skip((pagina - 1) * limite).Take(limite).ToList(),
                NextPage = itens.Count > pagina * limite ? pagina + 1 : 0,
                PrevPage = pagina > 1 ? pagina - 1 : 0
            };
        }
    }
}
