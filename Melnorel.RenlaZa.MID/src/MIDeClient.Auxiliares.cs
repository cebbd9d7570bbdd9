/*
 * Builds pipe-separated reply lines from a dynamic fiscal coupon sale or cancellation response,
 * logs communication errors, and handles Base64 gzip payloads. The result builder picks a
 * twelve-field line for a successful coupon and a six-field line otherwise. For the long form it
 * calls descompactar on the compressed XML and ajustarEncoding on xMotivo. compactarJson produces
 * the same Base64 gzip form that descompactar reads back.
 */
using System;

namespace Melnorel.RenlaZa.MID
{
    public static partial class MIDeClient
    {       
        #region Private Methods

        private static string montarRetornoVendaCancelamentoSAT(string protocolo, dynamic response)
        {
            string cStat = response.cStat;
            string chNFe = response.chNFe;

            // The long form is used only when chNFe has non-blank text and cStat parses to 6000 or
            // 7000; any other status gets the short form.
            if (!Util.IsNullOrTrimEmpty(chNFe) && (Util.ToInt32(cStat) == 6000 || Util.ToInt32(cStat) == 7000))
            {
                string xUrlDanfe = response.xUrlDanfe;
                string[] chaveRodape = xUrlDanfe.Split('|');
                string chBarra = string.Empty;
                string nSAT = string.Empty;
                // With fewer than five fields, chBarra and nSAT stay empty; for "a|b|c|D|E" they
                // become "D" and "E".
                if (chaveRodape.Length >= 5)
                {
                    chBarra = chaveRodape[3];
                    nSAT = chaveRodape[4];
                }

                string xmlCompactado = response.XmlCompactado;
                xmlCompactado = descompactar(xmlCompactado);

                // The key field gets a "CFe" prefix only when it lacks one, so "123" becomes
                // "CFe123" and "CFe123" is kept.
                return string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}|{11}",
                    protocolo, cStat, response.CCCC, ajustarEncoding((string)response.xMotivo), response.cod, response.mensagemSEFAZ, xmlCompactado, response.dhRetorno, (chNFe.StartsWith("CFe") ? chNFe : "CFe" + chNFe), response.valorTotalCFe, chBarra, nSAT);
            }
            else
            {
                return string.Format("{0}|{1}|{2}|{3}|{4}|{5}",
                    protocolo, response.cStat, response.CCCC, ajustarEncoding((string)response.xMotivo), response.cod, response.mensagemSEFAZ);
            }
        }

        private static string tratarExcecao(Exception ex, TiposLog tipoLog)
        {
            Util.GerarLog(tipoLog, "Erro na comunicação com o MID-e Client: " + Util.GetExceptionDetails(ex));
            // The log gets the plain details, while the caller gets the string built with the true
            // flag.
            return Util.GetExceptionDetails(ex, true);
        }

        private static string ajustarEncoding(string texto)
        {
            // Hands code page 1252 and UTF-8 to Util.ToEncoding as the two encodings for the
            // conversion.
            return Util.ToEncoding(texto, System.Text.Encoding.GetEncoding(1252), System.Text.Encoding.UTF8);
        }

        private static string descompactar(string compressedText)
        {
            // Blank input yields an empty string; text that is not valid Base64 makes
            // FromBase64String throw.
            if (Util.IsNullOrTrimEmpty(compressedText))
                return string.Empty;

            byte[] gZipBuffer = Convert.FromBase64String(compressedText);
            byte[] decompressedBytes;

            using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(gZipBuffer))
            {
                using (System.IO.Compression.GZipStream gZipStream = new System.IO.Compression.GZipStream(memoryStream, System.IO.Compression.CompressionMode.Decompress))
                using (System.IO.MemoryStream outputStream = new System.IO.MemoryStream())
                {
                    gZipStream.CopyTo(outputStream);
                    decompressedBytes = outputStream.ToArray();
                }
            }
            // Trailing null characters left in the decoded text are trimmed off.
            return System.Text.Encoding.UTF8.GetString(decompressedBytes).TrimEnd('\0');
        }

        private static string compactarJson(string json)
        {
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(json);
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            // The final true keeps ms open, so disposing the gzip stream writes its closing bytes
            // without closing ms before ToArray reads it.
            using (System.IO.Compression.GZipStream zip = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Compress, true))
            {
                zip.Write(buffer, 0, buffer.Length);
            }

            byte[] dadosDescompactados = ms.ToArray();

            return Convert.ToBase64String(dadosDescompactados);
        }
        #endregion
    }
}
