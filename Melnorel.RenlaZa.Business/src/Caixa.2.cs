/*
 * Business rules for till shifts: loading a terminal's latest shift header, turning selected safe
 * deposits into printed cash withdrawals, closing a shift, and adding a responsible person.
 * Closing prints and saves one withdrawal per payment type. It then gathers database commands into
 * one list: the shift's new status, linked transfer-only shifts, nozzle maintenance, tank
 * handling, physical measurements and removal of saved values. That list runs in a single
 * transacted call. Everything uses the shared session from Sistema, and Atualizar opens its own
 * transaction on it.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.SAT;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melnorel.RenlaZa.Business
{
    public partial class Caixa
    {
        /// <summary>
        /// Returns a partial shift holding only id, movement date, turn, status and a PDV stub with
        /// the given id, or null when the terminal has no shift.
        /// </summary>
        internal static Data.Caixa RecuperarDadosBasicosUltimoCaixaPDV(int idPDV)
        {
            // Projects four columns instead of loading the entity; sorting by date and then turn,
            // both descending, and taking one row picks the latest, so turn 2 today wins over turn
            // 3 yesterday.
            object[] dadosCaixa = Sistema.Sessao.QueryOver<Data.Caixa>()
                                                .SelectList(x => x.Select(p => p.Id)
                                                                  .Select(p => p.DataMovimento)
                                                                  .Select(p => p.Turno)
                                                                  .Select(p => p.StatusNumerico))
                                                 .Where(c => c.PDV.Id == idPDV)
                                                 .OrderBy(c => c.DataMovimento).Desc
                                                 .OrderBy(c => c.Turno).Desc
                                                 .Take(1)
                                                 .SingleOrDefault<object[]>();
            // An empty result, or an id that reads as 0, is treated as no shift at all.
            if (Util.IsNullOrEmpty(dadosCaixa) || (dadosCaixa[0] as int?).GetValueOrDefault() == 0)
                return null;

            Data.Caixa retorno = new Data.Caixa();
            // Each column is cast with as and then defaulted, so a value of another type becomes 0
            // or DateTime.MinValue instead of throwing; indexes 0 to 3 must follow the SelectList
            // order.
            retorno.Id = (dadosCaixa[0] as int?).GetValueOrDefault();
            retorno.DataMovimento = (dadosCaixa[1] as DateTime?).GetValueOrDefault();
            retorno.Turno = (dadosCaixa[2] as short?).GetValueOrDefault();
            retorno.StatusNumerico = (dadosCaixa[3] as short?).GetValueOrDefault();
            retorno.PDV = new Data.PDV() { Id = idPDV };
            return retorno;
        }

        /// <summary>
        /// Salva depósitos cofre Brinks (SCD)
        /// </summary>
        public static void GerarSangriasDepositosBrinks()
        {
            Data.Funcionario operador;
            Data.Usuario usuario;
            // Returns the selected deposits and fills operator and user through out parameters;
            // permission checks for deleting deposits are not required on this path.
            var depositosCofre = obterDepositosSelecionadosBrinks(out operador, out usuario, TiposPermissaoExclusaoDepositosCofre.NaoExigirValidacaoPermissao, false);
            if (depositosCofre == null || depositosCofre.Count == 0)
                return;
            // The account is the one whose id is set in the profile, when that id is positive and
            // the lookup finds it; otherwise it is the first cash-type account.
            int idContaTipoCaixa = Util.ToInt32(Data.LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.CONTA_CORRENTE_TIPO_CAIXA));
            Data.ContaCorrente contaCorrente = null;
            if (idContaTipoCaixa > 0)
                contaCorrente = ContaCorrente.RecuperarPorId(idContaTipoCaixa);
            if (contaCorrente == null)
                contaCorrente = ContaCorrente.RecuperarPrimeiraContaTipoCaixa();
            // The same withdrawal type, id 1, is loaded once and used for every deposit.
            Data.TipoRetirada tipoRetirada = RecuperarTipoRetiradaPorId(1);
            foreach (Data.DepositoCofre deposito in depositosCofre)
            {
                Data.Sangria sangria = new Data.Sangria();
                // Each withdrawal is attached to Sistema.UltimoCaixa, not to a shift passed in.
                sangria.Caixa = Sistema.UltimoCaixa;
                sangria.ContaCorrente = contaCorrente;
                sangria.DataMovimentoECF = ComunicacaoECF.ObterDataMovimento();
                sangria.DataHoraCPU = DateTime.Now;
                sangria.Funcionario = operador;
                sangria.TipoRetirada = tipoRetirada;
                // The note joins the receipt number and the deposit time formatted day first, e.g.
                // 05/03/2024 14:30:00.
                sangria.Observacao = "Depósito cofre Brinks - Recibo " + deposito.NumeroRecibo.ToString() +
                    " - Data/Hora: " + deposito.DataHoraDeposito.ToString("dd/MM/yyyy HH:mm:ss");
                sangria.Valor = deposito.Valor;
                sangria.TipoSangria = TipoSangria.Valor;
                ComunicacaoECF.ImprimirSangria(sangria.Valor);
                // The deposit is handed to SalvarMovimentoCaixa with its withdrawal; each one is
                // printed first and then saved on its own.
                SalvarMovimentoCaixa(sangria, false, deposito);
            }
        }

        /// <summary>
        /// Finds a withdrawal type whose description matches, ignoring case; an empty input or a
        /// comma-separated list of two or more values returns null, so "a" can match but "a,b"
        /// never does.
        /// </summary>
        private static Data.TipoRetirada obterTipoRetiradaDeposito(string tipoDeposito)
        {
            if (Util.IsNullOrEmpty(tipoDeposito))
                return null;
            string[] tiposRetirada = tipoDeposito.Split(',');
            if (tiposRetirada.Count() > 1)
            {
                return null;
            }
            else if (tiposRetirada.Count() == 1)
                return Sistema.Sessao.Query<Data.TipoRetirada>().FirstOrDefault(t => t.Descricao.ToLower() == tiposRetirada[0].ToLower());
            return null;
        }

        /// <summary>
        /// Closes the shift; the withdrawals are saved one by one, and the remaining changes run
        /// together at the end.
        /// </summary>
        private static void fechar(Data.Caixa caixa, List<Data.MedicaoFisica> medicoesFisicasRealizadas)
        {
            int numeroAbastecimentosPendentes = 0;
            double totalValoresAbastecimentosPendentes = 0;
            // Writes the pending refuelling report and fills both counters by reference.
            Abastecimento.GerarArquivoTextoRelatorioAbastecimentosPendentesFechamentoCaixa(caixa, ref numeroAbastecimentosPendentes, ref totalValoresAbastecimentosPendentes);
            string observacoes = string.Empty;
            // With 3 pending refuellings the shift observation becomes "3 abast. pendentes"; with
            // none it stays empty.
            if (numeroAbastecimentosPendentes > 0)
                observacoes = string.Format("{0} abast. pendentes", numeroAbastecimentosPendentes);
            try
            {
                List<ComandoBD> comandos = new List<ComandoBD>();
                Data.TipoRetirada tipoRetirada = RecuperarTipoRetiradaPorId(1);

                foreach (Data.ModalidadeCaixa mcaixa in caixa.ModalidadesCaixa)
                {
                    // Voucher payment types and zero or negative totals produce no withdrawal.
                    if (mcaixa.TipoModalidadeCaixa.NaturezaFinanceira == NaturezasFinanceiras.VALE ||
                        mcaixa.Valor <= 0)
                        continue;

                    Data.Sangria sangria = new Data.Sangria();
                    sangria.Caixa = caixa;
                    // The account is looked up again for each payment type; if none is found, the
                    // exception stops the close before any status change.
                    sangria.ContaCorrente = ContaCorrente.RecuperarContaConfiguradaTipoTroco(retornarPrimeiraContaTipoCaixa: true);
                    if (sangria.ContaCorrente == null)
                        sangria.ContaCorrente = ContaCorrente.RecuperarPrimeiraContaTipoCaixa();
                    if (sangria.ContaCorrente == null)
                        throw new Exception("Não foi configurada no PFWin uma conta corrente referente a Sangria!");
                    sangria.DataMovimentoECF = ComunicacaoECF.ObterDataMovimento();
                    sangria.DataHoraCPU = DateTime.Now;
                    sangria.Funcionario = caixa.ResponsavelAtual;
                    sangria.TipoRetirada = tipoRetirada;
                    // The note is the payment type description cut to 40 characters.
                    sangria.Observacao = Util.SubstringEx(mcaixa.TipoModalidadeCaixa.Descricao, 40);
                    sangria.Valor = mcaixa.Valor;
                    sangria.ModalidadeCaixa = mcaixa;
                    ComunicacaoECF.ImprimirSangria(sangria.Valor);
                    // Saved right away, outside the command list, so these withdrawals are not
                    // undone when the later transacted call fails.
                    SalvarMovimentoCaixa(sangria, false);
                }
                // These changes stay in memory until the update command below runs.
                caixa.Status = TiposStatusCaixa.Terminado;
                caixa.DataHoraFechamentoCPU = DateTime.Now;
                caixa.DataHoraFechamentoECF = ComunicacaoECF.ObterDataHora();
                caixa.Observacao = observacoes;

                // EXECUTANDO TRANSAÇÕES "A PEDIDO" JUNTO DO FECHAMENTO, SE O CAIXA TIVER "APENAS TRANSFERÊNCIA" = TRUE, TAMBÉM FECHAR OS OUTROS CAIXAS
                comandos.Add(new ComandoBD() { TipoComando = TipoComandoBD.Alteracao, Objeto = caixa });
                // Selects in-progress transfer-only shifts with the same date and turn on other
                // terminals; the date part alone is compared.
                var criteriaCaixasTransferencia = Sistema.Sessao.CreateCriteria<Data.Caixa>()
                    .Add(Restrictions.Eq("ApenasTransferencia", true))
                    .Add(Restrictions.Eq("DataMovimento", caixa.DataMovimento.Date))
                    .Add(Restrictions.Eq("Turno", caixa.Turno))
                    .Add(Restrictions.Not(Restrictions.Eq("PDV.Id", (int)caixa.NumeroPDV)))
                    .Add(Restrictions.Eq("StatusNumerico", (short)TiposStatusCaixa.EmAndamento));
                var caixasTransferencia = DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.Caixa>(Sistema.Sessao, criteriaCaixasTransferencia, 3);
                foreach (Data.Caixa caixaTransferencia in caixasTransferencia)
                {
                    caixaTransferencia.Status = TiposStatusCaixa.Terminado;
                    // Linked shifts take the same close times as the shift being closed.
                    caixaTransferencia.DataHoraFechamentoCPU = caixa.DataHoraFechamentoCPU;
                    caixaTransferencia.DataHoraFechamentoECF = caixa.DataHoraFechamentoECF;
                    comandos.Add(new ComandoBD() { TipoComando = TipoComandoBD.Alteracao, Objeto = caixaTransferencia });
                }

                // Nozzle maintenance suggestions and tank handling are added only when this
                // terminal is the one responsible for meter closing; the tank method can append to
                // the list by reference.
                if (PDV.VerificarPDVResponsavelFechamentoEncerrantes())
                {
                    List<Data.ManutencaoBico> manBicoAutoBaixaCalibracao = Bico.RecuperarSugestoesManutencaoBico(Sistema.Sessao);
                    foreach (Data.ManutencaoBico manutencao in manBicoAutoBaixaCalibracao)
                        comandos.Add(new ComandoBD() { Objeto = manutencao, TipoComando = TipoComandoBD.Inclusao });

                    EstoqueTanqueCombustivel.ExecutarTratamentosMovimentoBicosFechamentoCaixa(caixa.DataMovimento, caixa.Turno, ref comandos);
                }
                if (medicoesFisicasRealizadas != null)
                {
                    var comandosMedicoes = prepararComandosSalvamentoMedicoesFisicasFechamentoCaixa(medicoesFisicasRealizadas, caixa);
                    comandos.AddRange(comandosMedicoes);
                }
                
                // Removal of saved values is added last, after every other command.
                ItemFechamentoCaixaFuncionario.PrepararExclusaoValoresSalvos(ref comandos);
                // Every gathered command is run in one transaction.
                DAO.ExecutarComandosTransacionados(comandos);
            }
            catch (Exception e)
            {
                string msgErro = Util.GetExceptionDetails(e);
                System.Console.WriteLine(msgErro);
                Util.GerarLog(TiposLog.Limitado, "ERRO no fechamento de caixa: " + msgErro);
                // Logs the details and rethrows, so the caller still sees the failure.
                throw e;
            }
        }

        private static List<ComandoBD> prepararComandosSalvamentoMedicoesFisicasFechamentoCaixa(List<Data.MedicaoFisica> medicoes, Data.Caixa caixaFechando)
        {
            List<ComandoBD> comandos = new List<ComandoBD>();
            foreach (Data.MedicaoFisica medicao in medicoes)
            {
                // Each measurement loses its date and turn and is linked to the closing shift
                // instead.
                medicao.DataMovimento = DateTime.MinValue;
                medicao.IdTurno = 0;
                medicao.Caixa = caixaFechando;
                comandos.Add(new ComandoBD() { Objeto = medicao, TipoComando = TipoComandoBD.Alteracao });
            }
            return comandos;
        }
        /// <summary>
        /// Adds a responsible person with entry time now and saves the shift in its own
        /// transaction; on failure it rolls back, logs and rethrows, otherwise it returns the same
        /// instance.
        /// </summary>
        public static Data.Caixa Atualizar(Data.Caixa caixa, Data.Funcionario novoResponsavel)
        {
            ISession sessao = Sistema.Sessao;
            // The session is cleared through DAO before the transaction starts.
            DAO.LimparSessaoAcessoBancoDados(sessao);
            ITransaction transaction = sessao.BeginTransaction();
            try
            {
                caixa.ResponsaveisCaixa.Add(new Data.CaixaResponsavel()
                {
                    Caixa = caixa,
                    Funcionario = novoResponsavel,
                    DataHoraEntradaCPU = DateTime.Now
                });
                sessao.Update(caixa);
                sessao.Flush();
                transaction.Commit();
            }
            catch (Exception e)
            {
                var msgErro = Util.GetExceptionDetails(e);
                System.Console.WriteLine(msgErro);
                Util.GerarLog(TiposLog.Limitado, msgErro);
                transaction.Rollback();
                throw e;
            }
            return caixa;
        }

        public static bool SolicitarFechamento(Data.Caixa caixa, bool fechamentoParcial, TiposSaidaRelatorioCaixa tipoSaidaRelatorioFechamentoParcialCaixa)
        {
            // Passes null as the last argument of the fuller overload.
            return SolicitarFechamento(caixa, fechamentoParcial, tipoSaidaRelatorioFechamentoParcialCaixa, null);
        }
    }
}
