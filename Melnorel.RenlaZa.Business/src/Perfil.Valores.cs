/*
 * Builds NHibernate criteria that project setting definitions, their stored values and up to three
 * ancestor groups into flat aliased columns, and reads and writes stored values.
 * AtualizarValorPerfil is the write path: it looks up an existing ValorPerfil, creates one bound
 * to a PDA, a PDV or no terminal if none is found, saves it, and then pushes the new value into
 * LeituraPerfis' in-memory copy. VerificarConflitoConteudoPerfis and AtualizarEntidadesPerfis both
 * take the same PerfilValidacao list and report problems or confirmation prompts back to the
 * caller. All methods share the session in Sistema.Sessao, and the flags in CacheDados decide
 * between PDA and PDV and which save call is used.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
	public partial class Perfil
	{
		/// <summary>
		/// Compares the highest existing ValorPerfil id with the current value of the Firebird
		/// generator GEN_PERFIL_VALOR_ID and restarts the generator at that id when it lags behind.
		/// For example, with maiorId 120 and a generator at 95 it issues RESTART WITH 120; with a
		/// generator at 130 nothing changes. The generator is only ever moved forward, never
		/// lowered.
		/// </summary>
		private static void acertarGeneratorValorPerfil()
		{
			int maiorId = DAO.ObterMaiorIdExistenteTabela<ValorPerfil>();

			// GEN_ID with an increment of 0 reads the generator without advancing it. A null
			// result is read as 0, so a missing value always counts as lagging when any row
			// exists.
			long idAtualGenerator = Sistema.Sessao.CreateSQLQuery("SELECT GEN_ID(GEN_PERFIL_VALOR_ID,0) FROM RDB$DATABASE").UniqueResult<long?>().GetValueOrDefault();

			if (idAtualGenerator < maiorId)
				DAO.ExecutarSQL(String.Format("ALTER SEQUENCE GEN_PERFIL_VALOR_ID RESTART WITH {0}", maiorId));
		}

		#region Criteria

		/// <summary>
		/// Projects the scalar columns of every PerfilLogico together with its group and at most
		/// three ancestor groups. Every join is a left outer join, so a setting with no group or
		/// with a shallow hierarchy still returns a row, with nulls in the missing levels.
		/// Ancestors deeper than GrupoPerfilPai3 are never loaded.
		/// </summary>
		private static ICriteria obterCriteriaPesquisaPerfilLogico()
		{
			List<IProjection> projecoes = new List<IProjection>();
			projecoes.Add(Extensions.SetAlias("this.Id"));
			projecoes.Add(Extensions.SetAlias("this.DescricaoResumida"));
			projecoes.Add(Extensions.SetAlias("this.Descricao"));
			projecoes.Add(Extensions.SetAlias("this.ExplicacaoFinalidade"));
			projecoes.Add(Extensions.SetAlias("this.TipoDado"));
			projecoes.Add(Extensions.SetAlias("this.OrdemDentroGrupo"));
			projecoes.Add(Extensions.SetAlias("this.ValorPadrao"));
			projecoes.Add(Extensions.SetAlias("this.DadosAdicionais"));
			projecoes.Add(Extensions.SetAlias("this.ValorMinimo"));
			projecoes.Add(Extensions.SetAlias("this.ValorMaximo"));
			projecoes.Add(Extensions.SetAlias("this.LimiteCaracteres"));
			projecoes.Add(Extensions.SetAlias("this.Condicional"));
			projecoes.Add(Extensions.SetAlias("this.CondicionalApenasGeral"));
			projecoes.Add(Extensions.SetAlias("this.Ativo"));
			projecoes.Add(Extensions.SetAlias("this.TipoConteudoPerfilNumerico"));
			projecoes.Add(Extensions.SetAlias("this.NumeroLinhas"));
			projecoes.Add(Extensions.SetAlias("this.VisibilidadePorTipoTerminalNumerico"));
			projecoes.Add(Extensions.SetAlias("this.TipoArquivoImagemNumerico"));


			// Aliases must be created on this criteria before their columns can be referenced. The
			// projection list is only applied at the end, after every alias exists.
			ICriteria criteria = Sistema.Sessao.CreateCriteria<PerfilLogico>();
			criteria.CreateAlias("this.GrupoPerfil", "GrupoPerfil", JoinType.LeftOuterJoin);
			projecoes.Add(Extensions.SetAlias("GrupoPerfil.Id"));
			projecoes.Add(Extensions.SetAlias("GrupoPerfil.Descricao"));
			projecoes.Add(Extensions.SetAlias("GrupoPerfil.Ordem"));
			projecoes.Add(Extensions.SetAlias("GrupoPerfil.Hint"));

			criteria.CreateAlias("this.GrupoPerfil.GrupoPerfilPai", "GrupoPerfilPai1", JoinType.LeftOuterJoin);
			// Each ancestor level is read through its own join alias (GrupoPerfilPai1 to
			// GrupoPerfilPai3) and is given the full dotted path from the root entity as the
			// second argument. This keeps its columns apart from those of the first-level
			// GrupoPerfil.
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai1.Id", "GrupoPerfil.GrupoPerfilPai.Id"));
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai1.Descricao", "GrupoPerfil.GrupoPerfilPai.Descricao"));
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai1.Ordem", "GrupoPerfil.GrupoPerfilPai.Ordem"));
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai1.Hint", "GrupoPerfil.GrupoPerfilPai.Hint"));

			criteria.CreateAlias("this.GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai", "GrupoPerfilPai2", JoinType.LeftOuterJoin);
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai2.Id", "GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.Id"));
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai2.Descricao", "GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.Descricao"));
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai2.Ordem", "GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.Ordem"));
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai2.Hint", "GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.Hint"));

			criteria.CreateAlias("this.GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.GrupoPerfilPai", "GrupoPerfilPai3", JoinType.LeftOuterJoin);
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai3.Id", "GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.GrupoPerfilPai.Id"));
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai3.Descricao", "GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.GrupoPerfilPai.Descricao"));
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai3.Ordem", "GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.GrupoPerfilPai.Ordem"));
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai3.Hint", "GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.GrupoPerfilPai.Hint"));

			// Replaces any default projection with the full list gathered above, so the query
			// returns rows of projected columns rather than entities.
			criteria.SetProjection(projecoes.ToArray());


			return criteria;
		}

		/// <summary>
		/// Uses the same base columns as obterCriteriaPesquisaPerfilLogico plus SomenteLeitura, but
		/// roots the query at the entity chosen by tipoPerfil and left-joins its Valores. A setting
		/// with no stored value yields one row with null value columns. A setting with several
		/// values yields one row per value.
		/// </summary>
		private static ICriteria obterCriteriaPesquisaPerfilComValores(TipoPerfil tipoPerfil)
		{
			List<IProjection> projecoes = new List<IProjection>();
			projecoes.Add(Extensions.SetAlias("this.Id"));
			projecoes.Add(Extensions.SetAlias("this.DescricaoResumida"));
			projecoes.Add(Extensions.SetAlias("this.Descricao"));
			projecoes.Add(Extensions.SetAlias("this.ExplicacaoFinalidade"));
			projecoes.Add(Extensions.SetAlias("this.TipoDado"));
			projecoes.Add(Extensions.SetAlias("this.OrdemDentroGrupo"));
			projecoes.Add(Extensions.SetAlias("this.ValorPadrao"));
			projecoes.Add(Extensions.SetAlias("this.DadosAdicionais"));
			projecoes.Add(Extensions.SetAlias("this.ValorMinimo"));
			projecoes.Add(Extensions.SetAlias("this.ValorMaximo"));
			projecoes.Add(Extensions.SetAlias("this.LimiteCaracteres"));
			projecoes.Add(Extensions.SetAlias("this.Condicional"));
			projecoes.Add(Extensions.SetAlias("this.CondicionalApenasGeral"));
			projecoes.Add(Extensions.SetAlias("this.Ativo"));
			projecoes.Add(Extensions.SetAlias("this.TipoConteudoPerfilNumerico"));
			projecoes.Add(Extensions.SetAlias("this.NumeroLinhas"));
			projecoes.Add(Extensions.SetAlias("this.VisibilidadePorTipoTerminalNumerico"));
			projecoes.Add(Extensions.SetAlias("this.SomenteLeitura"));
			projecoes.Add(Extensions.SetAlias("this.TipoArquivoImagemNumerico"));

			// Only Generico, Combustivel and Bico are handled. Callers must pass one of them,
			// because criteria is dereferenced right after the switch.
			ICriteria criteria = null;

			switch (tipoPerfil)
			{
				case TipoPerfil.Generico:
					criteria = Sistema.Sessao.CreateCriteria<PerfilGenerico>();
					break;
				case TipoPerfil.Combustivel:
					criteria = Sistema.Sessao.CreateCriteria<PerfilCombustivel>();
					break;
				case TipoPerfil.Bico:
					criteria = Sistema.Sessao.CreateCriteria<PerfilBico>();
					break;
			}

			// The left outer join keeps settings that have no stored values. Valores.Id and
			// Valores.Valor are then null for that row.
			criteria.CreateAlias("this.Valores", "Valores", JoinType.LeftOuterJoin);
			projecoes.Add(Extensions.SetAlias("Valores.Id"));
			projecoes.Add(Extensions.SetAlias("Valores.Valor"));

			// Adds the columns that tell what each value is attached to. A Combustivel value gets
			// its Combustivel id. A Bico value gets its Bico and that Bico's Cobertura, which need
			// two extra joins. A Generico value gets both its PDV and PDA ids.
			switch (tipoPerfil)
			{
				case TipoPerfil.Combustivel:
					projecoes.Add(Extensions.SetAlias("Valores.Combustivel.Id"));
					break;
				case TipoPerfil.Bico:
					criteria.CreateAlias("Valores.Bico", "Bico", JoinType.LeftOuterJoin);
					projecoes.Add(Extensions.SetAlias("Bico.Id", "Valores.Bico.Id"));

					criteria.CreateAlias("Valores.Bico.Cobertura", "Cobertura", JoinType.LeftOuterJoin);
					projecoes.Add(Extensions.SetAlias("Cobertura.Id", "Valores.Bico.Cobertura.Id"));
					break;
				case TipoPerfil.Generico:
					// A generic value written by AtualizarValorPerfil with no terminal has both of
					// these ids null.
					projecoes.Add(Extensions.SetAlias("Valores.PDV.Id"));
                    projecoes.Add(Extensions.SetAlias("Valores.PDA.Id"));
                    break;
			}


			criteria.CreateAlias("this.GrupoPerfil", "GrupoPerfil", JoinType.LeftOuterJoin);
			projecoes.Add(Extensions.SetAlias("GrupoPerfil.Id"));
			projecoes.Add(Extensions.SetAlias("GrupoPerfil.Descricao"));
			projecoes.Add(Extensions.SetAlias("GrupoPerfil.Ordem"));
			projecoes.Add(Extensions.SetAlias("GrupoPerfil.Hint"));

			criteria.CreateAlias("this.GrupoPerfil.GrupoPerfilPai", "GrupoPerfilPai1", JoinType.LeftOuterJoin);
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai1.Id", "GrupoPerfil.GrupoPerfilPai.Id"));
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai1.Descricao", "GrupoPerfil.GrupoPerfilPai.Descricao"));
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai1.Ordem", "GrupoPerfil.GrupoPerfilPai.Ordem"));
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai1.Hint", "GrupoPerfil.GrupoPerfilPai.Hint"));

			criteria.CreateAlias("this.GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai", "GrupoPerfilPai2", JoinType.LeftOuterJoin);
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai2.Id", "GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.Id"));
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai2.Descricao", "GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.Descricao"));
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai2.Ordem", "GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.Ordem"));
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai2.Hint", "GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.Hint"));

			criteria.CreateAlias("this.GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.GrupoPerfilPai", "GrupoPerfilPai3", JoinType.LeftOuterJoin);
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai3.Id", "GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.GrupoPerfilPai.Id"));
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai3.Descricao", "GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.GrupoPerfilPai.Descricao"));
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai3.Ordem", "GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.GrupoPerfilPai.Ordem"));
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai3.Hint", "GrupoPerfil.GrupoPerfilPai.GrupoPerfilPai.GrupoPerfilPai.Hint"));

			criteria.SetProjection(projecoes.ToArray());


			return criteria;
		}

		/// <summary>
		/// Projects groups with their terminal-type visibility and up to three ancestors through
		/// left outer joins. The paths start at GrupoPerfilPai because the root entity here is the
		/// group itself.
		/// </summary>
		private static ICriteria obterCriteriaPesquisaGrupoPerfil()
		{
			List<IProjection> projecoes = new List<IProjection>();
			projecoes.Add(Extensions.SetAlias("this.Id"));
			projecoes.Add(Extensions.SetAlias("this.Descricao"));
			projecoes.Add(Extensions.SetAlias("this.Ordem"));
			projecoes.Add(Extensions.SetAlias("this.Hint"));
			projecoes.Add(Extensions.SetAlias("this.VisibilidadePorTipoTerminalNumerico"));

			ICriteria criteria = Sistema.Sessao.CreateCriteria<GrupoPerfil>();
			criteria.CreateAlias("this.GrupoPerfilPai", "GrupoPerfilPai1", JoinType.LeftOuterJoin);
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai1.Id", "GrupoPerfilPai.Id"));
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai1.Descricao", "GrupoPerfilPai.Descricao"));
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai1.Ordem", "GrupoPerfilPai.Ordem"));
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai1.Hint", "GrupoPerfilPai.Hint"));

			criteria.CreateAlias("this.GrupoPerfilPai.GrupoPerfilPai", "GrupoPerfilPai2", JoinType.LeftOuterJoin);
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai2.Id", "GrupoPerfilPai.GrupoPerfilPai.Id"));
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai2.Descricao", "GrupoPerfilPai.GrupoPerfilPai.Descricao"));
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai2.Ordem", "GrupoPerfilPai.GrupoPerfilPai.Ordem"));
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai2.Hint", "GrupoPerfilPai.GrupoPerfilPai.Hint"));

			criteria.CreateAlias("this.GrupoPerfilPai.GrupoPerfilPai.GrupoPerfilPai", "GrupoPerfilPai3", JoinType.LeftOuterJoin);
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai3.Id", "GrupoPerfilPai.GrupoPerfilPai.GrupoPerfilPai.Id"));
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai3.Descricao", "GrupoPerfilPai.GrupoPerfilPai.GrupoPerfilPai.Descricao"));
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai3.Ordem", "GrupoPerfilPai.GrupoPerfilPai.GrupoPerfilPai.Ordem"));
			projecoes.Add(Extensions.SetAlias("GrupoPerfilPai3.Hint", "GrupoPerfilPai.GrupoPerfilPai.GrupoPerfilPai.Hint"));

			criteria.SetProjection(projecoes.ToArray());
			return criteria;
		}


		#endregion

		#region Conflito de perfis

		/// <summary>
		/// Only settings whose content type is PortaSerial are checked; every other type passes
		/// through unchanged. The first setting seen for a port becomes its owner. Every later
		/// setting that uses a port already owned is a conflict, and all such conflicts are
		/// gathered into a single InconsistenciaPerfil keyed by PortaSerialRepetida. The result is
		/// empty when nothing collides and never has more than one entry.
		/// </summary>
		public static List<InconsistenciaPerfil> VerificarConflitoConteudoPerfis(List<PerfilValidacao> perfis)
		{
			Dictionary<int, PerfilValidacao> perfisPortaSerialUtilizados = new Dictionary<int, PerfilValidacao>();
			Dictionary<MotivosInconsistenciaPerfis, InconsistenciaPerfil> perfisDuplicados = new Dictionary<MotivosInconsistenciaPerfis, InconsistenciaPerfil>();

			foreach (PerfilValidacao perfilAtual in perfis)
			{
				TiposConteudoPerfil tipoConteudoPerfil = perfilAtual.Perfil.TipoConteudoPerfil;

				switch (tipoConteudoPerfil)
				{
					case TiposConteudoPerfil.PortaSerial:
						// Normalises the typed value before converting it. For example, " com3 "
						// becomes " COM3 ", then "COM3" after trimming, then "3" after the
						// replace, and the conversion gives 3. A null value is treated as an empty
						// string.
						string portaInformada = (perfilAtual.ValorInformado ?? "").ToUpper().Trim().Replace("COM", string.Empty);
						int portaSerial = Util.ToInt32(portaInformada);

						// Values that convert to 0 or less are skipped through continue, which
						// moves on to the next setting in the foreach. They are never recorded as
						// port owners.
						if (portaSerial <= 0)
							continue;

						if (perfisPortaSerialUtilizados.ContainsKey(portaSerial))
						{
							// When the first conflict is found, the inconsistency is created with
							// the port's owner already listed, so the owner appears once. For
							// example, with A, B and C all on COM1, A is recorded as owner, B
							// creates the entry listing A and then adds B, and C only adds C.
							if (!perfisDuplicados.ContainsKey(MotivosInconsistenciaPerfis.PortaSerialRepetida))
							{
								InconsistenciaPerfil inconsistencia = new InconsistenciaPerfil();
								inconsistencia.Mensagem = "Os perfis abaixo foram configurados para utilizar a mesma porta serial.\r\nPor favor, altere as configurações para que não haja conflito no acesso às portas.\r\n\r\n";
								inconsistencia.PerfisConflitantes.Add(perfisPortaSerialUtilizados[portaSerial]);

								inconsistencia.Mensagem = adicionarDescricaoPerfilMensagem(inconsistencia.Mensagem, perfisPortaSerialUtilizados[portaSerial].Perfil);

								perfisDuplicados.Add(MotivosInconsistenciaPerfis.PortaSerialRepetida, inconsistencia);
							}

							perfisDuplicados[MotivosInconsistenciaPerfis.PortaSerialRepetida].PerfisConflitantes.Add(perfilAtual);

							// The message grows by one line per conflicting setting, in the same
							// order in which they are added to PerfisConflitantes.
							perfisDuplicados[MotivosInconsistenciaPerfis.PortaSerialRepetida].Mensagem = adicionarDescricaoPerfilMensagem(perfisDuplicados[MotivosInconsistenciaPerfis.PortaSerialRepetida].Mensagem, perfilAtual.Perfil);
						}
						else
							perfisPortaSerialUtilizados.Add(portaSerial, perfilAtual);
						break;
				}
			}

			return perfisDuplicados.Values.ToList();
		}

		#endregion

		#region Atualizacao Entidades
		/// <summary>
		/// Only the NumeroSerieNFCe setting is acted on, identified by casting Perfil.Id to
		/// PerfisLogicos. When salvar is false the series change is only simulated, and a
		/// confirmation text is returned in alertaAtualizacao. When salvar is true the change is
		/// passed on with salvar set and no alert is produced. alertaAtualizacao is always a new
		/// dictionary, and it is empty when nothing needs confirming.
		/// </summary>
		public static void AtualizarEntidadesPerfis(List<PerfilValidacao> perfis, out Dictionary<PerfisLogicos,string> alertaAtualizacao, bool salvar)
		{
			alertaAtualizacao = new Dictionary<PerfisLogicos, string>();
			foreach (PerfilValidacao perfilAtual in perfis)
			{
				PerfisLogicos perfilLogico = (PerfisLogicos)perfilAtual.Perfil.Id;

				switch (perfilLogico)
				{
					case PerfisLogicos.NumeroSerieNFCe:
                        short serieNotaAnterior = 0;
						string caixaQueUsaSerie = string.Empty;
                        // Passes this PDV's terminal number and the new series to
                        // NFCe.AtualizarSerieNFCe, which reports the previous series and the
                        // terminal already using the new one. short.Parse throws if ValorInformado
                        // is empty, is not numeric or falls outside the range of a short.
                        if (NFCe.AtualizarSerieNFCe(TipoTerminal.PDV, (int)Util.NumeroTerminal, short.Parse(perfilAtual.ValorInformado), out serieNotaAnterior, out caixaQueUsaSerie, salvar)
							&& salvar == false)
						{
							//Se retorno desta feito "True" mas foi apenas uma simulação porque salvar == false, então avisa o usuario que vai alterar.
							if (!Util.IsNullOrTrimEmpty(caixaQueUsaSerie))
							{
								// This alert is used when another terminal already uses the
								// series, and the message names that terminal. Dictionary.Add
								// throws if the list holds this setting twice and both entries
								// raise an alert.
								alertaAtualizacao.Add(PerfisLogicos.NumeroSerieNFCe, string.Format("Serie {0} já está sendo usada pelo {1}.\n" +
                                    "Se mesmo assim deseja continuar, certique-se que o número para a próxima NFC-e está correto.\n\n" +
                                    "Confirmar a alteração?", short.Parse(perfilAtual.ValorInformado), caixaQueUsaSerie));
							}
							else
							{
								// When no other terminal uses the series, the message shows the
								// old and new series. For example, it reads "de 1 para 2".
								alertaAtualizacao.Add(PerfisLogicos.NumeroSerieNFCe, string.Format("Serie da NFC-e será alterada de {0} para {1}.\n" +
                                    "Certique-se que o número para a próxima NFC-e está correto.\n\n" +
                                    "Confirmar a alteração?", serieNotaAnterior, perfilAtual.ValorInformado));
							}
						}
						break;
					default:
						break;
				}
			}
		}
		#endregion
		/// <summary>
		/// Appends one "code - short description" line ending in CRLF. Strings are immutable, so
		/// callers must assign the returned value back.
		/// </summary>
		private static string adicionarDescricaoPerfilMensagem(string msg, PerfilLogico perfil)
		{
			msg += string.Format("{0} - {1}\r\n", perfil.CodigoApresentacaoTela, perfil.DescricaoResumida);

			return msg;
		}

		/// <summary>
		/// The overloads funnel into the session-taking version, with the enum converted to its
		/// integer id and Sistema.Sessao used as the default session.
		/// </summary>
		public static string RecuperarConteudoPerfilEmpresa(PerfilEmpresaRetaguarda perfil)
		{
			return RecuperarConteudoPerfilEmpresa((int)perfil);
		}

		public static string RecuperarConteudoPerfilEmpresa(int idPerfil)
		{
			return RecuperarConteudoPerfilEmpresa(idPerfil, Sistema.Sessao);
		}

		/// <summary>
		/// Reads the Valor of a PerfilEmpresa row with the given PerfilId. There is no ordering, so
		/// if several rows match, which one is returned is not fixed. The result is null when no
		/// row matches.
		/// </summary>
		public static string RecuperarConteudoPerfilEmpresa(int idPerfil, ISession sessao)
		{
			ICriteria criteria = sessao.CreateCriteria<PerfilEmpresa>()
				.SetProjection(Extensions.SetAlias("this.Valor"))
				.Add(Restrictions.Eq("PerfilId", idPerfil))
				.SetMaxResults(1);

			string perfilEmpresa = criteria.UniqueResult<string>();

			return perfilEmpresa;
		}

		/// <summary>
		/// Uses 0 as the connection id passed on to LeituraPerfis.
		/// </summary>
		public static void AtualizarValorPerfil(PerfisLogicos perfilLogico, int numeroTerminal, string valor)
		{
			AtualizarValorPerfil(0, perfilLogico, numeroTerminal, valor);
		}

		/// <summary>
		/// A positive numeroTerminal looks up the value stored for that terminal. Zero or a
		/// negative number takes the stored value of the setting that is bound to no terminal.
		/// </summary>
		public static void AtualizarValorPerfil(int idConexaoBancoDados, PerfisLogicos perfilLogico, int numeroTerminal, string valor)
		{
			ValorPerfil valorPerfil;

			if (numeroTerminal > 0)
				valorPerfil = RecuperarValorPerfil(perfilLogico, numeroTerminal);
			else
				valorPerfil = DAO.Query<ValorPerfil>(Sistema.Sessao)
										.FirstOrDefault(p => p.PerfilGenerico != null && p.PerfilGenerico.Id == (int)perfilLogico && p.PDV == null && p.PDA == null);

			// When no value exists, a new one is built. It is bound to a PDA or a PDV according to
			// CacheDados.ExecutandoAplicativoPDA, and the other reference is set to null. With
			// numeroTerminal 0 or less both references stay null, so the value belongs to no
			// terminal. The PDA, PDV and PerfilGenerico references are built with only their Id
			// set.
			if (valorPerfil == null)
			{
				valorPerfil = new ValorPerfil();

				if (CacheDados.ExecutandoAplicativoPDA)
				{
					valorPerfil.PDA = numeroTerminal > 0 ? new PDA { Id = numeroTerminal } : null;
					valorPerfil.PDV = null;	
				}
				else
				{
					valorPerfil.PDV = numeroTerminal > 0 ? new Data.PDV { Id = numeroTerminal } : null;
					valorPerfil.PDA = null;
				}
				valorPerfil.PerfilGenerico = new PerfilGenerico { Id = (int)perfilLogico };
			}

			valorPerfil.Valor = valor;

			// While replication is running the entity goes straight to the session's SaveOrUpdate;
			// otherwise it is saved through DAO.Salvar.
			if (CacheDados.ProcessandoReplicacaoDados)
				Sistema.Sessao.SaveOrUpdate(valorPerfil);
			else
				DAO.Salvar(valorPerfil);

			// The in-memory copy is refreshed only after the save call returns. If the save
			// throws, the cache keeps its old value.
			LeituraPerfis.AtualizarValorPerfilCarregadoMemoria(perfilLogico, idConexaoBancoDados, valor);
		}

		/// <summary>
		/// Looks up the value for this setting on a PDA or on a PDV, depending on
		/// CacheDados.ExecutandoAplicativoPDA. The same idTerminal is matched against whichever
		/// terminal kind is chosen, and the method returns null when nothing matches.
		/// </summary>
		public static ValorPerfil RecuperarValorPerfil(PerfisLogicos perfilLogico, int idTerminal)
		{
			ValorPerfil valorPerfil = null;

			if (CacheDados.ExecutandoAplicativoPDA)
				valorPerfil = DAO.Query<ValorPerfil>(Sistema.Sessao)
										.FirstOrDefault(p => p.PerfilGenerico != null && p.PerfilGenerico.Id == (int)perfilLogico && p.PDA != null && p.PDA.Id == idTerminal);
			else
				valorPerfil = DAO.Query<ValorPerfil>(Sistema.Sessao)
										.FirstOrDefault(p => p.PerfilGenerico != null && p.PerfilGenerico.Id == (int)perfilLogico && p.PDV != null && p.PDV.Id == idTerminal);


			return valorPerfil;
		}

		/// <summary>
		/// Always filters by PDV, whatever CacheDados.ExecutandoAplicativoPDA says.
		/// </summary>
		public static ValorPerfil RecuperarValorPerfilPDV(PerfisLogicos perfilLogico, int idTerminalPDV)
		{
			ValorPerfil valorPerfil = DAO.Query<ValorPerfil>(Sistema.Sessao)
									.FirstOrDefault(p => p.PerfilGenerico != null && p.PerfilGenerico.Id == (int)perfilLogico && p.PDV != null && p.PDV.Id == idTerminalPDV);

			return valorPerfil;
		}

		public static ValorPerfil RecuperarValorPerfilCobertura(PerfisLogicos perfilLogico)
		{
			return RecuperarValorPerfilCobertura(perfilLogico, Sistema.Sessao);
		}

		/// <summary>
		/// Returns the first stored value of the setting without filtering on PDV or PDA, or null
		/// if the setting has no value. This can be a terminal-bound row.
		/// </summary>
		public static ValorPerfil RecuperarValorPerfilCobertura(PerfisLogicos perfilLogico, ISession sessao)
		{
			ValorPerfil valorPerfil = DAO.Query<ValorPerfil>(sessao)
						.FirstOrDefault(p => p.PerfilGenerico != null && p.PerfilGenerico.Id == (int)perfilLogico);

			return valorPerfil;
		}

		/// <summary>
		/// Reads a PerfilRede value in the same way as RecuperarConteudoPerfilEmpresa and converts
		/// it to an int. A missing, empty or whitespace-only value gives 0; anything else goes
		/// through Util.ToInt32.
		/// </summary>
		public static int RecuperarConteudoPerfilRede(int idPerfil)
		{
			ICriteria criteria = Sistema.Sessao.CreateCriteria<PerfilRede>()
				.SetProjection(Extensions.SetAlias("this.Valor"))
				.Add(Restrictions.Eq("PerfilId", idPerfil))
				.SetMaxResults(1);

			string perfilEmpresa = criteria.UniqueResult<string>();

			if (Util.IsNullOrTrimEmpty(perfilEmpresa))
				return 0;
			else
				return Util.ToInt32(perfilEmpresa);
		}

		/// <summary>
		/// Delegates to the two-argument overload, passing null as the second argument.
		/// </summary>
		public static bool ImportarParametrizacaoArquivo(string fileName)
		{
			return ImportarParametrizacaoArquivo(fileName, null);
		}
	}
}
