/*
 * Checks whether a sale item's unit price and its discount or surcharge can be accepted at the
 * register, and offers overloads that route item validation to a single full version. The price
 * check rejects values outside the range above zero and up to 9999.999. For fuel, it also compares
 * the price with the fuel's cost under a profile setting. The discount and surcharge check turns
 * the amount into a percentage of the original price and compares it with limits read from
 * profiles, chosen by item type and by which application is running (PDV or PDA). When a password
 * release is accepted, the check sets a flag on VendaAtual.FuncoesLiberadasComSenha and writes an
 * audit entry under the approving user's id.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using System;

namespace Melnorel.RenlaZa.Business
{
    public static partial class PDV
    {
        #region Metodos Publicos
        /// <summary>
        /// Returns true when the price is accepted. On false, mensagemInconsistencia holds the text
        /// to show and tipoInconsistencia says whether it blocks (Critica) or only warns (Aviso).
        /// The venda argument is not read here.
        /// </summary>
        public static bool ValidarPrecoUnitarioItemVenda(TiposEntidadeItemVenda tipoEntidade, object entidade, double precoUnitario,
            double precoCustoCombustivel, out string mensagemInconsistencia, Data.Venda venda, out TipoInconsistencia tipoInconsistencia)
        {
            mensagemInconsistencia = string.Empty;
            // Critica is the default, so every false result except the "cost above price, ask to
            // continue" case is critical. On a true result the value is still Critica and carries
            // no meaning.
            tipoInconsistencia = TipoInconsistencia.Critica;

            int intId = 0;
            // Each cast is taken only when tipoEntidade matches, so a mismatched object leaves
            // that variable null rather than throwing.
            Data.Produto produto = tipoEntidade == TiposEntidadeItemVenda.Produto ? entidade as Data.Produto : null;
            Data.Servico servico = tipoEntidade == TiposEntidadeItemVenda.Servico ? entidade as Data.Servico : null;
            Data.ComboMix comboMix = tipoEntidade == TiposEntidadeItemVenda.ComboMix ? entidade as Data.ComboMix : null;
            Data.Bico bico = tipoEntidade == TiposEntidadeItemVenda.Combustivel ? entidade as Data.Bico : null;
            Data.Combustivel combustivel = null;

            AbastecimentoPendente abastecimentoPendente = tipoEntidade == TiposEntidadeItemVenda.AbastecimentoPendente ? entidade as AbastecimentoPendente : null;
            // A nozzle or a pending fill is reduced to the fuel or product it dispenses. Only a
            // resolved fuel goes through the cost check below, so a tank holding a product skips
            // it.
            if (tipoEntidade == TiposEntidadeItemVenda.Combustivel)
            {
                // Fuel wins over product: the tank's product is used only when there is no fuel
                // with a positive id.
                if (bico.Tanque.Combustivel != null && bico.Tanque.Combustivel.Id > 0)
                    combustivel = bico.Tanque.Combustivel;
                else if (bico.Tanque.Produto != null && bico.Tanque.Produto.Id > 0)
                    produto = bico.Tanque.Produto;
            }
            else if (tipoEntidade == TiposEntidadeItemVenda.AbastecimentoPendente)
            {
                // For a pending fill, the Abastecimento helpers decide whether it carries a fuel
                // or a product, with fuel tested first.
                if (Abastecimento.AbastecimentoPendenteContemCombustivel(abastecimentoPendente))
                    combustivel = abastecimentoPendente.Combustivel;
                else if (Abastecimento.AbastecimentoPendenteContemProduto(abastecimentoPendente))
                    produto = abastecimentoPendente.Produto;
            }

            if (produto != null)
                intId = produto.Id;
            else if (servico != null)
                intId = servico.Id;
            else if (combustivel != null)
                intId = combustivel.Id;

            // The range checks run before the fuel cost check, so a zero or negative price never
            // reaches the profile read.
            if (precoUnitario <= 0)
            {
                // While a loss or own-consumption operation is being registered, the price entered
                // is the cost price, so the message names cost instead of unit price.
                mensagemInconsistencia = RegistrandoOperacaoPerdaOuConsumoProprio ? "O preço de custo deve ser maior que zero" : "O preço unitário deve ser maior que zero";
                return false;
            }
            else if (precoUnitario > 9999.999)
            {
                // Anything above 9999.999 is rejected, so 9999.999 passes and 10000.00 fails. The
                // limit is shown as 10000 formatted as currency in the current culture.
                mensagemInconsistencia = string.Format("O preço unitário deve ser menor que {0} (dez mil reais)", 10000.ToString("c"));
                return false;
            }

            // The cost comparison is skipped while the screen is in the
            // AbrindoWCTanquesJornadaTrabalho state and when the POS WiFi application is running.
            // In those cases a fuel sold below cost is accepted.
            if (combustivel != null && Sistema.SituacaoTelaPDV != SituacoesTelaPDV.AbrindoWCTanquesJornadaTrabalho && !CacheDados.ExecutandoAplicativoPOSWiFi)
            {
                // Only a strict shortfall triggers the profile: a price equal to cost passes. With
                // cost 5.200, a price of 5.199 goes on to the profile check.
                if (precoUnitario < precoCustoCombustivel)
                {
                    // Profile 419 chooses the behaviour. Value 2 blocks the sale, value 1 warns,
                    // and any other value, including 0 or unreadable, lets the price through.
                    int valorPerfilIgnorarPrecoMenorCustoCombustivel =
                        Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen419_IgnorarPrecoMenorCustoCombustivel));

                    if (valorPerfilIgnorarPrecoMenorCustoCombustivel == 2)
                    {
                        // Prices are shown with three decimals, matching fuel pricing precision,
                        // e.g. "R$ 5.199" against "R$ 5.200".
                        mensagemInconsistencia = string.Format("O preço de venda do combustível '{0}' não pode ser menor que seu preço de custo.\r\nVerifique o cadastro de preço de combustível na retaguarda.\r\n\r\nPreço de venda: R$ {1:0.000}\r\nPreço de custo: R$ {2:0.000}",
                            combustivel.Descricao, precoUnitario, precoCustoCombustivel);
                        return false;
                    }

                    if (valorPerfilIgnorarPrecoMenorCustoCombustivel == 1)
                    {
                        mensagemInconsistencia = string.Format("O preço de venda do combustível '{0}' é menor que seu preço de custo.\r\n\r\nPreço de venda: R$ {1:0.000}\r\nPreço de custo: R$ {2:0.000}\r\n\r\nDeseja continuar?",
                            combustivel.Descricao, precoUnitario, precoCustoCombustivel);
                        // Returning false with Aviso and a question in the message leaves it to
                        // the caller to ask the operator and accept the price if they confirm.
                        tipoInconsistencia = TipoInconsistencia.Aviso;
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true when the discount or surcharge can be applied. This may involve a yes/no
        /// prompt and a password release, which change VendaAtual and write the audit trail. On
        /// false, an empty mensagemInconsistencia means the operator declined or the release
        /// failed, so there is nothing further to show.
        /// </summary>
        public static bool ValidarDescontoAcrescimoItemVenda(TiposEntidadeItemVenda tipoEntidade, object entidade, double precoUnitarioOriginal,
                TiposDescontoAcrescimo tipoDescontoAcrescimo, double valorDescontoAcrescimo, out string mensagemInconsistencia)
        {
            mensagemInconsistencia = string.Empty;

            // Exits before any entity is dereferenced, so "no adjustment" needs no valid entity.
            if (tipoDescontoAcrescimo == TiposDescontoAcrescimo.NA || valorDescontoAcrescimo == 0)
                return true;

            int intId = 0;
            string textoTipoEntidade = string.Empty;
            string textoDescricao = string.Empty;
            // Only product, service and nozzle are resolved. For any other type, intId stays 0 and
            // the description texts stay empty in messages and audit entries.
            Data.Produto produto = tipoEntidade == TiposEntidadeItemVenda.Produto ? entidade as Data.Produto : null;
            Data.Servico servico = tipoEntidade == TiposEntidadeItemVenda.Servico ? entidade as Data.Servico : null;
            Data.Bico bico = tipoEntidade == TiposEntidadeItemVenda.Combustivel ? entidade as Data.Bico : null;

            // A nozzle whose tank holds a product instead of a fuel is checked as that product, as
            // the price check does.
            if (bico != null && bico.Tanque.Combustivel == null && bico.Tanque.Produto != null)
            {
                tipoEntidade = TiposEntidadeItemVenda.Produto;
                produto = bico.Tanque.Produto;
            }

            if (tipoEntidade == TiposEntidadeItemVenda.Produto)
            {
                intId = produto.Id;
                textoTipoEntidade = "produto";
                textoDescricao = produto.Descricao;
            }
            else if (tipoEntidade == TiposEntidadeItemVenda.Servico)
            {
                intId = servico.Id;
                textoTipoEntidade = "serviço";
                textoDescricao = servico.Descricao;
            }
            else if (tipoEntidade == TiposEntidadeItemVenda.Combustivel)
            {
                // For fuel, the id and description come from the nozzle's tank fuel, and the id
                // selects the per-fuel profile limits below.
                intId = bico.Tanque.Combustivel.Id;
                textoTipoEntidade = "combustível";
                textoDescricao = bico.Tanque.Combustivel.Descricao;
            }

            // valorDescontoAcrescimo is an amount, not a percentage, so it is turned into a
            // percentage of the original price and rounded to two decimals. Example: 0.333 off
            // 4.99 gives 6.6733, which rounds to 6.67. A zero original price gives an infinite
            // percentage with double division, which exceeds any finite limit.
            double percentualDescontoAcrescimo = Math.Round(valorDescontoAcrescimo / precoUnitarioOriginal * 100, 2);

            // Fuel uses only its own per-fuel limits and has no password release. It skips both
            // product/service blocks below and, if within limits, reaches the final return true.
            if (tipoEntidade == TiposEntidadeItemVenda.Combustivel)
            {
                if (tipoDescontoAcrescimo == TiposDescontoAcrescimo.PERCENTUAL_DESCONTO)
                {
                    double percentualMaximoDesconto =
                        Util.ToDouble(LeituraPerfis.LerValorPerfilCombustiveis(PerfisLogicos.PerfilGenComb2001_DescontoMaximo, intId));

                    // The comparison is strict, so a percentage equal to the configured maximum is
                    // accepted. With a 3% limit, 3.00 passes and 3.01 fails.
                    if (percentualDescontoAcrescimo > percentualMaximoDesconto)
                    {
                        mensagemInconsistencia = string.Format("{0} - {1}\r\n\r\nO desconto concedido ({2}%) ultrapassa o limite máximo permitido para esse combustível ({3}%).", intId,
                            textoDescricao, percentualDescontoAcrescimo, percentualMaximoDesconto);
                        return false;
                    }
                }
                else if (tipoDescontoAcrescimo == TiposDescontoAcrescimo.PERCENTUAL_ACRESCIMO)
                {
                    double percentualMaximoAcrescimo =
                        Util.ToDouble(LeituraPerfis.LerValorPerfilCombustiveis(PerfisLogicos.PerfilGenComb2002_AcrescimoMaximo, intId));

                    if (percentualDescontoAcrescimo > percentualMaximoAcrescimo)
                    {
                        mensagemInconsistencia = string.Format("{0} - {1}\r\n\r\nO acréscimo aplicado ({2}%) ultrapassa o limite máximo permitido para esse combustível ({3}%).", intId,
                            textoDescricao, percentualDescontoAcrescimo, percentualMaximoAcrescimo);
                        return false;
                    }
                }
            }

            // These defaults apply wherever the application branches below do not override them:
            // discounts allowed, no password within the limit, and over-limit exceptions allowed
            // with a password prompt. If neither PDV nor PDA is running, the permitted percentage
            // stays 0, so every positive amount is handled as over the limit.
            bool permiteDesconto = true, permitirSolicitacaoExcecoes = true, senhaNecessaria = false,
                 solicitarSenhaSupervisorSeDescontoInvalido = true;
            // The first role is requested for a release within the limit when a password is
            // required. The second role is requested for a release above the limit.
            PapeisUsuario tipoUsuarioSolicitarSenhaDesconto = PapeisUsuario.ATENDENTE,
                          tipoUsuarioSolicitarSenhaAcrescimos = PapeisUsuario.ATENDENTE;

            if (tipoEntidade != TiposEntidadeItemVenda.Combustivel && tipoDescontoAcrescimo == TiposDescontoAcrescimo.PERCENTUAL_DESCONTO)
            {
                double percentualDescontoPermitido = 0;

                if (tipoEntidade == TiposEntidadeItemVenda.Produto)
                {
                    // For products on PDV, only the maximum and the over-limit behaviour come from
                    // profiles. permiteDesconto and senhaNecessaria keep their defaults, so a
                    // discount within the limit is accepted without a password.
                    if (CacheDados.ExecutandoAplicativoPDV)
                    {
                        percentualDescontoPermitido = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen32_DescontoMaximoPDVG1));
                        // One profile value drives two flags: a value above zero allows an
                        // over-limit exception, and any value other than CancelarOperacao requests
                        // the supervisor password. The role for that password is read from the
                        // same profile.
                        permitirSolicitacaoExcecoes = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen35_OQueFazSeAtingirMaximoPermitidoPDVG1)) > 0;
                        solicitarSenhaSupervisorSeDescontoInvalido = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen35_OQueFazSeAtingirMaximoPermitidoPDVG1)) != (int)OperacoesFinanceiraDesconto.CancelarOperacao;
                        tipoUsuarioSolicitarSenhaAcrescimos = Usuario.ObterPapelUsuario(PerfisLogicos.PerfilGen35_OQueFazSeAtingirMaximoPermitidoPDVG1);
                    }
                    else if (CacheDados.ExecutandoAplicativoPDA)
                    {
                        percentualDescontoPermitido = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen350_DescontoMaximoPDAG1));
                        // The same profile value both allows the discount (above zero) and, unless
                        // it equals CancelarOperacao, requires a password even within the limit.
                        permiteDesconto = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen360_PermiteConcederDescontoPDAG1)) > 0;
                        senhaNecessaria = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen360_PermiteConcederDescontoPDAG1)) != (int)OperacoesFinanceiraDesconto.CancelarOperacao;
                        tipoUsuarioSolicitarSenhaDesconto = Usuario.ObterPapelUsuario(PerfisLogicos.PerfilGen360_PermiteConcederDescontoPDAG1);

                        permitirSolicitacaoExcecoes = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen361_OQueFazSeAtingirMaximoPermitidoPDAG1)) > 0;
                        solicitarSenhaSupervisorSeDescontoInvalido = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen361_OQueFazSeAtingirMaximoPermitidoPDAG1)) != (int)OperacoesFinanceiraDesconto.CancelarOperacao;
                        tipoUsuarioSolicitarSenhaAcrescimos = Usuario.ObterPapelUsuario(PerfisLogicos.PerfilGen361_OQueFazSeAtingirMaximoPermitidoPDAG1);
                    }
                }
                else if (tipoEntidade == TiposEntidadeItemVenda.Servico)
                {
                    if (CacheDados.ExecutandoAplicativoPDV)
                    {
                        // Services on PDV read the same set of settings as PDA, including the
                        // permission and the within-limit password requirement, from the
                        // service-group profiles.
                        percentualDescontoPermitido = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen372_DescontoMaximoPDVG2));
                        permiteDesconto = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen373_PermiteConcederDescontoPDVG2)) > 0;
                        senhaNecessaria = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen373_PermiteConcederDescontoPDVG2)) != (int)OperacoesFinanceiraDesconto.CancelarOperacao;
                        tipoUsuarioSolicitarSenhaDesconto = Usuario.ObterPapelUsuario(PerfisLogicos.PerfilGen373_PermiteConcederDescontoPDVG2);

                        permitirSolicitacaoExcecoes = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen374_OQueFazSeAtingirMaximoPermitidoPDVG2)) > 0;
                        solicitarSenhaSupervisorSeDescontoInvalido = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen374_OQueFazSeAtingirMaximoPermitidoPDVG2)) != (int)OperacoesFinanceiraDesconto.CancelarOperacao;
                        tipoUsuarioSolicitarSenhaAcrescimos = Usuario.ObterPapelUsuario(PerfisLogicos.PerfilGen374_OQueFazSeAtingirMaximoPermitidoPDVG2);
                    }
                    else if (CacheDados.ExecutandoAplicativoPDA)
                    {
                        percentualDescontoPermitido = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen375_DescontoMaximoPDAG2));
                        permiteDesconto = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen377_PermiteConcederDescontoPDAG2)) > 0;
                        senhaNecessaria = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen377_PermiteConcederDescontoPDAG2)) != (int)OperacoesFinanceiraDesconto.CancelarOperacao;
                        tipoUsuarioSolicitarSenhaDesconto = Usuario.ObterPapelUsuario(PerfisLogicos.PerfilGen377_PermiteConcederDescontoPDAG2);

                        permitirSolicitacaoExcecoes = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen378_OQueFazSeAtingirMaximoPermitidoPDAG2)) > 0;
                        solicitarSenhaSupervisorSeDescontoInvalido = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen378_OQueFazSeAtingirMaximoPermitidoPDAG2)) != (int)OperacoesFinanceiraDesconto.CancelarOperacao;
                        tipoUsuarioSolicitarSenhaAcrescimos = Usuario.ObterPapelUsuario(PerfisLogicos.PerfilGen378_OQueFazSeAtingirMaximoPermitidoPDAG2);
                    }
                }

                // Checked before any limit comparison, so a disallowed discount fails with a
                // message even when it is tiny.
                if (!permiteDesconto)
                {
                    mensagemInconsistencia = "Nâo é possível conceder descontos. Operação não autorizada.";
                    return false;
                }

                // Within the limit, the item passes unless a password is required. In that case
                // the operator is asked first and then an authorised user must enter their
                // password.
                if (percentualDescontoAcrescimo <= percentualDescontoPermitido)
                {
                    if (senhaNecessaria)
                    {
                        if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Operação requer autorização.\r\n\r\nDeseja liberar o desconto através da senha de um usuário autorizado?", TiposMensagem.Erro))
                        {
                            // The message is cleared so the caller treats the refusal as an
                            // operator choice and shows nothing more.
                            mensagemInconsistencia = string.Empty;
                            return false;
                        }

                        // Returns null when no authorised user is confirmed, and the method then
                        // returns false with an empty message.
                        Data.Usuario usuarioAprovacao = ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Concessão de desconto",
                            tipoUsuarioSolicitarSenhaDesconto);
                        if (usuarioAprovacao == null)
                            return false;

                        // The flag is OR-ed into the current sale, keeping flags already set. It
                        // goes on VendaAtual even though the price is being checked for a given
                        // item.
                        VendaAtual.FuncoesLiberadasComSenha = VendaAtual.FuncoesLiberadasComSenha | FuncoesLiberadasComSenha.DESCONTOACRESCIMO;
                        // The entry records the percentage, item kind, id and description, under
                        // the id of the user who released it, not the operator.
                        Auditoria.Registrar(string.Format("Liberado desconto de {0}% sobre o {1} {2} - {3}", percentualDescontoAcrescimo, textoTipoEntidade, intId, textoDescricao), OperacoesTrilhaAuditoria.REGISTROTELAS, usuarioAprovacao.Id);
                    }
                }
                else if (percentualDescontoAcrescimo > percentualDescontoPermitido)
                {
                    // The message is set before the exception checks, so it reaches the caller
                    // when exceptions are not allowed. It also stays set if the password release
                    // is cancelled after the prompt.
                    mensagemInconsistencia = string.Format("O desconto concedido ({0}%) ultrapassa o limite máximo permitido ({1}%).", percentualDescontoAcrescimo, percentualDescontoPermitido);

                    // When the profile allows exceptions but does not ask for the supervisor
                    // password, neither branch returns false. The method ends with true and the
                    // over-limit message still set.
                    if (!permitirSolicitacaoExcecoes)
                        return false;

                    if (solicitarSenhaSupervisorSeDescontoInvalido)
                    {
                        if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagemInconsistencia +
                                "\r\n\r\nDeseja liberar o desconto através da senha de um usuário autorizado?", TiposMensagem.Erro))
                        {
                            mensagemInconsistencia = string.Empty;
                            return false;
                        }

                        // An over-limit release asks for the role read from the over-limit
                        // profile, which can differ from the role used for a within-limit release.
                        Data.Usuario usuarioAprovacao = ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Concessão de desconto acima do limite permitido",
                            tipoUsuarioSolicitarSenhaAcrescimos);
                        if (usuarioAprovacao == null)
                            return false;

                        VendaAtual.FuncoesLiberadasComSenha = VendaAtual.FuncoesLiberadasComSenha | FuncoesLiberadasComSenha.DESCONTOACRESCIMO;
                        Auditoria.Registrar(string.Format("Liberado desconto de {0}% sobre o {1} {2} - {3}", percentualDescontoAcrescimo, textoTipoEntidade, intId, textoDescricao), OperacoesTrilhaAuditoria.REGISTROTELAS, usuarioAprovacao.Id);
                    }
                }
            }

            // The surcharge block mirrors the discount block with the surcharge profiles. It
            // reuses the flag values already set above, since only one of the two blocks can run
            // for a given type.
            if (tipoEntidade != TiposEntidadeItemVenda.Combustivel && tipoDescontoAcrescimo == TiposDescontoAcrescimo.PERCENTUAL_ACRESCIMO)
            {
                double percentualAcrescimoPermitido = 0;

                if (tipoEntidade == TiposEntidadeItemVenda.Produto)
                {
                    if (CacheDados.ExecutandoAplicativoPDV)
                    {
                        // For products on PDV, the surcharge limit is separate from the discount
                        // limit, but the over-limit behaviour profile 35 is shared with discounts.
                        percentualAcrescimoPermitido = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen33_AcrescimoMaximoPDVG1));
                        permitirSolicitacaoExcecoes = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen35_OQueFazSeAtingirMaximoPermitidoPDVG1)) > 0;
                        solicitarSenhaSupervisorSeDescontoInvalido = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen35_OQueFazSeAtingirMaximoPermitidoPDVG1)) != (int)OperacoesFinanceiraDesconto.CancelarOperacao;
                        tipoUsuarioSolicitarSenhaAcrescimos = Usuario.ObterPapelUsuario(PerfisLogicos.PerfilGen35_OQueFazSeAtingirMaximoPermitidoPDVG1);
                    }
                    else if (CacheDados.ExecutandoAplicativoPDA)
                    {
                        percentualAcrescimoPermitido = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen351_AcrescimoMaximoPDAG1));
                        // On PDA, the permission and password requirement for surcharges come from
                        // the same profile that governs discounts.
                        permiteDesconto = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen360_PermiteConcederDescontoPDAG1)) > 0;
                        senhaNecessaria = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen360_PermiteConcederDescontoPDAG1)) != (int)OperacoesFinanceiraDesconto.CancelarOperacao;
                        tipoUsuarioSolicitarSenhaDesconto = Usuario.ObterPapelUsuario(PerfisLogicos.PerfilGen360_PermiteConcederDescontoPDAG1);

                        permitirSolicitacaoExcecoes = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen361_OQueFazSeAtingirMaximoPermitidoPDAG1)) > 0;
                        solicitarSenhaSupervisorSeDescontoInvalido = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen361_OQueFazSeAtingirMaximoPermitidoPDAG1)) != (int)OperacoesFinanceiraDesconto.CancelarOperacao;
                        tipoUsuarioSolicitarSenhaAcrescimos = Usuario.ObterPapelUsuario(PerfisLogicos.PerfilGen361_OQueFazSeAtingirMaximoPermitidoPDAG1);
                    }
                }
                else if (tipoEntidade == TiposEntidadeItemVenda.Servico)
                {
                    if (CacheDados.ExecutandoAplicativoPDV)
                    {
                        percentualAcrescimoPermitido = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen371_AcrescimoMaximoPDVG2));
                        permiteDesconto = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen373_PermiteConcederDescontoPDVG2)) > 0;
                        senhaNecessaria = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen373_PermiteConcederDescontoPDVG2)) != (int)OperacoesFinanceiraDesconto.CancelarOperacao;
                        tipoUsuarioSolicitarSenhaDesconto = Usuario.ObterPapelUsuario(PerfisLogicos.PerfilGen373_PermiteConcederDescontoPDVG2);

                        permitirSolicitacaoExcecoes = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen374_OQueFazSeAtingirMaximoPermitidoPDVG2)) > 0;
                        solicitarSenhaSupervisorSeDescontoInvalido = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen374_OQueFazSeAtingirMaximoPermitidoPDVG2)) != (int)OperacoesFinanceiraDesconto.CancelarOperacao;
                        tipoUsuarioSolicitarSenhaAcrescimos = Usuario.ObterPapelUsuario(PerfisLogicos.PerfilGen374_OQueFazSeAtingirMaximoPermitidoPDVG2);
                    }
                    else if (CacheDados.ExecutandoAplicativoPDA)
                    {
                        percentualAcrescimoPermitido = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen376_AcrescimoMaximoPDAG2));
                        permiteDesconto = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen377_PermiteConcederDescontoPDAG2)) > 0;
                        senhaNecessaria = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen377_PermiteConcederDescontoPDAG2)) != (int)OperacoesFinanceiraDesconto.CancelarOperacao;
                        tipoUsuarioSolicitarSenhaDesconto = Usuario.ObterPapelUsuario(PerfisLogicos.PerfilGen377_PermiteConcederDescontoPDAG2);

                        permitirSolicitacaoExcecoes = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen378_OQueFazSeAtingirMaximoPermitidoPDAG2)) > 0;
                        solicitarSenhaSupervisorSeDescontoInvalido = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PerfilGen378_OQueFazSeAtingirMaximoPermitidoPDAG2)) != (int)OperacoesFinanceiraDesconto.CancelarOperacao;
                        tipoUsuarioSolicitarSenhaAcrescimos = Usuario.ObterPapelUsuario(PerfisLogicos.PerfilGen378_OQueFazSeAtingirMaximoPermitidoPDAG2);
                    }
                }

                // A surcharge is refused with this message whenever the discount-permission
                // profile for this item group and application is zero or below.
                if (!permiteDesconto)
                {
                    mensagemInconsistencia = "Nâo é possível aplicar acréscimos. Operação não autorizada.";
                    return false;
                }

                // Equal to the limit counts as within it. For example, with a 10% limit, 10.00%
                // passes without the over-limit path.
                if (percentualDescontoAcrescimo <= percentualAcrescimoPermitido)
                {
                    if (senhaNecessaria)
                    {
                        if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Operação requer autorização.\r\n\r\nDeseja liberar o acréscimo através da senha de um usuário autorizado?", TiposMensagem.Erro))
                        {
                            mensagemInconsistencia = string.Empty;
                            return false;
                        }

                        Data.Usuario usuarioAprovacao = ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Aplicação de acréscimo",
                            tipoUsuarioSolicitarSenhaDesconto);
                        if (usuarioAprovacao == null)
                            return false;

                        VendaAtual.FuncoesLiberadasComSenha = VendaAtual.FuncoesLiberadasComSenha | FuncoesLiberadasComSenha.DESCONTOACRESCIMO;
                        Auditoria.Registrar(string.Format("Liberado acréscimo de {0}% sobre o {1} {2} - {3}", percentualDescontoAcrescimo, textoTipoEntidade, intId, textoDescricao), OperacoesTrilhaAuditoria.REGISTROTELAS, usuarioAprovacao.Id);
                    }
                }
                else if (percentualDescontoAcrescimo > percentualAcrescimoPermitido)
                {
                    // As with discounts, the message remains set when exceptions are allowed but
                    // no password is requested, and the method then returns true.
                    mensagemInconsistencia = string.Format("O acréscimo aplicado ({0}%) ultrapassa o limite máximo permitido ({1}%).", percentualDescontoAcrescimo, percentualAcrescimoPermitido);

                    if (!permitirSolicitacaoExcecoes)
                        return false;

                    if (solicitarSenhaSupervisorSeDescontoInvalido)
                    {
                        if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagemInconsistencia +
                                "\r\n\r\nDeseja liberar o acréscimo através da senha de um usuário autorizado?", TiposMensagem.Erro))
                        {
                            mensagemInconsistencia = string.Empty;
                            return false;
                        }

                        // The over-limit surcharge release uses the role read from the over-limit
                        // profile for this item group and application.
                        Data.Usuario usuarioAprovacao = ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Aplicação de acréscimo acima do limite permitido",
                            tipoUsuarioSolicitarSenhaAcrescimos);
                        if (usuarioAprovacao == null)
                            return false;

                        // This release sets the EXCECAO flag on the current sale, OR-ed with any
                        // flags already present.
                        VendaAtual.FuncoesLiberadasComSenha = VendaAtual.FuncoesLiberadasComSenha | FuncoesLiberadasComSenha.EXCECAO;
                        Auditoria.Registrar(string.Format("Liberado acréscimo de {0}% sobre o {1} {2} - {3}", percentualDescontoAcrescimo, textoTipoEntidade, intId, textoDescricao), OperacoesTrilhaAuditoria.REGISTROTELAS, usuarioAprovacao.Id);
                    }
                }
            }

            // Reached for fuel within its limits, for accepted or released discounts and
            // surcharges, and for over-limit cases that need no password.
            return true;
        }

        /// <summary>
        /// Validates against VendaAtual, the sale currently open on the register.
        /// </summary>
        public static bool ValidarEntidadeItemVenda(TiposEntidadeItemVenda tipoEntidade, object entidade, ModosIdentificacaoEntidadeItemVenda modoIdentificacao, out string mensagemInconsistencia, out bool vendaClienteItemLoja)
        {
            return ValidarEntidadeItemVenda(tipoEntidade, entidade, modoIdentificacao, out mensagemInconsistencia, VendaAtual, out vendaClienteItemLoja);
        }

        public static bool ValidarEntidadeItemVenda(TiposEntidadeItemVenda tipoEntidade, object entidade, ModosIdentificacaoEntidadeItemVenda modoIdentificacao, out string mensagemInconsistencia, Data.Venda venda, out bool vendaClienteItemLoja)
        {
            // Treats the call as an operator-entered item rather than automatic sale generation,
            // and discards the per-sale fill-limit result.
            return ValidarEntidadeItemVenda(tipoEntidade, entidade, modoIdentificacao, out mensagemInconsistencia, venda, false, out _, out vendaClienteItemLoja);
        }

        public static bool ValidarEntidadeItemVenda(TiposEntidadeItemVenda tipoEntidade, object entidade, ModosIdentificacaoEntidadeItemVenda modoIdentificacao, out string mensagemInconsistencia, Data.Venda venda, out bool validacaoAbastecimentoCartaoRFID, out bool vendaClienteItemLoja)
        {
            // Same as the overload above, but also returns whether validation was for a fill
            // identified by RFID card.
            return ValidarEntidadeItemVenda(tipoEntidade, entidade, modoIdentificacao, out mensagemInconsistencia, venda, false, out _, out validacaoAbastecimentoCartaoRFID, out vendaClienteItemLoja);
        }

        /// <summary>
        /// Lets automatic sale generation be flagged and returns whether the per-sale fill limit
        /// was reached. The RFID result is discarded.
        /// </summary>
        public static bool ValidarEntidadeItemVenda(TiposEntidadeItemVenda tipoEntidade, object entidade, ModosIdentificacaoEntidadeItemVenda modoIdentificacao,
            out string mensagemInconsistencia, Data.Venda venda, bool validacaoParaGeracaoVendaAutomatica, out bool limiteAbastecimentosPorVendaAtingido, out bool vendaClienteItemLoja)
        {
            return ValidarEntidadeItemVenda(tipoEntidade, entidade, modoIdentificacao, out mensagemInconsistencia, venda, validacaoParaGeracaoVendaAutomatica, out limiteAbastecimentosPorVendaAtingido, out _, out vendaClienteItemLoja);
        }
        #endregion
    }
}
