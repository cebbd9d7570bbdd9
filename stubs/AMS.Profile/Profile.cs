// Stand-in for the AMS.Profile library (not served by any package registry): settings profiles read and written
// as Windows-style INI text. Written from the project's calls: [Section] headers, key=value entries, ';' comments,
// section and entry names compared case-insensitively, the file read fresh and rewritten (in Encoding.Default) on
// every call as the Windows profile API does, other lines (comments, blank lines) kept as they stand.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace AMS.Profile
{
    public abstract class Profile
    {
        private static readonly object trava = new object();

        protected Profile(string name)
        {
            Name = name;
        }

        /// <summary>Path of the file that holds the profile.</summary>
        public string Name { get; protected set; }

        public object GetValue(string section, string entry)
        {
            lock (trava)
            {
                List<string> linhas = LerLinhas();
                int inicio, fim;
                if (!LocalizarSecao(linhas, section, out inicio, out fim))
                    return null;
                int indice = LocalizarEntrada(linhas, inicio, fim, entry);
                if (indice < 0)
                    return null;
                string linha = linhas[indice];
                string valor = linha.Substring(linha.IndexOf('=') + 1).Trim();
                if (valor.Length >= 2 && ((valor[0] == '"' && valor[valor.Length - 1] == '"') || (valor[0] == '\'' && valor[valor.Length - 1] == '\'')))
                    valor = valor.Substring(1, valor.Length - 2);
                return valor;
            }
        }

        public string GetValue(string section, string entry, string defaultValue)
        {
            object valor = GetValue(section, entry);
            return valor == null ? defaultValue : valor.ToString();
        }

        public int GetValue(string section, string entry, int defaultValue)
        {
            object valor = GetValue(section, entry);
            int resultado;
            if (valor != null && int.TryParse(valor.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out resultado))
                return resultado;
            return defaultValue;
        }

        public double GetValue(string section, string entry, double defaultValue)
        {
            object valor = GetValue(section, entry);
            double resultado;
            if (valor != null && (double.TryParse(valor.ToString(), NumberStyles.Float, CultureInfo.CurrentCulture, out resultado)
                || double.TryParse(valor.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out resultado)))
                return resultado;
            return defaultValue;
        }

        public bool GetValue(string section, string entry, bool defaultValue)
        {
            object valor = GetValue(section, entry);
            if (valor == null)
                return defaultValue;
            string texto = valor.ToString().Trim();
            bool resultado;
            if (bool.TryParse(texto, out resultado))
                return resultado;
            int numero;
            if (int.TryParse(texto, NumberStyles.Integer, CultureInfo.InvariantCulture, out numero))
                return numero != 0;
            return defaultValue;
        }

        /// <summary>Writes the entry (creating the section and the file as needed); a null value removes the entry.</summary>
        public void SetValue(string section, string entry, object value)
        {
            if (value == null)
            {
                RemoveEntry(section, entry);
                return;
            }
            string texto = entry + "=" + value.ToString();
            lock (trava)
            {
                List<string> linhas = LerLinhas();
                int inicio, fim;
                if (!LocalizarSecao(linhas, section, out inicio, out fim))
                {
                    if (linhas.Count > 0 && linhas[linhas.Count - 1].Trim().Length > 0)
                        linhas.Add(string.Empty);
                    linhas.Add("[" + section + "]");
                    linhas.Add(texto);
                }
                else
                {
                    int indice = LocalizarEntrada(linhas, inicio, fim, entry);
                    if (indice >= 0)
                        linhas[indice] = texto;
                    else
                    {
                        // after the section's last entry, before the blank lines that separate it from the next one
                        int posicao = fim;
                        while (posicao > inicio + 1 && linhas[posicao - 1].Trim().Length == 0)
                            posicao--;
                        linhas.Insert(posicao, texto);
                    }
                }
                GravarLinhas(linhas);
            }
        }

        public void RemoveEntry(string section, string entry)
        {
            lock (trava)
            {
                List<string> linhas = LerLinhas();
                int inicio, fim;
                if (!LocalizarSecao(linhas, section, out inicio, out fim))
                    return;
                int indice = LocalizarEntrada(linhas, inicio, fim, entry);
                if (indice < 0)
                    return;
                linhas.RemoveAt(indice);
                GravarLinhas(linhas);
            }
        }

        public void RemoveSection(string section)
        {
            lock (trava)
            {
                List<string> linhas = LerLinhas();
                int inicio, fim;
                if (!LocalizarSecao(linhas, section, out inicio, out fim))
                    return;
                linhas.RemoveRange(inicio, fim - inicio);
                GravarLinhas(linhas);
            }
        }

        /// <summary>Entry names of the section, in file order; null when the section does not exist.</summary>
        public string[] GetEntryNames(string section)
        {
            lock (trava)
            {
                List<string> linhas = LerLinhas();
                int inicio, fim;
                if (!LocalizarSecao(linhas, section, out inicio, out fim))
                    return null;
                List<string> nomes = new List<string>();
                for (int i = inicio + 1; i < fim; i++)
                {
                    string nome = NomeEntrada(linhas[i]);
                    if (nome != null)
                        nomes.Add(nome);
                }
                return nomes.ToArray();
            }
        }

        /// <summary>Section names, in file order; null when the file does not exist.</summary>
        public string[] GetSectionNames()
        {
            lock (trava)
            {
                if (!File.Exists(Name))
                    return null;
                List<string> nomes = new List<string>();
                foreach (string linha in LerLinhas())
                {
                    string nome = NomeSecao(linha);
                    if (nome != null)
                        nomes.Add(nome);
                }
                return nomes.ToArray();
            }
        }

        public bool HasSection(string section)
        {
            lock (trava)
            {
                int inicio, fim;
                return LocalizarSecao(LerLinhas(), section, out inicio, out fim);
            }
        }

        public bool HasEntry(string section, string entry)
        {
            return GetValue(section, entry) != null;
        }

        private List<string> LerLinhas()
        {
            if (!File.Exists(Name))
                return new List<string>();
            return new List<string>(File.ReadAllLines(Name, Encoding.Default));
        }

        private void GravarLinhas(List<string> linhas)
        {
            string pasta = Path.GetDirectoryName(Path.GetFullPath(Name));
            // Missing folders on the path are created here before the file is written, unlike the
            // real Ini, which writes through the Windows profile API; that API does not create
            // missing folders, so the write fails.
            if (!string.IsNullOrEmpty(pasta) && !Directory.Exists(pasta))
                Directory.CreateDirectory(pasta);
            File.WriteAllLines(Name, linhas.ToArray(), Encoding.Default);
        }

        private static string NomeSecao(string linha)
        {
            string texto = linha.Trim();
            if (texto.StartsWith("[") && texto.IndexOf(']') > 0)
                return texto.Substring(1, texto.IndexOf(']') - 1).Trim();
            return null;
        }

        private static string NomeEntrada(string linha)
        {
            string texto = linha.Trim();
            if (texto.Length == 0 || texto[0] == ';' || texto[0] == '[')
                return null;
            int igual = texto.IndexOf('=');
            if (igual < 0)
                return null;
            return texto.Substring(0, igual).Trim();
        }

        // [inicio] is the header line; fim is the index of the next header (or the line count).
        private static bool LocalizarSecao(List<string> linhas, string section, out int inicio, out int fim)
        {
            inicio = -1;
            fim = linhas.Count;
            for (int i = 0; i < linhas.Count; i++)
            {
                string nome = NomeSecao(linhas[i]);
                if (nome == null)
                    continue;
                if (inicio >= 0)
                {
                    fim = i;
                    break;
                }
                if (string.Equals(nome, section, StringComparison.OrdinalIgnoreCase))
                    inicio = i;
            }
            if (inicio < 0)
                fim = -1;
            return inicio >= 0;
        }

        private static int LocalizarEntrada(List<string> linhas, int inicio, int fim, string entry)
        {
            for (int i = inicio + 1; i < fim; i++)
                if (string.Equals(NomeEntrada(linhas[i]), entry, StringComparison.OrdinalIgnoreCase))
                    return i;
            return -1;
        }
    }

    /// <summary>Profile kept in an INI file at the given path.</summary>
    public class Ini : Profile
    {
        public Ini(string fileName)
            : base(caminhoLocal(fileName))
        {
        }

        /// <summary>
        /// The programs name their INI with Windows paths (..\config\cfwin.ini); on Linux the
        /// separators become '/' and each existing folder or file is matched whatever its case.
        /// </summary>
        private static string caminhoLocal(string caminho)
        {
            if (Path.DirectorySeparatorChar == '\\' || caminho == null)
                return caminho;
            string[] partes = caminho.Replace('\\', '/').Split('/');
            string atual = partes[0].Length == 0 ? "/" : partes[0];
            for (int i = 1; i < partes.Length; i++)
            {
                string proximo = Path.Combine(atual, partes[i]);
                if (!File.Exists(proximo) && !Directory.Exists(proximo) && Directory.Exists(atual) && partes[i] != ".." && partes[i] != ".")
                    foreach (string existente in Directory.GetFileSystemEntries(atual))
                        if (string.Equals(Path.GetFileName(existente), partes[i], StringComparison.OrdinalIgnoreCase))
                            proximo = existente;
                atual = proximo;
            }
            return atual;
        }
    }
}
