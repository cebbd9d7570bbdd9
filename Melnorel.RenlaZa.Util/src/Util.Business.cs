using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Melnorel.RenlaZa
{
    /// <summary>
    /// Funções usadas pela camada de negócio: nomes do aplicativo, formatação e validação de documentos,
    /// texto para impressão, XML, datas, valores por extenso, conversão entre entidades e imagens.
    /// </summary>
    public static partial class Util
    {
        /// <summary>
        /// Valores "s"/"n" dos perfis lógicos do tipo sim/não.
        /// </summary>
        public enum TrueFalse
        {
            n,
            s
        }

        #region Aplicativo

        public static string ApplicationName => "RenlaZa";

        /// <summary>
        /// Nome do executável em execução (ex.: CFWin.exe).
        /// </summary>
        public static string NomeArquivoExecutavel
        {
            get
            {
                Assembly assembly = Assembly.GetEntryAssembly();
                return assembly != null ? Path.GetFileName(assembly.Location) : Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
            }
        }

        /// <summary>
        /// Nome do módulo em execução: o nome do executável sem a extensão.
        /// </summary>
        public static string ModuloName => Path.GetFileNameWithoutExtension(NomeArquivoExecutavel);

        /// <summary>
        /// Pasta das configurações (..\Config a partir da pasta dos executáveis).
        /// </summary>
        public static string PastaConfig
        {
            get
            {
                string pasta = Path.GetFullPath(Path.Combine(PastaExecutavel, "..", "Config"));
                if (!Directory.Exists(pasta))
                    Directory.CreateDirectory(pasta);
                return pasta;
            }
        }

        public const string NomeArquivoLogotipo = "logotipo-imp-nao-fiscal.bmp";
        public const string NomeArquivoLogoRodape = "texto-rodape-imp-nao-fiscal.jpg";

        public static bool VerificarUsuarioLogadoEmDominioMelnorel()
        {
            return string.Equals(Environment.UserDomainName, "MELNOREL", StringComparison.OrdinalIgnoreCase);
        }

        public static bool VerificarUsuarioLogadoEmDominioBeltaro()
        {
            return string.Equals(Environment.UserDomainName, "BELTARO", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Verifica pelo fabricante/modelo do computador (WMI) se o sistema roda numa máquina virtual.
        /// </summary>
        public static bool VerificarSistemaRodandoEmMaquinaVirtual()
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select Manufacturer, Model from Win32_ComputerSystem"))
                {
                    foreach (ManagementBaseObject item in searcher.Get())
                    {
                        string fabricante = (Convert.ToString(item["Manufacturer"]) ?? string.Empty).ToLower();
                        string modelo = (Convert.ToString(item["Model"]) ?? string.Empty).ToLower();
                        if ((fabricante == "microsoft corporation" && modelo.Contains("virtual")) || fabricante.Contains("vmware")
                            || modelo.Contains("vmware") || modelo.Contains("virtualbox") || fabricante.Contains("qemu") || modelo.Contains("kvm"))
                            return true;
                    }
                }
            }
            catch (Exception ex)
            {
                GerarLog(TiposLog.Erro, "ERRO ao verificar se o sistema roda em máquina virtual: " + GetExceptionDetails(ex));
            }
            return false;
        }

        /// <summary>
        /// Registra no log os processos em execução; estendido inclui threads, handles e tempo de processador.
        /// </summary>
        public static void GerarLogTodosProcessos(bool estendido)
        {
            StringBuilder sb = new StringBuilder("Processos em execução:" + Environment.NewLine);
            foreach (Process processo in Process.GetProcesses().OrderBy(p => p.ProcessName))
            {
                try
                {
                    sb.AppendFormat("{0} (PID {1}) - memória: {2} KB", processo.ProcessName, processo.Id, processo.WorkingSet64 / 1024);
                    if (estendido)
                        sb.AppendFormat(" - threads: {0} - handles: {1} - processador: {2}", processo.Threads.Count, processo.HandleCount, processo.TotalProcessorTime);
                }
                catch (Exception ex)
                {
                    sb.Append(" - " + ex.Message);
                }
                sb.AppendLine();
            }
            GerarLog(TiposLog.Sistema, sb.ToString());
        }

        /// <summary>
        /// Registra no log o uso de memória, threads e handles do processo do aplicativo.
        /// </summary>
        public static void GerarLogProcessoCFWin()
        {
            Process processo = Process.GetCurrentProcess();
            GerarLog(TiposLog.Sistema, string.Format("Processo {0} (PID {1}) - memória: {2} KB - memória privada: {3} KB - threads: {4} - handles: {5}",
                processo.ProcessName, processo.Id, processo.WorkingSet64 / 1024, processo.PrivateMemorySize64 / 1024, processo.Threads.Count, processo.HandleCount));
        }

        /// <summary>
        /// Grava o CNPJ da empresa no arquivo auxiliar RegCliente.sys da pasta dos executáveis, lido pelos
        /// serviços sem acessar o banco de dados; o arquivo só é reescrito quando o conteúdo muda.
        /// </summary>
        public static bool GravarCNPJClienteArquivoAuxiliar(string cnpj, out string erro)
        {
            erro = null;
            try
            {
                string arquivo = Path.Combine(PastaExecutavel, "RegCliente.sys");
                if (!File.Exists(arquivo) || File.ReadAllText(arquivo) != (cnpj ?? string.Empty))
                    File.WriteAllText(arquivo, cnpj ?? string.Empty);
                return true;
            }
            catch (Exception ex)
            {
                erro = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Volta ao tema antigo: o primeiro dicionário de recursos do aplicativo passa a ser Themes/TemaAntigo.xaml
        /// dos controles de interface.
        /// </summary>
        public static void CarregarTemaAntigo()
        {
            System.Windows.Application aplicativo = System.Windows.Application.Current;
            if (aplicativo == null)
                return;
            System.Windows.ResourceDictionary tema = new System.Windows.ResourceDictionary
            {
                Source = new Uri("pack://application:,,,/Melnorel.RenlaZa.UI.Controls;component/Themes/TemaAntigo.xaml", UriKind.RelativeOrAbsolute)
            };
            if (aplicativo.Resources.MergedDictionaries.Count > 0)
                aplicativo.Resources.MergedDictionaries[0] = tema;
            else
                aplicativo.Resources.MergedDictionaries.Add(tema);
        }

        #endregion

        #region Validações

        /// <summary>
        /// CNPJ com 14 dígitos (a máscara é ignorada) e os dois dígitos verificadores corretos.
        /// </summary>
        public static bool CNPJValido(this string cnpj)
        {
            string numeros = ObterApenasNumeros(cnpj ?? string.Empty);
            if (numeros.Length != 14 || numeros.Distinct().Count() == 1)
                return false;
            int[] pesos = { 6, 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };
            for (int posicaoDigito = 12; posicaoDigito < 14; posicaoDigito++)
            {
                int soma = 0;
                for (int i = 0; i < posicaoDigito; i++)
                    soma += (numeros[i] - '0') * pesos[i + 13 - posicaoDigito];
                int resto = soma % 11;
                if ((resto < 2 ? 0 : 11 - resto) != numeros[posicaoDigito] - '0')
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Número de cartão com 13 a 19 dígitos e dígito verificador (Luhn) correto.
        /// </summary>
        public static bool NumeroCartaoCreditoValido(string numeroCartao)
        {
            string numeros = ObterApenasNumeros(numeroCartao ?? string.Empty);
            if (numeros.Length < 13 || numeros.Length > 19)
                return false;
            int soma = 0;
            for (int i = 0; i < numeros.Length; i++)
            {
                int digito = numeros[numeros.Length - 1 - i] - '0';
                if (i % 2 == 1)
                {
                    digito *= 2;
                    if (digito > 9) digito -= 9;
                }
                soma += digito;
            }
            return soma % 10 == 0;
        }

        public static bool ValidarEmail(string email)
        {
            return !string.IsNullOrWhiteSpace(email) && Regex.IsMatch(email.Trim(), @"^[^@\s;,]+@[^@\s;,]+\.[^@\s;,]+$");
        }

        /// <summary>
        /// Placa no padrão antigo (AAA-9999) ou Mercosul (AAA9A99), com ou sem hífen.
        /// </summary>
        public static bool ValidarPlacaVeiculo(this string placa)
        {
            return !string.IsNullOrWhiteSpace(placa) && Regex.IsMatch(placa.Trim().ToUpper(), @"^[A-Z]{3}-?[0-9][A-Z0-9][0-9]{2}$");
        }

        /// <summary>
        /// Telefone com DDD: 10 dígitos (fixo) ou 11 (celular).
        /// </summary>
        public static bool ValidarTelefone(string telefone)
        {
            string numeros = ObterApenasNumeros(telefone ?? string.Empty);
            return numeros.Length == 10 || numeros.Length == 11;
        }

        public static bool ContemLetras(string texto)
        {
            return texto != null && texto.Any(char.IsLetter);
        }

        public static string ExtraiNumericos(string texto)
        {
            return ObterApenasNumeros(texto);
        }

        public static bool IsEmpty(this DataSet dataSet)
        {
            return dataSet == null || dataSet.Tables.Count == 0 || dataSet.Tables.Cast<DataTable>().All(IsEmpty);
        }

        public static bool IsEmpty(this DataTable tabela)
        {
            return tabela == null || tabela.Rows.Count == 0;
        }

        public static bool IsTimeoutException(Exception ex)
        {
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (e is TimeoutException || (e is WebException we && we.Status == WebExceptionStatus.Timeout))
                    return true;
            }
            return false;
        }

        #endregion

        #region Formatação

        public static string FormatarCNPJ(string cnpj)
        {
            string numeros = ObterApenasNumeros(cnpj ?? string.Empty);
            return numeros.Length == 14 ? Convert.ToUInt64(numeros).ToString(@"00\.000\.000\/0000\-00") : cnpj;
        }

        public static string FormatarCPF(string cpf)
        {
            string numeros = ObterApenasNumeros(cpf ?? string.Empty);
            return numeros.Length == 11 ? Convert.ToUInt64(numeros).ToString(@"000\.000\.000\-00") : cpf;
        }

        public static string FormatarRG(string rg)
        {
            string texto = (rg ?? string.Empty).Trim().ToUpper().Replace(".", string.Empty).Replace("-", string.Empty);
            return texto.Length == 9 ? texto.Substring(0, 2) + "." + texto.Substring(2, 3) + "." + texto.Substring(5, 3) + "-" + texto.Substring(8) : rg;
        }

        public static string FormatarCEP(string cep)
        {
            string numeros = ObterApenasNumeros(cep ?? string.Empty);
            return numeros.Length == 8 ? numeros.Substring(0, 5) + "-" + numeros.Substring(5) : cep;
        }

        /// <summary>
        /// (99) 9999-9999 ou (99) 99999-9999; sem DDD, só o número com hífen.
        /// </summary>
        public static string FormatarTelefone(string telefone)
        {
            string numeros = ObterApenasNumeros(telefone ?? string.Empty);
            switch (numeros.Length)
            {
                case 8: return numeros.Substring(0, 4) + "-" + numeros.Substring(4);
                case 9: return numeros.Substring(0, 5) + "-" + numeros.Substring(5);
                case 10: return "(" + numeros.Substring(0, 2) + ") " + numeros.Substring(2, 4) + "-" + numeros.Substring(6);
                case 11: return "(" + numeros.Substring(0, 2) + ") " + numeros.Substring(2, 5) + "-" + numeros.Substring(7);
                default: return telefone;
            }
        }

        /// <summary>
        /// Primeira letra de cada palavra maiúscula e as demais minúsculas.
        /// </summary>
        public static string ToPascalCase(string texto)
        {
            if (string.IsNullOrEmpty(texto))
                return texto;
            return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(texto.ToLower());
        }

        public static string ConverterParaHTML(string texto)
        {
            return texto == null ? null : WebUtility.HtmlEncode(texto).Replace("\r\n", "<br/>").Replace("\n", "<br/>");
        }

        /// <summary>
        /// Texto entre aspas simples para comandos SQL; nulo vira NULL.
        /// </summary>
        public static string Quoted(this string valor)
        {
            return valor == null ? "NULL" : "'" + valor + "'";
        }

        /// <summary>
        /// Zero (id não informado) vira null.
        /// </summary>
        public static int? ToNullInt(this int valor)
        {
            return valor == 0 ? (int?)null : valor;
        }

        public static string MD5(string texto)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(texto ?? string.Empty)).Select(b => b.ToString("x2")));
        }

        public static Version ToVersion(string versao)
        {
            Version resultado;
            return Version.TryParse((versao ?? string.Empty).Trim(), out resultado) ? resultado : new Version(0, 0);
        }

        /// <summary>
        /// Texto no formato da cultura atual, ISO ou dd/MM/yyyy; inválido ou vazio dá DateTime.MinValue.
        /// </summary>
        public static DateTime ToDateTime(this string valor)
        {
            DateTime data;
            if (string.IsNullOrWhiteSpace(valor))
                return DateTime.MinValue;
            valor = valor.Trim();
            if (DateTime.TryParse(valor, CultureInfo.CurrentCulture, DateTimeStyles.None, out data)
                || DateTime.TryParse(valor, new CultureInfo("pt-BR"), DateTimeStyles.None, out data)
                || DateTime.TryParse(valor, CultureInfo.InvariantCulture, DateTimeStyles.None, out data))
                return data;
            return DateTime.MinValue;
        }

        public static string ObterDescricaoMes(int mes)
        {
            return mes >= 1 && mes <= 12 ? ToPascalCase(new CultureInfo("pt-BR").DateTimeFormat.GetMonthName(mes)) : string.Empty;
        }

        /// <summary>
        /// Data por extenso: "18 de Dezembro de 2026".
        /// </summary>
        public static string ObterDescricaoData(DateTime data)
        {
            return string.Format("{0} de {1} de {2}", data.Day, ObterDescricaoMes(data.Month), data.Year);
        }

        /// <summary>
        /// Subpastas ano\mês\dia da data (ex.: 2026\12\18).
        /// </summary>
        public static string ObterCaminhoDiretorioAnoMesDia(DateTime data)
        {
            return Path.Combine(data.ToString("yyyy"), data.ToString("MM"), data.ToString("dd"));
        }

        public static T GetEnumFromDescription<T>(string descricao) where T : struct
        {
            foreach (T valor in System.Enum.GetValues(typeof(T)))
            {
                if (string.Equals(GetDescription((System.Enum)(object)valor), descricao, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(valor.ToString(), descricao, StringComparison.OrdinalIgnoreCase))
                    return valor;
            }
            return default(T);
        }

        private static readonly string[] unidadesExtenso = { "", "um", "dois", "três", "quatro", "cinco", "seis", "sete", "oito", "nove", "dez",
            "onze", "doze", "treze", "quatorze", "quinze", "dezesseis", "dezessete", "dezoito", "dezenove" };
        private static readonly string[] dezenasExtenso = { "", "", "vinte", "trinta", "quarenta", "cinquenta", "sessenta", "setenta", "oitenta", "noventa" };
        private static readonly string[] centenasExtenso = { "", "cento", "duzentos", "trezentos", "quatrocentos", "quinhentos", "seiscentos",
            "setecentos", "oitocentos", "novecentos" };

        private static string ObterExtensoAte999(int numero)
        {
            if (numero == 100)
                return "cem";
            List<string> partes = new List<string>();
            if (numero >= 100)
                partes.Add(centenasExtenso[numero / 100]);
            int resto = numero % 100;
            if (resto >= 20)
            {
                partes.Add(dezenasExtenso[resto / 10]);
                if (resto % 10 > 0)
                    partes.Add(unidadesExtenso[resto % 10]);
            }
            else if (resto > 0)
                partes.Add(unidadesExtenso[resto]);
            return string.Join(" e ", partes);
        }

        private static string ObterExtensoInteiro(long numero)
        {
            if (numero == 0)
                return "zero";
            string[] singular = { "", "mil", "milhão", "bilhão", "trilhão" };
            string[] plural = { "", "mil", "milhões", "bilhões", "trilhões" };
            List<int> grupos = new List<int>();
            for (long n = numero; n > 0; n /= 1000)
                grupos.Add((int)(n % 1000));
            List<string> partes = new List<string>();
            for (int i = grupos.Count - 1; i >= 0; i--)
            {
                if (grupos[i] == 0)
                    continue;
                string parte = i == 1 && grupos[i] == 1 ? "mil" : ObterExtensoAte999(grupos[i]) + (i > 0 ? " " + (grupos[i] == 1 ? singular[i] : plural[i]) : string.Empty);
                partes.Add(parte);
            }
            // O último grupo é ligado por "e" quando é menor que cem ou centena exata
            string resultado = partes[0];
            for (int i = 1; i < partes.Count; i++)
            {
                bool ultimo = i == partes.Count - 1 && grupos[0] > 0;
                resultado += (ultimo && (grupos[0] < 100 || grupos[0] % 100 == 0) ? " e " : " ") + partes[i];
            }
            return resultado;
        }

        /// <summary>
        /// Valor monetário por extenso: 1.234,56 dá "mil duzentos e trinta e quatro reais e cinquenta e seis centavos".
        /// </summary>
        public static string ObterValorPorExtenso(double valor)
        {
            decimal arredondado = Math.Round((decimal)Math.Abs(valor), 2);
            long reais = (long)Math.Truncate(arredondado);
            int centavos = (int)((arredondado - reais) * 100);
            string texto = string.Empty;
            if (reais > 0)
            {
                texto = ObterExtensoInteiro(reais);
                if (reais % 1000000 == 0)
                    texto += " de";
                texto += reais == 1 ? " real" : " reais";
            }
            if (centavos > 0)
                texto += (texto.Length > 0 ? " e " : string.Empty) + ObterExtensoAte999(centavos) + (centavos == 1 ? " centavo" : " centavos");
            return texto.Length == 0 ? "zero reais" : texto;
        }

        #endregion

        #region Texto para impressão

        /// <summary>
        /// Envolve o texto nas tags de impressão de cada formatação presente (os valores são bits combináveis).
        /// </summary>
        public static string FormatarTextoImpressao(string texto, FormatacoesTextoImpressao formatacao)
        {
            StringBuilder inicio = new StringBuilder();
            StringBuilder fim = new StringBuilder();
            void aplicar(FormatacoesTextoImpressao f, string tagAtivar, string tagDesativar)
            {
                if ((formatacao & f) == f)
                {
                    inicio.Append(tagAtivar);
                    fim.Insert(0, tagDesativar);
                }
            }
            aplicar(FormatacoesTextoImpressao.Centralizado, TagAtivarCentralizacaoTexto, TagDesativarCentralizacaoTexto);
            aplicar(FormatacoesTextoImpressao.Negrito, TagAtivarFormatacaoNegrito, TagDesativarFormatacaoNegrito);
            aplicar(FormatacoesTextoImpressao.Italico, TagAtivarFormatacaoItalico, TagDesativarFormatacaoItalico);
            aplicar(FormatacoesTextoImpressao.Sublinhado, TagAtivarFormatacaoSublinhado, TagDesativarFormatacaoSublinhado);
            aplicar(FormatacoesTextoImpressao.Comprimido, TagAtivarFormatacaoComprimido, TagDesativarFormatacaoComprimido);
            // Não há tag própria de altura dupla: imprime expandido
            if ((formatacao & (FormatacoesTextoImpressao.Expandido | FormatacoesTextoImpressao.AlturaDupla)) != 0)
            {
                inicio.Append(TagAtivarFormatacaoExpandido);
                fim.Insert(0, TagDesativarFormatacaoExpandido);
            }
            aplicar(FormatacoesTextoImpressao.CodeBar128, TagAtivarFormatacaoCodeBar128, TagDesativarFormatacaoCodeBar128);
            aplicar(FormatacoesTextoImpressao.QRCode, TagAtivarFormatacaoQRCode, TagDesativarFormatacaoQRCode);
            aplicar(FormatacoesTextoImpressao.ChaveAcessoSAT, TagAtivarFormatacaoChaveAcessoSAT, TagDesativarFormatacaoChaveAcessoSAT);
            return inicio.ToString() + texto + fim.ToString();
        }

        /// <summary>
        /// Quebra o texto em linhas de até numeroColunas caracteres, sem cortar palavras que caibam numa linha;
        /// as quebras de linha do texto são mantidas.
        /// </summary>
        public static List<string> DividirTextoEmLinhas(string texto, int numeroColunas)
        {
            List<string> linhas = new List<string>();
            if (texto == null)
                return linhas;
            foreach (string paragrafo in texto.Replace("\r\n", "\n").Split('\n'))
            {
                string linha = string.Empty;
                foreach (string palavra in paragrafo.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string resto = palavra;
                    while (resto.Length > 0)
                    {
                        string candidata = linha.Length == 0 ? resto : linha + " " + resto;
                        if (numeroColunas <= 0 || candidata.Length <= numeroColunas) { linha = candidata; resto = string.Empty; }
                        else if (linha.Length > 0) { linhas.Add(linha); linha = string.Empty; }
                        else { linhas.Add(resto.Substring(0, numeroColunas)); resto = resto.Substring(numeroColunas); }
                    }
                }
                linhas.Add(linha);
            }
            return linhas;
        }

        /// <summary>
        /// Quebra o texto em linhas e justifica cada uma na largura (espaços distribuídos entre as palavras);
        /// a última linha de cada parágrafo só é justificada quando justificarUltimaLinha.
        /// </summary>
        public static List<string> JustificarTextoLongo(string texto, int numeroColunas, bool justificarUltimaLinha)
        {
            List<string> resultado = new List<string>();
            if (texto == null)
                return resultado;
            foreach (string paragrafo in texto.Replace("\r\n", "\n").Split('\n'))
            {
                List<string> linhas = DividirTextoEmLinhas(paragrafo, numeroColunas);
                for (int i = 0; i < linhas.Count; i++)
                {
                    if (i < linhas.Count - 1 || justificarUltimaLinha)
                        resultado.Add(JustificarTexto(numeroColunas, ' ', false, linhas[i].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)));
                    else
                        resultado.Add(linhas[i]);
                }
            }
            return resultado;
        }

        /// <summary>
        /// Número de linhas que o texto ocupa impresso em numeroColunas colunas; com ignorarTagsFormatacao
        /// as tags de formatação (&lt;n&gt;, &lt;/c&gt;...) não contam como caracteres.
        /// </summary>
        public static int ObterNumeroLinhasImpressaoUsadasPorTexto(string texto, int numeroColunas, bool ignorarTagsFormatacao)
        {
            if (string.IsNullOrEmpty(texto))
                return 0;
            if (ignorarTagsFormatacao)
                texto = Regex.Replace(texto.Replace(TagQuebraLinha, "\n"), "</?[a-zA-Z0-9]+>", string.Empty);
            return DividirTextoEmLinhas(texto.TrimEnd('\r', '\n'), numeroColunas).Count;
        }

        public static string JustificarTexto(int numeroColunas, params string[] textos)
        {
            return JustificarTexto(numeroColunas, ' ', true, textos);
        }

        /// <summary>
        /// Distribui os textos na largura: o primeiro à esquerda, o último à direita e os demais entre eles,
        /// preenchendo os espaços com caracterePreenchimento. Um só texto fica à esquerda. Quando os textos não
        /// cabem, cortarExcedente corta a linha na largura; senão o texto sai com um caractere entre as partes.
        /// </summary>
        public static string JustificarTexto(int numeroColunas, char caracterePreenchimento, bool cortarExcedente, params string[] textos)
        {
            textos = (textos ?? new string[0]).Select(t => t ?? string.Empty).ToArray();
            if (textos.Length == 0)
                return new string(caracterePreenchimento, Math.Max(numeroColunas, 0));
            if (textos.Length == 1)
                return textos[0].Length >= numeroColunas ? (cortarExcedente ? textos[0].SubstringEx(numeroColunas) : textos[0]) : textos[0].PadRight(numeroColunas, caracterePreenchimento);

            int espacoLivre = numeroColunas - textos.Sum(t => t.Length);
            int lacunas = textos.Length - 1;
            if (espacoLivre < lacunas)
            {
                string junto = string.Join(caracterePreenchimento.ToString(), textos);
                return cortarExcedente ? junto.SubstringEx(numeroColunas) : junto;
            }
            StringBuilder sb = new StringBuilder(textos[0]);
            for (int i = 1; i < textos.Length; i++)
            {
                int preenchimento = espacoLivre / lacunas + (i <= espacoLivre % lacunas ? 1 : 0);
                sb.Append(caracterePreenchimento, preenchimento).Append(textos[i]);
            }
            return sb.ToString();
        }

        #endregion

        #region XML

        /// <summary>
        /// Valor do elemento no caminho "Pai\Filho\Neto" (sem namespaces; o primeiro nível pode ser a raiz ou
        /// qualquer elemento do documento); null quando não existe.
        /// </summary>
        public static string FindXMLNode(XDocument documento, string caminho)
        {
            if (documento == null || documento.Root == null || string.IsNullOrEmpty(caminho))
                return null;
            string[] nomes = caminho.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (XElement inicio in new[] { documento.Root }.Concat(documento.Root.Descendants()).Where(e => e.Name.LocalName == nomes[0]))
            {
                XElement atual = inicio;
                for (int i = 1; i < nomes.Length && atual != null; i++)
                    atual = atual.Elements().FirstOrDefault(e => e.Name.LocalName == nomes[i]);
                if (atual != null)
                    return atual.Value;
            }
            return null;
        }

        public static string FindXMLNode(string xml, string caminho)
        {
            if (string.IsNullOrWhiteSpace(xml))
                return null;
            try
            {
                return FindXMLNode(XDocument.Parse(xml), caminho);
            }
            catch (System.Xml.XmlException)
            {
                return null;
            }
        }

        /// <summary>
        /// Conteúdo da primeira tag &lt;tag&gt;...&lt;/tag&gt; do texto (a tag pode ter atributos ou prefixo de
        /// namespace); null quando não existe.
        /// </summary>
        public static string ObterValorTag(string xml, string tag)
        {
            if (string.IsNullOrEmpty(xml) || string.IsNullOrEmpty(tag))
                return null;
            Match m = Regex.Match(xml, @"<(?:\w+:)?" + Regex.Escape(tag) + @"(?:\s[^>]*)?>(.*?)</(?:\w+:)?" + Regex.Escape(tag) + ">", RegexOptions.Singleline);
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>
        /// Troca o conteúdo da tag no arquivo XML, editando o texto (sem carregar o documento); o arquivo
        /// mantém a codificação em que foi lido.
        /// </summary>
        public static void EditarTagXML_MetodoSimples(string caminhoArquivo, string tag, string valor)
        {
            string conteudo = File.ReadAllText(caminhoArquivo, Encoding.Default);
            string novo = Regex.Replace(conteudo, @"(<" + Regex.Escape(tag) + @"(?:\s[^>]*)?>).*?(</" + Regex.Escape(tag) + ">)",
                m => m.Groups[1].Value + WebUtility.HtmlEncode(valor ?? string.Empty) + m.Groups[2].Value, RegexOptions.Singleline);
            if (novo != conteudo)
                File.WriteAllText(caminhoArquivo, novo, Encoding.Default);
        }

        #endregion

        #region Objetos, arquivos e imagens

        /// <summary>
        /// Cria um T e copia para ele as propriedades de mesmo nome e tipo compatível do objeto de origem.
        /// </summary>
        public static T ConverterTipoObjeto<T>(this object origem) where T : new()
        {
            if (origem == null)
                return default(T);
            T destino = new T();
            foreach (PropertyInfo propriedadeDestino in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite && p.GetIndexParameters().Length == 0))
            {
                PropertyInfo propriedadeOrigem = origem.GetType().GetProperty(propriedadeDestino.Name, BindingFlags.Public | BindingFlags.Instance);
                if (propriedadeOrigem != null && propriedadeOrigem.CanRead && propriedadeOrigem.GetIndexParameters().Length == 0
                    && propriedadeDestino.PropertyType.IsAssignableFrom(propriedadeOrigem.PropertyType))
                    propriedadeDestino.SetValue(destino, propriedadeOrigem.GetValue(origem, null), null);
            }
            return destino;
        }

        /// <summary>
        /// Acrescenta à lista as propriedades de origem que podem ser atribuídas e não têm, em destino, propriedade de mesmo nome e tipo.
        /// </summary>
        public static void ValidarEquivalenciaPropriedades(Type origem, Type destino, ref List<PropertyInfo> propriedadesSemEquivalente)
        {
            if (propriedadesSemEquivalente == null)
                propriedadesSemEquivalente = new List<PropertyInfo>();
            foreach (PropertyInfo propriedade in origem.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite))
            {
                PropertyInfo equivalente = destino.GetProperty(propriedade.Name, BindingFlags.Public | BindingFlags.Instance);
                if (equivalente == null || equivalente.PropertyType != propriedade.PropertyType)
                    propriedadesSemEquivalente.Add(propriedade);
            }
        }

        /// <summary>
        /// Copia o conteúdo do stream (ex.: resposta HTTP) para um MemoryStream posicionado no início.
        /// </summary>
        public static Stream CopyStream(Stream origem)
        {
            MemoryStream copia = new MemoryStream();
            origem.CopyTo(copia);
            copia.Position = 0;
            return copia;
        }

        /// <summary>
        /// Bytes do arquivo de imagem; null quando o arquivo não existe.
        /// </summary>
        public static byte[] ImagemParaBinario(string caminhoArquivo)
        {
            return !string.IsNullOrEmpty(caminhoArquivo) && File.Exists(caminhoArquivo) ? File.ReadAllBytes(caminhoArquivo) : null;
        }

        /// <summary>
        /// Grava os bytes da imagem na pasta do executável com o nome dado (ou num arquivo temporário) e
        /// devolve o caminho do arquivo; null quando não há bytes ou a gravação falha.
        /// </summary>
        public static string BinarioParaImagem(byte[] imagem, string nomeArquivo = null)
        {
            if (imagem.IsNullOrEmpty())
                return null;
            try
            {
                string caminho = string.IsNullOrEmpty(nomeArquivo) ? Path.GetTempFileName() : Path.Combine(PastaExecutavel, nomeArquivo);
                File.WriteAllBytes(caminho, imagem);
                return caminho;
            }
            catch (Exception ex)
            {
                GerarLog(TiposLog.Erro, "ERRO ao gravar imagem " + (nomeArquivo ?? string.Empty) + ": " + GetExceptionDetails(ex));
                return null;
            }
        }

        /// <summary>
        /// A imagem existe e não passa das dimensões dadas (altura 0: não verificada).
        /// </summary>
        public static bool ValidarDimensoesImagem(string caminhoArquivo, int larguraMaxima, int alturaMaxima)
        {
            if (string.IsNullOrEmpty(caminhoArquivo) || !File.Exists(caminhoArquivo))
                return false;
            using (System.Drawing.Image imagem = System.Drawing.Image.FromFile(caminhoArquivo))
                return (larguraMaxima <= 0 || imagem.Width <= larguraMaxima) && (alturaMaxima <= 0 || imagem.Height <= alturaMaxima);
        }

        /// <summary>
        /// Compacta os arquivos num .zip (substitui o arquivo existente).
        /// </summary>
        public static void CompactarArquivos(string caminhoArquivoCompactado, List<string> arquivos)
        {
            if (File.Exists(caminhoArquivoCompactado))
                File.Delete(caminhoArquivoCompactado);
            using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile())
            {
                foreach (string arquivo in arquivos)
                    zip.AddFile(arquivo, string.Empty);
                zip.Save(caminhoArquivoCompactado);
            }
        }

        #endregion
    }
}
