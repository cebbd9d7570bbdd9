/*
 * Implements IImpressoraCheque for the Bematech DP-20 by wrapping the native BEMADP32 calls.
 * Inicializar first makes sure BemaDP32.dll and BemaDP32.ini are present in the Windows folder,
 * copying them from the package's Config folder. The other methods each make one native call, log
 * the raw return code, and translate it into a RetornoFuncaoImpressoraCheque. A return of 1 always
 * means success. Callers are expected to open the port, optionally lock the document, print, and
 * then close the port.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Melnorel.RenlaZa.ImpressoraCheques.API;
using Melnorel.RenlaZa;

namespace Melnorel.RenlaZa.ImpressoraCheques
{
	public class BematechDP20 : IImpressoraCheque 
	{
		public RetornoFuncaoImpressoraCheque Inicializar()
		{
			return this.copiarArquivosNecessarios();
		}

        private RetornoFuncaoImpressoraCheque copiarArquivosNecessarios()
        {
			// This path is relative, so it resolves against the process's current working
			// directory, not against the executable's location.
			string pastaOrigem = "..\\Config";
            // The DLL import names only BEMADP32.dll, so the library and its ini are placed in the
            // Windows folder, where the native loader and driver can find them.
            string pastaDestino = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

			List<string> listaArquivos = new List<string>();
			listaArquivos.Add("BemaDP32.dll");

			// arquivos dll
			try {
				foreach (string arquivo in listaArquivos) {
					// An error is returned only when the file exists in neither folder. If only
					// the Windows copy exists, the File.Copy below throws, and the catch
					// keeps the already installed file.
					if (!File.Exists(pastaOrigem + "\\" + arquivo))
						if (!File.Exists(pastaDestino + "\\" + arquivo))
							return new RetornoFuncaoImpressoraCheque(false,  "O arquivo '" + arquivo.ToUpper() + "', necessário para o funcionamento da impressora de cheques, não foi encontrado");

					// Copia arquivos	        
					try {
						string arquivoDestino = pastaDestino + "\\" + arquivo;
						if (File.Exists(arquivoDestino))
							File.SetAttributes(arquivoDestino, FileAttributes.Archive | FileAttributes.Normal);
						File.Copy(pastaOrigem + "\\" + arquivo, arquivoDestino, true);
					}
					catch (Exception ex) {
						if (!File.Exists(pastaDestino + "\\" + arquivo))
							return new RetornoFuncaoImpressoraCheque(false, Util.GetExceptionDetails(ex));
					}
				}
			}
			catch (Exception ex) {
				// Reached only by exceptions outside the inner try, such as a failing File.Exists,
				// and reports the full exception details as the error message.
				return new RetornoFuncaoImpressoraCheque(false, Util.GetExceptionDetails(ex));
			}

			// BemaDP32.INI
			string arquivoIni = "BemaDP32.ini";
			// These two flags decide below whether the ini must be copied, may be copied, or is
			// missing altogether.
			bool existeIniDestino = false;
			bool existeIniPacote = false;

			if (File.Exists(pastaDestino + "\\" + arquivoIni))
				existeIniDestino = true;

			if (File.Exists(pastaOrigem + "\\" + arquivoIni)) {
				existeIniPacote = true;
			}
			else {
				// Se não existir o INI na pasta de destino (Windows), precisa ter o no pacote (IncludeFiles). Se 
				// não existir em nenhuma dos dois o arquivo é obrigatório
				if (!existeIniDestino)
					return new RetornoFuncaoImpressoraCheque(false, "O arquivo '" + arquivoIni.ToUpper() + "', necessário para o funcionamento da impressora de cheques, não foi encontrado");
			}

			// Caso o ini no destino não exista ou o do pacote seja mais recente, copia o do pacote para o destino 
			bool copiaIni = false;
			// The ini is copied when Windows has none, or when the package copy has a newer write
			// time. For example, a package file written at 10:00 replaces a Windows file written
			// at 09:00. A Windows file edited later than the package file is kept.
			if (!existeIniDestino) {
				copiaIni = true;
			}
			else
				if (existeIniPacote) {
				FileInfo fileDestino = new FileInfo(pastaDestino + "\\" + arquivoIni);
				FileInfo filePacote = new FileInfo(pastaOrigem + "\\" + arquivoIni);
				if (filePacote.LastWriteTime > fileDestino.LastWriteTime)	// Uilizando Datahora pois o User pode atualizar o windows e atualizar o BemaDpINI 
					copiaIni = true;
			}

			// Copia arquivo INI
			if (copiaIni) {
				try {
					string arquivoDestino = pastaDestino + "\\" + arquivoIni;
					if (File.Exists(arquivoDestino))
						File.SetAttributes(arquivoDestino, FileAttributes.Archive | FileAttributes.Normal);
					File.Copy(pastaOrigem + "\\" + arquivoIni, arquivoDestino, true);
				}
				catch (Exception ex) {
					if (!existeIniDestino)
						return new RetornoFuncaoImpressoraCheque(false, Util.GetExceptionDetails(ex));
				}
			}

			// Success means each required file exists in the Windows folder; copy failures are
			// swallowed above only when the Windows folder already holds the file.
			return new RetornoFuncaoImpressoraCheque(true);
        }

		public RetornoFuncaoImpressoraCheque AbrirPorta(int numeroPortaSerial)
		{
			// The port number becomes a device name, so 3 is passed as "COM3".
			int retorno = API.BematechDP20.Bematech_DP_IniciaPorta("COM" + numeroPortaSerial.ToString());
            Util.GerarLog(TiposLog.Debug, "Abrindo porta de comunicação com a impressora de cheques. Retorno: " + retorno.ToString());

			return new RetornoFuncaoImpressoraCheque(retorno==1);
		}

		public RetornoFuncaoImpressoraCheque FecharPorta()
		{
			int retorno = API.BematechDP20.Bematech_DP_FechaPorta();
            Util.GerarLog(TiposLog.Debug, "Fechando porta de comunicação com a impressora de cheques. Retorno: " + retorno.ToString());

            return new RetornoFuncaoImpressoraCheque(retorno==1);
		}

        public RetornoFuncaoImpressoraCheque TravarDocumento(bool travar)
        {
            // The native call takes an int flag: true is sent as 1 to lock, and false as 0 to
            // release.
            int retorno = API.BematechDP20.Bematech_DP_TravaDocumento(travar ? 1 : 0);
            Util.GerarLog(TiposLog.Debug, "Travando documento na impressora de cheques. Retorno: " + retorno.ToString());
   
            if (retorno == 1)
                return new RetornoFuncaoImpressoraCheque(true);
            else
                return new RetornoFuncaoImpressoraCheque(false, "Falha de comunicação com a impressora de cheques");
        }
        
        public RetornoFuncaoImpressoraCheque ImprimirCheque(int numeroBanco, double valor, string favorecido, string cidade, DateTime data, string mensagem)
		{
            // A null field becomes empty instead of throwing. Accents are removed first, and
            // characters that cannot be printed are stripped afterwards.
            favorecido = Util.RemoverCaracteresNaoImprimiveis(Util.RemoverAcentos(favorecido ?? String.Empty));
            cidade = Util.RemoverCaracteresNaoImprimiveis(Util.RemoverAcentos(cidade ?? String.Empty));
            mensagem = Util.RemoverCaracteresNaoImprimiveis(Util.RemoverAcentos(mensagem ?? String.Empty));

			// The bank is zero-padded to three digits, so 1 becomes "001". The amount always has
			// two decimals and a comma, whatever the culture, so 1234.5 becomes "1234,50". The date
			// is sent as day/month/year with slashes.
			int retorno = API.BematechDP20.Bematech_DP_ImprimeCheque(numeroBanco.ToString("000"), valor.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ','), Util.SubstringEx(favorecido, 80), Util.SubstringEx(cidade, 30), data.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture), Util.SubstringEx(mensagem, 25));
            Util.GerarLog(TiposLog.Debug, "Imprimindo cheque. Retorno: " + retorno.ToString());
   
            if (retorno == 1)
                return new RetornoFuncaoImpressoraCheque(true);
            else
            {
                // Any code without a mapping keeps its raw value in the message, so -5 gives
                // "Falha na impressão (-5)". Codes 0, -2 and -3 are replaced with specific texts.
                string mensagemErro = string.Format("Falha na impressão ({0})", retorno);
                switch(retorno)
                {
                    
                    case 0:
                        mensagemErro = "Falha de comunicação com a impressora de cheques";
                        break;
                    case -2:
                        mensagemErro = "Dados inválidos para impressão do cheque";
                        break;
                    case -3:
                        mensagemErro = "Banco não localizado";
                        break;
                }
                return new RetornoFuncaoImpressoraCheque(false, mensagemErro);
            }

 		}

        public RetornoFuncaoImpressoraCheque ImprimirTexto(string texto)
        {
            // The text must not be null, because EndsWith is called on it directly. Text without a
            // trailing CRLF gets one appended, so "abc" is sent as "abc\r\n".
            if (!texto.EndsWith("\r\n"))
                texto += "\r\n";

            // The 1 is passed as the native AvancaLinha argument. The error mapping below covers
            // only 0 and -2.
            int retorno = API.BematechDP20.Bematech_DP_ImprimeTexto(Util.SubstringEx(texto, 800), 1);
            Util.GerarLog(TiposLog.Debug, "Imprimindo texto livre na impressora de cheques. Retorno: " + retorno.ToString());

            if (retorno == 1)
                return new RetornoFuncaoImpressoraCheque(true);
            else
            {
                string mensagemErro = string.Format("Falha na impressão ({0})", retorno);
                switch (retorno)
                {

                    case 0:
                        mensagemErro = "Falha de comunicação com a impressora de cheques";
                        break;
                    case -2:
                        mensagemErro = "Parâmetro inválido";
                        break;
                }
                return new RetornoFuncaoImpressoraCheque(false, mensagemErro);
            }

        }		
	}

}
