/*
 * Runs the loyalty programs that the profile settings enable through each stage of a sale.
 * IniciarProgramasFidelidade fills the static list of program objects, and adds each one only
 * after its configuration validates and it starts; most later entry points do nothing while that
 * list is null or empty. At the start and end of a sale, each program checks whether it may score
 * and produces a scoring record, kept in the sale's dictionary keyed by program type. At the end
 * of the sale, every record and its items are written in one transactional call. EnviarPontuacao
 * and CancelarPontuacao later send or reverse those records, save their new situation and show the
 * collected messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;

namespace Melnorel.RenlaZa.Business
{
	public static class GerenciadorProgramasFidelidade
	{
		#region Propriedades

		/// <summary>
		/// Programs that passed validation and started, in the order Marka, TimeCard, Dotz. The
		/// list is created on the first successful start, so it stays null if no program ever
		/// started, and callers check for that. Re-initialization clears it rather than replacing
		/// it.
		/// </summary>
		private static List<IProgramaFidelidade> listaProgramasFidelidadeAtivos;

		/// <summary>
		/// Set at the end of every non-PDA initialization, even when no program started. Nothing
		/// shown here sets it back to false.
		/// </summary>
		private static bool programasInicializados;
		public static bool ProgramasInicializados
		{
			get { return programasInicializados; }
		}

		/// <summary>
		/// Enum values of the started programs, added in step with listaProgramasFidelidadeAtivos
		/// so both lists keep the same order.
		/// </summary>
		private static List<ProgramasFidelidade> programasAtivos;
		public static List<ProgramasFidelidade> ProgramasAtivos
		{
			get { return programasAtivos; }
		}

		#endregion


		#region Inicialização dos programas

		/// <summary>
		/// On the PDA application this returns before doing anything, so earlier lists and the
		/// initialized flag stay as they were.
		/// </summary>
		public static void IniciarProgramasFidelidade()
		{
			if (CacheDados.ExecutandoAplicativoPDA)
			{
				return;
			}
			CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Iniciando programas de fidelidade");

			// Clearing instead of nulling keeps the same list objects, so holders of
			// ProgramasAtivos see the emptied list, and a program disabled since the last call
			// drops out.
			if (listaProgramasFidelidadeAtivos != null)
			{
				listaProgramasFidelidadeAtivos.Clear();
			}
			if (programasAtivos != null)
			{
				programasAtivos.Clear();
			}			

			// A profile enables its program only when its value is exactly lowercase "s". The
			// order of these checks fixes the iteration order of every later loop over the
			// programs.
			if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.MarkaAtivo) == "s")
			{
				iniciarProgramaFidelidade(ProgramasFidelidade.Marka);
            }
			if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.FidelidadeTimeCard) == "s")
			{
				iniciarProgramaFidelidade(ProgramasFidelidade.TimeCard);
            }
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.FidelidadeDotz) == "s")
            {
                iniciarProgramaFidelidade(ProgramasFidelidade.Dotz);
            }

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
		    programasInicializados = true;
		}

		/// <summary>
		/// Creates the program for the enum value, validates it, starts it and registers it. A
		/// value not handled by the switch leaves programa null and does nothing. A failure in
		/// either step shows a warning and leaves the program out of both lists, so every later
		/// operation skips it.
		/// </summary>
		private static void iniciarProgramaFidelidade(ProgramasFidelidade ePrograma)
		{
			IProgramaFidelidade programa = null;
			switch (ePrograma)
			{
				case ProgramasFidelidade.Marka:
					programa = new ProgramaFidelidadeMarka();
					break;
                case ProgramasFidelidade.TimeCard:
					programa = new ProgramaFidelidadeTimeCard();
					break;
                case ProgramasFidelidade.Dotz:
                    programa = new ProgramaFidelidadeDotz();
                    break;
            }
			if (programa == null)
			{
				return;
			}

			// Validation comes before Iniciar so that a misconfigured program is never started.
			ResultadoMetodo retornoOperacao = programa.ValidarConfiguracao();
			if (!retornoOperacao.Sucesso)
			{
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(retornoOperacao.Mensagem, TiposMensagem.Advertencia);
				return;
			}

			retornoOperacao = programa.Iniciar();
			if (!retornoOperacao.Sucesso)
			{
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(retornoOperacao.Mensagem, TiposMensagem.Advertencia);
				return;
			}

			if (listaProgramasFidelidadeAtivos == null)
			{
				listaProgramasFidelidadeAtivos = new List<IProgramaFidelidade>();
			}
			listaProgramasFidelidadeAtivos.Add(programa);

			if (programasAtivos == null)
			{
				programasAtivos = new List<ProgramasFidelidade>();
			}
			programasAtivos.Add(ePrograma);
		}

		#endregion


		#region Execução das rotinas principais

		/// <summary>
		/// Este método executa a lógica principal de cada programa de fidelidade para início de uma venda.
		/// <para>O resultado das operações de cada programa são inseridos no objeto venda para processamentos
		/// posteriores.</para>
		/// </summary>
		/// <param name="venda"></param>
		public static void ExecutarOperacoesInicioVenda(Venda venda)
		{
			// Does nothing when no program is active. The code below assumes the sale's
			// ControlePontuacaoProgramasFidelidade and its dictionary are not null.
			if (Util.IsNullOrEmpty(listaProgramasFidelidadeAtivos))
			{
				return;
			}

			// Resolved once and shared by all programs. It may be null when no valid document is
			// found.
			string cpfCnpj = obterCPFCNPJVenda(venda);

			foreach (IProgramaFidelidade programa in listaProgramasFidelidadeAtivos)
			{
				// Passing true asks for the start-of-sale check; the end-of-sale path passes
				// false. A refusal is only logged, and any dictionary entry already present for
				// that program is left untouched.
				ResultadoMetodo resExecProgramaFidelidadeInfo = programa.AnalisarPermissaoPontuacao(venda, true);
				if (!resExecProgramaFidelidadeInfo.Sucesso)
				{
					Util.GerarLog(TiposLog.Sistema, string.Format(
						"A venda não poderá ser pontuada no programa '{0}'. Motivo: {1}", programa.ObterNomeFantasia(),
						resExecProgramaFidelidadeInfo.Mensagem ?? "Desconhecido"));
					continue;
				}

				PontuacaoProgramaFidelidade pontuacao = programa.ExecutarOperacoesInicioVenda(cpfCnpj);
				if (pontuacao != null)
				{
					pontuacao.Venda = venda;
					// Overwriting an existing key keeps one entry per program type when the start
					// of a sale runs again. A null result instead removes a stale entry below.
					if (venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade.ContainsKey(programa.ObterTipoProgramaFidelidade()))
					{
						venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade[programa.ObterTipoProgramaFidelidade()] = pontuacao;
					}
					else
					{
						venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade.Add(programa.ObterTipoProgramaFidelidade(), pontuacao);
					}

					// The object set here is the one stored in the dictionary, so the Iniciada
					// situation is visible through the sale.
					pontuacao.Situacao = SituacoesPontuacaoProgramaFidelidade.Iniciada;
				}
				else if (venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade.ContainsKey(programa.ObterTipoProgramaFidelidade()))
				{
					venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade.Remove(programa.ObterTipoProgramaFidelidade());
				}
			}
		}

		/// <summary>
		/// Este método executa a lógica principal de cada programa de fidelidade para finalização de uma venda.
		/// <para>O resultado das operações de cada programa são inseridos no objeto venda para processamentos
		/// posteriores.</para>
		/// </summary>
		/// <param name="venda"></param>
		public static void ExecutarOperacoesFimVenda(Venda venda)
		{
			if (Util.IsNullOrEmpty(listaProgramasFidelidadeAtivos))
			{
				return;
			}

			List<AbastecimentoAutomacao> abastecimentosAntigosPontuacaoNaoPermitida;
			// Only active items whose fueling is recent enough are offered to the programs. The
			// list of fuelings that were too old is stored on the sale even when no item
			// qualifies, so EnviarPontuacao can warn about them later.
			List<ItemVenda> itensPontuacao = obterItensPassiveisPontuacao(venda, out abastecimentosAntigosPontuacaoNaoPermitida);
			venda.ControlePontuacaoProgramasFidelidade.AbastecimentosAntigosNaoPontuados = abastecimentosAntigosPontuacaoNaoPermitida;

			// With no eligible items, no program runs and nothing is written; entries created at
			// the start of the sale stay in the dictionary.
			if (!Util.IsNullOrEmpty(itensPontuacao))
			{
				List<ComandoBD> registrosInsertUpdate = new List<ComandoBD>();
				foreach (IProgramaFidelidade programa in listaProgramasFidelidadeAtivos)
				{
					ProgramasFidelidade tipoPrograma = programa.ObterTipoProgramaFidelidade();
					// The record from the start of the sale, or null, is handed to the program so
					// it can complete it.
					PontuacaoProgramaFidelidade pontuacao = obterDadosPontuacaoEmAndamento(tipoPrograma, venda);

					ResultadoMetodo resExecProgramaFidelidadeInfo = programa.AnalisarPermissaoPontuacao(venda, false);
					if (!resExecProgramaFidelidadeInfo.Sucesso)
					{
						Util.GerarLog(TiposLog.Sistema, string.Format(
							"A venda com ID={0} não pôde ser pontuada no programa '{1}'. Motivo: {2}", venda.Id,
							programa.ObterNomeFantasia(), resExecProgramaFidelidadeInfo.Mensagem ?? "Desconhecido"));

						// The user is told only when an in-progress record existed. That record is
						// removed, so it is neither sent nor printed; without one, the refusal is
						// only logged.
						if (pontuacao != null)
						{
							removerDadosPontuacaoVenda(tipoPrograma, venda);
							string msg = resExecProgramaFidelidadeInfo.Mensagem ??
							             string.Format("Esta venda não pode ser pontuada no programa '{0}'",
								             programa.ObterNomeFantasia());
							CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(msg);
						}
						continue;
					}
					
					pontuacao = programa.ExecutarOperacoesFimVenda(venda, itensPontuacao, pontuacao);

					// A null result or one without items skips the program and leaves the
					// dictionary as it was.
					if (pontuacao == null || Util.IsNullOrEmpty(pontuacao.ItensPontuacao))
					{
						continue;
					}

					pontuacao.Situacao = SituacoesPontuacaoProgramaFidelidade.Iniciada;
					pontuacao.Venda = venda;
					if (venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade.ContainsKey(tipoPrograma))
					{
						venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade[tipoPrograma] = pontuacao;
					}
					else
					{
						venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade.Add(tipoPrograma, pontuacao);
					}
					// Each item is queued for insertion, and the header record is then queued for
					// insert-or-update after its items.
					foreach (ItemPontuacaoProgramaFidelidade itemPontuacao in pontuacao.ItensPontuacao)
					{
						registrosInsertUpdate.Add(new ComandoBD(itemPontuacao, TipoComandoBD.Inserir));
					}
					registrosInsertUpdate.Add(new ComandoBD(pontuacao, TipoComandoBD.InserirOuAtualizar));
				}

				if (registrosInsertUpdate.Count > 0)
				{
					// Commands from every program go in a single transactional call, and only when
					// at least one program produced items.
					DAO.ExecutarComandosTransacionados(registrosInsertUpdate);
				}
			}
		}

		/// <summary>
		/// Does nothing when the control object or its dictionary is missing or the key is absent.
		/// </summary>
		private static void removerDadosPontuacaoVenda(ProgramasFidelidade tipoProgramaFidelidade, Venda venda)
		{
			if (venda.ControlePontuacaoProgramasFidelidade == null ||
				Util.IsNullOrEmpty(venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade) ||
				!venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade.ContainsKey(tipoProgramaFidelidade))
			{
				return;
			}
			venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade.Remove(tipoProgramaFidelidade);
		}

		/// <summary>
		/// Keeps items whose situation is Ativo and drops those linked to a stored fueling older
		/// than the TimeoutMaximoFidelidade profile. For example, with a timeout of 30, an item
		/// whose fueling (Id 12) is 45 minutes old is dropped and that fueling is listed, while one
		/// 20 minutes old is kept. A timeout of zero or less, or a fueling Id of zero or less,
		/// skips the age check. Inactive items are dropped without being listed.
		/// </summary>
		private static List<ItemVenda> obterItensPassiveisPontuacao(Venda venda,
			out List<AbastecimentoAutomacao> abastecimentosAntigosPontuacaoNaoPermitida)
		{
			int timeoutMinutos = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TimeoutMaximoFidelidade));

			//Remover itens não ativos e itens vinculados a abastecimentos antigos (maior que TimeoutMaximoFidelidade minutos).
			List<ItemVenda> itens = new List<ItemVenda>();
			abastecimentosAntigosPontuacaoNaoPermitida = new List<AbastecimentoAutomacao>();
			foreach (ItemVenda item in venda.Itens)
			{
				bool permiteItem = true;

				if (item.Situacao != SituacoesItemVenda.Ativo)
				{
					permiteItem = false;
				}
				if (permiteItem && item.AbastecimentoAutomacao != null && item.AbastecimentoAutomacao.Id > 0 && timeoutMinutos > 0
					&& DateTime.Now.Subtract(item.AbastecimentoAutomacao.DataHora).TotalMinutes > timeoutMinutos)
				{
					permiteItem = false;
					abastecimentosAntigosPontuacaoNaoPermitida.Add(item.AbastecimentoAutomacao);
				}

				if (permiteItem)
				{
					itens.Add(item);
				}
			}

			return itens;
		}

		/// <summary>
		/// Null-tolerant lookup of the record currently held on the sale for one program type.
		/// </summary>
		private static PontuacaoProgramaFidelidade obterDadosPontuacaoEmAndamento(ProgramasFidelidade tipoProgramaFidelidade, Venda venda)
		{
			if (venda.ControlePontuacaoProgramasFidelidade == null ||
				Util.IsNullOrEmpty(venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade) ||
				!venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade.ContainsKey(tipoProgramaFidelidade))
			{
				return null;
			}
			return venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade[tipoProgramaFidelidade];
		}

		/// <summary>
		/// Returns the first record for the program type, or null when the list is null, empty or
		/// has no match.
		/// </summary>
		private static PontuacaoProgramaFidelidade obterDadosPontuacaoProgramaEspecifico(
			ProgramasFidelidade tipoProgramaFidelidade, List<PontuacaoProgramaFidelidade> pontuacoes)
		{
			if (Util.IsNullOrEmpty(pontuacoes))
			{
				return null;
			}
			return pontuacoes.FirstOrDefault(p => p.ProgramaFidelidade == tipoProgramaFidelidade);
		}

		/// <summary>
		/// The registered person's document wins when it is a valid CPF or CNPJ. Otherwise the
		/// consumer document typed on the sale is used if valid; failing both, the result is null.
		/// For example, a person with an invalid number and a sale with a valid consumer CPF gives
		/// the consumer CPF.
		/// </summary>
		private static string obterCPFCNPJVenda(Venda venda)
		{
			string cpfCnpj = null;

			Pessoa pessoa = venda.ObterPessoaVenda;
			if (pessoa != null)
			{
				if (Util.CPFValido(pessoa.NumeroCPFCNPJ) || Util.CNPJValido(pessoa.NumeroCPFCNPJ))
				{
					cpfCnpj = pessoa.NumeroCPFCNPJ;
					return cpfCnpj;
				}
			}
			if (venda.CPF_CNPJ_Consumidor != null)
			{
				if (Util.CPFValido(venda.CPF_CNPJ_Consumidor) || Util.CNPJValido(venda.CPF_CNPJ_Consumidor))
				{
					cpfCnpj = venda.CPF_CNPJ_Consumidor;
				}
			}

			return cpfCnpj;
		}

		#endregion


		#region Pontuação

		/// <summary>
		/// Este método propaga o envio de pontos aos programas de fidelidade vinculados à venda.
		/// </summary>
		/// <param name="venda"></param>
		internal static void EnviarPontuacao(Venda venda)
		{
			if (Util.IsNullOrEmpty(listaProgramasFidelidadeAtivos))
			{
				return;
			}
			if (venda.ControlePontuacaoProgramasFidelidade == null || Util.IsNullOrEmpty(venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade))
			{
				return;
			}

			// The status text names the single program when exactly one is active, otherwise it
			// speaks of programs in general. The count is of active programs, not of those holding
			// records.
			CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento(string.Format("Gerando pontuação no{0} programa{0} {1}",
				listaProgramasFidelidadeAtivos.Count > 1 ? "s" : string.Empty,
				listaProgramasFidelidadeAtivos.Count > 1
					? "de fidelidade"
					: string.Format("'{0}'", listaProgramasFidelidadeAtivos[0].ObterNomeFantasia())));

			Dictionary<ProgramasFidelidade, string> mensagensInformativas = new Dictionary<ProgramasFidelidade, string>();
			Dictionary<ProgramasFidelidade, string> mensagensErro = new Dictionary<ProgramasFidelidade, string>();
			foreach (IProgramaFidelidade programa in listaProgramasFidelidadeAtivos)
			{
				ProgramasFidelidade tipoPrograma = programa.ObterTipoProgramaFidelidade();
				PontuacaoProgramaFidelidade pontuacao = obterDadosPontuacaoEmAndamento(tipoPrograma, venda);

				// Programs without a record or without items are neither sent nor saved.
				if (pontuacao == null || Util.IsNullOrEmpty(pontuacao.ItensPontuacao))
				{
					continue;
				}

				// Passed by ref so the program may replace the record object; the situation is set
				// on, and the save applies to, whatever object comes back.
				ResultadoMetodo resultado = programa.EnviarPontuacao(ref pontuacao);
				if (resultado.Sucesso)
				{
					pontuacao.Situacao = SituacoesPontuacaoProgramaFidelidade.Concluida;
					if (!Util.IsNullOrTrimEmpty(resultado.Mensagem))
					{
						// Dictionary.Add cannot collide here, because initialization adds each
						// program type at most once after clearing the list.
						mensagensInformativas.Add(tipoPrograma, resultado.Mensagem);
					}
				}
				else
				{
					pontuacao.Situacao = SituacoesPontuacaoProgramaFidelidade.Falha;
					if (!Util.IsNullOrTrimEmpty(resultado.Mensagem))
					{
						mensagensErro.Add(tipoPrograma, resultado.Mensagem);
					}
				}
				// Saved after every attempt, so a failed send is stored with the Falha situation.
				DAO.Salvar(pontuacao);
			}

			CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

			// Shown after the status is hidden. With two old fuelings the text reads "Os
			// abastecimentos abaixo não geraram pontos …, pois excederam … (foram realizados há
			// mais de N minutos)". With one it reads "O abastecimento … não gerou …, pois excedeu
			// … (foi realizado …)". The program phrase names the program only when the sale's
			// dictionary has exactly one entry, and the timeout is read from the profile again
			// here.
			if (!Util.IsNullOrEmpty(venda.ControlePontuacaoProgramasFidelidade.AbastecimentosAntigosNaoPontuados))
			{
				List<string> lAbastecimentos = new List<string>();
				foreach (AbastecimentoAutomacao abastecimento in venda.ControlePontuacaoProgramasFidelidade.AbastecimentosAntigosNaoPontuados)
				{
					lAbastecimentos.Add(abastecimento.ObterDescricao());
				}
				bool plural = lAbastecimentos.Count > 1;
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format (
					"ATENÇÃO! O{0} abastecimento{0} abaixo não ger{1} pontos {2}, pois excede{6} o limite de tempo (fo{3} realizado{0} há mais de {4} minutos).\r\n\r\n{5}"
					, plural ? "s" : string.Empty
					, plural ? "aram" : "ou"
					, venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade.Count == 1 ? string.Format("no programa '{0}'", obterNomeFantasiaPrograma(venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade.Keys.ElementAt(0))) : "nos programas de fidelidade"
					, plural ? "ram" : "i"
					, Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.TimeoutMaximoFidelidade))
					, string.Join("\r\n", lAbastecimentos)
					, plural ? "ram" : "u"
					));
			}

			// All error messages are shown before any success message.
			foreach (string mensagemErro in mensagensErro.Values)
			{
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemErro, TiposMensagem.Advertencia);
			}
			foreach (string mensagemInformativa in mensagensInformativas.Values)
			{
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemInformativa, TiposMensagem.Sucesso);
			}
		}

		/// <summary>
		/// Returns an empty string when the type is not among the active programs.
		/// </summary>
		private static string obterNomeFantasiaPrograma(ProgramasFidelidade tipoPrograma)
		{
			if (Util.IsNullOrEmpty(listaProgramasFidelidadeAtivos) || !listaProgramasFidelidadeAtivos.Any(p => p.ObterTipoProgramaFidelidade() == tipoPrograma))
			{
				return string.Empty;
			}

			return listaProgramasFidelidadeAtivos.First(p => p.ObterTipoProgramaFidelidade() == tipoPrograma).
				ObterNomeFantasia();
		}

		/// <summary>
		/// Reverses scoring using records read from the database rather than the sale's dictionary.
		/// Only programs that are currently active are processed.
		/// </summary>
		internal static void CancelarPontuacao(Venda venda)
		{
			if (Util.IsNullOrEmpty(listaProgramasFidelidadeAtivos))
			{
				return;
			}

			List<PontuacaoProgramaFidelidade> pontuacoes = recuperarPontuacoesVinculadas(venda);
			if (Util.IsNullOrEmpty(pontuacoes))
			{
				return;
			}

			CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento(string.Format("Estornando pontuação no{0} programa{0} {1}",
				listaProgramasFidelidadeAtivos.Count > 1 ? "s" : string.Empty,
				listaProgramasFidelidadeAtivos.Count > 1
					? "de fidelidade"
					: string.Format("'{0}'", listaProgramasFidelidadeAtivos[0].ObterNomeFantasia())));

			Dictionary<ProgramasFidelidade, string> mensagensInformativas = new Dictionary<ProgramasFidelidade, string>();
			Dictionary<ProgramasFidelidade, string> mensagensErro = new Dictionary<ProgramasFidelidade, string>();
			foreach (IProgramaFidelidade programa in listaProgramasFidelidadeAtivos)
			{
				ProgramasFidelidade tipoPrograma = programa.ObterTipoProgramaFidelidade();
				PontuacaoProgramaFidelidade pontuacao = obterDadosPontuacaoProgramaEspecifico(tipoPrograma, pontuacoes);
				if (pontuacao == null)
				{
					continue;
				}

				// The sale is attached to the loaded record before the program sends the reversal.
				pontuacao.Venda = venda;
				ResultadoMetodo resultado = programa.EnviarEstornoPontuacao(ref pontuacao);
				// Only a successful reversal is saved, as Estornada. A failure leaves the record
				// as Concluida, so a later cancellation still finds it.
				if (resultado.Sucesso)
				{
					pontuacao.Situacao = SituacoesPontuacaoProgramaFidelidade.Estornada;
					DAO.Salvar(pontuacao);
					if (!Util.IsNullOrTrimEmpty(resultado.Mensagem))
					{
						mensagensInformativas.Add(tipoPrograma, resultado.Mensagem);
					}
				}
				else if (!Util.IsNullOrTrimEmpty(resultado.Mensagem))
				{
					mensagensErro.Add(tipoPrograma, resultado.Mensagem);
				}
			}

			CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

			foreach (string mensagemErro in mensagensErro.Values)
			{
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemErro, TiposMensagem.Advertencia);
			}
			foreach (string mensagemInformativa in mensagensInformativas.Values)
			{
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemInformativa, TiposMensagem.Sucesso);
			}
		}

		/// <summary>
		/// NHibernate criteria query for this sale's records whose numeric situation equals
		/// Concluida. Records that are Iniciada, Falha or Estornada are not returned.
		/// </summary>
		private static List<PontuacaoProgramaFidelidade> recuperarPontuacoesVinculadas(
			Venda venda)
		{
			return Sistema.Sessao
				.CreateCriteria<PontuacaoProgramaFidelidade>()
				.Add(NHibernate.Criterion.Restrictions.Eq("this.Venda", venda))
				.Add(NHibernate.Criterion.Restrictions.Eq("this.SituacaoNumerico", (short)SituacoesPontuacaoProgramaFidelidade.Concluida))
				.List<PontuacaoProgramaFidelidade>()
				.ToList();
		}

		/// <summary>
		/// Returns null when no program is active or the sale holds no records; otherwise it
		/// returns a list that may be empty. Every record in the dictionary is offered whatever its
		/// situation, and the program decides the text.
		/// </summary>
		internal static List<string> ObterTextoImpressaoCupom(Venda venda)
		{
			if (Util.IsNullOrEmpty(listaProgramasFidelidadeAtivos))
			{
				return null;
			}

			if (venda.ControlePontuacaoProgramasFidelidade == null ||
				Util.IsNullOrEmpty(venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade))
			{
				return null;
			}

			List<string> textos = new List<string>();

			foreach (KeyValuePair<ProgramasFidelidade, PontuacaoProgramaFidelidade> dadosPontuacao in venda.ControlePontuacaoProgramasFidelidade.DadosPontuacaoProgramasFidelidade)
			{
				List<string> retornoPrograma = obterTextoImpressaoCupom(dadosPontuacao.Value);
				if (!Util.IsNullOrEmpty(retornoPrograma))
				{
					textos.AddRange(retornoPrograma);
				}
			}
			return textos;
		}

		/// <summary>
		/// A record whose program is not active yields null and adds no text.
		/// </summary>
		private static List<string> obterTextoImpressaoCupom(PontuacaoProgramaFidelidade pontuacao)
		{
			if (listaProgramasFidelidadeAtivos == null)
			{
				return null;
			}
			IProgramaFidelidade programaFidelidade = listaProgramasFidelidadeAtivos.FirstOrDefault(p => p.ObterTipoProgramaFidelidade() == pontuacao.ProgramaFidelidade);
            if (programaFidelidade == null)
			{
				return null;
			}

			return programaFidelidade.ObterTextoImpressaoCupomFiscal(pontuacao);
		}

		/// <summary>
		/// True only if that program type started in the latest initialization.
		/// </summary>
		public static bool VerificarInicializacaoPrograma(ProgramasFidelidade programaFidelidade)
		{
			if (listaProgramasFidelidadeAtivos == null)
			{
				return false;
			}
			return listaProgramasFidelidadeAtivos.Any(p => p.ObterTipoProgramaFidelidade() == programaFidelidade);
		}

		#endregion


		#region Pontuação em lote

		/// <summary>
		/// Sends each program's batch for the cash register in order and stops at the first
		/// failure, so later programs are not attempted. It returns that failure, or the last
		/// result; with no list it returns success.
		/// </summary>
		public static ResultadoMetodo EnviarPontuacaoEmLote(Caixa caixa)
		{
			ResultadoMetodo resultado = new ResultadoMetodo(true);
			if (listaProgramasFidelidadeAtivos == null)
			{
				return resultado;
			}

			foreach (IProgramaFidelidade programa in listaProgramasFidelidadeAtivos)
			{
				resultado = programa.EnviarPontuacaoEmLote(caixa);
				if (!resultado.Sucesso)
				{
					break;
				}
			}
			
			return resultado;
		}

		/// <summary>
		/// Same as the register version, for a period and PDV number: it stops at the first failed
		/// program.
		/// </summary>
		public static ResultadoMetodo EnviarPontuacaoEmLote(RetornoSelecaoPeriodo periodo, int numeroPDV)
		{
			ResultadoMetodo resultado = new ResultadoMetodo(true);
			if (listaProgramasFidelidadeAtivos == null)
			{
				return resultado;
			}

			foreach (IProgramaFidelidade programa in listaProgramasFidelidadeAtivos)
			{
				resultado = programa.EnviarPontuacaoEmLote(periodo, numeroPDV);
				if (!resultado.Sucesso)
				{
					break;
				}
			}
			return resultado;
		}

		/// <summary>
		/// Sends the batch for one program only. It returns success without sending when the list
		/// is null or that program is not active.
		/// </summary>
		public static ResultadoMetodo EnviarPontuacaoPeriodo(RetornoSelecaoPeriodo periodo, int numeroPDV, ProgramasFidelidade programaFidelidade)
		{
			ResultadoMetodo resultado = new ResultadoMetodo(true);
			if (listaProgramasFidelidadeAtivos == null)
			{
				return resultado;
			}

			IProgramaFidelidade programa = listaProgramasFidelidadeAtivos.FirstOrDefault(p => p.ObterTipoProgramaFidelidade() == programaFidelidade);
			if (programa == null)
			{
				return resultado;
			}
			
			resultado = programa.EnviarPontuacaoEmLote(periodo, numeroPDV);
			return resultado;
		}
		#endregion
	}
}
