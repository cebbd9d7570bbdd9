/*
 * Static, stateless helpers shared across the system: a blocking wait split into short sleeps,
 * extension methods that join an exception's message chain, an MD5 hex digest of a file that falls
 * back to hashing a temporary copy, JSON deserialization, a reader for key/value settings lines,
 * accent stripping, quoting, trimmed truncation and integer parsing that never throws. LerCFG
 * relies on RemoverAcentos and IsNullOrTrimEmpty so that keys match regardless of case, accents
 * and surrounding spaces.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Beltaro.PostoFacil.Servicos
{
  public static class Comum
  {
    /// <summary>
    /// Blocks the calling thread for milisegundos + segundos*1000 + minutos*60000 ms; for example
    /// (1, 2, 50) gives 62050 ms, slept as 620 slices of 100 ms and then one of 50. A zero or
    /// negative total skips the loop.
    /// </summary>
    public static void AguardarSemTravarSistema(int minutos, int segundos = 0, int milisegundos = 0)
    {
      //Converter minutos e segundos em milisegundos
      milisegundos += segundos * 1000 + minutos * 60000;

      //Loop para suspender em pequenas quantidades
      int x = 0;
      int paginaMilisegundos = 100;
      while (x < milisegundos)
      {
        int espera = paginaMilisegundos;
        // Shortens the final slice so the total is not overshot, so 250 ms is slept as 100, 100
        // and 50.
        if (milisegundos - x < paginaMilisegundos) espera = milisegundos - x;
        Thread.Sleep(espera);
        x += espera;
      }
    }

    public static string GetExceptionDetails(this Exception ex)
    {
      return ex.GetExceptionDetails(false);
    }
    
    /// <summary>
    /// Builds "outer &gt;&gt; inner &gt;&gt; innermost" by walking InnerException. Any exception
    /// raised while doing so is turned into a message string instead of being thrown.
    /// </summary>
    public static string GetExceptionDetails(this Exception ex, bool somenteultima)
    {
      try
      {
        string a = ex.Message;
        while (ex.InnerException != null)
        {
          a = $"{a } >> {ex.InnerException.Message }";
          ex = ex.InnerException;
        }

        // After the loop, ex is the deepest exception, so this replaces the joined text with only
        // that message.
        if (somenteultima) a = ex.Message;

        return a;
      }
      catch (Exception ex2)
      {
        return $"Erro obtendo detalhes da mensagem de erro: { ex2.Message ?? string.Empty}";
      }
    }
    
    /// <summary>
    /// Returns 32 lowercase hex characters, or the fixed text "Erro calculando o MD5" on any
    /// failure, so callers must compare against that text rather than catch an exception.
    /// </summary>
    public static string GerarMD5HashDeArquivo(string fileName)
    {
      FileStream fileStream = null;
      string fileloaded = fileName;

      try
      {
        bool dele = false;
        string strsec = fileName + "_2";
        bool erro = false;

        //Se o arquivo estiver em uso, copia o arquivo
        try
        {
          fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
        }
        catch (Exception)
        {
          erro = true;
        }

        // When the read-only open fails, the file is copied to fileName + "_2", and that copy is
        // hashed and then deleted.
        if (erro)
        {
          File.Copy(fileName, strsec, true);
          dele = true;
          fileName = strsec;
          fileStream = new FileStream(fileName, FileMode.Open);
        }

        MD5 md5 = new MD5CryptoServiceProvider();
        byte[] retVal = md5.ComputeHash(fileStream);
        fileStream.Close();

        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < retVal.Length; i++)
        {
          // "x2" writes each byte as two lowercase hex digits, so the 16-byte digest becomes 32
          // characters.
          sb.Append(retVal[i].ToString("x2"));
        }

        if (dele)
        {
          try
          {
            // A failed delete is ignored so that the computed hash is still returned.
            File.Delete(strsec);
          }
          catch (Exception) 
          { 
          }
        }

        return sb.ToString();
      }
      catch (Exception)
      {
        if (fileStream != null) fileStream.Close();
        return "Erro calculando o MD5";
      }
    }
    
    /// <summary>
    /// Null or empty input yields default(T), which is null for reference types, without calling
    /// Json.NET.
    /// </summary>
    public static T DeserializarJson<T>(string json)
    {
      if (json == null || json.Length <= 0) return default(T);
      return JsonConvert.DeserializeObject<T>(json);
    }

    /// <summary>
    /// A missing file gives an empty string, the same result as a missing key. CRLF is turned into
    /// LF and stray CRs are dropped before the text is split into lines.
    /// </summary>
    public static string LerCFG(string arq, string param)
    {
      if (!File.Exists(arq)) return String.Empty;

      string arquivo = File.ReadAllText(arq, Encoding.UTF8);
      arquivo = arquivo.Replace("\r\n", "\n").Replace("\r", "");
      string[] linhas = arquivo.Split('\n');
      
      return LerCFG(linhas, param);
    }

    /// <summary>
    /// The key is trimmed, lowercased and stripped of accents and quotes, then tested as a prefix
    /// of each line normalised the same way. Only the first match counts, so "porta" also matches
    /// an earlier "portaweb=1" line.
    /// </summary>
    public static string LerCFG(string[] linhas, string param)
    {
      param = param.Trim().ToLower().RemoverAcentos();

      string valor = String.Empty;
      foreach (string lin in linhas)
      {
        if (lin.Trim().ToLower().RemoverAcentos().StartsWith(param))
        {
          // Separators are tried in the order "<=>", "=", ":", and a split counts only if it
          // yields exactly two parts, so "pasta=C:\x" gives "C:\x". The value keeps its spaces
          // and case, so "host: srv" gives " srv".
          string[] aux = lin.Split(new string[] { "<=>" }, StringSplitOptions.None);
          if (aux.Length != 2) aux = lin.Split('=');
          if (aux.Length != 2) aux = lin.Split(':');

          if (aux.Length == 2) valor = aux[1];

          break;
        }
      }

      return valor;
    }

    public static string RemoverAcentos(this string texto)
    {
      return texto.RemoverAcentos(false);
    }

    /// <summary>
    /// Replaces accented vowels and Ç/ç with plain letters, and also ª with a and º with o. Unless
    /// manterAspas is set, single and double quotes are removed. Null or whitespace-only input is
    /// returned unchanged.
    /// </summary>
    public static string RemoverAcentos(this string texto, bool manterAspas)
    {
      if (texto.IsNullOrTrimEmpty()) return texto;

      texto = Regex.Replace(texto, "[ÁÀÂÃÄ]", "A");
      texto = Regex.Replace(texto, "[áàâãªä]", "a");
      texto = Regex.Replace(texto, "[ÉÈÊË]", "E");
      texto = Regex.Replace(texto, "[éèêë]", "e");
      texto = Regex.Replace(texto, "[ÍÎÌÏ]", "I");
      texto = Regex.Replace(texto, "[íîìï]", "i");
      texto = Regex.Replace(texto, "[ÓÒÔÕÖ]", "O");
      texto = Regex.Replace(texto, "[óòôõºö]", "o");
      texto = Regex.Replace(texto, "[ÚÙÛÜ]", "U");
      texto = Regex.Replace(texto, "[úùûü]", "u");
      texto = Regex.Replace(texto, "[Ç]", "C");
      texto = Regex.Replace(texto, "[ç]", "c");
      if (!manterAspas)
      {
        texto = texto.Replace("'", "");
        texto = texto.Replace("\"", "");
      }

      return texto;
    }

    /// <summary>
    /// True for null, empty or all-whitespace strings.
    /// </summary>
    public static bool IsNullOrTrimEmpty(this string value)
    {
      return (value == null || String.Empty.Equals(value.Trim()));
    }

    /// <summary>
    /// Null becomes the bare text NULL; any other value is wrapped in single quotes exactly as it
    /// is.
    /// </summary>
    public static string Quoted(this string value) 
    {
      if (value == null) return "NULL";
      return $"'{value}'";
    }

    public static string SubstringEx(this string value, int numberOfCharacters) 
    {
      return value.SubstringEx(numberOfCharacters, false);
    }

    /// <summary>
    /// Trims both ends, or only the end when trimEndOnly is set, before cutting. For "  abc  " with
    /// 2, the result is "ab", or "  " with trimEndOnly. Null stays null.
    /// </summary>
    public static string SubstringEx(this string value, int numberOfCharacters, bool trimEndOnly) 
    {
      if (value == null) return null;
      
      if(trimEndOnly) value = value.TrimEnd();
      else value = value.Trim();
      
      if (value.Length <= numberOfCharacters) return value;

      return value.Substring(0, numberOfCharacters);
    }

    public static short ToInt16(this string value)
    {
      return value.ToInt16(0);
    }

    /// <summary>
    /// Returns defaultValue for null, non-numeric or out-of-range text; for example, "40000"
    /// exceeds Int16.MaxValue and yields the default.
    /// </summary>
    public static short ToInt16(this string value, short defaultValue)
    {
      short resultado = defaultValue;
      // TryParse overwrites resultado with zero on failure, which is why defaultValue is returned
      // explicitly here.
      if (!Int16.TryParse(value, out resultado)) return defaultValue;

      return resultado;
    }
    public static int ToInt32(this string value)
    {
      return value.ToInt32(0);
    }

    /// <summary>
    /// Same rule as ToInt16, applied over the Int32 range.
    /// </summary>
    public static int ToInt32(this string value, int defaultValue)
    {
      int resultado = defaultValue;
      if (!Int32.TryParse(value, out resultado)) return defaultValue;

      return resultado;
    }

    public static long ToInt64(this string value)
    {
      return value.ToInt64(0);
    }

    /// <summary>
    /// Same rule as ToInt16, applied over the Int64 range.
    /// </summary>
    public static long ToInt64(this string value, long defaultValue)
    {
      long resultado = defaultValue;
      if (!Int64.TryParse(value, out resultado)) return defaultValue;

      return resultado;
    }
  }
}
