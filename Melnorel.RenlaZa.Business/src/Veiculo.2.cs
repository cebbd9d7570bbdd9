/*
 * Looks up vehicles through NHibernate criteria queries, validates the fuel and odometer readings
 * given for a fill-up, and fetches a vehicle's sales history from a web service. Most list queries
 * start from one shared projected criteria that joins the owner and the parameters, and rebuild
 * Veiculo objects from the aliases. Vehicles whose owner has a restriction are left out, and so
 * are vehicles whose owner is a Conveniado whose Conveniador has a restriction. The average
 * consumption calculation stores the previous odometer reading on the vehicle, loading it once
 * from the latest completed sale for the plate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Interfaces;
using NHibernate;
using NHibernate.SqlCommand;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate.Transform;
using FirebirdSql.Data.FirebirdClient;

namespace Melnorel.RenlaZa.Business
{
	public class Veiculo
	{
		/// <summary>
		/// Value of Venda.SituacaoNumerica that the last-sale lookup filters on, so only sales in
		/// this state count as the previous odometer reading.
		/// </summary>
		private const short SituacaoVendaConcluida = 1;

		/// <summary>
        /// Recupera o veículo pela sua placa
        /// </summary>
		public static Data.Veiculo RecuperarPorPlaca(string placa)
		{
			// The plate is the entity id, so IdEq matches at most one vehicle and UniqueResult
			// gives null when none matches.
			var veiculoCriteria = Sistema.Sessao.CreateCriteria<Data.Veiculo>("veiculo");
			veiculoCriteria.Add(Restrictions.IdEq(placa));
			// The inner join drops vehicles without an owner, and owners with a restriction are
			// excluded in SQL.
			veiculoCriteria.CreateAlias("Pessoa", "Pessoa", JoinType.InnerJoin).Add(Restrictions.Eq("Pessoa.Restricao", false));

			Data.Veiculo veiculo = DAO.UnproxyTree<Data.Veiculo>(veiculoCriteria.UniqueResult<Data.Veiculo>());

			// The Conveniador's restriction is checked in memory after the query, so a match whose
			// Conveniador is restricted comes back as null, the same as no match.
			if (veiculo != null &&
				veiculo.Pessoa is Data.Conveniado &&
				((Data.Conveniado)veiculo.Pessoa).Conveniador.Restricao)
			{
				return null;
			}

			return veiculo;
		}

		public static Data.Veiculo RecuperarPorNumeroFrota(int numFrota)
		{
			var veiculoCriteria = Sistema.Sessao.CreateCriteria<Data.Veiculo>();
			// NumeroFrota is compared as text, so the number is converted with ToString. For
			// example, 12 matches only the stored value "12".
			veiculoCriteria.CreateAlias("Pessoa", "Pessoa", JoinType.InnerJoin)
				.Add(Restrictions.Eq("Pessoa.Restricao", false))
				.Add(Restrictions.Eq("NumeroFrota", numFrota.ToString()));

			List<Data.Veiculo> veiculosFrota = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.Veiculo>(Sistema.Sessao, veiculoCriteria, 4);

			if (Util.IsNullOrEmpty(veiculosFrota)) return null;

			// A null or empty result from either the query or the Conveniador filter ends in null.
			veiculosFrota = extrairVeiculosValidos(veiculosFrota);
			if (Util.IsNullOrEmpty(veiculosFrota)) return null;

			if (veiculosFrota.Count == 1) return veiculosFrota[0];

			// Several vehicles share the fleet number, so the user chooses one in a grid showing
			// plate, brand and client name.
			List<ColunaGridSelecao> colunasGridSelecao = new List<ColunaGridSelecao>();
			colunasGridSelecao.Add(new ColunaGridSelecao() { Descricao = "Placa", Propriedade = "Placa", TipoCampo = TiposCampoPesquisa.Alfanumerico, LarguraMinima = 75 });
			colunasGridSelecao.Add(new ColunaGridSelecao() { Descricao = "Marca", Propriedade = "Marca", TipoCampo = TiposCampoPesquisa.Alfanumerico, LarguraMinima = 130 });
			colunasGridSelecao.Add(new ColunaGridSelecao() { Descricao = "Cliente", Propriedade = "Pessoa.Nome", TipoCampo = TiposCampoPesquisa.Alfanumerico, LarguraMinima = 350 });
			RetornoComunicacaoUsuario retorno = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao("Veículos", colunasGridSelecao, veiculosFrota, "Selecione o veículo da frota");

			// Any answer other than OK cancels the choice, and a content that is not a Veiculo
			// also becomes null through the as cast.
			if (retorno.Resultado != TiposRetornoComunicacaoUsuario.BotaoOk)
				return null;

			return retorno.Conteudo as Data.Veiculo;
		}

		private static List<Data.Veiculo> extrairVeiculosValidos(List<Data.Veiculo> veiculosFrota)
		{
			// Keeps a vehicle when its owner is not a Conveniado, or when that Conveniado's
			// Conveniador has no restriction.
			veiculosFrota = veiculosFrota.Where(v => !(v.Pessoa is Data.Conveniado) || !(v.Pessoa as Data.Conveniado).Conveniador.Restricao).ToList();

			return veiculosFrota;
		}

		public static List<Data.Veiculo> RecuperarTodos()
		{
			var criteria = obterCriteriaPesquisa()
				.SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Veiculo)));

			// Only owners whose Classe is 1 or 4 are returned. Because these filters compare
			// columns of the left-joined owner, rows with no owner fail them in SQL and drop out.
			criteria.Add(Restrictions.Or(
				Restrictions.Eq("Pessoa.Classe", 1),
				Restrictions.Eq("Pessoa.Classe", 4)));

			criteria.Add(Restrictions.Eq("Pessoa.Restricao", false));

			criteria.AddOrder(new Order("Pessoa.Nome", true));

			var veiculos = criteria.List<Data.Veiculo>();

			// An empty result gives null here, not an empty list.
			if (veiculos == null || veiculos.Count == 0) {
				return null;
			}

			return veiculos.ToList<Data.Veiculo>();
		}

		public static List<Data.Veiculo> RecuperarVeiculosDeConveniados(Data.Pessoa conveniador)
		{
			// A restricted Conveniador gives an empty list, while a Conveniador with no vehicles
			// gives null further down. Callers see two different empty results.
			if (conveniador.Restricao) return new List<Data.Veiculo>();

			// Subquery that selects the ids of every Conveniado tied to this Conveniador. The
			// outer query keeps vehicles whose owner is one of them.
			var criteria = DetachedCriteria.For<Data.Conveniado>()
				.SetProjection("this.Id".SetAlias())
				.Add(Restrictions.Eq("Conveniador", conveniador)); 

			var veiculoCriteria = obterCriteriaPesquisa()
				.SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Veiculo)));
			veiculoCriteria.Add(Subqueries.PropertyIn("Pessoa", criteria));


			var veiculos = veiculoCriteria.List<Data.Veiculo>();

			if (veiculos == null || veiculos.Count == 0) return null;

			return veiculos.Where(v => !(v.Pessoa is Data.Conveniado) || !((Data.Conveniado)v.Pessoa).Conveniador.Restricao).ToList();
		}

		public static List<Data.Veiculo> RecuperarVeiculosDePessoa(Data.Pessoa pessoa)
		{
			var criteria = obterCriteriaPesquisa()
				.SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Veiculo)));
			criteria.Add(Restrictions.Eq("Pessoa", pessoa));

			var veiculos = criteria.List<Data.Veiculo>();

			if (veiculos == null || veiculos.Count == 0) return null;

			// Desconsidera os veículos de Conveniador que têm restrição
			return veiculos.Where(v => !(v.Pessoa is Data.Conveniado) || !((Data.Conveniado)v.Pessoa).Conveniador.Restricao).ToList();
		}

		public static List<Data.Veiculo> RecuperarVeiculosDeConveniadoOuConveniador(Data.Pessoa conveniador, Data.Conveniado conveniado)
		{
			if (conveniador.Restricao) return new List<Data.Veiculo>();

			var criteria = obterCriteriaPesquisa()
				.SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Veiculo)));
			// Matches vehicles owned by either person in one query. Only the Conveniador's
			// restriction is checked, before the query.
			criteria.Add(Restrictions.Or(
				Restrictions.Eq("Pessoa", conveniador),
				Restrictions.Eq("Pessoa", conveniado)));

			var veiculos = criteria.List<Data.Veiculo>();

			if (veiculos == null || veiculos.Count == 0) return null;

			return veiculos.ToList();
		}

		public static bool ValidarCombustivelVeiculo(Data.Veiculo veiculo, TipoCombustivel tipoCombustivel)
		{
			// A vehicle with no fuel types never accepts any fuel.
			if (Util.IsNullOrEmpty(veiculo.TiposCombustiveis)) return false;

			bool combustivelValido = false;
			foreach (VeiculoTipoCombustivel veiculoCombustivel in veiculo.TiposCombustiveis)
			{
				if (veiculoCombustivel.TipoCombustivel != null)
				{
					// Entries with no fuel type are skipped. The loop stops at the first id that
					// matches, so for example fuels {2, 5} with fuel 5 give true.
					combustivelValido = veiculoCombustivel.TipoCombustivel.Id == tipoCombustivel.Id;
					if (combustivelValido)
						break;
				}
			}

			return combustivelValido;
		}

		public static double CalcularConsumoMedioVeiculo(Data.Veiculo veiculo, int kmInformado,
					double quantidadeAbastecimento)
		{
			// Zero means no consumption could be calculated, whether from a missing reading, a
			// lower reading or no previous reading.
			if (kmInformado <= 0) return 0;

			// The previous reading is loaded only once and kept on the vehicle, so later calls for
			// the same vehicle do not query again.
			if (!veiculo.PenultimaKilometragem.HasValue)
				veiculo.PenultimaKilometragem = ObterUltimaQuilometragem(veiculo);

			if (veiculo.PenultimaKilometragem <= 0 || kmInformado < veiculo.PenultimaKilometragem) return 0;

			// Distance divided by quantity, rounded to two places. For example, a previous reading
			// of 10000 and a current one of 10450 with 50 units gives 450 / 50 = 9.00.
			return Math.Round((double)(kmInformado - veiculo.PenultimaKilometragem) / quantidadeAbastecimento, 2);
		}

		private static Data.Venda RecuperarUltimaVendaParaPlaca(string placa)
		{
			// The plate is reduced to upper-case letters and digits so that "abc-1234" matches a
			// stored "ABC1234".
			placa = placa.ObterApenasLetrasENumeros().ToUpper();

			var criteria = Sistema.Sessao.CreateCriteria<Data.Venda>();
			var projections = new List<IProjection>();
			projections.Add("this.Id".SetAlias());
			projections.Add("this.PlacaVeiculo".SetAlias());
			projections.Add("this.Kilometragem".SetAlias());
			projections.Add("this.DataHoraInicioOperacaoCPU".SetAlias());
			// Only the id, plate, odometer and start time are projected, so the returned Venda has
			// just those properties filled.
			criteria.SetProjection(projections.ToArray());
			criteria.SetResultTransformer(new AliasToBeanResultTransformer(typeof(Data.Venda)));

			criteria.Add(Restrictions.Eq("this.PlacaVeiculo", placa));
			criteria.Add(Restrictions.Eq("this.SituacaoNumerica", SituacaoVendaConcluida));
			// The newest start time comes first and only one row is kept, which gives the latest
			// completed sale or null.
			criteria.AddOrder(new Order("this.DataHoraInicioOperacaoCPU", false));
			criteria.SetMaxResults(1);

			return criteria.UniqueResult<Data.Venda>();
		}

		/// <summary>
		/// Base projection shared by the list queries. Callers add restrictions on the "Pessoa"
		/// alias created here and attach a FullAliasToBeanResultTransformer that rebuilds nested
		/// objects from the alias names.
		/// </summary>
		private static ICriteria obterCriteriaPesquisa()
		{
			var criteria = Sistema.Sessao.CreateCriteria<Data.Veiculo>();

			var projections = new List<IProjection>();
			projections.Add("this.Placa".SetAlias());
			projections.Add("this.Marca".SetAlias());
			// Left outer joins keep vehicles that have no owner or no parameters.
			criteria.CreateAlias("this.Pessoa", "Pessoa", JoinType.LeftOuterJoin);
			projections.Add("Pessoa.Id".SetAlias());
			projections.Add("Pessoa.Nome".SetAlias());
			projections.Add("Pessoa.Classe".SetAlias());
			criteria.CreateAlias("this.Parametros", "Parametros", JoinType.LeftOuterJoin);
			projections.Add("Parametros.Valor".SetAlias());
			projections.Add("Parametros.ParametroAtributoLogico.Id".SetAlias());

			criteria.SetProjection(projections.ToArray());

			return criteria;
		}

		/// <summary>
		/// Projects the id of each Conveniado together with its Conveniador's id, with no
		/// restriction added.
		/// </summary>
		private static ICriteria obterCriteriaPesquisaConveniado(Data.Pessoa conveniador)
		{
			var criteria = Sistema.Sessao.CreateCriteria<Data.Conveniado>();

			var projections = new List<IProjection>();
			projections.Add("this.Id".SetAlias());
			projections.Add("this.Conveniador.Id".SetAlias());

			criteria.SetProjection(projections.ToArray());

			return criteria;
		}

		public static void ConsultarHistoricoVendas(Data.Veiculo veiculo)
		{
			// Flag ConsultarHistorico indica que o veículo ja consultou o histórico, para há diferenciação de quando o veículo nao tem historico o consultado não tornar a ser feita a consulta no web service
			veiculo.HistoricoVendasConsultado = true;

			// The flag above is already set before this return and the later ones, so a vehicle
			// that is skipped still counts as consulted.
			if (!Sistema.ComunicacaoPFSOAInicializada) return;

			int perfilDiasEntreMarcasEModelos = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.PerfilDiasEntreMarcasEModelos));
			bool ativarControleKests = (LeituraPerfis.LerValorPerfilGenerico(Data.Enum.PerfisLogicos.PerfilAtivarControleAgrupadoKESTS) == "s");

			// When the grouped control profile is "s", the window is at least 180 days. For
			// example, a profile value of 90 becomes 180.
			if (perfilDiasEntreMarcasEModelos < 180 && ativarControleKests) perfilDiasEntreMarcasEModelos = 180;

			// A window of zero or less, with the grouped control off, turns the web service query
			// off.
			if (perfilDiasEntreMarcasEModelos <= 0) return;

			DateTime hoje = DateTime.Today;
			DateTime dtInicio = hoje.AddDays(-1 * perfilDiasEntreMarcasEModelos);

			CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Consultando histórico de vendas do veículo");
			// Queries the sales from today minus the window up to today for this company and
			// plate.
			veiculo.HistoricoVendas = ComunicacaoPFSOA.ConsultarHistoricoVendasVeiculo(Sistema.Registro.IdEmpresa, veiculo.Placa,
																	dtInicio, hoje, false);
			CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
		}

		/// <summary>
		/// Returns false only when the user answers no to a warning. Readings that raise no warning
		/// return true.
		/// </summary>
		public static bool ValidarKMInformada(int ultimaKmVeiculo, int kmInformada)
		{
			if (kmInformada == ultimaKmVeiculo)
			{
				if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(
						 string.Format("A quilometragem informada ({0} KM) é exatamente igual à quilometragem registrada para esse veículo em seu último abastecimento." +
							 "\r\nSe continuar, não será possível calcular o consumo médio do veículo.\r\n\r\nDeseja continuar?", kmInformada),
						 Data.Enum.TiposMensagem.Advertencia)) return false;
			}
			else if (kmInformada < ultimaKmVeiculo)
			{
				if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(
						 string.Format("A quilometragem informada ({0} KM) é menor que a quilometragem registrada para esse veículo em seu último abastecimento ({1} KM)." +
							 "\r\nSe continuar, não será possível calcular o consumo médio do veículo.\r\n\r\nDeseja continuar?", kmInformada, ultimaKmVeiculo),
						 Data.Enum.TiposMensagem.Advertencia)) return false;
			}
			else
			{
				int kmPercorridos = kmInformada - ultimaKmVeiculo;
				// For example, a last reading of 50000 and a new one of 53500 gives 3500 km, which
				// is over 3000 and asks for confirmation.
				if (kmPercorridos > 3000)
				{
					if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(
							 string.Format("Esse veículo percorreu {0} KM desde seu último abastecimento neste posto.\r\n\r\nIsso está correto?", kmPercorridos),
							 Data.Enum.TiposMensagem.Advertencia)) return false;
				}
			}

			return true;
		}

		public static int ObterUltimaQuilometragem(Data.Veiculo veiculo)
		{
			// A plate with no letters or digits would normalize to an empty string, so it returns
			// 0 before any query runs.
			if (veiculo == null || veiculo.Placa.IsNullOrTrimEmpty() || veiculo.Placa.ObterApenasLetrasENumeros().Length == 0)
				return (0);

			var venda = RecuperarUltimaVendaParaPlaca(veiculo.Placa);

			// A sale more than 180 days old counts as no reading. Exactly 180 days is still
			// accepted, because the comparison is strictly greater.
			if (venda == null || DateTime.Today.Date.Subtract(venda.DataHoraInicioOperacaoCPU.Date) > TimeSpan.FromDays(180))
				return (0);

			return venda.Kilometragem;
		}
	}
}
