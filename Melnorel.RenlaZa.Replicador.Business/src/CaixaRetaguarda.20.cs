/*
 * Copies back-office rows into the local database through the NHibernate session in Sessao, in one
 * of two modes. The full-load mode inserts every row of every table in a DataSet and commits every
 * 40 rows. The task-queue mode reads each task's table, key, operation and REPLICACAO_CFWIN_ID,
 * and skips tasks that other tasks in the queue supersede. It applies the remaining tasks through
 * Processar and commits after every 20 successful tasks, advancing the last replicated ID in
 * ReplicacaoStatus. When a task fails, the uncommitted batch is rolled back and the session is
 * thrown away. The earlier successes are then replayed, the failure is recorded in the failure
 * table, and the loop goes on with a copy of the tasks with higher IDs. State is shared through
 * lists cached on Replicador and through the per-thread inclusion/exclusion control, which is
 * cleared whenever a transaction starts or is abandoned.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class CaixaRetaguarda
    {
        /// <summary>
        /// Every read and write goes through this session. After a task failure it is closed and
        /// set to null, then rebuilt from Sistema.Sessao, so callers must read it back rather than
        /// keep their own reference.
        /// </summary>
        public NHibernate.ISession Sessao { get; set; }
        /// <summary>
        /// Reset to zero at the start of each public Processar call. Recursive batch calls do not
        /// reset it, so failures at every level of one run add up here.
        /// </summary>
        public int QuantidadeErros { get; private set; }

        /// <summary>indica se foi encontrada a parametrização de área técnica para classificação de produtos como PFWin</summary>
        private bool existeParametroClassificacaoProdutoPFWin;

        /// <summary>
        /// Passes a null connection, which reaches Sistema.ConfigurarSessao only if a task failure
        /// forces the session to be rebuilt.
        /// </summary>
        public void Processar(DataSet dadosPF, DataTable dadosReplicacao, ReplicacaoStatus replicacaoStatus) 
        {

            this.Processar(null, dadosPF, dadosReplicacao, replicacaoStatus);
        }

        /// <summary>
        /// The shared Replicador lists are created lazily but never cleared here, so entries
        /// collected by an earlier call are still present for the row processing of this call.
        /// </summary>
        public void Processar(ConexaoBancoDados conexao, DataSet dadosPF, DataTable dadosReplicacao, ReplicacaoStatus replicacaoStatus)
        {
            if (Replicador.ListaIdsClientesRecalcularPosicaoCredito == null)
                Replicador.ListaIdsClientesRecalcularPosicaoCredito = new List<int>();

            if (Replicador.RecalculosEstoqueTanquePendentes == null)
                Replicador.RecalculosEstoqueTanquePendentes = new List<ParametrosRecalculoEstoqueTanque>();

            // Counts failures of this call only, because the private batch method below never
            // resets it.
            QuantidadeErros = 0;

            // Sem tarefas de replicação: usa o método 'antigo' de replicação FULL
            if (dadosReplicacao == null)
            {
                // Each table is loaded through its own run of transactions. The transaction is
                // always committed at a table's last row, or rolled back and nulled on failure, so
                // a new table never inherits an open transaction.
                for (int i = 0; i < dadosPF.Tables.Count; i++)
                {
                    int quantidadeRegs = dadosPF.Tables[i].Rows.Count;
                    NHibernate.ITransaction transaction = null;

                    // Clears any inclusion/exclusion control left by the previous table before the
                    // first transaction of this table is opened.
                    RenlaZa.Business.Fiscal.LimparControleInclusoesExclusoesNaTransacaoPorThread();

                    string chavePrimaria = null;

                    // Progress is j / quantidadeRegs * 100, truncated to an int. For 80 rows, row
                    // 20 reports 25 and the last row (j = 79) reports 98, not 100.
                    for (int j = 0; j < quantidadeRegs; j++)
                    {
                        // Avisar progressivamente a UI de quanto % já foi feito (0% a 100%)
                        Replicador.InformarProgressoReplicacao((int)(((double)j / quantidadeRegs) * 100), null);

                        try
                        {
                            // Closes a batch on j = 0, 40, 80 and so on. With 100 rows, commits
                            // happen before rows 40 and 80 and after row 99, giving batches of 40,
                            // 40 and 20. At j = 0 the transaction is still null, so nothing is
                            // committed then.
                            if (j % 40 == 0)
                            {
                                //Antes de efetivar a transação, verifica se há controle alteração de dados pendente de atualização
                                //e atualiza porque quando efetiva/comita o NH chama o evento OnBeforeTransactionCompletion 
                                //e como esse evento só dispara um vez ele precisa estar aqui pra não deixar o campo IND_ULTIMA_ALTERACAO sem ser atualizado
                                if (transaction != null)
                                {
                                    Fiscal.AtualizarControleAlteracaoDados(this.Sessao);
                                    transaction.Commit();
                                }

                                // Nulled even when nothing was committed, so the next block always
                                // opens a fresh transaction at a batch boundary.
                                transaction = null;
                            }
                            
                            if (transaction == null)
                            {
                                // Evicts the entities of the previous batch, so the first-level
                                // cache does not grow over a large load and objects from a
                                // rolled-back batch are not reused.
                                Sessao.Clear();

                                transaction = Sessao.BeginTransaction();

                                // Starts the new transaction with an empty per-thread
                                // inclusion/exclusion control, so entries from the previous
                                // transaction are not carried into it.
                                RenlaZa.Business.Fiscal.LimparControleInclusoesExclusoesNaTransacaoPorThread();
                            }

                            // Reset for every row, so an error message for this row never shows
                            // the key of the previous row.
                            chavePrimaria = null;
                            
                            // The full load always treats a row as an Insert. The key is passed by
                            // ref so that the row processing can fill it in for the error message;
                            // if the call fails before setting it, the message shows NULL.
                            this.Processar(dadosPF.Tables[i].Rows[j], dadosPF.Tables[i].TableName, ref chavePrimaria, TiposOperacaoReplicacao.Insert);

                            //Antes de efetivar a transação, verifica se há controle alteração de dados pendente de atualização
                            //e atualiza porque quando efetiva/comita o NH chama o evento OnBeforeTransactionCompletion 
                            //e como esse evento só dispara um vez ele precisa estar aqui pra não deixar o campo IND_ULTIMA_ALTERACAO sem ser atualizado
                            if (j == quantidadeRegs - 1)
                            {
                                Fiscal.AtualizarControleAlteracaoDados(this.Sessao);
                                transaction.Commit();
                            }
                        }
                        catch (Exception uex)
                        {
                            // Undoes every uncommitted row of the current batch, not only the
                            // failing one. Only the failing row is logged and counted, and the
                            // next row opens a new transaction with a cleared session.
                            transaction.Rollback();

                            transaction = null;

                            RenlaZa.Business.Fiscal.LimparControleInclusoesExclusoesNaTransacaoPorThread();

                            // The message has the form TABLE (key) -> exception details, and the
                            // key is shown as NULL when it was never set.
                            string msgEvento = string.Format("{0} ({1}) -> {2}", dadosPF.Tables[i].TableName, chavePrimaria ?? "NULL", Util.GetExceptionDetails(uex));
                            Sistema.RegistrarEvento(TipoRegistroEvento.Erro, msgEvento);
                            Util.GerarLog(TiposLog.Replicacao, "ERRO NA REPLICAÇÃO INICIAL: " + msgEvento);
                            // The loop continues with the next row, so one bad row does not stop
                            // the full load.
                            QuantidadeErros++;
                        }
                    }
                }
            }
            // Replicação 'nova'
            else
                this.processarLoteReplicacao(conexao, dadosPF, dadosReplicacao, replicacaoStatus);
        }

        /// <summary>
        /// Processes the task rows in the order they appear in dadosReplicacao. It reads the
        /// columns CHAVE_PRIMARIA, OPERACAO, TABELA and REPLICACAO_CFWIN_ID, and expects each
        /// source table in dadosPF to be named after TABELA. It returns after the last row. After
        /// handling a failure, the loop starts again on a copy of the tasks with higher IDs.
        /// </summary>
        private void processarLoteReplicacao(ConexaoBancoDados conexao, DataSet dadosPF, DataTable dadosReplicacao, ReplicacaoStatus replicacaoStatus)
        {
            // A null transaction means the next task opens a new one, after the start, after each
            // commit and after a failure.
            NHibernate.ITransaction transaction = null;
            // These hold the values of the task currently running. They are declared outside the
            // loop so that the failure handling after the try can record the table, key and
            // operation of the task that failed.
            TiposOperacaoReplicacao tipoOperacao = TiposOperacaoReplicacao.Insert;
            string idOriginal = string.Empty;
            string tabela = string.Empty;

            var totalRegistros = dadosReplicacao.Rows.Count;
            // Holds the ID of the current task. At commit time it is the ID of the batch's last
            // task, which becomes the new last replicated ID.
            int idUltimaReplicacao = 0;

            //Lista de IDs de tarefas de sucesso para que a ReplicacaoStatus possa informar o real último registro
            //replicado. Pois pode ter falha em uma tarefa no meio de tarefas de sucesso.
            //Usamos uma lista de ints de 20 em 20 para prevenir que se dê problema em uma replicação grande, pois
            //o IN do SQL não suporta muitos itens. Por isso controlamos em grupos de 20 pois assim o campo IN não
            //estoura e não perdemos tempo atraves de uma consulta SQL para cada registro pra verificar se é sucesso sem falha.
            var idsReplicacaoSucesso = new List<int>();

            // Each iteration handles one task, and a failure restarts this loop on the remaining
            // tasks at the bottom.
            for (var i = 0; i < totalRegistros; i++)
            {
                //Flag que indica se estamos quebrando o loop apenas para recomeçar a transação;
                bool recomecarLoteReplicacao = false;
                // Both values are set only in the catch. The failure handling after the try reads
                // them.
                string mensagemException = string.Empty;
                bool exceptionRegistro = false;

                try
                {
                    // A transaction is opened lazily for the first task of each batch, after the
                    // session has been cleared.
                    if (transaction == null)
                    {
                        Sessao.Clear();

                        transaction = Sessao.BeginTransaction();

                        RenlaZa.Business.Fiscal.LimparControleInclusoesExclusoesNaTransacaoPorThread();
                    }

                    //Recupera dados do registro atual
                    idOriginal = Replicador.Field<string>(dadosReplicacao.Rows[i], "CHAVE_PRIMARIA");
                    // Any OPERACAO value other than "I" or "U" is treated as Delete. The key read
                    // just above is kept as it is; its single quotes are doubled only where it is
                    // placed inside the quoted filter strings below.
                    tipoOperacao = Replicador.Field<string>(dadosReplicacao.Rows[i], "OPERACAO") == "I" ? TiposOperacaoReplicacao.Insert :
                                   Replicador.Field<string>(dadosReplicacao.Rows[i], "OPERACAO") == "U" ? TiposOperacaoReplicacao.Update :
                                   TiposOperacaoReplicacao.Delete;
                    tabela = Replicador.Field<string>(dadosReplicacao.Rows[i], "TABELA");
                    // The task ID drives the skip checks, the batch commit and the failure
                    // records.
                    idUltimaReplicacao = Replicador.Field<int>(dadosReplicacao.Rows[i], "REPLICACAO_CFWIN_ID");

                    if (Sistema.GerarLogsAdicionais)
                        Util.GerarLog(TiposLog.Replicacao,
                            string.Format("Vai processar a tarefa com ID {0}, tabela {1}, chave {2}", 
                            idUltimaReplicacao, tabela, idOriginal));

                    // The discard reasons only appear in the log. 1 means the source table is
                    // missing from dadosPF, 2 means a later delete is queued, 3 means an earlier
                    // insert or update is queued, and 4 means the source row is missing but a
                    // delete is pending.
                    bool pularRegistro = false;
                    bool processarRegistro = false;
                    int motivoDescarte = 0;

                    //Caso em que a tabela não existe na consulta no PFWin
                    if (!pularRegistro && tipoOperacao != TiposOperacaoReplicacao.Delete)
                        if (!dadosPF.Tables.Contains(tabela))
                        {
                            //Nos casos de metadados, caso não tenha retornado, vamos jogar um erro, pra propagar corretamente
                            //o resultado do DEBUG dos casos abaixo para inserir logs de falsos positivos
                            var isTabelaMetadados = SQLUtil.VerificarExistenciaTabelaPFWin(tabela);

                            // A missing metadata table is treated as a real error and goes to the
                            // failure path. A missing non-metadata table is skipped as a success.
                            // Deletes never reach this check because they need no source row.
                            if (isTabelaMetadados)
                                throw new Exception(string.Format("Não foi encontrada a tabela {0} do PFWin no DataSet (ou houve Deadlock)", tabela));
                            else
                            {
                                // Skipped tasks still count as successes below, so their IDs are
                                // committed and the last replicated ID moves past them.
                                pularRegistro = true;
                                motivoDescarte = 1;
                            }
                        }

                    //Caso em que a tarefa atual é uma inclusão ou alteração e existe uma tarefa pendente de deletar este registro
                    if (!pularRegistro)
                    {
                        // Checks only the rows of dadosReplicacao, which after a failure or in a
                        // replay is a subset. For example, an Update with task ID 10 for key 5 in
                        // a table is skipped if a Delete of key 5 in the same table with ID 14 is
                        // also present.
                        pularRegistro = ((tipoOperacao == TiposOperacaoReplicacao.Insert
                                            || tipoOperacao == TiposOperacaoReplicacao.Update)
                                            && !dadosReplicacao
                                                    .Select(string.Format(
                                                        "OPERACAO = 'D' AND TABELA = '{0}' AND CHAVE_PRIMARIA = '{1}' AND REPLICACAO_CFWIN_ID > {2}",
                                                                        tabela, idOriginal.Replace("'", "''"), idUltimaReplicacao))
                                                    .IsNullOrEmpty());

                        if (pularRegistro)
                            motivoDescarte = 2;
                    }

                    //Caso em que a tarefa atual é uma atualização de registro e existe uma tarefa de inclusão ou alteração pendente para o registro
                    if (!pularRegistro)
                    {
                        // If inserts 7 and update 9 for the same key are both queued, update 9 is
                        // skipped. Task 7 copies the same source row from dadosPF, so it already
                        // holds the latest data.
                        pularRegistro = (tipoOperacao == TiposOperacaoReplicacao.Update
                                            && !dadosReplicacao
                                                    .Select(string.Format(
                                                        "(OPERACAO = 'I' OR OPERACAO = 'U') AND TABELA = '{0}' AND REPLICACAO_CFWIN_ID < {1} AND CHAVE_PRIMARIA = '{2}'",
                                                        tabela, idUltimaReplicacao, idOriginal.Replace("'", "''")))
                                                    .IsNullOrEmpty());

                        if (pularRegistro)
                            motivoDescarte = 3;
                    }

                    //Caso o registro em questão deve possuir um ID, Verificamos se caso seja uma operação de exclusão e a tarefa exista na consulta ao PFWin,
                    //Marcamos para pular o registro da tarefa em questão pois no processamento caso não encontre a tarefa para deletar
                    //o registro nas tabelas normais do CFWin e existir uma tarefa de exclusão para o registro, apenas descartamos o registro.
                    //para confirmar, vamos também verificar se a tarefa de deleção consta na fila de replicação antes de deletá-la por engano.
                    if (!pularRegistro)
                    {
                        // A delete is applied with a null source row. It then resolves the item's
                        // older open failures inside the same transaction, so neither change is
                        // saved unless the batch commits.
                        if (tipoOperacao == TiposOperacaoReplicacao.Delete)
                        {
                            Processar(null, tabela, idOriginal, tipoOperacao);
                            this.descartarFalhasReplicacaoReferenteItemDeletado(tabela, idOriginal, idUltimaReplicacao);
                            processarRegistro = true;
                        }
                        else
                        {
                            DataRow[] registros = null;

                            // Older task formats for two specific tables are looked up by special
                            // filters. Every other case falls through to the positional column
                            // lookup below.
                            if (!realizarTratamentoEspecialTarefasReplicacaoAntigas(dadosPF, tabela, idOriginal.Replace("'", "''"), ref registros))
                            {
                                //A chave de pesquisa pode ser desde uma coluna (id) ate multiplas colunas (relacionamento) então foi
                                //implementado um método que recebe diretamento a chave de pesquisa sem a necessidade específica de ser um int ou ser uma chave
                                //primário, e assim o DataTable pode ser preparado para qualquer situação de replicação. O separador é o |. Exemplo: 1|2|3.

                                //Caso em que precisa filtrar mais de uma coluna para obtenção dos dados
                                if (idOriginal.Contains("|"))
                                {
                                    // Key parts are matched to the table's columns by position.
                                    // The key 1|2|3 becomes Col0=Quoted(1) AND Col1=Quoted(2) AND
                                    // Col2=Quoted(3), so the first columns of the source table
                                    // must follow the key order.
                                    var idOrgArray = idOriginal.Split('|');
                                    var filtroColunas = string.Empty;
                                    for (var idPosicao = 0; idPosicao < idOrgArray.Length; idPosicao++)
                                    {
                                        if (!filtroColunas.IsNullOrTrimEmpty())
                                            filtroColunas += " AND ";

                                        filtroColunas += dadosPF.Tables[tabela].Columns[idPosicao].ColumnName + "=" + Util.Quoted(idOrgArray[idPosicao].Replace("'", "''"));
                                    }

                                    registros = dadosPF.Tables[tabela].Select(filtroColunas);
                                }
                                //Caso em que precisa filtrar apenas uma coluna que pode ser a chave primária ou alguma outra coluna
                                else
                                {
                                    // A simple key is always compared with the first column of the
                                    // source table.
                                    registros = dadosPF.Tables[tabela].Select(
                                        dadosPF.Tables[tabela].Columns[0].ColumnName + "=" + Util.Quoted(idOriginal.Replace("'", "''")));
                                }
                            }

                            // A null or empty result counts as not found. A missing row is skipped
                            // only when a later delete for it is pending in the remote queue;
                            // otherwise it is thrown as a failure. When several rows match, only
                            // registros[0] is applied.
                            if (registros.IsNullOrEmpty())
                            {
                                var existeTarefaDelecao = verificarExistenciaTarefaDelecaoItemFilaReplicacao(tabela, idOriginal, idUltimaReplicacao);
                                if (existeTarefaDelecao)
                                {
                                    pularRegistro = true;
                                    motivoDescarte = 4;
                                }
                                    
                                else
                                    throw new Exception(string.Format("Não foi encontrado o ID = {0} na tabela {1} do PFWin (ou ocorreu deadlock)", idOriginal, tabela));
                            }
                            else
                            {
                                //Chama o método que verifica o tipo de operação de replicação E registro o insere/atualiza no CFWin
                                Processar(registros[0], tabela, idOriginal, tipoOperacao);
                                processarRegistro = true;
                            }
                        }
                    }

                    // Both skipped and applied tasks go into the success list. That list drives
                    // failure resolution at commit and the replay after a failure.
                    if (pularRegistro || processarRegistro)
                    {
                        idsReplicacaoSucesso.Add(idUltimaReplicacao);

                        if (pularRegistro)
                        {
                            if (Sistema.GerarLogsAdicionais)
                                Util.GerarLog(TiposLog.Replicacao,
                                    string.Format("Pulou a tarefa com ID {0}, tabela {1}, chave {2} - motivo: {3}",
                                    idUltimaReplicacao, tabela, idOriginal, motivoDescarte));
                        }
                        else 
                            if (processarRegistro && Sistema.GerarLogsAdicionais)
                                Util.GerarLog(TiposLog.Replicacao,
                                    string.Format("Processou a tarefa com ID {0}, tabela {1}, chave {2}",
                                    idUltimaReplicacao, tabela, idOriginal));
                    }

                    //A cada quantidade de X registros (ou no último registro) realizamos os métodos para finalizar uma transação e inicializar outra.
                    //A replicação identificou alguns problemas de travamento e até deadlocks, devido ao excessivo tempo que as transações ficam
                    //abertas, e concorrem com outras rotinas no mesmo Firebird.
                    //OBS: A cada efetivação também é atualizado o último ID replicado na tabela REPLICACAO_STATUS,
                    //pois é a partir desse ID que a replicação inicia no caso de algum erro que a replicação precise ser reiniciada.
                    if (idsReplicacaoSucesso.Count >= 20 || i == totalRegistros - 1)
                    {
                        // The count grows only through successful tasks, and the last task always
                        // forces a commit. With 50 tasks that all succeed, commits happen after
                        // tasks 20, 40 and 50.
                        if (transaction != null)
                        {
                            // Stays true only when efetivarLoteReplicacao throws. The failure
                            // handling below reads this to leave the task blamed for the failed
                            // commit out of the replay.
                            recomecarLoteReplicacao = true;
                            efetivarLoteReplicacao(transaction, replicacaoStatus, idUltimaReplicacao, idsReplicacaoSucesso);
                            recomecarLoteReplicacao = false;
                            // Cleared only after a successful commit, so the next batch starts
                            // with an empty list.
                            idsReplicacaoSucesso.Clear();
                        }

                        transaction.Dispose();

                        // The next task opens a new transaction, which keeps each transaction
                        // short.
                        transaction = null;
                    }
                }
                catch (Exception uex)
                {
                    //Inicialização da flag de controle de exceção do registro
                    exceptionRegistro = true;
                    // The type plus full details form the message that is stored or compared with
                    // an existing failure record, after being cut to 500 characters there.
                    mensagemException = uex.GetType().ToString() + " - " + Util.GetExceptionDetails(uex);
                    if (Sistema.GerarLogsAdicionais)
                        Util.GerarLog(TiposLog.Replicacao,
                            string.Format("Erro na tarefa com ID {0}, tabela {1}, chave {2}", idUltimaReplicacao, tabela, idOriginal)
                            + ": " + mensagemException);

                    //Caso ocorra um erro na replicação é preciso identificar qual o ID da replicação e o erro que ocorreu para registrar
                    //na tabela de REPLICACAO_falha e realizar o descarte da replicação após a quantidade definida de tentativas.
                    //Antes de iniciar a identificação do erro e exceção, vamos realizar alguns passos que finalizarão a transação
                    //do Firebrid para que somente a partir daí toda operação seja commitada, e controlada pelo identificador ID da replicação
                    //que originou o erro.

                    //Primeiro vamos realizar um rollback na transação atual em questão para não salvar quaiser IDs replicados anteriormente
                    //ao registro com problema e a sessão será fechada visto que rollback pode rasar a sessão.
                    transaction.Rollback();
                    // The rollback just above undoes every task since the last commit, including
                    // the successes in idsReplicacaoSucesso, which are replayed below. The session
                    // is then cleared, closed and disposed.
                    Sessao.Clear();
                    Sessao.Close();
                    Sessao.Dispose();
                    transaction.Dispose();
                    //Limpando a sessão e transação para que com a próxima tarefa de replicação a sessão seja reiniciada e nos casos de
                    //tarefa de replicação novamente, possamos registrar a falha/resolução porém nas próximas replicações.
                    transaction = null;
                    // A null session tells the failure handling to build a new one before it
                    // touches the database.
                    Sessao = null;
                    RenlaZa.Business.Fiscal.LimparControleInclusoesExclusoesNaTransacaoPorThread();
                    // Counts the failed task. Replayed and later tasks that fail add to the same
                    // counter.
                    QuantidadeErros++;
                }

                //Realizamos a verificação de registro de falhas de replicação de forma separada pois existem casos em que o registro
                //da falha pode ser processado a partir de um status de erro tratado e outro não tratado.
                if (exceptionRegistro)
                {
                    // Runs outside the task's catch so that errors during failure handling are
                    // logged separately and rethrown.
                    try
                    {
                        //Caso a Sessão do Runtime já tenha sido fechada, repartimos para que os dados iniciais sejam definidos novamente.
                        if (Sessao == null)
                        {
                            // Rebuilds the session from the connection this call received and then
                            // reads it back from Sistema.Sessao.
                            Sistema.ConfigurarSessao(conexao);
                            Sessao = Sistema.Sessao;
                        }
                         
                        //Caso o registro em questão apenas deva pular a replicação atual, não marcamos nada para ter sido ocorrido
                        //pois apenas no momento que o registro deve ser reprocessado, deveremos vericar a inexistência da tarefa de
                        //exclusão para o registro.

                        //Nesses casos o registro em questão não é especificamente o registro que ocorreu o erro/falha, porém para tentar dar
                        //sequência na replicação, vamos processar apenas os registros acima do registro que ocorreu o erro e recomeçar o
                        //processamento a partir do registro que ocorreu o erro/falha de replicação.

                        //Instanciamos uma variável que irá conter todos os dados a partir do ID da falha para processar posteriormente
                        DataTable dadosReplicacaoPosFalha = null;

                        // Replays the tasks the rollback undid. After a commit failure the task
                        // blamed for it is left out.
                        // If tasks 101 to 105 succeeded and 106 failed, the filter is
                        // REPLICACAO_CFWIN_ID IN (101,102,103,104,105). The list never exceeds 19
                        // IDs, because a count of 20 forces a commit. The replayed tasks go
                        // through the skip checks again, but only against this smaller table.
                        if (recomecarLoteReplicacao)
                            idsReplicacaoSucesso.Remove(idUltimaReplicacao);

                        if (!idsReplicacaoSucesso.IsNullOrEmpty())
                        {
                            var dadosProcessarPosFalha = dadosReplicacao.Select(string.Format("REPLICACAO_CFWIN_ID IN ({0})", string.Join(",", idsReplicacaoSucesso)), 
                                "REPLICACAO_CFWIN_ID ASC");

                            // Clone copies only the schema, and ImportRow adds copies of the
                            // selected rows in ascending ID order.
                            dadosReplicacaoPosFalha = dadosReplicacao.Clone();
                            foreach (DataRow dr in dadosProcessarPosFalha)
                                dadosReplicacaoPosFalha.ImportRow(dr);

                            processarLoteReplicacao(conexao, dadosPF, dadosReplicacaoPosFalha, replicacaoStatus);
                        }

                        //Recuperação na falha de replicação que ocorreu. Caso a falha ainda não tenha sido tratada nenhuma vez a falha não terá registro.
                        var replicacaoFalha =
                            RenlaZa.Business.ReplicacaoFalha.RecuperarFalhaNaoResolvida(Sessao, SentidosReplicacao.RetaguardaParaCaixa, idUltimaReplicacao);
                        
                        // The first failure of a task creates a record. Its operation code is ATUA
                        // for Update, INCL for Insert and EXCL for Delete.
                        if (replicacaoFalha == null)
                        {
                            //Com o erro que ocorreu é preciso determinar o tipo de operação (Inclusão, Atualização ou Exclusão) em ordem para 
                            //determinar a descrição da tabela de Replicação Falha.
                            var operacaoReplicacao = tipoOperacao == TiposOperacaoReplicacao.Update ? "ATUA"
                                                    : tipoOperacao == TiposOperacaoReplicacao.Insert ? "INCL"
                                                    : "EXCL";

                            RenlaZa.Business.ReplicacaoFalha.RegistrarFalha(Sessao, SentidosReplicacao.RetaguardaParaCaixa, idUltimaReplicacao, tabela, idOriginal, operacaoReplicacao,
                                mensagemException);
                        }
                        else
                        {
                            //Caso a replicação de falha já tenha sido registrada verificamos se a mensagem de erro é diferente da atual; sendo diferente,
                            //a falha registrada é atualizada com a mensagem atual, truncada em no máximo 500 caracteres.
                            if (replicacaoFalha.MensagemErro.ToLower().Trim() != mensagemException.ToLower().Trim().SubstringEx(500))
                            {
                                // The comparison ignores case and surrounding spaces and uses at
                                // most 500 characters of the current message. An error while
                                // updating is logged and recorded but does not stop the handling.
                                try
                                {
                                    RenlaZa.Business.ReplicacaoFalha.AtualizarFalhaRegistrada(Sessao, replicacaoFalha, mensagemException.SubstringEx(500));
                                }
                                catch (Exception ex)
                                {
                                    var msgErro = "ERRO: " + Util.GetExceptionDetails(ex);
                                    Util.GerarLog(TiposLog.Replicacao, "Erro na atualização do registro de falha de replicação (R->C): " + msgErro
                                        + " - Motivo da falha na replicação: " + mensagemException);
                                    Sistema.RegistrarEvento(TipoRegistroEvento.Erro, string.Format("{0} ({1}) -> {2}", "REPLICACAO_FALHA",
                                        idUltimaReplicacao, msgErro));
                                }
                            }
                            //Se a falha não for de um tipo diferente porém do mesmo problema que ocorreu em outro momento, então processamos os registros
                            //a partir da quantidade de tentativas substituindo o registro ou substituindo também horário, caso configurado isso.
                            else
                            {
                                // The same error has repeated for this task, so Replicador decides
                                // what happens to the unresolved failure.
                                Replicador.VerificarDescarteFalhaNaoResolvida(replicacaoFalha);
                            }
                        }

                        //Previne que o registro sofra sucesso e não realiza a atualização de ID na segunda tentativa do mesmo registro
                        if (replicacaoStatus.UltimoIdReplicadoOrigemPF < idUltimaReplicacao)
                            Replicacao.AtualizarUltimoIdReplicado(Sessao, replicacaoStatus, SentidosReplicacao.RetaguardaParaCaixa, idUltimaReplicacao);

                        //Após ter salvado o erro na replicação da tarefa de replicação, vamos teoricamente recomeçar a replicação, porém devemos
                        //utilizar uma técnica diferente da replicação porque caso a replicação que gera o reinicio da tarefa seja mais que 100 vezes
                        //vai ir consumindo memória RAM e a replicação atual não cessa até a finalização do processamento da quantidade de replicação completa.

                        //Para recomeçar a replicação os passos necessários agora que a replicação trata o erro, é:
                        //1 - Recuperar a lista de IDs anteriores ao erro em questão, e realizar o processamento desses IDs normalmente, porque garantimos que
                        //    está processamento será efetuado com sucesso e sua replicação não falhará.

                        //2 - Após realizar o processamento, recomeçamos o laço de processamento só que com a nova lista de IDs, para que agora já
                        //    com a falha processada, o laço siga substituindo a variável com as novas tarefas
                        //    acima do ID que gerou erro.
                        DataRow[] dadosProcessarPosErro = dadosReplicacao.Select(string.Format("REPLICACAO_CFWIN_ID > {0}", idUltimaReplicacao), "REPLICACAO_CFWIN_ID ASC");
                        // By now the last replicated ID has been raised to the failed task's ID if
                        // it was lower, so the failed task is not processed again in this call
                        // chain. If task 106 fails in a queue of 101 to 130, tasks 107 to 130 are
                        // copied here in ascending order.
                        dadosReplicacaoPosFalha = dadosReplicacao.Clone();
                        foreach (DataRow dr in dadosProcessarPosErro)
                            dadosReplicacaoPosFalha.ImportRow(dr);

                        // The remaining tasks are processed by this loop from the copy's first row,
                        // with new batches and a new transaction, so a failure adds no recursion.
                        dadosReplicacao = dadosReplicacaoPosFalha;
                        totalRegistros = dadosReplicacao.Rows.Count;
                        idsReplicacaoSucesso.Clear();
                        i = -1;
                    }
                    catch (Exception ex)
                    {
                        // Logs the combined error, records an event and rethrows. In a replay
                        // call, the outer level's handler catches and wraps this again.
                        var msgErro = Util.GetExceptionDetails(ex);
                        var outputEx = "ERRO no tratamento de falha de replicação (R->C): " + msgErro + " - Erro original: " + mensagemException
                            + " - ID Replicação: " + idUltimaReplicacao.ToString();
                        Util.GerarLog(TiposLog.Replicacao, outputEx);
                        Sistema.RegistrarEvento(TipoRegistroEvento.Erro, string.Format("{0} ({1}) -> {2}", "FALHA NO TRATAMENTO DE ERRO DO REPLICADOR"
                            , idUltimaReplicacao
                            , outputEx));
                        throw new Exception(outputEx);
                    }
                }
            }
        }

        /// <summary>
        /// Trata algumas situações de replicação de tarefas antigas
        /// </summary>
        /// <param name="dadosPF"></param>
        /// <param name="tabela"></param>
        /// <param name="id"></param>
        /// <param name="registros"></param>
        /// <returns>true caso entre em um caso de toratamento especial</returns>
        private bool realizarTratamentoEspecialTarefasReplicacaoAntigas(DataSet dadosPF, string tabela, string id, ref DataRow[] registros)
        {
            // Returns false and leaves registros untouched for every case except the two table
            // formats handled below.
            bool tratamentoEspecial = false;

            if (tabela == "PERFIL_IBPT")
            {
                // Applies only when the key differs from Util.ObterApenasNumeros(key). The rows
                // are then looked up by the VERSAO column instead of the first column.
                if (id != Util.ObterApenasNumeros(id))
                {
                    //esta tarefa 'antiga' deve ser processada baseada na coluna VERSAO (que inclusive recebeu o ID errado)
                    registros = dadosPF.Tables[tabela].Select("VERSAO=" + Util.Quoted(id));
                    tratamentoEspecial = true;
                }
            }
            else if (tabela == "ALIQUOTAS_IBPT")
            {
                if (id.Contains("|"))
                {
                    var itensId = id.Split('|');

                    // A four-part key a|b|c|d becomes UF=Quoted(a) AND TIPO=b AND CODIGO=c AND
                    // EX=d. Only the first part is passed through Util.Quoted.
                    if (itensId.Length == 4) //id = "UF|Tipo|Codigo|EX"
                    {
                        registros = dadosPF.Tables[tabela].Select(string.Format("UF={0} AND TIPO={1} AND CODIGO={2} AND EX={3}",
                                                    Util.Quoted(itensId[0]), itensId[1], itensId[2], itensId[3]));
                        tratamentoEspecial = true;
                    }
                }
            }

            return tratamentoEspecial;
        }

        /// <summary>
        /// Método para replicar os registros diretamente no arquivo TXT
        /// </summary>
        /// <param name="tipo"></param>
        /// <param name="id"></param>
        /// <param name="registro"></param>
        /// <param name="caminhoDoArquivo"></param>
        /// <param name="tabela"></param>
        private static void replicarNoArquivoTXT(TiposOperacaoReplicacao tipo, string id, DataRow registro, string caminhoDoArquivo, string tabela)
        {
            #region Cria um arquivo TXT em branco caso não exista
            /*  Criamos o arquivo TXT caso ele não exista para evitar erros de ser criado originalmente pelo C# quando não existe
                Assim, caso o arquivo TXT não exista, será criado um arquivo em branco comum pelo C# */
            if (!System.IO.File.Exists(System.IO.Path.Combine(caminhoDoArquivo, tabela + ".txt")))
            {
                // Opening a StreamWriter in append mode creates an empty file when none exists. It
                // is flushed and closed at once, so nothing is written.
                System.IO.StreamWriter arquivoTXT = new System.IO.StreamWriter(System.IO.Path.Combine(caminhoDoArquivo, tabela + ".txt"), true);
                arquivoTXT.Flush();
                arquivoTXT.Close();
            }
            #endregion Cria um arquivo TXT em branco caso não exista

            #region Recupera o conteúdo atual da tabela da replicação via TXT
            // Recuperar todo o conteúdo do arquivo
            List<string> listaRetorno = Replicacao.ObterListStringDoArquivoTXT(tabela, caminhoDoArquivo);
            #endregion

            #region Cria um arquivo TXT em branco caso não exista para a exclusão
            /*  Criamos o arquivo TXT caso ele não exista para evitar erros de ser criado originalmente pelo C# quando não existe
                Assim, caso o arquivo TXT não exista, será criado um arquivo em branco comum pelo C# */
            if (!System.IO.File.Exists(System.IO.Path.Combine(caminhoDoArquivo, "EXCLUSAO.txt")))
            {
                System.IO.StreamWriter arquivoTXT = new System.IO.StreamWriter(System.IO.Path.Combine(caminhoDoArquivo, "EXCLUSAO_TEMP.txt"), true);
                arquivoTXT.Flush();
                arquivoTXT.Close();
            }
            #endregion Cria um arquivo TXT em branco caso não exista

            #region Recupera os dados da exclusão
            // Recuperar todo o conteúdo do arquivo de exclusão
            List<string> listaExclusaoArquivo = Replicacao.ObterListStringDoArquivoTXT("EXCLUSAO", caminhoDoArquivo);
            #endregion

            // Realiza a replicação via TXT
            Replicacao.ReplicarRegistroParaArquivoTXT(registro, caminhoDoArquivo, tipo, id, listaRetorno, tabela, listaExclusaoArquivo);
        }

        /// <summary>
        /// Verifica se existe alguma tarefa de deleção na fila de replicação para o registro em questão
        /// </summary>
        /// <param name="nomeTabelaPFWin"></param>
        /// <param name="chavePrimaria"></param>
        /// <param name="idTarefaReplicacao"></param>
        /// <returns>true se existir alguma tarefa de exclusão para o referido registro</returns>
        private bool verificarExistenciaTarefaDelecaoItemFilaReplicacao(string nomeTabelaPFWin, string chavePrimaria, int idTarefaReplicacao)
        {
            // A task that already has an unresolved failure returns false without any lookup. A
            // retried task whose source row is still missing is therefore thrown as a failure
            // again rather than skipped.
            var falhaReplicacaoEspecifica = RenlaZa.Business.ReplicacaoFalha.RecuperarFalhaNaoResolvida(this.Sessao, SentidosReplicacao.RetaguardaParaCaixa, idTarefaReplicacao);
            bool existeTarefaDelecao = false;

            //Verificamos para ver se a tarefa de replicação em questão não tem algum erro. Se tiver, ela está na fila de replicação e não foi
            //descartada por ter chego no limite de tentativas. Assim vamos iterar com todas as tarefas para verificar qual que corresponde
            //a tarefa de exclusão, e caso encontre marcar o status como existente.
            if (falhaReplicacaoEspecifica == null)
            {
                try
                {
                    //Verificar se a consulta ainda não foi realizada. Caso já tenha sido realizada, não devemos refazer a consulta novamente.
                    if (Replicador.TarefasReplicacaoDelecaoPendentes == null)
                    {
                        // The result is cached on Replicador only when it has at least one row. It
                        // lists the deletions with IDs above the task that first triggered the
                        // query, and later calls reuse that list as it is. An empty result is not
                        // cached, so the query is repeated.
                        var resultadoTarefas = Replicador.ComunicacaoRetaguarda.ObterDados(
                            string.Format("SELECT r.tabela, r.chave_primaria FROM replicacao_cfwin r WHERE r.replicacao_cfwin_id > {0} AND r.operacao = 'D'",
                            idTarefaReplicacao, chavePrimaria, nomeTabelaPFWin));

                        if (resultadoTarefas != null 
                            && !resultadoTarefas.IsEmpty() 
                            && !resultadoTarefas.Tables.IsNullOrEmpty() 
                            && !resultadoTarefas.Tables[0].Rows.IsNullOrEmpty())
                        {
                            Replicador.TarefasReplicacaoDelecaoPendentes = resultadoTarefas.Tables[0];
                        }
                    }
                    
                    if(Replicador.TarefasReplicacaoDelecaoPendentes != null && !Replicador.TarefasReplicacaoDelecaoPendentes.Rows.IsNullOrEmpty())
                    {
                        foreach (DataRow r in Replicador.TarefasReplicacaoDelecaoPendentes.Rows)
                        {
                            // The table name is compared without regard to case, while the key
                            // must match exactly.
                            if (r.Field<string>(0).ToUpper() == nomeTabelaPFWin.ToUpper()
                                && r.Field<string>(1) == chavePrimaria)
                            {
                                existeTarefaDelecao = true;
                                break;
                            }
                        }
                    }
                }
                catch(Exception ex)
                {
                    // A query error is only logged, and the method returns false, which makes the
                    // caller treat the missing row as a failure.
                    Util.GerarLog(TiposLog.Replicacao, "ERRO consultando existência de tarefas de deleção na fila de replicação: " + Util.GetExceptionDetails(ex));
                }
            }

            return existeTarefaDelecao;
        }

        /// <summary>
        /// Método para efetivar um lote de replicação, resolvendo as falhas das tarefas que tiveram sucesso e atualizando o último ID replicado.
        /// </summary>
        /// <param name="transaction"></param>
        /// <param name="replicacaoStatus"></param>
        /// <param name="ultimoIdReplicado"></param>
        /// <param name="idsReplicacaoSucesso"></param>
        private void efetivarLoteReplicacao(NHibernate.ITransaction transaction, ReplicacaoStatus replicacaoStatus, int ultimoIdReplicado, List<int> idsReplicacaoSucesso)
        {
            //Identificamos os registros que tiveram sucesso e que já haviam sido processados anteriormente (ID até o último ID replicado),
            //pois somente esses podem ter falhas registradas a serem dadas como resolvidas.
            var idsReplicacaoComFalhaResolvida = this.obterIdsReplicacoesFalhaResolvida(idsReplicacaoSucesso, replicacaoStatus.UltimoIdReplicadoOrigemPF);
            // The steps run in a fixed order: resolve earlier failures, update the status, update
            // the data-change control, flush, then commit. If last replicated is 100 and the
            // successes are 95, 101 and 102, only 95 is checked for open failures, because tasks
            // above 100 have never run before.
            bool atualizarStatus = false;

            // When no success is at or below the last replicated ID, the failure table is not
            // queried.
            if (!idsReplicacaoComFalhaResolvida.IsNullOrEmpty())
            {
                //Query para resolução com sucesso do registro sem erro que falhou anteriormente e marcar o mesmo como resolvido.
                var listaFallhasResolvidas = RenlaZa.Business.ReplicacaoFalha.RecuperarFalhasNaoResolvidas(this.Sessao, SentidosReplicacao.RetaguardaParaCaixa, idsReplicacaoComFalhaResolvida);

                int idUltimaFalhaResolvida = 0;
                // Each open failure found for these task IDs is marked resolved with the current
                // time.
                foreach (var falhaEmAberto in listaFallhasResolvidas)
                {
                    //Atualiza as descrições para que a falha seja dada como resolvida
                    falhaEmAberto.Resolvida = true;
                    falhaEmAberto.DataHoraResolucao = DateTime.Now;

                    //Atualiza no banco de dados a falha atual resolvida ou falha registrada pelas tarefas de replicação que tiveram sucesso após o registro na tabela REPLICACAO_FALHA
                    this.Sessao.Update(falhaEmAberto);
                    // Records the ID of the last failure in the order they were enumerated, which
                    // is not necessarily the highest.
                    idUltimaFalhaResolvida = falhaEmAberto.Id;
                }

                //De certa forma não há necessidade de preserver o maior ID mas é feito somente para registro.
                if (idUltimaFalhaResolvida > 0)
                {
                    //Atualiza o registro para salvar o ID da última falha resolvida no banco de dados para atualização posterior
                    replicacaoStatus.IdUltimaFalhaResolvida = idUltimaFalhaResolvida;

                    atualizarStatus = true;
                }
            }

            //Caso o maior ID da replicação seja maior que o último ID replicado, atualizamos a tabela REPLICACAO_STATUS com o mesmo
            if (replicacaoStatus.UltimoIdReplicadoOrigemPF < ultimoIdReplicado)
            {
                //Atualiza no objeto de status da replicação o último ID processado pela rotina de replicação
                replicacaoStatus.UltimoIdReplicadoOrigemPF = ultimoIdReplicado;

                // The ID only moves forward. With a status of 120 and a batch ending at 110, the
                // stored value stays 120.
                atualizarStatus = true;
            }

            //Atualiza no banco de dados a tabela de status da replicação
            if (atualizarStatus)
                this.Sessao.Update(replicacaoStatus);

            //Antes de efetivar a transação, verifica se há controle alteração de dados pendente dde atualização
            //e atualiza porque quando efetiva/comita o NH chama o evento OnBeforeTransactionCompletion 
            //e como esse evento só dispara um vez ele precisa estar aqui pra não deixar o campo IND_ULTIMA_ALTERACAO sem ser atualizado
            Fiscal.AtualizarControleAlteracaoDados(this.Sessao);

            //Efetiva/grava as alterações no banco de dados
            this.Sessao.Flush();

            // The task changes, the resolved failures and the new last replicated ID are committed
            // together, so the stored ID never points past work that was not saved.
            transaction.Commit();

            // Logged only when extra logging is enabled.
            if (Sistema.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Replicacao,
                    string.Format("Efetivou lote de replicação (R->C)"));
        }

        /// <summary>
        /// Método para obtenção da lista de IDs contendo as revisões que efetivaram a replicação com sucesso. Foi criado um método separado para inspeção
        /// do mesmo e refatoração.
        /// </summary>
        /// <param name="idsReplicacaoSucesso"></param>
        /// <param name="ultimoIdProcessado"></param>
        /// <returns></returns>
        private List<int> obterIdsReplicacoesFalhaResolvida(List<int> idsReplicacaoSucesso, int ultimoIdProcessado)
        {
            // Keeps the IDs that are at or below the last ID replicated before this batch. For the
            // successes 95, 101 and 102 with a last ID of 100, it returns only 95.
            return idsReplicacaoSucesso.Where(id => id <= ultimoIdProcessado).ToList();
        }

        /// <summary>
        /// Descarta falhas na replicação referente a uma falha no item deletado
        /// </summary>
        /// <param name="nomeTabela"></param>
        /// <param name="chavePrimaria"></param>
        /// <param name="idTarefaReplicacaoExclusao"></param>
        private void descartarFalhasReplicacaoReferenteItemDeletado(string nomeTabela, string chavePrimaria, int idTarefaReplicacaoExclusao)
        {
            // Loads every unresolved failure for this table and key in this direction, whichever
            // task produced it.
            var replicacoesFalhaEmAberto = RenlaZa.Business.ReplicacaoFalha.RecuperarFalhasNaoResolvidasItemEspecifico(Sessao, SentidosReplicacao.RetaguardaParaCaixa, nomeTabela, chavePrimaria);

            foreach (var f in replicacoesFalhaEmAberto)
            {
                //Descarta a falha de replicação que se refere ao item que agora foi deletado
                if (f.IdTarefaReplicacao != idTarefaReplicacaoExclusao)
                {
                    // Failures of earlier tasks on the deleted item are closed, for example a
                    // failed Insert 48 and Update 50 when Delete 60 runs. The delete task's own
                    // failure stays open. The changes are saved only when the batch commits.
                    f.Resolvida = true;
                    f.DataHoraResolucao = DateTime.Now;
                    Sessao.Update(f);
                }
            }
        }

        /// <summary>
        /// Processa o registro modificado no PFWin na entidade correspondente no CaixaPDV, gravando no banco correspondente.
        /// </summary>
        /// <param name="dadosPF">Linha da tabela original do PFWin contendo os dados do registro replicado.</param>
        /// <param name="nomeTabela">Nome da tabela original do registro replicado (no PFWin).</param>
        /// <param name="id">ID da replicação e não da entidade do registro na tabela. (ex.: Usualmente a chave primária).</param>
        /// <param name="tipo">Tipo de operação replicada (Insert, Update ou Delete)</param>
        public void Processar(DataRow dadosPF, string nomeTabela, string id, TiposOperacaoReplicacao tipo)
        {
            // The key is passed by ref to the row processing. Because id is this method's own
            // parameter, any change the callee makes to the key is not seen by the caller.
            Processar(dadosPF, nomeTabela, ref id, tipo);
        }
    }
}
