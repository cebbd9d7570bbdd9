/*
 * Fetches a configuration object from a CRM service, decodes it with a 256-bit-block Rijndael
 * scheme and caches it for up to a day. getConfigDataLake takes its address from CRMPond, decrypts
 * the reply's mensagem with keyCRM in URL mode and parses the JSON. encrypt256 and decrypt256
 * share one format: ciphertext, marker, then IV, all Base64 encoded.
 */
using System.Security.Cryptography.X509Certificates;
using System;
using System.Security.Cryptography;
using System.Text;

namespace Melnorel.RenlaZa.PDVQueueConsumer
{
	public class CRM
	{
		//RIJNDAEL
		public static string keyCRM = "<CRM_KEY_32_CHARS>";

		/// <summary>
		/// Prefers the configured UrlCRM; otherwise uses one of two fixed addresses.
		/// ModoDesenvolvimento picks the config query in both cases.
		/// </summary>
		private static string CRMPond
		{
			get
			{
				// The installation's CRM address (setting ServidorCRM.Url), when given, takes the place of the fixed ones.
				if (!Util.IsNullOrTrimEmpty(Parametros.UrlCRM))
					return Parametros.UrlCRM + (Parametros.ModoDesenvolvimento ? "?config=3" : "?config=2");
				if (Parametros.ModoDesenvolvimento)
					return "http://crm-hml.example/admin/GerenciaServicoLiberacao.php?config=3";
				else
					return "http://crm.example/admin/GerenciaServicoLiberacao.php?config=2";
			}
		}

		/// <summary>
		/// The key must encode to 32 bytes under Encoding.Default. A new IV is made on each call
		/// and appended after the marker so decrypt256 can read it back.
		/// </summary>
		public static string encrypt256(string text, string key, bool url = false)
		{
			RijndaelManaged aes = new RijndaelManaged();

			aes.KeySize = 256;
			aes.BlockSize = 256;
			aes.Padding = PaddingMode.Zeros;
			aes.Mode = CipherMode.CBC;

			aes.Key = Encoding.Default.GetBytes(key);

			aes.GenerateIV();
			string iv = "-[--IV-[-" + Encoding.Default.GetString(aes.IV);

			var encrypt = aes.CreateEncryptor(aes.Key, aes.IV);
			byte[] xBuff = Encoding.Default.GetBytes(text);
			string encriptar = Convert.ToBase64String(Encoding.Default.GetBytes(Encoding.Default.GetString(encrypt.TransformFinalBlock(xBuff, 0, xBuff.Length)) + iv));

			// decrypt256 turns '**' back into '+' when its url flag is set.
			if (url)
				return encriptar.Replace("+", "**");
			else

				return encriptar;
		}

		private static DateTime dataHoraUltimaConsultaURLsDataLake;
		private static DataLake dataLake;

		public static DataLake getConfigDataLake()
		{
			// Before any success the timestamp is DateTime.MinValue, so the span is huge and the
			// cache is skipped.
			double horasDesdeUltimaConsulta = DateTime.Now.Subtract(dataHoraUltimaConsultaURLsDataLake).TotalHours;
			if (horasDesdeUltimaConsulta > 0 && horasDesdeUltimaConsulta < 24 && dataLake != null)
				return dataLake;
			// Cleared so a failed fetch leaves no stale object for later calls.
			dataLake = null;
			try
			{
				CrmResponse r = HttpRequest.Get<CrmResponse>(CRMPond, TiposLog.ConsultaURLsDataLake, true, null, null);
				if (r != null && r.mensagem != null)
				{
					string decrip = decrypt256(r.mensagem, keyCRM, true);
					dataLake = Util.ToObjectFromJson<DataLake>(decrip);
					if (dataLake != null)
					{
						dataHoraUltimaConsultaURLsDataLake = DateTime.Now;
						return dataLake;
					}
				}
			}
			catch (Exception ex)
			{
				Util.GerarLog(TiposLog.ConsultaURLsDataLake, "Erro ao consultar URLs: " + ex.GetExceptionDetails());
			}

			return null;
		}

		public static string decrypt256(string text, string key, bool url = false)
		{
			if (url)
				text = text.Replace("**", "+");

			RijndaelManaged aes = new RijndaelManaged();

			aes.KeySize = 256;
			aes.BlockSize = 256;
			aes.Padding = PaddingMode.Zeros;
			aes.Mode = CipherMode.CBC;

			aes.Key = Encoding.Default.GetBytes(key);
			text = Encoding.Default.GetString(Convert.FromBase64String(text));

			string iv;
			iv = text;
			// The IV is the text after the first marker. Removing the marker and IV leaves the
			// ciphertext.
			iv = iv.Substring(iv.IndexOf("-[--IV-[-") + 9);
			text = text.Replace("-[--IV-[-" + iv, "");
			text = Convert.ToBase64String(Encoding.Default.GetBytes(text));

			aes.IV = Encoding.Default.GetBytes(@iv);

			var encrypt = aes.CreateDecryptor(aes.Key, aes.IV);
			byte[] xBuff = Convert.FromBase64String(text);
			return Encoding.Default.GetString(encrypt.TransformFinalBlock(xBuff, 0, xBuff.Length));
		}
	}

	public class CrmResponse
	{
		public string erro { get; set; }

		public string mensagem { get; set; }
	}
}
