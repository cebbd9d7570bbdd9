/*
 * Stores print jobs and SAT commands as Tarefa rows, then polls the database until a task
 * finishes, fails or stalls. When that happens it asks the user whether to retry or abort, and
 * writes the choice back onto the task. It also writes the database connections, encrypted
 * passwords and queue routings into an INI-style text of bracketed sections and key=value lines,
 * parses that text back, and copies routing changes into each configured database. The status
 * methods merge pending tasks and queue warnings into per-queue summaries and messages, and the
 * PDV check loops on them until the pending limit clears or the user gives up. Most members use
 * Sistema.Sessao, while the configuration and cleanup methods use the session of each
 * ConexaoBancoDados passed in.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.SAT;
using FluentNHibernate.Conventions;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// The class holds no state of its own. State shared between calls lives in Sistema, CacheDados
    /// and ComunicacaoSAT. For example, AnalisarSituacaoFilasImpressao sets
    /// Sistema.LimiteImpressoesPendentesAtingido_FilaImpressoesPDV, and
    /// VerificarSituacaoFilaImpressaoPDV resets that flag and then reads it.
    /// </summary>
    public static class GerenciadorTarefas
    {
        /// <summary>
        /// Returns the waiting tasks of one queue and task type, oldest DataHora first, capped at
        /// qtdMaximaRecuperada. It queries the session of the given connection, not Sistema.Sessao,
        /// so the caller chooses which database the tasks come from.
        /// </summary>
        public static List<Tarefa> RecuperarTarefasAguardandoExecucao(ConexaoBancoDados conexao, int idFilaTarefas, TiposTarefa tipoTarefas,
            int qtdMaximaRecuperada)
        {
            // Situation and type are compared through their numeric properties, so each enum value
            // is cast to short before it goes into the criteria.
            ICriteria criteria = conexao.Sessao.CreateCriteria<Tarefa>()
                .Add(Restrictions.Eq("this.SituacaoNumerica", (short)SituacoesTarefa.AguardandoExecucao))
                .Add(Restrictions.Eq("this.IdentificadorFila", idFilaTarefas))
                .Add(Restrictions.Eq("this.TipoTarefaNumerica", (short)tipoTarefas))
                .AddOrder(Order.Asc("this.DataHora"))
                .SetMaxResults(qtdMaximaRecuperada);

            return criteria.List<Tarefa>().ToList();
        }

        /// <summary>
        /// Uses the same filter as RecuperarTarefasAguardandoExecucao but selects Concluida tasks
        /// with DataHora at or before dataHoraMaxima; Restrictions.Le is inclusive. Only
        /// ExcluirTarefasConcluidasAntigas calls it, to choose the rows to delete.
        /// </summary>
        private static List<Tarefa> recuperarTarefasConcluidasAntigas(ConexaoBancoDados conexao, int idFilaTarefas, TiposTarefa tipoTarefas,
            int qtdMaximaRecuperada, DateTime dataHoraMaxima)
        {
            ICriteria criteria = conexao.Sessao.CreateCriteria<Tarefa>()
                .Add(Restrictions.Eq("this.SituacaoNumerica", (short)SituacoesTarefa.Concluida))
                .Add(Restrictions.Eq("this.IdentificadorFila", idFilaTarefas))
                .Add(Restrictions.Eq("this.TipoTarefaNumerica", (short)tipoTarefas))
                .Add(Restrictions.Le("this.DataHora", dataHoraMaxima))
                .AddOrder(Order.Asc("this.DataHora"))
                .SetMaxResults(qtdMaximaRecuperada);

            return criteria.List<Tarefa>().ToList();
        }

        /// <summary>
        /// Gives the 1-based position of a waiting task by counting the waiting tasks of the same
        /// queue and type whose DataHora is not later than its own, itself included. Example: two
        /// older waiting tasks give 3. Tasks with an equal DataHora count each other, so they share
        /// a position. Once the task leaves AguardandoExecucao it stops counting itself. It always
        /// uses Sistema.Sessao.
        /// </summary>
        private static int consultarOrdemTarefaNaFila(Tarefa tarefa)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Tarefa>()
                .Add(Restrictions.Eq("this.SituacaoNumerica", (short)SituacoesTarefa.AguardandoExecucao))
                .Add(Restrictions.Eq("this.IdentificadorFila", tarefa.IdentificadorFila))
                .Add(Restrictions.Eq("this.TipoTarefaNumerica", tarefa.TipoTarefaNumerica))
                .Add(Restrictions.Le("this.DataHora", tarefa.DataHora))
                .SetProjection(Projections.Count("this.Id"));

            var result = criteria.UniqueResult<Int32>();
            return result;
        }

        /// <summary>
        /// Builds the whole file text in memory and writes GerenciadorTarefas.ini under
        /// Util.PastaConfig only when that text differs from the current file. It returns true when
        /// it wrote and false when the content was already identical. The section headers and field
        /// orders here must stay in step with the parser in LerConfiguracoes.
        /// </summary>
        public static bool GravarConfiguracoes(List<ConexaoBancoDados> conexoesBancoDados, Dictionary<int, RoteamentoFilaImpressao> filasImpressao, RoteamentoFilaSAT roteamentoFilaSAT)
        {
            List<string> configuracoesDadosConexao = new List<string>();
            List<string> configuracoesSenha = new List<string>();
            foreach (ConexaoBancoDados conexaoBancoDados in conexoesBancoDados)
            {
                string servidor = conexaoBancoDados.Servidor;
                // The port is appended only when it is positive and not 3050, the Firebird
                // default; LerConfiguracoes puts 3050 back when no ':' follows the server.
                // Example: server "srv" with port "3051" becomes "srv:3051", while port "3050" or
                // "0" leaves it as "srv".
                if (Util.ToInt32(conexaoBancoDados.Porta) > 0 && Util.ToInt32(conexaoBancoDados.Porta) != 3050)
                    servidor += ":" + Util.ToInt32(conexaoBancoDados.Porta).ToString();
                // Each line has the form Apelido=server;Banco;Usuario. The reader accepts only
                // lines with exactly one '=' and exactly three ';' fields, so a '=' or ';' inside
                // any of these values makes it drop or ignore the entry.
                string configuracaoDadosConexao = $"{conexaoBancoDados.Apelido}={servidor};{conexaoBancoDados.Banco};{conexaoBancoDados.Usuario}";
                configuracoesDadosConexao.Add(configuracaoDadosConexao);
                // Passwords go in their own section under the same Apelido. The reader merges the
                // two lines into one connection by the uppercased key.
                string configuracaoSenha = $"{conexaoBancoDados.Apelido}={Sistema.CriptografarSenha(conexaoBancoDados.Senha)}";
                configuracoesSenha.Add(configuracaoSenha);
            }

            List<string> roteamentosFilasImpressao = new List<string>();
            // The dictionary key is not used. Each line is keyed by the routing's own IdFila, and
            // null or unconfirmed (ConfiguracaoConfirmada false) routings are left out of the file
            // entirely.
            foreach (KeyValuePair<int, RoteamentoFilaImpressao> filaImpressaoKVP in filasImpressao)
            {
                RoteamentoFilaImpressao filaImpressao = filaImpressaoKVP.Value;
                if (filaImpressao != null && filaImpressao.ConfiguracaoConfirmada)
                {
                    // The fields come in a fixed order:
                    // IdFila=TipoImpressora;EnderecoImpressora;speed;columns;lines skipped;cut
                    // type as short. The reader takes positions 0 to 5 by index, so this order
                    // must match it.
                    string configuracaoFilaImpressao = $"{filaImpressao.IdFila}={filaImpressao.TipoImpressora};{filaImpressao.EnderecoImpressora};" +
                        $"{filaImpressao.VelocidadePortaComunicacao};{filaImpressao.NumeroColunasImpressao};{filaImpressao.NumeroLinhasPuladasParaCorteGuilhotina};{(short)filaImpressao.TipoCorteGuilhotina}";
                    roteamentosFilasImpressao.Add(configuracaoFilaImpressao);
                }
            }

            StringBuilder arquivoConfiguracoesRoteamentos = new StringBuilder();
            // These header texts, lowercased and trimmed, must equal the case labels in
            // LerConfiguracoes. Otherwise the reader treats the section as unknown and ignores its
            // lines.
            arquivoConfiguracoesRoteamentos.AppendLine("[Bancos de dados]");
            foreach (string configuracaoDadosConexao in configuracoesDadosConexao)
                arquivoConfiguracoesRoteamentos.AppendLine(configuracaoDadosConexao);
            arquivoConfiguracoesRoteamentos.AppendLine();
            arquivoConfiguracoesRoteamentos.AppendLine("[Senhas]");
            foreach (string configuracaoSenha in configuracoesSenha)
                arquivoConfiguracoesRoteamentos.AppendLine(configuracaoSenha);
            arquivoConfiguracoesRoteamentos.AppendLine();
            arquivoConfiguracoesRoteamentos.AppendLine("[Roteamento de filas de impressao]");
            foreach (string roteamentoFilaImpressao in roteamentosFilasImpressao)
                arquivoConfiguracoesRoteamentos.AppendLine(roteamentoFilaImpressao);
            // Every legend line starts with ';' in the first column, so the reader skips it as a
            // comment.
            arquivoConfiguracoesRoteamentos.AppendLine("\r\n;Campos do roteamento de fila de impressao:\r\n" +
                ";[ID da fila]:[Marca da impressora];[Porta da impressora];[Velocidade da porta da impressora];[Numero de colunas para impressao];" +
                "[Qtd de linhas puladas no final de cada documento impresso];[Tipo de corte da guilhotina]\r\n" +
                "\r\n;Marca da impressora =         " +
                "\r\n;\tNenhuma = 0,\r\n;        Daruma = 1,\r\n;        Bematech = 2,\r\n;        Epson = 3,\r\n;        Sweda = 4" +
                "\r\n\r\n;Tipo de corte da guilhotina = \r\n;        Nenhum = 0," +
                "\r\n;        Parcial = 1,\r\n;        Total = 2");

            // The activation code is encrypted with the same routine as the database passwords,
            // and MonitoramentoAtivo is written as 1 or 0. When roteamentoFilaSAT is null the
            // string is empty and the whole SAT section is left out.
            var configuracaoRoteamentoFilaSAT = roteamentoFilaSAT != null ?
                $"{roteamentoFilaSAT.IdFila}={roteamentoFilaSAT.DescricaoFila};{(short)roteamentoFilaSAT.FabricanteSAT};{Sistema.CriptografarSenha(roteamentoFilaSAT.CodigoAtivacao)};{(roteamentoFilaSAT.MonitoramentoAtivo ? 1 : 0)}" :
                string.Empty;
            if (!Util.IsNullOrTrimEmpty(configuracaoRoteamentoFilaSAT))
            {
                arquivoConfiguracoesRoteamentos.AppendLine();
                arquivoConfiguracoesRoteamentos.AppendLine("[Roteamento da fila de envio de comandos para equipamento SAT]");
                arquivoConfiguracoesRoteamentos.AppendLine(configuracaoRoteamentoFilaSAT);
                arquivoConfiguracoesRoteamentos.AppendLine("\r\n;Campos do roteamento da fila de envio de comandos para equipamento SAT:\r\n" +
                    ";[ID da fila]:[Nome da fila];[Marca do equipamento SAT];[Código de ativação criptografado];[Monitoramento ativo]" +
                    "\r\n\r\n;Marca do equipamento SAT =\r\n;        Dimep = 1," +
                    "\r\n;        Sweda = 2\r\n\r\n;Monitoramento ativo = \r\n;        Sim = 1," +
                    "\r\n;        Não = 0");
            }

            // The comparison with the current file is an exact string match. Any difference, even
            // only in the order of the routing entries, causes a rewrite.
            string conteudoArquivo = arquivoConfiguracoesRoteamentos.ToString();

            string conteudoArquivoAtual = null;

            if (File.Exists(Path.Combine(Util.PastaConfig, "GerenciadorTarefas.ini")))
            {
                conteudoArquivoAtual = File.ReadAllText(Path.Combine(Util.PastaConfig, "GerenciadorTarefas.ini"));
                if (conteudoArquivoAtual.Equals(conteudoArquivo))
                    return false;
            }

            File.WriteAllText(Path.Combine(Util.PastaConfig, "GerenciadorTarefas.ini"), conteudoArquivo);
            return true;
        }

        /// <summary>
        /// Parses the file line by line, keeping the current section in secaoAtual. The outputs are
        /// given defaults first, so a missing file returns null connections, an empty print routing
        /// list and a null SAT routing. When the file exists, conexoesBD is always a list, possibly
        /// empty.
        /// </summary>
        public static void LerConfiguracoes(out List<ConexaoBancoDados> conexoesBD, out List<RoteamentoFilaImpressao> roteamentosFilasImpressao,
            out RoteamentoFilaSAT roteamentoFilaSAT)
        {
            conexoesBD = null;
            roteamentosFilasImpressao = new List<RoteamentoFilaImpressao>();
            roteamentoFilaSAT = null;
            // The path is resolved from the executable's folder through a relative "..\Config"
            // segment.
            string fileConfiguracoesRoteamentos = Path.Combine(Util.PastaExecutavel, "..\\Config\\GerenciadorTarefas.ini");

            if (!File.Exists(fileConfiguracoesRoteamentos))
                return;

            // Connections are keyed by the uppercased Apelido, so a database line and a password
            // line match regardless of case. Apelido keeps the original case from whichever of the
            // two lines comes first.
            Dictionary<string, ConexaoBancoDados> conexoesBD_dic = new Dictionary<string, ConexaoBancoDados>();

            string[] conteudoConfiguracoes = File.ReadAllLines(fileConfiguracoesRoteamentos);
            SecoesConfiguracaoGerenciadorTarefas secaoAtual = SecoesConfiguracaoGerenciadorTarefas.Nenhuma;

            foreach (string linha in conteudoConfiguracoes)
            {
                // Blank lines are skipped, and so are lines whose very first character is ';'. A
                // ';' after leading spaces is not treated as a comment and falls through to the
                // key=value parsing.
                if (Util.IsNullOrTrimEmpty(linha) || linha.StartsWith(";"))
                    continue;
                else if (linha.Trim().StartsWith("[") && linha.Trim().EndsWith("]"))
                {
                    //Determina qual informação está sendo obtida pelo ponteiro da leitura do arquivo
                    switch (linha.ToLower().Trim())
                    {
                        case "[bancos de dados]":
                            secaoAtual = SecoesConfiguracaoGerenciadorTarefas.BancosDados;
                            break;
                        case "[senhas]":
                            secaoAtual = SecoesConfiguracaoGerenciadorTarefas.SenhasBancosDados;
                            break;
                        case "[roteamento de filas de impressao]":
                            secaoAtual = SecoesConfiguracaoGerenciadorTarefas.RoteamentoFilasImpressao;
                            break;
                        case "[roteamento da fila de envio de comandos para equipamento sat]":
                            secaoAtual = SecoesConfiguracaoGerenciadorTarefas.RoteamentoFilaEnvioComandosSAT;
                            break;
                        default:
                            secaoAtual = SecoesConfiguracaoGerenciadorTarefas.Nenhuma;
                            break;
                    }
                }
                else
                {
                    // The line is split on every '=', and anything that does not give exactly two
                    // parts is skipped silently. A line with no '=' is dropped, and so is one
                    // whose value itself contains '='.
                    string[] config = linha.Split(new char[] { '=' });
                    if (config.Length == 2)
                    {
                        string configChave = config[0].Trim();
                        string configChaveMaiuscula = configChave.ToUpper();
                        string configValor = config[1].Trim();

                        switch (secaoAtual)
                        {
                            // The entry is created even when the value turns out to be malformed.
                            // A bad line still leaves a connection that has only its Apelido set.
                            case SecoesConfiguracaoGerenciadorTarefas.BancosDados:
                                if (!conexoesBD_dic.ContainsKey(configChaveMaiuscula))
                                    conexoesBD_dic.Add(configChaveMaiuscula, new ConexaoBancoDados() { Apelido = configChave });
                                
                                string[] infoConexaoBD = configValor.Split(';');
                                // Only a value with exactly three ';' fields fills the connection.
                                // With any other count, Servidor, Porta, Banco and Usuario stay
                                // unset.
                                if (infoConexaoBD.Length == 3)
                                {
                                    // "host:3051" gives Servidor "host" and Porta "3051", and a
                                    // bare "host" gets Porta "3050". Text after a second ':' is
                                    // ignored. DadosConexao keeps the raw value.
                                    string[] infoConexao = infoConexaoBD[0].Split(':');
                                    conexoesBD_dic[configChaveMaiuscula].Servidor = infoConexao[0];
                                    if (infoConexao.Length > 1)
                                        conexoesBD_dic[configChaveMaiuscula].Porta = infoConexao[1];
                                    else
                                        conexoesBD_dic[configChaveMaiuscula].Porta = "3050";
                                    conexoesBD_dic[configChaveMaiuscula].Banco = infoConexaoBD[1];
                                    conexoesBD_dic[configChaveMaiuscula].Usuario = infoConexaoBD[2];
                                    conexoesBD_dic[configChaveMaiuscula].DadosConexao = configValor;
                                }
                                break;
                            case SecoesConfiguracaoGerenciadorTarefas.SenhasBancosDados:
                                if (!conexoesBD_dic.ContainsKey(configChaveMaiuscula))
                                    conexoesBD_dic.Add(configChaveMaiuscula, new ConexaoBancoDados() { Apelido = configChave });

                                // An exception from DescriptografarSenha or a blank result both
                                // end the read with an exception. At that point conexoesBD is
                                // still null, because it is assigned only after the loop, while
                                // routings already parsed remain in roteamentosFilasImpressao.
                                bool exibirErroLogin = false;
                                try
                                {
                                    conexoesBD_dic[configChaveMaiuscula].Senha = Sistema.DescriptografarSenha(configValor);
                                }
                                catch
                                {
                                    exibirErroLogin = true;
                                }
                                // This check runs after the try block, so a blank decrypted value
                                // is rejected the same way as a decryption failure. A blank value
                                // already set by an earlier line for the same key is rejected too.
                                if (Util.IsNullOrTrimEmpty(conexoesBD_dic[configChaveMaiuscula].Senha))
                                    exibirErroLogin = true;
                                if (exibirErroLogin)
                                    throw new Exception("A criptografia da senha do banco de dados configurada é inválida");
                                break;
                            case SecoesConfiguracaoGerenciadorTarefas.RoteamentoFilasImpressao:
                                // No field count is checked here. A value with fewer than six ';'
                                // fields makes the index access throw IndexOutOfRangeException and
                                // aborts the read. Every routing parsed here is marked
                                // ConfiguracaoPreExistente.
                                string[] propriedadesRoteamentoImpressao = configValor.Split(';');

                                roteamentosFilasImpressao.Add(new RoteamentoFilaImpressao()
                                {
                                    IdFila = Util.ToInt32(configChaveMaiuscula),
                                    TipoImpressora = Util.ToInt32(propriedadesRoteamentoImpressao[0]),
                                    EnderecoImpressora = propriedadesRoteamentoImpressao[1],
                                    VelocidadePortaComunicacao = Util.ToInt32(propriedadesRoteamentoImpressao[2]),
                                    NumeroColunasImpressao = Util.ToInt32(propriedadesRoteamentoImpressao[3]),
                                    NumeroLinhasPuladasParaCorteGuilhotina = Util.ToInt32(propriedadesRoteamentoImpressao[4]),
                                    TipoCorteGuilhotina = (TiposCorteGuilhotina)Util.ToInt16(propriedadesRoteamentoImpressao[5]),
                                    ConfiguracaoPreExistente = true
                                });
                                break;
                            case SecoesConfiguracaoGerenciadorTarefas.RoteamentoFilaEnvioComandosSAT:
                                string[] propriedadesRoteamentoFilaSAT = configValor.Split(';');

                                // The SAT line needs at least four fields, or it is ignored and
                                // roteamentoFilaSAT stays null. If there are several SAT lines,
                                // each one replaces the previous, so the last valid line wins.
                                if (propriedadesRoteamentoFilaSAT.Length > 3)
                                {
                                    roteamentoFilaSAT = new RoteamentoFilaSAT()
                                    {
                                        IdFila = Util.ToInt32(configChaveMaiuscula),
                                        DescricaoFila = propriedadesRoteamentoFilaSAT[0],
                                        FabricanteSAT = (FabricanteSAT)Util.ToInt16(propriedadesRoteamentoFilaSAT[1]),
                                        CodigoAtivacao = Sistema.DescriptografarSenha(propriedadesRoteamentoFilaSAT[2]),
                                        MonitoramentoAtivo = Util.ToInt32(propriedadesRoteamentoFilaSAT[3]) == 1
                                    };
                                }
                                break;
                            default: //Fora de algum dos blocos conhecidos, será ignorado (igual aos comentários)
                                break;
                        }
                    }
                }
            }

            // The list is built only after every line is processed, so the connection and password
            // data for each key are already merged.
            conexoesBD = conexoesBD_dic.Values.ToList();
        }

        /// <summary>
        /// For each connection it collects commands and runs them in one transaction on that
        /// connection's session. Each database therefore commits on its own, and a failure in one
        /// leaves the databases already processed updated. The SAT queue row and print queue rows
        /// are matched by the routing IdFila.
        /// </summary>
        public static void GravarConfiguracoesBDs(List<ConexaoBancoDados> conexoesBancoDados, RoteamentoFilaSAT roteamentoFilaSAT,
            Dictionary<int, RoteamentoFilaImpressao> roteamentosImpressao)
        {
            foreach (ConexaoBancoDados conexaoBD in conexoesBancoDados)
            {
                List<ComandoBD> comandos = new List<ComandoBD>();

                if (roteamentoFilaSAT != null)
                {
                    FilaSAT filaSAT = conexaoBD.Sessao.CreateCriteria<FilaSAT>()
                        .Add(Restrictions.IdEq(roteamentoFilaSAT.IdFila))
                        .UniqueResult<FilaSAT>();

                    // For an existing SAT queue row, only MonitoramentoAtivo and Descricao are
                    // synced, and an update is queued only when one of them actually changed.
                    if (filaSAT != null && filaSAT.Id > 0)
                    {
                        bool atualizarDados = false;
                        if (filaSAT.MonitoramentoAtivo != roteamentoFilaSAT.MonitoramentoAtivo)
                        {
                            filaSAT.MonitoramentoAtivo = roteamentoFilaSAT.MonitoramentoAtivo;
                            atualizarDados = true;
                        }
                        // A blank routing description never overwrites the stored one.
                        if (filaSAT.Descricao != roteamentoFilaSAT.DescricaoFila && !Util.IsNullOrTrimEmpty(roteamentoFilaSAT.DescricaoFila))
                        {
                            filaSAT.Descricao = roteamentoFilaSAT.DescricaoFila;
                            atualizarDados = true;
                        }
                        if (atualizarDados)
                            comandos.Add(new ComandoBD(filaSAT, TipoComandoBD.Update));
                    }
                    else
                    {
                        // se não existe cadastro de fila SAT na base de dados, irá cria-la todas as vezes que o componente for iniciado (caso a fila esteja ativa para monitoramento)
                        if (roteamentoFilaSAT.MonitoramentoAtivo)
                        {
                            filaSAT = new FilaSAT();
                            filaSAT.Id = roteamentoFilaSAT.IdFila;
                            filaSAT.Descricao = roteamentoFilaSAT.DescricaoFila;
                            filaSAT.MonitoramentoAtivo = roteamentoFilaSAT.MonitoramentoAtivo;
                            comandos.Add(new ComandoBD(filaSAT, TipoComandoBD.Insert));
                        }
                    }
                }
                if (!Util.IsNullOrEmpty(roteamentosImpressao))
                {
                    foreach (RoteamentoFilaImpressao roteamentoFilaImpressao in roteamentosImpressao.Values)
                    {
                        // Print routings update only NumeroColunasImpressao, only on rows that
                        // already exist, and only for confirmed routings. Missing print queues are
                        // not created.
                        if (roteamentoFilaImpressao != null && roteamentoFilaImpressao.ConfiguracaoConfirmada)
                        {
                            FilaImpressao filaImpressao = conexaoBD.Sessao.CreateCriteria<FilaImpressao>()
                                .Add(Restrictions.IdEq(roteamentoFilaImpressao.IdFila))
                                .UniqueResult<FilaImpressao>();

                            if (filaImpressao != null && filaImpressao.Id > 0)
                            {
                                filaImpressao.NumeroColunasImpressao = roteamentoFilaImpressao.NumeroColunasImpressao;
                                comandos.Add(new ComandoBD(filaImpressao, TipoComandoBD.Update));
                            }
                        }
                    }
                }
                // This runs for every connection, even when comandos is empty.
                DAO.ExecutarComandosTransacionados(comandos, conexaoBD.Sessao);
            }
        }

        /// <summary>
        /// Returns true when IdFila is 0 or when none of the databases has that SAT queue with
        /// MonitoramentoAtivo set. It returns false as soon as one database has it active and stops
        /// checking the rest. Example: two databases, the second with the queue active, give false.
        /// </summary>
        public static bool ValidarSituacaoMonitoramentoFilaSAT(List<ConexaoBancoDados> conexoesBancoDados, RoteamentoFilaSAT roteamentoFilaSAT)
        {
            if (roteamentoFilaSAT.IdFila == 0)
                return true;

            bool encontrado = false;
            foreach (ConexaoBancoDados conexaoBD in conexoesBancoDados)
            {
                FilaSAT filaSAT = conexaoBD.Sessao.CreateCriteria<FilaSAT>()
                    .Add(Restrictions.IdEq(roteamentoFilaSAT.IdFila))
                    .UniqueResult<FilaSAT>();

                if (filaSAT != null && filaSAT.Id > 0 && filaSAT.MonitoramentoAtivo)
                {
                    encontrado = true;
                    break;
                }
            }
            return !encontrado;
        }

        /// <summary>
        /// This overload enqueues the document without waiting and returns true once the task is
        /// saved.
        /// </summary>
        internal static bool CriarTarefaImpressaoDocumento(string textoImpressao)
        {
            return CriarTarefaImpressaoDocumento(textoImpressao, false);
        }

        /// <summary>
        /// Saves a print task on the PDV document queue stamped with DateTime.Now. DataHora is the
        /// key that orders the queue queries and positions. The wait flag is also stored on the
        /// task as AguardarDecisaoAposOcorrenciaErro. When waiting is requested, the result comes
        /// from the polling loop, otherwise it is true.
        /// </summary>
        internal static bool CriarTarefaImpressaoDocumento(string textoImpressao, bool aguardarTerminoImpressao)
        {
            Tarefa tarefa = new Tarefa()
            {
                Conteudo = textoImpressao,
                DataHora = DateTime.Now,
                IdentificadorFila = Sistema.FilaImpressoesDocumentosPDV.Id,
                Situacao = SituacoesTarefa.AguardandoExecucao,
                TipoTarefa = TiposTarefa.Impressao,
                AguardarDecisaoAposOcorrenciaErro = aguardarTerminoImpressao
            };

            DAO.Salvar(tarefa);

            if (aguardarTerminoImpressao)
                return aguardarTerminoExecucaoTarefa(tarefa);
            else
                return true;
        }

        /// <summary>
        /// Polls the task every 500 ms until it is Concluida (true) or the wait is abandoned
        /// (false). Abandoning happens when the user declines a retry, when no user is asked
        /// outside the PDV application, or when a running SAT task exceeds its extra allowance.
        /// Each decision is written back to the task as TipoTratamentoErroExecucaoTarefa, Repetir
        /// or Abortar, and saved.
        /// </summary>
        private static bool aguardarTerminoExecucaoTarefa(Tarefa tarefa)
        {
            int ordemTarefaNaFila = consultarOrdemTarefaNaFila(tarefa);
            if (CacheDados.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Arquivo, $"Posição inicial da tarefa de {tarefa.TipoTarefa.GetDescription()} na fila: {ordemTarefaNaFila.ToString()}");

            int tempoEspera = 0;
            // Print tasks time out after 12000 ms. SAT tasks take the limit from a profile value
            // in seconds, so a profile value of 30 gives 30000 ms.
            int tempoEsperaMaximo = 12000; //12s
            int tempoAguardandoEmExecucao = 0;
            int tempoAguardandoEmExecucaoMaximo = 12000; //12s

            if (tarefa.TipoTarefa == TiposTarefa.ComandosSAT)
                tempoEsperaMaximo = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ValorTempoLimiteEsperaExecucaoFilaSAT)) * 1000;

            bool executada = false;
            do
            {
                bool encerrarEspera = false;

                // Thread.Sleep blocks the calling thread for the whole wait, in 500 ms steps that
                // are added to tempoEspera.
                System.Threading.Thread.Sleep(500);
                tempoEspera += 500;

                // Evicting the entity before the reread makes NHibernate load the row from the
                // database. Otherwise the session could return the cached instance and never see
                // the new state.
                Sistema.Sessao.Evict(tarefa);
                tarefa = DAO.RecuperarUnico<Tarefa>(tarefa.Id);

                // Completion is checked before the error flag, so a task that is both Concluida
                // and flagged with an error counts as done.
                if (tarefa.Situacao == SituacoesTarefa.Concluida)
                {
                    executada = true;
                }
                else if (tarefa.ErroExecucao)
                {
                    encerrarEspera = true;
                }
                else if (tempoEspera >= tempoEsperaMaximo)
                {
                    // A SAT task already EmExecucao gets an extra 12000 ms. Since tempoEspera
                    // stays above the limit, each later poll adds 500 ms to
                    // tempoAguardandoEmExecucao, and after 24 polls the task is set to Abortar and
                    // the loop ends. Example: with a 30 s limit, this happens about 42 s after the
                    // start.
                    if (tarefa.Situacao == SituacoesTarefa.EmExecucao && tarefa.TipoTarefa == TiposTarefa.ComandosSAT)
                    {
                        tempoAguardandoEmExecucao += 500;
                        if (tempoAguardandoEmExecucao >= tempoAguardandoEmExecucaoMaximo)
                        {
                            Util.GerarLog(TiposLog.Arquivo, $"ERRO na tarefa de {tarefa.TipoTarefa.GetDescription()}. Tempo máximo de espera por tarefa em execução excedido.");
                            tarefa.TipoTratamentoErroExecucaoTarefa = TiposTratamentoErroExecucaoTarefa.Abortar;
                            DAO.Salvar(tarefa);
                            break;
                        }
                        encerrarEspera = false;
                    }
                    else
                    {
                        // Otherwise the queue position is compared with the last one seen. If the
                        // task moved forward, the timer restarts. If it did not, the user is
                        // asked. Example: the task starts 5th and is 3rd after 12 s, so the timer
                        // resets; if it is still 3rd 12 s later, the prompt appears.
                        int ordemTarefaNaFilaAtual = consultarOrdemTarefaNaFila(tarefa);
                        if (CacheDados.GerarLogsAdicionais)
                            Util.GerarLog(TiposLog.Arquivo, $"Posição atual da tarefa de {tarefa.TipoTarefa.GetDescription()} na fila: {ordemTarefaNaFilaAtual.ToString()}");
                        if (ordemTarefaNaFilaAtual < ordemTarefaNaFila)
                            tempoEspera = 0;
                        else
                            encerrarEspera = true;
                        ordemTarefaNaFila = ordemTarefaNaFilaAtual;
                    }
                }

                // The prompt appears only in the PDV application. Elsewhere respostaUsuario stays
                // false, so the task is aborted without asking.
                if (encerrarEspera)
                {
                    bool respostaUsuario = false;
                    string mensagemUsuario = string.Empty;
                    if (CacheDados.ExecutandoAplicativoPDV)
                    {
                        if (tarefa.TipoTarefa == TiposTarefa.Impressao)
                            mensagemUsuario = "Houve um problema na impressão do comprovante. Verifique se a impressora está ligada, com papel, e com os cabos conectados corretamente." +
                            "\r\n\r\nDeseja tentar novamente?";
                        else if (tarefa.TipoTarefa == TiposTarefa.ComandosSAT)
                            mensagemUsuario = "Houve um problema na integração com a Fila SAT. Verifique se o Gerenciador de Filas está em execução e se o equipamento está ligado " +
                                "e com os cabos conectados corretamente.\r\n\r\nDeseja tentar novamente?";
                        respostaUsuario = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagemUsuario, TiposMensagem.Pergunta, true);
                    }

                    // The task is read again after the dialog, because its state may have changed
                    // while the user was answering.
                    Sistema.Sessao.Evict(tarefa);
                    tarefa = DAO.RecuperarUnico<Tarefa>(tarefa.Id);
                    if (respostaUsuario) //Solicitado pelo usuário que a tarefa não seja abortada
                    {
                        Util.GerarLog(TiposLog.Arquivo, $"ERRO na tarefa de {tarefa.TipoTarefa.GetDescription()}. Apresentou mensagem: {mensagemUsuario} - Usuário respondeu SIM");
                        //Verifica se a tarefa foi concluída enquanto o usuário respondia à mensagem
                        if (tarefa.Situacao == SituacoesTarefa.Concluida)
                        {
                            Util.GerarLog(TiposLog.Arquivo, $"Tarefa foi concluída enquanto o usuário respondia à mensagem!");
                            executada = true;
                        }
                        else
                        {
                            // On retry the task is set to Repetir and ErroExecucao is cleared, so
                            // the next poll does not fall straight back into the error branch. The
                            // timer restarts, but the stored queue position is kept.
                            tarefa.TipoTratamentoErroExecucaoTarefa = TiposTratamentoErroExecucaoTarefa.Repetir;
                            tarefa.ErroExecucao = false;
                            DAO.Salvar(tarefa);
                            tempoEspera = 0;
                        }
                    }
                    else //Solicitado pelo usuário que a tarefa seja abortada
                    {
                        Util.GerarLog(TiposLog.Arquivo, $"ERRO na tarefa de {tarefa.TipoTarefa.GetDescription()}. Apresentou mensagem: {mensagemUsuario} - Usuário respondeu NÃO");
                        // Abortar is saved and the loop exits. The method then returns false
                        // because executada is still false.
                        tarefa.TipoTratamentoErroExecucaoTarefa = TiposTratamentoErroExecucaoTarefa.Abortar;
                        DAO.Salvar(tarefa);
                        break;
                    }
                }
            } while (!executada);
            return executada;
        }

        /// <summary>
        /// Recupera uma fila de impressão armazenada de acordo com metadado do banco de dados
        /// </summary>
        /// <param name="tipoFilaImpressao">Valor do perfil lógico que informa o tipo da fila de impressão a ser recuperada (Chamando de cozinha ou impressão de documentos do PDV)</param>
        /// <param name="idFila">Variável que deve ser preenchida com o Id da fila de impressão de acordo com o atributo armazenado</param>
        /// <param name="msgObjetoNaoEncontrado">Variável que deve receber mensagem informando que não foi possível recuperar uma fila de impressão de acordo com o tipo solicitado</param>
        /// <param name="descricaoFila">Variável que deve receber a descrição da fila de impressão de acordo com o Id dela</param>
        /// <returns></returns>
        public static bool RecuperarFilaImpressaoParametro(TiposFilaImpressao tipoFilaImpressao, int idFila, out string msgObjetoNaoEncontrado, out string descricaoFila)
        {
            descricaoFila = string.Empty;
            msgObjetoNaoEncontrado = string.Empty;
            // Looks up the id in Sistema's database through DAO. The checks run in this order: not
            // found, inactive, then wrong type, and each sets a message and returns false.
            FilaImpressao filaConfiguracoes = DAO.RecuperarUnico<FilaImpressao>(idFila);
            if (filaConfiguracoes != null)
            {
                if (!filaConfiguracoes.Ativa)
                {
                    msgObjetoNaoEncontrado = string.Format("{0} - {1}\r\n\r\nEssa fila de impressão está inativa.",
                        filaConfiguracoes.Id, filaConfiguracoes.Descricao);
                    return false;
                }
                else
                {
                    // Only Documentos and ChamadaCozinha check the queue type. Any other value,
                    // such as Nenhuma, accepts any active queue.
                    switch (tipoFilaImpressao)
                    {
                        case TiposFilaImpressao.Documentos:
                            if (!(filaConfiguracoes.TipoFila == TiposFilaImpressao.Documentos))
                            {
                                msgObjetoNaoEncontrado = string.Format("{0} - {1}\r\n\r\nEssa fila não é do tipo 'Fila de impressão de documentos do PDV'.",
                                filaConfiguracoes.Id, filaConfiguracoes.Descricao);
                                return false;
                            }
                            break;
                        case TiposFilaImpressao.ChamadaCozinha:
                            if (!(filaConfiguracoes.TipoFila == TiposFilaImpressao.ChamadaCozinha))
                            {
                                msgObjetoNaoEncontrado = string.Format("{0} - {1}\r\n\r\nEssa fila não é do tipo 'Fila de produção'.",
                                filaConfiguracoes.Id, filaConfiguracoes.Descricao);
                                return false;
                            }
                            break;
                    }
                    descricaoFila = filaConfiguracoes.Descricao;
                    return true;
                }
            }
            else
            {
                msgObjetoNaoEncontrado = "Fila de impressão não encontrada";
                return false;
            }
        }

        /// <summary>
        /// Apresenta uma tela de pesquisa com as filas de impressões ativas que foram armazenadas na tabela de metadados de acordo com o tipo do perfil solicitado
        /// </summary>
        /// <param name="tipoFilaImpressao">Valor do perfil lógico que informa o tipo da fila de impressão a ser recuperada (Chamando de cozinha ou impressão de documentos do PDV)</param>
        /// <param name="idObjeto">Variável que deve ser preenchida com o Id da fila de impressão que for selecionado pelo usuário na tela de pesquisa</param>
        /// <param name="descricaoObjeto">Variável que deve ser preenchida com a descrição a fila de impressão que for selecionado pelo usuário na tela de pesquisa</param>
        /// <param name="msgNenhumObjetoEncontrado">Variável que deve receber mensagem informando que nenhuma fila de impressão foi armazenada que atenda o tipo de perfil solicitado</param>
        /// <returns>Caso tenham filas de impressões armazenadas na tabela de metadados e o usuário consiga selecionar uma fila e retornar ela, esse método retorna um booleano com valor verdadeiro, caso contrário, retorna falso.</returns>
        public static bool PesquisarFilaImpressaoParametro(TiposFilaImpressao tipoFilaImpressao, out int idObjeto, out string descricaoObjeto, out string msgNenhumObjetoEncontrado)
        {
            msgNenhumObjetoEncontrado = string.Empty;
            idObjeto = 0;
            descricaoObjeto = string.Empty;
            List<FilaImpressao> filas = RecuperarFilasImpressaoAtivas(tipoFilaImpressao);
            // An empty or null result returns false with a message. For types other than the two
            // named ones the message has no type wording.
            if (Util.IsNullOrEmpty(filas))
            {
                string descricaoNegocial = "";
                if (tipoFilaImpressao == TiposFilaImpressao.ChamadaCozinha)
                    descricaoNegocial = " de produção";
                else if (tipoFilaImpressao == TiposFilaImpressao.Documentos)
                    descricaoNegocial = " de impressão de documentos do PDV";
                msgNenhumObjetoEncontrado = $"Não existem filas{descricaoNegocial} válidas. Necessário cadastrar no PFWin.";
                return false;
            }
            else
            {
                List<ColunaGridSelecao> colunasGrid = new List<ColunaGridSelecao>();
                colunasGrid.Add(new ColunaGridSelecao("Id", "Código", 20, TiposCampoPesquisa.NumericosInteirosPositivos));
                colunasGrid.Add(new ColunaGridSelecao("Descricao", "Descrição", 150, TiposCampoPesquisa.Texto));

                RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao("Filas de Impressão",
                    colunasGrid, filas, null);
                // Returns false when the user cancels, and also on OK when the returned item is
                // not a FilaImpressao.
                if (retorno.Resultado == TiposRetornoComunicacaoUsuario.BotaoOk)
                {
                    FilaImpressao filaSelecionada = retorno.Conteudo as FilaImpressao;

                    if (filaSelecionada != null)
                    {
                        idObjeto = filaSelecionada.Id;
                        descricaoObjeto = filaSelecionada.Descricao;
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Recupera uma lista de filas de impressões ativas de acordo com o perfil informado pelo usuário
        /// </summary>
        /// <param name="tipoFilaImpressao">Valor do perfil lógico que informa o tipo da fila de impressão a ser recuperada (Chamando de cozinha ou impressão de documentos do PDV)</param>
        /// <returns>Lista de filas de acordo com o perfil selecionado pelo usuário e que estão ativas</returns>
        public static List<FilaImpressao> RecuperarFilasImpressaoAtivas(TiposFilaImpressao tipoFilaImpressao)
        {
            // Filters on Ativa. Nenhuma removes the type filter, so every active queue is
            // returned, ordered by Id.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<FilaImpressao>()
                .Add(Restrictions.Eq("this.Ativa", true));
            if (tipoFilaImpressao != TiposFilaImpressao.Nenhuma)
                criteria.Add(Restrictions.Eq("this.TipoFilaNumerico", (short)tipoFilaImpressao));
            criteria.AddOrder(Order.Asc("this.Id"));

            List<FilaImpressao> filas = criteria.List<FilaImpressao>().ToList();

            return filas;
        }

        /// <summary>
        /// Builds the status of the active print queues of one type. The PDV application checking
        /// documents is limited to its own queue in both queries. It returns null when no queue
        /// matches. Otherwise the list holds only queues that have waiting print tasks or a
        /// queue-level warning, so an idle queue with no warning is absent.
        /// </summary>
        public static List<SituacaoAtualFilaTarefas> ConsultarSituacaoAtualFilasTarefasImpressao(TiposFilaImpressao tipoFila)
        {
            List<IProjection> camposProjecao = new List<IProjection>();
            camposProjecao.Add("this.Id".SetAlias());
            camposProjecao.Add("this.Descricao".SetAlias());
            camposProjecao.Add("this.MensagemAvisoErro".SetAlias());

            // AliasToBeanResultTransformer fills only the projected Id, Descricao and
            // MensagemAvisoErro. Every other FilaImpressao property keeps its default value.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<FilaImpressao>()
                .SetProjection(camposProjecao.ToArray())
                .Add(Restrictions.Eq("this.TipoFilaNumerico", (short)tipoFila))
                .Add(Restrictions.Eq("this.Ativa", true));
            if (tipoFila == TiposFilaImpressao.Documentos && CacheDados.ExecutandoAplicativoPDV && Sistema.FilaImpressoesDocumentosPDV != null && Sistema.FilaImpressoesDocumentosPDV.Id > 0)
                criteria.Add(Restrictions.IdEq(Sistema.FilaImpressoesDocumentosPDV.Id));
            criteria.SetResultTransformer(new NHibernate.Transform.AliasToBeanResultTransformer(typeof(FilaImpressao)));
            List<FilaImpressao> filas = criteria.List<FilaImpressao>().ToList();
            if (Util.IsNullOrEmpty(filas))
                return null;

            camposProjecao = new List<IProjection>();
            camposProjecao.Add("this.Id".SetAlias());
            camposProjecao.Add("this.IdentificadorFila".SetAlias());
            camposProjecao.Add("this.ErroExecucao".SetAlias());
            camposProjecao.Add("this.MensagemResultadoExecucao".SetAlias());

            // This query is not limited to the queues found above. Waiting print tasks of other
            // queues are read and then dropped when no queue matches them.
            criteria = Sistema.Sessao.CreateCriteria<Tarefa>()
                .SetProjection(camposProjecao.ToArray())
                .Add(Restrictions.Eq("this.SituacaoNumerica", (short)SituacoesTarefa.AguardandoExecucao))
                .Add(Restrictions.Eq("this.TipoTarefaNumerica", (short)TiposTarefa.Impressao));
            if (tipoFila == TiposFilaImpressao.Documentos && CacheDados.ExecutandoAplicativoPDV && Sistema.FilaImpressoesDocumentosPDV != null && Sistema.FilaImpressoesDocumentosPDV.Id > 0)
                criteria.Add(Restrictions.Eq("this.IdentificadorFila", Sistema.FilaImpressoesDocumentosPDV.Id));
            criteria.SetResultTransformer(new NHibernate.Transform.AliasToBeanResultTransformer(typeof(Tarefa)));
            List<Tarefa> tarefasAguardandoExecucao = criteria.List<Tarefa>().ToList();

            Dictionary<int, SituacaoAtualFilaTarefas> informacoesSituacaoFilas = new Dictionary<int, SituacaoAtualFilaTarefas>();
            // Tasks are counted per queue, and PossuiErro turns true once any task has an error.
            // An error task's non-blank message overwrites the current one. A message from a task
            // without an error fills the field only while it is blank. Example: A (no error, "x")
            // then B (error, "y") gives message "y", count 2 and PossuiErro true.
            foreach (Tarefa tarefa in tarefasAguardandoExecucao)
            {
                if (informacoesSituacaoFilas.ContainsKey(tarefa.IdentificadorFila))
                {
                    informacoesSituacaoFilas[tarefa.IdentificadorFila].QtdTarefasPendentes++;
                    if (tarefa.ErroExecucao)
                    {
                        informacoesSituacaoFilas[tarefa.IdentificadorFila].PossuiErro = true;
                        if (!Util.IsNullOrTrimEmpty(tarefa.MensagemResultadoExecucao))
                            informacoesSituacaoFilas[tarefa.IdentificadorFila].MensagemAvisoErro = tarefa.MensagemResultadoExecucao;
                    }
                    else
                    {
                        if (Util.IsNullOrTrimEmpty(informacoesSituacaoFilas[tarefa.IdentificadorFila].MensagemAvisoErro))
                            informacoesSituacaoFilas[tarefa.IdentificadorFila].MensagemAvisoErro = tarefa.MensagemResultadoExecucao;
                    }
                }
                else
                {
                    // The first task of a queue seeds the entry with its own message, error or
                    // not. A task whose queue is not in filas is left out of the summary.
                    FilaImpressao filaImpressao = encontrarFilaImpressaoReferenteTarefa(tarefa, filas);
                    if (filaImpressao != null)
                        informacoesSituacaoFilas.Add(tarefa.IdentificadorFila, new SituacaoAtualFilaTarefas()
                        {
                            FilaImpressao = filaImpressao,
                            MensagemAvisoErro = tarefa.MensagemResultadoExecucao,
                            QtdTarefasPendentes = 1,
                            PossuiErro = tarefa.ErroExecucao
                        });
                }
            }

            // A queue-level warning fills the summary only when the tasks supplied no message. A
            // queue that has a warning but no waiting tasks is added with a count of 0 and
            // PossuiErro false.
            foreach (FilaImpressao fila in filas)
            {
                if (!Util.IsNullOrTrimEmpty(fila.MensagemAvisoErro))
                {
                    if (informacoesSituacaoFilas.ContainsKey(fila.Id))
                    {
                        if (Util.IsNullOrTrimEmpty(informacoesSituacaoFilas[fila.Id].MensagemAvisoErro))
                            informacoesSituacaoFilas[fila.Id].MensagemAvisoErro = fila.MensagemAvisoErro;
                    }
                    else
                        informacoesSituacaoFilas.Add(fila.Id, new SituacaoAtualFilaTarefas()
                        {
                            FilaImpressao = fila,
                            MensagemAvisoErro = fila.MensagemAvisoErro,
                            QtdTarefasPendentes = 0,
                            PossuiErro = false
                        });
                }
            }

            return informacoesSituacaoFilas.Values.ToList();
        }

        /// <summary>
        /// Linear search by Id; returns null when the task's queue is not in the list.
        /// </summary>
        private static FilaImpressao encontrarFilaImpressaoReferenteTarefa(Tarefa tarefa, List<FilaImpressao> filas)
        {
            return filas.FirstOrDefault(f => f.Id == tarefa.IdentificadorFila);
        }

        /// <summary>
        /// Returns null unless the PDV application has a valid document queue and the status query
        /// found queues. Otherwise it returns the joined warning text, or an empty string when
        /// there is none. It sets the pending-limit flag for the PDV's own queue but never clears
        /// it, so callers reset the flag first.
        /// </summary>
        public static string AnalisarSituacaoFilasImpressao()
        {
            List<SituacaoAtualFilaTarefas> filasImpressaoDocumentos = null;

            if (CacheDados.ExecutandoAplicativoPDV)
            {
                if (Sistema.FilaImpressoesDocumentosPDV != null && Sistema.FilaImpressoesDocumentosPDV.Id > 0)
                {
                    filasImpressaoDocumentos = ConsultarSituacaoAtualFilasTarefasImpressao(TiposFilaImpressao.Documentos);
                }
            }

            if (filasImpressaoDocumentos == null)
                return null;

            // Example: with a limit of 10, a queue with 10 waiting tasks gets the limit warning. A
            // limit of 0 would flag every listed queue, because each count is at least 0.
            int qtdMaximaTarefasPendentesImpressao = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.QuantidadeMaximaImpressoesPendentes));

            string msgAvisoGeral = string.Empty;

            foreach (SituacaoAtualFilaTarefas situacaoFila in filasImpressaoDocumentos)
            {
                List<string> avisos = new List<string>();
                // The queue's message takes priority. The generic failure text appears only when
                // there is no message but some task has an error.
                if (!Util.IsNullOrTrimEmpty(situacaoFila.MensagemAvisoErro))
                    avisos.Add(situacaoFila.MensagemAvisoErro);
                else if (situacaoFila.PossuiErro)
                    avisos.Add("Falha na impressão dos documentos! Favor verificar!");

                if (situacaoFila.QtdTarefasPendentes >= qtdMaximaTarefasPendentesImpressao)
                {
                    if (CacheDados.ExecutandoAplicativoPDV && Sistema.FilaImpressoesDocumentosPDV != null && Sistema.FilaImpressoesDocumentosPDV.Id == situacaoFila.FilaImpressao.Id)
                        Sistema.LimiteImpressoesPendentesAtingido_FilaImpressoesPDV = true;
                    avisos.Add("Atingido o limite de impressões pendentes!");
                }

                if (avisos.Count > 0)
                {
                    string msgAvisoFila;
                    // The PDV's own queue is shown without its description. Other queues are
                    // named, and each queue's block is separated by a line break.
                    if (CacheDados.ExecutandoAplicativoPDV && Sistema.FilaImpressoesDocumentosPDV != null && Sistema.FilaImpressoesDocumentosPDV.Id == situacaoFila.FilaImpressao.Id)
                    {
                        msgAvisoFila = "Fila de impressão: ";
                    }
                    else
                    {
                        msgAvisoFila = $"Fila de impressão {situacaoFila.FilaImpressao.Descricao}: ";
                    }

                    if (msgAvisoGeral.Length > 0)
                        msgAvisoGeral += "\r\n";
                    msgAvisoGeral += msgAvisoFila + string.Join("\r\n", avisos);
                }
            }
            return msgAvisoGeral;
        }

        /// <summary>
        /// Método usado para verificar a situação atual da fila de impressão do PDV.
        /// Caso a fila de impressão esteja inválida e a quantidade de impressões pendentes atingiu o limite máximo (configurável em perfil lógico)
        /// será apresentada uma mensagem perguntando ao usuário se deseja forçar a liberação do menu do PDV.
        /// </summary>
        /// <returns>Retorna verdadeiro quando a fila está com a situação válida. (caso a fila estivesse bloqueada por limite de impressões pendentes e o usuário optou pela liberação forçada do menu, retornará falso)</returns>
        internal static bool VerificarSituacaoFilaImpressaoPDV()
        {
            // Each round resets the flag, recomputes it through AnalisarSituacaoFilasImpressao and
            // shows the warning text. The first two blocked rounds wait 3 s without asking. From
            // the third round on, the user is asked every round, and answering No ends the loop
            // with false. Example: with the limit still reached, rounds 1 and 2 sleep and round 3
            // asks.
            bool filaImpressaoValida = false;
            bool continuarAguardando = true;
            int contTentativa = 0;
            int tempoEsperaEntreConsultas = 3000;

            do
            {
                contTentativa++;
                Sistema.LimiteImpressoesPendentesAtingido_FilaImpressoesPDV = false;
                string avisoFila = AnalisarSituacaoFilasImpressao();
                CacheDados.ComunicacaoUsuario.ExibirMensagemReferenteFilaImpressoes(avisoFila);
                filaImpressaoValida = !Sistema.LimiteImpressoesPendentesAtingido_FilaImpressoesPDV;

                if (!filaImpressaoValida)
                {
                    if (contTentativa > 2)
                        continuarAguardando = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("ATENÇÃO! O limite de impressões pendentes foi atingido. O sistema não pode continuar enquanto a fila de impressões não for regularizada." +
                            "\r\nPor favor, verifique se houve algum problema com a impressora.\r\n\r\nDeseja continuar aguardando pela liberação da fila de impressões?" +
                            (CacheDados.TelaPrincipalCarregada ? "\r\nSe a resposta for negativa, o PDV será encerrado." : string.Empty), TiposMensagem.Pergunta, true);
                    if (continuarAguardando)
                    {
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Aguardando liberação da fila de impressão");
                        Thread.Sleep(tempoEsperaEntreConsultas);
                    }
                }
            } while (!filaImpressaoValida && continuarAguardando);

            // The processing status is hidden on every way out, including when the first round is
            // already valid and no status was shown.
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            return filaImpressaoValida;
        }

        /// <summary>
        /// Método usado para recuperar uma Fila SAT a partir de um metadado.
        /// </summary>
        /// <param name="idFila">Id da fila SAT a ser recuperada.</param>
        /// <param name="msgObjetoNaoEncontrado">Mensagem de erro informando que a fila SAT não foi encontrada.</param>
        /// <param name="descricaoFila">Descrição da fila SAT recuperada.</param>
        /// <returns>Caso a fila SAT seja encontrada e esteja ativa, o método retornará verdadeiro, caso contrário, retorna falso.</returns>
        public static bool RecuperarFilaSATParametro(int idFila, out string msgObjetoNaoEncontrado, out string descricaoFila)
        {
            descricaoFila = string.Empty;
            msgObjetoNaoEncontrado = string.Empty;
            FilaSAT filaConfiguracoes = DAO.RecuperarUnico<FilaSAT>(idFila);
            if (filaConfiguracoes != null)
            {
                // For SAT queues MonitoramentoAtivo acts as the active flag. A queue with
                // monitoring off is reported as inactive.
                if (!filaConfiguracoes.MonitoramentoAtivo)
                {
                    msgObjetoNaoEncontrado = $"{filaConfiguracoes.Id} - {filaConfiguracoes.Descricao}\r\n\r\nEssa fila SAT está inativa.";
                    return false;
                }
                else
                {
                    descricaoFila = filaConfiguracoes.Descricao;
                    return true;
                }
            }
            else
            {
                msgObjetoNaoEncontrado = "Fila SAT não encontrada.";
                return false;
            }
        }

        /// <summary>
        /// Método usado para mostrar telas de seleção de fila SAT e retornar a fila selecionada pelo o usuário.
        /// </summary>
        /// <param name="idObjeto">Id da fila selecionada pelo usuário.</param>
        /// <param name="descricaoObjeto">Descrição da fila selecionada pelo o usuário.</param>
        /// <param name="msgNenhumObjetoEncontrado">Mensagem informando que não foram encontradas filas SAT com a situação ativa armazenadas no metadado do Postos.</param>
        /// <returns>Caso a fila seja encontrada e selecionada pelo o usuário o método retornará um booleano verdadeiro, caso contrário retornará falso.</returns>
        public static bool PesquisarFilaSATParametro(out int idObjeto, out string descricaoObjeto, out string msgNenhumObjetoEncontrado)
        {
            msgNenhumObjetoEncontrado = string.Empty;
            idObjeto = 0;
            descricaoObjeto = string.Empty;
            List<FilaSAT> filas = RecuperarFilasSATAtivas();
            // The flow matches PesquisarFilaImpressaoParametro: empty gives a message and false,
            // and a cancel or an item that is not a FilaSAT gives false.
            if (Util.IsNullOrEmpty(filas))
            {
                msgNenhumObjetoEncontrado = "Não existem filas SAT válidas. Necessário cadastrar no Gerenciador de Filas.";
                return false;
            }
            else
            {
                List<ColunaGridSelecao> colunasGrid = new List<ColunaGridSelecao>();
                colunasGrid.Add(new ColunaGridSelecao("Id", "Código", 20, TiposCampoPesquisa.NumericosInteirosPositivos));
                colunasGrid.Add(new ColunaGridSelecao("Descricao", "Descrição", 150, TiposCampoPesquisa.Texto));

                RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao("Filas SAT",
                    colunasGrid, filas, null);
                if (retorno.Resultado == TiposRetornoComunicacaoUsuario.BotaoOk)
                {
                    FilaSAT filaSelecionada = retorno.Conteudo as FilaSAT;

                    if (filaSelecionada != null)
                    {
                        idObjeto = filaSelecionada.Id;
                        descricaoObjeto = filaSelecionada.Descricao;
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Método que mistra uma lista de filas SAT com situação ativa.
        /// </summary>
        /// <returns>Retorna uma lista de filas SAT ativas.</returns>
        public static List<FilaSAT> RecuperarFilasSATAtivas()
        {
            // Returns the SAT queues with MonitoramentoAtivo set, ordered by Id, from
            // Sistema.Sessao.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<FilaSAT>()
                .Add(Restrictions.Eq("this.MonitoramentoAtivo", true));
            criteria.AddOrder(Order.Asc("this.Id"));

            return criteria.List<FilaSAT>().ToList();
        }

        /// <summary>
        /// Serializes the command to JSON as the task content on ComunicacaoSAT.FilaSAT and always
        /// waits for it to finish. It then reads the task again and builds the result from its
        /// Resposta. It returns null only in the POS WiFi application, when the return code is not
        /// "06000" and the operation is emission or was never set.
        /// </summary>
        public static RetornoSAT CriarTarefaSAT(TarefaSAT tarefaSAT)
        {
            if (CacheDados.ExecutandoAplicativoPOSWiFi) CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/GerenciadoTarefas/CriarTarefaSAT - Criando tarefa SAT");
            CacheDados.gravaLogPaa($"Criando tarefa SAT");
            RetornoSAT retornoSAT = new RetornoSAT();

            Tarefa tarefa = new Tarefa()
            {
                Conteudo = Util.ToJson(tarefaSAT),
                DataHora = DateTime.Now,
                IdentificadorFila = ComunicacaoSAT.FilaSAT.Id,
                Situacao = SituacoesTarefa.AguardandoExecucao,
                TipoTarefa = TiposTarefa.ComandosSAT,
                AguardarDecisaoAposOcorrenciaErro = true,
                VendaId = tarefaSAT.VendaId
            };

            if (CacheDados.ExecutandoAplicativoPOSWiFi) CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/GerenciadoTarefas/CriarTarefaSAT - Salvando Tarefa SAT");
            CacheDados.gravaLogPaa($"Salvando tarefa sat");

            // AguardarDecisaoAposOcorrenciaErro is always true for SAT tasks, because the caller
            // always waits through aguardarTerminoExecucaoTarefa.
            DAO.Salvar(tarefa);

            if (CacheDados.ExecutandoAplicativoPOSWiFi) CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/GerenciadoTarefas/CriarTarefaSAT - Tarefa Salva");
            CacheDados.gravaLogPaa($"Tarefa sat salva");

            bool executada = aguardarTerminoExecucaoTarefa(tarefa);

            if (CacheDados.ExecutandoAplicativoPOSWiFi) CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/GerenciadoTarefas/CriarTarefaSAT - Recupera tarefa");
            CacheDados.gravaLogPaa($"Recupera tarefa sat");

            // The reread picks up Resposta and Situacao as they are in the database after the
            // wait. The session still holds the copy the wait read last, so that copy is
            // refreshed from the database.
            tarefa = DAO.RecuperarUnico<Tarefa>(tarefa.Id);
            if (tarefa != null) Sistema.Sessao.Refresh(tarefa);
            if (CacheDados.ExecutandoAplicativoPOSWiFi || CacheDados.ExecutandoAplicativoPAA)
                if (tarefa != null)
                {
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + $": SmartPOS/GerenciadoTarefas/CriarTarefaSAT - Tarefa {tarefa.Id} recuperada");
                    CacheDados.gravaLogPaa($"Dados da venda nulo");
                }
                else
                {
                    CacheDados.gravaLogSmartPos($"Tarefa SAT nula");
                    CacheDados.gravaLogPaa($"Dados da venda nulo");
                }

            if (!executada)
            {
                if (CacheDados.ExecutandoAplicativoPOSWiFi) CacheDados.gravaLogSmartPos($"Tarefa SAT não executada");
                CacheDados.gravaLogPaa($"Tarrefa SAt não executada");
                retornoSAT.DescricaoRetorno = "Comando SAT não executado.";
                // A task still EmExecucao after the wait has an unknown outcome. The message warns
                // that the emission or cancellation may have gone through. Any other state keeps
                // the generic "not executed" text.
                if (tarefa.Situacao == SituacoesTarefa.EmExecucao)
                {
                    if (tarefaSAT.OperacaoSAT == OperacaoSAT.EmissaoCFe)
                        retornoSAT.DescricaoRetorno = $"Ocorreu um problema com a fila SAT ({ComunicacaoSAT.FilaSAT.Id} - {ComunicacaoSAT.FilaSAT.Descricao}) e não é possível saber se a venda foi autorizada. Não será possível finalizá-la no sistema, pois o SAT não retornou o documento fiscal (arquivo xml do CF-e-SAT) nem a respectiva chave de acesso." +
                            "\r\n\r\nPara obter o documento fiscal e chave de acesso desta operação será necessário refazer a venda, o que poderá duplicá-la na SEFAZ. Por isso, anote os dados da venda e informe ao responsável para que as devidas providências sejam tomadas.";
                    else if (tarefaSAT.OperacaoSAT == OperacaoSAT.CancelamentoCFe)
                        retornoSAT.DescricaoRetorno = $"Ocorreu um problema com a fila SAT ({(ComunicacaoSAT.FilaSAT.Id)} - {ComunicacaoSAT.FilaSAT.Descricao}) e não é possível saber se o cancelamento foi autorizado. "
                            + "Não será possível cancelar a venda no sistema, pois o SAT não retornou o documento fiscal (arquivo xml do cancelamento do CF-e-SAT) nem a respectiva chave de acesso." +
                            "\r\n\r\n. Anote os dados da venda e informe ao responsável para que as devidas providências sejam tomadas caso a venda tenha sido cancelada no SAT.";
                }
            }

            // A non-blank Resposta replaces retornoSAT entirely, even when the wait failed. The
            // descriptions set above then disappear.
            if (!Util.IsNullOrTrimEmpty(tarefa.Resposta))
            {
                retornoSAT = Util.ToObjectFromJson<RetornoSAT>(tarefa.Resposta);
                if (CacheDados.ExecutandoAplicativoPOSWiFi) CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/GerenciadoTarefas/CriarTarefaSAT - Resposta da tarefa OK");
                CacheDados.gravaLogPaa($"Resposta da tarefa OK");
            }

            // default(OperacaoSAT) also covers a RetornoSAT built here with no response, whose
            // OperacaoSAT was never assigned.
            if (CacheDados.ExecutandoAplicativoPOSWiFi && !retornoSAT.CodigoRetorno.Equals("06000") &&
                (retornoSAT.OperacaoSAT == OperacaoSAT.EmissaoCFe || retornoSAT.OperacaoSAT == default(OperacaoSAT)))
            {
                if (CacheDados.ExecutandoAplicativoPOSWiFi) CacheDados.gravaLogSmartPos($"Ocorreu algum erro no SAT");
                CacheDados.gravaLogPaa($"Ocorreu algum erro no SAT");
                return null;
            }

            return retornoSAT;
        }

        /// <summary>
        /// Exclui do banco de dados tarefas que estão concluídas e foram criadas há algum tempo (configurável em perfil lógico)
        /// </summary>
        /// <param name="conexao">Conexão com banco de dados no qual as tarefas serão excluídas. Objeto recuperado a partir do arquivo de configuração do Gerenciador de Tarefas</param>
        /// <param name="idFilaTarefas">Identificador da fila de tarefas que as tarefas a serem excluídas fazem parte</param>
        /// <param name="tipoTarefasFila">Tipo de tarefa da fila</param>
        /// <param name="qtdMaximaTarefasAExcluir">Quantidade máxima de tarefas a serem recuperadas e posteriormente exlcuídas</param>
        /// <param name="dataHoraMaxima">Data e hora máximas de criação das tarefas concluídas a serem recuperadas (tarefas mais antigas que essa data/hora máxima serão recuperadas)</param>
        public static void ExcluirTarefasConcluidasAntigas(ConexaoBancoDados conexao, int idFilaTarefas, TiposTarefa tipoTarefasFila, int qtdMaximaTarefasAExcluir, DateTime dataHoraMaxima)
        {
            // All updates and deletes go into one transaction on the given connection. For print
            // tasks, any OrdemProducao that points at the task has its Tarefa link cleared before
            // the task is deleted, so the order no longer refers to a removed row. Only the first
            // such order for each task is cleared.
            List<ComandoBD> comandos = new List<ComandoBD>();

            List<Tarefa> tarefasRecuperadas = recuperarTarefasConcluidasAntigas(conexao, idFilaTarefas, tipoTarefasFila, qtdMaximaTarefasAExcluir, dataHoraMaxima);

            foreach (Tarefa tarefa in tarefasRecuperadas)
            {
                if (tarefa.TipoTarefa == TiposTarefa.Impressao)
                {
                    // This runs one query for each retrieved print task against the connection's
                    // session.
                    OrdemProducao ordemProducao = DAO.Query<OrdemProducao>(conexao.Sessao).FirstOrDefault(x => x.Tarefa.Id == tarefa.Id);
                    if (ordemProducao != null && ordemProducao.Id > 0)
                    {
                        ordemProducao.Tarefa = null;
                        comandos.Add(new ComandoBD(ordemProducao, TipoComandoBD.Update));
                    }
                }
                comandos.Add(new ComandoBD(tarefa, TipoComandoBD.Delete));
            }

            DAO.ExecutarComandosTransacionados(comandos, conexao.Sessao);
        }

        /// <summary>
        /// Returns every task of the queue and type that is currently EmExecucao, with no limit and
        /// no ordering.
        /// </summary>
        public static List<Tarefa> RecuperarTarefasEmExecucao(ConexaoBancoDados conexao, int idFilaTarefas, TiposTarefa tipoTarefas)
        {
            ICriteria criteria = conexao.Sessao.CreateCriteria<Tarefa>()
                .Add(Restrictions.Eq("this.SituacaoNumerica", (short)SituacoesTarefa.EmExecucao))
                .Add(Restrictions.Eq("this.IdentificadorFila", idFilaTarefas))
                .Add(Restrictions.Eq("this.TipoTarefaNumerica", (short)tipoTarefas));

            return criteria.List<Tarefa>().ToList();
        }

        public static string AnalisarSituacaoFilaSAT()
        {
            // Returns null when the SAT queue is not in use or has no valid id, and also when the
            // stored row is missing or has a blank warning. Otherwise it returns the warning with
            // a "Fila SAT: " prefix.
            if (!(ComunicacaoSAT.UsarFilaSAT && ComunicacaoSAT.FilaSAT != null && ComunicacaoSAT.FilaSAT.Id > 0))
                return null;

            var filaSAT_db = DAO.Query<FilaSAT>(Sistema.Sessao).FirstOrDefault(x => x.Id == ComunicacaoSAT.FilaSAT.Id);
            if (filaSAT_db == null || Util.IsNullOrTrimEmpty(filaSAT_db.MensagemAvisoErro))
                return null;

            return $"Fila SAT: {filaSAT_db.MensagemAvisoErro}";
        }
    }
}
