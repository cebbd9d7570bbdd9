/*
 * Builds the NFC-e settings for the fiscal framework DLL and writes them into two XML
 * configuration files, named by the enum values DarumaFramework and GNE_Framework. configurarNFCe
 * first picks the environment. It then works in stages: folders, environment and keys while
 * inicializacaoConcluida is false; a fuller set of fixed defaults when recriarXMLs is true;
 * emitter identity before initialization completes; and invoice numbering and the
 * round-or-truncate check on every call. Each stage fills one shared list of ConfiguracaoNFCe
 * entries, clears it before reuse and hands it to alterarConfiguracoesNFCe. The first failing
 * write or DLL call ends the method with a failed ResultadoMetodo carrying msgErro.
 * tratarConteudoTagXML cleans free text before it goes into emitter tags.
 */
using ACBrFramework;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ImpressoraCheques;
using Melnorel.RenlaZa.SAT;
using System;
using System.Collections.Generic;
using System.IO;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>Métodos globais utilizados em vários pontos do sistema para a NFC-e.</summary>
    public static partial class NFCe
    {

        /// <summary>
        /// Returns success only after every stage completes; a failure stops at once, and writes
        /// made by earlier stages stay in the files. recriarXMLs adds defaults that are otherwise
        /// left as the files hold them, and the static inicializacaoConcluida decides whether the
        /// path, key and emitter stages run. Sets Sistema.AmbienteNFCe,
        /// CacheDados.ParametroArredondarValorItemNFCe and Sistema.ImpressaoNFCeUsandoArquivoTexto
        /// before any write, so these change even when the method later fails.
        /// </summary>
        private static ResultadoMetodo configurarNFCe(bool recriarXMLs)
        {

            // Domain or user name replaced by "NULO" when null, so the log line is always
            // formatted.
            Util.GerarLog(TiposLog.RPS, string.Format("Configurando NFC-e - Domínio: {0} - Usuário: {1}", System.Environment.UserDomainName ?? "NULO", System.Environment.UserName ?? "NULO"));

            string msgErro;

            // define o ambiente de testes, caso esteja em ambiente de teste
            TiposAmbienteNFCe ambienteConfigurarNFCe;

            // Checks run in priority order. Development mode or PafEcfGeral select homologation
            // without a message; the two domain checks and the virtual machine check also select
            // homologation, but first show an OK message and then set the "Inicializando NFC-e"
            // status text again; production is used only when no check matches.
            if (CacheDados.ModoDesenvolvimento || CacheDados.PafEcfGeral)
            {
                ambienteConfigurarNFCe = TiposAmbienteNFCe.Homologacao;
            }
            else if (Util.VerificarUsuarioLogadoEmDominioMelnorel())
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A NFC-e está sendo iniciada em ambiente de homologação, pois o sistema está sendo executado por usuário logado no domínio MELNOREL.");
                ambienteConfigurarNFCe = TiposAmbienteNFCe.Homologacao;
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Inicializando NFC-e");
            }
            else if (Util.VerificarUsuarioLogadoEmDominioBeltaro())
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A NFC-e está sendo iniciada em ambiente de homologação, pois o sistema está sendo executado por usuário logado no domínio BELTARO-INVES.");
                ambienteConfigurarNFCe = TiposAmbienteNFCe.Homologacao;
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Inicializando NFC-e");
            }
            else if (Util.VerificarSistemaRodandoEmMaquinaVirtual())
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A NFC-e está sendo iniciada em ambiente de homologação, pois o sistema está sendo executado em uma máquina virtual.");
                ambienteConfigurarNFCe = TiposAmbienteNFCe.Homologacao;
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Inicializando NFC-e");
            }
            else
            {
                ambienteConfigurarNFCe = TiposAmbienteNFCe.Producao;
            }

            string valorAmbienteConfigurarNFCe;

            // The chosen environment becomes the TipoAmbiente tag code: "1" for production, "2"
            // for homologation.
            if (ambienteConfigurarNFCe == TiposAmbienteNFCe.Producao)
            {
                valorAmbienteConfigurarNFCe = "1";
            }
            else
            {
                valorAmbienteConfigurarNFCe = "2";
            }

            // Stored globally before the key selection below, which reads Sistema.AmbienteNFCe
            // rather than the local variable.
            Sistema.AmbienteNFCe = ambienteConfigurarNFCe;

            // Stays null unless the recriarXMLs block sets it to "A" or "T"; the final check uses
            // null to know that the stored value must be read back from the framework and
            // corrected.
            string arredondarValorItens = null;

            // Only the exact lowercase "s" turns rounding on; any other value, such as "S" or an
            // empty string, means truncation.
            CacheDados.ParametroArredondarValorItemNFCe = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ArredondarValoresUnitariosItensNFCe) == "s";

            // forçando como impressão por texto, arquivos HTML não refletem corretamente os dados dos itens (quantidades e fiscais)
            Sistema.ImpressaoNFCeUsandoArquivoTexto = true;

            // Shared by all stages; each stage clears it before adding entries, so one batch never
            // resends settings from an earlier batch.
            List<ConfiguracaoNFCe> configuracoesParaAlterar = new List<ConfiguracaoNFCe>();

            //primeiro passo - configurações básicas
            if (!inicializacaoConcluida)
            {

                // Both folders get a trailing backslash before being written, e.g. "C:\Logs"
                // becomes "C:\Logs\" while "C:\Logs\" is left as is.
                string caminhoPastaLog = Util.PastaLogs;

                if (!caminhoPastaLog.EndsWith(@"\"))
                {
                    caminhoPastaLog += @"\";
                }

                string caminhoPastaArquivosFiscaisConfigurarNFCe = Util.PastaArquivosFiscais;

                if (!caminhoPastaArquivosFiscaisConfigurarNFCe.EndsWith(@"\"))
                {
                    caminhoPastaArquivosFiscaisConfigurarNFCe += @"\";
                }

                configuracoesParaAlterar.Clear();
                configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"START\LocalArquivos", caminhoPastaLog, ConfiguracaoNFCe.ArquivosXML.DarumaFramework));
                configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"START\LocalArquivosRelatorios", caminhoPastaArquivosFiscaisConfigurarNFCe, ConfiguracaoNFCe.ArquivosXML.DarumaFramework));

                // Printer search, brand, port, automatic control, model and both audit flags are
                // reset only when recreating; otherwise the values already in the files are kept.
                if (recriarXMLs)
                {
                    configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"NFCE\EncontrarImpressora", "0", ConfiguracaoNFCe.ArquivosXML.DarumaFramework));
                    configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"NFCE\IMPRESSORA\MarcaImpressora", "0", ConfiguracaoNFCe.ArquivosXML.DarumaFramework)); // 0=SweetHOME|1=Epson|2=Bematech|3=Daruma|4=Elgin|5=Sweda|6=CISC|7=Genebra|8=Leopardo|9=Imotech
                    configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"NFCE\IMPRESSORA\PortaComunicacao", "COM99", ConfiguracaoNFCe.ArquivosXML.DarumaFramework));
                    configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"NFCE\IMPRESSORA\ControleAutomatico", "1", ConfiguracaoNFCe.ArquivosXML.DarumaFramework)); // 0=nenhum|1=AutoConf|2=AutoConfV2
                    configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"CONFIGURACAO\Modelo", "NFC-e", ConfiguracaoNFCe.ArquivosXML.GNE_Framework));
                    configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"NFCE\Auditoria", "1", ConfiguracaoNFCe.ArquivosXML.DarumaFramework));
                    configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"CONFIGURACAO\HabilitarAuditoria", "1", ConfiguracaoNFCe.ArquivosXML.GNE_Framework));
                }

                // Written whenever this first stage runs, recreating or not, so the environment
                // chosen above always reaches the GNE_Framework file.
                configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"CONFIGURACAO\TipoAmbiente", valorAmbienteConfigurarNFCe, ConfiguracaoNFCe.ArquivosXML.GNE_Framework));

                // Folders and environment are applied before the keys, so a failure here returns
                // before any key is written.
                if (!alterarConfiguracoesNFCe(configuracoesParaAlterar, out msgErro))
                {
                    return new ResultadoMetodo(false, msgErro);
                }

                #region Definir chaves e tokens
                // Keys are resolved in two steps: a fixed table by registration serial, used only
                // in homologation, then the registration's own values for whatever is still empty.
                string chaveParceiroInvoicy, tokenHomologacaoSefaz, idTokenHomologacaoSefaz;

                if (Sistema.AmbienteNFCe == TiposAmbienteNFCe.Homologacao)
                {
                    //tokens de desenvolvimento
                    #region Tokens de desenvolvimento
                    if (Util.ObterApenasNumeros(Sistema.Registro.NumeroSerieRegistroPdv) == "11111111000101")
                    {
                        // Each branch compares the serial, with non-digits removed, against an
                        // exact string and supplies all three values together.
                        chaveParceiroInvoicy = @"<INVOICY_CLIENT_KEY_01>";
                        tokenHomologacaoSefaz = "<SEFAZ_CSC_TOKEN_01>";
                        idTokenHomologacaoSefaz = "000001";
                    }
                    else if (Util.ObterApenasNumeros(Sistema.Registro.NumeroSerieRegistroPdv) == "11111111000202")
                    {
                        chaveParceiroInvoicy = @"<INVOICY_CLIENT_KEY_02>";
                        tokenHomologacaoSefaz = "<SEFAZ_CSC_TOKEN_02>";
                        idTokenHomologacaoSefaz = "000001";
                    }
                    else if (Util.ObterApenasNumeros(Sistema.Registro.NumeroSerieRegistroPdv) == "11111111000303")
                    {
                        chaveParceiroInvoicy = @"<INVOICY_CLIENT_KEY_03>";
                        tokenHomologacaoSefaz = "<SEFAZ_CSC_TOKEN_03>";
                        idTokenHomologacaoSefaz = "000001";
                    }
                    else if (Util.ObterApenasNumeros(Sistema.Registro.NumeroSerieRegistroPdv) == "11111111000404")
                    {
                        chaveParceiroInvoicy = @"<INVOICY_CLIENT_KEY_04>";
                        tokenHomologacaoSefaz = "<SEFAZ_CSC_TOKEN_04>";
                        idTokenHomologacaoSefaz = "000003";
                    }
                    else if (Util.ObterApenasNumeros(Sistema.Registro.NumeroSerieRegistroPdv) == "11111111000505")
                    {
                        chaveParceiroInvoicy = @"<INVOICY_CLIENT_KEY_05>";
                        tokenHomologacaoSefaz = "<SEFAZ_CSC_TOKEN_05>";
                        idTokenHomologacaoSefaz = "000001";
                    }
                    else if (Util.ObterApenasNumeros(Sistema.Registro.NumeroSerieRegistroPdv) == "11111111000606")
                    {
                        chaveParceiroInvoicy = @"<INVOICY_CLIENT_KEY_06>";
                        tokenHomologacaoSefaz = "<SEFAZ_CSC_TOKEN_06>";
                        idTokenHomologacaoSefaz = "000001";
                    }
                    else if (Util.ObterApenasNumeros(Sistema.Registro.NumeroSerieRegistroPdv) == "11111111000707")
                    {
                        chaveParceiroInvoicy = @"<INVOICY_CLIENT_KEY_07>";
                        tokenHomologacaoSefaz = @"<SEFAZ_CSC_TOKEN_07>";
                        idTokenHomologacaoSefaz = "000001";
                    }
                    else if (Util.ObterApenasNumeros(Sistema.Registro.NumeroSerieRegistroPdv) == "11111111000808")
                    {
                        chaveParceiroInvoicy = @"<INVOICY_CLIENT_KEY_08>";
                        tokenHomologacaoSefaz = @"<SEFAZ_CSC_TOKEN_08>";
                        idTokenHomologacaoSefaz = "000001";
                    }
                    else if (Util.ObterApenasNumeros(Sistema.Registro.NumeroSerieRegistroPdv) == "11111111000909")
                    {
                        chaveParceiroInvoicy = @"<INVOICY_CLIENT_KEY_09>";
                        tokenHomologacaoSefaz = "<SEFAZ_CSC_TOKEN_09>";
                        idTokenHomologacaoSefaz = "000001";
                    }
                    else if (Util.ObterApenasNumeros(Sistema.Registro.NumeroSerieRegistroPdv) == "11111111001010")
                    {
                        chaveParceiroInvoicy = @"<INVOICY_CLIENT_KEY_10>";
                        tokenHomologacaoSefaz = "<SEFAZ_CSC_TOKEN_10>";
                        idTokenHomologacaoSefaz = "000001";
                    }
                    else if (Util.ObterApenasNumeros(Sistema.Registro.NumeroSerieRegistroPdv) == "11111111001111")
                    {
                        //CNPJ da Melnorel para realizar testes com SP
                        chaveParceiroInvoicy = @"<INVOICY_CLIENT_KEY_11>";
                        tokenHomologacaoSefaz = "<SEFAZ_CSC_TOKEN_11>";
                        idTokenHomologacaoSefaz = "000001";
                    }
                    else
                    {
                        // An unmatched serial leaves all three null, so the fallback below takes
                        // every value from the registration.
                        chaveParceiroInvoicy = null;
                        tokenHomologacaoSefaz = null;
                        idTokenHomologacaoSefaz = null;
                    }
                    #endregion
                }
                else
                {
                    // In production no fixed value is used; all three come from the registration
                    // or stay null.
                    chaveParceiroInvoicy = null;
                    tokenHomologacaoSefaz = null;
                    idTokenHomologacaoSefaz = null;
                }

                //caso não tenha sido utilizado o token de desenvolvimento, obter o token através do certificado, caso exista
                if (Util.IsNullOrTrimEmpty(chaveParceiroInvoicy) && !Util.IsNullOrTrimEmpty(Sistema.Registro.ChaveClienteInvoicy_NFCe))
                {
                    // Each value falls back on its own, and each fallback is logged. A value still
                    // blank after this is not written at all, and the tag keeps whatever the file
                    // already holds.
                    chaveParceiroInvoicy = Sistema.Registro.ChaveClienteInvoicy_NFCe;

                    Util.GerarLog(TiposLog.RPS, "Chave de cliente invoicy obtida através do certificado do sistema, e vai ser configurada no GNE_Framework.xml");
                }

                if (Util.IsNullOrTrimEmpty(tokenHomologacaoSefaz) && !Util.IsNullOrTrimEmpty(Sistema.Registro.TokenSefaz_CSC_NFCe))
                {
                    tokenHomologacaoSefaz = Sistema.Registro.TokenSefaz_CSC_NFCe;

                    Util.GerarLog(TiposLog.RPS, "Token Sefaz obtido através do certificado do sistema, e vai ser configurado no GNE_Framework.xml");
                }

                if (Util.IsNullOrTrimEmpty(idTokenHomologacaoSefaz) && !Util.IsNullOrTrimEmpty(Sistema.Registro.IDTokenSefaz_CSC_NFCe))
                {
                    idTokenHomologacaoSefaz = Sistema.Registro.IDTokenSefaz_CSC_NFCe;

                    Util.GerarLog(TiposLog.RPS, "ID do Token Sefaz obtido através do certificado do sistema, e vai ser configurado no GNE_Framework.xml");
                }

                // EmpCK is written before TokenSefaz and IDTokenSefaz; a failure on one returns at
                // once and skips the ones after it.
                if (!Util.IsNullOrTrimEmpty(chaveParceiroInvoicy) && !configurarTagXML(ConfiguracaoNFCe.ArquivosXML.GNE_Framework, @"CONFIGURACAO\EmpCK", chaveParceiroInvoicy, out msgErro, true))
                {
                    return new ResultadoMetodo(false, msgErro);
                }

                if (!Util.IsNullOrTrimEmpty(tokenHomologacaoSefaz) && !configurarTagXML(ConfiguracaoNFCe.ArquivosXML.GNE_Framework, @"CONFIGURACAO\TokenSefaz", tokenHomologacaoSefaz, out msgErro, true))
                {
                    return new ResultadoMetodo(false, msgErro);
                }

                if (!Util.IsNullOrTrimEmpty(idTokenHomologacaoSefaz))
                {
                    // A purely numeric ID is normalized to six digits: "3" becomes "000003", and
                    // "000001" stays "000001". An ID with any non-digit, such as "A1", fails the
                    // comparison because only "1" survives ObterApenasNumeros, and it is written
                    // unchanged.
                    if (Util.ObterApenasNumeros(idTokenHomologacaoSefaz) == idTokenHomologacaoSefaz)
                    {
                        idTokenHomologacaoSefaz = Util.ToInt64(idTokenHomologacaoSefaz).ToString("000000");
                    }

                    if (!configurarTagXML(ConfiguracaoNFCe.ArquivosXML.GNE_Framework, @"CONFIGURACAO\IDTokenSefaz", idTokenHomologacaoSefaz, out msgErro, true))
                    {
                        return new ResultadoMetodo(false, msgErro);
                    }
                }
                #endregion
            }

            // Recreate stage: EmpPK is written first, taking one of two partner-key fields chosen
            // by a flag on Sistema, and then a batch of fixed defaults that do not depend on the
            // registration.
            if (recriarXMLs)
            {
                if (!configurarTagXML(ConfiguracaoNFCe.ArquivosXML.GNE_Framework, @"CONFIGURACAO\EmpPK", (Sistema.UsarNovaChaveParceiroBeltaroInvoiCy ? chaveParceiroInvoicyBeltaro : chaveParceiroInvoicyMelnorel), out msgErro, true))
                {
                    return new ResultadoMetodo(false, msgErro);
                }

                //segundo passo, recriar os arquivos XMLs convertidos dos arquivos INI
                configuracoesParaAlterar.Clear();
                configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"CONFIGURACAO\AjustarValorFPgto", "1", ConfiguracaoNFCe.ArquivosXML.GNE_Framework));
                configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"CONFIGURACAO\TipoNF", "3", ConfiguracaoNFCe.ArquivosXML.GNE_Framework));
                configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"NFCE\MSGPROMOCIONAL\Imprimir", "1", ConfiguracaoNFCe.ArquivosXML.GNE_Framework));
                configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"DUAL\EnterFinal", "0", ConfiguracaoNFCe.ArquivosXML.DarumaFramework));
                configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"IDE\indPres", "1", ConfiguracaoNFCe.ArquivosXML.GNE_Framework));
                configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"NFCE\AvisoContingencia", "2", ConfiguracaoNFCe.ArquivosXML.DarumaFramework));

                // Converts the profile flag to the tag value, "A" for rounding and "T" for
                // truncation; because arredondarValorItens is now set, the final check skips its
                // read-back.
                if (CacheDados.ParametroArredondarValorItemNFCe)
                {
                    arredondarValorItens = "A";
                }
                else
                {
                    arredondarValorItens = "T";
                }

                configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"CONFIGURACAO\ArredondarTruncar", arredondarValorItens, ConfiguracaoNFCe.ArquivosXML.GNE_Framework));
                // Both print decimals, for quantity and for value, are fixed at three.
                configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"NFCE\DecimaisImpressao", "3", ConfiguracaoNFCe.ArquivosXML.GNE_Framework));
                configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"NFCE\DecimaisValorImpressao", "3", ConfiguracaoNFCe.ArquivosXML.GNE_Framework));

                // Runs only in development mode and only when SalvarXMLsNFCe.cfg exists beside the
                // executable. The XML history and the send, return and complete folders are then
                // redirected, and the folders are created first; CreateDirectory does nothing for
                // a folder that already exists.
                if (CacheDados.ModoDesenvolvimento && System.IO.File.Exists(Path.Combine(Util.PastaExecutavel, @"SalvarXMLsNFCe.cfg")))
                {
                    //aumentar histórico de XMLs salvos, para os XMLs serem salvos na pasta desejada
                    //cria as pastas de xml caso não existam
                    string caminhoXMLEnvio = @"c:\TesteXMLNFCE\Envio";
                    string caminhoXMLRetorno = @"c:\TesteXMLNFCE\Retorno";
                    string caminhoXMLCompleto = @"c:\TesteXMLNFCE\Completo";
                    Directory.CreateDirectory(caminhoXMLEnvio);
                    Directory.CreateDirectory(caminhoXMLRetorno);
                    Directory.CreateDirectory(caminhoXMLCompleto);

                    configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"CONFIGURACAO\HistoricoXML", "2", ConfiguracaoNFCe.ArquivosXML.GNE_Framework)); // unidade 1-dia|2-mes|3-ano
                    configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"CONFIGURACAO\PathXMLEnvio", caminhoXMLEnvio + @"\", ConfiguracaoNFCe.ArquivosXML.GNE_Framework));
                    configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"CONFIGURACAO\PathXMLRetorno", caminhoXMLRetorno + @"\", ConfiguracaoNFCe.ArquivosXML.GNE_Framework));
                    configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"CONFIGURACAO\PathXMLCompleto", caminhoXMLCompleto + @"\", ConfiguracaoNFCe.ArquivosXML.GNE_Framework));
                }

                // Applied before the DLL call below, which the following comment says reads the
                // final configuration.
                if (!alterarConfiguracoesNFCe(configuracoesParaAlterar, out msgErro))
                {
                    return new ResultadoMetodo(false, msgErro);
                }

                //ler o arquivo de configuracao final e recriar o arquivo ~Temp do Daruma FrameWork
                if (!NFCe.API_NFCe.TratarRetorno(API_NFCe.eDefinirProduto_Daruma(@"NFCE"), out msgErro))
                {
                    // Reached when TratarRetorno rejects the code returned by
                    // eDefinirProduto_Daruma for "NFCE"; the defaults written above stay in the
                    // files.
                    return new ResultadoMetodo(false, msgErro);
                }
            }


            // Emitter stage, for both recreate and normal starts, as long as initialization has
            // not completed.
            if (!inicializacaoConcluida)
            {
                // The registration serial is used as CNPJ when it validates as one, otherwise as
                // CPF when it validates as one; the other tag gets an empty string, and a serial
                // that is neither leaves both empty.
                string cnpjEmitente = Util.CNPJValido(Sistema.Registro.NumeroSerieRegistroPdv) ? Sistema.Registro.NumeroSerieRegistroPdv : "";
                string cpfEmitente = Util.CPFValido(Sistema.Registro.NumeroSerieRegistroPdv) ? Sistema.Registro.NumeroSerieRegistroPdv : "";

                configuracoesParaAlterar.Clear();
                configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"EMIT\CNPJ", Util.ObterApenasNumeros(cnpjEmitente), ConfiguracaoNFCe.ArquivosXML.GNE_Framework));
                configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"EMIT\CPF", Util.ObterApenasNumeros(cpfEmitente), ConfiguracaoNFCe.ArquivosXML.GNE_Framework));
                // Free-text fields pass through tratarConteudoTagXML, which removes accents, turns
                // "&" into "e", trims and cuts to 60 characters, e.g. "Café & Cia " becomes "Cafe
                // e Cia".
                configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"EMIT\xNome", tratarConteudoTagXML(Sistema.Registro.RazaoSocial, 60), ConfiguracaoNFCe.ArquivosXML.GNE_Framework));
                configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"EMIT\ENDEREMIT\xLgr", tratarConteudoTagXML(Sistema.Registro.Rua, 60), ConfiguracaoNFCe.ArquivosXML.GNE_Framework));
                configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"EMIT\ENDEREMIT\Nro", tratarConteudoTagXML(Sistema.Registro.Numero, 60), ConfiguracaoNFCe.ArquivosXML.GNE_Framework));
                configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"EMIT\ENDEREMIT\xBairro", tratarConteudoTagXML(Sistema.Registro.Bairro, 60), ConfiguracaoNFCe.ArquivosXML.GNE_Framework));
                configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"EMIT\ENDEREMIT\xCpl", tratarConteudoTagXML(Sistema.Registro.ComplementoEndereco, 60), ConfiguracaoNFCe.ArquivosXML.GNE_Framework));

                //obter o código do município do Estado do cadastro do cliente, pelo código do IBGE
                string codigoMunicipioIBGEComUF = CidadePais.ObterCodigoCidadeUFIBGE(Sistema.Registro.CidadeId, Sistema.Registro.UF).ToString();

                // The same IBGE code fills cMun here and cMunFG below, so the emitter city and the
                // taxable-event city are the same value.
                configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"EMIT\ENDEREMIT\cMun", codigoMunicipioIBGEComUF, ConfiguracaoNFCe.ArquivosXML.GNE_Framework));
                configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"EMIT\ENDEREMIT\xMun", tratarConteudoTagXML(Sistema.Registro.Cidade, 60), ConfiguracaoNFCe.ArquivosXML.GNE_Framework));
                // UF is written as stored, without passing through tratarConteudoTagXML.
                configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"EMIT\ENDEREMIT\UF", Sistema.Registro.UF, ConfiguracaoNFCe.ArquivosXML.GNE_Framework));
                // CEP is numeric and padded to eight digits, e.g. 1310100 becomes "01310100".
                configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"EMIT\ENDEREMIT\CEP", Sistema.Registro.CEP.ToString("00000000"), ConfiguracaoNFCe.ArquivosXML.GNE_Framework));
                configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"EMIT\IE", Util.ObterApenasLetrasENumeros(Sistema.Registro.InscricaoEstadual), ConfiguracaoNFCe.ArquivosXML.GNE_Framework));
                // CRT starts at "3" and stays there when no regime is found. Simples Nacional maps
                // to "1", Simples Nacional over the sublimit to "2", and normal, exempt or any
                // other regime to "3".
                RegimeTributario regimeTributarioConfigurarNFCe = Sistema.ObterRegimeTributarioAtual();

                string codigoRegimeTributarioConfigurarNFCe = "3";

                if (regimeTributarioConfigurarNFCe != null)
                {
                    switch (regimeTributarioConfigurarNFCe.TipoRegimeTributario)
                    {
                        case RegimesTributarios.SimplesNacional: codigoRegimeTributarioConfigurarNFCe = "1"; break;
                        case RegimesTributarios.SimplesNacionalExcessoSublimite: codigoRegimeTributarioConfigurarNFCe = "2"; break;
                        case RegimesTributarios.RegimeNormal:
                        case RegimesTributarios.Isenta:
                        default: codigoRegimeTributarioConfigurarNFCe = "3"; break;
                    }
                }

                configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"EMIT\CRT", codigoRegimeTributarioConfigurarNFCe, ConfiguracaoNFCe.ArquivosXML.GNE_Framework));
                // cUF is the numeric state code looked up from the same UF abbreviation used in
                // the address.
                configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"IDE\cUF", Estado.GetEstadoPorSigla(Sistema.Registro.UF).Codigo.ToString(), ConfiguracaoNFCe.ArquivosXML.GNE_Framework));
                configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"IDE\cMunFG", codigoMunicipioIBGEComUF, ConfiguracaoNFCe.ArquivosXML.GNE_Framework));

                // The terminal number is used twice: unpadded as the series and padded to three
                // digits as EmpCO, so terminal 7 gives Serie "7" and EmpCO "007".
                configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"IDE\Serie", Sistema.NumeroTerminalPDV.ToString(), ConfiguracaoNFCe.ArquivosXML.GNE_Framework));
                configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"CONFIGURACAO\EmpCO", Sistema.NumeroTerminalPDV.ToString("000"), ConfiguracaoNFCe.ArquivosXML.GNE_Framework));
                configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"NFCE\IMPRESSORA\TamanhoBobina", "48", ConfiguracaoNFCe.ArquivosXML.DarumaFramework)); //Tamanho da bobina(31 - 48 - 68 - 72 - 80)
                // Offline contingency files go to pastaArquivosContingenciaOfflineAguardandoEnvio,
                // with a backslash always appended.
                configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"NFCE\PathArquivosCtgOffline", pastaArquivosContingenciaOfflineAguardandoEnvio + @"\", ConfiguracaoNFCe.ArquivosXML.DarumaFramework));

                // The tax-law display flag is turned on only for registrations in PR; for other
                // states the tag keeps what the file holds.
                if (Sistema.Registro.UF == "PR")
                {
                    configuracoesParaAlterar.Add(new ConfiguracaoNFCe(@"NFCE\LEIDOIMPOSTO\Habilitar", "1", ConfiguracaoNFCe.ArquivosXML.GNE_Framework));
                }

                // configurarURLsNFCe receives the same list by ref, so its entries are applied in
                // the same batch as the emitter data.
                configurarURLsNFCe(ref configuracoesParaAlterar);

                if (!alterarConfiguracoesNFCe(configuracoesParaAlterar, out msgErro))
                {
                    return new ResultadoMetodo(false, msgErro);
                }

                if (recriarXMLs)
                {
                    //copiar o arquivo base para início das configurações
                    try
                    {
                        // When recreating, the base GNE_Framework and DarumaFramework files from
                        // Bin overwrite the Config copies. GNE_Framework is copied first, so a
                        // failure on the second copy leaves only the first replaced.
                        System.IO.File.Copy(caminhoArquivoGNEXMLPastaBin, caminhoArquivoGNEXMLPastaConfig, true);

                        Util.GerarLog(TiposLog.RPS, "Copiou arquivo base GNE_Framework.xml da pasta Bin para a pasta Config (recriou arquivo base)");

                        System.IO.File.Copy(caminhoArquivoDFWXMLPastaBin, caminhoArquivoDFWXMLPastaConfig, true);

                        Util.GerarLog(TiposLog.RPS, "Copiou arquivo base DarumaFrameWork.xml da pasta Bin para a pasta Config (recriou arquivo base)");
                    }
                    catch (Exception ex)
                    {
                        // Any copy exception is logged in detail, and the caller gets a generic
                        // message about access to the Config folder.
                        Util.GerarLog(TiposLog.RPS, "Erro na cópia dos arquivos XML para a pasta Config: " + Util.GetExceptionDetails(ex));

                        return new ResultadoMetodo(false, "Erro na cópia dos arquivos XML. Verifique a permissão de acesso à pasta Config e a esses arquivos.");
                    }

                    if (recriarXMLs)
                    {
                        // Records versoesDLLsEXE, or an empty string when it is null, under
                        // VersoesDLLsEXEUltimaInicializacaoNFCe.
                        Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.VersoesDLLsEXEUltimaInicializacaoNFCe, versoesDLLsEXE ?? string.Empty, true);
                    }
                }
                else
                {
                    //verificar se o arquivo GNE_Framework.xml na pasta base Bin tem valor preenchido na tag <ValidadeCert>, caso sim e diferente do mesmo arquivo <ValidadeCert> na pasta Config, copiar o arquivo GNE_Framework.xml da pasta Bin para Config (DLL utiliza o arquivo na pasta Config)
                    string textoValidadeArquivoConfig = lerTagXML_MetodoSemDLL(caminhoArquivoGNEXMLPastaConfig, "ValidadeCert");
                    // Both ValidadeCert values are read straight from the two files, without going
                    // through the DLL.
                    string textoValidadeArquivoBase = lerTagXML_MetodoSemDLL(caminhoArquivoGNEXMLPastaBin, "ValidadeCert");

                    if (!Util.IsNullOrTrimEmpty(textoValidadeArquivoBase))
                    {
                        // Copies only when Bin has a value and Config is empty or different. Bin
                        // "X" against Config "Y" or an empty Config triggers the copy; an empty
                        // Bin tag never does.
                        if (Util.IsNullOrTrimEmpty(textoValidadeArquivoConfig) || textoValidadeArquivoBase != textoValidadeArquivoConfig)
                        {
                            try
                            {
                                System.IO.File.Copy(caminhoArquivoGNEXMLPastaBin, caminhoArquivoGNEXMLPastaConfig, true);

                                Util.GerarLog(TiposLog.RPS, "Copiou arquivo base GNE_Framework.xml da pasta Bin para a pasta Config (para que ele contenha valor na tag <ValidadeCert>)");
                            }
                            catch (Exception ex)
                            {
                                Util.GerarLog(TiposLog.RPS, "Erro na cópia do arquivo GNE_Framework.xml para a pasta Config: " + Util.GetExceptionDetails(ex));

                                return new ResultadoMetodo(false, "Erro na cópia do arquivo GNE_Framework.xml. Verifique a permissão de acesso à pasta Config e a esse arquivo.");
                            }
                        }
                    }
                }
            }

            int codigoUltimaNFGerada;
            int proximoNumeroImpostoNF;

            // Numbering runs on every call, whatever recriarXMLs and inicializacaoConcluida are,
            // so the XML counter is checked against the profile parameter each time.
            if (!lerNumeroUltimaNFCeGeradaXML(out codigoUltimaNFGerada, out msgErro))
            {
                return new ResultadoMetodo(false, msgErro);
            }

            // The profile value is the number of the next invoice to issue, converted with
            // Util.ToInt32.
            proximoNumeroImpostoNF = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ProximoNumeroImpostoNF));

            Util.GerarLog(TiposLog.RPS, $"Num. última NF emitida (XML): {codigoUltimaNFGerada} - Num próxima NF a ser emitida (parâmetro sistema): {proximoNumeroImpostoNF}");

            // registrar o parâmetro 274 como próximo número
            proximoNumeroImpostoNF = proximoNumeroImpostoNF - 1;

            // nNF is only moved forward. With 120 in the profile the candidate is 119, which is
            // written when the XML's last number is 100 but skipped when it is 119 or more.
            if (proximoNumeroImpostoNF > codigoUltimaNFGerada)
            {
                if (!configurarTagXML(ConfiguracaoNFCe.ArquivosXML.GNE_Framework, @"IDE\nNF", proximoNumeroImpostoNF.ToString(), out msgErro))
                {
                    return new ResultadoMetodo(false, msgErro);
                }
            }

            // Null means the recreate block did not run, so the current ArredondarTruncar value is
            // read from the framework and rewritten only if it disagrees with the profile flag.
            if (arredondarValorItens == null)
            {
                // A one-character buffer holding '\0' is passed by ref to receive the stored
                // value.
                arredondarValorItens = new string('\x0', 1);

                if (!NFCe.API_NFCe.TratarRetorno(API_NFCe.regRetornarValor_NFCe_Daruma(@"CONFIGURACAO\ArredondarTruncar", ref arredondarValorItens), out msgErro))
                {
                    return new ResultadoMetodo(false, msgErro);
                }

                // Only a mismatch writes: flag on with "T" stored becomes "A", and flag off with
                // "A" stored becomes "T". Any other stored value is left alone.
                if (CacheDados.ParametroArredondarValorItemNFCe)
                {
                    if (arredondarValorItens == "T")
                    {
                        if (!configurarTagXML(ConfiguracaoNFCe.ArquivosXML.GNE_Framework, @"CONFIGURACAO\ArredondarTruncar", "A", out msgErro))
                        {
                            return new ResultadoMetodo(false, msgErro);
                        }
                    }
                }
                else
                {
                    if (arredondarValorItens == "A")
                    {
                        if (!configurarTagXML(ConfiguracaoNFCe.ArquivosXML.GNE_Framework, @"CONFIGURACAO\ArredondarTruncar", "T", out msgErro))
                        {
                            return new ResultadoMetodo(false, msgErro);
                        }
                    }
                }
            }

            // Success carries no message; callers learn of problems only through the failed
            // results returned above.
            return new ResultadoMetodo(true);
        }

        /// <summary>
        /// Trata um conteúdo a ser utilizado em tags do XML de configuração da NFC-e (não considera acentos e limite de caracteres).
        /// </summary>
        /// <param name="texto">Conteúdo que será tratado.</param>
        /// <param name="limiteCaracteres">Quantidade máxima de caracteres. Caso o parâmetro <see cref="texto"/> exceda esse valor, o conteúdo será truncado.</param>
        /// <returns>Conteúdo tratado (em alguns casos é retornado uma string vazia - <see cref="string.Empty"/>).</returns>
        private static string tratarConteudoTagXML(string texto, int limiteCaracteres)
        {
            // caso o caractere & seja utilizado, não é feita correta encodificação de caracteres e não são realizada as configurações de tags XMLs porque causa um excessão
            // alterar o caractere & para a letra "e" no metodo abaixo evita esse comportamento
            // caso o cliente solicite uma tratativa correta para tal, então a correção deve ser feita no framework

            return Util.SubstringEx(Util.RemoverAcentos(texto ?? string.Empty).Replace('&', 'e').Trim(), limiteCaracteres).TrimEnd(Array.Empty<char>());
        }

    }
}
