/*
 * Issues, queries, cancels and reprints electronic invoices for sales by exchanging XML with the
 * service reached through ComunicacaoPFSOA, and keeps process-wide data on invoices that are not
 * yet authorized. EmitirNotaFiscalEletronica checks the recipient and CFOPs, builds the request in
 * gerarXMLEmissaoNotaFiscalEletronica, sends it, reads the Identificacao reply into an NFModelo1,
 * writes the returned XML to every backup folder and links the invoice to the sale.
 * RealizarOperacaoNFe sends the smaller XML from GerarXmlOperacaoNFE, turns the reply into user
 * text and saves status changes. ExecutarTratamentosPeriodicos is throttled by static timestamps
 * and a busy flag, and reloads non-authorized invoices into static collections that the alert
 * methods read. All of this state is static, so every caller in the process shares one set of
 * alert data and one busy flag.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Security;
using System.Xml;
using NHibernate;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System.Linq;
using System.Globalization;
using Melnorel.RenlaZa.SAT;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe responsável pelo controle da emissão de notas fiscais eletrônicas
    /// </summary>
    public class NotaFiscalEletronica
    {
        /// <summary>
        /// Data e hora da última execução do método de tratamentos periódicos
        /// </summary>
        private static DateTime dataHoraUltimaExecucaoTratamentosPeriodicos = DateTime.MinValue;

        /// <summary>
        /// Data e hora da última falha na execução do método de tratamentos periódicos
        /// </summary>
        private static DateTime dataHoraFalhaExecucaoTratamentosPeriodicos = DateTime.MinValue;

        /// <summary>
        /// Lista com os ids das notas que não foram autorizadas pela Sefaz
        /// </summary>
        private static List<int> idsNotasNaoAutorizadas = null;

        /// <summary>
        /// Lista com os dados das notas que não foram autorizadas pela Sefaz
        /// </summary>
        private static Dictionary<int, DadosBasicosNFe> notasNaoAutorizadas = null;

        /// <summary>
        /// Boolean que identifica se já existe um controle de notas em execução
        /// </summary>
        private static bool executandoTratamentosPeriodicos = false;

        /// <summary>
        /// Retorna os ids das notas fiscais em situação de alerta
        /// </summary>
        /// <returns></returns>
        internal static List<int> ObterIDsNotasEmSituacaoAlerta()
        {
            // Returns a fresh copy rather than the static list, so callers can change it without
            // touching the alert state; with no tracked ids it returns an empty list, never null.
            List<int> listaIds = new List<int>();

            // idsNotasNaoAutorizadas stays null until AtualizaControleNotasNaoAutorizadas adds its
            // first id.
            if (!Util.IsNullOrEmpty(idsNotasNaoAutorizadas))
                listaIds.AddRange(idsNotasNaoAutorizadas);

            // Distinct and Sort give a deduplicated ascending list; for example tracked ids 9, 4,
            // 9 come back as 4, 9.
            listaIds = listaIds.Distinct().ToList();
            listaIds.Sort();

            return listaIds;
        }

        /// <summary>
        /// Realiza uma das seguintes operações em uma NF-e emitida: consultar status, cancelar ou danfe
        /// </summary>
        /// <param name="NFe">NF-e a ser operada</param>
        /// <param name="parametro">get, cancelar ou danfe</param>
        /// <param name="timeout">Indica o tempo de espera para o serviço na Sefaz</param>
        /// <returns></returns>
        /// <exception cref="ExpiradoException">Lançado quando o serviço da Sefaz ou do PFSOA está indisponível</exception>
        public static string RealizarOperacaoNFe(NFModelo1 NFe, string parametro, out bool erroRetorno, int timeout = 0)
        {
            // Every operation sends the same request, built only from the invoice number and
            // series; the operation itself travels as parametro in the service call below.
            string comando = GerarXmlOperacaoNFE(NFe.NumeroNf, NFe.NumeroSerie);

            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Log, "XML para realizar operação " + parametro + " no PFSOA: " + comando);

            // An excluir request is sent to the service as a cancellation; isExcluir remembers the
            // original request, so failure text says excluir and a success saves the invoice as
            // Deletada rather than Cancelada.
            bool isExcluir = false;
            if (parametro == "excluir")
            {
                parametro = "cancelar";
                isExcluir = true;
                Util.GerarLog(TiposLog.Log, "Excluindo nota que esta recusada");
            }

            // comando is reused: from here on it holds the service reply, and at the end it holds
            // the text returned to the caller.
            comando = ComunicacaoPFSOA.RealizarOperacaoNfe(comando, parametro, timeout);

            // An empty reply returns null with erroRetorno set, and no message is shown to the
            // user here.
            if (Util.IsNullOrEmpty(comando))
            {
                Util.GerarLog(TiposLog.Log, "Não retornou resultado da operação no PFSOA");
                erroRetorno = true;
                return null;
            }

            String status = null;
            String statusString = null;
            String codRetorno = null;
            String msgRetorno = null;
            String datProcessamento = null;
            String numProtocolo = null;
            String isEmailEnviado = null;
            String isCancelada = null;
            String numProtocoloCancelamento = null;
            // Used only in messages; the number is zero-padded to six digits, so 123 becomes
            // 000123.
            string NumeroNF = Util.ToInt32(NFe.NumeroNf).ToString("000000");

            try
            {
                XmlDocument doc = new XmlDocument();
                // A reply that is not well-formed XML throws here and is handled by the catch
                // below.
                doc.LoadXml(comando);

                // The second child node is checked because, in a reply that opens with an XML
                // declaration, that node is the root element; a root named Exception carries the
                // service error in its Message attribute.
                if (doc.ChildNodes[1].Name == "Exception")
                {
                    StringBuilder sbRetorno = new StringBuilder();
                    sbRetorno.AppendLine(doc.DocumentElement.Attributes["Message"].InnerText);

                    // The prefix depends on the operation; a parametro not listed here gets no
                    // prefix, only the Message text.
                    string prefixoRetorno = string.Empty;
                    if (parametro == "get")
                        prefixoRetorno = "Não foi possível consultar a NF-e.\r\n\r\nMotivo:\n";
                    else if (parametro == "cancelar")
                        prefixoRetorno = "Não foi possível " + (isExcluir ? "excluir" : "cancelar") + " a NF-e.\r\n\r\nMotivo:\n";
                    else if (parametro == "imprimir_danfe")
                        prefixoRetorno = "Não foi imprimir a NF-e.\r\n\r\nMotivo:\n";

                    // Errors reported by the service come back as text with erroRetorno true, so
                    // callers must check the flag and not only test for null.
                    erroRetorno = true;

                    return prefixoRetorno + sbRetorno.ToString();
                }

                // These elements are required: if any is missing under Nf, the access throws and
                // the catch shows the generic failure message.
                status = doc["Nf"]["Status"].InnerText;
                statusString = doc["Nf"]["Status_string"].InnerText;
                codRetorno = doc["Nf"]["Cod_retorno"].InnerText;
                msgRetorno = doc["Nf"]["Msg_retorno"].InnerText;
                datProcessamento = doc["Nf"]["Dat_processamento"].InnerText;
                numProtocolo = doc["Nf"]["Num_protocolo"].InnerText;
                isEmailEnviado = doc["Nf"]["Is_email_enviado"].InnerText;

                // Is_cancelada and Num_protocolo_cancelamento are optional; when absent the
                // variables stay null and the checks below treat them as not set.
                XmlNode nodeTemp = doc["Nf"].SelectSingleNode("Is_cancelada");
                if (nodeTemp != null)
                    isCancelada = nodeTemp.InnerText;

                nodeTemp = doc["Nf"].SelectSingleNode("Num_protocolo_cancelamento");
                if (nodeTemp != null)
                    numProtocoloCancelamento = nodeTemp.InnerText;
            }
            catch (Exception ex)
            {
                // Any parsing failure is logged together with the full reply, shown to the user as
                // a warning, and returned as null with erroRetorno true.
                String exDetails = Util.GetExceptionDetails(ex);

                Util.GerarLog(TiposLog.Log, "ERRO na NF-e (método " + parametro + "): " + exDetails);
                Util.GerarLog(TiposLog.Log, "XML retornado NF-e: " + comando);

                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Houve uma falha na operação com NF-e. Se o problema persistir, entre em contato com o suporte técnico.", TiposMensagem.Aviso);
                erroRetorno = true;
                return null;
            }

            // infosStatus collects the lines shared by all operations; each pair is listed when at
            // least one of its two values is non-blank.
            List<string> infosStatus = new List<string>();
            if (!Util.IsNullOrTrimEmpty(status) || !Util.IsNullOrTrimEmpty(statusString))
                infosStatus.Add(String.Format("Status: {0} - {1}", status, statusString));

            if (!Util.IsNullOrTrimEmpty(codRetorno) || !Util.IsNullOrTrimEmpty(msgRetorno))
                infosStatus.Add(String.Format("Retorno: {0} - {1}", codRetorno, msgRetorno));

            DateTime dataProcessamento;
            // Only a processing time in the exact yyyy-MM-dd HH:mm:ss form is shown, re-formatted
            // as dd/MM/yyyy HH:mm:ss; any other text silently drops this line.
            if (DateTime.TryParseExact(datProcessamento, "yyyy-MM-dd HH:mm:ss", null,
               DateTimeStyles.NoCurrentDateDefault, out dataProcessamento))
                infosStatus.Add("Processada em: " + dataProcessamento.ToString("dd/MM/yyyy HH:mm:ss"));

            if (!Util.IsNullOrTrimEmpty(numProtocolo))
                infosStatus.Add("Protocolo: " + numProtocolo);

            // The value -1 means the e-mail was sent; any other value, including empty, is
            // reported as pending.
            if (isEmailEnviado == "-1")
                infosStatus.Add("Status do envio do e-mail: enviado com sucesso");
            else
                infosStatus.Add("Status do envio do e-mail: pendente");

            // Each case replaces comando with user text; a parametro matching no case leaves the
            // raw reply in comando and returns it with erroRetorno false.
            switch (parametro)
            {
                case "consulta_status":
                case "get":
                    {
                        Util.GerarLog(TiposLog.Log, "Consultando status da nota fiscal no PFSOA");

                        StringBuilder sbRetorno = new StringBuilder();
                        sbRetorno.AppendLine("Veja o status de processamento da NF " + NumeroNF);

                        foreach (string info in infosStatus)
                            sbRetorno.AppendLine(info);

                        if (!Util.IsNullOrTrimEmpty(numProtocoloCancelamento))
                            sbRetorno.AppendLine("Protocolo cancelamento: " + numProtocoloCancelamento);

                        // The stored invoice is saved only when its status or situation actually
                        // changed, so a plain status query does not write to the database.
                        bool houveAlteracao = false;
                        // The status is copied only when the return code is non-negative and the
                        // status number is a defined StatusNfPfWin member; a number outside the
                        // enum leaves NFe.StatusPFWin unchanged.
                        if (Util.ToInt32(codRetorno) >= 0 &&
                            Enum.IsDefined(typeof(StatusNfPfWin), Util.ToInt32(status)))
                        {
                            StatusNfPfWin statusPfWin = (StatusNfPfWin)Util.ToInt32(status);
                            if (statusPfWin != NFe.StatusPFWin)
                            {
                                NFe.StatusPFWin = statusPfWin;
                                houveAlteracao = true;
                            }
                        }

                        // A cancellation done outside this terminal is picked up here: -1 in
                        // Is_cancelada marks the local record Cancelada.
                        if (isCancelada == "-1" && NFe.Situacao != SituacoesNotaFiscal.Cancelada)
                        {
                            NFe.Situacao = SituacoesNotaFiscal.Cancelada;
                            houveAlteracao = true;
                        }

                        if (houveAlteracao)
                            DAO.Salvar(NFe);

                        comando = sbRetorno.ToString();

                        Util.GerarLog(TiposLog.Log, comando);
                        break;
                    }
                case "cancelar":
                    {
                        Util.GerarLog(TiposLog.Log, "Cancelando ou excluindo nota fiscal PFSOA");

                        StringBuilder sbRetorno = new StringBuilder();
                        sbRetorno.AppendLine(String.Format("Atenção! NF {0} cancelada com sucesso", NumeroNF));

                        foreach (string info in infosStatus)
                            sbRetorno.AppendLine(info);

                        if (!Util.IsNullOrTrimEmpty(numProtocoloCancelamento))
                            sbRetorno.AppendLine("Protocolo cancelamento: " + numProtocoloCancelamento);

                        // Once the service accepted the request with a non-negative return code,
                        // the situation is set and saved.
                        if (Util.ToInt32(codRetorno) >= 0)
                        {
                            NFe.Situacao = (isExcluir ? SituacoesNotaFiscal.Deletada : SituacoesNotaFiscal.Cancelada);
                            DAO.Salvar(NFe);
                        }

                        comando = sbRetorno.ToString();
                        break;
                    }
                case "imprimir_danfe":
                    {
                        Util.GerarLog(TiposLog.Log, "Solicitação de impressão para PFSOA");

                        StringBuilder sbRetorno = new StringBuilder();
                        // A reprint only reports that the request was sent and lists the status
                        // lines; no local data is changed.
                        sbRetorno.AppendLine(String.Format("Solicitação de reimpressão enviada para NF {0}", NumeroNF));

                        foreach (string info in infosStatus)
                            sbRetorno.AppendLine(info);

                        comando = sbRetorno.ToString();
                        break;
                    }
            }

            // Reaching this point means the reply parsed and its root was not Exception.
            erroRetorno = false;
            Util.GerarLog(TiposLog.Log, "Saindo do método de executar operações no PFSOA");
            return comando;
        }

        /// <summary>
        /// Faz o backup do XML da NF-e
        /// </summary>
        /// <param name="nf"></param>
        /// <returns></returns>
        private static string FazerBackupXMLNFe(NFModelo1 nf)
        {
            // A blank XML returns an empty string at once, so no folder is created.
            if (Util.IsNullOrTrimEmpty(nf.XML))
                return String.Empty;

            bool backupOK = true;
            // The file name is the access key, so saving the same invoice again overwrites its
            // earlier file in that folder.
            string nomeArquivo = (nf.ChaveAcessoNFe + ".xml");
            // Folders are grouped by the authentication date, falling back to the current time
            // when the invoice has none.
            DateTime dataEmissao = (nf.DataHoraAutenticacao.HasValue ? nf.DataHoraAutenticacao.Value : DateTime.Now);
            string diretorioDia = Util.ObterCaminhoDiretorioAnoMesDia(dataEmissao);
            string diretorio = "";
            string caminhoCompletoArquivo = String.Empty;

            // The XML is written under every configured backup root; an invoice whose StatusPFWin
            // is not Autorizada goes into a RECUSADAS subfolder, giving root, day path, RECUSADAS,
            // then the key-named file.
            foreach (string diretorioBase in DocumentoFiscal.ObterDiretoriosParaBackup(TiposDocumentoFiscal.NFe))
            {
                if (nf.StatusPFWin != StatusNfPfWin.Autorizada)
                    diretorio = Path.Combine(diretorioBase, diretorioDia, "RECUSADAS");
                else
                    diretorio = Path.Combine(diretorioBase, diretorioDia);
                try
                {
                    if (!Directory.Exists(diretorio))
                        Directory.CreateDirectory(diretorio);

                    // From here diretorio holds the full file path; it is rebuilt from
                    // diretorioBase on the next pass, so the reuse stays within this iteration.
                    diretorio = Path.Combine(diretorio, nomeArquivo);

                    File.WriteAllText(diretorio, nf.XML, Encoding.UTF8);

                    // Only the first successful path is kept as the return value; files under
                    // later roots are copies.
                    if (Util.IsNullOrTrimEmpty(caminhoCompletoArquivo))
                        caminhoCompletoArquivo = diretorio;
                }
                catch (Exception ex)
                {
                    string msg = String.Format("ERRO ao tentar fazer o backup do arquivo referente a esta NF-e (Chave Acesso={0}): {1}", nf.ChaveAcessoNFe, Util.GetExceptionDetails(ex));
                    if (CacheDados.ExecutandoAplicativoPOSWiFi)
                        CacheDados.gravaLogSmartPos("SmartPOS/FinalizarOperacao/EmitirNotaFiscalEletronica: ERRO ao tentar fazer o backup do arquivo referente a esta NF-e (Chave Acesso=" + nf.ChaveAcessoNFe + "): " + Util.GetExceptionDetails(ex));
                    else
                        Util.GerarLog(TiposLog.Log, msg);
                    // A failing root is logged and skipped so the remaining roots are still
                    // written; backupOK drives a single warning after the loop.
                    backupOK = false;
                    continue;
                }
            }

            // One summary per call, not one per failed root: logged when
            // CacheDados.ExecutandoAplicativoPOSWiFi is set, shown as a dialog otherwise.
            if (!backupOK)
            {
                if (CacheDados.ExecutandoAplicativoPOSWiFi)
                    CacheDados.gravaLogSmartPos("SmartPOS/FinalizarOperacao/EmitirNotaFiscalEletronica: Houve um erro ao tentar fazer o backup dos arquivos referentes a esta NF-e");
                else
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                    "ATENÇÃO! Houve um erro ao tentar fazer o backup dos arquivos referentes a esta NF-e!\r\n\r\nEntre em contato com o suporte técnico!", TiposMensagem.Aviso);
            }

            // Returns an empty string when every root failed or no root was configured.
            return caminhoCompletoArquivo;
        }

        /// <summary>
        /// Se for detectado que passaram pelo menos dois minutos desde a última execução, executa os tratamentos relacionados com notas fiscais eletrônicas.
        /// No momento, somente entra no tratamento da verificação do status de todas as notas não autorizadas (motivo de contingência).
        /// </summary>
        public static void ExecutarTratamentosPeriodicos()
        {
            // Calls within two minutes of the last completed run return at once; the
            // greater-than-zero test lets a run through when the clock is behind the stored time.
            // On the first call the stored time is DateTime.MinValue, so the gap is huge and the
            // run goes ahead.
            double minutosUltimaExecucao = DateTime.Now.Subtract(dataHoraUltimaExecucaoTratamentosPeriodicos).TotalMinutes;
            if (minutosUltimaExecucao > 0 && minutosUltimaExecucao < 2)
                return;

            // Same pattern with a ten-minute pause counted from the time held in
            // dataHoraFalhaExecucaoTratamentosPeriodicos.
            double minutosUltimaFalha = DateTime.Now.Subtract(dataHoraFalhaExecucaoTratamentosPeriodicos).TotalMinutes;
            if (minutosUltimaFalha > 0 && minutosUltimaFalha < 10)
            {
                Util.GerarLog(TiposLog.Log, "Tratamento de NF-e's não autorizadas abortado pois ocorreu erro há menos de 10 minutos");
                return;
            }

            // The busy flag keeps a second caller from starting while a run is marked as in
            // progress.
            if (executandoTratamentosPeriodicos)
            {
                Util.GerarLog(TiposLog.Log, "Abortando tratamento de NF-e's, pois já existe um tratamento em execução");
                return;
            }

            // If the query below throws, execution never reaches the reset at the end;
            // InformarErroTratamentosPeriodicos is the member that clears the flag in that case.
            executandoTratamentosPeriodicos = true;

            List<NFe> notas = recuperarNotasNaoAutorizadas();

            // Finding no pending invoices drops the dictionary, which switches off the alert
            // reported by VerificaExistenciaSituacaoAlerta and ObterMensagemAlertaNotas, and the
            // id list returned by ObterIDsNotasEmSituacaoAlerta.
            if (Util.IsNullOrEmpty(notas))
            {
                Util.GerarLog(TiposLog.Log, "Não existem notas não autorizadas");
                notasNaoAutorizadas = null;
                idsNotasNaoAutorizadas = null;
            }
            else
            {
                Util.GerarLog(TiposLog.Log, "Qtd notas não autorizadas: " + notas.Count);

                // Otherwise the static collections are merged with the current query result.
                AtualizaControleNotasNaoAutorizadas(notas);
            }

            executandoTratamentosPeriodicos = false;
            // The two-minute window counts from the end of a completed run, not from its start.
            dataHoraUltimaExecucaoTratamentosPeriodicos = DateTime.Now;
        }

        /// <summary>
        /// Busca a lista de notas não autorizadas para fazer o controle de situação de alerta
        /// </summary>
        /// <param name="existemNotasNaoAutorizadas">Indica se existem notas não autorizadas a serem tratadas</param>
        public static void VerificaExistenciaSituacaoAlerta(out bool existemNotasNaoAutorizadas)
        {
            // The alert depends only on the dictionary holding entries; the id list is not
            // consulted.
            existemNotasNaoAutorizadas = !Util.IsNullOrEmpty(notasNaoAutorizadas);
        }

        /// <summary>
        /// Retorna a mensagem de alerta das notas em situação de alerta
        /// </summary>
        /// <returns></returns>
        public static string ObterMensagemAlertaNotas()
        {
            // Returns the fixed warning when VerificaExistenciaSituacaoAlerta reports pending
            // invoices and an empty string otherwise, so callers can test for empty to hide the
            // alert.
            bool existemNotasNaoAutorizadas = false;
            NotaFiscalEletronica.VerificaExistenciaSituacaoAlerta(out existemNotasNaoAutorizadas);
            if (existemNotasNaoAutorizadas)
            {
                return
                    "ATENÇÃO: Existem notas fiscais eletrônicas (NF-e) não autorizadas pela Sefaz!\r\n" +
                    "Pressione Ctrl+F1 para regularizar os documentos e evitar penalidades e multas!";
            }
            return string.Empty;
        }

        /// <summary>
        /// Seta falso na variável que indica execução de tratamentos periódicos
        /// </summary>
        public static void InformarErroTratamentosPeriodicos()
        {
            // Only the busy flag is cleared; the timestamps are untouched, so the next
            // ExecutarTratamentosPeriodicos call runs unless the two-minute window of an earlier
            // completed run still applies.
            executandoTratamentosPeriodicos = false;
        }

        /// <summary>
        /// Atualiza o controle das notas não autorizadas
        /// </summary>
        private static void AtualizaControleNotasNaoAutorizadas(List<NFe> notas)
        {
            // Both collections are created lazily on the first invoice, so an empty list leaves
            // them as they were.
            foreach (NFe nota in notas)
            {
                if (Util.IsNullOrEmpty(notasNaoAutorizadas))
                    notasNaoAutorizadas = new Dictionary<int, DadosBasicosNFe>();

                // An invoice already tracked has its snapshot refreshed in place and a new id gets
                // a new DadosBasicosNFe; entries are only added or refreshed here, and the whole
                // dictionary is dropped in ExecutarTratamentosPeriodicos when the query returns
                // nothing.
                if (notasNaoAutorizadas.ContainsKey(nota.Id))
                    notasNaoAutorizadas[nota.Id].AtualizarDados(nota);
                else
                    notasNaoAutorizadas.Add(nota.Id, new DadosBasicosNFe(nota));

                if (Util.IsNullOrEmpty(idsNotasNaoAutorizadas))
                    idsNotasNaoAutorizadas = new List<int>();

                // The Contains check keeps the id list free of duplicates across repeated runs.
                if (!idsNotasNaoAutorizadas.Contains(nota.Id))
                    idsNotasNaoAutorizadas.Add(nota.Id);
            }
        }

        /// <summary>
        /// Recupera as notas não autorizadas
        /// </summary>
        /// <returns></returns>
        private static List<NFe> recuperarNotasNaoAutorizadas()
        {
            // Enum values are cast to short to match the numeric mapped properties
            // StatusPFWinNumerico and SituacaoNumerica used in the criteria.
            short codStatusAutorizada = (short)StatusNfPfWin.Autorizada;
            short codStatusExcluida = (short)SituacoesNotaFiscal.Deletada;
            short codStatusCancelada = (short)SituacoesNotaFiscal.Cancelada;

            // Inner join from the NFe record to its NotaFiscal, so rows without one are not
            // returned; kept are rows whose status is not Autorizada and whose situation is
            // neither Deletada nor Cancelada, highest id first.
            ICriteria consulta = Sistema.Sessao.CreateCriteria(typeof(NFe), "e")
                .CreateAlias("NotaFiscal", "n", NHibernate.SqlCommand.JoinType.InnerJoin)

                .Add(Restrictions.Not(Restrictions.Eq("n.StatusPFWinNumerico", codStatusAutorizada)))
                .Add(Restrictions.Not(Restrictions.Eq("n.SituacaoNumerica", codStatusExcluida)))
                .Add(Restrictions.Not(Restrictions.Eq("n.SituacaoNumerica", codStatusCancelada)))

                .AddOrder(Order.Desc("e.Id"));

            List<NFe> notas = consulta.List<NFe>().ToList();

            return notas;
        }

        /// <summary>
        /// Monta o XML para emissão de uma nota fiscal eletrônica
        /// </summary>
        /// <param name="vendaEfetuada"></param>
        /// <param name="cfopEspecial"></param>
        /// <param name="cfopNf"></param>
        /// <param name="dadosAdicionais"></param>
        /// <returns></returns>
        private static string gerarXMLEmissaoNotaFiscalEletronica(Data.Venda vendaEfetuada, string cfopEspecial, ref int cfopNf, string dadosAdicionais)
        {
            // incluirUltimoDocumento decides whether the request names the fiscal document already
            // issued for the sale; it is also passed to Fiscal.ObterCFOPItemVenda for every item.
            bool incluirUltimoDocumento = false;

            // When CacheDados.NFVendaPDVCFeSAT is set the reference is left out entirely;
            // EmitirNotaFiscalEletronica clears that flag after each completed emission.
            if (!CacheDados.NFVendaPDVCFeSAT)
            {
                // Because && binds tighter than ||, an NFCe counts only when
                // NFCe.PermiteAcobertarNFCe is set, while CFeSAT and CupomFiscal always count.
                incluirUltimoDocumento = (vendaEfetuada.TipoDocumentoFiscal == TiposDocumentoFiscal.CFeSAT || vendaEfetuada.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscal)
                    || vendaEfetuada.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe && NFCe.PermiteAcobertarNFCe;
            }

            // The request is assembled as text line by line; element values are concatenated as
            // they are, so any formatting they need must happen before they are appended.
            StringBuilder arquivo = new StringBuilder();
            arquivo.AppendLine("<?xml version='1.0' encoding='utf-8'?>");
            arquivo.AppendLine("<Nf tipo='tags' versao='1.0'>");

            //ULTIMO DOCUMENTO
            if (vendaEfetuada.Id > 0)
            {
                // The Ecf_Consumidor block is written only for a sale that already has a database
                // id; it always carries company, terminal, sale id and cash movement date, and
                // optionally the earlier document.
                arquivo.AppendLine("   <Ecf_Consumidor>");
                arquivo.AppendLine("       <Empresa_id>" + Sistema.IdEmpresa + "</Empresa_id>");
                arquivo.AppendLine("       <Pdv_ID>" + Sistema.NumeroTerminal + "</Pdv_ID>");
                arquivo.AppendLine("       <CFWin_ID>" + vendaEfetuada.Id + "</CFWin_ID>");

                arquivo.AppendLine("       <Data_Movimento>" + Sistema.UltimoCaixa.DataMovimento.ToString("yyyy-MM-dd") + "</Data_Movimento>");

                if (incluirUltimoDocumento)
                {
                    string modelo = null,
                        chaveAcesso = null,
                        ecf = null,
                        coo = null;

                    // Each document type supplies either an access key or, for CupomFiscal, an ECF
                    // number and COO; a document missing those values leaves them null and nothing
                    // more is written.
                    if (vendaEfetuada.TipoDocumentoFiscal == TiposDocumentoFiscal.CFeSAT)
                    {
                        Data.CFeSAT cfeSat = vendaEfetuada.DocumentoFiscal as Data.CFeSAT;
                        if (cfeSat != null && !Util.IsNullOrTrimEmpty(cfeSat.ChaveAcessoVenda))
                        {
                            modelo = "59";
                            chaveAcesso = cfeSat.ChaveAcessoVenda;
                        }
                    }
                    else if (vendaEfetuada.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe)
                    {
                        Data.NFCe nFCe = vendaEfetuada.DocumentoFiscal as Data.NFCe;
                        if (nFCe != null && !Util.IsNullOrTrimEmpty(nFCe.ChaveAcesso))
                        {
                            modelo = "65";
                            chaveAcesso = nFCe.ChaveAcesso;
                        }
                    }
                    else if (vendaEfetuada.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscal)
                    {
                        Data.CupomFiscal cfModelo2 = vendaEfetuada.DocumentoFiscal as Data.CupomFiscal;
                        if (cfModelo2 != null && cfModelo2.ContadorOrdemOperacao > 0)
                        {
                            modelo = "2D";
                            // The ECF number is padded to three digits and the COO to six, so ECF
                            // 4 and COO 1234 give 004 and 001234; a missing ECF writes 000.
                            ecf = (cfModelo2.ECF != null ? cfModelo2.ECF.NumeroECF.ToString("000") : "000");
                            coo = cfModelo2.ContadorOrdemOperacao.ToString("000000");
                        }
                    }

                    // An access key takes precedence over the ECF and COO pair; only one document
                    // type fills them, so the branches do not overlap.
                    if (chaveAcesso != null)
                    {
                        // Spaces are removed and, if the key is still longer than 44 characters,
                        // only the last 44 are kept: a 47-character key keeps characters 3 through
                        // 46.
                        chaveAcesso = chaveAcesso.Replace(" ", "");
                        if (chaveAcesso.Length > 44)
                            chaveAcesso = chaveAcesso.Substring(chaveAcesso.Length - 44, 44);

                        arquivo.AppendLine(String.Format("       <Modelo>{0}</Modelo>", modelo));
                        arquivo.AppendLine(String.Format("       <Chave_Acesso>{0}</Chave_Acesso>", chaveAcesso));
                    }
                    else if (coo != null)
                    {
                        arquivo.AppendLine(String.Format("       <Modelo>{0}</Modelo>", modelo));
                        arquivo.AppendLine(String.Format("       <Num_ECF>{0}</Num_ECF>", ecf));
                        arquivo.AppendLine(String.Format("       <Num_COO>{0}</Num_COO>", coo));

                    }
                }

                arquivo.AppendLine("   </Ecf_Consumidor>");
            }
            //ULTIMO DOCUMENTO

            // IDENTIFICACAO
            arquivo.AppendLine("   <Identificacao>");
            arquivo.AppendLine("       <Empresa_id>" + Sistema.IdEmpresa + "</Empresa_id>");
            // The emission date is the local machine's current date, not the server time read in
            // EmitirNotaFiscalEletronica.
            arquivo.AppendLine("       <Dat_emissao>" + DateTime.Today.ToString("yyyy-MM-dd") + "</Dat_emissao>");
            // contemPrazo drives the Dat_vencimento element, Forma_pagamento 2 instead of 1, and
            // the signature block in the additional data.
            bool contemPrazo = PDV.ContemPagamentoNotaPrazo(vendaEfetuada.Pagamentos.ToList());

            #region TROCA
            if (contemPrazo)
            {
                // Gravar Data Hora Fechamento com a data do pagamento
                DateTime dataFechamentoPix = DateTime.MinValue;
                // Only the first NotaPrazo payment sets the base date; the break ignores any later
                // ones.
                foreach (Data.Pagamento pgto in vendaEfetuada.Pagamentos)
                {
                    if (pgto.FormaPagamento.Classe == ClassesFormaPagamento.NotaPrazo)
                    {
                        dataFechamentoPix = pgto.DetalhePgtoNotaPrazo.Requisicao.DataFechamento;
                        break;
                    }
                }

                // With no closing date found the base stays DateTime.MinValue and no
                // Dat_vencimento element is written.
                if (dataFechamentoPix > DateTime.MinValue)
                {
                    // Registered non-preferential clients add their configured interval in days
                    // and everyone else gets 0, so the due date equals the closing day; an
                    // interval of 30 gives a due date 30 days after the closing day.
                    int intervalo = 0;
                    if (vendaEfetuada.Cliente != null && vendaEfetuada.Cliente.Id > 0 && !((Data.Cliente)vendaEfetuada.Cliente).ValidarClientePreferencialConsumidor())
                        intervalo = Util.ToInt32(vendaEfetuada.Cliente.LerParametro(6));

                    DateTime dataVencimentoPix = dataFechamentoPix.AddDays(intervalo);
                    arquivo.AppendLine("       <Dat_vencimento>" + dataVencimentoPix.ToString("yyyy-MM-dd") + "</Dat_vencimento>");
                }
            }

            #endregion

            // Pdv_id uses the PDV of the sale's cash register, while Ecf_Consumidor uses
            // Sistema.NumeroTerminal.
            arquivo.AppendLine("       <Pdv_id>" + vendaEfetuada.Caixa.PDV.Id + "</Pdv_id>");

            string NaturezaOperacao = "";
            // A loss or own-consumption operation uses its configured nature id; otherwise sales
            // already covered by a cupom, CF-e SAT or NFC-e use 2 and all others use 1.
            if (PDV.RegistrandoOperacaoPerdaOuConsumoProprio)
                NaturezaOperacao = Sistema.IDNaturezaOperacaoPerdaOuConsumoProprio.ToString();
            else
                NaturezaOperacao = (vendaEfetuada.TipoDocumentoFiscal == TiposDocumentoFiscal.CupomFiscal
                    || vendaEfetuada.TipoDocumentoFiscal == TiposDocumentoFiscal.CFeSAT
                    || vendaEfetuada.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe) ? "2" : "1";
            
            arquivo.AppendLine("       <Natureza_operacao_id>" + NaturezaOperacao + "</Natureza_operacao_id>");

            // Tipo is S by default and E only when cfopEspecial starts with 1, 2 or 3; it uses the
            // caller's value, before the default CFOPs 5927 or 5922 are chosen further down.
            bool entrada = true;
            if (!Util.IsNullOrTrimEmpty(cfopEspecial))
            {
                if (cfopEspecial.StartsWith("1") || cfopEspecial.StartsWith("2") || cfopEspecial.StartsWith("3"))
                    entrada = false;
            }
            arquivo.AppendLine(string.Format("       <Tipo>{0}</Tipo>", (entrada ? "S" : "E")));
            arquivo.AppendLine("       <Forma_pagamento>" + (contemPrazo ? "2" : "1") + "</Forma_pagamento>");
            arquivo.AppendLine("       <Modelo>55</Modelo>");
            arquivo.AppendLine("       <IndPres>" + vendaEfetuada.IndicadorPresencaNumerico + "</IndPres>");
            // IndIntermed here and the InfIntermed block after the payments are written under the
            // same NFCe.NT2020006Ativa switch.
            if (NFCe.NT2020006Ativa)
            {
                arquivo.AppendLine("       <IndIntermed>" + (vendaEfetuada.IndicadorIntermediador ? "1" : "0") + "</IndIntermed>");
            }
            arquivo.AppendLine("   </Identificacao>");
            // IDENTIFICACAO

            //DESTINATARIO
            string ufDestinatarioVenda = Fiscal.ObterUFClienteVenda(vendaEfetuada);
            // Three cases: a registered non-preferential client sends only its code, a
            // ClienteAvulso sends full name, document and address, and any other sale leaves
            // Destinatario empty.
            arquivo.AppendLine("   <Destinatario>");
            if (vendaEfetuada.Cliente != null && vendaEfetuada.Cliente.Id > 0 && !((Data.Cliente)vendaEfetuada.Cliente).ValidarClientePreferencialConsumidor())
            {
                arquivo.AppendLine("       <Codigo>" + vendaEfetuada.Cliente.Codigo + "</Codigo>");
            }
            else if (vendaEfetuada.ClienteAvulso != null)
            {
                // A blank walk-in name becomes the fixed AO CONSUMIDOR text; otherwise accents are
                // removed and the name is cut to 40 characters.
                if (Util.IsNullOrTrimEmpty(vendaEfetuada.ClienteAvulso.Nome))
                    arquivo.AppendLine("       <Nome>AO CONSUMIDOR</Nome>");
                else
                    arquivo.AppendLine("       <Nome>" + SecurityElement.Escape(Util.SubstringEx(Util.RemoverAcentos(vendaEfetuada.ClienteAvulso.Nome), 40)) + "</Nome>");
                // Only the digits of the CPF or CNPJ are sent, so dots, slashes and dashes typed
                // by the user are dropped.
                arquivo.AppendLine("       <Num_cpf_cnpj>" + Util.ObterApenasNumeros(vendaEfetuada.ClienteAvulso.NumeroCPFCNPJ) + "</Num_cpf_cnpj>");
                if (vendaEfetuada.ClienteAvulso.NumeroRGIE != null)
                {
                    // The RG or IE is trimmed and reduced to letters and digits before the
                    // document-type rules below.
                    string rg = Util.ObterApenasLetrasENumeros(vendaEfetuada.ClienteAvulso.NumeroRGIE.Trim());
                    if (!Util.IsNullOrTrimEmpty(rg))
                    {
                        // With a valid CNPJ the value is sent as IE unless it reads ISENTO in any
                        // case; with a valid CPF it is sent only when it starts with P and holds a
                        // digit, so P1234 is kept and 1234 dropped. An invalid document sends
                        // nothing.
                        if (Util.CNPJValido(vendaEfetuada.ClienteAvulso.NumeroCPFCNPJ))
                        {
                            if (rg.ToUpper() != "ISENTO")
                                arquivo.AppendLine("       <Num_rg_ie>" + Util.RemoverAcentos(rg) + "</Num_rg_ie>");
                        }
                        else if (Util.CPFValido(vendaEfetuada.ClienteAvulso.NumeroCPFCNPJ))
                        {
                            if (rg.ToUpper().StartsWith("P") && Util.ObterApenasNumeros(rg).Length > 0)
                                arquivo.AppendLine("       <Num_rg_ie>" + rg + "</Num_rg_ie>");
                        }
                    }
                }
                arquivo.AppendLine("       <IsContribuinte>" + (vendaEfetuada.ClienteAvulso.ContribuinteICMS ? 1 : 0) + "</IsContribuinte>");
                arquivo.AppendLine("       <Endereco>");
                arquivo.AppendLine("           <Logradouro>" + SecurityElement.Escape(Util.SubstringEx(Util.RemoverAcentos(vendaEfetuada.ClienteAvulso.Logradouro), 40)) + "</Logradouro>");

                string numeroDestinatario = Util.RemoverAcentos(vendaEfetuada.ClienteAvulso.Numero);
                // A blank number, or one ToInt32 reads as zero or less, becomes S/N; shorter
                // values are left-padded with zeros to three characters, so 7 becomes 007 and 12
                // becomes 012; longer values pass unchanged.
                if (Util.IsNullOrTrimEmpty(numeroDestinatario) || Util.ToInt32(numeroDestinatario) <= 0)
                    numeroDestinatario = "S/N";
                else if (numeroDestinatario.Length < 3)
                    numeroDestinatario = numeroDestinatario.PadLeft(3, '0');

                arquivo.AppendLine("           <Numero>" + SecurityElement.Escape(numeroDestinatario) + "</Numero>");
                // Complemento is optional and omitted when empty; Bairro, city id and CEP are
                // always written.
                if (!Util.IsNullOrEmpty(vendaEfetuada.ClienteAvulso.Complemento))
                    arquivo.AppendLine("           <Complemento>" + SecurityElement.Escape(Util.RemoverAcentos(vendaEfetuada.ClienteAvulso.Complemento)) + "</Complemento>");
                arquivo.AppendLine("           <Bairro>" + SecurityElement.Escape(Util.RemoverAcentos(vendaEfetuada.ClienteAvulso.Bairro)) + "</Bairro>");
                arquivo.AppendLine("           <Cidade_id>" + vendaEfetuada.ClienteAvulso.Cidade.Id + "</Cidade_id>");
                arquivo.AppendLine("           <CEP>" + vendaEfetuada.ClienteAvulso.CEP + "</CEP>");

                arquivo.AppendLine("           <Telefone>" + Util.ObterApenasNumeros(vendaEfetuada.ClienteAvulso.NumeroTelefone1) + "</Telefone>");
                arquivo.AppendLine("       </Endereco>");
                // A null e-mail is written as an empty Emails element.
                arquivo.AppendLine("       <Emails>" + SecurityElement.Escape(Util.RemoverAcentos(vendaEfetuada.ClienteAvulso.Email ?? string.Empty)) + "</Emails>");
            }
            arquivo.AppendLine("   </Destinatario>");
            //DESTINATARIO

            //TRANSPORTADOR

            arquivo.AppendLine("   <Transportador>");
            string freteConta = "2"; // Registrando sem frete como Frete por conta do destinatário/remetente (CIF)
            arquivo.AppendLine("       <Frete_por_conta>" + freteConta + "</Frete_por_conta>");
            arquivo.AppendLine("   </Transportador>");

            //ITENS
            arquivo.AppendLine("   <Items>");

            // The first active item's attendant becomes the one named in the additional-data text.
            Data.Funcionario funcionarioResponsavelMovimento = null;

            // Default special CFOPs apply only when the caller gave none: 5927 for loss or own
            // consumption, otherwise 5922 when DocumentoFiscal.VerificarNFeCFOP5922 approves the
            // sale. cfopEspecial is a by-value parameter, so the caller's variable is unaffected.
            if (Util.IsNullOrTrimEmpty(cfopEspecial))
            {
                if (PDV.RegistrandoOperacaoPerdaOuConsumoProprio)
                    cfopEspecial = "5927";
                else if (DocumentoFiscal.VerificarNFeCFOP5922(vendaEfetuada))
                    cfopEspecial = "5922";
            }

            foreach (var itemVenda in vendaEfetuada.Itens)
            {
                // Inactive items are left out of the invoice and cannot become the named
                // attendant.
                if (itemVenda.Situacao != SituacoesItemVenda.Ativo)
                    continue;

                if (funcionarioResponsavelMovimento == null)
                    funcionarioResponsavelMovimento = itemVenda.Atendente;

                arquivo.AppendLine("           <Item>");

                // A fuel item takes precedence over a product; an item with neither writes no
                // Tipo, Codigo or CT.
                if (itemVenda.Combustivel != null)
                {
                    arquivo.AppendLine("               <Tipo>C</Tipo>");
                    arquivo.AppendLine("               <Codigo>" + itemVenda.Combustivel.Id + "</Codigo>");
                    arquivo.AppendLine("               <CT>" + itemVenda.Combustivel.CT + "</CT>");
                }
                else if (itemVenda.Produto != null)
                {
                    arquivo.AppendLine("               <Tipo>P</Tipo>");
                    arquivo.AppendLine("               <Codigo>" + itemVenda.Produto.Id + "</Codigo>");
                    arquivo.AppendLine("               <CT>" + itemVenda.Produto.CT + "</CT>");

                }

                // Is_lubrificante is 1 only for a product whose level-1 group is marked
                // Lubrificante; fuel and items without a group send 0.
                if (itemVenda.Produto != null && itemVenda.Produto.ProdutoNivel1 != null)
                    arquivo.AppendLine("               <Is_lubrificante>" + (itemVenda.Produto.ProdutoNivel1.Lubrificante ? "1" : "0") + "</Is_lubrificante>");
                else
                    arquivo.AppendLine("               <Is_lubrificante>0</Is_lubrificante>");

                arquivo.AppendLine("               <Tipo_venda_id>1</Tipo_venda_id>");

                string cfop;
                // Without a special CFOP each item gets its own from Fiscal.ObterCFOPItemVenda,
                // told whether a recipient UF was found and whether an earlier document is
                // referenced; with one, every item shares it.
                if (Util.IsNullOrTrimEmpty(cfopEspecial))
                    cfop = Fiscal.ObterCFOPItemVenda(itemVenda, !Util.IsNullOrTrimEmpty(ufDestinatarioVenda), incluirUltimoDocumento, false, TiposDocumentoFiscal.NFe);
                else
                    cfop = cfopEspecial;

                arquivo.AppendLine("               <CFOP>" + cfop + "</CFOP>");

                // cfopNf hands the first written CFOP back to the caller through ref, and later
                // items do not change it; int.Parse throws if that CFOP is not numeric.
                if (cfopNf == 0)
                    cfopNf = int.Parse(cfop);

                // The unit price is derived from the item total, rounded to 3 decimals for fuel
                // and 2 otherwise: 50.00 over 12.345 litres gives 4.050, and 10.00 over 3 units
                // gives 3.33.
                int numCasasVal = (itemVenda.Combustivel != null && itemVenda.Combustivel.Id > 0 ? 3 : 2);
                double valorUnitario = Math.Round(itemVenda.ValorTotal / itemVenda.Quantidade, numCasasVal);

                arquivo.AppendLine("               <Qtde>" + itemVenda.Quantidade + "</Qtde>");
                arquivo.AppendLine("               <Prc_unitario>" + valorUnitario + "</Prc_unitario>");
                arquivo.AppendLine("               <Val_total>" + itemVenda.ValorTotal + "</Val_total>");
                arquivo.AppendLine("               <Per_icms>" + itemVenda.PercentualImposto + "</Per_icms>");
                arquivo.AppendLine("               <Per_reducao_icms>" + (itemVenda.Produto != null ? itemVenda.Produto.PercentualReducaoICMS.GetValueOrDefault() : 0) + "</Per_reducao_icms>");

                // Pump data is sent only for automation fills that have an id; Bomba is written
                // empty when the nozzle has no pump.
                if (itemVenda.AbastecimentoAutomacao != null && itemVenda.AbastecimentoAutomacao.Id > 0)
                {
                    arquivo.AppendLine("               <DadosAbastecimento>");
                    arquivo.AppendLine("                   <Bico>" + itemVenda.Bico.Id + "</Bico>");
                    arquivo.AppendLine("                   <Bomba>" + (itemVenda.Bico.Bomba != null && itemVenda.Bico.Bomba.Id > 0 ? itemVenda.Bico.Bomba.Id.ToString() : string.Empty) + "</Bomba>");
                    arquivo.AppendLine("                   <Tanque>" + itemVenda.Bico.Tanque.Id + "</Tanque>");
                    arquivo.AppendLine("                   <EncerranteInicial>" + itemVenda.AbastecimentoAutomacao.EncerranteInicial.ToString("0.000") + "</EncerranteInicial>");
                    arquivo.AppendLine("                   <EncerranteFinal>" + itemVenda.AbastecimentoAutomacao.EncerranteFinal.ToString("0.000") + "</EncerranteFinal>");
                    arquivo.AppendLine("               </DadosAbastecimento>");
                }

                arquivo.AppendLine("           </Item>");
            }


            arquivo.AppendLine("   </Items>");


            // One NfePagamento per payment, in the sale's order; ValorTroco is written for every
            // payment, card or not.
            arquivo.AppendLine("   <ListaNfePagamento>");

            foreach (Data.Pagamento p in vendaEfetuada.Pagamentos)
            {
                arquivo.AppendLine("       <NfePagamento>");
                // The payment type code comes from
                // Fiscal.ObterCodigoFormaPagamentoParaDocumentoFiscal and the amount is the
                // payment's Valor.
                arquivo.AppendLine("           <FormaPgtoId>" + ((int)Fiscal.ObterCodigoFormaPagamentoParaDocumentoFiscal(p)) + "</FormaPgtoId>");
                arquivo.AppendLine("           <Valor>" + p.Valor + "</Valor>");
                // Card details are added only for payments with a stored card detail record whose
                // id is above zero.
                if (p.DetalhePgtoCartao != null && p.DetalhePgtoCartao.Id > 0)
                {
                    string tipoIntCartao;
                    string cnpjCredenciadora;
                    string cnpjBenefici;
                    string codAutorizacaoCartao;
                    // Integration type, CNPJs and authorization code all come from this one Fiscal
                    // call.
                    Fiscal.ObterDadosPgtoCartaoParaDocumentoFiscal(TiposDocumentoFiscal.NFe, p, out tipoIntCartao, out cnpjBenefici, out cnpjCredenciadora, out codAutorizacaoCartao);
                    arquivo.AppendLine("           <TipoIntegracao>" + (tipoIntCartao ?? string.Empty) + "</TipoIntegracao>");

                    // Under NFCe.NT2023004V111Ativa the payment date is always added, and card
                    // company CNPJ, authorization, receiver CNPJ and terminal only for integration
                    // type 1; otherwise only authorization and card company CNPJ are written.
                    if (NFCe.NT2023004V111Ativa)
                    {
                        // DataPgto is the date on which this XML is built.
                        arquivo.AppendLine("           <DataPgto>" + DateTime.Now.ToString("yyyy-MM-dd") + "</DataPgto>");

                        if (tipoIntCartao == "1")
                        {
                            var pgtoTEF = Pagamento.IsPgtoRealizadoTEF(p);
                            // Terminal id and authorization come from QrBeltaro, given whether the
                            // payment went through TEF and the sale's ids.
                            var (idTermPgt, autorizacao) = QrBeltaro.ObterTerminalEAutorizacao(pgtoTEF
                                                                                ,vendaEfetuada.Id
                                                                                ,vendaEfetuada.IdSmartPos);

                            //3.10.2 CNPJCredenciadora: CNPJ do estabelecimento credenciador (somente se meio de pagamento for Crédito ou Débito)
                            if (Cartao.ValidarCNPJCredenciadora(ref cnpjCredenciadora))
                            {
                                // ValidarCNPJCredenciadora receives the CNPJ by ref, so the value
                                // written is the one after that call; when validation fails the
                                // element is left out.
                                arquivo.AppendLine("           <CnpjCredenciadora>" + cnpjCredenciadora + "</CnpjCredenciadora>");
                            }

                            // Authorization fallback order: the QrBeltaro value, then the trimmed
                            // end-to-end id, then the card authorization code.
                            if (Util.IsNullOrEmpty(autorizacao))
                            {
                                if (!Util.IsNullOrEmpty(p.DetalhePgtoCartao.IdEndToEnd))
                                {
                                    autorizacao = p.DetalhePgtoCartao.IdEndToEnd?.Trim();
                                }
                                else 
                                { 
                                    autorizacao = codAutorizacaoCartao;
                                }

                            }
                            arquivo.AppendLine("           <Autorizacao>" + autorizacao + "</Autorizacao>");

                            //3.10.4.2.1 CNPJRecebPgto - CNPJ do estabelecimento que realizou a venda,
                            //caso não identificado anteriormente
                            arquivo.AppendLine("           <CnpjRecebPgto>" + Sistema.CNPJEmpresa + "</CnpjRecebPgto>");

                            //3.10.4.3.1 IdTermPgt" - Identificação do terminal ponto de venda utilizado no pagamento
                            arquivo.AppendLine("           <IdTermPgto>" + idTermPgt + "</IdTermPgto>");
                        }
                    }
                    else
                    {
                        // Without that rule set, a null authorization or CNPJ becomes an empty
                        // element instead of being omitted.
                        arquivo.AppendLine("           <Autorizacao>" + (codAutorizacaoCartao ?? string.Empty) + "</Autorizacao>");
                        arquivo.AppendLine("           <CnpjCredenciadora>" + (cnpjCredenciadora ?? string.Empty) + "</CnpjCredenciadora>");
                    }

                    // Bandeira do Cartão
                    string codigoBandeiraCartao = string.Empty;
                    // Card brand: the detail's own code wins, then the registered card's brand id;
                    // with neither the element is empty.
                    if (p.DetalhePgtoCartao.CodigoBandeira > 0)
                    {
                        codigoBandeiraCartao = p.DetalhePgtoCartao.CodigoBandeira.ToString();
                    }
                    else if (p.DetalhePgtoCartao.Cartao != null && p.DetalhePgtoCartao.Cartao.BandeiraCartaoId > 0)
                    {
                        codigoBandeiraCartao = p.DetalhePgtoCartao.Cartao.BandeiraCartaoId.ToString();
                    }
                    arquivo.AppendLine("           <BandeiraID>" + codigoBandeiraCartao + "</BandeiraID>");
                }
                arquivo.AppendLine("           <ValorTroco>" + p.ValorTroco + "</ValorTroco>");
                arquivo.AppendLine("       </NfePagamento>");
            }
            arquivo.AppendLine("   </ListaNfePagamento>");
            // InfIntermed also needs IndicadorIntermediador, matching the IndIntermed flag written
            // in Identificacao.
            if (NFCe.NT2020006Ativa)
            {
                if (vendaEfetuada.IndicadorIntermediador)
                {
                    arquivo.AppendLine("   <InfIntermed>");
                    arquivo.AppendLine("           <CNPJ>" + vendaEfetuada.CNPJIntermediador + "</CNPJ>");
                    arquivo.AppendLine("           <IdCadIntTran>" + vendaEfetuada.IdEmpresaNoIntermediador + "</IdCadIntTran>");
                    arquivo.AppendLine("   </InfIntermed>");
                }
            }

            #region Dados adicionais fixos
            //MD5
            StringBuilder str_Dados_Adicionais = new StringBuilder();
            // The additional data is one string whose segments end with a carriage return; the MD5
            // segment comes first and only when configured.
            if (!Util.IsNullOrTrimEmpty(Sistema.CodigoMD5ListaArquivosAutenticados))
                str_Dados_Adicionais.Append("MD5:" + Sistema.CodigoMD5ListaArquivosAutenticados);
            //PDV TURNO ATENDENTE
            str_Dados_Adicionais.Append(" PDV:" + vendaEfetuada.Caixa.PDV.Id);
            str_Dados_Adicionais.Append(" - TURNO:" + vendaEfetuada.Caixa.Turno);
            if (funcionarioResponsavelMovimento != null)
                str_Dados_Adicionais.Append(" - ATENDENTE:" + funcionarioResponsavelMovimento.Codigo + "-" + Util.RemoverAcentos(Util.SubstringEx(funcionarioResponsavelMovimento.Nome, 25)));
            // The generation timestamp uses the local date and time, formatted dd-MM-yyyy and
            // HH:mm:ss.
            str_Dados_Adicionais.Append(" (gerado pelo PDV em " + DateTime.Now.ToString("dd-MM-yyyy") + " as " + DateTime.Now.ToString("HH:mm:ss") + Util.RemoverAcentos(")\r"));
            //PDV TURNO ATENDENTE

            //OPERADOR DE CAIXA
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ExibirOperadorCaixaNFeConsumidor) == "s")
            {
                // Shown only when the profile value is exactly a lowercase s; the operator is
                // reloaded from the database when the register has no responsible, again when code
                // or name is missing, and written only when both are present.
                Data.Funcionario operadorCaixa = vendaEfetuada.Caixa.ResponsavelAtual;
                if (operadorCaixa == null || operadorCaixa.Id <= 0)
                {
                    Data.Caixa caixaTemp = DAO.RecuperarUnico<Data.Caixa>(vendaEfetuada.Caixa.Id);
                    operadorCaixa = caixaTemp.ResponsavelAtual;
                }
                if (operadorCaixa != null && operadorCaixa.Id > 0 && (operadorCaixa.Codigo <= 0 || Util.IsNullOrTrimEmpty(operadorCaixa.Nome)))
                    operadorCaixa = DAO.RecuperarUnico<Data.Funcionario>(operadorCaixa.Id);
                if (operadorCaixa != null && operadorCaixa.Codigo > 0 && !Util.IsNullOrTrimEmpty(operadorCaixa.Nome))
                    str_Dados_Adicionais.Append("OPERADOR CAIXA:" + operadorCaixa.Codigo + "-" + Util.RemoverAcentos(Util.SubstringEx(operadorCaixa.Nome, 25)) + "\r");
            }
            //OPERADOR DE CAIXA

            if (vendaEfetuada.TipoVenda == TiposVenda.SemConsumidorIdentificadoComSubstIcms)
            {
                // Sales of TipoVenda SemConsumidorIdentificadoComSubstIcms add the SP decree text
                // only when CacheDados.UFRegistroCliente is SP; other sales name the covering
                // document, with an ECF taking precedence over CF-e SAT and NFC-e.
                if (CacheDados.UFRegistroCliente == "SP")
                    str_Dados_Adicionais.Append(Util.RemoverAcentos("Nota Fiscal emitida nos termos do decreto 61.720/2015 (SP)\r"));
            }
            else
            {
                if (vendaEfetuada.ECF != null && vendaEfetuada.ECF.Id > 0)
                {
                    // ECF and COO are padded to 3 and 6 digits, so ECF 2 and COO 45 read ECF:002
                    // COO:000045.
                    str_Dados_Adicionais.Append("Nota Fiscal acobertada pelo cupom fiscal ECF:" + vendaEfetuada.ECF.NumeroECF.ToString("000") + " COO:" + vendaEfetuada.NumeroCOO.ToString("000000") + Util.RemoverAcentos("\r"));
                }
                else if (vendaEfetuada.TipoDocumentoFiscal == TiposDocumentoFiscal.CFeSAT)
                    str_Dados_Adicionais.Append("Nota Fiscal acobertada pelo CF-e-SAT:" + vendaEfetuada.DocumentoFiscal.NumeroIdentificacaoDocumento.ToString("000000") + Util.RemoverAcentos("\r"));
                else if (vendaEfetuada.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe && NFCe.PermiteAcobertarNFCe)
                    str_Dados_Adicionais.Append("Nota Fiscal acobertada pela NFC-e:" + Sistema.PDV.Id.ToString("000") + "-" + vendaEfetuada.DocumentoFiscal.NumeroIdentificacaoDocumento.ToString("000000000") + Util.RemoverAcentos("\r"));
            }
            // Vehicle text is built from whichever parts are filled; a plate without letters or
            // digits, zero or negative KM or hour meter, and blank texts are skipped, so a sale
            // with only KM 1500 yields the segment KM: 1500.
            string placa = String.Empty;
            placa += (Util.IsNullOrTrimEmpty(Util.ObterApenasLetrasENumeros(vendaEfetuada.PlacaVeiculo)) ? "" : "PLACA: " + Util.RemoverAcentos(vendaEfetuada.PlacaVeiculo));
            placa += ((vendaEfetuada.Kilometragem <= 0) ? "" : " KM: " + vendaEfetuada.Kilometragem);
            placa += ((vendaEfetuada.Horimetro <= 0) ? "" : " HORIMETRO: " + vendaEfetuada.Horimetro);
            placa += (Util.IsNullOrTrimEmpty(vendaEfetuada.MarcaVeiculo) ? "" : " MARCA: " + Util.RemoverAcentos(vendaEfetuada.MarcaVeiculo));
            placa += (Util.IsNullOrTrimEmpty(vendaEfetuada.Motorista) ? "" : " USUARIO: " + Util.RemoverAcentos(vendaEfetuada.Motorista));
            placa += ((vendaEfetuada.Conveniado == null || vendaEfetuada.Conveniado.Id <= 0) ? "" : " CONV: " + Util.RemoverAcentos(vendaEfetuada.Conveniado.Nome));
            placa += (Util.IsNullOrTrimEmpty(vendaEfetuada.TextoConsumoMedioVeiculo) ? "" : " - " + Util.RemoverAcentos(vendaEfetuada.TextoConsumoMedioVeiculo));
            if (!Util.IsNullOrTrimEmpty(placa))
            {
                str_Dados_Adicionais.Append(placa + "\r");
            }

            // The signature block appears only for credit sales to a registered non-preferential
            // client: term description, the configured message split into 120-character lines, a
            // signature line and the client's name.
            if (contemPrazo && vendaEfetuada.Cliente != null && vendaEfetuada.Cliente.Id > 0 && !((Data.Cliente)vendaEfetuada.Cliente).ValidarClientePreferencialConsumidor())
            {
                if (vendaEfetuada.Cliente.Prazo != null && vendaEfetuada.Cliente.Prazo.Id > 0)
                    str_Dados_Adicionais.Append("TIPO PRAZO: " + Util.RemoverAcentos(vendaEfetuada.Cliente.Prazo.Descricao) + "\r");

                string padraoMensagemAssinatura = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PadraoNotaFiscalAVistaInformaAssinatura);
                if (!Util.IsNullOrTrimEmpty(padraoMensagemAssinatura))
                {
                    List<string> linhas = Util.DividirTextoEmLinhas(Util.RemoverAcentos(padraoMensagemAssinatura), 120);
                    foreach (string linha in linhas)
                        str_Dados_Adicionais.Append(linha + "\r");
                }

                str_Dados_Adicionais.Append("ASS: _____________________________________________________\r");
                str_Dados_Adicionais.Append("(" + Util.RemoverAcentos(vendaEfetuada.Cliente.Nome).Trim() + ")\r");
            }

            // Text typed by the user in EmitirNotaFiscalEletronica is appended last.
            if (!Util.IsNullOrTrimEmpty(dadosAdicionais))
                str_Dados_Adicionais.Append(dadosAdicionais + "\r");

            #endregion

            arquivo.AppendLine("       <Outras_informacoes>");
            // Accents are removed again from the whole text, covering segments appended without
            // it, such as the MD5 and the user's text.
            arquivo.AppendLine("           <Dados_adicionais>" + SecurityElement.Escape(Util.RemoverAcentos(str_Dados_Adicionais.ToString())) + "</Dados_adicionais>");
            arquivo.AppendLine("       </Outras_informacoes>");

            // Outras_informacoes sits inside Nf after the payment and intermediary blocks, so this
            // line closes the root.
            arquivo.AppendLine("   </Nf>");


            return (arquivo.ToString());
        }

        #region Operações NFe
        
        /// <summary>
        /// Gerar XML para operação no PFSOA
        /// </summary>
        /// <param name="numeroNFE">Numero da NF-e</param>
        /// <param name="numeroSerie">Numero da Série da NF-e</param>
        /// <returns>XML referente a operação</returns>
        public static string GerarXmlOperacaoNFE(string numeroNFE, string numeroSerie)
        {
            // Identifies an invoice by company, model 55, series and number; the operation to
            // perform is not part of this XML.
            StringBuilder arquivo = new StringBuilder();
            arquivo.AppendLine("<?xml version='1.0' encoding='utf-8'?>");
            arquivo.AppendLine("<Nf>");
            arquivo.AppendLine("   <Empresa_id>" + Sistema.IdEmpresa + "</Empresa_id>");
            arquivo.AppendLine("   <Modelo>55</Modelo>");
            arquivo.AppendLine("   <Num_serie>" + numeroSerie + "</Num_serie>");
            arquivo.AppendLine("   <Num_nf>" + numeroNFE + "</Num_nf>");
            arquivo.AppendLine("</Nf>");
            return arquivo.ToString();
        }

        #endregion

        #region Emissão de NF-e

        /// <summary>
        /// Verifica se os dados do cliente estão de acordo com o necessário para emissão de NFe
        /// </summary>
        /// <param name="cliente"></param>
        /// <returns></returns>
        public static bool ValidarDadosClienteEmissaoNFe(object cliente)
        {
            // Only Data.Cliente and ClienteAvulso are checked; any other object, including null,
            // passes as valid.
            if (cliente is Data.Cliente)
            {
                Data.Cliente rcliente = (Data.Cliente)cliente;
                // A registered client needs a main address with a city id.
                if (rcliente.EnderecoPrincipal == null || rcliente.EnderecoPrincipal.Cidade == null || rcliente.EnderecoPrincipal.Cidade.Id == 0)
                    return false;

                // The address's Cidade is replaced by the record loaded by id, which must have a
                // UF; the bairro must also be non-blank.
                rcliente.EnderecoPrincipal.Cidade = CidadePais.RecuperarCidadePorId(rcliente.EnderecoPrincipal.Cidade.Id);
                if (Util.IsNullOrEmpty(rcliente.EnderecoPrincipal.Cidade.UF))
                    return false;
                if (Util.IsNullOrTrimEmpty(rcliente.EnderecoPrincipal.Bairro))
                    return false;
            }
            else if (cliente is Data.ClienteAvulso)
            {
                Data.ClienteAvulso ravulso = (Data.ClienteAvulso)cliente;

                // Walk-in clients need name, street, bairro, a city with id above zero and a
                // positive CEP; e-mail is required except when
                // CacheDados.ExecutandoAplicativoPOSWiFi is set.
                if (Util.IsNullOrTrimEmpty(ravulso.Nome) || Util.IsNullOrEmpty(ravulso.Logradouro) || Util.IsNullOrEmpty(ravulso.Bairro) ||
                     ravulso.Cidade == null || ravulso.Cidade.Id <= 0 || ravulso.CEP <= 0 || (!CacheDados.ExecutandoAplicativoPOSWiFi && Util.IsNullOrTrimEmpty(ravulso.Email)))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Realiza a emissão de uma nota fiscal eletrônica a partir de uma venda.
        /// </summary>
        /// <param name="venda"></param>
        /// <returns>Retorna a nota fiscal eletrônica</returns>
        public static NFModelo1 EmitirNotaFiscalEletronica(Data.Venda venda)
        {
            // Shortcut with no special CFOP that links the invoice to the sale.
            return EmitirNotaFiscalEletronica(venda, null, true);
        }

        /// <summary>
        /// Realiza a emissão de uma nota fiscal eletrônica a partir de uma venda e o CFOP especial, se houver.
        /// </summary>
        /// <param name="venda">Venda a ser emitida a NF</param>
        /// <param name="cfopEspecial">CFOP a ser empregado. Preencher apenas quando necessitar gerar uma NF de retorno ou de remessa de conserto, por exemplo.</param>
        /// <param name="vincularNFAVenda">Indica se a NF deve ser vinculada à venda</param>
        /// <returns>Retorna a nota fiscal eletrônica</returns>
        public static NFModelo1 EmitirNotaFiscalEletronica(Data.Venda venda, string cfopEspecial, bool vincularNFAVenda)
        {
            string detalheValidacao;
            
            // Because && binds tighter than ||, validation runs for a non-preferential registered
            // client or for any walk-in client; the registered client is the one checked when both
            // exist.
            if (venda.Cliente != null && ((Data.Cliente)venda.Cliente).ValidarClientePreferencialConsumidor() == false || venda.ClienteAvulso != null)
            {
                object clienteDestinatario = null;
                if (venda.Cliente != null && ((Data.Cliente)venda.Cliente).ValidarClientePreferencialConsumidor() == false)
                    clienteDestinatario = venda.Cliente;
                else if (venda.ClienteAvulso != null)
                    clienteDestinatario = venda.ClienteAvulso;

                // On failure nothing is sent; the wording depends on whether a loss or
                // own-consumption operation is being registered, and it goes to the log when
                // CacheDados.ExecutandoAplicativoPOSWiFi is set or to a dialog otherwise.
                if (!ValidarDadosClienteEmissaoNFe(clienteDestinatario))
                {
                    if (CacheDados.ExecutandoAplicativoPOSWiFi)
                    {
                        if (PDV.RegistrandoOperacaoPerdaOuConsumoProprio)
                            CacheDados.gravaLogSmartPos("SmartPOS/FinalizarOperacao/EmitirNotaFiscalEletronica: Os dados da empresa não estão completamente preenchidos no cadastro. Não foi possível emitir a NF-e.");
                        else
                            CacheDados.gravaLogSmartPos("SmartPOS/FinalizarOperacao/EmitirNotaFiscalEletronica: Os dados do cliente não foram completamente preenchidos. Não foi possível emitir a NF-e.");

                    }
                    else
                    {
                        if (PDV.RegistrandoOperacaoPerdaOuConsumoProprio)
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Os dados da empresa não estão completamente preenchidos no cadastro. Não foi possível emitir a NF-e.", TiposMensagem.Erro);
                        else
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Os dados do cliente não foram completamente preenchidos. Não foi possível emitir a NF-e.", TiposMensagem.Erro);
                    }
                    return null;
                }
            }

            // Conflicting CFOPs among the items stop the emission with the detail text from
            // Fiscal.ValidarRegraCFOPsConflitantesNFe.
            if (!Fiscal.ValidarRegraCFOPsConflitantesNFe(venda, out detalheValidacao))
            {
                if (CacheDados.ExecutandoAplicativoPOSWiFi)
                    CacheDados.gravaLogSmartPos("SmartPOS/FinalizarOperacao/EmitirNotaFiscalEletronica: " + detalheValidacao);
                else
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(detalheValidacao, TiposMensagem.Erro);
                return null;
            }

            // When the profile reads S in any case, the user may type up to 500 characters of
            // additional data; a prompt with no returned value leaves it empty.
            string DadosAdicionais = string.Empty;
            //SolicitarEntradaDadoAlfanumerico
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.HabilitarPerguntaDadosAdicionaisEmitirNFe).ToUpper().Equals("S"))
            {
                Melnorel.RenlaZa.Data.Interfaces.RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoAlfanumerico("Dados Adicionais para a emissão da NF-e", "Informe os Dados Adicionais aqui", 0, 500, true, false, String.Empty, 8, false, false, string.Empty, true, TipoLetra.Normal);
                if (retorno.Resultado == Melnorel.RenlaZa.Data.Interfaces.TiposRetornoComunicacaoUsuario.ValorRetornado)
                    DadosAdicionais = retorno.Conteudo.ToString();
            }

            if (CacheDados.ExecutandoAplicativoPOSWiFi)
                CacheDados.gravaLogSmartPos("SmartPOS/FinalizarOperacao/EmitirNotaFiscalEletronica: Emitindo nota fiscal eletrônica");
            else
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Emitindo nota fiscal eletrônica");

            // Runs before the XML is built; both the request and the DataVencimento loop below
            // read the NotaPrazo requests' DataFechamento.
            Venda.RecuperarDataFechamentoNotaPrazoECartaFrete(venda);

            // The server's current time is recorded as AtualizacaoDataUltimaAPI, formatted
            // dd/MM/yyyy HH:mm:ss, before the request is sent.
            DateTime dataAtual = Sistema.ObterDataHoraAtualServidorFirebird();
            Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.AtualizacaoDataUltimaAPI, dataAtual.ToString("dd/MM/yyyy HH:mm:ss"));


            // Only local fields are filled before sending; number, series, key, status and XML
            // come from the reply.
            NFModelo1 nf = new NFModelo1();
            nf.EmpresaId = Sistema.IdEmpresa;
            nf.Valor = venda.ValorTotalLiquido;
            nf.NumeroPDV = Sistema.NumeroTerminal; // Número do terminal para compatibilidade com o convencional

            //CASO O CONSUMIDOR FINAL SEJA DIFERENTE DO CLIENTE PREFERENCIAL, UTILIZO OS DADOS DE ACORDO COM A TELA
            if (venda.Cliente != null && venda.Cliente.Id > 0 && ((Data.Cliente)venda.Cliente).ValidarClientePreferencialConsumidor() == false)
            {
                // The recipient's CPF or CNPJ keeps only digits, at most 14 of them; a registered
                // client needs an id above zero here, unlike in the validation above.
                nf.Cliente = (Data.Cliente)venda.Cliente;
                nf.CPF_CNPJ_Destinatario = Util.SubstringEx(Util.ObterApenasNumeros(nf.Cliente.NumeroCPFCNPJ ?? string.Empty), 14);
            }
            else if (venda.ClienteAvulso != null)
                nf.CPF_CNPJ_Destinatario = Util.SubstringEx(Util.ObterApenasNumeros(venda.ClienteAvulso.NumeroCPFCNPJ ?? string.Empty), 14);
            //CASO O CONSUMIDOR FINAL SEJA DIFERENTE DO CLIENTE PREFERENCIAL, UTILIZO OS DADOS DE ACORDO COM A TELA

            string strEcf = string.Empty;

            // Filled by gerarXMLEmissaoNotaFiscalEletronica with the first item's CFOP and later
            // copied to nf.CFOP; it stays 0 if the sale has no active item.
            int cfop = 0;

            strEcf = gerarXMLEmissaoNotaFiscalEletronica(venda, cfopEspecial, ref cfop, DadosAdicionais);
            // Line breaks are removed so the whole request fits on one log line.
            if (Util.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Log, string.Format("XML NF-e: {0}", strEcf.Replace("\r\n", "")));

            string ret = string.Empty;
            // In development mode a sample reply file next to the executable replaces the real
            // service call.
            if (CacheDados.ModoDesenvolvimento && File.Exists(Path.Combine(Util.PastaExecutavel, "Exemplo XML retorno PFSOA.txt")))
            {
                ret = File.ReadAllText(Path.Combine(Util.PastaExecutavel, "Exemplo XML retorno PFSOA.txt"));
            }
            else
            {
                // Any exception from the send is logged and leaves ret empty, so the method returns
                // null below; only a timeout produces a message, which asks the user to wait five
                // minutes and check the invoice's pending status.
                try
                {
                    ret = ComunicacaoPFSOA.EnviarNfe(strEcf);
                }
                catch (Exception ex)
                {
                    
                    Util.GerarLog(TiposLog.Log, "ERRO ao enviar NF-e: " + Util.GetExceptionDetails(ex));
                    if (Util.IsTimeoutException(ex))
                    {
                       
                        string detalheTimeout = "Não foi possível obter em tempo hábil um retorno da SEFAZ.\r\n\r\n" +
                            "Portanto, é necessário aguardar 5 minutos até a próxima tentativa de emissão.\r\n" +
                            "Verifique no Posto Fácil (Retaguarda) se a NF-e encontra-se com status pendente.\r\n\r\n" +
                            "Valor NF-e: R$ " + venda.ValorTotalLiquido.ToString("F") + "\r\nData/hora: " + DateTime.Now.ToString("dd-MM-yyyy") + " às " + DateTime.Now.ToString("HH:mm:ss");
                        if (CacheDados.ExecutandoAplicativoPOSWiFi)
                            CacheDados.gravaLogSmartPos("SmartPOS/FinalizarOperacao/EmitirNotaFiscalEletronica: " + detalheTimeout);
                        else
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(detalheTimeout, TiposMensagem.Erro);
                    }
                }
            }

            // The status panel is hidden on every path that reached the send.
            if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            // No reply returns null without further messages here.
            if (Util.IsNullOrEmpty(ret))
                return null;

            bool suprimirErroInesperado = false;
            #region Configurar NF com as informações recebidas
            // The root element must be Identificacao with every element read below; a missing
            // element or malformed XML throws and is handled by the catch.
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(ret);
                #region Dados Identificação
                nf.CFOP = cfop;
                nf.NumeroSerie = doc["Identificacao"]["Num_serie"].InnerText;
                nf.NumeroNf = doc["Identificacao"]["Num_nf"].InnerText;
                nf.ChaveAcessoNFe = doc["Identificacao"]["Chave_acesso"].InnerText;
                nf.NumeroReciboLoteNFe = doc["Identificacao"]["Num_recibo_lote"].InnerText;
                nf.CodigoNumericoNFe = Util.ToInt32(doc["Identificacao"]["Codigo_numerico"].InnerText);
                nf.PFWinId = Util.ToInt32(doc["Identificacao"]["Nota_fiscal_id"].InnerText);
                string temp = doc["Identificacao"]["Status"].InnerText;
                // The status is set only when the number is a defined StatusNfPfWin member;
                // otherwise nf keeps its initial StatusPFWin.
                if (Enum.IsDefined(typeof(StatusNfPfWin), Util.ToInt32(temp)))
                {
                    StatusNfPfWin status = (StatusNfPfWin)Util.ToInt32(temp);
                    nf.StatusPFWin = status;
                }
                nf.MsgRetornoNfPFWin = doc["Identificacao"]["Msg_retorno"].InnerText;
                nf.XML = doc["Identificacao"]["XML"].InnerText;
                // A processing date equal to the sentinel compared here is stored as null, so
                // FazerBackupXMLNFe falls back to the current time for the folder.
                if (Util.ToDateTime(doc["Identificacao"]["Data_processamento"].InnerText) == new DateTime(1899, 12, 30))
                    nf.DataHoraAutenticacao = null;
                else
                    nf.DataHoraAutenticacao = Util.ToDateTime(doc["Identificacao"]["Data_processamento"].InnerText);
                nf.Protocolo = doc["Identificacao"]["Protocolo"].InnerText;
                #endregion
                #region Fazer Backup dos XMLs
                // Backup failures are reported inside FazerBackupXMLNFe and do not stop the
                // emission.
                if (!Util.IsNullOrTrimEmpty(nf.XML))
                    FazerBackupXMLNFe(nf);
                #endregion
            }
            catch (Exception ex)
            {
                string ExceptionDetails = "Não foi possível gerar a NF-e.\r\n\r\nDetalhes: " + Util.GetExceptionDetails(ex);

                // The flag lets the catch finish its logging before the method returns null just
                // after it.
                suprimirErroInesperado = true;
                Util.GerarLog(TiposLog.Log, "ERRO: " + ExceptionDetails);
                Util.GerarLog(TiposLog.Log, "XML NF-e: " + ret);

                if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível obter os dados da NF-e gerada", TiposMensagem.Aviso);
            }
            #endregion

            if (suprimirErroInesperado)
                return null;

            // A number that ToInt64 reads as zero or less, such as 0 or empty, means no invoice
            // was created and null is returned.
            if (Util.ToInt64(nf.NumeroNf) <= 0)
            {
                string ExceptionDetails = "Não foi possível gerar a NF-e.\r\n\r\nDetalhes: Não foi recebido um número válido para a NF-e.";

                Util.GerarLog(TiposLog.Log, "ERRO: " + ExceptionDetails);
                Util.GerarLog(TiposLog.Log, "XML NF-e: " + ret);

                if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível obter o número da NF-e gerada", TiposMensagem.Aviso);
                return null;
            }

            // Guards against the reply naming the invoice already linked to this sale: the same
            // number and series return null.
            if (venda.NotaFiscal != null && venda.NotaFiscal.Id > 0)
            {
                if (venda.NotaFiscal.NumeroNf == nf.NumeroNf && venda.NotaFiscal.NumeroSerie == nf.NumeroSerie)
                {
                    string ExceptionDetails = "Não foi possível gerar a NF-e.\r\n\r\nDetalhes: Os dados recebidos referem-se à mesma NF-e já existente para a venda.";

                    Util.GerarLog(TiposLog.Log, "ERRO: " + ExceptionDetails);
                    Util.GerarLog(TiposLog.Log, "XML NF-e: " + ret);

                    if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foram recebidos os dados de uma nova NF-e", TiposMensagem.Aviso);
                    else
                        CacheDados.gravaLogSmartPos("SmartPOS/FinalizarOperacao/EmitirNotaFiscalEletronica:" + ExceptionDetails);
                    return null;
                }
            }

            // A non-authorized invoice is still returned and linked; the user is only told the
            // reason.
            if (nf.StatusPFWin != StatusNfPfWin.Autorizada)
            {
                Util.GerarLog(TiposLog.Log, "NF-e " + Util.GetDescription(nf.StatusPFWin));
                if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("NF-e não autorizada - Motivo: " + nf.MsgRetornoNfPFWin);
                else
                    CacheDados.gravaLogSmartPos("SmartPOS/FinalizarOperacao/EmitirNotaFiscalEletronica: NF-e não autorizada - Motivo " + nf.MsgRetornoNfPFWin);
            }

            // The due date is the first payment whose NotaPrazo request has a closing date set;
            // without one DataVencimento is not assigned.
            foreach (Data.Pagamento pg in venda.Pagamentos)
            {
                if (pg.DetalhePgtoNotaPrazo != null && pg.DetalhePgtoNotaPrazo.Requisicao != null && pg.DetalhePgtoNotaPrazo.Requisicao.DataFechamento > default(DateTime))
                {
                    nf.DataVencimento = pg.DetalhePgtoNotaPrazo.Requisicao.DataFechamento;
                    break;
                }
            }
            // Model, avulsa flag and Emitida situation are set whatever the authorization status.
            nf.Modelo = "55";
            nf.NotaAvulsa = true; // - CONTROLE DE NOTA AVULSA
            nf.Situacao = SituacoesNotaFiscal.Emitida;
            // Nothing else in this method stores the invoice, so with vincularNFAVenda false only
            // the returned object and its backup files exist.
            if (vincularNFAVenda)
                Venda.SalvarNFVinculadaVenda(venda, nf);

            // With the flag cleared, the next request again references the sale's earlier document
            // when the rules in gerarXMLEmissaoNotaFiscalEletronica allow it.
            CacheDados.NFVendaPDVCFeSAT = false;

            return nf;
        }
             
        #endregion

        /// <summary>
        /// Reliza as validações de acordo com o parâmetro de NF-e e envia a mensagem necessária de acordo com o ReadOnlyPDV
        /// </summary>
        /// <param name="cliente"></param>
        /// <returns></returns>
        public static bool ValidarClientePreparadoNotaFiscalEletronica(Data.Cliente cliente)
        {
            // No client, or one without a positive id, needs no checks and passes.
            if (cliente == null || cliente.Id <= 0)
                return true;
            bool exclusivaNFE;
            // The checks below act only when, after DocumentoFiscal.DefinirTipoDocumentoFiscal,
            // the current fiscal document type is NFe; exclusivaNFE comes from that call.
            DocumentoFiscal.DefinirTipoDocumentoFiscal(cliente, out exclusivaNFE);

            if (DocumentoFiscal.TipoDocumentoFiscalAtual == TiposDocumentoFiscal.NFe)
            {
                // First gate: NF-e emission must be allowed by VerificarPermissaoGeracaoNFe.
                if (!VerificarPermissaoGeracaoNFe())
                {
                    // For an NF-e-only client with the NFeExclusiva special feature active, the
                    // sale is blocked with a message closed only by ESC and false is returned; the
                    // current document type is left as is.
                    if (exclusivaNFE && Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.NFeExclusiva))
                    {
                        string msg = string.Format("ATENÇÃO! A funcionalidade de emissão de NF-e está inativa.\r\nNão será possível emitir a NF-e.\r\n\r\n" +
                            "Por favor, verifique o parâmetro {0}.", Perfil.ObterCodigoUnicoPerfil(PerfisLogicos.TipoDocumentoFiscalSelecionadoNaVenda));

                        Util.GerarLog(TiposLog.Log, "Mensagem apresentada ao usuário: " + msg);
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(msg, TiposMensagem.Erro);
                        return false;
                    }

                    // Otherwise the user chooses: yes switches TipoDocumentoFiscalAtual to the
                    // default type and returns true, no returns false with the type unchanged.
                    TiposDocumentoFiscal tipoDocFiscal = DocumentoFiscal.ObterTipoDocumentoFiscalPadrao();
                    string msgAviso = string.Format("ATENÇÃO! A funcionalidade de emissão de NF-e está inativa.\r\nNão será possível emitir a NF-e. Verifique o parâmetro {0}.\r\n" +
                        "Se prosseguir com a venda, será emitido um documento fiscal simples ({1}).\r\n\r\nTem certeza que deseja continuar?", Perfil.ObterCodigoUnicoPerfil(PerfisLogicos.TipoDocumentoFiscalSelecionadoNaVenda), Util.GetDescription(tipoDocFiscal));

                    Util.GerarLog(TiposLog.Log, "Mensagem apresentada ao usuário: " + msgAviso);
                    bool querTrocar = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(msgAviso, TiposMensagem.Erro, false);
                    Util.GerarLog(TiposLog.Log, "Usuário respondeu: " + (querTrocar ? "SIM" : "NÃO"));

                    if (querTrocar)
                        DocumentoFiscal.TipoDocumentoFiscalAtual = tipoDocFiscal;

                    return querTrocar;
                }

                // Second gate, with the same two outcomes, when the client's registration lacks
                // data required by ValidarDadosClienteEmissaoNFe.
                if (!ValidarDadosClienteEmissaoNFe(cliente))
                {
                    if (exclusivaNFE && Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.NFeExclusiva))
                    {
                        string msg = string.Format("{0} - {1}\r\n\r\nATENÇÃO! Os dados do cliente não estão completamente preenchidos no cadastro.\r\n" +
                            "Não será possível emitir a NF-e.\r\n\r\nPor favor, complete o cadastro do cliente antes de registrar essa venda.", cliente.Codigo, cliente.Nome);

                        Util.GerarLog(TiposLog.Log, "Mensagem apresentada ao usuário: " + msg);
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(msg, TiposMensagem.Erro);
                        return false;
                    }

                    TiposDocumentoFiscal tipoDocFiscal = DocumentoFiscal.ObterTipoDocumentoFiscalPadrao();
                    string msgAviso = string.Format("{0} - {1}" + "\r\n\r\n" +
                        "ATENÇÃO! Os dados do cliente não estão completamente preenchidos no cadastro." + "\r\n" +
                        "Não será possível emitir uma NF-e!" + "\r\n" +
                        "Se prosseguir com a venda, será emitido um documento fiscal simples ({2})." + "\r\n\r\n" +
                        "Tem certeza que deseja continuar?", cliente.Codigo, cliente.Nome, Util.GetDescription(tipoDocFiscal));

                    Util.GerarLog(TiposLog.Log, "Mensagem apresentada ao usuário: " + msgAviso);
                    bool querTrocar = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(msgAviso, TiposMensagem.Erro, false);
                    Util.GerarLog(TiposLog.Log, "Usuário respondeu: " + (querTrocar ? "SIM" : "NÃO"));

                    if (querTrocar)
                        DocumentoFiscal.TipoDocumentoFiscalAtual = tipoDocFiscal;

                    return querTrocar;
                }

            }
            // Any document type other than NFe, or passing both gates, returns true.
            return true;
        }

        /// <summary>
        /// Reliza as validações de acordo com o parâmetro de NF-e e envia a mensagem necessária de acordo com o ReadOnlyPDV
        /// </summary>
        /// <param name="cliente"></param>
        /// <returns></returns>
        public static bool ValidarClientePreparadoNotaFiscalEletronica(Data.ClienteAvulso cliente)
        {
            // Walk-in version of the check above; only a null client skips it.
            if (cliente == null)
                return true;
            bool exclusivaNFE;
            DocumentoFiscal.DefinirTipoDocumentoFiscal(cliente, out exclusivaNFE);

            if (DocumentoFiscal.TipoDocumentoFiscalAtual == TiposDocumentoFiscal.NFe)
            {
                if (!VerificarPermissaoGeracaoNFe())
                {
                    if (exclusivaNFE && Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.NFeExclusiva))
                    {
                        string msg = string.Format("ATENÇÃO! A funcionalidade de emissão de NF-e está inativa.\r\nNão será possível emitir a NF-e.\r\n\r\n" +
                            "Por favor, verifique o parâmetro {0}.", Perfil.ObterCodigoUnicoPerfil(PerfisLogicos.TipoDocumentoFiscalSelecionadoNaVenda));

                        Util.GerarLog(TiposLog.Log, "Mensagem apresentada ao usuário: " + msg);
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(msg, TiposMensagem.Erro);
                        // Unlike the registered-client version, this blocking branch also resets
                        // TipoDocumentoFiscalAtual to the default type before returning false.
                        DocumentoFiscal.TipoDocumentoFiscalAtual = DocumentoFiscal.ObterTipoDocumentoFiscalPadrao();
                        return false;
                    }

                    TiposDocumentoFiscal tipoDocFiscal = DocumentoFiscal.ObterTipoDocumentoFiscalPadrao();
                    string msgAviso = string.Format("ATENÇÃO! A funcionalidade de emissão de NF-e está inativa.\r\nNão será possível emitir a NF-e. Verifique o parâmetro {0}.\r\n" +
                        "Se prosseguir com a venda, será emitido um documento fiscal simples ({1}).\r\n\r\nTem certeza que deseja continuar?", Perfil.ObterCodigoUnicoPerfil(PerfisLogicos.TipoDocumentoFiscalSelecionadoNaVenda), Util.GetDescription(tipoDocFiscal));

                    Util.GerarLog(TiposLog.Log, "Mensagem apresentada ao usuário: " + msgAviso);
                    bool querTrocar = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(msgAviso, TiposMensagem.Erro, false);
                    Util.GerarLog(TiposLog.Log, "Usuário respondeu: " + (querTrocar ? "SIM" : "NÃO"));

                    if (querTrocar)
                        DocumentoFiscal.TipoDocumentoFiscalAtual = tipoDocFiscal;

                    return querTrocar;
                }

                // The data check uses the walk-in rules of ValidarDadosClienteEmissaoNFe,
                // including the e-mail requirement.
                if (!ValidarDadosClienteEmissaoNFe(cliente))
                {
                    if (exclusivaNFE && Fiscal.VerificarAtivacaoFuncionalidadeEspecial(FuncionalidadesEspeciais.NFeExclusiva))
                    {
                        string msg = "ATENÇÃO! Os dados do cliente não foram completamente preenchidos.\r\n" +
                            "Não será possível emitir a NF-e.\r\n\r\nPor favor, complete os dados do cliente antes de registrar essa venda.";

                        Util.GerarLog(TiposLog.Log, "Mensagem apresentada ao usuário: " + msg);
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(msg, TiposMensagem.Erro);
                        // Same reset to the default document type as in the permission branch
                        // above.
                        DocumentoFiscal.TipoDocumentoFiscalAtual = DocumentoFiscal.ObterTipoDocumentoFiscalPadrao();
                        return false;
                    }

                    TiposDocumentoFiscal tipoDocFiscal = DocumentoFiscal.ObterTipoDocumentoFiscalPadrao();
                    string msgAviso = "ATENÇÃO! Os dados do cliente não foram completamente preenchidos." + "\r\n" +
                        "Não será possível emitir uma NF-e!" + "\r\n" +
                        "Se prosseguir com a venda, será emitido um documento fiscal simples (" + Util.GetDescription(tipoDocFiscal) + ")." + "\r\n\r\n" +
                        "Tem certeza que deseja continuar?";

                    Util.GerarLog(TiposLog.Log, "Mensagem apresentada ao usuário: " + msgAviso);
                    bool querTrocar = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(msgAviso, TiposMensagem.Erro, false);
                    Util.GerarLog(TiposLog.Log, "Usuário respondeu: " + (querTrocar ? "SIM" : "NÃO"));

                    if (querTrocar)
                        DocumentoFiscal.TipoDocumentoFiscalAtual = tipoDocFiscal;

                    return querTrocar;
                }

            }
            return true;
        }

        /// <summary>
        /// Finds the operation nature for a CFOP code among active CFOP records; when none matches,
        /// a code starting with 6 is retried with 5 and one starting with 2 with 1, so 6102 is
        /// retried as 5102 and 2102 as 1102, while other codes are retried unchanged. Returns null
        /// when neither search finds a record.
        /// </summary>
        public static NaturezaOperacao ObterNaturezaOperacao(string cfop)
        {
            ICriteria consulta = Sistema.Sessao.CreateCriteria(typeof(CFOP))
                .Add(Restrictions.Eq("Cfop", cfop))
                .Add(Restrictions.Eq("Ativo", true))
                .SetMaxResults(1);

            // SetMaxResults(1) keeps UniqueResult from failing when several active rows share the
            // code.
            CFOP cfopEncontrado = consulta.UniqueResult<CFOP>();

            if (cfopEncontrado == null)
            {
                if (cfop.ToString().StartsWith("6"))
                    cfop = "5" + cfop.Substring(1);
                else if (cfop.ToString().StartsWith("2"))
                    cfop = "1" + cfop.Substring(1);

                consulta = Sistema.Sessao.CreateCriteria(typeof(CFOP))
                .Add(Restrictions.Eq("Cfop", cfop))
                .Add(Restrictions.Eq("Ativo", true))
                .SetMaxResults(1);

                cfopEncontrado = consulta.UniqueResult<CFOP>();
            }

            return (cfopEncontrado != null ? cfopEncontrado.NaturezaOperacao : null);
        }


        /// <summary>
        /// Realiza a validação do parametro NFE Ativa e Registro de Posto de Garagem
        /// </summary>
        /// <returns></returns>
        public static bool VerificarPermissaoGeracaoNFe()
        {
            // NF-e is allowed only when Sistema.NFeAtiva is on and the registration is not
            // PostoGaragem.
            return Sistema.NFeAtiva && !Sistema.Registro.PostoGaragem;
        }

        /// <summary>
        /// Lista com dados basicos das notas não autorizadas para controle
        /// </summary>
        private class DadosBasicosNFe
        {
            /// <summary>
            /// Snapshot of the fields kept per pending invoice; Id is also its key in
            /// notasNaoAutorizadas.
            /// </summary>
            public int Id { get; set; }
            public long Numero { get; set; }
            public string Serie { get; set; }
            public string ChaveAcesso { get; set; }
            /// <summary>
            /// The status is read from the linked NotaFiscal, which the inner join in
            /// recuperarNotasNaoAutorizadas guarantees for rows from that query.
            /// </summary>
            public virtual StatusNfPfWin StatusPFWin { get; set; }

            /// <summary>
            /// The constructor and later refreshes share AtualizarDados, so both fill the same
            /// fields.
            /// </summary>
            public DadosBasicosNFe(NFe nota)
            {
                AtualizarDados(nota);
            }
            /// <summary>
            /// Utilizado para atualizar dadso da NF para leitura posterior do controle da NFE
            /// </summary>
            /// <param name="nota"></param>
            public void AtualizarDados(NFe nota)
            {
                // Every field is overwritten, so a refreshed snapshot never mixes old and new
                // values.
                this.Id = nota.Id;
                this.Numero = nota.Numero;
                this.Serie = nota.Serie;
                this.ChaveAcesso = nota.ChaveAcesso;
                this.StatusPFWin = nota.NotaFiscal.StatusPFWin;
            }
        }
    }
}
