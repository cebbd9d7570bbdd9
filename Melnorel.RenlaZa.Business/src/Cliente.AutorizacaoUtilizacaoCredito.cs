/*
 * Runs the point-of-sale credit checks for a buyer and returns true when the sale may go on and
 * false when it must stop. Each check reads its action code from a profile: 1 asks the operator
 * whether to continue, 2 blocks with a message, and 3 asks for the password of a user whose role
 * is also set by a profile. A release by that user is written to the audit trail and flagged on
 * the sale. The credit-limit check works out which balance governs the sale, adds payments already
 * entered in the same operation to the requested amount, and only then compares against the
 * available balance. The other routines block sales to companies when NF-e is required but not
 * configured, handle buyers with overdue installment notes, and verify a buyer password with a
 * fixed number of attempts.
 */
using log4net;
using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    public partial class Cliente
    {

        /// <summary>
        /// Verifica se a venda é para pessoa jurídica, se a NF-e é obrigatória para esse caso e se a emissão de NF-e não está configurada
        /// </summary>
        /// <param name="pessoaValidacao">Pessoa que está sendo validada</param>
        /// <param name="cnpj">CNPJ informado para a venda</param>
        /// <returns></returns>
        public static bool ClientePJNFEObrigatoriaNaoConfigurada(Data.Pessoa pessoaValidacao, string cnpj = null)
        {
            // A sale counts as company-to-company either from the buyer's person type "J" or from
            // any non-empty CNPJ typed for the sale, so a null buyer with a CNPJ still qualifies.
            var isCNPJ = pessoaValidacao?.TipoPessoa == "J" || !string.IsNullOrEmpty(cnpj);

            // Only an upper-case "S" in the profile counts as enabled, so "s" also passes, while
            // any other value, including blank, counts as disabled.
            bool nfeHabilitado = Perfil.RecuperarValorPerfilCobertura(PerfisLogicos.NFeHabilitado).Valor.ToUpper() == "S";
            // The series is usable only when its profile is non-blank and the number profile is
            // not the literal "0". For example, series "1" with number "0" still counts as
            // unconfigured.
            bool serieNFe = !Util.IsNullOrTrimEmpty(Perfil.RecuperarValorPerfilCobertura(PerfisLogicos.SerieNfeUtilizada).Valor)
                            && (Perfil.RecuperarValorPerfilCobertura(PerfisLogicos.NumeroNfeUtilizado).Valor != "0");

            // The result is true, meaning the sale must be stopped, only when all three hold: the
            // buyer is a company, the cache requires NF-e for company buyers, and NF-e is either
            // disabled or has no usable series. A person buyer therefore never triggers it.
            bool configuradoParaEmitirNFe = isCNPJ && (CacheDados.ObrigarNFeClientePJ && (!nfeHabilitado || !serieNFe));

            // The warning is shown here, so callers only need to act on the returned flag and
            // should not show their own message.
            if (configuradoParaEmitirNFe)
            {
                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(
                    $"Para realizar vendas para Pessoas Jurídicas é necessário configurar a emissão de NF-e no Caixa Fácil.");

            }

            // The name reads inverted: true means "blocked because NF-e is missing", false means
            // the sale may proceed.
            return configuradoParaEmitirNFe;
        }

        /// <summary>
        /// Avalia se a conta tem contas a prazo vencidas e trata o bloqueio de acordo com o perfil
        /// </summary>
        /// <param name="pessoaValidacao">Pessoa que está sendo validada. Pode ser um cliente, um conveniado ou um veículo</param>
        /// <returns></returns>
        private static bool verificarAutorizacaoUtilizacaoCreditoComNotasVencidas(Data.Pessoa pessoaValidacao, int diasAtraso, bool liberarVendaAVistaClienteCreditoNaoAutorizado, FinalidadesValidacaoCliente finalidadeValidacao, Data.Venda venda, ref bool bloquearPagamentoPrazo)
        {
            // Advance/voucher lookups follow their own branches in every action below, and in
            // those branches a refusal always returns false.
            bool buscandoHaver = finalidadeValidacao == FinalidadesValidacaoCliente.BuscaHaver;
            // Action 0 disables the check. Values 1 to 3 pick alert, block or supervisor release,
            // and any other value reaches the final return false.
            int acaoDefinida = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.BloquearPrazoClienteComNotasVencidas));
            if (acaoDefinida == 0)
                return true;

            string mensagem = string.Empty;

            // In the sale branches, liberarVendaAVistaClienteCreditoNaoAutorizado decides how a
            // refusal ends. When it is set, the sale goes on but bloquearPagamentoPrazo is set so
            // that only cash-style payment remains; when it is not set, the method returns false.
            switch (acaoDefinida)
            {
                // The alert path needs no password, so its audit entries are written without a
                // releasing user id.
                case 1: // Se a ação definida for "Mostrar Alerta",

                    mensagem = pessoaValidacao.Codigo.ToString() + " - " + pessoaValidacao.Nome + "\r\n\r\nEsse cliente possui notas a prazo vencidas há " + diasAtraso.ToString() + " dia(s).";

                    // For an advance/voucher lookup, "Yes" logs the authorization and returns
                    // true, and "No" refuses.
                    if (buscandoHaver)
                    {
                        if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagem + "\r\n\r\nDeseja continuar?", TiposMensagem.Atencao))
                        {
                            Auditoria.Registrar("Autorizado Adiantamento/Vale para o cliente com código " + pessoaValidacao.Codigo.ToString() + " que está com notas vencidas há " + diasAtraso.ToString() + " dias.", OperacoesTrilhaAuditoria.VendaOperacoesComSenha);
                            return true;
                        }
                        return false;
                    }

                    // When a cash sale is not allowed as a fallback, the answer decides the whole
                    // operation. Freight-letter use gets its own audit text, but the outcome is
                    // the same.
                    if (!liberarVendaAVistaClienteCreditoNaoAutorizado)
                    {
                        if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagem + "\r\n\r\nDeseja continuar?", TiposMensagem.Atencao))
                        {
                            if (finalidadeValidacao == FinalidadesValidacaoCliente.CartaFrete)
                                Auditoria.Registrar("Confirmada a seleção do cliente com código " + pessoaValidacao.Codigo.ToString() + " que está com notas vencidas há " + diasAtraso.ToString() + " dias, para utilização de Carta Frete", OperacoesTrilhaAuditoria.VendaOperacoesComSenha);
                            else
                                Auditoria.Registrar("Confirmada a seleção do cliente com código " + pessoaValidacao.Codigo.ToString() + " que está com notas vencidas há " + diasAtraso.ToString() + " dias.", OperacoesTrilhaAuditoria.VendaOperacoesComSenha);

                            return true;
                        }
                        return false;
                    }
                    else
                    {
                        // When the sale may fall back to cash, the question only concerns the
                        // note-term payment. Answering no keeps the sale but disables term payment
                        // through the ref flag.
                        if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagem + "\r\n\r\nDeseja autorizar o pagamento com Nota a Prazo?", TiposMensagem.Atencao))
                            Auditoria.Registrar("Autorizada utilização de Nota a Prazo para o cliente com código " + pessoaValidacao.Codigo.ToString() + " que está com notas vencidas há " + diasAtraso.ToString() + " dias.", OperacoesTrilhaAuditoria.VendaOperacoesComSenha);
                        else
                            bloquearPagamentoPrazo = true;

                        // This branch returns true whatever the answer, because the ref flag
                        // already carries any restriction.
                        return true;
                    }
                // Block shows a message and never asks anything. The order of checks matters:
                // advance/voucher and freight letter are refused before the cash-fallback flag is
                // consulted.
                case 2: // Se a ação definida for "Bloquear"

                    mensagem = pessoaValidacao.Codigo.ToString() + " - " + pessoaValidacao.Nome + "\r\n\r\nEsse cliente possui notas a prazo vencidas há " + diasAtraso.ToString() + " dia(s).";

                    if (buscandoHaver)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem + "\r\n\r\nO Adiantamento/Vale não está autorizado.", TiposMensagem.Atencao);
                        return false;
                    }

                    // Freight letter is always refused under block, even when a cash fallback is
                    // allowed.
                    if (finalidadeValidacao == FinalidadesValidacaoCliente.CartaFrete)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem + "\r\n\r\nA utilização de Carta Frete não está autorizada.", TiposMensagem.Atencao);
                        return false;
                    }

                    // Without a cash fallback, the whole operation is refused.
                    if (!liberarVendaAVistaClienteCreditoNaoAutorizado)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem + "\r\n\r\nA operação não está autorizada.", TiposMensagem.Atencao);
                        return false;
                    }
                    else
                    {
                        // With a cash fallback, the operation continues but note-term payment is
                        // disabled for the caller.
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem + "\r\n\r\nNão será possível realizar pagamento com Nota a Prazo.", TiposMensagem.Atencao);
                        bloquearPagamentoPrazo = true;
                    }

                    return true;
                // Supervisor release first asks whether to request a password. Only when the
                // operator agrees does the password prompt appear.
                case 3: // Se a ação definida for "Solicitar cod.Liberação com Privilégios de Supervisor"

                    mensagem = pessoaValidacao.Codigo.ToString() + " - " + pessoaValidacao.Nome + "\r\n\r\nEsse cliente possui notas a prazo vencidas há " + diasAtraso.ToString() + " dia(s).";

                    // Declining in the advance/voucher or freight-letter cases refuses outright.
                    // Declining for a plain sale either falls back to cash or refuses, depending
                    // on liberarVendaAVistaClienteCreditoNaoAutorizado.
                    if (buscandoHaver)
                    {
                        if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagem + "\r\n\r\nDeseja liberar o Adiantamento/Vale através da senha de um usuário autorizado?", TiposMensagem.Atencao))
                            return false;
                    }
                    else if (finalidadeValidacao == FinalidadesValidacaoCliente.CartaFrete)
                    {
                        if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagem + "\r\n\r\nDeseja liberar a utilização de Carta Frete através da senha de um usuário autorizado?", TiposMensagem.Atencao))
                            return false;
                    }
                    else if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagem + "\r\n\r\nDeseja liberar o pagamento com Nota a Prazo através da senha de um usuário autorizado?", TiposMensagem.Atencao))
                    {
                        if (liberarVendaAVistaClienteCreditoNaoAutorizado)
                        {
                            bloquearPagamentoPrazo = true;
                            return true;
                        }
                        else
                            return false;
                    }

                    //solicitar senha de privilegios de supervisor
                    var papelSenhaPorPerfil = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NivelPrivilegioLiberarNotaPrazoBloqueada), -1);
                    // The role that may release is chosen by profile: 0 means Gerente, 1 means
                    // Contador, and any other value means Supervisor.
                    var papelSenha =
                        papelSenhaPorPerfil == 0 ?
                            PapeisUsuario.Gerente :
                        papelSenhaPorPerfil == 1 ?
                            PapeisUsuario.Contador :
                            PapeisUsuario.Supervisor;
                    // The prompt text differs by purpose so that the releasing user sees what is
                    // being authorized.
                    Data.Usuario usuarioLiberacao = null;

                    if (buscandoHaver)
                        usuarioLiberacao = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Liberação de adiantamento/vale para cliente com notas vencidas", papelSenha);
                    else if (finalidadeValidacao == FinalidadesValidacaoCliente.CartaFrete)
                        usuarioLiberacao = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Liberação de recebimento de Carta Frete de cliente com notas vencidas", papelSenha);
                    else
                        usuarioLiberacao = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Liberação de pagamento com Nota a Prazo para cliente com notas vencidas", papelSenha);

                    // A null user means the password was not given or not accepted.
                    // Advance/voucher and freight letter are refused, as when the prompt above is
                    // declined. Other purposes fall back to cash with term payment blocked when
                    // allowed, and are refused otherwise.
                    if (usuarioLiberacao == null)
                    {
                        if (buscandoHaver || finalidadeValidacao == FinalidadesValidacaoCliente.CartaFrete)
                            return false;

                        if (liberarVendaAVistaClienteCreditoNaoAutorizado)
                        {
                            bloquearPagamentoPrazo = true;
                            return true;
                        }
                        else
                            return false;
                    }

                    // Registrando na auditoria a autorização do supervisor
                    string strAvisoAuditoria;
                    // The audit text names the purpose, the client code and the days overdue. The
                    // entry is recorded against the releasing user's id.
                    if (buscandoHaver)
                        strAvisoAuditoria = String.Format(
                                                            "Liberado Adiantamento/Vale para o cliente com código {0}, que possui notas vencidas há {1} dias",
                                                            pessoaValidacao.Codigo,
                                                            diasAtraso);
                    else if (finalidadeValidacao == FinalidadesValidacaoCliente.CartaFrete)
                        strAvisoAuditoria = String.Format(
                                                            "Liberado recebimento de Carta Frete do cliente com código {0}, que possui notas vencidas há {1} dias",
                                                            pessoaValidacao.Codigo,
                                                            diasAtraso);
                    else
                        strAvisoAuditoria = String.Format(
                                                            "Liberado pagamento com Nota a Prazo para o cliente com código {0}, que possui notas vencidas há {1} dias",
                                                            pessoaValidacao.Codigo,
                                                            diasAtraso);

                    Auditoria.Registrar(strAvisoAuditoria, OperacoesTrilhaAuditoria.VendaOperacoesComSenha, usuarioLiberacao.Id);

                    // The sale may be null, for example for an advance/voucher lookup. When
                    // present, the flag is OR-ed in so that flags set earlier on the sale are
                    // kept.
                    if (venda != null)
                        venda.FuncoesLiberadasComSenha |= FuncoesLiberadasComSenha.AutorizadoClienteCreditoBloqueado;

                    return true;
            }

            // Reached only when the action code is outside 0 to 3, which refuses the operation.
            return false;
        }


        /// <summary>
        /// Executa todos os processos de verificação necessários quando é usado saldo de cheque ou de nota a prazo.
        /// Remove do saldo disponível para a venda o valor das apropriações da venda do clinte e envia mensagem (conforme o perfil) quando o crédito selecionado está excedido.
        /// Caso algum cheque ou nota a prazo tenha sido lançando anteriormente na operação, então o valor utilizado é somado ao valor selecionado para que a validação seja precisa.
        /// </summary>
        /// <param name="tipoCredito">O tipo de pagamento: cheque ou nota a prazo</param>
        /// <param name="venda">A venda</param>
        public static bool VerificarAutorizacaoUtilizacaoCredito(TiposCredito tipoCredito, int acaoAoBloquearCreditoPrazo, double valorSolicitado, Data.Venda venda, HaverAdiantamento haverAdiantamento, Data.Pessoa pessoaResponsavelCheque, List<Data.Pagamento> pagamentosOperacao)
        {
            // Convenience overload for the ordinary case: it passes realizandoTrocaCliente as
            // false and leads to the full version with no freight-letter client.
            return VerificarAutorizacaoUtilizacaoCredito(tipoCredito, acaoAoBloquearCreditoPrazo, valorSolicitado, venda, haverAdiantamento, pessoaResponsavelCheque, pagamentosOperacao, false);
        }

        /// <summary>
        /// Executa todos os processos de verificação necessários quando é usado saldo de cheque ou de nota a prazo.
        /// Remove do saldo disponível para a venda o valor das apropriações da venda do clinte e envia mensagem (conforme o perfil) quando o crédito selecionado está excedido.
        /// Caso algum cheque ou nota a prazo tenha sido lançando anteriormente na operação, então o valor utilizado é somado ao valor selecionado para que a validação seja precisa.
        /// </summary>
        /// <param name="tipoCredito">O tipo de pagamento: cheque ou nota a prazo</param>
        /// <param name="venda">A venda</param>
        public static bool VerificarAutorizacaoUtilizacaoCredito(TiposCredito tipoCredito, int acaoAoBloquearCreditoPrazo, double valorSolicitado, Data.Venda venda, HaverAdiantamento haverAdiantamento, Data.Pessoa pessoaResponsavelCheque, List<Data.Pagamento> pagamentosOperacao, bool realizandoTrocaCliente)
        {
            // Completes the chain by passing a null freight-letter client, so the balance is taken
            // from the sale, the advance or the cheque owner.
            return VerificarAutorizacaoUtilizacaoCredito(tipoCredito, acaoAoBloquearCreditoPrazo, valorSolicitado, venda, haverAdiantamento, pessoaResponsavelCheque, pagamentosOperacao, realizandoTrocaCliente, null);
        }

        /// <summary>
        /// Executa todos os processos de verificação necessários quando é usado saldo de Carta Frete.
        /// Remove do saldo disponível para a venda o valor das apropriações da venda do clinte e envia mensagem (conforme o perfil) quando o crédito selecionado está excedido.
        /// Caso algum peagamento tenha sido lançando anteriormente na operação, então o valor utilizado é somado ao valor selecionado para que a validação seja precisa.
        /// </summary>
        /// <param name="valorSolicitado">Valor que está sendo solicitado para uso de Carta Frete</param>
        /// /// <param name="clienteCartaFrete">Cliente que possui o saldo de Carta Frete</param>
        /// <param name="venda">A venda</param>
        public static bool VerificarAutorizacaoUtilizacaoCreditoComCartaFrete(double valorSolicitado, Data.Pessoa clienteCartaFrete, Data.Venda venda)
        {
            // Freight letter reuses the action code of the overdue-notes profile rather than a
            // limit-specific one, so both checks behave alike.
            int acaoAoBloquearCreditoPrazo = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.BloquearPrazoClienteComNotasVencidas));
            // The check runs as note-term credit with no payments list, so earlier payments in the
            // operation are not added to the requested amount.
            return VerificarAutorizacaoUtilizacaoCredito(TiposCredito.NotaPrazo, acaoAoBloquearCreditoPrazo, valorSolicitado, venda, null, null, null, false, clienteCartaFrete);
        }

        /// <summary>
        /// Executa todos os processos de verificação necessários quando é usado saldo de cheque ou de nota a prazo.
        /// Remove do saldo disponível para a venda o valor das apropriações da venda do clinte e envia mensagem (conforme o perfil) quando o crédito selecionado está excedido.
        /// Caso algum cheque ou nota a prazo tenha sido lançando anteriormente na operação, então o valor utilizado é somado ao valor selecionado para que a validação seja precisa.
        /// </summary>
        /// <param name="tipoCredito">O tipo de pagamento: cheque ou nota a prazo</param>
        /// <param name="venda">A venda</param>
        public static bool VerificarAutorizacaoUtilizacaoCredito(TiposCredito tipoCredito, int acaoAoBloquearCreditoPrazo, double valorSolicitado, Data.Venda venda, HaverAdiantamento haverAdiantamento, Data.Pessoa pessoaResponsavelCheque, List<Data.Pagamento> pagamentosOperacao, bool realizandoTrocaCliente, Data.Pessoa clienteCartaFrete)
        {
            bool isHaver = haverAdiantamento != null;
            // Before any balance lookup, an amount already authorized by a user on the sale
            // short-circuits the check. For example, with 500 authorized for note term, a later
            // request of 300 returns true at once. For freight letter, the shortcut applies only
            // when its client matches the sale's client.
            bool isCartaFrete = clienteCartaFrete != null;

            // Regra caso seja pagamento en nota a prazo, já foi autorizado e o valor autorizado ainda satisfaz
            if (tipoCredito == TiposCredito.NotaPrazo && venda != null && venda.ValorPagamentoNotaPrazoAutorizadoUsuario >= valorSolicitado)
            {
                // Porém caso seja Carta Frete, o cliente da Carta Frete seja diferente do cliente da venda, então não vai passar pela regra acima e vai cir para ferificação normal
                if (isCartaFrete && clienteCartaFrete != null && venda.Cliente != null && clienteCartaFrete.Id != venda.Cliente.Id)
                {
                    // Não faz nada
                }
                else
                    return true;
            }

            // Regra caso seja pagamento en cheque, já foi autorizado e o valor autorizado ainda satisfaz
            if (tipoCredito == TiposCredito.Cheque && venda != null && venda.ValorPagamentoChequeAutorizadoUsuario >= valorSolicitado)
                return true;
            
            // These locals collect the entity whose balance governs the check, together with the
            // texts used in the prompts and the audit entry. Their defaults stand for an
            // individual client.
            string nomeEntidadeCredito = string.Empty;
            string identificadorEntidadeCredito = string.Empty;
            TiposEntidadeCredito tipoEntidadeCredito = TiposEntidadeCredito.ClienteIndividual;
            string nomeParaMostrar = string.Empty;
            SaldoCredito saldoCredito = null;
            object entidadeValidacaoCheque = null;
            bool foiSolicitadoCheque = false;
            double valorSaldoDisponivel = 0;

            // Domtermina o saldo que será verificado
            if (isCartaFrete) // Se a carta frete foi informada
            {
                // A freight-letter client with a zero or negative term limit gets no balance, and
                // because the credit type is note term, the check then passes at the null-balance
                // rule below.
                if (clienteCartaFrete.ParametroLimiteCreditoPrazo > 0) // Somente valida se o parametro não estiver zerado
                {
                    saldoCredito = new SaldoCredito();
                    saldoCredito.EntidadeCredito = clienteCartaFrete;
                    saldoCredito.TipoCredito = TiposCredito.NotaPrazo;
                    saldoCredito.TipoEntidadeCredito = TiposEntidadeCredito.ClienteIndividual;
                    saldoCredito.ValorSaldo = clienteCartaFrete.SaldoCreditoPrazo;
                }
            }
            else if (venda != null) // Caso tenha sido venda
            {
                // The sale's determining balance may belong to the client, a covenant member or a
                // vehicle. The switch below reads its entity type to build the texts.
                if (tipoCredito == TiposCredito.NotaPrazo) // Se o crédito for a prazo, retorna o saldo possível
                    saldoCredito = DefinirSaldoCreditoNotaPrazoDeterminante(venda);
                else // Se for cheque retorna o saldo de cheque da venda
                    saldoCredito = venda.SaldoCreditoChequeDeterminante;
            }
            else if (haverAdiantamento != null) // Se o adiantamento foi utilizado na venda
                saldoCredito = DefinirSaldoCreditoNotaPrazoDeterminante(haverAdiantamento); // Vai pelo determinante nesse caso, devido a questões relacionadas a voucher de desconto

            // Order of precedence: a freight-letter client, then the sale, then the advance. When
            // none yields a balance, note-term credit passes unchecked.
            if (saldoCredito == null) // Sem saldo = validação não será feita; Se o saldo estiver nulo e for uma nota a prazo, deixa seguir e lança a nota, sem validar nada
            {
                // For cheques, a missing balance falls back to the person responsible for the
                // cheque, but only when that person has a positive cheque limit. Otherwise the
                // check passes.
                if (tipoCredito == TiposCredito.NotaPrazo)
                    return true;

                // Se ele não tiver parâmetro de crédito configurado a validação não será feita
                if (pessoaResponsavelCheque == null || pessoaResponsavelCheque.ParametroLimiteCreditoCheque <= 0)
                    return true;

                // Retorna os valores para serem apresentados
                entidadeValidacaoCheque = pessoaResponsavelCheque;
                // A Conveniado is reported as a covenant member, and anyone else as a client. The
                // identifier is the person's Id.
                nomeEntidadeCredito = entidadeValidacaoCheque is Data.Conveniado ? "conveniado" : "cliente";
                identificadorEntidadeCredito = pessoaResponsavelCheque.Id.ToString();
                nomeParaMostrar = pessoaResponsavelCheque.Nome;
                tipoEntidadeCredito = entidadeValidacaoCheque is Data.Conveniado ? TiposEntidadeCredito.Conveniado : TiposEntidadeCredito.ClienteIndividual;
            }
            else // retorna o tipo de entidade que será usado na validação e traz informações de identificação da mesma
            {
                // Coleta a string que será apresentada para informar o usuário sobre a entidade informada
                switch (saldoCredito.TipoEntidadeCredito)
                {
                    // Each entity type sets the same four values. Vehicles are identified by plate
                    // instead of Id, and the audit text later reads "placa" instead of "ID" for
                    // them.
                    case TiposEntidadeCredito.ClienteIndividual:
                        nomeEntidadeCredito = "cliente";
                        var cli = saldoCredito.EntidadeCredito as Data.Pessoa;
                        identificadorEntidadeCredito = cli.Id.ToString();
                        nomeParaMostrar = cli.Nome;
                        entidadeValidacaoCheque = saldoCredito.EntidadeCredito;
                        tipoEntidadeCredito = TiposEntidadeCredito.ClienteIndividual;
                        break;
                    case TiposEntidadeCredito.Conveniado:
                        nomeEntidadeCredito = "conveniado";
                        var con = saldoCredito.EntidadeCredito as Data.Conveniado;
                        identificadorEntidadeCredito = con.Id.ToString();
                        nomeParaMostrar = con.Nome;
                        entidadeValidacaoCheque = saldoCredito.EntidadeCredito;
                        tipoEntidadeCredito = TiposEntidadeCredito.Conveniado;
                        break;
                    case TiposEntidadeCredito.Veiculo:
                        nomeEntidadeCredito = "veículo";
                        var vei = saldoCredito.EntidadeCredito as Data.Veiculo;
                        identificadorEntidadeCredito = vei.Placa;
                        // The brand is appended only when present. For example, "ABC1234 - Ford",
                        // or the plate alone when the brand is blank.
                        nomeParaMostrar = vei.Placa + (Util.IsNullOrTrimEmpty(vei.Marca) ? String.Empty : " - " + vei.Marca);
                        entidadeValidacaoCheque = saldoCredito.EntidadeCredito;
                        tipoEntidadeCredito = TiposEntidadeCredito.Veiculo;
                        break;
                }
            }

            // Procura pagamento para em nota a prazo ou cheque
            foiSolicitadoCheque = false;
            // Payments already entered in the same operation are added to the request, so the
            // limit applies to the total. Client changes and freight-letter checks skip this.
            if (!realizandoTrocaCliente && !isCartaFrete && !Util.IsNullOrEmpty(pagamentosOperacao))
            {
                foreach (var pag in pagamentosOperacao)
                {
                    // Each payment adds only the values of the current credit type: every cheque
                    // in its cheque detail, or its note-term request value.
                    if ((tipoCredito == TiposCredito.Cheque) && (pag.DetalhePgtoCheques != null))
                    {
                        foreach (var ch in pag.DetalhePgtoCheques.Cheques)
                        {
                            // For example, a request of 100 with earlier cheques of 50 and 30 is
                            // checked as 180.
                            valorSolicitado += ch.Valor;
                            foiSolicitadoCheque = true;
                        }
                    }
                    else if ((tipoCredito == TiposCredito.NotaPrazo) && (pag.DetalhePgtoNotaPrazo != null))
                    {
                        valorSolicitado += pag.DetalhePgtoNotaPrazo.Requisicao.Valor;
                        // This flag is set for either credit type whenever an earlier payment was
                        // added. It switches the message to speak of a total rather than of a
                        // single value.
                        foiSolicitadoCheque = true;
                    }
                }
            }

            // Valida o valor disponível na entidade para a venda em questão
            valorSaldoDisponivel = 0;
            // The check receives the summed request and the chosen balance or entity. It returns
            // false when the request exceeds what is available and reports that available amount
            // through the out value for the message and the audit entry.
            if (!validarDisponibilidadeSaldoCredito(tipoCredito, tipoEntidadeCredito, entidadeValidacaoCheque, valorSolicitado, saldoCredito, out valorSaldoDisponivel))
            {
                string strMsg = string.Empty;
                // For freight letter, the message starts with the client code and name, since that
                // client may differ from the sale's client.
                if (isCartaFrete)
                    strMsg = string.Format("{0} - {1}\r\n\r\n", clienteCartaFrete.Codigo, clienteCartaFrete.Nome);

                if (foiSolicitadoCheque)
                {
                    if (tipoCredito == TiposCredito.NotaPrazo)
                        strMsg += string.Format("ATENÇÃO: o valor da Nota a Prazo ({0:c})", valorSolicitado);
                    else
                        strMsg += string.Format("ATENÇÃO: A soma dos cheques ({0:c})", valorSolicitado);
                }
                else
                    strMsg += string.Format("ATENÇÃO: Este valor ({0:c})", valorSolicitado);

                // Amounts are formatted with "c", which uses the current culture's currency
                // format.
                strMsg += string.Format(" ultrapassa o saldo disponível de {0} do {1} ({2:c}).", tipoCredito == TiposCredito.NotaPrazo ? "Notas a Prazo" : "Cheques", nomeEntidadeCredito, valorSaldoDisponivel);

                // Any action code other than 1, 2 or 3, including 0, leaves the switch without a
                // decision, so an exceeded limit then passes.
                switch (acaoAoBloquearCreditoPrazo)
                {
                    // The alert lets the operator continue with a single confirmation. Nothing is
                    // audited in this path.
                    case 1:
                        if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(strMsg + "\r\n\r\nDeseja continuar?", TiposMensagem.Atencao))
                            return false;
                        break;
                    // The block message ends differently by context. During a client change it
                    // gives no suggestion to pick another payment method.
                    case 2:
                        if (isHaver)
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(strMsg + "\r\nO adiantamento/vale não está autorizado.", TiposMensagem.Atencao);
                        else if (isCartaFrete)
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(strMsg + "\r\nA utilização da Carta Frete não está autorizada.", TiposMensagem.Atencao);
                        else if (realizandoTrocaCliente)
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(strMsg, TiposMensagem.Atencao);
                        else
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(strMsg + "\r\n\r\nSelecione outra forma de pagamento.", TiposMensagem.Atencao);
                        return false;
                    // Declining the password offer refuses the operation. There is no cash
                    // fallback here, unlike the overdue-notes check.
                    case 3:
                        // Caso esteja bloqueado, porém seja "senha para autorizar", pergunta se deseja autorizar.
                        if (isHaver)
                        {
                            if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(strMsg + "\r\n\r\nDeseja liberar o Adiantamento/Vale através da senha de um usuário autorizado?", TiposMensagem.Atencao))
                                return false;
                        }
                        else if (isCartaFrete)
                        {
                            if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(strMsg + "\r\n\r\nDeseja liberar o recebimento da Carta Frete através da senha de um usuário autorizado?", TiposMensagem.Atencao))
                                return false;
                        }
                        else
                        {
                            if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(strMsg + "\r\n\r\nDeseja liberar o pagamento através da senha de um usuário autorizado?", TiposMensagem.Atencao))
                                return false;
                        }
                        //solicitar senha de privilegios de supervisor
                        var papelSenhaPorPerfil = Util.ToInt32(
                            tipoCredito == TiposCredito.NotaPrazo ?
                                LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NivelPrivilegioLiberarNotaPrazoBloqueada) :
                                LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.NivelPrivilegioLiberarChequeBloqueado), -1);

                        // Note-term and cheque credit each have their own role profile. The
                        // mapping is the same as in the overdue-notes check: 0 means Gerente, 1
                        // means Contador, and any other value means Supervisor.
                        var papelSenha =
                            papelSenhaPorPerfil == 0 ?
                                PapeisUsuario.Gerente :
                            papelSenhaPorPerfil == 1 ?
                                PapeisUsuario.Contador :
                                PapeisUsuario.Supervisor;

                        Data.Usuario usuarioLiberacao = null;
                        if (isHaver)
                            usuarioLiberacao = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Liberação de adiantamento/vale com limite excedido (" + nomeEntidadeCredito + ")", papelSenha);
                        else if (isCartaFrete)
                            usuarioLiberacao = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Liberação de recebimento de Carta Frete com limite excedido (" + nomeEntidadeCredito + ")", papelSenha);
                        else
                            usuarioLiberacao = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Liberação de " + (tipoCredito == TiposCredito.NotaPrazo ? "Nota a Prazo" : "Cheques") + " com limite excedido (" + nomeEntidadeCredito + ")", papelSenha);

                        // Without an authorizing user, the limit stays enforced and the operation
                        // is refused.
                        if (usuarioLiberacao == null)
                            return false;

                        string strAvisoAuditoria;
                        if (isHaver)
                            strAvisoAuditoria = String.Format("Liberado adiantamento/vale para o {0} com {1} {2}, que está com o limite excedido - saldo disponível: {3} - valor liberado: {4}", nomeEntidadeCredito, tipoEntidadeCredito == TiposEntidadeCredito.Veiculo ? "placa" : "ID", identificadorEntidadeCredito, valorSaldoDisponivel.ToString("c"), valorSolicitado.ToString("c"));
                        else if (isCartaFrete)
                            strAvisoAuditoria = String.Format("Liberado recebimento de Carta Frete do {0} com {1} {2}, que está com o limite excedido - saldo disponível: {3} - valor liberado: {4}", nomeEntidadeCredito, tipoEntidadeCredito == TiposEntidadeCredito.Veiculo ? "placa" : "ID", identificadorEntidadeCredito, valorSaldoDisponivel.ToString("c"), valorSolicitado.ToString("c"));
                        else
                            strAvisoAuditoria = String.Format("Liberado pagamento com {0} para o {1} com {2} {3}, que está com o limite excedido - saldo disponível: {4} - valor liberado: {5}", tipoCredito == TiposCredito.NotaPrazo ? "Nota a Prazo" : "Cheques", nomeEntidadeCredito, tipoEntidadeCredito == TiposEntidadeCredito.Veiculo ? "placa" : "ID", identificadorEntidadeCredito, valorSaldoDisponivel.ToString("c"), valorSolicitado.ToString("c"));
   
                        // The audit entry records the available balance and the released amount,
                        // both in currency, against the authorizing user's id.
                        Auditoria.Registrar(strAvisoAuditoria, OperacoesTrilhaAuditoria.VendaOperacoesComSenha, usuarioLiberacao.Id);

                        // Marking the sale lets later steps see that a blocked credit was released
                        // by password.
                        if (venda != null)
                            venda.FuncoesLiberadasComSenha |= FuncoesLiberadasComSenha.AutorizadoClienteCreditoBloqueado;

                        break;
                }
            }

            // Reached when the balance suffices, when the operator confirms the alert, when a
            // password release succeeds, or when the action code takes no action.
            return true;
        }

        /// <summary>
        /// Retorna se o cliente/conveniado possui alguma configuração para pedir a senha dele na hora que ele é identificado
        /// </summary>
        /// <param name="cliente">Cliente que está sendo validado</param>
        /// <param name="conveniado">Conveniado que está sendo validado</param>
        /// <returns></returns>
        private static bool verificarSenhaClienteConveniado(Data.Cliente cliente, Data.Conveniado conveniado)
        {
            // The covenant member's password takes priority over the client's. Whichever of the
            // two has a non-blank stored password supplies the text, the label and the person
            // being verified.
            string senhaGravada = string.Empty;
            string descBoxSolicitarSenha = string.Empty;
            string descricaoConveniado = "cliente";
            Data.Pessoa pessoaUtilizada = null;

            // The stored parameter is read twice: first to test it for blank and then to copy it.
            if (conveniado != null && !Util.IsNullOrTrimEmpty(conveniado.LerParametro((int)ParametrosTelaCadastroConveniado.SenhaConveniado)))
            {
                senhaGravada = conveniado.LerParametro((int)ParametrosTelaCadastroConveniado.SenhaConveniado);
                descBoxSolicitarSenha = "Digite a senha do conveniado";
                descricaoConveniado = "conveniado";
                pessoaUtilizada = conveniado;
            }
            else if (cliente != null && !Util.IsNullOrTrimEmpty(cliente.LerParametro((int)ParametrosIncluirAlterarCliente.SenhaCliente)))
            {
                senhaGravada = cliente.LerParametro((int)ParametrosIncluirAlterarCliente.SenhaCliente);
                descBoxSolicitarSenha = "Digite a senha do cliente";
                pessoaUtilizada = cliente;
            }

            // When the stored value is blank or equals "8", no prompt is shown and the buyer is
            // accepted.
            if (!Util.IsNullOrTrimEmpty(senhaGravada) && senhaGravada != "8")
            {
                bool houveErro = false;
                // The loop repeats only after a wrong password, up to the attempt limit. A
                // cancelled prompt ends it with houveErro false and senhaCorreta false.
                var numTentativas = 0;
                bool senhaCorreta = false;
                do
                {
                    numTentativas++;
                    houveErro = false;

                    // The prompt shows the person's code and name. The comparison below is exact
                    // and case-sensitive against the stored text.
                    var retorno = CacheDados.ComunicacaoUsuario.SolicitarDigitacaoSenha(Util.ApplicationName, $"{pessoaUtilizada.Codigo} - {pessoaUtilizada.Nome}\r\n\r\n{descBoxSolicitarSenha}", false, 15);
                    if (retorno.Resultado == Data.Interfaces.TiposRetornoComunicacaoUsuario.OK)
                    {
                        senhaCorreta = retorno.Conteudo.ToString().Equals(senhaGravada);
                        if (!senhaCorreta)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Senha inválida.", TiposMensagem.Atencao);
                            houveErro = true;
                        }
                    }
                } while (houveErro && (numTentativas < VariaveisSistema.ERRO_SENHA_NUMERO_TENTATIVAS_CLIENTE_CONVENIADO));

                // A correct password marks the person's identification mode with SenhaCorreta,
                // keeping any modes already set.
                if (senhaCorreta)
                {
                    pessoaUtilizada.ModoIdentificacaoPessoa |= ModosIdentificacaoPessoa.SenhaCorreta;
                    return true;
                }
                else
                {
                    // Only running out of attempts leads to the options list. For example, with a
                    // limit of 3, three wrong entries bring it up, while cancelling the first
                    // prompt goes straight to the final return false.
                    if (numTentativas >= VariaveisSistema.ERRO_SENHA_NUMERO_TENTATIVAS_CLIENTE_CONVENIADO)
                    {
                        var mensagens = new List<Data.Interfaces.ItemListaOpcoes>();
                        mensagens.Add(
                            new Data.Interfaces.ItemListaOpcoes(1, "Obter liberação do supervisor para prosseguir"));
                        mensagens.Add(
                            new Data.Interfaces.ItemListaOpcoes(3, "Cancelar identificação do " + descricaoConveniado));
                        // The list offers ids 1 (supervisor release) and 3 (cancel the
                        // identification). Any non-Ok result, such as closing the list, refuses.
                        var retorno =
                            CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes(
                                "Terceira tentativa com senha inválida. Escolha uma opção:", mensagens, true, false);
                        if (retorno.Resultado != Data.Interfaces.TiposRetornoComunicacaoUsuario.OK)
                        {
                            return false;
                        }

                        var tipoEscolha = (retorno.Conteudo as Data.Interfaces.ItemListaOpcoes).Id;
                        if (tipoEscolha == 1)
                        {
                            // Skipping the buyer password always requires a Contador-level
                            // release, whatever the role profiles say.
                            var usuarioLiberacao =
                                CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha(
                                    "Seleção de " + descricaoConveniado + " sem informar a senha", PapeisUsuario.Contador);

                            if (usuarioLiberacao == null)
                                return false;

                            // The audit records that the password was waived, naming the buyer's
                            // Id and the releasing user.
                            Auditoria.Registrar(
                                "Dispensada a digitação da senha para a seleção do " + descricaoConveniado +
                                " (ID = " + pessoaUtilizada.Id.ToString() + ")",
                                OperacoesTrilhaAuditoria.VendaOperacoesComSenha, usuarioLiberacao.Id);

                            return true;
                        }
                        else if (tipoEscolha == 2)
                        {
                            return false;
                        }
                    }
                    // This covers a cancelled prompt, too few attempts, or choosing to cancel the
                    // identification.
                    return false;
                }
            }

            // No password is configured, so identification succeeds without asking.
            return true;
        }
    }
}
