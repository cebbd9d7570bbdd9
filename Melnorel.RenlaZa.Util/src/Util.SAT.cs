using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;

namespace Melnorel.RenlaZa
{
    public static partial class Util
    {
        [DllImport("kernel32.dll", EntryPoint = "LoadLibrary", CharSet = CharSet.Ansi)]
        static extern IntPtr LoadLibrary(string nomeArquivo);

        /// <summary>
        /// Carrega a biblioteca nativa no processo antes do primeiro uso.
        /// </summary>
        public static IntPtr LoadLibraryX(string nomeArquivo)
        {
            return LoadLibrary(nomeArquivo);
        }

        public static string ObterNomeMetodoCorrente([CallerMemberName] string nomeMetodo = "")
        {
            return nomeMetodo;
        }

        /// <summary>
        /// Troca o texto do nó indicado pelo caminho (XPath, ex. "Sistema/Path") e regrava o arquivo.
        /// </summary>
        public static void EditarTagXML(string arquivo, string caminho, string valor)
        {
            XmlDocument documento = new XmlDocument();
            documento.Load(arquivo);
            documento.SelectSingleNode(caminho).InnerText = valor;
            documento.Save(arquivo);
        }

        /// <summary>
        /// Grava chave=valor na seção do arquivo .ini, criando a seção ou a chave que faltar.
        /// </summary>
        public static void AlterarCampoArquivoIni(string arquivo, string secao, string chave, string valor)
        {
            List<string> linhas = File.Exists(arquivo) ? new List<string>(File.ReadAllLines(arquivo, Encoding.Default)) : new List<string>();
            int inicio = linhas.FindIndex(l => l.Trim().Equals("[" + secao + "]", StringComparison.OrdinalIgnoreCase));
            if (inicio < 0)
            {
                linhas.Add("[" + secao + "]");
                inicio = linhas.Count - 1;
            }
            int fim = linhas.FindIndex(inicio + 1, l => l.Trim().StartsWith("["));
            if (fim < 0)
                fim = linhas.Count;
            int posicao = linhas.FindIndex(inicio + 1, fim - inicio - 1, l => l.Contains("=") && l.Substring(0, l.IndexOf('=')).Trim().Equals(chave, StringComparison.OrdinalIgnoreCase));
            if (posicao >= 0)
                linhas[posicao] = chave + "=" + valor;
            else
                linhas.Insert(fim, chave + "=" + valor);
            File.WriteAllLines(arquivo, linhas, Encoding.Default);
        }
    }
}
