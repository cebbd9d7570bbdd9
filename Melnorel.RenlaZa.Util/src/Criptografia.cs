/*
 * Encrypts and decrypts byte arrays and strings with Blowfish in CBC mode through BouncyCastle,
 * using zero-byte padding and a fixed eight-byte vector filled in the constructor, and declares
 * two entry points into the native DLLCrypto.dll. The byte[] methods do the cipher work with up to
 * three attempts, logging each failure and rethrowing the last. The string methods convert with
 * Encoding.Default around them. The Criptografar_e_Confirmar overloads decrypt their own output
 * and compare it with the input over up to three rounds, throwing CryptoException when no round
 * matches a non-blank value.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Modes;

namespace Melnorel.RenlaZa
{
    public class Criptografia
    {
        /// <summary>
        /// Native entry point that takes the text as an ANSI BSTR and returns a raw pointer the
        /// caller must marshal itself. It is static and shares its name with the instance
        /// overloads, which differ by parameter list, so a call with a single string argument binds
        /// here.
        /// </summary>
        [DllImport("DLLCrypto.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, EntryPoint = "Criptografar")]
        public static extern IntPtr Criptografar([MarshalAs(UnmanagedType.AnsiBStr)] string str);

        [DllImport("DLLCrypto.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, EntryPoint = "Descriptografar")]
        public static extern IntPtr Descriptografar([MarshalAs(UnmanagedType.AnsiBStr)] string str);
		
		/// <summary>
		/// Vector used by every encrypt and decrypt call; CbcBlockCipher requires it to be exactly
		/// one 8-byte Blowfish block, and both directions must use the same bytes.
		/// </summary>
		byte[] vetorInicializacao = new byte[8];
		
        public Criptografia()
        {
            // All bytes 255 and identical for every instance, so ciphertext from one instance
            // decrypts with another holding the same key.
            for (int x = 0; x < vetorInicializacao.Length; x++)
                vetorInicializacao[x] = 255;
        }

        public string ASCIItoHEX(string value)
        {
            return Util.ASCIItoHEX(value);
        }

        public string HEXtoASCII(string value)
        {
            return Util.HEXtoASCII(value);
        }

        /// <summary>
        /// The condition (bErro &amp;&amp; i &lt; 3) ends the loop at the first success or after
        /// the third failure, and the check after the loop rethrows the last exception. Example:
        /// two failures then a success give two log lines and a normal return with destino set.
        /// </summary>
        public void Criptografar(byte[] chave, byte[] origem, out byte[] destino)
        {
            int i = 0;
            bool bErro = false;
            Exception _excErro = null;
            // Assigned before the loop so the out parameter is definitely assigned even when every
            // attempt throws.
            destino = null;

            do
            {
                i++;
                bErro = false;

                //Criptografar cria buffer bloco cifrador de blocos em 8bytes;Blowfish e lPadding zero
                try
                {
                    // ZeroBytePadding fills with zero bytes up to a multiple of 8 (10 bytes in, 16
                    // bytes out) and on decryption drops every trailing zero byte, including any
                    // that belonged to the data.
                    PaddedBufferedBlockCipher _pbcipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new BlowfishEngine()), new ZeroBytePadding());
                    // resultado em Bytes;

                    Org.BouncyCastle.Crypto.Parameters.KeyParameter _cipherKey = new KeyParameter(chave);
                    Org.BouncyCastle.Crypto.ICipherParameters _cipherParams = new ParametersWithIV(_cipherKey, vetorInicializacao);
                    _pbcipher.Init(true, _cipherParams);
                    destino = _pbcipher.DoFinal(origem);
                }
                catch (Exception exc)
                {
                    _excErro = exc;
                    bErro = true;
                    Util.GerarLog(TiposLog.Geral, "ERRO CRIPTOGRAFIA (TENTATIVA " + i.ToString() + ") : " + Util.GetExceptionDetails(_excErro));
                }
            }
            while (bErro && i < 3);

            if (bErro)
                throw _excErro;
        }

        /// <summary>
        /// Single pass in either direction, chosen by criptografar, with no retries or logging. The
        /// padding-less PaddedBufferedBlockCipher constructor means PKCS#7 padding in BouncyCastle,
        /// so results differ from Criptografar for the same key and text: 8 bytes in give 16 bytes
        /// out, the last block being all padding.
        /// </summary>
        public string testeCriptoPFWin(byte[] chave, string origemStr, Boolean criptografar)
        {
            byte[] origem = Encoding.Default.GetBytes(origemStr);
            byte[] destino;

            // Define o algoritmo de criptografia 
            IBlockCipher cipher = new BlowfishEngine();
            // Algoritmo em modo CBC 
            CbcBlockCipher cbc = new CbcBlockCipher(cipher);

            // Preenche o texto para que se 
            // tenha um bloco de 64 bits de tamanho 
            PaddedBufferedBlockCipher pbcipher = new PaddedBufferedBlockCipher(cbc);

            // Define a chave e o vetor de inicialização 
            KeyParameter cipherKey = new KeyParameter(chave);
            ICipherParameters cipherParams = new ParametersWithIV(cipherKey, vetorInicializacao);

            // Define o tipo de operação 
            pbcipher.Init(criptografar, cipherParams);

            // Guarda o tamanho do bloco 
            int blockSize = pbcipher.GetBlockSize();

            // Transforma o texto 
            destino = pbcipher.DoFinal(origem);

            string oi = System.Text.Encoding.Default.GetString(destino);

            return oi;
        }

        /// <summary>
        /// Blank text returns an empty string without encrypting. Each round calls the byte[]
        /// overload, which retries three times itself, so a persistent failure means up to 9 cipher
        /// attempts and 12 log lines before the exception leaves.
        /// </summary>
        public string Criptografar(byte[] chave, string valor)
        {
            if (valor.IsNullOrTrimEmpty())
                return string.Empty;

            int i = 0;
            bool bErro = false;
            Exception _excErro = null;
            string sRetorno = null;

            do
            {
                i++;
                bErro = false;

                try
                {
                    byte[] origem = Encoding.Default.GetBytes(valor);
                    byte[] destino;
                    Criptografar(chave, origem, out destino);
                    sRetorno = Encoding.Default.GetString(destino);
                }
                catch (Exception exc)
                {
                    _excErro = exc;
                    bErro = true;
                    Util.GerarLog(TiposLog.Geral, "ERRO CRIPTOGRAFIA (TENTATIVA " + i.ToString() + ") : " + Util.GetExceptionDetails(_excErro));
                    // continue in a do-while jumps to the loop condition, which is true while
                    // fewer than three rounds have failed, so the next round starts; a success
                    // returns directly below.
                    continue;
                }

                return sRetorno;
            }
            while (bErro && i < 3);

            if (bErro)
                throw _excErro;

            return null;
        }

        /// <summary>
        /// Up to three rounds of encrypt, decrypt and compare. Encryption failures are not caught
        /// and end the method; decryption failures and mismatches start another round. A
        /// whitespace-only value such as "  " encrypts and decrypts to "", never matches, runs all
        /// three rounds, and returns "" without an exception because of the blank check below.
        /// </summary>
        public string Criptografar_e_Confirmar(byte[] chave, string valor)
        {
            string retorno = string.Empty;
            bool deuCerto = false;

            int tentativa = 0;
            do
            {
                tentativa++;
                string conferido = string.Empty;
                bool deuErro = false;
                retorno = this.Criptografar(chave, valor);
                try
                {
                    conferido = this.Descriptografar(chave, retorno);
                } catch (Exception ex)
                {
                    deuErro = true;
                    Util.GerarLog(TiposLog.Geral, "ERRO na descriptografia (Criptografar_e_Confirmar (string)): " + Util.GetExceptionDetails(ex) + "\r\nTentativa: " + tentativa);
                }
                if (!deuErro)
                {
                    deuCerto = (conferido == valor);
                    // On a mismatch the decrypted text itself goes into the log, not only its
                    // length.
                    if (!deuCerto)
                        Util.GerarLog(TiposLog.Geral, "ERRO na validação da criptografia! Criptografia gerada: " + conferido + "\r\nTentativa: " + tentativa);
                }
            } while (!deuCerto && tentativa < 3);

            if (!deuCerto && !valor.IsNullOrTrimEmpty())
                throw new CryptoException("Falha na validação da criptografia após " + tentativa + " tentativas.");

            return retorno;
        }

        /// <summary>
        /// Same cycle for raw bytes, but here a value that fails all three rounds always raises
        /// CryptoException, blank or not; encryption failures propagate from Criptografar without
        /// counting as a round.
        /// </summary>
        public byte[] Criptografar_e_Confirmar(byte[] chave, byte[] valor)
        {
            byte[] retorno = null;
            bool deuCerto = false;

            int tentativa = 0;
            do
            {
                tentativa++;
                bool deuErro = false;
                this.Criptografar(chave, valor, out retorno);
                byte[] conferido = null;
                try
                {
                    this.Descriptografar(chave, retorno, out conferido);
                }
                catch (Exception ex)
                {
                    deuErro = true;
                    Util.GerarLog(TiposLog.Geral, "ERRO na descriptografia (Criptografar_e_Confirmar (byte[])): " + Util.GetExceptionDetails(ex) + "\r\nTentativa: " + tentativa);
                }
                if (!deuErro)
                {
                    deuCerto = Util.ByteArraysEqual(conferido, valor, true);
                    if (!deuCerto)
                        Util.GerarLog(TiposLog.Geral, string.Format("ERRO de criptografia! Valor original contém {0} bytes e valor descriptografado contém {1} bytes (tentativa {2})", (valor.IsNullOrEmpty() ? 0 : valor.Length), (conferido.IsNullOrEmpty() ? 0 : conferido.Length), tentativa));
                }
            } while (!deuCerto && tentativa < 3);

            if (!deuCerto)
                throw new CryptoException("Falha na validação da criptografia após " + tentativa + " tentativas.");

            return retorno;
        }

        /// <summary>
        /// Same structure as the byte[] Criptografar with Init(false). A ciphertext whose length is
        /// not a multiple of 8 makes DoFinal throw on every attempt, so three log lines precede the
        /// rethrow.
        /// </summary>
        public void Descriptografar(byte[] chave, byte[] origem, out byte[] destino)
        {
            int i = 0;
            bool bErro = false;
            Exception _excErro = null;
            destino = null;

            do
            {
                i++;
                bErro = false;

                //Descriptografar cria buffer bloco cifrador de blocos em 8bytes;Blowfish e lPadding zero
                try
                {
                    PaddedBufferedBlockCipher _pbcipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new BlowfishEngine()), new ZeroBytePadding());
                    // resultado em Bytes;

                    Org.BouncyCastle.Crypto.Parameters.KeyParameter _cipherKey = new KeyParameter(chave);
                    Org.BouncyCastle.Crypto.ICipherParameters _cipherParams = new ParametersWithIV(_cipherKey, vetorInicializacao);
                    _pbcipher.Init(false, _cipherParams);
                    destino = _pbcipher.DoFinal(origem);
                }
                catch (Exception exc)
                {
                    _excErro = exc;
                    bErro = true;
                    Util.GerarLog(TiposLog.Geral, "ERRO DESCRIPTOGRAFIA (TENTATIVA " + i.ToString() + ") : " + Util.GetExceptionDetails(_excErro));
                }
            }
            while (bErro && i < 3);

            if (bErro)
                throw _excErro;
        }

        /// <summary>
        /// The input must be exactly the Encoding.Default text Criptografar produced; blank input
        /// returns an empty string. Up to three rounds run over the byte[] overload, each with its
        /// own three attempts.
        /// </summary>
        public string Descriptografar(byte[] chave, string valor)
        {
            if (valor.IsNullOrTrimEmpty())
                return string.Empty;

            //Descriptografar cria buffer bloco cifrador de blocos em 8bytes;Blowfish e lPadding zero
            int i = 0;
            bool bErro = false;
            Exception _excErro = null;
            string sRetorno = null;
            byte[] destino;

            do
            {
                i++;
                bErro = false;

                try
                {
                    byte[] origem = Encoding.Default.GetBytes(valor);
                    Descriptografar(chave, origem, out destino);
                    sRetorno = Encoding.Default.GetString(destino);
                }
                catch (Exception exc)
                {
                    _excErro = exc;
                    bErro = true;
                    Util.GerarLog(TiposLog.Geral, "ERRO DESCRIPTOGRAFIA (TENTATIVA " + i.ToString() + ") : " + Util.GetExceptionDetails(_excErro));
                    continue;
                }

                return sRetorno;
            }
            while (bErro && i < 3);

            if (bErro)
                throw _excErro;

            return null;
        }
    }
}
