/*
 * Records cash-drawer movements and advance or credit operations, and queries cash-movement and
 * expense or income type data through NHibernate criteria. SalvarMovimentoCaixa stamps printer
 * data and counters on a movement, may redirect it to another PDV's drawer through
 * VerificarAberturaCaixaParaTransferenciaMovimento, and adjusts the drawer's book cash. It queues
 * every write as a ComandoBD and runs them all in one DAO.ExecutarComandosTransacionados call
 * before printing anything. SalvarHaverAdiantamento follows the same queue-then-execute pattern.
 * The list queries clear the shared Sistema.Sessao first and fill beans from projected columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ImpressoraNaoFiscal;
using Melnorel.RenlaZa.ImpressoraNaoFiscal.ComandosDLL;
using Melnorel.RenlaZa.ImpressoraCheques;
using NHibernate.SqlCommand;
using Melnorel.RenlaZa.Data.CacheDados;
using Melnorel.RenlaZa.Data.Estrutura;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.CorrespondenteBancario;

namespace Melnorel.RenlaZa.Business
{
	public partial class Caixa
	{
		/// <summary>
		/// Accepts only Suprimento, Sangria, Despesa and Receita, and returns without any effect
		/// for other subtypes. The drawer, the movement and its child records are saved together in
		/// one transactional call; reports and the withdrawal warning run only after that call
		/// succeeds.
		/// </summary>
		public static void SalvarMovimentoCaixa(MovimentoCaixa movCaixa, bool tratarTransferenciaPDV, DepositoCofre deposito)
		{
			if (!(movCaixa is Suprimento) &&
				!(movCaixa is Sangria) &&
				!(movCaixa is Despesa) &&
				!(movCaixa is Receita))
			{
				return;
			}

			movCaixa.ECF = ControleECF.DadosECF;
			// The printer data and movement date are always overwritten, even when the caller
			// already set them.
			movCaixa.DataMovimentoECF = ComunicacaoECF.ObterDataMovimento();
			// A DataHoraCPU set by the caller is kept; DateTime.MinValue means unset.
			if (movCaixa.DataHoraCPU == DateTime.MinValue)
			{
				movCaixa.DataHoraCPU = DateTime.Now;
			}

			// The counter is looked up only when NumeroCONF is zero or negative. The last open ECF
			// document is preferred if it is non-fiscal with a positive counter; otherwise the
			// printer is queried, and a false result leaves the value unchanged.
			if (movCaixa.NumeroCONF <= 0)
			{
				if (Sistema.UltimoRegistroDocumentoECFAberto != null &&
					Sistema.UltimoRegistroDocumentoECFAberto.ContadorOperacaoNaoFiscal > 0 &&
					Sistema.UltimoRegistroDocumentoECFAberto.Tipo == TiposDocumentoECF.NaoFiscal)
				{
					movCaixa.NumeroCONF = Sistema.UltimoRegistroDocumentoECFAberto.ContadorOperacaoNaoFiscal;
				}
				else
				{
					Int32 contadorOperacaoNaoFiscal = 0;
					if (ComunicacaoECF.ObterContadorOperacaoNaoFiscal(ref contadorOperacaoNaoFiscal, false))
					{
						movCaixa.NumeroCONF = contadorOperacaoNaoFiscal;
					}
				}
			}

			// Same lookup order as for NumeroCONF, but only a zero NumeroCOO triggers it.
			if (movCaixa.NumeroCOO == 0)
			{
				if (Sistema.UltimoRegistroDocumentoECFAberto != null &&
					Sistema.UltimoRegistroDocumentoECFAberto.ContadorOrdemOperacao > 0 &&
					Sistema.UltimoRegistroDocumentoECFAberto.Tipo == TiposDocumentoECF.NaoFiscal)
				{
					movCaixa.NumeroCOO = Sistema.UltimoRegistroDocumentoECFAberto.ContadorOrdemOperacao;
				}
				else
				{
					Int32 coo = 0;
					if (ComunicacaoECF.ObterContadorOrdemOperacao(ref coo, false))
					{
						movCaixa.NumeroCOO = coo;
					}
				}
			}

			List<ComandoBD> comandosBD = new List<ComandoBD>();

			//Tratar transferência de PDV para o caixa do funcionário de destino
			Boolean caixaJaTransferido = false;
			// Example: the drawer is on PDV 3 and the employee's NumeroPDVTransferencia is 5. The
			// drawer of PDV 5 for the same date and turno is fetched, or built in memory because
			// false is passed, and the movement is saved there instead.
			if (tratarTransferenciaPDV)
			{
				Int16 numeroPDVCaixaDestinoMovimento = 0;
				if (movCaixa.Funcionario != null &&
					movCaixa.Funcionario.Id > 0)
				{
					// A null transfer PDV counts as 0, which turns the transfer off.
					numeroPDVCaixaDestinoMovimento = movCaixa.Funcionario.NumeroPDVTransferencia ?? 0;
				}

				if (numeroPDVCaixaDestinoMovimento > 0 &&
					numeroPDVCaixaDestinoMovimento != movCaixa.Caixa.NumeroPDV)
				{
					Data.Caixa caixaDestinoMovimento =
						VerificarAberturaCaixaParaTransferenciaMovimento(movCaixa.Caixa.DataMovimento,
							movCaixa.Caixa.Turno,
							numeroPDVCaixaDestinoMovimento,
							movCaixa.Funcionario,
							false);

					// For a destination drawer that is not open, only a message is shown; the
					// movement stays in its original drawer and the save goes on.
					if (caixaDestinoMovimento.Status != TiposStatusCaixa.Aberto)
					{
						CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
							String.Format("O caixa já foi fechado para o PDV {0}, portanto não foi possível transferir a operação para ele.", numeroPDVCaixaDestinoMovimento),
							TiposMensagem.Error);
					}
					else
					{
						// The original PDV number must be copied before Caixa is replaced, or it
						// would be lost.
						movCaixa.NumeroPDVOrigem = movCaixa.Caixa.NumeroPDV;
						movCaixa.Caixa = caixaDestinoMovimento;

						caixaJaTransferido = true;
						// Queuing the destination drawer here also persists one that was only
						// built in memory. The same object is queued again below after its balance
						// changes.
						comandosBD.Add(new ComandoBD() { Objeto = movCaixa.Caixa, TipoComando = TipoComandoBD.InserirOuAtualizar });
					}
				}
			}
			// A drawer created only to receive transfers loses the ApenasTransferencia flag as
			// soon as a movement is saved directly in it.
			if (!caixaJaTransferido &&
				movCaixa.Caixa.ApenasTransferencia)
			{
				movCaixa.Caixa.ApenasTransferencia = false;
			}
			
			//Atualiza o dinheiro contábil do caixa
			if (movCaixa is Suprimento)
			{
				// The drawer returned by AtualizarDinheiroContabilCaixa is assigned back, so the
				// commands queued afterwards use it.
				movCaixa.Caixa = AtualizarDinheiroContabilCaixa(movCaixa.Caixa,
					movCaixa.Valor,
					TiposAtualizacaoDinheiroContabilCaixa.Somar);
			}
			else if (movCaixa is Sangria || movCaixa is Despesa)
			{
				movCaixa.Caixa = AtualizarDinheiroContabilCaixa(movCaixa.Caixa,
					movCaixa.Valor,
					TiposAtualizacaoDinheiroContabilCaixa.Subtrair);
			}
			else if (movCaixa is Receita)
			{
				// A Receita changes the book cash only by the cash amount that
				// PDV.ObterValorRecebidoDinheiroLiquido computes from its payments and change
				// items; a zero result leaves the drawer untouched.
				Double valorTotalDinheiroRecebido = PDV.ObterValorRecebidoDinheiroLiquido((movCaixa as Receita).Pagamentos,
					(movCaixa as Receita).ItensTroco);

				if (valorTotalDinheiroRecebido != 0)
				{
					movCaixa.Caixa = AtualizarDinheiroContabilCaixa(movCaixa.Caixa,
						valorTotalDinheiroRecebido,
						TiposAtualizacaoDinheiroContabilCaixa.Somar);
				}
			} 
			
			if (movCaixa is Despesa || movCaixa is Receita)
			{
				// A positive value from the network profile overrides the IdCentroCusto of a
				// Despesa or Receita; zero or less keeps the existing one.
				Int32 idCentroCustoPerfilRede = Perfil.RecuperarConteudoPerfilRede(7);
				if (idCentroCustoPerfilRede > 0)
				{
					if (movCaixa is Despesa)
					{
						(movCaixa as Despesa).IdCentroCusto = idCentroCustoPerfilRede;
					}
					else
					{
						(movCaixa as Receita).IdCentroCusto = idCentroCustoPerfilRede;
					}
				}
			}

			// The drawer is queued before the movement that references it.
			comandosBD.Add(new ComandoBD() { TipoComando = TipoComandoBD.InserirOuAtualizar, Objeto = movCaixa.Caixa });
			comandosBD.Add(new ComandoBD() { TipoComando = TipoComandoBD.InserirOuAtualizar, Objeto = movCaixa });

			//Salva as formas de pagamento do movimento e a(s) recarga(s) de celular
			if (movCaixa is Receita)
			{
				// A pending SiTef transaction set with no correspondent-banking operation is
				// linked to this Receita and saved with it.
				if (PDV.ConjuntoTransacoesCliSiTef != null &&
					PDV.ConjuntoTransacoesCliSiTef.Pendencia != null &&
					PDV.ConjuntoTransacoesCliSiTef.Pendencia.TipoOperacaoCorrespondenteBancario == TipoOperacaoCorrespondenteBancario.Nenhuma)
				{
					PDV.ConjuntoTransacoesCliSiTef.Pendencia.Receita = movCaixa as Receita;
					comandosBD.Add(new ComandoBD() { TipoComando = TipoComandoBD.InserirOuAtualizar, Objeto = PDV.ConjuntoTransacoesCliSiTef.Pendencia });
				}

				foreach (Pagamento pagamentoNovo in (movCaixa as Receita).Pagamentos)
				{
					comandosBD.Add(new ComandoBD() { TipoComando = TipoComandoBD.InserirOuAtualizar, Objeto = pagamentoNovo });
				}

				//Salva os itens de troco e cheques emitidos
				foreach (ItemTrocoOperacao itemTroco in (movCaixa as Receita).ItensTroco)
				{
					comandosBD.Add(new ComandoBD() { TipoComando = TipoComandoBD.InserirOuAtualizar, Objeto = itemTroco });
					foreach (ChequeEmitido chequeEmitido in itemTroco.ChequesEmitidos)
					{
						// Cheque numbers are stored as six zero-padded digits, e.g. 123 becomes
						// "000123".
						chequeEmitido.NumeroCheque = Util.ToInt32(chequeEmitido.NumeroCheque).ToString("000000");
						chequeEmitido.ItemTrocoOperacao = itemTroco;
						comandosBD.Add(new ComandoBD() { TipoComando = TipoComandoBD.InserirOuAtualizar, Objeto = chequeEmitido });
					}
				}

				// Observacao is set after the movement was queued. The command holds a reference
				// to the same object and runs only at the transactional call, so the text is still
				// saved.
				if (!Util.IsNullOrEmpty((movCaixa as Receita).RecargasCelular))
				{
					foreach (RecargaCelular recarga in (movCaixa as Receita).RecargasCelular)
					{
						comandosBD.Add(new ComandoBD() { TipoComando = TipoComandoBD.InserirOuAtualizar, Objeto = recarga });
					}

					// One recharge gives "operator - product" cut to 30 characters, with an empty
					// side when a name is missing; three recharges give "Recarga de 3 telefones".
					if ((movCaixa as Receita).RecargasCelular.Count == 1)
					{
						RecargaCelular recargaCelularSalva = (movCaixa as Receita).RecargasCelular[0];
						(movCaixa as Receita).Observacao = Util.SubstringEx(String.Format("{0} - {1}",
								(recargaCelularSalva.Operadora != null && !Util.IsNullOrTrimEmpty(recargaCelularSalva.Operadora.Nome)) ? recargaCelularSalva.Operadora.Nome : String.Empty,
								(recargaCelularSalva.Produto != null && !Util.IsNullOrTrimEmpty(recargaCelularSalva.Produto.Nome)) ? recargaCelularSalva.Produto.Nome : String.Empty),
							30);
					}
					else
					{
						(movCaixa as Receita).Observacao = String.Format("Recarga de {0} telefones", (movCaixa as Receita).RecargasCelular.Count);
					}
				}

				if (!Util.IsNullOrEmpty((movCaixa as Receita).PagamentosConta))
				{
					foreach (PagamentoConta pagamentoConta in (movCaixa as Receita).PagamentosConta)
					{
						comandosBD.Add(new ComandoBD() { TipoComando = TipoComandoBD.InserirOuAtualizar, Objeto = pagamentoConta });
					}
				}
			}

			//Salva o depósito em cofre
			if (movCaixa is Sangria &&
				deposito != null)
			{
				// A deposit is linked and saved only for a Sangria; for other types it is ignored.
				deposito.Sangria = (Sangria)movCaixa;
				comandosBD.Add(new ComandoBD() { TipoComando = TipoComandoBD.InserirOuAtualizar, Objeto = deposito });
			}

			// If this call throws, none of the printing or warning steps below run.
			DAO.ExecutarComandosTransacionados(comandosBD);

			if (movCaixa is Suprimento)
			{
				// Printing depends on profile flags equal to "s". The Sangria receipt is generated
				// every time.
				if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ImprimirSuprimentoCaixa) == "s")
				{
					imprimirRelatorioGerencialSuprimento(movCaixa as Suprimento);
				}
			}
			else if (movCaixa is Sangria)
			{
				gerarComprovanteDetalhadoSangria(movCaixa as Sangria, deposito);
			}
			else if (movCaixa is Despesa)
			{
				if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ImprimirDespesaCaixa) == "s")
				{
					imprimirRelatorioGerencialDespesa(movCaixa as Despesa);
				}
			}
			else if (movCaixa is Receita)
			{
				if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ImprimirReceitaCaixa) == "s")
				{
					imprimirRelatorioGerencialReceita(movCaixa as Receita);
				}
			}

			// Receives the drawer as it is after any transfer and balance update.
			VerificarAvisoSangria(movCaixa.Caixa);
		}
		
		/// <summary>
		/// An Adiantamento subtracts its value minus the change items, except those with FormaTroco
		/// DevolverCheque. Example: Valor 100, cash change 20 and a returned-cheque item 30 gives a
		/// subtraction of 80. Another type with TipoDocumento Dinheiro adds the full value. In
		/// every other case the drawer is neither changed nor saved. ItensTroco is iterated without
		/// a null check, so it must not be null.
		/// </summary>
		public static void SalvarHaverAdiantamento(HaverAdiantamento haverAdiantamento)
		{
			Boolean atualizarDinheiroContabilCaixa = false;
			
			if (haverAdiantamento.Tipo == TiposHaverAdiantamento.Adiantamento)
			{
				Double valorDinheiroContabil = haverAdiantamento.Valor;
				foreach (ItemTrocoOperacao itemTroco in haverAdiantamento.ItensTroco)
				{
					if (itemTroco.FormaTroco != FormasTroco.DevolverCheque)
					{
						// Rounding to two decimals at each step keeps floating-point residue out
						// of the balance.
						valorDinheiroContabil = Math.Round(valorDinheiroContabil - itemTroco.Valor, 2);
					}
				}

				haverAdiantamento.Caixa = AtualizarDinheiroContabilCaixa(haverAdiantamento.Caixa,
					valorDinheiroContabil,
					TiposAtualizacaoDinheiroContabilCaixa.Subtrair);

				atualizarDinheiroContabilCaixa = true;
			}
			else if (haverAdiantamento.TipoDocumento == TiposDocumentoHaver.Dinheiro)
			{
				haverAdiantamento.Caixa = AtualizarDinheiroContabilCaixa(haverAdiantamento.Caixa, 
					haverAdiantamento.Valor, 
					TiposAtualizacaoDinheiroContabilCaixa.Somar);

				atualizarDinheiroContabilCaixa = true;
			}

			// DataHoraCPU is always overwritten, unlike in SalvarMovimentoCaixa.
			haverAdiantamento.DataHoraCPU = DateTime.Now;

			var comandosBD = new List<ComandoBD>();
			if (atualizarDinheiroContabilCaixa)
			{
				comandosBD.Add(new ComandoBD() { TipoComando = TipoComandoBD.InserirOuAtualizar, Objeto = haverAdiantamento.Caixa });
			}
			comandosBD.Add(new ComandoBD() { TipoComando = TipoComandoBD.InserirOuAtualizar, Objeto = haverAdiantamento });
			
			// Cheques may be null; each cheque is linked back to the operation before it is
			// queued.
			if (haverAdiantamento.Cheques != null)
			{
				foreach (Cheque cheque in haverAdiantamento.Cheques)
				{
					cheque.HaverAdiantamento = haverAdiantamento;
					comandosBD.Add(new ComandoBD() { TipoComando = TipoComandoBD.InserirOuAtualizar, Objeto = cheque });
				}
			}

			foreach (ItemTrocoOperacao itemTroco in haverAdiantamento.ItensTroco)
			{
				comandosBD.Add(new ComandoBD() { TipoComando = TipoComandoBD.InserirOuAtualizar, Objeto = itemTroco });
				foreach (ChequeEmitido chequeEmitido in itemTroco.ChequesEmitidos)
				{
					// Same six-digit normalization as for movement cheques.
					chequeEmitido.NumeroCheque = Util.ToInt32(chequeEmitido.NumeroCheque).ToString("000000");
					chequeEmitido.ItemTrocoOperacao = itemTroco;
					comandosBD.Add(new ComandoBD() { TipoComando = TipoComandoBD.InserirOuAtualizar, Objeto = chequeEmitido });
				}
			}

			DAO.ExecutarComandosTransacionados(comandosBD);
		}

		/// <summary>
		/// Matches the date with its time part dropped, plus turno and a PDV id equal to numeroPDV.
		/// A drawer that is found is returned whatever its status, so callers must check Status.
		/// When none is found, a new open drawer flagged ApenasTransferencia is built with
		/// responsavelCaixa as its responsible; it is written to the database only when
		/// salvarCaixaAberto is true.
		/// </summary>
		public static Data.Caixa VerificarAberturaCaixaParaTransferenciaMovimento(DateTime dataMovimento,
			Int16 turno,
			Int16 numeroPDV,
			Funcionario responsavelCaixa,
			Boolean salvarCaixaAberto)
		{
			ICriteria qry =
				Sistema.Sessao.CreateCriteria<Data.Caixa>()
					.Add(Restrictions.Eq("DataMovimento", dataMovimento.Date))
					.Add(Restrictions.Eq("Turno", turno))
					.Add(Restrictions.Eq("PDV.Id", (Int32)numeroPDV));
			Data.Caixa caixaDestino = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.Caixa>(Sistema.Sessao, qry, 2);

			if (caixaDestino == null)
			{
				caixaDestino = new Data.Caixa() { PDV = new Data.PDV() { Id = numeroPDV }, DataMovimento = dataMovimento.Date, Turno = turno, Status = TiposStatusCaixa.Aberto, DataHoraAberturaCPU = DateTime.Now, ApenasTransferencia = true };
				caixaDestino.ResponsaveisCaixa.Add(new CaixaResponsavel() { Caixa = caixaDestino, Funcionario = responsavelCaixa, DataHoraEntradaCPU = DateTime.Now });
				if (salvarCaixaAberto)
				{
					DAO.Salvar(caixaDestino);
				}
			}

			return caixaDestino;
		}

		/// <summary>
		/// Returns null for any type other than Suprimento, Sangria and Despesa, including Receita,
		/// so callers must check the result. The session is cleared first. Left outer joins keep
		/// rows whose employee, account or modality is missing. The transformer fills instances of
		/// tipoEspecifico from the aliased columns.
		/// </summary>
		private static ICriteria obterCriteriaPesquisaDadosPrincipaisMovimentosCaixa(Type tipoEspecifico)
		{
			DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

			ICriteria processosCriteria;
			TiposMovimentoCaixa tipoMovimentoCaixa;

			if (tipoEspecifico == typeof(Suprimento))
			{
				processosCriteria = Sistema.Sessao.CreateCriteria<Suprimento>();
				tipoMovimentoCaixa = TiposMovimentoCaixa.Suprimento;
			}
			else if (tipoEspecifico == typeof(Sangria))
			{
				processosCriteria = Sistema.Sessao.CreateCriteria<Sangria>();
				tipoMovimentoCaixa = TiposMovimentoCaixa.Sangria;
			}
			else if (tipoEspecifico == typeof(Despesa))
			{
				processosCriteria = Sistema.Sessao.CreateCriteria<Despesa>();
				tipoMovimentoCaixa = TiposMovimentoCaixa.Despesa;
			}
			else
			{
				return null;
			}

			#region Projeções

			List<IProjection> projecoes = new List<IProjection>();

			projecoes.Add("this.Id".SetAlias());
			projecoes.Add("this.DataHoraCPU".SetAlias());
			projecoes.Add("this.Valor".SetAlias());
			projecoes.Add("this.Caixa.Id".SetAlias());
			projecoes.Add("this.Observacao".SetAlias());

			//Funcionário
			projecoes.Add("Funcionario.Id".SetAlias());
			projecoes.Add("Funcionario.Codigo".SetAlias());
			projecoes.Add("Funcionario.Nome".SetAlias());

			//Conta Corrente
			projecoes.Add("ContaCorrente.Id".SetAlias());
			projecoes.Add("ContaCorrente.Descricao".SetAlias());

			//ModalidadeCaixa.TipoModalidadeCaixa
			projecoes.Add("TipoModalidadeCaixa.Id".SetAlias("ModalidadeCaixa.TipoModalidadeCaixa.Id"));
			projecoes.Add("TipoModalidadeCaixa.Descricao".SetAlias("ModalidadeCaixa.TipoModalidadeCaixa.Descricao"));

			processosCriteria.CreateAlias("this.Funcionario", "Funcionario", JoinType.LeftOuterJoin);

			processosCriteria.CreateAlias("this.ContaCorrente", "ContaCorrente", JoinType.LeftOuterJoin);

			processosCriteria.CreateAlias("this.ModalidadeCaixa", "ModalidadeCaixa", JoinType.LeftOuterJoin);
			processosCriteria.CreateAlias("this.ModalidadeCaixa.TipoModalidadeCaixa", "TipoModalidadeCaixa", JoinType.LeftOuterJoin);

			// Only Sangria adds the withdrawal type and only Despesa adds the expense type; both
			// the join and its columns must be added together.
			if (tipoMovimentoCaixa == TiposMovimentoCaixa.Sangria)
			{
				//Tipo de Retirada
				projecoes.Add("TipoRetirada.Id".SetAlias());
				projecoes.Add("TipoRetirada.Descricao".SetAlias());
				processosCriteria.CreateAlias("this.TipoRetirada", "TipoRetirada", JoinType.LeftOuterJoin);
			}
			else if (tipoMovimentoCaixa == TiposMovimentoCaixa.Despesa)
			{
				//Tipo de Despesa
				projecoes.Add("DespesaNivel3.Id".SetAlias());
				projecoes.Add("DespesaNivel3.Descricao".SetAlias());
				processosCriteria.CreateAlias("this.DespesaNivel3", "DespesaNivel3", JoinType.LeftOuterJoin);
			}

			processosCriteria.SetProjection(projecoes.ToArray());

			processosCriteria.SetResultTransformer(new FullAliasToBeanResultTransformer(tipoEspecifico));

			#endregion

			return processosCriteria;
		}

		/// <summary>
		/// Projects the type with its parent DespesaNivel2 id and description. Ordering is
		/// ascending on campoOrdenacao when it is not blank, and the flag limits the list to types
		/// that allow posting in the drawer.
		/// </summary>
		public static List<DespesaNivel3> RecuperarListaTiposDespesaNivel3(String campoOrdenacao, Boolean apenasTiposDespesaPermitemLancamentoCaixa)
		{
			DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

			#region Projeções

			List<IProjection> projecoes = new List<IProjection>();
			projecoes.Add("this.Id".SetAlias());
			projecoes.Add("this.Descricao".SetAlias());
			projecoes.Add("this.PermitirLancamentoNoCaixa".SetAlias());

			projecoes.Add("DespesaNivel2.Id".SetAlias());
			projecoes.Add("DespesaNivel2.Descricao".SetAlias());
			#endregion

			ICriteria qry = Sistema.Sessao.CreateCriteria<DespesaNivel3>()
							.CreateAlias("this.DespesaNivel2", "DespesaNivel2", JoinType.LeftOuterJoin)
							.SetProjection(projecoes.ToArray()).SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(DespesaNivel3)));

			if (!Util.IsNullOrTrimEmpty(campoOrdenacao))
			{
				qry.AddOrder(new Order(campoOrdenacao, true));
			}

			if (apenasTiposDespesaPermitemLancamentoCaixa)
			{
				qry.Add(Restrictions.Eq("this.PermitirLancamentoNoCaixa", true));
			}

			return qry.List<DespesaNivel3>().ToList();
		}

		/// <summary>
		/// Unlike the list queries, this does not clear the session before loading.
		/// </summary>
		public static DespesaNivel3 RecuperarTipoDespesasNivel3PorId(Int32 id)
		{
			ICriteria qry = Sistema.Sessao.CreateCriteria<DespesaNivel3>().Add(Restrictions.IdEq(id));

			return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<DespesaNivel3>(Sistema.Sessao, qry, 2);
		}

		/// <summary>
		/// Loads full TipoReceita entities rather than projections, always filtered by
		/// SubtipoNumerico equal to the enum's Int16 value. Ordering and the drawer-posting filter
		/// are optional.
		/// </summary>
		public static List<TipoReceita> RecuperarListaTiposReceita(String campoOrdenacao, Boolean apenasTiposReceitaPermitemLancamentoCaixa, SubtipoReceita subtipoReceita)
		{
			DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

			ICriteria qry = Sistema.Sessao.CreateCriteria<TipoReceita>();

			if (!Util.IsNullOrEmpty(campoOrdenacao))
			{
				qry.AddOrder(new Order(campoOrdenacao, true));
			}

			if (apenasTiposReceitaPermitemLancamentoCaixa)
			{
				qry.Add(Restrictions.Eq("PermitirLancamentoNoCaixa", true));
			}

			qry.Add(Restrictions.Eq("SubtipoNumerico", (Int16)subtipoReceita));

			return qry.List<TipoReceita>().ToList();
		}

		public static TipoReceita RecuperarTipoReceitaPorId(Int32 id)
		{
			ICriteria qry = Sistema.Sessao.CreateCriteria<TipoReceita>().Add(Restrictions.IdEq(id));

			return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<TipoReceita>(Sistema.Sessao, qry, 2);
		}
	}
}
