/*
 * Validates a discount or surcharge typed on a sale item against limits and permissions read from
 * configuration profiles, and asks for an authorizing user's password when those settings require
 * one. The amount is first turned into a percentage of the original unit price, then checked by
 * item kind. Fuel is checked only against per-fuel limits. Products and services use limits and
 * permission flags that differ between the PDV and PDA applications, as reported by CacheDados. A
 * successful password release sets a flag on VendaAtual.FuncoesLiberadasComSenha and writes an
 * audit entry with the releasing user's Id, while the two ValidarEntidadeItemVenda overloads only
 * fill in default arguments and forward.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using System;

namespace Melnorel.RenlaZa.Business
{
    public static partial class PDV
    {
        /// <summary>
        /// Returns true when the adjustment may be applied. It returns false with
        /// mensagemInconsistencia set for a rule breach, or false with an empty message when the
        /// operator declines the prompt. It can show dialogs through CacheDados.ComunicacaoUsuario
        /// and changes VendaAtual, so it belongs on the interactive item-entry path.
        /// </summary>
        public static bool ValidarDescontoAcrescimoItemVenda(TiposEntidadeItemVenda tipoEntidade, object entidade, double precoUnitarioOriginal,
            Melnorel.RenlaZa.Data.Enum.TiposDescontoAcrescimo tipoDescontoAcrescimo, double valorDescontoAcrescimo, out string mensagemInconsistencia)
        {
            // Cleared first so that every true return, and every declined prompt, leaves an empty
            // message.
            mensagemInconsistencia = string.Empty;

            // No adjustment type or a zero amount needs no check; returning here also keeps the
            // division by precoUnitarioOriginal below from being reached.
            if (tipoDescontoAcrescimo == TiposDescontoAcrescimo.Nenhum || valorDescontoAcrescimo == 0)
                return true;

            // These three values feed only the messages and audit text; they keep these defaults
            // if tipoEntidade matches none of the branches below.
            int identificador = 0;
            string nomeEntidade = string.Empty;
            string descricaoEntidade = string.Empty;

            // Each cast yields null unless the declared kind matches and the object really is of
            // that type, so a mismatched entidade leaves all three null.
            Produto produto = tipoEntidade == TiposEntidadeItemVenda.Produto ? entidade as Produto : null;
            Servico servico = tipoEntidade == TiposEntidadeItemVenda.Servico ? entidade as Servico : null;
            Bico bico = tipoEntidade == TiposEntidadeItemVenda.Combustivel ? entidade as Bico : null;

            // A nozzle whose tank holds a product instead of a fuel is checked as that product, as
            // the price check does.
            if (bico != null && bico.Tanque.Combustivel == null && bico.Tanque.Produto != null)
            {
                // Reassigning tipoEntidade makes every later branch, including the limit and
                // permission reads, treat the nozzle as a product rather than as fuel.
                tipoEntidade = TiposEntidadeItemVenda.Produto;
                produto = bico.Tanque.Produto;
            }

            // produto, servico and bico are dereferenced without checks, so entidade must be a
            // non-null object of the type that matches tipoEntidade.
            if (tipoEntidade == TiposEntidadeItemVenda.Produto)
            {
                identificador = produto.Id;
                nomeEntidade = "produto";
                descricaoEntidade = produto.Descricao;
            }

            else if (tipoEntidade == TiposEntidadeItemVenda.Servico)
            {
                identificador = servico.Id;
                nomeEntidade = "serviço";
                descricaoEntidade = servico.Descricao;
            }

            else if (tipoEntidade == TiposEntidadeItemVenda.Combustivel)
            {
                // The fuel's Id, not the nozzle's, is used for display and as the key for the
                // per-fuel limit profiles read below.
                identificador = bico.Tanque.Combustivel.Id;
                nomeEntidade = "combustível";
                descricaoEntidade = bico.Tanque.Combustivel.Descricao;
            }

            // The amount is absolute and is turned into a percentage of the original price,
            // rounded to two decimals; for example 0.75 on 15.80 gives 4.7468… and becomes 4.75.
            // With a zero price the double division gives an infinity of the amount's sign, and
            // the limit comparisons below apply to that value.
            double descontoAcrescimoPercentual = Math.Round((valorDescontoAcrescimo / precoUnitarioOriginal) * 100, 2);

            // Fuel items are checked only against the per-fuel maximum, with no password release.
            // The product and service blocks below skip fuel, so a fuel item within its limit
            // reaches the final return true.
            if (tipoEntidade == TiposEntidadeItemVenda.Combustivel)
            {
                if (tipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto)
                {
                    // The limit is read per fuel Id and compared with the rounded percentage using
                    // a strict greater-than, so a percentage equal to the limit passes.
                    double percentualMaximoDesconto = Util.ToDouble(LeituraPerfis.LerValorPerfilCombustiveis(PerfisLogicos.DESCONTO_MAXIMO_PERMITIDO, identificador));

                    if (descontoAcrescimoPercentual > percentualMaximoDesconto)
                    {
                        mensagemInconsistencia = string.Format("{0} - {1}\r\n\r\nO desconto concedido ({2}%) ultrapassa o limite máximo permitido para esse combustível ({3}%).", identificador, descricaoEntidade, descontoAcrescimoPercentual, percentualMaximoDesconto);
                        return false;
                    }
                }

                else if (tipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo)
                {
                    // Surcharges on fuel follow the same rule with the per-fuel surcharge maximum.
                    double percentualMaximoAcrescimo = Util.ToDouble(LeituraPerfis.LerValorPerfilCombustiveis(PerfisLogicos.ACRESCIMO_MAXIMO_PERMITIDO, identificador));

                    if (descontoAcrescimoPercentual > percentualMaximoAcrescimo)
                    {
                        mensagemInconsistencia = string.Format("{0} - {1}\r\n\r\nO acréscimo aplicado ({2}%) ultrapassa o limite máximo permitido para esse combustível ({3}%).", identificador, descricaoEntidade, descontoAcrescimoPercentual, percentualMaximoAcrescimo);
                        return false;
                    }
                }
            }

            // Defaults for values a branch below does not assign. The PDV product branch, for
            // example, never sets concederDescontoHabilitado or liberarDescontoAutomatico, so
            // product discounts there are enabled and need no password within the limit.
            bool concederDescontoHabilitado = true, permitirLiberarDescontoPorSenha = true, liberarDescontoAutomatico = false, permitirLiberarDescontoPorSenhaUsuarios = true;
            Data.Enum.PapeisUsuario papelMinimoLiberarSenha = Data.Enum.PapeisUsuario.Caixa, papelMinimoLiberarSenhaUsuarios = Data.Enum.PapeisUsuario.Caixa;

            // Discounts on products and services: settings are read by item kind and by running
            // application, then the percentage is compared with the limit.
            if (tipoEntidade != TiposEntidadeItemVenda.Combustivel && tipoDescontoAcrescimo == TiposDescontoAcrescimo.Desconto)
            {
                // When neither ExecutandoAplicativoPDV nor ExecutandoAplicativoPDA is true,
                // nothing is read and this stays 0, so any positive percentage counts as over the
                // limit.
                double percentualMaximoDesconto = 0;

                if (tipoEntidade == TiposEntidadeItemVenda.Produto)
                {
                    if (CacheDados.ExecutandoAplicativoPDV)
                    {
                        percentualMaximoDesconto = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.DESCONTO_MAX_PERMITIDO_PRODUTO));
                        permitirLiberarDescontoPorSenha = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PERMISSAO_CONCEDER_DESCONTO)) > 0;
                        permitirLiberarDescontoPorSenhaUsuarios = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PERMISSAO_CONCEDER_DESCONTO)) != (int)TiposLiberacaoAutorizacao.TODOS_USUARIOS_PDV;
                        papelMinimoLiberarSenhaUsuarios = Usuario.ObterPapelUsuario(PerfisLogicos.PERMISSAO_CONCEDER_DESCONTO);
                    }

                    else if (CacheDados.ExecutandoAplicativoPDA)
                    {
                        percentualMaximoDesconto = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.DESCONTO_MAXIMO_PERMITIDO_PRODUTO_PDA));
                        // On the PDA two profiles are used. CONCEDER_* decides whether discounts
                        // are allowed and whether one within the limit still needs a password,
                        // with papelMinimoLiberarSenha. PERMITIR_LIBERAR_* decides the password
                        // release above the limit, with papelMinimoLiberarSenhaUsuarios.
                        concederDescontoHabilitado = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CONCEDER_DESCONTO_PRODUTO_PDA)) > 0;
                        liberarDescontoAutomatico = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CONCEDER_DESCONTO_PRODUTO_PDA)) != (int)TiposLiberacaoAutorizacao.TODOS_USUARIOS_PDV;
                        papelMinimoLiberarSenha = Usuario.ObterPapelUsuario(PerfisLogicos.CONCEDER_DESCONTO_PRODUTO_PDA);

                        permitirLiberarDescontoPorSenha = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PERMITIR_LIBERAR_DESCONTO_PRODUTO_PDA)) > 0;
                        permitirLiberarDescontoPorSenhaUsuarios = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PERMITIR_LIBERAR_DESCONTO_PRODUTO_PDA)) != (int)TiposLiberacaoAutorizacao.TODOS_USUARIOS_PDV;
                        papelMinimoLiberarSenhaUsuarios = Usuario.ObterPapelUsuario(PerfisLogicos.PERMITIR_LIBERAR_DESCONTO_PRODUTO_PDA);
                    }
                }

                else if (tipoEntidade == TiposEntidadeItemVenda.Servico)
                {
                    if (CacheDados.ExecutandoAplicativoPDV)
                    {
                        percentualMaximoDesconto = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.DESCONTO_MAX_PERMITIDO_SERVICO));
                        // Services on the PDV follow the same two-profile scheme:
                        // PERMITIR_DESCONTO_SERVICO governs use within the limit and
                        // LIBERAR_DESCONTO_SERVICO governs release above it.
                        concederDescontoHabilitado = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PERMITIR_DESCONTO_SERVICO)) > 0;
                        liberarDescontoAutomatico = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PERMITIR_DESCONTO_SERVICO)) != (int)TiposLiberacaoAutorizacao.TODOS_USUARIOS_PDV;
                        papelMinimoLiberarSenha = Usuario.ObterPapelUsuario(PerfisLogicos.PERMITIR_DESCONTO_SERVICO);

                        permitirLiberarDescontoPorSenha = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.LIBERAR_DESCONTO_SERVICO)) > 0;
                        permitirLiberarDescontoPorSenhaUsuarios = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.LIBERAR_DESCONTO_SERVICO)) != (int)TiposLiberacaoAutorizacao.TODOS_USUARIOS_PDV;
                        papelMinimoLiberarSenhaUsuarios = Usuario.ObterPapelUsuario(PerfisLogicos.LIBERAR_DESCONTO_SERVICO);
                    }

                    else if (CacheDados.ExecutandoAplicativoPDA)
                    {
                        percentualMaximoDesconto = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.DESCONTO_MAXIMO_PERMITIDO_SERVICO_PDA));
                        concederDescontoHabilitado = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CONCEDER_DESCONTO_SERVICO_PDA)) > 0;
                        liberarDescontoAutomatico = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CONCEDER_DESCONTO_SERVICO_PDA)) != (int)TiposLiberacaoAutorizacao.TODOS_USUARIOS_PDV;
                        papelMinimoLiberarSenha = Usuario.ObterPapelUsuario(PerfisLogicos.CONCEDER_DESCONTO_SERVICO_PDA);

                        permitirLiberarDescontoPorSenha = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PERMITIR_LIBERAR_DESCONTO_SERVICO_PDA)) > 0;
                        permitirLiberarDescontoPorSenhaUsuarios = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PERMITIR_LIBERAR_DESCONTO_SERVICO_PDA)) != (int)TiposLiberacaoAutorizacao.TODOS_USUARIOS_PDV;
                        papelMinimoLiberarSenhaUsuarios = Usuario.ObterPapelUsuario(PerfisLogicos.PERMITIR_LIBERAR_DESCONTO_SERVICO_PDA);
                    }
                }

                // Checked before the limit, so a disabled feature rejects even a small discount
                // without any prompt.
                if (concederDescontoHabilitado == false)
                {
                    mensagemInconsistencia = "Nâo é possível conceder descontos. Operação não autorizada.";
                    return false;
                }

                // Within the limit the discount is accepted unless the settings demand
                // authorization. In that case the operator must confirm, and a user holding at
                // least papelMinimoLiberarSenha must enter a password.
                if (descontoAcrescimoPercentual <= percentualMaximoDesconto)
                {
                    if (liberarDescontoAutomatico)
                    {
                        if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Operação requer autorização.\r\n\r\nDeseja liberar o desconto através da senha de um usuário autorizado?", TiposMensagem.Pergunta) == false)
                        {
                            // A declined prompt returns false with an empty message, which lets
                            // the caller tell a cancel from a rule violation.
                            mensagemInconsistencia = string.Empty;
                            return false;
                        }

                        Data.Usuario liberadoPor = ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Concessão de desconto", papelMinimoLiberarSenha);

                        // A null user means the password step produced no authorizing user; the
                        // message is still empty here, so the caller sees this the same way as a
                        // cancel.
                        if (liberadoPor == null)
                            return false;

                        // OR-ing keeps any functions already released on VendaAtual and adds the
                        // discount flag.
                        VendaAtual.FuncoesLiberadasComSenha |= FuncoesLiberadasComSenha.CONCEDER_DESCONTOS;

                        Auditoria.Registrar(string.Format("Liberado desconto de {0}% sobre o {1} {2} - {3}", descontoAcrescimoPercentual, nomeEntidade, identificador, descricaoEntidade), OperacoesTrilhaAuditoria.SENHA_UTILIZADA, liberadoPor.Id);
                    }
                }

                else if (descontoAcrescimoPercentual > percentualMaximoDesconto)
                {
                    // Set before the permission checks so that a false return here carries the
                    // reason; the same text also opens the prompt below.
                    mensagemInconsistencia = string.Format("O desconto concedido ({0}%) ultrapassa o limite máximo permitido ({1}%).", descontoAcrescimoPercentual, percentualMaximoDesconto);

                    // When release by password is not allowed, the over-limit discount is rejected
                    // outright with the message above.
                    if (permitirLiberarDescontoPorSenha == false)
                        return false;

                    if (permitirLiberarDescontoPorSenhaUsuarios)
                    {
                        if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagemInconsistencia + "\r\n\r\nDeseja liberar o desconto através da senha de um usuário autorizado?", TiposMensagem.Pergunta) == false)
                        {
                            mensagemInconsistencia = string.Empty;
                            return false;
                        }

                        // Above the limit, the role from the release profile
                        // (papelMinimoLiberarSenhaUsuarios) is required, not the within-limit
                        // role.
                        Data.Usuario liberadoPor = ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Concessão de desconto acima do limite permitido", papelMinimoLiberarSenhaUsuarios);

                        // Unlike a declined prompt, this return keeps the over-limit message set.
                        if (liberadoPor == null)
                            return false;

                        VendaAtual.FuncoesLiberadasComSenha |= FuncoesLiberadasComSenha.CONCEDER_DESCONTOS;

                        Auditoria.Registrar(string.Format("Liberado desconto de {0}% sobre o {1} {2} - {3}", descontoAcrescimoPercentual, nomeEntidade, identificador, descricaoEntidade), OperacoesTrilhaAuditoria.SENHA_UTILIZADA, liberadoPor.Id);
                    }
                }
            }

            // Surcharges repeat the discount flow with the surcharge limit profiles. The
            // permission flags and roles come from the same profiles the discount block reads.
            if (tipoEntidade != TiposEntidadeItemVenda.Combustivel && tipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo)
            {
                // As with discounts, when no running application is detected this stays 0, so any
                // positive surcharge counts as over the limit.
                double percentualMaximoAcrescimo = 0;

                if (tipoEntidade == TiposEntidadeItemVenda.Produto)
                {
                    if (CacheDados.ExecutandoAplicativoPDV)
                    {
                        percentualMaximoAcrescimo = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ACRESCIMO_MAX_PERMITIDO_PRODUTO));
                        permitirLiberarDescontoPorSenha = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PERMISSAO_CONCEDER_DESCONTO)) > 0;
                        permitirLiberarDescontoPorSenhaUsuarios = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PERMISSAO_CONCEDER_DESCONTO)) != (int)TiposLiberacaoAutorizacao.TODOS_USUARIOS_PDV;
                        papelMinimoLiberarSenhaUsuarios = Usuario.ObterPapelUsuario(PerfisLogicos.PERMISSAO_CONCEDER_DESCONTO);
                    }

                    else if (CacheDados.ExecutandoAplicativoPDA)
                    {
                        percentualMaximoAcrescimo = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ACRESCIMO_MAXIMO_PERMITIDO_PRODUTO_PDA));
                        concederDescontoHabilitado = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CONCEDER_DESCONTO_PRODUTO_PDA)) > 0;
                        liberarDescontoAutomatico = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CONCEDER_DESCONTO_PRODUTO_PDA)) != (int)TiposLiberacaoAutorizacao.TODOS_USUARIOS_PDV;
                        papelMinimoLiberarSenha = Usuario.ObterPapelUsuario(PerfisLogicos.CONCEDER_DESCONTO_PRODUTO_PDA);

                        permitirLiberarDescontoPorSenha = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PERMITIR_LIBERAR_DESCONTO_PRODUTO_PDA)) > 0;
                        permitirLiberarDescontoPorSenhaUsuarios = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PERMITIR_LIBERAR_DESCONTO_PRODUTO_PDA)) != (int)TiposLiberacaoAutorizacao.TODOS_USUARIOS_PDV;
                        papelMinimoLiberarSenhaUsuarios = Usuario.ObterPapelUsuario(PerfisLogicos.PERMITIR_LIBERAR_DESCONTO_PRODUTO_PDA);
                    }
                }

                else if (tipoEntidade == TiposEntidadeItemVenda.Servico)
                {
                    if (CacheDados.ExecutandoAplicativoPDV)
                    {
                        percentualMaximoAcrescimo = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ACRESCIMO_MAX_PERMITIDO_SERVICO));
                        concederDescontoHabilitado = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PERMITIR_DESCONTO_SERVICO)) > 0;
                        liberarDescontoAutomatico = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PERMITIR_DESCONTO_SERVICO)) != (int)TiposLiberacaoAutorizacao.TODOS_USUARIOS_PDV;
                        papelMinimoLiberarSenha = Usuario.ObterPapelUsuario(PerfisLogicos.PERMITIR_DESCONTO_SERVICO);

                        permitirLiberarDescontoPorSenha = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.LIBERAR_DESCONTO_SERVICO)) > 0;
                        permitirLiberarDescontoPorSenhaUsuarios = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.LIBERAR_DESCONTO_SERVICO)) != (int)TiposLiberacaoAutorizacao.TODOS_USUARIOS_PDV;
                        papelMinimoLiberarSenhaUsuarios = Usuario.ObterPapelUsuario(PerfisLogicos.LIBERAR_DESCONTO_SERVICO);
                    }

                    else if (CacheDados.ExecutandoAplicativoPDA)
                    {
                        percentualMaximoAcrescimo = Util.ToDouble(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ACRESCIMO_MAXIMO_PERMITIDO_SERVICO_PDA));
                        concederDescontoHabilitado = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CONCEDER_DESCONTO_SERVICO_PDA)) > 0;
                        liberarDescontoAutomatico = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CONCEDER_DESCONTO_SERVICO_PDA)) != (int)TiposLiberacaoAutorizacao.TODOS_USUARIOS_PDV;
                        papelMinimoLiberarSenha = Usuario.ObterPapelUsuario(PerfisLogicos.CONCEDER_DESCONTO_SERVICO_PDA);

                        permitirLiberarDescontoPorSenha = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PERMITIR_LIBERAR_DESCONTO_SERVICO_PDA)) > 0;
                        permitirLiberarDescontoPorSenhaUsuarios = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PERMITIR_LIBERAR_DESCONTO_SERVICO_PDA)) != (int)TiposLiberacaoAutorizacao.TODOS_USUARIOS_PDV;
                        papelMinimoLiberarSenhaUsuarios = Usuario.ObterPapelUsuario(PerfisLogicos.PERMITIR_LIBERAR_DESCONTO_SERVICO_PDA);
                    }
                }

                // The flag keeps its discount name, but here it holds the permission read in the
                // surcharge branches above.
                if (concederDescontoHabilitado == false)
                {
                    mensagemInconsistencia = "Nâo é possível aplicar acréscimos. Operação não autorizada.";
                    return false;
                }

                // Within the limit a password is asked only when liberarDescontoAutomatico was set
                // by the branch that ran; the PDV product branch leaves it false.
                if (descontoAcrescimoPercentual <= percentualMaximoAcrescimo)
                {
                    if (liberarDescontoAutomatico)
                    {
                        if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao("Operação requer autorização.\r\n\r\nDeseja liberar o acréscimo através da senha de um usuário autorizado?", TiposMensagem.Pergunta) == false)
                        {
                            // As for discounts, a cancel returns false with an empty message.
                            mensagemInconsistencia = string.Empty;
                            return false;
                        }

                        Data.Usuario liberadoPor = ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Aplicação de acréscimo", papelMinimoLiberarSenha);

                        if (liberadoPor == null)
                            return false;

                        // A surcharge released within the limit sets the CONCEDER_ACRESCIMOS flag,
                        // as does the over-limit release below.
                        VendaAtual.FuncoesLiberadasComSenha |= FuncoesLiberadasComSenha.CONCEDER_ACRESCIMOS;

                        Auditoria.Registrar(string.Format("Liberado acréscimo de {0}% sobre o {1} {2} - {3}", descontoAcrescimoPercentual, nomeEntidade, identificador, descricaoEntidade), OperacoesTrilhaAuditoria.SENHA_UTILIZADA, liberadoPor.Id);
                    }
                }

                else if (descontoAcrescimoPercentual > percentualMaximoAcrescimo)
                {
                    // Set before the checks so that a rejected surcharge returns with this reason,
                    // which is also reused in the prompt.
                    mensagemInconsistencia = string.Format("O acréscimo aplicado ({0}%) ultrapassa o limite máximo permitido ({1}%).", descontoAcrescimoPercentual, percentualMaximoAcrescimo);

                    // No release by password allowed means the over-limit surcharge is rejected
                    // with the message above.
                    if (permitirLiberarDescontoPorSenha == false)
                        return false;

                    if (permitirLiberarDescontoPorSenhaUsuarios)
                    {
                        if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagemInconsistencia + "\r\n\r\nDeseja liberar o acréscimo através da senha de um usuário autorizado?", TiposMensagem.Pergunta) == false)
                        {
                            mensagemInconsistencia = string.Empty;
                            return false;
                        }

                        // Release above the limit requires papelMinimoLiberarSenhaUsuarios, as in
                        // the discount block.
                        Data.Usuario liberadoPor = ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Aplicação de acréscimo acima do limite permitido", papelMinimoLiberarSenhaUsuarios);

                        if (liberadoPor == null)
                            return false;

                        VendaAtual.FuncoesLiberadasComSenha |= FuncoesLiberadasComSenha.CONCEDER_ACRESCIMOS;

                        // The audit text mirrors the discount entry, using the entity label, Id
                        // and description resolved at the top of the method.
                        Auditoria.Registrar(string.Format("Liberado acréscimo de {0}% sobre o {1} {2} - {3}", descontoAcrescimoPercentual, nomeEntidade, identificador, descricaoEntidade), OperacoesTrilhaAuditoria.SENHA_UTILIZADA, liberadoPor.Id);
                    }
                }
            }

            // Reached when no rule rejected the adjustment or a required password release
            // succeeded.
            return true;
        }

        /// <summary>
        /// Validates against the current sale by passing VendaAtual to the overload below.
        /// </summary>
        public static bool ValidarEntidadeItemVenda(TiposEntidadeItemVenda tipoEntidade, object entidade,
               ModosIdentificacaoEntidadeItemVenda modoIdentificacao, out string mensagemInconsistencia)
        {
            return ValidarEntidadeItemVenda(tipoEntidade, entidade, modoIdentificacao, out mensagemInconsistencia, VendaAtual);
        }

        /// <summary>
        /// Forwards with false and discards the last out value, so callers of the two shorter
        /// overloads get only the bool and the message.
        /// </summary>
        public static bool ValidarEntidadeItemVenda(TiposEntidadeItemVenda tipoEntidade, object entidade,
            ModosIdentificacaoEntidadeItemVenda modoIdentificacao, out string mensagemInconsistencia, Venda venda)
        {
            return ValidarEntidadeItemVenda(tipoEntidade, entidade, modoIdentificacao, out mensagemInconsistencia, venda, false, out _);
        }
    }
}
