/*
 * Notifies the turnstile software of tab events and exports the active tabs. It builds small
 * DATAPACKET XML documents with LINQ to XML and delivers them to a watched folder. The public
 * entry points first check that the integration is enabled: verificarUtilizacaoCatraca and
 * ExportarFichas both go through Inicializar, which validates the configured folder and stores it
 * in the shared static pastaArquivosXML that every later delivery uses. An event is only sent when
 * a tab's count of valid items crosses zero, and every event passes through informarEventoFicha.
 * Both writers save the document in the executable's folder first, then move it into the watched
 * folder with up to three attempts, reporting failures to the log and to the operator.
 */
#region Referências

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Business;

#endregion

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe de negócio para comunicação com sistemas de catracas
    /// </summary>
    public class ComunicacaoCatraca
    {
        /// <summary>
        /// Informa que uma ficha foi consumida
        /// </summary>
        /// <param name="ficha">Ficha</param>
        private static void informarConsumoFicha(Data.FichaPreConta ficha)
        {
            // Consumption start maps to event code "C" in informarEventoFicha.
            informarEventoFicha(ficha, EventosFichaCatraca.ConsumoFicha);
        }

        /// <summary>
        /// Informa que foram consumidos todos os itens informados na ficha
        /// </summary>
        /// <param name="ficha">Ficha</param>
        private static void informarEncerramentoConsumoFicha(Data.FichaPreConta ficha)
        {
            // Any event other than ConsumoFicha is written as "L", so this sends the closing code.
            informarEventoFicha(ficha, EventosFichaCatraca.PagamentoFicha);
        }

        /// <summary>
        /// Informa à catraca um evento ocorrido com a ficha
        /// </summary>
        /// <param name="ficha">Ficha</param>
        /// <param name="evento">Evento</param>
        private static void informarEventoFicha(Data.FichaPreConta ficha, EventosFichaCatraca evento)
        {
            string tipoEvento = evento == EventosFichaCatraca.ConsumoFicha ? "C" : "L";
            // With the UsarIdFicha setting equal to 1, the tab's numeric Id is padded to at least
            // four digits (Id 7 gives "0007", 12345 stays "12345"); otherwise the barcode is used.
            string idFicha = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UsarIdFicha)) == 1 ? ficha.Id.ToString("0000") : ficha.CodigoBarras;
            // The file name is taken before the optional slash is added, so a leading "/" never
            // enters the path; because the name depends only on the tab, every event for the same
            // tab uses the same file name.
            string nomeArquivo = string.Format("{0}.xml", idFicha);
            // Only the exact value "s" enables the prefix, and it changes just the ID_COMANDA
            // attribute: Id 7 gives file "0007.xml" with ID_COMANDA "/0007".
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UsarBarraInicialFicha) == "s") idFicha = "/" + idFicha;
            string arquivoTemp = System.IO.Path.Combine(Util.PastaExecutavel, nomeArquivo);

            // A failure while building or saving returns before anything reaches the watched
            // folder, and the operator is told whether the consumption or the payment event was
            // lost.
            try
            {
                // Monta XML de saída
                XElement datapacket = new XElement("DATAPACKET", new XAttribute("Version", "2.0"));
                XElement metadata = new XElement("METADATA");
                XElement fields = new XElement("FIELDS");
                XElement coluna1 = new XElement("FIELD", new XAttribute("attrname", "ID_COMANDA"), new XAttribute("fieldtype", "string"), new XAttribute("WIDTH", "20"));
                XElement coluna2 = new XElement("FIELD", new XAttribute("attrname", "EVENTO"), new XAttribute("fieldtype", "string"), new XAttribute("WIDTH", "1"));
                XElement paramsMeta = new XElement("PARAMS");
                fields.Add(coluna1);
                fields.Add(coluna2);
                metadata.Add(fields);
                metadata.Add(paramsMeta);
                datapacket.Add(metadata);

                XElement rowdata = new XElement("ROWDATA");
                // The single row carries the tab identifier and the one-letter event code,
                // matching the two FIELD columns declared above.
                XElement eventoFicha = new XElement("ROW", new XAttribute("RowState", "4")
                                                         , new XAttribute("ID_COMANDA", idFicha)
                                                         , new XAttribute("EVENTO", tipoEvento));
                rowdata.Add(eventoFicha);
                datapacket.Add(rowdata);

                XDocument xmlFicha = new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), datapacket);
                // Saving replaces any earlier file of the same name in the executable's folder.
                xmlFicha.Save(arquivoTemp);
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Erro, string.Format("ERRO ao tentar criar/mover o arquivo de comunicação com a catraca ({0}): {1}", nomeArquivo, Util.GetExceptionDetails(ex)));
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("ATENÇÃO! Houve um erro na criação do arquivo de comunicação com a catraca.\r\nO {0} dessa ficha não foi informado à catraca.", evento == EventosFichaCatraca.ConsumoFicha ? "consumo" : "pagamento"), TiposMensagem.ErroSistema);
                return;
            }

            // O arquivo é gravado inicialmente na pasta do aplicativo e depois é movido para a pasta onde o sistema das catracas esta "ouvindo"
            string arquivoDestino = System.IO.Path.Combine(pastaArquivosXML, nomeArquivo);
            // pastaArquivosXML must already have been filled by Inicializar; combined with the
            // same name, the watched folder also receives "0007.xml".
            int numTentativas = 0;
            bool arquivoMovidoComSucesso = false;
            // Up to three attempts, sleeping 500 ms before the second and third, so the calling
            // thread waits at most about one second plus the file operations.
            do
            {
                numTentativas++;
                if (numTentativas > 1) System.Threading.Thread.Sleep(500);
                try
                {
                    // An undelivered file for the same tab is removed first, because File.Move
                    // fails when the destination exists; the newest event thus replaces the older
                    // one.
                    if (System.IO.File.Exists(arquivoDestino)) System.IO.File.Delete(arquivoDestino);
                    System.IO.File.Move(arquivoTemp, arquivoDestino);
                    arquivoMovidoComSucesso = true;
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Erro, string.Format("ERRO ao tentar mover o arquivo {0} para {1} (tentativa {2}): {3}", arquivoTemp, arquivoDestino, numTentativas, Util.GetExceptionDetails(ex)));
                }
            }
            while (!arquivoMovidoComSucesso && numTentativas < 3);

            // Reached only after all three attempts failed; each attempt was already logged, so
            // this only informs the operator.
            if (!arquivoMovidoComSucesso)
            {
                string msg = string.Format("ATENÇÃO! Houve um erro no envio do arquivo de comunicação com a catraca.\r\nO {0} dessa ficha não foi informado à catraca.", evento == EventosFichaCatraca.ConsumoFicha ? "consumo" : "pagamento");
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msg, TiposMensagem.ErroSistema);
            }
        }

        /// <summary>
        /// Informa à catraca que houve alteração no consumo de um item da ficha
        /// </summary>
        /// <param name="ficha">Ficha</param>
        /// <param name="venda">Venda</param>
        /// <param name="qtdItensValidosPreContaAntesEdicao">Quantidade de itens da venda que possuem situação atual de itens válidos, antes da edição dos itens</param>
        public static void InformarAlteracaoConsumoItemFicha(Data.FichaPreConta ficha, Data.Venda venda, int qtdItensValidosPreContaAntesEdicao)
        {
            // Returns silently when the integration is off; see verificarUtilizacaoCatraca for
            // when the settings are reread.
            if (!verificarUtilizacaoCatraca()) return;

            // The caller supplies the count taken before editing, and only crossings of zero
            // produce an event: 0 then 2 sends consumption, 3 then 0 sends closing, 2 then 5 sends
            // nothing.
            int qtdItensValidosPreContaDepoisEdicao = Venda.ObterQuantidadeItensValidos(venda);
            if (qtdItensValidosPreContaAntesEdicao == 0 && qtdItensValidosPreContaDepoisEdicao > 0) informarConsumoFicha(ficha);
            else if (qtdItensValidosPreContaAntesEdicao > 0 && qtdItensValidosPreContaDepoisEdicao == 0) informarEncerramentoConsumoFicha(ficha);
        }

        /// <summary>
        /// Informa à catraca que houve encerramento do consumo de todos os itens da ficha
        /// </summary>
        /// <param name="ficha">Ficha</param>
        /// <param name="venda">Venda</param>
        public static void InformarEncerramentoConsumoFicha(Data.FichaPreConta ficha, Data.Venda venda)
        {
            if (!verificarUtilizacaoCatraca()) return;
            // Closing is sent only if the sale has at least one valid item, so a tab with no
            // consumed items produces no file.
            if (Venda.ObterQuantidadeItensValidos(venda) > 0) informarEncerramentoConsumoFicha(ficha);
        }

        /// <summary>
        /// Verifica se o sistema está configurado para comunicar com catracas.
        /// </summary>
        /// <returns>Retorna true caso o sistema esteja configurado para comunicar com o sistema das catracas</returns>
        private static bool verificarUtilizacaoCatraca()
        {
            #region Verifica relede os valores de pamametros na base de dados caso eles tenham sido alterados em outro PDV

            // While the cached flag is false, every call rereads the system parameters and runs
            // Inicializar again, so a change made on another terminal is picked up. This also
            // means Inicializar's warning can appear on each call. Once the flag is true, it is
            // returned without rereading.
            if (!Sistema.UtilizaCatraca)
            {
                Sistema.AtualizarLeituraParametrosSistema();
                Sistema.UtilizaCatraca = Inicializar();
            }

            #endregion

            return Sistema.UtilizaCatraca;
        }

        /// <summary>
        /// Exportar as fichas para as catracas...
        /// </summary>
        public static void ExportarFichas()
        {
            // Se o sistema não estiver configurado para trabalhar com catracas, não faz nada...
            if (!Inicializar()) return;

            // Recupera todas as fichas
            List<Data.FichaPreConta> todasFichas = FichaPreConta.RecuperarTodasFichas();
            // With no tabs at all, the export stops with a notice and writes no file.
            if (Util.IsNullOrEmpty(todasFichas))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem fichas cadastradas", TiposMensagem.Aviso);
                return;
            }
            // Ordena os registros pelo ID
            todasFichas = todasFichas.OrderBy(f => f.Id).ToList();
            // Pega o valor do próximo Autoinc, caso um registro novo de ficha seja inserido
            int proximoAutoinc = todasFichas.Last().Id + 1;

            // Seleciona apenas as fichas que estão ativas atualmente
            List<Data.FichaPreConta> fichas = todasFichas.Where(f => f.Ativa).ToList();
            // AUTOINCVALUE comes from all tabs, inactive ones included, as the highest Id plus one
            // after sorting: Ids 3, 8 and 15 give 16. Only active tabs are exported, and if none
            // is active the export stops with a notice.
            if (Util.IsNullOrEmpty(fichas))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem fichas ativas", TiposMensagem.Aviso);
                return;
            }

            // The name carries the current time to the second, so exports made at different times
            // produce separate files.
            string nomeArquivo = string.Format("Exportacao_Fichas_{0:dd-MM-yyyy-HH-mm-ss}.xml", DateTime.Now);
            string arquivoTemp = System.IO.Path.Combine(Util.PastaExecutavel, nomeArquivo);

            try
            {
                // Monta XML de saída
                XElement datapacket = new XElement("DATAPACKET", new XAttribute("Version", "2.0"));
                XElement metadata = new XElement("METADATA");
                XElement fields = new XElement("FIELDS");
                XElement coluna1 = new XElement("FIELD", new XAttribute("attrname", "ID"), new XAttribute("fieldtype", "i4"), new XAttribute("readonly", "true"), new XAttribute("SUBTYPE", "Autoinc"));
                XElement coluna2 = new XElement("FIELD", new XAttribute("attrname", "ID_COMANDA"), new XAttribute("fieldtype", "string"), new XAttribute("WIDTH", "60"));
                // PARAMS carries the next Id value computed from all tabs.
                XElement paramsMeta = new XElement("PARAMS", new XAttribute("AUTOINCVALUE", proximoAutoinc));
                fields.Add(coluna1);
                fields.Add(coluna2);
                metadata.Add(fields);
                metadata.Add(paramsMeta);
                datapacket.Add(metadata);

                XElement rowdata = new XElement("ROWDATA");
                bool usarBarraInicial = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UsarBarraInicialFicha) == "s";
                foreach (Data.FichaPreConta fichaLoop in fichas)
                {
                    // Unlike event files, the export always uses the barcode and never the padded
                    // Id, with the same exact-"s" slash rule.
                    string id = (usarBarraInicial ? "/" : string.Empty) + fichaLoop.CodigoBarras;
                    // Each active tab becomes one row holding its database Id and its identifier.
                    XElement registro = new XElement("ROW", new XAttribute("ID", fichaLoop.Id)
                                                          , new XAttribute("ID_COMANDA", id));
                    rowdata.Add(registro);
                }
                datapacket.Add(rowdata);

                XDocument xmlFicha = new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), datapacket);
                xmlFicha.Save(arquivoTemp);
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Erro, string.Format("ERRO ao tentar criar/mover o arquivo de comunicação com a catraca ({0}): {1}", nomeArquivo, Util.GetExceptionDetails(ex)));
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Houve um erro na criação do arquivo de comunicação com a catraca.\r\nA exportação das fichas não foi concluída.", TiposMensagem.ErroSistema);
                return;
            }

            // O arquivo é gravado inicialmente na pasta do aplicativo e depois é movido para a pasta onde o sistema das catracas esta "ouvindo"
            string arquivoDestino = System.IO.Path.Combine(pastaArquivosXML, nomeArquivo);
            int numTentativas = 0;
            bool arquivoMovidoComSucesso = false;
            // Same three-attempt, 500 ms retry as event delivery, but an existing destination file
            // is not deleted first.
            do
            {
                numTentativas++;
                if (numTentativas > 1) System.Threading.Thread.Sleep(500);
                try
                {
                    System.IO.File.Move(arquivoTemp, arquivoDestino);
                    arquivoMovidoComSucesso = true;
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Erro, string.Format("ERRO ao tentar mover o arquivo {0} para {1} (tentativa {2}): {3}", arquivoTemp, arquivoDestino, numTentativas, Util.GetExceptionDetails(ex)));
                }
            }
            while (!arquivoMovidoComSucesso && numTentativas < 3);

            // Success is announced only after the move; on failure the operator sees an error and
            // the log holds one entry per attempt.
            if (arquivoMovidoComSucesso)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O cadastro de fichas foi exportado para as catracas", TiposMensagem.Aviso);
            }
            else
            {
                string msg = "ATENÇÃO! Houve um erro no envio do arquivo de comunicação com a catraca.\r\nA exportação das fichas não foi concluída.";
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msg, TiposMensagem.ErroSistema);
            }
        }

        // Pasta onde o sistema das catracas lê os arquivos de comunicação, lida na inicialização
        static string pastaArquivosXML = null;

        /// <summary>
        /// Inicializa o recurso de comunicação com catracas, verificando se a pasta XML está configurada e existe
        /// </summary>
        public static bool Inicializar()
        {
            // Any setting value other than 1 disables the integration without a message and leaves
            // pastaArquivosXML as it was.
            int perfilUsaCatraca = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.IntegracaoCatraca));

            if (perfilUsaCatraca == 1)
            {
                #region Pasta comunicacao catraca

                // The folder is stored in the shared field before it is validated, so the field
                // holds the configured value even when false is returned.
                pastaArquivosXML = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PastaComunicacaoCatraca);
                // An empty or whitespace-only path and a missing directory each show their own
                // message and return false; only an existing folder returns true.
                if (Util.IsNullOrTrimEmpty(pastaArquivosXML))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O sistema está configurado para integração com catracas, mas a pasta para geração dos arquivos de comunicação não foi configurada.\r\n\r\nA comunicação com as catracas ficará desativada até que a pasta seja configurada corretamente.", TiposMensagem.Informacao);
                    return false;
                }
                else if (!System.IO.Directory.Exists(pastaArquivosXML))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O sistema está configurado para utilizar a pasta abaixo para comunicação com as catracas, mas essa pasta não existe.\r\n\r\n" + pastaArquivosXML + "\r\n\r\nPor favor, verifique a pasta que o sistema das catracas está utilizando, e informe essa mesma pasta aqui no parâmetro do sistema.", TiposMensagem.Informacao);
                    return false;
                }
                else return true;

                #endregion
            }
            else return false;
        }
    }
}
