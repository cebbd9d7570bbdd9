/*
 * Implements the cheque-printer interface for a Bematech DP20 on top of the native bindings.
 * Inicializar puts BemaDP32.dll and BemaDP32.ini into the Windows folder, copying them from the
 * Config folder that sits beside the executable's folder, so the standard DLL search order can
 * find the library there. Every other method makes one native call, logs the integer it returns,
 * and maps 1 to success and any other value to a failed result with a Portuguese message. Cheque
 * text is stripped of accents and non-printable characters and truncated before it reaches the
 * DLL.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using System.IO;

using Melnorel.RenlaZa.ImpressoraCheques.API;

namespace Melnorel.RenlaZa.ImpressoraCheques
{
    public class BematechDP20 : IImpressoraCheque
    {
        #region Métodos da Interface IImpressoraCheque

        /// <summary>
        /// Only prepares files; no port is opened, so AbrirPorta still has to be called before
        /// printing.
        /// </summary>
        public RetornoFuncaoImpressoraCheque Inicializar()
        {
            return copiarArquivosNecessarios();
        }

        /// <summary>
        /// Copia os arquivos da Impressora para a pasta do windows
        /// </summary>
        private RetornoFuncaoImpressoraCheque copiarArquivosNecessarios()
        {
            // Fails only when a required file is in neither folder, or when copying fails and
            // leaves no copy in Windows. A failed copy is otherwise tolerated and the existing
            // Windows copy is used.
            string pastaWindows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // Relative path, resolved against the executable's folder rather than the current
            // working directory.
            string pastaConfig = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\Config");

            // The list holds only the DLL, which is always recopied. The ini file is handled
            // separately below because it is copied only when it is newer.
            List<string> arquivos = new List<string>();
            arquivos.Add("BemaDP32.dll");

            try
            {
                foreach (string arquivo in arquivos)
                {
                    // Missing from Config alone is not an error. The check below lets an existing
                    // Windows copy stand in.
                    if (!File.Exists(pastaConfig + "\\" + arquivo) &&
                        !File.Exists(pastaWindows + "\\" + arquivo))
                    {
                        return new RetornoFuncaoImpressoraCheque(false, "O arquivo '" + arquivo.ToUpper() + "', necessário para o funcionamento da impressora de cheques, não foi encontrado");
                    }
                    else
                    {
                        try
                        {
                            string arquivoNoWindows = pastaWindows + "\\" + arquivo;
                            if (File.Exists(arquivoNoWindows))
                            {
                                // Setting Archive resets the attributes and clears read-only, so
                                // the overwriting copy below is not refused for that reason.
                                File.SetAttributes(arquivoNoWindows, FileAttributes.Archive | FileAttributes.Normal);
                            }

                            // The DLL is always overwritten when present in Config; errors are
                            // ignored when the Windows folder already has the file, for example
                            // when the Windows copy is in use or Config lacks the file.
                            File.Copy(pastaConfig + "\\" + arquivo, arquivoNoWindows, true);

                        }
                        catch (Exception ex)
                        {
                            // The exception is swallowed whenever a Windows copy exists, even one
                            // from an earlier install.
                            if (!File.Exists(pastaWindows + "\\" + arquivo))
                            {
                                return new RetornoFuncaoImpressoraCheque(false, Util.GetExceptionDetails(ex));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return new RetornoFuncaoImpressoraCheque(false, Util.GetExceptionDetails(ex));
            }

            // Unlike the DLL, the ini is copied only when Windows lacks it or Config's copy is
            // newer. A Windows ini that was edited after the Config one is therefore kept.
            string arquivoIni = "BemaDP32.ini";
            bool arquivoIniJaExisteNaPastaWindows = false;
            bool fazerCopiaArquivoIni = false;
            if (File.Exists(pastaWindows + "\\" + arquivoIni))
            {
                arquivoIniJaExisteNaPastaWindows = true;
            }

            if (File.Exists(pastaConfig + "\\" + arquivoIni))
            {
                if (arquivoIniJaExisteNaPastaWindows)
                {
                    FileInfo fileInfoWindows = new FileInfo(pastaWindows + "\\" + arquivoIni);
                    FileInfo fileInfoConfig = new FileInfo(pastaConfig + "\\" + arquivoIni);

                    // Strict comparison: equal timestamps skip the copy.
                    if (fileInfoConfig.LastWriteTime > fileInfoWindows.LastWriteTime)
                    {
                        fazerCopiaArquivoIni = true;
                    }
                }
                else
                {
                    fazerCopiaArquivoIni = true;
                }
            }
            else if (!arquivoIniJaExisteNaPastaWindows)
            {
                // Neither folder has the ini. If only Windows has it, that copy is used as it is
                // and no copy is attempted.
                return new RetornoFuncaoImpressoraCheque(false, "O arquivo '" + arquivoIni.ToUpper() + "', necessário para o funcionamento da impressora de cheques, não foi encontrado");
            }
            
            if (fazerCopiaArquivoIni)
            {
                try
                {
                    string arquivoIniNoWindows = pastaWindows + "\\" + arquivoIni;
                    if (File.Exists(arquivoIniNoWindows))
                    {
                        File.SetAttributes(arquivoIniNoWindows, FileAttributes.Archive | FileAttributes.Normal);
                    }

                    File.Copy(pastaConfig + "\\" + arquivoIni, arquivoIniNoWindows, true);
                }
                catch (Exception ex)
                {
                    // The same tolerance as for the DLL: a failed copy is ignored while an older
                    // Windows ini remains.
                    if (!File.Exists(pastaWindows + "\\" + arquivoIni))
                    {
                        return new RetornoFuncaoImpressoraCheque(false, Util.GetExceptionDetails(ex));
                    }
                }
            }

            return new RetornoFuncaoImpressoraCheque(true);
        }

        public RetornoFuncaoImpressoraCheque AbrirPorta(int numeroPortaSerial)
        {
            // Port 3 becomes "COM3". The number is not range-checked, so 0 is sent as "COM0".
            Int32 retorno = API.BematechDP20.Bematech_DP_IniciaPorta("COM" + numeroPortaSerial.ToString());
            Util.GerarLog(TiposLog.DESCONHECIDO, "Abrindo porta de comunicação com a impressora de cheques. Retorno: " + retorno.ToString());

            // On failure no message is set, so MensagemErro stays null. Only the log records the
            // native code.
            return new RetornoFuncaoImpressoraCheque(retorno == 1);
        }

        public RetornoFuncaoImpressoraCheque FecharPorta()
        {
            Int32 retorno = API.BematechDP20.Bematech_DP_FechaPorta();
            Util.GerarLog(TiposLog.DESCONHECIDO, "Fechando porta de comunicação com a impressora de cheques. Retorno: " + retorno.ToString());

            return new RetornoFuncaoImpressoraCheque(retorno == 1);
        }

        public RetornoFuncaoImpressoraCheque TravarDocumento(bool travar)
        {
            // true is sent as 1 and false as 0. Any result other than 1 maps to the same
            // communication-failure message.
            Int32 retorno = API.BematechDP20.Bematech_DP_TravaDocumento(travar ? 1 : 0);
            Util.GerarLog(TiposLog.DESCONHECIDO, "Travando documento na impressora de cheques. Retorno: " + retorno.ToString());

            if (retorno == 1)
            {
                return new RetornoFuncaoImpressoraCheque(true);
            }
            else
            {
                return new RetornoFuncaoImpressoraCheque(false, "Falha de comunicação com a impressora de cheques");
            }
        }

        public RetornoFuncaoImpressoraCheque ImprimirCheque(int numeroBanco, double valor, string favorecido, string cidade, DateTime data, string mensagem)
        {
        	// Null inputs become empty strings, so the Util helpers and the DLL never receive
        	// null.
        	favorecido = Util.RemoverCaracteresNaoImprimiveis(Util.RemoverAcentos(favorecido ?? string.Empty));
        	cidade = Util.RemoverCaracteresNaoImprimiveis(Util.RemoverAcentos(cidade ?? string.Empty));
        	mensagem = Util.RemoverCaracteresNaoImprimiveis(Util.RemoverAcentos(mensagem ?? string.Empty));
        	
            // Bank 1 is sent as "001". The amount always uses a comma as decimal separator, so
            // 12.5 becomes "12,50". The payee is cut to 80 characters, the city to 30
            // and the memo to 25.
            Int32 retorno = API.BematechDP20.Bematech_DP_ImprimeCheque(numeroBanco.ToString("000"), valor.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ','),
                                         Util.SubstringEx(favorecido, 80), Util.SubstringEx(cidade, 30),
                                         data.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), Util.SubstringEx(mensagem, 25));
            Util.GerarLog(TiposLog.DESCONHECIDO, "Imprimindo cheque. Retorno: " + retorno.ToString());

            if (retorno == 1)
            {
                return new RetornoFuncaoImpressoraCheque(true);
            }
            else
            {
                // The default message keeps the raw code, for example -5 gives "Falha na impressão
                // (-5)". The switch replaces it only for codes 0, -2 and -3.
                string mensagemRetorno = string.Format("Falha na impressão ({0})", retorno);
                
				switch (retorno)
				{
					case 0:
						mensagemRetorno = "Falha de comunicação com a impressora de cheques";
						break;
						
					case -2:
						mensagemRetorno = "Dados inválidos para impressão do cheque";
						break;
						
					case -3:
						mensagemRetorno = "Banco não localizado";
						break;
				}
				
                return new RetornoFuncaoImpressoraCheque(false, mensagemRetorno);
            }
        }

        public RetornoFuncaoImpressoraCheque ImprimirTexto(string texto)
        {
        	// texto must not be null, because EndsWith is called on it directly. For example "abc"
        	// becomes "abc\r\n", and text that already ends in CRLF is left unchanged.
        	if (!texto.EndsWith("\r\n"))
				texto = texto + "\r\n";
			
            // Truncation to 800 characters happens after the CRLF is appended, so text of 799 or
            // more characters loses part or all of that line break. The second argument is always
            // 1.
            Int32 retorno = API.BematechDP20.Bematech_DP_ImprimeTexto(Util.SubstringEx(texto, 800), 1);
            Util.GerarLog(TiposLog.DESCONHECIDO, "Imprimindo texto livre na impressora de cheques. Retorno: " + retorno.ToString());

            if (retorno == 1)
            {
                return new RetornoFuncaoImpressoraCheque(true);
            }
            else
            {
                // The same mapping as for cheques, except that -2 has its own wording here and -3
                // has no special case, so it keeps the default message.
                string mensagemRetorno = string.Format("Falha na impressão ({0})", retorno);
                
                switch (retorno)
				{
					case 0:
						mensagemRetorno = "Falha de comunicação com a impressora de cheques";
						break;
						
					case -2:
						mensagemRetorno = "Parâmetro inválido";
						break;
				}
				
                return new RetornoFuncaoImpressoraCheque(false, mensagemRetorno);
            }
        }

        #endregion Métodos da Interface IImpressoraCheque
    }
}
