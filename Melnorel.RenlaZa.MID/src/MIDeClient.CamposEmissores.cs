/*
 * Fetches the issuers managed by the local invoice service over HTTP and maps each one to an
 * EmissorMIDe holding its tax ID and lookup address. The response is read dynamically, and each
 * item's nested JSON is parsed for the address. In development mode a shared static field also
 * keeps the issuer's tax ID for tests.
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.MID
{
    public static partial class MIDeClient
    {
        /// <summary>
        /// Área para variáveis do tipo string
        /// </summary>
        static string urlMIDeClient = "http://localhost:8089/";
        /// <summary>
        /// Overwritten by each issuer read in development mode, so it ends up holding the last
        /// issuer's tax ID.
        /// </summary>
        static string cnpjContribuinteParaMIDeTeste = string.Empty;

        /// <summary>
        /// Área para variáveis do tipo bool
        /// </summary>
        static bool midCentralContingencia = false;
        static bool ufExigeIdentificacaoConsumidorEmissaoNFCeContingencia = false;
        static bool jaConsultouParametrosContingencia = false;

        public static IList<EmissorMIDe> GetEmissores()
        {
            List<EmissorMIDe> emissores = new List<EmissorMIDe>();

            try
            {
                string url = urlMIDeClient + "Client/GetEmissores";
                // Each dynamic item is expected to carry CNPJ and dadosEmissor, a JSON string.
                var mideEmissores = HttpRequest.Get<dynamic>(url, TiposLog.NFCe);

                if (mideEmissores != null && mideEmissores.Count > 0)
                {
                    foreach (var dadosEmissor in mideEmissores)
                    {
                        // Items without dadosEmissor are skipped rather than added without an
                        // address.
                        if (dadosEmissor != null && dadosEmissor.dadosEmissor != null)
                        {
                            // dadosEmissor is itself JSON, so it is parsed a second time to reach
                            // UrlDanfeConsulta.
                            var dadosEmissorDser = Util.ToObjectFromJson<dynamic>((string)dadosEmissor.dadosEmissor);
                            emissores.Add(new EmissorMIDe { CNPJ = dadosEmissor.CNPJ, URLConsultaDanfePorChaveAcesso = dadosEmissorDser.UrlDanfeConsulta });
                            if (CacheDados.ModoDesenvolvimento)
                                cnpjContribuinteParaMIDeTeste = Util.ObterApenasNumeros(((string)dadosEmissor.CNPJ).Trim());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a missing dynamic member, stops the loop here; issuers
                // already added are still returned.
                tratarExcecao(ex, TiposLog.NFCe);
            }

            return emissores;
        }
    }
}
