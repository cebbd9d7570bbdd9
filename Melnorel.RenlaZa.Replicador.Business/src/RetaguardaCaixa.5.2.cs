/*
 * Replicates cash-register records into the back-office database through
 * Replicador.ComunicacaoRetaguarda, using the company of Replicador.RegistroConexaoAtual.
 * processarReducaoZ first checks that a Z reading has an ECF and that no MAPA_RESUMO row with the
 * same company, ECF, Z counter and movement date exists. It then builds one summary insert plus
 * one ALIQUOTA_MAPA_ECF insert per ICMS rate totalizer, and runs them together as one transaction.
 * processarVendaLancamentoManual turns a manual entry into an in-memory Venda paid fully in cash
 * and passes it, with the entry, to the four-argument processarVenda overload. The three-argument
 * overload also calls that overload, passing null for the entry.
 */
#region Referências

using FirebirdSql.Data.FirebirdClient;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Timers;
using System.Xml.Serialization;
using System.Data.SqlClient;

#endregion

namespace Melnorel.RenlaZa.Replicador.Business
{
    /// <summary>
    /// Classe que processa a retaguarda do sistema Caixa Fácil
    /// </summary>
    public partial class RetaguardaCaixa
    {
        #region Métodos Privados

        /// <summary>
        /// Método que realiza a inclusão de uma redução z na retaguarda.
        /// </summary>
        /// <param name="rz">Instância da classe redução z.</param>
        /// <param name="tipo">Tipo de inclusão</param>
        private void processarReducaoZ(ReducaoZ rz, TiposOperacaoReplicacao tipo)
        {
            // Manutenção ou exclusão não possuem tratamento para esta operação
            if (tipo == TiposOperacaoReplicacao.ManutencaoRegistro || tipo == TiposOperacaoReplicacao.ExclusaoRegistro)
                return;

            int idECF;
            string tabela, criterio, cSql;
            DataSet ds;
            int idMapaResumo;
            List<CampoInstrucaoSQL> campos;
            // Counts AliquotaICMS totalizers in the first pass, so the right size of ID range can
            // be reserved before the rate rows are built.
            int contQtdTotais = 0;
            // All totals start at zero, so a totalizer type missing from the Z reading is written
            // as 0 rather than being left out of the insert.
            double vlrCancelado = 0;
            double vlrCanceladoISS = 0;
            double vlrDesconto = 0;
            double vlrDescontoISS = 0;
            double vlrAcrescimo = 0;
            double vlrIsencao = 0;
            double vlrSubstituicao = 0;
            double vlrNaoIncidencia = 0;
            double vlrSrv = 0;
            List<string> comandos;

            // Without a linked ECF there is no ECF_ID to resolve or store, so the reading is
            // skipped with a consistency warning and nothing is written.
            if (rz.ECF == null || rz.ECF.Id <= 0)
            {
                registrarAviso(TipoRegistroEvento.AvisoConsistencia,
                    "Cancelada tentativa de replicar Redução Z sem ECF vinculado. Id = " + rz.Id.ToString());
                return;
            }

            // Obtém o ID do ECF utilizado
            idECF = obterIdECF_PFWin(rz.ECF, true);

            // 1) Inclusão do mapa resumo na retaguarda 
            tabela = "MAPA_RESUMO";

            // The duplicate key is company, ECF, Z counter and movement date. The date is
            // formatted as yyyy-MM-dd inside quotes and all values are placed straight into the
            // SQL text.
            criterio = String.Format("WHERE EMPRESA_ID = {0} AND ECF_ID = {1} AND NUM_CONTADORZ = {2} AND DAT_MOVIMENTO = '{3:yyyy-MM-dd}'",
                Replicador.RegistroConexaoAtual.IdEmpresa, idECF, rz.ContadorReducaoZ, rz.DataMovimento);

            // FIRST 1 is Firebird's row-limit syntax. Only existence matters here, so one ID is
            // enough.
            cSql = String.Format("SELECT FIRST 1 MAPA_RESUMO_ID FROM {0} {1}", tabela, criterio);

            ds = Replicador.ComunicacaoRetaguarda.ObterDados(cSql);

            // A returned ID greater than zero means the reading was already replicated. The method
            // warns and returns before any new table ID is reserved.
            if ((!Util.IsEmpty(ds) && !Util.IsEmpty(ds.Tables[0]) && ds.Tables[0].Rows[0].Field<int>(0) > 0))
            {
                registrarAviso(TipoRegistroEvento.AvisoConsistencia,
                    "Cancelada tentativa de incluir linha em duplicidade na tabela " + tabela + " - Critério: " + criterio);
                return;
            }

            // The summary ID is reserved only after the duplicate check, and it is reused below as
            // the foreign key of every rate row.
            idMapaResumo = Replicador.ComunicacaoRetaguarda.ObterProximoIdTabela(tabela);

            campos = new List<CampoInstrucaoSQL>();

            campos.Clear();
            campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
            campos.Add(new CampoInstrucaoSQL("MAPA_RESUMO_ID", idMapaResumo));
            campos.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO", rz.DataMovimento));
            // Padded to three digits, so ECF number 7 is stored as "007".
            campos.Add(new CampoInstrucaoSQL("NUM_ECF", rz.NumeroECF.ToString("000"), true));
            campos.Add(new CampoInstrucaoSQL("ECF_ID", idECF));
            campos.Add(new CampoInstrucaoSQL("GT_FINAL", rz.TotalGeral));
            campos.Add(new CampoInstrucaoSQL("NUM_CONTADORZ", rz.ContadorReducaoZ));
            campos.Add(new CampoInstrucaoSQL("NUM_REDUCOES_RESTANTES", rz.NumeroReducoesRestantes));
            campos.Add(new CampoInstrucaoSQL("VAL_BRUTO", rz.TotalVendaBruta));
            
            // Aqui devemos preencher os demais buscando do array de totalizadores parciais:
            // VAL_CANCELADO, VAL_DESCONTO, VAL_ACRESCIMO, VAL_ISENCAO, VAL_SUBSTITUICAO, VAL_NAO_INCIDENCIA

            if (!Util.IsNullOrEmpty(rz.TotalizadoresParciais))
            {
                // First pass over the totalizers: it fills the value variables and counts the rate
                // rows. The rate rows themselves are built in a second pass further down.
                foreach (TotalizadorParcialReducaoZ t in rz.TotalizadoresParciais)
                {
                    switch (t.TipoTotalizador)
                    {
                        // Single-value types are assigned, not added, so if the same type appears
                        // twice, the last occurrence wins.
                        case TiposTotalizadorParcialReducaoZ.Cancelamento:
                            // Cancelamento
                            vlrCancelado = t.ValorTotalizador;
                            break;
                        case TiposTotalizadorParcialReducaoZ.CancelamentoISS:
                            // Cancelamento de ISS
                            vlrCanceladoISS = t.ValorTotalizador;
                            break;
                        case TiposTotalizadorParcialReducaoZ.Desconto:
                            // Desconto
                            vlrDesconto = t.ValorTotalizador;
                            break;
                        case TiposTotalizadorParcialReducaoZ.DescontoISS:
                            // Desconto de ISS
                            vlrDescontoISS = t.ValorTotalizador;
                            break;
                        case TiposTotalizadorParcialReducaoZ.Isencao:
                            // Isenções
                            vlrIsencao = t.ValorTotalizador;
                            break;
                        case TiposTotalizadorParcialReducaoZ.Substituicao:
                            // Substituição tributária
                            vlrSubstituicao = t.ValorTotalizador;
                            break;
                        case TiposTotalizadorParcialReducaoZ.NaoIncidencia:
                            // Não incidência
                            vlrNaoIncidencia = t.ValorTotalizador;
                            break;
                        case TiposTotalizadorParcialReducaoZ.AliquotaICMS:
                            // Registro da alíquota
                            contQtdTotais++;
                            break;
                        case TiposTotalizadorParcialReducaoZ.Acrescimo:
                            // Acréscimos
                            vlrAcrescimo = t.ValorTotalizador;
                            break;
                        // These three ISS types are added into one service total, which is rounded
                        // to two decimals after each step. For example, 12.34 + 5.666 gives
                        // 18.006, which rounds to 18.01.
                        case TiposTotalizadorParcialReducaoZ.SubstituicaoISS:
                        case TiposTotalizadorParcialReducaoZ.IsencaoISS:
                        case TiposTotalizadorParcialReducaoZ.NaoIncidenciaISS:
                            // ISS
                            vlrSrv = Math.Round(vlrSrv + t.ValorTotalizador, 2);
                            break;
                        // For this type the base of calculation is added instead of
                        // ValorTotalizador, into the same service total.
                        case TiposTotalizadorParcialReducaoZ.ValorIssBaseCalculo:
                            // Valor tributado
                            vlrSrv = Math.Round(vlrSrv + t.BaseCalculo, 2);
                            break;
                    }
                }
            }

            // The ISS cancellation and ISS discount have no column of their own. They only reduce
            // VAL_LIQUIDO below.
            campos.Add(new CampoInstrucaoSQL("VAL_CANCELADO", vlrCancelado));
            campos.Add(new CampoInstrucaoSQL("VAL_DESCONTO", vlrDesconto));
            campos.Add(new CampoInstrucaoSQL("VAL_ISENCAO", vlrIsencao));
            campos.Add(new CampoInstrucaoSQL("VAL_SUBSTITUICAO", vlrSubstituicao));
            campos.Add(new CampoInstrucaoSQL("VAL_NAO_INCIDENCIA", vlrNaoIncidencia));
            campos.Add(new CampoInstrucaoSQL("VAL_ACRESCIMO", vlrAcrescimo));

            // COO and CCF are padded to six digits, so 1234 becomes "001234".
            campos.Add(new CampoInstrucaoSQL("NUM_COO_FINAL", rz.ContadorOrdemOperacao.ToString("000000"), true));
            campos.Add(new CampoInstrucaoSQL("NUM_CCF_FINAL", rz.ContadorCupomFiscal.ToString("000000"), true));
            campos.Add(new CampoInstrucaoSQL("VAL_SERVICO", vlrSrv));
            // Net value is the gross total minus discounts, cancellations and service. For
            // example, 1000 − 20 − 30 − 5 − 0 − 100 = 845.00.
            campos.Add(new CampoInstrucaoSQL("VAL_LIQUIDO", Math.Round(rz.TotalVendaBruta - vlrDesconto - vlrCancelado - vlrDescontoISS - vlrCanceladoISS - vlrSrv, 2)));
            campos.Add(new CampoInstrucaoSQL("CONTADOR_REINICIO_OPERACAO", rz.ContadorReinicioOperacao));
            campos.Add(new CampoInstrucaoSQL("DAT_HORA_REDUCAO_Z", rz.DataHoraEmissao, true, isDateTime: true));
            campos.Add(new CampoInstrucaoSQL("NUM_USUARIO", rz.NumeroUsuarioECF.ToString("000")));
            campos.Add(new CampoInstrucaoSQL("NUM_SERIE", Util.SubstringEx(rz.ECF.NumeroSerie, 20), true));
            // Stores the source record's ID, linking the back-office row to the originating Z
            // reading.
            campos.Add(new CampoInstrucaoSQL("CFWIN_ID", rz.Id));

            comandos = new List<string>();

            // The summary insert is added first, so in the transaction it comes before the rate
            // rows that reference idMapaResumo.
            comandos.Add(obterComandoSQL(tabela, campos));

            if (contQtdTotais > 0)
            {
                // 2) Inserção das alíquotas associadas ao mapa resumo (ECF)
                tabela = "ALIQUOTA_MAPA_ECF";

                // Asks for a range of contQtdTotais IDs in one call instead of one call per rate.
                int idAliquota = Replicador.ComunicacaoRetaguarda.ObterProximoIdTabela(tabela, contQtdTotais);

                // Como será inserido multiplos registros com a mesma chamada de execução
                // temos que acertar o ID para casar com o primeiro da faixa que foi retornado
                // no método de obtenção
                idAliquota = idAliquota - (contQtdTotais - 1);

                // Second pass in the same order as the count, so exactly contQtdTotais rows use up
                // the reserved range.
                foreach (TotalizadorParcialReducaoZ t in rz.TotalizadoresParciais)
                {
                    if (t.TipoTotalizador == TiposTotalizadorParcialReducaoZ.AliquotaICMS)
                    {
                        // The field list is reused, so it must be cleared, or the summary columns
                        // would be carried into each rate insert.
                        campos.Clear();
                        campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
                        campos.Add(new CampoInstrucaoSQL("ALIQUOTA_MAPA_ECF_ID", idAliquota++));
                        campos.Add(new CampoInstrucaoSQL("MAPA_RESUMO_ID", idMapaResumo));
                        campos.Add(new CampoInstrucaoSQL("PER_ICMS", t.Percentual));
                        // VAL_ICMS takes the totalizer's base of calculation, not
                        // ValorTotalizador.
                        campos.Add(new CampoInstrucaoSQL("VAL_ICMS", t.BaseCalculo));
                        campos.Add(new CampoInstrucaoSQL("CFWIN_ID", t.Id));

                        comandos.Add(obterComandoSQL(tabela, campos));
                    }
                }

                
            }
            // Executa todos os comandos montados em uma única transação
            Replicador.ComunicacaoRetaguarda.ExecutarComandosTransacionados(comandos);
        }


        /// <summary>
        /// Método que realiza a inclusão de uma venda na base da retaguarda.
        /// </summary>
        /// <param name="vendaLancamentoManual">Instância de uma venda a ser incluída na retaguarda.</param>
        /// <param name="tipo">Tipo de inclusão</param>
        private void processarVendaLancamentoManual(VendaLancamentoManual vendaLancamentoManual, TiposOperacaoReplicacao tipo, bool reprocessandoTarefaComFalha)
        {
            // Builds a sale in memory only. It takes the manual entry's Id so the downstream
            // processing sees the same identifier.
            Venda vnd = new Venda();
            vnd.Id = vendaLancamentoManual.Id;
            vnd.CPF_CNPJ_Consumidor = vendaLancamentoManual.CPF_CNPJ;
            // Rounded to two decimals. The same rounded value is used for the single payment
            // below, so payment and sale total match.
            vnd.ValorTotalLiquido = Math.Round(vendaLancamentoManual.ValorTotal, 2);
            // The manual entry has no cash session of its own, so a Caixa is built from its date
            // and shift, with the PDV identified by NumeroPDV cast to int.
            vnd.Caixa = new Caixa { 
                DataMovimento = vendaLancamentoManual.DataEmissao,
                Turno = vendaLancamentoManual.Turno,
                PDV = new PDV { Id = (int)vendaLancamentoManual.NumeroPDV } 
            };
            // The entry carries only one date, so the CPU start, ECF start and ECF movement dates
            // all use the emission date.
            vnd.DataHoraInicioOperacaoCPU = vendaLancamentoManual.DataEmissao;
            vnd.DataHoraInicioOperacaoECF = vendaLancamentoManual.DataEmissao;
            vnd.DataMovimentoECF = vendaLancamentoManual.DataEmissao;

            // The whole amount is recorded as one cash (Dinheiro) payment. Any other payment split
            // is not represented.
            Pagamento p = new Pagamento();
            p.FormaPagamento = new FormaPagamento();
            p.FormaPagamento.Classe = ClassesFormaPagamento.Dinheiro;
            p.Valor = Math.Round(vendaLancamentoManual.ValorTotal, 2);
            p.Venda = vnd;

            vnd.Pagamentos.Add(p);

            // Percorre os itens que foram salvos no lançamento manual e inclui na venda
            foreach (ItemVendaLancamentoManual iItemLM in vendaLancamentoManual.Itens.ToList())
            {
                ItemVenda iVnd = new ItemVenda();
                iVnd.ValorTotal = iItemLM.ValorTotal;
                iVnd.PrecoUnitario = iItemLM.PrecoUnitario;
                // Convert.ToInt16 throws OverflowException when the item number is outside the
                // short range.
                iVnd.NumeroItem = Convert.ToInt16(iItemLM.NumeroItem);
                iVnd.Situacao = SituacoesItemVenda.Vendido;
                iVnd.Quantidade = iItemLM.Quantidade;

                // Only one link is set, in priority order: product, then service, then fuel. An
                // item with none of them valid is added with no product, service or fuel.
                if (iItemLM.Produto != null && iItemLM.Produto.Id > 0)
                    iVnd.Produto = iItemLM.Produto;
                else if (iItemLM.Servico != null && iItemLM.Servico.Id > 0)
                    iVnd.Servico = iItemLM.Servico;
                else if (iItemLM.Combustivel != null && iItemLM.Combustivel.Id > 0)
                {
                    iVnd.Combustivel = iItemLM.Combustivel;
                    iVnd.Bico = iItemLM.Bico;

                    // A fuelling record is attached only to fuel items, and only when it has a
                    // positive Id.
                    if (iItemLM.Abastecimento != null && iItemLM.Abastecimento.Id > 0)
                        iVnd.AbastecimentoAutomacao = iItemLM.Abastecimento;
                }

                // Sets the back-reference, so each item and the sale point to each other before
                // processing.
                iVnd.Venda = vnd;
                vnd.Itens.Add(iVnd);
            }

            // The original manual entry is passed along with the built sale. The tipo value is
            // forwarded without being checked here.
            processarVenda(vnd, tipo, vendaLancamentoManual, reprocessandoTarefaComFalha);

        }


        /// <summary>
        /// Método que realiza a inclusão de uma venda na base da retaguarda.
        /// </summary>
        /// <param name="venda">Instância de uma venda a ser incluída na retaguarda.</param>
        /// <param name="tipo">Tipo de inclusão</param>
        /// <param name="reprocessandoTarefaComFalha">True indica que a tarefa está sendo reprocessada após uma falha.</param>
        private void processarVenda(Venda venda, TiposOperacaoReplicacao tipo, bool reprocessandoTarefaComFalha)
        {
            // Passes null where the manual entry would go, so this path carries no
            // VendaLancamentoManual.
            processarVenda(venda, tipo, null, reprocessandoTarefaComFalha);
        }

        #endregion
    }
}
