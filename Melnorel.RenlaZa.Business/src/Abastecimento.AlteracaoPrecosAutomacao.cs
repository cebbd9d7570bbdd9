/*
 * Sends each nozzle's current fuel price to the pump automation server as an XML document over
 * HTTP, and maps the server's per-nozzle replies back onto a list of results. The send is either
 * synchronous or runs on a low-priority background thread. It also reads nozzle totalizers from
 * the server's XML feed and resolves the automation record behind a pending fueling, checking the
 * open sale first and then a stored procedure. It writes a fixed-width text report of pending
 * fuelings when a till closes, and filters out pending fuelings whose price, quantity or total is
 * inconsistent. The price change depends on static state shared by the caller and the sender:
 * enderecoServidorPFCBI and webClient, which must be assigned before the sender runs; the results
 * list goes to the sender with its parameters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System.IO;
using System.Xml;
using NHibernate;
using System.Collections.Concurrent;
using System.Threading;

namespace Melnorel.RenlaZa.Business
{
    public partial class Abastecimento
    {
        /// <summary>
        /// Builds one RetornoAlteracaoPrecoBico per nozzle and adds an XML entry only for nozzles
        /// that pass every check, then sends the document. dentroPDV false forces the connection
        /// data to be reloaded. apenasBicosPrecoAlterado skips nozzles whose last sent price
        /// already equals the current one. On success, Resultado carries the per-nozzle list.
        /// </summary>
        public static ResultadoMetodo AlterarPrecosNasBombas(bool dentroPDV, bool apenasBicosPrecoAlterado)
        {
            // Without a last till record the price validity cannot be determined, so the method
            // stops before contacting the automation.
            if (Sistema.UltimoCaixa == null)
                return new ResultadoMetodo()
                {
                    Sucesso = false,
                    Mensagem = "Não foi possível determinar a vigência dos preços dos combustíveis"
                };

            // The nozzle status query also serves as a connectivity check: a thrown exception is
            // only logged, and the resulting null list falls into the "cannot connect" return
            // below.
            List<BicoSituacao> situacoesBicos = null;
            try
            {
                situacoesBicos = Abastecimento.ObterSituacaoBicos();
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.ControleEstoque, "Erro ao consultar situação dos bicos: " + Util.GetExceptionDetails(ex));
            }

            if (situacoesBicos == null || situacoesBicos.Count == 0)
                return new ResultadoMetodo()
                {
                    Sucesso = false,
                    Mensagem = $"Ocorreu um problema ao tentar se conectar ao PFCBI, verifique ele está funcionando corretamente."
                };

            // Logs a snapshot of every nozzle's situation, by enum name, before any price is
            // changed.
            string situacoesBicosString = "SITUAÇÕES DOS BICOS NO MOMENTO DA ALTERAÇÃO DOS PREÇOS:\r\n";
            foreach (BicoSituacao bicoSituacao in situacoesBicos)
            {
                situacoesBicosString += String.Format("Bico {0}: {1}\r\n", bicoSituacao.NumeroBico, Enum.GetName(typeof(SituacoesBico), bicoSituacao.Situacao));
            }
            Util.GerarLog(TiposLog.ControleEstoque, situacoesBicosString);

            // "Monta" o arquivo XML de alteração de preços
            string xmlAlteraPreco = "<MudancaPreco>\r\n";
            // Becomes true only when at least one Bico element is added to the XML. If it stays
            // false, nothing is sent.
            bool mudancaRealizada = false;
            List<Data.Bico> bicos = Bico.RecuperarTodos(true);
            // Caches the current price per fuel Id, so nozzles that share a fuel query it only
            // once. A fuel with no price is not cached, so each of its nozzles queries again.
            Dictionary<int, PrecoCombustivel> precosVerifiados = new Dictionary<int, PrecoCombustivel>();
            List<RetornoAlteracaoPrecoBico> retornoAlteracaoPrecoBicos = new List<RetornoAlteracaoPrecoBico>();
            // Becomes true as soon as any one nozzle is skipped because its price is unchanged.
            bool todosBicosJaComPrecoCorreto = false;
            // In asynchronous mode, collects nozzles whose UltimoPrecoEnviadoAutomacao is updated
            // before the server replies, so they can be saved right away.
            List<object> resultadosParaSalvar = new List<object>();

            foreach (Data.Bico bico in bicos)
            {
                // The result is added before any check runs, so every nozzle, whether skipped or
                // sent, appears in the returned list in the order Bico.RecuperarTodos returns
                // them.
                RetornoAlteracaoPrecoBico retornoAltPrecoBico = new RetornoAlteracaoPrecoBico();
                retornoAlteracaoPrecoBicos.Add(retornoAltPrecoBico);
                retornoAltPrecoBico.NumeroBico = bico.Id;
                if (bico.Tanque != null && bico.Tanque.Id > 0 && bico.Tanque.Combustivel != null && bico.Tanque.Combustivel.Id > 0 && !Util.IsNullOrTrimEmpty(bico.Tanque.Combustivel.Descricao))
                    retornoAltPrecoBico.NomeCombustivel = bico.Tanque.Combustivel.Descricao;
                else
                    retornoAltPrecoBico.NomeCombustivel = "** Combustível desconhecido **";

                // The checks run in a fixed order: not controlled by the automation, price change
                // disabled, no current price, price out of range, price unchanged. The first one
                // that matches sets Mensagem and skips the nozzle.
                if (bico.BicoFora)
                {
                    retornoAltPrecoBico.Mensagem = "Bico não controlado pela automação";
                    continue;
                }

                if (!bico.MudancaPreco)
                {
                    retornoAltPrecoBico.Mensagem = "Atualização de preço desativada para esse bico";
                    continue;
                }

                if (bico.Tanque == null || bico.Tanque.Combustivel == null)
                {
                    retornoAltPrecoBico.Mensagem = "Preço vigente do combustível não encontrado";
                    continue;
                }

                if (!precosVerifiados.ContainsKey(bico.Tanque.Combustivel.Id))
                {
                    PrecoCombustivel pc = Combustivel.RecuperarPrecoVigente(bico.Tanque.Combustivel, true);
                    if (pc == null)
                    {
                        retornoAltPrecoBico.Mensagem = "Preço vigente do combustível não encontrado";
                        continue;
                    }

                    precosVerifiados.Add(bico.Tanque.Combustivel.Id, pc);
                }

                // The nozzle itself turns its fuel's current price into its own unit price.
                double precoUnitario = bico.ObterPrecoUnitario(precosVerifiados[bico.Tanque.Combustivel.Id]);

                // Accepted range is greater than 0 and at most 99. For example, 5.899 passes,
                // while 0 or 120 is rejected.
                if (precoUnitario <= 0 || precoUnitario > 99)
                {
                    retornoAltPrecoBico.Mensagem = "Preço vigente do combustível inválido";
                    continue;
                }

                // A differing price only sets PrecoDiferente. An equal price is still sent unless
                // apenasBicosPrecoAlterado is set.
                if (bico.UltimoPrecoEnviadoAutomacao != precoUnitario)
                    retornoAltPrecoBico.PrecoDiferente = true;
                else if (apenasBicosPrecoAlterado)
                {
                    todosBicosJaComPrecoCorreto = true;
                    retornoAltPrecoBico.Mensagem = "O preço não sofreu alteração";
                    continue;
                }

                int numeroDecimaisAlterarNasBombas = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NumeroDecimaisAlterarPrecoNaBomba));

                xmlAlteraPreco += "    <Bico>\r\n";
                xmlAlteraPreco += string.Format("      <Bico_id>{0}</Bico_id>\r\n", bico.Id);
                // Nivel is the nozzle's TipoVenda, or 0 when it is null.
                xmlAlteraPreco += string.Format("      <Nivel>{0}</Nivel>\r\n", bico.TipoVenda.GetValueOrDefault());
                // The price is sent as an integer scaled by 10 to the configured number of
                // decimals. For example, 5.899 with 3 decimals becomes 5899, and with 2 decimals
                // becomes Math.Round(589.9) = 590.
                xmlAlteraPreco += string.Format("      <Preco>{0}</Preco>\r\n", Math.Round(precoUnitario * Math.Pow(10, numeroDecimaisAlterarNasBombas)));
                xmlAlteraPreco += "    </Bico>\r\n";

                // In asynchronous mode the nozzle records the sent price and is reported as
                // successful before any reply arrives. The later reply may still overwrite Sucesso
                // and Mensagem on these same result objects.
                if (Sistema.HabilitarAlteracaoAssincronaPrecosAutomacaoBombas)
                {
                    bico.UltimoPrecoEnviadoAutomacao = precoUnitario;
                    resultadosParaSalvar.Add(bico);

                    retornoAltPrecoBico.Mensagem = "Preço enviado para a automação";

                    // Forçando valor pois ainda não houve retorno do PFCBI
                    retornoAltPrecoBico.Sucesso = true;
                }

                // NovoPreco is the value the synchronous path later copies into
                // UltimoPrecoEnviadoAutomacao for nozzles the server confirms.
                retornoAltPrecoBico.NovoPreco = precoUnitario;

                mudancaRealizada = true;
            }

            // When no Bico element was built, the method reports success only if
            // apenasBicosPrecoAlterado is set and at least one nozzle was skipped as unchanged.
            // Otherwise it fails and returns the per-nozzle list explaining each skip.
            if (!mudancaRealizada)
            {
                if (todosBicosJaComPrecoCorreto && apenasBicosPrecoAlterado)
                    return new ResultadoMetodo(true);
                else
                {
                    return new ResultadoMetodo()
                    {
                        Sucesso = false,
                        Resultado = retornoAlteracaoPrecoBicos,
                        Mensagem = "Não foram encontrados preços vigentes para os combustíveis"
                    };
                }
            }

            xmlAlteraPreco += "</MudancaPreco>";
            Util.GerarLog(TiposLog.ControleEstoque, "Enviando comando alteração de preços nas bombas:\r\n\r\n" + xmlAlteraPreco, TiposLogComunicacao.Saida);


            // Connection data is reloaded when the call comes from outside the PDV or when no
            // server address is known yet.
            if (!dentroPDV || Util.IsNullOrTrimEmpty(enderecoServidorPFCBI))
                inicializarDadosConexaoPFCBI();

            // The sender takes a single object because it also serves as a thread start routine.
            // The array packs the XML with the same Bico instances, so the synchronous path can
            // update and save them.
            object[] parametros = new object[] { xmlAlteraPreco, bicos, retornoAlteracaoPrecoBicos };
            // The shared static list is assigned before the send starts; the sender writes the
            // server's replies into the objects of the list it receives in the array.
            resultadoAlteracaoPrecosAutomacao = retornoAlteracaoPrecoBicos;
            if (Sistema.HabilitarAlteracaoAssincronaPrecosAutomacaoBombas)
            {
                // A background thread does not keep the process alive on exit. It runs at the
                // lowest priority in a single-threaded apartment.
                Thread threadAlteraPrecoNasBombas = new Thread(enviarAlteracaoPrecosParaPFCBI);
                threadAlteraPrecoNasBombas.Priority = ThreadPriority.Lowest;
                threadAlteraPrecoNasBombas.IsBackground = true;
                threadAlteraPrecoNasBombas.SetApartmentState(ApartmentState.STA);
                threadAlteraPrecoNasBombas.Start(parametros);

                // Nozzles are saved right after the thread starts, without waiting for its reply,
                // which may still be pending.
                if (!Util.IsNullOrEmpty(resultadosParaSalvar))
                    DAO.SalvarListaObjetos(resultadosParaSalvar);
            }
            else
            {
                // In synchronous mode the sender rethrows, so any failure in the send or in
                // parsing the reply becomes a failed result carrying the exception details.
                try
                {
                    enviarAlteracaoPrecosParaPFCBI(parametros);
                }
                catch (Exception ex)
                {
                    return new ResultadoMetodo()
                    {
                        Sucesso = false,
                        Mensagem = Util.GetExceptionDetails(ex),
                        Resultado = null
                    };
                }
            }

            // Reads the shared list back. In asynchronous mode the reply has usually not arrived
            // yet, so entries still show "Preço enviado para a automação".
            retornoAlteracaoPrecoBicos = resultadoAlteracaoPrecosAutomacao;
            return new ResultadoMetodo()
            {
                Sucesso = true,
                Resultado = retornoAlteracaoPrecoBicos
            };
        }

        /// <summary>
        /// Posts the XML, parses the reply and updates the shared result list. In asynchronous mode
        /// errors are only logged. In synchronous mode they are rethrown to AlterarPrecosNasBombas.
        /// </summary>
        private static void enviarAlteracaoPrecosParaPFCBI(object parametrosRecebidos)
        {
            try
            {
                object[] parametros = (object[])parametrosRecebidos;

                string xmlAlteraPreco = parametros[0].ToString();
                List<Data.Bico> bicos = (List<Data.Bico>)parametros[1];
                List<RetornoAlteracaoPrecoBico> resultadosAlteracao = (List<RetornoAlteracaoPrecoBico>)parametros[2];

                ConexaoWeb conexao = new ConexaoWeb();
                conexao.WebPostRequest("http://" + enderecoServidorPFCBI + "/mudanca_preco_bico", true);
                conexao.Add(xmlAlteraPreco, xmlAlteraPreco);

                // The asynchronous send waits up to 20 minutes (1200 seconds). The synchronous
                // send uses the configured number of seconds.
                int timeoutSegundos = Sistema.HabilitarAlteracaoAssincronaPrecosAutomacaoBombas ? (int)TimeSpan.FromMinutes(20).TotalSeconds : (int)Sistema.SegundosTimeoutAlteracaoPrecosAutomacaoBombas;
                string resultadoAutomacao = conexao.GetResponse(timeoutSegundos);

                // The reply text is encoded as UTF-8 and loaded into an XmlDocument. A malformed
                // reply throws and ends in the catch below.
                byte[] bytesResultado = Encoding.UTF8.GetBytes(resultadoAutomacao);
                MemoryStream streamResultado = new MemoryStream(bytesResultado);
                streamResultado.Flush();
                streamResultado.Position = 0;
                XmlDocument xmlResultado = new XmlDocument();
                xmlResultado.Load(streamResultado);
                streamResultado.Close();
                Util.GerarLog(TiposLog.ControleEstoque, "Retorno do comando alteração de preços nas bombas:\r\n\r\n" + xmlResultado.InnerText, TiposLogComunicacao.Entrada);

                // If the first Exception element carries a non-blank message attribute, it is
                // thrown as an exception, so no nozzle result is updated from that reply.
                XmlNodeList excecoes = xmlResultado.GetElementsByTagName("Exception");
                if (!Util.IsNullOrEmpty((IEnumerable)excecoes) && !Util.IsNullOrEmpty((IEnumerable)excecoes[0].Attributes))
                {
                    string mensagemExcecao = excecoes[0].Attributes["message"].InnerText;
                    if (!Util.IsNullOrTrimEmpty(mensagemExcecao))
                        throw new Exception(mensagemExcecao);
                }

                // Each child of the first MudancaPreco element describes one nozzle. Its first
                // child holds the nozzle number; its second child's name, compared
                // case-insensitively to "ok", decides success, and that child's text becomes the
                // message. Nozzles absent from the reply keep their earlier values.
                foreach (XmlNode noBico in xmlResultado.GetElementsByTagName("MudancaPreco").Item(0).ChildNodes)
                {
                    foreach (RetornoAlteracaoPrecoBico resultado in resultadosAlteracao)
                    {
                        // Matches on NumeroBico, which holds bico.Id, and stops at the first
                        // match.
                        if (resultado.NumeroBico == Util.ToInt32(noBico.ChildNodes[0].InnerText))
                        {
                            resultado.Sucesso = noBico.ChildNodes[1].Name.ToLower() == "ok";
                            resultado.Mensagem = noBico.ChildNodes[1].InnerText;
                            break;
                        }
                    }
                }

                // In asynchronous mode the prices were already saved before sending, so only a
                // summary is logged. A failed nozzle keeps its updated
                // UltimoPrecoEnviadoAutomacao.
                if (Sistema.HabilitarAlteracaoAssincronaPrecosAutomacaoBombas)
                {
                    string resultadoAlteracaoPrecoString = "RESULTADOS DA ALTERAÇÃO DE PREÇOS:\r\n";
                    // Each line shows OK, or the server's message, or "Sem mensagem" when there is
                    // none.
                    foreach (RetornoAlteracaoPrecoBico result in resultadosAlteracao)
                        resultadoAlteracaoPrecoString += String.Format("Bico {0}: {1}", result.NumeroBico, (result.Sucesso ? "OK" : (result.Mensagem ?? "Sem mensagem")) + "\r\n");
                    Util.GerarLog(TiposLog.ControleEstoque, resultadoAlteracaoPrecoString);
                }
                else
                {
                    // Atualiza os bicos com os preços sendo alterados
                    List<object> bicosSalvar = new List<object>();

                    // In synchronous mode only nozzles the server confirmed get their last sent
                    // price updated, so a failed nozzle still compares as different on the next
                    // run.
                    foreach (RetornoAlteracaoPrecoBico resultado in resultadosAlteracao)
                    {
                        if (!resultado.Sucesso)
                            continue;

                        foreach (Data.Bico bico in bicos)
                        {
                            if (bico.Id == resultado.NumeroBico)
                            {
                                bico.UltimoPrecoEnviadoAutomacao = resultado.NovoPreco;
                                bicosSalvar.Add(bico);
                                break;
                            }
                        }
                    }

                    if (!Util.IsNullOrEmpty(bicosSalvar))
                        DAO.SalvarListaObjetos(bicosSalvar);
                }
            }
            catch (Exception ex)
            {
                string mensagemErro = Util.GetExceptionDetails(ex);
                Util.GerarLog(TiposLog.ControleEstoque, "Erro na atualização de preços das bombas:\r\n" + mensagemErro);

                // The error is rethrown only in synchronous mode, where the caller turns it into a
                // failed result. On the background thread it is swallowed, because an unhandled
                // exception on a thread ends the process.
                if (!Sistema.HabilitarAlteracaoAssincronaPrecosAutomacaoBombas)
                    throw ex;
            }
        }

        /// <summary>
        /// Reads encerrantes.xml from the automation server and returns each nozzle's Id with its
        /// totalizer. It returns null on any failure outside the per-row parsing.
        /// </summary>
        public static List<EncerranteAtualBico> LerEncerrantesBicosAutomacao()
        {
            List<EncerranteAtualBico> encerrantesBicos = new List<EncerranteAtualBico>();
            Stream stream = null;

            try
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Lendo encerrantes dos bicos");

                // The client is created lazily. EncerrarConexaoPFCBI clears it, so the next read
                // initialises it again.
                if (webClient == null)
                    inicializarDadosConexaoPFCBI();

                stream = webClient.OpenRead("http://" + enderecoServidorPFCBI + "/encerrantes.xml");

                // Grava nos Logs o retorno o XML com os encerrantes conforme PFCBI enviou
                if (Sistema.GerarLogsAdicionais)
                {
                    // The network stream cannot be rewound, so it is copied into a stream that can
                    // be read once for the log and then reset to position 0 for the DataSet.
                    stream = Util.CopyStream(stream);

                    StreamReader sr = new StreamReader(stream);
                    string retornoEncerrantes = sr.ReadToEnd();
                    Util.GerarLog(TiposLog.ControleEstoque, "Retorno do comando de leitura dos encerrantes dos bicos:\r\n" + retornoEncerrantes, TiposLogComunicacao.Entrada);
                    try
                    {
                        // Also writes a copy to the working directory. Write errors are ignored so
                        // they cannot stop the reading.
                        File.WriteAllText("pfcbi_Encerrantes.xml", retornoEncerrantes);
                    }
                    catch { }
                    
                    stream.Position = 0;
                }

                // datasetXML is a static field and is replaced on every call.
                datasetXML = new DataSet();
                datasetXML.ReadXml(stream);
                stream.Close();


                // Reads the second table of the DataSet: column 0 is the nozzle Id and column 1
                // the totalizer. A bad row is logged and skipped, so a partial list can still be
                // returned.
                foreach (DataRow ds in datasetXML.Tables[1].Rows)
                {
                    try
                    {
                        EncerranteAtualBico encerranteAtualBico = new EncerranteAtualBico();
                        encerranteAtualBico.Bico = new Data.Bico();
                        encerranteAtualBico.Bico.Id = Util.ToInt32(ds[0].ToString());
                        encerranteAtualBico.Encerrante = Util.ToDouble(ds[1].ToString());

                        encerrantesBicos.Add(encerranteAtualBico);
                    }
                    catch (Exception ex)
                    {
                        Util.GerarLog(TiposLog.ControleEstoque, "Erro ao tratar o retorno da leitura dos encerrantes dos bicos: " + Util.GetExceptionDetails(ex));
                    }
                }

                // The status message is hidden on both the success path and the error path.
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }
            catch (Exception ex)
            {
                if (stream != null)
                    stream.Close();
                Util.GerarLog(TiposLog.ControleEstoque, "Erro ao ler os encerrantes dos bicos: " + Util.GetExceptionDetails(ex));
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                // Returning null lets callers tell a failed read apart from an empty list.
                return null;
            }

            return encerrantesBicos;
        }

        /// <summary>
        /// Primeiramente procura na venda que está aberta no momento, caso não estiver
        /// busca no banco de dados.
        /// </summary>
        /// <param name="ap"></param>
        /// <returns></returns>
        public static AbastecimentoAutomacao ObterAbastecimentoAutomacaoAPartirAbastecimentoPendente(AbastecimentoPendente ap)
        {
            return ObterAbastecimentoAutomacaoAPartirAbastecimentoPendente(ap, PDV.VendaAtual);
        }

        /// <summary>
        /// Resolves the record in three steps: a matching item in the open sale (returning that
        /// in-memory instance), then the Id already on the pending fueling, then the stored
        /// procedure. It returns null when none of these yields an Id.
        /// </summary>
        public static AbastecimentoAutomacao ObterAbastecimentoAutomacaoAPartirAbastecimentoPendente(AbastecimentoPendente ap, Data.Venda venda)
        {
            AbastecimentoAutomacao retorno = null;
            bool abastecimentoIncluido = false;

            // The sale is searched only when it has started and the pending fueling already
            // references an automation record.
            if (venda != null && venda.Iniciada && ap.AbastecimentoAutomacao != null)
            {
                foreach (ItemVenda item in venda.Itens)
                {
                    if (item.AbastecimentoAutomacao != null && item.AbastecimentoAutomacao.Id == ap.AbastecimentoAutomacao.Id)
                    {
                        retorno = item.AbastecimentoAutomacao;
                        break;
                    }
                }
            }

            if (retorno == null)
            {
                int idAbastecimentoAutomacao = 0;
                if (ap.AbastecimentoAutomacao != null && ap.AbastecimentoAutomacao.Id > 0)
                {
                    idAbastecimentoAutomacao = ap.AbastecimentoAutomacao.Id;
                }
                else
                {
                    // The procedure returns the automation Id and a short flag, where 1 marks the
                    // fueling as already included.
                    string sql = "SELECT idAbastAutomacao, abastecimentoIncluido FROM USP_OBTEM_ABAST_AUTOMACAO (:idAbastecimentoPendente)";
                    try
                    {
                        ISQLQuery consulta = Sistema.Sessao.CreateSQLQuery(sql);
                        consulta.SetParameter("idAbastecimentoPendente", ap.Id);
                        object retornoConsulta = consulta.UniqueResult();

                        if (retornoConsulta != null && retornoConsulta is object [])
                        {
                            // If a column comes back with a different type, the "as" casts yield
                            // null and then 0, so no record is looked up.
                            idAbastecimentoAutomacao = (((object[])retornoConsulta)[0] as int?).GetValueOrDefault();
                            abastecimentoIncluido = (((object[])retornoConsulta)[1] as short?).GetValueOrDefault() == 1;
                        }
                        else
                        {
                            Util.GerarLog(TiposLog.ControleEstoque, "Retorno incorreto da procedure USP_OBTEM_ABAST_AUTOMACAO!");
                        }
                    }
                    catch (Exception ex)
                    {
                        Util.GerarLog(TiposLog.ControleEstoque, "ERRO ao consultar ID Abast. Automação através da procedure: " + Util.GetExceptionDetails(ex));
                    }
                }

                // An Id of 0 means nothing was found, and the method returns null.
                if (idAbastecimentoAutomacao > 0)
                {
                    retorno = DAO.RecuperarUnico<AbastecimentoAutomacao>(idAbastecimentoAutomacao);
                    if (retorno != null && retorno.Id > 0)
                    {
                        // Atualizar hash code sem Abast. Automação PAF-ECF para não correr risco de ficar sem essa informação depois
                        if (CacheDados.UFAdotaPAFECF && retorno.HashCodePAFECF == 0)
                        {
                            // Only an Id obtained from the procedure can set
                            // abastecimentoIncluido, so the forced range hash update happens only
                            // on that path.
                            ComandoBD cmdAtualizaHashCode = new ComandoBD(retorno, TipoComandoBD.Update);
                            if (abastecimentoIncluido)
                            {
                                cmdAtualizaHashCode.ForcarAtualizacaoHashCodeFaixaTabela = true;
                            }
                            DAO.ExecutarComandosTransacionados(new List<ComandoBD>() { cmdAtualizaHashCode }, Sistema.Sessao, false);
                        }
                    }

                    // Stores the result on the pending fueling so later calls take the direct-Id
                    // path. It is assigned even when the retrieval returned null.
                    if (ap.AbastecimentoAutomacao == null || !(ap.AbastecimentoAutomacao.Id > 0))
                        ap.AbastecimentoAutomacao = retorno;
                }
            }

            return retorno;
        }

        /// <summary>
        /// Both ref values are reset to 0 and stay 0 when pump automation is off. The file goes to
        /// PastaLogs and its name is built from the movement date, the two-digit turn (turn 1 gives
        /// "TN01") and the terminal number, overwriting any earlier file with the same name.
        /// </summary>
        internal static void GerarArquivoTextoRelatorioAbastecimentosPendentesFechamentoCaixa(Data.Caixa caixaFechado, ref int qtdeAbastecimentos, ref double valorTotalAbastecimentos)
        {
            valorTotalAbastecimentos = 0;
            qtdeAbastecimentos = 0;
            if (Sistema.UtilizaAutomacaoBombas)
            {
                List<AbastecimentoPendente> abas = RecuperarListaAbastecimentosPendentes(true);
                Dictionary<int, PrecoCombustivel> precosCombustivelVigente = new Dictionary<int, PrecoCombustivel>();
                string nomeArquivo = "CFWin_AbastecimentosPendentes_" + caixaFechado.DataMovimento.ToString("ddMMyyyy") + "_TN" + caixaFechado.Turno.ToString("00") + "_PDV" + Sistema.NumeroTerminal.ToString() + ".txt";
                StreamWriter sw = new StreamWriter(Util.PastaLogs + "\\" + nomeArquivo);
                try
                {
                sw.WriteLine(new string('=', 77));
                sw.WriteLine($"ABASTECIMENTOS PENDENTES - CX: {caixaFechado.DataMovimento.ToString("dd/MM/yyyy")}  TURNO: {caixaFechado.Turno}  PDV: {Sistema.NumeroTerminal}");
                sw.WriteLine(new string('=', 77));
                sw.WriteLine("");
                if (Util.IsNullOrEmpty(abas))
                    sw.WriteLine("Não havia abastecimentos pendentes no momento do fechamento do caixa.");
                else
                {
                    sw.WriteLine("BICO DATA       HORA     COMB.     QTDE PRC.SIS    VALOR ENCERRANTE PRC.BOMBA");
                    sw.WriteLine(new string('-', 77));
                    valorTotalAbastecimentos = 0;
                    foreach (AbastecimentoPendente ap in abas)
                    {
                        // Only fuelings that pass this test are printed and added to the total.
                        // qtdeAbastecimentos still counts every item in the list.
                        if (AbastecimentoPendenteContemCombustivel(ap))
                        {
                            // Current prices are cached per fuel Id. A fuel without a price is not
                            // cached and is looked up again for each of its fuelings.
                            if (!precosCombustivelVigente.ContainsKey(ap.Combustivel.Id))
                            {
                                PrecoCombustivel pc = Combustivel.RecuperarPrecoVigente(ap.Combustivel);
                                if (pc != null)
                                    precosCombustivelVigente.Add(ap.Combustivel.Id, pc);
                            }

                            double preco = 0;
                            if (precosCombustivelVigente.ContainsKey(ap.Combustivel.Id))
                                preco = ap.Bico.ObterPrecoUnitario(precosCombustivelVigente[ap.Combustivel.Id]);

                            // Falls back to the unit price the pump recorded when no current price
                            // exists or it is not positive.
                            if (preco <= 0)
                                preco = ap.PrecoUnitario;

                            // Column widths are 5+19+6+9+8+9+11+10 = 77, matching the separator
                            // lines. A nozzle name longer than 5 characters is not cut and shifts
                            // the rest of the row.
                            string s = string.Format("{0}{1}{2}{3}{4}{5}{6}{7}"
                                , ap.NomeBico.PadRight(5)
                                , ap.DataHoraAutomacao.ToString("dd/MM/yyyy HH:mm:ss")
                                , ap.Combustivel.Id.ToString().PadLeft(6)
                                , ap.Quantidade.ToString("0.000").PadLeft(9)
                                , preco.ToString("0.000").PadLeft(8)
                                , ap.ValorTotal.ToString("0.00").PadLeft(9)
                                , ap.EncerranteFinal.ToString("0.000").PadLeft(11)
                                , ap.PrecoUnitario.ToString("0.000").PadLeft(10));
                            sw.WriteLine(s);
                            // Rounding after each addition keeps the running total at 2 decimals.
                            valorTotalAbastecimentos = Math.Round(valorTotalAbastecimentos + ap.ValorTotal, 2);
                        }
                    }
                    qtdeAbastecimentos = abas.Count;
                    sw.WriteLine("");
                    // The 59-space indent places the labels under the right-hand columns.
                    sw.WriteLine(new string(' ', 59) + string.Format("QTDE : {0}", qtdeAbastecimentos.ToString()));
                    // "c" formats the total with the current culture's currency.
                    sw.WriteLine(new string(' ', 59) + string.Format("TOTAL: {0}", valorTotalAbastecimentos.ToString("c")));

                }
                sw.Flush();
                }
                finally
                {
                    sw.Close();
                }
            }
        }

        /// <summary>
        /// Only drops the client reference, so the next totalizer read calls
        /// inicializarDadosConexaoPFCBI again. The log line is written only when a client existed.
        /// </summary>
        internal static void EncerrarConexaoPFCBI()
        {
            if (webClient != null)
            {
                webClient = null;
                Util.GerarLog(TiposLog.ControleEstoque, "Encerrou conexão com PFCBI");
            }
        }

        /// <summary>
        /// Works in two passes. The first keeps fuelings whose fuel or product data fall within
        /// limits. The second repairs or drops accepted items with a non-positive price or a total
        /// of at most 0.02.
        /// </summary>
        private static List<AbastecimentoPendente> validarCoerenciaDadosAbastecimentos(List<AbastecimentoPendente> abastecimentos)
        {
            int qtdeInicial = abastecimentos.Count;

            // The maximum total per fuel Id is read from the profiles once and cached in
            // CacheDados. In the POS WiFi application, a session is configured first if none
            // exists.
            if (Util.IsNullOrEmpty(CacheDados.ValoresMaximosAceitosAbastecimentosAutomacao))
            {
                if (Sistema.Sessao == null && CacheDados.ExecutandoAplicativoPOSWiFi)
                    Sistema.ConfigurarSessao(Sistema.Conexao);

                List<Data.Combustivel> combustiveis = Combustivel.RecuperarTodos();
                CacheDados.ValoresMaximosAceitosAbastecimentosAutomacao = new Dictionary<int, double>();
                foreach (Data.Combustivel c in combustiveis)
                    CacheDados.ValoresMaximosAceitosAbastecimentosAutomacao.Add(c.Id, Util.ToDouble(LeituraPerfis.LerValorPerfilCombustiveis(PerfisLogicos.ValorMaximosAceitosAbastecimentosAutomacao, c.Id)));
            }

            List<AbastecimentoPendente> abastecimentosAceitos = new List<AbastecimentoPendente>();

            // A value of 0 disables the price ceiling. Otherwise the unit price must be strictly
            // below it.
            double maxPrecoCombustivel = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ValorMaximoAceitoPrecoCombustivel));

            foreach (AbastecimentoPendente a in abastecimentos)
            {
                // Fuel rule: valid fuel Id, price below the ceiling, quantity above 0.003 (so
                // 0.003 is rejected and 0.004 accepted), and total not above that fuel's cached
                // maximum. With a maximum of 500, a total of 499.99 passes and 500.01 does not.
                if (a.Combustivel != null && a.Combustivel.Id > 0 && (a.PrecoUnitario < maxPrecoCombustivel || maxPrecoCombustivel == 0) && a.Quantidade > 0.003 && a.ValorTotal <= CacheDados.ValoresMaximosAceitosAbastecimentosAutomacao[a.Combustivel.Id])
                {
                    abastecimentosAceitos.Add(a);
                }

                // Valida produtos no pód equipamento
                if (a.Produto != null && a.Produto.Id > 0 && (a.PrecoUnitario < maxPrecoCombustivel || maxPrecoCombustivel == 0) && a.Quantidade > 0.003)
                {
                    abastecimentosAceitos.Add(a);
                }
            }
            // Counts how many items the first pass did not accept. It is logged only when extra
            // logging is on.
            int qtdeValoresRuinsDesprezados = qtdeInicial - abastecimentosAceitos.Count;
            if (Sistema.GerarLogsAdicionais && qtdeValoresRuinsDesprezados > 0)
                Util.GerarLog(TiposLog.ControleEstoque, "Abastecimentos ignorados devido à valores inconsistentes: " + qtdeValoresRuinsDesprezados.ToString());

            if (Sistema.Sessao == null && CacheDados.ExecutandoAplicativoPOSWiFi)
                Sistema.ConfigurarSessao(Sistema.Conexao);

            // Items already accepted but with a non-positive price or a total of at most 0.02 go
            // through the repair pass.
            List<AbastecimentoPendente> aboastecimentosComValoresSuspeitos = abastecimentosAceitos.Where(a => a.PrecoUnitario <= 0 || a.ValorTotal <= 0.02).ToList();
            if (!Util.IsNullOrEmpty(aboastecimentosComValoresSuspeitos))
            {
                foreach (AbastecimentoPendente ap in aboastecimentosComValoresSuspeitos)
                {
                    if (ap.PrecoUnitario <= 0)
                    {
                        // A missing price is replaced by the nozzle's current price. If no current
                        // price exists, the item is dropped.
                        PrecoCombustivel precoVigenteCombustivel = Combustivel.RecuperarPrecoVigente(ap.Combustivel);
                        if (precoVigenteCombustivel == null)
                        {
                            Util.GerarLog(TiposLog.ControleEstoque, string.Format("Recebido abastecimento com preço zerado ou negativo (ID = {0}), não conseguiu recuperar preço vigente, desprezando abastecimento - Bico: {1} - Combustível: {2}", ap.Id, ap.Bico.Id, ap.Descricao));
                            abastecimentosAceitos.Remove(ap);
                            // The dropped item skips the total check below.
                            continue;
                        }
                        else
                        {
                            ap.PrecoUnitario = ap.Bico.ObterPrecoUnitario(precoVigenteCombustivel);
                            Util.GerarLog(TiposLog.ControleEstoque, string.Format("Recebido abastecimento com preço zerado ou negativo (ID = {0}), atribuindo preço vigente ({1:c}) - Bico: {2} - Combustível: {3}", ap.Id, ap.PrecoUnitario, ap.Bico.Id, ap.Descricao));
                        }
                    }

                    // The price repaired above feeds this recalculation. The total is truncated
                    // rather than rounded: 10.237 × 5.899 = 60.388063 becomes 60.38.
                    if (ap.ValorTotal <= 0.02)
                    {
                        if (ap.Quantidade > 0 && ap.PrecoUnitario > 0)
                        {
                            ap.ValorTotal = Util.TruncarValor(ap.Quantidade * ap.PrecoUnitario, 2);
                            Util.GerarLog(TiposLog.ControleEstoque, string.Format("Recebido abastecimento com valor zerado ou negativo (ID = {0}), recalculando valor ({1:c}) - Bico: {2} - Combustível: {3}", ap.Id, ap.ValorTotal, ap.Bico.Id, ap.Descricao));
                        }
                        else
                        {
                            Util.GerarLog(TiposLog.ControleEstoque, string.Format("Recebido abastecimento com preço, valor e quantidade zerados ou negativos (ID = {0}), desprezando abastecimento - Bico: {1} - Combustível: {2}", ap.Id, ap.Bico.Id, ap.Descricao));
                            // The loop runs over the separate suspect list, so removing items from
                            // the accepted list does not disturb it.
                            abastecimentosAceitos.Remove(ap);
                        }
                    }
                }
            }

            return abastecimentosAceitos;
        }

        /// <summary>
        /// Discards the tax message output and forwards to the overload that returns it.
        /// </summary>
        public static IList PrepararAbastecimentosParaGeracaoVendaAutomatica(List<AbastecimentoPendente> abastecimentosPendentes, List<ItemSaldoCupomRemanescente> itensSaldoRemanescente, bool baixaAutomaticaAbastecimentos)
        {
            string mensagemLeiDeOlhoNoImposto;
            return PrepararAbastecimentosParaGeracaoVendaAutomatica(abastecimentosPendentes, itensSaldoRemanescente, out mensagemLeiDeOlhoNoImposto, baixaAutomaticaAbastecimentos);
        }

        /// <summary>
        /// Discards the customer message output and forwards to the full overload.
        /// </summary>
        public static IList PrepararAbastecimentosParaGeracaoVendaAutomatica(List<AbastecimentoPendente> abastecimentosPendentes, List<ItemSaldoCupomRemanescente> itensSaldoRemanescente, out string mensagemLeiDeOlhoNoImposto, bool baixaAutomaticaAbastecimentos)
        {
            string mensagemAbastecimentoCliente;
            return PrepararAbastecimentosParaGeracaoVendaAutomatica(abastecimentosPendentes, itensSaldoRemanescente, out mensagemLeiDeOlhoNoImposto, baixaAutomaticaAbastecimentos, out mensagemAbastecimentoCliente);
        }
    }
}
