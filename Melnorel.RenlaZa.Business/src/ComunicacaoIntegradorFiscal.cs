/*
 * Sends card and electronic transfer payments to the fiscal integrator through MIDeClient, and
 * later attaches each sale's fiscal response to its stored card payment details.
 * EnviarPagamentoMFE builds the request, asking the cashier for a terminal when the payment is by
 * card. It then sends the request, waits for the cashier to confirm the payment at the terminal,
 * polls the terminal status and returns a filled DetalhePagamentoCartao in
 * ResultadoMetodo.Resultado. TratarRespostaFiscalVendaMFE is meant to be called repeatedly: it
 * limits itself with a static timestamp, takes one pending card detail for this terminal and
 * either marks it "0" or asks for the sale's fiscal response. PreencherRespostaFiscalMFE matches
 * the returned responses to the sale's card details. adiarNovaTentativaObterRespostaFiscal then
 * moves the details that are still empty ten minutes ahead, or gives them up with "0" once the
 * sale is more than fifteen days old.
 */
using Melnorel.RenlaZa.Data;
using static Melnorel.RenlaZa.Data.CacheDados;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.MID;
using NHibernate.Criterion;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// The only state this class keeps itself is the throttle timestamp; everything else comes from
    /// Sistema's session, company and terminal data.
    /// </summary>
    public static class ComunicacaoIntegradorFiscal
    {
        /// <summary>
        /// Consultar Integrador Fiscal MFE
        /// </summary>
        public static ResultadoMetodo ConsultarIntegradorFiscalMFE()
        {
            ResultadoMetodo resultado = MIDeClient.ConsultarIntegradorFiscal();

            return resultado;
        }

        /// <summary>
        /// Enviar Pagamento para Integrador Fiscal MFE
        /// </summary>
        public static ResultadoMetodo EnviarPagamentoMFE(Data.Venda venda, ref double valorPgto, ClassesFormaPagamento classeFormaPagamento)
        {
            // Starts as a success, and each cancelled or failed step below sets Sucesso to false;
            // later steps check Sucesso before running, so the message of the first failure is the
            // one returned. valorPgto is passed by ref because a confirmed card payment overwrites
            // it with the amount reported by the terminal.
            ResultadoMetodo resultado = new ResultadoMetodo(true);

            // Holds an anonymous object that MIDeClient.EnviarPagamento receives as object; the
            // development-mode prompt below reads its SerialPos back through reflection, so that
            // property name must stay as it is.
            Object dadosPagamento = null;

            // Stays null unless the cashier picks a terminal; the card branch reads its Descricao
            // when prompting.
            MaquinaCartao maquina = null;

            // Cartão
            if (classeFormaPagamento == ClassesFormaPagamento.CartaoPOS)
            {
                // Only active terminals whose GerenciadorTEFId is null or 0 are offered to the
                // cashier.
                List<MaquinaCartao> maquinas = Sistema.Sessao.QueryOver<MaquinaCartao>().Where(x => (x.GerenciadorTEFId == null || x.GerenciadorTEFId == 0) && x.Ativo == true).List().ToList();

                if (!Util.IsNullOrEmpty(maquinas))
                {
                    // Each column's Propriedade names the MaquinaCartao property shown in that
                    // column of the selection grid.
                    List<ColunaGridSelecao> colunasPOS = new List<ColunaGridSelecao>();
                    colunasPOS.Add(new ColunaGridSelecao() { Propriedade = "Descricao", Descricao = "Descrição", LarguraMinima = 50, TipoCampo = TiposCampoPesquisa.String });
                    colunasPOS.Add(new ColunaGridSelecao() { Propriedade = "SerialPOS", Descricao = "Serial POS", LarguraMinima = 40, TipoCampo = TiposCampoPesquisa.String });
                    colunasPOS.Add(new ColunaGridSelecao() { Propriedade = "CodigoEstabelecimento", Descricao = "Cód. Estabelecimento", LarguraMinima = 60, TipoCampo = TiposCampoPesquisa.String });

                    // Blocks until the cashier chooses; any result other than OK is treated as a
                    // cancellation.
                    RetornoComunicacaoUsuario dadosImpressora = ComunicacaoUsuario.ApresentarGridSelecao("POS", colunasPOS, maquinas, "Informe em qual POS o pagamento será realizado");

                    if (dadosImpressora.Resultado == TiposRetornoComunicacaoUsuario.OK)
                    {
                        // Conteudo is the selected row, cast back to MaquinaCartao.
                        maquina = dadosImpressora.Conteudo as MaquinaCartao;

                        // Logs the chosen terminal and its card network, writing "null" when no
                        // network is linked.
                        Util.GerarLog(TiposLog.TratarIntegradorFiscal, string.Format("EnviarPagamentoMFE - MaquinaCartao: id={0}, rede={1}, descricaoRede={2}", maquina.Id, maquina.RedeAdministradoraCartao != null ? maquina.RedeAdministradoraCartao.Id.ToString() : "null", maquina.RedeAdministradoraCartao != null ? maquina.RedeAdministradoraCartao.Descricao : "null"));

                        // The request key comes from the company CNPJ plus the terminal's network
                        // description, so all payments through one network share the same key.
                        // HabilitarMultiplosPagamentos is true when this payment covers only part
                        // of the sale, e.g. 40.00 of a 100.00 net total. In development mode a
                        // random serial and a fixed CNPJ are sent.
                        dadosPagamento = new
                        {
                            ChaveRequisicao = gerarChaveRequisicaoPorAdquirenteMFE(maquina.RedeAdministradoraCartao != null ? maquina.RedeAdministradoraCartao.Descricao : ""),
                            Estabelecimento = maquina.CodigoEstabelecimento,
                            SerialPos = Sistema.ModoDesenvolvimento ? new Random().Next(1, 999999).ToString() : maquina.SerialPOS,
                            Cnpj = Sistema.ModoDesenvolvimento ? "14200166000166" : Util.ObterApenasNumeros(Sistema.Empresa.CNPJ).PadLeft(14, '0'),
                            IcmsBase = obterBaseCalculoICMSProporcionalValorPagamento(venda, valorPgto),
                            ValorTotalVenda = valorPgto,
                            HabilitarMultiplosPagamentos = valorPgto < venda.ValorTotalLiquido,
                            HabilitarControleAntiFraude = false,
                            CodigoMoeda = "BRL",
                            EmitirCupomNFCE = false,
                            OrigemPagamento = string.Format("Posto Facil - PDV {0:00}", venda.Caixa.NumeroPDV)
                        };

                        Util.GerarLog(TiposLog.TratarIntegradorFiscal, "EnviarPagamentoMFE - 2");
                    }
                    else
                    {
                        // The cashier closed the terminal grid, so nothing is sent to the
                        // integrator.
                        resultado.Sucesso = false;
                        resultado.Mensagem = "Operação cancelada.";
                    }
                }
                else
                {
                    // No active terminal without a TEF manager exists, so the payment cannot go
                    // through a terminal.
                    resultado.Sucesso = false;
                    resultado.Mensagem = "Nenhuma máquina POS válida.";
                }
            }

            // TEF
            else
            {
                // The transfer path chooses no terminal: the key is built from the CNPJ with an
                // empty network, and fixed establishment and serial values mark the request as
                // TEF. All other fields match the card request.
                dadosPagamento = new
                {
                    ChaveRequisicao = gerarChaveRequisicaoPorAdquirenteMFE(""),
                    Estabelecimento = "0",
                    SerialPos = "TEF",
                    Cnpj = Sistema.ModoDesenvolvimento ? "14200166000166" : Util.ObterApenasNumeros(Sistema.Empresa.CNPJ).PadLeft(14, '0'),
                    IcmsBase = obterBaseCalculoICMSProporcionalValorPagamento(venda, valorPgto),
                    ValorTotalVenda = valorPgto,
                    HabilitarMultiplosPagamentos = valorPgto < venda.ValorTotalLiquido,
                    HabilitarControleAntiFraude = false,
                    CodigoMoeda = "BRL",
                    EmitirCupomNFCE = false,
                    OrigemPagamento = string.Format("Posto Facil - PDV {0:00}", venda.Caixa.NumeroPDV)
                };
            }

            Util.GerarLog(TiposLog.TratarIntegradorFiscal, "EnviarPagamentoMFE - 3");

            // The payment is sent only when the terminal choice succeeded, or always for TEF.
            if (resultado.Sucesso)
            {
                // This becomes true only when the cashier confirms the terminal payment and, after
                // polling, the integrator reports SucessoVFPe; when it is false, the card data
                // must be typed in by hand.
                bool pagamentoConfirmadoPidoPorComandoVoz = false;

                ResultadoMetodo resultadoPagamento = MIDeClient.EnviarPagamento(dadosPagamento);

                if (resultadoPagamento.Sucesso)
                {
                    // The send returns only IDs. For TEF the method ends with these IDs in the
                    // result, and no card data is collected.
                    RetornoIntegradorFiscal retornoIntegrador = resultadoPagamento.Resultado as RetornoIntegradorFiscal;

                    DetalhePagamentoCartao dadosCartao = new DetalhePagamentoCartao();
                    // Card payments are marked MFE; every other class of payment is marked
                    // TEFDiscado.
                    dadosCartao.TipoTEF = classeFormaPagamento == ClassesFormaPagamento.CartaoPOS ? TiposTEF.MFE : TiposTEF.TEFDiscado;
                    dadosCartao.IDPagamentoSefazMFE = retornoIntegrador.IDPagamentoSefaz;
                    dadosCartao.IDReferenciaClientMIDe = retornoIntegrador.IDReferenciaClientMIDe;
                    resultado.Resultado = dadosCartao;

                    if (classeFormaPagamento == ClassesFormaPagamento.CartaoPOS)
                    {
                        bool statusPOS;

                        // The cashier is asked to finish the payment at the terminal. Pressing
                        // Cancel leads to a second question about giving up: answering no repeats
                        // the first prompt, and answering yes leaves the loop with the flag false,
                        // which cancels the operation.
                        do
                        {
                            statusPOS = true;

                            // In development mode the prompt shows the random serial read from the
                            // request object, instead of the terminal description.
                            pagamentoConfirmadoPidoPorComandoVoz = ComunicacaoUsuario.ApresentarMensagemOKCancelar(string.Format("Realize o pagamento no POS '{0}'.", Sistema.ModoDesenvolvimento ? dadosPagamento.GetType().GetProperty("SerialPos").GetValue(dadosPagamento) : maquina.Descricao), TiposMensagem.Pergunta);

                            if (!pagamentoConfirmadoPidoPorComandoVoz)
                            {
                                statusPOS = ComunicacaoUsuario.ApresentarMensagemOKCancelar("Deseja desistir do pagamento?", TiposMensagem.PerguntaSimNao);
                            }
                        } while (!statusPOS);

                        if (pagamentoConfirmadoPidoPorComandoVoz)
                        {
                            ResultadoMetodo resultadoVerificarStatus = new ResultadoMetodo(false);

                            // The status is checked at most twice. If the first check fails or
                            // comes back without SucessoVFPe, a status message is shown and the
                            // thread waits before the second check. The result of the second check
                            // is kept whatever it is.
                            int tentativas = 1;
                            // Vamos tentar duas vezes buscar últimos dados de pagamento na POS
                            do
                            {
                                // The client reference ID is converted with Util.ToInt32 before
                                // the status is asked for.
                                resultadoVerificarStatus = MIDeClient.VerificarStatusValidador(Util.ToInt32(dadosCartao.IDReferenciaClientMIDe));

                                if ((tentativas < 2) && (!resultadoVerificarStatus.Sucesso || (resultadoVerificarStatus.Sucesso && !(resultadoVerificarStatus.Resultado as RetornoIntegradorFiscal).SucessoVFPe)))
                                {
                                    // Falhou a primeira tentativa, aguardar 3 segundos
                                    ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando dados do pagamento");
                                    // Blocks the calling thread for 3 seconds so the terminal can
                                    // finish reporting.
                                    Thread.Sleep(3000);
                                }
                                else
                                {
                                    break;
                                }

                                tentativas++;
                            } while (tentativas <= 2);

                            // A successful status replaces retornoIntegrador, so the card fields
                            // below come from the terminal's reading. A failed status becomes the
                            // method's result, together with its message.
                            if (resultadoVerificarStatus.Sucesso)
                            {
                                retornoIntegrador = resultadoVerificarStatus.Resultado as RetornoIntegradorFiscal;
                                retornoIntegrador.IDReferenciaClientMIDe = retornoIntegrador.IDReferenciaClientMIDe;
                                // SucessoVFPe tells whether the terminal data came back; when it
                                // is false, the data is typed in by hand below.
                                pagamentoConfirmadoPidoPorComandoVoz = retornoIntegrador.SucessoVFPe;

                                // A terminal amount above what the PDV asked for aborts the
                                // payment. An equal or smaller amount is accepted and written back
                                // to valorPgto, e.g. 80.00 asked and 50.00 paid returns 50.00 to
                                // the caller.
                                if (pagamentoConfirmadoPidoPorComandoVoz && (retornoIntegrador.ValorPagamento > valorPgto))
                                {
                                    resultado.Sucesso = false;
                                    resultado.Mensagem = "Operação cancelada.\r\n\r\nValor do pagamento efetuado no POS é maior que o valor informado no PDV.\r\n\r\nRefaça a operação.";
                                }
                            }
                            else
                            {
                                resultado = resultadoVerificarStatus;
                            }

                            if (resultado.Sucesso)
                            {
                                // CASO OS DADOS DE RETORNO DO CARTÃO NÃO TENHAM VINDO NA CONFIRMAÇÃO,
                                // REALIZAREMOS A INFORMAÇÃO NA "MÃO" PELO USUÁRIO.
                                if (!pagamentoConfirmadoPidoPorComandoVoz)
                                {
                                    // Asks the cashier to type the card details, offering every
                                    // stored card brand and network. The amount is taken as the
                                    // value asked in the PDV, since the terminal reported no
                                    // amount.
                                    RetornoComunicacaoUsuario retornoComunicacao = ComunicacaoUsuario.SolicitarDadosCartaoPOS(DAO.RecuperarLista<BandeiraCartao>(), DAO.RecuperarLista<RedeAdministradoraCartao>());

                                    if (retornoComunicacao.Resultado == TiposRetornoComunicacaoUsuario.OK)
                                    {
                                        DetalhePagamentoCartao fp = retornoComunicacao.Conteudo as DetalhePagamentoCartao;

                                        retornoIntegrador.CodigoAutorizacao = fp.CodigoAutorizacao;
                                        retornoIntegrador.CodigoPagamento = fp.NSUHost;
                                        retornoIntegrador.TipoBandeira = fp.TipoBandeiraMFE;
                                        retornoIntegrador.InstituicaoFinanceira = fp.NomeRede;
                                        retornoIntegrador.ValorPagamento = valorPgto;
                                    }
                                    else
                                    {
                                        resultado.Sucesso = false;
                                        resultado.Mensagem = "Operação cancelada.";
                                    }
                                }

                                // Copies the confirmed or typed data into dadosCartao. The NSU and
                                // the holder name go through Util.SubstringEx with 20 and 40, and
                                // the card digits and expiry keep only their digits.
                                if (resultado.Sucesso)
                                {
                                    // os dados do cartão foram informados, continuar normalmente.
                                    dadosCartao.IDFilaSefazMFE = retornoIntegrador.IDFilaSefaz;
                                    dadosCartao.IDReferenciaClientMIDe2 = retornoIntegrador.IDReferenciaClientMIDe; // o mesmo já existe em IDReferenciaClientMIDe;
                                    dadosCartao.CodigoAutorizacao = retornoIntegrador.CodigoAutorizacao;
                                    dadosCartao.TipoBandeiraMFE = retornoIntegrador.TipoBandeira;
                                    dadosCartao.NomeRede = retornoIntegrador.InstituicaoFinanceira;
                                    dadosCartao.NSUHost = Util.SubstringEx(retornoIntegrador.CodigoPagamento, 20);
                                    dadosCartao.BinCartao = retornoIntegrador.BinCartao;
                                    dadosCartao.NomePortadorCartao = Util.SubstringEx(retornoIntegrador.PortadorCartao, 40);
                                    dadosCartao.NumeroParcelas = retornoIntegrador.Parcelas;
                                    dadosCartao.UltimosQuatroDigitosCartao = Util.ObterApenasNumeros(retornoIntegrador.UltimosQuatroDigitosCartao);
                                    dadosCartao.ValidadeCartao = Util.ObterApenasNumeros(retornoIntegrador.DataExpiracaoCartao);

                                    // Only the last four digits are kept, e.g. a digit string of
                                    // ten characters ending in 5678 becomes "5678"; a six-digit
                                    // expiry likewise keeps its last four digits.
                                    if (dadosCartao.UltimosQuatroDigitosCartao.Length > 4) dadosCartao.UltimosQuatroDigitosCartao = dadosCartao.UltimosQuatroDigitosCartao.Substring(dadosCartao.UltimosQuatroDigitosCartao.Length - 4, 4);
                                    if (dadosCartao.ValidadeCartao.Length > 4) dadosCartao.ValidadeCartao = dadosCartao.ValidadeCartao.Substring(dadosCartao.ValidadeCartao.Length - 4, 4);

                                    // Reports the amount actually charged back to the caller
                                    // through the ref parameter.
                                    valorPgto = retornoIntegrador.ValorPagamento;

                                    resultado.Resultado = dadosCartao;
                                }
                            }
                        }
                        else 
                        { 
                            resultado.Sucesso = false;
                            resultado.Mensagem = "Operação cancelada.";
                        }
                    }
                }
                else
                {
                    // A failed send is returned unchanged, together with its message.
                    resultado = resultadoPagamento;
                }
            }

            Util.GerarLog(TiposLog.TratarIntegradorFiscal, "EnviarPagamentoMFE - 4");

            return resultado;
        }

        /// <summary>
        /// Gerar a chave pela CNPJ + Adquirente no MD5 e depois converter para o formato Guid.
        /// </summary>
        private static string gerarChaveRequisicaoPorAdquirenteMFE(string adquirente)
        {
            // The CNPJ is reduced to digits and padded to 14, so the key does not depend on how
            // the CNPJ is formatted.
            string cnpj = Util.ObterApenasNumeros(Sistema.Empresa.CNPJ).PadLeft(14, '0');

            // Chave única por cnpj + adquirente.
            string chaveReferencia = cnpj + adquirente;

            // Converter para MD5
            string chaveMD5 = Util.MD5(chaveReferencia);

            // Coverter o MD5 para UUID
            string chaveUUID = new Guid(chaveMD5).ToString().ToUpper();

            // The same CNPJ and network always give the same key; for TEF, the empty network gives
            // one fixed key per company. The Guid constructor accepts the MD5 text only if it is
            // in a GUID format such as 32 hex digits, and the result is upper-cased.
            return chaveUUID;
        }

        /// <summary>
        /// Obter a base de cálculo do ICMS, somando o valor total dos itens vendidos com tributação que compõe a base.
        /// </summary>
        private static double obterBaseCalculoICMSProporcionalValorPagamento(Data.Venda venda, double valorPgto)
        {
            double resultado = 0;

            double valorTotalBaseCalculoICMS = 0;

            bool considerarItem = false;

            // The base is the sum of ValorTotal over the sold items taxed T00, T40, T41, T50 or
            // T51, so every payment of the sale gets the same base. For example, a sold 30.00 item
            // under T00, a sold 20.00 item under another type and a cancelled 10.00 item give a
            // base of 30.00.
            foreach (ItemVenda i in venda.Itens)
            {
                considerarItem = i.Situacao == SituacoesItemVenda.Vendido;

                if (considerarItem)
                {
                    considerarItem = i.TipoTributacao == TiposTributacaoItemVenda.T00 || i.TipoTributacao == TiposTributacaoItemVenda.T40 || i.TipoTributacao == TiposTributacaoItemVenda.T41 || i.TipoTributacao == TiposTributacaoItemVenda.T50 || i.TipoTributacao == TiposTributacaoItemVenda.T51;
                }

                if (!considerarItem) continue;

                valorTotalBaseCalculoICMS += i.ValorTotal;
            }

            resultado = valorTotalBaseCalculoICMS;

            return resultado;
        }

        /// <summary>
        /// Tratar Resposta Fiscal Venda MFE
        /// </summary>
        public static void TratarRespostaFiscalVendaMFE()
        {
            Util.GerarLog(TiposLog.TratarIntegradorFiscal, "Tratar Resposta Fiscal Venda MFE - Início");

            // Bloquear uma nova execução dentro do período definido.
            double tempoExecucao = DateTime.Now.Subtract(dataHoraUltimaExecucaoTratamentosRespostaFiscalVendaMFE).TotalMinutes;

            // Returns when the previous run started less than 2 minutes ago. The first call,
            // measured from MinValue, and a negative gap after the clock moved back both pass.
            if ((tempoExecucao > 0) && (tempoExecucao < 2)) return;

            // The timestamp is set before the work, so a run that fails still counts toward the
            // 2-minute block. The query then takes at most one detail: one from this terminal that
            // is due for retry, has a Sefaz payment ID and has no fiscal response, choosing the
            // earliest retry time.
            dataHoraUltimaExecucaoTratamentosRespostaFiscalVendaMFE = DateTime.Now;

            // Recuperar registros de detalhe de pagamento com cartão pendente de consulta na Sefaz
            IList<DetalhePagamentoCartao> detalheCartaoSemRespostaFiscal = Sistema.Sessao.QueryOver<DetalhePagamentoCartao>().Where(d => 
                                   d.NumeroTerminal == Sistema.NumeroTerminal &&
                                   d.DataHoraProximaTentativaConciliacaoMFE < DateTime.Now &&
                                   d.IDPagamentoSefazMFE != null &&
                                   d.IDPagamentoSefazMFE != "" &&
                                  (d.RespostaFiscalMFE == null || d.RespostaFiscalMFE == "")).OrderBy(d => d.DataHoraProximaTentativaConciliacaoMFE).Asc.Take(1).List();            

            if (Util.IsNullOrEmpty(detalheCartaoSemRespostaFiscal))
            {
                Util.GerarLog(TiposLog.TratarIntegradorFiscal, "Tratar Resposta Fiscal Venda MFE - Nenhum DetalhePgtoCartao encontrado");
            }
            else
            {
                Util.GerarLog(TiposLog.TratarIntegradorFiscal, "Tratar Resposta Fiscal Venda MFE - DetalhePgtoCartao Id: " + detalheCartaoSemRespostaFiscal.FirstOrDefault().Id);

                // Recuperar as vendas sem resposta fiscal
                IList<Data.Venda> listaVendasSemRespostaFiscal = detalheCartaoSemRespostaFiscal.Select(d => d.Pagamento.Venda).Distinct().ToList();
                
                // With Take(1) the sale list holds a single sale, and this list collects the
                // details to save for it.
                List<object> listaDetalheCartaoAtualizar = new List<object>();

                foreach (Data.Venda vendaSemRespostaFiscal in listaVendasSemRespostaFiscal)
                {
                    // Marking "0" makes RespostaFiscalMFE non-empty, so the query above never
                    // selects these details again.
                    if (vendaSemRespostaFiscal.Situacao != SituacoesVenda.Finalizada && vendaSemRespostaFiscal.Situacao != SituacoesVenda.Faturada)
                    { 
                        // Docs MFE dizem que para venda cancelada, ao enviar o pagamento a setefa retorna [XML inválido]
                        // Então não pedir a consulta fiscal e colocar para nunca mais pedir, somente esperar a conciliação automática com o Hub
                        // https://sefaz-ap.atlassian.net/wiki/spaces/MFE/pages/1505628/eFFiscal#eFFiscal-Ciclodepagamento

                        foreach (DetalhePagamentoCartao detalhe in detalheCartaoSemRespostaFiscal)
                        {
                            detalhe.RespostaFiscalMFE = "0";
                            listaDetalheCartaoAtualizar.Add(detalhe);
                        }

                        DAO.SalvarListaObjetos(listaDetalheCartaoAtualizar);
                    }
                    else
                    {
                        // Finalized or invoiced sales ask the integrator for their fiscal
                        // response, looked up by the fiscal document's access key.
                        obterRespostaFiscalVendaMFE(vendaSemRespostaFiscal);
                    }
                }
            }
        }

        // Para controle da chamada do método directo pelo tratamento.
        private static DateTime dataHoraUltimaExecucaoTratamentosRespostaFiscalVendaMFE = DateTime.MinValue;

        /// <summary>
        /// Consultar Resposta Fiscal de venda do Integrador Fiscal MFE.
        /// </summary>
        private static void obterRespostaFiscalVendaMFE(Data.Venda venda)
        {
            // Reads only the access key, looking up the sale's fiscal document as a CFeSAT with
            // the same Id; SingleOrDefault gives null when no such row exists.
            string chaveAcessoNotaFiscalSAT = Sistema.Sessao.QueryOver<CFeSAT>().Where(c => c.Id == venda.DocumentoFiscal.Id).Select(c => c.ChaveAcessoVenda).SingleOrDefault<string>();

            ResultadoMetodo resultado = MIDeClient.ObterRespostaFiscalVendaMFE(Util.ObterApenasNumeros(chaveAcessoNotaFiscalSAT));

            // A failed query only reschedules. On success the responses are matched first, and the
            // sale is then rescheduled as well.
            if (resultado.Sucesso) PreencherRespostaFiscalMFE(venda, resultado.Resultado as IList<RetornoIntegradorFiscal>);
            else adiarNovaTentativaObterRespostaFiscal(venda);
        }

        /// <summary>
        /// Realiza o preenchimento da RespostaFiscalMFE do Detalhe de Pagamento da Venda.
        /// </summary>
        public static void PreencherRespostaFiscalMFE(Data.Venda venda, IList<RetornoIntegradorFiscal> listaRetornoIntegrador)
        {
            // With the fiscal integrator off, nothing is matched, saved or rescheduled.
            if (!Sistema.IntegradorFiscalAtivo) return;

            List<object> detalhesCartaoAtualizar = new List<object>();

            // A null or empty list skips the matching but still reaches the rescheduling at the
            // end.
            if (!Util.IsNullOrEmpty(listaRetornoIntegrador))
            {
                foreach (RetornoIntegradorFiscal retornoIntegrador in listaRetornoIntegrador)
                {
                    DetalhePagamentoCartao detalheCartaoPagamento = null;

                    // 1Ə. Buscar o detalhe do cartão com pelo mesmo ID de pagamento sefaz
                    detalheCartaoPagamento = venda.Pagamentos.Where(p => p.DetalhePgtoCartao != null && p.DetalhePgtoCartao.IDPagamentoSefazMFE == retornoIntegrador.IDPagamentoSefaz).Select(p => p.DetalhePgtoCartao).FirstOrDefault();

                    // 2Ə. Buscar o detalhe do cartão com pelo mesmo ID de referência do client MIDe
                    if (detalheCartaoPagamento == null) detalheCartaoPagamento = venda.Pagamentos.Where(p => p.DetalhePgtoCartao != null && 
                                                                                                    (p.DetalhePgtoCartao.IDReferenciaClientMIDe == retornoIntegrador.IDReferenciaClientMIDe ||
                                                                                                     p.DetalhePgtoCartao.IDReferenciaClientMIDe2 == retornoIntegrador.IDReferenciaClientMIDe)).Select(p => p.DetalhePgtoCartao).FirstOrDefault();

                    // 3Ə. Se não encontrar com IDReferênciaClientMIDe (gerado por nós) e caso só tenha 1 pagamento usar o mesmo
                    if (detalheCartaoPagamento == null)
                    {
                        // This fallback applies only when the sale has exactly one card detail and
                        // exactly one response came back. With two card payments or two responses,
                        // the detail stays unmatched and is only logged.
                        if (venda.Pagamentos.Count(p => p.DetalhePgtoCartao != null) == 1 && listaRetornoIntegrador.Count == 1) detalheCartaoPagamento = venda.Pagamentos.Where(p => p.DetalhePgtoCartao != null).Select(p => p.DetalhePgtoCartao).SingleOrDefault();
                    }

                    if (detalheCartaoPagamento == null)
                    {
                        // Referência de Erro
                        Util.GerarLog(TiposLog.Erro, string.Format("Não encontrou DetalhePagamentoCartao com IdReferenciaClient={0}, na venda id={1}.", retornoIntegrador.IDReferenciaClientMIDe, venda.Id));
                    }
                    else
                    {
                        // The Sefaz payment ID is overwritten with the response's ID, which
                        // matters when the match came from the second or third step.
                        detalheCartaoPagamento.IDPagamentoSefazMFE = retornoIntegrador.IDPagamentoSefaz;
                        // Once this is non-empty, the detail leaves the pending query and is
                        // skipped by the rescheduling.
                        detalheCartaoPagamento.RespostaFiscalMFE = retornoIntegrador.IDRespostaFiscal;
                        // Útil em caso de venda direta em contigência SEFAZ, que eu já grava o IDFilaPagamentoSefaz que eu usarei no CCe.
                        if (Util.ToInt32(detalheCartaoPagamento.IDFilaSefazMFE) == 0) detalheCartaoPagamento.IDFilaSefazMFE = retornoIntegrador.IDFilaSefaz;

                        detalhesCartaoAtualizar.Add(detalheCartaoPagamento);
                    }
                }

                if (!Util.IsNullOrEmpty(detalhesCartaoAtualizar))
                {
                    DAO.SalvarListaObjetos(detalhesCartaoAtualizar);
                }
            }

            // Runs after the save, so details that were just filled are skipped by their non-empty
            // response.
            adiarNovaTentativaObterRespostaFiscal(venda);
        }

        /// <summary>
        /// For each card detail of the sale still without a fiscal response: if more than 15 days
        /// have passed since DataHoraInicioOperacaoCPU, it is set to "0" and drops out of the
        /// pending query; otherwise its next try is set 10 minutes from now. For example, a sale
        /// started 16 days ago is given up, while one started 2 days ago is retried after 10
        /// minutes, also subject to the 2-minute throttle.
        /// </summary>
        private static void adiarNovaTentativaObterRespostaFiscal(Data.Venda venda)
        {
            List<object> detalhesCartaoAtualizar = new List<object>();

            foreach (Data.Pagamento pagamento in venda.Pagamentos)
            {
                if (pagamento.DetalhePgtoCartao == null) continue;

                if (!Util.IsNullOrTrimEmpty(pagamento.DetalhePgtoCartao.RespostaFiscalMFE)) continue;

                // Após 15 dias da venda, desistir de ficar tentando a conciliação desse pagamento.
                if (DateTime.Now.Subtract(venda.DataHoraInicioOperacaoCPU).TotalDays > 15)
                    pagamento.DetalhePgtoCartao.RespostaFiscalMFE = "0"; // Docs MFE dizem para preencher "0" caso não tenha vínculo de conciliação por XML inválido https://sefaz-ap.atlassian.net/wiki/spaces/MFE/pages/1505628/eFFiscal#eFFiscal-Ciclodepagamento
                else
                    pagamento.DetalhePgtoCartao.DataHoraProximaTentativaConciliacaoMFE = DateTime.Now.AddMinutes(10); // Daqui 10 minutos fazer uma nova tentativa.
                
                detalhesCartaoAtualizar.Add(pagamento.DetalhePgtoCartao);
            }

            if (!Util.IsNullOrEmpty(detalhesCartaoAtualizar))
            {
                // Details are saved only when at least one card detail was still pending.
                DAO.SalvarListaObjetos(detalhesCartaoAtualizar);
            }
        }
    }
}
