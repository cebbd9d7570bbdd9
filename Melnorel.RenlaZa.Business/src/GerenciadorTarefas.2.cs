/*
 * Manages the task queues used for document printing and for commands sent to the SAT equipment.
 * Tasks are rows read and written through NHibernate criteria on a per-database session or on
 * Sistema.Sessao. GravarConfiguracoes and LerConfiguracoes write and parse the same INI-style text
 * format, with database connections, encrypted passwords, print-queue routings and one SAT
 * routing. GravarConfiguracoesBDs copies those routings into each database.
 * CriarTarefaImpressaoDocumento and CriarTarefaSAT insert a task and can poll until another
 * process runs it, asking the user what to do when it stalls or fails.
 * AnalisarSituacaoFilasImpressao sets the shared flag
 * Sistema.LimiteImpressoesPendentesAtingido_FilaImpressoesPDV, and
 * VerificarSituacaoFilaImpressaoPDV clears and reads it on every round, so those two must keep
 * being called in that order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using NHibernate;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Declares no fields in this file: every method takes its state from the ConexaoBancoDados
    /// passed in or from the statics Sistema, CacheDados and ComunicacaoSAT, so callers decide
    /// which database a query hits by choosing the overload or connection.
    /// </summary>
    public static class GerenciadorTarefas
    {
        /// <summary>
        /// Método responsável por recuperar as Tarefas ainda não executadas
        /// da fila indicada, na ordem em que devem ser executada, e do tipo indicado
        /// </summary>
        /// <param name="idFilaTarefas"></param>
        /// <param name="tipoTarefas"></param>
        /// <returns></returns>
        public static List<Melnorel.RenlaZa.Data.Tarefa> RecuperarTarefasAguardandoExecucao(ConexaoBancoDados conexao, int idFilaTarefas, TiposTarefa tipoTarefas, int qtdMaximaRecuperada)
        {
            // Uses the session of the given connection rather than Sistema.Sessao, so one caller
            // can serve several databases. Oldest tasks come first and at most qtdMaximaRecuperada
            // rows come back. Tasks with equal DataHora have no defined relative order.
            return conexao.Sessao.CreateCriteria<Tarefa>()
                .Add(Restrictions.Eq("this.SituacaoNumerica", (short)SituacoesTarefa.AguardandoExecucao))                //Situação da Tarefa deve ser 'Aguardando Execução'
                .Add(Restrictions.Eq("this.IdentificadorFila", idFilaTarefas))                      //Tarefa deve ser da Fila informada
                .Add(Restrictions.Eq("this.TipoTarefaNumerica", (short)tipoTarefas))                //Tarefa deve ser do Tipo informado
                .AddOrder(new Order("this.DataHora", true))     //Ordenar pela Data/Hora de forma ascendente
                .SetMaxResults(qtdMaximaRecuperada)
                .List<Tarefa>()
                .ToList();
        }

        /// <summary>
        /// Método responsável por recuperar as Tarefas já concluídas
        /// da fila indicada, na ordem de data/hora ascendente, e do tipo indicado
        /// que foram inseridas até a Data/Hora máxima informada
        /// </summary>
        /// <param name="conexao"></param>
        /// <param name="idFilaTarefas"></param>
        /// <param name="tipoTarefas"></param>
        /// <param name="qtdMaximaRecuperada"></param>
        /// <param name="dataHoraMaxima"></param>
        /// <returns></returns>
        private static List<Tarefa> recuperarTarefasConcluidasAntigas(ConexaoBancoDados conexao, int idFilaTarefas, TiposTarefa tipoTarefas, int qtdMaximaRecuperada, DateTime dataHoraMaxima)
        {
            // Feeds ExcluirTarefasConcluidasAntigas, which caps how many rows one call deletes.
            // The Le restriction is inclusive, so a task stamped exactly at dataHoraMaxima is also
            // returned.
            return conexao.Sessao.CreateCriteria<Tarefa>()
                .Add(Restrictions.Eq("this.SituacaoNumerica", (short)SituacoesTarefa.Concluida))        //Situação da Tarefa deve ser 'Concluída'
                .Add(Restrictions.Eq("this.IdentificadorFila", idFilaTarefas))                          //Tarefa deve ser da Fila informada
                .Add(Restrictions.Eq("this.TipoTarefaNumerica", (short)tipoTarefas))                    //Tarefa deve ser do Tipo informado
                .Add(Restrictions.Le("this.DataHora", dataHoraMaxima))                                  //Tarefa deve ter sido inserida até a Data/Hora máxima informada
                .AddOrder(new Order("this.DataHora", true))         //Ordenar pela Data/Hora de forma ascendente
                .SetMaxResults(qtdMaximaRecuperada)
                .List<Tarefa>()
                .ToList();
        }

        /// <summary>
        /// Returns the task's position in its queue as the count of waiting tasks of the same queue
        /// and type whose DataHora is not later than its own. While the task itself is still
        /// waiting it counts itself, so with two older waiting tasks the result is 3. Once it
        /// leaves the waiting state it no longer counts itself, and the number drops by one. Always
        /// queries Sistema.Sessao, whatever connection created the task.
        /// </summary>
        private static int consultarOrdemTarefaNaFila(Tarefa tarefa)
        {
            return Sistema.Sessao
                .CreateCriteria<Tarefa>()
                .Add(Restrictions.Eq("this.SituacaoNumerica", (short)SituacoesTarefa.AguardandoExecucao))                            //Situação da Tarefa deve ser 'Aguardando Execução'
                .Add(Restrictions.Eq("this.IdentificadorFila", tarefa.IdentificadorFila))                                      //Tarefa deve ser da Fila informada
                .Add(Restrictions.Eq("this.TipoTarefaNumerica", tarefa.TipoTarefaNumerica))                                //Tarefa deve ser do Tipo informado
                .Add(Restrictions.Le("this.DataHora", tarefa.DataHora))
                .SetProjection(Projections.Count("this.Id"))
                .UniqueResult<int>();
        }

        /// <summary>
        /// Gravar arquivo de configuração do aplicativo (Gerenciador de Tarefas)
        /// </summary>
        public static bool GravarConfiguracoes(List<ConexaoBancoDados> conexoesBancoDados, Dictionary<int, RoteamentoFilaImpressao> filasImpressao, RoteamentoFilaSAT roteamentoFilaSAT)
        {
            // Builds the whole file in memory as sections of "key=value" lines. It returns false
            // without touching the disk when the existing file already has exactly the same text,
            // and true after writing. Connection lines and password lines share the alias as key,
            // which is how LerConfiguracoes pairs them again.
            List<string> conexoes = new List<string>();
            List<string> senhas = new List<string>();
            string conexao, senha;
            List<string> filaImpressao;
            foreach (ConexaoBancoDados item in conexoesBancoDados)
            {
                string servidor = item.Servidor;
                // The port is written only when it parses to a positive number other than 3050,
                // because the reader assumes 3050 when no port is given. Porta "3051" on server
                // "srv" gives "srv:3051", while "3050", "0" or an empty port give just "srv".
                if (Util.ToInt32(item.Porta) > 0 
                    && Util.ToInt32(item.Porta) != 3050)
                {
                    servidor += ":" + Util.ToInt32(item.Porta).ToString();
                }
                conexao = string.Format("{0}={1};{2};{3}", item.Apelido, servidor, item.Banco, item.Usuario);
                conexoes.Add(conexao);
                // Passwords go to their own section and pass through Sistema.CriptografarSenha, so
                // the connection line itself holds no password.
                senha = string.Format("{0}={1}", item.Apelido, Sistema.CriptografarSenha(item.Senha));
                senhas.Add(senha);
            }

            // Only routings that are non-null and have ConfiguracaoConfirmada set reach the file.
            // Others are left out, and the reader will not recreate them. The dictionary key is
            // not written; rot.IdFila becomes the line key.
            filaImpressao = new List<string>();
            foreach (KeyValuePair<int, RoteamentoFilaImpressao> item in filasImpressao)
            {
                RoteamentoFilaImpressao rot = item.Value;
                if (rot != null && rot.ConfiguracaoConfirmada)
                {
                    // Field order here must match the indexes LerConfiguracoes reads: type,
                    // address, speed, columns, skipped lines, then the cut type as its short
                    // number.
                    string filaImpressaoStr =
                        string.Format("{0}={1};{2};{3};{4};{5};{6}",
                                    rot.IdFila,
                                    rot.TipoImpressora,
                                    rot.EnderecoImpressora,
                                    rot.VelocidadePortaComunicacao,
                                    rot.NumeroColunasImpressao,
                                    rot.NumeroLinhasPuladasParaCorteGuilhotina,
                                    (short)rot.TipoCorteGuilhotina);
                    filaImpressao.Add(filaImpressaoStr);
                }
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("[Bancos de dados]");
            foreach (string c in conexoes)
            {
                sb.AppendLine(c);
            }

            sb.AppendLine();
            sb.AppendLine("[Senhas]");
            foreach (string s in senhas)
            {
                sb.AppendLine(s);
            }

            sb.AppendLine();
            sb.AppendLine("[Roteamento de filas de impressao]");
            foreach (string fi in filaImpressao)
            {
                sb.AppendLine(fi);
            }
            // Every line of this trailing help text begins with ';' or is blank, so
            // LerConfiguracoes skips all of it when reading the file back.
            sb.AppendLine("\r\n;Campos do roteamento de fila de impressao:\r\n" +
                         ";[ID da fila]:[Marca da impressora];[Porta da impressora];[Velocidade da porta da impressora];[Numero de colunas para impressao];[Qtd de linhas puladas no final de cada documento impresso];[Tipo de corte da guilhotina]\r\n" +
                         "\r\n" +
                         ";Marca da impressora =         \r\n" +
                         ";\tNenhuma = 0,\r\n" +
                         ";        Daruma = 1,\r\n" +
                         ";        Bematech = 2,\r\n" +
                         ";        Epson = 3,\r\n" +
                         ";        Sweda = 4\r\n" +
                         "\r\n" +
                         ";Tipo de corte da guilhotina = \r\n" +
                         ";        Nenhum = 0,\r\n" +
                         ";        Parcial = 1,\r\n" +
                         ";        Total = 2");

            // The SAT line is "IdFila=description;manufacturer;encrypted activation code;1 or 0".
            // With a null routing the string is empty and the whole SAT section, help text
            // included, is left out of the file.
            string infoRoteamentoFilaSAT = roteamentoFilaSAT != null ?
                string.Format("{0}={1};{2};{3};{4}", roteamentoFilaSAT.IdFila, roteamentoFilaSAT.DescricaoFila, (short)roteamentoFilaSAT.FabricanteSAT, Sistema.CriptografarSenha(roteamentoFilaSAT.CodigoAtivacao), roteamentoFilaSAT.MonitoramentoAtivo ? 1 : 0)
                : string.Empty;

            if (!Util.IsNullOrTrimEmpty(infoRoteamentoFilaSAT))
            {
                sb.AppendLine();
                sb.AppendLine("[Roteamento da fila de envio de comandos para equipamento SAT]");
                sb.AppendLine(infoRoteamentoFilaSAT);

                sb.AppendLine("\r\n;Campos do roteamento da fila de envio de comandos para equipamento SAT:\r\n" +
                              ";[ID da fila]:[Nome da fila];[Marca do equipamento SAT];[Código de ativação criptografado];[Monitoramento ativo]\r\n" +
                              "\r\n" +
                              ";Marca do equipamento SAT =\r\n" +
                              ";        Dimep = 1,\r\n" +
                              ";        Sweda = 2\r\n" +
                              "\r\n" +
                              ";Monitoramento ativo = \r\n" +
                              ";        Sim = 1,\r\n" +
                              ";        Não = 0");
            }

            string novoArquivo = sb.ToString();

            // Compares the freshly built text with the current file byte for byte. The same
            // routings in a different dictionary order count as a change, because lines are
            // emitted in enumeration order.
            if (File.Exists(Path.Combine(Util.PastaConfig, "GerenciadorTarefas.ini")) && File.ReadAllText(Path.Combine(Util.PastaConfig, "GerenciadorTarefas.ini")).Equals(novoArquivo))
            {
                return false;
            }

            // Overwrites the whole file; any hand-written lines or comments outside the generated
            // sections are lost.
            File.WriteAllText(Path.Combine(Util.PastaConfig, "GerenciadorTarefas.ini"), novoArquivo);
            return true;
        }

        /// <summary>
        /// Ler arquivo de configuração do aplicativo (Gerenciador de Tarefas)
        /// </summary>
        public static void LerConfiguracoes(out List<ConexaoBancoDados> conexoesBD, out List<RoteamentoFilaImpressao> roteamentosFilasImpressao, out RoteamentoFilaSAT roteamentoFilaSAT)
        {
            // Outputs are set before the existing-file check. With no file, conexoesBD is null,
            // not an empty list, while the print routings are an empty list and the SAT routing is
            // null.
            conexoesBD = null;
            roteamentosFilasImpressao = new List<RoteamentoFilaImpressao>();
            roteamentoFilaSAT = null;
            // Reads from a Config folder next to the executable's folder, resolved from
            // Util.PastaExecutavel; GravarConfiguracoes writes to Util.PastaConfig.
            string enderecoArquivo = Path.Combine(Util.PastaExecutavel, "..\\Config\\GerenciadorTarefas.ini");
            if (!File.Exists(enderecoArquivo))
            {
                return;
            }

            // Keyed by the upper-cased alias, so a connection line and a password line match
            // regardless of case. Apelido keeps the spelling of whichever of the two lines was
            // seen first.
            Dictionary<string, ConexaoBancoDados> conexoes = new Dictionary<string, ConexaoBancoDados>();
            string[] linhas = File.ReadAllLines(enderecoArquivo);
            SecoesConfiguracaoGerenciadorTarefas secao = SecoesConfiguracaoGerenciadorTarefas.Nenhuma;
            foreach (string linha in linhas)
            {
                //Ignorar linhas em branco e comentários
                if (Util.IsNullOrTrimEmpty(linha) || linha.StartsWith(";"))
                {
                    continue;
                }

                //Verificar se iniciou uma nova seção
                if (linha.Trim().StartsWith("[") && linha.Trim().EndsWith("]"))
                {
                    // Headers are matched after lower-casing and trimming. Any unknown header
                    // switches to Nenhuma, so its lines fall to the default case and are ignored
                    // until a known header appears.
                    switch (linha.ToLower().Trim())
                    {
                        case "[bancos de dados]":
                            secao = SecoesConfiguracaoGerenciadorTarefas.ConexoesBD;
                            break;
                        case "[senhas]":
                            secao = SecoesConfiguracaoGerenciadorTarefas.Senhas;
                            break;
                        case "[roteamento de filas de impressao]":
                            secao = SecoesConfiguracaoGerenciadorTarefas.RoteamentoFilaImpressao;
                            break;
                        case "[roteamento da fila de envio de comandos para equipamento sat]":
                            secao = SecoesConfiguracaoGerenciadorTarefas.RoteamentoFilaSAT;
                            break;
                        default:
                            secao = SecoesConfiguracaoGerenciadorTarefas.Nenhuma;
                            break;
                    }
                    continue;
                }

                // Only lines that split into exactly two parts are used. A line with no '=' or
                // with more than one '=' is dropped silently.
                string[] linhasSplit = linha.Split('=');
                if (linhasSplit.Length != 2)
                {
                    continue;
                }

                string chave = linhasSplit[0].Trim();
                string chaveMaiusculas = chave.ToUpper();
                string valor = linhasSplit[1].Trim();

                switch (secao)
                {
                    case SecoesConfiguracaoGerenciadorTarefas.ConexoesBD:
                        //a informacao do banco de dados deve estar em uma linha contendo a chave 
                        //(sequencia parecida [ex BD_ESTOQUE={NomeServidor};{NomeBD}]) e o valor
                        if (!conexoes.ContainsKey(chaveMaiusculas))
                        {
                            conexoes.Add(chaveMaiusculas, new ConexaoBancoDados { Apelido = chave });
                        }

                        string[] valores = valor.Split(';');
                        // A value without exactly three ';' parts is skipped, but the entry added
                        // just above stays in the result with only Apelido set.
                        if (valores.Length != 3)
                        {
                            continue;
                        }

                        // "srv:3051" gives Servidor "srv" and Porta "3051"; plain "srv" gives
                        // Porta "3050". DadosConexao keeps the raw value as written.
                        string[] splitServidor = valores[0].Split(':');
                        conexoes[chaveMaiusculas].Servidor = splitServidor[0];
                        //A porta do servidor é opcional, caso faça parte da string de conexão:
                        if (splitServidor.Length > 1)
                        {
                            conexoes[chaveMaiusculas].Porta = splitServidor[1];
                        }
                        else
                        {
                            conexoes[chaveMaiusculas].Porta = "3050";
                        }
                        conexoes[chaveMaiusculas].Banco = valores[1];
                        conexoes[chaveMaiusculas].Usuario = valores[2];
                        conexoes[chaveMaiusculas].DadosConexao = valor;
                        break;
                    // A password line for an alias with no connection line still creates an entry,
                    // carrying only Apelido and Senha.
                    case SecoesConfiguracaoGerenciadorTarefas.Senhas:
                        //a senha do banco de dados deve estar em uma linha contendo a chave 
                        //(a chave deve ser a mesma usada na string de conexão, ou seja, a chave deve ser semelhante a isso: "BD_ESTOQUE")
                        if (!conexoes.ContainsKey(chaveMaiusculas))
                        {
                            conexoes.Add(chaveMaiusculas, new ConexaoBancoDados { Apelido = chave });
                        }

                        // A decryption exception and an empty decrypted result are treated alike.
                        // Either one throws and ends the whole read, so the caller receives no
                        // connections at all, because conexoesBD is only assigned after the loop.
                        bool senhaInvalida = false;
                        try
                        {
                            conexoes[chaveMaiusculas].Senha = Sistema.DescriptografarSenha(valor);
                        }
                        catch
                        {
                            senhaInvalida = true;
                        }

                        if (Util.IsNullOrTrimEmpty(conexoes[chaveMaiusculas].Senha))
                        {
                            senhaInvalida = true;
                        }

                        if (!senhaInvalida)
                        {
                            continue;
                        }
                        else
                        {
                            throw new Exception("A criptografia da senha do banco de dados configurada é inválida");
                        }
                    // Expects at least six ';' fields in the order GravarConfiguracoes writes
                    // them. ConfiguracaoPreExistente marks the routing as loaded from the file
                    // rather than entered during this run.
                    case SecoesConfiguracaoGerenciadorTarefas.RoteamentoFilaImpressao:
                        string[] dadosConfig = valor.Split(';');
                        roteamentosFilasImpressao.Add(new RoteamentoFilaImpressao
                        {
                            IdFila = Util.ToInt32(chave),
                            TipoImpressora = Util.ToInt32(dadosConfig[0]),
                            EnderecoImpressora = dadosConfig[1],
                            VelocidadePortaComunicacao = Util.ToInt32(dadosConfig[2]),
                            NumeroColunasImpressao = Util.ToInt32(dadosConfig[3]),
                            NumeroLinhasPuladasParaCorteGuilhotina = Util.ToInt32(dadosConfig[4]),
                            TipoCorteGuilhotina = (TiposCorteGuilhotina)Util.ToInt16(dadosConfig[5]),
                            ConfiguracaoPreExistente = true
                        });
                        break;
                    case SecoesConfiguracaoGerenciadorTarefas.RoteamentoFilaSAT:
                        dadosConfig = valor.Split(';');
                        // Needs at least four fields, so a shorter line is ignored. A later valid
                        // SAT line replaces an earlier one. Monitoring counts as active only when
                        // the last field parses to 1.
                        if(dadosConfig.Length > 3)
                        {
                            roteamentoFilaSAT = new RoteamentoFilaSAT
                            {
                                IdFila = Util.ToInt32(chave),
                                DescricaoFila = dadosConfig[0],
                                FabricanteSAT = (FabricanteSAT)Util.ToInt16(dadosConfig[1]),
                                CodigoAtivacao = Sistema.DescriptografarSenha(dadosConfig[2]),
                                MonitoramentoAtivo = Util.ToInt32(dadosConfig[3]) == 1
                            };
                        }    
                        break;
                    default:
                        break;
                }

            }

            // Assigned only when the loop finishes normally, which is why an invalid password
            // leaves this output null.
            conexoesBD = conexoes.Values.ToList();
        }

        /// <summary>
        /// Works one database at a time: every change for a connection is collected into a command
        /// list and run in one transaction on that connection's session, so a failure in one
        /// database does not undo changes already committed in the others.
        /// </summary>
        public static void GravarConfiguracoesBDs(List<ConexaoBancoDados> conexoesBancoDados, RoteamentoFilaSAT roteamentoFilaSAT, Dictionary<int, RoteamentoFilaImpressao> roteamentosImpressao)
        {
            foreach (var itemConexaoBD in conexoesBancoDados)
            {
                List<ComandoBD> comandosBD = new List<ComandoBD>();

                if (roteamentoFilaSAT != null)
                {
                    FilaSAT filaSAT = itemConexaoBD.Sessao.CreateCriteria<FilaSAT>()
                                                        .Add(Restrictions.IdEq(roteamentoFilaSAT.IdFila))
                                                        .UniqueResult<FilaSAT>();
                    // The SAT queue row is updated only when a value really differs. If nothing
                    // changed, no command is queued for it.
                    if (filaSAT != null && filaSAT.Id > 0)
                    {
                        bool alterado = false;
                        if (filaSAT.MonitoramentoAtivo != roteamentoFilaSAT.MonitoramentoAtivo)
                        {
                            filaSAT.MonitoramentoAtivo = roteamentoFilaSAT.MonitoramentoAtivo;
                            alterado = true;
                        }

                        // A blank description in the routing never overwrites the stored one,
                        // while the monitoring flag is copied even when it turns monitoring off.
                        if (filaSAT.Descricao != roteamentoFilaSAT.DescricaoFila
                            && !Util.IsNullOrTrimEmpty(roteamentoFilaSAT.DescricaoFila))
                        {
                            filaSAT.Descricao = roteamentoFilaSAT.DescricaoFila;
                            alterado = true;
                        }

                        if (alterado)
                        {
                            comandosBD.Add(new ComandoBD(filaSAT, TipoComandoBD.Atualizar));
                        }
                    }
                    else if(roteamentoFilaSAT.MonitoramentoAtivo)
                    {
                        filaSAT = new FilaSAT();
                        filaSAT.Id = roteamentoFilaSAT.IdFila;
                        filaSAT.Descricao = roteamentoFilaSAT.DescricaoFila;
                        filaSAT.MonitoramentoAtivo = roteamentoFilaSAT.MonitoramentoAtivo;
                        comandosBD.Add(new ComandoBD(filaSAT, TipoComandoBD.Inserir));
                    }
                }

                // Only confirmed print routings are applied, and only to queues that already
                // exist. The column count is the single field copied, and an update command is
                // queued even when the value is unchanged.
                if (!Util.IsNullOrEmpty(roteamentosImpressao))
                {
                    foreach (var itemRoteamentoImpressao in roteamentosImpressao.Values)
                    {
                        if (itemRoteamentoImpressao != null && itemRoteamentoImpressao.ConfiguracaoConfirmada)
                        {
                            FilaImpressao filaImpressao = itemConexaoBD.Sessao.CreateCriteria<FilaImpressao>()
                                                                            .Add(Restrictions.IdEq(itemRoteamentoImpressao.IdFila))
                                                                            .UniqueResult<FilaImpressao>();
                            if(filaImpressao != null && filaImpressao.Id > 0)
                            {
                                filaImpressao.NumeroColunasImpressao = itemRoteamentoImpressao.NumeroColunasImpressao;
                                comandosBD.Add(new ComandoBD(filaImpressao, TipoComandoBD.Atualizar));
                            }
                        }
                    }
                }

                // Called even when the list is empty, for example with a null SAT routing and no
                // print routings.
                DAO.ExecutarComandosTransacionados(comandosBD, itemConexaoBD.Sessao);
            }
        }

        /// <summary>
        /// Returns true when no queue id is set or when no database reports that SAT queue with
        /// monitoring active. It returns false as soon as one does. Databases after the first
        /// active match are not queried.
        /// </summary>
        public static bool ValidarSituacaoMonitoramentoFilaSAT(List<ConexaoBancoDados> conexoesBancoDados, RoteamentoFilaSAT roteamentoFilaSAT)
        {
            if(roteamentoFilaSAT.IdFila == 0)
            {
                return true;
            }

            bool ativo = false;
            foreach (var itemConexaoBD in conexoesBancoDados)
            {
                FilaSAT filaSAT = itemConexaoBD.Sessao.CreateCriteria<FilaSAT>()
                                                        .Add(Restrictions.IdEq(roteamentoFilaSAT.IdFila))
                                                        .UniqueResult<FilaSAT>();
                if(filaSAT != null && filaSAT.Id > 0 && filaSAT.MonitoramentoAtivo)
                {
                    ativo = true;
                    break;
                }
            }

            return !ativo;
        }

        /// <summary>
        /// Queues the print task and returns at once, without waiting for it to run.
        /// </summary>
        internal static bool CriarTarefaImpressaoDocumento(string textoImpressao)
        {
            return CriarTarefaImpressaoDocumento(textoImpressao, false);
        }

        /// <summary>
        /// The task goes to the PDV's own print queue, stamped with the current time. That
        /// timestamp decides its position in consultarOrdemTarefaNaFila.
        /// </summary>
        internal static bool CriarTarefaImpressaoDocumento(string textoImpressao, bool aguardarTerminoImpressao)
        {
            Tarefa tarefaImpressao = new Tarefa
            {
                Conteudo = textoImpressao,
                DataHora = DateTime.Now,
                IdentificadorFila = Sistema.FilaImpressoesDocumentosPDV.Id,
                Situacao = SituacoesTarefa.AguardandoExecucao,
                TipoTarefa = TiposTarefa.ImpressaoDocumento,
                AguardarDecisaoAposOcorrenciaErro = aguardarTerminoImpressao
            };

            // Must be saved before waiting, since the wait looks the task up by Id and counts it
            // in the queue.
            DAO.Salvar(tarefaImpressao);

            // The short-circuit means the wait runs only when aguardarTerminoImpressao is true.
            // Otherwise the result is true as soon as the save returns.
            return !aguardarTerminoImpressao || aguardarTerminoExecucaoTarefa(tarefaImpressao);
        }

        /// <summary>
        /// Polls every 500 ms until the task is concluded or the wait is abandoned. A stall check
        /// runs once tempoJaEsperado reaches the limit: 12000 ms, or for SAT the profile value in
        /// seconds times 1000. Returns true only when the task ends concluded.
        /// </summary>
        private static bool aguardarTerminoExecucaoTarefa(Tarefa tarefa)
        {
            int ordemTarefaNaFila = consultarOrdemTarefaNaFila(tarefa);

            if (CacheDados.GerarLogsAdicionais)
            {
                Util.GerarLog(TiposLog.MENSAGENS_ENVIO, string.Format("Posição inicial da tarefa de {0} na fila: {1}", tarefa.TipoTarefa.GetDescription(), ordemTarefaNaFila.ToString()));
            }

            // With the defaults, 24 polls of 500 ms pass before the first stall check.
            int tempoJaEsperado = 0;
            int verificacaoACada = 500;
            int tempoMaximoEsperaTarefaExecutar = 12000;
            int tempoEsperadoTarefaEmExecucao = 0;
            int tempoMaximoEsperaTarefaEmExecucao = 12000;

            if (tarefa.TipoTarefa == TiposTarefa.MonitoramentoSAT)
            {
                // A profile value of 30 gives 30000 ms, so 60 polls before the first stall check.
                tempoMaximoEsperaTarefaExecutar = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TEMPO_ESPERA_PROCESSAMENTO_SAT)) * 1000;
            }

            bool tarefaConcluida = false;
            do
            {
                bool tarefaAbortarAguardarConclusao = false;
                //verificar a tarefa de tempo em tempo, se ela foi concluída com sucesso conclui se a tarefa nao foi concluida com sucesso e esta em execucao conclui
                Thread.Sleep(verificacaoACada);
                tempoJaEsperado += verificacaoACada;
                // The session's cached copy is evicted before each reload, so the poll sees
                // changes made by the process that runs the task rather than the object this
                // process saved.
                Sistema.Sessao.Evict(tarefa);
                tarefa = DAO.RecuperarUnico<Tarefa>(tarefa.Id);
                if (tarefa.Situacao == SituacoesTarefa.Concluida)
                {
                    tarefaConcluida = true;
                }
                else if (tarefa.ErroExecucao)
                {
                    tarefaAbortarAguardarConclusao = true;
                }
                else if (tempoJaEsperado >= tempoMaximoEsperaTarefaExecutar)
                {
                    // A SAT task already running gets an extra 12000 ms. tempoJaEsperado is not
                    // reset on this path, so every later poll comes back here and adds 500. With a
                    // 30 s profile it is aborted at about 30000 + 12000 = 42000 ms.
                    if (tarefa.Situacao == SituacoesTarefa.EmExecucao && tarefa.TipoTarefa == TiposTarefa.MonitoramentoSAT)
                    {
                        tempoEsperadoTarefaEmExecucao += verificacaoACada;
                        if (tempoEsperadoTarefaEmExecucao >= tempoMaximoEsperaTarefaEmExecucao)
                        {
                            Util.GerarLog(TiposLog.MENSAGENS_ENVIO, string.Format("ERRO na tarefa de {0}. Tempo máximo de espera por tarefa em execução excedido.", tarefa.TipoTarefa.GetDescription()));

                            // The abort choice is stored on the task so the process executing it
                            // can react; the loop then exits and the method returns false.
                            tarefa.TipoTratamentoErroExecucaoTarefa = TiposTratamentoErroExecucaoTarefa.AbortarOperacao;
                            DAO.Salvar(tarefa);
                            break;
                        }
                        else
                        {
                            tarefaAbortarAguardarConclusao = false;
                        }
                    }
                    else
                    {
                        // For any other stalled task, progress is judged by queue position.
                        int ordemTarefaNaFilaAtual = consultarOrdemTarefaNaFila(tarefa);
                        if (CacheDados.GerarLogsAdicionais)
                        {
                            Util.GerarLog(TiposLog.MENSAGENS_ENVIO, string.Format("Posição atual da tarefa de {0} na fila: {1}", tarefa.TipoTarefa.GetDescription(), ordemTarefaNaFilaAtual.ToString()));
                        }

                        // If the position dropped since the last check, for example from 3 to 2,
                        // the timer restarts and the task gets another full period. The same
                        // happens when the task leaves the waiting state and stops counting
                        // itself. If the position stayed the same, the user is asked.
                        if (ordemTarefaNaFilaAtual < ordemTarefaNaFila)
                        {
                            tempoJaEsperado = 0;
                        }
                        else
                        {
                            //apresentar mensagem de erro para ter decisao do usuario
                            //se o usuario nao quiser continuar executa algum procedimento de erro de acordo com o tipo da tarefa
                            tarefaAbortarAguardarConclusao = true;
                        }

                        // The baseline moves forward, so the next check compares against the
                        // latest position, not the first one.
                        ordemTarefaNaFila = ordemTarefaNaFilaAtual;
                    }
                }

                if (tarefaAbortarAguardarConclusao)
                {
                    string msg = string.Empty;
                    // Only print and SAT tasks get a message; a task of any other type would show
                    // an empty prompt.
                    if (tarefa.TipoTarefa == TiposTarefa.ImpressaoDocumento)
                    {
                        msg = "Houve um problema na impressão do comprovante. Verifique se a impressora está ligada, com papel, e com os cabos conectados corretamente.\r\n\r\nDeseja tentar novamente?";
                    }
                    else if (tarefa.TipoTarefa == TiposTarefa.MonitoramentoSAT)
                    {
                        msg = "Houve um problema na integração com a Fila SAT. Verifique se o Gerenciador de Filas está em execução e se o equipamento está ligado e com os cabos conectados corretamente.\r\n\r\nDeseja tentar novamente?";
                    }

                    bool tentarNovamenteEsperarTarefa = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(msg, TiposMensagem.Atencao, true);
                    // Reloaded after the modal prompt because the task may have finished or
                    // changed while the user was answering.
                    Sistema.Sessao.Evict(tarefa);
                    tarefa = DAO.RecuperarUnico<Tarefa>(tarefa.Id);
                    if (tentarNovamenteEsperarTarefa)
                    {
                        Util.GerarLog(TiposLog.MENSAGENS_ENVIO, $"ERRO na tarefa de {tarefa.TipoTarefa.GetDescription()}. Apresentou mensagem: {msg} - Usuário respondeu SIM");

                        // A task that completed during the prompt is accepted as a success instead
                        // of being marked for retry.
                        if (tarefa.Situacao == SituacoesTarefa.Concluida)
                        {
                            Util.GerarLog(TiposLog.MENSAGENS_ENVIO, "Tarefa foi concluída enquanto o usuário respondia à mensagem!");
                            tarefaConcluida = true;
                        }
                        else
                        {
                            // Clears ErroExecucao and resets the timer so the next poll does not
                            // prompt again at once; the executor is told to retry.
                            tarefa.TipoTratamentoErroExecucaoTarefa = TiposTratamentoErroExecucaoTarefa.TentarNovamente;
                            tarefa.ErroExecucao = false;
                            DAO.Salvar(tarefa);
                            tempoJaEsperado = 0;
                        }
                    }
                    else
                    {                        
                        Util.GerarLog(TiposLog.MENSAGENS_ENVIO, $"ERRO na tarefa de {tarefa.TipoTarefa.GetDescription()}. Apresentou mensagem: {msg} - Usuário respondeu NÃO");

                        // Answering no stores the abort choice and leaves the loop, so the method
                        // returns false.
                        tarefa.TipoTratamentoErroExecucaoTarefa = TiposTratamentoErroExecucaoTarefa.AbortarOperacao;
                        DAO.Salvar(tarefa);
                        break;
                    }
                }
            } while (!tarefaConcluida);

            return tarefaConcluida;
        }

        /// <summary>
        /// Checks run in order: not found, then inactive, then type mismatch.
        /// TiposFilaImpressao.Nenhuma accepts a queue of any type. descricaoFila is filled only on
        /// success.
        /// </summary>
        public static bool RecuperarFilaImpressaoParametro(TiposFilaImpressao tipoFilaImpressao, int idFila, out string msgObjetoNaoEncontrado, out string descricaoFila)
        {
            descricaoFila = string.Empty;
            msgObjetoNaoEncontrado = string.Empty;

            FilaImpressao fila = DAO.RecuperarUnico<FilaImpressao>(idFila);
            if (fila != null)
            {
                if (!fila.Ativa)
                {
                    msgObjetoNaoEncontrado = string.Format("{0} - {1}\r\n\r\nEssa fila de impressão está inativa.", fila.Id, fila.Descricao);
                    return false;
                }
                else if (tipoFilaImpressao != TiposFilaImpressao.Nenhuma)
                {
                    if (tipoFilaImpressao == TiposFilaImpressao.ImpressoesDocumentosPDV
                        && fila.TipoFila != TiposFilaImpressao.ImpressoesDocumentosPDV)
                    {
                        msgObjetoNaoEncontrado = string.Format("{0} - {1}\r\n\r\nEssa fila não é do tipo 'Fila de impressão de documentos do PDV'.", fila.Id, fila.Descricao);
                        return false;
                    }
                    else if (tipoFilaImpressao == TiposFilaImpressao.Producao
                        && fila.TipoFila != TiposFilaImpressao.Producao)
                    {
                        msgObjetoNaoEncontrado = string.Format("{0} - {1}\r\n\r\nEssa fila não é do tipo 'Fila de produção'.", fila.Id, fila.Descricao);
                        return false;
                    }
                }

                descricaoFila = fila.Descricao;
                return true;
            }

            msgObjetoNaoEncontrado = "Fila de impressão não encontrada";
            return false;
        }

        /// <summary>
        /// Shows the active queues of the requested type in a selection grid. It returns true only
        /// when the user picks a row that is a FilaImpressao, and then the id and description
        /// outputs are filled.
        /// </summary>
        public static bool PesquisarFilaImpressaoParametro(TiposFilaImpressao tipoFilaImpressao, out int idObjeto, out string descricaoObjeto, out string msgNenhumObjetoEncontrado)
        {
            msgNenhumObjetoEncontrado = string.Empty;
            idObjeto = 0;
            descricaoObjeto = string.Empty;

            var filasImpressao = RecuperarFilasImpressaoAtivas(tipoFilaImpressao);

            // An empty result gets a message whose wording depends on the requested type; Nenhuma
            // adds no type suffix.
            if (Util.IsNullOrEmpty(filasImpressao))
            {
                string complementoTipoFila = "";
                if (tipoFilaImpressao == TiposFilaImpressao.Producao)
                {
                    complementoTipoFila = " de produção";
                }
                else if (tipoFilaImpressao == TiposFilaImpressao.ImpressoesDocumentosPDV)
                {
                    complementoTipoFila = " de impressão de documentos do PDV";
                }

                msgNenhumObjetoEncontrado = string.Format("Não existem filas{0} válidas. Necessário cadastrar no PFWin.", complementoTipoFila);
                return false;
            }

            List<ColunaGridSelecao> colunas = new List<ColunaGridSelecao>();
            colunas.Add(new ColunaGridSelecao("Id", "Código", 20, TiposCampoPesquisa.Inteiro));
            colunas.Add(new ColunaGridSelecao("Descricao", "Descrição", 150, TiposCampoPesquisa.String));

            var resGrid = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao("Filas de Impressão", colunas, filasImpressao);
            if (resGrid.Resultado == TiposRetornoComunicacaoUsuario.SucessoComRetorno)
            {
                FilaImpressao objSelecionado = resGrid.Conteudo as FilaImpressao;
                if (objSelecionado != null)
                {
                    idObjeto = objSelecionado.Id;
                    descricaoObjeto = objSelecionado.Descricao;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Nenhuma removes the type filter, so every active queue is returned, ordered by Id
        /// ascending.
        /// </summary>
        public static List<FilaImpressao> RecuperarFilasImpressaoAtivas(TiposFilaImpressao tipoFilaImpressao)
        {
            var criteria = Sistema.Sessao.CreateCriteria<FilaImpressao>()
                                .Add(Restrictions.Eq("this.Ativa", true));

            if (tipoFilaImpressao != TiposFilaImpressao.Nenhuma)
            {
                criteria.Add(Restrictions.Eq("this.TipoFilaNumerico", (short)tipoFilaImpressao));
            }

            criteria.AddOrder(new Order("this.Id", true));
            return criteria.List<FilaImpressao>().ToList();
        }

        /// <summary>
        /// Runs two projected queries and merges them into one status entry per queue.
        /// AliasToBeanResultTransformer fills only the projected properties, so the FilaImpressao
        /// and Tarefa objects built here are partial and not tied to the session. Returns null when
        /// no active queue of the type exists.
        /// </summary>
        public static List<SituacaoAtualFilaTarefas> ConsultarSituacaoAtualFilasTarefasImpressao(TiposFilaImpressao tipoFila)
        {
            List<IProjection> projecoes = new List<IProjection>();
            projecoes.Add("this.Id".SetAlias());
            projecoes.Add("this.Descricao".SetAlias());
            projecoes.Add("this.MensagemAvisoErro".SetAlias());            

            var criteria = Sistema.Sessao.CreateCriteria<FilaImpressao>()
                                .SetProjection(projecoes.ToArray())
                                .Add(Restrictions.Eq("this.TipoFilaNumerico", (short)tipoFila))
                                .Add(Restrictions.Eq("this.Ativa", true));
            
            //As verificações simplificadas para o aplicativo PDV devem verificar apenas a fila de impressões dele
            if (tipoFila == TiposFilaImpressao.ImpressoesDocumentosPDV && CacheDados.ExecutandoAplicativoPDV
                && Sistema.FilaImpressoesDocumentosPDV != null && Sistema.FilaImpressoesDocumentosPDV.Id > 0)
            {
                criteria.Add(Restrictions.IdEq(Sistema.FilaImpressoesDocumentosPDV.Id));
            }

            criteria.SetResultTransformer(new NHibernate.Transform.AliasToBeanResultTransformer(typeof(FilaImpressao)));
            var filas = criteria.List<FilaImpressao>().ToList();
            if (Util.IsNullOrEmpty(filas))
            {
                return null;
            }

            projecoes = new List<IProjection>();
            projecoes.Add("this.Id".SetAlias());
            projecoes.Add("this.IdentificadorFila".SetAlias());
            projecoes.Add("this.ErroExecucao".SetAlias());
            projecoes.Add("this.MensagemResultadoExecucao".SetAlias());

            // All waiting print tasks are read here, whatever their queue. Outside the PDV case,
            // tasks from queues not in filas are dropped later because
            // encontrarFilaImpressaoReferenteTarefa returns null for them.
            var criteria1 = Sistema.Sessao.CreateCriteria<Tarefa>()
                                            .SetProjection(projecoes.ToArray())
                                            .Add(Restrictions.Eq("this.SituacaoNumerica", (short)SituacoesTarefa.AguardandoExecucao))
                                            .Add(Restrictions.Eq("this.TipoTarefaNumerica", (short)TiposTarefa.ImpressaoDocumento));

            //As verificações simplificadas para o aplicativo PDV devem verificar apenas a fila de impressões dele
            if (tipoFila == TiposFilaImpressao.ImpressoesDocumentosPDV && CacheDados.ExecutandoAplicativoPDV 
                && Sistema.FilaImpressoesDocumentosPDV != null && Sistema.FilaImpressoesDocumentosPDV.Id > 0)
            {
                criteria1.Add(Restrictions.Eq("this.IdentificadorFila", Sistema.FilaImpressoesDocumentosPDV.Id));
            }

            criteria1.SetResultTransformer(new NHibernate.Transform.AliasToBeanResultTransformer(typeof(Tarefa)));
            var tarefas = criteria1.List<Tarefa>().ToList();

            Dictionary<int, SituacaoAtualFilaTarefas> dictResultado = new Dictionary<int, SituacaoAtualFilaTarefas>();
            foreach (var itemTarefa in tarefas)
            {
                // Later tasks of a queue raise the count. An erroring task with a non-blank
                // message overwrites the stored message, so the last such message wins. A task
                // without error fills the message only while it is still blank. Tasks A (no error,
                // blank), B (error, "E1"), C (no error, "E2") give a count of 3, PossuiErro true
                // and the message "E1".
                if (dictResultado.ContainsKey(itemTarefa.IdentificadorFila))
                {
                    dictResultado[itemTarefa.IdentificadorFila].QtdTarefasPendentes++;
                    if (itemTarefa.ErroExecucao)    
                    {
                        dictResultado[itemTarefa.IdentificadorFila].PossuiErro = true;
                        if (!Util.IsNullOrTrimEmpty(itemTarefa.MensagemResultadoExecucao))
                        {
                            dictResultado[itemTarefa.IdentificadorFila].MensagemAvisoErro = itemTarefa.MensagemResultadoExecucao;
                        }
                    }
                    else if (Util.IsNullOrTrimEmpty(dictResultado[itemTarefa.IdentificadorFila].MensagemAvisoErro))
                    {
                        dictResultado[itemTarefa.IdentificadorFila].MensagemAvisoErro = itemTarefa.MensagemResultadoExecucao;
                    }
                }
                else 
                {
                    // The first task of a queue creates the entry and seeds the count, the flag
                    // and the message from itself.
                    FilaImpressao filaImpressao = encontrarFilaImpressaoReferenteTarefa(itemTarefa, filas);
                    if (filaImpressao != null)
                    {
                        dictResultado.Add(itemTarefa.IdentificadorFila, new SituacaoAtualFilaTarefas
                        {
                            FilaImpressao = filaImpressao,
                            MensagemAvisoErro = itemTarefa.MensagemResultadoExecucao,
                            QtdTarefasPendentes = 1,
                            PossuiErro = itemTarefa.ErroExecucao
                        });
                    }                    
                }
            }

            // A queue's own warning text is used only when no task supplied one. A queue with no
            // pending tasks appears in the result only if it has a warning, so idle queues without
            // warnings are absent.
            foreach (var item in filas)
            {
                if (!Util.IsNullOrTrimEmpty(item.MensagemAvisoErro))
                {
                    if (dictResultado.ContainsKey(item.Id))
                    {
                        if (Util.IsNullOrTrimEmpty(dictResultado[item.Id].MensagemAvisoErro))
                        {
                            dictResultado[item.Id].MensagemAvisoErro = item.MensagemAvisoErro;
                        }                        
                    }
                    else
                    {
                        dictResultado.Add(item.Id, new SituacaoAtualFilaTarefas
                        {
                            FilaImpressao = item,
                            MensagemAvisoErro = item.MensagemAvisoErro,
                            QtdTarefasPendentes = 0,
                            PossuiErro = false
                        });
                    }
                }
            }

            return dictResultado.Values.ToList();
        }

        /// <summary>
        /// Linear search by Id; returns null when the task's queue is not among the active queues
        /// read.
        /// </summary>
        private static FilaImpressao encontrarFilaImpressaoReferenteTarefa(Tarefa tarefa, List<FilaImpressao> filas)
        {
            return filas.FirstOrDefault(f => f.Id == tarefa.IdentificadorFila);
        }

        /// <summary>
        /// Verifica a situação das filas de impressão.
        /// </summary>
        /// <returns>string preenchida com as mensagens de erro ou alerta das situações encontradas. String vazia se não encontrar nenhum problema</returns>
        public static string AnalisarSituacaoFilasImpressao()
        {
            // Only the PDV application with a valid queue of its own is checked. In every other
            // case, and when the status query finds no queue, the result is null. When queues are
            // found but nothing needs reporting, the result is an empty string.
            List<SituacaoAtualFilaTarefas> situacaoAtualFilaTarefas = null;
                        
            if (CacheDados.ExecutandoAplicativoPDV && Sistema.FilaImpressoesDocumentosPDV != null && Sistema.FilaImpressoesDocumentosPDV.Id > 0)
            {
                situacaoAtualFilaTarefas = ConsultarSituacaoAtualFilasTarefasImpressao(TiposFilaImpressao.ImpressoesDocumentosPDV);
            }
            
            if (situacaoAtualFilaTarefas == null)
            {
                return null;
            }

            // A queue triggers the limit when its pending count reaches this profile value: with a
            // limit of 5, the fifth pending task triggers it.
            int qtdMaximaTarefasPendentes = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.QTD_MAXIMA_TAREFAS_PENDENTES_FILA_TAREFAS));

            string mensagem = string.Empty;

            foreach (var situacao in situacaoAtualFilaTarefas)
            {
                List<string> msgsFila = new List<string>();
                // A queue's warning text replaces the generic failure text; the generic text
                // appears only when an error exists without any message.
                if (!Util.IsNullOrTrimEmpty(situacao.MensagemAvisoErro))
                {
                    msgsFila.Add(situacao.MensagemAvisoErro);
                }
                else if (situacao.PossuiErro)
                {
                    msgsFila.Add("Falha na impressão dos documentos! Favor verificar!");
                }

                if (situacao.QtdTarefasPendentes >= qtdMaximaTarefasPendentes)
                {
                    // Only sets the shared flag, never clears it;
                    // VerificarSituacaoFilaImpressaoPDV clears it before each call and reads it
                    // afterwards.
                    if (CacheDados.ExecutandoAplicativoPDV && Sistema.FilaImpressoesDocumentosPDV != null && Sistema.FilaImpressoesDocumentosPDV.Id == situacao.FilaImpressao.Id)
                    {
                        Sistema.LimiteImpressoesPendentesAtingido_FilaImpressoesPDV = true;
                    }

                    msgsFila.Add("Atingido o limite de impressões pendentes!");
                }

                if (msgsFila.Count > 0)
                {
                    // The PDV's own queue gets a prefix without its description, while other
                    // queues show their description.
                    string prefixoFila;
                    if (CacheDados.ExecutandoAplicativoPDV && Sistema.FilaImpressoesDocumentosPDV != null && Sistema.FilaImpressoesDocumentosPDV.Id == situacao.FilaImpressao.Id)
                    {
                        prefixoFila = "Fila de impressão: ";
                    }
                    else
                    {
                        prefixoFila = "Fila de impressão " + situacao.FilaImpressao.Descricao + ": ";
                    }

                    if (mensagem.Length > 0)
                    {
                        mensagem += "\r\n";
                    }

                    // A queue's messages are joined with CRLF, and blocks for different queues are
                    // separated by another CRLF.
                    mensagem += prefixoFila + string.Join("\r\n", msgsFila);
                }
            }
            return mensagem;
        }

        /// <summary>
        /// Loops until the PDV queue is below the pending limit or the user gives up. The first two
        /// failing rounds wait 3000 ms each without asking, and from the third round the user is
        /// asked every time. With the limit stuck, the prompt first appears after about 6 s.
        /// </summary>
        internal static bool VerificarSituacaoFilaImpressaoPDV()
        {
            bool filaLivre = false;
            bool tentarNovamenteVerificarFila = true;
            int qtdTentativasExibindoMgs = 0;
            int tempoEsperarNovaVerificacao = 3000;

            do
            {
                qtdTentativasExibindoMgs++;
                // Cleared before each analysis because AnalisarSituacaoFilasImpressao can only set
                // it, so a stale true from an earlier round would keep the loop running.
                Sistema.LimiteImpressoesPendentesAtingido_FilaImpressoesPDV = false;
                string mensagem = AnalisarSituacaoFilasImpressao();
                // Called on every round, including when the analysis returns null or an empty
                // string.
                CacheDados.ComunicacaoUsuario.ExibirMensagemReferenteFilaImpressoes(mensagem);
                filaLivre = !Sistema.LimiteImpressoesPendentesAtingido_FilaImpressoesPDV;

                if (!filaLivre)
                {
                    if (qtdTentativasExibindoMgs > 2)
                    {
                        tentarNovamenteVerificarFila = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("ATENÇÃO! O limite de impressões pendentes foi atingido. O sistema não pode continuar enquanto a fila de impressões não for regularizada.\r\nPor favor, verifique se houve algum problema com a impressora.\r\n\r\nDeseja continuar aguardando pela liberação da fila de impressões?"
                            + (CacheDados.TelaPrincipalCarregada ? "\r\nSe a resposta for negativa, o PDV será encerrado." : string.Empty), TiposMensagem.Atencao, true);
                    }

                    // tentarNovamenteVerificarFila starts true, so the first two rounds always
                    // wait. After a no it stays false and the loop ends with filaLivre false.
                    if (tentarNovamenteVerificarFila)
                    {
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Aguardando liberação da fila de impressão");
                        Thread.Sleep(tempoEsperarNovaVerificacao);
                    }
                }

            } while (!filaLivre && tentarNovamenteVerificarFila);

            // The status display is hidden on every exit path, whether the queue freed up or the
            // user gave up.
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            return filaLivre;
        }

        /// <summary>
        /// A SAT queue counts as usable only when it exists and has monitoring active.
        /// descricaoFila is filled only on success.
        /// </summary>
        public static bool RecuperarFilaSATParametro(int idFila, out string msgObjetoNaoEncontrado, out string descricaoFila)
        {
            descricaoFila = string.Empty;
            msgObjetoNaoEncontrado = string.Empty;

            FilaSAT fila = DAO.RecuperarUnico<FilaSAT>(idFila);
            if (fila != null)
            {
                if (!fila.MonitoramentoAtivo)
                {
                    msgObjetoNaoEncontrado = string.Format("{0} - {1}\r\n\r\nEssa fila SAT está inativa.", fila.Id, fila.Descricao);
                    return false;
                }

                descricaoFila = fila.Descricao;
                return true;
            }

            msgObjetoNaoEncontrado = "Fila SAT não encontrada.";
            return false;
        }

        /// <summary>
        /// Same flow as the print-queue search, listing SAT queues with active monitoring; it
        /// returns true only when a FilaSAT row is picked.
        /// </summary>
        public static bool PesquisarFilaSATParametro(out int idObjeto, out string descricaoObjeto, out string msgNenhumObjetoEncontrado)
        {
            msgNenhumObjetoEncontrado = string.Empty;
            idObjeto = 0;
            descricaoObjeto = string.Empty;

            var filasSAT = RecuperarFilasSATAtivas();

            if (Util.IsNullOrEmpty(filasSAT))
            {
                msgNenhumObjetoEncontrado = "Não existem filas SAT válidas. Necessário cadastrar no Gerenciador de Filas.";
                return false;
            }

            List<ColunaGridSelecao> colunas = new List<ColunaGridSelecao>();
            colunas.Add(new ColunaGridSelecao("Id", "Código", 20, TiposCampoPesquisa.Inteiro));
            colunas.Add(new ColunaGridSelecao("Descricao", "Descrição", 150, TiposCampoPesquisa.String));

            var resGrid = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao("Filas SAT", colunas, filasSAT);
            if (resGrid.Resultado == TiposRetornoComunicacaoUsuario.SucessoComRetorno)
            {
                FilaSAT objSelecionado = resGrid.Conteudo as FilaSAT;
                if (objSelecionado != null)
                {
                    idObjeto = objSelecionado.Id;
                    descricaoObjeto = objSelecionado.Descricao;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Active means MonitoramentoAtivo is set; the list is ordered by Id ascending.
        /// </summary>
        public static List<FilaSAT> RecuperarFilasSATAtivas()
        {
            var criteria = Sistema.Sessao.CreateCriteria<FilaSAT>()
                                .Add(Restrictions.Eq("this.MonitoramentoAtivo", true));

            criteria.AddOrder(new Order("this.Id", true));

            return criteria.List<FilaSAT>().ToList();
        }

        /// <summary>
        /// Sends a SAT command as a task whose content is the JSON of tarefaSAT, waits for it, and
        /// builds the result. When the task has a response, that response replaces the result
        /// entirely. Otherwise the result carries only a description of why nothing came back.
        /// </summary>
        internal static SAT.RetornoSAT CriarTarefaSAT(TarefaSAT tarefaSAT)
        {
            SAT.RetornoSAT ret = new SAT.RetornoSAT();
            Tarefa tarefa = new Tarefa
            {
                Conteudo = Util.ToJson(tarefaSAT),
                DataHora = DateTime.Now,
                IdentificadorFila = ComunicacaoSAT.FilaSAT.Id,
                Situacao = SituacoesTarefa.AguardandoExecucao,
                TipoTarefa = TiposTarefa.MonitoramentoSAT,
                AguardarDecisaoAposOcorrenciaErro = true
            };

            DAO.Salvar(tarefa);

            bool teveSucesso = aguardarTerminoExecucaoTarefa(tarefa);

            // The task is read again after the wait so the decision below uses its final state.
            // The session still holds the copy the wait read last, so that copy is refreshed from
            // the database.
            tarefa = DAO.RecuperarUnico<Tarefa>(tarefa.Id);
            Sistema.Sessao.Refresh(tarefa);
            // A task still running after a failed wait means the equipment may have acted without
            // the result reaching this process. That case gets the longer texts for sales and
            // cancellations; other operations keep the generic text.
            if (!teveSucesso)
            {
                ret.DescricaoRetorno = "Comando SAT não executado.";
                if (tarefa.Situacao == SituacoesTarefa.EmExecucao)
                {
                    if (tarefaSAT.OperacaoSAT == OperacaoSAT.Vender)
                    {
                        ret.DescricaoRetorno = string.Format("Ocorreu um problema com a fila SAT ({0} - {1}) e não é possível saber se a venda foi autorizada. Não será possível finalizá-la no sistema, pois o SAT não retornou o documento fiscal (arquivo xml do CF-e-SAT) nem a respectiva chave de acesso.\r\n\r\nPara obter o documento fiscal e chave de acesso desta operação será necessário refazer a venda, o que poderá duplicá-la na SEFAZ. Por isso, anote os dados da venda e informe ao responsável para que as devidas providências sejam tomadas.", ComunicacaoSAT.FilaSAT.Id, ComunicacaoSAT.FilaSAT.Descricao);
                    }
                    else if (tarefaSAT.OperacaoSAT == OperacaoSAT.Cancelar)
                    {
                        ret.DescricaoRetorno = string.Format("Ocorreu um problema com a fila SAT ({0} - {1}) e não é possível saber se o cancelamento foi autorizado. Não será possível cancelar a venda no sistema, pois o SAT não retornou o documento fiscal (arquivo xml do cancelamento do CF-e-SAT) nem a respectiva chave de acesso.\r\n\r\n. Anote os dados da venda e informe ao responsável para que as devidas providências sejam tomadas caso a venda tenha sido cancelada no SAT.", ComunicacaoSAT.FilaSAT.Id, ComunicacaoSAT.FilaSAT.Descricao);
                    }
                }
            }

            // A stored response wins over everything above: any failure description just set is
            // discarded once the response is deserialised.
            if (!Util.IsNullOrTrimEmpty(tarefa.Resposta))
            {
                ret = Util.ToObjectFromJson<SAT.RetornoSAT>(tarefa.Resposta);
            }

            return ret;
        }

        /// <summary>
        /// Deletes, in one transaction, up to qtdMaximaTarefasAExcluir concluded tasks of the queue
        /// and type dated up to dataHoraMaxima, oldest first. With no matching task, an empty
        /// command list is still executed.
        /// </summary>
        public static void ExcluirTarefasConcluidasAntigas(ConexaoBancoDados conexao, int idFilaTarefas, TiposTarefa tipoTarefasFila, int qtdMaximaTarefasAExcluir, DateTime dataHoraMaxima)
        {
            List<ComandoBD> comandosExclusao = new List<ComandoBD>();
            foreach (Tarefa tarefa in recuperarTarefasConcluidasAntigas(conexao, idFilaTarefas, tipoTarefasFila, qtdMaximaTarefasAExcluir, dataHoraMaxima))
            {
                //Se a tarefa foi do tipo Impressao verificar se existe alguma ordem de produção e remover a associacao dela com a tarefa para poder excluir a tarefa
                if (tarefa.TipoTarefa == TiposTarefa.ImpressaoDocumento)
                {
                    // Print tasks can be referenced by an OrdemProducao. The first one found is
                    // detached by nulling its task, and that update is queued before the delete so
                    // the reference is gone when the row is removed.
                    var ordemProducao = DAO.Query<OrdemProducao>(conexao.Sessao).Where(x => x.Tarefa.Id == tarefa.Id).FirstOrDefault();
                    if (ordemProducao != null && ordemProducao.Id > 0)
                    {
                        ordemProducao.Tarefa = null;
                        comandosExclusao.Add(new ComandoBD(ordemProducao, TipoComandoBD.Atualizar));
                    }
                }
                comandosExclusao.Add(new ComandoBD(tarefa, TipoComandoBD.Excluir));
            }

            DAO.ExecutarComandosTransacionados(comandosExclusao, conexao.Sessao);
        }

        /// <summary>
        /// Returns every running task of the queue and type, with no limit and no ordering, using
        /// the given connection's session.
        /// </summary>
        public static List<Tarefa> RecuperarTarefasEmExecucao(ConexaoBancoDados conexao, int idFilaTarefas, TiposTarefa tipoTarefas)
        {
            return conexao.Sessao.CreateCriteria<Tarefa>()
                .Add(Restrictions.Eq("this.SituacaoNumerica", (short)SituacoesTarefa.EmExecucao))                   //Situação da Tarefa deve ser 'Em Execução'
                .Add(Restrictions.Eq("this.IdentificadorFila", idFilaTarefas))                          //Tarefa deve ser da Fila informada
                .Add(Restrictions.Eq("this.TipoTarefaNumerica", (short)tipoTarefas))                    //Tarefa deve ser do Tipo informado
                .List<Tarefa>().ToList();
        }

        /// <summary>
        /// Verifica a situação da fila SAT.
        /// </summary>
        /// <returns>string com mensagem de erro. Nulo caso não encontre nenhum erro.</returns>
        public static string AnalisarSituacaoFilaSAT()
        {
            // Returns null when SAT queue use is off or no queue is configured.
            if (!ComunicacaoSAT.UsarFilaSAT || ComunicacaoSAT.FilaSAT == null || ComunicacaoSAT.FilaSAT.Id <= 0 )
            {                
                return null;
            }

            FilaSAT filaSAT = DAO.Query<FilaSAT>(Sistema.Sessao).Where(x => x.Id == ComunicacaoSAT.FilaSAT.Id).FirstOrDefault();
            // A missing queue row or a blank warning also gives null, so callers only need a null
            // check.
            if (filaSAT == null || Util.IsNullOrTrimEmpty(filaSAT.MensagemAvisoErro)) 
            {
                return null;
            }

            return "Fila SAT: " + filaSAT.MensagemAvisoErro;
        }
    }
}
