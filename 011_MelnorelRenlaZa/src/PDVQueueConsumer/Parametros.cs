/*
 * Settings of the queue consumer that DataLake and CRM read (this class is not in the repository; only
 * the members they use are here). The consumer's host, which is not in the repository either, sets
 * them: ModoDesenvolvimento picks the CRM's test address, GerarLogsAdicionais turns on the extra
 * logs, EnviarDadosHomologacao makes a consumer in test mode post for real instead of simulating.
 */
namespace Melnorel.RenlaZa.PDVQueueConsumer
{
    public static class Parametros
    {
        public static bool ModoDesenvolvimento { get; set; }
        public static bool GerarLogsAdicionais { get; set; }
        public static bool EnviarDadosHomologacao { get; set; }
    }
}
