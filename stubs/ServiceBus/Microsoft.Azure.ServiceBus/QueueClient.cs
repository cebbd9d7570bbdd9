/*
 * Stand-in for the Azure Service Bus client (package Microsoft.Azure.ServiceBus, assembly and
 * namespace Microsoft.Azure.ServiceBus), whose cloud namespace the D-TEF POS queues live in and
 * which does not run under Mono. Only the members part 005 (ControladorPOSDTEF, InteracaoPOSDTEF)
 * calls. Each Service Bus queue is the RabbitMQ queue of the same name on the broker the
 * connection string names (ConexaoBroker): SendAsync publishes the message body with its session
 * ids as headers; RegisterMessageHandler consumes the queue, handing each message to the handler
 * with at most MaxConcurrentCalls at once, its delivery tag as lock token and sequence number;
 * CompleteAsync acknowledges it (or AutoComplete after the handler returns); a handler that throws
 * is reported to the exception handler and its message abandoned, as the client's pump does
 * whatever AutoComplete says: back in the queue at once with its delivery count (a header) one
 * higher, and at the queue's default maximum of 10 deliveries moved instead to its dead-letter
 * queue, the RabbitMQ queue <name>/$DeadLetterQueue.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Melnorel.RenlaZa.Stubs.ServiceBus;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace Microsoft.Azure.ServiceBus
{
    public interface IQueueClient
    {
        void RegisterMessageHandler(Func<Message, CancellationToken, Task> handler, MessageHandlerOptions messageHandlerOptions);
        Task CompleteAsync(string lockToken);
        Task SendAsync(Message message);
    }

    public class QueueClient : IQueueClient
    {
        private const string CabecalhoSessionId = "SessionId", CabecalhoReplyToSessionId = "ReplyToSessionId", CabecalhoDeliveryCount = "DeliveryCount";
        private const int MaxDeliveryCount = 10;
        private readonly ConnectionFactory fabrica;
        private readonly object travaCanal = new object();
        private IConnection conexao;
        private IModel canal;

        public string QueueName { get; }

        public QueueClient(string connectionString, string entityPath)
        {
            fabrica = ConexaoBroker.CriarFabrica(connectionString);
            QueueName = entityPath;
        }

        // The broker is reached at the first operation, as the client opens its link then.
        private IModel obterCanal()
        {
            if (canal == null || !canal.IsOpen)
            {
                if (conexao == null || !conexao.IsOpen)
                    conexao = fabrica.CreateConnection();
                canal = conexao.CreateModel();
            }
            return canal;
        }

        public Task SendAsync(Message message)
        {
            lock (travaCanal)
            {
                IModel modelo = obterCanal();
                IBasicProperties propriedades = modelo.CreateBasicProperties();
                propriedades.Persistent = true;
                propriedades.Headers = new Dictionary<string, object>();
                if (message.SessionId != null)
                    propriedades.Headers[CabecalhoSessionId] = message.SessionId;
                if (message.ReplyToSessionId != null)
                    propriedades.Headers[CabecalhoReplyToSessionId] = message.ReplyToSessionId;
                modelo.BasicPublish(string.Empty, QueueName, propriedades, message.Body ?? new byte[0]);
            }
            return Task.CompletedTask;
        }

        public void RegisterMessageHandler(Func<Message, CancellationToken, Task> handler, MessageHandlerOptions messageHandlerOptions)
        {
            int simultaneas = Math.Max(1, messageHandlerOptions.MaxConcurrentCalls);
            SemaphoreSlim vagas = new SemaphoreSlim(simultaneas);
            lock (travaCanal)
            {
                IModel modelo = obterCanal();
                modelo.BasicQos(0, (ushort)simultaneas, false);
                EventingBasicConsumer consumidor = new EventingBasicConsumer(modelo);
                consumidor.Received += (origem, entrega) =>
                {
                    byte[] corpo = entrega.Body.ToArray();
                    Message mensagem = new Message(corpo);
                    mensagem.SessionId = lerCabecalho(entrega.BasicProperties, CabecalhoSessionId);
                    mensagem.ReplyToSessionId = lerCabecalho(entrega.BasicProperties, CabecalhoReplyToSessionId);
                    mensagem.SystemProperties.SequenceNumber = (long)entrega.DeliveryTag;
                    mensagem.SystemProperties.LockToken = entrega.DeliveryTag.ToString();
                    vagas.Wait();
                    Task.Run(async () =>
                    {
                        try
                        {
                            await handler(mensagem, CancellationToken.None);
                            if (messageHandlerOptions.AutoComplete)
                                await CompleteAsync(mensagem.SystemProperties.LockToken);
                        }
                        catch (Exception ex)
                        {
                            await messageHandlerOptions.ExceptionReceivedHandler(new ExceptionReceivedEventArgs(ex));
                            lock (travaCanal)
                            {
                                IBasicProperties propriedades = entrega.BasicProperties;
                                propriedades.Headers = propriedades.Headers ?? new Dictionary<string, object>();
                                int entregas = Convert.ToInt32(lerCabecalho(propriedades, CabecalhoDeliveryCount) ?? "0") + 1;
                                propriedades.Headers[CabecalhoDeliveryCount] = entregas;
                                string destino = QueueName;
                                if (entregas >= MaxDeliveryCount)
                                    modelo.QueueDeclare(destino = QueueName + "/$DeadLetterQueue", true, false, false, null);
                                modelo.BasicPublish(string.Empty, destino, propriedades, corpo);
                                modelo.BasicAck(entrega.DeliveryTag, false);
                            }
                        }
                        finally
                        {
                            vagas.Release();
                        }
                    });
                };
                modelo.BasicConsume(QueueName, false, consumidor);
            }
        }

        public Task CompleteAsync(string lockToken)
        {
            lock (travaCanal)
                obterCanal().BasicAck(ulong.Parse(lockToken), false);
            return Task.CompletedTask;
        }

        private static string lerCabecalho(IBasicProperties propriedades, string nome)
        {
            if (propriedades?.Headers == null || !propriedades.Headers.TryGetValue(nome, out object valor) || valor == null)
                return null;
            return valor is byte[] bytes ? Encoding.UTF8.GetString(bytes) : valor.ToString();
        }
    }

    public class Message
    {
        public byte[] Body { get; set; }
        public string SessionId { get; set; }
        public string ReplyToSessionId { get; set; }
        public SystemPropertiesCollection SystemProperties { get; } = new SystemPropertiesCollection();

        public Message()
        {
        }

        public Message(byte[] body)
        {
            Body = body;
        }

        public class SystemPropertiesCollection
        {
            public long SequenceNumber { get; internal set; }
            public string LockToken { get; internal set; }
        }
    }

    public class MessageHandlerOptions
    {
        public MessageHandlerOptions(Func<ExceptionReceivedEventArgs, Task> exceptionReceivedHandler)
        {
            ExceptionReceivedHandler = exceptionReceivedHandler;
        }

        public Func<ExceptionReceivedEventArgs, Task> ExceptionReceivedHandler { get; }
        public int MaxConcurrentCalls { get; set; } = 1;
        public bool AutoComplete { get; set; } = true;
    }

    public class ExceptionReceivedEventArgs : EventArgs
    {
        public ExceptionReceivedEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }
}
