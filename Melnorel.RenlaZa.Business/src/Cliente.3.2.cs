/*
 * Reads customer and credit data for the sales flow and decides whether an item can be added to a
 * sale that is paid on credit. obterCriteriaPesquisa builds a projected NHibernate criteria over
 * customers and their related records for callers to restrict and run.
 * ConsultarSaldoAtualCreditoNotasPrazo resolves customer, conveniado and plate identifiers from
 * the credit entity and reads the balance from a database procedure;
 * AtualizarPosicaoCreditoCliente maps a customer's full credit position.
 * VerificarAutorizacaoVendaItemCredito compares the sale total with the deciding balance, applies
 * the configured policy through user prompts, and writes authorization flags and amounts onto the
 * sale.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.SqlTypes;

namespace Melnorel.RenlaZa.Business
{
    public partial class Cliente
    {
        /// <summary>
        /// Returns an unexecuted criteria on Sistema.Sessao; callers add restrictions and run it.
        /// Enderecos and Parametros are left-joined collections, so one customer can yield several
        /// rows, one per address and parameter combination. idsParametrosDesejados null skips the
        /// parameter join, an empty list joins every parameter, and a non-empty list joins only
        /// parameters with those ids.
        /// </summary>
        private static ICriteria obterCriteriaPesquisa(bool recuperarPJ, List<int> idsParametrosDesejados)
        {
            List<IProjection> projecoes = new List<IProjection>();

            projecoes.Add(Data.Extensions.SetAlias("this.Id"));
            projecoes.Add(Data.Extensions.SetAlias("this.Codigo"));
            projecoes.Add(Data.Extensions.SetAlias("this.Nome"));
            projecoes.Add(Data.Extensions.SetAlias("this.Ativo"));
            projecoes.Add(Data.Extensions.SetAlias("this.NumeroCPFCNPJ"));

            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            ICriteria criteria = Sistema.Sessao.CreateCriteria<Data.Cliente>();

            criteria.CreateAlias("this.Enderecos", "Enderecos", JoinType.LeftOuterJoin);
            projecoes.Add(Data.Extensions.SetAlias("Enderecos.TipoEndereco"));

            // The Cidade alias is reached through the Enderecos join, so city columns are null for
            // customers without addresses.
            criteria.CreateAlias("this.Enderecos.Cidade", "Cidade", JoinType.LeftOuterJoin);
            // The second argument gives the nested path Enderecos.Cidade.Nome, unlike the
            // one-argument calls whose path is used as given.
            projecoes.Add(Data.Extensions.SetAlias("Cidade.Nome", "Enderecos.Cidade.Nome"));
            projecoes.Add(Data.Extensions.SetAlias("Cidade.UF", "Enderecos.Cidade.UF"));

            if (idsParametrosDesejados != null)
            {
                if (idsParametrosDesejados.Count == 0)
                    criteria.CreateAlias("this.Parametros", "Parametros", JoinType.LeftOuterJoin);
                else
                {
                    // The IN restriction is passed as the join's with-clause, so it becomes part
                    // of the outer join condition. Customers without matching parameters still
                    // come back, with null parameter columns, instead of being filtered out.
                    criteria.CreateAlias("this.Parametros", "Parametros", JoinType.LeftOuterJoin, Restrictions.In("Parametros.ParametroAtributoLogico.Id", idsParametrosDesejados.ToArray()));
                }
                projecoes.Add(Data.Extensions.SetAlias("Parametros.Valor"));
                projecoes.Add(Data.Extensions.SetAlias("Parametros.ParametroAtributoLogico.Id"));
            }

            criteria.CreateAlias("this.Prazo", "Prazo", JoinType.LeftOuterJoin);
            projecoes.Add(Data.Extensions.SetAlias("Prazo.Id"));
            projecoes.Add(Data.Extensions.SetAlias("Prazo.Descricao"));

            criteria.CreateAlias("this.PosicaoCredito", "PosicaoCredito", JoinType.LeftOuterJoin);
            projecoes.Add(Data.Extensions.SetAlias("PosicaoCredito.Id"));
            projecoes.Add(Data.Extensions.SetAlias("PosicaoCredito.SaldoCreditoNotasPrazo"));
            projecoes.Add(Data.Extensions.SetAlias("PosicaoCredito.DataVencimentoNotaMaisAntiga"));
            projecoes.Add(Data.Extensions.SetAlias("PosicaoCredito.SaldoCreditoCheques"));

            // Joined as a left outer join, so customers without a Juridica record are still
            // returned, with a null NomeFantasia.
            if (recuperarPJ)
            {
                criteria.CreateAlias("this.Juridica", "Juridica", JoinType.LeftOuterJoin);
                projecoes.Add(Data.Extensions.SetAlias("Juridica.NomeFantasia"));
            }

            // Setting the projection makes the query return the listed columns in list order
            // rather than Cliente entities.
            criteria.SetProjection(projecoes.ToArray());

            return criteria;
        }

        /// <summary>
        /// Counts the vehicle's sales whose cash-movement date falls within the last periodo days.
        /// The result comes from the vehicle's history alone, and it is 0 when periodo is zero or
        /// negative, the vehicle is null, the plate is blank, or the history is empty.
        /// </summary>
        public static int ObterFrequenciaVendasPeriodo(Data.Pessoa pessoa, Data.Veiculo veiculo, int periodo)
        {
            if (periodo <= 0) return 0;

            // DateTime.Today is midnight, so periodo 30 counts sales dated from the start of the
            // day 30 days back, inclusive, through today.
            DateTime dataInicial = DateTime.Today.AddDays(periodo * -1);

            int frequencia = 0;

            if (veiculo != null && !Util.IsNullOrTrimEmpty(veiculo.Placa))
            {
                // The history is loaded at most once per vehicle instance;
                // HistoricoVendasConsultado marks it as already read.
                if (!veiculo.HistoricoVendasConsultado)
                    Veiculo.ConsultarHistoricoVendas(veiculo);

                if (!Util.IsNullOrEmpty(veiculo.HistoricoVendas))
                    frequencia = veiculo.HistoricoVendas.Where(v => v.DataMovimentoCaixa >= dataInicial).Count();
            }

            return frequencia;
        }

        /// <summary>
        /// Convenience overload for callers that do not need the due date of the oldest note; that
        /// value is discarded.
        /// </summary>
        public static double ConsultarSaldoAtualCreditoNotasPrazo(Data.Enum.TiposEntidadeCredito tipoEntidade, object entidadeCredito)
        {
            DateTime dataVencNotaMaisAntiga = DateTime.MinValue;

            return ConsultarSaldoAtualCreditoNotasPrazo(tipoEntidade, entidadeCredito, ref dataVencNotaMaisAntiga);
        }

        /// <summary>
        /// The entity must match tipoEntidade. The as casts yield null for a mismatched object, and
        /// the next .Id access then throws. Customers get a recalculated credit position, while
        /// conveniados and vehicles get a direct balance query. dataVencimentoNotaMaisAntiga is
        /// filled only on the customer path and stays DateTime.MinValue on the others.
        /// </summary>
        public static double ConsultarSaldoAtualCreditoNotasPrazo(Data.Enum.TiposEntidadeCredito tipoEntidade, object entidadeCredito, ref DateTime dataVencimentoNotaMaisAntiga)
        {
            dataVencimentoNotaMaisAntiga = DateTime.MinValue;

            // Any tipoEntidade other than Cliente or Conveniado is labelled as "veículo" in the
            // status text.
            CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento(string.Format("Consultando saldo de {0} do {1}", "Notas a Prazo", tipoEntidade == TiposEntidadeCredito.Cliente ? "cliente" : tipoEntidade == TiposEntidadeCredito.Conveniado ? "conveniado" : "veículo"));

            int idCliente = 0;
            int idConveniado = 0;

            string placa = string.Empty;

            #region Recuperar código de domínio da entidade de crédito que o representa

            if (tipoEntidade == TiposEntidadeCredito.Cliente)
                idCliente = (entidadeCredito as Data.Cliente).Id;
            else
                if (tipoEntidade == TiposEntidadeCredito.Conveniado)
                {
                    Data.Conveniado conveniado = (entidadeCredito as Data.Conveniado);
                    idConveniado = conveniado.Id;
                    // A conveniado also carries its Conveniador's id as idCliente, so the
                    // procedure receives both identifiers.
                    idCliente = conveniado.Conveniador.Id;
                }
                else
                    if (tipoEntidade == TiposEntidadeCredito.Veiculo)
                    {
                        Data.Veiculo veiculo = (entidadeCredito as Data.Veiculo);

                        // The plate is normalised before querying; for example "ABC-1234 " becomes
                        // "ABC1234".
                        placa = veiculo.Placa.Replace("-", "").Trim();

                        // If the vehicle has no owner, or the owner's id is not positive, both ids
                        // stay 0 and only the plate identifies the entity.
                        if (veiculo.Pessoa != null && veiculo.Pessoa.Id > 0)
                        {
                            Data.Pessoa pessoa = veiculo.Pessoa;
                            if (pessoa is Data.Cliente)
                                idCliente = pessoa.Id;
                            else if (pessoa is Data.Conveniado)
                            {
                                Data.Conveniado conveniado = (pessoa as Data.Conveniado);
                                idConveniado = conveniado.Id;
                                idCliente = conveniado.Conveniador.Id;
                            }
                        }
                    }
            #endregion

            Data.PosicaoCredito posicaoCreditoCliente;
            // Only the customer type goes through AtualizarPosicaoCreditoCliente, called with
            // ignorarErro false so its errors reach this caller. A null position returns 0.
            if (tipoEntidade == TiposEntidadeCredito.Cliente)
            {
                posicaoCreditoCliente = AtualizarPosicaoCreditoCliente(idCliente, false);
                CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();
                if (posicaoCreditoCliente != null)
                {
                    dataVencimentoNotaMaisAntiga = posicaoCreditoCliente.DataVencimentoNotaMaisAntiga;
                    return posicaoCreditoCliente.SaldoCreditoNotasPrazo;
                }
                return 0;
            }

            // Arguments are the numeric tipoEntidade, idCliente, idConveniado, the plate bound as
            // the :placa parameter, and a yyyy-MM-dd date. The date is today when
            // CalcularDataFechamentoNotasPrazoComBaseNaDataEmissaoCupom is set, otherwise the last
            // cash register's movement date.
            string strProcedure = string.Format("SELECT saldo_NP FROM SP_CALCULA_SALDO_CREDITO ({0}, {1}, {2}, :placa, '{3:yyyy-MM-dd}')", (short)tipoEntidade, idCliente, idConveniado, Sistema.CalcularDataFechamentoNotasPrazoComBaseNaDataEmissaoCupom ? DateTime.Today : Sistema.UltimoCaixa.DataMovimento);

            object saldoNotaPrazo = Sistema.Sessao.CreateSQLQuery(strProcedure).SetString("placa", placa).UniqueResult();

            CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

            // as double? gives null for a null result or for a value not boxed as double, so
            // either case returns 0.
            return (saldoNotaPrazo as double?).GetValueOrDefault();
        }

        /// <summary>
        /// Runs the credit-situation procedure for one customer and maps its seven result columns
        /// by position. Columns 0, 1, 4 and 5 are amounts rounded to two decimals, so 150.456
        /// becomes 150.46. Columns 2 and 6 are counts, and column 3 is the oldest due date. A
        /// missing or differently typed value becomes 0 or DateTime.MinValue. Id is set to
        /// idCliente.
        /// </summary>
        public static Data.PosicaoCredito AtualizarPosicaoCreditoCliente(int idCliente, bool ignorarErro)
        {
            string strProcedure = string.Format("SELECT valor_total_abertoret, saldoret, qtd_total_docs_abertosret, data_vencimento_mais_antigaret, valor_total_cheques_abertosret, saldo_chequesret, qtd_total_cheques_abertosRet FROM USP_ATUALIZA_SITUACAO_CREDITO ({0})", idCliente);

            try
            {
                object posCreditoCliente = Sistema.Sessao.CreateSQLQuery(strProcedure).UniqueResult();
                // A row with several columns comes back as object[]; a null or single-value result
                // cannot be mapped and yields null.
                if (posCreditoCliente == null || !(posCreditoCliente is object[])) return null;

                Data.PosicaoCredito posicaoCredito = new Data.PosicaoCredito
                {
                    Id = idCliente,
                    ValorTotalNotasEmAberto = Math.Round(((posCreditoCliente as object[])[0] as double?).GetValueOrDefault(), 2),
                    SaldoCreditoNotasPrazo = Math.Round(((posCreditoCliente as object[])[1] as double?).GetValueOrDefault(), 2),
                    QtdNotasEmAberto = (int)((posCreditoCliente as object[])[2] as int? ?? 0),
                    DataVencimentoNotaMaisAntiga = (DateTime)((posCreditoCliente as object[])[3] as DateTime?).GetValueOrDefault(),
                    ValorTotalChequesEmAberto = Math.Round(((posCreditoCliente as object[])[4] as double?).GetValueOrDefault(), 2),
                    SaldoCreditoCheques = Math.Round(((posCreditoCliente as object[])[5] as double?).GetValueOrDefault(), 2),
                    QtdChequesEmAberto = (int)((posCreditoCliente as object[])[6] as int? ?? 0)
                };

                return posicaoCredito;
            }
            catch(Exception ex)
            {
                // Logs the full command text so the failing customer id can be seen in the log.
                Util.GerarLog(TiposLog.Erro, "ERRO no recálculo da posição de crédito de cliente. Comando: " + strProcedure);
                // With ignorarErro the caller gets null; otherwise the exception is thrown on to
                // the caller after logging.
                if (ignorarErro)
                    return null;
                throw ex;
            }
        }

        /// <summary>
        /// When saldoCreditoDeterminante is given, its ValorSaldo is used whatever the credit or
        /// entity type. Otherwise only cheque credit of a Cliente or Conveniado is computed; every
        /// other combination returns false with saldoDisponivel 0. The call in
        /// VerificarAutorizacaoVendaItemCredito always passes a non-null determinante.
        /// </summary>
        private static bool validarDisponibilidadeSaldoCredito(TiposCredito tipoSaldoCredito, TiposEntidadeCredito tipoEntidade, object entidadeCredito, double valorSolicitado, SaldoCredito saldoCreditoDeterminante, out double saldoDisponivel)
        {
            saldoDisponivel = 0;

            if (saldoCreditoDeterminante != null)
                saldoDisponivel = saldoCreditoDeterminante.ValorSaldo;
            else
                #region Calcular saldo de crédito da entidade de crédito

                if (tipoSaldoCredito == TiposCredito.TipoCheque)
                {
                    if (tipoEntidade == TiposEntidadeCredito.Cliente || tipoEntidade == TiposEntidadeCredito.Conveniado)
                    {
                        Data.Pessoa entidade = (entidadeCredito as Data.Pessoa);

                        // Uses the balance already loaded on the entity when
                        // SaldoCreditoChequeConsultado is set, avoiding another lookup.
                        if (entidade.SaldoCreditoChequeConsultado)
                            saldoDisponivel = entidade.SaldoCreditoCheque;
                        else
                        {
                            // Passed by ref, so the call can replace the local reference; the
                            // balance is read from whatever entity it leaves there.
                            Cheque.RecuperarChequesPendentesESaldo(ref entidade);
                            saldoDisponivel = entidade.SaldoCreditoCheque;
                        }
                    }
                    else
                        return false;
                }
                else
                    return false;
                #endregion

            // Equality is enough. With a balance of 100.00, a request of 100.00 passes and 100.01
            // fails.
            return saldoDisponivel >= valorSolicitado;
        }

        /// <summary>
        /// Returns false only when the user declines, the password release is cancelled, or the
        /// policy refuses the item. It returns true when there is no deciding balance, when the
        /// total fits, when the user authorizes, or when acaoAoBloquearCreditoPrazo matches no
        /// case. The notas-prazo balance comes from DefinirSaldoCreditoNotaPrazoDeterminante; the
        /// cheque balance comes from the sale itself.
        /// </summary>
        public static bool VerificarAutorizacaoVendaItemCredito(TiposCredito tipoCredito, int acaoAoBloquearCreditoPrazo, double valorSolicitado, Data.Venda venda)
        {
            string strEntidade = string.Empty;
            string strIdEntidade = string.Empty;

            TiposEntidadeCredito tipoEntidade = TiposEntidadeCredito.Cliente;

            SaldoCredito saldoCreditoDeterminante = null;

            if (tipoCredito == TiposCredito.TipoNotasPrazo)
                saldoCreditoDeterminante = DefinirSaldoCreditoNotaPrazoDeterminante(venda);
            else
                saldoCreditoDeterminante = venda.SaldoCreditoChequeDeterminante;

            if (saldoCreditoDeterminante != null)
            {
                double saldoDisponivel;
                double valorVendaComItemInformado;

                tipoEntidade = saldoCreditoDeterminante.TipoEntidadeCredito;

                // strEntidade and strIdEntidade only feed messages and the audit text. Vehicles
                // are identified by plate, the others by id.
                switch (tipoEntidade)
                {
                    case TiposEntidadeCredito.Cliente:
                        strEntidade = "cliente";
                        Data.Pessoa cliente = (saldoCreditoDeterminante.EntidadeCredito as Data.Pessoa);
                        strIdEntidade = cliente.Id.ToString();
                        break;
                    case TiposEntidadeCredito.Conveniado:
                        strEntidade = "conveniado";
                        Data.Conveniado conveniado = (saldoCreditoDeterminante.EntidadeCredito as Data.Conveniado);
                        strIdEntidade = conveniado.Id.ToString();
                        break;
                    case TiposEntidadeCredito.Veiculo:
                        strEntidade = "veículo";
                        Data.Veiculo veiculo = (saldoCreditoDeterminante.EntidadeCredito as Data.Veiculo);
                        strIdEntidade = veiculo.Placa;
                        break;
                }

                valorVendaComItemInformado = Math.Round(venda.ValorTotalLiquido + valorSolicitado, 2);

                if (!validarDisponibilidadeSaldoCredito(tipoCredito, tipoEntidade, saldoCreditoDeterminante.EntidadeCredito, valorVendaComItemInformado, saldoCreditoDeterminante, out saldoDisponivel))
                {
                    double vlrUltrapassado = Math.Abs(Math.Round(saldoDisponivel - valorVendaComItemInformado, 2));

                    string strMsg = string.Format("ATENÇÃO: Após a venda deste item, o valor da venda vai ultrapassar em {2:c} o saldo disponível de {0} do {1}.", (tipoCredito == TiposCredito.TipoNotasPrazo ? "Notas a Prazo" : "Cheques"), strEntidade, vlrUltrapassado);

                    bool vendaAutorizadaUsuario = false;
                    // Only the exact profile value "s" enables paying by other methods; any other
                    // value, including "S", counts as not enabled.
                    bool pagamentoAVistaLiberado = LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PermitirPagamentoAVistaItemUltrapassaLimiteCreditoPrazo) == "s";
                    bool bloquearPagamentoCredito = false;

                    switch (acaoAoBloquearCreditoPrazo)
                    {
                        // After a yes, the item value, not the sale total, is stored as the amount
                        // the user authorized for this credit type.
                        case (int)EnumAcoesPoliticaCreditoPrazo.PermitirVenda:
                            if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(strMsg + "\r\n\r\nDeseja continuar?", TiposMensagem.Interrogacao))
                                return false;
                            if (tipoCredito == TiposCredito.TipoNotasPrazo)
                                venda.ValorPagamentoNotaPrazoAutorizadoUsuario = valorSolicitado;
                            else
                                venda.ValorPagamentoChequeAutorizadoUsuario = valorSolicitado;
                            vendaAutorizadaUsuario = true;
                            break;
                        // If other payment methods are allowed, confirming accepts the item. For
                        // notas a prazo, it also blocks that payment form on the sale, so the sale
                        // must be paid another way. If they are not allowed, the item is refused
                        // after a notice.
                        case (int)EnumAcoesPoliticaCreditoPrazo.LiberarVendaAvistaSePermitiuDinheiro:
                            if (pagamentoAVistaLiberado)
                            {
                                if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(strMsg + string.Format("\r\n\r\nSe continuar, será necessário realizar o pagamento da venda com outra forma de pagamento {0}.\r\n\r\nDeseja continuar?",
                                                    tipoCredito == TiposCredito.TipoNotasPrazo ? "(Dinheiro, Cartão, Cheque)" : "(Dinheiro, Cartão)"), TiposMensagem.Interrogacao, false))
                                    return false;
                                vendaAutorizadaUsuario = true;
                                if (tipoCredito == TiposCredito.TipoNotasPrazo)
                                    bloquearPagamentoCredito = true;
                            }
                            else
                            {
                                string strMsgNaoAutorizada = string.Format("ATENÇÃO: A venda desse item não está autorizada, pois o valor total da venda ultrapassaria em {2:c} o saldo disponível de {0} do {1}.", (tipoCredito == TiposCredito.TipoNotasPrazo ? "Notas a Prazo" : "Cheques"), strEntidade, vlrUltrapassado);
                                CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(strMsgNaoAutorizada, TiposMensagem.Exclamacao);
                                return false;
                            }

                            break;
                        // If other payment methods are allowed, confirming only marks the sale as
                        // user-authorized, with no amount stored and no block. Otherwise a user
                        // holding the configured role must release the item with a password.
                        case (int)EnumAcoesPoliticaCreditoPrazo.PermitirVendaComUsuarioAutorizado_FormaCreditoPrazoOuSenhaUsuarioAutorizado:
                            if (pagamentoAVistaLiberado)
                            {
                                if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(strMsg + "\r\n\r\nSe continuar, será necessário realizar o pagamento da venda com outra forma de pagamento (Dinheiro, Cartão), ou liberar o pagamento com " + (tipoCredito == TiposCredito.TipoNotasPrazo ? "Nota a Prazo" : "Cheques") + " através da senha de um usuário autorizado.\r\n\r\nDeseja continuar?", TiposMensagem.Interrogacao, false))
                                    return false;
                                vendaAutorizadaUsuario = true;
                            }
                            else
                            {
                                if (!CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(strMsg + "\r\n\r\nDeseja liberar a venda desse item através da senha de um usuário autorizado?", TiposMensagem.Interrogacao))
                                    return false;

                                int idPapelAutorizado;
                                if (tipoCredito == TiposCredito.TipoNotasPrazo)
                                    idPapelAutorizado = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PermitirEfetivarVendaUltrapassaLimiteCreditoPrazoUsuarioComRoleManager), -1);
                                else
                                    idPapelAutorizado = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.PermitirEfetivarVendaUltrapassaLimiteCreditoChequeUsuarioComRoleManager), -1);

                                // Profile value 0 maps to Operador and 1 to Supervisor. Any other
                                // value, including the -1 given to Util.ToInt32, requires
                                // Administrador.
                                PapeisUsuario papelAutorizado = idPapelAutorizado == 0 ? PapeisUsuario.Operador : idPapelAutorizado == 1 ? PapeisUsuario.Supervisor : PapeisUsuario.Administrador;

                                Data.Usuario usuarioAutorizado = CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Liberação de venda que ultrapassa o limite de " + (tipoCredito == TiposCredito.TipoNotasPrazo ? "Nota a Prazo" : "Cheques") + " do " + strEntidade, papelAutorizado);

                                if (usuarioAutorizado == null)
                                    return false;

                                // OR-ed into the flags so functions already released on the sale
                                // are kept. The same flag is used for notas and cheques.
                                venda.FuncoesLiberadasComSenha |= FuncoesLiberadasComSenha.Liberar_Venda_Item_Que_Ultrapassa_Limite_Credito_Prazo;

                                // The audit entry records the available balance, the item value
                                // and the authorizing user's id, not the operator's.
                                Auditoria.Registrar(string.Format("Liberada venda para o {1} com {2} {3}, que está com o limite de {0} excedido - saldo disponível: {4} - valor liberado: {5}", tipoCredito == TiposCredito.TipoNotasPrazo ? "Nota a Prazo" : "Cheques", strEntidade, tipoEntidade == TiposEntidadeCredito.Veiculo ? "placa" : "ID", strIdEntidade, saldoDisponivel.ToString("c"), valorSolicitado.ToString("c")), OperacoesTrilhaAuditoria.AutorizadoRegra, usuarioAutorizado.Id);

                                vendaAutorizadaUsuario = true;

                                if (tipoCredito == TiposCredito.TipoNotasPrazo)
                                    venda.ValorPagamentoNotaPrazoAutorizadoUsuario = valorSolicitado;
                                else
                                    venda.ValorPagamentoChequeAutorizadoUsuario = valorSolicitado;
                            }

                            break;
                    }

                    // Set for every policy path that accepted the item, so later steps know the
                    // limit was knowingly exceeded for this credit type.
                    if (vendaAutorizadaUsuario)
                    {
                        if (tipoCredito == TiposCredito.TipoNotasPrazo)
                            venda.UsuarioAutorizouVendaItemUltrapassaSaldoNotaPrazo = true;
                        else
                            venda.UsuarioAutorizouVendaItemUltrapassaSaldoCheque = true;
                    }

                    // In the code above, only the cash-payment policy sets
                    // bloquearPagamentoCredito, and only for notas a prazo.
                    if (bloquearPagamentoCredito)
                    {
                        if (tipoCredito == TiposCredito.TipoNotasPrazo)
                            venda.BloquearPagamentoCreditoPrazo = true;
                        else
                            venda.BloquearPagamentoCreditoCheque = true;
                    }
                }

            }

            return true;

        }
    }
}
