/*
 * Holds the till's sales rules as static helpers that share the NHibernate session Sistema.Sessao
 * and read their limits and switches through LeituraPerfis. A customer's special price is found by
 * first choosing the customer (ObterClientePrecoEspecial), then checking or querying PrecoEspecial
 * rows by price group or person, item and item group. Item checks run through overloads that end
 * in a single validator: it applies fuel and product/service caps, then cheque and term-credit
 * authorizations, and always finishes with the test-version sale cap. The cash drawer must be set
 * up by InicializarGaveta before the opening methods use the private gaveta field. The remaining
 * methods close device connections and list terminals by Id, by activity in the last seven days,
 * or by the Ativo flag.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using Melnorel.RenlaZa.ECF;
using Melnorel.RenlaZa.Gaveta;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
    public static partial class PDV
    {
        /// <summary>
        /// A special-price customer already set on the sale with a positive Id always wins over the
        /// person passed in; otherwise the passed person is returned unchanged.
        /// </summary>
        public static Data.Pessoa ObterClientePrecoEspecial(Data.Venda vendaAtual, Data.Pessoa pessoa)
        {
            if (vendaAtual.ClientePrecoEspecial != null && vendaAtual.ClientePrecoEspecial.Id > 0)
                pessoa = vendaAtual.ClientePrecoEspecial;

            return pessoa;
        }

        /// <summary>
        /// Verifica se o cliente informado possui Preco Especial cadastrado em alguma fonte de preco
        /// </summary>
        public static bool VerificarClientePossuiPrecoEspecial(Data.Pessoa pessoa)
        {
            // Only the Id is projected and one row is fetched, so the query works as an existence
            // test: any matching row with a positive Id makes the result true.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<PrecoEspecial>()
                    .SetProjection(Data.Extensions.SetAlias("this.Id"));

            // A price group with a positive Id takes precedence: then only group-wide prices are
            // searched, and prices tied to the person alone are ignored.
            if (pessoa.GrupoPreco != null && pessoa.GrupoPreco.Id > 0)
                criteria.Add(Restrictions.Eq("this.GrupoPreco", pessoa.GrupoPreco));
            else
                criteria.Add(Restrictions.Eq("this.Pessoa", pessoa));

            criteria.SetMaxResults(1);

            return criteria.UniqueResult<int>() > 0;
        }

        public static double ValidarPrecoEspecial(Data.Pessoa pessoa, Data.Produto produto, Data.Servico servico, Data.Combustivel combustivel, double precoUnitario, out TiposDescontoAcrescimo tipoDescAcresc, bool retornarDesconto, ref bool faturamento)
        {
            // Same calculation without flushing the session first.
            return ValidarPrecoEspecial(pessoa, produto, servico, combustivel, precoUnitario, out tipoDescAcresc, retornarDesconto, ref faturamento, false);
        }
        public static double ValidarPrecoEspecial(Data.Pessoa pessoa, Data.Produto produto, Data.Servico servico, Data.Combustivel combustivel, double precoUnitario, out TiposDescontoAcrescimo tipoDescAcresc, bool retornarDesconto, ref bool faturamento, bool limparSessao)
        {
            // Set to Nenhum first so every early return below leaves the out parameter defined.
            tipoDescAcresc = TiposDescontoAcrescimo.Nenhum;

            // On the POS WiFi app the person may arrive without its price group, so the group is
            // copied from the Cliente row with the same Id; the group criterion further down then
            // uses it.
            if (CacheDados.ExecutandoAplicativoPOSWiFi && pessoa.GrupoPreco == null)
            {
                if (Sistema.Sessao == null)
                    Sistema.ConfigurarSessao(Sistema.Conexao);
                var client = Sistema.Sessao.QueryOver<Data.Cliente>().Where(c => c.Id == pessoa.Id).Take(1).SingleOrDefault();
                if (client != null && client.GrupoPreco != null)
                {
                    pessoa.GrupoPreco = client.GrupoPreco;
                }
            }

            double retorno = 0;

            // On the PDA app no special price applies (0 is returned) unless the profile is set to
            // exactly "s".
            if (CacheDados.ExecutandoAplicativoPDA && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PDAInformarPrecoEmOperacoesDevolucao) != "s")
                return retorno;

            // Loss or own-consumption operations use the cost price with three decimals, tagged as
            // Desconto, and skip the special-price lookup; a product is checked before fuel, and
            // fuel without a current price falls through to the normal lookup.
            if (RegistrandoOperacaoPerdaOuConsumoProprio)
            {
                if ((produto != null) && (produto.Id > 0))
                {
                    tipoDescAcresc = TiposDescontoAcrescimo.Desconto;
                    return produto.PrecoCusto3CasasDecimais;
                }
                    
                if ((combustivel != null) && (combustivel.Id > 0))
                {
                    if (Sistema.Sessao == null && CacheDados.ExecutandoAplicativoPOSWiFi)
                        Sistema.ConfigurarSessao(Sistema.Conexao);

                    PrecoCombustivel pc = Combustivel.RecuperarPrecoVigente(combustivel);

                    if (pc != null)
                    {
                        tipoDescAcresc = TiposDescontoAcrescimo.Desconto;
                        return pc.PrecoCusto3CasasDecimais;
                    }
                }
            }

            // With NFSe active, service items are never invoiced; otherwise faturamento is only
            // ever switched to true (client parameter "2") and is left as the caller passed it in
            // every other case.
            if (Sistema.NFSeAtiva && servico != null && servico.Id > 0)
            {
                faturamento = false;
            }
            else
            {
                if (pessoa.LerParametro((int)EnumParametrosAdicionaisCliente.Cliente_Tipo_Faturamento) == "2")
                    faturamento = true;
            }


            if (limparSessao)
            {
                // Pending changes are written to the database before
                // DAO.ForcarLimpezaSessaoAcessoBancoDados runs, so they are not lost ahead of the
                // query below.
                Sistema.Sessao.Flush();
                DAO.ForcarLimpezaSessaoAcessoBancoDados();
            }

            ICriteria criteria = Sistema.Sessao.CreateCriteria<PrecoEspecial>();

            // Same precedence as in VerificarClientePossuiPrecoEspecial: group prices replace
            // person prices when a group is set.
            if (pessoa.GrupoPreco != null && pessoa.GrupoPreco.Id > 0)
                criteria.Add(Restrictions.Eq("this.GrupoPreco", pessoa.GrupoPreco));
            else
                criteria.Add(Restrictions.Eq("this.Pessoa", pessoa));

            // Fuel must match exactly, while services and products also match a price set on their
            // level-1 group. Products are the fallback branch, so the produto filter is added
            // whenever there is no fuel or service with a positive Id, even when produto is null.
            if (combustivel != null && combustivel.Id > 0)
                criteria.Add(Restrictions.Eq("this.Combustivel", combustivel));

            else if (servico != null && servico.Id > 0)
            {
                if (servico.ServicoNivel1 != null && servico.ServicoNivel1.Id > 0)
                {
                    //Envolver as restricoes em Eq para evitar consultas com CROSS JOIN
                    criteria.Add(Restrictions.Or(Restrictions.Eq("this.Servico", servico), Restrictions.Eq("this.ServicoNivel1", servico.ServicoNivel1)));

                    //Necessário para consulta ao banco retornar primeiro registros que sejam do tipo Servico e depois os do tipo ServicoNivel1
                    criteria.AddOrder(new Order("this.Servico", false));
                }
                else
                    criteria.Add(Restrictions.Eq("this.Servico", servico));
            }
            else
            {
                if (produto != null && produto.ProdutoNivel1 != null && produto.ProdutoNivel1.Id > 0)
                {
                    //Envolver as restricoes em Eq para evitar consultas com CROSS JOIN
                    criteria.Add(Restrictions.Or(Restrictions.Eq("this.Produto", produto), Restrictions.Eq("this.ProdutoNivel1", produto.ProdutoNivel1)));

                    //Necessário para consulta ao banco retornar primeiro registros que sejam do tipo Produto e depois os do tipo ProdutoNivel1
                    criteria.AddOrder(new Order("this.Produto", false));
                }
                else
                    criteria.Add(Restrictions.Eq("this.Produto", produto));
            }

            //Limitar a 1 registro
            criteria.SetMaxResults(1);

            // With one row allowed and the descending order above, the item-specific price is
            // returned ahead of the level-1 group price when both exist; null means no special
            // price and 0 is returned.
            PrecoEspecial precoEspecial = criteria.UniqueResult<PrecoEspecial>();

            if (precoEspecial == null)
                return retorno;

            // Any non-null fuel object gives three decimals; products and services give two.
            int qtdCasasDecimaisParaTruncar = combustivel != null ? 3 : 2;

            // Type 1 is a percentage. Example: unit price 10.00 and ValorPreco -5 give
            // valorOperacao = truncate(10 × -0.05, 2) = -0.50, so the result is 0.50 when the
            // discount is asked for and 9.50 otherwise, tagged as Desconto.
            if (precoEspecial.TipoPrecoEspecial == 1)
            {
                double valorOperacao = Util.TruncarValor((precoUnitario * (precoEspecial.ValorPreco.GetValueOrDefault() / 100)), qtdCasasDecimaisParaTruncar);

                if (retornarDesconto)
                    retorno = valorOperacao * -1;
                else
                    retorno = precoUnitario + valorOperacao;

                tipoDescAcresc = (precoEspecial.ValorPreco < 0) ? TiposDescontoAcrescimo.Desconto : TiposDescontoAcrescimo.Acrescimo;
            }

            else if (precoEspecial.TipoPrecoEspecial == 2)
            {
                // Type 2 is a fixed final price. Example: unit price 10.00 and ValorPreco 9.00
                // give 1.00 as the discount or 9.00 as the price.
                if (retornarDesconto)
                    retorno = precoUnitario - precoEspecial.ValorPreco.GetValueOrDefault();
                else
                    retorno = precoEspecial.ValorPreco.GetValueOrDefault();

                // A fixed price equal to the unit price counts as Desconto; only a strictly higher
                // one is Acrescimo.
                tipoDescAcresc = (precoEspecial.ValorPreco > precoUnitario) ? TiposDescontoAcrescimo.Acrescimo : TiposDescontoAcrescimo.Desconto;
            }

            else
            {
                // Any other type is an absolute amount added to the price. Example: ValorPreco
                // -0.30 on 10.00 returns 0.30 as the discount value or 9.70 as the price.
                if (retornarDesconto)
                    retorno = precoEspecial.ValorPreco.GetValueOrDefault() * -1;
                else
                    retorno = precoUnitario + precoEspecial.ValorPreco.GetValueOrDefault();

                tipoDescAcresc = (precoEspecial.ValorPreco < 0) ? TiposDescontoAcrescimo.Desconto : TiposDescontoAcrescimo.Acrescimo;
            }

            // The result is truncated (not rounded) to the same decimals used above, so fuel keeps
            // three places.
            return Util.TruncarValor(retorno, qtdCasasDecimaisParaTruncar);
        }

        /// <summary>
        /// Valida se o Valor total do item esta de acordo com os limites definidos pelo perfil de configuracao
        /// </summary>
        public static bool ValidarValorTotalItemVenda(TiposEntidadeItemVenda tipoEntidadeItemVenda, object entidade, double quantidade, double precoUnitario, out string mensagemInconsistencia)
        {
            // Validates against the current sale VendaAtual.
            return ValidarValorTotalItemVenda(tipoEntidadeItemVenda, entidade, quantidade, precoUnitario, out mensagemInconsistencia, VendaAtual);
        }
        public static bool ValidarValorTotalItemVenda(TiposEntidadeItemVenda tipoEntidadeItemVenda, object entidade, double quantidade, double precoUnitario, out string mensagemInconsistencia, Data.Venda venda)
        {
            Data.Produto produto = tipoEntidadeItemVenda == TiposEntidadeItemVenda.Produto ? entidade as Data.Produto : null;
            // The item total is computed first; the rounding flag depends on the entity type and,
            // for products, on the AditivoReagente flag of the level-1 group (false when there is
            // none).
            double valorTotalItem = Venda.CalcularValorTotalItem(quantidade, precoUnitario, Sistema.VerificarNecessidadeArredondarValorTotalItem(tipoEntidadeItemVenda, produto != null && produto.ProdutoNivel1 != null ? produto.ProdutoNivel1.AditivoReagente : false));

            return ValidarValorTotalItemVenda(tipoEntidadeItemVenda, entidade, valorTotalItem, out mensagemInconsistencia, venda);
        }

        /// <summary>
        /// Valida se o Valor total do item esta de acordo com os limites definidos pelo perfil de configuracao
        /// </summary>
        public static bool ValidarValorTotalItemVenda(TiposEntidadeItemVenda tipoEntidadeItemVenda, object entidade, double valorTotalItem, out string mensagemInconsistencia)
        {
            return ValidarValorTotalItemVenda(tipoEntidadeItemVenda, entidade, valorTotalItem, out mensagemInconsistencia, VendaAtual);
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure returns false: fuel cap,
        /// product/service cap, term credit, cheque credit, then the test-version cap. Credit
        /// failures return false with an empty message, and on success the message ends up null
        /// because the last check resets it.
        /// </summary>
        public static bool ValidarValorTotalItemVenda(TiposEntidadeItemVenda tipoEntidadeItemVenda, object entidade, double valorTotalItem, out string mensagemInconsistencia, Data.Venda venda)
        {
            mensagemInconsistencia = string.Empty;
            int idSegmentacao = 0; //Utilizados para verificar os perfis de identificacao de item

            Data.Produto produto = tipoEntidadeItemVenda == TiposEntidadeItemVenda.Produto ? entidade as Data.Produto : null;
            Data.Servico servico = tipoEntidadeItemVenda == TiposEntidadeItemVenda.Servico ? entidade as Data.Servico : null;

            Data.Bico bico = tipoEntidadeItemVenda == TiposEntidadeItemVenda.Bico ? entidade as Data.Bico : null;
            Data.Combustivel combustivel = null;

            AbastecimentoPendente abastecimento = tipoEntidadeItemVenda == TiposEntidadeItemVenda.ABASTECIMENTO ? entidade as AbastecimentoPendente : null;

            // For a nozzle (Bico), the tank's fuel is used, or the tank's product when the tank
            // has no fuel; a pending fuelling is resolved the same way.
            if (tipoEntidadeItemVenda == TiposEntidadeItemVenda.Bico)
            {
                if (bico.Tanque.Combustivel != null && bico.Tanque.Combustivel.Id > 0)
                    combustivel = bico.Tanque.Combustivel;
                else if (bico.Tanque.Produto != null && bico.Tanque.Produto.Id > 0)
                    produto = bico.Tanque.Produto;
            }
            else if (tipoEntidadeItemVenda == TiposEntidadeItemVenda.ABASTECIMENTO)
            {
                if (Abastecimento.AbastecimentoPendenteContemCombustivel(abastecimento))
                    combustivel = abastecimento.Combustivel;
                else if (Abastecimento.AbastecimentoPendenteContemProduto(abastecimento))
                    produto = abastecimento.Produto;
            }

            // The segmentation Id comes from whichever entity was resolved, with product first; it
            // selects the per-fuel profile value below.
            if (produto != null)
                idSegmentacao = produto.Id;
            else if (servico != null)
                idSegmentacao = servico.Id;
            else if (combustivel != null)
                idSegmentacao = combustivel.Id;

            // The fuel cap is read per fuel; a value of zero or less disables it. Example: cap 200
            // and item total 250.00 reject the item with the cap shown in the current culture's
            // currency format.
            if (combustivel != null)
            {
                //Verifica preencimento dos valores maximos para combustivel
                double valorMaximoCombustivel = Util.ToDouble(LeituraPerfis.LerValorPerfilCombustiveis(PerfisLogicos.BOInformarValorMaxPorVendaCombustivel, idSegmentacao));
                if (valorMaximoCombustivel > 0)
                {
                    if (valorTotalItem > valorMaximoCombustivel)
                    {
                        mensagemInconsistencia = "O valor do combustível não pode ultrapassar " + valorMaximoCombustivel.ToString("c");
                        return false;
                    } //Fim Verificao valores maximo Combustivel
                }
            }

            // Products and services share one generic cap; the message names product when a
            // product is present, else service.
            if ((produto != null) || (servico != null))
            {
                //Verifica preenchimento dos valores maximos para produtos e servicos
                double valorMaximoProdutoServico = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.BOMaximoParaVendasComProdutosServicos));
                if (valorMaximoProdutoServico > 0)
                {
                    if (valorTotalItem > valorMaximoProdutoServico)
                    {
                        mensagemInconsistencia = "O valor do " + (produto != null ? "produto" : "serviço") + " não pode ultrapassar " + valorMaximoProdutoServico.ToString("c");
                        return false;
                    } //Fim Verificao valores maximo produto/servico
                }
            }

            // Credit authorizations are skipped on the PDA and POS WiFi apps and when there is no
            // sale. Each check is also skipped when the sale blocks that payment type or a user
            // has already authorized going over its balance.
            if (!CacheDados.ExecutandoAplicativoPDA && !CacheDados.ExecutandoAplicativoPOSWiFi && venda != null)
            {
                //Verifica preenchimento de perfil de autorizacao por forma de pagamento - CREDITO PRAZO
                if (!venda.BloquearPagamentoCreditoPrazo && !venda.UsuarioAutorizouVendaItemUltrapassaSaldoNotaPrazo)
                {
                    //Recupera o valor no Perfil de Autorizar Venda Item Acima do Crédito a Prazo
                    int idFormaPgtoPermitidaAutorizarVendaItem = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.BOAutorizarVendaItemUltrapassaCreditoPrazo));
                    // The profile holds a payment form Id; zero or less turns the authorization
                    // off.
                    if (idFormaPgtoPermitidaAutorizarVendaItem > 0)
                    {
                        //Validar se Cliente possui saldo para autorizar o pagamento
                        if (!Cliente.VerificarAutorizacaoVendaItemCredito(TiposCredito.Prazo, idFormaPgtoPermitidaAutorizarVendaItem, valorTotalItem, venda))
                            return false;
                    }
                }

                //Verifica preenchimento de perfil de autorizacao por forma de pagamento - CREDITO CHEQUE
                if (!venda.BloquearPagamentoCreditoCheque && !venda.UsuarioAutorizouVendaItemUltrapassaSaldoCheque)
                {
                    //Recupera o valor no Perfil de Autorizar Venda Item Acima do Crédito a Cheque
                    int idFormaPgtoPermitidaAutorizarVendaItem = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.BOAutorizarVendaItemUltrapassaCreditoCheque));
                    if (idFormaPgtoPermitidaAutorizarVendaItem > 0)
                    {
                        //Validar se Cliente possui saldo para autorizar o pagamento
                        if (!Cliente.VerificarAutorizacaoVendaItemCredito(TiposCredito.Cheque, idFormaPgtoPermitidaAutorizarVendaItem, valorTotalItem, venda))
                            return false;
                    }
                }
            }

            // The test-version cap runs last and overwrites mensagemInconsistencia.
            if (!ValidarLimiteValorVendaVersaoTestes(venda, valorTotalItem, out mensagemInconsistencia))
                return false;

            return true;
        }

        /// <summary>
        /// Aplica na venda o controle da limitação do valor total da venda para usuários com versões de teste do sistema (Web, Desktop e/ou PDA).
        /// </summary>
        public static bool ValidarLimiteValorVendaVersaoTestes(Data.Venda venda, double valorTotalNovoItemVenda, out string mensagemInconsistencia)
        {
            mensagemInconsistencia = null;
            // The cap applies only in development mode outside the POS WiFi app. Example: cap 100,
            // started sale net 90, new item 15 give 105 > 100, so the item is rejected; a sale not
            // yet started counts as 0.
            if (CacheDados.ModoDesenvolvimento && !CacheDados.ExecutandoAplicativoPOSWiFi)
            {
                double valorTotalVenda = 0;
                if (venda != null && venda.Iniciada)
                    valorTotalVenda += venda.ValorTotalLiquido;
                if ((valorTotalVenda + valorTotalNovoItemVenda) > Sistema.ValorMaximoVendaEmModoDesenvolvimento)
                {
                    mensagemInconsistencia = String.Format("As versões para testes do {0} não permitem vendas com valor maior que {1:c}.",
                        Util.ModuloName,
                        Sistema.ValorMaximoVendaEmModoDesenvolvimento);
                    return false;
                }
            }
            return true;
        }

        #region GAVETA DE DINHEIRO

        /// <summary>
        /// Set by InicializarGaveta; every opening method below calls Acionar on it.
        /// </summary>
        private static IGaveta gaveta { get; set; }

        public static bool InicializarGaveta()
        {
            // A drawer type of zero or less means no drawer is used, and false is returned without
            // a message.
            int tipoGaveta = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.BOTipoGavetaUtilizado));
            if (tipoGaveta <= 0)
                return false;

            // In console mode the drawer needs a printer connected directly, so it is refused when
            // documents go through the print queue or no printer is configured.
            if (ControleECF.Console && (ComunicacaoImpressoraNaoFiscal.UsarFilaImpressaoDocumentos ||
                    !ComunicacaoImpressoraNaoFiscal.ImpressoraConfigurada))
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não é possível trabalhar com gaveta sem que haja uma impressora conectada diretamente a este computador.");
                return false;
            }

            gaveta = InicializadorGaveta.InstanciarGaveta(tipoGaveta);

            if (gaveta == null)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Não foi possível estabelecer comunicação com a gaveta.\r\nVerifique os cabos e a configuração.", TiposMensagem.Atencao);
                return false;
            }

            // The status check alone decides the result; its error text is shown only when it is
            // not blank.
            RetornoFuncaoGaveta retorno = gaveta.VerificarStatus();

            if (!retorno.Sucesso && !Util.IsNullOrTrimEmpty(retorno.MensagemErro))
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(retorno.MensagemErro, TiposMensagem.Atencao);

            return retorno.Sucesso;

        }

        public static void AbrirGaveta()
        {
            if (!Sistema.UtilizaGaveta)
                return;

            // Mode 2 asks for a password of a user with the Gerencial role and audits that user's
            // Id. Mode 3 asks for employee identification, which must match the current
            // cash-register responsible. Any other value opens the drawer without asking.
            int tipoValidacaoAberturaGaveta = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.BOTipoValidacaoParaAberturaDaGaveta));
            if (tipoValidacaoAberturaGaveta == 2)
            {
                Data.Usuario usuario = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Abertura da Gaveta", PapeisUsuario.Gerencial);
                if (usuario == null)
                    return;
                Auditoria.Registrar("Abertura da gaveta autorizada através de senha de Supervisor", OperacoesTrilhaAuditoria.CaixaAbrirGaveta, usuario.Id);
            }
            else if (tipoValidacaoAberturaGaveta == 3)
            {
                RetornoComunicacaoUsuario respostaFuncionario = CacheDados.ComunicacaoUsuario.SolicitarIdentificacaoFuncionario("Responsável", true);
                switch (respostaFuncionario.Resultado)
                {
                    case TiposRetornoComunicacaoUsuario.Cancelado: return;

                    case TiposRetornoComunicacaoUsuario.OK:
                        // The identified employee is compared by Id with the responsible of the
                        // last cash register; a mismatch shows "Senha inválida." and the drawer
                        // stays closed.
                        if ((respostaFuncionario.Conteudo as Data.Funcionario).Id != Sistema.UltimoCaixa.ResponsavelAtual.Id)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Senha inválida.");
                            return;
                        }
                        break;
                }
                Auditoria.Registrar("Abertura da gaveta autorizada através de senha do funcionário responsável pelo caixa", OperacoesTrilhaAuditoria.CaixaAbrirGaveta, Sistema.UltimoCaixa.ResponsavelAtual.Id);
            }

            gaveta.Acionar();
        }

        public static void AbrirGavetaSangria()
        {
            if (!Sistema.UtilizaGaveta)
                return;

            // Opens on cash withdrawal only when the profile is "s", ignoring case and surrounding
            // spaces, and never asks for authorization.
            string abrirGaveta = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CaixaAbrirGavetaDinheiroNaSangria);
            if (abrirGaveta.Trim().ToLower() == "s")
                gaveta.Acionar();
        }

        public static void AbrirGavetaAberturaCaixaTrocoInicial()
        {
            if (!Sistema.UtilizaGaveta)
                return;

            // Same rule as for withdrawals, but driven by the opening-change profile.
            string abrirGaveta = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CaixaAbrirGavetaDinheiroTrocoInicialNaAbertura);
            if (abrirGaveta.Trim().ToLower() == "s")
                gaveta.Acionar();
        }

        #endregion

        #region METODOS PARA DISPOSITIVOS (BICOS E CHIPS)

        /// <summary>
        /// The PFSOA connection is closed only if it was initialized, PFCBI is always closed, and
        /// DTEF is ended only when the whole system is shutting down and DTEF was initialized.
        /// </summary>
        public static void Finalizar(bool finalizarSistema)
        {
            if (Sistema.ComunicacaoPFSOAInicializada)
                ComunicacaoPFSOA.EncerrarConexaoPFSOA();

            Abastecimento.EncerrarConexaoPFCBI();

            //Finalizar o DTEF se necessário
            if (finalizarSistema)
            {
                if (Sistema.DTEFInicializado)
                    TEF.FinalizarDTEF();
            }
        }

        #endregion

        #region || Métodos para PDV ||

        public static Data.PDV RecuperarPorId(int numeroPDV)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.PDV>();
            criteria.Add(Restrictions.IdEq(numeroPDV));
            criteria.SetMaxResults(1);
            // Fetches at most one terminal by Id and unproxies its object tree to depth 3.
            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.PDV>(
                            Sistema.Sessao, criteria, 3);
        }

        public static List<Data.PDV> RecuperarPDVsAtivosUsandoEsteBancoDados()
        {
            // A terminal counts as active when its last sale is on or after midnight seven days
            // before today; time of day today does not move the limit.
            DateTime limite = DateTime.Today.AddDays(-7);

            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.PDV>()
                .Add(Restrictions.Ge("DataHoraUltimaVenda", limite));

            var listaPDVsRetorno = criteria.List<Data.PDV>();

            return listaPDVsRetorno.ToList();
        }

        public static List<int> RecuperarIdsPDVsAtivosUsandoEsteBancoDados(ISession sessao)
        {
            DateTime limite = DateTime.Today.AddDays(-7);

            // Only the Id column is projected, so the list holds plain ints.
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.PDV>()
                .SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(Data.PDV)))
                .SetProjection(Data.Extensions.SetAlias("Id"))
                .Add(Restrictions.Ge("DataHoraUltimaVenda", limite));

            var retornoDB = criteria.List<int>();

            // An empty result returns null instead of an empty list, so callers must check for
            // null.
            if (Util.IsNullOrEmpty(retornoDB))
                return null;

            return retornoDB.ToList();
        }

        public static List<int> RecuperarIdsPDVsAtivosUsandoEsteBancoDados()
        {
            // Runs DAO.LimparSessaoAcessoBancoDados on the shared session before the same query.
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            return RecuperarIdsPDVsAtivosUsandoEsteBancoDados(Sistema.Sessao);
        }

        //Retorna a quantidade que será utilizada ao Truncar o valor da venda, desconsiderando as casas decimais do valor
        public static double CalcularQuantidadeUsandoTruncamentoValores(double valorTotalItem, double precoUnitario)
        {
            return CacheDados.CalcularQuantidadeUsandoTruncamentoValores(valorTotalItem, precoUnitario);
        }
        //Retorna o preço unitário que será utilizado ao Truncar o valor da venda, desconsiderando as casas decimais do valor
        public static double CalcularPrecoUnitarioUsandoTruncamentoValores(double valorTotalItem, double qtd, int qtdCasasDecimais)
        {
            // The price starts truncated and is nudged by one unit of the last decimal until qty ×
            // price, truncated to cents, reaches the total, then stepped back once if it passes
            // it. Example: total 50.00, qty 3, 3 decimals: 16.666 gives 49.99, so one step to
            // 16.667 gives 50.00 and the result is 16.667.
            double valorPreco = Util.TruncarValor(valorTotalItem / qtd, qtdCasasDecimais);

            //Efetua controle para não ficar calculando o valor, caso tenha sido passado um preço menor que qtdCasasDecimais
            //exemplo .0001, fazendo que o round não chegue aT o valor total
            double precoAumentarDiminuir = 1 / Math.Pow(10, qtdCasasDecimais);
            //Se o valor ficar menor que o calculado, adiciona o incremento
            while (Util.TruncarValor(qtd * valorPreco, 2) < valorTotalItem)
                valorPreco = Math.Round(valorPreco + precoAumentarDiminuir, qtdCasasDecimais);
            //Se o valor ficar maior que o calculado subtrai o incremento
            if ((Util.TruncarValor(qtd * valorPreco, 2) > valorTotalItem))
                valorPreco = Math.Round(valorPreco - precoAumentarDiminuir, qtdCasasDecimais);
            return valorPreco;
        }

        //Metodo criado para recuperar o PrecoUnitario com 1 casa decimal caso necesario, e manter a validacao de quantidade original solicitada
        public static double CalcularPrecoUnitarioParaNotaFiscalEletronica(double valorTotalItem, double quantidade, int qtdCasasDecimais)
        {
            // Like the truncating version, but it compares rounded cents and steps by 0.001, or by
            // one unit of the last decimal when fewer than three decimals are used. Example: total
            // 10.00, qty 3, 3 decimals: 3.333 × 3 = 9.999 rounds to 10.00,
            // so 3.333 is kept with no step.
            double valorPreco = Util.TruncarValor(valorTotalItem / quantidade, qtdCasasDecimais);
            double passo = Math.Max(0.001, 1 / Math.Pow(10, qtdCasasDecimais));

            while (Math.Round(quantidade * valorPreco, 2) < valorTotalItem)
                valorPreco = Math.Round(valorPreco + passo, qtdCasasDecimais);

            if (Math.Round(quantidade * valorPreco, 2) > valorTotalItem)
                valorPreco = Math.Round(valorPreco - passo, qtdCasasDecimais);

            return valorPreco;
        }

        #endregion

        #region Pagamentos

        public static bool ValidarValorPagamento(Data.FormaPagamento formaPgto, GerenciadorTEF gerenciadorTEFVinculadoServicoPagamentoIntegrado, double valorPgto)
        {
            // Cheque payments are checked against the cheque credit only on a started sale with a
            // determining cheque credit balance and a positive payment-form Id in the profile. The
            // payments already on the sale are passed along.
            if (formaPgto.Classe == ClassesFormaPagamento.Cheque)
            {
                //Verificando possibilidade de ultrapassar crédito a cheque
                if (VendaAtual.Iniciada && VendaAtual.SaldoCreditoChequeDeterminante != null)
                {
                    int idFormaPgtoPermitidaAutorizarVendaItem = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.BOAutorizarVendaItemUltrapassaCreditoCheque));
                    if (idFormaPgtoPermitidaAutorizarVendaItem > 0)
                    {
                        if (!Cliente.VerificarAutorizacaoUtilizacaoCredito(TiposCredito.Cheque, idFormaPgtoPermitidaAutorizarVendaItem, valorPgto, VendaAtual, null, null, VendaAtual.Pagamentos.ToList()))
                            return false;
                    }
                }
            }

            // The change the entered payment may give is checked on the operation being paid, and the
            // amounts allowed are kept for AtribuirTrocoPorFormasPagamento (as Venda.CupomAutomatico.cs does).
            bool trocoCartaoAutorizado, trocoChequeAutorizado;
            if (VendaAtual.Iniciada)
                return FormaPagamento.VerificarPermissaoTrocoVenda(formaPgto.Classe, valorPgto, VendaAtual.Pagamentos.ToList(), VendaAtual.ValorTotalLiquido, VendaAtual.Id, out trocoCartaoAutorizado, out trocoChequeAutorizado);
            if (ReceitaAtual != null)
                return FormaPagamento.VerificarPermissaoTrocoVenda(formaPgto.Classe, valorPgto, ReceitaAtual.Pagamentos.ToList(), ReceitaAtual.Valor, ReceitaAtual.Id, out trocoCartaoAutorizado, out trocoChequeAutorizado);
            if (QuitacaoAtual != null)
                return FormaPagamento.VerificarPermissaoTrocoVenda(formaPgto.Classe, valorPgto, QuitacaoAtual.Pagamentos.ToList(), QuitacaoAtual.ValorTotal, QuitacaoAtual.Id, out trocoCartaoAutorizado, out trocoChequeAutorizado);
            if (TrocaFormasPgtoAtual != null)
                return FormaPagamento.VerificarPermissaoTrocoVenda(formaPgto.Classe, valorPgto, TrocaFormasPgtoAtual.Pagamentos.ToList(), TrocaFormasPgtoAtual.ValorTotal, TrocaFormasPgtoAtual.Id, out trocoCartaoAutorizado, out trocoChequeAutorizado);

            return true;
        }

        #endregion

        internal static List<Data.PDV> RecuperarTodos()
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.PDV>();
            // Loads every registered terminal and unproxies each to depth 2.
            return DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.PDV>(
                Sistema.Sessao, criteria, 2);
        }

        /// <summary>
        /// Recupera quantidade de PDVs cadastrados e ativos na tabela TPDV
        /// </summary>
        /// <returns>quantidade de PDVs ativos</returns>
        internal static int RecuperarQtdPDVsCadastradosAtivos()
        {
            // Counts terminals flagged Ativo, without loading the rows.
            return Sistema.Sessao.QueryOver<Data.PDV>()
                .Where(p => p.Ativo)
                .RowCount();
        }
    }
}
