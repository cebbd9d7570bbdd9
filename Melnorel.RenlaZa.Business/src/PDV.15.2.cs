/*
 * Handles the change (troco) step of a POS operation and answers questions about whichever
 * operation is currently open. TratarFormasTrocoOperacao loops with the user until a change split
 * is accepted or the operation is abandoned. In each pass it groups amounts by form and gathers
 * third-party or own cheques; after the loop it builds a haver record from the current sale or
 * payment exchange. The lookup helpers read the static VendaAtual, ReceitaAtual, QuitacaoAtual and
 * TrocaFormasPgtoAtual properties in a fixed priority, so callers get the data of the first
 * operation found. Several rules depend on generic profile values read through LeituraPerfis and
 * compared against fixed strings. The perda/consumo próprio receipt is built as text and sent to
 * the fiscal printer as a management report a profile-defined number of times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;

namespace Melnorel.RenlaZa.Business
{
    public static partial class PDV
    {
        public delegate void DelegateEventoSolicitacaoEncerramento(bool finalizarSistema);

        /// <summary>
        /// Realiza o tratamento das formas de troco utilizadas na operação conforme a solicitação do usuário
        /// </summary>
        public static bool TratarFormasTrocoOperacao(TiposOperacaoGeradoraTroco tipoOperacaoGeradoraTroco, List<Data.Pagamento> pagamentosOperacao, ref List<ValorFormaTroco> formasTrocoOperacao, double valorTotalTroco, ref List<DocumentoQuitacaoPostoFacil> chequesTerceirosTroco, ref List<DocumentoQuitacaoPostoFacil> chequesProprioTroco, ref HaverAdiantamento haverTroco, ref Dictionary<FormasTroco, ItemTrocoOperacao> itensTrocoPorForma)
        {
            // Reset first so an abandoned operation leaves the caller with a null list; the method
            // then returns false, and it returns true once the loop ends with an accepted choice,
            // whose results go back through the ref parameters.
            formasTrocoOperacao = null;
            var exibirMensagemEscolherNovamenteFormaTroco = false;
            // The loop repeats while exibirMensagemEscolherNovamenteFormaTroco is set; every
            // rejected step sets it, and each continue jumps straight to that test, so the user is
            // sent back to pick the change forms again.
            do
            {
                if (exibirMensagemEscolherNovamenteFormaTroco)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Por favor, escolha novamente a forma de troco para essa operação", TiposMensagem.Alerta);
                }

                var retornoTroco = CacheDados.ComunicacaoUsuario.SolicitarInformeTroco(tipoOperacaoGeradoraTroco, pagamentosOperacao, valorTotalTroco);
                if (retornoTroco.Resultado != TiposRetornoComunicacaoUsuario.Sucesso)
                {
                    // A non-success reply normally ends the operation. Only when the last payment
                    // is a credit/debit card and more than one TEF payment exists is the user
                    // asked to confirm, because abandoning would cancel all of them. Example: two
                    // TEF card payments with a card last lead to the yes/no question, while a
                    // single TEF payment returns false at once.
                    if (Util.IsNullOrEmpty(pagamentosOperacao) || pagamentosOperacao[pagamentosOperacao.Count - 1].FormaPagamento.Classe != ClassesFormaPagamento.CartoesCreditoDebito || Pagamento.ObterQuantidadePagamentosTEF(pagamentosOperacao) <= 1)
                    {
                        return false;
                    }

                    // Answering yes confirms the cancellation; answering no marks the loop to ask
                    // for the change forms again.
                    if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("ATENÇÃO! Nessa operação foram feitos dois ou mais pagamentos TEF (cartão de crédito ou débito). O cancelamento dessa operação fará com que todos os pagamentos sejam cancelados.\r\n\r\nDeseja realmente cancelar a operação?", TiposMensagem.Informacao))
                    {
                        return false;
                    }

                    exibirMensagemEscolherNovamenteFormaTroco = true;
                    continue;
                }

                // Cleared on every pass so totals and cheque lists from a rejected earlier choice
                // never add into the new one.
                itensTrocoPorForma.Clear();
                chequesTerceirosTroco = null;
                chequesProprioTroco = null;
                formasTrocoOperacao = retornoTroco.Conteudo as List<ValorFormaTroco>;
                exibirMensagemEscolherNovamenteFormaTroco = false;
                // Resumindo os itens de troco por forma de forma a gerar apenas um movimento
                // por tipo de forma de troco
                foreach (ValorFormaTroco vft in formasTrocoOperacao)
                {
                    // Example: entries Dinheiro 10.00, Dinheiro 2.50 and ChequeTerceiros 20.00
                    // give two items, Dinheiro 12.50 and ChequeTerceiros 20.00; rounding to 2
                    // places after each sum keeps double drift out of the totals.
                    if (!itensTrocoPorForma.ContainsKey(vft.Forma))
                    {
                        itensTrocoPorForma.Add(vft.Forma, new ItemTrocoOperacao { FormaTroco = vft.Forma });
                    }
                    itensTrocoPorForma[vft.Forma].Valor = Math.Round((itensTrocoPorForma[vft.Forma].Valor + vft.Valor), 2);
                }

                // Verificando se o sistema irá exibir a tela de seleção dos cheques de terceiros
                // nessa operação
                if (itensTrocoPorForma.ContainsKey(FormasTroco.ChequeTerceiros) &&
                    itensTrocoPorForma[FormasTroco.ChequeTerceiros].Valor > 0)
                {
                    var operacaoCancelada = false;
                    // The selection is requested for exactly the grouped ChequeTerceiros total.
                    // Cancelling or getting no cheques sets the flag, but this pass still goes on
                    // into the caixa-cheque block before the loop repeats.
                    chequesTerceirosTroco =
                        Cheque.SolicitarSelecaoChequesTerceirosParaQuitacao(
                            itensTrocoPorForma[FormasTroco.ChequeTerceiros].Valor,
                            "Selecione os cheques para serem quitados (usados como troco)",
                            out operacaoCancelada);
                    if (operacaoCancelada || Util.IsNullOrEmpty(chequesTerceirosTroco))
                    {
                        exibirMensagemEscolherNovamenteFormaTroco = true;
                    }
                    else if (chequesTerceirosTroco.Count == 0)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum cheque foi selecionado para ser usado como troco.", TiposMensagem.Alerta);
                        exibirMensagemEscolherNovamenteFormaTroco = true;
                    }
                }

                // Verificando se será necessário solicitar a emissão de cheque do caixa
                if (itensTrocoPorForma.ContainsKey(FormasTroco.ChequeEmissaoCaixa) &&
                    itensTrocoPorForma[FormasTroco.ChequeEmissaoCaixa].Valor > 0)
                {
                    // The caixa-cheque total is covered in one of three ways, chosen by two
                    // profiles. If ImagemCheFacil is anything but "s", newly emitted cheque data
                    // is asked for without an own-cheque list. Otherwise,
                    // ImagemCheFacilChequesProprios equal to "n" lets the user pick existing own
                    // cheques, and any other value loads the own cheques and passes them to the
                    // cheque-data screen.
                    if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ImagemCheFacil) != "s")
                    {
                        RetornoComunicacaoUsuario retornoEmissaoCheques =
                            CacheDados.ComunicacaoUsuario.SolicitarDadosChequeTroco(
                                itensTrocoPorForma[FormasTroco.ChequeEmissaoCaixa].Valor, false, null);
                        // A null content means the screen returned no cheques, so this pass stops
                        // here and the choice of forms is asked again.
                        if (retornoEmissaoCheques.Conteudo == null)
                        {
                            exibirMensagemEscolherNovamenteFormaTroco = true;
                            continue;
                        }

                        // Adicionando o cheque na lista de cheques gerados nessa operação
                        foreach (ChequeEmitido che in retornoEmissaoCheques.Conteudo as List<ChequeEmitido>)
                        {
                            // Cheques typed in here are stamped with the last caixa's movement
                            // date and turno and with this terminal's number before they are
                            // attached to the grouped item.
                            che.DataMovimento = Sistema.UltimoCaixa.DataMovimento;
                            che.Turno = (int)Sistema.UltimoCaixa.Turno;
                            che.NumeroPDV = Sistema.NumeroTerminal;
                            che.Tipo = "T";
                            che.PreenchidoCFWIN = true;
                            che.DataInclusao = DateTime.Now;

                            itensTrocoPorForma[FormasTroco.ChequeEmissaoCaixa].ChequesEmitidos.Add(che);
                        }
                    }
                    else if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ImagemCheFacilChequesProprios) == "n")
                    {
                        var selecaoCancelada = false;
                        // Picked own cheques reach the caller through chequesProprioTroco and are
                        // also mirrored as ChequeEmitido objects on the grouped ChequeEmissaoCaixa
                        // item.
                        chequesProprioTroco = Cheque.SolicitarSelecaoChequesPropriosParaQuitacao(
                            itensTrocoPorForma[FormasTroco.ChequeEmissaoCaixa].Valor,
                            "Selecione os cheques para serem quitados (usados como troco)",
                            out selecaoCancelada);
                        if (selecaoCancelada || Util.IsNullOrEmpty(chequesProprioTroco))
                        {
                            exibirMensagemEscolherNovamenteFormaTroco = true;
                        }
                        else
                        {
                            if (chequesProprioTroco.Count == 0)
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum cheque foi selecionado para ser usado como troco.", TiposMensagem.Alerta);
                                exibirMensagemEscolherNovamenteFormaTroco = true;
                            }
                            foreach (DocumentoQuitacaoPostoFacil chqp in chequesProprioTroco)
                            {
                                var chequeEmitido = new ChequeEmitido();
                                if (chequesProprioTroco == null)
                                {
                                    chequesProprioTroco = new List<DocumentoQuitacaoPostoFacil>();
                                }

                                // Every picked cheque needs its conta corrente to exist. The first
                                // one missing shows a message, stops converting the rest and
                                // requests a new choice; cheques already added are dropped by the
                                // Clear at the top of the next pass.
                                var contaCorrente = ContaCorrente.RecuperarPorId(chqp.IdContaCorrente);
                                if (contaCorrente == null)
                                {
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A Conta Corrente " + (chqp.ContaCorrente ?? "do cheque") + " não foi encontrada");
                                    exibirMensagemEscolherNovamenteFormaTroco = true;
                                    break;
                                }

                                chequeEmitido.ContaCorrente = contaCorrente;
                                chequeEmitido.NumeroCheque = chqp.NumeroDocumento;
                                chequeEmitido.ValorTotal = (double)chqp.ValorTotal;
                                chequeEmitido.PFWinId = chqp.IdDocumento;
                                // Movement date and turno come from the last caixa, while PDV
                                // number, inclusion and deposit dates and payee come from the
                                // picked document.
                                chequeEmitido.DataMovimento = Sistema.UltimoCaixa.DataMovimento;
                                chequeEmitido.Turno = (int)Sistema.UltimoCaixa.Turno;
                                chequeEmitido.NumeroPDV = (short)chqp.NumeroPDV;
                                chequeEmitido.DataInclusao = chqp.DataInclusao;
                                chequeEmitido.DataDeposito = chqp.DataDeposito;
                                chequeEmitido.Nominal = chqp.NomeFavorecido;
                                chequeEmitido.Tipo = "T";
                                chequeEmitido.PreenchidoCFWIN = false;

                                itensTrocoPorForma[FormasTroco.ChequeEmissaoCaixa].ChequesEmitidos.Add(chequeEmitido);
                            }
                        }
                    }
                    else
                    {
                        var erroRetornoChequesProprios = false;
                        var chequesProprios =
                            Cheque.RecuperarChequesPropriosPFWin(
                                out erroRetornoChequesProprios, true, true);
                        // A load error sends the user back to the choice of forms before any
                        // cheque screen is shown.
                        if (erroRetornoChequesProprios)
                        {
                            exibirMensagemEscolherNovamenteFormaTroco = true;
                            continue;
                        }

                        // Here the cheque-data screen receives the own cheques loaded above; the
                        // cheques it returns are matched back to them through PFWinId against
                        // IdDocumento.
                        RetornoComunicacaoUsuario retornoEmissaoCheques =
                            CacheDados.ComunicacaoUsuario.SolicitarDadosChequeTroco(
                                itensTrocoPorForma[FormasTroco.ChequeEmissaoCaixa].Valor, true,
                                chequesProprios);
                        if (retornoEmissaoCheques.Conteudo == null)
                        {
                            exibirMensagemEscolherNovamenteFormaTroco = true;
                            continue;
                        }

                        // Adicionando o cheque na lista de cheques gerados nessa operação
                        foreach (var cheque in retornoEmissaoCheques.Conteudo as List<ChequeEmitido>)
                        {
                            // Example: if the screen returns cheques with PFWinId 7 and 9 but only
                            // document 7 was loaded, only 7 is kept; 9 is skipped and ends up in
                            // neither list.
                            var chequeSelecionadoSAV = chequesProprios.FirstOrDefault(c => c.IdDocumento == cheque.PFWinId);
                            if (chequeSelecionadoSAV == null)
                            {
                                continue;
                            }

                            if (chequesProprioTroco == null)
                            {
                                chequesProprioTroco = new List<DocumentoQuitacaoPostoFacil>();
                            }
                            // The deposit date and payee typed on the screen are written onto the
                            // loaded document before it goes into chequesProprioTroco, so the
                            // caller receives the edited values.
                            chequeSelecionadoSAV.DataDeposito = cheque.DataDeposito;
                            chequeSelecionadoSAV.NomeFavorecido = cheque.Nominal;

                            chequesProprioTroco.Add(chequeSelecionadoSAV);

                            cheque.PFWinId = chequeSelecionadoSAV.IdDocumento;
                            cheque.DataMovimento = Sistema.UltimoCaixa.DataMovimento;
                            cheque.Turno = (int)Sistema.UltimoCaixa.Turno;
                            // PDV number and inclusion date come from the document rather than
                            // from this terminal, unlike cheques typed in the first branch.
                            cheque.NumeroPDV = (short)chequeSelecionadoSAV.NumeroPDV;
                            cheque.DataInclusao = chequeSelecionadoSAV.DataInclusao;
                            cheque.Tipo = "T";
                            cheque.PreenchidoCFWIN = false;

                            itensTrocoPorForma[FormasTroco.ChequeEmissaoCaixa].ChequesEmitidos.Add(cheque);
                        }
                    }
                }
            } while (exibirMensagemEscolherNovamenteFormaTroco);

            // Runs once, after the loop, so only the accepted choice produces a haver; when Haver
            // is absent or zero, haverTroco keeps whatever the caller passed in.
            if (itensTrocoPorForma.ContainsKey(FormasTroco.Haver) &&
                itensTrocoPorForma[FormasTroco.Haver].Valor > 0)
            {
                haverTroco = new HaverAdiantamento();
                haverTroco.EmpresaId = Sistema.IdEmpresa;
                haverTroco.Tipo = TiposHaverAdiantamento.Haver;
                // Client, plate and driver come from the started sale, or else from the
                // payment-exchange operation; with neither, the haver carries none of them, and
                // only a sale supplies the responsible employee.
                if (VendaAtual.Iniciada)
                {
                    haverTroco.Cliente = VendaAtual.Cliente;
                    haverTroco.Placa = VendaAtual.PlacaVeiculo;
                    haverTroco.Motorista = VendaAtual.Motorista;
                    haverTroco.Funcionario = VendaAtual.FuncionarioResponsavel;
                }
                else if (TrocaFormasPgtoAtual != null)
                {
                    haverTroco.Cliente = TrocaFormasPgtoAtual.Cliente;
                    haverTroco.Placa = TrocaFormasPgtoAtual.PlacaVeiculo;
                    haverTroco.Motorista = TrocaFormasPgtoAtual.Motorista;
                }

                haverTroco.Valor = itensTrocoPorForma[FormasTroco.Haver].Valor;
                haverTroco.TipoDocumento = TiposDocumentoHaver.Nota;
                // VendaTroco is set to VendaAtual whichever branch supplied the client data.
                haverTroco.VendaTroco = VendaAtual;
                haverTroco.Caixa = Sistema.UltimoCaixa;
                haverTroco.ColocarNaFilaReplicacao = true;
                haverTroco.DataHoraCPU = DateTime.Now;
                haverTroco.Situacao = SituacoesNotaPrazo.Aberta;
            }

            return true;
        }

        public static TipoItemVenda ObterTipoItemVenda(string codigoFiscal)
        {
            // Classification goes by a case-sensitive prefix test. "C10" gives Combustivel and
            // "S5" gives Loja, while anything else, including "c10" or an empty code, gives
            // NaoDefinido; a null code throws.
            if (codigoFiscal.StartsWith("C"))
            {
                return TipoItemVenda.Combustivel;
            }
            if (codigoFiscal.StartsWith("S"))
            {
                return TipoItemVenda.Loja;
            }

            return TipoItemVenda.NaoDefinido;
        }

        public static void obterDadosBasicosOperacao(
            Data.Venda venda, 
            Data.Receita receita, 
            Data.Quitacao quitacao, 
            TrocaFormasPagamento trocaFormasPgto, 
            out string nomeOperacao, 
            out int idOperacao, 
            out long numeroDocumento)
        {
            // The defaults describe no operation: an empty name, id 0 and document 0. The first
            // non-null argument in the order venda, receita, quitação, troca decides the result,
            // and only a venda supplies a document number, from its NumeroDocumentoFiscal.
            nomeOperacao = string.Empty;
            idOperacao = 0;
            numeroDocumento = 0;
            if (venda != null)
            {
                nomeOperacao = "VENDA";
                idOperacao = venda.Id;
                numeroDocumento = venda.NumeroDocumentoFiscal;
            }
            else if (receita != null)
            {
                nomeOperacao = "RECEITA";
                idOperacao = receita.Id;
            }
            else if (quitacao != null)
            {
                nomeOperacao = "QUITAÇÃO";
                idOperacao = quitacao.Id;
            }
            else if (trocaFormasPgto != null)
            {
                nomeOperacao = "TROCA FORMAS PGTO";
                idOperacao = trocaFormasPgto.Id;
            }
        }

        public static bool VerificarExistenciaOperacaoEmAndamento()
        {
            // A sale counts only once Iniciada is true, while a receita, quitação or payment
            // exchange counts as soon as its object exists; a menu option in progress also counts.
            if (((VendaAtual != null && VendaAtual.Iniciada) || (ReceitaAtual != null) || (QuitacaoAtual != null) || (TrocaFormasPgtoAtual != null) || ExecutandoOpcaoMenu))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Verificar se existe uma operação de recarga de celular em andamento
        /// </summary>
        public static bool VerificarOperacaoRecargaCelularEmAndamento()
        {
            // True only for an open receita with at least one recarga de celular; a null or empty
            // RecargasCelular gives false.
            return (ReceitaAtual != null && !Util.IsNullOrEmpty(ReceitaAtual.RecargasCelular));
        }

        public static void ObterDadosOperacaoAtual(out List<Data.Pagamento> pagamentos, out Data.Cliente cliente, out Conveniado conveniado, out string placaVeiculo, out string marcaVeiculo, out string nomeMotorista, out int km)
        {
            // All outputs start empty, so with no open operation the caller gets nulls and km 0.
            pagamentos = null;
            cliente = null;
            conveniado = null;
            placaVeiculo = null;
            marcaVeiculo = null;
            nomeMotorista = null;
            km = 0;

            // Verificar se existe uma venda em aberto
            if (VendaAtual.Iniciada)
            {
                // ToList gives the caller a new list, so adding or removing entries does not
                // change the operation's own payment collection.
                pagamentos = VendaAtual.Pagamentos.ToList();
                cliente = VendaAtual.Cliente as Data.Cliente;
                conveniado = VendaAtual.Conveniado;
                placaVeiculo = VendaAtual.PlacaVeiculo;
                marcaVeiculo = VendaAtual.MarcaVeiculo;
                nomeMotorista = VendaAtual.Motorista;
                km = VendaAtual.Kilometragem;
            }
            else if (ReceitaAtual != null)
            {
                pagamentos = ReceitaAtual.Pagamentos.ToList();
            }
            else if (QuitacaoAtual != null)
            {
                pagamentos = QuitacaoAtual.Pagamentos.ToList();
                cliente = QuitacaoAtual.Cliente;
            }
            else if (TrocaFormasPgtoAtual != null)
            {
                pagamentos = TrocaFormasPgtoAtual.Pagamentos.ToList();
                cliente = TrocaFormasPgtoAtual.Cliente;
                conveniado = TrocaFormasPgtoAtual.Conveniado;
                placaVeiculo = TrocaFormasPgtoAtual.PlacaVeiculo;
                marcaVeiculo = TrocaFormasPgtoAtual.MarcaVeiculo;
                nomeMotorista = TrocaFormasPgtoAtual.Motorista;
                km = TrocaFormasPgtoAtual.Kilometragem;
            }

            // A client for which ValidarClientePreferencialConsumidor returns true is reported as
            // no client at all.
            if (cliente != null && cliente.ValidarClientePreferencialConsumidor())
            {
                cliente = null;
            }
        }

        internal static bool ContemPagamentoAPrazo(List<Data.Pagamento> pagamentos)
        {
            // Short-circuits: true as soon as a check finds a nota a prazo, carta frete or
            // crediário payment, tested in that order.
            return ContemPagamentoNotaPrazo(pagamentos) || ContemPagamentoCartaFrete(pagamentos) ||
                   ContemPagamentoCrediario(pagamentos);
        }

        public static bool AlterarPrecoUnitarioProduto(bool itemComPrecoEspecial)
        {
            // Price changes are never offered while a perda or consumo próprio operation is being
            // registered.
            if (RegistrandoOperacaoPerdaOuConsumoProprio)
            {
                return false;
            }

            // Otherwise all three must hold: one of the two combo profiles converts to a value
            // above 0, PermitirAlterarPrecoMenorQue is exactly "s", and the item has no special
            // price. Example: combo profiles "1" and "0", permission "s" and a normal item give
            // true; permission "S" gives false, since the comparison is case-sensitive.
            return ((Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PrdVendaComboCobrarSomentePrecoPromoNoCombo)) > 0) || (Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PrdVendaComboUtilizarMenorValorItemAoQuitarCombo)) > 0))
                   && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PermitirAlterarPrecoMenorQue) == "s"
                   && !itemComPrecoEspecial;
        }

        internal static bool VerificarOpcaoDestaqueDescontoAcrescimo(ItemVenda iv)
        {
            // SAT sales always allow the highlight option, before any profile is read.
            if (iv.Venda != null && iv.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.SAT)
            {
                return true;
            }
            var exibirOpcaoDestaque = true;
            // Items with no discount or surcharge keep the default true; otherwise services
            // (Servico with Id above 0) use the Sps profiles and all other items use the Prd
            // profiles.
            if (iv.TipoDescontoAcrescimo != TiposDescontoAcrescimo.NenhumDescontoAcrescimo)
            {
                if (iv.Servico != null && iv.Servico.Id > 0)
                {
                    // && binds tighter than ||, so this reads as (surcharge and its profile is N)
                    // or (discount and its profile is N). The profile is upper-cased, so "n" also
                    // hides the option; example: a service with a discount and SpsDestaqueDesconto
                    // "n" gives false.
                    if (iv.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo &&
                            LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.SpsDestaqueAcrescimo).ToUpper() == "N" ||
                            iv.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto &&
                            LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.SpsDestaqueDesconto).ToUpper() == "N")
                    {
                        exibirOpcaoDestaque = false;
                    }
                }
                else
                {
                    if (iv.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo &&
                            LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PrdDestaqueAcrescimo).ToUpper() == "N" ||
                            iv.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto &&
                            LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PrdDestaqueDesconto).ToUpper() == "N")
                    {
                        exibirOpcaoDestaque = false;
                    }
                }
            }

            return exibirOpcaoDestaque;
        }

        public static void ImprimirComprovantesOperacaoPerdaOuConsumoProprio(Data.Venda venda, PerdaConsumoProprio perdaConsumo)
        {
            var qtdeImpressaoComprovantes = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.QtdeImpressaoComprovantesPerdaConsumoProprio) ?? string.Empty);

            // A count below 1 returns before any status is shown or anything is printed.
            if (qtdeImpressaoComprovantes < 1)
            {
                return;
            }

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo comprovante de Consumo Próprio");

            // Every centred or cut line uses the printer's column count so the text fits the paper
            // width.
            var colunas = ComunicacaoECF.ObterNumeroColunasImpressao();

            var sb = new StringBuilder();
            sb.AppendLine(Util.CentralizarTexto("========================================", colunas));
            sb.AppendLine(Util.CentralizarTexto("***  COMPROVANTE DE CONSUMO PROPRIO  ***", colunas));
            sb.AppendLine(Util.CentralizarTexto("========================================", colunas));
            sb.AppendLine();
            // The movement line is cut and padded to the column width; venda and its Caixa must be
            // set, as they are read directly.
            sb.AppendLine(Util.SubstringEx(string.Format("MOV: {0:dd/MM/yyyy}  TN {1}  PDV {2}  NF: {3}", venda.Caixa.DataMovimento, venda.Caixa.Turno, venda.Caixa.NumeroPDV, venda.NumeroDocumentoFiscal), colunas).PadRight(colunas));
            // The funcionário line needs a responsible employee with Id above 0, and the
            // observation line needs non-blank text; the observation line is appended uncut.
            if (perdaConsumo != null && perdaConsumo.FuncionarioResponsavel != null && perdaConsumo.FuncionarioResponsavel.Id > 0)
            {
                sb.AppendLine(Util.SubstringEx(string.Format("FUNCIONARIO: {0} - {1}", perdaConsumo.FuncionarioResponsavel.Codigo, perdaConsumo.FuncionarioResponsavel.Nome), colunas).PadRight(colunas));
            }
            if (perdaConsumo != null && !Util.IsNullOrTrimEmpty(perdaConsumo.Observacao))
            {
                sb.AppendLine(string.Format("OBSERVACAO.: {0}", perdaConsumo.Observacao));
            }

            var cupomBlocoItens = sb.ToString();

            // The sale's item block is appended to the header text through the ref argument, so
            // the signature lines added next come after the items.
            Venda.AdicionarTextoCupomBlocoItensVenda(ref cupomBlocoItens, venda, false, false, false);

            var sbAssinaturaResponsavel = new StringBuilder();
            sbAssinaturaResponsavel.AppendLine();
            sbAssinaturaResponsavel.AppendLine();
            sbAssinaturaResponsavel.AppendLine();
            sbAssinaturaResponsavel.AppendLine(Util.CentralizarTexto("_____________________________________________", colunas));
            sbAssinaturaResponsavel.AppendLine(Util.CentralizarTexto("(ASSINATURA DO RESPONSAVEL)", colunas));

            var cupomCompleto = cupomBlocoItens + sbAssinaturaResponsavel.ToString();

            // The same text is printed as a separate management report once per requested copy;
            // example: a profile value of 3 prints three reports.
            for (var vezes = 1; vezes <= qtdeImpressaoComprovantes; vezes++)
            {
                ComunicacaoECF.ImprimirRelatorioGerencial(cupomCompleto);
            }

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        /// <summary>
        /// Static properties hold one record describing the last validated sale item, shared by
        /// every caller in the process; each property is set on its own, so nothing here keeps the
        /// fields consistent with one another.
        /// </summary>
        internal static class dadosUltimoItemVendaValidado
        {
            public static int IdEntidade { get; set; }
            public static TiposEntidadeItemVenda TipoEntidade { get; set; }
            public static int NumeroItem { get; set; }
            public static double QuantidadeValidada { get; set; }
            public static int IdVenda { get; set; }
            public static DateTime HoraValidacao { get; set; }
        }
    }
}
