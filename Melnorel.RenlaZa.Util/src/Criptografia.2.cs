/*
 * Encrypts and decrypts byte arrays and strings with Blowfish in CBC mode through BouncyCastle,
 * using zero-byte padding and a fixed eight-byte initialization vector set up in the constructor.
 * The byte[] overloads do the cipher work, each trying up to three times, logging every failed
 * attempt and rethrowing after the third. The string overloads convert text to bytes with
 * Encoding.Default, call the byte[] overloads, and convert the result back with the same encoding.
 * The Criptografar_e_Confirmar overloads encrypt, decrypt their own output and compare it with the
 * input, repeating that round up to three times until the two match.
 */
using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace Melnorel.RenlaZa
{
    public class Criptografia
    {
        /// <summary>
        /// Vector shared by every encrypt and decrypt call of the instance; CBC needs it to be
        /// exactly one 8-byte Blowfish block, and both directions must use the same bytes for a
        /// ciphertext to decrypt.
        /// </summary>
        private byte[] vetorInicializacao = new byte[8];
        // ------------------------------------------------------------------

        public Criptografia()
        {
            //preenchendo o vetor de inicializacao com 255
            for (int i = 0; i < this.vetorInicializacao.Length; i++)
            {
                // Every byte is 255, so all instances hold the same vector and a value encrypted
                // by one instance decrypts with any other given the same key.
                this.vetorInicializacao[i] = 255;
            }
        }

        public string ASCIItoHEX(string value)
        { return Util.ASCIItoHEX(value); }

        public string HEXtoASCII(string value)
        { return Util.HEXtoASCII(value); }

        /// <summary>
        /// Each attempt builds a new cipher, so nothing from a failed try carries over.
        /// ZeroBytePadding fills the input with zero bytes up to a multiple of 8 (10 bytes in, 16
        /// bytes out), and decrypting drops every trailing zero byte again, including any that were
        /// part of the original data.
        /// </summary>
        public void Criptografar(byte[] chave, byte[] origem, out byte[] destino)
        {
            // Attempt counter: the loop returns on the first success and rethrows the last
            // exception once the third attempt has failed, so a persistent failure leaves three
            // log lines before the exception reaches the caller.
            int tentativa = 0;
            do
            {
                tentativa++;
                bool erro = false;
                // Assigned first so the out parameter is definitely assigned on every path, as C#
                // requires; it stays null until DoFinal succeeds.
                destino = null;
                Exception exc = null;
                try
                {
                    var cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new BlowfishEngine()), new ZeroBytePadding());
                    ICipherParameters cipherParams = new ParametersWithIV(new KeyParameter(chave), this.vetorInicializacao);
                    cipher.Init(true, cipherParams);
                    destino = cipher.DoFinal(origem);
                }
                catch (Exception erroCript)
                {
                    exc = erroCript;
                    erro = true;
                    Util.GerarLog(TiposLog.Geral, "ERRO CRIPTOGRAFIA (TENTATIVA " + tentativa.ToString() + ") : " + Util.GetExceptionDetails(exc));
                }

                if (!erro)
                { return; }
                if (tentativa >= 3)
                { throw exc; }

            } while (true);
        }

        /// <summary>
        /// One encrypt or decrypt pass over a string, chosen by criptografar, with no retries and
        /// no logging.
        /// </summary>
        public string testeCriptoPFWin(byte[] chave, string origemStr, bool criptografar)
        {
            byte[] origem;
            byte[] destino;

            origem = System.Text.Encoding.Default.GetBytes(origemStr);

            // Without a padding argument BouncyCastle uses PKCS#7 padding, so output here differs
            // from Criptografar for the same key and text: 8 bytes in give 16 bytes out, the last
            // block being all padding.
            var cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new BlowfishEngine()));
            ICipherParameters cipherParams = new ParametersWithIV(new KeyParameter(chave), this.vetorInicializacao);
            cipher.Init(criptografar, cipherParams);
            int outputSize = cipher.GetBlockSize();
            destino = cipher.DoFinal(origem);

            return System.Text.Encoding.Default.GetString(destino);
        }

        /// <summary>
        /// Blank or whitespace-only text returns an empty string without touching the cipher. Each
        /// round calls the byte[] overload, which has its own three attempts, so a persistent
        /// failure runs the cipher up to 9 times and writes 12 log lines (3 inner plus 1 outer per
        /// round) before the exception escapes.
        /// </summary>
        public string Criptografar(byte[] chave, string valor)
        {
            if (valor.IsNullOrTrimEmpty())
            { return string.Empty; }
            else
            {
                int tentativa = 0;
                do
                {
                    tentativa++;
                    bool erro = false;
                    Exception exc = null;
                    try
                    {
                        byte[] origem = System.Text.Encoding.Default.GetBytes(valor);
                        byte[] destino;
                        Criptografar(chave, origem, out destino);
                        return System.Text.Encoding.Default.GetString(destino);
                        
                    }
                    catch (Exception erroCript)
                    {
                        exc = erroCript;
                        erro = true;
                        Util.GerarLog(TiposLog.Geral, "ERRO CRIPTOGRAFIA (TENTATIVA " + tentativa.ToString() + ") : " + Util.GetExceptionDetails(exc));
                    }

                    if (!erro)
                    { break; }
                    if (tentativa >= 3)
                    { throw exc; }

                } while (true);

                return null;
            }
        }

        //retornar a criptografia com a confirmacao dela
        public string Criptografar_e_Confirmar(byte[] chave, string valor)
        {
            // Up to three rounds of encrypt, decrypt and compare. Exceptions from Criptografar are
            // not caught here and leave at once; only decryption errors and mismatches start
            // another round. Example: "  " encrypts and decrypts to "", which never equals "  ",
            // so all three rounds run and the blank check below returns "" without throwing; ""
            // matches in the first round.
            string valorCriptografado = string.Empty;
            bool confirmado = false;
            int tentativa = 0;

            do
            {
                tentativa++;
                string valorDescriptografado = string.Empty;
                bool descriptografouErro = false;

                valorCriptografado = Criptografar(chave, valor);

                try
                { valorDescriptografado = Descriptografar(chave, valorCriptografado); }
                catch (Exception erroDescript)
                {
                    descriptografouErro = true;
                    Util.GerarLog(TiposLog.Geral, "ERRO na descriptografia (Criptografar_e_Confirmar (string)): " + Util.GetExceptionDetails(erroDescript) + "\r\nTentativa: " + tentativa);
                }
                if (!descriptografouErro)
                {
                    confirmado = (valorDescriptografado == valor);
                    if (!confirmado)
                    { Util.GerarLog(TiposLog.Geral, "ERRO na validação da criptografia! Criptografia gerada com " + (valorDescriptografado == null ? 0 : valorDescriptografado.Length) + " caracteres\r\nTentativa: " + tentativa); }
                }

            } while (!confirmado && tentativa < 3);

            // Only a non-blank value that failed all three rounds raises
            // InvalidOperationException.
            if (!confirmado && !valor.IsNullOrTrimEmpty())
            { throw new InvalidOperationException("Não foi possível confirmar a criptografia após " + tentativa + " tentativas."); }

            return valorCriptografado;
        }

        //retornar a criptografia com a confirmacao dela
        public byte[] Criptografar_e_Confirmar(byte[] chave, byte[] valor)
        {
            // Same three-round cycle for raw bytes, with encryption errors propagating at once.
            // After three unconfirmed rounds it returns the last ciphertext without throwing, so a
            // failed confirmation shows only in the log.
            byte[] valorCriptografado = null;
            bool confirmado = false;
            int tentativa = 0;

            do
            {
                tentativa++;
                bool descriptografouErro = false;

                Criptografar(chave, valor, out valorCriptografado);

                byte[] valorDescriptografado = null;
                try
                { Descriptografar(chave, valorCriptografado, out valorDescriptografado); }
                catch (Exception erroDescript)
                {
                    descriptografouErro = true;
                    Util.GerarLog(TiposLog.Geral, "ERRO na descriptografia (Criptografar_e_Confirmar (byte[])): " + Util.GetExceptionDetails(erroDescript) + "\r\nTentativa: " + tentativa);
                }
                if (!descriptografouErro)
                {
                    confirmado = Util.ByteArraysEqual(valorDescriptografado, valor, true);
                    if (!confirmado)
                    { Util.GerarLog(TiposLog.Geral, string.Format("ERRO de criptografia! Valor original contém {0} bytes e valor descriptografado contém {1} bytes (tentativa {2})", (valor.IsNullOrEmpty() ? 0 : valor.Length), (valorDescriptografado.IsNullOrEmpty() ? 0 : valorDescriptografado.Length), tentativa)); }
                }

            } while (!confirmado && tentativa < 3);

            return valorCriptografado;
        }

        /// <summary>
        /// Mirror of the byte[] Criptografar with Init(false): same cipher, vector and
        /// three-attempt retry. A ciphertext whose length is not a multiple of 8 makes DoFinal
        /// throw on every attempt.
        /// </summary>
        public void Descriptografar(byte[] chave, byte[] origem, out byte[] destino)
        {
            int tentativa = 0;
            do
            {
                tentativa++;
                bool erro = false;
                destino = null;
                Exception exc = null;
                try
                {
                    var cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new BlowfishEngine()), new ZeroBytePadding());
                    ICipherParameters cipherParams = new ParametersWithIV(new KeyParameter(chave), this.vetorInicializacao);
                    cipher.Init(false, cipherParams);
                    destino = cipher.DoFinal(origem);
                }
                catch (Exception erroDescript)
                {
                    exc = erroDescript;
                    erro = true;
                    Util.GerarLog(TiposLog.Geral, "ERRO DESCRIPTOGRAFIA (TENTATIVA " + tentativa.ToString() + ") : " + Util.GetExceptionDetails(exc));
                }

                if (!erro)
                { return; }
                if (tentativa >= 3)
                { throw exc; }

            } while (true);
        }

        /// <summary>
        /// The text must be exactly the string Criptografar returned, since it is turned back into
        /// bytes with Encoding.Default; blank input returns an empty string, and as in Criptografar
        /// a persistent failure can run the cipher up to 9 times before the exception escapes.
        /// </summary>
        public string Descriptografar(byte[] chave, string valor)
        {
            if (valor.IsNullOrTrimEmpty())
            { return string.Empty; }
            else
            {
                int tentativa = 0;
                do
                {
                    tentativa++;
                    bool erro = false;
                    Exception exc = null;
                    try
                    {
                        byte[] origem = System.Text.Encoding.Default.GetBytes(valor);
                        byte[] destino;
                        Descriptografar(chave, origem, out destino);
                        return System.Text.Encoding.Default.GetString(destino);
                    }
                    catch (Exception erroDescript)
                    {
                        exc = erroDescript;
                        erro = true;
                        Util.GerarLog(TiposLog.Geral, "ERRO DESCRIPTOGRAFIA (TENTATIVA " + tentativa.ToString() + ") : " + Util.GetExceptionDetails(exc));
                    }

                    if (!erro)
                    { break; }
                    if (tentativa >= 3)
                    { throw exc; }

                } while (true);

                return null;
            }
        }
    }
}
