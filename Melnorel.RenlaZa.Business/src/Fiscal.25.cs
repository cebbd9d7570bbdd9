using Melnorel.RenlaZa.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Melnorel.RenlaZa.Business
{
    public partial class Fiscal
    {
        #region EAD

        static Dictionary<Type, IEnumerable<PropertyInfo>> listaPropriedadesUsadasHashCodePorTipoDado;
        static Dictionary<Type, InfoControleAlteracaoDadosTabela> informacoesControleAlteracaoDadosTabela;

        public static bool ER0204PAFECF
        {
            get
            {
                return Sistema.VersaoClientePadraoNacional;
            }
        }

        #region Relatorios Gerenciais PAF-ECF

        /// <summary>
        /// Tipo de Relatorio Gerencial por combo (Relatorio de Identificação do PAF-ECF) escolhido para ser emitido no ECF.
        /// </summary>
        public static int IndiceTipoRelatorioGerencialIdentificacaoPAFECF { get; set; }

        /// <summary>
        /// Tipo de Relatorio Gerencial por combo (Relatorio de Meios de Pagamento) escolhido para ser emitido no ECF.
        /// </summary>
        public static int IndiceTipoRelatorioGerencialMeiosPagamento { get; set; }

        /// <summary>
        /// Tipo de Relatorio Gerencial por combo (Relatorio de Encerrantes) escolhido para ser emitido no ECF.
        /// </summary>
        public static int IndiceTipoRelatorioGerencialControleEncerrantes { get; set; }

        /// <summary>
        /// Tipo de Relatorio Gerencial por combo (Relatorio de Abastecimentos Pendentes) escolhido para ser emitido no ECF.
        /// </summary>
        public static int IndiceTipoRelatorioGerencialAbastecimentosPendentes { get; set; }

        /// <summary>
        /// Tipo de Relatorio Gerencial por combo (Relatorio de Parâmetros de Configuração) escolhido para ser emitido no ECF.
        /// </summary>
        public static int IndiceTipoRelatorioGerencialParametrosConfiguracao { get; set; }

        /// <summary>
        /// Tipo de Relatorio Gerencial por combo (Relatorio de TEF) escolhido para ser emitido no ECF.
        /// </summary>
        public static int IndiceTipoRelatorioGerencialTEF { get; set; }

        /// <summary>
        /// Tipo de Relatorio Gerencial por combo (Relatorio de Fidelidade de Clientes) escolhido para ser emitido no ECF.
        /// </summary>
        public static int IndiceTipoRelatorioGerencialFidelidade { get; set; }

        /// <summary>
        /// Tipo de Relatorio Gerencial por combo (Relatorio de Romaneio de Parcelas) escolhido para ser emitido no ECF.
        /// </summary>
        public static int IndiceTipoRelatorioGerencialRPS { get; set; }

        /// <summary>
        /// Tipo de Relatorio Gerencial por combo (Relatorio de Vendas a Prazo) escolhido para ser emitido no ECF.
        /// </summary>
        public static int IndiceTipoRelatorioGerencialVendaPrazo { get; set; }

        /// <summary>
        /// Tipo de Relatorio Gerencial por combo (Relatorio de Detalhamento do Troco) escolhido para ser emitido no ECF.
        /// </summary>
        public static int IndiceTipoRelatorioGerencialDetalheTroco { get; set; }

        /// <summary>
        /// Tipo de Relatorio Gerencial por combo (Relatorio de Caixa) escolhido para ser emitido no ECF.
        /// </summary>
        public static int IndiceTipoRelatorioGerencialCaixa { get; set; }

        /// <summary>
        /// Tipo de Relatorio Gerencial por combo (Relatorio de Recebimento ao Cliente) escolhido para ser emitido no ECF.
        /// </summary>
        public static int IndiceTipoRelatorioGerencialRecebimentoCliente { get; set; }

        /// <summary>
        /// Tipo de Relatorio Gerencial por combo (Relatorio de Estoque) escolhido para ser emitido no ECF.
        /// </summary>
        public static int IndiceTipoRelatorioGerencialEstoque { get; set; }

        /// <summary>
        /// Tipo de Relatorio Gerencial por combo (Relatorio de Conferência de Aferição) escolhido para ser emitido no ECF.
        /// </summary>
        public static int IndiceTipoRelatorioGerencialAfericao { get; set; }

        /// <summary>
        /// Tipo de Relatorio Gerencial por combo (Relatorio de Descontinuidade das Encerrantes) escolhido para ser emitido no ECF.
        /// </summary>
        public static int IndiceTipoRelatorioGerencialDescontinuidadeEncerrantes { get; set; }

        /// <summary>
        /// Tipo de Relatorio Gerencial por combo (Relatorio de Comunicação de Bicos) escolhido para ser emitido no ECF.
        /// </summary>
        public static int IndiceTipoRelatorioGerencialComunicacaoBicos { get; set; }

        /// <summary>
        /// Tipo de Relatorio Gerencial por combo (Relatorio de Conferência de Conta - FT) escolhido para ser emitido no ECF.
        /// </summary>
        public static int IndiceTipoRelatorioGerencialConferenciaConta { get; set; }

        /// <summary>
        /// Tipo de Relatorio Gerencial por combo (Relatorio de Contas Abertas) escolhido para ser emitido no ECF.
        /// </summary>
        public static int IndiceTipoRelatorioGerencialContasAbertas { get; set; }

        /// <summary>
        /// Tipo de Relatorio Gerencial por combo (Relatorio de Transferência de Itens entre Contas) escolhido para ser emitido no ECF.
        /// </summary>
        public static int IndiceTipoRelatorioGerencialTransferenciaItensEntreContas { get; set; }

        /// <summary>
        /// Tipo de Relatorio Gerencial por combo (Relatorio de Recarga de Celular) escolhido para ser emitido no ECF.
        /// </summary>
        public static int IndiceTipoRelatorioGerencialRecargaCelular { get; set; }

        #endregion

        /// <summary>
        /// Permite validar se pode entrar no sistema.
        /// </summary>
        /// <returns>True se pode entrar no sistema, caso contrário, retorna false.</returns>
        internal static bool PermitirEntradaSistema()
        {
            bool permitirEntrar = true;
            try
            {
                // Running on a virtual machine is refused only when all of these hold: this is the
                // PDV application, development mode is off, and a URL for sending PAF-ECF XMLs is
                // configured.
                if (CacheDados.ExecutandoAplicativoPDV && !CacheDados.ModoDesenvolvimento && Util.VerificarSistemaRodandoEmMaquinaVirtual() && !Util.IsNullOrTrimEmpty(definirURLEnvioXMLsPAFECF()))
                {
                    // The message is shown here, and the false return leaves it to the caller to
                    // stop start-up.
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é permitido executar o sistema em máquinas virtuais.", Data.Enum.TiposMensagem.Erro);
                    permitirEntrar = false;
                }
            }
            catch
            {
                throw;
            }

            return permitirEntrar;
        }

        /// <summary>
        /// Copia os arquivos necessários para a assinatura EAD pela DLL da Bematech para a pasta do executável e para a pasta do sistema.
        /// </summary>
        /// <returns>Resultado com sucesso se todos os arquivos foram copiados, caso contrário, resultado com a mensagem de falha.</returns>
        public static Data.ResultadoMetodo CopiarArquivosNecessariosParaAssinaturaEADPelaDLLBematech()
        {
            // The source path is relative to the current working directory, not to the
            // executable's folder.
            string caminhoOrigemArquivos = @"..\Config";
            string caminhoDestinoArquivosExecutavel = AppDomain.CurrentDomain.BaseDirectory;
            string caminhoDestinoArquivosSistema = Environment.SystemDirectory;

            string mensagemFalha = "Não foi possível copiar alguns arquivos necessários para o funcionamento do sistema." + Environment.NewLine +
                "O sistema não poderá ser executado!" + Environment.NewLine +
                Environment.NewLine +
                "Por favor, entre em contato com o suporte técnico.";

            List<string> nomesArquivos = new List<string>();
            nomesArquivos.Add("sign_bema.dll");

            foreach (string nomeArquivo in nomesArquivos)
            {
                // The method fails up front only when the DLL is missing both from the source
                // folder and next to the executable.
                if (!File.Exists(Path.Combine(caminhoOrigemArquivos, nomeArquivo)) &&
                    !File.Exists(Path.Combine(caminhoDestinoArquivosExecutavel, nomeArquivo)))
                {
                    return new Data.ResultadoMetodo(false, "O arquivo '" + nomeArquivo.ToUpper() + "', necessário para o funcionamento correto do ECF, não foi encontrado");
                }
                else if (!File.Exists(Path.Combine(caminhoOrigemArquivos, nomeArquivo)))
                {
                    continue;
                }
                else
                {
                    try
                    {
                        string file = Path.Combine(caminhoDestinoArquivosExecutavel, nomeArquivo);
                        if (File.Exists(file))
                        {
                            // Clears read-only and similar attributes so the overwrite in
                            // File.Copy is not refused.
                            File.SetAttributes(file, FileAttributes.Normal | FileAttributes.Archive);
                        }
                        File.Copy(Path.Combine(caminhoOrigemArquivos, nomeArquivo),
                                  file,
                                  true);
                    }
                    catch
                    {
                        return new Data.ResultadoMetodo(false, mensagemFalha);
                    }
                    // The second copy goes to the Windows system directory. Any failure there,
                    // permissions included, returns the same generic failure message.
                    try
                    {
                        string file = Path.Combine(caminhoDestinoArquivosSistema, nomeArquivo);
                        if (File.Exists(file))
                        {
                            File.SetAttributes(file, FileAttributes.Normal | FileAttributes.Archive);
                        }

                        File.Copy(Path.Combine(caminhoOrigemArquivos, nomeArquivo),
                                  file,
                                  true);
                    }
                    catch
                    {
                        return new Data.ResultadoMetodo(false, mensagemFalha);
                    }
                }
            }

            return new Data.ResultadoMetodo(true);
        }

        /// <summary>
        /// Valida as configurações de envio de arquivos ao Fisco.
        /// </summary>
        /// <returns>Retorna verdadeiro caso tudo esteja OK.</returns>
        internal static bool ValidarConfiguracaoEnvioArquivoBlocoX()
        {
            // Without a submission URL nothing is sent to the tax authority, so no accreditation
            // number is required.
            if (Util.IsNullOrTrimEmpty(definirURLEnvioXMLsPAFECF()))
            {
                return true;
            }

            // With a URL configured, the PAF-ECF accreditation number is mandatory, and its
            // absence blocks use of the system.
            if (Util.IsNullOrTrimEmpty(obterNumeroCredenciamentoPAFECF()))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Não foi configurado o número de credenciamento do PAF-ECF, necessário para o envio de arquivos ao Fisco." + Environment.NewLine + Environment.NewLine + "Não é permitido usar o sistema sem essa configuração.", Data.Enum.TiposMensagem.Erro);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Método que realiza a geração do código MD5 por meio de um arquivo.
        /// </summary>
        /// <param name="fileName">Nome do arquivo do qual será calculado o MD5.</param>
        /// <returns>Caso ocorra com sucesso retorna o código MD5 do arquivo.<br />
        ///          Caso tenha alguma falha retorna o texto "Erro calculando o MD5".
        /// </returns>
        private static string gerarMD5HashDeArquivo(string fileName)
        {
            FileStream file = null;
            string arquivoOriginal = fileName;
            try
            {

                bool excluirCopiaArquivo = false;
                string fileTemp = fileName + "_2";

                bool criarCopiaArquivo = false;
                try
                {
                    // If the file cannot be opened for reading, for example because another
                    // process holds it, it is copied to "<nome>_2" and the hash is taken from the
                    // copy. An existing copy with that name is overwritten.
                    file = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Sistema, "Erro gerando o MD5: " + Util.GetExceptionDetails(ex) + "\r\nVai fazer uma cópia do arquivo " + fileName + " para poder gerar o MD5");
                    criarCopiaArquivo = true;
                }

                if (criarCopiaArquivo)
                {
                    File.Copy(fileName, fileTemp, true);
                    Util.GerarLog(TiposLog.Sistema, "Terminou cópia");
                    excluirCopiaArquivo = true;
                    fileName = fileTemp;
                    file = new FileStream(fileName, FileMode.Open);
                }

                MD5CryptoServiceProvider md5PSP = new MD5CryptoServiceProvider();
                byte[] retVal = md5PSP.ComputeHash(file);
                file.Close();

                StringBuilder result = new StringBuilder();
                for (int i = 0; i < retVal.Length; i++)
                {
                    // Two lowercase hex digits per byte, so an MD5 digest always yields 32
                    // characters.
                    result.Append(retVal[i].ToString("x2")); // hexadecimal
                }

                if (excluirCopiaArquivo)
                {
                    try
                    {
                        // A failure to delete the temporary copy is only logged; the hash is still
                        // returned.
                        File.Delete(fileTemp);
                    }
                    catch (Exception ex)
                    {
                        Util.GerarLog(TiposLog.Sistema, "ERRO excluindo cópia do arquivo " + arquivoOriginal + " : " + Util.GetExceptionDetails(ex));
                    }
                }

                return result.ToString();
            }
            catch (Exception ex)
            {
                if (file != null) file.Close();
                Util.GerarLog(TiposLog.Sistema, "ERRO calculando o MD5 do arquivo " + arquivoOriginal + " : " + Util.GetExceptionDetails(ex));
                // On any failure the method returns this fixed text instead of a hash, so callers
                // cannot tell an error from a result by the return type alone.
                return "Erro calculando o MD5";
            }
        }

        /// <summary>
        /// Defaults to signing the file itself, appending the EAD line, rather than writing a
        /// separate signature file.
        /// </summary>
        internal static void IncluirAssinaturaDigitalEAD(string caminhoArquivo)
        {
            IncluirAssinaturaDigitalEAD(caminhoArquivo, false);
        }

        internal static void IncluirAssinaturaDigitalEAD(string caminhoArquivo, bool assinarEmOutroArquivo, bool substituirAssinatura)
        {
            if (Sistema.InformacoesAplicativo.UsarDadosBeltaroParaPAFECF)
            {
                bool incluirAssinatura = true;
                if (substituirAssinatura)
                {
                    incluirAssinatura = false;
                    string conteudoArquivo = File.ReadAllText(caminhoArquivo);
                    string conteudoArquivoBkp = null;
                    string textoEAD = "\r\nEAD";
                    // Locates the last signature line so it can be removed before signing again.
                    // When a blank line precedes it ("\r\n\r\nEAD"), the cut is made at that
                    // earlier point so the blank line goes too. Trailing newlines are then
                    // trimmed, and the next call adds back a single CRLF.
                    if (conteudoArquivo.LastIndexOf(textoEAD) > -1)
                    {
                        conteudoArquivoBkp = conteudoArquivo.Substring(0, conteudoArquivo.LastIndexOf(textoEAD));
                        textoEAD = "\r\n\r\nEAD";
                        if (conteudoArquivo.LastIndexOf(textoEAD) > -1)
                        {
                            conteudoArquivoBkp = conteudoArquivo.Substring(0, conteudoArquivo.LastIndexOf(textoEAD));
                        }
                        if (conteudoArquivoBkp != null)
                        {
                            conteudoArquivoBkp = conteudoArquivoBkp.TrimEnd('\r', '\n');
                            File.WriteAllText(caminhoArquivo, conteudoArquivoBkp);
                            incluirAssinatura = true;
                        }
                    }
                    else
                    {
                        // A file with no "\r\nEAD" in it is treated as never signed and is signed
                        // directly.
                        incluirAssinatura = true;
                    }
                }

                if (incluirAssinatura)
                {
                    IncluirAssinaturaDigitalEAD(caminhoArquivo, assinarEmOutroArquivo);
                }
            }
            else
            {
                bool incluirAssinatura = true;
                if (substituirAssinatura)
                {
                    incluirAssinatura = false;
                    string conteudoArquivo = File.ReadAllText(caminhoArquivo);
                    // The marker must not be at position 0. The cut is made at the last blank
                    // line plus "EAD" ("\r\n\r\nEAD") when there is one, and otherwise at the
                    // last "\r\nEAD".
                    if (conteudoArquivo.LastIndexOf("\r\nEAD") > 0)
                    {
                        int posicaoAssinatura = conteudoArquivo.LastIndexOf("\r\n\r\nEAD");
                        if (posicaoAssinatura <= 0)
                            posicaoAssinatura = conteudoArquivo.LastIndexOf("\r\nEAD");
                        conteudoArquivo = conteudoArquivo.Substring(0, posicaoAssinatura);
                        conteudoArquivo = conteudoArquivo.TrimEnd('\r', '\n');
                        File.WriteAllText(caminhoArquivo, conteudoArquivo);
                        incluirAssinatura = true;
                    }
                    else
                    {
                        incluirAssinatura = true;
                    }
                }

                if (incluirAssinatura)
                {
                    IncluirAssinaturaDigitalEAD(caminhoArquivo, assinarEmOutroArquivo);
                }
            }
        }

        internal static void IncluirAssinaturaDigitalEAD(string caminhoArquivo, bool assinarEmOutroArquivo)
        {
            if (Sistema.InformacoesAplicativo.UsarDadosBeltaroParaPAFECF)
            {
                if (!File.Exists(caminhoArquivo)) return;

                //  salvar o espelho
                if (!assinarEmOutroArquivo)
                {
                    string conteudo = File.ReadAllText(caminhoArquivo);
                    if (!conteudo.EndsWith("\r\n"))
                    {
                        // All trailing CR/LF characters are stripped and one CRLF is put back, so
                        // "abc\n" becomes "abc\r\n". Content that already ends in "\r\n",
                        // including "\r\n\r\n", is left untouched.
                        conteudo = conteudo.TrimEnd('\r', '\n');
                        conteudo += "\r\n";
                        File.WriteAllText(caminhoArquivo, conteudo);
                    }
                }

                var arquivoLeitura = File.ReadAllText(caminhoArquivo);
                var dataByte = Encoding.UTF8.GetBytes(arquivoLeitura);
                rsa = obterObjetoAssinaturaEAD();
                // The signature covers the UTF-8 bytes of the text exactly as read here, so the
                // newline normalisation above must already be on disk. It is RSA over an MD5
                // digest, and byteArrayToString turns each byte into two lowercase hex digits, so
                // a 128-byte signature becomes a 256-character hex string.
                var dataByteSigned = rsa.SignData(dataByte, MD5.Create());

                var hash = byteArrayToString(dataByteSigned);

                // Example: MEU_ESPELHO.MFD produces MEU_ESPELHO.txt. A source that is already .txt
                // produces .ead instead, so the signature file never overwrites its own source. An
                // existing signature file is deleted first, and a failed delete is ignored,
                // leaving WriteAllText to overwrite it.
                if (assinarEmOutroArquivo)
                {
                    // O EAD será gerado no mesmo caminho porém com a extensão ".txt" (ou ".ead" quando o arquivo já for ".txt"), exemplo: o arquivo MEU_ESPELHO.MFD gera o arquivo de EAD MEU_ESPELHO.txt
                    if (hash.Trim('\0', ' ').Length > 0)
                    {
                        System.IO.FileInfo arquivo = new System.IO.FileInfo(caminhoArquivo);
                        string extensao = "txt";
                        if (arquivo.Extension.ToLower() == ".txt")
                        {
                            extensao = "ead";
                        }
                        string nomeArquivoEAD = caminhoArquivo.Substring(0, caminhoArquivo.Length - arquivo.Extension.Length) + "." + extensao;
                        if (File.Exists(nomeArquivoEAD))
                        {
                            try
                            {
                                File.Delete(nomeArquivoEAD);
                            }
                            catch
                            {
                            }
                        }
                        File.WriteAllText(nomeArquivoEAD, "EAD" + hash);
                    }
                }
                else
                {
                    //  Escrever no arquivo atual
                    string conteudo = File.ReadAllText(caminhoArquivo);
                    // The content is guaranteed to end in exactly one CRLF at this point, so the
                    // signature sits on its own last line: "...\r\nEAD<hex>\r\n". Re-signing a
                    // file that was not stripped first appends a second EAD line after the first.
                    conteudo = conteudo + "EAD" + hash + "\r\n";

                    File.WriteAllText(caminhoArquivo, conteudo);
                }
            }
            else
            {
                if (!File.Exists(caminhoArquivo)) return;

                //  salvar o espelho
                if (!assinarEmOutroArquivo)
                {
                    string conteudo = File.ReadAllText(caminhoArquivo);
                    if (!conteudo.EndsWith("\r\n"))
                    {
                        conteudo = conteudo.TrimEnd('\r', '\n');
                        conteudo += "\r\n";
                        File.WriteAllText(caminhoArquivo, conteudo);
                    }
                }

                var hash = new String('\0', 256);
                // The 256-character buffer is passed by reference as a VB-style string, so the
                // native side writes into memory this code has already allocated; unused positions
                // stay as '\0', which is why the result is trimmed of '\0' and spaces before use.
                // The last argument follows assinarEmOutroArquivo: 1 when signing the file itself
                // and 0 when the signature is only returned for a separate file.
                var resp = generateEAD(caminhoArquivo, chavePublicaPAF_DLLBematech, chavePrivadaPAF_DLLBematech, ref hash, assinarEmOutroArquivo ? 0 : 1);

                if (assinarEmOutroArquivo)
                {
                    // O EAD será gerado no mesmo caminho porém com a extensão ".txt" (ou ".ead" quando o arquivo já for ".txt"), exemplo: o arquivo MEU_ESPELHO.MFD gera o arquivo de EAD MEU_ESPELHO.txt
                    if (resp == 1 && hash.Trim('\0', ' ').Length > 0)
                    {
                        System.IO.FileInfo arquivo = new System.IO.FileInfo(caminhoArquivo);
                        string extensao = "txt";
                        if (arquivo.Extension.ToLower() == ".txt")
                        {
                            extensao = "ead";
                        }
                        string nomeArquivoEAD = caminhoArquivo.Substring(0, caminhoArquivo.Length - arquivo.Extension.Length) + "." + extensao;
                        if (File.Exists(nomeArquivoEAD))
                        {
                            try
                            {
                                File.Delete(nomeArquivoEAD);
                            }
                            catch
                            {
                            }
                        }
                        File.WriteAllText(nomeArquivoEAD, "EAD" + hash.TrimEnd('\0'));
                    }
                }
            }
        }

        private static RSACryptoServiceProvider obterObjetoAssinaturaEAD()
        {
            // The key object is built once and kept in the static rsa field for every later
            // signature. The root element must be RSAKeyValue or an exception is thrown. Child
            // elements with other names are ignored, and each value is Base64-decoded into the
            // matching RSAParameters field.
            if (rsa == null)
            {
                RSAParameters rsaParameters = new RSAParameters();
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(chavePrivadaPAF_Beltaro_XML);
                if (xmlDocument.DocumentElement.Name.Equals("RSAKeyValue"))
                {
                    foreach (XmlNode node in xmlDocument.DocumentElement.ChildNodes)
                    {
                        switch (node.Name)
                        {
                            case "Modulus":
                                rsaParameters.Modulus = Convert.FromBase64String(node.InnerText);
                                break;
                            case "Exponent":
                                rsaParameters.Exponent = Convert.FromBase64String(node.InnerText);
                                break;
                            case "P":
                                rsaParameters.P = Convert.FromBase64String(node.InnerText);
                                break;
                            case "Q":
                                rsaParameters.Q = Convert.FromBase64String(node.InnerText);
                                break;
                            case "DP":
                                rsaParameters.DP = Convert.FromBase64String(node.InnerText);
                                break;
                            case "DQ":
                                rsaParameters.DQ = Convert.FromBase64String(node.InnerText);
                                break;
                            case "InverseQ":
                                rsaParameters.InverseQ = Convert.FromBase64String(node.InnerText);
                                break;
                            case "D":
                                rsaParameters.D = Convert.FromBase64String(node.InnerText);
                                break;
                        }
                    }
                }
                else
                {
                    throw new Exception("Invalid XML RSA key.");
                }

                rsa = new RSACryptoServiceProvider();
                rsa.ImportParameters(rsaParameters);
            }
            return rsa;
        }

        private static string byteArrayToString(byte[] signedBytes)
        {
            // Each byte becomes two lowercase hex digits, so 0x0A is written as "0a" and the
            // output is always twice the input length.
            var hex = new StringBuilder(signedBytes.Length * 2);
            foreach (byte b in signedBytes)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }

        [System.Runtime.InteropServices.DllImportAttribute("sign_bema.dll", EntryPoint = "generateEAD")]
        private static extern int generateEAD(string cNomeArquivo, string cChavePublica, string cChavePrivada, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.VBByRefStr)] ref string cEAD, int iSign);

        /// <summary>
        /// Formata os dados da MFD
        /// </summary>
        /// <param name="DadoInicial">COO ou data dependendo do arquivo enviado</param>
        /// <param name="DadoFinal">COO ou data dependendo do arquivo enviado</param>
        /// <param name="TipoDownload">Tipo de download  C-COO /  D-Data /  X-Flat</param>
        public static void FormatarMFD(String DadoInicial, String DadoFinal, String TipoDownload)
        {
            // Fixed file names under the fiscal-files folder: the MFD read from the printer is
            // expected as "Download.MFD" and the formatted output goes to "ESPELHO.TXT", replacing
            // whatever earlier run left there.
            string caminhoArquivoMFDLido = Path.Combine(Util.PastaArquivosFiscais, "Download.MFD");
            string caminhoArquivoEspelho = Path.Combine(Util.PastaArquivosFiscais, "ESPELHO.TXT");
            string usuario = RenlaZa.ECF.ControleECF.DadosECF.NumeroUsuario.ToString();

            ComunicacaoECF.FormatarDadosMFD(caminhoArquivoMFDLido, caminhoArquivoEspelho, "0", TipoDownload, DadoInicial, DadoFinal, usuario);
        }

        public static string GerarEspelhoMFD(Object dadoInicial, Object dadoFinal, string TipoDownload)
        {
            // With TipoDownload "C", the inputs must be Int32 COO numbers written with six digits;
            // for example, 1 and 25 give "EspelhoMFD_[COO Inicial 000001]_[COO Final 000025].txt".
            // Any other type expects DateTime values written as yyyyMMdd, and a mismatched type
            // throws InvalidCastException.
            return ComunicacaoECF.GerarEspelhoMFD(
                Path.Combine(Util.PastaArquivosFiscais, String.Format("EspelhoMFD_[{0} Inicial {1}]_[{0} Final {2}].txt", (TipoDownload == "C" ? "COO" : "Data"),
                (TipoDownload == "C" ? ((Int32)dadoInicial).ToString("000000") : ((DateTime)dadoInicial).ToString("yyyyMMdd")), (TipoDownload == "C" ? ((Int32)((int)dadoFinal)).ToString("000000") : ((DateTime)dadoFinal).ToString("yyyyMMdd")))), dadoInicial, dadoFinal, TipoDownload,
                ComunicacaoECF.DadosECFAtual.NumeroUsuario.ToString(), chavePublicaPAF_DLLBematech, chavePrivadaPAF_DLLBematech);
        }

        public static void GerarArquivoAtoCotepe1704(Object dadoInicial, Object dadoFinal, string tipoDownload, Data.Enum.TipoArquivoFiscal tipoArquivo)
        {
            // The status window is hidden whether generation returns normally or throws.
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Gerando 'Arquivo AC 17/04'");
            try
            {
                ComunicacaoECF.GerarArquivoAtoCotepe1704(dadoInicial, dadoFinal, tipoDownload, RenlaZa.ECF.ControleECF.DadosECF.NumeroUsuario.ToString(), tipoArquivo, chavePublicaPAF_DLLBematech, chavePrivadaPAF_DLLBematech, true);
            }
            finally
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }
        }

        /// <summary>
        /// Gera arquivo "MF_ECF.mf".
        /// </summary>
        /// <returns>Retorna verdadeiro caso o arquivo tenha sido gerado.</returns>
        public static bool GerarArquivoMF_ECF(bool arquivoReferentePrimeiraRZMes)
        {
            // The name is "<série>_<yyyyMMdd>_<HHmmss>.MF" and is built from the current time, so
            // two calls in the same second produce the same name.
            string nomeArquivoMF_ECF = string.Format("{0}_{1:yyyyMMdd}_{1:HHmmss}.MF", ComunicacaoECF.DadosECFAtual.NumeroSerie, DateTime.Now);
            string caminhoArquivoMF_ECF = Path.Combine(Util.PastaArquivosFiscais,
                                                       nomeArquivoMF_ECF);
            if (Directory.Exists(Util.PastaArquivosFiscais))
            {
                foreach (string arquivoAnterior in Directory.GetFiles(Util.PastaArquivosFiscais, Path.GetFileName(caminhoArquivoMF_ECF.Replace(".MF", ".*"))))
                {
                    try
                    {
                        File.Delete(arquivoAnterior);
                    }
                    catch
                    {
                    }
                }
            }

            // When the file is generated for the first Z reduction of the month, no status window
            // or final message is shown. The same flag is checked again before hiding the status
            // and before showing the result.
            if (!arquivoReferentePrimeiraRZMes)
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Gerando 'Arquivo MF'");
            }
            if (ComunicacaoECF.GerarArquivoMFBinario(caminhoArquivoMF_ECF) && File.Exists(caminhoArquivoMF_ECF))
            {
                // The signature goes into a separate file beside the .MF, named <nome>.txt. Both
                // files are then moved into "<fabricante>\Arquivos Binários".
                IncluirAssinaturaDigitalEAD(caminhoArquivoMF_ECF, true);
                string caminhoPastaArquivosBinarios = Path.Combine(Util.PastaArquivosFiscais, ComunicacaoECF.DadosECFAtual.NomeFabricante, "Arquivos Binários");
                if (!Directory.Exists(caminhoPastaArquivosBinarios))
                {
                    Directory.CreateDirectory(caminhoPastaArquivosBinarios);
                }
                string nomeArquivoEAD = nomeArquivoMF_ECF.Replace(".MF", ".txt");
                // File.Move throws when the destination exists, so any earlier file with the same
                // name is deleted first. A failed delete is ignored and left for the Move to
                // report.
                if (File.Exists(Path.Combine(caminhoPastaArquivosBinarios, nomeArquivoMF_ECF)))
                {
                    try
                    {
                        File.Delete(Path.Combine(caminhoPastaArquivosBinarios, nomeArquivoMF_ECF));
                    }
                    catch
                    {
                    }
                }
                File.Move(caminhoArquivoMF_ECF, Path.Combine(caminhoPastaArquivosBinarios, nomeArquivoMF_ECF));
                // The signature file may be missing when signing produced nothing, and the binary
                // is still moved and reported as generated.
                if (File.Exists(caminhoArquivoMF_ECF.Replace(".MF", ".txt")))
                {
                    if (File.Exists(Path.Combine(caminhoPastaArquivosBinarios, nomeArquivoEAD)))
                    {
                        try
                        {
                            File.Delete(Path.Combine(caminhoPastaArquivosBinarios, nomeArquivoEAD));
                        }
                        catch
                        {
                        }
                    }
                    File.Move(caminhoArquivoMF_ECF.Replace(".MF", ".txt"), Path.Combine(caminhoPastaArquivosBinarios, nomeArquivoEAD));
                }

                if (!arquivoReferentePrimeiraRZMes)
                {
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O arquivo foi gerado em:" + Environment.NewLine + caminhoPastaArquivosBinarios, Data.Enum.TiposMensagem.Alerta);
                }

                return true;
            }
            else
            {
                if (!arquivoReferentePrimeiraRZMes)
                {
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                }

                return false;
            }
        }

        public static bool GerarArquivoMFD_ECF(DateTime dataInicial, DateTime dataFinal, bool arquivoReferentePrimeiraRZMes)
        {
            // Same layout as the MF file: "<série>_<yyyyMMdd>_<HHmmss>.MFD", created in the
            // fiscal-files folder and then moved with its .txt signature.
            string nomeArquivoMFD_ECF = string.Format("{0}_{1:yyyyMMdd}_{1:HHmmss}.MFD", ComunicacaoECF.DadosECFAtual.NumeroSerie, DateTime.Now);
            string caminhoArquivoMFD_ECF = Path.Combine(Util.PastaArquivosFiscais, nomeArquivoMFD_ECF);
            if (Directory.Exists(Util.PastaArquivosFiscais))
            {
                foreach (string arquivoAnterior in Directory.GetFiles(Util.PastaArquivosFiscais, Path.GetFileName(caminhoArquivoMFD_ECF.Replace(".MFD", ".*"))))
                {
                    try
                    {
                        File.Delete(arquivoAnterior);
                    }
                    catch
                    {
                    }
                }
            }

            if (!arquivoReferentePrimeiraRZMes)
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Gerando 'Arquivo MFD'");
            }
            if (ComunicacaoECF.GerarArquivoMFDBinario(caminhoArquivoMFD_ECF, dataInicial, dataFinal) && File.Exists(caminhoArquivoMFD_ECF))
            {
                // The signature is written to <nome>.txt next to the .MFD before both are moved
                // into the manufacturer's folder of binary files.
                IncluirAssinaturaDigitalEAD(caminhoArquivoMFD_ECF, true);
                string caminhoPastaArquivosBinarios = Path.Combine(Util.PastaArquivosFiscais, ComunicacaoECF.DadosECFAtual.NomeFabricante, "Arquivos Binários");
                if (!Directory.Exists(caminhoPastaArquivosBinarios))
                {
                    Directory.CreateDirectory(caminhoPastaArquivosBinarios);
                }
                string nomeArquivoEAD = nomeArquivoMFD_ECF.Replace(".MFD", ".txt");
                if (File.Exists(Path.Combine(caminhoPastaArquivosBinarios, nomeArquivoMFD_ECF)))
                {
                    try
                    {
                        File.Delete(Path.Combine(caminhoPastaArquivosBinarios, nomeArquivoMFD_ECF));
                    }
                    catch
                    {
                    }
                }
                File.Move(caminhoArquivoMFD_ECF, Path.Combine(caminhoPastaArquivosBinarios, nomeArquivoMFD_ECF));

                if (File.Exists(caminhoArquivoMFD_ECF.Replace(".MFD", ".txt")))
                {
                    if (File.Exists(Path.Combine(caminhoPastaArquivosBinarios, nomeArquivoEAD)))
                    {
                        try
                        {
                            File.Delete(Path.Combine(caminhoPastaArquivosBinarios, nomeArquivoEAD));
                        }
                        catch
                        {
                        }
                    }
                    File.Move(caminhoArquivoMFD_ECF.Replace(".MFD", ".txt"), Path.Combine(caminhoPastaArquivosBinarios, nomeArquivoEAD));
                }

                if (!arquivoReferentePrimeiraRZMes)
                {
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O arquivo foi gerado em:" + Environment.NewLine + caminhoPastaArquivosBinarios, Data.Enum.TiposMensagem.Alerta);
                }

                return true;
            }
            else
            {
                if (!arquivoReferentePrimeiraRZMes)
                {
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                }

                return false;
            }
        }

        #endregion

        /// <summary>
        /// Valida se o número de série da impressora conectada é compatível com a inicialização do sistema.
        /// </summary>
        /// <returns>Retorna falso caso o número de série não seja compatível.</returns>
        public static bool ValidarAutorizacaoECFConectado(out string mensagemFalha)
        {
            mensagemFalha = string.Empty;
            // Console mode and query mode skip every check below.
            if (RenlaZa.ECF.ControleECF.Console) return true;

            if (Sistema.ModoConsulta) return true;

            string numeroSerieImpressoraConectada = ComunicacaoECF.ObterNumeroSerieECF();
            // An empty serial is treated as a communication failure whose message has already been
            // shown, so mensagemFalha stays empty and the caller must not show a second message.
            if (Util.IsNullOrTrimEmpty(numeroSerieImpressoraConectada)) // pode ter acontecido algum erro, msg já foi mostrada ao usuário (Sistema.Registro.MensagemFalha)
            {
                mensagemFalha = string.Empty;
                return false;
            }

            Sistema.NumeroSerieECFUtilizado = numeroSerieImpressoraConectada.ToUpper().Trim();

            // Fora do modo de desenvolvimento uma impressora EMULADORA não é aceita.
            if (!CacheDados.ModoDesenvolvimento && numeroSerieImpressoraConectada.ToUpper().Trim().Contains("EMUL")) return false;

            // Verificar se o número de série da impressora conectada é o mesmo da que foi utilizada para inicializar o sistema.
            if (RenlaZa.ECF.ControleECF.DadosECF != null && !numeroSerieImpressoraConectada.ToUpper().Equals(RenlaZa.ECF.ControleECF.DadosECF.NumeroSerie))
            {
                mensagemFalha = string.Format("O número de série do ECF conectado ({0}) não corresponde ao ECF utilizado na inicialização do sistema ({1}).", numeroSerieImpressoraConectada, RenlaZa.ECF.ControleECF.DadosECF.NumeroSerie);
                return false;
            }

            #region Liberação ECF

            // In the national-standard version the connected serial must appear in the list read
            // from the ECF control file. Failing to read that file blocks use just like an
            // unlisted serial does.
            if (Sistema.VersaoClientePadraoNacional)
            {
                string caminhoArquivo;
                List<string> numerosSerieECF;
                double limiteDias;
                if (LerDadosArquivoControleECF(out caminhoArquivo, out numerosSerieECF, out limiteDias))
                {
                    if (!numerosSerieECF.Contains(numeroSerieImpressoraConectada))
                    {
                        mensagemFalha = string.Format("O número de série do ECF conectado ({0}) não está autorizado para este estabelecimento.", numeroSerieImpressoraConectada);
                        Util.GerarLog(TiposLog.Sistema, "ERRO: " + mensagemFalha);
                        return false;
                    }
                }
                else
                {
                    mensagemFalha = "Não foi possível consultar o controle de autorização de uso de ECF.";
                    Util.GerarLog(TiposLog.Sistema, "ERRO: " + mensagemFalha);
                    return false;
                }
            }

            #endregion

            // The CNPJ is read from the printer only until it has passed once. ValidouCNPJECF
            // stays true for the rest of the run, and development mode and PafEcfGeral skip the
            // check entirely.
            if (!CacheDados.ModoDesenvolvimento && !ValidouCNPJECF && !CacheDados.PafEcfGeral)
            {
                //  Verificar se o CNPJ do ECF confere com o CNPJ da empresa
                string numeroCNPJEcf = ComunicacaoECF.ObterCNPJECF();

                // An empty CNPJ from the printer fails the validation with no message.
                if (Util.IsNullOrTrimEmpty(numeroCNPJEcf)) return false;

                string numeroCNPJEcfSemFormatacao = Util.ObterApenasNumeros(numeroCNPJEcf);
                // Only the last 14 digits are kept when the printer returns more, for example when
                // the value is padded with leading digits.
                if (numeroCNPJEcfSemFormatacao.Length > 14)
                {
                    numeroCNPJEcfSemFormatacao = numeroCNPJEcfSemFormatacao.Substring(numeroCNPJEcfSemFormatacao.Length - 14, 14);
                }

                // The comparison runs only when the digits include something other than 0 and 1
                // and contain no run of ten 1s or ten 0s. Otherwise the printer's CNPJ is accepted
                // without comparison.
                if (numeroCNPJEcfSemFormatacao.Replace("0", "").Replace("1", "").Length > 0 &&
                    !numeroCNPJEcfSemFormatacao.Contains("1111111111") &&
                    !numeroCNPJEcfSemFormatacao.Contains("0000000000"))
                {
                    // Both sides are reduced to digits and compared as Int64, so formatting and
                    // leading zeros do not matter: "12.345.678/0001-90" equals "012345678000190".
                    if (!Util.ToInt64(Util.ObterApenasNumeros(numeroCNPJEcf.ToUpper().Trim()))
                        .Equals(Util.ToInt64(Util.ObterApenasNumeros(Sistema.Registro.NumeroSerieRegistroPdv.ToUpper().Trim()))))
                    {
                        mensagemFalha = "O CNPJ cadastrado na impressora fiscal não confere com o CNPJ da empresa" +
                           Environment.NewLine + Environment.NewLine +
                           "CNPJ do ECF: " + Util.FormatarCNPJ(numeroCNPJEcf) + Environment.NewLine +
                           "CNPJ do certificado do sistema: " + Util.FormatarCNPJ(Sistema.Registro.NumeroSerieRegistroPdv) + Environment.NewLine;
                        return false;
                    }
                }

                // Recorded only after the CNPJ passed or was exempted; the next calls skip this
                // block.
                Sistema.CNPJECFUtilizado = Util.FormatarCNPJ(numeroCNPJEcf.Trim());
                ValidouCNPJECF = true;
            }
            return true;
        }

        /// <summary>
        /// Verifica se o número de série da impressora conectada está presente na lista de números de séries aceitos no pdv.
        /// </summary>
        /// <returns>Retorna falso caso o número de série não está na lista de números de séries aceitos.</returns>
        public static bool ValidarECFListadoCertificado(string numeroSerieECF, out string mensagemFalha)
        {
            mensagemFalha = string.Empty;
            if (CacheDados.ModoDesenvolvimento) return true;

            if (CacheDados.ExecutandoAplicativoPDA) return true;

            if (Sistema.ModoHomologacaoTEF || CacheDados.PafEcfGeral) return true;

            // A serial with no digits at all is accepted without looking at the registered list.
            if (Util.IsNullOrTrimEmpty(Util.ObterApenasNumeros(numeroSerieECF))) return true;

            bool ecfAceito = false;
            if (!Util.IsNullOrEmpty(Sistema.Registro.NumerosSerieECF))
            {
                foreach (ImpressoraRegistro impressoraRegistro in Sistema.Registro.NumerosSerieECF)
                {
                    if (Util.ObterApenasNumeros(impressoraRegistro.NumeroSerieECF) == Util.ObterApenasNumeros(numeroSerieECF))
                    {
                        ecfAceito = true;
                        break;
                    }
                    // No caso do fabricante 2 (bematech) se não conseguiu identificar o numero de série completo, retornando apenas os dígitos finais N(12)
                    // o ecf será validado se o N(12) finais da sequencia registrada para validação forem iguais aos digitos finais do número de série retornado.
                    else if (ComunicacaoECF.ObterFabricanteECF() == Data.Enum.FabricantesECF.BEMATECH &&
                             impressoraRegistro.NumeroSerieECF != null && impressoraRegistro.NumeroSerieECF.Length >= 12 &&
                             numeroSerieECF != null && numeroSerieECF.Length >= 12 &&
                             impressoraRegistro.NumeroSerieECF.Substring(impressoraRegistro.NumeroSerieECF.Length - 12, 12) == numeroSerieECF.Substring(numeroSerieECF.Length - 12, 12))
                    {
                        ecfAceito = true;
                        break;
                    }
                }
            }

            if (!ecfAceito)
            {
                // An unregistered printer is blocked during the support's business hours (going by
                // the printer's clock), or once more than 5 Z reductions have been made. Otherwise
                // it only shows a warning and is still accepted.
                DateTime dataHoraImpressora = ComunicacaoECF.ObterDataHora();
                int reducoesRealizadas = ECF.VerificarQtdReducoesZ(numeroSerieECF);
                //Bloqueio ECF Não autorizado:
                //      No horário comercial do suporte ou se o número de Reduções Z realizadas for maior que 5
                if (Sistema.VerificarHorarioComercialSuporte(dataHoraImpressora) || reducoesRealizadas > 5)
                {
                    mensagemFalha = string.Format("ATENÇÃO! O número de série do ECF conectado ({0}) não foi reconhecido, portanto não será possível utiliza-lo." + Environment.NewLine + Environment.NewLine + "Por favor, entre em contato com a Melnorel.", numeroSerieECF);
                    return false;
                }
                else
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("ATENÇÃO! O número de série do ECF conectado ({0}) não foi reconhecido, portanto seu uso será bloqueado em breve!!" + Environment.NewLine + Environment.NewLine + "Por favor, entre em contato com a Melnorel para regularizar essa situação.", numeroSerieECF), Data.Enum.TiposMensagem.Erro);
                }
            }
            return true;
        }

        public static void RegistrarNumeroSerieECFUtilizado(string numeroSerieECF)
        {
            // The serial is stored in lower case here, while ValidarAutorizacaoECFConectado stores
            // it in upper case.
            Sistema.NumeroSerieECFUtilizado = numeroSerieECF.ToLower();
        }

        /// <summary>
        /// Valida a diferença entre os relógios da CPU e ECF
        /// </summary>
        public static bool ValidarDiferencaDataHoraEcfComputador(out bool falhaComunicacaoECF)
        {
            falhaComunicacaoECF = false;

            if (ComunicacaoECF.Console) return true;

            if (Sistema.ModoConsulta) return true;

            if (Sistema.ModoDesenvolvimento) return true;

            DateTime dataHoraECF = ComunicacaoECF.ObterDataHora();
            // DateTime.MinValue from the printer means it could not be read. This is reported
            // through falhaComunicacaoECF, not as a clock mismatch.
            if (dataHoraECF == DateTime.MinValue)
            {
                falhaComunicacaoECF = true;
                return false;
            }
            DateTime dataHoraAtual = DateTime.Now;
            // A nonzero day count means the clocks are at least 24 hours apart. Otherwise the
            // limit is 150 minutes, or 60 in PafEcfGeral. For example, with the printer at 10:00
            // and the computer at 12:31 the difference is -151 minutes, which is over the
            // 150-minute limit.
            int diferencaDias = dataHoraECF.Subtract(dataHoraAtual).Days;
            double diferencaMinutos = dataHoraECF.Subtract(dataHoraAtual).TotalMinutes;
            double maximoAceito = 150; // 2:30 em minutos
            string maximoAceitoTexto = "2 horas e meia";
            if (CacheDados.PafEcfGeral)
            {
                maximoAceito = 60; // 1 hora em minutos
                maximoAceitoTexto = "1 hora";
            }
            if (diferencaDias != 0 || (Math.Abs(diferencaMinutos) > maximoAceito))
            {
                string mensagemFalha = null;
                Util.GerarLog(TiposLog.Sistema, "Detectada divergência de horários entre CPU e ECF acima do limite aceito. Vai verificar se é devido ao horário de verão");
                // A difference over the limit is forgiven only when both daylight-saving checks
                // ran without error and their results differ, outside the support's business
                // hours, and never in PafEcfGeral.
                bool calculoHorarioVerao = Sistema.VerificarVigenciaHorarioVerao(dataHoraECF, out mensagemFalha);
                bool calculoHorarioVeraoImpressora = false;
                if (Util.IsNullOrTrimEmpty(mensagemFalha))
                {
                    mensagemFalha = null;
                    // The printer's daylight-saving state is only queried when the system-side
                    // check produced no error message.
                    calculoHorarioVeraoImpressora = ComunicacaoECF.VerificarECFHorarioVerao(out mensagemFalha);
                }
                if (!Util.IsNullOrTrimEmpty(mensagemFalha))
                {
                    Util.GerarLog(TiposLog.Sistema, "Erro na verificação de horário de verão, após detectada a diferença nos relógios do CPU e do ECF: " + mensagemFalha);
                }
                if (!Util.IsNullOrTrimEmpty(mensagemFalha) || calculoHorarioVeraoImpressora == calculoHorarioVerao ||
                    Sistema.VerificarHorarioComercialSuporte() || CacheDados.PafEcfGeral)
                {
                    Util.GerarLog(TiposLog.Sistema, "Detectada diferença de relógio maior que " + maximoAceitoTexto + " entre CPU e ECF. Relógio ECF: " + dataHoraECF.ToString());
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO: A diferença entre os relógios do computador e do ECF está maior do que " + maximoAceitoTexto + "." +
                                  "\nO sistema será encerrado. Por favor, acerte os relógios e reinicie o sistema." + Environment.NewLine + Environment.NewLine +
                                  "Relógio ECF: " + dataHoraECF.ToString() + Environment.NewLine +
                                  "Relógio CPU: " + dataHoraAtual.ToString(), Data.Enum.TiposMensagem.Erro);
                    // The message tells the user the system will be closed, but the closing itself
                    // is left to the caller when this returns false.
                    return false;
                }
            }

            return true;
        }
    }
}
