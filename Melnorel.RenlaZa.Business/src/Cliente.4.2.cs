using System;
using System.Collections.Generic;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.Data.Interfaces;
using NHibernate.Criterion;

namespace Melnorel.RenlaZa.Business
{
    public partial class Cliente
    {
        #region Métodos Privados

        /// <summary>
        /// Applies the overdue-note rule read from the profile (0 to 3). The return value says
        /// whether the client may be selected at all. bloquearPagamentoPrazo is set to true only
        /// when selection goes ahead but note payment must not be used. Callers should start it as
        /// false, because this method never resets it. Unknown rule values return false.
        /// </summary>
        private static bool verificarAutorizacaoUtilizacaoCreditoComNotasVencidas(Pessoa pessoaValidacao, int diasAtraso, bool liberarVendaAVistaClienteCreditoNaoAutorizado, FinalidadesValidacaoCliente finalidadeValidacao, Venda venda, ref bool bloquearPagamentoPrazo)
        {
            bool realizandoAdiantamento = finalidadeValidacao == FinalidadesValidacaoCliente.SelecionarClienteHaverCaixa;

            int acaoAoBloquearCreditoPrazoClienteInadimplente = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.RegrasCreditoPrazoInadimplente));

            // Rule 0 turns off the overdue-note check, so selection is always allowed and
            // bloquearPagamentoPrazo is left untouched.
            if (acaoAoBloquearCreditoPrazoClienteInadimplente == 0)
                return true;

            string mensagem = string.Empty;

            switch (acaoAoBloquearCreditoPrazoClienteInadimplente)
            {
                case 1: //Solicita confirmação caso o cliente esteja com notas vencidas
                    
                    mensagem = pessoaValidacao.Codigo.ToString() + " - " + pessoaValidacao.Nome + "\r\n\r\nEsse cliente possui notas a prazo vencidas há " + diasAtraso.ToString() + " dia(s).";
                    
                    if (realizandoAdiantamento)
                    {
                        if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagem + "\r\n\r\nDeseja continuar?", TiposMensagem.Information))
                        {
                            Auditoria.Registrar("Autorizado Adiantamento/Vale para o cliente com código " + pessoaValidacao.Codigo.ToString() + " que está com notas vencidas há " + diasAtraso.ToString() + " dias.", OperacoesTrilhaAuditoria.ParametrizacoesProtecaoAcesso);
                            return true;
                        }
                        else
                            return false;
                    }

                    // Outside an advance, a "No" here cancels the whole selection. This only
                    // happens when cash-sale fallback is off; otherwise the branch below runs.
                    if (!liberarVendaAVistaClienteCreditoNaoAutorizado)
                    {
                        if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagem + "\r\n\r\nDeseja continuar?", TiposMensagem.Information))
                        {
                            if (finalidadeValidacao == FinalidadesValidacaoCliente.SelecionarClienteCartaFreteCaixa)
                                Auditoria.Registrar("Confirmada a seleção do cliente com código " + pessoaValidacao.Codigo.ToString() + " que está com notas vencidas há " + diasAtraso.ToString() + " dias, para utilização de Carta Frete", OperacoesTrilhaAuditoria.ParametrizacoesProtecaoAcesso);
                            else
                                Auditoria.Registrar("Confirmada a seleção do cliente com código " + pessoaValidacao.Codigo.ToString() + " que está com notas vencidas há " + diasAtraso.ToString() + " dias.", OperacoesTrilhaAuditoria.ParametrizacoesProtecaoAcesso);
                            
                            return true;
                        }
                        else
                            return false;
                    }

                    // Cash-sale fallback is on here, so the answer never cancels selection. "No"
                    // only blocks payment by note.
                    if (CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagem + "\r\n\r\nDeseja autorizar o pagamento com Nota a Prazo?", TiposMensagem.Information))
                    {
                        Auditoria.Registrar("Autorizada utilização de Nota a Prazo para o cliente com código " + pessoaValidacao.Codigo.ToString() + " que está com notas vencidas há " + diasAtraso.ToString() + " dias.", OperacoesTrilhaAuditoria.ParametrizacoesProtecaoAcesso);
                    }
                    else
                    {
                        // The client stays selected, but paying by note is blocked.
                        bloquearPagamentoPrazo = true;
                    }

                    return true;

                case 2: //Não liberar a utilização de crédito prazo caso o cliente esteja com notas vencidas
                    
                    mensagem = pessoaValidacao.Codigo.ToString() + " - " + pessoaValidacao.Nome + "\r\n\r\nEsse cliente possui notas a prazo vencidas há " + diasAtraso.ToString() + " dia(s).";
                    
                    if (realizandoAdiantamento)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem + "\r\n\r\nO Adiantamento/Vale não está autorizado.", TiposMensagem.Information);
                        return false;
                    }

                    // Freight letters are refused before the fallback check, so they are never let
                    // through under rule 2.
                    if (finalidadeValidacao == FinalidadesValidacaoCliente.SelecionarClienteCartaFreteCaixa)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem + "\r\n\r\nA utilização de Carta Frete não está autorizada.", TiposMensagem.Information);
                        return false;
                    }

                    if (!liberarVendaAVistaClienteCreditoNaoAutorizado)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem + "\r\n\r\nA operação não está autorizada.", TiposMensagem.Information);
                        return false;
                    }

                    // Fallback is on: the client may still be selected, but only to pay by other
                    // means.
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem + "\r\n\r\nNão será possível realizar pagamento com Nota a Prazo.", TiposMensagem.Information);
                    
                    bloquearPagamentoPrazo = true;
                    return true;

                case 3: //Solicita liberação por senha de um usuário autorizado caso o cliente esteja com notas vencidas
                    
                    mensagem = pessoaValidacao.Codigo.ToString() + " - " + pessoaValidacao.Nome + "\r\n\r\nEsse cliente possui notas a prazo vencidas há " + diasAtraso.ToString() + " dia(s).";
                    
                    if (realizandoAdiantamento)
                    {
                        if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagem + "\r\n\r\nDeseja liberar o Adiantamento/Vale através da senha de um usuário autorizado?", TiposMensagem.Information))
                            return false;
                    }
                    else if (finalidadeValidacao == FinalidadesValidacaoCliente.SelecionarClienteCartaFreteCaixa)
                    {
                        if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagem + "\r\n\r\nDeseja liberar a utilização de Carta Frete através da senha de um usuário autorizado?", TiposMensagem.Information))
                            return false;
                    }
                    else
                    {
                        if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagem + "\r\n\r\nDeseja liberar o pagamento com Nota a Prazo através da senha de um usuário autorizado?", TiposMensagem.Information))
                        {
                            // Refusing the password prompt still keeps the client selected for
                            // non-credit payment when fallback is allowed. Advances and freight
                            // letters were already refused above.
                            if (liberarVendaAVistaClienteCreditoNaoAutorizado)
                            {
                                bloquearPagamentoPrazo = true;
                                return true;
                            }
                            return false;
                        }
                    }
                    // This uses the same profile as over-limit note approval. A value of 0 means
                    // Administrador, 1 means Supervisor, and anything else, including the -1 read
                    // default, means Balconista.
                    PapeisUsuario papelLiberacao;
                    switch (Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.RespLiberacaoPosAcimaLimite), -1))
                    {
                        case 0:
                            papelLiberacao = PapeisUsuario.Administrador;
                            break;
                        case 1:
                            papelLiberacao = PapeisUsuario.Supervisor;
                            break;
                        default:
                            papelLiberacao = PapeisUsuario.Balconista;
                            break;
                    }
                    Usuario usuarioLiberacao = null;
                    if (realizandoAdiantamento)
                        usuarioLiberacao = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Liberação de adiantamento/vale para cliente com notas vencidas", papelLiberacao);
                    else if (finalidadeValidacao == FinalidadesValidacaoCliente.SelecionarClienteCartaFreteCaixa)
                        usuarioLiberacao = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Liberação de recebimento de Carta Frete de cliente com notas vencidas", papelLiberacao);
                    else
                        usuarioLiberacao = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Liberação de pagamento com Nota a Prazo para cliente com notas vencidas", papelLiberacao);
                    // A null user means the password step was cancelled or failed. It is handled
                    // the same way as declining the prompt above.
                    if (usuarioLiberacao == null)
                    {
                        if (realizandoAdiantamento || finalidadeValidacao == FinalidadesValidacaoCliente.SelecionarClienteCartaFreteCaixa)
                            return false;
                        else if (liberarVendaAVistaClienteCreditoNaoAutorizado)
                        {
                            bloquearPagamentoPrazo = true;
                            return true;
                        }
                        return false;
                    }

                    string mensagemAuditoria;
                    if (realizandoAdiantamento)
                        mensagemAuditoria = string.Format("Liberado Adiantamento/Vale para o cliente com código {0}, que possui notas vencidas há {1} dias", pessoaValidacao.Codigo, diasAtraso);
                    else if (finalidadeValidacao == FinalidadesValidacaoCliente.SelecionarClienteCartaFreteCaixa)
                        mensagemAuditoria = string.Format("Liberado recebimento de Carta Frete do cliente com código {0}, que possui notas vencidas há {1} dias", pessoaValidacao.Codigo, diasAtraso);
                    else
                        mensagemAuditoria = string.Format("Liberado pagamento com Nota a Prazo para o cliente com código {0}, que possui notas vencidas há {1} dias", pessoaValidacao.Codigo, diasAtraso);

                    // The audit entry is recorded under the approving user's id, not the
                    // operator's.
                    Auditoria.Registrar(mensagemAuditoria, OperacoesTrilhaAuditoria.ParametrizacoesProtecaoAcesso, usuarioLiberacao.Id);

                    // Marks on the sale that a password released credit use. The flag is OR-ed in,
                    // so other released functions are kept.
                    if (venda != null)
                        venda.FuncoesLiberadasComSenha |= FuncoesLiberadasComSenha.UtilizarCreditoPrazoUltrapassandoLimite;
                    
                    return true;

                default:
                    return false;
            }
        }

        #endregion

        #region Métodos Públicos

        /// <summary>
        /// Verifica se a operação poderá ser realizada dependendo do limite de crédito
        /// do cliente, conveniado ou veículo
        /// </summary>
        /// <param name="tipoCredito">Tipo do crédito (nota a prazo / cheque)</param>
        /// <param name="acaoAoBloquearCreditoPrazo">Código da forma de bloqueio escolhida</param>
        /// <param name="valorSolicitado">Valor do pagamento selecionado</param>
        /// <returns>Retorna se a operação está autorizada</returns>
        public static bool VerificarAutorizacaoUtilizacaoCredito(TiposCredito tipoCredito, int acaoAoBloquearCreditoPrazo, double valorSolicitado, Venda venda, HaverAdiantamento haverAdiantamento, Pessoa pessoaResponsavelCheque, List<Pagamento> pagamentosOperacao)
        {
            // Convenience overload: the check is not part of a client switch and there is no
            // freight letter.
            return VerificarAutorizacaoUtilizacaoCredito(tipoCredito, acaoAoBloquearCreditoPrazo, valorSolicitado, venda, haverAdiantamento, pessoaResponsavelCheque, pagamentosOperacao, false, null);
        }
        public static bool VerificarAutorizacaoUtilizacaoCredito(TiposCredito tipoCredito, int acaoAoBloquearCreditoPrazo, double valorSolicitado, Venda venda, HaverAdiantamento haverAdiantamento, Pessoa pessoaResponsavelCheque, List<Pagamento> pagamentosOperacao, bool realizandoTrocaCliente)
        {
            return VerificarAutorizacaoUtilizacaoCredito(tipoCredito, acaoAoBloquearCreditoPrazo, valorSolicitado, venda, haverAdiantamento, pessoaResponsavelCheque, pagamentosOperacao, realizandoTrocaCliente, null);
        }
        /// <summary>
        /// Verifica se a operação poderá ser realizada dependendo do limite de crédito
        /// da carta frete do cliente
        /// </summary>
        /// <param name="valorSolicitado">Valor do pagamento selecionado</param>
        /// <param name="clienteCartaFrete">Cliente responsável pela seleção da carta frete</param>
        /// <param name="venda">Venda responsável pela seleção da carta frete</param>
        /// <returns>Retorna se a operação está autorizada</returns>
        public static bool VerificarAutorizacaoUtilizacaoCreditoComCartaFrete(double valorSolicitado, Pessoa clienteCartaFrete, Venda venda)
        {
            // Freight letters use the overdue-client rule profile as the over-limit action, and
            // they are always checked as promissory-note credit.
            int acaoAoBloquearCreditoPrazo = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.RegrasCreditoPrazoInadimplente));
            return VerificarAutorizacaoUtilizacaoCredito(TiposCredito.NotaPrazo, acaoAoBloquearCreditoPrazo, valorSolicitado, venda, null, null, null, false, clienteCartaFrete);
        }
        /// <summary>
        /// Verifica se a operação poderá ser realizada dependendo do limite de crédito
        /// do cliente, conveniado ou veículo
        /// </summary>
        /// <param name="tipoCredito">Tipo do crédito (nota a prazo / cheque)</param>
        /// <param name="acaoAoBloquearCreditoPrazo">Código da forma de bloqueio escolhida</param>
        /// <param name="valorSolicitado">Valor do pagamento selecionado</param>
        /// <param name="realizandoTrocaCliente">Identifica se a verificação do limite esta ocorrendo para a validação da troca do cliente. Se sim, não soma os valores dos pagamentos da operação ao valor solicitado</param>
        ///  <param name="clienteCartaFrete">Cliente a quem a carta frete pertence</param>
        /// <returns>Retorna se a operação está autorizada</returns>
        public static bool VerificarAutorizacaoUtilizacaoCredito(TiposCredito tipoCredito, int acaoAoBloquearCreditoPrazo, double valorSolicitado, Venda venda, HaverAdiantamento haverAdiantamento, Pessoa pessoaResponsavelCheque, List<Pagamento> pagamentosOperacao, bool realizandoTrocaCliente, Pessoa clienteCartaFrete)
        {
            // An advance or voucher is recognised by a non-null haverAdiantamento, and a freight
            // letter by a non-null clienteCartaFrete. The freight-letter test is made first when
            // choosing the balance.
            bool operacaoHaverCaixa, operacaoCartaFrete;
            operacaoHaverCaixa = (haverAdiantamento != null);
            operacaoCartaFrete = (clienteCartaFrete != null);

            //Se for NP e estiver como valor livre, não deve se preocupar com o crédito
            if(tipoCredito == TiposCredito.NotaPrazo && venda != null && venda.ValorPagamentoNotaPrazoAutorizadoUsuario >= valorSolicitado)
                //Se não for Carta Frete, ou for mas seja o mesmo cliente, dispensa a validação normal do crédito, já que foi usada senha de supervisor
                if(!operacaoCartaFrete || (clienteCartaFrete == null || venda.Cliente == null || clienteCartaFrete.Id == venda.Cliente.Id)) return true;

            //Se for Cheque e estiver como valor livre, não deve se preocupar com o crédito
            if (tipoCredito == TiposCredito.Cheque && venda != null && venda.ValorPagamentoChequeAutorizadoUsuario >= valorSolicitado) return true;

            string recursoNaoMoeda = string.Empty;
            TiposEntidadeCredito escolhaTipo = TiposEntidadeCredito.Cliente;
            object escolhaInstancia = null;
            string stringDocASerUtilizado = string.Empty;

            //Variáveis necessárias para a validação do saldo do crédito
            SaldoCredito saldoCreditoAValidar = null;

            //Se a carta frete estiver preenchida, vamos pegar o limite diretamente do cliente participante da carta frete.
            if(operacaoCartaFrete)
            {
                //Apenas faz a validação caso o cliente utilize notas a prazo, se não o programa ignora o limite ultrapassado
                if((clienteCartaFrete.ParametroLimiteCreditoPrazo ?? 0) > 0)
                {
                    saldoCreditoAValidar = new SaldoCredito();
                    saldoCreditoAValidar.EntidadeCredito = clienteCartaFrete;                   

                    //A carta frete só é válida para nota a prazo
                    saldoCreditoAValidar.TipoCredito = TiposCredito.NotaPrazo;
                    saldoCreditoAValidar.TipoEntidadeCredito = TiposEntidadeCredito.Cliente;
                    saldoCreditoAValidar.ValorSaldo = clienteCartaFrete.SaldoCreditoPrazo;
                }
            }
            //Se for uma venda, definimos qual será o responsável...
            else if(venda != null)
            {
                // Promissory notes use the determining balance worked out from the sale's client,
                // agreement holder and vehicle. Cheques use the sale's own determining cheque
                // balance.
                if(tipoCredito == TiposCredito.NotaPrazo) saldoCreditoAValidar = DefinirSaldoCreditoNotaPrazoDeterminante(venda);
                else saldoCreditoAValidar = venda.SaldoCreditoChequeDeterminante;
            }
            //Se for um adiantamento/vale, utiliza o saldo de nota a prazo determinante
            else if(operacaoHaverCaixa) saldoCreditoAValidar = DefinirSaldoCreditoNotaPrazoDeterminante(haverAdiantamento);

            //Se nenhum saldo foi definido...
            if(saldoCreditoAValidar == null)
            {
                //Nota a prazo sem saldo definido não é validada
                if(tipoCredito == TiposCredito.NotaPrazo)
                    return true;

                //Se o cheque não for atribuído a nenhuma pessoa, ou se ela não possuir limite, ignoramos a análise...
                if(pessoaResponsavelCheque == null || pessoaResponsavelCheque.ParametroLimiteCreditoCheque <= 0)
                    return true;

                escolhaInstancia = pessoaResponsavelCheque;

                // An agreement holder is detected by runtime type, because the parameter is
                // declared as Pessoa.
                recursoNaoMoeda = (escolhaInstancia is Conveniado) ? "conveniado" : "cliente";
                stringDocASerUtilizado = pessoaResponsavelCheque.Id.ToString();
                escolhaTipo = (escolhaInstancia is Conveniado) ? TiposEntidadeCredito.Conveniado : TiposEntidadeCredito.Cliente;
            }
            else
            {
                //Obtemos as informações básicas do crédito a ser analisado...
                switch(saldoCreditoAValidar.TipoEntidadeCredito)
                {
                    // stringDocASerUtilizado is the id for clients and agreement holders but the
                    // plate for vehicles. The audit text labels it "ID" or "placa" to match.
                    case TiposEntidadeCredito.Cliente: recursoNaoMoeda = "cliente";
                        Pessoa clienteValidacao = saldoCreditoAValidar.EntidadeCredito as Pessoa;
                        stringDocASerUtilizado = clienteValidacao.Id.ToString();
                        escolhaInstancia = saldoCreditoAValidar.EntidadeCredito;
                        escolhaTipo = TiposEntidadeCredito.Cliente;
                        break;

                    case TiposEntidadeCredito.Conveniado: recursoNaoMoeda = "conveniado";
                        Conveniado conveniadoValidacao = saldoCreditoAValidar.EntidadeCredito as Conveniado;
                        stringDocASerUtilizado = conveniadoValidacao.Id.ToString();
                        escolhaInstancia = saldoCreditoAValidar.EntidadeCredito;
                        escolhaTipo = TiposEntidadeCredito.Conveniado;
                        break;

                    case TiposEntidadeCredito.Veiculo: recursoNaoMoeda = "veículo";
                        Veiculo veiculoValidacao = saldoCreditoAValidar.EntidadeCredito as Veiculo;
                        stringDocASerUtilizado = veiculoValidacao.Placa;
                        escolhaInstancia = saldoCreditoAValidar.EntidadeCredito;
                        escolhaTipo = TiposEntidadeCredito.Veiculo;
                        break;
                }
            }

            // Becomes true only when earlier payments of the same credit type were added to
            // valorSolicitado. It switches the warning text from "this value" to the summed note
            // or cheque total, so the figure shown is the whole amount being checked.
            bool somarValorDosPagamentosAtuaisAoValorDasOperacoesAnteriores = false;
            //Se for uma troca de cliente não precisa verificar os outros pagamento agora, pois essa validação é chamada dentro do "pag_SelectedIndexChanged" que é executado antes de atribuir os outros
            //pagamentos a propriedade "pagamentos" da classe caixa controle...
            if(!realizandoTrocaCliente && !operacaoCartaFrete)
                //Se não se tratar de um recebimento de carta frete, realiza a verificação geral
                if(!Util.IsNullOrEmpty(pagamentosOperacao))
                {
                    // Adds the amounts of this operation's earlier payments of the same credit
                    // type. For example, a 50.00 request with an existing 30.00 note payment is
                    // checked as 80.00. Payments of the other credit type are ignored.
                    foreach(Pagamento p in pagamentosOperacao)
                    {
                        //Se o controle de cheques tiver alguma coisa...
                        if(tipoCredito == TiposCredito.Cheque && p.DetalhePgtoCheques != null)
                        {
                            foreach(Cheque c in p.DetalhePgtoCheques.Cheques)
                            {
                                valorSolicitado += c.Valor;
                                somarValorDosPagamentosAtuaisAoValorDasOperacoesAnteriores = true;
                            }
                        }
                        //Ou uma nota a prazo...
                        else if(tipoCredito == TiposCredito.NotaPrazo && p.DetalhePgtoNotaPrazo != null)
                        {
                            valorSolicitado += p.DetalhePgtoNotaPrazo.Requisicao.Valor;
                            somarValorDosPagamentosAtuaisAoValorDasOperacoesAnteriores = true;
                        }
                    }
                }

            double saldoParaCredito;
            // valorSolicitado may already include earlier payments here. saldoParaCredito is
            // filled whether or not the check passes, and it is used only in the messages and
            // audit text below.
            if(!validarDisponibilidadeSaldoCredito(tipoCredito, escolhaTipo, escolhaInstancia, valorSolicitado, saldoCreditoAValidar, out saldoParaCredito))
            {                                
                //Vamos obter o código de comportamento a adotar nesse caso...
                if(acaoAoBloquearCreditoPrazo >= 1 && acaoAoBloquearCreditoPrazo <= 3)
                {
                    string mensagem = string.Empty;

                    // The freight-letter client is named in the message because it may differ from
                    // the sale's client.
                    if(operacaoCartaFrete)
                        mensagem = string.Format("{0} - {1}\r\n\r\n", clienteCartaFrete.Codigo, clienteCartaFrete.Nome);

                    if(somarValorDosPagamentosAtuaisAoValorDasOperacoesAnteriores)
                    {
                        if(tipoCredito == TiposCredito.NotaPrazo)
                            mensagem += string.Format("ATENÇÃO: o valor da Nota a Prazo ({0:c})", valorSolicitado);
                        else
                            mensagem += string.Format("ATENÇÃO: A soma dos cheques ({0:c})", valorSolicitado);
                    }
                    else
                    {
                        mensagem += string.Format("ATENÇÃO: Este valor ({0:c})", valorSolicitado);
                    }

                    mensagem += string.Format(" ultrapassa o saldo disponível de {0} do {1} ({2:c}).", tipoCredito == TiposCredito.NotaPrazo ? "Notas a Prazo" : "Cheques", recursoNaoMoeda, saldoParaCredito);

                    //Vamos atuar de acordo com o perfil escolhido
                    switch(acaoAoBloquearCreditoPrazo)
                    {
                        //Liberar mediante confirmação
                        case 1:
                            { 
                                //...E retorna o status
                                bool confirmacao = Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagem + "\r\n\r\nDeseja continuar?", TiposMensagem.Information);

                                // A confirmed dialog only breaks out of the switch, and the method
                                // then returns true. No audit entry is recorded for this path.
                                if(!confirmacao) 
                                    return false;
                                else break;
                            }

                        //Não liberar em nenhuma hipótese
                        case 2:
                            //Mostramos uma mensagem avisando que a operação não foi autorizada...
                            if(operacaoHaverCaixa)
                                Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem + "\r\nO adiantamento/vale não está autorizado.", TiposMensagem.Information);
                            else if(operacaoCartaFrete)
                                Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem + "\r\nA utilização da Carta Frete não está autorizada.", TiposMensagem.Information);
                            else if(realizandoTrocaCliente)
                                Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem, TiposMensagem.Information);
                            else
                                Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagem + "\r\n\r\nSelecione outra forma de pagamento.", TiposMensagem.Information);

                            // Rule 2 never lets an over-limit operation through. Only the message
                            // wording depends on the operation type.
                            return false;

                        //Liberar mediante liberação de senha por um superior
                        case 3:
                            //Mostramos uma mensagem confirmando a utilização da senha...
                            if(operacaoHaverCaixa)
                            {
                                if (!Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagem + "\r\n\r\nDeseja liberar o Adiantamento/Vale através da senha de um usuário autorizado?", TiposMensagem.Information))
                                    return false;
                            }
                            else if(operacaoCartaFrete)
                            {
                                if (!Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagem + "\r\n\r\nDeseja liberar o recebimento da Carta Frete através da senha de um usuário autorizado?", TiposMensagem.Information))
                                    return false;
                            }
                            else 
                            {
                                if (!Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagem + "\r\n\r\nDeseja liberar o pagamento através da senha de um usuário autorizado?", TiposMensagem.Information))
                                    return false;
                            }

                            //Vamos descobrir qual é o perfil do usuário influente para autorizar a operação...
                            int codigoPerfusIsenaLimitInferidor;
                            // Notes and cheques read different profiles for the approving role.
                            // They share the mapping 0 = Administrador, 1 = Supervisor, anything
                            // else = Balconista.
                            if(tipoCredito == TiposCredito.NotaPrazo)
                                codigoPerfusIsenaLimitInferidor = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.RespLiberacaoPosAcimaLimite), -1);
                            else
                                codigoPerfusIsenaLimitInferidor = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.RespLiberacaoChequeLimiteExcedido), -1);

                            PapeisUsuario perfilUsuarioInfluente;
                            switch(codigoPerfusIsenaLimitInferidor)
                            {
                                case 0: perfilUsuarioInfluente = PapeisUsuario.Administrador; break;
                                case 1: perfilUsuarioInfluente = PapeisUsuario.Supervisor; break;
                                default: perfilUsuarioInfluente = PapeisUsuario.Balconista; break;
                            }

                            //Solicitamos a digitação da senha...
                            Usuario escolhidoNaSenha = null;

                            //Adiantamento
                            if(operacaoHaverCaixa)
                                escolhidoNaSenha = Data.CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Liberação de adiantamento/vale com limite excedido (" + recursoNaoMoeda + ")", perfilUsuarioInfluente);

                            //Carta Frete
                            else if(operacaoCartaFrete)
                                escolhidoNaSenha = Data.CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Liberação de recebimento de Carta Frete com limite excedido (" + recursoNaoMoeda + ")", perfilUsuarioInfluente);
                            
                            //Pagamento
                            else                            
                                escolhidoNaSenha = Data.CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Liberação de " + (tipoCredito == TiposCredito.NotaPrazo ? "Nota a Prazo" : "Cheques") + " com limite excedido (" + recursoNaoMoeda + ")", perfilUsuarioInfluente);

                            //Se uma senha for encontrada, autorizamos a operação e auditamos ela...
                            if(escolhidoNaSenha != null)
                            {
                                //Vamos registrar a autorização do supervisor nessa operação ...
                                string textoAuditoria;
                                //Adiantamento
                                if(operacaoHaverCaixa)
                                    textoAuditoria = string.Format("Liberado adiantamento/vale para o {0} com {1} {2}, que está com o limite excedido - saldo disponível: {3} - valor liberado: {4}",
                                        recursoNaoMoeda,
                                        escolhaTipo == TiposEntidadeCredito.Veiculo ? "placa" : "ID",
                                        stringDocASerUtilizado,
                                        saldoParaCredito.ToString("c"),
                                        valorSolicitado.ToString("c"));
                                //Carta frete
                                else if(operacaoCartaFrete)
                                    textoAuditoria = string.Format("Liberado recebimento de Carta Frete do {0} com {1} {2}, que está com o limite excedido - saldo disponível: {3} - valor liberado: {4}", recursoNaoMoeda, escolhaTipo == TiposEntidadeCredito.Veiculo ? "placa" : "ID", stringDocASerUtilizado, saldoParaCredito.ToString("c"), valorSolicitado.ToString("c"));
                                //Pagamento
                                else
                                    textoAuditoria = string.Format("Liberado pagamento com {0} para o {1} com {2} {3}, que está com o limite excedido - saldo disponível: {4} - valor liberado: {5}",
                                        tipoCredito == TiposCredito.NotaPrazo ? "Nota a Prazo" : "Cheques",
                                        recursoNaoMoeda,
                                        escolhaTipo == TiposEntidadeCredito.Veiculo ? "placa" : "ID",
                                        stringDocASerUtilizado,
                                        saldoParaCredito.ToString("c"),
                                        valorSolicitado.ToString("c"));

                                // The audit entry records both the available balance and the total
                                // approved amount, under the approving user's id.
                                Auditoria.Registrar(textoAuditoria, OperacoesTrilhaAuditoria.ParametrizacoesProtecaoAcesso, escolhidoNaSenha.Id);

                                if(venda != null)
                                    venda.FuncoesLiberadasComSenha |= FuncoesLiberadasComSenha.UtilizarCreditoPrazoUltrapassandoLimite;
                            }
                            else
                                return false;

                            // Reached only after a supervisor released the operation. Together
                            // with case 1's break, this leads to the final return true.
                            break;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true when the client has no usable password, when the right password is typed,
        /// or when a supervisor waives the password after three wrong tries. An agreement holder's
        /// password takes priority over the client's.
        /// </summary>
        private static bool verificarSenhaClienteConveniado(Data.Cliente cliente, Conveniado conveniado)
        {
            string senhaForm = string.Empty;
            string labelForm = string.Empty;
            string recursoNaoMoeda = "cliente";
            Pessoa instanciaPessoa = null;

            //Se for conveniado
            if(conveniado != null && !Util.IsNullOrTrimEmpty((conveniado as Pessoa).LerParametro(27)))
            {
                senhaForm = (conveniado as Pessoa).LerParametro(27);
                labelForm = "Digite a senha do conveniado";
                recursoNaoMoeda = "conveniado";
                instanciaPessoa = conveniado;
            }
            //Se for cliente 
            else if(cliente != null && !Util.IsNullOrTrimEmpty((cliente as Pessoa).LerParametro(27)))
            {
                senhaForm = (cliente as Pessoa).LerParametro(27);
                labelForm = "Digite a senha do cliente";
                instanciaPessoa = cliente;
            }

            //Caso não possua senha, não ocorre a validação...
            if(!Util.IsNullOrTrimEmpty(senhaForm) && senhaForm != "8")
            {
                //Caso possua senha, ocorre a validação da mesma
                bool retriyTryAgain = false;
                int retriesCount = 0;
                bool passwordIsCorrect = false;

                // Allows at most three attempts. Only a confirmed wrong password loops again;
                // cancelling the prompt ends the loop at once and leads to return false, because
                // fewer than three tries were used.
                do
                {
                    retriesCount++;
                    retriyTryAgain = false;

                    // The password prompt is shown with false and 15 as passed here. The result is
                    // compared with the stored text exactly, so case and spaces matter.
                    RetornoComunicacaoUsuario comunicacaoUsuario = Data.CacheDados.ComunicacaoUsuario.SolicitarDigitacaoSenha(Util.ApplicationName, instanciaPessoa.Codigo + " - " + instanciaPessoa.Nome +  "\r\n\r\n" + labelForm, false, 15);
                    if(comunicacaoUsuario.Resultado == TiposRetornoComunicacaoUsuario.Confirmar && comunicacaoUsuario.Conteudo.ToString().Equals(senhaForm))
                    {
                        passwordIsCorrect = true;
                    }
                    else if(comunicacaoUsuario.Resultado == TiposRetornoComunicacaoUsuario.Confirmar)
                    {
                        Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOK("Senha inválida.", TiposMensagem.Information);
                        retriyTryAgain = true;
                    }
                }
                while(retriyTryAgain && retriesCount < 3);

                // On success, the person is marked as identified by password. The flag is OR-ed
                // in, so other identification modes are kept.
                if(passwordIsCorrect)
                {
                    //Marcamos o cache de identificação de pessoa para identificado(a) via senha
                    instanciaPessoa.ModoIdentificacaoPessoa |= ModosIdentificacaoPessoa.Senha;
                }
                else
                {
                    // The option list is offered only after three confirmed wrong passwords, not
                    // after a cancel.
                    if(retriesCount >= 3)
                    {
                        List<ItemListaOpcoes> itens = new List<ItemListaOpcoes>();
                        itens.Add(new ItemListaOpcoes(1, "Obter liberação do supervisor para prosseguir"));
                        itens.Add(new ItemListaOpcoes(3, "Cancelar identificação do " + recursoNaoMoeda));

                        RetornoComunicacaoUsuario retorno = Data.CacheDados.ComunicacaoUsuario.ApresentarListaOpcoes("Terceira tentativa com senha inválida. Escolha uma opção:", itens, true, false);

                        // Dismissing the option list cancels identification.
                        if(retorno.Resultado != TiposRetornoComunicacaoUsuario.Confirmar)
                            return false;

                        int selecao = (retorno.Conteudo as ItemListaOpcoes).Id;
                        switch(selecao)
                        {
                            case 1: //Obter liberação
                            {
                                // A supervisor is always required here, whatever the credit
                                // profiles say. The audit entry is recorded under the supervisor's
                                // id.
                                Usuario usuarioEscolhidoNaSenha = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Seleção de " + recursoNaoMoeda + " sem informar a senha", PapeisUsuario.Supervisor);

                                if(usuarioEscolhidoNaSenha == null)
                                    return false;
                                else
                                {
                                    Auditoria.Registrar("Dispensada a digitação da senha para a seleção do " + recursoNaoMoeda + " (ID = " + instanciaPessoa.Id.ToString() + ")", OperacoesTrilhaAuditoria.ParametrizacoesProtecaoAcesso, usuarioEscolhidoNaSenha.Id);
                                    return true;
                                }
                            }
                            // Option 3, or any other choice, cancels identification.
                            default:
                            {
                                return false;
                            }
                        }
                    }
                    else
                        return false;
                }
            }
            return true;
        }

        public static SaldoCredito DefinirSaldoCreditoNotaPrazoDeterminante(Venda venda)
        {
            // venda must not be null. The sale's client is passed as Data.Cliente through an
            // as-cast, so a client of another type arrives as null.
            return definirSaldoCreditoNotaPrazoDeterminante(venda.Cliente as Data.Cliente, venda.Conveniado, venda.Veiculo);
        }

        public static SaldoCredito DefinirSaldoCreditoNotaPrazoDeterminante(HaverAdiantamento haverAdiantamento)
        {
            // haverAdiantamento must not be null. The client is passed the same way as for sales.
            return definirSaldoCreditoNotaPrazoDeterminante(haverAdiantamento.Cliente as Data.Cliente, haverAdiantamento.Conveniado, haverAdiantamento.Veiculo);
        }
        #endregion
    }
}
