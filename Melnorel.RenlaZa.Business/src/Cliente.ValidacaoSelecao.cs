/*
 * Decides whether the customer, conveniado or vehicle picked at the till may go on to a sale, an
 * advance/vale or a Carta Frete operation. It shows an operator message and returns false at the
 * first rule that refuses. A single static method runs from top to bottom: it chooses which person
 * to check, then runs the person-level checks (identification card, credit authorisation, NF-e
 * set-up, vale permission, credit expiry dates, overdue bills and cheque expiry). After that come
 * the vehicle checks (ownership, authorisation, expiry) and finally the password check. When the
 * cash-only-wallet profile is active, several refusals become a yes/no question, and a "yes"
 * instead sets bloquearPagamentoPrazo or bloquearPagamentoCheque so the caller can restrict
 * payment forms. Along the way it stores consulted credit balances on the person and vehicle
 * objects, and it may flag the current sale and write an audit entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    public partial class Cliente
    {
        /// <summary>
        /// Returns true when the selection may proceed. tipoEntidadeLocalizada decides whether
        /// cliente or conveniado is the person checked, or whether only the vehicle is checked.
        /// finalidadeValidacao decides which checks run and how refusals are worded. The out flags
        /// report restrictions rather than refusals. conveniadorIdentificado becomes true only from
        /// the customer parameter ConveniadorCheckoutSempreObrigatorio, and a true value skips the
        /// final password check.
        /// </summary>
        public static bool ValidarSelecaoClienteConveniadoVeiculo(Data.Cliente cliente, Data.Conveniado conveniado, Data.Veiculo veiculo, TiposEntidadePesquisada tipoEntidadeLocalizada, bool identificacaoAtravesAutomacaoBombas, out bool bloquearPagamentoPrazo, out bool bloquearPagamentoCheque, out bool conveniadorIdentificado, FinalidadesValidacaoCliente finalidadeValidacao)
        {
            // Out parameters must be assigned before any return. Starting every flag at false
            // means a refusal returns them false unless an earlier step already set them.
            bloquearPagamentoPrazo = false;
            bloquearPagamentoCheque = false;
            conveniadorIdentificado = false;

            Data.Pessoa pessoa = null;
            // Text inserted into the operator messages, for example "Esse cliente não está
            // autorizado...". It is overwritten below to match the entity that was searched.
            string tipoPessoa = "cliente";

            // Gates the whole vehicle block near the end. It is set only when a vehicle with an
            // owner is present, and for Cliente or Conveniado searches only when that owner has
            // the same Id as the searched person.
            bool testarVeiculo = false;

            if (tipoEntidadeLocalizada == TiposEntidadePesquisada.Cliente)
            {
                pessoa = cliente;
                tipoPessoa = "cliente";

                if (veiculo != null && veiculo.Pessoa != null && veiculo.Pessoa.Id == cliente.Id)
                {
                    testarVeiculo = true;
                }
            }
            else if (tipoEntidadeLocalizada == TiposEntidadePesquisada.Conveniado)
            {
                pessoa = conveniado;
                tipoPessoa = "conveniado";

                if (veiculo != null && veiculo.Pessoa != null && veiculo.Pessoa.Id == conveniado.Id)
                {
                    testarVeiculo = true;
                }
            }
            else if (tipoEntidadeLocalizada == TiposEntidadePesquisada.Veiculo)
            {
                // A vehicle search leaves pessoa null, so every person-level check is skipped.
                // Only the vehicle block runs, and the password check at the end never applies.
                tipoPessoa = "veículo";

                if (veiculo != null && veiculo.Pessoa != null)
                {
                    testarVeiculo = true;
                }
            }

            // Used in generic refusals such as "<tipoOperacaoMsgs> não autorizada para esse
            // cliente". It reads "Operação" when the caller only selects a customer, and "Venda"
            // otherwise.
            string tipoOperacaoMsgs = "Venda";
            if (finalidadeValidacao == FinalidadesValidacaoCliente.ApenasSelecionarCliente)
            {
                tipoOperacaoMsgs = "Operação";
            }

            bool clienteExigeCarteiraAVista = false;
            // The cash-only-wallet profile counts only outside ExecutandoAplicativoPDA, only for
            // purposes other than IdentificarComprador and UtilizarCartaFrete, and only when the
            // profile value is exactly "s". For those two purposes the flag is therefore always
            // false, so the soft yes/no paths below never apply to them.
            if ((!(CacheDados.ExecutandoAplicativoPDA)) && finalidadeValidacao != FinalidadesValidacaoCliente.IdentificarComprador && finalidadeValidacao != FinalidadesValidacaoCliente.UtilizarCartaFrete && LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ClienteSomenteCarteiraAVista) == "s")
            {
                clienteExigeCarteiraAVista = true;
            }

            // Person-level checks; they run only for Cliente or Conveniado searches.
            if (pessoa != null)
            {
                if (tipoEntidadeLocalizada == TiposEntidadePesquisada.Cliente)
                {
                    // The card rule applies only to a plain sale or buyer identification, when the
                    // person was not read from a barcode or magnetic card and not identified
                    // through the pump automation. The parameter is lowered and trimmed first, so
                    // " S " also counts as "s", while the other parameter comparisons in this
                    // method are exact.
                    if ((finalidadeValidacao == FinalidadesValidacaoCliente.NenhumaFinalidadeEspecifica ||
                         finalidadeValidacao == FinalidadesValidacaoCliente.IdentificarComprador)
                         && pessoa.ModoIdentificacaoPessoa != ModosIdentificacaoPessoa.CartaoCodigoBarras
                         && pessoa.ModoIdentificacaoPessoa != ModosIdentificacaoPessoa.CartaoMagnetico
                         && !identificacaoAtravesAutomacaoBombas
                         && pessoa.LerParametro((int)ParametrosPessoa.ExigirUsoCartaoIdentificacaoNaVenda).ToLower().Trim() == "s"
                       )
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(pessoa.Codigo.ToString() + " - " + pessoa.Nome + "\r\n\r\nÉ obrigatório o uso de cartão de código de barras ou cartão magnético para a identificação desse " + tipoPessoa + ".");
                        return false;
                    }

                    // Exactly "s" marks the conveniador as already identified, which later
                    // bypasses verificarSenhaClienteConveniado.
                    if (pessoa.LerParametro((int)ParametrosPessoa.ConveniadorCheckoutSempreObrigatorio) == "s")
                    {
                        conveniadorIdentificado = true;
                    }

                    // A customer without a term (Prazo null or Id not above zero) cannot take an
                    // advance or use Carta Frete. For any other purpose only term payment is
                    // blocked. Setting bloquearPagamentoPrazo here also skips the expiry-date and
                    // overdue-bill checks further down, because those run only while the flag is
                    // false.
                    if (pessoa.Prazo == null || !(pessoa.Prazo.Id > 0))
                    {
                        if (finalidadeValidacao == FinalidadesValidacaoCliente.IdentificarBeneficiarioVale)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(pessoa.Codigo.ToString() + " - " + pessoa.Nome + "\r\n\r\nEsse cliente não possui um prazo definido.\r\nNão será possível realizar o adiantamento/vale.", TiposMensagem.Alerta);
                            return false;
                        }
                        else if (finalidadeValidacao == FinalidadesValidacaoCliente.UtilizarCartaFrete)
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(pessoa.Codigo.ToString() + " - " + pessoa.Nome + "\r\n\r\nEsse cliente não possui um prazo definido.\r\nNão será possível utilizar Carta Frete.", TiposMensagem.Alerta);
                            return false;
                        }
                        else
                        {
                            bloquearPagamentoPrazo = true;
                        }
                    }

                    if (!CacheDados.ExecutandoAplicativoPDA)
                    {
                        // Credit authorisation must be exactly "1". Any other value, including an
                        // empty one, enters the refusal logic below, and the purpose decides what
                        // happens.
                        if (pessoa.LerParametro((int)ParametrosPessoa.AutorizadoUsarCredito) != "1")
                        {

                            if (finalidadeValidacao == FinalidadesValidacaoCliente.IdentificarBeneficiarioVale)
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(pessoa.Codigo.ToString() + " - " + pessoa.Nome + "\r\n\r\nEsse " + tipoPessoa + " não está autorizado a receber adiantamento/vale, devido à sua situação de crédito.");
                                return false;
                            }
                            else if (finalidadeValidacao == FinalidadesValidacaoCliente.IdentificarComprador ||
                                     finalidadeValidacao == FinalidadesValidacaoCliente.IdentificarPessoaPossivelUsarNotaPrazo ||
                                     finalidadeValidacao == FinalidadesValidacaoCliente.UtilizarCartaFrete)
                            {
                                // Because clienteExigeCarteiraAVista is always false for
                                // IdentificarComprador and UtilizarCartaFrete, those two purposes
                                // are always refused here. Only
                                // IdentificarPessoaPossivelUsarNotaPrazo can pass while the
                                // cash-only profile is on.
                                if (!clienteExigeCarteiraAVista)
                                {
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(pessoa.Codigo.ToString() + " - " + pessoa.Nome + "\r\n\r\nEsse " + tipoPessoa + " não está autorizado a realizar essa operação, devido à sua situação de crédito.");
                                    return false;
                                }
                            }
                            else
                            {
                                // With the cash-only profile, a person who has a term is asked
                                // whether to continue without term notes: "no" refuses, "yes"
                                // blocks term payment. A person without a term passes silently,
                                // since term payment was already blocked above. Without the
                                // profile, the operation is refused outright.
                                if (clienteExigeCarteiraAVista)
                                {
                                    if (pessoa.Prazo != null && pessoa.Prazo.Id > 0)
                                    {
                                        if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(pessoa.Codigo.ToString() + " - " + pessoa.Nome + "\r\n\r\nEsse " + tipoPessoa + " não está autorizado a utilizar Notas a Prazo, devido à sua situação de crédito.\r\nApenas outras formas de pagamento serão aceitas (Dinheiro, Cheque ou Cartão).\r\n\r\nDeseja continuar?", TiposMensagem.Pergunta))
                                        {
                                            return false;
                                        }
                                        bloquearPagamentoPrazo = true;
                                    }
                                }
                                else
                                {
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(pessoa.Codigo.ToString() + " - " + pessoa.Nome + "\r\n\r\n" + tipoOperacaoMsgs + " não autorizada para esse " + tipoPessoa + ", devido à sua situação de crédito.");
                                    return false;
                                }
                            }
                        }
                    }

                    //---------------------------------------------------------------------------------------------------------
                    //CLIENTE
                    //Validação para exigência de NFE para Pessoa Jurídica
                    //---------------------------------------------------------------------------------------------------------
                    if ((finalidadeValidacao == FinalidadesValidacaoCliente.NenhumaFinalidadeEspecifica ||
                         finalidadeValidacao == FinalidadesValidacaoCliente.IdentificarComprador
                        )
                        && ClientePJNFEObrigatoriaNaoConfigurada(pessoa, null))
                    {
                        // The selection stops whenever ClientePJNFEObrigatoriaNaoConfigurada
                        // returns true for this person. It is consulted only for a plain sale or
                        // buyer identification, and only after the credit checks, so a credit
                        // refusal is always reported first.
                        return false;
                    }
                }
                else if (tipoEntidadeLocalizada == TiposEntidadePesquisada.Conveniado)
                {
                    // The conveniado must belong to the customer passed as its conveniador; the
                    // two are compared by Id. If they differ, the selection is refused before any
                    // credit check.
                    if (conveniado != null)
                    {
                        if (!(conveniado.Conveniador.Id == cliente.Id))
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(conveniado.Codigo.ToString() + " - " +
                                                               conveniado.Nome +
                                                               "\r\n\r\nEsse conveniado não pertence ao conveniador informado.");
                            return false;
                        }
                    }

                    // Same credit-authorisation rule as for customers, except that
                    // UtilizarCartaFrete is not in the second group here. A conveniado using Carta
                    // Frete has clienteExigeCarteiraAVista false, so it falls to the final else
                    // and is refused with the generic "Venda não autorizada" text.
                    if (!CacheDados.ExecutandoAplicativoPDA)
                    {
                        if (pessoa.LerParametro((int)ParametrosPessoa.AutorizadoUsarCredito) != "1")
                        {
                            if (finalidadeValidacao == FinalidadesValidacaoCliente.IdentificarBeneficiarioVale)
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(pessoa.Codigo.ToString() + " - " + pessoa.Nome + "\r\n\r\nEsse " + tipoPessoa + " não está autorizado a receber adiantamento/vale, devido à sua situação de crédito.");
                                return false;
                            }
                            else if (finalidadeValidacao == FinalidadesValidacaoCliente.IdentificarPessoaPossivelUsarNotaPrazo || finalidadeValidacao == FinalidadesValidacaoCliente.IdentificarComprador)
                            {
                                // As in the customer branch, IdentificarComprador always reaches
                                // this refusal, because the cash-only flag is never set for that
                                // purpose.
                                if (!clienteExigeCarteiraAVista)
                                {
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(pessoa.Codigo.ToString() + " - " + pessoa.Nome + "\r\n\r\nEsse " + tipoPessoa + " não está autorizado a realizar nenhum tipo de operação (inclusive pagamento com cheque), devido à sua situação de crédito.");
                                    return false;
                                }
                            }
                            else
                            {
                                if (clienteExigeCarteiraAVista)
                                {
                                    if (pessoa.Prazo != null && pessoa.Prazo.Id > 0)
                                    {
                                        if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(pessoa.Codigo.ToString() + " - " + pessoa.Nome + "\r\n\r\nEsse " + tipoPessoa + " não está autorizado a utilizar Notas a Prazo, devido à sua situação de crédito.\r\nApenas outras formas de pagamento serão aceitas (Dinheiro, Cheque ou Cartão).\r\n\r\nDeseja continuar?", TiposMensagem.Pergunta))
                                        {
                                            return false;
                                        }
                                        bloquearPagamentoPrazo = true;
                                    }
                                }
                                else
                                {
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(pessoa.Codigo.ToString() + " - " + pessoa.Nome + "\r\n\r\n" + tipoOperacaoMsgs + " não autorizada para esse " + tipoPessoa + ", devido à sua situação de crédito.");
                                    return false;
                                }
                            }
                        }
                    }

                    //---------------------------------------------------------------------------------------------------------
                    //CONVENIADO
                    //Validação para exigência de NFE para Pessoa Jurídica
                    //---------------------------------------------------------------------------------------------------------
                    if ((finalidadeValidacao == FinalidadesValidacaoCliente.NenhumaFinalidadeEspecifica ||
                         finalidadeValidacao == FinalidadesValidacaoCliente.IdentificarComprador)
                        && ClientePJNFEObrigatoriaNaoConfigurada(pessoa, null))
                    {
                        // Same NF-e stop as for customers, applied to the conveniado itself.
                        return false;
                    }
                }

                // The PermitirVale parameter is checked only for customers. A conveniado taking an
                // advance is limited only by the credit-authorisation and expiry checks.
                if (finalidadeValidacao == FinalidadesValidacaoCliente.IdentificarBeneficiarioVale)
                {
                    if (tipoEntidadeLocalizada == TiposEntidadePesquisada.Cliente)
                    {
                        if (pessoa.LerParametro((int)ParametrosPessoa.PermitirVale) != "s")
                        {
                            {
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(pessoa.Codigo.ToString() + " - " + pessoa.Nome + "\r\n\r\nEsse " + tipoPessoa + " não está autorizado a receber adiantamento/vale.", TiposMensagem.Alerta);
                                return false;
                            }
                        }
                    }
                }

                // pessoa is non-null only for Cliente or Conveniado searches, so this maps the
                // search type onto the matching credit entity used by the balance query below.
                TiposEntidadeCredito tipoEntidadeCredito = tipoEntidadeLocalizada == TiposEntidadePesquisada.Cliente ? TiposEntidadeCredito.Cliente : TiposEntidadeCredito.Conveniado;

                // The term-credit block runs outside ExecutandoAplicativoPDA and only for a plain
                // sale, buyer identification, advance or Carta Frete. ApenasSelecionarCliente and
                // IdentificarPessoaPossivelUsarNotaPrazo skip both the expiry-date and overdue
                // checks.
                if (!CacheDados.ExecutandoAplicativoPDA && (finalidadeValidacao == FinalidadesValidacaoCliente.NenhumaFinalidadeEspecifica || finalidadeValidacao == FinalidadesValidacaoCliente.IdentificarComprador || finalidadeValidacao == FinalidadesValidacaoCliente.IdentificarBeneficiarioVale || finalidadeValidacao == FinalidadesValidacaoCliente.UtilizarCartaFrete))
                {
                    if (!bloquearPagamentoPrazo)
                    {
                        string dataBloqueio = pessoa.LerParametro((int)ParametrosPessoa.DataLimiteCreditoNotasPrazo);

                        if (!Util.IsNullOrTrimEmpty(dataBloqueio))
                        {
                            DateTime dtBloq = DateTime.MinValue;

                            // Tries dot-separated year.month.day first, then a slash format. With
                            // a null provider, the "/" in a custom format matches the current
                            // culture's date separator, so the second attempt accepts slashes only
                            // when the culture uses them.
                            if (!DateTime.TryParseExact(dataBloqueio, "yyyy.MM.dd", null, DateTimeStyles.NoCurrentDateDefault,
                                out dtBloq))
                            {
                                DateTime.TryParseExact(dataBloqueio, "yyyy/MM/dd", null,
                                    DateTimeStyles.NoCurrentDateDefault, out dtBloq);
                            }

                            // A string that fails both parses leaves dtBloq at MinValue, so an
                            // unreadable limit date is ignored rather than treated as expired.
                            if (dtBloq > DateTime.MinValue)
                            {
                                // Expiry is measured against the last cash register's movement
                                // date, not the clock. A limit equal to the movement date is still
                                // valid; only a strictly earlier date expires.
                                if (dtBloq.Date < Sistema.UltimoCaixa.DataMovimento)
                                {
                                    if (finalidadeValidacao == FinalidadesValidacaoCliente.NenhumaFinalidadeEspecifica ||
                                        finalidadeValidacao == FinalidadesValidacaoCliente.IdentificarComprador)
                                    {
                                        // With the cash-only profile, the operator may continue
                                        // with term payment blocked, which also makes the
                                        // overdue-bill check below skip itself. Without the
                                        // profile, a plain sale or buyer identification is
                                        // refused.
                                        if (clienteExigeCarteiraAVista)
                                        {
                                            if (
                                                !CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(
                                                    pessoa.Codigo.ToString() + " - " + pessoa.Nome +
                                                    "\r\n\r\nA data limite de crédito de Notas a Prazo desse " + tipoPessoa +
                                                    " expirou em " + dtBloq.ToShortDateString() +
                                                    ".\r\nNão será permitido realizar o pagamento com Nota a Prazo.\r\n\r\nDeseja continuar?", TiposMensagem.Pergunta))
                                            {
                                                return false;
                                            }
                                            bloquearPagamentoPrazo = true;
                                        }
                                        else
                                        {
                                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(pessoa.Codigo.ToString() +
                                                                               " - " + pessoa.Nome +
                                                                               "\r\n\r\nA data limite de crédito de Notas a Prazo desse " +
                                                                               tipoPessoa + " expirou em " +
                                                                               dtBloq.ToShortDateString() + ".\r\nA " +
                                                                               tipoOperacaoMsgs.ToLower() +
                                                                               " não está autorizada.");
                                            return false;
                                        }
                                    }
                                    else if (finalidadeValidacao == FinalidadesValidacaoCliente.IdentificarBeneficiarioVale)
                                    {
                                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(pessoa.Codigo.ToString() +
                                                                           " - " + pessoa.Nome +
                                                                           "\r\n\r\nA data limite de crédito de Notas a Prazo desse " +
                                                                           tipoPessoa + " expirou em " +
                                                                           dtBloq.ToShortDateString() +
                                                                           ".\r\nO adiantamento/vale não está autorizado.", TiposMensagem.Alerta);
                                        return false;
                                    }
                                    else if (finalidadeValidacao == FinalidadesValidacaoCliente.UtilizarCartaFrete)
                                    {
                                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(pessoa.Codigo.ToString() +
                                                                           " - " + pessoa.Nome +
                                                                           "\r\n\r\nA data limite de crédito de Notas a Prazo desse " +
                                                                           tipoPessoa + " expirou em " +
                                                                           dtBloq.ToShortDateString() +
                                                                           ".\r\nA utilização de Carta Frete não está autorizada.",
                                            TiposMensagem.Alerta);
                                        return false;
                                    }
                                }
                            }
                        }
                    }

                    // ConsultarSaldoAtualCreditoNotasPrazo returns the current term-credit balance
                    // and, through the ref argument, the last due date. The date stays at MinValue
                    // when none is reported.
                    if (!bloquearPagamentoPrazo)
                    {
                        DateTime dataUltimoVencimento = DateTime.MinValue;

                        double saldoAtualCreditoPrazo =
                            ConsultarSaldoAtualCreditoNotasPrazo(tipoEntidadeCredito, pessoa,
                                ref dataUltimoVencimento);

                        // Overdue-bill blocking is applied only to customers; conveniados get the
                        // balance but no day-count check.
                        if (tipoEntidadeCredito == TiposEntidadeCredito.Cliente)
                        {
                            if (dataUltimoVencimento > DateTime.MinValue)
                            {
                                // Util.ToInt32 of the threshold parameter; a value of zero or
                                // below disables the check.
                                int diasVencidos = Util.ToInt32(pessoa.LerParametro((int)ParametrosPessoa.BloquearCreditoOutrasFormasCasoDiasVencidosMaiores));

                                if (diasVencidos > 0)
                                {
                                    // Example: with a threshold of 10 and a last due date 12 days
                                    // before the movement date, the interval is 12. Since 12 >=
                                    // 10, the helper is asked whether credit may still be used.
                                    int intervaloDiasVendCredDtVenc =
                                        Sistema.UltimoCaixa.DataMovimento.Subtract(dataUltimoVencimento).Days;

                                    if (intervaloDiasVendCredDtVenc >= diasVencidos)
                                    {
                                        // The current sale is passed only for sale-like purposes;
                                        // an advance or Carta Frete passes null. The helper may
                                        // set bloquearPagamentoPrazo through ref, and a false
                                        // return ends the selection.
                                        if (!verificarAutorizacaoUtilizacaoCreditoComNotasVencidas(pessoa,
                                            intervaloDiasVendCredDtVenc, clienteExigeCarteiraAVista, finalidadeValidacao,
                                            (finalidadeValidacao == FinalidadesValidacaoCliente.IdentificarBeneficiarioVale || finalidadeValidacao == FinalidadesValidacaoCliente.UtilizarCartaFrete) ? null : PDV.VendaAtual,
                                            ref bloquearPagamentoPrazo))
                                        {
                                            return false;
                                        }
                                    }
                                }
                            }
                        }

                        // The consulted balance is kept on the person only when term payment is
                        // still allowed. SaldoCreditoPrazoConsultado records that it came from
                        // this query.
                        if (!bloquearPagamentoPrazo)
                        {
                            pessoa.SaldoCreditoPrazo = saldoAtualCreditoPrazo;
                            pessoa.SaldoCreditoPrazoConsultado = true;
                        }
                    }
                }

                if (!CacheDados.ExecutandoAplicativoPDA)
                {
                    // The cheque-expiry check applies only to purposes that may pay by cheque, and
                    // only when the person has a cheque credit limit above zero.
                    if ((finalidadeValidacao == FinalidadesValidacaoCliente.NenhumaFinalidadeEspecifica ||
                         finalidadeValidacao == FinalidadesValidacaoCliente.IdentificarPessoaPossivelUsarNotaPrazo ||
                         finalidadeValidacao == FinalidadesValidacaoCliente.IdentificarComprador) &&
                        pessoa.ParametroLimiteCreditoCheque > 0.0)
                    {
                        string dataBloqueio = pessoa.LerParametro((int)ParametrosPessoa.DataLimiteCreditoCheques);

                        if (!Util.IsNullOrTrimEmpty(dataBloqueio))
                        {
                            DateTime dtBloq = DateTime.MinValue;

                            if (!DateTime.TryParseExact(dataBloqueio, "yyyy.MM.dd", null, DateTimeStyles.NoCurrentDateDefault, out dtBloq))
                            {
                                DateTime.TryParseExact(dataBloqueio, "yyyy/MM/dd", null, DateTimeStyles.NoCurrentDateDefault, out dtBloq);
                            }

                            if (dtBloq > DateTime.MinValue)
                            {
                                // Same movement-date comparison and two-format parsing as the
                                // term-note limit date.
                                if (dtBloq.Date < Sistema.UltimoCaixa.DataMovimento)
                                {
                                    // For a sale or buyer identification the operator may continue
                                    // with cheques blocked. When only identifying a person who
                                    // might use term notes, the expired cheque date refuses the
                                    // selection outright.
                                    if (finalidadeValidacao == FinalidadesValidacaoCliente.NenhumaFinalidadeEspecifica ||
                                        finalidadeValidacao == FinalidadesValidacaoCliente.IdentificarComprador)
                                    {
                                        if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(pessoa.Codigo.ToString() +
                                            " - " + pessoa.Nome +
                                            "\r\n\r\nA data limite de crédito de cheques desse " + tipoPessoa +
                                            " expirou em " + dtBloq.ToShortDateString() +
                                            ".\r\nFavor entrar em contato com o escritório para atualizar o cadastro do " +
                                            tipoPessoa + ".\r\nNão está autorizado o pagamento com cheques.\r\n\r\nDeseja continuar?", TiposMensagem.Pergunta))
                                        {
                                            return false;
                                        }
                                        bloquearPagamentoCheque = true;
                                    }
                                    else if (finalidadeValidacao == FinalidadesValidacaoCliente.IdentificarPessoaPossivelUsarNotaPrazo)
                                    {
                                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(pessoa.Codigo.ToString() + " - " +
                                            pessoa.Nome +
                                            "\r\n\r\nA data limite de crédito de cheques desse " + tipoPessoa +
                                            " expirou em " + dtBloq.ToShortDateString() +
                                            ".\r\nFavor entrar em contato com o escritório para atualizar o cadastro do " +
                                            tipoPessoa + ".\r\nNão está autorizado o pagamento com cheques.", TiposMensagem.Alerta);
                                        return false;
                                    }
                                }
                            }
                        }

                        // Pending cheques and the cheque balance are loaded into pessoa through
                        // the ref argument, and only while cheque payment remains allowed.
                        if (!bloquearPagamentoCheque)
                        {
                            Cheque.RecuperarChequesPendentesESaldo(ref pessoa);
                        }
                    }
                }
            }

            // Vehicle checks; these run for every search type whenever testarVeiculo was set
            // above.
            if (testarVeiculo)
            {
                string placa = veiculo.Placa;
                string mensagemTemperVeiculo = string.Empty;
                string tipoPessoaPertence = "cliente";
                string codigoPessoaPertence = "";
                // Uses the exact runtime type of the owner to word the message as "conveniado" or
                // "cliente".
                string tipoPessoaVeiculo = (veiculo.Pessoa.GetType() == typeof(Data.Conveniado)) ? "conveniado" : "cliente";

                // The display label becomes "<placa> - <marca>" when a brand is registered, and it
                // is reused in every vehicle message below.
                if (!Util.IsNullOrTrimEmpty(veiculo.Marca))
                {
                    placa = placa + " - " + veiculo.Marca;
                }

                // First case: a conveniado is present, has a conveniador, and the vehicle belongs
                // to neither. Second case: no conveniado and a vehicle not owned by the customer.
                // Because testarVeiculo requires matching owners for Cliente and Conveniado
                // searches, these texts in practice arise from vehicle searches.
                if ((tipoEntidadeLocalizada == TiposEntidadePesquisada.Conveniado || tipoEntidadeLocalizada == TiposEntidadePesquisada.Veiculo) &&
                    (conveniado != null && veiculo.Pessoa != null && veiculo.Pessoa.Id != conveniado.Id && conveniado.Conveniador != null) &&
                    !(veiculo.Pessoa.Id == conveniado.Conveniador.Id))
                {
                    mensagemTemperVeiculo = placa + "\r\n\r\nEsse veículo pertence ao " + tipoPessoaVeiculo + " " + veiculo.Pessoa.Nome;
                    tipoPessoaPertence = "conveniado";
                    codigoPessoaPertence = conveniado.Id.ToString();
                }
                else if ((tipoEntidadeLocalizada == TiposEntidadePesquisada.Cliente || tipoEntidadeLocalizada == TiposEntidadePesquisada.Veiculo) &&
                  (conveniado == null && cliente != null && veiculo.Pessoa != null) && !(veiculo.Pessoa.Id == cliente.Id))
                {
                    mensagemTemperVeiculo = placa + "\r\n\r\nEsse veículo pertence ao " + tipoPessoaVeiculo + " " + veiculo.Pessoa.Nome;
                    tipoPessoaPertence = "cliente";
                    codigoPessoaPertence = cliente.Id.ToString();
                }

                if (!Util.IsNullOrTrimEmpty(mensagemTemperVeiculo))
                {
                    // The UsuarioPodeVenderParaOutroCliente profile turns the ownership mismatch
                    // into a question; without it the mismatch is a refusal. Accepting records an
                    // audit entry with the plate and the Id of the customer or conveniado being
                    // served.
                    if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.UsuarioPodeVenderParaOutroCliente) == "s")
                    {
                        if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagemTemperVeiculo + "\r\n\r\nDeseja continuar?", TiposMensagem.Pergunta))
                        {
                            return false;
                        }
                        else
                        {
                            if (PDV.VendaAtual.Iniciada)
                            {
                                // The bit is ORed in, so functions already released with a
                                // password on the current sale are kept. It is set only when the
                                // sale has started.
                                PDV.VendaAtual.FuncoesLiberadasComSenha |= FuncoesLiberadasComSenha.VendaCarteiraOutroCliente;
                            }

                            Auditoria.Registrar("Seleção do veículo " + veiculo.Placa + " (pertencente a outro cliente/conveniado) para o " + tipoPessoaPertence + " ID " + codigoPessoaPertence, OperacoesTrilhaAuditoria.SelecaoVeiculoOutroCliente);
                        }
                    }
                    else
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(mensagemTemperVeiculo + "\r\nPor favor, confira a placa e o proprietário no cadastro de veículos.");
                        return false;
                    }
                }

                // Vehicle credit authorisation must be exactly "1". A plain sale or buyer
                // identification follows the cash-only rule, an advance is refused, and all other
                // purposes pass unaffected.
                if (!CacheDados.ExecutandoAplicativoPDA && veiculo.LerParametro((int)ParametrosVeiculo.VeiculoAutorizadoUsarCredito) != "1")
                {
                    if (finalidadeValidacao == FinalidadesValidacaoCliente.NenhumaFinalidadeEspecifica ||
                        finalidadeValidacao == FinalidadesValidacaoCliente.IdentificarComprador)
                    {
                        if (clienteExigeCarteiraAVista)
                        {
                            if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(placa + "\r\n\r\nEsse veículo não está autorizado a utilizar Notas a Prazo, devido à sua situação de crédito.\r\nApenas outras formas de pagamento serão aceitas (Dinheiro, Cheque ou Cartão).\r\n\r\nDeseja continuar?", TiposMensagem.Pergunta))
                            {
                                return false;
                            }
                            bloquearPagamentoPrazo = true;
                        }
                        else
                        {
                            CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(placa + "\r\n\r\n" + tipoOperacaoMsgs + " não autorizada para esse veículo, devido à sua situação de crédito.", TiposMensagem.Alerta);
                            return false;
                        }
                    }
                    else if (finalidadeValidacao == FinalidadesValidacaoCliente.IdentificarBeneficiarioVale)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(placa + "\r\n\r\nEsse veículo não está autorizado a receber adiantamento/vale, devido à sua situação de crédito.", TiposMensagem.Alerta);
                        return false;
                    }
                }

                // The expiry and balance checks run only for vehicles whose term limit is above
                // zero; a null limit counts as zero.
                if (!CacheDados.ExecutandoAplicativoPDA && veiculo.ParametroLimiteCreditoPrazo.GetValueOrDefault() > 0.0)
                {
                    string dataBloqueio = veiculo.LerParametro((int)ParametrosVeiculo.DataLimiteCreditoNotasPrazo);

                    if (!Util.IsNullOrTrimEmpty(dataBloqueio))
                    {
                        DateTime dtBloq = DateTime.MinValue;

                        if (!DateTime.TryParseExact(dataBloqueio, "yyyy.MM.dd", null, DateTimeStyles.NoCurrentDateDefault, out dtBloq))
                        {
                            DateTime.TryParseExact(dataBloqueio, "yyyy/MM/dd", null, DateTimeStyles.NoCurrentDateDefault, out dtBloq);
                        }

                        if (dtBloq > DateTime.MinValue)
                        {
                            // As in the person checks, the vehicle limit date is compared with
                            // the cash register's movement date.
                            if (dtBloq.Date < Sistema.UltimoCaixa.DataMovimento)
                            {
                                if (finalidadeValidacao == FinalidadesValidacaoCliente.NenhumaFinalidadeEspecifica ||
                                    finalidadeValidacao == FinalidadesValidacaoCliente.IdentificarComprador)
                                {
                                    if (clienteExigeCarteiraAVista)
                                    {
                                        if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(placa + "\r\n\r\nA data limite de crédito de Notas a Prazo desse veículo expirou em " + dtBloq.ToShortDateString() + ".\r\nNão será permitido realizar o pagamento a prazo.\r\n\r\nDeseja continuar?", TiposMensagem.Pergunta))
                                        {
                                            return false;
                                        }
                                        bloquearPagamentoPrazo = true;
                                    }
                                    else
                                    {
                                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(placa + "\r\n\r\nA data limite de crédito de Notas a Prazo desse veículo expirou em " + dtBloq.ToShortDateString() + ".\r\nA " + tipoOperacaoMsgs.ToLower() + " não está autorizada.", TiposMensagem.Alerta);
                                        return false;
                                    }
                                }
                                else if (finalidadeValidacao == FinalidadesValidacaoCliente.IdentificarBeneficiarioVale)
                                {
                                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(placa + "\r\n\r\nA data limite de crédito de Notas a Prazo desse veículo expirou em " + dtBloq.ToShortDateString() + ".\r\nO adiantamento/vale não está autorizado.", TiposMensagem.Alerta);
                                    return false;
                                }
                            }
                        }
                    }

                    if (!bloquearPagamentoPrazo)
                    {
                        // Balance refreshed through the two-argument overload, and only while term
                        // payment has not been blocked by any earlier step.
                        veiculo.SaldoCreditoPrazo = ConsultarSaldoAtualCreditoNotasPrazo(TiposEntidadeCredito.Veiculo, veiculo);
                    }
                }

                // An operator note on the vehicle is shown only as a notice; it never changes the
                // result.
                if (!Util.IsNullOrTrimEmpty(veiculo.MensagemOperador))
                {
                    CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC("ATENÇÃO! Há mensagens para o condutor desse veículo:\r\n\r\n" + veiculo.MensagemOperador, TiposMensagem.Aviso);
                }
            }

            // The password is required only when the profile is "s", a customer or conveniado was
            // actually searched and is present, and the conveniador was not marked as identified.
            // Vehicle searches never reach verificarSenhaClienteConveniado.
            if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.ExigirSenhaClienteConveniado) == "s" &&
                (tipoEntidadeLocalizada == TiposEntidadePesquisada.Cliente && cliente != null
                || tipoEntidadeLocalizada == TiposEntidadePesquisada.Conveniado && conveniado != null)
                && !conveniadorIdentificado)
            {
                if (!verificarSenhaClienteConveniado(cliente, conveniado))
                    return false;
            }

            // Every check passed. Any restriction that was accepted along the way is reported only
            // through bloquearPagamentoPrazo and bloquearPagamentoCheque.
            return true;
        }
    }
}
