/*
 * Monitors one payment terminal in a polling loop. A caller hands over a request with
 * InformarRequisicaoPOSDTEF, and MonitorarPOS picks it up on its next half-second pass, dispatches
 * it by operation and API name, and sends any reply. Only one request is held at a time: the slot
 * is cleared after handling, and requests that arrive while it is full are logged and dropped. The
 * session id stored with the request routes the reply to the Service Bus session, or to a
 * simulator file when no queue client was given. The database session is set up on the first pass
 * and again after a database error.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Melnorel.RenlaZa.Business;
using static Melnorel.RenlaZa.Business.Caixa;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.POSWiFi.Business.DTEF;

namespace Melnorel.RenlaZa.POSWiFi.Business
{
    public partial class InteracaoPOSDTEF
    {
        /// <summary>
        /// Serial number given at construction, from which MonitorarPOS derives the terminal number
        /// used in every log call.
        /// </summary>
        public String NumeroSeriePOS;
        /// <summary>
        /// Print layout settings, all filled in by definirConfiguracoesImpressaoPOS before the loop
        /// starts.
        /// </summary>
        private string caracterQuebraLinha;
        private string saltoLinhas;
        private int numeroColunas;

        // QueueClient para a troca de mensagens entre o POS e o PinPad
        private Microsoft.Azure.ServiceBus.IQueueClient queueClientRespostaPOS = null;

        // Uma requisicao POS por vez
        private RequisicaoPOSDTEF requisicaoPOSDTEFRecebida = null;

        // Identificador de sessão da requisição recebida.
        private string sessionIdRequisicaoPOSDTEFRecebida = "";

        // Numero do terminal do POS que está sendo monitorado
        private int numeroTerminal = 0;

        //Log
        private POSLog pos = ControladorPOSDTEF.POS;

        // Flag para encerrar o serviço de monitoramento do POS
        private bool encerrarMonitoramentoTerminal = false;
        /// <summary>
        /// Starts true so the first loop pass configures the database session; a
        /// GenericADOException while handling an API call sets it again, forcing the next pass to
        /// reconfigure.
        /// </summary>
        private bool reconectarBD = true;

        /// <summary>
        /// The queue client may be null, in which case replies go to the simulator file instead of
        /// Service Bus.
        /// </summary>
        public InteracaoPOSDTEF(string serialPOS, Microsoft.Azure.ServiceBus.IQueueClient queueClientRespostaPOS)
        {
            NumeroSeriePOS = serialPOS;
            this.queueClientRespostaPOS = queueClientRespostaPOS;
        }

        /// <summary>
        /// Runs until InformarEncerramentoServico is called; exceptions inside a pass are logged
        /// and the loop continues, so only the shutdown flag ends it.
        /// </summary>
        public void MonitorarPOS()
        {
            // Obter número do terminal
            numeroTerminal = obterNumeroTerminal(NumeroSeriePOS);
            pos.InicializarObjetosLogPorTerminal(numeroTerminal);
            definirConfiguracoesImpressaoPOS();

            // MinValue makes the first pass log immediately.
            DateTime dataHoraUltimaLogRotina = DateTime.MinValue;

            while (true)
            {
                try
                {                    
                    // Logar a ativdade do monitoramento do POS a cada 1 minuto.
                    if (Math.Truncate(DateTime.Now.Subtract(dataHoraUltimaLogRotina).TotalMinutes) > 0)
                    {
                        pos.GerarLog("Monitorando terminal", numeroTerminal);
                        dataHoraUltimaLogRotina = DateTime.Now;
                    }                    

                    if (reconectarBD)
                    {
                        // Fazer a configuração do BD
                        Sistema.ConfigurarSessao(Operacao.ConexaoBancoCFWin);
                        Sistema.UsarControleSessaoThreadSafe = true;
                        Sistema.UtilizarUmaConexaoBancoDadosDiferenteParaCadaThread = true;
                        reconectarBD = false;
                    }

                    // Tratar requisicao POS.
                    if (Volatile.Read(ref requisicaoPOSDTEFRecebida) != null)
                    {
                        // A failure here is logged, rethrown and logged again by the outer catch,
                        // so one error produces two log entries.
                        try
                        {
                            tratarRequisicaoPOS(requisicaoPOSDTEFRecebida);
                        }
                        catch (Exception eTratarRequisicaoPOS)
                        {
                            pos.GerarLog("Erro inesperado ao tratar requisição POS: " + Util.GetExceptionDetails(eTratarRequisicaoPOS) +
                                                                                 "\r\nStackTrace: " + (eTratarRequisicaoPOS.StackTrace ?? "NULL"), numeroTerminal);
                            throw;
                        }
                        finally
                        {
                            // Clearing the slot even on failure lets the next request be accepted
                            // instead of being dropped forever.
                            requisicaoPOSDTEFRecebida = null;
                        }
                    }

                    // Encerrar o monitoramento do terminal quando solicitado
                    if (encerrarMonitoramentoTerminal)
                    {
                        pos.GerarLog("Encerrando monitoramento", numeroTerminal);
                        pos.FecharArquivoLog(numeroTerminal);
                        break;
                    }


                    // Liberar a thread
                    Thread.Sleep(500);
                }
                catch (Exception ex)
                {
                    pos.GerarLog("Erro ao tratar requisição do POS: " + Util.GetExceptionDetails(ex) +
                                                                         "\r\nStackTrace: " + (ex.StackTrace ?? "NULL"), numeroTerminal);
                }
            }
        }

        private void definirConfiguracoesImpressaoPOS()
        {
            // "@" is the line break marker, and saltoLinhas is four of them, "@@@@".
            this.caracterQuebraLinha = "@";
            this.saltoLinhas = new string((this.caracterQuebraLinha.ToCharArray().FirstOrDefault()), 4);
            // The column count comes from a profile value converted with Util.ToInt32.
            this.numeroColunas = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PosWiFiColunasImpressaoTEF));
        }

        public void InformarEncerramentoServico()
        {
            // Only sets the flag; the loop notices it on its next pass, up to about half a second
            // later.
            this.encerrarMonitoramentoTerminal = true;
        }

        public void InformarRequisicaoPOSDTEF(RequisicaoPOSDTEF requisicaoPOSDTEF, string sessionId)
        {
            // The request and its session id are stored together so the reply can carry the right
            // session id.
            if (requisicaoPOSDTEFRecebida == null)
            {
                sessionIdRequisicaoPOSDTEFRecebida = sessionId;
                Volatile.Write(ref requisicaoPOSDTEFRecebida, requisicaoPOSDTEF);
            }
            else
            {
                pos.GerarLog($"Requisição ignorada, pois ainda está tratando uma requisição anterior - SessionId: {sessionId}, Requisicao: {Util.ToJson(requisicaoPOSDTEF)}", numeroTerminal);
            }
        }

        /// <summary>
        /// A null respostaPOSDTEF at the end means no reply is sent. That happens for "recurso"
        /// requests, unknown operations and unknown API names.
        /// </summary>
        private void tratarRequisicaoPOS(RequisicaoPOSDTEF requisicaoPOSDTEF)
        {
            pos.GerarLog($"Recebendo SessionId: {sessionIdRequisicaoPOSDTEFRecebida}, Requisicao: {Util.ToJson(requisicaoPOSDTEF)}", numeroTerminal);

            // The reply is built from the request, and each branch only replaces its Dados.
            RespostaPOSDTEF respostaPOSDTEF = new RespostaPOSDTEF(requisicaoPOSDTEF);

            switch (requisicaoPOSDTEF.Cabecalho.Operacao)
            {
                case "parametros":
                    {
                        ParametrosPOSDTEF parametrosPOSDTEF = new ParametrosPOSDTEF();
                        respostaPOSDTEF.Dados = parametrosPOSDTEF;
                        break;
                    }

                case "api":
                    {
                        try
                        {
                            Api apiAux = requisicaoPOSDTEF.Dados.Api;

                            if (apiAux.NomeApi == "apiListaAbastecimentos")
                            {
                                respostaPOSDTEF.Dados = apiListaAbastecimentos(apiAux.Dados);
                            }
                            else if (apiAux.NomeApi == "apiRegistraPagamento")
                            {
                                // The payment call receives the terminal number, as do the
                                // reprint, cancel and fiscal document lookups; the fueling list
                                // does not.
                                respostaPOSDTEF.Dados = apiRegistraPagamento2(numeroTerminal, apiAux.Dados);
                            }
                            else if(apiAux.NomeApi == "apiReImprimeDocFiscal")
                            {
                                respostaPOSDTEF.Dados = apiReImprimeDocFiscal(numeroTerminal, apiAux.Dados);
                            }
                            else if (apiAux.NomeApi == "apiCancelaOperacao")
                            {
                                respostaPOSDTEF.Dados = apiCancelaOperacao(numeroTerminal, apiAux.Dados);
                            }
                            else if (apiAux.NomeApi == "apiConsultaDanfe")
                            {
                                respostaPOSDTEF.Dados = apiConsultaDocFiscal(numeroTerminal, apiAux.Dados);
                            }
                            else
                            {
                                // An unrecognised API name is silently ignored rather than
                                // answered with an error.
                                respostaPOSDTEF = null;
                            }
                        }
                        catch (NHibernate.Exceptions.GenericADOException ex)
                        {
                            pos.GerarLog("Erro: " +  Util.GetExceptionDetails(ex) + 
                                                  "\r\nStackTrace: " + (ex.StackTrace ?? "NULL"), numeroTerminal);
                            // Flags the loop to reconfigure the database session before the next
                            // request, since this exception comes from the data layer.
                            this.reconectarBD = true;

                            // Errors are still answered under the requested API name, with
                            // resposta "ERRO" and a message for the operator, so the terminal gets
                            // a reply instead of waiting.
                            Api apiErro = new Api(requisicaoPOSDTEF.Dados.Api.NomeApi);
                            apiErro.Dados.resposta = "ERRO";
                            apiErro.Dados.mensagemErro = "Ocorreu um erro na operação (BD)\r\n\r\nVerifique se a venda e a trn TEF foram finalizadas";
                            // Dados becomes an anonymous object with a single Api property.
                            respostaPOSDTEF.Dados = new { Api = apiErro };

                        }
                        catch (Exception ex)
                        {
                            pos.GerarLog("Erro: " + Util.GetExceptionDetails(ex) +
                                                  "\r\nStackTrace: " + (ex.StackTrace ?? "NULL"), numeroTerminal);

                            Api apiErro = new Api(requisicaoPOSDTEF.Dados.Api.NomeApi);
                            apiErro.Dados.resposta = "ERRO";
                            apiErro.Dados.mensagemErro = "Ocorreu um erro na operação\r\n\r\nVerifique se a venda e a trn TEF foram finalizadas";

                            respostaPOSDTEF.Dados = new { Api = apiErro };
                        }
                        break;
                    }

                case "recurso":
                    {
                        // Requisições de recurso não são tratadas, apenas ignoramos.
                        respostaPOSDTEF = null;
                        break;
                    }
                default:
                    respostaPOSDTEF = null;
                    break;
            }

            if (respostaPOSDTEF != null)
                enviarRespostaPOS(respostaPOSDTEF);
        }
        /// <summary>
        /// The reply is serialized once, and the same JSON text is used for the queue message, the
        /// log and the simulator file.
        /// </summary>
        private async void enviarRespostaPOS(RespostaPOSDTEF respostaPOSDTEF)
        {
            string mensagem = Util.ToJson(respostaPOSDTEF);

            if (queueClientRespostaPOS != null)
            {
                var message = new Microsoft.Azure.ServiceBus.Message(Encoding.UTF8.GetBytes(mensagem));
                // This runs before the first await, so the session id read is the one stored with
                // the request being answered.
                message.SessionId = sessionIdRequisicaoPOSDTEFRecebida;

                try
                {
                    await sendSessionMessagesAsync(message, mensagem);
                }
                catch (Exception ex)
                {
                    pos.GerarLog("Erro ao enviar resposta POS: " + Util.GetExceptionDetails(ex) +
                                                          "\r\nStackTrace: " + (ex.StackTrace ?? "NULL"), numeroTerminal);
                }
            }
            else
            {
                // Without a queue client, the simulator path is taken.
                enviarRespostaPOSSimulador(mensagem);
            }
        }
        private async Task sendSessionMessagesAsync(Microsoft.Azure.ServiceBus.Message messageSB, string mensagem)
        {
            pos.GerarLog($"Enviando SessionId: {messageSB.SessionId}, Mensagem: {mensagem}", numeroTerminal);

            // Logging happens before the send, so a logged message may not have reached the queue
            // if SendAsync fails.
            await queueClientRespostaPOS.SendAsync(messageSB); //<-- Envia no service bus
        }
        private void enviarRespostaPOSSimulador(string mensagem)
        {
            string arquivoResposta = "dadosautomacao.json";

            Util.GerarLog(TiposLog.Warning, mensagem, TiposLogComunicacao.REST);

            // File.WriteAllText overwrites the file, so the simulator only ever sees the latest
            // reply.
            File.WriteAllText(Path.Combine(ControladorPOSDTEF.DiretorioTrocaArquivosSimulador, arquivoResposta), mensagem);
        }
    }
}
