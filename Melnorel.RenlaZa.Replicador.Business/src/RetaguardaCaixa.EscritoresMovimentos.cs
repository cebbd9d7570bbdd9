/*
 * Writers of the till's movements and stock/measurement records in the back office (PFWin), called by
 * RetaguardaCaixa.Processar for the tasks of the till's queue. The back-office columns are those its
 * readers of the same tables read (CaixaRetaguarda.*: PRECO_COMB, MEDICAO_FISICA, LOCAL_ESTOQUE_PRODUTO,
 * TRANSFERENCIA_ESTOQUE, ESTOQUE_INICIO_DIA, PRIMEIRO_DOC_ECF_DIA, PEDIDO_LEITURA_TANQUES); the payments
 * of a settlement and of a receipt go through processarItensTroco and processarPagamentos, as the sale's.
 * MOVIMENTO_CAIXA and AFERICAO have no back-office table named in the code: their rows go to the table of
 * the same name with the till's own columns, keyed as the other till records are (company, PDV, movement
 * date, shift and the till's id in CFWIN_ID).
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class RetaguardaCaixa
    {
        /// <summary>
        /// Each method turns one till record into back-office SQL through
        /// Replicador.ComunicacaoRetaguarda. Most methods first look for the target row, either by
        /// the back-office id the record keeps (PFWinId), by a natural key, or by the till's id in
        /// CFWIN_ID. They add key columns only when inserting, and they let SQLUtil.ObterComandoSQL
        /// build an INSERT, UPDATE or UPDATE_SE_EXISTIR from a list of CampoInstrucaoSQL. Every key
        /// is scoped by Replicador.RegistroConexaoAtual.IdEmpresa. Receipts and settlements put
        /// their own command together with those appended by processarItensTroco and
        /// processarPagamentos into one transaction, and only afterwards publish the id maps
        /// through registrarAssociacoesIdsReplicados. Measurements, stock transfers and
        /// tank-reading requests then store the back-office id on the till's object with
        /// DAO.Salvar.
        /// </summary>
        private void processarMovimentoCaixa(MovimentoCaixa movimento, TiposOperacaoReplicacao tipo, string chavePrimaria)
        {
            string tabela = "MOVIMENTO_CAIXA";

            // A deleted movement arrives without its object: its row is found by the till's id and terminal.
            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                // In this branch only chavePrimaria is read, converted with Util.ToInt32, and the
                // terminal comes from Sistema.NumeroTerminal, so the movement object is not
                // touched here.
                Replicador.ComunicacaoRetaguarda.ExecutarComando(string.Format("DELETE FROM {0} WHERE EMPRESA_ID = {1} AND PDV_ID = {2} AND CFWIN_ID = {3}",
                    tabela, Replicador.RegistroConexaoAtual.IdEmpresa, Sistema.NumeroTerminal, Util.ToInt32(chavePrimaria)));
                return;
            }

            // Null for supplies, withdrawals and expenses, so every later receipt-only step tests
            // this variable rather than the type again.
            Receita receita = movimento as Receita;
            // A receipt still taking its payments goes when the task of its conclusion comes.
            if (receita != null && receita.EmAndamento) return;

            // The same filter serves twice: for the existence lookup here and as the WHERE of the
            // UPDATE below, so both always address the same row.
            string filtro = string.Format("WHERE EMPRESA_ID = {0} AND PDV_ID = {1} AND CFWIN_ID = {2}", Replicador.RegistroConexaoAtual.IdEmpresa, movimento.Caixa.NumeroPDV, movimento.Id);
            DataSet ds = Replicador.ComunicacaoRetaguarda.ObterDados(string.Format("SELECT FIRST 1 MOVIMENTO_CAIXA_ID FROM {0} {1}", tabela, filtro));
            // The row counts as existing only when there is a first table, it has a row, and its
            // first column is a positive id. A NULL id becomes 0 through GetValueOrDefault and is
            // treated as absent.
            bool registroExiste = !Util.IsEmpty(ds) && !Util.IsEmpty(ds.Tables[0]) && ds.Tables[0].Rows[0].Field<int?>(0).GetValueOrDefault() > 0;

            var campos = new List<CampoInstrucaoSQL>();
            // Key columns are written only on insert, so an update never rewrites
            // MOVIMENTO_CAIXA_ID, CFWIN_ID, PDV_ID or the company.
            if (!registroExiste)
            {
                campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
                // A new back-office id is requested only when inserting, and it is taken before
                // the command runs.
                campos.Add(new CampoInstrucaoSQL("MOVIMENTO_CAIXA_ID", Replicador.ComunicacaoRetaguarda.ObterProximoIdTabela(tabela)));
                campos.Add(new CampoInstrucaoSQL("CFWIN_ID", movimento.Id));
                campos.Add(new CampoInstrucaoSQL("PDV_ID", movimento.Caixa.NumeroPDV));
            }
            campos.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO", movimento.Caixa.DataMovimento, true));
            campos.Add(new CampoInstrucaoSQL("TURNO_ID", movimento.Caixa.Turno));
            // The till's discriminator (MovimentoCaixaMap and its subclasses).
            campos.Add(new CampoInstrucaoSQL("TIPO_MOVIMENTO_CAIXA", movimento is Suprimento ? 1 : movimento is Sangria ? 2 : movimento is Despesa ? 3 : receita != null ? 4 : 0));
            // DateTime.MinValue stands for "no fiscal-printer date", and then the column is left
            // out of the command, so an update keeps whatever value the row already has.
            if (movimento.DataMovimentoECF != DateTime.MinValue)
                campos.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO_ECF", movimento.DataMovimentoECF, true));
            campos.Add(new CampoInstrucaoSQL("DAT_HORA_CPU", movimento.DataHoraCPU, true, true));
            campos.Add(new CampoInstrucaoSQL("NUM_COO", movimento.NumeroCOO));
            campos.Add(new CampoInstrucaoSQL("NUM_CONF", movimento.NumeroCONF));
            campos.Add(new CampoInstrucaoSQL("VALOR", movimento.Valor));
            if (!Util.IsNullOrTrimEmpty(movimento.Observacao))
                campos.Add(new CampoInstrucaoSQL("OBSERVACAO", Util.SubstringEx(movimento.Observacao, 100), true));
            campos.Add(new CampoInstrucaoSQL("PDV_ID_ORIGEM", movimento.NumeroPDVOrigem));
            // A missing employee or one with a non-positive id is treated as none and its column
            // is omitted; the same rule applies to the current account, the withdrawal type, the
            // expense and the receipt type below.
            if (movimento.Funcionario != null && movimento.Funcionario.Id > 0)
                campos.Add(new CampoInstrucaoSQL("FUNCIONARIO_ID", movimento.Funcionario.Id));
            if (movimento.ContaCorrente != null && movimento.ContaCorrente.Id > 0)
                campos.Add(new CampoInstrucaoSQL("CONTA_CORRENTE_ID", movimento.ContaCorrente.Id));

            Sangria sangria = movimento as Sangria;
            if (sangria != null)
            {
                if (sangria.TipoRetirada != null && sangria.TipoRetirada.Id > 0)
                    campos.Add(new CampoInstrucaoSQL("TIPO_RETIRADA_ID", sangria.TipoRetirada.Id));
                // Written for every withdrawal, unlike TIPO_RETIRADA_ID, which depends on a
                // positive withdrawal-type id.
                campos.Add(new CampoInstrucaoSQL("TIPO_SANGRIA", sangria.TipoSangriaNumerico));
            }
            Despesa despesa = movimento as Despesa;
            if (despesa != null && despesa.DespesaNivel3 != null && despesa.DespesaNivel3.Id > 0)
                campos.Add(new CampoInstrucaoSQL("DESPESA_NIVEL3_ID", despesa.DespesaNivel3.Id));
            if (receita != null && receita.TipoReceita != null && receita.TipoReceita.Id > 0)
                campos.Add(new CampoInstrucaoSQL("TIPO_RECEITA_ID", receita.TipoReceita.Id));

            var comandosSQL = new List<string>();
            // An INSERT is built with no filter; an UPDATE is built with the lookup filter from
            // above.
            comandosSQL.Add(registroExiste ? SQLUtil.ObterComandoSQL(tabela, campos, TiposComandoSQL.UPDATE, filtro) : SQLUtil.ObterComandoSQL(tabela, campos, TiposComandoSQL.INSERT, null));

            // A receipt's change and payments are written once, with its row.
            Dictionary<int, int> dicIdsCHEmitidosReplicados = null, dicIdsNPReplicados = null, dicIdsCHReplicados = null, dicIdsCFReplicados = null;
            // Change items and payments go only with the first insert of the receipt. When a
            // receipt is sent again, its row is only updated and the four maps stay null, which
            // registrarAssociacoesIdsReplicados skips.
            if (receita != null && !registroExiste)
            {
                // The positional nulls and false flags put the receipt in its own parameter slot.
                // comandosSQL is passed by ref and receives the commands appended for the change
                // items.
                processarItensTroco(false, false, null, receita, null, null, null, ref comandosSQL, out dicIdsCHEmitidosReplicados);
                processarPagamentos(false, false, 0, null, null, receita, null, null, ref comandosSQL, out dicIdsNPReplicados, out dicIdsCHReplicados, out dicIdsCFReplicados);
            }

            // The movement's own command and any payment commands run in one transaction. If it
            // throws, the call below is never reached, so no id association is published for work
            // that did not commit.
            Replicador.ComunicacaoRetaguarda.ExecutarComandosTransacionados(comandosSQL);
            registrarAssociacoesIdsReplicados(dicIdsCHReplicados, dicIdsNPReplicados, dicIdsCFReplicados, dicIdsCHEmitidosReplicados);
        }

        /// <summary>
        /// Follows the same lookup-then-insert-or-update path as processarMovimentoCaixa, keyed on
        /// company, PDV and the till's id in CFWIN_ID. It runs as a single command, with no
        /// deletion branch and no dependent rows.
        /// </summary>
        private void processarAfericao(Afericao afericao, TiposOperacaoReplicacao tipo)
        {
            string tabela = "AFERICAO";
            string filtro = string.Format("WHERE EMPRESA_ID = {0} AND PDV_ID = {1} AND CFWIN_ID = {2}", Replicador.RegistroConexaoAtual.IdEmpresa, afericao.Caixa.NumeroPDV, afericao.Id);
            DataSet ds = Replicador.ComunicacaoRetaguarda.ObterDados(string.Format("SELECT FIRST 1 AFERICAO_ID FROM {0} {1}", tabela, filtro));
            bool registroExiste = !Util.IsEmpty(ds) && !Util.IsEmpty(ds.Tables[0]) && ds.Tables[0].Rows[0].Field<int?>(0).GetValueOrDefault() > 0;

            var campos = new List<CampoInstrucaoSQL>();
            if (!registroExiste)
            {
                campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
                campos.Add(new CampoInstrucaoSQL("AFERICAO_ID", Replicador.ComunicacaoRetaguarda.ObterProximoIdTabela(tabela)));
                campos.Add(new CampoInstrucaoSQL("CFWIN_ID", afericao.Id));
                campos.Add(new CampoInstrucaoSQL("PDV_ID", afericao.Caixa.NumeroPDV));
            }
            campos.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO", afericao.Caixa.DataMovimento, true));
            campos.Add(new CampoInstrucaoSQL("TURNO_ID", afericao.Caixa.Turno));
            // DAT_CPU is always written; DAT_ECF is written only when the fiscal date is set, that
            // is, not DateTime.MinValue.
            campos.Add(new CampoInstrucaoSQL("DAT_CPU", afericao.DataHoraCPU, true, true));
            if (afericao.DataECF != DateTime.MinValue)
                campos.Add(new CampoInstrucaoSQL("DAT_ECF", afericao.DataECF, true, true));
            // The COO column takes the number of the managerial report belonging to the
            // calibration.
            campos.Add(new CampoInstrucaoSQL("NUM_COO", afericao.NumeroCOORelatorioGerencial));
            if (!Util.IsNullOrTrimEmpty(afericao.Observacao))
                campos.Add(new CampoInstrucaoSQL("OBSERVACAO", Util.SubstringEx(afericao.Observacao, 96), true));
            campos.Add(new CampoInstrucaoSQL("VAL_TOTAL", afericao.ValorTotal));
            // QTDE_COMBUST is filled from the calibration's ValorTotalQuantidade.
            campos.Add(new CampoInstrucaoSQL("QTDE_COMBUST", afericao.ValorTotalQuantidade));
            if (afericao.Usuario != null && afericao.Usuario.Id > 0)
                campos.Add(new CampoInstrucaoSQL("USUARIO_ID", afericao.Usuario.Id));

            Replicador.ComunicacaoRetaguarda.ExecutarComando(registroExiste ? SQLUtil.ObterComandoSQL(tabela, campos, TiposComandoSQL.UPDATE, filtro) : SQLUtil.ObterComandoSQL(tabela, campos, TiposComandoSQL.INSERT, null));
        }

        /// <summary>
        /// The settlement's receipt is written in the back office by the till itself (Business.Quitacao); what goes
        /// here are its change items and its payments, which name that receipt (obterComandoReplicacaoCheque ...).
        /// </summary>
        private void processarQuitacao(Quitacao quitacao, TiposOperacaoReplicacao tipo)
        {
            // A settlement still taking its payments goes when the task of its conclusion comes.
            if (quitacao.EmAndamento) return;

            // Unlike a receipt, the settlement writes no row of its own here, so the transaction
            // contains only what the two helpers append.
            var comandosSQL = new List<string>();
            Dictionary<int, int> dicIdsCHEmitidosReplicados, dicIdsNPReplicados, dicIdsCHReplicados, dicIdsCFReplicados;
            // The settlement goes in the quitacao slot of both helpers, with the receipt slot left
            // null. Because the maps are out parameters, they are always assigned after these
            // calls.
            processarItensTroco(false, false, null, null, quitacao, null, null, ref comandosSQL, out dicIdsCHEmitidosReplicados);
            processarPagamentos(false, false, 0, null, null, null, quitacao, null, ref comandosSQL, out dicIdsNPReplicados, out dicIdsCHReplicados, out dicIdsCFReplicados);

            // When neither helper produced a command, for example a settlement with no change
            // items and no payments, nothing is executed and nothing is registered.
            if (comandosSQL.Count > 0)
            {
                Replicador.ComunicacaoRetaguarda.ExecutarComandosTransacionados(comandosSQL);
                registrarAssociacoesIdsReplicados(dicIdsCHReplicados, dicIdsNPReplicados, dicIdsCFReplicados, dicIdsCHEmitidosReplicados);
            }
        }

        /// <summary>
        /// The ids of the cheques, notes, freight letters and change cheques written, published after their
        /// transaction ran, as processarVenda does.
        /// </summary>
        private void registrarAssociacoesIdsReplicados(Dictionary<int, int> cheques, Dictionary<int, int> notasPrazo, Dictionary<int, int> cartasFrete, Dictionary<int, int> chequesEmitidos)
        {
            // Each map pairs the till's id with the id written in the back office. Each pair is
            // copied as is into the matching Replicador association, and a null map is simply
            // skipped.
            if (cheques != null)
                foreach (KeyValuePair<int, int> registro in cheques)
                    Replicador.AssociacaoIdsChequesReplicados.Add(registro.Key, registro.Value);
            if (notasPrazo != null)
                foreach (KeyValuePair<int, int> registro in notasPrazo)
                    Replicador.AssociacaoIdsNotasPrazoReplicadas.Add(registro.Key, registro.Value);
            if (cartasFrete != null)
                foreach (KeyValuePair<int, int> registro in cartasFrete)
                    Replicador.AssociacaoIdsCartasFreteReplicados.Add(registro.Key, registro.Value);
            if (chequesEmitidos != null)
                foreach (KeyValuePair<int, int> registro in chequesEmitidos)
                    Replicador.AssociacaoIdsChequesEmitidosReplicados.Add(registro.Key, registro.Value);
        }

        /// <summary>
        /// The measurement goes to the back-office row it came from (PFWinId) or to the one of its date, shift,
        /// fuel and tank; the till then keeps that row's id and marks it replicated.
        /// </summary>
        private void processarMedicaoFisica(MedicaoFisica medicao, TiposOperacaoReplicacao tipo)
        {
            string tabela = "MEDICAO_FISICA";
            // When PFWinId is known, the row is matched by its back-office id alone, for example
            // MEDICAO_FISICA_ID = 57. Otherwise it is matched by date (formatted yyyy-MM-dd inside
            // quotes), shift, fuel and tank.
            string filtro = medicao.PFWinId > 0 ?
                string.Format("WHERE EMPRESA_ID = {0} AND MEDICAO_FISICA_ID = {1}", Replicador.RegistroConexaoAtual.IdEmpresa, medicao.PFWinId) :
                string.Format("WHERE EMPRESA_ID = {0} AND DAT_MOVIMENTO = '{1:yyyy-MM-dd}' AND TURNO_ID = {2} AND COMBUSTIVEL_ID = {3} AND TANQUE_ID = {4}",
                    Replicador.RegistroConexaoAtual.IdEmpresa, medicao.DataMovimento, medicao.IdTurno, medicao.Combustivel.Id, medicao.Tanque.Id);
            DataSet ds = Replicador.ComunicacaoRetaguarda.ObterDados(string.Format("SELECT FIRST 1 MEDICAO_FISICA_ID FROM {0} {1}", tabela, filtro));
            // Unlike the movement lookup, the found id is kept: it is 0 when nothing was found and
            // becomes the id of the row to update.
            int idPFWin = !Util.IsEmpty(ds) && !Util.IsEmpty(ds.Tables[0]) ? ds.Tables[0].Rows[0].Field<int?>(0).GetValueOrDefault() : 0;
            bool registroExiste = idPFWin > 0;

            var campos = new List<CampoInstrucaoSQL>();
            if (!registroExiste)
            {
                // The new id is used both as the inserted key and as the value saved back on the
                // measurement below.
                idPFWin = Replicador.ComunicacaoRetaguarda.ObterProximoIdTabela(tabela);
                campos.Add(new CampoInstrucaoSQL("MEDICAO_FISICA_ID", idPFWin));
                campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
            }
            // Tank, fuel, date and shift are written on update too, so a row matched through
            // PFWinId takes the till's current values for them.
            campos.Add(new CampoInstrucaoSQL("TANQUE_ID", medicao.Tanque.Id));
            campos.Add(new CampoInstrucaoSQL("COMBUSTIVEL_ID", medicao.Combustivel.Id));
            campos.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO", medicao.DataMovimento, true));
            campos.Add(new CampoInstrucaoSQL("TURNO_ID", medicao.IdTurno));
            campos.Add(new CampoInstrucaoSQL("QTDE", medicao.Quantidade));
            campos.Add(new CampoInstrucaoSQL("DENSIDADE", medicao.Densidade));
            campos.Add(new CampoInstrucaoSQL("LEITURA_CM", medicao.LeituraCM));
            campos.Add(new CampoInstrucaoSQL("DAT_INCLUSAO", medicao.DataInclusao, true, true));

            // The UPDATE filters by the id actually found, not by the lookup filter. A natural-key
            // lookup that returned one of several rows (FIRST 1) therefore updates only that row.
            Replicador.ComunicacaoRetaguarda.ExecutarComando(registroExiste ?
                SQLUtil.ObterComandoSQL(tabela, campos, TiposComandoSQL.UPDATE, string.Format("WHERE EMPRESA_ID = {0} AND MEDICAO_FISICA_ID = {1}", Replicador.RegistroConexaoAtual.IdEmpresa, idPFWin)) :
                SQLUtil.ObterComandoSQL(tabela, campos, TiposComandoSQL.INSERT, null));

            // Saved after both an insert and an update, so later runs match by PFWinId instead of
            // the natural key.
            medicao.PFWinId = idPFWin;
            medicao.SituacaoReplicacaoParaPFWin = SituacoesReplicacaoParaPFWin.Concluida;
            DAO.Salvar(medicao);
        }

        /// <summary>
        /// The back-office row keeps the till's id (CFWIN_ID, PDV_ID), by which a deletion, which arrives without
        /// its object, finds it; the till keeps the row's id (PFWinId) and leaves the queue.
        /// </summary>
        private void processarTransferenciaEstoque(TransferenciaLocalEstoque transferencia, TiposOperacaoReplicacao tipo, string chavePrimaria)
        {
            string tabela = "TRANSFERENCIA_ESTOQUE";
            if (tipo == TiposOperacaoReplicacao.Exclusao)
            {
                Replicador.ComunicacaoRetaguarda.ExecutarComando(string.Format("DELETE FROM {0} WHERE EMPRESA_ID = {1} AND PDV_ID = {2} AND CFWIN_ID = {3}",
                    tabela, Replicador.RegistroConexaoAtual.IdEmpresa, Sistema.NumeroTerminal, Util.ToInt32(chavePrimaria)));
                return;
            }

            var campos = new List<CampoInstrucaoSQL>();
            // Existence is decided only from PFWinId, with no query to the back office: a transfer
            // with no stored id is always inserted.
            bool registroExiste = transferencia.PFWinId > 0;
            if (!registroExiste)
            {
                // PFWinId is assigned before the command is built, so the same id goes into
                // TRANSFERENCIA_ESTOQUE_ID and is saved on the transfer below.
                transferencia.PFWinId = Replicador.ComunicacaoRetaguarda.ObterProximoIdTabela(tabela);
                campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
                campos.Add(new CampoInstrucaoSQL("TRANSFERENCIA_ESTOQUE_ID", transferencia.PFWinId));
                campos.Add(new CampoInstrucaoSQL("CFWIN_ID", transferencia.Id));
                // PDV_ID comes from Sistema.NumeroTerminal, the same value the deletion branch
                // above filters by.
                campos.Add(new CampoInstrucaoSQL("PDV_ID", Sistema.NumeroTerminal));
            }
            campos.Add(new CampoInstrucaoSQL("LOCAL_ESTOQUE_ID", transferencia.LocalEstoque.Id));
            campos.Add(new CampoInstrucaoSQL("PRODUTO_ID", transferencia.Produto.Id));
            campos.Add(new CampoInstrucaoSQL("DATA", transferencia.DataMovimento, true));
            campos.Add(new CampoInstrucaoSQL("TURNO_ID", transferencia.Turno));
            campos.Add(new CampoInstrucaoSQL("QTDE", transferencia.Quantidade));
            campos.Add(new CampoInstrucaoSQL("OPERACAO", transferencia.TipoOperacaoNumerico));

            // An update finds the row by TRANSFERENCIA_ESTOQUE_ID, so the CFWIN_ID and PDV_ID
            // written on insert are never rewritten.
            Replicador.ComunicacaoRetaguarda.ExecutarComando(registroExiste ?
                SQLUtil.ObterComandoSQL(tabela, campos, TiposComandoSQL.UPDATE, string.Format("WHERE EMPRESA_ID = {0} AND TRANSFERENCIA_ESTOQUE_ID = {1}", Replicador.RegistroConexaoAtual.IdEmpresa, transferencia.PFWinId)) :
                SQLUtil.ObterComandoSQL(tabela, campos, TiposComandoSQL.INSERT, null));

            // Only a first insert saves the transfer, persisting the new PFWinId and clearing
            // ColocarNaFilaReplicacao. An update leaves the till's object unsaved.
            if (!registroExiste)
            {
                transferencia.ColocarNaFilaReplicacao = false;
                DAO.Salvar(transferencia);
            }
        }

        /// <summary>
        /// One stock place per product in the company (the back-office key EMPRESA_ID, PRODUTO_ID).
        /// </summary>
        private void processarLocalEstoqueProduto(EstoqueProdutoLocal estoque, TiposOperacaoReplicacao tipo)
        {
            // No lookup is made; the command is built with UPDATE_SE_EXISTIR and no filter, and
            // SQLUtil receives every column, keys included.
            var campos = new List<CampoInstrucaoSQL>();
            campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
            campos.Add(new CampoInstrucaoSQL("PRODUTO_ID", estoque.Produto.Id));
            // A missing stock place, or one with a non-positive id, is passed as a null value
            // rather than left out, so the column is still part of the command.
            campos.Add(new CampoInstrucaoSQL("LOCAL_ESTOQUE_ID", estoque.LocalEstoque != null && estoque.LocalEstoque.Id > 0 ? (object)estoque.LocalEstoque.Id : null, false, false, false, true));
            campos.Add(new CampoInstrucaoSQL("QTDE", estoque.Quantidade));
            campos.Add(new CampoInstrucaoSQL("QTDE_REPOSICAO", estoque.QuantidadeReposicao));
            campos.Add(new CampoInstrucaoSQL("ORDEM_EXPOSICAO", estoque.OrdemExposicao));

            Replicador.ComunicacaoRetaguarda.ExecutarComando(SQLUtil.ObterComandoSQL("LOCAL_ESTOQUE_PRODUTO", campos, TiposComandoSQL.UPDATE_SE_EXISTIR, null));
        }

        /// <summary>
        /// The price goes to the back-office row it came from (PFWinId) or to the one of its fuel, date and shift,
        /// which the reader of PRECO_COMB (CaixaRetaguarda.processarPrecoCombustivel) matches back.
        /// </summary>
        private void processarPrecoCombustivel(PrecoCombustivel preco, TiposOperacaoReplicacao tipo)
        {
            string tabela = "PRECO_COMB";
            // The same two ways of matching as for measurements: by PRECO_COMB_ID when PFWinId is
            // known, otherwise by fuel, date (yyyy-MM-dd) and shift.
            string filtro = preco.PFWinId > 0 ?
                string.Format("WHERE EMPRESA_ID = {0} AND PRECO_COMB_ID = {1}", Replicador.RegistroConexaoAtual.IdEmpresa, preco.PFWinId) :
                string.Format("WHERE EMPRESA_ID = {0} AND COMBUSTIVEL_ID = {1} AND DAT_MOVIMENTO = '{2:yyyy-MM-dd}' AND TURNO_ID = {3}",
                    Replicador.RegistroConexaoAtual.IdEmpresa, preco.Combustivel.Id, preco.DataMovimento, preco.Turno);
            DataSet ds = Replicador.ComunicacaoRetaguarda.ObterDados(string.Format("SELECT FIRST 1 PRECO_COMB_ID FROM {0} {1}", tabela, filtro));
            int idPFWin = !Util.IsEmpty(ds) && !Util.IsEmpty(ds.Tables[0]) ? ds.Tables[0].Rows[0].Field<int?>(0).GetValueOrDefault() : 0;
            bool registroExiste = idPFWin > 0;

            var campos = new List<CampoInstrucaoSQL>();
            // Fuel, date and shift are written only on insert, so an update changes only prices,
            // commission and ICMS.
            if (!registroExiste)
            {
                idPFWin = Replicador.ComunicacaoRetaguarda.ObterProximoIdTabela(tabela);
                campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
                campos.Add(new CampoInstrucaoSQL("PRECO_COMB_ID", idPFWin));
                campos.Add(new CampoInstrucaoSQL("COMBUSTIVEL_ID", preco.Combustivel.Id));
                campos.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO", preco.DataMovimento, true));
                campos.Add(new CampoInstrucaoSQL("TURNO_ID", preco.Turno));
            }
            campos.Add(new CampoInstrucaoSQL("PRC_CUSTO", preco.PrecoCusto));
            campos.Add(new CampoInstrucaoSQL("PRC_VEN_VISTA", preco.PrecoVendaVista));
            campos.Add(new CampoInstrucaoSQL("PRC_VEN_PRAZO", preco.PrecoVendaPrazo));
            campos.Add(new CampoInstrucaoSQL("PRC_VEN_PROMOCAO", preco.PrecoVendaPromocao));
            campos.Add(new CampoInstrucaoSQL("VAL_COMISSAO", preco.ValorComissao));
            campos.Add(new CampoInstrucaoSQL("PER_COMISSAO", preco.PercentualComissao));
            campos.Add(new CampoInstrucaoSQL("PER_ICMS", preco.PercentualICMS));

            // The UPDATE targets the id found by the lookup. Unlike measurements, the price's
            // PFWinId is not saved back here.
            Replicador.ComunicacaoRetaguarda.ExecutarComando(registroExiste ?
                SQLUtil.ObterComandoSQL(tabela, campos, TiposComandoSQL.UPDATE, string.Format("WHERE EMPRESA_ID = {0} AND PRECO_COMB_ID = {1}", Replicador.RegistroConexaoAtual.IdEmpresa, idPFWin)) :
                SQLUtil.ObterComandoSQL(tabela, campos, TiposComandoSQL.INSERT, null));
        }

        /// <summary>
        /// The start-of-day stock of a product: the back-office key EMPRESA_ID, PRODUTO_ID, COMBUSTIVEL_ID (0 in the
        /// part that does not apply), as the reader of ESTOQUE_INICIO_DIA takes it.
        /// </summary>
        private void processarEstoqueProdutoInicialDia(EstoqueProdutoInicioDia estoque, TiposOperacaoReplicacao tipo)
        {
            // A product row sends 0 as COMBUSTIVEL_ID, so the pair (product id, 0) identifies it
            // apart from fuel rows.
            Replicador.ComunicacaoRetaguarda.ExecutarComando(SQLUtil.ObterComandoSQL("ESTOQUE_INICIO_DIA",
                obterCamposEstoqueInicioDia(estoque.Produto.Id, 0, estoque.Quantidade, estoque.DataHoraPrimeiroDocumentoECFEstabelecimento), TiposComandoSQL.UPDATE_SE_EXISTIR, null));
        }

        /// <summary>
        /// The fuel counterpart sends 0 as PRODUTO_ID. For fuel 3 the row is PRODUTO_ID 0,
        /// COMBUSTIVEL_ID 3, the company and the quantity.
        /// </summary>
        private void processarEstoqueCombustivelInicialDia(EstoqueCombustivelInicioDia estoque, TiposOperacaoReplicacao tipo)
        {
            Replicador.ComunicacaoRetaguarda.ExecutarComando(SQLUtil.ObterComandoSQL("ESTOQUE_INICIO_DIA",
                obterCamposEstoqueInicioDia(0, estoque.Combustivel.Id, estoque.Quantidade, estoque.DataHoraPrimeiroDocumentoECFEstabelecimento), TiposComandoSQL.UPDATE_SE_EXISTIR, null));
        }

        /// <summary>
        /// Both start-of-day writers build their columns here, so product and fuel rows always
        /// carry the same column set in the same order.
        /// </summary>
        private List<CampoInstrucaoSQL> obterCamposEstoqueInicioDia(int idProduto, int idCombustivel, double quantidade, DateTime dataHoraPrimeiroDocumento)
        {
            var campos = new List<CampoInstrucaoSQL>();
            campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
            campos.Add(new CampoInstrucaoSQL("PRODUTO_ID", idProduto));
            campos.Add(new CampoInstrucaoSQL("COMBUSTIVEL_ID", idCombustivel));
            campos.Add(new CampoInstrucaoSQL("QUANTIDADE", quantidade));
            campos.Add(new CampoInstrucaoSQL("DH_PRIMEIRO_DOC_ECF", dataHoraPrimeiroDocumento, true, true));
            return campos;
        }

        /// <summary>
        /// The first fiscal document of the day, one row per company, from the text that
        /// EstoqueInicioDia.MontarStringControleDadosReferenciaEstoqueInicialDia stores: date and time, serial
        /// number, MF indicator, type, manufacturer and model, separated by '|'.
        /// </summary>
        private void processarPrimeiroDocumentoECFDia(InformacoesSistema informacao, TiposOperacaoReplicacao tipo)
        {
            // A null value becomes an empty string, which Split turns into a single element, so it
            // fails the length test below instead of throwing a NullReferenceException.
            string[] dados = (informacao.Valor ?? string.Empty).Split('|');
            DateTime dataHoraPrimeiroDocumento;
            // Six parts are required, which means at least five '|' separators; any parts after
            // the sixth are ignored. The date must match the pattern exactly, and a null provider
            // means the current culture is used.
            if (dados.Length < 6 || !DateTime.TryParseExact(dados[0], "dd/MM/yyyy HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out dataHoraPrimeiroDocumento))
                throw new Exception("Informação do primeiro documento do dia inválida: " + informacao.Valor);

            var campos = new List<CampoInstrucaoSQL>();
            // Only the company is given as a key, matching one row per company; the remaining
            // parts are written as text in their split order.
            campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
            campos.Add(new CampoInstrucaoSQL("DH_EMISSAO_PRIMEIRO_DOC_DIA", dataHoraPrimeiroDocumento, true, true));
            campos.Add(new CampoInstrucaoSQL("NUMERO_SERIE_ECF", dados[1], true));
            campos.Add(new CampoInstrucaoSQL("MF_ADICIONAL", dados[2], true));
            campos.Add(new CampoInstrucaoSQL("TIPO_ECF", dados[3], true));
            campos.Add(new CampoInstrucaoSQL("MARCA_ECF", dados[4], true));
            campos.Add(new CampoInstrucaoSQL("MODELO_ECF", dados[5], true));

            Replicador.ComunicacaoRetaguarda.ExecutarComando(SQLUtil.ObterComandoSQL("PRIMEIRO_DOC_ECF_DIA", campos, TiposComandoSQL.UPDATE_SE_EXISTIR, null));
        }

        /// <summary>
        /// A request that came from the back office (PFWinId) gets its new status there; one made on the till is
        /// written there and keeps the row's id.
        /// </summary>
        private void processarPedidoLeituraTanques(PedidoLeituraTanques pedido, TiposOperacaoReplicacao tipo)
        {
            string tabela = "PEDIDO_LEITURA_TANQUES";
            var campos = new List<CampoInstrucaoSQL>();
            // For a request that came from the back office, only STATUS is written, and the till's
            // object is not saved again.
            if (pedido.PFWinId > 0)
            {
                campos.Add(new CampoInstrucaoSQL("STATUS", pedido.SituacaoNumerica));
                Replicador.ComunicacaoRetaguarda.ExecutarComando(SQLUtil.ObterComandoSQL(tabela, campos, TiposComandoSQL.UPDATE,
                    string.Format("WHERE EMPRESA_ID = {0} AND PEDIDO_LEITURA_TANQUES_ID = {1}", Replicador.RegistroConexaoAtual.IdEmpresa, pedido.PFWinId)));
                return;
            }

            // A request made on the till always gets a new id here and is always inserted, with no
            // lookup.
            int idPFWin = Replicador.ComunicacaoRetaguarda.ObterProximoIdTabela(tabela);
            campos.Add(new CampoInstrucaoSQL("PEDIDO_LEITURA_TANQUES_ID", idPFWin));
            campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
            campos.Add(new CampoInstrucaoSQL("DATA_PEDIDO", pedido.DataHoraPedido, true, true));
            campos.Add(new CampoInstrucaoSQL("SOLICITANTE", pedido.SolicitanteNumerico));
            campos.Add(new CampoInstrucaoSQL("CODIGO_TANQUE", pedido.CodigoTanque));
            campos.Add(new CampoInstrucaoSQL("STATUS", pedido.SituacaoNumerica));
            Replicador.ComunicacaoRetaguarda.ExecutarComando(SQLUtil.ObterComandoSQL(tabela, campos, TiposComandoSQL.INSERT, null));

            // Saving the new PFWinId makes a later change of the same request take the status-only
            // branch above.
            pedido.PFWinId = idPFWin;
            DAO.Salvar(pedido);
        }
    }
}
