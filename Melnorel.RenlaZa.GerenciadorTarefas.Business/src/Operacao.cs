/*
 * Runs and supervises queue workers: IniciarOperacoes builds one MonitorFilaTarefas per print
 * routing, plus one for the SAT routing when it is present and active, and starts each on its own
 * thread. Each monitor's warning, error and end events are routed back into this class. Warnings
 * and errors are forwarded through EventoAvisoMonitoramento, and an error outside shutdown leads
 * to a 10 second wait and a restart with the same settings. EncerrarOperacoes sets the shared
 * shutdown flag and asks every monitor to stop. EventoAvisoEncerramento fires once no monitor in
 * the list remains alive.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ImpressoraNaoFiscal;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Melnorel.RenlaZa.GerenciadorTarefas.Business
{
    using ImpressoraNaoFiscal = Melnorel.RenlaZa.ImpressoraNaoFiscal.ImpressoraNaoFiscal;

    public static class Operacao
    {
        /// <summary>
        /// Monitors created at startup, checked under lockObject when deciding whether every worker
        /// has ended. It stays null until IniciarOperacoes runs.
        /// </summary>
        private static List<MonitorFilaTarefas> monitoresFilaTarefas;
        /// <summary>
        /// Once true, error handlers stop monitors instead of restarting them. It is never reset to
        /// false.
        /// </summary>
        private static bool encerramentoSolicitado = false;
        
        /// <summary>
        /// Serializes end handling, because end notifications can arrive from several worker
        /// threads at once.
        /// </summary>
        private static object lockObject = new object();

        public delegate void DelegateEventoAvisoEncerramento();
        /// <summary>
        /// Raised with no arguments when every monitor is marked Encerrado, or straight away on
        /// shutdown if no monitor was ever created.
        /// </summary>
        public static event DelegateEventoAvisoEncerramento EventoAvisoEncerramento;

        /// <summary>
        /// The erro argument is true for errors raised by a monitor and false for plain warnings.
        /// </summary>
        public delegate void DelegateEventoAvisoMonitoramento(string descricaoFilaTarefas, string msgErro, bool erro);
        public static event DelegateEventoAvisoMonitoramento EventoAvisoMonitoramento;



        /// <summary>
        /// Steps run in order: logging, the per-thread printer setting, the application information
        /// load, then the list. Print queues start first. The SAT queue starts only if its routing
        /// is non-null and has MonitoramentoAtivo set.
        /// </summary>
        public static void IniciarOperacoes(List<ConexaoBancoDados> conexoesBD, List<RoteamentoFilaImpressao> roteamentosFilasImpressao, RoteamentoFilaSAT roteamentoFilaSAT)
        {
            Util.GerarLog(TiposLog.GerenciadorFilas, "Gerenciador de Filas - Iniciando aplicativo");

            ImpressoraNaoFiscal.UtilizarInstanciasDiferentesImpressoraPorThread = true; //Necessário pois cada fila terá sua thread e poderá tratar uma impressora diferente.

            Fiscal.CarregarInformacoesAplicativo();

            monitoresFilaTarefas = new List<MonitorFilaTarefas>();

            foreach (RoteamentoFilaImpressao roteamentoFilaImpressao in roteamentosFilasImpressao)
            {
                MonitorFilaTarefas monitorFilaImpressao = iniciarThreadMonitorFilaTarefas(roteamentoFilaImpressao, TiposTarefa.Impressao, conexoesBD);
                monitoresFilaTarefas.Add(monitorFilaImpressao);

                Util.GerarLog(TiposLog.GerenciadorFilas, "Gerenciador de Filas - Iniciado monitoramento da fila ID = " + roteamentoFilaImpressao.IdFila.ToString() + " (Fila de impressão)");
            }

            if (roteamentoFilaSAT != null && roteamentoFilaSAT.MonitoramentoAtivo)
            {
                MonitorFilaTarefas monitorFilaSAT = iniciarThreadMonitorFilaTarefas(roteamentoFilaSAT, TiposTarefa.ComandosSAT, conexoesBD);
                monitoresFilaTarefas.Add(monitorFilaSAT);

                Util.GerarLog(TiposLog.GerenciadorFilas, "Gerenciador de Filas - Iniciado monitoramento da fila ID = " + roteamentoFilaSAT.IdFila.ToString() + " (Fila de comandos SAT)");
            }
        }

        /// <summary>
        /// Restart path that rebuilds a monitor from an existing one, picking the routing that
        /// matches TipoTarefas. Any other task type throws, and the caller's catch logs the
        /// failure.
        /// </summary>
        private static MonitorFilaTarefas iniciarThreadMonitorFilaTarefas(MonitorFilaTarefas monitor)
        {
            if (monitor.TipoTarefas == TiposTarefa.Impressao)
                return iniciarThreadMonitorFilaTarefas(monitor.RoteamentoFilaImpressao, monitor.TipoTarefas, monitor.ConexoesBancoDados);
            else if (monitor.TipoTarefas == TiposTarefa.ComandosSAT)
                return iniciarThreadMonitorFilaTarefas(monitor.RoteamentoFilaSAT, monitor.TipoTarefas, monitor.ConexoesBancoDados);
            else
                throw new Exception("Tipo de tarefa desconhecida!");
        }

        private static MonitorFilaTarefas iniciarThreadMonitorFilaTarefas(RoteamentoFilaSAT roteamentoFilaSAT, TiposTarefa tipoTarefa, List<ConexaoBancoDados> conexoesBD)
        {
            MonitorFilaTarefas monitorFilaTarefas = new MonitorFilaTarefas(roteamentoFilaSAT, tipoTarefa, conexoesBD);
            
            monitorFilaTarefas = dispararThreadMonitorFilaTarefas(monitorFilaTarefas);

            return monitorFilaTarefas;
        }

        private static MonitorFilaTarefas iniciarThreadMonitorFilaTarefas(RoteamentoFilaImpressao roteamentoFilaImpressao, TiposTarefa tipoTarefa, List<ConexaoBancoDados> conexoesBD)
        {
            MonitorFilaTarefas monitorFilaTarefas = new MonitorFilaTarefas(roteamentoFilaImpressao, tipoTarefa, conexoesBD);

            monitorFilaTarefas = dispararThreadMonitorFilaTarefas(monitorFilaTarefas);

            return monitorFilaTarefas;
        }

        /// <summary>
        /// Handlers are attached before Start so that events raised by Inicializar on the new
        /// thread already reach this class. The same instance is returned.
        /// </summary>
        private static MonitorFilaTarefas dispararThreadMonitorFilaTarefas(MonitorFilaTarefas monitorFilaTarefas)
        {
            monitorFilaTarefas.EventoErroMonitoramento += new MonitorFilaTarefas.DelegateEventoErroMonitoramento(monitorFilaTarefas_EventoErroMonitoramento);

            monitorFilaTarefas.EventoEncerramentoMonitoramento += new MonitorFilaTarefas.DelegateEventoEncerramentoMonitoramento(monitorFilaTarefas_EventoEncerramentoMonitoramento);

            monitorFilaTarefas.EventoAvisoMonitoramento += new MonitorFilaTarefas.DelegateEventoAvisoMonitoramento(monitorFilaTarefas_EventoAvisoMonitoramento);

            // A Thread created this way is a foreground thread by default, so it keeps the process
            // alive until Inicializar returns.
            Thread threadMonitor = new Thread(monitorFilaTarefas.Inicializar);

            threadMonitor.Start();

            return monitorFilaTarefas;
        }

        private static void monitorFilaTarefas_EventoAvisoMonitoramento(MonitorFilaTarefas monitor, string msgAviso)
        {
            EventoAvisoMonitoramento(monitor.DescricaoFilaTarefas, msgAviso, false);
        }

        /// <summary>
        /// Monitors are matched by IdFilaTarefas, not by reference, so a monitor marks the list
        /// entry of its queue. Example: with three monitors, two already Encerrado, the
        /// third's end clears aindaExistemMonitoresVivos and raises EventoAvisoEncerramento.
        /// </summary>
        private static void monitorFilaTarefas_EventoEncerramentoMonitoramento(MonitorFilaTarefas monitor)
        {
            lock (lockObject)
            {
                //Verifica se todas as outras threads foram encerradas, se sim avisa que encerrou o monitoramento, caso contrário mantém aberto:
                bool aindaExistemMonitoresVivos = false;
                foreach (MonitorFilaTarefas fila in monitoresFilaTarefas)
                {
                    if (monitor.IdFilaTarefas == fila.IdFilaTarefas)
                        fila.Encerrado = true;

                    if (!fila.Encerrado)
                        aindaExistemMonitoresVivos = true;
                }
                
                if (!aindaExistemMonitoresVivos)
                    EventoAvisoEncerramento();
            }
        }

        /// <summary>
        /// During shutdown an error counts as an end. Otherwise the error is reported and the
        /// worker is restarted after a wait.
        /// </summary>
        private static void monitorFilaTarefas_EventoErroMonitoramento(MonitorFilaTarefas monitor, string msgErro)
        {
            if (encerramentoSolicitado)
            {
                monitor.Encerrado = true;
                monitorFilaTarefas_EventoEncerramentoMonitoramento(monitor);
            }
            else
            {
                EventoAvisoMonitoramento(monitor.DescricaoFilaTarefas, msgErro, true);

                //Problema na thread, reinicia:
                try
                {
                    Util.GerarLog(TiposLog.GerenciadorFilas, string.Format("Preparando reinício do monitoramento da fila de {0} número {1}", monitor.TipoTarefas.GetDescription(), monitor.IdFilaTarefas.ToString()));

                    //Aguarda 10 segundos para reiniciar (Visto que no ERRO 2002 do SQL Server, de impossível acesso à instância do SQL Server, nem espera o tempo para a conexão expirar (Timeout),
                    //e reinicia a thread repetidamente, em segundo plano e consumindo recursos):
                    for (int i = 1; i <= 20; i++)
                    {
                        // 20 sleeps of 500 ms give the 10 second delay. Checking the flag after
                        // each sleep means a shutdown request is noticed within about half a
                        // second.
                        Thread.Sleep(500);

                        //Verifica se solicitaram encerramento logo após cada sleep:
                        if (encerramentoSolicitado)
                            break;
                    }

                    if (encerramentoSolicitado)
                    {
                        //Força o encerramento do monitor (caso a falha tenhja ocorrido estando no aguardo do sleep) e a verificação de término:
                        monitor.Encerrado = true;
                        monitorFilaTarefas_EventoEncerramentoMonitoramento(monitor);

                        return; //Já encerrou, não reinicia a thread
                    }
                    
                    //Reinicia thread monitora da fila, com as mesmas configurações:
                    MonitorFilaTarefas novoMonitor = iniciarThreadMonitorFilaTarefas(monitor);
                    // The list entry for this queue is replaced, so shutdown reaches the new monitor.
                    lock (lockObject)
                    {
                        int indice = monitoresFilaTarefas.FindIndex(m => m.IdFilaTarefas == monitor.IdFilaTarefas);
                        if (indice >= 0)
                            monitoresFilaTarefas[indice] = novoMonitor;

                        if (encerramentoSolicitado)
                            novoMonitor.Encerrar();
                    }
                    monitor = novoMonitor;

                    Util.GerarLog(TiposLog.GerenciadorFilas, string.Format("Reiniciou monitoramento da fila de {0} número {1}", monitor.TipoTarefas.GetDescription(), monitor.IdFilaTarefas));
                }
                catch (Exception e)
                {
                    // A failed restart is only logged. No further retry is made from here for this
                    // queue.
                    Util.GerarLog(TiposLog.GerenciadorFilas, string.Format("ERRO ao tentar reiniciar o monitoramento da fila de {0} número {1}: {2}", monitor.TipoTarefas.GetDescription(), monitor.IdFilaTarefas, Util.GetExceptionDetails(e)));
                }
            }
        }

        public static void EncerrarOperacoes()
        {
            // Set first so that errors raised while monitors are stopping take the end path
            // instead of restarting.
            encerramentoSolicitado = true;

            if (monitoresFilaTarefas.IsNullOrEmpty())
            {
                EventoAvisoEncerramento(); //Sempre deixar esta chamada logo após a verificação do is null da lista, pois será chamado ao executar esta rotina caso solicitaram encerramento antes da lista ter sido inicializada (neste caso não tem monitor algum para encerrar)
            }
            else
            {
                // Encerrar only requests the stop. EventoAvisoEncerramento is raised later from
                // the end handler, once the last monitor reports. The lock keeps a restart from
                // replacing a list entry during the loop.
                lock (lockObject)
                {
                    foreach (MonitorFilaTarefas monitorFilaImpressao in monitoresFilaTarefas)
                        monitorFilaImpressao.Encerrar();
                }
            }

            Util.GerarLog(TiposLog.GerenciadorFilas, "Solicitado o encerramento do aplicativo 'Gerenciador de Filas' do Posto Fácil");
        }
    }
}
