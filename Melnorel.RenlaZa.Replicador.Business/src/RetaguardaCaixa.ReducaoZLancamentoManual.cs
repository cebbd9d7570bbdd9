/*
 * Turns cash-register records into SQL for the back-office tables. A ReducaoZ is checked for an
 * existing row, then written as one MAPA_RESUMO row built from its partial totals, plus one
 * ALIQUOTA_MAPA_ECF row per ICMS rate, all sent in one batch. A manual sale is rebuilt as an
 * ordinary Venda and handed to processarVenda. The montarQuery helpers check the target table and
 * the ids, load the source row through Sistema.Sessao, and return one INSERT string or null
 * (montarQueryItemDescontoApp99 a list, one for each discounted item), logging what happened.
 * montarQueryDescontoApp99 hands back, through its out parameter, the id that
 * montarQueryItemDescontoApp99 writes into each item row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using Caixa = Melnorel.RenlaZa.Data.Caixa;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class RetaguardaCaixa
    {
        #region - Métodos privados -

        /// <summary>
        /// Replicates one end-of-day fiscal report. Any early return leaves the back office
        /// untouched, because nothing is executed until the final batched call.
        /// </summary>
        private void processarReducaoZ(ReducaoZ rz, TiposOperacaoReplicacao tipo)
        {
            // Only inclusions are replicated here. Changes and deletions of a report are dropped
            // without a log entry.
            if (tipo == TiposOperacaoReplicacao.Alteracao || tipo == TiposOperacaoReplicacao.Exclusao)
                return;

            // Both a missing ECF and a non-positive ECF id stop the run, because ECF_ID is part of
            // the duplicate key and of the inserted row.
            if (rz.ECF == null || !(rz.ECF.Id > 0))
            {
                registrarAviso(TipoRegistroEvento.Erro, "Cancelada tentativa de replicar Redução Z sem ECF vinculado. Id = " +
                                                                 rz.Id);
                return;
            }

            int ecfId = obterIdECF_PFWin(rz.ECF, true);
            string tableName = "MAPA_RESUMO";
            // The duplicate key is company, ECF, Z counter and movement date. The date is rendered
            // as yyyy-MM-dd, so the time of day never affects the match.
            string where = String.Format(
                "WHERE EMPRESA_ID = {0} AND ECF_ID = {1} AND NUM_CONTADORZ = {2} AND DAT_MOVIMENTO = '{3:yyyy-MM-dd}'", Replicador.RegistroConexaoAtual.IdEmpresa, ecfId,
                rz.ContadorReducaoZ, rz.DataMovimento);
            // FIRST 1 is Firebird syntax and limits the lookup to a single id, which is enough to
            // decide existence.
            var query = String.Format("SELECT FIRST 1 MAPA_RESUMO_ID FROM {0} {1}", tableName, where);
            DataSet comunicacao = Replicador.ComunicacaoRetaguarda.ObterDados(query);
            // The emptiness checks must stay ahead of Rows[0]. An empty result counts as "not
            // existing" instead of failing on the index.
            bool existente = !Util.IsEmpty(comunicacao) && !Util.IsEmpty(comunicacao.Tables[0]) &&
                             comunicacao.Tables[0].Rows[0].Field<int>(0) > 0;

            if (existente)
            {
                registrarAviso(TipoRegistroEvento.Erro,
                               "Cancelada tentativa de incluir linha em duplicidade na tabela " +
                               tableName +
                               " - Critério: " + where);
                return;
            }

            // The header id is taken before any SQL is built, because each rate row below repeats
            // it as MAPA_RESUMO_ID.
            int idResumo = Replicador.ComunicacaoRetaguarda.ObterProximoIdTabela(tableName);
            var campos = new List<CampoInstrucaoSQL>();

            campos.Clear();
            campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
            campos.Add(new CampoInstrucaoSQL("MAPA_RESUMO_ID", idResumo));
            campos.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO", rz.DataMovimento));
            // Some values are formatted as zero-padded text. For example, ECF number 7 becomes
            // "007". The extra true argument is passed only for such text and date fields.
            campos.Add(new CampoInstrucaoSQL("NUM_ECF", rz.NumeroECF.ToString("000"), true));
            campos.Add(new CampoInstrucaoSQL("ECF_ID", ecfId));
            campos.Add(new CampoInstrucaoSQL("GT_FINAL", rz.TotalGeral));
            campos.Add(new CampoInstrucaoSQL("NUM_CONTADORZ", rz.ContadorReducaoZ));
            campos.Add(new CampoInstrucaoSQL("NUM_REDUCOES_RESTANTES", rz.NumeroReducoesRestantes));
            campos.Add(new CampoInstrucaoSQL("VAL_BRUTO", rz.TotalVendaBruta));

            // Each accumulator starts at zero, so a report without the matching partial total
            // stores 0 in that column.
            int aliquotas = 0;
            double cancelamentos = 0;
            double desconto = 0;
            double ajustes = 0;
            double cancelamentoAcrescimo = 0;
            double isencao = 0;
            double substituicao = 0;
            double naoIncidencia = 0;
            double acrescimo = 0;
            double servico = 0;

            // Most totalizer types overwrite their variable, so the last entry of a type wins.
            // AliquotaIcms entries are only counted here and get their own rows later.
            // TotalServicoIss adds nothing.
            if (!Util.IsNullOrEmpty(rz.TotalizadoresParciais))
            {
                foreach (TotalizadorParcialReducaoZ tot in rz.TotalizadoresParciais)
                {
                    switch (tot.TipoTotalizador)
                    {

                        case TiposTotalizadorParcialReducaoZ.Cancelamentos:
                            cancelamentos = tot.ValorTotalizador;
                            break;
                        case TiposTotalizadorParcialReducaoZ.Desconto:
                            desconto = tot.ValorTotalizador;
                            break;
                        case TiposTotalizadorParcialReducaoZ.Isenção:
                            isencao = tot.ValorTotalizador;
                            break;
                        case TiposTotalizadorParcialReducaoZ.Substituição:
                            substituicao = tot.ValorTotalizador;
                            break;
                        case TiposTotalizadorParcialReducaoZ.NãoIncidência:
                            naoIncidencia = tot.ValorTotalizador;
                            break;
                        case TiposTotalizadorParcialReducaoZ.Acréscimo:
                            acrescimo = tot.ValorTotalizador;
                            break;
                        case TiposTotalizadorParcialReducaoZ.AliquotaIcms:
                            aliquotas++;
                            break;
                        case TiposTotalizadorParcialReducaoZ.CancelamentoICms:
                            ajustes = tot.ValorTotalizador;
                            break;
                        case TiposTotalizadorParcialReducaoZ.TotalServicoIss:
                            break;
                        case TiposTotalizadorParcialReducaoZ.CancelamentoAcrescimoICms:
                            cancelamentoAcrescimo = tot.ValorTotalizador;
                            break;
                        case TiposTotalizadorParcialReducaoZ.CancelamentoAcrescimoISS:
                        // These three ISS kinds add their value to servico. TotalizadorIss adds
                        // its BaseCalculo instead. The sum is rounded to 2 places after each step,
                        // e.g. 10.005 then 5.10 gives 10.01 and then 15.11.
                        case TiposTotalizadorParcialReducaoZ.IsençãoIss:
                        case TiposTotalizadorParcialReducaoZ.NãoIncidênciaIss:
                            servico = Math.Round(servico + tot.ValorTotalizador, 2);
                            break;
                        case TiposTotalizadorParcialReducaoZ.TotalizadorIss:
                            servico = Math.Round(servico + tot.BaseCalculo, 2);
                            break;
                    }
                }
            }
            campos.Add(new CampoInstrucaoSQL("VAL_CANCELADO", cancelamentos));
            campos.Add(new CampoInstrucaoSQL("VAL_DESCONTO", desconto));
            campos.Add(new CampoInstrucaoSQL("VAL_ISENCAO", isencao));
            campos.Add(new CampoInstrucaoSQL("VAL_SUBSTITUICAO", substituicao));
            campos.Add(new CampoInstrucaoSQL("VAL_NAO_INCIDENCIA", naoIncidencia));
            campos.Add(new CampoInstrucaoSQL("VAL_ACRESCIMO", acrescimo));
            // The COO and CCF counters are padded to six digits, e.g. 1234 becomes "001234".
            campos.Add(new CampoInstrucaoSQL("NUM_COO_FINAL", rz.ContadorOrdemOperacao.ToString("000000"), true));
            campos.Add(new CampoInstrucaoSQL("NUM_CCF_FINAL", rz.ContadorCupomFiscal.ToString("000000"), true));
            campos.Add(new CampoInstrucaoSQL("VAL_SERVICO", servico));
            // The net value is the gross value minus every deduction gathered above. Example:
            // gross 1000, discount 20, cancellations 30, cancelled surcharge 0, ICMS cancellation
            // 5, service 45 gives 1000-20-30-0-5-45 = 900.00.
            campos.Add(new CampoInstrucaoSQL("VAL_LIQUIDO", Math.Round(rz.TotalVendaBruta - desconto - cancelamentos - cancelamentoAcrescimo - ajustes - servico, 2)));
            campos.Add(new CampoInstrucaoSQL("CONTADOR_REINICIO_OPERACAO", rz.ContadorReinicioOperacao));
            campos.Add(new CampoInstrucaoSQL("DAT_HORA_REDUCAO_Z", rz.DataHoraEmissao, true, true));
            campos.Add(new CampoInstrucaoSQL("NUM_USUARIO", rz.NumeroUsuarioECF.ToString("000")));
            // The serial number is passed through SubstringEx(20) before it is stored.
            campos.Add(new CampoInstrucaoSQL("NUM_SERIE", rz.ECF.NumeroSerie.SubstringEx(20), true));
            // CFWIN_ID keeps the source report id, which ties the back-office row to the
            // cash-register record.
            campos.Add(new CampoInstrucaoSQL("CFWIN_ID", rz.Id));

            var comandos = new List<string>();
            comandos.Add(SQLUtil.ObterComandoSQL(tableName, campos, TiposComandoSQL.INSERT));

            // Rate rows are written only when at least one AliquotaIcms entry was counted in the
            // first pass.
            if (aliquotas > 0)
            {
                tableName = "ALIQUOTA_MAPA_ECF";
                // The returned value is treated as the last id of a block of aliquotas ids, and
                // the subtraction moves to the first one. Example: 3 rates and a returned 102 give
                // 102-(3-1) = 100, so the rows get 100, 101 and 102.
                int idProximaAliquota = Replicador.ComunicacaoRetaguarda.ObterProximoIdTabela(tableName, aliquotas);
                idProximaAliquota -= aliquotas - 1;

                // The second pass walks the same collection in the same order as the count, so the
                // number of rows equals the size of the id block.
                foreach (TotalizadorParcialReducaoZ tot in rz.TotalizadoresParciais)
                {
                    if (tot.TipoTotalizador != TiposTotalizadorParcialReducaoZ.AliquotaIcms)
                        continue;
                    // The header's field list is reused. Clearing it is required, otherwise each
                    // rate row would carry the header's columns as well.
                    campos.Clear();
                    campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
                    campos.Add(new CampoInstrucaoSQL("ALIQUOTA_MAPA_ECF_ID", idProximaAliquota++));
                    campos.Add(new CampoInstrucaoSQL("MAPA_RESUMO_ID", idResumo));
                    campos.Add(new CampoInstrucaoSQL("PER_ICMS", tot.Percentual));
                    campos.Add(new CampoInstrucaoSQL("VAL_ICMS", tot.BaseCalculo));
                    campos.Add(new CampoInstrucaoSQL("CFWIN_ID", tot.Id));
                    comandos.Add(SQLUtil.ObterComandoSQL(tableName, campos, TiposComandoSQL.INSERT));
                }
            }
        
            // The header and all its rate rows go out together in one transactional call. The rate
            // rows reference idResumo, so they depend on the header insert.
            Replicador.ComunicacaoRetaguarda.ExecutarComandosTransacionados(comandos);

        }

        /// <summary>
        /// Turns a manually entered sale into an in-memory Venda so that the ordinary sale path
        /// does the replication. The original record goes along as the third argument.
        /// </summary>
        private void processarVendaLancamentoManual(VendaLancamentoManual vendaLancamentoManual, TiposOperacaoReplicacao tipo, bool reprocessandoTarefaComFalha)
        {
            var venda = new Venda();
            venda.Id = vendaLancamentoManual.Id;
            venda.CPF_CNPJ_Consumidor = vendaLancamentoManual.CPF_CNPJ;
            // The total is rounded to 2 places. The single payment built below uses the same
            // rounded value, so payment and sale agree.
            venda.ValorTotalLiquido = Math.Round(vendaLancamentoManual.ValorTotal, 2);
            // The Caixa and PDV are built in memory and carry only the values copied here. The PDV
            // id is NumeroPDV cast to int.
            venda.Caixa = new Caixa { DataMovimento = vendaLancamentoManual.DataEmissao, Turno = vendaLancamentoManual.Turno, PDV = new PDV { Id = (int)vendaLancamentoManual.NumeroPDV } };
            // A manual sale has no ECF or CPU timestamps of its own, so the emission date fills
            // all three date fields.
            venda.DataHoraInicioOperacaoECF = vendaLancamentoManual.DataEmissao;
            venda.DataHoraInicioOperacaoCPU = vendaLancamentoManual.DataEmissao;
            venda.DataMovimentoECF = vendaLancamentoManual.DataEmissao;

            var pagamento = new Pagamento();
            pagamento.FormaPagamento = new FormaPagamento();
            // A manual sale is always recorded as one cash payment for the whole total.
            pagamento.FormaPagamento.Classe = ClassesFormaPagamento.Dinheiro;
            pagamento.Valor = Math.Round(vendaLancamentoManual.ValorTotal, 2);
            pagamento.Venda = venda;
            venda.Pagamentos.Add(pagamento);

            // ToList takes a snapshot of the items before the loop.
            foreach (var item in vendaLancamentoManual.Itens.ToList())
            {
                var itemVenda = new ItemVenda();
                itemVenda.ValorTotal = item.ValorTotal;
                itemVenda.PrecoUnitario = item.PrecoUnitario;
                // Convert.ToInt16 throws OverflowException for item numbers above 32767.
                itemVenda.NumeroItem = Convert.ToInt16(item.NumeroItem);
                itemVenda.Situacao = SituacoesItemVenda.Confirmado;
                itemVenda.Quantidade = item.Quantidade;
                // The reference is chosen in priority order: product, then service, then fuel.
                // Only the first one with a positive id is copied. An item with none of them gets
                // no reference.
                if (item.Produto != null && item.Produto.Id > 0)
                    itemVenda.Produto = item.Produto;
                else if (item.Servico != null && item.Servico.Id > 0)
                    itemVenda.Servico = item.Servico;
                else if (item.Combustivel != null && item.Combustivel.Id > 0)
                {
                    itemVenda.Combustivel = item.Combustivel;
                    itemVenda.Bico = item.Bico;
                    // A fuel item keeps its nozzle in every case. The automation fill-up is
                    // attached only when it has a positive id.
                    if (item.Abastecimento != null && item.Abastecimento.Id > 0)
                        itemVenda.AbastecimentoAutomacao = item.Abastecimento;
                }
                itemVenda.Venda = venda;
                venda.Itens.Add(itemVenda);
            }

            processarVenda(venda, tipo, vendaLancamentoManual, reprocessandoTarefaComFalha);
        }

        /// <summary>
        /// Overload for ordinary sales. It passes null where the manual-sale overload passes its
        /// source record.
        /// </summary>
        private void processarVenda(Venda venda, TiposOperacaoReplicacao tipo, bool reprocessandoTarefaComFalha)
        {
            processarVenda(venda, tipo, null, reprocessandoTarefaComFalha);
        }
        
        /// <summary>
        /// Builds the insert for the sale's fiscal note. Cancelled sales go to the _CANC table.
        /// Null is returned when the table is missing, an id is not positive, no note exists, or an
        /// exception occurs.
        /// </summary>
        private string montarQueryVendaObsFisc(int vendaId, int ecfConsumidorId,
                                               bool vendaCancelada)
        {
            string logMessage = null;
            string tableName = vendaCancelada ? "ECF_OBS_FISC_CANC" : "ECF_OBS_FISC";

            try
            {
                if (SQLUtil.VerificarExistenciaTabelaPFWin(tableName) && vendaId > 0 && ecfConsumidorId > 0)
                {
                    logMessage = string.Format("INFORMAÇÃO: Replicando a observação da venda para tabela {0}, venda id: {1} e ecf consumidor id: {2}", tableName, vendaId, ecfConsumidorId);

                    // Take(1) before SingleOrDefault makes several notes for one sale resolve to
                    // one of them instead of failing.
                    VendaObsFisc vendaObsFisc = Sistema.Sessao.QueryOver<VendaObsFisc>()
                                                       .Where(x => x.Venda != null && 
                                                                   x.Venda.Id == vendaId)
                                                       .Take(1).SingleOrDefault();

                    if (vendaObsFisc != null)
                    {
                        List<CampoInstrucaoSQL> campos = new List<CampoInstrucaoSQL>();
                        // A new id is drawn for the named table every time a command is built,
                        // whether or not that command is executed later.
                        campos.Add(new CampoInstrucaoSQL("ECF_OBS_FISC_ID", Replicador.ComunicacaoRetaguarda.ObterProximoIdTabela(tableName)));
                        campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
                        campos.Add(new CampoInstrucaoSQL("ECF_CONSUMIDOR_ID", ecfConsumidorId));
                        campos.Add(new CampoInstrucaoSQL("CFWIN_ID", vendaObsFisc.Id));
                        campos.Add(new CampoInstrucaoSQL("INF_CPL", vendaObsFisc.InformacaoComplementar, true));
                        campos.Add(new CampoInstrucaoSQL("INF_AD_FISCO", vendaObsFisc.InformacaoAdicionalFisco, true));

                        // Every return passes through finally, so the "replicating" message is
                        // logged even on success.
                        return SQLUtil.ObterComandoSQL(tableName, campos, TiposComandoSQL.INSERT, null);
                    }
                    
                    logMessage = string.Format("ATENÇÃO: O sistema não conseguiu recuperar a observação da venda id: {0} do ecf consumidor id: {1}", vendaId, ecfConsumidorId);
                }
                else
                {
                    logMessage = string.Format("ATENÇÃO: Ignorando tabela {0}, pois não existe no PFWin. Ou, o venda id: {1} ou ", tableName, vendaId) +
                                 string.Format("ecf consumidor id: {0} ou ambos estão zerados.", ecfConsumidorId);
                }
            }
            catch (Exception e)
            {
                logMessage = string.Format("Erro: encontrado problemas ao replicar '{0}' a observação da venda id: {1} do ecf consumidor id: {2}. {3}", tableName, vendaId, ecfConsumidorId, e.Message);
            }
            finally
            {
                // Each outcome overwrites logMessage, so finally logs one message: the last state
                // reached.
                if (!Util.IsNullOrEmpty(logMessage))
                    Util.GerarLog(TiposLog.ReplicacaoPDV, logMessage);
            }

            return null;

        }

        /// <summary>
        /// Builds the inserts for a sale's item discounts, one for each item that has one. It links
        /// the rows to the header id that montarQueryDescontoApp99 returned through its out parameter.
        /// </summary>
        private List<string> montarQueryItemDescontoApp99(Venda venda, int ecfConsumidorId, int desconto99EcfConsumidorId)
        {
            string logMessage = null;
            List<string> comandos = new List<string>();
            string tableName = "DESCONTO_ITEM_ECF_CONSUMIDOR_99";
            string tableNamePfWin = "DESC_ITEM_CONSUMIDOR_99";

            try
            {
                // The venda.Id and ecfConsumidorId checks need positive values, and so does the
                // sale's DescontoApp99 id.
                if (SQLUtil.VerificarExistenciaTabelaPFWin(tableName) && venda.Id > 0 && ecfConsumidorId > 0 && venda.DescontoApp99.Id > 0)
                {
                    logMessage = string.Format("INFORMAÇÃO: Replicando os itens desconto 99 da venda para tabela {0}, venda id: {1} e ecf consumidor id: {2}", tableName, venda.Id, ecfConsumidorId);

                    foreach (var iv in venda.Itens)
                    {
                        // Without Take(1), SingleOrDefault in NHibernate throws when an item has
                        // several discount rows. That exception ends in the catch and returns
                        // null.
                        ItemDescontoApp99 itemDesconto99Venda = Sistema.Sessao.QueryOver<ItemDescontoApp99>()
                                                              .Where(x => x.ItemVenda != null &&
                                                                          x.ItemVenda.Id == iv.Id)
                                                              .SingleOrDefault();

                        if (itemDesconto99Venda != null)
                        {
                            List<CampoInstrucaoSQL> campos = new List<CampoInstrucaoSQL>();
                            // The id is read from the DESC_ITEM_CONSUMIDOR_99 sequence, while the
                            // row is written to tableName.
                            campos.Add(new CampoInstrucaoSQL("DESC_ITEM_ECF_CONSUMIDOR_99_ID", Replicador.ComunicacaoRetaguarda.ObterProximoIdTabela(tableNamePfWin)));
                            campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
                            campos.Add(new CampoInstrucaoSQL("ECF_CONSUMIDOR_ID", ecfConsumidorId));
                            campos.Add(new CampoInstrucaoSQL("DESCONTO_ECF_CONSUMIDOR_99_ID", desconto99EcfConsumidorId));
                            campos.Add(new CampoInstrucaoSQL("PRODUCT_CODE", itemDesconto99Venda.ProductCode));
                            campos.Add(new CampoInstrucaoSQL("DISCOUNT_AMOUNT", itemDesconto99Venda.DiscountAmount));
                            campos.Add(new CampoInstrucaoSQL("STATION_DISCOUNT", itemDesconto99Venda.StationDiscount));
                            campos.Add(new CampoInstrucaoSQL("DISCOUNT_99", itemDesconto99Venda.Discount99));
                            campos.Add(new CampoInstrucaoSQL("PARTNERSHIP_FEE", itemDesconto99Venda.PartnershipFee));
                            campos.Add(new CampoInstrucaoSQL("ORDER_ITEM_ID", itemDesconto99Venda.OrderItemId));

                            comandos.Add(SQLUtil.ObterComandoSQL(tableName, campos, TiposComandoSQL.INSERT, null));
                            continue;
                        }

                        // For an item without a discount row, the message is set and the loop
                        // moves on to the next item.
                        logMessage = string.Format("ATENÇÃO: O sistema não conseguiu recuperar os itens desconto 99 da venda id: {0} do ecf consumidor id: {1}", venda.Id, ecfConsumidorId);
                    }
                    return comandos;
                }
                else
                {
                    logMessage = string.Format("ATENÇÃO: Ignorando tabela {0}, pois não existe no PFWin. Ou, o venda id: {1} ou ", tableName, venda.Id) +
                                 string.Format("ecf consumidor id: {0} ou ambos estão zerados.", ecfConsumidorId);
                }
            }
            catch (Exception e)
            {
                logMessage = string.Format("Erro: Encontrado problemas ao replicar o desconto 99 da venda id: {0} do ecf consumidor id: {1}. {2}", venda.Id, ecfConsumidorId, e.Message);
            }
            finally
            {
                if (!Util.IsNullOrEmpty(logMessage))
                    Util.GerarLog(TiposLog.ReplicacaoPDV, logMessage);
            }

            return null;
        }


        /// <summary>
        /// Builds the insert for a sale's discount header and returns its new id through
        /// desconto99EcfConsumidorId. Only discounts with a non-null OrderId are taken.
        /// </summary>
        private string montarQueryDescontoApp99(int vendaId, int ecfConsumidorId, out int desconto99EcfConsumidorId)
        {
            string logMessage = null;
            string tableName = "DESCONTO_ECF_CONSUMIDOR_99";
            string tableNamePfWin = "DESCONTO_ECF_99";

            try
            {
                if (SQLUtil.VerificarExistenciaTabelaPFWin(tableName) && vendaId > 0 && ecfConsumidorId > 0)
                {
                    logMessage = string.Format("INFORMAÇÃO: Replicando o desconto 99 da venda para tabela {0}, venda id: {1} e ecf consumidor id: {2}", tableName, vendaId, ecfConsumidorId);

                    DescontoApp99 descontoApp99 = Sistema.Sessao.QueryOver<DescontoApp99>()
                                                                .Where(x => x.OrderId != null && 
                                                                            x.Venda != null && x.Venda.Id == vendaId)
                                                                .Take(1).SingleOrDefault();

                    if (descontoApp99 != null)
                    {
                        List<CampoInstrucaoSQL> campos = new List<CampoInstrucaoSQL>();
                        // The out value is set before the command is built. The success path is
                        // the only one that hands back a non-zero id.
                        desconto99EcfConsumidorId = Replicador.ComunicacaoRetaguarda.ObterProximoIdTabela(tableNamePfWin);
                        campos.Add(new CampoInstrucaoSQL("DESCONTO_ECF_CONSUMIDOR_99_ID", desconto99EcfConsumidorId));
                        campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
                        campos.Add(new CampoInstrucaoSQL("ECF_CONSUMIDOR_ID", ecfConsumidorId));
                        campos.Add(new CampoInstrucaoSQL("CODIGO", descontoApp99.Codigo));
                        campos.Add(new CampoInstrucaoSQL("ORDER_ID", descontoApp99.OrderId));
                        // Both true flags are also passed for DAT_HORA_REDUCAO_Z, the other
                        // date-and-time column above.
                        campos.Add(new CampoInstrucaoSQL("DATA_HORA_MOVIMENTO", descontoApp99.DataHoraMovimento, true, true));

                        return SQLUtil.ObterComandoSQL(tableName, campos, TiposComandoSQL.INSERT, null);
                    }

                    logMessage = string.Format("ATENÇÃO: O sistema não conseguiu recuperar o desconto 99 da venda id: {0} do ecf consumidor id: {1}", vendaId, ecfConsumidorId);
                }
                else
                {
                    logMessage = string.Format("ATENÇÃO: Ignorando tabela {0}, pois não existe no PFWin. Ou, o venda id: {1} ou ", tableName, vendaId) +
                                 string.Format("ecf consumidor id: {0} ou ambos estão zerados.", ecfConsumidorId);
                }
            }
            catch (Exception e)
            {
                logMessage = string.Format("Erro: Encontrado problemas ao replicar o desconto 99 da venda id: {0} do ecf consumidor id: {1}. {2}", vendaId, ecfConsumidorId, e.Message);
            }
            finally
            {
                if (!Util.IsNullOrEmpty(logMessage))
                    Util.GerarLog(TiposLog.ReplicacaoPDV, logMessage);
            }

            // Every path that does not return a command reaches this point, so callers get 0 as
            // the linking id along with the null command.
            desconto99EcfConsumidorId = 0;
            return null;
        }

        /// <summary>
        /// Builds the insert for a person's phone number. Unlike the other helpers, each path logs
        /// at once instead of in a finally block.
        /// </summary>
        private string montarQueryTelefone(Telefone telefone)
        {
            string logMessage = null;
            string tableName = "TELEFONE";

            try
            {
                if (SQLUtil.VerificarExistenciaTabelaPFWin(tableName) && telefone.Id > 0)
                {
                    logMessage = string.Format("INFORMAÇÃO: Replicando telefone para a tabela {0}, pessoa id: {1}", tableName, telefone.Pessoa.Id);
                    Util.GerarLog(TiposLog.ReplicacaoPDV, logMessage);

                    if (telefone != null)
                    {
                        // FONE_ID takes the record's own PFWinId. No new id is drawn from the back
                        // office here.
                        var campos = new List<CampoInstrucaoSQL>
                        {
                            new CampoInstrucaoSQL("FONE_ID", telefone.PFWinId),
                            new CampoInstrucaoSQL("EMPRESA_PESSOA_ID", Replicador.RegistroConexaoAtual.IdEmpresa),
                            new CampoInstrucaoSQL("NUM_TELEFONE", telefone.NumeroTelefone, true ),
                            new CampoInstrucaoSQL("TIPO_TELEFONE", telefone.TipoTelefone),
                            new CampoInstrucaoSQL("OBSERVACAO", telefone.Observacao, true),
                            new CampoInstrucaoSQL("PESSOA_ID", telefone.Pessoa.Id)
                        };

                        return SQLUtil.ObterComandoSQL(tableName, campos, TiposComandoSQL.INSERT, null);
                    }

                    logMessage = string.Format("ATENÇÃO: Não foi encontrado telefone para a pessoa id {0}.", telefone.Pessoa.Id);
                    Util.GerarLog(TiposLog.ReplicacaoPDV, logMessage);
                }
                else
                {
                    logMessage = string.Format("ATENÇÃO: Ignorando replicação do telefone, pois a tabela " + tableName + " não existe" +
                                                " no PFWin ou o ID da pessoa é inválido.");
                    Util.GerarLog(TiposLog.ReplicacaoPDV, logMessage);
                }
            }
            catch (Exception e)
            {
                // The failure is logged and null is returned, so callers see the same result as
                // for a skipped phone.
                logMessage = string.Format("Erro ao tentar replicar telefone para pessoa id {0}. Erro: {1}", telefone.Pessoa.Id, e.Message);
                Util.GerarLog(TiposLog.ReplicacaoPDV, logMessage);
            }

            return null;
        }

        #endregion
    }
}
