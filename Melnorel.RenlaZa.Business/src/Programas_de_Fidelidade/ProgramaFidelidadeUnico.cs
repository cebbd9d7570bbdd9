/*
 * Connects the point of sale to a loyalty service on the local machine over HTTP, using a bearer
 * token that is fetched once and reused from CacheDados until its expiry passes. A sale goes
 * through three calls in order. ConsultarCampanha posts the sale and stores the returned NSU in
 * CacheDados. ProcessarOperacao then posts the credit or redemption, linked to that NSU.
 * ConfirmarOperacao confirms or cancels by the same NSU. Every call catches its own exceptions and
 * logs them under Fidelidade_Unico_Online, returning whatever response object it holds. The
 * IProgramaFidelidade members return fixed results and make no network calls.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Data.Unico_Classes;
using System;
using System.Collections.Generic;

namespace Melnorel.RenlaZa.Business.Programas_de_Fidelidade
{
    public class ProgramaFidelidadeUnico : IProgramaFidelidade
    {
        /// <summary>
        /// Returned by ObterTipoProgramaFidelidade; nothing in this class reassigns it.
        /// </summary>
        ProgramasFidelidade tipoProgramaFidelidade = ProgramasFidelidade.Unico;

        private const string URL_OBTER_TOKEN = "http://localhost:2009/token";
        private const string URL_CONSULTA_CLIENTE = "http://localhost:2009/api/fidelidade/ConsultaCliente?";
        private const string URL_CONSULTA_CAMPANHA = "http://localhost:2009/api/Fidelidade/ConsultaCampanha";
        private const string URL_PROCESSA_OPERACAO = "http://localhost:2009/api/Fidelidade/ProcessaOperacao";
        private const string URL_CONFIRMA_OPERACAO = "http://localhost:2009/api/fidelidade/ConfirmaOperacao?";

        /// <summary>
        /// Returns the cached token, so several calls in a row share one token. A new one is
        /// requested only when the local time is past the stored expiry. If that request fails, the
        /// old or empty cached value is returned unchanged.
        /// </summary>
        public static string ObterTokenFidelidadeUnico()
        {
            if (DateTime.Now > CacheDados.DataExpiracaoTokenUnico)
                obterToken();

            return CacheDados.TokenFidelidadeUnico;
        }

        /// <summary>
        /// Reads user and password from the generic profile settings and posts them to the token
        /// URL. The response's expiry time and access token are written to the shared cache
        /// together, only when the post succeeds.
        /// </summary>
        private static void obterToken()
        {
            ObtencaoToken obtencao_Token = new ObtencaoToken();
            obtencao_Token.nomeUsuario = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UsuarioFidelidadeUnico);
            obtencao_Token.senhaUsuario = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.SenhaFidelidadeUnico);
            try
            {
                // Passes null where the other calls pass the token, since no token exists yet at
                // this point.
                ObtencaoTokenResponse ObtencaoTokenResponse = HttpRequest.Post<ObtencaoTokenResponse>(URL_OBTER_TOKEN, obtencao_Token, TiposLog.Fidelidade_Unico_Online, null, null);

                CacheDados.DataExpiracaoTokenUnico = ObtencaoTokenResponse.ExpiresDateTime;
                CacheDados.TokenFidelidadeUnico = ObtencaoTokenResponse.access_token;
            }
            catch (Exception ex)
            {
                // Failures are only logged, so callers go on to use the previous cached token.
                Util.GerarLog(TiposLog.Fidelidade_Unico_Online, "Programa Fidelidade Unico - Erro ao obter token : " + Util.GetExceptionDetails(ex));
            }
        }

        #region Interface

        public ResultadoMetodo ValidarConfiguracao()
        {
            return new ResultadoMetodo(true);
        }

        /// <summary>
        /// Iniciar is the only interface member here that reports false; the others report true or
        /// return empty objects.
        /// </summary>
        public ResultadoMetodo Iniciar()
        {
            return new ResultadoMetodo(false);
        }

        public ResultadoMetodo AnalisarPermissaoPontuacao(Data.Venda venda, bool inicioVenda)
        {
            return new ResultadoMetodo(true);
        }

        public PontuacaoProgramaFidelidade ExecutarOperacoesInicioVenda(string cpfCnpj_jaInformado)
        {
            return new PontuacaoProgramaFidelidade();
        }

        public PontuacaoProgramaFidelidade ExecutarOperacoesFimVenda(Data.Venda venda, List<ItemVenda> itensPassiveisPontuacao, PontuacaoProgramaFidelidade dadosPontuacaoEmAndamento)
        {
            return new PontuacaoProgramaFidelidade();
        }

        public ResultadoMetodo EnviarPontuacao(ref PontuacaoProgramaFidelidade dadosPontuacao)
        {
            return new ResultadoMetodo(true);
        }

        public ResultadoMetodo EnviarEstornoPontuacao(ref PontuacaoProgramaFidelidade dadosPontuacao)
        {
            return new ResultadoMetodo(true);
        }

        public ResultadoMetodo EnviarPontuacaoEmLote(RetornoSelecaoPeriodo periodo, int numeroPDV)
        {
            return new ResultadoMetodo(true);
        }

        public ResultadoMetodo EnviarPontuacaoEmLote(Data.Caixa caixa)
        {
            return new ResultadoMetodo(true);
        }

        public ResultadoMetodo ExecutarEnvioPeriodicoPontuacaoEmBackground(int numeroPDV)
        {
            return new ResultadoMetodo(true);
        }

        public ProgramasFidelidade ObterTipoProgramaFidelidade()
        {
            return tipoProgramaFidelidade;
        }

        public string ObterNomeFantasia()
        {
            return "";
        }

        /// <summary>
        /// Adds no lines to the printed fiscal receipt.
        /// </summary>
        public List<string> ObterTextoImpressaoCupomFiscal(PontuacaoProgramaFidelidade pontuacao)
        {
            var retorno = new List<string>();

            return retorno;
        }

        #endregion

        #region Métodos Públicos


        /// <summary>
        /// Queries the customer by CPF/CNPJ and store code in the query string. If the request
        /// throws, the caller gets the freshly constructed, unfilled response object instead of
        /// null.
        /// </summary>
        public static ConsultaClienteResponse ConsultarCliente(Data.Cliente cliente)
        {
            ConsultaCliente payLoadConsultaCliente = new ConsultaCliente();
            ConsultaClienteResponse consultaClienteResponse = new ConsultaClienteResponse();

            string payLoad = string.Format("documentoFidelidade={0}&codigoLoja={1}", cliente.NumeroCPFCNPJ, LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CodigoCliente_FidelidadeUnico));

            string url = URL_CONSULTA_CLIENTE + payLoad;

            // Obtained outside the try; obterToken handles its own errors, so this call does not
            // throw for token failures.
            string token = ObterTokenFidelidadeUnico();
            try
            {
                consultaClienteResponse = HttpRequest.Get<ConsultaClienteResponse>(url, TiposLog.Fidelidade_Unico_Online, true, token, null);
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Fidelidade_Unico_Online, "Programa Fidelidade Unico - Erro ao consultar cliente : " + Util.GetExceptionDetails(ex));
            }

            return consultaClienteResponse;
        }

        /// <summary>
        /// Builds the campaign query from the sale and its items. The response's NSU is kept in
        /// CacheDados for the later process and confirm calls. Returns null without any request
        /// when there is no customer or the customer Id is 0.
        /// </summary>
        public static ConsultaCampanhaResponse ConsultarCampanha(Data.Venda venda)
        {
            if (venda.Cliente == null || venda.Cliente.Id == 0)
                return null;

            ConsultaCampanha consultaCampanha = new ConsultaCampanha();
            consultaCampanha.Itens = new List<ConsultaCampanhaItem>();
            ConsultaCampanhaResponse consultaCampanhaResponse = new ConsultaCampanhaResponse();

            string token = ObterTokenFidelidadeUnico();

            double valorBruto = 0;
            double valorAcrescimos = 0;
            double valorDescontos = 0;

            foreach (ItemVenda item in venda.Itens)
            {
                // Rounds the running gross to two decimals after each item. For example, 3 × 2.50
                // gives 7.50, then adding 2 × 1.99 gives 11.48.
                valorBruto = Math.Round(valorBruto + (item.PrecoUnitario * item.Quantidade), 2);

                if (item.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto)
                    valorDescontos = Math.Round(valorDescontos + item.ValorDescontoAcrescimo, 2);
                else if (item.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo)
                    valorAcrescimos = Math.Round(valorAcrescimos + item.ValorDescontoAcrescimo, 2);
            }

            consultaCampanha.DocumentoFidelidade = venda.Cliente.NumeroCPFCNPJ;
            consultaCampanha.CodigoLoja = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CodigoCliente_FidelidadeUnico);
            consultaCampanha.CodigoTerminal = Environment.MachineName;
            consultaCampanha.DataHora = DateTime.Now;
            // Counts item lines, not units: one line with quantity 5 adds 1.
            consultaCampanha.QtdeTotal = venda.Itens.Count;
            consultaCampanha.ValorBruto = valorBruto;
            consultaCampanha.ValorDescontos = valorDescontos;
            consultaCampanha.ValorAcrescimos = valorAcrescimos;
            // The net value comes from the sale's own total, not from the sums computed above.
            consultaCampanha.ValorLiquido = venda.ValorTotalLiquido;
            // Here the associated transaction is the sale Id; in ProcessarOperacao the same field
            // carries the campaign NSU instead.
            consultaCampanha.TransacaoAssociada = Convert.ToString(venda.Id);

            foreach (ItemVenda item in venda.Itens)
            {
                ConsultaCampanhaItem consultaCampanhaItem = new ConsultaCampanhaItem();
                consultaCampanhaItem.Item = Convert.ToString(item.Id);
                consultaCampanhaItem.Qtde = item.Quantidade;
                consultaCampanhaItem.PrecoUnitario = item.PrecoUnitario;
                // Each item's ValorDescontoAcrescimo is sent as its discount whatever its
                // TipoDescontoAcrescimo.
                consultaCampanhaItem.Desconto = item.ValorDescontoAcrescimo;
                consultaCampanhaItem.ValorLiquido = item.ValorTotal;;

                consultaCampanha.Itens.Add(consultaCampanhaItem);
            }

            try
            {
                CacheDados.NSUOperacaoUnico = null;
                consultaCampanhaResponse = HttpRequest.Post<ConsultaCampanhaResponse>(URL_CONSULTA_CAMPANHA, consultaCampanha, TiposLog.Fidelidade_Unico_Online, token, null);

                // Stored only after a successful post. If the post throws, or returns null so that
                // reading Nsu throws, the cached NSU stays cleared.
                CacheDados.NSUOperacaoUnico = consultaCampanhaResponse.Nsu;
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Fidelidade_Unico_Online, "Programa Fidelidade Unico - Erro ao consultar campanha : " + Util.GetExceptionDetails(ex));
            }

            return consultaCampanhaResponse;
        }

        /// <summary>
        /// Posts a credit or redemption for the sale and returns the service response, or the empty
        /// response object if the request throws. It relies on ConsultarCampanha having run first
        /// for this sale, because the NSU it sends comes from the cache. Unlike ConsultarCampanha,
        /// it only rejects a null customer; an Id of 0 still goes through.
        /// </summary>
        public static ProcessaOperacaoResponse ProcessarOperacao(Data.Venda venda, TipoOperacaoUnico tipoOperacao, double valorResgate = 0)
        {
            if (venda.Cliente == null)
                return null;

            ProcessaOperacao processaOperacao = new ProcessaOperacao();
            processaOperacao.Itens = new List<ProcessaOperacaoItem>();
            ProcessaOperacaoResponse processaOperacaoResponse = new ProcessaOperacaoResponse();

            string token = ObterTokenFidelidadeUnico();

            double valorBruto = 0;
            double valorAcrescimos = 0;
            double valorDescontos = 0;

            foreach (ItemVenda item in venda.Itens)
            {
                valorBruto = Math.Round(valorBruto + (item.PrecoUnitario * item.Quantidade), 2);

                if (item.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto)
                    valorDescontos = Math.Round(valorDescontos + item.ValorDescontoAcrescimo, 2);
                else if (item.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo)
                    valorAcrescimos = Math.Round(valorAcrescimos + item.ValorDescontoAcrescimo, 2);
            }

            processaOperacao.DocumentoFidelidade = venda.Cliente.NumeroCPFCNPJ;
            processaOperacao.CodigoLoja = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CodigoCliente_FidelidadeUnico);
            processaOperacao.CodigoTerminal = Environment.MachineName;
            processaOperacao.DataHora = DateTime.Now;
            processaOperacao.DataVenda = venda.DataMovimentoECF;
            processaOperacao.QtdeTotal = venda.Itens.Count;
            processaOperacao.ValorBruto = valorBruto;
            processaOperacao.ValorDescontos = valorDescontos;
            processaOperacao.ValorAcrescimos = valorAcrescimos;
            processaOperacao.ValorLiquido = venda.ValorTotalLiquido;

            // Only one value is filled, depending on the operation type. CreditoPorVenda credits
            // the full net sale total. ResgateCampanha redeems valorResgate, which defaults to 0.
            // Any other type sets neither value.
            if (tipoOperacao == TipoOperacaoUnico.CreditoPorVenda)
                processaOperacao.ValorCreditoFidelidade = venda.ValorTotalLiquido;
            else if (tipoOperacao == TipoOperacaoUnico.ResgateCampanha)
                processaOperacao.ValorResgateFidelidade = valorResgate;

            // Links this operation to the NSU returned by the latest campaign query in this
            // process.
            processaOperacao.TransacaoAssociada = CacheDados.NSUOperacaoUnico;
            // DocumentoFiscal must be set on the sale. This dereference runs before the try, so a
            // null here reaches the caller as an exception instead of being logged.
            processaOperacao.NumeroOperacao = Convert.ToString(venda.DocumentoFiscal.NumeroIdentificacaoDocumento);

            foreach (ItemVenda item in venda.Itens)
            {
                ProcessaOperacaoItem processaOperacaoItem = new ProcessaOperacaoItem();
                processaOperacaoItem.Item = Convert.ToString(item.Id);
                processaOperacaoItem.Qtde = item.Quantidade;
                processaOperacaoItem.PrecoUnitario = item.PrecoUnitario;
                processaOperacaoItem.Desconto = item.ValorDescontoAcrescimo;
                processaOperacaoItem.ValorLiquido = item.ValorTotal;;

                processaOperacao.Itens.Add(processaOperacaoItem);
            }

            try
            {
                processaOperacaoResponse = HttpRequest.Post<ProcessaOperacaoResponse>(URL_PROCESSA_OPERACAO, processaOperacao, TiposLog.Fidelidade_Unico_Online, token, null);             
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Fidelidade_Unico_Online, "Programa Fidelidade Unico - Erro ao processar operação : " + Util.GetExceptionDetails(ex));
            }

            return processaOperacaoResponse;
        }

        /// <summary>
        /// Confirms or cancels the operation identified by the cached NSU, so it acts on whichever
        /// campaign query ran last. The store code, NSU and flag go in the query string.
        /// </summary>
        public static ConfirmaOperacaoResponse ConfirmarOperacao(bool confirmar)
        {
            ConfirmaOperacao payLoadconfirmaOperacao = new ConfirmaOperacao();
            ConfirmaOperacaoResponse confirmaOperacaoResponse = new ConfirmaOperacaoResponse();

            // string.Format writes the bool as "True" or "False".
            string payLoad = string.Format("codigoLoja={0}&nsu={1}&confirma={2}",
                                            LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CodigoCliente_FidelidadeUnico),
                                            CacheDados.NSUOperacaoUnico,
                                            confirmar);

            string url = URL_CONFIRMA_OPERACAO + payLoad;

            string token = ObterTokenFidelidadeUnico();
            try
            {
                // As with the customer query, a failure leaves the unfilled response object as the
                // result.
                confirmaOperacaoResponse = HttpRequest.Get<ConfirmaOperacaoResponse>(url, TiposLog.Fidelidade_Unico_Online, true, token, null);
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Fidelidade_Unico_Online, "Programa Fidelidade Unico - Erro ao confirmar operacao : " + Util.GetExceptionDetails(ex));
            }

            return confirmaOperacaoResponse;
        }
        #endregion
    }
}
