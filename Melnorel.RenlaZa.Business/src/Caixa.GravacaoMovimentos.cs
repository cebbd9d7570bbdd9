/*
 * Records cash-drawer movements and customer credits or advances. It updates the drawer session's
 * accounting cash, queues every entity to persist as ComandoBD inclusion commands, and runs that
 * list through DAO.ExecutarComandosTransacionados as one transaction. SalvarMovimentoCaixa stamps
 * fiscal-printer data and counters, may move the movement to another PDV's session obtained from
 * VerificarAberturaCaixaParaTransferenciaMovimento, and adjusts the balance; it prints and checks
 * the withdrawal warning only after the commit. SalvarHaverAdiantamento follows the same
 * collect-then-commit pattern. The remaining methods build NHibernate criteria on the shared
 * Sistema.Sessao, and the list queries clear that session first and use projections to return
 * lightweight category objects.
 */
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Melnorel.RenlaZa.ECF;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using System;
using System.Collections.Generic;
using System.Linq;
using TiposStatusCaixa = Melnorel.RenlaZa.Data.Enum.TiposStatusCaixa;

namespace Melnorel.RenlaZa.Business
{
    public partial class Caixa
    {
        /// <summary>
        /// Esse método salva o movimento do Caixa
        /// e ajusta o saldo do Caixa.
        /// </summary>
        /// <param name="movCaixa">Movimento do Caixa</param>
        public static void SalvarMovimentoCaixa(MovimentoCaixa movCaixa, bool tratarTransferenciaPDV, Data.DepositoCofre deposito)
        {
            // Only the four movement kinds handled below are accepted; any other MovimentoCaixa
            // subtype returns silently, without saving, printing or touching the balance.
            if (!(movCaixa is Suprimento) && !(movCaixa is Sangria) && !(movCaixa is Despesa) && !(movCaixa is Receita))
                return;

            // The fiscal printer identity and its movement date are stamped on every saved
            // movement. The CPU timestamp is kept if the caller already set one, and is filled
            // only while it is still DateTime.MinValue.
            movCaixa.ECF = ControleECF.DadosECF;
            movCaixa.DataMovimentoECF = ComunicacaoECF.ObterDataMovimento();
            if (movCaixa.DataHoraCPU == DateTime.MinValue)
                movCaixa.DataHoraCPU = DateTime.Now;

            #region Atualiza Contadores
            // The non-fiscal operation counter is filled only when it is not already positive. A
            // counter from the last opened document is reused only if that document is non-fiscal
            // and its counter is positive; otherwise the printer is queried, and if the query
            // fails the value stays as it was.
            if (movCaixa.NumeroCONF <= 0)
            {
                if (Sistema.UltimoRegistroDocumentoECFAberto != null && Sistema.UltimoRegistroDocumentoECFAberto.ContadorOperacaoNaoFiscal > 0 &&
                    Sistema.UltimoRegistroDocumentoECFAberto.Tipo == Melnorel.RenlaZa.Data.Enum.TiposDocumentoECF.NaoFiscal)
                {
                    movCaixa.NumeroCONF = Sistema.UltimoRegistroDocumentoECFAberto.ContadorOperacaoNaoFiscal;
                }
                else
                {
                    int contador = 0;
                    if (ComunicacaoECF.ObterContadorOperacaoNaoFiscal(ref contador, false))
                        movCaixa.NumeroCONF = contador;
                }
            }
            // Same rule for the operation order counter, except that the guard is an exact zero,
            // so a negative value already on the movement is kept rather than replaced.
            if (movCaixa.NumeroCOO == 0)
            {
                if (Sistema.UltimoRegistroDocumentoECFAberto != null && Sistema.UltimoRegistroDocumentoECFAberto.ContadorOrdemOperacao > 0 &&
                    Sistema.UltimoRegistroDocumentoECFAberto.Tipo == Melnorel.RenlaZa.Data.Enum.TiposDocumentoECF.NaoFiscal)
                {
                    movCaixa.NumeroCOO = Sistema.UltimoRegistroDocumentoECFAberto.ContadorOrdemOperacao;
                }
                else
                {
                    int contador = 0;
                    if (ComunicacaoECF.ObterContadorOrdemOperacao(ref contador, false))
                        movCaixa.NumeroCOO = contador;
                }
            }
            #endregion

            // Every entity to persist is queued here in order, and nothing is written until the
            // single transactional execution below, so a failure leaves no partial movement,
            // balance or child rows behind.
            List<ComandoBD> oComandosBD = new List<ComandoBD>();

            #region Tratar Transferência do Movimento para Outro PDV
            bool caixaTransferidoParaOutroPDV = false;
            // Transfer applies only when the caller asks for it and the movement has a saved
            // employee (Id above zero) whose transfer PDV is set, positive and different from the
            // current session's PDV.
            if (tratarTransferenciaPDV)
            {
                short numPDVTransferencia = 0;
                if (movCaixa.Funcionario != null && movCaixa.Funcionario.Id > 0)
                    numPDVTransferencia = (movCaixa.Funcionario.NumeroPDVTransferencia.HasValue ? movCaixa.Funcionario.NumeroPDVTransferencia.Value : (short)0);

                if (numPDVTransferencia > 0 && numPDVTransferencia != movCaixa.Caixa.NumeroPDV)
                {
                    // With salvarCaixaAberto false, a session newly created for the target PDV is
                    // not saved here. It is persisted by the inclusion command queued below, in
                    // the same transaction as the movement.
                    Data.Caixa caixaPDVTransferencia = VerificarAberturaCaixaParaTransferenciaMovimento(movCaixa.Caixa.DataMovimento, movCaixa.Caixa.Turno, numPDVTransferencia, movCaixa.Funcionario, false);
                    // A target session that is found but no longer open only triggers a warning.
                    // The movement then stays on its original session and is still saved there.
                    if (caixaPDVTransferencia.Status != TiposStatusCaixa.Aberto)
                    {
                        CacheDados.ComunicacaoUsuario.ApresentarMensagemOK(string.Format("O caixa já foi fechado para o PDV {0}, portanto não foi possível transferir a operação para ele.", numPDVTransferencia), TiposMensagem.Alerta);
                    }
                    else
                    {
                        // The original PDV number is recorded before the session is swapped, so
                        // the movement keeps where it was entered.
                        movCaixa.NumeroPDVOrigem = movCaixa.Caixa.NumeroPDV;
                        movCaixa.Caixa = caixaPDVTransferencia;
                        caixaTransferidoParaOutroPDV = true;

                        oComandosBD.Add(new ComandoBD { Objeto = movCaixa.Caixa, TipoComando = TipoComandoBD.Incluir });
                    }
                }
            }
            // When the movement stays on its own session, a session created only to receive
            // transfers loses that flag, since it now holds a movement entered directly.
            if (!caixaTransferidoParaOutroPDV && movCaixa.Caixa.ApenasTransferencia)
                movCaixa.Caixa.ApenasTransferencia = false;
            #endregion

            // Cash additions raise the accounting cash by the full value; withdrawals and expenses
            // lower it by the full value.
            if (movCaixa is Suprimento)
                movCaixa.Caixa = AtualizarDinheiroContabilCaixa(movCaixa.Caixa, movCaixa.Valor, TiposAtualizacaoDinheiroContabilCaixa.Somar);
            else if (movCaixa is Sangria || movCaixa is Despesa)
                movCaixa.Caixa = AtualizarDinheiroContabilCaixa(movCaixa.Caixa, movCaixa.Valor, TiposAtualizacaoDinheiroContabilCaixa.Subtrair);
            else if (movCaixa is Receita)
            {
                // A receipt changes the drawer only by the net cash that
                // PDV.ObterValorRecebidoDinheiroLiquido derives from its payments and change
                // items. A net of exactly zero skips the update and leaves the session unchanged.
                double valorRecebidoDinheiroLiquido = PDV.ObterValorRecebidoDinheiroLiquido(((Receita)movCaixa).Pagamentos, ((Receita)movCaixa).ItensTroco);
                if (valorRecebidoDinheiroLiquido != 0d)
                    movCaixa.Caixa = AtualizarDinheiroContabilCaixa(movCaixa.Caixa, valorRecebidoDinheiroLiquido, TiposAtualizacaoDinheiroContabilCaixa.Somar);
            }

            if (movCaixa is Despesa || movCaixa is Receita)
            {
                // The cost centre comes from a network profile value. Zero or a negative value
                // leaves whatever cost centre the expense or receipt already carried.
                int idCentroCusto = Perfil.RecuperarConteudoPerfilRede(7);
                if (idCentroCusto > 0)
                {
                    if (movCaixa is Despesa)
                        ((Despesa)movCaixa).IdCentroCusto = idCentroCusto;
                    else
                        ((Receita)movCaixa).IdCentroCusto = idCentroCusto;
                }
            }

            // The session is queued before the movement, so the updated balance, or the target
            // session after a transfer, is included ahead of the movement that references it.
            oComandosBD.Add(new ComandoBD { TipoComando = TipoComandoBD.Incluir, Objeto = movCaixa.Caixa });
            oComandosBD.Add(new ComandoBD { TipoComando = TipoComandoBD.Incluir, Objeto = movCaixa });

            if (movCaixa is Receita)
            {
                // A pending bank-correspondent transaction of the receipt type is linked to this
                // receipt and saved in the same transaction; any other pending type is left alone.
                if (PDV.ConjuntoTransacoesCliSiTef != null && PDV.ConjuntoTransacoesCliSiTef.Pendencia != null &&
                    PDV.ConjuntoTransacoesCliSiTef.Pendencia.TipoOperacaoCorrespondenteBancario == TipoOperacaoCorrespondenteBancario.Receita)
                {
                    PDV.ConjuntoTransacoesCliSiTef.Pendencia.Receita = (Receita)movCaixa;
                    oComandosBD.Add(new ComandoBD { Objeto = PDV.ConjuntoTransacoesCliSiTef.Pendencia, TipoComando = TipoComandoBD.Incluir });
                }

                // Payments are queued as they are. Change items follow, each one queued before its
                // issued cheques, which are pointed back at it.
                foreach (Data.Pagamento formaPagto in ((Receita)movCaixa).Pagamentos)
                {
                    oComandosBD.Add(new ComandoBD { TipoComando = TipoComandoBD.Incluir, Objeto = formaPagto });
                }
                foreach (ItemTrocoOperacao itemTroco in ((Receita)movCaixa).ItensTroco)
                {
                    oComandosBD.Add(new ComandoBD { TipoComando = TipoComandoBD.Incluir, Objeto = itemTroco });

                    foreach (ChequeEmitido chqEm in itemTroco.ChequesEmitidos)
                    {
                        // Cheque numbers are rewritten as integers padded to six digits. For
                        // example, 42 becomes 000042, and a number with more digits keeps all of
                        // them.
                        chqEm.NumeroCheque = Util.ToInt32(chqEm.NumeroCheque).ToString("000000");
                        chqEm.ItemTrocoOperacao = itemTroco;
                        oComandosBD.Add(new ComandoBD { TipoComando = TipoComandoBD.Incluir, Objeto = chqEm });
                    }
                }
                // Each phone top-up is queued, and the receipt's note is replaced. With one top-up
                // the note is built from the operator and product names; with several it states
                // how many phones were topped up.
                if (!Util.IsNullOrEmpty(((Receita)movCaixa).RecargasCelular))
                {
                    foreach (Data.RecargaCelular recCel in ((Receita)movCaixa).RecargasCelular)
                    {
                        oComandosBD.Add(new ComandoBD { TipoComando = TipoComandoBD.Incluir, Objeto = recCel });
                    }
                    if (((Receita)movCaixa).RecargasCelular.Count == 1)
                    {
                        // A missing or blank name becomes empty. For example, a product named Y
                        // with no operator gives " - Y", and the joined text is cut to 30
                        // characters.
                        Data.RecargaCelular recargaCel = ((Receita)movCaixa).RecargasCelular[0];
                        ((MovimentoCaixa)((Receita)movCaixa)).Observacao = (Util.SubstringEx(string.Format("{0} - {1}",
                            (recargaCel.Operadora != null && !Util.IsNullOrTrimEmpty(recargaCel.Operadora.Nome) ? recargaCel.Operadora.Nome : string.Empty),
                            (recargaCel.Produto != null && !Util.IsNullOrTrimEmpty(recargaCel.Produto.Nome) ? recargaCel.Produto.Nome : string.Empty)), 30));
                    }
                    else
                    {
                        ((MovimentoCaixa)((Receita)movCaixa)).Observacao = string.Format("Recarga de {0} telefones", ((Receita)movCaixa).RecargasCelular.Count);
                    }
                }

                // Bill payments carried by the receipt are queued as they are; a null or empty
                // list adds nothing.
                if (!Util.IsNullOrEmpty(((Receita)movCaixa).PagamentosConta))
                {
                    foreach (PagamentoConta pagamentoConta in ((Receita)movCaixa).PagamentosConta)
                    {
                        oComandosBD.Add(new ComandoBD { TipoComando = TipoComandoBD.Incluir, Objeto = pagamentoConta });
                    }
                }
            }

            // A safe deposit is linked and saved only for withdrawals. For any other movement
            // type, a deposit passed in is ignored.
            if (movCaixa is Sangria && deposito != null)
            {
                deposito.Sangria = (Sangria)movCaixa;
                oComandosBD.Add(new ComandoBD { TipoComando = TipoComandoBD.Incluir, Objeto = deposito });
            }

            // Runs all queued inclusions as one transaction, in the order they were added.
            DAO.ExecutarComandosTransacionados(oComandosBD);

            // Printing and the withdrawal warning run only after a successful commit, and are
            // skipped entirely when running as the POS Wi-Fi application.
            if (!CacheDados.ExecutandoAplicativoPOSWiFi)
            {
                #region Chamadas de Impressões
                if (movCaixa is Suprimento)
                {
                    // Each report prints only when its profile flag equals exactly "s". The
                    // detailed withdrawal receipt is generated unconditionally and also receives
                    // the deposit, which may be null.
                    if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.impsaida007) == "s")
                        imprimirRelatorioGerencialSuprimento(movCaixa as Suprimento);
                }
                else if (movCaixa is Sangria)
                {
                    gerarComprovanteDetalhadoSangria(movCaixa as Sangria, deposito);
                }
                else if (movCaixa is Despesa)
                {
                    if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.impsaida034) == "s")
                        imprimirRelatorioGerencialDespesa(movCaixa as Despesa);
                }
                else if (movCaixa is Receita)
                {
                    if (LeituraPerfis.LerValorPerfilGenerico(PerfisLogicos.impsaida037) == "s")
                        imprimirRelatorioGerencialReceita(movCaixa as Receita);
                }
                #endregion

                // The warning check gets the session as it stands after the balance update, which
                // is the target PDV's session when the movement was transferred.
                VerificarAvisoSangria(movCaixa.Caixa);
            }
        }

        /// <summary>
        /// Persists a credit or advance together with its cheques, change items and issued cheques
        /// in one transaction. The drawer session is included only when its accounting cash was
        /// changed.
        /// </summary>
        public static void SalvarHaverAdiantamento(HaverAdiantamento haverAdiantamento)
        {
            bool atualizarDinheiroFisicoCaixa = false;
            if (haverAdiantamento.Tipo == Melnorel.RenlaZa.Data.Enum.TiposHaverAdiantamento.Adiantamento)
            {
                // An advance lowers accounting cash by its value minus every non-card change item,
                // rounded to cents at each step. For example, a 100.00 advance with 30.00 cash
                // change and 20.00 card change subtracts 70.00.
                double valorSomar = haverAdiantamento.Valor;
                foreach (ItemTrocoOperacao itemTroco in haverAdiantamento.ItensTroco)
                {
                    if (itemTroco.FormaTroco != Melnorel.RenlaZa.Data.Enum.FormasTroco.Cartao)
                        valorSomar = Math.Round(valorSomar - itemTroco.Valor, 2);
                }
                haverAdiantamento.Caixa = AtualizarDinheiroContabilCaixa(haverAdiantamento.Caixa, valorSomar, TiposAtualizacaoDinheiroContabilCaixa.Subtrair);
                atualizarDinheiroFisicoCaixa = true;
            }
            else //TiposHaverAdiantamento.Haver
            {
                // A credit raises accounting cash only when its document type is cash. Other
                // credit kinds are saved without changing the session.
                if (haverAdiantamento.TipoDocumento == Melnorel.RenlaZa.Data.Enum.TiposDocumentoHaver.Dinheiro)
                {
                    haverAdiantamento.Caixa = AtualizarDinheiroContabilCaixa(haverAdiantamento.Caixa, haverAdiantamento.Valor, TiposAtualizacaoDinheiroContabilCaixa.Somar);
                    atualizarDinheiroFisicoCaixa = true;
                }
            }

            // Unlike movements, the CPU timestamp here is always overwritten with the current
            // time.
            haverAdiantamento.DataHoraCPU = DateTime.Now;

            List<ComandoBD> oComandosBD = new List<ComandoBD>();
            if (atualizarDinheiroFisicoCaixa)
                oComandosBD.Add(new ComandoBD { TipoComando = TipoComandoBD.Incluir, Objeto = haverAdiantamento.Caixa });
            oComandosBD.Add(new ComandoBD { TipoComando = TipoComandoBD.Incluir, Objeto = haverAdiantamento });
            // Cheques may be null and are then skipped, whereas ItensTroco is iterated without a
            // null check.
            if(haverAdiantamento.Cheques != null)
            {
                foreach (Data.Cheque cheque in haverAdiantamento.Cheques)
                {
                    cheque.HaverAdiantamento = haverAdiantamento;
                    oComandosBD.Add(new ComandoBD { TipoComando = TipoComandoBD.Incluir, Objeto = cheque });
                }
            }
            foreach (ItemTrocoOperacao itemTroco in haverAdiantamento.ItensTroco)
            {
                oComandosBD.Add(new ComandoBD { TipoComando = TipoComandoBD.Incluir, Objeto = itemTroco });

                foreach (ChequeEmitido chqEm in itemTroco.ChequesEmitidos)
                {
                    // Same six-digit zero padding and back-link as for receipt change cheques.
                    chqEm.NumeroCheque = Util.ToInt32(chqEm.NumeroCheque).ToString("000000");
                    chqEm.ItemTrocoOperacao = itemTroco;
                    oComandosBD.Add(new ComandoBD { TipoComando = TipoComandoBD.Incluir, Objeto = chqEm });
                }
            }

            DAO.ExecutarComandosTransacionados(oComandosBD);
        }

        /// <summary>
        /// Looks up the session by date (time part dropped), shift and PDV number. If none exists,
        /// it builds an open session flagged as transfer-only, with the given employee as
        /// responsible from now, and saves it only when salvarCaixaAberto is true. A found session
        /// is returned whatever its status, so callers must check Status themselves.
        /// </summary>
        public static Data.Caixa VerificarAberturaCaixaParaTransferenciaMovimento(DateTime dataMovimento, short turno, short numeroPDV, Data.Funcionario responsavelCaixa, bool salvarCaixaAberto)
        {
            ICriteria criteriaCaixaPdvTransferencia = Sistema.Sessao.CreateCriteria<Data.Caixa>()
                                                                    .Add(Restrictions.Eq("DataMovimento", dataMovimento.Date))
                                                                    .Add(Restrictions.Eq("Turno", turno))
                                                                    .Add(Restrictions.Eq("PDV.Id", (int)numeroPDV));
            Data.Caixa caixaPDVTransferencia = DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<Data.Caixa>(Sistema.Sessao, criteriaCaixaPdvTransferencia, (int)TiposExpansaoPesquisa.ColecoesEObjetosEntidadePrincipalComLazyLoadingAtivado);

            if (caixaPDVTransferencia == null)
            {
                caixaPDVTransferencia = new Data.Caixa
                    {
                        PDV = new Data.PDV { Id = numeroPDV },
                        DataMovimento = dataMovimento.Date,
                        Turno = turno,
                        Status = Data.Enum.TiposStatusCaixa.Aberto,
                        DataHoraAberturaCPU = DateTime.Now,
                        ApenasTransferencia = true
                    };
                // The responsible entry points back at the new session, so saving the session also
                // carries the employee who opened it.
                caixaPDVTransferencia.ResponsaveisCaixa.Add(new CaixaResponsavel { Caixa = caixaPDVTransferencia, Funcionario = responsavelCaixa, DataHoraEntradaCPU = DateTime.Now });
                if (salvarCaixaAberto)
                    DAO.Salvar(caixaPDVTransferencia);
            }

            return caixaPDVTransferencia;
        }
        #region Criteria
        /// <summary>
        /// Returns null for any type other than Suprimento, Sangria or Despesa, so callers must
        /// check for it. The DAO session is cleared before the new criteria is built on it.
        /// </summary>
        private static ICriteria obterCriteriaPesquisaDadosPrincipaisMovimentosCaixa(Type tipoEspecifico)
        {
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            ICriteria criteria;
            TiposMovimentoCaixa tipoMovCaixa;

            if (tipoEspecifico == typeof(Suprimento))
            {
                criteria = Sistema.Sessao.CreateCriteria<Suprimento>();
                tipoMovCaixa = TiposMovimentoCaixa.Suprimento;
            }
            else if (tipoEspecifico == typeof(Sangria))
            {
                criteria = Sistema.Sessao.CreateCriteria<Sangria>();
                tipoMovCaixa = TiposMovimentoCaixa.Sangria;
            }
            else if (tipoEspecifico == typeof(Despesa))
            {
                criteria = Sistema.Sessao.CreateCriteria<Despesa>();
                tipoMovCaixa = TiposMovimentoCaixa.Despesa;
            }
            else
                return null; //PreCondição

            #region Criteria
            // Projects only the movement's own columns plus employee, current account and modality
            // type. These come through left joins, so movements lacking those links still appear
            // with empty values.
            List<NHibernate.Criterion.IProjection> listaProj = new List<NHibernate.Criterion.IProjection>();
            listaProj.Add(Data.Extensions.SetAlias("this.Id"));
            listaProj.Add(Data.Extensions.SetAlias("this.DataHoraCPU"));
            listaProj.Add(Data.Extensions.SetAlias("this.Valor"));
            listaProj.Add(Data.Extensions.SetAlias("this.Caixa.Id"));
            listaProj.Add(Data.Extensions.SetAlias("this.Observacao"));
            listaProj.Add(Data.Extensions.SetAlias("Funcionario.Id"));
            listaProj.Add(Data.Extensions.SetAlias("Funcionario.Codigo"));
            listaProj.Add(Data.Extensions.SetAlias("Funcionario.Nome"));
            listaProj.Add(Data.Extensions.SetAlias("ContaCorrente.Id"));
            listaProj.Add(Data.Extensions.SetAlias("ContaCorrente.Descricao"));
            // Here a second argument gives the nested path through ModalidadeCaixa, because the
            // joined alias is not a direct property of the movement.
            listaProj.Add(Data.Extensions.SetAlias("TipoModalidadeCaixa.Id", "ModalidadeCaixa.TipoModalidadeCaixa.Id"));
            listaProj.Add(Data.Extensions.SetAlias("TipoModalidadeCaixa.Descricao", "ModalidadeCaixa.TipoModalidadeCaixa.Descricao"));

            criteria.CreateAlias("this.Funcionario", "Funcionario", JoinType.LeftOuterJoin);
            criteria.CreateAlias("this.ContaCorrente", "ContaCorrente", JoinType.LeftOuterJoin);
            criteria.CreateAlias("this.ModalidadeCaixa", "ModalidadeCaixa", JoinType.LeftOuterJoin);
            criteria.CreateAlias("this.ModalidadeCaixa.TipoModalidadeCaixa", "TipoModalidadeCaixa", JoinType.LeftOuterJoin);

            // Withdrawals add their withdrawal type and expenses add their level-3 expense type.
            // Cash additions get only the common columns.
            if (tipoMovCaixa == TiposMovimentoCaixa.Sangria)
            {
                listaProj.Add(Data.Extensions.SetAlias("TipoRetirada.Id"));
                listaProj.Add(Data.Extensions.SetAlias("TipoRetirada.Descricao"));

                criteria.CreateAlias("this.TipoRetirada", "TipoRetirada", JoinType.LeftOuterJoin);
            }
            else if (tipoMovCaixa == TiposMovimentoCaixa.Despesa)
            {
                listaProj.Add(Data.Extensions.SetAlias("DespesaNivel3.Id"));
                listaProj.Add(Data.Extensions.SetAlias("DespesaNivel3.Descricao"));

                criteria.CreateAlias("this.DespesaNivel3", "DespesaNivel3", JoinType.LeftOuterJoin);
            }

            criteria.SetProjection(listaProj.ToArray());
            #endregion

            // Results are built as objects of the requested type, filled from the projected
            // aliases.
            return criteria.SetResultTransformer(new FullAliasToBeanResultTransformer(tipoEspecifico));
        }
        #endregion

        /// <summary>
        /// Clears the session, then projects id, description, cash-posting flag and the parent
        /// DespesaNivel2 through a left join, so level-3 types without a parent are kept.
        /// </summary>
        public static List<DespesaNivel3> RecuperarListaTiposDespesaNivel3(string campoOrdenacao, bool apenasTiposDespesaPermitemLancamentoCaixa)
        {
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);

            #region Criteria
            List<NHibernate.Criterion.IProjection> listaProj = new List<NHibernate.Criterion.IProjection>();
            listaProj.Add(Data.Extensions.SetAlias("this.Id"));
            listaProj.Add(Data.Extensions.SetAlias("this.Descricao"));
            listaProj.Add(Data.Extensions.SetAlias("this.PermitirLancamentoNoCaixa"));
            listaProj.Add(Data.Extensions.SetAlias("DespesaNivel2.Id"));
            listaProj.Add(Data.Extensions.SetAlias("DespesaNivel2.Descricao"));

            ICriteria criteria = Sistema.Sessao.CreateCriteria<DespesaNivel3>()
                                .CreateAlias("this.DespesaNivel2", "DespesaNivel2", JoinType.LeftOuterJoin)
                                .SetProjection(listaProj.ToArray())
                                .SetResultTransformer(new FullAliasToBeanResultTransformer(typeof(DespesaNivel3)));
            #endregion

            // Ordering is always ascending and is skipped when the field name is null or blank.
            if (!Util.IsNullOrTrimEmpty(campoOrdenacao))
                criteria.AddOrder(new Order(campoOrdenacao, true));

            // Without the flag, all level-3 expense types are returned whatever their posting
            // permission.
            if (apenasTiposDespesaPermitemLancamentoCaixa)
                criteria.Add(NHibernate.Criterion.Restrictions.Eq("this.PermitirLancamentoNoCaixa", true));

            return criteria.List<DespesaNivel3>().ToList();
        }

        /// <summary>
        /// Unlike the list queries, this does not clear the session, and it returns the full entity
        /// through the unproxy helper instead of a projection.
        /// </summary>
        public static DespesaNivel3 RecuperarTipoDespesasNivel3PorId(int id)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<DespesaNivel3>()
                .Add(Restrictions.IdEq(id));

            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<DespesaNivel3>(Sistema.Sessao, criteria, (int)TiposExpansaoPesquisa.ColecoesEObjetosEntidadePrincipalComLazyLoadingAtivado);
        }

        /// <summary>
        /// Returns full TipoReceita entities after clearing the session. They are always filtered
        /// by subtype, compared as its short numeric value.
        /// </summary>
        public static List<TipoReceita> RecuperarListaTiposReceita(string campoOrdenacao, bool apenasTiposReceitaPermitemLancamentoCaixa, SubtipoReceita subtipoReceita)
        {
            DAO.LimparSessaoAcessoBancoDados(Sistema.Sessao);
            ICriteria criteria = Sistema.Sessao.CreateCriteria<TipoReceita>();

            // Ascending ordering is applied when the field is not null or empty. This check uses
            // IsNullOrEmpty rather than the trim variant used for expense types.
            if (!Util.IsNullOrEmpty(campoOrdenacao))
                criteria.AddOrder(new Order(campoOrdenacao, true));

            if (apenasTiposReceitaPermitemLancamentoCaixa)
                criteria.Add(Restrictions.Eq("PermitirLancamentoNoCaixa", true));

            criteria.Add(Restrictions.Eq("SubtipoNumerico", (short)subtipoReceita));

            return criteria.List<TipoReceita>().ToList();
        }

        /// <summary>
        /// Same single-entity lookup as for expense types: no session clearing, and the full entity
        /// is returned through the unproxy helper.
        /// </summary>
        public static TipoReceita RecuperarTipoReceitaPorId(int id)
        {
            ICriteria criteria = Sistema.Sessao.CreateCriteria<TipoReceita>()
                .Add(Restrictions.IdEq(id));

            return DAO.RecuperarObjetoUnicoComCriteriaEUnproxyTree<TipoReceita>(Sistema.Sessao, criteria, (int)TiposExpansaoPesquisa.ColecoesEObjetosEntidadePrincipalComLazyLoadingAtivado);
        }
    }
}
