/*
 * Acts as a static front for SAT fiscal devices. DefinirFabricanteSAT must run first: it stores
 * the chosen vendor's ISAT implementation in the shared apiSAT field. It then copies that vendor's
 * library files from a Config folder into the executable folder and the system directory, and
 * applies the vendor's log settings. The operation methods each log their inputs, call apiSAT and
 * log the raw reply. They then parse the pipe-separated reply into a RetornoSAT, using either a
 * standard layout or a sale and cancellation layout. Other methods build fixed development-mode
 * XML header blocks, read a tag out of a CF-e XML document, or cast apiSAT to MIDe for card and
 * integrator calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
namespace Melnorel.RenlaZa.SAT
{
    public static class SAT
    {
        /// <summary>
        /// Set only after configurar finishes without an exception, so a failed configuration is
        /// retried on the next DefinirFabricanteSAT. It is never reset, so selecting a different
        /// vendor later skips configuration for that vendor.
        /// </summary>
        private static bool jaConfigurou = false;
        /// <summary>
        /// Set by DefinirFabricanteSAT after a successful copy and never reset. A later call for a
        /// different vendor returns early from copiarArquivosNecessarios, so that vendor's files
        /// are not copied.
        /// </summary>
        private static bool copiouArquivos = false;
        /// <summary>
        /// The vendor implementation shared by every operation method. It stays null until
        /// DefinirFabricanteSAT matches a vendor, so operation calls made before then throw
        /// NullReferenceException.
        /// </summary>
        private static ISAT apiSAT;
        /// <summary>
        /// Runs its steps in order: vendor instance, file copy, configuration and, for Dimep, the
        /// library load. The first failing step's message is returned and the later steps are
        /// skipped.
        /// </summary>
        public static ResultadoMetodo DefinirFabricanteSAT(FabricanteSAT fabricanteSAT)
        {
            // An unmatched value falls to default and leaves apiSAT as it was, so an earlier
            // vendor stays selected. The not-identified failure comes back only when no vendor was
            // ever set.
            switch (fabricanteSAT)
            {
                case FabricanteSAT.Sefaz:
                    apiSAT = new Sefaz();
                    break;
                case FabricanteSAT.Dimep:
                    apiSAT = new Dimep();
                    break;
                case FabricanteSAT.Sweda:
                    apiSAT = new Sweda();
                    break;
                case FabricanteSAT.Kryptus:
                    apiSAT = new Kryptus();
                    break;
                case FabricanteSAT.Bematech:
                    apiSAT = new Bematech();
                    break;
                case FabricanteSAT.Tanca:
                    apiSAT = new Tanca();
                    break;
                case FabricanteSAT.Urano:
                    apiSAT = new Urano();
                    break;
                case FabricanteSAT.MIDe:
                    apiSAT = new MIDe();
                    break;
                case FabricanteSAT.Daruma:
                    apiSAT = new Daruma();
                    break;
                case FabricanteSAT.Elgin:
                    apiSAT = new Elgin();
                    break;
                default:
                    break;
            }
            // Starts as success and is replaced by a failure result from whichever step fails.
            ResultadoMetodo resultado = new ResultadoMetodo(true);
            if (apiSAT != null)
            {
                // Files are copied before configuring because the Bematech branch of configurar
                // edits bemasat.xml in the executable folder, which the copy has just refreshed
                // from Config. Windows matches BemaSAT.xml and bemasat.xml without regard to case.
                ResultadoMetodo resultadoDlls = copiarArquivosNecessarios();
                if (resultadoDlls.Sucesso)
                {
                    // The flag is set here rather than inside copiarArquivosNecessarios, so its
                    // early return only applies after a copy made through this method has
                    // succeeded.
                    copiouArquivos = true;
                    ResultadoMetodo resultadoConfiguracao = configurar();
                    if (resultadoConfiguracao.Sucesso)
                    {
                        // Setacando qual DLL vamos usar
                        if (apiSAT is Dimep)
                        {
                            // On the first selection copiarArquivosNecessarios has already loaded
                            // dllsat.dll. On later calls that method returns early, so this is the
                            // only load that runs.
                            Util.LoadLibraryX("dllsat.dll");
                            try
                            {
                                throw new Exception("");//Contornando o stack overflow na emissão da primeira nota da impressora Dimep
                            }
                            catch
                            {
                                // ignored
                            }
                        }
                    }
                    else
                    {
                        resultado = new ResultadoMetodo(false, resultadoConfiguracao.Mensagem);
                    }
                }
                else
                {
                    resultado = new ResultadoMetodo(false, resultadoDlls.Mensagem);
                }
            }
            else
            {
                resultado = new ResultadoMetodo(false, "Não foi possível identificar o fabricante do SAT.");
            }
            return resultado;
        }

        /// <summary>
        /// Only Bematech and Daruma instances get changes, and both take their log level from
        /// CacheDados.GerarLogsAdicionais. Every other vendor just marks configuration as done. A
        /// failure returns the exception details without setting jaConfigurou.
        /// </summary>
        private static ResultadoMetodo configurar()
        {
            if (jaConfigurou)
            {
                return new ResultadoMetodo(true);
            }

            if (apiSAT is Bematech)
            {
                try
                {
                    // The Bematech XML in the executable folder receives the log folder at
                    // Sistema/Path and level "2" when extra logs are on, otherwise "1". The edited
                    // file then overwrites the copy in the system directory.
                    string pathLog = Util.PastaLogs;
                    string arquivoConfigBema = Path.Combine(Util.PastaExecutavel, "bemasat.xml");
                    string arquivoConfigBemaDestino = Path.Combine(Environment.SystemDirectory, "bemasat.xml");
                    Util.EditarTagXML(arquivoConfigBema, "Sistema/Path", pathLog);
                    Util.EditarTagXML(arquivoConfigBema, "Sistema/NivelLog", CacheDados.GerarLogsAdicionais ? "2" : "1");
                    if (File.Exists(arquivoConfigBemaDestino))
                    {
                        // Resetting the attributes clears a read-only flag, since File.Copy with
                        // overwrite fails on a read-only destination.
                        File.SetAttributes(arquivoConfigBemaDestino, FileAttributes.Archive | FileAttributes.Normal);
                    }
                    File.Copy(arquivoConfigBema, arquivoConfigBemaDestino, true);
                }
                catch (Exception exception)
                {
                    return new ResultadoMetodo(false, "Erro na configuração do SAT: " + Util.GetExceptionDetails(exception));
                }
            }
            else if (apiSAT is Daruma)
            {
                try
                {
                    // For Daruma, the Log key in the CONFIGURACAO section of sat.ini in the
                    // executable folder becomes "1" or "0".
                    Util.AlterarCampoArquivoIni(Path.Combine(Util.PastaExecutavel, "sat.ini"), "CONFIGURACAO", "Log", CacheDados.GerarLogsAdicionais ? "1" : "0");
                }
                catch (Exception exception)
                {
                    return new ResultadoMetodo(false, "Erro na configuração do SAT: " + Util.GetExceptionDetails(exception));
                }
            }
            jaConfigurou = true;
            return new ResultadoMetodo(true);
        }

        /// <summary>
        /// Builds the vendor's file list and copies each file from Config into the executable
        /// folder and the system directory. It returns failure at the first file found in neither
        /// Config nor the executable folder, and files handled before that stay copied. Copy errors
        /// are swallowed, so success only means every file was found.
        /// </summary>
        private static ResultadoMetodo copiarArquivosNecessarios()
        {
            if (copiouArquivos)
            {
                return new ResultadoMetodo(true);
            }
            // This relative path is resolved against the process's current directory, not
            // BaseDirectory, so the source folder depends on where the process was started.
            string pastaConfig = @"..\Config";
            string pastaExecutavel = AppDomain.CurrentDomain.BaseDirectory;
            string pastaSystem32 = Environment.SystemDirectory;
            // Keys are source names in Config; a value is the name to write, or null to keep the
            // source name. Sefaz's satSimuladorSefaz.dll is written as sat.dll, while Dimep's
            // files keep their names. MIDe matches no branch here, so its list stays empty and the
            // method succeeds without copying anything.
            var arquivosNecessarios = new Dictionary<string, string>();//nome original e nome para gravar

            if (apiSAT is Dimep)
            {
                arquivosNecessarios.Add("dllsat.dll", null);
                arquivosNecessarios.Add("zlib.dll", null);
                arquivosNecessarios.Add("discoverySAT.dll", null);
            }
            else if (apiSAT is Sweda)
            {
                arquivosNecessarios.Add("SATDLL.dll", null);
                arquivosNecessarios.Add("iconv.dll", null);
                arquivosNecessarios.Add("libxml2.dll", null);
                arquivosNecessarios.Add("zlib1.dll", null);
                arquivosNecessarios.Add("msvcp100.dll", null);
                arquivosNecessarios.Add("msvcr100.dll", null);
            }
            else if (apiSAT is Sefaz)
            {
                arquivosNecessarios.Add("satSimuladorSefaz.dll", "sat.dll");
            }
            else if (apiSAT is Bematech)
            {
                arquivosNecessarios.Add("BemaSAT32.dll", null);
                arquivosNecessarios.Add("BemaSAT.xml", null);
            }
            else if (apiSAT is Kryptus)
            {
                arquivosNecessarios.Add("SAT_stdcall_Kryptus.dll", "SAT.dll");
            }
            else if (apiSAT is Tanca)
            {
                arquivosNecessarios.Add("SAT_Tanca.dll", "SAT.dll");
            }
            else if (apiSAT is Urano)
            {
                arquivosNecessarios.Add("SAT_Urano.dll", "SAT.dll");
            }
            else if (apiSAT is Daruma)
            {
                arquivosNecessarios.Add("DarumaSAT32.dll", null);
            }
            else if (apiSAT is Elgin)
            {
                arquivosNecessarios.Add("ElginSAT32.dll", null);
                arquivosNecessarios.Add("libgcc_s_dw2-1.dll", null);
                arquivosNecessarios.Add("libstdc++-6.dll", null);
                arquivosNecessarios.Add("libwinpthread-1.dll", null);
                arquivosNecessarios.Add("Qt5Core.dll", null);
                arquivosNecessarios.Add("Qt5Network.dll", null);
            }

            foreach (string arquivosNecessario in arquivosNecessarios.Keys)
            {
                // A file found only in the executable folder passes this check. The copies below
                // read from Config, so they throw, the error is ignored, and the existing file
                // stays in place.
                if ((!File.Exists(pastaConfig + @"\" + arquivosNecessario)) && (!File.Exists(pastaExecutavel + @"\" + arquivosNecessario)))
                {
                    return new ResultadoMetodo(false, "O arquivo '" + arquivosNecessario.ToUpper() + "', necessário para o funcionamento correto da impressora, não foi encontrado");
                }
                // A null or blank target name falls back to the source name.
                string nomeArquivoDisponibilizar = Util.IsNullOrTrimEmpty(arquivosNecessarios[arquivosNecessario]) ? arquivosNecessario : arquivosNecessarios[arquivosNecessario];
                try
                {
                    var pathARquivoGravar = Path.Combine(pastaExecutavel, nomeArquivoDisponibilizar);
                    if (File.Exists(pathARquivoGravar))
                    {
                        File.SetAttributes(pathARquivoGravar, FileAttributes.Archive | FileAttributes.Normal);
                    }
                    File.Copy(pastaConfig + @"\" + arquivosNecessario, pathARquivoGravar, true);
                }
                catch
                {
                    //caso o arquivo existir, entrará em uso e não poderá ser atualizado. Porém, atualizando manualmente
                    // o arquivo, por exemplo, BemaSAT.xml, será necessário sobrescrever apenas o que for alterado desse arquivo
                }
                try
                {
                    // msvcr100.dll from the Sweda list goes to the executable folder only. Every
                    // other file is also copied to the system directory, for example Kryptus's
                    // library lands there as SAT.dll.
                    if (arquivosNecessario != "msvcr100.dll")
                    {
                        var pathARquivoGravar = Path.Combine(pastaSystem32, nomeArquivoDisponibilizar);
                        if (File.Exists(pathARquivoGravar))
                        {
                            File.SetAttributes(pathARquivoGravar, FileAttributes.Archive | FileAttributes.Normal);
                        }
                        File.Copy(Path.Combine(pastaConfig, arquivosNecessario), pathARquivoGravar, true);
                    }
                }
                catch
                {
                    //ignora pois não sabemos se o Elgin no system32 ou não
                }
            }
            if (apiSAT is Dimep)
            {
                // The library is loaded only after its copies are in place. DefinirFabricanteSAT
                // repeats the load after configuration.
                Util.LoadLibraryX("dllsat.dll");
                try
                {
                    throw new Exception("Contornando stack overflow com Dimep.");
                    //Contornando o stack overflow na emissão da primeira nota da impressora Dimep
                }
                catch
                {
                    // ignored
                }
            }
            return new ResultadoMetodo(true);
        }

        /// <summary>
        /// This returns null outside development mode, so the caller must supply its own header.
        /// Each vendor branch returns fixed test values. The AssociadoBeltaro check is reached only
        /// when no vendor matched.
        /// </summary>
        public static XElement GerarXmlBlocoIdentificacaoCFeSAT(Data.SAT dadosEquipamentoSAT)
        {
            if (!CacheDados.ModoDesenvolvimento)
            {
                return null;
            }
            // dadosEquipamentoSAT is read only after every vendor check. A null argument therefore
            // throws NullReferenceException only when apiSAT matches no vendor, which includes
            // apiSAT still being null.
            if (apiSAT is Dimep)
            {
                // Besides its CNPJ, the Dimep block differs from the other vendor blocks in
                // numeroCaixa, which is 115 instead of 001.
                return new XElement("ide",
                    new XElement("CNPJ", "16716114000172"),
                    new XElement("signAC", "SGR-SAT SISTEMA DE GESTAO E RETAGUARDA DO SAT"),
                    new XElement("numeroCaixa", "115"));
            }
            if (apiSAT is Sweda)
            {
                return new XElement("ide",
                    new XElement("CNPJ", "10615281000140"),
                    new XElement("signAC", "SGR-SAT SISTEMA DE GESTAO E RETAGUARDA DO SAT"),
                    new XElement("numeroCaixa", "001"));
            }
            if (apiSAT is Bematech)
            {
                return new XElement("ide",
                    new XElement("CNPJ", "16716114000172"),
                    new XElement("signAC", "SGR-SAT SISTEMA DE GESTAO E RETAGUARDA DO SAT"),
                    new XElement("numeroCaixa", "001"));
            }
            if (apiSAT is Kryptus)
            {
                return new XElement("ide",
                    new XElement("CNPJ", "16716114000172"),
                    new XElement("signAC", "SGR-SAT SISTEMA DE GESTAO E RETAGUARDA DO SAT"),
                    new XElement("numeroCaixa", "001"));
            }
            if (apiSAT is Tanca)
            {
                return new XElement("ide",
                    new XElement("CNPJ", "16716114000172"),
                    new XElement("signAC", "SGR-SAT SISTEMA DE GESTAO E RETAGUARDA DO SAT"),
                    new XElement("numeroCaixa", "001"));
            }
            if (apiSAT is Urano)
            {
                return new XElement("ide",
                    new XElement("CNPJ", "16716114000172"),
                    new XElement("signAC", "SGR-SAT SISTEMA DE GESTAO E RETAGUARDA DO SAT"),
                    new XElement("numeroCaixa", "001"));
            }
            if (apiSAT is MIDe)
            {
                return new XElement("ide",
                    new XElement("CNPJ", "54517628000198"),
                    new XElement("signAC", "SGR-SAT SISTEMA DE GESTAO E RETAGUARDA DO SAT"),
                    new XElement("numeroCaixa", "001"));
            }
            if (apiSAT is Daruma)
            {
                return new XElement("ide",
                    new XElement("CNPJ", "16716114000172"),
                    new XElement("signAC", "SGR-SAT SISTEMA DE GESTAO E RETAGUARDA DO SAT"),
                    new XElement("numeroCaixa", "001"));
            }
            if (apiSAT is Elgin)
            {
                return new XElement("ide",
                    new XElement("CNPJ", "14200166000166"),
                    new XElement("signAC", "SGR-SAT SISTEMA DE GESTAO E RETAGUARDA DO SAT"),
                    new XElement("numeroCaixa", "001"));
            }
            if (dadosEquipamentoSAT.AssociadoBeltaro)
            {
                //CNPJ Associado Beltaro
                return new XElement("ide",
                    new XElement("CNPJ", "54517628000198"),
                    new XElement("signAC", "SGR-SAT SISTEMA DE GESTAO E RETAGUARDA DO SAT"),
                    new XElement("numeroCaixa", "001"));

            }
            // Reached when apiSAT matches no vendor, or is still null, and AssociadoBeltaro is
            // false.
            return new XElement("ide",
                    new XElement("CNPJ", "04582447000177"),
                    new XElement("signAC", "AYrHF76CJT8nKaHsl0xF9qyYj5HvX4r4xmqoB97jY0VB+cxjgsNoF3M6T1nPO+AKNeQ76uyqX0E6pM9MrPpK9TsuSoGbMJlp/SopoU1iBm1ziFRP2Ay0r+A1pJcP/jpHSYZ4kOsMlj+6VcKKav5drwKO+Oy5H5if7pJofpxMXPDTIus2PBMHx78Yq4eaAIdoAL5RmIyxHx/fGlP6a9+dJwO1/xexHynxXRqBKsFb4AoIZkmckrMfJJSwjIwnGY67ZbVtAJqQ/gvb0YmNICqmQXOhnL8x0i7RSbs2eMaSztiiFcfQZIuJ8XnQYhHpDpviru+dF6iuEC+HjurIC67QXw=="),
                    new XElement("numeroCaixa", "001"));
        }


        /// <summary>
        /// Builds the emit block in the same way: null outside development mode, otherwise fixed
        /// values chosen by vendor. Sweda, Tanca and Urano blocks have no IM or cRegTribISSQN, and
        /// Kryptus has IM but no cRegTribISSQN. Daruma and Elgin set indRatISSQN to N while all the
        /// others use S.
        /// </summary>
        public static XElement GerarXmlBlocoIdentificacaoEmitenteCFeSAT()
        {
            if (!CacheDados.ModoDesenvolvimento)
            {
                return null;
            }
            if (apiSAT is Dimep)
            {
                return new XElement("emit",
                    new XElement("CNPJ", "61099008000141"),
                    new XElement("IE", "111111111111"),
                    new XElement("IM", "123123"),
                    new XElement("cRegTribISSQN", "1"),
                    new XElement("indRatISSQN", "S"));
            }
            if (apiSAT is Sweda)
            {
                return new XElement("emit",
                    new XElement("CNPJ", "53485215000106"),
                    new XElement("IE", "111072115110"),
                    new XElement("indRatISSQN", "S"));
            }
            if (apiSAT is Bematech)
            {
                return new XElement("emit",
                    new XElement("CNPJ", "82373077000171"),
                    new XElement("IE", "111111111111"),
                    new XElement("IM", "123123"),
                    new XElement("cRegTribISSQN", "1"),
                    new XElement("indRatISSQN", "S"));
            }
            if (apiSAT is Kryptus)
            {
                return new XElement("emit",
                    new XElement("CNPJ", "05761098000113"),
                    new XElement("IE", "111111111111"),
                    new XElement("IM", "123123"),
                    new XElement("indRatISSQN", "S"));
            }
            if (apiSAT is Tanca)
            {
                return new XElement("emit",
                            new XElement("CNPJ", "08723218000186"),
                            new XElement("IE", "149626224113"),
                            new XElement("indRatISSQN", "S"));
            }
            if (apiSAT is Urano)
            {
                return new XElement("emit",
                            new XElement("CNPJ", "88979042000167"),
                            new XElement("IE", "111111111111"),
                            new XElement("indRatISSQN", "S"));
            }
            if (apiSAT is MIDe)
            {
                return new XElement("emit",
                            new XElement("CNPJ", "14200166000166"),
                            new XElement("IE", "111111111111"),
                            new XElement("IM", "123123"),
                            new XElement("cRegTribISSQN", "1"),
                            new XElement("indRatISSQN", "S"));
            }
            if (apiSAT is Daruma)
            {
                return new XElement("emit",
                            new XElement("CNPJ", "45170289000125"),
                            new XElement("IE", "688023460111"),
                            new XElement("IM", "123123"),
                            new XElement("cRegTribISSQN", "1"),
                            new XElement("indRatISSQN", "N"));
            }
            if (apiSAT is Elgin)
            {
                return new XElement("emit",
                    new XElement("CNPJ", "14200166000166"),
                    new XElement("IE", "111111111111"),
                    new XElement("IM", "111111"),
                    new XElement("cRegTribISSQN", "1"),
                    new XElement("indRatISSQN", "N"));
            }
            // Fallback when apiSAT matches no vendor, including when it is null. Unlike the ide
            // block, there is no argument to check first.
            return new XElement("emit",
                            new XElement("CNPJ", "11111111111111"),
                            new XElement("IE", "111111111111"),
                            new XElement("IM", "123123"),
                            new XElement("cRegTribISSQN", "1"),
                            new XElement("indRatISSQN", "S"));
        }

        /// <summary>
        /// Returns the trimmed text of the first matching tag. numeroItem above zero limits the
        /// search to the det element whose first attribute equals that number, and nomeTagPai keeps
        /// only tags whose direct parent has that name. For example, ("vProd", "prod", true, 2)
        /// yields the vProd text under prod in the det whose first attribute is "2", or "0" if
        /// there is none. XDocument.Parse throws on malformed XML.
        /// </summary>
        public static string ObterValorTagCFeSAT(string xmlCFeSAT, string nomeTag, string nomeTagPai, bool isNumero, int? numeroItem)
        {
            var xDoc = XDocument.Parse(xmlCFeSAT);
            string retorno = "";

            IEnumerable<XElement> nosDescendentes;

            // A null, zero or negative numeroItem searches the whole document.
            if ((numeroItem.HasValue) && (numeroItem > 0))
            {
                nosDescendentes = xDoc.Descendants("det");
                if (nosDescendentes.Any())
                {
                    // First throws InvalidOperationException when det elements exist but none has
                    // a matching first attribute. With no det elements the empty sequence is kept,
                    // and the result is blank, or "0" for numbers.
                    nosDescendentes = nosDescendentes.First(e => e.FirstAttribute.Value == numeroItem.ToString()).Descendants(nomeTag);
                }
            }
            else
            {
                nosDescendentes = xDoc.Descendants(nomeTag);
            }
            if (nosDescendentes.Any())
            {
                if (Util.IsNullOrTrimEmpty(nomeTagPai))
                {
                    retorno = nosDescendentes.First().Value.Trim();
                }
                else
                {
                    // Only the first tag whose direct parent is nomeTagPai counts; when none
                    // matches, the result stays blank.
                    XElement nodoParent = nosDescendentes.FirstOrDefault(e => e.Parent.Name == nomeTagPai);
                    if (nodoParent != null)
                    {
                        retorno = nodoParent.Value.Trim();
                    }
                }
            }
            // A missing tag returns "0" when isNumero is true and "" when it is false.
            if (isNumero && Util.IsNullOrEmpty(retorno))
            {
                retorno = "0";
            }
            return retorno;
        }

        /// <summary>
        /// Parses replies of non-sale commands, whose first five pipe-separated fields are session,
        /// return code, description, SEFAZ code and SEFAZ message. The two texts pass through the
        /// vendor's AjustarEncoding. A reply with fewer than five fields is invalid.
        /// </summary>
        private static RetornoSAT tratarRetornoPadrao(string retornoSATTexto)
        {
            var retornoSAT = new RetornoSAT();
            var arrRetornoSAT = retornoSATTexto.Split('|');
            retornoSAT.IsValido = (arrRetornoSAT.Length >= 5);
            if (retornoSAT.IsValido)
            {
                retornoSAT.NumeroSessao = (arrRetornoSAT[0] ?? string.Empty).Trim();
                retornoSAT.CodigoRetorno = (arrRetornoSAT[1] ?? string.Empty).Trim();
                retornoSAT.DescricaoRetorno = (apiSAT.AjustarEncoding(arrRetornoSAT[2]) ?? string.Empty).Trim();
                retornoSAT.CodigoMensagemSEFAZ = (arrRetornoSAT[3] ?? string.Empty).Trim();
                retornoSAT.MensagemSEFAZ = (apiSAT.AjustarEncoding(arrRetornoSAT[4]) ?? string.Empty).Trim();
                // Success is judged by suffix: "08000" and "10000" count as success, and "08001"
                // does not.
                retornoSAT.SucessoOperacao = retornoSAT.CodigoRetorno.EndsWith("000");

                // Only a reply with code 10000 gets the extended parse, which needs at least 25
                // fields. With fewer, the reply is marked invalid even though the basic fields
                // were filled, and the description is overwritten below.
                if (retornoSAT.CodigoRetorno == "10000")
                {
                    retornoSAT.IsValido = (arrRetornoSAT.Length >= 25);
                    if (retornoSAT.IsValido)
                    {
                        DateTime data;
                        retornoSAT.NumeroSerieSAT = (arrRetornoSAT[5] ?? string.Empty).Trim();
                        // The fixed '.' separator makes "0.07" parse as 0.07 whatever the machine
                        // culture, and a blank field becomes 0. Fields 6 to 16 and 20 to 22 are
                        // not read.
                        NumberFormatInfo provider = new NumberFormatInfo();
                        provider.NumberDecimalSeparator = ".";

                        retornoSAT.VersaoLeiauteCFe = Convert.ToDouble(Util.IsNullOrTrimEmpty(arrRetornoSAT[19]) ? "0" : arrRetornoSAT[19].Trim(), provider);
                        retornoSAT.VersaoSoftwareBasico = (arrRetornoSAT[18] ?? string.Empty).Trim();

                        // Each timestamp tries the compact format, then the slashed one. If
                        // neither parses, the property keeps its default. A null provider means
                        // the current culture.
                        if (DateTime.TryParseExact((arrRetornoSAT[17] ?? string.Empty).Trim(), "yyyyMMddHHmmss", null, DateTimeStyles.None, out data))
                        {
                            retornoSAT.DataHoraAtual = data;
                        }
                        else if (DateTime.TryParseExact((arrRetornoSAT[17] ?? string.Empty).Trim(), "dd/MM/yyyy HH:mm:ss", null, DateTimeStyles.None, out data))
                        {
                            retornoSAT.DataHoraAtual = data;
                        }

                        // An eight-character, date-only value gets six zeros appended, so it
                        // parses as midnight in the compact format. Only field 24 is padded; field
                        // 23 is parsed untrimmed as it stands.
                        if ((arrRetornoSAT[24] ?? string.Empty).Trim().Length == 8)
                        {
                            arrRetornoSAT[24] += "000000";
                        }

                        if (DateTime.TryParseExact(arrRetornoSAT[23], "yyyyMMddHHmmss", null, DateTimeStyles.None, out data))
                        {
                            retornoSAT.DataHoraUltimoEnvioCupomSEFAZ = data;
                        }
                        else if (DateTime.TryParseExact(arrRetornoSAT[23], "dd/MM/yyyy HH:mm:ss", null, DateTimeStyles.None, out data))
                        {
                            retornoSAT.DataHoraUltimoEnvioCupomSEFAZ = data;
                        }

                        if (DateTime.TryParseExact(arrRetornoSAT[24], "yyyyMMddHHmmss", null, DateTimeStyles.None, out data))
                        {
                            retornoSAT.DataHoraUltimaComunicacaoSEFAZ = data;
                        }
                        else if (DateTime.TryParseExact(arrRetornoSAT[24], "dd/MM/yyyy HH:mm:ss", null, DateTimeStyles.None, out data))
                        {
                            retornoSAT.DataHoraUltimaComunicacaoSEFAZ = data;
                        }
                    }
                }
            }
            // For an invalid reply, a reply with no pipe is kept whole as the description, such as
            // a plain error text. Any other shape gets the generic message.
            if (!retornoSAT.IsValido)
            {
                retornoSAT.DescricaoRetorno = arrRetornoSAT.Length == 1 ? (arrRetornoSAT[0] ?? string.Empty).Trim() : "Retorno do SAT fora do padrão especificado.";
            }
            return retornoSAT;
        }

        /// <summary>
        /// Parses as the other overload, then attaches the integrator responses, even when the
        /// parse failed or the catch branch replaced the result.
        /// </summary>
        private static RetornoSAT tratarRetornoVendaCancelamento(int numeroSessaoEnviado, string retornoSATTexto,
            IList<RetornoIntegradorFiscal> listaRetornoIntegradorFiscal)
        {
            var retornoSAT = tratarRetornoVendaCancelamento(numeroSessaoEnviado, retornoSATTexto);
            retornoSAT.ListaRespostaFiscalMFE = listaRetornoIntegradorFiscal;
            return retornoSAT;
        }

        /// <summary>
        /// Parses replies to sale, cancellation and end-to-end test calls. It checks the field
        /// count, detects an MFE reply, matches the session number, then fills fields in one of two
        /// layouts. Any exception while reading, such as an index past the fields, bad Base64 or a
        /// bad date, is caught, and a fresh RetornoSAT with the generic message is returned.
        /// </summary>
        private static RetornoSAT tratarRetornoVendaCancelamento(int numeroSessaoEnviado, string retornoSATTexto)
        {
            var retornoSAT = new RetornoSAT();
            var arrRetornoSAT = retornoSATTexto.Split('|');
            retornoSAT.SucessoOperacao = false;

            bool isMFE = false;
            // For example, "123|09000|..." is treated as MFE. The length check avoids an index
            // error on a single-field reply.
            if ((arrRetornoSAT.Length > 1) && (arrRetornoSAT[1].StartsWith("090")))
            {
                isMFE = true;
            }
            // && binds before ||, so the reply is valid when it has 6, 7 or 12 fields, when it is
            // MFE, or when it has 13 fields with a blank last one. That last case is twelve fields
            // followed by a trailing pipe.
            retornoSAT.IsValido = ((arrRetornoSAT.Length == 6) || (arrRetornoSAT.Length == 7) || (arrRetornoSAT.Length == 12)) || isMFE || (arrRetornoSAT.Length == 13) && Util.IsNullOrTrimEmpty(arrRetornoSAT[12]);
            if (retornoSAT.IsValido)
            {
                try
                {
                    // The reply's session must equal the one sent. Passing 0 skips this check, as
                    // ConsultarNumeroSessao does.
                    if (numeroSessaoEnviado == Util.ToInt32((arrRetornoSAT[0] ?? string.Empty).Trim()) || numeroSessaoEnviado == 0)
                    {
                        if (isMFE)
                        {
                            // An MFE reply is marked successful only when its return code ends in
                            // "000". The later SAT-layout block is skipped for MFE replies.
                            retornoSAT.SucessoOperacao = (arrRetornoSAT[1] ?? string.Empty).Trim().EndsWith("000");
                            retornoSAT.NumeroSessao = (arrRetornoSAT[0] ?? string.Empty).Trim();
                            retornoSAT.CodigoRetorno = (arrRetornoSAT[1] ?? string.Empty).Trim();
                            retornoSAT.DescricaoRetorno = apiSAT.AjustarEncoding((arrRetornoSAT[2] ?? string.Empty).Trim());
                            retornoSAT.CodigoMensagemSEFAZ = (arrRetornoSAT[3] ?? string.Empty).Trim();
                            retornoSAT.MensagemSEFAZ = apiSAT.AjustarEncoding((arrRetornoSAT[4] ?? string.Empty).Trim());
                            // The MFE layout has no alert-code field: the XML is Base64 at index 5
                            // and the timestamp at index 6, and a strict ParseExact throws on any
                            // other format. The access key is at index 8, and index 7 is not read.
                            retornoSAT.ArquivoCFeSAT = Encoding.UTF8.GetString(Convert.FromBase64String((arrRetornoSAT[5] ?? string.Empty).Trim()));
                            retornoSAT.DataHoraEmissao = DateTime.ParseExact((arrRetornoSAT[6] ?? string.Empty).Trim(), "yyyyMMddHHmmss", null);
                            retornoSAT.ChaveAcessoCFe = (arrRetornoSAT[8] ?? string.Empty).Trim();
                        }
                        else
                        {
                            retornoSAT.NumeroSessao = (arrRetornoSAT[0] ?? string.Empty).Trim();
                            retornoSAT.CodigoRetorno = (arrRetornoSAT[1] ?? string.Empty).Trim();
                            // The SAT layout is shifted by one: index 2 holds the error or alert
                            // code, and the two descriptions sit at indexes 3 and 5.
                            retornoSAT.CodigoErroAlertaVendaCancelamento = (arrRetornoSAT[2] ?? string.Empty).Trim();
                            retornoSAT.DescricaoRetorno = apiSAT.AjustarEncoding((arrRetornoSAT[3] ?? string.Empty).Trim());
                            retornoSAT.CodigoMensagemSEFAZ = (arrRetornoSAT[4] ?? string.Empty).Trim();
                            retornoSAT.MensagemSEFAZ = apiSAT.AjustarEncoding((arrRetornoSAT[5] ?? string.Empty).Trim());
                        }

                        // Fields from index 6 to index 11 are read only when the code ends in 000.
                        // A successful reply must therefore carry twelve fields, and a shorter one
                        // ends in the catch branch below.
                        if (!isMFE && retornoSAT.CodigoRetorno.EndsWith("000"))
                        {
                            retornoSAT.SucessoOperacao = true;
                            if (apiSAT is MIDe)
                            {
                                // MIDe delivers the CF-e XML as plain text. The other vendors send
                                // it as Base64 of UTF-8 bytes, which is decoded here.
                                retornoSAT.ArquivoCFeSAT = (arrRetornoSAT[6] ?? string.Empty).Trim();
                            }
                            else
                            {
                                retornoSAT.ArquivoCFeSAT = Encoding.UTF8.GetString(Convert.FromBase64String((arrRetornoSAT[6] ?? string.Empty).Trim()));
                            }
                            DateTime data;
                            if (DateTime.TryParseExact((arrRetornoSAT[7] ?? string.Empty).Trim(), "yyyyMMddHHmmss", null, DateTimeStyles.None, out data))
                            {
                                retornoSAT.DataHoraEmissao = data;
                            }
                            else if (DateTime.TryParseExact((arrRetornoSAT[7] ?? string.Empty).Trim(), "dd/MM/yyyy HH:mm:ss", null, DateTimeStyles.None, out data))
                            {
                                retornoSAT.DataHoraEmissao = data;
                            }

                            retornoSAT.ChaveAcessoCFe = (arrRetornoSAT[8] ?? string.Empty).Trim();
                            // The dot is replaced by a comma and then parsed with the pt-BR
                            // culture. For example, "12.50" becomes "12,50", which is 12.5.
                            retornoSAT.ValorTotalCFe = Convert.ToDouble((arrRetornoSAT[9] ?? string.Empty).Trim().Replace('.', ','), CultureInfo.GetCultureInfo("pt-BR"));
                            retornoSAT.CPF_CNPJ = (arrRetornoSAT[10] ?? string.Empty).Trim();
                            retornoSAT.AssinaturaQRCode = (arrRetornoSAT[11] ?? string.Empty).Trim();
                        }
                    }
                    else
                    {
                        // On a session mismatch no reply fields are copied, and SucessoOperacao
                        // stays false.
                        retornoSAT.IsValido = false;
                        retornoSAT.DescricaoRetorno = "Retorno do SAT não corresponde à sessão de envio.";
                    }
                }
                catch (Exception ex)
                {
                    // The fresh object discards every field already filled, including session and
                    // code. Only the exception message is logged.
                    retornoSAT = new RetornoSAT();
                    retornoSAT.DescricaoRetorno = "Retorno do SAT fora do padrão especificado.";
                    Util.GerarLog(TiposLog.Geral, ex.Message);
                }
            }
            else
            {
                // Same fallback as the status parser: a reply with no pipe is kept whole as the
                // description.
                retornoSAT.DescricaoRetorno = arrRetornoSAT.Length == 1 ? (arrRetornoSAT[0] ?? string.Empty).Trim() : "Retorno do SAT fora do padrão especificado.";
            }
            return retornoSAT;
        }

        /// <summary>
        /// Logs the inputs without the activation code, sends the sale through the vendor and logs
        /// the raw reply. It then parses the reply in the sale layout, checking the session number.
        /// The logged approved XML is ArquivoCFeSAT, which stays unset when the sale did not
        /// succeed.
        /// </summary>
        public static RetornoSAT EnviarDadosVenda(int numeroSessao, string codigoAtivacao, string dadosVenda)
        {
            Util.GerarLog(TiposLog.Geral, Util.ObterNomeMetodoCorrente() + " - Parametros: Numero Sessao: " + numeroSessao + "|Codigo Ativação: não logado por segurança|Xml Venda: " + dadosVenda, TiposLogComunicacao.EnviandoInformacao);
            var retornoSTRING = apiSAT.EnviarDadosVenda(numeroSessao, codigoAtivacao, dadosVenda);
            Util.GerarLog(TiposLog.Geral, Util.ObterNomeMetodoCorrente() + " - Retorno: " + retornoSTRING, TiposLogComunicacao.Resultado);
            var retornoSAT = tratarRetornoVendaCancelamento(numeroSessao, retornoSTRING);
            Util.GerarLog(TiposLog.Geral, Util.ObterNomeMetodoCorrente() + " - Xml Venda Aprovada: " + retornoSAT.ArquivoCFeSAT, TiposLogComunicacao.Resultado);
            return retornoSAT;
        }

        /// <summary>
        /// Follows the same sequence as EnviarDadosVenda, also logging the access key. The reply is
        /// parsed in the same layout as a sale.
        /// </summary>
        public static RetornoSAT CancelarUltimaVenda(int numeroSessao, string codigoAtivacao, string chaveAcessoCFe, string dadosCancelamento)
        {
            Util.GerarLog(TiposLog.Geral, Util.ObterNomeMetodoCorrente() + " - Parametros: NumeroSessao: " + numeroSessao + "|CodigoAtivação: não logado por segurança|ChaveAcessoCFe: " + chaveAcessoCFe + "|XmlCancelamento: " + dadosCancelamento, TiposLogComunicacao.EnviandoInformacao);
            var retorno = apiSAT.CancelarUltimaVenda(numeroSessao, codigoAtivacao, chaveAcessoCFe, dadosCancelamento);
            Util.GerarLog(TiposLog.Geral, Util.ObterNomeMetodoCorrente() + " - Retorno: " + retorno, TiposLogComunicacao.Resultado);
            var retornoSAT = tratarRetornoVendaCancelamento(numeroSessao, retorno);
            Util.GerarLog(TiposLog.Geral, Util.ObterNomeMetodoCorrente() + " - Xml Cancelamento Aprovado: " + retornoSAT.ArquivoCFeSAT, TiposLogComunicacao.Resultado);
            return retornoSAT;
        }

        /// <summary>
        /// Same sequence as a sale, but no approved XML is logged after parsing.
        /// </summary>
        public static RetornoSAT TesteFimAFim(int numeroSessao, string codigoAtivacao, string dadosVenda)
        {
            Util.GerarLog(TiposLog.Geral, Util.ObterNomeMetodoCorrente() + " - Parametros: NumeroSessao: " + numeroSessao + "|CodigoAtivação: não logado por segurança|XmlVenda: " + dadosVenda, TiposLogComunicacao.EnviandoInformacao);
            var retorno = apiSAT.TesteFimAFim(numeroSessao, codigoAtivacao, dadosVenda);
            Util.GerarLog(TiposLog.Geral, Util.ObterNomeMetodoCorrente() + " - Retorno: " + retorno, TiposLogComunicacao.Resultado);
            return tratarRetornoVendaCancelamento(numeroSessao, retorno);
        }

        /// <summary>
        /// Uses the standard parser, which fills the device status fields only for a reply with
        /// code 10000.
        /// </summary>
        public static RetornoSAT ConsultarStatusOperacional(int numeroSessao, string codigoAtivacao)
        {
            Util.GerarLog(TiposLog.Geral, Util.ObterNomeMetodoCorrente() + " - Parametros: NumeroSessao: " + numeroSessao + "|CodigoAtivação: não logado por segurança", TiposLogComunicacao.EnviandoInformacao);
            var retorno = apiSAT.ConsultarStatusOperacional(numeroSessao, codigoAtivacao);
            Util.GerarLog(TiposLog.Geral, Util.ObterNomeMetodoCorrente() + " - Retorno: " + retorno, TiposLogComunicacao.Resultado);
            return tratarRetornoPadrao(retorno);
        }


        /// <summary>
        /// numeroSessao identifies this call, and numeroSessaoConsultar is the earlier session
        /// being asked about.
        /// </summary>
        public static RetornoSAT ConsultarNumeroSessao(int numeroSessao, string codigoAtivacao, int numeroSessaoConsultar)
        {
            Util.GerarLog(TiposLog.Geral, $"{Util.ObterNomeMetodoCorrente()} - Parametros: NumeroSessao: {numeroSessao}|CodigoAtivacao: não logado por segurança|NumeroSessaoConsultado:{numeroSessaoConsultar}", TiposLogComunicacao.EnviandoInformacao);
            var retorno = apiSAT.ConsultarNumeroSessao(numeroSessao, codigoAtivacao, numeroSessaoConsultar);
            Util.GerarLog(TiposLog.Geral, $"{Util.ObterNomeMetodoCorrente()} - Retorno: {retorno}", TiposLogComunicacao.Resultado);
            var retornoSAT = tratarRetornoPadrao(retorno);
            // When the parsed result reports a sale or a cancellation, the raw reply is parsed
            // again in the sale layout. It passes 0 so the session-number check is skipped.
            if ((retornoSAT.OperacaoSAT == OperacaoSAT.VendaSAT) || (retornoSAT.OperacaoSAT == OperacaoSAT.CancelaVendaSAT))
            {
                retornoSAT = tratarRetornoVendaCancelamento(0, retorno);
            }
            return retornoSAT;
        }

        /// <summary>
        /// The CNPJ goes through Util.ObterApenasNumeros before it is sent, while the log shows it
        /// as received. The reply uses the standard parser.
        /// </summary>
        public static RetornoSAT AssociarAssinatura(int numeroSessao, string codigoAtivacao, string cnpjValue, string assinaturaCNPJs)
        {
            Util.GerarLog(TiposLog.Geral, $"{Util.ObterNomeMetodoCorrente()} - Parametros: NumeroSessao: {numeroSessao}|CodigoAtivacao: não logado por segurança|cnpjValue: {cnpjValue}|assinaturaCNPJs: {assinaturaCNPJs}", TiposLogComunicacao.EnviandoInformacao);
            var retorno = apiSAT.AssociarAssinatura(numeroSessao, codigoAtivacao, Util.ObterApenasNumeros(cnpjValue), assinaturaCNPJs);
            Util.GerarLog(TiposLog.Geral, Util.ObterNomeMetodoCorrente() + " - Retorno: " + retorno, TiposLogComunicacao.Resultado);
            return tratarRetornoPadrao(retorno);
        }

        /// <summary>
        /// The MFE methods cast apiSAT to MIDe. Another vendor throws InvalidCastException, and a
        /// null apiSAT throws NullReferenceException. MIDe's ResultadoMetodo is returned as it
        /// comes.
        /// </summary>
        public static ResultadoMetodo ConsultarIntegradorFiscalMFE()
        {
            return ((MIDe)apiSAT).ConsultarIntegradorFiscal();
        }


        /// <summary>
        /// Passes the payment object to MIDe without changes.
        /// </summary>
        public static ResultadoMetodo EnviarPagamentoCartaoMFE(object dadosPagamento)
        {
            return ((MIDe)apiSAT).EnviarPagamento(dadosPagamento);
        }

        /// <summary>
        /// Looks up the payment status by the client reference id.
        /// </summary>
        public static ResultadoMetodo RecuperarDadosPagamentoCartaoMFE(int idReferenciaClient)
        {
            return ((MIDe)apiSAT).VerificarStatusValidador(idReferenciaClient);
        }

        /// <summary>
        /// No activation code is sent. MIDe fills the integrator responses through the out
        /// parameter, and the reply is parsed with the session check before the list is attached.
        /// </summary>
        public static RetornoSAT EnviarDadosVendaMFECartao(int numeroSessao, string dadosVenda, IList<DetalhePagamentoCartao> pagamentosCartao)
        {
            IList<RetornoIntegradorFiscal> listaRetornoIntegradorFiscal = new List<RetornoIntegradorFiscal>();
            Util.GerarLog(TiposLog.Geral, Util.ObterNomeMetodoCorrente() + " - Parametros: Xml Venda: " + dadosVenda, TiposLogComunicacao.EnviandoInformacao);
            var strTransmissaoCupomFiscal = ((MIDe)apiSAT).EnviarDadosVendaMFECartao(numeroSessao, dadosVenda, pagamentosCartao, out listaRetornoIntegradorFiscal);
            Util.GerarLog(TiposLog.Geral, Util.ObterNomeMetodoCorrente() + " - Retorno: " + strTransmissaoCupomFiscal, TiposLogComunicacao.Resultado);
            return tratarRetornoVendaCancelamento(numeroSessao, strTransmissaoCupomFiscal, listaRetornoIntegradorFiscal);
        }

        /// <summary>
        /// Only the access key is logged; the reply is not logged here.
        /// </summary>
        public static ResultadoMetodo ObterRespostaFiscalVendaMFE(string chaveAcessoCFe)
        {
            Util.GerarLog(TiposLog.Geral, String.Format("{0} - Parametros: chaveAcessoCFe: {1}", Util.ObterNomeMetodoCorrente(), chaveAcessoCFe), TiposLogComunicacao.EnviandoInformacao);
            return ((MIDe)apiSAT).ObterRespostaFiscalVendaMFE(chaveAcessoCFe);
        }
    }
}
