/*
 * Stores a single Data.InformacoesAplicativo object in cfwin_paf.bin, in the executable's folder.
 * ToFile compresses the object, encrypts the bytes with Constantes.ChaveCriptografiaRegistro and
 * overwrites the file. FromFile reverses those steps in the opposite order: it decrypts first and
 * then decompresses. Both methods use the same key constant, so a file written by ToFile can only
 * be read with that key. The two methods fail differently: FromFile logs the error and returns
 * null, while ToFile logs it and rethrows.
 */
using System;
using System.IO;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Business {
	/// <summary>
	/// Utilizado para ler e gravar as informações do aplicativo no arquivo cfwin_paf.bin
	/// </summary>
	public static class InformacoesAplicativo {
		/// <summary>
		/// Caminho completo do arquivo que contém os dados da empresa desenvolvedora
		/// </summary>
		private static readonly string arquivo = Path.Combine(Util.PastaExecutavel, "cfwin_paf.bin");

		/// <summary>
		/// Lê um objeto InformacoesAplicativo do arquivo cfwin_paf.bin
		/// </summary>
		public static Data.InformacoesAplicativo FromFile() {
			// A missing file returns null without logging, which is the same result as a failed
			// read, so callers cannot tell the two cases apart.
			if (!File.Exists(arquivo)) {
				return null;
			}

			try {
				Compactacao compactacao = new Compactacao();
				Criptografia criptografia = new Criptografia();

				using (FileStream file = new FileStream(arquivo, FileMode.Open, FileAccess.Read)) {
					// The whole file is read into one buffer sized to the file's length, because
					// decryption needs the complete byte sequence.
					byte[] bKey = new byte[file.Length];
					file.Read(bKey, 0, (int)file.Length);
					file.Close();

					byte[] bDecryptedKey = null;
					// Decryption must come before decompression because ToFile compresses first
					// and encrypts second.
					criptografia.Descriptografar(Constantes.ChaveCriptografiaRegistro, bKey, ref bDecryptedKey);

					return compactacao.DescompactarObjeto<Data.InformacoesAplicativo>(bDecryptedKey);
				}
			} catch (Exception e) {
				// The message combines the exception type, Util.GetExceptionDetails and the stack
				// trace, writing NULL when there is no trace.
				string msgErro = "ERRO: " + e.GetType() + " - " + Util.GetExceptionDetails(e) + "\r\nStackTrace:\r\n" + (e.StackTrace != null ? e.StackTrace : "NULL");

				Util.GerarLog(TiposLog.Debug, msgErro);
				Sistema.RegistrarEvento(TipoRegistroEvento.Erro, msgErro);

				return null;
			}
		}

		/// <summary>
		/// Grava um objeto InformacoesAplicativo para o arquivo cfwin_paf.bin
		/// </summary>
		public static void ToFile(Data.InformacoesAplicativo softwareHouse) {
			try {
				Compactacao compactacao = new Compactacao();
				Criptografia criptografia = new Criptografia();

				byte[] bKey = compactacao.CompactarObjeto(softwareHouse);
				byte[] bEncriptedKey = null;
				criptografia.Criptografar(Constantes.ChaveCriptografiaRegistro, bKey, ref bEncriptedKey);

				// FileMode.Create truncates an existing file, so the previous contents are fully
				// replaced rather than appended to.
				using (FileStream file = new FileStream(arquivo, FileMode.Create, FileAccess.Write)) {
					file.Write(bEncriptedKey, 0, bEncriptedKey.Length);
					file.Flush();
					file.Close();
				}
			} catch (Exception e) {
				// Sistema.AtivarRegistroInformacoes is called before the log and event entries are
				// written, a step FromFile does not take.
				Sistema.AtivarRegistroInformacoes();
				string msgErro = "ERRO: " + e.GetType() + " - " + Util.GetExceptionDetails(e) + "\r\nStackTrace:\r\n" + (e.StackTrace != null ? e.StackTrace : "NULL");

				Util.GerarLog(TiposLog.Debug, msgErro);
				Sistema.RegistrarEvento(TipoRegistroEvento.Erro, msgErro);

				// Rethrowing with throw; keeps the original stack trace, so write failures reach
				// the caller, unlike read failures in FromFile.
				throw;
			}
		}
	}
}
