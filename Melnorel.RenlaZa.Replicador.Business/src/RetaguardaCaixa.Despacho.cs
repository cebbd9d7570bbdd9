/*
 * Sends a batch of replication tasks from the register's local database to the back office and
 * builds two combo query strings scoped to the current company. The list overload of Processar
 * walks the tasks in order. It matches each task to an already-loaded object by table name and
 * primary key, then calls the object overload, which dispatches on the table name to a per-table
 * handler that writes to the back office. Afterwards each task is recorded as a new or updated
 * failure, or as a resolved one, and the last-replicated id in the ReplicacaoStatus is advanced.
 * All tasks share Replicador.Caixa.Sessao, which is cleared before each task, the QuantidadeErros
 * counter and the Replicador.ErroConexaoWebService flag.
 */
using Melnorel.RenlaZa.Business;
namespace Melnorel.RenlaZa.Replicador.Business
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Web.Services.Protocols;
    using Melnorel.RenlaZa.Data;
    using Melnorel.RenlaZa.Data.Enum;
    using NHibernate;
    using NHibernate.Criterion;

    public partial class RetaguardaCaixa
    {
        /// <summary>
        /// Selects combo groups left-joined to the company-specific group row, so a group with no
        /// company row still comes back with a null VL_COMBO_GRUPO. With ids, it filters on the
        /// distinct ids; with null or empty ids, it keeps groups whose combo is active both for the
        /// company and globally. The ids are concatenated without quotes, so they must be numeric
        /// text. For example, ids {"3","3","7"} append " WHERE A.ID_GRUPO_MIX IN (3, 7)".
        /// </summary>
        private string obterInstrucaoComboGrupo(string[] ids)
        {
            var cmd = @"
select A.ID_GRUPO_MIX
      ,A.ID_COMBO_MIX
      ,A.DESC_GRUPO_MIX
      ,b.VL_COMBO_GRUPO
      ,A.QTDE_ITENS
      ,A.GRUPO_VARIAVEL
  from TB_COMBO_GRUPO A
 left join tb_combo_grupo_empresa b on b.id_grupo_mix = a.id_grupo_mix and b.empresa_id = " + Replicador.RegistroConexaoAtual.IdEmpresa.ToString();

            // This line and the block below test the same condition in opposite ways, so exactly
            // one WHERE clause is ever appended.
            cmd += Util.IsNullOrEmpty(ids) ? string.Empty : " WHERE A.ID_GRUPO_MIX IN (" + string.Join(", ", ids.Distinct()) + ")";

            if (Util.IsNullOrEmpty(ids))
            {
                cmd += @" where A.ID_COMBO_MIX IN (SELECT c.ID_COMBO_MIX 
                                 FROM TB_COMBO_MIX_EMPRESA c
                                inner join tb_combo_mix d on d.id_combo_mix = c.id_combo_mix 
                               where c.fl_ativo = 1 and d.fl_ativar = 1 and c.empresa_id = " + Replicador.RegistroConexaoAtual.IdEmpresa.ToString() + ")";
            }
            // Every returned command ends with a space and two line breaks, so callers can append
            // further text after it.
            cmd += " " + "\r\n" + "\r\n";
            return cmd;
        }

        /// <summary>
        /// Same pattern as obterInstrucaoComboGrupo, but for combo items filtered by product id.
        /// There is no company join, so the stock and price columns come straight from
        /// TB_COMBO_GRUPO_ITEM; only the default filter is restricted to the company's active
        /// combos.
        /// </summary>
        private string obterInstrucaoComboGrupoItem(string[] ids)
        {
            var cmd = $@"
                    select A.ID_PRODUTO, A.ID_COMBO_MIX, A.ID_GRUPO_MIX,  A.DESC_PRODUTO, A.COD_BARRA, A.ID_PRODUTO_BELTARO, A.QTD_ESTOQUE, A.PRC_VEN_VISTA,
                           A.PRC_VEN_PRAZO
                    from TB_COMBO_GRUPO_ITEM A";

            cmd += Util.IsNullOrEmpty(ids) ? string.Empty : " WHERE A.ID_PRODUTO IN (" + string.Join(", ", ids.Distinct()) + ")";

            if (Util.IsNullOrEmpty(ids))
            {
                cmd += @" where A.ID_COMBO_MIX IN (SELECT b.ID_COMBO_MIX 
                                  FROM TB_COMBO_MIX_EMPRESA b
                               inner join tb_combo_mix c on c.id_combo_mix = b.id_combo_mix
                              where b.fl_ativo = 1 and c.fl_ativar = 1 and b.empresa_id = " + Replicador.RegistroConexaoAtual.IdEmpresa.ToString() + ")";
            }

            cmd += " " + "\r\n" + "\r\n";
            return cmd;
        }

        /// <summary>
        /// Processa as tarefas de replicação dos registros do caixa para a retaguarda.
        /// </summary>
        public void Processar(List<AgrupamentoReplicacoes> dadosCF, List<TarefaReplicacao> dadosReplicacao, ReplicacaoStatus replicacaoStatus)
        {
            // The counter is reset per batch, so after the call it holds only the errors of this
            // batch.
            this.QuantidadeErros = 0;

            for (var i = 0; i < dadosReplicacao.Count; i++)
            {
                // Evicts everything the previous task loaded or changed, so one task's entities
                // cannot leak into the next task's queries or flushes.
                Replicador.Caixa.Sessao.Clear();

                object objetoReplicacao = null;
                var repl = dadosReplicacao[i];
                var erro = false;
                var msgErro = string.Empty;
                // "I" maps to inclusion and "U" to alteration; any other value, including null, is
                // treated as exclusion.
                var tipo = repl.Operacao == "I" ? TiposOperacaoReplicacao.Inclusao : repl.Operacao == "U" ? TiposOperacaoReplicacao.Alteracao : TiposOperacaoReplicacao.Exclusao;

                try
                {
                    if (Sistema.GerarLogsAdicionais)
                    {
                        Util.GerarLog(TiposLog.Replicacao, $"Vai processar a tarefa com ID {repl.Id}, tabela {repl.Tabela}, chave {repl.ChavePrimaria}");
                    }


                    // Caso o tipo de operacao seja de inclusao, verificar se o sistema nao tem uma replicacao de inclusao mais antiga do mesmo registro. Se
                    // existir, pula a replicacao atual.
                    if (tipo == TiposOperacaoReplicacao.Inclusao)
                    {
                        // The whole list is searched by id, not by position. If tasks 10 and 14
                        // are both "I" for the same table and key, task 14 is skipped whatever the
                        // order. A skipped task jumps past the failure recording and the marker
                        // update at the end of the loop.
                        var replPendente = dadosReplicacao.FirstOrDefault(r => r.Tabela == repl.Tabela && r.ChavePrimaria == repl.ChavePrimaria && r.Id < repl.Id && r.Operacao == "I");
                        if (replPendente != null)
                        {
                            Util.GerarLog(TiposLog.Replicacao, "Pulando tarefa de replicação com ID = " + repl.Id + ", pois já foi processada a tarefa similar com ID = " + replPendente.Id);
                            continue;
                        }
                    }
                    // Verificar se a ID da replicacao ja foi replicada para a retaguarda.
                    var replicandoTarefaJaProcessada = repl.Id <= replicacaoStatus.UltimoIdReplicadoOrigemCF;

                    // Exclusions go to the dispatcher with no object. The flag is true when this
                    // task's id is at or below the stored marker, which means it was already
                    // passed once and is being run again.
                    if (tipo == TiposOperacaoReplicacao.Exclusao)
                    {
                        Processar(null, repl, replicandoTarefaJaProcessada);
                    }
                    else
                    {
                        var chave = repl.ChavePrimaria;

                        // If no group exists for the table, or the group has no objects, no branch
                        // runs. The task then counts as successful and the marker still advances
                        // past it.
                        var agrup = dadosCF.FirstOrDefault(x => x.NomeTabela == repl.Tabela);

                        if (agrup != null && !Util.IsNullOrEmpty(agrup.Objetos))
                        {
                            // A sale that VerificaSituaçãoVenda reports is skipped with continue.
                            // It gets no failure record and no marker update for this task.
                            if (agrup.NomeTabela.Equals("VENDA"))
                                if (this.VerificaSituaçãoVenda(chave))
                                {
                                    Util.GerarLog(TiposLog.Replicacao, "Pulando venda replicação com ID = " + chave);
                                    continue;
                                }

                            // Tratativa de ID ou tabelas sem coluna ID
                            if (chave.Contains("|"))
                            {
                                // Composite keys such as "120|3" are matched against the first two
                                // properties that reflection returns on the first object, compared
                                // as text. The split always yields at least two parts because the
                                // key contains '|'.
                                var vendaPropr = agrup.Objetos[0].GetType().GetProperties()[0];
                                var seqPropr = agrup.Objetos[0].GetType().GetProperties()[1];

                                var chaveSplit = chave.Split('|');
                                foreach (var item in agrup.Objetos)
                                {
                                    if (vendaPropr.GetValue(item, null).ToString() == chaveSplit[0] && seqPropr.GetValue(item, null).ToString() == chaveSplit[1])
                                    {
                                        objetoReplicacao = item;
                                        break;
                                    }
                                }
                            }
                            else // caso com campo "ID" no objeto
                            {
                                // Objects with no Id property are matched on their first reflected
                                // property instead. Either way the comparison is done on the
                                // ToString value against the key text.
                                var prop = agrup.Objetos[0].GetType().GetProperty("Id");
                                if (prop == null)
                                    prop = agrup.Objetos[0].GetType().GetProperties()[0];

                                foreach (var item in agrup.Objetos)
                                {
                                    if (prop.GetValue(item, null).ToString() == chave)
                                    {
                                        objetoReplicacao = item;
                                        break;
                                    }
                                }
                            }

                            // If no object matches, the task becomes an error. It is then
                            // registered as a replication failure below instead of advancing
                            // silently.
                            if (objetoReplicacao != null)
                                this.Processar(objetoReplicacao, repl, replicandoTarefaJaProcessada);
                            else
                            {
                                erro = true;
                                msgErro = "Não encontrado objeto de replicação referente à tabela " + repl.Tabela + " com ID = " + chave;
                                this.registrarAviso(TipoRegistroEvento.Erro, "ERRO: " + msgErro);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A web or SOAP exception ends the whole batch at once. That task gets no
                    // failure record and no marker update, the connection flag is set, and the
                    // remaining tasks wait for a later run.
                    if (ex is WebException || ex is SoapException)
                    {
                        msgErro = ex.GetType().ToString() + " - " + Util.GetExceptionDetails(ex);
                        Util.GerarLog(TiposLog.Replicacao, "ERRO WEB: Falha na replicação: " + msgErro);
                        this.QuantidadeErros++;
                        Replicador.ErroConexaoWebService = true;
                        return;
                    }

                    // Any other exception marks only this task as failed; the loop goes on to the
                    // next task.
                    erro = true;
                    msgErro = ex.GetType().ToString() + " - " + Util.GetExceptionDetails(ex);
                    this.QuantidadeErros++;
                }

                // This is set when recording the failure itself fails. It then blocks the marker
                // update, so the task is not passed over.
                var erroPosterior = false;

                if (erro)
                {
                    // Grava o erro
                    if (Sistema.GerarLogsAdicionais)
                    {
                        Util.GerarLog(TiposLog.Replicacao, "ERRO: Falha na replicação: " + msgErro);
                    }

                    // At most one unresolved failure is kept per task id. An existing one is
                    // updated or checked for discard instead of being duplicated.
                    var falha = Melnorel.RenlaZa.Business.ReplicacaoFalha.RecuperarFalhaNaoResolvida(Replicador.Caixa.Sessao, SentidosReplicacao.CaixaParaRetaguarda, repl.Id);

                    if (falha == null)
                    {
                        Util.GerarLog(TiposLog.Replicacao, "Vai registrar a falha de replicação com o erro: " + msgErro);

                        // The default operation recorded with the failure is "INCL"; for sales it
                        // may become "CANC" below.
                        var operacaoReplicacao = "INCL";
                        try
                        {
                            if (repl.Tabela == "VENDA")
                            {
                                try
                                {
                                    Venda venda = null;

                                    // Uses the matched object when one exists. Otherwise it
                                    // reloads the sale from the local session by a numeric id that
                                    // Util.ObterApenasNumeros takes from the primary key.
                                    if (objetoReplicacao != null)
                                        venda = (Venda)objetoReplicacao;
                                    else
                                        venda = DAO.RecuperarUnico<Venda>(Replicador.Caixa.Sessao, Util.ToInt32(Util.ObterApenasNumeros(repl.ChavePrimaria)));

                                    if (venda != null)
                                    {
                                        // Looks the sale up in the back office by company, PDV
                                        // number, sale id and the date the operation started on
                                        // the register.
                                        var ds = Replicador.ComunicacaoRetaguarda.ObterDados($"SELECT FIRST 1 CFWIN_ID, SN_CANCELADA FROM VENDA_CFWIN " +
                                            $"WHERE EMPRESA_ID = {Replicador.RegistroConexaoAtual.IdEmpresa} AND PDV_ID = {venda.Caixa.NumeroPDV} AND CFWIN_ID = {venda.Id} AND DATA_VENDA_CPU = '{venda.DataHoraInicioOperacaoCPU:yyyy-MM-dd}'");

                                        // The sale counts as present only if a row came back and
                                        // its first column is positive.
                                        var existeVendaCFWIN = !Util.IsEmpty(ds) && !Util.IsEmpty(ds.Tables[0]) && ds.Tables[0].Rows[0].Field<int>(0) > 0;

                                        if (existeVendaCFWIN)
                                        {
                                            // The sale is present at the back office but not
                                            // flagged there as cancelled (column value other than
                                            // 1), while it is cancelled locally. The failure is
                                            // then recorded as a cancellation.
                                            if (ds.Tables[0].Rows[0].Field<short>(1) != 1)
                                            {
                                                if (venda.Situacao == SituacoesVenda.FinalizadaCancelada || venda.Situacao == SituacoesVenda.EmCancelamentoAposFimOperacao)
                                                    operacaoReplicacao = "CANC";
                                            }
                                        }
                                        else
                                        {
                                            // The sale is absent at the back office but cancelled
                                            // locally. It is recorded as "CANC" only if an earlier
                                            // failure for the same sale was recorded as "INCL";
                                            // otherwise it stays "INCL".
                                            if (venda.Situacao == SituacoesVenda.FinalizadaCancelada || venda.Situacao == SituacoesVenda.EmCancelamentoAposFimOperacao)
                                            {
                                                var faths = Melnorel.RenlaZa.Business.ReplicacaoFalha.RecuperarFalhasReplicacaoVenda(Replicador.Caixa.Sessao, venda.Id);
                                                var inserida = false;

                                                foreach (var fath in faths)
                                                {
                                                    if (fath.OperacaoReplicacao == "INCL")
                                                    {
                                                        inserida = true;
                                                        break;
                                                    }
                                                }

                                                if (inserida)
                                                    operacaoReplicacao = "CANC";
                                            }
                                        }
                                    }
                                }
                                catch (Exception exe)
                                {
                                    // Errors while choosing the operation are only logged. The
                                    // failure is still registered below with whatever operation
                                    // was chosen so far.
                                    string erroReplicacao = "ERRO: " + Util.GetExceptionDetails(exe);
                                    Util.GerarLog(TiposLog.Replicacao, "Erro no registro de falha de replicação de venda: " + erroReplicacao);
                                    Sistema.RegistrarEvento(TipoRegistroEvento.Erro, string.Format("{0} ({1}) -> {2}", "REPLICACAO_FALHA (1)", repl.Id, erroReplicacao));
                                }
                            }

                            // RegistrarFalha is called here with the final table, key and
                            // operation.
                            Melnorel.RenlaZa.Business.ReplicacaoFalha.RegistrarFalha(Replicador.Caixa.Sessao, SentidosReplicacao.CaixaParaRetaguarda, repl.Id, repl.Tabela, repl.ChavePrimaria, operacaoReplicacao, msgErro);
                            Util.GerarLog(TiposLog.Replicacao, "Registrou a falha de replicação para a tarefa com ID = " + repl.Id + " : " + msgErro);
                        }
                        catch (Exception ex)
                        {
                            // If the failure cannot be recorded, a combined message is logged and
                            // an exception is thrown. That exception leaves the loop and this
                            // method, so the remaining tasks are not processed in this call.
                            erroPosterior = true;
                            string erroReg = Util.GetExceptionDetails(ex);
                            string erroCompleto = "ERRO no tratamento de falha de replicação (C->R): " + erroReg + " - Erro original: " + msgErro + " - ID Replicação: " + repl.Id;
                            Util.GerarLog(TiposLog.Replicacao, erroCompleto);
                            Sistema.RegistrarEvento(TipoRegistroEvento.Erro, string.Format("{0} ({1}) -> {2}", "REPLICACAO_FALHA (2)", repl.Id, erroCompleto));
                            throw new Exception(erroCompleto);
                        }
                    }
                    else
                    {
                        // The stored message is compared with the new message cut to 500
                        // characters, ignoring case and surrounding spaces. It is rewritten only
                        // when it differs; the same error repeated goes to the discard check
                        // instead.
                        if (falha.MensagemErro.ToLower().Trim() != Util.SubstringEx(msgErro.ToLower().Trim(), 500))
                        {
                            try
                            {
                                Melnorel.RenlaZa.Business.ReplicacaoFalha.AtualizarFalhaRegistrada(Replicador.Caixa.Sessao, falha, Util.SubstringEx(msgErro, 500));
                            }
                            catch (Exception ex)
                            {
                                // A failed update is logged and sets erroPosterior, so the marker
                                // stays put; the loop continues with the next task.
                                erroPosterior = true;
                                string errorRep = "ERRO: " + Util.GetExceptionDetails(ex);
                                Util.GerarLog(TiposLog.Replicacao, "Erro na atualização do registro de falha de replicação (C->R): " + errorRep + " - Motivo da falha na replicação: " + msgErro);
                                Sistema.RegistrarEvento(TipoRegistroEvento.Erro, string.Format("{0} ({1}) -> {2}", "REPLICACAO_FALHA (3)", repl.Id, errorRep));
                            }
                        }
                        else
                        {
                            Replicador.VerificarDescarteFalhaNaoResolvida(falha);
                        }
                    }
                }
                else
                {
                    // A task at or below the marker that now succeeded was a retried failure, so
                    // its failure record is marked resolved.
                    if (repl.Id <= replicacaoStatus.UltimoIdReplicadoOrigemCF)
                    {
                        Melnorel.RenlaZa.Business.ReplicacaoFalha.RegistrarFalhaResolvida(Replicador.Caixa.Sessao, SentidosReplicacao.CaixaParaRetaguarda, repl.Id, replicacaoStatus);
                    }
                }

                // Atualiza a ID de replicacao do Caixa para a Retaguarda
                if (!erroPosterior)
                    if (replicacaoStatus.UltimoIdReplicadoOrigemCF < repl.Id)
                        Replicacao.AtualizarUltimoIdReplicado(Replicador.Caixa.Sessao, replicacaoStatus,
                            SentidosReplicacao.CaixaParaRetaguarda, repl.Id);
            }
        }

        /// <summary>
        /// Returns true, meaning skip, when the sale exists with a positive id, is
        /// FinalizadaCancelada, and is not one of the two product-exchange sale types. It reads
        /// through Sistema.Sessao, not Replicador.Caixa.Sessao.
        /// </summary>
        private bool VerificaSituaçãoVenda(string id)
        {
            Venda v;
            try
            {
                v = Sistema.Sessao.QueryOver<Venda>()
                    .Where(a => a.Id == Util.ToInt32(id))
                    .Take(1)
                    .SingleOrDefault();

                return v != null && v.Id > 0 && v.Situacao == SituacoesVenda.FinalizadaCancelada &&
                       !new TiposVenda[] {TiposVenda.CTrocaProdutoEntregueERP, TiposVenda.CTrocaProdutoPendEntregueERP}
                           .Contains(v.TipoVenda);
            }
            catch
            {
                Util.GerarLog(TiposLog.Replicacao, "Problema ao recuperar a venda CFWin.");
                throw;
            }
        }

        /// <summary>
        /// Table names not listed in the switch do nothing and return normally, so their tasks
        /// count as replicated. reprocessandoTarefaComFalha reaches only some handlers, and for
        /// exclusions dadosCF is null.
        /// </summary>
        public void Processar(object dadosCF, TarefaReplicacao replicacao, bool reprocessandoTarefaComFalha)
        {
            // Same mapping as in the batch loop: "I", "U", and everything else treated as
            // exclusion.
            var tipo = replicacao.Operacao == "I" ? TiposOperacaoReplicacao.Inclusao : replicacao.Operacao == "U" ? TiposOperacaoReplicacao.Alteracao : TiposOperacaoReplicacao.Exclusao;

            switch (replicacao.Tabela)
            {
                case "ECF":
                    this.processarECF((ECF)dadosCF, tipo);
                    break;
                case "VENDA":
                    this.processarVenda((Venda)dadosCF, tipo, reprocessandoTarefaComFalha);
                    break;
                case "CAIXA":
                    this.processarCaixa((Caixa)dadosCF, tipo);
                    break;
                case "CAIXA_RESPONSAVEL":
                    this.processarCaixaResponsavel((CaixaResponsavel)dadosCF, tipo);
                    break;
                case "REDUCAOZ":
                    this.processarReducaoZ((ReducaoZ)dadosCF, tipo);
                    break;
                case "MOVIMENTO_CAIXA":
                    this.processarMovimentoCaixa((MovimentoCaixa)dadosCF, tipo, replicacao.ChavePrimaria);
                    break;
                case "AFERICAO":
                    this.processarAfericao((Afericao)dadosCF, tipo);
                    break;
                case "HAVER_ADIANTAMENTO":
                    // The password messages and notification count returned by this handler are
                    // discarded here.
                    this.processarHaverAdiantamento((HaverAdiantamento)dadosCF, tipo, true, out List<string> mensagensSenhas, out int qttNotif);
                    break;
                case "QUITACAO":
                    this.processarQuitacao((Quitacao)dadosCF, tipo);
                    break;
                case "VENDA_LANCAMENTO_MANUAL":
                    this.processarVendaLancamentoManual((VendaLancamentoManual)dadosCF, tipo, reprocessandoTarefaComFalha);
                    break;
                case "TROCA_CLIENTE_VENDA":
                    this.processarTrocaClienteVenda((Venda)dadosCF, tipo);
                    break;
                case "MEDICAO_FISICA":
                    this.processarMedicaoFisica((MedicaoFisica)dadosCF, tipo);
                    break;
                case "DETALHE_PGTO_CARTAO":
                    this.processarDetalhePgtoCartao((DetalhePagamentoCartao)dadosCF, tipo);
                    break;
                case "TRANSFERENCIA_ESTOQUE":
                    this.processarTransferenciaEstoque((TransferenciaLocalEstoque)dadosCF, tipo, replicacao.ChavePrimaria);
                    break;
                case "LOCAL_ESTOQUE_PRODUTO":
                    this.processarLocalEstoqueProduto((EstoqueProdutoLocal)dadosCF, tipo);
                    break;
                case "TROCA_FORMAS_PGTO":
                    this.processarTrocaFormasPgto((TrocaFormasPagamento)dadosCF, tipo);
                    break;
                case "ATUALIZACAO_DOC_FISCAL":
                    this.processarAtualizacaoDocumentoFiscal((Venda)dadosCF, reprocessandoTarefaComFalha);
                    break;
                case "SITUACAO_NUMERO_PULADO_NFCE":
                    this.processarSituacaoNumeroPuladoNFCe((NFCe)dadosCF);
                    break;
                case "VALE_GERADO":
                    this.processarValeGerado((ValeGerado)dadosCF);
                    break;
                case "PRECO_COMBUSTIVEL":
                    this.processarPrecoCombustivel((PrecoCombustivel)dadosCF, tipo);
                    break;
                case "VINCULO_VENDA_NF":
                    this.processarVinculoVendaNF((Venda)dadosCF, tipo);
                    break;
                case "ESTOQUE_PROD_INI_DIA":
                    this.processarEstoqueProdutoInicialDia((EstoqueProdutoInicioDia)dadosCF, tipo);
                    break;
                case "ESTOQUE_COMB_INI_DIA":
                    this.processarEstoqueCombustivelInicialDia((EstoqueCombustivelInicioDia)dadosCF, tipo);
                    break;
                case "PRIMEIRO_DOC_ECF_DIA":
                    this.processarPrimeiroDocumentoECFDia((InformacoesSistema)dadosCF, tipo);
                    break;
                case "PEDIDO_LEITURA_TANQUES":
                    this.processarPedidoLeituraTanques((PedidoLeituraTanques)dadosCF, tipo);
                    break;
                case "CONTR_ENCERRANTES_PAF":
                    this.processarControleEncerrantesPAF((ControleEncerrantesPAF)dadosCF, tipo);
                    break;
                case "SAT":
                    this.processarSAT((SAT)dadosCF, tipo);
                    break;
                case "TELEFONE":
                    this.processarTelefone((Telefone)dadosCF, tipo, reprocessandoTarefaComFalha);
                    break;
            }
        }

        /// <summary>
        /// Only inclusions are replicated. Every exception is logged and passed on, so the batch
        /// loop treats the task as failed.
        /// </summary>
        private void processarTelefone(Telefone dadosCF, TiposOperacaoReplicacao tipo, bool reprocessandoTarefaComFalha)
        {
            if (!tipo.Equals(TiposOperacaoReplicacao.Inclusao)) return;

            try
            {
                string nomeTabela = "TELEFONE";

                // The back-office id is written onto the object before montarQueryTelefone runs,
                // so the generated statement can use it.
                dadosCF.PFWinId = Replicador.ComunicacaoRetaguarda.ObterProximoIdTabela(nomeTabela);

                string instrucaoSQL = montarQueryTelefone(dadosCF);

                Replicador.ComunicacaoRetaguarda.ExecutarComando(instrucaoSQL);

                // Replicar is cleared and the object saved via DAO.Salvar only after the command
                // ran without throwing.
                dadosCF.Replicar = false;

                DAO.Salvar(dadosCF);
            }
            catch (Exception ex)
            {
                Util.GerarLog(TiposLog.Replicacao, ex.ToString());
                throw;
            }
        }


        /// <summary>
        /// Builds the SAT column list and inserts or updates the back-office row keyed by serial
        /// number. The company id comes from the first Empresa row in Sistema.Sessao.
        /// </summary>
        private void processarSAT(SAT dadosCF, TiposOperacaoReplicacao tipo)
        {
            var empresa = Sistema.Sessao.QueryOver<Empresa>().Take(1).SingleOrDefault();

            List<CampoInstrucaoSQL> valoresAtualizacao = new List<CampoInstrucaoSQL>();


            valoresAtualizacao.Add(new CampoInstrucaoSQL("NUMERO_SERIE", dadosCF.NumeroSerie));

            valoresAtualizacao.Add(new CampoInstrucaoSQL("EMPRESA_ID", empresa.Id));

            // The stored activation code is decrypted with the data key and then re-encrypted with
            // CriptografarSenhaPFWin. The re-encrypted value replaces CodigoAtivacaoCriptografado
            // on the object in memory.
            dadosCF.CodigoAtivacao = Sistema.Criptografia.Descriptografar(Constantes.ChaveCriptografiaDados, dadosCF.CodigoAtivacaoCriptografado);

            dadosCF.CodigoAtivacaoCriptografado = Sistema.CriptografarSenhaPFWin(dadosCF.CodigoAtivacao);

            // CODIGO_ATIVACAO is added only when the re-encrypted code is non-empty, so an empty
            // result is not written as an empty column value.
            if (!Util.IsNullOrEmpty(dadosCF.CodigoAtivacaoCriptografado))
                valoresAtualizacao.Add(new CampoInstrucaoSQL("CODIGO_ATIVACAO", dadosCF.CodigoAtivacaoCriptografado));

            valoresAtualizacao.Add(new CampoInstrucaoSQL("PDV_ID", dadosCF.PDV));

            // The boolean is written as 1 or 0.
            if (dadosCF.AssociadoBeltaro)
                valoresAtualizacao.Add(new CampoInstrucaoSQL("ASSOCIADO_BELTARO", 1));
            else
                valoresAtualizacao.Add(new CampoInstrucaoSQL("ASSOCIADO_BELTARO", 0));

            valoresAtualizacao.Add(new CampoInstrucaoSQL("CODIGO_VINCULACAO_AC_SAT", dadosCF.CodigoVinculacaoACSAT));

            // Single quotes in the serial number are doubled, so the value stays inside the SQL
            // string literal.
            string where = string.Format(" NUMERO_SERIE = '{0}'", Convert.ToString(dadosCF.NumeroSerie).Replace("'", "''"));

            string instrucaoSQL = "";

            // Only inclusion and alteration build a statement.
            switch (tipo)
            {
                case TiposOperacaoReplicacao.Inclusao:
                    instrucaoSQL = SQLUtil.ObterComandoSQL("SAT", valoresAtualizacao, TiposComandoSQL.Insercao, where);
                    break;
                case TiposOperacaoReplicacao.Alteracao:
                    instrucaoSQL = SQLUtil.ObterComandoSQL("SAT", valoresAtualizacao, TiposComandoSQL.UPDATE, where);
                    break;
            }

            Replicador.ComunicacaoRetaguarda.ExecutarComando(instrucaoSQL);
        }

        /// <summary>
        /// Replication is driven by the local control row reloaded for the same nozzle, not by the
        /// passed object; if none exists, nothing is sent. It combines that row with the nozzle's
        /// latest local reading and the back-office row for company and nozzle, which includes the
        /// server's current_timestamp.
        /// </summary>
        private void processarControleEncerrantesPAF(ControleEncerrantesPAF dadosCF, TiposOperacaoReplicacao tipo)
        {
            var encerrante = Replicador.Caixa.Sessao.QueryOver<ControleEncerrantesPAF>()
                .Where(x => x.Bico.Id == dadosCF.Bico.Id).Take(1).SingleOrDefault();

            if (encerrante != null)
            {
                var encPAF = Replicador.ComunicacaoRetaguarda.ObterDados($@"SELECT ID_ULTIMO_ABASTEC_ULTIMA_RZ, 
                    ID_ABASTEC_MAIS_RECENTE, ENCERRANTE_MAIS_RECENTE, DATA_HORA_ULT_ATUALIZACAO, current_timestamp " +
                    $"FROM CONTR_ENCERRANTES_PAF WHERE EMPRESA_ID={Replicador.RegistroConexaoAtual.IdEmpresa} AND BICO_ID={dadosCF.Bico.Id}");

                var ultimoEncerrante = Replicador.Caixa.Sessao.QueryOver<UltimoEncerranteBico>()
                    .Where(x => x.Bico.Id == dadosCF.Bico.Id).Take(1).SingleOrDefault();

                int idUltimoAbastecUltimaReducaoZPAF = 0;
                int IdAbastecMaisRecentePAF = 0;
                double encerranteMaisRecente = 0;
                DateTime dataHoraUltimaAtualizacaoPAF = DateTime.MinValue;
                DateTime dataHoraAtual = DateTime.MinValue;

                // Without a back-office row, the ids and reading stay 0 and both dates stay
                // DateTime.MinValue. Column 4 is the back-office clock, not the local one.
                if (Util.VerificarExistenciaConteudoDataSet(encPAF))
                {
                    DataRow linha = encPAF.Tables[0].Rows[0];
                    idUltimoAbastecUltimaReducaoZPAF = linha.Field<int?>(0).GetValueOrDefault();
                    IdAbastecMaisRecentePAF = linha.Field<int?>(1).GetValueOrDefault();
                    encerranteMaisRecente = linha.Field<double?>(2).GetValueOrDefault();
                    dataHoraUltimaAtualizacaoPAF = linha.Field<DateTime?>(3).GetValueOrDefault();
                    dataHoraAtual = linha.Field<DateTime?>(4).GetValueOrDefault(); ;
                }

                // replicarControleEncerrantesPAF fills this list by reference.
                var instrucoes = new List<string>();

                replicarControleEncerrantesPAF(encerrante, ultimoEncerrante, idUltimoAbastecUltimaReducaoZPAF,
                        IdAbastecMaisRecentePAF, encerranteMaisRecente, dataHoraUltimaAtualizacaoPAF, dataHoraAtual, ref instrucoes);

                // All statements run in one transaction, so either the whole update reaches the
                // back office or none of it does.
                Replicador.ComunicacaoRetaguarda.ExecutarComandosTransacionados(instrucoes);
            }
        }
    }
}
