/*
 * Part of the Service Bus stand-in (see Microsoft.Azure.ServiceBus/QueueClient.cs): a Service Bus
 * connection string ("Endpoint=sb://host[:port]/;SharedAccessKeyName=...;SharedAccessKey=...") read
 * as the RabbitMQ broker its queues live on: the endpoint's host and port (5672 when none), the key
 * name as the broker's user and the key as its password. Compiled into both stand-in assemblies.
 */
using System;
using System.Collections.Generic;
using RabbitMQ.Client;

namespace Melnorel.RenlaZa.Stubs.ServiceBus
{
    internal static class ConexaoBroker
    {
        public static ConnectionFactory CriarFabrica(string connectionString)
        {
            var campos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string parte in (connectionString ?? string.Empty).Split(';'))
            {
                int pos = parte.IndexOf('=');
                if (pos > 0)
                    campos[parte.Substring(0, pos).Trim()] = parte.Substring(pos + 1).Trim();
            }
            if (!campos.TryGetValue("Endpoint", out string endpoint) || !Uri.TryCreate(endpoint, UriKind.Absolute, out Uri uri))
                throw new ArgumentException("Connection string sem Endpoint válido", nameof(connectionString));

            var fabrica = new ConnectionFactory { HostName = uri.Host, Port = uri.IsDefaultPort || uri.Port <= 0 ? 5672 : uri.Port };
            if (campos.TryGetValue("SharedAccessKeyName", out string usuario))
                fabrica.UserName = usuario;
            if (campos.TryGetValue("SharedAccessKey", out string senha))
                fabrica.Password = senha;
            return fabrica;
        }
    }
}
