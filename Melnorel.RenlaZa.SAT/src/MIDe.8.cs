using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.SAT
{
    internal partial class MIDe : ISAT
    {
        #region Métodos privados

        /// <summary>
        /// Metodo para gerar o Json final da venda MIDe
        /// </summary>
        /// <param name="jsonDadosVenda">Json montado dos dados da venda</param>
        /// <param name="pagamentosCartao">Detalhes dos pagamentos em cartão de crédito e/ou débito para ser enviados para a integradora para emissão das cupons</param>
        /// <returns>Json final montado com os dados da venda e com os pagamentos em cartão</returns>
        private object gerarJsonFinalizarVenda(dynamic jsonDadosVenda, IList<DetalhePagamentoCartao> pagamentosCartao)
        {
            IList<dynamic> listTefTransacao = new List<dynamic>();
            IList<dynamic> listTefMSitef = new List<dynamic>();
            IList<dynamic> listMIDe = new List<dynamic>();


            foreach (DetalhePagamentoCartao pagamento in pagamentosCartao)
            {
                if (pagamento.TipoTEF == TiposTEF.TEF)
                {
                    // A TEF payment with a positive MFE queue id only sends its reference, while
                    // one without a queue id sends its full card data under TEFMSitef. Each
                    // payment goes into exactly one of the three lists, and empty lists are still
                    // sent.
                    if (Util.ToInt32(pagamento.IDFilaSefazMFE) > 0)
                    {
                        listTefTransacao.Add(new
                        {
                            IdReferenciaClient = pagamento.IDReferenciaClientMIDe2
                        });
                    }
                    else
                    {
                        listTefMSitef.Add(new
                        {
                            IdReferenciaClient = pagamento.IDReferenciaClientMIDe2,
                            NSUHost = pagamento.NSUHost,
                            Autorizacao = pagamento.CodigoAutorizacao,
                            TipoBandeiraMFE = pagamento.TipoBandeiraMFE,
                            CnpjRedeAdquirente = pagamento.NomeRede
                        });
                    }
                }
                else
                {
                    // Direct card payments use IDReferenciaClientMIDe, while TEF payments use
                    // IDReferenciaClientMIDe2. Numbers are sent as strings, the value with two
                    // decimals (e.g. 12.5 as "12.50"), and only the digits of the expiry date are
                    // kept.
                    listMIDe.Add(new
                    {
                        IdReferenciaClient = pagamento.IDReferenciaClientMIDe,
                        Autorizacao = pagamento.CodigoAutorizacao,
                        BinCartao = pagamento.BinCartao.ToString(),
                        EmissorCartao = pagamento.NomePortadorCartao,
                        ValidadeCartao = Util.ObterApenasNumeros(pagamento.ValidadeCartao),
                        CnpjRedeAdquirente = (!Util.IsNullOrTrimEmpty(pagamento.NomeRede)) ? pagamento.NomeRede : pagamento.CNPJRedeAdquirente,
                        QtdParcelas = pagamento.NumeroParcelas.ToString(),
                        NSUHost = pagamento.NSUHost,
                        ValorPagamento = pagamento.Pagamento.Valor.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                        TipoBandeiraMFE = pagamento.TipoBandeiraMFE,
                        UltimosQuatroDigitosCartao = pagamento.UltimosQuatroDigitosCartao.ToString()
                    });
                }
            }

            return new
            {
                TefTransacoes = listTefTransacao,
                PagamentoCartoes = listMIDe,
                TEFMSitef = listTefMSitef,
                DadosVenda = jsonDadosVenda
            };
        }
        #endregion

        #region Métodos publicos

        /// <summary>
        /// Método para obter os dados do TEF pelo Integrador
        /// </summary>
        /// <param name="chaveAcessoCFe">Chave de acesso da venda efetuada no MFE para obter os dados do TEF pago na venda</param>
        /// <returns>Retorna os retornos do integrador fiscal da venda</returns>
        public ResultadoMetodo ObterRespostaFiscalVendaMFE(string chaveAcessoCFe)
        {
            ResultadoMetodo resultado = new ResultadoMetodo(false);
            IList<RetornoIntegradorFiscal> listRetornoIntegradorFiscal = new List<RetornoIntegradorFiscal>();

            try
            {
                // Non-digit characters are removed from the access key before it goes into the
                // query string, so a formatted key reaches the integrator as digits only. The body
                // is null because the key travels only in the URL.
                var jsonRetorno = HttpRequest.Post<dynamic>(urlMIDeClient + "Integrador/GetRetornoConciliacaoByChaveNota?chaveAcesso=" + Util.ObterApenasNumeros(chaveAcessoCFe), null, TiposLog.LogPOST);
                // A filled cStat means the integrator answered with a status instead of the
                // reconciliation list. That status is returned in Resultado, its xMotivo text goes
                // in Mensagem, and Sucesso stays false.
                if (jsonRetorno.cStat == null)
                {
                    if (jsonRetorno.RetornoIntegradorList != null && jsonRetorno.RetornoIntegradorList.Count > 0)
                    {
                        foreach (var retorno in jsonRetorno.RetornoIntegradorList)
                        {
                            listRetornoIntegradorFiscal.Add(new RetornoIntegradorFiscal()
                            {
                                IDReferenciaClientMIDe = retorno.IdReferenciaClient,
                                IDPagamentoSefaz = retorno.IdPagamento,
                                IDFilaSefaz = retorno.IdFila,
                                IDRespostaFiscal = retorno.Retorno
                            });
                        }

                        resultado.Sucesso = true;
                        resultado.Resultado = listRetornoIntegradorFiscal;
                    }
                    else
                    {
                        resultado.Sucesso = false;
                    }
                }
                else
                {
                    resultado.Resultado = jsonRetorno.cStat;
                    resultado.Mensagem = jsonRetorno.xMotivo;
                }
            }
            catch (Exception ex)
            {
                // A failure in the request or in reading the dynamic reply never propagates. The
                // caller gets Sucesso false with the handled message.
                resultado.Mensagem = tratarExcecao(ex);
            }

            return resultado;
        }

        /// <summary>
        /// Método para consultar um Protocolo emitido na SEFAZ
        /// </summary>
        /// <param name="cnpj">CNPJ da empresa Emitente da NFCe</param>
        /// <param name="protocolo">Número do protocolo da NFCe a ser consultada</param>
        /// <returns>Retorna um objeto dinamico com o retorno da consulta</returns>
        public dynamic ConsultarProtocolo(string cnpj, string protocolo)
        {
            // The CNPJ comes from the cached company data, not from the cnpj parameter. Ambiente
            // is always true here.
            dynamic jsonEnvioConsulta = new
            {
                CNPJ = Util.ObterApenasNumeros(CacheDados.CNPJEmpresa),
                Ambiente = true,
                Protocolo = protocolo
            };

            // No try/catch is used, so errors from the request propagate to the caller, and the
            // reply is returned as is.
            dynamic jsonRetorno = HttpRequest.Post<dynamic>(urlMIDeClient + "NFCe/Consulta", jsonEnvioConsulta, TiposLog.LogPOST);
            return jsonRetorno;
        }
        #endregion
    }
}
