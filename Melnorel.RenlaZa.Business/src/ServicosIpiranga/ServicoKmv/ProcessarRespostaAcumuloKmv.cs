/*
 * Interprets the HTTP reply to a point-accrual post and writes the outcome onto the IppKmvAcumulo
 * object given to the constructor. ProcessarRespostaKmv picks a handler by status. Success copies
 * the balances and clears the error code, and 422 copies the service's error details. Anything
 * else, including a null reply, stores the raw body and asks the operator whether to retry. The
 * answer is left in RetentarEnviarAcumuloKmv for the caller to read after the call, and the class
 * runs no database command of its own.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Business.ServicosIpiranga.ServicoKmv.Utils;
using System.Net.Http;
using Melnorel.RenlaZa.Data.Kmv_Json_Classes.Acumulo;
using Melnorel.RenlaZa.Business.ServicosIpiranga.ServicoKmv.Interfaces;

namespace Melnorel.RenlaZa.Business.ServicosIpiranga.ServicoKmv
{
    public class ProcessarRespostaAcumuloKmv : IProcessarRespostaKmv
    {
        /// <summary>
        /// Every handler writes its result into this object; none of them returns a value.
        /// </summary>
        private IppKmvAcumulo _dadosKmvAcumulo;

        /// <summary>
        /// Boolean que indica se deve retentar postar o acúmulo kmv
        /// </summary>
        public bool RetentarEnviarAcumuloKmv { get; set; } = false;

        /// <summary>
        /// Carregar dados acumulo kmv
        /// </summary>
        /// <param name="dadosKmvAcumulo">Dados acumulo kmv</param>
        public ProcessarRespostaAcumuloKmv(IppKmvAcumulo dadosKmvAcumulo)
        {
            _dadosKmvAcumulo = dadosKmvAcumulo;
        }

        /// <summary>
        /// Tratar resposta de acordo com o http status
        /// </summary>
        /// <param name="response">Resposta da postagem</param>
        public void ProcessarRespostaKmv(HttpResponseMessage response)
        {
            // A null reply goes to the service-error handler, which skips the record update
            // because there is no body or status to store, but still asks the operator about a
            // retry.
            if (response == null) { ProcessarErrosServicoAcumuloIpiranga(response); return; }

            // GetHashCode of an HttpStatusCode value is its numeric code, e.g. 422, which is then
            // cast to the project's StatusCode enum; any code not named in a case falls to
            // default.
            switch ((StatusCode)response.StatusCode.GetHashCode())
            {
                case StatusCode.Ok:
                case StatusCode.Accepted:
                    ProcessarRetornoAcumulo(response);
                    break;
                // 422 is the only status whose body is parsed as a structured rejection, and a
                // rejection never prompts for a retry.
                case StatusCode.UnprocessableEntity:
                    ProcessarRetornoErrosAcumuloEncontrados(response);
                    break;
                case StatusCode.NotFound:
                case StatusCode.BadRequest:
                case StatusCode.Unauthorized:
                case StatusCode.InternalServerError:
                default:
                    ProcessarErrosServicoAcumuloIpiranga(response);
                    break;
            }
        }

        /// <summary>
        /// Processar dados de retorno do acúmulo
        /// </summary>
        /// <param name="response">Resposta do acúmulo</param>
        private void ProcessarRetornoAcumulo(HttpResponseMessage response)
        {
            // Unlike the 422 handler, this has no try, so an exception while reading or parsing
            // the body reaches the caller with the record untouched.
            var msgRetorno = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            RetornoAcumuloKmv dadosRetorno = Util.ToObjectFromJson<RetornoAcumuloKmv>(msgRetorno);
            _dadosKmvAcumulo.Msgkmv = dadosRetorno.MsgKmv;
            _dadosKmvAcumulo.SaldoKmv = dadosRetorno.SaldoKm;
            _dadosKmvAcumulo.SaldoReais = dadosRetorno.SaldoReais;
            _dadosKmvAcumulo.ValorAcumulado = dadosRetorno.ValorAcumulado;
            // Cleared so that an error code stored by an earlier failed attempt on the same record
            // does not survive a success.
            _dadosKmvAcumulo.CodErro = null;
            _dadosKmvAcumulo.StatusProcessamento = StatusProcessamento.Processado;
            Util.GerarLog(TiposLog.KMV, "Acúmulo realizado com sucesso. ", false);
            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Acúmulo realizado com sucesso.", TiposMensagem.Informacao);
        }

        /// <summary>
        /// Processar erros no retorno do acúmulo Kmv
        /// </summary>
        /// <param name="response">Resposta do acúmulo</param>
        private void ProcessarRetornoErrosAcumuloEncontrados(HttpResponseMessage response)
        {
            try
            {
                var msgRetorno = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                RetornoAcumuloErro dadosRetorno = Util.ToObjectFromJson<RetornoAcumuloErro>(msgRetorno);

                _dadosKmvAcumulo.Msgkmv = dadosRetorno.Details.MsgKmv;
                _dadosKmvAcumulo.SaldoKmv = dadosRetorno.Details.SaldoKm;
                _dadosKmvAcumulo.SaldoReais = dadosRetorno.Details.SaldoReais;
                _dadosKmvAcumulo.ValorAcumulado = dadosRetorno.Details.ValorAcumulado;
                _dadosKmvAcumulo.CodErro = dadosRetorno.Details.CodigoErro;
                _dadosKmvAcumulo.StatusProcessamento = StatusProcessamento.ProcessadoErro;

                Util.GerarLog(TiposLog.KMV, "Acúmulo de KMV rejeitado pela Ipiranga: " +
                    " Mensagem: " + dadosRetorno.Details.MsgKmv, false);

                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Acúmulo de KMV rejeitado pela Ipiranga.", TiposMensagem.Atencao);
            }
            catch (System.Exception ex)
            {
                Util.GerarLog(TiposLog.KMV, "Erro ao tentar validar retorno acúmulo: " + Util.GetExceptionDetails(ex) + "\r\nStackTrace: " + (ex.StackTrace ?? "NULO"), false);
                AtualizarDadosIppKmvAcumulo(Util.GetExceptionDetails(ex), response.StatusCode.ToString());
                // Passing null skips a second read of the body and only asks the operator about a retry.
                ProcessarErrosServicoAcumuloIpiranga(null);
            }
        }

        /// <summary>
        /// Processar erros acessando o serviço da Ipiranga
        /// </summary>
        private void ProcessarErrosServicoAcumuloIpiranga(HttpResponseMessage response)
        {

            if (response != null)
            {
                // Msgkmv gets the raw body, not a parsed message, and CodErro gets the status
                // name, e.g. "InternalServerError" for 500 or "NotFound" for 404.
                var msgErro = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                Util.GerarLog(TiposLog.KMV, "Erro ao tentar enviar acúmulo KMV: " + msgErro, false);
                AtualizarDadosIppKmvAcumulo(msgErro, response.StatusCode.ToString());
            }

            // Also reached for null replies; true means the operator chose to try again, false
            // that the accrual is dropped.
            RetentarEnviarAcumuloKmv = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Não foi possível enviar o acúmulo de KMV para Ipiranga\r\n\r\n Deseja tentar novamente? \r\nCaso escolha 'Não', o acúmulo do KMV não será realizado.", TiposMensagem.Atencao);
        }

        /// <summary>
        /// Metodo para atualizar os atributos de acumulo kmv quando ocorrer erro
        /// </summary>
        /// <param name="msgErro">Mensagem de erro</param>
        /// <param name="codigoErro">Código do erro</param>
        private void AtualizarDadosIppKmvAcumulo(string msgErro, string codigoErro)
        {
            _dadosKmvAcumulo.StatusProcessamento = StatusProcessamento.ProcessadoErro;
            _dadosKmvAcumulo.Msgkmv = msgErro;
            _dadosKmvAcumulo.CodErro = codigoErro;
        }
    }
}
