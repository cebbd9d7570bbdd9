/*
 * Builds a product catalog string for the dedicated TEF and runs DTEF card, cancellation and
 * administrative transactions through menus shown to the operator. It also runs CliSiTef
 * transactions with a parameter string assembled locally. For both DTEF and CliSiTef, the caller
 * first gets a transaction set from the matching Iniciar method and passes it to every Realizar
 * call; DTEF appends each successful transaction to that set. Successful flows can save a
 * PendenciaTEF through DAO, built from whichever PDV state is active: sale, receipt, settlement or
 * payment change. The fleet-card path reads the current sale for item discounts and driver,
 * odometer, plate and CPF data, and asks the operator for whatever is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melnorel.RenlaZa.Data;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.TEFDedicado;
using Melnorel.RenlaZa.TEFDiscado;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Classe que agrupa as regras de negócio do TEF
    /// </summary>
    public partial class TEF
    {
        #region Métodos Públicos

        /// <summary>
        /// Joins nozzles, products and services, in that order, into one text of records. Each
        /// record is four comma-separated fields ending in "&lt;#&gt;". When all three sources are
        /// empty the result is an empty string.
        /// </summary>
        public static string ObterDadosCadastroTicketCarTEFDedicado()
        {
            string retorno = string.Empty;
            List<ProdutoTicket> produtosTicket = new List<ProdutoTicket>();
            produtosTicket.AddRange(Bico.ObterBicosTicketCarTEFDedicado());
            produtosTicket.AddRange(Produto.ObterProdutosTicketCarTEFDedicado());
            produtosTicket.AddRange(Servico.ObterServicosTicketCarTEFDedicado());

            if (!produtosTicket.IsNullOrEmpty())
            {
                foreach (ProdutoTicket produtoTicket in produtosTicket)
                {
                    // The Id is a string, so PadLeft fills it with zeros to at least 8 characters.
                    // For example, "15" becomes "00000015", and a longer Id is left as it is.
                    retorno += "Id=" + produtoTicket.Id.PadLeft(8, '0');
                    // Commas in the description become spaces because a comma separates the fields
                    // of a record. After TrimStart, for example, "Oleo, 1L" becomes "Oleo  1L".
                    retorno += ",d=" + Util.RemoverAcentos(produtoTicket.Descricao).TrimStart().Replace(",", " ");
                    // CodHost is numeric and is padded to five digits, so 42 becomes "00042".
                    retorno += ",IdHost=" + produtoTicket.CodHost.ToString("00000");
                    // The price is formatted with three decimals and any comma is removed. Under a
                    // culture whose decimal separator is a comma, 12.5 gives "12,500" and then
                    // "12500". Under a culture that uses a dot, the dot stays in the output.
                    retorno += ",VU=" + produtoTicket.PrecoUnitario.ToString("0.000").Replace(",", "") + "<#>";
                }
            }

            return retorno;
        }
        /// <summary>
        /// Recupera todos os gerenciadores tef
        /// </summary>
        private static List<Data.GerenciadorTEF> recuperarGerenciadoresTEFUtilizados()
        {
            // The subquery takes the GerenciadorTEF.Id of every Cartao row with Ativo true. Only
            // managers referenced by at least one active card pass the filter below.
            DetachedCriteria subQueryGerenciadoresUtilizados = DetachedCriteria.For<Melnorel.RenlaZa.Data.Cartao>().
                                    Add(Restrictions.Eq("Ativo", true)).
                                    SetProjection(Data.Extensions.SetAlias("GerenciadorTEF.Id"));

            // Also drops managers whose numeric communication type equals
            // eTipoComunicacaoTEF.nenhum. The criteria run in the current Sistema.Sessao, and the
            // results are copied into a new List.
            return Sistema.Sessao.CreateCriteria<Data.GerenciadorTEF>().
                Add(Restrictions.Not(Restrictions.Eq("TipoComunicacaoTEFNumerico", (short)eTipoComunicacaoTEF.nenhum))).
                Add(Subqueries.PropertyIn("Id", subQueryGerenciadoresUtilizados)).List<Data.GerenciadorTEF>().ToList();
        }
        #region TEF DEDICADO

        /// <summary>
        /// Inicia e executa um conjunto de transações sequenciais DTEF
        /// </summary>
        /// <param name="identificacaoOperacao">Identificação da operação.</param>
        /// <param name="dataHoraOperacao">Data e hora da operação.</param>
        public static ConjuntoTransacoesDTEF IniciarConjuntoTransacoesDTEF(int identificacaoOperacao, DateTime dataHoraOperacao)
        {
            // The returned set is the object that RealizarTransacaoDTEF later appends each
            // successful transaction to.
            return DTEF.IniciarConjuntoTransacoes(identificacaoOperacao, dataHoraOperacao);
        }
        /// <summary>
        /// Realiza uma transação DTEF Padrão
        /// </summary>
        /// <param name="valorPgto">Valor de venda e pagamento da transação DTEF. Caso a função TEF seja diferente de "DTEF_VendaCartao" esse parametro envia "0".</param>
        /// <param name="funcao">Função TEF para realizar a Transação DTEF.</param>
        public static Boolean RealizarTransacaoDTEF(ConjuntoTransacoesDTEF conjuntoTransacoesDTEF, Double valorPgto, FuncoesTEF funcao)
        {
            TransacaoDTEF transacaoDTEF = null;

            // Passes a null sale and control number 0. As a result, choosing "Frota" in the sale
            // menu shows an alert and returns false.
            return RealizarTransacaoDTEF(conjuntoTransacoesDTEF, valorPgto, funcao, ref transacaoDTEF, null, 0);
        }

        /// <summary>
        /// Realiza uma transação DTEF Padrão passando o Número de Controle da Transação Original explicitamente
        /// </summary>
        /// <param name="valorPgto">Valor de venda e pagamento da transação DTEF. Caso a função TEF seja diferente de "DTEF_VendaCartao" esse parametro envia "0".</param>
        /// <param name="funcao">Função TEF para realizar a Transação DTEF.</param>
        public static Boolean RealizarTransacaoDTEF(ConjuntoTransacoesDTEF conjuntoTransacoesDTEF, Double valorPgto, FuncoesTEF funcao, int numeroControleTransacaoOriginal)
        {
            TransacaoDTEF transacaoDTEF = null;

            // Same as the previous overload, but the control number given here reaches the direct
            // cancellation, and a reprint queries it.
            return RealizarTransacaoDTEF(conjuntoTransacoesDTEF, valorPgto, funcao, ref transacaoDTEF, null, numeroControleTransacaoOriginal);
        }
        /// <summary>
        /// Realiza uma transação DTEF Padrão
        /// </summary>
        /// <param name="valorPgto">Valor de venda e pagamento da transação DTEF. Caso a função TEF seja diferente de "DTEF_VendaCartao" esse parametro envia "0".</param>
        /// <param name="funcao">Função TEF para realizar a Transação DTEF.</param>
        /// <param name="transacaoRealizada">Informações retornadas pelo DTEF após a realização da transação.</param>
        public static Boolean RealizarTransacaoDTEF(ConjuntoTransacoesDTEF conjuntoTransacoesDTEF, Double valorPgto, FuncoesTEF funcao, ref TransacaoDTEF transacaoRealizada, Data.Venda vendaAtual)
        {
            // Keeps the caller's sale, so the fleet-card option can be used, and defaults the
            // original control number to 0.
            return RealizarTransacaoDTEF(conjuntoTransacoesDTEF, valorPgto, funcao, ref transacaoRealizada, vendaAtual, 0);
        }
        /// <summary>
        /// Realiza uma transação DTEF Padrão
        /// </summary>
        /// <param name="valorPgto">Valor de venda e pagamento da transação DTEF. Caso a função TEF seja diferente de "DTEF_VendaCartao" esse parametro envia "0".</param>
        /// <param name="funcao">Função TEF para realizar a Transação DTEF.</param>
        /// <param name="transacaoRealizada">Informações retornadas pelo DTEF após a realização da transação.</param>
        public static Boolean RealizarTransacaoDTEF(ConjuntoTransacoesDTEF conjuntoTransacoesDTEF, Double valorPgto, FuncoesTEF funcao, ref TransacaoDTEF transacaoRealizada, Data.Venda vendaAtual, int numeroControleTransacaoOriginal)
        {
            // The out parameter is cleared first, so every false return leaves it null.
            transacaoRealizada = null;

            TransacaoDTEF transacaoUltima = null;
            // Starts as the original number. The direct cancellation reads it by ref, most other
            // options overwrite it through out parameters, and the reprint and unhandled paths
            // keep it.
            int numeroControle = numeroControleTransacaoOriginal;
            bool transacaoEfetuada = false;
            FuncoesEspecificasTEF funcaoEspecifica = FuncoesEspecificasTEF.nenhuma;
            // N means that no fleet card was chosen; it is also left out of the fleet-card menu.
            CartaoFrota cartaoFrotaSelecionado = CartaoFrota.N;

            // The amount sent to DTEF. Only the PG fleet card changes it, by adding back the item
            // discounts.
            Double vlrPago = valorPgto;
            Double vlrDescontoPorPerfil = 0;
            // Reprint and option 6 turn this off. The flag overwrites the value loaded from DTEF,
            // and when it is false no PendenciaTEF is saved.
            bool exigeConfirmacao = true;

            // Runs before every branch with CartaoFrota.N, whichever function follows.
            DTEF.DefinirRedeTransacaoDTEF(CartaoFrota.N);

            // Only the three functions tested here do anything. Any other value leaves
            // transacaoEfetuada false, so the method returns false below.
            if (funcao == FuncoesTEF.DTEF_VendaCartao)
            {
                // The ids 1 to 4 given to the options are the case labels of the switch below.
                List<ItemListaOpcoes> listaTPVCredito = new List<ItemListaOpcoes>();
                listaTPVCredito.Add(new ItemListaOpcoes((int)1, "Débito", false));
                listaTPVCredito.Add(new ItemListaOpcoes((int)2, "Crédito", false));
                listaTPVCredito.Add(new ItemListaOpcoes((int)3, "Voucher", false));
                listaTPVCredito.Add(new ItemListaOpcoes((int)4, "Frota", false));

                RetornoComunicacaoUsuario retComUsuario = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("TEF", listaTPVCredito, false, false, "Selecione um tipo de operação");

                // Any result other than OK, such as the operator cancelling, returns false before
                // anything is sent to DTEF.
                if (retComUsuario.Resultado != TiposRetornoComunicacaoUsuario.OK)
                    return false;
                else
                {
                    ItemListaOpcoes item = retComUsuario.Conteudo as ItemListaOpcoes;

                    // An id outside 1 to 4 matches no case and leaves transacaoEfetuada false.
                    switch (item.Id)
                    {
                        case 1:
                            {
                                // Debit, credit and voucher each send the unchanged valorPgto and
                                // the set's operation id, and receive the control number through
                                // out.
                                transacaoEfetuada = DTEF.RealizarTransacaoCartaoDebito(valorPgto, conjuntoTransacoesDTEF.IdentificacaoOperacao, out numeroControle);
                                break;
                            }
                        case 2:
                            {
                                transacaoEfetuada = DTEF.RealizarTransacaoCartaoCredito(valorPgto, conjuntoTransacoesDTEF.IdentificacaoOperacao, out numeroControle);
                                break;
                            }
                        case 3:
                            {
                                transacaoEfetuada = DTEF.RealizarTransacaoCartaoVoucher(valorPgto, conjuntoTransacoesDTEF.IdentificacaoOperacao, out numeroControle);
                                break;
                            }
                        case 4:
                            {
                                // The fleet card needs the sale, because the item discounts and
                                // the driver data are read from it.
                                if (vendaAtual == null)
                                {
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Pagamento com 'Cartão Frota' é permitido apenas para venda.", TiposMensagem.Alerta, "TEF");
                                    return false;
                                }

                                // Marks the transaction for the PG discount adjustment that runs
                                // after DTEF answers.
                                funcaoEspecifica = FuncoesEspecificasTEF.cartaoFrota;

                                listaTPVCredito = new List<ItemListaOpcoes>();
                                bool bRetorno = false;
                                // Builds the fleet-card menu from every value of the enum, in
                                // declaration order.
                                foreach (CartaoFrota cartaoFrota in Enum.GetValues(typeof(CartaoFrota)))
                                {
                                    bRetorno = false;

                                    // Six card types appear only when their profile value is "S",
                                    // compared without case. N is skipped by continue, which moves
                                    // on to the next enum value. Any other value, EC for instance,
                                    // always appears through default; default's position before
                                    // case N does not change which case matches.
                                    switch (cartaoFrota)
                                    {
                                        case CartaoFrota.PG:
                                            bRetorno = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.chp_TEF_Cartao_PG).ToUpper() == "S";
                                            break;
                                        case CartaoFrota.EL:
                                            bRetorno = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.chp_TEF_Cartao_EL).ToUpper() == "S";
                                            break;
                                        case CartaoFrota.VE:
                                            bRetorno = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.chp_TEF_Cartao_VE).ToUpper() == "S";
                                            break;
                                        case CartaoFrota.RE:
                                            bRetorno = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.chp_TEF_Cartao_RE).ToUpper() == "S";
                                            break;
                                        case CartaoFrota.VB:
                                            bRetorno = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.chp_TEF_Cartao_VB).ToUpper() == "S";
                                            break;
                                        case CartaoFrota.VM:
                                            bRetorno = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.chp_TEF_Cartao_VM).ToUpper() == "S";
                                            break;
                                        default:
                                            bRetorno = true;
                                            break;
                                        case CartaoFrota.N:
                                            continue;
                                    }

                                    if (bRetorno)
                                    {
                                        // The enum's integer value is stored as the item id so the
                                        // selection can be cast back to CartaoFrota.
                                        listaTPVCredito.Add(new ItemListaOpcoes((int)cartaoFrota, Util.GetDescription(cartaoFrota), false));
                                    }
                                }

                                retComUsuario = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("TEF", listaTPVCredito, false, false, "Selecione um cartão");
                                if (retComUsuario.Resultado != TiposRetornoComunicacaoUsuario.OK)
                                    return false;

                                // Casts the chosen id back to the enum value it came from.
                                cartaoFrotaSelecionado = (CartaoFrota)(retComUsuario.Conteudo as ItemListaOpcoes).Id;

                                string regrasParaTransacao = string.Empty;
                                // Returns one simulated entry per item with its share of the
                                // discount. vendaAtual is passed by ref, so the data prompts below
                                // use whatever reference this call leaves.
                                IList<ItemVendaSimulado> itensVendaRateados = Venda.RatearDescontoSubtotalEntreItensCFWin(ref vendaAtual, false);
                                string CFGMatricula = string.Empty;
                                int CFGKilometragem = 0;
                                string CFGPlaca = string.Empty;
                                string CFGCpf = string.Empty;

                                // For EC, no rules are built and no data is requested. DTEF then
                                // receives an empty rule string, an empty plate, CPF and
                                // registration, and an odometer of 0.
                                if (cartaoFrotaSelecionado != CartaoFrota.EC)
                                {
                                    // For PG, every item discount is summed and added to the
                                    // amount. For example, valorPgto 100.00 with item discounts of
                                    // 3.50 and 1.25 gives vlrDescontoPorPerfil 4.75 and sends
                                    // 104.75. Each sum is rounded to two decimals.
                                    if (cartaoFrotaSelecionado == CartaoFrota.PG)
                                    {
                                        foreach (ItemVendaSimulado item1 in itensVendaRateados)
                                        {
                                            if (item1.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto)
                                                vlrDescontoPorPerfil = Math.Round(vlrDescontoPorPerfil + item1.ValorDescontoAcrescimo, 2);
                                        }

                                        vlrPago = Math.Round(vlrPago + vlrDescontoPorPerfil, 2);
                                    }

                                    // Builds the rule string from the rated items for the chosen
                                    // card. It is built before the prompts, so operator input does
                                    // not change it.
                                    regrasParaTransacao = obterListaProdutosCartaoFrotaDTEF(itensVendaRateados, cartaoFrotaSelecionado);
                                    solicitarDadosParaCartaoFrota(cartaoFrotaSelecionado, vendaAtual, out CFGMatricula, out CFGKilometragem, out CFGPlaca, out CFGCpf);
                                }

                                // Sends vlrPago, which for PG includes the added discount, and
                                // gets the control number back through out.
                                transacaoEfetuada = DTEF.RealizarTransacaoCartaoFrota(cartaoFrotaSelecionado, vlrPago, conjuntoTransacoesDTEF.IdentificacaoOperacao, regrasParaTransacao, out numeroControle, CFGKilometragem, CFGPlaca, CFGCpf, CFGMatricula);
                                break;
                            }
                    }
                }
            }
            else if (funcao == FuncoesTEF.DTEF_Cancelamento)
            {
                // Passes numeroControle by ref, so DTEF receives the caller's original number, and
                // any value it writes back is used for the lookup below.
                transacaoEfetuada = DTEF.RealizarTransacaoCancelamentoDireto(valorPgto, conjuntoTransacoesDTEF.IdentificacaoOperacao, ref numeroControle);
            }
            else if (funcao == FuncoesTEF.DTEF_Administrativas)
            {
                // The ids 1 to 7 are the case labels of the administrative switch below.
                List<ItemListaOpcoes> listaTPVCredito = new List<ItemListaOpcoes>();
                listaTPVCredito.Add(new ItemListaOpcoes((int)1, "Cancelamento", false));
                listaTPVCredito.Add(new ItemListaOpcoes((int)2, "Reimpressão", false));
                listaTPVCredito.Add(new ItemListaOpcoes((int)3, "Consulta Saldo", false));
                listaTPVCredito.Add(new ItemListaOpcoes((int)4, "Atualização Parâmetros do Cartão", false));
                listaTPVCredito.Add(new ItemListaOpcoes((int)5, "Petrobrás Premmia", false));
                listaTPVCredito.Add(new ItemListaOpcoes((int)6, "Resgate Premio (Cielo)", false));
                listaTPVCredito.Add(new ItemListaOpcoes((int)7, "Resumo de Vendas", false));

                RetornoComunicacaoUsuario retComUsuario = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("TEF", listaTPVCredito, false, false, "Selecione um tipo de operação");

                if (retComUsuario.Resultado != TiposRetornoComunicacaoUsuario.OK)
                    return false;
                else
                {
                    ItemListaOpcoes item = retComUsuario.Conteudo as ItemListaOpcoes;

                    // Runs after an option is confirmed and before any administrative operation.
                    // File.Delete raises no error when the file is missing, but it does raise one
                    // when the folder is missing.
                    File.Delete(Path.Combine(DTEF.PastaComprovantes, "ULTIMO.PRN"));

                    switch (item.Id)
                    {
                        case 1:
                            {
                                //Cancelamento
                                transacaoEfetuada = DTEF.RealizarTransacaoCancelamento(out numeroControle);
                                break;
                            }
                        case 2:
                            {
                                //Reimpressão
                                exigeConfirmacao = false;
                                // Reprint sets no control number, so the lookup below uses the
                                // original number passed in, which is 0 from the first and third
                                // overloads.
                                transacaoEfetuada = DTEF.RealizarTransacaoReimpressaoCupom();
                                break;
                            }
                        case 3:
                            {
                                //Consulta Saldo
                                transacaoEfetuada = DTEF.RealizarTransacaoConsultaSaldo(conjuntoTransacoesDTEF.IdentificacaoOperacao, out numeroControle);
                                break;
                            }
                        case 4:
                            {
                                //Reprogramar Terminal                               
                                transacaoEfetuada = DTEF.RealizarTransacaoAtualizacaoParametrosCartao(out numeroControle);
                                break;
                            }
                        case 5:
                            {
                                //Premio Petrobrás
                                transacaoEfetuada = DTEF.RealizarFuncoesAdministrativas(0, conjuntoTransacoesDTEF.IdentificacaoOperacao, true, out numeroControle);
                                break;
                            }
                        case 6:
                            {
                                // Like reprint, this option skips the confirmation, so no
                                // PendenciaTEF is saved for it.
                                exigeConfirmacao = false;
                                transacaoEfetuada = DTEF.RealizarTransacaoResgatePremio(0, out numeroControle);
                                break;
                            }
                        case 7:
                            {
                                transacaoEfetuada = DTEF.RealizarTransacaoResumoVendas(out numeroControle);
                                break;
                            }

                    }
                }
            }

            // Called after the DTEF operation and again after the lookup, so both DTEF calls in
            // this part are followed by a reset.
            Util.ResetFloatingPoint();
            // On failure nothing is looked up, saved or added to the set.
            if (!transacaoEfetuada)
                return false;

            // Loads the data of the transaction just made through its control number. The local
            // confirmation flag then replaces the value DTEF returned.
            transacaoUltima = DTEF.ObterDadosUltimaTransacao(numeroControle);
            Util.ResetFloatingPoint();
            transacaoUltima.ExigeConfirmacao = exigeConfirmacao;

            #region Ajustes para transações específicas

            // When DTEF returns exactly the discount that was added to the PG amount, the discount
            // becomes 0. When it returns more, only the excess is kept: with 4.75 added and 6.00
            // returned, 1.25 remains. A smaller value is left unchanged.
            if (funcaoEspecifica == FuncoesEspecificasTEF.cartaoFrota && cartaoFrotaSelecionado == CartaoFrota.PG)
            {
                if (transacaoUltima.ValorDesconto == vlrDescontoPorPerfil)
                    transacaoUltima.ValorDesconto = 0;
                else if (transacaoUltima.ValorDesconto > vlrDescontoPorPerfil)
                    transacaoUltima.ValorDesconto = Math.Round(transacaoUltima.ValorDesconto - vlrDescontoPorPerfil, 2);
            }

            #endregion

            // Stays null when no confirmation is required, and that null is then stored in the
            // transaction.
            PendenciaTEF pendencia = null;
            if (transacaoUltima.ExigeConfirmacao)
            {
                // A started sale takes priority, then receipt, settlement and payment change in
                // that order. When none is active, the three flags are all false. The DTEF pending
                // record is keyed by the control number.
                if (PDV.VendaAtual.Iniciada)
                {
                    pendencia = new PendenciaTEF(numeroControle, conjuntoTransacoesDTEF.DataHoraOperacao, (int)Sistema.NumeroTerminal, PDV.VendaAtual, SistemasTEF.TEFDedicado);
                }
                else if (PDV.ReceitaAtual != null)
                {
                    pendencia = new PendenciaTEF(numeroControle, conjuntoTransacoesDTEF.DataHoraOperacao, (int)Sistema.NumeroTerminal, true, false, false, SistemasTEF.TEFDedicado);
                }
                else if (PDV.QuitacaoAtual != null)
                {
                    pendencia = new PendenciaTEF(numeroControle, conjuntoTransacoesDTEF.DataHoraOperacao, (int)Sistema.NumeroTerminal, false, true, false, SistemasTEF.TEFDedicado);
                }
                else if (PDV.TrocaFormasPgtoAtual != null)
                {
                    pendencia = new PendenciaTEF(numeroControle, conjuntoTransacoesDTEF.DataHoraOperacao, (int)Sistema.NumeroTerminal, false, false, true, SistemasTEF.TEFDedicado);
                }
                else
                {
                    pendencia = new PendenciaTEF(numeroControle, conjuntoTransacoesDTEF.DataHoraOperacao, (int)Sistema.NumeroTerminal, false, false, false, SistemasTEF.TEFDedicado);
                }

                // The DTEF NSU and the function used are copied before the record is saved, so the
                // saved record contains them.
                pendencia.NSUSistemaTEF = transacaoUltima.NSU_DTEF;
                pendencia.FuncaoEspecificaTEF = transacaoUltima.FuncaoTEFUsada;

                DAO.Salvar(pendencia);
            }

            // The control number is copied into the returned transaction after the pending record
            // is created.
            transacaoUltima.Pendencia = pendencia;
            transacaoUltima.NumeroControle = numeroControle;
            transacaoRealizada = transacaoUltima;

            // Only successful transactions reach the set; every false return above leaves it
            // unchanged.
            conjuntoTransacoesDTEF.Transacoes.Add(transacaoRealizada);

            return true;
        }



        /// <summary>
        /// vendaAtual must not be null; the only caller in this file checks for that before
        /// calling. Values that are blank in the sale become empty strings. The operator is asked
        /// only for missing or invalid values needed by the chosen card, and PG is never asked.
        /// </summary>
        private static void solicitarDadosParaCartaoFrota(CartaoFrota cartaoFrotaSelecionado, Data.Venda vendaAtual, out string matricula, out int kilometragem, out string placa, out string cpf)
        {
            matricula = Util.IsNullOrTrimEmpty(vendaAtual.Motorista) ? string.Empty : vendaAtual.Motorista;
            kilometragem = vendaAtual.Kilometragem;
            placa = Util.IsNullOrTrimEmpty(vendaAtual.PlacaVeiculo) ? string.Empty : vendaAtual.PlacaVeiculo;
            cpf = Util.IsNullOrTrimEmpty(vendaAtual.CPF_CNPJ_Consumidor) ? string.Empty : vendaAtual.CPF_CNPJ_Consumidor;

            #region Solicitar dados para o CartaoFrota (CFG)

            // The registration is treated as invalid when it is blank or contains anything other
            // than digits. Only EL, VE and RE ask for it. If the operator cancels, the pre-filled
            // value is kept, so "AB12" would still be sent.
            if (Util.IsNullOrTrimEmpty(matricula) || Util.ObterApenasNumeros(matricula) != matricula)
            {
                //Validação da matrícula do motorista
                if (cartaoFrotaSelecionado == CartaoFrota.EL ||
                    cartaoFrotaSelecionado == CartaoFrota.VE ||
                    cartaoFrotaSelecionado == CartaoFrota.RE)
                {
                    RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("Matrícula", string.Empty, false,
                        0, null, null, 0, 15, true, false, null, false);

                    if (retorno.Resultado == TiposRetornoComunicacaoUsuario.OK)
                        matricula = retorno.Conteudo as string;
                }
            }
            // The odometer is asked for only when the sale has 0, and only for EL, VE, RE, VB and
            // VM. The answer is converted with Util.ToInt32.
            if (kilometragem == 0)
            {
                if (cartaoFrotaSelecionado == CartaoFrota.EL ||
                    cartaoFrotaSelecionado == CartaoFrota.VE ||
                    cartaoFrotaSelecionado == CartaoFrota.RE ||
                    cartaoFrotaSelecionado == CartaoFrota.VB ||
                    cartaoFrotaSelecionado == CartaoFrota.VM)
                {
                    // This prompt passes 0 instead of null as its fifth argument and 10 instead of
                    // the 15 used for the registration.
                    RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("Hodômetro", string.Empty, false,
                        0, 0, null, 0, 10, true, false, null, false);

                    if (retorno.Resultado == TiposRetornoComunicacaoUsuario.OK)
                        kilometragem = Util.ToInt32(retorno.Conteudo as string);
                }
            }
            // Only EL asks for the plate, and only when the sale has none.
            if (Util.IsNullOrTrimEmpty(placa) && cartaoFrotaSelecionado == CartaoFrota.EL)
            {
                RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("Placa", string.Empty, false,
                        0, null, null, 0, 4, true, false, null, false);

                if (retorno.Resultado == TiposRetornoComunicacaoUsuario.OK)
                    placa = retorno.Conteudo as string;
            }
            // CPF is asked for when it is blank or fails Util.CPFValido, and only for VM. Anything
            // other than OK keeps the pre-filled value.
            if (Util.IsNullOrTrimEmpty(cpf) || !Util.CPFValido(cpf))
            {
                if (cartaoFrotaSelecionado == CartaoFrota.VM)
                {
                    RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("CPF", string.Empty, false,
                        0, null, null, 0, 11, true, false, null, false);
                    if (retorno.Resultado == TiposRetornoComunicacaoUsuario.OK)
                        cpf = retorno.Conteudo as string;
                }
            }
            #endregion
        }

        #endregion

        #region TEF SITEF

        /// <summary>
        /// Inicia e executa um conjunto de transações sequenciais SiTEF
        /// </summary>
        /// <param name="identificacaoOperacao">Identificação da operação.</param>
        /// <param name="dataHoraOperacao">Data e hora da operação.</param>
        public static ConjuntoTransacoesCliSiTef IniciarConjuntoTransacoesSiTef(int identificacaoOperacao, DateTime dataHoraOperacao)
        {
            // The returned set carries the operation id, the date and the pending record shared by
            // the CliSiTef calls that use it.
            return CliSiTef.IniciarConjuntoTransacoes(identificacaoOperacao, dataHoraOperacao);
        }
        /// <summary>
        /// Realiza uma transação.
        /// </summary>
        /// <param name="conjuntoTransacoesCliSiTef">Conjunto de transações utilizado.</param>
        /// <param name="valorPgto">Valor de venda e pagamento da transação. Caso a função TEF seja diferente de "Venda" esse parametro envia "0".</param>
        /// <param name="funcao">Função TEF para realizar a transação.</param>
        /// <param name="stringProdutoTicket">Delegate que identifica o método que capta a lista de codigos de produto e valores formatados no padrão TEF.</param>
        public static bool RealizarTransacaoSiTef(ConjuntoTransacoesCliSiTef conjuntoTransacoesCliSiTef, Double valorPgto, FuncoesTEF funcao, delegateProdutosTicket stringProdutoTicket)
        {
            TransacaoCliSiTef transacaoRealizada = null;

            // Passes a null sale, and discards the completed transaction.
            return RealizarTransacaoSiTef(conjuntoTransacoesCliSiTef, valorPgto, funcao, ref transacaoRealizada, null, stringProdutoTicket);
        }

        /// <summary>
        /// Unlike DTEF, completed transactions are not added to the set by this method. The pending
        /// record is created once per set and deleted again when the first transaction fails.
        /// </summary>
        public static bool RealizarTransacaoSiTef(ConjuntoTransacoesCliSiTef conjuntoTransacoesCliSiTef, Double valorPgto, FuncoesTEF funcao, ref TransacaoCliSiTef transacaoRealizada, Data.Venda vendaAtual, delegateProdutosTicket stringProdutoTicket)
        {
            transacaoRealizada = null;

            // Only the balance, cancellation and power-off functions map to a non-zero type id;
            // every other function, sales included, sends 0.
            int identificadorTipoTransacao = 0;
            if (funcao == FuncoesTEF.SiTef_SaldoVoucher)
                identificadorTipoTransacao = 110;
            else if (funcao == FuncoesTEF.SiTef_Cancelamento)
                identificadorTipoTransacao = 200;
            else if (funcao == FuncoesTEF.SiTef_AdministrativoDesligarPOS)
                identificadorTipoTransacao = 310;

            string retornoParametrizaoSiTEF = string.Empty;

            // Starts from the system's disabled-parameter text when it is not empty; otherwise it
            // starts empty.
            if (!Sistema.ParametrosDesabilitadosTefDedicado.IsNullOrEmpty())
                retornoParametrizaoSiTEF = Sistema.ParametrosDesabilitadosTefDedicado;

            List<string> regrasLocaisSiTef = new List<string>();

            bool valeHabilitado = false;
            // The older module adds a single rule. The newer one adds three rules with exp=3.
            if (utilizaTicketCarSiTef)
            {
                if (CacheDados.UtilizarModuloTicketCarSiTefAntigo)
                {
                    regrasLocaisSiTef.Add("VendaNPTC=1");
                }
                else
                {
                    regrasLocaisSiTef.Add("VendaNPTC=3");
                    regrasLocaisSiTef.Add("vu.exp=3");
                    regrasLocaisSiTef.Add("q.exp=3");
                }
            }

            if (utilizaValeCardSiTef)
            {
                // valeHabilitado only mirrors utilizaValeCardSiTef before the rule is added.
                valeHabilitado = true;
            }

            if (valeHabilitado)
            {
                regrasLocaisSiTef.Add("VendaValorDiferenteHabilitada=1");
            }

            if (Sistema.HabilitarProgramaCieloPremia)
            {
                // Added when the system-wide program flag is enabled.
                regrasLocaisSiTef.Add("TipoTratamento=4");
            }

            // The braces are appended only when there are local rules. For example, an empty base,
            // the newer module and the program flag give
            // "{VendaNPTC=3;vu.exp=3;q.exp=3;TipoTratamento=4}".
            if (regrasLocaisSiTef.Count > 0)
            {
                retornoParametrizaoSiTEF += ("{" + string.Join(";", regrasLocaisSiTef) + "}");
            }

            // Sends the current user's id and the parameter text built above. A null result
            // returns false, before any pending record is created.
            TransacaoCliSiTef transacao = CliSiTef.IniciarTransacao(conjuntoTransacoesCliSiTef, identificadorTipoTransacao, valorPgto, Sistema.UsuarioAtual.Id, retornoParametrizaoSiTEF);

            if (transacao == null)
                return false;

            // Only the first transaction of a set creates the pending record; later ones reuse it.
            // The record is keyed by the operation id rather than by a control number.
            if (conjuntoTransacoesCliSiTef.Pendencia == null)
            {
                PendenciaTEF pendencia = null;
                // The choice order is the same as for DTEF. The power-off function uses its own
                // constructor, but only when no sale, receipt, settlement or payment change is
                // active.
                if (PDV.VendaAtual.Iniciada)
                {
                    pendencia = new PendenciaTEF(conjuntoTransacoesCliSiTef.IdentificacaoOperacao, conjuntoTransacoesCliSiTef.DataHoraOperacao, (int)Sistema.NumeroTerminal, PDV.VendaAtual, SistemasTEF.SiTef);
                }
                else if (PDV.ReceitaAtual != null)
                {
                    pendencia = new PendenciaTEF(conjuntoTransacoesCliSiTef.IdentificacaoOperacao, conjuntoTransacoesCliSiTef.DataHoraOperacao, (int)Sistema.NumeroTerminal, true, false, false, SistemasTEF.SiTef);
                }
                else if (PDV.QuitacaoAtual != null)
                {
                    pendencia = new PendenciaTEF(conjuntoTransacoesCliSiTef.IdentificacaoOperacao, conjuntoTransacoesCliSiTef.DataHoraOperacao, (int)Sistema.NumeroTerminal, false, true, false, SistemasTEF.SiTef);
                }
                else if (PDV.TrocaFormasPgtoAtual != null)
                {
                    pendencia = new PendenciaTEF(conjuntoTransacoesCliSiTef.IdentificacaoOperacao, conjuntoTransacoesCliSiTef.DataHoraOperacao, (int)Sistema.NumeroTerminal, false, false, true, SistemasTEF.SiTef);
                }
                else if (funcao == FuncoesTEF.SiTef_AdministrativoDesligarPOS)
                {
                    pendencia = new PendenciaTEF(conjuntoTransacoesCliSiTef.IdentificacaoOperacao, conjuntoTransacoesCliSiTef.DataHoraOperacao, (int)Sistema.NumeroTerminal, true, SistemasTEF.SiTef);
                }
                else
                {
                    pendencia = new PendenciaTEF(conjuntoTransacoesCliSiTef.IdentificacaoOperacao, conjuntoTransacoesCliSiTef.DataHoraOperacao, (int)Sistema.NumeroTerminal, false, false, false, SistemasTEF.SiTef);
                }
                // The record is saved and attached to the set before ContinuarTransacao runs, so
                // it already exists while the transaction is carried out.
                DAO.Salvar(pendencia);
                conjuntoTransacoesCliSiTef.Pendencia = pendencia;
            }

            bool transacaoConcluida = CliSiTef.ContinuarTransacao(conjuntoTransacoesCliSiTef, transacao, vendaAtual, stringProdutoTicket, funcao);

            if (transacaoConcluida)
            {
                // The transaction is handed to the caller only on success. The
                // correspondent-banking type is copied only when the set's pending record already
                // has a type other than Nenhuma.
                transacaoRealizada = transacao;
                //Atualiza Tipo Operacao CorrespondenteBancario
                if (conjuntoTransacoesCliSiTef.Pendencia.TipoOperacaoCorrespondenteBancario != TipoOperacaoCorrespondenteBancario.Nenhuma)
                    conjuntoTransacoesCliSiTef.Pendencia.TipoOperacaoCorrespondenteBancario = transacaoRealizada.TipoOperacaoCorrespondenteBancario;
            }
            else if (!transacaoConcluida && conjuntoTransacoesCliSiTef.Transacoes.Count == 0)
            {
                DAO.Excluir(conjuntoTransacoesCliSiTef.Pendencia);
                conjuntoTransacoesCliSiTef.Pendencia = null;
            }

            return transacaoConcluida;
        }

        #endregion

        #region TEF DISCADO
        public static bool VerificarExistenciaComprovanteAImprimir(Melnorel.RenlaZa.Data.TransacaoTEFDiscado transacao)
        {
            // Delegates directly to the discado functions and returns their answer unchanged.
            return Melnorel.RenlaZa.TEFDiscado.Funcoes.VerificarExistenciaComprovanteAImprimir(transacao);
        }
        #endregion

        #endregion
    }
}
