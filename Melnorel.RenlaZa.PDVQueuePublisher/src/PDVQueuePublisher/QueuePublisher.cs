/*
 * Publishes store data to a RabbitMQ queue from an endless background loop. Inicializar opens the
 * database, waiting up to three attempts, then blocks in verificarConclusaoCargaInicialPFWin until
 * a replication status row allows work, and then calls publicar; after any return or exception it
 * closes the connection, waits 30 minutes and starts over. publicar loads the store's CNPJ, UF and
 * network name into fields that every message builder reads. It then restores or creates the
 * single ReplicacaoStatusDataLake row (Id 1) and loops, filling batches of up to 30 messages from
 * initial loads, the replication task table, historic sales and daily stock. Each record goes
 * through enfileirarEnvioObjeto, which picks a builder by object name and publishes the result as
 * encrypted JSON. After every record handled, the cursor in ReplicacaoStatusDataLake is saved, so
 * a restart resumes where the last save left off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.DAO;
using Melnorel.RenlaZa.Data.DataLake_Json_Classes;
using Melnorel.RenlaZa.Data;
using System.Threading;
using RabbitMQ.Client;
using System.Text;
using Melnorel.RenlaZa.Business;
using System.Data;
using Melnorel.RenlaZa.Data.Enum;
using System.Configuration;
using System.Diagnostics;
using Cliente = Melnorel.RenlaZa.Data.Cliente;
using Empresa = Melnorel.RenlaZa.Data.Empresa;
using Estado = Melnorel.RenlaZa.Data.Estado;
using Funcionario = Melnorel.RenlaZa.Data.Funcionario;
using NFCe = Melnorel.RenlaZa.Data.NFCe;
using Produto = Melnorel.RenlaZa.Data.Produto;
using TarefaReplicacao = Melnorel.RenlaZa.Data.TarefaReplicacao;
using Venda = Melnorel.RenlaZa.Data.Venda;
using ConexaoBancoDados = Melnorel.RenlaZa.DAO.ConexaoBancoDados;
using Beltaro.PostoFacil.Servicos;

namespace Melnorel.RenlaZa.PDVQueuePublisher
{
    /// <summary>
    /// Message builders read the company fields filled by publicar, so they give complete payloads
    /// only after publicar has passed its company and certificate checks; none of the fields is
    /// guarded by a lock.
    /// </summary>
    public class QueuePublisher
    {
        /// <summary>
        /// Written into the domain field of every product, stock, customer, staff, store and
        /// sold-item payload.
        /// </summary>
        private string domain = "postofacil";

        /// <summary>
        /// Digits of the company CNPJ, left-padded with zeros to 14, e.g. "1234567000190" becomes
        /// "01234567000190"; it is matched against certificate entries and sent as storeCnpj and
        /// CNPJEmpresa.
        /// </summary>
        private string cnpjEmpresa;
        /// <summary>
        /// Two-letter UF of the company, already checked for length 2 in publicar;
        /// obterCodigoIBGE_UF turns it into the leading code of fiscal coupon document ids.
        /// </summary>
        private string ufEmpresa;
        /// <summary>
        /// Network name taken from the certificate's Matriz entry with " - MATRIZ" removed, or the
        /// company's own name when that is blank; sent as storeBrand, brand and NomeEmpresaOuRede.
        /// </summary>
        private string nomeEmpresaOuRede;
        /// <summary>
        /// Filled on the first call to obterCodigoIBGE_UF and reused afterwards.
        /// </summary>
        private List<Estado> estados = null;
        /// <summary>
        /// CRM code of the Matriz entry in the certificate; left at 0 when there is none and then
        /// replaced by the Empresa Id, which keeps the store payload from carrying a company block.
        /// </summary>
        private long codigoMatriz;
        /// <summary>
        /// CRM code of the certificate entry whose registration number equals cnpjEmpresa; stays 0
        /// when no entry matches, and then store.id is left out of the payload.
        /// </summary>
        private long codigoEmpresaLocal;

        /// <summary>
        /// Never returns. The argument arrives as object and is cast directly, so anything other
        /// than a ConexaoBancoDados throws before the loop starts.
        /// </summary>
        public void Inicializar(object objConexao)
        {
            ConexaoBancoDados conexao = (ConexaoBancoDados)objConexao;
            string apelidoBanco = conexao.Apelido;
            // A connection without an alias gets one built from the thread id, such as
            // "BD_Thread_7", so the log lines and monitored database name can still tell threads
            // apart.
            if (apelidoBanco == null)
                apelidoBanco = "BD_Thread_" + Thread.CurrentThread.ManagedThreadId.ToString();
            Util.AtribuirApelidoBDMonitoradoQueuePublisher(apelidoBanco);

            Util.GerarLog(TiposLog.Servico_QueuePublisher, "Inicializando - " + string.Format("Versao de {0}", Parametros.ModoDesenvolvimento ? "testes" : "produção"));

            // Both static DBManager switches are set once, before the first AbrirConexao call
            // below, so every connection this loop opens is created under them.
            DBManager.UsarControleSessaoThreadSafe = true;
            DBManager.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread = true;

            while (true)
            {
                try
                {
                    bool erroAbrirBD;
                    // Counts attempts across the do-while; each pass clears erroAbrirBD, so the
                    // loop repeats only when the catch below asks for a retry.
                    int qtdTentativasAbrirBD = 0;
                    do
                    {
                        qtdTentativasAbrirBD++;
                        erroAbrirBD = false;
                        try
                        {
                            Util.GerarLog(TiposLog.Servico_QueuePublisher, "Abrindo conexão com o banco de dados - tentativa " + qtdTentativasAbrirBD);
                            DBManager.AbrirConexao(conexao, Parametros.GerarLogsAdicionais);

                            // Success is logged only when the connection is seen open; any call
                            // that ends without an exception ends the retry loop either way.
                            if (conexao != null && conexao.DbConnection != null && conexao.DbConnection.State == ConnectionState.Open)
                                Util.GerarLog(TiposLog.Servico_QueuePublisher, "Abriu conexão com o banco de dados");
                        }
                        catch (Exception exceptionAbrirBD)
                        {
                            Util.GerarLog(TiposLog.Servico_QueuePublisher, "Erro na conexão com o BD: " + Util.GetExceptionDetails(exceptionAbrirBD) + " - tentativa " + qtdTentativasAbrirBD);
                            // Attempts 1 and 2 wait and retry; the third failure throws, which
                            // leaves the retry loop and reaches the outer catch, so the whole pass
                            // is dropped and the 30-minute pause follows.
                            if (qtdTentativasAbrirBD < 3)
                            {
                                Comum.AguardarSemTravarSistema(0, 6);
                                erroAbrirBD = true;
                            }
                            else
                                throw new Exception("Não conseguiu abrir o BD");
                        }
                    } while (erroAbrirBD);

                    // Must run before publicar: it blocks, polling every 2 minutes, until the
                    // status row allows work, so no message is built from a database that is still
                    // being loaded.
                    verificarConclusaoCargaInicialPFWin();

                    publicar();
                }
                catch (Exception ex)
                {
                    // Every exception from opening, waiting or publishing ends here and is only
                    // logged; nothing is rethrown, so the outer while keeps the service alive.
                    Util.GerarLog(TiposLog.Servico_QueuePublisher, "ERRO geral na execução do serviço: " + Util.GetExceptionDetails(ex) + "\r\nStackTrace: " + (ex.StackTrace ?? "NULL"));
                }

                // publicar returns normally only when company or certificate data is invalid, so
                // reaching this line means either that case or an exception; both close the
                // connection before waiting.
                DBManager.FecharConexao(conexao);

                // Restart delay in minutes; the surrounding log messages show that the first
                // argument of AguardarSemTravarSistema counts minutes.
                int minutosReiniciar = 30;
                Util.GerarLog(TiposLog.Servico_QueuePublisher, string.Format("Vai aguardar {0} minutos e tentar reiniciar o processo", minutosReiniciar));
                Comum.AguardarSemTravarSistema(minutosReiniciar);
                Util.GerarLog(TiposLog.Servico_QueuePublisher, "Tentando reiniciar o processo");
            }
        }

        /// <summary>
        /// Reads ReplicacaoStatus with Id 1 and treats work as allowed only when the row exists and
        /// its Status is not "2"; a missing row counts as not finished, so the loop also waits when
        /// the table is empty.
        /// </summary>
        private void verificarConclusaoCargaInicialPFWin()
        {
            bool cargaInicialPFWinConcluida = false;
            do
            {
                ReplicacaoStatus objRelicacaoStatus = DAO.DAO.RecuperarUnico<ReplicacaoStatus>(1);
                cargaInicialPFWinConcluida = objRelicacaoStatus != null && objRelicacaoStatus.Status != "2";
                DAO.DAO.Expulsar(objRelicacaoStatus);

                // Waits 2 minutes between checks, so a load that never finishes keeps this thread
                // here indefinitely without reaching publicar.
                if (!cargaInicialPFWinConcluida)
                {
                    Util.GerarLog(TiposLog.Servico_QueuePublisher, "Não pode iniciar a análise dos dados pois a carga inicial de dados (do PFWin para o CFWin) não foi concluída. Vai aguardar 2 minutos e verificar novamente.");
                    Comum.AguardarSemTravarSistema(2);
                }
            }
            while (!cargaInicialPFWinConcluida);

            Util.GerarLog(TiposLog.Servico_QueuePublisher, "A carga inicial de dados (do PFWin para o CFWin) está concluída.");
        }


        /// <summary>
        /// Once the publishing loop starts this method never returns; it leaves early only on
        /// invalid company or missing certificate data, and every exception propagates to
        /// Inicializar.
        /// </summary>
        private void publicar()
        {
            Util.GerarLog(TiposLog.Servico_QueuePublisher, "Publicar - BD: " + DBManager.Conexao.Apelido);

            // The same name is declared durable below and used as routing key on the default
            // exchange, which delivers straight to the queue with that name.
            var queueName = "beltaroDL";
            // Upper bound for WaitForConfirms at the end of each pass.
            TimeSpan pendingMessageTimeout = new TimeSpan(0, 0, 60); // Aguarda até 60 segundos

            // Uses the Empresa with the highest Id; it must have a valid CNPJ and a two-character
            // UF, otherwise the method returns and Inicializar retries after 30 minutes.
            Empresa objEmpresa = DAO.DAO.RecuperarUnico<Empresa>(DAO.DAO.ObterMaiorIdExistenteTabela<Empresa>());
            if (objEmpresa == null || objEmpresa.Id <= 0 || Util.IsNullOrTrimEmpty(objEmpresa.CNPJ) || !Util.CNPJValido(objEmpresa.CNPJ) || Util.IsNullOrTrimEmpty(objEmpresa.UF) || objEmpresa.UF.Trim().Length != 2)
            {
                Util.GerarLog(TiposLog.Servico_QueuePublisher, "Empresa não encontrada ou CNPJ inválido ou UF inválida!");
                return;
            }

            // Normalised once here because the certificate match below and all payloads compare or
            // send this 14-digit form.
            cnpjEmpresa = Util.ObterApenasNumeros(objEmpresa.CNPJ).PadLeft(14, '0');
            ufEmpresa = objEmpresa.UF;

            Util.GerarLog(TiposLog.Servico_QueuePublisher, string.Format("Empresa Id: {0}, CNPJ: {1}, Razao Social: {2}", objEmpresa.Id, objEmpresa.CNPJ, objEmpresa.RazaoSocialOuNomeFantasia));
            
            // The certificate with the highest Id supplies the company list; without it nothing is
            // published and the method returns.
            Certificado certificado = DAO.DAO.RecuperarUnico<Certificado>(DAO.DAO.ObterMaiorIdExistenteTabela<Certificado>());
            if (certificado == null || Util.IsNullOrTrimEmpty(certificado.CertificadoEmpresa))
            {
                Util.GerarLog(TiposLog.Servico_QueuePublisher, "Certificado não encontrado no banco de dados!");
                return;
            }

            Registro registroCert = new Registro();
            registroCert.CarregarListaEmpresasCertificado(certificado.CertificadoEmpresa);

            // With an empty company list, codigoMatriz and codigoEmpresaLocal keep whatever value
            // they already held, and the fallbacks below fill the network data from the Empresa
            // row.
            if (!Util.IsNullOrEmpty(registroCert.Empresas))
            {
                var empresaMatriz = registroCert.Empresas.FirstOrDefault(x => x.Tipo == TiposEmpresa.MATRIZ);
                if (empresaMatriz != null)
                {
                    codigoMatriz = empresaMatriz.CodigoCRM;
                    nomeEmpresaOuRede = empresaMatriz.NomeFantasiaOuRazaoSocial;
                    // The suffix test and the replacement both work on the upper-cased name, so
                    // "Rede Sol - Matriz" becomes "REDE SOL"; names without the suffix keep their
                    // original case.
                    if (!Util.IsNullOrTrimEmpty(nomeEmpresaOuRede) && nomeEmpresaOuRede.ToUpper().EndsWith(" - MATRIZ"))
                        nomeEmpresaOuRede = nomeEmpresaOuRede.ToUpper().Replace(" - MATRIZ", string.Empty);
                }

                // Registration numbers are normalised the same way as cnpjEmpresa, digits only and
                // padded to 14, before comparing, so formatting differences do not prevent a
                // match.
                var empresaPosto = registroCert.Empresas.FirstOrDefault(x => Util.ObterApenasNumeros(x.NumeroSerieRegistro).PadLeft(14, '0') == cnpjEmpresa);
                if (empresaPosto != null)
                    codigoEmpresaLocal = empresaPosto.CodigoCRM;
            }

            // Fallback that makes codigoMatriz equal to the Empresa Id, which
            // obterDadosEmpresaParaDataLake reads as "no separate company" and omits the company
            // block.
            if (codigoMatriz == 0)
                codigoMatriz = objEmpresa.Id;

            if (Util.IsNullOrTrimEmpty(nomeEmpresaOuRede))
                nomeEmpresaOuRede = objEmpresa.NomeFantasiaOuRazaoSocial;

            // The progress row always has Id 1; when it is missing, resetarReplicacao creates and
            // saves a fresh one before any batch runs, so replicacaoStatus is never null inside
            // the loop.
            ReplicacaoStatusDataLake replicacaoStatus = DAO.DAO.RecuperarUnico<ReplicacaoStatusDataLake>(1);

            if (replicacaoStatus == null)
            {
                resetarReplicacao(ref replicacaoStatus);
            }

            // maxTarefas is the batch budget per pass and the task page size; maxQtdTarefasFila is
            // the queue depth at which publishing pauses.
            int maxTarefas = 30;
            long maxQtdTarefasFila = 5000;

            // Built once; the outer while opens a new connection and channel each time the inner
            // loop breaks because the queue is full, and a connection failure propagates to
            // Inicializar.
            ConnectionFactory factory = configurarConexaoFila();
            while (true)
            {
                // Blocks until the CRM allows sending and may replace replicacaoStatus through its
                // ref parameter when the CRM asks for a reset.
                consultarAtivacaoEnvioDados(cnpjEmpresa, ref replicacaoStatus);

                // Starting point for the 24-hour recheck of activation inside the inner loop.
                var dataHoraConsultaAtivacaoEnvioDados = DateTime.Now;
                using (var conn = factory.CreateConnection())
                {
                    using (var channel = conn.CreateModel())
                    {
                        // Declared durable and non-exclusive on every reconnect; declaring with
                        // the same arguments again leaves an existing queue as it is.
                        channel.QueueDeclare(queue: queueName, durable: true, exclusive: false, autoDelete: false, arguments: null);

                        // Puts the channel in publisher-confirm mode, which WaitForConfirms at the
                        // end of the pass needs; Persistent asks the broker to store the messages
                        // on disk in the durable queue.
                        channel.ConfirmSelect();
                        var properties = channel.CreateBasicProperties();
                        properties.Persistent = true;

                        while (true)
                        {
                            // Rechecks activation when more than 24 hours have passed, or when the
                            // difference is negative because the clock moved back.
                            var totalHoraDiferenca = DateTime.Now.Subtract(dataHoraConsultaAtivacaoEnvioDados).TotalHours;
                            if (totalHoraDiferenca < 0 || totalHoraDiferenca > 24)
                            {
                                consultarAtivacaoEnvioDados(cnpjEmpresa, ref replicacaoStatus);
                                dataHoraConsultaAtivacaoEnvioDados = DateTime.Now;
                            }

                            // Broker-side depth of the queue, read once per pass before any
                            // publishing.
                            var qtdMsg = channel.MessageCount(queue: queueName);
                            Util.GerarLog(TiposLog.Servico_QueuePublisher, "Qtd tarefas na fila: " + qtdMsg, true);

                            // At 5000 or more waiting messages it tries to start the consumer
                            // service, waits 5 minutes and breaks, which disposes the channel and
                            // connection; the outer loop then rechecks activation and reconnects.
                            if (qtdMsg >= maxQtdTarefasFila)
                            {
                                Util.GerarLog(TiposLog.Servico_QueuePublisher, string.Format("A fila atingiu a qtd máxima de tarefas ({0}). Qtd atual: {1}. Não vai mais colocar tarefas na fila até que ela diminua. Vai verificar se o serviço Consumer está rodando.", maxQtdTarefasFila, qtdMsg));
                                verificarExecucaoServicoConsumer();

                                Util.GerarLog(TiposLog.Servico_QueuePublisher, "Vai aguardar 5 minutos para verificar novamente a qtd de tarefas na fila");
                                Comum.AguardarSemTravarSistema(5);
                                break;
                            }

                            // One budget shared by all stages in a fixed order: company, staff,
                            // customers, products, task table, historic sales, daily stock. Each
                            // published message takes one slot, and a stage runs only while slots
                            // remain, e.g. if staff uses all 30, nothing else runs this pass.
                            int qtdEspacosRestantesLoteTarefas = maxTarefas;

                            // The company record goes out once; the flag becomes true only after a
                            // message was actually published.
                            if (qtdEspacosRestantesLoteTarefas > 0 && !replicacaoStatus.CargaInicialEmpresaConcluida)
                            {
                                enviarCargaInicialEmpresa(queueName, channel, properties, ref replicacaoStatus, ref qtdEspacosRestantesLoteTarefas);

                                if (Parametros.GerarLogsAdicionais)
                                    Util.GerarLog(TiposLog.Servico_QueuePublisher, "Enviando carga inicial de dados da empresa. Concluído: " + (replicacaoStatus.CargaInicialEmpresaConcluida ? "SIM" : "NÃO"));
                            }

                            if (qtdEspacosRestantesLoteTarefas > 0 && !replicacaoStatus.CargaInicialFuncionariosConcluida)
                            {
                                int qtdEspacosPrevia = qtdEspacosRestantesLoteTarefas;
                                enviarCargaInicialFuncionarios(queueName, channel, properties, ref replicacaoStatus, ref qtdEspacosRestantesLoteTarefas);

                                if (Parametros.GerarLogsAdicionais)
                                    Util.GerarLog(TiposLog.Servico_QueuePublisher, string.Format("Enviando carga inicial de funcionários. Qtd enviada neste lote: {0}. Concluído: {1}", qtdEspacosPrevia - qtdEspacosRestantesLoteTarefas, replicacaoStatus.CargaInicialFuncionariosConcluida ? "SIM" : "NÃO"));
                            }

                            if (qtdEspacosRestantesLoteTarefas > 0 && !replicacaoStatus.CargaInicialClientesConcluida)
                            {
                                int qtdEspacosPrevia = qtdEspacosRestantesLoteTarefas;
                                enviarCargaInicialClientes(queueName, channel, properties, ref replicacaoStatus, ref qtdEspacosRestantesLoteTarefas);

                                if (Parametros.GerarLogsAdicionais)
                                    Util.GerarLog(TiposLog.Servico_QueuePublisher, string.Format("Enviando carga inicial de clientes. Qtd enviada neste lote: {0}. Concluído: {1}", qtdEspacosPrevia - qtdEspacosRestantesLoteTarefas, replicacaoStatus.CargaInicialClientesConcluida ? "SIM" : "NÃO"));
                            }

                            if (qtdEspacosRestantesLoteTarefas > 0 && !replicacaoStatus.CargaInicialProdutosConcluida)
                            {
                                int qtdEspacosPrevia = qtdEspacosRestantesLoteTarefas;
                                enviarCargaInicialProdutos(queueName, channel, properties, ref replicacaoStatus, ref qtdEspacosRestantesLoteTarefas);

                                if (Parametros.GerarLogsAdicionais)
                                    Util.GerarLog(TiposLog.Servico_QueuePublisher, string.Format("Enviando carga inicial de produtos. Qtd enviada neste lote: {0}. Concluído: {1}", qtdEspacosPrevia - qtdEspacosRestantesLoteTarefas, replicacaoStatus.CargaInicialProdutosConcluida ? "SIM" : "NÃO"));
                            }

                            // The task page size is maxTarefas, not the slots left, so this stage
                            // can publish up to 30 messages even when fewer remain; the later
                            // stages then see zero or less and are skipped for this pass.
                            if (qtdEspacosRestantesLoteTarefas > 0)
                            {
                                if (Parametros.GerarLogsAdicionais)
                                    Util.GerarLog(TiposLog.Servico_QueuePublisher, "Buscando tarefas de replicação - BD: " + DBManager.Conexao.Apelido);

                                // Asks for tasks ordered by Id starting after the last replicated
                                // task, at most maxTarefas of them.
                                IList<TarefaReplicacao> tarefas = DAO.DAO.RecuperarLista<TarefaReplicacao>("Id", null, replicacaoStatus.UltimoIdReplicadoFilaComumCaixa + 1, maxTarefas);

                                if (Parametros.GerarLogsAdicionais)
                                    Util.GerarLog(TiposLog.Servico_QueuePublisher, string.Format("Encontrou {0} tarefas", Util.IsNullOrEmpty(tarefas) ? 0 : tarefas.Count));

                                if (!Util.IsNullOrEmpty(tarefas))
                                {
                                    foreach (TarefaReplicacao tarefa in tarefas)
                                    {
                                        // Tasks with operation "D" publish nothing, but they still
                                        // reach the cursor update below, so they are consumed and
                                        // never looked at again.
                                        if (tarefa.Operacao != "D")
                                        {
                                            // Any Tabela value not handled in
                                            // enfileirarEnvioObjeto yields false there, so such
                                            // tasks consume no slot but still advance the cursor.
                                            if (Parametros.GerarLogsAdicionais)
                                                Util.GerarLog(TiposLog.Servico_QueuePublisher, string.Format("Processando tarefa Id: {0}, Tabela: {1}, Chave primária: {2}", tarefa.Id, tarefa.Tabela, tarefa.ChavePrimaria));

                                            //verificando se já tem uma tarefa mais atual do mesmo objeto e do mesmo tipo na lista
                                            if (tarefas.Any(t => t.Tabela == tarefa.Tabela && t.ChavePrimaria == tarefa.ChavePrimaria && t.Id > tarefa.Id))
                                            {
                                                if (Parametros.GerarLogsAdicionais)
                                                    Util.GerarLog(TiposLog.Servico_QueuePublisher, "Pulando tarefa de registro repetido - ID da tarefa: " + tarefa.Id);
                                                // continue also skips the cursor save; the newer
                                                // task with the same table and key, later in the
                                                // same page, moves the cursor past this one and is
                                                // the only one published.
                                                continue;
                                            }
                                            else if (enfileirarEnvioObjeto(queueName, channel, properties, tarefa.Tabela, Util.ToInt32(tarefa.ChavePrimaria)))
                                            {
                                                // A slot is used only when a message was built; when
                                                // the builder returns null (record missing or
                                                // filtered), nothing is sent and the cursor still
                                                // moves on.
                                                qtdEspacosRestantesLoteTarefas--;
                                            }
                                        }

                                        // Saved after each task, so after a crash only a task that
                                        // was published but not yet saved can be sent a second
                                        // time.
                                        replicacaoStatus.UltimoIdReplicadoFilaComumCaixa = tarefa.Id;
                                        DAO.DAO.Salvar(replicacaoStatus);
                                    }
                                }
                            }

                            // Historic sales cover the Id range after
                            // IdUltimaVendaHistoricoReplicada up to
                            // IdUltimaVendaHistoricoAReplicar, whose upper end is fixed by
                            // resetarReplicacao; e.g. cursor 100, limit 500, 10 slots left
                            // requests at most 10 ids starting at 101.
                            if (qtdEspacosRestantesLoteTarefas > 0 && replicacaoStatus.IdUltimaVendaHistoricoReplicada < replicacaoStatus.IdUltimaVendaHistoricoAReplicar)
                            {
                                var idsVendas = VendaDAO.RecuperarIDsVendas(replicacaoStatus.IdUltimaVendaHistoricoReplicada + 1, replicacaoStatus.IdUltimaVendaHistoricoAReplicar, qtdEspacosRestantesLoteTarefas);
                                foreach (var vendaId in idsVendas)
                                {
                                    if (enfileirarEnvioObjeto(queueName, channel, properties, "VENDA", vendaId))
                                        qtdEspacosRestantesLoteTarefas--;

                                    // The cursor advances even for sales the builder filtered out,
                                    // so a rejected sale is never retried.
                                    replicacaoStatus.IdUltimaVendaHistoricoReplicada = vendaId;
                                    DAO.DAO.Salvar(replicacaoStatus);
                                }
                            }

                            // Same range and cursor scheme as the historic sales, for daily stock
                            // records, bounded by the slots still left.
                            if (qtdEspacosRestantesLoteTarefas > 0 && replicacaoStatus.IdUltimoEstoqueDiarioHistoricoReplicado < replicacaoStatus.IdUltimoEstoqueDiarioHistoricoAReplicar)
                            {
                                var idsEstoquesDiarios = EstoqueDAO.RecuperarIDsEstoquesIniciaisDiarios(replicacaoStatus.IdUltimoEstoqueDiarioHistoricoReplicado + 1, replicacaoStatus.IdUltimoEstoqueDiarioHistoricoAReplicar, qtdEspacosRestantesLoteTarefas);
                                foreach (var estoqueId in idsEstoquesDiarios)
                                {
                                    if (enfileirarEnvioObjeto(queueName, channel, properties, "ESTOQUE_INICIAL_DIARIO", estoqueId))
                                        qtdEspacosRestantesLoteTarefas--;

                                    replicacaoStatus.IdUltimoEstoqueDiarioHistoricoReplicado = estoqueId;
                                    DAO.DAO.Salvar(replicacaoStatus);
                                }
                            }

                            // Blocks until the broker confirms the messages published in this pass
                            // or 60 seconds pass.
                            channel.WaitForConfirms(pendingMessageTimeout);

                            // Cleared once per pass, after every entity loaded in the pass has
                            // been turned into a message.
                            DAO.DBManager.LimparSessao();

                            // Pause between passes: 1 minute in production; in development the
                            // minutes argument is 0 and the second argument is 5.
                            if (CacheDados.ModoDesenvolvimento)
                                //TESTES
                                Comum.AguardarSemTravarSistema(0, 5);
                            else
                                //PRODUÇÃO
                                Comum.AguardarSemTravarSistema(1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tries to start the consumer service by name; any error text is only logged, and the
        /// caller waits 5 minutes whatever the outcome.
        /// </summary>
        private void verificarExecucaoServicoConsumer()
        {
            string nomeServicoConsumer = "PDVQueueConsumer";

            Util.GerarLog(TiposLog.Servico_QueuePublisher, "Verificando situação do serviço " + nomeServicoConsumer);
            
            string erro = null;
            Util.IniciarServico(nomeServicoConsumer, true, out erro);
            if (!Util.IsNullOrTrimEmpty(erro))
                Util.GerarLog(TiposLog.Servico_QueuePublisher, string.Format("ERRO na verificação/inicialização do serviço {0}: {1}", nomeServicoConsumer, erro));
        }

        /// <summary>
        /// Loops until the CRM answers with sending enabled. Disabled waits 24 * 60 = 1440 minutes
        /// and asks again; an error code, a null message or an exception waits 60 * 6 = 360
        /// minutes. The ref parameter lets a reset hand the new status object back to publicar.
        /// </summary>
        private void consultarAtivacaoEnvioDados(string cnpjEmpresa, ref ReplicacaoStatusDataLake replicacaoStatus)
        {
            while (true)
            {
                bool ocorreuErro = false;
                try
                {
                    var retorno = CRMHttp.EstaLiberado(cnpjEmpresa);
                    if (retorno.erro == 0 && retorno.mensagem != null && retorno.mensagem.envioLiberado)
                    {
                        // On a reset request the old row is deleted and rebuilt before
                        // ConfirmarReset; if either step throws, the catch waits 6 hours and the
                        // CRM, still unconfirmed, will ask for the reset again.
                        if (retorno.mensagem.resetEnvio)
                        {
                            DAO.DAO.Excluir(replicacaoStatus);
                            resetarReplicacao(ref replicacaoStatus);
                            CRMHttp.ConfirmarReset(cnpjEmpresa);
                        }
                        break;
                    }

                    // Reached only when the first branch did not break: either sending is disabled
                    // or the answer had an error code or no message.
                    if (retorno.erro == 0 && retorno.mensagem != null && !retorno.mensagem.envioLiberado)
                    {
                        Util.GerarLog(TiposLog.Servico_QueuePublisher, "Envio de dados desativado. [cnpj = " + cnpjEmpresa + "]");
                        Comum.AguardarSemTravarSistema(24 * 60);
                    }
                    else
                    {
                        ocorreuErro = true;
                        Util.GerarLog(TiposLog.Servico_QueuePublisher, "Erro ao resgatar informações sobre envio de dados no CRM. [cnpj = " + cnpjEmpresa + "]");
                    }
                }
                catch(Exception ex)
                {
                    ocorreuErro = true;
                    Util.GerarLog(TiposLog.Servico_QueuePublisher, "Erro ao resgatar informações sobre envio de dados no CRM. [cnpj = " + cnpjEmpresa + "] -> " + Util.GetExceptionDetails(ex));
                }

                if (ocorreuErro)
                {
                    // Shared delay for both kinds of failure before the next attempt.
                    Comum.AguardarSemTravarSistema(60 * 6);
                }
            }
        }

        /// <summary>
        /// Creates a new row with Id 1 and saves it. The task cursor jumps to the current highest
        /// task Id, so existing tasks are skipped; the historic limits are set to the current
        /// highest Venda and EstoqueInicialDiario ids, so existing sales and stock records are sent
        /// by the historic stages while the task table only contributes newer tasks.
        /// </summary>
        private void resetarReplicacao(ref ReplicacaoStatusDataLake replicacaoStatus)
        {
            replicacaoStatus = new ReplicacaoStatusDataLake();
            replicacaoStatus.Id = 1;
            replicacaoStatus.UltimoIdReplicadoFilaComumCaixa = DAO.DAO.ObterMaiorIdExistenteTabela<TarefaReplicacao>();
            replicacaoStatus.IdUltimaVendaHistoricoAReplicar = DAO.DAO.ObterMaiorIdExistenteTabela<Venda>();
            replicacaoStatus.IdUltimoEstoqueDiarioHistoricoAReplicar = DAO.DAO.ObterMaiorIdExistenteTabela<EstoqueInicialDiario>();
            DAO.DAO.Salvar(replicacaoStatus);
        }

        /// <summary>
        /// Returns true only when a message was published. The object is either an int id, which
        /// the builder loads, or an already loaded entity. Names other than VENDA, PRODUTO, PESSOA,
        /// ESTOQUE_INICIAL_DIARIO and EMPRESA leave mensagem null, so nothing is sent and false is
        /// returned.
        /// </summary>
        private bool enfileirarEnvioObjeto(string fila, IModel channel, IBasicProperties properties, string nomeObjeto, object objeto)
        {
            MensagemDataLake mensagem = null;
            switch (nomeObjeto)
            {
                case "VENDA":
                    mensagem = obterDadosVendaParaDataLake(objeto);
                    break;
                case "PRODUTO":
                    mensagem = obterDadosProdutoParaDataLake(objeto);
                    break;
                case "PESSOA":
                    mensagem = obterDadosPessoaParaDataLake(objeto);
                    break;
                case "ESTOQUE_INICIAL_DIARIO":
                    mensagem = obterDadosEstoqueDiarioParaDataLake(objeto);
                    break;
                case "EMPRESA":
                    mensagem = obterDadosEmpresaParaDataLake(objeto);
                    break;
            }

            // With extra logs on, the full unencrypted JSON is written to the log before it is
            // encrypted.
            if (mensagem != null)
            {
                if (Parametros.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Servico_QueuePublisher, string.Format("Enviando mensagem para fila: {0}", Util.ToJson(mensagem)));

                // Serialized to JSON, encrypted with Constantes.ChaveCriptografiaDados, then UTF-8
                // encoded, so the consumer must decrypt before parsing.
                var messageSerialized = Util.ToJsonSemNulos(mensagem);
                messageSerialized = Util.Criptografar(Constantes.ChaveCriptografiaDados, messageSerialized);
                var messageBytes = Encoding.UTF8.GetBytes(messageSerialized);
                // An empty exchange name is the AMQP default exchange, which routes by queue name,
                // so the routing key must equal the declared queue name.
                channel.BasicPublish(exchange: "", routingKey: fila, basicProperties: properties, body: messageBytes);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Pages through active customers after the saved cursor, with the page size set to the
        /// slots left, and repeats while slots remain. An empty page marks the load as done.
        /// Example: 30 slots and 30 customers, of which 25 publish, leaves 5 slots, so the next
        /// page asks for 5.
        /// </summary>
        private void enviarCargaInicialClientes(string fila, IModel channel, IBasicProperties properties, ref ReplicacaoStatusDataLake replicacaoStatus, ref int qtdEspacosRestantesLoteTarefas)
        {
            int ultimoIdEnviado = replicacaoStatus.IdUltimoClienteEnvioEnfileirado_CargaInicial;
            bool continuarLoop;
            do
            {
                continuarLoop = false;
                List<Cliente> listaClientes = ClienteDAO.RecuperarClientesAtivos(ultimoIdEnviado + 1, qtdEspacosRestantesLoteTarefas);
                // A null or empty page is the only way the flag becomes true, so a load whose last
                // page filled the budget exactly needs one more pass to see the empty page.
                if (Util.IsNullOrEmpty(listaClientes))
                {
                    replicacaoStatus.CargaInicialClientesConcluida = true;
                }
                else
                {
                    foreach (var obj in listaClientes)
                    {
                        if (enfileirarEnvioObjeto(fila, channel, properties, "PESSOA", obj))
                            qtdEspacosRestantesLoteTarefas--;
                    }

                    // The cursor takes the Id of the page's last element whether or not each
                    // customer was published, so customers the builder rejected are not tried
                    // again.
                    ultimoIdEnviado = listaClientes.Last().Id;
                    replicacaoStatus.IdUltimoClienteEnvioEnfileirado_CargaInicial = ultimoIdEnviado;
                    // A page where nothing publishes leaves the budget unchanged, so the loop just
                    // moves on to the next page.
                    continuarLoop = qtdEspacosRestantesLoteTarefas > 0;
                }

                // Saved after every page, including the final empty one that sets the flag.
                DAO.DAO.Salvar(replicacaoStatus);
            }
            while (continuarLoop);
        }

        /// <summary>
        /// Same paging and cursor scheme as the customer load, over products returned by
        /// RecuperarProdutosVendaveis, marking CargaInicialProdutosConcluida when a page comes back
        /// empty.
        /// </summary>
        private void enviarCargaInicialProdutos(string fila, IModel channel, IBasicProperties properties, ref ReplicacaoStatusDataLake replicacaoStatus, ref int qtdEspacosRestantesLoteTarefas)
        {
            int ultimoIdEnviado = replicacaoStatus.IdUltimoProdutoEnvioEnfileirado_CargaInicial;
            bool continuarLoop;
            do
            {
                continuarLoop = false;
                List<Produto> listaProdutos = ProdutoDAO.RecuperarProdutosVendaveis(ultimoIdEnviado + 1, qtdEspacosRestantesLoteTarefas);
                if (Util.IsNullOrEmpty(listaProdutos))
                {
                    replicacaoStatus.CargaInicialProdutosConcluida = true;
                }
                else
                {
                    foreach (var obj in listaProdutos)
                    {
                        if (enfileirarEnvioObjeto(fila, channel, properties, "PRODUTO", obj))
                            qtdEspacosRestantesLoteTarefas--;
                    }

                    ultimoIdEnviado = listaProdutos.Last().Id;
                    replicacaoStatus.IdUltimoProdutoEnvioEnfileirado_CargaInicial = ultimoIdEnviado;
                    continuarLoop = qtdEspacosRestantesLoteTarefas > 0;
                }

                DAO.DAO.Salvar(replicacaoStatus);
            }
            while (continuarLoop);
        }

        /// <summary>
        /// Same paging and cursor scheme as the customer load, over active employees; they are sent
        /// as PESSOA, so the builder falls through to the employee branch when the object is not a
        /// Cliente.
        /// </summary>
        private void enviarCargaInicialFuncionarios(string fila, IModel channel, IBasicProperties properties, ref ReplicacaoStatusDataLake replicacaoStatus, ref int qtdEspacosRestantesLoteTarefas)
        {
            int ultimoIdEnviado = replicacaoStatus.IdUltimoFuncionarioEnvioEnfileirado_CargaInicial;
            bool continuarLoop;
            do
            {
                continuarLoop = false;
                List<Funcionario> listaFuncionarios = FuncionarioDAO.RecuperarFuncionariosAtivos(ultimoIdEnviado + 1, qtdEspacosRestantesLoteTarefas);
                if (Util.IsNullOrEmpty(listaFuncionarios))
                {
                    replicacaoStatus.CargaInicialFuncionariosConcluida = true;
                }
                else
                {
                    foreach (var obj in listaFuncionarios)
                    {
                        if (enfileirarEnvioObjeto(fila, channel, properties, "PESSOA", obj))
                            qtdEspacosRestantesLoteTarefas--;
                    }

                    ultimoIdEnviado = listaFuncionarios.Last().Id;
                    replicacaoStatus.IdUltimoFuncionarioEnvioEnfileirado_CargaInicial = ultimoIdEnviado;
                    continuarLoop = qtdEspacosRestantesLoteTarefas > 0;
                }

                DAO.DAO.Salvar(replicacaoStatus);
            }
            while (continuarLoop);
        }

        /// <summary>
        /// Sends the Empresa with the highest Id; when the builder rejects it (missing or invalid
        /// CNPJ), no slot is used, the flag stays false and the next pass tries again.
        /// </summary>
        private void enviarCargaInicialEmpresa(string fila, IModel channel, IBasicProperties properties, ref ReplicacaoStatusDataLake replicacaoStatus, ref int qtdEspacosRestantesLoteTarefas)
        {
            if(enfileirarEnvioObjeto(fila, channel, properties, "EMPRESA", DAO.DAO.ObterMaiorIdExistenteTabela<Empresa>()))
            {
                qtdEspacosRestantesLoteTarefas--;
                replicacaoStatus.CargaInicialEmpresaConcluida = true;
                DAO.DAO.Salvar(replicacaoStatus);
            }
        }

        /// <summary>
        /// Builds one inventory record from a daily stock entry. It returns null when the entry is
        /// missing, belongs to a product that is inactive or not sellable, or has no price above
        /// zero. Entries without a product are handled as fuel.
        /// </summary>
        private MensagemDataLake obterDadosEstoqueDiarioParaDataLake(object parametro)
        {
            EstoqueInicialDiario objEstoqueDiario;
            int estoqueId;

            if (parametro is int)
            {
                estoqueId = (int)parametro;
                objEstoqueDiario = DAO.DAO.RecuperarUnico<EstoqueInicialDiario>(estoqueId);
            }
            else
            {
                objEstoqueDiario = (EstoqueInicialDiario)parametro;
                estoqueId = objEstoqueDiario.Id;
            }

            // When a missing entry was requested by id, that id is what gets logged.
            if (objEstoqueDiario == null || objEstoqueDiario.Id <= 0)
            {
                Util.GerarLog(TiposLog.Servico_QueuePublisher, string.Format("Estoque inicial diário não encontrado! - Id: {0}", estoqueId));
                return null;
            }
            else if (objEstoqueDiario.Produto != null && objEstoqueDiario.Produto.Id > 0 && (!objEstoqueDiario.Produto.Ativo || !objEstoqueDiario.Produto.PermitirVenda))
            {
                Util.GerarLog(TiposLog.Servico_QueuePublisher, string.Format("Estoque diário de produto inativo ou que não pode ser vendido - Id: {0}", estoqueId));
                return null;
            }
            else if (objEstoqueDiario.PrecoVigenteMomento <= 0)
            {
                Util.GerarLog(TiposLog.Servico_QueuePublisher, string.Format("Estoque inicial diário não possui preço! - Id: {0}", estoqueId));
                return null;
            }

            JsonDataLake_ProductInventory productInventory = new JsonDataLake_ProductInventory();
            productInventory.division = "postos e lojas de conveniência";
            productInventory.domain = domain;
            productInventory.currency = "BRL";
            productInventory.storeCnpj = cnpjEmpresa;
            productInventory.price = objEstoqueDiario.PrecoVigenteMomento;
            productInventory.stock = objEstoqueDiario.Quantidade;

            string siglaUnidadeMedida = null;
            // Product entries use the fiscal item code and the product's unit and GTIN; otherwise
            // the fuel's fiscal code and the unit of its Tipo are used, so a fuel entry needs
            // Combustivel and Tipo set.
            if (objEstoqueDiario.Produto != null && objEstoqueDiario.Produto.Id > 0)
            {
                productInventory.productCode = CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Produto, objEstoqueDiario.Produto);
                siglaUnidadeMedida = converterSiglaUnidadeMedida(objEstoqueDiario.Produto.SiglaUnidadeMedida);

                var gtin = obterGtinProduto(objEstoqueDiario.Produto);

                if (!Util.IsNullOrTrimEmpty(gtin))
                    productInventory.gtin = gtin;
            }
            else
            {
                productInventory.productCode = CacheDados.ObterCodigoFiscalItem(TiposEntidadeItemVenda.Combustivel, objEstoqueDiario.Combustivel);
                siglaUnidadeMedida = converterSiglaUnidadeMedida(objEstoqueDiario.Combustivel.Tipo.SiglaUnidadeMedida);
            }


            if (!Util.IsNullOrTrimEmpty(siglaUnidadeMedida))
                productInventory.unit = siglaUnidadeMedida;

            // The record is dated at midnight of the day before DataReferencia: a reference on day
            // D at any hour gives day D-1 at 00:00.
            var dataHoraReferencia = objEstoqueDiario.DataReferencia.Date.AddDays(-1);
            productInventory.datetime = Util.FormatarDataHoraEmISO8601(dataHoraReferencia);

            return new MensagemDataLake() { EstoqueInicialDiario = productInventory, CNPJEmpresa = cnpjEmpresa, NomeEmpresaOuRede = nomeEmpresaOuRede, DataHoraReferencia = dataHoraReferencia };
        }

        /// <summary>
        /// Unlike the inventory and sold-item payloads, productCode here is the internal product Id
        /// rather than a fiscal code, and DataHoraReferencia is the time of sending.
        /// </summary>
        private MensagemDataLake obterDadosProdutoParaDataLake(object parametro)
        {
            Produto objProduto;
            int produtoId;
            if (parametro is int)
            {
                produtoId = (int)parametro;
                objProduto = DAO.DAO.RecuperarUnico<Produto>(produtoId);
            }
            else
            {
                objProduto = (Produto)parametro;
                produtoId = objProduto.Id;
            }

            if (objProduto == null || objProduto.Id <= 0)
            {
                Util.GerarLog(TiposLog.Servico_QueuePublisher, string.Format("Produto não encontrado! - Id: {0}", produtoId));
                return null;
            }

            JsonDataLake_Product product = new JsonDataLake_Product();
            product.division = "postos e lojas de conveniência";
            product.domain = domain;
            product.productCode = objProduto.Id.ToString();
            product.storeCnpj = cnpjEmpresa;
            product.channel = "offline";
            // Sellability is sent as a field instead of filtering, so products not for sale still
            // produce a message when loaded by id.
            product.commerciable = objProduto.PermitirVenda;

            string siglaUnidadeMedida = converterSiglaUnidadeMedida(objProduto.SiglaUnidadeMedida);
            if (!Util.IsNullOrTrimEmpty(siglaUnidadeMedida))
                product.unit = siglaUnidadeMedida;

            if (!Util.IsNullOrTrimEmpty(objProduto.Descricao))
                product.name = objProduto.Descricao;

            if (!Util.IsNullOrTrimEmpty(objProduto.CodigoNCM))
                product.NCM = objProduto.CodigoNCM;

            var gtin = obterGtinProduto(objProduto);

            if (!Util.IsNullOrTrimEmpty(gtin))
                product.gtin = new List<string>() { gtin };

            product.storeBrand = nomeEmpresaOuRede;

            return new MensagemDataLake() { Produto = product, CNPJEmpresa = cnpjEmpresa, NomeEmpresaOuRede = nomeEmpresaOuRede, DataHoraReferencia = DateTime.Now };
        }
        /// <summary>
        /// Picks the last barcode flagged PadraoGTIN in list order; returns null when there is none
        /// or the list is null.
        /// </summary>
        private string obterGtinProduto(Produto produto)
        {
            if (produto.CodigosBarras != null && produto.CodigosBarras.Any(c => c.PadraoGTIN))
                return produto.CodigosBarras.Last(c => c.PadraoGTIN).CodigoBarra;
            else
                return null;
        }
        /// <summary>
        /// An int id is looked up as Cliente first and only then as Funcionario, so a customer with
        /// the same id wins; an entity is tried as Cliente, then as Funcionario. Returns null when
        /// neither yields an Id above zero.
        /// </summary>
        private MensagemDataLake obterDadosPessoaParaDataLake(object parametro)
        {
            Cliente objCliente = null;
            Funcionario objFuncionario = null;
            int pessoaId = 0;

            if (parametro is int)
            {
                pessoaId = (int)parametro;
                objCliente = DAO.DAO.RecuperarUnico<Cliente>(pessoaId);
                if (objCliente == null || objCliente.Id <= 0)
                    objFuncionario = DAO.DAO.RecuperarUnico<Funcionario>(pessoaId);
            }
            else
            {
                objCliente = parametro as Cliente;
                if (objCliente != null && objCliente.Id > 0)
                {
                    pessoaId = objCliente.Id;
                }
                else
                {
                    objFuncionario = parametro as Funcionario;
                    if (objFuncionario != null && objFuncionario.Id > 0)
                        pessoaId = objFuncionario.Id;
                }
            }

            if (objCliente != null && objCliente.Id > 0)
                return obterDadosClienteParaDataLake(objCliente);
            else if (objFuncionario != null && objFuncionario.Id > 0)
                return obterDadosFuncionarioParaDataLake(objFuncionario);
            else
            {
                Util.GerarLog(TiposLog.Servico_QueuePublisher, string.Format("Pessoa não encontrada (cliente ou funcionário)! - Id: {0}", pessoaId));
                return null;
            }
        }

        /// <summary>
        /// Requires a CPF or CNPJ valid for TipoPessoa "F" or "J"; for any other TipoPessoa a
        /// non-blank number is enough. Optional fields are set only when present, so absent ones
        /// stay null in the JSON.
        /// </summary>
        private MensagemDataLake obterDadosClienteParaDataLake(Cliente cliente)
        {
            if (Util.IsNullOrTrimEmpty(cliente.NumeroCPFCNPJ) || (cliente.TipoPessoa == "F" && !Util.CPFValido(cliente.NumeroCPFCNPJ)) || (cliente.TipoPessoa == "J" && !Util.CNPJValido(cliente.NumeroCPFCNPJ)))
            {
                Util.GerarLog(TiposLog.Servico_QueuePublisher, string.Format("Cliente não possui CPF ou CNPJ válido - Id: {0}", cliente.Id));
                return null;
            }

            JsonDataLake_Customer customer = new JsonDataLake_Customer();
            customer.division = "postos e lojas de conveniência";
            customer.domain = domain;
            customer.storeCnpj = cnpjEmpresa;
            customer.channel = "offline";
            customer.databaseId = cliente.Id.ToString();

            if (!Util.IsNullOrTrimEmpty(cliente.Nome))
                customer.name = cliente.Nome;

            // The list is created on the first email even if none validate, so a customer with
            // only invalid emails is sent with an empty list.
            if (!Util.IsNullOrEmpty(cliente.Emails))
            {
                foreach (var email in cliente.Emails)
                {
                    customer.emails = customer.emails ?? new List<string>();

                    if (Util.ValidarEmail(email.EnderecoEmail))
                        customer.emails.Add(email.EnderecoEmail);
                }
            }

            if (cliente.TipoPessoa == "F")
            {
                if (!Util.IsNullOrTrimEmpty(cliente.NumeroRGIE) && Util.ObterApenasNumeros(cliente.NumeroRGIE).Length > 7)
                    customer.rg = cliente.NumeroRGIE;

                if (!Util.IsNullOrTrimEmpty(cliente.NumeroCPFCNPJ))
                    customer.cpf = cliente.NumeroCPFCNPJ;

                var pessoaFisica = DAO.DAO.RecuperarUnico<PessoaFisica>(cliente.Id);
                if (pessoaFisica != null)
                {
                    // A null Sexo leaves gender unset, an empty one counts as male, and values
                    // other than M or F leave it unset.
                    if (pessoaFisica.Sexo != null)
                    {
                        if (Util.IsNullOrEmpty(pessoaFisica.Sexo) || pessoaFisica.Sexo.ToUpper() == "M")
                            customer.gender = "male";
                        else if (pessoaFisica.Sexo.ToUpper() == "F")
                            customer.gender = "female";
                    }

                    // A missing birth date becomes DateTime.MinValue and fails the year-1900
                    // cutoff, so no birthDate is sent.
                    if (pessoaFisica.DataNascimento.GetValueOrDefault() > new DateTime(1900, 1, 1))
                        customer.birthDate = Util.FormatarDataHoraEmISO8601(pessoaFisica.DataNascimento.GetValueOrDefault());
                }
            }
            else if (cliente.TipoPessoa == "J")
            {
                if (!Util.IsNullOrTrimEmpty(cliente.NumeroCPFCNPJ))
                    customer.cnpj = cliente.NumeroCPFCNPJ;
            }

            if (!Util.IsNullOrEmpty(cliente.Enderecos))
            {
                foreach (var end in cliente.Enderecos)
                {
                    // Only complete addresses with country id 1058 are sent. TipoEndereco "3" is
                    // billing and everything else shipping; the CEP is padded to 8 digits, e.g.
                    // 1234567 becomes "01234567".
                    if (end.CEP > 0 && !Util.IsNullOrTrimEmpty(end.Logradouro) && !Util.IsNullOrTrimEmpty(end.Bairro) && end.Cidade != null
                        && !Util.IsNullOrTrimEmpty(end.Cidade.Nome) && !Util.IsNullOrTrimEmpty(end.Cidade.UF) && end.Pais != null && end.Pais.Id == 1058
                        && !Util.IsNullOrTrimEmpty(end.Numero))
                    {
                        JsonDataLake_Address address = new JsonDataLake_Address();
                        address.addressType = end.TipoEndereco == "3" ? "billing" : "shipping";
                        address.city = end.Cidade.Nome;
                        if (!Util.IsNullOrTrimEmpty(end.Complemento))
                            address.complement = end.Complemento;
                        address.country = "BR";
                        address.district = end.Bairro;
                        address.number = end.Numero;
                        address.state = end.Cidade.UF;
                        address.street = end.Logradouro;
                        address.zipcode = end.CEP.ToString("00000000");

                        customer.addresses = customer.addresses ?? new List<JsonDataLake_Address>();
                        customer.addresses.Add(address);
                    }
                }
            }

            // Keeps digits, prefixes 55 unless already present, adds "+", and accepts 13 or 14
            // characters: "(11) 98765-4321" gives "+5511987654321" (14) and is kept, "87654321"
            // gives "+5587654321" (11) and is dropped.
            if (!Util.IsNullOrEmpty(cliente.Telefones))
            {
                foreach (var tel in cliente.Telefones)
                {
                    var phoneNumber = Util.ObterApenasNumeros(tel.NumeroTelefone);
                    if (!phoneNumber.StartsWith("55"))
                        phoneNumber = "55" + phoneNumber;

                    phoneNumber = "+" + phoneNumber;

                    if (phoneNumber.Length >= 13 && phoneNumber.Length <= 14)
                    {
                        customer.phones = customer.phones ?? new List<string>();
                        customer.phones.Add(phoneNumber);
                    }
                }
            }

            // Uses DataAlterado, then DataIncluido, then the current time, moving on whenever the
            // year is below 2000; a null date becomes DateTime.MinValue and also moves on.
            var dataHoraReferencia = cliente.DataAlterado.GetValueOrDefault();
            if (dataHoraReferencia.Year < 2000)
            {
                dataHoraReferencia = cliente.DataIncluido.GetValueOrDefault();
                if (dataHoraReferencia.Year < 2000)
                    dataHoraReferencia = DateTime.Now;
            }
            customer.storeBrand = nomeEmpresaOuRede;

            return new MensagemDataLake() { Cliente = customer, CNPJEmpresa = cnpjEmpresa, NomeEmpresaOuRede = nomeEmpresaOuRede, DataHoraReferencia = dataHoraReferencia };
        }

        /// <summary>
        /// Rejects anyone who is not TipoPessoa "F" with a valid CPF, so the "F" block below always
        /// runs for employees that get past this check.
        /// </summary>
        private MensagemDataLake obterDadosFuncionarioParaDataLake(Funcionario func)
        {
            if (Util.IsNullOrTrimEmpty(func.NumeroCPFCNPJ) || func.TipoPessoa != "F" || !Util.CPFValido(func.NumeroCPFCNPJ))
            {
                Util.GerarLog(TiposLog.Servico_QueuePublisher, string.Format("Funcionário não é pessoa física ou não possui CPF válido - Id: {0}", func.Id));
                return null;
            }

            JsonDataLake_SalesPerson salesPerson = new JsonDataLake_SalesPerson();
            salesPerson.domain = domain;
            salesPerson.storeCnpj = cnpjEmpresa;
            salesPerson.databaseId = func.Id.ToString();

            if (!Util.IsNullOrTrimEmpty(func.Nome))
                salesPerson.name = func.Nome;

            if (!Util.IsNullOrEmpty(func.Emails))
            {
                foreach (var email in func.Emails)
                {
                    salesPerson.emails = salesPerson.emails ?? new List<string>();

                    if (Util.ValidarEmail(email.EnderecoEmail))
                        salesPerson.emails.Add(email.EnderecoEmail);
                }
            }

            if (func.TipoPessoa == "F")
            {
                if (!Util.IsNullOrTrimEmpty(func.NumeroRGIE) && Util.ObterApenasNumeros(func.NumeroRGIE).Length > 7)
                    salesPerson.rg = func.NumeroRGIE;

                if (!Util.IsNullOrTrimEmpty(func.NumeroCPFCNPJ))
                    salesPerson.cpf = func.NumeroCPFCNPJ;

                var pessoaFisica = DAO.DAO.RecuperarUnico<PessoaFisica>(func.Id);
                if (pessoaFisica != null)
                {
                    // Unlike the customer builder, there is no separate null test on Sexo here; an
                    // empty value counts as male.
                    if (Util.IsNullOrEmpty(pessoaFisica.Sexo) || pessoaFisica.Sexo.ToUpper() == "M")
                        salesPerson.gender = "male";
                    else if (pessoaFisica.Sexo.ToUpper() == "F")
                        salesPerson.gender = "female";

                    if (pessoaFisica.DataNascimento.GetValueOrDefault() > new DateTime(1900, 1, 1))
                        salesPerson.birthDate = Util.FormatarDataHoraEmISO8601(pessoaFisica.DataNascimento.GetValueOrDefault());
                }
            }

            // Same address filter and mapping as for customers: complete address, country id 1058,
            // TipoEndereco "3" as billing.
            if (!Util.IsNullOrEmpty(func.Enderecos))
            {
                foreach (var end in func.Enderecos)
                {
                    if (end.CEP > 0 && !Util.IsNullOrTrimEmpty(end.Logradouro) && !Util.IsNullOrTrimEmpty(end.Bairro) && end.Cidade != null
                        && !Util.IsNullOrTrimEmpty(end.Cidade.Nome) && !Util.IsNullOrTrimEmpty(end.Cidade.UF) && end.Pais != null && end.Pais.Id == 1058
                        && !Util.IsNullOrTrimEmpty(end.Numero))
                    {
                        JsonDataLake_Address address = new JsonDataLake_Address();
                        address.addressType = end.TipoEndereco == "3" ? "billing" : "shipping";
                        address.city = end.Cidade.Nome;
                        if (!Util.IsNullOrTrimEmpty(end.Complemento))
                            address.complement = end.Complemento;
                        address.country = "BR";
                        address.district = end.Bairro;
                        address.number = end.Numero;
                        address.state = end.Cidade.UF;
                        address.street = end.Logradouro;
                        address.zipcode = end.CEP.ToString("00000000");

                        salesPerson.addresses = salesPerson.addresses ?? new List<JsonDataLake_Address>();
                        salesPerson.addresses.Add(address);
                    }
                }
            }

            if (!Util.IsNullOrEmpty(func.Telefones))
            {
                foreach (var tel in func.Telefones)
                {
                    // Same normalisation as for customer phones: digits only, "55" prefix, "+",
                    // and kept only at 13 or 14 characters.
                    var phoneNumber = Util.ObterApenasNumeros(tel.NumeroTelefone);
                    if (!phoneNumber.StartsWith("55"))
                        phoneNumber = "55" + phoneNumber;

                    phoneNumber = "+" + phoneNumber;

                    if (phoneNumber.Length >= 13 && phoneNumber.Length <= 14)
                    {
                        salesPerson.phones = salesPerson.phones ?? new List<string>();
                        salesPerson.phones.Add(phoneNumber);
                    }
                }
            }

            // Same fallback chain as for customers; here the chosen date is also sent as
            // lastUpdated.
            var dataHoraReferencia = func.DataAlterado.GetValueOrDefault();
            if (dataHoraReferencia.Year < 2000)
            {
                dataHoraReferencia = func.DataIncluido.GetValueOrDefault();
                if (dataHoraReferencia.Year < 2000)
                    dataHoraReferencia = DateTime.Now;
            }
            salesPerson.lastUpdated = Util.FormatarDataHoraEmISO8601(dataHoraReferencia);
            salesPerson.storeBrand = nomeEmpresaOuRede;

            return new MensagemDataLake() { Funcionario = salesPerson, CNPJEmpresa = cnpjEmpresa, NomeEmpresaOuRede = nomeEmpresaOuRede, DataHoraReferencia = dataHoraReferencia };
        }

        /// <summary>
        /// Builds the store record. The billing address comes straight from the Empresa fields, and
        /// the company block is added only when codigoMatriz differs from the Empresa Id. Unlike
        /// the other builders, DataHoraReferencia is not set on the returned message.
        /// </summary>
        private MensagemDataLake obterDadosEmpresaParaDataLake(object parametro)
        {
            Empresa objEmpresa;
            int empresaId;
            if (parametro is int)
            {
                empresaId = (int)parametro;
                objEmpresa = DAO.DAO.RecuperarUnico<Empresa>(empresaId);
            }
            else
            {
                objEmpresa = (Empresa)parametro;
                empresaId = objEmpresa.Id;
            }

            if (objEmpresa == null || objEmpresa.Id <= 0 || Util.IsNullOrTrimEmpty(objEmpresa.CNPJ) || !Util.CNPJValido(objEmpresa.CNPJ))
            {
                Util.GerarLog(TiposLog.Servico_QueuePublisher, string.Format("Empresa não encontrada ou CNPJ inválido! - Id: {0}", empresaId));
                return null;
            }

            JsonDataLake_Store store = new JsonDataLake_Store();
            // The address is sent without the completeness checks used for customers; the
            // establishment number becomes text and the CEP is padded to 8 digits.
            store.addresses = new List<JsonDataLake_Address>() { new JsonDataLake_Address() { addressType = "billing", city = objEmpresa.Cidade != null && !Util.IsNullOrTrimEmpty(objEmpresa.Cidade.Nome) ? objEmpresa.Cidade.Nome : null, complement = !Util.IsNullOrTrimEmpty(objEmpresa.Complemento) ? objEmpresa.Complemento : null, country = "BR", district = objEmpresa.Bairro, number = objEmpresa.NumeroEstabelecimento.ToString(), state = objEmpresa.UF, street = objEmpresa.Endereco, zipcode = objEmpresa.CEP.ToString("00000000") } };

            if (!Util.IsNullOrTrimEmpty(objEmpresa.CNAE))
                store.cnae = new List<string>() { objEmpresa.CNAE };

            // Set only when the certificate had an entry matching this CNPJ.
            if (this.codigoEmpresaLocal > 0)
                store.id = this.codigoEmpresaLocal.ToString();

            store.cnpj = cnpjEmpresa;

            if (this.codigoMatriz != objEmpresa.Id)
                store.company = new Company() { code = this.codigoMatriz.ToString(), name = this.nomeEmpresaOuRede };
            store.division = "postos e lojas de conveniência";
            store.domain = domain;

            if (!Util.IsNullOrTrimEmpty(objEmpresa.Email) && Util.ValidarEmail(objEmpresa.Email))
                store.emails = new List<string>() { objEmpresa.Email };

            if (!Util.IsNullOrTrimEmpty(objEmpresa.InscricaoMunicipal))
                store.municipalRegistration = objEmpresa.InscricaoMunicipal;

            store.name = objEmpresa.Nome;

            // Same normalisation as for customer phones: digits, "55" prefix, "+", and kept only
            // at 13 or 14 characters.
            var phoneNumber = Util.ObterApenasNumeros(objEmpresa.TelefoneContato);
            if (!phoneNumber.StartsWith("55"))
                phoneNumber = "55" + phoneNumber;

            phoneNumber = "+" + phoneNumber;

            if (phoneNumber.Length >= 13 && phoneNumber.Length <= 14)
            {
                store.phones = new List<string>() { phoneNumber };
            }

            if (!Util.IsNullOrTrimEmpty(objEmpresa.InscricaoEstadual))
                store.stateRegistration = objEmpresa.InscricaoEstadual;
            store.tradingName = objEmpresa.Fantasia;

            // Both Simples Nacional variants map to the same label, and unknown regimes send null;
            // when no current regime is found, tributaryOption stays unset.
            var regimeTributario = GeralDAO.RecuperarRegimeTributarioAtual();
            if (regimeTributario != null && regimeTributario.Id > 0)
            {
                switch (regimeTributario.TipoRegimeTributario)
                {
                    case RegimesTributarios.SimplesNacional_Inclusivo:
                        store.tributaryOption = "Simples Nacional";
                        break;
                    case RegimesTributarios.SimplesNacional_Exclusivo:
                        store.tributaryOption = "Simples Nacional";
                        break;
                    case RegimesTributarios.LucroPresumido:
                        store.tributaryOption = "Lucro Presumido";
                        break;
                    case RegimesTributarios.LucroReal:
                        store.tributaryOption = "Lucro Real";
                        break;
                    default:
                        store.tributaryOption = null;
                        break;
                }
            }

            // DataAlterado and DataIncluido are plain DateTime values here; any year below 2000
            // falls through to the next choice and finally to the current time.
            var dataHoraReferencia = objEmpresa.DataAlterado;
            if(dataHoraReferencia.Year < 2000)
            {
                dataHoraReferencia = objEmpresa.DataIncluido;
                if (dataHoraReferencia.Year < 2000)
                    dataHoraReferencia = DateTime.Now;
            }
            store.lastUpdated = Util.FormatarDataHoraEmISO8601(dataHoraReferencia);
            store.brand = nomeEmpresaOuRede;

            return new MensagemDataLake() { Empresa = store, CNPJEmpresa = cnpjEmpresa, NomeEmpresaOuRede = nomeEmpresaOuRede };
        }

        /// <summary>
        /// Host and port come from the appSettings keys ServidorFila.Ip and ServidorFila.Porta,
        /// with localhost and the standard AMQP port 5672 when blank; credentials come from
        /// CacheDados. The log shows host and port only.
        /// </summary>
        private ConnectionFactory configurarConexaoFila()
        {
            string serverDNSIP = ConfigurationManager.AppSettings["ServidorFila.Ip"];
            if (Util.IsNullOrTrimEmpty(serverDNSIP))
                serverDNSIP = "localhost";

            string port = ConfigurationManager.AppSettings["ServidorFila.Porta"];
            if (Util.IsNullOrTrimEmpty(port))
                port = "5672";

            var rabbitMQUserName = CacheDados.UsuarioRabbitMQFilaDataLake;
            var rabbitMQPassword = CacheDados.SenhaRabbitMQFilaDataLake;

            var factory = new ConnectionFactory()
            {
                HostName = serverDNSIP,
                Port = Util.ToInt32(port),
                UserName = rabbitMQUserName,
                Password = rabbitMQPassword
            };

            if (Parametros.GerarLogsAdicionais)
                Util.GerarLog(TiposLog.Servico_QueuePublisher, string.Format("Configurando conexao com a fila: {0}:{1}", serverDNSIP, port));

            return factory;
        }

        /// <summary>
        /// Builds one message holding one record per active item of a sale. It returns null when
        /// the sale is missing, has no items, has no fiscal document, has an active service item,
        /// is only typed (Digitada), or is cancelled with a document type other than NFeSAT.
        /// </summary>
        private MensagemDataLake obterDadosVendaParaDataLake(object parametro)
        {
            Venda objVenda;
            int vendaId;
            if (parametro is int)
            {
                vendaId = (int)parametro;
                objVenda = DAO.DAO.RecuperarUnico<Venda>(vendaId);
            }
            else
            {
                objVenda = (Venda)parametro;
                vendaId = objVenda.Id;
            }
            
            if (objVenda == null || objVenda.Id <= 0 || Util.IsNullOrEmpty(objVenda.Itens))
            {
                Util.GerarLog(TiposLog.Servico_QueuePublisher, string.Format("Venda não encontrada ou sem itens! - Id: {0}", vendaId));
                return null;
            }
            else if (objVenda.DocumentoFiscal == null || objVenda.DocumentoFiscal.Id <= 0)
            {
                Util.GerarLog(TiposLog.Servico_QueuePublisher, string.Format("Documento fiscal não encontrado! - Venda Id: {0}", objVenda.Id));
                return null;
            }
            else if(objVenda.Itens.Any(i => i.Servico != null && i.Servico.Id > 0 && i.Situacao == SituacoesItemVenda.Ativo))
            {
                //Por enquanto não vamos enviar vendas com itens de serviço
                Util.GerarLog(TiposLog.Servico_QueuePublisher, string.Format("Venda contém item de serviço - Id: {0}", vendaId));
                // Only active service items block the sale; inactive ones are ignored here and
                // again in the item loops.
                return null;
            }
            else if(objVenda.Situacao == SituacoesVenda.Digitada || (objVenda.Situacao == SituacoesVenda.Cancelada && objVenda.TipoDocumentoFiscal != TiposDocumentoFiscal.NFeSAT))
            {
                if (Parametros.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Servico_QueuePublisher, string.Format("Ignorando replicação de venda - Id: {0}, Situação: {1}, TipoDocumentoFiscal: {2}", objVenda.Id, objVenda.Situacao.GetDescription(), objVenda.TipoDocumentoFiscal.GetDescription()));
                return null;
            }

            // The fiscal document is replaced by its unproxied form before the is checks below,
            // which choose the branch by the document's concrete type.
            objVenda.DocumentoFiscal = objVenda.DocumentoFiscal.Unproxy();
            // Order-level totals over the active items; every item record carries the same totals,
            // e.g. item discounts of 2.00 and 3.00 give orderDiscountValue 5.00 on each item.
            double valorDescOrdenamento = 0;
            double valorAcrescOrdenamento = 0;

            foreach (var item in objVenda.Itens)
            {
                if (item.Situacao != SituacoesItemVenda.Ativo)
                    continue;
                else if (item.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto)
                    valorDescOrdenamento += item.ValorDescontoAcrescimo;
                else if (item.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo)
                    valorAcrescOrdenamento += item.ValorDescontoAcrescimo;
            }

            // Items whose fiscal document is none of the four handled types are skipped, so such a
            // sale still returns a message with an empty item list.
            List<object> listaItensVendaDataLake = new List<object>();
            foreach (var item in objVenda.Itens)
            {
                if (item.Situacao != SituacoesItemVenda.Ativo)
                    continue;

                string documentId = null;
                string documentModel = null;
                string serialNumber = null;
                if (item.Venda.DocumentoFiscal is CupomFiscal)
                {
                    documentModel = "2D";
                    var objCupomFiscal = item.Venda.DocumentoFiscal as CupomFiscal;
                    if(objCupomFiscal == null)
                    {
                        Util.GerarLog(TiposLog.Servico_QueuePublisher, string.Format("Erro na leitura dos dados do documento fiscal - Id: {0}", vendaId));
                        return null;
                    }
                    else if (objCupomFiscal.ContadorOrdemOperacao <= 0 || objCupomFiscal.ECF == null || objCupomFiscal.ECF.NumeroECF <= 0 )
                    {
                        Util.GerarLog(TiposLog.Servico_QueuePublisher, string.Format("As informações do cupom fiscal estão incompletas - Id: {0}", vendaId));
                        return null;
                    }

                    // Coupon id: 2-digit UF code, yyMMddHH of the operation start, 14-digit CNPJ,
                    // model "2D", 4-digit ECF number and 9-digit counter, 39 characters in all; an
                    // unknown UF gives "00".
                    documentId = string.Format("{0:00}{1:yyMMddHH}{2}{3}{4:0000}{5:000000000}",
                                                                obterCodigoIBGE_UF(ufEmpresa),
                                                                objVenda.DataHoraInicioOperacaoCPU,
                                                                cnpjEmpresa,
                                                                documentModel,
                                                                objCupomFiscal.ECF.NumeroECF,
                                                                objCupomFiscal.ContadorOrdemOperacao);
                }
                else if (item.Venda.DocumentoFiscal is NFCe)
                {
                    documentModel = "65";
                    var objNfce = item.Venda.DocumentoFiscal as NFCe;
                    if (objNfce == null)
                    {
                        Util.GerarLog(TiposLog.Servico_QueuePublisher, string.Format("Erro na leitura dos dados do documento fiscal - Id: {0}", vendaId));
                        return null;
                    }

                    // NFC-e and NF-e use their access key as the order id and send the series;
                    // CF-e SAT and coupons send no series.
                    documentId = objNfce.ChaveAcesso;
                    serialNumber = objNfce.Serie;
                }
                else if (item.Venda.DocumentoFiscal is CFeSAT)
                {
                    documentModel = "59";
                    var objCFeSAT = item.Venda.DocumentoFiscal as CFeSAT;
                    if (objCFeSAT == null)
                    {
                        Util.GerarLog(TiposLog.Servico_QueuePublisher, string.Format("Erro na leitura dos dados do documento fiscal - Id: {0}", vendaId));
                        return null;
                    }

                    // The key is upper-cased and every "CFE" is removed before it is used as the
                    // order id.
                    documentId = objCFeSAT.ChaveAcessoVenda.ToUpper().Replace("CFE", string.Empty);
                }
                else if (item.Venda.DocumentoFiscal is NFe)
                {
                    documentModel = "55";
                    var objNFe = item.Venda.DocumentoFiscal as NFe;
                    if (objNFe == null)
                    {
                        Util.GerarLog(TiposLog.Servico_QueuePublisher, string.Format("Erro na leitura dos dados do documento fiscal - Id: {0}", vendaId));
                        return null;
                    }

                    documentId = objNFe.ChaveAcesso;
                    serialNumber = objNFe.Serie;
                }
                else
                {
                    continue;
                }

                // The payment list is rebuilt for each item, so every item carries the sale's full
                // payment list. Card type from TEF detail wins; otherwise the payment class
                // decides, and everything else is Cash.
                List<OrderPayment> payments = new List<OrderPayment>();
                foreach (var pagto in item.Venda.Pagamentos)
                {
                    OrderPayment pag = new OrderPayment();
                    if (pagto.DetalhePgtoCartao != null && pagto.DetalhePgtoCartao.TipoPagamentoTEF == TiposPagamentoTEF.Credito)
                        pag.paymentType = "Credit";
                    else if (pagto.DetalhePgtoCartao != null && pagto.DetalhePgtoCartao.TipoPagamentoTEF == TiposPagamentoTEF.Debito)
                        pag.paymentType = "Debit";
                    else if (pagto.FormaPagamento.Classe == ClassesFormaPagamento.Cheque)
                        pag.paymentType = "Cheque";
                    else if (pagto.FormaPagamento.Classe == ClassesFormaPagamento.CartaFrete)
                        pag.paymentType = "Carta Frete";
                    else if (pagto.FormaPagamento.Classe == ClassesFormaPagamento.NotaPrazo)
                        pag.paymentType = "Nota a Prazo";
                    else if (pagto.FormaPagamento.Classe == ClassesFormaPagamento.Crediario)
                        pag.paymentType = "Crediario";
                    else
                        pag.paymentType = "Cash";

                    // Net of change: 50.00 paid with 10.00 change is sent as 40.00.
                    pag.value = pagto.Valor - pagto.ValorTroco;
                    payments.Add(pag);
                }

                string customerCpf = null;
                string customerCnpj = null;
                string customerDatabaseId = null;
                string customerEmail = null;
                // The consumer document goes to customerCpf when it is a valid CPF, otherwise to
                // customerCnpj when it is a valid CNPJ; an invalid one is dropped.
                if (!Util.IsNullOrTrimEmpty(item.Venda.CPF_CNPJ_Consumidor))
                {
                    if (Util.CPFValido(item.Venda.CPF_CNPJ_Consumidor))
                        customerCpf = item.Venda.CPF_CNPJ_Consumidor;
                    else if (Util.CNPJValido(item.Venda.CPF_CNPJ_Consumidor))
                        customerCnpj = item.Venda.CPF_CNPJ_Consumidor;
                }
                if (item.Venda.Cliente != null && item.Venda.Cliente.Id > 0)
                {
                    customerDatabaseId = item.Venda.Cliente.Id.ToString();
                    // Only the first email of the linked customer is checked and sent.
                    if (!Util.IsNullOrEmpty(item.Venda.Cliente.Emails) && Util.ValidarEmail(item.Venda.Cliente.Emails.First().EnderecoEmail))
                        customerEmail = item.Venda.Cliente.Emails.First().EnderecoEmail;
                }

                string gtin = null;
                if (item.Produto != null && item.Produto.Id > 0)
                    gtin = obterGtinProduto(item.Produto);

                // Item-level adjustment goes to exactly one of the two fields, depending on
                // TipoDescontoAcrescimo; the other stays null.
                double? discountValue = null;
                double? additionValue = null;
                if (item.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto)
                    discountValue = item.ValorDescontoAcrescimo;
                else if (item.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo)
                    additionValue = item.ValorDescontoAcrescimo;

                string salespersonId = null;
                if (item.Atendente != null && item.Atendente.Id > 0)
                    salespersonId = item.Atendente.Id.ToString();

                // Only Finalizada_com_Sucesso is CONFIRMED; any other status that got past the
                // filters, such as a cancelled NFeSAT sale, is sent as CANCELED. The CFOP is
                // computed with all three flags false.
                JsonDataLake_SoldItem soldItem = new JsonDataLake_SoldItem()
                {
                    status = item.Venda.Situacao == SituacoesVenda.Finalizada_com_Sucesso ? "CONFIRMED" : "CANCELED",
                    division = "postos e lojas de conveniência",
                    domain = domain,
                    sequenceNumber = item.NumeroItem,
                    orderPayments = payments,
                    datetime = Util.FormatarDataHoraEmISO8601(item.Venda.DataHoraInicioOperacaoCPU),
                    currency = "BRL",
                    salesChannel = "checkout",
                    cfop =  obterCFOPItemVenda(item, false, false, false),
                    device = "traditional",
                    unitPrice = item.PrecoUnitario,
                    unit = converterSiglaUnidadeMedida(item.SiglaUnidadeMedida),
                    productCode = item.CodigoFiscal,
                    productName = item.DescricaoItem,
                    storeCnpj = this.cnpjEmpresa,
                    documentNumber = item.Venda.DocumentoFiscal.NumeroIdentificacaoDocumento.ToString(),
                    orderTotalValue = item.Venda.ValorTotalLiquido,
                    documentModel = documentModel,
                    channel = "offline",
                    quantity = item.Quantidade,
                    orderId = documentId,
                    terminalId = item.Venda.Caixa.NumeroPDV.ToString(),
                    discountValue = discountValue,
                    additionValue = additionValue,
                    customerCnpj = customerCnpj,
                    customerCpf = customerCpf,
                    customerDatabaseId = customerDatabaseId,
                    customerEmail = customerEmail,
                    documentSerialNumber = serialNumber,
                    gtin = gtin,
                    salespersonId = salespersonId
                };
                
                // Order totals are set only when positive, so zero totals are not sent.
                if (valorDescOrdenamento > 0)
                    soldItem.orderDiscountValue = valorDescOrdenamento;

                if (valorAcrescOrdenamento > 0)
                    soldItem.orderAdditionValue = valorAcrescOrdenamento;

                listaItensVendaDataLake.Add(soldItem);
            }

            // The message is dated at midnight of the day the sale started.
            return new MensagemDataLake() { ListaDadosItensVenda = listaItensVendaDataLake, CNPJEmpresa = cnpjEmpresa, NomeEmpresaOuRede = nomeEmpresaOuRede, DataHoraReferencia = objVenda.DataHoraInicioOperacaoCPU.Date };
        }

        /// <summary>
        /// Maps four local unit codes to the names sent in payloads; any other code, and null,
        /// passes through unchanged.
        /// </summary>
        private string converterSiglaUnidadeMedida(string siglaUnidadeMedida)
        {
            switch (siglaUnidadeMedida)
            {
                case "DZ":
                    return "DUZIA";
                case "LT":
                    return "LITRO";
                case "MT":
                    return "M";
                case "UN":
                    return "UNID";
                default:
                    return siglaUnidadeMedida;
            }
        }

        /// <summary>
        /// Lookup is by upper-cased UF, e.g. "sp" gives 35; a UF missing from the table returns 0,
        /// which the coupon id format prints as "00".
        /// </summary>
        private int obterCodigoIBGE_UF(string siglaUF)
        {
            if (estados == null)
            {
                estados = new List<Estado>();

                estados.Add(new Estado() { Codigo = 11, Sigla = "RO", Nome = "Rondônia" });
                estados.Add(new Estado() { Codigo = 12, Sigla = "AC", Nome = "Acre" });
                estados.Add(new Estado() { Codigo = 13, Sigla = "AM", Nome = "Amazonas" });
                estados.Add(new Estado() { Codigo = 14, Sigla = "RR", Nome = "Paraná" });
                estados.Add(new Estado() { Codigo = 15, Sigla = "PA", Nome = "Pará" });
                estados.Add(new Estado() { Codigo = 16, Sigla = "AP", Nome = "Amapá" });
                estados.Add(new Estado() { Codigo = 17, Sigla = "TO", Nome = "Tocantis" });
                estados.Add(new Estado() { Codigo = 21, Sigla = "MA", Nome = "Maranhão" });
                estados.Add(new Estado() { Codigo = 22, Sigla = "PI", Nome = "Piauí" });
                estados.Add(new Estado() { Codigo = 23, Sigla = "CE", Nome = "Ceará" });
                estados.Add(new Estado() { Codigo = 24, Sigla = "RN", Nome = "Rio Grande do Norte" });
                estados.Add(new Estado() { Codigo = 25, Sigla = "PB", Nome = "Paraíba" });
                estados.Add(new Estado() { Codigo = 26, Sigla = "PE", Nome = "Pernambuco" });
                estados.Add(new Estado() { Codigo = 27, Sigla = "AL", Nome = "Alagoas" });
                estados.Add(new Estado() { Codigo = 28, Sigla = "SE", Nome = "Sergipe" });
                estados.Add(new Estado() { Codigo = 29, Sigla = "BA", Nome = "Bahia" });
                estados.Add(new Estado() { Codigo = 31, Sigla = "MG", Nome = "Minas Gerais" });
                estados.Add(new Estado() { Codigo = 32, Sigla = "ES", Nome = "Espírito Santo" });
                estados.Add(new Estado() { Codigo = 33, Sigla = "RJ", Nome = "Rio de Janeiro" });
                estados.Add(new Estado() { Codigo = 35, Sigla = "SP", Nome = "São Paulo" });
                estados.Add(new Estado() { Codigo = 41, Sigla = "PR", Nome = "Paraná" });
                estados.Add(new Estado() { Codigo = 42, Sigla = "SC", Nome = "Santa Catarina" });
                estados.Add(new Estado() { Codigo = 43, Sigla = "RS", Nome = "Rio Grande do Sul" });
                estados.Add(new Estado() { Codigo = 50, Sigla = "MS", Nome = "Mato Grosso do Sul" });
                estados.Add(new Estado() { Codigo = 51, Sigla = "MT", Nome = "Mato Grosso" });
                estados.Add(new Estado() { Codigo = 52, Sigla = "GO", Nome = "Goiás" });
                estados.Add(new Estado() { Codigo = 53, Sigla = "DF", Nome = "Distrito Federal" });
            }

            var estado = estados.FirstOrDefault(x => x.Sigla == siglaUF.ToUpper());
            if (estado != null)
                return estado.Codigo;

            return 0;
        }

        /// <summary>
        /// Builds a CFOP as a prefix digit plus three digits, optionally with a dot between them.
        /// operacaoInterestadual is false, so the prefix is "5": fuel gives "5656", or "5.656" with
        /// incluirPonto, and a cover note gives "5929". Items with no fuel, service or product give
        /// an empty string.
        /// </summary>
        private string obterCFOPItemVenda(ItemVenda itemVenda, bool informouUFClienteNF, bool notaAcobertamento, bool incluirPonto)
        {
            bool operacaoInterestadual = false;

            string codigoCFOP;

            if (notaAcobertamento)
            {
                codigoCFOP = "929";
            }
            else
            {
                /*Se for combustível = 656*/
                if (itemVenda.Combustivel != null && itemVenda.Combustivel.Id > 0)
                    codigoCFOP = "656";
                /*Se for serviço = 933*/
                else if (itemVenda.Servico != null && itemVenda.Servico.Id > 0)
                    codigoCFOP = "933";
                else if (itemVenda.Produto != null && itemVenda.Produto.Id > 0)
                {
                    // Products with the tax code from TiposCodigoTributacao.NT2011_002_CT_202, or
                    // that Fiscal.VerificarCTProdutoNivel1Lubrificante reports, use 656; any other
                    // CT than 2 gives 102, and CT 2 gives 405 for the same-state case.
                    if (itemVenda.Produto.CT.Equals(Util.GetId(TiposCodigoTributacao.NT2011_002_CT_202)) || Fiscal.VerificarCTProdutoNivel1Lubrificante(itemVenda.Produto))
                        codigoCFOP = "656";
                    else if (itemVenda.Produto.CT != 2) codigoCFOP = "102";
                    else if (!operacaoInterestadual)
                        codigoCFOP = "405";
                    else
                        codigoCFOP = "404";
                }
                else
                    return string.Empty;
            }

            // Prefix "6" goes with the interstate flag and "5" with the same-state case; "5" is
            // the value used here.
            string cfop = (operacaoInterestadual) ? "6" : "5";

            // Pra não gerar CFOP errado
            if ((cfop == "6") && (codigoCFOP == "656")) { cfop = "5"; codigoCFOP = "667"; }

            codigoCFOP = cfop + (incluirPonto ? "." : string.Empty) + codigoCFOP;

            return codigoCFOP;
        }

        /// <summary>
        /// Returns a one-element array with the sale Guid when the sale ended with an error or is a
        /// cancelled NFeSAT sale, and null for any other status, logging the skip when extra logs
        /// are on.
        /// </summary>
        private IList<object> obterCancelamentoVenda(string vendaId)
        {
            Venda objVenda = DAO.DAO.RecuperarUnico<Venda>(Util.ToInt32(vendaId));
            if (objVenda.Situacao == SituacoesVenda.Finalizada_com_Erro || (objVenda.Situacao == SituacoesVenda.Cancelada && objVenda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFeSAT))
            {
                return new object[] { new { VendaGuid = objVenda.Guid } };
            }
            else
            {
                if (Parametros.GerarLogsAdicionais)
                    Util.GerarLog(TiposLog.Servico_QueuePublisher, string.Format("Ignorando replicação de cancelamento - vendaId: {0}, Situação: {1}, TipoDocumentoFiscal: {2}", objVenda.Id, objVenda.Situacao.GetDescription(), objVenda.TipoDocumentoFiscal.GetDescription()));
                return null;
            }
        }
    }
}
