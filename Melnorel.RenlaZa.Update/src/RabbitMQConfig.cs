namespace Melnorel.RenlaZa
{
    /// <summary>
    /// Configuração do RabbitMQ instalado pela atualização (Update.verificarInstalacaoRabbitMQ).
    /// </summary>
    public static class RabbitMQConfig
    {
        /// <summary>
        /// Versão do instalador rabbitmq-server-{VersaoRabbit}.exe procurado na pasta de requisitos.
        /// A série 3.7.15 a 3.7.18 é a que roda sobre o Erlang 20.3 (otp_win*_20.3.exe) que a
        /// atualização instala antes dele.
        /// </summary>
        public static string VersaoRabbit => "3.7.18";
    }
}
