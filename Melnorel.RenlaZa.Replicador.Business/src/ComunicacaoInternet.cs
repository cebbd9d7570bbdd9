/*
 * Wraps the generated web service proxy Operacoes so the replicator can run SQL and fetch data at
 * the head office. The constructor builds the proxy once from the static Replicador settings:
 * address, login and HTTP proxy. Every call then takes the same path: the text goes through
 * Criptografar_e_Confirmar with Constantes.ChaveCriptografiaDados, is compressed with
 * CompactarString and sent, and the byte reply is turned back into an error message, a DataSet or
 * nothing. Query replies start with a marker byte that tells an error from data, while command
 * replies are empty on success. Finalizar disposes the proxy, and the instance cannot be used
 * after that.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Interfaces;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;

namespace Melnorel.RenlaZa.Replicador.Business
{
    /// <summary>
    /// Classe de acesso aos serviços fornecidos pelo WebService de replicação na Retaguarda
    /// </summary>
    public class ComunicacaoInternet : IComunicacaoRetaguarda
    {
        #region Propriedades

        /// <summary>
        /// Separador de comandos
        /// </summary>
        public string SeparadorComandos
        {
            // Terminates each command sent to the service: ObterDados and ExecutarComando append
            // it when missing, and ExecutarComandosTransacionados puts it after every command.
            // Those methods read it through Replicador.ComunicacaoRetaguarda rather than this
            // instance, so the value that counts is the one on that shared object.
            get { return "|<;>|"; }
        }

        #endregion

        #region Atributos

        /// <summary>
        /// Objeto que faz comunicação com o webservice
        /// </summary>
        private Business.WebService.Operacoes webService = null;

        #endregion


        #region Construtores

        /// <summary>
        /// Método construtor omisso da classe.
        /// </summary>
        /// <param name="utilizarHttpConnectionKeepAlive">Informar true para utilizar o recurso 'Http Connection Keep Alive' e false caso contrario.</param>
        public ComunicacaoInternet(bool utilizarHttpConnectionKeepAlive)
        {
            // The proxy is configured here, once, from the Replicador settings as they stand now;
            // later changes to URL, login or proxy settings only take effect in a new instance.
            criarObjetoWebservice(utilizarHttpConnectionKeepAlive);
        }
        /// <summary>
        /// Método construtor omisso da classe.
        /// </summary>
        public ComunicacaoInternet()
            :this(true)
        {
        }

        #endregion

        #region Métodos Públicos

        /// <summary>
        /// Método que cria o objeto de comunicação com  WS.
        /// </summary>
        /// <param name="utilizarHttpConnectionKeepAlive">Informar true para utilizar o recurso 'Http Connection Keep Alive' e false caso contrario.</param>
        void criarObjetoWebservice(bool utilizarHttpConnectionKeepAlive)
        {
            string url = Replicador.URL;
            if (!url.ToLower().StartsWith("http"))
                url = "http://" + url;
            if (!url.ToLower().EndsWith("asmx"))
            {
                if (!url.EndsWith("/"))
                    url += "/";
                url += "Operacoes.asmx";
            }
            // The keep-alive flag only chooses the proxy class: OperacoesWithoutKeepAlive builds
            // every request with KeepAlive off.
            if (utilizarHttpConnectionKeepAlive)
                webService = new Business.WebService.Operacoes();
            else
                webService = new OperacoesWithoutKeepAlive();            
            // ServicePointManager.Expect100Continue is process-wide, so from here on no HTTP
            // request in the process sends "Expect: 100-continue" and waits for the server's
            // go-ahead before sending the body.
            System.Net.ServicePointManager.Expect100Continue = false;
            webService.Url = url;
            // Verificar solicitação de autenticação
            if (!(Util.IsNullOrTrimEmpty(Replicador.UsuarioURL)))
            {
                // Server login is sent only when UsuarioURL is not blank; otherwise Credentials is
                // cleared so no stale login stays on the proxy.
                NetworkCredential credenciais = new NetworkCredential(Replicador.UsuarioURL, Replicador.SenhaURL);
                webService.Credentials = credenciais;
            }
            else
                webService.Credentials = null;

            // Verificar utilização de proxy
            if (Replicador.UtilizarProxy)
            {
                // The port form of WebProxy is used only when PortaProxy is set and converts to a
                // number above zero; otherwise ServidorProxy alone gives the proxy address.
                IWebProxy proxy = null;

                // Varificar se foi definida uma porta para o proxy
                if (Replicador.PortaProxy != null &&
                    Util.ToInt32(Replicador.PortaProxy) > 0)
                {
                    // Possui porta definida
                    proxy = new WebProxy(Replicador.ServidorProxy, Util.ToInt32(Replicador.PortaProxy));
                }
                else
                {
                    // Não possui porta definida
                    proxy = new WebProxy(Replicador.ServidorProxy);
                }
                // Proxy credentials are always built from UsuarioProxy, SenhaProxy and
                // DominioProxy, even when they are empty.
                proxy.Credentials = new System.Net.NetworkCredential(Replicador.UsuarioProxy, Replicador.SenhaProxy, Replicador.DominioProxy);
                webService.Proxy = proxy;
            }
            else
                webService.Proxy = null;

            // Atribuindo o nome do executável ao User Agent para ser reconhecido no log de acesso do Apache            
            webService.UserAgent = Assembly.GetEntryAssembly().GetName().Name;

            // Aumenta o tempo de timeout do WS
            webService.Timeout = 600000; // 10min

            // Gera log informando qual foi a URL utilizada para criar o objeto acesso Webservice
            Util.GerarLog(TiposLog.Geral, "Foi criado o objeto de acesso ao WS, com o endereço: " + url);
        }

        /// <summary>
        /// Testa a comunicação com o WebService
        /// </summary>
        /// <returns>Retorna vazio caso tenha comunicado com sucesso, caso contrário
        /// retorna done detalhes do erro</returns>
        public string Testar(bool abrirNovaConexaoBD)
        {
            // Reports the outcome as text and never lets a communication exception escape:
            // whatever TestarComunicacao returns is passed through, and any exception becomes its
            // detail text.
            string erro = string.Empty;
            try
            {
                erro = webService.TestarComunicacao();
            }
            catch (System.Exception ex)
            {
                erro = Util.GetExceptionDetails(ex, false);
            }
            return erro;
        }

        /// <summary>
        /// Obtém os itens a serem replicados, dado o comando e os filtros de empresa
        /// </summary>
        /// <param name="query">Comando de seleção</param>
        /// <param name="filtroEmpresa">Espera que esteja com o formato:
        /// <example>
        ///     <code>
        /// A|F|005,015|F|011,028|F|001,003
        ///     </code>
        /// </example>
        /// </param>
        /// <param name="qtdMaximaItensReplicacaoProcessamento">Quantidade máxima de registros que devem ser obtidos no método ObterItensReplicacao do webservice do Caixa Fácil.</param>
        /// <param name="idUltimoItemProcessado">Informar o id do último item de replicação que será passado como parâmetro no método ObterItensReplicacao do webservice do Caixa Fácil.</param>
        /// <param name="listaIdsTarefasComFalhasAProcessar">Lista com os ids das tarefas que falharam na replicação e que possam ser replicadas novamente no método ObterItensReplicacao do webservice do Caixa Fácil.</param>
        /// <param name="listaIdsTarefasComFalhasDeadlockTarefaDesconhecida">Lista com os ids das tarefas que foram identificadas como tarefas com erro de'Deadlock' da tabela ReplicacaoControle.</param>
        /// <param name="listaIdsTarefasComFalhasDeadlockTarefaConhecida">Lista com os ids das falhas que foram identificadas como 'deadlock' na tabela ReplicacaoFalha.</param>
        /// <param name="idsItensNovasFalhasDeadlock">Lista de Id de tarefas que falharam em um 'deadlock' pela primeira vez na execução atual.</param>
        /// <param name="idsItensFalhasDeadlockReferentesTarefasInexistentes">Parâmetro que recebe da retaguarda uma lista de ids de tarefas com erro de 'deadlock' que não foram encontradas nas bases do Caixa Fácil.</param>
        /// <param name="dadosTarefasDeadlockResolvido">Lista das tarefas com erro de deadlock que foram resolvidas automaticamente pela retaguarda.</param>
        /// <returns>Dataset contendo os dados obtidos</returns>
        public DataSet ObterItensReplicacao(string query, string filtroEmpresa, int qtdMaximaItensReplicacaoProcessamento, int idUltimoItemProcessado, List<int> listaIdsTarefasComFalhasAProcessar, List<int> listaIdsTarefasComFalhasDeadlockTarefaDesconhecida, List<int> listaIdsTarefasComFalhasDeadlockTarefaConhecida, out List<int> idsItensNovasFalhasDeadlock, out List<int> idsItensFalhasDeadlockReferentesTarefasInexistentes, out List<ReplicacaoFalha> dadosTarefasDeadlockResolvido)
        {
            // The request log, like every other log in this class, is written only when
            // GerarLogsAdicionais is on; the list counts are added only for lists that are not
            // empty.
            if (Melnorel.RenlaZa.Business.Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Geral,
                                String.Format("Início método ObterItensReplicacao (WS). Comando: {0}{1}{2}{3}", query,
                                                !Util.IsNullOrEmpty(listaIdsTarefasComFalhasAProcessar) ? "\r\nQtd falhas a processar: " + listaIdsTarefasComFalhasAProcessar.Count.ToString() : String.Empty,
                                                !Util.IsNullOrEmpty(listaIdsTarefasComFalhasDeadlockTarefaDesconhecida) ? "\r\nQtd falhas 'deadlock' ref. tarefas desconhecidas: " + listaIdsTarefasComFalhasDeadlockTarefaDesconhecida.Count.ToString() : String.Empty,
                                                !Util.IsNullOrEmpty(listaIdsTarefasComFalhasDeadlockTarefaConhecida) ? "\r\nQtd falhas 'deadlock' ref. tarefas conhecidas: " + listaIdsTarefasComFalhasDeadlockTarefaConhecida.Count.ToString() : String.Empty));
            // Query and company filter are encrypted one by one and then compressed one by one;
            // unlike ObterDados, no "|C|" prefix or command separator is added here.
            query = Melnorel.RenlaZa.Business.Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, query);
            filtroEmpresa = Melnorel.RenlaZa.Business.Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, filtroEmpresa);
            int[] idsNovasFalhasDeadlock = null;
            int[] idsFalhasDeadlockReferentesTarefasInexistentes = null;
            byte[] dadosTarefasResolvidosCriptografados = null;

            // Null lists go out as null arrays, so the service can tell "no list" from an empty
            // list; the three out arrays come back from the same call.
            byte[] resposta = webService.ObterItensReplicacao(Melnorel.RenlaZa.Business.Sistema.Compactacao.CompactarString(query),
                                                                Melnorel.RenlaZa.Business.Sistema.Compactacao.CompactarString(filtroEmpresa),
                                                                qtdMaximaItensReplicacaoProcessamento,
                                                                idUltimoItemProcessado,
                                                                listaIdsTarefasComFalhasAProcessar != null ? listaIdsTarefasComFalhasAProcessar.ToArray() : null,
                                                                listaIdsTarefasComFalhasDeadlockTarefaDesconhecida != null ? listaIdsTarefasComFalhasDeadlockTarefaDesconhecida.ToArray() : null,
                                                                listaIdsTarefasComFalhasDeadlockTarefaConhecida != null ? listaIdsTarefasComFalhasDeadlockTarefaConhecida.ToArray() : null,
                                                                out idsNovasFalhasDeadlock,
                                                                out idsFalhasDeadlockReferentesTarefasInexistentes,
                                                                out dadosTarefasResolvidosCriptografados);
            // Each returned array becomes a List, or stays null when the service sent none.
            idsItensNovasFalhasDeadlock = idsNovasFalhasDeadlock != null ? idsNovasFalhasDeadlock.ToList() : null;
            idsItensFalhasDeadlockReferentesTarefasInexistentes = idsFalhasDeadlockReferentesTarefasInexistentes != null ? idsFalhasDeadlockReferentesTarefasInexistentes.ToList() : null;
            dadosTarefasDeadlockResolvido = null; 
            if (dadosTarefasResolvidosCriptografados != null)
            {
                // The resolved-deadlock data is decompressed first and decrypted second, the
                // reverse of the order used for the main reply below, and the result is read as
                // JSON into a list of ReplicacaoFalha.
                string dadosCompactadosSerializados = Melnorel.RenlaZa.Business.Sistema.Compactacao.DescompactarString(dadosTarefasResolvidosCriptografados);
                string dadosSerializados = Melnorel.RenlaZa.Business.Sistema.Criptografia.Descriptografar(Constantes.ChaveCriptografiaDados, dadosCompactadosSerializados);
                dadosTarefasDeadlockResolvido = Util.ToObjectFromJson<List<ReplicacaoFalha>>(dadosSerializados);
            }

            byte[] resposta2;
            // The main reply is decrypted as bytes; its first byte is taken off as a marker and
            // the rest is the payload, so the decrypted reply must hold at least that one byte.
            Melnorel.RenlaZa.Business.Sistema.Criptografia.Descriptografar(Constantes.ChaveCriptografiaDados, resposta, out resposta2);
            List<byte> retorno = new List<byte>();
            retorno.AddRange(resposta2);
            byte[] b = new byte[1];
            b[0] = retorno[0];
            retorno.RemoveAt(0);
            // A marker that reads "x" means the payload is the compressed text of an error on the
            // service side, which is raised here as an Exception; any other marker means the
            // payload is a compressed DataSet.
            if ("x".Equals(Encoding.Default.GetString(b)))
            {
                String erro = Melnorel.RenlaZa.Business.Sistema.Compactacao.DescompactarString(retorno.ToArray());
                if (Melnorel.RenlaZa.Business.Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Geral, "ERRO ObterItensReplicacao (WS): " + erro);
                throw new Exception(erro);
            }

            // The out lists are already set before this point, so the closing log can report their
            // counts next to the returned DataSet.
            DataSet dados = Melnorel.RenlaZa.Business.Sistema.Compactacao.DescompactarDataSet(retorno.ToArray());
            if (Melnorel.RenlaZa.Business.Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Geral,
                        string.Format("Fim método ObterItensReplicacao (WS){0}{1}{2}",
                            !Util.IsNullOrEmpty(idsItensNovasFalhasDeadlock) ? " - Qtd novas falhas 'deadlock': " + idsItensNovasFalhasDeadlock.Count.ToString() : String.Empty,
                            !Util.IsNullOrEmpty(idsItensFalhasDeadlockReferentesTarefasInexistentes) ? " - Qtd falhas 'deadlock' ref. tarefas inexistentes: " + idsItensFalhasDeadlockReferentesTarefasInexistentes.Count.ToString() : String.Empty,
                            !Util.IsNullOrEmpty(dadosTarefasDeadlockResolvido) ? " - Qtd falhas 'deadlock' resolvidas (dados das tarefas consultados): " + dadosTarefasDeadlockResolvido.Count.ToString() : String.Empty));
            return dados;
        }

        /// <summary>
        /// Obtém os dados de uma consulta
        /// </summary>
        /// <param name="comando">Comando SQL</param>
        /// <returns>Dataset contendo os dados obtidos</returns>
        public DataSet ObterDados(string comando)
        {
            // Plain query with commit set to false.
            return ObterDados(comando, false);
        }

        /// <summary>
        /// Obtém os dados de uma consulta, utilizado para
        /// alguns comandos que executam algo e retornam
        /// um dataset
        /// </summary>
        /// <param name="comando">Comando SQL</param>
        /// <returns>Dataset contendo os dados obtidos</returns>
        public DataSet ObterDados(string comando, bool commit)
        {
            // A command that is not blank gets SeparadorComandos appended unless it already ends
            // with it, for example "SELECT 1 FROM RDB$DATABASE" becomes "SELECT 1 FROM
            // RDB$DATABASE|<;>|"; a blank command is sent without a separator.
            if (!Util.IsNullOrTrimEmpty(comando) && !comando.EndsWith(Replicador.ComunicacaoRetaguarda.SeparadorComandos))
                comando += Replicador.ComunicacaoRetaguarda.SeparadorComandos;
            if (Melnorel.RenlaZa.Business.Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Geral, "Início método ObterDados (WS). Comando: " + comando);
            comando = Melnorel.RenlaZa.Business.Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, comando);
            // "|C|" is added after encryption, so it travels as clear text in front of the
            // encrypted command inside the compressed payload.
            comando = "|C|" + comando;
            byte[] c = webService.ObterDados(Melnorel.RenlaZa.Business.Sistema.Compactacao.CompactarString(comando), commit);
            byte[] c2;
            // The reply is read the same way as in ObterItensReplicacao: bytes are decrypted, the
            // first byte is taken off, and an "x" marker means the rest is a compressed error
            // message.
            Melnorel.RenlaZa.Business.Sistema.Criptografia.Descriptografar(Constantes.ChaveCriptografiaDados, c, out c2);
            List<byte> conteudo = new List<byte>();
            conteudo.AddRange(c2);

            byte[] b = new byte[1];
            b[0] = conteudo[0];
            conteudo.RemoveAt(0);
            if ("x".Equals(Encoding.Default.GetString(b)))
            {
                String erro = Melnorel.RenlaZa.Business.Sistema.Compactacao.DescompactarString(conteudo.ToArray());
                if (Melnorel.RenlaZa.Business.Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Geral, "ERRO ObterDados (WS): " + erro);
                throw new Exception(erro);
            }
            DataSet dados = Melnorel.RenlaZa.Business.Sistema.Compactacao.DescompactarDataSet(conteudo.ToArray());
            if (Melnorel.RenlaZa.Business.Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Geral, "Fim método ObterDados (WS).");
            return dados;
        }

        /// <summary>
        /// Executa um comando SQL
        /// </summary>
        /// <param name="comando">comando SQL</param>
        public void ExecutarComando(string comando)
        {
            // Runs the command with the regular user, without the "|SYSDBA|" prefix.
            ExecutarComando(comando, false);
        }

        /// <summary>
        /// Executa um comando SQL com a possibilidade de utilizar o
        /// usuario SYSDBA
        /// </summary>
        /// <param name="comando">comando SQL</param>
        public void ExecutarComando(string comando, bool usuarioSYSDBA)
        {
            // Same separator rule as ObterDados: a command that is not blank is ended with
            // SeparadorComandos unless it already ends with it.
            if (!Util.IsNullOrTrimEmpty(comando) && !comando.EndsWith(Replicador.ComunicacaoRetaguarda.SeparadorComandos))
                comando += Replicador.ComunicacaoRetaguarda.SeparadorComandos;
            if (Melnorel.RenlaZa.Business.Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Geral, "Início método ExecutarComando (WS). Comando(s): " + comando);

            List<byte> retorno = new List<byte>();
            if (usuarioSYSDBA)
                comando = "|SYSDBA|" + comando;
            comando = Melnorel.RenlaZa.Business.Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, comando);
            comando = "|C|" + comando;
            byte[] resposta = webService.ExecutarComando(Melnorel.RenlaZa.Business.Sistema.Compactacao.CompactarString(comando));

            // A null reply is treated like an empty one, so both mean success.
            retorno.AddRange(resposta != null ? resposta : new byte[0]);

            // Any reply bytes at all mean failure: they are decompressed first and then decrypted
            // to get the error text, which is the reverse of how query replies are read.
            if (retorno.Count > 0)
            {
                string erro = Melnorel.RenlaZa.Business.Sistema.Compactacao.DescompactarString(retorno.ToArray());
                erro = Melnorel.RenlaZa.Business.Sistema.Criptografia.Descriptografar(Constantes.ChaveCriptografiaDados, erro);
                if (Melnorel.RenlaZa.Business.Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Geral, "ERRO ExecutarComando (WS): " + erro);
                throw new Exception(erro);
            }
            if (Melnorel.RenlaZa.Business.Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Geral, "Fim método ExecutarComando (WS)");
        }

        /// <summary>
        /// Finaliza a comunicação com o WebService
        /// </summary>
        public void Finalizar()
        {
            // Disposes the proxy and clears the field; every other member uses webService without
            // a null check, so the instance is done once this has run, and a second call does
            // nothing.
            if (webService != null)
            {
                webService.Dispose();
                webService = null;
            }
        }

        /// <summary>
        /// Executa uma lista de comandos de maneira transacionada, ou seja, caso algum comando falhe
        /// todos os outros comandos são desfeitos.
        /// </summary>
        public void ExecutarComandosTransacionados(List<string> comandos)
        {
            // Builds one text from all commands, each followed by SeparadorComandos: ["A", "B"]
            // becomes "A|<;>|B|<;>|", so ExecutarComando adds no extra separator, and an empty
            // list sends an empty command.
            string comando = string.Empty;
            foreach (var commandText in comandos)
                comando += commandText + Replicador.ComunicacaoRetaguarda.SeparadorComandos;

            // All commands travel in a single ExecutarComando call with the regular user, so a
            // failure arrives as one exception for the whole batch.
            ExecutarComando(comando);
        }

        /// <summary>
        /// Obtem o próximo ID de um determinado gerador
        /// </summary>
        /// <param name="nomeTabela">Nome da tabela</param>
        /// <returns>ID do gerador</returns>
        public int ObterProximoIdTabela(string nomeTabela)
        {
            // Reserves a single ID.
            return ObterProximoIdTabela(nomeTabela, 1);
        }

        /// <summary>
        /// Obtem o próximo ID de um determinado gerador
        /// </summary>
        /// <param name="nomeTabela">Nome da tabela</param>
        /// <param name="quantidade">Quantidade</param>
        /// <returns>ID do gerador</returns>
        public int ObterProximoIdTabela(string nomeTabela, int quantidade)
        {
            // Runs through ObterDados against the generator named GEN_<table>_ID: for "CLIENTE"
            // and 5 the query is "SELECT GEN_ID(GEN_CLIENTE_ID, 5) FROM RDB$DATABASE". Firebird's
            // GEN_ID advances the generator by the given step and returns the new value, so a
            // result of 105 reserves IDs 101 to 105.
            DataSet ds = ObterDados(string.Format("SELECT GEN_ID(GEN_{0}_ID, {1}) FROM RDB$DATABASE", nomeTabela, quantidade));

            // A reply with no DataSet or no rows gives 0 instead of an error, so callers must
            // handle 0 themselves.
            if (Util.IsEmpty(ds) || Util.IsEmpty(ds.Tables[0]))
                return 0;

            // GEN_ID returns a 64-bit value, which is read as long and then narrowed to int.
            int id = (int)ds.Tables[0].Rows[0].Field<long>(0);
            // A value of zero or below, for example from a step of 0 on a new generator, raises an
            // exception that names the table and the value.
            if (id <= 0)
                throw new Exception(string.Format("Não foi possível obter o próximo ID da tabela {0}(retorno: {1}).", nomeTabela, id));

            return id;
        }

        /// <summary>
        /// Executa comandos complexos, em especial aqueles com instruções SET TERM
        /// </summary>
        /// <returns>Retorna a msg de erro caso não seja concluido com sucesso.</returns>
        public bool ExecutarComandosComplexos(string comandos, out string msgErro)
        {
            // Unlike ExecutarComando, this method reports failure through its return value and
            // msgErro instead of throwing, although exceptions from the web service call itself
            // still come through.
            if (Melnorel.RenlaZa.Business.Sistema.GerarLogsAdicionais)
            {
                Util.GerarLog(TiposLog.Geral, "Início método ExecutarComandosComplexos (WS).");
            }

            List<byte> retorno = new List<byte>();
            // Always runs as SYSDBA and adds no SeparadorComandos, so the text, with any SET TERM
            // blocks, goes to the service exactly as given.
            comandos = "|SYSDBA|" + comandos;
            comandos = Melnorel.RenlaZa.Business.Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, comandos);
            comandos = "|C|" + comandos;
            byte[] comprimido = Melnorel.RenlaZa.Business.Sistema.Compactacao.CompactarString(comandos);
            byte[] resposta = webService.ExecutarComandosComplexos(comprimido);

            retorno.AddRange(resposta != null ? resposta : new byte[0]);

            // Same reply rule as ExecutarComando: any bytes hold an error, which is decompressed
            // and then decrypted; an empty or null reply sets msgErro to null and returns true.
            if (retorno.Count > 0)
            {
                string erro = Melnorel.RenlaZa.Business.Sistema.Compactacao.DescompactarString(retorno.ToArray());
                erro = Melnorel.RenlaZa.Business.Sistema.Criptografia.Descriptografar(Constantes.ChaveCriptografiaDados, erro);
                if (Melnorel.RenlaZa.Business.Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Geral, "ERRO ExecutarComando (WS): " + erro);
                msgErro = erro;
                return false;
            }
            else
            {
                if (Melnorel.RenlaZa.Business.Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Geral, "Fim método ExecutarComando (WS)");
                
                msgErro = null;
                return true;
            }

        }

        /// <summary>
        /// Metodo que permite executar comandos usando o usuario SYSDBA
        /// </summary>
        /// <param name="comando">Comando SQL</param>
        public void ExecutarComandoComUsuarioSYSDBA(string comando)
        {
            // Shortcut for ExecutarComando with the SYSDBA prefix; the separator rule still
            // applies.
            ExecutarComando(comando, true);
        }
        #endregion

        #region IComunicacaoRetaguarda Members

        /// <summary>
        /// Obtém os dados de um comando com teste de Deadlock na execução
        /// </summary>
        /// <param name="comando">Comando SQL de seleção a ser executado com retorno dos dados limitado a 10 itens.</param>
        /// <param name="queriesParaExecucaoComTesteDeadlock">Lista de queries utilizadas para executar dentro do comando e que possam incorrer em erro de Deadlock.</param>
        /// <returns>Dataset contendo os dados obtidos</returns>
        public DataSet ObterDados(string comando, string queriesParaExecucaoComTesteDeadlock)
        {
            // Only the main command gets the separator; the deadlock-test queries are encrypted
            // and sent exactly as given.
            if (!Util.IsNullOrTrimEmpty(comando) && !comando.EndsWith(Replicador.ComunicacaoRetaguarda.SeparadorComandos))
                comando += Replicador.ComunicacaoRetaguarda.SeparadorComandos;
            if (Melnorel.RenlaZa.Business.Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Geral, "Início método ObterDados - com teste de 'Deadlock' (WS). Comando: " + comando + "\r\nQueries para execução com teste de Deadlock: " + queriesParaExecucaoComTesteDeadlock);
            // Both texts are encrypted and compressed separately, without "|C|", and are sent as
            // two arguments to ObterDadosComTesteDeadLock.
            comando = Melnorel.RenlaZa.Business.Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, comando);
            queriesParaExecucaoComTesteDeadlock = Melnorel.RenlaZa.Business.Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, queriesParaExecucaoComTesteDeadlock);
            byte[] resposta = webService.ObterDadosComTesteDeadLock(Melnorel.RenlaZa.Business.Sistema.Compactacao.CompactarString(comando), Melnorel.RenlaZa.Business.Sistema.Compactacao.CompactarString(queriesParaExecucaoComTesteDeadlock));

            byte[] resposta2;
            // The reply follows the marker-byte format of ObterDados: after decryption, a first
            // byte that reads "x" means the rest is a compressed error message, and any other
            // first byte means the rest is a compressed DataSet.
            Melnorel.RenlaZa.Business.Sistema.Criptografia.Descriptografar(Constantes.ChaveCriptografiaDados, resposta, out resposta2);
            List<byte> retorno = new List<byte>();
            retorno.AddRange(resposta2);
            byte[] b = new byte[1];
            b[0] = retorno[0];
            retorno.RemoveAt(0);
            if ("x".Equals(Encoding.Default.GetString(b)))
            {
                String erro = Melnorel.RenlaZa.Business.Sistema.Compactacao.DescompactarString(retorno.ToArray());
                if (Melnorel.RenlaZa.Business.Sistema.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Geral, "ERRO método ObterDados - com teste de 'Deadlock' (WS): " + erro);
                throw new Exception(erro);
            }
            DataSet dados = Melnorel.RenlaZa.Business.Sistema.Compactacao.DescompactarDataSet(retorno.ToArray());
            if (Melnorel.RenlaZa.Business.Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Geral, "Fim método ObterDados - com teste de 'Deadlock' (WS).");
            return dados;
        }

        /// <summary>
        /// Executa um comando SQL com parâmetros.
        /// </summary>
        /// <param name="comando">Comando SQL.</param>
        /// <param name="parametros">Parametros que serão utilizados na formação do comando SQL.</param>
        /// <param name="usuarioSYSDBA">Flag que indica se deve ser utilizado o usuário SYSDBA para execução do comando SQL.</param>
        public void ExecutarComandoComParametros(string comando, List<object> parametros, bool usuarioSYSDBA)
        {
        }

        #endregion
    }

    #region Classe OperacoesWithoutKeepAlive
    /// <summary>
    /// Classe de acesso ao webservice sem o recurso 'Http Connection Keep Alive'.
    /// 
    /// Problema encontrado:
    /// Numa das replicações com o Caixa Fácil houve o erro: “Lost connection to server during query”, era o momento da envio de um registro
    /// cuja coluna OBSERVACAO estava com 14MB, então na tentativa de seta-lo para o servidor ele dar esse erro.
    /// 
    /// </summary>
    public class OperacoesWithoutKeepAlive : Melnorel.RenlaZa.Replicador.Business.WebService.Operacoes
    {
        /// <summary>
        /// Takes the request built by the generated proxy, with URL, credentials and proxy already
        /// set, and changes only its connection header, so each call opens a new
        /// connection that is closed after the reply.
        /// </summary>
        protected override System.Net.WebRequest GetWebRequest(Uri uri)
        {
            System.Net.HttpWebRequest webRequest = base.GetWebRequest(uri) as System.Net.HttpWebRequest;
            webRequest.KeepAlive = false;
            // Keeps the User-Agent that criarObjetoWebservice set on the proxy, so requests
            // from this class are sent with the entry assembly name.
            webRequest.UserAgent = UserAgent;

            return webRequest;
        }
    }
    #endregion

    /// <summary>
    /// Classe que representa as informações para replicação utilzando NHibernate
    /// </summary>
    public class CriteriaTabelaReplicacao
    {
        /// <summary>
        /// Pairs a table name with an NHibernate ICriteria; both are plain settable properties with
        /// no checks.
        /// </summary>
        public string NomeTabela
        {
            get;
            set;
        }

        public NHibernate.ICriteria Criteria
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Classe que representa um item de replicação sumarizado relacionado a um item da tarefa de movimentação de itens de venda (MovimentoItemVenda).
    /// </summary>
    public class ItemReplicacaoSumarizadaMovimentoItemVenda
    {
        /// <summary>
        /// Obtém ou informa o ID do registro na tabela MovProd.
        /// </summary>
        public int IDMovProd { get; set; }
        /// <summary>
        /// Obtém ou informa o ID do registro na tabela MovServ.
        /// </summary>
        public int IDMovServ { get; set; }
        /// <summary>
        /// Obtém ou informa a quantidade lançada/alterada/cancelada do produto ou do serviço.
        /// </summary>
        public double QtdSumarizada { get; set; }
        /// <summary>
        /// Obtém ou informa o valor total sumarizado.
        /// </summary>
        public double ValorTotalSumarizado { get; set; }
        /// <summary>
        /// Último preço de venda do produto
        /// </summary>
        public double UltimoPrecoVenda { get; set; }
        /// <summary>
        /// Indica se os dados sumarizados são referentes à inclusão do item de venda ou a alteração.
        /// </summary>
        public bool Inclusao { get; set; }
        /// <summary>
        /// Obtém ou informa o ID do vendedor associado ao item vendido/servido. Os registros compartilham a mesma chave de sumarização por este parâmetro.
        /// </summary>
        public int IDVendedor { get; set; }
        /// <summary>
        /// Obtém ou informa o ID do produto.
        /// </summary>
        public int IDProduto { get; set; }
        /// <summary>
        /// Obtém ou informa o ID do serviço.
        /// </summary>
        public int IDServico { get; set; }
        /// <summary>
        /// Obtém o ID do local de estoque utilizado no registro sumarizado.
        /// </summary>
        public int IDLocalEstoque { get; set; }
        /// <summary>
        /// Obtém ou informa os IDS das tarefas de replicação associados ao registro sumarizado. Todas as tarefas associadas serão definidas como incluídas quando o registro sumarizado tiver o processamento concluído.
        /// </summary>
        public List<int> IDsItensVendaAssociados { get; set; }
        /// <summary>
        /// Quantidade da movimentação registrada atualmente na tabela.
        /// </summary>
        public double QtdVendaAtualTabela { get;  set; }

        /// <summary>
        /// Método construtor omisso da classe.
        /// </summary>
        public ItemReplicacaoSumarizadaMovimentoItemVenda()
        {
            // The list starts empty rather than null, so callers can add task IDs without checking
            // for null first.
            IDsItensVendaAssociados = new List<int>();
        }
    }
}
