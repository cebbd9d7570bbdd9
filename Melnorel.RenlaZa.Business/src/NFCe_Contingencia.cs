/*
 * Keeps the NFC-e configuration files and offline contingency queue in step with the system,
 * called through the static NFCe class. Configuration entries are compared with the current XML
 * text, and only changed tags are written through API_NFCe. The user picks a Danfe print model,
 * which is then mapped to the ImpressaoCompleta setting. ExecutarTratamentosPeriodicos is gated by
 * static timestamps and the shared executandoTratamentoContingencias flag, and runs four stages in
 * order: it recovers deferred files, sends offline issuances, sends offline cancellations, then
 * queries pending notes. It stops early when a PDV operation starts, unless forced.
 * MonitorarSaltosNumeracao records gaps in the terminal's series as discarded notes for the query
 * stage to handle.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ServiceModel;
using System.IO;
using System.Xml.Xsl;
using System.Xml.XPath;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using System.Data;

namespace Melnorel.RenlaZa.Business
{
    public static partial class NFCe
    {
        /// <summary>
        /// Applies each configuration entry in list order and writes only those whose stored value
        /// differs. It stops at the first failed write and returns false with that write's msgErro;
        /// entries written before the failure stay applied. Returns true with msgErro null when
        /// Util.IsNullOrEmpty accepts the list.
        /// </summary>
        private static bool alterarConfiguracoesNFCe(List<ConfiguracaoNFCe> configs, out string msgErro)
        {
            msgErro = null;

            if (Util.IsNullOrEmpty(configs))
                return true;

            bool houveErro = false;

            // Each file is read only when at least one entry targets it. Its lines are trimmed and
            // joined with no separator, so the tag search below works across line breaks. If the
            // file is absent, the gera flag makes every entry for that file be written without
            // comparison.
            bool geraGNE = false;
            string xmlGNEFramework = string.Empty;
            if (configs.Any(c => c.ArquivoXML == ConfiguracaoNFCe.ArquivosXML.GNE_Framework))
            {
                //É necessário ler o XML, pois os métodos de alteração da Daruma fazem alterações virtuais no XML (deixam para fazer alterações reais após uma chamada à regAlterarConfiguracoes)
                if (File.Exists(Path.Combine(Util.PastaExecutavel, "GNE_Framework.xml")))
                {
                    string[] linhasArquivoXML = File.ReadAllLines(Path.Combine(Util.PastaExecutavel, "GNE_Framework.xml"), Encoding.GetEncoding(1252));
                    foreach (string linhaXML in linhasArquivoXML)
                        xmlGNEFramework += linhaXML.Trim();
                }
                else
                    geraGNE = true;
            }

            bool geraDaruma = false;
            string xmlDarumaFramework = String.Empty;
            if (configs.Any(c => c.ArquivoXML == ConfiguracaoNFCe.ArquivosXML.DarumaFramework))
            {
                //É necessário ler o XML, pois os métodos de alteração da Daruma fazem alterações virtuais no XML (deixam para fazer alterações reais após uma chamada à regAlterarConfiguracoes)
                if (File.Exists(Path.Combine(Util.PastaExecutavel, "DarumaFramework.xml")))
                {
                    string[] linhasArquivoXML = File.ReadAllLines(Path.Combine(Util.PastaExecutavel, "DarumaFramework.xml"), Encoding.GetEncoding(1252));
                    foreach (string linhaXML in linhasArquivoXML)
                        xmlDarumaFramework += linhaXML.Trim();
                }
                else
                    geraDaruma = true;
            }

            // Any entry whose ArquivoXML is not DarumaFramework is compared against the
            // GNE_Framework text. xml is a per-entry local, so narrowing it below leaves the
            // cached file text untouched for later entries.
            foreach (ConfiguracaoNFCe config in configs)
            {
                bool fazerAlteracao = true;
                string xml;
                bool geracaoXML = false;
                if (config.ArquivoXML == ConfiguracaoNFCe.ArquivosXML.DarumaFramework)
                {
                    xml = xmlDarumaFramework;
                    geracaoXML = geraDaruma;
                }
                else
                {
                    xml = xmlGNEFramework;
                    geracaoXML = geraGNE;
                }

                bool achouTag = true;
                // A null Valor is treated as an empty string, both for the comparison and for the
                // value written.
                string valorTag = config.Valor ?? string.Empty;

                if (!geracaoXML)
                {
                    // CaminhoTag is a backslash-separated path. For
                    // "CONFIGURACAO\\ImpressaoCompleta" against
                    // "<CONFIGURACAO><ImpressaoCompleta>1</ImpressaoCompleta></CONFIGURACAO>", the
                    // first pass keeps "<ImpressaoCompleta>1</ImpressaoCompleta>" and the second
                    // keeps "1". Each level uses the first occurrence, and only the bare form
                    // <Nome> matches.
                    string[] tags = config.CaminhoTag.Split('\\');
                    foreach (string t in tags)
                    {
                        string tagIni = string.Format("<{0}>", t);
                        string tagFim = string.Format("</{0}>", t);
                        int ini = xml.IndexOf(tagIni);
                        int fim = xml.IndexOf(tagFim);

                        // A missing opening tag, a missing closing tag (-1) or a closing tag
                        // before the opening tag ends the walk with achouTag false. The entry is
                        // then written.
                        if ((ini < 0) || (fim <= ini))
                        {
                            achouTag = false;
                            break;
                        }
                        else
                            xml = xml.Substring(ini + tagIni.Length, fim - ini - tagIni.Length);
                    }
                }

                // The write is skipped only when the file was read, every level of the path was
                // found, and the content equals the value exactly. For example, a stored "1"
                // against Valor "1" is skipped, but against "01" it is written.
                if (!geracaoXML && achouTag && (xml == valorTag))
                    fazerAlteracao = false;

                if (fazerAlteracao)
                {                    
                    bool ok = configurarTagXML(config.ArquivoXML, config.CaminhoTag, valorTag, out msgErro);

                    if (!ok)
                    {
                        houveErro = true;
                        break;
                    }                    
                }
            }

            return !houveErro;
        }

        /// <summary>
        /// Same write with informacaoSigilosa false, so the value appears verbatim in the log.
        /// </summary>
        private static bool configurarTagXML(ConfiguracaoNFCe.ArquivosXML arquivoXML, string caminhoTag, string valorTag, out string msgErro)
        {
            return configurarTagXML(arquivoXML, caminhoTag, valorTag, out msgErro, false);
        }

        /// <summary>
        /// Logs the request, writes through the API entry point matching the file and logs the
        /// numeric return. API_NFCe.TratarRetorno turns that return into the result and msgErro.
        /// When informacaoSigilosa is set, only the length is logged; for example, an 8-character
        /// value logs "contendo 8 caracteres".
        /// </summary>
        private static bool configurarTagXML(ConfiguracaoNFCe.ArquivosXML arquivoXML, string caminhoTag, string valorTag, out string msgErro, bool informacaoSigilosa)
        {
            int ret = 0;
            Util.GerarLog(TiposLog.ECFContingencia, String.Format("Config XML {0} => Tag: {1} - Valor: {2}", arquivoXML == ConfiguracaoNFCe.ArquivosXML.DarumaFramework ? "Daruma" : "GNE", caminhoTag, informacaoSigilosa ? String.Format("Valor omitido por medida de segurança, contendo {0} caracteres", valorTag.Length) : valorTag), TiposLogComunicacao.Saida, true);
            if (arquivoXML == ConfiguracaoNFCe.ArquivosXML.DarumaFramework)
                ret = API_NFCe.regAlterarValor_Daruma(caminhoTag, valorTag);
            else
                ret = API_NFCe.regAlterarValor_NFCe_Daruma(caminhoTag, valorTag);
            Util.GerarLog(TiposLog.ECFContingencia, String.Format("Ret: {0}", ret), TiposLogComunicacao.Entrada, true);
            return API_NFCe.TratarRetorno(ret, out msgErro);
        }

        /// <summary>
        /// Returns the Danfe model to print, or null when the user does not confirm the dialog, so
        /// callers must handle null. A sale with a payment on credit, as judged by
        /// PDV.ContemPagamentoAPrazo, returns Completo without asking. The notice is shown only on
        /// a first print.
        /// </summary>
        public static ModelosImpressaoDanfeNFCe? SelecionarModeloImpressaoDanfe(Data.Venda venda, bool reimpressao)
        {
            if ((venda != null) && PDV.ContemPagamentoAPrazo(venda.Pagamentos.ToList()))
            {
                if (!reimpressao)
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Para vendas a prazo deve ser impresso obrigatoriamente o comprovante (Danfe) completo.", TiposMensagem.Informacao);
                return ModelosImpressaoDanfeNFCe.Completo;
            }


            List<ItemListaOpcoes> opcoes = new List<ItemListaOpcoes>();

            // The no-Danfe option exists only on a first print, and only when
            // Fiscal.VerificarObrigatoriedadeImpressaoDanfeNFCe returns false.
            if (!reimpressao && !Fiscal.VerificarObrigatoriedadeImpressaoDanfeNFCe())
                opcoes.Add(new ItemListaOpcoes((int)ModelosImpressaoDanfeNFCe.SemDanfe, "Nenhum (não imprimir Danfe)", ModeloImpressaoDanfeSelecionado == ModelosImpressaoDanfeNFCe.SemDanfe));

            // On a reprint Completo is always preselected and Simples never is. On a first print
            // the preselection mirrors ModeloImpressaoDanfeSelecionado.
            opcoes.Add(new ItemListaOpcoes((int)ModelosImpressaoDanfeNFCe.Completo, "Completo", reimpressao || (ModeloImpressaoDanfeSelecionado == ModelosImpressaoDanfeNFCe.Completo)));
            opcoes.Add(new ItemListaOpcoes((int)ModelosImpressaoDanfeNFCe.Simples, "Simples/Ecológico (não contém os itens vendidos)", !reimpressao && (ModeloImpressaoDanfeSelecionado == ModelosImpressaoDanfeNFCe.Simples)));

            string textoAdicionalImpressao = "Selecione o modelo do comprovante a ser impresso";
            if (!reimpressao)
                textoAdicionalImpressao += "\r\n\r\nATENÇÃO: Para vendas a prazo deve ser impresso obrigatoriamente\r\no comprovante completo. Nesse caso, esta seleção não fará efeito.";

            var retornoModeloDanfe = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Modelo do Danfe", opcoes, true, false, textoAdicionalImpressao);

            if (retornoModeloDanfe.Resultado != TiposRetornoComunicacaoUsuario.ComUsuario_Confirmado)
                return null;

            // Each option's Id is the integer value of its ModelosImpressaoDanfeNFCe member, so
            // casting Id back yields the chosen model.
            return (ModelosImpressaoDanfeNFCe)(retornoModeloDanfe.Conteudo as ItemListaOpcoes).Id;
        }

        /// <summary>
        /// Maps the model to an ImpressaoCompleta mode and writes it to the GNE_Framework file when
        /// it differs. For SemDanfe, the profile's copy count is compared with the integer value of
        /// MesmoTextoViaEstabelecimento: on equality that mode is used, otherwise OutroTexto. With
        /// text-file printing, Simples maps to NaoImprimirEspacoAssinaturaCliente and Completo to
        /// OutroTexto. Otherwise Simples maps to NaoImprimirAreaCliente and Completo to
        /// LayoutEcfPadrao.
        /// </summary>
        private static bool configurarModeloImpressaoDanfeSelecionado(ModelosImpressaoDanfeNFCe modelo)
        {
            int nConfig;

            if (modelo == ModelosImpressaoDanfeNFCe.SemDanfe)
            {
                int numeroViasComprovanteVenda = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.EmissaoCupomFiscalECFNumeroCopias));

                if (numeroViasComprovanteVenda == (int)API_NFCe.ImpressaoCompleta_ModosGerarAreaCliente.MesmoTextoViaEstabelecimento)
                    nConfig = (int)API_NFCe.ImpressaoCompleta_ModosGerarAreaCliente.MesmoTextoViaEstabelecimento;
                else
                    nConfig = (int)API_NFCe.ImpressaoCompleta_ModosGerarAreaCliente.OutroTexto;

            }
            else if (Sistema.ImpressaoNFCeUsandoArquivoTexto)
            {
                if (modelo == ModelosImpressaoDanfeNFCe.Simples)
                    nConfig = (int)API_NFCe.ImpressaoCompleta_ModosGerarAreaCliente.NaoImprimirEspacoAssinaturaCliente;
                else
                    nConfig = (int)API_NFCe.ImpressaoCompleta_ModosGerarAreaCliente.OutroTexto;
            }
            else
            {
                if (modelo == ModelosImpressaoDanfeNFCe.Simples)
                    nConfig = (int)API_NFCe.ImpressaoCompleta_ModosGerarAreaCliente.NaoImprimirAreaCliente;
                else
                    nConfig = (int)API_NFCe.ImpressaoCompleta_ModosGerarAreaCliente.LayoutEcfPadrao;
            }

            aguardarInterrupcaoTratamentoContingencias();

            // Starts as a single space and is passed by ref for the API to fill with the current
            // value. A space never equals a number's text, so if the read leaves it unchanged the
            // setting is rewritten.
            string valorAtualConfig = new string(' ', 1);
            API_NFCe.regRetornarValor_NFCe_Daruma("CONFIGURACAO\\ImpressaoCompleta", ref valorAtualConfig);

            string msgErro;
            // Writes only when the current value differs. On failure the user sees msgErro, or
            // "Erro desconhecido" when it is null, and the method returns false.
            if ((valorAtualConfig != nConfig.ToString()) && !configurarTagXML(ConfiguracaoNFCe.ArquivosXML.GNE_Framework, "CONFIGURACAO\\ImpressaoCompleta", nConfig.ToString(), out msgErro))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(String.Format("Erro na configuração do modelo de comprovante selecionado\r\n\r\n{0}", msgErro ?? "Erro desconhecido"), TiposMensagem.Atencao);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Holds executandoTratamentoContingencias true while the alert-note control starts and the
        /// certificate is validated, so ExecutarTratamentosPeriodicos aborts during that work. The
        /// flag is cleared on success and before an exception is rethrown.
        /// </summary>
        public static void IniciarControlesAuxiliares()
        {
            aguardarInterrupcaoTratamentoContingencias();
            executandoTratamentoContingencias = true;

            try
            {
                iniciarControleNotasSituacaoAlerta();
                validarCertificadoDigital();
            }
            catch (Exception ex)
            {
                executandoTratamentoContingencias = false;
                throw ex;
            }

            executandoTratamentoContingencias = false;
        }

        /// <summary>
        /// forcarExecucao only bypasses the checks for a PDV operation in progress. The 2-minute
        /// and 10-minute gates and the inicializandoNFCe and busy flags still apply to forced runs.
        /// </summary>
        public static void ExecutarTratamentosPeriodicos(bool forcarExecucao)
        {
            //Se a rotina houver sido completamente executada há menos de 2 minutos
            //não executar novamente.
            double minutosUltimaExecucaoCompleta = DateTime.Now.Subtract(dataHoraUltimaExecucaoTratamentosPeriodicos).TotalMinutes;
            // An unset timestamp gives a very large interval, so the first call runs. A negative
            // interval, from a timestamp later than the clock, is not blocked either.
            if ((minutosUltimaExecucaoCompleta > 0) && (minutosUltimaExecucaoCompleta < 2))
                return;


            if (!forcarExecucao && PDV.VerificarExistenciaOperacaoEmAndamento())
                return;

            double minutosFalhaUltimaExecucaoCompleta = DateTime.Now.Subtract(dataHoraFalhaExecucaoTratamentosPeriodicos).TotalMinutes;
            // dataHoraFalhaExecucaoTratamentosPeriodicos is set by the failure exits below. A
            // failed run therefore blocks further runs for 10 minutes, but a successful run does
            // not clear that block.
            if ((minutosFalhaUltimaExecucaoCompleta > 0) && (minutosFalhaUltimaExecucaoCompleta < 10))
            {
                Util.GerarLog(TiposLog.ECFContingencia, "Tratamento dos eventos em contingência abortado pois ocorreu erro há menos de 10 minutos");
                return;
            }

            if (inicializandoNFCe)
            {
                Util.GerarLog(TiposLog.ECFContingencia, "Abortando tratamento de contingências, pois as rotinas de NFC-e estão sendo inicializadas e configuradas");
                return;
            }

            if (executandoTratamentoContingencias)
            {
                Util.GerarLog(TiposLog.ECFContingencia, "Abortando tratamento de contingências, pois já existe um tratamento em execução");
                return;
            }

            // The start time is recorded before any work. The 2-minute gate therefore counts from
            // the start of a run, even one that fails or is interrupted. The finally block clears
            // the flag on every exit, including the early returns and exceptions.
            executandoTratamentoContingencias = true;
            dataHoraUltimaExecucaoTratamentosPeriodicos = DateTime.Now;

            try
            {

            // testouInvoicy is shared by all three sending stages, so communication is tested at
            // most once per run. A failed test ends the run as a failure.
            bool testouInvoicy = false;
            bool falhaAnterior = false;
            // Re-evaluated before each stage and before each send. Once it is true, the later
            // stages are skipped and the final branch only logs, without recording a completed
            // run.
            bool interrompidoParaOutroComponente = (!forcarExecucao && PDV.VerificarExistenciaOperacaoEmAndamento());

            if (!interrompidoParaOutroComponente)
                recuperarArquivosContingencia();

            interrompidoParaOutroComponente = (!forcarExecucao && PDV.VerificarExistenciaOperacaoEmAndamento());

            if (!interrompidoParaOutroComponente)
            {
                // The API count is read once and then decremented per attempt rather than re-read.
                // tratarQuantidadeMaximaArquivosAguardandoEnvio may adjust it on every iteration,
                // and its return value is used.
                int countNotasOffline = API_NFCe.rNumDocsContingencia_NFCe_Daruma();
                int countErro = 0;
                bool proximaIteracao;

                do
                {
                    proximaIteracao = false;
                    countNotasOffline = tratarQuantidadeMaximaArquivosAguardandoEnvio(countNotasOffline);

                    if (countNotasOffline > 0)
                    {
                        Util.GerarLog(TiposLog.ECFContingencia, "Qtd notas em ctg off-line: " + countNotasOffline.ToString());

                        if (!testouInvoicy)
                        {
                            if (testarComunicacaoComInvoicy())
                            {
                                testouInvoicy = true;
                            }
                            else
                            {
                                falhaAnterior = true;
                                break;
                            }
                        }

                        // If an operation starts, proximaIteracao stays false and the loop ends.
                        // The true flag then also skips the cancellation and query stages.
                        interrompidoParaOutroComponente = (!forcarExecucao && PDV.VerificarExistenciaOperacaoEmAndamento());
                        if (!interrompidoParaOutroComponente)
                        {
                            bool enviado = enviarEventoContingenciaOffline(false);
                            countNotasOffline--;

                            if (!enviado)
                                countErro++;

                            // Failures are counted across the whole loop, not consecutively. For
                            // example, the sequence fail, ok, fail, fail stops on the fourth
                            // attempt and marks the run as failed.
                            if (countErro >= 3)
                            {
                                Util.GerarLog(TiposLog.ECFContingencia, "Interrompendo envio dos arquivos ctg após 3 falhas");
                                falhaAnterior = true;
                                break;
                            }

                            proximaIteracao = true;
                        }
                    }
                    else if (CacheDados.ModoDesenvolvimento)
                    {
                        Util.GerarLog(TiposLog.ECFContingencia, "Não existem notas em ctg off-line");
                    }
                } while (proximaIteracao);

                // Records the failure time so the next 10 minutes of calls return early. The flag
                // is cleared here as well as in finally.
                if (falhaAnterior)
                {
                    dataHoraFalhaExecucaoTratamentosPeriodicos = DateTime.Now;
                    executandoTratamentoContingencias = false;
                    return;
                }
            }

            if (!interrompidoParaOutroComponente)
            {
                // Cancellation stage: tratarArquivosContingenciaCancelamentoOffline runs first,
                // then the API cancellation count drives the same bounded loop with its own error
                // counter. Its empty-queue message depends on GerarLogsAdicionais rather than
                // ModoDesenvolvimento.
                interrompidoParaOutroComponente = (!forcarExecucao && PDV.VerificarExistenciaOperacaoEmAndamento());
                if (!interrompidoParaOutroComponente)
                {
                    tratarArquivosContingenciaCancelamentoOffline();

                    interrompidoParaOutroComponente = (!forcarExecucao && PDV.VerificarExistenciaOperacaoEmAndamento());
                    if (!interrompidoParaOutroComponente)
                    {
                        int countCancOffline = API_NFCe.rNumDocsContingenciaCanc_NFCe_Daruma();
                        int countErro = 0;
                        bool proximaIteracao;

                        do
                        {
                            proximaIteracao = false;

                            if (countCancOffline > 0)
                            {
                                Util.GerarLog(TiposLog.ECFContingencia, "Qtd cancelamentos em ctg off-line: " + countCancOffline.ToString());

                                if (!testouInvoicy)
                                {                                    
                                    if (testarComunicacaoComInvoicy())
                                    {
                                        testouInvoicy = true;
                                    }
                                    else
                                    {
                                        falhaAnterior = true;
                                        break;
                                    }
                                }

                                interrompidoParaOutroComponente = (!forcarExecucao && PDV.VerificarExistenciaOperacaoEmAndamento());
                                if (!interrompidoParaOutroComponente)
                                {
                                    bool enviado = enviarEventoContingenciaOffline(true);
                                    countCancOffline--;

                                    if (!enviado)
                                        countErro++;

                                    if (countErro >= 3)
                                    {
                                        Util.GerarLog(TiposLog.ECFContingencia, "Interrompendo envio dos arquivos ctgCanc após 3 falhas");
                                        falhaAnterior = true;
                                        break;
                                    }

                                    proximaIteracao = true;
                                }
                            }
                            else if (CacheDados.GerarLogsAdicionais)
                            {
                                Util.GerarLog(TiposLog.ECFContingencia, "Não existem cancelamentos em ctg off-line");
                            }
                        } while (proximaIteracao);

                        if (falhaAnterior)
                        {
                            dataHoraFalhaExecucaoTratamentosPeriodicos = DateTime.Now;
                            executandoTratamentoContingencias = false;
                            return;
                        }
                    }
                }
            }

            if (!interrompidoParaOutroComponente)
            {
                interrompidoParaOutroComponente = (!forcarExecucao && PDV.VerificarExistenciaOperacaoEmAndamento());
                if (!interrompidoParaOutroComponente)
                {
                    // At most 5 notes are fetched per run, so a longer backlog is spread over
                    // later runs.
                    List<Data.NFCe> notasConsulta = recuperarNotasParaConsultaSituacao(5);

                    if (Util.IsNullOrEmpty(notasConsulta))
                    {
                        if (CacheDados.GerarLogsAdicionais)
                        {
                            Util.GerarLog(TiposLog.ECFContingencia, "Não existem consultas de situação de notas planejadas para agora");
                        }
                    }
                    else
                    {
                        Util.GerarLog(TiposLog.ECFContingencia, "Qtd consultas de situação de notas planejadas para agora: " + notasConsulta.Count.ToString());

                        interrompidoParaOutroComponente = (!forcarExecucao && PDV.VerificarExistenciaOperacaoEmAndamento());
                        if (!interrompidoParaOutroComponente)
                        {
                            if (!testouInvoicy)
                            {
                                if (testarComunicacaoComInvoicy())
                                {
                                    testouInvoicy = true;
                                }
                                else
                                {
                                    dataHoraFalhaExecucaoTratamentosPeriodicos = DateTime.Now;

                                    falhaAnterior = true;
                                    executandoTratamentoContingencias = false;
                                    return;
                                }
                            }

                            interrompidoParaOutroComponente = (!forcarExecucao && PDV.VerificarExistenciaOperacaoEmAndamento());
                            if (!interrompidoParaOutroComponente)
                            {
                                int countErros = 0;

                                // Notes marked Descartado, such as those added by
                                // incluirNotasSaltoNumeracaoDetectado, go to
                                // tratarNumeroDescartado, and all others are queried. An operation
                                // starting mid-loop leaves the remaining notes for a later run.
                                // Three errors in total end the run as a failure.
                                foreach (Data.NFCe notaNFCe in notasConsulta)
                                {
                                    interrompidoParaOutroComponente = (!forcarExecucao && PDV.VerificarExistenciaOperacaoEmAndamento());
                                    if (interrompidoParaOutroComponente)
                                        break;

                                    bool erro;
                                    string msgErro;

                                    if (notaNFCe.ResultadoTratamentoNumero != ResultadosTratamentoNumeroNFCe.Descartado)
                                        atualizarSituacaoNotaAtravesConsultaInvoicy(notaNFCe, true, out erro, out msgErro);
                                    else
                                        tratarNumeroDescartado(notaNFCe, out erro, out msgErro);

                                    if (erro)
                                    {
                                        countErros++;

                                        if (countErros >= 3)
                                        {
                                            Util.GerarLog(TiposLog.ECFContingencia, "Interrompendo tratamento/consulta periódica após 3 falhas");

                                            dataHoraFalhaExecucaoTratamentosPeriodicos = DateTime.Now;
                                            falhaAnterior = true;
                                            executandoTratamentoContingencias = false;
                                            return;
                                        }
                                    }
                                }
                            }
                        }                        
                    }
                }
            }

            // Only a run that reaches here uninterrupted records
            // NFCe_Contingencia_DataUltimoTratamento, and every failure path has already returned.
            // The "dd/MM/yyyy HH:mm:ss" text is parsed back by
            // VerificarNecessidadeTratamentoForcadoContingencias.
            if (interrompidoParaOutroComponente)
            {
                if (CacheDados.GerarLogsAdicionais)
                {
                    Util.GerarLog(TiposLog.ECFContingencia, "Interrompendo tratamento das contingências, pois existe uma operação em andamento no PDV");
                }
            }
            else
            {
                Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.NFCe_Contingencia_DataUltimoTratamento, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));                
            }

            }
            finally
            {
                executandoTratamentoContingencias = false;
            }
        }

        /// <summary>
        /// Detects unused numbers in this terminal's series between the stored baseline and the
        /// latest authenticated note. Groups of up to 10 are recorded as discarded notes, and the
        /// baseline then advances. It runs at most once an hour, except that a call that only sets
        /// the first baseline does not start the hour.
        /// </summary>
        public static void MonitorarSaltosNumeracao()
        {
            // Ultimo Tratamento
            double minutosUltimoTratamento = DateTime.Now.Subtract(dataHoraUltimoTratamentoSaltosNumeracao).TotalMinutes;
            if ((minutosUltimoTratamento > 0) && (minutosUltimoTratamento < 60))
                return;
           
            if (inicializandoNFCe)
            {
                Util.GerarLog(TiposLog.ECFContingencia, "Abortando monitoramento de saltos de numeração, pois as rotinas de NFC-e estão sendo inicializadas e configuradas");
                return;
            }

            long numeroNotaInicioLoteAnalise = Util.ToInt64(Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.NFCe_UltimoNumeroUtilizarDeterminarSaltosSerie));

            // The number of this series' note with the latest DataHoraAutenticacao before now.
            // SingleOrDefault<long> yields 0 when there is none.
            long numeroNotaFimLoteAnalise = Sistema.Sessao.QueryOver<Data.NFCe>()
                                            .Where(n => n.Serie == Sistema.NumeroTerminal.ToString()
                                                && n.DataHoraAutenticacao < DateTime.Now)
                                            .Select(n => n.Numero)
                                            .OrderBy(n => n.DataHoraAutenticacao).Desc
                                            .Take(1).SingleOrDefault<long>();

            // With no baseline, the latest number is stored and nothing is analysed. Because the
            // timestamp is not set on this path, the next call can start analysing at once.
            if (numeroNotaInicioLoteAnalise <= 0)
            {
                // Primeira entrada o sistema ssalva o ultimo número utilizado (até agora)
                if (numeroNotaFimLoteAnalise > 0)
                {
                    Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.NFCe_UltimoNumeroUtilizarDeterminarSaltosSerie, numeroNotaFimLoteAnalise, true);
                }

                // Por enquanto sem processar saltos de numeração, será processado e gerado o aguardardando autorizar a partir da próxima validação
                return;
            }

            dataHoraUltimoTratamentoSaltosNumeracao = DateTime.Now;

            if (numeroNotaFimLoteAnalise <= numeroNotaInicioLoteAnalise)
                return;

            // The window is capped at 200 numbers below the latest. For example, baseline 1000 and
            // latest 1350 give a start of 1150, so 1001 to 1149 are never examined. Both ends are
            // inclusive.
            if (numeroNotaFimLoteAnalise - numeroNotaInicioLoteAnalise > 200)
                numeroNotaInicioLoteAnalise = (numeroNotaFimLoteAnalise - 200);

            // Every stored number in the window for this series, whatever its status. Records
            // added by incluirNotasSaltoNumeracaoDetectado therefore count as present in later
            // analyses.
            List<long> notasNaoSaltadas = Sistema.Sessao.QueryOver<Data.NFCe>()
                                        .Where(n => n.Numero >= numeroNotaInicioLoteAnalise)
                                        .And(n => n.Numero <= numeroNotaFimLoteAnalise)
                                        .And(n => n.Serie == Sistema.NumeroTerminal.ToString())
                                        .Select(n => n.Numero)
                                        .List<long>().ToList();

            // Splits the missing numbers into runs of consecutive numbers, and a present number
            // closes the current run. For the window 100 to 108 with 100, 101, 104 and 108
            // present, the result is [102,103] and [105,106,107].
            List<List<long>> notasSaltadasDetectadas = new List<List<long>>();
            notasSaltadasDetectadas.Add(new List<long>());
            for (long numeroNota = numeroNotaInicioLoteAnalise; numeroNota <= numeroNotaFimLoteAnalise; numeroNota++)
            {
                if (notasNaoSaltadas.Contains(numeroNota))
                {
                    if (!Util.IsNullOrEmpty(notasSaltadasDetectadas[notasSaltadasDetectadas.Count - 1]))
                        notasSaltadasDetectadas.Add(new List<long>());

                    continue;
                }

                notasSaltadasDetectadas[notasSaltadasDetectadas.Count - 1].Add(numeroNota);
            }

            // The last number in the window is an existing note, so the final list is always an
            // empty one opened or left open by it. Removing it leaves only real gaps, or nothing
            // at all.
            if (Util.IsNullOrEmpty(notasSaltadasDetectadas[notasSaltadasDetectadas.Count - 1]))
                notasSaltadasDetectadas.RemoveAt(notasSaltadasDetectadas.Count - 1);

            // A larger run is only logged. Since the baseline still advances below, that run is
            // not examined again.
            int numeroNotasMaxParaIncluir = 10;


            foreach (List<long> loteNotaSalta in notasSaltadasDetectadas)
            {
                if (loteNotaSalta.Count > numeroNotasMaxParaIncluir)
                {
                    Util.GerarLog(TiposLog.ECFContingencia, String.Format("ATENÇÃO! Foi detectado um salto de numeração entre os números {0} e {1} (série {2}). Esse salto não será tratado pelo sistema pois ultrapassa o limite de {3} números saltados.", loteNotaSalta[0], loteNotaSalta[loteNotaSalta.Count - 1], Sistema.NumeroTerminal, numeroNotasMaxParaIncluir));
                    continue;
                }

                incluirNotasSaltoNumeracaoDetectado(loteNotaSalta);
            }

            // The baseline moves to the latest number whether or not every run was recorded.
            Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.NFCe_UltimoNumeroUtilizarDeterminarSaltosSerie, numeroNotaFimLoteAnalise, true);
        }

        /// <summary>
        /// Creates and saves one note record per missing number. Each is marked SaltoNumeracao,
        /// Descartado, not sent and not authorized, and uses its own number as
        /// NumeroIdentificacaoDocumento. The caller passes only numbers absent from the series.
        /// </summary>
        private static void incluirNotasSaltoNumeracaoDetectado(List<long> numeros)
        {
            foreach (long numeroNota in numeros)
            {
                Data.NFCe notaNFCe = new Data.NFCe();
                notaNFCe.Numero = numeroNota;
                notaNFCe.Serie = Sistema.NumeroTerminal.ToString();
                notaNFCe.SituacaoEnvioGeracao = SituacoesEnvioGeracaoNFCe.NaoEnviada;
                notaNFCe.SituacaoAutorizacaoGeracao = SituacoesAutorizacaoGeracaoNFCe.NaoAutorizada;
                notaNFCe.SituacaoEnvioCancelamento = SituacoesEnvioCancelamentoNFCe.NaoEnviada;
                notaNFCe.SituacaoAutorizacaoCancelamento = SituacoesAutorizacaoCancelamentoNFCe.NaoAutorizada;
                notaNFCe.TipoUtilizacaoNumero = TiposUtilizacaoNumeroNFCe.SaltoNumeracao;
                notaNFCe.ResultadoTratamentoNumero = ResultadosTratamentoNumeroNFCe.Descartado;
                notaNFCe.NumeroTerminalEmissor = Sistema.NumeroTerminal;
                notaNFCe.DataHoraCPUEncerramento = DateTime.Now;
                notaNFCe.NumeroIdentificacaoDocumento = notaNFCe.Numero;

                Util.GerarLog(TiposLog.ECFContingencia, String.Format("Incluindo a nota número {0} série {1} para ser tratada pelo sistema (salto de numeração detectado)", notaNFCe.Numero, notaNFCe.Serie));

                salvarNFCe(notaNFCe);
            }
        }
        
        /// <summary>
        /// Forces a contingency run, with a status message shown, when the last completed run is
        /// more than 2 hours old. A missing or unparsable date leaves DateTime.MinValue, which also
        /// triggers the run. Both the write and this parse use the current culture's separators.
        /// </summary>
        public static void VerificarNecessidadeTratamentoForcadoContingencias()
        {
            double minHorasGatilhoTratamento = 2;
            string dataHoraStr = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.NFCe_Contingencia_DataUltimoTratamento);
            DateTime dataHora = DateTime.MinValue;
            if (!Util.IsNullOrTrimEmpty(dataHoraStr))
            {
                DateTime.TryParseExact(dataHoraStr, "dd/MM/yyyy HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out dataHora);
            }
            
            if (DateTime.Now.Subtract(dataHora).TotalHours > minHorasGatilhoTratamento)
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Executando tratamento de contingências de NFC-e");
                // Forced runs still obey the 2-minute and 10-minute gates and the busy flags, so
                // this call can return without doing anything.
                ExecutarTratamentosPeriodicos(true);
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }
        }

        #region Métodos relacionados aos arquivos em contingência

        /// <summary>
        /// Runs at most hourly, with the timestamp set before the work. For each note in
        /// notasContingenciaOffline, the contingency folders are checked. Deferred files are
        /// brought back when due, and a note whose file is in none of the checked folders is marked
        /// rejected. The loop iterates a copy of the dictionary's values.
        /// </summary>
        private static void recuperarArquivosContingencia()
        {
            double minutosUltimaVerificacao = DateTime.Now.Subtract(dataHoraUltimaVerificacaoArquivosContingencia).TotalMinutes;
            if ((minutosUltimaVerificacao > 0) && (minutosUltimaVerificacao < 60))
                return;

            dataHoraUltimaVerificacaoArquivosContingencia = DateTime.Now;

            if (Util.IsNullOrEmpty(notasContingenciaOffline))
                return;

            foreach (DadosBasicosNFCe notaDadosBasicos in notasContingenciaOffline.Values.ToList())
            {
                bool atualizarComErroEnvioTransmissao = false;
                bool atualizarComErroEnvioCancelamento = false;                                

                bool existeArqGeracaoAguardandoEnvio, existeArqGeracaoEnvioAdiado, existeArqGeracaoReservadoEnvioPosterior;
                bool existeArqCancAguardandoEnvio, existeArqCancEnvioAdiado, existeArqCancReservadoEnvioPosterior;
                bool existeArqCancAguardandoAutorizacaoNota;

                verificarExistenciaArquivosContingenciaDiversasPastas(notaDadosBasicos, out existeArqGeracaoAguardandoEnvio, out existeArqCancAguardandoEnvio, out existeArqGeracaoEnvioAdiado, out existeArqCancEnvioAdiado, out existeArqGeracaoReservadoEnvioPosterior, out existeArqCancReservadoEnvioPosterior, out existeArqCancAguardandoAutorizacaoNota);

                // Acts only on an offline issuance with no file waiting for sending and none
                // reserved for later. A deferred file may be recovered; otherwise no file exists
                // at all and the note is marked with a transmission error.
                if (notaDadosBasicos.GeracaoEmContingenciaOffline
                    && !existeArqGeracaoAguardandoEnvio && !existeArqGeracaoReservadoEnvioPosterior)
                {
                    if (existeArqGeracaoEnvioAdiado)
                    {
                        bool podeRecuperar = false;
                        if (notaDadosBasicos.DataHoraProximaTentativaEnvioContingencia.HasValue)
                        {
                            // Recovery happens when the next attempt has passed or is more than 60
                            // minutes away. For example, an attempt due in 30 minutes keeps the
                            // file deferred, while one due in 90 minutes, or 5 minutes ago,
                            // recovers it.
                            double minutosTentativaEnvio = notaDadosBasicos.DataHoraProximaTentativaEnvioContingencia.Value.Subtract(DateTime.Now).TotalMinutes;
                            if ((minutosTentativaEnvio <= 0) || (minutosTentativaEnvio > 60))
                                podeRecuperar = true;
                        }
                        else
                            podeRecuperar = true;

                        if (podeRecuperar)
                            recuperarArquivosGeracaoContingenciaEnvioAdiado(notaDadosBasicos.ChaveAcesso);
                    }
                    else
                        atualizarComErroEnvioTransmissao = true;
                }

                // Same rule for offline cancellations, which also must not have a file waiting for
                // the note's authorization.
                if (notaDadosBasicos.CancelamentoEmContingenciaOffline
                    && !existeArqCancAguardandoEnvio && !existeArqCancReservadoEnvioPosterior && !existeArqCancAguardandoAutorizacaoNota)
                {
                    if (existeArqCancEnvioAdiado)
                    {
                        bool podeRecuperar = false;
                        if (notaDadosBasicos.DataHoraProximaTentativaEnvioContingencia.HasValue)
                        {
                            double minutosTentativaEnvio = notaDadosBasicos.DataHoraProximaTentativaEnvioContingencia.Value.Subtract(DateTime.Now).TotalMinutes;
                            if ((minutosTentativaEnvio <= 0) || (minutosTentativaEnvio > 60))
                                podeRecuperar = true;
                        }
                        else
                            podeRecuperar = true;

                        if (podeRecuperar)
                            recuperarArquivosCancelamentoContingenciaEnvioAdiado(notaDadosBasicos.Numero, notaDadosBasicos.Serie);
                    }
                    else
                        atualizarComErroEnvioCancelamento = true;
                }

                // When both files are missing, only the issuance error is saved on this pass. Both
                // branches overwrite DescricaoMotivoRejeicao and set the return code to 0.
                if (atualizarComErroEnvioTransmissao)
                {
                    Data.NFCe nota = DAO.RecuperarUnico<Data.NFCe>(notaDadosBasicos.Id);
                    nota.SituacaoEnvioGeracao = SituacoesEnvioGeracaoNFCe.Transmitida_ErroTransmissao;
                    nota.SituacaoAutorizacaoGeracao = SituacoesAutorizacaoGeracaoNFCe.RejeitadaSefaz;
                    nota.CodigoRetornoSefazGeracao = 0;
                    nota.DescricaoMotivoRejeicao = "O arquivo contendo os dados da emissão em contingência não foi encontrado!";
                    salvarNFCe(nota);
                }
                else if (atualizarComErroEnvioCancelamento)
                {
                    Data.NFCe nota = DAO.RecuperarUnico<Data.NFCe>(notaDadosBasicos.Id);
                    nota.SituacaoEnvioCancelamento = SituacoesEnvioCancelamentoNFCe.Transmitida_ErroTransmissao;
                    nota.SituacaoAutorizacaoCancelamento = SituacoesAutorizacaoCancelamentoNFCe.RejeitadaSefaz;
                    nota.CodigoRetornoSefazCancelamento = 0;
                    nota.DescricaoMotivoRejeicao = "O arquivo contendo os dados do cancelamento em contingência não foi encontrado!";
                    salvarNFCe(nota);
                }
            }
        }

        /// <summary>
        /// Checks the four folders in turn, each through verificarExistenciaArquivosContingencia
        /// with a different folder field.
        /// </summary>
        private static void verificarExistenciaArquivosContingenciaDiversasPastas(DadosBasicosNFCe notaDadosBasicos, out bool existeArqGeracaoAguardandoEnvio, out bool existeArqCancAguardandoEnvio, out bool existeArqGeracaoEnvioAdiado, out bool existeArqCancEnvioAdiado, out bool existeArqGeracaoReservadoEnvioPosterior, out bool existeArqCancReservadoEnvioPosterior, out bool existeArqCancAguardandoAutorizacaoNota)
        {
            verificarExistenciaArquivosContingenciaAguardandoEnvio(notaDadosBasicos, out existeArqGeracaoAguardandoEnvio, out existeArqCancAguardandoEnvio);
            verificarExistenciaArquivosContingenciaEnvioAdiado(notaDadosBasicos, out existeArqGeracaoEnvioAdiado, out existeArqCancEnvioAdiado);
            verificarExistenciaArquivoCancelamentoContingenciaAguardandoAutorizacaoNota(notaDadosBasicos, out existeArqCancAguardandoAutorizacaoNota);
            verificarExistenciaArquivosContingenciaReservadosParaEnvioPosterior(notaDadosBasicos, out existeArqGeracaoReservadoEnvioPosterior, out existeArqCancReservadoEnvioPosterior);
        }

        private static void verificarExistenciaArquivosContingenciaAguardandoEnvio(DadosBasicosNFCe notaDadosBasicos, out bool existeArqGeracao, out bool existeArquivoCanc)
        {
            verificarExistenciaArquivosContingencia(notaDadosBasicos, pastaArquivosContingenciaOfflineAguardandoEnvio, out existeArqGeracao, out existeArquivoCanc);
        }

        private static void verificarExistenciaArquivosContingenciaEnvioAdiado(DadosBasicosNFCe notaDadosBasicos, out bool existeArqGeracao, out bool existeArquivoCanc)
        {
            verificarExistenciaArquivosContingencia(notaDadosBasicos, pastaArquivosContingenciaOfflineEnvioAdiado, out existeArqGeracao, out existeArquivoCanc);
        }

        private static void verificarExistenciaArquivosContingenciaReservadosParaEnvioPosterior(DadosBasicosNFCe notaDadosBasicos, out bool existeArqGeracao, out bool existeArquivoCanc)
        {
            verificarExistenciaArquivosContingencia(notaDadosBasicos, pastaArquivosContingenciaOfflineReservadosEnvioPosterior, out existeArqGeracao, out existeArquivoCanc);
        }

        /// <summary>
        /// That folder holds only cancellation files, so the issuance result is discarded.
        /// </summary>
        private static void verificarExistenciaArquivoCancelamentoContingenciaAguardandoAutorizacaoNota(DadosBasicosNFCe notaDadosBasicos, out bool existeArquivoCanc)
        {
            bool geracaoNaoUtilizado;
            verificarExistenciaArquivosContingencia(notaDadosBasicos, pastaArquivosCancelamentoContingenciaOffline_AguardandoAutorizacaoNotas, out geracaoNaoUtilizado, out existeArquivoCanc);
        }
        #endregion
    }
}
