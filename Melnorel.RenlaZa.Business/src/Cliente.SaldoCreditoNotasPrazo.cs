/*
 * Enforces a customer's credit limits at checkout for sales paid with on-account notes or cheques.
 * ConsultarSaldoAtualCreditoNotasPrazo turns a client, conveniado or vehicle into ids and a plate.
 * For a client it calls AtualizarPosicaoCreditoCliente, which maps one stored-procedure row into a
 * PosicaoCredito; for the others it runs a second procedure that returns only the balance.
 * VerificarAutorizacaoVendaItemCredito picks the balance that governs the sale and asks
 * validarDisponibilidadeSaldoCredito whether the sale total plus the new item fits. If it does
 * not, it applies the configured action and writes authorisation and blocking flags onto the
 * Venda. obterCriteriaPesquisa clears the shared Sistema.Sessao and builds a projected client
 * search, and ObterFrequenciaVendasPeriodo counts a vehicle's recent sales.
 */
using System;

using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using Melnorel.RenlaZa.Data;
using Enum = Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Business
{
    public partial class Cliente
    {
        #region Methods-Private

        /// <summary>
        /// Builds an unexecuted criteria over Data.Cliente that returns flat projected columns
        /// instead of entities: client fields, address type with city name and UF, prazo, credit
        /// position, and optionally financial parameters and the trade name. Every join is a left
        /// outer join, so clients with no address, parameter, prazo or position are still returned.
        /// A client with several addresses or parameters produces one row per combination. The city
        /// columns get explicit dotted aliases, while the other columns are passed to SetAlias with
        /// no argument.
        /// </summary>
        private static ICriteria obterCriteriaPesquisa(bool recuperarPJ, List<int> idsParametrosDesejados)
        {
            // Every projection is collected here and applied in one call at the end, so any new
            // join must add its columns to this list before SetProjection.
            List<IProjection> lstProjections = new List<IProjection>();
            lstProjections.Add("this.Id".SetAlias());
            lstProjections.Add("this.Codigo".SetAlias());
            lstProjections.Add("this.Nome".SetAlias());
            lstProjections.Add("this.Ativo".SetAlias());
            lstProjections.Add("this.NumeroCPFCNPJ".SetAlias());

            // como é uma consulta que vai trazer várias Pessoas, é necessário, limpar a Sessão de acesso ao banco, pois, pode haver Pessoas carregadas parcialmente,
            // sem as propriedades preenchidas, assim como esta consulta utiliza PROJECTIONS e, no retorno é recuperada uma BINDING LIST (que não estão em cache ainda), então,
            // é possível ter problema de CONFLITO DE SALVAMENTO DE ENTIDADES POR MUDAR O TIPO, HIBERNATE x AUTO BINDING
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            // The criteria is created only after the session is cleared, so it runs on the emptied
            // session rather than alongside partly loaded Pessoa objects.
            ICriteria crit = Sistema.Sessao.CreateCriteria<Data.Cliente>();

            // ENDEREÇOS do Cliente
            crit.CreateAlias("this.Enderecos", "Enderecos", JoinType.LeftOuterJoin);
            lstProjections.Add("Enderecos.TipoEndereco".SetAlias());

            // CIDADE do Endereço do Cliente
            crit.CreateAlias("this.Enderecos.Cidade", "Cidade", JoinType.LeftOuterJoin);
            lstProjections.Add("Cidade.Nome".SetAlias("Enderecos.Cidade.Nome"));
            lstProjections.Add("Cidade.UF".SetAlias("Enderecos.Cidade.UF"));

            // paramêtros financeiros do cliente escolhidos
            if (idsParametrosDesejados != null)
            {
                // A null list skips the parameter join entirely. An empty list joins every
                // parameter. A non-empty list puts the id filter on the join condition rather than
                // in the WHERE clause, so clients without a matching parameter still come back
                // with null parameter columns.
                if (idsParametrosDesejados.Count == 0)
                    crit.CreateAlias("this.Parametros", "Parametros", JoinType.LeftOuterJoin);
                else
                    crit.CreateAlias("this.Parametros", "Parametros", JoinType.LeftOuterJoin, Restrictions.In("Parametros.ParametroAtributoLogico.Id", idsParametrosDesejados.ToArray()));
                lstProjections.Add("Parametros.Valor".SetAlias());
                lstProjections.Add("Parametros.ParametroAtributoLogico.Id".SetAlias());
            }

            // PRAZO do Cliente
            crit.CreateAlias("this.Prazo", "Prazo", JoinType.LeftOuterJoin);
            lstProjections.Add("Prazo.Id".SetAlias());
            lstProjections.Add("Prazo.Descricao".SetAlias());

            // POSIÇÃO de crédito do Cliente
            crit.CreateAlias("this.PosicaoCredito", "PosicaoCredito", JoinType.LeftOuterJoin);
            lstProjections.Add("PosicaoCredito.Id".SetAlias());
            lstProjections.Add("PosicaoCredito.SaldoCreditoNotasPrazo".SetAlias());
            lstProjections.Add("PosicaoCredito.DataVencimentoNotaMaisAntiga".SetAlias());
            lstProjections.Add("PosicaoCredito.SaldoCreditoCheques".SetAlias());

            // Juridica is also a left join, so individual customers still appear, with a null
            // NomeFantasia.
            if (recuperarPJ)
            {
                crit.CreateAlias("this.Juridica", "Juridica", JoinType.LeftOuterJoin);
                lstProjections.Add("Juridica.NomeFantasia".SetAlias());
            }

            // SetProjection replaces the entity result with these columns in list order; the
            // caller executes the criteria and maps the aliases.
            crit.SetProjection(lstProjections.ToArray());

            return crit;
        }

        #endregion Methods-Private
        #region Methods-Public
        /// <summary>
        /// Counts a vehicle's sales in the last periodo days. Example: periodo 30 sets dataInicial
        /// to today minus 30 days at midnight, and every sale with DataMovimentoCaixa on or after
        /// that moment is counted. Zero or negative periods return 0. Without a vehicle that has a
        /// non-blank plate, frequencia stays 0.
        /// </summary>
        public static int ObterFrequenciaVendasPeriodo(Data.Pessoa pessoa, Data.Veiculo veiculo, int periodo)
        {
            DateTime dataInicial;
            if (periodo <= 0)
                return 0;

            int frequencia = 0;
            // DateTime.Today has no time part, so the whole first day of the period is included.
            dataInicial = DateTime.Today.AddDays(periodo * -1);

            #region Implementação Final
            if (veiculo != null && !Util.IsNullOrTrimEmpty(veiculo.Placa))
            {
                // The history is loaded only once per vehicle object; HistoricoVendasConsultado
                // stops repeated calls from querying again.
                if (!veiculo.HistoricoVendasConsultado)
                    Veiculo.ConsultarHistoricoVendas(veiculo);

                // A null or empty history leaves the count at 0 rather than running Where on a
                // null list.
                if (!Util.IsNullOrEmpty((IList)veiculo.HistoricoVendas))
                    frequencia = veiculo.HistoricoVendas.Where(v => v.DataMovimentoCaixa >= dataInicial).Count();
            }
            else if (pessoa != null && pessoa.Id > 0)
            {
            }
            #endregion

            return frequencia;
        }

        /// <summary>
        /// Overload for callers that don't need the oldest due date; the value returned through ref
        /// is discarded.
        /// </summary>
        public static double ConsultarSaldoAtualCreditoNotasPrazo(Enum.TiposEntidadeCredito tipoEntidade, object entidadeCredito)
        {
            DateTime dataVencimentoNotaMaisAntiga = DateTime.MinValue;
            return ConsultarSaldoAtualCreditoNotasPrazo(tipoEntidade, entidadeCredito, ref dataVencimentoNotaMaisAntiga);
        }

        /// <summary>
        /// Returns the remaining on-account notes balance for the given entity. The due date is
        /// reset to DateTime.MinValue on entry and is filled only on the client path, so conveniado
        /// and vehicle callers always get MinValue. The status message is shown before any query
        /// and hidden before each normal return.
        /// </summary>
        public static double ConsultarSaldoAtualCreditoNotasPrazo(Enum.TiposEntidadeCredito tipoEntidade, object entidadeCredito, ref DateTime dataVencimentoNotaMaisAntiga)
        {
            dataVencimentoNotaMaisAntiga = DateTime.MinValue;

            // Any type other than CLIENTE or CONVENIADO is labelled as a vehicle in the status
            // text.
            Data.CacheDados.ComunicacaoUsuario.ExibirStatusProcessamento(
                string.Format(
                    "Consultando saldo de {0} do {1}",
                    "Notas a Prazo",
                    tipoEntidade == Enum.TiposEntidadeCredito.Cliente ? "cliente" : (tipoEntidade == Enum.TiposEntidadeCredito.Conveniado ? "conveniado" : "veículo")));

            int idCliente = 0;
            int idConveniado = 0;
            string placaVeiculo = string.Empty;

            if (tipoEntidade == Enum.TiposEntidadeCredito.Cliente)
            {
                // Precondition: entidadeCredito must be of the type matching tipoEntidade;
                // otherwise the as-cast yields null and reading Id throws NullReferenceException.
                idCliente = (entidadeCredito as Data.Cliente).Id;
            }
            else if (tipoEntidade == Enum.TiposEntidadeCredito.Conveniado)
            {
                Data.Conveniado con = entidadeCredito as Data.Conveniado;
                idConveniado = con.Id;
                // A conveniado's balance is queried together with its conveniador's client id.
                idCliente = con.Conveniador.Id;
            }
            else if (tipoEntidade == Enum.TiposEntidadeCredito.Veiculo)
            {
                Data.Veiculo vel = entidadeCredito as Data.Veiculo;
                // The plate is normalised by removing hyphens and outer spaces before it is sent
                // as the :placa parameter.
                placaVeiculo = vel.Placa.Replace("-", "").Trim();

                // The vehicle owner is optional. If there is no owner, or the owner is neither a
                // Cliente nor a Conveniado, both ids stay 0 and only the plate identifies the
                // vehicle.
                if (vel.Pessoa != null && vel.Pessoa.Id > 0)
                {
                    Data.Pessoa pessoa = vel.Pessoa;

                    if (pessoa is Data.Cliente)
                    {
                        idCliente = pessoa.Id;
                    }
                    else if (pessoa is Data.Conveniado)
                    {
                        idConveniado = pessoa.Id;
                        idCliente = (pessoa as Data.Conveniado).Conveniador.Id;
                    }
                }
            }

            if (tipoEntidade == Enum.TiposEntidadeCredito.Cliente)
            {
                // The client path recomputes the whole position through the procedure with
                // ignorarErro false, so a database error is rethrown to the caller.
                Data.PosicaoCredito posicaoCreditoCliente = AtualizarPosicaoCreditoCliente(idCliente, false);

                Data.CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                // No row from the procedure means a zero balance, and the due date stays MinValue.
                if (posicaoCreditoCliente == null)
                    return 0;

                double retornoSaldo = posicaoCreditoCliente.SaldoCreditoNotasPrazo;
                dataVencimentoNotaMaisAntiga = posicaoCreditoCliente.DataVencimentoNotaMaisAntiga;
                return retornoSaldo;
            }
            //CAMINHO CONVENIADO/VEÍCULO a partir daqui
            else
            {
                // The entity type is passed as its short value and the ids are inserted as
                // literals, while the plate is bound as a named parameter. The reference date is
                // either today or the current till's movement date, depending on the system
                // setting, and is sent as yyyy-MM-dd.
                string command = string.Format(
                    "SELECT saldo_NP FROM SP_CALCULA_SALDO_CREDITO ({0}, {1}, {2}, :placa, '{3:yyyy-MM-dd}')",
                    (short)tipoEntidade,
                    idCliente,
                    idConveniado,
                    (Sistema.CalcularDataFechamentoNotasPrazoComBaseNaDataEmissaoCupom ? DateTime.Today : Sistema.UltimoCaixa.DataMovimento));

                ISQLQuery isqlQuery = Sistema.Sessao.CreateSQLQuery(command);
                isqlQuery.SetString("placa", placaVeiculo);
                object retorno = isqlQuery.UniqueResult();

                Data.CacheDados.ComunicacaoUsuario.OcultarStatusProcessamento();

                // The as-cast to double? yields null when the result is not a boxed double, for
                // example a database null, and the balance then falls back to 0.
                return (retorno as Nullable<System.Double>).GetValueOrDefault();
            }
        }

        /// <summary>
        /// Runs the credit-position procedure for one client and maps its single row by position
        /// into a new PosicaoCredito whose Id is the client id. The SELECT column order must match
        /// indexes 0 to 6 below. Money values are rounded to two decimals, and any missing or
        /// differently typed column becomes 0 or DateTime.MinValue.
        /// </summary>
        public static Data.PosicaoCredito AtualizarPosicaoCreditoCliente(int idCliente, bool ignorarErro)
        {
            string command = string.Format("SELECT valor_total_abertoret, saldoret, qtd_total_docs_abertosret, data_vencimento_mais_antigaret, valor_total_cheques_abertosret, saldo_chequesret, qtd_total_cheques_abertosRet " +
                                           "FROM USP_ATUALIZA_SITUACAO_CREDITO ({0})", idCliente);
            try
            {
                ISQLQuery isqlQuery = Sistema.Sessao.CreateSQLQuery(command);
                object retorno = isqlQuery.UniqueResult();

                // UniqueResult gives an object array for a multi-column row; no row, or a scalar,
                // is reported as null.
                if (retorno == null || !(retorno is object[]))
                    return null;

                Data.PosicaoCredito posicaoCredito = new Data.PosicaoCredito();
                posicaoCredito.Id = idCliente;
                // Math.Round with two digits uses round-half-to-even, so a value of 152.456 is
                // stored as 152.46.
                posicaoCredito.ValorTotalNotasEmAberto = Math.Round((((object[])retorno)[0] as Nullable<System.Double>).GetValueOrDefault(), 2);
                posicaoCredito.SaldoCreditoNotasPrazo = Math.Round((((object[])retorno)[1] as Nullable<System.Double>).GetValueOrDefault(), 2);
                posicaoCredito.QtdNotasEmAberto = (((object[])retorno)[2] as Nullable<System.Int32>).GetValueOrDefault();
                posicaoCredito.DataVencimentoNotaMaisAntiga = (((object[])retorno)[3] as Nullable<System.DateTime>).GetValueOrDefault();
                posicaoCredito.ValorTotalChequesEmAberto = Math.Round((((object[])retorno)[4] as Nullable<System.Double>).GetValueOrDefault(), 2);
                posicaoCredito.SaldoCreditoCheques = Math.Round((((object[])retorno)[5] as Nullable<System.Double>).GetValueOrDefault(), 2);
                posicaoCredito.QtdChequesEmAberto = (((object[])retorno)[6] as Nullable<System.Int32>).GetValueOrDefault();

                return posicaoCredito;
            }
            catch (Exception ex)
            {
                // The failing command text is logged before deciding whether to rethrow. With
                // ignorarErro true, callers receive null as if the client had no position.
                Util.GerarLog(TiposLog.Erro, "ERRO no recálculo da posição de crédito de cliente. Comando: " + command);

                if (!ignorarErro)
                    throw ex;

                return null;
            }
        }

        /// <summary>
        /// Checks whether valorSolicitado fits within the available balance and returns that
        /// balance through saldoDisponivel. A determinant balance always takes precedence. Without
        /// one, cheque checks for a client or conveniado use the person's cheque balance, and every
        /// other case returns false with saldoDisponivel 0. Equality counts as enough: a balance of
        /// 500.00 and a request of 500.00 returns true.
        /// </summary>
        private static bool validarDisponibilidadeSaldoCredito(Enum.TiposCredito tipoSaldoCredito, Enum.TiposEntidadeCredito tipoEntidade, object entidadeCredito,
            double valorSolicitado, Data.SaldoCredito saldoCreditoDeterminante, out double saldoDisponivel)
        {
            saldoDisponivel = 0;

            if (saldoCreditoDeterminante != null)
            {
                saldoDisponivel = saldoCreditoDeterminante.ValorSaldo;
            }
            else if (tipoSaldoCredito == Enum.TiposCredito.Cheque &&
                     (tipoEntidade == Enum.TiposEntidadeCredito.Cliente || tipoEntidade == Enum.TiposEntidadeCredito.Conveniado))
            {
                // For cheques, entidadeCredito must be a Data.Pessoa.
                Data.Pessoa pessoa = entidadeCredito as Data.Pessoa;

                if (pessoa.SaldoCreditoChequeConsultado)
                    saldoDisponivel = pessoa.SaldoCreditoCheque;
                else
                {
                    // The cheque balance is loaded only when not yet consulted; the person is
                    // passed by ref and its SaldoCreditoCheque is read afterwards.
                    Cheque.RecuperarChequesPendentesESaldo(ref pessoa);
                    saldoDisponivel = pessoa.SaldoCreditoCheque;
                }
            }
            else
                return false;

            return (saldoDisponivel >= valorSolicitado);
        }

        /// <summary>
        /// Decides whether an item of valorSolicitado may be added to the sale under the given
        /// credit type. With no determinant balance, or when the balance covers the sale's net
        /// total plus the item, it returns true without prompting. On a shortfall,
        /// acaoAoBloquearCreditoPrazo selects the response: 1 warns, 2 demands another means of
        /// payment, and 3 demands another means of payment or a supervisor password. Any other
        /// value returns true without prompts or flags. A refusal returns false before any flag is
        /// written to venda.
        /// </summary>
        public static bool VerificarAutorizacaoVendaItemCredito(Enum.TiposCredito tipoCredito, int acaoAoBloquearCreditoPrazo, double valorSolicitado, Data.Venda venda)
        {
            string tipoEntidade = string.Empty;
            string identificadorEntidade = string.Empty;
            Enum.TiposEntidadeCredito tipoClienteVeiculo = Enum.TiposEntidadeCredito.Cliente;
            string identificacaoParaMensagem = string.Empty;
            Data.SaldoCredito saldoCreditoDeterminante = null;

            // Notes use a determinant computed from the sale, while cheques use the one already
            // stored on the venda.
            if (tipoCredito == Enum.TiposCredito.NotaPrazo)
                saldoCreditoDeterminante = DefinirSaldoCreditoNotaPrazoDeterminante(venda);
            else
                saldoCreditoDeterminante = venda.SaldoCreditoChequeDeterminante;

            if (saldoCreditoDeterminante != null)
            {
                // This overrides the CLIENTE default; the audit text uses this value to choose
                // between "placa" and "ID".
                tipoClienteVeiculo = saldoCreditoDeterminante.TipoEntidadeCredito;

                switch (saldoCreditoDeterminante.TipoEntidadeCredito)
                {
                    case Enum.TiposEntidadeCredito.Cliente:
                        tipoEntidade = "cliente";
                        Data.Pessoa cliente = saldoCreditoDeterminante.EntidadeCredito as Data.Pessoa;
                        identificadorEntidade = cliente.Id.ToString();
                        identificacaoParaMensagem = cliente.Nome;
                        break;
                    case Enum.TiposEntidadeCredito.Conveniado:
                        tipoEntidade = "conveniado";
                        Data.Conveniado conveniado = saldoCreditoDeterminante.EntidadeCredito as Data.Conveniado;
                        identificadorEntidade = conveniado.Id.ToString();
                        identificacaoParaMensagem = conveniado.Nome;
                        break;
                    case Enum.TiposEntidadeCredito.Veiculo:
                        tipoEntidade = "veículo";
                        Data.Veiculo veiculo = saldoCreditoDeterminante.EntidadeCredito as Data.Veiculo;
                        identificadorEntidade = veiculo.Placa;
                        identificacaoParaMensagem = veiculo.Placa + (Util.IsNullOrTrimEmpty(veiculo.Marca) ? string.Empty : " - " + veiculo.Marca);
                        break;
                }

                double saldoCreditoDisponivel = 0;
                // The check covers the whole sale, not only the item. Example: a net total of
                // 480.00 plus an item of 30.00 gives 510.00, which against a balance of 500.00
                // fails with an excess of 10.00.
                double valorTotalLiquidoI = Math.Round(venda.ValorTotalLiquido + valorSolicitado, 2);
                if (!validarDisponibilidadeSaldoCredito(tipoCredito, tipoClienteVeiculo, saldoCreditoDeterminante.EntidadeCredito, valorTotalLiquidoI, saldoCreditoDeterminante, out saldoCreditoDisponivel))
                {
                    bool autorizado = false;
                    // On this path the balance is below the total, so Math.Abs turns the negative
                    // difference into the positive excess shown in the message.
                    double valorExcesso = Math.Abs(Math.Round(saldoCreditoDisponivel - valorTotalLiquidoI, 2));
                    string mensagem = string.Format("ATENÇÃO: Após a venda deste item, o valor da venda vai ultrapassar em {2:c} o saldo disponível de {0} do {1}.", 
                        tipoCredito == Enum.TiposCredito.NotaPrazo ? "Notas a Prazo" : "Cheques", tipoEntidade, valorExcesso);

                    // Only the exact lowercase value "s" enables paying by another means; any
                    // other value reads as false.
                    bool permitePagarCreditoPrazoOutroMeio = 
                        (Data.LeituraPerfis.LerValorPerfilGenerico(Enum.PerfisLogicos.PERMITE_PAGAR_NOTAS_PRAZO_OUTRO_MEIO_CASO_LIMITE_EXCEDIDO) == "s");

                    // This becomes true only in case 2 for notes and makes the sale refuse further
                    // notes payments.
                    bool bloquearProximoItensMesmoCliente = false;

                    switch (acaoAoBloquearCreditoPrazo)
                    {
                        case 1: // CONTÍNUA COM APENAS UMA MENSAGEM DE AVISO
                            if (!Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagem + "\r\n\r\nDeseja continuar?", Enum.TiposMensagem.Alerta))
                                return false;

                            // Only this item's value is recorded as the amount the user
                            // authorised, not the sale total.
                            if (tipoCredito == Enum.TiposCredito.NotaPrazo)
                                venda.ValorPagamentoNotaPrazoAutorizadoUsuario = valorSolicitado;
                            else
                                venda.ValorPagamentoChequeAutorizadoUsuario = valorSolicitado;

                            autorizado = true;

                            break;

                        case 2: // CONTÍNUA SE O USUÁRIO CONFIRMAR QUE VAI PAGAR OUTRA FORMA (Dinheiro ou Cartão), CASO NÃO SEJA POSSÍVEL APENAS APRESENTA MENSAGEM DE ERRO
                            if (permitePagarCreditoPrazoOutroMeio)
                            {
                                // The alternatives listed include cheque only when the exceeded
                                // credit is notes.
                                if (!Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagem +
                                    string.Format("\r\n\r\nSe continuar, será necessário realizar o pagamento da venda com outra forma de pagamento {0}.\r\n\r\nDeseja continuar?", (tipoCredito == Enum.TiposCredito.NotaPrazo ? "(Dinheiro, Cartão, Cheque)" : "(Dinheiro, Cartão)")), Enum.TiposMensagem.Alerta, false))
                                    return false;

                                autorizado = true;

                                // After this confirmation, paying this sale in notes is blocked
                                // through the flag set further down.
                                if (tipoCredito == Enum.TiposCredito.NotaPrazo)
                                    bloquearProximoItensMesmoCliente = true;
                            }
                            else
                            {
                                // Without permission to pay by another means, the item is refused
                                // with an error and nothing on venda changes.
                                string mensagemErro = string.Format("ATENÇÃO: A venda desse item não está autorizada, pois o valor total da venda ultrapassaria em {2:c} o saldo disponível de {0} do {1}.", 
                                    tipoCredito == Enum.TiposCredito.NotaPrazo ? "Notas a Prazo" : "Cheques", tipoEntidade, valorExcesso);

                                Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemOKApenasESC(mensagemErro, Enum.TiposMensagem.Erro);
                                return false;
                            }

                            break;

                        case 3: // CONTÍNUA APENAS AUTORIZANDO COM SENHA DE OPERADOR, COM A MENSAGEM QUE SERÁ NECESSÁRIO FAZER OUTRA FORMA DE PAGAMENTO (DINHEIRO OU CARTÃO)
                            if (permitePagarCreditoPrazoOutroMeio)
                            {
                                // When paying by another means is allowed, case 3 asks only for
                                // confirmation: no password, no audit entry and no authorised
                                // amount are recorded.
                                if (!Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagem +
                                    "\r\n\r\nSe continuar, será necessário realizar o pagamento da venda com outra forma de pagamento (Dinheiro, Cartão), ou liberar o pagamento com " + (tipoCredito == Enum.TiposCredito.NotaPrazo ? "Nota a Prazo" : "Cheques") + " através da senha de um usuário autorizado.\r\n\r\nDeseja continuar?", Enum.TiposMensagem.Alerta, false))
                                    return false;

                                autorizado = true;
                            }
                            else
                            {
                                if (!Data.CacheDados.ComunicacaoUsuario.ApresentarMensagemSimNao(mensagem + "\r\n\r\nDeseja liberar a venda desse item através da senha de um usuário autorizado?", Enum.TiposMensagem.Alerta))
                                    return false;

                                Enum.PapeisUsuario papelDestino;
                                // The role is read from a profile and parsed with a default of -1:
                                // 0 means operator, 1 supervisor, and anything else, including an
                                // unreadable value, manager.
                                int perfilOperador = Util.ToInt32(Data.LeituraPerfis.LerValorPerfilGenerico((tipoCredito == Enum.TiposCredito.NotaPrazo ? Enum.PerfisLogicos.PAPEL_QUE_PODE_AUTORIZAR_VENDAS_COM_NOTAS_PRAZO : Enum.PerfisLogicos.PAPEL_QUE_PODE_AUTORIZAR_VENDAS_COM_CHEQUES)), -1);
                                switch (perfilOperador)
                                {
                                    case 0:
                                        papelDestino = Enum.PapeisUsuario.Operador;
                                        break;
                                    case 1:
                                        papelDestino = Enum.PapeisUsuario.Supervisor;
                                        break;
                                    default:
                                        papelDestino = Enum.PapeisUsuario.Gerente;
                                        break;
                                }

                                // A null user means the password step did not succeed, and the
                                // item is refused with nothing recorded.
                                Data.Usuario usuario = Data.CacheDados.ComunicacaoUsuario.SolicitarLiberacaoAtravesSenha("Liberação de venda que ultrapassa o limite de " + (tipoCredito == Enum.TiposCredito.NotaPrazo ? "Nota a Prazo" : "Cheques") + " do " + tipoEntidade, papelDestino);

                                if (usuario == null)
                                    return false;

                                // OR-ing keeps functions already unlocked earlier in the same
                                // sale.
                                venda.FuncoesLiberadasComSenha = venda.FuncoesLiberadasComSenha | Enum.FuncoesLiberadasComSenha.PERMITE_VENDA_COM_LIMITE_CREDITO_PRAZO_OU_CHEQUES_EXCEDIDO;

                                // The placeholders in the audit text are the credit kind, the
                                // entity kind, "placa" or "ID", the identifier, the available
                                // balance and the item value. The entry is recorded under the
                                // authorising user, not the operator.
                                string mensagemAuditoria = string.Format("Liberada venda para o {1} com {2} {3}, que está com o limite de {0} excedido - saldo disponível: {4} - valor liberado: {5}",
                                    (tipoCredito == Enum.TiposCredito.NotaPrazo ? "Nota a Prazo" : "Cheques"), tipoEntidade, (tipoClienteVeiculo == Enum.TiposEntidadeCredito.Veiculo ? "placa" : "ID"), identificadorEntidade, saldoCreditoDisponivel.ToString("c"), valorSolicitado.ToString("c"));
                                Auditoria.Registrar(mensagemAuditoria, Enum.OperacoesTrilhaAuditoria.OUTROS, usuario.Id);

                                autorizado = true;

                                if (tipoCredito == Enum.TiposCredito.NotaPrazo)
                                    venda.ValorPagamentoNotaPrazoAutorizadoUsuario = valorSolicitado;
                                else
                                    venda.ValorPagamentoChequeAutorizadoUsuario = valorSolicitado;
                            }
                            break;
                    }

                    // Marks the sale as having a user-approved excess for the credit type that was
                    // exceeded.
                    if (autorizado)
                    {
                        if (tipoCredito == Enum.TiposCredito.NotaPrazo)
                            venda.UsuarioAutorizouVendaItemUltrapassaSaldoNotaPrazo = true;
                        else
                            venda.UsuarioAutorizouVendaItemUltrapassaSaldoCheque = true;
                    }

                    // Blocks further payments of the same credit type on this sale.
                    if (bloquearProximoItensMesmoCliente)
                    {
                        if (tipoCredito == Enum.TiposCredito.NotaPrazo)
                            venda.BloquearPagamentoCreditoPrazo = true;
                        else
                            venda.BloquearPagamentoCreditoCheque = true;
                    }
                }
            }

            // Reached when no limit applies, the balance covers the item, or an action allowed the
            // item.
            return true;
        }

        #endregion Methods-Public
    }
}
