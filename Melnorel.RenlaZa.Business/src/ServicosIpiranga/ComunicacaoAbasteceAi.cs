/*
 * Obtains the bearer tokens of the Abastece Aí (Ipiranga) service for the QR code flow, through the
 * HttpClient given by the caller. ObterToken uses the client credentials from the integration
 * settings; ObterTokenQrCode uses the terminal credentials returned by the sign-up. Both post
 * client_credentials to the settings' token URL and return the access token, or an empty string
 * when no settings are found. Settings come from the remote parameter and are cached locally,
 * like ParametrosComunicacaoIpiranga does for KMV.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business.ServicosIpiranga
{
    public class ComunicacaoAbasteceAi
    {
        private readonly HttpClient _client;

        /// <summary>
        /// Null when no settings were found or they failed to parse.
        /// </summary>
        public ValorParametroIntegracaoAbasteceAi ParametrosAbasteceAi;

        public ComunicacaoAbasteceAi(HttpClient client)
        {
            _client = client;
            ParametrosAbasteceAi = ObterParametros();
        }

        /// <summary>
        /// Token inicial, obtido com as credenciais da integração
        /// </summary>
        public string ObterToken()
        {
            if (ParametrosAbasteceAi == null)
                return string.Empty;

            return ObterTokenQrCode(ParametrosAbasteceAi.ClientId, ParametrosAbasteceAi.ClientSecret);
        }

        /// <summary>
        /// Token obtido com as credenciais informadas (as do PDV, vindas do SignUp)
        /// </summary>
        public string ObterTokenQrCode(string clientId, string clientSecret)
        {
            if (ParametrosAbasteceAi == null)
                return string.Empty;

            var formCredenciais = new Dictionary<string, string>
            {
                {"grant_type", "client_credentials"},
                {"client_id", clientId},
                {"client_secret", clientSecret}
            };

            HttpResponseMessage respostaLogin = _client.PostAsync(ParametrosAbasteceAi.BaseUrlToken, new FormUrlEncodedContent(formCredenciais)).GetAwaiter().GetResult();
            string resposta = respostaLogin.Content.ReadAsStringAsync().GetAwaiter().GetResult();

            Token token = resposta.ToObjectFromJson<Token>();
            return token == null ? string.Empty : token.Access_Token;
        }

        /// <summary>
        /// Obtém os parâmetros através do parâmetro remoto e salva localmente se for encontrado;
        /// caso não encontre remotamente, utiliza o parâmetro local
        /// </summary>
        private static ValorParametroIntegracaoAbasteceAi ObterParametros()
        {
            var salvarParametroLocal = true;
            string parametro = AdministracaoRemota.LerParametroRemoto("IntegracaoAbasteceAi");

            if (parametro.IsNullOrTrimEmpty())
            {
                parametro = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.ParametrosIntegracaoAbasteceAi);
                salvarParametroLocal = false;
            }

            if (parametro.IsNullOrTrimEmpty())
            {
                Util.GerarLog(TiposLog.Ipiranga, "ATENÇÃO: Parametrização de integração Abastece Aí não foi definida!", false);
                return null;
            }

            ValorParametroIntegracaoAbasteceAi parametros = null;
            try
            {
                parametros = parametro.ToObjectFromJson<ValorParametroIntegracaoAbasteceAi>();
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Ipiranga, "ERRO na conversão do conteúdo do parâmetro remoto 'IntegracaoAbasteceAi': " + ex.GetExceptionDetails(), false);
            }

            if (salvarParametroLocal && parametros != null)
                Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.ParametrosIntegracaoAbasteceAi, parametro);

            return parametros;
        }
    }
}
