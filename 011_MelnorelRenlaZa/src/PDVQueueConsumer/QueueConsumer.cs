/*
 * The queue consumer (not in the repository): only the member DataLake reads is here. ModoTeste is
 * set by the consumer's host when it runs as a test version; DataLake then only logs what it would
 * send, unless Parametros.EnviarDadosHomologacao is on.
 */
namespace Melnorel.RenlaZa.PDVQueueConsumer
{
    public class QueueConsumer
    {
        public static bool ModoTeste { get; set; }
    }
}
