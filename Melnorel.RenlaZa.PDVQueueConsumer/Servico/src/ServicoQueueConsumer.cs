/*
 * Host of the queue consumer as the Windows service PDVQueueConsumer (the name that the Replicador
 * and the PDVQueuePublisher start and KillServicesAndProcess stops). OnStart loads the settings and
 * runs QueueConsumer on its own background thread; OnStop asks it to end and waits for the batch it
 * is handing on.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.PDVQueueConsumer
{
    public class ServicoQueueConsumer : ServiceBase
    {
        private QueueConsumer queueConsumer;
        private Thread threadConsumer;

        public ServicoQueueConsumer()
        {
            ServiceName = "PDVQueueConsumer";
        }

        static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new ServicoQueueConsumer() });
        }

        protected override void OnStart(string[] args)
        {
            CacheDados.ExecutandoAplicativoQueueConsumer = true;
            Parametros.Carregar();
            Util.GerarLog(TiposLog.Servico_QueueConsumer, "Serviço iniciado");

            queueConsumer = new QueueConsumer();
            threadConsumer = new Thread(queueConsumer.Inicializar) { IsBackground = true };
            threadConsumer.Start();
        }

        protected override void OnStop()
        {
            queueConsumer.Encerrar();
            threadConsumer.Join(TimeSpan.FromSeconds(30));
            Util.GerarLog(TiposLog.Servico_QueueConsumer, "Serviço parado");
        }
    }
}
