/*
 * Decides whether a chosen payment class may be used in the current sale, offers full-amount
 * payment shortcuts and runs card terminal transactions. PermitirFormaPagamentoOperacao runs its
 * checks against VendaAtual and Sistema settings in a fixed order: sale-level blocks, client
 * parameter 91, fill-age limits, then attendant blocks. At the first refusal it shows a message
 * and returns false. VerificarFormaPagamentoBloqueadaPorAtendente may prompt for an employee and
 * caches a clear result in Sistema.IdentificouAtendenteSemBloqueioFormaPagamentoSelecionada. The
 * CliSiTef, DTEF and Auttar helpers create a shared static transaction set on first use and reuse
 * it on later calls while it is non-null.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Melnorel.RenlaZa.Business
{
    public static partial class PDV
    {
        /// <summary>
        /// Verifica se o tipo de operação escolhida permite a forma de pagamento.
        /// </summary>
        /// <param name="classeFormaPgto">Tipo da operação.</param>
        /// <returns>True se permitido, false caso contrário.</returns>
        public static bool PermitirFormaPagamentoOperacao(ClassesFormaPagamento classeFormaPgto)
        {
            // All sale-level checks need a started sale. With none, only the per-client system
            // check near the end can refuse.
            if (VendaAtual.Iniciada)
            {
                // PermitirPagamentoVenda is asked first; a false there ends the chain before any
                // check or message of this method.
                if (!PermitirPagamentoVenda())
                    return false;

                // The sale's term-credit block refuses NotaPrazo and CashBack only;
                // DepartamentoPessoal is not covered by this flag.
                if (VendaAtual.BloquearPagamentoCreditoPrazo && (classeFormaPgto == ClassesFormaPagamento.NotaPrazo || classeFormaPgto == ClassesFormaPagamento.CashBack))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                        string.Format("O pagamento com {0} não está autorizado para esta venda.",
                                      Util.GetDescription(classeFormaPgto)),
                        TiposMensagem.Atencao);

                    return false;
                }

                if (VendaAtual.BloquearPagamentoCreditoCheque &&
                    classeFormaPgto == ClassesFormaPagamento.Cheque)
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O pagamento com cheque não está autorizado para esta venda",
                        TiposMensagem.Atencao);

                    return false;
                }

                // This older client rule, based on parameter 91, runs only when the per-client
                // payment parameter is absent. When that parameter exists,
                // Cliente.ValidarPermissaoUtilizacaoFormaPagamento is used at the end instead.
                if (!Sistema.ExisteParametroFormasPagamentoPermitidasPorCliente)
                {
                    // The special-price client takes precedence. The sale's own client is used
                    // only when that one is null or unsaved, and the as cast gives null when
                    // Cliente is not a Data.Cliente.
                    Data.Cliente cliente =  VendaAtual.ClientePrecoEspecial; //Usa o cliente de preco especial
                    if(cliente == null || cliente.Id <= 0)
                        cliente = VendaAtual.Cliente as Data.Cliente;

                    // An Id above zero marks a saved client; without one the parameter 91 rule is
                    // skipped entirely.
                    if (cliente != null && cliente.Id > 0)
                    {
                        int idParametroTiposPagtoPermitidos = Util.ToInt32(cliente.LerParametro(91)); //Tipos de pagamento aceitáveis

                        // Parameter 91 value 2 allows only cash, 3 only cheque and 4 only Cartao
                        // or CartaoPOS. A value of 1 or less, or above 4, imposes nothing.
                        // Example: with value 3 and Dinheiro chosen, the cheque-only message is
                        // shown and false is returned.
                        if (idParametroTiposPagtoPermitidos > 1)
                        {
                            if (idParametroTiposPagtoPermitidos == 2 && classeFormaPgto != ClassesFormaPagamento.Dinheiro)
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("{0} - {1}\r\n\r\nEsse cliente não permite a utilização desta forma de pagamento.\r\nSerá aceito apenas pagamento em Dinheiro.", cliente.Codigo, cliente.Nome), TiposMensagem.Critica); //Apenas dinheiro
                                return false;
                            }
                            else if (idParametroTiposPagtoPermitidos == 3 && classeFormaPgto != ClassesFormaPagamento.Cheque)
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("{0} - {1}\r\n\r\nEsse cliente não permite a utilização desta forma de pagamento.\r\nSerá aceito apenas pagamento em Cheque.", cliente.Codigo, cliente.Nome), TiposMensagem.Critica); //Apenas cheque
                                return false;
                            }
                            else if (idParametroTiposPagtoPermitidos == 4 && !(classeFormaPgto == ClassesFormaPagamento.Cartao || classeFormaPgto == ClassesFormaPagamento.CartaoPOS))
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("{0} - {1}\r\n\r\nEsse cliente não permite a utilização desta forma de pagamento.\r\nSerá aceito apenas pagamento em Cartão de Crédito ou Débito.", cliente.Codigo, cliente.Nome), TiposMensagem.Critica); //Apenas cartão débito/crédito
                                return false;
                            }
                        }
                    }
                }

                // Fills are only searched when a time rule applies to the chosen class: the
                // cash-only limit for any non-cash class, or the term limit for NotaPrazo,
                // DepartamentoPessoal or CashBack. A limit of zero disables its rule.
                if ((Sistema.TempoAposAbastecimentoPendenteParaPermitirApenasPagamentoEmDinheiro > 0 && classeFormaPgto != ClassesFormaPagamento.Dinheiro) ||
                    (Sistema.TempoAposAbastecimentoPendenteParaImpedirPagamentoComNotaAPrazo > 0 && (classeFormaPgto == ClassesFormaPagamento.NotaPrazo || classeFormaPgto == ClassesFormaPagamento.DepartamentoPessoal || classeFormaPgto == ClassesFormaPagamento.CashBack)))
                {
                    AbastecimentoAutomacao abastecimentoMaisRecente = null;
                    // Now is read once, so the search and the elapsed-time calculation use the
                    // same instant.
                    DateTime dataAtual = DateTime.Now;

                    // Only active items with a linked automation fill whose Id is above zero are
                    // considered.
                    foreach (ItemVenda itemVenda in VendaAtual.Itens)
                    {
                        if (itemVenda.Situacao != SituacoesItemVenda.Ativo)
                            continue;

                        if (itemVenda.AbastecimentoAutomacao != null && itemVenda.AbastecimentoAutomacao.Id > 0)
                        {
                            if (abastecimentoMaisRecente == null || abastecimentoMaisRecente.DataHora < itemVenda.AbastecimentoAutomacao.DataHora)
                                abastecimentoMaisRecente = itemVenda.AbastecimentoAutomacao;
                        }
                    }

                    // With no linked fill in the sale, neither time rule applies and control falls
                    // through to the attendant check.
                    if (abastecimentoMaisRecente != null)
                    {
                        // Example: fill at 14:00, now 14:12, so TotalMinutes is 12. A limit of 10
                        // then refuses; a limit of 15 lets it pass.
                        TimeSpan intervaloTempo = dataAtual.Subtract(abastecimentoMaisRecente.DataHora);

                        // The comparison is strictly greater than the limit in minutes, so exactly
                        // reaching the limit still passes. The plural suffix "s" is added only for
                        // limits above 1.
                        if (Sistema.TempoAposAbastecimentoPendenteParaPermitirApenasPagamentoEmDinheiro > 0 && classeFormaPgto != ClassesFormaPagamento.Dinheiro && intervaloTempo.TotalMinutes > Sistema.TempoAposAbastecimentoPendenteParaPermitirApenasPagamentoEmDinheiro)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                                string.Format("Esta venda contém ao menos um abastecimento que ocorreu há mais de {0} minuto{1}.\r\nDe acordo com a configuração do sistema, esta venda pode ser paga apenas em Dinheiro.\r\n\r\n{2}",
                                              Sistema.TempoAposAbastecimentoPendenteParaPermitirApenasPagamentoEmDinheiro,
                                              Sistema.TempoAposAbastecimentoPendenteParaPermitirApenasPagamentoEmDinheiro > 1 ? "s" : string.Empty,
                                              abastecimentoMaisRecente.ObterDescricao()),
                                TiposMensagem.Critica);
                            return false;
                        }

                        // Checked only if the cash-only rule did not refuse first. The message
                        // names the chosen class through Util.GetDescription and ends with the
                        // fill's description.
                        if (Sistema.TempoAposAbastecimentoPendenteParaImpedirPagamentoComNotaAPrazo > 0 && (classeFormaPgto == ClassesFormaPagamento.NotaPrazo || classeFormaPgto == ClassesFormaPagamento.DepartamentoPessoal || classeFormaPgto == ClassesFormaPagamento.CashBack) && intervaloTempo.TotalMinutes > Sistema.TempoAposAbastecimentoPendenteParaImpedirPagamentoComNotaAPrazo)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                                string.Format("Esta venda contém ao menos um abastecimento que ocorreu há mais de {0} minuto{1}.\r\nDe acordo com a configuração do sistema, esta venda não pode ser paga com {2}.\r\n\r\n{3}",
                                              Sistema.TempoAposAbastecimentoPendenteParaImpedirPagamentoComNotaAPrazo,
                                              Sistema.TempoAposAbastecimentoPendenteParaImpedirPagamentoComNotaAPrazo > 1 ? "s" : string.Empty,
                                              Util.GetDescription(classeFormaPgto),
                                              abastecimentoMaisRecente.ObterDescricao()),
                                TiposMensagem.Critica);
                            return false;
                        }
                    }
                }

                string strFormaBloqueadaFuncionario = "";
                // The attendant check runs last among the sale checks. Any message it builds is
                // shown here as a warning before refusing.
                if (VerificarFormaPagamentoBloqueadaPorAtendente(classeFormaPgto, out strFormaBloqueadaFuncionario))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(strFormaBloqueadaFuncionario, TiposMensagem.Atencao);
                    return false;
                }
 
            }

            // Runs whether or not a sale has started. It is the only client restriction path when
            // the per-client parameter exists.
            if (Sistema.ExisteParametroFormasPagamentoPermitidasPorCliente)
            {
                if (!Cliente.ValidarPermissaoUtilizacaoFormaPagamento(classeFormaPgto))
                    return false;
            }

            // Reached only when every applicable check passed.
            return true;
        }

        /// <summary>
        /// Método que valida a forma de pagamento bloqueada pelo atendente quando passa a iniciar uma venda ( Bloqueado ou identificado )
        /// </summary>
        public static bool VerificarFormaPagamentoBloqueadaPorAtendente(ClassesFormaPagamento? classeFormaPagamento, out string mensagemValidacao)
        {
            // Returns true when the payment is blocked for the attendant. The out message explains
            // why, or stays empty when nothing is blocked or when a prompt was answered but no
            // message applied.
            bool temFormaPagamentoBloqueada = false;
            mensagemValidacao = string.Empty;
            // If an earlier call cleared the attendant, the cached flag returns false at once
            // without any query or prompt.
            Data.Funcionario funcionario = null;

            //Atendente ja foi indentificado e essa forma de pagamento não esta bloqueada para o mesmo, pular etapa seguinte e retornar falso
            if (Sistema.IdentificouAtendenteSemBloqueioFormaPagamentoSelecionada)
                return temFormaPagamentoBloqueada;



            // The whole attendant check runs only when this profile reads exactly "s". Otherwise
            // nothing is blocked and, with no attendant identified, the cache flag below stays false.
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.BloqueioFormasPagtoUsaResponsavelCaixa) == "s")
            {
                // The class maps to the code stored in parameter 97: 2 Dinheiro, 3 Cheque, 4 any
                // card, 5 term classes. A null or unmapped class stays 0, so only people with
                // value "6" will match.
                int formaPagamento = 0;

                if (classeFormaPagamento == ClassesFormaPagamento.Dinheiro)
                    formaPagamento = 2;
                else if (classeFormaPagamento == ClassesFormaPagamento.Cheque)
                    formaPagamento = 3;
                else if (classeFormaPagamento == ClassesFormaPagamento.CartaoPOS || classeFormaPagamento == ClassesFormaPagamento.Cartao)
                    formaPagamento = 4;
                else if (classeFormaPagamento == ClassesFormaPagamento.NotaPrazo || classeFormaPagamento == ClassesFormaPagamento.DepartamentoPessoal || classeFormaPagamento == ClassesFormaPagamento.CashBack)
                    formaPagamento = 5;

                IList<ValorParametroPessoa> listaParametros = Sistema.Sessao.CreateCriteria<ValorParametroPessoa>()
                                                                               .Add(NHibernate.Criterion.Restrictions.Eq("ParametroAtributoLogico.Id", 97))
                                                                               .Add(NHibernate.Criterion.Restrictions.Or(NHibernate.Criterion.Restrictions.Eq("Valor", formaPagamento.ToString()), NHibernate.Criterion.Restrictions.Eq("Valor", "6")))
                                                                               .List<ValorParametroPessoa>();

                // Unlike the profile read above, this one is lower-cased first, so "S" also
                // counts.
                bool usaResponsavelAtualDoCaixa = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UtilizaResponsavelAtualDoCaixaComoAtendente).ToLower() == "s";

                // If the current cash responsible is among the blocked people, refusal is
                // immediate, with no prompt.
                if (usaResponsavelAtualDoCaixa && listaParametros.Any(v => v.Pessoa.Id == Sistema.UltimoCaixa.ResponsavelAtual.Id))
                {
                    mensagemValidacao = "Forma de pagamento bloqueada para o responsável atual pelo caixa.";
                    return true;
                }
                else if (listaParametros.Count > 0)
                {
                    List<int> updLock = new List<int>();
                    updLock.Add(97);

                    // The prompt wording depends on whose identity is required. The list holding
                    // 97 and the true flag are passed through unchanged.
                    RetornoComunicacaoUsuario retornoFuncionario = CacheDados.ComunicacaoUsuario.SolicitarIdentificacaoFuncionario(usaResponsavelAtualDoCaixa ? "responsável atual pelo caixa" : "funcionário", true, updLock);

                    if (retornoFuncionario.Resultado == TiposRetornoComunicacaoUsuario.Sucesso)
                    {
                        funcionario = retornoFuncionario.Conteudo as Data.Funcionario;
                    }
                    else
                    {
                        // A cancelled or failed identification blocks the payment and asks for
                        // identification, so the cache flag stays false.
                        temFormaPagamentoBloqueada = true;
                        mensagemValidacao = string.Format("É necessário identificar o {0} para finalizar a operação com esta forma de pagamento.", usaResponsavelAtualDoCaixa ? "responsável atual pelo caixa" : "funcionário");
                    }
                }

                // Set only by a successful prompt. A result that is not a Funcionario gives null
                // through the as cast, and no further check happens.
                if (funcionario != null)
                {
                    if (usaResponsavelAtualDoCaixa)
                    {
                        // In responsible mode, anyone other than the current cash responsible is
                        // refused, regardless of their own parameter.
                        if (funcionario.Id != Sistema.UltimoCaixa.ResponsavelAtual.Id)
                        {
                            temFormaPagamentoBloqueada = true;
                            mensagemValidacao = "É necessário identificar o responsável atual pelo caixa para finalizar a operação com esta forma de pagamento.";
                        }
                    }
                    else
                    {
                        // In employee mode, the identified person's own parameter 97 decides.
                        // Their block is read again rather than taken from the query list.
                        string formasBloqueadas = funcionario.LerParametro(97); //Forma de pagamento bloqueada.

                        // Empty values and values of 1 or less mean no block for this employee.
                        if (!Util.IsNullOrEmpty(formasBloqueadas) && Util.ToInt32(formasBloqueadas) > 1)
                        {
                            if (Util.ToInt32(formasBloqueadas) == 6) // Bloqueio de todas as operações
                            {
                                temFormaPagamentoBloqueada = true;
                                mensagemValidacao = string.Format("{0} - {1}\r\n\r\nNenhum meio de pagamento permitido para este atendente.\r\n\r\nEm caso de dúvidas, verifique o cadastro de funcionários.", funcionario.Codigo, funcionario.Nome);
                            }
                            else
                            {
                                // Each case blocks exactly the class group it names. Example:
                                // value 2 with Dinheiro chosen blocks, while value 2 with Cheque
                                // does not. Values above 6 match no case and block nothing.
                                switch (Util.ToInt32(formasBloqueadas))
                                {
                                    case 2 /* Apenas dinheiro*/:
                                        if (classeFormaPagamento == ClassesFormaPagamento.Dinheiro)
                                            temFormaPagamentoBloqueada = true;

                                        break;
                                    case 3 /* Apenas cheque */:
                                        if (classeFormaPagamento == ClassesFormaPagamento.Cheque)
                                            temFormaPagamentoBloqueada = true;

                                        break;
                                    case 4 /* Apenas cartão */:
                                        if (classeFormaPagamento == ClassesFormaPagamento.Cartao || classeFormaPagamento == ClassesFormaPagamento.CartaoPOS)
                                            temFormaPagamentoBloqueada = true;

                                        break;
                                    case 5 /* Apenas notaprazo */:
                                        if (classeFormaPagamento == ClassesFormaPagamento.NotaPrazo || classeFormaPagamento == ClassesFormaPagamento.DepartamentoPessoal || classeFormaPagamento == ClassesFormaPagamento.CashBack)
                                            temFormaPagamentoBloqueada = true;
                                        break;
                                }

                                if (temFormaPagamentoBloqueada)
                                {
                                    if (classeFormaPagamento != null)
                                    {
                                        // The message shows the description of the blocked class's
                                        // default payment form in upper case.
                                        Data.FormaPagamento formaPagamentoBloqueadaMsg = FormaPagamento.ObterFormaPagamentoPadrao(classeFormaPagamento.Value);
                                        mensagemValidacao = string.Format("{0} - {1}\r\n\r\nMeio de pagamento '{2}' não permitido para este atendente.\r\n\r\nEm caso de dúvidas, verifique o cadastro de funcionários.", funcionario.Codigo, funcionario.Nome, formaPagamentoBloqueadaMsg.Descricao.ToUpper());
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Caches a clear result for an identified attendant, so later calls return early at the
            // cached-flag check while the flag stays true. A blocked result, or no attendant
            // identified, stores false, so the next operation is checked again.
            Sistema.IdentificouAtendenteSemBloqueioFormaPagamentoSelecionada = funcionario != null && !temFormaPagamentoBloqueada; //Se estiver bloqueado, grava false para ser validado novamente na proxima operação.

            return temFormaPagamentoBloqueada;
        }

        /// <summary>
        /// Finaliza o pagamento em Dinheiro com pagamento rápido, caso nenhuma forma de pagamento em Dinheiro tenha sido utilizada
        /// procura a forma de pagamento pela ordem com que elas aparecem no cadastro de formas de pagamento.
        /// </summary>
        /// <returns>True se finalizar a venda, false caso contrário.</returns>
        public static bool FinalizarVendaPagamentoRapidoDinheiro()
        {
            // Pays the full net total with the default cash form. The result is whatever
            // RealizarPagamento returns.
            return RealizarPagamento(FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.Dinheiro), 
                                     null,
                                     VendaAtual.ValorTotalLiquido,
                                     false);
        }

        /// <summary>
        /// Same as the parameterless version, but with a caller-given amount, so a partial or
        /// over-tender can be passed.
        /// </summary>
        public static bool FinalizarVendaPagamentoRapidoDinheiro(double valorPgto)
        {
            return RealizarPagamento(FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.Dinheiro),
                                     null,
                                     valorPgto,
                                     false);
        }

        /// <summary>
        /// Finaliza o pagamento em Cartão TEF com pagamento rápido, caso nenhuma forma de pagamento em Cartão TEF tenha sido utilizada
        /// procura a forma de pagamento pela ordem com que elas aparecem no cadastro de formas de pagamento.
        /// </summary>
        /// <returns>True se finalizar a venda, false caso contrário.</returns>
        public static bool FinalizarVendaPagamentoRapidoTEF(GerenciadorTEF gerenciadorTEFPreSelecionado)
        {
            // Uses the seven-argument RealizarPagamento overload so the caller's preselected TEF
            // manager reaches the payment; the other optional arguments are null.
            return RealizarPagamento(FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.Cartao), 
                                     null,
                                     null,
                                     VendaAtual.ValorTotalLiquido,
                                     false,
                                     gerenciadorTEFPreSelecionado,
                                     null);
        }

        /// <summary>
        /// Finaliza o pagamento em Cartão POS com pagamento rápido, caso nenhuma forma de pagamento em Cartão POS tenha sido utilizada
        /// procura a forma de pagamento pela ordem com que elas aparecem no cadastro de formas de pagamento.
        /// </summary>
        /// <returns>True se finalizar a venda, false caso contrário.</returns>
        public static bool FinalizarVendaPagamentoRapidoPOS()
        {
            // Full net total with the default CartaoPOS form.
            return RealizarPagamento(FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.CartaoPOS), 
                                     null,
                                     VendaAtual.ValorTotalLiquido,
                                     false);
        }
        /// <summary>
        /// Finaliza o pagamento em Nota Prazo com pagamento rápido, caso nenhuma forma de pagamento em Nota Prazo tenha sido utilizada
        /// procura a forma de pagamento pela ordem com que elas aparecem no cadastro de formas de pagamento.
        /// </summary>
        /// <returns>True se finalizar a venda, false caso contrário.</returns>
        public static bool FinalizarVendaPagamentoRapidoNotaPrazo()
        {
            // Full net total with the default NotaPrazo form.
            return RealizarPagamento(FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.NotaPrazo), 
                                     null,
                                     VendaAtual.ValorTotalLiquido,
                                     false);
        }
        /// <summary>
        /// Finaliza o pagamento em Cheque com pagamento rápido, caso nenhuma forma de pagamento em Cheque tenha sido utilizada
        /// procura a forma de pagamento pela ordem com que elas aparecem no cadastro de formas de pagamento.
        /// </summary>
        /// <returns>True se finalizar a venda, false caso contrário.</returns>
        public static bool FinalizarVendaPagamentoRapidoCheque()
        {
            // Unlike the other shortcuts, this one pays SaldoAPagar rather than ValorTotalLiquido.
            return RealizarPagamento(FormaPagamento.ObterFormaPagamentoPadrao(ClassesFormaPagamento.Cheque),
                                     null,
                                     VendaAtual.SaldoAPagar,
                                     false);
        }

        /// <summary>
        /// Cheque-specific checks. Returns true with no sale started. Refuses when the sale blocks
        /// cheque, and when there is no saved client while the profile reads exactly "n". A saved
        /// client then goes through the credit limit check.
        /// </summary>
        private static bool tratarSelecaoFormaPgtoCheque(Data.Venda venda, double valorPgto)
        {
            if (!VendaAtual.Iniciada)
                return true;

            if (VendaAtual.BloquearPagamentoCreditoCheque)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O pagamento com cheque não está autorizado para esta venda",
                                                                   TiposMensagem.Atencao);
                return false;
            }
            // Only the exact lowercase value "n" forbids cheques without a client; any other
            // profile value lets this check pass.
            if ((VendaAtual.Cliente == null || VendaAtual.Cliente.Id <= 0) && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PermitirPagamentoChequeSemIdentificarCliente) == "n")
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("O cliente deve ser identificado no início da venda para pagamento com cheque",
                                                                   TiposMensagem.Critica);
                return false;
            }

            if (VendaAtual.Cliente != null && VendaAtual.Cliente.Id > 0)
            {
                // A positive profile value turns on the credit authorisation. That value, the
                // amount, the given sale and a copy of its current payments are passed to
                // Cliente.VerificarAutorizacaoUtilizacaoCredito, and a false there refuses the
                // cheque.
                int idLimiteChequeCfg = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.LimiteChequesPermitidosCliente));
                if (idLimiteChequeCfg > 0)
                {
                    if(!Cliente.VerificarAutorizacaoUtilizacaoCredito(TiposCredito.TodosInternos,
                                                                      idLimiteChequeCfg,
                                                                      valorPgto,
                                                                      venda,
                                                                      null,
                                                                      null,
                                                                      venda.Pagamentos.ToList()))
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Método que realiza a transação CliSiTef
        /// </summary>
        /// <param name="cooCupom">Cupom fiscal da transação</param>
        /// <param name="dataHoraOperacao">Data/hora da operacao do cupom</param>
        /// <param name="venda">Venda em que o pagamento será realizado</param>
        /// <param name="valor">Valor do Pagamento</param>
        /// <param name="transacaoRealizada">Transacao realizada</param>
        private static bool realizarTransacaoCliSiTef(int cooCupom, DateTime dataHoraOperacao, Data.Venda venda, double valor, ref TransacaoCliSiTef transacaoRealizada)
        {
            // The ref output is reset before the attempt; TEF.RealizarTransacaoSiTef may fill it.
            transacaoRealizada = null;

            // The SiTef transaction set is created once, with the coupon number and time of the
            // first call. Later calls reuse it and ignore their own cooCupom and dataHoraOperacao
            // while it is non-null.
            if (ConjuntoTransacoesCliSiTef == null)
                ConjuntoTransacoesCliSiTef = TEF.IniciarConjuntoTransacoesSiTef(cooCupom, dataHoraOperacao);

            // Always runs a plain sale function, with no installment argument.
            bool success = TEF.RealizarTransacaoSiTef(ConjuntoTransacoesCliSiTef, valor, FuncoesTEF.Venda, ref transacaoRealizada, venda);

            // Any last TEF message stays on screen as a waiting notice after the call, whether it
            // succeeded or not.
            if(!Util.IsNullOrTrimEmpty(CacheDados.UltimaMensagemTransacaoTEF))
                CacheDados.ComunicacaoUsuario.ExibirMensagemTela(CacheDados.UltimaMensagemTransacaoTEF, TiposMensagemTela.Aguarde, false);

            return success;
        }

        /// <summary>
        /// Variant used by the PAA flow. The TEF function is chosen from formaPagamentoPaa, and
        /// each step is logged through gravaLogPaa.
        /// </summary>
        private static bool realizarTransacaoCliSiTef(int cooCupom, DateTime dataHoraOperacao, Data.Venda venda, double valor, ref TransacaoCliSiTef transacaoRealizada, FormaDePagamentoPAA? formaPagamentoPaa, int? qtdParcelasCartaoPaa)
        {
            CacheDados.gravaLogPaa("Realizando transação CliSitef");
            transacaoRealizada = null;
            bool success = false;

            if (ConjuntoTransacoesCliSiTef == null)
                ConjuntoTransacoesCliSiTef = TEF.IniciarConjuntoTransacoesSiTef(cooCupom, dataHoraOperacao);

            // Credito, Debito and CreditoLoja each call SiTef. Any other value, including null,
            // runs no transaction and returns false.
            if (formaPagamentoPaa == FormaDePagamentoPAA.Credito)
            {
                CacheDados.gravaLogPaa("Realizando transação Crédito");
                success = TEF.RealizarTransacaoSiTef(ConjuntoTransacoesCliSiTef, valor, FuncoesTEF.PagamentoCreditoPre, ref transacaoRealizada, venda);
            }
            else if (formaPagamentoPaa == FormaDePagamentoPAA.Debito)
            {
                CacheDados.gravaLogPaa("Realizando transação Débito");
                success = TEF.RealizarTransacaoSiTef(ConjuntoTransacoesCliSiTef, valor, FuncoesTEF.PagamentoDebito, ref transacaoRealizada, venda);
            }
            else if (formaPagamentoPaa == FormaDePagamentoPAA.CreditoLoja)
            {
                CacheDados.gravaLogPaa("Realizando transação Crédito Loja");
                // Only CreditoLoja passes an installment count, and qtdParcelasCartaoPaa must then
                // have a value, or .Value throws InvalidOperationException.
                success = TEF.RealizarTransacaoSiTef(ConjuntoTransacoesCliSiTef, valor, FuncoesTEF.PagamentoCreditoLoja, ref transacaoRealizada, venda, null, qtdParcelasCartaoPaa.Value);
            }

            // Shows the last TEF message as a waiting notice, as the simpler overload does.
            if (!Util.IsNullOrTrimEmpty(CacheDados.UltimaMensagemTransacaoTEF))
                CacheDados.ComunicacaoUsuario.ExibirMensagemTela(CacheDados.UltimaMensagemTransacaoTEF, TiposMensagemTela.Aguarde, false);

            if (success)
                CacheDados.gravaLogPaa("Transação Sitef realizada");
            else
                CacheDados.gravaLogPaa("Transação Sitef com erro");

            return success;
        }

        /// <summary>
        /// Método que realiza a transação DTEF
        /// </summary>
        /// <param name="cooCupom">Cupom fiscal da transação</param>
        /// <param name="dataHoraOperacao">Data/hora da operacao do cupom</param>
        /// <param name="venda">Venda em que o pagamento será realizado</param>
        /// <param name="valor">Valor do Pagamento</param>
        /// <param name="transacaoRealizada">Transacao realizada</param>
        private static bool realizarTransacaoDTEF(int cooCupom, DateTime dataHoraOperacao, Data.Venda venda, double valor, ref TransacaoDTEF transacaoRealizada)
        {
            // Forwards with no preselected TEF manager.
            return realizarTransacaoDTEF(cooCupom, dataHoraOperacao, venda, valor, ref transacaoRealizada, null);
        }

        /// <summary>
        /// DTEF counterpart. The shared DTEF set is created on first use with the first call's
        /// coupon data, and the screen message is cleared afterwards.
        /// </summary>
        private static bool realizarTransacaoDTEF(int cooCupom, DateTime dataHoraOperacao, Data.Venda venda, double valor, ref TransacaoDTEF transacaoRealizada, GerenciadorTEF gerenciadorPreSelecionadoTEF)
        {
            transacaoRealizada = null;

            if (ConjuntoTransacoesDTEF == null)
                ConjuntoTransacoesDTEF = TEF.IniciarConjuntoTransacoesDTEF(cooCupom, dataHoraOperacao);

            // The preselected manager, possibly null, is passed through along with a fixed 0
            // argument.
            bool success = TEF.RealizarTransacaoDTEF(ConjuntoTransacoesDTEF, valor, FuncoesTEF.Venda, ref transacaoRealizada, venda, 0, gerenciadorPreSelecionadoTEF);

            // Unlike the SiTef path, no message is kept on screen after the call.
            CacheDados.ComunicacaoUsuario.LimparMensagemTela();

            return success;
        }

        /// <summary>
        /// PAA variant for DTEF. The function is chosen from formaDePagamentoPAA, and the screen is
        /// not cleared afterwards.
        /// </summary>
        private static bool realizarTransacaoDTEF(int cooCupom, DateTime dataHoraOperacao, Data.Venda venda, double valor, ref TransacaoDTEF transacaoRealizada, GerenciadorTEF gerenciadorPreSelecionadoTEF, FormaDePagamentoPAA? formaDePagamentoPAA)
        {
            transacaoRealizada = null;
            bool success = false;

            if (ConjuntoTransacoesDTEF == null)
                ConjuntoTransacoesDTEF = TEF.IniciarConjuntoTransacoesDTEF(cooCupom, dataHoraOperacao);

            // Only Credito and Debito run a DTEF transaction. CreditoLoja, null and other values
            // return false without calling TEF.
            switch (formaDePagamentoPAA)
            {
                case FormaDePagamentoPAA.Credito:
                    success = TEF.RealizarTransacaoDTEF(ConjuntoTransacoesDTEF, valor, FuncoesTEF.PagamentoCreditoPre, ref transacaoRealizada, venda, 0, gerenciadorPreSelecionadoTEF);
                    break;
                case FormaDePagamentoPAA.Debito:
                    success = TEF.RealizarTransacaoDTEF(ConjuntoTransacoesDTEF, valor, FuncoesTEF.PagamentoDebito, ref transacaoRealizada, venda, 0, gerenciadorPreSelecionadoTEF);
                    break;
            }

            return success;
        }
        
        /// <summary>
        /// Método que realiza a transação Auttar
        /// </summary>
        /// <param name="cooCupom">Cupom fiscal da transação</param>
        /// <param name="dataHoraOperacao">Data/hora da operacao do cupom</param>
        /// <param name="venda">Venda em que o pagamento será realizado</param>
        /// <param name="valor">Valor do Pagamento</param>
        /// <param name="transacaoRealizada">Transacao realizada</param>
        private static bool realizarTransacaoAuttar(int cooCupom, DateTime dataHoraOperacao, Data.Venda venda, double valor, ref TransacaoAuttar transacaoRealizada)
        {
            // The ref output is reset before the attempt.
            transacaoRealizada = null;

            // The Auttar set is created once with the first call's coupon data and then reused by
            // later calls while it is non-null.
            if (ConjuntoTransacoesAuttar == null)
                ConjuntoTransacoesAuttar = TEF.IniciarConjuntoTransacoesAuttar(cooCupom, dataHoraOperacao);

            bool success = TEF.RealizarTransacaoAuttar(ConjuntoTransacoesAuttar, valor, FuncoesTEF.Venda, ref transacaoRealizada, venda);

            // The screen message is cleared after the call, whether it succeeded or not.
            CacheDados.ComunicacaoUsuario.LimparMensagemTela();

            return success;
        }
    }
}
