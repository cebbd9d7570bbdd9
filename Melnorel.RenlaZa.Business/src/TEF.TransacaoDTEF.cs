/*
 * Runs one card payment or administrative operation through the dedicated DTEF terminal client and
 * adds it to the caller's transaction set, with thin pass-throughs to the SiTef client at the end.
 * The DTEF entry point may first save a pending record. It then picks the operation, either
 * straight from the function code or from operator menus, and gathers plate or fleet data through
 * the two private prompt helpers before calling the terminal. Afterwards it deletes the pending
 * record on failure, or binds it to the transaction details read back from the terminal. The
 * operation number passed by ref through every terminal call, and the PDV context shared across
 * the point of sale, link these steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;

namespace Melnorel.RenlaZa.Business
{
    public partial class TEF
    {
        #region Transações DTEF

        /// <summary>
        /// Returns true only when the terminal call succeeded, and then also sets
        /// transacaoRealizada and appends it to conjuntoTransacoesDTEF.Transacoes. Returns false
        /// when the operator cancels a menu, an unsupported choice is made or the terminal refuses.
        /// In that case no transaction is added and any pending record saved at the start is
        /// removed.
        /// </summary>
        public static bool RealizarTransacaoDTEF(ConjuntoTransacoesDTEF conjuntoTransacoesDTEF, double valorPgto, FuncoesTEF funcao, ref TransacaoDTEF transacaoRealizada, Melnorel.RenlaZa.Data.Venda vendaAtual, int numeroControleTransacaoOriginal, GerenciadorTEF gerenciadorTEF)
        {
            
            // Cleared first, so every false return leaves the caller with null and never with a
            // value from an earlier call.
            transacaoRealizada = null;

            TransacaoDTEF transacaoTEF = null;

            // Starts as the caller's control number and is passed by ref to the terminal calls,
            // which may replace it. Its final value is what the pending record and NumeroControle
            // keep. Reprint passes no ref, so it keeps the original number.
            int identificacaoOperacao = numeroControleTransacaoOriginal;
            bool res = false;
            
            FuncoesEspecificasTEF funcaoEspecificaTEF = 0;
            CartaoFrota cartaoFrotaSelecionado = 0;
            // Working copy of the amount. Only the discount fleet-card path raises it, and
            // valorPgto itself is what the other paths send.
            double valorPgtoLocal = valorPgto;
            double valorDescontoItensSubtotal = 0;

            // Turned off only for reprint and prize redemption. It later decides whether a pending
            // record survives.
            Boolean transacao_confirmavel = true;

            PendenciaTEF pendenciaTEF = null;

            // True only when a manager is given and its Id matches the toll-tag integration
            // constant. Generic-card calls then skip the menu and go straight to credit with a
            // plate.
            bool isTransacaoVeloe = ((gerenciadorTEF != null) && (gerenciadorTEF.Id == Veloe.IdGerenciadorTefIntegracaoVeloe));
            string placaInformada = string.Empty;

            // In automatic undo mode the pending record is saved before any terminal call. The
            // constructor is picked by the active context, checked in this order: a started sale,
            // then receipt, quitação and troca, whose three booleans flag which of them it is, and
            // otherwise none. In the other modes no record exists until a confirmable transaction
            // succeeds.
            if (Sistema.ModoDesfazimentoDTEF == ModoDesfazimentoDTEF.AutomaticoPOS)
            {
                if (PDV.VendaAtual.Iniciada)
                    pendenciaTEF = new PendenciaTEF(identificacaoOperacao, conjuntoTransacoesDTEF.DataHoraOperacao, Sistema.NumeroTerminal, PDV.VendaAtual, SistemasTEF.Cliente_DTEF);
                else if (PDV.ReceitaAtual != null)
                    pendenciaTEF = new PendenciaTEF(identificacaoOperacao, conjuntoTransacoesDTEF.DataHoraOperacao, Sistema.NumeroTerminal, true, false, false, SistemasTEF.Cliente_DTEF);
                else if (PDV.QuitacaoAtual != null)
                    pendenciaTEF = new PendenciaTEF(identificacaoOperacao, conjuntoTransacoesDTEF.DataHoraOperacao, Sistema.NumeroTerminal, false, true, false, SistemasTEF.Cliente_DTEF);
                else if (PDV.TrocaFormasPgtoAtual != null)
                    pendenciaTEF = new PendenciaTEF(identificacaoOperacao, conjuntoTransacoesDTEF.DataHoraOperacao, Sistema.NumeroTerminal, false, false, true, SistemasTEF.Cliente_DTEF);
                else
                    pendenciaTEF = new PendenciaTEF(identificacaoOperacao, conjuntoTransacoesDTEF.DataHoraOperacao, Sistema.NumeroTerminal, false, false, false, SistemasTEF.Cliente_DTEF);

                //26/08/2011 - Salva a pendencia indepenbdente de ter realizado operação ou não, pois pode ser iniciado fiscal sem nenhuma ITEF
                DAO.Salvar(pendenciaTEF);
            }

            // Every call resets the transaction network to NaoUtilizado before anything else,
            // whatever card is chosen later. Only the fleet call passes a specific card.
            Melnorel.RenlaZa.TEFDedicado.DTEF.DefinirRedeTransacaoDTEF(CartaoFrota.NaoUtilizado);

            if (funcao == FuncoesTEF.CartaoDebito)
                res = Melnorel.RenlaZa.TEFDedicado.DTEF.RealizarTransacaoCartaoDebito(valorPgto, conjuntoTransacoesDTEF.IdentificacaoOperacao, ref identificacaoOperacao);
            else if (funcao == FuncoesTEF.CartaoCredito)
                res = Melnorel.RenlaZa.TEFDedicado.DTEF.RealizarTransacaoCartaoCredito(valorPgto, conjuntoTransacoesDTEF.IdentificacaoOperacao, ref identificacaoOperacao);
            else if (funcao == FuncoesTEF.CartaoGenerico)
            {
                #region Selecao tipo transacao (CartaoGenerico)
                // Option ids 1 to 4 are what the id checks below compare against, so renumbering
                // here must be matched there.
                List<ItemListaOpcoes> lst = new List<ItemListaOpcoes>();
                lst.Add(new ItemListaOpcoes(1, "Débito", false));
                lst.Add(new ItemListaOpcoes(2, "Crédito", false));
                lst.Add(new ItemListaOpcoes(3, "Voucher", false));
                lst.Add(new ItemListaOpcoes(4, "Frota", false));

                RetornoComunicacaoUsuario ret;

                if (isTransacaoVeloe)
                {
                    //Já seta crédito de ofício, pois a automação somente faz este tipo de transação
                    ret = new RetornoComunicacaoUsuario(TiposRetornoComunicacaoUsuario.Confirmado, lst.Where(o => o.Id == 2).SingleOrDefault());
                }
                else
                    ret = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("TEF", lst, false, false, "Selecione um tipo de operação");

                // Any other result, such as a cancelled menu, leaves res false, which leads to the
                // cleanup and false return after the terminal section.
                if (ret.Resultado == TiposRetornoComunicacaoUsuario.Confirmado)
                {
                    int id = (ret.Conteudo as ItemListaOpcoes).Id;

                    if (id == 1)
                    {
                        #region Debito
                        res = Melnorel.RenlaZa.TEFDedicado.DTEF.RealizarTransacaoCartaoDebito(valorPgto, conjuntoTransacoesDTEF.IdentificacaoOperacao, ref identificacaoOperacao);
                        #endregion
                    }
                    else if (id == 2)
                    {
                        #region Credito
                        if (isTransacaoVeloe)
                        {
                            // An empty plate from the prompt means the operator cancelled. No
                            // terminal call is made then, and res stays false.
                            placaInformada = solicitarPlacaVeloe(vendaAtual);
                            if (!placaInformada.IsNullOrTrimEmpty())//Caso não seja informado placa não presseguimos com a transação
                                res = Melnorel.RenlaZa.TEFDedicado.DTEF.RealizarTransacaoCartaoFrota(CartaoFrota.VELOE, valorPgto, conjuntoTransacoesDTEF.IdentificacaoOperacao, string.Empty, ref identificacaoOperacao, 0, placaInformada, string.Empty, string.Empty);
                        }
                        else
                        {
                            res = Melnorel.RenlaZa.TEFDedicado.DTEF.RealizarTransacaoCartaoCredito(valorPgto, conjuntoTransacoesDTEF.IdentificacaoOperacao, ref identificacaoOperacao);
                        }
                        #endregion
                    }
                    else if (id == 3)
                    {
                        #region Voucher
                        res = Melnorel.RenlaZa.TEFDedicado.DTEF.RealizarTransacaoCartaoVoucher(valorPgto, conjuntoTransacoesDTEF.IdentificacaoOperacao, ref identificacaoOperacao);
                        #endregion
                    }
                    else if (id == 4)
                    {
                        #region Frota
                        // Fleet cards need the sale's driver, odometer, plate and items, so
                        // outside a sale the operator is warned and res stays false.
                        if (vendaAtual == null)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Pagamento com 'Cartão Frota' é permitido apenas para venda.", TiposMensagem.Advertencia, "TEF");
                        }
                        else
                        {
                            funcaoEspecificaTEF = FuncoesEspecificasTEF.CFP_Win;

                            #region Selecao Cartao
                            lst = new List<ItemListaOpcoes>();

                            bool cartaoPermitido = false;
                            // Walks every CartaoFrota value. NaoUtilizado is never listed. Each
                            // card in the switch is listed only when its profile value reads "S"
                            // in any case. Values not named in the switch are always offered.
                            foreach (CartaoFrota cartaoFrota in Enum.GetValues(typeof(CartaoFrota)))
                            {
                                cartaoPermitido = false;
                                if (cartaoFrota != CartaoFrota.NaoUtilizado)
                                {
                                    switch (cartaoFrota)
                                    {
                                        // Keeps this card out of the menu regardless of profile.
                                        case CartaoFrota.CFP_Desconto:
                                            cartaoPermitido = false;
                                            break;

                                        case CartaoFrota.AbastecaAi:
                                            cartaoPermitido = "S" == LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CartaoFrota_AbastecaAi).ToUpper();
                                            break;
                                        case CartaoFrota.Avanti:
                                            cartaoPermitido = "S" == LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CartaoFrota_Avanti).ToUpper();
                                            break;
                                        case CartaoFrota.CabalCash:
                                            cartaoPermitido = "S" == LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CartaoFrota_CabalCash).ToUpper();
                                            break;
                                        case CartaoFrota.GetCard:
                                            cartaoPermitido = "S" == LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CartaoFrota_GetCard).ToUpper();
                                            break;
                                        case CartaoFrota.Pitlens:
                                            cartaoPermitido = "S" == LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CartaoFrota_Pitlens).ToUpper();
                                            break;
                                        case CartaoFrota.Shell:
                                            cartaoPermitido = "S" == LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CartaoFrota_Shell).ToUpper();
                                            break;
                                        default:
                                            cartaoPermitido = true;
                                            break;
                                    }
                                }
                                if (cartaoPermitido)
                                    lst.Add(new ItemListaOpcoes((int)cartaoFrota, cartaoFrota.GetDescription(), false));
                            }
                            // The option id carries the enum value cast to int, which is how the
                            // selection is turned back into a CartaoFrota.
                            ret = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("TEF", lst, false, false, "Selecione um cartão");

                            // A cancelled card menu leaves res false.
                            if (ret.Resultado == TiposRetornoComunicacaoUsuario.Confirmado)
                            {
                                cartaoFrotaSelecionado = (CartaoFrota)(ret.Conteudo as ItemListaOpcoes).Id;

                                string listaProdutosCartaoFrotaDTEF = string.Empty;
                                string cpf = string.Empty;
                                int kilometragem = 0;
                                string placa = string.Empty;
                                string matricula = string.Empty;

                                // The simulated item list returned here feeds both the discount
                                // sum and the product list sent with the transaction. vendaAtual
                                // is passed by ref to it.
                                var lstItensCalculoDesconto = Venda.RatearDescontoSubtotalEntreItensCFWin(ref vendaAtual, false);

                                // For the card excluded here, the terminal is called with an empty
                                // product list, zero odometer and empty plate, CPF and employee
                                // number.
                                if (cartaoFrotaSelecionado != CartaoFrota.Ticket)//Ticket não exibe descrição dos produtos e não possui deconto, e nem solicita dados
                                {
                                    if (cartaoFrotaSelecionado == CartaoFrota.CFP_Desconto)
                                    {
                                        foreach (ItemVendaSimulado itemVendaCfpDescontoDTEF in lstItensCalculoDesconto)
                                        {
                                            // Only discount entries count toward the sum, and
                                            // surcharges are ignored. Example: items discounted
                                            // 3.50 and 1.25 give 4.75, so a 100.00 payment is sent
                                            // as 104.75.
                                            if (itemVendaCfpDescontoDTEF.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto)
                                                valorDescontoItensSubtotal = Math.Round(valorDescontoItensSubtotal + itemVendaCfpDescontoDTEF.ValorDescontoAcrescimo, 2);
                                        }
                                        valorPgtoLocal = Math.Round(valorPgtoLocal + valorDescontoItensSubtotal, 2);//Ao realizar transação com desconto caixa DTEF subrtai
                                    }

                                    // The list is built after the discount sum, from the same
                                    // simulated items.
                                    listaProdutosCartaoFrotaDTEF = obterListaProdutosCartaoFrotaDTEF(lstItensCalculoDesconto, cartaoFrotaSelecionado);

                                    solicitarDadosParaCartaoFrota(cartaoFrotaSelecionado, vendaAtual, out matricula, out kilometragem, out placa, out cpf);
                                }

                                //CARTAO, VALOR, IDENTIFICADOR, ITENS, ID OPERAÇÃO, KILOMETRAGEM, PLACA, CPF, MATRICULA MOTORISTA

                                res = Melnorel.RenlaZa.TEFDedicado.DTEF.RealizarTransacaoCartaoFrota(cartaoFrotaSelecionado, valorPgtoLocal, conjuntoTransacoesDTEF.IdentificacaoOperacao, listaProdutosCartaoFrotaDTEF, ref identificacaoOperacao, kilometragem, placa, cpf, matricula);


                            }
                            #endregion
                        }
                        #endregion
                    }
                }

                #endregion 
            }
            else if (funcao == FuncoesTEF.CancelamentoDireto)
            {
                // Direct cancellation uses the given amount and the set's operation id, with no
                // menu.
                res = Melnorel.RenlaZa.TEFDedicado.DTEF.RealizarTransacaoCancelamentoDireto(valorPgto, conjuntoTransacoesDTEF.IdentificacaoOperacao, ref identificacaoOperacao);
            }
            else if (funcao == FuncoesTEF.Adminstrativa)
            {
                #region Selecao tipo transacao (Adminstrativa)

                List<ItemListaOpcoes> lst = new List<ItemListaOpcoes>();
                lst.Add(new ItemListaOpcoes(1, "Cancelamento", false));
                lst.Add(new ItemListaOpcoes(2, "Reimpressão", false));
                lst.Add(new ItemListaOpcoes(3, "Consulta Saldo", false));
                lst.Add(new ItemListaOpcoes(4, "Atualização Parâmetros do Cartão", false));
                lst.Add(new ItemListaOpcoes(5, "Petrobrás Premmia", false));
                lst.Add(new ItemListaOpcoes(6, "Resgate Premio (Cielo)", false));
                lst.Add(new ItemListaOpcoes(7, "Resumo de Vendas", false));
                
                RetornoComunicacaoUsuario ret = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("TEF", lst, false, false, "Selecione um tipo de operação");

                if (ret.Resultado == TiposRetornoComunicacaoUsuario.Confirmado)
                {
                    int id = (ret.Conteudo as ItemListaOpcoes).Id;

                    // The last receipt file is removed before any confirmed administrative
                    // operation runs. A cancelled menu leaves it in place. File.Delete raises no
                    // error when the file is absent.
                    File.Delete(Path.Combine(Melnorel.RenlaZa.TEFDedicado.DTEF.PastaComprovantes, "ULTIMO.PRN"));

                    if (id == 1)
                    {
                        #region Cancelamento
                        res = Melnorel.RenlaZa.TEFDedicado.DTEF.RealizarTransacaoCancelamento(ref identificacaoOperacao);
                        #endregion
                    }
                    else if (id == 2)
                    {
                        #region Reimpressao
                        // Reprint produces no new confirmable transaction, so no pending record is
                        // kept for it.
                        transacao_confirmavel = false;

                        res = Melnorel.RenlaZa.TEFDedicado.DTEF.RealizarTransacaoReimpressaoCupom();
                        #endregion
                    }
                    else if (id == 3)
                    {
                        #region Consulta Saldo
                        res = Melnorel.RenlaZa.TEFDedicado.DTEF.RealizarTransacaoConsultaSaldo(conjuntoTransacoesDTEF.IdentificacaoOperacao, ref identificacaoOperacao);
                        #endregion
                    }
                    else if (id == 4)
                    {
                        #region Atualizacao Parametros do Cartao
                        res = Melnorel.RenlaZa.TEFDedicado.DTEF.RealizarTransacaoAtualizacaoParametrosCartao(ref identificacaoOperacao);
                        #endregion
                    }
                    else if (id == 5)
                    {
                        #region Petrobras Premmia
                        // Runs the administrative call with a zero amount and the flag set to
                        // true.
                        res = Melnorel.RenlaZa.TEFDedicado.DTEF.RealizarFuncoesAdministrativas(0d, conjuntoTransacoesDTEF.IdentificacaoOperacao, true, ref identificacaoOperacao);
                        #endregion
                    }
                    else if (id == 6)
                    {
                        #region Resgate Premio (Cielo)
                        // Like reprint, prize redemption is marked not confirmable and is sent
                        // with a zero amount.
                        transacao_confirmavel = false;
                        res = Melnorel.RenlaZa.TEFDedicado.DTEF.RealizarTransacaoResgatePremio(0, ref identificacaoOperacao);
                        #endregion
                    }
                    else if (id == 7)
                    {
                        #region Resumo de Vendas
                        res = Melnorel.RenlaZa.TEFDedicado.DTEF.RealizarTransacaoResumoVendas(ref identificacaoOperacao);
                        #endregion
                    }
                }
                #endregion
            }

            // Called after the terminal section returns, and again after the last-transaction read
            // below.
            Util.ResetFloatingPoint();

            // Failure path: a record saved up front in automatic undo mode is deleted, so nothing
            // remains to undo for a payment that never happened.
            if (!res)
            {
                if (pendenciaTEF != null)
                {
                    DAO.Excluir(pendenciaTEF);
                    pendenciaTEF = null;
                }
                return false;
            }
            else
            {
                //Amarra a pendencia a ultima transacao realizada
                transacaoTEF = Melnorel.RenlaZa.TEFDedicado.DTEF.ObterDadosUltimaTransacao(identificacaoOperacao);
                Util.ResetFloatingPoint();

                // The flag set in the admin branches overrides what the terminal data says, and it
                // drives the keep-or-delete choice below.
                transacaoTEF.ExigeConfirmacao = transacao_confirmavel;
                
                if (transacaoTEF.IsTransacaoVeloe)
                {
                    // The plate chosen at the prompt is copied onto toll-tag transactions, since
                    // only the prompt knows it.
                    transacaoTEF.Placa = placaInformada;
                }

                // Removes the item discounts already added to the amount from the discount the
                // terminal reports. Example: sum 4.75 and reported 6.00 gives 1.25, and reported
                // 4.75 gives 0. A reported value below the sum is left unchanged.
                if (funcaoEspecificaTEF == FuncoesEspecificasTEF.CFP_Win && cartaoFrotaSelecionado == CartaoFrota.CFP_Desconto)
                {
                    if (transacaoTEF.ValorDesconto == valorDescontoItensSubtotal)
                    {
                        transacaoTEF.ValorDesconto = 0;
                    }
                    else if (transacaoTEF.ValorDesconto > valorDescontoItensSubtotal)
                    {
                        transacaoTEF.ValorDesconto = Math.Round(transacaoTEF.ValorDesconto - valorDescontoItensSubtotal, 2);
                    }
                }
                if (transacaoTEF.ExigeConfirmacao)
                {
                    // No record exists yet when the undo mode is not automatic. It is created here
                    // with the same context order used at the start, now carrying the final
                    // operation number.
                    if (pendenciaTEF == null)
                    {
                        if (PDV.VendaAtual.Iniciada)
                            pendenciaTEF = new PendenciaTEF(identificacaoOperacao, conjuntoTransacoesDTEF.DataHoraOperacao, Sistema.NumeroTerminal, PDV.VendaAtual, SistemasTEF.Cliente_DTEF);
                        else if (PDV.ReceitaAtual != null)
                            pendenciaTEF = new PendenciaTEF(identificacaoOperacao, conjuntoTransacoesDTEF.DataHoraOperacao, Sistema.NumeroTerminal, true, false, false, SistemasTEF.Cliente_DTEF);
                        else if (PDV.QuitacaoAtual != null)
                            pendenciaTEF = new PendenciaTEF(identificacaoOperacao, conjuntoTransacoesDTEF.DataHoraOperacao, Sistema.NumeroTerminal, false, true, false, SistemasTEF.Cliente_DTEF);
                        else if (PDV.TrocaFormasPgtoAtual != null)
                            pendenciaTEF = new PendenciaTEF(identificacaoOperacao, conjuntoTransacoesDTEF.DataHoraOperacao, Sistema.NumeroTerminal, false, false, true, SistemasTEF.Cliente_DTEF);
                        else
                            pendenciaTEF = new PendenciaTEF(identificacaoOperacao, conjuntoTransacoesDTEF.DataHoraOperacao, Sistema.NumeroTerminal, false, false, false, SistemasTEF.Cliente_DTEF);
                    }
                    else
                    {
                        //05/02/2013 - PROJETO DESFAZIMENTO: Atualiza o ident operação por que pode ser que tenha backup do original, e neste caso os dados não correspondem
                        pendenciaTEF.IdentificacaoOperacao = identificacaoOperacao;
                    }

                    // The terminal NSU and the function used are stored with the record before
                    // saving, so the pending entry points at this exact transaction.
                    pendenciaTEF.NSUSistemaTEF = transacaoTEF.NSU_DTEF;
                    pendenciaTEF.FuncaoEspecificaTEF = transacaoTEF.FuncaoTEFUsada;
                    
                    DAO.Salvar(pendenciaTEF);
                }
                else
                {
                    //26/08/2011 - Se já tem pendencia do início da transação mas não há operação confirmável deve excluir.
                    if (pendenciaTEF != null)
                    {
                        DAO.Excluir(pendenciaTEF);
                        pendenciaTEF = null;
                    }
                }
                // Pendencia is null for non-confirmable operations. Callers can use that to tell
                // which transactions still await confirmation.
                transacaoTEF.Pendencia = pendenciaTEF;
                transacaoTEF.NumeroControle = identificacaoOperacao;
                transacaoRealizada = transacaoTEF;
                // Only successful calls reach this add, so the set holds completed transactions
                // only.
                conjuntoTransacoesDTEF.Transacoes.Add(transacaoRealizada);

                return true;
            }
        }
        
        /// <summary>
        /// Returns a non-blank plate, or an empty string when the operator cancels. It starts from
        /// the sale's plate as the default value, or from none outside a sale.
        /// </summary>
        private static string solicitarPlacaVeloe(Melnorel.RenlaZa.Data.Venda vendaAtual)
        {
            string placa = vendaAtual != null ? vendaAtual.PlacaVeiculo : string.Empty;
            bool solicitarNumLimite;

            do
            {
                // The loop repeats only when the operator confirms a blank entry, and shows the
                // mandatory-plate message each time.
                solicitarNumLimite = false;

                var ret = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoAlfanumerico("Placa", "Informe a placa", null, 8, false, false, placa);

                placa = ret.Conteudo as string;
                if (ret.Resultado == TiposRetornoComunicacaoUsuario.Confirmado)
                {
                    if (!placa.IsNullOrTrimEmpty())
                    {
                        placa = ret.Conteudo as string;
                        solicitarNumLimite = false;
                    }
                    else
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Obrigatório informar a placa.");
                        solicitarNumLimite = true;
                    }
                }
                else
                {
                    // Cancelling returns an empty plate, which the caller treats as stop and skips
                    // the credit call.
                    placa = string.Empty;
                    solicitarNumLimite = false;
                }
            } while (solicitarNumLimite);

            return placa;
        }

        /// <summary>
        /// Fills the four out values from the sale first. It prompts only when a value is missing
        /// or fails its check, and only for the cards that need it. A cancelled prompt keeps the
        /// value taken from the sale.
        /// </summary>
        private static void solicitarDadosParaCartaoFrota(CartaoFrota cartaoFrotaSelecionado,
                Melnorel.RenlaZa.Data.Venda vendaAtual, out string matricula, out int kilometragem,
                out string placa, out string cpf)
        {
            // Blank values become string.Empty, so the later checks and the terminal never see
            // null.
            matricula = vendaAtual.Motorista.IsNullOrTrimEmpty() ? string.Empty : vendaAtual.Motorista;
            kilometragem = vendaAtual.Kilometragem;
            placa = vendaAtual.PlacaVeiculo.IsNullOrTrimEmpty() ? string.Empty : vendaAtual.PlacaVeiculo;
            cpf = vendaAtual.CPF_CNPJ_Consumidor.IsNullOrTrimEmpty() ? string.Empty : vendaAtual.CPF_CNPJ_Consumidor;

            // The employee number is asked for when it is blank or differs from its
            // ObterApenasNumeros form. Example: "AB12" differs from "12", so the prompt runs for
            // the three cards checked below.
            if (matricula.IsNullOrTrimEmpty() || (matricula != matricula.ObterApenasNumeros()))
            {
                if (cartaoFrotaSelecionado == CartaoFrota.Pitlens || cartaoFrotaSelecionado == CartaoFrota.GetCard
                            || cartaoFrotaSelecionado == CartaoFrota.Avanti)
                {
                    #region 29/02/2016 - Tratamento de Matricula, seguindo exigencia Petrobrás
                    var retorno = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("Matrícula", "",
                                                        false, 0, null, null, 0, 15, true, false, null, false);

                    if (retorno.Resultado == TiposRetornoComunicacaoUsuario.Confirmado)
                        matricula = retorno.Conteudo as string;
                    #endregion
                }
            }

            // Zero on the sale means no odometer was entered, and five of the cards then prompt
            // for it. A cancelled prompt sends 0.
            if (kilometragem == 0)
            {
                if (cartaoFrotaSelecionado == CartaoFrota.Avanti || cartaoFrotaSelecionado == CartaoFrota.GetCard ||
                     cartaoFrotaSelecionado == CartaoFrota.Pitlens || cartaoFrotaSelecionado == CartaoFrota.AbastecaAi ||
                     cartaoFrotaSelecionado == CartaoFrota.CabalCash)
                {
                    var retorno = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("Hodômetro", "",
                                                        false, 0, 0, null, 0, 10, true, false, null, false);

                    if (retorno.Resultado == TiposRetornoComunicacaoUsuario.Confirmado)
                        kilometragem = (retorno.Conteudo as string).ToInt32();
                }
            }

            if (placa.IsNullOrTrimEmpty())
            {
                // Only one card asks for a plate, and it does so through a numeric prompt.
                if (cartaoFrotaSelecionado == CartaoFrota.Avanti)
                {
                    var retorno = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("Placa", "",
                                                        false, 0, null, null, 0, 4, true, false, null, false);

                    if (retorno.Resultado == TiposRetornoComunicacaoUsuario.Confirmado)
                        placa = retorno.Conteudo as string;
                }
            }

            // The CPF is requested when it is blank or fails CPFValido, for a single card. The
            // others send whatever the sale held, even if it is not a valid CPF.
            if (cpf.IsNullOrTrimEmpty() || !cpf.CPFValido())
            {
                if (cartaoFrotaSelecionado == CartaoFrota.CabalCash)
                {
                    var retorno = CacheDados.ComunicacaoUsuario.SolicitarEntradaDadoNumerico("CPF", "",
                                                        false, 0, null, null, 0, 11, true, false, null, false);

                    if (retorno.Resultado == TiposRetornoComunicacaoUsuario.Confirmado)
                        cpf = retorno.Conteudo as string;
                }
            }
        }

        #endregion

        #region Transações SiTef

        /// <summary>
        /// Inicia uma conjunto de transacoes, que representa uma operacao de pagamento
        /// </summary>
        /// <returns>
        /// Um conjunto de transacoes
        /// </returns>
        public static ConjuntoTransacoesCliSiTef IniciarConjuntoTransacoesSiTef(int identificacaoOperacao, DateTime dataHoraOperacao)
        {
            // Delegates to the SiTef client, which builds the set for the given operation number
            // and time.
            return Melnorel.RenlaZa.TEFDedicado.CliSiTef.IniciarConjuntoTransacoes(identificacaoOperacao, dataHoraOperacao);
        }

        /// <summary>
        /// Simplified entry for callers that do not need the completed transaction back.
        /// </summary>
        public static bool RealizarTransacaoSiTef(ConjuntoTransacoesCliSiTef conjuntoTransacoesCliSiTef, double valorPgto, FuncoesTEF funcao, delegateProdutosTicket stringProdutoTicket)
        {
            TransacaoCliSiTef transacaoRealizada = null;

            // The transaction is discarded after the call, the sale is passed as null and the last
            // argument is fixed at 1.
            return RealizarTransacaoSiTef(conjuntoTransacoesCliSiTef, valorPgto, funcao, ref transacaoRealizada, null, stringProdutoTicket, 1);
        }

        /// <summary>
        /// Realiza uma transa��o CliSiTef e devolve a transa��o conclu�da em transacaoRealizada.
        /// </summary>
        /// <param name="quantidadeParcelas">Above 0, answers the instalment-count prompt in place of the operator.</param>
        public static bool RealizarTransacaoSiTef(ConjuntoTransacoesCliSiTef conjuntoTransacoesCliSiTef, Double valorPgto, FuncoesTEF funcao, ref TransacaoCliSiTef transacaoRealizada, Data.Venda vendaAtual, delegateProdutosTicket stringProdutoTicket = null, int quantidadeParcelas = 0)
        {
            // Cleared first, so a false result never leaves an old transaction in the ref
            // argument.
            transacaoRealizada = null;

            int identificadorTipoTransacao = 0;
            // The type code is 0 for all other functions, including sales.
            if (funcao == FuncoesTEF.SiTef_SaldoVoucher)
                identificadorTipoTransacao = 110;
            else if (funcao == FuncoesTEF.SiTef_Cancelamento)
                identificadorTipoTransacao = 200;
            else if (funcao == FuncoesTEF.SiTef_AdministrativoDesligarPOS)
                identificadorTipoTransacao = 310;

            string retornoParametrizaoSiTEF = string.Empty;

            // The disabled-parameter string is the base of the parameters. Local rules are
            // appended after it inside braces.
            if (!Sistema.ParametrosDesabilitadosTefDedicado.IsNullOrEmpty())
                retornoParametrizaoSiTEF = Sistema.ParametrosDesabilitadosTefDedicado;

            List<string> regrasLocaisSiTef = new List<string>();

            bool valeHabilitado = false;
            if (utilizaTicketCarSiTef)
            {
                // The older Ticket Car module uses one sale mode. The newer one also sets 3-digit
                // exponents for unit value and quantity, to match the 3-decimal prices built
                // above.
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
                valeHabilitado = true;
            }

            if (valeHabilitado)
            {
                regrasLocaisSiTef.Add("VendaValorDiferenteHabilitada=1");
            }

            if (Sistema.HabilitarProgramaCieloPremia)
            {
                regrasLocaisSiTef.Add("TipoTratamento=4");
            }

            // Rules are joined with ';' in one brace group, for example
            // "{VendaNPTC=1;TipoTratamento=4}". Nothing is added when there are no rules.
            if (regrasLocaisSiTef.Count > 0)
            {
                retornoParametrizaoSiTEF += ("{" + string.Join(";", regrasLocaisSiTef) + "}");
            }

            TransacaoCliSiTef transacao = Melnorel.RenlaZa.TEFDedicado.CliSiTef.IniciarTransacao(conjuntoTransacoesCliSiTef, identificadorTipoTransacao, valorPgto, Sistema.UsuarioAtual.Id, retornoParametrizaoSiTEF);

            // A failure to start returns before any pending record is created.
            if (transacao == null)
                return false;

            // One pending record serves the whole set. It is created before the transaction goes
            // on, so a failure later in the flow still leaves a record of it.
            if (conjuntoTransacoesCliSiTef.Pendencia == null)
            {
                PendenciaTEF pendencia = null;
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
                DAO.Salvar(pendencia);
                conjuntoTransacoesCliSiTef.Pendencia = pendencia;
            }

            bool transacaoConcluida = Melnorel.RenlaZa.TEFDedicado.CliSiTef.ContinuarTransacao(conjuntoTransacoesCliSiTef, transacao, vendaAtual, stringProdutoTicket, funcao, quantidadeParcelas);

            if (transacaoConcluida)
            {
                // The correspondent-banking type is copied only when the pending record already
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


    }
}
