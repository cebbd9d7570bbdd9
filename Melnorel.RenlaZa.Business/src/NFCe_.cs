/*
 * Prepares NFC-e emission when the system starts. Inicializar copies the native libraries and base
 * XML files into the executable folder, then checks the backup folders, the tax regime and the
 * printer settings. It also recovers any note whose generation was cut off by a crash, applies the
 * configuration, runs the data migrations and caches the highest note number this terminal has
 * used. State lives in static fields that persist between calls: the contingency dictionaries, the
 * folder paths, and the flags inicializandoNFCe and inicializacaoConcluida. The last note number
 * is read from the XML before any copying, because the copy step may delete or overwrite that XML.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.ImpressoraNaoFiscal;
using Melnorel.RenlaZa.Reports;
using Melnorel.RenlaZa.SAT;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
    public static partial class NFCe
    {
        /// <summary>
        /// Set by Inicializar from VerificarPermissaoAcobertamentoNFCe, so it stays false until
        /// initialisation reaches that step.
        /// </summary>
        public static bool PermiteAcobertarNFCe { get; set; }
        /// <summary>
        /// Reset to the profile default by RetornarSelecaoModeloImpressaoDanfeParaModeloPadrao,
        /// which Inicializar calls after a successful configuration.
        /// </summary>
        public static ModelosImpressaoDanfeNFCe ModeloImpressaoDanfeSelecionado { get; set; }
        public static bool NT2020006Ativa { get; set; }
        public static bool NT2020006v120Ativa { get; set; }
        public static bool NT2023004V111Ativa { get; set; }

        /// <summary>
        /// Returns a failed result at the first blocking check it meets.
        /// requerReinicializacaoSistema becomes true only when configuration succeeded but the XMLs
        /// had to be recreated. In that case the printer, permission and migration steps are
        /// skipped and the caller is expected to restart.
        /// </summary>
        public static ResultadoMetodo Inicializar(out bool requerReinicializacaoSistema)
        {
            Util.GerarLog(TiposLog.Extra, "Inicializando NFC-e -> Versão CFWin: " + Sistema.Versao.ToString(4));
            if (Sistema.EmitirNFCePeloMIDe)
                ComunicacaoMID.Inicializar();

            // Waits for contingency handling to stop before the shared files and dictionaries are
            // touched.
            aguardarInterrupcaoTratamentoContingencias();
            requerReinicializacaoSistema = false;
            // Marks initialisation as running; every return path below sets it back to false.
            inicializandoNFCe = true;
            bool precisaReinicializarSistema = false;
            caminhoXMLCompleto = Path.Combine(Util.PastaExecutavel, @"documentosCompleto.xml");
            // The Config folder is a sibling of the executable folder: for an executable folder
            // X\Bin it resolves to X\Config.
            pastaConfig = Path.Combine(new DirectoryInfo(Util.PastaExecutavel).Parent.FullName, "Config");
            pastaExecutavelCFWIN = Util.PastaExecutavel;
            pastaSistema = Environment.SystemDirectory;
            caminhoArquivoGNEXMLPastaConfig = Path.Combine(pastaConfig, @"GNE_Framework.xml - Arquivo Base");
            caminhoArquivoGNEXMLPastaBin = Path.Combine(pastaExecutavelCFWIN, @"GNE_Framework.xml");
            caminhoArquivoDFWXMLPastaConfig = Path.Combine(pastaConfig, @"DarumaFrameWork.xml - Arquivo Base NFCe");
            caminhoArquivoDFWXMLPastaBin = Path.Combine(pastaExecutavelCFWIN, @"DarumaFrameWork.xml");
            ResultadoMetodo resultado = new ResultadoMetodo(true);

            // The collections are created only on the first call, so notes already pending
            // contingency handling are kept when Inicializar runs again.
            if (notasContingenciaOffline == null)
                notasContingenciaOffline = new Dictionary<int, DadosBasicosNFCe>();

            if (notasContingenciaOnline == null)
                notasContingenciaOnline = new Dictionary<int, DadosBasicosNFCe>();

            if (notasAguardandoTratamentoNumeroDescartado == null)
                notasAguardandoTratamentoNumeroDescartado = new Dictionary<int, DadosBasicosNFCe>();

            if (idsNotasEventosContingenciaRejeitados == null)
                idsNotasEventosContingenciaRejeitados = new List<int>();

            // Copying runs once per process, tracked in CacheDados. A later call skips it and
            // leaves precisaReinicializarSistema false, so it cannot request a restart.
            if (!CacheDados.ArquivosNFCeCopiados)
            {
                // The number must be read before copiarArquivosNecessariosNFCe, which may delete
                // or overwrite the XML in the executable folder. The flag keeps the first reading
                // for every later call.
                if (!numeroUltimaNFCeEmitidaXML_InicializacaoSistema_JaLido)
                {
                    numeroUltimaNFCeEmitidaXML_InicializacaoSistema = lerNumeroUltimaNFCeGeradaXML_MetodoSemDLL();
                    numeroUltimaNFCeEmitidaXML_InicializacaoSistema_JaLido = true;
                }

                resultado = copiarArquivosNecessariosNFCe(out precisaReinicializarSistema);

                // Only a successful copy is cached, so a failed copy is retried on the next call.
                if (resultado.Sucesso)
                    CacheDados.ArquivosNFCeCopiados = true;
                else
                {
                    inicializandoNFCe = false;
                    return resultado;
                }
            }

            // The remaining checks run on every call, even when the file copying was skipped.
            if (!DocumentoFiscal.VerificarConfiguracaoDiretoriosBackupXML())
            {
                inicializandoNFCe = false;
                return new ResultadoMetodo(false, "Não foram configurados os diretórios para backup dos documentos eletrônicos (XMLs) referentes aos documentos fiscais das vendas.");
            }

            if (Sistema.ObterRegimeTributarioAtual() == null)
            {
                inicializandoNFCe = false;
                return new ResultadoMetodo(false, "Regime tributário não cadastrado.");
            }

            // Both profile values go through Util.ToInt32; a printer type of 0 means no printer is
            // configured for the checks and the printer start below.
            int tipoImpressora = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TipoImpressora));
            int modeloImpressaoPadrao = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ModeloDANFE));

            // When printing is mandatory, either a model value of 2 or a printer type of 0 blocks
            // startup. Otherwise only printer type 0 blocks it. Development mode bypasses both
            // checks.
            if (Fiscal.VerificarObrigatoriedadeImpressaoDanfeNFCe())
            {
                if ((modeloImpressaoPadrao == 2 || tipoImpressora == 0) && !CacheDados.ModoDesenvolvimento)
                {
                    inicializandoNFCe = false;
                    return new ResultadoMetodo(false, "A impressão do Danfe (NFC-e) é obrigatória. Por favor, configure uma impressora não-fiscal e um modelo de impressão do documento.");
                }
            }
            else
            {
                if (tipoImpressora == 0 && !CacheDados.ModoDesenvolvimento)
                {
                    inicializandoNFCe = false;
                    return new ResultadoMetodo(false, "A utilização de uma impressora é obrigatória. Por favor, configure uma impressora não-fiscal.");
                }
            }

            verificarExistenciaPastasArquivosContingencia();

            // At this point resultado can only be a success, so the condition reduces to "first
            // completed initialisation in this process". Recovery uses the number captured before
            // the files were copied.
            if (resultado.Sucesso && !inicializacaoConcluida)
                tratarEmissaoInterrompidaPorQuedaSistema(numeroUltimaNFCeEmitidaXML_InicializacaoSistema);

            // A restart request from the copy step is passed in, so configuration knows the XMLs
            // were deleted and must be recreated.
            resultado = configurarNFCe(precisaReinicializarSistema);

            if (resultado.Sucesso)
            {
                CacheDados.ParametrosNFCeConfiguradosNosXMLs = true;

                // Returning here leaves inicializacaoConcluida false, so the next Inicializar call
                // repeats the crash recovery and every later step.
                if (precisaReinicializarSistema)
                {
                    requerReinicializacaoSistema = true;
                    inicializandoNFCe = false;
                    return resultado;
                }
            }
            else
            {
                inicializandoNFCe = false;
                return resultado;
            }

            RetornarSelecaoModeloImpressaoDanfeParaModeloPadrao();

            // A printer communication failure becomes the overall result but does not stop the
            // remaining steps. It only keeps inicializacaoConcluida false and is reported in the
            // final log.
            if (tipoImpressora > 0)
            {
                resultado = ComunicacaoImpressoraNaoFiscal.IniciarComunicacaoImpressoraNaoFiscal();
            }

            PermiteAcobertarNFCe = VerificarPermissaoAcobertamentoNFCe();

            // These migrations run on every call that gets this far, so each one must leave data
            // that has already been migrated unchanged.
            tratarMigracaoSituacoesAutorizacaoCancelamento();

            tratarMigracaoPastaArquivosContingencia();

            tratarMigracaoDataHoraProximaConsultaSituacao();

            tratarMigracaoCampoNumeroTerminal();

            tratarMigracaoCampoTipoUtilizacaoNumero();

            // Cached after the migrations, so the query sees the migrated records.
            maiorNumeroUsadoNFCe = obterMaiorNumeroUsadoNFCeNestaEstacao();

            Util.GerarLog(TiposLog.Extra, "NFC-e inicializada " + (resultado.Sucesso ? "com sucesso!" : "com falhas!") + " -> Versão CFWin: " + Sistema.Versao.ToString(4));

            // Set only on success, so a call that failed at the printer step redoes crash recovery
            // next time.
            if (resultado.Sucesso)
                inicializacaoConcluida = true;

            inicializandoNFCe = false;

            return resultado;
        }

        /// <summary>
        /// Serie holds the terminal number as a string, so this returns the highest Numero among
        /// this terminal's notes; SingleOrDefault gives 0 when the terminal has none.
        /// </summary>
        private static long obterMaiorNumeroUsadoNFCeNestaEstacao()
        {
            return Sistema.Sessao.QueryOver<Data.NFCe>()
                 .Where(n => n.Serie == Sistema.NumeroTerminal.ToString())
                 .OrderBy(n => n.Numero).Desc()
                 .Select(n => n.Numero)
                 .Take(1).SingleOrDefault<long>();
        }

        /// <summary>
        /// Reads the first line whose trimmed, lower-cased text starts with the nnf tag and
        /// converts it through Util.ObterApenasNumeros and Util.ToInt64. Returns 0 when the file or
        /// that line is missing. The lookup is line-based, so it only finds the tag when it opens a
        /// line.
        /// </summary>
        private static long lerNumeroUltimaNFCeGeradaXML_MetodoSemDLL()
        {
            long numero = 0;

            if (File.Exists(Path.Combine(Util.PastaExecutavel, @"GNE_Framework.xml")))
            {
                string tag = File.ReadAllLines(Path.Combine(Util.PastaExecutavel, @"GNE_Framework.xml")).FirstOrDefault(l => l.Trim().ToLower().StartsWith("<nnf>"));

                if (!Util.IsNullOrTrimEmpty(tag))
                {
                    numero = Util.ToInt64(Util.ObterApenasNumeros(tag));

                    // A number above 1 refreshes the .bkp copy. A number of 0 or 1 falls back to
                    // the backup's value when a backup exists. For example, an XML reading 1 with
                    // a backup reading 57 returns 57.
                    if (numero > 1)
                    {
                        File.Copy(Path.Combine(Util.PastaExecutavel, @"GNE_Framework.xml"), Path.Combine(Util.PastaExecutavel, @"GNE_Framework.bkp"), true);
                    }
                    else if (File.Exists(Path.Combine(Util.PastaExecutavel, @"GNE_Framework.bkp")))
                    {
                        tag = File.ReadAllLines(Path.Combine(Util.PastaExecutavel, @"GNE_Framework.bkp")).FirstOrDefault(l => l.Trim().ToLower().StartsWith("<nnf>"));
                        if (!Util.IsNullOrTrimEmpty(tag))
                            numero = Util.ToInt64(Util.ObterApenasNumeros(tag));
                    }
                }
            }

            Util.GerarLog(TiposLog.Extra, "Número da última nota gerada (lido do XML): " + numero.ToString());

            return numero;
        }

        /// <summary>
        /// Strips angle brackets and slashes from the name, so "&lt;nNF&gt;" and "nNF" search for
        /// the same tag. Returns the first line that starts with the opening tag, with both tags
        /// removed, or null when the file or line is missing. Unlike the reader above, this match
        /// is case-sensitive.
        /// </summary>
        private static string lerTagXML_MetodoSemDLL(string caminhoArquivoXML, string nomeTag)
        {
            nomeTag = nomeTag.Replace("<", "").Replace(">", "").Replace("/", "");
            string tagInicio = string.Format("<{0}>", nomeTag);
            string tagFim = string.Format("</{0}>", nomeTag);

            string tag = null;

            if (File.Exists(caminhoArquivoXML))
            {
                tag = File.ReadAllLines(caminhoArquivoXML).FirstOrDefault(l => l.Trim().StartsWith(tagInicio));
                if (!Util.IsNullOrTrimEmpty(tag))
                    tag = tag.Trim().Replace(tagInicio, "").Replace(tagFim, "");
            }

            return tag;
        }

        /// <summary>
        /// The persisted value is either "number" or "number|saleId". A piped value that does not
        /// split into exactly two parts leaves the number at 0, so handling stops before the stored
        /// value is cleared.
        /// </summary>
        private static void tratarEmissaoInterrompidaPorQuedaSistema(long numeroUltimaNFCeEmitidaXML)
        {
            string valorPersistido = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.NumeroNFCeEmissaoInterrompidaPorQuedaSistema);

            if (Util.IsNullOrTrimEmpty(valorPersistido))
            {
                Util.GerarLog(TiposLog.Extra, "Não foi detectada ocorrência de geração de nota interrompida");
                return;
            }

            long numeroNFCeEmissaoInterrompida = 0;
            int idVendaProblemaImpressao = 0;

            //novo: vai vir junto o id da venda quando houve um problema na impressao, pois precisamos saber qual venda setar o status que indica a necessidade da reimpressao do cupom
            if (valorPersistido.Contains('|'))
            {
                string[] dadosPersistidos = valorPersistido.Split('|');
                if (dadosPersistidos.Length == 2)
                {
                    numeroNFCeEmissaoInterrompida = Util.ToInt64(dadosPersistidos[0]);
                    idVendaProblemaImpressao = Util.ToInt32(dadosPersistidos[1]);
                }
            }
            else
                numeroNFCeEmissaoInterrompida = Util.ToInt64(Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.NumeroNFCeEmissaoInterrompidaPorQuedaSistema));

            // An empty, non-numeric or zero value returns here without clearing the stored
            // information.
            if (numeroNFCeEmissaoInterrompida <= 0)
            {
                Util.GerarLog(TiposLog.Extra, "Não foi detectada ocorrência de geração de nota interrompida (1)");
                return;
            }

            Util.GerarLog(TiposLog.Extra, string.Format("A geração da nota de número {0} e série {1} foi interrompida! Iniciando análise dessa nota e também de uma eventual nota com o número seguinte, que pode ter sido gerada pelo tratamento de contingência.", numeroNFCeEmissaoInterrompida, Sistema.NumeroTerminal));

            //Primeiro faz uma comparação de segurança para ter certeza de que aquele número que o sistema gravou que estava sendo gerado antes do travamento realmente é
            // o número da última nota gerada no GNE_Framework.XML
            if (numeroUltimaNFCeEmitidaXML >= numeroNFCeEmissaoInterrompida - 1 && numeroUltimaNFCeEmitidaXML <= numeroNFCeEmissaoInterrompida + 1)
            {
                // The window accepts XML numbers from one below to one above the persisted number:
                // for a persisted 100, XML numbers 99, 100 and 101 pass.
                bool processar = true;

                // The interrupted number and the next one are both checked, since the log above
                // notes that contingency handling may have used the next number. If any sale
                // references either note, nothing is changed.
                List<int> idsNotas = Sistema.Sessao.QueryOver<Data.NFCe>().Where(n => n.Numero >= numeroNFCeEmissaoInterrompida && n.Numero <= numeroNFCeEmissaoInterrompida + 1 && n.Serie == Sistema.NumeroTerminal.ToString()).Select(n => n.Id).List<int>().ToList();
                if (!Util.IsNullOrEmpty(idsNotas))
                {
                    List<int> idsVendas = Sistema.Sessao.QueryOver<Data.Venda>().WhereRestrictionOn(v => v.DocumentoFiscal.Id).IsIn(idsNotas).Select(v => v.Id).List<int>().ToList();
                    if(!Util.IsNullOrEmpty(idsVendas))
                    {
                        Util.GerarLog(TiposLog.Extra, string.Format("Foi encontrada venda vinculada a pelo menos um dos números ({0} e {1}), portanto não é necessário fazer nenhum tratamento com essa(s) nota(s).", numeroNFCeEmissaoInterrompida, (numeroNFCeEmissaoInterrompida + 1)));
                        processar = false;
                    }
                }

                if (processar)
                {
                    // For each of the two numbers, reuses the newest record by Id or creates one,
                    // then resets its generation statuses and marks it as a discarded number. Per
                    // the log below, that number is later cancelled or voided.
                    for (long numNota = numeroNFCeEmissaoInterrompida; numNota <= numeroNFCeEmissaoInterrompida + 1; numNota++)
                    {
                        Data.NFCe nfce = Sistema.Sessao.QueryOver<Data.NFCe>().Where(n => n.Numero == numNota && n.Serie == Sistema.NumeroTerminal.ToString()).OrderBy(n => n.Id).Desc().Take(1).SingleOrDefault();
                        if (nfce == null)
                        {
                            nfce = new Data.NFCe();
                            nfce.NumeroTerminalEmissor = Sistema.NumeroTerminal;
                            nfce.Numero = numNota;
                            nfce.NumeroIdentificacaoDocumento = nfce.Numero;
                            nfce.Serie = Sistema.NumeroTerminal.ToString();
                            nfce.DataHoraCPUEncerramento = DateTime.Now;
                            nfce.SituacaoEnvioCancelamento = 0;
                            nfce.SituacaoAutorizacaoCancelamento = 0;
                        }

                        // Set on both records. It is 0 when the persisted value had no sale id.
                        nfce.IdVendaOrigem = idVendaProblemaImpressao;
                        nfce.SituacaoEnvioGeracao = 0;
                        nfce.SituacaoAutorizacaoGeracao = 0;
                        nfce.TipoUtilizacaoNumero = TiposUtilizacaoNumeroNFCe.EmissaoInterrompidaPorQuedaSistema;
                        nfce.ResultadoTratamentoNumero = ResultadosTratamentoNumeroNFCe.NumeroDescartado;
                        salvarNFCe(nfce);

                        Util.GerarLog(TiposLog.Extra, string.Format("A nota {0} foi gravada com o status 'EmissaoInterrompidaPorQuedaSistema' para que seja posteriormente descartada (cancelada ou inutilizada)", numNota));
                    }

                    // If the profile's last number is either handled number, it is moved to the
                    // interrupted number plus one: for interrupted 100, a stored 100 or 101
                    // becomes 101.
                    long ultimoNumeroNota = Util.ToInt64(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UltimoNumeroNFCe));
                    if (ultimoNumeroNota >= numeroNFCeEmissaoInterrompida && ultimoNumeroNota <= numeroNFCeEmissaoInterrompida + 1)
                        atualizarParametroNumeroNFCe((int)numeroNFCeEmissaoInterrompida + 1);
                }
            }
            else
                Util.GerarLog(TiposLog.Extra, string.Format("Tratamento da nota {0} abortado, pois esse número não condiz com o número da última nota gerada contido no XML ({1})", numeroNFCeEmissaoInterrompida, numeroUltimaNFCeEmitidaXML));

            // Cleared whether or not the window check passed, so each recorded value is handled
            // only once.
            Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.NumeroNFCeEmissaoInterrompidaPorQuedaSistema, string.Empty, true);
        }

        /// <summary>
        /// Buffers of 10 and 5 spaces are passed by ref for the native call to fill, then trailing
        /// spaces and NULs are trimmed. A return of 1 with an eight-character ddMMyyyy date sets
        /// the cached expiry and stores it as dd/MM/yyyy. A return of -8 loads the stored copy
        /// instead. Any other return code leaves the cache unchanged.
        /// </summary>
        private static void consultarValidadeCertificadoDigital()
        {
            Util.GerarLog(TiposLog.Extra, string.Format("Consultando data de vencimento do certificado digital da empresa"), TiposLogComunicacao.NFCe);

            string dataVenc = new string(' ', 10);
            string diasRestantes = new string(' ', 5);

            int ret = API_NFCe.rValidadeCertificado_NFCe_Daruma(ref dataVenc, ref diasRestantes);
            dataVenc = (dataVenc ?? string.Empty).TrimEnd(' ', '\0');
            diasRestantes = (diasRestantes ?? string.Empty).TrimEnd(' ', '\0');

            Util.GerarLog(TiposLog.Extra, string.Format("Ret:{0},DtVenc:{1},DiasRest:{2}", ret, dataVenc, diasRestantes), TiposLogComunicacao.Retorno);

            if (ret == 1 && dataVenc.Length == 8)
            {
                if (DateTime.TryParseExact(dataVenc, "ddMMyyyy", null, System.Globalization.DateTimeStyles.None, out dataVencimentoCertificadoDigital))
                    Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.DataVencimentoCertificadoDigital, dataVencimentoCertificadoDigital.ToString("dd/MM/yyyy"));
            }
            else if (ret == -8)
            {
                //Se der erro, faz a leitura no banco de dados para não impedir que o usuário continue vendendo no CFWin
                dataVenc = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.DataVencimentoCertificadoDigital);
                if (!Util.IsNullOrTrimEmpty(dataVenc))
                    DateTime.TryParseExact(dataVenc, "dd/MM/yyyy", null, System.Globalization.DateTimeStyles.None, out dataVencimentoCertificadoDigital);
            }
        }

        private static bool validarCertificadoDigital()
        {
            //Só consulta de novo se passar de 30 minutos da última consulta e a data (do banco de dados) de vencimento do certificado ainda não tenha sido identificada.
            if (dataVencimentoCertificadoDigital < new DateTime(2000, 1, 1))
            {
                // The timestamp is updated after every query, whatever it returned, so while the
                // expiry stays unknown the native API is queried no more than once per 30 minutes.
                if (DateTime.Now.Subtract(dataHoraUltimaConsultaCertificadoDigitalInvoiCy).TotalMinutes > 30)
                {
                    consultarValidadeCertificadoDigital();
                    dataHoraUltimaConsultaCertificadoDigitalInvoiCy = DateTime.Now;
                }

                //Se mesmo assim não identificou a data de vencimento, considera o certificado válido para não impedir que o usuário continue vendendo no CFWin
                if (dataVencimentoCertificadoDigital < new DateTime(2000, 1, 1))
                    return true;
            }

            // Once the expiry is known, the certificate counts as valid only while the expiry is
            // later than the current time.
            return dataVencimentoCertificadoDigital > DateTime.Now;
        }

        /// <summary>
        /// Returns null while the expiry is unknown or more than 30 days away. For example, 20 days
        /// left gives the renew-soon text, 10 days gives the text saying sales will stop, and 0 or
        /// fewer gives the expired text. "dia" takes an "s" only when more than one day remains.
        /// </summary>
        public static string ObterMensagemValidadeCertificadoDigitalInvoiCy()
        {
            if (dataVencimentoCertificadoDigital < new DateTime(2000, 1, 1))
                return null;

            int diasFaltantes = dataVencimentoCertificadoDigital.Date.Subtract(DateTime.Today).Days;
            if (diasFaltantes > 30)
                return null;
            if (diasFaltantes <= 0)
                return "ATENÇÃO! O certificado digital da empresa está vencido no servidor (InvoiCy)! Por favor, renove-o e reinicie o sistema!";
            if (diasFaltantes <= 15)
                return string.Format("ATENÇÃO! O certificado digital existente no servidor (InvoiCy) expirará em {0} dia{1}! Não será possível realizar vendas com o certificado expirado!", diasFaltantes, diasFaltantes > 1 ? "s" : string.Empty);

            return string.Format("ATENÇÃO! O certificado digital existente no servidor (InvoiCy) expirará em {0} dia{1}! Renove-o assim que possível para evitar problemas!", diasFaltantes, diasFaltantes > 1 ? "s" : string.Empty);
        }

        /// <summary>
        /// A profile value of 0 or 2 picks its matching model; any other value selects the third
        /// model.
        /// </summary>
        public static void RetornarSelecaoModeloImpressaoDanfeParaModeloPadrao()
        {
            int modeloImpressaoDanfePadrao = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ModeloDANFE));

            if (modeloImpressaoDanfePadrao == 0)
                ModeloImpressaoDanfeSelecionado = ModelosImpressaoDanfeNFCe.FortesReport;
            else if (modeloImpressaoDanfePadrao == 2)
                ModeloImpressaoDanfeSelecionado = ModelosImpressaoDanfeNFCe.NetPdv;
            else
                ModeloImpressaoDanfeSelecionado = ModelosImpressaoDanfeNFCe.Daruma;
        }

        /// <summary>
        /// True when a covering-document record exists for model "65". NHibernate's UniqueResult
        /// throws if more than one row matches.
        /// </summary>
        public static bool VerificarPermissaoAcobertamentoNFCe()
        {
            return Sistema.Sessao.CreateCriteria<ModeloDocumentoFiscalAcobertamento>().Add(Restrictions.Eq("ModeloDocumentoFiscal", "65")).UniqueResult<ModeloDocumentoFiscalAcobertamento>() != null;
        }

        /// <summary>
        /// Each library must exist in Config or in the executable folder. The Config copy then
        /// overwrites the executable-folder copy, and a copy into the system folder is also
        /// attempted. Afterwards it decides whether the executable-folder XMLs are replaced from
        /// the base files or deleted. Deleting them sets recriarXMLs, which Inicializar turns into
        /// a restart request.
        /// </summary>
        private static ResultadoMetodo copiarArquivosNecessariosNFCe(out bool recriarXMLs)
        {
            recriarXMLs = false;

            List<string> nomesArquivos = new List<string>();
            nomesArquivos.Add(@"DarumaFrameWork.dll");
            nomesArquivos.Add(@"GNE_Framework.dll");
            nomesArquivos.Add(@"hwinterface.sys");
            nomesArquivos.Add(@"lebin.dll");
            nomesArquivos.Add(@"LeituraMFDBin.dll");
            nomesArquivos.Add(@"QrCode_DarumaFramework.dll");
            nomesArquivos.Add(@"WS_Framework.dll");

            foreach (string nomeArquivo in nomesArquivos)
            {
                // The first library found in neither folder aborts the method; libraries already
                // processed stay copied.
                if (!File.Exists(pastaConfig + @"\" + nomeArquivo) && !File.Exists(pastaExecutavelCFWIN + @"\" + nomeArquivo))
                    return new ResultadoMetodo(false, @"O arquivo '" + nomeArquivo.ToUpper() + @"', necessário para o funcionamento correto da NFC-e, não foi encontrado");

                try
                {
                    string dllBinCFWIN = pastaExecutavelCFWIN + @"\" + nomeArquivo;
                    if (File.Exists(dllBinCFWIN))
                        File.SetAttributes(dllBinCFWIN, FileAttributes.Archive | FileAttributes.Normal);

                    if (File.Exists(pastaConfig + @"\" + nomeArquivo))
                        File.Copy(pastaConfig + @"\" + nomeArquivo, dllBinCFWIN, true);
                }
                catch (Exception ex)
                {
                    bool retornarErro = true;

                    //Faz mais uma verificaçãozinha antes de dar erro, comparando as versões do arquivo da pasta Bin e do arquivo da pasta Config. Se as duas forem idênticas, não retorna erro.
                    if (File.Exists(Path.Combine(pastaExecutavelCFWIN, nomeArquivo)))
                    {
                        FileVersionInfo versaoArquivoBin = FileVersionInfo.GetVersionInfo(Path.Combine(pastaExecutavelCFWIN, nomeArquivo));
                        FileVersionInfo versaoArquivoConfig = FileVersionInfo.GetVersionInfo(Path.Combine(pastaConfig, nomeArquivo));
                        // A locked file is tolerated when the executable-folder copy already has
                        // the same file version as the Config copy.
                        if(versaoArquivoBin.FileVersion == versaoArquivoConfig.FileVersion)
                            retornarErro = false;
                    }

                    if (retornarErro)
                    {
                        Util.GerarLog(TiposLog.Extra, string.Format("Erro na cópia do arquivo '{0}' para a pasta Bin: {1}", nomeArquivo, Util.GetExceptionDetails(ex)));
                        return new ResultadoMetodo(false, @"O arquivo '" + nomeArquivo.ToUpper() + @"', necessário para o funcionamento correto da NFC-e, não pôde ser copiado para a pasta Bin. Verifique a permissão de acesso à pasta Bin." + "\r\n\r\n" + @"Se o aplicativo Gerenciador de Filas estiver sendo executado nesta máquina, por favor, reinicie-o para que os arquivos possam ser atualizados.");
                    }
                }

                try
                {
                    string dllPastaSistema = Path.Combine(pastaSistema, nomeArquivo);
                    if (File.Exists(dllPastaSistema))
                        File.SetAttributes(dllPastaSistema, FileAttributes.Archive | FileAttributes.Normal);

                    // Copying into the system folder is best effort: any error, including a
                    // missing Config file, is ignored.
                    File.Copy(Path.Combine(pastaConfig, nomeArquivo), dllPastaSistema, true);
                }
                catch
                { }
            }

            FileVersionInfo versaoGNE_FrameworkDLL = FileVersionInfo.GetVersionInfo(Path.Combine(pastaExecutavelCFWIN, @"GNE_Framework.dll"));
            FileVersionInfo versaoDarumaFrameWorkDLL = FileVersionInfo.GetVersionInfo(Path.Combine(pastaExecutavelCFWIN, @"DarumaFrameWork.dll"));
            FileVersionInfo versaoWS_FrameworkDLL = FileVersionInfo.GetVersionInfo(Path.Combine(pastaExecutavelCFWIN, @"WS_Framework.dll"));
            // The three library versions and the application version are joined with pipes. This
            // string is compared with the stored one to decide whether the XMLs must be recreated.
            versoesDLLsEXE = string.Format("{0}|{1}|{2}|{3}", versaoDarumaFrameWorkDLL.FileVersion, versaoGNE_FrameworkDLL.FileVersion, versaoWS_FrameworkDLL.FileVersion, Sistema.Versao.ToString(4));

            if (!File.Exists(caminhoArquivoGNEXMLPastaConfig) || !File.Exists(caminhoArquivoDFWXMLPastaConfig))
            {
                Util.GerarLog(TiposLog.Extra, "Pelo menos um dos XMLs 'base' não foi encontrado na pasta Config, portanto eles serão recriados pelas DLLs");
                recriarXMLs = true;
            }
            else
            {
                string versoesDLLsGravado = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.VersoesDLLsXMLsNFCe);
                // Any difference in a library or application version, or an empty stored value,
                // forces recreation.
                if (Util.IsNullOrTrimEmpty(versoesDLLsGravado) || versoesDLLsGravado != versoesDLLsEXE)
                {
                    Util.GerarLog(TiposLog.Extra, string.Format("Os XMLs serão recriados pelas DLLs para garantir a compatibilidade. Versões criadoras dos XMLs atuais: {0} - Versões atuais das DLLs: {1}", versoesDLLsGravado ?? "NULL", versoesDLLsEXE ?? "NULL"));
                    recriarXMLs = true;
                }
            }

            if (recriarXMLs)
            {
                try
                {
                    // Deleting the executable-folder XMLs makes them absent until configuration
                    // recreates them.
                    if (File.Exists(caminhoArquivoGNEXMLPastaBin))
                        File.Delete(caminhoArquivoGNEXMLPastaBin);

                    if (File.Exists(caminhoArquivoDFWXMLPastaBin))
                        File.Delete(caminhoArquivoDFWXMLPastaBin);
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Extra, "Erro na exclusão dos arquivos XML da pasta Bin: " + Util.GetExceptionDetails(ex));
                    return new ResultadoMetodo(false, @"Erro no tratamento dos arquivos XML. Verifique a permissão de acesso à pasta Bin e a esses arquivos.");
                }

                //Os arquivos não serão mais copiados para a pasta bin. A recriação será feita após a configuração do caminho do certificado digital, já que os certificados podem ser instalados em pastas diferentes em cada PDV.
            }
            else
            {
                // Otherwise the base files overwrite the executable-folder XMLs. A failed copy
                // aborts with an error, and CacheDados.ArquivosNFCeCopiados stays unset.
                try
                {
                    File.Copy(caminhoArquivoGNEXMLPastaConfig, caminhoArquivoGNEXMLPastaBin, true);
                    Util.GerarLog(TiposLog.Extra, "Copiou arquivo base GNE_Framework.xml da pasta Config para a pasta Bin");
                    File.Copy(caminhoArquivoDFWXMLPastaConfig, caminhoArquivoDFWXMLPastaBin, true);
                    Util.GerarLog(TiposLog.Extra, "Copiou arquivo base DarumaFrameWork.xml da pasta Config para a pasta Bin");
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Extra, "Erro na cópia dos arquivos XML para a pasta Bin: " + Util.GetExceptionDetails(ex));
                    return new ResultadoMetodo(false, @"Erro na cópia dos arquivos XML. Verifique a permissão de acesso à pasta Bin e a esses arquivos.");
                }
            }

            return new ResultadoMetodo(true);
        }
    }
}
