/*
 * Looks up vehicles through NHibernate criteria on the shared Sistema.Sessao. It drops vehicles
 * whose owner is restricted and, when the owner is a Conveniado, those whose Conveniador is
 * restricted. Fleet-number lookups that match several vehicles open a selection grid for the
 * operator. The list queries share obterCriteriaPesquisa, which projects plate, brand, owner and
 * parameter columns and rebuilds vehicles with FullAliasToBeanResultTransformer. Odometer checks
 * read the newest concluded sale for the plate, ignore it after 180 days, and feed
 * CalcularConsumoMedioVeiculo and ValidarKMInformada.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Impl;
using NHibernate.SqlCommand;
using NHibernate.Transform;

namespace Melnorel.RenlaZa.Business
{
	public class Veiculo
	{
		public static Data.Veiculo RecuperarPorPlaca(string placa)
		{
			// A null plate or one longer than seven characters returns null without touching the
			// database.
			if (placa == null || placa.Length > 7)
				return null;

			ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Veiculo>("veiculo");
			// The plate is the vehicle's identifier, so this matches at most one row.
			criteria.Add(Restrictions.IdEq(placa));
			// CreateAlias uses an inner join by default, so a vehicle with no Pessoa is never
			// returned, along with those whose Pessoa has Restricao set.
			criteria.CreateAlias("Pessoa", "Pessoa").Add(Restrictions.Eq("Pessoa.Restricao", false));

			Data.Veiculo itemRetornar = DAO.UnproxyTree<Data.Veiculo>(criteria.UniqueResult<Data.Veiculo>());

			// The query checks only the direct owner; a Conveniado whose Conveniador is restricted
			// is rejected here in memory.
			if (itemRetornar != null && itemRetornar.Pessoa is Conveniado)
			{
				Conveniado conveniado = (Conveniado)itemRetornar.Pessoa;
				if (conveniado.Conveniador.Restricao)
					return null;
			}

			return itemRetornar;
		}

		public static Data.Veiculo RecuperarPorNumeroFrota(int numFrota)
		{
			ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Veiculo>();
			// The fleet number is compared as text, so 12 matches "12" but not "012".
			criteria.CreateAlias("Pessoa", "Pessoa").Add(Restrictions.Eq("Pessoa.Restricao", false)).Add(Restrictions.Eq("NumeroFrota", numFrota.ToString()));

			List<Data.Veiculo> veiculos = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.Veiculo>(Sistema.Sessao, criteria, 4);

			if (Util.IsNullOrEmpty(veiculos))
				return null;

			// Applies the same Conveniador rule as RecuperarPorPlaca to each match, since the
			// query filters only the owner.
			veiculos = extrairVeiculosValidos(veiculos);

			if (Util.IsNullOrEmpty(veiculos))
				return null;

			// A single match is returned without asking; two or more go to the grid.
			if (veiculos.Count == 1)
				return veiculos[0];

			List<ColunaGridSelecao> colunas = new List<ColunaGridSelecao>();
			colunas.Add(new ColunaGridSelecao { Descricao = "Placa", Propriedade = "Placa", TipoCampo = TiposCampoPesquisa.Texto, LarguraMinima = 75 });
			colunas.Add(new ColunaGridSelecao { Descricao = "Marca", Propriedade = "Marca", TipoCampo = TiposCampoPesquisa.Texto, LarguraMinima = 130 });
			colunas.Add(new ColunaGridSelecao { Descricao = "Cliente", Propriedade = "Pessoa.Nome", TipoCampo = TiposCampoPesquisa.Texto, LarguraMinima = 350 });

			RetornoComunicacaoUsuario retorno = Data.CacheDados.ComunicacaoUsuario.ApresentarGridSelecao("Veículos", colunas, veiculos, "Selecione o veículo da frota");

			// Any result other than Ok returns null. The chosen row is cast back with "as", so
			// content that is not a Data.Veiculo also yields null.
			if (retorno.Resultado != DialogRetorno.Ok)
				return null;

			return (retorno.Conteudo as Data.Veiculo);
		}

		private static List<Data.Veiculo> extrairVeiculosValidos(List<Data.Veiculo> veiculosFrota)
		{
			// Keeps a vehicle when its owner is not a Conveniado, including a null owner, or when
			// that Conveniado's Conveniador is unrestricted.
			veiculosFrota = veiculosFrota.Where(v => (!(v.Pessoa is Conveniado) || !(v.Pessoa as Conveniado).Conveniador.Restricao)).ToList();
			return veiculosFrota;
		}

		public static List<Data.Veiculo> RecuperarTodos()
		{
			ICriteria criteria = obterCriteriaPesquisa().SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Veiculo)));
			// Only vehicles of natural- or legal-person Conveniado owners that are unrestricted,
			// sorted by owner name ascending; an empty result returns null, not an empty list.
			criteria.Add(Restrictions.Or(Restrictions.Eq("Pessoa.Classe", PessoaClasse.ConveniadoFisico), Restrictions.Eq("Pessoa.Classe", PessoaClasse.ConveniadoJuridico)));
			criteria.Add(Restrictions.Eq("Pessoa.Restricao", false));
			criteria.AddOrder(new Order("Pessoa.Nome", true));

			IList<Data.Veiculo> result = criteria.List<Data.Veiculo>();

			if (result == null || result.Count == 0)
				return null;
			else
				return result.ToList();
		}

		public static List<Data.Veiculo> RecuperarVeiculosDeConveniados(Pessoa conveniador)
		{
			// A restricted conveniador gives an empty list, while no matches give null, so callers
			// must handle both.
			if (conveniador.Restricao)
				return new List<Data.Veiculo>();

			// The subquery selects the ids of every Conveniado linked to this conveniador; the
			// main query keeps vehicles owned by one of them.
			DetachedCriteria subCriteria = DetachedCriteria.For<Conveniado>();
			subCriteria.SetProjection("this.Id".SetAlias());
			subCriteria.Add(Restrictions.Eq("Conveniador", conveniador));

			ICriteria mainCriteria = obterCriteriaPesquisa().SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Veiculo)));
			mainCriteria.Add(Subqueries.PropertyIn("Pessoa", subCriteria));

			IList<Data.Veiculo> result = mainCriteria.List<Data.Veiculo>();

			if (result == null || result.Count == 0)
				return null;
			else
				return result.Where(v => (!(v.Pessoa is Conveniado) || !((Conveniado)v.Pessoa).Conveniador.Restricao)).ToList();
		}

		public static List<Data.Veiculo> RecuperarVeiculosDePessoa(Pessoa pessoa)
		{
			ICriteria criteria = obterCriteriaPesquisa().SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Veiculo)));
			// The owner itself is not checked for Restricao; only the Conveniador rule is applied
			// after loading.
			criteria.Add(Restrictions.Eq("Pessoa", pessoa));

			IList<Data.Veiculo> result = criteria.List<Data.Veiculo>();

			if (result == null || result.Count == 0)
				return null;
			else
				return result.Where(v => (!(v.Pessoa is Conveniado) || !((Conveniado)v.Pessoa).Conveniador.Restricao)).ToList();
		}

		public static List<Data.Veiculo> RecuperarVeiculosDeConveniadoOuConveniador(Pessoa conveniador, Conveniado conveniado)
		{
			if (conveniador.Restricao)
				return new List<Data.Veiculo>();

			ICriteria criteria = obterCriteriaPesquisa().SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.Veiculo)));
			// Vehicles owned by either party are returned as they come, with no in-memory
			// Conveniador filter.
			criteria.Add(Restrictions.Or(Restrictions.Eq("Pessoa", conveniador), Restrictions.Eq("Pessoa", conveniado)));

			IList<Data.Veiculo> result = criteria.List<Data.Veiculo>();

			if (result == null || result.Count == 0)
				return null;
			else
				return result.ToList();
		}

		public static bool ValidarCombustivelVeiculo(Data.Veiculo veiculo, TipoCombustivel tipoCombustivel)
		{
			// A vehicle with a null or empty fuel list never accepts any fuel.
			if (Util.IsNullOrEmpty(veiculo.TiposCombustiveis))
				return false;

			bool valido = false;

			foreach (VeiculoTipoCombustivel veiculoTipoCombustivel in veiculo.TiposCombustiveis)
			{
				// Entries without a fuel type are skipped; the loop stops at the first entry whose
				// Id matches.
				if (veiculoTipoCombustivel.TipoCombustivel == null)
					continue;

				valido = (veiculoTipoCombustivel.TipoCombustivel.Id == tipoCombustivel.Id);

				if (valido)
					break;
			}

			return valido;
		}

		public static double CalcularConsumoMedioVeiculo(Data.Veiculo veiculo, int kmInformado, double quantidadeAbastecimento)
		{
			// A zero or negative reading means no average is computed.
			if (kmInformado <= 0)
				return 0;

			// The last recorded reading is cached on the vehicle, so later calls skip the query; a
			// 0 from the lookup is also cached and makes the method return 0.
			if (!veiculo.PenultimaKilometragem.HasValue)
				veiculo.PenultimaKilometragem = ObterUltimaQuilometragem(veiculo);

			if (veiculo.PenultimaKilometragem <= 0 || kmInformado < veiculo.PenultimaKilometragem)
				return 0;

			// Example: informed 10500, previous 10000, 40 litres gives 500 / 40 = 12.5. A reading
			// below the previous one gives 0, and a quantity of zero gives an
			// infinite or NaN result.
			int kmRodados = kmInformado - (int)veiculo.PenultimaKilometragem;

			double consumoMedio = Math.Round(kmRodados / quantidadeAbastecimento, 2);

			return consumoMedio;
		}

		private static Venda RecuperarUltimaVendaParaPlaca(string placa)
		{
			// The plate is reduced to letters and digits and upper-cased, so "abc-1234" is
			// searched as "ABC1234".
			placa = Util.ObterApenasLetrasENumeros(placa).ToUpper();

			ICriteria criteria = Sistema.Sessao.CreateCriteria<Venda>();

			List<IProjection> projecoes = new List<IProjection>();
			projecoes.Add("this.Id".SetAlias());
			projecoes.Add("this.PlacaVeiculo".SetAlias());
			projecoes.Add("this.Kilometragem".SetAlias());
			projecoes.Add("this.DataHoraInicioOperacaoCPU".SetAlias());

			// Only Id, plate, odometer and start time are projected, so other properties of the
			// returned Venda keep their defaults.
			criteria.SetProjection(projecoes.ToArray());
			criteria.SetResultTransformer(new AliasToBeanResultTransformer(typeof(Venda)));

			criteria.Add(Restrictions.Eq("this.PlacaVeiculo", placa));
			// Only concluded sales count, newest first by start time; with SetMaxResults(1)
			// UniqueResult sees at most one row.
			criteria.Add(Restrictions.Eq("this.SituacaoNumerica", SituacoesVenda.Concluida.ToShort()));
			criteria.AddOrder(new Order("this.DataHoraInicioOperacaoCPU", false));

			criteria.SetMaxResults(1);

			return (Venda)criteria.UniqueResult();
		}

		private static ICriteria obterCriteriaPesquisa()
		{
			ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Veiculo>();

			List<IProjection> projecoes = new List<IProjection>();
			projecoes.Add("this.Placa".SetAlias());
			projecoes.Add("this.Marca".SetAlias());

			// Left outer joins keep vehicles without an owner or parameters; a vehicle with
			// several Parametros rows produces one row for each.
			criteria.CreateAlias("this.Pessoa", "Pessoa", JoinType.LeftOuterJoin);
			projecoes.Add("Pessoa.Id".SetAlias());
			projecoes.Add("Pessoa.Nome".SetAlias());
			projecoes.Add("Pessoa.Classe".SetAlias());

			criteria.CreateAlias("this.Parametros", "Parametros", JoinType.LeftOuterJoin);
			projecoes.Add("Parametros.Valor".SetAlias());
			projecoes.Add("Parametros.ParametroAtributoLogico.Id".SetAlias());

			criteria.SetProjection(projecoes.ToArray());

			return criteria;
		}

		private static ICriteria obterCriteriaPesquisaConveniado(Pessoa conveniador)
		{
			ICriteria criteria = Sistema.Sessao.CreateCriteria<Conveniado>();

			List<IProjection> projecoes = new List<IProjection>();
			projecoes.Add("this.Id".SetAlias());
			projecoes.Add("this.Conveniador.Id".SetAlias());

			criteria.SetProjection(projecoes.ToArray());

			return criteria;
		}

		/// <summary>
		/// Consulta o histórico de vendas do veículo e carrega no veículo informado.
		/// </summary>
		public static void ConsultarHistoricoVendas(Data.Veiculo veiculo)
		{
			// The flag is set first, so the vehicle is marked as consulted even when the method
			// returns early below.
			veiculo.HistoricoVendasConsultado = true;

			if (!Sistema.ComunicacaoPFSOAInicializada)
				return;

			int quantidadeDiasHistorico = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.QuantidadeDiasHistoricoVendasParaValidarConsumoMedioKmL));
			bool fatura = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.MostrarOpcaoFaturaCliente) == "s";

			// With the invoice option set to "s", the window is at least 180 days: a profile of 30
			// becomes 180. Without it, a profile of 0 or less skips the query.
			if (quantidadeDiasHistorico < 180 && fatura)
				quantidadeDiasHistorico = 180;

			if (quantidadeDiasHistorico <= 0)
				return;

			DateTime hoje = DateTime.Today;
			// The window runs from today minus the configured days up to today.
			DateTime dataInicial = hoje.AddDays(quantidadeDiasHistorico * -1);

			Data.CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Consultando histórico de vendas do veículo");

			veiculo.HistoricoVendas = ComunicacaoPFSOA.ConsultarHistoricoVendasVeiculo(
				Sistema.Registro.IdEmpresa, veiculo.Placa, dataInicial, hoje, false);

			Data.CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
		}


		public static bool ValidarKMInformada(int ultimaKmVeiculo, int kmInformada)
		{
			// An equal or lower reading asks the operator; answering no rejects it.
			if (kmInformada == ultimaKmVeiculo)
			{
				if (
					!Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(
						string.Format("A quilometragem informada ({0} KM) é exatamente igual à quilometragem registrada para esse veículo em seu último abastecimento.\r\nSe continuar, não será possível calcular o consumo médio do veículo.\r\n\r\nDeseja continuar?", kmInformada),
						TiposMensagem.MaiorMenorIgual))
					return false;
			}
			else if (kmInformada < ultimaKmVeiculo)
			{
				if (
					!Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(
						string.Format("A quilometragem informada ({0} KM) é menor que a quilometragem registrada para esse veículo em seu último abastecimento ({1} KM).\r\nSe continuar, não será possível calcular o consumo médio do veículo.\r\n\r\nDeseja continuar?", kmInformada, ultimaKmVeiculo),
						TiposMensagem.MaiorMenorIgual))
					return false;
			}

			// After a lower reading is accepted, the difference is negative, so the 3000 km check
			// below does not fire.
			int diferencaKmRodados = kmInformada - ultimaKmVeiculo;

			// Example: last 10000 and informed 13500 gives 3500, which asks for confirmation;
			// exactly 3000 does not.
			if (diferencaKmRodados > 3000)
			{
				if (!Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(
						string.Format("Esse veículo percorreu {0} KM desde seu último abastecimento neste posto.\r\n\r\nIsso está correto?", diferencaKmRodados),
						TiposMensagem.MaiorMenorIgual))
					return false;
			}

			return true;
		}

		public static int ObterUltimaQuilometragem(Data.Veiculo veiculo)
		{
			// A null vehicle, a blank plate or a plate with no letters or digits gives 0 without
			// querying.
			if (veiculo == null || Util.IsNullOrTrimEmpty(veiculo.Placa) || Util.ObterApenasLetrasENumeros(veiculo.Placa).Length == 0)
				return 0;

			Venda ultimaVenda = RecuperarUltimaVendaParaPlaca(veiculo.Placa);

			// Only date parts are compared: a sale exactly 180 days old is still used, but one 181
			// days old gives 0.
			if (ultimaVenda == null || (DateTime.Today.Date.Subtract(ultimaVenda.DataHoraInicioOperacaoCPU.Date) > new TimeSpan(180, 0, 0, 0)))
				return 0;

			return ultimaVenda.Kilometragem;
		}
	}
}
