/*
 * Talks to the PFSOA server over two channels. A REST channel keeps its base address and session
 * id in static fields, and criarConexaoRestPFSOA fills them the first time an NF-e or signing call
 * needs them. A SOAP client is created by CriarConexaoPFSOA and is used by the text-command
 * queries. The REST methods post to the server, read the reply, and turn any failure into a logged
 * message shown to the user plus a null result. The vehicle history query sends a command through
 * acionarMetodoPFSOA, checks the reply's status line in validarRetornoPFSOA, then cuts each
 * fixed-width body line into a HistoricoVendasVeiculo. CriarConexaoPFSOA must run before any SOAP
 * query, and EncerrarConexaoPFSOA logs out that same client.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Melnorel.RenlaZa.ComunicacaoPFSOA;
using Melnorel.RenlaZa.ComunicacaoPFSOA.PFQuita;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;


namespace Melnorel.RenlaZa.IntegracaoPFSOA
{
    public static class Operacoes
    {
        /// <summary>
        /// Set only by CriarConexaoPFSOA. While it is null, acionarMetodoPFSOA returns a failed
        /// result and EncerrarConexaoPFSOA does nothing.
        /// </summary>
        private static PFQuitaClient client = null;
        /// <summary>
        /// Stays empty until a REST login succeeds. Each REST method logs in only while it is
        /// empty, so once set it is reused by every later call.
        /// </summary>
        public static string sessionIdPFSOA = string.Empty;
        /// <summary>
        /// Sent with every SOAP query, and null until InformarNumeroSerieHD is called.
        /// </summary>
        private static string numeroSerialHD = null;

        /// <summary>
        /// The cached REST base address, including scheme and port. It is rebuilt only while blank,
        /// so profile changes made after it is first built are not read again.
        /// </summary>
        private static string enderecoServidor = null;

        /// <summary>
        /// Informa o número de série do disco rígido para que seja utilizado na comunicação com o PFSOA.
        /// </summary>
        /// <param name="numSerieHD">Número de série do disco rígido.</param>
        public static void InformarNumeroSerieHD(string numSerieHD)
        {
            numeroSerialHD = numSerieHD;
        }

        private static void criarConexaoRestPFSOA()
        {
            // A failed login leaves the built address in place, so the next call retries the login
            // against the same address without reading the profiles again.
            if (Util.IsNullOrTrimEmpty(enderecoServidor))
            {
                enderecoServidor = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.renlaza_host_ip_pfsoa);
                if (Util.IsNullOrTrimEmpty(enderecoServidor))
                {
                    // Returning here leaves sessionIdPFSOA empty, and that makes every REST caller
                    // return null.
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O endereço do PFSOA não foi configurado.", TiposMensagem.Information);
                    return;
                }
                int portaServidor = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.renlaza_porta_host_ip_pfsoa));
                if (portaServidor > 0)
                {
                    enderecoServidor = enderecoServidor + ":" + portaServidor.ToString();
                }
                // This prefix test ignores case. The SOAP endpoint built in CriarConexaoPFSOA uses
                // a test that is case-sensitive.
                if (!enderecoServidor.ToLower().StartsWith("http://"))
                {
                    enderecoServidor = "http://" + enderecoServidor;
                }
            }
            try
            {
                ConexaoWeb con = new ConexaoWeb();
                // The reply is expected to be XML whose Login root holds a SessionID element.
                con.WebPostRequest(enderecoServidor + "/rest/session/login?user_name='sysdba'&password='PFSOA_PASSWORD_PLACEHOLDER'");
                string responseString = con.GetResponse();
                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();   //* create an xml document object.
                xmlDoc.LoadXml(responseString);
                // If either element is missing, the XmlDocument indexer yields null and reading
                // InnerText throws. The catch below handles that, and the session id stays empty.
                sessionIdPFSOA = xmlDoc["Login"]["SessionID"].InnerText;
            }
            catch (Exception ex)
            {
                // The error is shown as a warning and is not rethrown, so callers learn of the
                // failure only because sessionIdPFSOA is still empty.
                string msg = "Não foi possível abrir a conexão com o PFSOA\r\n\r\nDetalhes: " + Util.GetExceptionDetails(ex);
                Util.GerarLog(TiposLog.Erro, "ERRO: " + msg);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msg, Data.Enum.TiposMensagem.Warning);
            }
        }

        public static ResultadoMetodo CriarConexaoPFSOA(string cnpj)
        {
            string hostPFSOA = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.renlaza_host_ip_pfsoa);

            if (Util.IsNullOrTrimEmpty(hostPFSOA))
            {
                return new ResultadoMetodo(false, "O endereço do servidor do PFSOA não foi configurado.\r\nAlguns serviços que necessitam de conexão com o " + Util.RetaguardaNome + " não estarão disponíveis.");
            }

            /*
             * Criar conexão com PFSOA.
             */
            int portaPFSOA = 0;

            if (portaPFSOA > 0)
            {
                hostPFSOA = hostPFSOA + ":" + portaPFSOA.ToString();
            }

            hostPFSOA += "/soap/IPFQuita";

            if (!hostPFSOA.StartsWith("http://"))
            {
                hostPFSOA = "http://" + hostPFSOA;
            }

            bool loginOK = false;

            try
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Conectando PFSOA");
                // The field is replaced on every call and is assigned before Login runs. Because
                // of that, after a failed or throwing login, acionarMetodoPFSOA still finds a
                // non-null client.
                client = new PFQuitaClient("IPFQuitaPort", hostPFSOA);
                // The behavior is attached before Login, so the login request already passes
                // through it.
                client.Endpoint.Behaviors.Add(new AuthHeaderBehavior(new AutHeaderInserter()));

                loginOK = client.Login("PFQuita", "PFQUITA_PASSWORD_PLACEHOLDER", cnpj, true);
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }

            catch (Exception ex)
            {
                // The status indicator is hidden on the failure path too, so it does not stay on
                // screen after an exception.
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                string msg = "Erro ao conectar PFSOA:\r\n\r\n" + Util.GetExceptionDetails(ex);
                Util.GerarLog(TiposLog.Erro, msg);
                return new ResultadoMetodo(false, msg);
            }

            // A login that returns false, rather than throwing, is logged with fixed text and
            // reported with a generic message.
            if (!loginOK)
            {
                Util.GerarLog(TiposLog.Erro, "Falha na tentativa de Login no PFSOA");
                return new ResultadoMetodo(false, "Não foi possível estabelecer comunicação com o PFSOA");
            }

            return new ResultadoMetodo(true);
        }

        /// <summary>
        /// Envia o XML da NF-e para o PFSOA e recebe o XML da NF-e assinado e autorizado pela SEFAZ de volta.
        /// </summary>
        /// <param name="xmlNFe">XML da NF-e</param>
        /// <returns>XML da NF-e autorizado ou nulo, caso o comando falhe.</returns>
        public static string EnviarNfe(string xmlNFe)
        {
            // A cached id is reused without checking it with the server.
            if (Util.IsNullOrEmpty(sessionIdPFSOA))
            {
                criarConexaoRestPFSOA();
            }

            if (!Util.IsNullOrEmpty(sessionIdPFSOA))
            {
                var url = string.Format("{0}/rest/nota_fiscal_renlaza/emitir?session_id={1}", enderecoServidor, sessionIdPFSOA);
                var doc = new System.Xml.XmlDocument();
                string result = null;
                try
                {
                    ConexaoWeb con = new ConexaoWeb();
                    con.WebPostRequest(url);
                    con.Add(xmlNFe, xmlNFe);
                    result = con.GetResponse();
                    // The reply is logged before parsing, so a body that fails to parse still
                    // shows up in the log.
                    Util.GerarLog(TiposLog.Erro, "XML retorno PFSOA (geração NF-e): " + (result ?? "NULO"));

                    // LoadXml throws on a null or malformed reply. The catch below turns that into
                    // a message and a null return.
                    doc.LoadXml(result);
                }
                catch (Exception ex)
                {
                    string msg = "Não foi possível gerar a NF-e.\r\n\r\nMotivo:\n" + Util.GetExceptionDetails(ex);
                    Util.GerarLog(TiposLog.Erro, "ERRO: " + msg);
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msg, Data.Enum.TiposMensagem.Information);
                    return null;
                }

                // The server can report an error inside a normal reply. That case is detected by
                // an Exception node at the second top-level position, and its reason is read from
                // the root element's second attribute.
                if (doc.ChildNodes[1].Name == "Exception")
                {
                    string msg = "Não foi possível gerar a NF-e.\r\n\r\nMotivo:\n" + doc.DocumentElement.Attributes[1].InnerText;
                    Util.GerarLog(TiposLog.Erro, msg);
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msg, Data.Enum.TiposMensagem.Information);
                    return null;
                }

                // Returns the raw reply string, not the parsed document.
                return result;
            }

            return null;
        }

        /// <summary>
        /// Realiza comandos de atualização do status da NF-e empresa no PFSOA.
        /// </summary>
        /// <param name="xmlNFe">XML da NF-e</param>
        /// <param name="parametro">Comando do sistema a ser executado</param>
        /// <param name="timeout">Segundos de espera pela resposta; 0 usa o tempo configurado para o PFSOA</param>
        /// <returns>XML da resposta do PFSOA em relação ao comando solicitado</returns>
        public static string RealizarOperacaoNfe(string xmlNFe, string parametro, int timeout = 0)
        {
            if (Util.IsNullOrEmpty(sessionIdPFSOA))
            {
                criarConexaoRestPFSOA();
            }

            if (!Util.IsNullOrEmpty(sessionIdPFSOA))
            {
                // The value of parametro becomes the last path segment. For example, "consultar"
                // gives ".../nota_fiscal_renlaza/consultar?session_id=...".
                var url = string.Format("{0}/rest/nota_fiscal_renlaza/{1}?session_id={2}", enderecoServidor, parametro, sessionIdPFSOA);
                string result;

                try
                {
                    var con = new ConexaoWeb();
                    con.WebPostRequest(url);
                    con.Add(xmlNFe, xmlNFe);
                    // Unlike EnviarNfe, the reply is not parsed here, so an Exception reply from
                    // the server goes back to the caller as an ordinary string.
                    result = con.GetResponse(timeout);
                }
                catch (Exception ex)
                {
                    string msg = "Não foi possível executar a operação com NF-e.\r\n\r\nMotivo:\n" + Util.GetExceptionDetails(ex);
                    Util.GerarLog(TiposLog.Erro, "ERRO: " + msg);
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msg, Data.Enum.TiposMensagem.Information);
                    result = null;
                }
                return result;
            }
            return null;
        }

        /// <summary>
        /// Consome metódo no PFSO que consulta o último abastecimento do veículo informado. 
        /// </summary>
        /// <param name="idEmpresa">Id da empresa em contexto.</param>
        /// <param name="placa">Placa dp veículo para pesquisa.</param>
        /// <param name="dataInicial">Data Incial do período da pesquisa.</param>
        /// <param name="dataFinal">Data final do período da pesquisa.</param>
        /// <returns>Lista com os camposda linha de históricos de vendas feitas.</returns>
        public static ResultadoMetodo ConsultarHistoricoVendasVeiculo(long idEmpresa,
            string placa,
            DateTime dataInicial,
            DateTime dataFinal)
        {
            // For company 5 and plate "ABC-1234", the command begins "GET CONSUMO_VEICULO 5
            // ABC1234". The dates come from ToShortDateString, which follows the current culture,
            // and the line ends with CRLF.
            var resultadoMetodo = acionarMetodoPFSOA($"GET CONSUMO_VEICULO {idEmpresa} {placa.Replace("-", "")} {dataInicial.ToShortDateString()} {dataFinal.ToShortDateString()}\r\n");
            if (!resultadoMetodo.Sucesso)
            {
                return resultadoMetodo;
            }

            // Reached only on success, when Resultado holds the reply string from GetConsulta.
            var linhasRetorno = validarRetornoPFSOA(resultadoMetodo.Resultado.ToString());
            if (linhasRetorno == null)
            {
                var mensagemErro = "Validação do retorno do PFSOA não retornou resultados";
                Util.GerarLog(TiposLog.Erro, mensagemErro);
                return new ResultadoMetodo(false, mensagemErro);
            }

            var historico = extrairHistoricoVendasVeiculo(linhasRetorno);
            // Sorted with the largest IdDocumento first. An empty list still counts as a success.
            historico = historico.OrderByDescending(y => y.IdDocumento).ToList();
            return new ResultadoMetodo(true)
            {
                Resultado = historico
            };
        }

        /// <summary>
        /// Chama comando SOAP no PFSOA.
        /// </summary>
        /// <param name="comando">Linha de comando</param>
        /// <returns>Resultado do comando</returns>
        private static ResultadoMetodo acionarMetodoPFSOA(string comando)
        {
            if (client == null)
            {
                // Without a prior CriarConexaoPFSOA the failure carries no message and nothing is
                // logged.
                return new ResultadoMetodo(false);
            }

            var result = string.Empty;
            try
            {
                // Any exception from the SOAP call becomes a failed result that carries the
                // details, and it is logged.
                result = client.GetConsulta(comando, numeroSerialHD);
            }
            catch (Exception ex)
            {
                var mensagemDetalhada = Util.GetExceptionDetails(ex);
                Util.GerarLog(TiposLog.Erro, "Erro no acesso ao PFSOA: " + mensagemDetalhada);
                return new ResultadoMetodo(false, mensagemDetalhada);
            }

            return new ResultadoMetodo(true)
            {
                Resultado = result
            };
        }

        /// <summary>
        /// Valida a resposta do serviço PFSOA e extrai do retornos as linhas de "corpo"(excluindo linhas de cabeçalho e finalização).
        /// </summary>
        /// <param name="retornoPFSOA">Retorno bruto da execução da ação no PFSOA.</param>
        /// <returns>Linhas de retorno com o corpo da informação pesquisada no PFSOA.</returns>
        private static List<string> validarRetornoPFSOA(string retornoPFSOA)
        {
            if (Util.IsNullOrTrimEmpty(retornoPFSOA))
            {
                return null;
            }

            // CRLF and lone CR are both turned into LF, and blank lines are dropped. So "000
            // OK\r\nH\r\n\r\nR" splits into "000 OK", "H" and "R".
            var linhas = retornoPFSOA.Replace("\r\n", "\n").Replace('\r', '\n').Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (linhas == null || linhas.Length == 0)
            {
                return null;
            }

            // The first line must read "000 OK", ignoring case and surrounding spaces. Any other
            // status yields null.
            if (linhas[0].Trim().ToUpper() != "000 OK")
            {
                return null;
            }

            var linhasCorpo = linhas.ToList();
            // At least three non-empty lines are needed: the status, one more line, and one body
            // line. Only the first two lines are removed, and everything after them is returned
            // for the parser to filter.
            if (linhasCorpo.Count < 3)
            {
                return null;
            }

            linhasCorpo.RemoveRange(0, 2);
            return linhasCorpo;
        }

        /// <summary>
        /// Extrai das linhas de retorno dos dados do PFSOA que são relativos aos dados da consulta de consumo de veículos. Os campos possuem
        /// campos com posicionamentos fixos e determinados pelo PFSOA.     
        /// </summary>
        /// <param name="linhasRetornoPFSOA">Linhas de retorno do "corpo" dos dados do PFSOA (corpo: onde constam os resultados válidos).</param>
        /// <returns>Lista com as informações últimas informações de vendas feitas para o veículo.</returns>
        private static List<HistoricoVendasVeiculo> extrairHistoricoVendasVeiculo(List<string> linhasRetornoPFSOA)
        {
            var historicos = new List<HistoricoVendasVeiculo>();
            foreach (var linha in linhasRetornoPFSOA)
            {
                // Lines shorter than 132 characters after trailing whitespace is trimmed are
                // skipped. The fields sit at zero-based offsets: document id at 13 (10
                // characters), date at 70 (10 characters), and mileage at 92 (8 characters).
                if (linha.TrimEnd(Array.Empty<char>()).Length < 132)
                {
                    continue;
                }

                var dataMovimentoCaixa = DateTime.MinValue;
                // A null provider means the current culture, and the "/" in the pattern stands for
                // that culture's date separator.
                if (!DateTime.TryParseExact(linha.Substring(70, 10), "dd/MM/yyyy", null, DateTimeStyles.NoCurrentDateDefault, out dataMovimentoCaixa))
                {
                    continue;
                }

                var kilometragem = int.MinValue;
                // int.TryParse accepts leading and trailing spaces, so space-padded numbers parse.
                // A line where any field fails is skipped, and the other lines are still returned.
                if (!int.TryParse(linha.Substring(92, 8), out kilometragem))
                {
                    continue;
                }

                var idDocumento = int.MinValue;
                if (!int.TryParse(linha.Substring(13, 10), out idDocumento))
                {
                    continue;
                }
                
                var historico = new HistoricoVendasVeiculo
                {
                    DataMovimentoCaixa = dataMovimentoCaixa,
                    UltimaKilometragem = kilometragem,
                    IdDocumento = idDocumento
                };

                historicos.Add(historico);
            }
            return historicos;
        }

        public static void EncerrarConexaoPFSOA()
        {
            // The client is not cleared after Logout, so a later acionarMetodoPFSOA still gets
            // past its null check.
            if (client == null) return;
            try
            {
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Desconectando PFSOA");
                client.Logout();
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            }

            catch (Exception ex)
            {
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                string msg = "Erro ao desconectar PFSOA:\r\n\r\n" + Util.GetExceptionDetails(ex);
                // A logout error is only logged. It is not shown to the user and not rethrown.
                Util.GerarLog(TiposLog.Erro, msg);
            }
        }

        public static String AssinarArquivoXml(int empresaId, string arquivoXml, string tagAssinar, string tagDestino)
        {
            if (Util.IsNullOrEmpty(sessionIdPFSOA))
            {
                criarConexaoRestPFSOA();
            }

            if (!Util.IsNullOrEmpty(sessionIdPFSOA))
            {
                // This URL carries no session id, but the code above still requires a REST login
                // before the request is sent.
                var url = string.Format("{0}/rest/fiscal/assinarXML?empresaID={1}&tagAssinar={2}&tagDestino={3}", enderecoServidor, empresaId, tagAssinar, tagDestino);
                var doc = new System.Xml.XmlDocument();
                string result = null;
                try
                {
                    var con = new ConexaoWeb();
                    con.WebPostRequest(url);
                    result = con.GetResponse(arquivoXml, true);
                    // As in EnviarNfe, the reply is logged before parsing so that unparsable
                    // bodies still reach the log.
                    Util.GerarLog(TiposLog.Erro, "XML retorno PFSOA (assinatura XML): " + (result ?? "NULO"));
                    doc.LoadXml(result);
                }
                catch (Exception ex)
                {
                    var msg = "Não foi possível assinar o arquivo XML.\r\n\r\nMotivo:\n" + Util.GetExceptionDetails(ex);
                    Util.GerarLog(TiposLog.Erro, "ERRO: " + msg);
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msg, TiposMensagem.Information);
                    return null;
                }

                // Here the Exception node is looked for at the first top-level position, and the
                // reason again comes from the root's second attribute.
                if (doc.ChildNodes[0].Name == "Exception")
                {
                    var msg = "Não foi possível assinar o XML.\r\n\r\nMotivo:\n" + doc.DocumentElement.Attributes[1].InnerText;
                    Util.GerarLog(TiposLog.Erro, msg);
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msg, TiposMensagem.Information);
                    return null;
                }

                // Returns the raw reply string from the server.
                return result;
            }

            return null;
        }
    }
}
