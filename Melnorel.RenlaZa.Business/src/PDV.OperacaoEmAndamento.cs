/*
 * Static helpers of the point-of-sale class that work on the operation in progress, which is held
 * in shared static state (VendaAtual, ReceitaAtual, QuitacaoAtual, TrocaFormasPgtoAtual) alongside
 * the current till in Sistema.UltimoCaixa. The cancel methods always undo payments first and then
 * delete the stored record. Cancelling a receipt collects its deletes, its phone top-up updates
 * and the till cash adjustment into one transaction. TratarFormasTrocoOperacao loops with the
 * operator until a consistent set of change forms is chosen, and returns the chosen cheques and a
 * store-credit record through ref parameters for the caller to persist. The remaining methods
 * report data about the current operation, read profile settings to decide price and discount
 * permissions, and print own-consumption receipts on the fiscal printer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using NHibernate;
using RestSharp;
using System.Data;


namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Provê dados da operação em andamento
    /// </summary>
    public static partial class PDV
    {
        /// <summary>
        /// Returns the PDV with the latest last-sale timestamp, ignoring entries whose timestamp is
        /// not after a fixed cutoff. Returns null when the list is empty or no entry passes the
        /// cutoff.
        /// </summary>
        private static Data.PDV obterPDVRealizouVendaMaisRecente(List<Data.PDV> pdvs)
        {
            return pdvs.Where(p => p.DataHoraUltimaVenda > new DateTime(2015, 1, 1)).OrderByDescending(p => p.DataHoraUltimaVenda).FirstOrDefault();
        }



        /// <summary>
        /// Overload for the normal path, where no replication is being processed.
        /// </summary>
        public static bool VerificarPDVResponsavelFechamentoEncerrantes()
        {
            return VerificarPDVResponsavelFechamentoEncerrantes(false);
        }

        /// <summary>
        /// Verifica se os encerrantes atuais dos bicos é em relação ao PDV que
        /// está executando a rotina.
        /// </summary>
        public static bool VerificarPDVResponsavelFechamentoEncerrantes(bool processandoReplicacao)
        {
            // On the handheld application the answer is always false, so that terminal never takes
            // the closing role and the responsible PDV is not even looked up.
            if (CacheDados.ExecutandoAplicativoPDA) return false;
            
            int pdvRealizandoFechamentoEncerrantes =  RecuperarIdPDVResponsavelFechamentoEncerrantes(processandoReplicacao);

            // True only when the id of the responsible PDV equals this terminal's own
            // Sistema.PDV.Id.
            return pdvRealizandoFechamentoEncerrantes == Sistema.PDV.Id;
        }



        /// <summary>
        /// Recupera o último caixa do PDV responsável pelo fechamento dos encerrantes.
        /// </summary>       
        public static Data.Caixa RecuperarUltimoCaixaPDVResponsavelFechamentoEncerrantes(bool processandoReplicacao, bool recuperarApenasPropriedadesPrincipais)
        {
            int pdvRealizandoFechamentoEncerrantes = RecuperarIdPDVResponsavelFechamentoEncerrantes(processandoReplicacao);

            // The id is narrowed to short for Caixa.RecuperarUltimoCaixa, so it must fit in the
            // short range to name the intended PDV.
            return Caixa.RecuperarUltimoCaixa((short)pdvRealizandoFechamentoEncerrantes, recuperarApenasPropriedadesPrincipais);
        }

        /// <summary>
        /// Cancela as informações de uma quitação
        /// </summary>
        public static void CancelarQuitacao(Data.Quitacao quitacao)
        {
            // Payments are undone before the settlement is deleted. A settlement that was never
            // saved (Id 0) only has its payments undone and nothing is deleted.
            if (!Util.IsNullOrEmpty(quitacao.Pagamentos)) CancelarPagamentos(quitacao);
            if (quitacao.Id > 0) DAO.Excluir(quitacao);
        }

        /// <summary>
        /// Cancela as informações de uma receita
        /// </summary>
        public static void CancelarReceita(Receita receita)
        {
            // The net cash amount is computed before CancelarPagamentos runs on the same
            // Pagamentos list, because it is needed further down to reverse the till's book cash.
            double valorRecebidoDinheiroLiquido = ObterValorRecebidoDinheiroLiquido(receita.Pagamentos, receita.ItensTroco);
            if (!Util.IsNullOrEmpty(receita.Pagamentos)) CancelarPagamentos(receita);
           
            // A receipt that was never saved (Id 0) only has its payments undone, and no database
            // command is issued for it.
            if (receita.Id > 0)
            {
                List<Data.RecargaCelular> recargasAtualizadasCancelamento = null;

                // Every database change below is queued as a command and executed in a single
                // transaction at the end, so the top-up changes, the receipt delete and the till
                // update succeed or fail together.
                List<ComandoBD> comandosAcoesPosteriores = new List<ComandoBD>();
                // Recarga de celulares
                if (Util.IsNullOrEmpty(receita.RecargasCelular)) receita.RecargasCelular = RecargaCelular.RecuperarRecargasCelularVinculadasReceita(receita);
                // If the receipt does not carry its top-ups in memory they are loaded from the
                // database first, so that linked top-ups are never left pointing at a deleted
                // receipt.
                if (!Util.IsNullOrEmpty(receita.RecargasCelular))
                {
                    recargasAtualizadasCancelamento = new List<Data.RecargaCelular>();
                    foreach (Data.RecargaCelular r in receita.RecargasCelular)
                    {
                        // TRANST top-ups are kept as records: they are marked cancelled, detached
                        // from the receipt and remembered for reversal after the commit. Top-ups
                        // of any other modality are simply deleted.
                        if (r.Modalidade == ModalidadesRecargaCelular.TRANST)
                        {
                            r.Situacao = SituacoesRecargaTelefone.Cancelada;
                            r.Receita = null;
                            comandosAcoesPosteriores.Add(new ComandoBD(r, TipoComandoBD.Atualizar));
                            recargasAtualizadasCancelamento.Add(r);
                        }
                        else
                            comandosAcoesPosteriores.Add(new ComandoBD(r, TipoComandoBD.Excluir));
                    }
                }
                // Apaga o registro principal da receita
                comandosAcoesPosteriores.Add(new ComandoBD(receita, TipoComandoBD.Excluir));
                // Desfaz a partida do troco, se exitir
                if (!receita.EmAndamento && valorRecebidoDinheiroLiquido != 0)
                {                    
                    // Diminui o dinheiro contábil do caixa
                    Caixa.AtualizarDinheiroContabilCaixa(Sistema.UltimoCaixa, valorRecebidoDinheiroLiquido, Caixa.TiposAtualizacaoDinheiroContabilCaixa.Subtrair);                    
                    // The book-cash subtraction applies only when the receipt is not EmAndamento
                    // and its net cash is non-zero. For example, a finished receipt with 50.00 net
                    // cash lowers the till's book cash by 50.00. The till is changed in memory and
                    // then saved inside the same transaction.
                    comandosAcoesPosteriores.Add(new ComandoBD(Sistema.UltimoCaixa, TipoComandoBD.Atualizar));
                }

                // Commands run in the order they were queued: top-up updates or deletes first,
                // then the receipt delete, then the till update.
                DAO.ExecutarComandosTransacionados(comandosAcoesPosteriores);
                
                // Reversal of the cancelled top-ups runs only after the transaction has completed,
                // and only when the top-up feature is active. If the transaction throws, no
                // reversal is attempted.
                if (!Util.IsNullOrEmpty(recargasAtualizadasCancelamento) && Sistema.RecargaCelularAtiva) RecargaCelular.DesfazerRecargasCelular(recargasAtualizadasCancelamento);
                 
            }
        }



        /// <summary>
        /// Cancela as informações de uma Troca de forma dpagamento
        /// </summary>
        public static void CancelarTrocaFormasPagamento(TrocaFormasPagamento trocaFormasPgto)
        {
            // Same order as the other cancel methods: payments are undone first, and the record is
            // deleted only when it was saved (Id > 0).
            if (!Util.IsNullOrEmpty(trocaFormasPgto.Pagamentos)) CancelarPagamentos(trocaFormasPgto);
            if (trocaFormasPgto.Id > 0) DAO.Excluir(trocaFormasPgto);
        }

        /// <summary>
        ///  Desfaz a operação de receita em andamento
        /// </summary>
        public static void DesfazerOperacaoReceita()
        {
            // ReceitaAtual is passed as it is and is not cleared here.
            CancelarReceita(ReceitaAtual);
        }

        /// <summary>
        /// Desfaz a operação de quitação em andamento
        /// </summary>
        public static void DesfazerOperacaoQuitacao()
        {
            CancelarQuitacao(QuitacaoAtual);
        }

        /// <summary>
        ///  Desfaz a operação de troca de formas de pagamento em andamento
        /// </summary>
        public static void DesfazerOperacaoTrocaFormasPagamento()
        {
            CancelarTrocaFormasPagamento(TrocaFormasPgtoAtual);
        }

        /// <summary>
        /// Solicita e trata as formas de troco que serão usadas em uma operação qualquer - venda, quitação ou recebimento. 
        /// _Retorna true caso todo o processo tenha sido realizado com sucesso e false caso tenha sido cancelado.
        /// </summary>                    
        public static bool TratarFormasTrocoOperacao(TiposOperacaoGeradoraTroco tipoOperacaoGeradoraTroco, List<Data.Pagamento> pagamentosOperacao, 
                                                    ref List<ValorFormaTroco> formasTrocoOperacao, double valorTotalTroco, 
                                                    ref List<DocumentoQuitacaoPostoFacil> chequesTerceirosTroco, 
                                                    ref List<DocumentoQuitacaoPostoFacil> chequesProprioTroco, ref HaverAdiantamento haverTroco,
                                                    ref Dictionary<FormasTroco, ItemTrocoOperacao> itensTrocoPorForma)
        {
            // Starts as null so that a cancelled call returns false with no change forms. The
            // cheque lists and the store-credit reference are not reset here.
            formasTrocoOperacao = null;
            // Drives the retry loop. Any step below that rejects the operator's choice sets this
            // flag, which shows a notice and asks for the change forms again.
            bool msgEscolhaFormasTrocoNovamente = false;
            do
            {
                if (msgEscolhaFormasTrocoNovamente) CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Por favor, escolha novamente a forma de troco para essa operação", TiposMensagem.Atencao);

                // Solicita o formas e valores de troco que serão usados na operação
                RetornoComunicacaoUsuario ret1 = CacheDados.ComunicacaoUsuario.SolicitarInformeTroco(tipoOperacaoGeradoraTroco, pagamentosOperacao, valorTotalTroco);
                // When the operator cancels, the whole operation is abandoned with false. The one
                // exception is the confirmation path below.
                if (ret1.Resultado == TiposRetornoComunicacaoUsuario.Cancelado)
                {
                    // Caso o usuário esteja cancelando a operação atual e o último pagamento da operação seja um TEF, deverá ser emitida msg de confirmação criada no CF
                    if (!Util.IsNullOrEmpty(pagamentosOperacao) && pagamentosOperacao.Last().FormaPagamento.Classe == ClassesFormaPagamento.CartaoCreditoDebito)
                    {
                        // Confirmation is requested only when the last payment is a card payment
                        // and the operation holds two or more TEF payments. Answering no sets the
                        // flag, and continue jumps to the while check, so the change prompt is
                        // shown again.
                        int qtdPagsTef = Pagamento.ObterQuantidadePagamentosTEF(pagamentosOperacao);
                        if (qtdPagsTef > 1)
                        {
                            if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("ATENÇÃO! Nessa operação foram feitos dois ou mais pagamentos TEF (cartão de crédito ou débito). O cancelamento dessa operação fará com que todos os pagamentos sejam cancelados.\r\n\r\nDeseja realmente cancelar a operação?", TiposMensagem.Duvida))
                            {
                                msgEscolhaFormasTrocoNovamente = true;
                                continue;
                            }
                        }
                    }
                    // Deverá ser cancelada a operação como um todo
                    return false;
                }
                else
                {                    
                    // Cleared on every pass so that amounts and cheques from a rejected attempt
                    // are not added to the new attempt.
                    itensTrocoPorForma.Clear();
                    chequesTerceirosTroco = null;
                    chequesProprioTroco = null;

                    // Recupera as formas e os valores de troco informados
                    formasTrocoOperacao = ret1.Conteudo as List<ValorFormaTroco>;
                    // Reset here so that only checks failing in this pass cause another round.
                    msgEscolhaFormasTrocoNovamente = false;

                    // Cria os ItensTrocoOperacao que relaciona os valores e as formas de troco usadas na operação
                    foreach(ValorFormaTroco vf in formasTrocoOperacao)
                    {
                        // Several entries of the same form are merged into one item per form.
                        if (!itensTrocoPorForma.ContainsKey(vf.Forma))                        
                            itensTrocoPorForma.Add(vf.Forma, new ItemTrocoOperacao() { FormaTroco = vf.Forma });

                        // Merged amounts are summed and rounded to cents. For example, cash
                        // entries of 10.10 and 5.25 give one cash item of 15.35.
                        itensTrocoPorForma[vf.Forma].Valor = Math.Round(itensTrocoPorForma[vf.Forma].Valor + vf.Valor, 2);
                    }

                    // Caso tenha sido informado troco em cheque de terceiro, os cheques serão quitados
                    if (itensTrocoPorForma.ContainsKey(Data.Enum.FormasTroco.ChequeTerceiro) && itensTrocoPorForma[Data.Enum.FormasTroco.ChequeTerceiro].Valor > 0)
                    {                        
                        // Third-party cheques are needed only for a positive amount in that form.
                        // Cancelling the selection or returning no cheques asks for the change
                        // forms again.
                        bool cancelado = false;
                        // Cheques que serão registrados como troco em caixa
                        chequesTerceirosTroco = Cheque.SolicitarSelecaoChequesTerceirosParaQuitacao(itensTrocoPorForma[Data.Enum.FormasTroco.ChequeTerceiro].Valor, "Selecione os cheques para serem quitados (usados como troco)", out cancelado);
                        if (cancelado || Util.IsNullOrEmpty(chequesTerceirosTroco)) msgEscolhaFormasTrocoNovamente = true;
                        else
                        {
                            if (chequesTerceirosTroco.Count == 0)
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum cheque foi selecionado para ser usado como troco.", TiposMensagem.Atencao);
                                msgEscolhaFormasTrocoNovamente = true;
                            }
                        }
                    }

                    // Caso tenha sido informado troco em cheque próprio, os dados do cheque serão informados
                    if (itensTrocoPorForma.ContainsKey(Data.Enum.FormasTroco.ChequeProprio) && itensTrocoPorForma[Data.Enum.FormasTroco.ChequeProprio].Valor > 0)
                    {                        
                        // When automatic own-cheque filling is not set to "s", the operator types
                        // the cheque data. A null result means the dialog was abandoned, which
                        // asks again.
                        if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PreenchimentoChequesProprioAutomatico) != "s")
                        {                       
                            // Solicita os dados dos cheques que serão cadastrados como causa do troco
                            RetornoComunicacaoUsuario ret2 = CacheDados.ComunicacaoUsuario.SolicitarDadosChequeTroco(itensTrocoPorForma[Data.Enum.FormasTroco.ChequeProprio].Valor, false, null);
                            if (ret2.Conteudo == null)
                                msgEscolhaFormasTrocoNovamente = true;
                            else
                            {
                                List<ChequeEmitido> chequesCfWin = ret2.Conteudo as List<ChequeEmitido>;
                                foreach(ChequeEmitido c in chequesCfWin)
                                {
                                    // Each typed cheque is stamped with the current till's
                                    // movement date and shift, this terminal's number, type "T", a
                                    // true filled-in flag and the current time, and is then
                                    // attached to the own-cheque change item.
                                    c.DataMovimento = Sistema.UltimoCaixa.DataMovimento;
                                    c.Turno = Sistema.UltimoCaixa.Turno;
                                    c.NumeroPDV = Sistema.NumeroTerminal;
                                    c.Tipo = "T";
                                    c.PreenchidoCFWIN = true;     
                                    c.DataInclusao =  DateTime.Now;
                                    itensTrocoPorForma[Data.Enum.FormasTroco.ChequeProprio].ChequesEmitidos.Add(c);
                                }
                            }
                        }
                        else
                        {
                            // Verifica se o troco deverá ser atribuído ao último caixa fechado
                            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.VincularChequesTrocoAUltimoCaixaFechado) == "n")
                            {
                                // Cheques que serão registrados como troco em caixa
                                bool cancelado = false;
                                // With automatic filling on and the linking profile set to "n",
                                // existing own-cheque documents are selected. Each one is
                                // converted into a ChequeEmitido built from its account, number,
                                // value and dates.
                                chequesProprioTroco = Cheque.SolicitarSelecaoChequesPropriosParaQuitacao(itensTrocoPorForma[Data.Enum.FormasTroco.ChequeProprio].Valor, "Selecione os cheques para serem quitados (usados como troco)", out cancelado);
                                if (cancelado || Util.IsNullOrEmpty(chequesProprioTroco))
                                    msgEscolhaFormasTrocoNovamente = true;
                                else
                                {
                                    if (chequesProprioTroco.Count == 0)
                                    {
                                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum cheque foi selecionado para ser usado como troco.", TiposMensagem.Atencao);
                                        msgEscolhaFormasTrocoNovamente = true;
                                    }

                                    foreach (DocumentoQuitacaoPostoFacil docQuitPosto in chequesProprioTroco)
                                    {
                                        ChequeEmitido chequeEmitido = new ChequeEmitido();

                                        if (chequesProprioTroco == null)
                                            chequesProprioTroco = new List<DocumentoQuitacaoPostoFacil>();

                                        // Recupera dados complementares do cheque
                                        Data.ContaCorrente conta = ContaCorrente.RecuperarPorId(docQuitPosto.IdContaCorrente);
                                        // A document whose account cannot be found stops the
                                        // conversion with a notice and asks again. Cheques already
                                        // converted in this pass are dropped when the dictionary
                                        // is cleared on the next pass.
                                        if (conta == null)
                                        {
                                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A Conta Corrente " + (docQuitPosto.ContaCorrente ?? "do cheque") + " não foi encontrada");
                                            msgEscolhaFormasTrocoNovamente = true;
                                            break;
                                        }

                                        chequeEmitido.ContaCorrente = conta;
                                        chequeEmitido.NumeroCheque = docQuitPosto.NumeroDocumento;
                                        chequeEmitido.ValorTotal = (double)docQuitPosto.ValorTotal;
                                        chequeEmitido.PFWinId = docQuitPosto.IdDocumento;
                                        // Recupera a data movimento e turno onde o caixa está atribuído
                                        chequeEmitido.DataMovimento = Sistema.UltimoCaixa.DataMovimento;
                                        chequeEmitido.Turno = Sistema.UltimoCaixa.Turno;
                                        // The movement date and shift come from the current till,
                                        // but the PDV number and the inclusion date are taken from
                                        // the selected document, and the filled-in flag is false.
                                        chequeEmitido.NumeroPDV = (short)docQuitPosto.NumeroPDV;
                                        chequeEmitido.DataInclusao = docQuitPosto.DataInclusao;
                                        chequeEmitido.DataDeposito = docQuitPosto.DataDeposito;
                                        chequeEmitido.Nominal = docQuitPosto.NomeFavorecido;
                                        chequeEmitido.Tipo = "T";
                                        chequeEmitido.PreenchidoCFWIN = false;
                                        itensTrocoPorForma[Data.Enum.FormasTroco.ChequeProprio].ChequesEmitidos.Add(chequeEmitido);
                                    }
                                }
                            }
                            else
                            {
                                bool cancelado = false;
                                // With any other linking value, the own-cheque documents are
                                // fetched first and offered inside the data-entry dialog, so the
                                // operator can tie the typed cheques to them. Cancelling the fetch
                                // asks again.
                                List<DocumentoQuitacaoPostoFacil> chequesPropriosPFWin = Cheque.RecuperarChequesPropriosPFWin(out cancelado, true, true);
                                if (!cancelado)
                                {
                                    // Solicita os dados dos cheques que serão cadastrados como causa do troco
                                    RetornoComunicacaoUsuario ret2 = CacheDados.ComunicacaoUsuario.SolicitarDadosChequeTroco(itensTrocoPorForma[Data.Enum.FormasTroco.ChequeProprio].Valor, true, chequesPropriosPFWin);
                                    if (ret2.Conteudo == null) msgEscolhaFormasTrocoNovamente = true;
                                    else
                                    {
                                        List<ChequeEmitido> chequesCfWin = ret2.Conteudo as List<ChequeEmitido>;
                                        foreach (ChequeEmitido cheque in chequesCfWin)
                                        {
                                            string contaCorrente = cheque.ContaCorrente == null ? "" : cheque.ContaCorrente.NumeroContaCorrente;
                                            if (contaCorrente == null) contaCorrente = "";

                                            // Recupera cheques que estão no PostoFácil caso estejam sendo requisitados 
                                            DocumentoQuitacaoPostoFacil cpf = chequesPropriosPFWin.FirstOrDefault(c => c.IdDocumento == cheque.PFWinId);
                                            // Only a typed cheque matched by id to a fetched
                                            // document is kept. An unmatched cheque is not added
                                            // to the change item. The matched document receives
                                            // the deposit date and payee the operator typed, and
                                            // is returned through chequesProprioTroco.
                                            if (cpf != null)
                                            {
                                                if (chequesProprioTroco == null)
                                                    chequesProprioTroco = new List<DocumentoQuitacaoPostoFacil>();

                                                cpf.DataDeposito = cheque.DataDeposito;
                                                cpf.NomeFavorecido = cheque.Nominal;
                                                chequesProprioTroco.Add(cpf);

                                                // Vincula o cheque ao documento recuperado
                                                cheque.PFWinId = cpf.IdDocumento;

                                                // Recupera a data movimento, turno e PDV onde o caixa está atribuído
                                                cheque.DataMovimento = Sistema.UltimoCaixa.DataMovimento;
                                                cheque.Turno = Sistema.UltimoCaixa.Turno;
                                                // The PDV number and inclusion date come from the
                                                // matched document, while the movement date and
                                                // shift come from the current till.
                                                cheque.NumeroPDV = (short)cpf.NumeroPDV;     
                                                cheque.DataInclusao =  cpf.DataInclusao;
                                                cheque.Tipo = "T";
                                                cheque.PreenchidoCFWIN = false;
                                                itensTrocoPorForma[Data.Enum.FormasTroco.ChequeProprio].ChequesEmitidos.Add(cheque);
                                            }
                                        }
                                    }
                                        
                                }
                                else
                                    msgEscolhaFormasTrocoNovamente = true;
                            }
                        }
                    }
                }

            } while (msgEscolhaFormasTrocoNovamente);            

            // Caso tenha sido informado troco em haver, o haver de troco deverá ser gerado
            if (itensTrocoPorForma.ContainsKey(Data.Enum.FormasTroco.Haver) && itensTrocoPorForma[Data.Enum.FormasTroco.Haver].Valor > 0)
            {
                // The store-credit record is built only after the loop has ended successfully, and
                // only for a positive Haver amount. It is not saved here; it is handed back
                // through haverTroco, already flagged for the replication queue and pending.
                haverTroco = new HaverAdiantamento();
                haverTroco.EmpresaId = Sistema.IdEmpresa;
                haverTroco.Tipo = TiposHaverAdiantamento.Haver;
                // VendaAtual must not be null because Iniciada is read first. Customer, plate and
                // driver come from a started sale, otherwise from a payment-method swap. Only a
                // sale supplies the responsible employee, and for a receipt or settlement these
                // fields stay unset.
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
                haverTroco.Valor = itensTrocoPorForma[Data.Enum.FormasTroco.Haver].Valor;
                haverTroco.TipoDocumento = TiposDocumentoHaver.Troco;
                // VendaTroco is set to VendaAtual even when no sale has been started.
                haverTroco.VendaTroco = VendaAtual;
                haverTroco.Caixa = Sistema.UltimoCaixa;
                haverTroco.ColocarNaFilaReplicacao = true;
                haverTroco.DataHoraCPU = DateTime.Now;
                haverTroco.Situacao = SituacoesNotaPrazo.Pendente;
            }
            return true;
        }


        /// <summary>
        /// Obtém o tipo de item a partir de seu código fiscal
        /// </summary>
        public static TipoItemVenda ObterTipoItemVenda(string codigoFiscal)
        {
            // The prefix test is case-sensitive. For example, "C12" gives Produto, "S7" gives
            // Servico, and "c12" or any other prefix gives Indefinido. A null code throws.
            if (codigoFiscal.StartsWith("C"))
                return TipoItemVenda.PRODUTO;
            else if (codigoFiscal.StartsWith("S"))
                return TipoItemVenda.Servico;
            else
                return TipoItemVenda.Indefinido;
        }


        /// <summary>
        /// Obtém os dados básicos da operação em andamento (nome, id e número do documento)
        /// </summary>
        public static void obterDadosBasicosOperacao(Data.Venda venda, Receita receita, Data.Quitacao quitacao, TrocaFormasPagamento trocaFormasPgto, out string nomeOperacao, out int idOperacao, out long numeroDocumento)
        {
            // The arguments are checked in the order sale, receipt, settlement, swap, and the
            // first non-null one wins. Only a sale supplies a document number, so numeroDocumento
            // stays 0 otherwise. When all arguments are null the name is empty and the id is 0.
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

        /// <summary>
        /// Verifica se existe uma operação em andamento
        /// </summary>
        public static bool VerificarExistenciaOperacaoEmAndamento()
        {
            // A sale counts only once it is started. A menu option being executed also counts as
            // an operation in progress, even with no document open.
            if ((VendaAtual == null || !VendaAtual.Iniciada) && ReceitaAtual == null && QuitacaoAtual == null && TrocaFormasPgtoAtual == null && !ExecutandoOpcaoMenu)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Verifica se existe uma operação de receita em andamento e se a mesma contém operação de recarga de celular
        /// </summary>
        public static bool VerificarOperacaoRecargaCelularEmAndamento()
        {
            // True only for a current receipt whose top-up list is non-empty. Top-ups not yet
            // loaded into memory are not seen by this check.
            return ReceitaAtual != null && !Util.IsNullOrEmpty(ReceitaAtual.RecargasCelular);
        }

        /// <summary>
        /// Obtém dados da operação em andamento
        /// </summary>
        public static void ObterDadosOperacaoAtual(out List<Data.Pagamento> pagamentos, out Data.Cliente cliente, out Data.Conveniado conveniado, out string placaVeiculo, out string marcaVeiculo, out string nomeMotorista, out int km, out int horimetro)
        {
            // Outputs start empty and are filled from the first active operation, in the order
            // sale, receipt, settlement, swap. VendaAtual must not be null, since Iniciada is read
            // before the others are considered. Each payment collection is copied into a new list.
            pagamentos = null;
            cliente = null;
            conveniado = null;
            placaVeiculo = null;
            marcaVeiculo = null;
            nomeMotorista = null;
            km = 0;
            horimetro = 0;
            if (VendaAtual.Iniciada)
            {
                pagamentos = VendaAtual.Pagamentos.ToList<Data.Pagamento>();
                // The cast yields null when the sale's customer is not a Cliente.
                cliente = VendaAtual.Cliente as Data.Cliente;
                conveniado = VendaAtual.Conveniado;
                placaVeiculo = VendaAtual.PlacaVeiculo;
                marcaVeiculo = VendaAtual.MarcaVeiculo;
                nomeMotorista = VendaAtual.Motorista;
                km = VendaAtual.Kilometragem;
                horimetro = VendaAtual.Horimetro;
            }
            else if (ReceitaAtual != null)
            {
                // A receipt supplies only its payments; every other output stays null or 0.
                pagamentos = ReceitaAtual.Pagamentos.ToList<Data.Pagamento>();
            }
            else if (QuitacaoAtual != null)
            {
                pagamentos = QuitacaoAtual.Pagamentos.ToList<Data.Pagamento>();
                cliente = QuitacaoAtual.Cliente;
            }
            else if (TrocaFormasPgtoAtual != null)
            {
                // A swap supplies everything a sale does except the hour meter, which stays 0.
                pagamentos = TrocaFormasPgtoAtual.Pagamentos.ToList<Data.Pagamento>();
                cliente = TrocaFormasPgtoAtual.Cliente;
                conveniado = TrocaFormasPgtoAtual.Conveniado;
                placaVeiculo = TrocaFormasPgtoAtual.PlacaVeiculo;
                marcaVeiculo = TrocaFormasPgtoAtual.MarcaVeiculo;
                nomeMotorista = TrocaFormasPgtoAtual.Motorista;
                km = TrocaFormasPgtoAtual.Kilometragem;
            }

            // A customer for which ValidarClientePreferencialConsumidor returns true is reported
            // as no customer.
            if (cliente != null && cliente.ValidarClientePreferencialConsumidor())
                cliente = null;
        }

        /// <summary>
        /// Varifica se uma lista de pagamentos contém pagamentos em Nota a Prazo
        /// </summary>       
        internal static bool ContemPagamentoAPrazo(List<Data.Pagamento> pagamentos)
        {
            // True if any of the three deferred payment kinds is present. The checks short-circuit
            // in the order shown.
            return ContemPagamentoNotaPrazo(pagamentos) || ContemPagamentoCartaFrete(pagamentos) || ContemPagamentoCrediario(pagamentos);
        }

        /// <summary>
        /// Verifica se será possível alterar o preço unitário do produto em uma venda ou quitação
        /// </summary>       
        public static bool AlterarPrecoUnitarioProduto(bool itemComPrecoEspecial)
        {
            // Price changes are never allowed while a loss or own-consumption operation is being
            // registered.
            if (RegistrandoOperacaoPerdaOuConsumoProprio) return false;
                
            // At least one of the day or night increase percentages must be positive. For example,
            // day 0 and night 5 qualify, provided AlterarPrecoUnitarioProdutos is "s" and the item
            // has no special price.
            bool permissaoAcrescimo = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PercentualAcrescimoPrecoUnitarioProduto)) > 0 ||
                                      Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PercentualAcrescimoPrecoUnitarioProdutoNoturno)) > 0;

            return permissaoAcrescimo && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.AlterarPrecoUnitarioProdutos) == "s" && !itemComPrecoEspecial;
        }
        /// <summary>
        /// Verifica permissões do tipo de desconto
        /// </summary>      
        internal static bool VerificarOpcaoDestaqueDescontoAcrescimo(ItemVenda iv)
        {
            // A sale whose fiscal document type is NotaSimplesRemarcadoDestacado allows any
            // adjustment without reading profiles. An item with no sale goes on to the profile
            // checks.
            if (iv.Venda != null && iv.Venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NotaSimplesRemarcadoDestacado)            
                return true;
           
            bool itemDisponivelParaDesconto = true;
            // An item with no adjustment type is always allowed. Otherwise service items (Servico
            // with Id > 0) are checked against the service profiles and everything else against
            // the all-products profiles, and only an explicit "N" in any case blocks the
            // adjustment. For example, a product discount with the all-products discount profile
            // set to "n" returns false.
            if (iv.TipoDescontoAcrescimo != TiposDescontoAcrescimo.Nenhum)
            {
                if (iv.Servico != null && iv.Servico.Id > 0)
                {
                    if ((iv.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PermitirConcessaoDescontoServicos).ToUpper() == "N") ||
                        (iv.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PermitirConcessaoAcrescimoServicos).ToUpper() == "N"))
                    {
                        itemDisponivelParaDesconto = false;
                    }
                }
                else
                {
                    if ((iv.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PermitirConcessaoDescontoProdutosTodos).ToUpper() == "N") ||
                        (iv.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PermitirConcessaoAcrescimoProdutosTodos).ToUpper() == "N"))
                    {
                        itemDisponivelParaDesconto = false;
                    }
                }
            }
            return itemDisponivelParaDesconto;
        }

        public static void ImprimirComprovantesOperacaoPerdaOuConsumoProprio(Data.Venda venda, PerdaConsumoProprio perdaConsumo)
        {
            // The number of copies comes from a profile. Any value below 1 prints nothing and
            // shows no status message.
            int numComprovantes = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.QtdViasComprovantePerdaConsumoProprio) ?? String.Empty);
            if (numComprovantes < 1)
                return;

            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo comprovante de Consumo Próprio");
            // The printer's column count sets the width used to centre, cut and pad the header
            // lines.
            int qtdColunasImpressao = ComunicacaoECF.ObterNumeroColunasImpressao();

            // Monta o cabeçalho do consumo
            StringBuilder strb = new StringBuilder();
            strb.AppendLine(Util.CentralizarTexto("========================================", qtdColunasImpressao));
            strb.AppendLine(Util.CentralizarTexto("***  COMPROVANTE DE CONSUMO PROPRIO  ***", qtdColunasImpressao));
            strb.AppendLine(Util.CentralizarTexto("========================================", qtdColunasImpressao));
            strb.AppendLine();
            // This line is cut to the print width and then padded to it, so it always fills
            // exactly one printed row. venda.Caixa must not be null.
            strb.AppendLine(Util.SubstringEx(String.Format("MOV: {0:dd/MM/yyyy}  TN {1}  PDV {2}  NF: {3}",
                venda.Caixa.DataMovimento, venda.Caixa.Turno, venda.Caixa.NumeroPDV, venda.NumeroDocumentoFiscal), qtdColunasImpressao).PadRight(qtdColunasImpressao));
            // The employee line is printed only for a responsible employee with a positive id. The
            // observation line is neither cut nor padded.
            if (perdaConsumo != null && perdaConsumo.FuncionarioResponsavel != null && perdaConsumo.FuncionarioResponsavel.Id > 0)
                strb.AppendLine(Util.SubstringEx(String.Format("FUNCIONARIO: {0} - {1}", perdaConsumo.FuncionarioResponsavel.Codigo, perdaConsumo.FuncionarioResponsavel.Nome), qtdColunasImpressao).PadRight(qtdColunasImpressao));
            if (perdaConsumo != null && !Util.IsNullOrTrimEmpty(perdaConsumo.Observacao))
                strb.AppendLine(String.Format("OBSERVACAO.: {0}", perdaConsumo.Observacao));

            // The header is turned into a string so the items block can be appended to it through
            // the ref parameter on the next call.
            string conteudoCupom = strb.ToString();

            // Adiciona itens venda no texto
            Venda.AdicionarTextoCupomBlocoItensVenda(ref conteudoCupom, venda, false, false, false);

            // Three blank lines leave room above the signature line, which is centred like the
            // header.
            StringBuilder ass = new StringBuilder();
            ass.AppendLine();
            ass.AppendLine();
            ass.AppendLine();
            ass.AppendLine(Util.CentralizarTexto("_____________________________________________", qtdColunasImpressao));
            ass.AppendLine(Util.CentralizarTexto("(ASSINATURA DO RESPONSAVEL)", qtdColunasImpressao));

            string conteudoFinalCupom = conteudoCupom + ass.ToString();

            // The same text is printed once per copy, each as a separate management report. For
            // example, a profile value of 2 prints two reports.
            for (int i = 1; i <= numComprovantes; i++)
                ComunicacaoECF.ImprimirRelatorioGerencial(conteudoFinalCupom);

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
        }

        public static String ExcluiICMSPISCOFIS()
        {
            // Reads the value of a fixed company profile id directly through the session. No row
            // or an empty value yields "N"; otherwise the stored text is returned unchanged.
            String icmsPisCofinsD = Sistema.Sessao.QueryOver<PerfilEmpresa>().Where(n => n.PerfilId == 290).Select(n => n.Valor).SingleOrDefault<String>();
            if (String.IsNullOrEmpty(icmsPisCofinsD))
                icmsPisCofinsD = "N";
            return icmsPisCofinsD;
        }
    }
}
