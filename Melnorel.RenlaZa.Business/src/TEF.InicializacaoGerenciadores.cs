/*
 * Brings up every configured card-payment manager at startup, records which ones are ready in
 * CacheDados and static flags, and checks whether a payment may use a given dial-up manager.
 * InicializarGerenciadoresTEFUtilizados first clears all cached state, then exits early unless the
 * feature profile is on and a printer is present (or development mode is on). It then walks the
 * configured managers, resolving aliases to their real manager, and sends each one to a branch by
 * communication type. Each branch initializes its integration once, caches the manager on success
 * and recovers pending transactions. The validation method and the existence check read the
 * dial-up list that this loop fills.
 */
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using System.Linq;
using System.IO;

namespace Melnorel.RenlaZa.Business
{
	public partial class TEF
	{
		/// <summary>
		/// Método responsável por inicializar todos os GerenciadoresTEF utilizados.
		/// </summary>
		public static void InicializarGerenciadoresTEFUtilizados()
		{
			// Everything is reset before the early returns below, so a disabled feature or a
			// missing printer leaves every manager unset, and a repeated call starts from a clean
			// state.
			gerenciadoresTEFDiscadoInicializados = new List<GerenciadorTEFDiscado>();

			CacheDados.GerenciadorTEFCliSiTef = null;
			CacheDados.GerenciadorTEF_DTEF = null;
			CacheDados.GerenciadorTEF_Auttar = null;
			CacheDados.GerenciadorTEF_QRBeltaro = null;
			CacheDados.GerenciadorTEF_Veloe = null;
			CacheDados.GerenciadorTEFSeicon = null;
			utilizaTicketCarSiTef = false;
			utilizaValeCardSiTef = false;
			Sistema.UtilizaTEFSeicon = false;
			CacheDados.GerenciadoresTEFUsadosComoFormaPagamento = new List<GerenciadorTEF>();

			// The comparison is exact and case-sensitive, so only a lowercase "s" with no padding
			// enables any manager.
			if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UtilizarTEFHeHs) != "s")
				return;

			if (!Sistema.ModoDesenvolvimento && !Sistema.ExisteImpressoraConectada)
				return;

			//Método assegura que os nomes dos gerenciadores configurados estará preenchido com os valores do banco de dados
			CacheDados.CarregarNomesConfiguradosGerenciadoresTEF();

			List<GerenciadorTEF> _gerenciadoresUtilizados = recuperarGerenciadoresTEFUtilizados();
			verificarUtilizacaoCartoesEspeciais(_gerenciadoresUtilizados, out utilizaTicketCarSiTef, out utilizaValeCardSiTef);

			// Shared across the whole loop: the DTEF integration is initialized by the first DTEF
			// entry and reused by later ones; after a failure, each later DTEF entry retries it.
			ResultadoMetodo resultadoInicializacaoDTEF = new ResultadoMetodo(false);

			foreach (GerenciadorTEF gerenciadorTEF in _gerenciadoresUtilizados)
			{
				#region[PDV]

				//Verifica se este gerenciador é apenas emulação de remapeamento da empresa tem seu gerenciador principal.
				// Neste caso, a inicialização deste gerenciador será efetuada no gerenciador principal.
				GerenciadorTEF gerenciadorTEFReal = gerenciadorTEF;
				// An entry whose IdGerenciadorUtilizado points to another Id is an alias. It is
				// resolved first from the loaded list, then from the database, and the entry is
				// skipped if neither finds it. A value of 0, or the entry's own Id, means the
				// entry is its own real manager.
				if (gerenciadorTEF.IdGerenciadorUtilizado > 0 && gerenciadorTEF.IdGerenciadorUtilizado != gerenciadorTEF.Id)
				{
					gerenciadorTEFReal = _gerenciadoresUtilizados.FirstOrDefault(g => g.Id == gerenciadorTEF.IdGerenciadorUtilizado);
					if (gerenciadorTEFReal == null)
						gerenciadorTEFReal = DAO.RecuperarUnico<GerenciadorTEF>(gerenciadorTEF.IdGerenciadorUtilizado);

					if (gerenciadorTEFReal == null) //Gerenciador emulado está inválido
						continue;
				}

                // The CliSiTef, dial-up and Auttar branches are chosen by the resolved manager's
                // type; the Seicon, DTEF, QrBeltaro and Checkout branches by the entry's own type.
                if (gerenciadorTEFReal.TipoComunicacaoTEF == TiposComunicacaoTEF.CliSiTef)
                {
                    // Only one CliSiTef manager is ever initialized; the cache stays null after a
                    // failure, so a later CliSiTef entry will retry.
                    if (CacheDados.GerenciadorTEFCliSiTef != null)
                        continue;

                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Inicializando gerenciador " + gerenciadorTEFReal.NomeTela);

                    var resultadoMetodoInicializarCliSiTef = inicializarCliSiTef();
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                    if (resultadoMetodoInicializarCliSiTef.Sucesso)
                        CacheDados.GerenciadorTEFCliSiTef = gerenciadorTEFReal;
                    else
                        if (!resultadoMetodoInicializarCliSiTef.Mensagem.IsNullOrTrimEmpty())
							CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(resultadoMetodoInicializarCliSiTef.Mensagem, TiposMensagem.Erro);
                }
                else if (gerenciadorTEFReal.TipoComunicacaoTEF == TiposComunicacaoTEF.RedeDiscado)
                {
                    // Dial-up managers sharing an executable (compared trimmed and
                    // case-insensitively) are initialized once; the list only receives activated
                    // managers, so a failed one is retried by the next entry with the same
                    // executable.
                    if (gerenciadoresTEFDiscadoInicializados.Any(g => g.Executavel.Trim().ToLower() == gerenciadorTEFReal.Executavel.Trim().ToLower()))
                        continue;


                    //Preenche os dados do gerenciador TEF
                    GerenciadorTEFDiscado gerenciador = new GerenciadorTEFDiscado();
                    gerenciador.CodigoInterno = gerenciadorTEFReal.Id;
                    gerenciador.Nome = gerenciadorTEFReal.NomeTela;

                    // Falls back to the description when the screen name is blank, so messages
                    // always have a name to show.
                    if (gerenciador.Nome.IsNullOrTrimEmpty())
                        gerenciador.Nome = gerenciadorTEFReal.Descricao;

                    gerenciador.PastaRequisicao = gerenciadorTEFReal.PastaRequisicao;
                    gerenciador.PastaResposta = gerenciadorTEFReal.PastaResposta;
                    gerenciador.Executavel = gerenciadorTEFReal.Executavel;

					// Each manager gets its own folders under the executable folder, keyed by Id;
					// for Id 3 this gives TEF\Confirmadas\GerenciadorTEF3, and likewise for Backup
					// and PendentesAnteriores.
					gerenciador.PastaTransacoesConfirmadas = Path.Combine(Util.PastaExecutavel, "TEF", "Confirmadas", "GerenciadorTEF" + gerenciadorTEFReal.Id);
					gerenciador.PastaBackupTransacaoPendente = Path.Combine(Util.PastaExecutavel, "TEF", "Backup", "GerenciadorTEF" + gerenciadorTEFReal.Id);
					gerenciador.PastaTransacoesPendentesAnteriores = Path.Combine(Util.PastaExecutavel, "TEF", "PendentesAnteriores", "GerenciadorTEF" + gerenciadorTEFReal.Id);

                    if (VerificarAtivacaoGerenciador(gerenciador, true))
                    {
                        // The control file marks an operation that did not finish cleanly. While
                        // it exists, pending-transaction handling runs instead of the plain undo.
                        if (!Sistema.TratamentoOriginalPendenciaTEFDiscado && File.Exists(Path.Combine(Util.PastaExecutavel, NomeArquivoControlePendenciaTEFDiscado)))
                        {
                            Util.GerarLog(TiposLog.TEF, "Iniciando tratamento de pendência TEF após problema durante a finalização da operação");
                            TEFDiscado.Funcoes.TratarPendencia(gerenciador, true, false);
                            // A failed delete is ignored, which leaves the control file in place,
                            // so the same pending handling runs again on the next startup.
                            try
                            {
                                File.Delete(Path.Combine(Util.PastaExecutavel, NomeArquivoControlePendenciaTEFDiscado));
                            }
                            catch { }
                        }
                        else
                            DesfazerTransacoesTEFDiscado(gerenciador, false);

                        // VerificarExistenciaGerenciadorTEFDiscadoInicializado reports on this
                        // list.
                        gerenciadoresTEFDiscadoInicializados.Add(gerenciador);
                    }
                }
                else if (gerenciadorTEF.TipoComunicacaoTEF == TiposComunicacaoTEF.Seicon)
                {
                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Inicializando gerenciador " + (gerenciadorTEFReal.NomeTela ?? "Seicon"));
                    // InicializarTEFSeicon returns nothing, so Seicon is marked in use and cached
                    // whatever happens inside it.
                    InicializarTEFSeicon();
                    Sistema.UtilizaTEFSeicon = true;
					CacheDados.GerenciadorTEFSeicon = gerenciadorTEFReal;
                    CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                }
                else if (gerenciadorTEF.TipoComunicacaoTEF == TiposComunicacaoTEF.DTEF)
                {
                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Inicializando gerenciador " + gerenciadorTEFReal.NomeTela);
                    if (!resultadoInicializacaoDTEF.Sucesso)
                        resultadoInicializacaoDTEF = InicializarDTEF();

                    if (resultadoInicializacaoDTEF.Sucesso)
                    {
						// The toll-tag entry is recognised by a fixed Id, and it also needs the
						// shared DTEF initialization to have succeeded.
						if (gerenciadorTEF.Id == Veloe.IdGerenciadorTefIntegracaoVeloe)
						{
							ResultadoMetodo resultadoMetodoInicializacaoVeloe = Veloe.Inicializar();
							if (!resultadoMetodoInicializacaoVeloe.Sucesso)
							{
								Util.GerarLog(TiposLog.TEFDedicado, "Falha na inicialização da Veloe: " + resultadoMetodoInicializacaoVeloe.Mensagem);
								if (!resultadoMetodoInicializacaoVeloe.Mensagem.IsNullOrTrimEmpty())
									CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível iniciar a integração com a Veloe.\r\n\r\n" + resultadoMetodoInicializacaoVeloe.Mensagem, TiposMensagem.Erro, "Veloe");
							}
							else
							{ 
								// The link is written only once and persisted, so on later
								// startups this entry is treated as an alias by the check above.
								// It is written only when CacheDados.GerenciadorTEF_DTEF was set by
								// an earlier DTEF entry in this same loop.
								if (gerenciadorTEF.IdGerenciadorUtilizado == 0 && CacheDados.GerenciadorTEF_DTEF != null)
								{
									gerenciadorTEF.IdGerenciadorUtilizado = CacheDados.GerenciadorTEF_DTEF.Id;
									DAO.Salvar(gerenciadorTEF);
								}

								CacheDados.GerenciadorTEF_Veloe = gerenciadorTEF;
								// Only the toll-tag and QR managers are added to the list of
								// managers offered as payment methods.
								CacheDados.GerenciadoresTEFUsadosComoFormaPagamento.Add(gerenciadorTEF);
							}
						}
						else
						{
							CacheDados.GerenciadorTEF_DTEF = gerenciadorTEF;
						}

						// Runs after every successful DTEF entry, so with both a DTEF and a
						// toll-tag entry it runs twice.
						tratarPendenciasDTEFAposQuedaSistema();

                        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    }
                    else
                    {
                        Util.GerarLog(TiposLog.TEFDedicado, "Falha na inicialização do D-TEF: " + resultadoInicializacaoDTEF.Mensagem);
                        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível inicializar o D-TEF.\r\n\r\n" + resultadoInicializacaoDTEF.Mensagem, TiposMensagem.Erro, "D-TEF");
                    }
                }
                else if (gerenciadorTEFReal.TipoComunicacaoTEF == TiposComunicacaoTEF.TEFAuttar)
                {
                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Inicializando gerenciador " + gerenciadorTEFReal.NomeTela);

                    ResultadoMetodo result = inicializarAuttar();

                    if (result.Sucesso)
                    {
                        // The entry itself is cached here, not the resolved manager used for the
                        // type check and the name.
                        CacheDados.GerenciadorTEF_Auttar = gerenciadorTEF;
						tratarPendenciasAuttarAposQuedaSistema();
                        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    }
                    else
                    {
                        Util.GerarLog(TiposLog.TEFAuttar, "Falha na inicialização do TEF Auttar: " + result.Mensagem);
                        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível inicializar o TEF Auttar.\r\n\r\n" + result.Mensagem, TiposMensagem.Erro, "Auttar");
                    }
                }
                else if (gerenciadorTEF.TipoComunicacaoTEF == TiposComunicacaoTEF.QRBeltaro)
                {
                    CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Inicializando gerenciador " + gerenciadorTEFReal.NomeTela);

                    ResultadoMetodo resultadoMetodo = QrBeltaro.Inicializar();
                    if (resultadoMetodo.Sucesso)
                    {
                        CacheDados.GerenciadorTEF_QRBeltaro = gerenciadorTEF;
                        CacheDados.GerenciadoresTEFUsadosComoFormaPagamento.Add(gerenciadorTEF);

						QrBeltaro.TratarPendenciasQRBeltaroAposQuedaSistema();

                        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                    }
                    else
                    {
                        Util.GerarLog(TiposLog.TEFDedicado, "Falha na inicialização do QR Beltaro: " + resultadoMetodo.Mensagem);
                        CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível inicializar o QR Beltaro.\r\n\r\n" + resultadoMetodo.Mensagem, TiposMensagem.Erro, "QR Beltaro");
                    }
                }
                else if (gerenciadorTEF.TipoComunicacaoTEF == TiposComunicacaoTEF.Checkout)
                {
                }

                #endregion[PDV]
            }

			// Runs whether or not any manager was initialized, but not after either of the early
			// returns above.
			verificarMigracaoRelacaoCartoesTXT();
		}

		/// <summary>
		/// Failure is returned without a message for PostoGaragem or a missing printer, so the
		/// caller logs and shows an error with no detail.
		/// </summary>
		private static ResultadoMetodo InicializarDTEF()
		{
			if (Sistema.Registro.PostoGaragem)
                return new ResultadoMetodo(false);

            if (!Sistema.ModoDesenvolvimento && !Sistema.ExisteImpressoraConectada)
                return new ResultadoMetodo(false);

            string chaveControle = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.ChaveControleCargaDTEF) ?? "";
			// One-time migration guarded by a stored key: the per-terminal hardware flag is copied
			// from the generic profile and the key is set to "1", so it never runs again.
			if (chaveControle.Trim() != "1")
			{
				if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UtilizaHwHs).Trim().ToUpper() == "S")
					Perfil.AtualizarValorPerfil(PerfisLogicos.UtilizaPagamentosEletronicosViaHwHs, (int)Sistema.NumeroTerminal, "S");

                Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.ChaveControleCargaDTEF, "1", true);
				// Reloads profiles so the value written above is seen by code that reads profiles
				// from memory.
				Perfil.RecarregarConteudoPerfisMemoria();
			}

			return TEFDedicado.DTEF.Inicializar(Sistema.NumeroTerminal);
		}

		private static void verificarUtilizacaoCartoesEspeciais(List<GerenciadorTEF> gerenciadoresUtilizados, out bool utilizaTicketCarSiTef, out bool utilizaValeCardSiTef)
		{
			utilizaTicketCarSiTef = false;
			utilizaValeCardSiTef = false;

			if (gerenciadoresUtilizados.IsNullOrEmpty())
				return;

			// The flags depend only on whether the configured managers include Id 11 or Id 12, not
			// on whether those managers later initialize.
			utilizaTicketCarSiTef = gerenciadoresUtilizados.Any(g => g.Id == 11);
			utilizaValeCardSiTef = gerenciadoresUtilizados.Any(g => g.Id == 12);
		}

		#region[PDV]

		internal static bool VerificarExistenciaGerenciadorTEFDiscadoInicializado()
		{
			// False before the first initialization as well as when no dial-up manager activated.
			return !gerenciadoresTEFDiscadoInicializados.IsNullOrEmpty();
		}

		/// <summary>
		/// Card managers the operator can pay through: those with active cards whose manager (or the real manager it
		/// stands for) was initialized, except the ones used as payment methods of their own (QR Beltaro, Veloe). A
		/// dial-up one gets its GerenciadorTEFDiscadoCorrespondente. With one, it is used; with several, the operator
		/// picks; with none or no pick, null. validarIdCartaoPeixeVivo (PAA PeixeVivo) is accepted and does not
		/// change the choice here.
		/// </summary>
		public static GerenciadorTEF SelecionarGerenciadorTEF(bool validarIdCartaoPeixeVivo = false)
		{
			List<int> idsInicializados = new List<GerenciadorTEF>() { CacheDados.GerenciadorTEFCliSiTef, CacheDados.GerenciadorTEFSeicon, CacheDados.GerenciadorTEF_DTEF, CacheDados.GerenciadorTEF_Auttar }
				.Where(g => g != null).Select(g => g.Id).ToList();
			List<GerenciadorTEF> gerenciadores = new List<GerenciadorTEF>();
			foreach (GerenciadorTEF gerenciador in recuperarGerenciadoresTEFUtilizados())
			{
				if (CacheDados.GerenciadoresTEFUsadosComoFormaPagamento != null && CacheDados.GerenciadoresTEFUsadosComoFormaPagamento.Any(g => g.Id == gerenciador.Id))
					continue;
				int idReal = gerenciador.IdGerenciadorUtilizado > 0 ? gerenciador.IdGerenciadorUtilizado : gerenciador.Id;
				gerenciador.GerenciadorTEFDiscadoCorrespondente = obterGerenciadorPorId(idReal);
				if (gerenciador.GerenciadorTEFDiscadoCorrespondente != null || idsInicializados.Contains(gerenciador.Id) || idsInicializados.Contains(idReal))
					gerenciadores.Add(gerenciador);
			}

			if (gerenciadores.Count == 0)
			{
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum gerenciador TEF foi inicializado.", TiposMensagem.Informacao, "TEF");
				return null;
			}
			if (gerenciadores.Count == 1)
				return gerenciadores[0];

			List<ItemListaOpcoes> opcoes = gerenciadores.Select(g => new ItemListaOpcoes(g.Id, g.NomeTela, false)).ToList();
			RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("TEF", opcoes, false, false, "Selecione o gerenciador TEF");
			if (retorno.Resultado != TiposRetornoComunicacaoUsuario.Confirmado || !(retorno.Conteudo is ItemListaOpcoes))
				return null;
			return gerenciadores.First(g => g.Id == (retorno.Conteudo as ItemListaOpcoes).Id);
		}

		/// <summary>
		/// Dial-up manager for a cheque consultation: the only one initialized, or the one the operator picks among
		/// several; null when none is initialized or none is picked.
		/// </summary>
		public static GerenciadorTEFDiscado DefinirGerenciadorTEFDiscadoUtilizado()
		{
			if (gerenciadoresTEFDiscadoInicializados.IsNullOrEmpty())
			{
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Nenhum gerenciador TEF discado foi inicializado.", TiposMensagem.Informacao, "TEF");
				return null;
			}
			if (gerenciadoresTEFDiscadoInicializados.Count == 1)
				return gerenciadoresTEFDiscadoInicializados[0];

			List<ItemListaOpcoes> opcoes = gerenciadoresTEFDiscadoInicializados.Select(g => new ItemListaOpcoes(g.CodigoInterno, g.Nome, false)).ToList();
			RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("TEF", opcoes, false, false, "Selecione o gerenciador TEF");
			if (retorno.Resultado != TiposRetornoComunicacaoUsuario.Confirmado || !(retorno.Conteudo is ItemListaOpcoes))
				return null;
			return obterGerenciadorPorId((retorno.Conteudo as ItemListaOpcoes).Id);
		}

		/// <summary>
		/// Only the Repetidor manager has rules; any other manager always passes. During a started
		/// sale, exactly one valid item is allowed and the payment must cover the whole balance.
		/// With SaldoAPagar 50, paying 30 is rejected and paying 50 or 60 passes. Without a started
		/// sale, the payment is accepted only for a receita with a positive value.
		/// </summary>
		internal static bool VerificarPossibilidadeUtilizacaoGerenciador(GerenciadorTEFDiscado gerenciador, double valorPgto, Data.Venda venda, Receita receita, out string mensagemInconsistenciaGerenciadorTEF)
		{
			mensagemInconsistenciaGerenciadorTEF = string.Empty;

			if (gerenciador.CodigoInterno == (int)TEFDiscado.CodigoGerenciadorCliTEF.Repetidor)
			{
				if (venda != null && venda.Iniciada)
				{
					List<ItemVenda> itensValidos = new List<ItemVenda>();
					if (!venda.Itens.IsNullOrEmpty())
					{
						// Items in any state other than Valido (for example cancelled ones) do not
						// count toward the one-item rule.
						foreach (ItemVenda item in venda.Itens)
							if (item.Situacao == SituacoesItemVenda.Valido)
								itensValidos.Add(item);
					}

					if (itensValidos.IsNullOrEmpty())
					{
						mensagemInconsistenciaGerenciadorTEF = "A venda não possui itens válidos";
						return false;
					}

					if (itensValidos.Count > 1)
					{
						mensagemInconsistenciaGerenciadorTEF = "Para pagamento com " + gerenciador.Nome + ", a venda deve ter apenas um item";
						return false;
					}

					if (venda.SaldoAPagar > valorPgto)
					{
						mensagemInconsistenciaGerenciadorTEF = "O pagamento com " + gerenciador.Nome + " deve ser feito no valor total da venda";
						return false;
					}

					ItemVenda itemUnico = itensValidos.ElementAt(0);
					// Products and services pass with no further check; only fuel needs extra
					// configuration.
					if (itemUnico.Produto != null && itemUnico.Produto.Id > 0)
                    {
                    }
                    else if (itemUnico.Combustivel != null && itemUnico.Combustivel.Id > 0)
					{
						if (!(itemUnico.Combustivel.CodigoTicketTefDiscado > 0))
						{
							// When the code is missing in memory it is re-read from the database
							// and copied onto the item's fuel, so later checks on this item do not
							// hit the database again.
							Data.Combustivel combustivel = DAO.RecuperarUnico<Data.Combustivel>(itemUnico.Combustivel.Id);
							itemUnico.Combustivel.CodigoTicketTefDiscado = combustivel.CodigoTicketTefDiscado;

							if (!(itemUnico.Combustivel.CodigoTicketTefDiscado > 0))
							{
								mensagemInconsistenciaGerenciadorTEF = "Esse combustível não possui o 'Código Ticket Car' configurado";
								return false;
							}

						}
					}
					else if (itemUnico.Servico != null && itemUnico.Servico.Id > 0)
					{
					}
					else
					{
						mensagemInconsistenciaGerenciadorTEF = "Tipo de item de venda desconhecido";
						return false;
					}
				}
				else if (!(receita != null && receita.Valor > 0.0))
				{
					mensagemInconsistenciaGerenciadorTEF = "O pagamento com " + gerenciador.Nome + " é permitido apenas para vendas";
					return false;
				}
			}

			return true;
		}


		#endregion[PDV]

		#region[Gestao]


		/// <summary>
		/// Replaces the cached list with every manager in the database, whether or not it is in
		/// use.
		/// </summary>
		public static void CarregarGerenciadoresTEF()
		{
			List<Melnorel.RenlaZa.Data.GerenciadorTEF> lstGerenciadores = DAO.RecuperarLista<Melnorel.RenlaZa.Data.GerenciadorTEF>();
			CacheDados.GerenciadoresTEF = lstGerenciadores;
		}

		#endregion[Gestao]
	}
}
