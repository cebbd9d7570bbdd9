/*
 * Sends the PAF-ECF fiscal XML files (Redução Z and monthly stock) to a tax web service and keeps
 * the encrypted PAF control file that records local fiscal state. TratarPendenciaEnvioArquivoPAF
 * scans the pending folders, hands each file to tratarEnvioArquivoPAF, counts what remains
 * afterwards and decides which warnings to show, possibly putting the system into query-only mode.
 * enviarArquivoPAF gets its endpoint from definirURLEnvioXMLsPAFECF, which picks the URL by the
 * client's UF, the environment and configured start dates. An empty URL makes a send count as
 * successful without any network call. The control file is always written to a main copy and a
 * backup copy, and reading falls back to the backup.
 */
using FirebirdSql.Data.FirebirdClient;
using Melnorel.RenlaZa.AcumuladoresAD;
using Melnorel.RenlaZa.AcumuladoresECF;
using Melnorel.RenlaZa.AdmCartoesAD;
using Melnorel.RenlaZa.AliquotaAD;
using Melnorel.RenlaZa.Business.ComunicacaoBeltaro_WS.SrvGrpPV;
using Melnorel.RenlaZa.Business.ConexaoServidorPrincipal_WS;
using Melnorel.RenlaZa.Business.ConexaoServidorPrincipal_WS.SrvGrpPV;
using Melnorel.RenlaZa.Business.FuncoesFiscais_WS;
using Melnorel.RenlaZa.Business.MeiosPagamentoAD;
using Melnorel.RenlaZa.Business.NFCeAD;
using Melnorel.RenlaZa.Business.PafAD;
using Melnorel.RenlaZa.Business.PerifericosAD;
using Melnorel.RenlaZa.Business.PreVendaAD;
using Melnorel.RenlaZa.Business.ScoreCrudAD;
using Melnorel.RenlaZa.Business.SerieAD;
using Melnorel.RenlaZa.Business.TEFAD;
using Melnorel.RenlaZa.Business.UsuarioAD;
using Melnorel.RenlaZa.Business.VendaAD;
using Melnorel.RenlaZa.Business.VendedorCrudAD;
using Melnorel.RenlaZa.Business.WSEnvioArquivosPAF;
using Melnorel.RenlaZa.Business.WSStatusServicoSAT;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.DTOs;
using Melnorel.RenlaZa.Data.DTOs.GestaoOperacaoTEF;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.Gaveta;
using Melnorel.RenlaZa.ImpressoraCheques;
using Melnorel.RenlaZa.ImpressoraNaoFiscal;
using Melnorel.RenlaZa.IntegracaoECommercesAD;
using Melnorel.RenlaZa.MarketingOperacionalAD;
using Melnorel.RenlaZa.NFeAD;
using Melnorel.RenlaZa.ParceirosAD;
using Melnorel.RenlaZa.Reports;
using Melnorel.RenlaZa.SAT;
using Melnorel.RenlaZa.SaTAD;
using Melnorel.RenlaZa.VeiculoClienteTipoRefeicaoAD;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Xml.Linq;
namespace Melnorel.RenlaZa.Business
{
    public partial class Fiscal
    {
        #region .NET e COM
        private static readonly String chavePublicaPAF_Beltaro = @"C379033C0EC3C06C56F5CAF81E7476F2F3190B6E8733C4C8AB956AB9C4EDE635C4DE2482B4921AEC843D5A3A44D2A8B90ED1C3728890832736C6352F798175EF3997B0E51866142A5784A3EE0CD3B243A73CCB025F8365401F7F1D0014C8333BF6DAE100CCB40FD1A3963E2AD0A6A18B90AD2A8FA8543252A3105900E249A9CF";
        private static readonly String chavePrivadaPAF_Beltaro = @"CHAVE_PRIVADA_PAF_PLACEHOLDER";

        private static readonly String chavePrivadaPAF_Beltaro_XML = @"CHAVE_PRIVADA_PAF_XML_PLACEHOLDER";

        private static readonly String chavePublicaPAF_DLLBematech = @"D515D8A691D19DA2C784E6B887E3E7E0F905C408B20847FEDEA1B71EE222C41BE93D77AA6E7F15954EFA0EFDC076CF0B8831AA93BB7CC0A89E0531076D6C2AB171B9A6778599333E4773FE7880AA1FB3921200AB915188493501D21B6335B2D3ABD94A64E659A81376F7BC0259E2DE827AE03596C3E16855A44848CC6CEA1CFF";
        private static readonly String chavePrivadaPAF_DLLBematech = @"CHAVE_PRIVADA_PAF_DLL_PLACEHOLDER";
        #endregion

        /// <summary>
        /// True when the loaded registry has PafEcf set, or when there is no registry at all and
        /// the cached general PAF-ECF flag is set. A registry that exists with PafEcf off yields
        /// false even if the cache flag is on.
        /// </summary>
        public static Boolean ER0204PAFECF { get { return (Sistema.Registro != null && Sistema.Registro.PafEcf) || (Util.IsNullOrEmpty(Sistema.Registro) && CacheDados.PafEcfGeral); } }

        public static readonly String NomeArquivoCriptografadoPAF = "ControlePAF.bin";
        public static readonly String NomeArquivoCriptografadoPAFBackup = "ControlePAF.bkp";
        public static readonly String NomeArquivoCriptografadoConfiguracaoFabricanteECFPAF = "ConfigECF.bin";

        public static readonly String NomeArquivoListaArquivosAutenticadosPAF = "ListaArquivosAutenticados.txt";

        /// <summary>
        /// Mutable process-wide flag, starting false, for whether the ECF CNPJ has been checked.
        /// </summary>
        public static Boolean ValidouCNPJECF = false;
        public static readonly Double FatorSegurancaLitros = 2000d;

        /// <summary>
        /// Each XML type has its own Pendentes and Transmitidos folder under the fiscal files
        /// folder, and receipts go to separate folders. The pending folders are read in
        /// creation-time order when transmitting.
        /// </summary>
        private static String pastaArquivosPAFReducaoZPendentes = Path.Combine(Util.PastaArquivosFiscais, "Arquivos com Informações da Redução Z do PAF-ECF", "Pendentes");
        private static String pastaArquivosPAFReducaoZTransmitidos = Path.Combine(Util.PastaArquivosFiscais, "Arquivos com Informações da Redução Z do PAF-ECF", "Transmitidos");
        private static String pastaArquivosPAFEstoqueMensalPendentes = Path.Combine(Util.PastaArquivosFiscais, "Arquivos com Informações do Estoque Mensal do Estabelecimento", "Pendentes");
        private static String pastaArquivosPAFEstoqueMensalTransmitidos = Path.Combine(Util.PastaArquivosFiscais, "Arquivos com Informações do Estoque Mensal do Estabelecimento", "Transmitidos");
        private static String pastaRecibosPAFReducaoZ = Path.Combine(Util.PastaArquivosFiscais, "Recibos dos Arquivos com Informações da Redução Z do PAF-ECF");
        private static String pastaRecibosPAFEstoqueMensal = Path.Combine(Util.PastaArquivosFiscais, "Recibos dos Arquivos com Informações do Estoque Mensal do Estabelecimento");

        /// <summary>
        /// Time of the last pending-file run that got past folder creation. MinValue means no run
        /// yet, so the first call is never throttled.
        /// </summary>
        private static DateTime dataHoraUltimoTratamentoPendenciaEnvioArquivoPAF = DateTime.MinValue;

        private static RSACryptoServiceProvider rsa = null;

        #region memoria
        // Procon
        static Boolean jaVerificouArquivoEnderecoProcon = false;
        static String enderecoTelefoneProcon = String.Empty;
        /// <summary>
        /// Two-level map, first keyed by an Int32 and then by a string. It starts null.
        /// </summary>
        static Dictionary<Int32, Dictionary<String,ControleInclusoesExclusoesTransacao>> listaInclusoesExclusoesNaTransacaoPorThread = null;
        #endregion

        private partial class AbastecimentoGenerico
        {
            public AbastecimentoAutomacao AbastecimentoAutomacao { get; set; }
            public AbastecimentoPendente AbastecimentoPendente { get; set; }
            public AbastecimentoGenerico(AbastecimentoAutomacao aa) { AbastecimentoAutomacao = aa; }
            public AbastecimentoGenerico(AbastecimentoPendente ap) { AbastecimentoPendente = ap; }

            public Int32 AbastecimentoPendenteId
            {
                // The automation record wins when both are set, because it is checked first. With
                // neither set the id is 0.
                get {
                    if (AbastecimentoAutomacao != null) { return AbastecimentoAutomacao.IdAbastecimentoPendente; }
                    else if (AbastecimentoPendente != null) { return AbastecimentoPendente.Id; }
                    else { return 0; }
                }
            }
        }

        /// <summary>
        /// Monta a url da Configuração do PAF registrada 
        /// </summary>
        /// <returns>Url do serviço de envio dos XMLs do PAF-ECF</returns>
        private static String definirURLEnvioXMLsPAFECF()
        {
            // Outside the PDV application no URL is ever produced, so every send there is treated
            // as done without transmitting.
            if (!CacheDados.ExecutandoAplicativoPDV) { return String.Empty; }

            Boolean homologacao = false;

            #region Forçar Ambiente Homologação
            // Under general PAF-ECF, a non-blank URL in the homologation CFG file overrides all
            // later checks, including the UF configuration and dates.
            if (CacheDados.PafEcfGeral)
            {
                String urlForcadaAmbienteHomologacao = Util.LerCFG("URLEnvioXMLsBlocoXHomologacaoPAFECF.cfg", "URL");
                if (!Util.IsNullOrTrimEmpty(urlForcadaAmbienteHomologacao)) { return urlForcadaAmbienteHomologacao; }
            }
            #endregion

            #region ForçarAmbienteHomologacaoPAFECF_CFGZerado
            homologacao = false;
            // In development mode, sending happens only on the company domains or a virtual
            // machine, and then always to homologation. In normal mode those same environments get
            // an empty URL, so nothing is sent from them.
            if (CacheDados.ModoDesenvolvimento)
            {
                if (Util.VerificarUsuarioLogadoEmDominioMelnorel() || Util.VerificarUsuarioLogadoEmDominioBeltaro() || Util.VerificarSistemaRodandoEmMaquinaVirtual()) { homologacao = true; }
                else { return String.Empty; }
            }
            else
            {
                if (Util.VerificarUsuarioLogadoEmDominioMelnorel() || Util.VerificarUsuarioLogadoEmDominioBeltaro() || Util.VerificarSistemaRodandoEmMaquinaVirtual()) { return String.Empty; }
            }
            #endregion

            #region ObterUFClienteRegistro
            // Registry UF first, cached client UF otherwise. Only the first configuration entry
            // for that UF is used.
            String uf = ObterUFClienteRegistro();
            #endregion

            #region Existe configuração registrada
            if (Sistema.InformacoesAplicativo != null && !Util.IsNullOrEmpty(Sistema.InformacoesAplicativo.ConfiguracaoURLsEnvioXMLsPAFECF) && Sistema.InformacoesAplicativo.ConfiguracaoURLsEnvioXMLsPAFECF.Any(c => c.UF == uf))
            {
                ConfiguracaoURLEnvioXMLsPAFECF conf = Sistema.InformacoesAplicativo.ConfiguracaoURLsEnvioXMLsPAFECF.First(c => c.UF == uf);
                // Production is chosen only when not forced to homologation, its start date has
                // been reached and its URL is non-blank. Otherwise homologation is tried under the
                // same date and URL rule. For example, if today is after the homologation start
                // but before the production start, the homologation URL is returned.
                if (!homologacao && DateTime.Today >= conf.DataInicioEnvioArquivosParaWebServiceProducao && !Util.IsNullOrTrimEmpty(conf.URLWebServiceEnvioXMLs_Producao)) { return conf.URLWebServiceEnvioXMLs_Producao; }
                if (DateTime.Today >= conf.DataInicioEnvioArquivosParaWebServiceHomologacao && !Util.IsNullOrTrimEmpty(conf.URLWebServiceEnvioXMLs_Homologacao)) { return conf.URLWebServiceEnvioXMLs_Homologacao; }
            }
            #endregion

            return String.Empty;
        }

        public static String ObterUFClienteRegistro()
        {
            String uf;
            if (Sistema.Registro != null && !Util.IsNullOrTrimEmpty(Sistema.Registro.UF)) { uf = Sistema.Registro.UF; }
            else { uf = CacheDados.UFRegistroCliente; }
            return uf;
        }

        /// <summary>
        /// Returns true when the service accepted the file, or when there is no URL (no call is
        /// made then). arquivoRejeitado is true only when a non-empty response came back and did
        /// not meet the acceptance rules. A missing response or an exception gives false with
        /// arquivoRejeitado false, so the caller can tell "try again later" from "refused".
        /// </summary>
        private static Boolean enviarArquivoPAF(TiposArquivoXmlPAF tipoArquivoXmlPAF, XDocument xmlDoc, String caminhoArquivo, out String arquivoResposta, out Boolean arquivoRejeitado)
        {
            Boolean ret = false;
            arquivoRejeitado = false;
            arquivoResposta = String.Empty;

            String urlWebServiceEnvioArquivosSPED = definirURLEnvioXMLsPAFECF();

            if (Util.IsNullOrTrimEmpty(urlWebServiceEnvioArquivosSPED)) { return true; }

            try
            {
                #region Construir o ZIP com o(s) Arquivo(s) PAF
                // The ZIP is built in the executable folder under the XML's base name. Any
                // leftover ZIP with that name is deleted first, so stale content is never sent.
                // The ZIP is deleted again once its bytes are in memory.
                String nomeArquivoZIP = Path.Combine(Util.PastaExecutavel, Path.GetFileNameWithoutExtension(caminhoArquivo) + ".zip");
                if (File.Exists(nomeArquivoZIP)) { File.Delete(nomeArquivoZIP); }
                Util.CompactarArquivos(nomeArquivoZIP, new List<string> { caminhoArquivo });                
                byte[] arquivoZIPBytes = File.ReadAllBytes(nomeArquivoZIP);
                File.Delete(nomeArquivoZIP);
                #endregion

                #region Requisição
                EnviarRequest enviarRequest = new EnviarRequest(new EnviarRequestBody(arquivoZIPBytes));
                #endregion

                #region Executar o Serviço e Tratar Retorno 
                RecepcaoSoap recepcaoSoap = new RecepcaoSoapClient("RecepcaoSoap", urlWebServiceEnvioArquivosSPED);
                EnviarResponse enviarResponse;
                // The channel is closed in finally so that a failing call still releases it. The
                // exception still propagates to the outer catch.
                try { enviarResponse = recepcaoSoap.Enviar(enviarRequest); }
                finally { fecharCanal((ICommunicationObject)recepcaoSoap); }

                if (enviarResponse.Body != null) { arquivoResposta = enviarResponse.Body.EnviarResult; }

                if (Util.IsNullOrTrimEmpty(arquivoResposta))
                {
                    Util.GerarLog(TiposLog.Normal, "Não recebeu resposta no envio do Arquivo PAF!", TiposLogComunicacao.ComunicacaoPrincipal);
                }
                else
                {
                    Util.GerarLog(TiposLog.Normal, "Resposta Arquivo PAF: " + arquivoResposta, TiposLogComunicacao.ComunicacaoPrincipal);

                    // A non-empty response counts as a rejection from here on unless one of the
                    // success paths below clears the flag. This covers unparseable structure, a
                    // missing or non-GUID Recibo, and unknown status codes.
                    arquivoRejeitado = true;
                    XDocument xmlDocResposta = XDocument.Parse(arquivoResposta);

                    XElement reciboXElement = xmlDocResposta.Descendants("Recibo").FirstOrDefault();

                    // The Recibo must parse as a GUID before the status code is trusted.
                    if (reciboXElement != null && !Util.IsNullOrTrimEmpty(reciboXElement.Value) && Guid.TryParse(reciboXElement.Value, out Guid totalSegundos))
                    {
                        XElement situacaoProcessamentoXElement = xmlDocResposta.Descendants("SituacaoProcessamentoCodigo").FirstOrDefault();

                        if (situacaoProcessamentoXElement != null)
                        {
                            // Code "1" is an immediate acceptance. Code "0" means processing is
                            // still pending, so the status is queried once by receipt, with no
                            // retry loop.
                            if (situacaoProcessamentoXElement.Value == "1")
                            {
                                ret = true;
                                arquivoRejeitado = false;
                            }
                            else if (situacaoProcessamentoXElement.Value == "0")
                            {
                                arquivoResposta = consultarSituacaoProcessamentoXML_PAFECF(reciboXElement.Value);

                                Util.GerarLog(TiposLog.Normal, "Consultou situação do processamento do XML e recebeu resposta: " + (Util.IsNullOrTrimEmpty(arquivoResposta) ? "VAZIO" : arquivoResposta), TiposLogComunicacao.ComunicacaoPrincipal);

                                if (!Util.IsNullOrTrimEmpty(arquivoResposta))
                                {
                                    xmlDocResposta = XDocument.Parse(arquivoResposta);

                                    reciboXElement = xmlDocResposta.Descendants("Recibo").FirstOrDefault();

                                    if (reciboXElement != null && !Util.IsNullOrTrimEmpty(reciboXElement.Value) && Guid.TryParse(reciboXElement.Value, out totalSegundos))
                                    {
                                        situacaoProcessamentoXElement = xmlDocResposta.Descendants("SituacaoProcessamentoCodigo").FirstOrDefault();

                                        // In the follow-up query both "0" (still processing) and
                                        // "1" are accepted as success. A pending status therefore
                                        // does not keep the file in the pending folder.
                                        if (situacaoProcessamentoXElement.Value == "0" || situacaoProcessamentoXElement.Value == "1")
                                        {
                                            ret = true;
                                            arquivoRejeitado = false;
                                        }
                                    }
                                }

                            }
                        }
                    }

                }
                #endregion
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Normal, "ERRO no envio de arquivo xml PAF: " + Util.GetExceptionDetails(ex));
                // Exceptions are never reported as rejections, so a network or parse failure
                // leaves the file eligible for a later retry.
                arquivoRejeitado = false;
                return false;
            }

            return ret;
        }

        private static void fecharCanal(ICommunicationObject canal)
        {
            try
            {
                // A faulted WCF channel throws on Close, so it is aborted instead. Any exception
                // from Close also falls back to Abort so the channel is always torn down.
                if (canal.State == CommunicationState.Faulted) { canal.Abort(); }
                else { canal.Close(); }
            }
            catch (Exception) { canal.Abort(); }
        }

        public static ResultadoMetodo TratarPendenciaEnvioArquivoPAF()
        {
            // Default entry point: runs silently, respects the 5-minute throttle and handles both
            // file types.
            return TratarPendenciaEnvioArquivoPAF(false, false, TiposArquivoXmlPAF.Todos);
        }
        public static ResultadoMetodo TratarPendenciaEnvioArquivoPAF(Boolean exibirMensagemNenhumaPendencia, Boolean forcar, TiposArquivoXmlPAF tiposArquivoXmlPAFaTratar)
        {
            // Outside PAF-ECF the pending state is always reported as resolved and nothing is
            // scanned.
            if (!ER0204PAFECF) { return new ResultadoMetodo(true); }

            if (!forcar && dataHoraUltimoTratamentoPendenciaEnvioArquivoPAF != DateTime.MinValue)
            {
                // Unless forcar is set, calls less than 5 minutes after the last run return
                // success immediately, without checking the folders.
                if (DateTime.Now.Subtract(dataHoraUltimoTratamentoPendenciaEnvioArquivoPAF).TotalMinutes < 5) { return new ResultadoMetodo(true); }
            }

            if (!criarPastasXMLsPAFECF())
            {
                return new ResultadoMetodo(false, "Erro ao criar as pastas para armazenamento dos XMLs do PAF-ECF");
            }

            // The timestamp is set only after the folders exist. A folder failure therefore does
            // not start the throttle window, and the next call retries at once.
            dataHoraUltimoTratamentoPendenciaEnvioArquivoPAF = DateTime.Now;

            #region Buscar Arquivos Pendentes

            DirectoryInfo di = new DirectoryInfo(pastaArquivosPAFReducaoZPendentes);
            IList<FileInfo> arquivosReducaoZPendentes = new List<FileInfo>();
            // A type not requested by the flags keeps an empty list. That empty list stays in
            // place through the rescan below, so that type can never block pendenciasResolvidas.
            if (tiposArquivoXmlPAFaTratar.HasFlag(TiposArquivoXmlPAF.ReducaoZ)) { arquivosReducaoZPendentes = di.GetFiles().OrderBy(x => x.CreationTime).ToList(); }

            di = new DirectoryInfo(pastaArquivosPAFEstoqueMensalPendentes);
            IList<FileInfo> arquivosEstoqueMensalPendentes = new List<FileInfo>();
            if (tiposArquivoXmlPAFaTratar.HasFlag(TiposArquivoXmlPAF.EstoqueMensal)) { arquivosEstoqueMensalPendentes = di.GetFiles().OrderBy(x => x.CreationTime).ToList(); }
            #endregion

            IList<TiposArquivoXmlPAF> tiposArquivoXmlPAFTransmitidos = new List<TiposArquivoXmlPAF>();
            Boolean transmitiu;
            Boolean pendenciasResolvidas = false;
            IList<String> mensagensInformarUsuario = new List<String>();
            if (arquivosReducaoZPendentes.Count > 0 || arquivosEstoqueMensalPendentes.Count > 0)
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Enviando arquivos para o Fisco");
                #region Transmitir Arquivo Redução Z
                if (arquivosReducaoZPendentes.Count > 0)
                {
                    tiposArquivoXmlPAFTransmitidos.Add(TiposArquivoXmlPAF.ReducaoZ);
                    foreach (FileInfo reducaoZPendente in arquivosReducaoZPendentes)
                    {
                        Util.GerarLog(TiposLog.Normal, "Enviando Arquivo PAF " + reducaoZPendente.Name);

                        // Files are sent oldest first. The first failure stops that type's loop so
                        // later files are not sent ahead of an earlier one. The other type is
                        // still attempted.
                        tratarEnvioArquivoPAF(reducaoZPendente.FullName, TiposArquivoXmlPAF.ReducaoZ, out transmitiu);

                        if (!transmitiu) { break; }
                    }
                }
                #endregion

                #region Transmitir Arquivo Estoque Mensal
                if (arquivosEstoqueMensalPendentes.Count > 0)
                {
                    tiposArquivoXmlPAFTransmitidos.Add(TiposArquivoXmlPAF.EstoqueMensal);
                    foreach (FileInfo estoqueMensalPendente in arquivosEstoqueMensalPendentes)
                    {
                        Util.GerarLog(TiposLog.Normal, "Enviando Arquivo PAF " + estoqueMensalPendente.Name);

                        tratarEnvioArquivoPAF(estoqueMensalPendente.FullName, TiposArquivoXmlPAF.EstoqueMensal, out transmitiu);

                        if (!transmitiu) { break; }
                    }
                }
                #endregion

                #region Buscando arquivos restantes
                // The folders are read again so the counts below reflect only what is left after
                // the sends, not the original totals.
                di = new DirectoryInfo(pastaArquivosPAFReducaoZPendentes);  
                  if (tiposArquivoXmlPAFaTratar.HasFlag(TiposArquivoXmlPAF.ReducaoZ)) { arquivosReducaoZPendentes = di.GetFiles().OrderBy(x => x.CreationTime).ToList(); }

                di = new DirectoryInfo(pastaArquivosPAFEstoqueMensalPendentes);
                  if (tiposArquivoXmlPAFaTratar.HasFlag(TiposArquivoXmlPAF.EstoqueMensal)) { arquivosEstoqueMensalPendentes = di.GetFiles().OrderBy(x => x.CreationTime).ToList(); }
                #endregion

                #region Mensagem caso pendências tenham sido resolvidas
                if (arquivosReducaoZPendentes.Count == 0 && arquivosEstoqueMensalPendentes.Count == 0)
                {
                    pendenciasResolvidas = true;
                    // Success messages are added only when a real URL exists, because with no URL
                    // enviarArquivoPAF reports success without transmitting.
                    if (!Util.IsNullOrTrimEmpty(definirURLEnvioXMLsPAFECF()))
                    {
                        if (tiposArquivoXmlPAFTransmitidos.Contains(TiposArquivoXmlPAF.ReducaoZ))
                        {
                            mensagensInformarUsuario.Add("Arquivo com informações da Redução Z do PAF-ECF transmitido com sucesso.");
                        }
                        if (tiposArquivoXmlPAFTransmitidos.Contains(TiposArquivoXmlPAF.EstoqueMensal))
                        {
                            mensagensInformarUsuario.Add("Arquivo com informações do Estoque Mensal do Estabelecimento transmitido com sucesso.");
                        }
                    }
                }
                #endregion
                else
                {
                    // Counts drive escalating warnings. For Redução Z with the V0610 feature on:
                    // 5–8 files add a warning, 9 warns of the coming block, and 10 or more blocks
                    // by setting Sistema.ModoConsulta. With V0610 off, 5 or more only warns and
                    // never blocks. For example, 12 pending files with V0610 on lock the system.
                    if (arquivosReducaoZPendentes.Count > 0)
                    {
                        // A MSG deve compor com a validação V0610 - Transmissão pendente da redução Z do ECF para o Fisco (há XX dias)


                        String mensagem = string.Format("Há {0} arquivo(s) com informações da Redução Z do PAF-ECF pendente(s) de transmissão ao fisco. O contribuinte pode transmitir o(s) arquivo(s) pelo menu fiscal por meio do comando ‘Transmitir Arquivos com Informações da Redução Z do PAF-ECF’.", arquivosReducaoZPendentes.Count);

                        if (VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.V0610_PendenciasTransmissaoFiscoReducaoZ))
                        {
                            if (arquivosReducaoZPendentes.Count >= 5 && arquivosReducaoZPendentes.Count <= 8) { mensagem += "\r\n\r\nVerifique com o fornecedor do programa a solução da pendência."; }
                            else if (arquivosReducaoZPendentes.Count == 9) { mensagem += "\r\n\r\nA partir da 10ª transmissão pendente, o seu programa será bloqueado e somente será liberado após todas as transmissões serem realizadas. Verifique urgentemente com o fornecedor do programa a solução da pendência."; }
                            else if (arquivosReducaoZPendentes.Count >= 10)
                            {
                                mensagem += "\r\n\r\nO sistema ficará bloqueado até que todas as transmissões sejam realizadas.";
                                Sistema.ModoConsulta = true;
                            }
                        }
                        else if (arquivosReducaoZPendentes.Count >= 5) { mensagem += "\r\n\r\nVerifique com o fornecedor do programa a solução da pendência."; }

                        mensagensInformarUsuario.Add(mensagem);
                    }
                    // Stock-month pending files follow the 5–8, 9 and 10+ thresholds
                    // unconditionally, so 10 or more always sets query-only mode.
                    if (arquivosEstoqueMensalPendentes.Count > 0)
                    {
                        // A MSG deve compor com a validação V0630 – Há pendência de transmissão do estoque mensal para o Fisco (há XX dias)


                        String mensagem = string.Format("Há {0} arquivo(s) com informações do estoque mensal do estabelecimento pendente(s) de transmissão ao fisco. O contribuinte pode transmitir o(s) arquivo(s) pelo menu fiscal por meio do comando ‘Transmitir Arquivos com Informações do Estoque Mensal do Estabelecimento’.", arquivosEstoqueMensalPendentes.Count);

                        if (arquivosEstoqueMensalPendentes.Count >= 5 && arquivosEstoqueMensalPendentes.Count <= 8) { mensagem += "\r\n\r\nVerifique com o fornecedor do programa a solução da pendência."; }
                        else if (arquivosEstoqueMensalPendentes.Count == 9) { mensagem += "\r\n\r\nA partir da 10ª transmissão pendente, o seu programa será bloqueado e somente será liberado após todas as transmissões serem realizadas. Verifique urgentemente com o fornecedor do programa a solução da pendência."; }
                        else if (arquivosEstoqueMensalPendentes.Count >= 10)
                        {
                            mensagem += "\r\n\r\nO sistema ficará bloqueado até que todas as transmissões sejam realizadas.";
                            Sistema.ModoConsulta = true;
                        }

                        mensagensInformarUsuario.Add(mensagem);
                    }
                }

                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }
            else
            {
                // With no files in either requested folder the state is resolved. The "nothing
                // pending" message is shown only when the caller asks for it.
                pendenciasResolvidas = true;
                if (exibirMensagemNenhumaPendencia)
                {
                    mensagensInformarUsuario.Add("Não há arquivos pendentes a serem transmitidos.");
                }
            }


            if (!Util.IsNullOrEmpty(mensagensInformarUsuario))
            {
                // In query-only mode the dialog is shown in its OK-only/ESC form. All messages are
                // joined with blank lines into a single dialog.
                if (Sistema.ModoConsulta)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(String.Join("\r\n\r\n", mensagensInformarUsuario.ToArray()));
                }
                else
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Join("\r\n\r\n", mensagensInformarUsuario.ToArray()));
                }
            }

            // The first argument is true only if no files remained or none were found, regardless
            // of whether anything was actually transmitted.
            return new ResultadoMetodo(pendenciasResolvidas, String.Empty, mensagensInformarUsuario);
        }

        public static bool VerificarNecessidadeApresentarMensagemMenuFiscalInacessivelNestaTela()
        {
            // With no UF known from either the registry or the cache, the message is never needed.
            // Otherwise all of the national-standard, PAF-ECF, PDV and S0602 feature conditions
            // must hold.
            if((Sistema.Registro == null || Util.IsNullOrTrimEmpty(Sistema.Registro.UF)) &&  Util.IsNullOrTrimEmpty(CacheDados.UFRegistroCliente)) { return false; }
            return Sistema.VersaoClientePadraoNacional && ER0204PAFECF && CacheDados.ExecutandoAplicativoPDV && Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.S0602_TelaFiscalIndisponivelQuandoPendenciasEnvioArquivoPAF);
        }

        #region Métodos Arquivo Criptografado PAF
        /// <summary>
        /// Decrypts the control file with the data encryption key. An exception or an empty result
        /// from the main file triggers a read of the backup. If the backup read throws as well, an
        /// empty string is returned. If neither file exists, the result is empty.
        /// </summary>
        private static String lerConteudoArquivoCriptografadoPAF()
        {
            String ret = String.Empty;

            Boolean problemaArquivoCriptografado = false;

            #region Arquivo principal
            try
            {
                if (File.Exists(Path.Combine(Util.PastaExecutavel, NomeArquivoCriptografadoPAF)))
                {
                    ret = File.ReadAllText(Path.Combine(Util.PastaExecutavel, NomeArquivoCriptografadoPAF));
                    ret = Sistema.Criptografia.Descriptografar(Constantes.ChaveCriptografiaDados, ret);
                }
            }
            catch (Exception ex) { problemaArquivoCriptografado = true; Util.GerarLog(TiposLog.Normal, "ERRO na leitura do arquivo criptografado do PAF, vai tentar ler o backup: " + Util.GetExceptionDetails(ex)); }
            #endregion

            #region Arquivo de Backup
            if (problemaArquivoCriptografado || Util.IsNullOrTrimEmpty(ret))
            {
                // The flag is reset so that only a failure reading the backup decides whether the
                // result is discarded.
                problemaArquivoCriptografado = false;

                try
                {
                    if (File.Exists(Path.Combine(Util.PastaExecutavel, NomeArquivoCriptografadoPAFBackup)))
                    {
                        ret = File.ReadAllText(Path.Combine(Util.PastaExecutavel, NomeArquivoCriptografadoPAFBackup));
                        ret = Sistema.Criptografia.Descriptografar(Constantes.ChaveCriptografiaDados, ret);
                    }
                }
                catch (Exception ex) { problemaArquivoCriptografado = true; Util.GerarLog(TiposLog.Normal, "ERRO na leitura do backup do arquivo criptografado do PAF: " + Util.GetExceptionDetails(ex)); }
            }
            #endregion

            if (problemaArquivoCriptografado) { ret = String.Empty; }

            return ret;
        }

        /// <summary>
        /// Encrypts once with confirmation, then writes the same text to the main file and the
        /// backup. Each write gets up to 3 attempts. Write failures are only logged and never
        /// thrown. The backup is written even when every attempt on the main file failed.
        /// </summary>
        public static void GravarArquivoCriptografadoPAF(String conteudoDescriptografado)
        {
            #region Arquivo principal
            String conteudo = Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, conteudoDescriptografado);

            Int32 tentativas = 0;
            Boolean falhaArquivoCriptografado;
            do
            {
                tentativas++;
                falhaArquivoCriptografado = false;
                try
                {
                    File.WriteAllText(Path.Combine(Util.PastaExecutavel, NomeArquivoCriptografadoPAF), conteudo);
                }
                catch (Exception ex)
                {
                    falhaArquivoCriptografado = true;
                    Util.GerarLog(TiposLog.Normal, String.Format("ERRO na gravação do arquivo criptografado do PAF (tentativa {0}): {1}", tentativas, Util.GetExceptionDetails(ex)));
                }
            }
            while (falhaArquivoCriptografado && tentativas < 3);
            #endregion

            #region Arquivo de Backup
            // The counter is reset so the backup gets its own 3 attempts, independent of how many
            // the main file used.
            tentativas = 0;
            falhaArquivoCriptografado = false;
            do
            {
                tentativas++;
                falhaArquivoCriptografado = false;
                try
                {
                    File.WriteAllText(Path.Combine(Util.PastaExecutavel, NomeArquivoCriptografadoPAFBackup), conteudo);
                }
                catch (Exception ex)
                {
                    falhaArquivoCriptografado = true;
                    Util.GerarLog(TiposLog.Normal, String.Format("ERRO na gravação do backup do arquivo criptografado do PAF (tentativa {0}): {1}", tentativas, Util.GetExceptionDetails(ex)));
                }
            }
            while (falhaArquivoCriptografado && tentativas < 3);
            #endregion
        }

        /// <summary>
        /// True if either the main or the backup file exists, matching the fallback order used when
        /// reading.
        /// </summary>
        private static Boolean verificarExistenciaArquivoCriptografadoPAF()
        {
            if (File.Exists(Path.Combine(Util.PastaExecutavel, NomeArquivoCriptografadoPAF))) { return true; }
            if (File.Exists(Path.Combine(Util.PastaExecutavel, NomeArquivoCriptografadoPAFBackup))) { return true; }
            return false;
        }
        #endregion

        private static DefinicaoDocumentosFiscaisPermitidosPorUF definicaoDocumentosFiscaisPermitidosPorUF = null;
    }
}
