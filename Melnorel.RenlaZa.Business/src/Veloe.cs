/*
 * Connects the point of sale to the toll and fuel payment provider through static state shared by
 * every call. Inicializar checks the registration id, licence, TEF manager and card setup, minimum
 * terminal software version and HubPostos startup, then sets Iniciado and loads the monitoring
 * settings. SalvaFilaEnvioVendaVeloe queues finished sales paid through the provider.
 * EnviarComprovanteVenda, called repeatedly, sends at most one due entry per minute through
 * HubPostos and reschedules failures with growing waits. RealizarPingMonitoriaVeloe renews the
 * access token once it expires and posts a ping at the configured interval.
 */
using AMS.Profile;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.TEFDedicado;
using NHibernate.Transform;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;


namespace Melnorel.RenlaZa.Business
{
    public static class Veloe
    {
        /// <summary>
        /// Set to false at the start of Inicializar and to true only after every check passes.
        /// EnviarComprovanteVenda does nothing while it is false; the monitoring ping never reads
        /// it.
        /// </summary>
        public static bool Iniciado { get; set; }
        /// <summary>
        /// Authorization header value and scope, both loaded from the monitoring parameter JSON.
        /// The token and ping calls reload them whenever either one is blank.
        /// </summary>
        private static string authorizationMonitoriaVeloe { get; set; }
        /// <summary>
        /// Access token from the last token response that carried one, sent as the "token" header
        /// on pings. A failed renewal does not clear it.
        /// </summary>
        private static string tokenAutenticacaoMonitoriaVeloe { get; set; }
        private static string scopeMonitoriaVeloe { get; set; }

        /// <summary>
        /// Id of the GerenciadorTEF record for this integration. It is used to load that record for
        /// the card check and to pick the card payment whose plate is stored in a queue entry.
        /// </summary>
        public static int IdGerenciadorTefIntegracaoVeloe = 18;

        public static ResultadoMetodo Inicializar()
        {
            ResultadoMetodo resultado = new ResultadoMetodo(true);
            // Reset first, so a failed re-initialization leaves sending disabled instead of
            // keeping an earlier success.
            Iniciado = false;

            Util.GerarLog(TiposLog.Divisao, "Veloe - Inicializando integração Veloe.");

            if (Util.IsNullOrTrimEmpty(Sistema.Registro.IdVeloe))
            {
                Util.GerarLog(TiposLog.Divisao, $"Veloe - Falha na inicialização Veloe: o sistema não possui Id Veloe no certificado.");
                return new ResultadoMetodo(false);
            }

            Util.GerarLog(TiposLog.Divisao, $"Veloe - O ID Veloe obtido através do certificado do sistema é {Sistema.Registro.IdVeloe}");

            // The licence check only reads the registration flag; a failure here returns with a
            // fixed message.
            if (!ValidarLicencaVeloe()) return new ResultadoMetodo(false, "O sistema não possui a licença de uso para a integração Veloe.");

            resultado = validarCartaoVeloe();
            // Returns a new result that carries only the failure message from the card check.
            if (!resultado.Sucesso) return resultado = new Data.ResultadoMetodo(false, resultado.Mensagem);

            resultado = validarVersaoMinimaDPOS();
            if (!resultado.Sucesso) return resultado;

            // HubPostos must start successfully, because receipts are sent through it.
            resultado = HubPostos.Inicializar();
            if (!resultado.Sucesso) return resultado;

            Util.GerarLog(TiposLog.Divisao, "Veloe - Integração Veloe realizada com sucesso.");
            // Iniciado is set before the monitoring step, so a missing or unreadable monitoring
            // parameter is only logged and never fails initialization. The returned result is the
            // one from HubPostos.Inicializar.
            Iniciado = true;

            Util.GerarLog(TiposLog.Divisao, "Monitoria Veloe - Inicializando integração Monitoria Veloe.");
            if (!validarParametroRemotoMonitoriaVeloe())
            {
                Util.GerarLog(TiposLog.Divisao, "Não foi possível consultar o parâmetro remoto 'IntegracaoMonitoriaVeloe'.");
            }
            Util.GerarLog(TiposLog.Divisao, "Monitoria Veloe - Finalizando integração Monitoria Veloe.");

            return resultado;
        }

        public static bool ValidarLicencaVeloe()
        {
            if (!Sistema.Registro.PossuiLicencaVeloe) return false;

            return true;
        }

        /// <summary>
        /// Minutes between pings. Stays 5 until a parsed monitoring parameter overrides it.
        /// </summary>
        private static int tempoEmMinutosEnvioPingMonitoriaVeloe = 5;

        /// <summary>
        /// Base URLs, chosen per call by Sistema.ModoDesenvolvimento; each call appends its own
        /// endpoint path. cfwin.ini [VELOE] UrlMonitoria gives the production one, by default the
        /// monitoring's own address.
        /// </summary>
        private static string urlProducaoMonitoriaVeloe => Configuracao.IniProfile.GetValue("VELOE", "UrlMonitoria", @"https://api.veloe.com.br/");
        private static string urlHomologacaoMonitoriaVeloe = @"https://hml.api.veloe.com.br/";

        /// <summary>
        /// All three start at MinValue, so the time elapsed since them is huge. The first token
        /// check, first queue check and first ping therefore all run at once.
        /// </summary>
        private static DateTime dataHoraExpiracaoToken = DateTime.MinValue;
        private static DateTime dataHoraUltimaVerificacaoFilaEnvioVeloe = DateTime.MinValue;
        private static DateTime dataHoraUltimoPingMonitoriaVeloe = DateTime.MinValue;

        private static ResultadoMetodo validarVersaoMinimaDPOS()
        {
            ResultadoMetodo resultado = new ResultadoMetodo(true);

            Version versaoPosMinimaNecessaria = new Version(8, 22, 9, 2);
            Version versaoPosInstalada = DTEF.ObterVersaoDPOSInstalado();
            if (versaoPosInstalada < versaoPosMinimaNecessaria) return new ResultadoMetodo(false, $"A versão do DPOS instalado neste computador deve ser '{versaoPosMinimaNecessaria.ToString()}' ou superior.");

            return resultado;
        }

        private static ResultadoMetodo validarCartaoVeloe()
        {
            string mensagem = string.Empty;
            ResultadoMetodo resultado = new ResultadoMetodo(true);

            // Loaded by the fixed id above; a missing record fails the check with a setup message.
            GerenciadorTEF gerenciadorTef = DAO.RecuperarUnico<GerenciadorTEF>(IdGerenciadorTefIntegracaoVeloe);

            if (gerenciadorTef == null)
            {
                mensagem = string.Format("É necessário configurar o Gerenciador TEF Veloe para habilitar a integração.");
                resultado.Sucesso = false;
                resultado.Mensagem = mensagem;
            }
            else
            {
                // A null or empty card list for this manager fails the check. Because of the else,
                // only the first failing condition is reported.
                IList<Data.Cartao> listaCartoes = Cartao.RecuperarListaCartoes(gerenciadorTef.Id.ToNullInt());
                if (Util.IsNullOrEmpty(listaCartoes))
                {
                    mensagem = string.Format("É necessário cadastrar um cartão vinculado ao Gerenciador TEF {0}.", gerenciadorTef.NomeTela);
                    resultado.Sucesso = false;
                    resultado.Mensagem = mensagem;
                }
            }

            return resultado;
        }

        public static void EnviarComprovanteVenda()
        {
            Util.GerarLog(TiposLog.Divisao, $"Veloe - Vai verificar envio de comprovantes de vendas veloe.");
            // Sending runs only inside the PDV application and only after Inicializar succeeded.
            if (!CacheDados.ExecutandoAplicativoPDV) return;
            if (!Iniciado) return;

            bool validarEnvio = false;

            var diffInMinutes = DateTime.Now.Subtract(dataHoraUltimaVerificacaoFilaEnvioVeloe).TotalMinutes;
            // One-minute gate. If the last check was at 10:00:00, a call at 10:00:40 (0.67 min) is
            // skipped and one at 10:01:05 (1.08 min) proceeds. A negative gap, as when the clock
            // moves back, also proceeds.
            if (diffInMinutes > 0 && diffInMinutes < 1)
                validarEnvio = false;
            else
                validarEnvio = true;

            if (!validarEnvio) return;
            // The timestamp is stored before the query, so the one-minute wait applies even if
            // sending then throws.
            dataHoraUltimaVerificacaoFilaEnvioVeloe = DateTime.Now;

            // Takes at most one entry: this terminal's, still PendenteEnvio and already due, with
            // the earliest scheduled time first. The sale and its fiscal document are fetched in
            // the same query.
            IList<FilaEnvioVendaVeloe> filasEnvio = Sistema.Sessao.QueryOver<FilaEnvioVendaVeloe>().Where(e => e.NumeroTerminalResponsavel == Sistema.NumeroTerminal && e.SituacaoEnvioNumerica == (int)SituacaoEnvioVeloe.PendenteEnvio && e.DataHoraProximaTentativaEnvio <= DateTime.Now).Fetch(e => e.Venda).Eager.Fetch(e => e.Venda.DocumentoFiscal).Eager.OrderBy(e => e.DataHoraProximaTentativaEnvio).Asc.Take(1).List().ToList();

            // All status changes are collected here and written in one transaction at the end.
            List<ComandoBD> comandosBD = new List<ComandoBD>();

            Util.GerarLog(TiposLog.Divisao, "Veloe - Encontrou: " + (filasEnvio.Count()));

            foreach (FilaEnvioVendaVeloe fila in filasEnvio)
            {
                Util.GerarLog(TiposLog.Divisao, "Veloe - Vai enviar: " + fila.Id + ", " + fila.Venda.Id);
                // The counter is incremented before sending, so the first attempt counts as 1 in
                // the schedule below.
                fila.QtdTentativasEnvio++;

                ResultadoMetodo retornoMetodo = HubPostos.EnviarComprovanteVendaHubPostos(fila);
                if (retornoMetodo.Sucesso)
                {
                    Util.GerarLog(TiposLog.Divisao, "Veloe - Enviou com sucesso: " + fila.Id + ", " + fila.Venda.Id);
                    fila.SituacaoEnvio = Data.Enum.SituacaoEnvioVeloe.Sucesso;
                    fila.DescricaoErro = null;
                    fila.DataHoraProcessamentoConcluido = DateTime.Now;

                    comandosBD.Add(new ComandoBD(fila, TipoComandoBD.Alterar));
                }
                else
                {
                    // Error text is cut to 500 characters; a later success sets it back to null.
                    fila.DescricaoErro = Util.SubstringEx(retornoMetodo.Mensagem, 500);

                    bool jaBaixouAdaptadorNesteTerminalRetorno = false;

                    // Giving up happens at 100 attempts in every case, or above 20 attempts when
                    // the query below finds any entry marked Sucesso in the last three hours (it
                    // has no terminal filter). For example, a 25th failure with a success two
                    // hours earlier becomes Erro; without that success it retries in 60 minutes.
                    if (fila.QtdTentativasEnvio >= 100)
                    {
                        jaBaixouAdaptadorNesteTerminalRetorno = true;
                    }
                    else if (fila.QtdTentativasEnvio > 20)
                    {
                        jaBaixouAdaptadorNesteTerminalRetorno = Sistema.Sessao.QueryOver<FilaEnvioVendaVeloe>().Where(e => e.DataHoraProcessamentoConcluido >= DateTime.Now.AddHours(-3) && e.SituacaoEnvioNumerica == (int)SituacaoEnvioVeloe.Sucesso).Select(e => e.Id).Take(1).SingleOrDefault<int?>().GetValueOrDefault(0) > 0;
                    }

                    if (jaBaixouAdaptadorNesteTerminalRetorno)
                    {
                        // Erro entries are never picked again, because the queue query takes only
                        // PendenteEnvio entries.
                        fila.SituacaoEnvio = Data.Enum.SituacaoEnvioVeloe.Erro;
                        fila.DataHoraProcessamentoConcluido = DateTime.Now;

                        Util.GerarLog(TiposLog.Divisao, string.Format("Veloe: ERRO no envio do comprovante com ID {0} e VendaID {1} para Veloe através do HubPostosBeltaro (tentativa {2}) - NÃO será feita nova tentativa de envio (limite de tentativas excedido): {3}", fila.Id, fila.Venda.Id, fila.QtdTentativasEnvio, retornoMetodo.Mensagem));
                    }
                    else
                    {
                        // Waits grow with each attempt: 5, 10 and 30 minutes after the first
                        // three, then 60 minutes. A third failure at 14:00 schedules the next try
                        // for 14:30, and the entry stays PendenteEnvio.
                        if (fila.QtdTentativasEnvio == 1)
                            fila.DataHoraProximaTentativaEnvio = DateTime.Now.AddMinutes(5);
                        else if (fila.QtdTentativasEnvio == 2)
                            fila.DataHoraProximaTentativaEnvio = DateTime.Now.AddMinutes(10);
                        else if (fila.QtdTentativasEnvio == 3)
                            fila.DataHoraProximaTentativaEnvio = DateTime.Now.AddMinutes(30);
                        else
                            fila.DataHoraProximaTentativaEnvio = DateTime.Now.AddMinutes(60);

                        Util.GerarLog(TiposLog.Divisao, string.Format("Veloe: ERRO no envio do comprovante com ID {0} e VendaID {1} (tentativa {2}) - será feita nova tentativa aproximadamente às {3:HH:mm}: {4}", fila.Id, fila.Venda.Id, fila.QtdTentativasEnvio, fila.DataHoraProximaTentativaEnvio, retornoMetodo.Mensagem));
                    }

                    comandosBD.Add(new ComandoBD(fila, TipoComandoBD.Alterar));
                }
            }

            // The transaction is skipped when no entry was due.
            if (Util.IsNullOrEmpty(comandosBD) == false)
            {
                DAO.ExecutarComandosTransacionados(comandosBD);
            }
        }

        public static void SalvaFilaEnvioVendaVeloe(Data.Venda venda)
        {
            // Only finished sales with at least one provider payment are queued; any other sale
            // returns without writing anything.
            if (venda.Situacao != SituacoesVenda.Finalizada) return;

            if (!Melnorel.RenlaZa.Business.PDV.ContemPagamentoVeloe(venda.Pagamentos.ToList())) return;

            FilaEnvioVendaVeloe fila = new FilaEnvioVendaVeloe();
            fila.Venda = venda;
            fila.SituacaoEnvio = SituacaoEnvioVeloe.PendenteEnvio;
            // Owned by this terminal and due immediately, so this terminal's next queue check
            // after the one-minute gate picks it up.
            fila.NumeroTerminalResponsavel = Sistema.NumeroTerminal;
            fila.DataHoraProximaTentativaEnvio = DateTime.Now;
            // Plate from the first payment whose card detail belongs to this integration's
            // manager, or null when there is none.
            fila.Identificacao = venda.Pagamentos.Where(p => p.DetalhePgtoCartao != null).Where(p => p.DetalhePgtoCartao.GerenciadorId == IdGerenciadorTefIntegracaoVeloe).Select(p => p.DetalhePgtoCartao.Placa).FirstOrDefault();

            DAO.Salvar(fila);
        }

        /// <summary>
        /// 09/01/2024 - Consulta o parâmetro remoto IntegracaoMonitoriaVeloe; se não conseguir, utiliza o valor gravado nas informações gerais do sistema
        /// </summary>
        private static bool validarParametroRemotoMonitoriaVeloe()
        {
            // The remote parameter is tried first. If it is blank, the copy kept in the system's
            // general information is used.
            string parametroRemotoMonitoriaVeloe = AdministracaoRemota.LerParametroRemoto("IntegracaoMonitoriaVeloe");

            if (Util.IsNullOrTrimEmpty(parametroRemotoMonitoriaVeloe))
            {
                parametroRemotoMonitoriaVeloe = Sistema.ObterInformacaoGeralSistema(Data.Enum.InformacoesGeraisSistema.ParametrosMonitoriaVeloe);
            }

            if (Util.IsNullOrTrimEmpty(parametroRemotoMonitoriaVeloe))
            {
                // Returns false when neither source has a value; the cached settings are left
                // unchanged.
                return false;
            }
            else
            {
                ValorParametroMonitoriaVeloe valorParametroMonitoriaVeloe = null;
                try
                {
                    // Parse errors are caught here, so the caller gets false instead of an
                    // exception.
                    valorParametroMonitoriaVeloe = Util.ToObjectFromJson<ValorParametroMonitoriaVeloe>(parametroRemotoMonitoriaVeloe);
                }
                catch (Exception ex)
                {
                    Util.GerarLog(TiposLog.Divisao, "Monitoria Veloe - Erro na conversão do conteúdo do parâmetro remoto 'IntegracaoMonitoriaVeloe': " + Util.GetExceptionDetails(ex));
                    // Only the length of the text is logged, not its content.
                    Util.GerarLog(TiposLog.Divisao, "Monitoria Veloe - O conteúdo possui " + parametroRemotoMonitoriaVeloe.Length + " caracteres.");
                }

                if (valorParametroMonitoriaVeloe == null)
                {
                    return false;
                }
                else
                {
                    authorizationMonitoriaVeloe = valorParametroMonitoriaVeloe.Autorization;
                    scopeMonitoriaVeloe = valorParametroMonitoriaVeloe.Scope;
                    // Applies all three settings; TempoEmMinutosEnvioPing replaces the ping
                    // interval.
                    tempoEmMinutosEnvioPingMonitoriaVeloe = valorParametroMonitoriaVeloe.TempoEmMinutosEnvioPing;

                    Util.GerarLog(TiposLog.Divisao, "Monitoria Veloe - Gravando parâmetro remoto na integração Monitoria Veloe após a consulta.");
                    // The raw text is written back, so the next time the remote read comes back
                    // blank, the fallback is this latest value.
                    Sistema.RegistrarValorInformacaoGeralSistema(Data.Enum.InformacoesGeraisSistema.ParametrosMonitoriaVeloe, parametroRemotoMonitoriaVeloe);

                    return true;
                }
            }
        }

        /// <summary>
        ///  31/01/2024 - Metodo POST - Visa gerar o token de acesso da Monitoria Veloe necessário para comunicação
        /// </summary>
        private static ResultadoMetodo getTokenMonitoriaVeloe()
        {
            ResultadoMetodo resultado = new ResultadoMetodo(false);
            string mensagem = string.Empty;

            string urlTokenMonitoriaVeloe = (Sistema.ModoDesenvolvimento ? urlHomologacaoMonitoriaVeloe : urlProducaoMonitoriaVeloe);
            urlTokenMonitoriaVeloe += "auth/v1/authentication/token";

            Data.Veloe_Json_Classes.TokenRequest requestTokenMonitoriaVeloe = new Data.Veloe_Json_Classes.TokenRequest();
            Data.Veloe_Json_Classes.TokenResponse responseTokenMonitoriaVeloe = null;

            // Settings are reloaded when missing. The result is not checked, so the request goes
            // out with whatever values are held, even blank ones.
            if (Util.IsNullOrTrimEmpty(authorizationMonitoriaVeloe) || Util.IsNullOrTrimEmpty(scopeMonitoriaVeloe))
            {
                validarParametroRemotoMonitoriaVeloe();
            }

            try
            {
                var client = new RestClient(urlTokenMonitoriaVeloe);
                var request = new RestRequest(Method.POST);

                Util.GerarLog(TiposLog.Divisao, $"POST: {urlTokenMonitoriaVeloe}", TiposLogComunicacao.RequestScope);

                // Client-credentials request: the stored Authorization value is sent as a header
                // as-is, and scope and grant_type are sent as parameters, which RestSharp puts in
                // the form body of a POST.
                request.AddHeader("Authorization", authorizationMonitoriaVeloe);
                request.AddParameter("scope", scopeMonitoriaVeloe);
                request.AddParameter("grant_type", "client_credentials");

                IRestResponse response = client.Execute(request);

                Util.GerarLog(TiposLog.Divisao, "Conteúdo recebido: " + (responseTokenMonitoriaVeloe != null ? Util.ToJson(responseTokenMonitoriaVeloe) : "NULO"), TiposLogComunicacao.ResponseScope);
                // The body is parsed only for a successful HTTP status. Otherwise the response
                // object stays null and the generic error branch below is taken.
                if (response.IsSuccessful)
                {
                    responseTokenMonitoriaVeloe = Util.ToObjectFromJson<Data.Veloe_Json_Classes.TokenResponse>(response.Content);
                    mensagem = "Token Monitoria Veloe obtido com sucesso.";
                    resultado = new ResultadoMetodo(true, mensagem);
                }

                if (responseTokenMonitoriaVeloe != null && !Util.IsNullOrTrimEmpty(responseTokenMonitoriaVeloe.AccessToken))
                {
                    tokenAutenticacaoMonitoriaVeloe = responseTokenMonitoriaVeloe.AccessToken;
                    // Expiry is set 30 seconds early, so an ExpiresIn of 3600 makes
                    // RealizarPingMonitoriaVeloe renew after 3570 seconds.
                    dataHoraExpiracaoToken = DateTime.Now.AddSeconds(Util.ToInt32(responseTokenMonitoriaVeloe.ExpiresIn) - 30);
                }
                else
                {
                    // On failure the returned result has Sucesso false and no message; the message
                    // built here is only logged in the else branch.
                    if (responseTokenMonitoriaVeloe != null && responseTokenMonitoriaVeloe.CodeStatus > 0)
                    {
                        mensagem = $"{responseTokenMonitoriaVeloe.Error} - {responseTokenMonitoriaVeloe.Description} - {responseTokenMonitoriaVeloe.CodeStatus}";
                    }
                    else
                    {
                        mensagem = "Erro ao obter token de autenticação.";
                        Util.GerarLog(TiposLog.Divisao, "Monitoria Veloe - Não conseguiu obter token de autenticação." + mensagem);
                    }
                }
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Divisao, "Monitoria Veloe - Erro ao obter token de autenticação." + ex.StackTrace + "\r\n" + Util.GetExceptionDetails(ex));
                // Exceptions become a plain false result, so the caller never sees a throw from
                // the token request.
                resultado = new ResultadoMetodo(false);
            }
            return resultado;
        }

        /// <summary>
        /// 09/01/2024 - Metodo POST - Realiza o PING na Monitoria Veloe para atualizar as informações de status da integração
        /// </summary>
        /// <returns></returns>
        private static ResultadoMetodo pingMonitoriaVeloe()
        {
            ResultadoMetodo resultado = new ResultadoMetodo(false);
            string mensagem = string.Empty;

            string urlPingMonitoria = (Sistema.ModoDesenvolvimento ? urlHomologacaoMonitoriaVeloe : urlProducaoMonitoriaVeloe);
            urlPingMonitoria += "telemetria-ec/v1/ping";

            // Settings are reloaded when missing, as in getTokenMonitoriaVeloe, without checking
            // the result.
            if (Util.IsNullOrTrimEmpty(authorizationMonitoriaVeloe) || Util.IsNullOrTrimEmpty(scopeMonitoriaVeloe))
            {
                validarParametroRemotoMonitoriaVeloe();
            }

            Data.Veloe_Json_Classes.PingRequest requestPingMonitoriaVeloe = new Data.Veloe_Json_Classes.PingRequest();
            Data.Veloe_Json_Classes.PingResponse responsePingMonitoriaVeloe = null;

            try
            {
                var client = new RestClient(urlPingMonitoria);
                var request = new RestRequest(Method.POST);

                Util.GerarLog(TiposLog.Divisao, $"POST: {urlPingMonitoria}", TiposLogComunicacao.RequestScope);

                request.AddHeader("Authorization", authorizationMonitoriaVeloe);
                // Each ping carries both the stored Authorization value and the access token from
                // getTokenMonitoriaVeloe.
                request.AddHeader("token", tokenAutenticacaoMonitoriaVeloe);

                // Development mode sends a fixed id and CNPJ. Production sends the registered id
                // and the company CNPJ reduced to digits and left-padded to 14, so the 13 digits
                // 1234567000190 become 01234567000190.
                requestPingMonitoriaVeloe.IdEc = Sistema.ModoDesenvolvimento ? 168539 : Util.ToInt32(Sistema.Registro.IdVeloe);
                requestPingMonitoriaVeloe.Cnpj = Sistema.ModoDesenvolvimento ? "54517628001402" : Util.ObterApenasNumeros(Sistema.CNPJEmpresa).PadLeft(14, '0');

                // The request object is serialized to JSON and sent as the raw request body.
                request.AddParameter("application/json", Util.ToJson(requestPingMonitoriaVeloe), ParameterType.RequestBody);

                IRestResponse response = client.Execute(request);

                Util.GerarLog(TiposLog.Divisao, "Conteúdo enviado: " + (requestPingMonitoriaVeloe != null ? Util.ToJson(requestPingMonitoriaVeloe) : "NULO"), TiposLogComunicacao.RequestScope);
                Util.GerarLog(TiposLog.Divisao, "Conteúdo recebido: " + (responsePingMonitoriaVeloe != null ? Util.ToJson(responsePingMonitoriaVeloe) : "NULO"), TiposLogComunicacao.ResponseScope);
                // Success means only a successful HTTP status. Any other status returns false
                // without a message.
                if (response.IsSuccessful)
                {
                    responsePingMonitoriaVeloe = Util.ToObjectFromJson<Data.Veloe_Json_Classes.PingResponse>(response.Content);
                    mensagem = "Ping Monitoria Veloe realizado com sucesso.";
                    resultado = new ResultadoMetodo(true, mensagem);

                    Util.GerarLog(TiposLog.Divisao, $"StatusCode= {(short)response.StatusCode} Sucesso", TiposLogComunicacao.ResponseScope);
                }
                else
                {
                    Util.GerarLog(TiposLog.Divisao, "Monitoria Veloe - Erro ao tentar realizar o ping na Monitoria Veloe.");
                    resultado = new ResultadoMetodo(false);
                }
            }
            catch (Exception ex)
            {
                mensagem = "Não foi possível realizar o ping na Monitoria Veloe.";
                Util.GerarLog(TiposLog.Divisao, "Monitoria Veloe " + mensagem + ex.StackTrace + "\r\n" + Util.GetExceptionDetails(ex));
                resultado = new ResultadoMetodo(false, mensagem);
            }
            return resultado;
        }

        /// <summary> 09/01/2024 - Visa realizar o PING na Monitoria Veloe para atualizar a situação da ativação da PDV </summary>
        public static void RealizarPingMonitoriaVeloe()
        {
            // Renews when the expiry time has passed. This always happens on the first call,
            // because the expiry starts at MinValue.
            if (DateTime.Now > dataHoraExpiracaoToken)
            {
                Util.GerarLog(TiposLog.Divisao, "Monitoria Veloe - Token expirado, vai renovar");
                getTokenMonitoriaVeloe(); // Necessário para realizar o PING
            }

            // The ping runs only while some token string is held.
            if (!Util.IsNullOrTrimEmpty(tokenAutenticacaoMonitoriaVeloe))
            {
                var diffInMinutes = DateTime.Now.Subtract(dataHoraUltimoPingMonitoriaVeloe).TotalMinutes;
                // With the default 5-minute interval and the last ping at 10:00, a call at 10:04
                // does nothing and one at 10:05 pings.
                if (diffInMinutes >= tempoEmMinutosEnvioPingMonitoriaVeloe)
                {
                    Util.GerarLog(TiposLog.Divisao, "Monitoria Veloe - Vai realizar o ping");
                    // The timestamp is stored before the ping, so a failed ping also waits a full
                    // interval before the next try.
                    dataHoraUltimoPingMonitoriaVeloe = DateTime.Now;
                    ResultadoMetodo resultadoPingMonitoriaVeloe = pingMonitoriaVeloe();
                    if (resultadoPingMonitoriaVeloe.Sucesso)
                    {
                        Util.GerarLog(TiposLog.Divisao, "Monitoria Veloe - Ping realizado com sucesso");
                    }
                }
            }
        }
    }
}
