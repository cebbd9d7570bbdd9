/*
 * Turns the change items of one replicated payment operation into SQL text that is appended to a
 * shared command list for the back-office database. It takes the change items and attendant from
 * the first of venda, receita, quitacao, troca or adiantamento that carries them, then branches on
 * the two cancellation flags. On cancellation it clears cheque-change receipt links and either
 * deletes the issued cheques or resets them to pending. Otherwise it inserts the cheques redeemed
 * in CF under consecutive back-office ids. The resulting map from CF id to back-office id is
 * handed back through the out parameter.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Business;
using NHibernate;
using Melnorel.RenlaZa.Data.Enum;
using FirebirdSql.Data.FirebirdClient;



namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class RetaguardaCaixa
    {
        /// <summary>
        /// Nothing here executes SQL; comandos only grows. The out dictionary is filled only on the
        /// insert path and is null on every other path, so callers must check it for null before
        /// use.
        /// </summary>
        private void processarItensTroco(
            bool replicandoVendaCanceladaNaoExistentePFWin,
            bool replicandoCancelamentoVendaExistentePFWin,
            Melnorel.RenlaZa.Data.Venda venda,
            Receita receita,
            Quitacao quitacao,
            TrocaFormasPagamento troca,
            HaverAdiantamento adiantamento,
            ref List<string> comandos,
            out Dictionary<int, int> associacaoIdsChequesEmitidosReplicados)
        {
            if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Debug, "Início do processamento dos itens de troco");

            // Set first because the out parameter must be assigned on every return path, including
            // the early returns below.
            associacaoIdsChequesEmitidosReplicados = null;

            List<ItemTrocoOperacao> listaItensTroco = null;

            Funcionario atendente = null;

            // Only the first source that is non-null and has a non-null ItensTroco is used. If
            // several are passed, the order venda, receita, quitacao, troca, adiantamento decides
            // which one wins.
            if (venda != null && venda.ItensTroco != null)
            {
                listaItensTroco = venda.ItensTroco.ToList();

                // For a sale the attendant comes from its first sale item, while the other
                // operations carry Funcionario directly.
                atendente = Melnorel.RenlaZa.Business.Venda.ObterAtendenteReferentePrimeiroItemVenda(venda);
            }
            else if (receita != null && receita.ItensTroco != null)
            {
                listaItensTroco = receita.ItensTroco.ToList();

                atendente = receita.Funcionario;
            }
            else if (quitacao != null && quitacao.ItensTroco != null)
            {
                listaItensTroco = quitacao.ItensTroco.ToList();

                atendente = quitacao.Funcionario;
            }
            else if (troca != null && troca.ItensTroco != null)
            {
                listaItensTroco = troca.ItensTroco.ToList();

                atendente = troca.Funcionario;
            }
            else if (adiantamento != null && adiantamento.ItensTroco != null)
            {
                listaItensTroco = adiantamento.ItensTroco.ToList();

                atendente = adiantamento.Funcionario;
            }

            // An operation without change items adds no commands and leaves the map null.
            if (listaItensTroco == null || listaItensTroco.Count == 0)
            {
                if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Debug, "Fim do processamento dos itens de troco - não existem itens de troco nesta operação");

                return;
            }


            //se a venda/operação estiver sendo cancelada, e a mesma não existir no PFWin, no registro
            // referente ao cheque recebido vindo do banco de dados na tabela pagamento, o campo 
            // RECIBO_PAG_CHEQUE_ID deverá ser null (se não for null, será um valor de referencia num cheque referente
            // a uma venda que não está sendo replicada, o que causará um erro de referencia de id, pois o id
            // informado irá referenciar outro registro, que não tem nada a ver com o campo RECIBO_PAG_CHEQUE_ID do 
            // registro sendo replicado.

            var formaTrocoCheque = "CHEQUE_PRE_AVISTA";
            var itensTrocoCheque = listaItensTroco
                .Where(i => i.FormaTroco == Melnorel.RenlaZa.Data.Enum.FormasTroco.Cheque)
                .ToList();

            if (itensTrocoCheque.FirstOrDefault() != null)
            {
                // Only the first cheque change item's NumeroComprovante is used as the receipt id
                // to unlink. A zero or negative value skips the update.
                var id_chequeEmitido = itensTrocoCheque.First().NumeroComprovante;

                if ((replicandoCancelamentoVendaExistentePFWin | replicandoVendaCanceladaNaoExistentePFWin)
                    && itensTrocoCheque.Count > 0 && id_chequeEmitido > 0)
                {
                    // The WHERE clause matches both the company and the receipt id, so rows of
                    // other companies with the same receipt number are left alone.
                    var comandoDeleteUpdatePagamento = string.Format(
                        "UPDATE {0} SET RECIBO_PAG_CHEQUE_ID=NULL, EMPRESA_RECIBO_PAG_CHEQUE_ID=NULL " +
                        "WHERE EMPRESA_RECIBO_PAG_CHEQUE_ID={1} AND RECIBO_PAG_CHEQUE_ID={2}",
                        formaTrocoCheque, Replicador.RegistroConexaoAtual.IdEmpresa, id_chequeEmitido);

                    comandos.Add(comandoDeleteUpdatePagamento);
                }
            }

            var nomeTabelaChequeEmitido = "CHEQUE_EMITIDO";

            // Collects the cheques of every change item in item order. The insert loop below walks
            // the items in the same order, so the reserved ids line up with this count.
            var chequesEmitidos = listaItensTroco
                .SelectMany(i => i.ChequesEmitidos)
                .ToList();


            if (chequesEmitidos != null && chequesEmitidos.Count > 0)
            {
                //obtém se ao menos um dos cheques emitidos foi efetivamente resgatado (pelo usuário) no cf.net (caso, é claro, a venda não esteja sendo cancelada)
                bool cheque_efetivamente_resgatado_cf_net = chequesEmitidos.Any(c => c.PreenchidoCFWIN);

                // If any cheque was filled in CF and the sale was cancelled without existing in
                // PFWin, the method stops here without emitting cheque commands.
                if (cheque_efetivamente_resgatado_cf_net && replicandoVendaCanceladaNaoExistentePFWin)
                {
                    //significa que a venda foi cancelada - não irá processar os cheques

                    if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Debug, "Fim do processamento dos itens de troco - a venda e os cheques foram cancelados");

                    return;
                }

                if (replicandoCancelamentoVendaExistentePFWin | replicandoVendaCanceladaNaoExistentePFWin)
                {
                    //obtém a lista de Ids internos (Ids no PFWin) destes cheques emitidos (caso o cheque tenha já sido sincronizado na base do PFWin)
                    List<int> chequesEmitidosProntosParaDeletarPFWin = new List<int>();

                    //obtém a lista de Ids no firebird (Ids no CF) destes cheques emitidos (caso o cheque não tenha sido ainda replicado)
                    List<string> whereClausesChequesNaoProntosParaDeletarListaPrimeira = new List<string>();

                    // Cheques already synced are addressed by their PFWin id. The rest are matched
                    // by their CF key of CFWIN_ID, PDV_ID and movement date, because they have no
                    // back-office id yet.
                    foreach (var chequeEmitido in chequesEmitidos)
                    {
                        if (chequeEmitido.PFWinId > 0)
                        {
                            chequesEmitidosProntosParaDeletarPFWin.Add(chequeEmitido.PFWinId);
                        }
                        else
                        {
                            whereClausesChequesNaoProntosParaDeletarListaPrimeira.Add(string.Format(
                                "(CFWIN_ID={0} AND PDV_ID={1} AND DAT_MOVIMENTO='{2:yyyy-MM-dd}')",
                                chequeEmitido.Id, chequeEmitido.NumeroPDV, chequeEmitido.DataMovimento));
                        }
                    }

                    // CHEQUE EMITIDO SENDO DELETADO ------------------------------------------------
                    if (cheque_efetivamente_resgatado_cf_net)
                    {
                        // The opening parenthesis is closed only where the command is added. For
                        // example, synced ids 40 and 41 plus one unsynced cheque give "... AND (
                        // (CHEQUE_EMITIDO_ID IN (40,41)) OR ((CFWIN_ID=...)))".
                        var comando_delete_cheque_emitido = string.Format("DELETE FROM {0} WHERE EMPRESA_ID={1} AND (",
                                nomeTabelaChequeEmitido, Replicador.RegistroConexaoAtual.IdEmpresa);

                        // Keeps a DELETE with empty parentheses from being emitted when neither
                        // group has entries.
                        var adicionarDelete = false;

                        if (chequesEmitidosProntosParaDeletarPFWin.Count > 0)
                        {
                            comando_delete_cheque_emitido += string.Format(" (CHEQUE_EMITIDO_ID IN ({0}))", string.Join(",", chequesEmitidosProntosParaDeletarPFWin));

                            adicionarDelete = true;

                            // The OR joiner is added only when both the id group and the CF-key
                            // group are present.
                            if (whereClausesChequesNaoProntosParaDeletarListaPrimeira.Count > 0)
                            {
                                comando_delete_cheque_emitido += " OR ";
                            }
                        }

                        if (whereClausesChequesNaoProntosParaDeletarListaPrimeira.Count > 0)
                        {
                            comando_delete_cheque_emitido += string.Format(" ({0})", string.Join(" OR ", whereClausesChequesNaoProntosParaDeletarListaPrimeira));

                            adicionarDelete = true;
                        }

                        if (adicionarDelete)
                        {
                            comandos.Add(comando_delete_cheque_emitido + ")");
                        }
                    }
                    // ELSE CHEQUE EMITIDO SENDO ALTERADO PARA CHEQUE PENDENTE DE PREENCHIMENTO --------    
                    else
                    {
                        // FUNCIONARIO_ID is cleared only when the back-office table has that
                        // column, so the same statement works on schemas with and without it.
                        var campoAtendenteSendoReplicadoEnvio = SQLUtil.VerificarExistenciaCampoTabelaPFWin(nomeTabelaChequeEmitido, "FUNCIONARIO_ID");

                        // Cheques not redeemed in CF go back to pending: the movement date, shift,
                        // note, deposit date and payee are cleared. Only synced cheques are
                        // targeted, by their PFWin id.
                        string comandoUpdateChequePendente = string.Format(
                                "UPDATE {0} SET "
                                + "SN_PENDENTE='S', DAT_MOVIMENTO=null, TURNO_ID=null, OBSERVACAO=null, DAT_DEPOSITO=null, NOMINAL=null{3} "
                                + "WHERE EMPRESA_ID={1} AND CHEQUE_EMITIDO_ID IN ({2})",
                                nomeTabelaChequeEmitido, Replicador.RegistroConexaoAtual.IdEmpresa,
                                string.Join(",", chequesEmitidosProntosParaDeletarPFWin),
                                campoAtendenteSendoReplicadoEnvio ? ", FUNCIONARIO_ID=null" : string.Empty);

                        if (chequesEmitidosProntosParaDeletarPFWin.Count > 0)
                        {
                            comandos.Add(comandoUpdateChequePendente);
                        }
                    }

                // Fim deletar/zerar CHEQUE_EMITIDO do banco do retaguarda

                // INICIO INSERIR NOVO CHEQUE EMITIDO NO PFWIN ---------------------------------------------------------------------
                }
                else if (cheque_efetivamente_resgatado_cf_net)
                {
                    // One observation text, built from whichever operation is present, is shared
                    // by every inserted cheque.
                    string observacao = Melnorel.RenlaZa.Business.Pagamento.ObterTextoObservacaoChequeTroco(venda, receita, quitacao, troca, adiantamento);

                    // The returned value is treated as the last id of a block of
                    // chequesEmitidos.Count ids. For example, 110 with 3 cheques becomes 108, so
                    // the inserts use 108, 109 and 110.
                    int proximoIdTabela = Replicador.ComunicacaoRetaguarda.ObterProximoIdTabela(nomeTabelaChequeEmitido, chequesEmitidos.Count);

                    //ajusta o proximoIdTabela para o valor correto para ser inserido na próxima entrada da tabela CHEQUE_EMITIDO
                    proximoIdTabela = proximoIdTabela - (chequesEmitidos.Count - 1);

                    //dicionário que irá associar os Ids internos (Ids no CF) dos cheques emitidos aos Ids dos mesmos 
                    //já replicados no retaguarda
                    associacaoIdsChequesEmitidosReplicados = new Dictionary<int, int>();

                    // Each cheque gets the current id, which is then incremented, so the map pairs
                    // each CF id with the id used in its INSERT. A repeated CF id would make
                    // Dictionary.Add throw.
                    foreach (var itemTroco in listaItensTroco)
                    {
                        foreach (var chequeEmitido in itemTroco.ChequesEmitidos)
                        {
                            //insere os cheques emitidos no retaguarda
                            comandos.Add(
                                obterComandoReplicacaoChequeEmitido(
                                    chequeEmitido, proximoIdTabela, observacao, atendente));

                            //adiciona a associação chequeEmitidoId x proximoIdTabela
                            associacaoIdsChequesEmitidosReplicados.Add(chequeEmitido.Id, proximoIdTabela);

                            //incrementa o id para a próxima inserção
                            proximoIdTabela++;
                        }
                    }
                }
            } // fim if (chequesEmitidos != null && chequesEmitidos.Count > 0)

            // Also reached when there are no issued cheques, or when none were redeemed on an
            // operation that is not being cancelled; in those cases no cheque commands are added.
            if (Sistema.GerarLogsAdicionais) Util.GerarLog(TiposLog.Debug, "Fim do processamento dos itens de troco!");
        }
    }
}
