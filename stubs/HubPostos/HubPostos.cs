/*
 * Stand-in for the maker's receipt hub (a remote service the code names but does not hold).
 * Inicializar checks that the hub folder can be used; EnviarComprovanteVendaHubPostos writes the
 * queued sale's receipt data as one JSON file in that folder, which plays the hub.
 * Folder: $RENLAZA_HUBPOSTOS, default /var/lib/renlaza/hubpostos.
 */
using System;
using System.IO;
using Melnorel.RenlaZa.Data;

namespace Melnorel.RenlaZa.Business
{
    public static class HubPostos
    {
        private static string pasta => Environment.GetEnvironmentVariable("RENLAZA_HUBPOSTOS") ?? "/var/lib/renlaza/hubpostos";

        public static ResultadoMetodo Inicializar()
        {
            try
            {
                Directory.CreateDirectory(pasta);
                return new ResultadoMetodo(true, null);
            }
            catch (Exception ex)
            {
                return new ResultadoMetodo(false, "Hub Postos indisponível: " + ex.Message);
            }
        }

        public static ResultadoMetodo EnviarComprovanteVendaHubPostos(FilaEnvioVendaVeloe fila)
        {
            try
            {
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    fila.Identificacao,
                    IdVenda = fila.Venda.Id,
                    fila.Venda.ValorTotalLiquido,
                    fila.Venda.DataHoraInicioOperacaoCPU,
                    fila.NumeroTerminalResponsavel
                });
                File.WriteAllText(Path.Combine(pasta, "venda_" + fila.Venda.Id + ".json"), json);
                return new ResultadoMetodo(true, null);
            }
            catch (Exception ex)
            {
                return new ResultadoMetodo(false, ex.Message);
            }
        }
    }
}
