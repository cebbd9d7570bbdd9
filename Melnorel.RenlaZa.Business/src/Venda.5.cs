/*
 * Finishes a sale by queuing ComandoBD save, add, update and delete commands for the sale, its
 * cash register, terminal record, payments, change, pre-account tabs and fiscal items, and running
 * them all in one DAO call. Card and QR confirmations, fueling cleanup and the cash-withdrawal
 * warning come only after that call returns. Before queuing, the sale may be moved to another
 * terminal's open register chosen by the first item's attendant. Reprinting sends the stored sale
 * or the terminal's highest-Id sale to the output that matches its sale type or fiscal document,
 * and the on-screen preview reuses the same receipt text. All members are static and read shared
 * terminal state from PDV, Sistema and CacheDados.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Media;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.IHM.Interfaces;
using NHibernate.Criterion;
using NHibernate;
using NHibernate.Criterion.Lambda;

namespace Melnorel.RenlaZa.Business
{
	public partial class Venda
	{
		/// <summary>
		/// Returns true when at least one active item's product belongs to a level-1 group flagged
		/// Lubrificante.
		/// </summary>
		public static bool VerificarSeVendaContemItensLubrificante(Data.Venda venda)
		{
			// Items with no Produto or no ProdutoNivel1 are skipped by the null checks instead of
			// throwing, and inactive items never count.
			return venda.Itens.Any(i => i.Produto != null && i.Produto.ProdutoNivel1 != null && i.Produto.ProdutoNivel1.Lubrificante && i.Situacao == SituacoesItemVenda.Ativo);
		}

        /// <summary>
        /// Builds the payments already settled outside this terminal, so the result can be empty,
        /// hold one entry per integrated fueling, and also hold one delivery entry when both cases
        /// apply.
        /// </summary>
        public static List<PagamentoEfetuadoSistemaIntegrado> ObterAbastecimentosPagosComSistemaIntegrado(Data.Venda venda)
        {
            List<PagamentoEfetuadoSistemaIntegrado> retorno = new List<PagamentoEfetuadoSistemaIntegrado>();

            // Only active items whose fueling carries a positive integrated-payment code qualify;
            // for example, two such fuelings of 50.00 and 30.00 give two entries valued 50.00 and
            // 30.00.
            List<AbastecimentoAutomacao> abastecimentos = venda.Itens.Where(i => i.Situacao == SituacoesItemVenda.Ativo && i.AbastecimentoAutomacao != null && i.AbastecimentoAutomacao.CodigoSistemaPagamentoIntegrado > 0).Select(i => i.AbastecimentoAutomacao).ToList();
            if (!Util.IsNullOrEmpty(abastecimentos))
            {
                foreach (AbastecimentoAutomacao abastecimento in abastecimentos)
                {
                    PagamentoEfetuadoSistemaIntegrado pagamentoAbastecimentoSistemaIntegrado = new PagamentoEfetuadoSistemaIntegrado();
                    pagamentoAbastecimentoSistemaIntegrado.AbastecimentoAutomacao = abastecimento;
                    pagamentoAbastecimentoSistemaIntegrado.Valor = abastecimento.ValorTotal;
                    pagamentoAbastecimentoSistemaIntegrado.CodigoSistemaIntegrado = abastecimento.CodigoSistemaPagamentoIntegrado;
                    pagamentoAbastecimentoSistemaIntegrado.CPFCNPJ = abastecimento.CPF_CNPJ_ClienteTransacaoSistemaIntegrado;
                    pagamentoAbastecimentoSistemaIntegrado.NSU = abastecimento.NSUTransacaoSistemaIntegrado;
                    retorno.Add(pagamentoAbastecimentoSistemaIntegrado);
                }
            }

            // Caso for delivery, a forma de pagamento vai ser a forma de pagamento do integrador, simulando que ele já realizo o pagamento
            if (venda.TipoVenda == TiposVenda.Delivery)
            {
                // The delivery entry covers the whole net total and has no fueling, CPF/CNPJ or
                // NSU, unlike the fueling entries.
                PagamentoEfetuadoSistemaIntegrado pagamentoDeliverySistemaIntegrado = new PagamentoEfetuadoSistemaIntegrado();
                pagamentoDeliverySistemaIntegrado.Valor = venda.ValorTotalLiquido;
                pagamentoDeliverySistemaIntegrado.CodigoSistemaIntegrado = GerenciadorDelivery.ObterCodigoSistemaPagamentoIntegrado(venda.IntegradorPreConta);
                retorno.Add(pagamentoDeliverySistemaIntegrado);
            }

            return retorno;
        }

        /// <summary>
        /// Runs in three phases: decide the register the sale belongs to, queue every persistence
        /// command in the list below, execute them in one call, then do the steps that must only
        /// happen once the data is stored.
        /// </summary>
        public static void Finalizar(Data.Venda venda)
		{
            //LogPaa
            if (CacheDados.ExecutandoAplicativoSmartPos) CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/Venda/Finalizar - Iniciando método Finalizar");
            CacheDados.gravaLogPaa("/Venda/Finalizar - Iniciando método Finalizar");

            // Set by either the ApenasTransferencia change or a cash update, so the register is
            // queued for saving at most once, further down.
            bool transferirSaldoObterAbertura = false;
			List<ComandoBD> comandos = new List<ComandoBD>();
            venda.Situacao = SituacoesVenda.Ativo;//postergar gravação
            //LogPaa
            if (CacheDados.ExecutandoAplicativoSmartPos) CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/Venda/Finalizar - Situação da venda alterada para encerrada válida");
            CacheDados.gravaLogPaa("/Venda/Finalizar - Situação da venda alterada para encerrada válida");
            // The manual invoice link is stored as "Numero|Serie"; for example number 1234 with
            // series "1" gives "1234|1", and a null series gives "1234|".
            if (PDV.VinculoNFManual != null && PDV.VinculoNFManual.Numero > 0)
				venda.DadosNFManualVinculada = string.Format("{0}|{1}", PDV.VinculoNFManual.Numero, PDV.VinculoNFManual.Serie ?? string.Empty);

			bool transferirVendaParaCaixaAbertoMesmaData = false;
			// Own-consumption sales skip both the transfer and the ApenasTransferencia handling.
			if (venda.TipoVenda != TiposVenda.Consumo_Proprio) // na venda com consumo próprio não deve fazer isso, apenas verificar a necessidade de troca do caixa do atendente
			{
				if (!Util.IsNullOrEmpty(venda.Itens))
				{
					// Only the first item's attendant decides the transfer; attendants on later
					// items are ignored.
					Data.ItemVenda primeiroItem = venda.Itens.ElementAt(0);
					short numeroPDVDestinoTransferencia = 0;
					if (primeiroItem.Atendente != null && primeiroItem.Atendente.Id > 0)
						numeroPDVDestinoTransferencia = primeiroItem.Atendente.NumeroPDVTransferencia ?? 0;

					// A transfer happens only when the attendant has a destination terminal that
					// differs from the current one; for example attendant set to PDV 3 while
					// selling on PDV 1 looks up PDV 3's register for the same movement date and
					// shift.
					if (numeroPDVDestinoTransferencia > 0 && numeroPDVDestinoTransferencia != venda.Caixa.NumeroPDV)
					{
						Data.Caixa caixaPDVDestino = Caixa.VerificarAberturaCaixaParaTransferenciaMovimento(venda.Caixa.DataMovimento, venda.Caixa.Turno, numeroPDVDestinoTransferencia, primeiroItem.Atendente, false);
						// When the destination register is closed the user is warned and the sale
						// stays on its original register.
						if (caixaPDVDestino.Status != SituacoesCaixa.Aberto)
							CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("O caixa já foi fechado para o PDV {0}, portanto não foi possível transferir a venda para ele.", numeroPDVDestinoTransferencia), TiposMensagem.Atencao);
						else
						{
							// The source terminal number is kept before the register is replaced,
							// since venda.Caixa.NumeroPDV changes on the next line.
							venda.NumeroPDVOrigem = venda.Caixa.NumeroPDV;
							venda.Caixa = caixaPDVDestino;
							transferirVendaParaCaixaAbertoMesmaData = true;
							// The destination register's save is queued ahead of the sale's own
							// save.
							comandos.Add(new ComandoBD() { Objeto = venda.Caixa, TipoComando = TipoComandoBD.Salvar });
						}
					}
				}
				// When the sale stays on its register and that register was flagged
				// ApenasTransferencia, the flag is cleared and the register is queued for saving
				// through transferirSaldoObterAbertura.
				if (!transferirVendaParaCaixaAbertoMesmaData && venda.Caixa.ApenasTransferencia)
				{
					venda.Caixa.ApenasTransferencia = false;
					transferirSaldoObterAbertura = true;
				}
			}

			comandos.Add(new ComandoBD() { Objeto = venda, TipoComando = TipoComandoBD.Salvar });

			if (venda.TipoVenda != TiposVenda.Consumo_Proprio)
			{
                // Reached only for sales other than own consumption.
                if (!CacheDados.ExecutandoAplicativoPDA)
                {
                    // Aplicativo PDA não atualiza registro PDV
                    Data.PDV pdv = null;
                    // Reuses the terminal object already in Sistema when its Id matches the
                    // register's NumeroPDV, otherwise loads it; either way the object that gets
                    // DataHoraUltimaVenda is the one queued.
                    if (Sistema.PDV != null && Sistema.PDV.Id > 0 && Sistema.PDV.Id == venda.Caixa.NumeroPDV)
                        pdv = Sistema.PDV;
                    else
                        pdv = PDV.RecuperarPorId(venda.Caixa.NumeroPDV);

                    pdv.DataHoraUltimaVenda = venda.DataHoraInicioOperacaoCPU;//não postergar gravação pois a data da última venda consta como quitada e é um ponto recuperado em mais de um ponto
                    comandos.Add(new ComandoBD() { Objeto = pdv, TipoComando = TipoComandoBD.Salvar });
                }
				// A nonzero net cash amount is added to the register's accounting cash, and the
				// register returned by that call replaces venda.Caixa, so the later save targets
				// it.
				double valorRecebidoDinheiroLiquido = PDV.ObterValorRecebidoDinheiroLiquido(venda.Pagamentos, venda.ItensTroco);
				if (valorRecebidoDinheiroLiquido != 0)
				{
					venda.Caixa = Caixa.AtualizarDinheiroContabilCaixa(venda.Caixa, valorRecebidoDinheiroLiquido, Caixa.TiposAtualizacaoDinheiroContabilCaixa.Somar);
					transferirSaldoObterAbertura = true;
				}
				// One save covers both the flag change and the cash update.
				if (transferirSaldoObterAbertura)
					comandos.Add(new ComandoBD() { TipoComando = TipoComandoBD.Salvar, Objeto = venda.Caixa });

				// A generated credit is inserted before its cheques, and each cheque is pointed at
				// that credit before its own insert command is queued.
				if (venda.HaverGerado != null)
				{
					comandos.Add(new ComandoBD() { Objeto = venda.HaverGerado, TipoComando = TipoComandoBD.Adicionar });

					// Adiciona os cheques do adiantamento
					if (venda.HaverGerado.Cheques != null)
					{
						foreach (Cheque cheque in venda.HaverGerado.Cheques)
						{
							cheque.HaverAdiantamento = venda.HaverGerado;
							comandos.Add(new ComandoBD() { Objeto = cheque, TipoComando = TipoComandoBD.Adicionar });
						}
					}
				}
			}

            //LogPaa
            foreach (Pagamento pagamento in venda.Pagamentos)
            {
                if (CacheDados.ExecutandoAplicativoPOSWiFi) if (pagamento != null) CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": SmartPOS/Venda/Finalizar - Valor dos pagamentos da venda: {0}", pagamento.Valor)); else CacheDados.gravaLogSmartPos("Pagamento é nulo");
                if (pagamento != null) CacheDados.gravaLogPaa(string.Format("/Venda/Finalizar - Valor dos pagamentos da venda: {0}", pagamento.Valor)); else CacheDados.gravaLogPaa("/Venda/Finalizar - Pagamento é nulo");

                // Every payment is queued for saving, after the sale itself.
                comandos.Add(new ComandoBD() { TipoComando = TipoComandoBD.Salvar, Objeto = pagamento });
            }

            // Each change entry is saved before the cheques issued for it, and each cheque is
            // linked back to its entry.
            foreach (ItemTrocoOperacao itemTrocoOperacao in venda.ItensTroco)
            {
                //LogPaa
                if (CacheDados.ExecutandoAplicativoPOSWiFi) if (itemTrocoOperacao != null) CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": SmartPOS/Venda/Finalizar - Valor do troco da Venda: {0}", itemTrocoOperacao.Valor)); else CacheDados.gravaLogSmartPos("Valor do troco nulo");
                if (itemTrocoOperacao != null) CacheDados.gravaLogPaa(string.Format("/Venda/Finalizar - Valor do troco da Venda: {0}", itemTrocoOperacao.Valor)); else CacheDados.gravaLogPaa("Valor do troco nulo");
                comandos.Add(new ComandoBD() { TipoComando = TipoComandoBD.Salvar, Objeto = itemTrocoOperacao});
           
                foreach (ChequeEmitido chequeEmitido in itemTrocoOperacao.ChequesEmitidos)
                {
                    // Cheque numbers are stored as integers padded to six digits; for example
                    // "123" becomes "000123", while numbers longer than six digits keep all their
                    // digits.
                    chequeEmitido.NumeroCheque = Util.ToInt32(chequeEmitido.NumeroCheque).ToString("000000");
                    chequeEmitido.ItemTrocoOperacao = itemTrocoOperacao;
                    comandos.Add(new ComandoBD() { TipoComando = TipoComandoBD.Salvar, Objeto = chequeEmitido });
                }
            }

            // The PDA application never releases pre-account tabs here.
            if (!CacheDados.ExecutandoAplicativoPDA && !Util.IsNullOrEmpty(venda.FichasBaixadasNestaVenda))
			{
                //LogPaa
                if (CacheDados.ExecutandoAplicativoSmartPos) CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/Venda/Finalizar - Se não estiver executando o aplicativo PDA e a ficha não for vazia ou nula");
                CacheDados.gravaLogPaa("/Venda/Finalizar - Se não estiver executando o aplicativo PDA e a ficha não for vazia ou nula");
                foreach (FichaPreConta fichaBaixadaNestaVenda in venda.FichasBaixadasNestaVenda)
				{
                    //LogPaa
                    if (CacheDados.ExecutandoAplicativoPOSWiFi) if (fichaBaixadaNestaVenda != null) CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": SmartPOS/Venda/Finalizar - Ficha inicial: {0}, Status: {1}", fichaBaixadaNestaVenda.Id, fichaBaixadaNestaVenda.Situacao)); else CacheDados.gravaLogSmartPos("A ficha da pre conta é nula");
                    if (fichaBaixadaNestaVenda != null) CacheDados.gravaLogPaa(string.Format("/Venda/Finalizar - Ficha inicial: {0}, Status: {1}", fichaBaixadaNestaVenda.Id, fichaBaixadaNestaVenda.Situacao)); else CacheDados.gravaLogPaa("A ficha da pre conta é nula");

                    // Marca no objeto em memória que a pré-conta beneficiada possui aplicação da venda que a pagou
                    if (fichaBaixadaNestaVenda.PreConta != null && fichaBaixadaNestaVenda.PreConta.Id > 0)
                    {
						// A card number is copied only when nonempty, so with several tabs the
						// last tab that has one sets it on the sale, after the sale's save command
						// was already queued.
						if (!Util.IsNullOrEmpty(fichaBaixadaNestaVenda.PreConta.NumCartaoClientePaa)){
							venda.NumCartaoClientePaa = fichaBaixadaNestaVenda.PreConta.NumCartaoClientePaa;
						}
                        // The paid pre-account is marked active and updated, which requires
                        // reading PreConta before it is detached a few lines below.
                        fichaBaixadaNestaVenda.PreConta.Situacao = SituacoesVenda.Ativo;
                        comandos.Add(new ComandoBD() { TipoComando = TipoComandoBD.Atualizar, Objeto = fichaBaixadaNestaVenda.PreConta });
                    }

                    // The tab is emptied, released from any terminal editing it and detached from
                    // its pre-account, then queued for update.
                    fichaBaixadaNestaVenda.Situacao = SituacoesFichaPreConta.Vazia;//postergar gravação

					fichaBaixadaNestaVenda.NumeroTerminalEditando = 0;
					fichaBaixadaNestaVenda.PreConta = null;
					comandos.Add(new ComandoBD() { TipoComando = TipoComandoBD.Atualizar, Objeto = fichaBaixadaNestaVenda });

					// The list is passed by ref so the call can append its own commands for the
					// item transfers tied to this tab.
					PreConta.PrepararExclusaoTransferenciasItensParaFicha(fichaBaixadaNestaVenda, ref comandos);
                    // The turnstile is notified while commands are still only queued, so this
                    // notice goes out even if the later database call fails.
                    ComunicacaoCatraca.InformarEncerramentoConsumoFicha(fichaBaixadaNestaVenda, venda);

                    // Tabs reserved for an external integrator get a delete command queued after
                    // their update, so they end up removed.
                    if (fichaBaixadaNestaVenda.ReservadaParaIntegradorExterno)
                        comandos.Add(new ComandoBD() { TipoComando = TipoComandoBD.Excluir, Objeto = fichaBaixadaNestaVenda });
                    //LogPaa
                    if (CacheDados.ExecutandoAplicativoPOSWiFi) if (fichaBaixadaNestaVenda != null) CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": SmartPOS/Venda/Finalizar - Ficha final: {0}, Status: {1}", fichaBaixadaNestaVenda.Id, fichaBaixadaNestaVenda.Situacao)); else CacheDados.gravaLogSmartPos("Ficha da pre conta é nula");
                    if (fichaBaixadaNestaVenda != null) CacheDados.gravaLogPaa(string.Format("/Venda/Finalizar - Ficha final: {0}, Status: {1}", fichaBaixadaNestaVenda.Id, fichaBaixadaNestaVenda.Situacao)); else CacheDados.gravaLogPaa("Ficha da pre conta é nula");
                }
            }


			// For NFC-e and CF-e SAT every item is updated regardless of its situation.
			if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe || venda.TipoDocumentoFiscal == TiposDocumentoFiscal.CFeSAT)
			{
                //LogPaa
                if (CacheDados.ExecutandoAplicativoSmartPos) CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/Venda/Finalizar - Venda NFCe ou SAT");
                CacheDados.gravaLogPaa("/Venda/Finalizar - Venda NFCe ou SAT");
				// Salva itens da venda, para informar no XML NFCe (ou CFSAT?) a situação dos itens
				foreach (ItemVenda item in venda.Itens)
				{
                    //LogPaa
                    if (CacheDados.ExecutandoAplicativoPOSWiFi) if (item != null) CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + string.Format(": SmartPOS/Venda/Finalizar - Item: {0}, Qtd: {1}, Valor: {2}", item.Id, item.Quantidade, item.ValorTotal)); else CacheDados.gravaLogSmartPos("Item venda nulo");
                    if (item != null) CacheDados.gravaLogPaa(string.Format("/Venda/Finalizar - Item: {0}, Qtd: {1}, Valor: {2}", item.Id, item.Quantidade, item.ValorTotal)); else CacheDados.gravaLogPaa("/Venda/Finalizar - Item venda nulo");
                    comandos.Add(new ComandoBD() { TipoComando = TipoComandoBD.Atualizar, Objeto = item });
				}
			}

            if (venda.TipoVenda == TiposVenda.Consumo_Proprio)
            {
                // The list is passed by ref so the own-consumption routine can add its loss and
                // consumption commands to the same batch.
                PDV.FinalizarOperacaoPerdaConsumoProprio(venda, ref comandos);
                // Assigned after FinalizarOperacaoPerdaConsumoProprio has queued its commands and
                // before the batch runs.
                venda.Situacao = SituacoesVenda.ConsumoProprio;//situação deve ser definida depois pois ela interfere nas gravações das informações das outras tabelas, por isto definir na finalização após salvar
            }

            // Everything queued above is applied in this single call; if it throws, none of the
            // following steps run, so card and QR transactions stay unconfirmed.
            DAO.ExecutarComandosTransacionados(comandos);

			// The last NFC-e issue marker is recorded only after the sale data is stored.
			if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe)
			{
                //LogPaa
                if (CacheDados.ExecutandoAplicativoSmartPos) CacheDados.gravaLogSmartPos("Venda NFCe");
                CacheDados.gravaLogPaa("/Venda/Finalizar - Venda NFCe");
                Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.DataEmissaoUltimaNFCE, string.Empty, true);
			}

			// Pending card transactions are confirmed only for common sales not issued as NFS-e;
			// DTEF takes precedence, so QR Beltaro is confirmed only when no DTEF transactions exist.
			if (venda.TipoVenda == TiposVenda.Comum && venda.TipoDocumentoFiscal != TiposDocumentoFiscal.NFSe)
			{
                //LogPaa
                if (CacheDados.ExecutandoAplicativoSmartPos) CacheDados.gravaLogSmartPos("Venda = Venda CupomFiscal");
                CacheDados.gravaLogPaa("/Venda/Finalizar - Venda = Venda CupomFiscal");
                if (PDV.ConjuntoTransacoesDTEF != null && !Util.IsNullOrEmpty(PDV.ConjuntoTransacoesDTEF.Transacoes))
					TEF.ConfirmarConjuntoTransacoesDTEF(PDV.ConjuntoTransacoesDTEF, true); 
				else if (PDV.ConjuntoTransacoesQRBeltaro != null && !Util.IsNullOrEmpty(PDV.ConjuntoTransacoesQRBeltaro.Transacoes))
					QrBeltaro.ConfirmarConjuntoTransacoes(venda.Guid.ToString(), PDV.ConjuntoTransacoesQRBeltaro, true);
			}

            // On the POS WiFi application, delivery sales not issued as NFS-e also confirm their
            // QR Beltaro transactions.
            if (CacheDados.ExecutandoAplicativoPOSWiFi && venda.TipoVenda == TiposVenda.Delivery && venda.TipoDocumentoFiscal != TiposDocumentoFiscal.NFSe && 
                PDV.ConjuntoTransacoesQRBeltaro != null && !Util.IsNullOrEmpty(PDV.ConjuntoTransacoesQRBeltaro.Transacoes))
            {
                QrBeltaro.ConfirmarConjuntoTransacoes(venda.Guid.ToString(), PDV.ConjuntoTransacoesQRBeltaro, true); 
            }

            //LogPaa
            if (CacheDados.ExecutandoAplicativoSmartPos) CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/Venda/Finalizar - Liberando abastecimentos pendentes antigos");
            CacheDados.gravaLogPaa("/Venda/Finalizar - Liberando abastecimentos pendentes antigos");
            // Runs for every sale type, after the batch, with the sale's Id.
            Abastecimento.ExcluirAbastecimentosPendentesAntigos(venda.Id);
            //LogPaa
            if (CacheDados.ExecutandoAplicativoSmartPos) CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/Venda/Finalizar - Abastecimentos pendentes antigos liberados");
            CacheDados.gravaLogPaa("/Venda/Finalizar - Abastecimentos pendentes antigos liberados");
            // Pending fueling reservations are released only for common sales.
            if (venda.TipoVenda == TiposVenda.Comum)
			{
                //LogPaa
                if (CacheDados.ExecutandoAplicativoSmartPos) CacheDados.gravaLogSmartPos("Tipo venda = Comum");
                CacheDados.gravaLogPaa("/Venda/Finalizar - Tipo venda = Comum");
                Abastecimento.LiberarReservasAbastecimentosPendentes();
			}

			// MODELO FRENTE DE CAIXA 2017 - NÃO EXIBIR AVISOS NA BAIXA AUTOMÁTICA
			if (!venda.IsAutomatica)
				Caixa.VerificarAvisoSangria(venda.Caixa);

            //LogPaa
            if (CacheDados.ExecutandoAplicativoSmartPos) CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/Venda/Finalizar - Fim do método Finalizar");
            CacheDados.gravaLogPaa("/Venda/Finalizar - Fim do método Finalizar");
        }

		/// <summary>
		/// Reprints the terminal's last sale, asking for confirmation and not as an RPS.
		/// </summary>
		public static void ReimprimirCupom()
		{
			ReimprimirCupom(null, true, false);
		}

		public static void ReimprimirCupom(Data.Venda venda, bool fazerPerguntaConfirmacao, bool impressaoRPS)
		{
			Data.Venda vendaUltimaVenda = venda;
			// A null sale or one with no positive Id triggers the lookup of the terminal's last
			// sale instead.
			if (venda == null || venda.Id <= 0)
			{
				CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando última venda");
				vendaUltimaVenda = RecuperarUltimaVenda();
			}

			// Apresenta a mensagem de confirmação
			if (vendaUltimaVenda == null)
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não existe cupom fiscal a ser reimpresso");
			else
			{
				// Sales canceled normally or through SAT are refused.
				if (vendaUltimaVenda.Situacao == SituacoesVenda.Cancelada || vendaUltimaVenda.Situacao == SituacoesVenda.CanceladaSAT)
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("A última venda foi cancelada, portanto não pode ser reimpressa");
				else
				{
                    if (fazerPerguntaConfirmacao)
					{
						string mensagem;
						// The prompt names the fiscal document and its number only when the sale
						// has a stored document with a positive Id; otherwise it shows just time
						// and value.
						if (vendaUltimaVenda.DocumentoFiscal != null && vendaUltimaVenda.DocumentoFiscal.Id > 0)
							mensagem = string.Format("Hora: {0:HH:mm}\r\n{1}: {2}\r\nValor: {3:c}\r\n\r\nDeseja reimprimir o {1} acima?",
								vendaUltimaVenda.DataHoraInicioOperacaoCPU, vendaUltimaVenda.NomeTipoDocumentoFiscal, vendaUltimaVenda.DocumentoFiscal.NumeroIdentificacaoDocumento, vendaUltimaVenda.ValorTotalLiquido);
						else
							mensagem = string.Format("Hora: {0:HH:mm}\r\nValor: {1:c}\r\n\r\nDeseja reimprimir a venda acima?",
								vendaUltimaVenda.DataHoraInicioOperacaoCPU, vendaUltimaVenda.ValorTotalLiquido);

						// Answering no returns without printing.
						if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagem, TiposMensagem.Pergunta))
							return;
					}

					// Imprime o extrato
					string textoComplementarCupom = DefinirTextoComplementarCupom(vendaUltimaVenda, true, false, impressaoRPS, false);
					// The RPS sale type is checked before the document type, so an RPS sale always
					// prints as the RPS management report, whatever its fiscal document.
					if (vendaUltimaVenda.TipoVenda == TiposVenda.RPS)
					{
						CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Imprimindo RPS");
						ComunicacaoECF.ImprimirRelatorioGerencial(Fiscal.IndiceTipoRelatorioGerencialRPS, textoComplementarCupom);
					}
					else if (vendaUltimaVenda.TipoDocumentoFiscal == TiposDocumentoFiscal.CFeSAT)
					{
						ResultadoMetodo resultado = ComunicacaoSAT.ReimprimirExtratoCFeSAT(vendaUltimaVenda);
						// A failed SAT reprint shows its message only when the message is not
						// blank.
						if (!resultado.Sucesso && !Util.IsNullOrTrimEmpty(resultado.Mensagem))
						{
							CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(resultado.Mensagem);
						}
					}
					else if (vendaUltimaVenda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe)
						NFCe.ReimprimirDanfeNFCe(vendaUltimaVenda);
					else if (vendaUltimaVenda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFS_e_Nacional)
						NFSe.ImprimirComprovanteNota(vendaUltimaVenda, true);
					else
					{
						CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Reimprimindo cupom");
						ComunicacaoECF.ImprimirRelatorioGerencial(textoComplementarCupom);
					}
					CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
				}
			}
		}

		/// <summary>
		/// Shows the receipt text on screen instead of printing it, using the same builder the
		/// reprint uses.
		/// </summary>
		public static void ApresentarEspelhoCupomFiscal(Data.Venda venda)
		{
			string textoComplementarCupom = DefinirTextoComplementarCupom(venda, true, false, false, false);
			// The reprint label in the text is swapped for a preview label, and the text is shown
			// in the monospaced Courier New font.
			textoComplementarCupom = textoComplementarCupom.Replace("REIMPRESSÃO", "VISUALIZAÇÃO");
			CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(textoComplementarCupom, TiposMensagem.Personalizada, "Visualização de Cupom", new FontFamily("Courier New"), null);
		}

		/// <summary>
		/// Loads a sale after clearing the session.
		/// </summary>
		public static Data.Venda RecuperarPorId(int id)
		{
			return RecuperarPorId(id, true);
		}

		public static Data.Venda RecuperarPorId(int id, bool limparSessao)
		{
			// With limparSessao false, entities already held in Sistema.Sessao are left in place
			// before the query runs.
			if (limparSessao)
				DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

			ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Venda>().Add(Restrictions.IdEq(id));
			// The single sale matching the Id is returned through the DAO helper, which receives
			// the criteria and the argument 6.
			return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.Venda>(Sistema.Sessao, criteria, 6);
		}

		/// <summary>
		/// The "last" sale is the one with the highest Id on this terminal, not the most recent
		/// date, and own-consumption sales are never chosen.
		/// </summary>
		public static Data.Venda RecuperarUltimaVenda()
		{
			// The subquery projects the maximum Id over sales whose register belongs to this
			// terminal's number.
			DetachedCriteria criteria = DetachedCriteria
				.For<Data.Venda>()
				.Add(Restrictions.Eq("Caixa.PDV.Id", (int)Sistema.NumeroTerminal))
				.Add(Restrictions.Not(Restrictions.Eq("TipoVendaNumerico", (short)TiposVenda.Consumo_Proprio)))
				.SetProjection(Projections.Max("Id"));
			// The "Caixa" alias is what lets the "Caixa.PDV.Id" restriction above resolve through
			// the register.
			criteria.CreateAlias("this.Caixa", "Caixa");

			// No rápido tem muita venda acontecendo ao mesmo tempo, por isso que as vezes não acha a última, já que cada venda pode estar em um caixa diferente
			DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
			// The outer query fetches the sale whose Id equals that maximum; with no matching
			// sales the maximum is null, no row matches, and ReimprimirCupom handles the null
			// result.
			ICriteria criteriaVenda = Sistema.Sessao.CreateCriteria<Data.Venda>().Add(Subqueries.PropertyEq("Id", criteria));
			return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.Venda>(Sistema.Sessao, criteriaVenda, 6);
		}
    }
}
