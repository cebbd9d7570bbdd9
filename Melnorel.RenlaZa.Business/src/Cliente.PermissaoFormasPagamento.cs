/*
 * Customer business rules run against the shared Sistema.Sessao session and shown to the user
 * through CacheDados.ComunicacaoUsuario. A one-time credit recalculation walks every customer id
 * and then records a system indicator so it never reruns. A startup check counts active
 * unrestricted people and switches a global flag when the count passes a threshold. Payment
 * validation first resolves the customer of whatever sale, settlement or payment-method exchange
 * is in progress, then tests the requested payment class against that customer's bit-flag
 * parameter and warns the user when it is refused. The store's own company is found among
 * customers by its zero-padded 14-digit CNPJ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using NHibernate.Criterion;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;

namespace Melnorel.RenlaZa.Business
{
	public partial class Cliente
	{
		/// <summary>
		/// Runs at most once per database: it returns at once when the general-info indicator
		/// already reads 1, and it writes 1 only after every customer has been processed, so an
		/// interrupted run starts over from the first customer on the next call.
		/// </summary>
		public static void RecalcularPosicaoCreditoTodosClientes()
		{
			// verifica se o processamento ja foi iniciado
			var indicadorProcessamentoIniciado = Sistema.ObterInformacaoGeralSistema(InformacoesGeraisSistema.IndicadorRecalculoPosicaoCreditoTodosClientesProcessado);
			if (indicadorProcessamentoIniciado != null && Util.ToInt32(indicadorProcessamentoIniciado) == 1) return;
			
			// recupera códigos de todos os clientes
			var criteria = Sistema.Sessao.CreateCriteria<Data.Cliente>().SetProjection(Projections.Property("Id"));
			var iListClientes = criteria.List<Int32>();
			// With no customers the indicator is not written, so the check repeats on every call
			// until at least one customer exists.
			if (iListClientes.IsNullOrEmpty()) return;
			
			// recalcula a posição de todos os clientes
			int i = 0;
			foreach (var i32CodCliente in iListClientes)
			{
				// The prefix increment makes the counter 1-based: with 250 customers the first
				// message reads (1/250) and the last reads (250/250).
				CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Calculando saldo de crédito dos clientes ({0}/{1})".FormatStr(++i, iListClientes.Count));
				AtualizarPosicaoCreditoCliente(i32CodCliente, true);
			}
			CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
			
            // registra a finalização do processamento para não reiniciar quando o sistema for acessado novamente
			Sistema.RegistrarValorInformacaoGeralSistema(InformacoesGeraisSistema.IndicadorRecalculoPosicaoCreditoTodosClientesProcessado, 1);
		}

		/// <summary>
		/// Verifica se a quantidade de clientes cadastrados é superior a quantidade determinada para ativações
		/// do tratamento específico para grande quantidade de clientes; em caso positivo, executa esse tratamento.
		/// </summary>
		internal static void VerificarNecessidadeTratamentoEspecialGrandeQuantidadeClientes()
		{
			// Checkpoints CP1 to CP3 are logged around the count so that a stall during startup
			// can be placed before or after the query.
			Util.GerarLog(TiposLog.Partida, "Verificando qtd de clientes cadastrados ativos - CP1");

			var resultado = Sistema.Sessao.CreateSQLQuery("SELECT count(*) from pessoa where classe=1 and sn_ativo=1 and restricao=0").UniqueResult();
			Util.GerarLog(TiposLog.Partida, "Verificando qtd de clientes cadastrados ativos - CP2");
			// The raw count(*) can come back as long or as int, so both are handled: a long 12000
			// becomes 12000, while any other type yields 0 and leaves the special handling off.
			var qtd = resultado is long ? (int)(resultado as long?).GetValueOrDefault() : (resultado as int?).GetValueOrDefault();
			Util.GerarLog(TiposLog.Partida, string.Concat("Verificando qtd de clientes cadastrados ativos - CP3 (", qtd, " clientes)"));

			// A non-positive configured threshold falls back to 10000, and the comparison is
			// strict, so 10000 active customers keep the handling off and 10001 turn it on.
			if (Sistema.QtdClientesCadastradosParaAtivarTratamentoEspecialPesquisas <= 0) Sistema.QtdClientesCadastradosParaAtivarTratamentoEspecialPesquisas = 10000;
			Sistema.AtivarTratamentoEspecialGrandeQuantidadeClientes = qtd > Sistema.QtdClientesCadastradosParaAtivarTratamentoEspecialPesquisas;
			Util.GerarLog(TiposLog.Partida, "O tratamento especial para grande quantidade de clientes "+(Sistema.AtivarTratamentoEspecialGrandeQuantidadeClientes ? "FOI" : "NÃO FOI")+" ativado!");
		}

		/// <param name="apresentouCaixaSelecaoTipoPrazo">Boolean que indica se foi preciso apresentar a caixa de seleção de tipo de prazo, para posterior tratamento</param>
		internal static bool ValidarSubtipoPagamentoPrazo(Data.Cliente cliente, out bool apresentouCaixaSelecaoTipoPrazo)
		{
			// Returns true without asking when there is no customer, no term, no subtype, a
			// subtype Id of 1 or less, or fewer than two subtypes on record; only otherwise must
			// the user pick a subtype.
			apresentouCaixaSelecaoTipoPrazo = false;

			if (cliente != null && cliente.Prazo != null && cliente.Prazo.SubtipoPrazo != null && cliente.Prazo.SubtipoPrazo.Id > 1)
			{
				var subtiposPrazos = FormaPagamento.RecuperarListaSubtiposPrazos();
				if (subtiposPrazos != null && subtiposPrazos.Count > 1)
				{
					var opcoesTiposPrazos = new List<ItemListaOpcoes>();
					foreach (var stp in subtiposPrazos) opcoesTiposPrazos.Add(new ItemListaOpcoes(stp.Id, stp.Descricao));
					var retornoSelecaoTipo = CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Pagamento a Prazo", opcoesTiposPrazos, true, false, "Selecione o tipo de pagamento");
					// Set as soon as the list has been shown, so it stays true even when the user
					// then cancels and false is returned.
					apresentouCaixaSelecaoTipoPrazo = true;
					if (retornoSelecaoTipo.Resultado != TiposRetornoComunicacaoUsuario.Sim) return false;
       
					// The chosen subtype must equal the customer's own: a customer tied to subtype
					// 2 who picks subtype 1 gets a message naming subtype 2's description, and the
					// method returns false.
					if ((retornoSelecaoTipo.Conteudo as ItemListaOpcoes).Id != cliente.Prazo.SubtipoPrazo.Id)
					{
						var stp = subtiposPrazos.FirstOrDefault(y => y.Id == cliente.Prazo.SubtipoPrazo.Id);
						// Falls back to generic wording when the customer's subtype id is not in
						// the retrieved list.
						var descricaoTipoCliente = stp != null ? ("'" + stp.Descricao + "'") : "aquela indicada no tipo de prazo associado a ele";
      
						CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("{0} - {1}\r\n\r\nA forma de pagamento a prazo para esse cliente deve ser obrigatoriamente {2}".FormatStr(cliente.Codigo,cliente.Nome,descricaoTipoCliente));
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Verifica se a empresa que está administrando o sistema está cadastrada como cliente local, com base no número de seu CNPJ
		/// </summary>
		/// <returns>Booleano indicando se existe cadastro ativo e sem restrição da empresa como cliente</returns>
		public static bool VerificarExistenciaCadastroEmpresaComoCliente()
		{
			// The configured CNPJ is left-padded with zeros to 14 characters to match the stored
			// number, so 12345 becomes 00000000012345; only active customers without restriction
			// count, and the projected Id must be above 0 for a match to be reported.
			return Sistema.Sessao.QueryOver<Data.Cliente>().Where(c => c.NumeroCPFCNPJ == Sistema.CNPJEmpresa.PadLeft(14, '0') && c.Ativo && !c.Restricao).Select(c => c.Id).Take(1).SingleOrDefault<int?>().GetValueOrDefault() > 0;
		}

		/// <summary>
		/// Recupera os dados da empresa que está administrando o sistema (se cadastrada como cliente local), com base no número de seu CNPJ
		/// </summary>
		/// <returns>Cadastro da empresa como cliente, ou null se não encontrado ou não selecionado</returns>
		public static Data.Cliente RecuperarCadastroEmpresaComoCliente(string msgConfirmacaoCancelamento, out bool usuarioCancelou)
		{
			Data.Cliente destinatarioNF;
			usuarioCancelou = false;
  
			CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento("Recuperando dados da empresa");

			// Uses the same filter as VerificarExistenciaCadastroEmpresaComoCliente; several
			// active registrations can share the company CNPJ, which is why a selection grid may
			// follow.
			var aListClientes = Sistema.Sessao.QueryOver<Data.Cliente>().Where(c => c.NumeroCPFCNPJ == Sistema.CNPJEmpresa.PadLeft(14, '0') && c.Ativo && !c.Restricao).List();

			// The status is hidden before the empty check so it does not stay on screen when null
			// is returned.
			CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
			if (aListClientes.IsNullOrEmpty()) return null;

			destinatarioNF = null;
			if (aListClientes.Count > 1)
			{
				var lstColunasClientes = new List<ColunaGridSelecao>();
				lstColunasClientes.Add(new ColunaGridSelecao("Codigo", "Código", 50, TiposCampoPesquisa.Inteiro));
				lstColunasClientes.Add(new ColunaGridSelecao("Nome", "Nome", 170));

				// Loops until a customer is picked or the user confirms the cancellation question;
				// answering no reopens the grid, so a null result with usuarioCancelou false only
				// comes from no match at all.
				do
				{
					var retornoGridClientes = CacheDados.ComunicacaoUsuario.ApresentarGridSelecao("Consumo Próprio", lstColunasClientes, aListClientes.ToList(), "Selecione o destinatário para a nota fiscal de Consumo Próprio");
					if (retornoGridClientes.Resultado == TiposRetornoComunicacaoUsuario.Sim)
					{
						destinatarioNF = retornoGridClientes.Conteudo as Data.Cliente;
					}
					else
					{
						if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(msgConfirmacaoCancelamento, TiposMensagem.Pergunta)) usuarioCancelou = true;
					}
				}
				while (destinatarioNF == null && !usuarioCancelou);
			}
			else
			{
				// A single match is used directly and no grid is shown.
				destinatarioNF = aListClientes[0];
			}
			
			// The chosen entity is passed through UnproxyObjectTree with the session factory and a
			// depth of 5 before it is returned.
			if (destinatarioNF != null) destinatarioNF = destinatarioNF.UnproxyObjectTree<Data.Cliente>(Sistema.Sessao.SessionFactory, 5);
			return destinatarioNF;
		}

        /// <summary>
        /// The shorter overloads pass null for the cheque or card subtype they lack; a null subtype
        /// lets the main overload accept either flag of that payment class.
        /// </summary>
        internal static bool ValidarPermissaoUtilizacaoFormaPagamento(ClassesFormaPagamento classeFormaPgto)
        {
            return ValidarPermissaoUtilizacaoFormaPagamento(classeFormaPgto, null, null);
        }

        internal static bool ValidarPermissaoUtilizacaoFormaPagamento(ClassesFormaPagamento classeFormaPgto, TiposPagamentoCheque? tipoPagamentoCheque)
        {
            return ValidarPermissaoUtilizacaoFormaPagamento(classeFormaPgto, tipoPagamentoCheque, null);
        }

        internal static bool ValidarPermissaoUtilizacaoFormaPagamento(ClassesFormaPagamento classeFormaPgto, TiposCartao? tipoPagamentoCartao)
        {
            return ValidarPermissaoUtilizacaoFormaPagamento(classeFormaPgto, null, tipoPagamentoCartao);
        }

        /// <summary>
        /// The early exits allow the payment with no message when the per-customer parameter
        /// feature is off, when the class is one of the return or budget-specific classes, or when
        /// the current operation has no customer with a positive Id.
        /// </summary>
        internal static bool ValidarPermissaoUtilizacaoFormaPagamento(ClassesFormaPagamento classeFormaPgto, TiposPagamentoCheque? tipoPagamentoCheque, TiposCartao? tipoPagamentoCartao)
        {
            // verifica se está sendo usado o parâmetro de formas de pagamento permitidas por cliente
            if (!Sistema.ExisteParametroFormasPagamentoPermitidasPorCliente) return true;

            // apenas se retorna o atendimento especifico se estiver em devolucao ou em efetivacao de orcamento
            if (classeFormaPgto == ClassesFormaPagamento.FormaPagamentoEspecificoDevolucaoVenda || classeFormaPgto == ClassesFormaPagamento.FormaPagamentoEspecificoEfetivacaoOrcamento || classeFormaPgto == ClassesFormaPagamento.FormaPagamentoEspecificoDevolucaoOrcamento) return true;

            // recupera cliente da operação atual
            var cliente = ObterClienteOperacaoAtual(true);
			if (cliente == null || cliente.Id <= 0) return true;

            // recupera o parâmetro do renlaza que determina as formas de pagamento permitidas para o cliente
            var formasPagamentoPermitidas = Util.ToInt32(cliente.LerParametro((int)Melnorel.RenlaZa.Data.Enum.TiposParametrizacoesPessoas.FormasPagamentoPermitidas));
            // Stored values of 1, or of 62 and above, allow every class without checking flags; 0
            // and negative values skip the flag test, leave isValida false, and so the customer is
            // refused and warned.
            if (formasPagamentoPermitidas == 1 || formasPagamentoPermitidas >= 62) return true;

            // verifica a validade da forma de pagamento em relação ao parâmetro
            var isValida = false;
            if (formasPagamentoPermitidas > 0)
            {
                // The integer is read as a bit-flag set, and each branch tests the flag that
                // matches the requested class with HasFlag.
                FormasPagamentoPermitidasPorClientePFWin formasPgtoPermitidas = (FormasPagamentoPermitidasPorClientePFWin)formasPagamentoPermitidas;
                switch (classeFormaPgto)
                {
                    case ClassesFormaPagamento.Dinheiro:
                        isValida = formasPgtoPermitidas.HasFlag(FormasPagamentoPermitidasPorClientePFWin.Dinheiro);
                        break;
                    case ClassesFormaPagamento.Cheque:
                        // For cheques the subtype decides the flag: ChequeVista needs Cheque,
                        // ChequeBoaVista needs ChequeBoaVista, and no subtype accepts either one.
                        if (tipoPagamentoCheque.HasValue && tipoPagamentoCheque.Value == TiposPagamentoCheque.ChequeVista) isValida = formasPgtoPermitidas.HasFlag(FormasPagamentoPermitidasPorClientePFWin.Cheque);
                        else if (tipoPagamentoCheque.HasValue && tipoPagamentoCheque.Value == TiposPagamentoCheque.ChequeBoaVista) isValida = formasPgtoPermitidas.HasFlag(FormasPagamentoPermitidasPorClientePFWin.ChequeBoaVista);
                        else isValida = formasPgtoPermitidas.HasFlag(FormasPagamentoPermitidasPorClientePFWin.Cheque) || formasPgtoPermitidas.HasFlag(FormasPagamentoPermitidasPorClientePFWin.ChequeBoaVista);
                        break;
                    case ClassesFormaPagamento.CartaoDebito:
                    case ClassesFormaPagamento.CartaoCredito:
                        // For both card classes the card type argument picks the flag, not the
                        // payment class, so CartaoDebito with TiposCartao.CartaoCredito is checked
                        // against the credit flag; with no card type either card flag is enough.
                        if (tipoPagamentoCartao.HasValue && tipoPagamentoCartao.Value == TiposCartao.CartaoCredito) isValida = formasPgtoPermitidas.HasFlag(FormasPagamentoPermitidasPorClientePFWin.CartaoCredito);
                        else if (tipoPagamentoCartao.HasValue && tipoPagamentoCartao.Value == TiposCartao.CartaoDebito) isValida = formasPgtoPermitidas.HasFlag(FormasPagamentoPermitidasPorClientePFWin.CartaoDebito);
                        else isValida = formasPgtoPermitidas.HasFlag(FormasPagamentoPermitidasPorClientePFWin.CartaoCredito) || formasPgtoPermitidas.HasFlag(FormasPagamentoPermitidasPorClientePFWin.CartaoDebito);
                        break;
                    default:
                        isValida = false;
                        break;
                }
            }
            // Every refusal shows this warning, so callers get false with the user already told.
            if (!isValida) CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("{0} - {1}\r\n\r\nEsse cliente não está autorizado a usar essa forma de pagamento".FormatStr(cliente.Codigo, cliente.Nome), TiposMensagem.Advertencia);
            return isValida;
        }

        /// <summary>
        /// Recupera o cliente da operação atual.
        /// Utiliza os dados disponiveis na operação atual que podem ser o cliente da venda, cliente recebimento, ou das operações de trocas realizadas no sistema.
        /// </summary>
        /// <returns>Cliente.</returns>
        internal static Data.Cliente ObterClienteOperacaoAtual(bool acatarClientePrecoEspecial)
        {
            // Sources are tried in a fixed order: a started sale wins over the settlement, which
            // wins over the payment-method exchange, and null is returned when none applies.
            Data.Cliente cliente = null;

            if (PDV.VendaAtual != null && PDV.VendaAtual.Iniciada)
            {
                // With acatarClientePrecoEspecial the sale's special-price customer is preferred,
                // falling back to the sale customer when it is null or has a non-positive Id; once
                // a sale is started the other sources are never consulted, even if the sale has no
                // customer.
                if (acatarClientePrecoEspecial) cliente = PDV.VendaAtual.ClientePrecoEspecial;
                if (cliente == null || cliente.Id <= 0) cliente = PDV.VendaAtual.Cliente as Data.Cliente;
            }
            else if (PDV.QuitacaoAtual != null && PDV.QuitacaoAtual.Cliente != null && PDV.QuitacaoAtual.Cliente.Id > 0)
            {
                cliente = PDV.QuitacaoAtual.Cliente;
            }
            else if (PDV.TrocaFormasPgtoAtual != null && PDV.TrocaFormasPgtoAtual.Cliente != null && PDV.TrocaFormasPgtoAtual.Cliente.Id > 0)
            {
                cliente = PDV.TrocaFormasPgtoAtual.Cliente;
            }

            return cliente;
        }
	}
}
