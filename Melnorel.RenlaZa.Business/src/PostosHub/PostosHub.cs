/*
 * Resolves the service credentials, keeps an access token per token type and sends JSON REST calls
 * to the service. ObterCredenciaisApi reads the credential record for the current environment from
 * the local database and falls back to the remote administration parameter, which is then stored
 * locally. ObterToken reuses the newest stored token of a type until five minutes before its
 * expiry, otherwise revokes it and asks the auth endpoint for a new one through RequisicaoApi.
 * RequisicaoApi builds the request, and ProcessarResposta turns any response body, including HTTP
 * error responses, into a dynamic object carrying the numeric status code. All persistence goes
 * through the shared Sistema.Sessao, and every step returns null instead of throwing when
 * something fails.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Melnorel.RenlaZa.Business.PostosHub
{
	public static class PostosHub
	{
		#region Métodos Públicos

		/// <summary>
		/// Verifica qual a origem das credenciais para a API e as retorna.
		/// ORIGEM PRIORITÁRIA: Banco de Dados -> ADM Restrita.
		/// </summary>
		/// <returns>Credenciais da API.</returns>
		public static ApiPostosHub ObterCredenciaisApi()
		{
			// The database record wins when present, so the remote parameter is read only when the
			// local record is missing or the session is unavailable.
			var apiPostosHub = ObterCredenciaisApiBancoDados() ?? ObterCredenciaisApiAdmRestrita();

			if (apiPostosHub == null)
			{
				Util.GerarLog(TiposLog.Aplicacao, $"POSTOS HUB [ERRO: Falha ao obter credenciais da API]");
				return null;
			}

			return apiPostosHub;
		}

		/// <summary>
		/// Obtém o Token da API.
		/// Obs.: No momento, esse Token é utilizado apenas para os métodos "terminal", "terminal/logout" e "plano". 
		/// Para os demais, não é necessário.
		/// </summary>
		/// <param name="apiPostosHub">Credenciais da API.</param>
		/// <param name="authEndpoint">Endpoint para obtenção do Token.</param>
		/// <param name="tipoToken">Identifica para qual API o Token será utilizado.</param>
		/// <returns>Objeto do Token.</returns>
		public static Token ObterToken(ApiPostosHub apiPostosHub, string authEndpoint, TipoToken tipoToken)
		{
			try
			{
				if (Sistema.Sessao == null) return null;

				// Picks the most recently saved token of the requested type (highest Id), so older
				// rows left revoked are ignored.
				var token = Sistema.Sessao.QueryOver<Token>().Where(x => x.TipoTokenNumerico == Util.GetId(tipoToken)).OrderBy(x => x.Id).Desc.Take(1).SingleOrDefault();
				// A token is reused only while at least five minutes remain: one expiring at 10:00
				// is returned until 09:55, and after that a new one is requested.
				if (token != null && !token.Revogado && token.DataExpiracao.AddMinutes(-5) >= DateTime.Now) return token;

				if (token != null)
				{
					// The expired or revoked token is marked revoked and flushed before the new
					// request, so a failed renewal leaves no reusable token and the method returns
					// null.
					token.Revogado = true;
					Sistema.Sessao.Update(token);
					Sistema.Sessao.Flush();
					token = null;
				}

				var credencial = new { username = apiPostosHub.Usuario, password = apiPostosHub.Senha }.ToJson();
				// The auth call itself sends only the username and password as the body, with no
				// headers or token.
				var response = RequisicaoApi(apiPostosHub.URL, authEndpoint, TipoMetodoApi.POST, tipoToken, null, null, credencial);

				if (response != null && response.StatusCode == Util.GetId(HttpStatusCode.OK))
				{
					// Expiry is set locally to five days after creation rather than read from the
					// response, so with the margin above a token is reused for five days less five
					// minutes.
					var novoToken = new Token { DataExpiracao = DateTime.Now.AddDays(5), Conteudo = response.token, TipoToken = tipoToken };
					Sistema.Sessao.Save(novoToken);
					Sistema.Sessao.Flush();

					return novoToken;
				}

				return null;
			}
			catch (Exception ex)
			{
				Util.GerarLog(TiposLog.Aplicacao, $"POSTOS HUB [ERRO: Falha ao obter o Token: {Util.GetExceptionDetails(ex)}]");
				return null;
			}
		}

		/// <summary>
		/// Realiza uma requisição para uma API REST.
		/// </summary>
		/// <param name="url">URL da API.</param>
		/// <param name="endpoint">Endpoint da API.</param>
		/// <param name="tipoMetodo">Método que será utilizado.</param>
		/// <param name="tipoToken">Identifica para qual API o Token será utilizado.</param>
		/// <param name="headers">Informações no Header da requisição.</param>
		/// <param name="tokenJwt">Token para autorizar a requisição.</param>
		/// <param name="bodyJson">Informações no Body da requisição em formato JSON.</param>
		/// <returns>Resposta.</returns>
		public static dynamic RequisicaoApi(string url, string endpoint, TipoMetodoApi tipoMetodo, TipoToken tipoToken, Dictionary<string, string> headers = null, string tokenJwt = null, string bodyJson = null)
		{
			try
			{
				if (!string.IsNullOrEmpty(tokenJwt))
				{
					headers = headers == null ? new Dictionary<string, string>() : new Dictionary<string, string>(headers);
					headers["Authorization"] = $"Bearer {tokenJwt}";
				}

				// The body is already written here, so a connection failure while sending it
				// surfaces as a WebException below.
				var request = PrepararRequisicao(url, endpoint, tipoMetodo, headers, bodyJson);
				using (var response = (HttpWebResponse)request.GetResponse())
				{
					return ProcessarResposta(response, url, endpoint, bodyJson);
				}
			}
			catch (WebException e)
			{
				Util.GerarLog(TiposLog.Aplicacao, $"POSTOS HUB [ERRO: {endpoint}]: {e.Message}]");
				// With no response at all, such as when the host cannot be reached, callers get an
				// object holding only the InternalServerError status code and no body fields.
				if (e.Response == null)
				{
					return new { StatusCode = Util.GetId(HttpStatusCode.InternalServerError) };
				}

				// HTTP error statuses still carry a response, which is parsed like a success so
				// callers can read both the status code and the returned body.
				try
				{
					using (var response = (HttpWebResponse)e.Response)
					{
						return ProcessarResposta(response, url, endpoint, bodyJson);
					}
				}
				catch (Exception ex)
				{
					Util.GerarLog(TiposLog.Aplicacao, $"POSTOS HUB [ERRO: {endpoint}]: {Util.GetExceptionDetails(ex)}]");
					return null;
				}
			}
			catch (Exception ex)
			{
				// Any other failure, including a body that cannot be parsed, yields null, which is
				// why callers check for null before reading StatusCode.
				Util.GerarLog(TiposLog.Aplicacao, $"POSTOS HUB [ERRO: {endpoint}]: {Util.GetExceptionDetails(ex)}]");
				return null;
			}
		}

		#endregion

		#region Métodos Privados

		/// <summary>
		/// Obtém as credenciais da API que estão salvas no Banco de Dados do PDV
		/// </summary>
		/// <returns>Credenciais da API.</returns>
		private static ApiPostosHub ObterCredenciaisApiBancoDados()
		{
			if (Sistema.Sessao == null) return null;

			DAO.LimparSessaoAcessoBancoDados();

			// Development mode selects the homologation credentials and otherwise production, with
			// one record looked up per environment.
			var ambiente = Sistema.ModoDesenvolvimento ? TiposAmbiente.Homologacao : TiposAmbiente.Producao;
			var registro = Sistema.Sessao.QueryOver<ApiPostosHub>().Where(x => x.AmbienteNumerico == Util.GetId(ambiente)).SingleOrDefault();

			return registro;
		}

		/// <summary>
		/// Obtém as credenciais da API de ADM Restrita.
		/// </summary>
		/// <returns>Credenciais da API.</returns>
		private static ApiPostosHub ObterCredenciaisApiAdmRestrita()
		{
			var jsonCredenciais = AdministracaoRemota.LerParametroRemoto(InformacoesGeraisSistema.APIPostosHub.GetDescription());
			if (jsonCredenciais.IsNullOrEmpty()) return null;

			var credenciaisObj = jsonCredenciais.ToObjectFromJson<dynamic>();
			if (credenciaisObj == null) return null;

			var ambiente = Sistema.ModoDesenvolvimento ? TiposAmbiente.Homologacao : TiposAmbiente.Producao;
			// Expects the remote JSON to have the members Usuario, Senha and Url.
			var registro = new ApiPostosHub { Ambiente = ambiente, Usuario = credenciaisObj.Usuario, Senha = credenciaisObj.Senha, URL = credenciaisObj.Url };

			if (Sistema.Sessao != null)
			{
				DAO.LimparSessaoAcessoBancoDados();
				// Reuses the Id of the environment's existing record so SaveOrUpdate overwrites
				// it, or 0 when none exists, to avoid a second row for the same environment.
				registro.Id = Sistema.Sessao.QueryOver<ApiPostosHub>().Where(x => x.AmbienteNumerico == Util.GetId(ambiente)).SingleOrDefault()?.Id ?? 0;
				Sistema.Sessao.SaveOrUpdate(registro);
				Sistema.Sessao.Flush();
			}

			return registro;
		}

		/// <summary>
		/// Prepara a requisição da API.
		/// </summary>
		/// <param name="url">URL da API.</param>
		/// <param name="endpoint">Endpoint da API.</param>
		/// <param name="tipoMetodo">Método que será utilizado.</param>
		/// <param name="headers">Informações no Header da requisição.</param>
		/// <param name="bodyJson">Informações no Body da requisição em formato JSON.</param>
		/// <returns>Objeto da requisição.</returns>
		private static HttpWebRequest PrepararRequisicao(string url, string endpoint, TipoMetodoApi tipoMetodo, Dictionary<string, string> headers, string bodyJson)
		{
			// The base URL and endpoint are joined with a single slash, so "base" plus "terminal"
			// becomes "base/terminal"; neither should add its own slash at the join.
			var request = (HttpWebRequest)WebRequest.Create($"{url}/{endpoint}");
			request.ContentType = "application/json";
			request.Method = Util.GetDescription(tipoMetodo);

			if (headers != null)
			{
				foreach (var header in headers) request.Headers[header.Key] = header.Value;
			}

			// The body must be written after the method and headers are set, since opening the
			// request stream starts sending the request.
			if (!string.IsNullOrEmpty(bodyJson))
			{
				byte[] byteArray = Encoding.UTF8.GetBytes(bodyJson);
				using (Stream dataStream = request.GetRequestStream())
				{
					dataStream.Write(byteArray, 0, byteArray.Length);
				}
			}

			return request;
		}

		/// <summary>
		/// Obtém a resposta da requisição da API.
		/// </summary>
		/// <param name="response">Objeto da resposta.</param>
		/// <param name="url">URL da API.</param>
		/// <param name="endpoint">Endpoint da API.</param>
		/// <param name="bodyJson">Informações no Body da requisição em formato JSON.</param>
		/// <returns>Resposta.</returns>
		private static dynamic ProcessarResposta(HttpWebResponse response, string url, string endpoint, string bodyJson)
		{
			// Outside development mode the request body is replaced with "Ocultado" in the log,
			// hiding credentials sent to the auth endpoint.
			Util.GerarLog(TiposLog.Aplicacao, $"POSTOS HUB [{response.Method} - {endpoint}] - URL: {url}, Body: {(!Sistema.ModoDesenvolvimento ? "Ocultado" : $"{bodyJson}")}]");

			using (var reader = new StreamReader(response.GetResponseStream()))
			{
				dynamic responseObj = reader.ReadToEnd().ToObjectFromJson<dynamic>();
				// The numeric status code is added to the parsed body so callers such as
				// ObterToken can compare it without access to the HttpWebResponse.
				responseObj.StatusCode = Util.GetId(response.StatusCode);

				Util.GerarLog(TiposLog.Aplicacao, $"POSTOS HUB [{response.Method} - {endpoint}] - URL: {url}, Response: {(!Sistema.ModoDesenvolvimento ? "Ocultado" : $"{responseObj}")}]");

				return responseObj;
			}
		}

		#endregion
	}
}
