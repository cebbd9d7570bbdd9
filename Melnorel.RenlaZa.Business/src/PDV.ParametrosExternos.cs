/*
 * Every method here is static and works through the shared Sistema and CacheDados state, not
 * through instance fields. The shift listing and the terminal lookup both clear the shared
 * database session before querying. The listing merges six kinds of entries into one list sorted
 * newest first. The settings loader sets each value to its default and then overrides it from the
 * config file, so the file only has to hold keys that differ from the defaults. The terminal
 * lookup keeps two dictionaries keyed by Cobertura id, so a positive answer can be reused for up
 * to 30 minutes before the database is queried again.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate.Criterion;
using Melnorel.RenlaZa.UI.Resources;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.IO;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
	/// <summary>
	/// Classe para lidar com o PDV.
	/// Na PFWin.NET os canais de comunicação do PDV estão na área do usuário do sistema que está em execução
	/// por esse motivo os métodos alocados dentro de PDV estão diretamente relacionados à camada de apresentação.
	/// </summary>
	public static partial class PDV
	{
		/// <summary>
		/// Builds the shift's entry list for the given register by running six queries, one for
		/// each entry kind, then merging and sorting the results. A progress status stays on screen
		/// while the queries run.
		/// </summary>
		public static List<LancamentoGenerico> RecuperarLancamentosCaixa(Melnorel.RenlaZa.Data.Caixa caixa)
		{
			// The start time is taken here and compared with the end time only for the optional
			// timing log below.
			DateTime dataHoraInicio = DateTime.Now;

			CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando lançamentos realizados neste turno");
			// Clears the shared session before the six reads so they all start from a fresh
			// session state.
			DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

			// Vendas/Cancelamentos
			List<Melnorel.RenlaZa.Data.Venda> vendas = Venda.RecuperarVendasCaixaTelaUltimosLancamentos(caixa, true);

			// Movimentos de Caixa (sangria/reforco)
			List<MovimentoCaixa> movimentosCaixa = Caixa.RecuperarMovimentosCaixaTelaUltimosLancamentos(caixa);

			// Aferições de encerrantes
			List<Melnorel.RenlaZa.Data.Afericao> afericoes = Afericao.RecuperarAfericoesCaixa(caixa);

			// Haveres e Adiantamentos
			List<HaverAdiantamento> haVeridos = Caixa.RecuperarHaveresAdiantamentosCaixa(caixa);

			// Quitações de Haveres e Devoluções
			List<Data.Quitacao> quitacoes = Caixa.RecuperarQuitacoesCaixa(caixa);

			// Trocas de Formas de Pagamento
			List<TrocaFormasPagamento> trocasPg = Pagamento.RecuperarTrocasFormasPagamentoCaixaTelaUltimosLancamentos(caixa);

			// ListaLancamentosGenericos turns each source list into LancamentoGenerico entries, so
			// the different entry kinds can be sorted together by DataHora.
			ListaLancamentosGenericos movimentacao = new ListaLancamentosGenericos();

			movimentacao.AdicionarListaVendas(vendas);
			movimentacao.AdicionarListaMovimentosCaixa(movimentosCaixa);
			movimentacao.AdicionarListaAfericoes(afericoes);
			movimentacao.AdicionarListaHaveres(haVeridos);
			movimentacao.AdicionarListaQuitacoes(quitacoes);
			movimentacao.AdicionarListaTrocasFormasPgto(trocasPg);

			// LINQ OrderByDescending is a stable sort, so entries with the same DataHora keep the
			// order they were added in. For example, a sale and a cash movement stamped at the
			// same second list the sale first, because sales are added first.
			List<LancamentoGenerico> lancamentosOrdenados = movimentacao.OrderByDescending(l => l.DataHora).ToList();

			CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

			DateTime dataHoraFim = DateTime.Now;
			// Logged only when extra logging is on. The format "0.000" keeps three decimals, so an
			// elapsed time of 0.4567 s is written as 0.457.
			if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Erro, "Acionada tela de últimos lançamentos. Tempo de recuperação dos dados (em segundos): " + (dataHoraFim - dataHoraInicio).TotalSeconds.ToString("0.000"));

			return lancamentosOrdenados;
		}

		
		/// <summary>
		/// Returns false only when the build has already expired; the warnings shown before that
		/// leave the result true. idVenda controls how often a warning appears: the further away
		/// expiry is, the rarer the warning.
		/// </summary>
		public static bool ValidarDataExpiracaoExecutavel(int idVenda)
		{
			// The expiry is 550 days after the executable's generation time, unless
			// BuildSpecialExpiryDate is earlier, in which case that date is used.
			DateTime dataExpiracao = Sistema.DataHoraGeracaoExecutavel.AddDays(550);
			if (AssemblyExtraInfo.BuildSpecialExpiryDate < dataExpiracao)
				dataExpiracao = AssemblyExtraInfo.BuildSpecialExpiryDate;
			string msg = string.Empty;
			bool Sucess = true;
			int resto = 0;
			// This compares against the current time of day, so the build expires at the exact
			// moment it reaches dataExpiracao, not at midnight.
			if (DateTime.Now >= dataExpiracao)
			{
				msg = "Esta versão expirou! Entre em contato com a Beltaro e solicite a atualização!";
				Sucess = false;
			}
			else
			{
				// The days are counted from today's midnight and the fraction is dropped. If
				// expiry is ten calendar days ahead at 15:00, the span is 10 days 15 hours and
				// Days gives 10.
				int diasRestantes = dataExpiracao.Subtract(DateTime.Today).Days;
				//Caso falte 10 dias ou menos exibe a mensagem a seguir
				if (diasRestantes <= 10) msg = string.Format("ATENÇÃO! Faltam {0} dias para a expiração dessa versão! Entre em contato com a Beltaro e solicite a atualização para não perder o acesso ao sistema!", diasRestantes);
				//Caso falte entre 10 a 60 dias mas, uma mensagem é exibda por divisão. EX: Ao dividir o idVenda porr 3 e o resto for igual a zero a mensagem será exibida caso contrario não será exibida a mensagem
				else if ((diasRestantes > 10) && (diasRestantes <= 60))
				{
					// Inside 11 to 60 days left, the warning fires when idVenda is divisible by a
					// step that grows with the days left: 2 for 11–20, 3 for 21–30, 4 for 31–40, 5
					// for 41–50, 10 for 51–60. For example, with 25 days left, sale 9 shows the
					// warning and sale 10 does not. Beyond 60 days no message is built.
					if ((diasRestantes > 10) && (diasRestantes <= 20))
					{
						// In C# the % remainder of a negative id keeps the sign, so -4 % 2 is 0
						// and still shows the warning. An id of 0 always shows it.
						resto = idVenda % 2;
						if (resto.Equals(0) || idVenda.Equals(0)) msg = "ATENÇÃO! Esta versão precisa ser atualizada. Entre em contato com a Beltaro e solicite a atualização para não perder o acesso ao sistema!";
						else msg = string.Empty;
					}
					else if ((diasRestantes > 20) && (diasRestantes <= 30))
					{
						resto = idVenda % 3;
						if (resto.Equals(0) || idVenda.Equals(0)) msg = "ATENÇÃO! Esta versão precisa ser atualizada. Entre em contato com a Beltaro e solicite a atualização para não perder o acesso ao sistema!";
						else msg = string.Empty;
					}
					else if ((diasRestantes > 30) && (diasRestantes <= 40))
					{
						resto = idVenda % 4;
						if (resto.Equals(0) || idVenda.Equals(0)) msg = "ATENÇÃO! Esta versão precisa ser atualizada. Entre em contato com a Beltaro e solicite a atualização!";
						else msg = string.Empty;
					}
					else if ((diasRestantes > 40) && (diasRestantes <= 50))
					{
						resto = idVenda % 5;
						if (resto.Equals(0) || idVenda.Equals(0)) msg = "ATENÇÃO! Esta versão precisa ser atualizada. Entre em contato com a Beltaro e solicite a atualização!";
						else msg = string.Empty;
					}
					else if ((diasRestantes > 50) && (diasRestantes <= 60))
					{
						resto = idVenda % 10;
						if (resto.Equals(0) || idVenda.Equals(0)) msg = "ATENÇÃO! Esta versão precisa ser atualizada. Entre em contato com a Beltaro e solicite a atualização!";
						else msg = string.Empty;
					}
				}
			}

			if (!msg.IsNullOrEmpty())
			{
				// A normal terminal shows the message and waits for the operator. When
				// CacheDados.ExecutandoAplicativoPOSWiFi is set, the message only goes to the log,
				// prefixed with Sistema.VersaoSmartPos.
				if (!CacheDados.ExecutandoAplicativoPOSWiFi)
					CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(msg, TiposMensagem.Aviso);
				else
				{
					if (CacheDados.ExecutandoAplicativoPOSWiFi)
						CacheDados.gravaLogSmartPos(Sistema.VersaoSmartPos + ": SmartPOS/PDV - " + msg);
				}
			}
			return Sucess;
		}

		/// <summary>
		/// Same calculation as the overload below, for callers that do not need the gross item
		/// total.
		/// </summary>
		public static double AcertarQuantidadeConformeCalculoPFWin(double quantidade, double precoUnitarioOriginal, TiposEntidadeItemVenda tipoEntidade)
		{
			double valorTotalBrutoItem = 0;
			return AcertarQuantidadeConformeCalculoPFWin(quantidade, precoUnitarioOriginal, out valorTotalBrutoItem, tipoEntidade);
		}
		/// <summary>
		/// Computes the gross total rounded to cents. It changes the quantity only when
		/// VerificarNecessidadeArredondarValorTotalItem returns false for this entity type.
		/// </summary>
		public static double AcertarQuantidadeConformeCalculoPFWin(double quantidade, double precoUnitarioOriginal, out double valorTotalBrutoItem, TiposEntidadeItemVenda tipoEntidade)
		{
			// Math.Round with two digits uses the default to-even midpoint rule. For example,
			// 10.333 × 5.999 = 61.987667, which becomes 61.99.
			valorTotalBrutoItem = Math.Round(quantidade * precoUnitarioOriginal, 2);

			if (!Sistema.VerificarNecessidadeArredondarValorTotalItem(tipoEntidade, false))
			{
				// The quantity is derived back from the rounded total and the unit price, so the
				// quantity returned matches the total already fixed above. The out total itself is
				// not changed here.
				quantidade = CalcularQuantidadeUsandoTruncamentoValores(valorTotalBrutoItem, precoUnitarioOriginal);
			}
			return quantidade;
		}

		/// <summary>
		/// Forwards the flag unchanged to EventoSolicitacaoEncerramento.
		/// </summary>
		public static void DispararEventoSolicitacaoEncerramentoPDV(bool encerrarSistema)
		{
			EventoSolicitacaoEncerramento(encerrarSistema);
		}

		/// <summary>
		/// Loads the terminal settings from cfwin.cfg in the executable folder, read as UTF-8. If
		/// the file is missing or unreadable, File.ReadAllText throws and no setting is changed.
		/// Each setting gets its default first and is then overridden when its key has a non-blank
		/// value, so a key that is absent falls back to the default on every call.
		/// </summary>
		public static void EfetuarLeituraParametrosExternos()
		{
			String caminho = Path.Combine(Util.PastaExecutavel, "cfwin.cfg");
			// Despite its name, TelefonePDV holds the whole file text, which is split into lines
			// below.
			String TelefonePDV = File.ReadAllText(caminho, Encoding.UTF8);
			// Windows line breaks become '\n' and any lone '\r' is dropped, so the split gives
			// clean lines. For example, "A=1\r\nB=2" becomes the lines "A=1" and "B=2".
			TelefonePDV = TelefonePDV.Replace("\r\n", "\n").Replace("\r", "");
			string[] arquivo = TelefonePDV.Split('\n');

			//Limite de arredondamento
			Sistema.ValorLimiteDescontoArredondamento = 0.20;
			// LerCFG looks the key up among the split lines. Every setting below is read the same
			// way, through the reused variable limite.
			string limite = Util.LerCFG(arquivo, "Limite Arredondamento");
			if (!Util.IsNullOrTrimEmpty(limite)) Sistema.ValorLimiteDescontoArredondamento = Util.ToDouble(limite);

			//Limite de troco em dinheiro
			Sistema.ValorLimiteTrocoDinheiro = 5000.00;
			limite = Util.LerCFG(arquivo, "Limite Troco Dinheiro");
			if (!Util.IsNullOrTrimEmpty(limite)) Sistema.ValorLimiteTrocoDinheiro = Util.ToDouble(limite);

			// Lista de parametros a desabilitar - TEF Dedicado
			string listaParametrosDesabilitar = Util.LerCFG(arquivo, "Parametros Desabilitados Tef Dedicado");
			// Unlike the other settings, this one has no default. When the key is empty, the
			// previous value of ParametrosDesabilitadosTefDedicado is kept.
			if (!Util.IsNullOrEmpty(listaParametrosDesabilitar))
			{
				// Brackets are added only where they are missing, and a ";" is always appended.
				// For example, "a;b" becomes "[a;b];" and "[a;b]" becomes "[a;b];".
				if (!listaParametrosDesabilitar.Trim().StartsWith("["))
					listaParametrosDesabilitar = "[" + listaParametrosDesabilitar;
				if (!listaParametrosDesabilitar.TrimEnd().EndsWith("]"))
					listaParametrosDesabilitar = listaParametrosDesabilitar + "]";
				Sistema.ParametrosDesabilitadosTefDedicado = listaParametrosDesabilitar + ";";
			}

			// Tempo mínimo entre leitura de código de produtos iguais
			Sistema.TempoMinimoEntreLeituraCodigoProdutosEmMilisegundos = 500;
			limite = Util.LerCFG(arquivo, "Tempo Minimo Entre Leitura Codigo Produtos Iguais");
			if (!Util.IsNullOrTrimEmpty(limite)) Sistema.TempoMinimoEntreLeituraCodigoProdutosEmMilisegundos = Util.ToInt32(limite);

			// Desabilitar integração com o Cielo Premia
			limite = Util.LerCFG(arquivo, "Habilitar Cielo Premia");
			if (!Util.IsNullOrTrimEmpty(limite))
			{
				// The value is lowercased, trimmed and has its accents removed, so "False", " não
				// " and "NAO" all disable this. Any other non-blank text, including a typo,
				// enables it, and so does a missing key.
				if ((limite.ToLower().Trim() == "false") || (Util.RemoverAcentos(limite.ToLower().Trim()) == "nao"))
					Sistema.HabilitarProgramaCieloPremia = false;
				else
					Sistema.HabilitarProgramaCieloPremia = true;
			}
			else
				Sistema.HabilitarProgramaCieloPremia = true;

			// Segundos de espera para renovar a licença via internet
			Sistema.SegundosTimeoutRenovacaoLicencaViaInternet = 15;
			limite = Util.LerCFG(arquivo, "Segundos Espera Renovação Licença Via Internet");
			if (!Util.IsNullOrTrimEmpty(limite)) Sistema.SegundosTimeoutRenovacaoLicencaViaInternet = Util.ToInt32(limite);

			// Habilitar/Desabilitar requisição assíncrona para alterar preço na automação das bombas.
			limite = Util.LerCFG(arquivo, "Habilitar Alteração Assíncrona Preços Automação Bombas");
			// Same false/não rule as above: only those two words disable it, and anything else, or
			// a missing key, leaves it enabled.
			if (!Util.IsNullOrTrimEmpty(limite))
			{
				if ((limite.ToLower().Trim() == "false") || (Util.RemoverAcentos(limite.ToLower().Trim()) == "nao"))
					Sistema.HabilitarAlteracaoAssincronaPrecosAutomacaoBombas = false;
				else
					Sistema.HabilitarAlteracaoAssincronaPrecosAutomacaoBombas = true;
			}
			else
				Sistema.HabilitarAlteracaoAssincronaPrecosAutomacaoBombas = true;

			// Segundos de espera para alteração de preços na automação de bombas
			Sistema.SegundosTimeoutAlteracaoPrecosAutomacaoBombas = 60;
			limite = Util.LerCFG(arquivo, "Segundos Espera Alteração Preços Automação Bombas");
			if (!Util.IsNullOrTrimEmpty(limite)) Sistema.SegundosTimeoutAlteracaoPrecosAutomacaoBombas = Util.ToInt32(limite);

			// Segundos de timeout para chamada do encerramento da conexão remota VNC.
			Sistema.SegundosTimeoutConexaoRemotaVNC = 15;
			limite = Util.LerCFG(arquivo, "Segundos Espera Conexão Remota VNC");
			if (!Util.IsNullOrTrimEmpty(limite)) Sistema.SegundosTimeoutConexaoRemotaVNC = Util.ToInt32(limite);

			// Qtd Clientes Cadastrados Ativos para aplicar tratamento especial nas pesquisas
			Sistema.QtdClientesCadastradosParaAtivarTratamentoEspecialPesquisas = 10000;
			limite = Util.LerCFG(arquivo, "Qtd Clientes Cadastrados Ativos Para Ativar Tratamento Especial Nas Pesquisas");
			if (!Util.IsNullOrTrimEmpty(limite)) Sistema.QtdClientesCadastradosParaAtivarTratamentoEspecialPesquisas = Util.ToInt32(limite);

			// Segundos de timeout para acesso LEITURA BD PFWin para realizar replicação na inicialização com conexão direta e na terminalização com fechamento do caixa.
			Sistema.SegundosTimeoutAcessoBDPFWinReplicacaoConexaoDiretaLeitura = 7;
			limite = Util.LerCFG(arquivo, "Segundos Timeout Acesso BD PFWin Replicação Conexão Direta (Leitura)");
			if (!Util.IsNullOrTrimEmpty(limite)) Sistema.SegundosTimeoutAcessoBDPFWinReplicacaoConexaoDiretaLeitura = Util.ToInt32(limite);

			// Segundos de timeout para acesso GRAVAÇÃO BD PFWin para realizar replicação na inicialização com conexão direta e na terminalização com fechamento do caixa.
			Sistema.SegundosTimeoutAcessoBDPFWinReplicacaoConexaoDiretaGravacao = 30;
			limite = Util.LerCFG(arquivo, "Segundos Timeout Acesso BD PFWin Replicação Conexão Direta (Gravação)");
			if (!Util.IsNullOrTrimEmpty(limite)) Sistema.SegundosTimeoutAcessoBDPFWinReplicacaoConexaoDiretaGravacao = Util.ToInt32(limite);

			// Only positive integers replace the default of 2, so "0" or "-3" keep 2.
			Sistema.ModoAtualizacaoParalelaTela = 2;
			limite = Util.LerCFG(arquivo, "Modo Atualizar Tela");
			if ((!limite.IsNullOrTrimEmpty()) && (limite.Trim().ToInt32() > 0)) Sistema.ModoAtualizacaoParalelaTela = limite.Trim().ToInt32();

			Sistema.EstabelecimentoIncluidoProgramaConcessaoCreditosDF = true;
			limite = Util.LerCFG(arquivo, "Estabelecimento Incluido Programa Concessao Creditos Distrito Federal");
			// The default is already true, so only an explicit false or não turns this off.
			if (!Util.IsNullOrTrimEmpty(limite))
			{
				if ((limite.ToLower().Trim() == "false") || (Util.RemoverAcentos(limite.ToLower().Trim()) == "nao"))
					Sistema.EstabelecimentoIncluidoProgramaConcessaoCreditosDF = false;
			}

			//Qtd Maxima de Abastecimentos Pendentes Simultaneos
			Sistema.QuantidadeMaximaAbastecimentosPendentesSimultaneos = 500;
			limite = Util.LerCFG(arquivo, "Qtd Maxima Abastecimentos Pendentes Simultaneos");
			if ((!limite.IsNullOrTrimEmpty()) && (limite.Trim().ToInt32() > 0)) Sistema.QuantidadeMaximaAbastecimentosPendentesSimultaneos = limite.Trim().ToInt32();

			//Encoding para a requidição SAT
			Sistema.UsarUTF8ComunicacaoSAT = true;
			limite = Util.LerCFG(arquivo, "Usar Encoding Padrao Para Comunicacao SAT");
			// The meaning is inverted here: true or sim for "use the default encoding" turns UTF-8
			// off for SAT communication. Any other value keeps UTF-8.
			if (!Util.IsNullOrTrimEmpty(limite))
			{
				if ((limite.ToLower().Trim() == "true") || (Util.RemoverAcentos(limite.ToLower().Trim()) == "sim"))
					Sistema.UsarUTF8ComunicacaoSAT = false;
			}

			Sistema.SubstituirCSTPisCofins05 = false;
			limite = Util.LerCFG(arquivo, "Trocar CST PIS COFINS 05");
			// The default is off. Only true or sim, with accents removed, turns it on.
			if (!Util.IsNullOrTrimEmpty(limite))
			{
				if ((limite.ToLower().Trim() == "true") || (Util.RemoverAcentos(limite.ToLower().Trim()) == "sim"))
					Sistema.SubstituirCSTPisCofins05 = true;
			}

			Sistema.QtdChequesTrocoConsultadosPFWin = 1500;
			limite = Util.LerCFG(arquivo, "Qtd Cheques Troco Consultados PFWin");
			// Only positive counts are accepted, so 0 or a negative value keeps 1500.
			if ((!limite.IsNullOrTrimEmpty()) && (Util.ToInt32(limite) > 0))
				Sistema.QtdChequesTrocoConsultadosPFWin = Util.ToInt32(limite);

			Sistema.OrdenacaoChequesTrocoConsultadosPFWin = 0;
			limite = Util.LerCFG(arquivo, "Ordenacao Cheques Troco Consultados PFWin");
			// Unlike the count above, any integer is taken here, including 0 or a negative number.
			if (!Util.IsNullOrTrimEmpty(limite)) Sistema.OrdenacaoChequesTrocoConsultadosPFWin = Util.ToInt32(limite);

			Sistema.PeriodoEmMesesChequesTrocoConsultadosPFWin = 36;
			limite = Util.LerCFG(arquivo, "Periodo Em Meses Cheques Troco Consultados PFWin");
			// Any integer replaces the default of 36 months, including 0.
			if (!Util.IsNullOrTrimEmpty(limite)) Sistema.PeriodoEmMesesChequesTrocoConsultadosPFWin = Util.ToInt32(limite);

			// Integração Dotz
			Sistema.URLWebServiceDotzSessionManager = String.Empty;
			limite = Util.LerCFG(arquivo, "URL WS Dotz SessionManager");
			if (!Util.IsNullOrTrimEmpty(limite)) Sistema.URLWebServiceDotzSessionManager = limite;

			Sistema.URLWebServiceDotzEarnManager = String.Empty;
			limite = Util.LerCFG(arquivo, "URL WS Dotz EarnManager");
			if (!Util.IsNullOrTrimEmpty(limite)) Sistema.URLWebServiceDotzEarnManager = limite;

			Sistema.DotzApplicationCode = String.Empty;
			limite = Util.LerCFG(arquivo, "Dotz Application Code");
			if (!Util.IsNullOrTrimEmpty(limite)) Sistema.DotzApplicationCode = limite;

			Sistema.UsarCentralizacaoAssincronaJanelas = false;
			limite = Util.LerCFG(arquivo, "Centralizacao Assincrona Janelas");
			// This check has no accent removal; it accepts only "true" or "sim" after lowercasing
			// and trimming.
			if (!Util.IsNullOrTrimEmpty(limite) && (limite.ToLower().Trim() == "true" || limite.ToLower().Trim() == "sim"))
				Sistema.UsarCentralizacaoAssincronaJanelas = true;

			// Segundos timeout conexão PFSOA
			CacheDados.SegundosTimeoutMetodos_PFSOA = 30;
			limite = Util.LerCFG(arquivo, "Segundos Timeout Conexao PFSOA");
			// These two timeouts are stored in CacheDados, not Sistema, and any integer is
			// accepted for them.
			if (!Util.IsNullOrTrimEmpty(limite)) CacheDados.SegundosTimeoutMetodos_PFSOA = Util.ToInt32(limite);

			CacheDados.SegundosTimeoutMetodos_PFSOA_Assinatura_XMLs = 600;
			limite = Util.LerCFG(arquivo, "Segundos Timeout Conexao PFSOA Assinatura XMLs");
			if (!Util.IsNullOrTrimEmpty(limite)) CacheDados.SegundosTimeoutMetodos_PFSOA_Assinatura_XMLs = Util.ToInt32(limite);

			CacheDados.UtilizarModuloTicketCarSiTefAntigo = false;
			limite = Util.LerCFG(arquivo, "Utilizar Modulo Ticket Car SiTef Antigo");
			if (!Util.IsNullOrTrimEmpty(limite))
			{
				// Only true or sim switches to the alternative module; the default is false.
				if ((limite.ToLower().Trim() == "true") || (Util.RemoverAcentos(limite.ToLower().Trim()) == "sim"))
					CacheDados.UtilizarModuloTicketCarSiTefAntigo = true;
			}

			Sistema.ImprimirCodigosAntesDescricaoItemCupomFiscal = true;
			limite = Util.LerCFG(arquivo, "Imprimir Codigos Antes Descricao Item Cupom Fiscal");
			if (!Util.IsNullOrTrimEmpty(limite))
			{
				// The default is true; only false or não, with accents removed, turns it off.
				if ((limite.ToLower().Trim() == "false") || (Util.RemoverAcentos(limite.ToLower().Trim()) == "nao"))
					Sistema.ImprimirCodigosAntesDescricaoItemCupomFiscal = false;
			}

			// Dados Adicionais Retira/Entrega Com Motorista
			Sistema.IncluirDadosMotoristaVeiculoNaNFCe = false;
			limite = Util.LerCFG(arquivo, "Incluir dados do motorista/veiculo na NFCe");
			if (!Util.IsNullOrTrimEmpty(limite))
			{
				// Only "true" or "sim" enable this. There is no accent removal, which this check
				// does not need.
				if ((limite.ToLower().Trim() == "true") || (limite.ToLower().Trim() == "sim"))
					Sistema.IncluirDadosMotoristaVeiculoNaNFCe = true;
			}

			// Usar a nova chave do BeltaroInvoicy ao invés da antiga (o arquivo pode estar sem extensão ou com extensão .txt
			Sistema.UsarNovaChaveParceiroBeltaroInvoiCy = File.Exists(Path.Combine(Util.PastaExecutavel, "UsarNovaChaveBeltaroInvoicy.cfg")) || File.Exists(Path.Combine(Util.PastaExecutavel, "UsarNovaChaveBeltaroInvoicy.cfg.txt"));

			// Emitir CFeSAT pelo MIDe
			Melnorel.RenlaZa.Data.CacheDados.EmitirCFeSATPeloMIDe = false;
			limite = Util.LerCFG(arquivo, "Emitir CFeSAT pelo MIDe");
			if (!Util.IsNullOrTrimEmpty(limite))
			{
				if ((limite.ToLower().Trim() == "true") || (limite.ToLower().Trim() == "sim"))
					Melnorel.RenlaZa.Data.CacheDados.EmitirCFeSATPeloMIDe = true;
			}

			// Número de casas decimais para arredondamento de quantidade devido a cupons e comprovantes de transações com cartões voucher misto
			Melnorel.RenlaZa.Data.CacheDados.NumeroCasasDecimaisQtdeCartaoCombustivelSitef = 0;
			limite = Util.LerCFG(arquivo, "Numero casas decimais qtde cartao combustivel sitef");
			// Any integer overrides the default of 0 decimal places.
			if (!Util.IsNullOrTrimEmpty(limite)) Melnorel.RenlaZa.Data.CacheDados.NumeroCasasDecimaisQtdeCartaoCombustivelSitef = Util.ToInt32(limite);

			// Parâmetros da atualização automática
			Sistema.HorasAdiarAtualizacaoAutomatica = 3;
			Sistema.HorasIntervaloMaximoVerificacaoCompletaAtualizacaoAutomatica = 6;
			Sistema.MinutosIntervaloMinimoVerificacaoCompletaAtualizacaoAutomatica = 10;
			if (Sistema.ModoDesenvolvimento)
			{
				//Minutos Adiar Atualizacao Automatica
				limite = Util.LerCFG(arquivo, "Minutos Adiar Atualizacao Automatica");
				// The config gives minutes, which are converted to hours and rounded to two
				// decimals. For example, 90 becomes 1.5 and 20 becomes 0.33.
				if (!Util.IsNullOrTrimEmpty(limite)) Sistema.HorasAdiarAtualizacaoAutomatica = Math.Round(Util.ToDouble(limite) / 60, 2);

				//Minutos Intervalo Verificacao Completa Atualizacao Automatica
				limite = Util.LerCFG(arquivo, "Minutos Intervalo Verificacao Completa Atualizacao Automatica");
				if (!Util.IsNullOrTrimEmpty(limite)) Sistema.HorasIntervaloMaximoVerificacaoCompletaAtualizacaoAutomatica = Math.Round(Util.ToDouble(limite) / 60, 2);

				//"Minutos Intervalo Minimo Verificacao Completa Atualizacao Automatica"
				limite = Util.LerCFG(arquivo, "Minutos Intervalo Minimo Verificacao Completa Atualizacao Automatica");
				// This value stays in minutes, so no conversion is done.
				if (!Util.IsNullOrTrimEmpty(limite)) Sistema.MinutosIntervaloMinimoVerificacaoCompletaAtualizacaoAutomatica = Util.ToInt32(limite);
			}

			Melnorel.RenlaZa.Data.CacheDados.FormatoRequisicaoPFSOA = FormatoRequisicaoPFSOA.JSON;
			limite = Util.LerCFG(arquivo, "Formato Requisicao PFSOA");
			// JSON stays the format unless the value parses to exactly the integer of
			// FormatoRequisicaoPFSOA.XML; any other number keeps JSON.
			if ((!limite.IsNullOrTrimEmpty()) && (limite.Trim().ToInt32() == (int) FormatoRequisicaoPFSOA.XML))
				Melnorel.RenlaZa.Data.CacheDados.FormatoRequisicaoPFSOA = FormatoRequisicaoPFSOA.XML;

			// Desativar integração com a administração remota do PDV/SmartPOS (apenas em desenvolvimento)
			Sistema.DesativarIntegracaoAdministracaoRemotaVersaoTestes = false;
			// The remote administration switch is read only in development mode; otherwise it is
			// forced to false.
			if (Sistema.ModoDesenvolvimento)
			{
				limite = Util.LerCFG(arquivo, "Desativar Integracao ADM Remota");
				if (!Util.IsNullOrTrimEmpty(limite))
				{
					if ((limite.ToLower().Trim() == "true") || (limite.ToLower().Trim() == "sim"))
						Sistema.DesativarIntegracaoAdministracaoRemotaVersaoTestes = true;
				}
			}
		}

		/// <summary>
		/// Returns the id of the terminal that should close the pump meter readings for the current
		/// Cobertura, or 0 if none can be found. It throws when no terminal exists at all, or none
		/// exists for the area. While processandoReplicacao is true, it shows no messages and logs
		/// under Sincronizacao.
		/// </summary>
		public static int RecuperarIdPDVResponsavelFechamentoEncerrantes(bool processandoReplicacao)
		{
			// A PDA instance never takes part in this choice and always gets 0.
			if (CacheDados.ExecutandoAplicativoPDA)
				return 0;

			TiposLog tipoLog = processandoReplicacao ? TiposLog.Sincronizacao : TiposLog.Erro;

			// The two static dictionaries are created on first use and then kept across calls.
			// They hold one entry per Cobertura id.
			if (dataHoraUltimaVerificacaoPDVResponsavelFechamentoEncerrantes_PorCobertura == null)
				dataHoraUltimaVerificacaoPDVResponsavelFechamentoEncerrantes_PorCobertura = new Dictionary<int, DateTime>();

			if (idPDVResponsavelFechamentoEncerrantes_PorCobertura == null)
				idPDVResponsavelFechamentoEncerrantes_PorCobertura = new Dictionary<int, int>();

			// A cached id is reused only when the area id is positive, the entry is less than 30
			// minutes old and the stored id is positive. A cached 0 therefore always leads to a
			// new query.
			if ((Sistema.Cobertura != null) && (Sistema.Cobertura.Id > 0) &&
				(dataHoraUltimaVerificacaoPDVResponsavelFechamentoEncerrantes_PorCobertura.ContainsKey(Sistema.Cobertura.Id)) &&
				(DateTime.Now.Subtract(dataHoraUltimaVerificacaoPDVResponsavelFechamentoEncerrantes_PorCobertura[Sistema.Cobertura.Id]).TotalMinutes < 30d) &&
				(idPDVResponsavelFechamentoEncerrantes_PorCobertura.ContainsKey(Sistema.Cobertura.Id)) &&
				(idPDVResponsavelFechamentoEncerrantes_PorCobertura[Sistema.Cobertura.Id] > 0))
			{
				if (Sistema.GerarLogsAdicionais) Util.GerarLog(tipoLog, string.Format("PDV responsável pelo fechamento dos encerrantes na cobertura {0} (em cache): {1}", Sistema.Cobertura.Id, idPDVResponsavelFechamentoEncerrantes_PorCobertura[Sistema.Cobertura.Id]));
				return idPDVResponsavelFechamentoEncerrantes_PorCobertura[Sistema.Cobertura.Id];
			}
			else
			{
				// The session is cleared so that the DataHoraUltimaVenda values compared below
				// come from a fresh read.
				DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

				NHibernate.ICriteria criteria = Sistema.Sessao.CreateCriteria<Melnorel.RenlaZa.Data.PDV>();
				List<Melnorel.RenlaZa.Data.PDV> listaPDVs = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Melnorel.RenlaZa.Data.PDV>(Sistema.Sessao, criteria, 2);
				// A null list shows a message outside replication, logs and throws. An empty list
				// passes this check but throws at the next check, because no most-recent terminal
				// is found.
				if (listaPDVs == null)
				{
					if (!processandoReplicacao) CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Não existem PDVs cadastrados no PFWin.\r\nAcerte o cadastro e reinicie o sistema.", TiposMensagem.Erro);
					string msgErro = "ERRO: Não existem PDVs cadastrados no PFWin";
					Util.GerarLog(tipoLog, msgErro);
					throw new Exception(msgErro);
				}

				List<Melnorel.RenlaZa.Data.PDV> listaPDVsMarcados = new List<Melnorel.RenlaZa.Data.PDV>();
				int idPDVMarcado = 0;
				Melnorel.RenlaZa.Data.PDV pdvComVendaMaisRecente = null;
				foreach (Melnorel.RenlaZa.Data.PDV pdv in listaPDVs)
				{
					// Outside replication, the freshly loaded record of this terminal is
					// registered again into Sistema.
					if (!processandoReplicacao && (Sistema.PDV != null) && (pdv.Id == Sistema.PDV.Id))
						Sistema.RegistrarPDV(pdv);

					// When no valid area is set, every terminal is considered; otherwise only
					// terminals in the current Cobertura are.
					if ((Sistema.Cobertura == null) || (Sistema.Cobertura.Id <= 0) || (pdv.Cobertura != null && Sistema.Cobertura != null && pdv.Cobertura.Id == Sistema.Cobertura.Id))
					{
						// The strict < comparison means that, of two terminals with equal
						// last-sale times, the first in query order is kept.
						if ((pdvComVendaMaisRecente == null) || (pdvComVendaMaisRecente.DataHoraUltimaVenda < pdv.DataHoraUltimaVenda))
							pdvComVendaMaisRecente = pdv;

						if (pdv.ResponsavelFechamentoEncerrantes)
							listaPDVsMarcados.Add(pdv);
					}
				}

				if (pdvComVendaMaisRecente == null)
				{
					if (!processandoReplicacao) CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("ATENÇÃO! Não existem PDVs cadastrados no PFWin para esta cobertura.\r\nAcerte o cadastro e reinicie o sistema.", TiposMensagem.Erro);
					string msgErro = "ERRO: Não existem PDVs cadastrados no PFWin para esta cobertura";
					Util.GerarLog(tipoLog, msgErro);
					throw new Exception(msgErro);
				}

				// Capturando o ID do PDV que efetuou a venda mais recentemente dentre os marcados como responsável pelo fechamento dos encerrantes
				if (listaPDVsMarcados.Count > 1)
				{
					Melnorel.RenlaZa.Data.PDV pdv = obterPDVRealizouVendaMaisRecente(listaPDVsMarcados);
					if (pdv != null)
					{
						idPDVMarcado = pdv.Id;
						if (Sistema.GerarLogsAdicionais) Util.GerarLog(tipoLog, "Dentre os PDVs marcados como 'Responsável pelos encerrantes', o que tem venda mais recente é o " + idPDVMarcado.ToString());
					}
					else
					{
						if (Sistema.GerarLogsAdicionais) Util.GerarLog(tipoLog, "Dentre os PDVs marcados como 'Responsável pelos encerrantes', nenhum realizou nenhuma venda");
					}
				}
				else if (listaPDVsMarcados.Count == 1)
				{
					// A single marked terminal is accepted only when its last sale is after the
					// fixed cutoff date, which is taken to mean it has sold in this database.
					if (listaPDVsMarcados[0].DataHoraUltimaVenda > new DateTime(2015, 1, 1))
					{
						idPDVMarcado = listaPDVsMarcados[0].Id;
						if (Sistema.GerarLogsAdicionais) Util.GerarLog(tipoLog, "PDV marcado como 'Responsável pelos encerrantes': " + idPDVMarcado.ToString());
					}
					else
					{
						// During replication, a marked terminal with no sale after the cutoff is
						// still accepted if it belongs to the current positive area.
						if (processandoReplicacao && (Sistema.Cobertura != null) && (listaPDVsMarcados[0].Cobertura != null) && (Sistema.Cobertura.Id == listaPDVsMarcados[0].Cobertura.Id) && (Sistema.Cobertura.Id > 0))
						{
							idPDVMarcado = listaPDVsMarcados[0].Id;
							if (Sistema.GerarLogsAdicionais) Util.GerarLog(tipoLog, string.Format("PDV marcado como 'Responsável pelos encerrantes' da cobertura {0}: {1}", Sistema.Cobertura.Id, idPDVMarcado));
						}
						else
						{
							if (Sistema.GerarLogsAdicionais) Util.GerarLog(tipoLog, "O PDV marcado como 'Responsável pelos encerrantes' (" + listaPDVsMarcados[0].Id.ToString() + ") nunca efetuou uma venda nesse banco de dados, portanto deve utilizar outro banco de dados (provavelmente por ser de outra cobertura). Por isso o sistema vai tentar encontrar um PDV mais apropriado para ser o responsável pelo fechamento dos encerrantes.");
						}
					}
				}
				else
				{
					if (Sistema.GerarLogsAdicionais) Util.GerarLog(tipoLog, "Não foi encontrado nenhum PDV marcado como 'Responsável pelos encerrantes'");
				}

				// Order of preference: the marked terminal, then the terminal in the area with the
				// most recent sale after the cutoff, then the terminal of the latest register, and
				// otherwise 0.
				int idPDVResponsavel = 0;
				if (idPDVMarcado > 0)
				{
					idPDVResponsavel = idPDVMarcado;
				}
				else
				{
					if (pdvComVendaMaisRecente.DataHoraUltimaVenda > new DateTime(2015, 1, 1))
					{
						if (Sistema.GerarLogsAdicionais) Util.GerarLog(tipoLog, "Assumindo o PDV que efetuou uma venda mais recentemente nesse banco de dados: " + pdvComVendaMaisRecente.Id.ToString());
						idPDVResponsavel = pdvComVendaMaisRecente.Id;
					}
					else
					{
						// Se realmente não obtiver venda em nenhum PDV, pode ser que seja uma instalação nova, e neste caso tenta pelo último caixa aberto
						Melnorel.RenlaZa.Data.Caixa ultimoCaixaAberto = DAO.Query<Melnorel.RenlaZa.Data.Caixa>(Sistema.Sessao).OrderByDescending(c => c.DataMovimento).ThenByDescending(c => c.Turno).FirstOrDefault();
						// The latest register is ordered by DataMovimento and then Turno, both
						// descending. For two registers on the same day, turn 2 wins over turn 1.
						// This query is not limited to the current area.
						if ((ultimoCaixaAberto != null) && (ultimoCaixaAberto.PDV != null) && (ultimoCaixaAberto.PDV.Id > 0))
						{
							if (Sistema.GerarLogsAdicionais) Util.GerarLog(tipoLog, "Assumindo o PDV que abriu o último caixa nesse banco de dados: " + ultimoCaixaAberto.PDV.Id.ToString() + " - caixa ID: " + ultimoCaixaAberto.Id.ToString());
							idPDVResponsavel = ultimoCaixaAberto.PDV.Id;
						}
						else
						{
							if (Sistema.GerarLogsAdicionais) Util.GerarLog(tipoLog, "Não encontrou o PDV responsável pelos encerrantes!");
						}
					}
				}

				// The result is cached only under a positive area id. A result of 0 is stored too,
				// but the cache check rejects it, so the next call queries again.
				if ((Sistema.Cobertura != null) && (Sistema.Cobertura.Id > 0))
				{
					if (dataHoraUltimaVerificacaoPDVResponsavelFechamentoEncerrantes_PorCobertura.ContainsKey(Sistema.Cobertura.Id)) dataHoraUltimaVerificacaoPDVResponsavelFechamentoEncerrantes_PorCobertura[Sistema.Cobertura.Id] = DateTime.Now; else dataHoraUltimaVerificacaoPDVResponsavelFechamentoEncerrantes_PorCobertura.Add(Sistema.Cobertura.Id, DateTime.Now);
					if (idPDVResponsavelFechamentoEncerrantes_PorCobertura.ContainsKey(Sistema.Cobertura.Id)) idPDVResponsavelFechamentoEncerrantes_PorCobertura[Sistema.Cobertura.Id] = idPDVResponsavel; else idPDVResponsavelFechamentoEncerrantes_PorCobertura.Add(Sistema.Cobertura.Id, idPDVResponsavel);
				}

				return idPDVResponsavel;
			}
		}
	}
}
