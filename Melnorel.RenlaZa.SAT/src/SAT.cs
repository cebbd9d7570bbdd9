/*
 * Routes every fiscal-device operation through one driver object chosen at run time, then turns
 * the driver's pipe-separated text replies into RetornoSAT results. DefinirFabricanteSAT must run
 * first: it stores the strategy in the static apiSAT, copies the driver's native files and writes
 * its log settings. Two static flags make the copy and the configuration happen at most once per
 * process. Each public operation logs its inputs without the activation code, calls the same-named
 * method on apiSAT and logs the raw reply. It then hands the reply to one of two parsers:
 * tratarRetornoPadrao for status-style replies, tratarRetornoVendaCancelamento for sale, cancel
 * and end-to-end test replies. The two XML builders return fixed identification blocks per
 * strategy only in development mode.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.MID;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Melnorel.RenlaZa.SAT
{
    /// <summary>
    /// Classe que emprega o pattern Strategy para possibilitar uso de impressoras/SAT de diferentes fabricantes.
    /// </summary>
    public static class SAT
    {
        /// <summary>
        /// Strategy shared by every static method. It stays null until DefinirFabricanteSAT matches
        /// an enum value, and any operation that calls the driver before that throws
        /// NullReferenceException when it dereferences it.
        /// </summary>
        static ISAT apiSAT;

        /// <summary>
        /// Define se os arquivos necessários ao funcionamento do fabricante selecionado foram copiados ao destino correto.
        /// </summary>
        static bool copiouArquivos;

        /// <summary>
        /// Determina se o fabricante escolhido precisa ser configurado.
        /// </summary>
        static bool jaConfigurou;

        /// <summary>
        /// Associa a fabricante de SAT a classe concreta que implementa o contrato da criação do arquivo de configuração e log.
        /// </summary>
        public static ResultadoMetodo DefinirFabricanteSAT(FabricanteSAT fabricanteSAT)
        {
            // Each call builds a fresh strategy object, replacing the previous one even when the
            // same value is chosen again. An unmatched enum value leaves apiSAT unchanged, so a
            // strategy picked by an earlier call stays in use; the unknown-vendor error is
            // reported only when none was ever set.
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

            // Starts as success and is replaced only by the first failing step, so the message
            // returned comes from copying or, if copying passed, from configuring.
            ResultadoMetodo resultado = new ResultadoMetodo(true);

            if (apiSAT != null)
            {
                //nunca faz cópia de arquivos para o Sefaz e somente uma vez para os outros. 
                //Faço essa verificação aqui porque chama vários métodos da SAT ao inicializar aplicação e dessa forma evito a repetição de cópia. 
                //Pode passar a ser uma complicação se tornar a dar erro de dll não encontrada.
                ResultadoMetodo resultadoCopiarArquivos = copiarArquivosNecessarios();
                // copiouArquivos is set here, before configuring, so a later call after a
                // configuration failure retries only configurar and skips the copies. Neither flag
                // is ever reset, so choosing a different strategy later in the same process copies
                // and configures nothing for it.
                if (resultadoCopiarArquivos.Sucesso)
                {
                    copiouArquivos = true;

                    //seta as configurações necessárias para o funcionamento da impressora
                    resultadoCopiarArquivos = configurar();

                    if (resultadoCopiarArquivos.Sucesso)
                    {
                        // Runs on every successful call, unlike the load at the end of
                        // copiarArquivosNecessarios, which is skipped once copiouArquivos is true.
                        if (apiSAT is Dimep)
                        {
                            //necessário por causa do H bug HPD#11968454259
                            Util.LoadLibraryX("dllsat.dll");
                            try { throw new Exception("Contornando stack overflow com Dimep."); }
                            catch { }
                        }
                    }
                    else
                    {
                        resultado = new ResultadoMetodo(false, resultadoCopiarArquivos.Mensagem);
                    }
                }
                else
                {
                    resultado = new ResultadoMetodo(false, resultadoCopiarArquivos.Mensagem);
                }
            }
            else
            {
                resultado = new ResultadoMetodo(false, "Não foi possível identificar o fabricante do SAT.");
            }
            return resultado;
        }

        /// <summary>
        /// Chamada dos métodos que realizam configurações no fabricante selecionado para o funcionamento correto da impressora.
        /// Basicamente, constroi o arquivo de log em lugares específicos nos fabricantes que necessitam.
        /// </summary>
        static ResultadoMetodo configurar()
        {
            // Returns success at once after a first successful run. jaConfigurou is set only at
            // the end, so a run that failed in either try block is attempted again on the next
            // DefinirFabricanteSAT.
            if (jaConfigurou) return new ResultadoMetodo(true);

            // Only two strategies need settings written; for any other the method just marks
            // itself done.
            if (apiSAT is Bematech)
            {
                try
                {
                    //seta o caminho do arquivo de logs no arquivo bemasat.xml
                    string pastaLogs = Util.PastaLogs;
                    string caminhoArquivoBemasat = Path.Combine(Util.PastaExecutavel, "bemasat.xml");
                    string caminhoArquivoBemasatNaSystemDirectory = Path.Combine(Environment.SystemDirectory, "bemasat.xml");

                    // Edits the copy next to the executable first and then copies it over the
                    // system-folder one, so the system copy always ends with the same Path and
                    // NivelLog values. NivelLog is 9 when CacheDados.GerarLogsAdicionais is on and
                    // 1 otherwise.
                    Util.EditarTagXML(caminhoArquivoBemasat, "Sistema/Path", pastaLogs);
                    Util.EditarTagXML(caminhoArquivoBemasat, "Sistema/NivelLog", (CacheDados.GerarLogsAdicionais ? "9" : "1"));

                    // Clearing the attributes first lets File.Copy overwrite a file marked
                    // read-only, which would otherwise raise UnauthorizedAccessException.
                    if (File.Exists(caminhoArquivoBemasatNaSystemDirectory))
                        File.SetAttributes(caminhoArquivoBemasatNaSystemDirectory, FileAttributes.Normal | FileAttributes.Archive);

                    //em cada uso da impressora, ela aponta para o system area e pega o seu bemasat.xml para escrever os logs
                    File.Copy(caminhoArquivoBemasat, caminhoArquivoBemasatNaSystemDirectory, true);
                }
                catch (Exception ex)
                {
                    return new ResultadoMetodo(false, "Erro na configuração do SAT: " + Util.GetExceptionDetails(ex));
                }
            }
            else if (apiSAT is Daruma)
            {
                // Writes Log=1 or Log=0 under CONFIGURACAO in the sat.ini next to the executable,
                // following CacheDados.GerarLogsAdicionais. Unlike the branch above, nothing is
                // copied to the system folder.
                try
                {
                    //seta o caminho do arquivo de logs no arquivo sat.ini
                    Util.AlterarCampoArquivoIni(Path.Combine(Util.PastaExecutavel, "sat.ini"), "CONFIGURACAO", "Log", (CacheDados.GerarLogsAdicionais ? "1" : "0"));
                }
                catch (Exception ex)
                {
                    return new ResultadoMetodo(false, "Erro na configuração do SAT: " + Util.GetExceptionDetails(ex));
                }
            }

            jaConfigurou = true;
            return new ResultadoMetodo(true);
        }

        /// <summary>
        /// Copiar os arquivos de configuração específicos de cada fabricante de SAT para que ela funcione corretamente.
        /// </summary>
        static ResultadoMetodo copiarArquivosNecessarios()
        {
            // Short-circuits once DefinirFabricanteSAT has recorded a successful copy, which also
            // skips the library preload at the end.
            if (copiouArquivos) return new ResultadoMetodo(true);

            // A relative path, so File.Exists and File.Copy resolve it against the process's
            // current directory, while pastaCorrente is the AppDomain base folder. The two differ
            // when the application is started from another working directory.
            string pastaConfig = @"..\Config";
            string pastaCorrente = AppDomain.CurrentDomain.BaseDirectory;
            string pastaSystemDirectory = Environment.SystemDirectory;

            //caso o arquivo de destino queira um nome diferente do arquivo de origem, deve preencher na coluna Value com o nome do arquivo final
            Dictionary<string, string> listaArquivos = new Dictionary<string, string>();

            // Each key is a file name under the config folder and its value the name to give it at
            // the destination; null keeps the name. A strategy with no branch here, such as MIDe,
            // gets an empty list, and the method returns success without copying anything.
            if (apiSAT is Dimep)
            {
                listaArquivos.Add("dllsat.dll", null);
                listaArquivos.Add("zlib.dll", null);
                listaArquivos.Add("discoverySAT.dll", null);
                listaArquivos.Add("satdimep.ini", null);
            }
            else if (apiSAT is Sweda)
            {
                listaArquivos.Add("SATDLL.dll", null);
                listaArquivos.Add("iconv.dll", null);
                listaArquivos.Add("libxml2.dll", null);
                listaArquivos.Add("zlib1.dll", null);
                listaArquivos.Add("msvcp100.dll", null);
                listaArquivos.Add("msvcr100.dll", null);
            }
            else if (apiSAT is Sefaz)
            {
                // The simulator library is installed under the name sat.dll.
                listaArquivos.Add("satSimuladorSefaz.dll", "sat.dll");
            }
            else if (apiSAT is Bematech)
            {
                listaArquivos.Add("BemaSAT.dll", null);
                listaArquivos.Add("BemaSAT32.dll", null);
                listaArquivos.Add("BemaSAT.xml", null);
            }
            else if (apiSAT is Kryptus)
            {
                // Three strategies install their own library under the common name SAT.dll, so the
                // working and system folders can hold only one of them at a time.
                listaArquivos.Add("SAT_stdcall_Kryptus.dll", "SAT.dll");
            }
            else if (apiSAT is Tanca)
            {
                listaArquivos.Add("SAT_Tanca.dll", "SAT.dll");
            }
            else if (apiSAT is Urano)
            {
                listaArquivos.Add("SAT_Urano.dll", "SAT.dll");
            }
            else if (apiSAT is Daruma)
            {
                listaArquivos.Add("DarumaSAT32.dll", null);
            }
            else if (apiSAT is Elgin)
            {
                // Besides its main library, this strategy needs several runtime and Qt libraries;
                // each is copied to both destinations like the others.
                listaArquivos.Add("ElginSAT32.dll", null);
                listaArquivos.Add("libgcc_s_dw2-1.dll", null);
                listaArquivos.Add("libstdc++-6.dll", null);
                listaArquivos.Add("libwinpthread-1.dll", null);
                listaArquivos.Add("Qt5Core.dll", null);
                listaArquivos.Add("Qt5Network.dll", null);
                listaArquivos.Add("Qt5SerialPort.dll", null);
                listaArquivos.Add("quazip.dll", null);
                listaArquivos.Add("zlib1.dll", null);
            }

            // Stops at the first file found in neither folder and returns its upper-cased name,
            // leaving files copied earlier in place. copiouArquivos is then not set, so the whole
            // list is tried again on the next call.
            foreach (string nomeArquivoCopiar in listaArquivos.Keys)
            {
                if (!File.Exists(pastaConfig + @"\" + nomeArquivoCopiar) && !File.Exists(pastaCorrente + @"\" + nomeArquivoCopiar))
                    return new ResultadoMetodo(false, "O arquivo '" + nomeArquivoCopiar.ToUpper() + "', necessário para o funcionamento correto da impressora, não foi encontrado");

                // IsNullOrTrimEmpty treats a blank value like null, so the source name is reused,
                // for example dllsat.dll stays dllsat.dll while SAT_Tanca.dll becomes SAT.dll.
                string nomeDestino = Util.IsNullOrTrimEmpty(listaArquivos[nomeArquivoCopiar]) ? nomeArquivoCopiar : listaArquivos[nomeArquivoCopiar];
                // Failures here are swallowed. When the file exists only in the working folder,
                // File.Copy from the config folder throws and the existing copy is kept, which the
                // existence check above allows.
                try
                {
                    //se o arquivo já existe no diretório de trabalho e está como somente leitura, ele não pode ser 
                    //substituído e sempre dará o erro UnauthorizedAccess
                    string nomeArquivoDestino = Path.Combine(pastaCorrente, nomeDestino);
                    if (File.Exists(nomeArquivoDestino))
                        File.SetAttributes(nomeArquivoDestino, FileAttributes.Normal | FileAttributes.Archive);

                    // Always copies from the config folder with overwrite on, replacing any older
                    // copy in the working folder.
                    File.Copy(pastaConfig + @"\" + nomeArquivoCopiar, nomeArquivoDestino, true);
                }
                catch { }
                // The system-directory copy uses the same destination name and sits in its own
                // try, so a failure there, for instance without write rights, leaves the
                // working-folder copy in place.
                try
                {
                    //a dll msvcr100 da sweda não deve ser copiada para a pasta System32 (conflita com outra preexistente)
                    if (nomeArquivoCopiar != "msvcr100.dll")
                    {
                        string nomeArquivoDestino = Path.Combine(pastaSystemDirectory, nomeDestino);
                        if (File.Exists(nomeArquivoDestino))
                            File.SetAttributes(nomeArquivoDestino, FileAttributes.Normal | FileAttributes.Archive);

                        File.Copy(Path.Combine(pastaConfig, nomeArquivoCopiar), nomeArquivoDestino, true);
                    }
                }
                catch { }
            }

            // Loads dllsat.dll right after it was copied, on the first successful pass only.
            if (apiSAT is Dimep)
            {
                //necessário por causa do H bug HPD#11968454259
                Util.LoadLibraryX("dllsat.dll");
                try { throw new Exception("Contornando stack overflow com Dimep."); }
                catch { }
            }

            // Success means every file was found in at least one folder, not that every copy
            // succeeded.
            return new ResultadoMetodo(true);
        }

        #region XML Básico

        /// <summary>
        /// Builds the ide block only when CacheDados.ModoDesenvolvimento is set; otherwise it
        /// returns null and the caller must supply the block. Each strategy gets fixed CNPJ, signAC
        /// and numeroCaixa values, and the is-checks run in order with each branch returning, so
        /// exactly one block is built per call.
        /// </summary>
        public static XElement GerarXmlBlocoIdentificacaoCFeSAT(Data.SAT dadosEquipamentoSAT)
        {
            if (!CacheDados.ModoDesenvolvimento) return null;

            if (apiSAT is Dimep)
            {
                return new XElement("ide"
                                        , new XElement("CNPJ", "16716114000172")
                                        , new XElement("signAC", "SGR-SAT SISTEMA DE GESTAO E RETAGUARDA DO SAT")
                                        , new XElement("numeroCaixa", "115")
                                       );
            }
            else if (apiSAT is Sweda)
            {
                return new XElement("ide"
                                      , new XElement("CNPJ", "10615281000140")
                                      , new XElement("signAC", "SGR-SAT SISTEMA DE GESTAO E RETAGUARDA DO SAT")
                                      , new XElement("numeroCaixa", "001")
                                   );
            }
            else if (apiSAT is Bematech)
            {
                return new XElement("ide"
                                      , new XElement("CNPJ", "16716114000172")
                                      , new XElement("signAC", "SGR-SAT SISTEMA DE GESTAO E RETAGUARDA DO SAT")
                                      , new XElement("numeroCaixa", "001")
                                   );
            }
            else if (apiSAT is Kryptus)
            {
                return new XElement("ide"
                                      , new XElement("CNPJ", "16716114000172")
                                      , new XElement("signAC", "SGR-SAT SISTEMA DE GESTAO E RETAGUARDA DO SAT")
                                      , new XElement("numeroCaixa", "001")
                                   );
            }
            else if (apiSAT is Tanca)
            {
                return new XElement("ide"
                                        , new XElement("CNPJ", "16716114000172")
                                        , new XElement("signAC", "SGR-SAT SISTEMA DE GESTAO E RETAGUARDA DO SAT")
                                        , new XElement("numeroCaixa", "001")
                                    );
            }
            else if (apiSAT is Urano)
            {
                return new XElement("ide"
                                        , new XElement("CNPJ", "16716114000172")
                                        , new XElement("signAC", "SGR-SAT SISTEMA DE GESTAO E RETAGUARDA DO SAT")
                                        , new XElement("numeroCaixa", "001")
                                   );
            }
            else if (apiSAT is MIDe)
            {
                // Only numeroCaixa is sent for this strategy; CNPJ and signAC are left out of the
                // block.
                return new XElement("ide"
                                    , new XElement("numeroCaixa", "001")
                                    );
            }
            else if (apiSAT is Daruma)
            {
                return new XElement("ide"
                                      , new XElement("CNPJ", "16716114000172")
                                      , new XElement("signAC", "SGR-SAT SISTEMA DE GESTAO E RETAGUARDA DO SAT")
                                      , new XElement("numeroCaixa", "001")
                                   );
            }
            else if (apiSAT is Elgin)
            {
                return new XElement("ide"
                                      , new XElement("CNPJ", "14200166000166")
                                      , new XElement("signAC", "SGR-SAT SISTEMA DE GESTAO E RETAGUARDA DO SAT")
                                      , new XElement("numeroCaixa", "001")
                                   );
            }
            else
            {
                // Reached for Sefaz and also when apiSAT is still null, since every is-check on a
                // null reference is false.
                return new XElement("ide"
                                      , new XElement("CNPJ", "54517628000198")
                                      , new XElement("signAC", "SGR-SAT SISTEMA DE GESTAO E RETAGUARDA DO SAT")
                                      , new XElement("numeroCaixa", "001")
                                   );
            }
        }

        /// <summary>
        /// Uses the same development-only gate and per-strategy dispatch as the ide builder. The
        /// emit blocks differ in whether they include IM and cRegTribISSQN and in indRatISSQN,
        /// which is S for most strategies and N for two of them.
        /// </summary>
        public static XElement GerarXmlBlocoIdentificacaoEmitenteCFeSAT()
        {
            if (!CacheDados.ModoDesenvolvimento) return null;

            if (apiSAT is Dimep)
            {
                return new XElement("emit"
                                        , new XElement("CNPJ", "61099008000141")
                                        , new XElement("IE", "111111111111")
                                        , new XElement("IM", "123123")
                                        , new XElement("cRegTribISSQN", "1")
                                        , new XElement("indRatISSQN", "S")
                                   );
            }
            else if (apiSAT is Sweda)
            {
                return new XElement("emit"
                                        , new XElement("CNPJ", "53485215000106")
                                        , new XElement("IE", "111072115110")
                                        , new XElement("indRatISSQN", "S")
                                   );
            }
            else if (apiSAT is Bematech)
            {
                return new XElement("emit"
                                        , new XElement("CNPJ", "82373077000171")
                                        , new XElement("IE", "111111111111")
                                        , new XElement("IM", "123123")
                                        , new XElement("cRegTribISSQN", "1")
                                        , new XElement("indRatISSQN", "S")
                                   );
            }
            else if (apiSAT is Kryptus)
            {
                return new XElement("emit"
                                        , new XElement("CNPJ", "05761098000113")
                                        , new XElement("IE", "111111111111")
                                        , new XElement("IM", "123123")
                                        , new XElement("indRatISSQN", "S")
                                   );
            }
            else if (apiSAT is Tanca)
            {
                return new XElement("emit"
                                         , new XElement("CNPJ", "08723218000186")
                                         , new XElement("IE", "149626224113")
                                         , new XElement("indRatISSQN", "S")
                                    );
            }
            else if (apiSAT is Urano)
            {
                return new XElement("emit"
                                        , new XElement("CNPJ", "88979042000167")
                                        , new XElement("IE", "111111111111")
                                        , new XElement("indRatISSQN", "S")
                                   );
            }
            else if (apiSAT is MIDe)
            {
                // The only branch that asks another component at run time. The CNPJ comes from
                // MIDeClient for the SAT document type, so building this block depends on that
                // call returning.
                string cnpjRetornoMFE = MIDeClient.ObterCNPJContribuinteParaMIDe(TiposDocumentoFiscal.SAT);

                return new XElement("emit"
                                       , new XElement("CNPJ", cnpjRetornoMFE)
                                       , new XElement("IE", "111111111111")
                                       , new XElement("IM", "123123")
                                       , new XElement("cRegTribISSQN", "1")
                                       , new XElement("indRatISSQN", "S")
                                       );
            }
            else if (apiSAT is Daruma)
            {
                return new XElement("emit"
                                       , new XElement("CNPJ", "45170289000125")
                                       , new XElement("IE", "688023460111")
                                       , new XElement("IM", "123123")
                                       , new XElement("cRegTribISSQN", "1")
                                       , new XElement("indRatISSQN", "N")
                                   );
            }
            else if (apiSAT is Elgin)
            {
                return new XElement("emit"
                                       , new XElement("CNPJ", "14200166000166")
                                       , new XElement("IE", "111111111111")
                                       , new XElement("IM", "111111")
                                       , new XElement("cRegTribISSQN", "1")
                                       , new XElement("indRatISSQN", "N")
                                   );
            }
            else
            {
                // Default for Sefaz and for a null apiSAT.
                return new XElement("emit"
                                       , new XElement("CNPJ", "11111111111111")
                                       , new XElement("IE", "111111111111")
                                       , new XElement("IM", "123123")
                                       , new XElement("cRegTribISSQN", "1")
                                       , new XElement("indRatISSQN", "S")
                                   );
            }
        }

        #endregion

        #region Tratar Retorno

        /// <summary>
        /// Thin public wrapper over tratarRetornoPadrao. Sale and cancel replies passed here are
        /// read with the generic layout, not the sale layout of tratarRetornoVendaCancelamento.
        /// </summary>
        public static RetornoSAT TratarRetornoFila(string retornoSATTexto)
        {
            return tratarRetornoPadrao(retornoSATTexto);
        }

        /// <summary>
        /// Parses status-style replies of the form session|code|... that must have at least five
        /// pipe-separated fields; fewer makes the result invalid.
        /// </summary>
        static RetornoSAT tratarRetornoPadrao(string retornoSATTexto)
        {
            RetornoSAT retorno = new RetornoSAT();
            DateTime dataHora;
            bool converteuDtHr;

            // A null reply throws NullReferenceException here, since callers pass the driver's
            // string straight in.
            string[] aTmpRetorno = retornoSATTexto.Split('|');

            retorno.IsValido = aTmpRetorno.Length >= 5;

            if (retorno.IsValido)
            {
                retorno.NumeroSessao = (aTmpRetorno[0] ?? string.Empty).Trim();
                retorno.CodigoRetorno = (aTmpRetorno[1] ?? string.Empty).Trim();

                // The six-field end-to-end test reply carries an extra error/alert code at index
                // 2, which shifts description and SEFAZ fields one place right. Any other layout
                // reads the description at 2, the SEFAZ code at 3 and the SEFAZ message at 4.
                if (retorno.OperacaoSAT == OperacaoSAT.TesteFimAFim && aTmpRetorno.Length == 6)
                {
                    retorno.CodigoErroAlerta = (aTmpRetorno[2] ?? string.Empty).Trim();
                    // Only text fields pass through apiSAT.AjustarEncoding before trimming; codes
                    // are only trimmed.
                    retorno.DescricaoRetorno = (apiSAT.AjustarEncoding(aTmpRetorno[3]) ?? string.Empty).Trim();
                    retorno.CodigoMensagemSEFAZ = (aTmpRetorno[4] ?? string.Empty).Trim();
                    retorno.MensagemSEFAZ = (apiSAT.AjustarEncoding(aTmpRetorno[5]) ?? string.Empty).Trim();
                }
                else
                {
                    retorno.DescricaoRetorno = (apiSAT.AjustarEncoding(aTmpRetorno[2]) ?? string.Empty).Trim();
                    retorno.CodigoMensagemSEFAZ = (aTmpRetorno[3] ?? string.Empty).Trim();
                    retorno.MensagemSEFAZ = (apiSAT.AjustarEncoding(aTmpRetorno[4]) ?? string.Empty).Trim();
                }
                // Only the last three digits decide success: 06000 ends in 000 and succeeds, 06001
                // does not.
                retorno.SucessoOperacao = retorno.CodigoRetorno.EndsWith("000");

                // Code 10000 is the operational-status reply, which must carry at least 25 fields.
                // A shorter one flips IsValido back to false and gets the generic invalid message
                // below, even though the first fields were already filled.
                if (retorno.CodigoRetorno == "10000")
                {
                    retorno.IsValido = aTmpRetorno.Length >= 25;
                    if (retorno.IsValido)
                    {
                        retorno.NumeroSerieSAT = (aTmpRetorno[5] ?? string.Empty).Trim();

                        // A fixed dot separator makes the layout version parse the same under any
                        // thread culture, so 2.5 reads as two and a half. A missing value becomes
                        // 0, while non-numeric text throws FormatException, which this parser does
                        // not catch.
                        NumberFormatInfo nfi = new NumberFormatInfo();
                        nfi.NumberDecimalSeparator = ".";

                        retorno.VersaoLeiauteCFe = Convert.ToDouble(Util.IsNullOrTrimEmpty(aTmpRetorno[19]) ? "0" : aTmpRetorno[19].Trim(), nfi);
                        retorno.VersaoSoftwareBasico = (aTmpRetorno[18] ?? string.Empty).Trim();

                        // Device times are tried first in compact yyyyMMddHHmmss and then as
                        // dd/MM/yyyy HH:mm:ss. If both fail, the property keeps its default.
                        converteuDtHr = DateTime.TryParseExact((aTmpRetorno[17] ?? string.Empty).Trim(), "yyyyMMddHHmmss", null, DateTimeStyles.None, out dataHora);
                        if (converteuDtHr)
                            retorno.DataHoraAtual = dataHora;
                        else
                        {
                            converteuDtHr = DateTime.TryParseExact((aTmpRetorno[17] ?? string.Empty).Trim(), "dd/MM/yyyy HH:mm:ss", null, DateTimeStyles.None, out dataHora);
                            if (converteuDtHr)
                                retorno.DataHoraAtual = dataHora;
                        }

                        // An 8-character value holds a date without time. Appending six zeros
                        // makes it 14 characters, which the compact format then reads as midnight.
                        if ((aTmpRetorno[24] ?? string.Empty).Trim().Length == 8)
                            aTmpRetorno[24] = aTmpRetorno[24] + "000000";

                        // Index 23 is parsed as received, with no trimming or padding.
                        converteuDtHr = DateTime.TryParseExact(aTmpRetorno[23], "yyyyMMddHHmmss", null, DateTimeStyles.None, out dataHora);
                        if (converteuDtHr)
                            retorno.DataHoraUltimoEnvioCupomSEFAZ = dataHora;
                        else
                        {
                            converteuDtHr = DateTime.TryParseExact(aTmpRetorno[23], "dd/MM/yyyy HH:mm:ss", null, DateTimeStyles.None, out dataHora);
                            if (converteuDtHr)
                                retorno.DataHoraUltimoEnvioCupomSEFAZ = dataHora;
                        }

                        converteuDtHr = DateTime.TryParseExact(aTmpRetorno[24], "yyyyMMddHHmmss", null, DateTimeStyles.None, out dataHora);
                        if (converteuDtHr)
                            retorno.DataHoraUltimaComunicacaoSEFAZ = dataHora;
                        else
                        {
                            converteuDtHr = DateTime.TryParseExact(aTmpRetorno[24], "dd/MM/yyyy HH:mm:ss", null, DateTimeStyles.None, out dataHora);
                            if (converteuDtHr)
                                retorno.DataHoraUltimaComunicacaoSEFAZ = dataHora;
                        }
                    }
                }
            }

            // Covers both a reply under five fields and a 10000 reply under 25. A reply with no
            // pipe at all, such as a bare driver message, becomes the description; anything else
            // gets the fixed out-of-pattern text.
            if (!retorno.IsValido)
            {
                retorno.DescricaoRetorno = aTmpRetorno.Length == 1 ? (aTmpRetorno[0] ?? string.Empty).Trim() : "Retorno do SAT fora do padrão especificado.";
            }

            return retorno;
        }

        /// <summary>
        /// Overload used by the card-payment path: it parses as usual, then attaches the integrator
        /// replies even when the reply is invalid.
        /// </summary>
        static RetornoSAT tratarRetornoVendaCancelamento(int numeroSessaoEnviado, string retornoSATTexto, IList<RetornoIntegradorFiscal> listaRetornoIntegradorFiscal)
        {
            RetornoSAT retorno = tratarRetornoVendaCancelamento(numeroSessaoEnviado, retornoSATTexto);
            retorno.ListaRespostaFiscalMFE = listaRetornoIntegradorFiscal;

            return retorno;
        }

        /// <summary>
        /// Parses replies to sale, cancel and end-to-end test operations. The sent session must
        /// match the one echoed in field 0 unless it is 0, which skips the check; a mismatch marks
        /// the result invalid.
        /// </summary>
        static RetornoSAT tratarRetornoVendaCancelamento(int numeroSessaoEnviado, string retornoSATTexto)
        {
            // Logs the raw reply under the complete-log type before any validation.
            Util.GerarLog(TiposLog.Completo_LogTodasRequisicoes, string.Format("Nº sessão: {0} - SAT texto: {1}", numeroSessaoEnviado, retornoSATTexto));
            RetornoSAT retorno = new RetornoSAT();

            string[] aTmpRetorno = retornoSATTexto.Split('|');
            retorno.SucessoOperacao = false;

            // A code starting with 090 selects the test layout whatever the field count, as long
            // as there is more than one field.
            bool testeFimAFim = aTmpRetorno.Length > 1 && aTmpRetorno[1].StartsWith("090");

            // && binds tighter than ||, so the blank-last-field condition applies only to the
            // 13-field case (a trailing pipe). A 13-field reply with a non-empty last field is
            // invalid, and so is any other length outside 6, 7 and 12 unless it is a test reply.
            retorno.IsValido = aTmpRetorno.Length == 6 || aTmpRetorno.Length == 7 || aTmpRetorno.Length == 12 || testeFimAFim || aTmpRetorno.Length == 13 && Util.IsNullOrTrimEmpty(aTmpRetorno[12]);

            if (retorno.IsValido)
            {
                try
                {
                    Util.GerarLog(TiposLog.Completo_LogTodasRequisicoes, "Retorno SAT: Válido");

                    // ConsultarNumeroSessao passes 0 here, so replies fetched by session lookup
                    // are not rejected for carrying a session other than the caller's.
                    if (numeroSessaoEnviado == Util.ToInt32((aTmpRetorno[0] ?? string.Empty).Trim()) || numeroSessaoEnviado == 0)
                    {
                        //verifica se a sessão é a mesma da sessão enviada, ou se não enviou a sessão
                        Util.GerarLog(TiposLog.Completo_LogTodasRequisicoes, "Número da sessão atual é igual a sessão do retorno");

                        DateTime dataHora;
                        bool converteuDtHr;

                        // Test layout: description at 2, SEFAZ code at 3 and message at 4, Base64
                        // CFe XML at 5, emission time at 6 and access key at 8. It succeeds only
                        // when the return code ends in 000.
                        if (testeFimAFim)
                        {
                            //Tratamento para quando enviar em ambiente de teste, que muda o leiaute de venda
                            Util.GerarLog(TiposLog.Completo_LogTodasRequisicoes, "Teste fim a fim");
                            retorno.SucessoOperacao = (aTmpRetorno[1] ?? string.Empty).Trim().EndsWith("000");
                            retorno.NumeroSessao = (aTmpRetorno[0] ?? string.Empty).Trim();
                            retorno.CodigoRetorno = (aTmpRetorno[1] ?? string.Empty).Trim();
                            retorno.DescricaoRetorno = apiSAT.AjustarEncoding((aTmpRetorno[2] ?? string.Empty).Trim());
                            retorno.CodigoMensagemSEFAZ = (aTmpRetorno[3] ?? string.Empty).Trim();
                            retorno.MensagemSEFAZ = apiSAT.AjustarEncoding((aTmpRetorno[4] ?? string.Empty).Trim());
                            retorno.ArquivoCFeSAT = Encoding.UTF8.GetString(Convert.FromBase64String((aTmpRetorno[5] ?? string.Empty).Trim()));
                            // ParseExact rather than TryParseExact, so an unexpected date format
                            // throws and the catch below turns the whole result invalid.
                            retorno.DataHoraEmissao = DateTime.ParseExact((aTmpRetorno[6] ?? string.Empty).Trim(), "yyyyMMddHHmmss", null);
                            retorno.ChaveAcessoCFe = (aTmpRetorno[8] ?? string.Empty).Trim();
                        }
                        else
                        {
                            // Standard layout: error/alert code at 2, description at 3, SEFAZ code
                            // at 4 and message at 5, which every valid reply of six or more fields
                            // supplies.
                            retorno.NumeroSessao = (aTmpRetorno[0] ?? string.Empty).Trim();
                            retorno.CodigoRetorno = (aTmpRetorno[1] ?? string.Empty).Trim();
                            retorno.CodigoErroAlerta = (aTmpRetorno[2] ?? string.Empty).Trim();
                            retorno.DescricaoRetorno = apiSAT.AjustarEncoding((aTmpRetorno[3] ?? string.Empty).Trim());
                            retorno.CodigoMensagemSEFAZ = (aTmpRetorno[4] ?? string.Empty).Trim();
                            retorno.MensagemSEFAZ = apiSAT.AjustarEncoding((aTmpRetorno[5] ?? string.Empty).Trim());
                        }

                        // Only a code ending in 000 unlocks the CFe fields, so a rejection keeps
                        // SucessoOperacao false and leaves those fields unset. The test layout
                        // was read above.
                        if (!testeFimAFim && retorno.CodigoRetorno.EndsWith("000"))
                        {
                            //verifica se o retorno corresponde a sucesso
                            Util.GerarLog(TiposLog.Completo_LogTodasRequisicoes, "Sucesso na operação");

                            retorno.SucessoOperacao = true;

                            // MIDe returns the CFe XML as plain text in field 6. Every other
                            // driver returns it Base64-encoded UTF-8, so it is decoded here, and
                            // bad Base64 throws FormatException into the catch below.
                            if (apiSAT is MIDe)
                                retorno.ArquivoCFeSAT = (aTmpRetorno[6] ?? string.Empty).Trim();
                            else
                                retorno.ArquivoCFeSAT = Encoding.UTF8.GetString(Convert.FromBase64String((aTmpRetorno[6] ?? string.Empty).Trim()));

                            converteuDtHr = DateTime.TryParseExact((aTmpRetorno[7] ?? string.Empty).Trim(), "yyyyMMddHHmmss", null, DateTimeStyles.None, out dataHora);
                            if (converteuDtHr)
                                retorno.DataHoraEmissao = dataHora;
                            else
                            {
                                converteuDtHr = DateTime.TryParseExact((aTmpRetorno[7] ?? string.Empty).Trim(), "dd/MM/yyyy HH:mm:ss", null, DateTimeStyles.None, out dataHora);
                                if (converteuDtHr)
                                    retorno.DataHoraEmissao = dataHora;
                            }

                            // Fields 8 to 11 hold the access key, total, buyer CPF/CNPJ and
                            // QR-code signature, so a success reply needs all 12 fields. A shorter
                            // one throws IndexOutOfRangeException, handled by the catch below.
                            retorno.ChaveAcessoCFe = (aTmpRetorno[8] ?? string.Empty).Trim();
                            retorno.ValorTotalCFe = Convert.ToDouble((aTmpRetorno[9] ?? string.Empty).Trim().Replace(',', '.'), CultureInfo.InvariantCulture);
                            retorno.CPF_CNPJ = (aTmpRetorno[10] ?? string.Empty).Trim();
                            retorno.AssinaturaQRCode = (aTmpRetorno[11] ?? string.Empty).Trim();
                        }
                        else
                        {
                            Util.GerarLog(TiposLog.Completo_LogTodasRequisicoes, "Não foi possível validar o código de retorno");
                        }
                    }
                    else
                    {
                        // A mismatch makes the whole reply invalid even though its fields could be
                        // read, so an answer belonging to another session is not taken as this
                        // operation's result.
                        retorno.IsValido = false;
                        retorno.DescricaoRetorno = "Retorno do SAT não corresponde à sessão de envio.";
                    }

                    if (retorno != null && !Util.IsNullOrTrimEmpty(retorno.DescricaoRetorno))
                        Util.GerarLog(TiposLog.Completo_LogTodasRequisicoes, retorno.DescricaoRetorno);
                }
                catch (Exception ex)
                {
                    // Any exception during parsing replaces the partly filled result with a fresh
                    // one. The code and session already read are lost, only the fixed message
                    // remains, and the exception text goes to both log types.
                    retorno = new RetornoSAT();
                    retorno.DescricaoRetorno = "Retorno do SAT fora do padrão especificado.";
                    Util.GerarLog(TiposLog.Apenas_Comunicacao_SAT, ex.Message);
                    Util.GerarLog(TiposLog.Completo_LogTodasRequisicoes, ex.Message);
                }
            }
            else
            {
                // Same fallback as the status parser, plus a complete-log entry marking the reply
                // invalid.
                retorno.DescricaoRetorno = aTmpRetorno.Length == 1 ? (aTmpRetorno[0] ?? string.Empty).Trim() : "Retorno do SAT fora do padrão especificado.";
                Util.GerarLog(TiposLog.Completo_LogTodasRequisicoes, "Retorno SAT: Inválido. " + retorno.DescricaoRetorno);
            }

            return retorno;
        }
        #endregion

        #region Chamada de métodos dos fabricantes

        /// <summary>
        /// Sincroniza a venda passada por parâmetro.
        /// </summary>
        /// <param name="numeroSessao">Número da sessão</param>
        /// <param name="codigoAtivacao">Código de ativação do SAT.</param>
        /// <param name="dadosVenda">Venda que será sincronizada.</param>
        public static RetornoSAT EnviarDadosVenda(int numeroSessao, string codigoAtivacao, string dadosVenda)
        {
            // The activation code is never written to either log. The second log through
            // CacheDados.gravaLogPaa is written only when a session above zero or sale XML was
            // passed.
            Util.GerarLog(TiposLog.Apenas_Comunicacao_SAT, Util.ObterNomeMetodoCorrente() + " - Parametros: Numero Sessao: " + numeroSessao + "|Codigo Ativação: não logado por segurança|Xml Venda: " + dadosVenda, TiposLogComunicacao.Entrada);
            if (numeroSessao > 0 || dadosVenda != null) CacheDados.gravaLogPaa(string.Format("{0}  - Parametros: Numero Sessao: {1} | Codigo Ativação: não logado por segurança | Xml Venda: {2}", Util.ObterNomeMetodoCorrente(), numeroSessao, dadosVenda));

            // Requires DefinirFabricanteSAT to have set apiSAT. The reply is the driver's raw
            // pipe-separated text, checked against the same numeroSessao below.
            string retornoEnviarDadosVenda = apiSAT.EnviarDadosVenda(numeroSessao, codigoAtivacao, dadosVenda);

            Util.GerarLog(TiposLog.Apenas_Comunicacao_SAT, Util.ObterNomeMetodoCorrente() + " - Retorno: " + retornoEnviarDadosVenda, TiposLogComunicacao.Saida);
            if (retornoEnviarDadosVenda != null) CacheDados.gravaLogPaa(Util.ObterNomeMetodoCorrente() + " - Retorno: " + retornoEnviarDadosVenda);

            // tratando retorno do SAT
            RetornoSAT retorno = tratarRetornoVendaCancelamento(numeroSessao, retornoEnviarDadosVenda);

            // Writes the whole object in string form and then the main parsed fields, one per
            // entry, to the second log.
            if (retorno != null)
            {
                CacheDados.gravaLogPaa(string.Format("Retorno sat: {0}", retorno));
                CacheDados.gravaLogPaa("Retorno sat: " + retorno.ArquivoCFeSAT);
                CacheDados.gravaLogPaa("Retorno sat: " + retorno.DescricaoRetorno);
                CacheDados.gravaLogPaa("Retorno sat: " + retorno.CodigoRetorno);
                CacheDados.gravaLogPaa("Retorno sat: " + retorno.CodigoMensagemSEFAZ);
                CacheDados.gravaLogPaa("Retorno sat: " + retorno.ChaveAcessoCFe);
            }

            // ArquivoCFeSAT is filled only by a success or test reply, so for a rejected sale this
            // entry carries no XML.
            Util.GerarLog(TiposLog.Apenas_Comunicacao_SAT, Util.ObterNomeMetodoCorrente() + " - Xml Venda Aprovada: " + retorno.ArquivoCFeSAT, TiposLogComunicacao.Saida);
            return retorno;
        }

        /// <summary>
        /// Cancela a última venda realizada.
        /// </summary>
        /// <param name="numeroSessao">Número da sessão</param>
        /// <param name="codigoAtivacao">Código de ativação do SAT.</param>
        /// <param name="chaveAcessoCFe">Chave de acesso do CFe.</param>
        /// <param name="dadosCancelamento">Dados do XML que representa o relatório de cancelamento de venda.</param>
        public static RetornoSAT CancelarUltimaVenda(int numeroSessao, string codigoAtivacao, string chaveAcessoCFe, string dadosCancelamento)
        {
            // Logs the access key and cancellation XML but not the activation code; unlike
            // EnviarDadosVenda, nothing goes to the gravaLogPaa log.
            Util.GerarLog(TiposLog.Apenas_Comunicacao_SAT, Util.ObterNomeMetodoCorrente() + " - Parametros: NumeroSessao: " + numeroSessao + "|CodigoAtivação: não logado por segurança|ChaveAcessoCFe: " + chaveAcessoCFe + "|XmlCancelamento: " + dadosCancelamento, TiposLogComunicacao.Entrada);

            string retornoCancelarUltimaVenda = apiSAT.CancelarUltimaVenda(numeroSessao, codigoAtivacao, chaveAcessoCFe, dadosCancelamento);

            Util.GerarLog(TiposLog.Apenas_Comunicacao_SAT, Util.ObterNomeMetodoCorrente() + " - Retorno: " + retornoCancelarUltimaVenda, TiposLogComunicacao.Saida);

            // tratando retorno do SAT
            RetornoSAT retorno = tratarRetornoVendaCancelamento(numeroSessao, retornoCancelarUltimaVenda);

            Util.GerarLog(TiposLog.Apenas_Comunicacao_SAT, Util.ObterNomeMetodoCorrente() + " - Xml Cancelamento Aprovado: " + retorno.ArquivoCFeSAT, TiposLogComunicacao.Saida);

            return retorno;
        }

        /// <summary>
        /// Sends sale XML through the driver's end-to-end test call. It reads the reply with the
        /// sale parser, which detects the 090-prefixed test layout by itself.
        /// </summary>
        public static RetornoSAT TesteFimAFim(int numeroSessao, string codigoAtivacao, string dadosVenda)
        {
            Util.GerarLog(TiposLog.Apenas_Comunicacao_SAT, Util.ObterNomeMetodoCorrente() + " - Parametros: NumeroSessao: " + numeroSessao + "|CodigoAtivação: não logado por segurança|XmlVenda: " + dadosVenda, TiposLogComunicacao.Entrada);

            string retornoTesteFimaFim = apiSAT.TesteFimAFim(numeroSessao, codigoAtivacao, dadosVenda);

            Util.GerarLog(TiposLog.Apenas_Comunicacao_SAT, Util.ObterNomeMetodoCorrente() + " - Retorno: " + retornoTesteFimaFim, TiposLogComunicacao.Saida);

            // tratando retorno do SAT
            RetornoSAT retorno = tratarRetornoVendaCancelamento(numeroSessao, retornoTesteFimaFim);

            return retorno;
        }

        /// <summary>
        /// Reune todas as informações do SAT.
        /// </summary>
        /// <param name="numeroSessao">Número da sessão</param>
        /// <param name="codigoAtivacao">Código de ativação do S@T. Este código que foi informado na emissão da primeira venda.</param>
        public static RetornoSAT ConsultarStatusOperacional(int numeroSessao, string codigoAtivacao)
        {
            // Status replies go to the generic parser, where code 10000 brings the 25-field layout
            // with serial number, versions and clock times.
            Util.GerarLog(TiposLog.Apenas_Comunicacao_SAT, Util.ObterNomeMetodoCorrente() + " - Parametros: NumeroSessao: " + numeroSessao + "|CodigoAtivação: não logado por segurança", TiposLogComunicacao.Entrada);
            string retornoConsultarStatusOperacional = apiSAT.ConsultarStatusOperacional(numeroSessao, codigoAtivacao);
            Util.GerarLog(TiposLog.Apenas_Comunicacao_SAT, Util.ObterNomeMetodoCorrente() + " - Retorno: " + retornoConsultarStatusOperacional, TiposLogComunicacao.Saida);

            // tratando retorno do SAT
            RetornoSAT retorno = tratarRetornoPadrao(retornoConsultarStatusOperacional);

            return retorno;
        }

        /// <param name="numeroSessao">Número da sessão</param>
        /// <param name="codigoAtivacao">Código de ativação do S@T. Este código que foi informado na emissão da primeira venda.</param>
        /// <param name="numeroSessaoConsultar">Número da sessão a consultar.</param>
        public static RetornoSAT ConsultarNumeroSessao(int numeroSessao, string codigoAtivacao, string numeroSessaoConsultar)
        {
            // numeroSessao identifies this request, while numeroSessaoConsultar names the earlier
            // session whose outcome is being asked for.
            Util.GerarLog(TiposLog.Apenas_Comunicacao_SAT, string.Format("{0} - Parametros: NumeroSessao: {1}|CodigoAtivacao: não logado por segurança|NumeroSessaoConsultado:{2}", Util.ObterNomeMetodoCorrente(), numeroSessao, numeroSessaoConsultar), TiposLogComunicacao.Entrada);
            string retornoConsultarStatusOperacional = apiSAT.ConsultarNumeroSessao(numeroSessao, codigoAtivacao, numeroSessaoConsultar);

            Util.GerarLog(TiposLog.Apenas_Comunicacao_SAT, string.Format("{0} - Retorno: {1}", Util.ObterNomeMetodoCorrente(), retornoConsultarStatusOperacional), TiposLogComunicacao.Saida);

            // tratando retorno do SAT
            RetornoSAT retorno = tratarRetornoPadrao(retornoConsultarStatusOperacional);
            // The generic parse runs first to learn which operation the reply describes. A sale or
            // cancel reply is then reparsed with the sale layout, passing 0 so its echoed session
            // is not compared with numeroSessao.
            if (retorno.OperacaoSAT == OperacaoSAT.EnviarDadosVenda || retorno.OperacaoSAT == OperacaoSAT.CancelarUltimaVenda)
                retorno = tratarRetornoVendaCancelamento(0, retornoConsultarStatusOperacional);

            return retorno;
        }

        public static RetornoSAT AssociarAssinatura(int numeroSessao, string codigoAtivacao, string cnpjValue, string assinaturaCNPJs)
        {
            Util.GerarLog(TiposLog.Apenas_Comunicacao_SAT, string.Format("{0} - Parametros: NumeroSessao: {1}|CodigoAtivacao: não logado por segurança|cnpjValue: {2}|assinaturaCNPJs: {3}", Util.ObterNomeMetodoCorrente(), numeroSessao, cnpjValue, assinaturaCNPJs), TiposLogComunicacao.Entrada);

            // Only the CNPJ goes through Util.ObterApenasNumeros before reaching the driver; the
            // signature string is passed as given.
            string retornoAssociarAssinatura = apiSAT.AssociarAssinatura(numeroSessao, codigoAtivacao, Util.ObterApenasNumeros(cnpjValue), assinaturaCNPJs);

            Util.GerarLog(TiposLog.Apenas_Comunicacao_SAT, Util.ObterNomeMetodoCorrente() + " - Retorno: " + retornoAssociarAssinatura, TiposLogComunicacao.Saida);

            // tratando retorno do SAT
            RetornoSAT retorno = tratarRetornoPadrao(retornoAssociarAssinatura);

            return retorno;
        }

        /// <summary>
        /// The reply is read with the generic layout, so success here means a code ending in 000.
        /// </summary>
        public static RetornoSAT AtualizarSoftwareSAT(int numeroSessao, string codigoAtivacao)
        {
            Util.GerarLog(TiposLog.Apenas_Comunicacao_SAT, Util.ObterNomeMetodoCorrente() + " - Parametros: NumeroSessao: " + numeroSessao + "|CodigoAtivação: não logado por segurança", TiposLogComunicacao.Entrada);

            string retornoAtualizarVersaoSoftware = apiSAT.AtualizarSoftwareSAT(numeroSessao, codigoAtivacao);

            Util.GerarLog(TiposLog.Apenas_Comunicacao_SAT, Util.ObterNomeMetodoCorrente() + " - Retorno: " + retornoAtualizarVersaoSoftware, TiposLogComunicacao.Saida);

            RetornoSAT retorno = tratarRetornoPadrao(retornoAtualizarVersaoSoftware);

            return retorno;
        }

        /// <summary>
        /// Sincroniza a venda passada por parâmetro.
        /// </summary>
        /// <param name="numeroSessao">Número da sessão</param>
        /// <param name="dadosVenda">Venda que será sincronizada.</param>
        /// <param name="pagamentosCartao">Pagamentos com Cartão</param>
        public static RetornoSAT EnviarDadosVendaMFECartao(int numeroSessao, string dadosVenda, IList<DetalhePagamentoCartao> pagamentosCartao)
        {
            // Starts as an empty list. The MIDe call replaces it through its out parameter, and
            // the list is attached to the result whatever the outcome.
            IList<RetornoIntegradorFiscal> retornoEnviarDadosVendaMFECartao = new List<RetornoIntegradorFiscal>();

            Util.GerarLog(TiposLog.Apenas_Comunicacao_SAT, Util.ObterNomeMetodoCorrente() + " - Parametros: Xml Venda: " + dadosVenda, TiposLogComunicacao.Entrada);
            if (dadosVenda != null) CacheDados.gravaLogPaa(Util.ObterNomeMetodoCorrente() + " - Parametros: Xml Venda: " + dadosVenda);

            // Casts apiSAT to MIDe, so this path works only after DefinirFabricanteSAT chose that
            // strategy; with any other an InvalidCastException is thrown. No activation code is
            // passed on this path.
            string retornoEnviarDadosVenda = ((MIDe)apiSAT).EnviarDadosVendaMFECartao(numeroSessao, dadosVenda, pagamentosCartao, out retornoEnviarDadosVendaMFECartao);

            Util.GerarLog(TiposLog.Apenas_Comunicacao_SAT, Util.ObterNomeMetodoCorrente() + " - Retorno: " + retornoEnviarDadosVenda, TiposLogComunicacao.Saida);
            if (retornoEnviarDadosVenda != null) CacheDados.gravaLogPaa(Util.ObterNomeMetodoCorrente() + " - Retorno: " + retornoEnviarDadosVenda);

            // tratando retorno do SAT
            RetornoSAT retorno = tratarRetornoVendaCancelamento(numeroSessao, retornoEnviarDadosVenda, retornoEnviarDadosVendaMFECartao);

            // Same second-log entries as EnviarDadosVenda, written after the integrator list has
            // been attached.
            if (retorno != null)
            {
                CacheDados.gravaLogPaa(string.Format("Retorno sat: {0}", retorno));
                CacheDados.gravaLogPaa("Retorno sat: " + retorno.ArquivoCFeSAT);
                CacheDados.gravaLogPaa("Retorno sat: " + retorno.DescricaoRetorno);
                CacheDados.gravaLogPaa("Retorno sat: " + retorno.CodigoRetorno);
                CacheDados.gravaLogPaa("Retorno sat: " + retorno.CodigoMensagemSEFAZ);
                CacheDados.gravaLogPaa("Retorno sat: " + retorno.ChaveAcessoCFe);
            }

            return retorno;
        }


        #endregion
    }
}
