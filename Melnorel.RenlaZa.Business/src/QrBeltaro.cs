/*
 * Connects the till to a QR-code wallet payment hub through its REST API with RestSharp, and keeps
 * activation and pending transactions in the database through NHibernate. Inicializar must run
 * first: it loads the header values and the active terminal into static fields and sets Iniciado,
 * which the payment, status, confirm and cancel calls read. RealizarTransacaoQRBeltaro saves a
 * pending record, then runs realizarPagamentoQRBeltaro (start, show QR, poll, undo on failure) or
 * realizarCancelamentoQRBeltaro (refund with retries). Callers later print receipts and confirm or
 * undo the set, deleting the pending records. TratarPendenciasQRBeltaroAposQuedaSistema settles
 * records left by a crash. Static fields carry results between calls, so flows run one at a time.
 */
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Data.QRBeltaro_Json_Classes;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.MID;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// All state lives in static fields, so a till runs one flow at a time. The REST methods share
    /// a pattern. Each reads Timeout_QRBeltaro_Consultas in seconds and multiplies it by 1000, so 30
    /// gives 30000 ms on both client and request. Each adds the target, channel and
    /// subscription-key headers and logs the request and the response. On a non-success status it
    /// turns the error JSON into a message by appending the description whose language tag is
    /// pt-br.
    /// </summary>
    public static class QrBeltaro
    {
        /// <summary>
        /// Base address for activation, deactivation, QR search, payment start, status checks and
        /// confirmation. Each method appends its own path to it. cfwin.ini [QRBELTARO] Url, by
        /// default the hub's address.
        /// </summary>
        private static string url => Configuracao.IniProfile.GetValue("QRBELTARO", "Url", "https://api.linxpayhub.com.br/wallet-hub-qrlinx/v1/");
        /// <summary>
        /// Second API version, used only by estornarPagamento to build the payment/cancel address.
        /// </summary>
        private static string urlV2 = "https://api.linxpayhub.com.br/wallet-hub-qrlinx/v2/";
        /// <summary>
        /// Holds the QR string of the payment realizarPagamentoQRBeltaro is polling. It is set after
        /// the QR is shown and reset to empty when polling ends, so it is empty whenever no QR
        /// payment is being waited on.
        /// </summary>
        public static string QRCodePagamentoEmExecucao = string.Empty;
        /// <summary>
        /// Id of the GerenciadorTEF record the integration depends on. validarCartaoQRBeltaro loads
        /// this record and ObterCodigoSistemaPagamentoIntegrado returns the same id to callers.
        /// </summary>
        private static int IdGerenciadorTefIntegracaoQRBeltaro = 19;
        /// <summary>
        /// RefundStatusCode from the last cancellation response that estornarPagamento parsed.
        /// realizarCancelamentoQRBeltaro reads it after each attempt and retries only while it is 0.
        /// The early returns in estornarPagamento (null PaymentId, not initialised, error body) do
        /// not write it, so it keeps the value from the previous call.
        /// </summary>
        public static int refundStatusCode = 0;

        #region Propriedades
        /// <summary>
        /// Indica se a integração com QR Beltaro foi inicializada com sucesso.
        /// </summary>
        public static Boolean Iniciado { get; set; }

        /// <summary>
        /// Value of the channel header, taken from the remote IntegracaoQRBeltaro parameter.
        /// Inicializar clears it first. Activation, deactivation and QR search reload the parameter
        /// only when both this and chaveAssinatura are empty.
        /// </summary>
        private static String channel { get; set; }
        /// <summary>
        /// Subscription key sent in the Ocp-Apim-Subscription-Key header on every request. It is
        /// filled from the same remote parameter as channel and emptied by Inicializar.
        /// </summary>
        private static String chaveAssinatura { get; set; }
        /// <summary>
        /// Value of the Apim-Company-Target header. Each parameter read sets it from
        /// Sistema.ModoDesenvolvimento, whatever the parameter says.
        /// </summary>
        private static String target { get; set; }

        /// <summary>
        /// Active terminal cached only by a successful Inicializar. Payment start, confirmation and
        /// non-Wi-Fi cancellation read its IdPOS, so they depend on Inicializar having run after
        /// the terminal was activated; activating later does not refresh this field.
        /// </summary>
        private static TerminalQRBeltaro terminalQRBeltaro;
        /// <summary>
        /// End-to-end id scanned from a status response whose status id is 7.
        /// gerarComprovanteTransacao prints it and realizarPagamentoQRBeltaro stores it on the
        /// transaction. realizarPagamentoQRBeltaro clears it at its start and
        /// ObterTerminalEAutorizacao clears it on every call.
        /// </summary>
        public static string idEndToEnd;
        /// <summary>
        /// When true, the next receipt built by gerarComprovanteTransacao gets the
        /// refund-within-48h notice, and that method then sets it back to false.
        /// RealizarTransacaoQRBeltaro sets it to false for payments and true for cancellations before
        /// either runs.
        /// </summary>
        public static bool cancelamentoQrBeltaro;

        #endregion

        #region Inicialização QR Beltaro

        /// <summary>
        /// Inicializa a integração com QR Beltaro.
        /// </summary>
        public static ResultadoMetodo Inicializar()
        {

            // Starts as success, so the method returns it unchanged only when every check passes.
            // Each failing step returns a new failed result instead of editing this one.
            ResultadoMetodo resultado = new ResultadoMetodo(true);

            // Clears the connection values and Iniciado before any check. A disabled or failed
            // start therefore leaves the class uninitialised, and the next activation or QR search
            // reloads the remote parameter because both values are empty.
            channel = string.Empty;
            chaveAssinatura = string.Empty;
            Iniciado = false;

            // The GerenciamentoQRBeltaro profile must hold "s", compared after lowering case.
            // Otherwise the method fails with no message, unlike the checks below, which each
            // return a message.
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.GerenciamentoQRBeltaro).ToLower() != "s")
                return resultado = new ResultadoMetodo(false);

            Util.GerarLog(TiposLog.SeguimentoTarefas, "QRBeltaro - Inicializando integração QR Beltaro.");

            // Checks run in a fixed order: licence, remote parameter, active terminal, card
            // configuration. The first failure decides the message. The remote-parameter step also
            // fills channel, chaveAssinatura and target, so those are set even when a later check
            // fails.
            if (!ValidarLicencaQrBeltaro())
                return resultado = new ResultadoMetodo(false, "O sistema não possui a licença de uso para a integração QR Beltaro.");

            //Validar parâmetro remoto IntegracaoQRBeltaro 
            if (!validarParametroRemotoIntegracaoQRBeltaro())
                return resultado = new ResultadoMetodo(false, "Não foi possível consultar o parâmetro remoto 'IntegracaoQRBeltaro'.");

            //Validar existência do TerminalQRBeltaro
            if (!validarTerminalQRBeltaroAtivo())
                return resultado = new ResultadoMetodo(false, "Este terminal ainda não foi ativado para uso do QR Beltaro.");

            //Validar configuração do cartão QRBeltaro
            ResultadoMetodo resultadoCartaoQrBeltaro = validarCartaoQRBeltaro();
            // validarCartaoQRBeltaro reports through its own ResultadoMetodo, so its message is
            // passed on unchanged.
            if (!resultadoCartaoQrBeltaro.Sucesso)
            {
                return resultado = new ResultadoMetodo(false, resultadoCartaoQrBeltaro.Mensagem);
            }
            Util.GerarLog(TiposLog.SeguimentoTarefas, "QRBeltaro - Integração QR Beltaro realizada com sucesso.");
            // The terminal is read again instead of reusing the check's lookup. It is cached only
            // after every check passes, together with Iniciado = true, which the payment, status
            // and confirmation methods test before calling the hub.
            terminalQRBeltaro = ObterTerminalQRBeltaro();
            Iniciado = true;
            return resultado;
        }

        /// <summary>
        /// Valida a existência do TerminalQRBeltaro ativo
        /// </summary>
        /// <returns></returns>
        private static bool validarTerminalQRBeltaroAtivo()
        {
            // A null terminal only logs here; the caller turns the false into the message saying
            // the terminal is not activated.
            TerminalQRBeltaro terminalQrBeltaroExistente = ObterTerminalQRBeltaro();

            if (terminalQrBeltaroExistente == null)
            {
                Util.GerarLog(TiposLog.SeguimentoTarefas, string.Format("QRBeltaro - Não existe terminal ativo para este PDV {0}.", Sistema.NumeroTerminalPDV));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Obtém o TerminalQRBeltaro ativo do PDV filtrando o PDV e Ativo.
        /// </summary>
        /// <returns></returns>
        public static TerminalQRBeltaro ObterTerminalQRBeltaro()
        {
            Util.GerarLog(TiposLog.SeguimentoTarefas, string.Format("QRBeltaro - Vai consultar terminal QR Beltaro ativo para este PDV {0}.", Sistema.NumeroTerminalPDV));

            // Selects the TerminalQRBeltaro row for NumeroTerminalPDV that is marked active.
            // SingleOrDefault expects at most one such row and gives null when there is none.
            // Deactivated rows stay in the table and are ignored here.
            TerminalQRBeltaro terminalQRBeltaro = Sistema.Sessao.QueryOver<TerminalQRBeltaro>().Where(t => t.PDV.Id == Sistema.NumeroTerminalPDV && t.Ativo == true).SingleOrDefault<TerminalQRBeltaro>();

            // In the POS Wi-Fi application the PDV reference is replaced by the one loaded for
            // Sistema.NumeroTerminal, which is a different property from the NumeroTerminalPDV
            // used in the filter.
            if (CacheDados.ExecutandoAplicativoPOSWiFi && terminalQRBeltaro != null) 
                terminalQRBeltaro.PDV = PDV.RecuperarPorId(Sistema.NumeroTerminal);


            Util.GerarLog(TiposLog.SeguimentoTarefas, string.Format("QRBeltaro - Encontrou terminal: {0}.", terminalQRBeltaro != null ? "Sim" : "Não"));
            return terminalQRBeltaro;
        }

        /// <summary>
        /// Valida se o sistema possui a licença de uso da integração QR Beltaro.
        /// </summary>
        /// <returns></returns>
        public static bool ValidarLicencaQrBeltaro()
        {
            // Reads only the registration flag; no server is called.
            if (!Sistema.Registro.PossuiLicencaQRBeltaro)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Valida se o sistema pode realizar operações QR Beltaro, validando o parâmetro QRBeltaro remoto.
        /// </summary>
        /// <returns></returns>
        private static bool validarParametroRemotoIntegracaoQRBeltaro()
        {
            //Ler o que está no parâmetro remoto
            String informacao = AdministracaoRemota.LerParametroRemoto("IntegracaoQRBeltaro");
            //Caso  a consulta tenha falhado, ler o que já está registrado no sistema, nesse caso como back-up 
            if (Util.IsNullOrTrimEmpty(informacao))
                informacao = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.IntegracaoQRBeltaro);
            
            //Caso a Informacao geral seja empty não existe parametro remoto IntegracaoQRBeltaro e não existe uma informacao geral do sistema anterior
            if (Util.IsNullOrTrimEmpty(informacao))
                return false;

            // Stays null when parsing throws, so the null test below covers both a parse exception
            // and a parse that returns nothing.
            ValorParametroIntegracaoQrBeltaro parametroIntegracaoQRBeltaro = null;
            // A parse failure is logged with the exception details and the content length; the
            // content itself is not written to the log.
            try
            {
                parametroIntegracaoQRBeltaro = Util.ToObjectFromJson<ValorParametroIntegracaoQrBeltaro>(informacao);

            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.SeguimentoTarefas, "QRBeltaro - ERRO na conversão do conteúdo do parâmetro remoto 'IntegracaoQRBeltaro': " + Util.GetExceptionDetails(ex));
                Util.GerarLog(TiposLog.SeguimentoTarefas, "QRBeltaro - Tamanho do conteúdo do parâmetro: " + informacao.Length);
            }
            // Nothing is assigned on failure, so channel and chaveAssinatura keep their previous
            // values, which after Inicializar are empty.
            if (parametroIntegracaoQRBeltaro == null)
                return false;

            //Usa os dados do último parâmetro enviado pelo remoto devido a estar funcional caso o parametro Remoto atual venha com erro
            channel = parametroIntegracaoQRBeltaro.Channel;
            chaveAssinatura = parametroIntegracaoQRBeltaro.ChaveAssinatura;
            // The target comes only from development mode; the parameter does not affect it.
            target = Sistema.ModoDesenvolvimento ? "beltaro-box" : "beltaro";

            //Atualiza/Grava o deste novo parâmetro remoto, tendo em vista que a consulta foi funcionou corretamente.
            Util.GerarLog(TiposLog.SeguimentoTarefas, "QRBeltaro - Gravando parâmetro remoto integração QR Beltaro após a consulta.");
            // Stores the raw text, whether it came from the remote read or from the stored copy.
            // The next start can then fall back to it when the remote read returns nothing.
            Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.IntegracaoQRBeltaro, informacao);

            //Caso todos os passos tenha dado validos
            return true;
        }

        #endregion

        #region Métodos QR Beltaro



        /// <summary>
        /// Ativa o TerminalQRBeltaro.
        /// </summary>
        /// <returns></returns>
        public static ResultadoMetodo AtivarTerminalQRBeltaro(string rg)
        {
            // Defaults to failure with no message. It stays that way when the hub answers with
            // success but the body does not parse into an AtivacaoQRBeltaroResponse, so nothing is
            // saved in that case.
            ResultadoMetodo resultado = new ResultadoMetodo(false);
            string mensagem = string.Empty;

            // Activation is refused while an active row exists; the terminal must be deactivated
            // before it is registered again.
            TerminalQRBeltaro terminalQrBeltaroExistente = ObterTerminalQRBeltaro();

            //valida se já não existe o terminalQrBeltaro ativado.
            if (terminalQrBeltaroExistente != null)
            {
                resultado = new ResultadoMetodo(false, "Este terminal já está ativado para uso do QR Beltaro.");
                return resultado;
            }

            //Valida se os parâmetros de integração já foram lidos
            if (Util.IsNullOrTrimEmpty(channel) && Util.IsNullOrTrimEmpty(chaveAssinatura))
            {
                // Reloads only when both values are empty, which is the state after Inicializar
                // cleared them or failed early. The reload's result is not checked, so the request
                // goes out with whatever values it left, empty ones included.
                validarParametroRemotoIntegracaoQRBeltaro();
            }

            //Cria a URL do serviço
            string url_qrlinx = url + "pos/status";

            //Ler Timeout em milesegundos
            int timeout = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Timeout_QRBeltaro_Consultas)) * 1000;

            AtivacaoQRBeltaroResponse ativacaoQrBeltaroResponse = null;
            //Instancia o Request para Ativação QR Beltaro.
            AtivacaoQRBeltaroRequest ativacaoQRBeltaroRequest = null;
            try
            {
                // A new RestClient is built for each call with the full address, and the same
                // millisecond timeout is set on client and request.
                var client = new RestClient(url_qrlinx);
                var request = new RestRequest(Method.PATCH);

                client.Timeout = timeout;
                request.Timeout = timeout;
                
                Util.GerarLog(TiposLog.Externo, "PATCH:" + url_qrlinx, TiposLogComunicacao.RequestScope);

                //apim-company-target: <optional>
                request.AddHeader("Apim-Company-Target", target);
                //apim-company-channel: <optional>
                request.AddHeader("Apim-Company-Channel", channel);
                //Content-Type: application/json-patch+json
                request.AddHeader("Content-Type", "application/json-patch+json");
                // Ocp-Apim-Subscription-Key: <required>
                request.AddHeader("Ocp-Apim-Subscription-Key", chaveAssinatura);

                //Adiciona os dados ao Request
                ativacaoQRBeltaroRequest = new AtivacaoQRBeltaroRequest();
                // The same pos/status PATCH serves activation and deactivation; this status string
                // and the FormatQR block are what differ.
                ativacaoQRBeltaroRequest.Status = "active";
                // Keeps only the digits of the company CNPJ and left-pads them to 14, so a value
                // with 13 digits gets one leading zero. Development mode sends a fixed value
                // instead.
                ativacaoQRBeltaroRequest.StoreCnpj = Sistema.ModoDesenvolvimento ? "00000000000000" : Util.ObterApenasNumeros(Sistema.CNPJEmpresa).PadLeft(14, '0');
                // rg becomes the POS description registered at the hub; an empty or blank rg is
                // sent as "---".
                ativacaoQRBeltaroRequest.PosDescription = (rg.IsNullOrTrimEmpty()) ? @"---" : rg;
                // Ties the hub POS to this till by terminal number, e.g. terminal 3 gives "PDV3".
                ativacaoQRBeltaroRequest.ExternalCode = "PDV" + Sistema.NumeroTerminal;
                // Only when no description was given does the request carry the FormatQR block,
                // with its fixed type code and the counter-with-display description.
                if(Util.IsNullOrTrimEmpty(rg))
                {
                    ativacaoQRBeltaroRequest.FormatQR = new AtivacaoQRBeltaroRequest.Formatqr();
                    ativacaoQRBeltaroRequest.FormatQR.Tipo = "00000000000002";
                    ativacaoQRBeltaroRequest.FormatQR.Description = "Balcão com visor";
                }
                request.AddParameter("application/json", ativacaoQRBeltaroRequest.ToJson(), ParameterType.RequestBody);
                Util.GerarLog(TiposLog.Externo, "Conteúdo enviado: " + (ativacaoQRBeltaroRequest != null ? ativacaoQRBeltaroRequest.ToJson() : "null"), TiposLogComunicacao.RequestScope);

                // RestSharp reports HTTP failures through the response rather than by throwing, so
                // IsSuccessful picks the branch. Exceptions from parsing or saving go to the catch
                // block.
                IRestResponse response = client.Execute(request);
                Util.GerarLog(TiposLog.Externo, "Conteúdo recebido: " + (!Util.IsNullOrTrimEmpty(response.Content) ? response.Content : "NULO"), TiposLogComunicacao.ResponseScope);

                if (response.IsSuccessful)
                {
                    // Dados supplies the POS id, description and activation date stored locally.
                    // The row is linked to Sistema.PDV and saved as active, so the next
                    // ObterTerminalQRBeltaro finds it; the static terminalQRBeltaro field is not
                    // refreshed here.
                    ativacaoQrBeltaroResponse = Util.ToObjectFromJson<AtivacaoQRBeltaroResponse>(response.Content);
                    if (ativacaoQrBeltaroResponse != null)
                    {
                        terminalQrBeltaroExistente = new TerminalQRBeltaro();
                        terminalQrBeltaroExistente.PDV = Sistema.PDV;
                        terminalQrBeltaroExistente.IdPOS = ativacaoQrBeltaroResponse.Dados.PosID;
                        terminalQrBeltaroExistente.DescricaoPOS = ativacaoQrBeltaroResponse.Dados.PosDescription;
                        terminalQrBeltaroExistente.DataAtivacao = ativacaoQrBeltaroResponse.Dados.DateActive;
                        terminalQrBeltaroExistente.Ativo = true;

                        DAO.Salvar(terminalQrBeltaroExistente);

                        //criar resultado de sucesso e retorno
                        mensagem = "Este terminal QR Beltaro foi ativado com sucesso.";
                        resultado = new ResultadoMetodo(true, mensagem);
                    }
                }
                else
                {
                    // The error body is parsed into QRBeltaroResponseError. When its language list
                    // has a pt-br entry with text, that text is appended after a "Detalhes"
                    // heading.
                    mensagem = "Não foi possível ativar o terminal QR Beltaro.";

                    QRBeltaroResponseError qrBeltaroResponseError = new QRBeltaroResponseError();
                    qrBeltaroResponseError = Util.ToObjectFromJson<QRBeltaroResponseError>(response.Content);

                    if (qrBeltaroResponseError != null && !qrBeltaroResponseError.Error.Languages.IsNullOrEmpty())
                    {
                        QRBeltaroResponseError.Language language = qrBeltaroResponseError.Error.Languages.Where(x => x.Tag == "pt-br").FirstOrDefault();
                        if (language != null && !language.Description.IsNullOrTrimEmpty())
                            mensagem += "\r\n\r\nDetalhes:\r\n" + language.Description;

                    }

                    resultado = new ResultadoMetodo(false, mensagem);
                }
            }
            catch (Exception ex)
            {
                // Any exception, whether from the request, from parsing or from saving, becomes
                // the same generic failure; the stack trace goes only to the log.
                mensagem = "Erro ao tentar realizar ativação.";
                resultado = new ResultadoMetodo(false, mensagem);
                Util.GerarLog(TiposLog.Externo, mensagem + ex.StackTrace + "\r\n" + Util.GetExceptionDetails(ex));
            }

            //Retorna o resultado do método
            return resultado;
        }

        /// <summary>
        /// Desativa o TerminalQRBeltaro.
        /// </summary>
        /// <returns></returns>
        public static ResultadoMetodo DesativarTerminalQRBeltaro(TerminalQRBeltaro terminalQRBeltaroExistente)
        {
            // Follows AtivarTerminalQRBeltaro but takes the terminal from the caller instead of
            // looking it up, and refuses only a null terminal.
            ResultadoMetodo resultado = new ResultadoMetodo(false);
            string mensagem = string.Empty;

            //valida se o terminal QR Beltaro está ativo
            if (terminalQRBeltaroExistente == null)
            {
                resultado = new ResultadoMetodo(false, "Necessário existir um terminal QR Beltaro ativado.");
                return resultado;
            }

            //Valida se os parâmetros de integração já foram lidos
            if (Util.IsNullOrTrimEmpty(channel) && Util.IsNullOrTrimEmpty(chaveAssinatura))
            {
                validarParametroRemotoIntegracaoQRBeltaro();
            }

            //Cria a URL do serviço
            string url_qrlinx = url + "pos/status";

            //Ler Timeout em milesegundos
            int timeout = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Timeout_QRBeltaro_Consultas)) * 1000;

            AtivacaoQRBeltaroResponse ativacaoQrBeltaroResponse = null;
            //Instancia o Request para Ativação QR Beltaro.
            AtivacaoQRBeltaroRequest ativacaoQRBeltaroRequest = null;
            try
            {
                var client = new RestClient(url_qrlinx);
                var request = new RestRequest(Method.PATCH);


                client.Timeout = timeout;
                request.Timeout = timeout;
                Util.GerarLog(TiposLog.Externo, "PATCH:" + url_qrlinx, TiposLogComunicacao.RequestScope);

                //apim-company-target: <optional>
                request.AddHeader("Apim-Company-Target", target);
                //apim-company-channel: <optional>
                request.AddHeader("Apim-Company-Channel", channel);
                //Content-Type: application/json-patch+json
                request.AddHeader("Content-Type", "application/json-patch+json");
                // Ocp-Apim-Subscription-Key: <required>
                request.AddHeader("Ocp-Apim-Subscription-Key", chaveAssinatura);

                //Adiciona os dados ao Request
                ativacaoQRBeltaroRequest = new AtivacaoQRBeltaroRequest();
                ativacaoQRBeltaroRequest.Status = "desactive";
                ativacaoQRBeltaroRequest.StoreCnpj = Sistema.ModoDesenvolvimento ? "00000000000000" : Util.ObterApenasNumeros(Sistema.CNPJEmpresa).PadLeft(14, '0');
                // Sends the description saved at activation; the external code is rebuilt from the
                // current terminal number.
                ativacaoQRBeltaroRequest.PosDescription = terminalQRBeltaroExistente.DescricaoPOS;
                ativacaoQRBeltaroRequest.ExternalCode = "PDV" + Sistema.NumeroTerminal;
                request.AddParameter("application/json", ativacaoQRBeltaroRequest.ToJson(), ParameterType.RequestBody);
                Util.GerarLog(TiposLog.Externo, "Conteúdo enviado: " + (ativacaoQRBeltaroRequest != null ? ativacaoQRBeltaroRequest.ToJson() : "null"), TiposLogComunicacao.RequestScope);


                IRestResponse response = client.Execute(request);
                Util.GerarLog(TiposLog.Externo, "Conteúdo recebido: " + (!Util.IsNullOrTrimEmpty(response.Content) ? response.Content : "NULO"), TiposLogComunicacao.ResponseScope);

                if (response.IsSuccessful)
                {
                    ativacaoQrBeltaroResponse = Util.ToObjectFromJson<AtivacaoQRBeltaroResponse>(response.Content);
                    if (ativacaoQrBeltaroResponse != null)
                    {
                        // The response's DateActive field becomes the deactivation date. The row
                        // is kept but marked inactive, so ObterTerminalQRBeltaro stops returning it
                        // and a new activation becomes possible.
                        terminalQRBeltaroExistente.DataDesativacao = ativacaoQrBeltaroResponse.Dados.DateActive;
                        terminalQRBeltaroExistente.Ativo = false;

                        DAO.Salvar(terminalQRBeltaroExistente);

                        //criar resultado de sucesso e retorno
                        mensagem = "Este terminal QR Beltaro foi desativado com sucesso.";
                        resultado = new ResultadoMetodo(true, mensagem);
                    }
                }
                else
                {
                    mensagem = "Não foi possível desativar o terminal QR Beltaro.";

                    QRBeltaroResponseError qrBeltaroResponseError = new QRBeltaroResponseError();
                    qrBeltaroResponseError = Util.ToObjectFromJson<QRBeltaroResponseError>(response.Content);

                    if (qrBeltaroResponseError != null && !qrBeltaroResponseError.Error.Languages.IsNullOrEmpty())
                    {
                        QRBeltaroResponseError.Language language = qrBeltaroResponseError.Error.Languages.Where(x => x.Tag == "pt-br").FirstOrDefault();
                        if (language != null && !language.Description.IsNullOrTrimEmpty())
                            mensagem += "\r\n\r\nDetalhes:\r\n" + language.Description;

                    }

                    resultado = new ResultadoMetodo(false, mensagem);
                }
            }
            catch (Exception ex)
            {
                mensagem = "Erro ao tentar desativar terminal QR Beltaro.";
                resultado = new ResultadoMetodo(false, mensagem);
                Util.GerarLog(TiposLog.Externo, mensagem + ex.StackTrace + "\r\n" + Util.GetExceptionDetails(ex));
            }

            //Retorna o resultado do método
            return resultado;
        }

        /// <summary>
        /// Consulta se há algum pagamento que esteja executando para o PDV desse polling da integração.
        /// Caso sim, retorna o objeto de QRCode para pagamento.
        /// </summary>
        /// <returns></returns>
        public static ResultadoMetodo ObterQRCodeBeltaro()
        {
            // Starts as success. On success its Resultado is set to the parsed search response,
            // which is null when the body is empty.
            ResultadoMetodo resultado = new ResultadoMetodo(true);
            string mensagem = string.Empty;

            // Obtém o terminal QR Beltaro.
            TerminalQRBeltaro terminalQRBeltaro = ObterTerminalQRBeltaro();
            // Reads the terminal from the database on each call instead of using the cached field,
            // and does not check Iniciado, so it can run before Inicializar.
            if (terminalQRBeltaro == null)
            {
                resultado = new ResultadoMetodo(false, "Não há registros de ativação deste PDV.");
                return resultado;
            }

            //Validar parâmetro remoto IntegracaoQRBeltaro 
            if (Util.IsNullOrTrimEmpty(channel) && Util.IsNullOrTrimEmpty(chaveAssinatura))
            {
                validarParametroRemotoIntegracaoQRBeltaro();
            }

            // Dados
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            // The two values are joined as key=value pairs with "&" and placed after
            // "qrcode/search?"; they are not URL-encoded.
            dictionary.Add("store_cnpj", Sistema.ModoDesenvolvimento ? "00000000000000" : Util.ObterApenasNumeros(Sistema.CNPJEmpresa).PadLeft(14, '0'));
            dictionary.Add("pos_id", terminalQRBeltaro.IdPOS);

            // Parâmetros URL
            string queryString = string.Join("&", dictionary.Select(x => x.Key + "=" + x.Value).ToArray());

            // URL do serviço
            string url_QrBeltaro = url + "/qrcode/search?" + queryString;

            //Ler Timeout em milesegundos
            int timeout = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Timeout_QRBeltaro_Consultas)) * 1000;

            ConsultaQRCodeQRBeltaroResponse response_Erro = null;
            try
            {
                var client = new RestClient(url_QrBeltaro);
                var request = new RestRequest(Method.GET);

                client.Timeout = timeout;
                request.Timeout = timeout;

                Util.GerarLog(TiposLog.Externo, "GET:" + url_QrBeltaro, TiposLogComunicacao.RequestScope);

                request.AddHeader("Apim-Company-Target", target);
                request.AddHeader("Apim-Company-Channel", channel);
                request.AddHeader("Ocp-Apim-Subscription-Key", chaveAssinatura);
                IRestResponse response = client.Execute(request);
                // Logs the query values as JSON after the response arrives, since the GET itself
                // has no body.
                Util.GerarLog(TiposLog.Externo, "Conteúdo enviado: " + (dictionary != null ? Util.ToJson(dictionary) : "null"), TiposLogComunicacao.RequestScope);
                Util.GerarLog(TiposLog.Externo, "Conteúdo recebido: " + (!Util.IsNullOrTrimEmpty(response.Content) ? response.Content : "NULO"), TiposLogComunicacao.ResponseScope);

                if (response.IsSuccessful)
                {
                    response_Erro = Util.ToObjectFromJson<ConsultaQRCodeQRBeltaroResponse>(response.Content);
                    resultado.Resultado = response_Erro;
                }
                else
                {
                    mensagem = "Não foi possível buscar o QRCode Beltaro.";
                    QRBeltaroResponseError qrBeltaroResponseError = new QRBeltaroResponseError();
                    qrBeltaroResponseError = Util.ToObjectFromJson<QRBeltaroResponseError>(response.Content);

                    if (qrBeltaroResponseError != null && !qrBeltaroResponseError.Error.Languages.IsNullOrEmpty())
                    {
                        QRBeltaroResponseError.Language language = qrBeltaroResponseError.Error.Languages.Where(x => x.Tag == "pt-br").FirstOrDefault();
                        if (language != null && !language.Description.IsNullOrTrimEmpty())
                            mensagem += "\r\n\r\nDetalhes:\r\n" + language.Description;

                    }
                    resultado = new ResultadoMetodo(false, mensagem);
                }
            }
            catch (Exception ex)
            {
                mensagem = "Erro ao tentar buscar o QR Code Beltaro.";
                resultado = new ResultadoMetodo(false, mensagem);
                Util.GerarLog(TiposLog.Externo, "Erro ao tentar buscar o QR Code Beltaro." + ex.StackTrace + "\r\n" + Util.GetExceptionDetails(ex));
            }
            return resultado;
        }

        /// <summary>
        /// Inicia o pagamento com QR Beltaro.
        /// </summary>
        /// <param name="venda"></param>
        /// <param name="valorPagamentoQRBeltaro"></param>
        /// <returns></returns>
        public static ResultadoMetodo IniciarPagamentoQrBeltaro(Data.Venda venda, double valorPagamentoQRBeltaro)
        {
            // Defaults to failure with no message; each exit below replaces it.
            ResultadoMetodo resultado = new ResultadoMetodo(false);
            string mensagem = string.Empty;

            //Valida se a integração QR Beltaro está ativa.
            if (!Iniciado)
            {
                resultado = new ResultadoMetodo(false, "Integração QR Beltaro não inicializada.");
                return resultado;
            }

            // URL do serviço
            string url_QrBeltaro = url + "payment";

            //Ler Timeout em milesegundos
            int timeout = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Timeout_QRBeltaro_Consultas)) * 1000;

            // The request object is built in both branches; they differ in order number, amounts
            // and whether items are sent.
            IniciarPagamentoQRBeltaroRequest requestPayment = new IniciarPagamentoQRBeltaroRequest();

            IniciarPagamentoQRBeltaroResponse iniciarPagamentoQRBeltaroResponse = null;
            try
            {
                var client = new RestClient(url_QrBeltaro);
                var request = new RestRequest(Method.POST);


                client.Timeout = timeout;
                request.Timeout = timeout;

                Util.GerarLog(TiposLog.Externo, "POST:" + url_QrBeltaro, TiposLogComunicacao.RequestScope);

                request.AddHeader("Apim-Company-Target", target);
                request.AddHeader("Apim-Company-Channel", channel);
                request.AddHeader("Content-Type", "application/json-patch+json");
                request.AddHeader("Ocp-Apim-Subscription-Key", chaveAssinatura);


                // With a sale, the order number is the sale Guid. Amount and Subtotal are the
                // sale's net total, and the single payment entry holds only the part paid by QR.
                // For example, a 100.00 sale with 40.00 paid by QR sends Amount 100 and one
                // payment of 40.
                if (venda != null)
                {
                    requestPayment.OrderNumberExternal = venda.Guid.ToString();
                    // Reads the terminal cached by Inicializar; the Iniciado check above means it
                    // was set.
                    requestPayment.PosId = terminalQRBeltaro.IdPOS;
                    requestPayment.Amount = venda.ValorTotalLiquido;
                    requestPayment.Subtotal = venda.ValorTotalLiquido;
                    requestPayment.DiscountValue = 0;
                    requestPayment.AddValue = 0;

                    //PAYMENT
                    Payment payment = new Payment();
                    payment.Value = valorPagamentoQRBeltaro;
                    payment.ValueDiscount = 0;
                    requestPayment.Payments.Add(payment);

                    //ITEM
                    foreach (ItemVenda itemVenda in venda.Itens)
                    {
                        // Each sale item is copied with its fiscal code, NCM, description,
                        // quantity and total; discounts and additions are always sent as 0.
                        Item item = new Item();
                        item.NumberExternal = itemVenda.CodigoFiscal;
                        item.Ncm = itemVenda.CodigoNCM;
                        item.Name = itemVenda.DescricaoItem;
                        item.Quantity = itemVenda.Quantidade;
                        item.Amount = itemVenda.ValorTotal;
                        item.Subtotal = itemVenda.ValorTotal;
                        item.DiscountValue = 0;
                        item.AddValue = 0;
                        requestPayment.Items.Add(item);
                    }
                }
                else
                {
                    // Without a sale the operation is a settlement. Each call writes a fresh Guid
                    // into PDV.QuitacaoAtual and uses it as the order number, so a retried start
                    // is a new order, and Amount equals the QR value.
                    PDV.QuitacaoAtual.Guid = Guid.NewGuid();

                    requestPayment.OrderNumberExternal = PDV.QuitacaoAtual.Guid.ToString();
                    requestPayment.PosId = terminalQRBeltaro.IdPOS;
                    requestPayment.Amount = valorPagamentoQRBeltaro;
                    requestPayment.Subtotal = valorPagamentoQRBeltaro;
                    requestPayment.DiscountValue = 0;
                    requestPayment.AddValue = 0;

                    //PAYMENT
                    Payment payment = new Payment();
                    payment.Value = valorPagamentoQRBeltaro;
                    payment.ValueDiscount = 0;
                    requestPayment.Payments.Add(payment);
                }
                // Parâmetros Requisição
                request.AddParameter("application/json", requestPayment.ToJson(), ParameterType.RequestBody);
                Util.GerarLog(TiposLog.Externo, "Conteúdo enviado:" + (requestPayment != null ? requestPayment.ToJson() : "null"), TiposLogComunicacao.RequestScope);


                IRestResponse response = client.Execute(request);
                Util.GerarLog(TiposLog.Externo, "Conteúdo recebido: " + (!Util.IsNullOrTrimEmpty(response.Content) ? response.Content : "NULO"), TiposLogComunicacao.ResponseScope);

                if (response.IsSuccessful)
                {
                    // Resultado carries the parsed response; realizarPagamentoQRBeltaro casts it to
                    // read PaymentId, the QR string and the wallet list.
                    iniciarPagamentoQRBeltaroResponse = Util.ToObjectFromJson<IniciarPagamentoQRBeltaroResponse>(response.Content);
                    resultado = new ResultadoMetodo(true, "Pagamento iniciado com sucesso.", iniciarPagamentoQRBeltaroResponse);
                }
                else
                {
                    mensagem = "Não foi possível iniciar o pagamento com o QR Beltaro.";

                    QRBeltaroResponseError qrBeltaroResponseError = new QRBeltaroResponseError();
                    qrBeltaroResponseError = Util.ToObjectFromJson<QRBeltaroResponseError>(response.Content);

                    if (qrBeltaroResponseError != null && !qrBeltaroResponseError.Error.Languages.IsNullOrEmpty())
                    {
                        QRBeltaroResponseError.Language language = qrBeltaroResponseError.Error.Languages.Where(x => x.Tag == "pt-br").FirstOrDefault();
                        if (language != null && !language.Description.IsNullOrTrimEmpty())
                            mensagem += "\r\n\r\nDetalhes:\r\n" + language.Description;

                    }

                    resultado = new ResultadoMetodo(false, mensagem);
                }

            }
            catch (Exception ex)
            {
                mensagem = "Erro ao tentar inicializar o pagamento QR Beltaro.";
                resultado = new ResultadoMetodo(false, mensagem);
                Util.GerarLog(TiposLog.Externo, "Erro ao tentar inicializar o pagamento QR Beltaro." + ex.StackTrace + "\r\n" + Util.GetExceptionDetails(ex));
            }
            return resultado;
        }

        /// <summary>
        /// Consulta a situação de um pagamento com o QR Beltaro.
        /// </summary>
        /// <param name="paymentId"></param>
        /// <returns></returns>
        public static ResultadoMetodo ConsultaSituacaoPagamentoQRBeltaro(string paymentId)
        {
            // Defaults to failure. Unlike ConsultaPagamentoQRBeltaro, this version requires Iniciado,
            // sets the timeout and returns the status inside a ResultadoMetodo.
            ResultadoMetodo resultado = new ResultadoMetodo(false);
            string mensagem = string.Empty;

            //Valida se a integração QR Beltaro está ativa.
            if (!Iniciado)
            {
                resultado = new ResultadoMetodo(false, "Integração QR Beltaro não inicializada.");
                return resultado;
            }

            // URL do serviço
            string url_QrBeltaro = url + "payment/check/" + paymentId;

            //Ler Timeout em milesegundos
            int timeout = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Timeout_QRBeltaro_Consultas)) * 1000;

            ConsultaSituacaoPgtoQRBeltaroResponse consultaSituacaoPgtoQRBeltaroResponse = null;

            try
            {
                var client = new RestClient(url_QrBeltaro);
                var request = new RestRequest(Method.GET);


                client.Timeout = timeout;
                request.Timeout = timeout;

                Util.GerarLog(TiposLog.Externo, "GET:" + url_QrBeltaro, TiposLogComunicacao.RequestScope);

                request.AddHeader("Apim-Company-Target", target);
                request.AddHeader("Apim-Company-Channel", channel);
                request.AddHeader("Ocp-Apim-Subscription-Key", chaveAssinatura);
                IRestResponse response = client.Execute(request);
                Util.GerarLog(TiposLog.Externo, "Conteúdo recebido: " + (!Util.IsNullOrTrimEmpty(response.Content) ? response.Content : "NULO"), TiposLogComunicacao.ResponseScope);

                if (response.IsSuccessful)
                {
                    consultaSituacaoPgtoQRBeltaroResponse = Util.ToObjectFromJson<ConsultaSituacaoPgtoQRBeltaroResponse>(response.Content);
                    // For status id 7 the end-to-end id is scanned from the raw JSON, not read
                    // from the parsed object. Quotes become spaces, the text is split on commas,
                    // and the first piece containing id_end_to_end, in any case, goes through
                    // ObtemInfo.
                    if (consultaSituacaoPgtoQRBeltaroResponse.Dados.PaymentStatus.Id == 7)
                    {
                        // For example, the piece "id_end_to_end":"ABC" becomes  id_end_to_end :
                        // ABC , and ObtemInfo returns " ABC " with its surrounding spaces.
                        string[] itensRetorno = response.Content.Replace('"', ' ').Split(',');
                        foreach (string item in itensRetorno)
                        {
                            if (item.ToUpper().Contains("id_end_to_end".ToUpper()))
                            {
                                // Writes the shared idEndToEnd field, which
                                // realizarPagamentoQRBeltaro copies onto the transaction and
                                // gerarComprovanteTransacao prints. Other statuses leave the field
                                // as it was.
                                idEndToEnd = ObtemInfo(item);
                                break;
                            }
                        }
                    }
                    
                    // A successful call returns the parsed status in Resultado whatever the status
                    // is; callers compare PaymentStatus.Id themselves.
                    resultado = new ResultadoMetodo(true, "Consulta da situação do pagamento realizado com sucesso", consultaSituacaoPgtoQRBeltaroResponse);
                }
                else
                {
                    mensagem = "Não foi possível consultar a situação do pagamento com QR Beltaro.";

                    QRBeltaroResponseError qrBeltaroResponseError = new QRBeltaroResponseError();
                    qrBeltaroResponseError = Util.ToObjectFromJson<QRBeltaroResponseError>(response.Content);

                    if (qrBeltaroResponseError != null && !qrBeltaroResponseError.Error.Languages.IsNullOrEmpty())
                    {
                        QRBeltaroResponseError.Language language = qrBeltaroResponseError.Error.Languages.Where(x => x.Tag == "pt-br").FirstOrDefault();
                        if (language != null && !language.Description.IsNullOrTrimEmpty())
                            mensagem += "\r\n\r\nDetalhes:\r\n" + language.Description;
                    }
                    resultado = new ResultadoMetodo(false, mensagem);
                }
            }
            catch (Exception ex)
            {
                mensagem = "Erro ao tentar consultar a situação do pagamento QR Beltaro.";
                resultado = new ResultadoMetodo(false, mensagem);
                Util.GerarLog(TiposLog.Externo, "Erro ao tentar consultar a situação do pagamento QR Beltaro." + ex.StackTrace + "\r\n" + Util.GetExceptionDetails(ex));
            }
            return resultado;
        }

        /// <summary>
        /// Returns the text after the single colon of a key:value piece. The result is empty when
        /// there is no colon or more than one, for instance when the value itself contains a colon.
        /// It is null only if splitting throws, and empty for a null input.
        /// </summary>
        private static string ObtemInfo(string texto)
        {
            if (texto == null) return string.Empty;
            try
            {
                string[] ret = texto.Split(':');
                if (ret.Length == 2)
                    return ret[1];

                return string.Empty;
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Externo, "Erro ao obter informações do Report qrlinx: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Confirma as transações do QR Beltaro.
        /// </summary>
        /// <param name="conjuntoTransacoes"></param>
        /// <returns></returns>
        public static ResultadoMetodo ConfirmarTransacoesQRBeltaro(ConjuntoTransacoesQRBeltaro conjuntoTransacoes)
        {
            // Holds the result of the last attempt, which is what the method returns.
            ResultadoMetodo resultado = null;
            int qtdTentativas = 0;
            // Pause between attempts, from Timeout_QRBeltaro_Tentativas in seconds; a setting of 5
            // gives 5000 ms.
            int timeout = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Timeout_QRBeltaro_Tentativas)) * 1000;

            do
            {
                // In the POS Wi-Fi application no confirmation is sent from here, and success is
                // returned at once.
                if(!CacheDados.ExecutandoAplicativoPOSWiFi)
                    resultado = confirmarTransacoes(conjuntoTransacoes);
                else
                    return new ResultadoMetodo(true, "Pagamento no SmartPOS já foi Finalizado.");

                // The pause follows every failed attempt, the third included. With a 5-second
                // setting, three failures take three calls plus 15 seconds before the last failure
                // is returned.
                if (!resultado.Sucesso)
                    Thread.Sleep(timeout);
                qtdTentativas++;
            }
            while (!resultado.Sucesso && qtdTentativas < 3);
            return resultado;
        }

        /// <summary>
        /// Sends one POST to payment/order/confirm for the whole set. Each transaction becomes a
        /// payment entry with its value, discount and PaymentId, and all go under the cached
        /// terminal's POS id.
        /// </summary>
        private static ResultadoMetodo confirmarTransacoes(ConjuntoTransacoesQRBeltaro conjuntoTransacoes)
        {
            ResultadoMetodo resultado = new ResultadoMetodo(false);
            string mensagem = string.Empty;

            //Valida se a integração QR Beltaro está ativa.
            if (!Iniciado)
            {
                resultado = new ResultadoMetodo(false, "Integração QR Beltaro não inicializada.");
                return resultado;
            }

            // URL do serviço
            string url_QrBeltaro = url + "payment/order/confirm";

            //Ler Timeout em milesegundos
            int timeout = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Timeout_QRBeltaro_Consultas)) * 1000;

            ConfirmarPgtoQRBeltaroRequest request_ConfirmaPagamento = new ConfirmarPgtoQRBeltaroRequest();

            ConfirmarPgtoQRBeltaroResponse confirmarPgtoQRBeltaroResponse = null;
            try
            {
                var client = new RestClient(url_QrBeltaro);
                var request = new RestRequest(Method.POST);


                client.Timeout = timeout;
                request.Timeout = timeout;
                Util.GerarLog(TiposLog.Externo, "POST:" + url_QrBeltaro, TiposLogComunicacao.RequestScope);


                request.AddHeader("Apim-Company-Target", target);
                request.AddHeader("Apim-Company-Channel", channel);
                request.AddHeader("Content-Type", "application/json-patch+json");
                request.AddHeader("Ocp-Apim-Subscription-Key", chaveAssinatura);


                request_ConfirmaPagamento.PosId = terminalQRBeltaro.IdPOS;

                ConfirmarPgtoQRBeltaroRequest.Payment Payment_QRBeltaro = null;
                // Entries follow the order of the set's transaction list.
                foreach (TransacaoQRBeltaro itemRequest in conjuntoTransacoes.Transacoes)
                {
                    Payment_QRBeltaro = new ConfirmarPgtoQRBeltaroRequest.Payment();
                    Payment_QRBeltaro.Value = itemRequest.Valor;
                    Payment_QRBeltaro.DiscountValue = itemRequest.ValorDesconto;
                    Payment_QRBeltaro.PaymentId = itemRequest.PaymentId;
                    request_ConfirmaPagamento.Payments.Add(Payment_QRBeltaro);
                }

                // Parâmetros Requisição
                request.AddParameter("application/json", request_ConfirmaPagamento.ToJson(), ParameterType.RequestBody);
                Util.GerarLog(TiposLog.Externo, "Conteúdo enviado:" + (request_ConfirmaPagamento != null ? request_ConfirmaPagamento.ToJson() : "null"), TiposLogComunicacao.RequestScope);

                IRestResponse response = client.Execute(request);
                Util.GerarLog(TiposLog.Externo, "Conteúdo recebido: " + (!Util.IsNullOrTrimEmpty(response.Content) ? response.Content : "NULO"), TiposLogComunicacao.ResponseScope);

                if (response.IsSuccessful)
                {
                    confirmarPgtoQRBeltaroResponse = Util.ToObjectFromJson<ConfirmarPgtoQRBeltaroResponse>(response.Content);
                    // The parsed confirmation goes in Resultado, but ConfirmarTransacoesQRBeltaro and
                    // finalizarPendenciaTransacao only use Sucesso and Mensagem.
                    resultado = new ResultadoMetodo(true, "Pagamento confirmado com sucesso.", confirmarPgtoQRBeltaroResponse);
                }
                else
                {
                    mensagem = "Não foi possível confirmar o pagamento com o QR Beltaro.";

                    QRBeltaroResponseError qrBeltaroResponseError = new QRBeltaroResponseError();
                    qrBeltaroResponseError = Util.ToObjectFromJson<QRBeltaroResponseError>(response.Content);

                    if (qrBeltaroResponseError != null && !qrBeltaroResponseError.Error.Languages.IsNullOrEmpty())
                    {
                        QRBeltaroResponseError.Language language = qrBeltaroResponseError.Error.Languages.Where(x => x.Tag == "pt-br").FirstOrDefault();
                        if (language != null && !language.Description.IsNullOrTrimEmpty())
                            mensagem += "\r\n\r\nDetalhes:\r\n" + language.Description;

                    }

                    resultado = new ResultadoMetodo(false, mensagem);
                }
            }
            catch (Exception ex)
            {
                mensagem = "Erro ao tentar confirmar o pagamento QR Beltaro.";
                resultado = new ResultadoMetodo(false, mensagem);
                Util.GerarLog(TiposLog.Externo, "Erro ao tentar confirmar o pagamento QR Beltaro." + ex.StackTrace + "\r\n" + Util.GetExceptionDetails(ex));
            }
            return resultado;
        }

        /// <summary>
        /// Apenas faz a integração QR Beltaro. 
        /// </summary>
        /// <param name="cancelNumberExt"></param>
        /// <param name="paymentId"></param>
        /// <param name="valor"></param>
        /// <returns></returns>
        private static ResultadoMetodo estornarPagamento(string cancelNumberExt, string paymentId, double valor)
        {
            // Till overload. It passes numeroTerminal 0, which only the POS Wi-Fi branch reads.
            return estornarPagamento(cancelNumberExt, paymentId, valor, 0);
        }
        /// <summary>
        /// Sends a cancel or refund for paymentId and reads the hub's RefundStatusCode.
        /// CacheDados.TipoEstornoPagamentoQrBeltaro, as left by earlier code, decides the reason text
        /// and which handler each code reaches. The payment's current status is fetched first
        /// through ConsultaPagamentoQRBeltaro and passed to the handlers for their messages and
        /// polling.
        /// </summary>
        private static ResultadoMetodo estornarPagamento(string cancelNumberExt, string paymentId, double valor, int numeroTerminal)
        {
            //Inicia resultado do método. Inicia false.
            ResultadoMetodo resultado = new ResultadoMetodo(false);

            //Cria a mensagem
            string mensagem = string.Empty;

            //Verifica se o valor da variavel paymentId não vem nulo, se ela for nula retorna false
            if (paymentId == null)
            {
                // A null PaymentId stops before any request. The till shows an error dialog and
                // writes the log, while POS Wi-Fi mode only writes its own log. The result stays a
                // plain failure with no message, so realizarCancelamentoQRBeltaro shows no second
                // dialog.
                if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ID do pagamento nulo.\n\nPor gentileza entre em contato com o suporte.", TiposMensagem.Erro);
                    Util.GerarLog(TiposLog.Externo, "PaymentId nulo");
                }
                else
                {
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/QRBeltaro/estornarPagamento - PaymentId nulo");
                }

                return resultado;
            }

            //Valida se a integração QR Beltaro está ativa.
            if (!Iniciado)
            {
                resultado = new ResultadoMetodo(false, "Integração QR Beltaro não inicializada.");
                return resultado;
            }

            // URL do serviço
            string url_QrBeltaro = urlV2 + "payment/cancel";

            //Ler Timeout em milesegundos
            int timeout = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Timeout_QRBeltaro_Consultas)) * 1000;

            //Cria o objeto de requisição para criar o pedido
            EstornoPagamentoQRBeltaroRequest cancelamentoPgtoQrBeltaroRequest = new EstornoPagamentoQRBeltaroRequest();

            //Cria o objeto responsavel por receber a resposta da requisição a API
            EstornoPagamentoQRBeltaroResponse estornoPagamentoQRBeltaroResponse = null;
            //Cria a variavel do consultaPagamentoResponse
            ConsultaSituacaoPgtoQRBeltaroResponse consultaPagamentoResponse = null;

            //Inicia try catch para realizar o estorno utilizando o JSON da api, se falhar retorna false

            try
            {
                //Cria requisição da biblioteca RestSharp.
                var requestClient = new RestClient(url_QrBeltaro);
                var request = new RestRequest(Method.PATCH);


                requestClient.Timeout = timeout;
                request.Timeout = timeout;
                Util.GerarLog(TiposLog.Externo, "PATCH:" + url_QrBeltaro, TiposLogComunicacao.RequestScope);

                //apim-company-target: <optional>
                request.AddHeader("Apim-Company-Target", target);
                //apim-company-channel: <optional>
                request.AddHeader("Apim-Company-Channel", channel);
                //Content-Type: application/json-patch+json
                request.AddHeader("Content-Type", "application/json-patch+json");
                // Ocp-Apim-Subscription-Key: <required>
                request.AddHeader("Ocp-Apim-Subscription-Key", chaveAssinatura);

                // Completa objeto de pagamento para enviar realizar o cancellPgtoRequest com base na consulta na API
                cancelamentoPgtoQrBeltaroRequest.PaymentId = paymentId;
                // CancelNumberExt is the caller's external reference; realizarPagamentoQRBeltaro
                // passes the sale Guid or the settlement id.
                cancelamentoPgtoQrBeltaroRequest.Value = valor;
                cancelamentoPgtoQrBeltaroRequest.CancelNumberExt = cancelNumberExt;

                // Queries the payment before cancelling. The result is null when the query fails,
                // and the handlers read its status name and id.
                consultaPagamentoResponse = ConsultaPagamentoQRBeltaro(paymentId);

                //Verifica o valor da variavel TipoEstornoPagamentoQrBeltaro
                if (CacheDados.TipoEstornoPagamentoQrBeltaro == TipoEstornoPagamentoQrBeltaro.RefundSaleBeforeFinan)
                {
                    // Cancellation before the sale is finished: the reason says the running
                    // payment is being undone.
                    cancelamentoPgtoQrBeltaroRequest.ReasonMessage = "Pagamento em execução, realizando desfazimento.";
                    Util.GerarLog(TiposLog.Externo, "Cancelando durante o pagamento. Status do pagamento " + consultaPagamentoResponse.Dados.PaymentStatus.Id + " - Pagamento em execução, realizando desfazimento.");

                    if (CacheDados.ExecutandoAplicativoPOSWiFi)
                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/QRBeltaro/estornarPagamento - Cancelando durante o pagamento. Status do pagamento " + consultaPagamentoResponse.Dados.PaymentStatus.Id + " - Pagamento em execução, realizando desfazimento.");
                }
                else if (CacheDados.TipoEstornoPagamentoQrBeltaro == TipoEstornoPagamentoQrBeltaro.Refund)
                {
                    // Refund mode, which realizarCancelamentoQRBeltaro sets for payments of a
                    // finished sale.
                    cancelamentoPgtoQrBeltaroRequest.ReasonMessage = "Pagamento confirmado, realizando o estorno";
                    Util.GerarLog(TiposLog.Externo, "Cancelando após a venda finalizada. Status do pagamento " + consultaPagamentoResponse.Dados.PaymentStatus.Id + " - Pagamento confirmado, realizando o estorno");

                    if (CacheDados.ExecutandoAplicativoPOSWiFi)
                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/QRBeltaro/estornarPagamento - Cancelando após a venda finalizada. Status do pagamento " + consultaPagamentoResponse.Dados.PaymentStatus.Id + " - Pagamento confirmado, realizando o estorno");
                }
                else if (consultaPagamentoResponse != null && CacheDados.TipoEstornoPagamentoQrBeltaro == TipoEstornoPagamentoQrBeltaro.RefundStatusCode)
                {
                    // Recovery mode, set by TratarPendenciasQRBeltaroAposQuedaSistema, takes the
                    // reason from the status. Statuses 6 and 7 get their texts, and any other
                    // status leaves ReasonMessage unset.
                    switch (consultaPagamentoResponse.Dados.PaymentStatus.Id)
                    {
                        case 6:
                        {
                            cancelamentoPgtoQrBeltaroRequest.ReasonMessage = "Pagamento em execução, realizando desfazimento";
                            Util.GerarLog(TiposLog.Externo, "Tratando queda do sistema. Status do pagamento " + consultaPagamentoResponse.Dados.PaymentStatus.Id + " - Pagamento em execução, realizando desfazimento");
                        
                            if (CacheDados.ExecutandoAplicativoPOSWiFi)
                                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/QRBeltaro/estornarPagamento - Tratando queda do sistema. Status do pagamento " + consultaPagamentoResponse.Dados.PaymentStatus.Id + " - Pagamento em execução, realizando desfazimento");
                        
                            break;
                        }
                        case 7:
                        {
                            cancelamentoPgtoQrBeltaroRequest.ReasonMessage = "Pagamento transacional, realizando o desfazimento";
                            Util.GerarLog(TiposLog.Externo, "Tratando queda do sistema. Status do pagamento " + consultaPagamentoResponse.Dados.PaymentStatus.Id + " - Pagamento transacional, realizando o desfazimento");

                            if (CacheDados.ExecutandoAplicativoPOSWiFi)
                                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/QRBeltaro/estornarPagamento - Tratando queda do sistema. Status do pagamento " + consultaPagamentoResponse.Dados.PaymentStatus.Id + " - Pagamento transacional, realizando o desfazimento");

                            break;
                        }
                    }
                }

                // The till uses the cached terminal's POS id. POS Wi-Fi mode looks up the
                // TerminalQRBeltaro whose SmartPosTerminalId equals numeroTerminal and takes the
                // first match.
                if(!CacheDados.ExecutandoAplicativoPOSWiFi)
                    cancelamentoPgtoQrBeltaroRequest.PosId = terminalQRBeltaro.IdPOS;
                else
                {
                    TerminalQRBeltaro terminalQrBeltaro = Sistema.Sessao.QueryOver<TerminalQRBeltaro>().Where(t => t.SmartPosTerminalId == numeroTerminal).Take(1).SingleOrDefault<TerminalQRBeltaro>();
                    cancelamentoPgtoQrBeltaroRequest.PosId = terminalQrBeltaro.IdPOS;
                }

                // CancelAuth and Admin are always sent as false.
                cancelamentoPgtoQrBeltaroRequest.CancelAuth = false;
                cancelamentoPgtoQrBeltaroRequest.Admin = false;

                // Parâmetros Requisição
                request.AddParameter("application/json", cancelamentoPgtoQrBeltaroRequest.ToJson(), ParameterType.RequestBody);
                Util.GerarLog(TiposLog.Externo, "Conteúdo enviado:" + (cancelamentoPgtoQrBeltaroRequest != null ? cancelamentoPgtoQrBeltaroRequest.ToJson() : "null"), TiposLogComunicacao.RequestScope);

                //Inicia requisição a API e coleta o retorno.
                IRestResponse response = requestClient.Execute(request);

                //Converte o resposta da API para objeto para tratativa do score.
                estornoPagamentoQRBeltaroResponse = Util.ToObjectFromJson<EstornoPagamentoQRBeltaroResponse>(response.Content);

                // A body without Dados is taken as an error response. When it parses as
                // QRBeltaroResponseError, the method returns at once with the hub's pt-br
                // description, before refundStatusCode is written.
                if (estornoPagamentoQRBeltaroResponse.Dados == null)
                {
                    QRBeltaroResponseError qrBeltaroResponseError = Util.ToObjectFromJson<QRBeltaroResponseError>(response.Content);
                    if (qrBeltaroResponseError != null)
                    {
                        resultado = ErroCancelamentoQRBeltaro(qrBeltaroResponseError);
                        return resultado;
                    }
                }
                // Kept in the static field so realizarCancelamentoQRBeltaro can decide whether to try
                // again.
                refundStatusCode = estornoPagamentoQRBeltaroResponse.Dados.RefundStatusCode;

                Util.GerarLog(TiposLog.Externo, "Conteúdo recebido: " + (!Util.IsNullOrTrimEmpty(response.Content) ? response.Content : "NULO"), TiposLogComunicacao.ResponseScope);

                //Realiza tratativa do retorno da API
                if (estornoPagamentoQRBeltaroResponse.Dados != null && (CacheDados.TipoEstornoPagamentoQrBeltaro == TipoEstornoPagamentoQrBeltaro.RefundSaleBeforeFinan || CacheDados.TipoEstornoPagamentoQrBeltaro == TipoEstornoPagamentoQrBeltaro.Refund))
                {                 
                    // In the two interactive modes, 0 resends the same request up to twice and 1
                    // polls the payment until it settles. 2 is immediate success, 3 is a denial
                    // shown to the operator, and any other code tells the operator to call
                    // support.
                    switch (refundStatusCode)
                    {
                        case 0:
                            resultado = EstornoSituacao0(consultaPagamentoResponse.Dados.PaymentStatus.Name, estornoPagamentoQRBeltaroResponse.Dados.RefundStatusCode, consultaPagamentoResponse.Dados.PaymentStatus.Id, CacheDados.TipoEstornoPagamentoQrBeltaro, response, estornoPagamentoQRBeltaroResponse, requestClient, request);
                            break;
                        case 1:
                            resultado = EstornoSituacao1(paymentId, estornoPagamentoQRBeltaroResponse.Dados.RefundStatusCode, consultaPagamentoResponse, estornoPagamentoQRBeltaroResponse, response, CacheDados.TipoEstornoPagamentoQrBeltaro);
                            break;
                        case 2:
                            resultado = EstornoSituacao2(estornoPagamentoQRBeltaroResponse, CacheDados.TipoEstornoPagamentoQrBeltaro);
                            break;
                        case 3:
                            resultado = EstornoSituacao3(CacheDados.TipoEstornoPagamentoQrBeltaro, consultaPagamentoResponse, estornoPagamentoQRBeltaroResponse, response);
                            break;
                        default:
                            resultado = EstornoSituacaoDefault(estornoPagamentoQRBeltaroResponse, consultaPagamentoResponse, response);
                            break;
                    }
                }
                else if (CacheDados.TipoEstornoPagamentoQrBeltaro == TipoEstornoPagamentoQrBeltaro.RefundStatusCode)
                {
                    // In recovery mode, codes 0 and 3 both go to the resend handler, so a denial
                    // is resent up to twice instead of being reported as denied.
                    switch (estornoPagamentoQRBeltaroResponse.Dados.RefundStatusCode)
                    {
                        case 0:
                        case 3:
                            resultado = EstornoSituacao0(consultaPagamentoResponse.Dados.PaymentStatus.Name, estornoPagamentoQRBeltaroResponse.Dados.RefundStatusCode, consultaPagamentoResponse.Dados.PaymentStatus.Id, CacheDados.TipoEstornoPagamentoQrBeltaro, response, estornoPagamentoQRBeltaroResponse, requestClient, request);
                            break;
                        case 1:
                            resultado = EstornoSituacao1(paymentId, estornoPagamentoQRBeltaroResponse.Dados.RefundStatusCode, consultaPagamentoResponse, estornoPagamentoQRBeltaroResponse, response, CacheDados.TipoEstornoPagamentoQrBeltaro);
                            break;
                        case 2:
                            resultado = EstornoSituacao2(estornoPagamentoQRBeltaroResponse, CacheDados.TipoEstornoPagamentoQrBeltaro);
                            break;
                        default:
                            resultado = EstornoSituacaoDefault(estornoPagamentoQRBeltaroResponse, consultaPagamentoResponse, response);
                            break;
                    }
                }
                else
                {
                    // A mode outside the three known ones fails, with the hub's description
                    // appended when the body has one.
                    mensagem = "Erro ao realizar cancelamento QR Beltaro";
                    resultado = ErroCancelamentoPgtoQrBeltaro(mensagem, response);
                    return resultado;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the status lookup or the terminal query,
                // becomes a generic failure with details in the log.
                mensagem = "Erro ao tentar estornar o pagamento QR Beltaro.";
                resultado = new ResultadoMetodo(false, mensagem);
                Util.GerarLog(TiposLog.Externo, "Erro ao tentar estornar o pagamento QR Beltaro." + ex.StackTrace + "\r\n" + Util.GetExceptionDetails(ex));
            }
            finally
            {
                // Runs on every path, the early error return included, and updates the status text
                // when ExecutandoAplicativoPAA is set.
                if (CacheDados.ExecutandoAplicativoPAA)
                {
                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Finalizando processamento do QR Beltaro");
                }
            }
            
            return resultado;
        }

        /// <summary>
        /// Consulta o status do pagamento QrBeltaro, se sim retorna true e continua a execução do método de cancelamento do QrBeltaro, caso contrário cotinua a solicitação de cancelemnto 
        /// e amostra as informações de erro da API.
        /// </summary>
        /// <param name="refoundStatusCode"></param>
        /// <returns></returns>
        private static bool ConsultaStatusQrBeltaro(int refoundStatusCode)
        {
            //Cria uma condição para verificar status do pagamento
            if (refoundStatusCode != (int)StatusPagamentoQRBeltaro.Cancelado_Ou_Estornado && refoundStatusCode != (int)StatusPagamentoQRBeltaro.Nao_Iniciado)
            {
                // Any other status means the payment is still active, so EstornoSituacao1 keeps
                // polling while this returns true.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Verifica a variavel TipoEstornoPagamentoQrBeltaro e escolhe a mensagem de resultado para o estorno/Cancelamento do pagamento
        /// </summary>
        /// <param name="TipoEstornoPagamentoQrBeltaro"></param>
        /// <returns></returns>
        private static string MensagemEstornoCancelamentoQrBeltaro(TipoEstornoPagamentoQrBeltaro TipoEstornoPagamentoQrBeltaro)
        {
            //Criando variavel para receber o retorno com a mensagem final do cancelamento/estorno
            string finalCancelamentoEstornoMensage;

            //Verifica o valor da variavel TipoEstornoPagamentoQrBeltaro
            if (TipoEstornoPagamentoQrBeltaro == TipoEstornoPagamentoQrBeltaro.RefundSaleBeforeFinan)
                finalCancelamentoEstornoMensage = "Pagamento cancelado com sucesso.";
            else
                finalCancelamentoEstornoMensage = "Pagamento estornado com sucesso.";

            //Retornando mensagem final do estorno/cancelamento
            return finalCancelamentoEstornoMensage;
        }

        /// <summary>
        /// Builds a failed result from the caller's message, adding the pt-br description when the
        /// body parses as an error with languages. The refund handlers use it on every failure
        /// branch; when the body holds no error, the message is returned unchanged.
        /// </summary>
        private static ResultadoMetodo ErroCancelamentoPgtoQrBeltaro(string mensagem, IRestResponse response)
        {
            QRBeltaroResponseError qrBeltaroResponseError = new QRBeltaroResponseError();
            qrBeltaroResponseError = Util.ToObjectFromJson<QRBeltaroResponseError>(response.Content);

            if (qrBeltaroResponseError != null && qrBeltaroResponseError.Error != null && qrBeltaroResponseError.Error.Languages != null)
            {
                QRBeltaroResponseError.Language language = qrBeltaroResponseError.Error.Languages.Where(x => x.Tag == "pt-br").FirstOrDefault();
                if (language != null && !language.Description.IsNullOrTrimEmpty())
                    mensagem += "\r\n\r\nDetalhes:\r\n" + language.Description;
            }

            return new ResultadoMetodo(false, mensagem);
        }

        /// <summary>
        /// Builds a failed result from the error alone. The message is a line break followed by the
        /// pt-br description, or empty when there is none, and it is logged to the till log or the
        /// POS Wi-Fi log.
        /// </summary>
        private static ResultadoMetodo ErroCancelamentoQRBeltaro(QRBeltaroResponseError qrBeltaroResponseError)
        {
            string mensage = "";
            try
            {
                if (qrBeltaroResponseError != null && qrBeltaroResponseError.Error != null && qrBeltaroResponseError.Error.Languages != null)
                {
                    QRBeltaroResponseError.Language language = qrBeltaroResponseError.Error.Languages.Where(x => x.Tag == "pt-br").FirstOrDefault();
                    if (language != null && !language.Description.IsNullOrTrimEmpty())
                        mensage += "\r\n" + language.Description;

                }
                if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                {
                    Util.GerarLog(TiposLog.Externo, "Erro QRBeltaro: " + mensage);
                }
                else
                {
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/QRBeltaro/ErroCancelamentoQRBeltaro - " + mensage);
                }
                return new ResultadoMetodo(false, mensage);
            }
            catch (Exception ex)
            {
                // A failure while building the text still returns a failed result, carrying
                // whatever message had been built.
                if(!CacheDados.ExecutandoAplicativoPOSWiFi)
                {
                    Util.GerarLog(TiposLog.Externo, "Erro ao tentar montar a mensagem de erro do QRBeltaro");
                    Util.GerarLog(TiposLog.Externo, "Exception: " + ex.Message);
                }
                else
                {
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/QRBeltaro/ErroCancelamentoQRBeltaro - Erro ao tentar montar a mensagem de erro do QRBeltaro");
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/QRBeltaro/ErroCancelamentoQRBeltaro - Exception: " + ex.Message);
                }

                return new ResultadoMetodo(false, mensage);
            }
        }

        /// <summary>
        /// Obtém as informações do POSId de uma Venda já realizada via QR Beltaro, e o EndtoEnd que indica uma venda via Pix do QR Beltaro.
        /// </summary>
        /// <param name="isPgtoTEF"></param>
        /// <param name="vendaId"></param>
        /// <param name="idSmartPOS"></param>
        /// <returns></returns>
        public static (string posId, string endToEnd) ObterTerminalEAutorizacao(bool isPgtoTEF = false, int? vendaId = null, int? idSmartPOS = null)
        {
            string endToEndPix = string.Empty;
            string posId = string.Empty;

            // vendaId 0 makes ObterDetalhePgtoSmartPos fall back to the current sale; with no
            // current sale it returns null.
            var detalhePgto = ObterDetalhePgtoSmartPos(vendaId.HasValue ? vendaId.Value : 0);
            // A stored POS Wi-Fi payment detail wins. In POS Wi-Fi mode this branch runs even
            // without one, and both values stay null unless idSmartPOS is positive. For example,
            // no detail and idSmartPOS 4 give posId "POSINTEGRADO4".
            if (detalhePgto != null || CacheDados.ExecutandoAplicativoPOSWiFi)
            {
                endToEndPix = detalhePgto?.EndToEndId;
                posId = detalhePgto?.CodigoTerminal;
                if (posId.IsNullOrEmpty() && idSmartPOS.HasValue && idSmartPOS.Value > 0)
                {
                    posId = $"POSINTEGRADO{idSmartPOS.Value}";
                }
            }
            else
            {
                // Otherwise the terminal is read from the database. A QR payment (isPgtoTEF false)
                // on an active terminal reports the terminal's POS description; everything else
                // reports "PDV" plus the till number, e.g. "PDV2".
                var terminalQRBeltaro = ObterTerminalQRBeltaro();
                posId = !isPgtoTEF && terminalQRBeltaro != null && terminalQRBeltaro.Ativo
                    ? terminalQRBeltaro.DescricaoPOS
                    : $"PDV{Sistema.NumeroTerminalPDV}";
            }

            // Clears the shared end-to-end id, so receipts built after this call no longer print
            // the id from the last status check.
            idEndToEnd = "";

            // Both values are trimmed, and a null stays null through the ?. operator.
            return (posId?.Trim(), endToEndPix?.Trim());
        }

        /// <summary>
        /// Sit 0 o pagamento foi estornado/cancelado
        /// </summary>
        /// <param name="RefoundStatusCode"></param>
        /// <returns></returns>
        private static ResultadoMetodo EstornoSituacao0(string paymentStatus, int RefoundStatusCode, int paymentStatusId, TipoEstornoPagamentoQrBeltaro TipoEstornoPagamentoQrBeltaro, IRestResponse response, EstornoPagamentoQRBeltaroResponse estornoPagamentoQRBeltaroResponse, RestClient client, RestRequest request)
        {
            // Resends the unchanged cancel request while the response reports Success false, at
            // most twice, so the hub sees up to three requests in all. The last response decides
            // the outcome.
            string mensagem;
            //Zera o contador das tentativas de cancelamento do pagamento
            int contador = 0;

            //Cria o looping a quantidade de cancelamentos de pagamentos possíveis na variavel contador. 2 tentativas
            while (!estornoPagamentoQRBeltaroResponse.Success && contador < 2)
            {
                //Refaz a requisição para estornar / cancelar pagamento
                response = client.Execute(request);
                // The body is parsed again after each resend; the loop reads only Success.
                estornoPagamentoQRBeltaroResponse = Util.ToObjectFromJson<EstornoPagamentoQRBeltaroResponse>(response.Content);

                //Adiciona mais um no contador
                contador++;
            }

            //Cria a condição caso o retorno da variavel success seja falso, ou seja ela não ocorreu corretamente.
            if (!estornoPagamentoQRBeltaroResponse.Success)
            {
                //Verifica o valor da variavel TipoEstornoPagamentoQrBeltaro
                if (CacheDados.TipoEstornoPagamentoQrBeltaro == TipoEstornoPagamentoQrBeltaro.RefundSaleBeforeFinan)
                    mensagem = "A solicitação de cancelamento da transação apresentou erros!\r\n\r\n" +
                     "Uma nova tentativa de cancelamento será realizada na próxima inicialização do sistema.\r\n\r\n" +
                     "O status do pagamento permanece como '" + paymentStatus + "', em caso de dúvidas entre em contato com o suporte.";
                else if (CacheDados.TipoEstornoPagamentoQrBeltaro == TipoEstornoPagamentoQrBeltaro.Refund)
                    mensagem = "A solicitação de cancelamento da transação QR Beltaro apresentou erros, o status do pagamento permanece como '" + paymentStatus + "'.\r\n\r\n" +
                        "Não será possível realizar o cancelamento do documento fiscal, em caso de dúvidas entre em contato com o suporte.";
                else
                    mensagem = "O tratamento de pendências apresentou erro o status do pagamento permanece como '" + paymentStatus + "', em caso de dúvidas entre em contato com o suporte.";



                // The failure text depends on the mode. Before the sale ends it promises a retry
                // at the next start. After the sale it says the fiscal document cannot be
                // cancelled. In recovery it reports the pending item. The till shows it in a
                // dialog and POS Wi-Fi mode only logs it.
                if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem, TiposMensagem.Erro);

                    Util.GerarLog(TiposLog.Externo, "RefoundStatusID: " + RefoundStatusCode + ", PaymentStatusId: " + paymentStatusId + ", Mensagem: " + mensagem);
                }
                else
                {
                    CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/QRBeltaro/estornarPagamento - RefoundStatusID: " + RefoundStatusCode + ", Mensagem: " + mensagem);
                }

                // The failed result carries the text already shown, plus any hub description from
                // the last response.
                return ErroCancelamentoPgtoQrBeltaro(mensagem, response);
            }
            else
            {
                //Retorna true quando o pagamento for estornado com sucesso.
                mensagem = MensagemEstornoCancelamentoQrBeltaro(TipoEstornoPagamentoQrBeltaro);
                // On success the parsed refund response goes in Resultado;
                // realizarCancelamentoQRBeltaro casts it to read PaymentId.
                return new ResultadoMetodo(true, mensagem, estornoPagamentoQRBeltaroResponse);
            }
        }

        /// <summary>
        /// Sit 1 Processando
        /// </summary>
        /// <param name="RefoundStatusCode"></param>
        /// <returns></returns>
        private static ResultadoMetodo EstornoSituacao1(string paymentId, int RefoundStatusCode, ConsultaSituacaoPgtoQRBeltaroResponse ConsultaPgtoQrBeltaro, EstornoPagamentoQRBeltaroResponse estornoPagamentoQRBeltaroResponse, IRestResponse response, TipoEstornoPagamentoQrBeltaro tipoEstornoPagamentoQrBeltaro)
        {
            //Cria a mensagem para o retorno de erro na finalização do processo.
            string mensagem;

            //Como ele declara que está processando, deve-se realizar uma nova consulta a API, com tempo de espera e tentativas
            int contador = 1;

            //Cria um looping com a condição de realizar consultas na API até ter o score final, caso contrário retorna a mensagem de erro ao usuario.
            do
            {
                // Code 1 means the hub is still processing. The payment is queried up to three
                // times, 5 seconds before each query, about 15 seconds in all. Polling stops early
                // once ConsultaStatusQrBeltaro sees it cancelled or not started.
                Util.GerarLog(TiposLog.Externo, string.Format("Colsultando o status do pagamento QRBeltaro, tentativa 0{0}.", contador));

                //Realiza a contagem em milesegundos.
                Thread.Sleep(5000);

                //Realiza a consulta do pagamento na Api
                ConsultaPgtoQrBeltaro = ConsultaPagamentoQRBeltaro(paymentId);

                //Adiciona + 1 ao contador.
                contador++;
            }
            while (ConsultaStatusQrBeltaro(ConsultaPgtoQrBeltaro.Dados.PaymentStatus.Id) && contador < 4);

            //Situação após o looping
            if (ConsultaStatusQrBeltaro(ConsultaPgtoQrBeltaro.Dados.PaymentStatus.Id))
            {
                // Still active after polling, before the sale ended: the method fails with a
                // message promising a retry at the next start. The message also says a debited
                // amount comes back within 48h.
                if (tipoEstornoPagamentoQrBeltaro == TipoEstornoPagamentoQrBeltaro.RefundSaleBeforeFinan)
                {
                    mensagem = "Não foi possível confirmar o cancelamento da transação, será executada uma nova tentativa na próxima inicialização do sistema.\r\n\r\n" +
                               "Motivo: O status do pagamento não foi alterado, permanece como '" + ConsultaPgtoQrBeltaro.Dados.PaymentStatus.Name + "'.\r\n\r\n" +
                               "Caso o valor tenha sido debitado da conta do cliente, o mesmo será estornado em até 48h, em caso de dúvidas entre em contato com o suporte.";

                    if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                    {
                        Util.GerarLog(TiposLog.Externo, "RefoundStatusID: " + RefoundStatusCode + ", PaymentStatusId: " + ConsultaPgtoQrBeltaro.Dados.PaymentStatus.Id + ", Mensagem: " + mensagem);
                        return ErroCancelamentoPgtoQrBeltaro(mensagem, response);
                    }
                    else
                    {
                        CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/QRBeltaro/estornarPagamento - RefoundStatusID: " + RefoundStatusCode + ", PaymentStatusId: " + ConsultaPgtoQrBeltaro.Dados.PaymentStatus.Id + ", Mensagem: " + mensagem);
                        return ErroCancelamentoPgtoQrBeltaro(mensagem, response);
                    }
                }
                else
                {
                    // In refund mode the operator is asked whether to go on with the fiscal
                    // cancellation. The dialog is shown in both applications, and every answer
                    // ends in a failed result.
                    if (tipoEstornoPagamentoQrBeltaro == TipoEstornoPagamentoQrBeltaro.Refund)
                    {
                        mensagem = "Não foi possível confirmar o cancelamento da transação QR Beltaro, o status do pagamento não foi alterado, permanece como '" + ConsultaPgtoQrBeltaro.Dados.PaymentStatus.Name + "'.\r\n\r\n" +
                         "Caso o valor tenha sido debitado da conta do cliente, o mesmo será estornado em até 48h.\r\n\r\n" +
                         "Deseja realizar o cancelamento do documento fiscal?\r\n\r\n" +
                         "Ao optar por sim não será possível realizar uma nova tentativa de cancelamento da transação QR Beltaro, em caso de dúvidas entre em contato com o suporte.\r\n\r\n";

                        // Yes on the till returns the full message. In POS Wi-Fi mode the message
                        // is logged and returned whatever the answer.
                        if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagem, TiposMensagem.Erro) && !CacheDados.ExecutandoAplicativoPOSWiFi)
                        {
                            Util.GerarLog(TiposLog.Externo, "RefoundStatusID: " + RefoundStatusCode + ", PaymentStatusId: " + ConsultaPgtoQrBeltaro.Dados.PaymentStatus.Id + ", Mensagem: " + mensagem);
                            return ErroCancelamentoPgtoQrBeltaro(mensagem, response);
                        }
                        else if (CacheDados.ExecutandoAplicativoPOSWiFi)
                        {
                            CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/QRBeltaro/estornarPagamento - RefoundStatusID: " + RefoundStatusCode + ", PaymentStatusId: " + ConsultaPgtoQrBeltaro.Dados.PaymentStatus.Id + ", Mensagem: " + mensagem);
                            return ErroCancelamentoPgtoQrBeltaro(mensagem, response);
                        }
                    }
                    // No on the till, or any other mode, fails with an empty message.
                    // realizarCancelamentoQRBeltaro then shows no second dialog, unless the hub body
                    // added a description.
                    mensagem = "";
                    //Retorno de não foi possível confirmar o estorno Beltaro

                    return ErroCancelamentoPgtoQrBeltaro(mensagem, response);
                }
            }
            else
                return RetornoCancelamentoQRBeltaro(RefoundStatusCode, ConsultaPgtoQrBeltaro.Dados.PaymentStatus.Id, estornoPagamentoQRBeltaroResponse);
        }

        /// <summary>
        /// Valida os retornos do estorno/cancelamento do pagamento pós nova consulta do status do pagamento na API
        /// </summary>
        /// <param name="refoundStatusCode"></param>
        /// <param name="paymentStatusId"></param>
        /// <param name="estornoPagamentoQRBeltaroResponse"></param>
        /// <returns></returns>
        private static ResultadoMetodo RetornoCancelamentoQRBeltaro(int refoundStatusCode, int paymentStatusId, EstornoPagamentoQRBeltaroResponse estornoPagamentoQRBeltaroResponse)
        {
            // Reached when polling shows the payment cancelled or not started. The success text is
            // shown on the till with the error message type and logged with both codes.
            string mensagem = MensagemEstornoCancelamentoQrBeltaro(CacheDados.TipoEstornoPagamentoQrBeltaro);
            //Retorna true quando o pagamento for estornado com sucesso.
            if (!CacheDados.ExecutandoAplicativoPOSWiFi)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem, TiposMensagem.Erro);
                Util.GerarLog(TiposLog.Externo, "RefoundStatusID: " + refoundStatusCode + ", PaymentStatusId: " + paymentStatusId + ", Mensagem: " + mensagem);
            }
            else
            {
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/QRBeltaro/estornarPagamento - RefoundStatusID: " + refoundStatusCode + ", PaymentStatusId: " + paymentStatusId + ", Mensagem: " + mensagem);
            }

            return new ResultadoMetodo(true, mensagem, estornoPagamentoQRBeltaroResponse);
        }

        /// <summary>
        /// Sit 2 Cancelado ou Estornado
        /// </summary>
        /// <returns></returns>
        private static ResultadoMetodo EstornoSituacao2(EstornoPagamentoQRBeltaroResponse estornoPagamentoQRBeltaroResponse, TipoEstornoPagamentoQrBeltaro tipoEstornoPagamentoQrBeltaro)
        {
            //Verifica o valor da variavel TipoEstornoPagamentoQrBeltaro
            string mensagem;
            // Code 2 is immediate success. This wording checks for Refund, while
            // MensagemEstornoCancelamentoQrBeltaro checks for RefundSaleBeforeFinan. So in recovery
            // mode this handler says cancelled and EstornoSituacao0 says refunded.
            if (tipoEstornoPagamentoQrBeltaro == TipoEstornoPagamentoQrBeltaro.Refund)
                mensagem = "Pagamento estornado com sucesso.";
            else
                mensagem = "Pagamento cancelado com sucesso.";

            return new ResultadoMetodo(true, mensagem, estornoPagamentoQRBeltaroResponse);
        }

        /// <summary>
        /// Sit 3 cancelamento negado
        /// </summary>
        /// <returns></returns>
        private static ResultadoMetodo EstornoSituacao3(TipoEstornoPagamentoQrBeltaro tipoEstornoPagamentoQrBeltaro, ConsultaSituacaoPgtoQRBeltaroResponse ConsultaPgtoQrBeltaro, EstornoPagamentoQRBeltaroResponse estornoPagamentoQRBeltaroResponse, IRestResponse response)
        {
            string mensagem;
            // Code 3 is a denial in the interactive modes. The message repeats the status name
            // from the earlier query; after the sale it adds that the fiscal document cannot be
            // cancelled.
            if (CacheDados.TipoEstornoPagamentoQrBeltaro == TipoEstornoPagamentoQrBeltaro.RefundSaleBeforeFinan)
                mensagem = "A solicitação de cancelamento da transação foi negada!" +
                    "\r\n\r\n" +
                    "O status do pagamento permanece como '" + ConsultaPgtoQrBeltaro.Dados.PaymentStatus.Name + "', em caso de dúvidas entre em contato com o suporte.";
            else
                mensagem = "A solicitação de cancelamento da transação foi negada! \r\n\r\no status do pagamento permanece como '" + ConsultaPgtoQrBeltaro.Dados.PaymentStatus.Name + "'" +
                        "\r\n\r\nNão será possível realizar o cancelamento do documento fiscal, em caso de dúvidas entre em contato com o suporte.";

            if (!CacheDados.ExecutandoAplicativoPOSWiFi)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem, TiposMensagem.Erro);
                Util.GerarLog(TiposLog.Externo, "RefoundStatusID: " + estornoPagamentoQRBeltaroResponse.Dados.RefundStatusCode + ", PaymentStatusId: " + ConsultaPgtoQrBeltaro.Dados.PaymentStatus.Id + ", Mensagem: " + mensagem);
            }
            else
            {
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/QRBeltaro/estornarPagamento - RefoundStatusID: " + estornoPagamentoQRBeltaroResponse.Dados.RefundStatusCode + ", PaymentStatusId: " + ConsultaPgtoQrBeltaro.Dados.PaymentStatus.Id + ", Mensagem: " + mensagem);
            }
                
            // Always a failure. realizarCancelamentoQRBeltaro does not retry it, because
            // refundStatusCode is then 3, not 0.
            return ErroCancelamentoPgtoQrBeltaro(mensagem, response);
        }

        /// <summary>
        /// Default
        /// </summary>
        private static ResultadoMetodo EstornoSituacaoDefault(EstornoPagamentoQRBeltaroResponse estornoPagamentoQRBeltaroResponse, ConsultaSituacaoPgtoQRBeltaroResponse ConsultaPgtoQrBeltaro, IRestResponse response)
        {
            //Caso o refoundstatuscode venha diferente de 0, 1, 2 ou 3, lança a mensagem de aviso pedindo para entrar em contato com o suporte
            string mensagem = "Retorno do status do cancelamento/estorno não identificado\r\nPor gentileza, entre em contato com o suporte.";

            // Any code outside 0 to 3 fails with a support message, logged with the refund code
            // and the payment status id.
            if (!CacheDados.ExecutandoAplicativoPOSWiFi)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem, TiposMensagem.Erro);
                Util.GerarLog(TiposLog.Externo, "RefoundStatusID: " + estornoPagamentoQRBeltaroResponse.Dados.RefundStatusCode + ", PaymentStatusId: " + ConsultaPgtoQrBeltaro.Dados.PaymentStatus.Id + ", Mensagem: " + mensagem);
            }
            else
            {
                CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/QRBeltaro/estornarPagamento - RefoundStatusID: " + estornoPagamentoQRBeltaroResponse.Dados.RefundStatusCode + ", PaymentStatusId: " + ConsultaPgtoQrBeltaro.Dados.PaymentStatus.Id + ", Mensagem: " + mensagem);
            }

            return ErroCancelamentoPgtoQrBeltaro(mensagem, response);
        }

        public static bool ImprimirQRCodeBeltaro(string qrCode, List<string> nomesWalletsQRBeltaro)
        {
            // The column count sizes the blank line and the centring, so the layout follows the
            // printer's configured width.
            int colunas = ComunicacaoImpressoraNaoFiscal.ObterNumeroColunasImpressao();

            StringBuilder textoImpressao = new StringBuilder();
            String linha = new String(' ', colunas);
            bool impresso = false;

            // A blank QR string prints nothing and returns false. The printer connection is opened
            // only when there is something to print.
            if (!Util.IsNullOrTrimEmpty(qrCode))
            {
                if (!ComunicacaoImpressoraNaoFiscal.ImpressoraConfigurada)
                    ComunicacaoImpressoraNaoFiscal.IniciarComunicacaoImpressoraNaoFiscal();

                textoImpressao.AppendLine(Util.FormatarTextoImpressao(qrCode, FormatacoesTextoImpressao.QRCode));
                textoImpressao.AppendLine(linha);
                // The heading is centred within half the column count, e.g. 24 of 48 columns,
                // before the bold-underline formatting is applied.
                textoImpressao.AppendLine(Util.FormatarTextoImpressao(Util.CentralizarTexto("ESCANEIE AQUI!", Convert.ToInt32(colunas / 2)), FormatacoesTextoImpressao.NegritoSublinhado));
                textoImpressao.AppendLine(linha);

                // Each wallet name goes on its own centred line under the heading; an empty list
                // just ends the text.
                foreach (string nomeWalletQRBeltaro in nomesWalletsQRBeltaro)
                {
                    textoImpressao.AppendLine(Util.CentralizarTexto(nomeWalletQRBeltaro, colunas));
                }
            }
            if (!Util.IsNullOrTrimEmpty(textoImpressao.ToString()))
            {
                // The return value is the print call's result; the document is closed afterwards
                // in either case.
                impresso = ComunicacaoImpressoraNaoFiscal.ImprimirTextoEmDocumentoNaoFiscal(textoImpressao.ToString());
                ComunicacaoImpressoraNaoFiscal.EncerrarImpressaoDocumento();
            }
            return impresso;
        }


        #region Validação do Cartão QR Beltaro
        /// <summary>
        /// Método verificar se o tem uma configuração do Cartão QR Beltaro e se este pode ser usado .
        /// Caso positivo retorna qe True, caso o contrário retorna false 
        /// </summary>
        /// <returns></returns>
        private static ResultadoMetodo validarCartaoQRBeltaro()
        {
            string Mensagem = string.Empty;
            ResultadoMetodo resultado = new ResultadoMetodo(true);

            // Loads the GerenciadorTEF with the fixed id. A missing record, and a record with no
            // linked cards, each fail with their own message; success keeps the initial true with
            // no message.
            GerenciadorTEF gerenciadorTEF = DAO.RecuperarUnico<GerenciadorTEF>(IdGerenciadorTefIntegracaoQRBeltaro);

            if (gerenciadorTEF == null)
            {
                Mensagem = string.Format("Não foi possível iniciar a integração com QR Beltaro.\r\n\r\nÉ necessário configurar o Gerenciador TEF QR Beltaro para habilitar a integração.");
                resultado.Sucesso = false;
                resultado.Mensagem = Mensagem;
            }
            else
            {
                IList<Data.Cartao> cartoesQrBeltaro = Cartao.RecuperarListaCartoes(gerenciadorTEF.Id, false);
                if (cartoesQrBeltaro.IsNullOrEmpty())
                {
                    Mensagem = string.Format("Não foi possível iniciar a integração com {0}.\r\n\r\nÉ necessário cadastrar um cartão vinculado ao Gerenciador TEF {0}.", gerenciadorTEF.NomeTela);
                    resultado.Sucesso = false;
                    resultado.Mensagem = Mensagem;
                }
            }
            return resultado;
        }
        #endregion

        #region Pagamento QR Beltaro

        /// <summary>
        /// Obtém o código do sistema de pagamento integrado do TEF QR Beltaro
        /// </summary>
        /// <returns></returns>
        public static int ObterCodigoSistemaPagamentoIntegrado()
        {
            // The same id validarCartaoQRBeltaro loads, so callers identify the same integrated
            // payment system.
            return IdGerenciadorTefIntegracaoQRBeltaro;
        }

        /// <summary>
        /// Método responsável por desfazer um pagamento QRBeltaro caso aconteça algum erro em algum pagamento.
        /// </summary>
        /// <param name="cancelExstring"></param>
        /// <param name="paymentId"></param>
        /// <param name="valor"></param>
        /// <returns></returns>
        public static ResultadoMetodo DesfazerPagamentoQRBeltaro(string cancelExstring, string paymentId, double valor)
        {
            // Till overload with numeroTerminal 0, which only the POS Wi-Fi branch reads.
            return DesfazerPagamentoQRBeltaro(cancelExstring, paymentId, valor, 0);
        }
        /// <summary>
        /// Undoes a payment in two phases: one cancel through estornarPagamento, then, if the hub
        /// accepted it, up to three status checks. Success is reported only when the status reads
        /// Cancelado_Ou_Estornado. An accepted cancel that has not settled after the checks still
        /// returns false. estornarPagamento reads CacheDados.TipoEstornoPagamentoQrBeltaro as earlier
        /// code left it.
        /// </summary>
        public static ResultadoMetodo DesfazerPagamentoQRBeltaro(string cancelExstring, string paymentId, double valor, int numeroTerminal)
        {
            ResultadoMetodo resultado = new ResultadoMetodo(false);

            ResultadoMetodo ResultadoEstorno = null;

            // Interval between steps, from Timeout_QRBeltaro_Tentativas in seconds.
            int timeout = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Timeout_QRBeltaro_Tentativas)) * 1000;
            if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                ResultadoEstorno = estornarPagamento(cancelExstring, paymentId, valor);
            else
                ResultadoEstorno = estornarPagamento(cancelExstring, paymentId, valor, numeroTerminal);
            
            // A rejected cancel still waits one interval before the method returns false.
            if (!ResultadoEstorno.Sucesso)
                Thread.Sleep(timeout);

            // Se o estorno foi aceito, aguarda a confirmação do cancelamento
            if (ResultadoEstorno.Sucesso)
            {
                // situacaoPagamento keeps its last value when a check fails, so a failed query
                // neither ends the loop nor counts as settled. With a 5-second setting the three
                // checks take at least 15 seconds.
                int contador = 0;
                int situacaoPagamento = 0;

                do
                {
                    // The wait comes before each check, so even the first one runs a full interval
                    // after the cancel.
                    Thread.Sleep(timeout);

                    //Faz consulta para verificar o retorno de estorno do pagamento
                    ResultadoMetodo resultado4 = ConsultaSituacaoPagamentoQRBeltaro(paymentId);
                    if (resultado4.Sucesso)
                    {
                        ConsultaSituacaoPgtoQRBeltaroResponse retornoConsultaSituacaoPgtoQRBeltaro = (ConsultaSituacaoPgtoQRBeltaroResponse)resultado4.Resultado;
                        situacaoPagamento = retornoConsultaSituacaoPgtoQRBeltaro.Dados.PaymentStatus.Id;
                    }
                    contador++;
                } while (contador < 3 && situacaoPagamento != (int)StatusPagamentoQRBeltaro.Cancelado_Ou_Estornado);

                //Verfica a situação
                if (situacaoPagamento == (int)StatusPagamentoQRBeltaro.Cancelado_Ou_Estornado)
                {
                    // Only a status seen as cancelled or refunded turns the result into success;
                    // every other path returns the initial failure with no message.
                    resultado = new ResultadoMetodo(true, "Pagamento QR Beltaro desfeito com sucesso.");
                }
            }
            return resultado;
        
        }

        /// <summary>
        /// Imprime o comprovante do pagamento QRBeltaro.
        /// </summary>
        /// <param name="venda"></param>
        /// <returns></returns>
        private static bool imprimirComprovantePagamento(Data.Venda venda)
        {
            // Prints one management report with the sale time, the NSU, transaction and
            // authorisation ids of every payment of the sale, and the net total. It reads
            // DetalhePgtoCartao on every payment, not only the QR ones.
            if (!ComunicacaoImpressoraNaoFiscal.ImpressoraConfigurada)
                ComunicacaoImpressoraNaoFiscal.IniciarComunicacaoImpressoraNaoFiscal();

            int colunas = ComunicacaoImpressoraNaoFiscal.ObterNumeroColunasImpressao();

            StringBuilder textoVia = new StringBuilder();
            String linha = new String(' ', colunas);
            String resultadoImpressao = string.Empty;
            String _mensagemApresentar = string.Empty;

            // Cupom 1
            textoVia.AppendLine(Util.CentralizarTexto("Transação Aprovada", colunas));
            textoVia.AppendLine(Util.CentralizarTexto("Transação QR Beltaro", colunas));
            textoVia.AppendLine(linha);

            textoVia.AppendLine("Data Hora: " + venda.DataHoraInicioOperacaoCPU);
            foreach (Data.Pagamento pgto in venda.Pagamentos)
            {
                textoVia.AppendLine("NSU: " + pgto.DetalhePgtoCartao.NSUHost);
                textoVia.AppendLine("ID Transação: " + pgto.DetalhePgtoCartao.NSUSistemaTEF);
                textoVia.AppendLine("ID Autorização: " + pgto.DetalhePgtoCartao.CodigoAutorizacao);
            }
            textoVia.AppendLine(linha);
            // "F" formats with two decimals in the current culture, e.g. 12.5 prints as 12.50, or
            // 12,50 in Portuguese settings.
            textoVia.AppendLine("Total: " + venda.ValorTotalLiquido.ToString("F"));

            return ComunicacaoImpressoraNaoFiscal.ImprimirRelatorioGerencial("QR Beltaro - Via Estabelecimento", textoVia.ToString(), out _mensagemApresentar, true);
        }

        /// <summary>
        /// Gera o comprovante da transação do QR Beltaro.
        /// </summary>
        /// <param name="transacao"></param>
        /// <returns></returns>
        private static string gerarComprovanteTransacao(TransacaoQRBeltaro transacao)
        {
            // Builds the single receipt copy (ComprovanteVia1) for a payment or cancellation. It
            // reads the shared idEndToEnd and cancelamentoQrBeltaro fields, so the result depends on
            // when it runs relative to their resets.
            int colunas = ComunicacaoImpressoraNaoFiscal.ObterNumeroColunasImpressao();
            StringBuilder textoVia = new StringBuilder();
            String linha = new String(' ', colunas);

            // Cupom 1
            textoVia.AppendLine(linha);
            textoVia.AppendLine(Util.CentralizarTexto("TRANSAÇÃO APROVADA", colunas));
            textoVia.AppendLine(Util.CentralizarTexto("Transação QR Beltaro - " + Util.GetDescription(transacao.FuncaoTEFUsada), colunas));
            // Cancellation receipts leave out the institution line and, below, the authorisation
            // line.
            if (transacao.FuncaoTEFUsada != FuncoesEspecificasTEF.CancelamentoPagamentoQRBeltaro)
                textoVia.AppendLine(Util.CentralizarTexto(Util.SubstringEx(transacao.NomeInstituicao, colunas), colunas));
            textoVia.AppendLine(linha);

            textoVia.AppendLine("Data Hora: " + transacao.DataHora);
            // The PaymentId is printed as the NSU.
            textoVia.AppendLine("NSU: " + transacao.PaymentId);
            if (transacao.FuncaoTEFUsada != FuncoesEspecificasTEF.CancelamentoPagamentoQRBeltaro)
                textoVia.AppendLine("Autorização: " + transacao.CodigoAutorizacao);
            // The end-to-end line appears only when a status check has set idEndToEnd since the
            // last reset.
            if (!Util.IsNullOrEmpty(idEndToEnd))
                textoVia.AppendLine("ID end to end: " + idEndToEnd);
            textoVia.AppendLine(linha);

            textoVia.AppendLine("Valor: " + transacao.Valor.ToString("F"));
            textoVia.AppendLine(linha);

            // The 48-hour notice is printed once, because the flag is cleared here. Later receipts
            // lack it until RealizarTransacaoQRBeltaro sets the flag again.
            if (cancelamentoQrBeltaro)
            {
                textoVia.AppendLine("Caso o valor tenha sido debitado da conta do cliente, o mesmo será estornado em até 48h.");
                textoVia.AppendLine(linha);
                cancelamentoQrBeltaro = false;
            }

            return textoVia.ToString();
        }

        /// <summary>
        /// Obtém o detalhe do pagamento QR Beltaro via SmartPOS da venda informada ou da venda atual.
        /// </summary>
        /// <param name="vendaId"></param>
        /// <returns></returns>
        public static DetalhePgtoQrlinxSmartPos ObterDetalhePgtoSmartPos(int vendaId = 0)
        {
            // Returns null when there is no current sale and no id is given; an explicit id takes
            // precedence over the current sale.
            if (PDV.VendaAtual == null && vendaId.Equals(0))
            {
                return null;
            }
            var id = vendaId > 0 ? vendaId : PDV.VendaAtual.Id;

            Util.GerarLog(TiposLog.SeguimentoTarefas, string.Format("QRBeltaro - Vai consultar terminal QR Beltaro que realizou a venda {0}.", id));
            // Takes the newest detail row for that sale by descending Id, so repeated payments on
            // one sale return the last.
            return Sistema.Sessao.QueryOver<DetalhePgtoQrlinxSmartPos>()
                .Where(x => x.Venda != null && x.Venda.Id == id)
                .OrderBy(x => x.Id).Desc
                .Take(1)
                .SingleOrDefault<DetalhePgtoQrlinxSmartPos>();
        }

        /// <summary>
        /// Realiza transação completa QRBeltaro.
        /// Realiza transação no QR Beltaro.
        /// Registra pendência no sistema e comprovantes finais.
        /// </summary>
        /// <param name="conjuntoTransacoesQRBeltaro"></param>
        /// <param name="valor"></param>
        /// <param name="funcao"></param>
        /// <param name="venda"></param>
        /// <param name="paymentIdTransacaoOriginal"></param>
        /// <returns></returns>
        public static ResultadoMetodo RealizarTransacaoQRBeltaro(ConjuntoTransacoesQRBeltaro conjuntoTransacoesQRBeltaro, double valor, FuncoesTEF funcao, Data.Venda venda, string paymentIdTransacaoOriginal)
        {
            // Defaults to failure. A function other than payment or cancellation keeps it, so the
            // pending record saved below is deleted again.
            ResultadoMetodo resultado = new ResultadoMetodo(false);

            // Owner is picked in order: a started sale, then the current receipt, settlement or
            // payment-method exchange, marked by the three flags passed to the constructor.
            // Failing all of those, the record has no owner. The value is stored from the start.
            PendenciaTEF pendenciaTEF = null;
            //Cria a pendencia para futuro estorno caso houver problemas, ou caso a forma de pagamento for cartão
            if (PDV.VendaAtual.Iniciada)
                pendenciaTEF = new PendenciaTEF(conjuntoTransacoesQRBeltaro.IdentificacaoOperacao, conjuntoTransacoesQRBeltaro.DataHoraOperacao, (int)Sistema.NumeroTerminal,
                                                    PDV.VendaAtual, Data.Enum.SistemasTEF.QRBeltaro, valor);
            else if (PDV.ReceitaAtual != null)
                pendenciaTEF = new PendenciaTEF(conjuntoTransacoesQRBeltaro.IdentificacaoOperacao, conjuntoTransacoesQRBeltaro.DataHoraOperacao, (int)Sistema.NumeroTerminal,
                                                true, false, false, Data.Enum.SistemasTEF.QRBeltaro, valor);
            else if (PDV.QuitacaoAtual != null)
                pendenciaTEF = new PendenciaTEF(conjuntoTransacoesQRBeltaro.IdentificacaoOperacao, conjuntoTransacoesQRBeltaro.DataHoraOperacao, (int)Sistema.NumeroTerminal,
                                                false, true, false, Data.Enum.SistemasTEF.QRBeltaro, valor);
            else if (PDV.TrocaFormasPgtoAtual != null)
                pendenciaTEF = new PendenciaTEF(conjuntoTransacoesQRBeltaro.IdentificacaoOperacao, conjuntoTransacoesQRBeltaro.DataHoraOperacao, (int)Sistema.NumeroTerminal,
                                                false, false, true, Data.Enum.SistemasTEF.QRBeltaro, valor);
            else
                pendenciaTEF = new PendenciaTEF(conjuntoTransacoesQRBeltaro.IdentificacaoOperacao, conjuntoTransacoesQRBeltaro.DataHoraOperacao, (int)Sistema.NumeroTerminal,
                                                false, false, false, Data.Enum.SistemasTEF.QRBeltaro, valor);

            // Saved before any call to the hub. If the process stops mid-payment,
            // TratarPendenciasQRBeltaroAposQuedaSistema finds the record at the next start.
            DAO.Salvar(pendenciaTEF);

            #region Realiza Pagamento via QR Beltaro
            // A card-payment request clears the 48-hour notice flag and runs the QR payment; a
            // card-cancellation request sets the flag and runs the refund against
            // paymentIdTransacaoOriginal.
            if (funcao == FuncoesTEF.PagamentoCartao)
            {

                cancelamentoQrBeltaro = false;

                resultado = realizarPagamentoQRBeltaro(venda, conjuntoTransacoesQRBeltaro.DataHoraOperacao, valor, conjuntoTransacoesQRBeltaro.IdentificacaoOperacao, pendenciaTEF);
            }
            #endregion
            #region Realiza cancelamento via QR Beltaro

            else if (funcao == FuncoesTEF.CancelamentoPagamentoCartao)
            {

                cancelamentoQrBeltaro = true;

                resultado = realizarCancelamentoQRBeltaro(venda.Guid.ToString(), paymentIdTransacaoOriginal, valor, conjuntoTransacoesQRBeltaro.DataHoraOperacao, conjuntoTransacoesQRBeltaro.IdentificacaoOperacao);
            }
            #endregion
            // On failure the pending record is deleted, unless a PaymentId was recorded and the
            // undo reported in Resultado failed.
            if (!resultado.Sucesso)
            {
                // desfez stays true when no PaymentId was saved, because the start never reached
                // the hub. It also stays true when Resultado is not a ResultadoMetodo, as on the
                // cancellation path.
                bool desfez = true;

                // Caso tenha obtido PaymentId sempre desfaz a transação por prevenção contra inconsistências, mas não apaga a pendência caso ela não tenha sido desfeita.
                // Sendo assim seria necessário confirmar a transação do PaymentId informado e construir o comprevante conforme a resposta da API de consulta.
                if (!Util.IsNullOrTrimEmpty(pendenciaTEF.NSUSistemaTEF))
                {
                    // realizarPagamentoQRBeltaro puts DesfazerPagamentoQRBeltaro's result in Resultado,
                    // so this reads whether the automatic undo worked.
                    ResultadoMetodo resultadoDesfazer = resultado.Resultado as ResultadoMetodo;
                    if (resultadoDesfazer != null && !resultadoDesfazer.Sucesso)
                        desfez = false;
                }

                // Excluída a pendência somente se a transação foi desfeita, caso não tenha sido a mesma ficará registrada e será tratada na inicialização do sistema novamente
                if (desfez)
                {
                    DAO.Excluir(pendenciaTEF);
                    pendenciaTEF = null;
                }
                else
                {
                    // A payment that could not be undone is kept with action NPerguntar. This
                    // forces the crash recovery to undo it instead of confirming.
                    pendenciaTEF.Acao = AcaoPendenciaTEF.NPerguntar;
                    DAO.Salvar(pendenciaTEF);
                }

                return resultado;
            }

            // Realiza o tratativa do objeto de retorno caso a consulta ou processamento
            TransacaoQRBeltaro transacaoQRBeltaro = resultado.Resultado as TransacaoQRBeltaro;

            #region Excluir a pendencia caso não exija confirmação e atualiza o NSU da Pendencia para analise.
            //Excluir a pendencia da tabela caso não exija confirmação da transação
            if (transacaoQRBeltaro.ExigeConfirmacao)
            {
                // The null branch rebuilds the record with the same owner rules, without a value.
                // Either way the record then takes the PaymentId, function and value from the
                // transaction.
                if (pendenciaTEF == null)
                {
                    //Cria a pendencia para futuro estorno caso houver problemas, ou caso a forma de pagamento for cartão
                    if (PDV.VendaAtual.Iniciada)
                        pendenciaTEF = new PendenciaTEF(conjuntoTransacoesQRBeltaro.IdentificacaoOperacao, conjuntoTransacoesQRBeltaro.DataHoraOperacao, (int)Sistema.NumeroTerminal,
                            PDV.VendaAtual, Data.Enum.SistemasTEF.QRBeltaro);
                    else if (PDV.ReceitaAtual != null)
                        pendenciaTEF = new PendenciaTEF(conjuntoTransacoesQRBeltaro.IdentificacaoOperacao, conjuntoTransacoesQRBeltaro.DataHoraOperacao, (int)Sistema.NumeroTerminal,
                            true, false, false, Data.Enum.SistemasTEF.QRBeltaro);
                    else if (PDV.QuitacaoAtual != null)
                        pendenciaTEF = new PendenciaTEF(conjuntoTransacoesQRBeltaro.IdentificacaoOperacao, conjuntoTransacoesQRBeltaro.DataHoraOperacao, (int)Sistema.NumeroTerminal,
                            false, true, false, Data.Enum.SistemasTEF.QRBeltaro);
                    else if (PDV.TrocaFormasPgtoAtual != null)
                        pendenciaTEF = new PendenciaTEF(conjuntoTransacoesQRBeltaro.IdentificacaoOperacao, conjuntoTransacoesQRBeltaro.DataHoraOperacao, (int)Sistema.NumeroTerminal,
                            false, false, true, Data.Enum.SistemasTEF.QRBeltaro);
                    else
                        pendenciaTEF = new PendenciaTEF(conjuntoTransacoesQRBeltaro.IdentificacaoOperacao, conjuntoTransacoesQRBeltaro.DataHoraOperacao, (int)Sistema.NumeroTerminal,
                            false, false, false, Data.Enum.SistemasTEF.QRBeltaro);
                }
                else
                {
                    //Atualiza número de controle de identificação na pendência criada anteriormente
                    pendenciaTEF.IdentificacaoOperacao = conjuntoTransacoesQRBeltaro.IdentificacaoOperacao;
                }

                // The pending record now names the exact payment and amount, so the recovery can
                // confirm or undo it.
                pendenciaTEF.NSUSistemaTEF = transacaoQRBeltaro.PaymentId;
                pendenciaTEF.FuncaoEspecificaTEF = transacaoQRBeltaro.FuncaoTEFUsada;
                pendenciaTEF.Valor = transacaoQRBeltaro.Valor;

                DAO.Salvar(pendenciaTEF);
            }
            else
            {
                // Cancellations need no confirmation, so their pending record is deleted at once.
                if (pendenciaTEF != null)
                {
                    //Excluir a pendencia
                    DAO.Excluir(pendenciaTEF);
                    pendenciaTEF = null;
                }
            }
            #endregion

            #region Adiciona o retorno da transação a lista

            // POS Wi-Fi mode does not add the transaction to the set, so confirmation, printing
            // and clean-up done through the set leave it out.
            if (!CacheDados.ExecutandoAplicativoPOSWiFi)
            {
                transacaoQRBeltaro.Pendencia = pendenciaTEF;
                conjuntoTransacoesQRBeltaro.Transacoes.Add(transacaoQRBeltaro);
            }

            #endregion

            return resultado;
        }

        /// <summary>
        /// Iniciar conjunto de transações QRBeltaro que será utilizado nas TEF's de pagamentos utilizando QRBeltaro
        /// </summary>
        /// <param name="identificacaoOperacao"></param>
        /// <param name="dataHoraOperacao"></param>
        /// <returns></returns>
        public static ConjuntoTransacoesQRBeltaro IniciarConjuntoTransacoesQRBeltaro(int identificacaoOperacao, DateTime dataHoraOperacao)
        {
            // Stores only the control number and time; Transacoes and the other members keep the
            // defaults of ConjuntoTransacoesQRBeltaro.
            ConjuntoTransacoesQRBeltaro conjuntoTransacoesQRBeltaro = new ConjuntoTransacoesQRBeltaro();
            conjuntoTransacoesQRBeltaro.IdentificacaoOperacao = identificacaoOperacao;
            conjuntoTransacoesQRBeltaro.DataHoraOperacao = dataHoraOperacao;
            return conjuntoTransacoesQRBeltaro;
        }

        /// <summary>
        /// Faz apenas a integração QR Beltaro. 
        /// </summary>
        /// <param name="venda"></param>
        /// <param name="dataHoraOperacao"></param>
        /// <param name="valor"></param>
        /// <param name="identificacaoOperacao"></param>
        /// <param name="pendencia"></param>
        /// <returns></returns>
        private static ResultadoMetodo realizarPagamentoQRBeltaro(Data.Venda venda, DateTime dataHoraOperacao, double valor, int identificacaoOperacao, PendenciaTEF pendencia)
        {
            #region Início
            // Clears any end-to-end id left by an earlier payment, so this receipt shows only an
            // id read by this payment's own checks.
            idEndToEnd = "";
            // Total polling budget in seconds. It is kept in CacheDados so the operator's choice
            // to keep waiting can refill it, and the countdown below takes one from it per second.
            CacheDados.TimeOutPagamentoQrBeltaro = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Timeout_QRBeltaro_Consultas));

            //Cria o objeto de resultado do método.
            ResultadoMetodo resultado = new ResultadoMetodo(false);
            ConsultaSituacaoPgtoQRBeltaroResponse consultaSituacaoPgtoQRBeltaroResponse = null;
            string mensagem = string.Empty;
            //Caso seja uma venda é um pagamento se não é uma quitação.
            CacheDados.ComunicacaoUsuario.ExibirMensagemTela("Criando pagamento QR Beltaro", TiposMensagemTela.TipoMensagem2, false);
            //1)Inicia o pagamento com QR Beltaro
            ResultadoMetodo resultInicializacao = IniciarPagamentoQrBeltaro(venda, valor);

            #endregion

            // Caso tenha retornado sucesso do início do pagamento com QR Beltaro
            if (resultInicializacao.Sucesso)
            {
                // The PaymentId is written to the pending record and saved before the QR is shown,
                // so from here on a crash leaves enough to confirm or undo the payment.
                IniciarPagamentoQRBeltaroResponse dadosIniciarPagamentoQRBeltaroResponse = (IniciarPagamentoQRBeltaroResponse)resultInicializacao.Resultado;
                pendencia.NSUSistemaTEF = dadosIniciarPagamentoQRBeltaroResponse.Data.PaymentId;
                DAO.Salvar(pendencia);

                CacheDados.ComunicacaoUsuario.ExibirMensagemTela("Aguardando confirmação de pagamento QR Beltaro", TiposMensagemTela.TipoMensagem2, false);
                bool perguntaCancelarcanceloupagamento = false;
                // RealizarImpressaoQrBeltaro: 0 shows the QR on screen, 1 prints it, 2 does both, and
                // other values do neither. The wallet logos are always shown.
                int impressaoQrBeltaro = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.RealizarImpressaoQrBeltaro));
                if (impressaoQrBeltaro == 1 || impressaoQrBeltaro == 2)
                    ImprimirQRCodeBeltaro(dadosIniciarPagamentoQRBeltaroResponse.Data.Qrcode, dadosIniciarPagamentoQRBeltaroResponse.Data.Wallets.Select(x => x.TradingName).ToList());
                if (impressaoQrBeltaro == 0 || impressaoQrBeltaro == 2)
                    CacheDados.ComunicacaoUsuario.ApresentarImagemTela(Util.GerarQRCode(dadosIniciarPagamentoQRBeltaroResponse.Data.Qrcode));
                CacheDados.ComunicacaoUsuario.ApresentarLogotiposWalletsQRBeltaro(dadosIniciarPagamentoQRBeltaroResponse.Data.Wallets.Select(x => x.LogoLink).ToList());
                QRCodePagamentoEmExecucao = dadosIniciarPagamentoQRBeltaroResponse.Data.Qrcode;
                int i = 0;
                // Marks the wait as running; it is cleared together with the cancel-button flag
                // once the loop ends.
                CacheDados.AguardandoPagamentoQrBeltaro = true;
                bool pagamentoRealizado = false;
                // Each pass runs one polling round and one status decision. A new pass starts only
                // when the operator chose to keep waiting on status 6.
                do
                {
                    perguntaCancelarcanceloupagamento = false;

                    //3)Consulta a situação do pagamento
                    ResultadoMetodo resultConsultaSituacao = null;
                    // Seconds between status checks, from Timeout_QRBeltaro_Tentativas.
                    int timeOutConsulta_Tentativa = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Timeout_QRBeltaro_Tentativas));
                    // Round: query once, then count down a second at a time, querying again when
                    // the countdown hits 0; each second also takes one from the budget. With
                    // budget 60 and interval 5, each cycle counts 5 down to -1, uses 6 seconds of
                    // budget and makes two queries, so about ten cycles run.
                    while (CacheDados.TimeOutPagamentoQrBeltaro >= 1)
                    {
                        resultConsultaSituacao = ConsultaSituacaoPagamentoQRBeltaro(dadosIniciarPagamentoQRBeltaroResponse.Data.PaymentId);
                        while (timeOutConsulta_Tentativa >= 0)
                        {
                            // Keeps the screen responsive and checks the cancel button on every
                            // pass, so a press is noticed within about a second.
                            Util.DoEvents();
                            Thread.Sleep(50);
                            if (CacheDados.BotaoCancelarPagamentoQrBeltaro)
                            {
                                break;
                            }

                            if (timeOutConsulta_Tentativa == 0)
                            {
                                resultConsultaSituacao = ConsultaSituacaoPagamentoQRBeltaro(dadosIniciarPagamentoQRBeltaroResponse.Data.PaymentId);
                                consultaSituacaoPgtoQRBeltaroResponse = resultConsultaSituacao.Resultado as ConsultaSituacaoPgtoQRBeltaroResponse;
                                // Ends the round as soon as the payment reads Transacionado.
                                if (consultaSituacaoPgtoQRBeltaroResponse != null && consultaSituacaoPgtoQRBeltaroResponse.Dados.PaymentStatus.Id == (int)StatusPagamentoQRBeltaro.Transacionado)
                                {
                                    pagamentoRealizado = true;
                                    break;
                                }
                                else if (consultaSituacaoPgtoQRBeltaroResponse == null)
                                {
                                    // A failed query with no parsed response is treated like a
                                    // cancel press: the round ends and the undo below runs.
                                    pagamentoRealizado = false;
                                    CacheDados.BotaoCancelarPagamentoQrBeltaro = true;
                                    break;
                                }
                            }
                            Thread.Sleep(1000);
                            timeOutConsulta_Tentativa -= 1;
                            CacheDados.TimeOutPagamentoQrBeltaro -= 1;
                        }
                        // Restores the countdown for the next cycle from the profile.
                        timeOutConsulta_Tentativa = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Timeout_QRBeltaro_Tentativas));

                        if (CacheDados.BotaoCancelarPagamentoQrBeltaro || pagamentoRealizado)
                        {
                            break;
                        }
                    }

                    // Decides on the last query's result. Any status other than 6 or Transacionado
                    // leaves the method result false, which leads to the undo below.
                    if (resultConsultaSituacao.Sucesso)
                    {
                        consultaSituacaoPgtoQRBeltaroResponse = resultConsultaSituacao.Resultado as ConsultaSituacaoPgtoQRBeltaroResponse;
                        switch (consultaSituacaoPgtoQRBeltaroResponse.Dados.PaymentStatus.Id)
                        {
                            // Status 6, which estornarPagamento's messages describe as in
                            // execution. After a cancel press the flag is cleared and the
                            // cancellation receipt printed; otherwise the operator chooses between
                            // waiting longer and cancelling.
                            case 6:
                                if (CacheDados.BotaoCancelarPagamentoQrBeltaro)
                                    CacheDados.BotaoCancelarPagamentoQrBeltaro = false;
                                else
                                {
                                    // When ExecutandoAplicativoPAA is set, the question leaves out
                                    // the lines about cancelling and the 48-hour refund.
                                    string mensagemMsgSimNao = (CacheDados.ExecutandoAplicativoPAA) ?
                                            "Confirmação de pagamento em andamento.\r\n\r\nDeseja continuar aguardando?" :
                                            "Confirmação do pagamento em andamento.\r\n\r\nDeseja continuar aguardando?\r\n\r\nSe clicar em 'Não' o pagamento será cancelado.\r\n\r\nCaso o valor tenha sido debitado da conta do cliente, o mesmo será estornado em até 48h.";

                                    perguntaCancelarcanceloupagamento = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(
                                        "QR Beltaro",
                                        mensagemMsgSimNao,
                                        TiposMensagem.Interrogacao,
                                        true
                                    );
                                }

                                // Yes refills the budget and the outer loop runs another round.
                                // No, or a cancel press, prints a cancellation receipt now and
                                // leaves the loop without success, so the undo below runs.
                                if (perguntaCancelarcanceloupagamento)
                                    CacheDados.TimeOutPagamentoQrBeltaro = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Timeout_QRBeltaro_Consultas));
                                else
                                {
                                    // Built only for this receipt, with the PaymentId, the
                                    // transaction id from the status and the value; it is not
                                    // added to the caller's set.
                                    TransacaoQRBeltaro transacaoQRBeltaroCancelada = new TransacaoQRBeltaro();
                                    transacaoQRBeltaroCancelada.NumeroControle = identificacaoOperacao;
                                    transacaoQRBeltaroCancelada.DataHora = dataHoraOperacao;
                                    transacaoQRBeltaroCancelada.PaymentId = dadosIniciarPagamentoQRBeltaroResponse.Data.PaymentId;
                                    transacaoQRBeltaroCancelada.NSUHost = dadosIniciarPagamentoQRBeltaroResponse.Data.PaymentId;
                                    transacaoQRBeltaroCancelada.CodigoAutorizacao = consultaSituacaoPgtoQRBeltaroResponse.Dados.TransactionId;
                                    transacaoQRBeltaroCancelada.Valor = valor;
                                    transacaoQRBeltaroCancelada.TipoPagamentoTEF = Data.Enum.TiposPagamentoTEF.AVista;
                                    transacaoQRBeltaroCancelada.CondicaoPagamentoTEF = Data.Enum.CondicoesPagamentoTEF.Normal;
                                    transacaoQRBeltaroCancelada.IdEndToEnd = idEndToEnd;

                                    // Cria ConjuntoTransacoesQrBeltaro para imprimir o comprovante caso ocorra erro após o pagamento e impressão.
                                    ConjuntoTransacoesQRBeltaro conjuntoTransacoesQRBeltaro = new ConjuntoTransacoesQRBeltaro();
                                    conjuntoTransacoesQRBeltaro.Transacoes.Add(transacaoQRBeltaroCancelada);
                                    if (venda != null)
                                    {
                                        conjuntoTransacoesQRBeltaro.Venda = venda;
                                        conjuntoTransacoesQRBeltaro.DataHoraOperacao = venda.DataHoraInicioOperacaoCPU;
                                    }
                                    // Prints with cancelamentoPgtoQrBeltaro true. In the
                                    // fiscal-printer path this opens the voucher with Coo 0 and
                                    // keeps transactions that have no receipt text.
                                    imprimirComprovantes(conjuntoTransacoesQRBeltaro, false, true);
                                }
                                CacheDados.ComunicacaoUsuario.DesfazerEscurecerJanela(false);
                                break;
                            // Paid: the status message is shown and the method result becomes
                            // success. The loop ends because no question was asked.
                            case (int)StatusPagamentoQRBeltaro.Transacionado:
                                CacheDados.ComunicacaoUsuario.ExibirMensagemTela("Pagamento QR Beltaro realizado", TiposMensagemTela.TipoMensagem2, false);
                                pagamentoRealizado = false;
                                resultado.Sucesso = true;
                                break;
                        }
                    }
                } while (perguntaCancelarcanceloupagamento && i == 0);

                // Clears the shared waiting state on every path before the outcome is built.
                CacheDados.AguardandoPagamentoQrBeltaro = false;
                CacheDados.BotaoCancelarPagamentoQrBeltaro = false;
                QRCodePagamentoEmExecucao = string.Empty;

                if (resultado.Sucesso)
                {
                    // The transaction takes the PaymentId as NSU and the transaction id as
                    // authorisation code. It also takes the first payer CNPJ if any, the wallet's
                    // trading name and the end-to-end id read during polling.
                    TransacaoQRBeltaro transacaoQRBeltaro = new TransacaoQRBeltaro();
                    transacaoQRBeltaro.NumeroControle = identificacaoOperacao;
                    transacaoQRBeltaro.DataHora = dataHoraOperacao;
                    transacaoQRBeltaro.PaymentId = dadosIniciarPagamentoQRBeltaroResponse.Data.PaymentId;
                    transacaoQRBeltaro.NSUHost = dadosIniciarPagamentoQRBeltaroResponse.Data.PaymentId;
                    transacaoQRBeltaro.CodigoAutorizacao = consultaSituacaoPgtoQRBeltaroResponse.Dados.TransactionId;
                    transacaoQRBeltaro.CNPJRedeAdquirente = consultaSituacaoPgtoQRBeltaroResponse.Dados.ClientePagadorPagamentos?.Select(x => x.CNPJ).FirstOrDefault();
                    transacaoQRBeltaro.NomeInstituicao = consultaSituacaoPgtoQRBeltaroResponse.Dados.Wallet.TradingName;
                    transacaoQRBeltaro.Valor = valor;
                    transacaoQRBeltaro.IdEndToEnd = idEndToEnd;
                    transacaoQRBeltaro.TipoPagamentoTEF = Data.Enum.TiposPagamentoTEF.AVista;
                    transacaoQRBeltaro.CondicaoPagamentoTEF = Data.Enum.CondicoesPagamentoTEF.Normal;
                    // Payment method maps to the TEF function. DEBITO and CREDITO must match
                    // exactly, while SALDO and PIX ignore case; any other method leaves
                    // FuncaoTEFUsada at its default.
                    if (consultaSituacaoPgtoQRBeltaroResponse.Dados.PaymentMethod == "DEBITO")
                        transacaoQRBeltaro.FuncaoTEFUsada = Data.Enum.FuncoesEspecificasTEF.DebitoAVista;
                    else if (consultaSituacaoPgtoQRBeltaroResponse.Dados.PaymentMethod == "CREDITO")
                        transacaoQRBeltaro.FuncaoTEFUsada = Data.Enum.FuncoesEspecificasTEF.CreditoAVistaLojista;
                    else if (consultaSituacaoPgtoQRBeltaroResponse.Dados.PaymentMethod.ToUpper() == "SALDO")
                        transacaoQRBeltaro.FuncaoTEFUsada = Data.Enum.FuncoesEspecificasTEF.SaldoQrBeltaro;
                    else if (consultaSituacaoPgtoQRBeltaroResponse.Dados.PaymentMethod.ToUpper() == "PIX")
                        transacaoQRBeltaro.FuncaoTEFUsada = Data.Enum.FuncoesEspecificasTEF.PixQrBeltaro;

                    // Payments require confirmation, so RealizarTransacaoQRBeltaro keeps the pending
                    // record until the set is confirmed or undone.
                    transacaoQRBeltaro.ExigeConfirmacao = true;
                    // The receipt is generated here, while idEndToEnd and cancelamentoQrBeltaro still
                    // hold this payment's values.
                    transacaoQRBeltaro.ComprovanteVia1 = gerarComprovanteTransacao(transacaoQRBeltaro);
                    resultado = new ResultadoMetodo(true, string.Empty, transacaoQRBeltaro);
                }
                else
                {
                    if (CacheDados.ExecutandoAplicativoPAA)
                    {
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Cancelando pagamento QRBeltaro");
                    }
                    else
                    {
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Pagamento QR Beltaro não efetuado. Cancelando solicitação de pagamento...\r\nCaso o valor tenha sido debitado da conta do cliente o mesmo será estornado em\r\naté 48h");
                    }
                    // Not paid: the payment is undone with the sale Guid, or settlement id, as
                    // external reference and the value on the pending record. The undo result goes
                    // in Resultado for RealizarTransacaoQRBeltaro, while the method still reports
                    // failure.
                    ResultadoMetodo resultadoCancelamento = DesfazerPagamentoQRBeltaro((venda != null) ? venda.Guid.ToString() : PDV.QuitacaoAtual.Id.ToString(), dadosIniciarPagamentoQRBeltaroResponse.Data.PaymentId, pendencia.Valor);
                    resultado.Resultado = resultadoCancelamento;
                }
                // Removes the QR image and wallet logos from the screen after either outcome.
                CacheDados.ComunicacaoUsuario.ApresentarImagemTela(null);
                CacheDados.ComunicacaoUsuario.ApresentarLogotiposWalletsQRBeltaro(null);
            }
            else
            {
                // A start that failed has no PaymentId on the pending record, so no undo is tried
                // and RealizarTransacaoQRBeltaro deletes the record.
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível iniciar o pagamento QR Beltaro.\r\n\r\nDetalhes: " + resultInicializacao.Mensagem);
            }

            // Resets the CancelarQrBeltaro flag on every path, a failed start included.
            CacheDados.CancelarQrBeltaro = false;
            return resultado;
        }

        /// <summary>
        /// Metodo de cancelamento do QRBeltaro
        /// </summary>
        /// <param name="cancelNumberExt"></param>
        /// <param name="paymentId"></param>
        /// <param name="valor"></param>
        /// <param name="dataHoraOperacao"></param>
        /// <param name="identificacaoOperacao"></param>
        /// <returns></returns>
        public static ResultadoMetodo realizarCancelamentoQRBeltaro(string cancelNumberExt, string paymentId, double valor, DateTime dataHoraOperacao, int identificacaoOperacao)
        {
            // Till overload with numeroTerminal 0, which only the POS Wi-Fi branch reads.
            return realizarCancelamentoQRBeltaro(cancelNumberExt, paymentId, valor, dataHoraOperacao, identificacaoOperacao, 0);
        }

        /// <summary>
        /// Refunds a payment of a finished operation. Sets refund mode, calls estornarPagamento up
        /// to three times and, on success, returns a TransacaoQRBeltaro with its cancellation receipt
        /// and no confirmation required.
        /// </summary>
        public static ResultadoMetodo realizarCancelamentoQRBeltaro(string cancelNumberExt, string paymentId, double valor, DateTime dataHoraOperacao, int identificacaoOperacao, int numeroTerminal)
        {
            #region Início
            //Cria o objeto de resultado do método.
            ResultadoMetodo resultado = new ResultadoMetodo(false);
            //Inicia mensagem de retorno do método.
            if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                CacheDados.ComunicacaoUsuario.ExibirMensagemTela("Cancelamento QR Beltaro", TiposMensagemTela.TipoMensagem2, false);
            //Emitir mensagem de processamento ao usuário
            if(!CacheDados.ExecutandoAplicativoPOSWiFi)
                CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Cancelando pagamento QR Beltaro");
            #endregion

            ResultadoMetodo ResultadoEstorno = null;
            // The status text shown just above is hidden again before the refund attempts begin.
            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
            int contador = 1;
            // Interval between attempts, from Timeout_QRBeltaro_Tentativas in seconds.
            int timeout = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Timeout_QRBeltaro_Tentativas)) * 1000;
            do
            {
                // Refund mode is set before every attempt, so estornarPagamento picks the
                // after-sale reason and handlers.
                CacheDados.TipoEstornoPagamentoQrBeltaro = TipoEstornoPagamentoQrBeltaro.Refund;
                if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                    ResultadoEstorno = estornarPagamento(cancelNumberExt, paymentId, valor);
                else
                    ResultadoEstorno = estornarPagamento(cancelNumberExt, paymentId, valor, numeroTerminal);

                // Retries only when the hub answered RefundStatusCode 0 and the resends in
                // EstornoSituacao0 still failed; codes 1, 3 and others end the loop. Three
                // attempts that all fail with code 0 and a 5-second setting sleep 15 seconds in
                // all.
                if (!ResultadoEstorno.Sucesso && refundStatusCode == 0)
                    Thread.Sleep(timeout);   //Aguarda o tempo entre as tentativas de cancelamento

                contador++;
            } while (!ResultadoEstorno.Sucesso && refundStatusCode == 0 && contador < 4);

            if (ResultadoEstorno.Sucesso)
            {

                // EstornoSituacao0, EstornoSituacao2 and RetornoCancelamentoQRBeltaro all put the
                // parsed refund response in Resultado, so this cast holds on every success path.
                // Its PaymentId becomes the NSU.
                EstornoPagamentoQRBeltaroResponse estornoPagamentoQRBeltaroResponse = (EstornoPagamentoQRBeltaroResponse)ResultadoEstorno.Resultado;

                //Sucesso na transação. 
                resultado.Sucesso = true;

                if (resultado.Sucesso)
                {
                    TransacaoQRBeltaro transacaoQRBeltaro = new TransacaoQRBeltaro();
                    transacaoQRBeltaro.NumeroControle = identificacaoOperacao;
                    transacaoQRBeltaro.DataHora = dataHoraOperacao;
                    transacaoQRBeltaro.PaymentId = estornoPagamentoQRBeltaroResponse.Dados.PaymentId;
                    transacaoQRBeltaro.NSUHost = estornoPagamentoQRBeltaroResponse.Dados.PaymentId;
                    transacaoQRBeltaro.Valor = valor;
                    transacaoQRBeltaro.TipoPagamentoTEF = Data.Enum.TiposPagamentoTEF.AVista;
                    transacaoQRBeltaro.CondicaoPagamentoTEF = Data.Enum.CondicoesPagamentoTEF.Normal;
                    transacaoQRBeltaro.FuncaoTEFUsada = Data.Enum.FuncoesEspecificasTEF.CancelamentoPagamentoQRBeltaro;

                    // No confirmation is required, so RealizarTransacaoQRBeltaro deletes the pending
                    // record right away.
                    transacaoQRBeltaro.ExigeConfirmacao = false;
                    // RealizarTransacaoQRBeltaro sets cancelamentoQrBeltaro before calling here, so this
                    // receipt carries the 48-hour notice.
                    transacaoQRBeltaro.ComprovanteVia1 = gerarComprovanteTransacao(transacaoQRBeltaro);
                    resultado = new ResultadoMetodo(true, string.Empty, transacaoQRBeltaro);
                }
                else
                {
                    if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                        CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Cancelamento QR Beltaro não pode ser efetuado.");
                }
                if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                    CacheDados.ComunicacaoUsuario.ApresentarImagemTela(null);
            }
            else
            {
                // Only a non-empty message is shown, so a failure EstornoSituacao1 left without
                // text produces no dialog here.
                if (!CacheDados.ExecutandoAplicativoPOSWiFi && !ResultadoEstorno.Mensagem.IsNullOrEmpty())
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível efetuar o cancelamento QR Beltaro.\r\n\r\nDetalhes: " + ResultadoEstorno.Mensagem);
            }

            if (!CacheDados.ExecutandoAplicativoPOSWiFi)
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            return resultado;
        }

        /// <summary>
        /// Confirmar as transações contidas no conjunto de transações QRBeltaro.
        /// </summary>
        /// <param name="cancelNumberExt"></param>
        /// <param name="conjuntoTransacoes"></param>
        /// <param name="confirmarTransacoes"></param>
        public static void ConfirmarConjuntoTransacoes(string cancelNumberExt, ConjuntoTransacoesQRBeltaro conjuntoTransacoes, bool confirmarTransacoes)
        {
            // Confirms or undoes the set. Only on success does it delete the pending records in
            // their own database transaction and clear the references. Unlike
            // FinalizarConjuntoTransacoesQRBeltaro, it neither marks payments as undone nor warns
            // about each transaction.
            bool confirmouTransacoes = finalizarConjuntoTransacoes(cancelNumberExt, conjuntoTransacoes, confirmarTransacoes);

            if (confirmouTransacoes)
            {
                List<ComandoBD> comandosBD = new List<ComandoBD>();

                // Exclui as pendências das transações finalizadas
                excluirPendencias(conjuntoTransacoes, ref comandosBD, true);

                // Limpar as pendências dentro destes objetos pois ela não existe mais e as variáveis não devem estar disponíveis
                if (conjuntoTransacoes.Transacoes != null)
                {
                    foreach (TransacaoQRBeltaro transacao in conjuntoTransacoes.Transacoes)
                        transacao.Pendencia = null;
                }
            }
        }

        /// <summary>
        /// Finaliza o conjunto de transações, confirmando ou desfazendo.
        /// </summary>
        /// <param name="cancelNumberExt"></param>
        /// <param name="conjuntoTransacoes"></param>
        /// <param name="confirmarTransacoes"></param>
        public static void FinalizarConjuntoTransacoesQRBeltaro(string cancelNumberExt, ConjuntoTransacoesQRBeltaro conjuntoTransacoes, bool confirmarTransacoes)
        {
            //Confirma todas as transações em aberto no QRBeltaro.
            bool confirmouTransacoes = finalizarConjuntoTransacoes(cancelNumberExt, conjuntoTransacoes, confirmarTransacoes);

            if (confirmouTransacoes)
            {
                // Marks payments and deletes pending records in one batch.
                // PDV.TrocaFormasPgtoAtual decides the payment-method-exchange argument.
                finalizarDetalhesConjuntoTransacoes(conjuntoTransacoes, conjuntoTransacoes.PagamentosOperacaoVinculada, confirmarTransacoes, PDV.TrocaFormasPgtoAtual != null);

                // Limpar as pendências dentro destes objetos pois ela não existe mais e as variáveis não devem estar disponíveis
                if (conjuntoTransacoes.Transacoes != null)
                {
                    foreach (TransacaoQRBeltaro transacao in conjuntoTransacoes.Transacoes)
                        transacao.Pendencia = null;
                }
            }
            else
                Util.GerarLog(TiposLog.Externo, "Finalização da transação NÃO foi bem sucedida!");

            // When the set was undone, each transaction gets its own warning, even if the undo
            // failed. The PaymentId is left-padded to six, e.g. "42" gives "000042", and the value
            // uses two decimals.
            if (!confirmarTransacoes)
            {
                foreach (TransacaoQRBeltaro transacao in conjuntoTransacoes.Transacoes)
                {
                    string mensagem = string.Format("A T E N Ç Ã O !\r\nA transação mencionada abaixo não foi concluída com sucesso!\r\nFavor reter o cupom.\r\nNSU da Transação: {0}\r\nValor(R$): {1}",
                           transacao.PaymentId.PadLeft(6, '0'), transacao.Valor.ToString("0.00"));
                    Util.GerarLog(TiposLog.Externo, "Apresentou mensagem: " + mensagem);
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(mensagem, TiposMensagem.Erro, "QR Beltaro");
                }
            }
        }

        /// <summary>
        /// Confirmar as transações.
        /// </summary>
        /// <param name="cancelNumberExt"></param>
        /// <param name="conjuntoTransacoes"></param>
        /// <param name="confirmar"></param>
        private static bool finalizarConjuntoTransacoes(string cancelNumberExt, ConjuntoTransacoesQRBeltaro conjuntoTransacoes, bool confirmar)
        {
            bool erro = false;

            if (conjuntoTransacoes.Transacoes != null)
            {
                // Skips the hub and reports success when every transaction is already confirmed,
                // or when any is a cancellation. Otherwise all are confirmed or undone together.
                // On success they are flagged Confirmada, even when the request was an undo.
                if (!conjuntoTransacoes.Transacoes.All(t => t.Confirmada) && conjuntoTransacoes.Transacoes.All(t => t.FuncaoTEFUsada != Data.Enum.FuncoesEspecificasTEF.CancelamentoPagamentoQRBeltaro))
                {
                    if (finalizarPendenciaTransacao(cancelNumberExt, conjuntoTransacoes, confirmar))
                        conjuntoTransacoes.Transacoes.ForEach(t => t.Confirmada = true);
                    else
                        erro = true;
                }
            }

            if (erro)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Confirmar posteriormente ao processo das TEF's das FP
        /// </summary>
        /// <param name="conjuntoTransacoes"></param>
        /// <param name="pagamentosOperacao"></param>
        /// <param name="confirmouTransacoes"></param>
        /// <param name="operacaoTrocaFormasPgto"></param>
        private static void finalizarDetalhesConjuntoTransacoes(ConjuntoTransacoesQRBeltaro conjuntoTransacoes, Iesi.Collections.Generic.ISet<Data.Pagamento> pagamentosOperacao, bool confirmouTransacoes, bool operacaoTrocaFormasPgto)
        {
            Util.GerarLog(TiposLog.Externo, "Finalizando detalhes da transação QR Beltaro");

            // Comandos iniciais necessários para o processo dos pagamentos
            List<ComandoBD> comandosBD = new List<ComandoBD>();

            if (!Util.IsNullOrEmpty(pagamentosOperacao))
            {
                // Marca os pagamentos com cartão cujas transações foram desfeitas
                foreach (Data.Pagamento pgto in pagamentosOperacao)
                {
                    // A payment qualifies when it has a saved card detail of TEF type Cartao
                    // processed by this hub and its NSUSistemaTEF matches a PaymentId in the set.
                    if (pgto.DetalhePgtoCartao != null && pgto.DetalhePgtoCartao.Id > 0 && pgto.DetalhePgtoCartao.TipoTEF == TiposTEF.Cartao
                        && TEF.ObterSistemaTEFUsadoPagamentoCartao(pgto.DetalhePgtoCartao) == Data.Enum.SistemasTEF.QRBeltaro &&
                        conjuntoTransacoes.Transacoes.Any(t => t.PaymentId == pgto.DetalhePgtoCartao.NSUSistemaTEF))
                    {
                        bool salvarPgto = false;

                        // Marcar as transações TEF que foram desfeitas por algum motivo
                        if (!confirmouTransacoes)
                        {
                            // Only an undone set changes payments: they are flagged
                            // TransacaoTEFDesfeita and queued for update. A confirmed set leaves
                            // them untouched.
                            pgto.DetalhePgtoCartao.TransacaoTEFDesfeita = true;

                            salvarPgto = true;

                            Util.GerarLog(TiposLog.Externo, "Marcando como desfeito no sistema o pagamento com cartão com ID = " + pgto.Id.ToString() + " - Cupom ou ID: " + conjuntoTransacoes.IdentificacaoOperacao.ToString("000000"));
                        }

                        if (salvarPgto)
                            comandosBD.Add(new ComandoBD(pgto, TipoComandoBD.Atualizar));
                    }
                }
            }
            else
            {
                Util.GerarLog(TiposLog.Externo, "NÃO encontrou os pagamentos da operação!");
            }

            // Excluir pendências QR Beltaro
            excluirPendencias(conjuntoTransacoes, ref comandosBD, false);

            // Payment updates and pending deletions run as one database transaction.
            DAO.ExecutarComandosTransacionados(comandosBD);

            Util.GerarLog(TiposLog.Externo, "Concluiu detalhes da transação QR Beltaro");
        }

        /// <summary>
        /// Finalizar a transação realizando as ações corretas caso tenha dado tudo certo com a transação ou tenha ocorrido algum erro.
        /// </summary>
        /// <param name="cancelNumberExt"></param>
        /// <param name="conjuntoTransacoes"></param>
        /// <param name="confirmar"></param>
        /// <returns></returns>
        private static bool finalizarPendenciaTransacao(string cancelNumberExt, ConjuntoTransacoesQRBeltaro conjuntoTransacoes, bool confirmar)
        {
            bool finalizou = false;
            if (confirmar)
            {
                // Confirmation is a single request for the whole set, retried inside
                // ConfirmarTransacoesQRBeltaro.
                ResultadoMetodo resultado = ConfirmarTransacoesQRBeltaro(conjuntoTransacoes);
                finalizou = resultado.Sucesso;
                Util.GerarLog(TiposLog.Externo, string.Format("{0} CONFIRMOU transação(ões) - PaymentId: {1} (Retorno: {2}", finalizou ? "" : "NÃO", string.Join(",", conjuntoTransacoes.Transacoes.Select(t => t.PaymentId).ToList()), resultado.Mensagem));
            }
            else
            {
                // Undo calls DesfazerPagamentoQRBeltaro once per transaction. finalizou is
                // overwritten each time, so the value returned is the outcome for the last
                // transaction.
                foreach (var item in conjuntoTransacoes.Transacoes)
                {
                    ResultadoMetodo resultado = DesfazerPagamentoQRBeltaro(cancelNumberExt, item.PaymentId, item.Valor);
                    finalizou = resultado.Sucesso;
                    Util.GerarLog(TiposLog.Externo, string.Format("{0} DESCONFIRMOU transação - PaymentId: {1} (Retorno: {2}", finalizou ? "" : "NÃO", (item.PaymentId != null) ? item.PaymentId.ToString() : "null", resultado));
                }
                // Logs the current call stack to show which path asked for the undo.
                StackTrace stackTrace = new StackTrace();
                Util.GerarLog(TiposLog.Externo, "Desfazendo transação - StackTrace:\r\n" + stackTrace.ToString());
            }

            return finalizou;
        }

        /// <summary>
        /// Excluir as pendências na base do sistema conforme a variável parâmetro
        /// </summary>
        /// <param name="conjuntoTransacoes"></param>
        /// <param name="comandosBD"></param>
        /// <param name="executarComandos"></param>
        private static void excluirPendencias(ConjuntoTransacoesQRBeltaro conjuntoTransacoes, ref List<ComandoBD> comandosBD, bool executarComandos)
        {
            // A null or empty list is replaced by a new one, which the ref parameter hands back to
            // the caller.
            if (Util.IsNullOrEmpty(comandosBD))
                comandosBD = new List<ComandoBD>();

            if (conjuntoTransacoes != null && !Util.IsNullOrEmpty(conjuntoTransacoes.Transacoes))
            {
                foreach (TransacaoQRBeltaro transacao in conjuntoTransacoes.Transacoes)
                {
                    // Only records already saved (Id > 0) are queued for deletion.
                    if (transacao.Pendencia != null && transacao.Pendencia.Id > 0)
                        comandosBD.Add(new ComandoBD(transacao.Pendencia, TipoComandoBD.Excluir));
                }
            }

            // With executarComandos false the deletions are only queued, so the caller can run
            // them in the same database transaction as its own updates.
            if (executarComandos)
            {
                DAO.ExecutarComandosTransacionados(comandosBD);
                Util.GerarLog(TiposLog.Externo, "Excluiu pendências QR Beltaro");
            }
        }

        /// <summary>
        /// Trata as pendências QR Beltaro que ficaram registradas após uma queda do sistema, confirmando ou desfazendo as transações.
        /// </summary>
        internal static void TratarPendenciasQRBeltaroAposQuedaSistema()
        {
            // Recuperar todas as pendências do sistema. O dono da pendência está vindo agrupado sempre pelo processo de recuperação
            List<PendenciaTEF> pendencias = TEF.RecuperarPendencias(Data.Enum.SistemasTEF.QRBeltaro);

            // Nothing to do when no pending QR records exist.
            if (Util.IsNullOrEmpty(pendencias))
                return;

            List<AgrupamentoPendenciasTEF> listaPendenciasAgrupa = new List<AgrupamentoPendenciasTEF>();

            foreach (PendenciaTEF pendencia in pendencias)
            {
                // Defaults used when no owner branch matches: origin POSIntegrado with id 0, to be
                // confirmed.
                TiposOperacaoOrigemPendenciaTEF tipoOperacaoOrigem = TiposOperacaoOrigemPendenciaTEF.POSIntegrado;
                int idOperacaoOrigem = 0;
                bool confirmar = true;
                Iesi.Collections.Generic.ISet<Data.Pagamento> pagamentosOperacao = null;

                // Decision rules: a receipt is confirmed only if saved and not in progress, and a
                // settlement or payment-method exchange only if saved. A sale is confirmed if
                // Emitida and undone if still EmAndamento. A missing owner means undo, and a sale
                // in any other situation falls to the defaults.
                if (pendencia.PagamentoReceita)
                {
                    tipoOperacaoOrigem = TiposOperacaoOrigemPendenciaTEF.Receita;
                    if (pendencia.Receita != null && pendencia.Receita.Id > 0 && !pendencia.Receita.EmAndamento)
                    {
                        idOperacaoOrigem = pendencia.Receita.Id;
                        pagamentosOperacao = pendencia.Receita.Pagamentos;
                    }
                    else
                    {
                        confirmar = false;
                    }
                }
                else if (pendencia.PagamentoQuitacao)
                {
                    tipoOperacaoOrigem = TiposOperacaoOrigemPendenciaTEF.Quitacao;
                    if (pendencia.Quitacao != null && pendencia.Quitacao.Id > 0)
                    {
                        idOperacaoOrigem = pendencia.Quitacao.Id;
                        pagamentosOperacao = pendencia.Quitacao.Pagamentos;
                    }
                    else
                    {
                        confirmar = false;
                    }
                }
                else if (pendencia.PagamentoTrocaFormasPgto)
                {
                    tipoOperacaoOrigem = TiposOperacaoOrigemPendenciaTEF.TrocaFormasPagto;
                    if (pendencia.TrocaFormasPgto != null && pendencia.TrocaFormasPgto.Id > 0)
                    {
                        idOperacaoOrigem = pendencia.TrocaFormasPgto.Id;
                        pagamentosOperacao = pendencia.TrocaFormasPgto.Pagamentos;
                    }
                    else
                    {
                        confirmar = false;
                    }
                }
                else if (pendencia.Venda != null && pendencia.Venda.Situacao == SituacoesVenda.Emitida)
                {
                    tipoOperacaoOrigem = TiposOperacaoOrigemPendenciaTEF.Venda;
                    idOperacaoOrigem = pendencia.Venda.Id;
                    pagamentosOperacao = pendencia.Venda.Pagamentos;
                }
                else if (pendencia.Venda != null && pendencia.Venda.Situacao == SituacoesVenda.EmAndamento)
                {
                    tipoOperacaoOrigem = TiposOperacaoOrigemPendenciaTEF.Venda;
                    idOperacaoOrigem = pendencia.Venda.Id;
                    pagamentosOperacao = pendencia.Venda.Pagamentos;
                    confirmar = false;
                }

                // NPerguntar, set by RealizarTransacaoQRBeltaro after a failed automatic undo, always
                // forces an undo.
                if (pendencia.Acao == AcaoPendenciaTEF.NPerguntar)
                    confirmar = false;

                // Processo de agrupamento das pendências
                List<string> listNsus = new List<string>();
                // The sale Guid, or an empty string without a sale, is the external cancel
                // reference; a group keeps the reference of its first record.
                if (pendencia.Venda != null)
                    listNsus.Add(pendencia.Venda.Guid.ToString());
                else
                    listNsus.Add("");

                // Groups by origin type and id. A record whose decision differs from the first
                // group found for its origin starts a new group instead of joining it.
                AgrupamentoPendenciasTEF agrupa = listaPendenciasAgrupa.FirstOrDefault(a => a.TipoOperacaoOrigem == tipoOperacaoOrigem && a.IdOperacaoOrigem == idOperacaoOrigem);
                if (agrupa == null || agrupa.Confirmar != confirmar)
                {
                    agrupa = new AgrupamentoPendenciasTEF
                    {
                        TipoOperacaoOrigem = tipoOperacaoOrigem,
                        IdOperacaoOrigem = idOperacaoOrigem,
                        Confirmar = confirmar,
                        PagamentosOperacao = pagamentosOperacao,
                        CancelNumberExt = listNsus
                    };

                    listaPendenciasAgrupa.Add(agrupa);
                }


                agrupa.Pendencias.Add(pendencia);
            }

            // Processo de reordenação da lista por confirmar ou não definitivamente
            List<AgrupamentoPendenciasTEF> listAgrupamentoPendencias = new List<AgrupamentoPendenciasTEF>();
            // Undo groups are processed before confirm groups.
            listAgrupamentoPendencias = listAgrupamentoPendencias.Concat(listaPendenciasAgrupa.Where(l => !l.Confirmar)).ToList();
            listAgrupamentoPendencias = listAgrupamentoPendencias.Concat(listaPendenciasAgrupa.Where(l => l.Confirmar)).ToList();

            int erros = 0;

            // Executa o processo do pós
            foreach (AgrupamentoPendenciasTEF agrupa in listAgrupamentoPendencias)
            {
                List<string> NSUsTEF = new List<string>();
                // Each group becomes a set dated now and numbered with the origin id, holding one
                // transaction per pending record with its PaymentId, value and function.
                ConjuntoTransacoesQRBeltaro conjuntoTransacoes = IniciarConjuntoTransacoesQRBeltaro(agrupa.IdOperacaoOrigem, DateTime.Now);

                foreach (PendenciaTEF pendencia in agrupa.Pendencias)
                {
                    conjuntoTransacoes.Transacoes.Add(new TransacaoQRBeltaro
                    {
                        Pendencia = pendencia,
                        NumeroControle = pendencia.IdentificacaoOperacao,
                        PaymentId = pendencia.NSUSistemaTEF,
                        Valor = pendencia.Valor,
                        FuncaoTEFUsada = pendencia.FuncaoEspecificaTEF
                    });

                    // Only non-blank PaymentIds appear in the final message.
                    if (!Util.IsNullOrTrimEmpty(pendencia.NSUSistemaTEF))
                        NSUsTEF.Add(pendencia.NSUSistemaTEF);
                }

                bool rec = false;
                // Recovery mode makes estornarPagamento take the reason from the payment status
                // and resend on codes 0 and 3.
                CacheDados.TipoEstornoPagamentoQrBeltaro = TipoEstornoPagamentoQrBeltaro.RefundStatusCode;
                // Each group holds one reference, so its set is finalised once.
                for (int x = 0; x < agrupa.CancelNumberExt.Count; x++)
                {

                    // Finalizar as transações das pendências QR Beltaro que foram encontradas ao reiniciar o sistema
                    rec = finalizarConjuntoTransacoes(agrupa.CancelNumberExt[x].ToString(), conjuntoTransacoes, agrupa.Confirmar);

                    if (rec)
                    {
                        // On success payments are marked (for an undo) and the pending records
                        // deleted. On failure they stay for the next start and the group counts as
                        // one error.
                        finalizarDetalhesConjuntoTransacoes(conjuntoTransacoes, agrupa.PagamentosOperacao, agrupa.Confirmar, agrupa.TipoOperacaoOrigem == TiposOperacaoOrigemPendenciaTEF.TrocaFormasPagto);

                        #region Mensagens
                        if (agrupa.Confirmar)
                        {
                            // Confirmed: the operator is asked to reprint the last receipt, with
                            // every NSU listed on its own line.
                            string mensagem = "Transação QR Beltaro efetuada. Favor re-imprimir último cupom.";

                            if (!Util.IsNullOrEmpty(NSUsTEF))
                            {
                                mensagem += "\r\n\r\nNSU: " + string.Join("\r\nNSU: ", NSUsTEF);
                            }

                            Util.GerarLog(TiposLog.Externo, "Apresentou mensagem: " + mensagem);
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem, TiposMensagem.Erro, CacheDados.GerenciadorTEF_QRBeltaro.NomeTela);
                        }
                        else
                        {
                            // Undone: the operator is told the transaction did not go through and
                            // to keep the receipt.
                            string mensagem = "Transação não efetuada. Favor reter o Cupom.";

                            Util.GerarLog(TiposLog.Externo, "Apresentou mensagem: " + mensagem);
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(mensagem, TiposMensagem.Erro, CacheDados.GerenciadorTEF_QRBeltaro.NomeTela);
                        }
                        #endregion
                    }
                    else
                    {
                        erros++;
                    }

                }
            }

            if (erros > 0)
            {
                // Counts failed groups, not records; two failing groups report 2 even if they held
                // five records.
                string mensagem = string.Format("ATENÇÃO: Não foi possível finalizar a(s) pendência(s) do QR Beltaro. Será feita uma nova tentativa quando o sistema for reiniciado.\r\n\r\nQuantidade de pendências: {0}", erros);

                Util.GerarLog(TiposLog.Externo, "ERRO: " + mensagem);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem, TiposMensagem.Atencao, CacheDados.GerenciadorTEF_QRBeltaro.NomeTela);
            }
        }

        /// <summary>
        /// Trata a impressão dos comprovantes das transações QR Beltaro.
        /// </summary>
        /// <param name="cancelNumberExt"></param>
        /// <param name="conjuntoTransacoes"></param>
        /// <param name="relatorioGerencial"></param>
        public static bool TratarImpressaoComprovantes(string cancelNumberExt, ConjuntoTransacoesQRBeltaro conjuntoTransacoes, bool relatorioGerencial)
        {
            // Returns false without finalising when there is no set or no receipt text at all.
            if (conjuntoTransacoes == null)
                return false;

            // Verifica se algum das vias dos cupons não está NULO
            if (!verificarExistenciaComprovanteAImprimir(conjuntoTransacoes))
                return false;

            // Imprimir comprovantes do QR Beltaro
            bool impresso = imprimirComprovantes(conjuntoTransacoes, false, false);

            // A failed print still counts as success when every transaction was already confirmed.
            // Otherwise the set is finalised with this result, so an unprinted, unconfirmed set is
            // undone.
            bool resultado = impresso;
            if (!impresso)
            {
                // Verifica se todas as transações foram confirmadas
                resultado = conjuntoTransacoes.Transacoes.All(t => t.Confirmada);
            }

            // Caso seja apenas uma transação QR Beltaro cancelada após erro no pagamento do QR Beltaro,
            //  o cancelamento do QR Beltaro (ainda não fiscal) será feito nesse ponto.
            if (!impresso && conjuntoTransacoes.Transacoes != null && conjuntoTransacoes.Transacoes.Count == 1 &&
                conjuntoTransacoes.Transacoes[0].FuncaoTEFUsada == FuncoesEspecificasTEF.CancelamentoPagamentoQRBeltaro)
            {
                // A lone cancellation that failed to print is still finalised as confirmed, and
                // the operator is told to reprint the last receipt.
                resultado = true;
                FinalizarConjuntoTransacoesQRBeltaro(cancelNumberExt, conjuntoTransacoes, true);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Transação QR Beltaro efetuada. Favor re-imprimir último cupom.", TiposMensagem.Instrucao);
            }
            else // Finaliza a transação QR Beltaro
                FinalizarConjuntoTransacoesQRBeltaro(cancelNumberExt, conjuntoTransacoes, resultado);

            return resultado;
        }

        /// <summary>
        /// Verificar a existência de comprovantes a imprimir.
        /// </summary>
        /// <param name="conjuntoTransacoes"></param>
        /// <returns></returns>
        private static bool verificarExistenciaComprovanteAImprimir(ConjuntoTransacoesQRBeltaro conjuntoTransacoes)
        {
            // True as soon as any transaction has text in either copy.
            bool resultado = false;

            // Verifica se a via está nula ou não
            foreach (TransacaoQRBeltaro transacaoTEF in conjuntoTransacoes.Transacoes)
            {
                if (!Util.IsNullOrTrimEmpty(transacaoTEF.ComprovanteVia1) || !Util.IsNullOrTrimEmpty(transacaoTEF.ComprovanteVia2))
                {
                    resultado = true;
                    break;
                }
            }

            return resultado;
        }

        /// <summary>
        /// Imprime os comprovantes.
        /// </summary>
        /// <param name="conjuntoTransacoes"></param>
        /// <param name="relatorioGerencial"></param>
        /// <param name="cancelamentoPgtoQrBeltaro"></param>
        /// <returns></returns>
        private static bool imprimirComprovantes(ConjuntoTransacoesQRBeltaro conjuntoTransacoes, bool relatorioGerencial, bool cancelamentoPgtoQrBeltaro)
        {

            // With no printer connected the receipts count as printed, so callers go on to
            // confirm.
            if (!Sistema.ExisteImpressoraConectada)
                return true;

            //Obtém as configurações de corte da guilhotina
            TiposCorteGuilhotina tipoCorte = (TiposCorteGuilhotina)Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TipoCorteGuilhotina));
            TiposAjustePosicaoCorteGuilhotina tipoAjuste = (TiposAjustePosicaoCorteGuilhotina)Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TipoAjusteLinhasCorte));

            // ImprimindoTEF stays set while printing and is cleared at both normal exits.
            ControleECF.ImprimindoTEF = true;

            // Método de impressão da USB
            if (ComunicacaoImpressoraNaoFiscal.UsarFilaImpressaoDocumentos)
            {
                // Queued path: each transaction's copies are built into text with blank lines or a
                // cut tag between them. The text is sent with ImprimirComprovanteCreditoDebito,
                // and the first failed send stops the loop and returns false.
                bool erro = false;
                string textoImpressao = string.Empty;

                // Verifica se a via está nula ou não e imprime os cupons validando esse tratamento
                foreach (TransacaoQRBeltaro transacaoTEF in conjuntoTransacoes.Transacoes)
                {
                    // Se as vias de ambos os cupons forem nulos ou não tiver valores 
                    // continua para a próxima transação
                    if (Util.IsNullOrTrimEmpty(transacaoTEF.ComprovanteVia1) && Util.IsNullOrTrimEmpty(transacaoTEF.ComprovanteVia2))
                        continue;

                    // Soma o Valor e ValorSaque apenas no cupom para que no BD e no SAT 
                    // não interfira e pegue apenas o valor da venda e não da operação
                    if (transacaoTEF.ValorSaque > 0)
                        transacaoTEF.Valor = Math.Round(transacaoTEF.Valor + transacaoTEF.ValorSaque, 2);

                    #region Impressão da 1° e 2° Via

                    // Uso de duas vias
                    int iV = 1;
                    // Copies 1 and 2 are handled in turn; an empty copy is skipped, and only the
                    // second gets a separator.
                    while (iV <= 2)
                    {
                        // Obtém o valor da via correta
                        string viaAtual = null;
                        if (iV == 1)
                            viaAtual = transacaoTEF.ComprovanteVia1;
                        else if (iV == 2)
                            viaAtual = transacaoTEF.ComprovanteVia2;

                        // Verifica se a via está nula
                        if (Util.IsNullOrTrimEmpty(viaAtual))
                        {
                            iV++;
                            continue;
                        }

                        #region Corte da Guilhotina
                        bool acionarGuilhotina = false;
                        int acionarGuilhotinaDepois = 1; //Coloca 1 como default.
                        List<string> linhasCorte = new List<string>();

                        if (iV > 1)
                        {
                            //Verifica se é para preencher com linhas em branco
                            if (tipoCorte == TiposCorteGuilhotina.Nenhum)
                            {
                                //Preenche com 6 linhas em branco para puxar a via de cima
                                for (int i = 1; i <= 6; i++)
                                    linhasCorte.Add(" ");
                            }
                            else 
                            {
                                acionarGuilhotina = true;

                                //Obtém o número de cupons que serão impressos/ajustados antes do acionamento da guilhotina
                                if (tipoAjuste == TiposAjustePosicaoCorteGuilhotina.Deslocar1Cupom)
                                    acionarGuilhotinaDepois = 0;
                                else if (tipoAjuste == TiposAjustePosicaoCorteGuilhotina.Deslocar3Cupons)
                                    acionarGuilhotinaDepois = 2;
                                else if (tipoAjuste == TiposAjustePosicaoCorteGuilhotina.Deslocar4Cupons)
                                    acionarGuilhotinaDepois = 3;

                                for (int i = 1; i <= 5; i++)
                                    linhasCorte.Add(" ");
                            }
                        }
                        #endregion

                        // Line breaks become \n before splitting, so texts using \r\n or \n yield
                        // the same lines.
                        viaAtual = viaAtual.Replace("\r\n", "\n");
                        //Concatena o texto de impressão
                        linhasCorte.AddRange(viaAtual.Split(new char[] { '\n' }));

                        //Separa em array o texto de impressão
                        string[] linhasImpressao = linhasCorte.ToArray();

                        if (acionarGuilhotina)
                        {
                            // Rebuilds the text line by line so the cut tag can go after the
                            // chosen line; it is inserted only once.
                            for (int linhaAtual = 1; linhaAtual <= linhasImpressao.Length; linhaAtual++)
                            {
                                if (linhaAtual > 1)
                                    textoImpressao += "\r\n";

                                textoImpressao += linhasImpressao[linhaAtual - 1];

                                // Verifica se já atingiu a quantidade de linhas para acionar a guilhotina (depois de imprimir os cupons de distância)
                                if (acionarGuilhotina && linhaAtual >= ((3 * (acionarGuilhotinaDepois + 1))))
                                {
                                    if (tipoCorte == TiposCorteGuilhotina.Parcial)
                                        textoImpressao += Util.TagAcionarGuilhotinaCorteParcial;
                                    else if (tipoCorte == TiposCorteGuilhotina.Total)
                                        textoImpressao += Util.TagAcionarGuilhotinaCorteTotal;

                                    acionarGuilhotina = false;
                                }
                            }
                        }
                        else
                            textoImpressao += String.Join("\r\n", linhasImpressao);

                        iV++;
                    }//while (iV <= 2)


                    #endregion

                    if (textoImpressao.Length > 0)
                    {
                        // Sent with the transaction value, including any withdrawal, and the
                        // configured card payment description.
                        if (!ComunicacaoImpressoraNaoFiscal.ImprimirComprovanteCreditoDebito(CacheDados.DescricaoFormaPgtoCartaoECF, transacaoTEF.Valor, textoImpressao, true))
                        {
                            erro = true;
                            break;
                        }
                    }
                } // foreach (TransacaoQRBeltaro transacaoTEF in conjuntoTransacoes.Transacoes)

                ControleECF.ImprimindoTEF = false;
                return !erro;

            }
            else // Método de impressão com uso da ECF
            {
                // Fiscal-printer path: each transaction prints in a credit/debit voucher, or in
                // one management report when asked or after a voucher fails to open. The loop
                // repeats while a retry is requested.
                bool retentarImpressao = false;
                bool erro = false;

                bool abriuCupom = false;
                bool abriuRelatorio = false;

                bool ret = false;

                bool emitirNNF = false;
                HashSet<TransacaoQRBeltaro> transacoesComSaqueSomado = new HashSet<TransacaoQRBeltaro>();

                do
                {
                    retentarImpressao = false;
                    erro = false;

                    emitirNNF = false;

                    // Fecha o comprovante aberto caso tenha erros de comunicação na hora de imprimir
                    if (abriuRelatorio)
                    {
                        // Each pass first closes any report or voucher a failed pass left open.
                        ret = ComunicacaoECF.FecharRelatorioGerencial();
                        if (ret)
                            abriuRelatorio = false;
                    }
                    else if (abriuCupom)
                    {
                        ret = ComunicacaoECF.FecharComprovanteCreditoDebito();
                        if (ret)
                            abriuCupom = false;
                    }

                    // Inicia impressão dos comprovantes
                    if (!erro)
                    {
                        // Caso vá Imprimir em relatório gerencial abre o relatório gerencial do TEF
                        if (relatorioGerencial)
                        {
                            // In report mode one TEF-type management report holds every
                            // transaction.
                            ret = ComunicacaoECF.AbrirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialTEF, "TEF");
                            if (ret)
                                abriuRelatorio = true;
                            else
                                erro = true;
                        }
                    }

                    // Verifica se houve algum erro na abertura do relatório gerencial, caso não tenha erro continua a impressão
                    if (!erro)
                    {
                        int i = 0;
                        foreach (TransacaoQRBeltaro transacaoTEF in conjuntoTransacoes.Transacoes)
                        {
                            // i counts transactions, so in report mode every transaction after the
                            // first also gets a separator. When printing a cancellation,
                            // transactions without text are not skipped.
                            i++;

                            // Se as vias de ambos os cupons forem nulos ou não tiver valores 
                            // continua para a próxima transação
                            if (Util.IsNullOrTrimEmpty(transacaoTEF.ComprovanteVia1) && Util.IsNullOrTrimEmpty(transacaoTEF.ComprovanteVia2) && !cancelamentoPgtoQrBeltaro)
                                continue;

                            // Soma o Valor e ValorSaque apenas no cupom para que no BD e no SAT 
                            // não interfira e pegue apenas o valor da venda e não da operação
                            if (transacaoTEF.ValorSaque > 0 && transacoesComSaqueSomado.Add(transacaoTEF))
                                transacaoTEF.Valor = Math.Round(transacaoTEF.Valor + transacaoTEF.ValorSaque, 2);

                            // Caso não vá utilizar a impressão em relatório gerencial,
                            // abre o comprovante de crédito/débito
                            if (!relatorioGerencial)
                            {
                                // A payment opens a voucher linked to the operation number; a
                                // cancellation opens it with Coo 0 and the last argument true.
                                if (!cancelamentoPgtoQrBeltaro)
                                    ret = ComunicacaoECF.AbrirComprovanteCreditoDebito(new AberturaComprovanteCreditoDebito
                                    {
                                        Coo = conjuntoTransacoes.IdentificacaoOperacao,
                                        DescricaoFormaPagamento = CacheDados.DescricaoFormaPgtoCartaoECF,
                                        Valor = transacaoTEF.Valor
                                    }, false);
                                else
                                    ret = ComunicacaoECF.AbrirComprovanteCreditoDebito(new AberturaComprovanteCreditoDebito
                                    {
                                        Coo = 0,
                                        DescricaoFormaPagamento = CacheDados.DescricaoFormaPgtoCartaoECF,
                                        Valor = transacaoTEF.Valor
                                    }, true);

                                if (ret)
                                    abriuCupom = true;
                                else
                                {
                                    // If the voucher cannot be opened, the pass stops and the
                                    // whole set is printed again as a management report.
                                    emitirNNF = true;
                                    break;
                                }
                            }

                            #region Impressão da 1° e 2° Via

                            // Uso de duas vias
                            int iV = 1;
                            while (iV <= 2)
                            {

                                string viaAtual = null;

                                #region Corte da Guilhotina
                                bool acionarGuilhotina = false;
                                int acionarGuilhotinaDepois = 1; //Coloca 1 como default.
                                List<string> linhasCorte = new List<string>();
                                // Same cut rule as the queued path, applied before copy 2 and, in
                                // report mode, before each later transaction's first copy.
                                if (iV > 1 || (relatorioGerencial && i > 1))
                                {
                                    //Verifica se é para preencher com linhas em branco
                                    if (tipoCorte == TiposCorteGuilhotina.Nenhum)
                                    {
                                        //Preenche com 6 linhas em branco para puxar a via de cima
                                        for (int j = 1; j <= 6; j++)
                                            linhasCorte.Add(" ");
                                    }
                                    else
                                    {
                                        acionarGuilhotina = true;

                                        //Obtém o número de cupons que serão impressos/ajustados antes do acionamento da guilhotina
                                        if (tipoAjuste == TiposAjustePosicaoCorteGuilhotina.Deslocar1Cupom)
                                            acionarGuilhotinaDepois = 0;
                                        else if (tipoAjuste == TiposAjustePosicaoCorteGuilhotina.Deslocar3Cupons)
                                            acionarGuilhotinaDepois = 2;
                                        else if (tipoAjuste == TiposAjustePosicaoCorteGuilhotina.Deslocar4Cupons)
                                            acionarGuilhotinaDepois = 3;


                                        for (int j = 1; j <= 5; j++)
                                            linhasCorte.Add(" ");
                                    }


                                }

                                #endregion

                                if (iV == 1)
                                    viaAtual = transacaoTEF.ComprovanteVia1;
                                else if (iV == 2)
                                    viaAtual = transacaoTEF.ComprovanteVia2;

                                if (Util.IsNullOrTrimEmpty(viaAtual))
                                {
                                    iV++;
                                    continue;
                                }

                                //Concatena o texto de impressão
                                linhasCorte.AddRange(viaAtual.Replace("\r\n", "\n").Split(new char[] { '\n' }));

                                //Separa em array o texto de impressão
                                string[] linhasImpressao = linhasCorte.ToArray();

                                string textoImpressao = string.Empty;

                                // Text goes out in blocks of three lines. ncoo counts blocks, and
                                // the cutter fires after block acionarGuilhotinaDepois + 1, so
                                // after the second block, the sixth line, by default.
                                int ncoo = 0;
                                for (int linhaAtual = 1; linhaAtual <= linhasImpressao.Length; linhaAtual++)
                                {
                                    if (linhaAtual > 1)
                                        textoImpressao += "\r\n";

                                    textoImpressao += linhasImpressao[linhaAtual - 1];

                                    int qtdLinhas = 3;

                                    if (linhaAtual % qtdLinhas == 0)
                                    {
                                        ncoo++;
                                        if (relatorioGerencial)
                                            ret = ComunicacaoECF.ImprimirTextoEmRelatorioGerencial(textoImpressao);
                                        else
                                            ret = ComunicacaoECF.ImprimirTextoEmComprovanteCreditoDebito(textoImpressao);

                                        if (!ret)
                                        {
                                            erro = true;
                                            break;
                                        }

                                        // Verifica se já atingiu a quantidade de linhas para acionar a guilhotina (depois de imprimir os cupons de distância)
                                        if (acionarGuilhotina && ncoo > acionarGuilhotinaDepois)
                                        {
                                            ComunicacaoECF.AcionarGuilhotina(tipoCorte == TiposCorteGuilhotina.Total, false);
                                            acionarGuilhotina = false;
                                        }


                                        textoImpressao = string.Empty;
                                    }

                                }

                                if (erro)
                                    break;

                                // Caso ainda haja o que imprimir, imprime
                                if (textoImpressao.Length > 0)
                                {

                                    // Sends the one or two lines left over from the last block of
                                    // the copy.
                                    if (relatorioGerencial)
                                        ret = ComunicacaoECF.ImprimirTextoEmRelatorioGerencial(textoImpressao);
                                    else
                                        ret = ComunicacaoECF.ImprimirTextoEmComprovanteCreditoDebito(textoImpressao);

                                    if (!ret)
                                    {
                                        erro = true;
                                        break;
                                    }
                                }


                                iV++;
                            } //while (iV <= 2)

                            #endregion //Impressão da 1° e 2° Via

                            if (erro)
                                break;

                            if (!relatorioGerencial)
                            {
                                // In voucher mode each transaction's voucher is closed before the
                                // next one opens.
                                ret = ComunicacaoECF.FecharComprovanteCreditoDebito();
                                if (ret)
                                    abriuCupom = false;
                                else
                                {
                                    erro = true;
                                    break;
                                }
                            }
                        } //foreach (TransacaoQRBeltaro transacaoTEF in conjuntoTransacoes.Transacoes)

                        // Não conseguiu abrir o comprovante vinculado, tenta imprimir novamente em relatório gerencial
                        if (emitirNNF)
                        {
                            // The retry uses report mode for the whole set, so transactions
                            // already printed in the failed pass print again.
                            retentarImpressao = true;
                            relatorioGerencial = true;
                        }
                        else
                        {
                            if (relatorioGerencial)
                            {
                                ret = ComunicacaoECF.FecharRelatorioGerencial();
                                if (ret)
                                    abriuRelatorio = false;
                                else
                                    erro = true;
                            }
                        }

                    }

                    // Caso tenha tido erro, pergunta se quer tentar imprimir novamente ou se quer cancelar.
                    if (erro)
                    {
                        string mensagemMsgSimNao = "Houve um problema na impressão do comprovante QR Beltaro. Verifique se a impressora está ligada, com papel, e com os cabos conectados corretamente.\r\n\r\n" +
                                                   "Deseja tentar novamente?";

                        // Yes retries the whole set in report mode; no ends the loop and returns
                        // false.
                        if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagemMsgSimNao, TiposMensagem.Atencao))
                        {
                            Util.GerarLog(TiposLog.Externo, "ERRO na impressão do comprovante QR Beltaro. Apresentou mensagem: " + mensagemMsgSimNao + " - Usuário respondeu SIM");
                            retentarImpressao = true;
                            relatorioGerencial = true;
                        }
                        else
                            Util.GerarLog(TiposLog.Externo, "ERRO na impressão do comprovante QR Beltaro. Apresentou mensagem: " + mensagemMsgSimNao + " - Usuário respondeu NÃO");
                    }

                } while (retentarImpressao);

                ControleECF.ImprimindoTEF = false;
                return !erro;

            } // fim método de impressão com uso da ECF
        }

        /// <summary>
        /// Verifica se em todos os pagamentos existe algum pagamento efetuado com QRBeltaro.
        /// </summary>
        /// <param name="pagamentosVenda"></param>
        /// <returns>retorna true se pelo menos um pagamento da venda foi feito com QRBeltaro e false se não. </returns>
        public static bool VendaContemPagamentoQRBeltaro(List<Data.Pagamento> pagamentosVenda)
        {
            bool vendaContemPagamentoQRBeltaro = false;

            // Stops at the first card-type TEF payment processed by this hub; payments without a
            // card detail are skipped.
            foreach (Data.Pagamento pagamento in pagamentosVenda)
            {
                if (pagamento.DetalhePgtoCartao == null)
                    continue;

                if (pagamento.DetalhePgtoCartao.TipoTEF == TiposTEF.Cartao)
                {
                    Data.Enum.SistemasTEF sistemaTEF = TEF.ObterSistemaTEFUsadoPagamentoCartao(pagamento.DetalhePgtoCartao);

                    if (sistemaTEF == Data.Enum.SistemasTEF.QRBeltaro)
                    {
                        vendaContemPagamentoQRBeltaro = true;
                        break;
                    }
                }
            }

            return vendaContemPagamentoQRBeltaro;
        }

        /// <summary>
        /// Consulta o status do pagamento na API.
        /// </summary>
        /// <param name="paymentId"></param>
        /// <returns></returns>
        public static ConsultaSituacaoPgtoQRBeltaroResponse ConsultaPagamentoQRBeltaro(string paymentId)
        {
            // Returns the parsed status or null. The ResultadoMetodo built along the way stays
            // local, so its message is lost and callers see only null.
            ResultadoMetodo resultado = new ResultadoMetodo(false);
            string mensagem = string.Empty;

            // URL do serviço
            string url_QrBeltaro = url + "payment/check/" + paymentId;
            
            ConsultaSituacaoPgtoQRBeltaroResponse consultaSituacaoPgtoQRBeltaroResponse = null;

            //Inicia try catch para realizar a consulta do pagamento utilizando o JSON da api, se falhar retorna null
            try
            {
                //Cria requisição da biblioteca RestSharp.
                var request_client = new RestClient(url_QrBeltaro);
                // No timeout is set on this client, and Iniciado is not checked, so the method
                // also works during crash recovery.
                var request = new RestRequest(Method.GET);

                //Passa para o log a URL da Api
                Util.GerarLog(TiposLog.Externo, "GET:" + url_QrBeltaro, TiposLogComunicacao.RequestScope);
                // POS Wi-Fi mode reloads the remote parameter before every query, so the headers
                // are filled there without Inicializar.
                if (CacheDados.ExecutandoAplicativoPOSWiFi)
                    validarParametroRemotoIntegracaoQRBeltaro();
                request.AddHeader("Apim-Company-Target", target);
                request.AddHeader("Apim-Company-Channel", channel);
                request.AddHeader("Ocp-Apim-Subscription-Key", chaveAssinatura);

                //Inicia requisição a API e coleta o retorno.
                IRestResponse response = request_client.Execute(request);

                //Grava no log o retorno da Api
                Util.GerarLog(TiposLog.Externo, "Conteúdo recebido: " + (!Util.IsNullOrTrimEmpty(response.Content) ? response.Content : "NULO"), TiposLogComunicacao.ResponseScope);

                //Valida a API
                if (response.IsSuccessful)
                {
                    //Converte o resposta da API para objeto para tratativa do retorno.
                    consultaSituacaoPgtoQRBeltaroResponse = Util.ToObjectFromJson<ConsultaSituacaoPgtoQRBeltaroResponse>(response.Content);
                    resultado = new ResultadoMetodo(true, "Consulta da situação do pagamento realizado com sucesso", consultaSituacaoPgtoQRBeltaroResponse);
                }
                else
                {
                    //Caso a API retorne false monta a mensagem de erro
                    mensagem = "Não foi possível consultar a situação do pagamento com QR Beltaro.";

                    //Converte o retorno da Api em Objeto
                    QRBeltaroResponseError qrBeltaroResponseError = new QRBeltaroResponseError();
                    qrBeltaroResponseError = Util.ToObjectFromJson<QRBeltaroResponseError>(response.Content);

                    if (qrBeltaroResponseError != null && !qrBeltaroResponseError.Error.Languages.IsNullOrEmpty())
                    {
                        QRBeltaroResponseError.Language language = qrBeltaroResponseError.Error.Languages.Where(x => x.Tag == "pt-br").FirstOrDefault();
                        if (language != null && !language.Description.IsNullOrTrimEmpty())
                            mensagem += "\r\n\r\nDetalhes:\r\n" + language.Description;
                    }

                    //Define o objeto que será retornado.
                    resultado = new ResultadoMetodo(false, mensagem);
                }
            }
            catch (Exception ex)
            {
                //Caso apresente erro na consulta da API, registra a falha no log.
                mensagem = "Erro ao tentar consultar a situação do pagamento QR Beltaro.";
                resultado = new ResultadoMetodo(false, mensagem);
                Util.GerarLog(TiposLog.Externo, "Erro ao tentar consultar a situação do pagamento QR Beltaro." + ex.StackTrace + "\r\n" + Util.GetExceptionDetails(ex));
            }
            return consultaSituacaoPgtoQRBeltaroResponse;
        }
        #endregion

        #endregion
    }
}
