/*
 * Interprets the HTTP reply to a point-redemption post and writes the outcome onto the
 * IppKmvResgate header and its items given to the constructor. ProcessarRespostaKmv routes by
 * status. Success and 422 both parse a product list and match each stored item to a returned
 * product by NsuOrigem. Other statuses, or a null reply, mark every item with the raw body and the
 * status name. Two flags tell the caller what to do next: RetentarEnviarResgateKmv holds the
 * operator's retry answer, and SolicitarSenhaNovamente turns true when the service reports an
 * invalid password.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Kmv_Json_Classes;
using Melnorel.RenlaZa.Data.Kmv_Json_Classes.Resgate;
using Melnorel.RenlaZa.Business.ServicosIpiranga.ServicoKmv.Utils;
using System.Net.Http;
using Melnorel.RenlaZa.Business.ServicosIpiranga.ServicoKmv.Interfaces;

namespace Melnorel.RenlaZa.Business.ServicosIpiranga.ServicoKmv
{
    public class ProcessarRespostaResgateKmv : IProcessarRespostaKmv
    {
        private IppKmvResgate _dadosKmvResgate;

        /// <summary>
        /// Boolean que indica se deve retentar postar o resgate kmv
        /// </summary>
        public bool RetentarEnviarResgateKmv { get; set; } = false;

        /// <summary>
        /// Boolean que indica se deve solicitar a senha de resgate kmv novamente
        /// </summary>
        public bool SolicitarSenhaNovamente { get; set; } = false;

        /// <summary>
        /// Dados kmv resgate
        /// </summary>
        /// <param name="dadosKmvResgate">Dados kmv resgate</param>
        public ProcessarRespostaResgateKmv(IppKmvResgate dadosKmvResgate)
        {
            _dadosKmvResgate = dadosKmvResgate;
        }

        /// <summary>
        /// Tratar resposta de acordo com o http status
        /// </summary>
        /// <param name="response">Resposta da postagem</param>
        public void ProcessarRespostaKmv(HttpResponseMessage response)
        {
            // A null reply goes to the service-error handler, which then only asks about a retry
            // because there is no body or status to store.
            if (response == null) { ProcessarErrosServicoResgateIpiranga(response); return; }

            // The numeric status, e.g. 200, is cast to the project's StatusCode enum, and any code
            // without a case falls to default.
            switch ((StatusCode)response.StatusCode.GetHashCode())
            {
                case StatusCode.Ok:
                case StatusCode.Accepted:
                    ProcessarRetornoProdutosResgatados(response);
                    break;
                // 422 means the service rejected the redemption but still sent per-product
                // details, including the invalid-password case.
                case StatusCode.UnprocessableEntity:
                    ProcessarRetornoErrosEncontrados(response);
                    break;
                case StatusCode.BadRequest:
                case StatusCode.Unauthorized:
                case StatusCode.NotFound:
                case StatusCode.InternalServerError:
                default:
                    ProcessarErrosServicoResgateIpiranga(response);
                    break;
            }
        }

        /// <summary>
        /// Processar dados do retorno do resgate KMV
        /// </summary>
        /// <param name="response">Resposta do resgate</param>
        private void ProcessarRetornoProdutosResgatados(HttpResponseMessage response)
        {
            // This has no try, so a read or parse exception reaches the caller with nothing
            // updated.
            var msgRetorno = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            var dadosRetorno = Util.ToObjectFromJson<RetornoResgateKmv>(msgRetorno);
            // The header is marked Processado even when some products came back with an error
            // code; each item's own status is set inside the call.
            AtualizarDadosIppKmvResgate(dadosRetorno, StatusProcessamento.Processado);

            if (dadosRetorno.TodosProdutosResgatados)
            {
                Util.GerarLog(TiposLog.KMV, "Todos produtos resgatados com sucesso. ", false);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Resgate realizado com sucesso.", TiposMensagem.Informacao);
            }
            else
            {
                // In the partial case, the count includes only products whose CodigoErro is null.
                // E.g. three returned products with one error code give "Resgatado 2 de 3". The
                // total is the number of returned products, not of stored items.
                var qtdTotal = dadosRetorno.ProdutosKmv.Count;
                var qtdResgatados = 0;

                foreach (ProdutosKmv itens in dadosRetorno.ProdutosKmv)
                {
                    if (itens.CodigoErro == null)
                        ++qtdResgatados;
                }

                Util.GerarLog(TiposLog.KMV, "Somente alguns produtos foram resgatados, resgatado " + string.Format("{0} de {1} produtos, dados retorno Ipiranga {2}", qtdResgatados, qtdTotal, msgRetorno), false);
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Resgate KMV realizado com sucesso.\r\n" + string.Format("Resgatado {0} de {1} produtos participantes do programa KM de Vantagens.", qtdResgatados, qtdTotal), TiposMensagem.Informacao);
            }
        }

        /// <summary>
        /// Atualizar atributos do resgate kmv
        /// </summary>
        /// <param name="dadosRetorno">Dados recebidos no retorno do resgate</param>
        /// <param name="status">Status do processamento</param>
        private void AtualizarDadosIppKmvResgate(RetornoResgateKmv dadosRetorno, string status)
        {
            // Both the success and 422 paths use this overload, and the header status is whatever
            // the caller passes.
            _dadosKmvResgate.StatusProcessamento = status;

            foreach (IppKmvResgateItens item in _dadosKmvResgate.Itens)
            {
                // List.Find returns the first product with the same NsuOrigem; a stored item with
                // no match is skipped and keeps its earlier values.
                ProdutosKmv itemRetorno = dadosRetorno.ProdutosKmv.Find(p => p.NsuOrigem == item.NsuOrigem);

                if (itemRetorno == null)
                    continue;

                // A null or empty error code counts as success for the item.
                if (Util.IsNullOrEmpty(itemRetorno.CodigoErro))
                    item.StatusResgate = StatusProcessamento.Processado;
                else
                    item.StatusResgate = StatusProcessamento.ProcessadoErro;

                item.MsgKmv = itemRetorno.MsgKmv;
                item.CodigoErro = itemRetorno.CodigoErro;
                item.SaldoKmv = itemRetorno.SaldoKmv;
                item.SaldoReais = itemRetorno.SaldoReais;
                item.ValorResgatado = itemRetorno.ValorResgatado;
            }
        }

        /// <summary>
        /// Processar erros no retorno do resgate Kmv
        /// </summary>
        /// <param name="response">Resposta do resgate</param>
        private void ProcessarRetornoErrosEncontrados(HttpResponseMessage response)
        {
            try
            {
                var msgRetorno = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                RetornoResgateErro dadosRetorno = Util.ToObjectFromJson<RetornoResgateErro>(msgRetorno);

                // The header goes to ProcessadoErro, but each matched item still gets Processado
                // or ProcessadoErro from its own error code.
                AtualizarDadosIppKmvResgate(dadosRetorno.Details, StatusProcessamento.ProcessadoErro);

                // The loop stops at the first invalid_password product. Earlier products are
                // already logged and later ones are not. The generic rejection message is skipped
                // so the caller can ask for the password again.
                foreach (ProdutosKmv itens in dadosRetorno.Details.ProdutosKmv)
                {
                    if (itens.CodigoErro == "invalid_password")
                    {
                        Util.GerarLog(TiposLog.KMV, "Senha para resgate inválida.", false);
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Senha inválida.", TiposMensagem.Atencao);
                        // This class only ever sets this flag to true; a later successful reply on
                        // the same instance does not reset it.
                        SolicitarSenhaNovamente = true;
                        return;
                    }
                    else
                    {
                        Util.GerarLog(TiposLog.KMV, "Resgate do Item KMV rejeitado pela Ipiranga: " +
                            "NsuOrigem: " + itens.NsuOrigem + ", Mensagem: " + itens.MsgKmv, false);
                    }
                }

                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Resgate de KMV rejeitado pela Ipiranga.", TiposMensagem.Atencao);
            }
            catch (System.Exception ex)
            {
                // Any exception, e.g. a body without Details, is logged, stored on the record and
                // the items, and the operator is asked about a retry.
                Util.GerarLog(TiposLog.KMV, "Erro ao tentar validar retorno resgate: " + Util.GetExceptionDetails(ex) + "\r\nStackTrace: " + (ex.StackTrace ?? "NULO"), false);
                AtualizarDadosIppKmvResgate(Util.GetExceptionDetails(ex), response.StatusCode.ToString());
                // Passing null skips a second read of the body and only asks the operator about a retry.
                ProcessarErrosServicoResgateIpiranga(null);
            }
        }

        /// <summary>
        /// Processar erros acessando o serviço da Ipiranga
        /// </summary>
        private void ProcessarErrosServicoResgateIpiranga(HttpResponseMessage response)
        {

            if (response != null)
            {
                var msgErro = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                Util.GerarLog(TiposLog.KMV, "Erro ao tentar enviar resgate: " + msgErro, false);
                // This calls the string overload, so every item, matched or not, gets the raw body
                // as MsgKmv and the status name, e.g. "BadRequest", as CodigoErro.
                AtualizarDadosIppKmvResgate(msgErro, response.StatusCode.ToString());
            }

            // True when the operator chose to try again; on false the redemption is not made, as
            // the message tells the operator.
            RetentarEnviarResgateKmv = CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Não foi possível enviar o resgate de KMV para Ipiranga\r\n\r\n Deseja tentar novamente? \r\nCaso escolha 'Não', o resgate do KMV não será realizado.", TiposMensagem.Atencao);
        }

        /// <summary>
        /// Metodo para atualizar os atributos de resgate kmv dos itens quando ocorrer erro na postagem
        /// </summary>
        /// <param name="msgErro">Mensagem de erro no retorno da postagem</param>
        /// <param name="codigoErro">Código de erro da postagem</param>
        private void AtualizarDadosIppKmvResgate(string msgErro, string codigoErro)
        {
            _dadosKmvResgate.StatusProcessamento = StatusProcessamento.ProcessadoErro;

            foreach (IppKmvResgateItens item in _dadosKmvResgate.Itens)
            {
                item.StatusResgate = StatusProcessamento.ProcessadoErro;
                item.MsgKmv = msgErro;
                item.CodigoErro = codigoErro;
            }
        }
    }
}
