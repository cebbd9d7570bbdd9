/*
 * The queue consumer of the data-lake messages that the publisher (part 026) puts in the queue.
 * Inicializar runs on the service's thread until Encerrar: it takes the
 * data-lake settings from the CRM (CRM.getConfigDataLake), reads the messages of the RabbitMQ queue
 * beltaroDL (each one a MensagemDataLake as JSON, encrypted with the data key, UTF-8 encoded) in
 * batches of up to 100, hands each batch to DataLake.Send, which groups it by store, kind and date,
 * and acknowledges the batch only after Send returned; a failure leaves the batch in the queue for
 * the next attempt. ModoTeste is set by the consumer's start when it runs as a test version; DataLake
 * then only logs what it would send, unless Parametros.EnviarDadosHomologacao is on.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.DataLake_Json_Classes;
using RabbitMQ.Client;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Text;
using System.Threading;

namespace Melnorel.RenlaZa.PDVQueueConsumer
{
    public class QueueConsumer
    {
        public static bool ModoTeste { get; set; }

        /// <summary>
        /// The publisher's queue: declared with the same arguments as there.
        /// </summary>
        private const string nomeFila = "beltaroDL";
        private const int maxMensagensLote = 100;
        private readonly ManualResetEvent encerramentoSolicitado = new ManualResetEvent(false);

        public void Inicializar()
        {
            Util.GerarLog(TiposLog.Servico_QueueConsumer, "Inicializando - " + string.Format("Versao de {0}", ModoTeste ? "testes" : "produção"));
            while (!encerramentoSolicitado.WaitOne(0))
            {
                try
                {
                    consumir();
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Servico_QueueConsumer, "ERRO ao consumir a fila: " + Util.GetExceptionDetails(ex) + ". Vai aguardar 1 minuto para tentar novamente.");
                    encerramentoSolicitado.WaitOne(TimeSpan.FromMinutes(1));
                }
            }
            Util.GerarLog(TiposLog.Servico_QueueConsumer, "Consumo da fila encerrado");
        }

        /// <summary>
        /// Stops the loop once the batch in hand is handed on; waits are cut short.
        /// </summary>
        public void Encerrar()
        {
            encerramentoSolicitado.Set();
        }

        private void consumir()
        {
            if (CRM.getConfigDataLake() == null)
            {
                Util.GerarLog(TiposLog.Servico_QueueConsumer, "Não obteve do CRM as configurações do Data Lake. Vai aguardar 10 minutos para consultar novamente.");
                encerramentoSolicitado.WaitOne(TimeSpan.FromMinutes(10));
                return;
            }

            using (IConnection conexao = configurarConexaoFila().CreateConnection())
            using (IModel canal = conexao.CreateModel())
            {
                canal.QueueDeclare(queue: nomeFila, durable: true, exclusive: false, autoDelete: false, arguments: null);

                while (!encerramentoSolicitado.WaitOne(0))
                {
                    var lote = new List<MensagemDataLake>();
                    ulong ultimaEntrega = 0;
                    BasicGetResult resultado;
                    while (lote.Count < maxMensagensLote && (resultado = canal.BasicGet(nomeFila, false)) != null)
                    {
                        try
                        {
                            string mensagem = Util.Descriptografar(Constantes.ChaveCriptografiaDados, Encoding.UTF8.GetString(resultado.Body.ToArray()));
                            lote.Add(Util.ToObjectFromJson<MensagemDataLake>(mensagem));
                            ultimaEntrega = resultado.DeliveryTag;
                        }
                        catch (Exception ex)
                        {
                            // Uma mensagem ilegível nunca seria enviada: sai da fila para não travá-la.
                            Util.GerarLog(TiposLog.Servico_QueueConsumer, "Mensagem inválida descartada: " + Util.GetExceptionDetails(ex));
                            canal.BasicReject(resultado.DeliveryTag, false);
                        }
                    }

                    if (lote.Count == 0)
                    {
                        encerramentoSolicitado.WaitOne(TimeSpan.FromSeconds(5));
                        continue;
                    }

                    if (Parametros.GerarLogsAdicionais)
                        Util.GerarLog(TiposLog.Servico_QueueConsumer, string.Format("Enviando {0} mensagens da fila ao Data Lake", lote.Count));

                    // The settings the CRM gave stay for 24 hours, and with them the token of the Data Lake.
                    DataLake dataLake = CRM.getConfigDataLake();
                    if (dataLake == null)
                        throw new Exception("Não obteve do CRM as configurações do Data Lake");
                    dataLake.Send(lote);
                    canal.BasicAck(ultimaEntrega, true);
                }
            }
        }

        /// <summary>
        /// Host and port from ServidorFila.Ip and ServidorFila.Porta (localhost and 5672 when blank) and
        /// the credentials from CacheDados, as the publisher connects.
        /// </summary>
        private ConnectionFactory configurarConexaoFila()
        {
            string servidor = ConfigurationManager.AppSettings["ServidorFila.Ip"];
            string porta = ConfigurationManager.AppSettings["ServidorFila.Porta"];
            return new ConnectionFactory()
            {
                HostName = Util.IsNullOrTrimEmpty(servidor) ? "localhost" : servidor,
                Port = Util.IsNullOrTrimEmpty(porta) ? 5672 : Util.ToInt32(porta),
                UserName = CacheDados.UsuarioRabbitMQFilaDataLake,
                Password = CacheDados.SenhaRabbitMQFilaDataLake
            };
        }
    }
}
