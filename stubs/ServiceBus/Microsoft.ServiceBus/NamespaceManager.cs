/*
 * Stand-in for the Service Bus management client (package WindowsAzure.ServiceBus, assembly
 * Microsoft.ServiceBus: NamespaceManager, Messaging.QueueDescription), which fails under Mono. Only
 * the members part 005 (ControladorPOSDTEF.criarFilaServiceBus) calls, on the RabbitMQ broker the
 * connection string names (ConexaoBroker): QueueExists asks the broker for the queue (a passive
 * declaration), CreateQueue declares it durable with the description's message time-to-live as its
 * x-message-ttl. The lock duration is kept in the description only: a message the consumer has not
 * acknowledged stays with it until its channel closes.
 */
using System.Collections.Generic;
using Melnorel.RenlaZa.Stubs.ServiceBus;
using Microsoft.ServiceBus.Messaging;
using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;

namespace Microsoft.ServiceBus
{
    public class NamespaceManager
    {
        private readonly ConnectionFactory fabrica;

        private NamespaceManager(ConnectionFactory fabrica)
        {
            this.fabrica = fabrica;
        }

        public static NamespaceManager CreateFromConnectionString(string connectionString)
        {
            return new NamespaceManager(ConexaoBroker.CriarFabrica(connectionString));
        }

        public bool QueueExists(string path)
        {
            using (IConnection conexao = fabrica.CreateConnection())
            using (IModel canal = conexao.CreateModel())
            {
                try
                {
                    canal.QueueDeclarePassive(path);
                    return true;
                }
                catch (OperationInterruptedException ex) when (ex.ShutdownReason?.ReplyCode == 404)
                {
                    return false;
                }
            }
        }

        public QueueDescription CreateQueue(QueueDescription description)
        {
            var argumentos = new Dictionary<string, object>();
            if (description.DefaultMessageTimeToLive > System.TimeSpan.Zero)
                argumentos["x-message-ttl"] = (long)description.DefaultMessageTimeToLive.TotalMilliseconds;
            using (IConnection conexao = fabrica.CreateConnection())
            using (IModel canal = conexao.CreateModel())
                canal.QueueDeclare(description.Path, true, false, false, argumentos);
            return description;
        }
    }
}

namespace Microsoft.ServiceBus.Messaging
{
    public class QueueDescription
    {
        public QueueDescription(string path)
        {
            Path = path;
        }

        public string Path { get; }
        public System.TimeSpan DefaultMessageTimeToLive { get; set; } = System.TimeSpan.MaxValue;
        public System.TimeSpan LockDuration { get; set; } = System.TimeSpan.FromMinutes(1);
    }
}
