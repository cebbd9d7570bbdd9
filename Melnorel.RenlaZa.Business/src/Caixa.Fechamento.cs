using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Transform;

namespace Melnorel.RenlaZa.Business
{
    /// <summary>
    /// Possui as regras de negócio referentes aos caixas da concentradora.
    /// </summary>
    public partial class Caixa
	{
        #region MÉTODOS INTERNOS

        /// <summary>
        /// Recupera os dados básicos do último caixa do PDV especificado.
        /// </summary>
        /// <param name="idPDV"></param>
        /// <returns></returns>
        internal static Data.Caixa RecuperarDadosBasicosUltimoCaixaPDV(int idPDV)
        {
            // Projects only Id, DataMovimento, Turno and StatusNumerico, newest DataMovimento
            // first and then highest Turno, so the most recent shift of the terminal comes back as
            // a single object array rather than a loaded entity.
            object[] registro = Sistema.Sessao.QueryOver<Data.Caixa>()
                                     .SelectList(x => x
                                                      .Select(p => p.Id)
                                                      .Select(p => p.DataMovimento)
                                                      .Select(p => p.Turno)
                                                      .Select(p => p.StatusNumerico))
                                     .Where(c => c.PDV.Id == idPDV)
                                     .OrderBy(c => c.DataMovimento).Desc
                                     .OrderBy(c => c.Turno).Desc
                                     .Take(1)
                                     .SingleOrDefault<object[]>();

            // An empty result, or a row whose Id is null or zero, is treated as the terminal
            // having no register, and the caller gets null.
            if ((Util.IsNullOrEmpty(registro)) ||
                (registro[ 0 ] as int? ?? 0) == 0)
                return null;

            // The returned Caixa is a detached shell holding only the projected fields and a PDV
            // stub with the given id; any other property or collection on it is left at its
            // default.
            return
                new Data.Caixa
                {
                    Id = registro[ 0 ] as int? ?? 0,
                    DataMovimento = registro[ 1 ] as DateTime? ?? DateTime.MinValue,
                    Turno = registro[ 2 ] as short? ?? 0,
                    StatusNumerico = registro[ 3 ] as short? ?? 0,
                    PDV = new Data.PDV { Id = idPDV }
                };
        }

        #endregion

        /// <summary>
        /// Gera sangrias para todos os depósitos cofre Brinks selecionados.
        /// </summary>
        public static void GerarSangriasDepositosBrinks()
        {
            // Filled by obterDepositosSelecionadosBrinks through out parameters and used as the
            // Funcionario of every withdrawal generated below.
            Data.Funcionario responsavelAtualCaixa;
            Data.Usuario usuarioAtualCaixa;
            //No caso de geração de sangrias Brinks em uma exclusão de funcionário, é permitido exclusão de todos os depósitos
            List<Data.DepositoCofre> depositosBrinksSelecionados = obterDepositosSelecionadosBrinks(out responsavelAtualCaixa,
                                                                                               out usuarioAtualCaixa,
                                                                                               TiposPermissaoExclusaoDepositosCofre.Todos,
                                                                                               false);
            if ((depositosBrinksSelecionados == null) ||
                (depositosBrinksSelecionados.Count == 0))
                return;

            // The configured current account wins when it resolves to an existing account; a
            // missing or non-positive setting, or an id that is not found, falls back to the first
            // cash-type account.
            int idContaCorrenteDepositosBrinks = Util.ToInt32(LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.Idf_Conta_Corrente_Teve_Depositos_Brinks));
            Data.ContaCorrente contaCorrenteDepositosBrinks = null;

            if (idContaCorrenteDepositosBrinks > 0)
                contaCorrenteDepositosBrinks = ContaCorrente.RecuperarPorId(idContaCorrenteDepositosBrinks);

            if (contaCorrenteDepositosBrinks == null)
                contaCorrenteDepositosBrinks = ContaCorrente.RecuperarPrimeiraContaTipoCaixa();

            //Recupera o tipo de retirada de depósitos cofre sempre com Id = 1, como é inserido pelo fonte de atualização da versão
            //que inclui a nova tabela de cofre
            Data.TipoRetirada tipoRetiradaDepositoCofre = RecuperarTipoRetiradaPorId(1);

            // Each selected safe deposit becomes one cash withdrawal on the last register, printed
            // on the fiscal printer before it is saved, so a failure partway leaves the earlier
            // deposits already printed and saved.
            foreach (Data.DepositoCofre depositoCofre in depositosBrinksSelecionados)
            {
                Data.Sangria sangria = new Data.Sangria();
                sangria.Caixa = Sistema.UltimoCaixa;
                sangria.ContaCorrente = contaCorrenteDepositosBrinks;
                sangria.DataMovimentoECF = ComunicacaoECF.ObterDataMovimento();
                sangria.DataHoraCPU = DateTime.Now;
                sangria.Funcionario = responsavelAtualCaixa;
                sangria.TipoRetirada = tipoRetiradaDepositoCofre;
                // The receipt number and deposit time go into the note so the withdrawal can be
                // traced back to its deposit, e.g. "Depósito cofre Brinks - Recibo 123 -
                // Data/Hora: 05/03/2020 14:07:09".
                sangria.Observacao = "Depósito cofre Brinks - Recibo " + depositoCofre.NumeroRecibo + " - Data/Hora: " + depositoCofre.DataHoraDeposito.ToString("dd/MM/yyyy HH:mm:ss");
                sangria.Valor = depositoCofre.Valor;
                sangria.TipoSangria = TipoSangria.Moeda;
                ComunicacaoECF.ImprimirSangria(sangria.Valor);
                // The deposit is passed so the saved cash movement is linked to it.
                SalvarMovimentoCaixa(sangria, false, depositoCofre); //O próprio depósito como parâmetro para vinculá-lo ao movimento de caixa
            }
        }

        /// <summary>
        /// Tenta compor um TipoRetirada a partir de uma descrição passada por parâmetro. Geralmente é chamado por
        /// SAT e ECF para tentar converter uma "forma de retirada" encontrada em um depósito para um TipoRetirada válido
        /// de um caixa.
        /// </summary>
        /// <param name="tipoDeposito"></param>
        /// <returns></returns>
        private static Data.TipoRetirada obterTipoRetiradaDeposito(string tipoDeposito)
        {
            // Null or empty input gives null instead of a lookup.
            if (Util.IsNullOrEmpty(tipoDeposito))
                return null;

            // A comma-separated value means several withdrawal types; only a single type is
            // matched, and the match ignores case, e.g. "Dinheiro" matches "dinheiro" while
            // "Dinheiro,Cheque" gives null.
            string[] tiposRetirada = tipoDeposito.Split(',');

            if ((tiposRetirada.Count() <= 1) &&
                (tiposRetirada.Count() == 1)) //Só processará se encontrar 1 tipo de retirada único, caso contrário retornará null
                return
                    DAO.Query<Data.TipoRetirada>(Sistema.Sessao)
                       .FirstOrDefault(t => t.Descricao.ToLower() == tiposRetirada[ 0 ].ToLower());

            return null;
        }

        /// <summary>
        /// Processa o fechamento do caixa visando salvá-lo no banco de dados.
        /// </summary>
        /// <param name="caixa">Objeto que encapsula os dados de fechamento de caixa.</param>
        private static void fechar(Data.Caixa caixa, List<Data.MedicaoFisica> medicoesFisicasRealizadas)
        {
            // Filled by reference while the pending-fuelling report is exported; a count above
            // zero ends up in the register's closing note, such as "3 abast. pendentes".
            int qtdAbastecimentosPendentesFechamentoCaixa = 0;
            double volumeAbastecimentosPendentesFechamentoCaixa = 0;

            // Exporta para arquivo de texto os dados dos abastecimentos pendentes antes de fechar o caixa
            Abastecimento.GerarArquivoTextoRelatorioAbastecimentosPendentesFechamentoCaixa(
                caixa,
                ref qtdAbastecimentosPendentesFechamentoCaixa,
                ref volumeAbastecimentosPendentesFechamentoCaixa);

            string observacao = string.Empty;

            if (qtdAbastecimentosPendentesFechamentoCaixa > 0)
            {
                observacao = string.Format("{0} abast. pendentes", qtdAbastecimentosPendentesFechamentoCaixa);
            }

            try
            {
                List<ComandoBD> comandos = new List<ComandoBD>();

                //Recupera a retirada utilizada nas sangrias inseridas, pois são de sistema (sangrias de TROCO) para encerrar o caixa
                Data.TipoRetirada tipoRetiradaTrocoFechamentoCaixa = RecuperarTipoRetiradaPorId(1);

                // Every non-change modality with a positive balance is withdrawn in full before
                // the register is marked closed, so the register closes with those balances moved
                // out. Each withdrawal is printed and saved straight away, outside the command
                // batch executed at the end.
                foreach (Data.ModalidadeCaixa modalidade in caixa.ModalidadesCaixa)
                {
                    if ((modalidade.TipoModalidadeCaixa.NaturezaFinanceira != NaturezasFinanceiras.Troco) &&
                        (modalidade.Valor > 0))
                    {
                        Data.Sangria sangria = new Data.Sangria();
                        sangria.Caixa = caixa;
                        // Looks for the configured change account first, then the first cash-type
                        // account; with neither available the closing stops with an exception
                        // before anything further is withdrawn.
                        sangria.ContaCorrente = ContaCorrente.RecuperarContaConfiguradaTipoTroco(true);

                        if (sangria.ContaCorrente == null)
                            sangria.ContaCorrente = ContaCorrente.RecuperarPrimeiraContaTipoCaixa();

                        if (sangria.ContaCorrente == null)
                            throw new Exception("Não foi configurada no PFWin uma conta corrente referente a Sangria!");

                        sangria.DataMovimentoECF = ComunicacaoECF.ObterDataMovimento();
                        sangria.DataHoraCPU = DateTime.Now;
                        sangria.Funcionario = caixa.ResponsavelAtual;
                        sangria.TipoRetirada = tipoRetiradaTrocoFechamentoCaixa;
                        // Limits the modality description to 40 characters for the withdrawal
                        // note.
                        sangria.Observacao = Util.SubstringEx(modalidade.TipoModalidadeCaixa.Descricao, 40);
                        sangria.Valor = modalidade.Valor;
                        sangria.ModalidadeCaixa = modalidade;

                        ComunicacaoECF.ImprimirSangria(sangria.Valor);
                        SalvarMovimentoCaixa(sangria, false);
                    }
                }

                // The closing times are set here so the linked transfer registers below can copy
                // the same CPU and fiscal-printer timestamps.
                caixa.Status = TiposStatusCaixa.Fechado;
                caixa.DataHoraFechamentoCPU = DateTime.Now;
                caixa.DataHoraFechamentoECF = ComunicacaoECF.ObterDataHora();
                caixa.Observacao = observacao;
                // From this point the register update, the transfer registers, the maintenance
                // deletions, the tank measurements and the removal of saved values are gathered
                // into one list and run in a single transaction.
                comandos.Add(new ComandoBD { TipoComando = TipoComandoBD.InserirOuAtualizar, Objeto = caixa });

                //Recupera lista de caixas que estão abertos e são de transferência para os demais PDVs
                ICriteria query =
                    Sistema.Sessao.CreateCriteria<Data.Caixa>()
                           .Add(Restrictions.Eq("ApenasTransferencia", true))
                           .Add(Restrictions.Eq("DataMovimento", caixa.DataMovimento.Date))
                           .Add(Restrictions.Eq("Turno", caixa.Turno))
                           .Add(Restrictions.Not(Restrictions.Eq("PDV.Id", (int)caixa.NumeroPDV)))
                           .Add(Restrictions.Eq("StatusNumerico", (short)TiposStatusCaixa.Aberto));

                // Loads only transfer-only registers that are still open for the same business
                // date and shift on other terminals; they are closed together with this one.
                List<Data.Caixa> caixasOutrosPDVs =
                    DAO.RecuperarListaObjetosComCriteriaEUnproxyTree<Data.Caixa>(Sistema.Sessao, query, 3);

                //Percorre todos os outros caixas de transferência, para que seja feito o fechamento simultâneo de todos eles
                foreach (Data.Caixa outroCaixa in caixasOutrosPDVs)
                {
                    outroCaixa.Status = TiposStatusCaixa.Fechado;
                    outroCaixa.DataHoraFechamentoCPU = caixa.DataHoraFechamentoCPU;
                    outroCaixa.DataHoraFechamentoECF = caixa.DataHoraFechamentoECF;
                    comandos.Add(new ComandoBD { TipoComando = TipoComandoBD.InserirOuAtualizar, Objeto = outroCaixa });
                }

                //Exclui as sugestões de manutenção de bico recuperadas
                if (PDV.VerificarPDVResponsavelFechamentoEncerrantes())
                {
                    // Pump-maintenance suggestions are deleted, and nozzle stock handling runs,
                    // only on the terminal responsible for closing the meter totals.
                    foreach (Data.ManutencaoBico manutencaoBico in Bico.RecuperarSugestoesManutencaoBico(Sistema.Sessao))
                    {
                        comandos.Add(new ComandoBD { Objeto = manutencaoBico, TipoComando = TipoComandoBD.Excluir });
                    }

                    EstoqueTanqueCombustivel.ExecutarTratamentosMovimentoBicosFechamentoCaixa(
                        caixa.DataMovimento, caixa.Turno,
                        ref comandos
                        );
                }

                // Measurements are optional; with null no measurement commands are added.
                if (medicoesFisicasRealizadas != null)
                {
                    List<ComandoBD> comandosAdicionaisMedicoesFisicas = prepararComandosSalvamentoMedicoesFisicasFechamentoCaixa(medicoesFisicasRealizadas, caixa);

                    comandos.AddRange(comandosAdicionaisMedicoesFisicas);
                }

                ItemFechamentoCaixaFuncionario.PrepararExclusaoValoresSalvos(ref comandos);
                DAO.ExecutarComandosTransacionados(comandos);
            }
            catch (Exception ex)
            {
                string erro = Util.GetExceptionDetails(ex);
                Console.WriteLine(erro);
                Util.GerarLog(TiposLog.Erro, "ERRO no fechamento de caixa: " + erro);
                // Rethrowing with "throw ex" resets the stack trace to this point; the details are
                // logged above first.
                throw ex;
            }
        }

        /// <summary>
        /// Prepara comandos de inserção ou atualização conforme será necessário fazer via entidades para as medições físicas.
        /// </summary>
        /// <param name="medicoes">Lista com as medições físicas realizadas.</param>
        /// <param name="caixaFechando">Caixa que está sendo fechado.</param>
        /// <returns></returns>
        private static List<ComandoBD> prepararComandosSalvamentoMedicoesFisicasFechamentoCaixa(List<Data.MedicaoFisica> medicoes, Data.Caixa caixaFechando)
        {
            List<ComandoBD> comandos = new List<ComandoBD>();

            foreach (Data.MedicaoFisica medicaoFisica in medicoes)
            {
                // Independente do caso, as medições físicas apontarão para o caixa que está fechando
                medicaoFisica.DataMovimento = DateTime.MinValue;
                medicaoFisica.IdTurno = 0;
                medicaoFisica.Caixa = caixaFechando;
                comandos.Add(new ComandoBD { Objeto = medicaoFisica, TipoComando = TipoComandoBD.InserirOuAtualizar });
            }

            return comandos;
        }

        /// <summary>
        /// Efetiva fisicamente a mudança de responsável pelo caixa informado.
        /// </summary>
        /// <param name="caixa">Caixa a ter responsável trocado.</param>
        /// <param name="novoResponsavel">Novo responsável pelo caixa.</param>
        /// <returns>Objeto que encapsula o caixa que teve a troca do responsável efetuada.</returns>
        public static Data.Caixa Atualizar(Data.Caixa caixa, Data.Funcionario novoResponsavel)
        {
            ISession sessao = Sistema.Sessao;
            // The session is cleared before the transaction begins so the caller's register object
            // is the one updated here.
            DAO.LimparSessaoAcessoBancoDados(sessao);
            ITransaction transacao = sessao.BeginTransaction();

            try
            {
                //Inclui o novo funcionario atribuído ao caixa somente agora que foi efetivada a troca de responsável
                //e está sendo efetivado o salvamento dos dados
                caixa.ResponsaveisCaixa.Add(
                    new Data.CaixaResponsavel
                    {
                        Caixa = caixa,
                        Funcionario = novoResponsavel,
                        DataHoraEntradaCPU = DateTime.Now
                    });

                sessao.Update(caixa);
                // Flushing before commit writes the update together with the new operator entry;
                // on any error the transaction is rolled back and the exception goes back to the
                // caller.
                sessao.Flush();
                transacao.Commit();
            }
            catch (Exception ex)
            {
                string erro = Util.GetExceptionDetails(ex);
                Console.WriteLine(erro);
                Util.GerarLog(TiposLog.Erro, erro);
                transacao.Rollback();
                throw ex;
            }

            return caixa;
        }

        /// <summary>
        /// Processa a realização da solicitação de fechamento do caixa.
        /// </summary>
        /// <param name="caixa">Objeto que encapsula o caixa cujo fechamento está sendo solicitado.</param>
        /// <param name="tipoSaidaRelatorioFechamentoParcialCaixa">Determina como as informações dos
        /// fechamentos parciais do caixa serão apresentadas caso caixa esteja sendo fechado.</param>
        /// <returns>Booleano que indica se o fechamento foi solicitado com sucesso ou não.</returns>
        public static bool SolicitarFechamento(Data.Caixa caixa, bool fechamentoParcial, TiposSaidaRelatorioCaixa tipoSaidaRelatorioFechamentoParcialCaixa)
        {
            // Passes a null Funcionario to the overload that takes one.
            return SolicitarFechamento(caixa, fechamentoParcial, tipoSaidaRelatorioFechamentoParcialCaixa, (Data.Funcionario)null);
        }
    }
}
