using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.Gaveta;

using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
	/// <summary>
	/// Lógica de negócio do aplicativo PDV. Serve para auxiliar a interface do PDV.
	/// </summary>
	public static partial class PDV
	{
		/// <summary>
		/// Método centralizado para verificar qual preço na lista será usado, de acordo com a pessoa, produto/combustível/serviço e preco passado anteriormente
		/// </summary>
		/// <returns>Retorna o valor correspondente ao desconto ou acréscimo no preço especial</returns>
		public static double ValidarPrecoEspecial(Pessoa pessoa, Produto produto, Servico servico,
			Data.Combustivel combustivel, double precoUnitario, out TiposDescontoAcrescimo tipoDescAcresc, bool retornarDesconto, ref bool faturamento)
		{
			tipoDescAcresc = TiposDescontoAcrescimo.Nenhum;
			var valor = 0.0;

			// In the PDA app special prices apply only when the profile value is exactly "s".
			// Otherwise the result is 0 with type Nenhum.
			if (CacheDados.ExecutandoAplicativoPDA && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PDA_Venda_UtilizarPrecoEspecial) != "s")
				return valor;
			// For loss or own-consumption entries the cost price is returned as the final value
			// with type Desconto, and no price rule is looked up. If neither a product nor a fuel
			// cost price is found, the normal rule lookup below still runs.
			if (RegistrandoOperacaoPerdaOuConsumoProprio)
			{
				// registrando perda ou consumo proprio
				if (produto != null && produto.Id > 0)
				{
					// desconto
					tipoDescAcresc = TiposDescontoAcrescimo.Desconto;
					return produto.PrecoCusto3CasasDecimais;
				}
				if (combustivel != null && combustivel.Id > 0)
				{
					var precoCombus = Combustivel.RecuperarPrecoVigente(combustivel);
					if (precoCombus != null)
					{
						tipoDescAcresc = TiposDescontoAcrescimo.Desconto;
						return precoCombus.PrecoCusto3CasasDecimais;
					}
				}
			}
			// An active NFS-e with a service turns billing off. Otherwise a customer parameter of
			// "2" turns it on; any other value leaves the caller's flag unchanged.
			if (Sistema.NFSeAtiva && servico != null && servico.Id > 0)
				faturamento = false;
			else if (pessoa.LerParametro(72) == "2")
				faturamento = true;
			var crit = Sistema.Sessao.CreateCriteria(typeof(PrecoEspecial));

			// A customer's price group takes precedence over rules tied to the customer alone; the
			// two are never combined.
			if (pessoa.GrupoPreco != null && pessoa.GrupoPreco.Id > 0)
				crit.Add(Restrictions.Eq("this.GrupoPreco", pessoa.GrupoPreco));
			else
				crit.Add(Restrictions.Eq("this.Pessoa", pessoa));

			// The lookup key is chosen in this order: fuel first, then service, then product. The
			// product branch reads produto without a null check, so when there is no fuel or
			// service a product must be passed.
			if (combustivel != null && combustivel.Id > 0)
				crit.Add(Restrictions.Eq("this.Combustivel", combustivel));
			else
			{
				if (servico != null && servico.Id > 0)
				{
					if (servico.ServicoNivel1 != null && servico.ServicoNivel1.Id > 0)
					{
						crit.Add(Restrictions.Or(
							Restrictions.Eq("this.Servico", servico),
							Restrictions.Eq("this.ServicoNivel1", servico.ServicoNivel1)
						));
						// With both the item and its level-1 group matching, descending order on
						// Servico puts the item-specific rule ahead of the group rule (null sorts
						// last), and SetMaxResults(1) keeps only that row.
						crit.AddOrder(new Order("this.Servico", false));
					}
					else
						crit.Add(Restrictions.Eq("this.Servico", servico));
				}
				else
				{
					if (produto.ProdutoNivel1 != null && produto.ProdutoNivel1.Id > 0)
					{
						crit.Add(Restrictions.Or(
							Restrictions.Eq("this.Produto", produto),
							Restrictions.Eq("this.ProdutoNivel1", produto.ProdutoNivel1)
						));
						crit.AddOrder(new Order("this.Produto", false));
					}
					else
						crit.Add(Restrictions.Eq("this.Produto", produto));
				}
			}
			crit.SetMaxResults(1);

			PrecoEspecial preco = crit.UniqueResult<PrecoEspecial>();
			if (preco == null)
				return valor;

			// Fuel works with 3 decimals and everything else with 2. Results are truncated, never
			// rounded.
			var qtdCasasDecimaisArre = combustivel != null ? 3 : 2;

			// Caso seja Percentual
			if (preco.TipoPrecoEspecial == (int)TiposPrecoEspecial.Percentual)
			{
				// ValorPreco is a percentage of the unit price. Example: price 5.899 at -2 gives a
				// truncated -0.117. As a discount that returns +0.117; otherwise it returns the
				// new price, 5.782.
				double var = Util.TruncarValor(precoUnitario * (preco.ValorPreco.GetValueOrDefault() / 100), qtdCasasDecimaisArre);
				if (retornarDesconto)
					valor = var * -1;
				else
					valor = precoUnitario + var;

				tipoDescAcresc = preco.ValorPreco < 0 ? TiposDescontoAcrescimo.Desconto : TiposDescontoAcrescimo.Acrescimo;
			}
			// Caso seja de Menor Valor
			else if (preco.TipoPrecoEspecial == (int)TiposPrecoEspecial.MenorValor)
			{
				// MenorValor stores the final price itself. As a discount this returns the
				// difference from the unit price, which is negative when the special price is
				// higher.
				if (retornarDesconto)
					valor = precoUnitario - preco.ValorPreco.GetValueOrDefault();
				else
					valor = preco.ValorPreco.GetValueOrDefault();

				tipoDescAcresc = preco.ValorPreco > precoUnitario ? TiposDescontoAcrescimo.Acrescimo : TiposDescontoAcrescimo.Desconto;
			}
			// Caso seja de Valor
			else
			{
				// In this case ValorPreco is an absolute amount added to the unit price. As a
				// discount its sign is flipped, as in the Percentual case above.
				if (retornarDesconto)
					valor = preco.ValorPreco.GetValueOrDefault() * -1;
				else
					valor = precoUnitario + preco.ValorPreco.GetValueOrDefault();

				tipoDescAcresc = preco.ValorPreco < 0 ? TiposDescontoAcrescimo.Desconto : TiposDescontoAcrescimo.Acrescimo;
			}

			return Util.TruncarValor(valor, qtdCasasDecimaisArre);
		}

		public static bool ValidarValorTotalItemVenda(TiposEntidadeItemVenda tipoEntidadeItemVenda, object entidade, double quantidade, double precoUnitario, out string mensagemInconsistencia)
		{
			return ValidarValorTotalItemVenda(tipoEntidadeItemVenda, entidade, quantidade, precoUnitario, out mensagemInconsistencia, PDV.VendaAtual);
		}

		public static bool ValidarValorTotalItemVenda(TiposEntidadeItemVenda tipoEntidadeItemVenda, object entidade, double quantidade, double precoUnitario, out string mensagemInconsistencia, Data.Venda venda)
		{
			var valorTotalItem = Venda.CalcularValorTotalItem(quantidade, precoUnitario, Sistema.VerificarNecessidadeArredondarValorTotalItem(tipoEntidadeItemVenda));

			return ValidarValorTotalItemVenda(tipoEntidadeItemVenda, entidade, valorTotalItem, out mensagemInconsistencia, venda);
		}

		public static bool ValidarValorTotalItemVenda(TiposEntidadeItemVenda tipoEntidadeItemVenda, object entidade, double valorTotalItem, out string mensagemInconsistencia)
		{
			return ValidarValorTotalItemVenda(tipoEntidadeItemVenda, entidade, valorTotalItem, out mensagemInconsistencia, PDV.VendaAtual);
		}

		public static bool ValidarValorTotalItemVenda(TiposEntidadeItemVenda tipoEntidadeItemVenda, object entidade, double valorTotalItem, out string mensagemInconsistencia, Data.Venda venda)
		{
			mensagemInconsistencia = string.Empty;

			var idCombustivel = 0;

			// Fuel items are checked against that fuel's own cap, and all other items against the
			// general cap. A cap of 0 or less means no limit.
			if (tipoEntidadeItemVenda == TiposEntidadeItemVenda.Bico || tipoEntidadeItemVenda == TiposEntidadeItemVenda.AbastecimentoPendente)
			{
				// The entity must match the declared type. Otherwise the "as" cast yields null and
				// the property access fails.
				if (tipoEntidadeItemVenda == TiposEntidadeItemVenda.Bico)
					idCombustivel = (entidade as Bico).Tanque.Combustivel.Id;
				else
					idCombustivel = (entidade as AbastecimentoPendente).Combustivel.Id;

				var valorLimiteVendaCombustivel = Util.ToDouble(LeituraPerfis.LerValorPerfilCombustiveis(PerfisLogicos.Combustivel_LancamentoNaVenda_ValorMaximoPermitido, idCombustivel));

				if (valorLimiteVendaCombustivel > 0 && valorTotalItem > valorLimiteVendaCombustivel)
				{
					mensagemInconsistencia = "O valor do combustível não pode ultrapassar " + valorLimiteVendaCombustivel.ToString("c");
					return false;
				}
			}

			if (tipoEntidadeItemVenda != TiposEntidadeItemVenda.Bico && tipoEntidadeItemVenda != TiposEntidadeItemVenda.AbastecimentoPendente)
			{
				// Valor máximo de venda de produto ou serviço
				var campoPerfilValorGenerico = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Geral_LancamentoNaVenda_ValorMaximoPermitido));

				if (campoPerfilValorGenerico > 0 && valorTotalItem > campoPerfilValorGenerico)
				{
					mensagemInconsistencia = "O valor do " + (tipoEntidadeItemVenda == TiposEntidadeItemVenda.Produto ? "produto" : "serviço") + " não pode ultrapassar " + campoPerfilValorGenerico.ToString("c");
					return false;
				}
			}

			// Não valida nenhum campo quando rodar no Aplicativo PDA.
			// (no PDA não pode ser exibida a tela com flag para os campos, então não valida nenhum desses campos;
			// quando se valida no PDV/FrontLoja, valida primeiro o campo PerfisLogicos.Financeiro_CreditoPrazo_ValorVendaPermitido.
			if (!CacheDados.ExecutandoAplicativoPDA && venda != null)
			{
				// Each credit check is skipped once that payment type is blocked or a user has
				// already authorised going over the balance, so the authorisation prompt is not
				// repeated for every item.
				if (!venda.BloquearPagamentoCreditoPrazo
                 && !venda.UsuarioAutorizouVendaItemUltrapassaSaldoNotaPrazo)
				{
					var campoPerfilCreditoPrazo = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Financeiro_CreditoPrazo_ValorVendaPermitido));

					if (campoPerfilCreditoPrazo > 0 && !Cliente.VerificarAutorizacaoVendaItemCredito(TiposCredito.PrazoRestritoCliente, campoPerfilCreditoPrazo, valorTotalItem, venda))
						return false;
				}

				if (!venda.BloquearPagamentoCreditoCheque
                 && !venda.UsuarioAutorizouVendaItemUltrapassaSaldoCheque)
				{
					var campoPerfilCreditoCheque = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Financeiro_CreditoCheque_ValorVendaPermitido));

					if (campoPerfilCreditoCheque > 0 && !Cliente.VerificarAutorizacaoVendaItemCredito(TiposCredito.ChequesRestritoCliente, campoPerfilCreditoCheque, valorTotalItem, venda))
						return false;
				}
			}

			// This check runs last and overwrites the message. It sets it to null when the sale
			// passes.
			if (!ValidarLimiteValorVendaVersaoTestes(venda, valorTotalItem, out mensagemInconsistencia))
				return false;

			return true;
		}

		public static bool ValidarLimiteValorVendaVersaoTestes(Data.Venda venda, double valorTotalNovoItemVenda, out string mensagemInconsistencia)
		{
			mensagemInconsistencia = null;

			if (CacheDados.ModoDesenvolvimento)
			{
				var valorTotalVendaSendoUtilizada = 0.00;

				// The cap applies to the whole sale: the current net total plus the new item. A
				// sale that has not started counts as 0.
				if (venda != null && venda.Iniciada)
					valorTotalVendaSendoUtilizada += venda.ValorTotalLiquido;

				if ((valorTotalVendaSendoUtilizada + valorTotalNovoItemVenda) > Sistema.ValorMaximoVendaEmModoDesenvolvimento)
				{
					mensagemInconsistencia = string.Format("As versões para testes do {0} não permitem vendas com valor maior que {1:c}.", Util.ModuloName, Sistema.ValorMaximoVendaEmModoDesenvolvimento);
					return false;
				}
			}
			return true;
		}

		#region Gerenciamento da Gaveta

		/// <summary>
		/// Gaveta que está sendo utilizada pelo caixa que está executando essa instância do PDV.
		/// </summary>
		private static IGaveta gaveta { get; set; }

		/// <summary>
		/// Inicializa o controle da gaveta que está sendo utilizada pelo PDV.
		/// </summary>
		/// <returns>Caso a inicialização tenha sido efetuada com sucesso, retorna true. Caso contrário, retorna false.</returns>
		public static bool InicializarGaveta()
		{
			var codigoGaveta = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Hardware_Gaveta_ConfiguracaoUtilizadaPeloCaixa));

			// A code of 0 or less means no drawer is configured, so no drawer is created. The
			// AbrirGaveta* methods call gaveta.Acionar() without a null check, so they depend on
			// Sistema.UtilizaGaveta being true only after this has succeeded.
			if (codigoGaveta <= 0)
				return false;

			// Verificar se é possível trabalhar com gaveta em modo console (impressora não conectada no PDV)
			if (ControleECF.Console)
			{
				// In console mode the drawer is driven through the locally attached non-fiscal
				// printer, so a print queue or a missing printer makes the drawer unusable.
				if (ComunicacaoImpressoraNaoFiscal.UsarFilaImpressaoDocumentos || !ComunicacaoImpressoraNaoFiscal.ImpressoraConfigurada)
				{
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é possível trabalhar com gaveta sem que haja uma impressora conectada diretamente a este computador.");
					return false;
				}
			}

			gaveta = InicializadorGaveta.InstanciarGaveta(codigoGaveta);

			if (gaveta == null)
			{
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível estabelecer comunicação com a gaveta." + Environment.NewLine +
					"Verifique os cabos e a configuração.", TiposMensagem.Erro);
				return false;
			}

			var retorno = gaveta.VerificarStatus();
			// An error with an empty message still returns false, but shows nothing to the user.
			if (!retorno.Sucesso && !Util.IsNullOrTrimEmpty(retorno.MensagemErro))
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(retorno.MensagemErro, TiposMensagem.Erro);

			return retorno.Sucesso;
		}

		public static void AbrirGaveta()
		{
			if (!Sistema.UtilizaGaveta)
				return;

			var perfilGaveta = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Venda_RegrasPermissaoAberturaGaveta));

			// Any permission value other than Supervisor or Responsavel opens the drawer without
			// asking for authorisation.
			if (perfilGaveta == (int)TiposPermissaoUsuario.Supervisor)
			{
				var supervisor = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Abertura da Gaveta", PapeisUsuario.Supervisor);

				if (supervisor == null)
					return;

				Auditoria.Registrar("Abertura da gaveta autorizada através de senha de Supervisor", OperacoesTrilhaAuditoria.AberturaGaveta, supervisor.Id);
			}
			else if (perfilGaveta == (int)TiposPermissaoUsuario.Responsavel)
			{

				var resultado = CacheDados.ComunicacaoUsuario.SolicitarIdentificacaoFuncionario("Responsável", true);

				// Only OK with a different employee is refused. Any result other than Cancelar or
				// OK falls through and opens the drawer.
				if (resultado.Resultado == TiposRetornoComunicacaoUsuario.Cancelar)
					return;

				if (resultado.Resultado == TiposRetornoComunicacaoUsuario.OK && (resultado.Conteudo as Funcionario).Id != Sistema.UltimoCaixa.ResponsavelAtual.Id)
				{
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Senha inválida.");
					return;
				}

				Auditoria.Registrar("Abertura da gaveta autorizada através de senha do funcionário responsável pelo caixa", OperacoesTrilhaAuditoria.AberturaGaveta, Sistema.UltimoCaixa.ResponsavelAtual.Id);
			}

			gaveta.Acionar();
		}

		/// <summary>
		/// Utilizado quando o caixa passa pela funcionalidade de SANGRIA. 
		/// Será rodado quando o perfil 'Sangria_PDV_GavetaSangria_AbrirGaveta' estiver setado como SIM
		/// Serve para possibilitar que seja aberta a gaveta quando uma sangria é efetuada
		/// </summary>
		public static void AbrirGavetaSangria()
		{
			if (!Sistema.UtilizaGaveta)
				return;

			if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Sangria_PDV_GavetaSangria_AbrirGaveta).Trim().ToLower() == "s")
				gaveta.Acionar();
		}

		/// <summary>
		/// Utilizado quando o caixa passa pela funcionalidade de Abertura de Caixa e utiliza o Troco Inicial na hora de realizar a mesma.
		/// Será rodado quando o perfil 'AberturaCaixa_Configuracoes_AbrirGaveta_PDV_GavetaTrocoInicial' estiver setado como SIM
		/// Serve para possibilitar que seja aberta a gaveta quando uma Abertura de Caixa é efetuada com Troco
		/// </summary>
		public static void AbrirGavetaAberturaCaixaTrocoInicial()
		{
			if (!Sistema.UtilizaGaveta)
				return;

			if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.AberturaCaixa_Configuracoes_AbrirGaveta_PDV_GavetaTrocoInicial).Trim().ToLower() == "s")
				gaveta.Acionar();
		}


		#endregion

		/// <summary>
		/// Tarefas executadas ao fechar o aplicativo PDV.
		/// </summary>
		/// <param name="finalizarSistema">Se true, o método assumirá que o PDV e o Sistema (Business) devem ser finalizados.</param>
		public static void Finalizar(bool finalizarSistema)
		{
			if (Sistema.ComunicacaoPFSOAInicializada)
				ComunicacaoPFSOA.EncerrarConexaoPFSOA();

			// Encerra a comunicação do PF CBI (ActiveX)
			Abastecimento.EncerrarConexaoPFCBI();

			// Encerrando o gerenciador do DTEF
			if (finalizarSistema && Sistema.DTEFInicializado)
				TEF.FinalizarDTEF();
		}

		#region PDV
		/// <summary>
		/// Recupera um PDV através do ID passado.
		/// </summary>
		public static Data.PDV RecuperarPorId(int numeroPDV)
		{
			var criteria = Sistema.Sessao.CreateCriteria(typeof(Data.PDV));
			// A missing id yields no object; the unproxy depth 3 covers the associations loaded
			// eagerly.
			criteria.Add(Restrictions.IdEq(numeroPDV));
			criteria.SetMaxResults(1);

			return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.PDV>(Sistema.Sessao, criteria, 3);
		}

		/// <summary>
		/// Recupera uma lista com os PDVs que efetuaram vendas nos últimos 7 dias.
		/// Considerando que, se um PDV não efetua uma venda há mais que 7 dias, é pq ele não está mais utilizando esse banco de dados.
		/// </summary>
		public static List<Data.PDV> RecuperarPDVsAtivosUsandoEsteBancoDados()
		{
			// The cutoff is midnight 7 days ago, so a terminal whose last sale fell earlier that
			// day is already dropped.
			var date = DateTime.Today.AddDays(-7);
			return Sistema.Sessao.CreateCriteria(typeof(Data.PDV))
				.Add(Restrictions.Ge("DataHoraUltimaVenda", date))
				.List<Data.PDV>().ToList();
		}

		/// <summary>
		/// Recupera os IDs dos PDVs que efetuaram vendas nos últimos 7 dias.
		/// Considerando que, se um PDV não efetua uma venda há mais que 7 dias, é pq ele não está mais utilizando esse banco de dados.
		/// </summary>
		public static List<int> RecuperarIdsPDVsAtivosUsandoEsteBancoDados(NHibernate.ISession sessao)
		{
			var date = DateTime.Today.AddDays(-7);
			// The sessao parameter is not used; the query always runs on Sistema.Sessao.
			var criteria = Sistema.Sessao.CreateCriteria(typeof(Data.PDV));
			criteria.SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.PDV)));
			criteria.SetProjection(Extensions.SetAlias("Id"));
			criteria.Add(Restrictions.Ge("DataHoraUltimaVenda", date));
			var listResultados = criteria.List<int>();
			// An empty result returns null and not an empty list, so callers must check for null.
			if (Util.IsNullOrEmpty(listResultados))
				return null;
			return listResultados.ToList();
		}

		/// <summary>
		/// Recupera os IDs dos PDVs que efetuaram vendas nos últimos 7 dias.
		/// Considerando que, se um PDV não efetua uma venda há mais que 7 dias, é pq ele não está mais utilizando esse banco de dados.
		/// </summary>
		public static List<int> RecuperarIdsPDVsAtivosUsandoEsteBancoDados()
		{
			// The session is cleared first so the ids come from the database and not from cached
			// entities.
			DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
			return RecuperarIdsPDVsAtivosUsandoEsteBancoDados(Sistema.Sessao);
		}
		#endregion

		#region Cálculos
		/// <summary>
		/// Calcula a quantidade desejada de acordo com os valores passados, usando truncamento de valores ao invés de arredondamento.
		/// </summary>
		public static double CalcularQuantidadeUsandoTruncamentoValores(double valorTotalItem, double precoUnitario)
		{
			var valorTotalItem2Dec = Math.Round(valorTotalItem, 2);
			// The first guess truncates the quantity to 3 decimals, so the truncated total can
			// only fall short; the loop raises it by 0.001 until the truncated total reaches the
			// 2-decimal target. Example: 50.00 at 5.899 gives 8.476, whose total truncates to
			// 49.99, so it steps to 8.477, which gives 50.00.
			var fator = Util.TruncarValor(valorTotalItem2Dec / precoUnitario, 3);

			while (Util.TruncarValor(precoUnitario * fator, 2) < valorTotalItem2Dec)
				fator = Math.Round(fator + 0.001, 3);

			// When no 3-decimal quantity hits the target exactly, the loop stops one step past it,
			// so this backs off one step and keeps the total at or below the target. A zero price
			// makes the first division infinite or NaN, so callers need a price above zero.
			if (Util.TruncarValor(precoUnitario * fator, 2) > valorTotalItem2Dec)
				fator = Math.Round(fator - 0.001, 3);

			return fator;
		}

		/// <summary>
		/// Calcula o preço unitário desejado de acordo com os valores passados, usando truncamento de valores ao invés de arredondamento.
		/// </summary>
		public static double CalcularPrecoUnitarioUsandoTruncamentoValores(double valorTotalItem, double qtd, int qtdCasasDecimais)
		{
			// Same search as for quantity, but on the price, at the given number of decimals. With
			// qtdCasasDecimais = 3 the step is 0.001; with 2 it is 0.01.
			var preco = Util.TruncarValor(valorTotalItem / qtd, qtdCasasDecimais);
			var add = 1.0 / Math.Pow(10, qtdCasasDecimais);

			// valorTotalItem is not rounded here, so a target with more than 2 decimals can never
			// equal a truncated 2-decimal product; the step back below then leaves the product
			// under it.
			while (Util.TruncarValor(qtd * preco, 2) < valorTotalItem)
				preco = Math.Round(preco + add, qtdCasasDecimais);

			if (Util.TruncarValor(qtd * preco, 2) > valorTotalItem)
				preco = Math.Round(preco - add, qtdCasasDecimais);

			return preco;
		}

		/// <summary>
		/// Realiza cálculo específico que é utilizado ao se emitir uma NFE. 
		/// Realiza o truncamento do preço unitário calculado, e depois verifica se o preço truncado multiplicado pela quantidade,
		/// arredondado em 2 casas decimais, bate com o valor do item. Caso não corresponda, realiza acréscimo de um preço unitário
		/// pequeno.
		/// Significa que: [PrecoUnitario] * [Quantidade] = [ValorTotalBrutoProdutos]
		/// </summary>
		public static double CalcularPrecoUnitarioParaNotaFiscalEletronica(double valorTotalItem, double quantidade, int qtdCasasDecimais)
		{
			var preco = Util.TruncarValor(valorTotalItem / quantidade, qtdCasasDecimais);
			// The step is never finer than 0.001, even when more than 3 decimals are asked for.
			// The price is then rounded to qtdCasasDecimais after each step.
			var add = Math.Max(0.001, 1.0 / Math.Pow(10, qtdCasasDecimais));

			// Unlike the two methods above, this compares the rounded product and not the
			// truncated one, so [PrecoUnitario] * [Quantidade] rounded to 2 decimals matches the
			// item total where the search lands on it.
			while (Math.Round((quantidade * preco), 2) < valorTotalItem)
				preco = Math.Round(preco + add, qtdCasasDecimais);

			if (Math.Round((quantidade * preco), 2) > valorTotalItem)
				preco = Math.Round(preco - add, qtdCasasDecimais);

			return preco;
		}
		#endregion

		/// <summary>
		/// Válida as regras para algumas formas de recebimento.
		/// </summary>
		public static bool ValidarValorPagamento(FormaPagamento formaPgto, GerenciadorTEF gerenciadorTEFVinculadoServicoPagamentoIntegrado, double valorPgto)
		{
			if (formaPgto.Classe == ClassesFormaPagamento.Credito && VendaAtual.Iniciada && VendaAtual.SaldoCreditoChequeDeterminante != null)
			{
				int codPerfilMaximoPermitidoNivelCheque = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Financeiro_CreditoCheque_ValorVendaPermitido));
				if (codPerfilMaximoPermitidoNivelCheque > 0 && !Cliente.VerificarAutorizacaoUtilizacaoCredito(TiposCredito.ChequesRestritoCliente, codPerfilMaximoPermitidoNivelCheque, valorPgto, VendaAtual, null, null, VendaAtual.Pagamentos.ToList()))
					return false;
			}
			return true;
		}

		#region Métodos internos

		/// <summary>
		/// Método que traz todos os PDVs Cadastrados, para Deleta-los ao efetuar o sincronismo.
		/// </summary>
		internal static List<Data.PDV> RecuperarTodos()
		{
			var criteria = Sistema.Sessao.CreateCriteria(typeof(Data.PDV));
			return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.PDV>(Sistema.Sessao, criteria, 2);
		}

		/// <summary>
		/// Traz a quantidade de PDVs Cadastrados e Ativos.
		/// </summary>
		internal static int RecuperarQtdPDVsCadastradosAtivos()
		{
			return Sistema.Sessao.QueryOver<Data.PDV>().Where(p => p.Ativo == true).RowCount();
		}
		#endregion

		#region Últimos Lançamentos Facilidade Cliente

		/// <summary>
		/// Recupera os ultimos lançamentos de um caixa e retorna em uma lista de LancamentoGenerico.
		/// Utilizado na tela do PDV (FrmUltimosLancamentos).
		/// </summary>
		public static List<LancamentoGenerico> RecuperarLancamentosCaixa(Data.Caixa caixa)
		{
			var inicio = DateTime.Now;
			CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando lançamentos realizados neste turno");

			//Limpa a sessão para recarregar o banco de dados novamente
			DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

			var listaVendasEncerradas = Venda.RecuperarVendasCaixaTelaUltimosLancamentos(caixa, true);
			var listaMovimentosCaixa = Caixa.RecuperarMovimentosCaixaTelaUltimosLancamentos(caixa);
			var listaAfericoes = Afericao.RecuperarAfericoesCaixa(caixa);
			var listaHaveres = Caixa.RecuperarHaveresAdiantamentosCaixa(caixa);
			var listaQuitacoes = Caixa.RecuperarQuitacoesCaixa(caixa);
			var listaTrocasFormasPgto = Pagamento.RecuperarTrocasFormasPagamentoCaixaTelaUltimosLancamentos(caixa);

			var lancamentos = new ListaLancamentosGenericos();
			lancamentos.AdicionarListaVendas(listaVendasEncerradas);
			lancamentos.AdicionarListaMovimentosCaixa(listaMovimentosCaixa);
			lancamentos.AdicionarListaAfericoes(listaAfericoes);
			lancamentos.AdicionarListaHaveres(listaHaveres);
			lancamentos.AdicionarListaQuitacoes(listaQuitacoes);
			lancamentos.AdicionarListaTrocasFormasPgto(listaTrocasFormasPgto);

			// Entries of every kind are merged and shown newest first.
			var listaLancamentos = lancamentos.OrderByDescending(l => l.DataHora).ToList();
			CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

			var fim = DateTime.Now;

			//Se for configurado para registrar logs adicionais, registra a seguir o tempo demorado.
			if (Sistema.GerarLogsAdicionais)
				Util.GerarLog(TiposLog.Informacao, "Acionada tela de últimos lançamentos. Tempo de recuperação dos dados (em segundos): " + (fim - inicio).TotalSeconds.ToString("0.000"));

			return listaLancamentos;
		}
		#endregion

		#region Expiração do Executável
		/// <summary>
		/// Método utilizado para validação de expiração do executavel.
		/// Calcula se a versão do executável está desatualizada a fim de facilitar a identificação do problema quando a mesma ocorrer, 
		/// pois a data de expiração de um executável irá variar de acordo com a data de geração do mesmo.
		/// </summary>
		/// <param name="idVenda">Numero da venda utilizada para dificultar a "padronização" das mensagens do executável.</param>
		/// <returns>Retorna false caso a versão já tenha expirado.</returns>
		public static bool ValidarDataExpiracaoExecutavel(int idVenda)
		{
			// The version expires 550 days after the build, or earlier if the assembly carries an
			// earlier special expiry date.
			var dataExpiracao = Sistema.DataHoraGeracaoExecutavel.AddDays(550);

			if (AssemblyExtraInfo.BuildSpecialExpiryDate < dataExpiracao)
				dataExpiracao = AssemblyExtraInfo.BuildSpecialExpiryDate;

			var msgExpiracao = string.Empty;
			var versaoValida = true;

			if (DateTime.Now >= dataExpiracao)
			{
				msgExpiracao = "Esta versão expirou! Entre em contato com a Melnorel e solicite a atualização!";
				versaoValida = false;
			}
			else
			{
				// Whole days from today's midnight. Within the final 10 days the warning appears
				// on every call.
				var diasRestantesExpiracao = dataExpiracao.Subtract(DateTime.Today).Days;

				if (diasRestantesExpiracao <= 10)
					msgExpiracao = string.Format("ATENÇÃO! Faltam {0} dias para a expiração dessa versão! Entre em contato com a Melnorel e solicite a atualização para não perder o acesso ao sistema!", diasRestantesExpiracao);
				else if (diasRestantesExpiracao <= 60)
				{
					// Quanto mais próxima a expiração, com mais frequência a mensagem é exibida
					var divisor = 0;

					// Remaining day counts of 31, 41 and 51 match no band and leave the divisor at
					// 0, so no warning is shown on those days.
					if (diasRestantesExpiracao <= 20)
						divisor = 2;
					else if (diasRestantesExpiracao <= 30)
						divisor = 3;
					else if (diasRestantesExpiracao > 31 && diasRestantesExpiracao <= 40)
						divisor = 4;
					else if (diasRestantesExpiracao > 41 && diasRestantesExpiracao <= 50)
						divisor = 5;
					else if (diasRestantesExpiracao > 51)
						divisor = 10;

					// The warning shows for sale ids that are multiples of the divisor, or for id
					// 0. Example: at 45 days left the divisor is 5, so sales 5, 10, 15 and so on
					// show it.
					if (divisor > 0 && (idVenda % divisor == 0 || idVenda == 0))
					{
						msgExpiracao = divisor <= 3
							? "ATENÇÃO! Esta versão precisa ser atualizada. Entre em contato com a Melnorel e solicite a atualização para não perder o acesso ao sistema!"
							: "ATENÇÃO! Esta versão precisa ser atualizada. Entre em contato com a Melnorel e solicite a atualização!";
					}
				}
			}

			if (!Util.IsNullOrEmpty(msgExpiracao))
				CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(msgExpiracao, TiposMensagem.Informacao);

			return versaoValida;
		}
		#endregion

		#region Ajuste de Quantidade para o PFWin

		public static double AcertarQuantidadeConformeCalculoPFWin(double quantidade, double precoUnitarioOriginal, TiposEntidadeItemVenda tipoEntidade)
		{
			var valorTotalBrutoItem = 0.00;
			return AcertarQuantidadeConformeCalculoPFWin(quantidade, precoUnitarioOriginal, out valorTotalBrutoItem, tipoEntidade);
		}

		public static double AcertarQuantidadeConformeCalculoPFWin(double quantidade, double precoUnitarioOriginal, out double valorTotalBrutoItem, TiposEntidadeItemVenda tipoEntidade)
		{
			// The gross total is always rounded to 2 decimals from the original quantity, even
			// when the quantity itself is left unchanged.
			valorTotalBrutoItem = Math.Round((quantidade * precoUnitarioOriginal), 2);

			var precisaCalcularValorTotalItem = Sistema.VerificarNecessidadeArredondarValorTotalItem(tipoEntidade);
			// The quantity is recalculated only when the item total is not rounded. It then
			// becomes the largest 3-decimal quantity whose truncated total does not exceed the
			// rounded gross total.
			if (!precisaCalcularValorTotalItem)
				quantidade = PDV.CalcularQuantidadeUsandoTruncamentoValores(valorTotalBrutoItem, precoUnitarioOriginal);

			return quantidade;
		}

		#endregion

		#region Eventos e TEF

		public static void DispararEventoSolicitacaoEncerramentoPDV(bool encerrarSistema)
		{
			EventoSolicitacaoEncerramento(encerrarSistema);
		}

		#endregion
	}
}
