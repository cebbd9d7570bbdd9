/*
 * Host of the queue publisher as the Windows service PDVQueuePublisher (the name that the
 * Replicador starts and KillServicesAndProcess stops). OnStart loads the settings and runs one
 * QueuePublisher on its own background thread for each database listed in cfwin.ini
 * (BANCODADOS_REPLICADOR); the threads never return, so OnStop only logs.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading;
using Melnorel.RenlaZa.DAO;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.PDVQueuePublisher
{
    public class ServicoQueuePublisher : ServiceBase
    {
        public ServicoQueuePublisher()
        {
            ServiceName = "PDVQueuePublisher";
        }

        static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new ServicoQueuePublisher() });
        }

        protected override void OnStart(string[] args)
        {
            CacheDados.ExecutandoAplicativoQueuePublisher = true;
            Parametros.Carregar();

            List<ConexaoBancoDados> listaConexoes;
            Parametros.ObterConfiguracoesBancoDados(out listaConexoes);
            Util.GerarLog(TiposLog.Servico_QueuePublisher, string.Format("Serviço iniciado - bancos de dados: {0}", listaConexoes.Count));

            foreach (ConexaoBancoDados conexao in listaConexoes)
                new Thread(new QueuePublisher().Inicializar) { IsBackground = true }.Start(conexao);
        }

        protected override void OnStop()
        {
            Util.GerarLog(TiposLog.Servico_QueuePublisher, "Serviço parado");
        }
    }
}
