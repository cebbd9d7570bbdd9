/*
 * Tells the turnstile system about pre-account slips by writing small XML data packets to a local
 * file and moving that file into a configured folder that the turnstile side reads. Inicializar
 * reads the profile settings and stores that folder in the static pastaArquivosXML field, which
 * every later move depends on. The item-change and closing methods pass through
 * verificarUtilizacaoCatraca and then informarEventoFicha, which sends a one-row packet with event
 * C or L. ExportarFichas writes one packet listing every active slip. Failures are logged and
 * shown to the user instead of being thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    public class ComunicacaoCatraca
    {
        #region Atributos
        /// <summary>
        /// Remote folder path, set only by Inicializar; it is assigned even when validation then
        /// fails, so it is meaningful only after Inicializar has returned true.
        /// </summary>
        private static string pastaArquivosXML;
        #endregion

        #region Métodos privados
        private static void informarConsumoFicha(Data.FichaPreConta ficha)
        {
            informarEventoFicha(ficha, EventosFichaCatraca.C);
        }

        private static void informarEncerramentoConsumoFicha(Data.FichaPreConta ficha)
        {
            informarEventoFicha(ficha, EventosFichaCatraca.L);
        }

        /// <summary>
        /// Builds the event packet locally, then moves it to the remote folder with up to three
        /// attempts. Neither path throws: a build failure or a final move failure ends with an
        /// error message naming consumption or payment.
        /// </summary>
        private static void informarEventoFicha(Data.FichaPreConta ficha, EventosFichaCatraca evento)
        {
            // Any event other than C is written as L.
            var eventoString = evento == EventosFichaCatraca.C ? "C" : "L";
            // When the read-format profile is 1 the slip Id is padded to four digits, so Id 7
            // becomes "0007"; otherwise the barcode is used.
            var campoLeitura = (((string)LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CatracaFormatoLeitura)).ToInt32() == 1 ?
                ficha.Id.ToString("0000") : ficha.CodigoBarras);

            // The file name is taken before the optional slash prefix is added below, so the slash
            // goes only into the ID_COMANDA attribute and never into the path.
            var nomeArquivoXML = string.Format("{0}.xml", campoLeitura);

            if (((string)LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CatracaUtilizaLeitura)) == "s")
            {
                campoLeitura = "/" + campoLeitura;
            }

            //Cria o arquivo na pasta local
            var caminhoArquivoLocal = Path.Combine(Util.PastaExecutavel, nomeArquivoXML);

            try
            {
                XElement doc = new XElement("DATAPACKET",
                    new XAttribute("Version", "2.0")
                );

                XElement eMetaData = new XElement("METADATA");
                XElement eFields = new XElement("FIELDS");
                XElement eField1 = new XElement("FIELD",
                    new XAttribute("attrname", "ID_COMANDA"),
                    new XAttribute("fieldtype", "string"),
                    new XAttribute("WIDTH", "20")
                );
                XElement eField2 = new XElement("FIELD",
                    new XAttribute("attrname", "EVENTO"),
                    new XAttribute("fieldtype", "string"),
                    new XAttribute("WIDTH", "1")
                );
                XElement eParams = new XElement("PARAMS");
                eFields.Add(eField1);
                eFields.Add(eField2);
                eMetaData.Add(eFields);
                eMetaData.Add(eParams);
                doc.Add(eMetaData);

                XElement eRowData = new XElement("ROWDATA");

                // The row carries the read value and the one-letter event, matching the two fields
                // declared in METADATA above.
                XElement eRow = new XElement("ROW",
                    new XAttribute("RowState", "4"),
                    new XAttribute("ID_COMANDA", campoLeitura),
                    new XAttribute("EVENTO", eventoString)
                );
                eRowData.Add(eRow);
                doc.Add(eRowData);
                
                var fileLocal = new XDocument(
                    new XDeclaration("1.0", "UTF-8", "yes"),
                    doc
                    );

                fileLocal.Save(caminhoArquivoLocal);
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.FALHA, string.Format("ERRO ao tentar criar/mover o arquivo de comunicação com a catraca ({0}): {1}", nomeArquivoXML, Util.GetExceptionDetails(ex)));
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("ATENÇÃO! Houve um erro na criação do arquivo de comunicação com a catraca.\r\nO {0} dessa ficha não foi informado à catraca.",
                    evento == EventosFichaCatraca.C ? "consumo" : "pagamento"),TiposMensagem.Erro);
                // Returning here skips the move, since no local file can be assumed to exist.
                return;
            }

            //Move o arquivo da pasta local para a pasta de rede do servidor
            string caminhoArquivoRemoto = Path.Combine(pastaArquivosXML, nomeArquivoXML);

            // Tries at most three times, waiting 500 ms before the second and third attempts.
            int tentativas = 0;
            bool deuCerto = false;
            do
            {
                tentativas++;
                if (tentativas > 1)
                    Thread.Sleep(500);

                try
                {
                    // An existing remote file with the same name is deleted first because
                    // File.Move does not overwrite, so a newer event for the same slip replaces an
                    // older one that has not been picked up.
                    if (File.Exists(caminhoArquivoRemoto))
                        File.Delete(caminhoArquivoRemoto);

                    File.Move(caminhoArquivoLocal, caminhoArquivoRemoto);
                    deuCerto = true;
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.FALHA,
                        string.Format("ERRO ao tentar mover o arquivo {0} para {1} (tentativa {2}): {3}", caminhoArquivoLocal, caminhoArquivoRemoto, tentativas, Util.GetExceptionDetails(ex)));
                }

            } while (!deuCerto && tentativas < 3);

            if (!deuCerto)
            {
                string mensagem = string.Format("ATENÇÃO! Houve um erro no envio do arquivo de comunicação com a catraca.\r\nO {0} dessa ficha não foi informado à catraca.",
                    evento == EventosFichaCatraca.C ? "consumo" : "pagamento");
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem, TiposMensagem.Erro);
            }
        }
        #endregion

        #region Métodos públicos
        /// <summary>
        /// Sends an event only when the count of valid items crosses zero: from 0 to more than 0
        /// sends consumption, and from more than 0 to 0 sends a release. A change such as 2 to 3
        /// items sends nothing.
        /// </summary>
        public static void InformarAlteracaoConsumoItemFicha(Data.FichaPreConta ficha, Data.Venda venda, int qtdItensValidosPreContaAntesEdicao)
        {
            if (!verificarUtilizacaoCatraca())
                return;

            int qtdItensValidosPreContaDepoisEdicao = Venda.ObterQuantidadeItensValidos(venda);

            if ((qtdItensValidosPreContaAntesEdicao == 0 && qtdItensValidosPreContaDepoisEdicao > 0))
            {
                informarConsumoFicha(ficha);
            }
            else if (
                (qtdItensValidosPreContaAntesEdicao > 0 && qtdItensValidosPreContaDepoisEdicao == 0))
            {
                informarEncerramentoConsumoFicha(ficha);
            }
        }

        /// <summary>
        /// Called when a slip's consumption is closed; it checks the turnstile setting first, like
        /// the item-change path.
        /// </summary>
        public static void InformarEncerramentoConsumoFicha(Data.FichaPreConta ficha, Data.Venda venda)
        {
            if (!verificarUtilizacaoCatraca())
                return;

            // A release is sent only when the sale has at least one valid item.
            bool encerrarFicha = Venda.ObterQuantidadeItensValidos(venda) > 0;
            if (encerrarFicha)
            {
                informarEncerramentoConsumoFicha(ficha);
            }
        }

        /// <summary>
        /// While the cached flag is false, each call rereads the system parameters and retries
        /// Inicializar, so enabling the integration later takes effect without a restart. Once the
        /// flag is true, Inicializar is not run again here.
        /// </summary>
        private static bool verificarUtilizacaoCatraca()
        {
            if (!Sistema.UtilizaCatraca)
            {
                Sistema.AtualizarLeituraParametrosSistema();
                Sistema.UtilizaCatraca = Inicializar();
            }

            return Sistema.UtilizaCatraca;
        }

        /// <summary>
        /// Unlike the event methods, this always runs Inicializar, so the configuration warnings
        /// appear on each export.
        /// </summary>
        public static void ExportarFichas()
        {
            if (!Inicializar())
            {
                return;
            }

            var fichas = FichaPreConta.RecuperarTodasFichas();

            if (fichas.IsNullOrEmpty())
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem fichas cadastradas",TiposMensagem.Informacao);
                return;
            }

            fichas = fichas.OrderBy(f => f.Id).ToList();
            // Computed from all slips, including inactive ones, so the highest Id plus one is
            // used; with Ids 3, 5 and 9 the AUTOINCVALUE is 10.
            int ultimoIdFicha = fichas.Last().Id + 1;
            
            // Only active slips are written as rows, and an export with none stops with an
            // informational message and creates no file.
            var fichasAtivas = fichas.Where(f => f.Ativa).ToList();

            if (fichasAtivas.IsNullOrEmpty())
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existem fichas ativas", TiposMensagem.Informacao);
                return;
            }

            // The timestamp to the second makes each export file name distinct, so this move does
            // not delete an existing remote file first.
            var nomeArquivoXML = string.Format("Exportacao_Fichas_{0:dd-MM-yyyy-HH-mm-ss}.xml", DateTime.Now);

            //Cria o arquivo na pasta local
            var caminhoArquivoLocal = Path.Combine(Util.PastaExecutavel, nomeArquivoXML);

            try
            {
                #region Geração do arquivo XML
                XElement doc = new XElement("DATAPACKET",
                    new XAttribute("Version", "2.0")
                );

                XElement eMetaData = new XElement("METADATA");
                XElement eFields = new XElement("FIELDS");

                XElement eField1 = new XElement("FIELD",
                    new XAttribute("attrname", "ID"),
                    new XAttribute("fieldtype", "i4"),
                    new XAttribute("readonly", "true"),
                    new XAttribute("SUBTYPE", "Autoinc")
                );

                XElement eField2 = new XElement("FIELD",
                    new XAttribute("attrname", "ID_COMANDA"),
                    new XAttribute("fieldtype", "string"),
                    new XAttribute("WIDTH", "60")
                );

                XElement eParams = new XElement("PARAMS",
                    new XAttribute("AUTOINCVALUE", ultimoIdFicha)
                );

                eFields.Add(eField1);
                eFields.Add(eField2);
                eMetaData.Add(eFields);
                eMetaData.Add(eParams);
                doc.Add(eMetaData);

                XElement eRowData = new XElement("ROWDATA");

                // The slash setting is read once for the whole loop, and here the barcode is
                // always used, regardless of the read-format profile.
                bool utilizaLeitura = ((string)LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CatracaUtilizaLeitura)) == "s";
                foreach (Data.FichaPreConta fcht in fichasAtivas)
                {
                    string campoLeitura = (utilizaLeitura ? "/" : String.Empty) + fcht.CodigoBarras;

                    XElement eRow = new XElement("ROW",
                        new XAttribute("ID", fcht.Id),
                        new XAttribute("ID_COMANDA", campoLeitura)
                    );
                    eRowData.Add(eRow);
                }
                doc.Add(eRowData);

                var fileLocal = new XDocument(
                    new XDeclaration("1.0", "UTF-8", "yes"),
                    doc
                );
                #endregion
                fileLocal.Save(caminhoArquivoLocal);
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.FALHA, string.Format("ERRO ao tentar criar/mover o arquivo de comunicação com a catraca ({0}): {1}", nomeArquivoXML, Util.GetExceptionDetails(ex)));
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Houve um erro na criação do arquivo de comunicação com a catraca.\r\nA exportação das fichas não foi concluída.",TiposMensagem.Erro);
                return;
            }

            //Move o arquivo da pasta local para a pasta de rede do servidor
            string caminhoArquivoRemoto = Path.Combine(pastaArquivosXML, nomeArquivoXML);

            int tentativas = 0;
            bool deuCerto = false;
            do
            {
                tentativas++;
                if (tentativas > 1)
                    Thread.Sleep(500);

                try
                {
                    // Uses the same three-attempt loop as the event path.
                    File.Move(caminhoArquivoLocal, caminhoArquivoRemoto);
                    deuCerto = true;
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.FALHA,
                        string.Format("ERRO ao tentar mover o arquivo {0} para {1} (tentativa {2}): {3}", caminhoArquivoLocal, caminhoArquivoRemoto, tentativas, Util.GetExceptionDetails(ex)));
                }

            } while (!deuCerto && tentativas < 3);

            // Only this path reports success to the user; the event methods stay silent when the
            // move works.
            if (deuCerto)
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O cadastro de fichas foi exportado para as catracas",TiposMensagem.Informacao);
            else
            {
                string mensagem = "ATENÇÃO! Houve um erro no envio do arquivo de comunicação com a catraca.\r\nA exportação das fichas não foi concluída.";
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem,TiposMensagem.Erro);
            }
        }

        /// <summary>
        /// Returns true only when the turnstile profile is 1 and the configured folder is non-blank
        /// and exists. A blank or missing folder shows a warning and returns false, and a disabled
        /// integration returns false without any message.
        /// </summary>
        public static bool Inicializar()
        {
            //Ativa a catraca
            if (((string)LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UtilizaCatraca)).ToInt32() == 1)
            {
                //Faz a leitura da pasta de arquivos XML configurada no sistema
                pastaArquivosXML = (string)LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PastaArquivosCatraca);

                // A blank value is rejected before Directory.Exists, so the user gets the more
                // specific "not configured" warning.
                if (Util.IsNullOrTrimEmpty(pastaArquivosXML))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O sistema está configurado para integração com catracas, mas a pasta para geração dos arquivos de comunicação não foi configurada.\r\n\r\n" +
                        "A comunicação com as catracas ficará desativada até que a pasta seja configurada corretamente.",TiposMensagem.Aviso);
                    return false;
                }

                if (!Directory.Exists(pastaArquivosXML))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O sistema está configurado para utilizar a pasta abaixo para comunicação com as catracas, mas essa pasta não existe.\r\n\r\n" +
                        pastaArquivosXML + "\r\n\r\n" +
                        "Por favor, verifique a pasta que o sistema das catracas está utilizando, e informe essa mesma pasta aqui no parâmetro do sistema.",TiposMensagem.Aviso);
                    return false;
                }

                return true;
            }

            return false;
        }
        #endregion
    }
}
