/*
 * Provides a generic base for web API clients whose endpoints are named by enum values. Subclasses
 * set Url, Porta, TipoApi and the flags, supply the request message and the re-authentication
 * step, and call MontarEndereco to turn base and action enums plus parameters into an absolute
 * http or https address. Requisicao sends that address through one shared HttpClient and waits for
 * the answer. It retries once after renovarAutenticacao when a 401 or 403 arrives and the retry
 * flag is on, and it ends by writing an audit record when GerarTrilhaAuditoria is set, which first
 * purges old records of the same API type at most once every two hours.
 * ObterConfiguracaoApiAdmRestrita loads URLs and credentials from a remote parameter, mirrors them
 * into an ApiDadosAcesso row, and falls back to that row when the remote value is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;

using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using static Melnorel.RenlaZa.Data.CacheDados;

using NHibernate.Linq;

namespace Melnorel.RenlaZa.Business.APIs.Base
{
    /// <summary>
    /// Both endpoint type parameters are only constrained to struct, so processarEnum checks at run
    /// time that they are enums. The zero (default) value of the action enum is reserved to mean
    /// that no action segment is wanted.
    /// </summary>
    public abstract class API<TBaseEndpointEnum, TActionEndpointEnum, TErro> :
        ValidadorEndpoint<TBaseEndpointEnum, TActionEndpointEnum>
        where TBaseEndpointEnum : struct
        where TActionEndpointEnum : struct
        where TErro : class, IErro
    {

        #region Atributos

        /// <summary>
        /// Endereço de origem onde está hospedado o recurso (web api).
        /// </summary>
        private string endereco = string.Empty;

        /// <summary>
        /// Cliente HTTP que consome a API.
        /// </summary>
        private readonly HttpClient clienteHttp;

        /// <summary>
        /// Horário de confirmação da última efetiva exclusão de trilhas de auditoria.
        /// </summary>
        private DateTime horaUltimaExclusao = DateTime.MinValue;

        /// <summary>
        /// Identificador da referência gerada na trilha de auditoria (não obrigatório).
        /// </summary>
        private int? idRefTrilhaAuditoria = null;

        #endregion

        #region Propriedades

        /// <summary>
        /// Configuração da API.
        /// </summary>
        public Configuracao Configuracao { get; set; }

        #endregion

        #region Propriedades

        /// <summary>
        /// URL base da API.
        /// </summary>
        protected string Url = string.Empty;

        /// <summary>
        /// Porta da API.
        /// </summary>
        protected int Porta = 0;

        /// <summary>
        /// Indica se a API deve tentar realizar nova autenticação em caso de falha do acesso.
        /// </summary>
        protected bool ReautenticarEmCasoDeFalha = false;

        /// <summary>
        /// Indica se deve gerar as trilhas de auditoria.
        /// </summary>
        protected bool GerarTrilhaAuditoria = false;

        /// <summary>
        /// Tipo de API.
        /// </summary>
        protected TiposApi TipoApi = TiposApi.NaoInformada;

        /// <summary>
        /// Meses para armazenamento da trilha de auditoria.
        /// </summary>
        protected int MesesArmazenamentoTrilha = 60;

        #endregion

        #region Construtor

        public API() : base()
        {
            // Each instance owns one HttpClient, created here and reused by every request it
            // sends.
            clienteHttp = new HttpClient();
        }

        #endregion

        #region Métodos privados

        /// <summary>
        /// Método responsável em verificar se a url é válida. Caso não esteja, então define na propiedade.
        /// Se for passada uma url fora do padrão, irá gerar exceção.
        /// </summary>
        /// <param name="url">URL de acesso.</param>
        /// <exception cref="URL da API inválida ou vazia"></exception>
        private string verificarUrlHttp(string url)
        {
            // Null, empty or whitespace input is rejected before any repair is tried. This is how
            // MontarEndereco surfaces an endpoint pair that ValidaPath refused.
            if(string.IsNullOrWhiteSpace(url))
            {
                throw new ArgumentException("A URL não pode ser nula ou vazia.", nameof(url));
            }

            // Validar a URL fornecida.
            if(!validarUrlHttp(url))
            {
                // Caso a URL não seja válida, tentar acrescentar mais dados e voltar a testar.
                url = url.Trim();

                if(!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                   !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    url = "http://" + url;
                }

                // Validar a URL novamente após a tentativa de correção.
                if(!validarUrlHttp(url))
                {
                    throw new ArgumentException("A URL informada não está em um formato válido.", nameof(url));
                }

                // Após correção, retonar url válida.
                return url;
            }

            // Caso seja válida, apenas retornar.
            return url;
        }

        /// <summary>
        /// Método responsável em verificar se a URL é um endereço http válido.
        /// </summary>
        /// <param name="url">URL a ser validada.</param>
        /// <returns>Retorna se a URL é válida ou não.</returns>
        private static bool validarUrlHttp(string url)
        {
            if(string.IsNullOrWhiteSpace(url)) return false;

            bool valida = Uri.TryCreate(url, UriKind.Absolute, out var uriResultado)
                          && (uriResultado.Scheme == Uri.UriSchemeHttp || uriResultado.Scheme == Uri.UriSchemeHttps);

            return valida;
        }

        /// <summary>
        /// Método responsável em montar a url.
        /// </summary>
        private void montarUrl()
        {
            // endereco is the validated Url with the port appended after a colon. Porta of zero or
            // less leaves it without a port.
            endereco = verificarUrlHttp(Url);

            if(Porta > 0)
            {
                // Montar o endereço da API.
                endereco = $"{endereco}:{Porta}";
            }
        }

        #region Métodos genéricos

        /// <summary>
        /// Processa um enumerador baseando-se no TipoEnum fornecido e executa uma função com o enumerador.
        /// </summary>
        /// <typeparam name="TEnum">Tipo genérico de enumerador.</typeparam>
        /// <typeparam name="TResult">Tipo genérico de tipo de retorno esperado.</typeparam>
        private TResult processarEnum<TEnum, TResult>(TEnum pathEnum, Func<Enum, TResult> funcao)
            where TEnum : struct
        {
            // Verifique se o tipo fornecido é realmente um enum.
            if(typeof(TEnum).IsEnum)
            {
                // The struct is boxed and cast to System.Enum so the GetDescription and GetId
                // extensions can run whatever the concrete enum type is.
                Enum enumerador = (Enum)(object)pathEnum;

                return funcao(enumerador);
            }
            else
            {
                // Reached when a non-enum struct such as int is supplied, which the struct
                // constraint alone does not prevent.
                throw new InvalidOperationException("O tipo TEnum deve ser um enum.");
            }
        }

        /// <summary>
        /// Retorna a descrição de um caminho específico de endpoint com base em seu valor de enumeração.
        /// </summary>
        /// <typeparam name="TEnum">Tipo genérico do enum que representa os caminhos de endpoint.</typeparam>
        /// <param name="pathEnum">O valor do enum que representa o caminho do endpoint.</param>
        /// <returns>A descrição do caminho do endpoint, obtida pelo atributo Description do valor do enum.</returns>
        private string obterDescricaoEnum<TEnum>(TEnum pathEnum)
            where TEnum : struct
        {
            // The Description text becomes a URL segment; MontarEndereco lower-cases it when no
            // path parameters are involved.
            return processarEnum(pathEnum, valorEnum => valorEnum.GetDescription());
        }

        /// <summary>
        /// Retorna o ID de um caminho específico de endpoint com base em seu valor de enumeração.
        /// </summary>
        /// <typeparam name="TEnum">Tipo genérico do enum que representa os caminhos de endpoint.</typeparam>
        /// <param name="pathEnum">O valor do enum que representa o caminho do endpoint.</param>
        /// <returns>ID do caminho do endpoint, obtida pelo atributo Description do valor do enum.</returns>
        private int obterIdEnum<TEnum>(TEnum pathEnum)
            where TEnum : struct
        {
            return processarEnum(pathEnum, valorEnum => valorEnum.GetId());
        }

        /// <summary>
        /// Gera a trilha de auditoria do endpoint consumido.
        /// </summary>
        private void gerarTrilhaAuditoria<TResposta>(string url, HttpMethod metodoHttp, string conteudoRequisicao, Resultado<TResposta, TErro> resultado)
            where TResposta : class
        {
            // Everything is wrapped so that a failure while purging or saving is only logged and
            // never changes the result Requisicao returns.
            try
            {
                if(GerarTrilhaAuditoria)
                {
                    // Purging is attempted before every save, but removerTrilhasAntigas throttles
                    // itself to one delete per two hours.
                    removerTrilhasAntigas();

                    // IdReferencia comes from the field set at the start of Requisicao, so the
                    // record is tied to the call that is finishing.
                    ApiTrilhaAuditoria trilha = new()
                    {
                        TipoApi = TipoApi,
                        MetodoHttp = metodoHttp.Method,
                        JsonRequisicao = conteudoRequisicao,
                        Url = url,
                        IdReferencia = idRefTrilhaAuditoria
                    };

                    // Requisicao always has a result by the time this runs, but null is tolerated,
                    // and then only the request data is stored.
                    if(resultado != null)
                    {
                        // JsonResposta holds the raw response body text. The fallback results
                        // built in Requisicao carry no Conteudo, so their records have no response
                        // body.
                        trilha.JsonResposta = resultado.Conteudo;
                        trilha.IsErro = resultado.IsErro;

                        if(trilha.IsErro && resultado.Erro != null)
                        {
                            // The error object is serialized with nulls omitted, and only when the
                            // call is marked as an error.
                            trilha.JsonErro = resultado.Erro.ToJsonSemNulos();
                        }
                    }

                    DAO.SalvarOuAtualizar(trilha);
                    log("Trilha de auditoria gerada");
                }
            }
            catch(Exception ex)
            {
                log(ex);
            }
        }

        /// <summary>
        /// Método que remove as trilhas antigas. Roda uma única vez a cada duas horas.
        /// </summary>
        private void removerTrilhasAntigas()
        {
            // The first call on an instance always purges, since horaUltimaExclusao starts at
            // DateTime.MinValue. After that, a purge runs only when more than two hours have
            // passed since the last successful one.
            try
            {
                // Verificar se a ultima limpeza não foi realizada a menos de duas horas.
                if(horaUltimaExclusao == DateTime.MinValue || horaUltimaExclusao.AddHours(2) < DateTime.Now)
                {
                    // The cut-off is the last second of the day lying MesesArmazenamentoTrilha
                    // months before today, and the sign is ignored, so 60 and -60 both reach back
                    // 60 months. With 60, a record logged at noon on that day is older than
                    // 23:59:59 and is deleted, while one from the following day is kept.
                    DateTime limite = DateTime.Today
                        .AddMonths(-Math.Abs(MesesArmazenamentoTrilha))
                        .AddHours(23).AddMinutes(59).AddSeconds(59);

                    // Only records of this instance's TipoApi, matched by its numeric id, are
                    // deleted, so API types with other retention periods are untouched.
                    string addWhere = $"trilha.TIPO_API = {TipoApi.GetId()}";
                    // The date is written into the SQL text in day.month.year hour:minute:second
                    // form.
                    string deleteQuery = $"DELETE FROM API_TRILHA_AUDITORIA trilha WHERE trilha.DATA_REGISTRO_EVENTO < '{limite:dd.MM.yyyy HH:mm:ss}' AND {addWhere}";
                    int registrosDeletados = DAO.ExecutarSQL(deleteQuery);

                    log(@"Foram removidos " + registrosDeletados + @" registros da trilha de auditoria com " +
                    $@"base no período de armazenamento de {MesesArmazenamentoTrilha} meses.");

                    // The timestamp moves only after the delete succeeds, so a failing delete is
                    // tried again on the next audited request instead of waiting two hours.
                    horaUltimaExclusao = DateTime.Now;
                }
            }
            catch(Exception ex)
            {
                log(ex);
            }
        }

        #endregion

        #region Métodos de log

        /// <summary>
        /// Log da classe.
        /// </summary>
        protected void log(string message, [CallerMemberName] string callerName = "")
        {
            // Every message is prefixed with the API type description and the calling member's
            // name, which CallerMemberName fills in.
            Util.GerarLog(TiposLog.API, $"[{TipoApi.GetDescription()}][{callerName}]: {message}");
        }

        /// <summary>
        /// Log da classe.
        /// </summary>
        protected void log(Exception ex, [CallerMemberName] string callerName = "")
        {
            // Writes the exception message followed by the exception's full text, which includes
            // its stack trace.
            Util.GerarLog(TiposLog.API, $"[{TipoApi.GetDescription()}][{callerName}]: {ex.Message}\n{ex}");
        }

        /// <summary>
        /// Log da classe.
        /// </summary>
        /// <param name="request">
        /// <inheritdoc cref="HttpRequestMessage"/>
        /// </param>
        /// <param name="requestBody">Body da request.</param>
        /// <param name="response">
        /// <inheritdoc cref="HttpResponseMessage"/>
        /// </param>
        /// <param name="responseBody">Body da response.</param>
        protected void log(HttpRequestMessage request, string requestBody, HttpResponseMessage response, string responseBody,
            [CallerMemberName] string callerName = "")
        {
            try
            {
                StringBuilder texto = new();

                // With audit records enabled, request and response details stay out of the log.
                // The log only points to the audit table and the numeric TipoApi to filter by.
                if(GerarTrilhaAuditoria)
                {
                    texto.Append( @"Os dados da requisição estão armazenados no banco de dados, na tabela 'API_TRILHA_AUDITORIA'. " +
                                $@"Utilize os filtros pela 'DATA_REGISTRO_EVENTO' e 'TIPO_API' = {TipoApi.GetId()}");
                }
                else
                {
                    texto.AppendLine("Consulta à API foi concluída. Veja os dados abaixo:");
                    texto.AppendLine("[HTTP Request]");
                    texto.AppendLine($"Method: {request.Method}");
                    texto.AppendLine($"Request URI: {request.RequestUri}");
                    texto.AppendLine($"Headers: {request.Headers}");
                    texto.AppendLine("Body: " + requestBody);
                    texto.AppendLine();
                    texto.AppendLine("[HTTP Response]");
                    texto.AppendLine($"Status Code: {response.StatusCode}");
                    texto.AppendLine("Reason Phrase: " + response.ReasonPhrase);
                    texto.AppendLine($"Headers: {response.Headers}");
                    texto.AppendLine("Body: " + responseBody);
                }

                // callerName is passed on so the prefix names the member that called this
                // overload, not this method.
                log(texto.ToString(), callerName);
            }
            catch(Exception ex)
            {
                // A failure while formatting, such as a null request or response, is logged
                // instead of escaping into Requisicao.
                log(ex, callerName);
            }
        }

        #endregion

        #region Métodos de mensagens

        /// <summary>
        /// These helpers show messages through CacheDados.ComunicacaoUsuario with the matching
        /// message type; Perguntar returns the user's yes or no answer.
        /// </summary>
        protected void Informar(string msg) => CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msg, TiposMensagem.Informacao);

        protected void Alertar(string msg) => CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msg, TiposMensagem.Alerta);

        protected void Erro(string msg) => CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msg, TiposMensagem.Erro);

        protected bool Perguntar(string pergunta) => CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(pergunta, TiposMensagem.Confirmacao);

        #endregion

        #endregion

        #region Métodos públicos

        /// <summary>
        /// Inicializar os dados da API.
        /// </summary>
        /// <returns>Retorna se inicializou com sucesso ou não.</returns>
        public abstract bool Inicializar();

        /// <summary>
        /// Método responsável por montar o endereço da requisição.
        /// </summary>
        /// <param name="baseEndpoint">Enumerador do endpoint base.</param>
        /// <returns>Endereço montado.</returns>
        /// <example>
        /// montarEndereco(BaseEndpointCertificadorEnum.Certificado);
        /// </example>
        protected virtual string MontarEndereco(TBaseEndpointEnum baseEndpoint,
            params KeyValuePair<string, Parametro>[] parametro)
        {
            // Passing default as the action means no action segment, and null means no version
            // segment.
            return MontarEndereco(baseEndpoint, default, null, parametro);
        }

        /// <summary>
        /// Método responsável por montar o endereço da requisição.
        /// </summary>
        /// <param name="baseEndpoint">Enumerador do endpoint base.</param>
        /// <param name="actionEndpoint">Enumerador do endpoint de ação.</param>
        /// <returns>Endereço montado.</returns>
        /// <example>
        /// montarEndereco(
        /// BaseEndpointCertificadorEnum.Certificado,
        /// CertificadoAcessoEndpointEnum.Certificador);
        /// </example>
        protected virtual string MontarEndereco(TBaseEndpointEnum baseEndpoint, TActionEndpointEnum actionEndpoint,
            params KeyValuePair<string, Parametro>[] parametro)
        {
            // versaoUrl is null here, so no version segment is added.
            return MontarEndereco(baseEndpoint, actionEndpoint, null, parametro);
        }

        /// <summary>
        /// Método responsável por montar o endereço da requisição.
        /// </summary>
        /// <param name="baseEndpoint">Enumerador do endpoint base.</param>
        /// <param name="versaoUrl">Define a versão da url correspondente ao path, ex. /api/getsomething. Se versão null, então não inclui no path.</param>
        /// <returns>Endereço montado.</returns>
        /// <example>
        /// montarEndereco(IntegracaoEndpointEnum.GoogleMaps);
        /// </example>
        protected virtual string montarEndereco(TBaseEndpointEnum baseEndpoint, string versaoUrl,
            params KeyValuePair<string, Parametro>[] parametro)
        {
            // Same role as the other overloads: base endpoint plus version, with default standing
            // for no action.
            return MontarEndereco(baseEndpoint, default, versaoUrl, parametro);
        }

        /// <summary>
        /// Método responsável por montar o endereço da requisição.
        /// </summary>
        /// <param name="baseEndpoint">Enumerador do endpoint base.</param>
        /// <param name="versaoUrl">Define a versão da url correspondente ao path, ex. /api/getsomething. Se versão null, então não inclui no path.</param>
        /// <param name="actionEndpoint">Enumerador do endpoint de ação.</param>
        /// <returns>Endereço montado.</returns>
        /// <example>
        /// montarEndereco(IntegracaoEndpointEnum.GoogleMaps); // Api/GoogleMaps?apiType=driving&....&key=Asd123
        /// montarEndereco(BaseEndpointEnum.Sugestoes, ActionEndpointEnum.Enviar); // Api/Sugestoes/Enviar
        /// montarEndereco(BaseEndpointEnum.IntegracaoPfsoaForaCaixa, "1.0", IntegracaoPfsoaEndpointEnum.Consultaecpev1.8.5); // Api/v1.0/IntegracaoPfsoaForaCaixa/Consultaecp/v1.8.5/?cpf=...&x=...
        /// 
        /// into
        /// 
        /// Api/GoogleMaps/?param1=value1&...&param2=value2
        /// Api/Sugestoes/Enviar/?value1=param1&...&value2=param2
        /// Api/v1.0/IntegracaoPfsoaForaCaixa/Consultaecp/v1.8.5/?value1=param1&...&value2=param2
        /// </example>
        protected virtual string MontarEndereco(TBaseEndpointEnum baseEndpoint, TActionEndpointEnum actionEndpoint, string versaoUrl,
            params KeyValuePair<string, Parametro>[] parametro)
        {
            // consulta starts from Url as given, or, with a port, from montarUrl's validated Url
            // plus the port. The whole assembled string is checked and repaired again at the end.
            string consulta = Url;

            // ValidaPath decides whether this base and action pair may be combined.
            if(ValidaPath(baseEndpoint, actionEndpoint))
            {
                string path = string.Empty;

                // Analisar se o endpoint de ação foi informado.
                if(!actionEndpoint.Equals(default(TActionEndpointEnum)))
                {
                    // The zero action value means no action, so path is then just the base
                    // description. Otherwise both descriptions are joined and lower-cased: base
                    // Sugestoes and action Enviar give sugestoes/enviar.
                    path = string.Join("/", obterDescricaoEnum(baseEndpoint).ToLower(), obterDescricaoEnum(actionEndpoint).ToLower());
                }
                else
                {
                    path = obterDescricaoEnum(baseEndpoint).ToLower();
                }

                if(Porta > 0)
                {
                    // Montar o endereço da API.
                    montarUrl();
                    consulta = endereco;
                }

                // A version is placed between the base address and the path, so versaoUrl v1 gives
                // Url, then /v1, then the endpoint part.
                if(!versaoUrl.IsNullOrEmpty())
                {
                    // Montar o endereço da API.
                    consulta = string.Join("/", consulta, versaoUrl);
                }

                // Without parameters the result is Url/path/ with a trailing slash. With
                // parameters, the branch depends on whether any pair with both a key and a value
                // is a query parameter and no pair is a path parameter.
                if(parametro != null && parametro.Length > 0)
                {
                    // Verificar se há algum parametro sendo tratado como a querystring.
                    if(parametro.Any(x => x.Key != null && x.Value != null && !x.Value.IsPath) &&
                       !parametro.Any(x => x.Value != null && x.Value.IsPath))
                    {
                        // Montar o endereço com :path/?param1=value1&param2=value2
                        consulta = string.Join("/", consulta, path, string.Empty);
                        // Here every pair with a non-null key and value is a query parameter and
                        // goes into the query string. Names
                        // and values are escaped with EscapeDataString, so keys a and b with
                        // values 1 and "x y" give path/?a=1&b=x%20y.
                        consulta += "?" + string.Join("&", parametro
                                .Where(p => p.Key != null && p.Value != null)
                                .Select(p => $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value.Valor)}"));
                    }
                    else
                    {
                        // Montar o endereço com :path/:param1/:param2/param3
                        // Para serviço Api/v1.0/IntegracaoPfsoaForaCaixa/Consultaecp/v1.8.5/?cpf=...&x=...

                        // Montar endereço inicial.
                        consulta = consulta + '/' + obterDescricaoEnum(baseEndpoint);

                        // Reached when a path parameter exists or no keyed, valued query parameter
                        // exists, and descriptions keep their case here. Path values follow the base
                        // description in array order, then come the action description and a
                        // trailing slash: base B, action A and path values P1 and P2 give
                        // Url/B/P1/P2/A/.
                        foreach(KeyValuePair<string, Parametro> item in parametro.Where(x => x.Value != null && x.Value.IsPath))
                        {
                            // Each path value is escaped, so a slash inside a value becomes %2F
                            // rather than an extra segment.
                            consulta = string.Join("/", consulta, Uri.EscapeDataString(item.Value.Valor));
                        }

                        // Montar a rota da função, caso exista.
                        consulta += !actionEndpoint.Equals(default(TActionEndpointEnum)) ? "/" + obterDescricaoEnum(actionEndpoint) + "/" : string.Empty;

                        // Montar a querystring caso existam outros parâmetros não tratados acima.
                        consulta += parametro.Any(x => x.Value != null && !x.Value.IsPath) ?
                            "?" + string.Join("&", parametro
                                .Where(p => p.Key != null && p.Value != null && !p.Value.IsPath)
                                .Select(p => $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value.Valor)}"))
                                    : string.Empty;
                    }
                }
                else
                {
                    // Montar o endereço com base na URI
                    consulta = string.Join("/", consulta, path, string.Empty);
                }
            }
            else
            {
                // An empty string makes verificarUrlHttp throw ArgumentException, so a refused
                // endpoint pair never yields an address.
                consulta = string.Empty;
            }

            // Verificar se a URI gerada não é válida.
            string uri = verificarUrlHttp(consulta);

            return uri;
        }

        /// <summary>
        /// Autenticar o acesso à API.
        /// </summary>
        /// <returns>Retorna se a autenticação foi bem sucedida ou não.</returns>
        protected abstract bool renovarAutenticacao();

        /// <summary>
        /// Obter o objeto de configuração do acesso à API.
        /// </summary>
        /// <typeparam name="TResultado">Tipo com base na classe de configuração da API.</typeparam>
        /// <param name="parametro">Enumerador que especifica o parâmetro de obtenção da configuração.</param>
        /// <returns>Retorna o objeto com os dados de configuração da API.</returns>
        protected virtual TResultado ObterConfiguracaoApiAdmRestrita<TResultado>(InformacoesGeraisSistema parametro)
            where TResultado : Configuracao, new()
        {
            // TipoApi selects the stored ApiDadosAcesso row, so it must be set before this call;
            // the default NaoInformada is refused.
            if(TipoApi.Equals(TiposApi.NaoInformada))
            {
                throw new InvalidOperationException("Defina no construtor o tipo da api.");
            }

            // The remote parameter is read outside the try, so an exception from that read
            // propagates and nothing is saved.
            string resultado = AdministracaoRemota.LerParametroRemoto(parametro.GetDescription());
            ApiDadosAcesso dados = null;

            try
            {
                TResultado configuracao = default;

                if(!resultado.IsNullOrEmpty())
                {
                    // A null deserialization result leaves dados null, so null is returned and
                    // nothing is saved.
                    configuracao = resultado.ToObjectFromJson<TResultado>();

                    if(configuracao != null)
                    {
                        // The lookup uses the configuration's Ambiente, which carries JsonIgnore
                        // instead of being mapped from the JSON. The local function writes the
                        // found row, or null, into dados through the closure. ToApiDadosAcesso
                        // then creates a row if needed and overwrites it with the remote values,
                        // which the finally block stores locally.
                        obterDadosAcessoEhId(configuracao.Ambiente);
                        configuracao.ToApiDadosAcesso(ref dados, TipoApi);
                    }
                }
                else
                {
                    // With no remote value, a fresh configuration supplies only the environment
                    // used to find the stored row; its URLs and credentials come from that row.
                    configuracao = new();
                    obterDadosAcessoEhId(configuracao.Ambiente);

                    if(dados != null)
                    {
                        configuracao.FromApiDadosAcesso(dados);
                    }
                    else
                    {
                        // No remote value and no stored row means no configuration: null is
                        // returned and also assigned to Configuracao.
                        configuracao = default;
                    }
                }

                this.Configuracao = configuracao;
                return configuracao;
            }
            finally
            {
                // Saving in finally persists whatever row dados holds, including an unchanged one
                // from the fallback path.
                if(dados != null)
                {
                    DAO.SalvarOuAtualizar(dados);
                }
            }

            void obterDadosAcessoEhId(TiposAmbiente ambiente)
            {
                int idTipoApi = TipoApi.GetId();
                int idAmbiente = ambiente.GetId();
                // Take(1) with SingleOrDefault yields the first matching row or null, so duplicate
                // rows for the same type and environment do not throw.
                dados = Sistema.Sessao.QueryOver<ApiDadosAcesso>().Where(x => x.TipoNumerico == idTipoApi && x.AmbienteNumerico == idAmbiente).Take(1).SingleOrDefault();
            }
        }

        /// <summary>
        /// Consome o serviço informado.
        /// </summary>
        /// <typeparam name="TResposta">Tipo do resultado da resposta na requisição.</typeparam>
        /// <param name="urlRequisicao">URL onde está o serviço a ser acessado.</param>
        /// <param name="metodoHttp">Método do serviço a ser invocado. <see cref="HttpClient"/></param>
        /// <param name="corpo">Parâmetros de requisição (method POST),</param>
        public virtual Resultado<TResposta, TErro> Requisicao<TResposta>(string urlRequisicao, HttpMethod metodoHttp, string corpo = "",
            int? idRefTrilhaAuditoria = default)
            where TResposta : class
        {
            // Variável responsável em realizar a requisição.
            Resultado<TResposta, TErro> resultado = null;
            bool requerReautenticacao = false;

            // The reference id is kept in a field so that gerarTrilhaAuditoria, called from
            // finally, can attach it. It stays set until the next call overwrites it.
            this.idRefTrilhaAuditoria = idRefTrilhaAuditoria;

            try
            {
                log($"Início {metodoHttp}");

                // requerReautenticacao and resultado are captured by the local function executar,
                // which sets them after each attempt.
                executar();

                // Verificar se está requerendo reautenticação.
                if(requerReautenticacao)
                {
                    // Verificar se logou novamente com êxito.
                    // Caso não tenha obtido sucesso na consulta novamente, irá retornar o erro gerado.
                    // Caso tenha sucesso na reautenticação, então requisita novamente.
                    if(renovarAutenticacao())
                    {
                        // Only one retry happens. If the second response is again 401 or 403,
                        // executar leaves resultado null and the fallback below applies. If
                        // renewal fails, the retry is skipped.
                        executar();
                    }
                }

                // resultado is still null only when re-authentication was required and no accepted
                // response followed. The caller then gets an error with status Unauthorized and no
                // content; for example, a 403 followed by a failed renewal ends here as 401.
                resultado = resultado ?? new Resultado<TResposta, TErro>
                {
                    IsErro = true,
                    StatusCode = HttpStatusCode.Unauthorized
                };
            }
            catch(HttpRequestException ex)
            {
                log(ex);
                // An HttpRequestException is reported as ServiceUnavailable and any other
                // exception as InternalServerError, both carrying the exception message.
                resultado = new Resultado<TResposta, TErro>
                {
                    IsErro = true,
                    StatusCode = HttpStatusCode.ServiceUnavailable,
                    Mensagem = ex.Message
                };
            }
            catch(Exception ex)
            {
                log(ex);
                resultado = new Resultado<TResposta, TErro>
                {
                    IsErro = true,
                    StatusCode = HttpStatusCode.InternalServerError,
                    Mensagem = ex.Message
                };
            }
            finally
            {
                // Runs whether the call failed or not, so every call is audited when enabled. The
                // record holds the URL and body passed in, not the message built in executar.
                gerarTrilhaAuditoria(urlRequisicao, metodoHttp, corpo, resultado);
                log($"Fim {metodoHttp}");
            }

            return resultado;

            // Método de execução do request.
            void executar()
            {
                // A new request message is built for each attempt by obterRequisicaoHttp, since an
                // HttpRequestMessage cannot be sent twice.
                using HttpRequestMessage requisicaoHttp = obterRequisicaoHttp(metodoHttp, urlRequisicao, corpo);
                // GetResult waits on SendAsync and on ReadAsStringAsync, so the calling thread blocks
                // until the whole body has been read.
                using HttpResponseMessage respostaRequisicao = clienteHttp.SendAsync(requisicaoHttp).GetAwaiter().GetResult();
                string conteudoRequisicao = respostaRequisicao.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                // Gerar log do acesso e requisição.
                log(requisicaoHttp, corpo ?? string.Empty, respostaRequisicao, conteudoRequisicao);

                // Analisar se houve falha de acesso e está configurado para tentar reautenticação.
                requerReautenticacao = ReautenticarEmCasoDeFalha && new[] { HttpStatusCode.Unauthorized, HttpStatusCode.Forbidden }.Contains(respostaRequisicao.StatusCode);

                if(!requerReautenticacao)
                {
                    // Only status 200 counts as success; any other code, including 201 or 204,
                    // sets IsErro. A 401 or 403 under the retry flag produces no result at all.
                    resultado = new Resultado<TResposta, TErro>
                    {
                        IsErro = !respostaRequisicao.StatusCode.Equals(HttpStatusCode.OK),
                        Conteudo = conteudoRequisicao,
                        StatusCode = respostaRequisicao.StatusCode
                    };
                }
            }
        }

        /// <summary>
        /// Obter o request message a ser repassada na chamada http.
        /// </summary>
        /// <param name="metodoHttp">Método (verbo http) de chamada da API.</param>
        /// <param name="urlRequisicao">Url da requisição.</param>
        /// <param name="corpo">Corpo da mensagem da requisição.</param>
        /// <returns>Retorna o objeto contendo a informação de requisição.</returns>
        protected abstract HttpRequestMessage obterRequisicaoHttp(HttpMethod metodoHttp, string urlRequisicao, string corpo = "");

        #endregion
    }

    /// <summary>
    /// Holds an API's URLs and credentials; the JSON names username, password, url and url2 map to
    /// them. The environment is kept out of the JSON and stored as its numeric id.
    /// </summary>
    public abstract class Configuracao
    {
        #region Construtor

        public Configuracao()
        {
            // New instances target HomologacaoRestrita in development mode and Producao otherwise.
            // ObterConfiguracaoApiAdmRestrita relies on this default to choose the stored row it
            // reads or writes.
            Ambiente = Sistema.ModoDesenvolvimento ? TiposAmbiente.HomologacaoRestrita : TiposAmbiente.Producao;
        }

        #endregion

        #region Propriedades

        /// <summary>
        /// Usuário de acesso.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("username")]
        public string Usuario { get; set; }

        /// <summary>
        /// Senha de acesso.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("password")]
        public string Senha { get; set; }

        /// <summary>
        /// URL principal de acesso.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("url")]
        public string Url { get; set; }

        /// <summary>
        /// URL auxiliar de acesso.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("url2")]
        public string Url2 { get; set; }

        /// <summary>
        /// Ambiente de acesso da API.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public TiposAmbiente Ambiente
        {
            // Ambiente is a view over AmbienteNumerico, converted with ToEnum and GetId, so the
            // two always describe the same environment.
            get => AmbienteNumerico.ToEnum<TiposAmbiente>();
            set => AmbienteNumerico = value.GetId();
        }

        /// <summary>
        /// Ambiente de acesso da API.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public int AmbienteNumerico { get; set; }

        #endregion

        #region Métodos públicos

        /// <summary>
        /// Converte implicitamente um objeto na classe.
        /// </summary>
        public void ToApiDadosAcesso(ref ApiDadosAcesso dadosAcesso, TiposApi tipoApi)
        {
            // dadosAcesso is passed by ref so a missing row can be created here and handed back to
            // the caller, which saves it; an existing row is updated in place.
            dadosAcesso = dadosAcesso ?? new ApiDadosAcesso();
            dadosAcesso.Url1 = Url;
            dadosAcesso.Url2 = Url2;
            dadosAcesso.Usuario = Usuario;
            dadosAcesso.Senha = Senha;
            dadosAcesso.Ambiente = Ambiente;
            // Tipo comes from the argument because the configuration holds no API type of its own.
            dadosAcesso.Tipo = tipoApi;
        }

        /// <summary>
        /// Converte o objeto implicitamente.
        /// </summary>
        public void FromApiDadosAcesso(ApiDadosAcesso dadosAcesso)
        {
            // Overwrites every field, Ambiente included, with the stored row's values.
            Url = dadosAcesso.Url1;
            Url2 = dadosAcesso.Url2;
            Usuario = dadosAcesso.Usuario;
            Senha = dadosAcesso.Senha;
            Ambiente = dadosAcesso.Ambiente;
        }

        #endregion
    }

    /// <summary>
    /// A URL parameter paired with a string key in MontarEndereco. IsPath chooses between a path
    /// segment and a query pair. Valor goes through EscapeDataString, which throws on null.
    /// </summary>
    public class Parametro
    {
        /// <summary>
        /// Nome do parãmetro.
        /// </summary>
        public string Nome { get; set; }

        /// <summary>
        /// Valor do parâmetro.
        /// </summary>
        public string Valor { get; set; }

        /// <summary>
        /// Indica se o parâmetro é uma parte do path, ou é tratado como uma querystring.
        /// </summary>
        public bool IsPath { get; set; }
    }

    /// <summary>
    /// Atributo responsável em mapear as consultas da uri (UrlBase/:Endpoint/:?...:p1/:p2...|&...:p1/:p2).
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class PathAttribute : Attribute
    {
        /// <summary>
        /// Lista de endpoints.
        /// </summary>
        public List<object> BaseEndpoints { get; }

        public PathAttribute(params object[] baseEndpoints)
        {
            // At least one endpoint must be listed; a null or empty argument throws
            // ArgumentException.
            if(baseEndpoints == null || baseEndpoints.Length == 0)
            {
                throw new ArgumentException("É necessário especificar um BasePath.", nameof(baseEndpoints));
            }

            BaseEndpoints = baseEndpoints.ToList();
        }

        public bool ContainsEndpoint<T>(T endpoint) where T : struct
        {
            // Contains compares the boxed value with Equals, so it matches only an entry of the
            // same enum type and value; another enum type with the same number does not match.
            return BaseEndpoints.Contains(endpoint);
        }
    }
}
