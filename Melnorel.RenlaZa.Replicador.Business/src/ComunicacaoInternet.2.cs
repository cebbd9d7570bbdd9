/*
 * Sends replication queries and commands to a back-office web service (.asmx) and turns its
 * replies into data sets or exceptions. The service client is built once in the constructor from
 * the URL, credential and proxy settings read from Replicador. Outgoing text is encrypted with
 * Constantes.ChaveCriptografiaDados and then compressed; some calls also add a clear "|C|" marker
 * after encryption. Query replies are decrypted and begin with a flag byte, where "x" means the
 * rest is a compressed error message that is thrown as Exception. Command replies are empty on
 * success. Finalizar releases the client, and every other call needs it, so none may follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Melnorel.RenlaZa.Data.Interfaces;
using System.Data;
using Melnorel.RenlaZa.Business;
using System.Net;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Business.Sistema;
using Melnorel.RenlaZa.Replicador.Business.WebService;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public class ComunicacaoInternet : IComunicacaoRetaguarda
    {
        #region Propriedades

        /// <summary>
        /// Set once by criarObjetoWebservice and set to null by Finalizar. Its runtime type,
        /// Operacoes or OperacoesWithoutKeepAlive, decides whether connections are reused.
        /// </summary>
        private Operacoes webService;
        /// <summary>
        /// Ends each command in a batch. The ObterDados and ExecutarComando overloads add it when
        /// it is missing, and ExecutarComandosTransacionados puts it after every command.
        /// </summary>
        public string SeparadorComandos { get { return "|<;>|"; } }

        #endregion

        #region Métodos públicos

        /// <summary>
        /// The client is built here, so the Replicador settings must be in place first. Changes
        /// made to them later do not reach this instance.
        /// </summary>
        public ComunicacaoInternet(bool utilizarHttpConnectionKeepAlive)
        {
            criarObjetoWebservice(utilizarHttpConnectionKeepAlive);
        }
        /// <summary>
        /// Keep-alive connections are the default.
        /// </summary>
        public ComunicacaoInternet()
            : this(true)
        { }

        #endregion

        #region Métodos privados

        private void criarObjetoWebservice(bool utilizarHttpConnectionKeepAlive)
        {
            string url = Replicador.URL;
            // The test is a case-insensitive prefix test, so both "https" and "HTTP" URLs are kept
            // unchanged.
            if (!url.ToLower().StartsWith("http"))
            {
                url = "http://" + url;
            }
            // The suffix test is case-insensitive, so a URL ending in ".ASMX" gets nothing
            // appended.
            if (!url.ToLower().EndsWith("asmx"))
            {
                if (!url.EndsWith("/"))
                {
                    url += "/";
                }
                url += "Operacoes.asmx";
            }

            // Without keep-alive, each request opens a new connection; see
            // OperacoesWithoutKeepAlive.
            if (utilizarHttpConnectionKeepAlive)
            { webService = new Operacoes(); }
            else
            { webService = new OperacoesWithoutKeepAlive(); }

            // This is a process-wide ServicePointManager setting. Requests stop sending "Expect:
            // 100-continue" and post the body without waiting for an interim reply, for
            // ServicePoints created later by any code, not only this client.
            ServicePointManager.Expect100Continue = false;
            webService.Url = url;
            // When UsuarioURL is empty or blank, any credentials are cleared, so the service is
            // called anonymously.
            if (!Util.IsNullOrTrimEmpty(Replicador.UsuarioURL))
            {
                NetworkCredential credenciais = new NetworkCredential(Replicador.UsuarioURL, Replicador.SenhaURL);
                webService.Credentials = credenciais;
            }
            else
            {
                webService.Credentials = null;
            }

            if (Replicador.UtilizarProxy)
            {
                IWebProxy proxy = null;
                // The port is used only when PortaProxy converts to a positive number. Otherwise
                // WebProxy reads ServidorProxy alone, so any port has to be written inside that
                // address.
                if ((Replicador.PortaProxy != null) && (Util.ToInt32(Replicador.PortaProxy) > 0))
                { proxy = new WebProxy(Replicador.ServidorProxy, Util.ToInt32(Replicador.PortaProxy)); }
                else
                { proxy = new WebProxy(Replicador.ServidorProxy); }
                // Proxy credentials, including the domain, are assigned whenever a proxy is used,
                // even if the user name is empty.
                proxy.Credentials = new NetworkCredential(Replicador.UsuarioProxy, Replicador.SenhaProxy, Replicador.DominioProxy);
                webService.Proxy = proxy;
            }
            else
            { webService.Proxy = null; }

            // The User-Agent header carries the name of the program's entry assembly.
            webService.UserAgent = System.Reflection.Assembly.GetEntryAssembly().GetName().Name;
            // 300000 ms is five minutes per web service call.
            webService.Timeout = 300000;

            Util.GerarLog(TiposLog.DEBUG, "Foi criado o objeto de acesso ao WS, com o endereço: " + url);
        }

        #endregion

        #region Implementação da interface

        /// <summary>
        /// Returns the service's test reply on success, or the exception details on failure. A
        /// failure therefore never throws, and callers must read the string to tell the two cases
        /// apart.
        /// </summary>
        public string Testar(bool abrirNovaConexaoBD)
        {
            string retorno = string.Empty;
            try
            {
                retorno = webService.TestarComunicacao();
            }
            catch (Exception ex)
            {
                retorno = Util.GetExceptionDetails(ex, false);
            }
            return retorno;
        }

        /// <summary>
        /// Fetches a batch of replication items. query and filtroEmpresa are each encrypted and
        /// compressed, and the three id lists are sent as arrays, with null kept as null. The
        /// service also returns two int arrays and an encrypted, compressed JSON list. These come
        /// back through the out parameters as lists and as List&lt;ReplicacaoFalha&gt;. Each out
        /// value is null when the service sent nothing for it.
        /// </summary>
        public System.Data.DataSet ObterItensReplicacao(string query, string filtroEmpresa, int qtdMaximaItensReplicacaoProcessamento, int idUltimoItemProcessado, List<int> listaIdsTarefasComFalhasAProcessar,
        List<int> listaIdsTarefasComFalhasDeadlockTarefaDesconhecida, List<int> listaIdsTarefasComFalhasDeadlockTarefaConhecida,
        out List<int> idsItensNovasFalhasDeadlock, out List<int> idsItensFalhasDeadlockReferentesTarefasInexistentes, out List<ReplicacaoFalha> dadosTarefasDeadlockResolvido)
        {
            // Only the sizes of the id lists are logged, not the ids.
            if (Sistema.GerarLogsAdicionais)
            {
                Util.GerarLog(TiposLog.DEBUG, String.Format("Início método ObterItensReplicacao (WS). Comando: {0}{1}{2}{3}",
                                query,
                                (!Util.IsNullOrEmpty(listaIdsTarefasComFalhasAProcessar) ? "\r\nQtd falhas a processar: " + listaIdsTarefasComFalhasAProcessar.Count : string.Empty),
                                (!Util.IsNullOrEmpty(listaIdsTarefasComFalhasDeadlockTarefaDesconhecida) ? "\r\nQtd falhas 'deadlock' ref. tarefas desconhecidas: " + listaIdsTarefasComFalhasDeadlockTarefaDesconhecida.Count : string.Empty),
                                (!Util.IsNullOrEmpty(listaIdsTarefasComFalhasDeadlockTarefaConhecida) ? "\r\nQtd falhas 'deadlock' ref. tarefas conhecidas: " + listaIdsTarefasComFalhasDeadlockTarefaConhecida.Count : string.Empty)
                                ));
            }

            // Criptografa os comandos
            query = Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, query);
            // Unlike ObterDados and ExecutarComando, no "|C|" marker is added in this call.
            filtroEmpresa = Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, filtroEmpresa);

            int[] retItensProcessadosComFalhaDeadlockPorTarefaDesconhecida = null, retItensProcessadosComFalhaDeadlockPorTarefaDesconhecidaNaoResolvidos = null;
            byte[] retDadosTarefasRelacionadasComFalhaDeadlockResolvido = null;
            // Executa o método WS //
            byte[] retorno = webService.ObterItensReplicacao(Sistema.Compactacao.CompactarString(query), Sistema.Compactacao.CompactarString(filtroEmpresa), qtdMaximaItensReplicacaoProcessamento,
                                                            idUltimoItemProcessado, listaIdsTarefasComFalhasAProcessar != null ? listaIdsTarefasComFalhasAProcessar.ToArray() : null,
                                                            listaIdsTarefasComFalhasDeadlockTarefaDesconhecida != null ? listaIdsTarefasComFalhasDeadlockTarefaDesconhecida.ToArray() : null,
                                                            listaIdsTarefasComFalhasDeadlockTarefaConhecida != null ? listaIdsTarefasComFalhasDeadlockTarefaConhecida.ToArray() : null, out retItensProcessadosComFalhaDeadlockPorTarefaDesconhecida, out retItensProcessadosComFalhaDeadlockPorTarefaDesconhecidaNaoResolvidos, out retDadosTarefasRelacionadasComFalhaDeadlockResolvido);

            // Null arrays stay null instead of becoming empty lists, so callers must check for
            // null.
            idsItensNovasFalhasDeadlock = retItensProcessadosComFalhaDeadlockPorTarefaDesconhecida != null ? retItensProcessadosComFalhaDeadlockPorTarefaDesconhecida.ToList<int>() : null;
            idsItensFalhasDeadlockReferentesTarefasInexistentes = retItensProcessadosComFalhaDeadlockPorTarefaDesconhecidaNaoResolvidos != null ? retItensProcessadosComFalhaDeadlockPorTarefaDesconhecidaNaoResolvidos.ToList<int>() : null;

            dadosTarefasDeadlockResolvido = null;
            if (retDadosTarefasRelacionadasComFalhaDeadlockResolvido != null)
            {
                // Descompacta e descriptografa a saída
                string jsonDadosTarefasRelacionadasComFalhaDeadlockResolvido = Sistema.Compactacao.DescompactarString(retDadosTarefasRelacionadasComFalhaDeadlockResolvido);
                // This payload is decompressed first and decrypted second, the reverse of how the
                // request was built.
                jsonDadosTarefasRelacionadasComFalhaDeadlockResolvido = Sistema.Criptografia.Descriptografar(Constantes.ChaveCriptografiaDados, jsonDadosTarefasRelacionadasComFalhaDeadlockResolvido);

                dadosTarefasDeadlockResolvido = jsonDadosTarefasRelacionadasComFalhaDeadlockResolvido.ToObjectFromJson<List<ReplicacaoFalha>>();

            }

            // Descriptografa
            byte[] resultadoDescriptografado;
            // The main reply is decrypted as a whole. The error flag is the first byte of the
            // decrypted result.
            Sistema.Criptografia.Descriptografar(Constantes.ChaveCriptografiaDados, retorno, out resultadoDescriptografado);

            List<byte> resultado = new List<byte>();
            resultado.AddRange(resultadoDescriptografado);
            // Pega o primeiro byte indica se tem erro ou não
            byte[] temErro = new byte[1];
            // Byte 0 is the flag and is removed, so only the payload remains. An empty decrypted
            // reply would throw ArgumentOutOfRangeException here.
            temErro[0] = resultado[0];
            resultado.RemoveAt(0);

            // Verifica se ocorreu erro
            if ("x".Equals(System.Text.Encoding.Default.GetString(temErro)))
            {
                // A flagged payload is only compressed, not encrypted on its own, and it becomes a
                // plain Exception with the server's message.
                string erro = Sistema.Compactacao.DescompactarString(resultado.ToArray());
                if (Sistema.GerarLogsAdicionais)
                { Util.GerarLog(TiposLog.DEBUG, "ERRO ObterItensReplicacao (WS): " + erro); }
                throw new Exception(erro);
            }

            // Descompacta
            DataSet retVal = Sistema.Compactacao.DescompactarDataSet(resultado.ToArray());

            // The closing log reports only non-empty outputs.
            if (Sistema.GerarLogsAdicionais)
            {
                Util.GerarLog(TiposLog.DEBUG, string.Format("Fim método ObterItensReplicacao (WS){0}{1}{2}", (!Util.IsNullOrEmpty(idsItensNovasFalhasDeadlock) ? " - Qtd novas falhas 'deadlock': " + idsItensNovasFalhasDeadlock.Count : string.Empty),
                                                                                                            (!Util.IsNullOrEmpty(idsItensFalhasDeadlockReferentesTarefasInexistentes) ? " - Qtd falhas 'deadlock' ref. tarefas inexistentes: " + idsItensFalhasDeadlockReferentesTarefasInexistentes.Count : string.Empty),
                                                                                                            (!Util.IsNullOrEmpty(dadosTarefasDeadlockResolvido) ? " - Qtd falhas 'deadlock' resolvidas (dados das tarefas consultados): " + dadosTarefasDeadlockResolvido.Count : string.Empty)));
            }

            return retVal;
        }

        public System.Data.DataSet ObterDados(string comando)
        {
            // Reads with commit set to false.
            return ObterDados(comando, false);
        }

        /// <summary>
        /// Runs a query and returns its data set. The command gets a trailing separator, is
        /// encrypted, gets the clear "|C|" marker in front, and is compressed; commit is passed to
        /// the service unchanged. Example: if Replicador.ComunicacaoRetaguarda uses "|&lt;;&gt;|",
        /// "SELECT 1" becomes "SELECT 1|&lt;;&gt;|" before encryption.
        /// </summary>
        public System.Data.DataSet ObterDados(string comando, bool commit)
        {
            // Null, empty or blank commands are sent without a separator.
            if (!Util.IsNullOrTrimEmpty(comando) && (!comando.EndsWith(Replicador.ComunicacaoRetaguarda.SeparadorComandos)))
            { comando += Replicador.ComunicacaoRetaguarda.SeparadorComandos; }

            if (Sistema.GerarLogsAdicionais)
            { Util.GerarLog(TiposLog.DEBUG, "Início método ObterDados (WS). Comando: " + comando); }

            // Criptografa os comandos
            comando = Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, comando);
            // The marker is added after encryption, so it is only compressed, not encrypted.
            comando = "|C|" + comando;
            // Executa o método WS //
            byte[] retorno = webService.ObterDados(Sistema.Compactacao.CompactarString(comando), commit);

            // Descriptografa
            byte[] resultadoDescriptografado;
            // The reply uses the same layout as ObterItensReplicacao: decrypted bytes whose first
            // byte is the error flag.
            Sistema.Criptografia.Descriptografar(Constantes.ChaveCriptografiaDados, retorno, out resultadoDescriptografado);

            List<byte> resultado = new List<byte>();
            resultado.AddRange(resultadoDescriptografado);
            // Pega o primeiro byte indica se tem erro ou não
            byte[] temErro = new byte[1];
            temErro[0] = resultado[0];
            resultado.RemoveAt(0);
            // Verifica se ocorreu erro
            if ("x".Equals(System.Text.Encoding.Default.GetString(temErro)))
            {
                string erro = Sistema.Compactacao.DescompactarString(resultado.ToArray());
                if (Sistema.GerarLogsAdicionais)
                { Util.GerarLog(TiposLog.DEBUG, "ERRO ObterDados (WS): " + erro); }
                throw new Exception(erro);
            }
            // Descompacta
            DataSet retVal = Sistema.Compactacao.DescompactarDataSet(resultado.ToArray());

            if (Sistema.GerarLogsAdicionais)
            { Util.GerarLog(TiposLog.DEBUG, "Fim método ObterDados (WS)."); }
            return retVal;
        }

        public void ExecutarComando(string comando)
        {
            ExecutarComando(comando, false);
        }
        /// <summary>
        /// Runs one or more commands that return no data. With usuarioSYSDBA, "|SYSDBA|" is put in
        /// front before encryption, so that marker travels encrypted, unlike "|C|". An empty or
        /// null reply means success. Any bytes are turned into an error message and thrown.
        /// </summary>
        public void ExecutarComando(string comando, bool usuarioSYSDBA)
        {
            if (!Util.IsNullOrTrimEmpty(comando) && (!comando.EndsWith(Replicador.ComunicacaoRetaguarda.SeparadorComandos)))
            { comando += Replicador.ComunicacaoRetaguarda.SeparadorComandos; }

            if (Sistema.GerarLogsAdicionais)
            { Util.GerarLog(TiposLog.DEBUG, "Início método ExecutarComando (WS). Comando(s): " + comando); }

            List<byte> erro = new List<byte>();

            if (usuarioSYSDBA)
            { comando = "|SYSDBA|" + comando; }

            // Criptografa os comandos
            comando = Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, comando);
            comando = "|C|" + comando;

            // Executa o método WS //
            byte[] retorno = webService.ExecutarComando(Sistema.Compactacao.CompactarString(comando));
            // A null reply counts as no error.
            erro.AddRange(retorno ?? new byte[0]);
            if (erro.Count > 0)
            {
                // Here the error is decompressed first and then decrypted as a string. ObterDados,
                // by contrast, decrypts the whole reply as bytes first.
                string mensagemErro = Sistema.Compactacao.DescompactarString(erro.ToArray());
                // Descriptografa
                mensagemErro = Sistema.Criptografia.Descriptografar(Constantes.ChaveCriptografiaDados, mensagemErro);
                if (Sistema.GerarLogsAdicionais)
                { Util.GerarLog(TiposLog.DEBUG, "ERRO ExecutarComando (WS): " + mensagemErro); }
                throw new Exception(mensagemErro);
            }

            if (Sistema.GerarLogsAdicionais)
            { Util.GerarLog(TiposLog.DEBUG, "Fim método ExecutarComando (WS)"); }
        }

        /// <summary>
        /// Disposes the client and clears the field, so a second call does nothing.
        /// </summary>
        public void Finalizar()
        {
            if (webService != null)
            {
                webService.Dispose();
                webService = null;
            }
        }

        /// <summary>
        /// Joins the commands into one string, with a separator after each, and sends it in a
        /// single ExecutarComando call. Example: with "|&lt;;&gt;|", ["A","B"] becomes
        /// "A|&lt;;&gt;|B|&lt;;&gt;|". Because the string already ends with the separator, no
        /// second one is added. An empty list sends an empty string.
        /// </summary>
        public void ExecutarComandosTransacionados(List<string> comandos)
        {
            string comando = string.Empty;
            foreach (string comando_ in comandos)
            {
                comando += comando_ + Replicador.ComunicacaoRetaguarda.SeparadorComandos;
            }
            ExecutarComando(comando);
        }

        public int ObterProximoIdTabela(string nomeTabela)
        {
            return ObterProximoIdTabela(nomeTabela, 1);
        }
        /// <summary>
        /// Reserves quantidade ids from the Firebird generator GEN_&lt;table&gt;_ID. It returns the
        /// value GEN_ID gives back, which is the generator after the increment. Example: with
        /// GEN_CLIENTE_ID at 10 and quantidade 3, the generator moves to 13 and 13 is returned.
        /// </summary>
        public int ObterProximoIdTabela(string nomeTabela, int quantidade)
        {
            // Only letters, digits, '_' and '$' are allowed, because the name is placed straight
            // into the SQL text.
            if (!Util.IsNullOrTrimEmpty(nomeTabela) && !nomeTabela.All(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '$'))
            { throw new ArgumentException("Nome de tabela inválido: " + nomeTabela); }

            string query = string.Format("SELECT GEN_ID(GEN_{0}_ID, {1}) FROM RDB$DATABASE", nomeTabela, quantidade);
            DataSet dsRet = ObterDados(query);
            // An empty data set or table returns 0. A returned value of zero or less throws.
            if (Util.IsEmpty(dsRet) || Util.IsEmpty(dsRet.Tables[0]))
            { return 0; }

            // GEN_ID yields a 64-bit value. It is read as long and then cast to int.
            int retorno = (int)dsRet.Tables[0].Rows[0].Field<long>(0);
            if (retorno <= 0)
            { throw new Exception("Não foi possível obter o próximo ID da tabela " + nomeTabela + "(retorno: " + retorno + ")."); }

            return retorno;
        }

        /// <summary>
        /// Sends commands as SYSDBA like ExecutarComando does, but reports failure through the
        /// return value and msgErro instead of throwing. On success msgErro is null and true is
        /// returned.
        /// </summary>
        public bool ExecutarComandosComplexos(string comandos, out string msgErro)
        {
            if (Sistema.GerarLogsAdicionais)
            { Util.GerarLog(TiposLog.DEBUG, "Início método ExecutarComandosComplexos (WS)."); }

            List<byte> erro = new List<byte>();

            // This always runs as SYSDBA. No separator is appended, so comandos goes out as
            // written.
            comandos = "|SYSDBA|" + comandos;

            // Criptografa os comandos
            comandos = Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, comandos);
            comandos = "|C|" + comandos;

            byte[] parametros = Sistema.Compactacao.CompactarString(comandos);



            // Executa o método WS //
            byte[] retornoWS = webService.ExecutarComandosComplexos(parametros);
            // As in ExecutarComando, a null or empty reply means success, and other bytes are
            // decompressed and then decrypted.
            erro.AddRange(retornoWS ?? new byte[0]);
            if (erro.Count > 0)
            {
                string mensagemErro = Sistema.Compactacao.DescompactarString(erro.ToArray());
                // Descriptografa
                mensagemErro = Sistema.Criptografia.Descriptografar(Constantes.ChaveCriptografiaDados, mensagemErro);
                if (Sistema.GerarLogsAdicionais)
                {
                    Util.GerarLog(TiposLog.DEBUG, "ERRO ExecutarComando (WS): " + mensagemErro);
                }
                msgErro = mensagemErro;
                return false;
            }

            if (Sistema.GerarLogsAdicionais)
            { Util.GerarLog(TiposLog.DEBUG, "Fim método ExecutarComando (WS)"); }

            msgErro = null;
            return true;
        }



        public void ExecutarComandoComUsuarioSYSDBA(string comando)
        {
            // Shortcut for ExecutarComando with the SYSDBA marker.
            ExecutarComando(comando, true);
        }

        /// <summary>
        /// Sends comando together with a second string of queries to ObterDadosComTesteDeadLock.
        /// Both are encrypted and compressed without the "|C|" marker, and only comando gets a
        /// trailing separator. The reply is read as in ObterDados: flag byte first, then an error
        /// or a compressed data set.
        /// </summary>
        public System.Data.DataSet ObterDados(string comando, string queriesParaExecucaoComTesteDeadlock)
        {
            if (!Util.IsNullOrTrimEmpty(comando) && (!comando.EndsWith(Replicador.ComunicacaoRetaguarda.SeparadorComandos)))
            { comando += Replicador.ComunicacaoRetaguarda.SeparadorComandos; }

            if (Sistema.GerarLogsAdicionais)
            { Util.GerarLog(TiposLog.DEBUG, "Início método ObterDados - com teste de 'Deadlock' (WS). Comando: " + comando + "\r\nQueries para execução com teste de Deadlock: " + queriesParaExecucaoComTesteDeadlock); }

            // Criptografa os comandos
            comando = Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, comando);
            queriesParaExecucaoComTesteDeadlock = Sistema.Criptografia.Criptografar_e_Confirmar(Constantes.ChaveCriptografiaDados, queriesParaExecucaoComTesteDeadlock);
            // Executa o método WS //
            byte[] retorno = webService.ObterDadosComTesteDeadLock(Sistema.Compactacao.CompactarString(comando), Sistema.Compactacao.CompactarString(queriesParaExecucaoComTesteDeadlock));

            // Descriptografa
            byte[] resultadoDescriptografado;
            Sistema.Criptografia.Descriptografar(Constantes.ChaveCriptografiaDados, retorno, out resultadoDescriptografado);

            List<byte> resultado = new List<byte>();
            resultado.AddRange(resultadoDescriptografado);
            // Pega o primeiro byte indica se tem erro ou não
            byte[] temErro = new byte[1];
            temErro[0] = resultado[0];
            resultado.RemoveAt(0);
            // Verifica se ocorreu erro
            if ("x".Equals(System.Text.Encoding.Default.GetString(temErro)))
            {
                string erro = Sistema.Compactacao.DescompactarString(resultado.ToArray());
                if (Sistema.GerarLogsAdicionais)
                { Util.GerarLog(TiposLog.DEBUG, "ERRO método ObterDados - com teste de 'Deadlock' (WS): " + erro); }
                throw new Exception(erro);
            }
            // Descompacta
            DataSet retVal = Sistema.Compactacao.DescompactarDataSet(resultado.ToArray());

            if (Sistema.GerarLogsAdicionais)
            { Util.GerarLog(TiposLog.DEBUG, "Fim método ObterDados - com teste de 'Deadlock' (WS)."); }
            return retVal;
        }

        #endregion
    }

    /// <summary>
    /// Client that turns off HTTP keep-alive, so every request uses a fresh connection.
    /// </summary>
    public class OperacoesWithoutKeepAlive : Operacoes
    {
        protected override WebRequest GetWebRequest(Uri uri)
        {
            HttpWebRequest webRequest = base.GetWebRequest(uri) as HttpWebRequest;
            webRequest.KeepAlive = false;
            // Keeps the User-Agent set from the entry assembly name when the service
            // object is created.
            webRequest.UserAgent = UserAgent;
            return webRequest;
        }
    }
}
