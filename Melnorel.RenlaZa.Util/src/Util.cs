/*
 * Holds process-wide state that each application sets at startup, such as which module is running,
 * the terminal number and the extra-logging switch, and derives the Logs folder from the
 * executable's base directory. GerarLog appends timestamped lines to one file per log type and
 * day, under a lock, and never throws. LerCFG reads KEY=value settings. The conversion helpers
 * turn null, DBNull, enums and text with comma or point decimals into numbers, mostly giving 0 or
 * a default instead of failing. The encryption helpers pair compression with encryption under one
 * data key. The printing part defines the receipt markup tags and builds centred text, QR codes
 * and barcodes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media.Imaging;
using MessagingToolkit.Barcode;
using MessagingToolkit.QRCode.Codec;
using Newtonsoft.Json;

namespace Melnorel.RenlaZa
{
    /// <summary>
    /// Funções gerais usadas por todas as camadas: log, pastas do aplicativo, conversões,
    /// criptografia, formatação de texto para impressão e o aplicativo em execução.
    /// </summary>
    public static partial class Util
    {
        #region Aplicativo em execução

        /// <summary>
        /// Plain static flags shared by the whole process, each false until set; nothing in this
        /// file reads them.
        /// </summary>
        public static bool ExecutandoAplicativoPDV { get; set; }
        public static bool ExecutandoAplicativoPDA { get; set; }
        public static bool ExecutandoAplicativoReplicador { get; set; }
        public static bool ExecutandoAplicativoPOSWiFi { get; set; }
        public static bool ExecutandoAplicativoSmartPos { get; set; }
        public static bool ExecutandoAplicativoITCFWin { get; set; }
        public static bool ExecutandoAplicativoGerenciadorTarefas { get; set; }
        public static bool ExecutandoAplicativoBuild { get; set; }
        public static bool ExecutandoAplicativoQueuePublisher { get; set; }
        public static bool ExecutandoAplicativoQueueConsumer { get; set; }
        public static bool ExecutandoAplicativoPAA { get; set; }

        public static int NumeroTerminal { get; set; }
        /// <summary>
        /// Read by the GerarLog overloads that take somenteLogsAdicionais, which write their
        /// message only while this is true.
        /// </summary>
        public static bool GerarLogsAdicionais { get; set; }
        public static bool HabilitarParticularidadesAeroporto { get; set; }
        public static bool ModoDesenvolvimento => false;
        public static string ArquivoLogotipoImpressoraNaoFiscal { get; set; }

        /// <summary>
        /// Credenciais da fila do data lake; o padrão é o usuário de um RabbitMQ local.
        /// </summary>
        public static string UsuarioRabbitMQFilaDataLake { get; set; } = "guest";
        public static string SenhaRabbitMQFilaDataLake { get; set; } = "guest";

        #endregion

        #region Pastas e log

        /// <summary>
        /// Pasta dos executáveis; a configuração fica em ..\Config e os logs em ..\Logs.
        /// </summary>
        public static string PastaExecutavel => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Recomputed on every read, and the folder is created when missing, so the first GerarLog
        /// of a fresh install still finds a place to write; C:\CFWin\Bin\ resolves to
        /// C:\CFWin\Logs.
        /// </summary>
        public static string PastaLogs
        {
            get
            {
                string pasta = Path.GetFullPath(Path.Combine(PastaExecutavel, "..", "Logs"));
                if (!Directory.Exists(pasta))
                    Directory.CreateDirectory(pasta);
                return pasta;
            }
        }

        /// <summary>
        /// Serialises appends from the threads of this process, so two lines are never written into
        /// the same file at once.
        /// </summary>
        private static readonly object lockLog = new object();

        /// <summary>
        /// Acrescenta a mensagem ao arquivo do dia do tipo de log: ..\Logs\{tipo}_{ddMMyyyy}.log.
        /// </summary>
        public static void GerarLog(TiposLog tipoLog, string mensagem)
        {
            // Uses Nenhum, so the line gets the neutral " - " separator between time and message.
            GerarLog(tipoLog, mensagem, TiposLogComunicacao.Nenhum);
        }

        public static void GerarLog(TiposLog tipoLog, string mensagem, TiposLogComunicacao tipoLogComunicacao)
        {
            try
            {
                // Entrada and ResponseScope are marked " >> ", Saida and RequestScope " << ", and
                // every other value " - ".
                string direcao = tipoLogComunicacao == TiposLogComunicacao.Entrada || tipoLogComunicacao == TiposLogComunicacao.ResponseScope ? " >> "
                    : tipoLogComunicacao == TiposLogComunicacao.Saida || tipoLogComunicacao == TiposLogComunicacao.RequestScope ? " << " : " - ";
                lock (lockLog)
                {
                    // The file name comes from the enum name plus the day, e.g. TiposLog.Erro
                    // gives Erro_ddMMyyyy.log. Each line is the timestamp, separator, thread
                    // prefix and message, written with the system default encoding.
                    File.AppendAllText(Path.Combine(PastaLogs, string.Format("{0}_{1:ddMMyyyy}.log", tipoLog, DateTime.Now)),
                        string.Format("{0:dd/MM/yyyy HH:mm:ss.fff}{1}{2}{3}", DateTime.Now, direcao, PrefixoLogThread + mensagem, Environment.NewLine), Encoding.Default);
                }
            }
            catch
            {
                // O log nunca interrompe a operação que o chamou.
            }
        }

        /// <summary>
        /// Com somenteLogsAdicionais a mensagem só é gravada quando GerarLogsAdicionais está ligado.
        /// </summary>
        public static void GerarLog(TiposLog tipoLog, string mensagem, bool somenteLogsAdicionais)
        {
            GerarLog(tipoLog, mensagem, TiposLogComunicacao.Nenhum, somenteLogsAdicionais);
        }

        public static void GerarLog(TiposLog tipoLog, string mensagem, TiposLogComunicacao tipoLogComunicacao, bool somenteLogsAdicionais)
        {
            // Writes when the message is not restricted to extra logs, or when extra logging is
            // on; otherwise the call does nothing.
            if (!somenteLogsAdicionais || GerarLogsAdicionais)
                GerarLog(tipoLog, mensagem, tipoLogComunicacao);
        }

        public static string GetExceptionDetails(this Exception ex)
        {
            if (ex == null)
                return string.Empty;
            StringBuilder sb = new StringBuilder();
            // Walks the InnerException chain from the outermost exception inward, writing each
            // type name and message followed by its stack trace.
            for (Exception e = ex; e != null; e = e.InnerException)
                sb.AppendLine(e.GetType().FullName + ": " + e.Message).AppendLine(e.StackTrace);
            return sb.ToString();
        }

        /// <summary>
        /// Lê o valor de uma chave (CHAVE=valor) de um arquivo .cfg; null se o arquivo ou a chave não existem.
        /// </summary>
        public static string LerCFG(string arquivo, string chave)
        {
            // A missing file gives null, the same answer as a missing key, so callers cannot tell
            // the two apart.
            if (!File.Exists(arquivo))
                return null;
            return LerCFG(File.ReadAllLines(arquivo, Encoding.Default), chave);
        }

        /// <summary>
        /// Lê o valor de uma chave (CHAVE=valor) entre as linhas já lidas; null se a chave não existe.
        /// </summary>
        public static string LerCFG(string[] linhas, string chave)
        {
            // A null array is treated as empty. The first matching line wins.
            foreach (string linha in linhas ?? new string[0])
            {
                int pos = linha.IndexOf('=');
                // pos > 0 skips lines with no '=' or with '=' first. The key is trimmed and
                // compared ignoring case. The value is everything after the first '=', trimmed, so
                // "Porta = 80=x" gives "80=x".
                if (pos > 0 && linha.Substring(0, pos).Trim().Equals(chave, StringComparison.OrdinalIgnoreCase))
                    return linha.Substring(pos + 1).Trim();
            }
            return null;
        }

        #endregion

        #region Verificações

        public static bool IsNullOrEmpty(this string valor)
        {
            return string.IsNullOrEmpty(valor);
        }

        public static bool IsNullOrEmpty(this IEnumerable valor)
        {
            // Collections answer from Count. Any other sequence is started and asked for one
            // element, so a lazy sequence runs up to its first item.
            if (valor == null)
                return true;
            if (valor is ICollection colecao)
                return colecao.Count == 0;
            return !valor.GetEnumerator().MoveNext();
        }

        public static bool IsNullOrTrimEmpty(this string valor)
        {
            return string.IsNullOrWhiteSpace(valor);
        }

        public static bool ByteArraysEqual(byte[] a, byte[] b, bool nulosIguais)
        {
            // One null never equals anything; two nulls are equal only when nulosIguais is true.
            // Otherwise both length and every byte must match.
            if (a == null || b == null)
                return nulosIguais && a == null && b == null;
            return a.SequenceEqual(b);
        }

        #endregion

        #region Conversões

        public static int ToInt32(this object valor)
        {
            // Follows the ToInt64 rules, then narrows the result to int.
            return (int)ToInt64(valor);
        }

        public static long ToInt64(this object valor)
        {
            // null and DBNull both count as 0.
            if (valor == null || valor is DBNull)
                return 0;
            if (valor is string texto)
            {
                long numero;
                return long.TryParse(texto.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out numero) ? numero : (long)ToDouble(texto);
            }
            if (valor is Enum)
                return Convert.ToInt64(valor);
            // Enums convert by their underlying value. Other values pass through double, so 3.9m
            // becomes 3.
            return (long)Convert.ToDouble(valor);
        }

        /// <summary>
        /// Texto vazio ou não numérico dá o valor padrão.
        /// </summary>
        public static int ToInt32(this object valor, int valorPadrao)
        {
            // null and DBNull become empty text here. Unlike ToInt32(object), there is no decimal
            // fallback: "12,7" fails the integer parse and gives valorPadrao.
            string texto = Convert.ToString(valor, CultureInfo.InvariantCulture)?.Trim();
            int numero;
            return int.TryParse(texto, NumberStyles.Integer, CultureInfo.InvariantCulture, out numero) ? numero : valorPadrao;
        }

        /// <summary>
        /// Texto vazio ou não numérico dá o valor padrão; aceita vírgula ou ponto decimal.
        /// </summary>
        public static double ToDouble(this object valor, double valorPadrao)
        {
            string texto = (Convert.ToString(valor, CultureInfo.InvariantCulture) ?? string.Empty).Trim();
            // When both separators appear, points are read as thousands separators: "1.234,56"
            // becomes "1234,56", then "1234.56", which is 1234.56. A lone comma or a lone point is
            // read as the decimal mark.
            if (texto.Contains(",") && texto.Contains("."))
                texto = texto.Replace(".", string.Empty);
            double numero;
            return double.TryParse(texto.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out numero) ? numero : valorPadrao;
        }

        /// <summary>
        /// Converte texto com vírgula ou ponto decimal; texto inválido ou nulo dá 0.
        /// </summary>
        public static double ToDouble(this object valor)
        {
            if (valor == null || valor is DBNull)
                return 0;
            if (valor is string texto)
            {
                texto = texto.Trim();
                if (texto.Length == 0)
                    return 0;
                if (texto.Contains(",") && texto.Contains("."))
                    texto = texto.Replace(".", string.Empty);
                double numero;
                return double.TryParse(texto.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out numero) ? numero : 0;
            }
            return Convert.ToDouble(valor, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Trunca (sem arredondar) o valor no número de casas decimais.
        /// </summary>
        public static double TruncarValor(double valor, int casasDecimais)
        {
            // The arithmetic is done in decimal so the multiply does not pick up binary rounding.
            // With 2.999 and 2 places: 299.9, truncated to 299, gives 2.99. Negative values
            // truncate toward zero, so -2.999 gives -2.99.
            decimal fator = (decimal)Math.Pow(10, casasDecimais);
            return (double)(Math.Truncate((decimal)valor * fator) / fator);
        }

        public static int GetId(this Enum valor)
        {
            return Convert.ToInt32(valor);
        }

        public static T ToEnum<T>(this int valor) where T : struct
        {
            // Enum.ToObject accepts values that T does not define, so 99 becomes (T)99 without
            // error.
            return (T)System.Enum.ToObject(typeof(T), valor);
        }

        /// <summary>
        /// O texto do atributo [Description] do primeiro membro declarado com o valor que o tenha, senão o nome do primeiro
        /// membro declarado com o valor (ToString() de um valor de vários nomes dá qualquer um deles); valor sem membro
        /// (ex.: flags combinadas): ToString().
        /// </summary>
        public static string GetDescription(this Enum valor)
        {
            // Public static fields are the enum's members. Boxing each one makes Equals compare by
            // value. Ordering by MetadataToken puts them in declaration order, because GetFields
            // does not promise any order. Reflection runs on every call.
            var membros = valor.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static).Where(m => m.GetValue(null).Equals(valor)).OrderBy(m => m.MetadataToken).ToList();
            var atributo = membros.Select(m => m.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false).FirstOrDefault()).FirstOrDefault(a => a != null) as System.ComponentModel.DescriptionAttribute;
            return atributo != null ? atributo.Description : membros.Count > 0 ? membros[0].Name : valor.ToString();
        }

        public static string ToJson(this object valor)
        {
            return JsonConvert.SerializeObject(valor);
        }

        public static string ToJsonSemNulos(this object valor)
        {
            // Properties whose value is null are left out, so {"A":1,"B":null} is written as
            // {"A":1}.
            return JsonConvert.SerializeObject(valor, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        }

        public static string FormatStr(this string formato, params object[] valores)
        {
            // Uses the current culture, and a malformed format throws FormatException.
            return string.Format(formato, valores);
        }

        /// <summary>
        /// Apenas os dígitos do texto; vazio para texto nulo (os chamadores seguem com o texto, ex.: telefone não informado).
        /// </summary>
        public static string ObterApenasNumeros(this string valor)
        {
            // char.IsDigit also accepts other Unicode decimal digits. For example, "12.345-6"
            // gives "123456".
            return valor == null ? string.Empty : new string(valor.Where(char.IsDigit).ToArray());
        }

        /// <summary>
        /// Substring que não falha: corta no tamanho disponível e devolve vazio para texto nulo.
        /// </summary>
        public static string SubstringEx(this string valor, int tamanho)
        {
            return SubstringEx(valor, 0, tamanho);
        }

        public static string SubstringEx(this string valor, int inicio, int tamanho)
        {
            // Null text, a start at or past the end, or a length of zero or less all give empty.
            // Otherwise the length is clipped to what is left: "ABCDE" with start 3 and length 10
            // gives "DE".
            if (valor == null || inicio >= valor.Length || tamanho <= 0)
                return string.Empty;
            return valor.Substring(inicio, Math.Min(tamanho, valor.Length - inicio));
        }

        /// <summary>
        /// SubstringEx no tamanho; com removerEspacosFinais os espaços que sobram no fim são retirados.
        /// </summary>
        public static string SubstringEx(this string valor, int tamanho, bool removerEspacosFinais)
        {
            string resultado = SubstringEx(valor, 0, tamanho);
            // "AB  C" cut to 4 gives "AB  ", and "AB" when trimming is on.
            return removerEspacosFinais ? resultado.TrimEnd() : resultado;
        }

        public static string ASCIItoHEX(string valor)
        {
            StringBuilder sb = new StringBuilder();
            // Each byte of the default encoding becomes two uppercase hex digits, so "AB" gives
            // "4142". null gives empty.
            foreach (byte b in Encoding.Default.GetBytes(valor ?? string.Empty))
                sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        public static string HEXtoASCII(string valor)
        {
            if (valor == null)
                return null;
            // An odd trailing character is dropped by the integer division, so "414" decodes one
            // byte. A non-hex pair makes Convert.ToByte throw.
            byte[] bytes = new byte[valor.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(valor.Substring(i * 2, 2), 16);
            return Encoding.Default.GetString(bytes);
        }

        #endregion

        #region Criptografia

        public static string Criptografar(byte[] chave, string valor)
        {
            // A new Criptografia is created for each call, so no state carries over between calls.
            return new Criptografia().Criptografar(chave, valor);
        }

        public static string Descriptografar(byte[] chave, string valor)
        {
            // Trailing '\0' characters are removed from the decrypted text before it is returned.
            return new Criptografia().Descriptografar(chave, valor).TrimEnd('\0');
        }

        /// <summary>
        /// Compacta o texto e criptografa o resultado com a chave de dados.
        /// </summary>
        public static byte[] CriptografarCompactado(string valor)
        {
            if (valor == null)
                return null;
            byte[] destino;
            // The text is compressed first and the compressed bytes are then encrypted with
            // Constantes.ChaveCriptografiaDados. DescriptografarCompactado undoes this in the
            // reverse order with the same key.
            new Criptografia().Criptografar(Constantes.ChaveCriptografiaDados, new Compactacao().CompactarString(valor), out destino);
            return destino;
        }

        public static string DescriptografarCompactado(byte[] valor)
        {
            // Binds to the IEnumerable overload, so both null and a zero-length array give null.
            if (valor.IsNullOrEmpty())
                return null;
            byte[] destino;
            new Criptografia().Descriptografar(Constantes.ChaveCriptografiaDados, valor, out destino);
            return new Compactacao().DescompactarString(destino);
        }

        #endregion

        #region Impressão

        /// <summary>
        /// The paired tags wrap a span of text, as in
        /// "&lt;ce&gt;&lt;n&gt;TOTAL&lt;/n&gt;&lt;/ce&gt;". The guillotine tags and &lt;br&gt;
        /// stand alone. Nothing in this file parses them.
        /// </summary>
        public const string TagAtivarFormatacaoNegrito = "<n>";
        public const string TagDesativarFormatacaoNegrito = "</n>";
        public const string TagAtivarFormatacaoComprimido = "<c>";
        public const string TagDesativarFormatacaoComprimido = "</c>";
        public const string TagAtivarCentralizacaoTexto = "<ce>";
        public const string TagDesativarCentralizacaoTexto = "</ce>";
        public const string TagAtivarFormatacaoQRCode = "<qrcode>";
        public const string TagDesativarFormatacaoQRCode = "</qrcode>";
        public const string TagAtivarFormatacaoCodeBar128 = "<code128>";
        public const string TagDesativarFormatacaoCodeBar128 = "</code128>";
        public const string TagAtivarFormatacaoChaveAcessoSAT = "<chavesat>";
        public const string TagDesativarFormatacaoChaveAcessoSAT = "</chavesat>";
        public const string TagAtivarFormatacaoExpandido = "<e>";
        public const string TagDesativarFormatacaoExpandido = "</e>";
        public const string TagAtivarFormatacaoItalico = "<i>";
        public const string TagDesativarFormatacaoItalico = "</i>";
        public const string TagAtivarFormatacaoSublinhado = "<s>";
        public const string TagDesativarFormatacaoSublinhado = "</s>";
        public const string TagAtivarImpressaoLogotipo = "<logo>";
        public const string TagDesativarImpressaoLogotipo = "</logo>";
        public const string TagAtivarImpressaoImagem = "<img>";
        public const string TagDesativarImpressaoImagem = "</img>";
        public const string TagAtivarSaltoLinhas = "<sl>";
        public const string TagDesativarSaltoLinhas = "</sl>";
        public const string TagAcionarGuilhotinaCorteParcial = "<gui>";
        public const string TagAcionarGuilhotinaCorteTotal = "<gut>";
        public const string TagQuebraLinha = "<br>";

        public static string CentralizarTexto(this string texto, int numeroColunas)
        {
            texto = (texto ?? string.Empty).Trim();
            if (texto.Length >= numeroColunas)
                return texto;
            // The text is trimmed, then only left padding is added, half the spare columns rounded
            // down. "ABC" in 10 columns gives "   ABC", six characters long. Text already as wide
            // as the column count is returned whole, not cut.
            return texto.PadLeft(texto.Length + (numeroColunas - texto.Length) / 2);
        }

        /// <summary>
        /// Centraliza o texto na largura, preenchendo os dois lados com o caractere dado.
        /// </summary>
        public static string CentralizarTexto(this string texto, int numeroColunas, char caracterePreenchimento)
        {
            texto = texto ?? string.Empty;
            if (texto.Length >= numeroColunas)
                return texto;
            // The text is not trimmed here. "ABC" in 10 columns with '-' becomes "---ABC" and then
            // "---ABC----", so an odd spare column goes to the right.
            return texto.PadLeft(texto.Length + (numeroColunas - texto.Length) / 2, caracterePreenchimento).PadRight(numeroColunas, caracterePreenchimento);
        }

        public static Bitmap GerarQRCode(string conteudo)
        {
            return new QRCodeEncoder().Encode(conteudo);
        }

        public static BitmapSource GerarBarCode(string conteudo, BarcodeFormat formato, int largura, int altura)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // The System.Drawing image is saved as PNG bytes and reloaded as a WPF
                // BitmapSource. Disposing the MemoryStream afterwards is fine, because ToArray
                // hands over a copy of the bytes.
                new BarcodeEncoder().Encode(formato, conteudo, largura, altura).Save(ms, ImageFormat.Png);
                return ConvertBytesToBitmapSource(ms.ToArray());
            }
        }

        public static BitmapSource ConvertBytesToBitmapSource(byte[] imagem)
        {
            if (imagem.IsNullOrEmpty())
                return null;
            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad makes EndInit read the whole stream at once, so the image no longer depends
            // on the stream. Null or empty input returns null before this point.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = new MemoryStream(imagem);
            bitmap.EndInit();
            return bitmap;
        }

        #endregion
    }
}
