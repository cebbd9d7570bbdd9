/*
 * Keeps the terminal's licence in step with two remote services and decides whether the
 * application may be used. VerificarLicenseServer runs at most once per 24 hours and posts a
 * validation. A failed validation falls back once to registering the customer, which then
 * validates again, and every successful validation is followed by a usage log.
 * ValidarLicencaPorReguaCobranca separately asks a billing API, authenticated with a stored bearer
 * token, for the customer's status, persists each answer as a LicenseServerConsulta and turns it
 * into an allow/block result plus a message. Static state (last validation time, registration
 * flag) and the shared NHibernate session in Sistema.Sessao tie the calls together.
 */
using AMS.Profile;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.LicenseServer_Json_Classes;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.SAT;
using NHibernate.Criterion;
using System;
using System.Linq;
using System.Net;
using System.Text;

namespace Melnorel.RenlaZa.Business {
    /// <summary>
    /// All members are static; state lives in static properties and in rows read and written
    /// through Sistema.Sessao.
    /// </summary>
    public class LicenseServer {

        #region Propriedades

        /// <summary>
        /// Path pieces for the billing API; requisicaoApi joins them as URL/V1/endpoint, so the
        /// unblock path ends up with both a v1 prefix and its own v2 segment.
        /// </summary>
        private class ApiReguaCobrancaEndpoints {
            public const String V1 = "v1";
            public const String V2 = "v2";

            public const string AUTENTICACAO = "Authentication";
            public const string VALIDAR_LICENCA = "Licensing/billing/Validate";
            /// <summary>
            /// validarDebloqueioConfianca appends the company CNPJ after this path.
            /// </summary>
            public const string DESBLOQUEIO_CONFICANCA = "BillingRuler/v2/desbloqueio/cnpj";
        }

        #endregion

        #region Variaveis

        private const string URL_VALIDACAO = "https://svc-licensing.example/LicenseServerLicenciamento/ValidateLicense";
        private const string URL_CADASTRO = "https://svc-licensing.example/LicenseServerLicenciamento/GetCustomerLicense";
        private const string URL_LOG = "https://svc-licensing.example/LicenseServerLicenciamento/LogUpdate";
        /// <summary>
        /// Sent as IdLicenca in both the validation and the registration payloads.
        /// </summary>
        private const int ID_LICENCA_CFWIN = 23;
        /// <summary>
        /// Sent as IdProduto in the usage log payload.
        /// </summary>
        private const int ID_PRODUTO_CFWIN = 48;

        #endregion

        #region Propriedades

        /// <summary>
        /// Time of the last attempted validation. It starts at DateTime.MinValue, so the first call
        /// of VerificarLicenseServer always validates. It is set before the request, so a failed
        /// attempt still waits another 24 hours before VerificarLicenseServer tries again.
        /// </summary>
        private static DateTime HorarioValidacaoLicenseServer { get; set; }

        /// <summary>
        /// Set by CadastrarLicenseServer before it posts and checked by ValidarLicenseServer, so a
        /// validation that fails after a registration does not register again and loop.
        /// </summary>
        private static bool TentouCadastrar { get; set; }

        #endregion

        #region Métodos

        /// <summary>
        /// Método que chama a validação do License Server caso necessário.
        /// </summary>
        public static void VerificarLicenseServer()
        {
            // The POS WiFi application never validates here.
            if (Data.CacheDados.ExecutandoAplicativoPOSWiFi) return;

            // Hours since the last validation; e.g. a run 25 hours ago gives 25 > 24 and triggers
            // a new validation, while 23 hours does not.
            var TempoMaisDeVinteQuatroHoras = DateTime.Now.Subtract(HorarioValidacaoLicenseServer).TotalHours > 24;

            // A clock set back behind the stored time would otherwise hold off validation until it
            // catches up, so it forces one.
            if (DateTime.Now < HorarioValidacaoLicenseServer) TempoMaisDeVinteQuatroHoras = true;

            // Reset on every check so each new cycle may fall back to registration once.
            TentouCadastrar = false; // Reseta a flag

            if (TempoMaisDeVinteQuatroHoras)
            {
                // Stored before the call because ValidarLicenseServer is async void and returns at
                // its first await; the caller cannot wait for or observe its result.
                HorarioValidacaoLicenseServer = DateTime.Now;
                ValidarLicenseServer();
            }
        }

        /// <summary>
        /// Valida o Licensamento 
        /// </summary>
        public static async void ValidarLicenseServer()
        {

            // Identifies the customer by CNPJ and the installation by a key made of PDV or PDA
            // followed by the terminal number; e.g. PDV terminal 3 gives PDV3.
            var validacaoLicenseServer = new ValidacaoLicenseServer
            {
                IdLicenca = ID_LICENCA_CFWIN,
                IdCliente = Sistema.Empresa.CNPJ
            };

            if (CacheDados.ExecutandoAplicativoPDV) validacaoLicenseServer.Chave = $"PDV{Convert.ToString(Sistema.NumeroTerminalPDV)}";
            else validacaoLicenseServer.Chave = $"PDA{Convert.ToString(Sistema.NumeroTerminalPDA)}";

            validacaoLicenseServer.Usuario = Sistema.UsuarioAtual.Login;
            validacaoLicenseServer.Terminal = Environment.MachineName;
            // Versao is always sent empty.
            validacaoLicenseServer.Versao = "";

            try
            {
                // Any failure of the post or of reading the response lands in the catch below;
                // only a successful answer is logged and followed by a usage log.
                var response = await HttpRequest.PostAsync<RespostaValidacaoLicenseServer>(URL_VALIDACAO, validacaoLicenseServer);

                GravarValidacaoLicenseServer(validacaoLicenseServer, response);

                LogarLicenseServer();
            }
            catch (System.Exception)
            {
                // Falls back to registering the customer, which itself calls this method again;
                // the flag limits that to one round per check.
                if (!TentouCadastrar) CadastrarLicenseServer();
            }
        }

        /// <summary>
        /// Loga o Licensamento 
        /// </summary>
        public static async void LogarLicenseServer()
        {

            // Uses the same customer and terminal key as the validation, plus the current user and
            // the local time; the branch and remaining fields are sent with fixed empty, false or
            // zero values.
            var logLicenseServer = new LogLicenseServer
            {
                IdProduto = ID_PRODUTO_CFWIN,
                IdCliente = Sistema.Empresa.CNPJ,
            };

            if (CacheDados.ExecutandoAplicativoPDV) logLicenseServer.Chave = $"PDV{Convert.ToString(Sistema.NumeroTerminalPDV)}";
            else logLicenseServer.Chave = $"PDA{Convert.ToString(Sistema.NumeroTerminalPDA)}";
            logLicenseServer.Usuario = Sistema.UsuarioAtual.Login;
            logLicenseServer.IdUsuario = Sistema.UsuarioAtual.Id;
            logLicenseServer.NomeAutenticacao = Sistema.UsuarioAtual.Login;
            logLicenseServer.Terminal = Environment.MachineName;
            logLicenseServer.Data = DateTime.Now;
            logLicenseServer.CodigoFilial = "";
            logLicenseServer.NomeFilial = "";
            logLicenseServer.IndicaLoja = false;
            logLicenseServer.IdBeltaro = 0;
            logLicenseServer.Detalhes = "";

            try
            {
                // The returned bool is not examined; success is only recorded in the local log.
                var response = await HttpRequest.PostAsync<bool>(URL_LOG, logLicenseServer);
                Util.GerarLog(TiposLog.TratamentoException, "Realizado log no License Server");
            }
            catch (System.Exception ex)
            {
                // Failures are only logged; nothing retries.
                Util.GerarLog(TiposLog.TratamentoException, "License Server - Erro ao realizar log : " + Util.GetExceptionDetails(ex));
            }
        }

        /// <summary>
        /// Grava no log a validação realizada no License Server
        /// </summary>
        private static void GravarValidacaoLicenseServer(ValidacaoLicenseServer validacaoLicenseServer, RespostaValidacaoLicenseServer respostaValidacaoLicenseServer)
        {
            // Flattens the sent request to one "name = value" line per field for the local log.
            var validacaoEnviada = new string[]
            {
                    $"IdLicenca = {validacaoLicenseServer.IdLicenca}",
                    $"IdCliente = {validacaoLicenseServer.IdCliente}",
                    $"Chave = {validacaoLicenseServer.Chave}",
                    $"Usuario = {validacaoLicenseServer.Usuario}",
                    $"Terminal = {validacaoLicenseServer.Terminal}",
                    $"Versao = {validacaoLicenseServer.Versao}"
            };

            // Response fields are logged as received; nothing here acts on the returned status or
            // offline days.
            var respostaRecebida = new string[]
            {
                    $"IdLicencaUso={respostaValidacaoLicenseServer.IdLicencaUso}",
                    $"LxStatusChave={respostaValidacaoLicenseServer.LxStatusChave}",
                    $"Periodicidade={respostaValidacaoLicenseServer.Periodicidade}",
                    $"DiasOffline={respostaValidacaoLicenseServer.DiasOffline}",
                    $"Mensagem={respostaValidacaoLicenseServer.Mensagem}",
                    $"TemporaryIdLicencaUso={respostaValidacaoLicenseServer.TemporaryIdLicencaUso}"
            };

            Util.GerarLog(TiposLog.TratamentoException, "Realizada validação no License Server");
            Util.GerarLog(TiposLog.TratamentoException, "Dados de envio:\n" + String.Join("\n", validacaoEnviada));
            Util.GerarLog(TiposLog.TratamentoException, "Dados de resposta:\n" + String.Join("\n", respostaRecebida));
        }

        /// <summary>
        /// Grava no log o cadastro realizado no License Server
        /// </summary>
        private static void GravarCadastroLicenseServer(CadastroLicenseServer cadastroLicenseServer, RespostaCadastroLicenseServer respostaCadastroLicenseServer)
        {
            // Mirrors GravarValidacaoLicenseServer for the registration call, logging the request
            // and the contracted and in-use quantities returned.
            var cadastroEnviado = new string[]
            {
                    $"IdLicenca = {cadastroLicenseServer.IdLicenca}",
                    $"IdCliente = {cadastroLicenseServer.IdCliente}",
                    $"RazaoSocial = {cadastroLicenseServer.RazaoSocial}",
                    $"Cnpj = {cadastroLicenseServer.Cnpj}",
            };

            var respostaRecebida = new string[]
            {
                    $"QtdeContratada={respostaCadastroLicenseServer.QtdeContratada}",
                    $"QtdeEmUso={respostaCadastroLicenseServer.QtdeEmUso}",
                    $"LxStatusLicencaCliente={respostaCadastroLicenseServer.LxStatusLicencaCliente}",
                    $"DiasOffline={respostaCadastroLicenseServer.DiasOffline}",
                    $"EntityUniqueKey={respostaCadastroLicenseServer.EntityUniqueKey}",
                    $"LxStatusLicencaClienteName={respostaCadastroLicenseServer.LxStatusLicencaClienteName}",
            };

            Util.GerarLog(TiposLog.TratamentoException, "Realizado cadastro no License Server");
            Util.GerarLog(TiposLog.TratamentoException, "Dados de envio:\n" + String.Join("\n", cadastroEnviado));
            Util.GerarLog(TiposLog.TratamentoException, "Dados de resposta:\n" + String.Join("\n", respostaRecebida));
        }

        /// <summary>
        /// Cadastra o Licensamento 
        /// </summary>
        public static async void CadastrarLicenseServer()
        {
            // Set before the request, so whether this call succeeds or not, a later validation
            // failure in this cycle will not start another registration.
            TentouCadastrar = true;

            // IdCliente and Cnpj both carry the company CNPJ.
            var cadastroLicenseServer = new CadastroLicenseServer
            {
                IdLicenca = ID_LICENCA_CFWIN,
                IdCliente = Sistema.Empresa.CNPJ,
                RazaoSocial = Sistema.Empresa.RazaoSocialOuNomeFantasia,
                Cnpj = Sistema.Empresa.CNPJ,
            };

            try
            {
                var response = await HttpRequest.PostAsync<RespostaCadastroLicenseServer>(URL_CADASTRO, cadastroLicenseServer);
                GravarCadastroLicenseServer(cadastroLicenseServer, response);
                // After a successful registration the validation is retried at once, and on
                // success that retry also posts the usage log.
                ValidarLicenseServer();
            }
            catch (System.Exception ex)
            {
                Util.GerarLog(TiposLog.TratamentoException, "License Server - Erro ao cadastrar licença : " + Util.GetExceptionDetails(ex));
            }
        }

        /// <summary>
        /// Returns the stored billing API credentials for the current environment, or null when
        /// none are stored. The environment is development when Sistema.ModoDesenvolvimento is set
        /// and production otherwise. The query expects at most one row per environment.
        /// </summary>
        public static ApiLicenseServer ObterCredenciaisApiBancoDados()
        {
            DAO.LimparSessaoAcessoBancoDados();

            TiposAmbiente ambiente = Sistema.ModoDesenvolvimento ? TiposAmbiente.Desenvolvimento : TiposAmbiente.Producao;

            return Sistema.Sessao
                .QueryOver<ApiLicenseServer>()
                .Where(x => x.AmbienteNumerico == ambiente.GetId())
                .SingleOrDefault();            
        }

        /// <summary>
        /// Reads the credentials from a remote administration parameter holding JSON with Usuario,
        /// Senha and Url. Returns them as an ApiLicenseServer for the current environment, or null
        /// when the parameter is empty or does not parse.
        /// </summary>
        public static ApiLicenseServer ObterCredenciaisApiAdmRestrita()
        {
            string credenciaisJson = AdministracaoRemota.LerParametroRemoto(Util.GetDescription(InformacoesGeraisSistema.CredenciasApiLicenseServer));
            if (!Util.IsNullOrEmpty(credenciaisJson))
            {
                // The JSON is parsed as dynamic, so a missing field is only detected when it is
                // read below.
                dynamic credencialRemota = Util.ToObjectFromJson<object>(credenciaisJson);
                if (credencialRemota != null)
                {
                    TiposAmbiente ambiente = Sistema.ModoDesenvolvimento ? TiposAmbiente.Desenvolvimento : TiposAmbiente.Producao;

                    var objetoRetorno = new ApiLicenseServer
                    {
                        Ambiente = ambiente,
                        Usuario = credencialRemota.Usuario,
                        Senha = credencialRemota.Senha,
                        URL = credencialRemota.Url,
                    };

                    if (Sistema.Sessao != null)
                    {
                        DAO.LimparSessaoAcessoBancoDados();

                        // Looks up the row already stored for this environment so the remote
                        // values are saved under its Id; with no such row the Id is set to 0.
                        int? idApiReguaCobranca = Sistema.Sessao
                            .QueryOver<ApiLicenseServer>()
                            .Where(x => x.AmbienteNumerico == ambiente.GetId())
                            .SingleOrDefault()?
                            .Id;
                        objetoRetorno.Id = idApiReguaCobranca != null ? (int)idApiReguaCobranca : 0;

                        // Flushed at once so the next ObterCredenciaisApiBancoDados finds the
                        // credentials in the database and the remote parameter is not needed
                        // again.
                        Sistema.Sessao.SaveOrUpdate(objetoRetorno);
                        Sistema.Sessao.Flush();
                    }
                    
                    // Returned even when no session exists, in which case nothing is stored.
                    return objetoRetorno;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns true when use may continue and false when it must be blocked. Any message chosen
        /// on the way is shown in the finally block after the processing status is hidden, so every
        /// path, including an exception, ends with at most one dialog.
        /// </summary>
        public static bool ValidarLicencaPorReguaCobranca()
        {
            Data.CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Validando licença de uso Beltaro");

            string mensagemUsuario = string.Empty;
            bool isExibirLinkFatura = false;
            TiposMensagem tipoMensagem = TiposMensagem.Informacao;
            var dataHoraAtual = DateTime.Now;

            LicenseServerConsulta consulta = null;
            // The latest stored query, taken by highest Id. It supplies the previous token and the
            // offline grace period, and the invoice link when the new query has none.
            LicenseServerConsulta consultaOld = Sistema.Sessao
                .QueryOver<LicenseServerConsulta>()
                .OrderBy(x => x.Id).Desc
                .Take(1)
                .SingleOrDefault();

            try
            {
                // At most one remote query per calendar day: a query already stored today is
                // reused unless its status is Encerrado, which forces a fresh one.
                if (consultaOld != null && consultaOld.DataHoraConsulta.Date == dataHoraAtual.Date && consultaOld.StatusChave != LicenseServerStatusChave.Encerrado)
                {
                    return obterExibirMensagemLicenca(consultaOld, ref mensagemUsuario, ref tipoMensagem, ref isExibirLinkFatura);
                }

                // Carries the previous token over, looked up by its Id, so obterTokenReguaCobranca
                // can reuse it while valid. Stored credentials win; the remote parameter is read
                // only when none are stored.
                consulta = new LicenseServerConsulta
                {
                    Token = consultaOld?.Token == null ? null : DAO.RecuperarUnico<Token>(consultaOld.Token.Id),
                    DataHoraConsulta = dataHoraAtual,
                    ApiLicenseServer = ObterCredenciaisApiBancoDados() ?? ObterCredenciaisApiAdmRestrita()
                };

                // A token within five minutes of expiry, or already revoked, is replaced by a new
                // login; null means no credentials or a failed login.
                consulta.Token = obterTokenReguaCobranca(consulta.ApiLicenseServer, consulta?.Token);
                if (consulta.Token == null || consulta.Token.Revogado)
                {
                    // Without a usable token the decision rests only on the previous query's
                    // offline grace period.
                    return exibirMensagemLicenca(dataHoraAtual, consultaOld, out mensagemUsuario, out tipoMensagem, out isExibirLinkFatura);
                }

                // On a 200 answer the new query is filled and saved, then its status decides the
                // result.
                if (consultarApiReguaCobranca(consulta))
                {
                    return obterExibirMensagemLicenca(consulta, ref mensagemUsuario, ref tipoMensagem, ref isExibirLinkFatura);
                }

                // A failed billing call falls back to the same offline grace check.
                return exibirMensagemLicenca(dataHoraAtual, consultaOld, out mensagemUsuario, out tipoMensagem, out isExibirLinkFatura);
            }
            catch (Exception ex)
            {
                // After an exception the method falls through to return false, showing any message
                // already set.
                Util.GerarLog(TiposLog.TratamentoException, $"Validação da licença por Regua de Cobrança: {Util.GetExceptionDetails(ex)}");
            }
            finally
            {
                Data.CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                if (!Util.IsNullOrEmpty(mensagemUsuario))
                {
                    if (isExibirLinkFatura)
                    {
                        // Prefers the link from today's fresh query; otherwise it uses the one
                        // stored with the previous query.
                        Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemComLink(
                                    "Caixa Fácil - Licença de uso",
                                    mensagemUsuario,
                                    tipoMensagem,
                                    consulta?.LinkFatura ?? consultaOld?.LinkFatura, "para acessar o Portal do Cliente.");
                    }
                    else
                    {
                        Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                                    mensagemUsuario,
                                    tipoMensagem,
                                    "Caixa Fácil - Licença de uso");
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Maps a stored query to the result and fills the message by reference. Ativo and
        /// ContratoALiberar allow use, with a warning only when the billing event is
        /// PontoDeAtencao. Every other status blocks.
        /// </summary>
        private static bool obterExibirMensagemLicenca(
            LicenseServerConsulta serverConsulta, ref string mensagemUsuario, ref TiposMensagem tipoMensagem, ref bool isExibirLinkFatura)
        {
            // Cleared first so a recursive call after an unblock does not keep the earlier text.
            mensagemUsuario = string.Empty;
            if (serverConsulta == null) return false;

            switch (serverConsulta.StatusChave)
            {
                case LicenseServerStatusChave.Ativo:
                case LicenseServerStatusChave.ContratoALiberar:
                    if (serverConsulta.TipoReguaCobranca.Equals(LicenseServerTipoRegua.PontoDeAtencao))
                    {
                        tipoMensagem = TiposMensagem.Advertencia;
                        mensagemUsuario = serverConsulta.MensagemTexto;
                    }

                    return true;
            }

            // Overdue customers are offered the temporary unblock; any other non-active status
            // gets the no-contract message.
            if (serverConsulta.TipoReguaCobranca.Equals(LicenseServerTipoRegua.EmAtraso))
            {
                var msg = "Existem valores em atraso pendentes com a Beltaro. Por conta dessa pendência, o acesso ao Posto Fácil será bloqueado.\n\n" +
                          "A Beltaro oferece um desbloqueio temporário de quatro dias para regularização desta situação. Este processo pode ser solicitado apenas uma vez, e o bloqueio será permanente na próxima ocorrência, caso a pendência não seja regularizada.\n\n" +
                          "Gostaria de solicitar o desbloqueio temporário?";

                // If the user declines, no message is set and the method returns false, so use is
                // blocked without a further dialog.
                if (Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(
                        "Caixa Fácil - Licença de uso",
                        msg,
                        TiposMensagem.Pergunta,
                        true))
                {
                    // After a successful unblock the status is fetched again and evaluated by this
                    // method from the start; if it is still overdue, the same question is asked
                    // again.
                    if (validarDebloqueioConfianca(serverConsulta) && consultarApiReguaCobranca(serverConsulta))
                    {
                        return obterExibirMensagemLicenca(serverConsulta, ref mensagemUsuario, ref tipoMensagem, ref isExibirLinkFatura);
                    }

                    // The failure message is shown together with the invoice link.
                    isExibirLinkFatura = true;
                    mensagemUsuario = "Não foi possível realizar o desbloqueio temporário. Devido a essa pendência, o acesso ao Posto Fácil será bloqueado.\n\n" +
                                      "Para regularizar seu acesso, por favor, verifique:\n\n" +
                                      "• Se há faturas em aberto com a Beltaro: você pode consultar as faturas pendentes através do Portal do Cliente.";
                }
            }
            else
            {
                mensagemUsuario = "Não foi encontrado um contrato ativo com a Beltaro. Devido a essa pendência, o acesso ao Posto Fácil será bloqueado.\n\n" +
                                  "Para regularizar seu acesso, por favor, entre em contato com seu representante comercial.";
            }

            return false;
        }

        /// <summary>
        /// Requests the temporary unblock for the company CNPJ, refreshing the token first. Success
        /// means a 200 answer with event type DesbloqueioConfianca, or an Erro answer whose code
        /// says no invoice is linked to the CNPJ.
        /// </summary>
        private static bool validarDebloqueioConfianca(LicenseServerConsulta consulta)
        {
            consulta.Token = obterTokenReguaCobranca(consulta.ApiLicenseServer, consulta?.Token);

            var responseJson = (dynamic)requisicaoApi(
                consulta.ApiLicenseServer.URL,
                $"{ApiReguaCobrancaEndpoints.V1}/{ApiReguaCobrancaEndpoints.DESBLOQUEIO_CONFICANCA}/{getCnpjEmpresa()}",
                 TipoMetodoApi.POST,
                consulta.Token.Conteudo);

            if (responseJson != null)
            {
                // && binds tighter than ||, so the test reads as (200 and DesbloqueioConfianca) or
                // (Erro and that error code); the second pair does not check the status code.
                if (responseJson.StatusCode == Util.GetId(HttpStatusCode.OK) && responseJson.tipo == Util.GetDescription(LicenseServerTipoRegua.DesbloqueioConfianca)
                    || responseJson.tipo == Util.GetDescription(LicenseServerTipoRegua.Erro) && responseJson.codigo == Util.GetDescription(LicenseServerErroCodigo.NãoForEncontradoFaturaVinculadaAoCnpj))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Takes the CNPJ of the first Empresa row, or null when there is none.
        /// </summary>
        private static string getCnpjEmpresa()
        {
            string cnpj = Sistema.Sessao
                .QueryOver<Data.Empresa>()
                .Take(1).SingleOrDefault()
                ?.CNPJ;

            // In development mode the CNPJ can be replaced by key cnpjLicenseServer in section
            // MOCK_DATA of cfwin.ini, in a Config folder beside the executable's folder; an absent
            // key keeps the database value.
            if (Sistema.ModoDesenvolvimento)
            {
                var profile = new Ini(System.IO.Path.Combine(Util.PastaExecutavel, "..\\Config\\cfwin.ini"));
                cnpj = profile.GetValue("MOCK_DATA", "cnpjLicenseServer")?.ToString() ?? cnpj;
            }

            return cnpj;
        }

        /// <summary>
        /// Posts the company CNPJ to the validation endpoint and, on a 200 answer, copies the
        /// licence status into the query and saves it; a non-200 answer returns false without
        /// saving.
        /// </summary>
        private static bool consultarApiReguaCobranca(LicenseServerConsulta consulta)
        {
            var responseJson = (dynamic)requisicaoApi(
                consulta.ApiLicenseServer.URL,
                $"{ApiReguaCobrancaEndpoints.V1}/{ApiReguaCobrancaEndpoints.VALIDAR_LICENCA}",
                TipoMetodoApi.POST,
                consulta.Token.Conteudo,
                Util.ToJson(new
                {
                    Cnpj = getCnpjEmpresa()
                }));

            if (responseJson != null)
            {
                if (responseJson.StatusCode == Util.GetId(HttpStatusCode.OK))
                {
                    // Licence message, offline days and status come from the licence object; a
                    // billing event below may override the message.
                    consulta.MensagemTexto = responseJson.licenca.mensagem;
                    consulta.DiasOffline = responseJson.licenca.diasOffline;
                    consulta.StatusChaveNumerico = responseJson.licenca.lxStatusChave;

                    if (responseJson.eventoReguaDeCobranca != null)
                    {
                        // The event's tipo text is mapped to LicenseServerTipoRegua by matching
                        // enum descriptions.
                        consulta.TipoReguaCobranca = Util.GetEnumFromDescription<LicenseServerTipoRegua>((string)responseJson.eventoReguaDeCobranca.tipo);
                        if (responseJson.eventoReguaDeCobranca.msg != null)
                        {
                            consulta.MensagemTexto = responseJson.eventoReguaDeCobranca.msg;
                        }

                        if (responseJson.eventoReguaDeCobranca.meta != null)
                        {
                            // Meta entries are key/value pairs; only the grace-end and
                            // invoice-link keys are used, and any others are ignored.
                            foreach (var meta in responseJson.eventoReguaDeCobranca.meta)
                            {
                                if (meta.chave == Util.GetDescription(LicenseServerMetaChave.FimCarenciaOffline))
                                {
                                    consulta.QtdDiasBloqueio = meta.valor;
                                }
                                else if (meta.chave == Util.GetDescription(LicenseServerMetaChave.LinkFatura))
                                {
                                    consulta.LinkFatura = meta.valor;
                                }
                            }
                        }
                    }

                    // Saved and flushed so the next call on the same day finds this query and
                    // skips the remote request.
                    Sistema.Sessao.SaveOrUpdate(consulta);
                    Sistema.Sessao.Flush();
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns a bearer token for the billing API: the given one while it is valid, otherwise a
        /// new one obtained by logging in with the stored credentials.
        /// </summary>
        private static Token obterTokenReguaCobranca(ApiLicenseServer prmApi, Token tokenOld)
        {
            // Treats a token as expired five minutes early; e.g. one expiring at 12:00 is revoked
            // from just after 11:55, so a token is not sent right before it lapses.
            if (tokenOld != null && !tokenOld.Revogado && tokenOld.DataExpiracao.AddMinutes(-5) < DateTime.Now)
            {
                tokenOld.Revogado = true;
                Sistema.Sessao.Update(tokenOld);
            }

            // Without credentials the old token, possibly just revoked, is returned as is, and
            // callers check Revogado.
            if (prmApi == null || (tokenOld != null && !tokenOld.Revogado))
            {
                return tokenOld;
            }

            var jsonResponse = (dynamic)requisicaoApi(
                prmApi.URL,
                $"{ApiReguaCobrancaEndpoints.V1}/{ApiReguaCobrancaEndpoints.AUTENTICACAO}",
                TipoMetodoApi.POST,
                null,
                Util.ToJson(new
                {
                    email = prmApi.Usuario,
                    password = prmApi.Senha
                }));
            // Expiry is now plus expires_in_hours from the answer; e.g. 24 gives a token valid
            // until the same time next day, which the rule above revokes five minutes earlier.
            if (jsonResponse != null && jsonResponse.StatusCode == Util.GetId(HttpStatusCode.OK))
            {
                var tokenReguaCobranca = new Token
                {
                    DataExpiracao = DateTime.Now.AddHours(Convert.ToDouble(jsonResponse.data.expires_in_hours)),
                    Conteudo = jsonResponse.data.api_token,
                    TipoToken = TipoToken.BearerJwt
                };

                // The flush also writes the pending revocation of the old token.
                Sistema.Sessao.Save(tokenReguaCobranca);
                Sistema.Sessao.Flush();

                return tokenReguaCobranca;
            }

            // Returns null on a failed login; callers treat that like a revoked token.
            return null;
        }

        #region Requisicao API

        /// <summary>
        /// Sends one JSON request to url/endpoint and returns the parsed answer with an added
        /// StatusCode. HTTP error answers are parsed the same way, and a connection with no answer
        /// yields an object holding only StatusCode 500. Any other exception yields null.
        /// </summary>
        private static object requisicaoApi(string url, string endpoint, TipoMetodoApi tipoMetodo, string tokenJwt = null, string bodyJson = null)
        {
            try
            {
                var httpWebRequest = (HttpWebRequest)WebRequest.Create($"{url}/{endpoint}");
                httpWebRequest.ContentType = "application/json";
                if (!Util.IsNullOrEmpty(tokenJwt))
                {
                    httpWebRequest.Headers["Authorization"] = $"Bearer {tokenJwt}";
                }

                // The HTTP verb is the description text of the TipoMetodoApi value.
                httpWebRequest.Method = Util.GetDescription(tipoMetodo);

                if (!Util.IsNullOrEmpty(bodyJson))
                {
                    // The body is written only when there is one. Method and headers are set
                    // before GetRequestStream because HttpWebRequest rejects changes to them once
                    // the request stream is open.
                    var bytes = System.Text.Encoding.UTF8.GetBytes(bodyJson);
                    using (var requestStream = httpWebRequest.GetRequestStream())
                    {
                        requestStream.Write(bytes, 0, bytes.Length);
                    }
                }

                using (var response = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    return ObterRetornoRequisicao(response, endpoint, url, bodyJson);
                }
            }
            catch (WebException webEx)
            {
                Util.GerarLog(TiposLog.TratamentoException, $"Consulta API License Server [ERRO - {endpoint}]: {webEx.Message}");
                // No response means the server was never reached; 500 makes callers that compare
                // StatusCode to 200 treat it as a failure.
                if (webEx.Response == null)
                {
                    return new
                    {
                        StatusCode = Util.GetId(HttpStatusCode.InternalServerError)
                    };
                }

                // An error status such as 401 or 404 still carries a body, which is parsed so
                // callers see the API's error fields.
                using (var response = (HttpWebResponse)webEx.Response)
                {
                    return ObterRetornoRequisicao(response, endpoint, url, bodyJson);
                }
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.TratamentoException, $"Consulta API License Server [ERRO - {endpoint}]: {Util.GetExceptionDetails(ex)}");
            }

            return null;
        }

        /// <summary>
        /// Request bodies and responses, including the login body with the password, are written to
        /// the log only in development mode; in production the text is replaced.
        /// </summary>
        internal static string ObterDadosReponse(object conteudo)
        {
            return Sistema.ModoDesenvolvimento ? $"{conteudo}" : $"Ocultado";
        }

        /// <summary>
        /// Logs the request, reads the whole body as JSON and attaches the HTTP status as
        /// StatusCode, so callers read the status and the fields from one dynamic value.
        /// </summary>
        private static dynamic ObterRetornoRequisicao(HttpWebResponse response, string endpoint, string url, string bodyJson)
        {
            Util.GerarLog(
                TiposLog.TratamentoException, 
                $"Consulta API License Server [{response.Method} - {endpoint}] - URL: {url}, Body: {ObterDadosReponse(bodyJson)}");
            
            using (var streamReader = new System.IO.StreamReader(response.GetResponseStream()))
            {
                var jsonResponse = (dynamic)Util.ToObjectFromJson<object>(streamReader.ReadToEnd());
                jsonResponse.StatusCode = Util.GetId(response.StatusCode);

                Util.GerarLog(
                    TiposLog.TratamentoException,
                    $"Consulta API License Server [{response.Method} - {endpoint}] - URL: {url}, Response: {ObterDadosReponse(jsonResponse)}");
                
                return jsonResponse;
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// Offline fallback used when the billing API cannot be asked. Use is allowed until
        /// DiasOffline days after the last stored query, then blocked with a message and the
        /// invoice link. With no stored query, use is always allowed. E.g. a query stored at 09:00
        /// with DiasOffline 3 allows use until 09:00 three days later.
        /// </summary>
        private static bool exibirMensagemLicenca(DateTime dataHoraAtual, LicenseServerConsulta consultaOld, out string mensagemUsuario, out TiposMensagem tipoMensagem, out bool isExibirLinkFatura)
        {
            tipoMensagem = TiposMensagem.Informacao;
            isExibirLinkFatura = false;
            mensagemUsuario = string.Empty;
            if (consultaOld != null && consultaOld.Id > 0 && dataHoraAtual > consultaOld.DataHoraConsulta.AddDays(consultaOld.DiasOffline))
            {
                isExibirLinkFatura = true;
                mensagemUsuario = "Não foi possível validar a situação financeira em relação às obrigações contratuais com a Beltaro. Devido a essa pendência, o acesso ao Posto Fácil será bloqueado.\n\n" +
                                  "Para regularizar seu acesso, por favor, verifique:\n\n" +
                                  "• Se há faturas em aberto com a Beltaro: você pode consultar as faturas pendentes através do Portal do Cliente;\n" +
                                  "• Se as configurações de rede de sua empresa estão corretas;\n" +
                                  "• Se sua rede exige o uso de proxy, certifique-se de que as configurações de proxy foram devidamente definidas.";

                return false;
            }

            return true;
        }
    }
}
