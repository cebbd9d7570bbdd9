/*
 * Saves and loads a Data.InformacoesAplicativo object in a binary file in the executable's folder.
 * Writing compresses the object and then encrypts the bytes with a fixed key from Constantes.
 * Reading undoes these steps in reverse order, decrypting before decompressing, so both sides must
 * keep the same order and the same key.
 */
using System;
using System.IO;
using Melnorel.RenlaZa.Data;
using System.Diagnostics;
using Melnorel.RenlaZa.DAO;

namespace Melnorel.RenlaZa.Business
{
    public static class InformacoesAplicativo
    {
        #region "Variáveis estáticas privadas"
        /// <summary>
        /// The path is fixed once, when the class is first used.
        /// </summary>
        private static readonly String arquivo = Path.Combine(Util.PastaExecutavel, "cfwin_paf.bin");
        #endregion

        #region "Métodos públicos"
        public static Data.InformacoesAplicativo FromFile()
        {
            // A missing file is not treated as an error: null is returned without logging.
            if (!File.Exists(arquivo)) return null;
            try
            {
                Compactacao c = new Compactacao();
                Criptografia s = new Criptografia();

                using (FileStream arq = new FileStream(arquivo, FileMode.Open, FileAccess.Read))
                {
                    Byte[] buffer = new Byte[arq.Length];
                    // Reads the whole file in one call into a buffer sized to the file's length.
                    arq.Read(buffer, 0, (Int32)arq.Length);
                    arq.Close();
                    Byte[] buffer2 = null;
                    s.Descriptografar(Constantes.ChaveCriptografiaRegistro, buffer, out buffer2);
					return c.DescompactarObjeto<Data.InformacoesAplicativo>(buffer2);
                }
            }
            catch (Exception err)
            {
                // Any failure, such as a corrupt file, is written to the log and the event log and
                // turned into null, so a caller cannot tell an unreadable file from a missing one.
                String erro = "ERRO: " + err.GetType().ToString() + " - " + Util.GetExceptionDetails(err) + "\r\nStackTrace:\r\n" + ((err.StackTrace != null) ? err.StackTrace : "NULL");
                Util.GerarLog(TiposLog.Erro, erro);
                Sistema.RegistrarEvento(TipoRegistroEvento.Erro, erro);
                return null;
            }
        }

        public static void ToFile(Data.InformacoesAplicativo softwareHouse)
        {
            try
            {
                Compactacao c = new Compactacao();
                Criptografia s = new Criptografia();
                Byte[] buffer = c.CompactarObjeto(softwareHouse);
                Byte[] buffer2 = null;
                s.Criptografar(Constantes.ChaveCriptografiaRegistro, buffer, out buffer2);
                // FileMode.Create replaces any existing file.
                using (FileStream arq = new FileStream(arquivo, FileMode.Create, FileAccess.Write))
                {
                    arq.Write(buffer2, 0, buffer2.Length);
                    arq.Flush();
                    arq.Close();
                }
            }
            catch (Exception err)
            {
                // Unlike FromFile, write errors are logged and then rethrown to the caller.
                Sistema.AtivarRegistroInformacoes();
                String erro = "ERRO: " + err.GetType().ToString() + " - " + Util.GetExceptionDetails(err) + "\r\nStackTrace:\r\n" + ((err.StackTrace != null) ? err.StackTrace : "NULL");
                Util.GerarLog(TiposLog.Erro, erro);
                Sistema.RegistrarEvento(TipoRegistroEvento.Erro, erro);
                throw;
            }
        }
        #endregion
    }
}
