/*
 * Writers of the sale path (till -> back office) that the sale's own writer (processarVenda,
 * RetaguardaCaixa.Venda.cs) and the dispatcher (Processar, RetaguardaCaixa.Despacho.cs) call: the sale's fiscal
 * document with its items and payments (ECF_CONSUMIDOR, ITEM_/PAGAMENTO_ECF_CONSUMIDOR, or their _CANC
 * tables, in the columns the cancellation path copies and Business.Venda.RecuperarVendasSelectDiretoPFWin
 * reads), its status in the back office (StatusNfPfWin, the values CaixaRetaguarda reads back), the
 * fuelling of the automation, the stock taken from a stock location, and the tasks the till queues after
 * the sale (client swap, card detail, payment swap, document update, skipped NFC-e number, voucher, link
 * to the invoice). ABASTECIMENTO_AUTOMACAO, MOVIMENTO_LOCAL_ESTOQUE, SITUACAO_NUMERO_PULADO_NFCE and
 * VALE_GERADO are named by no reader: they take the till's own columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnorel.RenlaZa.Business;
using Melnorel.RenlaZa.Data;
using Melnorel.RenlaZa.Data.Enum;
using Caixa = Melnorel.RenlaZa.Data.Caixa;

namespace Melnorel.RenlaZa.Replicador.Business
{
    public partial class RetaguardaCaixa
    {
        /// <summary>
        /// Monta o INSERT do documento fiscal da venda (ou da nota manual informada por número e série) na tabela
        /// informada (ECF_CONSUMIDOR ou ECF_CONSUMIDOR_CANC), com seus itens e, para o documento da própria venda,
        /// seus pagamentos. Retorna o ID do documento na retaguarda.
        /// </summary>
        private int replicarDocumentoFiscal(Venda venda, List<ItemVenda> itensProduto, long numero, string serie, ref List<string> comandosSQL,
            bool abastecimentoNaoExclusivo, string tabela, int idCupomVinculado, bool isCliche_ECF_CHAVE_ACESSO, bool reprocessandoTarefaComFalha)
        {
            // The id comes from the ECF_CONSUMIDOR generator for both tables: a cancellation moves the row with its id.
            int idCupom = Replicador.ComunicacaoRetaguarda.ObterProximoIdTabela("ECF_CONSUMIDOR");
            List<CampoInstrucaoSQL> campos = new List<CampoInstrucaoSQL>();
            campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
            campos.Add(new CampoInstrucaoSQL("ECF_CONSUMIDOR_ID", idCupom));
            // Every movement date in this file passes the flags (true, false), and every date-time
            // passes (true, true), as DAT_EMISSAO does below; keep the same pair when adding a
            // date column.
            campos.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO", venda.Caixa.DataMovimento, true, false));
            campos.Add(new CampoInstrucaoSQL("TURNO_ID", venda.Caixa.Turno));
            campos.Add(new CampoInstrucaoSQL("PDV_ID", venda.Caixa.NumeroPDV));
            // The emission time is the fiscal document's closing CPU time only when a document
            // exists and that time's year is after 2000; otherwise the sale's start time is used.
            // A document never closed keeps DateTime's default year 1, so it falls back to
            // DataHoraInicioOperacaoCPU.
            campos.Add(new CampoInstrucaoSQL("DAT_EMISSAO", (venda.DocumentoFiscal != null && venda.DocumentoFiscal.DataHoraCPUEncerramento.Year > 2000) ?
                venda.DocumentoFiscal.DataHoraCPUEncerramento : venda.DataHoraInicioOperacaoCPU, true, true));
            // ECF columns are written only for a sale with an ECF whose Id is positive. The serial
            // is cut to 20 characters, and the ECF number is zero-padded to three digits: ECF 7
            // becomes "007".
            if (venda.ECF != null && venda.ECF.Id > 0)
            {
                campos.Add(new CampoInstrucaoSQL("ECF_ID", obterIdECF_PFWin(venda.ECF, true)));
                campos.Add(new CampoInstrucaoSQL("NUM_SERIE", Util.SubstringEx(venda.ECF.NumeroSerie, 20), true));
                campos.Add(new CampoInstrucaoSQL("NUM_ECF", venda.ECF.NumeroECF.ToString("000"), true));
            }
            // The COO is padded to six digits, so 1234 is written as "001234". A zero COO writes
            // no NUM_COO at all.
            if (venda.NumeroCOO > 0)
                campos.Add(new CampoInstrucaoSQL("NUM_COO", venda.NumeroCOO.ToString("000000"), true));
            // A positive number marks the manual note. NUM_NF and SERIE then come from the
            // arguments, and the sale's own model, key and status are not written. With zero or a
            // negative number, those columns come from the sale's fiscal document instead.
            if (numero > 0)
            {
                campos.Add(new CampoInstrucaoSQL("NUM_NF", numero.ToString(), true));
                campos.Add(new CampoInstrucaoSQL("SERIE", serie, true));
            }
            else
                campos.AddRange(obterCamposDocumentoFiscalVenda(venda));

            // The header's employee is the attendant of the sale's first item. Each item row below
            // writes its own attendant.
            Funcionario atendente = Melnorel.RenlaZa.Business.Venda.ObterAtendenteReferentePrimeiroItemVenda(venda);
            if (atendente != null && atendente.Id > 0)
                campos.Add(new CampoInstrucaoSQL("FUNCIONARIO_ID", atendente.Id));
            // The same helper feeds the client-swap UPDATE, so the columns inserted here and those
            // updated later stay the same set.
            campos.AddRange(obterCamposClienteVenda(venda));
            // Only the digits are kept, capped at 14: "123.456.789-01" becomes "12345678901". A
            // blank value writes no NUM_CPF_CNPJ.
            if (!Util.IsNullOrTrimEmpty(venda.CPF_CNPJ_Consumidor))
                campos.Add(new CampoInstrucaoSQL("NUM_CPF_CNPJ", Util.SubstringEx(Util.ObterApenasNumeros(venda.CPF_CNPJ_Consumidor), 14), true));
            // The invoice-link columns are appended to the header by the same helper that
            // processarVinculoVendaNF uses for its later UPDATE.
            preencherVinculoNFRequisicao(venda, ref campos);
            campos.Add(new CampoInstrucaoSQL("VAL_TOTAL", venda.ValorTotalLiquido));
            campos.Add(new CampoInstrucaoSQL("CFWIN_ID", venda.Id));
            // With the flag set, MODELO "01" is added only for a numbered note. In that case
            // obterCamposDocumentoFiscalVenda was not called, so MODELO is not written twice. The
            // CCF is padded to six digits, and the covered coupon's id is written when it is
            // positive.
            if (isCliche_ECF_CHAVE_ACESSO)
            {
                if (numero > 0)
                    campos.Add(new CampoInstrucaoSQL("MODELO", "01", true));
                if (venda.NumeroCCF > 0)
                    campos.Add(new CampoInstrucaoSQL("NUM_CCF", venda.NumeroCCF.ToString("000000"), true));
                if (idCupomVinculado > 0)
                    campos.Add(new CampoInstrucaoSQL("ECF_CONSUMIDOR_ID_ACOBERTADO", idCupomVinculado));
            }
            // The header command enters the list ahead of its items and payments. Each of those
            // rows carries idCupom as ECF_CONSUMIDOR_ID.
            comandosSQL.Add(SQLUtil.ObterComandoSQL(tabela, campos, TiposComandoSQL.INSERT, String.Empty));

            //  Itens do documento
            if (!Util.IsNullOrEmpty(itensProduto))
            {
                // One call reserves a block sized to the item count, and its result is treated as
                // the block's last id.
                int idItem = Replicador.ComunicacaoRetaguarda.ObterProximoIdTabela("ITEM_ECF_CONSUMIDOR", itensProduto.Count);
                // This step turns the returned last id into the first. With 3 items and a result
                // of 105, idItem starts at 103, and the items get 103, 104 and 105.
                idItem -= (itensProduto.Count - 1);
                // This is read once for the whole document. When true, no item row gets
                // VAL_DESC_ACRES.
                bool descontoAcrescimoSomenteLeitura = ValidaDescAcresReadOnlyPFwin();
                foreach (ItemVenda item in itensProduto)
                {
                    campos.Clear();
                    campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
                    campos.Add(new CampoInstrucaoSQL("ECF_CONSUMIDOR_ID", idCupom));
                    campos.Add(new CampoInstrucaoSQL("ITEM_ECF_CONSUMIDOR_ID", idItem++));
                    // Only one reference column is written, checked in this order: product, then
                    // service, then fuel. An item with none of the three positive gets no
                    // reference column.
                    if (item.Produto != null && item.Produto.Id > 0)
                        campos.Add(new CampoInstrucaoSQL("PRODUTO_ID", item.Produto.Id));
                    else if (item.Servico != null && item.Servico.Id > 0)
                        campos.Add(new CampoInstrucaoSQL("SERVICO_ID", item.Servico.Id));
                    else if (item.Combustivel != null && item.Combustivel.Id > 0)
                        campos.Add(new CampoInstrucaoSQL("COMBUSTIVEL_ID", item.Combustivel.Id));
                    // Tax percentage, ICMS reduction, quantity and unit price are written for
                    // every item, whatever its kind.
                    campos.Add(new CampoInstrucaoSQL("PER_ICMS", item.PercentualImposto));
                    campos.Add(new CampoInstrucaoSQL("PER_RED_ICMS", item.PercentualReducaoICMS));
                    campos.Add(new CampoInstrucaoSQL("QTDE", item.Quantidade));
                    campos.Add(new CampoInstrucaoSQL("PRC_UNITARIO", item.PrecoUnitario));
                    // A special price is written only when positive. A zero leaves PRC_ESPECIAL
                    // out of the row.
                    if (item.PrecoEspecial > 0)
                        campos.Add(new CampoInstrucaoSQL("PRC_ESPECIAL", item.PrecoEspecial));
                    campos.Add(new CampoInstrucaoSQL("VAL_ITEM", item.ValorTotal));
                    // Surcharges are stored as negative and discounts as positive. A 2.50 discount
                    // writes 2.50, and a 2.50 surcharge writes -2.50.
                    if (!descontoAcrescimoSomenteLeitura)
                        campos.Add(new CampoInstrucaoSQL("VAL_DESC_ACRES", item.TipoDescontoAcrescimo == TiposDescontoAcrescimo.Acrescimo ? -item.ValorDescontoAcrescimo : item.ValorDescontoAcrescimo));
                    // CFOP is written only when it is not blank. CFWIN_ID carries the till's item
                    // id.
                    if (!Util.IsNullOrTrimEmpty(item.CFOP))
                        campos.Add(new CampoInstrucaoSQL("CFOP", item.CFOP, true));
                    campos.Add(new CampoInstrucaoSQL("CFWIN_ID", item.Id));
                    if (item.Atendente != null && item.Atendente.Id > 0)
                        campos.Add(new CampoInstrucaoSQL("FUNCIONARIO_ID", item.Atendente.Id));
                    // The item table follows the header table. ECF_CONSUMIDOR gives
                    // ITEM_ECF_CONSUMIDOR, and ECF_CONSUMIDOR_CANC gives ITEM_ECF_CONSUMIDOR_CANC.
                    // Ids come from the ITEM_ECF_CONSUMIDOR generator in both cases.
                    comandosSQL.Add(SQLUtil.ObterComandoSQL("ITEM_" + tabela, campos, TiposComandoSQL.INSERT, String.Empty));
                }
            }

            //  Pagamentos do documento da própria venda (a nota manual vinculada não os repete)
            List<Pagamento> pagamentos = (venda.Pagamentos != null) ? venda.Pagamentos.ToList() : null;
            // Payments are written only for the sale's own document (numero <= 0), only when it
            // has payments, and only when the back office has the PAGAMENTO_ table matching the
            // header table. If any check fails, the document goes without payment rows.
            if (numero <= 0 && !Util.IsNullOrEmpty(pagamentos) && SQLUtil.VerificarExistenciaTabelaPFWin("PAGAMENTO_" + tabela))
            {
                // This uses the same block reservation as the items, from the PGTO_ECF_CONSUMIDOR
                // generator. With 2 payments and a result of 40, the payments get 39 and 40.
                int idPagamento = Replicador.ComunicacaoRetaguarda.ObterProximoIdTabela("PGTO_ECF_CONSUMIDOR", pagamentos.Count);
                idPagamento -= (pagamentos.Count - 1);
                foreach (Pagamento pagamento in pagamentos)
                {
                    campos.Clear();
                    campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
                    campos.Add(new CampoInstrucaoSQL("ECF_CONSUMIDOR_ID", idCupom));
                    campos.Add(new CampoInstrucaoSQL("PGTO_ECF_CONSUMIDOR_ID", idPagamento++));
                    campos.Add(new CampoInstrucaoSQL("CFWIN_ID", pagamento.Id));
                    // FORMA_PAGAMENTO_VENDA_ID is written whenever a payment form object is
                    // present. Value and change are always written.
                    if (pagamento.FormaPagamento != null)
                        campos.Add(new CampoInstrucaoSQL("FORMA_PAGAMENTO_VENDA_ID", pagamento.FormaPagamento.Id));
                    campos.Add(new CampoInstrucaoSQL("VALOR", pagamento.Valor));
                    campos.Add(new CampoInstrucaoSQL("VALOR_TROCO", pagamento.ValorTroco));
                    comandosSQL.Add(SQLUtil.ObterComandoSQL("PAGAMENTO_" + tabela, campos, TiposComandoSQL.INSERT, String.Empty));
                }
            }

            // The returned id is the one written on the header and on every item and payment row
            // built above.
            return idCupom;
        }

        /// <summary>
        /// Modelo, número, série, chave de acesso (e número de série do SAT) do documento fiscal da venda,
        /// com a situação na retaguarda para NFC-e e NFS-e.
        /// </summary>
        private List<CampoInstrucaoSQL> obterCamposDocumentoFiscalVenda(Venda venda)
        {
            // A sale without a fiscal document yields an empty list. The two UPDATE callers skip
            // their command on an empty list, and the INSERT then goes without NUM_NF and MODELO.
            List<CampoInstrucaoSQL> campos = new List<CampoInstrucaoSQL>();
            if (venda.DocumentoFiscal == null)
                return campos;

            string modelo = null, serie = null, chaveAcesso = null;
            // Model codes by document type are "2D" for the fiscal coupon, "65" for NFC-e, "59"
            // for CF-e SAT, "55" for NF-e and "99" for NFS-e. Any other type leaves model, series
            // and key null, but the columns are still added.
            switch (venda.TipoDocumentoFiscal)
            {
                case TiposDocumentoFiscal.CupomFiscal:
                    modelo = "2D";
                    break;
                case TiposDocumentoFiscal.NFCe:
                    modelo = "65";
                    // Each branch casts the document to the class its type names and reads that
                    // class's series and access key. The coupon reads neither, and NFS-e reads
                    // only the series.
                    serie = (venda.DocumentoFiscal as NFCe).Serie;
                    chaveAcesso = (venda.DocumentoFiscal as NFCe).ChaveAcesso;
                    break;
                case TiposDocumentoFiscal.CFeSAT:
                    modelo = "59";
                    // Every "CFe" in the SAT key is removed, so "CFe" followed by digits keeps
                    // only the digits. A null key stays null through the ?. operator.
                    chaveAcesso = (venda.DocumentoFiscal as CFeSAT).ChaveAcessoVenda?.Replace("CFe", "");
                    // The SAT serial number is added only when the SAT data object is present.
                    if ((venda.DocumentoFiscal as CFeSAT).DadosSAT != null)
                        campos.Add(new CampoInstrucaoSQL("NUM_SERIE_SAT", (venda.DocumentoFiscal as CFeSAT).DadosSAT.NumeroSerie, true));
                    break;
                case TiposDocumentoFiscal.NFe:
                    modelo = "55";
                    serie = (venda.DocumentoFiscal as NFe).Serie;
                    chaveAcesso = (venda.DocumentoFiscal as NFe).ChaveAcesso;
                    break;
                case TiposDocumentoFiscal.NFSe:
                    modelo = "99";
                    serie = (venda.DocumentoFiscal as NFSe).Serie;
                    break;
            }
            // NUM_NF comes from NumeroIdentificacaoDocumento for every type, and MODELO, SERIE and
            // CHAVE_ACESSO follow even when null.
            campos.Add(new CampoInstrucaoSQL("NUM_NF", venda.DocumentoFiscal.NumeroIdentificacaoDocumento.ToString(), true));
            campos.Add(new CampoInstrucaoSQL("MODELO", modelo, true));
            campos.Add(new CampoInstrucaoSQL("SERIE", serie, true));
            campos.Add(new CampoInstrucaoSQL("CHAVE_ACESSO", chaveAcesso, true));
            // STATUS is written only for NFC-e and NFS-e. The other models insert or update
            // without a STATUS column from here.
            if (venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFCe || venda.TipoDocumentoFiscal == TiposDocumentoFiscal.NFSe)
                campos.Add(new CampoInstrucaoSQL("STATUS", converterSituacaoDocumentoFiscalParaPFWin(venda)));
            return campos;
        }

        /// <summary>
        /// Cliente, conveniado e veículo da venda, nas colunas do documento fiscal na retaguarda.
        /// </summary>
        private List<CampoInstrucaoSQL> obterCamposClienteVenda(Venda venda)
        {
            List<CampoInstrucaoSQL> campos = new List<CampoInstrucaoSQL>();
            // Client columns need a client with a positive Id, and both ids go in together.
            Pessoa cliente = venda.ObterPessoaVenda;
            if (cliente != null && cliente.Id > 0)
            {
                // The client's company id comes from ObterIdEmpresaClientes, taken apart from the
                // IdEmpresa written on the document itself.
                campos.Add(new CampoInstrucaoSQL("EMPRESA_PESSOA_ID", Replicador.RegistroConexaoAtual.ObterIdEmpresaClientes()));
                campos.Add(new CampoInstrucaoSQL("PESSOA_ID", cliente.Id));
            }
            // Each remaining column is independent and is written only when set: agreement holder
            // with a positive Id, non-blank texts, positive mileage.
            if (venda.Conveniado != null && venda.Conveniado.Id > 0)
                campos.Add(new CampoInstrucaoSQL("CONVENIADO_ID", venda.Conveniado.Id));
            if (!Util.IsNullOrTrimEmpty(venda.PlacaVeiculo))
                campos.Add(new CampoInstrucaoSQL("PLACA_ID", venda.PlacaVeiculo.Replace("-", ""), true));
            if (!Util.IsNullOrTrimEmpty(venda.MarcaVeiculo))
                campos.Add(new CampoInstrucaoSQL("MARCA", Util.SubstringEx(venda.MarcaVeiculo, 10), true));
            if (venda.Kilometragem > 0)
                campos.Add(new CampoInstrucaoSQL("KM", venda.Kilometragem));
            if (!Util.IsNullOrTrimEmpty(venda.Motorista))
                campos.Add(new CampoInstrucaoSQL("MOTORISTA", Util.SubstringEx(venda.Motorista, 20), true));
            return campos;
        }

        /// <summary>
        /// Filtro do documento fiscal da venda na retaguarda, como a venda o procura (empresa, PDV, venda e data do movimento).
        /// </summary>
        private string obterFiltroDocumentoFiscalVenda(Venda venda)
        {
            // The filter includes its own WHERE. It matches on company, PDV, till sale id and
            // movement date as 'yyyy-MM-dd', but not on shift. The three UPDATEs of the sale's
            // document use it.
            return string.Format("WHERE EMPRESA_ID={0} AND PDV_ID={1} AND CFWIN_ID={2} AND DAT_MOVIMENTO='{3:yyyy-MM-dd}'",
                Replicador.RegistroConexaoAtual.IdEmpresa, venda.Caixa.NumeroPDV, venda.Id, venda.Caixa.DataMovimento);
        }

        /// <summary>
        /// Baixa (ou, na venda cancelada, estorna) dos produtos vendidos de um local de estoque.
        /// </summary>
        private void tratarReplicacaoMovimentoLocalEstoque(Venda venda, List<ItemVenda> itensProduto, bool vendaCancelada, ref List<string> comandosSQL)
        {
            string tabela = "MOVIMENTO_LOCAL_ESTOQUE";
            // Only product items with a positive stock location count. Services, fuel and products
            // without a location are left out, and the method returns when none remain.
            List<ItemVenda> itensLocalEstoque = itensProduto.Where(i => i.Produto != null && i.Produto.Id > 0 && i.IdLocalEstoque > 0).ToList();
            if (itensLocalEstoque.Count <= 0)
                return;

            // A cancelled sale deletes the rows it had inserted, matched by the items' till ids.
            // Items 10 and 11 give "CFWIN_ID IN (10,11)". No new rows are inserted.
            if (vendaCancelada)
            {
                comandosSQL.Add(SQLUtil.ObterComandoSQL(tabela, new List<CampoInstrucaoSQL>(), TiposComandoSQL.DELETE,
                    string.Format("WHERE EMPRESA_ID={0} AND PDV_ID={1} AND DAT_MOVIMENTO='{2:yyyy-MM-dd}' AND CFWIN_ID IN ({3})", Replicador.RegistroConexaoAtual.IdEmpresa,
                    venda.Caixa.NumeroPDV, venda.Caixa.DataMovimento, string.Join(",", itensLocalEstoque.Select(i => i.Id)))));
                return;
            }

            // This is the same block reservation as the document items. The first id is the
            // returned value minus count - 1.
            int idMovimento = Replicador.ComunicacaoRetaguarda.ObterProximoIdTabela(tabela, itensLocalEstoque.Count);
            idMovimento -= (itensLocalEstoque.Count - 1);
            foreach (ItemVenda item in itensLocalEstoque)
            {
                List<CampoInstrucaoSQL> campos = new List<CampoInstrucaoSQL>();
                campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
                campos.Add(new CampoInstrucaoSQL("MOVIMENTO_LOCAL_ESTOQUE_ID", idMovimento++));
                campos.Add(new CampoInstrucaoSQL("LOCAL_ESTOQUE_ID", item.IdLocalEstoque));
                campos.Add(new CampoInstrucaoSQL("PRODUTO_ID", item.Produto.Id));
                campos.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO", venda.Caixa.DataMovimento, true, false));
                campos.Add(new CampoInstrucaoSQL("TURNO_ID", venda.Caixa.Turno));
                campos.Add(new CampoInstrucaoSQL("PDV_ID", venda.Caixa.NumeroPDV));
                // Here the item's attendant goes into PESSOA_ID, not into FUNCIONARIO_ID as on the
                // document item.
                if (item.Atendente != null && item.Atendente.Id > 0)
                    campos.Add(new CampoInstrucaoSQL("PESSOA_ID", item.Atendente.Id));
                campos.Add(new CampoInstrucaoSQL("QTDE", item.Quantidade));
                campos.Add(new CampoInstrucaoSQL("CFWIN_ID", item.Id));
                comandosSQL.Add(SQLUtil.ObterComandoSQL(tabela, campos, TiposComandoSQL.INSERT, String.Empty));
            }
        }

        /// <summary>
        /// Colunas do abastecimento da automação na retaguarda, com o ID reservado, o movimento do caixa e a data e hora da venda.
        /// </summary>
        private List<CampoInstrucaoSQL> obterCamposAbastecimentoAutomacao(int idRegistro, AbastecimentoAutomacao abastecimento, Caixa caixa, DateTime dataHora)
        {
            // Two times are kept: DAT_HORA is the fuelling's own time, and DAT_HORA_VENDA is the
            // time passed in by the caller. The movement date, shift and PDV come from the given
            // till.
            List<CampoInstrucaoSQL> campos = new List<CampoInstrucaoSQL>();
            campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
            campos.Add(new CampoInstrucaoSQL("ABASTECIMENTO_AUTOMACAO_ID", idRegistro));
            campos.Add(new CampoInstrucaoSQL("DAT_MOVIMENTO", caixa.DataMovimento, true, false));
            campos.Add(new CampoInstrucaoSQL("TURNO_ID", caixa.Turno));
            campos.Add(new CampoInstrucaoSQL("PDV_ID", caixa.NumeroPDV));
            campos.Add(new CampoInstrucaoSQL("DAT_HORA", abastecimento.DataHora, true, true));
            campos.Add(new CampoInstrucaoSQL("DAT_HORA_VENDA", dataHora, true, true));
            // Nozzle and fuel are written whenever their objects are present, without an Id check.
            // The employee needs a positive Id.
            if (abastecimento.Bico != null)
                campos.Add(new CampoInstrucaoSQL("BICO_ID", abastecimento.Bico.Id));
            if (abastecimento.Combustivel != null)
                campos.Add(new CampoInstrucaoSQL("COMBUSTIVEL_ID", abastecimento.Combustivel.Id));
            if (abastecimento.Funcionario != null && abastecimento.Funcionario.Id > 0)
                campos.Add(new CampoInstrucaoSQL("FUNCIONARIO_ID", abastecimento.Funcionario.Id));
            // The initial and final meter readings go to ENCERRANTE_INICIAL and ENCERRANTE.
            // ABASTECIMENTO_ID carries the automation's own id, and CFWIN_ID carries the till's
            // id.
            campos.Add(new CampoInstrucaoSQL("ENCERRANTE_INICIAL", abastecimento.EncerranteInicial));
            campos.Add(new CampoInstrucaoSQL("ENCERRANTE", abastecimento.EncerranteFinal));
            campos.Add(new CampoInstrucaoSQL("QTDE", abastecimento.Quantidade));
            campos.Add(new CampoInstrucaoSQL("PRC_UNITARIO", abastecimento.PrecoUnitario));
            campos.Add(new CampoInstrucaoSQL("VAL_TOTAL", abastecimento.ValorTotal));
            campos.Add(new CampoInstrucaoSQL("ABASTECIMENTO_ID", abastecimento.IdAbastecimentoNaAutomacao));
            campos.Add(new CampoInstrucaoSQL("CFWIN_ID", abastecimento.Id));
            return campos;
        }

        /// <summary>
        /// Situação do documento eletrônico da venda (NFC-e, NFS-e) na retaguarda (StatusNfPfWin); os demais documentos
        /// valem como emitidos, ou cancelados com a venda.
        /// </summary>
        private int converterSituacaoDocumentoFiscalParaPFWin(Venda venda)
        {
            // For NFC-e an authorised cancellation wins over the generation state. A note
            // authorised and later cancelled maps to Cancelada, and any generation state not
            // listed maps to Pendente.
            if (venda.DocumentoFiscal is NFCe nfce)
            {
                if (nfce.SituacaoAutorizacaoCancelamento == SituacoesAutorizacaoCancelamentoNFCe.Autorizado)
                    return (int)StatusNfPfWin.Cancelada;
                switch (nfce.SituacaoAutorizacaoGeracao)
                {
                    case SituacoesAutorizacaoGeracaoNFCe.Autorizada: return (int)StatusNfPfWin.Autorizada;
                    case SituacoesAutorizacaoGeracaoNFCe.Denegada: return (int)StatusNfPfWin.DenegadaUsoIndevido;
                    case SituacoesAutorizacaoGeracaoNFCe.Rejeitada: return (int)StatusNfPfWin.Recusada;
                    default: return (int)StatusNfPfWin.Pendente;
                }
            }
            // For NFS-e the RPS processing state decides: cancelled, processed or error. Every
            // other state maps to Pendente.
            if (venda.DocumentoFiscal is NFSe nfse)
            {
                switch (nfse.SituacaoProcessamentoRPS)
                {
                    case SituacoesProcessamentoRPS.Cancelada: return (int)StatusNfPfWin.Cancelada;
                    case SituacoesProcessamentoRPS.Processado: return (int)StatusNfPfWin.Autorizada;
                    case SituacoesProcessamentoRPS.Erro: return (int)StatusNfPfWin.Recusada;
                    default: return (int)StatusNfPfWin.Pendente;
                }
            }
            // Any other document follows the sale: either cancelled situation gives Cancelada, and
            // everything else gives Autorizada.
            return (int)((venda.Situacao == SituacoesVenda.Cancelada || venda.Situacao == SituacoesVenda.CanceladaAposEncerramento) ? StatusNfPfWin.Cancelada : StatusNfPfWin.Autorizada);
        }
        /// <summary>
        /// Troca do cliente de uma venda já finalizada (Cliente.TrocaClienteVenda.cs): cliente, conveniado e veículo no documento fiscal da venda
        /// e o cliente das notas a prazo da venda.
        /// </summary>
        private void processarTrocaClienteVenda(Venda venda, TiposOperacaoReplicacao tipo)
        {
            // All commands of a swap run together in one transaction at the end. When there is
            // nothing to update, nothing is sent.
            List<string> comandos = new List<string>();
            List<CampoInstrucaoSQL> campos = obterCamposClienteVenda(venda);
            if (campos.Count > 0)
                comandos.Add(SQLUtil.ObterComandoSQL("ECF_CONSUMIDOR", campos, TiposComandoSQL.UPDATE, obterFiltroDocumentoFiscalVenda(venda)));
            // Only payments whose on-account note has a requisition with a positive Id are
            // updated. Every other payment is skipped.
            foreach (Pagamento pagamento in venda.Pagamentos)
            {
                if (pagamento.DetalhePgtoNotaPrazo == null || pagamento.DetalhePgtoNotaPrazo.Requisicao == null || pagamento.DetalhePgtoNotaPrazo.Requisicao.Id <= 0)
                    continue;
                Requisicao requisicao = pagamento.DetalhePgtoNotaPrazo.Requisicao;
                campos = new List<CampoInstrucaoSQL>();
                campos.Add(new CampoInstrucaoSQL("EMPRESA_PESSOA_ID", Replicador.RegistroConexaoAtual.ObterIdEmpresaClientes()));
                campos.Add(new CampoInstrucaoSQL("PESSOA_ID", requisicao.Cliente.Id));
                if (requisicao.Conveniado != null && requisicao.Conveniado.Id > 0)
                    campos.Add(new CampoInstrucaoSQL("CONVENIADO_PESSOA_ID", requisicao.Conveniado.Id));
                // The note is found as tratarReplicacaoVinculoNFRequisicao finds it.
                string filtro = (requisicao.PFWinId > 0) ? string.Format("EMPRESA_ID={0} AND REQUISICAO_ID={1}", Replicador.RegistroConexaoAtual.IdEmpresa, requisicao.PFWinId) :
                    string.Format("EMPRESA_ID={0} AND DAT_MOVIMENTO='{1:yyyy-MM-dd}' AND TURNO_ID={2} AND PDV_ID={3} AND CFWIN_ID={4}", Replicador.RegistroConexaoAtual.IdEmpresa,
                    venda.Caixa.DataMovimento, venda.Caixa.Turno, venda.Caixa.NumeroPDV, requisicao.Id);
                // Each matching note gets its own UPDATE with the new client and, when present,
                // the new agreement holder.
                comandos.Add(SQLUtil.ObterComandoSQL("REQUISICAO", campos, TiposComandoSQL.UPDATE, filtro));
            }
            if (comandos.Count > 0)
                Replicador.ComunicacaoRetaguarda.ExecutarComandosTransacionados(comandos);
        }

        /// <summary>
        /// Alteração do detalhe do pagamento em cartão depois da operação: as parcelas em MOVIMENTO_CARTAO (CFWIN_ID_ORIGEM)
        /// recebem o cartão e a autorização, ou saem com a transação TEF desfeita. A inclusão vai com os pagamentos da operação
        /// (processarPagamentos).
        /// </summary>
        private void processarDetalhePgtoCartao(DetalhePagamentoCartao detalhe, TiposOperacaoReplicacao tipo)
        {
            // Only alterations are handled here, and every other operation type returns at once.
            if (tipo != TiposOperacaoReplicacao.Alteracao)
                return;

            Caixa caixa = detalhe.Pagamento.Caixa;
            // The card installments are found through CFWIN_ID_ORIGEM, which holds the detail's
            // id, within the till's company, PDV and movement date.
            string filtro = string.Format("WHERE EMPRESA_ID={0} AND PDV_ID={1} AND DAT_MOVIMENTO='{2:yyyy-MM-dd}' AND CFWIN_ID_ORIGEM={3}",
                Replicador.RegistroConexaoAtual.IdEmpresa, caixa.NumeroPDV, caixa.DataMovimento, detalhe.Id);
            List<CampoInstrucaoSQL> campos = new List<CampoInstrucaoSQL>();
            // An undone TEF transaction deletes the installments and stops, so no card or
            // authorisation is written afterwards.
            if (detalhe.TransacaoTEFDesfeita)
            {
                Replicador.ComunicacaoRetaguarda.ExecutarComando(SQLUtil.ObterComandoSQL("MOVIMENTO_CARTAO", campos, TiposComandoSQL.DELETE, filtro));
                return;
            }
            // Card and authorisation code are each written only when present, with the code cut to
            // 15 characters. With neither, no UPDATE is sent.
            if (detalhe.Cartao != null && detalhe.Cartao.Id > 0)
                campos.Add(new CampoInstrucaoSQL("CARTAO_ID", detalhe.Cartao.Id));
            if (!Util.IsNullOrTrimEmpty(detalhe.CodigoAutorizacao))
                campos.Add(new CampoInstrucaoSQL("AUTORIZACAO", Util.SubstringEx(detalhe.CodigoAutorizacao, 15), true));
            if (campos.Count > 0)
                Replicador.ComunicacaoRetaguarda.ExecutarComando(SQLUtil.ObterComandoSQL("MOVIMENTO_CARTAO", campos, TiposComandoSQL.UPDATE, filtro));
        }

        /// <summary>
        /// Troca de formas de pagamento concluída: seus pagamentos vão à retaguarda como os da venda (processarPagamentos).
        /// </summary>
        private void processarTrocaFormasPgto(TrocaFormasPagamento troca, TiposOperacaoReplicacao tipo)
        {
            // A swap still in progress is ignored. Only a finished one reaches the back office.
            if (troca.EmAndamento)
                return;

            List<string> comandos = new List<string>();
            Dictionary<int, int> dicNotasPrazoIds, dicChequeIds, dicCartaFreteIds;
            // Passing false, zero and nulls and only the swap makes processarPagamentos build
            // commands for the swap's payments. It also fills three maps from till id to
            // back-office id for notes, cheques and freight letters.
            processarPagamentos(false, false, 0, null, null, null, null, troca, ref comandos, out dicNotasPrazoIds, out dicChequeIds, out dicCartaFreteIds);
            if (comandos.Count <= 0)
                return;

            // The maps are copied into the replicator's associations only after the transaction
            // has run, so a failed execution records none of them.
            Replicador.ComunicacaoRetaguarda.ExecutarComandosTransacionados(comandos);
            foreach (KeyValuePair<int, int> item in dicChequeIds)
                Replicador.AssociacaoIdsChequesReplicados.Add(item.Key, item.Value);
            foreach (KeyValuePair<int, int> item in dicNotasPrazoIds)
                Replicador.AssociacaoIdsNotasPrazoReplicadas.Add(item.Key, item.Value);
            foreach (KeyValuePair<int, int> item in dicCartaFreteIds)
                Replicador.AssociacaoIdsCartasFreteReplicados.Add(item.Key, item.Value);
        }

        /// <summary>
        /// Documento fiscal da venda alterado depois dela (nova NF-e, NFC-e autorizada ou de número mantido): modelo, número,
        /// série, chave e situação no documento da venda na retaguarda.
        /// </summary>
        private void processarAtualizacaoDocumentoFiscal(Venda venda, bool reprocessandoTarefaComFalha)
        {
            // An empty list, meaning the sale has no fiscal document, sends no UPDATE.
            List<CampoInstrucaoSQL> campos = obterCamposDocumentoFiscalVenda(venda);
            if (campos.Count > 0)
                Replicador.ComunicacaoRetaguarda.ExecutarComando(SQLUtil.ObterComandoSQL("ECF_CONSUMIDOR", campos, TiposComandoSQL.UPDATE, obterFiltroDocumentoFiscalVenda(venda)));
        }

        /// <summary>
        /// Situação de um número de NFC-e pulado (NFCe.AberturaItens.cs), nas colunas da NFC-e no caixa.
        /// </summary>
        private void processarSituacaoNumeroPuladoNFCe(NFCe nfce)
        {
            // The row carries the till's NFC-e id, terminal, number, series and key, plus the enum
            // states as their numeric values.
            List<CampoInstrucaoSQL> campos = new List<CampoInstrucaoSQL>();
            campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
            campos.Add(new CampoInstrucaoSQL("CFWIN_ID", nfce.Id));
            campos.Add(new CampoInstrucaoSQL("NUM_TERMINAL", nfce.NumeroTerminalEmissor));
            campos.Add(new CampoInstrucaoSQL("NUMERO", nfce.Numero));
            campos.Add(new CampoInstrucaoSQL("SERIE", nfce.Serie, true));
            campos.Add(new CampoInstrucaoSQL("CHAVE_ACESSO", nfce.ChaveAcesso, true));
            campos.Add(new CampoInstrucaoSQL("ID_VENDA_ORIGEM", nfce.IdVendaOrigem));
            campos.Add(new CampoInstrucaoSQL("TIPO_UTILIZACAO_NUMERO", nfce.TipoUtilizacaoNumeroNumerico));
            campos.Add(new CampoInstrucaoSQL("SITUACAO_NUMERO_PULADO", nfce.ResultadoTratamentoNumeroNumerico));
            campos.Add(new CampoInstrucaoSQL("SITUACAO_AUTORIZACAO_GERACAO", nfce.SituacaoAutorizacaoGeracaoNumerica));
            campos.Add(new CampoInstrucaoSQL("SITUACAO_AUTORIZACAO_CANC", nfce.SituacaoAutorizacaoCancelamentoNumerica));
            // UPDATE_OR_INSERT with an empty filter is used, so the same number can be sent again
            // when its state changes.
            Replicador.ComunicacaoRetaguarda.ExecutarComando(SQLUtil.ObterComandoSQL("SITUACAO_NUMERO_PULADO_NFCE", campos, TiposComandoSQL.UPDATE_OR_INSERT, String.Empty));
        }

        /// <summary>
        /// Vale gerado por uma venda, nas colunas do vale no caixa.
        /// </summary>
        private void processarValeGerado(ValeGerado vale)
        {
            // Every vale column is written unconditionally: the till's id, the date-time, the
            // fiscal document's type, series and number, the client ids, the value and the points.
            List<CampoInstrucaoSQL> campos = new List<CampoInstrucaoSQL>();
            campos.Add(new CampoInstrucaoSQL("EMPRESA_ID", Replicador.RegistroConexaoAtual.IdEmpresa));
            campos.Add(new CampoInstrucaoSQL("CFWIN_ID", vale.Id));
            campos.Add(new CampoInstrucaoSQL("DATA_HORA", vale.DataHora, true, true));
            campos.Add(new CampoInstrucaoSQL("PDV", vale.PDV));
            campos.Add(new CampoInstrucaoSQL("TIPO_DOC_FISCAL", vale.TipoDocumentoFiscalNumerico));
            campos.Add(new CampoInstrucaoSQL("SERIE_DOC_FISCAL", vale.SerieDocumentoFiscal, true));
            campos.Add(new CampoInstrucaoSQL("NUMERO_DOC_FISCAL", vale.NumeroDocumentoFiscal));
            campos.Add(new CampoInstrucaoSQL("CLIENTE_ID", vale.IdCliente));
            campos.Add(new CampoInstrucaoSQL("CLIENTE_AVULSO_ID", vale.IdClienteAvulso));
            campos.Add(new CampoInstrucaoSQL("CPF_CNPJ_CONSUMIDOR", vale.CPF_CNPJ_Consumidor, true));
            campos.Add(new CampoInstrucaoSQL("VALOR_VENDA", vale.ValorVenda));
            campos.Add(new CampoInstrucaoSQL("TIPO_VALE", vale.TipoValeNumerico));
            campos.Add(new CampoInstrucaoSQL("NUMERO_VALE", vale.NumeroVale));
            campos.Add(new CampoInstrucaoSQL("QTDE_TOTAL_ABASTECIDA", vale.QuantidadeTotalAbastecida));
            campos.Add(new CampoInstrucaoSQL("VALOR_VALE", vale.ValorVale));
            campos.Add(new CampoInstrucaoSQL("PONTOS_GERADOS", vale.PontosGerados));
            // This uses the same UPDATE_OR_INSERT with an empty filter as the skipped NFC-e
            // number.
            Replicador.ComunicacaoRetaguarda.ExecutarComando(SQLUtil.ObterComandoSQL("VALE_GERADO", campos, TiposComandoSQL.UPDATE_OR_INSERT, String.Empty));
        }

        /// <summary>
        /// Vínculo da venda à nota fiscal emitida para ela (Venda.FinalizacaoReimpressao.cs): a nota no documento da venda e nas notas a prazo da venda.
        /// </summary>
        private void processarVinculoVendaNF(Venda venda, TiposOperacaoReplicacao tipo)
        {
            List<string> comandos = new List<string>();
            List<CampoInstrucaoSQL> campos = new List<CampoInstrucaoSQL>();
            // The invoice-link columns come from the same helper the document INSERT uses. With
            // none, the document is not updated.
            preencherVinculoNFRequisicao(venda, ref campos);
            if (campos.Count > 0)
                comandos.Add(SQLUtil.ObterComandoSQL("ECF_CONSUMIDOR", campos, TiposComandoSQL.UPDATE, obterFiltroDocumentoFiscalVenda(venda)));
            // The note commands are appended after the document UPDATE, and both run in one
            // transaction. Nothing is sent when the list ends up empty.
            tratarReplicacaoVinculoNFRequisicao(venda, ref comandos);
            if (comandos.Count > 0)
                Replicador.ComunicacaoRetaguarda.ExecutarComandosTransacionados(comandos);
        }
    }
}
