/*
 * Records and cancels sales and the fuel, payment, stock and pre-account records tied to them.
 * Each public method collects ComandoBD entries in a list and hands them to
 * DAO.ExecutarComandosTransacionados, so all the writes in one call go through together. Salvar
 * stores a sale, its walk-in customer, SAT document and loyalty points; two more methods store
 * manual-entry sales and pending-receipt invoices, creating or updating their fueling records.
 * Cancelar picks the cancelled status from the status the sale had before, undoes fueling,
 * payment, cash and pre-account effects inside the transaction, then returns stock, clears TEF
 * pendencies, loyalty points and emails after the commit.
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using System.Linq;

namespace Melnorel.RenlaZa.Business {
    public partial class Venda {
        /// <summary>
        /// Builds the command list for a sale and runs it in one transaction, except on the PDA
        /// app, where the sale goes to PreConta.RegistrarInicioPreConta with the card being edited
        /// and the collected commands are not run here.
        /// </summary>
        public static void Salvar(Data.Venda venda) {
            List<ComandoBD> comandos = new List<ComandoBD>();

            // Traces the GUID state when extra logging is turned on; it uses the Erro log type
            // even though nothing has failed.
            if(CacheDados.GerarLogsAdicionais) {
                Util.GerarLog(TiposLog.Erro, "GUID da venda: " + venda.Guid + " vazio? " + venda.Guid.Equals(Guid.Empty));
            }
            if(CacheDados.ExecutandoAplicativoPDV) {
                // Tratamento implementado para evitar que ocorra nota duplicada se o processo pare no meio da finalização da venda
                // (por exemplo, se ocorrer uma falha para o caso de cupons eletrônicos, ou se o computador desligue).
                if(venda.Guid.Equals(Guid.Empty)) {
                    // Only the PDV app assigns a GUID, and only when none is set yet, so saving
                    // the same sale again keeps its first GUID.
                    venda.Guid = Guid.NewGuid();
                    if(CacheDados.GerarLogsAdicionais) {
                        Util.GerarLog(TiposLog.Erro, "Preencheu GUID da venda: " + venda.Guid + " vazio? " + venda.Guid.Equals(Guid.Empty));
                    }
                }
            }
            // Preencher o nome do caminhonheiro na venda conforme o tipo de venda
            if(venda.TipoVenda == TiposVenda.NotaFiscalPrazo || venda.TipoVenda == TiposVenda.AcobertamentoNotaFiscalPendente) {
                // Both of these sale types get the fixed driver text instead of a real name.
                venda.Motorista = "SALDO NF";
            }
            if (venda.ClienteAvulso != null) {
                // The walk-in customer is added before the sale, so it is written first in the
                // transaction.
                comandos.Add(new ComandoBD { Objeto = venda.ClienteAvulso, TipoComando = TipoComandoBD.InserirOuAtualizar });
            }
            // A SAT fiscal document is attached only when SAT is active, the sale is not a quote,
            // and the current fiscal document type is CFeSAT or UltimaVenda.
            if(Sistema.SATAtivo && venda.TipoVenda != TiposVenda.Orcamento) {
                if(DocumentoFiscal.TipoDocumentoFiscalAtual == TiposDocumentoFiscal.CFeSAT || DocumentoFiscal.TipoDocumentoFiscalAtual == TiposDocumentoFiscal.UltimaVenda) {
                    if(venda.DocumentoFiscal == null) {
                        // An existing document is reused and only its SAT equipment data is
                        // refreshed; a new CFeSAT is created only when the sale has none.
                        venda.DocumentoFiscal = new CFeSAT();
                    }
                    (venda.DocumentoFiscal as CFeSAT).DadosSAT = ComunicacaoSAT.DadosEquipamentoSAT;
                    // The document command comes before the sale's own command, so the document is
                    // written first in the transaction.
                    comandos.Add(new ComandoBD(venda.DocumentoFiscal, TipoComandoBD.InserirOuAtualizar));
                }
            }
            // The sale itself is always queued, whatever branches ran above.
            comandos.Add(new ComandoBD(venda, TipoComandoBD.InserirOuAtualizar));
            if(CacheDados.ExecutandoAplicativoPDA) {
                PreConta.RegistrarInicioPreConta(PDV.FichaEmEdicao, venda);
            } else {
                // Loyalty point records are queued only when a controller exists and its
                // dictionary has entries; each value is added as a plain insert, not an upsert.
                if(venda.ControlePontuacaoProgramasFidelidade != null && !venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade.IsNullOrEmpty()) {
                    foreach (var dadosPrograma in venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade.Values) {
                        comandos.Add(new ComandoBD(dadosPrograma, TipoComandoBD.Inserir));
                    }
                }
                // Customer, fiscal document, sale and loyalty points all go through in this one
                // call.
                DAO.ExecutarComandosTransacionados(comandos);
            }
        }

        /// <summary>
        /// Shortcut for an ordinary cancellation: it is not caused by a TEF failure, and TEF
        /// pendencies are cleared.
        /// </summary>
        public static void Cancelar(Data.Venda venda) {
            Cancelar(venda, false, true);
        }

        /// <summary>
        /// Saves a manual-entry sale, its items and the fueling records each item points to, all in
        /// one transaction.
        /// </summary>
        public static void SalvarVendaLancamentoManual(VendaLancamentoManual vendaLancamentoManual) {
            List<ComandoBD> comandos = new List<ComandoBD>();
            comandos.Add(new ComandoBD { Objeto = vendaLancamentoManual, TipoComando = TipoComandoBD.InserirOuAtualizar });
            // Each item can carry a fueling record, a pending fueling record, both, or neither;
            // the item itself is always queued after them.
            foreach(var itemVendaLancamentoManual in vendaLancamentoManual.Itens) {
                if(itemVendaLancamentoManual.Abastecimento != null) { //Se for abastecimento normal, atualizar o abastecimento
                    itemVendaLancamentoManual.Abastecimento.Situacao = SituacoesAbastecimentoAutomacao.RegistroVenda;
                    itemVendaLancamentoManual.Abastecimento.NumeroDocumentoFiscal = vendaLancamentoManual.Numero;
                    // The hash is computed only after the status and document number are assigned,
                    // so it is taken over the updated record.
                    itemVendaLancamentoManual.Abastecimento.HashCodePAFECF = Fiscal.GerarHashCodePAFECF(itemVendaLancamentoManual.Abastecimento);
                    comandos.Add(new ComandoBD { Objeto = itemVendaLancamentoManual.Abastecimento, TipoComando = TipoComandoBD.InserirOuAtualizar });
                }
                if(itemVendaLancamentoManual.AbastecimentoPendente != null) { //Se for abastecimento pendente, atualizar o abastecimento e o abastecimento automação vinculado
                    // The pending record is linked to the automation record only when that record
                    // carries a pending-record ID above zero.
                    if(itemVendaLancamentoManual.Abastecimento != null && itemVendaLancamentoManual.Abastecimento.IdAbastecimentoPendente > 0) {
                        itemVendaLancamentoManual.AbastecimentoPendente.AbastecimentoAutomacao = itemVendaLancamentoManual.Abastecimento;
                    }
                    itemVendaLancamentoManual.AbastecimentoPendente.Situacao = SituacoesAbastecimentoPendente.VendaRegistrada;
                    itemVendaLancamentoManual.AbastecimentoPendente.NumeroPDV = Sistema.NumeroTerminal;
                    // The pending record points back to the manual sale through its current Id
                    // value.
                    itemVendaLancamentoManual.AbastecimentoPendente.IdVenda = vendaLancamentoManual.Id;
                    if(itemVendaLancamentoManual.AbastecimentoPendente.Funcionario == null || itemVendaLancamentoManual.AbastecimentoPendente.Funcionario.Id <= 0) {
                        // Com o mapeamento atual do projeto, o NHibernate reclama de um valor inválido para o tipo pt_br.cfmelnorel.BusinessData.Funcionario
                        itemVendaLancamentoManual.AbastecimentoPendente.Funcionario = null;
                    }
                    // Same rule as for Funcionario: a customer reference with an Id of zero or
                    // less is replaced by null before saving.
                    if(itemVendaLancamentoManual.AbastecimentoPendente.ClienteConveniado == null || itemVendaLancamentoManual.AbastecimentoPendente.ClienteConveniado.Id <= 0) {
                        itemVendaLancamentoManual.AbastecimentoPendente.ClienteConveniado = null;
                    }
                    comandos.Add(new ComandoBD { Objeto = itemVendaLancamentoManual.AbastecimentoPendente, TipoComando = TipoComandoBD.InserirOuAtualizar });
                }
                // Sets the back-reference on the item before it is queued, so the item row is
                // linked to its sale.
                itemVendaLancamentoManual.VendaLancamentoManual = vendaLancamentoManual;
                comandos.Add(new ComandoBD { Objeto = itemVendaLancamentoManual, TipoComando = TipoComandoBD.InserirOuAtualizar });
            }
            // Runs the sale, the fueling updates and the item commands in this single call.
            DAO.ExecutarComandosTransacionados(comandos);
        }

        /// <summary>
        /// Creates one pending fueling record and one automation record for each invoice item, sets
        /// their meter readings, then saves everything in one transaction.
        /// </summary>
        public static void SalvarNotaFiscalCupomPendente(NotaFiscalAcobertamentoCupomPendente notaFiscalCupomPendente, Boolean reservarAbastecimentosParaVenda, Double encerranteInicialAbastecimentos) {
            List<ComandoBD> comandos = new List<ComandoBD>();
            comandos.Add(new ComandoBD { Objeto = notaFiscalCupomPendente, TipoComando = TipoComandoBD.InserirOuAtualizar });
            // Holds the running meter reading for each nozzle ID, so items on the same nozzle
            // follow on from each other.
            var encerrantesIniciaisAbastecimentos = new Dictionary<Int32, Double>();
            // Asks the generator for Itens.Count IDs and subtracts Count minus 1. If the call
            // returns the last ID of the block, this gives the first: for 3 items and a return of
            // 103, the records get 101, 102 and 103.
            var IdAbastecimentoPendente = DAO.ObterProximoIdTabela(Sistema.Sessao, "GEN_ABASTECIMENTO_PENDENTE_ID", notaFiscalCupomPendente.Itens.Count) - (notaFiscalCupomPendente.Itens.Count - 1);
            foreach (var itemNotaFiscalCupomPendente in notaFiscalCupomPendente.Itens) {
                Double encerranteAbastecimento;
                // The first item on a nozzle starts from the given initial reading; later items on
                // that nozzle start where the one before ended. Every new nozzle starts from the
                // same given value.
                if(encerrantesIniciaisAbastecimentos.ContainsKey(itemNotaFiscalCupomPendente.Bico.Id)) {
                    encerranteAbastecimento = encerrantesIniciaisAbastecimentos[itemNotaFiscalCupomPendente.Bico.Id];
                } else {
                    encerranteAbastecimento = encerranteInicialAbastecimentos;
                    encerrantesIniciaisAbastecimentos.Add(itemNotaFiscalCupomPendente.Bico.Id, encerranteAbastecimento);
                }
                var abastecimentoPendente = new AbastecimentoPendente();
                abastecimentoPendente.Id = IdAbastecimentoPendente++;
                abastecimentoPendente.Bico = itemNotaFiscalCupomPendente.Bico;
                abastecimentoPendente.Combustivel = itemNotaFiscalCupomPendente.Combustivel;
                abastecimentoPendente.DataHora = DateTime.Now;
                abastecimentoPendente.DataHoraAutomacao = DateTime.Now;
                abastecimentoPendente.EncerranteInicial = encerranteAbastecimento;
                // Worked example: start 1000.0, quantities 20.5 and 10 on the same nozzle give the
                // ranges 1000.0–1020.5 and 1020.5–1030.5, each rounded to three decimals.
                encerranteAbastecimento = Math.Round(encerranteAbastecimento + itemNotaFiscalCupomPendente.Quantidade, 3);
                encerrantesIniciaisAbastecimentos[itemNotaFiscalCupomPendente.Bico.Id] = encerranteAbastecimento;
                abastecimentoPendente.EncerranteFinal = encerranteAbastecimento;
                abastecimentoPendente.PrecoUnitario = itemNotaFiscalCupomPendente.PrecoUnitario;
                abastecimentoPendente.Quantidade = itemNotaFiscalCupomPendente.Quantidade;
                // Reserving marks the record as pending in a sale and stamps this terminal's
                // number on it; otherwise it stays as plain pending with no terminal.
                if(reservarAbastecimentosParaVenda) {
                    abastecimentoPendente.Situacao = SituacoesAbastecimentoPendente.PendenteEmVenda;
                    abastecimentoPendente.NumeroPDV = Sistema.NumeroTerminal;
                } else {
                    abastecimentoPendente.Situacao = SituacoesAbastecimentoPendente.Pendente;
                }
                abastecimentoPendente.ValorTotal = itemNotaFiscalCupomPendente.ValorTotal;
                // The generated records are flagged so that they do not update the nozzle's last
                // meter reading.
                abastecimentoPendente.NaoAtualizarUltimoEncerrante = true;

                // The automation record is built from the pending record only after all of its
                // fields are filled in, and both the pending record and the invoice item point to
                // it.
                var abastecimentoAutomacao = new AbastecimentoAutomacao(abastecimentoPendente);
                abastecimentoPendente.AbastecimentoAutomacao = abastecimentoAutomacao;
                itemNotaFiscalCupomPendente.AbastecimentoAutomacao = abastecimentoAutomacao;

                itemNotaFiscalCupomPendente.NotaFiscalAcobertamentoCupomPendente = notaFiscalCupomPendente;

                // The commands are queued in this order for each item: pending record, then
                // automation record, then invoice item.
                comandos.Add(new ComandoBD { Objeto = abastecimentoPendente, TipoComando = TipoComandoBD.Inserir });
                comandos.Add(new ComandoBD { Objeto = abastecimentoAutomacao, TipoComando = TipoComandoBD.Inserir });
                comandos.Add(new ComandoBD { Objeto = itemNotaFiscalCupomPendente, TipoComando = TipoComandoBD.InserirOuAtualizar });
            }
            DAO.ExecutarComandosTransacionados(comandos);
        }

        /// <summary>
        /// Releases pending fuelings that were reserved for a sale and sets them back to plain
        /// pending, with no sale and no terminal.
        /// </summary>
        public static void DesfazerReservaAbastecimentoParaVenda(List<AbastecimentoPendente> abastecimentosPendentesSelecionados) {
            // A null or empty list returns early, so no transaction is run.
            if(abastecimentosPendentesSelecionados.IsNullOrEmpty()) {
                return;
            }
            List<ComandoBD> comandos = new List<ComandoBD>();
            foreach(var abastecimentoPendente in abastecimentosPendentesSelecionados) {
                // Each record is checked again for this terminal, and only records where a sale is
                // still allowed are released; the others are left as they are.
                var dadosVerificacaoVenda = Abastecimento.ConsultarSituacaoAbastecimentoPendente(abastecimentoPendente.Id, Sistema.NumeroTerminalConvertido);
                if(dadosVerificacaoVenda.VendaPermitida) {
                    if(abastecimentoPendente.Funcionario == null || abastecimentoPendente.Funcionario.Id <= 0) {
                        // Com o mapeamento atual do projeto, o NHibernate reclama de um valor inválido para o tipo pt_br.cfmelnorel.BusinessData.Funcionario
                        abastecimentoPendente.Funcionario = null;
                    }
                    if(abastecimentoPendente.ClienteConveniado == null || abastecimentoPendente.ClienteConveniado.Id <= 0) {
                        abastecimentoPendente.ClienteConveniado = null;
                    }
                    // The automation reference is cleared the same way as Funcionario and
                    // ClienteConveniado when its Id is zero or less.
                    if(abastecimentoPendente.AbastecimentoAutomacao == null || abastecimentoPendente.AbastecimentoAutomacao.Id <= 0) {
                        abastecimentoPendente.AbastecimentoAutomacao = null;
                    }
                    abastecimentoPendente.Situacao = SituacoesAbastecimentoPendente.Pendente;
                    abastecimentoPendente.IdVenda = 0;
                    abastecimentoPendente.NumeroPDV = 0;
                    comandos.Add(new ComandoBD { Objeto = abastecimentoPendente, TipoComando = TipoComandoBD.InserirOuAtualizar });
                }
            }
            // Runs even if no record qualified, in which case the command list is empty.
            DAO.ExecutarComandosTransacionados(comandos);
        }

        /// <summary>
        /// Cancels a sale. The status it had before decides the new status, which related records
        /// are reversed, and whether pre-accounts are reopened. Database changes are committed
        /// first, and the stock, TEF, loyalty, email and alert steps run afterward.
        /// </summary>
        public static void Cancelar(Data.Venda venda, Boolean cancelamentoDevidoFalhaTEF, Boolean cancelarPendenciasTEF) {
            // Saved before the status is changed below; every later branch goes by this value, not
            // by venda.Situacao.
            SituacoesVenda situacaoAntesCancelamento = venda.Situacao;
            var idItensPreContaReabertas = new List<Int32>();

            if(venda.Situacao == SituacoesVenda.EmFinalizacao) { //Se foi cancelamento de uma venda que estava em definição de reemissão, cancelar as pendências TEF sempre
                cancelarPendenciasTEF = true;
            }

            List<ComandoBD> comandos = new List<ComandoBD>();
            // Mapping: a sale that was still being finalized becomes CanceladaReembolso, except
            // for loss/own-use operations, which become CanceladaEstorno; every other sale becomes
            // CanceladaEstorno.
            if(situacaoAntesCancelamento == SituacoesVenda.EmFinalizacao) {
                if (venda.TipoVenda == TiposVenda.OperacaoPerdaConsumoProprio) {
                    venda.Situacao = SituacoesVenda.CanceladaEstorno;
                } else {                    
                    venda.Situacao = SituacoesVenda.CanceladaReembolso;
                }
            } else {
                venda.Situacao = SituacoesVenda.CanceladaEstorno;
            }
            Boolean vendaCorrenteAcabouDeSerEfetuada = false;
            IList<Data.FichaPreConta> fichasReservadasPorOutrosClientes = new List<Data.FichaPreConta>();
            IList<Data.PreConta> preContasReabertas = new List<Data.PreConta>();
            // The pre-account reopening for finished sales applies only on the PDV, only to sales
            // that were Efetuada, and only when the cancellation authorization profile reads "s"
            // in any letter case.
            if(CacheDados.ExecutandoAplicativoPDV
                && situacaoAntesCancelamento == SituacoesVenda.Efetuada
                && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.AutorizacaoCancelamentoVenda).ToLower() == "s") {
                // Recuperar o ID da venda atual para verificar se foi uma venda efetivada nessa sessão do programa.
                vendaCorrenteAcabouDeSerEfetuada = RecuperarIdUltimaVendaEfetuadaNestePDV() == venda.Id;
                if(vendaCorrenteAcabouDeSerEfetuada) { // Caso tenha sida a mesma sessão do PDV, vamos reabrir as pré-contas
                    // Fills preContasReabertas and returns the IDs of the pre-account items they
                    // hold; later steps use these IDs to decide fueling status and stock
                    // reservation.
                    idItensPreContaReabertas = obterIdsItemPreContaPreContasReabertasEPreContasBaixadasPorVenda(venda, out preContasReabertas);
                }
            }
            // The sale is queued first, so its new status is written before the related records.
            comandos.Add(new ComandoBD { Objeto = venda, TipoComando = TipoComandoBD.InserirOuAtualizar });
            foreach (var itemVenda in venda.Itens) {
                // Comandos para atualizar o estoque dos tanques de combustível se necessário (combustíveis vendidos manualmente)
                if (CacheDados.ExecutandoAplicativoPDV && itemVenda.Situacao == SituacoesItemVenda.Efetuado &&
                    itemVenda.Bico != null && itemVenda.Bico.Id > 0 &&
                    (itemVenda.AbastecimentoAutomacao == null || itemVenda.AbastecimentoAutomacao.Id <= 0)) {
                    // Fuel sold by hand on a nozzle without an automation record gets a tank stock
                    // movement command, passing true as the last argument.
                    EstoqueTanqueCombustivel.PrepararComandoAtualizacaoMovimentoCombustivel_VendaSemAutomacao(ref comandos, venda, itemVenda, true);
                }
                
                // Comandos para reabrir os abastecimentos da venda (itens efetados ou de ficha baixada na venda que foi cancelada).
                if (itemVenda.Situacao == SituacoesItemVenda.Efetuado || 
                   (itemVenda.IdItemPreContaOrigem > 0 && situacaoAntesCancelamento != SituacoesVenda.Efetuada)) {
                   
                    // Comando para atualizar o registro de AbastecimentoAutomacao para "Cancelado".
                    if (itemVenda.AbastecimentoAutomacao != null && itemVenda.AbastecimentoAutomacao.Id > 0) {
                        // Marks the automation record as cancelled and clears its document number.
                        itemVenda.AbastecimentoAutomacao.Situacao = SituacoesAbastecimentoAutomacao.Cancelado;
                        itemVenda.AbastecimentoAutomacao.NumeroDocumentoFiscal = 0;
                        comandos.Add(new ComandoBD { Objeto = itemVenda.AbastecimentoAutomacao, TipoComando = TipoComandoBD.InserirOuAtualizar });
                    }

                    // Comandos para reverter o registro de AbastecimentoPendente ao estado primário (Pendente) ou criar um registro caso não exista.
                    if(itemVenda.AbastecimentoAutomacao != null && itemVenda.AbastecimentoAutomacao.IdAbastecimentoPendente > 0) {
                        var inserirAbastecimentoPendente = false;
                        // Looks up the pending record by its ID; if it no longer exists, a new one
                        // is built from the automation record and inserted instead of updated.
                        var abastecimentoPendente = DAO.RecuperarUnico<AbastecimentoPendente>(itemVenda.AbastecimentoAutomacao.IdAbastecimentoPendente);
                        if(abastecimentoPendente != null) {
                            abastecimentoPendente.Situacao = SituacoesAbastecimentoPendente.Pendente;
                            abastecimentoPendente.IdVenda = 0;
                            abastecimentoPendente.NumeroPDV = 0;
                        } else {
                            abastecimentoPendente = new AbastecimentoPendente(itemVenda.AbastecimentoAutomacao);
                            inserirAbastecimentoPendente = true;
                        }
                        if((itemVenda.IdItemPreContaOrigem > 0 && situacaoAntesCancelamento == SituacoesVenda.EmFinalizacao)
                            || (itemVenda.IdItemPreContaOrigem > 0 && situacaoAntesCancelamento == SituacoesVenda.Efetuada && vendaCorrenteAcabouDeSerEfetuada && idItensPreContaReabertas.Contains(itemVenda.IdItemPreContaOrigem))) {
                            // Caso seja cancelamento de venda que efetuou baixa de pré-conta com abastecimento OU foi efetivada agora nesse PDV e a pré-conta que estava baixada foi reaberta,
                            // o abastecimento pendente deve ficar "PendenteEmVenda" para que ao iniciar a "finalização" da pré-conta
                            // seja possível já selecionar ele para o pagamento.
                            abastecimentoPendente.Situacao = SituacoesAbastecimentoPendente.PendenteEmVenda;
                            // The reserved record takes the terminal number stored on the sale
                            // item.
                            abastecimentoPendente.NumeroPDV = itemVenda.NumeroTerminal;
                        }
                        comandos.Add(new ComandoBD { Objeto = abastecimentoPendente, TipoComando = inserirAbastecimentoPendente ? TipoComandoBD.Inserir : TipoComandoBD.InserirOuAtualizar });
                    }
                }
            }

            // Comandos para retornar os encerrantes originais após cancelar venda de combustíveis sem automação.
            if(CacheDados.ExecutandoAplicativoPDV && Fiscal.VerificarAtivacaoCalculoEncerranteAbastecimentoSemAutomacao()) {
                // Adds the commands that roll back the meter readings of fuel sold by hand; the
                // helper checks the same two conditions again before doing anything.
                obterComandosRetornoEncerrantesAbastecimentosSemAutomacao(venda, ref comandos);
            }

            // On the PDA app the card being edited is freed, and payments, cash and pre-account
            // reopening are not handled here.
            if(CacheDados.ExecutandoAplicativoPDA) {
                if(PDV.FichaEmEdicao != null && PDV.FichaEmEdicao.Id > 0) {
                    if(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.AccessoryControl1) == "s") { //Envio imediato das ordens de serviço (kits de combustíveis e serviços)
                        PDV.FichaEmEdicao.PreConta.Situacao = venda.Situacao;
                        FilaProducao.EnviarOrdemProducao(PDV.FichaEmEdicao, ref comandos);
                    }
                    if(Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.IdTipoEntradaVendaDependenteControleExternoPreContas)) > 0) {
                        // Undoes an external pre-account settlement only when the profile holds an
                        // entry type ID above zero.
                        PreConta.DesfazerBaixaPreContaExterna(PDV.VendaAtual);
                    }
                    PDV.FichaEmEdicao.PreConta = null;
                    PDV.FichaEmEdicao.NumeroTerminalEditando = 0;
                    PDV.FichaEmEdicao.Situacao = SituacoesFichaPreConta.Livre; //Libera a ficha
                    // The freed card is saved as an update; removing the item transfers for that
                    // card and informing the turnstile follow after it.
                    comandos.Add(new ComandoBD(PDV.FichaEmEdicao, TipoComandoBD.Atualizar));
                    PreConta.PrepararExclusaoTransferenciasItensParaFicha(PDV.FichaEmEdicao, ref comandos);
                    ComunicacaoCatraca.InformarEncerramentoConsumoFicha(PDV.FichaEmEdicao, venda);
                }
            } else {
                // For each payment only the first matching detail is handled, in this order:
                // cheques, then credit note, then freight letters.
                foreach (var pagamento in venda.Pagamentos) {
                    if(pagamento.DetalhePgtoCheques != null && pagamento.DetalhePgtoCheques.Cheques != null) {
                        foreach (var cheque in pagamento.DetalhePgtoCheques.Cheques) {
                            cheque.Situacao = SituacoesCheque.Extornado;
                            comandos.Add(new ComandoBD(cheque, TipoComandoBD.Atualizar));
                        }
                    } else if (pagamento.DetalhePgtoNotaPrazo != null && pagamento.DetalhePgtoNotaPrazo.Id > 0) {
                        // The installments are cancelled when there are any; the request itself is
                        // cancelled in every case.
                        if(!pagamento.DetalhePgtoNotaPrazo.Requisicao.Parcelas.IsNullOrEmpty()) {
                            foreach(var parcela in pagamento.DetalhePgtoNotaPrazo.Requisicao.Parcelas) {
                                parcela.Situacao = SituacoesNotaPrazo.Cancelada;
                                comandos.Add(new ComandoBD(parcela, TipoComandoBD.Atualizar));
                            }
                        }
                        pagamento.DetalhePgtoNotaPrazo.Requisicao.Situacao = SituacoesNotaPrazo.Cancelada;
                        comandos.Add(new ComandoBD(pagamento.DetalhePgtoNotaPrazo.Requisicao, TipoComandoBD.Atualizar));
                    } else if (pagamento.DetalhePgtoCartasFrete != null && pagamento.DetalhePgtoCartasFrete.CartasFrete != null) {
                        foreach (var cartaFrete in pagamento.DetalhePgtoCartasFrete.CartasFrete) {
                            cartaFrete.Situacao = SituacoesNotaPrazo.Cancelada;
                            comandos.Add(new ComandoBD(cartaFrete, TipoComandoBD.Atualizar));
                        }
                    }
                }

                // Atualizar o dinheiro contábil do caixa
                if(venda.Situacao == SituacoesVenda.CanceladaEstorno && venda.TipoVenda != TiposVenda.OperacaoPerdaConsumoProprio) {
                    // Net cash received from the payments, with change taken into account; a
                    // result of zero means no cash has to be removed.
                    Double totalDinheiro = PDV.ObterValorRecebidoDinheiroLiquido(venda.Pagamentos, venda.ItensTroco);
                    if(totalDinheiro != 0) { //Se não foi venda com troco dado em cheque/cartão (sempre deve ser subtraido do dinheiro)
                        // Only reversal cancellations of ordinary sales take the cash back out of
                        // the till's book balance; refund cancellations and loss/own-use
                        // operations leave it as it is.
                        venda.Caixa = Caixa.AtualizarDinheiroContabilCaixa(venda.Caixa, totalDinheiro, Caixa.TiposAtualizacaoDinheiroContabilCaixa.Subtrair);
                        comandos.Add(new ComandoBD { TipoComando = TipoComandoBD.InserirOuAtualizar, Objeto = venda.Caixa });
                    }
                }

                if(!CacheDados.ExecutandoAplicativoPDA) { //A verificação de fechamento de pré-contas só deve ser feita no cancelamento de vendas através do PDV; nos PDAs não, pois o pré-faturamento não desfaz a finalização da pré-conta
                    if(situacaoAntesCancelamento == SituacoesVenda.EmFinalizacao) {
                        // Reabrir pré-contas
                        if(!venda.FichasBaixadasNestaVenda.IsNullOrEmpty()) {
                            foreach(var fichaPreConta in venda.FichasBaixadasNestaVenda) {
                                // These item IDs are added so that the stock step later puts those
                                // items back into reserve.
                                idItensPreContaReabertas.AddRange(fichaPreConta.PreConta.Itens.Select(i => i.Id));
                                fichaPreConta.Situacao = SituacoesFichaPreConta.EmUso;
                                fichaPreConta.NumeroTerminalEditando = 0;
                                comandos.Add(new ComandoBD { TipoComando = TipoComandoBD.Atualizar, Objeto = fichaPreConta });
                            }
                        }
                    } else if (situacaoAntesCancelamento == SituacoesVenda.Efetuada) {
                        if(vendaCorrenteAcabouDeSerEfetuada) { // Caso tenha sida a mesma sessão do PDV, vamos reabrir as pré-contas
                            foreach(var preConta in preContasReabertas) {
                                // A card that cannot be found is skipped without notice.
                                var fichaPreConta = FichaPreConta.RecuperarFichaPorId(preConta.IdFichaPreConta);
                                if(fichaPreConta != null) {
                                    if(fichaPreConta.Situacao == SituacoesFichaPreConta.Livre) { // Caso a ficha esteja em uso por outro cliente, não reabrir a pré-conta
                                        fichaPreConta.PreConta = preConta;
                                        fichaPreConta.Situacao = SituacoesFichaPreConta.EmUso;
                                        fichaPreConta.NumeroTerminalEditando = 0;
                                        preConta.Situacao = SituacoesVenda.EmFinalizacao;
                                        comandos.Add(new ComandoBD(fichaPreConta, TipoComandoBD.Atualizar));
                                        comandos.Add(new ComandoBD(preConta, TipoComandoBD.Atualizar));
                                    } else {
                                        // A card that is busy is not changed; it is collected so
                                        // the user can be alerted after everything else is done.
                                        fichasReservadasPorOutrosClientes.Add(fichaPreConta);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Adds the loss/own-use record update, if there is one, before the transaction runs.
            tratarCancelamentoOperacaoPerdaConsumoProprio(venda, situacaoAntesCancelamento, ref comandos);

            // Every queued command is committed here; nothing after this line is part of the
            // transaction.
            DAO.ExecutarComandosTransacionados(comandos);

            if(!CacheDados.ExecutandoAplicativoPDA) {
                // Customer credit balances for the reversed payments are recalculated only outside
                // the PDA app.
                Cliente.RecalcularPosicaoCreditoClientesPagamentosEstornados(venda.Pagamentos.ToList(), venda);
            }

            // Devolver os itens de venda para estoque
            foreach(var itemVenda in venda.Itens) {
                // Example on the PDV: a finished item with quantity 2 whose pre-account item was
                // reopened gives stock +2 and reserve +2. A finished item with no pre-account
                // gives stock +2 and reserve 0. On the PDA a finished item gives reserve −2.
                if (itemVenda.Produto != null && itemVenda.Produto.Id > 0) {
                    Double estoque = 0;
                    Double estoqueEmReserva = 0;
                    if (CacheDados.ExecutandoAplicativoPDA) {
                        if (itemVenda.Situacao != SituacoesItemVenda.Efetuado) {
                            continue; //Nos POTs só tratar itens que constam na venda
                        }
                        estoqueEmReserva = itemVenda.Quantidade * -1;
                    } else {
                        if (itemVenda.Situacao == SituacoesItemVenda.Efetuado) {
                            estoque = itemVenda.Quantidade;
                        }
                        // Items that were cancelled in the pre-account do not go back into
                        // reserve, even when the pre-account was reopened.
                        if(itemVenda.IdItemPreContaOrigem > 0 && idItensPreContaReabertas.Contains(itemVenda.IdItemPreContaOrigem) && !itemVenda.ItemCanceladoNaPreConta) {
                            estoqueEmReserva = itemVenda.Quantidade;
                        }
                    }
                    EstoqueProdutoLocal estoqueLocal = null;
                    if(itemVenda.IdLocalEstoque > 0) {
                        // The stock for the storage location is looked up only when the item has a
                        // location ID; otherwise null is passed.
                        estoqueLocal = Produto.ConsultarEstoqueAtualPorLocalEstoque(itemVenda.Produto.Id, itemVenda.IdLocalEstoque);
                    }
                    Produto.AlterarEstoqueProduto(itemVenda.Produto, estoque, estoqueEmReserva, estoqueLocal, null, itemVenda.Atendente, itemVenda, false, true);
                }
            }

            // TEF pendencies are cleared only outside the PDA app, and only when requested or when
            // the sale was being finalized.
            if(!CacheDados.ExecutandoAplicativoPDA && cancelarPendenciasTEF) {
                if(Sistema.SiTefInicializado) {
                    PDV.CancelarPendenciasCliSiTef();
                }
                if(Sistema.DTEFInicializado) {
                    PDV.CancelarPendenciasDTEF();
                }
                // Dial-up TEF transactions are not undone when the cancellation itself was caused
                // by a TEF failure.
                if(Sistema.TEFDiscadoInicializado && !cancelamentoDevidoFalhaTEF) {
                    TEF.DesfazerTransacoesTEFDiscado(true);
                }
            }

            // Loyalty points are cancelled only for sales that were Efetuada; sales still being
            // finalized never reach this branch.
            if(situacaoAntesCancelamento == SituacoesVenda.Efetuada) { //Se foi cancelamento de uma venda efetuada (e não em definição), cancelar as pontuações nos programas de fidelidade
                GerenciadorProgramasFidelidade.CancelarPontuacao(venda);
            }

            // Tratar envio de e-mail de cancelamento da NFC-e, envio de e-mail de comprovante de crédito de cancelamento para cliente fiscal parceiro de fidelidade ...
            // ... bem como os envioes de emails referente a apuração de clientes beneficiados por programa conta corrente.
            EnvioEmail.TratarEnvioEmailsCancelamentoVenda(venda, situacaoAntesCancelamento);

            // The alert uses singular or plural wording depending on how many cards were busy and
            // lists their IDs separated by commas.
            if(!fichasReservadasPorOutrosClientes.IsNullOrEmpty()) {
                string msgErro = string.Empty;
                if(fichasReservadasPorOutrosClientes.Count == 1) {
                    msgErro = string.Format(@"A pré-conta vinculada à ficha {0} não foi reaberta, pois esta ficha está em uso por outro cliente.",
                        string.Join(", ", fichasReservadasPorOutrosClientes.Select(f => f.Id.ToString())));
                } else {
                    msgErro = string.Format(@"As pré-contas vinculadas às fichas {0} não foram reabertas, pois tais fichas estão em uso por outros clientes.",
                        string.Join(", ", fichasReservadasPorOutrosClientes.Select(f => f.Id.ToString())));
                }
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(msgErro, TiposMensagem.Alerta);
            }
        }

        /// <summary>
        /// Adds an update that marks the matching loss/own-use record as reversed, but only for
        /// that sale type and only when the sale was not still being finalized.
        /// </summary>
        private static void tratarCancelamentoOperacaoPerdaConsumoProprio(Data.Venda venda, SituacoesVenda situacaoAntesCancelamento, ref List<ComandoBD> comandos) {
            // Takes at most the first record linked to this sale; when none is found, or its Id is
            // zero or less, nothing is queued.
            if(venda.TipoVenda == TiposVenda.OperacaoPerdaConsumoProprio && situacaoAntesCancelamento != SituacoesVenda.EmFinalizacao) {
                // Tratar consulta ao registro para venda cancelada para extornar movimento de produto ...
                var perdaConsumoProprio = Sistema.Sessao.QueryOver<PerdaConsumoProprio>()
                                              .Where(p => p.RegistroVendaRespectivo.Id == venda.Id).Take(1).SingleOrDefault();
                if (perdaConsumoProprio != null && perdaConsumoProprio.Id > 0) {
                    perdaConsumoProprio.Situacao = SituacoesVenda.CanceladaEstorno;
                    comandos.Add(new ComandoBD(perdaConsumoProprio, TipoComandoBD.Atualizar));
                }
            }
        }

        /// <summary>
        /// Queues one SQL command for each manual nozzle sale that has a meter record, to roll back
        /// the nozzle's last meter reading by the item's quantity.
        /// </summary>
        private static void obterComandosRetornoEncerrantesAbastecimentosSemAutomacao(Data.Venda venda, ref List<ComandoBD> comandos) {
            if(!CacheDados.ExecutandoAplicativoPDV || !Fiscal.VerificarAtivacaoCalculoEncerranteAbastecimentoSemAutomacao()) {
                return;
            }
            // Items are visited from the highest item number down, so the latest entries are
            // rolled back first.
            foreach (var itemVenda in venda.Itens.OrderByDescending(i => i.NumeroItem)) {
                // Comandos para retornar os encerrantes originais caso abastecimento manual sem automação com produto controlado pela ANP.
                if(itemVenda.Bico != null && itemVenda.Bico.Id > 0 &&
                   (itemVenda.AbastecimentoAutomacao == null || itemVenda.AbastecimentoAutomacao.Id <= 0)) { // É um abastecimento manual sem automação
                    // When the item has no meter record with a valid Id, it is filled in through
                    // Abastecimento.PreencherEncerrantesAbastecimentoManual.
                    if(itemVenda.EncerranteAbastecimentoSemAutomacao == null || itemVenda.EncerranteAbastecimentoSemAutomacao.Id <= 0) {
                        // Deve buscar no cache os encerrantes registrados no preenchimento do itemVenda.EncerranteAbastecimentoSemAutomacao
                        itemVenda.EncerranteAbastecimentoSemAutomacao = Abastecimento.PreencherEncerrantesAbastecimentoManual(itemVenda);
                    }
                    // Items whose meter record still has no valid Id after that lookup are
                    // skipped.
                    if(itemVenda.EncerranteAbastecimentoSemAutomacao != null && itemVenda.EncerranteAbastecimentoSemAutomacao.Id > 0) {
                        comandos.Add(new ComandoBD(Abastecimento.ObterComandoRetornoEncerranteUltimoAbastecimento(itemVenda.Bico.Id, itemVenda.Quantidade), TipoComandoBD.ExecutarSQL));
                    }
                }
            }
        }

    }
}
